/*
 * Helpers used when general objects are registered and edited through operations. One helper
 * compares dictionary-value lists, one asks the user before a delete, and two turn a JSON
 * description into reflection call arguments for an edit method. The rest build JSON schemas and
 * check AI patches for task action properties and external data mapping. The per-type whitelist
 * from GetTaskActionAiEditablePropertyNames feeds both the task action schema builder and the
 * patch validator, so the names a schema advertises are the names the validator accepts.
 * BuildEditDescriptionInvokeArguments calls BuildEditDescriptionArgument for each parameter that
 * should receive a populated object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Compares two lists by their ValCode sequences, in order. A null list counts as empty,
        /// and null items or blank codes are dropped before comparing. For example, [A, null, B]
        /// equals [A, B], but [B, A] does not equal [A, B], and [A, A] does not equal [A], because
        /// order and duplicates are kept.
        /// </summary>
        private static bool AreAreaDictionaryValuesEqual(List<MShDicValue> left, List<MShDicValue> right)
        {
            // Serializing the filtered code list to a JSON string gives a single value that
            // captures both order and count, so one ordinal string comparison decides equality.
            string leftKey = JsonConvert.SerializeObject(
                (left ?? new List<MShDicValue>())
                    .Select(x => x?.ValCode)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList());
            string rightKey = JsonConvert.SerializeObject(
                (right ?? new List<MShDicValue>())
                    .Select(x => x?.ValCode)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList());
            return string.Equals(leftKey, rightKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns null to mean "go ahead with the delete" and returns a Cancelled result only when
        /// the user declines. Requests that do not come from the UI are never prompted, so
        /// automated launches always proceed.
        /// </summary>
        private static MShOperationResult ConfirmDeleteOperation(
            MShOperationExecutionContext context,
            MShDicValue deletingObject,
            string gnCode)
        {
            // A missing context or request also returns null. The short-circuit keeps
            // context.Request.Source from being read when either one is null.
            if (!(context != null && context.Request != null)
                || context.Request.Source != MShOperationLaunchSource.UI)
                return null;

            // The name shown in the prompt falls back in three steps: ValName, then
            // GetShortName(), then the raw gnCode. An object with a blank ValName is still named
            // in the prompt.
            string objectName = deletingObject != null ? deletingObject.ValName : null;
            if (string.IsNullOrWhiteSpace(objectName) && deletingObject != null)
                objectName = deletingObject.GetShortName();
            if (string.IsNullOrWhiteSpace(objectName))
                objectName = gnCode;

            bool answer = MShMessage.Question(
                "Вы уверены в удалении объекта '" + objectName + "'?",
                "Подтверждение");

            if (answer)
                return null;

            // Only a declined prompt reaches this line. A confirmed prompt has already returned
            // null above.
            return MShOperationResult.Cancelled("Удаление объекта отменено пользователем.");
        }

        /// <summary>
        /// Builds an instance of parameterType in three layers. First come values from the model
        /// object found by objCode. Next, any objName/objFullName/formulaIdent/dicCode keys present
        /// in the description override them. Last, objName fills ObjFullName when nothing else
        /// supplied a full name. For example, {objCode:"X", objName:"Sales"} with no object found
        /// yields ObjCode "X", ObjName "Sales" and ObjFullName "Sales".
        /// </summary>
        private static object BuildEditDescriptionArgument(
            Type parameterType,
            JObject description,
            MShOperationExecutionContext context,
            MSHGnTypes gnType)
        {
            // Activator.CreateInstance needs parameterType to have a public parameterless
            // constructor. Otherwise it throws.
            object result = Activator.CreateInstance(parameterType);

            // When objCode does not resolve to an object, every model-derived value below is null,
            // and only the description can fill those properties.
            string objCode = GetDescriptionValue(description, context, "objCode");
            MShDicValue selectedObject = FindGeneralValueByCode(objCode);
            MShObject modelObject = selectedObject == null ? null : selectedObject.Object;

            SetPropertyIfExists(result, parameterType, "ObjCode", objCode);
            SetPropertyIfExists(result, parameterType, "ObjName", modelObject == null ? null : modelObject.ObjName);
            SetPropertyIfExists(result, parameterType, "ObjFullName", modelObject == null ? null : modelObject.ObjFullName);
            SetPropertyIfExists(result, parameterType, "FormulaIdent", modelObject == null ? null : modelObject.FormulaIdent);
            SetPropertyIfExists(result, parameterType, "DicCode", modelObject == null ? null : modelObject.DicCode);
            // GnType is stored as a short via Convert.ToInt16, so the target property must accept
            // that value.
            SetPropertyIfExists(result, parameterType, "GnType", Convert.ToInt16(gnType));

            // Keys are looked up case-insensitively. A key that is present but set to JSON null
            // still overrides, clearing the model value. An absent key leaves the model value in
            // place.
            foreach (string key in new[] { "objName", "objFullName", "formulaIdent", "dicCode" })
            {
                JToken value = description == null ? null : description.GetValue(key, StringComparison.OrdinalIgnoreCase);
                if (value == null)
                    continue;

                object targetValue = value.Type == JTokenType.Null ? null : value.Value<string>();
                string propName = key == "objName"
                    ? "ObjName"
                    : key == "objFullName"
                        ? "ObjFullName"
                        : key == "formulaIdent"
                            ? "FormulaIdent"
                            : "DicCode";
                SetPropertyIfExists(result, parameterType, propName, targetValue);
            }

            // Runs only when no full name came from the model and the description has no
            // objFullName key at all. A model object that has a full name therefore keeps it even
            // when the description renames objName.
            if ((modelObject == null || string.IsNullOrWhiteSpace(modelObject.ObjFullName))
                && description != null
                && description.GetValue("objFullName", StringComparison.OrdinalIgnoreCase) == null)
            {
                JToken objName = description.GetValue("objName", StringComparison.OrdinalIgnoreCase);
                if (objName != null && objName.Type != JTokenType.Null)
                    SetPropertyIfExists(result, parameterType, "ObjFullName", objName.Value<string>());
            }

            return result;
        }

        /// <summary>
        /// Fills one argument per parameter of the edit method, checking each parameter against
        /// rules in a fixed order. A by-ref List&lt;MShDicValue&gt; gets null. An MShFullModel gets
        /// RepositoryDev. An MShObject gets a built argument. An int gets -1. The first other
        /// non-string reference type gets a built argument. After that come the declared default,
        /// then the value-type default, then null. For example, (MShFullModel m, MShObject o, int
        /// i) becomes [RepositoryDev, built object, -1].
        /// </summary>
        private static object[] BuildEditDescriptionInvokeArguments(
            ParameterInfo[] parameters,
            JObject description,
            MShOperationExecutionContext context,
            MSHGnTypes gnType)
        {
            // A null parameter array produces an empty argument array rather than an error.
            if (parameters == null)
                return new object[0];

            object[] result = new object[parameters.Length];
            // This flag only limits the generic reference-type fallback to one built argument.
            // Parameters assignable to MShObject each get their own built argument whether or not
            // the flag is set.
            bool objectArgumentAssigned = false;

            for (int i = 0; i < parameters.Length; i++)
            {
                Type parameterType = parameters[i].ParameterType;
                // ref and out parameters report a by-ref type, so they are unwrapped to their
                // element type before any type checks.
                Type effectiveType = parameterType.IsByRef
                    ? parameterType.GetElementType()
                    : parameterType;

                if (effectiveType == null)
                {
                    result[i] = null;
                    continue;
                }

                // Only by-ref list parameters are matched here. A plain List<MShDicValue>
                // parameter falls through to the reference-type fallback below.
                if (parameterType.IsByRef && typeof(List<MShDicValue>).IsAssignableFrom(effectiveType))
                {
                    result[i] = null;
                    continue;
                }

                if (typeof(MShFullModel).IsAssignableFrom(effectiveType))
                {
                    result[i] = Globals.ThisAddIn.RepositoryDev;
                    continue;
                }

                if (typeof(MShObject).IsAssignableFrom(effectiveType))
                {
                    result[i] = BuildEditDescriptionArgument(effectiveType, description, context, gnType);
                    objectArgumentAssigned = true;
                    continue;
                }

                // The int check comes before the default-value check, so an int parameter gets -1
                // even when it declares a different default.
                if (effectiveType == typeof(int))
                {
                    result[i] = -1;
                    continue;
                }

                // String parameters are excluded here. Without a declared default they end as
                // null.
                if (!objectArgumentAssigned && !effectiveType.IsValueType && effectiveType != typeof(string))
                {
                    result[i] = BuildEditDescriptionArgument(effectiveType, description, context, gnType);
                    objectArgumentAssigned = true;
                    continue;
                }

                // Reached only by parameters that no earlier rule matched, such as strings,
                // non-int value types, or a second generic reference type.
                if (parameters[i].HasDefaultValue)
                {
                    result[i] = parameters[i].DefaultValue;
                    continue;
                }

                if (effectiveType.IsValueType)
                {
                    result[i] = Activator.CreateInstance(effectiveType);
                    continue;
                }

                // Covers reference types without a default once the one built object argument has
                // been used.
                result[i] = null;
            }

            return result;
        }

        /// <summary>
        /// Returns the whitelist of MshTaskAction property names that an AI patch may change for
        /// each gnType. Each call builds a new set. Any gnType without a case gets an empty set, so
        /// its schema lists no properties and the validator rejects every property.
        /// </summary>
        private static HashSet<string> GetTaskActionAiEditablePropertyNames(MSHGnTypes gnType)
        {
            string[] names;
            switch (gnType)
            {
                case MSHGnTypes.DBImport:
                    names = new[]
                    {
                        "TableName",
                        "DtDbConnectionCode",
                        "VersionFieldName",
                        "TskActnFieldName",
                        "IsMeasMapping",
                        "IsLog",
                        "IsClean",
                        "TskActnFieldScenId",
                        "TskActnFieldScenName",
                        "TskActnFieldScenDeleted",
                        "TskActnTableScen",
                        "IsRecalc"
                    };
                    break;
                case MSHGnTypes.DBExport:
                    names = new[]
                    {
                        "TableName",
                        "DtDbConnectionCode",
                        "VersionFieldName",
                        "TskActnFieldName",
                        "AreaFieldName",
                        "IsNullValue",
                        "IsMeasMapping",
                        "IsLog",
                        "TskActnFieldScenId",
                        "TskActnFieldScenName",
                        "TskActnFieldScenDeleted",
                        "TskActnTableScen",
                        "IsRecalc"
                    };
                    break;
                case MSHGnTypes.PythonProgramm:
                    names = new[]
                    {
                        "IsNullValue",
                        "IsLog",
                        "IsWebPy",
                        "PyWebResPrgName",
                        "OutFile",
                        "InFile",
                        "TxtEncoding",
                        "IsRecalc"
                    };
                    break;
                case MSHGnTypes.WebImport:
                    names = new[]
                    {
                        "VersionFieldName",
                        "TskActnFieldName",
                        "IsMeasMapping",
                        "IsLog",
                        "IsClean",
                        "ResourceAddress1",
                        "ResourceAddress2ForFltr",
                        "ResourceAddress3WrkBkFltr",
                        "ResourceAddress4",
                        "ForResourceDicIdnt",
                        "WebResponseTableVal",
                        "IsRecalc"
                    };
                    break;
                case MSHGnTypes.WebExport:
                    names = new[]
                    {
                        "VersionFieldName",
                        "TskActnFieldName",
                        "IsNullValue",
                        "IsMeasMapping",
                        "IsLog",
                        "ResourceAddress1",
                        "WebResponseTableVal",
                        "WebResponseInitJson",
                        "IsRecalc"
                    };
                    break;
                case MSHGnTypes.Copy:
                    names = new[] { "IsLog", "IsRecalc" };
                    break;
                case MSHGnTypes.FileImport:
                    names = new[]
                    {
                        "IsMeasMapping",
                        "IsLog",
                        "IsClean",
                        "InFile",
                        "FlDataFormat",
                        "SepFixWidth",
                        "IsFieldsFirstRow",
                        "TxtEncoding",
                        "IsRecalc"
                    };
                    break;
                case MSHGnTypes.FileExport:
                    names = new[]
                    {
                        "IsMeasMapping",
                        "IsLog",
                        "OutFile",
                        "FlDataFormat",
                        "SepFixWidth",
                        "IsFieldsFirstRow",
                        "TxtEncoding",
                        "IsRecalc"
                    };
                    break;
                case MSHGnTypes.ExcelImport:
                    names = new[]
                    {
                        "IsMeasMapping",
                        "IsLog",
                        "IsClean",
                        "InFile",
                        "IsFieldsFirstRow",
                        "TxtEncoding",
                        "IsRecalc"
                    };
                    break;
                // Types not listed above, including those not related to data exchange, fall back
                // to an empty whitelist.
                default:
                    names = new string[0];
                    break;
            }

            // The set ignores case, so the validator accepts "tablename" just as it accepts
            // "TableName".
            return new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the Russian description attached to each schema property. Unlike the whitelist,
        /// this switch is case-sensitive. Names from the whitelist arrive in their listed casing
        /// and match a case, while a null or unknown name gets the generic default text.
        /// </summary>
        private static string GetTaskActionAiPropertyDescription(string propertyName)
        {
            switch (propertyName ?? string.Empty)
            {
                case "TableName":
                    return "Наименование таблицы в БД, с которой производится обмен данными.";
                case "DtDbConnectionCode":
                    return "Код соединения с БД, используемого для обмена данными.";
                case "VersionFieldName":
                    return "Наименование поля таблицы для привязки к версии.";
                case "TskActnFieldName":
                    return "Наименование поля таблицы для привязки к коду операции.";
                case "AreaFieldName":
                    return "Наименование поля таблицы для выгрузки кода области данных.";
                case "IsNullValue":
                    return "Определяет необходимость выгружать пустые значения при обмене данными.";
                case "IsMeasMapping":
                    return "Режим field mapping: true — каждый показатель в отдельном столбце; false — идентификаторы показателей находятся в одном столбце. Это свойство редактируется TaskAction PropertyGrid; сама структура mapping меняется специализированной mapping operation.";
                case "IsLog":
                    return "Включает логирование данных в журнал ошибок выполнения заданий (taskerrors).";
                case "IsClean":
                    return "Определяет необходимость очистки данных области перед загрузкой.";
                case "IsRecalc":
                    return "Включает автоматический пересчёт и ожидание его выполнения по завершении операции.";
                case "TskActnFieldScenId":
                    return "Наименование поля таблицы для хранения кода сценария.";
                case "TskActnFieldScenName":
                    return "Наименование поля таблицы для хранения наименования сценария.";
                case "TskActnFieldScenDeleted":
                    return "Наименование поля таблицы хранения сценариев, содержащего признак удаления.";
                case "TskActnTableScen":
                    return "Наименование таблицы, используемой для хранения данных сценариев.";
                case "IsWebPy":
                    return "Признак использования Web-сервиса Python для решения задачи.";
                case "PyWebResPrgName":
                    return "Адрес ресурса на Web-сервисе или путь/наименование программы, которую нужно запустить.";
                case "OutFile":
                    return "Путь и имя файла, в который выгружаются данные.";
                case "InFile":
                    return "Наименование файла, который загружается в систему.";
                case "TxtEncoding":
                    return "Используемая кодировка загружаемого/выгружаемого текста.";
                case "ResourceAddress1":
                    return "Первая часть адреса ресурса на Web-сервере для загрузки/выгрузки данных.";
                case "ResourceAddress2ForFltr":
                    return "Вторая часть адреса ресурса: фильтр для циклической обработки по значениям справочника.";
                case "ResourceAddress3WrkBkFltr":
                    return "Третья часть адреса ресурса: фильтр для одиночной книги.";
                case "ResourceAddress4":
                    return "Четвёртая, завершающая часть адреса ресурса.";
                case "ForResourceDicIdnt":
                    return "Идентификатор справочника для циклического запуска ресурса при загрузке данных.";
                case "WebResponseTableVal":
                    return "Наименование поля JSON в ответе Web-сервиса, содержащего таблицу с данными.";
                case "WebResponseInitJson":
                    return "JSON с начальными параметрами, необходимыми для передачи таблицы данных.";
                case "FlDataFormat":
                    return "Формат, в котором хранятся данные в файле. Используй native значение, которое поддерживает текущий TaskAction UI/model.";
                case "SepFixWidth":
                    return "Разделитель полей или список размеров фиксированных полей через ';'.";
                case "IsFieldsFirstRow":
                    return "Признак того, что первая строка файла содержит заголовки таблицы.";
                default:
                    return "Свойство MshTaskAction, доступное в соответствующем TaskAction PropertyGrid ModelPanel2.";
            }
        }

        /// <summary>
        /// Builds one schema entry per whitelisted name. The JSON type of each entry is derived
        /// from the reflected MshTaskAction property. Entries also carry custom x-ai markers saying
        /// that an omitted property keeps its current value.
        /// </summary>
        private static JObject BuildTaskActionPropertiesAiJsonSchema(MSHGnTypes gnType)
        {
            JObject properties = new JObject();
            HashSet<string> editableProperties = GetTaskActionAiEditablePropertyNames(gnType);
            foreach (string propertyName in editableProperties)
            {
                PropertyInfo propertyInfo = typeof(MshTaskAction).GetProperty(
                    propertyName,
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                // A name with no matching public instance property on MshTaskAction is treated as
                // a string. The lookup ignores case, like the whitelist.
                Type propertyType = propertyInfo == null ? typeof(string) : propertyInfo.PropertyType;
                Type valueType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

                JObject propertySchema = new JObject();
                // Nullable wrappers are unwrapped first, so bool? maps to "boolean". Boolean and
                // numeric entries do not allow null. Every other type, including enums and
                // strings, becomes ["string","null"]. For example, IsLog gives {"type":"boolean"}
                // and TableName gives ["string","null"].
                if (valueType == typeof(bool))
                    propertySchema["type"] = "boolean";
                else if (valueType == typeof(byte)
                    || valueType == typeof(short)
                    || valueType == typeof(int)
                    || valueType == typeof(long))
                    propertySchema["type"] = "integer";
                else if (valueType == typeof(float)
                    || valueType == typeof(double)
                    || valueType == typeof(decimal))
                    propertySchema["type"] = "number";
                else
                    propertySchema["type"] = new JArray("string", "null");

                propertySchema["description"] = GetTaskActionAiPropertyDescription(propertyName);
                // These are custom extension keywords rather than standard JSON Schema ones. They
                // state that leaving a property out of the patch keeps its current value.
                propertySchema["x-ai-requirement"] = "OPTIONAL_PRESERVE";
                propertySchema["x-ai-omit-effect"] = "PRESERVE";
                properties[propertyName] = propertySchema;
            }

            // minProperties 1 and additionalProperties false in the schema mirror the two checks
            // in ValidateTaskActionAiPropertyPatch.
            return new JObject
            {
                ["type"] = "object",
                ["minProperties"] = 1,
                ["additionalProperties"] = false,
                ["description"] = "AI-patch обычных свойств MshTaskAction для конкретного gnType, совпадающий с разрешёнными полями TaskAction PropertyGrid ModelPanel2. Непереданные свойства сохраняются; специализированная структура mapping/copy редактируется отдельными operations.",
                ["properties"] = properties
            };
        }

        /// <summary>
        /// Accepts a patch only when it has at least one property and every property name is in the
        /// whitelist for gnType. It stops at the first disallowed name, whose message names the
        /// edit operation for that gnType. Values are not checked against the schema types here,
        /// only the names.
        /// </summary>
        private static bool ValidateTaskActionAiPropertyPatch(
            JObject properties,
            MSHGnTypes gnType,
            out string errorMessage)
        {
            errorMessage = null;
            if (properties == null || !properties.Properties().Any())
            {
                errorMessage = "objectProperties должен содержать хотя бы одно изменяемое свойство действия задания.";
                return false;
            }

            HashSet<string> editableProperties = GetTaskActionAiEditablePropertyNames(gnType);
            foreach (JProperty property in properties.Properties())
            {
                // The lookup ignores case, matching the set's comparer.
                if (!editableProperties.Contains(property.Name))
                {
                    errorMessage = "Свойство '" + property.Name + "' нельзя изменять через "
                        + GetEditPropertiesOperationCode(gnType)
                        + ". Используйте только поля live schema; структура field mapping/copy настраивается специализированными mapping/profile operations.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the schema for a semantic patch of the external mapping. isMeasMapping picks
        /// between two layouts. With true, measureMappings gives one external field per measure.
        /// With false, areas shares a single dataField. dimensions maps fields to dictionaries in
        /// both layouts. Each array states its uniqueness key through the custom x-ai-unique-by
        /// keyword.
        /// </summary>
        private static JObject BuildExternalDataMappingAiJsonSchema(MSHGnTypes gnType)
        {
            JObject properties = new JObject
            {
                ["isMeasMapping"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Режим расположения данных во внешнем источнике: true — каждый показатель имеет отдельное внешнее поле/колонку и используется measureMappings; false — значения показателей идут через одно общее dataField для списка areas. measureMappings и areas взаимоисключаются."
                },
                ["dataField"] = new JObject
                {
                    ["type"] = new JArray("string", "null"),
                    ["description"] = "Имя общего внешнего поля со значением данных при isMeasMapping=false. В режиме isMeasMapping=true значения берутся из fieldName каждой строки measureMappings."
                },
                ["measureMappings"] = new JObject
                {
                    ["type"] = "array",
                    ["description"] = "Используется только при isMeasMapping=true. Каждая строка связывает один показатель модели с одним внешним полем. Один measureCode допускается не более одного раза во всем массиве; нельзя сопоставлять несколько внешних колонок одному и тому же показателю повторением measureCode.",
                    ["x-ai-unique-by"] = "measureCode",
                    ["items"] = BuildNamedObjectSchema(
                        new JObject
                        {
                            ["areaCode"] = new JObject
                            {
                                ["type"] = "string",
                                ["minLength"] = 1,
                                ["description"] = "Фактический код Area, содержащей показатель."
                            },
                            ["measureCode"] = new JObject
                            {
                                ["type"] = "string",
                                ["minLength"] = 1,
                                ["description"] = "Фактический уникальный код показателя внутри Area; один и тот же measureCode нельзя повторять в measureMappings."
                            },
                            ["measureIdnt"] = new JObject
                            {
                                ["type"] = "string",
                                ["minLength"] = 1,
                                ["description"] = "Фактический MeasureIdnt того же показателя; должен соответствовать areaCode + measureCode."
                            },
                            ["fieldName"] = new JObject
                            {
                                ["type"] = new JArray("string", "null"),
                                ["description"] = "Внешнее поле/колонка, из которой загружается или в которую выгружается именно этот показатель."
                            }
                        },
                        new[] { "areaCode", "measureCode", "measureIdnt" })
                },
                ["areas"] = new JObject
                {
                    ["type"] = "array",
                    ["description"] = "Используется только при isMeasMapping=false. Список участвующих Area; один areaCode допускается не более одного раза. Значение данных для них берётся из общего dataField.",
                    ["x-ai-unique-by"] = "areaCode",
                    ["items"] = BuildNamedObjectSchema(
                        new JObject
                        {
                            ["areaCode"] = new JObject
                            {
                                ["type"] = "string",
                                ["minLength"] = 1,
                                ["description"] = "Фактический код участвующей Area; не повторять в массиве areas."
                            }
                        },
                        new[] { "areaCode" })
                },
                ["dimensions"] = new JObject
                {
                    ["type"] = "array",
                    ["description"] = "Соответствие внешних полей справочникам/измерениям. Один dictionaryCode допускается не более одного раза во всем массиве.",
                    ["x-ai-unique-by"] = "dictionaryCode",
                    ["items"] = BuildNamedObjectSchema(
                        new JObject
                        {
                            ["dictionaryCode"] = new JObject
                            {
                                ["type"] = "string",
                                ["minLength"] = 1,
                                ["description"] = "Фактический код справочника; один и тот же dictionaryCode не повторять в dimensions."
                            },
                            ["fieldName"] = new JObject
                            {
                                ["type"] = new JArray("string", "null"),
                                ["description"] = "Внешнее поле/колонка, соответствующая этому справочнику."
                            },
                            ["useRefKey"] = new JObject
                            {
                                ["type"] = "boolean",
                                ["description"] = "true только когда внешнее поле содержит Ref_Key этого справочника; иначе false."
                            },
                            ["prefix"] = new JObject
                            {
                                ["type"] = new JArray("string", "null"),
                                ["description"] = "Необязательный префикс внешнего поля/значения, если он реально используется конфигурацией."
                            }
                        },
                        new[] { "dictionaryCode" })
                },
                ["areaSelections"] = new JObject
                {
                    ["type"] = "array",
                    ["items"] = BuildNamedObjectSchema(
                        new JObject
                        {
                            ["areaCode"] = RequiredStringJsonSchema(),
                            ["dictionaryCode"] = RequiredStringJsonSchema(),
                            ["selection"] = BuildSelectionAiJsonSchema()
                        },
                        new[] { "areaCode", "dictionaryCode", "selection" })
                }
            };

            // Only the Python program type gets the two extra arrays for saved selections and axis
            // filters. For any other type, the closed top-level schema does not allow those
            // properties.
            if (gnType == MSHGnTypes.PythonProgramm)
            {
                properties["pythonSavedSelections"] = new JObject
                {
                    ["type"] = "array",
                    ["items"] = BuildNamedObjectSchema(
                        new JObject
                        {
                            ["dictionaryCode"] = RequiredStringJsonSchema(),
                            ["selectionIdentifiers"] = new JObject
                            {
                                ["type"] = "array",
                                ["items"] = RequiredStringJsonSchema()
                            }
                        },
                        new[] { "dictionaryCode", "selectionIdentifiers" })
                };
                properties["pythonAxisFilters"] = new JObject
                {
                    ["type"] = "array",
                    ["items"] = BuildNamedObjectSchema(
                        new JObject
                        {
                            ["areaCode"] = RequiredStringJsonSchema(),
                            ["horizontal"] = new JObject { ["type"] = "boolean" },
                            ["vertical"] = new JObject { ["type"] = "boolean" }
                        },
                        new[] { "areaCode", "horizontal", "vertical" })
                };
            }

            // As with the task action schema, a patch must carry at least one property and may not
            // contain names outside the listed ones.
            return new JObject
            {
                ["type"] = "object",
                ["minProperties"] = 1,
                ["additionalProperties"] = false,
                ["description"] = "Semantic patch внешнего mapping. Сначала выбери режим isMeasMapping. true: отдельная внешняя колонка на показатель -> measureMappings, measureCode уникален. false: общее поле данных -> areas + dataField, areaCode уникален. dimensions задаёт измерения и требует уникального dictionaryCode. Не повторяй один model object для нескольких внешних полей, если модель не содержит отдельных показателей/измерений для такого соответствия.",
                ["properties"] = properties
            };
        }
    }
}
