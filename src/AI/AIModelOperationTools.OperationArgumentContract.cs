/*
 * Builds and checks the JSON that describes AI model operation arguments.
 * BuildOperationToolArgumentContract tells the model which references a model_get_operation_input
 * call needs and what shape a model_prepare_operations_group package must have.
 * BuildEffectiveOperationSchema and the two displayed-field helpers adjust schemas, templates and
 * arguments for specific operation codes. ValidateTimePeriodsDynamicSelection rejects saved
 * selections on the time_periods stage unless their rules are dynamic.
 * BuildStandardHierarchySelectionTemplates proposes missing per-hierarchy selections for a
 * dictionary, and the Get* readers at the end pull typed optional values from argument objects,
 * throwing a type-validation failure on a wrong JSON type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Returns a contract in two parts. The first lists which references a
        /// model_get_operation_input call must or may carry, and echoes the known object and parent
        /// ids, using JSON null when blank. The second restates the fixed package rules for
        /// model_prepare_operations_group plus the arguments still missing for this operation. The
        /// reference lists and the rule text follow the same three-way choice: create, canonical
        /// service operation, or operation on an existing object.
        /// </summary>
        private static JObject BuildOperationToolArgumentContract(
            string operationCode,
            bool isCreate,
            string directTargetId,
            string objectId,
            string parentObjectId,
            IList<string> missingRequiredArguments)
        {
            // operation_code is required in every case. object_id is added below only for a
            // non-create, non-service operation that lacks a confirmed direct id.
            var requiredReferences = new JArray("operation_code");
            var optionalReferences = new JArray();
            // A non-blank direct target id makes direct_target_id optional, whichever branch below
            // is taken.
            if (!string.IsNullOrWhiteSpace(directTargetId))
                optionalReferences.Add("direct_target_id");
            if (isCreate)
            {
                // Create never requires object_id; the parent reference stays optional.
                optionalReferences.Add("parent_object_id");
            }
            else if (!IsCanonicalServiceOperationCodeForPrompt(operationCode))
            {
                // For an existing object, object_id becomes optional only when both the direct
                // target id and the object id are non-blank. If either is blank it goes to the
                // required list. Example: directTargetId set but objectId empty gives required
                // [operation_code, object_id] and optional [direct_target_id].
                if (!string.IsNullOrWhiteSpace(directTargetId) && !string.IsNullOrWhiteSpace(objectId))
                    optionalReferences.Add("object_id");
                else
                    requiredReferences.Add("object_id");
            }

            // The rule text uses the same order of precedence as the lists above: create first,
            // then canonical service operation, then a confirmed direct id, then the generic
            // existing-object case. IsCanonicalServiceOperationCodeForPrompt is evaluated again
            // here, so the lists and the rule agree only if that call gives the same answer both
            // times. A null missingRequiredArguments becomes an empty arguments_required_now
            // array.
            var result = new JObject
            {
                ["model_get_operation_input"] = new JObject
                {
                    ["required"] = requiredReferences,
                    ["optional"] = optionalReferences,
                    ["rule"] = isCreate
                        ? "Для create parent_object_id передавай только если точный GnCode родителя уже известен; без него ticket все равно создается."
                        : IsCanonicalServiceOperationCodeForPrompt(operationCode)
                            ? "Служебная операция сама формирует execution_target; object_id не требуется."
                            : !string.IsNullOrWhiteSpace(directTargetId) && !string.IsNullOrWhiteSpace(objectId)
                                ? "DIRECT target уже имеет подтвержденный direct object_id; его можно не повторять, runtime использует этот physical GnCode для direct_target_id."
                                : "Это операция над существующим объектом: object_id должен быть GnCode именно изменяемого объекта.",
                    ["known_object_id"] = string.IsNullOrWhiteSpace(objectId)
                        ? JValue.CreateNull()
                        : new JValue(objectId),
                    ["known_parent_object_id"] = string.IsNullOrWhiteSpace(parentObjectId)
                        ? JValue.CreateNull()
                        : new JValue(parentObjectId)
                },
                ["model_prepare_operations_group"] = new JObject
                {
                    ["tool"] = "model_prepare_operations_group",
                    ["package_required"] = new JArray("items"),
                    ["item_required"] = new JArray("step_id", "arguments"),
                    ["item_binding"] = "operation_input_id либо operation_code + target_id",
                    ["arguments_required_now"] = new JArray(missingRequiredArguments ?? new List<string>()),
                    ["package_local_new_object_binding"] = "same target_id + earlier create step, or target_from_step/parent_from_step",
                    ["legacy_symbolic_binding"] = "${step_id.createdGnCode}",
                    ["existing_objects_use_direct_id"] = true,
                    ["heterogeneous"] = true,
                    ["strict_item_order"] = true,
                    ["stop_on_first_error"] = true,
                    ["partial_success_retained"] = true,
                    ["rule"] = "Передай items строго в требуемом порядке. Runtime не строит semantic DAG и не меняет порядок. "
                        + "Для существующих объектов используй resolved direct object_id. "
                        + "Для нового объекта внутри этого package используй тот же target_id после более раннего create либо target_from_step/parent_from_step; "
                        + "runtime сам возьмет createdGnCode и получит fresh ticket. "
                        + "Technical self/parent ids в arguments не дублируй, если они уже появляются из ticket arguments_template."
                }
            };
            return result;
        }

        /// <summary>
        /// Only the boolean outcome of TryCreateCanonicalServiceOperationTarget is used; the target
        /// it produces is discarded.
        /// </summary>
        private static bool IsCanonicalServiceOperationCodeForPrompt(string operationCode)
        {
            MShOperationTarget ignoredTarget;
            return TryCreateCanonicalServiceOperationTarget(
                operationCode,
                out ignoredTarget);
        }

        /// <summary>
        /// Acts only for the edit-area-displayed-fields operation, comparing codes without regard
        /// to case. It overwrites any existing dicFields entry in the template with a skeleton: a
        /// null Item1 and an Item2 array holding one field object whose four properties are all
        /// null. Any other operation code, or a null template, leaves the template unchanged.
        /// </summary>
        private static void AddAreaDisplayedFieldTemplateDefaults(
            string operationCode,
            JObject argumentTemplate)
        {
            if (argumentTemplate == null
                || !string.Equals(
                    operationCode,
                    MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(),
                    StringComparison.OrdinalIgnoreCase))
                return;

            argumentTemplate["dicFields"] = new JObject
            {
                ["Item1"] = JValue.CreateNull(),
                ["Item2"] = new JArray
                {
                    new JObject
                    {
                        // The placeholder field carries the same two replacement keys that
                        // EnsureAreaDisplayedFieldReplacementDefaults fills in on real arguments.
                        ["AttrInd"] = JValue.CreateNull(),
                        ["FieldType"] = JValue.CreateNull(),
                        ["ReplacementStr"] = JValue.CreateNull(),
                        ["ReplacementHdFieldName"] = JValue.CreateNull()
                    }
                }
            };
        }

        /// <summary>
        /// Counterpart of the template helper, applied to actual arguments for the same operation
        /// code. Each object in dicFields.Item2 that lacks ReplacementStr or
        /// ReplacementHdFieldName, matched case-insensitively, gets that key set to an explicit
        /// null. Values already present, including explicit nulls, are kept, and non-object items
        /// are skipped.
        /// </summary>
        private static void EnsureAreaDisplayedFieldReplacementDefaults(
            string operationCode,
            JObject operationArguments)
        {
            if (operationArguments == null
                || !string.Equals(
                    operationCode,
                    MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(),
                    StringComparison.OrdinalIgnoreCase))
                return;

            // dicFields and Item2 are looked up by exact name, unlike the replacement keys. A
            // missing or non-object dicFields, or an Item2 that is not an array, ends the method
            // silently instead of failing.
            JObject dictionaryFields = operationArguments["dicFields"] as JObject;
            JArray fields = dictionaryFields == null ? null : dictionaryFields["Item2"] as JArray;
            if (fields == null) return;

            foreach (var field in fields.OfType<JObject>())
            {
                if (field.GetValue("ReplacementStr", StringComparison.OrdinalIgnoreCase) == null)
                    field["ReplacementStr"] = JValue.CreateNull();
                if (field.GetValue("ReplacementHdFieldName", StringComparison.OrdinalIgnoreCase) == null)
                    field["ReplacementHdFieldName"] = JValue.CreateNull();
            }
        }

        /// <summary>
        /// Runs only when the stage is time_periods and the operation adds or edits a saved
        /// selection; every other call returns at once. The checks then run in this order, each
        /// throwing an AIModelOperationValidationException that names the argument path: rules
        /// exist; no LIST rule; at least one EXPRESSION or SELECTION rule; no year-like number in
        /// the selection. When expressions exist, the expression trees must also be well formed,
        /// free of fixed dates and bound to confirmed general-parameter data codes.
        /// </summary>
        private static void ValidateTimePeriodsDynamicSelection(
            AIExecutionPlan plan,
            AIExecutionStageState stage,
            string operationCode,
            JObject operationArguments)
        {
            if (!(stage != null
                && string.Equals(stage.StageId, "time_periods", StringComparison.OrdinalIgnoreCase)
                && IsSavedSelectionOperation(operationCode)))
                return;

            // A null arguments object, a missing or non-object selection, or an absent or empty
            // Rules array all fail this one check. Both keys are looked up by exact name.
            JObject selection = operationArguments == null ? null : operationArguments["selection"] as JObject;
            JArray rules = selection == null ? null : selection["Rules"] as JArray;
            if (selection == null || rules == null || rules.Count == 0)
                throw new AIModelOperationValidationException(
                    "arguments.selection.Rules",
                    "динамические правила временного отбора",
                    rules,
                    "Временной отбор должен содержать динамические правила; статическая подмена запрещена.");

            bool hasExpression = false;
            bool hasSelection = false;
            // Non-object rule entries are ignored. A LIST rule fails at once, even if other rules
            // in the same array are dynamic.
            foreach (JObject rule in rules.OfType<JObject>())
            {
                string operationType = GetOptionalStrictString(rule, "OperationType");
                if (string.Equals(operationType, "LIST", StringComparison.OrdinalIgnoreCase))
                    throw new AIModelOperationValidationException(
                        "arguments.selection.Rules.OperationType",
                        "EXPRESSION либо производный SELECTION",
                        new JValue(operationType),
                        "На этапе time_periods статический LIST запрещен, включая пустой список и фиксированный перечень периодов.");
                if (string.Equals(operationType, "EXPRESSION", StringComparison.OrdinalIgnoreCase))
                    hasExpression = true;
                if (string.Equals(operationType, "SELECTION", StringComparison.OrdinalIgnoreCase))
                    hasSelection = true;
            }

            // Rules of any type other than EXPRESSION, SELECTION or LIST, for example a lone
            // HIERARCHY rule, reach this point with both flags false and are rejected.
            if (!hasExpression && !hasSelection)
                throw new AIModelOperationValidationException(
                    "arguments.selection.Rules",
                    "хотя бы одно правило EXPRESSION или ссылка SELECTION на динамический базовый отбор",
                    rules,
                    "Временной отбор нельзя строить только по статической иерархии без динамического диапазона.");

            // The year check runs over the whole serialized selection, not just its rules, so
            // names and codes are checked too. The pattern matches a four-digit number starting
            // with 19 or 20 that has no letter, digit or underscore on either side. A name such as
            // "Plan 1995" is rejected, while "Par1995" passes because a letter comes before the
            // digits.
            string selectionText = selection.ToString(Formatting.None);
            if (System.Text.RegularExpressions.Regex.IsMatch(selectionText, @"(?<![A-Za-z0-9_])(19|20)[0-9]{2}(?![A-Za-z0-9_])"))
                throw new AIModelOperationValidationException(
                    "arguments.selection",
                    "правило без жестко заданного календарного года",
                    selection,
                    "Временной отбор содержит фиксированный год. Используй фактические общие параметры и атрибуты дат.");

            if (hasExpression)
            {
                // The confirmed data codes come from the plan's completed general-parameter
                // bindings. Each binding whose value is an object with a non-blank data_code adds
                // that code to the set, and codes are compared case-insensitively. Null bindings
                // leave the set empty.
                JObject bindings = GetCompletedGeneralParameterBindings(plan);
                var actualDataCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (bindings != null)
                {
                    foreach (var property in bindings.Properties())
                    {
                        var value = property.Value as JObject;
                        string dataCode = value == null ? null : value.Value<string>("data_code");
                        if (!string.IsNullOrWhiteSpace(dataCode))
                            actualDataCodes.Add(dataCode);
                    }
                }

                // Evidence from the FltrExpression of every EXPRESSION rule goes into one
                // accumulator. Errors, fixed-date literal counts and data codes are therefore
                // judged across all expressions together.
                var expressionEvidence = new AIExpressionEvidence();
                foreach (JObject rule in rules.OfType<JObject>())
                {
                    if (!string.Equals(GetOptionalStrictString(rule, "OperationType"), "EXPRESSION", StringComparison.OrdinalIgnoreCase))
                        continue;
                    MergeExpressionEvidence(
                        expressionEvidence,
                        AnalyzeExpressionTree(rule["FltrExpression"] as JObject));
                }

                // Structural errors are reported before the fixed-date and data-code checks,
                // joined into a single message separated by semicolons.
                if (expressionEvidence.Errors.Count > 0)
                    throw new AIModelOperationValidationException(
                        "arguments.selection.Rules.FltrExpression",
                        "структурно корректное дерево MShFilterExpression",
                        selection,
                        string.Join("; ", expressionEvidence.Errors));
                if (expressionEvidence.FixedDateLiteralCount > 0)
                    throw new AIModelOperationValidationException(
                        "arguments.selection.Rules.FltrExpression",
                        "динамические ссылки на общие параметры вместо фиксированных DATE",
                        selection,
                        "Временной Expression не должен подменять параметризованный горизонт фиксированной датой.");

                // Each data code used in an expression must be one of the confirmed codes; the
                // first unknown code is the one reported.
                foreach (string dataCode in expressionEvidence.DataCodes)
                    if (!actualDataCodes.Contains(dataCode))
                        throw new AIModelOperationValidationException(
                            "arguments.selection.Rules.FltrExpression.DataCode",
                            "один из фактических parameter_bindings.*.data_code",
                            new JValue(dataCode),
                            "Expression использует неподтвержденный MShData.ObjCode.");

                // Without a SELECTION rule, the expressions must also reference at least one
                // confirmed code. The loop above already rejects unknown codes, so this check
                // fails when there are no confirmed codes or when the expressions use no data
                // codes at all. When a SELECTION rule is present, expressions that use no data
                // codes are accepted.
                if (!hasSelection
                    && (actualDataCodes.Count == 0
                        || !expressionEvidence.DataCodes.Any(actualDataCodes.Contains)))
                    throw new AIModelOperationValidationException(
                        "arguments.selection.Rules.FltrExpression.DataCode",
                        "ссылка на фактический parameter_bindings.*.data_code",
                        selection,
                        "Базовый динамический временной отбор должен ссылаться на подтвержденные общие параметры через DataCode (#MSH#ParN), а не через FormulaIdent.");
            }
        }

        /// <summary>
        /// A selection template passes only if it is an object with a non-blank string DicCode and
        /// a non-empty Rules array. Every entry in that array must be an object with non-blank
        /// string Action and OperationType. Rule values are not checked against any allowed set,
        /// and a single malformed rule makes the whole template fail.
        /// </summary>
        private static bool IsStructurallyUsableSelectionTemplate(JToken token)
        {
            JObject selection = token as JObject;
            if (selection == null)
                return false;
            JToken dicCode = GetPropertyIgnoreCase(selection, "DicCode");
            if (dicCode == null || dicCode.Type != JTokenType.String || string.IsNullOrWhiteSpace(dicCode.Value<string>()))
                return false;
            JArray rules = GetPropertyIgnoreCase(selection, "Rules") as JArray;
            if (rules == null || rules.Count == 0)
                return false;
            foreach (JToken ruleToken in rules)
            {
                JObject rule = ruleToken as JObject;
                if (rule == null)
                    return false;
                JToken action = GetPropertyIgnoreCase(rule, "Action");
                JToken operationType = GetPropertyIgnoreCase(rule, "OperationType");
                if (action == null || action.Type != JTokenType.String || string.IsNullOrWhiteSpace(action.Value<string>())
                    || operationType == null || operationType.Type != JTokenType.String || string.IsNullOrWhiteSpace(operationType.Value<string>()))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True for either the add or the edit saved-selection operation code, comparing without
        /// regard to case.
        /// </summary>
        private static bool IsSavedSelectionOperation(string operationCode)
        {
            return string.Equals(operationCode, MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(operationCode, MShGnOperationsRegistrar.GetEditSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for the nine MSHGnTypes members listed, compared as integers. Any other value,
        /// including integers with no matching enum member, returns false.
        /// </summary>
        private static bool IsTaskActionGnTypeForAi(int gnType)
        {
            return gnType == (int)MSHGnTypes.DBImport
                || gnType == (int)MSHGnTypes.DBExport
                || gnType == (int)MSHGnTypes.PythonProgramm
                || gnType == (int)MSHGnTypes.WebImport
                || gnType == (int)MSHGnTypes.WebExport
                || gnType == (int)MSHGnTypes.Copy
                || gnType == (int)MSHGnTypes.FileImport
                || gnType == (int)MSHGnTypes.FileExport
                || gnType == (int)MSHGnTypes.ExcelImport;
        }

        /// <summary>
        /// Starts from the operation's stored JSON schema text and patches it. Blank text, text
        /// that does not parse, or JSON that is not an object all fall back to an empty object, so
        /// a bad schema does not throw here. A missing type becomes object, and a missing or
        /// non-object properties value is replaced with an empty object.
        /// </summary>
        private static JObject BuildEffectiveOperationSchema(string operationCode, string sourceJsonSchema)
        {
            JObject schema;
            try
            {
                schema = string.IsNullOrWhiteSpace(sourceJsonSchema)
                    ? new JObject()
                    : JObject.Parse(sourceJsonSchema);
            }
            catch
            {
                schema = new JObject();
            }

            if (schema["type"] == null)
                schema["type"] = "object";
            JObject properties = schema["properties"] as JObject;
            if (properties == null)
            {
                properties = new JObject();
                schema["properties"] = properties;
            }

            // For saved-selection operations, the selection property is always replaced with the
            // registrar's schema. gnCode is added only if no property of that name already exists,
            // in any letter case.
            if (IsSavedSelectionOperation(operationCode))
            {
                properties["selection"] = BuildSavedSelectionJsonSchema();
                if (properties.GetValue("gnCode", StringComparison.OrdinalIgnoreCase) == null)
                {
                    properties["gnCode"] = new JObject
                    {
                        ["type"] = "string",
                        ["minLength"] = 1,
                        ["description"] = "Точный код справочника; должен совпадать с execution_target.objectId и Selection.DicCode."
                    };
                }

                // An existing required array is reused and extended; any non-array required value
                // is dropped and replaced. Example: required [gnCode] becomes [gnCode, selection],
                // and a later call adds nothing because selection is already present in some
                // letter case.
                JArray required = schema["required"] as JArray ?? new JArray();
                if (!required.Values<string>().Any(item => string.Equals(item, "selection", StringComparison.OrdinalIgnoreCase)))
                    required.Add("selection");
                schema["required"] = required;
                // Overrides any additionalProperties setting from the source schema, so only the
                // declared properties are allowed, including the added selection and gnCode.
                schema["additionalProperties"] = false;
            }

            return schema;
        }

        /// <summary>
        /// Returns whatever the registrar builds on each call; the caller puts it straight into the
        /// schema's properties.
        /// </summary>
        private static JObject BuildSavedSelectionJsonSchema()
        {
            return MShGnOperationsRegistrar.BuildSavedSelectionAiJsonSchema();
        }

        /// <summary>
        /// For the add-saved-selection operation only, proposes missing standard selections for
        /// each hierarchy of the target dictionary. An "all" proposal holds a single HIERARCHY
        /// rule, and a "leaves" proposal adds a BOTTOMDESCENDANTS rule after it. Each proposal
        /// carries a role, the hierarchy code, a display name and ready-made arguments whose gnCode
        /// and DicCode are the object id. Any other operation code, or a missing object, object
        /// info or dictionary, returns an empty array.
        /// </summary>
        private JArray BuildStandardHierarchySelectionTemplates(
            string operationCode,
            MShGnObjectInfo objectInfo)
        {
            var standardSelections = new JArray();
            if (!string.Equals(
                    operationCode,
                    MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode(),
                    StringComparison.OrdinalIgnoreCase)
                || objectInfo == null
                || objectInfo.Object == null
                || objectInfo.Dictionary == null)
                return standardSelections;

            // A dictionary with no hierarchies or savedSelections array is treated as having empty
            // ones.
            JArray hierarchies = GetPropertyIgnoreCase(objectInfo.Dictionary, "hierarchies") as JArray ?? new JArray();
            JArray savedSelections = GetPropertyIgnoreCase(objectInfo.Dictionary, "savedSelections") as JArray ?? new JArray();
            // Identifiers already used by existing saved selections, taking formulaIdent first and
            // objCode as fallback, form the starting list passed to GenerateFormulaIdentifier.
            // Each newly generated non-blank identifier is appended, so later proposals, including
            // those for other hierarchies, see the earlier ones.
            var occupiedIdentifiers = savedSelections
                .OfType<JObject>()
                .Select(item => GetOptionalStrictString(item, "formulaIdent")
                    ?? GetOptionalStrictString(item, "objCode"))
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .ToList();
            foreach (JObject selection in hierarchies.OfType<JObject>())
            {
                // A hierarchy needs both a code and a name, taken from name or else objName.
                // Entries missing either one produce no proposals.
                string hierarchyCode = GetOptionalStrictString(selection, "objCode");
                string hierarchyName = GetOptionalStrictString(selection, "name");
                if (string.IsNullOrWhiteSpace(hierarchyName))
                    hierarchyName = GetOptionalStrictString(selection, "objName");
                if (string.IsNullOrWhiteSpace(hierarchyCode)
                    || string.IsNullOrWhiteSpace(hierarchyName))
                    continue;

                // The display name is the trimmed hierarchy name plus a fixed suffix. A proposal
                // is made only when FindSavedSelectionBySemantics returns null for that name and
                // the hierarchy-all predicate.
                string allSelectionName = hierarchyName.Trim() + " - Все";
                bool hasRequiredAllSelection = FindSavedSelectionBySemantics(
                    savedSelections,
                    allSelectionName,
                    candidateSelection => IsHierarchyAllSelection(candidateSelection, hierarchyCode)) != null;
                if (!hasRequiredAllSelection)
                {
                    // A blank generated identifier is still written into FormulaIdent and ObjCode,
                    // but it is not added to the occupied list.
                    string allSelectionIdentifier = operationHost.GenerateFormulaIdentifier(
                        allSelectionName,
                        occupiedIdentifiers);
                    if (!string.IsNullOrWhiteSpace(allSelectionIdentifier))
                        occupiedIdentifiers.Add(allSelectionIdentifier);
                    standardSelections.Add(new JObject
                    {
                        ["role"] = "hierarchy_all",
                        ["hierarchy_code"] = hierarchyCode,
                        ["name"] = allSelectionName,
                        ["arguments"] = new JObject
                        {
                            ["gnCode"] = objectInfo.Object.ObjectId,
                            ["selection"] = new JObject
                            {
                                ["FormulaIdent"] = allSelectionIdentifier,
                                ["ObjCode"] = allSelectionIdentifier,
                                ["ObjName"] = allSelectionName,
                                ["ObjFullName"] = allSelectionName,
                                ["DicCode"] = objectInfo.Object.ObjectId,
                                ["Rules"] = new JArray
                                {
                                    new JObject
                                    {
                                        ["Action"] = "TO",
                                        ["OperationType"] = "HIERARCHY",
                                        ["HierCode"] = hierarchyCode
                                    }
                                },
                                ["FinSort"] = -1
                            }
                        }
                    });
                }

                // The leaves proposal is decided separately from the all proposal, so one
                // hierarchy may get both, one or neither.
                string leavesSelectionName = hierarchyName.Trim() + " - Конечные элементы";
                bool hasRequiredLeavesSelection = FindSavedSelectionBySemantics(
                    savedSelections,
                    leavesSelectionName,
                    candidateSelection => IsHierarchyLeavesSelection(candidateSelection, hierarchyCode)) != null;
                if (!hasRequiredLeavesSelection)
                {
                    string leavesSelectionIdentifier = operationHost.GenerateFormulaIdentifier(
                        leavesSelectionName,
                        occupiedIdentifiers);
                    if (!string.IsNullOrWhiteSpace(leavesSelectionIdentifier))
                        occupiedIdentifiers.Add(leavesSelectionIdentifier);
                    standardSelections.Add(new JObject
                    {
                        ["role"] = "hierarchy_leaves",
                        ["hierarchy_code"] = hierarchyCode,
                        ["name"] = leavesSelectionName,
                        ["arguments"] = new JObject
                        {
                            ["gnCode"] = objectInfo.Object.ObjectId,
                            ["selection"] = new JObject
                            {
                                ["FormulaIdent"] = leavesSelectionIdentifier,
                                ["ObjCode"] = leavesSelectionIdentifier,
                                ["ObjName"] = leavesSelectionName,
                                ["ObjFullName"] = leavesSelectionName,
                                ["DicCode"] = objectInfo.Object.ObjectId,
                                ["Rules"] = new JArray
                                {
                                    new JObject
                                    {
                                        // The leaves shape begins with the same HIERARCHY rule as
                                        // the all shape, then adds BOTTOMDESCENDANTS with IsIcl
                                        // false for the same hierarchy code.
                                        ["Action"] = "TO",
                                        ["OperationType"] = "HIERARCHY",
                                        ["HierCode"] = hierarchyCode
                                    },
                                    new JObject
                                    {
                                        ["Action"] = "TO",
                                        ["OperationType"] = "BOTTOMDESCENDANTS",
                                        ["HierCode"] = hierarchyCode,
                                        ["IsIcl"] = false
                                    }
                                },
                                ["FinSort"] = -1
                            }
                        }
                    });
                }
            }

            return standardSelections;
        }

        /// <summary>
        /// Name lookup ignores case. A null args object, an absent key or an explicit JSON null
        /// returns the default. Any other non-boolean token, including the string "true", throws
        /// the type-validation failure.
        /// </summary>
        private static bool GetOptionalBoolean(JObject args, string name, bool defaultValue)
        {
            JToken token = args == null ? null : args.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
                return defaultValue;
            if (token.Type != JTokenType.Boolean)
                throw JsonTypeValidationFailure(name, "boolean", token);
            return token.Value<bool>();
        }

        /// <summary>
        /// Only JSON integer tokens are accepted; a float such as 3.0 or the string "3" throws the
        /// type-validation failure, while absent or null returns the default.
        /// </summary>
        private static int GetOptionalInteger(JObject args, string name, int defaultValue)
        {
            JToken token = args == null ? null : args.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
                return defaultValue;
            if (token.Type != JTokenType.Integer)
                throw JsonTypeValidationFailure(name, "integer", token);
            return token.Value<int>();
        }

        /// <summary>
        /// Works like GetOptionalInteger, but returns null for an absent or null value, so a caller
        /// can tell "not given" apart from zero.
        /// </summary>
        private static int? GetOptionalNullableInteger(JObject args, string name)
        {
            JToken token = args == null ? null : args.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
                return null;
            if (token.Type != JTokenType.Integer)
                throw JsonTypeValidationFailure(name, "integer or null", token);
            return token.Value<int>();
        }

        /// <summary>
        /// An absent or null value gives an empty list, never null. Every element must be an
        /// integer token, and the error names the first bad element by index: for [1, 2, "x"] under
        /// ids it reports ids[2].
        /// </summary>
        private static List<int> GetIntegerArray(JObject args, string name)
        {
            JToken token = args == null ? null : args.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
                return new List<int>();
            JArray array = token as JArray;
            if (array == null)
                throw JsonTypeValidationFailure(name, "array of integers", token);
            var result = new List<int>();
            for (int index = 0; index < array.Count; index++)
            {
                JToken item = array[index];
                if (item == null || item.Type != JTokenType.Integer)
                    throw JsonTypeValidationFailure(name + "[" + index.ToString() + "]", "integer", item);
                result.Add(item.Value<int>());
            }

            return result;
        }

        /// <summary>
        /// Works like GetIntegerArray, except that items must be strings. Each item is trimmed, and
        /// blank or whitespace-only items are dropped silently, so [" a ", "", "b"] yields [a, b].
        /// Indexes in error messages refer to positions in the original array.
        /// </summary>
        private static List<string> GetStringArray(JObject args, string name)
        {
            JToken token = args == null ? null : args.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
                return new List<string>();
            JArray array = token as JArray;
            if (array == null)
                throw JsonTypeValidationFailure(name, "array of strings", token);

            var result = new List<string>();
            for (int index = 0; index < array.Count; index++)
            {
                JToken item = array[index];
                if (item == null || item.Type != JTokenType.String)
                    throw JsonTypeValidationFailure(name + "[" + index.ToString() + "]", "string", item);
                string value = item.Value<string>();
                if (!string.IsNullOrWhiteSpace(value))
                    result.Add(value.Trim());
            }

            return result;
        }
    }
}
