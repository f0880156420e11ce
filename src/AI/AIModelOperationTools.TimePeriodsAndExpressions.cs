/*
 * Validates the JSON a time-periods stage produces and analyses filter expression trees,
 * collecting problems as error strings rather than throwing. ValidateTimePeriodsStageOutput reads
 * stage_output.time_runtime and compares its dictionary, business mode and parameter bindings with
 * values taken from the execution plan, then checks date attribute, selection and hierarchy
 * bindings and the validation flags. AnalyzeExpressionTree walks an expression recursively and
 * gathers errors, data codes, binary comparisons and a DATE literal count into one evidence
 * object, which MergeExpressionEvidence can combine with others. ValidateExpectedTimeRange then
 * searches those recorded comparisons, through HasTimeComparison, for element_start and
 * element_end bounds built from the parameter data codes that fit the selection role and business
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Инструменты проверки и атомарных операций внутренней модели ИИ.
    /// Класс не содержит прикладных формул и не подменяет данные пользователя.
    /// </summary>
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Accepts either an object keyed by level name or an array of names or descriptor objects,
        /// and returns the levels not marked as absent; any other token, including null, yields an
        /// empty set. For example {"year": true, "half_year": {"exists": false}, "quarter": 1}
        /// yields year and quarter.
        /// </summary>
        private static HashSet<string> ExtractExistingTimeLevels(JToken token)
        {
            // Case-insensitive, so "Year" and "year" collapse into one entry.
            var levels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var objectValue = token as JObject;
            if (objectValue != null)
            {
                foreach (var property in objectValue.Properties())
                {
                    // Only an explicit exists:false drops the level; a missing "exists" reads as
                    // null and the level is kept.
                    JObject info = property.Value as JObject;
                    if (info != null
                        && info.Value<bool?>("exists") == false)
                        continue;
                    // A plain boolean false also drops the level, while true, numbers, strings and
                    // other values keep the property name.
                    if (property.Value.Type == JTokenType.Boolean
                        && !property.Value.Value<bool>())
                        continue;
                    // Property names are trimmed before they are added, so " year " and "year"
                    // count as the same level.
                    if (!string.IsNullOrWhiteSpace(property.Name))
                        levels.Add(property.Name.Trim());
                }
                return levels;
            }

            // Array form: strings are taken as level names, objects supply the name through one of
            // several keys, and any other item type is skipped.
            var arrayValue = token as JArray;
            if (arrayValue == null)
                return levels;
            foreach (var item in arrayValue)
            {
                if (item == null)
                    continue;
                if (item.Type == JTokenType.String)
                {
                    string textLevel = item.Value<string>();
                    if (!string.IsNullOrWhiteSpace(textLevel))
                        levels.Add(textLevel.Trim());
                    continue;
                }
                // Non-string items that are not objects, such as numbers, fall out here, as do
                // descriptors marked exists:false.
                JObject info = item as JObject;
                if (info == null
                    || info.Value<bool?>("exists") == false)
                    continue;
                // The first of level, name or role that GetStringAlias finds becomes the level
                // name.
                string level = GetStringAlias(info, new[] { "level", "name", "role" });
                if (!string.IsNullOrWhiteSpace(level))
                    levels.Add(level);
            }
            return levels;
        }

        /// <summary>
        /// Returns every problem found, and an empty list means the output passed. It stops early
        /// only when time_runtime is missing; all other checks run together so a single call
        /// reports each fault.
        /// </summary>
        private static List<string> ValidateTimePeriodsStageOutput(
            AIExecutionPlan plan,
            JObject stageOutput)
        {
            var errors = new List<string>();
            JObject timeRuntime = stageOutput == null
                ? null
                : stageOutput["time_runtime"] as JObject;
            if (timeRuntime == null)
            {
                errors.Add("stage_output.time_runtime должен быть JSON-объектом.");
                return errors;
            }

            var scopeTimeDesign = GetScopeTimeDesign(plan);
            var architectureDictionary = FindTimeDictionaryArchitecture(plan);
            // When the plan has no time design the expected mode is null, and because
            // string.Equals(null, null) is true the output must then omit business_mode as well.
            string expectedBusinessMode = scopeTimeDesign == null
                ? null
                : scopeTimeDesign.Value<string>("business_mode");
            string expectedDictionaryKind = architectureDictionary == null
                ? null
                : architectureDictionary.Value<string>("dictionary_kind");

            // The cast to JToken only unifies the branch types; a "totals" value that is not an
            // object becomes null, and totalsRequired is then false.
            JToken architectureTotals = architectureDictionary == null
                ? null
                : (JToken)(architectureDictionary["totals"] as JObject);
            bool totalsRequired = architectureTotals != null
                && (architectureTotals.Value<bool?>("required") ?? false);

            JObject dictionary = timeRuntime["dictionary"] as JObject;
            if (dictionary == null)
                errors.Add("stage_output.time_runtime.dictionary должен быть объектом.");
            else
            {
                if (string.IsNullOrWhiteSpace(dictionary.Value<string>("object_code")))
                    errors.Add("stage_output.time_runtime.dictionary.object_code обязателен.");
                // The same null rule applies here: with no dictionary in the architecture,
                // dictionary_kind must be absent from the output.
                if (!string.Equals(dictionary.Value<string>("dictionary_kind"), expectedDictionaryKind, StringComparison.OrdinalIgnoreCase))
                    errors.Add("stage_output.time_runtime.dictionary.dictionary_kind не совпадает с architecture.dictionaries.");
                // detail_level is compared only when a time design exists; otherwise any value is
                // accepted.
                if (scopeTimeDesign != null
                    && !string.Equals(dictionary.Value<string>("detail_level"), scopeTimeDesign.Value<string>("detail_level"), StringComparison.OrdinalIgnoreCase))
                    errors.Add("stage_output.time_runtime.dictionary.detail_level не совпадает с architecture.time_design.");
            }
            if (!string.Equals(timeRuntime.Value<string>("business_mode"), expectedBusinessMode, StringComparison.OrdinalIgnoreCase))
                errors.Add("stage_output.time_runtime.business_mode не совпадает с architecture.time_design.business_mode.");

            // A missing general_parameters result is reported but the role loop still runs, so
            // with nothing to compare against only the presence of each runtime binding is
            // checked.
            JObject generalBindings = GetCompletedGeneralParameterBindings(plan);
            JObject runtimeBindings = timeRuntime["parameter_bindings"] as JObject;
            if (generalBindings == null)
                errors.Add("time_periods требует завершенный stage_output.parameter_bindings этапа general_parameters.");
            if (runtimeBindings == null)
                errors.Add("stage_output.time_runtime.parameter_bindings должен быть объектом.");

            foreach (string role in GetRequiredTimeParameterRoles(expectedBusinessMode))
            {
                var expected = generalBindings == null ? null : generalBindings[role] as JObject;
                var actual = runtimeBindings == null ? null : runtimeBindings[role] as JObject;
                if (actual == null)
                {
                    errors.Add("stage_output.time_runtime.parameter_bindings." + role + " отсутствует.");
                    continue;
                }
                // All three fields must match case-insensitively: parameter_code, formula_ident
                // and data_code. A mismatch in any one of them adds the error, and null on both
                // sides counts as equal.
                if (expected != null
                    && (!(string.Equals(actual.Value<string>("parameter_code"), expected.Value<string>("parameter_code"), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(actual.Value<string>("formula_ident"), expected.Value<string>("formula_ident"), StringComparison.OrdinalIgnoreCase))
                        || !string.Equals(actual.Value<string>("data_code"), expected.Value<string>("data_code"), StringComparison.OrdinalIgnoreCase)))
                    errors.Add("stage_output.time_runtime.parameter_bindings." + role + " не совпадает с подтвержденным general_parameters (parameter_code/formula_ident/data_code).");
            }

            JObject dateBindings = timeRuntime["date_attribute_bindings"] as JObject;
            // Both boundary attributes are mandatory. Each needs a code, a formula ident and an
            // index of 0 or more, and this index is later turned into DimValParInd 1000 + index
            // when expression operands are matched.
            foreach (string boundaryRole in new[] { "element_start", "element_end" })
            {
                var binding = dateBindings == null ? null : dateBindings[boundaryRole] as JObject;
                string label = "stage_output.time_runtime.date_attribute_bindings." + boundaryRole;
                if (binding == null)
                {
                    errors.Add(label + " отсутствует.");
                    continue;
                }
                if (string.IsNullOrWhiteSpace(GetStringAlias(binding, new[] { "attribute_code", "code", "object_code", "obj_code" })))
                    errors.Add(label + ".attribute_code/code обязателен.");
                if (string.IsNullOrWhiteSpace(GetStringAlias(binding, new[] { "formula_ident", "FormulaIdent", "formulaIdent" })))
                    errors.Add(label + ".formula_ident обязателен.");
                int? attributeIndex = GetIntAlias(binding, new[] { "attribute_index", "index", "attributeIndex" });
                if (!attributeIndex.HasValue || attributeIndex.Value < 0)
                    errors.Add(label + ".attribute_index/index должен быть неотрицательным числом.");
            }

            JObject selectionBindings = timeRuntime["selection_bindings"] as JObject;
            // The three base roles are always required; the six leaves and with_totals variants
            // are added only for system_periods dictionaries whose architecture requires totals.
            var expectedRoles = new List<string> { "plan", "fact", "fact_and_plan" };
            if (string.Equals(expectedDictionaryKind, "system_periods", StringComparison.OrdinalIgnoreCase)
                && totalsRequired)
            {
                expectedRoles.AddRange(new[]
                {
                    "plan_leaves", "fact_leaves", "fact_and_plan_leaves",
                    "plan_with_totals", "fact_with_totals", "fact_and_plan_with_totals"
                });
            }
            foreach (string role in expectedRoles)
                ValidateSelectionBinding(selectionBindings, role, errors);

            // system_days dictionaries must not carry the extended roles at all. Other dictionary
            // kinds without required totals neither require nor forbid them.
            if (string.Equals(expectedDictionaryKind, "system_days", StringComparison.OrdinalIgnoreCase)
                && selectionBindings != null)
            {
                foreach (string role in new[] { "plan_leaves", "fact_leaves", "fact_and_plan_leaves", "plan_with_totals", "fact_with_totals", "fact_and_plan_with_totals" })
                    if (selectionBindings[role] != null)
                        errors.Add("Для system_days запрещен selection_bindings." + role + ".");
            }

            // design_ref picks which formula selection requirements apply; a null ref is still
            // passed on to the lookup.
            string architectureDesignRef = architectureDictionary == null
                ? null
                : architectureDictionary.Value<string>("design_ref");
            var selectionRequirements = GetFormulaSelectionRequirements(plan, architectureDesignRef);
            ValidateSelectionRequirementBindings(
                timeRuntime["selection_requirement_bindings"] as JObject,
                selectionRequirements,
                "stage_output.time_runtime.selection_requirement_bindings",
                errors);

            JObject hierarchy = timeRuntime["hierarchy_bindings"] as JObject;
            if (hierarchy == null)
                errors.Add("stage_output.time_runtime.hierarchy_bindings должен быть объектом.");
            else
            {
                // A missing flag reads as null, which is not false, so the flag must be present
                // and set to false.
                bool? structureModified = hierarchy.Value<bool?>("structure_modified");
                if (structureModified != false)
                    errors.Add("stage_output.time_runtime.hierarchy_bindings.structure_modified должен быть false.");
                // Only for system_periods, each confirmed level must be year or half_year. For
                // example ["year", "quarter"] adds one error, for quarter, and an empty or absent
                // list adds none.
                if (string.Equals(expectedDictionaryKind, "system_periods", StringComparison.OrdinalIgnoreCase))
                {
                    var confirmedLevels = ExtractExistingTimeLevels(hierarchy["existing_levels"]);
                    foreach (string level in confirmedLevels)
                    {
                        if (string.Equals(level, "year", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(level, "half_year", StringComparison.OrdinalIgnoreCase))
                            continue;
                        errors.Add("stage_output.time_runtime.hierarchy_bindings.existing_levels содержит неподдерживаемый уровень '" + level + "'. Разрешены только фактически подтвержденные year/half_year.");
                    }
                }
            }

            // Each flag is checked against a fixed expected value through RequireBooleanValue,
            // with the same path prefix used in its messages.
            JObject validation = timeRuntime["validation"] as JObject;
            RequireBooleanValue(validation, "dynamic_rules_confirmed", true, "stage_output.time_runtime.validation", errors);
            RequireBooleanValue(validation, "static_fallback_used", false, "stage_output.time_runtime.validation", errors);
            RequireBooleanValue(validation, "parameter_references_confirmed", true, "stage_output.time_runtime.validation", errors);
            RequireBooleanValue(validation, "date_attributes_confirmed", true, "stage_output.time_runtime.validation", errors);
            RequireBooleanValue(validation, "system_structure_unchanged", true, "stage_output.time_runtime.validation", errors);
            // The fact_and_plan mode adds two more flags, one for the fact and plan ranges being
            // disjoint and one for their covering the horizon.
            if (string.Equals(expectedBusinessMode, "fact_and_plan", StringComparison.OrdinalIgnoreCase))
            {
                RequireBooleanValue(validation, "fact_and_plan_disjoint", true, "stage_output.time_runtime.validation", errors);
                RequireBooleanValue(validation, "fact_and_plan_cover_horizon", true, "stage_output.time_runtime.validation", errors);
            }
            return errors;
        }

        /// <summary>
        /// The root is analysed under the path "FltrExpression" with isRoot set, so a root
        /// operation must return BOOL; each nested node reports errors under a path such as
        /// FltrExpression.ExprArg[1].ExprArg[0].
        /// </summary>
        private static AIExpressionEvidence AnalyzeExpressionTree(JObject expression)
        {
            var evidence = new AIExpressionEvidence();
            AnalyzeExpressionNode(expression, "FltrExpression", true, evidence);
            return evidence;
        }

        /// <summary>
        /// Returns the operand description of one node so a parent comparison can inspect it, or
        /// null when the node is not an object or lacks ExprType. Errors and the collected facts go
        /// into the shared evidence object, and nothing is thrown.
        /// </summary>
        private static AIExpressionOperandEvidence AnalyzeExpressionNode(
            JObject node,
            string path,
            bool isRoot,
            AIExpressionEvidence evidence)
        {
            if (node == null)
            {
                evidence.Errors.Add(path + " должен быть JSON-объектом MShFilterExpression.");
                return null;
            }

            int? exprType = node.Value<int?>("ExprType");
            if (!exprType.HasValue)
            {
                evidence.Errors.Add(path + ".ExprType обязателен.");
                return null;
            }

            // For operation, literal and query nodes only ExprType is filled in, since matching
            // works only on dictionary (2) and data (3) references.
            var result = new AIExpressionOperandEvidence { ExprType = exprType.Value };
            switch (exprType.Value)
            {
                // Operation node: checks the operation name and its argument count, then analyses
                // each argument recursively.
                case 0:
                    string operationId = node.Value<string>("OperationID");
                    JArray args = node["ExprArg"] as JArray;
                    if (string.IsNullOrWhiteSpace(operationId))
                        evidence.Errors.Add(path + ".OperationID обязателен для ExprType=0.");
                    else if (!IsKnownExpressionOperation(operationId))
                        evidence.Errors.Add(path + ".OperationID='" + operationId + "' не поддержан контрактом Expression.");
                    if (args == null)
                        evidence.Errors.Add(path + ".ExprArg обязателен для ExprType=0.");
                    else
                        ValidateExpressionArgumentCount(operationId, args.Count, path, evidence.Errors);
                    // A null or unknown OperationID also fails this test, so such a root gets both
                    // the name error and the BOOL error.
                    if (isRoot && !ExpressionOperationReturnsBoolean(operationId))
                        evidence.Errors.Add(path + " должен возвращать BOOL.");

                    // Child results, null ones included, are appended in argument order, so
                    // operands[0] and operands[1] are the left and right sides of a binary
                    // comparison.
                    var operands = new List<AIExpressionOperandEvidence>();
                    if (args != null)
                    {
                        for (int i = 0; i < args.Count; i++)
                            operands.Add(AnalyzeExpressionNode(args[i] as JObject, path + ".ExprArg[" + i.ToString() + "]", false, evidence));
                    }
                    // Only comparisons with exactly two arguments are recorded, and their
                    // operation name is trimmed and upper-cased so later lookups can match it.
                    if (IsExpressionComparison(operationId) && operands.Count == 2)
                    {
                        evidence.Comparisons.Add(new AIExpressionComparisonEvidence
                        {
                            OperationId = operationId == null ? null : operationId.Trim().ToUpperInvariant(),
                            Left = operands[0],
                            Right = operands[1]
                        });
                    }
                    break;
                // Literal node: Value must be present and not JSON null, and ValType must be one
                // of the four listed types, compared case-insensitively.
                case 1:
                    string valueType = node.Value<string>("ValType");
                    if (node["Value"] == null || node["Value"].Type == JTokenType.Null)
                        evidence.Errors.Add(path + ".Value обязателен для ExprType=1.");
                    if (!new[] { "NUMBER", "TEXT", "BOOL", "DATE" }.Contains(valueType ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                        evidence.Errors.Add(path + ".ValType должен быть NUMBER, TEXT, BOOL или DATE.");
                    // Each DATE literal adds one to FixedDateLiteralCount, a total kept across the
                    // whole tree.
                    if (string.Equals(valueType, "DATE", StringComparison.OrdinalIgnoreCase))
                        evidence.FixedDateLiteralCount++;
                    break;
                // Dictionary reference: DimValParInd values of 1000 or more point at an attribute,
                // so they also need AttrHierCode; index 1002, for example, needs it, while index 5
                // does not.
                case 2:
                    result.DicCode = node.Value<string>("DicCode");
                    result.DimValParInd = node.Value<int?>("DimValParInd");
                    result.AttrHierCode = node.Value<string>("AttrHierCode");
                    if (string.IsNullOrWhiteSpace(result.DicCode))
                        evidence.Errors.Add(path + ".DicCode обязателен для ExprType=2.");
                    if (!result.DimValParInd.HasValue || result.DimValParInd.Value < 0)
                        evidence.Errors.Add(path + ".DimValParInd должен быть неотрицательным числом для ExprType=2.");
                    if (result.DimValParInd.HasValue && result.DimValParInd.Value >= 1000
                        && string.IsNullOrWhiteSpace(result.AttrHierCode))
                        evidence.Errors.Add(path + ".AttrHierCode обязателен при DimValParInd>=1000.");
                    break;
                // Data reference: a non-empty DataCode is also recorded in evidence.DataCodes.
                // Here DimValParInd may be absent, and the only check on it is the attribute rule
                // for values of 1000 or more.
                case 3:
                    result.DataCode = node.Value<string>("DataCode");
                    result.DicCode = node.Value<string>("DicCode");
                    result.DimValParInd = node.Value<int?>("DimValParInd");
                    result.AttrHierCode = node.Value<string>("AttrHierCode");
                    if (string.IsNullOrWhiteSpace(result.DataCode))
                        evidence.Errors.Add(path + ".DataCode обязателен для ExprType=3.");
                    else
                        evidence.DataCodes.Add(result.DataCode);
                    if (result.DimValParInd.HasValue && result.DimValParInd.Value >= 1000
                        && string.IsNullOrWhiteSpace(result.AttrHierCode))
                        evidence.Errors.Add(path + ".AttrHierCode обязателен при извлечении атрибута MShData.");
                    break;
                // Query node: only the presence of a QDR object is checked.
                case 4:
                    if (!(node["QDR"] is JObject))
                        evidence.Errors.Add(path + ".QDR обязателен для ExprType=4.");
                    break;
                // Types 5 and 6 are rejected outright, while values outside 0–6 fall to default
                // and are reported as unknown.
                case 5:
                case 6:
                    evidence.Errors.Add(path + ".ExprType=" + exprType.Value.ToString() + " не поддерживается ИИ по контракту Expression.");
                    break;
                default:
                    evidence.Errors.Add(path + ".ExprType=" + exprType.Value.ToString() + " неизвестен.");
                    break;
            }
            // The result is returned even after errors, so a parent comparison still receives an
            // operand, though one that may not match.
            return result;
        }

        /// <summary>
        /// The 20 accepted operation names, compared case-insensitively without trimming; null is
        /// treated as an empty string and is rejected.
        /// </summary>
        private static bool IsKnownExpressionOperation(string operationId)
        {
            return new[]
            {
                "AND", "OR", "NOT", "ISNULL",
                "EQ", "NE", "LT", "LE", "GT", "GE", "IDENTICAL", "NONEIDENTICAL",
                "CONSIST", "STARTWITH", "ENDWITH", "INLIST",
                "SUM", "MINUS", "MULTIPLY", "DIVIDE"
            }.Contains(operationId ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The 16 names here are the known operations without the four arithmetic ones, SUM, MINUS,
        /// MULTIPLY and DIVIDE.
        /// </summary>
        private static bool ExpressionOperationReturnsBoolean(string operationId)
        {
            return new[]
            {
                "AND", "OR", "NOT", "ISNULL",
                "EQ", "NE", "LT", "LE", "GT", "GE", "IDENTICAL", "NONEIDENTICAL",
                "CONSIST", "STARTWITH", "ENDWITH", "INLIST"
            }.Contains(operationId ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// These 12 are the boolean operations without AND, OR, NOT and ISNULL, the binary ones
        /// whose operands AnalyzeExpressionNode records as comparisons.
        /// </summary>
        private static bool IsExpressionComparison(string operationId)
        {
            return new[] { "EQ", "NE", "LT", "LE", "GT", "GE", "IDENTICAL", "NONEIDENTICAL", "CONSIST", "STARTWITH", "ENDWITH", "INLIST" }
                .Contains(operationId ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds at most one arity error. Null or unknown operations match no branch and get no
        /// arity error, since the unknown name is reported elsewhere.
        /// </summary>
        private static void ValidateExpressionArgumentCount(
            string operationId,
            int count,
            string path,
            IList<string> errors)
        {
            string op = (operationId ?? string.Empty).Trim().ToUpperInvariant();
            // AND, OR and SUM take one or more arguments, NOT and ISNULL exactly one, and the
            // comparisons and remaining arithmetic operations, INLIST included, exactly two.
            if ((op == "AND" || op == "OR" || op == "SUM") && count < 1)
                errors.Add(path + ".ExprArg должен содержать хотя бы один аргумент для " + op + ".");
            else if ((op == "NOT" || op == "ISNULL") && count != 1)
                errors.Add(path + ".ExprArg должен содержать ровно один аргумент для " + op + ".");
            else if (new[] { "EQ", "NE", "LT", "LE", "GT", "GE", "IDENTICAL", "NONEIDENTICAL", "CONSIST", "STARTWITH", "ENDWITH", "INLIST", "MINUS", "MULTIPLY", "DIVIDE" }
                .Contains(op, StringComparer.OrdinalIgnoreCase) && count != 2)
                errors.Add(path + ".ExprArg должен содержать ровно два аргумента для " + op + ".");
        }

        /// <summary>
        /// Appends the data codes, comparisons and errors of source to target and adds up the date
        /// literal counts; if either argument is null it does nothing.
        /// </summary>
        private static void MergeExpressionEvidence(
            AIExpressionEvidence target,
            AIExpressionEvidence source)
        {
            if (target == null || source == null) return;
            foreach (string dataCode in source.DataCodes)
                target.DataCodes.Add(dataCode);
            target.Comparisons.AddRange(source.Comparisons);
            target.Errors.AddRange(source.Errors);
            target.FixedDateLiteralCount += source.FixedDateLiteralCount;
        }

        /// <summary>
        /// Gives the operation that keeps the meaning when the operands swap sides, so "a GE b"
        /// equals "b LE a". EQ and NE map to themselves, and any other operation returns null,
        /// which disables the swapped match.
        /// </summary>
        private static string GetInverseComparisonOperation(string operationId)
        {
            switch ((operationId ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "GE": return "LE";
                case "GT": return "LT";
                case "LE": return "GE";
                case "LT": return "GT";
                case "EQ": return "EQ";
                case "NE": return "NE";
                default: return null;
            }
        }

        /// <summary>
        /// True only for a dictionary reference (ExprType 2) to the given dictionary whose
        /// DimValParInd equals 1000 + attribute_index and whose AttrHierCode equals the binding's
        /// attribute code or formula ident. For example attribute_index 2 requires DimValParInd
        /// 1002.
        /// </summary>
        private static bool ExpressionOperandMatchesAttribute(
            AIExpressionOperandEvidence operand,
            string dictionaryCode,
            JObject attributeBinding)
        {
            if (operand == null
                || operand.ExprType != 2
                || attributeBinding == null)
                return false;
            int? attributeIndex = GetIntAlias(
                attributeBinding, new[] { "attribute_index", "index", "attributeIndex" });
            // Without an index the expected dimension cannot be computed, so the operand never
            // matches.
            if (!attributeIndex.HasValue)
                return false;
            int expectedDimension = 1000 + attributeIndex.Value;
            string attributeCode = GetStringAlias(
                attributeBinding, new[] { "attribute_code", "code", "object_code", "obj_code" });
            string formulaIdent = GetStringAlias(
                attributeBinding, new[] { "formula_ident", "FormulaIdent", "formulaIdent" });
            return string.Equals(
                       operand.DicCode, dictionaryCode, StringComparison.OrdinalIgnoreCase)
                && operand.DimValParInd == expectedDimension
                && ((!string.IsNullOrWhiteSpace(attributeCode)
                        && string.Equals(
                            operand.AttrHierCode,
                            attributeCode,
                            StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(formulaIdent)
                        && string.Equals(
                            operand.AttrHierCode,
                            formulaIdent,
                            StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// True only for a data reference (ExprType 3) with the same DataCode; an empty expected
        /// code never matches, so a missing parameter binding makes every check built on it fail.
        /// </summary>
        private static bool ExpressionOperandMatchesDataCode(
            AIExpressionOperandEvidence operand,
            string dataCode)
        {
            return operand != null
                && operand.ExprType == 3
                && !string.IsNullOrWhiteSpace(dataCode)
                && string.Equals(operand.DataCode, dataCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks for one recorded comparison written either way round. With expectedOperation GE,
        /// both "attribute GE data" and "data LE attribute" are accepted.
        /// </summary>
        private static bool HasTimeComparison(
            AIExpressionEvidence evidence,
            string expectedOperation,
            string dictionaryCode,
            JObject attributeBinding,
            string dataCode)
        {
            if (evidence == null) return false;
            foreach (var comparison in evidence.Comparisons)
            {
                if (comparison == null) continue;
                // Direct form: the attribute is on the left and the parameter's data reference on
                // the right.
                if (string.Equals(comparison.OperationId, expectedOperation, StringComparison.OrdinalIgnoreCase)
                    && ExpressionOperandMatchesAttribute(comparison.Left, dictionaryCode, attributeBinding)
                    && ExpressionOperandMatchesDataCode(comparison.Right, dataCode))
                    return true;
                // Swapped form: the data reference is on the left, under the inverse operator.
                string inverse = GetInverseComparisonOperation(expectedOperation);
                if (!string.IsNullOrWhiteSpace(inverse)
                    && string.Equals(comparison.OperationId, inverse, StringComparison.OrdinalIgnoreCase)
                    && ExpressionOperandMatchesDataCode(comparison.Left, dataCode)
                    && ExpressionOperandMatchesAttribute(comparison.Right, dictionaryCode, attributeBinding))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a selection to the role name whose binding has the same formula_ident (against
        /// FormulaIdent) or object_code (against ObjCode), compared case-insensitively; the first
        /// match in property order wins, and null means no role.
        /// </summary>
        private static string ResolveTimeSelectionRole(
            JObject selectionBindings,
            JObject selection)
        {
            if (selectionBindings == null || selection == null)
                return null;
            string formulaIdent = selection.Value<string>("FormulaIdent");
            string objCode = selection.Value<string>("ObjCode");
            foreach (var property in selectionBindings.Properties())
            {
                var binding = property.Value as JObject;
                if (binding == null) continue;
                bool sameIdent = !string.IsNullOrWhiteSpace(formulaIdent)
                    && string.Equals(
                        formulaIdent,
                        binding.Value<string>("formula_ident"),
                        StringComparison.OrdinalIgnoreCase);
                bool sameCode = !string.IsNullOrWhiteSpace(objCode)
                    && string.Equals(
                        objCode,
                        binding.Value<string>("object_code"),
                        StringComparison.OrdinalIgnoreCase);
                if (sameIdent || sameCode)
                    return property.Name;
            }
            return null;
        }

        /// <summary>
        /// Reduces a role variant to its base. The fact_and_plan test has to come before the fact
        /// test, because "fact_and_plan_leaves" also starts with "fact". Examples:
        /// "plan_with_totals" gives plan, "fact_and_plan_leaves" gives fact_and_plan, and an
        /// unmatched role is returned unchanged.
        /// </summary>
        private static string GetBaseTimeSelectionRole(string role)
        {
            if (string.IsNullOrWhiteSpace(role)) return null;
            if (role.StartsWith("plan", StringComparison.OrdinalIgnoreCase))
                return "plan";
            if (role.StartsWith("fact_and_plan", StringComparison.OrdinalIgnoreCase))
                return "fact_and_plan";
            if (role.StartsWith("fact", StringComparison.OrdinalIgnoreCase))
                return "fact";
            return role;
        }

        /// <summary>
        /// Checks that the selection's expression bounds element_start from below and element_end
        /// from above by the data codes of the parameters the role and mode call for. Roles other
        /// than the three bases, and roles that do not apply to the mode, are skipped without
        /// error.
        /// </summary>
        private static void ValidateExpectedTimeRange(
            string baseRole,
            string businessMode,
            AIExpressionEvidence evidence,
            string dictionaryCode,
            JObject startBinding,
            JObject endBinding,
            JObject parameterBindings,
            IList<string> errors)
        {
            // Gives null when the bindings object or the role entry is missing, and
            // HasTimeComparison then reports the condition as unconfirmed.
            Func<string, string> dataCodeForRole = role =>
            {
                var binding = parameterBindings == null
                    ? null
                    : parameterBindings[role] as JObject;
                return binding == null ? null : binding.Value<string>("data_code");
            };

            string startRole = null;
            string endRole = null;
            string startOperator = "GE";
            string endOperator = "LE";
            // fact_and_plan always spans the whole horizon: start GE horizon_start and end LE
            // horizon_end.
            if (string.Equals(baseRole, "fact_and_plan", StringComparison.OrdinalIgnoreCase))
            {
                startRole = "horizon_start";
                endRole = "horizon_end";
            }
            else if (string.Equals(baseRole, "fact", StringComparison.OrdinalIgnoreCase))
            {
                // In fact_and_plan mode the fact range ends strictly before plan_start (LT), while
                // the plan range below starts at plan_start (GE), so no element can meet both
                // conditions; in other modes fact spans the full horizon.
                if (string.Equals(businessMode, "plan_only", StringComparison.OrdinalIgnoreCase))
                    return;
                startRole = "horizon_start";
                endRole = string.Equals(businessMode, "fact_and_plan", StringComparison.OrdinalIgnoreCase)
                    ? "plan_start" : "horizon_end";
                endOperator = string.Equals(businessMode, "fact_and_plan", StringComparison.OrdinalIgnoreCase)
                    ? "LT" : "LE";
            }
            else if (string.Equals(baseRole, "plan", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(businessMode, "fact_only", StringComparison.OrdinalIgnoreCase))
                    return;
                // Plan starts at plan_start only in fact_and_plan mode and otherwise at
                // horizon_start, and it always ends LE horizon_end.
                startRole = string.Equals(businessMode, "fact_and_plan", StringComparison.OrdinalIgnoreCase)
                    ? "plan_start" : "horizon_start";
                endRole = "horizon_end";
            }

            // Reached with null roles only when baseRole matched none of the three bases.
            if (string.IsNullOrWhiteSpace(startRole) || string.IsNullOrWhiteSpace(endRole))
                return;

            // Start and end are checked separately, so a selection missing both bounds gets two
            // errors.
            if (!HasTimeComparison(
                    evidence, startOperator, dictionaryCode,
                    startBinding, dataCodeForRole(startRole)))
                errors.Add("Отбор роли '" + baseRole + "' не подтверждает условие element_start "
                    + startOperator + " " + startRole + " по фактическим ссылкам Expression.");
            if (!HasTimeComparison(
                    evidence, endOperator, dictionaryCode,
                    endBinding, dataCodeForRole(endRole)))
                errors.Add("Отбор роли '" + baseRole + "' не подтверждает условие element_end "
                    + endOperator + " " + endRole + " по фактическим ссылкам Expression.");
        }
    }
}
