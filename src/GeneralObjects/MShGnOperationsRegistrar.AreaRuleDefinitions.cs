/*
 * Builds the registry entries for development operations on data areas and table data. Each
 * builder returns a new MShOperationDefinition that bundles display text, guidance for AI callers,
 * the related object type, parameter definitions and a handler delegate, and every delegate hands
 * the execution context to a matching Execute method elsewhere in the partial class. The
 * definitions cover adding, patching, deleting and reordering axis format rules, editing area
 * measures, loading, opening and saving table data, and replacing an area's dictionary set. Only
 * the measure-change JSON schema is assembled here; the other schemas come from shared helper
 * builders.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ElveBex.DraroTro;
using NLog;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Defines the create operation for an area axis format rule. It is bound to the Area type
        /// through the object type key, type name and numeric Gn type, and it takes a single
        /// required object parameter. The missing-field policy tells the AI to send every semantic
        /// field and to leave SessionUniqueKey out, because the runtime assigns that key when the
        /// rule is created. Flags such as pending tracking and rollback are not set here, so they
        /// keep the defaults of MShOperationDefinition.
        /// </summary>
        private static MShOperationDefinition BuildCreateAreaAxisFormatRuleOperationDefinition()
            => new MShOperationDefinition
            {
                OperationCode = GetCreateAreaAxisFormatRuleOperationCode(),
                DisplayName = "Добавление правила форматирования",
                Description = "Добавляет новое MShAxisFormatRule в список правил форматирования осей области.",
                AiStateSemantics = "CREATE",
                AiMissingFieldPolicy = "axisFormatRule должен содержать все semantic fields нового правила. SessionUniqueKey для нового правила не придумывать: Runtime присваивает его при создании.",
                AiDescription = BuildAiOperationDescription(
                    "Добавляет динамическое правило форматирования строк или столбцов Area/TableData; этот механизм используется, когда формат зависит от конкретного значения, набора значений, selection или expression.",
                    "Вкладка области данных, AxisFormatRulesListView и FormatRuleForm.",
                    "Область данных или табличные данные из target.objectId; новое правило в axisFormatRule.",
                    "Правило добавляется в конец MShArea.AxisFormatRules. Горизонтальная ось означает соответствующие строки, вертикальная — соответствующие столбцы; RuleSelection/RuleExpression фильтрует их, а IsHeader/IsExtHeader/IsData выбирает форматируемую часть.",
                    "Операция разработчика: выполняется сразу, сохраняется как несохраненное изменение и может быть отменена.",
                    "axisFormatRule должен быть полным MShAxisFormatRule с допустимым условием и частью применения. Правило не адресует произвольный набор отдельных ячеек. AxisFormatRules применяются после DictionaryAllLabelFormatting, Area FormatParameters и MeasureDataFormat; порядок правил внутри списка значим."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.Area),
                Handler = new MShDelegateOperationHandler(
                    context => ExecuteCreateAreaAxisFormatRuleOperation(context)),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // This is the only parameter of the create operation. Its schema is built
                        // with false, while the edit operation builds the same schema with true;
                        // that flag is the only thing that differs between the two calls.
                        Name = "axisFormatRule",
                        ParameterType = MShOperationParameterType.Object,
                        IsRequired = true,
                        Description = "Semantic content нового MShAxisFormatRule из FormatRuleForm(null).",
                        JsonSchema = BuildAxisFormatRuleAiJsonSchema(false)
                    }
                }
            };

        /// <summary>
        /// Defines the PATCH operation for an existing axis format rule. The rule is identified by
        /// sessionUniqueKey, and the list position iList is optional. The missing-field policy and
        /// the axisFormatRule parameter both tell the AI that nested fields it leaves out are kept.
        /// The handler delegate forwards the context unchanged to
        /// ExecuteEditAreaAxisFormatRuleOperation.
        /// </summary>
        private static MShOperationDefinition BuildEditAreaAxisFormatRuleOperationDefinition()
            => new MShOperationDefinition
            {
                OperationCode = GetEditAreaAxisFormatRuleOperationCode(),
                DisplayName = "Редактирование правила форматирования",
                Description = "PATCH существующего MShAxisFormatRule по SessionUniqueKey через MShArea.SetAxisFormatRule.",
                AiStateSemantics = "PATCH",
                AiMissingFieldPolicy = "sessionUniqueKey — factual identity правила; iList Runtime выводит по sessionUniqueKey. axisFormatRule является PATCH: непереданные nested fields сохраняются.",
                AiDescription = BuildAiOperationDescription(
                    "Изменяет содержание существующего правила форматирования оси области, сохраняя его место в списке.",
                    "Вкладка области данных, AxisFormatRulesListView; запуск из меню строки или двойным щелчком открывает FormatRuleForm.",
                    "Область данных или табличные данные из target.objectId; строка правила определяется iList и sessionUniqueKey.",
                    "Указанное правило заменяется значением axisFormatRule, после чего обновляется отображение области.",
                    "Операция разработчика: выполняется сразу, добавляется в несохраненные изменения и имеет откат.",
                    "Передай sessionUniqueKey и только изменяемые поля axisFormatRule. iList технический и может быть опущен: Runtime вычислит актуальный индекс по sessionUniqueKey."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.Area),
                Handler = new MShDelegateOperationHandler(
                    context => ExecuteEditAreaAxisFormatRuleOperation(context)),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // iList is declared optional and tagged RUNTIME_IDENTITY with source
                        // Runtime. The AI may therefore omit it, and the text says the runtime
                        // finds the current index from sessionUniqueKey. sessionUniqueKey is the
                        // required parameter that identifies the rule.
                        Name = "iList",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = false,
                        AiRequirement = "RUNTIME_IDENTITY",
                        AiSource = "Runtime",
                        AiIfMissing = "Runtime находит актуальный индекс по sessionUniqueKey.",
                        AiOmitEffect = "Не влияет на semantic результат.",
                        Description = "Порядковый номер строки правила в AxisFormatRulesListView / MShArea.GetAxisFormatRule()."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "sessionUniqueKey",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = true,
                        Description = "Уникальный номер строки правила форматирования в текущей сессии."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "axisFormatRule",
                        ParameterType = MShOperationParameterType.Object,
                        IsRequired = true,
                        AiRequirement = "PATCH",
                        AiSource = "target_spec -> user_prompt -> current rule only when needed",
                        AiOmitEffect = "Непереданные nested fields сохраняются Runtime.",
                        Description = "PATCH полей существующего MShAxisFormatRule.",
                        JsonSchema = BuildAxisFormatRuleAiJsonSchema(true)
                    }
                }
            };

        /// <summary>
        /// Defines the deletion of an axis format rule. It declares the same identity pair as edit:
        /// optional iList and required sessionUniqueKey. It has no payload parameter, because
        /// removing the rule needs nothing beyond its identity.
        /// </summary>
        private static MShOperationDefinition BuildDeleteAreaAxisFormatRuleOperationDefinition()
            => new MShOperationDefinition
            {
                OperationCode = GetDeleteAreaAxisFormatRuleOperationCode(),
                DisplayName = "Удаление правила форматирования",
                Description = "Удаляет MShAxisFormatRule по SessionUniqueKey.",
                AiStateSemantics = "DELETE",
                AiMissingFieldPolicy = "sessionUniqueKey обязателен как factual identity; iList Runtime выводит по ключу.",
                AiDescription = BuildAiOperationDescription(
                    "Удаляет правило форматирования, которое больше не должно влиять на оформление области.",
                    "Вкладка области данных, AxisFormatRulesListView; пользовательский интерфейс показывает подтверждение удаления.",
                    "Область данных или табличные данные из target.objectId; удаляемая строка определяется iList и sessionUniqueKey.",
                    "Правило исключается из MShArea.AxisFormatRules, а снимок сохраняется для точного восстановления.",
                    "Операция разработчика: выполняется сразу, сохраняется в несохраненных изменениях и может быть отменена.",
                    "Перед запуском удостовериться, что правило действительно нужно удалить. Использовать factual sessionUniqueKey; iList Runtime вычислит сам."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.Area),
                Handler = new MShDelegateOperationHandler(
                    context => ExecuteDeleteAreaAxisFormatRuleOperation(context)),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // This iList declaration matches the one in the edit and move definitions,
                        // except for its description. If the rule for deriving the index changes,
                        // all three copies need the same change.
                        Name = "iList",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = false,
                        AiRequirement = "RUNTIME_IDENTITY",
                        AiSource = "Runtime",
                        AiIfMissing = "Runtime находит актуальный индекс по sessionUniqueKey.",
                        AiOmitEffect = "Не влияет на semantic результат.",
                        Description = "Порядковый номер удаляемого правила в AxisFormatRulesListView / MShArea.GetAxisFormatRule()."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "sessionUniqueKey",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = true,
                        Description = "Уникальный номер удаляемого правила форматирования в текущей сессии."
                    }
                }
            };

        /// <summary>
        /// Defines the reorder operation for axis format rules. The rule is found by
        /// sessionUniqueKey and moved to iNewList. Its description states that a negative iNewList
        /// sends the rule to the end. For example, with four rules, iNewList = -1 places the chosen
        /// rule last, after the other three. The description also says that rule order matters,
        /// because a later rule can override properties set by an earlier one.
        /// </summary>
        private static MShOperationDefinition BuildMoveAreaAxisFormatRuleOperationDefinition()
            => new MShOperationDefinition
            {
                OperationCode = GetMoveAreaAxisFormatRuleOperationCode(),
                DisplayName = "Перемещение правила форматирования",
                Description = "Перемещает MShAxisFormatRule по SessionUniqueKey на позицию iNewList.",
                AiStateSemantics = "MOVE",
                AiMissingFieldPolicy = "sessionUniqueKey и iNewList обязательны; iList Runtime выводит по sessionUniqueKey.",
                AiDescription = BuildAiOperationDescription(
                    "Меняет порядок применения динамических правил форматирования; содержание правила не изменяется.",
                    "Вкладка области данных, AxisFormatRulesListView: команды «вверх/вниз» или перетаскивание строки.",
                    "Область данных или табличные данные из target.objectId; переносимое правило определяется iList и sessionUniqueKey.",
                    "Правило занимает позицию iNewList; при отрицательном iNewList переносится в конец списка.",
                    "Операция разработчика: выполняется сразу, входит в несохраненные изменения и откатывает исходный порядок.",
                    "Порядок правил внутри динамического механизма влияет на результат: более позднее применяемое правило может переопределить те же свойства предыдущего. sessionUniqueKey обязателен как factual identity; iList технический и Runtime вычисляет его сам."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.Area),
                Handler = new MShDelegateOperationHandler(
                    context => ExecuteMoveAreaAxisFormatRuleOperation(context)),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // This is the current position of the rule. It is optional, like iList in
                        // edit and delete. iNewList, declared below, is required and gives the
                        // target position.
                        Name = "iList",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = false,
                        AiRequirement = "RUNTIME_IDENTITY",
                        AiSource = "Runtime",
                        AiIfMissing = "Runtime находит актуальный индекс по sessionUniqueKey.",
                        AiOmitEffect = "Не влияет на semantic результат.",
                        Description = "Текущий порядковый номер строки правила форматирования."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "sessionUniqueKey",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = true,
                        Description = "Уникальный номер строки правила форматирования в текущей сессии."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "iNewList",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = true,
                        Description = "Новая позиция правила для MoveAxisFormatRule; если значение меньше нуля, правило перемещается в конец."
                    }
                }
            };

        /// <summary>
        /// Defines the measure editing operation for an Area. AI callers describe their changes
        /// only through the named measureChanges array. The description says the handler builds the
        /// internal MShDicValue records, codes, AttrVals, HierLinks and State itself. It also tells
        /// the AI to read current measures only when an UPDATE, DELETE or MOVE lacks a known
        /// identity or position.
        /// </summary>
        private static MShOperationDefinition BuildEditAreaMeasuresOperationDefinition()
            => new MShOperationDefinition
            {
                OperationCode = GetEditAreaMeasuresOperationCode(),
                DisplayName = "Редактирование переменных",
                Description = "Изменяет переменные MShArea через именованный контракт measureChanges; UI по-прежнему использует MeasValueEditor.",
                AiDescription = BuildAiOperationDescription(
                    "Добавляет, редактирует, удаляет и перемещает переменные области данных.",
                    "Вкладка области данных, список MeasuresStrListView и диалог MeasValueEditor.",
                    "Область данных или табличные данные из target.objectId; ИИ передает только массив именованных изменений measureChanges.",
                    "Обработчик сам создает внутренние MShDicValue, служебные коды области/листа/книги, AttrVals, HierLinks и State.",
                    "Операция разработчика: выполняется сразу, попадает в несохраненные изменения и может быть отменена.",
                    "model_get_measures вызывай только когда для UPDATE/DELETE/MOVE отсутствует фактическая identity/позиция либо нужно текущее состояние. Для ADD при уже известной полной identity Area дополнительный read не нужен. measureIdnt новой переменной обязателен и уникален без учета регистра во всей модели. Не передавать AttrVals, HierLinks, State или временный ValCode."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.Area),
                Handler = new MShDelegateOperationHandler(
                    context => ExecuteEditAreaMeasuresOperation(context)),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // measureChanges is marked IsRequired together with IsRequiredForAiOnly,
                        // so the requirement is aimed at AI callers. The sibling measuresValues
                        // parameter is optional, tagged RUNTIME_IDENTITY, and carries the custom
                        // x-ai-hidden key in its schema. That key is not a standard JSON Schema
                        // keyword, so validators that follow the standard ignore it.
                        Name = "measureChanges",
                        ParameterType = MShOperationParameterType.Array,
                        IsRequired = true,
                        IsRequiredForAiOnly = true,
                        Description = "Именованные изменения переменных. Для AI это основной и единственный рекомендуемый контракт.",
                        ExtendedDescription = "action: ADD/UPDATE/DELETE/MOVE. Для ADD обязательны shortName, measureIdnt и measureType; для UPDATE/DELETE/MOVE существующая строка определяется по valCode либо originalMeasureIdnt.",
                        JsonSchema = BuildAreaMeasureChangesAiJsonSchema()
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "measuresValues",
                        ParameterType = MShOperationParameterType.Array,
                        IsRequired = false,
                        AiRequirement = "RUNTIME_IDENTITY",
                        AiSource = "legacy UI/runtime",
                        Description = "Устаревший внутренний List<MShDicValue> для обратной совместимости; COMMON AI не использует.",
                        JsonSchema = new JObject
                        {
                            ["type"] = "array",
                            ["x-ai-hidden"] = true
                        }
                    }
                }
            };

        /// <summary>
        /// Builds the JSON Schema for measureChanges. The result is an array of change objects
        /// whose allowed keys are fixed, and whose required keys depend on the value of action.
        /// Each call creates a new JObject tree, so a caller can change the result without
        /// affecting other definitions.
        /// </summary>
        private static JObject BuildAreaMeasureChangesAiJsonSchema()
        {
            // The top-level node describes the whole measureChanges value.
            var schema = new JObject();
            schema["type"] = "array";
            // With minItems set to 1, an empty array fails validation, so every call must carry at
            // least one change.
            schema["minItems"] = 1;

            // items holds the schema that every element of the array must satisfy.
            var items = new JObject();
            items["type"] = "object";
            // With additionalProperties set to false, any key not declared in properties below is
            // rejected. For example, an element that includes AttrVals or State fails validation,
            // which matches the contract telling the AI not to send those fields.
            items["additionalProperties"] = false;
            // action is the only key required without conditions. The allOf blocks built further
            // down require the other keys according to its value.
            items["required"] = new JArray("action");

            // Every key listed in properties is permitted. Which ones must be present is decided
            // by the required list above and by the allOf conditions.
            var properties = new JObject();
            // action is limited to four literal strings. Because enum matching is case-sensitive,
            // a lowercase value such as "add" is rejected.
            properties["action"] = new JObject
            {
                ["type"] = "string",
                ["enum"] = new JArray("ADD", "UPDATE", "DELETE", "MOVE"),
                ["description"] = "ADD, UPDATE, DELETE или MOVE."
            };
            // valCode is one of the two ways to identify an existing measure for UPDATE, DELETE
            // and MOVE. With minLength 1 an empty string is invalid, so "" cannot count as an
            // identity.
            properties["valCode"] = new JObject
            {
                ["type"] = "string",
                ["minLength"] = 1,
                ["description"] = "Точный код существующей переменной из model_get_measures."
            };
            // originalMeasureIdnt is the alternative identity, used when valCode is absent. It
            // also has minLength 1, so an empty value does not satisfy the anyOf check below.
            properties["originalMeasureIdnt"] = new JObject
            {
                ["type"] = "string",
                ["minLength"] = 1,
                ["description"] = "Текущий идентификатор существующей переменной, если valCode не используется."
            };
            // shortName must be a non-empty string whenever it appears. It is required only for
            // ADD.
            properties["shortName"] = new JObject { ["type"] = "string", ["minLength"] = 1 };
            // The type array ["string","null"] lets longName be sent as an explicit null as well
            // as a string.
            properties["longName"] = new JObject { ["type"] = new JArray("string", "null") };
            // measureIdnt is required for ADD and must be non-empty. The description requires it
            // to be unique across the model, but the schema cannot check uniqueness; at most a
            // handler could.
            properties["measureIdnt"] = new JObject
            {
                ["type"] = "string",
                ["minLength"] = 1,
                ["description"] = "Уникальный во всей модели идентификатор."
            };
            // The list accepts both BOOL and BOOLEAN, so either spelling passes validation. The
            // description tells the caller that BOOLEAN is normalized to BOOL.
            properties["measureType"] = new JObject
            {
                ["type"] = "string",
                ["enum"] = new JArray("TEXT", "INTEGER", "LONG", "DOUBLE", "DECIMAL", "DATE", "BOOL", "BOOLEAN", "RELATION"),
                ["description"] = "BOOLEAN нормализуется в BOOL."
            };
            // sortNumber must be an integer of at least 0. So 0 is valid, while -1 or 1.5 fail,
            // and MOVE requires it.
            properties["sortNumber"] = new JObject { ["type"] = "integer", ["minimum"] = 0 };
            properties["unit"] = new JObject { ["type"] = new JArray("string", "null") };
            // unit and filter are nullable strings with no length limit, so an empty string
            // passes.
            properties["filter"] = new JObject { ["type"] = new JArray("string", "null") };
            // The properties object is attached after all keys are added. Because JObject keeps
            // insertion order, the schema lists the keys in the order they were declared.
            items["properties"] = properties;

            // Each element of allOf is an if/then pair. Every pair must hold, so one element can
            // meet several conditions at once; a MOVE, for example, must pass both the second and
            // the third block.
            var allOf = new JArray();

            // For ADD, the element must also contain shortName, measureIdnt and measureType. For
            // example, {"action":"ADD","shortName":"X"} fails because measureIdnt and measureType
            // are missing.
            allOf.Add(new JObject
            {
                ["if"] = new JObject
                {
                    ["properties"] = new JObject
                    {
                        ["action"] = new JObject { ["const"] = "ADD" }
                    }
                },
                ["then"] = new JObject
                {
                    ["required"] = new JArray("shortName", "measureIdnt", "measureType")
                }
            });
            // For UPDATE, DELETE or MOVE, anyOf needs at least one of valCode or
            // originalMeasureIdnt, and sending both is allowed. For example, {"action":"DELETE"}
            // fails, while {"action":"DELETE","valCode":"V1"} passes.
            allOf.Add(new JObject
            {
                ["if"] = new JObject
                {
                    ["properties"] = new JObject
                    {
                        ["action"] = new JObject { ["enum"] = new JArray("UPDATE", "DELETE", "MOVE") }
                    }
                },
                ["then"] = new JObject
                {
                    ["anyOf"] = new JArray
                    {
                        new JObject { ["required"] = new JArray("valCode") },
                        new JObject { ["required"] = new JArray("originalMeasureIdnt") }
                    }
                }
            });
            // MOVE also needs sortNumber. {"action":"MOVE","valCode":"V1"} fails, and adding
            // "sortNumber":2 makes it valid.
            allOf.Add(new JObject
            {
                ["if"] = new JObject
                {
                    ["properties"] = new JObject
                    {
                        ["action"] = new JObject { ["const"] = "MOVE" }
                    }
                },
                ["then"] = new JObject { ["required"] = new JArray("sortNumber") }
            });

            // The conditional blocks are attached to the item schema, not the outer array, so each
            // element of measureChanges is checked on its own.
            items["allOf"] = allOf;
            // The finished item schema is attached last, and the array schema is returned.
            schema["items"] = items;
            return schema;
        }

        /// <summary>
        /// Defines the table-data load operation for any given Gn type. The same gnType sets the
        /// operation code, all three type fields, and the argument captured by the handler closure,
        /// so they always agree. The definition adds the run to pending operations and allows
        /// rollback. It is not for direct AI execution. Its description limits the source to a
        /// DBImport, WebImport or FileImport directly under TableData.
        /// </summary>
        private static MShOperationDefinition BuildLoadTableDataValuesOperationDefinition(MSHGnTypes gnType)
            => new MShOperationDefinition
            {
                OperationCode = GetLoadTableDataValuesOperationCode(gnType),
                DisplayName = "Загрузить табличные данные",
				Description = "Загружает значения TableData через выбранный дочерний источник вызовом RepositoryDev.LoadDataTableValues. Допустима только для DBImport/WebImport/FileImport с непосредственным родителем TableData.",
				AiDescription = "Интерфейсная development-операция загрузки значений TableData через RepositoryDev.LoadDataTableValues. Используется только для источника DBImport/WebImport/FileImport, расположенного непосредственно под TableData. Прямой AI execution не используется.",
				UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(gnType),
                RelatedObjectTypeName = GetGnTypeName(gnType),
                RelatedGnType = Convert.ToInt32(gnType),
                IsAdministratorOperation = false,
                AddToPendingOperations = true,
                AllowRollback = true,
                SupportsDirectAiExecution = false,
                Handler = new MShDelegateOperationHandler(
                    context => ExecuteLoadTableDataValuesOperation(context, gnType))
            };

        /// <summary>
        /// Defines opening an interface for TableData over the data already held in the object.
        /// Pending tracking and rollback are turned off, in keeping with the read-only wording. It
        /// has no parameters and is not executed directly by the AI.
        /// </summary>
        private static MShOperationDefinition BuildOpenTableDataOperationDefinition()
            => new MShOperationDefinition
            {
                OperationCode = GetOpenTableDataOperationCode(),
                DisplayName = "Открыть табличные данные",
                Description = "Открывает интерфейс выбранного TableData через RepositoryDev.OpenDataTable; данные берутся из уже находящегося в объекте public MShData TableDataDATA.",
                AiDescription = "Интерфейсная read-only операция разработки для открытия текущего TableDataDATA через RepositoryDev.OpenDataTable. Загрузка значений из БД здесь не выполняется; для прямого AI execution не используется.",
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.TableData),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.TableData),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.TableData),
                IsAdministratorOperation = false,
                AddToPendingOperations = false,
                AllowRollback = false,
                SupportsDirectAiExecution = false,
                Handler = new MShDelegateOperationHandler(
                    context => ExecuteOpenTableDataOperation(context))
            };

        /// <summary>
        /// Defines the save operation that moves values entered in the interface into
        /// TableDataDATA. Unlike open, it sets AddToPendingOperations and AllowRollback to true, so
        /// the change can be undone. The description says writing to the database happens only
        /// during the general save. Direct AI execution is turned off.
        /// </summary>
        private static MShOperationDefinition BuildSaveTableDataOperationDefinition()
            => new MShOperationDefinition
            {
                OperationCode = GetSaveTableDataOperationCode(),
                DisplayName = "Записать табличные данные",
                Description = "Переносит введенные в интерфейсе значения в TableDataDATA через DataTableValuesToDV и фиксирует их как несохраненное изменение TableData; объект General не изменяется, запись в БД выполняется только при общем сохранении.",
				AiDescription = "Интерфейсная development-операция: DataTableValuesToDV переносит введенные значения в TableDataDATA; далее изменение идет в общий pending и поддерживает Undo. Запись в БД выполняется позже через SaveDataTableValuesToBD; прямой AI execution не используется.",
				UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.TableData),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.TableData),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.TableData),
                IsAdministratorOperation = false,
                AddToPendingOperations = true,
                AllowRollback = true,
                SupportsDirectAiExecution = false,
                Handler = new MShDelegateOperationHandler(
                    context => ExecuteSaveTableDataOperation(context))
            };

        /// <summary>
        /// Defines replacing an Area's explicit dictionaries with a full final set. The description
        /// says the runtime neither merges the array with existing dictionaries nor adds any that
        /// are missing. For example, if an area has A and B and C is to be added, the caller must
        /// send [A, B, C]; sending [C] alone leaves only C. The service measures dictionary is
        /// excluded, and each axis allows at most five dimensions.
        /// </summary>
        private static MShOperationDefinition BuildDefineAreaDictionariesOperationDefinition()
            => new MShOperationDefinition
            {
                OperationCode = GetDefineAreaDictionariesOperationCode(),
                DisplayName = "Определение справочников",
                Description = "FULL-STATE REPLACE явного состава MShArea.Dictionaries; при интерактивном запуске использует DictionarySetForm.",
                AiDescription = BuildAiOperationDescription(
                    "FULL-STATE REPLACE явных справочников Area: задает полный конечный MShArea.Dictionaries.",
                    "Вкладка области данных, DictionarySetForm и панели осей X/Y.",
                    "Область данных или табличные данные из target.objectId; полный набор передается в areaDictionaries как массив physical GnCode существующих справочников. Для справочника этот ValCode равен live model_get_object.object_info.Object.ObjectId; это НЕ DictionaryCode из dictionary.properties и не FormulaIdent.",
                    "Состав MShArea.Dictionaries полностью заменяется переданным набором explicit dictionaries. Служебный справочник показателей не является элементом areaDictionaries. Runtime не добавляет отсутствующие existing dictionaries и не проверяет semantic completeness массива. На каждой оси допускается не более 5 измерений с учетом служебного справочника показателей.",
                    "Операция разработчика: выполняется сразу, остается в несохраненных изменениях и может быть отменена.",
                    "Передать ПОЛНЫЙ конечный упорядоченный массив physical GnCode/Object.ObjectId ЯВНЫХ справочников Area, включая ранее существующие, которые должны сохраниться. Служебный справочник показателей в areaDictionaries НЕ передавать. В этом контракте ValCode справочника = live Object.ObjectId/GnCode; не использовать DictionaryCode/propertyPatch, FormulaIdent, имя или AttrInd. Runtime не merge-ит массив и не восстанавливает semantic intent. Состав и последующее размещение — разные действия: GnDefineAreaDictionaries_9 меняет состав, GnMoveAreaDictionary_9 только перемещает уже входящий explicit dictionary."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.Area),
                Handler = new MShDelegateOperationHandler(
                    context => ExecuteDefineAreaDictionariesOperation(context)),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // The areaDictionaries array is required for AI callers. Each element is
                        // the physical GnCode, which is the object's ObjectId, not its
                        // DictionaryCode or FormulaIdent. The description says a UI launch without
                        // this parameter opens DictionarySetForm. It also says the handler still
                        // accepts older JSON forms, but the AI should send strings.
                        Name = "areaDictionaries",
                        ParameterType = MShOperationParameterType.Array,
                        IsRequired = true,
                        IsRequiredForAiOnly = true,
                        Description = "FULL-STATE REPLACE: полный конечный упорядоченный массив physical GnCode/Object.ObjectId ЯВНЫХ MShArea.Dictionaries. Служебный measures dictionary сюда не входит. Если параметр не задан при UI-запуске, открывается DictionarySetForm.",
                        ExtendedDescription = "Каждый элемент — строковый physical GnCode/Object.ObjectId существующего explicit справочника; это ValCode в MShDicValue. Передавай также ранее существующие explicit dictionaries, которые должны сохраниться: runtime не выполняет existing + requested. Бери ID из live model_get_object Object.ObjectId. Служебный measures dictionary исключается из этого массива. Обработчик сохраняет backward compatibility входного JSON, но ИИ должна передавать строки.",
                        JsonSchema = BuildAreaDictionariesAiJsonSchema()
                    }
                }
            };
    }
}
