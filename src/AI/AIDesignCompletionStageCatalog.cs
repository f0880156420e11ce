/*
 * Lists the eight design completion stage ids in a fixed order and works out which of them a
 * design project needs. DeriveRequiredStages scans the project's dictionaries, workbooks,
 * worksheets and areas, plus its project-level requirement lists, and gathers matching stage ids
 * in a case-insensitive set. It then filters the fixed array through that set, so the result keeps
 * catalog order whatever order the stages were found in. GetAll and Contains read the same array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{
    public static class AIDesignCompletionStageCatalog
    {
        public const string DictionaryCompletion = "dictionary_completion";
        public const string SelectionMaterialization = "selection_materialization";
        public const string AreaLayoutCompletion = "area_layout_completion";
        public const string FormulaCompletion = "formula_completion";
        public const string FormattingCompletion = "formatting_completion";
        public const string TableDataCompletion = "table_data_completion";
        public const string JobsExchangeCompletion = "jobs_exchange_completion";
        public const string ReportsCompletion = "reports_completion";

        /// <summary>
        /// Catalog order, which GetAll returns and DeriveRequiredStages keeps in its result.
        /// </summary>
        private static readonly string[] Stages = new[]
        {
            DictionaryCompletion,
            SelectionMaterialization,
            AreaLayoutCompletion,
            FormulaCompletion,
            FormattingCompletion,
            TableDataCompletion,
            JobsExchangeCompletion,
            ReportsCompletion
        };

        public static IReadOnlyList<string> GetAll()
        {
            // ToList builds a new list on each call, so callers cannot change the shared array
            // through the result.
            return Stages.ToList();
        }

        public static bool Contains(string stageId)
        {
            // A null, empty or whitespace id gives false; otherwise the id is trimmed and compared
            // ignoring case, so " Reports_Completion " matches ReportsCompletion.
            return !string.IsNullOrWhiteSpace(stageId)
                && Stages.Contains(stageId.Trim(), StringComparer.OrdinalIgnoreCase);
        }

        public static IReadOnlyList<string> DeriveRequiredStages(AIDesignCoreProject project)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With no project the set stays empty, so this returns an empty list rather than null.
            if (project == null)
                return Stages.Where(result.Contains).ToList();

            // Missing top-level collections count as empty; null entries inside them are skipped
            // one by one in each check below.
            var dictionaries = project.Dictionaries ?? new List<AIDesignDictionaryProject>();
            var areas = project.Areas ?? new List<AIDesignAreaProject>();
            var workbooks = project.Workbooks ?? new List<AIDesignWorkbookProject>();

            // Dictionary completion is needed once any dictionary has at least one attribute,
            // hierarchy or value requirement.
            if (dictionaries.Any(dictionary => dictionary != null &&
                    ((dictionary.AttributeRequirements != null && dictionary.AttributeRequirements.Count > 0) ||
                     (dictionary.HierarchyRequirements != null && dictionary.HierarchyRequirements.Count > 0) ||
                     (dictionary.ValueRequirements != null && dictionary.ValueRequirements.Count > 0))))
                result.Add(DictionaryCompletion);

            // Selections are looked for in five places: dictionaries, workbooks, worksheets inside
            // workbooks, area dictionaries and area formulas; one non-empty list anywhere is
            // enough.
            bool hasSelections =
                dictionaries.Any(dictionary => dictionary != null && dictionary.Selections != null && dictionary.Selections.Count > 0) ||
                workbooks.Any(workbook => workbook != null && (
                    (workbook.Selections != null && workbook.Selections.Count > 0) ||
                    (workbook.Worksheets ?? new List<AIDesignWorksheetProject>()).Any(worksheet =>
                        worksheet != null && worksheet.Selections != null && worksheet.Selections.Count > 0))) ||
                areas.Any(area => area != null && (
                    (area.Dictionaries ?? new List<AIDesignAreaDictionaryProject>()).Any(dictionary =>
                        dictionary != null && dictionary.Selections != null && dictionary.Selections.Count > 0) ||
                    (area.Formulas ?? new List<AIDesignAreaFormulaProject>()).Any(formula =>
                        formula != null && formula.Selections != null && formula.Selections.Count > 0)));
            if (hasSelections)
                result.Add(SelectionMaterialization);

            // An area with one measure and no dictionaries still needs layout completion; only an
            // area with neither list filled does not.
            if (areas.Any(area => area != null &&
                ((area.Dictionaries ?? new List<AIDesignAreaDictionaryProject>()).Count > 0 ||
                 (area.Measures ?? new List<AIDesignAreaMeasureProject>()).Count > 0)))
                result.Add(AreaLayoutCompletion);

            // An area formula with selections adds both this stage and SelectionMaterialization.
            if (areas.Any(area => area != null && (area.Formulas ?? new List<AIDesignAreaFormulaProject>()).Count > 0))
                result.Add(FormulaCompletion);

            if (areas.Any(area => area != null && area.FormattingRequirements != null && area.FormattingRequirements.Count > 0))
                result.Add(FormattingCompletion);

            // The last three stages depend only on lists held on the project itself, not on its
            // areas or dictionaries.
            if (project.TableDataRequirements != null && project.TableDataRequirements.Count > 0)
                result.Add(TableDataCompletion);
            if (project.JobsExchangeRequirements != null && project.JobsExchangeRequirements.Count > 0)
                result.Add(JobsExchangeCompletion);
            if (project.ReportsRequirements != null && project.ReportsRequirements.Count > 0)
                result.Add(ReportsCompletion);

            // Filtering the ordered array through the set fixes the order: if formulas were found
            // before dictionaries, the result is still dictionary_completion, then
            // formula_completion.
            return Stages.Where(result.Contains).ToList();
        }
    }
}
