/*
 * Static helpers on AIModelOperationTools check and tidy the JSON that AI execution stages return,
 * and report problems as lists of message strings, where an empty list means nothing was found.
 * ValidateTypedStageOutput sends a stage's output to a validator chosen by its StageId.
 * ValidateOptimizedAreaLayoutPostcondition compares the planned objects in plan.ScopeExecutionPlan
 * with the operations that actually ran. ValidateAreaStructureOperationBoundaries rejects formula
 * and formatting operations during area_structure. The two Normalize methods change the passed
 * JObject in place, and no method keeps state between calls.
 */
using ElveBex.GeneralObjects;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Npgsql;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Replaces a string display_attribute with a deep copy of the matching object from
        /// attribute_bindings. It first looks for a property key equal to the reference. If none is
        /// found, it takes the first binding, in document order, whose design_ref, attribute_ref,
        /// formula_ident, object_code or name equals the reference ignoring case. Example:
        /// display_attribute "Name" and bindings {"a1":{"name":"name"}} find no key "Name", so the
        /// fallback picks a1. When nothing matches, the string stays as it is.
        /// </summary>
        private static void NormalizeDictionaryDisplayAttribute(JObject dictionaryBinding)
        {
            // Only a string value is rewritten, so an already resolved object, a missing value or
            // another token type leaves the binding untouched. This also makes a second call do
            // nothing.
            if (dictionaryBinding == null ||
                dictionaryBinding["display_attribute"] == null ||
                dictionaryBinding["display_attribute"].Type != JTokenType.String)
                return;

            string reference = dictionaryBinding.Value<string>("display_attribute");
            if (string.IsNullOrWhiteSpace(reference))
                return;

            // Without an attribute_bindings object there is nothing to resolve against, so the
            // reference string is kept.
            if (!(dictionaryBinding["attribute_bindings"] is JObject bindings))
                return;

            // The exact key lookup is tried before the field scan, so a binding stored under that
            // key wins even if an earlier binding's name also matches.
            JObject resolved = bindings[reference] as JObject ??
                               bindings.Properties().Select(property => property.Value as JObject).FirstOrDefault(binding =>
                                   binding != null &&
                                   new[]
                                   {
                                       binding.Value<string>("design_ref"),
                                       binding.Value<string>("attribute_ref"),
                                       binding.Value<string>("formula_ident"),
                                       binding.Value<string>("object_code"),
                                       binding.Value<string>("name")
                                   }.Any(value => string.Equals(value, reference, StringComparison.OrdinalIgnoreCase)));

            // The copy makes display_attribute independent of the entry in attribute_bindings, so
            // later edits to one do not change the other.
            if (resolved != null)
                dictionaryBinding["display_attribute"] = resolved.DeepClone();
        }

        /// <summary>
        /// Fills each *_count field from its total_* counterpart only when the *_count field is
        /// absent; the total_* fields are kept. Example: {"total_active":5} gains "active_count":5,
        /// while {"total_active":5,"active_count":3} keeps 3.
        /// </summary>
        private static void NormalizeDictionaryValueSummary(JObject valueSummary)
        {
            if (valueSummary == null)
                return;
            if (valueSummary["active_count"] == null && valueSummary["total_active"] != null)
                valueSummary["active_count"] = valueSummary["total_active"].DeepClone();
            if (valueSummary["inactive_count"] == null && valueSummary["total_inactive"] != null)
                valueSummary["inactive_count"] = valueSummary["total_inactive"].DeepClone();
            if (valueSummary["deactivated_count"] == null && valueSummary["total_deactivated"] != null)
                valueSummary["deactivated_count"] = valueSummary["total_deactivated"].DeepClone();
        }

        /// <summary>
        /// StageId is compared ignoring case. A null stage or a StageId not listed here returns an
        /// empty list, so such stages pass without typed checks. displayRelevantAreaCodes is passed
        /// only to the area_structure validator.
        /// </summary>
        private static List<string> ValidateTypedStageOutput(AIExecutionPlan plan,
                                                             AIExecutionStageState stage,
                                                             JObject stageOutput,
                                                             ISet<string> displayRelevantAreaCodes)
        {
            if (stage == null)
                return new List<string>();
            // design_structure passes true, so the grouped validator uses the structure section
            // map and also checks active area selections.
            if (string.Equals(stage.StageId, "design_structure", StringComparison.OrdinalIgnoreCase))
                return ValidateDesignGroupedStageOutput(plan, stageOutput, true);
            if (string.Equals(stage.StageId, "design_completion", StringComparison.OrdinalIgnoreCase))
                return ValidateCompletedDesignStageOutput(plan, stageOutput);
            if (string.Equals(stage.StageId, "general_parameters", StringComparison.OrdinalIgnoreCase))
                return ValidateGeneralParametersStageOutput(plan, stageOutput);
            if (string.Equals(stage.StageId, "time_periods", StringComparison.OrdinalIgnoreCase))
                return ValidateTimePeriodsStageOutput(plan, stageOutput);
            if (string.Equals(stage.StageId, "dictionaries", StringComparison.OrdinalIgnoreCase))
                return ValidateDictionariesStageOutput(plan, stageOutput);
            if (string.Equals(stage.StageId, "workbooks_and_sheets", StringComparison.OrdinalIgnoreCase))
                return ValidateWorkbooksSheetsStageOutput(plan, stageOutput);
            if (string.Equals(stage.StageId, "area_structure", StringComparison.OrdinalIgnoreCase))
                return ValidateAreaStructureStageOutput(plan, stageOutput, displayRelevantAreaCodes);
            if (string.Equals(stage.StageId, "area_formulas", StringComparison.OrdinalIgnoreCase))
                return ValidateAreaFormulasStageOutput(plan, stageOutput);
            return new List<string>();
        }

        /// <summary>
        /// A null output or a missing planned_objects array each give a single error and stop.
        /// Otherwise the contract check is delegated to AIHighLevelTaskStageCatalog with the plan's
        /// ScopeExecutionPlan, which is null when the plan is null.
        /// </summary>
        private static List<string> ValidateCompletedDesignStageOutput(AIExecutionPlan plan, JObject stageOutput)
        {
            List<string> errors = new List<string>();
            if (stageOutput == null)
            {
                errors.Add("stage_output обязателен для Call 2 «Завершение проектирования объектов».");
                return errors;
            }

            JArray plannedObjects = stageOutput["planned_objects"] as JArray;
            if (plannedObjects == null)
            {
                errors.Add("Call 2 должен вернуть additions/design_details_patches/relation_patches; runtime не смог собрать полный planned_objects.");
                return errors;
            }

            JObject scopeExecutionPlan = plan?.ScopeExecutionPlan;
            AIHighLevelTaskStageCatalog.ValidateCompletedDesignPlannedObjects(
                scopeExecutionPlan,
                plannedObjects,
                out List<string> contractErrors);
            // A null error list from the catalog is treated as no errors.
            errors.AddRange(contractErrors ?? new List<string>());
            return errors;
        }

        /// <summary>
        /// For each map key that appears in plan.RequiredStageIds (ignoring case), stageOutput must
        /// hold the mapped section. A JSON null counts as missing. Example: with structureCall
        /// false and "area_formulas" required, stageOutput["formulas"] must be present. A plan
        /// without RequiredStageIds requires no sections.
        /// </summary>
        private static List<string> ValidateDesignGroupedStageOutput(AIExecutionPlan plan, JObject stageOutput, bool structureCall)
        {
            List<string> errors = new List<string>();
            if (stageOutput == null)
            {
                errors.Add("stage_output обязателен для grouped design-call.");
                return errors;
            }

            HashSet<string> required = new HashSet<string>(plan?.RequiredStageIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // In the structure map the stage IDs and section names are identical; only the target
            // map renames them (data_population becomes table_data, jobs becomes jobs_exchange).
            Dictionary<string, string> structureMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["general_parameters"] = "general_parameters",
                ["dictionaries"] = "dictionaries",
                ["saved_selections"] = "saved_selections",
                ["model_structure"] = "model_structure",
                ["area_layout"] = "area_layout"
            };
            Dictionary<string, string> targetMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["area_formulas"] = "formulas",
                ["data_population"] = "table_data",
                ["jobs"] = "jobs_exchange",
                ["reports"] = "reports"
            };
            Dictionary<string, string> map = structureCall ? structureMap : targetMap;
            foreach (KeyValuePair<string, string> entry in map)
            {
                if (!required.Contains(entry.Key))
                    continue;
                JToken section = stageOutput[entry.Value];
                if (section == null || section.Type == JTokenType.Null)
                    errors.Add("stage_output." + entry.Value + " обязателен, потому что planned_objects требует раздел " + entry.Key + ".");
            }

            // The active-selection check runs only for the structure call, because it reads
            // area_layout, which only the structure map can require.
            if (structureCall)
                errors.AddRange(ValidateDesignAreaActiveSelections(plan, stageOutput));

            return errors;
        }

        /// <summary>
        /// For each area in area_layout.areas, every array under axis_selections is reduced to
        /// distinct non-blank values, ignoring case. More than one value is an error, and that axis
        /// is then skipped. A single value must be backed by a planned AreaSelection whose
        /// parent_ref is this area's ref and whose related_object_refs include that value. Example:
        /// ["plan","PLAN"," "] reduces to one value, "plan", which is then matched; ["plan","fact"]
        /// reduces to two values and is an error.
        /// </summary>
        private static List<string> ValidateDesignAreaActiveSelections(AIExecutionPlan plan, JObject stageOutput)
        {
            List<string> errors = new List<string>();
            JObject areaLayout = stageOutput?["area_layout"] as JObject;
            JArray areas = areaLayout?["areas"] as JArray;
            // No areas, or no scope plan to compare with, gives an empty list rather than errors.
            if (areas == null || plan?.ScopeExecutionPlan == null) return errors;

            JArray plannedObjects = plan.ScopeExecutionPlan["planned_objects"] as JArray ?? new JArray();
            List<JObject> selectionPlans = plannedObjects.OfType<JObject>()
                .Where(item => string.Equals(GetStringAlias(item, "object_type"), "AreaSelection", StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (JObject area in areas.OfType<JObject>())
            {
                string areaRef = GetStringAlias(area, "object_ref", "design_ref");
                JObject axisSelections = area["axis_selections"] as JObject;
                if (axisSelections == null) continue;
                foreach (JProperty property in axisSelections.Properties())
                {
                    // Non-array axis entries, such as a single string or an object, are not
                    // checked.
                    if (!(property.Value is JArray selected)) continue;
                    List<string> selectedValues = selected.Values<string>()
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    if (selectedValues.Count > 1)
                    {
                        errors.Add("area_layout Area=" + (areaRef ?? "?") +
                                   ", axis=" + property.Name +
                                   ": axis_selections содержит " + selectedValues.Count +
                                   " SavedSelection. Для одной dictionary-позиции зафиксируй один active AreaSelection; plan/fact/fact_and_plan являются доступными альтернативами, а не одновременно активными отборами.");
                        continue;
                    }
                    foreach (string savedSelectionRef in selectedValues)
                    {
                        bool hasSelectionPlan = selectionPlans.Any(selection =>
                            string.Equals(GetStringAlias(selection, "parent_ref"), areaRef, StringComparison.OrdinalIgnoreCase) &&
                            (selection["related_object_refs"] as JArray)?.Values<string>()
                                .Contains(savedSelectionRef, StringComparer.OrdinalIgnoreCase) == true);
                        if (!hasSelectionPlan)
                            errors.Add("area_layout Area=" + (areaRef ?? "?") +
                                       ", axis=" + property.Name +
                                       ": SavedSelection '" + savedSelectionRef +
                                       "' объявлен активным, но Call 1 не содержит planned AreaSelection с parent_ref этой Area и related_object_refs на этот SavedSelection.");
                    }
                }
            }
            return errors;
        }

        /// <summary>
        /// Resolves the object code used for verification. An existing_object_code on the planned
        /// item wins, because that object already exists. Otherwise the code comes from the
        /// identity recorded for the planned item in the executed-operations map. Returns null when
        /// the reference is not planned or no identity is found.
        /// </summary>
        private static string ResolvePlannedObjectCodeForVerification(JArray plannedObjects, JObject identities, string objectRef)
        {
            JObject item = FindPlannedObjectByReference(plannedObjects, objectRef);
            if (item == null) return null;
            string existing = GetStringAlias(item, "existing_object_code");
            if (!string.IsNullOrWhiteSpace(existing)) return existing;
            JObject identity = FindIdentityForPlannedObject(identities, item);
            return identity?.Value<string>("object_code");
        }

        /// <summary>
        /// Only design_details.dictionary_ref is accepted as the canonical dictionary reference. A
        /// blank value becomes null, so the caller reports the AreaDictionary as lacking it.
        /// </summary>
        private static string GetCanonicalAreaDictionaryReference(JObject areaDictionary, JArray plannedObjects)
        {
            if (areaDictionary == null) return null;
            JObject details = areaDictionary["design_details"] as JObject;
            string canonical = details?.Value<string>("dictionary_ref");
            return string.IsNullOrWhiteSpace(canonical) ? null : canonical;
        }

        /// <summary>
        /// Runs only when the scope plan has a schema_version of at least 5; a missing version
        /// counts as 1 and skips every check. Planned items are grouped by parent_ref, ignoring
        /// case, and items with a blank parent_ref are never checked. Dictionaries are checked
        /// against the content of the last successful define operation. Selections and displayed
        /// fields are checked only by counting successful operations for the area.
        /// </summary>
        private static List<string> ValidateOptimizedAreaLayoutPostcondition(AIExecutionPlan plan,
                                                                             IEnumerable<AIPreparedModelOperation> allOperations)
        {
            List<string> errors = new List<string>();
            if (plan == null || plan.ScopeExecutionPlan == null ||
                (plan.ScopeExecutionPlan.Value<int?>("schema_version") ?? 1) < 5)
                return errors;

            JArray plannedObjects = plan.ScopeExecutionPlan["planned_objects"] as JArray ?? new JArray();
            List<JObject> areaDictionaryPlans = plannedObjects.OfType<JObject>()
                .Where(item => string.Equals(GetStringAlias(item, "object_type"), "AreaDictionary", StringComparison.OrdinalIgnoreCase))
                .ToList();
            List<JObject> areaSelectionPlans = plannedObjects.OfType<JObject>()
                .Where(item => string.Equals(GetStringAlias(item, "object_type"), "AreaSelection", StringComparison.OrdinalIgnoreCase))
                .ToList();
            List<JObject> areaDisplayedPlans = plannedObjects.OfType<JObject>()
                .Where(item => string.Equals(GetStringAlias(item, "object_type"), "AreaDisplayedFields", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // A plan without any of the three area object types has nothing to verify.
            if (areaDictionaryPlans.Count == 0 && areaSelectionPlans.Count == 0 && areaDisplayedPlans.Count == 0)
                return errors;

            List<AIPreparedModelOperation> executed = (allOperations ?? Enumerable.Empty<AIPreparedModelOperation>())
                .Where(item => item != null)
                .ToList();
            // Executed identities let planned objects created during this run be mapped to their
            // object codes.
            JObject executedIdentities = BuildExecutedObjectIdentityMap(executed);

            string defineCode = MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode();
            string selectionCode = MShGnOperationsRegistrar.GetEditAreaSelectionOperationCode();
            string displayedCode = MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode();

            foreach (var group in areaDictionaryPlans.Where(item => !string.IsNullOrWhiteSpace(GetStringAlias(item, "parent_ref"))).GroupBy(
                item => GetStringAlias(item, "parent_ref"),
                StringComparer.OrdinalIgnoreCase))
            {
                string areaRef = group.Key;
                string areaCode = ResolvePlannedObjectCodeForVerification(plannedObjects, executedIdentities, areaRef);
                // An area whose code cannot be resolved is an error here, while the selection and
                // displayed-field checks below skip such areas silently.
                if (string.IsNullOrWhiteSpace(areaCode))
                {
                    errors.Add("Не удалось однозначно разрешить GnCode Area '" + areaRef + "' для проверки полного состава справочников.");
                    continue;
                }

                List<string> expectedCodes = new List<string>();
                foreach (JObject item in group)
                {
                    string dictionaryRef = GetCanonicalAreaDictionaryReference(item, plannedObjects);
                    if (string.IsNullOrWhiteSpace(dictionaryRef))
                    {
                        errors.Add("AreaDictionary '" + (GetStringAlias(item, "object_ref") ?? "?") + "' не содержит canonical design_details.dictionary_ref.");
                        continue;
                    }
                    string dictionaryCode = ResolvePlannedObjectCodeForVerification(plannedObjects, executedIdentities, dictionaryRef);
                    if (string.IsNullOrWhiteSpace(dictionaryCode))
                    {
                        errors.Add("Не удалось разрешить GnCode dictionary_ref '" + dictionaryRef + "' для AreaDictionary '" + (GetStringAlias(item, "object_ref") ?? "?") + "'.");
                        continue;
                    }
                    expectedCodes.Add(dictionaryCode);
                }
                // Two AreaDictionary items pointing at the same dictionary count once. If no
                // dictionary code resolves, the area is not checked further, but the errors for
                // the unresolved codes are already recorded.
                expectedCodes = expectedCodes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (expectedCodes.Count == 0) continue;

                // Only the most recent successful define operation matters, because each call
                // replaces the whole collection. Example: with D1 and D2 planned, define [D1,D2]
                // at t1 followed by define [D2] at t2 leaves D1 missing. Operations with equal
                // CreatedAtUtc keep their list order, so the later one in the list is chosen.
                AIPreparedModelOperation lastSuccess = executed
                    .Where(operation => IsSuccessfulExecutedOperation(operation) &&
                                        string.Equals(operation.OperationCode, defineCode, StringComparison.OrdinalIgnoreCase) &&
                                        operation.Target != null &&
                                        string.Equals(operation.Target.ObjectId, areaCode, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(operation => operation.CreatedAtUtc)
                    .LastOrDefault();

                if (lastSuccess == null)
                {
                    errors.Add("Area '" + areaRef + "' (" + areaCode + ") не подтверждена операцией полного состава справочников; ожидаются: " + string.Join(", ", expectedCodes) + ".");
                    continue;
                }

                JObject args = ParseArguments(lastSuccess.ArgumentsJson);
                // A missing areaDictionaries array becomes an empty list, so every expected code
                // is reported as missing.
                List<string> actualCodes = (args["areaDictionaries"] as JArray)?.Values<string>()
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? new List<string>();
                List<string> missingCodes = expectedCodes
                    .Where(code => !actualCodes.Contains(code, StringComparer.OrdinalIgnoreCase))
                    .ToList();
                if (missingCodes.Count > 0)
                    errors.Add("Фактический последний " + defineCode + " для Area '" + areaRef + "' передал неполную заменяемую коллекцию. " +
                               "Отсутствуют planned dictionary codes: " + string.Join(", ", missingCodes) +
                               ". Передай полный DESIGN-состав одной операцией; последовательные частичные вызовы затирают предыдущий состав.");
            }

            foreach (var group in areaSelectionPlans.Where(item => !string.IsNullOrWhiteSpace(GetStringAlias(item, "parent_ref"))).GroupBy(
                item => GetStringAlias(item, "parent_ref"),
                StringComparer.OrdinalIgnoreCase))
            {
                string areaCode = ResolvePlannedObjectCodeForVerification(plannedObjects, executedIdentities, group.Key);
                if (string.IsNullOrWhiteSpace(areaCode)) continue;
                // A count comparison: with three planned AreaSelection items under one area, only
                // two successful selection operations on that area's code produce an error. Which
                // selection each operation applied is not checked.
                int expectedCount = group.Count();
                int actualCount = executed.Count(operation => IsSuccessfulExecutedOperation(operation) &&
                                                              string.Equals(operation.OperationCode, selectionCode, StringComparison.OrdinalIgnoreCase) &&
                                                              operation.Target != null &&
                                                              string.Equals(operation.Target.ObjectId, areaCode, StringComparison.OrdinalIgnoreCase));
                if (actualCount < expectedCount)
                    errors.Add("Для Area '" + group.Key + "' planned AreaSelection=" + expectedCount +
                               ", но успешных " + selectionCode + "=" + actualCount +
                               ". SavedSelection в справочнике не применяется к Area автоматически; ALL по умолчанию не считается выполнением planned AreaSelection.");
            }

            foreach (var group in areaDisplayedPlans.Where(item => !string.IsNullOrWhiteSpace(GetStringAlias(item, "parent_ref"))).GroupBy(
                item => GetStringAlias(item, "parent_ref"),
                StringComparer.OrdinalIgnoreCase))
            {
                string areaCode = ResolvePlannedObjectCodeForVerification(plannedObjects, executedIdentities, group.Key);
                if (string.IsNullOrWhiteSpace(areaCode)) continue;
                int expectedCount = group.Count();
                // Counted the same way as selections; extra successful operations beyond the
                // planned count are not an error.
                int actualCount = executed.Count(operation => IsSuccessfulExecutedOperation(operation) &&
                                                              string.Equals(operation.OperationCode, displayedCode, StringComparison.OrdinalIgnoreCase) &&
                                                              operation.Target != null &&
                                                              string.Equals(operation.Target.ObjectId, areaCode, StringComparison.OrdinalIgnoreCase));
                if (actualCount < expectedCount)
                    errors.Add("Для Area '" + group.Key + "' не подтверждены все planned AreaDisplayedFields: ожидается " + expectedCount + ", успешных " + displayedCode + "=" + actualCount + ".");
            }

            return errors;
        }

        /// <summary>
        /// Only successful operations with a non-blank code are examined. A code fails when it
        /// contains any marker as a substring, ignoring case. Example: a code containing
        /// "AreaAxisFormatRule" is reported, while failed operations with such codes are ignored.
        /// </summary>
        private static List<string> ValidateAreaStructureOperationBoundaries(IEnumerable<AIPreparedModelOperation> stageOperations)
        {
            List<string> errors = new List<string>();
            string[] forbiddenMarkers =
            {
                "AreaMeasureFormula",
                "AreaFormatParameters",
                "AreaDictionaryFormat",
                "AreaMeasureDataFormat",
                "AreaMeasureHeaderLevel",
                "AreaAxisFormatRule"
            };
            foreach (AIPreparedModelOperation operation in stageOperations ?? Enumerable.Empty<AIPreparedModelOperation>())
            {
                if (!IsSuccessfulExecutedOperation(operation) || string.IsNullOrWhiteSpace(operation.OperationCode)) continue;
                if (forbiddenMarkers.Any(marker => operation.OperationCode.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0))
                    errors.Add("Операция " + operation.OperationCode + " запрещена на area_structure: формулы и форматирование выполняются отдельными этапами.");
            }
            return errors;
        }
    }
}
