/*
 * Maps task plans and object types onto stage vocabulary: completion criteria come from a plan's
 * required stages, and semantic keys come from object type names. GetTaskCompletionCriteria
 * normalizes the plan through NormalizeScopePlan before reading it. GetSemanticObjectTypeKey tries
 * the canonical type from AIScopeObjectTypeCatalog first, then falls back to snake-case keys and
 * English or Russian substring markers. Normalize and ContainsAnyNormalized share one folding of
 * case, 'ё' and whitespace, so matching ignores those differences. Small helpers build stage
 * definitions and number them, and two plain types carry stage progress events and stage
 * positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElveBex.AI
{
public static partial class AIHighLevelTaskStageCatalog
{
    /// <summary>
    /// Design section ids, kept in a fixed order.
    /// </summary>
    private static readonly string[] OrderedDesignSectionIds = new[]
    {
        "general_parameters",
        "dictionaries",
        "saved_selections",
        "model_structure",
        "area_layout",
        "area_formulas",
        "data_population",
        "jobs",
        "reports"
    };

    /// <summary>
    /// Optional stage ids in a fixed order, with execution stages listed before the plain stage
    /// ids.
    /// </summary>
    private static readonly string[] OrderedOptionalStageIds = new[]
    {
        "execution_dictionaries",
        "execution_globals_selections",
        "execution_model_structure",
        "execution_area_layout",
        "execution_calculations",
        "execution_formatting",
        "execution_jobs",
        "execution_reports",
        "general_parameters",
        "time_periods",
        "dictionaries",
        "workbooks_and_sheets",
        "area_structure",
        "area_formulas",
        "data_population",
        "area_formatting",
        "jobs",
        "reports"
    };

    /// <summary>
    /// Object types grouped as the core of a design structure: dictionaries, workbooks, worksheets,
    /// areas, measures and the version parameter structure.
    /// </summary>
    private static readonly string[] DesignStructureCoreObjectTypes =
    {
        "SystemDictionary",
        "UserDictionary",
        "UserDictionaryAlias",
        "Workbook",
        "WorkbookWithDic",
        "Worksheet",
        "WorksheetWithDic",
        "Area",
        "AreaMeasure",
        "VersionParameterStructure"
    };

    /// <summary>
    /// A "design_only" plan gets a fixed list of five criteria. Any other plan gets five base
    /// criteria plus one per matching required stage, matched case-insensitively and added in the
    /// order checked below. For example, RequiredStages {"Dictionaries", "jobs"} adds
    /// "dictionaries_ready" and then "jobs_ready" to the base five.
    /// </summary>
    public static List<string> GetTaskCompletionCriteria(AIHighLevelTaskExecutionPlan plan)
    {
        // The parameter is replaced by its normalized form, so SolutionKind and RequiredStages
        // below are read from that normalized plan.
        plan = NormalizeScopePlan(plan, null);
        if (string.Equals(plan.SolutionKind, "design_only", StringComparison.OrdinalIgnoreCase))
            return new List<string>
            {
                "existing_objects_analyzed",
                "architecture_matches_actual_model",
                "design_validated",
                "no_unplanned_architecture_changes",
                "result_matches_user_request"
            };

        var criteria = new List<string>
        {
            "existing_objects_analyzed",
            "architecture_matches_actual_model",
            "no_unplanned_architecture_changes",
            "objects_reloaded_and_verified",
            "result_matches_user_request"
        };
        // Appends a criterion only if it is not already present under a case-insensitive
        // comparison, so the list never holds duplicates.
        Action<string> add = value =>
        {
            if (!criteria.Contains(value, StringComparer.OrdinalIgnoreCase))
                criteria.Add(value);
        };
        if (plan.RequiredStages.Contains("general_parameters", StringComparer.OrdinalIgnoreCase)) add("general_parameters_ready");
        if (plan.RequiredStages.Contains("time_periods", StringComparer.OrdinalIgnoreCase)) add("time_periods_ready");
        if (plan.RequiredStages.Contains("dictionaries", StringComparer.OrdinalIgnoreCase)) add("dictionaries_ready");
        if (plan.RequiredStages.Contains("workbooks_and_sheets", StringComparer.OrdinalIgnoreCase)) add("workbooks_and_sheets_ready");
        // Stage ids and criterion names differ here: "area_structure" yields
        // "areas_and_measures_ready", and "area_formulas" below yields "formulas_ready".
        if (plan.RequiredStages.Contains("area_structure", StringComparer.OrdinalIgnoreCase)) add("areas_and_measures_ready");
        if (plan.RequiredStages.Contains("area_formulas", StringComparer.OrdinalIgnoreCase)) add("formulas_ready");
        if (plan.RequiredStages.Contains("data_population", StringComparer.OrdinalIgnoreCase)) add("data_population_ready");
        if (plan.RequiredStages.Contains("area_formatting", StringComparer.OrdinalIgnoreCase)) add("formatting_ready");
        if (plan.RequiredStages.Contains("jobs", StringComparer.OrdinalIgnoreCase)) add("jobs_ready");
        if (plan.RequiredStages.Contains("reports", StringComparer.OrdinalIgnoreCase)) add("reports_ready");
        return criteria;
    }

    /// <summary>
    /// Adds stageId only when the component key exists and maps to true. A missing or false
    /// component leaves the set unchanged, and the HashSet ignores a repeated stageId.
    /// </summary>
    private static void AddStageByComponent(
        HashSet<string> required,
        AIHighLevelTaskExecutionPlan plan,
        string component,
        string stageId)
    {
        if (plan.RequiredComponents.TryGetValue(component, out bool included) && included)
            required.Add(stageId);
    }

    /// <summary>
    /// Returns one of fifteen semantic keys, or null. The first matching branch wins, so the order
    /// of the checks decides ambiguous names.
    /// </summary>
    public static string GetSemanticObjectTypeKey(string objectType)
    {
        var canonical = AIScopeObjectTypeCatalog.NormalizeKnownType(objectType);
        if (!string.IsNullOrWhiteSpace(canonical))
        {
            if (new[] { "DevelopmentVersionParameterValues", "VersionParameterStructure" }.Contains(canonical, StringComparer.OrdinalIgnoreCase))
                return "general_parameters";
            if (new[] { "SystemDictionary", "UserDictionary", "UserDictionaryAlias" }.Contains(canonical, StringComparer.OrdinalIgnoreCase))
                return "dictionary";
            if (string.Equals(canonical, "DicAttribute", StringComparison.OrdinalIgnoreCase))
                return "dictionary_attribute";
            if (new[] { "SystemHierarchy", "UserHierarchy" }.Contains(canonical, StringComparer.OrdinalIgnoreCase))
                return "dictionary_hierarchy";
            if (string.Equals(canonical, "DictionaryValue", StringComparison.OrdinalIgnoreCase))
                return "dictionary_values";
            if (string.Equals(canonical, "SavedSelection", StringComparison.OrdinalIgnoreCase))
                return "saved_selection";
            if (new[] { "Workbook", "WorkbookWithDic", "WorkbookWithDicSelection" }.Contains(canonical, StringComparer.OrdinalIgnoreCase))
                return "workbook";
            if (new[] { "Worksheet", "WorksheetWithDic", "WorksheetWithDicSelection" }.Contains(canonical, StringComparer.OrdinalIgnoreCase))
                return "worksheet";
            if (string.Equals(canonical, "AreaMeasure", StringComparison.OrdinalIgnoreCase))
                return "measure";
            if (new[] { "AreaMeasureFormula", "AreaMeasureFormulaSelection", "AreaMeasureFormulaHierarchyCalculation" }.Contains(canonical, StringComparer.OrdinalIgnoreCase))
                return "formula";
            if (new[] { "AreaFormatting", "AreaDictionaryFormat", "AreaMeasureDataFormat", "AreaAxisFormatRule" }.Contains(canonical, StringComparer.OrdinalIgnoreCase))
                return "formatting";
            if (new[]
            {
                "Area", "TableData", "AreaDictionary", "AreaSelection", "AreaDisplayedFields",
                "AreaMeasureHeader", "AreaVerticalAxisFilter", "AreaHorizontalAxisFilter"
            }.Contains(canonical, StringComparer.OrdinalIgnoreCase))
                return "area";
            if (new[]
            {
                "Task", "ActionGroup", "Copy", "CopyProfile", "ActionGroupSelection",
                "DBImport", "DBExport", "WebImport", "WebExport", "FileImport", "FileExport",
                "ExcelImport", "PythonProgramm", "DBImportMapping", "DBExportMapping",
                "WebImportMapping", "WebExportMapping", "FileImportMapping", "FileExportMapping",
                "ExcelImportMapping", "PythonProgrammMapping"
            }.Contains(canonical, StringComparer.OrdinalIgnoreCase))
                return "job";
            if (string.Equals(canonical, "Report", StringComparison.OrdinalIgnoreCase))
                return "report";
        }

        // Reached when the catalog gives no canonical type, or gives one outside the lists above.
        var normalized = Normalize(objectType);
        // Turns hyphens and spaces into underscores, so "Saved Selection" becomes
        // "saved_selection" and matches a raw key directly.
        var snake = normalized.Replace('-', '_').Replace(' ', '_');
        var rawKeys = new[]
        {
            "general_parameters", "dictionary", "dictionary_attribute", "dictionary_hierarchy",
            "dictionary_values", "saved_selection", "workbook", "worksheet", "area", "measure",
            "formula", "data_population", "formatting", "job", "report"
        };
        if (rawKeys.Contains(snake, StringComparer.OrdinalIgnoreCase))
            return snake;
        // Specific markers are checked before broad ones. "dictionary value", "attribute" and
        // "hierarchy" come before "dictionary", so "dictionary attribute" yields
        // "dictionary_attribute" and not "dictionary".
        if (ContainsAnyNormalized(normalized, "general parameter", "общий параметр"))
            return "general_parameters";
        if (ContainsAnyNormalized(normalized, "dictionary value", "значение справочника", "элемент справочника"))
            return "dictionary_values";
        // The regex also catches inflected forms, where any word starting with the stem is
        // followed by the second word.
        if (ContainsAnyNormalized(normalized, "saved selection", "сохраненн отбор", "сохранен отбор")
            || Regex.IsMatch(normalized, @"сохранен\w* отбор"))
            return "saved_selection";
        if (ContainsAnyNormalized(normalized, "attribute", "атрибут"))
            return "dictionary_attribute";
        if (ContainsAnyNormalized(normalized, "hierarchy", "иерарх"))
            return "dictionary_hierarchy";
        if (ContainsAnyNormalized(normalized, "dictionary", "справоч", "классификатор"))
            return "dictionary";
        if (ContainsAnyNormalized(normalized, "workbook", "книг"))
            return "workbook";
        if (ContainsAnyNormalized(normalized, "worksheet", "лист"))
            return "worksheet";
        // Because "area" is tested before "measure" and "formula", "area measure formula" resolves
        // to "area".
        if (ContainsAnyNormalized(normalized, "area", "област"))
            return "area";
        if (ContainsAnyNormalized(normalized, "measure", "показател", "переменн"))
            return "measure";
        if (ContainsAnyNormalized(normalized, "formula", "формул"))
            return "formula";
        if (ContainsAnyNormalized(normalized, "format", "формат"))
            return "formatting";
        if (ContainsAnyNormalized(normalized, "job", "task", "задани", "группа действ"))
            return "job";
        if (ContainsAnyNormalized(normalized, "report", "отчет", "отчёт"))
            return "report";
        // Data and load markers are tested last, so "dictionary data" yields "dictionary" and not
        // "data_population".
        if (ContainsAnyNormalized(normalized, "data", "данн", "load", "загруз"))
            return "data_population";
        // Null, empty and whitespace input all end here. Normalize turns them into an empty
        // string, which matches no raw key and contains no marker.
        return null;
    }

    /// <summary>
    /// Changes the stages in place and returns the same list, with 1-based positions. Three stages
    /// get 1/3, 2/3 and 3/3, and an empty list is returned untouched.
    /// </summary>
    private static List<AIHighLevelTaskStageDefinition> NumberStages(List<AIHighLevelTaskStageDefinition> stages)
    {
        for (int index = 0; index < stages.Count; index++)
        {
            stages[index].StageIndex = index + 1;
            stages[index].StageCount = stages.Count;
        }
        return stages;
    }

    private static AIHighLevelTaskStageDefinition Stage(
        string id,
        string name,
        string intent,
        bool allowNoMutation,
        params string[] criteria)
    {
        // A null criteria array becomes an empty list. Otherwise the list is a new list filled
        // from the array's elements.
        return new AIHighLevelTaskStageDefinition
        {
            StageId = id,
            StageName = name,
            ContractIntent = intent,
            AllowNoMutation = allowNoMutation,
            RequiredCompletionCriteria = new List<string>(criteria ?? new string[0]),
        };
    }

    /// <summary>
    /// The value and every marker pass through Normalize, so case, 'ё' versus 'е' and spacing do
    /// not affect the match. A null marker array gives false.
    /// </summary>
    private static bool ContainsAnyNormalized(string value, params string[] markers)
    {
        var normalized = Normalize(value);
        return (markers ?? new string[0]).Any(marker =>
            normalized.IndexOf(Normalize(marker), StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static string Normalize(string value)
    {
        // Lowercasing runs before the 'ё' replacement, so an uppercase 'Ё' is lowered first and
        // then folded to 'е' as well.
        var text = (value ?? string.Empty).ToLowerInvariant().Replace('ё', 'е');
        // Collapses every whitespace run into one space and trims the ends, so "  Saved\tSelection
        // " becomes "saved selection".
        return Regex.Replace(text, @"\s+", " ").Trim();
    }
}

/// <summary>
/// One progress event for a stage: when it happened, which stage, its position out of the total,
/// the event type and a message.
/// </summary>
public sealed class AIHighLevelTaskProgressRecord
{
    public DateTime OccurredAtUtc { get; set; }
    public string StageId { get; set; }
    public string StageName { get; set; }
    public int StageIndex { get; set; }
    public int StageCount { get; set; }
    public AIHighLevelTaskProgressEventType EventType { get; set; }
    public string Message { get; set; }
}

/// <summary>
/// A stage's identity and position without any event data.
/// </summary>
public sealed class AIHighLevelTaskStageSnapshot
{
    public string StageId { get; set; }
    public string StageName { get; set; }
    public int StageIndex { get; set; }
    public int StageCount { get; set; }
}
}
