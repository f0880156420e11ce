/*
 * Undoes one recorded area operation by parsing the JSON snapshot saved before it ran and writing
 * those old values back onto the area that the operation's restore code leads to. The operation
 * code picks a branch, and that branch decides which snapshot keys are read and which area
 * property or method receives them. Once a branch finishes, the general hierarchy is validated,
 * the operation is removed from the pending list by its execution id, and the object is refreshed,
 * in that order. The file also holds two gn-type predicates, two JSON parsers that return null
 * instead of throwing, and a routine that rolls dictionary values back from a snapshot of old
 * values and new value codes.
 */
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using ElveBex.ZENVIVOData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using System.Data;
using RestSharp;
using Microsoft.Data.Sqlite;
using Npgsql;

using static System.Windows.Forms.Padding;
using NLog.LayoutRenderers;



namespace ElveBex.ZENVIVORepModel
{
    public partial class ModelPanel2 : UserControl
    {
        /// <summary>
        /// Returns true only when the whole undo path succeeds. Most failures show an information
        /// box and return false before the area is touched. An operation code that matches no
        /// branch leaves the area as it is but still goes through validation, removal and refresh.
        /// </summary>
        private bool UndoAreaOperation(ZenviVoExecutedOperation operation)
        {
            string code = GetOperationRestoreObjectCode(operation);
            // A null operation or a blank restore code returns false without any message.
            if (operation == null || string.IsNullOrWhiteSpace(code)) return false;
            ZenviVoDicValue generalValue = FindGeneralValueByCode(code);
            // Area is a tuple and its first item is the area. The null-conditional makes a missing
            // general value and a missing area take the same message path.
            ZenviVoArea area = generalValue?.Area.Item1;
            if (area == null)
            {
                MessageBox.Show("Не удалось найти область данных для восстановления.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // Blank or malformed snapshot JSON both come back as null here, because
            // DeserializeJsonObject swallows parse errors.
            JObject state = DeserializeJsonObject(operation.ObjectJsonBeforeExecution);
            if (state == null)
            {
                MessageBox.Show("Не удалось прочитать сохраненное состояние операции области данных.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (IsAreaEditSelectionOperationCode(operation.OperationCode))
            {
                // The "as JObject" cast also turns a missing key, or a key whose value is not an
                // object, into null, and that is reported as a failure.
                JObject dicSelectionToken = state["DicSelection"] as JObject;
                ZenviVoSelection oldSelection = dicSelectionToken != null
                    ? dicSelectionToken.ToObject<ZenviVoSelection>()
                    : null;
                if (oldSelection == null)
                {
                    MessageBox.Show("Не удалось восстановить исходный отбор области данных.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                area.DicSelection = oldSelection;
            }
            else if (IsAreaEditDisplayedFieldsOperationCode(operation.OperationCode))
            {
                // DicFields was saved as a two-item tuple, so its parts are read by the Item1 and
                // Item2 names. Only the dictionary code is required, and a null field list is
                // written back as null.
                JObject dicFieldsState = state["DicFields"] as JObject;
                if (dicFieldsState == null)
                {
                    MessageBox.Show("Не удалось восстановить исходные отображаемые поля области данных.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                string dicCode = dicFieldsState.Value<string>("Item1");
                JToken displayValues = dicFieldsState["Item2"];
                List<ZenviVoDicField> fields = displayValues != null && displayValues.Type != JTokenType.Null
                    ? displayValues.ToObject<List<ZenviVoDicField>>()
                    : null;
                if (string.IsNullOrWhiteSpace(dicCode))
                {
                    MessageBox.Show("Не удалось определить справочник для восстановления отображаемых полей.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                area.DicFields = new ValueTuple<string, List<ZenviVoDicField>>(dicCode, fields);
            }
            else if (IsAreaEditMeasuresOperationCode(operation.OperationCode))
            {
                JToken measuresToken = state["MeasuresValues"];
                // A missing or JSON-null MeasuresValues restores an empty list rather than null.
                // The ?? on the assignment also covers ToObject returning null.
                List<ZenviVoDicValue> measuresValues = measuresToken != null && measuresToken.Type != JTokenType.Null
                    ? measuresToken.ToObject<List<ZenviVoDicValue>>()
                    : new List<ZenviVoDicValue>();
                area.MeasuresValues = measuresValues ?? new List<ZenviVoDicValue>();
            }
            else if (IsAreaDefineDictionariesOperationCode(operation.OperationCode))
            {
                JToken dictionariesToken = state["Dictionaries"];
                List<ZenviVoDicValue> dictionaries = dictionariesToken != null && dictionariesToken.Type != JTokenType.Null
                    ? dictionariesToken.ToObject<List<ZenviVoDicValue>>()
                    : new List<ZenviVoDicValue>();
                area.Dictionaries = dictionaries ?? new List<ZenviVoDicValue>();
            }
            else if (IsAreaMoveDictionaryOperationCode(operation.OperationCode))
            {
                // The tuple handed to MoveDic is (IsX, DicCode, AfterDicCode). AfterDicCode may be
                // absent and is then passed as null, but IsX must be present.
                string dicCode = state.Value<string>("DicCode");
                JToken oldIsXToken = state["IsX"];
                string afterDicCode = state.Value<string>("AfterDicCode");
                if (string.IsNullOrWhiteSpace(dicCode) || oldIsXToken == null || oldIsXToken.Type == JTokenType.Null)
                {
                    MessageBox.Show("Не удалось определить исходную позицию справочника для отмены перемещения.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                area.MoveDic = new ValueTuple<bool, string, string>(oldIsXToken.Value<bool>(), dicCode, afterDicCode);
            }
            else if (IsAreaSetHorizontalFilterOperationCode(operation.OperationCode)
                || IsAreaSetVerticalFilterOperationCode(operation.OperationCode))
            {
                // Both axes share one snapshot key, and the horizontal check is repeated to choose
                // the target axis. A missing or null expression clears that axis filter.
                JToken filterExpressionToken = state["FilterExpression"];
                ZenviVoFilterExpression filterExpression = filterExpressionToken != null && filterExpressionToken.Type != JTokenType.Null
                    ? filterExpressionToken.ToObject<ZenviVoFilterExpression>()
                    : null;
                if (IsAreaSetHorizontalFilterOperationCode(operation.OperationCode))
                    area.AxisXFilterExpression = filterExpression;
                else
                    area.AxisYFilterExpression = filterExpression;
            }
            else if (IsAreaSetDictionaryFormatOperationCode(operation.OperationCode))
            {
                // The dictionary code is checked before the format is read. A null format is still
                // passed to SetDicFormat with that code.
                string dicCode = state.Value<string>("DicCode");
                if (string.IsNullOrWhiteSpace(dicCode))
                {
                    MessageBox.Show("Не удалось определить справочник для восстановления форматирования.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                JToken dicFormatToken = state["DicFormat"];
                ZenviVoArDicFormat dicFormat = dicFormatToken != null && dicFormatToken.Type != JTokenType.Null
                    ? dicFormatToken.ToObject<ZenviVoArDicFormat>()
                    : null;
                area.SetDicFormat(dicCode, dicFormat);
            }
            else if (IsAreaEditFormatParametersOperationCode(operation.OperationCode))
            {
                JToken parametersToken = state["AreaParameters"];
                // A missing or null AreaParameters token assigns null to the area, not a default
                // object.
                ZenviVoAreaParameters oldParameters = parametersToken != null && parametersToken.Type != JTokenType.Null
                    ? parametersToken.ToObject<ZenviVoAreaParameters>()
                    : null;
                area.AreaParameters = oldParameters;
            }
            else if (IsAreaCreateAxisFormatRuleOperationCode(operation.OperationCode))
            {
                // A created rule is undone by deleting it at the recorded IList position, together
                // with its SessionUniqueKey.
                JToken iListToken = state["IList"];
                JToken sessionKeyToken = state["SessionUniqueKey"];
                if (iListToken == null || iListToken.Type == JTokenType.Null
                    || sessionKeyToken == null || sessionKeyToken.Type == JTokenType.Null)
                {
                    MessageBox.Show("Не удалось определить созданное правило форматирования для удаления при откате.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                area.DeleteAxisFormatRule(iListToken.Value<int>(), sessionKeyToken.Value<long>());
            }
            else if (IsAreaEditAxisFormatRuleOperationCode(operation.OperationCode)
                || IsAreaDeleteAxisFormatRuleOperationCode(operation.OperationCode))
            {
                // Edit and delete share one path: the old rule is written back through
                // SetAxisFormatRule at the recorded index. All three tokens must be present.
                JToken iListToken = state["IList"];
                JToken sessionKeyToken = state["SessionUniqueKey"];
                JToken oldRuleToken = state["AxisFormatRule"];
                if (iListToken == null || iListToken.Type == JTokenType.Null
                    || sessionKeyToken == null || sessionKeyToken.Type == JTokenType.Null
                    || oldRuleToken == null || oldRuleToken.Type == JTokenType.Null)
                {
                    MessageBox.Show("Не удалось определить старое правило форматирования для восстановления.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                ZenviVoAxisFormatRule oldRule = oldRuleToken.ToObject<ZenviVoAxisFormatRule>();
                if (oldRule is null)
                {
                    MessageBox.Show("Не удалось прочитать старое правило форматирования для восстановления.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                int oldIndex = iListToken.Value<int>();
                long sessionUniqueKey = sessionKeyToken.Value<long>();
                // The first item of the returned tuple is the index where the rule actually ended
                // up. For a delete undo it is compared with the recorded index below.
                ValueTuple<int, long, ZenviVoAxisFormatRule> restoredRule = area.SetAxisFormatRule(oldIndex, oldRule, sessionUniqueKey);
                // Only a delete undo is repositioned, and only when both indexes are non-negative
                // and differ. The move call passes -1 in its index argument and names the rule by
                // session key, as the move branches below also do.
                if (IsAreaDeleteAxisFormatRuleOperationCode(operation.OperationCode)
                    && restoredRule.Item1 >= 0
                    && oldIndex >= 0
                    && restoredRule.Item1 != oldIndex)
                {
                    int moveAfterIndex = ConvertAxisFormatRuleFinalIndexToMoveArgument(restoredRule.Item1, oldIndex);
                    area.MoveAxisFormatRule(-1, sessionUniqueKey, moveAfterIndex);
                }
            }
            else if (IsAreaMoveAxisFormatRuleOperationCode(operation.OperationCode))
            {
                JToken iListToken = state["IList"];
                JToken sessionKeyToken = state["SessionUniqueKey"];
                if (iListToken == null || iListToken.Type == JTokenType.Null
                    || sessionKeyToken == null || sessionKeyToken.Type == JTokenType.Null)
                {
                    MessageBox.Show("Не удалось определить исходную позицию правила форматирования для восстановления.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                long sessionUniqueKey = sessionKeyToken.Value<long>();
                int oldIndex = iListToken.Value<int>();
                // The rule's present position is looked up by session key, because other edits may
                // have shifted it since the move was recorded.
                int currentIndex = FindAxisFormatRuleIndexForUndo(area, sessionUniqueKey);
                int moveAfterIndex = ConvertAxisFormatRuleFinalIndexToMoveArgument(currentIndex, oldIndex);
                area.MoveAxisFormatRule(-1, sessionUniqueKey, moveAfterIndex);
            }
            else if (IsAreaDefineMeasureDataFormatOperationCode(operation.OperationCode))
            {
                // MeasIdnt holds the measure code for each measure-level branch from here down. A
                // missing or blank code fails before any area call is made.
                string measuresCode = state.Value<string>("MeasIdnt");
                if (string.IsNullOrWhiteSpace(measuresCode))
                {
                    MessageBox.Show("Не удалось определить переменную для восстановления формата данных.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                JToken dataFormatToken = state["MeasDataFormat"];
                // A missing or null MeasDataFormat is passed on as null together with the measure
                // code.
                ZenviVoMeasDataFormat dataFormat = dataFormatToken != null && dataFormatToken.Type != JTokenType.Null
                    ? dataFormatToken.ToObject<ZenviVoMeasDataFormat>()
                    : null;
                area.SetMeasDataFormat(measuresCode, dataFormat);
            }
            else if (IsAreaSetMeasureHeaderLevelOperationCode(operation.OperationCode))
            {
                string measuresCode = state.Value<string>("MeasIdnt");
                // HeadLevel must be present and is read as an int.
                JToken headLevelToken = state["HeadLevel"];
                if (string.IsNullOrWhiteSpace(measuresCode) || headLevelToken == null || headLevelToken.Type == JTokenType.Null)
                {
                    MessageBox.Show("Не удалось определить переменную или исходный отступ заголовка для восстановления.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                area.SetMeasHeadLevel(measuresCode, headLevelToken.Value<int>());
            }
            else if (IsAreaCreateMeasureFormulaOperationCode(operation.OperationCode))
            {
                // A created formula is undone by deleting it, addressed by measure code, recorded
                // IList and session key.
                string measuresCode = state.Value<string>("MeasIdnt");
                JToken iListToken = state["IList"];
                JToken sessionKeyToken = state["SessionUniqueKey"];
                if (string.IsNullOrWhiteSpace(measuresCode) || iListToken == null || iListToken.Type == JTokenType.Null
                    || sessionKeyToken == null || sessionKeyToken.Type == JTokenType.Null)
                {
                    MessageBox.Show("Не удалось определить созданную формулу для удаления при откате.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                area.DeleteMeasureFormula(measuresCode, iListToken.Value<int>(), sessionKeyToken.Value<long>());
            }
            else if (IsAreaEditMeasureFormulaOperationCode(operation.OperationCode))
            {
                string measuresCode = state.Value<string>("MeasIdnt");
                JToken oldIListToken = state["IList"];
                JToken oldSessionKeyToken = state["SessionUniqueKey"];
                JToken oldFormulaToken = state["Formula"];
                JToken oldCommentsToken = state["Comments"];
                JToken oldHeaderToken = state["iExtHeader"];
                // Formula text and comments are optional and become null when absent. The list
                // index, session key and iExtHeader are required.
                if (string.IsNullOrWhiteSpace(measuresCode) || oldIListToken == null || oldIListToken.Type == JTokenType.Null
                    || oldSessionKeyToken == null || oldSessionKeyToken.Type == JTokenType.Null
                    || oldHeaderToken == null || oldHeaderToken.Type == JTokenType.Null)
                {
                    MessageBox.Show("Не удалось определить старые значения формулы для восстановления.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                string oldFormula = oldFormulaToken != null && oldFormulaToken.Type != JTokenType.Null
                    ? oldFormulaToken.Value<string>()
                    : null;
                string oldComments = oldCommentsToken != null && oldCommentsToken.Type != JTokenType.Null
                    ? oldCommentsToken.Value<string>()
                    : null;
                area.SetMeasureFormula(measuresCode, oldIListToken.Value<int>(), oldFormula, oldSessionKeyToken.Value<long>(), oldComments, oldHeaderToken.Value<int>());
            }
            else if (IsAreaDeleteMeasureFormulaOperationCode(operation.OperationCode))
            {
                // A deleted formula is rebuilt in three steps. It is recreated, given back its old
                // session key, moved to its old index, and then has its selections and aggregate
                // flags restored.
                string measuresCode = state.Value<string>("MeasIdnt");
                JToken oldIListToken = state["IList"];
                JToken oldSessionKeyToken = state["SessionUniqueKey"];
                JToken oldFormulaToken = state["Formula"];
                JToken oldCommentsToken = state["Comments"];
                JToken oldHeaderToken = state["iExtHeader"];
                JToken oldSelectionsToken = state["Selections"];
                JToken oldIsAggregateToken = state["IsAggregate"];
                if (string.IsNullOrWhiteSpace(measuresCode) || oldIListToken == null || oldIListToken.Type == JTokenType.Null
                    || oldSessionKeyToken == null || oldSessionKeyToken.Type == JTokenType.Null
                    || oldHeaderToken == null || oldHeaderToken.Type == JTokenType.Null)
                {
                    MessageBox.Show("Не удалось определить удаленную формулу для восстановления.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                string oldFormula = oldFormulaToken != null && oldFormulaToken.Type != JTokenType.Null
                    ? oldFormulaToken.Value<string>()
                    : null;
                string oldComments = oldCommentsToken != null && oldCommentsToken.Type != JTokenType.Null
                    ? oldCommentsToken.Value<string>()
                    : null;
                List<ZenviVoSelection> oldSelections = oldSelectionsToken != null && oldSelectionsToken.Type != JTokenType.Null
                    ? oldSelectionsToken.ToObject<List<ZenviVoSelection>>()
                    : null;
                Dictionary<string, bool> oldIsAggregate = oldIsAggregateToken != null && oldIsAggregateToken.Type != JTokenType.Null
                    ? oldIsAggregateToken.ToObject<Dictionary<string, bool>>()
                    : null;
                // The formula is created with -1 as the index and -1L as the key, and the returned
                // tuple gives the new formula with its index and key.
                ValueTuple<int, long, ZenviVoMeasFormula> restored = area.SetMeasureFormula(measuresCode, -1, oldFormula,
                    -1L, oldComments, oldHeaderToken.Value<int>());
                // A null formula, a negative index or a negative key is each treated as a failed
                // restore, and the later steps are skipped.
                if (restored.Item3 == null || restored.Item1 < 0 || restored.Item2 < 0)
                {
                    MessageBox.Show("Не удалось восстановить удаленную формулу.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                long sessionKey = oldSessionKeyToken.Value<long>();
                // The old key must be set before the move and selection calls, because both of
                // them find the formula by that key.
                restored.Item3.SessionUniqueKey = sessionKey;
                area.MoveMeasFormula(measuresCode, -1, sessionKey, oldIListToken.Value<int>());
                area.SetMeasureFormulaDicSelections(measuresCode, oldIListToken.Value<int>(), oldSelections,
                    oldIsAggregate, sessionKey);
            }
            else if (IsAreaMoveMeasureFormulaOperationCode(operation.OperationCode))
            {
                string measuresCode = state.Value<string>("MeasIdnt");
                JToken iListToken = state["IList"];
                JToken sessionKeyToken = state["SessionUniqueKey"];
                if (string.IsNullOrWhiteSpace(measuresCode) || iListToken == null || iListToken.Type == JTokenType.Null
                    || sessionKeyToken == null || sessionKeyToken.Type == JTokenType.Null)
                {
                    MessageBox.Show("Не удалось определить исходную позицию формулы для восстановления.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                // Moves the formula back to the index recorded before the move. That index is the
                // final one; it is converted with the current index into the argument
                // MoveMeasFormula takes, as for axis format rules.
                long sessionKey = sessionKeyToken.Value<long>();
                // The current index is -1 when the measure has no entry in MeasFrmlsDtFrmts or no
                // formula there carries the key.
                int currentIndex = area.MeasFrmlsDtFrmts.TryGetValue(measuresCode, out var measFormulas)
                    ? measFormulas.MeasFormulas.FindIndex(mf => mf.SessionUniqueKey == sessionKey) : -1;
                area.MoveMeasFormula(measuresCode, -1, sessionKey, ConvertAxisFormatRuleFinalIndexToMoveArgument(currentIndex, iListToken.Value<int>()));
            }
            else if (IsAreaSetMeasureFormulaSelectionsOperationCode(operation.OperationCode)
                || IsAreaToggleMeasureFormulaHierarchyCalculationOperationCode(operation.OperationCode))
            {
                // Setting selections and toggling hierarchy calculation store the same snapshot
                // layout, so one restore serves both. Null selections or flags are passed through
                // as null.
                string measuresCode = state.Value<string>("MeasIdnt");
                JToken iListToken = state["IList"];
                JToken sessionKeyToken = state["SessionUniqueKey"];
                JToken selectionsToken = state["Selections"];
                JToken isAggregateToken = state["IsAggregate"];
                if (string.IsNullOrWhiteSpace(measuresCode) || iListToken == null || iListToken.Type == JTokenType.Null
                    || sessionKeyToken == null || sessionKeyToken.Type == JTokenType.Null)
                {
                    MessageBox.Show("Не удалось определить старые отборы формулы для восстановления.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                List<ZenviVoSelection> oldSelections = selectionsToken != null && selectionsToken.Type != JTokenType.Null
                    ? selectionsToken.ToObject<List<ZenviVoSelection>>()
                    : null;
                Dictionary<string, bool> oldIsAggregate = isAggregateToken != null && isAggregateToken.Type != JTokenType.Null
                    ? isAggregateToken.ToObject<Dictionary<string, bool>>()
                    : null;
                area.SetMeasureFormulaDicSelections(measuresCode, iListToken.Value<int>(), oldSelections, oldIsAggregate, sessionKeyToken.Value<long>());
            }
            // If validation fails, the method returns false after the area has already been
            // changed, and the operation stays pending.
            if (!ValidateGeneralHierarchyAfterUndo()) return false;
            ZenviVoOperationManager.RemovePendingOperation(operation.ExecutionId);
            RefreshDevelopmentObjectAfterUndo(code);
            return true;
        }
        /// <summary>
        /// True only for the nine import, export, program and copy gn types listed; every other
        /// type gives false.
        /// </summary>
        private static bool IsTaskActionEditPropertiesGnType(ZENVIVOGnTypes gnType)
        {
            return gnType == ZENVIVOGnTypes.DBImport
                || gnType == ZENVIVOGnTypes.DBExport
                || gnType == ZENVIVOGnTypes.PythonProgramm
                || gnType == ZENVIVOGnTypes.WebImport
                || gnType == ZENVIVOGnTypes.WebExport
                || gnType == ZENVIVOGnTypes.Copy
                || gnType == ZENVIVOGnTypes.FileImport
                || gnType == ZENVIVOGnTypes.FileExport
                || gnType == ZENVIVOGnTypes.ExcelImport;
        }
        /// <summary>
        /// True only for the two worksheet gn types.
        /// </summary>
        private static bool IsSheetEditPropertiesGnType(ZENVIVOGnTypes gnType)
        {
            return gnType == ZENVIVOGnTypes.Worksheet
                || gnType == ZENVIVOGnTypes.WorksheetWithDic;
        }
        /// <summary>
        /// Returns null for blank input or any deserialization exception, so callers test for null
        /// instead of catching.
        /// </summary>
        private static ZenviVoDicValue DeserializeDicValue(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return JsonConvert.DeserializeObject<ZenviVoDicValue>(json);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Same contract as DeserializeDicValue: blank or unparsable JSON gives null. Input whose
        /// root is not an object also gives null, because JObject.Parse throws on it.
        /// </summary>
        private static JObject DeserializeJsonObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return JObject.Parse(json);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Rolls a dictionary's values back to a snapshot. Values whose codes appear in
        /// NewValuesCode are removed first, and each OldValues entry is then merged into a
        /// remaining value or added. For example, with NewValuesCode ["A"], current values [A, B]
        /// and old values [A, C], where B has LoadedValCode "C": A is removed and a clone of the
        /// old A is added, and the old C is copied onto B.
        /// </summary>
        private static bool RestoreDictionaryValuesOperationState(ZenviVoDictionary dictionary, string stateJson, out string errorMessage)
        {
            errorMessage = null;
            if (dictionary == null)
            {
                errorMessage = "Не задан справочник для восстановления значений.";
                return false;
            }
            JObject state = DeserializeJsonObject(stateJson);
            if (state == null)
            {
                errorMessage = "Не удалось прочитать снимок операции редактирования значений справочника.";
                return false;
            }
            JToken oldValuesToken = state["OldValues"];
            JToken newValuesToken = state["NewValuesCode"];
            // Failure comes only when both keys are missing. If just one is missing, the routine
            // still runs with an empty list or an empty set of codes.
            if (oldValuesToken == null && newValuesToken == null)
            {
                errorMessage = "В снимке операции отсутствуют данные для восстановления значений справочника.";
                return false;
            }
            List<ZenviVoDicValue> oldValues; 
            try
            {
                // A missing or JSON-null OldValues gives an empty list, so only the removal step
                // has any effect.
                oldValues = oldValuesToken == null || oldValuesToken.Type == JTokenType.Null
                    ? new List<ZenviVoDicValue>()
                    : oldValuesToken.ToObject<List<ZenviVoDicValue>>();
            }
            catch (Exception ex)
            {
                errorMessage = "Не удалось прочитать исходные значения справочника: " + ex.Message;
                return false;
            }
            // Codes compare case-insensitively, and null or blank entries are skipped. If
            // NewValuesCode is not a JSON array, the set stays empty and nothing is removed.
            HashSet<string> newCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (newValuesToken is JArray newValuesArray)
            {
                foreach (JToken token in newValuesArray)
                {
                    string valueCode = token == null || token.Type == JTokenType.Null
                        ? null
                        : Convert.ToString(token);
                    if (!string.IsNullOrWhiteSpace(valueCode)) newCodes.Add(valueCode);
                }
            }
            // A null Values list is replaced with an empty one so that the loops below and the Add
            // call can run.
            if (dictionary.Values == null) dictionary.Values = new List<ZenviVoDicValue>();
            // The loop runs backwards so that RemoveAt does not shift entries that have not been
            // checked yet.
            for (int i = dictionary.Values.Count - 1; i >= 0; i--)
            { 
                ZenviVoDicValue value = dictionary.Values[i];
                if (value != null && newCodes.Contains(value.ValCode)) dictionary.Values.RemoveAt(i);
            }
            foreach (ZenviVoDicValue oldValue in oldValues.Where(value => value != null))
            {
                // A remaining value matches an old value when its ValCode, LoadedValCode or
                // LastValCode equals the old ValCode, ignoring case. The first match in list order
                // is used.
                ZenviVoDicValue restoredValue = dictionary.Values.FirstOrDefault(value =>
                    value != null && (string.Equals(value.ValCode, oldValue.ValCode, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(value.LoadedValCode, oldValue.ValCode, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(value.LastValCode, oldValue.ValCode, StringComparison.OrdinalIgnoreCase)));
                if (restoredValue == null)
                {
                    // When nothing matches, a clone is added, so the snapshot object itself does
                    // not end up in the dictionary.
                    dictionary.Values.Add(oldValue.Clone());
                }
                else
                {
                    // oldValue.Copy is called with the existing value, and IsTablesConfigured is
                    // then set from the old value on its own line.
                    oldValue.Copy(restoredValue);
                    restoredValue.IsTablesConfigured = oldValue.IsTablesConfigured;
                }
            }
            return true;
        }
    }
}
