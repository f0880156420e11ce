/*
 * Turns problems found in an AI-produced execution plan into structured AIValidationIssue records.
 * Each record names the JSON location, the received value, how to resolve it and, where a closed
 * choice exists, a candidate query. One method checks each planned object's
 * parent_existing_object_code against the compact model tree snapshot and the execution object
 * type catalog. Two other methods sort free-text validation messages by substring and regex into
 * field paths, resolution kinds and candidate queries, and a helper writes a concrete repair for
 * dimensions that lack a dictionary. Both message-based builders end each issue the same way:
 * resolve a JSON pointer, fill Received, then fetch candidates only if a candidate query was set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Returns one issue per planned object whose parent_existing_object_code does not name a
        /// live, type-compatible object in the current model snapshot; entries without that code
        /// are skipped entirely. A null plan or an absent planned_objects array yields an empty
        /// list.
        /// </summary>
        private List<AIValidationIssue> ValidateDesignExistingParentIdentity(JObject executionPlan, string userRole)
        {
            var issues = new List<AIValidationIssue>();
            if (executionPlan == null)
                return issues;

            // Snapshot objects are indexed by ObjectId case-insensitively; when ids repeat, only
            // the first object is kept, and objects with a blank id are unreachable, so a code
            // pointing at them counts as invalid.
            var snapshot = operationHost.GetCompactModelTreeSnapshot();
            var snapshotObjects = snapshot?.Objects ?? new List<AICompactModelTreeObject>();
            var snapshotById = snapshotObjects
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.ObjectId))
                .GroupBy(item => item.ObjectId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // The unfiltered descriptor list is kept for GetCanonicalSnapshotObjectType, while the
            // type-keyed dictionary (first descriptor wins on duplicate types) is used to look up
            // the planned object's own type.
            var descriptors = GetExecutionObjectTypeCatalog().ObjectTypes
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Type))
                .ToList();
            var descriptorsByType = descriptors
                .GroupBy(item => item.Type, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // A missing or non-array planned_objects becomes an empty array, so the loop simply
            // does nothing.
            var plannedObjects = executionPlan["planned_objects"] as JArray ?? new JArray();

            // The loop index is kept because it is written into both Field and JsonPointer of each
            // issue.
            for (var index = 0; index < plannedObjects.Count; index++)
            {
                var item = plannedObjects[index] as JObject;
                if (item == null)
                    continue;
                var parentCode = item.Value<string>("parent_existing_object_code");
                if (string.IsNullOrWhiteSpace(parentCode))
                    continue;

                // An unknown or null type gives a null descriptor (looked up under the empty
                // string), and then only the existence and not-deleted checks apply to the parent.
                var objectType = AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type"));
                AIExecutionObjectTypeDescriptor descriptor;
                descriptorsByType.TryGetValue(objectType ?? string.Empty, out descriptor);
                AICompactModelTreeObject parent;
                // Parent validity builds up in stages: the parent must exist and not be deleted,
                // then one of two type rules may narrow it further.
                var parentValid = snapshotById.TryGetValue(parentCode, out parent) && parent != null && !parent.IsDeleted;
                // The GnType rule applies only when the parent lists at least one allowed child
                // GnType; a null or empty list means this rule does not restrict the parent.
                if (parentValid && descriptor != null && descriptor.GnType.HasValue && parent.AllowedChildGnTypes != null && parent.AllowedChildGnTypes.Count > 0)
                    parentValid = parent.AllowedChildGnTypes.Contains(descriptor.GnType.Value);
                // The OwnerType rule is used only for descriptors without a GnType, so at most one
                // of the two type rules runs for any planned object.
                if (parentValid && descriptor != null && !descriptor.GnType.HasValue && !string.IsNullOrWhiteSpace(descriptor.OwnerType))
                {
                    // OwnerType is a pipe-separated list matched case-insensitively after
                    // trimming; for example "TypeA | TypeB" accepts a parent whose canonical type
                    // is "typeb".
                    var allowedTypes = new HashSet<string>(
                        descriptor.OwnerType.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(value => value.Trim()),
                        StringComparer.OrdinalIgnoreCase);
                    var parentType = GetCanonicalSnapshotObjectType(parent, descriptors);
                    // If OwnerType holds nothing but separators, the set is empty and any parent
                    // type is accepted.
                    parentValid = allowedTypes.Count == 0 || allowedTypes.Contains(parentType ?? string.Empty);
                }
                if (parentValid)
                    continue;

                // The candidate query looks in the model tree snapshot for existing objects that
                // could serve as the parent, using the same type rule that failed above.
                var candidateQuery = new AIValidationCandidateQuery
                {
                    Kind = "model_object",
                    Source = "model_tree_snapshot",
                    RequiredValueKind = "object_code"
                };
                // GnType takes precedence, as in the validity check; otherwise the trimmed,
                // non-blank, case-insensitively distinct OwnerType entries become the expected
                // parent types.
                if (descriptor != null && descriptor.GnType.HasValue)
                    candidateQuery.AllowedChildGnType = descriptor.GnType.Value;
                else if (descriptor != null && !string.IsNullOrWhiteSpace(descriptor.OwnerType))
                    candidateQuery.ExpectedObjectTypes = descriptor.OwnerType
                        .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(value => value.Trim())
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                // IssueId is "VAL-" plus the first 10 hex digits of a new GUID, for example
                // "VAL-3f2a9c01bd", so ids differ between runs. Field and JsonPointer both embed
                // the loop index, for example index 2 gives
                // "/planned_objects/2/parent_existing_object_code".
                var issue = new AIValidationIssue
                {
                    IssueId = "VAL-" + Guid.NewGuid().ToString("N").Substring(0, 10),
                    Code = "planned_existing_parent_code_invalid",
                    Field = "planned_objects[" + index + "].parent_existing_object_code",
                    JsonPointer = "/planned_objects/" + index + "/parent_existing_object_code",
                    Expected = "GnCode существующего допустимого родителя для ObjectType=" + objectType,
                    Received = parentCode,
                    RequiredValueKind = "object_code",
                    ResolutionType = "candidate_resolution",
                    CandidateQuery = candidateQuery,
                    Message = "parent_existing_object_code должен быть точным GnCode существующего допустимого родителя из CURRENT_MODEL snapshot."
                };
                // Candidates are filled before the issue is added, and the user role is passed
                // through to that lookup.
                PopulateValidationIssueCandidates(issue, userRole);
                issues.Add(issue);
            }

            return issues;
        }

        /// <summary>
        /// Returns repair text for task_definition.dimensions[dimensionIndex], or null when the
        /// dimension has no name or a matching dictionary is already planned. Otherwise the text is
        /// either a concrete reuse object (exactly one snapshot match) or generic advice.
        /// </summary>
        private string BuildDimensionDictionaryRepairInstruction(JObject executionPlan, int dimensionIndex)
        {
            // The plan, the dimensions array, the index range and the element type are all checked
            // in turn, so any miss leads to a null name and an early null return.
            var taskDefinition = executionPlan?.SelectToken("design_basis.task_definition") as JObject;
            var dimensions = taskDefinition?["dimensions"] as JArray;
            var dimension = dimensions != null && dimensionIndex >= 0 && dimensionIndex < dimensions.Count
                ? dimensions[dimensionIndex] as JObject
                : null;
            var dimensionName = dimension?.Value<string>("name");
            if (string.IsNullOrWhiteSpace(dimensionName))
                return null;

            // executionPlan is known to be non-null here because a null plan has already returned
            // through the missing dimension name.
            var plannedObjects = executionPlan["planned_objects"] as JArray;
            // A planned UserDictionary or SystemDictionary whose name or formula_ident equals the
            // dimension name, compared case-insensitively, counts as already planned, so no repair
            // is suggested.
            var hasPlannedMatch = (plannedObjects ?? new JArray()).OfType<JObject>().Any(item =>
            {
                var type = AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type"));
                return (string.Equals(type, "UserDictionary", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(type, "SystemDictionary", StringComparison.OrdinalIgnoreCase)) &&
                       (string.Equals(item.Value<string>("name"), dimensionName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(item.Value<string>("formula_ident"), dimensionName, StringComparison.OrdinalIgnoreCase));
            });
            if (hasPlannedMatch)
                return null;

            var snapshot = operationHost.GetCompactModelTreeSnapshot();
            var descriptors = GetExecutionObjectTypeCatalog().ObjectTypes
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Type))
                .GroupBy(item => item.Type, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Live snapshot objects whose canonical type is one of the two dictionary types and
            // whose Name or FormulaIdent equals the dimension name become reuse candidates.
            var candidates = (snapshot?.Objects ?? Enumerable.Empty<AICompactModelTreeObject>())
                .Where(item => item != null && !item.IsDeleted)
                .Where(item =>
                {
                    var type = GetCanonicalSnapshotObjectType(item, descriptors.Values);
                    return string.Equals(type, "UserDictionary", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(type, "SystemDictionary", StringComparison.OrdinalIgnoreCase);
                })
                .Where(item => string.Equals(item.Name, dimensionName, StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(item.FormulaIdent, dimensionName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Builds a stable object_ref from the name: lower-case it, turn every non-letter or
            // non-digit into '_', then trim underscores at both ends. For example "  Q-1 " gives
            // "__q_1_", then "q_1", then "dimension_q_1".
            var objectRef = "dimension_" + new string(dimensionName.ToLowerInvariant()
                .Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()).Trim('_');
            // A name with no letters or digits leaves only the bare prefix, so a fixed fallback
            // ref is used instead.
            if (string.Equals(objectRef, "dimension_", StringComparison.Ordinal))
                objectRef = "dimension_object";

            // Only a single unambiguous match yields a concrete planned object; zero or several
            // matches fall through to the generic instruction.
            if (candidates.Count == 1)
            {
                var candidate = candidates[0];
                var type = GetCanonicalSnapshotObjectType(candidate, descriptors.Values);
                // The suggested object reuses the snapshot object by its ObjectId, sets no parent,
                // and keeps FormulaIdent as a JSON null when it is blank.
                var plannedObject = new JObject
                {
                    ["object_ref"] = objectRef,
                    ["object_type"] = type,
                    ["name"] = candidate.Name ?? dimensionName,
                    ["formula_ident"] = string.IsNullOrWhiteSpace(candidate.FormulaIdent) ? (JToken)JValue.CreateNull() : new JValue(candidate.FormulaIdent),
                    ["action"] = "reuse",
                    ["existing_object_code"] = candidate.ObjectId,
                    ["parent_ref"] = JValue.CreateNull(),
                    ["parent_existing_object_code"] = JValue.CreateNull(),
                    ["purpose"] = "Срез " + dimensionName,
                    ["related_object_refs"] = new JArray(),
                    ["design_details"] = new JObject()
                };
                // The object is serialized on one line so the whole instruction stays a single
                // string naming both the object to add and the object_ref to set on the dimension.
                return "Очевидное исправление по CURRENT_MODEL: добавь planned_object " +
                       plannedObject.ToString(Formatting.None) + " и установи task_definition.dimensions[" + dimensionIndex +
                       "].object_ref='" + objectRef + "'.";
            }

            // The generic advice is non-null, so callers treat it as a repair just like the
            // concrete suggestion.
            return "Для среза '" + dimensionName + "' добавь отдельный planned UserDictionary/SystemDictionary create/reuse и установи его object_ref в task_definition.dimensions[" + dimensionIndex + "].object_ref.";
        }

        /// <summary>
        /// Creates one issue per message. The message text decides the Field, RequiredValueKind,
        /// ResolutionType and candidate query, and branches are tried in order so that only the
        /// first match applies.
        /// </summary>
        private List<AIValidationIssue> BuildTaskDefinitionPlanValidationIssues(
            JObject executionPlan,
            IEnumerable<string> messages,
            string userRole)
        {
            var issues = new List<AIValidationIssue>();
            // planned_objects is read only for the reuse branch, which needs the object type at
            // the reported index.
            var plannedObjects = executionPlan == null ? null : executionPlan["planned_objects"] as JArray;
            foreach (var message in messages ?? Enumerable.Empty<string>())
            {
                var issue = new AIValidationIssue
                {
                    IssueId = "VAL-" + Guid.NewGuid().ToString("N").Substring(0, 10),
                    Code = "task_definition_plan_invalid",
                    Expected = null,
                    Received = null,
                    RequiredValueKind = "value",
                    ResolutionType = "manual_correction",
                    Message = message,
                    Instruction = message
                };
                // A null message is treated as empty text, so it matches no branch and stays a
                // plain manual_correction issue.
                var normalizedMessage = message ?? string.Empty;
                // solution_kind is checked first and resolves to a fixed two-value enum.
                if (normalizedMessage.IndexOf("execution_plan.solution_kind", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    issue.Field = "execution_plan.solution_kind";
                    issue.CandidateQuery = CreateEnumCandidateQuery("value", "design_only", "design_and_execute");
                }
                else if (Regex.IsMatch(normalizedMessage, @"planned_objects\[\d+\]\.action", RegexOptions.IgnoreCase))
                {
                    // The index is parsed a second time to rebuild Field; if parsing fails, Field
                    // stays unset, but the enum candidate query is still attached.
                    var actionMatch = Regex.Match(normalizedMessage, @"planned_objects\[(\d+)\]\.action", RegexOptions.IgnoreCase);
                    if (actionMatch.Success && int.TryParse(actionMatch.Groups[1].Value, out var plannedActionIndex))
                        issue.Field = "planned_objects[" + plannedActionIndex + "].action";
                    issue.CandidateQuery = CreateEnumCandidateQuery("value", "create", "reuse", "edit", "delete");
                }
                else if (normalizedMessage.IndexOf("task_definition.dimensions[", StringComparison.OrdinalIgnoreCase) >= 0 &&
                         normalizedMessage.IndexOf(".object_ref", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // If the exact path does not match the regex, Field falls back to a form
                    // without an index, and no repair is tried because no index is known.
                    var dimensionMatch = Regex.Match(normalizedMessage, @"task_definition\.dimensions\[(\d+)\]\.object_ref", RegexOptions.IgnoreCase);
                    issue.Field = dimensionMatch.Success
                        ? "task_definition.dimensions[" + dimensionMatch.Groups[1].Value + "].object_ref"
                        : "task_definition.dimensions[].object_ref";
                    issue.RequiredValueKind = "object_ref";
                    // A repair is attempted only when the index parses; a null or blank result
                    // means the plan already has a matching dictionary or the dimension has no
                    // name.
                    var dimensionRepair = dimensionMatch.Success &&
                                          int.TryParse(dimensionMatch.Groups[1].Value, out var failedDimensionIndex)
                        ? BuildDimensionDictionaryRepairInstruction(executionPlan, failedDimensionIndex)
                        : null;
                    // A repair replaces the candidate search: the instruction becomes the original
                    // message followed by the repair text, and no candidate query is set.
                    if (!string.IsNullOrWhiteSpace(dimensionRepair))
                    {
                        issue.ResolutionType = "obvious_repair";
                        issue.Instruction = normalizedMessage + " " + dimensionRepair;
                    }
                    else
                    {
                        // Without a repair, candidates are dictionary objects already in the plan,
                        // because the dimension needs an object_ref and not a model code.
                        issue.CandidateQuery = new AIValidationCandidateQuery
                        {
                            Kind = "planned_object",
                            Source = "scope_execution_plan",
                            RequiredValueKind = "object_ref",
                            ExpectedObjectTypes = new List<string> { "UserDictionary", "SystemDictionary" }
                        };
                    }
                }
                else if (normalizedMessage.IndexOf("related_object_refs", StringComparison.OrdinalIgnoreCase) >= 0 &&
                         normalizedMessage.IndexOf("не найден", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Message branches for unresolved related_object_refs and parent_ref both
                    // point to planned objects by object_ref. Each needs the field name and the
                    // 'не найден' marker to appear together.
                    issue.RequiredValueKind = "object_ref";
                    issue.CandidateQuery = new AIValidationCandidateQuery
                    {
                        Kind = "planned_object",
                        Source = "scope_execution_plan",
                        RequiredValueKind = "object_ref"
                    };
                }
                else if (normalizedMessage.IndexOf("parent_ref", StringComparison.OrdinalIgnoreCase) >= 0 &&
                         normalizedMessage.IndexOf("не найден", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    issue.RequiredValueKind = "object_ref";
                    issue.CandidateQuery = new AIValidationCandidateQuery
                    {
                        Kind = "planned_object",
                        Source = "scope_execution_plan",
                        RequiredValueKind = "object_ref"
                    };
                }
                else if (Regex.IsMatch(normalizedMessage, @"planned_objects\[\d+\] reuse требует existing_object_code", RegexOptions.IgnoreCase))
                {
                    // The regex test above is not anchored, so this match takes the first
                    // "planned_objects[n]" in the message as the index.
                    var indexMatch = Regex.Match(normalizedMessage, @"planned_objects\[(\d+)\]", RegexOptions.IgnoreCase);
                    // An index outside planned_objects, or a missing array, leaves the issue as a
                    // plain manual correction with no Field and no query.
                    if (indexMatch.Success &&
                        int.TryParse(indexMatch.Groups[1].Value, out var plannedObjectIndex) &&
                        plannedObjects != null &&
                        plannedObjectIndex >= 0 &&
                        plannedObjectIndex < plannedObjects.Count)
                    {
                        var plannedObject = plannedObjects[plannedObjectIndex] as JObject;
                        var objectType = plannedObject == null
                            ? null
                            : AIScopeObjectTypeCatalog.NormalizeKnownType(plannedObject.Value<string>("object_type"));
                        // The issue is redirected to existing_object_code, and candidates are
                        // limited to snapshot objects of the planned object's normalized type; an
                        // empty type list is used when that type is unknown.
                        issue.Field = "planned_objects[" + plannedObjectIndex + "].existing_object_code";
                        issue.RequiredValueKind = "object_code";
                        issue.CandidateQuery = new AIValidationCandidateQuery
                        {
                            Kind = "model_object",
                            Source = "model_tree_snapshot",
                            RequiredValueKind = "object_code",
                            ExpectedObjectTypes = string.IsNullOrWhiteSpace(objectType)
                                ? new List<string>()
                                : new List<string> { objectType }
                        };
                    }
                }
                else if (normalizedMessage.IndexOf("fill_method", StringComparison.OrdinalIgnoreCase) >= 0 &&
                         normalizedMessage.IndexOf("method='", StringComparison.OrdinalIgnoreCase) >= 0 &&
                         normalizedMessage.IndexOf("допускает input|load|copy|formula|aggregation", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // All three markers must appear together before this branch is taken.
                    issue.RequiredValueKind = "value";
                    issue.CandidateQuery = CreateEnumCandidateQuery("value", "input", "load", "copy", "formula", "aggregation");
                    issue.Expected = "fill_method.method: input|load|copy|formula|aggregation";
                    // The instruction adds a note that method_ref and the method enum are separate
                    // fields, with the Expected value listing the allowed enum.
                    issue.Instruction = normalizedMessage +
                                        " Поле method_ref — уникальный semantic ID метода; " +
                                        "enum вида input/load/copy/formula/aggregation передается отдельным полем method.";
                }
                else if (normalizedMessage.IndexOf("source=own|context", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    issue.RequiredValueKind = "value";
                    issue.CandidateQuery = CreateEnumCandidateQuery("value", "own", "context");
                    issue.Expected = "slice_requirement.source: own|context";
                }
                else if (normalizedMessage.IndexOf(".object_type должен быть точным ObjectType", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The candidate query asks the scope object catalog for valid type names at
                    // the task_definition stage.
                    issue.RequiredValueKind = "value";
                    issue.CandidateQuery = new AIValidationCandidateQuery
                    {
                        Kind = "object_type",
                        Source = "scope_object_catalog",
                        RequiredValueKind = "value",
                        StageId = "task_definition"
                    };
                }
                // The pointer is resolved from the Field (which may be unset) together with the
                // message, so issues without a Field can still be located.
                issue.JsonPointer = ResolveDesignPlanValidationJsonPointer(executionPlan, issue.Field, issue.Message);
                // A null prefix means the pointer is resolved directly against the execution plan
                // root.
                PopulateValidationIssueCurrentValue(issue, executionPlan, null);
                // Candidates are fetched only for branches that set a query, so messages that
                // match no branch skip that lookup.
                if (issue.CandidateQuery != null)
                    PopulateValidationIssueCandidates(issue, userRole);
                issues.Add(issue);
            }

            return issues;
        }

        /// <summary>
        /// A generic form of the message classifier for any error code. Pointers and current values
        /// are resolved against an optional structuredRoot, and rootPrefix is the pointer prefix
        /// that stands for that root.
        /// </summary>
        private List<AIValidationIssue> BuildValidationIssuesFromMessages(
            IEnumerable<string> messages,
            string errorCode,
            string userRole,
            JObject structuredRoot = null,
            string rootPrefix = null)
        {
            var issues = new List<AIValidationIssue>();
            foreach (var message in messages ?? Enumerable.Empty<string>())
            {
                var issue = new AIValidationIssue
                {
                    IssueId = "VAL-" + Guid.NewGuid().ToString("N").Substring(0, 10),
                    Code = errorCode,
                    Expected = null,
                    Received = null,
                    RequiredValueKind = "value",
                    ResolutionType = "manual_correction",
                    Message = message,
                    Instruction = message
                };
                // A message that names a catalog type which has a GnType first gets a model-object
                // candidate query for that type. The text rules below may override it.
                var type = ExtractObjectTypeFromValidationMessage(message);
                if (!string.IsNullOrWhiteSpace(type))
                {
                    var descriptor = GetExecutionObjectTypeCatalog().ObjectTypes
                        .FirstOrDefault(item => item != null && string.Equals(item.Type, type, StringComparison.OrdinalIgnoreCase));
                    if (descriptor != null && descriptor.GnType.HasValue)
                    {
                        issue.RequiredValueKind = "object_code";
                        issue.CandidateQuery = new AIValidationCandidateQuery
                        {
                            Kind = "model_object",
                            Source = "model_tree_snapshot",
                            RequiredValueKind = "object_code",
                            ExpectedObjectTypes = new List<string> { descriptor.Type }
                        };
                    }
                }

                // The field-removal case is checked before the general parent_ref case because its
                // message also contains "parent_ref". Without this order it would be misread as a
                // missing reference.
                if ((message ?? string.Empty).IndexOf("не должен задавать parent_ref/parent_existing_object_code", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    issue.RequiredValueKind = "field_removal";
                    issue.ResolutionType = "remove_field";
                    // Clearing the query drops any type-based query set above, so no candidate
                    // lookup runs for a removal.
                    issue.CandidateQuery = null;
                    issue.Instruction = (message ?? string.Empty) +
                                        " Это однозначная коррекция: удали parent_ref и parent_existing_object_code; candidates не требуются.";
                }
                else if ((message ?? string.Empty).IndexOf("parent_ref", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The parent_ref, subcontract_ref, axis, action and TEXT branches each replace
                    // any type-based query from above, since only the first matching branch runs.
                    issue.RequiredValueKind = "object_ref";
                    issue.CandidateQuery = new AIValidationCandidateQuery { Kind = "planned_object", Source = "scope_execution_plan", RequiredValueKind = "object_ref" };
                }
                else if ((message ?? string.Empty).IndexOf("subcontract_ref", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    issue.RequiredValueKind = "subcontract_id";
                    issue.CandidateQuery = new AIValidationCandidateQuery { Kind = "subcontract", Source = "scope_execution_plan", RequiredValueKind = "subcontract_id" };
                }
                else if ((message ?? string.Empty).IndexOf("axis=horizontal|vertical", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Enum choices here are marked candidate_choice instead of staying
                    // manual_correction.
                    issue.RequiredValueKind = "value";
                    issue.ResolutionType = "candidate_choice";
                    issue.CandidateQuery = CreateEnumCandidateQuery("value", "horizontal", "vertical");
                }
                else if ((message ?? string.Empty).IndexOf("требует semantic action create|reuse|edit|delete", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         (message ?? string.Empty).IndexOf("parameter_spec требует action=create|reuse|edit|delete", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    issue.RequiredValueKind = "value";
                    issue.ResolutionType = "candidate_choice";
                    issue.CandidateQuery = CreateEnumCandidateQuery("value", "create", "reuse", "edit", "delete");
                }
                else if ((message ?? string.Empty).IndexOf("должен быть TEXT", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    issue.RequiredValueKind = "value";
                    issue.ResolutionType = "candidate_choice";
                    issue.CandidateQuery = CreateEnumCandidateQuery("value", "TEXT");
                }

                // Without a structured root, the pointer comes only from Field; with one, the
                // resolver also sees the root, the prefix and the message.
                if (string.IsNullOrWhiteSpace(issue.JsonPointer))
                    issue.JsonPointer = structuredRoot == null
                        ? ConvertValidationFieldToJsonPointer(issue.Field)
                        : ResolveStructuredValidationJsonPointer(structuredRoot, rootPrefix, issue.Field, issue.Message);
                // Received is filled only when a structured root is given, because
                // PopulateValidationIssueCurrentValue returns early without one.
                PopulateValidationIssueCurrentValue(issue, structuredRoot, rootPrefix);
                if (issue.CandidateQuery != null)
                    PopulateValidationIssueCandidates(issue, userRole);
                issues.Add(issue);
            }

            return issues;
        }

        /// <summary>
        /// Writes into issue.Received the compact JSON found at the issue's pointer, or
        /// "&lt;missing&gt;" when the path does not resolve. It does nothing when the issue, the
        /// root or the pointer is missing.
        /// </summary>
        private static void PopulateValidationIssueCurrentValue(AIValidationIssue issue, JToken structuredRoot, string rootPrefix)
        {
            if (issue == null || structuredRoot == null || string.IsNullOrWhiteSpace(issue.JsonPointer))
                return;

            var pointer = issue.JsonPointer;
            // The prefix is cut off case-insensitively so that a pointer written against a larger
            // document resolves inside structuredRoot. For example the prefix "/execution_plan"
            // turns "/execution_plan/planned_objects/0" into "/planned_objects/0".
            if (!string.IsNullOrWhiteSpace(rootPrefix) && pointer.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                pointer = pointer.Substring(rootPrefix.Length);
            // A pointer equal to the prefix becomes empty after the cut and is treated as the root
            // itself.
            if (string.IsNullOrWhiteSpace(pointer))
                pointer = "/";

            JToken currentValue;
            // The root pointer is handled here without calling the resolver.
            if (string.Equals(pointer, "/", StringComparison.Ordinal))
                currentValue = structuredRoot;
            else if (!TryResolveScopeExecutionPlanPointer(structuredRoot, pointer, out currentValue, out _))
            {
                // An unresolvable path is recorded as the literal "<missing>" so it stays distinct
                // from a value that is present but null.
                issue.Received = "<missing>";
                return;
            }
            // Values are written as single-line JSON, so strings keep their quotes, and a null
            // token is written as the text "null".
            issue.Received = currentValue == null ? "null" : currentValue.ToString(Formatting.None);
        }
    }
}
