/*
 * Validates JSON produced by an AI model-design workflow against the scope execution plan, with a
 * focus on the general_parameters stage and its time parameters. Saved-selection helpers check
 * whether a hierarchy selection with a given name covers a whole hierarchy or only its bottom
 * descendants, by matching the exact shape of its rule list. The stage-output validators compare
 * parameter_bindings with the roles required by time_design.business_mode. They also reject
 * executed operations that edit parameters beyond those bindings. Each validator returns or fills
 * a list of readable error strings instead of throwing, and the plan readers return null whenever
 * a node along the path is absent.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Returns true if any saved selection has a name equal to expectedName, compared
        /// case-insensitively after both pass through NormalizeTechnicalName, and also has the
        /// single-rule whole-hierarchy shape for hierarchyCode. A null array is treated as empty,
        /// so the result is false, and entries that are not JSON objects are skipped.
        /// </summary>
        private static bool HasHierarchyAllSavedSelection(JArray savedSelections, string hierarchyCode, string expectedName)
        {
            return (savedSelections ?? new JArray()).OfType<JObject>().Select(selection => new
            {
                Selection = selection,
                SelectionName = GetSavedSelectionName(selection)
            }).Any(candidate => string.Equals(NormalizeTechnicalName(candidate.SelectionName), NormalizeTechnicalName(expectedName), StringComparison.OrdinalIgnoreCase) && IsHierarchyAllSelection(candidate.Selection, hierarchyCode));
        }

        /// <summary>
        /// Same search as HasHierarchyAllSavedSelection, except the matched selection must have the
        /// two-rule leaves shape checked by IsHierarchyLeavesSelection.
        /// </summary>
        private static bool HasHierarchyLeavesSavedSelection(JArray savedSelections, string hierarchyCode, string expectedName)
        {
            return (savedSelections ?? new JArray()).OfType<JObject>().Select(selection => new
            {
                Selection = selection,
                SelectionName = GetSavedSelectionName(selection)
            }).Any(candidate => string.Equals(NormalizeTechnicalName(candidate.SelectionName), NormalizeTechnicalName(expectedName), StringComparison.OrdinalIgnoreCase) && IsHierarchyLeavesSelection(candidate.Selection, hierarchyCode));
        }

        /// <summary>
        /// A whole-hierarchy selection has exactly one rule: Action TO, OperationType HIERARCHY, a
        /// HierCode equal to hierarchyCode after trimming and ignoring case, and no Values or
        /// SelCode. A selection with zero rules or with extra rules is rejected at once.
        /// </summary>
        private static bool IsHierarchyAllSelection(JObject selection, string hierarchyCode)
        {
            JArray savedRules = GetPropertyIgnoreCase(selection, "Rules") as JArray;
            if (savedRules == null || savedRules.Count != 1)
                return false;

            JObject rule = savedRules[0] as JObject;
            return IsSelectionCode(rule, "Action", "TO")
                && IsSelectionCode(rule, "OperationType", "HIERARCHY")
                && string.Equals(GetNormalizedCode(rule, "HierCode"), NormalizeCode(hierarchyCode), StringComparison.OrdinalIgnoreCase)
                && IsNullSelectionSource(GetPropertyIgnoreCase(rule, "Values"))
                && IsNullSelectionSource(GetPropertyIgnoreCase(rule, "SelCode"));
        }

        /// <summary>
        /// A leaves selection has exactly two rules for the same hierarchy. One is a TO HIERARCHY
        /// rule and the other a TO BOTTOMDESCENDANTS rule, and neither may have Values or SelCode.
        /// The rules may appear in either order, because each one is found by its own search.
        /// </summary>
        private static bool IsHierarchyLeavesSelection(JObject selection, string hierarchyCode)
        {
            JArray savedRules = GetPropertyIgnoreCase(selection, "Rules") as JArray;
            if (savedRules == null || savedRules.Count != 2)
                return false;

            // Normalized once so both rule searches compare against the same trimmed code.
            string expectedHierarchyCode = NormalizeCode(hierarchyCode);
            JObject parentRule = savedRules.OfType<JObject>().FirstOrDefault(rule => IsSelectionCode(rule, "Action", "TO")
                && IsSelectionCode(rule, "OperationType", "HIERARCHY")
                && string.Equals(GetNormalizedCode(rule, "HierCode"), expectedHierarchyCode, StringComparison.OrdinalIgnoreCase)
                && IsNullSelectionSource(GetPropertyIgnoreCase(rule, "Values"))
                && IsNullSelectionSource(GetPropertyIgnoreCase(rule, "SelCode")));
            JObject terminalRule = savedRules.OfType<JObject>().FirstOrDefault(rule => IsSelectionCode(rule, "Action", "TO")
                && IsSelectionCode(rule, "OperationType", "BOTTOMDESCENDANTS")
                && string.Equals(GetNormalizedCode(rule, "HierCode"), expectedHierarchyCode, StringComparison.OrdinalIgnoreCase)
                && IsNullSelectionSource(GetPropertyIgnoreCase(rule, "Values"))
                && IsNullSelectionSource(GetPropertyIgnoreCase(rule, "SelCode")));

            // Both rule kinds must be found, and as two separate objects, so a single rule can
            // never count as both halves of the pair.
            if (parentRule == null || terminalRule == null || ReferenceEquals(parentRule, terminalRule))
                return false;

            // The terminal rule must not have IsIcl switched on. Only a boolean true or a nonzero
            // integer counts as on. A missing or null token, false, 0, or any other token type
            // such as the string "true" counts as off, so the selection is still accepted.
            JToken isIclToken = GetPropertyIgnoreCase(terminalRule, "IsIcl");
            bool isIclEnabled = isIclToken != null && isIclToken.Type != JTokenType.Null && ((isIclToken.Type == JTokenType.Boolean && isIclToken.Value<bool>())
                || (isIclToken.Type == JTokenType.Integer && isIclToken.Value<int>() != 0));
            return !isIclEnabled;
        }

        /// <summary>
        /// Compares one property of a rule with an expected code after both are normalized. A
        /// missing property normalizes to null and never equals a non-blank expected code.
        /// </summary>
        private static bool IsSelectionCode(JObject source, string propertyName, string expected)
        {
            return string.Equals(GetNormalizedCode(source, propertyName), NormalizeCode(expected), StringComparison.OrdinalIgnoreCase);
        }

        private static string GetNormalizedCode(JObject source, string propertyName)
        {
            return NormalizeCode(GetPropertyIgnoreCase(source, propertyName));
        }

        /// <summary>
        /// Turns a token or a plain value into a trimmed string, or into null when it is empty. A
        /// JValue gives its raw value, so the string "  to " becomes "to". Any other token, such as
        /// an array, is compared by its compact JSON text.
        /// </summary>
        private static string NormalizeCode(object value)
        {
            if (value is JToken token)
            {
                if (token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                    return null;
                value = token is JValue jValue
                    ? jValue.Value
                    : token.ToString(Formatting.None);
            }

            // Convert.ToString gives an empty string for a null object, and the whitespace check
            // below turns that into null.
            string converted = Convert.ToString(value);
            return string.IsNullOrWhiteSpace(converted) ? null : converted.Trim();
        }

        /// <summary>
        /// Treats an absent property, an explicit JSON null and an undefined token the same way, so
        /// a rule may either omit Values or SelCode or set them to null.
        /// </summary>
        private static bool IsNullSelectionSource(JToken token)
        {
            return token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined;
        }

        /// <summary>
        /// Wraps the stage ids in a plan that carries only RequiredStages, so the catalog can
        /// derive the completion criteria. A null sequence gives a plan with an empty stage list.
        /// </summary>
        private static List<string> BuildTaskCompletionCriteria(IEnumerable<string> requiredStageIds)
        {
            var plan = new AIHighLevelTaskExecutionPlan
            {
                RequiredStages = (requiredStageIds ?? Enumerable.Empty<string>()).ToList()
            };
            return AIHighLevelTaskStageCatalog.GetTaskCompletionCriteria(plan);
        }

        /// <summary>
        /// Reads ScopeExecutionPlan.architecture. It returns null when the plan or its scope plan
        /// is missing, or when the node is not an object.
        /// </summary>
        private static JObject GetScopeArchitecture(AIExecutionPlan plan)
        {
            return plan?.ScopeExecutionPlan == null ? null : plan.ScopeExecutionPlan["architecture"] as JObject;
        }

        private static JObject GetScopeTimeDesign(AIExecutionPlan plan)
        {
            var architecture = GetScopeArchitecture(plan);
            return architecture == null ? null : architecture["time_design"] as JObject;
        }

        /// <summary>
        /// Only these three literal kinds count as time dictionaries, compared without regard to
        /// case.
        /// </summary>
        private static bool IsTimeDictionaryKind(string value)
        {
            return string.Equals(value, "system_periods", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "system_days", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "user_time_dictionary", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps business_mode to the time roles that must be bound. For example, fact_and_plan
        /// needs three dates, plan_only or fact_only need two, and any other mode, or none, returns
        /// an empty list so the caller can fall back to whatever roles are present.
        /// </summary>
        private static List<string> GetRequiredTimeParameterRoles(string businessMode)
        {
            if (string.Equals(businessMode, "fact_and_plan", StringComparison.OrdinalIgnoreCase))
                return new List<string> { "horizon_start", "plan_start", "horizon_end" };
            if (string.Equals(businessMode, "plan_only", StringComparison.OrdinalIgnoreCase)
                || string.Equals(businessMode, "fact_only", StringComparison.OrdinalIgnoreCase))
                return new List<string> { "horizon_start", "horizon_end" };
            return new List<string>();
        }

        /// <summary>
        /// Checks stage_output.parameter_bindings against the time design. If the bindings are
        /// missing, it stops after a single error, because every later check reads them. Otherwise
        /// it collects every problem it finds instead of stopping at the first one.
        /// </summary>
        private static List<string> ValidateGeneralParametersStageOutput(AIExecutionPlan plan, JObject stageOutput)
        {
            var errors = new List<string>();
            var timeDesign = GetScopeTimeDesign(plan);
            string businessMode = timeDesign?.Value<string>("business_mode");
            var bindings = stageOutput?["parameter_bindings"] as JObject;
            if (bindings == null)
            {
                errors.Add("stage_output.parameter_bindings должен быть JSON-объектом.");
                return errors;
            }

            // Without a recognized business_mode, the roles actually present become the required
            // set. In that case the extra-role check below can never fire, and an empty bindings
            // object is the only failure at this level.
            var requiredRoles = GetRequiredTimeParameterRoles(businessMode);
            if (requiredRoles.Count == 0)
            {
                requiredRoles = bindings.Properties().Select(property => property.Name).ToList();
                if (requiredRoles.Count == 0)
                    errors.Add("parameter_bindings должен содержать хотя бы одну семантическую роль.");
            }
            // When a mode is known, any bound role outside its list is reported. For example,
            // plan_start under plan_only is flagged as extra, with "standalone" shown if the mode
            // is null.
            foreach (string role in bindings.Properties().Select(property => property.Name).Where(role => !requiredRoles.Contains(role, StringComparer.OrdinalIgnoreCase)))
                errors.Add($"parameter_bindings содержит лишнюю активную роль '{role}', не требуемую business_mode={businessMode ?? "standalone"}.");

            // Both sets ignore case, so Par1 and par1 bound to two roles are reported as reusing
            // the same position.
            var parameterCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var formulaIdents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each required role is checked in full. A missing binding adds one error and skips
            // the field checks for that role.
            foreach (string role in requiredRoles)
            {
                var binding = bindings[role] as JObject;
                string path = $"stage_output.parameter_bindings.{role}";
                if (binding == null) { errors.Add($"{path} отсутствует."); continue; }
                string code = binding.Value<string>("parameter_code");
                // Accepts Par1 through Par12 only: "Par10" matches the second alternative, while
                // "Par0", "Par13" and "Par01" fail the pattern.
                if (string.IsNullOrWhiteSpace(code) || !Regex.IsMatch(code, "^Par([1-9]|1[0-2])$", RegexOptions.IgnoreCase))
                    errors.Add($"{path}.parameter_code допускает только Par1–Par12.");
                else if (!parameterCodes.Add(code))
                    errors.Add($"{path}.parameter_code повторно использует позицию {code}.");
                string formulaIdent = binding.Value<string>("formula_ident");
                if (string.IsNullOrWhiteSpace(formulaIdent)) errors.Add($"{path}.formula_ident обязателен.");
                else if (!formulaIdents.Add(formulaIdent)) errors.Add($"{path}.formula_ident должен быть уникальным.");
                string dataCode = binding.Value<string>("data_code");
                // The expected data code is the literal prefix "#MSH#" followed by the parameter
                // code as written, so Par3 must pair with #MSH#Par3, ignoring case.
                string expectedDataCode = string.IsNullOrWhiteSpace(code) ? null : "#MSH#" + code;
                if (string.IsNullOrWhiteSpace(dataCode)) errors.Add($"{path}.data_code обязателен для использования параметра в Expression.");
                else if (!string.IsNullOrWhiteSpace(expectedDataCode) && !string.Equals(dataCode, expectedDataCode, StringComparison.OrdinalIgnoreCase)) errors.Add($"{path}.data_code должен быть равен {expectedDataCode} для фактической позиции {code}.");
                if (string.IsNullOrWhiteSpace(binding.Value<string>("name"))) errors.Add($"{path}.name обязателен.");
                if (!string.Equals(binding.Value<string>("data_type"), "DATE", StringComparison.OrdinalIgnoreCase)) errors.Add($"{path}.data_type должен быть DATE.");
                // rights must be exactly 1 or 2. A missing or null value gives a null int and is
                // reported.
                int? rights = binding.Value<int?>("rights");
                if (rights != 1 && rights != 2) errors.Add($"{path}.rights допускает только 1 или 2 для активного параметра.");
                if (binding.Value<bool?>("visible") != true) errors.Add($"{path}.visible должен быть true для требуемой роли.");
                string action = binding.Value<string>("resolution_action");
                if (!string.Equals(action, "reused", StringComparison.OrdinalIgnoreCase) && !string.Equals(action, "reconfigured", StringComparison.OrdinalIgnoreCase)) errors.Add($"{path}.resolution_action допускает reused или reconfigured.");
                // Any non-null development_value is rejected, because this stage designs only the
                // parameter structure and not its value.
                if (binding["development_value"] != null && binding["development_value"].Type != JTokenType.Null)
                    errors.Add($"{path}.development_value запрещен в DESIGN: проектируется только структура параметра, без значения версии.");
            }
            return errors;
        }

        /// <summary>
        /// Returns true when any subcontract whose stage_id is general_parameters sets
        /// user_defined_details.deactivate_unrequired_parameters to exactly true. A missing, null
        /// or false flag, or no such subcontract, leaves deactivation forbidden.
        /// </summary>
        private static bool IsGeneralParameterDeactivationAllowed(AIExecutionPlan plan)
        {
            JObject scopePlan = plan == null ? null : plan.ScopeExecutionPlan;
            JArray subcontracts = scopePlan == null ? null : scopePlan["subcontracts"] as JArray;
            foreach (JObject subcontract in (subcontracts ?? new JArray()).OfType<JObject>())
            {
                if (!string.Equals(subcontract.Value<string>("stage_id"), "general_parameters", StringComparison.OrdinalIgnoreCase))
                    continue;
                JObject details = subcontract["user_defined_details"] as JObject;
                if (details != null && details.Value<bool?>("deactivate_unrequired_parameters") == true)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the operations executed in this stage against the current bindings. Only
        /// operations that IsSuccessfulExecutedOperation accepts are inspected. Without bindings
        /// there is nothing to compare against, so the method returns no errors.
        /// </summary>
        private static List<string> ValidateGeneralParametersMutationBoundaries(AIExecutionPlan plan, JObject stageOutput, IEnumerable<AIPreparedModelOperation> stageOperations)
        {
            var errors = new List<string>();
            var bindings = stageOutput?["parameter_bindings"] as JObject;
            if (bindings == null)
                return errors;

            // The allowed codes and formula identifiers come from every bound role, including
            // roles that the output check may have flagged as extra. Blank values are left out so
            // they can never match a change.
            var allowedParameterCodes = new HashSet<string>(bindings.Properties()
                .Select(property => (property.Value as JObject)?.Value<string>("parameter_code"))
                .Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
            var allowedFormulaIdents = new HashSet<string>(bindings.Properties()
                .Select(property => (property.Value as JObject)?.Value<string>("formula_ident"))
                .Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
            bool deactivationAllowed = IsGeneralParameterDeactivationAllowed(plan);
            foreach (var operation in stageOperations ?? Enumerable.Empty<AIPreparedModelOperation>())
            {
                if (!IsSuccessfulExecutedOperation(operation))
                    continue;
                JObject arguments = ParseArguments(operation.ArgumentsJson);
                // Any successful edit of development version values is an error on its own,
                // whatever its arguments.
                if (string.Equals(operation.OperationCode, "ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT", StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add("ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT запрещена на этапе general_parameters DESIGN: значения версии не входят в проектирование.");
                    continue;
                }
                if (!string.Equals(operation.OperationCode, "ADMIN_VERSION_PARAMETERS_STRUCTURE_EDIT", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only structure edits are examined change by change. A missing changes array
                // counts as empty, and non-object entries are ignored.
                JArray changes = arguments["changes"] as JArray ?? new JArray();
                foreach (JObject change in changes.OfType<JObject>())
                {
                    string action = change.Value<string>("action");
                    string parameterCode = change.Value<string>("parameterCode");
                    string formulaIdent = change.Value<string>("formulaIdent");
                    // A DEACTIVATE is reported unless the plan allows it, and is never checked
                    // against the bindings. The message names the parameter code, then the formula
                    // ident, then the literal ParN.
                    if (string.Equals(action, "DEACTIVATE", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!deactivationAllowed)
                            errors.Add($"DEACTIVATE {parameterCode ?? formulaIdent ?? "ParN"} запрещен: локальная задача должна сохранять неупомянутые Par1–Par12. Деактивация допустима только при user_defined_details.deactivate_unrequired_parameters=true.");
                        continue;
                    }
                    if (!string.Equals(action, "UPSERT", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // An UPSERT passes if either its parameter code or its formula ident belongs
                    // to the bindings. Actions other than UPSERT and DEACTIVATE are not checked.
                    bool allowed = (!string.IsNullOrWhiteSpace(parameterCode) && allowedParameterCodes.Contains(parameterCode))
                        || (!string.IsNullOrWhiteSpace(formulaIdent) && allowedFormulaIdents.Contains(formulaIdent));
                    if (!allowed)
                        errors.Add($"UPSERT параметра '{parameterCode ?? formulaIdent ?? "<не указан>"}' выходит за parameter_bindings текущей локальной задачи; неупомянутые ParN должны сохраняться.");
                }
            }
            // Identical messages, for example the same DEACTIVATE repeated across operations, are
            // collapsed, ignoring case, and the first occurrence keeps its order.
            return errors.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Finds the architecture dictionary whose design_ref matches time_design.dictionary_ref,
        /// ignoring case. It returns null when the architecture or time design is missing or
        /// nothing matches.
        /// </summary>
        private static JObject FindTimeDictionaryArchitecture(AIExecutionPlan plan)
        {
            var architecture = GetScopeArchitecture(plan);
            var timeDesign = GetScopeTimeDesign(plan);
            if (architecture == null || timeDesign == null) return null;
            string dictionaryRef = timeDesign.Value<string>("dictionary_ref");
            return (architecture["dictionaries"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(item => string.Equals(item.Value<string>("design_ref"), dictionaryRef, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the bindings only from a general_parameters stage marked completed and having
        /// output, so bindings from an unfinished stage are never reused.
        /// </summary>
        private static JObject GetCompletedGeneralParameterBindings(AIExecutionPlan plan)
        {
            if (plan == null || plan.StageStates == null) return null;
            if (!plan.StageStates.TryGetValue("general_parameters", out var state) || state == null || !state.IsCompleted || state.StageOutput == null) return null;
            return state.StageOutput["parameter_bindings"] as JObject;
        }

        /// <summary>
        /// A general form of the lookup above: it reads a named object from the output of any
        /// completed stage. A blank stage id or property name returns null without touching the
        /// state map.
        /// </summary>
        private static JObject GetCompletedStageRuntime(AIExecutionPlan plan, string stageId, string runtimeProperty)
        {
            if (plan == null || plan.StageStates == null || string.IsNullOrWhiteSpace(stageId) || string.IsNullOrWhiteSpace(runtimeProperty)) return null;
            if (!plan.StageStates.TryGetValue(stageId, out var state) || state == null || !state.IsCompleted || state.StageOutput == null) return null;
            return state.StageOutput[runtimeProperty] as JObject;
        }

        /// <summary>
        /// A missing or null value fails just as a wrong value does. For example, expected true
        /// with visible absent adds "path.visible ... true." and returns false, so callers can
        /// branch on the result.
        /// </summary>
        private static bool RequireBooleanValue(JObject source, string name, bool expected, string path, IList<string> errors)
        {
            bool? value = source?.Value<bool?>(name);
            if (!value.HasValue || value.Value != expected)
            {
                errors.Add(path + "." + name + " должен быть " + expected.ToString().ToLowerInvariant() + ".");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A role's selection binding must exist and have a non-blank object_code and
        /// formula_ident. A null bindings object is reported as that role being absent.
        /// </summary>
        private static void ValidateSelectionBinding(JObject bindings, string role, IList<string> errors)
        {
            var binding = bindings == null ? null : bindings[role] as JObject;
            string path = "stage_output.time_runtime.selection_bindings." + role;
            if (binding == null)
            {
                errors.Add(path + " отсутствует.");
                return;
            }
            if (string.IsNullOrWhiteSpace(binding.Value<string>("object_code"))) errors.Add(path + ".object_code обязателен.");
            if (string.IsNullOrWhiteSpace(binding.Value<string>("formula_ident"))) errors.Add(path + ".formula_ident обязателен.");
        }

        /// <summary>
        /// Gathers formula_selection_requirements from every subcontract's user_defined_details,
        /// optionally keeping only those for dictionaryRef. A blank dictionaryRef applies no
        /// filter. Requirements without a requirement_ref are dropped, and duplicate refs keep the
        /// first one seen. Each result is a deep clone, so changing it leaves the plan untouched.
        /// </summary>
        private static List<JObject> GetFormulaSelectionRequirements(AIExecutionPlan plan, string dictionaryRef = null)
        {
            var results = new List<JObject>();
            JObject planRoot = plan == null ? null : plan.ScopeExecutionPlan;
            JArray subcontracts = planRoot == null ? null : planRoot["subcontracts"] as JArray;
            foreach (JObject subcontract in (subcontracts ?? new JArray()).OfType<JObject>())
            {
                JObject details = subcontract["user_defined_details"] as JObject;
                JArray requirements = details == null ? null : details["formula_selection_requirements"] as JArray;
                foreach (JObject requirement in (requirements ?? new JArray()).OfType<JObject>())
                {
                    if (!string.IsNullOrWhiteSpace(dictionaryRef) && !string.Equals(requirement.Value<string>("dictionary_ref"), dictionaryRef, StringComparison.OrdinalIgnoreCase))
                        continue;
                    string requirementRef = requirement.Value<string>("requirement_ref");
                    if (string.IsNullOrWhiteSpace(requirementRef))
                        continue;
                    if (!results.Any(existing => string.Equals(existing.Value<string>("requirement_ref"), requirementRef, StringComparison.OrdinalIgnoreCase)))
                        results.Add((JObject)requirement.DeepClone());
                }
            }
            return results;
        }

        /// <summary>
        /// Unlike ValidateSelectionBinding, a null bindings object is one error and stops here. An
        /// empty object is accepted and then fails once for each requirement that has a ref.
        /// </summary>
        private static void ValidateSelectionRequirementBindings(JObject bindings, IEnumerable<JObject> requirements, string path, IList<string> errors)
        {
            if (bindings == null)
            {
                errors.Add(path + " должен быть JSON-объектом, допускается пустой объект.");
                return;
            }
            foreach (JObject requirement in requirements ?? Enumerable.Empty<JObject>())
            {
                string ref_ = requirement.Value<string>("requirement_ref");
                if (string.IsNullOrWhiteSpace(ref_)) continue;
                var binding = bindings[ref_] as JObject;
                string bindingPath = path + "." + ref_;
                if (binding == null)
                {
                    errors.Add(bindingPath + " отсутствует для formula selection requirement.");
                    continue;
                }
                if (string.IsNullOrWhiteSpace(binding.Value<string>("object_code"))) errors.Add(bindingPath + ".object_code обязателен.");
                if (string.IsNullOrWhiteSpace(binding.Value<string>("formula_ident"))) errors.Add(bindingPath + ".formula_ident обязателен.");
            }
        }

        /// <summary>
        /// Returns the first non-blank string found under the given names, in order, each looked up
        /// without regard to case. For names ("code", "objectCode") with code set to "  " and
        /// objectCode set to " X", the result is "X".
        /// </summary>
        private static string GetStringAlias(JObject source, params string[] names)
        {
            if (source == null || names == null) return null;
            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                JToken token = source.GetValue(name, StringComparison.OrdinalIgnoreCase);
                string value = token == null || token.Type == JTokenType.Null ? null : token.Value<string>();
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return null;
        }

        /// <summary>
        /// Returns the first value under the given names that int.TryParse accepts. A numeric
        /// string such as "12" gives 12, while a null or unparsable value moves on to the next
        /// name, and null is returned if none parse.
        /// </summary>
        private static int? GetIntAlias(JObject source, params string[] names)
        {
            if (source == null || names == null) return null;
            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                JToken token = source.GetValue(name, StringComparison.OrdinalIgnoreCase);
                if (token == null || token.Type == JTokenType.Null) continue;
                if (int.TryParse(Convert.ToString(token), out int value)) return value;
            }
            return null;
        }
    }
}
