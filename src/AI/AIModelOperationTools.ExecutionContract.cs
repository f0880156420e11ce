/*
 * Turns executed model operations and the scope execution plan into per-stage runtime bindings and
 * puts technical identities into stage output JSON. BuildExecutedObjectIdentityMap collects object
 * codes, names and formula identifiers from successful operations.
 * EnrichTechnicalStageOutputFromRuntime merges them with planned objects, writes stage-specific
 * binding maps, and then walks the whole output through ApplyTechnicalIdentityRecursively. Planned
 * objects are matched by reference, then by formula identifier, then by name, and only a unique
 * match counts. The Normalize helpers reshape alias keys and legacy arrays into keyed maps, and
 * the map conversions change nothing unless every item converts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Mutates stageOutput in place and returns nothing. It does nothing when the plan, its
        /// scope plan, the output or the stage id is missing. The dictionaries branch depends on
        /// the order of calls: ApplyPlannedObjectTechnicalIdentity must set resolution_action
        /// before the value summary, which reads it, can be filled.
        /// </summary>
        private static void EnrichTechnicalStageOutputFromRuntime(
            AIExecutionPlan plan,
            string stageId,
            JObject stageOutput,
            IEnumerable<AIPreparedModelOperation> stageOperations)
        {
            if (plan == null || plan.ScopeExecutionPlan == null || stageOutput == null || string.IsNullOrWhiteSpace(stageId))
                return;

            // The identity map is keyed by object code with a case-sensitive key. Operations that
            // failed or were not executed add nothing to it.
            JObject executedIdentities = BuildExecutedObjectIdentityMap(stageOperations);
            JArray plannedObjects = plan.ScopeExecutionPlan["planned_objects"] as JArray ?? new JArray();
            // Planned objects that reuse an existing code get an entry even if no operation
            // touched them. A non-blank planned formula_ident or name overwrites the value that
            // came from the operations, so the plan wins for these two fields.
            foreach (JObject planned in plannedObjects.OfType<JObject>())
            {
                string existing = GetStringAlias(planned, "existing_object_code");
                if (string.IsNullOrWhiteSpace(existing))
                    continue;
                JObject identity = executedIdentities[existing] as JObject;
                if (identity == null)
                {
                    identity = new JObject { ["object_code"] = existing };
                    executedIdentities[existing] = identity;
                }
                CopyIfNonEmpty(identity, "formula_ident", GetStringAlias(planned, "formula_ident"));
                CopyIfNonEmpty(identity, "name", GetStringAlias(planned, "name"));
            }

            // Any stage id starting with "execution_" is matched without regard to case. Only
            // planned objects whose type IsSchemaV5OptimizedStageObjectType accepts for this stage
            // are bound, keyed by their object_ref.
            if (stageId.StartsWith("execution_", StringComparison.OrdinalIgnoreCase))
            {
                JObject runtime = EnsureObject(stageOutput, "execution_runtime");
                JObject bindings = EnsureObject(runtime, "object_bindings");
                foreach (JObject planned in plannedObjects.OfType<JObject>())
                {
                    string designRef = GetStringAlias(planned, "object_ref");
                    string objectType = GetStringAlias(planned, "object_type");
                    if (string.IsNullOrWhiteSpace(designRef) || !IsSchemaV5OptimizedStageObjectType(stageId, objectType))
                        continue;
                    JObject binding = EnsureObject(bindings, designRef);
                    ApplyPlannedObjectTechnicalIdentity(plannedObjects, executedIdentities, designRef, binding);
                    // The planned type is written only when the binding does not already have one,
                    // so a type the model already wrote is kept.
                    if (binding["object_type"] == null) binding["object_type"] = objectType;
                }
                runtime["verified_from_operations"] = true;
                // This branch returns early, so execution stages skip the recursive identity pass
                // at the end. The other stages, including unknown ids, fall through to it.
                return;
            }
            else if (string.Equals(stageId, "dictionaries", StringComparison.OrdinalIgnoreCase))
            {
                JObject runtime = EnsureObject(stageOutput, "dictionary_runtime");
                JObject bindings = EnsureObject(runtime, "dictionary_bindings");
                // Bindings are keyed by each dictionary architecture's design_ref. Entries without
                // one are skipped.
                foreach (JObject dictionary in GetBusinessDictionaryArchitectures(plan))
                {
                    string designRef = GetStringAlias(dictionary, "design_ref");
                    if (string.IsNullOrWhiteSpace(designRef))
                        continue;
                    JObject binding = EnsureObject(bindings, designRef);
                    ApplyPlannedObjectTechnicalIdentity(plannedObjects, executedIdentities, designRef, binding);
                    EnrichCreatedDictionaryValueSummaryFromOperations(binding, stageOperations);
                }
                // Adds an empty dependency_checks array when none is present, and keeps any
                // existing value.
                if (runtime["dependency_checks"] == null) runtime["dependency_checks"] = new JArray();
            }
            else if (string.Equals(stageId, "workbooks_and_sheets", StringComparison.OrdinalIgnoreCase))
            {
                JObject runtime = EnsureObject(stageOutput, "workbook_runtime");
                JObject bindings = EnsureObject(runtime, "workbook_bindings");
                JObject architecture = GetScopeArchitecture(plan);
                // A missing architecture or a missing workbooks array is treated as empty, so the
                // loop simply writes no bindings.
                JArray workbooks = architecture == null ? new JArray() : architecture["workbooks"] as JArray ?? new JArray();
                foreach (JObject workbook in workbooks.OfType<JObject>())
                {
                    string workbookRef = GetStringAlias(workbook, "design_ref");
                    if (string.IsNullOrWhiteSpace(workbookRef))
                        continue;
                    JObject workbookBinding = EnsureObject(bindings, workbookRef);
                    ApplyPlannedObjectTechnicalIdentity(plannedObjects, executedIdentities, workbookRef, workbookBinding);
                    CopyIfNonEmpty(workbookBinding, "object_kind", GetStringAlias(workbook, "object_kind"));
                    JObject worksheetBindings = EnsureObject(workbookBinding, "worksheets");
                    foreach (JObject worksheet in (workbook["worksheets"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        string worksheetRef = GetStringAlias(worksheet, "design_ref");
                        if (string.IsNullOrWhiteSpace(worksheetRef))
                            continue;
                        JObject worksheetBinding = EnsureObject(worksheetBindings, worksheetRef);
                        ApplyPlannedObjectTechnicalIdentity(plannedObjects, executedIdentities, worksheetRef, worksheetBinding);
                        CopyIfNonEmpty(worksheetBinding, "object_kind", GetStringAlias(worksheet, "object_kind"));
                        // A worksheet inherits parent_workbook_code only after its workbook has
                        // been resolved to a non-blank object code in the same pass.
                        if (!string.IsNullOrWhiteSpace(workbookBinding.Value<string>("object_code")))
                            worksheetBinding["parent_workbook_code"] = workbookBinding.Value<string>("object_code");
                    }
                }
            }
            else if (string.Equals(stageId, "area_structure", StringComparison.OrdinalIgnoreCase))
            {
                JObject runtime = EnsureObject(stageOutput, "area_runtime");
                JObject bindings = EnsureObject(runtime, "area_bindings");
                JObject architecture = GetScopeArchitecture(plan);
                JArray areas = architecture == null ? new JArray() : architecture["areas"] as JArray ?? new JArray();
                // Area bindings point at workbook and worksheet codes taken from the completed
                // workbooks_and_sheets stage, not from this stage's operations. If that stage's
                // runtime is unavailable, no workbook or worksheet link is written.
                JObject workbookRuntime = GetCompletedStageRuntime(plan, "workbooks_and_sheets", "workbook_runtime");
                JObject workbookBindings = workbookRuntime == null ? null : workbookRuntime["workbook_bindings"] as JObject;
                foreach (JObject area in areas.OfType<JObject>())
                {
                    string areaRef = GetStringAlias(area, "design_ref");
                    if (string.IsNullOrWhiteSpace(areaRef))
                        continue;
                    JObject binding = EnsureObject(bindings, areaRef);
                    ApplyPlannedObjectTechnicalIdentity(plannedObjects, executedIdentities, areaRef, binding);
                    string workbookRef = GetStringAlias(area, "workbook_ref");
                    string worksheetRef = GetStringAlias(area, "worksheet_ref");
                    JObject workbookBinding = workbookBindings == null || workbookRef == null ? null : workbookBindings[workbookRef] as JObject;
                    JObject worksheets = workbookBinding == null ? null : workbookBinding["worksheets"] as JObject;
                    JObject worksheetBinding = worksheets == null || worksheetRef == null ? null : worksheets[worksheetRef] as JObject;
                    // The link is written even when the workbook has no object_code yet. In that
                    // case object_code is an explicit JSON null, so the design_ref is still
                    // recorded.
                    if (workbookBinding != null && !string.IsNullOrWhiteSpace(workbookRef))
                        binding["workbook"] = new JObject
                        {
                            ["design_ref"] = workbookRef,
                            ["object_code"] = workbookBinding["object_code"] == null ? JValue.CreateNull() : workbookBinding["object_code"].DeepClone()
                        };
                    if (worksheetBinding != null && !string.IsNullOrWhiteSpace(worksheetRef))
                        binding["worksheet"] = new JObject
                        {
                            ["design_ref"] = worksheetRef,
                            ["object_code"] = worksheetBinding["object_code"] == null ? JValue.CreateNull() : worksheetBinding["object_code"].DeepClone()
                        };
                }
            }

            // Catches design refs nested anywhere else in the output, such as attribute or
            // hierarchy entries, that the branch-specific loops above did not visit.
            ApplyTechnicalIdentityRecursively(stageOutput, plannedObjects, executedIdentities);
        }

        /// <summary>
        /// Fills value_summary counts only for dictionaries resolved as "created" that have an
        /// object code. It needs exactly one successful GnEditValues_8 operation targeting that
        /// code; with zero or several such operations it leaves the summary alone.
        /// </summary>
        private static void EnrichCreatedDictionaryValueSummaryFromOperations(
            JObject binding,
            IEnumerable<AIPreparedModelOperation> stageOperations)
        {
            if (binding == null || !string.Equals(binding.Value<string>("resolution_action"), "created", StringComparison.OrdinalIgnoreCase))
                return;

            string dictionaryCode = binding.Value<string>("object_code");
            if (string.IsNullOrWhiteSpace(dictionaryCode))
                return;

            List<AIPreparedModelOperation> dictionaryUpdates = (stageOperations ?? Enumerable.Empty<AIPreparedModelOperation>())
                .Where(operation => IsSuccessfulExecutedOperation(operation)
                                 && string.Equals(operation.OperationCode, "GnEditValues_8", StringComparison.OrdinalIgnoreCase)
                                 && operation.Target != null
                                 && string.Equals(operation.Target.ObjectId, dictionaryCode, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (dictionaryUpdates.Count != 1)
                return;

            JObject arguments = ParseArguments(dictionaryUpdates[0].ArgumentsJson);
            JArray values = arguments["values"] as JArray;
            if (values == null)
                return;

            // A value counts as deactivated first, then as inactive only when it is explicitly not
            // active, and otherwise as active. For example, [{deactivated:true, active:false},
            // {active:"false"}, {}] gives deactivated 1, inactive 1 and active 1.
            int active = 0;
            int inactive = 0;
            int deactivated = 0;
            foreach (JObject value in values.OfType<JObject>())
            {
                bool? valueDeactivated = GetOptionalBooleanAlias(value, "deactivated", "is_deactivated", "IsDeactivated");
                bool? actual = GetOptionalBooleanAlias(value, "active", "is_active", "isActual", "IsActual");
                if (valueDeactivated == true)
                    deactivated++;
                else if (actual == false)
                    inactive++;
                else
                    active++;
            }

            // Each field is set only when it is absent, so counts the model already wrote are
            // never overwritten by these derived numbers.
            JObject summary = EnsureObject(binding, "value_summary");
            if (summary["source"] == null) summary["source"] = "user_defined";
            if (summary["active_count"] == null) summary["active_count"] = active;
            if (summary["inactive_count"] == null) summary["inactive_count"] = inactive;
            if (summary["deactivated_count"] == null) summary["deactivated_count"] = deactivated;
        }

        /// <summary>
        /// Returns the first alias value that reads as a boolean, matching alias names without
        /// regard to case. Real booleans are used directly, and strings such as "True" or "false"
        /// are parsed. A value that cannot be parsed moves on to the next alias instead of failing.
        /// The result is null when nothing matches.
        /// </summary>
        private static bool? GetOptionalBooleanAlias(JObject value, params string[] aliases)
        {
            if (value == null)
                return null;
            foreach (string alias in aliases ?? new string[0])
            {
                JToken token = value.GetValue(alias, StringComparison.OrdinalIgnoreCase);
                if (token == null || token.Type == JTokenType.Null)
                    continue;
                if (token.Type == JTokenType.Boolean)
                    return token.Value<bool>();
                bool parsed;
                if (bool.TryParse(token.ToString(), out parsed))
                    return parsed;
            }
            return null;
        }

        /// <summary>
        /// The code for each operation comes from the first non-blank source in this order:
        /// createdGnCode, editedGnCode, objectDescription.objCode, then the target's ObjectId.
        /// Several operations on the same code merge into one entry. Later operations overwrite
        /// name, formula_ident, object_type and operation_code when they supply non-blank values.
        /// </summary>
        private static JObject BuildExecutedObjectIdentityMap(IEnumerable<AIPreparedModelOperation> stageOperations)
        {
            JObject result = new JObject();
            foreach (AIPreparedModelOperation operation in stageOperations ?? Enumerable.Empty<AIPreparedModelOperation>())
            {
                if (!IsSuccessfulExecutedOperation(operation)) continue;
                JObject output = ParseOutput(operation.ExecutionResult);
                JObject arguments = ParseArguments(operation.ArgumentsJson);
                JObject description = arguments["objectDescription"] as JObject;
                string code = GetOptionalStrictString(output, "createdGnCode");
                if (string.IsNullOrWhiteSpace(code)) code = GetOptionalStrictString(output, "editedGnCode");
                if (string.IsNullOrWhiteSpace(code) && description != null) code = GetOptionalStrictString(description, "objCode");
                if (string.IsNullOrWhiteSpace(code) && operation.Target != null) code = operation.Target.ObjectId;
                if (string.IsNullOrWhiteSpace(code))
                    continue;
                JObject identity = result[code] as JObject;
                if (identity == null)
                {
                    identity = new JObject { ["object_code"] = code };
                    result[code] = identity;
                }
                if (description != null)
                {
                    CopyIfNonEmpty(identity, "name", GetOptionalStrictString(description, "objName"));
                    CopyIfNonEmpty(identity, "formula_ident", GetOptionalStrictString(description, "formulaIdent"));
                }
                CopyIfNonEmpty(identity, "object_type", GetOptionalStrictString(output, "createdGnTypeName"));
                // The parent code from the output takes precedence over the one in the arguments.
                // A JSON null parent is ignored, so any earlier parent_code stays.
                JToken parent = output["parentCode"] ?? arguments["parentCode"];
                if (parent != null && parent.Type != JTokenType.Null) identity["parent_code"] = parent.DeepClone();
                identity["operation_code"] = operation.OperationCode;
            }
            return result;
        }

        /// <summary>
        /// Looks up the single planned object for designRef and copies its executed object_code,
        /// formula_ident and name into the binding, overwriting what is there. The planned action
        /// and matched_by are filled even when no executed identity was found.
        /// </summary>
        private static void ApplyPlannedObjectTechnicalIdentity(
            JArray plannedObjects,
            JObject identities,
            string designRef,
            JObject binding)
        {
            if (binding == null || string.IsNullOrWhiteSpace(designRef))
                return;
            JObject planned = FindPlannedObjectByReference(plannedObjects, designRef);
            if (planned == null)
                return;
            JObject identity = FindIdentityForPlannedObject(identities, planned);
            if (identity != null)
            {
                foreach (string key in new[] { "object_code", "formula_ident", "name" })
                {
                    JToken value = identity[key];
                    if (value != null && value.Type != JTokenType.Null)
                        binding[key] = value.DeepClone();
                }
            }
            // An existing design_ref is kept. This matters when a binding carries its own
            // reference under another alias.
            if (binding["design_ref"] == null)
                binding["design_ref"] = designRef;
            string plannedAction = GetStringAlias(planned, "action");
            string normalizedPlannedAction = NormalizeRuntimeResolutionAction(plannedAction);
            // An action that normalizes to null leaves any resolution_action already present. A
            // recognised action always replaces it.
            if (!string.IsNullOrWhiteSpace(normalizedPlannedAction))
                binding["resolution_action"] = normalizedPlannedAction;
            // matched_by describes how the plan identifies the object. Created objects are
            // "created", objects that have a planned formula_ident are "formula_ident", and all
            // others fall back to "name". A value that is already present is never changed.
            if (binding["matched_by"] == null && !string.IsNullOrWhiteSpace(normalizedPlannedAction))
            {
                if (string.Equals(normalizedPlannedAction, "created", StringComparison.OrdinalIgnoreCase))
                    binding["matched_by"] = "created";
                else if (!string.IsNullOrWhiteSpace(GetStringAlias(planned, "formula_ident")))
                    binding["matched_by"] = "formula_ident";
                else
                    binding["matched_by"] = "name";
            }
        }

        /// <summary>
        /// Matches designRef against object_ref or source_architecture_ref without regard to case.
        /// It returns null both when nothing matches and when more than one planned object matches,
        /// so an ambiguous reference gets no identity.
        /// </summary>
        private static JObject FindPlannedObjectByReference(JArray plannedObjects, string designRef)
        {
            List<JObject> matches = (plannedObjects ?? new JArray()).OfType<JObject>().Where(item =>
                new[] { GetStringAlias(item, "object_ref"), GetStringAlias(item, "source_architecture_ref") }
                    .Any(value => string.Equals(value, designRef, StringComparison.OrdinalIgnoreCase))).ToList();
            return matches.Count == 1 ? matches[0] : null;
        }

        /// <summary>
        /// A planned existing_object_code is decisive: the method looks up that code alone and
        /// returns null if it was not recorded, without trying the formula identifier or name.
        /// </summary>
        private static JObject FindIdentityForPlannedObject(JObject identities, JObject planned)
        {
            if (identities == null || planned == null) return null;
            string existing = GetStringAlias(planned, "existing_object_code");
            if (!string.IsNullOrWhiteSpace(existing))
                return identities[existing] as JObject;
            string formulaIdent = GetStringAlias(planned, "formula_ident");
            string name = GetStringAlias(planned, "name");
            List<JObject> candidates = identities.Properties()
                .Select(property => property.Value as JObject)
                .Where(item => item != null)
                .ToList();
            // Falls back to a unique formula_ident match and then to a unique name match. If two
            // executed objects share a name, the name step returns nothing.
            if (!string.IsNullOrWhiteSpace(formulaIdent))
            {
                List<JObject> found = candidates.Where(item => string.Equals(item.Value<string>("formula_ident"), formulaIdent, StringComparison.OrdinalIgnoreCase)).ToList();
                if (found.Count == 1) return found[0];
            }
            if (!string.IsNullOrWhiteSpace(name))
            {
                List<JObject> found = candidates.Where(item => string.Equals(item.Value<string>("name"), name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (found.Count == 1) return found[0];
            }
            return null;
        }

        /// <summary>
        /// Walks every object and array. An object gets an identity from its first non-blank
        /// design_ref, object_ref, attribute_ref or hierarchy_ref. A child object also gets one
        /// when its property name is itself a planned reference, as in maps keyed by design ref.
        /// </summary>
        private static void ApplyTechnicalIdentityRecursively(JToken token, JArray plannedObjects, JObject identities)
        {
            JObject obj = token as JObject;
            if (obj != null)
            {
                string designRef = GetStringAlias(obj, "design_ref");
                if (string.IsNullOrWhiteSpace(designRef)) designRef = GetStringAlias(obj, "object_ref");
                if (string.IsNullOrWhiteSpace(designRef)) designRef = GetStringAlias(obj, "attribute_ref");
                if (string.IsNullOrWhiteSpace(designRef)) designRef = GetStringAlias(obj, "hierarchy_ref");
                if (!string.IsNullOrWhiteSpace(designRef))
                    ApplyPlannedObjectTechnicalIdentity(plannedObjects, identities, designRef, obj);
                // Iterates a snapshot of the properties. A child keyed by a planned reference can
                // be processed twice, once through its key and once through its own reference
                // fields, and with the same reference the outcome is the same.
                foreach (JProperty property in obj.Properties().ToList())
                {
                    JObject child = property.Value as JObject;
                    if (child != null && FindPlannedObjectByReference(plannedObjects, property.Name) != null)
                        ApplyPlannedObjectTechnicalIdentity(plannedObjects, identities, property.Name, child);
                    ApplyTechnicalIdentityRecursively(property.Value, plannedObjects, identities);
                }
            }
            else if (token is JArray array)
            {
                foreach (JToken item in array)
                    ApplyTechnicalIdentityRecursively(item, plannedObjects, identities);
            }
        }

        /// <summary>
        /// Returns the existing child object, or stores a new empty one in its place. That includes
        /// replacing a non-object value such as a string or an array. It returns null only when the
        /// parent is null.
        /// </summary>
        private static JObject EnsureObject(JObject parent, string propertyName)
        {
            JObject value = parent == null ? null : parent[propertyName] as JObject;
            if (value == null && parent != null)
            {
                value = new JObject();
                parent[propertyName] = value;
            }
            return value;
        }

        /// <summary>
        /// A non-blank value overwrites any existing property. Blank or null values never erase
        /// one.
        /// </summary>
        private static void CopyIfNonEmpty(JObject target, string propertyName, string value)
        {
            if (target != null && !string.IsNullOrWhiteSpace(value))
                target[propertyName] = value;
        }

        /// <summary>
        /// Input is trimmed and lowercased, so " Reused " becomes "reused". English words must
        /// match exactly, while the Cyrillic stems match anywhere in the text. The checks run in
        /// order: create, then reuse, then modify. Anything else returns null, and callers then
        /// keep the current action.
        /// </summary>
        private static string NormalizeRuntimeResolutionAction(string action)
        {
            string normalized = (action ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "create" || normalized == "created" || normalized.Contains("созда"))
                return "created";
            if (normalized == "reuse" || normalized == "reused" || normalized.Contains("переиспольз"))
                return "reused";
            if (normalized == "modify" || normalized == "modified" || normalized == "edit" ||
                normalized == "update" || normalized.Contains("измен") || normalized.Contains("редакт"))
                return "modified";
            return null;
        }

        /// <summary>
        /// Adds canonical object_code and formula_ident keys at every depth of the tree. Alias
        /// properties are copied, not moved, so the original keys stay in place.
        /// </summary>
        private static void NormalizeTechnicalStageOutputAliases(JToken token)
        {
            if (token is JObject obj)
            {
                CopyAliasIfMissing(obj, "object_code", "obj_code", "objCode", "ObjectCode");
                CopyAliasIfMissing(obj, "formula_ident", "formulaIdent", "FormulaIdent");
                foreach (JProperty property in obj.Properties().ToList())
                    NormalizeTechnicalStageOutputAliases(property.Value);
            }
            else if (token is JArray array)
            {
                foreach (JToken item in array)
                    NormalizeTechnicalStageOutputAliases(item);
            }
        }

        /// <summary>
        /// Does nothing when the canonical key already exists, even if its value is null. Otherwise
        /// it copies the first alias that is present and not null, matching alias names without
        /// regard to case.
        /// </summary>
        private static void CopyAliasIfMissing(JObject obj, string canonicalName, params string[] aliases)
        {
            if (obj == null || obj[canonicalName] != null) return;
            foreach (string alias in aliases ?? new string[0])
            {
                JToken token = obj.GetValue(alias, StringComparison.OrdinalIgnoreCase);
                if (token == null || token.Type == JTokenType.Null)
                    continue;
                obj[canonicalName] = token.DeepClone();
                break;
            }
        }

        /// <summary>
        /// Converts a legacy array into an object keyed by the object_ref of the planned object
        /// with the same name. It is all-or-nothing: a blank name, a missing or ambiguous plan
        /// match, a blank ref or a repeated ref returns false, and parent stays unchanged. An empty
        /// array becomes an empty map and returns true.
        /// </summary>
        private static bool NormalizeObjectMapPropertyFromScopePlan(
            AIExecutionPlan activePlan,
            JObject parent,
            string propertyName)
        {
            if (activePlan == null || activePlan.ScopeExecutionPlan == null || parent == null || string.IsNullOrWhiteSpace(propertyName))
                return false;
            JArray legacy = parent[propertyName] as JArray;
            JArray plannedObjects = activePlan.ScopeExecutionPlan["planned_objects"] as JArray;
            if (legacy == null || plannedObjects == null) return false;

            JObject normalized = new JObject();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JObject item in legacy.OfType<JObject>())
            {
                string name = GetStringAlias(item, "name");
                if (string.IsNullOrWhiteSpace(name)) return false;
                List<JObject> matches = plannedObjects.OfType<JObject>()
                    .Where(candidate => string.Equals(GetStringAlias(candidate, "name"), name, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (matches.Count != 1) return false;
                string designRef = GetStringAlias(matches[0], "object_ref");
                if (string.IsNullOrWhiteSpace(designRef) || !seen.Add(designRef)) return false;
                // Each item is cloned so the map does not share tokens with the legacy array.
                // design_ref is added only when the item lacks one.
                JObject copy = (JObject)item.DeepClone();
                if (copy["design_ref"] == null) copy["design_ref"] = designRef;
                normalized[designRef] = copy;
            }
            parent[propertyName] = normalized;
            return true;
        }

        /// <summary>
        /// Builds a wrapper object from top-level runtime fields when the wrapper is not already an
        /// object. The fields are cloned, so the originals stay at the top level. The wrapper is
        /// stored only if at least one listed field was present.
        /// </summary>
        private static void NormalizeRuntimeWrapper(JObject stageOutput, string wrapperName, params string[] runtimeFields)
        {
            if (stageOutput == null || string.IsNullOrWhiteSpace(wrapperName) || stageOutput[wrapperName] is JObject)
                return;
            JObject wrapper = new JObject();
            foreach (string field in runtimeFields ?? new string[0])
            {
                JToken value = stageOutput[field];
                if (value != null) wrapper[field] = value.DeepClone();
            }
            if (wrapper.HasValues) stageOutput[wrapperName] = wrapper;
        }

        /// <summary>
        /// Same all-or-nothing conversion, keyed by the first key candidate with a non-blank value.
        /// A non-object item, a missing key or a key repeated without regard to case returns false,
        /// and parent stays unchanged.
        /// </summary>
        private static bool NormalizeObjectMapProperty(JObject parent, string propertyName, params string[] keyCandidates)
        {
            if (parent == null || string.IsNullOrWhiteSpace(propertyName)) return false;
            JArray legacy = parent[propertyName] as JArray;
            if (legacy == null) return false;
            JObject normalized = new JObject();
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken token in legacy)
            {
                JObject item = token as JObject;
                if (item == null) return false;
                string key = null;
                foreach (string candidate in keyCandidates ?? new string[0])
                {
                    key = GetStringAlias(item, candidate);
                    if (!string.IsNullOrWhiteSpace(key)) break;
                }
                if (string.IsNullOrWhiteSpace(key) || !keys.Add(key)) return false;
                normalized[key] = item.DeepClone();
            }
            parent[propertyName] = normalized;
            return true;
        }
    }
}
