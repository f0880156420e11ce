/*
 * Applies edits to general objects: generic property sets, external-data mappings for task
 * actions, copy profiles and report configurations. Each operation resolves the target code from
 * the execution context or its JSON input. When the request comes from the UI it gets its argument
 * from a dialog; otherwise it builds the argument from JSON. It then hands the argument to the
 * General model of the repository and returns an MShOperationResult whose JSON echoes the edited
 * code, numeric type and type name. Report configuration works differently: it copies the current
 * report, applies a JSON patch or a UI snapshot, rebuilds query blocks, validates, and stores the
 * report only if its serialized form changed. Bad input produces a Fail result with a message and
 * a short category instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using ElveBex;
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Edits the properties of an object of type gnType from the "objectProperties" JSON
        /// object. It picks one of three builder/repository pairs by type: task actions, sheets, or
        /// the generic attribute hierarchy. A missing input and a missing key both end in the same
        /// failure.
        /// </summary>
        private static MShOperationResult ExecuteEditPropertiesOperation(
            MShOperationExecutionContext context,
            DraroTro.MSHGnTypes gnType)
        {
            var objectProperties = context.InputData == null
                ? null
                : context.InputData.Value<JObject>("objectProperties");

            if (objectProperties == null)
                return MShOperationResult.Fail("Не передан объект objectProperties.", "Некорректные аргументы операции.");

            // Stays null when the chosen builder returns null, and is still written to the result
            // as a JSON null.
            string editedGnCode = null;
            MShError error;
            if (IsTaskActionEditPropertiesType(gnType))
            {
                // Only requests that do not come from the UI are checked by
                // ValidateTaskActionAiPropertyPatch; UI-launched edits go straight to the builder.
                if (!(context != null && context.Request != null && context.Request.Source == MShOperationLaunchSource.UI))
                {
                    string validationMessage;
                    if (!ValidateTaskActionAiPropertyPatch(objectProperties, gnType, out validationMessage))
                        return MShOperationResult.Fail(validationMessage, "Некорректные аргументы операции.");
                }

                MshTaskAction taskAction = BuildEditTaskActionPropertiesArgument(objectProperties, context, gnType);
                editedGnCode = taskAction == null ? null : taskAction.ObjCode;
                // Each branch assigns error. The check after the branches treats a null error and
                // an error with ErrCode 0 alike as success.
                error = Globals.ThisAddIn.RepositoryDev.Model.General.GnValueEditTaskActionProperties(taskAction);
            }
            else if (IsSheetEditPropertiesType(gnType))
            {
                MShSheet sheet = BuildEditSheetPropertiesArgument(objectProperties, context, gnType);
                editedGnCode = sheet == null ? null : sheet.ObjCode;
                error = Globals.ThisAddIn.RepositoryDev.Model.General.GnValueEditSheetProperties(sheet);
            }
            else
            {
                MShObjectAttributeHierarchy argument = BuildEditPropertiesArgument(objectProperties, context, gnType);
                editedGnCode = argument == null ? null : argument.ObjCode;
                error = Globals.ThisAddIn.RepositoryDev.Model.General.GnValueEditProperties(argument);
            }

            // Only a non-zero ErrCode counts as failure. BuildErrorResult receives the context so
            // it can shape the error for the caller, and the message names the type through
            // GetGnTypeName.
            if (error != null && error.ErrCode != 0)
                return BuildErrorResult(context, error, "Ошибка редактирования свойств объекта типа '" + GetGnTypeName(gnType) + "'.");

            // The same three keys (editedGnCode, editedGnType, editedGnTypeName) open the result
            // of every operation here, so callers can read the edited object uniformly.
            var result = new JObject();
            result["editedGnCode"] = editedGnCode;
            // editedGnType is the integer value of the enum member, not its name; the readable
            // name goes in editedGnTypeName.
            result["editedGnType"] = Convert.ToInt32(gnType);
            result["editedGnTypeName"] = GetGnTypeName(gnType);

            return MShOperationResult.Ok(string.Empty, result);
        }

        /// <summary>
        /// Configures how a task action of type gnType maps to external data. The UI path gets the
        /// task action from the fields-mapping dialog, and the other path builds it from the
        /// "mapping" JSON object. Either way the action is saved with
        /// GnValueEditTaskActionProperties and the stored mapping is returned as an AI view.
        /// </summary>
        private static MShOperationResult ExecuteConfigureExternalDataMappingOperation(
            MShOperationExecutionContext context,
            DraroTro.MSHGnTypes gnType)
        {
            // The target's ObjectId takes precedence, and input "gnCode" is only a fallback. The
            // report operation below uses the reverse order.
            var gnCode = context != null && context.Target != null
                ? context.Target.ObjectId
                : null;

            if (string.IsNullOrWhiteSpace(gnCode))
                gnCode = GetOptionalString(context != null ? context.InputData : null, "gnCode");

            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код объекта для настройки соответствия с внешними данными.", "Некорректные аргументы операции.");

            MshTaskAction taskAction;
            if (context != null
                && context.Request != null
                && context.Request.Source == MShOperationLaunchSource.UI)
            {
                // The dialog fills taskAction through the out parameter. A non-null showResult
                // ends the operation and is returned unchanged. A null showResult with a null
                // taskAction falls through to the cancellation branch.
                MShOperationResult showResult = RequestTaskActionFromFieldsMappingDialog(
                    gnCode,
                    gnType,
                    out taskAction);

                if (showResult != null)
                    return showResult;
            }
            else
            {
                JObject mapping = context != null && context.InputData != null
                    ? context.InputData.Value<JObject>("mapping")
                    : null;

                string validationMessage;
                // Outside the UI, a null taskAction means the mapping could not be built. The
                // builder's validation message is used when it gives one, and a generic message
                // otherwise.
                taskAction = BuildExternalDataMappingArgument(gnCode, mapping, context, gnType, out validationMessage);
                if (taskAction == null)
                    return MShOperationResult.Fail(
                        validationMessage ?? "Не удалось подготовить mapping.",
                        "Некорректные аргументы операции.");
            }

            // Only the UI path can reach this with a null taskAction, because the JSON path has
            // already returned on null. A dialog the user closed is therefore reported as
            // Cancelled, not as Fail.
            if (taskAction == null)
                return MShOperationResult.Cancelled("Настройка соответствия с внешними данными отменена пользователем.");

            // Code and type overwrite whatever the dialog or builder put there, so the saved
            // action is always bound to the resolved target and the requested type.
            taskAction.ObjCode = gnCode;
            taskAction.GnType = Convert.ToInt16(gnType);

            MShError error = Globals.ThisAddIn.RepositoryDev.Model.General.GnValueEditTaskActionProperties(taskAction);
            if (error != null && error.ErrCode != 0)
                return BuildErrorResult(
                    context,
                    error,
                    "Ошибка настройки соответствия с внешними данными для объекта типа '" + GetGnTypeName(gnType) + "'.");

            var result = new JObject();
            result["editedGnCode"] = gnCode;
            result["editedGnType"] = Convert.ToInt32(gnType);
            result["editedGnTypeName"] = GetGnTypeName(gnType);
            // The mapping view is built from the task action that was just saved, so the caller
            // sees what was stored, not the raw input.
            result["mapping"] = BuildExternalDataMappingAiView(taskAction, gnType);

            return MShOperationResult.Ok(string.Empty, result);
        }

        /// <summary>
        /// Configures the copy profile of a general object. It follows the same target resolution,
        /// UI-or-JSON branching and cancellation rules as the mapping operation, but uses the copy
        /// dialog or the "copyProfile" JSON object. The result always reports the Copy type,
        /// whatever the type of the object named by gnCode.
        /// </summary>
        private static MShOperationResult ExecuteConfigureCopyProfileOperation(MShOperationExecutionContext context)
        {
            var gnCode = context != null && context.Target != null
                ? context.Target.ObjectId
                : null;

            if (string.IsNullOrWhiteSpace(gnCode))
                gnCode = GetOptionalString(context != null ? context.InputData : null, "gnCode");

            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail(
                    "Не задан код объекта для настройки профиля копирования.",
                    "Некорректные аргументы операции.");

            MshMeasCopy copyProfile;
            if (context != null
                && context.Request != null
                && context.Request.Source == MShOperationLaunchSource.UI)
            {
                // A non-null showResult is returned as is. A null showResult with a null
                // copyProfile means the dialog produced nothing and leads to the Cancelled result
                // below.
                MShOperationResult showResult = RequestMeasCopyFromCopyDialog(
                    gnCode,
                    out copyProfile);

                if (showResult != null)
                    return showResult;
            }
            else
            {
                JObject copyProfileObject = context != null && context.InputData != null
                    ? context.InputData.Value<JObject>("copyProfile")
                    : null;

                string validationMessage;
                // A null profile from the builder is a validation failure. The builder's message
                // is used, or a default one when it gives none.
                copyProfile = BuildCopyProfileArgument(gnCode, copyProfileObject, context, out validationMessage);
                if (copyProfile == null)
                    return MShOperationResult.Fail(
                        validationMessage ?? "Не удалось подготовить copyProfile.",
                        "Некорректные аргументы операции.");
            }

            if (copyProfile == null)
                return MShOperationResult.Cancelled("Настройка профиля копирования отменена пользователем.");

            // Unlike the task-action calls, the code is passed separately from the profile object
            // instead of being set on it.
            MShError error = Globals.ThisAddIn.RepositoryDev.Model.General
                .GnValueEditMeasCopyProperties(gnCode, copyProfile);

            if (error != null && error.ErrCode != 0)
                return BuildErrorResult(context, error, "Ошибка настройки профиля копирования.");

            var result = new JObject();
            result["editedGnCode"] = gnCode;
            result["editedGnType"] = Convert.ToInt32(MSHGnTypes.Copy);
            result["editedGnTypeName"] = GetGnTypeName(MSHGnTypes.Copy);
            result["copyProfile"] = BuildCopyProfileAiView(copyProfile);

            return MShOperationResult.Ok(string.Empty, result);
        }

        /// <summary>
        /// Stamps a report with the identity of the general-object value it belongs to. It does
        /// nothing when either argument is null. Name comes from AttrVals[0] or falls back to
        /// ValName. Full name comes from AttrVals[1] or falls back to the name. FormulaIdent comes
        /// from AttrVals[3] or is null. For example, AttrVals of length 2 sets ObjName and
        /// ObjFullName from the array and leaves FormulaIdent null.
        /// </summary>
        private static void SetReportGeneralObjectIdentity(
            MSHReport report,
            DraroTro.MShDicValue gnValue)
        {
            if (report == null || gnValue == null)
                return;

            report.IsGn = true;
            report.ObjCode = gnValue.ValCode;
            report.ObjName = gnValue.AttrVals != null && gnValue.AttrVals.Length > 0
                ? Convert.ToString(gnValue.AttrVals[0])
                : gnValue.ValName;
            report.ObjFullName = gnValue.AttrVals != null && gnValue.AttrVals.Length > 1
                ? Convert.ToString(gnValue.AttrVals[1])
                : report.ObjName;
            report.GnType = Convert.ToInt32(MSHGnTypes.Report);
            report.FormulaIdent = gnValue.AttrVals != null && gnValue.AttrVals.Length > 3
                ? Convert.ToString(gnValue.AttrVals[3])
                : null;
        }

        /// <summary>
        /// Replaces the configuration of a Report object with input that is always required: a full
        /// snapshot from the UI, or a JSON patch from any source. The new report is stored on the
        /// dictionary value only if it differs from the current one.
        /// </summary>
        private static MShOperationResult ExecuteConfigureReportOperation(MShOperationExecutionContext context)
        {
            // A host that is an MShFullModel serves as the repository; any other host, or a null
            // context, falls back to the development repository of the add-in.
            DraroTro.MShFullModel repository = context != null
                && context.Host is DraroTro.MShFullModel
                    ? (DraroTro.MShFullModel)context.Host
                    : Globals.ThisAddIn.RepositoryDev;

            if (repository == null || repository.Model == null || repository.Model.General == null)
                return MShOperationResult.Fail("Не удалось определить репозиторий для настройки отчета.");

            // Here input "gnCode" wins and the target's ObjectId is only a fallback, the reverse
            // of the other operations in this file.
            string gnCode = GetOptionalString(
                context != null ? context.InputData : null,
                "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) && context != null && context.Target != null)
                gnCode = context.Target.ObjectId;

            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail(
                    "Не задан код отчета для настройки.",
                    "Некорректные аргументы операции.");

            DraroTro.MShDicValue gnValue = FindGeneralValueByCode(gnCode);
            if (gnValue == null)
                return MShOperationResult.Fail("Не найден отчет с кодом '" + gnCode + "'.");

            // The code must name a value whose type is Report; any other type is rejected before
            // the input is read.
            if (gnValue.GetGnType() != Convert.ToInt32(MSHGnTypes.Report))
                return MShOperationResult.Fail(
                    "Операция 'Настройка отчета' доступна только для объекта типа 'Отчет'.");

            // The "as JObject" cast means a "report" key holding an array, a string or a JSON null
            // is treated the same as a missing key.
            JObject reportInput = context != null && context.InputData != null
                ? context.InputData["report"] as JObject
                : null;

            if (reportInput == null)
                return MShOperationResult.Fail(
                    "Не передан обязательный объект report. Операция не открывает MSHRepConstructor и всегда получает настройки на вход.",
                    "Некорректные аргументы операции.");

            bool isUiSource = context != null
                && context.Request != null
                && context.Request.Source == MShOperationLaunchSource.UI;

            // The stored report is used only when AttrVals has a non-null entry at index 10.
            // Otherwise editing starts from a blank MSHReport, so the first configuration of a new
            // report still works.
            MSHReport currentReport = gnValue.AttrVals != null && gnValue.AttrVals.Length > 10
                && gnValue.AttrVals[10] != null
                    ? gnValue.Report
                    : new MSHReport();

            // Stamping the identity on the current report as well keeps the before/after
            // comparison below from seeing a difference that only comes from identity fields.
            SetReportGeneralObjectIdentity(currentReport, gnValue);

            MSHReport patchedReport;
            // A UI request that carries any internal MSHReport property replaces the report
            // wholesale. Every other input, including a plain patch sent from the UI, is applied
            // over a copy of the current report.
            if (isUiSource && IsInternalReportSnapshot(reportInput))
            {
                try
                {
                    patchedReport = reportInput.ToObject<MSHReport>();
                }
                catch (Exception ex)
                {
                    return MShOperationResult.Fail(
                        "Не удалось прочитать MSHReport, подготовленный интерфейсом: " + ex.Message,
                        "Некорректные настройки отчета.");
                }

                // ToObject can yield null for a token that does not describe a report; that case
                // is a failure rather than an empty report.
                if (patchedReport == null)
                    return MShOperationResult.Fail(
                        "Интерфейс передал пустую конфигурацию MSHReport.",
                        "Некорректные настройки отчета.");
            }
            else
            {
                try
                {
                    // The JSON round-trip gives a separate object, so patching cannot touch
                    // currentReport, which the change check below still needs. If serialization
                    // throws, the copy is made with MSHReport.Copy instead.
                    patchedReport = JsonConvert.DeserializeObject<MSHReport>(
                        JsonConvert.SerializeObject(currentReport))
                        ?? new MSHReport();
                }
                catch
                {
                    patchedReport = new MSHReport();
                    currentReport.Copy(null, patchedReport);
                }

                string patchMessage;
                // A failed patch may leave patchedReport half-changed. That copy is simply
                // discarded, and nothing is stored.
                if (!TryApplyReportConfigurationPatch(repository, patchedReport, reportInput, out patchMessage))
                    return MShOperationResult.Fail(patchMessage, "Некорректные настройки отчета.");
            }
            // Re-stamping after the patch or snapshot means input can never change the report's
            // code, names, type or formula identifier.
            SetReportGeneralObjectIdentity(patchedReport, gnValue);
            // Query blocks are rebuilt only when there is no manual SQL. An exception from
            // SetQueryBlocks becomes a failure with its message.
            if (patchedReport.SQL_manual == null)
            {
                try
                {
                    patchedReport.SetQueryBlocks(repository, false);
                }
                catch (Exception ex)
                {
                    return MShOperationResult.Fail(
                        "Не удалось подготовить блоки запроса отчета: " + ex.Message,
                        "Некорректные показатели отчета.");
                }
            }

            string validationMessage;
            if (!ValidateReportConfiguration(patchedReport, out validationMessage))
                return MShOperationResult.Fail(validationMessage, "Некорректные настройки отчета.");

            // The comparison is an ordinal match of the serialized forms. A patch that changes
            // nothing is reported as Cancelled, not as success, and nothing is assigned.
            string beforeJson = JsonConvert.SerializeObject(currentReport);
            string afterJson = JsonConvert.SerializeObject(patchedReport);
            if (string.Equals(beforeJson, afterJson, StringComparison.Ordinal))
                return MShOperationResult.Cancelled("Настройки отчета не изменились.");

            // The new report is assigned to gnValue in memory. The result then reads its
            // configuration back through GetAiReportConfiguration.
            gnValue.Report = patchedReport;

            JObject result = new JObject();
            result["editedGnCode"] = gnCode;
            result["editedGnType"] = Convert.ToInt32(MSHGnTypes.Report);
            result["editedGnTypeName"] = GetGnTypeName(MSHGnTypes.Report);
            // The mode depends only on the request source, so a UI request that sent a plain patch
            // is still reported as UI_EDITOR_REPORT_INPUT.
            result["operationMode"] = isUiSource ? "UI_EDITOR_REPORT_INPUT" : "AI_REPORT_PATCH";
            result["reportConfiguration"] = gnValue.GetAiReportConfiguration();

            return MShOperationResult.Ok(string.Empty, result);
        }

        /// <summary>
        /// Detects a full MSHReport snapshot by the presence of any of five internal property
        /// names. The match is case-sensitive, and a property that exists with a JSON null value
        /// still counts, because the indexer then returns a null-typed token rather than a C# null.
        /// </summary>
        private static bool IsInternalReportSnapshot(JObject reportInput)
        {
            return reportInput != null
                && (reportInput["ScenVerType"] != null
                    || reportInput["RepMeasures"] != null
                    || reportInput["MeasDicsFields"] != null
                    || reportInput["SheetTable"] != null
                    || reportInput["SheetPivot"] != null);
        }

        /// <summary>
        /// Applies optional patch sections in a fixed order: scenarioVersion, measures,
        /// mainMeasureCode, dictionaryFields, selections, sqlManual, output. An absent section
        /// leaves its part of the report unchanged. It stops at the first error and returns false
        /// with a message, and earlier sections stay applied to the report it was given.
        /// </summary>
        private static bool TryApplyReportConfigurationPatch(
            DraroTro.MShFullModel repository,
            MSHReport report,
            JObject patch,
            out string errorMessage)
        {
            errorMessage = null;

            if (repository == null || repository.Model == null || report == null || patch == null)
            {
                errorMessage = "Не задана модель или конфигурация отчета.";
                return false;
            }

            // Null collections are replaced with empty ones so the sections below can clear, index
            // and assign into them without null checks.
            if (report.VersScenarios == null)
                report.VersScenarios = new List<int>();
            if (report.RepMeasures == null)
                report.RepMeasures = new List<DraroTro.MShDicValue>();
            if (report.MeasDicsFields == null)
                report.MeasDicsFields = new Dictionary<string, List<MShDicField>>();
            if (report.ReplSelection == null)
                report.ReplSelection = new Dictionary<string, DraroTro.MShSelection>();

            JObject scenario = patch["scenarioVersion"] as JObject;
            if (scenario != null)
            {
                // When the mode changes and no codes are sent, the version list is cleared so
                // codes chosen under the old mode are dropped. For example, switching from mode 1
                // to mode 2 with no "codes" empties VersScenarios, while resending mode 1 keeps
                // it.
                int previousMode = report.ScenVerType;
                JToken modeToken = scenario["mode"];
                // A missing or JSON-null mode leaves ScenVerType unchanged, and "codes" is still
                // honoured.
                if (modeToken != null && modeToken.Type != JTokenType.Null)
                {
                    int parsedMode;
                    if (!TryParseReportScenarioMode(Convert.ToString(modeToken), out parsedMode))
                    {
                        errorMessage = "Неизвестный scenarioVersion.mode '" + Convert.ToString(modeToken) + "'.";
                        return false;
                    }

                    report.ScenVerType = parsedMode;
                    if (previousMode != parsedMode && scenario["codes"] == null)
                        report.VersScenarios.Clear();
                }

                // Sent codes replace the whole list. An explicit JSON null is not a C# null here,
                // so it fails the array check. Distinct keeps first occurrences in order, so [3,
                // 3, 5] becomes [3, 5]. ToList runs inside the try, so a non-integer element is
                // caught there.
                if (scenario["codes"] != null)
                {
                    JArray codes = scenario["codes"] as JArray;
                    if (codes == null)
                    {
                        errorMessage = "scenarioVersion.codes должен быть массивом целых кодов.";
                        return false;
                    }

                    try
                    {
                        report.VersScenarios = codes
                            .Select(token => token.Value<int>())
                            .Distinct()
                            .ToList();
                    }
                    catch
                    {
                        errorMessage = "scenarioVersion.codes содержит нецелое значение.";
                        return false;
                    }
                }
            }

            // Sent measures replace the whole list, in input order; an empty array clears it. Each
            // entry is resolved through FindReportMeasure, so an entry may name a measure by its
            // code or by AttrVals[6].
            if (patch["measures"] != null)
            {
                JArray measures = patch["measures"] as JArray;
                if (measures == null)
                {
                    errorMessage = "measures должен быть массивом.";
                    return false;
                }

                List<DraroTro.MShDicValue> nextMeasures = new List<DraroTro.MShDicValue>();
                var measureCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                for (int index = 0; index < measures.Count; index++)
                {
                    JObject measureObject = measures[index] as JObject;
                    string measureCode = measureObject == null
                        ? null
                        : Convert.ToString(measureObject["measureCode"]);

                    if (string.IsNullOrWhiteSpace(measureCode))
                    {
                        errorMessage = "measures[" + index.ToString() + "].measureCode обязателен.";
                        return false;
                    }

                    DraroTro.MShDicValue measure = FindReportMeasure(repository, report, measureCode);
                    if (measure == null)
                    {
                        errorMessage = "Не найден показатель отчета с кодом/идентификатором '" + measureCode + "'.";
                        return false;
                    }

                    // Duplicates are detected on the resolved ValCode, ignoring case. A code and a
                    // name that resolve to the same measure are therefore rejected, just like the
                    // same code given twice.
                    if (!measureCodes.Add(measure.ValCode))
                    {
                        errorMessage = "Показатель '" + measureCode + "' указан в measures повторно.";
                        return false;
                    }

                    nextMeasures.Add(measure.Clone());
                }

                report.RepMeasures = nextMeasures;
            }

            // Property is used instead of the indexer so that an explicit null, which clears the
            // main measure, can be told apart from an absent key, which leaves it unchanged.
            JProperty mainMeasureProperty = patch.Property("mainMeasureCode");
            if (mainMeasureProperty != null)
            {
                if (mainMeasureProperty.Value.Type == JTokenType.Null)
                {
                    report.MainMeasQDRCode = null;
                }
                else
                {
                    // The lookup runs against RepMeasures as already updated by the measures
                    // section. A name matching AttrVals[6] is stored as that measure's ValCode, so
                    // "Sales" on measure M7 becomes "M7". A value that matches nothing is stored
                    // as sent.
                    string requestedMainMeasure = Convert.ToString(mainMeasureProperty.Value);
                    DraroTro.MShDicValue mainMeasure = report.RepMeasures == null
                        ? null
                        : report.RepMeasures.FirstOrDefault(measure => measure != null && (
                            string.Equals(measure.ValCode, requestedMainMeasure, StringComparison.OrdinalIgnoreCase)
                            || (measure.AttrVals != null
                                && measure.AttrVals.Length > 6
                                && string.Equals(
                                    Convert.ToString(measure.AttrVals[6]),
                                    requestedMainMeasure,
                                    StringComparison.OrdinalIgnoreCase))));
                    report.MainMeasQDRCode = mainMeasure == null
                        ? requestedMainMeasure
                        : mainMeasure.ValCode;
                }
            }

            // Each group replaces the field list of only its own dictionary; other dictionaries
            // keep their entries. A group's fields are parsed all-or-nothing, and an empty fields
            // array sets an empty list.
            if (patch["dictionaryFields"] != null)
            {
                JArray dictionaryFieldGroups = patch["dictionaryFields"] as JArray;
                if (dictionaryFieldGroups == null)
                {
                    errorMessage = "dictionaryFields должен быть массивом.";
                    return false;
                }

                for (int groupIndex = 0; groupIndex < dictionaryFieldGroups.Count; groupIndex++)
                {
                    JObject group = dictionaryFieldGroups[groupIndex] as JObject;
                    string dictionaryCode = group == null
                        ? null
                        : Convert.ToString(group["dictionaryCode"]);
                    JArray fields = group == null ? null : group["fields"] as JArray;

                    if (string.IsNullOrWhiteSpace(dictionaryCode) || fields == null)
                    {
                        errorMessage = "dictionaryFields[" + groupIndex.ToString()
                            + "] должен содержать dictionaryCode и массив fields.";
                        return false;
                    }

                    DraroTro.MShDictionary dictionary;
                    // The dictionary must exist in the model, because each field's attribute index
                    // is resolved against that dictionary's AttrList.
                    if (repository.Model.Dictionaries == null
                        || !repository.Model.Dictionaries.TryGetValue(dictionaryCode, out dictionary)
                        || dictionary == null)
                    {
                        errorMessage = "Не найден справочник отчета '" + dictionaryCode + "'.";
                        return false;
                    }

                    List<MShDicField> nextFields = new List<MShDicField>();
                    for (int fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++)
                    {
                        MShDicField dictionaryField;
                        string fieldMessage;
                        if (!TryParseReportDictionaryField(
                                dictionary,
                                fields[fieldIndex] as JObject,
                                out dictionaryField,
                                out fieldMessage))
                        {
                            // The message carries both indices, for example
                            // "dictionaryFields[1].fields[0]: " followed by the parser's own
                            // message.
                            errorMessage = "dictionaryFields["
                                + groupIndex.ToString() + "].fields["
                                + fieldIndex.ToString() + "]: " + fieldMessage;
                            return false;
                        }
                        nextFields.Add(dictionaryField);
                    }

                    report.MeasDicsFields[dictionaryCode] = nextFields;
                }
            }

            // Each entry sets or removes the selection of one dictionary, and dictionaries not
            // mentioned keep their selections. A missing "selection" key is an error, while an
            // explicit JSON null removes the entry.
            if (patch["selections"] != null)
            {
                JArray selections = patch["selections"] as JArray;
                if (selections == null)
                {
                    errorMessage = "selections должен быть массивом.";
                    return false;
                }

                for (int index = 0; index < selections.Count; index++)
                {
                    JObject selectionObject = selections[index] as JObject;
                    string dictionaryCode = selectionObject == null
                        ? null
                        : Convert.ToString(selectionObject["dictionaryCode"]);
                    JToken selectionToken = selectionObject == null ? null : selectionObject["selection"];

                    if (string.IsNullOrWhiteSpace(dictionaryCode) || selectionToken == null)
                    {
                        errorMessage = "selections[" + index.ToString()
                            + "] должен содержать dictionaryCode и selection.";
                        return false;
                    }

                    if (selectionToken.Type == JTokenType.Null)
                    {
                        report.ReplSelection.Remove(dictionaryCode);
                        continue;
                    }

                    DraroTro.MShSelection selection;
                    try
                    {
                        selection = selectionToken.ToObject<DraroTro.MShSelection>();
                    }
                    catch (Exception ex)
                    {
                        errorMessage = "Не удалось прочитать selection для справочника '"
                            + dictionaryCode + "': " + ex.Message;
                        return false;
                    }

                    if (selection == null)
                    {
                        errorMessage = "selection для справочника '" + dictionaryCode + "' пуст.";
                        return false;
                    }

                    string selectionMessage;
                    if (!ValidateSelectionStructure(selection, out selectionMessage))
                    {
                        errorMessage = "selection для справочника '" + dictionaryCode + "' некорректен: "
                            + selectionMessage;
                        return false;
                    }
                    // A blank DicCode is accepted and then filled from dictionaryCode. A non-blank
                    // one must match it, ignoring case, so the map key and the selection always
                    // agree.
                    if (!string.IsNullOrWhiteSpace(selection.DicCode)
                        && !string.Equals(selection.DicCode, dictionaryCode, StringComparison.OrdinalIgnoreCase))
                    {
                        errorMessage = "selection.DicCode не совпадает с dictionaryCode '"
                            + dictionaryCode + "'.";
                        return false;
                    }

                    selection.DicCode = dictionaryCode;
                    report.ReplSelection[dictionaryCode] = selection;
                }
            }

            // A present null clears manual SQL, which lets the caller rebuild query blocks. Any
            // other value is stored as its string form, and an absent key leaves the SQL
            // unchanged.
            JProperty sqlProperty = patch.Property("sqlManual");
            if (sqlProperty != null)
                report.SQL_manual = sqlProperty.Value.Type == JTokenType.Null
                    ? null
                    : Convert.ToString(sqlProperty.Value);

            // The output section is applied only when it is a JSON object; any other token there
            // is ignored. TryApplyReportOutputPatch fills errorMessage on failure.
            JObject outputPatch = patch["output"] as JObject;
            if (outputPatch != null
                && !TryApplyReportOutputPatch(report, outputPatch, out errorMessage))
                return false;

            return true;
        }

        /// <summary>
        /// Resolves a measure code in three steps and stops at the first hit. It first looks in the
        /// report's own measures by ValCode, without a state check. Next it looks for non-deleted
        /// repository measures by ValCode. Last it looks for non-deleted repository measures by
        /// AttrVals[6], and only when exactly one matches. Comparisons ignore case. Two measures
        /// both named "Sales" return null, which the caller reports as not found.
        /// </summary>
        private static DraroTro.MShDicValue FindReportMeasure(
            DraroTro.MShFullModel repository,
            MSHReport currentReport,
            string measureCode)
        {
            if (string.IsNullOrWhiteSpace(measureCode))
                return null;

            DraroTro.MShDicValue measure = currentReport != null && currentReport.RepMeasures != null
                ? currentReport.RepMeasures.FirstOrDefault(value => value != null
                    && string.Equals(value.ValCode, measureCode, StringComparison.OrdinalIgnoreCase))
                : null;
            if (measure != null)
                return measure;

            if (repository == null || repository.Model == null
                || repository.Model.Measures == null
                || repository.Model.Measures.Values == null)
                return null;

            DraroTro.MShDicValue byCode = repository.Model.Measures.Values.FirstOrDefault(
                value => value != null && value.State != MShDicValue.DicValueState.Deleted
                    && string.Equals(value.ValCode, measureCode, StringComparison.OrdinalIgnoreCase));
            if (byCode != null)
                return byCode;

            List<DraroTro.MShDicValue> byName = repository.Model.Measures.Values.Where(value =>
                    value != null && value.State != MShDicValue.DicValueState.Deleted
                    && value.AttrVals != null && value.AttrVals.Length > 6
                    && string.Equals(
                        Convert.ToString(value.AttrVals[6]),
                        measureCode,
                        StringComparison.OrdinalIgnoreCase))
                .ToList();
            return byName.Count == 1 ? byName[0] : null;
        }

        /// <summary>
        /// Builds a dictionary field from JSON. fieldType must be one of nine names, matched
        /// without regard to case and stored in upper case, so "attribute" becomes "ATTRIBUTE". The
        /// replacement string and header are optional, and JSON null gives null. CODE, CODE_DATE
        /// and EXPRESSION need no attribute and get AttrInd -1. Every other type must name an
        /// attribute of the dictionary.
        /// </summary>
        private static bool TryParseReportDictionaryField(
            DraroTro.MShDictionary dictionary,
            JObject fieldObject,
            out MShDicField field,
            out string errorMessage)
        {
            field = null;
            errorMessage = null;

            if (dictionary == null || fieldObject == null)
            {
                errorMessage = "Не задано описание поля.";
                return false;
            }

            // A missing fieldType yields an empty string through Convert.ToString, so the error
            // reads as an unknown type with empty quotes.
            string fieldType = Convert.ToString(fieldObject["fieldType"]);
            string[] allowedTypes = { "CODE", "CODE_DATE", "ATTRIBUTE", "ATTRIBUTE_G", "CODE_ATTRIBUTE",
                                      "DIC_ATTRIBUTE", "DATE_ATTRIBUTE_D", "DATE_ATTRIBUTE_M", "EXPRESSION" };
            if (string.IsNullOrWhiteSpace(fieldType) || !allowedTypes.Contains(fieldType, StringComparer.OrdinalIgnoreCase))
            {
                errorMessage = "Неизвестный fieldType '" + fieldType + "'.";
                return false;
            }

            // The field is assigned before the attribute checks. After a later false return it
            // still holds a partly filled object, which the caller here discards.
            field = new MShDicField();
            field.FieldType = fieldType.ToUpperInvariant();
            field.ReplacementStr = fieldObject["replacementStr"] != null
                && fieldObject["replacementStr"].Type != JTokenType.Null
                    ? Convert.ToString(fieldObject["replacementStr"])
                    : null;
            field.ReplacementHdFieldName = fieldObject["replacementHeader"] != null
                && fieldObject["replacementHeader"].Type != JTokenType.Null
                    ? Convert.ToString(fieldObject["replacementHeader"])
                    : null;

            if (string.Equals(field.FieldType, "CODE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(field.FieldType, "CODE_DATE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(field.FieldType, "EXPRESSION", StringComparison.OrdinalIgnoreCase))
            {
                field.AttrInd = -1;
                return true;
            }

            string attributeCode = Convert.ToString(fieldObject["attributeCode"]);
            if (string.IsNullOrWhiteSpace(attributeCode))
            {
                errorMessage = "Для fieldType '" + field.FieldType + "' требуется attributeCode.";
                return false;
            }

            // The first attribute whose FormulaIdent, ObjCode, ObjName or ObjFullName matches,
            // ignoring case, wins. Its position in AttrList is stored as AttrInd. A dictionary
            // without AttrList gives -1 and the error below.
            int attributeIndex = dictionary.AttrList == null
                ? -1
                : dictionary.AttrList.FindIndex(attribute => attribute != null
                    && (string.Equals(attribute.FormulaIdent, attributeCode, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(attribute.ObjCode, attributeCode, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(attribute.ObjName, attributeCode, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(attribute.ObjFullName, attributeCode, StringComparison.OrdinalIgnoreCase)));
            if (attributeIndex < 0)
            {
                errorMessage = "В справочнике '" + dictionary.ObjCode
                    + "' не найден атрибут '" + attributeCode + "'.";
                return false;
            }

            field.AttrInd = attributeIndex;
            return true;
        }
    }
}
