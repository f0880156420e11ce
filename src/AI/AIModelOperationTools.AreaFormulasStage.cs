/*
 * Validates and normalizes the staged output of an AI execution plan as Newtonsoft.Json JObjects.
 * The area-formulas validator walks each formula spec in the plan and checks the stage's
 * formula_runtime against it. It also checks against runtimes of completed earlier stages:
 * area_structure for areas, and time_periods then dictionaries for selection requirements.
 * Problems are collected as readable error strings rather than thrown. A separate check limits the
 * successfully executed operations of the stage to formula-row operation codes. The normalization
 * methods change the given stage JObjects in place and record each change as a notice; the
 * workbook variant uses the inherited-dictionary helper for both workbooks and worksheets.
 */
using System;
using System.Linq;
using ElveBex.GeneralObjects;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Ссылки требований выбора живут в runtime завершенных родительских этапов.
        /// Поиск идет сначала по time_runtime, затем по dictionary_runtime. Значения
        /// родителя здесь не заменяются: возвращается только найденный binding.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject FindSelectionRequirementRuntimeBinding(
            AIExecutionPlan plan,
            string requirementRef)
        {
            // A blank reference short-circuits to null before any stage runtime is read, so
            // callers treat it exactly like a requirement that was not found.
            if (string.IsNullOrWhiteSpace(requirementRef)) return null;
            // The time stage is consulted first, so if both stages bind the same requirement_ref,
            // the time binding wins and the dictionary bindings are never scanned.
            Newtonsoft.Json.Linq.JObject timeRuntime = GetCompletedStageRuntime(
                plan, "time_periods", "time_runtime");
            // The as-casts make a missing or non-object selection_requirement_bindings behave like
            // an absent one instead of throwing.
            Newtonsoft.Json.Linq.JObject timeBindings = timeRuntime == null
                ? null
                : timeRuntime["selection_requirement_bindings"] as Newtonsoft.Json.Linq.JObject;
            // The JObject indexer returns null for a missing property, so an unknown
            // requirementRef simply falls through to the dictionary search.
            Newtonsoft.Json.Linq.JObject found = timeBindings == null
                ? null
                : timeBindings[requirementRef] as Newtonsoft.Json.Linq.JObject;
            if (found != null) return found;
            Newtonsoft.Json.Linq.JObject dictionaryRuntime = GetCompletedStageRuntime(
                plan, "dictionaries", "dictionary_runtime");
            Newtonsoft.Json.Linq.JObject bindings = dictionaryRuntime == null
                ? null
                : dictionaryRuntime["dictionary_bindings"] as Newtonsoft.Json.Linq.JObject;
            // A null dictionary_bindings is replaced by an empty object so the loop runs zero
            // times. Otherwise dictionaries are scanned in property order, and the first one whose
            // selection_requirement_bindings contains requirementRef supplies the result.
            foreach (Newtonsoft.Json.Linq.JProperty property in (bindings ?? new Newtonsoft.Json.Linq.JObject()).Properties())
            {
                Newtonsoft.Json.Linq.JObject dictionaryBinding = property.Value as Newtonsoft.Json.Linq.JObject;
                Newtonsoft.Json.Linq.JObject requirements = dictionaryBinding == null
                    ? null
                    : dictionaryBinding["selection_requirement_bindings"] as Newtonsoft.Json.Linq.JObject;
                found = requirements == null ? null : requirements[requirementRef] as Newtonsoft.Json.Linq.JObject;
                if (found != null) return found;
            }
            // Reached when neither runtime binds the requirement, including when the stages are
            // not completed and their runtimes come back null.
            return null;
        }

        /// <summary>
        /// Проверяет обе стороны formula_runtime: object_code в area_bindings должен
        /// совпадать с подтвержденным area_runtime, а rule_bindings несут строки формул
        /// и selections по правилам Spec.
        /// </summary>
        private static System.Collections.Generic.List<string> ValidateAreaFormulasStageOutput(
            AIExecutionPlan plan,
            Newtonsoft.Json.Linq.JObject stageOutput)
        {
            // All checks append to this list, and the caller receives it whole; an empty list
            // means the output passed every check.
            System.Collections.Generic.List<string> errors = new System.Collections.Generic.List<string>();
            Newtonsoft.Json.Linq.JObject runtime = stageOutput == null
                ? null : stageOutput["formula_runtime"] as Newtonsoft.Json.Linq.JObject;
            // Without formula_runtime nothing else can be checked, so this is the only error
            // reported in that case.
            if (runtime == null) { errors.Add("stage_output.formula_runtime должен быть JSON-объектом."); return errors; }
            Newtonsoft.Json.Linq.JObject areaBindings = runtime["area_bindings"] as Newtonsoft.Json.Linq.JObject;
            if (areaBindings == null) { errors.Add("stage_output.formula_runtime.area_bindings должен быть JSON-объектом."); return errors; }
            // One pass per planned spec. Specs with a blank area_ref are skipped here and are also
            // left out of the expected-area set built after the loop.
            foreach (Newtonsoft.Json.Linq.JObject spec in GetFormulaSpecs(plan))
            {
                string areaRef = spec.Value<string>("area_ref");
                if (string.IsNullOrWhiteSpace(areaRef)) continue;
                string areaPath = "stage_output.formula_runtime.area_bindings." + areaRef;
                // Each planned area must have its own object entry in area_bindings. A missing one
                // is reported once, and its rules are not examined.
                Newtonsoft.Json.Linq.JObject areaBinding = areaBindings[areaRef] as Newtonsoft.Json.Linq.JObject;
                if (areaBinding == null)
                {
                    errors.Add(areaPath + " отсутствует для formula_specs.area_ref.");
                    continue;
                }
                // A blank object_code is reported but checking continues, so the comparison with
                // area_runtime below can add a second, mismatch error for the same area.
                if (string.IsNullOrWhiteSpace(areaBinding.Value<string>("object_code")))
                    errors.Add(areaPath + ".object_code обязателен.");
                // The area_structure runtime is read again for every spec; only the entry for this
                // areaRef is used.
                Newtonsoft.Json.Linq.JObject areaRuntime = GetCompletedStageRuntime(
                    plan, "area_structure", "area_runtime");
                Newtonsoft.Json.Linq.JObject areaRuntimeBindings = areaRuntime == null
                    ? null : areaRuntime["area_bindings"] as Newtonsoft.Json.Linq.JObject;
                Newtonsoft.Json.Linq.JObject verifiedArea = areaRuntimeBindings == null
                    ? null : areaRuntimeBindings[areaRef] as Newtonsoft.Json.Linq.JObject;
                // The area must be confirmed by the completed area_structure stage. Codes are
                // compared ignoring case, so "AREA_1" in the output matches "area_1" in
                // area_runtime.
                if (verifiedArea == null)
                    errors.Add(areaPath + " не имеет подтвержденного binding в stage_outputs.area_structure.area_runtime.");
                else if (!string.Equals(areaBinding.Value<string>("object_code"),
                    verifiedArea.Value<string>("object_code"), System.StringComparison.OrdinalIgnoreCase))
                    errors.Add(areaPath + ".object_code не совпадает с area_runtime.");
                Newtonsoft.Json.Linq.JObject ruleBindings = areaBinding["rule_bindings"] as Newtonsoft.Json.Linq.JObject;
                // Skipping here drops all rule checks for this area, but the unexpected-area check
                // after the loop still runs.
                if (ruleBindings == null)
                {
                    errors.Add(areaPath + ".rule_bindings должен быть JSON-объектом.");
                    continue;
                }
                // Planned scopes are keyed by scope_ref ignoring case. Duplicates collapse to the
                // first entry, so scopes "S1" and "s1" leave one dictionary entry for "S1".
                var plannedScopes = (spec["formula_scopes"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
                    .OfType<Newtonsoft.Json.Linq.JObject>().Where(scope => !string.IsNullOrWhiteSpace(scope.Value<string>("scope_ref")))
                    .GroupBy(scope => scope.Value<string>("scope_ref"), System.StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), System.StringComparer.OrdinalIgnoreCase);
                // Planned requirements are built the same way; they decide below whether a
                // requirement needs a group-element strategy.
                var plannedRequirements = (spec["selection_requirements"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
                    .OfType<Newtonsoft.Json.Linq.JObject>().Where(requirement => !string.IsNullOrWhiteSpace(requirement.Value<string>("requirement_ref")))
                    .GroupBy(requirement => requirement.Value<string>("requirement_ref"), System.StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), System.StringComparer.OrdinalIgnoreCase);
                // Case-insensitive set of planned rule refs, used only to flag extra keys in
                // rule_bindings.
                var expectedRuleRefs = new System.Collections.Generic.HashSet<string>((spec["formula_rules"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
                    .OfType<Newtonsoft.Json.Linq.JObject>().Select(rule => rule.Value<string>("rule_ref")).Where(value => !string.IsNullOrWhiteSpace(value)), System.StringComparer.OrdinalIgnoreCase);
                // Any rule_bindings key with no planned rule_ref produces one error per extra key.
                foreach (string unexpected in ruleBindings.Properties().Select(property => property.Name).Where(name => !expectedRuleRefs.Contains(name)))
                    errors.Add(areaPath + ".rule_bindings содержит незапланированный rule_ref " + unexpected + ".");
                // Each planned rule with a non-blank rule_ref must have an object binding. Its
                // fields are then compared with the plan entry, its rows are checked, and its
                // strategy requirements are checked.
                foreach (Newtonsoft.Json.Linq.JObject rule in (spec["formula_rules"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>())
                {
                    string ruleRef = rule.Value<string>("rule_ref");
                    if (string.IsNullOrWhiteSpace(ruleRef)) continue;
                    string rulePath = areaPath + ".rule_bindings." + ruleRef;
                    Newtonsoft.Json.Linq.JObject binding = ruleBindings[ruleRef] as Newtonsoft.Json.Linq.JObject;
                    if (binding == null) { errors.Add(rulePath + " отсутствует для formula_rule."); continue; }
                    // Each of the three fields adds its own error when blank, so one empty binding
                    // yields three messages before the mismatch checks add more.
                    foreach (string field in new[] { "rule_ref", "measure_ref", "scope_ref" }) if (string.IsNullOrWhiteSpace(binding.Value<string>(field))) errors.Add(rulePath + "." + field + " обязателен.");
                    // The binding must repeat its own key, ignoring case; a binding stored under
                    // "R1" but naming "R2" fails.
                    if (!string.Equals(binding.Value<string>("rule_ref"), ruleRef, System.StringComparison.OrdinalIgnoreCase)) errors.Add(rulePath + ".rule_ref не совпадает с formula_specs.");
                    if (!string.Equals(binding.Value<string>("measure_ref"), rule.Value<string>("measure_ref"), System.StringComparison.OrdinalIgnoreCase)) errors.Add(rulePath + ".measure_ref не совпадает с formula_specs.");
                    if (!string.Equals(binding.Value<string>("scope_ref"), rule.Value<string>("scope_ref"), System.StringComparison.OrdinalIgnoreCase)) errors.Add(rulePath + ".scope_ref не совпадает с formula_specs.");
                    // Precedence is compared as nullable ints: both absent counts as equal, while
                    // 3 against absent does not.
                    if (binding.Value<int?>("precedence") != rule.Value<int?>("precedence")) errors.Add(rulePath + ".precedence не совпадает с formula_specs.");
                    Newtonsoft.Json.Linq.JArray rows = binding["formula_rows"] as Newtonsoft.Json.Linq.JArray;
                    // A non-array formula_rows is always an error. An empty array passes here and
                    // is judged by the empty-rows check at the end of the rule.
                    if (rows == null) errors.Add(rulePath + ".formula_rows должен быть массивом, допускается пустой только при осознанной manual/not_required стратегии групповых элементов.");
                    else for (int index = 0; index < rows.Count; index++)
                    {
                        Newtonsoft.Json.Linq.JObject row = rows[index] as Newtonsoft.Json.Linq.JObject;
                        string rowPath = rulePath + ".formula_rows[" + index + "]";
                        if (row == null) { errors.Add(rowPath + " должен быть JSON-объектом."); continue; }
                        // i_list must be present and at least 0; -1 or a missing value fails.
                        if (row.Value<int?>("i_list") == null || row.Value<int?>("i_list").Value < 0) errors.Add(rowPath + ".i_list должен быть неотрицательным числом.");
                        Newtonsoft.Json.Linq.JToken uniqueKey = row["session_unique_key"];
                        // Any non-null token whose text is non-blank is accepted, so a number such
                        // as 0 passes as "0".
                        if (uniqueKey == null || uniqueKey.Type == Newtonsoft.Json.Linq.JTokenType.Null || string.IsNullOrWhiteSpace(uniqueKey.ToString())) errors.Add(rowPath + ".session_unique_key обязателен после контрольного чтения.");
                        if (string.IsNullOrWhiteSpace(row.Value<string>("formula"))) errors.Add(rowPath + ".formula обязателен.");
                        Newtonsoft.Json.Linq.JToken selections = row["selections"] as Newtonsoft.Json.Linq.JToken;
                        // Only the token type is checked: {} and [] both pass, a string or a
                        // number does not.
                        if (selections == null || (selections.Type != Newtonsoft.Json.Linq.JTokenType.Object && selections.Type != Newtonsoft.Json.Linq.JTokenType.Array)) errors.Add(rowPath + ".selections должен быть object или array.");
                    }
                    Newtonsoft.Json.Linq.JObject resolvedRequirements = binding["resolved_selection_requirements"] as Newtonsoft.Json.Linq.JObject;
                    // When this object is missing, the lookups below treat every requirement as
                    // unresolved, so each one is also reported as missing.
                    if (resolvedRequirements == null) errors.Add(rulePath + ".resolved_selection_requirements должен быть JSON-объектом, допускается пустой объект.");
                    Newtonsoft.Json.Linq.JObject hierarchyStrategies = binding["hierarchy_strategies"] as Newtonsoft.Json.Linq.JObject;
                    // A missing strategies object likewise makes every required strategy below
                    // fail the allowed-code check.
                    if (hierarchyStrategies == null) errors.Add(rulePath + ".hierarchy_strategies должен быть JSON-объектом, допускается пустой объект.");
                    // requiresHierarchicalCalculation is set when any selection requirement of the
                    // rule's scope covers groups or totals. requiresPhysicalRow is set when any
                    // such requirement has a computing strategy rather than manual or
                    // not_required. Together they decide whether formula_rows may be empty.
                    bool requiresHierarchicalCalculation = false;
                    bool requiresPhysicalRow = false;
                    Newtonsoft.Json.Linq.JObject plannedScope;
                    // A rule whose scope_ref is not among the planned scopes skips all signature
                    // checks. Both flags then stay false, so empty formula_rows will be rejected.
                    if (plannedScopes.TryGetValue(rule.Value<string>("scope_ref") ?? string.Empty, out plannedScope))
                    {
                        foreach (Newtonsoft.Json.Linq.JObject signature in (plannedScope["dictionary_scopes"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
                            .OfType<Newtonsoft.Json.Linq.JObject>())
                        {
                            string dictionaryRef = signature.Value<string>("dictionary_ref");
                            string requirementRef = signature.Value<string>("selection_requirement_ref");
                            // Dictionary scopes without a selection requirement are ignored
                            // entirely, including the strategy check.
                            if (string.IsNullOrWhiteSpace(requirementRef)) continue;
                            Newtonsoft.Json.Linq.JObject resolvedRequirement = resolvedRequirements == null
                                ? null : resolvedRequirements[requirementRef] as Newtonsoft.Json.Linq.JObject;
                            if (resolvedRequirement == null) errors.Add(rulePath + ".resolved_selection_requirements." + requirementRef + " отсутствует.");
                            else
                            {
                                if (string.IsNullOrWhiteSpace(resolvedRequirement.Value<string>("object_code"))) errors.Add(rulePath + ".resolved_selection_requirements." + requirementRef + ".object_code обязателен.");
                                if (string.IsNullOrWhiteSpace(resolvedRequirement.Value<string>("formula_ident"))) errors.Add(rulePath + ".resolved_selection_requirements." + requirementRef + ".formula_ident обязателен.");
                                // The resolved values must match what the earlier stage actually
                                // bound: both object_code and formula_ident, each compared
                                // ignoring case.
                                Newtonsoft.Json.Linq.JObject verifiedRequirement = FindSelectionRequirementRuntimeBinding(plan, requirementRef);
                                if (verifiedRequirement == null) errors.Add(rulePath + ".resolved_selection_requirements." + requirementRef + " не найден в завершенных dictionary_runtime/time_runtime.");
                                else if (!string.Equals(resolvedRequirement.Value<string>("object_code"), verifiedRequirement.Value<string>("object_code"), System.StringComparison.OrdinalIgnoreCase) || !string.Equals(resolvedRequirement.Value<string>("formula_ident"), verifiedRequirement.Value<string>("formula_ident"), System.StringComparison.OrdinalIgnoreCase))
                                    errors.Add(rulePath + ".resolved_selection_requirements." + requirementRef + " не совпадает с фактическим binding предыдущего этапа.");
                            }
                            Newtonsoft.Json.Linq.JObject plannedRequirement;
                            // A strategy is demanded only when the requirement is planned for this
                            // spec and either selects group elements or includes totals.
                            if (plannedRequirements.TryGetValue(requirementRef, out plannedRequirement)
                                && (string.Equals(plannedRequirement.Value<string>("element_scope"), "groups", System.StringComparison.OrdinalIgnoreCase)
                                    || plannedRequirement.Value<bool?>("include_totals") == true))
                            {
                                // Группы и итоги требуют явной стратегии групповых элементов;
                                // manual/not_required - осознанный ответ, а не отсутствие записи.
                                requiresHierarchicalCalculation = true;
                                // Strategies are keyed by the signature's dictionary_ref, not by
                                // the requirement ref, so two requirements on one dictionary share
                                // one strategy entry.
                                Newtonsoft.Json.Linq.JObject strategy = hierarchyStrategies == null
                                    ? null : hierarchyStrategies[dictionaryRef] as Newtonsoft.Json.Linq.JObject;
                                string strategyCode = strategy == null ? null : strategy.Value<string>("strategy");
                                // A missing strategy becomes an empty string below, which is not
                                // in this list and therefore fails.
                                string[] allowedStrategies = { "hierarchy_sum", "hierarchy_average", "hierarchy_max", "hierarchy_min", "custom_formula", "manual", "not_required" };
                                // Matching ignores case: "HIERARCHY_SUM" is accepted and sets
                                // requiresPhysicalRow, while "Manual" is accepted without
                                // demanding a physical row.
                                if (!allowedStrategies.Contains(strategyCode ?? string.Empty, System.StringComparer.OrdinalIgnoreCase))
                                    errors.Add(rulePath + ".hierarchy_strategies." + dictionaryRef + ".strategy должен явно фиксировать допустимую стратегию групповых элементов.");
                                else if (!string.Equals(strategyCode, "manual", System.StringComparison.OrdinalIgnoreCase)
                                    && !string.Equals(strategyCode, "not_required", System.StringComparison.OrdinalIgnoreCase))
                                    requiresPhysicalRow = true;
                            }
                        }
                    }
                    // Empty or missing rows are allowed only when some requirement needed group
                    // handling and every such strategy was manual or not_required. Example: a
                    // groups requirement with strategy "manual" lets [] pass, while
                    // "hierarchy_sum", or no groups requirement at all, makes [] an error. A null
                    // array here adds this error on top of the type error.
                    if ((rows == null || rows.Count == 0) && (!requiresHierarchicalCalculation || requiresPhysicalRow))
                        errors.Add(rulePath + ".formula_rows не может быть пустым для расчетного правила, требующего физическую формулу.");
                }
            }
            // Built from all specs again, so an area bound in the output but absent from every
            // spec is reported, ignoring case.
            var expectedAreaRefs = new System.Collections.Generic.HashSet<string>(GetFormulaSpecs(plan).Select(spec => spec.Value<string>("area_ref")).Where(value => !string.IsNullOrWhiteSpace(value)), System.StringComparer.OrdinalIgnoreCase);
            foreach (string unexpectedArea in areaBindings.Properties().Select(property => property.Name).Where(name => !expectedAreaRefs.Contains(name)))
                errors.Add("stage_output.formula_runtime.area_bindings содержит незапланированную Area " + unexpectedArea + ".");
            // validation may be null here; each of the four flags is handed to RequireBooleanValue
            // with expected value true, and its messages go to the same error list.
            Newtonsoft.Json.Linq.JObject validation = runtime["validation"] as Newtonsoft.Json.Linq.JObject;
            foreach (string flag in new[] { "formula_rows_verified", "formula_selections_verified_or_not_required", "hierarchy_calculation_verified_or_not_required", "all_formula_specs_resolved" })
                RequireBooleanValue(validation, flag, true, "stage_output.formula_runtime.validation", errors);

            return errors;
        }

        /// <summary>
        /// На этапе формул разрешены только операции со строками формул показателей Area.
        /// </summary>
        private static System.Collections.Generic.List<string> ValidateAreaFormulasOperationBoundaries(
            System.Collections.Generic.IEnumerable<AIPreparedModelOperation> stageOperations)
        {
            // The permitted codes come from the registrar and are matched ignoring case.
            System.Collections.Generic.List<string> errors = new System.Collections.Generic.List<string>();
            System.Collections.Generic.HashSet<string> allowed = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                MShGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(),
                MShGnOperationsRegistrar.GetEditAreaMeasureFormulaOperationCode(),
                MShGnOperationsRegistrar.GetDeleteAreaMeasureFormulaOperationCode(),
                MShGnOperationsRegistrar.GetMoveAreaMeasureFormulaOperationCode(),
                MShGnOperationsRegistrar.GetSetAreaMeasureFormulaSelectionsOperationCode(),
                MShGnOperationsRegistrar.GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode()
            };
            // A null sequence is treated as empty, giving an empty error list.
            foreach (AIPreparedModelOperation operation in stageOperations ?? Enumerable.Empty<AIPreparedModelOperation>())
            {
                // Only successfully executed operations with a code are judged, so a failed call
                // of a forbidden operation adds no error.
                if (!IsSuccessfulExecutedOperation(operation) || string.IsNullOrWhiteSpace(operation.OperationCode)) continue;
                // Each forbidden operation adds its own message, so repeats of one code are
                // reported repeatedly.
                if (!allowed.Contains(operation.OperationCode)) errors.Add("Операция " + operation.OperationCode + " запрещена на area_formulas: этап изменяет только строки формул физических показателей.");
            }
            return errors;
        }

        /// <summary>
        /// Каждому физическому Par1..Par12 выдается свой канонический data_code
        /// (#MSH#ParN). Значение development_value в DESIGN-результате канонизируется в null.
        /// </summary>
        private static void NormalizeGeneralParametersNonBlockingFields(
            AIExecutionPlan plan,
            Newtonsoft.Json.Linq.JObject stageOutput,
            System.Collections.Generic.IList<string> notices)
        {
            // Changes the bindings inside stageOutput in place and only appends notices; it never
            // reports errors.
            Newtonsoft.Json.Linq.JObject bindings = stageOutput == null
                ? null
                : stageOutput["parameter_bindings"] as Newtonsoft.Json.Linq.JObject;
            if (bindings == null) return;
            // The properties are copied to a list before the loop, and each item's fields are then
            // rewritten while iterating over that copy.
            foreach (Newtonsoft.Json.Linq.JProperty property in bindings.Properties().ToList())
            {
                Newtonsoft.Json.Linq.JObject item = property.Value as Newtonsoft.Json.Linq.JObject;
                if (item == null) continue;
                string parameterCode = item.Value<string>("parameter_code");
                // The pattern accepts exactly Par1 to Par12 in any case. Par0, Par13 and Par01 are
                // left alone, and their data_code is not touched.
                if (!string.IsNullOrWhiteSpace(parameterCode)
                    && System.Text.RegularExpressions.Regex.IsMatch(
                        parameterCode,
                        @"^Par([1-9]|1[0-2])$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // The input's casing is kept, so "par3" yields "#MSH#par3".
                    string expectedCode = "#MSH#" + parameterCode;
                    // The comparison ignores case, so an existing "#msh#PAR3" for "Par3" is kept
                    // unchanged and produces no notice.
                    if (!string.Equals(item.Value<string>("data_code"), expectedCode, StringComparison.OrdinalIgnoreCase))
                    {
                        item["data_code"] = expectedCode;
                        AddNormalizationNotice(notices,
                            "stage_output.parameter_bindings." + property.Name
                            + ".data_code канонизирован runtime в " + expectedCode
                            + " по фактической позиции " + parameterCode + ".");
                    }
                }
                // An absent property or an explicit null is left as is. Any other value, even 0 or
                // "", is replaced by JSON null; the property stays present.
                if (item["development_value"] != null
                    && item["development_value"].Type != Newtonsoft.Json.Linq.JTokenType.Null)
                {
                    item["development_value"] = Newtonsoft.Json.Linq.JValue.CreateNull();
                    AddNormalizationNotice(notices,
                        "stage_output.parameter_bindings." + property.Name
                        + ".development_value удален из DESIGN-результата как лишнее эксплуатационное поле.");
                }
            }
        }

        /// <summary>
        /// Дополняет inherited_dictionary_refs ссылками из утвержденного контекста
        /// книги/листа. Уже указанные ссылки не отбрасываются.
        /// </summary>
        private static void NormalizeInheritedDictionaryRefs(
            Newtonsoft.Json.Linq.JObject binding,
            System.Collections.Generic.IEnumerable<string> requiredRefs,
            string path,
            System.Collections.Generic.IList<string> notices)
        {
            // Mutates the binding in place; a null binding is silently ignored.
            if (binding == null) return;
            // Required refs are reduced to non-blank values, deduplicated ignoring case, keeping
            // the first spelling.
            System.Collections.Generic.List<string> required = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(requiredRefs ?? System.Linq.Enumerable.Empty<string>(), value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase));
            Newtonsoft.Json.Linq.JArray array = binding["inherited_dictionary_refs"] as Newtonsoft.Json.Linq.JArray;
            // Existing refs get the same cleanup, so the rewritten array, if written, contains no
            // blanks or case-duplicates.
            System.Collections.Generic.List<string> actual = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where((array ?? new Newtonsoft.Json.Linq.JArray()).Values<string>(), value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase));
            // A missing array counts as a change, so the property is created, possibly empty, and
            // a notice is logged. An existing array with duplicates but nothing new to add is left
            // untouched.
            bool changed = array == null;
            foreach (string dictionaryRef in required)
                if (!actual.Contains(dictionaryRef, StringComparer.OrdinalIgnoreCase)) { actual.Add(dictionaryRef); changed = true; }
            if (changed)
            {
                binding["inherited_dictionary_refs"] = new Newtonsoft.Json.Linq.JArray(actual);
                AddNormalizationNotice(notices, path + ".inherited_dictionary_refs дополнен runtime из утвержденного контекста книги/листа.");
            }
        }

        /// <summary>
        /// Matches each workbook of the plan's scope architecture to its runtime binding by
        /// design_ref, then does the same for its worksheets. Context fields are reset to null for
        /// plain workbooks and worksheets, and inherited dictionary refs are filled in. All changes
        /// go into workbookRuntime in place.
        /// </summary>
        private static void NormalizeWorkbookRuntimeNonBlockingFields(
            AIExecutionPlan plan,
            Newtonsoft.Json.Linq.JObject workbookRuntime,
            System.Collections.Generic.IList<string> notices)
        {
            Newtonsoft.Json.Linq.JObject architecture = GetScopeArchitecture(plan);
            Newtonsoft.Json.Linq.JArray workbooks = architecture == null
                ? null : architecture["workbooks"] as Newtonsoft.Json.Linq.JArray;
            Newtonsoft.Json.Linq.JObject bindings = workbookRuntime == null
                ? null : workbookRuntime["workbook_bindings"] as Newtonsoft.Json.Linq.JObject;
            // With no planned workbooks or no runtime bindings there is nothing to align, so
            // nothing is changed and no notice is added.
            if (workbooks == null || bindings == null) return;
            foreach (Newtonsoft.Json.Linq.JObject workbook in workbooks.OfType<Newtonsoft.Json.Linq.JObject>())
            {
                string designRef = workbook.Value<string>("design_ref");
                Newtonsoft.Json.Linq.JObject binding = bindings[designRef] as Newtonsoft.Json.Linq.JObject;
                // Workbooks planned but not bound in the runtime are skipped without a notice.
                if (binding == null) continue;
                string kind = workbook.Value<string>("object_kind");
                string inheritedDictionaryRef = workbook.Value<string>("context_dictionary_ref");
                string path = "stage_output.workbook_runtime.workbook_bindings." + designRef;
                // Only a plain Workbook without a context dictionary has its context fields
                // cleared; a workbook that declares context_dictionary_ref keeps them.
                if (string.Equals(kind, "Workbook", StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrWhiteSpace(inheritedDictionaryRef))
                {
                    // The change flag is computed before overwriting, so the notice appears only
                    // when a field was absent or held a non-null value.
                    bool changed = binding["context_dictionary"] == null
                        || binding["context_dictionary"].Type != Newtonsoft.Json.Linq.JTokenType.Null
                        || binding["instance_selection"] == null
                        || binding["instance_selection"].Type != Newtonsoft.Json.Linq.JTokenType.Null;
                    binding["context_dictionary"] = Newtonsoft.Json.Linq.JValue.CreateNull();
                    binding["instance_selection"] = Newtonsoft.Json.Linq.JValue.CreateNull();
                    if (changed) AddNormalizationNotice(notices, path + ": context_dictionary/instance_selection канонизированы в null для обычного Workbook.");
                }
                // A workbook inherits only its own context dictionary, if it declares one;
                // otherwise an empty requirement still creates a missing array.
                NormalizeInheritedDictionaryRefs(binding,
                    string.IsNullOrWhiteSpace(inheritedDictionaryRef)
                        ? System.Linq.Enumerable.Empty<string>()
                        : new[] { inheritedDictionaryRef },
                    path, notices);
                // If the runtime binding has no worksheets object, every planned worksheet is
                // skipped.
                Newtonsoft.Json.Linq.JObject runtimeWorksheets = binding["worksheets"] as Newtonsoft.Json.Linq.JObject;
                foreach (Newtonsoft.Json.Linq.JObject worksheet in (workbook["worksheets"] as Newtonsoft.Json.Linq.JArray
                    ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>())
                {
                    string worksheetDesignRef = worksheet.Value<string>("design_ref");
                    Newtonsoft.Json.Linq.JObject worksheetBinding = runtimeWorksheets == null
                        ? null : runtimeWorksheets[worksheetDesignRef] as Newtonsoft.Json.Linq.JObject;
                    if (worksheetBinding == null) continue;
                    string worksheetKind = worksheet.Value<string>("object_kind");
                    string worksheetInherited = worksheet.Value<string>("context_dictionary_ref");
                    string worksheetPath = path + ".worksheets." + worksheetDesignRef;
                    // The same reset as for workbooks, applied to plain worksheets that declare no
                    // context dictionary.
                    if (string.Equals(worksheetKind, "Worksheet", StringComparison.OrdinalIgnoreCase)
                        && string.IsNullOrWhiteSpace(worksheetInherited))
                    {
                        bool changed = worksheetBinding["context_dictionary"] == null
                            || worksheetBinding["context_dictionary"].Type != Newtonsoft.Json.Linq.JTokenType.Null
                            || worksheetBinding["instance_selection"] == null
                            || worksheetBinding["instance_selection"].Type != Newtonsoft.Json.Linq.JTokenType.Null;
                        worksheetBinding["context_dictionary"] = Newtonsoft.Json.Linq.JValue.CreateNull();
                        worksheetBinding["instance_selection"] = Newtonsoft.Json.Linq.JValue.CreateNull();
                        if (changed) AddNormalizationNotice(notices, worksheetPath + ": context_dictionary/instance_selection канонизированы в null для обычного Worksheet.");
                    }
                    // A worksheet must list both the workbook's and its own context dictionary;
                    // blanks are dropped by the helper. Example: workbook "D1" and worksheet
                    // without one give ["D1"].
                    NormalizeInheritedDictionaryRefs(worksheetBinding, new[] { inheritedDictionaryRef, worksheetInherited }, worksheetPath, notices);
                }
            }
        }
    }
}
