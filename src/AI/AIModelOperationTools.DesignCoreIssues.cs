/*
 * Checks AI-produced plans and design projects and reports each problem as an AIValidationIssue
 * with a JSON-pointer-style field path. The scope check compares the actions in planned_objects
 * and in subcontract operation_targets with the allowed action lists that the live object-type
 * catalog gives for each type. The singleton step takes issues that have exactly one complete
 * candidate and writes that value back into the same plan object, returning how many it applied.
 * GetDesignCoreNodeLocations flattens the core project tree into node, path and
 * expected-target-kind entries. The requirement and selection registrars report id problems and
 * add to dictionaries owned by the caller, so uniqueness holds across every call that shares them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;

using NLog;
using Npgsql;
using RestSharp;
namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Returns an empty list for a null plan. An entry is only checked when its normalized
        /// object_type is found in the catalog; entries with a blank or unknown type are skipped
        /// without an issue.
        /// </summary>
        private List<AIValidationIssue> ValidateScopeMutationActionsAgainstLiveCatalog(JObject executionPlan, string userRole)
        {
            var issues = new List<AIValidationIssue>();
            if (executionPlan == null) return issues;

            // Builds a case-insensitive lookup by Type. Null or blank-type descriptors are
            // dropped, and when a type is listed twice the first descriptor wins.
            var catalog = GetExecutionObjectTypeCatalog();
            var objectTypes = (catalog.ObjectTypes ?? new List<AIExecutionObjectTypeDescriptor>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Type))
                .GroupBy(item => item.Type, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // Shared issue builder for both loops. Allowed values are cleaned of blanks,
            // de-duplicated ignoring case and sorted, so {"Update","update",""} becomes one
            // candidate. Received keeps the raw action text, not the normalized one. The issue
            // sets only Field, not JsonPointer.
            Action<string, string, string, IEnumerable<string>> addUnknown = (field, objectType, received, allowedValues) =>
            {
                var candidates = (allowedValues ?? Enumerable.Empty<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var issue = new AIValidationIssue
                {
                    IssueId = "VAL-" + Guid.NewGuid().ToString("N").Substring(0, 10),
                    Code = "scope_semantic_action_unresolvable",
                    Field = field,
                    Expected = "semantic action, разрешимый mutation profile хотя бы в одну live runtime operation",
                    Received = received,
                    RequiredValueKind = "value",
                    ResolutionType = "candidate_resolution",
                    CandidateQuery = CreateEnumCandidateQuery("value", candidates),
                    Message = field + "=" + (received ?? "null") + " для ObjectType=" + (objectType ?? "null") + " не разрешается в доступный runtime_action. Выбери semantic action из candidates; operation_code/runtime_action не придумывай.",
                    Instruction = "Исправь только semantic action execution_plan. Runtime сам выполнит semantic_action -> runtime_action -> matching operations; один operation_code выберет автоматически, несколько предложит ИИ на execution."
                };
                // Candidates are filled in for the caller's role before the issue is stored, so
                // what gets added already reflects userRole.
                PopulateValidationIssueCandidates(issue, userRole);
                issues.Add(issue);
            };

            // A missing planned_objects, or one that is not an array, skips this whole pass;
            // non-object items are skipped one by one.
            var plannedObjects = executionPlan["planned_objects"] as JArray;
            if (plannedObjects != null)
            {
                for (var index = 0; index < plannedObjects.Count; index++)
                {
                    var item = plannedObjects[index] as JObject;
                    if (item == null) continue;
                    var objectType = AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type"));
                    var action = item.Value<string>("action");
                    // Planned objects use lifecycle normalization and PlannedObjectActions, while
                    // subcontract targets below use AIDirectActionCatalog.Normalize and
                    // SemanticActions; the two lists are not interchangeable.
                    var semanticAction = NormalizeScopeLifecycleAction(action);
                    AIExecutionObjectTypeDescriptor descriptor;
                    if (string.IsNullOrWhiteSpace(objectType) || !objectTypes.TryGetValue(objectType, out descriptor)) continue;
                    // A descriptor with no PlannedObjectActions acts as an empty list, so every
                    // action of that type is reported.
                    var allowed = descriptor.PlannedObjectActions ?? new List<string>();
                    if (!allowed.Contains(semanticAction, StringComparer.OrdinalIgnoreCase))
                    {
                        // Index 2 gives the field "/planned_objects/2/action".
                        addUnknown("/planned_objects/" + index.ToString() + "/action", objectType, action, allowed);
                    }
                }
            }

            var subcontracts = executionPlan["subcontracts"] as JArray;
            if (subcontracts != null)
            {
                for (var subcontractIndex = 0; subcontractIndex < subcontracts.Count; subcontractIndex++)
                {
                    var subcontract = subcontracts[subcontractIndex] as JObject;
                    // A subcontract that is not an object, or that has no operation_targets array,
                    // adds nothing.
                    var targets = subcontract == null ? null : subcontract["operation_targets"] as JArray;
                    if (targets == null) continue;
                    for (var targetIndex = 0; targetIndex < targets.Count; targetIndex++)
                    {
                        var target = targets[targetIndex] as JObject;
                        if (target == null) continue;
                        var objectType = AIScopeObjectTypeCatalog.NormalizeKnownType(target.Value<string>("object_type"));
                        var action = target.Value<string>("action");
                        var semanticAction = AIDirectActionCatalog.Normalize(action);
                        AIExecutionObjectTypeDescriptor descriptor;
                        if (string.IsNullOrWhiteSpace(objectType) || !objectTypes.TryGetValue(objectType, out descriptor)) continue;
                        var allowed = descriptor.SemanticActions ?? new List<string>();
                        if (!allowed.Contains(semanticAction, StringComparer.OrdinalIgnoreCase))
                        {
                            // Subcontract 0, target 3 gives
                            // "/subcontracts/0/operation_targets/3/action".
                            addUnknown("/subcontracts/" + subcontractIndex.ToString() + "/operation_targets/" + targetIndex.ToString() + "/action", objectType, action, allowed);
                        }
                    }
                }
            }

            return issues;
        }

        /// <summary>
        /// Changes plan in place and returns how many issues it resolved. An issue qualifies only
        /// when its candidates are marked complete, CandidateCount is 1 and the list holds exactly
        /// one entry. Resolved issues get AppliedValue set and ResolutionType changed; all others
        /// are left as they are.
        /// </summary>
        private static int ApplySingletonDesignValidationCandidates(JObject plan, IEnumerable<AIValidationIssue> issues, IList<string> notices)
        {
            if (plan == null || issues == null) return 0;
            var applied = 0;
            foreach (var issue in issues.Where(item =>
                item != null &&
                item.CandidatesComplete &&
                item.CandidateCount.GetValueOrDefault() == 1 &&
                item.Candidates != null &&
                item.Candidates.Count == 1))
            {
                var candidate = issue.Candidates[0];
                // The value is read according to RequiredValueKind; a blank result skips the issue
                // without changing anything.
                var value = GetValidationCandidateRequiredValue(candidate, issue.RequiredValueKind);
                if (string.IsNullOrWhiteSpace(value)) continue;
                var pointer = issue.JsonPointer;

                // An object_code answer for a planned parent_ref means an existing object, so it
                // is not written into parent_ref. Instead parent_ref is cleared and
                // parent_existing_object_code is set.
                if (string.Equals(issue.RequiredValueKind, "object_code", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(pointer) &&
                    pointer.StartsWith("/planned_objects/", StringComparison.Ordinal) &&
                    pointer.EndsWith("/parent_ref", StringComparison.Ordinal))
                {
                    // "/planned_objects/3/parent_ref" splits into ["", "planned_objects", "3",
                    // "parent_ref"], so only this four-segment form passes, and segment 2 is the
                    // index.
                    var segments = pointer.Split('/');
                    int plannedIndex;
                    var plannedObjects = plan["planned_objects"] as JArray;
                    if (segments.Length == 4 &&
                        int.TryParse(segments[2], out plannedIndex) &&
                        plannedObjects != null &&
                        plannedIndex >= 0 &&
                        plannedIndex < plannedObjects.Count &&
                        plannedObjects[plannedIndex] is JObject)
                    {
                        var plannedObject = (JObject)plannedObjects[plannedIndex];
                        plannedObject["parent_ref"] = JValue.CreateNull();
                        plannedObject["parent_existing_object_code"] = value;
                        issue.AppliedValue = value;
                        issue.ResolutionType = "runtime_single_candidate_applied";
                        AddNormalizationNotice(notices, "Call 1: единственный допустимый existing parent для '" + (plannedObject.Value<string>("object_ref") ?? "?") + "' выбран runtime: " + value + ".");
                        applied++;
                    }
                    // Continues even when the index check failed, so a parent_ref issue never
                    // falls through to the generic patch below.
                    continue;
                }

                // Every other pointer with an object_ref, object_code or value kind is handled
                // with a single JSON Patch "replace" at that pointer. Other kinds are ignored.
                if (!string.IsNullOrWhiteSpace(pointer) &&
                    (string.Equals(issue.RequiredValueKind, "object_ref", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(issue.RequiredValueKind, "object_code", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(issue.RequiredValueKind, "value", StringComparison.OrdinalIgnoreCase)))
                {
                    JObject patchedPlan;
                    string patchError;
                    if (TryApplyScopeExecutionPlanPatch(plan, new JArray(new JObject
                    {
                        ["op"] = "replace",
                        ["path"] = pointer,
                        ["value"] = value
                    }), out patchedPlan, out patchError))
                    {
                        // The caller holds a reference to plan, so its properties are swapped in
                        // place with deep clones rather than replacing the variable. If the patch
                        // fails, the plan and the issue stay untouched.
                        plan.RemoveAll();
                        foreach (var property in patchedPlan.Properties().ToList()) plan.Add(property.Name, property.Value.DeepClone());
                        issue.AppliedValue = value;
                        issue.ResolutionType = "runtime_single_candidate_applied";
                        AddNormalizationNotice(notices, "Call 1: единственный допустимый candidate применен runtime по " + pointer + ": " + value + ".");
                        applied++;
                    }
                }
            }
            return applied;
        }

        /// <summary>
        /// Builds issues for structural faults that can't be resolved by candidates: Field and
        /// JsonPointer both hold the given pointer, candidate counts are marked unknown and
        /// incomplete, and the default instruction applies when none is given.
        /// </summary>
        private static AIValidationIssue CreateDesignCoreValidationIssue(
            string code,
            string jsonPointer,
            string message,
            string expected = null,
            string received = null,
            string instruction = null)
        {
            return new AIValidationIssue
            {
                IssueId = "VAL-" + Guid.NewGuid().ToString("N").Substring(0, 10),
                Code = code,
                Field = jsonPointer,
                JsonPointer = jsonPointer,
                Expected = expected,
                Received = received,
                ResolutionType = "manual_correction",
                CandidateCountKnown = false,
                CandidatesComplete = false,
                Instruction = instruction ?? "Исправь только указанную structural ошибку Core Project; semantic решение runtime не подменяет.",
                Message = message
            };
        }

        /// <summary>
        /// A null node is still recorded with its path. Expected kinds are matched ignoring case,
        /// and a null kinds array gives an empty set.
        /// </summary>
        private static void AddDesignCoreNodeLocation(
            List<AIDesignCoreNodeLocation> result,
            AIDesignProjectNode node,
            string path,
            params string[] expectedTargetKinds)
        {
            result.Add(new AIDesignCoreNodeLocation
            {
                Node = node,
                Path = path,
                ExpectedTargetKinds = new HashSet<string>(expectedTargetKinds ?? new string[0], StringComparer.OrdinalIgnoreCase)
            });
        }

        /// <summary>
        /// Output order is each workbook followed by its worksheets, then top-level dictionaries,
        /// then each area followed by its dictionaries, measures and formulas. A null workbook or
        /// area is listed but its children are skipped, since the null checks come after the Add.
        /// </summary>
        private static List<AIDesignCoreNodeLocation> GetDesignCoreNodeLocations(AIDesignCoreProject project)
        {
            var result = new List<AIDesignCoreNodeLocation>();
            if (project == null) return result;

            // The null fallback only supplies a count of zero; project.Workbooks is indexed only
            // when it exists. The same pattern repeats for every list below.
            for (var workbookIndex = 0; workbookIndex < (project.Workbooks ?? new List<AIDesignWorkbookProject>()).Count; workbookIndex++)
            {
                var workbook = project.Workbooks[workbookIndex];
                var workbookPath = "/core_project/workbooks/" + workbookIndex.ToString();
                // Paths follow list positions, e.g. the first worksheet of the second workbook is
                // "/core_project/workbooks/1/worksheets/0".
                AddDesignCoreNodeLocation(result, workbook, workbookPath, "Workbook.Object", "WorkbookWithDic.Object");
                if (workbook == null) continue;
                for (var worksheetIndex = 0; worksheetIndex < (workbook.Worksheets ?? new List<AIDesignWorksheetProject>()).Count; worksheetIndex++)
                {
                    AddDesignCoreNodeLocation(result, workbook.Worksheets[worksheetIndex], workbookPath + "/worksheets/" + worksheetIndex.ToString(), "Worksheet.Object", "WorksheetWithDic.Object");
                }
            }
            for (var dictionaryIndex = 0; dictionaryIndex < (project.Dictionaries ?? new List<AIDesignDictionaryProject>()).Count; dictionaryIndex++)
            {
                AddDesignCoreNodeLocation(result, project.Dictionaries[dictionaryIndex], "/core_project/dictionaries/" + dictionaryIndex.ToString(), "SystemDictionary", "UserDictionary.Object", "UserDictionaryAlias.Object");
            }
            for (var areaIndex = 0; areaIndex < (project.Areas ?? new List<AIDesignAreaProject>()).Count; areaIndex++)
            {
                var area = project.Areas[areaIndex];
                var areaPath = "/core_project/areas/" + areaIndex.ToString();
                AddDesignCoreNodeLocation(result, area, areaPath, "Area.Object");
                if (area == null) continue;
                for (var index = 0; index < (area.Dictionaries ?? new List<AIDesignAreaDictionaryProject>()).Count; index++) AddDesignCoreNodeLocation(result, area.Dictionaries[index], areaPath + "/dictionaries/" + index.ToString(), "Area.DictionaryStructure");
                for (var index = 0; index < (area.Measures ?? new List<AIDesignAreaMeasureProject>()).Count; index++) AddDesignCoreNodeLocation(result, area.Measures[index], areaPath + "/measures/" + index.ToString(), "Area.Measures");
                for (var index = 0; index < (area.Formulas ?? new List<AIDesignAreaFormulaProject>()).Count; index++) AddDesignCoreNodeLocation(result, area.Formulas[index], areaPath + "/formulas/" + index.ToString(), "Area.Formulas");
            }
            return result;
        }

        /// <summary>
        /// requirementPaths is supplied by the caller and survives between calls, so duplicates are
        /// found across separate requirement lists. The first occurrence keeps its path, and each
        /// later one is reported against it. Key matching follows that dictionary's comparer.
        /// </summary>
        private static void RegisterDesignRequirementIds(IEnumerable<AIDesignSemanticRequirement> requirements, string path, Dictionary<string, string> requirementPaths, List<AIValidationIssue> issues)
        {
            var index = 0;
            foreach (var requirement in requirements ?? Enumerable.Empty<AIDesignSemanticRequirement>())
            {
                var current = path + "/" + index.ToString();
                // The index also advances for null entries, so every path points at the item's
                // real position in the list.
                index++;
                if (requirement == null)
                {
                    issues.Add(CreateDesignCoreValidationIssue("design_requirement_null", current, "Semantic requirement не может быть null."));
                    continue;
                }

                // The id is trimmed before lookup, so " R1 " and "R1" count as the same id.
                var id = (requirement.RequirementDesignId ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(id))
                {
                    issues.Add(CreateDesignCoreValidationIssue("design_requirement_id_required", current + "/requirement_design_id", "Каждый structured semantic requirement должен иметь requirement_design_id."));
                }
                else
                {
                    string existingPath;
                    if (requirementPaths.TryGetValue(id, out existingPath))
                    {
                        issues.Add(CreateDesignCoreValidationIssue("duplicate_requirement_design_id", current + "/requirement_design_id", "requirement_design_id '" + id + "' уже используется в " + existingPath + ".", "уникальный requirement_design_id", id));
                    }
                    else
                    {
                        requirementPaths[id] = current + "/requirement_design_id";
                    }
                }
                // Checked whether or not the id was valid, so one requirement can produce both
                // issues.
                if (string.IsNullOrWhiteSpace(requirement.SemanticRequirement))
                {
                    issues.Add(CreateDesignCoreValidationIssue("semantic_requirement_required", current + "/semantic_requirement", "Structured semantic requirement должен содержать semantic_requirement."));
                }
            }
        }

        /// <summary>
        /// Validates one selection requirement and records it in the shared maps. The dictionary
        /// used is the explicit id when given, otherwise the consumer's owner id: owner "D1" with
        /// explicit blank uses D1, while owner D1 with explicit D2 reports a mismatch and goes on
        /// with D2.
        /// </summary>
        private static void RegisterDesignSelectionRequirement(
            string selectionDesignId,
            string semanticRequirement,
            string explicitDictionaryDesignId,
            string ownerDictionaryDesignId,
            string itemPath,
            HashSet<string> dictionaryDesignIds,
            Dictionary<string, HashSet<string>> selectionUnionByDictionary,
            Dictionary<string, string> selectionDictionaryById,
            Dictionary<string, string> selectionFirstPathById,
            HashSet<string> localSelectionIds,
            List<AIValidationIssue> issues)
        {
            var selectionId = (selectionDesignId ?? string.Empty).Trim();
            var ownerId = (ownerDictionaryDesignId ?? string.Empty).Trim();
            var explicitId = (explicitDictionaryDesignId ?? string.Empty).Trim();
            var effectiveDictionaryId = !string.IsNullOrWhiteSpace(explicitId) ? explicitId : ownerId;
            // Without a selection id nothing can be keyed, so it returns before recording
            // anything.
            if (string.IsNullOrWhiteSpace(selectionId))
            {
                issues.Add(CreateDesignCoreValidationIssue("selection_design_id_required", itemPath + "/selection_design_id", "Каждый selection requirement должен иметь selection_design_id."));
                return;
            }
            // localSelectionIds covers one consumer; passing null turns the check off. A repeat is
            // reported, but processing continues and the selection is still registered.
            if (localSelectionIds != null && !localSelectionIds.Add(selectionId))
            {
                issues.Add(CreateDesignCoreValidationIssue("duplicate_consumer_selection", itemPath + "/selection_design_id", "Один consumer не должен повторять selection_design_id '" + selectionId + "'.", "уникальный selection_design_id внутри consumer", selectionId));
            }
            if (string.IsNullOrWhiteSpace(semanticRequirement))
            {
                issues.Add(CreateDesignCoreValidationIssue("selection_semantic_requirement_required", itemPath + "/semantic_requirement", "Selection requirement должен содержать semantic_requirement."));
            }
            if (!string.IsNullOrWhiteSpace(ownerId) && !string.IsNullOrWhiteSpace(explicitId) && !string.Equals(ownerId, explicitId, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(CreateDesignCoreValidationIssue("selection_dictionary_owner_mismatch", itemPath + "/dictionary_design_id", "dictionary_design_id selection requirement противоречит Dictionary, заданному самим consumer.", ownerId, explicitId));
            }
            // With no resolvable dictionary it returns here, so the selection is left out of every
            // shared map.
            if (string.IsNullOrWhiteSpace(effectiveDictionaryId))
            {
                issues.Add(CreateDesignCoreValidationIssue("selection_dictionary_required", itemPath + "/dictionary_design_id", "Невозможно структурно определить Dictionary этого selection requirement."));
                return;
            }
            // An unknown dictionary id is reported but still registered below, so later checks see
            // it. dictionaryDesignIds must not be null.
            if (!dictionaryDesignIds.Contains(effectiveDictionaryId))
            {
                issues.Add(CreateDesignCoreValidationIssue("selection_dictionary_ref_unknown", itemPath + "/dictionary_design_id", "Selection requirement ссылается на неизвестный Dictionary design_id '" + effectiveDictionaryId + "'.", "design_id из core_project.dictionaries", effectiveDictionaryId));
            }
            string existingDictionaryId;
            // The first dictionary seen for a selection id is kept, and later conflicts report it
            // as Expected. selectionFirstPathById is written only at that first sighting.
            if (selectionDictionaryById.TryGetValue(selectionId, out existingDictionaryId))
            {
                if (!string.Equals(existingDictionaryId, effectiveDictionaryId, StringComparison.OrdinalIgnoreCase))
                {
                    issues.Add(CreateDesignCoreValidationIssue("selection_design_id_dictionary_conflict", itemPath + "/selection_design_id", "Один selection_design_id '" + selectionId + "' используется для разных Dictionary. Runtime не может semantic-deduplicate или разделить такой identity.", existingDictionaryId, effectiveDictionaryId, "Используй один selection_design_id только для одного Dictionary; semantic deduplication выполняет AI."));
                }
            }
            else
            {
                selectionDictionaryById[selectionId] = effectiveDictionaryId;
                selectionFirstPathById[selectionId] = itemPath + "/selection_design_id";
            }
            // The union is keyed by the effective dictionary even after a conflict, so one
            // selection id can end up in the sets of more than one dictionary.
            HashSet<string> union;
            if (!selectionUnionByDictionary.TryGetValue(effectiveDictionaryId, out union))
            {
                union = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                selectionUnionByDictionary[effectiveDictionaryId] = union;
            }
            union.Add(selectionId);
        }

    }
}
