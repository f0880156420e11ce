/*
 * Builds the JSON Schema fragments, as Newtonsoft JObject trees, that describe the AI-facing
 * payloads of area formatting operations, and builds two of the operation definitions that use
 * them. Every schema builder is a pure function that creates a new tree on each call and reads no
 * shared state, so callers may change the result freely. The two definition builders fill an
 * MShOperationDefinition, attach parameter definitions whose JsonSchema comes from the matching
 * builder, and route execution through a delegate handler to the Execute* method of the same
 * operation. The schemas use standard JSON Schema keywords, plus "x-ai-*" keys that validators
 * ignore and that carry guidance text only.
 */
using ElveBex.DraroTro;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Returns the schema for one full-state displayed-fields payload: a tuple-like object
        /// whose Item1 is a dictionary code and whose Item2 is the complete ordered field list. The
        /// per-field schema is built first so it can be placed under Item2's "items".
        /// </summary>
        private static JObject BuildAreaDisplayedFieldsAiJsonSchema()
        {
            // The field schema lists all four properties in "required", yet the two Replacement*
            // properties also allow null. A caller therefore has to send an explicit null rather
            // than omit the key. With additionalProperties false, any extra key makes the field
            // invalid.
            JObject fieldSchema = new JObject
            {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["description"] = "Одно отображаемое поле заголовка справочника области данных.",
                ["properties"] = new JObject
                {
                    ["AttrInd"] = new JObject
                    {
                        ["type"] = "integer",
                        ["minimum"] = -1,
                        ["description"] = "Для CODE/CODE_DATE использовать -1; для атрибутных типов передать фактический index из model_get_object.dictionary.attributes."
                    },
                    ["FieldType"] = new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray(
                            "CODE",
                            "CODE_DATE",
                            "ATTRIBUTE",
                            "ATTRIBUTE_G",
                            "CODE_ATTRIBUTE",
                            "DIC_ATTRIBUTE",
                            "DATE_ATTRIBUTE_D",
                            "DATE_ATTRIBUTE_M",
                            "EXPRESSION")
                    },
                    ["ReplacementStr"] = new JObject
                    {
                        ["type"] = new JArray("string", "null"),
                        ["description"] = "Строка замен значений или null."
                    },
                    ["ReplacementHdFieldName"] = new JObject
                    {
                        ["type"] = new JArray("string", "null"),
                        ["description"] = "Переопределенное имя заголовка или null."
                    }
                },
                ["required"] = new JArray("AttrInd", "FieldType", "ReplacementStr", "ReplacementHdFieldName"),
                ["examples"] = new JArray
                {
                    new JObject
                    {
                        // The first example shows an attribute-backed field: AttrInd 0 picks the
                        // first attribute, and both replacement values are null. The second shows
                        // that CODE uses the sentinel -1 and can still rename its header. The
                        // schema's minimum of -1 admits exactly that sentinel and rejects -2 or
                        // lower.
                        ["AttrInd"] = 0,
                        ["FieldType"] = "ATTRIBUTE",
                        ["ReplacementStr"] = JValue.CreateNull(),
                        ["ReplacementHdFieldName"] = JValue.CreateNull()
                    },
                    new JObject
                    {
                        ["AttrInd"] = -1,
                        ["FieldType"] = "CODE",
                        ["ReplacementStr"] = JValue.CreateNull(),
                        ["ReplacementHdFieldName"] = "Код"
                    }
                }
            };

            // The outer object needs both Item1 and Item2. Item1 must be a non-empty string,
            // because minLength is 1. An empty Item2 array is valid and, as the description says,
            // clears every displayed field of that dictionary, so an empty list is not a no-op.
            return new JObject
            {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["description"] = "FULL-STATE REPLACE отображаемых полей одного справочника области (включая service measures): Item2 является полным конечным составом; existing fields автоматически не сохраняются.",
                ["properties"] = new JObject
                {
                    ["Item1"] = new JObject
                    {
                        ["type"] = "string",
                        ["minLength"] = 1,
                        ["description"] = "Точный DicCode справочника горизонтальной или вертикальной оси."
                    },
                    ["Item2"] = new JObject
                    {
                        ["type"] = "array",
                        ["items"] = fieldSchema,
                        ["description"] = "ПОЛНЫЙ конечный упорядоченный List<MShDicField>; runtime не делает existing + requested. Пустой список полностью очищает отображаемые поля этого dicCode."
                    }
                },
                ["required"] = new JArray("Item1", "Item2"),
                ["examples"] = new JArray
                {
                    new JObject
                    {
                        // Sample payload: one dictionary code paired with a single ATTRIBUTE field
                        // at index 0. Because the list is full-state, applying it would leave that
                        // dictionary with only this one displayed field.
                        ["Item1"] = "10000001",
                        ["Item2"] = new JArray
                        {
                            new JObject
                            {
                                // This nested object must satisfy fieldSchema as well: all four
                                // keys are present, and the nulls meet the string-or-null types.
                                ["AttrInd"] = 0,
                                ["FieldType"] = "ATTRIBUTE",
                                ["ReplacementStr"] = JValue.CreateNull(),
                                ["ReplacementHdFieldName"] = JValue.CreateNull()
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Returns the PATCH schema for per-dictionary header formatting. Every property is
        /// optional, but minProperties 1 rejects an empty object, so a patch has to change at least
        /// one field. DicFields is left out of the property list, and with additionalProperties
        /// false a payload that tries to set it fails validation.
        /// </summary>
        private static JObject BuildAreaDictionaryFormatAiJsonSchema()
        {
            // Visual properties (fonts and colors) and flags come from separate helper builders,
            // each given only its Russian description. The "x-ai-application-boundary" key carries
            // routing guidance and is not enforced by any validator.
            return new JObject
            {
                ["type"] = "object",
                ["minProperties"] = 1,
                ["additionalProperties"] = false,
                ["description"] = "PATCH MShArDicFormat для единого форматирования всех заголовков конкретного справочника. Справочник по горизонтали соответствует строкам заголовочной части; справочник по вертикали — столбцам. Механизм охватывает обычные и узловые заголовки и применяется одинаково ко всем значениям справочника. Формат по конкретному значению/набору значений/selection/expression реализуется через AxisFormatRules. DicFields сюда не входит: displayed fields меняются отдельной Area.Dictionary.DisplayFields operation.",
                ["properties"] = new JObject
                {
                    ["HeaderFont"] = BuildVisualPatchField("Шрифт значений справочника при отображении заголовков таблицы."),
                    ["HeaderFontColor"] = BuildVisualPatchField("Цвет шрифта значений справочника при отображении заголовков таблицы."),
                    ["IsDrill"] = OptionalBooleanPatchField("Позволяет скрывать и раскрывать подчинённые элементы иерархии."),
                    ["IsHdFieldsLabel"] = OptionalBooleanPatchField("Выводить наименование поля заголовка в левом верхнем углу области."),
                    ["IsNodeShift"] = OptionalBooleanPatchField("При отображении заголовка узлового элемента делать отступ от края."),
                    ["IsWrap"] = OptionalBooleanPatchField("Отображать текст ячейки в несколько строк."),
                    ["NodeBackColor"] = BuildVisualPatchField("Цвет фона заголовков узловых элементов."),
                    ["NodeFont"] = BuildVisualPatchField("Шрифт заголовков узловых элементов иерархии."),
                    ["NodeFontColor"] = BuildVisualPatchField("Цвет шрифта заголовков узловых элементов.")
                },
                ["x-ai-application-boundary"] =
                    "Area.DictionaryAllLabelFormatting задаёт единое оформление всех заголовков конкретного справочника: horizontal -> строки заголовков, vertical -> столбцы заголовков, включая узловые заголовки. Формат, зависящий от конкретного значения, набора значений, selection или expression, относится к Area.AxisFormatRules. Требования к данным маршрутизируй в Area FormatParameters, MeasureDataFormat или AxisFormatRules по правилу применения."
            };
        }

        /// <summary>
        /// Returns the PATCH schema for area-wide parameters. Omitted fields are kept, and
        /// minProperties 1 forbids an empty patch.
        /// </summary>
        private static JObject BuildAreaParametersAiJsonSchema()
        {
            // FirstColumn and ShiftRow are built by the integer helper with 0 as the second
            // argument, while the other fields take only a description. The three Label* visual
            // fields and IsBoldLabelNode stay patchable here, but their descriptions steer AI
            // callers toward the per-dictionary format instead.
            return new JObject
            {
                ["type"] = "object",
                ["minProperties"] = 1,
                ["additionalProperties"] = false,
                ["description"] = "PATCH MShAreaParameters. Для каскада форматирования этот механизм задаёт базовый формат данных всей Area; AreaLabel* отдельно форматируют наименование Area. Непереданные поля сохраняются. Требования к заголовкам конкретных справочников реализуй через MShArDicFormat.",
                ["properties"] = new JObject
                {
                    ["AreaLabelBackColor"] = BuildVisualPatchField("Цвет фона для наименования области данных."),
                    ["AreaLabelFont"] = BuildVisualPatchField("Шрифт наименования области данных."),
                    ["AreaLabelFontColor"] = BuildVisualPatchField("Цвет шрифта наименования области данных."),
                    ["AreaLabelText"] = OptionalStringPatchField("Текст в начале области; если не задан в модели, используется короткое наименование области."),
                    ["DataBackColor"] = BuildVisualPatchField("Цвет фона ячеек с данными при отображении таблицы."),
                    ["DataFont"] = BuildVisualPatchField("Шрифт для отображения данных в таблице."),
                    ["DataFontColor"] = BuildVisualPatchField("Цвет шрифта данных при отрисовке таблицы."),
                    ["DataNodeBackColor"] = BuildVisualPatchField("Цвет фона узловых элементов в таблице данных."),
                    ["DataNumberFormat"] = OptionalStringPatchField("Формат отображения чисел; синтаксис MS Excel английской версии."),
                    ["FirstColumn"] = OptionalIntegerPatchField("Номер столбца, с которого начинается отображение области на листе.", 0),
                    ["IsAreaLabel"] = OptionalBooleanPatchField("Выводить наименование области данных перед её содержимым."),
                    ["IsBoldDataNode"] = OptionalBooleanPatchField("Делать шрифт узловых элементов иерархии жирным при отображении данных."),
                    ["IsBoldLabelNode"] = OptionalBooleanPatchField("Общее свойство MShAreaParameters для узловых заголовков; при AI-проектировании формат узлов конкретного справочника задавай через MShArDicFormat."),
                    ["IsCellJoinX"] = OptionalBooleanPatchField("Объединять ячейки заголовков вышестоящего справочника по горизонтали."),
                    ["IsCellJoinY"] = OptionalBooleanPatchField("Объединять ячейки заголовков вышестоящего справочника по вертикали."),
                    ["LabelBackColor"] = BuildVisualPatchField("Общее свойство MShAreaParameters для заголовков. Для AI-требований к оформлению заголовков справочников выбирай механизм MShArDicFormat."),
                    ["LabelFont"] = BuildVisualPatchField("Общее свойство MShAreaParameters для заголовков. Для AI-требований к оформлению заголовков справочников выбирай механизм MShArDicFormat."),
                    ["LabelFontColor"] = BuildVisualPatchField("Общее свойство MShAreaParameters для заголовков. Для AI-требований к оформлению заголовков справочников выбирай механизм MShArDicFormat."),
                    ["ShiftRow"] = OptionalIntegerPatchField("Отступ в строках/ячейках от начала или предыдущей области при размещении на листе.", 0)
                }
            };
        }

        /// <summary>
        /// Builds the axis format rule schema in two modes. With patch true it describes changes to
        /// an existing rule; with patch false it describes the content of a new rule. The property
        /// set is the same in both modes; only the minimum property count and the description
        /// change.
        /// </summary>
        private static JObject BuildAxisFormatRuleAiJsonSchema(bool patch)
        {
            // The selection schema is taken from its builder and then has its "type" replaced, so
            // RuleSelection also accepts null. A rule can then clear its selection or rely on
            // RuleExpression alone.
            JObject selectionSchema = BuildSelectionAiJsonSchema();
            // Replacing "type" in this way drops whatever single type the builder set, so both an
            // object and null validate.
            selectionSchema["type"] = new JArray("object", "null");

            // The expression schema is used as returned, with no null type added here, so whether
            // RuleExpression may be null depends on its builder alone.
            JObject expressionSchema = BuildFilterExpressionAiJsonSchema();

            // minProperties follows the mode: a patch needs at least one property, and a new rule
            // needs at least two. For example, {"RuleName":"A"} is a valid patch but not a valid
            // new rule, while {"RuleName":"A","IsX":true} passes in both modes.
            return new JObject
            {
                ["type"] = "object",
                ["minProperties"] = patch ? 1 : 2,
                ["additionalProperties"] = false,
                ["description"] =
                    patch
                        ? "PATCH MShAxisFormatRule. Непереданные поля сохраняются; SessionUniqueKey/iList передаются отдельно или выводятся Runtime."
                        : "Semantic content нового MShAxisFormatRule из FormatRuleForm. SessionUniqueKey не передавай: Runtime присваивает identity новому правилу.",
                ["properties"] = new JObject
                {
                    ["RuleName"] = OptionalStringPatchField("Наименование правила форматирования."),
                    ["IsX"] = OptionalBooleanPatchField("Ось динамического правила: true — горизонтальная X и соответствующие строки; false — вертикальная Y и соответствующие столбцы."),
                    ["RuleSelection"] = selectionSchema,
                    ["RuleExpression"] = expressionSchema,
                    ["BackColor"] = BuildVisualPatchField("Цвет фона заголовков и/или данных для значений справочников оси, выбранных правилом."),
                    ["Font"] = BuildVisualPatchField("Шрифт заголовков и/или данных для значений справочников оси, выбранных правилом."),
                    ["FontColor"] = BuildVisualPatchField("Цвет шрифта заголовков и/или данных для значений справочников оси, выбранных правилом."),
                    ["HeaderInd"] = OptionalIntegerPatchField("Справочник, к которому применяется правило: 0 — все справочники; 1 и далее — порядковый номер справочника на оси.", 0),
                    ["IsBlock"] = OptionalBooleanPatchField("Запрещает редактирование данных, соответствующих значениям справочников оси, выбранным правилом."),
                    ["IsData"] = OptionalBooleanPatchField("Применять правило к данным."),
                    ["IsExtHeader"] = OptionalBooleanPatchField("Применять правило к расширению заголовка."),
                    ["IsHeader"] = OptionalBooleanPatchField("Применять правило к значениям справочника оси в заголовках."),
                    ["NumberFormat"] = OptionalStringPatchField("Числовой формат; синтаксис MS Excel английской версии.")
                },
                ["x-ai-condition"] =
                    "RuleSelection и RuleExpression — альтернативные способы фильтрации строк/столбцов выбранной оси. Если формат зависит от конкретного значения или набора значений справочника, используй RuleSelection; RuleExpression — для динамического выражения. После отбора IsHeader/IsExtHeader/IsData определяют форматируемую часть соответствующих строк/столбцов. Произвольный набор отдельных ячеек этим механизмом не задаётся. factual codes inside selection/expression нельзя придумывать.",
                ["x-ai-formatting-precedence"] =
                    "Каскад: DictionaryAllLabelFormatting -> Area FormatParameters(data; AreaLabel отдельно) -> MeasureDataFormat -> AxisFormatRules. Последующий механизм может переопределять только явно задаваемые им свойства. Внутри AxisFormatRules порядок списка определяет порядок применения правил."
            };
        }

        /// <summary>
        /// Returns the PATCH schema for one measure's data format. Its conditional block ties the
        /// dictionary fields to DataType, and the x-ai-mode-contracts text describes clearing of
        /// fields between modes that the schema itself does not enforce.
        /// </summary>
        private static JObject BuildMeasureDataFormatAiJsonSchema()
        {
            // As in the axis rule schema, DicSel reuses the selection schema with its type widened
            // to object-or-null, so the dictionary selection can be cleared with an explicit null.
            JObject selectionSchema = BuildSelectionAiJsonSchema();
            // This widening must stay, because a null DicSel would otherwise fail the selection
            // builder's own type.
            selectionSchema["type"] = new JArray("object", "null");

            // DicFldType lists null both in "type" and inside "enum". The enum keyword rejects any
            // value it does not list, so removing null from either one would make an explicit null
            // invalid. DicAttrInd keeps the -1 floor used for non-attribute field types.
            return new JObject
            {
                ["type"] = "object",
                ["minProperties"] = 1,
                ["additionalProperties"] = false,
                ["description"] =
                    "PATCH MShMeasDataFormat конкретной переменной. При MEASURES по горизонтали формат применяется ко всем данным соответствующих переменной строк; при MEASURES по вертикали — ко всем данным соответствующих столбцов. При смене DataType COMMON должен явно задать/очистить несовместимые mode-specific fields, а не оставлять старое semantic состояние.",
                ["properties"] = new JObject
                {
                    ["DataType"] = new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("NUMBER", "BOOL", "DATE", "DICTIONARY"),
                        ["description"] = "Режим формата данных из DataFormat UI.",
                        ["x-ai-requirement"] = "OPTIONAL_PRESERVE"
                    },
                    ["NumberFormat"] = OptionalStringPatchField("Числовой формат для DataType=NUMBER; синтаксис MS Excel английской версии."),
                    ["DicCode"] = OptionalStringPatchField("Точный physical code справочника для DataType=DICTIONARY; это factual identity, не display name."),
                    ["DicSel"] = selectionSchema,
                    ["DicFldType"] = new JObject
                    {
                        ["type"] = new JArray("string", "null"),
                        ["enum"] = new JArray(
                            "CODE",
                            "CODE_DATE",
                            "ATTRIBUTE",
                            "ATTRIBUTE_G",
                            "CODE_ATTRIBUTE",
                            "DIC_ATTRIBUTE",
                            "DATE_ATTRIBUTE_D",
                            "DATE_ATTRIBUTE_M",
                            "EXPRESSION",
                            JValue.CreateNull()),
                        ["description"] = "Native код типа отображаемого поля из того же DimFieldTypeList, который использует DataFormat UI.",
                        ["x-ai-requirement"] = "OPTIONAL_PRESERVE",
                        ["x-ai-omit-effect"] = "PRESERVE"
                    },
                    ["DicAttrInd"] = new JObject
                    {
                        ["type"] = "integer",
                        ["minimum"] = -1,
                        ["description"] = "Индекс атрибута для dictionary field mode. Для CODE/CODE_DATE UI использует -1; для атрибутных типов factual AttrInd бери из dictionary.attributes. UI допускает -1, если конкретный атрибут ещё не выбран.",
                        ["x-ai-requirement"] = "CONDITIONAL_REQUIRED"
                    }
                },
                ["allOf"] = new JArray
                {
                    new JObject
                    {
                        // The "if" clause has its own "required": ["DataType"]. Without it, a
                        // patch that omits DataType would vacuously match the "if" and be forced
                        // to send DicCode and DicFldType. Traced: {"DicCode":"X"} passes because
                        // the if fails; {"DataType":"NUMBER"} passes; {"DataType":"DICTIONARY"}
                        // fails until both DicCode and DicFldType are present.
                        ["if"] = new JObject
                        {
                            ["properties"] = new JObject
                            {
                                ["DataType"] = new JObject { ["const"] = "DICTIONARY" }
                            },
                            ["required"] = new JArray("DataType")
                        },
                        ["then"] = new JObject
                        {
                            ["required"] = new JArray("DicCode", "DicFldType")
                        }
                    }
                },
                ["x-ai-mode-contracts"] = new JObject
                {
                    ["NUMBER"] = "NumberFormat optional; dictionary-specific fields must not describe an active dictionary mode.",
                    ["BOOL"] = "Boolean display mode; clear incompatible number/dictionary settings when changing from another mode.",
                    ["DATE"] = "Date display mode; clear incompatible dictionary settings when changing from another mode.",
                    ["DICTIONARY"] =
                        "DicCode and DicFldType are required semantically; DicAttrInd is required for attribute display and -1 for non-attribute field modes; DicSel optional."
                }
            };
        }

        /// <summary>
        /// Returns the schema for a full-state map from dictionary code to aggregate flag. The
        /// schema sets no "properties", so any key name is accepted.
        /// </summary>
        private static JObject BuildAggregateDictionaryAiJsonSchema()
        {
            // additionalProperties is a schema here, not false, so every key's value must be a
            // boolean. {"A":true,"B":false} is valid and {"A":1} is not. There is no
            // minProperties, so an empty object is valid, and as a full state it means the final
            // map has no entries.
            return new JObject
            {
                ["type"] = "object",
                ["additionalProperties"] = new JObject { ["type"] = "boolean" },
                ["description"] = "FULL_STATE Dictionary<string,bool>: key = точный physical dictionary code Area; value = IsAggregate для расчёта формулы по иерархии этого справочника. Передай полный конечный словарь.",
                ["x-ai-requirement"] = "FULL_STATE"
            };
        }

        /// <summary>
        /// Assembles the operation that patches one dictionary's header format. Metadata is set
        /// first; then the handler and the two required parameters, dicCode and dicFormat, are
        /// attached to the new definition.
        /// </summary>
        private static MShOperationDefinition BuildSetAreaDictionaryFormatOperationDefinition()
        {
            // A new definition is created on each call, so separate registrations never share the
            // Parameters list.
            var operation = new MShOperationDefinition();
            // The code comes from a helper, so the string used when registering and the string
            // matched elsewhere stay in one place.
            operation.OperationCode = GetSetAreaDictionaryFormatOperationCode();
            operation.DisplayName = "Задание единого форматирования всех заголовков справочника";
            operation.Description = "PATCH MShArDicFormat выбранного справочника области данных через MShArea.SetDicFormat.";
            operation.AiStateSemantics = "PATCH";
            // The missing-field policy repeats that DicFields are kept, which matches the format
            // schema's lack of a DicFields property.
            operation.AiMissingFieldPolicy = "dicFormat является PATCH: Runtime накладывает переданные поля на текущий MShArDicFormat. Непереданные поля, включая DicFields, сохраняются.";
            // The six positional strings passed to BuildAiOperationDescription cover, in order:
            // purpose, UI source, target, runtime effect, execution and undo behaviour, and
            // calling guidance for the AI.
            operation.AiDescription = BuildAiOperationDescription(
                "Задает единое форматирование всех заголовков одного справочника Area/TableData: горизонтальное расположение справочника соответствует строкам, вертикальное — столбцам; применимо к обычным и узловым заголовкам и одинаково ко всем значениям справочника. Формат по конкретному значению/набору значений/selection/expression задаётся AxisFormatRules.",
                "Вкладка области данных, ArDicPropertyGrid; интерфейс формирует операцию после завершения редактирования.",
                "Область данных или табличные данные из target.objectId и справочник dicCode.",
                "В MShArea сохраняется MShArDicFormat; при построении таблицы он применяется к заголовкам всех соответствующих справочнику строк либо столбцов в зависимости от положения справочника на оси.",
                "Операция разработчика: выполняется автоматически сразу после изменения, попадает в несохраненные и может быть отменена.",
                "Передать dicCode подключенного справочника и только изменяемые поля dicFormat. Для выбора направления используй фактическое положение справочника: horizontal -> строки, vertical -> столбцы. Непереданные поля Runtime сохранит; DicFields не меняй этой операцией, если пользователь явно не формирует отдельный DisplayFields target.");
            // UseUiInput is false, so this definition supplies its inputs through the declared
            // parameters; the UI does not gather them.
            operation.UseUiInput = false;
            // The object type key, display name and integer code are all derived from the same
            // MSHGnTypes.Area value, which keeps the three fields consistent.
            operation.RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area);
            operation.RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area);
            // RelatedGnType keeps the numeric value of the enum member, converted with
            // Convert.ToInt32.
            operation.RelatedGnType = Convert.ToInt32(MSHGnTypes.Area);
            // The anonymous delegate only forwards the context, so all execution logic lives in
            // ExecuteSetAreaDictionaryFormatOperation and the definition holds no state of its
            // own.
            operation.Handler = new MShDelegateOperationHandler(
                delegate (MShOperationExecutionContext context)
                {
                    // The handler's result is returned unchanged to whatever invokes the
                    // definition.
                    return ExecuteSetAreaDictionaryFormatOperation(context);
                });
            // dicCode is a plain required string with no schema attached. Its value has to match a
            // dictionary connected to the target area.
            operation.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "dicCode",
                ParameterType = MShOperationParameterType.String,
                IsRequired = true,
                Description = "Код справочника области, для которого редактируется MShArDicFormat."
            });
            // dicFormat carries the PATCH schema built above. Because that schema has
            // minProperties 1, an empty patch fails validation, which agrees with AiIfMissing
            // saying the operation is unnecessary when there is nothing to change.
            operation.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "dicFormat",
                ParameterType = MShOperationParameterType.Object,
                IsRequired = true,
                AiRequirement = "PATCH",
                AiSource = "target_spec -> user_prompt -> current format facts only when needed",
                AiIfMissing = "Операция не нужна, если нет изменяемых formatting fields.",
                AiOmitEffect = "Непереданные nested fields сохраняются Runtime.",
                Description = "PATCH полей MShArDicFormat; передавать только изменяемые свойства.",
                JsonSchema = BuildAreaDictionaryFormatAiJsonSchema()
            });
            // Returns the fully populated definition; nothing in this method registers it
            // anywhere.
            return operation;
        }

        /// <summary>
        /// Assembles the operation that patches the area-wide formatting parameters. It follows the
        /// same construction order as the dictionary format builder but takes a single object
        /// parameter.
        /// </summary>
        private static MShOperationDefinition BuildEditAreaFormatParametersOperationDefinition()
        {
            var operation = new MShOperationDefinition();
            // The operation code comes from its own helper, separate from the dictionary format
            // code, so the two operations keep distinct identities.
            operation.OperationCode = GetEditAreaFormatParametersOperationCode();
            operation.DisplayName = "Редактирование параметров форматирования области";
            operation.Description = "PATCH общих MShArea.AreaParameters после редактирования AreaPropertyGrid.";
            operation.AiStateSemantics = "PATCH";
            // Every field missing from areaParameters is kept as it is, so sending one property
            // changes exactly one setting.
            operation.AiMissingFieldPolicy = "areaParameters является PATCH: Runtime сохраняет все непереданные поля текущего MShArea.AreaParameters.";
            // Per the guidance string, this mechanism's place in the formatting cascade is after
            // per-dictionary header formatting and before measure formatting. A later mechanism
            // overrides only the properties it sets explicitly.
            operation.AiDescription = BuildAiOperationDescription(
                "Задает базовое форматирование данных всей Area/TableData; AreaLabel-поля отдельно задают наименование области.",
                "Вкладка области данных, AreaPropertyGrid; операция создается автоматически после окончания редактирования.",
                "Область данных или табличные данные из target.objectId.",
                "Runtime накладывает PATCH на MShArea.AreaParameters; базовые Data* свойства применяются ко всем данным области, AreaLabel* — к наименованию области. Непереданные поля сохраняются.",
                "Операция разработчика: выполняется сразу, фиксируется в несохраненных изменениях и может быть отменена, хотя не показывается в списке доступных операций.",
                "Передать только изменяемые поля areaParameters. Runtime сохранит остальные. В каскаде форматирования этот механизм идёт после DictionaryAllLabelFormatting и до MeasureDataFormat. Для оформления заголовков конкретных справочников используй DictionaryAllLabelFormatting; для переменных — MeasureDataFormat; для динамического отбора — AxisFormatRules.");
            // As with the dictionary format operation, the inputs come from the declared parameter
            // and not from UI prompts.
            operation.UseUiInput = false;
            operation.RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area);
            operation.RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area);
            operation.RelatedGnType = Convert.ToInt32(MSHGnTypes.Area);
            // The handler forwards the execution context unchanged to
            // ExecuteEditAreaFormatParametersOperation.
            operation.Handler = new MShDelegateOperationHandler(
                delegate (MShOperationExecutionContext context)
                {
                    // Whatever that method returns becomes the operation's result.
                    return ExecuteEditAreaFormatParametersOperation(context);
                });
            // The single required parameter carries the area parameters PATCH schema. Unlike
            // dicFormat, it sets no AiIfMissing text.
            operation.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "areaParameters",
                ParameterType = MShOperationParameterType.Object,
                IsRequired = true,
                AiRequirement = "PATCH",
                AiSource = "target_spec -> user_prompt -> current format facts only when needed",
                AiOmitEffect = "Непереданные nested fields сохраняются Runtime.",
                Description = "PATCH общих параметров MShAreaParameters.",
                JsonSchema = BuildAreaParametersAiJsonSchema()
            });
            // Returns the definition to the caller, which owns its registration.
            return operation;
        }
    }
}
