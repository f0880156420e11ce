/*
 * Checks a workbook or worksheet binding JSON against its architecture object and the runtime
 * output of earlier stages, appending path-prefixed messages to the caller's error list instead of
 * throwing. ValidateWorkbookSheetRuntimeBinding checks the shared fields and the parent workbook
 * for worksheets. For dictionary-backed kinds it matches the context dictionary code against
 * either the time runtime or the dictionary runtime, then passes the instance selection to
 * ValidateWorkbookSheetInstanceSelection. It finishes with the inherited dictionary references.
 * Every failing rule adds its own message, so one binding can yield several.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// The path argument is the prefix used in every message. Only the early return on a
        /// missing inherited array stops the remaining checks.
        /// </summary>
        private static void ValidateWorkbookSheetRuntimeBinding(JObject architectureObject, JObject binding, bool isWorksheet, JObject parentWorkbookBinding, IEnumerable<string> inheritedParentContexts, IDictionary<string, JObject> dictionaryArchitectures, JObject dictionaryRuntime, JObject timeRuntime, string path, IList<string> errors)
        {
            // A key that is absent, null or whitespace counts as missing.
            foreach (var key in new[] { "object_code", "formula_ident", "name" })
                if (string.IsNullOrWhiteSpace(binding.Value<string>(key))) errors.Add(path + "." + key + " обязателен.");

            var objectKind = architectureObject.Value<string>("object_kind");
            // If both kinds are absent, string.Equals treats two nulls as equal, so no error is
            // added here.
            if (!string.Equals(binding.Value<string>("object_kind"), objectKind, StringComparison.OrdinalIgnoreCase))
                errors.Add(path + ".object_kind не совпадает с architecture.");

            var action = binding.Value<string>("resolution_action");
            // A missing action fails too, because the case-insensitive comparer never matches null
            // against a listed value.
            if (!new[] { "created", "reused", "modified" }.Contains(action, StringComparer.OrdinalIgnoreCase))
                errors.Add(path + ".resolution_action допускает created, reused или modified.");

            if (isWorksheet)
            {
                // A worksheet with no parent binding compares against null. The blank check below
                // still reports it, since an absent code would otherwise equal that null.
                var parentCode = parentWorkbookBinding == null ? null : parentWorkbookBinding.Value<string>("object_code");
                if (string.IsNullOrWhiteSpace(binding.Value<string>("parent_workbook_code")) ||
                    !string.Equals(binding.Value<string>("parent_workbook_code"), parentCode, StringComparison.OrdinalIgnoreCase))
                    errors.Add(path + ".parent_workbook_code не совпадает с фактической родительской книгой.");
            }

            // Whether a dictionary is expected follows the architecture kind, not the binding's
            // own object_kind. A mismatched binding kind is therefore still checked by the
            // architecture's rules.
            bool hasDictionary = string.Equals(objectKind, isWorksheet ? "WorksheetWithDic" : "WorkbookWithDic", StringComparison.OrdinalIgnoreCase);
            var architectureDictionaryRef = architectureObject.Value<string>("context_dictionary_ref");
            var contextDictionaryBinding = binding["context_dictionary"] as JObject;
            var selectionObject = binding["instance_selection"] as JObject;

            if (!hasDictionary)
            {
                // The key must be present and hold an explicit JSON null. An omitted key is
                // reported just like a non-null value.
                if (binding["context_dictionary"] == null || binding["context_dictionary"].Type != JTokenType.Null)
                    errors.Add(path + ".context_dictionary должен быть null для обычного объекта.");
                if (binding["instance_selection"] == null || binding["instance_selection"].Type != JTokenType.Null)
                    errors.Add(path + ".instance_selection должен быть null для обычного объекта.");
            }
            else
            {
                // Any non-object value here, including null, is reported. Instance selection is
                // still checked below.
                if (contextDictionaryBinding == null)
                    errors.Add(path + ".context_dictionary должен быть объектом.");
                else
                {
                    if (!string.Equals(contextDictionaryBinding.Value<string>("design_ref"), architectureDictionaryRef, StringComparison.OrdinalIgnoreCase))
                        errors.Add(path + ".context_dictionary.design_ref не совпадает с architecture.context_dictionary_ref.");
                    var dictionaryCode = contextDictionaryBinding.Value<string>("object_code");
                    if (string.IsNullOrWhiteSpace(dictionaryCode))
                        errors.Add(path + ".context_dictionary.object_code обязателен.");

                    JObject dictionaryArchitecture;
                    // A missing architecture ref is looked up as an empty string so that no null
                    // key is passed to TryGetValue.
                    if (!dictionaryArchitectures.TryGetValue(architectureDictionaryRef ?? string.Empty, out dictionaryArchitecture))
                        errors.Add(path + ": context_dictionary_ref отсутствует в architecture.dictionaries.");
                    else if (IsTimeDictionaryKind(dictionaryArchitecture.Value<string>("dictionary_kind")))
                    {
                        // Time dictionaries are checked against the single dictionary in
                        // time_runtime, and all other kinds against dictionary_runtime keyed by
                        // the ref. An absent runtime stage is reported as an error rather than
                        // skipped.
                        var dictionary = timeRuntime == null ? null : timeRuntime["dictionary"] as JObject;
                        if (dictionary == null)
                            errors.Add(path + " требует завершенный stage_output.time_runtime.");
                        else if (!string.Equals(dictionaryCode, dictionary.Value<string>("object_code"), StringComparison.OrdinalIgnoreCase))
                            errors.Add(path + ".context_dictionary.object_code не совпадает с time_runtime.");
                    }
                    else
                    {
                        var bindings = dictionaryRuntime == null ? null : dictionaryRuntime["dictionary_bindings"] as JObject;
                        var dictionary = bindings == null ? null : bindings[architectureDictionaryRef] as JObject;
                        if (dictionary == null)
                            errors.Add(path + " требует dictionary_runtime для " + architectureDictionaryRef + ".");
                        else if (!string.Equals(dictionaryCode, dictionary.Value<string>("object_code"), StringComparison.OrdinalIgnoreCase))
                            errors.Add(path + ".context_dictionary.object_code не совпадает с dictionary_runtime.");
                    }
                }
                // When context_dictionary is not an object, the expected code is null. The
                // selection's dictionary_code check then always fails, because a blank code is
                // rejected outright.
                ValidateWorkbookSheetInstanceSelection(architectureObject["instance_scope"] as JObject, selectionObject, contextDictionaryBinding == null ? null : contextDictionaryBinding.Value<string>("object_code"), path + ".instance_selection", errors);
            }

            var inherited = binding["inherited_dictionary_refs"] as JArray;
            if (inherited == null)
            {
                // Returning here skips the comparison of expected references, which needs a real
                // array.
                errors.Add(path + ".inherited_dictionary_refs должен быть строковым массивом.");
                return;
            }
            // Blank entries are dropped, and matching is case-insensitive, so "Regions" satisfies
            // "regions".
            var inheritedSet = new HashSet<string>(inherited.Values<string>().Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
            // The expected set is the parent contexts plus this object's own ref, with duplicates
            // removed. For example, parents ["regions"] and own ref "products" require both
            // entries.
            var expectedReferences = (inheritedParentContexts ?? Enumerable.Empty<string>())
                .Concat(string.IsNullOrWhiteSpace(architectureDictionaryRef) ? Enumerable.Empty<string>() : new[] { architectureDictionaryRef })
                .Distinct(StringComparer.OrdinalIgnoreCase);
            // Only missing references are reported. Extra entries in the binding's array are
            // accepted.
            foreach (var reference in expectedReferences)
                if (!inheritedSet.Contains(reference))
                    errors.Add(path + ".inherited_dictionary_refs должен содержать " + reference + ".");
        }

        /// <summary>
        /// Expects the architecture's instance_scope, the binding's selection object and the
        /// context dictionary code that was resolved for this binding.
        /// </summary>
        private static void ValidateWorkbookSheetInstanceSelection(JObject architectureScope, JObject selection, string expectedDictionaryCode, string path, IList<string> errors)
        {
            if (selection == null)
            {
                errors.Add(path + " должен быть JSON-объектом для объекта со справочником.");
                return;
            }

            // A missing scope gives a null architecture mode. Because source must be one of the
            // six listed values and equal to mode, a selection can never pass both checks in that
            // case.
            var architectureMode = architectureScope == null ? null : architectureScope.Value<string>("mode");
            var mode = selection.Value<string>("mode");
            if (!string.Equals(mode, architectureMode, StringComparison.OrdinalIgnoreCase))
                errors.Add(path + ".mode не совпадает с architecture.instance_scope.mode.");
            var selectionSource = selection.Value<string>("source");
            // The six sources double as the allowed modes, since source must equal mode
            // case-insensitively.
            if (!new[] { "user_list", "web_research_list", "hierarchy_leaves", "all_elements", "runtime_selection", "dependent_on_parent_context" }.Contains(selectionSource, StringComparer.OrdinalIgnoreCase))
                errors.Add(path + ".source имеет недопустимое значение.");
            else if (!string.Equals(selectionSource, mode, StringComparison.OrdinalIgnoreCase))
                errors.Add(path + ".source должен совпадать с фактически реализованным mode.");
            // Both blank and mismatched codes produce the same message.
            if (string.IsNullOrWhiteSpace(selection.Value<string>("dictionary_code")) ||
                !string.Equals(selection.Value<string>("dictionary_code"), expectedDictionaryCode, StringComparison.OrdinalIgnoreCase))
                errors.Add(path + ".dictionary_code не совпадает с контекстным справочником.");
            if (string.IsNullOrWhiteSpace(selection.Value<string>("selection_fingerprint")))
                errors.Add(path + ".selection_fingerprint обязателен после контрольного чтения GnSelection.");

            // The key must exist. An explicit null passes, but an omitted key or a number does
            // not.
            var savedSelectionCode = selection["saved_selection_code"];
            if (savedSelectionCode == null || (savedSelectionCode.Type != JTokenType.String && savedSelectionCode.Type != JTokenType.Null))
                errors.Add(path + ".saved_selection_code должен иметь тип string или null.");
            var verificationStatus = selection.Value<string>("verification_status");
            if (!new[] { "verified_nonempty", "verified_empty", "not_evaluable_in_development_context" }.Contains(verificationStatus, StringComparer.OrdinalIgnoreCase))
                errors.Add(path + ".verification_status имеет недопустимое значение.");
            // Reading the flags as nullable booleans separates an absent value from false, so a
            // missing flag gets its own type error.
            var allAppliedValue = selection.Value<bool?>("all_source_values_applied");
            var dynamicRuleValue = selection.Value<bool?>("dynamic_rule");
            if (!allAppliedValue.HasValue) errors.Add(path + ".all_source_values_applied должен быть boolean.");
            if (!dynamicRuleValue.HasValue) errors.Add(path + ".dynamic_rule должен быть boolean.");
            // A missing flag counts as false here. For example, mode user_list with no
            // all_source_values_applied yields both the boolean error and this one.
            if ((string.Equals(mode, "user_list", StringComparison.OrdinalIgnoreCase) || string.Equals(mode, "web_research_list", StringComparison.OrdinalIgnoreCase)) && !allAppliedValue.GetValueOrDefault())
                errors.Add(path + ".all_source_values_applied должен быть true для полного исходного списка.");
            // The same double report applies to dynamic_rule for the two dynamic modes. Other
            // modes accept either value.
            if ((string.Equals(mode, "runtime_selection", StringComparison.OrdinalIgnoreCase) || string.Equals(mode, "dependent_on_parent_context", StringComparison.OrdinalIgnoreCase)) && !dynamicRuleValue.GetValueOrDefault())
                errors.Add(path + ".dynamic_rule должен быть true для динамического отбора.");
        }
    }
}
