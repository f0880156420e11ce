/*
 * Normalizes a JSON scope execution plan and merges references to the Periods and Days system
 * dictionaries into one entry that matches a live model snapshot. TryNormalizeScopeExecutionPlan
 * reshapes the input, then follows one of two paths chosen by schema_version. For version 5 it
 * repairs, strictly validates and derives stage arrays. For any other version it runs semantic
 * normalization, reshaping, duplicate cleanup and final validation.
 * NormalizeDesignCall1CanonicalTimeSystemDictionaries edits the plan in place, using the static
 * helpers below to match aliases, rewrite references and normalize requirement arrays, and it
 * records each change as a notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Returns true only when the final strict validation passes. On false, either
        /// validationErrors holds the validator's messages or normalizationFailureStep and
        /// normalizationFailure describe a thrown exception.
        /// </summary>
        private bool TryNormalizeScopeExecutionPlan(
            Newtonsoft.Json.Linq.JObject executionPlan,
            out Newtonsoft.Json.Linq.JObject normalizedPlan,
            out List<string> validationErrors,
            out List<string> normalizationNotices,
            out string normalizationFailureStep,
            out string normalizationFailure)
        {
            // Every out parameter is assigned before the try block, so each early return and the
            // catch path leave defined values.
            normalizedPlan = null;
            validationErrors = new List<string>();
            normalizationNotices = new List<string>();
            normalizationFailureStep = null;
            normalizationFailure = null;
            // Set before each stage begins, so the catch block reports the last stage that was
            // entered.
            string normalizationStep = "input_shape_normalization";

            try
            {
                // A null result means there is no usable plan, so the method fails with an error
                // and no exception.
                var candidatePlan = AIHighLevelTaskStageCatalog.NormalizeScopeExecutionPlanJsonShape(executionPlan);
                if (candidatePlan == null)
                {
                    validationErrors.Add("Не передан execution_plan первого design-call.");
                    return false;
                }

                // A missing schema_version defaults to 1, so only an explicit value of 5 takes
                // this branch.
                if (candidatePlan.Value<int?>("schema_version").GetValueOrDefault(1) == 5)
                {
                    // The repairs run before validation, so the validator sees the repaired plan.
                    NormalizeDesignCall1UniqueRepairs(candidatePlan, normalizationNotices);

                    normalizationStep = "strict_schema_validation_v5";
                    normalizedPlan = candidatePlan;
                    // The out call replaces validationErrors with the validator's list. On
                    // failure, normalizedPlan is still set to the candidate that was validated.
                    if (!AIHighLevelTaskStageCatalog.ValidateScopeExecutionPlanJson(normalizedPlan, out validationErrors)) return false;

                    normalizationStep = "derive_design_sections";
                    var planned = candidatePlan["planned_objects"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
                    var plannedObjects = planned
                        .OfType<Newtonsoft.Json.Linq.JObject>()
                        .Select(item => item.ToObject<AIHighLevelTaskPlannedObject>())
                        .Where(item => item != null)
                        .ToList();
                    // The derived stages come from the sections parsed from this same validated
                    // plan.
                    var derivedSections = AIHighLevelTaskExecutionPlan.FromJObject(candidatePlan);
                    var derivedStages = AIHighLevelTaskStageCatalog.DeriveRequiredCompletionStages(derivedSections);

                    // These assignments overwrite whatever the plan held: required_stages becomes
                    // the derived list, excluded_stages and subcontracts become empty, and
                    // completion_definition gets three fixed markers.
                    candidatePlan["required_stages"] = new Newtonsoft.Json.Linq.JArray(derivedStages);
                    candidatePlan["excluded_stages"] = new Newtonsoft.Json.Linq.JArray();
                    candidatePlan["subcontracts"] = new Newtonsoft.Json.Linq.JArray();
                    candidatePlan["completion_definition"] = new Newtonsoft.Json.Linq.JArray(
                        "task_definition_completed",
                        "planned_objects_validated",
                        "design_sections_derived");
                    normalizedPlan = candidatePlan;

                    return true;
                }

                normalizationStep = "semantic_runtime_normalization";
                // The plan is turned into a typed model and normalized with a null second
                // argument. Notices are appended to the shared list.
                var normalizedTask = AIHighLevelTaskStageCatalog.NormalizeScopePlan(
                    AIHighLevelTaskExecutionPlan.FromJObject(candidatePlan),
                    null,
                    normalizationNotices);

                normalizationStep = "output_shape_normalization";
                // The typed result is converted back to JSON and reshaped again, so later steps
                // work on the same shape the input step produces.
                normalizedPlan = AIHighLevelTaskStageCatalog.NormalizeScopeExecutionPlanJsonShape(normalizedTask.ToJObject());
                normalizationStep = "deterministic_technical_normalization";
                // Removes technical duplicates in place on normalizedPlan before it is validated.
                NormalizeDeterministicScopeTechnicalDuplicates(normalizedPlan, normalizationNotices);
                normalizationStep = "strict_schema_validation";

                // The return value is exactly the validator's verdict on the normalized plan.
                return AIHighLevelTaskStageCatalog.ValidateScopeExecutionPlanJson(normalizedPlan, out validationErrors);
            }
            catch (Exception ex)
            {
                // After an exception no partial plan is returned; only the step name and the
                // detailed message are.
                normalizedPlan = null;
                normalizationFailureStep = normalizationStep;
                normalizationFailure = AIExceptionFormatter.GetDetailedMessage(ex);
                return false;
            }
        }

        /// <summary>
        /// Runs once for Periods and once for Days. It proceeds only when exactly one live object
        /// matches. It gathers the planned wrappers and dictionary_ref aliases that name that
        /// object and keeps one wrapper. It merges the others into it and rewrites references to
        /// point at its object_ref. Finally it marks the kept wrapper as a reuse of the live
        /// object.
        /// </summary>
        private void NormalizeDesignCall1CanonicalTimeSystemDictionaries(
            Newtonsoft.Json.Linq.JObject plan,
            IList<string> notices)
        {
            // Without a planned_objects array or a snapshot there is nothing to match, so the
            // method returns without notices.
            var planned = plan == null ? null : plan["planned_objects"] as Newtonsoft.Json.Linq.JArray;
            if (planned == null) return;
            var snapshot = operationHost.GetCompactModelTreeSnapshot();
            if (snapshot == null) return;

            // Holds the GnType values whose schema normalizes to SystemDictionary. When this set
            // is empty, the filter below accepts any GnType.
            var systemDictionaryGnTypes = new HashSet<int>(
                (snapshot.TypeSchemas ?? new List<AIModelObjectTypeSchema>())
                    .Where(schema => schema != null && string.Equals(
                        AIScopeObjectTypeCatalog.NormalizeKnownType(schema.TypeName),
                        "SystemDictionary",
                        StringComparison.OrdinalIgnoreCase))
                    .Select(schema => schema.GnType));
            foreach (var formulaIdent in new[] { "Periods", "Days" })
            {
                // canonicalName is used both for alias matching and in the notice texts.
                var canonicalName = string.Equals(formulaIdent, "Periods", StringComparison.OrdinalIgnoreCase) ? "Периоды" : "Дни";
                var lives = (snapshot.Objects ?? new List<AICompactModelTreeObject>())
                    .Where(item =>
                        item != null &&
                        !item.IsDeleted &&
                        string.Equals(item.FormulaIdent, formulaIdent, StringComparison.OrdinalIgnoreCase) &&
                        (systemDictionaryGnTypes.Count == 0 || systemDictionaryGnTypes.Contains(item.GnType)))
                    .ToList();
                // With no live match or with several, the live object is absent or ambiguous, so
                // this dictionary is left untouched.
                if (lives.Count != 1) continue;
                var live = lives[0];

                // A planned object counts as a wrapper when any one of its four identifying fields
                // is an alias of the live dictionary.
                var duplicateWrappers = planned
                    .OfType<Newtonsoft.Json.Linq.JObject>()
                    .Where(item =>
                        IsCanonicalTimeSystemDictionaryAlias(item.Value<string>("object_ref"), formulaIdent, canonicalName, live) ||
                        IsCanonicalTimeSystemDictionaryAlias(item.Value<string>("name"), formulaIdent, canonicalName, live) ||
                        IsCanonicalTimeSystemDictionaryAlias(item.Value<string>("formula_ident"), formulaIdent, canonicalName, live) ||
                        IsCanonicalTimeSystemDictionaryAlias(item.Value<string>("existing_object_code"), formulaIdent, canonicalName, live))
                    .ToList();
                // Recursive descent finds string dictionary_ref values at any depth in the plan.
                var aliases = plan.SelectTokens("$..dictionary_ref")
                    .OfType<Newtonsoft.Json.Linq.JValue>()
                    .Where(token => token.Type == Newtonsoft.Json.Linq.JTokenType.String && IsCanonicalTimeSystemDictionaryAlias(token.Value<string>(), formulaIdent, canonicalName, live))
                    .ToList();
                var typicalDictionaryRef = string.Equals(formulaIdent, "Periods", StringComparison.OrdinalIgnoreCase)
                    ? "dic_periods"
                    : "dic_days";
                // True when some selection ref is tied to the conventional ref, such as
                // dic_periods. This can require a wrapper even when no alias was found.
                var usesTypicalDictionary = CollectTemporalSelectionRefsForSystemDictionary(plan, typicalDictionaryRef, formulaIdent).Any();
                // Nothing names or uses this dictionary, so no wrapper is created.
                if (duplicateWrappers.Count == 0 && aliases.Count == 0 && !usesTypicalDictionary) continue;

                // The wrapper whose existing_object_code already equals the live id is preferred,
                // then the first wrapper. If there are no wrappers, a new empty object is used.
                var keeper = duplicateWrappers.FirstOrDefault(item =>
                    string.Equals(item.Value<string>("existing_object_code"), live.ObjectId, StringComparison.OrdinalIgnoreCase))
                    ?? duplicateWrappers.FirstOrDefault()
                    ?? new Newtonsoft.Json.Linq.JObject();
                // A new keeper has no parent yet, so it is appended to planned_objects here.
                if (keeper.Parent == null) planned.Add(keeper);

                // The fallback order is the keeper's object_ref, then the first non-blank alias
                // value, then the conventional ref. Example: no wrappers and one alias "Периоды"
                // give canonicalRef "Периоды".
                var canonicalRef = keeper.Value<string>("object_ref");
                if (string.IsNullOrWhiteSpace(canonicalRef)) canonicalRef = aliases.Select(token => token.Value<string>()).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
                if (string.IsNullOrWhiteSpace(canonicalRef)) canonicalRef = typicalDictionaryRef;

                // Collects every wrapper object_ref and alias value. The keeper's own ref may be
                // among them, and RewriteDesignObjectRef ignores it when it equals canonicalRef.
                var oldRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var duplicateWrapper in duplicateWrappers)
                {
                    var duplicateRef = duplicateWrapper.Value<string>("object_ref");
                    if (!string.IsNullOrWhiteSpace(duplicateRef)) oldRefs.Add(duplicateRef);
                }
                foreach (var alias in aliases)
                    if (!string.IsNullOrWhiteSpace(alias.Value<string>())) oldRefs.Add(alias.Value<string>());

                var canonicalDetails = keeper["design_details"] as Newtonsoft.Json.Linq.JObject;
                if (canonicalDetails == null)
                {
                    canonicalDetails = new Newtonsoft.Json.Linq.JObject();
                    keeper["design_details"] = canonicalDetails;
                }
                // The keeper's arrays are normalized before merging, so duplicates from other
                // wrappers are checked against clean requirement_ref sets.
                EnsureCanonicalSystemRequirementArray(canonicalDetails, "hierarchy_requirements", formulaIdent, canonicalName, notices);
                EnsureCanonicalSystemRequirementArray(canonicalDetails, "selection_requirements", formulaIdent, canonicalName, notices);

                // ToList takes a snapshot because Remove changes the planned array during the
                // loop. The keeper is skipped by reference.
                foreach (var duplicateWrapper in duplicateWrappers.Where(item => !ReferenceEquals(item, keeper)).ToList())
                {
                    var duplicateDetails = duplicateWrapper["design_details"] as Newtonsoft.Json.Linq.JObject;
                    MergeCanonicalRequirementArrays(canonicalDetails, duplicateDetails, "hierarchy_requirements", formulaIdent, canonicalName);
                    MergeCanonicalRequirementArrays(canonicalDetails, duplicateDetails, "selection_requirements", formulaIdent, canonicalName);
                    var duplicateRef = duplicateWrapper.Value<string>("object_ref");
                    // Rewriting runs before the wrapper is removed, and the removed wrapper's ref
                    // is redirected throughout the plan.
                    RewriteDesignObjectRef(plan, duplicateRef, canonicalRef);
                    duplicateWrapper.Remove();
                    AddNormalizationNotice(notices, "Call 1: duplicate planned wrapper системного справочника '" + canonicalName + "' объединен runtime в object_ref='" + canonicalRef + "'.");
                }

                // Alias tokens already swapped out by RewriteDesignObjectRef are detached and have
                // a null Parent, so only the untouched ones are replaced.
                foreach (var alias in aliases.Where(token => token.Parent != null)) alias.Replace(canonicalRef);
                // This covers parent_ref and related_object_refs entries that still point at any
                // old ref.
                foreach (var oldRef in oldRefs) RewriteDesignObjectRef(plan, oldRef, canonicalRef);

                // The keeper's identity comes from the live object, with canonicalName used when
                // the live name is blank. Parent and relation links are cleared, and the type key
                // is dropped in favour of object_type.
                keeper["object_ref"] = canonicalRef;
                keeper["object_type"] = "SystemDictionary";
                keeper.Remove("type");
                keeper["name"] = string.IsNullOrWhiteSpace(live.Name) ? canonicalName : live.Name;
                keeper["formula_ident"] = live.FormulaIdent ?? formulaIdent;
                keeper["action"] = "reuse";
                keeper["existing_object_code"] = live.ObjectId;
                keeper["parent_ref"] = Newtonsoft.Json.Linq.JValue.CreateNull();
                keeper["parent_existing_object_code"] = Newtonsoft.Json.Linq.JValue.CreateNull();
                keeper["related_object_refs"] = new Newtonsoft.Json.Linq.JArray();

                // A missing or non-boolean value becomes false.
                var aggregation = canonicalDetails["aggregation_required"];
                if (aggregation == null || aggregation.Type != Newtonsoft.Json.Linq.JTokenType.Boolean)
                {
                    canonicalDetails["aggregation_required"] = false;
                    AddNormalizationNotice(notices, "Call 1: SystemDictionary '" + canonicalName + "'.aggregation_required нормализован runtime в false.");
                }
                var hierarchyRequirements = canonicalDetails["hierarchy_requirements"] as Newtonsoft.Json.Linq.JArray;
                // A true value with no hierarchy requirement to back it is turned to false.
                if (canonicalDetails.Value<bool?>("aggregation_required") == true && (hierarchyRequirements == null || hierarchyRequirements.Count == 0))
                {
                    canonicalDetails["aggregation_required"] = false;
                    AddNormalizationNotice(notices, "Call 1: SystemDictionary '" + canonicalName + "' имел aggregation_required=true без hierarchy requirement; runtime снял неразрешимое требование вместо correction-round.");
                }

                // Writing the array back covers the case where it was missing.
                var selectionRequirements = canonicalDetails["selection_requirements"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
                canonicalDetails["selection_requirements"] = selectionRequirements;
                var existingSelections = new HashSet<string>(
                    selectionRequirements.OfType<Newtonsoft.Json.Linq.JObject>().Select(item => item.Value<string>("requirement_ref")).Where(value => !string.IsNullOrWhiteSpace(value)),
                    StringComparer.OrdinalIgnoreCase);
                // Runs after the rewrites, so selection refs that pointed at old aliases are now
                // found under canonicalRef.
                foreach (var selectionRef in CollectTemporalSelectionRefsForSystemDictionary(plan, canonicalRef, formulaIdent))
                {
                    // Refs already present, compared without case, are not added twice.
                    if (string.IsNullOrWhiteSpace(selectionRef) || existingSelections.Contains(selectionRef)) continue;
                    selectionRequirements.Add(new Newtonsoft.Json.Linq.JObject
                    {
                        ["requirement_ref"] = selectionRef,
                        ["semantic"] = BuildCanonicalTemporalRequirementSemantic(selectionRef, formulaIdent, canonicalName)
                    });
                    existingSelections.Add(selectionRef);
                    AddNormalizationNotice(notices, "Call 1: для системного справочника '" + canonicalName + "' runtime добавил явно используемый selection requirement '" + selectionRef + "'.");
                }

                // One summary notice is added for each dictionary that was canonicalized.
                AddNormalizationNotice(notices, "Call 1: системный справочник '" + canonicalName + "' канонизирован runtime как planned reuse object_ref='" + canonicalRef + "', existing_object_code='" + live.ObjectId + "'. Ошибки identity/shape Periods/Days ИИ не возвращаются.");
            }
        }

        /// <summary>
        /// Matches a value against the live object's id, name and FormulaIdent, then against
        /// formulaIdent and canonicalName, all without case. It then tries a slug form. Any
        /// formulaIdent other than Periods is checked against the Days slugs.
        /// </summary>
        private static bool IsCanonicalTimeSystemDictionaryAlias(
            string value,
            string formulaIdent,
            string canonicalName,
            AICompactModelTreeObject live)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            if (live != null && (string.Equals(value, live.ObjectId, StringComparison.OrdinalIgnoreCase) || string.Equals(value, live.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(value, live.FormulaIdent, StringComparison.OrdinalIgnoreCase))) return true;
            if (string.Equals(value, formulaIdent, StringComparison.OrdinalIgnoreCase) || string.Equals(value, canonicalName, StringComparison.OrdinalIgnoreCase)) return true;
            // Runs of characters other than Latin or Cyrillic lowercase letters and digits
            // collapse to a single underscore, and the edges are trimmed. Example: " Dic-Periods "
            // becomes "dic_periods".
            var canonical = Regex.Replace(value.Trim().ToLowerInvariant(), "[^a-zа-я0-9]+", "_").Trim('_');
            if (string.Equals(formulaIdent, "Periods", StringComparison.OrdinalIgnoreCase))
                return canonical == "dic_periods" || canonical == "dictionary_periods" || canonical == "system_periods" || canonical == "периоды" || canonical == "справочник_периоды";
            return canonical == "dic_days" || canonical == "dictionary_days" || canonical == "system_days" || canonical == "дни" || canonical == "справочник_дни";
        }

        /// <summary>
        /// Rewrites details[field] as an array of objects with unique requirement_ref values. A
        /// missing or non-array value becomes an empty array.
        /// </summary>
        private static void EnsureCanonicalSystemRequirementArray(
            Newtonsoft.Json.Linq.JObject details,
            string field,
            string formulaIdent,
            string canonicalName,
            IList<string> notices)
        {
            if (details == null) return;
            var source = details[field] as Newtonsoft.Json.Linq.JArray;
            if (source == null)
            {
                details[field] = new Newtonsoft.Json.Linq.JArray();
                return;
            }
            var normalized = new Newtonsoft.Json.Linq.JArray();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in source)
            {
                Newtonsoft.Json.Linq.JObject obj = item as Newtonsoft.Json.Linq.JObject;
                // Plain string items become objects with a generated semantic. Blank strings are
                // then dropped by the requirement_ref check.
                if (obj == null && item.Type == Newtonsoft.Json.Linq.JTokenType.String)
                {
                    var value = item.Value<string>();
                    obj = new Newtonsoft.Json.Linq.JObject
                    {
                        ["requirement_ref"] = value,
                        ["semantic"] = BuildCanonicalTemporalRequirementSemantic(value, formulaIdent, canonicalName)
                    };
                }
                if (obj == null) continue;
                var reqRef = obj.Value<string>("requirement_ref");
                // Items with a blank requirement_ref are dropped. For repeated refs, compared
                // without case, the first one is kept.
                if (string.IsNullOrWhiteSpace(reqRef) || !seen.Add(reqRef)) continue;
                // When HasSemanticRequirement rejects the existing semantic, a generated one
                // replaces it.
                if (!HasSemanticRequirement(obj["semantic"]))
                    obj["semantic"] = BuildCanonicalTemporalRequirementSemantic(reqRef, formulaIdent, canonicalName);
                normalized.Add(obj);
            }
            details[field] = normalized;
        }

        /// <summary>
        /// Adds the source's requirement objects to the target, skipping refs the target already
        /// has. Both sides are normalized first.
        /// </summary>
        private static void MergeCanonicalRequirementArrays(
            Newtonsoft.Json.Linq.JObject targetDetails,
            Newtonsoft.Json.Linq.JObject sourceDetails,
            string field,
            string formulaIdent,
            string canonicalName)
        {
            // A null details object on either side makes the merge a no-op.
            if (targetDetails == null || sourceDetails == null) return;
            EnsureCanonicalSystemRequirementArray(targetDetails, field, formulaIdent, canonicalName, null);
            EnsureCanonicalSystemRequirementArray(sourceDetails, field, formulaIdent, canonicalName, null);
            var target = targetDetails[field] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
            targetDetails[field] = target;
            var seen = new HashSet<string>(target.OfType<Newtonsoft.Json.Linq.JObject>().Select(item => item.Value<string>("requirement_ref")).Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
            foreach (var item in (sourceDetails[field] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>())
            {
                var reqRef = item.Value<string>("requirement_ref");
                // A DeepClone copy is added, so the source array keeps its own items.
                if (!string.IsNullOrWhiteSpace(reqRef) && seen.Add(reqRef)) target.Add(item.DeepClone());
            }
        }

        /// <summary>
        /// Rewrites oldRef to newRef, ignoring case, in string parent_ref and dictionary_ref values
        /// and in string entries of related_object_refs arrays at any depth. Blank or equal refs
        /// make this a no-op.
        /// </summary>
        private static void RewriteDesignObjectRef(Newtonsoft.Json.Linq.JObject plan, string oldRef, string newRef)
        {
            if (plan == null || string.IsNullOrWhiteSpace(oldRef) || string.IsNullOrWhiteSpace(newRef) || string.Equals(oldRef, newRef, StringComparison.OrdinalIgnoreCase)) return;
            foreach (var field in new[] { "parent_ref", "dictionary_ref" })
                foreach (var token in plan.SelectTokens("$.." + field).OfType<Newtonsoft.Json.Linq.JValue>().Where(token => token.Type == Newtonsoft.Json.Linq.JTokenType.String).ToList())
                    if (string.Equals(token.Value<string>(), oldRef, StringComparison.OrdinalIgnoreCase)) token.Replace(newRef);
            foreach (var array in plan.SelectTokens("$..related_object_refs").OfType<Newtonsoft.Json.Linq.JArray>().ToList())
                for (var index = 0; index < array.Count; index++)
                    if (array[index].Type == Newtonsoft.Json.Linq.JTokenType.String && string.Equals(array[index].Value<string>(), oldRef, StringComparison.OrdinalIgnoreCase)) array[index] = newRef;
        }

        /// <summary>
        /// Returns a set of selection requirement refs, ignoring case, drawn from three places.
        /// These are slice requirements whose dictionary_ref equals objectRef, the scalar
        /// selection_requirement_ref of planned objects with that dictionary_ref, and every
        /// fill_methods ref that looks temporal. The set is empty for a null plan or a blank
        /// objectRef.
        /// </summary>
        private static IEnumerable<string> CollectTemporalSelectionRefsForSystemDictionary(
            Newtonsoft.Json.Linq.JObject plan,
            string objectRef,
            string formulaIdent)
        {
            var refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (plan == null || string.IsNullOrWhiteSpace(objectRef)) return refs;

            foreach (var slice in plan.SelectTokens("$..slice_requirements[*]").OfType<Newtonsoft.Json.Linq.JObject>())
            {
                if (!string.Equals(slice.Value<string>("dictionary_ref"), objectRef, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var value in (slice["selection_requirement_refs"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).Values<string>())
                    if (!string.IsNullOrWhiteSpace(value)) refs.Add(value);
            }
            foreach (var item in (plan["planned_objects"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>())
            {
                var details = item["design_details"] as Newtonsoft.Json.Linq.JObject;
                if (details != null && string.Equals(details.Value<string>("dictionary_ref"), objectRef, StringComparison.OrdinalIgnoreCase))
                {
                    var scalar = details.Value<string>("selection_requirement_ref");
                    if (!string.IsNullOrWhiteSpace(scalar)) refs.Add(scalar);
                }
            }
            // These refs are not tied to objectRef. Only the name test for Periods or Days filters
            // them.
            foreach (var value in plan.SelectTokens("$..fill_methods[*].selection_requirement_refs[*]").Values<string>())
                if (IsTemporalSelectionRequirementRef(value, formulaIdent)) refs.Add(value);
            return refs;
        }

        /// <summary>
        /// Example for Periods: "per_fact" becomes "PER_FACT" and matches by prefix, and
        /// "MONTHLY_PERIODS" matches by containing PERIOD. For Days, "DAY_PLAN" matches but a bare
        /// "DAY" does not.
        /// </summary>
        private static bool IsTemporalSelectionRequirementRef(string value, string formulaIdent)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var normalized = value.Trim().ToUpperInvariant();
            if (string.Equals(formulaIdent, "Periods", StringComparison.OrdinalIgnoreCase))
                return normalized.StartsWith("PER_", StringComparison.Ordinal) || normalized.IndexOf("PERIOD", StringComparison.Ordinal) >= 0;
            return normalized.StartsWith("DAY_", StringComparison.Ordinal) || normalized.IndexOf("DAYS", StringComparison.Ordinal) >= 0;
        }

        private static string BuildCanonicalTemporalRequirementSemantic(
            string requirementRef,
            string formulaIdent,
            string canonicalName)
        {
            // FACT is checked before PLAN, so "PLAN_VS_FACT" gets the fact text. A ref with
            // neither gets generic text, with "?" for a null ref.
            var normalized = (requirementRef ?? string.Empty).Trim().ToUpperInvariant();
            if (normalized.IndexOf("FACT", StringComparison.Ordinal) >= 0) return string.Equals(formulaIdent, "Periods", StringComparison.OrdinalIgnoreCase) ? "Периоды факта до первого планового периода." : "Дни фактической части временного диапазона.";
            if (normalized.IndexOf("PLAN", StringComparison.Ordinal) >= 0) return string.Equals(formulaIdent, "Periods", StringComparison.OrdinalIgnoreCase) ? "Периоды плана начиная с первого планового периода." : "Дни плановой части временного диапазона.";
            return "Semantic selection requirement '" + (requirementRef ?? "?") + "' для системного справочника " + canonicalName + ".";
        }
    }
}
