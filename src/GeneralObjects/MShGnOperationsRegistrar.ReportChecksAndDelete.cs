/*
 * Turns JSON operation input into changes on report settings and on typed general objects, and
 * checks those changes before or after they are made. The report helpers first patch the output
 * section (table, pivot or pivot chart), then validate the whole configuration, and map scenario
 * mode text to the numbers 1 to 4. The typed-object helpers look up values in
 * Globals.ThisAddIn.RepositoryDev.Model.General, parse the tuple-shaped or named JSON arguments,
 * and run the define-selection and cascade-delete operations. Validators return null to mean
 * "proceed", a Fail result for errors, and a Cancelled result when the requested change would
 * leave things as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ElveBex;
using ElveBex.DraroTro;
using ElveBex.MSHData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        #region Отчеты

        /// <summary>
        /// Applies only the keys present in output and leaves every other report setting as it was.
        /// Only an unknown mode returns false. A null report or null output returns true and
        /// changes nothing.
        /// </summary>
        private static bool TryApplyReportOutputPatch(MSHReport report, JObject output, out string errorMessage)
        {
            errorMessage = null;
            if (report == null || output == null)
                return true;

            var modeToken = output["mode"];
            if (modeToken != null && modeToken.Type != JTokenType.Null)
            {
                // Values are trimmed and lowercased, so " Pivot_Chart " is read as pivot_chart.
                var outputMode = Convert.ToString(modeToken).Trim().ToLowerInvariant();
                if (outputMode == "table")
                {
                    // Table mode keeps any existing SheetTable and drops SheetPivot. The rest of
                    // the method and ValidateReportConfiguration tell the two modes apart only by
                    // whether SheetPivot is null.
                    if (report.SheetTable == null)
                        report.SheetTable = new MSHSheetTable();
                    report.SheetPivot = null;
                }
                else if (outputMode == "pivot" || outputMode == "pivot_chart")
                {
                    // Pivot modes keep an existing SheetPivot, so earlier pivot positions stay in
                    // place, and they leave SheetTable as it is.
                    if (report.SheetPivot == null)
                        report.SheetPivot = new MSHSheetPivot();
                    // IsChart is set on every pivot request, so sending "pivot" after
                    // "pivot_chart" turns the chart off.
                    report.SheetPivot.IsChart = outputMode == "pivot_chart";
                }
                else
                {
                    errorMessage = "Неизвестный output.mode '" + outputMode + "'.";
                    return false;
                }
            }

            // pivotSheetName wins whenever the key exists, even when its value is null. For
            // example, {"sheetName":"A","pivotSheetName":null} gives a null name with
            // hasSheetTarget true, so the stored name is cleared.
            var sheetNameProperty = output.Property("sheetName");
            var pivotSheetNameProperty = output.Property("pivotSheetName");
            string sheetName = pivotSheetNameProperty != null
                ? (pivotSheetNameProperty.Value.Type == JTokenType.Null ? null : Convert.ToString(pivotSheetNameProperty.Value))
                : (sheetNameProperty != null && sheetNameProperty.Value.Type != JTokenType.Null
                    ? Convert.ToString(sheetNameProperty.Value)
                    : null);
            // Only the presence of a key counts here, so an explicit null clears the name, while a
            // missing key leaves the stored name alone.
            bool hasSheetTarget = pivotSheetNameProperty != null || sheetNameProperty != null;
            // With no pivot (no mode given and no existing pivot, or table mode), the name goes to
            // the table sheet, and a SheetTable is created if none exists.
            if (report.SheetPivot == null)
            {
                if (report.SheetTable == null)
                    report.SheetTable = new MSHSheetTable();
                if (hasSheetTarget)
                    report.SheetTable.SheetName = sheetName;
            }
            else
            {
                if (hasSheetTarget)
                    report.SheetPivot.PivotSheetName = sheetName;
                // chartSheetName follows the same rule: if the key is present, a JSON null clears
                // the name and any other value replaces it.
                var chartSheetNameProperty = output.Property("chartSheetName");
                if (chartSheetNameProperty != null)
                    report.SheetPivot.ChartSheetName = chartSheetNameProperty.Value.Type == JTokenType.Null
                        ? null
                        : Convert.ToString(chartSheetNameProperty.Value);
                // row maps to PivotX and column to PivotY. Chart position and size are doubles.
                // Each one is updated only when its key is present.
                if (output["row"] != null)
                    report.SheetPivot.PivotX = output.Value<int>("row");
                if (output["column"] != null)
                    report.SheetPivot.PivotY = output.Value<int>("column");
                if (output["chartX"] != null)
                    report.SheetPivot.ChartX = output.Value<double>("chartX");
                if (output["chartY"] != null)
                    report.SheetPivot.ChartY = output.Value<double>("chartY");
                if (output["chartWidth"] != null)
                    report.SheetPivot.ChartWidth = output.Value<double>("chartWidth");
                if (output["chartHeight"] != null)
                    report.SheetPivot.ChartHeight = output.Value<double>("chartHeight");
            }

            return true;
        }

        /// <summary>
        /// Runs its checks in a fixed order and reports only the first one that fails. It is meant
        /// to run after TryApplyReportOutputPatch has set up the sheet objects.
        /// </summary>
        private static bool ValidateReportConfiguration(MSHReport report, out string errorMessage)
        {
            errorMessage = null;
            if (report == null)
            {
                errorMessage = "Конфигурация отчета отсутствует.";
                return false;
            }

            // The allowed range 1 to 4 matches the values TryParseReportScenarioMode can produce.
            if (report.ScenVerType < 1 || report.ScenVerType > 4)
            {
                errorMessage = "Неизвестный режим сценариев/версий отчета.";
                return false;
            }

            // The measure rules apply only when SQL_manual is null. With two measures and a blank
            // MainMeasQDRCode the check fails. With one measure no main code is needed.
            if (report.SQL_manual == null && report.RepMeasures != null && report.RepMeasures.Count > 1 && string.IsNullOrWhiteSpace(report.MainMeasQDRCode))
            {
                errorMessage = "Для отчета с несколькими показателями требуется mainMeasureCode.";
                return false;
            }

            // The main code must match the ValCode of some non-null measure, ignoring case. A list
            // that is null with a main code set also fails.
            if (report.SQL_manual == null && !string.IsNullOrWhiteSpace(report.MainMeasQDRCode) &&
                (report.RepMeasures == null || report.RepMeasures.FindIndex(measure => measure != null && string.Equals(measure.ValCode, report.MainMeasQDRCode, StringComparison.OrdinalIgnoreCase)) < 0))
            {
                errorMessage = "mainMeasureCode не входит в список measures отчета.";
                return false;
            }

            // A null SheetPivot means table mode, which requires a non-blank SheetTable.SheetName.
            if (report.SheetPivot == null)
            {
                if (report.SheetTable == null || string.IsNullOrWhiteSpace(report.SheetTable.SheetName))
                {
                    errorMessage = "Для output.mode=table требуется output.sheetName.";
                    return false;
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(report.SheetPivot.PivotSheetName))
                {
                    errorMessage = "Для Pivot-режима требуется output.sheetName.";
                    return false;
                }
                // Row and column are 1-based, so 0 or a negative value is rejected.
                if (report.SheetPivot.PivotX < 1 || report.SheetPivot.PivotY < 1)
                {
                    errorMessage = "Позиция сводной таблицы row/column должна быть не меньше 1.";
                    return false;
                }
                if (report.SheetPivot.IsChart)
                {
                    if (string.IsNullOrWhiteSpace(report.SheetPivot.ChartSheetName))
                    {
                        errorMessage = "Для output.mode=pivot_chart требуется output.chartSheetName.";
                        return false;
                    }
                    // Names are trimmed and compared case-insensitively in the current culture, so
                    // "Data" and " data " count as the same sheet.
                    if (string.Equals(report.SheetPivot.PivotSheetName.Trim(), report.SheetPivot.ChartSheetName.Trim(), StringComparison.CurrentCultureIgnoreCase))
                    {
                        errorMessage = "Листы сводной таблицы и диаграммы должны иметь разные наименования.";
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Matches the mode ignoring case and surrounding spaces. Null, empty or unknown text
        /// returns false with value 0.
        /// </summary>
        private static bool TryParseReportScenarioMode(string mode, out int value)
        {
            value = 0;
            switch ((mode ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "scenarios":
                    value = 1;
                    return true;
                case "versions":
                    value = 2;
                    return true;
                case "current_version":
                    value = 3;
                    return true;
                case "all":
                    value = 4;
                    return true;
                default:
                    return false;
            }
        }
        #endregion

        #region Работа с типизированными измерениями

        /// <summary>
        /// Takes the object code from input gnCode, or from the target's ObjectId when gnCode is
        /// blank. It then checks that the object exists and has the expected type, and gets the new
        /// selection. UI launches get it from the selector; every other launch reads it from input.
        /// Nothing is written when the new selection equals the current one.
        /// </summary>
        private static MShOperationResult ExecuteDefineSelectionOperation(MShOperationExecutionContext context, MSHGnTypes gnType)
        {
            string gnCode = GetOptionalString(context?.InputData, "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) && context?.Target != null)
                gnCode = context.Target.ObjectId;

            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код объекта для определения отбора.", "Некорректные аргументы операции.");

            MShDicValue gnValue = FindGeneralValueByCode(gnCode);
            if (gnValue == null)
                return MShOperationResult.Fail($"Не найден объект с кодом '{gnCode}'.");

            MSHGnTypes? actualGnType = GetGnType(gnValue);
            if (!actualGnType.HasValue || actualGnType.Value != gnType)
                return MShOperationResult.Fail("Операция определения отбора запущена для объекта другого типа.", "Некорректный тип объекта.");

            MShSelection selection;
            if (context != null && context.Request != null && context.Request.Source == MShOperationLaunchSource.UI)
            {
                // A non-null result from the selector ends the operation unchanged. A null result
                // means selection has been filled.
                var requestResult = RequestGnSelectionFromSelector2(gnValue, out selection);
                if (requestResult != null)
                    return requestResult;
            }
            else
            {
                // Only selections taken from input must carry a DicCode. The selector path is not
                // checked here.
                if (!TryReadSelectionFromInput(context?.InputData, out selection, out string inputError))
                    return MShOperationResult.Fail(inputError ?? "Не передан MShSelection в поле selection или gnSelection.", "Некорректные аргументы операции.");

                if (string.IsNullOrWhiteSpace(selection.DicCode))
                    return MShOperationResult.Fail("В selection не задан обязательный DicCode справочника.", "Некорректные аргументы операции.");
            }

            // The current selection is cloned before the comparison. An object without a selection
            // compares as null.
            MShSelection currentSelection = gnValue.GnSelection != null ? gnValue.GnSelection.Clone() : null;
            if (AreSelectionsEqual(currentSelection, selection))
                return MShOperationResult.Cancelled("Изменения отбора отсутствуют.");

            // Any error with a non-zero ErrCode stops the operation. A null error or ErrCode 0
            // counts as success.
            MShError editError = Globals.ThisAddIn.RepositoryDev.Model.General.GnValueEditSelection(gnCode, selection, -1);
            if (editError != null && editError.ErrCode != 0)
                return BuildErrorResult(context, editError, $"Ошибка определения отбора объекта типа '{GetGnTypeName(gnType)}'.");

            JObject output = new JObject();
            output["editedGnCode"] = gnCode;
            output["editedGnType"] = Convert.ToInt32(gnType);
            output["editedGnTypeName"] = GetGnTypeName(gnType);
            // The output returns the code, the numeric type, the type name and the applied
            // selection, serialized or JSON null.
            output["gnSelection"] = selection != null ? JToken.FromObject(selection) : JValue.CreateNull();
            return MShOperationResult.Ok("", output);
        }

        /// <summary>
        /// Rules out the three System types. SupportsMoveOperation below has the same condition, so
        /// a type can be deleted exactly when it can be moved.
        /// </summary>
        private static bool SupportsDeleteOperation(MSHGnTypes gnType)
        {
            return gnType != MSHGnTypes.SystemFolder &&
                   gnType != MSHGnTypes.SystemDictionary &&
                   gnType != MSHGnTypes.SystemHierarchy;
        }

        private static bool SupportsMoveOperation(MSHGnTypes gnType)
        {
            return gnType != MSHGnTypes.SystemFolder &&
                   gnType != MSHGnTypes.SystemDictionary &&
                   gnType != MSHGnTypes.SystemHierarchy;
        }

        /// <summary>
        /// Returns null when the move may go ahead. It first asks the model's GnHierarchyValidate,
        /// with flags true and false, then checks whether the move changes anything.
        /// </summary>
        private static MShOperationResult ValidateMoveOperation(MShOperationExecutionContext context, MSHGnTypes childType, string gnCode, string newParentCode, string beforeGnCode)
        {
            MSHGeneralObjects model = Globals.ThisAddIn != null && Globals.ThisAddIn.RepositoryDev != null && Globals.ThisAddIn.RepositoryDev.Model != null
                ? Globals.ThisAddIn.RepositoryDev.Model.General
                : null;
            if (model == null)
                return MShOperationResult.Fail("Не инициализирована модель General для проверки перемещения.", "Не удалось проверить перемещение объекта.");

            MShError error = model.GnHierarchyValidate(childType, gnCode, newParentCode, beforeGnCode, true, false);
            if (error != null && error.ErrCode != 0)
                return BuildErrorResult(context, error, "Не удалось проверить перемещение объекта.");

            // The current parent is Item2 of the first HierLinks entry, and an object without
            // links has a null parent.
            MShDicValue currentValue = FindGeneralValueByCode(gnCode);
            string currentParentCode = currentValue != null && currentValue.HierLinks != null && currentValue.HierLinks.Length > 0
                ? currentValue.HierLinks[0].Item2
                : null;
            string currentNextSiblingCode = GetNextSiblingGnCode(currentValue);
            // A move that keeps the same parent and the same following sibling is Cancelled. For
            // example, moving the last child of P to P with a null beforeGnCode compares null with
            // null, which is equal, so it is cancelled.
            if (string.Equals(currentParentCode, newParentCode, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(currentNextSiblingCode, beforeGnCode, StringComparison.OrdinalIgnoreCase))
                return MShOperationResult.Cancelled("Положение объекта не изменилось.");

            return null;
        }

        /// <summary>
        /// Finds the code of the sibling that follows gnValue. Siblings are the non-deleted values
        /// whose first HierLinks entry has the same parent, sorted by that entry's Item3. With
        /// siblings A, B and C at orders 1, 2 and 3, B gives C, and C gives null. A missing model,
        /// missing links, or a value not found among its siblings also gives null.
        /// </summary>
        private static string GetNextSiblingGnCode(MShDicValue gnValue)
        {
            if (gnValue == null || gnValue.HierLinks == null || gnValue.HierLinks.Length == 0 || Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryDev == null || Globals.ThisAddIn.RepositoryDev.Model == null || Globals.ThisAddIn.RepositoryDev.Model.General == null)
                return null;
            string parentCode = gnValue.HierLinks[0].Item2;
            List<MShDicValue> siblings = Globals.ThisAddIn.RepositoryDev.Model.General.Values
                .Where(value => value != null && value.State != MShDicValue.DicValueState.Deleted && value.HierLinks != null && value.HierLinks.Length > 0 &&
                                string.Equals(value.HierLinks[0].Item2, parentCode, StringComparison.OrdinalIgnoreCase))
                .OrderBy(value => value.HierLinks[0].Item3)
                .ToList();
            int index = siblings.FindIndex(value => string.Equals(value.ValCode, gnValue.ValCode, StringComparison.OrdinalIgnoreCase));
            return index >= 0 && index + 1 < siblings.Count ? siblings[index + 1].ValCode : null;
        }


        /// <summary>
        /// A blank parent code means top level and is not checked. Otherwise GnHierarchyValidate is
        /// called with no object code, no before-code and flags false and false. A null result
        /// means creation may go ahead.
        /// </summary>
        private static MShOperationResult ValidateCreateOperationParent(MShOperationExecutionContext context, MSHGnTypes childType, string parentCode)
        {
            if (string.IsNullOrWhiteSpace(parentCode))
                return null;

            MSHGeneralObjects model = Globals.ThisAddIn != null && Globals.ThisAddIn.RepositoryDev != null && Globals.ThisAddIn.RepositoryDev.Model != null
                ? Globals.ThisAddIn.RepositoryDev.Model.General
                : null;
            if (model == null)
                return MShOperationResult.Fail("Не инициализирована модель General для проверки создания.", "Не удалось проверить создание объекта.");

            MShError error = model.GnHierarchyValidate(childType, null, parentCode, null, false, false);
            if (error != null && error.ErrCode != 0)
                return BuildErrorResult(context, error, "Не удалось проверить создание объекта.");

            return null;
        }

        /// <summary>
        /// Returns the first value whose ValCode matches, ignoring case. Unlike the sibling search,
        /// it does not filter out values in the Deleted state. It returns null if any part of the
        /// model chain is missing or the code is blank.
        /// </summary>
        private static MShDicValue FindGeneralValueByCode(string gnCode)
        {
            if (Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryDev == null || Globals.ThisAddIn.RepositoryDev.Model == null ||
                Globals.ThisAddIn.RepositoryDev.Model.General == null || Globals.ThisAddIn.RepositoryDev.Model.General.Values == null ||
                string.IsNullOrWhiteSpace(gnCode))
                return null;

            return Globals.ThisAddIn.RepositoryDev.Model.General.Values.FirstOrDefault(value => value != null && string.Equals(value.ValCode, gnCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the first component of the found value's Area tuple, or null when no value has
        /// this code.
        /// </summary>
        private static MShArea FindAreaByCode(string gnCode)
        {
            MShDicValue value = FindGeneralValueByCode(gnCode);
            return value != null ? value.Area.Item1 : null;
        }

        /// <summary>
        /// Checks only the area's Dictionaries list, matching by ValCode and ignoring case.
        /// </summary>
        private static bool AreaContainsExplicitDictionary(MShArea area, string dicCode)
        {
            if (area == null || string.IsNullOrWhiteSpace(dicCode))
                return false;

            return area.Dictionaries != null && area.Dictionaries.Any(item => item != null && string.Equals(item.ValCode, dicCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks the axis dictionaries instead, on X and then Y, matching each item's
        /// Selection.DicCode and ignoring case. Items without a Selection are skipped.
        /// </summary>
        private static bool AreaContainsAxisDictionary(MShArea area, string dicCode)
        {
            if (area == null || string.IsNullOrWhiteSpace(dicCode))
                return false;

            return
                (area.AxisX != null && area.AxisX.Dics != null && area.AxisX.Dics.Any(item => item != null && item.Selection != null && string.Equals(item.Selection.DicCode, dicCode, StringComparison.OrdinalIgnoreCase))) ||
                (area.AxisY != null && area.AxisY.Dics != null && area.AxisY.Dics.Any(item => item != null && item.Selection != null && string.Equals(item.Selection.DicCode, dicCode, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Checks the displayed fields of an axis dictionary and normalizes them in place as it
        /// goes. FieldType is stored trimmed and uppercased, and code fields get AttrInd -1. Fields
        /// before one that fails stay changed. A null list counts as no fields and passes.
        /// </summary>
        private static bool TryValidateAreaDisplayedFields(MShArea area, string dicCode, List<MShDicField> dicFields, out string errorMessage)
        {
            errorMessage = null;

            if (!AreaContainsAxisDictionary(area, dicCode))
            {
                errorMessage = $"Справочник '{dicCode ?? string.Empty}' не найден среди справочников осей области данных.";
                return false;
            }

            MShDictionary dictionary;
            // dicCode is non-blank here, because the axis check above returns false for blank
            // codes.
            if (Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryDev == null || Globals.ThisAddIn.RepositoryDev.Model == null ||
                Globals.ThisAddIn.RepositoryDev.Model.Dictionaries == null || !Globals.ThisAddIn.RepositoryDev.Model.Dictionaries.TryGetValue(dicCode, out dictionary) || dictionary == null)
            {
                errorMessage = $"Не найдено описание справочника '{dicCode}'.";
                return false;
            }

            List<MShDicField> fields = dicFields ?? new List<MShDicField>();
            for (int i = 0; i < fields.Count; i++)
            {
                MShDicField field = fields[i];
                // Positions in the messages start at 1 to suit the user.
                string fieldPrefix = $"Отображаемое поле {(i + 1).ToString()}: ";
                if (field == null)
                {
                    errorMessage = fieldPrefix + "поле не задано.";
                    return false;
                }

                string fieldType = string.IsNullOrWhiteSpace(field.FieldType) ? null : field.FieldType.Trim().ToUpperInvariant();
                // FieldType must match an ObjCode in MSHFixesValues.DimFieldTypeList, ignoring
                // case. A blank type is rejected.
                if (fieldType == null || MSHFixesValues.DimFieldTypeList.FindIndex(item => string.Equals(item.ObjCode, fieldType, StringComparison.OrdinalIgnoreCase)) < 0)
                {
                    errorMessage = fieldPrefix + "задан неизвестный FieldType '" + (field.FieldType ?? string.Empty) + "'.";
                    return false;
                }
                field.FieldType = fieldType;

                // CODE and CODE_DATE fields use no attribute, so any AttrInd sent in is replaced
                // with -1.
                if (fieldType == "CODE" || fieldType == "CODE_DATE")
                {
                    field.AttrInd = -1;
                    continue;
                }

                // AttrInd may be -1 or any valid attribute index. A dictionary with 3 attributes
                // accepts -1 to 2 and rejects 3. A dictionary with no AttrList accepts only -1.
                int attrCount = dictionary.AttrList != null ? dictionary.AttrList.Count : 0;
                if (field.AttrInd < -1 || field.AttrInd >= attrCount)
                {
                    errorMessage = fieldPrefix + "AttrInd=" + Convert.ToString(field.AttrInd) + " выходит за пределы списка атрибутов справочника '" + dicCode + "'.";
                    return false;
                }
                // DIC_ATTRIBUTE with a real index must point at an attribute that has its own
                // DicCode. The indexing is safe because the range was checked just above.
                if (field.AttrInd >= 0 && fieldType == "DIC_ATTRIBUTE" &&
                    (dictionary.AttrList[field.AttrInd] == null || string.IsNullOrWhiteSpace(dictionary.AttrList[field.AttrInd].DicCode)))
                {
                    errorMessage = fieldPrefix + "для DIC_ATTRIBUTE выбран атрибут без связанного DicCode.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the payload under dicFields or displayedFields. It accepts tuple-shaped keys such
        /// as {"dicFields":{"Item1":"D1","Item2":[...]}} or the named keys dicCode and fields. A
        /// missing or null field list becomes an empty list. Returns true only when the dictionary
        /// code is not blank.
        /// </summary>
        private static bool TryParseAreaDicFieldsArgument(JObject inputData, out string dicCode, out List<MShDicField> dicFields)
        {
            dicCode = null;
            dicFields = null;
            if (inputData == null)
                return false;

            JToken payload = inputData["dicFields"] ?? inputData["displayedFields"];
            if (payload == null || payload.Type == JTokenType.Null)
                return false;

            JObject payloadObject = payload as JObject;
            if (payloadObject == null)
                return false;

            dicCode = payloadObject.Value<string>("Item1") ?? payloadObject.Value<string>("dicCode") ?? payloadObject.Value<string>("DicCode");
            JToken fieldsToken = payloadObject["Item2"] ?? payloadObject["dicFields"] ?? payloadObject["fields"] ?? payloadObject["DicFields"];
            dicFields = fieldsToken == null || fieldsToken.Type == JTokenType.Null
                ? new List<MShDicField>()
                : (fieldsToken.ToObject<List<MShDicField>>() ?? new List<MShDicField>());
            return !string.IsNullOrWhiteSpace(dicCode);
        }

        /// <summary>
        /// Reads a dictionary move from any of three payload keys, in Item1/Item2/Item3 tuple form
        /// or with named keys. The axis flag is required. afterDicCode may be absent and then stays
        /// null. isX is true whenever parsing fails.
        /// </summary>
        private static bool TryParseAreaDictionaryMoveArgument(JObject inputData, out bool isX, out string dicCode, out string afterDicCode)
        {
            isX = true;
            dicCode = null;
            afterDicCode = null;
            if (inputData == null)
                return false;

            JToken payload = inputData["areaDictionaryMove"] ?? inputData["dictionaryMove"] ?? inputData["areaDictionary"];
            if (payload == null || payload.Type == JTokenType.Null)
                return false;

            JObject payloadObject = payload as JObject;
            if (payloadObject == null)
                return false;

            JToken isXToken = payloadObject["Item1"] ?? payloadObject["isX"] ?? payloadObject["IsX"];
            if (isXToken == null || isXToken.Type == JTokenType.Null)
                return false;
            isX = isXToken.Value<bool>();
            dicCode = payloadObject.Value<string>("Item2") ?? payloadObject.Value<string>("dicCode") ?? payloadObject.Value<string>("DicCode");
            afterDicCode = payloadObject.Value<string>("Item3") ?? payloadObject.Value<string>("afterDicCode") ?? payloadObject.Value<string>("AfterDicCode");
            return !string.IsNullOrWhiteSpace(dicCode);
        }

        /// <summary>
        /// The object type is read from the third attribute value, index 2, converted to an int and
        /// cast to the enum. A missing value or any conversion exception returns null instead of
        /// throwing.
        /// </summary>
        private static MSHGnTypes? GetGnType(MShDicValue value)
        {
            try
            {
                if (value == null || value.AttrVals == null || value.AttrVals.Length <= 2 || value.AttrVals[2] == null)
                    return null;

                return (MSHGnTypes)Convert.ToInt32(value.AttrVals[2]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs in a fixed order: resolve the code, confirm, prepare every cascade value, take a
        /// restore snapshot, delete, then build the restore JSON and the output. The steps before
        /// the cascade delete stop without changing the model. Unlike the define-selection
        /// operation, context is dereferenced without a null check.
        /// </summary>
        private static MShOperationResult ExecuteDeleteOperation(MShOperationExecutionContext context, MSHGnTypes gnType)
        {
            string gnCode = GetOptionalString(context.InputData, "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) && context.Target != null)
                gnCode = context.Target.ObjectId;

            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код объекта для удаления.", "Некорректные аргументы операции.");

            MShDicValue gnValue = FindGeneralValueByCode(gnCode);
            if (gnValue == null)
                return MShOperationResult.Fail($"Объект по коду '{gnCode}' не найден.", "Ошибка удаления объекта.");

            // A non-null confirmation result, such as a refusal, is returned as-is, and nothing is
            // deleted.
            MShOperationResult confirmationResult = ConfirmDeleteOperation(context, gnValue, gnCode);
            if (confirmationResult != null)
                return confirmationResult;

            MSHGeneralObjects model = Globals.ThisAddIn.RepositoryDev.Model.General;
            // Each value returned by GetGnDeleteCascadeValues goes through GnElementsLoadOpn. The
            // first exception or non-zero code stops the whole operation, and the comment text (or
            // the code number) goes into the message.
            foreach (MShDicValue value in GetGnDeleteCascadeValues(model, gnCode))
            {
                if (value == null)
                    continue;

                string loadComment;
                int loadError;
                try
                {
                    loadError = model.GnElementsLoadOpn(value, out loadComment);
                }
                catch (Exception ex)
                {
                    return MShOperationResult.Fail(ex.ToString(), $"Ошибка загрузки объекта '{value.ValCode}' перед каскадным удалением.");
                }

                if (loadError != 0)
                {
                    return MShOperationResult.Fail($"Не удалось загрузить объект '{value.ValCode}' перед каскадным удалением: {(string.IsNullOrWhiteSpace(loadComment) ? $"код ошибки {loadError}" : loadComment)}", "Ошибка загрузки зависимых объектов.");
                }
            }

            string restoreJson;
            try
            {
                // The snapshot is taken after that preparation and before the delete, so it
                // reflects the state just before deletion. If it fails, the delete is skipped.
                restoreJson = CaptureGnDeleteOperationStateJson(gnCode);
            }
            catch (Exception ex)
            {
                return MShOperationResult.Fail(ex.ToString(), "Не удалось сохранить исходное состояние объекта перед удалением.");
            }

            // From this point the model has been changed. The code below only builds the rollback
            // data and the result, with no further change to the model.
            List<MShDicValue> affectedValues = Globals.ThisAddIn.RepositoryDev.Model.General.GnValueDeleteCascade(gnCode, out MShError error, false);
            if (error != null && error.ErrCode != 0)
                return BuildErrorResult(context, error, $"Ошибка удаления объекта типа '{GetGnTypeName(gnType)}'.");

            JObject stateToken;
            try
            {
                // An empty snapshot starts as an empty object. StateType, RootGnCode and the
                // serialized list of deleted values are then added or overwritten on top of the
                // captured keys.
                stateToken = !string.IsNullOrWhiteSpace(restoreJson) ? JObject.Parse(restoreJson) : new JObject();
                stateToken["StateType"] = "GnDeleteCascade";
                stateToken["RootGnCode"] = gnCode;
                stateToken["DeletedGnValues"] = JToken.FromObject(affectedValues ?? new List<MShDicValue>());
            }
            catch (Exception ex)
            {
                return MShOperationResult.Fail(ex.ToString(), "Не удалось сохранить перечень удаленных объектов для отката.");
            }

            JObject output = new JObject();
            output["deletedGnCode"] = gnCode;
            output["deletedGnType"] = Convert.ToInt32(gnType);
            output["deletedGnTypeName"] = GetGnTypeName(gnType);
            // The restore state goes into the output as a compact JSON string rather than a nested
            // object.
            output["gnDeleteRestoreJson"] = stateToken.ToString(Formatting.None);

            JArray deletedGnCodes = new JArray();
            JArray deletedGnObjects = new JArray();
            // Lists every deleted value that has a non-blank code, with its numeric type taken
            // from the value's own GetGnType method. A null affectedValues gives empty arrays.
            foreach (MShDicValue affectedValue in affectedValues ?? new List<MShDicValue>())
            {
                if (affectedValue == null || string.IsNullOrWhiteSpace(affectedValue.ValCode))
                    continue;

                int affectedGnType = affectedValue.GetGnType();
                deletedGnCodes.Add(affectedValue.ValCode);
                deletedGnObjects.Add(new JObject
                {
                    ["gnCode"] = affectedValue.ValCode,
                    ["gnType"] = affectedGnType
                });
            }

            output["deletedGnCodes"] = deletedGnCodes;
            output["deletedGnObjects"] = deletedGnObjects;

            return MShOperationResult.Ok("", output);
        }
        #endregion
    }
}
