/*
 * Builds the operation definitions that this registrar uses for ordinary model objects. The
 * operations are a per-type special-properties edit, user dictionary property and value edits,
 * loading values from an external source, and adding, editing and deleting saved selections. Each
 * builder fills one new MShOperationDefinition with its code, display texts, AI guidance, related
 * object type and parameter list. It then wires a delegate handler that forwards the execution
 * context to the matching Execute method. The builders keep no shared state, and the add and edit
 * saved-selection builders describe selection through the same schema helper.
 */
using System;
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    /// <summary>
    /// Регистрация операций обычных объектов модели: редактирование специальных свойств объекта,
    /// свойств и значений пользовательского справочника и его сохраненных отборов.
    /// </summary>
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Builds the special-properties edit definition for one object type, so it is meant to be
        /// called once per supported gnType. Every text, the operation code, the related type key
        /// and the parameter schema depend on gnType. The handler closure captures the same gnType,
        /// so one definition only ever executes edits for the type it was built for.
        /// </summary>
        private static MShOperationDefinition BuildEditPropertiesOperationDefinition(MSHGnTypes gnType)
        {
            // Two name forms are needed: the plain name goes into Description, AiDescription and
            // RelatedObjectTypeName, while the genitive form only completes the DisplayName
            // phrase.
            string objectTypeName = GetGnTypeName(gnType);
            string objectTypeNameInGenitiveCase = GetGnTypeNameInGenitiveCase(gnType);

            // UseUiInput is false, so the definition relies on the objectProperties parameter
            // rather than on an editor dialog for its input. RelatedGnType stores the enum
            // converted to int, next to the string key from GetObjectTypeKey, so both forms of the
            // type travel with the definition.
            MShOperationDefinition definition = new MShOperationDefinition
            {
                OperationCode = GetEditPropertiesOperationCode(gnType), // Редактирование свойств конкретных объектов
                DisplayName = "Редактирование свойств " + objectTypeNameInGenitiveCase,
                Description = "Редактирование свойств объекта типа '" + objectTypeName + "'.",
                AiStateSemantics = "PATCH",
                AiMissingFieldPolicy = "Передавай только изменяемые свойства; непереданные свойства сохраняются.",
                AiDescription = BuildAiOperationDescription(
                    "Изменяет специальные свойства объекта типа '" + objectTypeName + "', не относящиеся к его общему названию и положению в дереве.",
                    "Свойства выбранного объекта в ModelPanel2; конкретный редактор зависит от типа объекта.",
                    "Существующий объект определяется common package item.object_id; objectProperties содержит только patch специальных свойств и не является источником physical identity.",
                    "Сохраняются новые свойства объекта и обновляется связанный редактор интерфейса.",
                    "Операция разработчика: выполняется сразу, попадает в несохраненные изменения и может быть отменена.",
                    "Передать objectProperties в структуре, ожидаемой GnValueEditProperties для данного типа. Не использовать для изменения типа, родителя или общих реквизитов объекта."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(gnType),
                RelatedObjectTypeName = objectTypeName,
                RelatedGnType = Convert.ToInt32(gnType),
                Handler = new MShDelegateOperationHandler(context =>
                {
                    // Passing the captured gnType here is what ties execution to the type chosen
                    // at build time; the context alone is not relied on to say which object type
                    // is being edited.
                    return ExecuteEditPropertiesOperation(context, gnType);
                }),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // The description and the schema are chosen by two separate conditional
                        // chains in different orders. The description tests DicAttribute, then
                        // UserHierarchy, then the sheet check, and gives every other type the
                        // task-action text. The schema tests the task-action check first, then
                        // DicAttribute, UserHierarchy and the sheet check, and falls back to null.
                        // Example: for DicAttribute, the description lists the allowed
                        // ObjectValType values, and the schema is the dic-attribute one as long as
                        // IsTaskActionEditPropertiesType returns false for it. For a type that
                        // matches no check, the text speaks of task actions and JsonSchema stays
                        // null.
                        Name = "objectProperties",
                        ParameterType = MShOperationParameterType.Object,
                        IsRequired = true,
                        Description = "Patch свойств объекта для передачи в GnValueEditProperties. Непереданные поля сохраняют текущие значения.",
                        ExtendedDescription = gnType == MSHGnTypes.DicAttribute
                            ? "Для атрибута передается patch MShObjectAttributeHierarchy. Допустимые типы ObjectValType: TEXT, INTEGER, LONG, DOUBLE, RELATION, DATE, BOOL. Непереданные поля сохраняются."
                            : gnType == MSHGnTypes.UserHierarchy
                                ? "Для пользовательской иерархии передается patch MShObjectAttributeHierarchy; непереданные поля сохраняются."
                                : IsSheetEditPropertiesType(gnType)
                                    ? "Передается patch MShSheet по полям SheetPropertyGrid. Непереданные свойства листа и его области сохраняются."
                    : "Для действий задания передается только разрешенный AI-patch обычных свойств MshTaskAction, совпадающий с TaskAction PropertyGrid. Специализированная структура field mapping по-прежнему меняется отдельной mapping operation.",
                        AiRequirement = "REQUIRED",
                        AiOmitEffect = "Preserve omitted properties inside the patch.",
                        JsonSchema = IsTaskActionEditPropertiesType(gnType)
                            ? BuildTaskActionPropertiesAiJsonSchema(gnType)
                            : gnType == MSHGnTypes.DicAttribute
                                ? BuildDicAttributePropertiesAiJsonSchema()
                                : gnType == MSHGnTypes.UserHierarchy
                                    ? BuildUserHierarchyPropertiesAiJsonSchema()
                                    : IsSheetEditPropertiesType(gnType)
                                        ? BuildSheetPropertiesAiJsonSchema()
                        : null
                    }
                }
            };

            // The definition is returned without being registered; registering it is left to the
            // caller.
            return definition;
        }

        /// <summary>
        /// Builds the single definition for editing user dictionary settings. Unlike the per-type
        /// builder it takes no argument, because its related type is always UserDictionary and its
        /// handler needs no captured value.
        /// </summary>
        private static MShOperationDefinition BuildEditDictionaryPropertiesOperationDefinition()
        {
            // AiMissingFieldPolicy separates the business patch from the rollback snapshot. Only
            // dictionaryProperties is the AI's responsibility, and oldDictionaryPropertiesJson
            // belongs to the runtime.
            MShOperationDefinition definition = new MShOperationDefinition
            {
                OperationCode = GetEditDictionaryPropertiesOperationCode(), // Регистрация операции редактирования свойств справочника
                DisplayName = "Редактирование свойств справочника",
                Description = "Фиксирует изменения настроек MShDictionary, выполненные через DictionaryPropertyGrid.",
                AiStateSemantics = "PATCH",
                AiMissingFieldPolicy = "dictionaryProperties — PATCH; непереданные свойства сохраняются. oldDictionaryPropertiesJson — technical rollback snapshot и не требуется от AI.",
                AiDescription = BuildAiOperationDescription(
                    "Изменяет настройки пользовательского справочника MShDictionary и синхронизирует его представление в общем дереве модели.",
                    "DictionaryPropertyGrid на карточке пользовательского справочника.",
                    "Пользовательский справочник из target.objectId; gnCode является legacy/native полем и в common execution детерминированно получает то же значение из object_id.",
                    "Применяются новые свойства справочника, включая структуру, используемую его редактором.",
                    "Операция разработчика: выполняется сразу, сохраняет снимок для отката и попадает в несохраненные изменения.",
                    "Передать dictionaryProperties как patch только изменяемых свойств. Непереданные поля, структура и значения сохраняются. oldDictionaryPropertiesJson необязателен: при отсутствии операция сама снимает текущее состояние. Не применять к системному справочнику."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.UserDictionary),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.UserDictionary),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.UserDictionary),
                Handler = new MShDelegateOperationHandler(context =>
                {
                    // The handler gets nothing but the context. The dictionary code, the patch and
                    // any snapshot must therefore all be read from the parameters declared below
                    // or from the operation target.
                    return ExecuteEditDictionaryPropertiesOperation(context);
                }),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // gnCode is optional because its description makes target.objectId the
                        // identity source. The runtime may copy that value into gnCode, so a
                        // caller that sends both should send the same code.
                        Name = "gnCode",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = false,
                        Description = "Legacy/native код пользовательского справочника. В common execution отдельным источником identity не является: используется target.objectId/object_id, Runtime при необходимости подставляет его в gnCode."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "dictionaryProperties",
                        ParameterType = MShOperationParameterType.Object,
                        IsRequired = true,
                        Description = "Patch изменяемых свойств MShDictionary. Непереданные свойства, AttrList, HierList, Values и SavedSelection сохраняются.",
                        AiRequirement = "REQUIRED",
                        AiOmitEffect = "Preserve omitted properties.",
                        JsonSchema = BuildDictionaryPropertiesAiJsonSchema()
                    },
                    // Скрытое внутреннее поле rollback snapshot. Runtime/handler могут заполнить его
                    // автоматически, но COMMON AI должен передавать только разрешённый business
                    // patch без oldDictionaryPropertiesJson.
                    new MShOperationParameterDefinition
                    {
                        Name = "oldDictionaryPropertiesJson",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = false,
                        AiRequirement = "RUNTIME_IDENTITY",
                        AiSource = "Runtime rollback snapshot",
                        AiIfMissing = "Runtime снимает актуальное состояние автоматически.",
                        Description = "Technical rollback snapshot; COMMON AI не передает этот параметр.",
                        JsonSchema = new JObject
                        {
                            ["type"] = new JArray("string", "null"),
                            ["x-ai-hidden"] = true
                        }
                    }
                }
            };

            // The returned list holds three parameters, and only dictionaryProperties is required.
            return definition;
        }

        /// <summary>
        /// Builds the direct value-edit definition for user dictionaries. Rows arrive as a JSON
        /// array, and replaceAll decides whether rows missing from that array are removed.
        /// </summary>
        private static MShOperationDefinition BuildEditValuesOperationDefinition()
        {
            // The long AI description marks the boundary with the load operation. Values written
            // in the request or in an attached file go through this operation, while a bare path
            // to a file on disk goes to GnLoadValues_8. It also says the internal State is not
            // supplied by the AI.
            MShOperationDefinition definition = new MShOperationDefinition
            {
                OperationCode = GetEditValuesOperationCode(),
                DisplayName = "Редактировать значения",
                Description = "Применяет переданные значения пользовательского справочника без открытия диалога. В DIRECT используется и для значений, явно заданных пользователем, и для значений из присоединенного к запросу файла.",
                AiStateSemantics = "PATCH",
                AiMissingFieldPolicy = "По умолчанию replaceAll=false и операция изменяет только переданные rows/fields. Existing ValCode является FACTUAL_REQUIRED и не может быть придуман по имени.",
                AiDescription = BuildAiOperationDescription(
                    "Добавляет, изменяет и при необходимости удаляет значения пользовательского справочника по переданному JSON-массиву.",
                    "Диалог DicDVValuesEditor не является частью операции. Интерфейс при ручном запуске предварительно собирает значения и передает их в тот же параметр values.",
                    "Пользовательский справочник из gnCode либо target.objectId и массив values.",
                    "Значения применяются к текущей сессии справочника, помечаются для сохранения и могут быть отменены как одна операция разработчика.",
                    "Операция разработчика: выполняется сразу без подтверждения и может быть отменена до сохранения модели.",
                    "values обязателен. В DIRECT выбирай эту operation, если сами значения заданы в запросе ИЛИ содержатся в присоединенном пользовательском файле/материале; присоединенный файл нужно полностью прочитать и преобразовать в values. Не выбирай эту operation, если пользователь дал только путь и имя файла на диске — тогда используется GnLoadValues_8. target должен указывать на пользовательский справочник: objectType=8, objectId=код справочника; gnCode COMMON AI не передает — Runtime выводит его из package.item.object_id. Именованный формат является patch: для существующей строки передаются только изменяемые attributes и hierarchies, а при переименовании — originalValCode и новый valCode. ИИ не должен передавать внутренний State: операция сама определяет измененные физические таблицы по структуре справочника. При ручном запуске сохраняется точный State, сформированный DicDVValuesEditor. replaceAll=true удаляет активные строки, отсутствующие во входном наборе. Операция никогда не открывает DicDVValuesEditor. Не применять к системным справочникам."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.UserDictionary),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.UserDictionary),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.UserDictionary),
                Handler = new MShDelegateOperationHandler(context =>
                {
                    // The context is the only argument. The handler therefore reads gnCode, values
                    // and replaceAll from the parameters declared below.
                    return ExecuteEditValuesOperation(context);
                }),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // When gnCode is absent, its description sends the caller to
                        // target.objectId, so either source can name the dictionary.
                        Name = "gnCode",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = false,
                        Description = "Код пользовательского справочника. Если не задан, используется target.objectId."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "values",
                        ParameterType = MShOperationParameterType.Array,
                        IsRequired = true,
                        Description = "Строки справочника, которые операция должна применить без открытия UI.",
                        ExtendedDescription = "Каждый элемент содержит обязательный итоговый valCode и необязательные originalValCode, attributes и hierarchies. Именованный формат является patch: отсутствующие поля существующей строки сохраняются. originalValCode нужен при переименовании кода. Ключами attributes/hierarchies служат FormulaIdent, ObjCode, ObjName или ObjFullName.",
                        JsonSchema = BuildDictionaryValuesAiJsonSchema()
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "replaceAll",
                        ParameterType = MShOperationParameterType.Boolean,
                        IsRequired = false,
                        DefaultValue = new JValue(false),
                        Description = "Если true, активные значения, которых нет во входном массиве, удаляются. Если false, выполняется добавление/обновление переданных строк."
                    }
                }
            };

            // The result holds three parameters; values is the only required one.
            return definition;
        }

        /// <summary>
        /// Returns the JSON schema for the values parameter, built from three nested pieces. The
        /// first describes one hierarchy participation, the second describes one row and uses the
        /// first for every hierarchy entry, and the third wraps the row in an array.
        /// </summary>
        private static JObject BuildDictionaryValuesAiJsonSchema()
        {
            // additionalProperties is false, so an entry may hold only isIncluded, parentCode and
            // sortNumber. Example: {"parentCode": null} places the element at the root, and the
            // schema declares isIncluded as true and sortNumber as 0 by default.
            JObject hierarchyParticipationSchema = new JObject
            {
                ["type"] = "object",
                ["description"] = "Параметры участия элемента в одной иерархии.",
                ["additionalProperties"] = false,
                ["properties"] = new JObject
                {
                    ["isIncluded"] = new JObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "Признак включения элемента в иерархию.",
                        ["default"] = true
                    },
                    ["parentCode"] = new JObject
                    {
                        ["type"] = new JArray("string", "null"),
                        ["description"] = "Код родительского элемента; null означает корень."
                    },
                    ["sortNumber"] = new JObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Число для сортировки внутри иерархии.",
                        ["default"] = 0
                    }
                }
            };
            // valCode is the only required field, and minLength 1 rejects an empty code. The row
            // itself forbids unknown fields, while attributes sets additionalProperties to true so
            // any attribute key is accepted. hierarchies reuses the participation schema as its
            // additionalProperties, so every key there, whatever it is called, must map to an
            // object of that shape.
            JObject rowSchema = new JObject
            {
                ["type"] = "object",
                ["description"] = "Одна добавляемая или изменяемая строка справочника.",
                ["additionalProperties"] = false,
                ["properties"] = new JObject
                {
                    ["valCode"] = new JObject
                    {
                        ["type"] = "string",
                        ["minLength"] = 1,
                        ["description"] = "Обязательный итоговый уникальный код элемента справочника."
                    },
                    ["originalValCode"] = new JObject
                    {
                        ["type"] = new JArray("string", "null"),
                        ["description"] = "Исходный код существующей строки. Передавать при переименовании valCode; для обычного обновления можно не задавать."
                    },
                    ["attributes"] = new JObject
                    {
                        ["type"] = "object",
                        ["description"] = "Значения атрибутов. Ключ — FormulaIdent, ObjCode, ObjName или ObjFullName атрибута; значение должно соответствовать его типу.",
                        ["additionalProperties"] = true
                    },
                    ["hierarchies"] = new JObject
                    {
                        ["type"] = "object",
                        ["description"] = "Связи с иерархиями. Ключ — FormulaIdent, ObjCode, ObjName или ObjFullName иерархии.",
                        ["additionalProperties"] = hierarchyParticipationSchema
                    }
                },
                ["required"] = new JArray("valCode")
            };

            // Wrapping rowSchema in items means even a single row must be sent as a one-element
            // array. Example: [{"valCode": "A1", "attributes": {"Name": "North"}}] adds or patches
            // one row.
            return new JObject
            {
                ["type"] = "array",
                ["description"] = "Массив строк справочника. Для добавления одной строки передается массив из одного объекта.",
                ["items"] = rowSchema
            };
        }

        /// <summary>
        /// Builds the definition that loads dictionary values from the configured WEB, DATABASE or
        /// FILE source. It takes no row data, only the dictionary identity and an optional one-time
        /// file path.
        /// </summary>
        private static MShOperationDefinition BuildLoadValuesOperationDefinition()
        {
            // This is the only builder in the file that sets AddToPendingOperations, AllowRollback
            // and SupportsDirectAiExecution explicitly. Every other definition here keeps whatever
            // MShOperationDefinition supplies for those flags. AiStateSemantics names the effect
            // as external source to pending values rather than PATCH or CREATE.
            MShOperationDefinition definition = new MShOperationDefinition
            {
                OperationCode = GetLoadValuesOperationCode(),
                DisplayName = "Загрузить справочник",
                Description = "Загружает значения пользовательского справочника из внешнего источника. Для FILE может использовать разовый полный filePath, явно заданный пользователем, либо сохраненный WebResourcesDB.PathFile.",
                AiStateSemantics = "EXTERNAL_SOURCE_TO_PENDING_VALUES",
                AiMissingFieldPolicy = "Операция не принимает бизнес-значения строк. Для FILE необязательный filePath — точный путь из пользовательского запроса; если он отсутствует, используется WebResourcesDB.PathFile. WEB/DATABASE используют сохраненную конфигурацию справочника.",
                AiDescription = BuildAiOperationDescription(
                    "Загружает значения существующего пользовательского справочника из настроенного WEB, DATABASE или FILE источника.",
                    "Использует тот же загрузчик, что кнопка загрузки DicDVValuesEditor: мэппинг полей, RefKey, иерархии и ExtrnSyncSelIdnt. При ручном UI-запуске FILE без PathFile может открыть стандартный выбор файла; прямой AI-вызов никогда не открывает этот диалог.",
                    "Целевой пользовательский справочник из gnCode либо target.objectId. Для FILE COMMON передает filePath, если пользователь явно указал путь и имя файла; иначе используется сохраненный WebResourcesDB.PathFile. Формат/маппинг ресурса должны быть настроены в MShDictionary. WEB/DATABASE используют сохраненные параметры источника.",
                    "Загруженные строки применяются к текущей модели с State=1/2/10+mask, операция попадает в несохраненные и откатывается тем же механизмом, что GnEditValues_8.",
                    "Операция разработки: выполняется сразу, но физическое сохранение происходит только общим сохранением модели; до этого операция доступна в pending и Undo.",
                    "Критерий DIRECT: если пользователь задал значения или присоединил файл со значениями — используй GnEditValues_8; если пользователь задал путь и имя файла — используй GnLoadValues_8 и передай точный filePath. Не передавай values и не придумывай filePath. Если filePath не задан и FILE.PathFile пуст, AI-вызов завершается ошибкой конфигурации без открытия интерфейса. ExtrnSyncSelIdnt удаляет из указанного отбора строки, отсутствующие в загруженном наборе."),
                UseUiInput = false,
                AddToPendingOperations = true,
                AllowRollback = true,
                SupportsDirectAiExecution = true,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.UserDictionary),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.UserDictionary),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.UserDictionary),
                Handler = new MShDelegateOperationHandler(context =>
                {
                    // The handler gets only the context, so the source type, the mapping and any
                    // file path come from the dictionary configuration and the filePath parameter.
                    return ExecuteLoadValuesOperation(context);
                }),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // This follows the same identity rule as the value-edit operation: gnCode
                        // falls back to target.objectId when it is not given.
                        Name = "gnCode",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = false,
                        Description = "Код пользовательского справочника. Если не задан, используется target.objectId."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "filePath",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = false,
                        AiRequirement = "CONDITIONAL_REQUIRED",
                        AiSource = "Точный путь и имя файла из user_prompt/target_spec, если пользователь задал их явно.",
                        AiIfMissing = "Для FILE используется сохраненный WebResourcesDB.PathFile; WEB/DATABASE параметр не используется.",
                        Description = "Необязательный полный путь к FILE-источнику только для текущей загрузки. Не изменяет WebResourcesDB.PathFile. Передавать только если пользователь явно указал путь и имя файла."
                    }
                }
            };

            // The result holds two parameters, and neither is marked IsRequired.
            return definition;
        }

        /// <summary>
        /// Builds the definition that adds a saved selection to a user or system dictionary.
        /// RelatedGnType is still UserDictionary, even though the texts also allow system
        /// dictionaries.
        /// </summary>
        private static MShOperationDefinition BuildAddSavedSelectionOperationDefinition()
        {
            // AiStateSemantics is CREATE. The missing-field policy lists which selection fields
            // the AI supplies and which ones, DicCode and ObjCode, are derived from the target.
            MShOperationDefinition definition = new MShOperationDefinition
            {
                OperationCode = GetAddSavedSelectionOperationCode(),
                DisplayName = "Добавление сохраненного отбора",
                Description = "Операция 3.6: добавляет MShSelection в список SavedSelection пользовательского или системного справочника.",
                AiStateSemantics = "CREATE",
                AiMissingFieldPolicy = "FormulaIdent/ObjName/Rules обязательны; ObjFullName по умолчанию может равняться ObjName. DicCode и legacy ObjCode выводятся Runtime/adapter. Values содержат только фактические ValCode.",
                AiDescription = BuildAiOperationDescription(
                    "Создает именованный сохраненный отбор, чтобы его можно было повторно применять к справочнику.",
                    "Список сохраненных отборов справочника; при интерактивном запуске открывается SavedSelectionForm.",
                    "Пользовательский или системный справочник из gnCode либо target.objectId; новый MShSelection передается в selection.",
                    "Отбор добавляется в SavedSelection и становится доступен пользователю в диалогах выбора.",
                    "Для изменения модели выполняется как операция разработчика с откатом; системные сценарии сохранения отборов должны использовать зарегистрированный административный маршрут, если он выбран интерфейсом.",
                    "selection должен содержать непустые FormulaIdent, ObjName и Rules. DicCode определяется целевым справочником (в common execution из item.object_id), ObjCode является legacy-зеркалом FormulaIdent и нормализуется автоматически. Для LIST и других правил с Values передавать только точные ValCode активных элементов, полученные через model_get_dictionary_values; ValName не допускается. FltrExpression описан полной рекурсивной live schema; корень обязан возвращать BOOL. Не передавать Status/StatusCount и не создавать дубликат идентификатора в одном справочнике."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.UserDictionary),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.UserDictionary),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.UserDictionary),
                Handler = new MShDelegateOperationHandler(context =>
                {
                    // The context is forwarded unchanged, and gnCode and selection are read from
                    // the declared parameters.
                    return ExecuteAddSavedSelectionOperation(context);
                }),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // This is optional for the same reason as in the other dictionary
                        // operations: target.objectId is the fallback identity.
                        Name = "gnCode",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = false,
                        Description = "Код пользовательского или системного справочника. Если не задан, используется target.objectId."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "selection",
                        ParameterType = MShOperationParameterType.Object,
                        IsRequired = true,
                        IsRequiredForAiOnly = true,
                        Description = "Проверенный MShSelection: FormulaIdent, ObjName и непустой Rules. DicCode берется из целевого справочника, ObjCode нормализуется из FormulaIdent. SelectionRule.Values содержит только точные ValCode активных элементов; Status/StatusCount не передаются.",
                        JsonSchema = BuildSavedSelectionAiJsonSchema()
                    }
                }
            };

            // The result holds two parameters. selection is the only one marked required, and only
            // for AI calls.
            return definition;
        }

        /// <summary>
        /// Builds the definition that replaces an existing saved selection. It needs two keys, the
        /// dictionary and the selection identifier, plus the new selection content.
        /// </summary>
        private static MShOperationDefinition BuildEditSavedSelectionOperationDefinition()
        {
            // FULL_REPLACE means the selection sent replaces the whole stored definition. For a
            // partial user change, the caller must first hold the current definition and merge the
            // change into a complete selection.
            MShOperationDefinition definition = new MShOperationDefinition
            {
                OperationCode = GetEditSavedSelectionOperationCode(),
                DisplayName = "Редактирование сохраненного отбора",
                Description = "Операция 3.7: редактирует выбранный MShSelection из SavedSelection пользовательского или системного справочника.",
                AiStateSemantics = "FULL_REPLACE",
                AiMissingFieldPolicy = "selection заменяет полное definition выбранного SavedSelection. При частичном пользовательском изменении COMMON должен иметь фактическое текущее definition и построить полный конечный selection.",
                AiDescription = BuildAiOperationDescription(
                    "Заменяет определение ранее сохраненного отбора без изменения самого справочника.",
                    "Список SavedSelection справочника и SavedSelectionForm; в интерфейсе доступна только при выбранной строке отбора.",
                    "Справочник из gnCode либо target.objectId и существующий отбор по selectionIdentificator; новое содержимое - selection.",
                    "Пользователи получают обновленные правила либо список значений под тем же идентификатором отбора.",
                    "Операция разработчика с немедленным выполнением и возможностью отмены до сохранения модели.",
                    "Нужно передать существующий selectionIdentificator (поддерживаются также selectionIdentifier и selectionCode) и совместимый MShSelection. DicCode определяется целевым справочником, ObjCode нормализуется из FormulaIdent. Для правил с Values использовать только точные ValCode активных элементов, а не ValName. FltrExpression заполнять по полной рекурсивной live schema."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.UserDictionary),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.UserDictionary),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.UserDictionary),
                Handler = new MShDelegateOperationHandler(context =>
                {
                    // As with add, the context is the only input, and the three declared
                    // parameters carry the data.
                    return ExecuteEditSavedSelectionOperation(context);
                }),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // The dictionary code follows the usual fallback to target.objectId when
                        // omitted.
                        Name = "gnCode",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = false,
                        Description = "Код пользовательского или системного справочника. Если не задан, используется target.objectId."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "selectionIdentificator",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = true,
                        IsRequiredForAiOnly = true,
                        Description = "Канонический идентификатор редактируемого сохраненного отбора. Дополнительно поддерживаются selectionIdentifier и selectionCode."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "selection",
                        ParameterType = MShOperationParameterType.Object,
                        IsRequired = true,
                        IsRequiredForAiOnly = true,
                        Description = "Новое значение сохраненного MShSelection при запуске без UI; обязательны FormulaIdent, ObjName и Rules. DicCode берется из целевого справочника, legacy ObjCode нормализуется из FormulaIdent.",
                        JsonSchema = BuildSavedSelectionAiJsonSchema()
                    }
                }
            };

            // The result holds three parameters. selectionIdentificator and selection are required
            // for AI calls only, and the same schema helper as in add means both operations accept
            // the same selection shape.
            return definition;
        }

        /// <summary>
        /// Builds the definition that deletes a saved selection by its identifier. Unlike add and
        /// edit, it sets no AiMissingFieldPolicy, and its selection parameter only serves as
        /// another way to supply the identifier.
        /// </summary>
        private static MShOperationDefinition BuildDeleteSavedSelectionOperationDefinition()
        {
            // AiStateSemantics is DELETE. The AI text asks for a stable identifier rather than a
            // row index, since row positions in the list are not a reliable key.
            MShOperationDefinition definition = new MShOperationDefinition
            {
                OperationCode = GetDeleteSavedSelectionOperationCode(),
                DisplayName = "Удаление сохраненного отбора",
                Description = "Операция 3.8: удаляет выбранный сохраненный отбор из SavedSelection пользовательского или системного справочника.",
                AiStateSemantics = "DELETE",
                AiDescription = BuildAiOperationDescription(
                    "Удаляет сохраненный отбор, который больше не должен предлагаться пользователям.",
                    "Список SavedSelection выбранного справочника.",
                    "Справочник из gnCode либо target.objectId и отбор по selectionIdentificator, selectionIdentifier, selectionCode или selection.",
                    "Определение отбора исчезает из SavedSelection; данные самого справочника не удаляются.",
                    "Операция разработчика с немедленным выполнением и откатом до сохранения модели.",
                    "Перед удалением проверить, что выбран именно требуемый сохраненный отбор и что он не нужен активному сценарию. Передавать его устойчивый идентификатор, а не индекс строки."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.UserDictionary),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.UserDictionary),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.UserDictionary),
                Handler = new MShDelegateOperationHandler(context =>
                {
                    // The handler receives only the context. It must find the target selection
                    // through selectionIdentificator, its alternative names, or the hidden
                    // selection object.
                    return ExecuteDeleteSavedSelectionOperation(context);
                }),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // The dictionary code again falls back to target.objectId when omitted.
                        Name = "gnCode",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = false,
                        Description = "Код пользовательского или системного справочника. Если не задан, используется target.objectId."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "selectionIdentificator",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = true,
                        IsRequiredForAiOnly = true,
                        Description = "Канонический идентификатор удаляемого сохраненного отбора. Дополнительно поддерживаются selectionIdentifier и selectionCode."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "selection",
                        ParameterType = MShOperationParameterType.Object,
                        IsRequired = false,
                        AiRequirement = "RUNTIME_IDENTITY",
                        AiSource = "Legacy/native alternative; AI uses selectionIdentificator",
                        Description = "Legacy MShSelection, из которого обработчик может получить идентификатор. В AI-facing schema скрыт: ИИ передает только selectionIdentificator.",
                        JsonSchema = new JObject { ["type"] = "object", ["x-ai-hidden"] = true }
                    }
                }
            };

            // The result holds three parameters. selection is optional and marked x-ai-hidden, so
            // only selectionIdentificator is visible to the AI as the way to name the selection to
            // delete.
            return definition;
        }
    }
}
