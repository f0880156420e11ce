/*
 * Checks a design-stage core project for structural and referential errors and returns every
 * problem as a list of validation issues instead of throwing. A null project gets a single issue.
 * Otherwise the method first checks goal and solution kind. It then walks the typed nodes twice:
 * once to collect design ids and check kinds, actions and object ids, and again to resolve parent
 * and owner references against the full id set. After that it covers dictionaries, workbooks,
 * worksheets, areas, measures and formulas, funnelling every selection through one helper that
 * shares project-wide lookup tables. It finishes with id collisions across identity spaces,
 * SystemDictionary values and physical ids for existing objects, then removes repeated issues.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using ElveBex;
using NLog;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Every rule adds an issue and moves on, so one call reports all problems together. The
        /// returned list has exact repeats removed, where a repeat has the same pointer, code and
        /// message, compared case-insensitively.
        /// </summary>
        private System.Collections.Generic.List<AIValidationIssue> ValidateDesignCoreProject(AIDesignCoreProject project)
        {
            // Every later check appends here. The list is only deduplicated and returned at the
            // very end, so issues keep the order in which the checks ran.
            System.Collections.Generic.List<AIValidationIssue> issues = new System.Collections.Generic.List<AIValidationIssue>();
            // A null project gets one issue at /core_project and an immediate return, because
            // every later step reads the project's members.
            if (project == null)
            {
                issues.Add(CreateDesignCoreValidationIssue("design_core_project_missing", "/core_project", "Core Project отсутствует.", null, null, null));
                return issues;
            }
            // A null, empty or whitespace-only goal is all treated the same way.
            if (string.IsNullOrWhiteSpace(project.Goal))
                issues.Add(CreateDesignCoreValidationIssue("design_goal_required", "/core_project/goal", "Core Project должен содержать непустой goal.", null, null, null));
            // SolutionKind is compared ignoring case against the two accepted values. A null kind
            // fails both comparisons, so it is reported with null as the actual value.
            if (!string.Equals(project.SolutionKind, "design_only", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(project.SolutionKind, "design_and_execute", StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(CreateDesignCoreValidationIssue("design_solution_kind_invalid", "/core_project/solution_kind", "solution_kind должен быть design_only или design_and_execute.", "design_only|design_and_execute", project.SolutionKind, null));
            }

            // The flattened node list feeds all three node passes below. Each location carries the
            // node, its JSON path and the target kinds its container expects.
            List<AIModelOperationTools.AIDesignCoreNodeLocation> nodes = GetDesignCoreNodeLocations(project);
            // Maps each trimmed design_id to the path of its first occurrence. The comparer
            // ignores case, so "WB1" and "wb1" count as the same id and the second one is reported
            // as a duplicate.
            Dictionary<string, string> designIds = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            // The action check below is case-insensitive, so "Create" passes.
            HashSet<string> allowedActions = new System.Collections.Generic.HashSet<string>(new string[] { "create", "reuse", "edit", "delete", "move" }, System.StringComparer.OrdinalIgnoreCase);
            // Allowed target kinds come from the execution target catalog. Entries that are null
            // or have a blank TargetKind are dropped, so they cannot make an empty kind look
            // valid.
            HashSet<string> allowedTargetKinds = new System.Collections.Generic.HashSet<string>(AIExecutionTargetCatalog.GetForDesignCoreProject().Where(delegate(AIExecutionTargetDefinition item) { return item != null && !string.IsNullOrWhiteSpace(item.TargetKind); }).Select(delegate(AIExecutionTargetDefinition item) { return item.TargetKind; }), System.StringComparer.OrdinalIgnoreCase);

            foreach (AIModelOperationTools.AIDesignCoreNodeLocation location in nodes)
            {
                // A null location has no path, so its issue falls back to /core_project. A null
                // node reports at its own location path. Either way the node is skipped, since
                // every check below reads it.
                if (location == null || location.Node == null)
                {
                    issues.Add(CreateDesignCoreValidationIssue("design_node_null", location == null ? "/core_project" : location.Path, "Typed Core Project node не может быть null.", null, null, null));
                    continue;
                }

                AIDesignProjectNode node = location.Node;
                // Trimming makes " wb1 " and "wb1" the same id, both for this uniqueness check and
                // for the reference checks later.
                string designId = (node.DesignId ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(designId))
                {
                    issues.Add(CreateDesignCoreValidationIssue("design_id_required", location.Path + "/design_id", "Каждый typed Core Project node должен иметь design_id.", null, null, null));
                }
                else
                {
                    string previousPath;
                    // The first node to claim an id keeps it. For example, if nodes at /a and /b
                    // both use "wb1", only /b is reported, and its message names /a/design_id.
                    if (designIds.TryGetValue(designId, out previousPath))
                    {
                        issues.Add(CreateDesignCoreValidationIssue("duplicate_design_id", location.Path + "/design_id", "design_id '" + designId + "' уже используется в " + previousPath + ".", "уникальный design_id во всем Core Project", designId, null));
                    }
                    else
                    {
                        // Only first occurrences are recorded, so a triple duplicate reports two
                        // issues, and both name the first path.
                        designIds[designId] = location.Path + "/design_id";
                    }
                }

                // An unknown or blank target kind is reported once, and the else-branch then skips
                // the container check. A node is only told it sits in the wrong container when its
                // kind is valid.
                if (string.IsNullOrWhiteSpace(node.TargetKind) || !allowedTargetKinds.Contains(node.TargetKind))
                {
                    // The allowed kinds are sorted alphabetically, which keeps the expected-value
                    // text stable from run to run.
                    issues.Add(CreateDesignCoreValidationIssue("design_target_kind_not_allowed", location.Path + "/target_kind", "target_kind '" + (node.TargetKind ?? string.Empty) + "' не разрешен в DESIGN LLM1 Core Project.", string.Join(", ", allowedTargetKinds.OrderBy(delegate(string value) { return value; })), node.TargetKind, null));
                }
                else if (location.ExpectedTargetKinds.Count > 0 && !location.ExpectedTargetKinds.Contains(node.TargetKind))
                {
                    // The container check only runs when the location declares expected kinds. An
                    // empty ExpectedTargetKinds accepts any allowed kind.
                    issues.Add(CreateDesignCoreValidationIssue("design_target_kind_wrong_container", location.Path + "/target_kind", "Canonical target_kind помещен не в тот AI-friendly project container.", string.Join("|", location.ExpectedTargetKinds.OrderBy(delegate(string value) { return value; })), node.TargetKind, null));
                }

                if (string.IsNullOrWhiteSpace(node.Action) || !allowedActions.Contains(node.Action))
                {
                    issues.Add(CreateDesignCoreValidationIssue("design_action_invalid", location.Path + "/action", "action должен быть одним из create/reuse/edit/delete/move.", "create|reuse|edit|delete|move", node.Action, null));
                }
                // A new node must not carry an object_id, because its only identity at this stage
                // is the logical design_id. This check does not depend on the action check above,
                // so a valid create with an object_id still gets this issue.
                if (string.Equals(node.Action, "create", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(node.ObjectId))
                {
                    issues.Add(CreateDesignCoreValidationIssue("new_object_has_physical_id", location.Path + "/object_id", "У нового project node object_id обязан быть null; design_id нельзя использовать как physical identity.", "null", node.ObjectId, null));
                }
                // Temp codes are refused in object_id whatever the action. A create node with a
                // temp code gets both this issue and the one above, under different codes, so
                // deduplication keeps both.
                if (!string.IsNullOrWhiteSpace(node.ObjectId) && AICommonExecutionRuntime.IsTempCode(node.ObjectId))
                {
                    issues.Add(CreateDesignCoreValidationIssue("design_physical_id_temp_code", location.Path + "/object_id", "tN запрещен в DESIGN project identity; это package-local placeholder native execution.", "реальный existing object_id либо null", node.ObjectId, null));
                }
            }

            // Built after the first pass, so it holds every unique trimmed design_id. That lets
            // the second pass accept forward references to nodes listed later in the tree.
            HashSet<string> knownProjectDesignIds = new System.Collections.Generic.HashSet<string>(designIds.Keys, System.StringComparer.OrdinalIgnoreCase);
            // Groups nodes by trimmed design_id and keeps the first node of each group. This
            // matches the first-wins rule in designIds, so the lookup and the id set agree on
            // which node owns a repeated id.
            Dictionary<string, AIDesignProjectNode> nodesByDesignId = nodes
                .Where(delegate(AIModelOperationTools.AIDesignCoreNodeLocation item) { return item != null && item.Node != null && !string.IsNullOrWhiteSpace(item.Node.DesignId); })
                .GroupBy(delegate(AIModelOperationTools.AIDesignCoreNodeLocation item) { return item.Node.DesignId.Trim(); }, System.StringComparer.OrdinalIgnoreCase)
                .ToDictionary(delegate(IGrouping<string, AIModelOperationTools.AIDesignCoreNodeLocation> group) { return group.Key; }, delegate(IGrouping<string, AIModelOperationTools.AIDesignCoreNodeLocation> group) { return group.First().Node; }, System.StringComparer.OrdinalIgnoreCase);
            // Second node pass. Null locations and nodes were already reported in the first pass,
            // so they are filtered out silently here.
            foreach (AIModelOperationTools.AIDesignCoreNodeLocation location in nodes.Where(delegate(AIModelOperationTools.AIDesignCoreNodeLocation item) { return item != null && item.Node != null; }))
            {
                AIDesignProjectNode node = location.Node;
                // Parent and owner references are trimmed before lookup, so whitespace around a
                // reference does not cause a false "unknown" issue.
                if (!string.IsNullOrWhiteSpace(node.ParentDesignId) && !knownProjectDesignIds.Contains(node.ParentDesignId.Trim()))
                {
                    issues.Add(CreateDesignCoreValidationIssue("parent_design_id_unknown", location.Path + "/parent_design_id", "parent_design_id ссылается на отсутствующий project node.", "existing design_id", node.ParentDesignId, null));
                }
                if (!string.IsNullOrWhiteSpace(node.OwnerDesignId) && !knownProjectDesignIds.Contains(node.OwnerDesignId.Trim()))
                {
                    issues.Add(CreateDesignCoreValidationIssue("owner_design_id_unknown", location.Path + "/owner_design_id", "owner_design_id ссылается на отсутствующий project node.", "existing design_id", node.OwnerDesignId, null));
                }
                // The logical reference and its physical counterpart are checked as a pair against
                // the node lookup. Parent and owner use separate issue codes so their conflicts
                // can be told apart.
                ValidateDesignLogicalPhysicalPairConsistency(issues, nodesByDesignId, node.ParentDesignId, node.ParentObjectId, location.Path, "parent_design_id", "parent_object_id", "design_parent_identity_conflict");
                ValidateDesignLogicalPhysicalPairConsistency(issues, nodesByDesignId, node.OwnerDesignId, node.OwnerObjectId, location.Path, "owner_design_id", "owner_object_id", "design_owner_identity_conflict");
                // All three physical id fields get the same two checks, with the field name used
                // both in the pointer and in the message.
                KeyValuePair<string, string>[] physicalFields = new System.Collections.Generic.KeyValuePair<string, string>[]
                {
                    new System.Collections.Generic.KeyValuePair<string, string>("object_id", node.ObjectId),
                    new System.Collections.Generic.KeyValuePair<string, string>("parent_object_id", node.ParentObjectId),
                    new System.Collections.Generic.KeyValuePair<string, string>("owner_object_id", node.OwnerObjectId)
                };
                foreach (KeyValuePair<string, string> field in physicalFields)
                {
                    // A null or blank physical field means no physical identity, which is allowed,
                    // so it is skipped.
                    string value = (field.Value ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    // A physical field holding a known design_id means a logical id was put where
                    // a model id belongs. For example, parent_object_id "wb1" is flagged when some
                    // node has design_id "wb1".
                    if (knownProjectDesignIds.Contains(value))
                    {
                        issues.Add(CreateDesignCoreValidationIssue("logical_id_in_physical_field", location.Path + "/" + field.Key, field.Key + " содержит project-local design_id '" + value + "'.", "реальный physical ID существующей модели", value, null));
                    }
                    // This check is independent of the one above, so a value that is both a
                    // design_id and a temp code produces two issues.
                    if (AICommonExecutionRuntime.IsTempCode(value))
                    {
                        issues.Add(CreateDesignCoreValidationIssue("temp_code_in_design_identity", location.Path + "/" + field.Key, field.Key + " не может содержать tN на DESIGN уровне.", "реальный physical ID либо null", value, null));
                    }
                }
            }

            // Indexes project-level dictionaries by trimmed design_id. Null entries and blank ids
            // are skipped, and the first dictionary wins on repeats, so the indexer used in the
            // area loop finds a single entry.
            Dictionary<string, AIDesignDictionaryProject> dictionariesByDesignId = new System.Collections.Generic.Dictionary<string, AIDesignDictionaryProject>(System.StringComparer.OrdinalIgnoreCase);
            // The null-coalesced list only sets the loop bound. When Dictionaries is null the
            // count is zero, so the indexer on the next line is never reached.
            for (int dictIndex = 0; dictIndex < (project.Dictionaries ?? new System.Collections.Generic.List<AIDesignDictionaryProject>()).Count; dictIndex++)
            {
                AIDesignDictionaryProject dictionaryProject = project.Dictionaries[dictIndex];
                if (dictionaryProject == null || string.IsNullOrWhiteSpace(dictionaryProject.DesignId)) continue;
                if (!dictionariesByDesignId.ContainsKey(dictionaryProject.DesignId.Trim())) dictionariesByDesignId[dictionaryProject.DesignId.Trim()] = dictionaryProject;
            }
            // A key snapshot used for all "unknown dictionary" checks. It is built with the same
            // comparer and the same trimmed keys as the dictionary lookup.
            HashSet<string> dictionaryDesignIds = new System.Collections.Generic.HashSet<string>(dictionariesByDesignId.Keys, System.StringComparer.OrdinalIgnoreCase);
            // These four tables are created once and passed to every
            // RegisterDesignSelectionRequirement call for workbooks, worksheets, area dictionaries
            // and formulas. Whatever they record therefore builds up across the whole project, not
            // per container.
            Dictionary<string, HashSet<string>> attributeNamesByDictionary = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>(System.StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> selectionIdOwners = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> selectionRequirementOwners = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

            for (int workbookIndex = 0; workbookIndex < (project.Workbooks ?? new System.Collections.Generic.List<AIDesignWorkbookProject>()).Count; workbookIndex++)
            {
                AIDesignWorkbookProject workbook = project.Workbooks[workbookIndex];
                if (workbook == null) continue;
                // The path uses the list index, so skipped null workbooks still leave later paths
                // pointing at the right element.
                string workbookPath = "/core_project/workbooks/" + workbookIndex.ToString();
                // A workbook counts as dictionary-bound only when its target kind equals
                // "WorkbookWithDic.Object", ignoring case. Every other kind, including null, is
                // treated as a plain workbook.
                bool dictionaryBoundWorkbook = string.Equals(workbook.TargetKind, "WorkbookWithDic.Object", StringComparison.OrdinalIgnoreCase);
                // Dictionary-bound workbooks must name a dictionary, and plain ones must not. The
                // two checks are mutually exclusive, so a workbook gets at most one of these two
                // issues.
                if (dictionaryBoundWorkbook && string.IsNullOrWhiteSpace(workbook.DictionaryDesignId))
                    issues.Add(CreateDesignCoreValidationIssue("workbook_dictionary_ref_required", workbookPath + "/dictionary_design_id", "WorkbookWithDic должен ссылаться на Dictionary entity через dictionary_design_id.", null, null, null));
                if (!dictionaryBoundWorkbook && !string.IsNullOrWhiteSpace(workbook.DictionaryDesignId))
                    issues.Add(CreateDesignCoreValidationIssue("plain_workbook_dictionary_ref_forbidden", workbookPath + "/dictionary_design_id", "Обычный Workbook не должен иметь dictionary_design_id; используй WorkbookWithDic для dictionary-bound Workbook.", null, null, null));
                // Runs for plain workbooks too. A plain workbook naming an unknown dictionary is
                // flagged both as forbidden and as unknown.
                if (!string.IsNullOrWhiteSpace(workbook.DictionaryDesignId) && !dictionaryDesignIds.Contains(workbook.DictionaryDesignId.Trim()))
                    issues.Add(CreateDesignCoreValidationIssue("workbook_dictionary_ref_unknown", workbookPath + "/dictionary_design_id", "Workbook ссылается на неизвестный Dictionary design_id.", "design_id из core_project.dictionaries", workbook.DictionaryDesignId, null));
                // A plain workbook with selections is flagged here, but its selections are still
                // registered below, so their own problems are reported as well.
                if (!dictionaryBoundWorkbook && (workbook.Selections ?? new System.Collections.Generic.List<AIDesignSelectionRequirement>()).Count > 0)
                    issues.Add(CreateDesignCoreValidationIssue("plain_workbook_selections_forbidden", workbookPath + "/selections", "Selection requirements допустимы для WorkbookWithDic, но не для обычного Workbook.", null, null, null));

                // Selection ids local to this workbook. Each worksheet gets its own set, so local
                // uniqueness does not reach across nesting levels.
                HashSet<string> localSelectionIds = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                for (int selectionIndex = 0; selectionIndex < (workbook.Selections ?? new System.Collections.Generic.List<AIDesignSelectionRequirement>()).Count; selectionIndex++)
                {
                    AIDesignSelectionRequirement selection = workbook.Selections[selectionIndex];
                    string selectionPath = workbookPath + "/selections/" + selectionIndex.ToString();
                    if (selection == null) { issues.Add(CreateDesignCoreValidationIssue("selection_requirement_null", selectionPath, "Selection requirement не может быть null.", null, null, null)); continue; }
                    // The workbook's own dictionary_design_id is passed along with the selection's
                    // dictionary id, next to the shared project-wide tables.
                    RegisterDesignSelectionRequirement(selection.SelectionDesignId, selection.SemanticRequirement, selection.DictionaryDesignId, workbook.DictionaryDesignId, selectionPath, dictionaryDesignIds, attributeNamesByDictionary, selectionIdOwners, selectionRequirementOwners, localSelectionIds, issues);
                }
                // Worksheets apply the same binding rules as workbooks, with worksheet-specific
                // codes and "WorksheetWithDic.Object" as the dictionary-bound kind.
                for (int worksheetIndex = 0; worksheetIndex < (workbook.Worksheets ?? new System.Collections.Generic.List<AIDesignWorksheetProject>()).Count; worksheetIndex++)
                {
                    AIDesignWorksheetProject worksheet = workbook.Worksheets[worksheetIndex];
                    if (worksheet == null) continue;
                    string worksheetPath = workbookPath + "/worksheets/" + worksheetIndex.ToString();
                    bool dictionaryBoundWorksheet = string.Equals(worksheet.TargetKind, "WorksheetWithDic.Object", StringComparison.OrdinalIgnoreCase);
                    if (dictionaryBoundWorksheet && string.IsNullOrWhiteSpace(worksheet.DictionaryDesignId))
                        issues.Add(CreateDesignCoreValidationIssue("worksheet_dictionary_ref_required", worksheetPath + "/dictionary_design_id", "WorksheetWithDic должен ссылаться на Dictionary entity через dictionary_design_id.", null, null, null));
                    if (!dictionaryBoundWorksheet && !string.IsNullOrWhiteSpace(worksheet.DictionaryDesignId))
                        issues.Add(CreateDesignCoreValidationIssue("plain_worksheet_dictionary_ref_forbidden", worksheetPath + "/dictionary_design_id", "Обычный Worksheet не должен иметь dictionary_design_id; используй WorksheetWithDic для dictionary-bound Worksheet.", null, null, null));
                    if (!string.IsNullOrWhiteSpace(worksheet.DictionaryDesignId) && !dictionaryDesignIds.Contains(worksheet.DictionaryDesignId.Trim()))
                        issues.Add(CreateDesignCoreValidationIssue("worksheet_dictionary_ref_unknown", worksheetPath + "/dictionary_design_id", "Worksheet ссылается на неизвестный Dictionary design_id.", "design_id из core_project.dictionaries", worksheet.DictionaryDesignId, null));
                    if (!dictionaryBoundWorksheet && (worksheet.Selections ?? new System.Collections.Generic.List<AIDesignSelectionRequirement>()).Count > 0)
                        issues.Add(CreateDesignCoreValidationIssue("plain_worksheet_selections_forbidden", worksheetPath + "/selections", "Selection requirements допустимы для WorksheetWithDic, но не для обычного Worksheet.", null, null, null));
                    // A new local set for each worksheet, separate from the parent workbook's set.
                    HashSet<string> worksheetSelectionIds = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    for (int selectionIndex = 0; selectionIndex < (worksheet.Selections ?? new System.Collections.Generic.List<AIDesignSelectionRequirement>()).Count; selectionIndex++)
                    {
                        AIDesignSelectionRequirement selection = worksheet.Selections[selectionIndex];
                        string selectionPath = worksheetPath + "/selections/" + selectionIndex.ToString();
                        if (selection == null) { issues.Add(CreateDesignCoreValidationIssue("selection_requirement_null", selectionPath, "Selection requirement не может быть null.", null, null, null)); continue; }
                        // The worksheet's dictionary_design_id is passed, not the workbook's, so a
                        // worksheet's selections relate to its own binding.
                        RegisterDesignSelectionRequirement(selection.SelectionDesignId, selection.SemanticRequirement, selection.DictionaryDesignId, worksheet.DictionaryDesignId, selectionPath, dictionaryDesignIds, attributeNamesByDictionary, selectionIdOwners, selectionRequirementOwners, worksheetSelectionIds, issues);
                    }
                }
            }

            for (int areaIndex = 0; areaIndex < (project.Areas ?? new System.Collections.Generic.List<AIDesignAreaProject>()).Count; areaIndex++)
            {
                AIDesignAreaProject area = project.Areas[areaIndex];
                if (area == null) continue;
                string areaPath = "/core_project/areas/" + areaIndex.ToString();
                // Filled by the area dictionary loop below and then read by formula selections.
                // The dictionary loop must therefore run before the formula loop for the
                // membership check to work.
                HashSet<string> areaDictionaryDesignIds = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                // Trimmed measure design ids of this area only. Formula targets are checked
                // against this set, so a measure from another area does not count.
                HashSet<string> areaMeasureDesignIds = new System.Collections.Generic.HashSet<string>((area.Measures ?? new System.Collections.Generic.List<AIDesignAreaMeasureProject>()).Where(delegate(AIDesignAreaMeasureProject item) { return item != null && !string.IsNullOrWhiteSpace(item.DesignId); }).Select(delegate(AIDesignAreaMeasureProject item) { return item.DesignId.Trim(); }), System.StringComparer.OrdinalIgnoreCase);
                // An area with at least one measure must describe how the measures are displayed.
                // An area with no measures, or a null list, needs no display requirement.
                if ((area.Measures ?? new System.Collections.Generic.List<AIDesignAreaMeasureProject>()).Count > 0 && string.IsNullOrWhiteSpace(area.MeasuresDisplayRequirement))
                {
                    issues.Add(CreateDesignCoreValidationIssue(
                        "measures_display_requirement_required",
                        areaPath + "/measures_display_requirement",
                        "Если Area содержит Measures, Core Project обязан задать непустой measures_display_requirement для встроенного MEASURES/Variables slice. MEASURES не является Area.DictionaryStructure.",
                        null, null, null));
                }
                // Fetched once per area and compared below against each referenced dictionary's
                // ObjectId.
                string measuresDictionaryCode = GetMeasuresDictionaryCodeForProjection();
                for (int dictionaryIndex = 0; dictionaryIndex < (area.Dictionaries ?? new System.Collections.Generic.List<AIDesignAreaDictionaryProject>()).Count; dictionaryIndex++)
                {
                    AIDesignAreaDictionaryProject areaDictionary = area.Dictionaries[dictionaryIndex];
                    if (areaDictionary == null) continue;
                    string dictionaryPath = areaPath + "/dictionaries/" + dictionaryIndex.ToString();
                    // Trimmed once and reused: for the membership set, for the lookup, and as the
                    // container dictionary id given to selection registration.
                    string areaDictionaryDesignId = (areaDictionary.DictionaryDesignId ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(areaDictionaryDesignId))
                    {
                        issues.Add(CreateDesignCoreValidationIssue("area_dictionary_ref_required", dictionaryPath + "/dictionary_design_id", "Каждый Area.DictionaryStructure должен ссылаться на Dictionary entity.", null, null, null));
                    }
                    else
                    {
                        // Added even when the id is unknown. Formula selections naming it are then
                        // not flagged again as "not in area"; the unknown reference is reported
                        // here instead.
                        areaDictionaryDesignIds.Add(areaDictionaryDesignId);
                        if (!dictionaryDesignIds.Contains(areaDictionaryDesignId))
                        {
                            issues.Add(CreateDesignCoreValidationIssue("area_dictionary_ref_unknown", dictionaryPath + "/dictionary_design_id", "Area.DictionaryStructure ссылается на неизвестный Dictionary design_id.", "design_id из core_project.dictionaries", areaDictionaryDesignId, null));
                        }
                        else
                        {
                            // The indexer cannot miss, because dictionaryDesignIds holds exactly
                            // the keys of this lookup with the same comparer, and the id is
                            // already trimmed.
                            AIDesignDictionaryProject referencedDictionary = dictionariesByDesignId[areaDictionaryDesignId];
                            // A dictionary is treated as the built-in measures dimension if its
                            // ObjectId matches the measures code or its FormulaIdent is
                            // "MEASURES". The blank guard stops an empty measures code from
                            // matching dictionaries whose ObjectId is also empty.
                            bool isMeasuresStructure = referencedDictionary != null && (
                                (!string.IsNullOrWhiteSpace(measuresDictionaryCode) && string.Equals(referencedDictionary.ObjectId, measuresDictionaryCode, StringComparison.OrdinalIgnoreCase)) ||
                                string.Equals(referencedDictionary.FormulaIdent, "MEASURES", StringComparison.OrdinalIgnoreCase));
                            if (isMeasuresStructure)
                            {
                                issues.Add(CreateDesignCoreValidationIssue(
                                    "measures_dictionary_structure_forbidden",
                                    dictionaryPath + "/dictionary_design_id",
                                    "MEASURES/Variables встроен в Area по умолчанию и НИКОГДА не указывается как Area.DictionaryStructure. Для заголовков переменных используй measures_display_requirement -> Area.Dictionary.DisplayFields.",
                                    "встроенный MEASURES slice без Area.DictionaryStructure",
                                    areaDictionaryDesignId, null));
                            }
                        }
                    }
                    // Selection ids local to this area dictionary. Selections are registered even
                    // when the dictionary reference was blank or unknown, with the trimmed id,
                    // possibly empty, as context.
                    HashSet<string> localSelectionIds = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    for (int selectionIndex = 0; selectionIndex < (areaDictionary.Selections ?? new System.Collections.Generic.List<AIDesignSelectionRequirement>()).Count; selectionIndex++)
                    {
                        AIDesignSelectionRequirement selection = areaDictionary.Selections[selectionIndex];
                        string selectionPath = dictionaryPath + "/selections/" + selectionIndex.ToString();
                        if (selection == null) { issues.Add(CreateDesignCoreValidationIssue("selection_requirement_null", selectionPath, "Selection requirement не может быть null.", null, null, null)); continue; }
                        RegisterDesignSelectionRequirement(selection.SelectionDesignId, selection.SemanticRequirement, selection.DictionaryDesignId, areaDictionaryDesignId, selectionPath, dictionaryDesignIds, attributeNamesByDictionary, selectionIdOwners, selectionRequirementOwners, localSelectionIds, issues);
                    }
                }
                for (int measureIndex = 0; measureIndex < (area.Measures ?? new System.Collections.Generic.List<AIDesignAreaMeasureProject>()).Count; measureIndex++)
                {
                    AIDesignAreaMeasureProject measure = area.Measures[measureIndex];
                    if (measure == null) continue;
                    string measurePath = areaPath + "/measures/" + measureIndex.ToString();
                    // Each non-null measure must state an aggregation requirement. Null entries
                    // are skipped without an issue here.
                    if (string.IsNullOrWhiteSpace(measure.AggregationRequirement))
                        issues.Add(CreateDesignCoreValidationIssue("measure_aggregation_requirement_required", measurePath + "/aggregation_requirement", "Каждый Area.Measures должен явно задавать aggregation_requirement.", null, null, null));
                }
                for (int formulaIndex = 0; formulaIndex < (area.Formulas ?? new System.Collections.Generic.List<AIDesignAreaFormulaProject>()).Count; formulaIndex++)
                {
                    AIDesignAreaFormulaProject formula = area.Formulas[formulaIndex];
                    if (formula == null) continue;
                    string formulaPath = areaPath + "/formulas/" + formulaIndex.ToString();
                    // A blank target and a target that is not among this area's measures give the
                    // same issue. The actual value is the raw, untrimmed TargetMeasureDesignId.
                    if (string.IsNullOrWhiteSpace(formula.TargetMeasureDesignId) || !areaMeasureDesignIds.Contains(formula.TargetMeasureDesignId.Trim()))
                    {
                        issues.Add(CreateDesignCoreValidationIssue("formula_target_measure_unknown", formulaPath + "/target_measure_design_id", "Area.Formulas.target_measure_design_id должен ссылаться на Measure той же Area.", "design_id из этой Area.measures", formula.TargetMeasureDesignId, null));
                    }
                    // Operands are resolved against all typed project nodes, not just this area's
                    // measures, so an operand may point at a node anywhere in the project. A blank
                    // operand is reported with an empty actual value.
                    for (int operandIndex = 0; operandIndex < (formula.OperandDesignIds ?? new System.Collections.Generic.List<string>()).Count; operandIndex++)
                    {
                        string operandDesignId = (formula.OperandDesignIds[operandIndex] ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(operandDesignId) || !knownProjectDesignIds.Contains(operandDesignId)) issues.Add(CreateDesignCoreValidationIssue("formula_operand_unknown", formulaPath + "/operand_design_ids/" + operandIndex.ToString(), "operand_design_id должен ссылаться на существующий project node Core Project.", "existing design_id", operandDesignId, null));
                    }
                    HashSet<string> localSelectionIds = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    for (int selectionIndex = 0; selectionIndex < (formula.Selections ?? new System.Collections.Generic.List<AIDesignFormulaSelectionRequirement>()).Count; selectionIndex++)
                    {
                        AIDesignFormulaSelectionRequirement selection = formula.Selections[selectionIndex];
                        string selectionPath = formulaPath + "/selections/" + selectionIndex.ToString();
                        if (selection == null) { issues.Add(CreateDesignCoreValidationIssue("selection_requirement_null", selectionPath, "Formula selection requirement не может быть null.", null, null, null)); continue; }
                        string formulaDictionaryDesignId = (selection.DictionaryDesignId ?? string.Empty).Trim();
                        // A blank formula selection dictionary is not checked here. A non-blank
                        // one must already be one of the dictionaries this area references.
                        if (!string.IsNullOrWhiteSpace(formulaDictionaryDesignId) && !areaDictionaryDesignIds.Contains(formulaDictionaryDesignId))
                        {
                            issues.Add(CreateDesignCoreValidationIssue("formula_selection_dictionary_not_in_area", selectionPath + "/dictionary_design_id", "Area.Formulas selection должен ссылаться на Dictionary, уже присутствующий в этой Area.", "dictionary_design_id из этой Area.dictionaries", formulaDictionaryDesignId, null));
                        }
                        // Formula selections pass null as the container dictionary and hand over
                        // the selection's raw DictionaryDesignId. This differs from workbook,
                        // worksheet and area-dictionary selections, which pass their container's
                        // id.
                        RegisterDesignSelectionRequirement(selection.SelectionDesignId, selection.SemanticRequirement, selection.DictionaryDesignId, null, selectionPath, dictionaryDesignIds, attributeNamesByDictionary, selectionIdOwners, selectionRequirementOwners, localSelectionIds, issues);
                    }
                }
            }

            // Collects requirement ids from every requirement list in the project, through one
            // shared table. Uniqueness is therefore checked across dictionaries, areas and
            // project-level lists together.
            Dictionary<string, string> requirementOwners = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            for (int structureIndex = 0; structureIndex < (project.Dictionaries ?? new System.Collections.Generic.List<AIDesignDictionaryProject>()).Count; structureIndex++)
            {
                AIDesignDictionaryProject structure = project.Dictionaries[structureIndex];
                if (structure == null) continue;
                // Each dictionary contributes three requirement lists, each under its own JSON
                // path, so any issue points at the exact list.
                RegisterDesignRequirementIds(structure.AttributeRequirements, "/core_project/dictionaries/" + structureIndex.ToString() + "/attribute_requirements", requirementOwners, issues);
                RegisterDesignRequirementIds(structure.HierarchyRequirements, "/core_project/dictionaries/" + structureIndex.ToString() + "/hierarchy_requirements", requirementOwners, issues);
                RegisterDesignRequirementIds(structure.ValueRequirements, "/core_project/dictionaries/" + structureIndex.ToString() + "/value_requirements", requirementOwners, issues);
            }
            for (int areaIndex = 0; areaIndex < (project.Areas ?? new System.Collections.Generic.List<AIDesignAreaProject>()).Count; areaIndex++)
            {
                AIDesignAreaProject area = project.Areas[areaIndex];
                if (area == null) continue;
                // Area formatting requirements and per-dictionary filter requirements go into the
                // same shared table as the dictionary requirements above.
                RegisterDesignRequirementIds(area.FormattingRequirements, "/core_project/areas/" + areaIndex.ToString() + "/formatting_requirements", requirementOwners, issues);
                for (int dictionaryIndex = 0; dictionaryIndex < (area.Dictionaries ?? new System.Collections.Generic.List<AIDesignAreaDictionaryProject>()).Count; dictionaryIndex++)
                {
                    AIDesignAreaDictionaryProject structure = area.Dictionaries[dictionaryIndex];
                    if (structure == null) continue;
                    RegisterDesignRequirementIds(structure.FilterRequirements, "/core_project/areas/" + areaIndex.ToString() + "/dictionaries/" + dictionaryIndex.ToString() + "/filter_requirements", requirementOwners, issues);
                }
            }
            // Project-level requirement lists are registered last. Their paths sit directly under
            // /core_project.
            RegisterDesignRequirementIds(project.TableDataRequirements, "/core_project/table_data_requirements", requirementOwners, issues);
            RegisterDesignRequirementIds(project.JobsExchangeRequirements, "/core_project/jobs_exchange_requirements", requirementOwners, issues);
            RegisterDesignRequirementIds(project.ReportsRequirements, "/core_project/reports_requirements", requirementOwners, issues);

            // Runs only after every selection and requirement has been registered, since it
            // compares the complete tables. Each key of selectionRequirementOwners is checked
            // against typed-node design ids and against requirement ids, and the stored value is
            // used as the issue pointer.
            foreach (KeyValuePair<string, string> item in selectionRequirementOwners)
            {
                if (knownProjectDesignIds.Contains(item.Key)) issues.Add(CreateDesignCoreValidationIssue("selection_id_collides_with_design_id", item.Value, "selection_design_id '" + item.Key + "' конфликтует с design_id typed project node.", "отдельный project-local selection identity", item.Key, null));
                if (requirementOwners.ContainsKey(item.Key)) issues.Add(CreateDesignCoreValidationIssue("selection_id_collides_with_requirement_id", item.Value, "selection_design_id '" + item.Key + "' конфликтует с requirement_design_id.", "отдельный project-local selection identity", item.Key, null));
            }
            // Requirement ids are also kept apart from typed-node design ids.
            // Selection-versus-requirement clashes were already reported from the selection side,
            // so they are not checked again here.
            foreach (KeyValuePair<string, string> item in requirementOwners)
            {
                if (knownProjectDesignIds.Contains(item.Key)) issues.Add(CreateDesignCoreValidationIssue("requirement_id_collides_with_design_id", item.Value, "requirement_design_id '" + item.Key + "' конфликтует с design_id typed project node.", "отдельный project-local requirement identity", item.Key, null));
            }

            for (int dictionaryIndex = 0; dictionaryIndex < (project.Dictionaries ?? new System.Collections.Generic.List<AIDesignDictionaryProject>()).Count; dictionaryIndex++)
            {
                AIDesignDictionaryProject dictionary = project.Dictionaries[dictionaryIndex];
                // Dictionaries without a design_id are skipped, so a SystemDictionary lacking one
                // escapes this rule.
                if (dictionary == null || string.IsNullOrWhiteSpace(dictionary.DesignId)) continue;
                // Only the value list matters for system dictionaries. A non-empty list is
                // reported, with its JSON serialization as the actual value, so the issue shows
                // exactly what was supplied.
                if (string.Equals(dictionary.TargetKind, "SystemDictionary", StringComparison.OrdinalIgnoreCase) &&
                    (dictionary.ValueRequirements ?? new System.Collections.Generic.List<AIDesignSemanticRequirement>()).Count > 0)
                {
                    issues.Add(CreateDesignCoreValidationIssue(
                        "system_dictionary_value_requirements_forbidden",
                        "/core_project/dictionaries/" + dictionaryIndex.ToString() + "/value_requirements",
                        "SystemDictionary values не добавляются и не изменяются в DESIGN; для системного справочника value_requirements должен быть []. Существующие values используются только как factual context.",
                        "[]",
                        Newtonsoft.Json.JsonConvert.SerializeObject(dictionary.ValueRequirements),
                        null));
                }
            }

            // Third node pass. It needs nothing from the tables above, but it reads the catalog
            // once for each node.
            foreach (AIModelOperationTools.AIDesignCoreNodeLocation location in nodes.Where(delegate(AIModelOperationTools.AIDesignCoreNodeLocation item) { return item != null && item.Node != null; }))
            {
                AIDesignProjectNode node = location.Node;
                // Trimmed here, unlike the first pass, so " edit " still requires a physical id
                // even though the action check above flagged it.
                string action = (node.Action ?? string.Empty).Trim();
                // Only reuse, edit and delete point at an existing object. Create and move do not
                // require an object_id in this pass.
                bool requiresPhysicalIdentity = string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase) ||
                                                string.Equals(action, "edit", StringComparison.OrdinalIgnoreCase) ||
                                                string.Equals(action, "delete", StringComparison.OrdinalIgnoreCase);
                AIExecutionTargetDefinition definition = AIExecutionTargetCatalog.GetForDesignProject(node.TargetKind);
                // A catalog entry with a GnType value marks a native model object, which needs a
                // physical id. Unknown kinds return no definition and are exempt here.
                bool nativeObject = definition != null && definition.GnType.HasValue;
                // Area.Measures is not a native object by this test, but it is still held to the
                // same physical-id rule.
                bool measuresFolder = string.Equals(node.TargetKind, "Area.Measures", StringComparison.OrdinalIgnoreCase);
                if (requiresPhysicalIdentity && (nativeObject || measuresFolder) && string.IsNullOrWhiteSpace(node.ObjectId))
                {
                    issues.Add(CreateDesignCoreValidationIssue("existing_design_object_id_required", location.Path + "/object_id", "action=" + action + " для существующего " + node.TargetKind + " требует authoritative physical object_id из CURRENT_MODEL.", "existing physical object_id", node.ObjectId, null));
                }
            }

            // Removes exact repeats, such as the same selection problem reached through shared
            // tables. The key is pointer, code and message, with nulls treated as empty and case
            // ignored. GroupBy keeps groups in first-seen order and each group keeps its first
            // issue, so the original order survives.
            return issues.GroupBy(delegate(AIValidationIssue issue) { return (issue.JsonPointer ?? string.Empty) + "|" + (issue.Code ?? string.Empty) + "|" + (issue.Message ?? string.Empty); }, System.StringComparer.OrdinalIgnoreCase).Select(delegate(IGrouping<string, AIValidationIssue> group) { return group.First(); }).ToList();
        }
    }
}
