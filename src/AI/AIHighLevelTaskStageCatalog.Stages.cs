/*
 * Supplies the ordered stage lists a high-level task runs, and the checks applied to its scope
 * execution plan. Stage ids pass through OrderStageIds, which drops blanks and final_validation,
 * removes duplicates and sorts by the standard order. They then go through Number, which attaches
 * each id's display name and contract. Plans are checked by schema version: version 5 and later
 * get the design-plan checks, older ones get the planned-object and subcontract checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Stage lists of a high-level task and the checks of the scope plan that other parts call.
    /// </summary>
    public static partial class AIHighLevelTaskStageCatalog
    {
        /// <summary>
        /// Display names are keyed by stage id; Number falls back to the raw id for any id not
        /// listed, so an unlisted stage still appears under its id.
        /// </summary>
        private static readonly Dictionary<string, string> StageNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["task_definition"] = "Постановка задачи",
            ["scope"] = "Границы решения",
            ["design_completion"] = "Завершение проектирования объектов",
            ["design_validation"] = "Проверка проекта",
            ["general_parameters"] = "Общие параметры",
            ["time_periods"] = "Периоды",
            ["dictionaries"] = "Справочники",
            ["saved_selections"] = "Сохраненные отборы",
            ["workbooks_and_sheets"] = "Книги и листы",
            ["model_structure"] = "Структура модели",
            ["area_structure"] = "Структура областей",
            ["area_layout"] = "Макет областей",
            ["area_formulas"] = "Формулы областей",
            ["area_formatting"] = "Форматирование областей",
            ["data_population"] = "Заполнение данных",
            ["jobs"] = "Задания",
            ["reports"] = "Отчеты",
            ["execution_dictionaries"] = "Создание справочников",
            ["execution_globals_selections"] = "Создание глобальных отборов",
            ["execution_model_structure"] = "Создание структуры модели",
            ["execution_area_layout"] = "Настройка макета областей",
            ["execution_calculations"] = "Настройка расчетов",
            ["execution_formatting"] = "Настройка форматирования",
            ["execution_jobs"] = "Настройка заданий",
            ["execution_reports"] = "Настройка отчетов",
            ["final_validation"] = "Итоговая проверка"
        };

        // The contracts the stages take (the knowledge base's long_tasks map); task_definition and design_completion
        // choose theirs by stage id, under the two-round design's own contract.
        private static readonly Dictionary<string, string> StageIntents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["task_definition"] = "long_task_two_level_synthesis",
            ["design_completion"] = "long_task_two_level_synthesis",
            ["scope"] = "long_task_scope_stage",
            ["general_parameters"] = "long_task_general_parameters_stage",
            ["time_periods"] = "long_task_time_periods_stage",
            ["dictionaries"] = "long_task_dictionaries_stage",
            ["workbooks_and_sheets"] = "long_task_workbooks_sheets_stage",
            ["area_structure"] = "long_task_area_structure_stage",
            ["area_formulas"] = "long_task_area_formulas_stage",
            ["data_population"] = "long_task_data_population_stage",
            ["area_formatting"] = "long_task_area_formatting_preview_stage",
            ["jobs"] = "long_task_jobs_stage",
            ["reports"] = "long_task_reports_stage",
            ["final_validation"] = "long_task_final_validation_stage"
        };

        /// <summary>
        /// A new task starts with task definition only; the rest follows from the core project.
        /// </summary>
        public static List<AIHighLevelTaskStageDefinition> CreateScopeOnly()
        {
            // A single stage; Number still resolves its name and contract.
            return Number(new[] { "task_definition" });
        }

        /// <summary>
        /// Neither argument is read; the result is always these three stages.
        /// </summary>
        public static List<AIHighLevelTaskStageDefinition> CreateFromCoreProject(AIDesignCoreProject coreProject, string prompt)
        {
            // The required stages DeriveRequiredStages gives choose design_completion's contracts; they are no stages.
            return Number(new[] { "task_definition", "design_completion", "final_validation" });
        }

        /// <summary>
        /// scope always comes first and final_validation last, and OrderStageIds strips any
        /// final_validation from the plan's stages so it appears only once. An explicit
        /// RequiredStages list, even an empty one, is used as given; only null triggers derivation.
        /// A null plan gives just scope and final_validation.
        /// </summary>
        public static List<AIHighLevelTaskStageDefinition> CreateFromScope(AIHighLevelTaskExecutionPlan plan, string prompt)
        {
            var ids = new List<string> { "scope" };
            if (plan != null) ids.AddRange(OrderStageIds(plan.RequiredStages ?? DeriveRequiredCompletionStages(plan)));
            ids.Add("final_validation");
            return Number(ids);
        }

        /// <summary>
        /// Stages the plan's architecture, subcontracts and required components call for, in the
        /// standard stage order.
        /// </summary>
        public static List<string> DeriveRequiredCompletionStages(AIHighLevelTaskExecutionPlan plan)
        {
            // A missing architecture becomes an empty object, while missing subcontracts or
            // required_components are passed on as null.
            if (plan == null) return new List<string>();
            JObject json = plan.ToJObject();
            JObject architecture = json["architecture"] as JObject ?? new JObject();
            return OrderStageIds(GetArchitectureImpliedStages(architecture, json["subcontracts"] as JArray, json["required_components"] as JObject));
        }

        /// <summary>
        /// Design plans of schema 5 and later get the design checks; older ones the planned
        /// object and subcontract checks of their schema version.
        /// </summary>
        public static bool ValidateScopeExecutionPlanJson(JObject plan, out List<string> errors)
        {
            errors = new List<string>();
            if (plan == null)
            {
                errors.Add("execution_plan должен быть JSON-объектом.");
                return false;
            }
            // A missing schema_version counts as 1, so {"schema_version":4} or no version takes
            // the legacy branch and {"schema_version":5} the design branch.
            int schemaVersion = plan.Value<int?>("schema_version") ?? 1;
            if (schemaVersion >= 5)
            {
                ValidateDesignPlanV5(plan, errors);
            }
            else
            {
                JObject architecture = plan["architecture"] as JObject ?? new JObject();
                ValidatePlannedObjectsJson(plan["planned_objects"] as JArray, architecture, plan["subcontracts"] as JArray, schemaVersion, errors);
                ValidateSubcontractsJson(plan["subcontracts"] as JArray, architecture, plan["planned_objects"] as JArray, schemaVersion, errors);
            }
            // Valid means that whichever branch ran added no error.
            return errors.Count == 0;
        }

        /// <summary>
        /// Runs only the planned-object check, using the scope plan's architecture, subcontracts
        /// and schema version. A null scope plan acts as schema 1 with an empty architecture.
        /// Nothing is returned, so callers test errors.Count.
        /// </summary>
        public static void ValidateCompletedDesignPlannedObjects(JObject scopeExecutionPlan, JArray plannedObjects, out List<string> errors)
        {
            errors = new List<string>();
            JObject plan = scopeExecutionPlan ?? new JObject();
            int schemaVersion = plan.Value<int?>("schema_version") ?? 1;
            ValidatePlannedObjectsJson(plannedObjects, plan["architecture"] as JObject ?? new JObject(), plan["subcontracts"] as JArray, schemaVersion, errors);
        }

        /// <summary>
        /// A string needs non-whitespace text, and arrays and objects need at least one child.
        /// Numbers and booleans have no children, so they count as no requirement.
        /// </summary>
        private static bool HasSemanticRequirement(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return false;
            if (token.Type == JTokenType.String) return !string.IsNullOrWhiteSpace(token.Value<string>());
            return token.HasValues;
        }

        private static bool IsDesignStructureCoreObjectType(string objectType)
        {
            // The type is trimmed and matched ignoring case; a blank type is never a core type.
            return !string.IsNullOrWhiteSpace(objectType) && DesignStructureCoreObjectTypes.Contains(objectType.Trim(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The design plan must be a JSON object with a goal and a planned_objects array.
        /// </summary>
        private static bool ValidateLegacyDesignV5RuntimeJsonShape(JObject value, List<string> errors)
        {
            // Both checks run even after the first fails, so a plan missing both goal and
            // planned_objects reports two errors. A goal given as JSON null passes, since only an
            // absent key is rejected.
            if (value == null)
            {
                errors.Add("execution_plan должен быть JSON-объектом.");
                return false;
            }
            bool valid = true;
            if (value["goal"] == null)
            {
                errors.Add("execution_plan.goal обязателен.");
                valid = false;
            }
            if (!(value["planned_objects"] is JArray))
            {
                errors.Add("execution_plan.planned_objects должен быть массивом.");
                valid = false;
            }
            return valid;
        }

        private static List<string> OrderStageIds(IEnumerable<string> stageIds)
        {
            // Positions come from the design section order followed by the optional stage order.
            // Ids found in neither sort after all known ones and keep their input order, because
            // OrderBy is stable. Distinct keeps the first spelling seen of an id written in
            // several cases.
            var order = OrderedDesignSectionIds.Concat(OrderedOptionalStageIds).ToList();
            return (stageIds ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id) && !string.Equals(id, "final_validation", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(id =>
                {
                    int index = order.FindIndex(item => string.Equals(item, id, StringComparison.OrdinalIgnoreCase));
                    return index < 0 ? int.MaxValue : index;
                })
                .ToList();
        }

        /// <summary>
        /// Distinct runs again so that duplicates in directly listed ids collapse. Each id gets its
        /// name (or the id itself) and its contract (or null). The last argument to Stage is false
        /// only for ids starting with execution_. The list then goes to NumberStages in this order.
        /// </summary>
        private static List<AIHighLevelTaskStageDefinition> Number(IEnumerable<string> stageIds)
        {
            return NumberStages(stageIds.Distinct(StringComparer.OrdinalIgnoreCase).Select(id => Stage(id,
                StageNames.TryGetValue(id, out string name) ? name : id,
                StageIntents.TryGetValue(id, out string intent) ? intent : null,
                !id.StartsWith("execution_", StringComparison.OrdinalIgnoreCase))).ToList());
        }
    }
}
