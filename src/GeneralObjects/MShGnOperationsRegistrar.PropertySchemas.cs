/*
 * Builds the operation definitions and JSON schemas that describe how objects of a given
 * general-object type can be moved, renamed or patched, including the "x-ai-*" extension keys that
 * guide an AI caller. The two definition builders fill in display text and metadata, bind a
 * delegate handler that captures the type and forwards to the matching Execute method, and declare
 * the parameters. The schema builders follow PATCH rules: each field is optional, an omitted field
 * keeps its current value, and "additionalProperties": false rejects any key not listed. Shared
 * field helpers produce the individual property entries for attribute, hierarchy, sheet and
 * dictionary schemas. No state is shared: every builder returns newly created objects on each
 * call.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.Common;
using ElveBex;
using ElveBex.DraroTro;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Creates the move-operation definition for one general-object type. All display text is
        /// built from the type's name. The handler is a closure over gnType, so calling this once
        /// per type gives each definition a handler that calls ExecuteMoveOperation with its own
        /// type. Of the three declared parameters, only newParentCode is marked required.
        /// </summary>
        private static MShOperationDefinition BuildMoveOperationDefinition(MSHGnTypes gnType)
        {
            // The name is looked up once and reused in the display name, description, AI text and
            // RelatedObjectTypeName, so all of them name the type the same way.
            string objectTypeName = GetGnTypeName(gnType);

            MShOperationDefinition definition = new MShOperationDefinition();
            definition.OperationCode = GetMoveOperationCode(gnType);
            definition.DisplayName = "Переместить объект " + objectTypeName;
            definition.Description = "Перемещение объекта типа '" + objectTypeName + "' в дереве объектов модели.";
            // Judging by their text, the six fragments cover, in order: the effect, the UI origin,
            // how the target is chosen, the changed state, the execution and undo mode, and the
            // constraints. The call takes them by position, so keep this order when editing or
            // adding text.
            definition.AiDescription = BuildAiOperationDescription(
                "Меняет родителя или порядок объекта типа '" + objectTypeName + "' в основной иерархии модели; сам объект и его свойства не меняются.",
                "Перетаскивание узла в дереве объектов ModelPanel2; после операции фокус остается на переносимом объекте.",
                "Перемещаемый объект определяется gnCode или target.objectId; новая ветка определяется newParentCode.",
                "Изменяются родительская связь и при необходимости порядок соседних узлов; дерево обновляется.",
                "Операция разработчика: выполняется сразу, записывается в несохраненные и полностью откатывается вместе с перенумерованными соседями.",
                "newParentCode обязателен. beforeGnCode задает вставку перед дочерним объектом, иначе вставка в конец. Новый родитель должен быть допустим для данного типа; атрибуты и пользовательские иерархии нельзя переносить между справочниками.");
            definition.UseUiInput = false;
            definition.RelatedObjectType = GetObjectTypeKey(gnType);
            definition.RelatedObjectTypeName = objectTypeName;
            // Stores the numeric value of the enum member, not its name, as the related type.
            definition.RelatedGnType = Convert.ToInt32(gnType);
            // The anonymous delegate captures gnType from this call, so the handler is bound to
            // one type rather than reading a type from the context.
            definition.Handler = new MShDelegateOperationHandler(delegate(MShOperationExecutionContext context)
            {
                return ExecuteMoveOperation(context, gnType);
            });
            // Optional. The description promises a fallback to target.objectId when it is absent;
            // that fallback is left to ExecuteMoveOperation, not to this definition.
            definition.Parameters.Add(new MShOperationParameterDefinition { Name = "gnCode", ParameterType = MShOperationParameterType.String, IsRequired = false, Description = "Код перемещаемого объекта. Если не задан, используется target.objectId." });
            // The only required parameter of the move operation; it names the branch that will
            // receive the object.
            definition.Parameters.Add(new MShOperationParameterDefinition { Name = "newParentCode", ParameterType = MShOperationParameterType.String, IsRequired = true, Description = "Код нового родительского объекта." });
            // Optional. When absent, the parameter text tells callers the object goes to the end
            // of the new parent's children.
            definition.Parameters.Add(new MShOperationParameterDefinition { Name = "beforeGnCode", ParameterType = MShOperationParameterType.String, IsRequired = false, Description = "Код дочернего объекта нового родителя, перед которым нужно вставить перемещаемый объект. Если не задан, объект помещается в конец ветки." });

            return definition;
        }

        /// <summary>
        /// Schema for the objectDescription parameter of the edit-description operation. Every
        /// field is typed as a nullable string. There is no minProperties, so an empty object also
        /// passes this schema. objCode is marked RUNTIME_IDENTITY, so a caller is not expected to
        /// supply it. formulaIdent is capped at 20 characters. dicCode carries only its type, with
        /// no requirement or guidance keys.
        /// </summary>
        private static JObject BuildObjectDescriptionAiJsonSchema()
        {
            return new JObject
            {
                { "type", "object" },
                { "description", "PATCH общего описания. Непереданные поля сохраняются. objCode является runtime identity и COMMON EXECUTE его не задает." },
                { "properties", new JObject
                {
                    { "objCode", new JObject { { "type", new JArray("string", "null") }, { "x-ai-requirement", "RUNTIME_IDENTITY" }, { "description", "Runtime derives from package.item.object_id." } } },
                    { "objName", new JObject { { "type", new JArray("string", "null") }, { "x-ai-requirement", "DERIVED_REQUIRED on new object; OPTIONAL_PRESERVE on existing" }, { "x-ai-if-missing", "For a newly created object use the semantic name from target_spec/user_prompt. For an existing object omit to preserve." } } },
                    { "objFullName", new JObject { { "type", new JArray("string", "null") }, { "x-ai-requirement", "OPTIONAL_DEFAULT on new object; OPTIONAL_PRESERVE on existing" }, { "x-ai-if-missing", "For a new object default to objName. For an existing object omit to preserve." } } },
                    { "formulaIdent", new JObject { { "type", new JArray("string", "null") }, { "maxLength", 20 }, { "x-ai-requirement", "DERIVED_REQUIRED for types supporting FormulaIdent; OPTIONAL_PRESERVE on existing" }, { "x-ai-if-missing", "Use target.formula_ident. When creation semantics require generation, apply the common FormulaIdent methodology; do not transliterate the source alphabet." } } },
                    { "dicCode", new JObject { { "type", new JArray("string", "null") } } }
                } },
                { "additionalProperties", false }
            };
        }

        /// <summary>
        /// Builds a nullable-string PATCH field marked OPTIONAL_PRESERVE with omit effect PRESERVE.
        /// A null description becomes an empty string, so the "description" key is always present
        /// with a string value. A new JObject is returned on each call, so each schema that uses it
        /// gets its own token.
        /// </summary>
        private static JObject OptionalStringPatchField(string description)
        {
            return new JObject
            {
                { "type", new JArray("string", "null") },
                { "description", description ?? string.Empty },
                { "x-ai-requirement", "OPTIONAL_PRESERVE" },
                { "x-ai-omit-effect", "PRESERVE" }
            };
        }

        /// <summary>
        /// Same shape as the string helper, but "type" is plain "boolean" rather than a union with
        /// null. A schema check therefore rejects an explicit null for these fields; only omission
        /// preserves the value.
        /// </summary>
        private static JObject OptionalBooleanPatchField(string description)
        {
            return new JObject
            {
                { "type", "boolean" },
                { "description", description ?? string.Empty },
                { "x-ai-requirement", "OPTIONAL_PRESERVE" },
                { "x-ai-omit-effect", "PRESERVE" }
            };
        }

        /// <summary>
        /// Integer counterpart of the patch helpers. The "minimum" key is added only when a bound
        /// is given: minimum 0 yields "minimum": 0, while null leaves the key out and any integer
        /// passes.
        /// </summary>
        private static JObject OptionalIntegerPatchField(string description, int? minimum = null)
        {
            JObject result = new JObject
            {
                { "type", "integer" },
                { "description", description ?? string.Empty },
                { "x-ai-requirement", "OPTIONAL_PRESERVE" },
                { "x-ai-omit-effect", "PRESERVE" }
            };
            if (minimum.HasValue) result["minimum"] = minimum.Value;
            return result;
        }

        /// <summary>
        /// Visual values may be a string, an object or null. The fixed Russian sentence is always
        /// appended after a space, so a null description yields just that sentence with a leading
        /// space.
        /// </summary>
        private static JObject BuildVisualPatchField(string description)
        {
            return new JObject
            {
                { "type", new JArray("string", "object", "null") },
                { "description", (description ?? string.Empty) + " Значение сериализуется тем же Json.NET-контрактом, что использует ModelPanel2. При изменении существующего сложного визуального значения предпочитай точную live JSON-форму из area.formatting; отсутствие поля сохраняет текущее значение." },
                { "x-ai-requirement", "OPTIONAL_PRESERVE" },
                { "x-ai-omit-effect", "PRESERVE" }
            };
        }

        /// <summary>
        /// Shared ObjectValType field for the attribute and user-hierarchy schemas. For an explicit
        /// null to validate, both the type union and the enum must allow it, which is why
        /// JValue.CreateNull() is the last enum member next to the seven native names.
        /// </summary>
        private static JObject BuildObjectValTypeField()
        {
            return new JObject
            {
                { "type", new JArray("string", "null") },
                { "enum", new JArray("TEXT", "INTEGER", "LONG", "DOUBLE", "RELATION", "DATE", "BOOL", JValue.CreateNull()) },
                { "description", "Тип данных атрибута или родительского значения. Native enum: TEXT, INTEGER, LONG, DOUBLE, RELATION, DATE, BOOL." },
                { "x-ai-requirement", "DERIVED_REQUIRED when creating/configuring a new attribute or hierarchy; OPTIONAL_PRESERVE on existing" },
                { "x-ai-source", "target_spec -> user_prompt -> semantic type mapping" },
                { "x-ai-if-missing", "Derive semantic type: text -> TEXT; integral numeric -> INTEGER/LONG; decimal -> DOUBLE; date -> DATE; boolean -> BOOL; dictionary relation -> RELATION. Do not read model merely to discover enum values." }
            };
        }

        /// <summary>
        /// PATCH schema for dictionary-attribute properties. minProperties 1 rejects an empty
        /// patch, and additionalProperties false rejects keys outside the five listed. The name,
        /// full-name and FormulaIdent fields are left out on purpose, because the description
        /// routes them to the separate description-editing operation.
        /// </summary>
        private static JObject BuildDicAttributePropertiesAiJsonSchema()
        {
            return new JObject
            {
                { "type", "object" },
                { "minProperties", 1 },
                { "description", "PATCH ровно тех полей MShObjectAttributeHierarchy, которые редактирует DicAttribute PropertyGrid в ModelPanel2. Общие name/full-name/FormulaIdent изменяются GnEditDescription_15; physical identity задаёт package.item.object_id." },
                { "properties", new JObject
                {
                    { "ObjectValType", BuildObjectValTypeField() },
                    { "ObjTableName", OptionalStringPatchField("Наименование таблицы БД, в которую будут сохранены значения атрибута.") },
                    { "ObjFieldName", OptionalStringPatchField("Наименование поля в БД, в котором будет храниться значение атрибута.") },
                    { "WebResponseFieldName", OptionalStringPatchField("Наименование поля в ответе Web-сервиса, из которого загружается значение атрибута.") },
                    { "WebResponsePrefix", OptionalStringPatchField("Префикс, который будет добавляться к загружаемым значениям.") }
                }},
                { "additionalProperties", false },
                { "x-ai-omit-effect", "Preserve omitted properties." }
            };
        }

        /// <summary>
        /// Same structure as the attribute schema, with extra sort-number fields and a web-response
        /// field for the sort number, eight properties in all. It also requires at least one
        /// property and rejects unlisted keys.
        /// </summary>
        private static JObject BuildUserHierarchyPropertiesAiJsonSchema()
        {
            return new JObject
            {
                { "type", "object" },
                { "minProperties", 1 },
                { "description", "PATCH ровно тех полей MShObjectAttributeHierarchy, которые редактирует UserHierarchy PropertyGrid в ModelPanel2. Непереданные поля сохраняются." },
                { "properties", new JObject
                {
                    { "ObjectValType", BuildObjectValTypeField() },
                    { "ObjTableName", OptionalStringPatchField("Наименование таблицы БД, в которую будут сохранены значения пользовательской иерархии.") },
                    { "ObjFieldName", OptionalStringPatchField("Наименование поля в БД, в котором хранится родительское значение.") },
                    { "SortNumbFieldName", OptionalStringPatchField("Наименование поля БД, в котором хранится номер для сортировки.") },
                    { "SortNumbFieldType", OptionalStringPatchField("Тип поля БД, в котором хранится номер сортировки.") },
                    { "WebResponseFieldName", OptionalStringPatchField("Наименование поля в ответе Web-сервиса для значения иерархии.") },
                    { "WebResponseFieldNameSNumb", OptionalStringPatchField("Наименование поля в ответе Web-сервиса, используемого для номера сортировки значений иерархии.") },
                    { "WebResponsePrefix", OptionalStringPatchField("Префикс, который будет добавляться к загружаемым значениям.") }
                }},
                { "additionalProperties", false },
                { "x-ai-omit-effect", "Preserve omitted properties." }
            };
        }

        /// <summary>
        /// Patch schema for sheet properties. Three flags use the non-nullable boolean helper.
        /// RunList is a nullable array of strings, whose description says the stored order must be
        /// kept and the list sent only when it actually changes. TabCollor accepts the visual
        /// string/object/null form.
        /// </summary>
        private static JObject BuildSheetPropertiesAiJsonSchema()
        {
            return new JObject
            {
                { "type", "object" },
                { "minProperties", 1 },
                { "description", "PATCH ровно тех свойств MShSheet, которые доступны в SheetPropertyGrid ModelPanel2. Непереданные свойства и области листа сохраняются." },
                { "properties", new JObject
                {
                    { "IsProtect", OptionalBooleanPatchField("Включает защиту ячеек на листе.") },
                    { "IsComColumnHeads", OptionalBooleanPatchField("Включает режим, когда столбцы первой области становятся общими для всех областей листа.") },
                    { "RunList", new JObject { { "type", new JArray("array", "null") }, { "items", new JObject { { "type", "string" } } }, { "description", "Список идентификаторов/элементов запуска листа в том же порядке, который хранит MShSheet. Передавай только при явном изменении списка." }, { "x-ai-requirement", "OPTIONAL_PRESERVE" }, { "x-ai-omit-effect", "PRESERVE" } } },
                    { "RebuildSheet", OptionalBooleanPatchField("Отключает сохранение данных листа: лист удаляется и создаётся заново; используется для больших объёмов.") },
                    { "TabCollor", BuildVisualPatchField("Цвет ярлыка листа.") }
                }},
                { "additionalProperties", false }
            };
        }

        /// <summary>
        /// Item schema for each entry of the dictionary's AddDvTables array. Unlike the top-level
        /// patch schemas it has no minProperties and no description, so an empty item object is
        /// valid. Unknown keys are still rejected.
        /// </summary>
        private static JObject BuildDictionaryAdditionalTableAiJsonSchema()
        {
            // Properties are assigned one by one into a new JObject. Each field comes from a fresh
            // helper call, so no token is shared with other schemas.
            JObject tableProperties = new JObject();
            tableProperties["TableName"] = OptionalStringPatchField("Наименование таблицы репозитория, в которую будут добавляться значения справочника.");
            tableProperties["CodeFieldName"] = OptionalStringPatchField("Наименование поля таблицы, содержащего код значения справочника.");
            tableProperties["CodeFieldType"] = OptionalStringPatchField("Тип поля таблицы, содержащего код значения справочника.");
            tableProperties["BegDateFieldName"] = OptionalStringPatchField("Наименование поля таблицы, содержащего дату начала действия значения справочника.");
            tableProperties["EndDateFieldName"] = OptionalStringPatchField("Наименование поля таблицы, содержащего дату окончания действия значения справочника.");
            tableProperties["IsDeletedFieldName"] = OptionalStringPatchField("Наименование поля, содержащего признак удаления.");
            // IsLang is the only boolean in the item, so it cannot be null, unlike the string
            // fields around it.
            tableProperties["IsLang"] = OptionalBooleanPatchField("Определяет возможность хранить в таблице различные значения атрибутов справочника для разных языков.");
            tableProperties["LangFieldName"] = OptionalStringPatchField("Наименование поля таблицы, содержащего код или наименование языка.");

            return new JObject
            {
                { "type", "object" },
                { "additionalProperties", false },
                { "properties", tableProperties }
            };
        }

        /// <summary>
        /// Item schema for each entry of the dictionary's WebResourcesDB array. It covers web,
        /// external-database and file sources in one flat object, and any of them may be left out.
        /// Like the additional-table item, it allows an empty object and rejects unlisted keys.
        /// </summary>
        private static JObject BuildDictionaryExternalResourceAiJsonSchema()
        {
            JObject resourceProperties = new JObject();
            resourceProperties["WebUrl"] = OptionalStringPatchField("URL ресурса, с которого производится загрузка значений справочника.");
            resourceProperties["WebResponseTableVal1"] = OptionalStringPatchField("Наименование поля JSON в ответе Web-сервиса, содержащего таблицу со значениями справочника.");
            resourceProperties["WebResponseFieldNameKeyCode"] = OptionalStringPatchField("Наименование поля в ответе Web-сервиса / внешней БД, значение которого загружается в ключевое поле справочника.");
            resourceProperties["WebResponsePrefixKeyCode"] = OptionalStringPatchField("Префикс, добавляемый к значениям, загружаемым в ключевое поле.");
            resourceProperties["WebResponseFieldNameDesc"] = OptionalStringPatchField("Наименование поля в ответе Web-сервиса / внешней БД / файла, значение которого загружается в описание элемента.");
            // Holds an SQL query as a plain optional string; the schema sets no length or format
            // limit on it.
            resourceProperties["ExtrnSql"] = OptionalStringPatchField("SQL-запрос для получения значений справочника из внешней базы данных.");
            resourceProperties["ExtrnSyncSelIdnt"] = OptionalStringPatchField("Идентификатор сохранённого отбора для определения элементов, подлежащих удалению при синхронизации внешней БД.");
            resourceProperties["PathFile"] = OptionalStringPatchField("Путь и имя файла, из которого будут загружены элементы справочника.");
            resourceProperties["FlDataFormat"] = OptionalStringPatchField("Формат данных, в котором хранится содержимое файла.");
            // One string holds either a separator or a ';'-separated list of fixed widths, and the
            // schema does not tell the two forms apart.
            resourceProperties["SepFixWidth"] = OptionalStringPatchField("Разделитель полей или список ширин фиксированных полей через ';'.");
            resourceProperties["IsFieldsFirstRow"] = OptionalBooleanPatchField("Признак того, что первая строка файла содержит заголовки таблицы.");
            resourceProperties["TxtEncoding"] = OptionalStringPatchField("Кодировка текста импортируемого файла.");

            return new JObject
            {
                { "type", "object" },
                { "additionalProperties", false },
                { "properties", resourceProperties }
            };
        }

        /// <summary>
        /// Top-level PATCH schema for dictionary properties, requiring at least one key. The two
        /// array fields embed the item schemas built above. Their descriptions tell the caller that
        /// a sent array is the complete list and that an unchanged list should be left out.
        /// AttrList, HierList, Values and SavedSelection are not listed, so additionalProperties
        /// false rejects any attempt to patch them here.
        /// </summary>
        private static JObject BuildDictionaryPropertiesAiJsonSchema()
        {
            return new JObject
            {
                { "type", "object" },
                { "minProperties", 1 },
                { "description", "PATCH ровно тех MShDictionary properties, которые редактирует DictionaryPropertyGrid ModelPanel2. Передавай только изменяемые свойства; отсутствующие свойства, AttrList, HierList, Values и SavedSelection сохраняются." },
                { "properties", new JObject
                {
                    { "TableName", OptionalStringPatchField("Наименование таблицы БД, из которой производится загрузка значений справочника.") },
                    { "KeyCodeFieldName", OptionalStringPatchField("Наименование ключевого поля элемента справочника.") },
                    { "KeyCodeFieldType", OptionalStringPatchField("Тип ключевого поля элемента справочника.") },
                    { "IsFilterVers", OptionalBooleanPatchField("Определяет наличие поля VrCode в основной таблице справочника и включение фильтрации по нему.") },
                    { "DescFieldName", OptionalStringPatchField("Наименование поля, из которого будет загружен текст описания.") },
                    { "SortFieldName", OptionalStringPatchField("Наименование поля, по которому производится сортировка элементов справочника при первоначальной загрузке.") },
                    { "AddDvTables", new JObject { { "type", new JArray("array", "null") }, { "items", BuildDictionaryAdditionalTableAiJsonSchema() }, { "description", "Полный передаваемый список дополнительных таблиц БД для добавления/редактирования значений. Если список не изменяется — поле omit/preserve." }, { "x-ai-requirement", "OPTIONAL_PRESERVE" }, { "x-ai-omit-effect", "PRESERVE" } } },
                    { "LdSrc", OptionalStringPatchField("Источник загрузки элементов справочника: Web-сервис, внешняя БД или файл; используй native значение, которое уже применяет модель/UI.") },
                    { "WebResourcesDB", new JObject { { "type", new JArray("array", "null") }, { "items", BuildDictionaryExternalResourceAiJsonSchema() }, { "description", "Полный передаваемый список Web/external DB/file resources. Если список не изменяется — поле omit/preserve." }, { "x-ai-requirement", "OPTIONAL_PRESERVE" }, { "x-ai-omit-effect", "PRESERVE" } } },
                    { "AttrIdntWithRefKey", OptionalStringPatchField("Идентификатор атрибута, содержащего ключевые значения Ref_Key (для 1С).") },
                    { "DicDbConnectionCode", OptionalStringPatchField("Код соединения с внешней базой данных для обмена данными.") },
                    { "IsManageFileVisible", OptionalBooleanPatchField("Определяет отображение справочника в навигаторе на вкладке Управление файлами. semantic show_in_file_management=true -> IsManageFileVisible=true.") }
                } },
                { "additionalProperties", false },
                { "x-ai-omit-effect", "Preserve omitted properties." }
            };
        }

        /// <summary>
        /// Creates the edit-description operation definition for one general-object type. It sets
        /// AiStateSemantics to "PATCH" and gives a missing-field policy. It declares one required
        /// object parameter, validated by the description schema. As in the move definition, the
        /// handler is a closure over gnType.
        /// </summary>
        private static MShOperationDefinition BuildEditDescriptionOperationDefinition(MSHGnTypes gnType)
        {
            string objectTypeName = GetGnTypeName(gnType);
            // The genitive form is used only in DisplayName; every other text uses the plain type
            // name.
            string objectTypeNameGenitive = GetGnTypeNameInGenitiveCase(gnType);
            MShOperationDefinition definition = new MShOperationDefinition();
            definition.OperationCode = GetEditDescriptionOperationCode(gnType);
            definition.DisplayName = "Редактирование описания " + objectTypeNameGenitive;
            definition.Description = "Редактирование описания объекта типа '" + objectTypeName + "'.";
            definition.AiStateSemantics = "PATCH";
            // This policy text repeats the guidance in the schema's x-ai-if-missing keys
            // (objFullName defaults to objName, formulaIdent comes from target.formula_ident).
            // Edit both places together.
            definition.AiMissingFieldPolicy = "Непереданные description fields сохраняются. Для нового объекта objName обязателен семантически; objFullName по умолчанию равен objName; formulaIdent берется из target.formula_ident для типов, которые его поддерживают.";
            definition.AiDescription = BuildAiOperationDescription(
                "Изменяет пользовательское описание объекта типа '" + objectTypeName + "': имя, полное имя, идентификатор формулы и связанные реквизиты, поддерживаемые данным типом.",
                "Панель свойств выбранного узла GnDescPropertiesControl; интерфейс формирует операцию после изменения полей.",
                "Существующий объект из target.objectId; objectDescription.objCode является legacy/native полем и в common execution детерминированно получает то же значение из object_id.",
                "Обновляются карточка объекта и представление дерева без изменения его типа и места в иерархии.",
                "Операция разработчика: выполняется сразу, остается в несохраненных изменениях и может быть отменена.",
                "Передать objectDescription с изменяемыми полями objName, objFullName, formulaIdent, dicCode. В common execution не задавать objCode как отдельную identity: единственный physical target — object_id, Runtime/adapter передает его в objCode. Не менять GnType; проверять уникальность formulaIdent там, где он используется.");
            definition.UseUiInput = false;
            definition.RelatedObjectType = GetObjectTypeKey(gnType);
            definition.RelatedObjectTypeName = objectTypeName;
            definition.RelatedGnType = Convert.ToInt32(gnType);
            // The closure binds this definition's gnType into the call to
            // ExecuteEditDescriptionOperation.
            definition.Handler = new MShDelegateOperationHandler(delegate(MShOperationExecutionContext context)
            {
                return ExecuteEditDescriptionOperation(context, gnType);
            });
            // The parameter is required, yet only the fields that change belong inside it.
            // ExtendedDescription lists the same five fields as the schema's properties, so a
            // field added to BuildObjectDescriptionAiJsonSchema should be added to this text too.
            definition.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "objectDescription",
                ParameterType = MShOperationParameterType.Object,
                IsRequired = true,
                Description = "PATCH общего описания объекта для передачи в GnValueEditDescription.",
                ExtendedDescription = "Поддерживаемые поля: objCode, objName, objFullName, formulaIdent, dicCode. В common execution objCode является RUNTIME_IDENTITY. Непереданные поля сохраняются.",
                AiRequirement = "REQUIRED",
                AiSource = "target_spec -> user_prompt -> description methodology",
                AiIfMissing = "objectDescription обязателен, но внутри передавай только нужные semantic changes; для нового объекта заполни обязательные description fields.",
                JsonSchema = BuildObjectDescriptionAiJsonSchema()
            });

            return definition;
        }
    }
}
