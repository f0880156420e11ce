/*
 * Checks two parts of an architecture JSON object and appends a readable message to the shared
 * errors list for every problem, continuing past problems instead of throwing. The
 * calculation-design check makes three passes in a fixed order: selection requirements are indexed
 * first, then formula scopes resolve against those requirements, then formula rules resolve
 * against the scopes and against the architecture's variables, dictionaries and areas. Each pass
 * relies on the lookup built by the pass before it. The workbook check indexes workbooks and
 * worksheets, then checks that each area points to a worksheet inside its own workbook and that
 * the context dictionaries those two declare appear among the area's inherited slices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public static partial class AIHighLevelTaskStageCatalog
    {
        /// <summary>
        /// Validates calculation_design against the rest of the architecture. Each message starts
        /// with a JSON-path-like prefix such as architecture.calculation_design.formula_rules[2],
        /// so it can be traced back to the offending item.
        /// </summary>
        private static void ValidateCalculationDesignJson(
            JObject architecture,
            JObject calculationDesign,
            IList<string> errors)
        {
            // The "as JArray" cast yields null both when a key is missing and when it holds a
            // non-array value, so either case counts as "not an array".
            var formulaRules = calculationDesign["formula_rules"] as JArray;
            var formulaScopes = calculationDesign["formula_scopes"] as JArray;
            var selectionRequirements = calculationDesign["selection_requirements"] as JArray;
            if (formulaRules == null) errors.Add("architecture.calculation_design.formula_rules должен быть массивом.");
            if (formulaScopes == null) errors.Add("architecture.calculation_design.formula_scopes должен быть массивом.");
            if (selectionRequirements == null) errors.Add("architecture.calculation_design.selection_requirements должен быть массивом.");
            // All three array errors are recorded before this early return, because each later
            // pass indexes into these arrays.
            if (formulaRules == null || formulaScopes == null || selectionRequirements == null) return;

            // Builds a case-insensitive lookup by design_ref that skips blank refs and treats a
            // missing variables array as empty. Duplicates keep the first object: "Revenue"
            // followed by "revenue" yields one key that maps to the first item.
            var variablesByRef = (architecture["variables"] as JArray ?? new JArray())
                .OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("design_ref")))
                .GroupBy(item => item.Value<string>("design_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Same lookup shape for dictionaries; it resolves selection requirements'
            // dictionary_ref and supplies their dictionary_kind.
            var dictionariesByRef = (architecture["dictionaries"] as JArray ?? new JArray())
                .OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("design_ref")))
                .GroupBy(item => item.Value<string>("design_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Same lookup shape for areas; the rule pass reaches it through a measure's area_ref.
            var areasByRef = (architecture["areas"] as JArray ?? new JArray())
                .OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("design_ref")))
                .GroupBy(item => item.Value<string>("design_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Filled only by this first pass and then read by the formula_scopes pass, which is
            // why requirements must be processed before scopes.
            var requirementsByRef = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < selectionRequirements.Count; index++)
            {
                var prefix = "architecture.calculation_design.selection_requirements[" + index + "]";
                var item = selectionRequirements[index] as JObject;
                // A non-object entry is reported and skipped, so none of its fields are checked.
                if (item == null)
                {
                    errors.Add(prefix + " должен быть объектом.");
                    continue;
                }
                RequireNonEmptyString(item, "requirement_ref", prefix, errors);
                RequireNonEmptyString(item, "dictionary_ref", prefix, errors);
                RequireNonEmptyString(item, "purpose", prefix, errors);
                RequireNonEmptyString(item, "meaning", prefix, errors);
                RequireNonEmptyString(item, "element_scope", prefix, errors);
                RequireNullableStringProperty(item, "time_mode", prefix, errors);
                RequireNullableStringProperty(item, "detail_level", prefix, errors);
                // The value must be an actual JSON boolean; the string "true" or the number 1
                // fails this check.
                if (item["include_totals"] == null || item["include_totals"].Type != JTokenType.Boolean) errors.Add(prefix + ".include_totals должен быть boolean.");
                var requirementRef = item.Value<string>("requirement_ref");
                // The first occurrence of a requirement_ref stays registered; a later duplicate is
                // reported and does not overwrite it.
                if (!string.IsNullOrWhiteSpace(requirementRef) && requirementsByRef.ContainsKey(requirementRef)) errors.Add(prefix + ".requirement_ref должен быть уникальным: " + requirementRef + ".");
                else if (!string.IsNullOrWhiteSpace(requirementRef)) requirementsByRef[requirementRef] = item;
                var dictionaryRef = item.Value<string>("dictionary_ref");
                JObject dictionary;
                // When dictionary_ref is not found, only the reference error is raised and the
                // time-dictionary check below is skipped.
                if (!string.IsNullOrWhiteSpace(dictionaryRef) && !dictionariesByRef.TryGetValue(dictionaryRef, out dictionary)) errors.Add(prefix + ".dictionary_ref не найден в architecture.dictionaries: " + dictionaryRef + ".");
                else if (!string.IsNullOrWhiteSpace(dictionaryRef) && dictionariesByRef.TryGetValue(dictionaryRef, out dictionary))
                {
                    var isTimeDictionary = IsTimeDictionaryKind(dictionary.Value<string>("dictionary_kind"));
                    // A non-blank time_mode or detail_level is an error unless the referenced
                    // dictionary's kind is a time kind. For example, time_mode "fact" on a product
                    // dictionary is rejected.
                    if ((!string.IsNullOrWhiteSpace(item.Value<string>("time_mode")) || !string.IsNullOrWhiteSpace(item.Value<string>("detail_level"))) && !isTimeDictionary)
                    {
                        errors.Add(prefix + ": time_mode/detail_level допустимы только для временного справочника.");
                    }
                }
                var purpose = item.Value<string>("purpose");
                // In this calculation-design context the only accepted purpose is formula_scope,
                // compared without regard to case.
                if (!string.IsNullOrWhiteSpace(purpose) && !string.Equals(purpose, "formula_scope", StringComparison.OrdinalIgnoreCase))
                    errors.Add(prefix + ".purpose для calculation_design должен быть formula_scope.");
                var elementScope = item.Value<string>("element_scope");
                // The allowed values are compared case-insensitively, so "Leaves" passes; a blank
                // value was already reported by RequireNonEmptyString.
                if (!string.IsNullOrWhiteSpace(elementScope) && !new[] { "all", "leaves", "groups", "custom" }.Contains(elementScope, StringComparer.OrdinalIgnoreCase)) errors.Add(prefix + ".element_scope допускает all, leaves, groups или custom.");
                var timeMode = item.Value<string>("time_mode");
                // Only time_mode is restricted to a fixed set here; detail_level is checked only
                // for type and for its time-dictionary use.
                if (!string.IsNullOrWhiteSpace(timeMode) && !new[] { "fact", "plan", "fact_and_plan" }.Contains(timeMode, StringComparer.OrdinalIgnoreCase)) errors.Add(prefix + ".time_mode допускает fact, plan, fact_and_plan или null.");
            }

            // scopesByRef feeds the rule pass, and usedRequirementRefs collects the requirements
            // that any scope actually references, for the unused-requirement report at the end.
            var scopesByRef = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            var usedRequirementRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var scopeIndex = 0; scopeIndex < formulaScopes.Count; scopeIndex++)
            {
                var prefix = "architecture.calculation_design.formula_scopes[" + scopeIndex + "]";
                var scope = formulaScopes[scopeIndex] as JObject;
                if (scope == null)
                {
                    errors.Add(prefix + " должен быть объектом.");
                    continue;
                }
                RequireNonEmptyString(scope, "scope_ref", prefix, errors);
                RequireNonEmptyString(scope, "meaning", prefix, errors);
                var scopeRef = scope.Value<string>("scope_ref");
                if (!string.IsNullOrWhiteSpace(scopeRef) && scopesByRef.ContainsKey(scopeRef)) errors.Add(prefix + ".scope_ref должен быть уникальным: " + scopeRef + ".");
                else if (!string.IsNullOrWhiteSpace(scopeRef)) scopesByRef[scopeRef] = scope;
                var dictionaryScopes = scope["dictionary_scopes"] as JArray;
                // The scope_ref is already registered at this point, so a scope without
                // dictionary_scopes can still be resolved by rules; only its items go unchecked.
                if (dictionaryScopes == null)
                {
                    errors.Add(prefix + ".dictionary_scopes должен быть массивом.");
                    continue;
                }
                // A new set for each scope, so one dictionary may appear in several scopes but
                // only once inside a single scope.
                var dictionaryRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (var scopeItemIndex = 0; scopeItemIndex < dictionaryScopes.Count; scopeItemIndex++)
                {
                    var scopeItemPrefix = prefix + ".dictionary_scopes[" + scopeItemIndex + "]";
                    var scopeItem = dictionaryScopes[scopeItemIndex] as JObject;
                    if (scopeItem == null)
                    {
                        errors.Add(scopeItemPrefix + " должен быть объектом.");
                        continue;
                    }
                    RequireNonEmptyString(scopeItem, "dictionary_ref", scopeItemPrefix, errors);
                    RequireNonEmptyString(scopeItem, "selection_requirement_ref", scopeItemPrefix, errors);
                    var dictionaryRef = scopeItem.Value<string>("dictionary_ref");
                    var requirementRef = scopeItem.Value<string>("selection_requirement_ref");
                    // HashSet.Add returns false for a ref already present, which flags the second
                    // and later repeats, ignoring case.
                    if (!string.IsNullOrWhiteSpace(dictionaryRef) && !dictionaryRefs.Add(dictionaryRef)) errors.Add(scopeItemPrefix + ": один dictionary_ref не должен повторяться внутри formula_scope.");
                    JObject requirement;
                    // Only requirement refs that resolve are marked as used; an unresolved ref is
                    // reported here rather than counted.
                    if (!string.IsNullOrWhiteSpace(requirementRef) && !requirementsByRef.TryGetValue(requirementRef, out requirement)) errors.Add(scopeItemPrefix + ".selection_requirement_ref не найден: " + requirementRef + ".");
                    else if (!string.IsNullOrWhiteSpace(requirementRef) && requirementsByRef.TryGetValue(requirementRef, out requirement))
                    {
                        usedRequirementRefs.Add(requirementRef);
                        // The scope item must restrict the same dictionary that its requirement is
                        // defined for. If the item has dictionary_ref "regions" and its
                        // requirement has "products", this is an error.
                        if (!string.Equals(requirement.Value<string>("dictionary_ref"), dictionaryRef, StringComparison.OrdinalIgnoreCase)) errors.Add(scopeItemPrefix + ": dictionary_ref должен совпадать с dictionary_ref указанного selection_requirement.");
                    }
                }
            }

            // These three collections track duplicate rule refs, the scopes that rules use, and
            // the precedence values already taken for each measure_ref.
            var usedRuleRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var usedScopeRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var precedenceByMeasureRef = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < formulaRules.Count; index++)
            {
                var prefix = "architecture.calculation_design.formula_rules[" + index + "]";
                var rule = formulaRules[index] as JObject;
                if (rule == null)
                {
                    // A non-object rule is reported and skipped, like the non-object entries in
                    // the earlier passes.
                    errors.Add(prefix + " должен быть объектом.");
                    continue;
                }
                RequireNonEmptyString(rule, "rule_ref", prefix, errors);
                RequireNonEmptyString(rule, "measure_ref", prefix, errors);
                RequireNonEmptyString(rule, "calculation_meaning", prefix, errors);
                ValidateStringArray(rule["depends_on"], prefix + ".depends_on", false, errors);
                RequireNonEmptyString(rule, "scope_ref", prefix, errors);
                RequireNullableStringProperty(rule, "user_formula", prefix, errors);
                // Precedence must be a JSON integer of zero or more; a float such as 1.0 fails
                // because its token type is Float, not Integer.
                if (rule["precedence"] == null || rule["precedence"].Type != JTokenType.Integer || rule.Value<int>("precedence") < 0) errors.Add(prefix + ".precedence должен быть целым числом >= 0.");
                var ruleRef = rule.Value<string>("rule_ref");
                if (!string.IsNullOrWhiteSpace(ruleRef) && !usedRuleRefs.Add(ruleRef)) errors.Add(prefix + ".rule_ref должен быть уникальным: " + ruleRef + ".");
                var measureRef = rule.Value<string>("measure_ref");
                JObject measure = null;
                // measure stays null when the ref is unknown, which turns off the area-slice check
                // further down for this rule.
                if (!string.IsNullOrWhiteSpace(measureRef) && !variablesByRef.TryGetValue(measureRef, out measure)) errors.Add(prefix + ".measure_ref не найден в architecture.variables: " + measureRef + ".");
                // Only string entries in depends_on are resolved against variables; entries of any
                // other type are skipped in this loop.
                foreach (var dependencyRef in (rule["depends_on"] as JArray ?? new JArray()).OfType<JValue>().Where(token => token.Type == JTokenType.String).Select(token => (string)token))
                    if (!string.IsNullOrWhiteSpace(dependencyRef) && !variablesByRef.ContainsKey(dependencyRef)) errors.Add(prefix + ".depends_on содержит неизвестный measure_ref: " + dependencyRef + ".");
                var scopeRef = rule.Value<string>("scope_ref");
                JObject scope = null;
                // A scope is counted as used only when a rule's scope_ref resolves to it.
                if (!string.IsNullOrWhiteSpace(scopeRef) && !scopesByRef.TryGetValue(scopeRef, out scope)) errors.Add(prefix + ".scope_ref не найден: " + scopeRef + ".");
                else if (!string.IsNullOrWhiteSpace(scopeRef)) usedScopeRefs.Add(scopeRef);
                // Precedence must be unique per measure, not across all rules. Two rules for
                // measure "m1" that both have precedence 0 flag the second one, while precedence 0
                // on "m1" and "m2" is allowed.
                if (rule["precedence"] != null && rule["precedence"].Type == JTokenType.Integer && !string.IsNullOrWhiteSpace(measureRef))
                {
                    HashSet<int> usedPrecedence;
                    if (!precedenceByMeasureRef.TryGetValue(measureRef, out usedPrecedence))
                    {
                        usedPrecedence = new HashSet<int>();
                        precedenceByMeasureRef[measureRef] = usedPrecedence;
                    }
                    var precedence = rule.Value<int>("precedence");
                    if (!usedPrecedence.Add(precedence)) errors.Add(prefix + ": precedence должен быть уникален в пределах measure_ref=" + measureRef + ".");
                }
                // The area check runs only when both the measure and the scope resolved.
                if (measure != null && scope != null)
                {
                    JObject area;
                    // A missing area_ref becomes an empty-string key, which is never in areasByRef
                    // because blank refs were filtered out, so no check is done for that rule.
                    if (areasByRef.TryGetValue(measure.Value<string>("area_ref") ?? string.Empty, out area))
                    {
                        var dataSlices = area["data_slices"] as JObject;
                        // Dictionaries available to the measure are the union of its area's
                        // explicit and inherited data slices, with blank entries dropped.
                        var availableDictionaryRefs = new HashSet<string>(
                            (dataSlices?["explicit_dictionaries"] as JArray ?? new JArray()).Values<string>()
                                .Concat((dataSlices?["inherited_dictionaries"] as JArray ?? new JArray()).Values<string>())
                                .Where(value => !string.IsNullOrWhiteSpace(value)),
                            StringComparer.OrdinalIgnoreCase);
                        foreach (var scopeItem in (scope["dictionary_scopes"] as JArray ?? new JArray()).OfType<JObject>())
                        {
                            var dictionaryRef = scopeItem.Value<string>("dictionary_ref");
                            // Each dictionary that the rule's scope restricts must be one of the
                            // measure area's slices, otherwise the formula would scope over a
                            // dimension the area does not have.
                            if (!string.IsNullOrWhiteSpace(dictionaryRef) && !availableDictionaryRefs.Contains(dictionaryRef)) errors.Add(prefix + ": formula_scope использует справочник " + dictionaryRef + ", отсутствующий в data_slices Area показателя.");
                        }
                    }
                }
            }
            // With zero rules, any scopes or requirements are pointless; the two loops below also
            // report each of them as unused.
            if (formulaRules.Count == 0 && (formulaScopes.Count > 0 || selectionRequirements.Count > 0)) errors.Add("architecture.calculation_design без formula_rules не должен содержать formula_scopes/selection_requirements.");
            // Checked only after every rule has been seen, because any rule may reference any
            // scope.
            foreach (var key in scopesByRef.Keys.Where(key => !usedScopeRefs.Contains(key))) errors.Add("architecture.calculation_design.formula_scopes содержит неиспользуемый scope_ref: " + key + ".");
            // A requirement counts as used only if a scope item resolved to it in the scope pass.
            foreach (var key in requirementsByRef.Keys.Where(key => !usedRequirementRefs.Contains(key))) errors.Add("architecture.calculation_design.selection_requirements содержит неиспользуемый requirement_ref: " + key + ".");
        }

        /// <summary>
        /// Checks that workbooks, worksheets and areas fit together; items that are not objects are
        /// skipped without an error.
        /// </summary>
        private static void ValidateWorkbookSheetArchitectureJson(JObject architecture, IList<string> errors)
        {
            // A null architecture produces no errors at all.
            if (architecture == null) return;
            // Known dictionary design_refs, passed to each context-object check.
            var dictionaryRefs = new HashSet<string>(
                (architecture["dictionaries"] as JArray ?? new JArray()).OfType<JObject>()
                    .Select(item => item.Value<string>("design_ref"))
                    .Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);
            // Later workbooks with the same design_ref overwrite earlier ones here (last wins),
            // unlike the first-wins lookups in the calculation check.
            var workbooksByRef = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            // Keyed by worksheet design_ref across all workbooks, with the owning workbook stored
            // alongside so an area's pair can be checked for consistency.
            var worksheetsByRef = new Dictionary<string, Tuple<JObject, JObject>>(StringComparer.OrdinalIgnoreCase);

            var workbooks = architecture["workbooks"] as JArray ?? new JArray();
            for (var workbookIndex = 0; workbookIndex < workbooks.Count; workbookIndex++)
            {
                var workbook = workbooks[workbookIndex] as JObject;
                if (workbook == null) continue;
                var workbookPrefix = "architecture.workbooks[" + workbookIndex + "]";
                // At workbook level the flag is false and no parent is given; worksheets below
                // pass true and their owning workbook.
                ValidateWorkbookSheetContextObject(
                    workbook,
                    false,
                    null,
                    workbookPrefix,
                    dictionaryRefs,
                    errors);
                var workbookRef = workbook.Value<string>("design_ref");
                if (!string.IsNullOrWhiteSpace(workbookRef)) workbooksByRef[workbookRef] = workbook;
                var worksheets = workbook["worksheets"] as JArray ?? new JArray();
                for (var worksheetIndex = 0; worksheetIndex < worksheets.Count; worksheetIndex++)
                {
                    var worksheet = worksheets[worksheetIndex] as JObject;
                    if (worksheet == null) continue;
                    var worksheetPrefix = workbookPrefix + ".worksheets[" + worksheetIndex + "]";
                    ValidateWorkbookSheetContextObject(
                        worksheet,
                        true,
                        workbook,
                        worksheetPrefix,
                        dictionaryRefs,
                        errors);
                    var worksheetRef = worksheet.Value<string>("design_ref");
                    // A worksheet ref reused in a later workbook replaces the earlier pair, so an
                    // area can then match only the later workbook.
                    if (!string.IsNullOrWhiteSpace(worksheetRef)) worksheetsByRef[worksheetRef] = Tuple.Create(workbook, worksheet);
                }
            }

            var areas = architecture["areas"] as JArray ?? new JArray();
            for (var areaIndex = 0; areaIndex < areas.Count; areaIndex++)
            {
                var area = areas[areaIndex] as JObject;
                if (area == null) continue;
                var areaPrefix = "architecture.areas[" + areaIndex + "]";
                var workbookRef = area.Value<string>("workbook_ref");
                var worksheetRef = area.Value<string>("worksheet_ref");
                JObject workbook;
                // A null workbook_ref is looked up as an empty string, which is never a key, so it
                // is reported as not found with the text "null".
                if (!workbooksByRef.TryGetValue(workbookRef ?? string.Empty, out workbook))
                {
                    errors.Add(areaPrefix + ".workbook_ref не найден в architecture.workbooks: " + (workbookRef ?? "null") + ".");
                    continue;
                }
                Tuple<JObject, JObject> worksheetContext;
                // ReferenceEquals requires the worksheet to belong to the very workbook object
                // that the area names. For example, an area naming workbook "wb1" with a worksheet
                // that lives in "wb2" is rejected.
                if (!worksheetsByRef.TryGetValue(worksheetRef ?? string.Empty, out worksheetContext) || !ReferenceEquals(worksheetContext.Item1, workbook))
                {
                    errors.Add(areaPrefix + ".worksheet_ref не найден внутри указанной книги: " + (worksheetRef ?? "null") + ".");
                    continue;
                }
                var dataSlices = area["data_slices"] as JObject;
                // Explicit and inherited slice refs are gathered into case-insensitive sets, with
                // blank entries dropped.
                var explicitRefs = new HashSet<string>(
                    ((dataSlices?["explicit_dictionaries"] as JArray) ?? new JArray()).Values<string>()
                    .Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
                var inheritedRefs = new HashSet<string>(
                    ((dataSlices?["inherited_dictionaries"] as JArray) ?? new JArray()).Values<string>()
                    .Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
                // The context dictionaries of the workbook and the worksheet, with blanks removed
                // and case-insensitive duplicates merged, so a ref declared at both levels is
                // checked once.
                foreach (var contextRef in new[] { workbook.Value<string>("context_dictionary_ref"), worksheetContext.Item2.Value<string>("context_dictionary_ref") }
                    .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // A context dictionary must arrive only through inheritance. Listing it in
                    // explicit_dictionaries is an error, and leaving it out of
                    // inherited_dictionaries is a separate error; both can fire for the same ref.
                    if (explicitRefs.Contains(contextRef)) errors.Add(areaPrefix + ".data_slices.explicit_dictionaries дублирует наследуемый контекстный справочник " + contextRef + ".");
                    if (!inheritedRefs.Contains(contextRef)) errors.Add(areaPrefix + ".data_slices.inherited_dictionaries должен содержать контекстный справочник " + contextRef + ".");
                }
            }
        }

    }
}
