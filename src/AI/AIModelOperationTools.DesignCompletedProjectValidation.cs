/*
 * Validates a completed design project and returns a list of validation issues. It first checks
 * the header and reruns the core-project validation on the same JSON. It then collects design
 * identifiers from the core and completion node locations and uses that shared set to check
 * uniqueness, target kinds, references, object IDs and model reads. Stage-specific rules come
 * next, each switched on or off by whether its stage name is in the filtered set of required
 * stages. If nothing has been reported by then, the project is lowered into an execution manifest
 * and any lowering errors are added. The result is deduplicated by pointer, code and message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Issues are collected and checking continues after most failures. Only the null-input
        /// guard and the missing-core guard return early. Apart from those two guards, the caller
        /// receives every problem found in one pass. An empty list is returned only when every
        /// check, including manifest lowering, passed.
        /// </summary>
        private List<AIValidationIssue> ValidateDesignCompletedProject(AIDesignCompletedProject project, JObject projectJson, JObject approvedCoreProject, IEnumerable<string> requiredStages)
        {
            var issues = new List<AIValidationIssue>();
            // With no typed project or no JSON there is nothing to inspect, so a single issue is
            // returned at once.
            if (project == null || projectJson == null)
            {
                issues.Add(CreateDesignCoreValidationIssue("design_completed_project_missing", "/completed_project", "Completed Project отсутствует.", null, null, null));
                return issues;
            }

            // Stage names the completion stage catalog does not recognise are dropped, so they
            // turn on no rule. The set compares case-insensitively, so "Formula_Completion"
            // matches "formula_completion" below. A null argument gives an empty set. With an
            // empty set, every known materialized target fails the required-stage check further
            // down.
            var required = new HashSet<string>(
                (requiredStages ?? Enumerable.Empty<string>()).Where(stage => AIDesignCompletionStageCatalog.Contains(stage)),
                StringComparer.OrdinalIgnoreCase);

            // A bad header is reported but does not stop validation, so header issues can appear
            // alongside later ones.
            if (project.SchemaVersion != 1 || !string.Equals(projectJson.Value<string>("project_phase"), "completed", StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(CreateDesignCoreValidationIssue("design_completed_project_invalid_header", "/completed_project/project_phase", "Completed Project обязан иметь schema_version=1 и project_phase='completed'.", null, null, null));
            }

            // approvedCoreProject is only tested for null here. When it is missing, the method
            // returns with whatever header issue was already added.
            if (approvedCoreProject == null)
            {
                issues.Add(CreateDesignCoreValidationIssue("design_core_project_not_available", "/completed_project", "Невозможно валидировать LLM2 без утвержденного Core Project LLM1.", null, null, null));
                return issues;
            }

            // The completed JSON is read again in the core-project shape, so every core rule also
            // applies to the completed document. The pointers are then moved to the completed
            // root; for example "/core_project/areas/0" becomes "/completed_project/areas/0".
            AIDesignCoreProject coreProject = projectJson.ToObject<AIDesignCoreProject>();
            foreach (AIValidationIssue coreIssue in ValidateDesignCoreProject(coreProject))
            {
                // Null entries from the core validator are skipped, so they never reach the final
                // grouping, which reads issue members.
                if (coreIssue == null)
                    continue;
                if (!string.IsNullOrWhiteSpace(coreIssue.JsonPointer))
                    coreIssue.JsonPointer = coreIssue.JsonPointer.Replace("/core_project", "/completed_project");
                if (!string.IsNullOrWhiteSpace(coreIssue.Field))
                    coreIssue.Field = coreIssue.Field.Replace("/core_project", "/completed_project");
                issues.Add(coreIssue);
            }

            // Two separate location lists are built. The first comes from the core-shaped view of
            // the JSON and the second from the typed completed project. Later loops check them
            // with different rules.
            List<AIDesignCoreNodeLocation> coreLocations = GetDesignCoreNodeLocations(coreProject);
            List<AIDesignCoreNodeLocation> completionLocations = GetDesignCompletionNodeLocations(project);

            // The set is filled with core IDs first. Duplicates among core IDs are not reported
            // here; they collapse silently in the set. Both trimming and the case-insensitive
            // comparer apply, so " Area1" and "area1" count as one ID.
            var designIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (AIDesignCoreNodeLocation location in coreLocations)
            {
                if (location == null || location.Node == null || string.IsNullOrWhiteSpace(location.Node.DesignId))
                    continue;
                designIds.Add(location.Node.DesignId.Trim());
            }

            // Completion IDs are added to the same set. Add returns false when the ID is already
            // there, whether from a core node or an earlier completion node. Example: core holds
            // "area1" and a completion node also uses "AREA1", which gives duplicate_design_id. A
            // blank ID is reported and not added.
            foreach (AIDesignCoreNodeLocation location in completionLocations)
            {
                if (location == null || location.Node == null)
                    continue;
                string designId = (location.Node.DesignId ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(designId))
                {
                    issues.Add(CreateDesignCoreValidationIssue("completion_design_id_required", location.Path + "/design_id", "Каждый materialized LLM2 node должен иметь design_id.", null, null, null));
                }
                else if (!designIds.Add(designId))
                {
                    issues.Add(CreateDesignCoreValidationIssue("duplicate_design_id", location.Path + "/design_id", "design_id '" + designId + "' уже используется другим project node.", "unique design_id", designId, null));
                }
            }

            // This loop runs only after the ID set is complete, so a node may refer to one that
            // appears later in the list.
            foreach (AIDesignCoreNodeLocation location in completionLocations)
            {
                if (location == null || location.Node == null)
                    continue;

                string path = location.Path;
                AIDesignProjectNode node = location.Node;
                // target stays null for an unknown kind. Later checks in this iteration read
                // target only behind a null test, so only the unknown-kind issue and the reference
                // and model-read checks apply to such a node.
                AIExecutionTargetDefinition target = AIExecutionTargetCatalog.GetForDesignProject(node.TargetKind);
                if (target == null)
                {
                    issues.Add(CreateDesignCoreValidationIssue("completion_target_kind_unknown", path + "/target_kind", "target_kind '" + node.TargetKind + "' отсутствует в едином TargetCatalog.", null, null, null));
                }
                else
                {
                    // The container check runs only when the location declares allowed kinds. A
                    // null TargetKind is compared as an empty string, so it fails any non-empty
                    // list. The expected value joins the allowed kinds with "|".
                    if (location.ExpectedTargetKinds != null && location.ExpectedTargetKinds.Count > 0 && !location.ExpectedTargetKinds.Contains(node.TargetKind ?? string.Empty))
                    {
                        issues.Add(CreateDesignCoreValidationIssue("completion_target_kind_wrong_container", path + "/target_kind", "target_kind '" + node.TargetKind + "' недопустим в этом typed container.", string.Join("|", location.ExpectedTargetKinds), node.TargetKind, null));
                    }
                    List<string> targetStages = target.DesignCompletionStages ?? new List<string>();
                    // A target passes when at least one of its fixed stages is required. Example:
                    // target stages ["formula_completion"] with required
                    // {"area_layout_completion"} reports expected "formula_completion" and actual
                    // "area_layout_completion". A target with no stages listed always fails.
                    if (!targetStages.Any(stage => required.Contains(stage)))
                    {
                        issues.Add(CreateDesignCoreValidationIssue("completion_target_not_required", path + "/target_kind", "LLM2 materialized target_kind '" + node.TargetKind + "', хотя ни один его fixed completion stage не присутствует в RequiredStages.", string.Join(",", targetStages), string.Join(",", required), null));
                    }
                }

                // Blank parent or owner references are skipped rather than reported. A non-blank
                // one is trimmed and must match a collected design ID. The pointer is the node
                // path itself.
                foreach (string reference in new[] { node.ParentDesignId, node.OwnerDesignId }.Where(value => !string.IsNullOrWhiteSpace(value)))
                {
                    if (!designIds.Contains(reference.Trim()))
                        issues.Add(CreateDesignCoreValidationIssue("completion_design_ref_unknown", path, "Materialized node ссылается на неизвестный design_id '" + reference + "'.", "existing project design_id", reference, null));
                }

                int dependencyIndex = 0;
                // Unlike parent and owner, a blank dependency entry is reported. The index
                // advances for every entry, blanks included, so "/dependency_design_ids/2" always
                // points at the third array element.
                foreach (string dependencyId in node.DependencyDesignIds ?? new List<string>())
                {
                    if (string.IsNullOrWhiteSpace(dependencyId) || !designIds.Contains(dependencyId.Trim()))
                        issues.Add(CreateDesignCoreValidationIssue("completion_dependency_ref_unknown", path + "/dependency_design_ids/" + dependencyIndex, "dependency_design_id '" + dependencyId + "' отсутствует в Completed Project.", null, null, null));
                    dependencyIndex++;
                }

                string action = (node.Action ?? string.Empty).Trim();
                // Reuse, edit and delete act on objects that already exist. Any other action,
                // apart from "create" below, gets neither object-ID rule.
                bool isExistingAction = string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "edit", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "delete", StringComparison.OrdinalIgnoreCase);
                // The existing-object rule applies only to targets that carry a GnType. Existing
                // targets without one may omit object_id.
                if (target != null && target.GnType.HasValue && isExistingAction && string.IsNullOrWhiteSpace(node.ObjectId))
                {
                    issues.Add(CreateDesignCoreValidationIssue("completion_existing_object_id_required", path + "/object_id", "Existing independent Gn target action=" + action + " требует physical object_id.", null, null, null));
                }
                // A create node must leave object_id blank. Any project identity or future ID
                // placed there is reported with the actual value.
                if (string.Equals(action, "create", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(node.ObjectId))
                {
                    issues.Add(CreateDesignCoreValidationIssue("completion_create_object_id_must_be_null", path + "/object_id", "Новый DESIGN node не должен помещать project identity или будущий ID в object_id; для create используй null.", "null", node.ObjectId, null));
                }

                foreach (AIExecutionModelReadSpec read in node.ModelReads ?? new List<AIExecutionModelReadSpec>())
                {
                    // && binds tighter than ||, so a read fails when it is null or when object_id,
                    // formula_ident and name are all blank. One of the three is enough. The
                    // continue skips the later checks for that read, which would otherwise
                    // dereference null.
                    if (read == null || string.IsNullOrWhiteSpace(read.ObjectId) && string.IsNullOrWhiteSpace(read.FormulaIdent) && string.IsNullOrWhiteSpace(read.Name))
                    {
                        issues.Add(CreateDesignCoreValidationIssue("completion_model_read_identity_required", path + "/model_reads", "model_read LLM2 должен иметь identity: existing object_id либо formula_ident/name для нового объекта, создаваемого предыдущей execution-группой.", null, null, null));
                        continue;
                    }
                    // The pattern matches "t" followed only by digits, in either case, after
                    // trimming. "t3" and "T12" are reported; "t", "t3a" and "obj7" are not. These
                    // pointers end at "/model_reads" with no index, so several bad reads on one
                    // node yield identical issues that the final grouping merges.
                    if (!string.IsNullOrWhiteSpace(read.ObjectId) && Regex.IsMatch(read.ObjectId.Trim(), @"^t\d+$", RegexOptions.IgnoreCase))
                        issues.Add(CreateDesignCoreValidationIssue("completion_model_read_temporary_id_forbidden", path + "/model_reads", "model_reads не используют tN. Для нового объекта, созданного предыдущей execution-группой, используй formula_ident.", "existing physical object_id or previous-group formula_ident", read.ObjectId, null));
                    // A null Sections list counts as empty. Each section name must be in the
                    // model-read section catalog.
                    foreach (string section in read.Sections ?? new List<string>())
                    {
                        if (!AIExecutionModelReadSectionCatalog.Contains(section))
                            issues.Add(CreateDesignCoreValidationIssue("completion_model_read_section_unknown", path + "/model_reads", "Неизвестная section model_get_object: '" + section + "'.", null, null, null));
                    }
                }
            }

            // Core nodes are checked against the full set, which includes completion IDs. A core
            // node may therefore depend on a node that exists only in the completion part.
            foreach (AIDesignCoreNodeLocation location in coreLocations)
            {
                if (location == null || location.Node == null)
                    continue;

                int dependencyIndex = 0;
                foreach (string dependencyId in location.Node.DependencyDesignIds ?? new List<string>())
                {
                    if (string.IsNullOrWhiteSpace(dependencyId) || !designIds.Contains(dependencyId.Trim()))
                        issues.Add(CreateDesignCoreValidationIssue("completion_dependency_ref_unknown", location.Path + "/dependency_design_ids/" + dependencyIndex, "dependency_design_id '" + dependencyId + "' отсутствует в Completed Project.", null, null, null));
                    dependencyIndex++;
                }

                int readIndex = 0;
                foreach (AIExecutionModelReadSpec read in location.Node.ModelReads ?? new List<AIExecutionModelReadSpec>())
                {
                    // Unlike the completion loop, these pointers carry the read index, for example
                    // "/model_reads/1/sections".
                    string readPath = location.Path + "/model_reads/" + readIndex;
                    // Same identity rule as above, but there is no continue here. Sections are
                    // still checked, using the null-safe list built below.
                    if (read == null || string.IsNullOrWhiteSpace(read.ObjectId) && string.IsNullOrWhiteSpace(read.FormulaIdent) && string.IsNullOrWhiteSpace(read.Name))
                    {
                        issues.Add(CreateDesignCoreValidationIssue("completion_model_read_identity_required", readPath, "model_read LLM2 должен иметь existing object_id либо formula_ident/name для нового объекта, создаваемого предыдущей execution-группой.", null, null, null));
                    }
                    else if (!string.IsNullOrWhiteSpace(read.ObjectId))
                    {
                        string objectId = read.ObjectId.Trim();
                        if (Regex.IsMatch(objectId, @"^t\d+$", RegexOptions.IgnoreCase))
                            issues.Add(CreateDesignCoreValidationIssue("completion_model_read_temporary_id_forbidden", readPath, "model_reads не используют tN. Для нового объекта, созданного предыдущей execution-группой, используй formula_ident.", "existing physical object_id or previous-group formula_ident", read.ObjectId, null));
                    }

                    // A null read gives an empty section list, so the loop below does nothing for
                    // it.
                    List<string> sections = read != null ? read.Sections ?? new List<string>() : new List<string>();
                    foreach (string section in sections)
                    {
                        if (!AIExecutionModelReadSectionCatalog.Contains(section))
                            issues.Add(CreateDesignCoreValidationIssue("completion_model_read_section_unknown", readPath + "/sections", "Неизвестная section model_get_object: '" + section + "'.", null, null, null));
                    }
                    readIndex++;
                }
            }

            // Requirement references are checked only against the structured requirement IDs of
            // the core-shaped project, never against design IDs. A blank entry is reported, and
            // the index counts every entry.
            HashSet<string> requirementIds = CollectDesignCoreRequirementIds(coreProject);
            foreach (AIDesignCoreNodeLocation location in completionLocations)
            {
                if (location == null || location.Node == null)
                    continue;

                int requirementIndex = 0;
                foreach (string requirementId in location.Node.RequirementDesignIds ?? new List<string>())
                {
                    if (string.IsNullOrWhiteSpace(requirementId) || !requirementIds.Contains(requirementId.Trim()))
                        issues.Add(CreateDesignCoreValidationIssue("completion_requirement_ref_unknown", location.Path + "/requirement_design_ids/" + requirementIndex, "requirement_design_id '" + requirementId + "' отсутствует среди structured requirements Core Project.", null, null, null));
                    requirementIndex++;
                }
            }

            // Dictionaries are keyed by trimmed design ID, case-insensitively, and the first entry
            // wins. Example: "Dic1" and " dic1 " give one key "Dic1" and the second entry is
            // ignored. Entries with blank IDs are excluded from every dictionary-based check
            // below.
            Dictionary<string, AIDesignDictionaryProject> dictionaries = (project.Dictionaries ?? new List<AIDesignDictionaryProject>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.DesignId))
                .GroupBy(item => item.DesignId.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // Version parameter IDs that saved selections may refer to, trimmed and compared
            // case-insensitively.
            var parameterIds = new HashSet<string>(
                (project.Parameters ?? new List<AIDesignVersionParameterProject>())
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.DesignId))
                    .Select(item => item.DesignId.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // Hierarchy IDs come only from the deduplicated dictionaries, so hierarchies of a
            // discarded duplicate dictionary cannot be referenced by an area.
            var hierarchyIds = new HashSet<string>(
                dictionaries.Values
                    .SelectMany(item => item.Hierarchies ?? new List<AIDesignProjectNode>())
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.DesignId))
                    .Select(item => item.DesignId.Trim()),
                StringComparer.OrdinalIgnoreCase);

            if (required.Contains("dictionary_completion"))
            {
                foreach (AIDesignDictionaryProject dictionary in dictionaries.Values)
                {
                    // A system dictionary may not carry values in the completed project; an empty
                    // or null Values list passes.
                    if (string.Equals(dictionary.TargetKind, "SystemDictionary", StringComparison.OrdinalIgnoreCase) && (dictionary.Values ?? new List<AIDesignProjectNode>()).Count > 0)
                    {
                        issues.Add(CreateDesignCoreValidationIssue("system_dictionary_values_materialization_forbidden", "/completed_project/dictionaries", "SystemDictionary values не materialize в DESIGN; существующие значения системного справочника являются factual context.", null, null, null));
                    }
                    // The three coverage checks all report under the same fixed dictionaries
                    // pointer, without a dictionary index.
                    ValidateRequirementCoverage(dictionary.AttributeRequirements, dictionary.Attributes, "/completed_project/dictionaries", issues);
                    ValidateRequirementCoverage(dictionary.HierarchyRequirements, dictionary.Hierarchies, "/completed_project/dictionaries", issues);
                    ValidateRequirementCoverage(dictionary.ValueRequirements, dictionary.Values, "/completed_project/dictionaries", issues);
                }
            }

            if (required.Contains("selection_materialization"))
            {
                foreach (AIDesignDictionaryProject dictionary in dictionaries.Values)
                {
                    // The dictionary's own selection list is the expected set, after dropping
                    // blanks and trimming.
                    var selectionIds = new HashSet<string>(
                        (dictionary.Selections ?? new List<string>())
                            .Where(value => !string.IsNullOrWhiteSpace(value))
                            .Select(value => value.Trim()),
                        StringComparer.OrdinalIgnoreCase);
                    // Saved selections are deduplicated by trimmed design ID in the same way as
                    // dictionaries, with the first one kept.
                    Dictionary<string, AIDesignSavedSelectionProject> savedSelections = (dictionary.SavedSelections ?? new List<AIDesignSavedSelectionProject>())
                        .Where(item => item != null && !string.IsNullOrWhiteSpace(item.DesignId))
                        .GroupBy(item => item.DesignId.Trim(), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

                    // Both directions are checked. Example: selections ["s1","s2"] with saved
                    // selections s1 and s3 report s2 as not materialized and s3 as unexpected.
                    foreach (string selectionId in selectionIds)
                    {
                        if (!savedSelections.ContainsKey(selectionId))
                            issues.Add(CreateDesignCoreValidationIssue("saved_selection_not_materialized", "/completed_project/dictionaries", "Dictionary selection_design_id '" + selectionId + "' не материализован как SavedSelection с тем же design_id.", null, null, null));
                    }

                    foreach (AIDesignSavedSelectionProject selection in savedSelections.Values)
                    {
                        if (!selectionIds.Contains(selection.DesignId.Trim()))
                            issues.Add(CreateDesignCoreValidationIssue("unexpected_saved_selection", "/completed_project/dictionaries", "LLM2 создал SavedSelection '" + selection.DesignId + "', которого нет в Dictionary.selections Core Project.", null, null, null));
                        // The owner ID is compared untrimmed, so " Dic1" against "Dic1" is
                        // reported as a mismatch.
                        if (!string.Equals(selection.DictionaryDesignId, dictionary.DesignId, StringComparison.OrdinalIgnoreCase))
                            issues.Add(CreateDesignCoreValidationIssue("saved_selection_dictionary_mismatch", "/completed_project/dictionaries", "SavedSelection '" + selection.DesignId + "' должен ссылаться на owner Dictionary design_id='" + dictionary.DesignId + "'.", null, null, null));
                        // A reused selection must name the code of the existing selection. Other
                        // actions may leave it blank.
                        if (string.Equals(selection.Action, "reuse", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(selection.SelectionCode))
                            issues.Add(CreateDesignCoreValidationIssue("saved_selection_code_required_for_reuse", "/completed_project/dictionaries", "SavedSelection action=reuse требует фактический selection_code существующего отбора.", null, null, null));
                        // Every parameter reference must point to a parameter of this project;
                        // blank entries are reported too.
                        foreach (string parameterId in selection.ParameterDesignIds ?? new List<string>())
                        {
                            if (string.IsNullOrWhiteSpace(parameterId) || !parameterIds.Contains(parameterId.Trim()))
                                issues.Add(CreateDesignCoreValidationIssue("saved_selection_parameter_ref_unknown", "/completed_project/dictionaries", "SavedSelection '" + selection.DesignId + "' ссылается на неизвестный parameter_design_id '" + parameterId + "'.", null, null, null));
                        }
                    }
                }

                foreach (AIDesignWorkbookProject workbook in project.Workbooks ?? new List<AIDesignWorkbookProject>())
                {
                    if (workbook == null)
                        continue;

                    // The selection IDs a consumer declares and those its applications use must
                    // form the same set. Order does not matter, and each consumer is compared on
                    // its own.
                    HashSet<string> consumerSelections = CollectSelectionIds(workbook.Selections);
                    HashSet<string> appliedSelections = CollectAppliedSelectionIds(workbook.SelectionApplications);
                    if (!consumerSelections.SetEquals(appliedSelections))
                        issues.Add(CreateDesignCoreValidationIssue("workbook_selection_application_incomplete", "/completed_project/workbooks", "Workbook selection_applications должны в точности покрывать selections этого consumer.", null, null, null));
                    foreach (AIDesignSelectionApplicationProject application in workbook.SelectionApplications ?? new List<AIDesignSelectionApplicationProject>())
                    {
                        // Each application must use the consumer's own dictionary ID. Null
                        // applications are skipped.
                        if (application != null && !string.Equals(application.DictionaryDesignId, workbook.DictionaryDesignId, StringComparison.OrdinalIgnoreCase))
                            issues.Add(CreateDesignCoreValidationIssue("workbook_selection_application_dictionary_mismatch", "/completed_project/workbooks", "Workbook selection_application должен использовать dictionary_design_id самого WorkbookWithDic consumer.", null, null, null));
                    }

                    foreach (AIDesignWorksheetProject worksheet in workbook.Worksheets ?? new List<AIDesignWorksheetProject>())
                    {
                        if (worksheet == null)
                            continue;

                        // The same two variables are reused for each worksheet, which is checked
                        // like its workbook but against its own lists.
                        consumerSelections = CollectSelectionIds(worksheet.Selections);
                        appliedSelections = CollectAppliedSelectionIds(worksheet.SelectionApplications);
                        if (!consumerSelections.SetEquals(appliedSelections))
                            issues.Add(CreateDesignCoreValidationIssue("worksheet_selection_application_incomplete", "/completed_project/workbooks", "Worksheet selection_applications должны в точности покрывать selections этого consumer.", null, null, null));
                        foreach (AIDesignSelectionApplicationProject application in worksheet.SelectionApplications ?? new List<AIDesignSelectionApplicationProject>())
                        {
                            if (application != null && !string.Equals(application.DictionaryDesignId, worksheet.DictionaryDesignId, StringComparison.OrdinalIgnoreCase))
                                issues.Add(CreateDesignCoreValidationIssue("worksheet_selection_application_dictionary_mismatch", "/completed_project/workbooks", "Worksheet selection_application должен использовать dictionary_design_id самого WorksheetWithDic consumer.", null, null, null));
                        }
                    }
                }

                foreach (AIDesignAreaProject area in project.Areas ?? new List<AIDesignAreaProject>())
                {
                    if (area == null)
                        continue;

                    foreach (AIDesignAreaDictionaryProject areaDictionary in area.Dictionaries ?? new List<AIDesignAreaDictionaryProject>())
                    {
                        if (areaDictionary == null)
                            continue;

                        // Area dictionary structures follow the same exact-coverage and
                        // same-dictionary rules as workbooks and worksheets.
                        HashSet<string> consumerSelections = CollectSelectionIds(areaDictionary.Selections);
                        HashSet<string> appliedSelections = CollectAppliedSelectionIds(areaDictionary.SelectionApplications);
                        if (!consumerSelections.SetEquals(appliedSelections))
                            issues.Add(CreateDesignCoreValidationIssue("area_dictionary_selection_application_incomplete", "/completed_project/areas", "Area.DictionaryStructure selection_applications должны в точности покрывать selections этого consumer.", null, null, null));
                        foreach (AIDesignSelectionApplicationProject application in areaDictionary.SelectionApplications ?? new List<AIDesignSelectionApplicationProject>())
                        {
                            if (application != null && !string.Equals(application.DictionaryDesignId, areaDictionary.DictionaryDesignId, StringComparison.OrdinalIgnoreCase))
                                issues.Add(CreateDesignCoreValidationIssue("area_dictionary_selection_application_dictionary_mismatch", "/completed_project/areas", "Area.DictionaryStructure selection_application должен использовать dictionary_design_id своего consumer.", null, null, null));
                        }
                    }
                }
            }

            // Without the layout stage, any layout data in an area counts as produced out of
            // stage.
            if (!required.Contains("area_layout_completion"))
            {
                foreach (AIDesignAreaProject area in project.Areas ?? new List<AIDesignAreaProject>())
                {
                    if (area == null)
                        continue;

                    // Any non-null measures display list is reported, even an empty one.
                    if (area.MeasuresDisplayedFields != null)
                        issues.Add(CreateDesignCoreValidationIssue("measures_display_materialized_without_required_stage", "/completed_project/areas", "LLM2 materialized MEASURES Area.Dictionary.DisplayFields, но area_layout_completion отсутствует в RequiredStages.", null, null, null));

                    foreach (AIDesignAreaDictionaryProject areaDictionary in area.Dictionaries ?? new List<AIDesignAreaDictionaryProject>())
                    {
                        if (areaDictionary == null)
                            continue;

                        // A single filled field is enough. DisplayedFields counts when it is
                        // non-null even if empty, while Filters counts only when it has at least
                        // one entry.
                        bool layoutMaterialized = !string.IsNullOrWhiteSpace(areaDictionary.Axis)
                            || areaDictionary.Position.HasValue
                            || !string.IsNullOrWhiteSpace(areaDictionary.HierarchyDesignId)
                            || areaDictionary.DisplayedFields != null
                            || areaDictionary.Filters != null && areaDictionary.Filters.Count > 0;
                        if (layoutMaterialized)
                        {
                            issues.Add(CreateDesignCoreValidationIssue("area_layout_materialized_without_required_stage", "/completed_project/areas", "LLM2 materialized Area layout fields/nodes, но area_layout_completion отсутствует в RequiredStages.", null, null, null));
                        }
                    }
                }
            }

            if (required.Contains("area_layout_completion"))
            {
                foreach (AIDesignAreaProject area in project.Areas ?? new List<AIDesignAreaProject>())
                {
                    if (area == null)
                        continue;

                    // The displayed-fields node is required only when the area has measures. An
                    // area without measures may omit it.
                    if ((area.Measures ?? new List<AIDesignAreaMeasureProject>()).Count > 0 && area.MeasuresDisplayedFields == null)
                    {
                        issues.Add(CreateDesignCoreValidationIssue("measures_displayed_fields_required", "/completed_project/areas", "LLM2 должен materialize measures_displayed_fields с target_kind=Area.Dictionary.DisplayFields для встроенного MEASURES/Variables slice. MEASURES не получает Area.DictionaryStructure/axis/position.", null, null, null));
                    }

                    foreach (AIDesignAreaDictionaryProject areaDictionary in area.Dictionaries ?? new List<AIDesignAreaDictionaryProject>())
                    {
                        if (areaDictionary == null)
                            continue;

                        // Axis must be "horizontal" or "vertical" in any case. A null axis becomes
                        // an empty string and fails.
                        if (!new[] { "horizontal", "vertical" }.Contains(areaDictionary.Axis ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                            issues.Add(CreateDesignCoreValidationIssue("area_dictionary_axis_required", "/completed_project/areas", "LLM2 должен завершить axis каждого Area.DictionaryStructure как horizontal|vertical.", null, null, null));
                        if (!areaDictionary.Position.HasValue)
                            issues.Add(CreateDesignCoreValidationIssue("area_dictionary_position_required", "/completed_project/areas", "LLM2 должен завершить position каждого Area.Dictionary.", null, null, null));
                        if (areaDictionary.DisplayedFields == null)
                            issues.Add(CreateDesignCoreValidationIssue("area_displayed_fields_required", "/completed_project/areas", "LLM2 должен материализовать Area.Dictionary.DisplayFields для каждого Area.Dictionary.", null, null, null));
                        // Filters are cast to the base node type so the shared coverage check can
                        // compare them with the filter requirements.
                        ValidateRequirementCoverage(areaDictionary.FilterRequirements, (areaDictionary.Filters ?? new List<AIDesignAxisFilterProject>()).Cast<AIDesignProjectNode>(), "/completed_project/areas", issues);
                        // A blank hierarchy reference is allowed. A filled one must match a
                        // hierarchy of a kept dictionary.
                        if (!string.IsNullOrWhiteSpace(areaDictionary.HierarchyDesignId) && !hierarchyIds.Contains(areaDictionary.HierarchyDesignId.Trim()))
                            issues.Add(CreateDesignCoreValidationIssue("area_hierarchy_ref_unknown", "/completed_project/areas", "hierarchy_design_id '" + areaDictionary.HierarchyDesignId + "' не ссылается на materialized Dictionary.SystemHierarchy reference или Dictionary.UserHierarchy.Object.", null, null, null));
                    }
                }
            }

            if (!required.Contains("formula_completion"))
            {
                foreach (AIDesignAreaProject area in project.Areas ?? new List<AIDesignAreaProject>())
                {
                    // A null area contributes no formulas instead of failing.
                    List<AIDesignAreaFormulaProject> formulas = area != null ? area.Formulas ?? new List<AIDesignAreaFormulaProject>() : new List<AIDesignAreaFormulaProject>();
                    foreach (AIDesignAreaFormulaProject formula in formulas)
                    {
                        // A formula counts as completed if any one of its four completion fields
                        // is filled. HierarchySemantics must be non-null and have values.
                        // Dependency and model-read lists count only when non-empty.
                        bool formulaMaterialized = formula != null
                            && (!string.IsNullOrWhiteSpace(formula.ApplicationSemantics)
                                || formula.HierarchySemantics != null && formula.HierarchySemantics.HasValues
                                || formula.DependencyDesignIds != null && formula.DependencyDesignIds.Count > 0
                                || formula.ModelReads != null && formula.ModelReads.Count > 0);
                        if (formulaMaterialized)
                            issues.Add(CreateDesignCoreValidationIssue("formula_materialized_without_required_stage", "/completed_project/areas", "LLM2 materialized Formula completion metadata, но formula_completion отсутствует в RequiredStages.", null, null, null));
                    }
                }
            }

            if (required.Contains("formula_completion"))
            {
                foreach (AIDesignAreaProject area in project.Areas ?? new List<AIDesignAreaProject>())
                {
                    List<AIDesignAreaFormulaProject> formulas = area != null ? area.Formulas ?? new List<AIDesignAreaFormulaProject>() : new List<AIDesignAreaFormulaProject>();
                    foreach (AIDesignAreaFormulaProject formula in formulas)
                    {
                        // With the stage required, every non-null formula needs application
                        // semantics. The other completion fields are not required.
                        if (formula != null && string.IsNullOrWhiteSpace(formula.ApplicationSemantics))
                            issues.Add(CreateDesignCoreValidationIssue("formula_application_semantics_required", "/completed_project/areas", "LLM2 должен завершить application_semantics каждой Area.Formulas.", null, null, null));
                    }
                }
            }

            if (required.Contains("formatting_completion"))
            {
                foreach (AIDesignAreaProject area in project.Areas ?? new List<AIDesignAreaProject>())
                {
                    // Formatting nodes are cast to the base node type for the same coverage check
                    // used for filters.
                    if (area != null)
                        ValidateRequirementCoverage(area.FormattingRequirements, (area.Formatting ?? new List<AIDesignFormattingProject>()).Cast<AIDesignProjectNode>(), "/completed_project/areas", issues);
                }
            }

            if (required.Contains("table_data_completion"))
            {
                // Only additional objects whose target kind is exactly "TableData.Object",
                // ignoring case, count for this stage.
                List<AIDesignProjectNode> tableDataObjects = (project.AdditionalObjects ?? new List<AIDesignProjectNode>())
                    .Where(item => item != null && string.Equals(item.TargetKind, "TableData.Object", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // An empty selection is reported as not materialized. Coverage is still checked
                // afterwards, so requirement issues may be reported alongside it.
                if (tableDataObjects.Count == 0)
                {
                    issues.Add(CreateDesignCoreValidationIssue("table_data_completion_not_materialized", "/completed_project/additional_objects", "RequiredStage table_data_completion должен materialize как минимум один TableData.Object, связанный с Core table_data_requirements.", null, null, null));
                }
                ValidateRequirementCoverage(project.TableDataRequirements, tableDataObjects, "/completed_project/additional_objects", issues);
            }

            // The shared check for stages with no dedicated rules does nothing unless its stage is
            // required. When it is, it keeps the additional objects whose catalog entry lists the
            // stage and checks them against the given requirements. The lookup uses Get here, not
            // the design-project lookup used for nodes above.
            Action<string, IEnumerable<AIDesignSemanticRequirement>> validateStageCoverage = (stageId, requirements) =>
            {
                if (!required.Contains(stageId))
                    return;
                List<AIDesignProjectNode> stageObjects = (project.AdditionalObjects ?? new List<AIDesignProjectNode>())
                    .Where(item =>
                    {
                        AIExecutionTargetDefinition definition = item == null ? null : AIExecutionTargetCatalog.Get(item.TargetKind);
                        return definition != null && (definition.DesignCompletionStages ?? new List<string>()).Contains(stageId, StringComparer.OrdinalIgnoreCase);
                    })
                    .ToList();
                ValidateRequirementCoverage(requirements, stageObjects, "/completed_project/additional_objects", issues);
            };
            validateStageCoverage("jobs_exchange_completion", project.JobsExchangeRequirements);
            validateStageCoverage("reports_completion", project.ReportsRequirements);

            // The referenced parameters are gathered from the saved selections of every kept
            // dictionary. This runs even when selection materialization is not required.
            var referencedParameterIds = new HashSet<string>(
                dictionaries.Values
                    .SelectMany(dictionary => dictionary.SavedSelections ?? new List<AIDesignSavedSelectionProject>())
                    .Where(selection => selection != null)
                    .SelectMany(selection => selection.ParameterDesignIds ?? new List<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => value.Trim()),
                StringComparer.OrdinalIgnoreCase);

            foreach (AIDesignVersionParameterProject parameter in project.Parameters ?? new List<AIDesignVersionParameterProject>())
            {
                if (parameter == null)
                    continue;

                // Without selection materialization, every non-null parameter is reported, whether
                // or not a selection uses it.
                if (!required.Contains("selection_materialization"))
                    issues.Add(CreateDesignCoreValidationIssue("parameter_without_selection_materialization", "/completed_project/parameters", "VersionParameter.Structure в DESIGN LLM2 допускается только внутри selection_materialization.", null, null, null));
                // A parameter no kept saved selection refers to is reported. A parameter with a
                // blank design ID skips this check.
                if (!string.IsNullOrWhiteSpace(parameter.DesignId) && !referencedParameterIds.Contains(parameter.DesignId.Trim()))
                    issues.Add(CreateDesignCoreValidationIssue("unreferenced_selection_parameter", "/completed_project/parameters", "VersionParameter.Structure '" + parameter.DesignId + "' не связан ни с одним materialized SavedSelection через parameter_design_ids. В новом DESIGN общие параметры создаются только как dependency selection_materialization.", null, null, null));
            }

            // Lowering runs only when every earlier check passed, so manifest errors never mix
            // with structural issues.
            if (issues.Count == 0)
            {
                AIDesignExecutionLoweringResult lowering = AIDesignExecutionManifestLowering.Lower(project);
                if (lowering == null || !lowering.Success)
                {
                    IEnumerable<string> errors;
                    // A null lowering result becomes one fixed message. A failed result
                    // contributes its own error list, where a null list counts as empty.
                    if (lowering != null)
                        errors = lowering.Errors ?? new List<string>();
                    else
                        errors = new[] { "Автоматическое формирование Manifest не вернуло результат." };

                    foreach (string error in errors)
                    {
                        // Blank error strings are skipped. Each remaining error becomes its own
                        // issue that carries the error text as the actual value.
                        if (string.IsNullOrWhiteSpace(error))
                            continue;
                        issues.Add(CreateDesignCoreValidationIssue("design_manifest_formation_failed", "/completed_project", "Completed Project не может быть механически преобразован в Unified Execution Manifest: " + error, "Completed Project, однозначно преобразуемый кодом без semantic выбора", error, null));
                    }
                }
            }

            // Issues are grouped on pointer, code and message, ignoring case, and the first of
            // each group is kept in its original order. Example: two system dictionaries that both
            // carry values give the same fixed pointer, code and message, so only one issue
            // remains.
            return issues
                .GroupBy(issue => (issue.JsonPointer ?? string.Empty) + "|" + (issue.Code ?? string.Empty) + "|" + (issue.Message ?? string.Empty), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }
    }
}
