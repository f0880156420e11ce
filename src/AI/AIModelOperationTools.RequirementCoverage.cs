/*
 * Static validation helpers for a completed design project. They check that each structured
 * requirement is referenced by at least one materialized node, and that a logical parent/owner id
 * and a physical id point at the same object. They also list every node position as a
 * JSON-pointer-style path with type labels, gather requirement and selection ids into trimmed,
 * case-insensitive sets, and test a JSON schema's "type" keyword. The methods share no state: the
 * validators only append AIValidationIssue entries to a list the caller owns, and the collectors
 * build fresh sets, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
#nullable enable

namespace ElveBex.AI {

    public sealed partial class AIModelOperationTools {

        /// <summary>
        /// Adds at most one issue, and only when the logical node is found in nodesById and its
        /// ObjectId is blank or differs from physicalId. Every other path returns silently.
        /// </summary>
        private static void ValidateDesignLogicalPhysicalPairConsistency(
            IList<AIValidationIssue>? issues,
            IDictionary<string, AIDesignProjectNode>? nodesById,
            string? logicalId,
            string? physicalId,
            string nodePath,
            string logicalField,
            string physicalField,
            string issueCode) {

            // With only one of the two references given, there is no pair to compare, so a blank
            // id on either side is accepted without an issue.
            if (issues == null || string.IsNullOrWhiteSpace(logicalId) || string.IsNullOrWhiteSpace(physicalId))
                return;

            // The lookup uses the trimmed logical id; case sensitivity of the match depends on the
            // comparer the caller built nodesById with. An unknown logical id is not reported
            // here.
            if (nodesById == null || !nodesById.TryGetValue(logicalId!.Trim(), out AIDesignProjectNode? logicalNode) || logicalNode == null)
                return;

            string nodeObjectId = (logicalNode.ObjectId ?? string.Empty).Trim();
            // Both sides are trimmed and compared ignoring case, so ObjectId " Obj1 " matches
            // physicalId "obj1" and no issue is added.
            if (!string.IsNullOrWhiteSpace(nodeObjectId) &&
                string.Equals(nodeObjectId, physicalId!.Trim(), StringComparison.OrdinalIgnoreCase))
                return;

            // The issue path points at the physical field, e.g. "/x/parent_object_id" for nodePath
            // "/x" and physicalField "parent_object_id". The expected value is the node's object
            // id, or fallback text when the logical node has none yet. The message quotes both ids
            // untrimmed.
            issues.Add(CreateDesignCoreValidationIssue(
                issueCode,
                nodePath + "/" + physicalField,
                logicalField + "='" + logicalId + "' и " + physicalField + "='" + physicalId + "' не описывают одного и того же project parent/owner. Если logical parent/owner уже имеет physical object_id, Runtime допускает и поддерживает обе согласованные ссылки.",
                string.IsNullOrWhiteSpace(nodeObjectId) ? "null physical ref for a new logical parent/owner" : nodeObjectId,
                physicalId,
                null));
        }

        /// <summary>
        /// Returns true when "type" is the expected string or an array containing it, ignoring
        /// case. For example {"type":["string","null"]} with "NULL" gives true, while a missing
        /// "type" or a non-string token gives false.
        /// </summary>
        private static bool SchemaAllowsJsonType(Newtonsoft.Json.Linq.JObject? schema, string expectedType) {
            if (schema == null || string.IsNullOrWhiteSpace(expectedType))
                return false;

            Newtonsoft.Json.Linq.JToken? typeToken = schema["type"];
            if (typeToken == null)
                return false;

            // Non-string array items are skipped rather than failing the whole check.
            if (typeToken is Newtonsoft.Json.Linq.JArray typeArray) {
                return typeArray.Any(item => item != null &&
                                             item.Type == Newtonsoft.Json.Linq.JTokenType.String &&
                                             string.Equals(item.Value<string>(), expectedType, StringComparison.OrdinalIgnoreCase));
            }

            return typeToken.Type == Newtonsoft.Json.Linq.JTokenType.String &&
                   string.Equals(typeToken.Value<string>(), expectedType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Escapes one JSON Pointer segment. "~" must be replaced before "/", otherwise the "~"
        /// inside the new "~1" would be escaped again. For example, "a/b~c" becomes "a/b~0c" and
        /// then "a~1b~0c".
        /// </summary>
        private static string EscapeDesignJsonPointerSegment(string? value) {
            return (value ?? string.Empty).Replace("~", "~0").Replace("/", "~1");
        }

        /// <summary>
        /// Walks the project in a fixed order: workbooks (their selection applications, then each
        /// worksheet's), dictionaries, areas, parameters and additional objects. Each node goes to
        /// AddDesignCoreNodeLocation with its index-based path and one or more labels. A null
        /// project gives an empty list.
        /// </summary>
        private static List<AIDesignCoreNodeLocation> GetDesignCompletionNodeLocations(AIDesignCompletedProject? project) {
            List<AIDesignCoreNodeLocation> result = new List<AIDesignCoreNodeLocation>();
            if (project == null)
                return result;

            // The loop bound treats a null list as empty, so the null-forgiving access inside only
            // runs when the list exists. A null workbook is skipped, but its index still advances,
            // so later paths keep their original positions.
            for (int workbookIndex = 0; workbookIndex < (project.Workbooks ?? new List<AIDesignWorkbookProject>()).Count; workbookIndex++) {
                AIDesignWorkbookProject? workbook = project.Workbooks![workbookIndex];
                if (workbook == null)
                    continue;

                // Paths use list indices, e.g.
                // "/completed_project/workbooks/2/worksheets/0/selection_applications/1", so they
                // point at positions in the completed project and not at ids.
                string workbookBase = "/completed_project/workbooks/" + workbookIndex;
                for (int applicationIndex = 0; applicationIndex < (workbook.SelectionApplications ?? new List<AIDesignSelectionApplicationProject>()).Count; applicationIndex++) {
                    AddDesignCoreNodeLocation(result,
                                              workbook.SelectionApplications![applicationIndex],
                                              workbookBase + "/selection_applications/" + applicationIndex,
                                              "WorkbookWithDic.Selection");
                }

                for (int worksheetIndex = 0; worksheetIndex < (workbook.Worksheets ?? new List<AIDesignWorksheetProject>()).Count; worksheetIndex++) {
                    AIDesignWorksheetProject? worksheet = workbook.Worksheets![worksheetIndex];
                    if (worksheet == null)
                        continue;

                    for (int applicationIndex = 0; applicationIndex < (worksheet.SelectionApplications ?? new List<AIDesignSelectionApplicationProject>()).Count; applicationIndex++) {
                        AddDesignCoreNodeLocation(result,
                                                  worksheet.SelectionApplications![applicationIndex],
                                                  workbookBase + "/worksheets/" + worksheetIndex + "/selection_applications/" + applicationIndex,
                                                  "WorksheetWithDic.Selection");
                    }
                }
            }

            // Within each dictionary, nodes are added per list in order: attributes, hierarchies,
            // values and saved selections. Hierarchies and saved selections each carry two labels.
            for (int dictionaryIndex = 0; dictionaryIndex < (project.Dictionaries ?? new List<AIDesignDictionaryProject>()).Count; dictionaryIndex++) {
                AIDesignDictionaryProject? dictionary = project.Dictionaries![dictionaryIndex];
                if (dictionary == null)
                    continue;

                string dictionaryBase = "/completed_project/dictionaries/" + dictionaryIndex;
                for (int attributeIndex = 0; attributeIndex < (dictionary.Attributes ?? new List<AIDesignProjectNode>()).Count; attributeIndex++)
                    AddDesignCoreNodeLocation(result, dictionary.Attributes![attributeIndex], dictionaryBase + "/attributes/" + attributeIndex, "Dictionary.Attribute.Object");

                for (int hierarchyIndex = 0; hierarchyIndex < (dictionary.Hierarchies ?? new List<AIDesignProjectNode>()).Count; hierarchyIndex++)
                    AddDesignCoreNodeLocation(result, dictionary.Hierarchies![hierarchyIndex], dictionaryBase + "/hierarchies/" + hierarchyIndex, "Dictionary.SystemHierarchy", "Dictionary.UserHierarchy.Object");

                for (int valueIndex = 0; valueIndex < (dictionary.Values ?? new List<AIDesignProjectNode>()).Count; valueIndex++)
                    AddDesignCoreNodeLocation(result, dictionary.Values![valueIndex], dictionaryBase + "/values/" + valueIndex, "Dictionary.Values");

                for (int selectionIndex = 0; selectionIndex < (dictionary.SavedSelections ?? new List<AIDesignSavedSelectionProject>()).Count; selectionIndex++) {
                    AddDesignCoreNodeLocation(result, dictionary.SavedSelections![selectionIndex], dictionaryBase + "/saved_selections/" + selectionIndex, "SystemDictionary.SavedSelection", "UserDictionary.SavedSelection");
                }
            }

            // Each area contributes its per-dictionary selection applications, displayed fields
            // and filters, then area-level measure displayed fields and formatting. Formatting
            // entries carry five labels.
            for (int areaIndex = 0; areaIndex < (project.Areas ?? new List<AIDesignAreaProject>()).Count; areaIndex++) {
                AIDesignAreaProject? area = project.Areas![areaIndex];
                if (area == null)
                    continue;

                string areaBase = "/completed_project/areas/" + areaIndex;
                for (int dictionaryIndex = 0; dictionaryIndex < (area.Dictionaries ?? new List<AIDesignAreaDictionaryProject>()).Count; dictionaryIndex++) {
                    AIDesignAreaDictionaryProject? areaDictionary = area.Dictionaries![dictionaryIndex];
                    if (areaDictionary == null)
                        continue;

                    string dictionaryBase = areaBase + "/dictionaries/" + dictionaryIndex;
                    for (int applicationIndex = 0; applicationIndex < (areaDictionary.SelectionApplications ?? new List<AIDesignSelectionApplicationProject>()).Count; applicationIndex++)
                        AddDesignCoreNodeLocation(result, areaDictionary.SelectionApplications![applicationIndex], dictionaryBase + "/selection_applications/" + applicationIndex, "Area.Dictionary.Selection");

                    // Displayed fields are a single optional object rather than a list, so the
                    // path has no index. When it is null, nothing is added.
                    if (areaDictionary.DisplayedFields != null)
                        AddDesignCoreNodeLocation(result, areaDictionary.DisplayedFields, dictionaryBase + "/displayed_fields", "Area.Dictionary.DisplayFields");

                    for (int filterIndex = 0; filterIndex < (areaDictionary.Filters ?? new List<AIDesignAxisFilterProject>()).Count; filterIndex++)
                        AddDesignCoreNodeLocation(result, areaDictionary.Filters![filterIndex], dictionaryBase + "/filters/" + filterIndex, "Area.Axis.Filters");
                }

                if (area.MeasuresDisplayedFields != null)
                    AddDesignCoreNodeLocation(result, area.MeasuresDisplayedFields, areaBase + "/measures_displayed_fields", "Area.Dictionary.DisplayFields");

                for (int formattingIndex = 0; formattingIndex < (area.Formatting ?? new List<AIDesignFormattingProject>()).Count; formattingIndex++)
                    AddDesignCoreNodeLocation(result,
                                              area.Formatting![formattingIndex],
                                              areaBase + "/formatting/" + formattingIndex,
                                              "Area.DictionaryAllLabelFormatting",
                                              "Area.FormatParameters",
                                              "Area.AxisFormatRules",
                                              "Area.MeasureDataFormat",
                                              "Area.MeasureHeaderLevel");
            }

            // Parameters get one label each; additional objects below are added without any label
            // argument.
            for (int parameterIndex = 0; parameterIndex < (project.Parameters ?? new List<AIDesignVersionParameterProject>()).Count; parameterIndex++)
                AddDesignCoreNodeLocation(result, project.Parameters![parameterIndex], "/completed_project/parameters/" + parameterIndex, "VersionParameter.Structure");

            for (int additionalIndex = 0; additionalIndex < (project.AdditionalObjects ?? new List<AIDesignProjectNode>()).Count; additionalIndex++)
                AddDesignCoreNodeLocation(result, project.AdditionalObjects![additionalIndex], "/completed_project/additional_objects/" + additionalIndex);

            return result;
        }

        /// <summary>
        /// Gathers requirement ids from every requirement list of a design core project. These are
        /// the attribute, hierarchy and value lists of each dictionary, the formatting list of each
        /// area, the filter list of each area dictionary, and the project-level table data, jobs
        /// exchange and reports lists. A null project yields an empty set.
        /// </summary>
        private static HashSet<string> CollectDesignCoreRequirementIds(AIDesignCoreProject? project) {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Shared by all lists. It skips null entries and blank ids, trims the rest and adds
            // them to the case-insensitive set, so "R1" and " r1 " count as one id.
            Action<IEnumerable<AIDesignSemanticRequirement>?> addRequirements = requirements => {
                foreach (AIDesignSemanticRequirement requirement in requirements ?? Enumerable.Empty<AIDesignSemanticRequirement>()) {
                    if (requirement != null && !string.IsNullOrWhiteSpace(requirement.RequirementDesignId))
                        result.Add(requirement.RequirementDesignId.Trim());
                }
            };

            // Null dictionaries and areas are skipped so one missing entry does not stop the
            // collection.
            foreach (AIDesignDictionaryProject dictionary in project?.Dictionaries ?? new List<AIDesignDictionaryProject>()) {
                if (dictionary == null)
                    continue;
                addRequirements(dictionary.AttributeRequirements);
                addRequirements(dictionary.HierarchyRequirements);
                addRequirements(dictionary.ValueRequirements);
            }

            foreach (AIDesignAreaProject area in project?.Areas ?? new List<AIDesignAreaProject>()) {
                if (area == null)
                    continue;
                addRequirements(area.FormattingRequirements);
                foreach (AIDesignAreaDictionaryProject areaDictionary in area.Dictionaries ?? new List<AIDesignAreaDictionaryProject>()) {
                    if (areaDictionary != null)
                        addRequirements(areaDictionary.FilterRequirements);
                }
            }

            // The project-level lists are read only here, under an explicit null check, because
            // the loops above already tolerate a null project through the empty-list fallback.
            if (project != null) {
                addRequirements(project.TableDataRequirements);
                addRequirements(project.JobsExchangeRequirements);
                addRequirements(project.ReportsRequirements);
            }

            return result;
        }

        /// <summary>
        /// Builds a trimmed, case-insensitive set of selection ids, ignoring null items and blank
        /// ids; a null input gives an empty set.
        /// </summary>
        private static HashSet<string> CollectSelectionIds(IEnumerable<AIDesignSelectionRequirement>? selections) {
            return new HashSet<string>(
                (selections ?? Enumerable.Empty<AIDesignSelectionRequirement>())
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.SelectionDesignId))
                    .Select(item => item.SelectionDesignId.Trim()),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same rules as CollectSelectionIds, applied to formula selection requirements.
        /// </summary>
        private static HashSet<string> CollectFormulaSelectionIds(IEnumerable<AIDesignFormulaSelectionRequirement>? selections) {
            return new HashSet<string>(
                (selections ?? Enumerable.Empty<AIDesignFormulaSelectionRequirement>())
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.SelectionDesignId))
                    .Select(item => item.SelectionDesignId.Trim()),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Flattens the id lists of all applications into one set. Null applications, null id lists
        /// and blank ids are dropped, and the rest are trimmed and deduplicated ignoring case.
        /// </summary>
        private static HashSet<string> CollectAppliedSelectionIds(IEnumerable<AIDesignSelectionApplicationProject>? applications) {
            return new HashSet<string>(
                (applications ?? Enumerable.Empty<AIDesignSelectionApplicationProject>())
                    .Where(item => item != null)
                    .SelectMany(item => item.SelectionDesignIds ?? new List<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => value.Trim()),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks in both directions between one consumer's requirements and its materialized
        /// nodes. Each node must reference at least one id, and every referenced id must belong to
        /// this requirement list. Each requirement must then be referenced by some node. Node
        /// issues use path + "/" + node index, and uncovered requirements use path +
        /// "/requirements/" + index.
        /// </summary>
        private static void ValidateRequirementCoverage(
            IEnumerable<AIDesignSemanticRequirement>? requirements,
            IEnumerable<AIDesignProjectNode>? materializers,
            string path,
            List<AIValidationIssue> issues) {

            // Null requirements and blank ids are dropped up front. The later "/requirements/"
            // index therefore counts positions in this filtered list, which can differ from the
            // source list when entries were dropped.
            List<AIDesignSemanticRequirement> requirementList = (requirements ?? Enumerable.Empty<AIDesignSemanticRequirement>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.RequirementDesignId))
                .ToList();
            HashSet<string> structuredRequirementIds = new HashSet<string>(
                requirementList.Select(item => item.RequirementDesignId.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // Filled only by references that matched a requirement of this consumer, so a
            // reference to a foreign id never counts as coverage.
            HashSet<string> coveredRequirementIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int materializerIndex = 0;
            foreach (AIDesignProjectNode node in materializers ?? Enumerable.Empty<AIDesignProjectNode>()) {
                // The index still advances for a null node so that issue paths for later nodes
                // match their positions in the input.
                if (node == null) {
                    materializerIndex++;
                    continue;
                }

                // References are trimmed and deduplicated ignoring case, keeping the first
                // spelling, so ["r1", "R1", "X"] becomes ["r1", "X"].
                List<string> referencedIds = (node.RequirementDesignIds ?? new List<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => value.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // A node without references gets this issue and then adds nothing to coverage; the
                // loop below simply runs zero times.
                if (referencedIds.Count == 0) {
                    issues.Add(CreateDesignCoreValidationIssue(
                        "materialized_requirement_ref_required",
                        path + "/" + materializerIndex + "/requirement_design_ids",
                        "Materialized LLM2 node должен явно ссылаться через requirement_design_ids на structured requirement своего consumer. Runtime не выводит эту связь по semantic text.",
                        null,
                        null,
                        null));
                }

                // This index counts positions in the deduplicated list. In the ["r1", "X"]
                // example, the mismatch for "X" is reported at ".../requirement_design_ids/1" even
                // if "X" was third in the raw list.
                int referenceIndex = 0;
                foreach (string requirementId in referencedIds) {
                    if (!structuredRequirementIds.Contains(requirementId)) {
                        issues.Add(CreateDesignCoreValidationIssue(
                            "materialized_requirement_owner_mismatch",
                            path + "/" + materializerIndex + "/requirement_design_ids/" + referenceIndex,
                            "requirement_design_id '" + requirementId + "' не принадлежит structured requirements этого consumer/family.",
                            "requirement_design_id of this consumer/family",
                            requirementId,
                            null));
                    }
                    else {
                        // With requirements "R1" and "R2", a reference "r1" covers "R1" because
                        // the set ignores case.
                        coveredRequirementIds.Add(requirementId);
                    }
                    referenceIndex++;
                }

                materializerIndex++;
            }

            // Continuing the example, "R1" is covered and "R2" is not. One
            // design_requirement_not_materialized issue is added at path + "/requirements/1".
            // Several nodes referencing the same requirement still satisfy it only once.
            int index = 0;
            foreach (AIDesignSemanticRequirement requirement in requirementList) {
                string requirementId = requirement.RequirementDesignId.Trim();
                // A requirement id listed twice is reported twice when uncovered, once at each
                // index.
                if (!coveredRequirementIds.Contains(requirementId)) {
                    issues.Add(CreateDesignCoreValidationIssue(
                        "design_requirement_not_materialized",
                        path + "/requirements/" + index,
                        "Structured requirement '" + requirementId + "' не связан ни с одним materialized LLM2 node через requirement_design_ids.",
                        "materialized typed node reference",
                        requirementId,
                        null));
                }
                index++;
            }
        }
    }
}
