/*
 * Validates the structured stage output an AI agent reports after the time period, dictionary and
 * workbook stages, checking it against the plan's architecture and against the operations actually
 * executed. Each method builds a list of readable error strings and keeps collecting problems
 * rather than stopping at the first. It returns early only when a required container object is
 * missing. Time checks parse saved-selection arguments and compare the merged expression evidence
 * with the declared parameter bindings. Dictionary checks cover each business design and confirm
 * that executed deletions were approved, and workbook checks walk each workbook and then its
 * worksheets, passing down the dictionary refs that are in scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ElveBex.DraroTro;
using ElveBex.GeneralObjects;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        #region Time periods runtime verification

        /// <summary>
        /// Returns an empty list when stage_output has no time_runtime object, so this method only
        /// reports evidence that contradicts a declared time runtime. It never reports a missing
        /// runtime.
        /// </summary>
        private static List<string> ValidateTimePeriodsOperationEvidence(JObject stageOutput, IEnumerable<AIPreparedModelOperation> stageOperations)
        {
            List<string> errors = new List<string>();
            JObject timeRuntime = stageOutput?["time_runtime"] as JObject;
            if (timeRuntime == null) return errors;
            JObject parameterBindings = timeRuntime["parameter_bindings"] as JObject;
            // Case-insensitive set of every data_code declared under parameter_bindings. Bindings
            // that are not objects or have a blank data_code are ignored, so an expression
            // DataCode referring to them counts as unconfirmed.
            HashSet<string> boundDataCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (parameterBindings != null)
            {
                foreach (JProperty binding in parameterBindings.Properties())
                {
                    string code = (binding.Value as JObject)?.Value<string>("data_code");
                    if (!string.IsNullOrWhiteSpace(code)) boundDataCodes.Add(code);
                }
            }
            // Context is read once before the loop and may be null piece by piece: the
            // dictionary's object_code, business_mode, the element_start and element_end date
            // attribute bindings, and the selection role map. All of them are handed unchanged to
            // the range check.
            JObject dictionary = timeRuntime["dictionary"] as JObject;
            string businessModeObjectCode = dictionary == null ? null : (string)dictionary.Value<string>("object_code");
            string businessMode = (string)timeRuntime.Value<string>("business_mode");
            JObject dateAttributeBindings = timeRuntime["date_attribute_bindings"] as JObject;
            JObject expectedStartBinding = dateAttributeBindings == null ? null : dateAttributeBindings["element_start"] as JObject;
            JObject expectedEndBinding = dateAttributeBindings == null ? null : dateAttributeBindings["element_end"] as JObject;
            JObject selectionBindings = timeRuntime["selection_bindings"] as JObject;
            foreach (AIPreparedModelOperation operation in stageOperations ?? Enumerable.Empty<AIPreparedModelOperation>())
            {
                // Only executed, successful saved-selection operations with non-blank arguments
                // are inspected. Planned, failed or other operations produce no errors here.
                if (operation == null || operation.State != AIOperationPlanItemState.Executed ||
                    operation.ExecutionResult == null || !operation.ExecutionResult.Success ||
                    !IsSavedSelectionOperation(operation.OperationCode) || string.IsNullOrWhiteSpace(operation.ArgumentsJson)) continue;
                JObject arguments;
                // Arguments that are not valid JSON are skipped without adding an error.
                try { arguments = JObject.Parse(operation.ArgumentsJson); } catch { continue; }
                JObject selection = arguments["selection"] as JObject;
                JArray rules = selection == null ? null : selection["Rules"] as JArray;
	                // A null role switches every message prefix below to the generic
	                // time-selection wording. Only a non-blank base role enables the
	                // expected-range check.
	                string selectionRole = ResolveTimeSelectionRole(selectionBindings, selection);
	                string baseSelectionRole = GetBaseTimeSelectionRole(selectionRole);
	                // A rule with OperationType SELECTION marks the selection as built on another
	                // saved selection. When one is present, the expected-range check at the end is
	                // not applied.
	                bool hasSavedSourceOperation = (rules ?? new JArray()).OfType<JObject>().Any(rule =>
	                    string.Equals(GetOptionalStrictString(rule, "OperationType"), "SELECTION", StringComparison.OrdinalIgnoreCase));
	                AIExpressionEvidence expressionEvidence = new AIExpressionEvidence();
	                bool hasSavedExpressionRule = false;
	                // Evidence from every EXPRESSION rule is merged into one accumulator, so the
	                // counts and DataCodes cover the whole selection. For example, two rules with
	                // one fixed date each give FixedDateLiteralCount 2, yet only one fixed-date
	                // error is added below.
	                foreach (JObject expressionRule in (rules ?? new JArray()).OfType<JObject>())
	                {
	                    if (!string.Equals(GetOptionalStrictString(expressionRule, "OperationType"), "EXPRESSION", StringComparison.OrdinalIgnoreCase)) continue;
	                    hasSavedExpressionRule = true;
	                    MergeExpressionEvidence(expressionEvidence, AnalyzeExpressionTree(expressionRule["FltrExpression"] as JObject));
	                }
	                foreach (string error in expressionEvidence.Errors) errors.Add((selectionRole == null ? "Временной отбор" : $"Отбор '{selectionRole}'") + ": " + error);
	                if (expressionEvidence.FixedDateLiteralCount > 0) errors.Add((selectionRole == null ? "Временной отбор" : $"Отбор '{selectionRole}'") +
                        " содержит фиксированную дату внутри Expression; динамический горизонт должен использовать parameter_bindings.data_code.");
	                // One error per DataCode that the expressions use but parameter_bindings does
	                // not declare. For example, DataCodes {A, B} with only A bound produce a
	                // single error for B.
	                foreach (string dataCode in expressionEvidence.DataCodes)
	                    if (!boundDataCodes.Contains(dataCode)) errors.Add((selectionRole == null ? "Временной отбор" : $"Отбор '{selectionRole}'") + $" использует неподтвержденный DataCode '{dataCode}'.");
	                // The range check needs at least one EXPRESSION rule, no SELECTION rule and a
	                // resolved base role. Errors are appended to the shared list.
	                if (hasSavedExpressionRule && !hasSavedSourceOperation && !string.IsNullOrWhiteSpace(baseSelectionRole))
	                    ValidateExpectedTimeRange(baseSelectionRole, businessMode, expressionEvidence, businessModeObjectCode, expectedStartBinding, expectedEndBinding, parameterBindings, errors);
            }
            return errors;
        }
        #endregion

        #region Dictionaries runtime verification

        /// <summary>
        /// Keeps only architecture dictionaries whose dictionary_kind equals "business", ignoring
        /// case. A missing architecture or dictionaries array yields an empty list.
        /// </summary>
        private static List<JObject> GetBusinessDictionaryArchitectures(AIExecutionPlan plan)
        {
            JObject architecture = GetScopeArchitecture(plan);
            JArray dictionaries = architecture?["dictionaries"] as JArray ?? new JArray();
            return dictionaries.OfType<JObject>()
                .Where(item => string.Equals((string)item.Value<string>("dictionary_kind"), "business", StringComparison.OrdinalIgnoreCase)).ToList();
        }
        /// <summary>
        /// A missing dictionary_runtime or dictionary_bindings object returns one error at once.
        /// Otherwise every business design is checked, and then dependency_checks, with all errors
        /// accumulated.
        /// </summary>
        private static List<string> ValidateDictionariesStageOutput(AIExecutionPlan plan, JObject stageOutput)
        {
            List<string> errors = new List<string>();
            JObject dictionaryRuntime = stageOutput?["dictionary_runtime"] as JObject;
            if (dictionaryRuntime == null) { errors.Add("stage_output.dictionary_runtime должен быть JSON-объектом."); return errors; }
            JObject bindings = dictionaryRuntime["dictionary_bindings"] as JObject;
            if (bindings == null) { errors.Add("stage_output.dictionary_runtime.dictionary_bindings должен быть JSON-объектом."); return errors; }

            foreach (JObject design in GetBusinessDictionaryArchitectures(plan))
            {
                string designRef = (string)design.Value<string>("design_ref");
                // Designs without a design_ref cannot be matched to a binding and are skipped
                // silently.
                if (string.IsNullOrWhiteSpace(designRef)) continue;
                JObject binding = bindings[designRef] as JObject;
                string path = $"stage_output.dictionary_runtime.dictionary_bindings.{designRef}";
                if (binding == null) { errors.Add($"{path} отсутствует для architecture.dictionaries[].design_ref."); continue; }
                if (string.IsNullOrWhiteSpace(binding.Value<string>("object_code"))) errors.Add($"{path}.object_code обязателен.");
                if (string.IsNullOrWhiteSpace(binding.Value<string>("formula_ident"))) errors.Add($"{path}.formula_ident обязателен и должен быть подтвержден контрольным чтением.");
                if (string.IsNullOrWhiteSpace(binding.Value<string>("name"))) errors.Add($"{path}.name обязателен.");
                string action = binding.Value<string>("resolution_action");
                // A missing resolution_action is null, which matches none of the allowed values
                // and is reported. The same holds for matched_by below.
                if (!new[] { "created", "reused", "modified" }.Contains(action, StringComparer.OrdinalIgnoreCase))
                    errors.Add($"{path}.resolution_action допускает created, reused или modified.");
                string matchedBy = binding.Value<string>("matched_by");
                if (!new[] { "formula_ident", "name", "created" }.Contains(matchedBy, StringComparer.OrdinalIgnoreCase))
                    errors.Add($"{path}.matched_by допускает formula_ident, name или created.");
                // Action and match source must agree in both directions. For example, "created"
                // with matched_by "name" fails the first check, and "reused" with matched_by
                // "created" fails the second.
                if (string.Equals(action, "created", StringComparison.OrdinalIgnoreCase) && !string.Equals(matchedBy, "created", StringComparison.OrdinalIgnoreCase))
                    errors.Add($"{path}: созданный объект должен иметь matched_by=created.");
                if (!string.Equals(action, "created", StringComparison.OrdinalIgnoreCase) && string.Equals(matchedBy, "created", StringComparison.OrdinalIgnoreCase))
                    errors.Add($"{path}: существующий объект должен быть идентифицирован по FormulaIdent или имени.");
                JObject displayAttribute = binding["display_attribute"] as JObject;
                if (displayAttribute == null) errors.Add($"{path}.display_attribute должен содержать фактический атрибут отображаемого наименования.");
                else
                {
                    if (string.IsNullOrWhiteSpace(displayAttribute.Value<string>("object_code"))) errors.Add($"{path}.display_attribute.object_code обязателен.");
                    if (string.IsNullOrWhiteSpace(displayAttribute.Value<string>("formula_ident"))) errors.Add($"{path}.display_attribute.formula_ident обязателен.");
                }
                // Each bucket must be present as an object. An empty {} passes.
                foreach (string bucket in new[] { "attribute_bindings", "hierarchy_bindings", "selection_bindings" })
                    if (!(binding[bucket] is JObject)) errors.Add($"{path}.{bucket} должен быть JSON-объектом, допускается пустой объект.");
                // The reported selection requirement bindings are compared with the requirements
                // derived from the plan for this design_ref. Any problems go into the same list
                // under the given path.
                ValidateSelectionRequirementBindings(binding["selection_requirement_bindings"] as JObject, GetFormulaSelectionRequirements(plan, designRef), $"{path}.selection_requirement_bindings", errors);
                JObject valueSummary = binding["value_summary"] as JObject;
                // A missing value_summary ends the checks for this design only. The loop continues
                // with the next design.
                if (valueSummary == null) { errors.Add($"{path}.value_summary должен быть JSON-объектом."); continue; }
                string source = valueSummary.Value<string>("source");
                if (!new[] { "user_defined", "existing", "web_research", "ai_synthesis" }.Contains(source, StringComparer.OrdinalIgnoreCase))
                    errors.Add($"{path}.value_summary.source имеет недопустимое значение.");
                foreach (string counter in new[] { "active_count", "inactive_count", "deactivated_count" })
                {
                    // A missing or null counter reads as null and is reported together with
                    // negative values. Zero is accepted.
                    int? value = valueSummary.Value<int?>(counter);
                    if (!value.HasValue || value.Value < 0) errors.Add($"{path}.value_summary.{counter} должен быть неотрицательным целым числом.");
                }
                // For web_research, an absent all_source_values_applied counts as false and is
                // reported.
                if (string.Equals(source, "web_research", StringComparison.OrdinalIgnoreCase) && !(valueSummary.Value<bool?>("all_source_values_applied") ?? false))
                    errors.Add($"{path}.value_summary.all_source_values_applied должен быть true для web_research.");
            }
            JArray checks = dictionaryRuntime["dependency_checks"] as JArray;
            // Binding errors collected so far are kept when dependency_checks is absent. Only the
            // per-check validation is skipped.
            if (checks == null) { errors.Add("stage_output.dictionary_runtime.dependency_checks должен быть массивом, допускается пустой массив."); return errors; }
            for (int index = 0; index < checks.Count; index++)
            {
                JObject check = checks[index] as JObject;
                string path = $"stage_output.dictionary_runtime.dependency_checks[{index}]";
                if (check == null) { errors.Add($"{path} должен быть JSON-объектом."); continue; }
                if (!new[] { "attribute", "hierarchy" }.Contains(check.Value<string>("object_kind"), StringComparer.OrdinalIgnoreCase))
                    errors.Add($"{path}.object_kind допускает attribute или hierarchy.");
                if (string.IsNullOrWhiteSpace(check.Value<string>("object_code"))) errors.Add($"{path}.object_code обязателен.");
                string formulaIdent = check.Value<string>("formula_ident");
                string name = check.Value<string>("name");
                // Either identifier is enough to locate the object being deleted.
                if (string.IsNullOrWhiteSpace(formulaIdent) && string.IsNullOrWhiteSpace(name)) errors.Add($"{path}: укажи formula_ident либо точное name удаляемого объекта.");
                if (!string.Equals(check.Value<string>("action"), "delete", StringComparison.OrdinalIgnoreCase)) errors.Add($"{path}.action должен быть delete.");
                if (!(check["reference_objects"] is JArray)) errors.Add($"{path}.reference_objects должен быть массивом.");
                bool? foundReferences = check.Value<bool?>("references_found");
                bool? deletionAllowed = check.Value<bool?>("deletion_allowed");
                // Both flags must be present and must differ. references_found=false with
                // deletion_allowed=true passes, and true with false passes as a refused deletion.
                // Equal values such as true and true fail.
                if (!foundReferences.HasValue || !deletionAllowed.HasValue) errors.Add($"{path}.references_found и deletion_allowed обязательны.");
                else if (foundReferences.Value == deletionAllowed.Value) errors.Add($"{path}: deletion_allowed должен быть true только при references_found=false.");
            }
            return errors;
        }

        /// <summary>
        /// Cross-checks executed deletions of dictionary attributes and user hierarchies against
        /// dependency_checks. Without a dependency_checks array nothing is verified and the list
        /// stays empty.
        /// </summary>
        private static List<string> ValidateDictionaryDeletionEvidence(JObject stageOutput, IEnumerable<AIPreparedModelOperation> stageOperations)
        {
            List<string> errors = new List<string>();
            JObject dictionaryRuntime = stageOutput?["dictionary_runtime"] as JObject;
            JArray checks = dictionaryRuntime?["dependency_checks"] as JArray;
            if (checks == null) return errors;
            // Approved codes are the object_code values of checks with references_found exactly
            // false and deletion_allowed exactly true. Missing flags do not approve anything.
            HashSet<string> approved = new HashSet<string>(checks.OfType<JObject>()
                .Where(check => check.Value<bool?>("references_found") == false && check.Value<bool?>("deletion_allowed") == true)
                .Select(check => (string)check.Value<string>("object_code")).Where(code => !string.IsNullOrWhiteSpace(code)), StringComparer.OrdinalIgnoreCase);
            // The two delete operation codes watched here, taken from the registrar for dictionary
            // attributes and user hierarchies.
            HashSet<string> deleteOperations = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                MShGnOperationsRegistrar.GetDeleteOperationCode(MSHGnTypes.DicAttribute),
                MShGnOperationsRegistrar.GetDeleteOperationCode(MSHGnTypes.UserHierarchy)
            };
            foreach (AIPreparedModelOperation operation in stageOperations ?? Enumerable.Empty<AIPreparedModelOperation>())
            {
                if (operation == null || !deleteOperations.Contains(operation.OperationCode) || operation.State != AIOperationPlanItemState.Executed ||
                    operation.ExecutionResult == null || !operation.ExecutionResult.Success) continue;
                // The deleted code is read from the operation's output. A blank code or one not in
                // the approved set is reported, and the message falls back to the StepId when the
                // code is null.
                JObject output = ParseOutput(operation.ExecutionResult);
                string code = GetOptionalStrictString(output, "deletedGnCode");
                if (string.IsNullOrWhiteSpace(code) || !approved.Contains(code))
                    errors.Add($"Удаление атрибута или иерархии '{code ?? operation.StepId}' не подтверждено dependency_checks без оставшихся ссылок.");
            }
            return errors;
        }
        #endregion

        #region Workbooks and worksheets runtime verification

        /// <summary>
        /// A missing workbook_runtime or workbook_bindings object returns one error at once.
        /// Otherwise every architecture workbook and each of its worksheets is checked before the
        /// validation flags.
        /// </summary>
        private static List<string> ValidateWorkbooksSheetsStageOutput(AIExecutionPlan plan, JObject stageOutput)
        {
            List<string> errors = new List<string>();
            JObject workbookRuntime = stageOutput?["workbook_runtime"] as JObject;
            if (workbookRuntime == null) { errors.Add("stage_output.workbook_runtime должен быть JSON-объектом."); return errors; }
            JObject bindings = workbookRuntime["workbook_bindings"] as JObject;
            if (bindings == null) { errors.Add("stage_output.workbook_runtime.workbook_bindings должен быть JSON-объектом."); return errors; }

            JObject architecture = GetScopeArchitecture(plan);
            JArray workbookDesigns = architecture?["workbooks"] as JArray ?? new JArray();
            JArray dictionaries = architecture?["dictionaries"] as JArray ?? new JArray();
            // Case-insensitive lookup of dictionary designs by design_ref. Entries with a blank
            // ref are dropped, and when refs repeat the first entry wins.
            Dictionary<string, JObject> dictionaryDesignMap = dictionaries.OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("design_ref")))
                .GroupBy(item => (string)item.Value<string>("design_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Runtimes of the completed dictionaries and time_periods stages are passed to each
            // binding check so that references to their results can be confirmed.
            JObject dictionaryRuntime = GetCompletedStageRuntime(plan, "dictionaries", "dictionary_runtime");
            JObject timeRuntime = GetCompletedStageRuntime(plan, "time_periods", "time_runtime");
            JObject validation;

            for (int index = 0; index < workbookDesigns.Count; index++)
            {
                JObject design = workbookDesigns[index] as JObject;
                if (design == null) continue;
                string designRef = (string)design.Value<string>("design_ref");
                string path = $"stage_output.workbook_runtime.workbook_bindings.{designRef}";
                JObject binding = bindings[designRef] as JObject;
                if (binding == null) { errors.Add($"{path} отсутствует для architecture.workbooks[].design_ref."); continue; }

                // The workbook itself is checked with an empty list of available dictionary refs.
                // Its own context_dictionary_ref is added only afterwards, so only its worksheets
                // see that dictionary as available.
                List<string> availableDictionaryRefs = new List<string>();
                // false and null mark a workbook-level binding with no parent. The worksheet call
                // passes true and the workbook binding as parent.
                ValidateWorkbookSheetRuntimeBinding(design, binding, false, null, availableDictionaryRefs, dictionaryDesignMap, dictionaryRuntime, timeRuntime, path, errors);
                string ownDictionaryRef = design.Value<string>("context_dictionary_ref");
                if (!string.IsNullOrWhiteSpace(ownDictionaryRef)) availableDictionaryRefs.Add(ownDictionaryRef);

                JObject worksheetBindings = binding["worksheets"] as JObject;
                // Without a worksheets object the worksheet checks for this workbook are skipped,
                // and the next workbook is processed.
                if (worksheetBindings == null) { errors.Add($"{path}.worksheets должен быть JSON-объектом."); continue; }
                JArray worksheets = design["worksheets"] as JArray ?? new JArray();
                for (int sheetIndex = 0; sheetIndex < worksheets.Count; sheetIndex++)
                {
                    JObject sheetDesign = worksheets[sheetIndex] as JObject;
                    if (sheetDesign == null) continue;
                    string sheetRef = (string)sheetDesign.Value<string>("design_ref");
                    string sheetPath = $"{path}.worksheets.{sheetRef}";
                    JObject sheetBinding = worksheetBindings[sheetRef] as JObject;
                    // Each worksheet design needs a binding under the same design_ref inside the
                    // workbook's worksheets object.
                    if (sheetBinding == null) { errors.Add($"{sheetPath} отсутствует для architecture.workbooks[].worksheets[].design_ref."); continue; }
                    ValidateWorkbookSheetRuntimeBinding(sheetDesign, sheetBinding, true, binding, availableDictionaryRefs, dictionaryDesignMap, dictionaryRuntime, timeRuntime, sheetPath, errors);
                }
            }
            // Read after all workbooks are processed. Each of the five flags under validation is
            // required to be true, and failures join the same error list.
            validation = workbookRuntime["validation"] as JObject;
            RequireBooleanValue(validation, "architecture_preserved", true, "stage_output.workbook_runtime.validation", errors);
            RequireBooleanValue(validation, "parent_links_confirmed", true, "stage_output.workbook_runtime.validation", errors);
            RequireBooleanValue(validation, "context_dictionary_links_confirmed", true, "stage_output.workbook_runtime.validation", errors);
            RequireBooleanValue(validation, "duplicate_context_slices_absent", true, "stage_output.workbook_runtime.validation", errors);
            RequireBooleanValue(validation, "dependency_outputs_used", true, "stage_output.workbook_runtime.validation", errors);
            return errors;
        }
	        #endregion
    }
}
