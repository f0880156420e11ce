/*
 * Brings a deserialized high-level execution plan into one canonical shape, editing it in place
 * and returning it. Null collections become empty, fields that the plan's schema version no longer
 * uses are cleared or back-filled, and subcontracts get default values. Other normalization and
 * population members of the class then run in a fixed order. After that, required_stages is
 * rebuilt from the architecture, the subcontract stage ids and the component flags, ordered by
 * OrderedOptionalStageIds, and excluded_stages is pruned against it. Visible adjustments go into
 * the caller's notices list through AddNormalizationNotice.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Каталог стадий плана высокого уровня.
    /// </summary>
    public static partial class AIHighLevelTaskStageCatalog
    {
        /// <summary>Нормализует план: заполняет пустые коллекции, канонизирует подрешения
        /// и пересчитывает обязательные и исключенные стадии.</summary>
        public static AIHighLevelTaskExecutionPlan NormalizeScopePlan(
            AIHighLevelTaskExecutionPlan plan,
            string originalPrompt,
            IList<string> normalizationNotices)
        {
            // A null plan is replaced by a fresh one, and a schema version of zero or below is
            // treated as version 1.
            plan = plan ?? new AIHighLevelTaskExecutionPlan();
            if (plan.SchemaVersion <= 0) plan.SchemaVersion = 1;
            plan.DesignBasis = plan.DesignBasis ?? new JObject();
            // Copying into a new OrdinalIgnoreCase dictionary makes component lookups
            // case-insensitive whatever comparer deserialization used. Source keys that differ
            // only in case make this constructor throw ArgumentException.
            plan.RequiredComponents = plan.RequiredComponents == null
                ? new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, bool>(plan.RequiredComponents, StringComparer.OrdinalIgnoreCase);
            // Everything below dereferences Architecture and its Areas, Workbooks, Dictionaries,
            // Jobs, Reports and GeneralParameters without null checks, so it relies on this call
            // returning them non-null.
            plan.Architecture = NormalizeArchitecture(plan.Architecture);
            NormalizeOrdinaryWorkbookWorksheetScopes(plan.Architecture, normalizationNotices);
            if (plan.SchemaVersion >= 3)
            {
                // Schema 3 collapses the v2 time object triplet to one workbook-level detailed time design.
                plan.Architecture.TimeDetailDesign = null;
                plan.Architecture.TimeHorizons = null;
                plan.Architecture.HierarchyAggregationRequirements = null;
                // Null areas are skipped, and every remaining area loses its four per-area v2
                // fields.
                foreach (var area in plan.Architecture.Areas.Where(item => item != null))
                {
                    area.HorizontalDimensions = null;
                    area.VerticalDimensions = null;
                    area.SelectionRequirements = null;
                    area.ColumnCardinalityAssessment = null;
                }
            }
            plan.Subcontracts = plan.Subcontracts ?? new List<AIHighLevelTaskSubcontract>();
            foreach (var subcontract in plan.Subcontracts.Where(item => item != null))
            {
                subcontract.AllowedOperationEntityTypes = subcontract.AllowedOperationEntityTypes
                    ?? new List<string>();
                // Отсутствующий operation_targets делается явным пустым списком,
                // чтобы промпты не могли подставить null в текст.
                if (subcontract.OperationTargets == null)
                {
                    subcontract.OperationTargets = new List<AIHighLevelTaskOperationTargetSpec>();
                    AddNormalizationNotice(normalizationNotices,
                        "subcontract " + (subcontract.SubcontractId ?? "<без id>") +
                        ": отсутствующий operation_targets канонизирован в пустой массив.");
                }
                // Отсутствующий depends_on в JSON означает отсутствие зависимости, а не ошибку.
                subcontract.DependsOn = subcontract.DependsOn ?? new List<string>();
                // user_defined_details остается расширяемым полем подмножества без фиксированной схемы.
                subcontract.UserDefinedDetails = subcontract.UserDefinedDetails
                    ?? new JObject();

                // Схемы до v4 могли исключить наборы выборки, поэтому разрешенный
                // целевой тип SavedSelection добавляется детерминированно.
                var stageId = subcontract.StageId ?? "";
                // Only schemas below 4 are affected. Example: a schema 3 subcontract with stage
                // "dictionaries" and allowed types ["UserDictionary"] gets "SavedSelection"
                // appended. If it already lists "saved_selection" in any casing, nothing is added.
                // Other stages are never touched.
                if (plan.SchemaVersion < 4 &&
                    (string.Equals(stageId, "dictionaries", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(stageId, "time_periods", StringComparison.OrdinalIgnoreCase)) &&
                    subcontract.AllowedOperationEntityTypes.Any(value =>
                        new[] { "UserDictionary", "SystemDictionary", "DicAttribute", "UserHierarchy",
                            "SystemHierarchy", "DictionaryValue", "SavedSelection", "dictionary",
                            "dictionary_attribute", "dictionary_hierarchy", "dictionary_values",
                            "saved_selection" }.Contains(value, StringComparer.OrdinalIgnoreCase)) &&
                    !subcontract.AllowedOperationEntityTypes.Contains("SavedSelection", StringComparer.OrdinalIgnoreCase) &&
                    !subcontract.AllowedOperationEntityTypes.Contains("saved_selection", StringComparer.OrdinalIgnoreCase))
                {
                    subcontract.AllowedOperationEntityTypes.Add("SavedSelection");
                }
                // The indexer yields null for an absent key, so only a missing axis_filter_policy
                // is derived. It comes from the legacy axis_filter_required flag: true gives
                // "required", and false or an absent flag gives "preserve".
                if (string.Equals(stageId, "area_structure", StringComparison.OrdinalIgnoreCase) &&
                    subcontract.UserDefinedDetails["axis_filter_policy"] == null)
                {
                    var required = subcontract.UserDefinedDetails.Value<bool?>("axis_filter_required");
                    subcontract.UserDefinedDetails["axis_filter_policy"] =
                        required.GetValueOrDefault() ? "required" : "preserve";
                }
                // For schema 0 or 1, a blank EntityRef is back-filled from EntityName, which may
                // itself be null.
                if (plan.SchemaVersion < 2 && string.IsNullOrWhiteSpace(subcontract.EntityRef))
                    subcontract.EntityRef = subcontract.EntityName;
            }
            plan.PlannedObjects = plan.PlannedObjects ?? new List<AIHighLevelTaskPlannedObject>();
            foreach (var item in plan.PlannedObjects.Where(value => value != null))
                item.RelatedObjectRefs = item.RelatedObjectRefs ?? new List<string>();
            // Legacy planned objects are rebuilt from the architecture only when a pre-v2 plan has
            // none. An existing list is kept as is.
            if (plan.SchemaVersion < 2 && plan.PlannedObjects.Count == 0)
                plan.PlannedObjects = BuildLegacyPlannedObjectsFromArchitecture(plan.Architecture);
            PopulateAreaMeasureSpecs(plan);
            PopulateCalculationRuntimeSpecs(plan);

            // These run after all collections are filled and before stage recomputation, so the
            // stage rules below read their results.
            NormalizeVersionParameterArchitectureRefs(plan, normalizationNotices);
            NormalizeAreaContextSlices(plan, normalizationNotices);
            NormalizeSubcontractDerivedMetadata(plan, normalizationNotices);
            NormalizeDerivedSubcontractDependencies(plan, normalizationNotices);
            plan.RequiredStages = plan.RequiredStages ?? new List<string>();
            // The legacy id area_formatting_preview is renamed before declaredRequired is taken,
            // so for schema 4 this rename alone does not trigger the recalculation notice.
            plan.RequiredStages = plan.RequiredStages
                .Select(id => string.Equals(id, "area_formatting_preview", StringComparison.OrdinalIgnoreCase)
                    ? "area_formatting" : id)
                .ToList();
            plan.ExcludedStages = plan.ExcludedStages ?? new List<AIHighLevelTaskExcludedStage>();
            plan.CompletionDefinition = plan.CompletionDefinition ?? new List<string>();
            plan.BlockingRequirements = plan.BlockingRequirements ?? new List<string>();

            // Blank ids are dropped and duplicates are collapsed case-insensitively, keeping the
            // first spelling.
            var declaredRequired = (plan.RequiredStages ?? new List<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // For schema 4 and above the set starts empty, so every required stage must come from
            // the rules below. Older schemas start from the declared list and can only gain
            // stages. Example: schema 3 declaring "reports" with no reports in the architecture
            // keeps "reports", while schema 4 drops it.
            var normalizedRequired = plan.SchemaVersion >= 4
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(declaredRequired, StringComparer.OrdinalIgnoreCase);
            // The architecture is serialized to JObject for IsTimePeriodsStageRequired. Because of
            // the else-if, when this branch is taken general_parameters depends only on the
            // TimeDesign flag, not on non-reuse general parameters. A subcontract can still add it
            // below.
            if (plan.SchemaVersion >= 3 &&
                IsTimePeriodsStageRequired(JObject.FromObject(plan.Architecture)))
            {
                normalizedRequired.Add("time_periods");
                if (plan.Architecture.TimeDesign.GeneralParametersRequired)
                    normalizedRequired.Add("general_parameters");
            }
            else if (plan.Architecture.GeneralParameters
                .Any(item => item != null && !string.Equals(item.Action, "reuse", StringComparison.OrdinalIgnoreCase)))
            {
                normalizedRequired.Add("general_parameters");
            }
            // This gathers the context dictionary refs of every workbook and of each of its
            // worksheets, with blanks removed.
            var contextDesignRefs = (plan.Architecture.Workbooks ?? new List<AIHighLevelTaskWorkbookArchitecture>())
                .Where(item => item != null)
                .SelectMany(workbook => new[] { workbook.ContextDictionaryRef }.Concat(
                    (workbook.Worksheets ?? new List<AIHighLevelTaskWorksheetArchitecture>())
                        .Where(sheet => sheet != null)
                        .Select(sheet => sheet.ContextDictionaryRef)))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToList();
            // True when any context ref names a non-time dictionary in the architecture, matched
            // by DesignRef case-insensitively.
            bool contextOnly = contextDesignRefs.Any(contextRef => plan.Architecture.Dictionaries
                .Any(dictionary => dictionary != null &&
                    string.Equals(dictionary.DesignRef, contextRef, StringComparison.OrdinalIgnoreCase) &&
                    !IsTimeDictionaryKind(dictionary.DictionaryKind)));
            // An area's explicit_dictionaries that is missing or not a JArray counts as empty. The
            // flag is true when any listed ref names a non-time dictionary.
            bool dictionaryValueReference = (plan.Architecture.Areas ?? new List<AIHighLevelTaskAreaArchitecture>())
                .Where(area => area != null && area.DataSlices != null)
                .SelectMany(area => ((area.DataSlices["explicit_dictionaries"] as JArray) ?? new JArray()).Values<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Any(dictionaryRef => plan.Architecture.Dictionaries
                    .Any(dictionary => dictionary != null &&
                        string.Equals(dictionary.DesignRef, dictionaryRef, StringComparison.OrdinalIgnoreCase) &&
                        !IsTimeDictionaryKind(dictionary.DictionaryKind)));
            // A reused dictionary still counts toward the dictionaries stage when a formula
            // selection requirement names it through dictionary_ref.
            var formulaSelectionDictionaryRefs = new HashSet<string>(
                ((plan.Architecture.CalculationDesign?["selection_requirements"] as JArray) ?? new JArray())
                .OfType<JObject>()
                .Select(item => item.Value<string>("dictionary_ref"))
                .Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);
            // Before schema 3, time dictionaries count too. From schema 3 they are left to the
            // time_periods rule. Example: a schema 3 plan with only a "create" time dictionary and
            // no context or slice reference does not add dictionaries. The non-short-circuit |
            // evaluates all three operands but gives the same result as ||.
            if (plan.Architecture.Dictionaries
                    .Any(item => item != null &&
                        (plan.SchemaVersion < 3 || !IsTimeDictionaryKind(item.DictionaryKind)) &&
                        (!string.Equals(item.Action, "reuse", StringComparison.OrdinalIgnoreCase) ||
                         formulaSelectionDictionaryRefs.Contains(item.DesignRef))) |
                contextOnly | dictionaryValueReference)
                normalizedRequired.Add("dictionaries");
            if (plan.Architecture.Workbooks.Any(item => item != null))
                normalizedRequired.Add("workbooks_and_sheets");
            if (plan.Architecture.Areas.Any(item => item != null))
                normalizedRequired.Add("area_structure");
            if (plan.Architecture.Jobs
                .Any(item => item != null && !string.Equals(item.Action, "reuse", StringComparison.OrdinalIgnoreCase)))
                normalizedRequired.Add("jobs");
            if (plan.Architecture.Reports
                .Any(item => item != null && !string.Equals(item.Action, "reuse", StringComparison.OrdinalIgnoreCase)))
                normalizedRequired.Add("reports");
            // Every subcontract stage id is added even if the architecture would not require it.
            // Ids missing from OrderedOptionalStageIds are dropped when the list is ordered below.
            foreach (var subcontract in plan.Subcontracts.Where(item => item != null))
            {
                if (!string.IsNullOrWhiteSpace(subcontract.StageId))
                    normalizedRequired.Add(subcontract.StageId);
            }
            // A non-empty formula_rules array requires area_formulas directly. Otherwise the
            // decision falls to AddStageByComponent with the formulas component.
            if (((plan.Architecture.CalculationDesign?["formula_rules"] as JArray) ?? new JArray()).Count > 0)
                normalizedRequired.Add("area_formulas");
            else AddStageByComponent(normalizedRequired, plan, "formulas", "area_formulas");
            AddStageByComponent(normalizedRequired, plan, "data_population", "data_population");
            AddStageByComponent(normalizedRequired, plan, "formatting", "area_formatting");
            // scope and final_validation never stay in required_stages, even when declared or
            // contributed by a subcontract.
            normalizedRequired.Remove("scope");
            normalizedRequired.Remove("final_validation");

            // Порядок required_stages канонизируется по каталогу стадий; для схемы 4
            // расхождение с объявленным списком фиксируется в normalization notice.
            plan.RequiredStages = OrderedOptionalStageIds.Where(normalizedRequired.Contains).ToList();
            // The comparison ignores order and case, so a mere reordering produces no notice.
            // Example: declared [reports] against a recomputed empty list gives the notice with
            // "[]".
            if (plan.SchemaVersion >= 4 &&
                !declaredRequired
                    .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                    .SequenceEqual(plan.RequiredStages.OrderBy(value => value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase))
            {
                AddNormalizationNotice(normalizationNotices,
                    "required_stages пересчитан runtime из утвержденной архитектуры: [" +
                    string.Join(", ", plan.RequiredStages.ToArray()) + "].");
            }
            // Excluded stages lose null entries and any stage that is now required. Repeated stage
            // ids collapse to their first entry.
            var requiredSet = new HashSet<string>(plan.RequiredStages, StringComparer.OrdinalIgnoreCase);
            plan.ExcludedStages = plan.ExcludedStages
                .Where(item => item != null && !requiredSet.Contains(item.StageId))
                .GroupBy(item => item.StageId, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            // The returned instance is the caller's plan, or the new one created when the input
            // was null.
            return plan;
        }

        /// <summary>
        /// A null notices list silently discards messages, so callers may pass null. Messages equal
        /// up to case are stored once, checked by a linear scan.
        /// </summary>
        private static void AddNormalizationNotice(IList<string> notices, string message)
        {
            if (notices == null || string.IsNullOrWhiteSpace(message)) return;
            if (!notices.Contains(message, StringComparer.OrdinalIgnoreCase)) notices.Add(message);
        }

        /// <summary>Удаляет instance_scope у обычных Workbook/Worksheet, не привязанных
        /// к контекстному словарю.</summary>
        private static void NormalizeOrdinaryWorkbookWorksheetScopes(
            AIHighLevelTaskArchitecture architecture,
            IList<string> notices)
        {
            // Only objects whose ObjectKind is exactly "Workbook" or "Worksheet" (any casing),
            // with no context dictionary ref and a non-null scope, are cleared. Example: a
            // Workbook with ContextDictionaryRef "regions" keeps its instance_scope.
            if (architecture == null || architecture.Workbooks == null) return;
            foreach (var workbook in architecture.Workbooks.Where(item => item != null))
            {
                if (string.Equals(workbook.ObjectKind, "Workbook", StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrWhiteSpace(workbook.ContextDictionaryRef) &&
                    workbook.InstanceScope != null)
                {
                    workbook.InstanceScope = null;
                    AddNormalizationNotice(notices,
                        "Workbook '" + (workbook.Name ?? workbook.DesignRef ?? "<без имени>") +
                        "': лишний instance_scope удален, потому что обычный Workbook не имеет контекстного множества экземпляров.");
                }
                // Worksheets are checked independently of their workbook, so a sheet of a
                // context-bound workbook is still cleared when it has no context ref of its own.
                foreach (var worksheet in (workbook.Worksheets ?? new List<AIHighLevelTaskWorksheetArchitecture>())
                    .Where(item => item != null))
                {
                    if (string.Equals(worksheet.ObjectKind, "Worksheet", StringComparison.OrdinalIgnoreCase) &&
                        string.IsNullOrWhiteSpace(worksheet.ContextDictionaryRef) &&
                        worksheet.InstanceScope != null)
                    {
                        worksheet.InstanceScope = null;
                        AddNormalizationNotice(notices,
                            "Worksheet '" + (worksheet.Name ?? worksheet.DesignRef ?? "<без имени>") +
                            "': лишний instance_scope удален, потому что обычный Worksheet не имеет контекстного множества экземпляров.");
                    }
                }
            }
        }

/// <summary>
/// For planned objects whose type normalizes to VersionParameterStructure, parameter_ref values
/// from design_details.parameter_specs are merged into SourceArchitectureRefs, and the first one
/// fills a blank SourceArchitectureRef. Example: refs "p1", "P1", "p2" reduce to [p1, p2]. An
/// existing list ["P2"] gains only p1, and a blank primary ref becomes "p1".
/// </summary>
private static void NormalizeVersionParameterArchitectureRefs(
    AIHighLevelTaskExecutionPlan plan, IList<string> notices)
{
    if (plan == null || plan.PlannedObjects == null) return;
    foreach (var item in plan.PlannedObjects.Where(value =>
        value != null && string.Equals(
            AIScopeObjectTypeCatalog.NormalizeKnownType(value.ObjectType),
            "VersionParameterStructure", StringComparison.OrdinalIgnoreCase)))
    {
        item.SourceArchitectureRefs = item.SourceArchitectureRefs
            ?? new List<string>();
        // Missing design details, or a parameter_specs value that is not an array, give no refs,
        // so the item only receives an empty list and no notice.
        var parameterSpecs = item.DesignDetails == null
            ? null : item.DesignDetails["parameter_specs"] as JArray;
        var refs = (parameterSpecs ?? new JArray())
            .OfType<JObject>()
            .Select(spec => spec.Value<string>("parameter_ref"))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var changed = false;
        foreach (var parameterRef in refs)
        {
            if (!item.SourceArchitectureRefs.Contains(
                parameterRef, StringComparer.OrdinalIgnoreCase))
            {
                item.SourceArchitectureRefs.Add(parameterRef);
                changed = true;
            }
        }
        // The primary ref is only filled when blank and is never overwritten.
        if (string.IsNullOrWhiteSpace(item.SourceArchitectureRef) && refs.Count > 0)
        {
            item.SourceArchitectureRef = refs[0];
            changed = true;
        }
        // A notice is added only when this item actually gained a ref, and it names the item by
        // ObjectRef, then Name, then a placeholder.
        if (changed)
            AddNormalizationNotice(notices,
                "VersionParameterStructure '" + (item.ObjectRef ?? item.Name ??
                "<без ref>") +
                "': source_architecture_ref(s) дополнены из parameter_specs.");
    }
}
    }
}
