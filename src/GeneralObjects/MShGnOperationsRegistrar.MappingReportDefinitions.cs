/*
 * Builds the operation definitions for six developer operations: external data mapping per object
 * type, the copy profile, report configuration, selection definition per object type, and the
 * area's selection and displayed-field edits. Each builder creates a new MShOperationDefinition
 * and fills in its operation code, display texts, a six-part AI description, the related object
 * type and its parameters. It also sets a delegate handler that passes the execution context to
 * the matching Execute... method. Parameter JSON schemas come from helper builders, and the report
 * schema is assembled in place from Newtonsoft JObject nodes. The builders keep no shared state,
 * so every call returns independent objects.
 */
using System;
using System.Collections.Generic;
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// The result depends on gnType: the names, the operation code, the handler target and the
        /// mapping schema are all derived from it. The AI rules text also gets a TableData-only
        /// restriction when IsTableDataImportType(gnType) is true.
        /// </summary>
        private static MShOperationDefinition BuildConfigureExternalDataMappingOperationDefinition(
            MSHGnTypes gnType)
        {
            // The plain type name goes into Description, AiDescription and RelatedObjectTypeName,
            // while the genitive form is used only in DisplayName.
            string gnTypeName = GetGnTypeName(gnType);
            string gnTypeNameInGenitiveCase = GetGnTypeNameInGenitiveCase(gnType);

            MShOperationDefinition definition = new MShOperationDefinition();
            // The code comes from gnType, so each object type registers its own separate mapping
            // operation instead of sharing one.
            definition.OperationCode = GetConfigureExternalDataMappingOperationCode(gnType);
            definition.DisplayName = "Настроить соответствие с внешними данными для "
                + gnTypeNameInGenitiveCase;
            definition.Description =
                "Настраивает соответствие с внешними данными для объекта типа '"
                + gnTypeName + "'.";
            // The six strings are passed in the same order in every builder here: purpose, UI
            // location, expected input, runtime effect, undo behaviour, and constraints. For types
            // that are not TableData imports, string.Empty is appended, so the constraints text
            // ends with its trailing space.
            definition.AiDescription = BuildAiOperationDescription(
                "Настраивает области/показатели, внешние поля, справочники, сокращающие отборы и Python-специфичные параметры объекта типа '"
                + gnTypeName + "'.",
                "Специализированная настройка соответствия внешним данным. AI-запуск не открывает FieldsMapping.",
                "Выбранный объект типа '" + gnTypeName
                + "'; ИИ передает нормализованный semantic patch mapping.",
                "Runtime преобразует mapping во внутренние AreaMeasDataMapping, DimsMapping, ReplSels, SvdSelForPy и IsAxisFltrForPy, не требуя от ИИ сериализации ValueTuple/Dictionary.",
                "Операция разработчика: применяется сразу, попадает в несохраненные изменения и может быть отменена.",
                "Непереданные разделы mapping сохраняются; переданный массив полностью заменяет соответствующий внутренний список. isMeasMapping=true означает отдельное внешнее поле для каждого показателя и требует measureMappings с уникальным measureCode; isMeasMapping=false означает список areas и одно общее dataField. measureMappings и areas взаимоисключаются. В dimensions каждый dictionaryCode должен встречаться не более одного раза. При смене isMeasMapping необходимо передать новый measureMappings либо areas. "
                + (IsTableDataImportType(gnType)
                    ? "Если источник является непосредственным дочерним объектом TableData, используй только этот родительский TableData, его переменные и справочники; не адресуй другие Area/TableData."
                    : string.Empty));
            // UseUiInput is set to false in every builder in this file.
            definition.UseUiInput = false;
            definition.RelatedObjectType = GetObjectTypeKey(gnType);
            definition.RelatedObjectTypeName = gnTypeName;
            // RelatedGnType keeps the enum's integer value, whereas RelatedObjectType keeps the
            // key from GetObjectTypeKey.
            definition.RelatedGnType = Convert.ToInt32(gnType);
            // The anonymous delegate captures the gnType argument. At execution the handler
            // therefore knows which object type it serves without reading it from the context.
            definition.Handler = new MShDelegateOperationHandler(delegate(
                MShOperationExecutionContext context)
            {
                return ExecuteConfigureExternalDataMappingOperation(context, gnType);
            });
            // mapping is flagged both IsRequired and IsRequiredForAiOnly. Its schema is built per
            // gnType, so the two variants of the definition can advertise different shapes.
            definition.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "mapping",
                ParameterType = MShOperationParameterType.Object,
                IsRequired = true,
                IsRequiredForAiOnly = true,
                Description =
                    "Нормализованный semantic patch настройки соответствия с внешними данными.",
                ExtendedDescription =
                    "Не передавать MshTaskAction, ValueTuple или словари с tuple-ключами. Runtime сам преобразует semantic mapping во внутреннюю структуру.",
                JsonSchema = BuildExternalDataMappingAiJsonSchema(gnType)
            });

            // A new definition is returned on each call, so callers may change it without
            // affecting other registrations.
            return definition;
        }

        /// <summary>
        /// Unlike the mapping builder, this one takes no gnType because it always targets
        /// MSHGnTypes.Copy, and its handler captures nothing.
        /// </summary>
        private static MShOperationDefinition BuildConfigureCopyProfileOperationDefinition()
        {
            MShOperationDefinition definition = new MShOperationDefinition();
            definition.OperationCode = GetConfigureCopyProfileOperationCode();
            definition.DisplayName = "Настроить профиль копирования";
            definition.Description =
                "Настраивает профиль копирования для объекта типа '"
                + GetGnTypeName(MSHGnTypes.Copy) + "'.";
            // The constraints text tells the AI that omitted fields are kept, but an explicitly
            // passed measureMappings or dimensionMappings list replaces the stored one wholesale.
            definition.AiDescription = BuildAiOperationDescription(
                "Настраивает область-источник, область-приемник, соответствия показателей/справочников, отборы и режимы копирования.",
                "Специализированная настройка Copy. AI-запуск не открывает редактор Copy.",
                "Выбранный объект Copy; ИИ передает нормализованный semantic patch copyProfile.",
                "Runtime преобразует copyProfile во внутренний MshMeasCopy и нормализует соответствия справочников при изменении областей так же, как штатная логика Copy.",
                "Операция разработчика: выполняется сразу, записывается в несохраненные изменения и может быть отменена.",
                "Непереданные поля сохраняются; measureMappings и dimensionMappings при явной передаче полностью заменяются. transformationArgumentIndex является целым индексом атрибута/иерархии.");
            definition.UseUiInput = false;
            definition.RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Copy);
            definition.RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Copy);
            // The related type is fixed to Copy, so all three related-type fields point at the
            // same enum value.
            definition.RelatedGnType = Convert.ToInt32(MSHGnTypes.Copy);
            definition.Handler = new MShDelegateOperationHandler(delegate(
                MShOperationExecutionContext context)
            {
                return ExecuteConfigureCopyProfileOperation(context);
            });
            // copyProfile mirrors the mapping parameter: it is required, flagged AI-only, and
            // carries a schema describing named fields instead of the internal MshMeasCopy.
            definition.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "copyProfile",
                ParameterType = MShOperationParameterType.Object,
                IsRequired = true,
                IsRequiredForAiOnly = true,
                Description = "Нормализованный semantic patch профиля копирования.",
                ExtendedDescription =
                    "Не передавать MshMeasCopy и внутренние ValueTuple. Runtime сам преобразует именованные поля в MshMeasCopy.",
                JsonSchema = BuildCopyProfileAiJsonSchema()
            });

            return definition;
        }

        /// <summary>
        /// This is the only builder in the file with two parameters, an optional gnCode and a
        /// required report, and the only one that enables SupportsDirectAiExecution.
        /// </summary>
        private static MShOperationDefinition BuildConfigureReportOperationDefinition()
        {
            MShOperationDefinition definition = new MShOperationDefinition();
            definition.OperationCode = GetConfigureReportOperationCode();
            definition.DisplayName = "Настройка отчета";
            definition.Description =
                "Настраивает шаблон отчета. UI передает снимок MSHReport из конструктора, ИИ — структурированный report patch без открытия формы.";
            // The AI text separates two input shapes: a patch from the AI that keeps omitted
            // sections, and a full UI snapshot that replaces the whole configuration.
            definition.AiDescription = BuildAiOperationDescription(
                "Настраивает объект типа 'Отчет' по структурированному patch: версии/сценарии, показатели, отображаемые поля справочников, отборы, SQL и режим вывода.",
                "При ручном запуске MSHRepConstructor используется только как сборщик входных данных до запуска операции; сам обработчик формы не открывает.",
                "Выбранный Report из gnCode либо target.objectId и обязательный объект report. Для ИИ report имеет нормализованный patch-формат из живой JSON Schema.",
                "Настройки сохраняются в MShDicValue.Report (AttrVals[10]); непереданные AI-поля сохраняются, UI-снимок заменяет конфигурацию целиком.",
                "Операция разработчика: выполняется сразу, попадает в несохраненные изменения и полностью отменяется стандартным Undo-снимком MShDicValue.",
                "При частичном изменении существующего отчета одним model_get_object запросить sections=[report.configuration]. Operation schema уже передается отдельно как исчерпывающий AI-facing contract и через model_get_object не запрашивается. Не передавать FormulaIdent в report: идентификатор является стандартным реквизитом Gn-объекта и настраивается через GnEditDescription_27.");
            definition.UseUiInput = false;
            // None of the other builders in this file set this flag.
            definition.SupportsDirectAiExecution = true;
            definition.RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Report);
            definition.RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Report);
            definition.RelatedGnType = Convert.ToInt32(MSHGnTypes.Report);
            definition.Handler = new MShDelegateOperationHandler(delegate(
                MShOperationExecutionContext context)
            {
                return ExecuteConfigureReportOperation(context);
            });
            // gnCode is optional. Its description sends the operation to target.objectId when
            // gnCode is absent, so the AI can omit it when a target is already selected.
            definition.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "gnCode",
                ParameterType = MShOperationParameterType.String,
                IsRequired = false,
                Description =
                    "Код объекта Report. Если не задан, используется target.objectId."
            });
            // report is IsRequired but, unlike mapping and copyProfile, has no IsRequiredForAiOnly
            // flag. One parameter carries both the AI patch and the serialized MSHReport snapshot
            // from the UI.
            definition.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "report",
                ParameterType = MShOperationParameterType.Object,
                IsRequired = true,
                Description =
                    "Настройки отчета. Для ИИ — semantic patch; при ручном запуске UI передает полный сериализованный MSHReport.",
                ExtendedDescription =
                    "AI patch сохраняет все отсутствующие разделы. Поддерживаются scenarioVersion, measures, mainMeasureCode, dictionaryFields, selections, sqlManual и output. FormulaIdent/ObjCode/ObjName сюда не входят: это стандартное описание Gn-объекта.",
                JsonSchema = BuildReportConfigurationAiJsonSchema()
            });

            return definition;
        }

        /// <summary>
        /// Builds the report patch schema from inner pieces outward. fieldSchema is made first
        /// because it becomes the items schema of every dictionaryFields entry. selectionSchema is
        /// made next because each selections entry embeds it. The top-level properties are then
        /// added section by section and attached at the end.
        /// </summary>
        private static JObject BuildReportConfigurationAiJsonSchema()
        {
            JObject fieldSchema = new JObject();
            fieldSchema["type"] = "object";
            // additionalProperties false makes validators reject any key not listed under
            // properties, so a misspelled field name fails instead of being silently ignored.
            fieldSchema["additionalProperties"] = false;
            JObject fieldProperties = new JObject();
            JObject fieldType = new JObject();
            fieldType["type"] = "string";
            // There are nine allowed field types, and any other string fails validation.
            fieldType["enum"] = new JArray(
                "CODE", "CODE_DATE", "ATTRIBUTE", "ATTRIBUTE_G",
                "CODE_ATTRIBUTE", "DIC_ATTRIBUTE",
                "DATE_ATTRIBUTE_D", "DATE_ATTRIBUTE_M", "EXPRESSION");
            fieldProperties["fieldType"] = fieldType;
            JObject attributeCode = new JObject();
            // Listing both "string" and "null" as types lets a patch send an explicit null as well
            // as a string value.
            attributeCode["type"] = new JArray("string", "null");
            attributeCode["description"] =
                "FormulaIdent/ObjCode/ObjName/ObjFullName атрибута. Для CODE/CODE_DATE/EXPRESSION не задается.";
            fieldProperties["attributeCode"] = attributeCode;
            JObject attributeIndex = new JObject();
            attributeIndex["type"] = new JArray("integer", "null");
            // attributeIndex is marked readOnly, a JSON Schema annotation that describes the value
            // as reported rather than something the AI is expected to set.
            attributeIndex["readOnly"] = true;
            fieldProperties["attributeIndex"] = attributeIndex;
            JObject replacementStr = new JObject();
            replacementStr["type"] = new JArray("string", "null");
            fieldProperties["replacementStr"] = replacementStr;
            JObject replacementHeader = new JObject();
            replacementHeader["type"] = new JArray("string", "null");
            fieldProperties["replacementHeader"] = replacementHeader;
            fieldSchema["properties"] = fieldProperties;
            // Only fieldType is required, so {"fieldType":"CODE"} is a complete, valid field
            // entry.
            fieldSchema["required"] = new JArray("fieldType");

            // The shared selection schema is passed through BuildNullableObjectSchema and then
            // given its own description, which says that null removes the selection for that
            // dictionary.
            JObject selectionSchema = BuildNullableObjectSchema(
                BuildSelectionAiJsonSchema());
            selectionSchema["description"] =
                "MShSelection в каноническом AI-контракте DicCode/Rules/HierCode/FinSort. null удаляет отбор данного справочника.";

            // The top level has no required list, so any subset of sections validates, including
            // an empty object.
            JObject schema = new JObject();
            schema["type"] = "object";
            schema["additionalProperties"] = false;
            schema["description"] =
                "Patch текущей конфигурации MSHReport. Отсутствующие свойства не изменяются. Формат совместим с relatedData.reportConfiguration.";
            JObject properties = new JObject();
            // configured is a read-only boolean, present so the schema matches the shape of the
            // reported configuration.
            properties["configured"] = new JObject
            {
                ["type"] = "boolean",
                ["readOnly"] = true
            };
            // scenarioVersion allows four modes and a list of integer codes. Neither property is
            // required, and the schema does not tie the codes to any particular mode.
            JObject scenarioVersion = new JObject();
            scenarioVersion["type"] = "object";
            scenarioVersion["additionalProperties"] = false;
            JObject versionProperties = new JObject();
            JObject versionMode = new JObject();
            versionMode["type"] = "string";
            versionMode["enum"] = new JArray(
                "scenarios", "versions", "current_version", "all");
            versionProperties["mode"] = versionMode;
            versionProperties["codes"] = new JObject
            {
                ["type"] = "array",
                ["items"] = new JObject { ["type"] = "integer" }
            };
            scenarioVersion["properties"] = versionProperties;
            properties["scenarioVersion"] = scenarioVersion;

            // Each measure item needs a non-empty measureCode. formulaIdent and name are read-only
            // and may be null, so the AI identifies a measure only by its code.
            JObject measures = new JObject();
            measures["type"] = "array";
            measures["description"] =
                "Если раздел передан, он полностью заменяет список показателей отчета.";
            JObject measureItems = new JObject();
            measureItems["type"] = "object";
            measureItems["additionalProperties"] = false;
            JObject measureProperties = new JObject();
            measureProperties["measureCode"] = new JObject
            {
                ["type"] = "string",
                ["minLength"] = 1
            };
            measureProperties["formulaIdent"] = new JObject
            {
                ["type"] = new JArray("string", "null"),
                ["readOnly"] = true
            };
            measureProperties["name"] = new JObject
            {
                ["type"] = new JArray("string", "null"),
                ["readOnly"] = true
            };
            measureItems["properties"] = measureProperties;
            measureItems["required"] = new JArray("measureCode");
            measures["items"] = measureItems;
            properties["measures"] = measures;

            // mainMeasureCode accepts a string or null, and its description gives null the meaning
            // of clearing the choice.
            properties["mainMeasureCode"] = new JObject
            {
                ["type"] = new JArray("string", "null"),
                ["description"] =
                    "Код основного показателя/среза; null очищает выбор."
            };

            // Each entry replaces the fields of one dictionary only. For example,
            // [{"dictionaryCode":"D1","fields":[{"fieldType":"CODE"}]}] touches D1 and leaves all
            // other dictionaries as they are.
            JObject dictionaryFields = new JObject();
            dictionaryFields["type"] = "array";
            dictionaryFields["description"] =
                "Patch по справочникам: каждая запись заменяет упорядоченный список полей только указанного dictionaryCode.";
            JObject dictionaryEntry = new JObject();
            dictionaryEntry["type"] = "object";
            dictionaryEntry["additionalProperties"] = false;
            dictionaryEntry["properties"] = new JObject
            {
                ["dictionaryCode"] = new JObject
                {
                    ["type"] = "string",
                    ["minLength"] = 1
                },
                ["fields"] = new JObject
                {
                    ["type"] = "array",
                    ["items"] = fieldSchema
                }
            };
            // Both keys are required, and fields has no minItems, so an empty array is a valid
            // entry.
            dictionaryEntry["required"] = new JArray(
                "dictionaryCode", "fields");
            dictionaryFields["items"] = dictionaryEntry;
            properties["dictionaryFields"] = dictionaryFields;

            // selections works per dictionary in the same way, and each entry pairs a dictionary
            // code with its new selection.
            JObject selections = new JObject();
            selections["type"] = "array";
            selections["description"] =
                "Patch отборов по справочникам; отсутствующие справочники сохраняются.";
            JObject selectionEntry = new JObject();
            selectionEntry["type"] = "object";
            selectionEntry["additionalProperties"] = false;
            selectionEntry["properties"] = new JObject
            {
                ["dictionaryCode"] = new JObject
                {
                    ["type"] = "string",
                    ["minLength"] = 1
                },
                ["selection"] = selectionSchema
            };
            // The selection key must be present in each entry. Its value follows selectionSchema,
            // which allows null to mean removal.
            selectionEntry["required"] = new JArray(
                "dictionaryCode", "selection");
            selections["items"] = selectionEntry;
            properties["selections"] = selections;

            // sqlManual is nullable, and null is documented as switching back to automatic SQL.
            JObject sqlManual = new JObject();
            sqlManual["type"] = new JArray("string", "null");
            sqlManual["description"] =
                "Ручной SQL; null возвращает автоматическое построение SQL.";
            properties["sqlManual"] = sqlManual;

            // output is closed to unknown keys like the other objects, and none of its properties
            // are required.
            JObject output = new JObject();
            output["type"] = "object";
            output["additionalProperties"] = false;
            JObject outputProperties = new JObject();
            JObject outputMode = new JObject();
            outputMode["type"] = "string";
            // There are three output modes. pivotSheetName is described as an alias of sheetName
            // for the pivot modes.
            outputMode["enum"] = new JArray("table", "pivot", "pivot_chart");
            outputProperties["mode"] = outputMode;
            JObject sheetName = new JObject();
            sheetName["type"] = new JArray("string", "null");
            sheetName["description"] =
                "Имя основного выходного листа: таблицы либо сводной.";
            outputProperties["sheetName"] = sheetName;
            JObject pivotSheetName = new JObject();
            pivotSheetName["type"] = new JArray("string", "null");
            pivotSheetName["description"] =
                "Совместимый явный псевдоним sheetName для Pivot-режимов.";
            outputProperties["pivotSheetName"] = pivotSheetName;
            JObject chartSheetName = new JObject();
            chartSheetName["type"] = new JArray("string", "null");
            outputProperties["chartSheetName"] = chartSheetName;
            // row and column use an inclusive minimum of 1, so 0 is rejected and 1 is the first
            // cell position.
            outputProperties["row"] = new JObject
            {
                ["type"] = "integer",
                ["minimum"] = 1
            };
            outputProperties["column"] = new JObject
            {
                ["type"] = "integer",
                ["minimum"] = 1
            };
            // chartX and chartY have no bounds, so negative or fractional numbers validate.
            outputProperties["chartX"] = new JObject
            {
                ["type"] = "number"
            };
            outputProperties["chartY"] = new JObject
            {
                ["type"] = "number"
            };
            // exclusiveMinimum 0 rejects 0 itself but accepts any positive value, for example 0.5.
            outputProperties["chartWidth"] = new JObject
            {
                ["type"] = "number",
                ["exclusiveMinimum"] = 0
            };
            outputProperties["chartHeight"] = new JObject
            {
                ["type"] = "number",
                ["exclusiveMinimum"] = 0
            };
            output["properties"] = outputProperties;
            properties["output"] = output;

            // The properties object is attached last, after every section has been added to it.
            schema["properties"] = properties;
            return schema;
        }

        /// <summary>
        /// Like the mapping builder, this is parameterised by gnType, and its handler captures that
        /// value for ExecuteDefineSelectionOperation.
        /// </summary>
        private static MShOperationDefinition BuildDefineSelectionOperationDefinition(
            MSHGnTypes gnType)
        {
            string gnTypeName = GetGnTypeName(gnType);

            MShOperationDefinition definition = new MShOperationDefinition();
            definition.OperationCode = GetDefineSelectionOperationCode(gnType);
            definition.DisplayName = "Определение отбора";
            definition.Description =
                "Открывает Selector2 и записывает выбранный MShSelection в MShDicValue.GnSelection объекта типа '"
                + gnTypeName + "'.";
            // The input text names both selection and gnSelection as carriers of the new
            // MShSelection. The rules text warns against passing conflicting representations at
            // once.
            definition.AiDescription = BuildAiOperationDescription(
                "Задает отбор, ограничивающий данные, с которыми работает объект типа '" + gnTypeName + "'.",
                "Selector2 на карточке объекта; пользователь выбирает список элементов либо формирует правила.",
                "Выбранный объект и новый MShSelection в selection или gnSelection.",
                "В MShDicValue.GnSelection сохраняется отбор, который будет использоваться объектом при выполнении.",
                "Операция разработчика: выполняется сразу, остается в несохраненных изменениях и может быть отменена.",
                "Отбор должен ссылаться на допустимый справочник и содержать либо список значений, либо корректные правила. Не передавать одновременно противоречивые представления отбора.");
            definition.UseUiInput = false;
            definition.RelatedObjectType = GetObjectTypeKey(gnType);
            definition.RelatedObjectTypeName = gnTypeName;
            definition.RelatedGnType = Convert.ToInt32(gnType);
            definition.Handler = new MShDelegateOperationHandler(delegate(
                MShOperationExecutionContext context)
            {
                return ExecuteDefineSelectionOperation(context, gnType);
            });
            // gnCode is optional here as well, and its description sends the operation to
            // target.objectId when it is not given.
            definition.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "gnCode",
                ParameterType = MShOperationParameterType.String,
                IsRequired = false,
                Description =
                    "Код объекта WorkbookWithDic, WorksheetWithDic или ActionGroup. Если не задан, используется target.objectId."
            });
            // selection is required only for AI runs. It uses the same BuildSelectionAiJsonSchema
            // contract as the report selections and the area selection edit.
            definition.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "selection",
                ParameterType = MShOperationParameterType.Object,
                IsRequired = true,
                IsRequiredForAiOnly = true,
                Description = "MShSelection для записи в MShDicValue.GnSelection при запуске без UI. Используется канонический AI-контракт DicCode/Rules/HierCode/FinSort.",
                JsonSchema = BuildSelectionAiJsonSchema()
            });

            return definition;
        }

        /// <summary>
        /// The target type is fixed to Area. The definition has one required dicSelection
        /// parameter, and which dictionary it changes is decided by the selection itself.
        /// </summary>
        private static MShOperationDefinition BuildEditAreaSelectionOperationDefinition()
        {
            MShOperationDefinition definition = new MShOperationDefinition();
            definition.OperationCode = GetEditAreaSelectionOperationCode();
            definition.DisplayName = "Редактирование отбора";
            definition.Description =
                "Изменяет MShArea.DicSelection для выбранного справочника области данных.";
            // The constraints text asks the AI to read the area's current dictionaries first, so
            // that it replaces only the selection for the dictionary it names.
            definition.AiDescription = BuildAiOperationDescription(
                "Заменяет отбор одного справочника внутри области данных, определяя, какие элементы участвуют в отображении и расчетах области.",
                "Вкладка области данных, редактор отбора выбранного справочника (Selector2).",
                "Область данных или табличные данные из target.objectId; конкретный справочник определен в dicSelection.",
                "В MShArea.DicSelection сохраняются новые правила или список выбранных элементов; область отображается с новым отбором.",
                "Операция разработчика: выполняется сразу, попадает в несохраненные изменения и может быть отменена.",
                "Передать dicSelection типа MShSelection с кодом справочника, подключенного к области. Сначала запросить текущий состав справочников области и не заменять отбор другого справочника.");
            definition.UseUiInput = false;
            definition.RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area);
            definition.RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area);
            definition.RelatedGnType = Convert.ToInt32(MSHGnTypes.Area);
            definition.Handler = new MShDelegateOperationHandler(delegate(
                MShOperationExecutionContext context)
            {
                return ExecuteEditAreaSelectionOperation(context);
            });
            // dicSelection is IsRequired without the AI-only flag, unlike the selection parameter
            // of the selection definition operation.
            definition.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "dicSelection",
                ParameterType = MShOperationParameterType.Object,
                IsRequired = true,
                Description =
                    "Объект MShSelection в каноническом AI-контракте DicCode/Rules/HierCode/FinSort, который должен быть записан в MShArea.DicSelection.",
                JsonSchema = BuildSelectionAiJsonSchema()
            });

            return definition;
        }

        /// <summary>
        /// The target type is fixed to Area. Displayed fields are replaced in full for one
        /// dictionary, and its texts state that the runtime does not merge the new list with the
        /// existing fields.
        /// </summary>
        private static MShOperationDefinition BuildEditAreaDisplayedFieldsOperationDefinition()
        {
            MShOperationDefinition definition = new MShOperationDefinition();
            definition.OperationCode = GetEditAreaDisplayedFieldsOperationCode();
            definition.DisplayName = "Редактирование отображаемых полей";
            definition.Description =
                "FULL-STATE REPLACE отображаемых полей выбранного справочника Area (включая service measures): MShArea.DicFields для этого dicCode заменяется переданным полным списком.";
            // The rules text sets AttrInd to -1 for CODE and CODE_DATE and has list order decide
            // display order. An empty list clears all fields for that dictionary.
            definition.AiDescription = BuildAiOperationDescription(
                "Настраивает отображаемые поля конкретного справочника области данных.",
                "Вкладка области данных, таблица DimFieldsDataGridView для выбранного справочника.",
                "Область данных или табличные данные из target.objectId и подключенный справочник из dicFields.Item1.",
                "FULL-STATE REPLACE: для указанного dicCode текущий список MShArea.DicFields полностью заменяется Item2; runtime не объединяет existing + requested и не восстанавливает пропущенные поля.",
                "Операция разработчика: выполняется сразу, включается в несохраненные изменения и поддерживает откат.",
                "Передать dicFields: Item1=dicCode, Item2=ПОЛНЫЙ конечный List<MShDicField> этого справочника. Каждый элемент содержит только AttrInd, FieldType, ReplacementStr и ReplacementHdFieldName. Для CODE/CODE_DATE AttrInd=-1; для атрибутных типов ИИ выбирает фактический index из live model_get_object. Runtime проверяет только техническую допустимость индекса/типа и НЕ сопоставляет выбранный AttrInd с пользовательским названием атрибута. Порядок Item2 определяет порядок отображения; пустой список означает явный полный replace на отсутствие полей.");
            definition.UseUiInput = false;
            definition.RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area);
            definition.RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area);
            definition.RelatedGnType = Convert.ToInt32(MSHGnTypes.Area);
            definition.Handler = new MShDelegateOperationHandler(delegate(
                MShOperationExecutionContext context)
            {
                return ExecuteEditAreaDisplayedFieldsOperation(context);
            });
            // dicFields pairs a dictionary code in Item1 with the final field list in Item2. Its
            // schema comes from BuildAreaDisplayedFieldsAiJsonSchema rather than the report field
            // schema built above.
            definition.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "dicFields",
                ParameterType = MShOperationParameterType.Object,
                IsRequired = true,
                Description =
                    "FULL-STATE REPLACE: Item1 = точный DicCode справочника, присутствующего на оси Area (включая service measures), Item2 = полный конечный упорядоченный список отображаемых полей; runtime не дополняет его существующими полями.",
                JsonSchema = BuildAreaDisplayedFieldsAiJsonSchema()
            });

            return definition;
        }
    }
}
