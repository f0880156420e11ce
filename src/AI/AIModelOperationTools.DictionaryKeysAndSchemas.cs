/*
 * Checks the arguments of the edit-values operation against a fresh snapshot of the target
 * dictionary before the operation runs, and builds JSON-schema fragments as nested dictionaries.
 * The first validator rewrites attribute keys in each row onto a known attribute identity, or
 * throws a validation exception naming the bad path. The second makes sure a new or draft
 * dictionary has a TEXT display-name attribute tied to DescFieldName, that rows do not set
 * valName/name directly, and that each row has a non-empty display value. Both read the snapshot
 * through operationHost.GetObject and accept the same six identity fields as keys. The schema
 * builders are standalone static helpers that return plain dictionaries for serialization.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using NLog;
using Npgsql;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElveBex.DraroTro;
using ElveBex.GeneralObjects;
using ExcelApp = Microsoft.Office.Interop.Excel.Application;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Changes operationArguments in place. It acts only for the edit-values operation code
        /// (compared case-insensitively), and only when a target with an ObjectId and a non-null
        /// argument object are given.
        /// </summary>
        private void NormalizeAndValidateDictionaryValueAttributeKeysBeforeValues(
            string operationCode,
            MShOperationTarget target,
            JObject operationArguments)
        {
            if (!string.Equals(
                    operationCode,
                    MShGnOperationsRegistrar.GetEditValuesOperationCode(),
                    StringComparison.OrdinalIgnoreCase)
                || target == null
                || string.IsNullOrWhiteSpace(target.ObjectId)
                || operationArguments == null)
                return;

            // With no "values" array, or an empty one, there are no row attributes to normalize
            // and the snapshot is never fetched.
            JArray rows = GetPropertyIgnoreCase(operationArguments, "values") as JArray;
            if (rows == null || rows.Count == 0) return;

            MShGnObjectInfo snapshot = operationHost.GetObject(
                target.ObjectId, false, false, true, true, 100, true);
            // If the snapshot or its Dictionary is null, the definition list stays empty. Any
            // supplied key then matches nothing, the single-attribute branch is skipped, and the
            // first key throws.
            JArray currentAttributes = snapshot == null || snapshot.Dictionary == null
                ? null
                : GetPropertyIgnoreCase(snapshot.Dictionary, "attributes") as JArray;
            var attributes = currentAttributes == null
                ? new List<JObject>()
                : currentAttributes.OfType<JObject>().ToList();

            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                JObject row = rows[rowIndex] as JObject;
                if (row == null) continue;
                JObject valueAttributes = GetPropertyIgnoreCase(row, "attributes") as JObject;
                if (valueAttributes == null || !valueAttributes.Properties().Any())
                    continue;

                // The properties are copied to a list first because the loop body adds and removes
                // properties on valueAttributes. Keys appended during the loop are not visited.
                foreach (
                    JProperty attributeProperty in
                    valueAttributes.Properties().ToList())
                {
                    string suppliedKey = attributeProperty.Name;
                    // A key is accepted if it equals, ignoring case, any identity alias of any
                    // existing attribute definition. Such keys are left unchanged.
                    bool matchesPresentDefinition =
                        attributes.Any(attribute =>
                            GetDictionaryStructureIdentityAliases(attribute)
                                .Contains(suppliedKey, StringComparer.OrdinalIgnoreCase));
                    if (matchesPresentDefinition) continue;

                    // An unknown key can be mapped automatically only when the dictionary has
                    // exactly one attribute. For example, if the only attribute has formulaIdent
                    // "Title" and a row holds {"Caption":"x"}, the row becomes {"Title":"x"}.
                    if (attributes.Count == 1)
                    {
                        JObject canonicalAttribute = attributes[0];
                        string canonicalKey = GetCanonicalDictionaryStructureKey(
                            canonicalAttribute);
                        // When the single attribute has no usable identity, control falls through
                        // to the unknown-key exception below.
                        if (!string.IsNullOrWhiteSpace(canonicalKey))
                        {
                            // Looks for the canonical key already present in the same row, so that
                            // an alias and the canonical key never both survive.
                            JProperty canonicalProperty = valueAttributes.Properties()
                                .FirstOrDefault(item => string.Equals(
                                    item.Name, canonicalKey, StringComparison.OrdinalIgnoreCase));
                            if (canonicalProperty == null)
                            {
                                // The value is cloned under the canonical key and then the alias
                                // property is removed. A JSON null value is written as an explicit
                                // null token.
                                valueAttributes[canonicalKey] = attributeProperty.Value == null
                                    ? JValue.CreateNull()
                                    : attributeProperty.Value.DeepClone();
                                attributeProperty.Remove();
                                continue;
                            }

                            // Alias and canonical key carry equal values, so only the alias is
                            // dropped. For example, {"Caption":"x","Title":"x"} becomes
                            // {"Title":"x"}.
                            if (JToken.DeepEquals(
                                    canonicalProperty.Value, attributeProperty.Value))
                            {
                                attributeProperty.Remove();
                                continue;
                            }
                            // Conflicting values for the alias and the canonical key cannot be
                            // reconciled, so validation stops with the path of the alias.
                            throw new AIModelOperationValidationException(
                                "values[" + rowIndex + "].attributes." + suppliedKey,
                                "один непротиворечивый ключ существующего DicAttribute",
                                attributeProperty.Value,
                                "В строке одновременно заданы неизвестный alias '" + suppliedKey +
                                "' и канонический ключ '" + canonicalKey +
                                "' с разными значениями. Runtime не может выбрать значение автоматически; оставь только один ключ.");
                        }
                    }

                    // Reached when there are zero or several definitions, or no canonical key. The
                    // query is limited to this dictionary's code so that the exception can offer
                    // its real attributes as candidates.
                    var attributeQuery = new AIValidationCandidateQuery
                    {
                        Kind = "dictionary_attribute",
                        Source = "live_dictionary_structure",
                        RequiredValueKind = "object_code",
                        Filters = new JObject
                        {
                            ["dictionary_code"] = target.ObjectId
                        }
                    };
                    // Stops at the first unresolved key. Rewrites already made to earlier keys and
                    // rows remain in operationArguments.
                    throw new AIModelOperationValidationException(
                        "values[" + rowIndex + "].attributes." + suppliedKey,
                        "фактический FormulaIdent/ObjCode/ObjName/ObjFullName существующего DicAttribute",
                        new JValue(suppliedKey),
                        "Неизвестный ключ атрибута '" + suppliedKey +
                        "'. Слова FormulaIdent, ObjCode, ObjName и ObjFullName обозначают поля identity и не являются литеральными ключами attributes. Используй identity конкретного DicAttribute из candidates; безопасный универсальный вариант — candidate.code. Ошибка обнаружена до исполнения операции, поэтому тот же operation_input_id можно использовать после исправления.",
                        attributeQuery);
                }
            }
        }

        /// <summary>
        /// Collects an attribute's identity values in a fixed field order. Blank values are dropped
        /// and case-insensitive duplicates are removed. A null item yields an empty list, so it
        /// matches no key.
        /// </summary>
        private static List<string> GetDictionaryStructureIdentityAliases(JObject item)
        {
            if (item == null) return new List<string>();
            return new[]
            {
                GetOptionalStrictString(item, "formulaIdent"),
                GetOptionalStrictString(item, "objCode"),
                GetOptionalStrictString(item, "name"),
                GetOptionalStrictString(item, "objName"),
                GetOptionalStrictString(item, "fullName"),
                GetOptionalStrictString(item, "objFullName")
            }.Where(value => !string.IsNullOrWhiteSpace(value))
             .Distinct(StringComparer.OrdinalIgnoreCase)
             .ToList();
        }

        /// <summary>
        /// Returns the first non-null identity value in the same field order as the alias list,
        /// with formulaIdent first. The ?? operator skips only null, so the caller's whitespace
        /// check is what rejects a blank result.
        /// </summary>
        private static string GetCanonicalDictionaryStructureKey(
            JObject item)
        {
            return GetOptionalStrictString(item, "formulaIdent")
                ?? GetOptionalStrictString(item, "objCode")
                ?? GetOptionalStrictString(item, "name")
                ?? GetOptionalStrictString(item, "objName")
                ?? GetOptionalStrictString(item, "fullName")
                ?? GetOptionalStrictString(item, "objFullName");
        }

        /// <summary>
        /// Checks display-name rules only for the edit-values operation on a target with an
        /// ObjectId. For an existing dictionary outside a high-level plan it does nothing further;
        /// for a new dictionary task it throws at the first broken rule.
        /// </summary>
        private void ValidateDictionaryDisplayNameAttributeBeforeValues(
            AIExecutionPlan activePlan,
            string operationCode,
            MShOperationTarget target,
            JObject operationArguments)
        {
            if (!string.Equals(
                    operationCode,
                    MShGnOperationsRegistrar.GetEditValuesOperationCode(),
                    StringComparison.OrdinalIgnoreCase)
                || target == null
                || string.IsNullOrWhiteSpace(target.ObjectId))
                return;

            // Unlike the key normalizer, this snapshot passes ValidationCandidateInlineLimit and
            // reads "attributes" and "valuesAvailability" with the case-sensitive indexer.
            MShGnObjectInfo snapshot = operationHost.GetObject(
                target.ObjectId, false, false, true, true, ValidationCandidateInlineLimit, true);
            JArray currentAttributes = snapshot == null || snapshot.Dictionary == null
                ? null
                : snapshot.Dictionary["attributes"] as JArray;
            JObject currentAvailability = snapshot == null || snapshot.Dictionary == null
                ? null
                : snapshot.Dictionary["valuesAvailability"] as JObject;
            // A missing availability object or a missing or null isNewObject counts as not a
            // draft.
            bool isDraftDictionary = currentAvailability != null &&
                (bool?)currentAvailability["isNewObject"] == true;
            // A high-level plan alone marks the task as new, even when the dictionary itself is
            // not a draft.
            bool isNewDictionaryTask = (activePlan != null && activePlan.IsHighLevelTask)
                                       || isDraftDictionary;
            JObject propertyPatch = snapshot == null || snapshot.Dictionary == null
                ? null
                : GetPropertyIgnoreCase(snapshot.Dictionary, "propertyPatch") as JObject;
            // DescFieldName names the field holding the display name. The matching attribute is
            // found by its fieldName. If DescFieldName is absent, string.Equals treats two nulls
            // as equal, so an attribute without a fieldName can be selected.
            string descFieldName = GetOptionalStrictString(
                propertyPatch, "DescFieldName");
            JObject displayNameDefinition = currentAttributes == null
                ? null
                : currentAttributes.OfType<JObject>().FirstOrDefault(
                    attribute => string.Equals(
                        GetOptionalStrictString(attribute, "fieldName"),
                        descFieldName,
                        StringComparison.OrdinalIgnoreCase));
            // Both a missing definition and a non-TEXT valueType leave this flag false. The
            // valueType comparison ignores case.
            bool configuredDisplayNameIsText = displayNameDefinition != null &&
                                               string.Equals(
                                                   GetOptionalStrictString(displayNameDefinition, "valueType"),
                                                   "TEXT",
                                                   StringComparison.OrdinalIgnoreCase);

            // Either branch throws. The inner check only chooses between reporting a stage
            // contract gap and asking for the display attribute to be created first.
            if (isNewDictionaryTask && !configuredDisplayNameIsText)
            {
                AIExecutionStageState currentStage = activePlan == null
                    ? null
                    : GetCurrentStageUnsafe(activePlan);
                bool hadCompleteStageSnapshot;
                // If the stage snapshot is incomplete, both visibility flags below default to
                // true. The check then falls through to the second, "create the attribute first"
                // exception.
                List<string> stageEntityTypes = ResolveApprovedStageOperationEntityTypes(
                    activePlan, currentStage, out hadCompleteStageSnapshot);
                bool plannedDescriptorVisible = !hadCompleteStageSnapshot ||
                    stageEntityTypes.Any(type => string.Equals(
                        type, "DicAttribute", StringComparison.OrdinalIgnoreCase));
                // The current stage's catalog must contain all three operation codes; a missing
                // stage or a null code list makes this false.
                bool descriptorClosureVisible = !hadCompleteStageSnapshot ||
                    (currentStage != null && currentStage.CatalogOperationCodes != null &&
                     new[]
                     {
                         "GnCreate_15",
                         "GnEditDescription_15",
                         "GnEditProperties_15"
                     }.All(code => currentStage.CatalogOperationCodes.Contains(
                         code, StringComparer.OrdinalIgnoreCase)));
                if (!plannedDescriptorVisible || !descriptorClosureVisible)
                {
                    throw new AIModelOperationValidationException(
                        "dictionary.attributes",
                        "В validated DESIGN должен существовать planned DicAttribute отображаемого наименования, а execution_dictionaries должен содержать полный operation closure для его реализации.",
                        currentAttributes,
                        "stage_contract_gap: не вызывай model_get_operation_input/model_list_operations для GnCreate_15 и не ищи обходную операцию. Текущий hard-filter не содержит полного набора GnCreate_15/GnEditDescription_15/GnEditProperties_15 либо planned DicAttribute отсутствует; исправляется DESIGN/runtime compilation, успешные mutations не повторяются.");
                }
                throw new AIModelOperationValidationException(
                    "dictionary.attributes",
                    "Перед GnEditValues_8 создай и настрой уже planned DicAttribute отображаемого наименования через разрешенные stage operations (тип TEXT).",
                    currentAttributes,
                    "У справочника не настроено текстовое поле DescFieldName, связанное с фактическим planned DicAttribute. Используй prepared target/display_attribute_ref; имя атрибута не угадывай по строке.");
            }

            // Runs only for new dictionary tasks. At this point the display attribute is known to
            // be TEXT, because otherwise the block above has already thrown.
            if (isNewDictionaryTask && operationArguments != null)
            {
                JArray rows = operationArguments["values"] as JArray;
                // Rejects the first row that has a top-level valName or name property, whatever
                // its value, with the name matched case-insensitively.
                JObject settableNameRow = rows == null
                    ? null
                    : rows.OfType<JObject>().FirstOrDefault(row =>
                        row.Properties().Any(property =>
                            string.Equals(property.Name, "valName", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(property.Name, "name", StringComparison.OrdinalIgnoreCase)));
                if (settableNameRow != null)
                    throw new AIModelOperationValidationException(
                        "values[].valName",
                        "Для пользовательского справочника не передавать valName/name; записать наименование в attributes по фактическому ключу текстового атрибута отображаемого наименования.",
                        settableNameRow,
                        "Прямое заполнение ValName запрещено для нового справочника и верхнеуровневой задачи. ValName формируется системой из атрибута наименования.");

                if (rows != null && configuredDisplayNameIsText && displayNameDefinition != null)
                {
                    // Only formulaIdent, objCode, name, objName, fullName and objFullName of the
                    // display attribute are accepted as keys here.
                    var displayNameKeys = new[]
                    {
                        GetOptionalStrictString(displayNameDefinition, "formulaIdent"),
                        GetOptionalStrictString(displayNameDefinition, "objCode"),
                        GetOptionalStrictString(displayNameDefinition, "name"),
                        GetOptionalStrictString(displayNameDefinition, "objName"),
                        GetOptionalStrictString(displayNameDefinition, "fullName"),
                        GetOptionalStrictString(displayNameDefinition, "objFullName")
                    }.Where(value => !string.IsNullOrWhiteSpace(value))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .ToList();
                    // If the display attribute has no identity values at all, rows are not checked
                    // for a display value.
                    if (displayNameKeys.Count > 0)
                    {
                        for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                        {
                            JObject row = rows[rowIndex] as JObject;
                            if (row == null) continue;
                            JObject attributes = GetPropertyIgnoreCase(row, "attributes") as JObject;
                            // Only the first property whose name matches one of the display keys
                            // is examined.
                            JProperty displayProperty = attributes == null
                                ? null
                                : attributes.Properties().FirstOrDefault(
                                    property => displayNameKeys.Contains(
                                        property.Name, StringComparer.OrdinalIgnoreCase));
                            JToken displayValue = displayProperty == null ? null : displayProperty.Value;
                            // A missing property, a JSON null or a whitespace-only string fails
                            // this check. Numbers, booleans, objects and arrays all pass, so 0 or
                            // false count as a value.
                            bool hasDisplayValue = displayValue != null &&
                                displayValue.Type != JTokenType.Null &&
                                (displayValue.Type != JTokenType.String ||
                                 !string.IsNullOrWhiteSpace(displayValue.Value<string>()));
                            if (hasDisplayValue) continue;
                            // Reports the first row without a display value; any later rows are
                            // not checked.
                            throw new AIModelOperationValidationException(
                                "values[" + rowIndex + "].attributes",
                                "непустое отображаемое наименование по одному из ключей: " + string.Join(", ", displayNameKeys),
                                attributes,
                                "Для новой строки GnEditValues_8 значение отображаемого наименования обязательно. Передай его в attributes, где имя свойства равно фактическому значению FormulaIdent/ObjCode/ObjName/ObjFullName текстового атрибута наименования; сами слова FormulaIdent/ObjCode/ObjName/ObjFullName ключами не являются. Ошибка обнаружена до исполнения операции; используй тот же operation_input_id после исправления arguments.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a schema for an array of strings. A description is added only when it is not
        /// blank.
        /// </summary>
        private static Dictionary<string, object> CreateStringArraySchema(string description = null)
        {
            var schema = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["items"] = new Dictionary<string, object> { ["type"] = "string" }
            };
            if (!string.IsNullOrWhiteSpace(description)) schema["description"] = description;
            return schema;
        }

        private static Dictionary<string, object> CreateNullableStringSchema(string description = null)
        {
            // Expresses a nullable string as the JSON Schema type union ["string","null"].
            var schema = new Dictionary<string, object>
            {
                ["type"] = new[] { "string", "null" }
            };
            if (!string.IsNullOrWhiteSpace(description))
                schema["description"] = description;
            return schema;
        }

        /// <summary>
        /// Every property is listed as required and additionalProperties is false. An absent
        /// existing object is therefore sent as an explicit null rather than an omitted field, and
        /// action is limited to create, reuse or modify.
        /// </summary>
        private static Dictionary<string, object> CreateNamedArchitectureObjectSchema()
        {
            return new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = new Dictionary<string, object>
                {
                    ["design_ref"] = new Dictionary<string, object>
                    { ["type"] = "string" },
                    ["name"] = new Dictionary<string, object>
                    { ["type"] = "string" },
                    ["action"] = new Dictionary<string, object>
                    {
                        ["type"] = "string",
                        ["enum"] = new[] { "create", "reuse", "modify" }
                    },
                    ["purpose"] = new Dictionary<string, object>
                    { ["type"] = "string" },
                    ["architectural_role"] = new Dictionary<string, object>
                    { ["type"] = "string" },
                    ["existing_object_code"] = CreateNullableStringSchema()
                },
                ["required"] = new[]
                {
                    "design_ref", "name", "action", "purpose",
                    "architectural_role", "existing_object_code"
                },
                ["additionalProperties"] = false
            };
        }

        private static Dictionary<string, object> CreateDesignSemanticRequirementSchema()
        {
            // A closed object with two required strings: an id and its semantic requirement text.
            return new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = new Dictionary<string, object>
                {
                    ["requirement_design_id"] = new Dictionary<string, object>
                    { ["type"] = "string" },
                    ["semantic_requirement"] = new Dictionary<string, object>
                    { ["type"] = "string" }
                },
                ["required"] = new[] { "requirement_design_id", "semantic_requirement" },
                ["additionalProperties"] = false
            };
        }

        /// <summary>
        /// dictionary_design_id is always declared as a nullable string. dictionaryRequired only
        /// decides whether it also appears in the required list.
        /// </summary>
        private static Dictionary<string, object> CreateDesignSelectionRequirementSchema(
            bool dictionaryRequired)
        {
            var properties = new Dictionary<string, object>
            {
                ["selection_design_id"] = new Dictionary<string, object>
                { ["type"] = "string" },
                ["dictionary_design_id"] = CreateNullableStringSchema(
                    "Logical design_id of the Dictionary. Required for Formula selections; optional when the owner already identifies one Dictionary."),
                ["semantic_requirement"] = new Dictionary<string, object>
                { ["type"] = "string" }
            };
            var required = new List<string>
            {
                "selection_design_id", "semantic_requirement"
            };
            if (dictionaryRequired) required.Add("dictionary_design_id");
            return new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = required.ToArray(),
                ["additionalProperties"] = false
            };
        }

    }
}
