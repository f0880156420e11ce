/*
 * Operation handlers that change an area's dictionary set, a dictionary's axis position, and a
 * measure's data format or header indent. Each handler resolves the area code, finds the area and
 * validates JSON input. If nothing would change, it returns Cancelled; otherwise it mutates the
 * area and returns Ok with the edited object marked by SetAreaLikeEditedObjectOutput plus its own
 * fields. The shared helpers check measures and formula text, normalize types, size AttrVals and
 * compute sort numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ElveBex.DraroTro;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    /// <summary>
    /// Обработчики операций состава и размещения справочников области, формата и отступа
    /// переменной, а также общие проверки переменных области.
    /// </summary>
    public static partial class MShGnOperationsRegistrar
    {
        #region ExecuteDefineAreaDictionaries

        /// <summary>
        /// Replaces the area's explicit dictionary list with the codes in the input array
        /// "areaDictionaries". On a UI launch without that array, a dialog picks them instead.
        /// Duplicates, unknown codes and exceeding capacity fail, and an unchanged set is
        /// Cancelled.
        /// </summary>
        private static MShOperationResult ExecuteDefineAreaDictionariesOperation(MShOperationExecutionContext context)
        {
            string gnCode = ResolveGnCode(context, "gnCode", "objectDescription", "objCode");
            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код области данных для определения справочников.", "Некорректные аргументы операции.");

            // Both objects are needed: the general value supplies the available dictionaries and
            // the display name, and the MShArea object is the one mutated.
            MShDicValue areaValue = FindGeneralValueByCode(gnCode);
            MShArea area = FindAreaByCode(gnCode);
            if (areaValue == null || area == null)
                return MShOperationResult.Fail("Не найдена область данных с кодом '" + gnCode + "'.");

            List<MShDicValue> availableDictionaries;
            string errorMessage;
            if (!TryGetAvailableAreaDictionaries(areaValue, out availableDictionaries, out errorMessage))
                return MShOperationResult.Fail(errorMessage, "Не удалось получить справочники области.");

            // This snapshot preselects items in the dialog and is the baseline for the no-change
            // check; a null list becomes empty.
            List<MShDicValue> currentDictionaries = CloneAreaDictionaryValues(area.Dictionaries) ?? new List<MShDicValue>();
            JToken dictionariesToken = context?.InputData == null ? null : context.InputData.GetValue("areaDictionaries", StringComparison.OrdinalIgnoreCase);
            List<string> requestedCodes = new List<string>();

            // The dialog opens only when the key is missing or null and the launch source is UI.
            // From any other source, a missing key fails at the array check below.
            if ((dictionariesToken == null || dictionariesToken.Type == JTokenType.Null) &&
                context?.Request != null && context.Request.Source == MShOperationLaunchSource.UI)
            {
                // Интерактивный запуск без состава: пользователь выбирает справочники в диалоге.
                List<string> chosen = MShOperationUiService.ChooseItems(
                    "Определение справочников",
                    "Отметьте справочники области данных '" + (areaValue.ValName ?? gnCode) + "':",
                    availableDictionaries.Select(item => new KeyValuePair<string, string>(item.ValCode, string.IsNullOrWhiteSpace(item.ValName) ? item.ValCode : item.ValName)),
                    currentDictionaries.Select(item => item.ValCode));
                // Only null means cancel. An empty selection continues as an empty dictionary
                // list.
                if (chosen == null)
                    return MShOperationResult.Cancelled("Определение справочников области данных отменено пользователем.");
                requestedCodes.AddRange(chosen);
            }
            else
            {
                JArray dictionariesArray = dictionariesToken as JArray;
                if (dictionariesArray == null)
                    return MShOperationResult.Fail("Параметр areaDictionaries должен быть массивом кодов справочников.", "Некорректные аргументы операции.");

                for (int i = 0; i < dictionariesArray.Count; i++)
                {
                    string dictionaryCode;
                    if (!TryGetAreaDictionaryCode(dictionariesArray[i], out dictionaryCode))
                        return MShOperationResult.Fail("areaDictionaries[" + i + "] не содержит кода справочника.", "Некорректные аргументы операции.");
                    // Duplicates are found case-insensitively, so ["Reg", "REG"] fails at index 1.
                    if (requestedCodes.Contains(dictionaryCode, StringComparer.OrdinalIgnoreCase))
                        return MShOperationResult.Fail("Справочник '" + dictionaryCode + "' указан в areaDictionaries повторно.", "Некорректные аргументы операции.");
                    requestedCodes.Add(dictionaryCode);
                }
            }

            List<MShDicValue> requestedDictionaries = new List<MShDicValue>();
            foreach (string dictionaryCode in requestedCodes)
            {
                // Codes are matched case-insensitively and the requested order is kept. The output
                // therefore uses the available value's ValCode spelling, not the input's.
                MShDicValue dictionaryValue = availableDictionaries.FirstOrDefault(item => string.Equals(item.ValCode, dictionaryCode, StringComparison.OrdinalIgnoreCase));
                if (dictionaryValue == null)
                    return MShOperationResult.Fail("Справочник '" + dictionaryCode + "' не найден среди справочников, доступных для области данных.", "Некорректные аргументы операции.");
                requestedDictionaries.Add(dictionaryValue);
            }

            // Служебный справочник показателей занимает место на своей оси.
            int capacity = 2 * MShArea.MaxDictionariesPerAxis - (AreaContainsAxisDictionary(area, Properties.Settings.Default.MeasuresCode) ? 1 : 0);
            // The limit per axis is doubled for both axes and reduced by one when measures already
            // occupy a slot. If the per-axis limit were 5, capacity would be 10, or 9 with
            // measures.
            if (requestedDictionaries.Count > capacity)
                return MShOperationResult.Fail("В области данных можно разместить не более " + capacity + " справочников (не более " + MShArea.MaxDictionariesPerAxis + " измерений на оси с учетом показателей).", "Некорректные аргументы операции.");

            // The comparison runs before assignment, so a Cancelled result leaves the area
            // untouched.
            if (AreAreaDictionaryValuesEqual(currentDictionaries, requestedDictionaries))
                return MShOperationResult.Cancelled("Состав справочников области данных не изменился.");

            area.Dictionaries = requestedDictionaries;

            JObject output = new JObject();
            SetAreaLikeEditedObjectOutput(output, gnCode);
            output["areaDictionaries"] = new JArray(requestedDictionaries.Select(item => item.ValCode));
            return MShOperationResult.Ok("", output);
        }

        #endregion ExecuteDefineAreaDictionaries
        #region ExecuteMoveAreaDictionary

        /// <summary>
        /// Moves one dictionary to axis X or Y, after a given dictionary or, with an empty anchor,
        /// passing null to MoveDic. The result reports the actual axis and index reached.
        /// </summary>
        private static MShOperationResult ExecuteMoveAreaDictionaryOperation(MShOperationExecutionContext context)
        {
            string gnCode = ResolveGnCode(context, "gnCode", "objectDescription", "objCode");
            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код области данных для перемещения справочника.", "Некорректные аргументы операции.");

            MShArea area = FindAreaByCode(gnCode);
            if (area == null)
                return MShOperationResult.Fail("Не найдена область данных с кодом '" + gnCode + "'.");

            bool isX;
            string dicCode;
            string afterDicCode;
            if (!TryParseAreaDictionaryMoveArgument(context?.InputData, out isX, out dicCode, out afterDicCode))
                return MShOperationResult.Fail("Не задана корректная структура areaDictionaryMove (Item1 - ось X, Item2 - код справочника, Item3 - код предшествующего справочника).", "Некорректные аргументы операции.");

            // Служебный справочник показателей не входит в явный состав, но размещается так же.
            bool isMeasuresDictionary = string.Equals(dicCode, Properties.Settings.Default.MeasuresCode, StringComparison.OrdinalIgnoreCase);
            // The measures dictionary is exempt from the explicit-list check but must still sit on
            // an axis. Any other dictionary must pass both checks.
            if ((!isMeasuresDictionary && !AreaContainsExplicitDictionary(area, dicCode)) || !AreaContainsAxisDictionary(area, dicCode))
                return MShOperationResult.Fail("Справочник '" + dicCode + "' не входит в состав справочников области данных. Состав изменяется операцией определения справочников.", "Некорректные аргументы операции.");

            if (!string.IsNullOrWhiteSpace(afterDicCode))
            {
                // The anchor must be found (IX ≥ 0) and lie on the target axis.
                var afterPosition = area.GetDicPosition(afterDicCode);
                if (afterPosition.IX < 0 || afterPosition.IsX != isX)
                    return MShOperationResult.Fail("Справочник '" + afterDicCode + "', после которого выполняется вставка, не найден на целевой оси.", "Некорректные аргументы операции.");
            }

            // Capacity is checked before the move, so a failure leaves the area unchanged.
            if (!area.CanMoveDictionaryToAxis(isX, dicCode))
                return MShOperationResult.Fail("На целевой оси уже размещено " + MShArea.MaxDictionariesPerAxis + " измерений.", "Перемещение справочника невозможно.");

            // Positions are taken before and after the MoveDic assignment. If axis and index
            // match, Cancelled is returned even though the setter has already run.
            var before = area.GetDicPosition(dicCode);
            area.MoveDic = (isX, dicCode, string.IsNullOrWhiteSpace(afterDicCode) ? null : afterDicCode);
            var after = area.GetDicPosition(dicCode);
            if (after.IX < 0)
                return MShOperationResult.Fail("Справочник '" + dicCode + "' не удалось переместить.");
            if (after.IsX == before.IsX && after.IX == before.IX)
                return MShOperationResult.Cancelled("Положение справочника в области данных не изменилось.");

            JObject output = new JObject();
            SetAreaLikeEditedObjectOutput(output, gnCode);
            output["dicCode"] = dicCode;
            output["isX"] = after.IsX;
            output["positionIndex"] = after.IX;
            return MShOperationResult.Ok("", output);
        }

        #endregion ExecuteMoveAreaDictionary
        #region ExecuteDefineAreaMeasureDataFormat

        /// <summary>
        /// Patches one measure's data format. The "measIdnt" input names the measure and the
        /// "measDataFormat" object is merged onto a copy of its current format.
        /// </summary>
        private static MShOperationResult ExecuteDefineAreaMeasureDataFormatOperation(MShOperationExecutionContext context)
        {
            string gnCode = ResolveGnCode(context, "gnCode", "objectDescription", "objCode");
            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код области данных для определения формата переменной.", "Некорректные аргументы операции.");

            MShArea area = FindAreaByCode(gnCode);
            if (area == null)
                return MShOperationResult.Fail("Не найдена область данных с кодом '" + gnCode + "'.");

            string measIdnt = GetOptionalString(context?.InputData, "measIdnt");
            if (!TryGetExistingAreaMeasureForFormulaOperation(area, measIdnt, out MShDicValue measure, out string measureError))
                return MShOperationResult.Fail(measureError, "Некорректные аргументы операции.");

            JToken formatToken = context?.InputData == null ? null : context.InputData.GetValue("measDataFormat", StringComparison.OrdinalIgnoreCase);
            // Arrays, strings and null are rejected; only a JSON object is accepted as the patch.
            if (formatToken == null || formatToken.Type != JTokenType.Object)
                return MShOperationResult.Fail("Не задан объект MShMeasDataFormat для определения формата переменной.", "Некорректные аргументы операции.");

            // The current format is copied before patching, and the two are compared so that an
            // empty or identical patch ends as Cancelled.
            MShMeasDataFormat current = CloneMeasDataFormat(area.GetMeasDataFormat(measIdnt));
            MShMeasDataFormat patched = MergeJsonPatch(current, formatToken);
            if (AreMeasDataFormatsEqual(current, patched))
                return MShOperationResult.Cancelled("Изменения формата данных переменной отсутствуют.");

            area.SetMeasDataFormat(measIdnt, patched);

            JObject output = new JObject();
            SetAreaLikeEditedObjectOutput(output, gnCode);
            output["measIdnt"] = measIdnt;
            return MShOperationResult.Ok("", output);
        }

        #endregion ExecuteDefineAreaMeasureDataFormat
        #region ExecuteSetAreaMeasureHeaderLevel

        /// <summary>
        /// Sets a measure's header indent. The result returns both the new and the old level.
        /// </summary>
        private static MShOperationResult ExecuteSetAreaMeasureHeaderLevelOperation(MShOperationExecutionContext context)
        {
            string gnCode = ResolveGnCode(context, "gnCode", "objectDescription", "objCode");
            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код области данных для установки отступа переменной.", "Некорректные аргументы операции.");

            MShArea area = FindAreaByCode(gnCode);
            if (area == null)
                return MShOperationResult.Fail("Не найдена область данных с кодом '" + gnCode + "'.");

            string measIdnt = GetOptionalString(context?.InputData, "measIdnt");
            if (!TryGetExistingAreaMeasureForFormulaOperation(area, measIdnt, out MShDicValue measure, out string measureError))
                return MShOperationResult.Fail(measureError, "Некорректные аргументы операции.");

            int headLevel;
            // Zero is allowed; a missing, non-integer or negative value such as -1 fails.
            if (!TryGetInteger(context?.InputData, "headLevel", out headLevel) || headLevel < 0)
                return MShOperationResult.Fail("headLevel должен быть неотрицательным целым числом.", "Некорректные аргументы операции.");

            int oldHeadLevel = area.GetMeasHeadLevel(measIdnt);
            if (oldHeadLevel == headLevel)
                return MShOperationResult.Cancelled("Отступ в заголовке переменной не изменился.");

            area.SetMeasHeadLevel(measIdnt, headLevel);

            JObject output = new JObject();
            SetAreaLikeEditedObjectOutput(output, gnCode);
            output["measIdnt"] = measIdnt;
            output["headLevel"] = headLevel;
            output["oldHeadLevel"] = oldHeadLevel;
            return MShOperationResult.Ok("", output);
        }

        #endregion ExecuteSetAreaMeasureHeaderLevel
        #region Area measures

        /// <summary>
        /// Переменная должна быть активной (не удаленной) переменной этой области; идентификатор
        /// сравнивается без учета регистра.
        /// </summary>
        private static bool TryGetExistingAreaMeasureForFormulaOperation(MShArea area, string measIdnt, out MShDicValue measure, out string errorMessage)
        {
            measure = null;
            errorMessage = null;
            if (area == null || string.IsNullOrWhiteSpace(measIdnt))
            {
                errorMessage = "Не задан идентификатор переменной области данных.";
                return false;
            }

            // A null MeasuresValues counts as empty and deleted measures are skipped. Only the
            // input is trimmed, so " m1 " matches a stored "M1".
            measure = (area.MeasuresValues ?? new List<MShDicValue>()).FirstOrDefault(value =>
                value != null &&
                value.State != (int)MShState.deleted &&
                string.Equals(value.GetMeasIdnt(), measIdnt.Trim(), StringComparison.OrdinalIgnoreCase));
            if (measure == null)
            {
                errorMessage = "Переменная '" + measIdnt + "' не найдена среди переменных области данных '" + area.ObjCode + "'.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Расчетное выражение начинается с '=', ссылается на переменные точными идентификаторами (без
        /// фигурных скобок) и должно иметь сбалансированные скобки и кавычки;
        /// постоянное значение и конструкция HIERARCHY/ИЕРАРХИЯ передаются без '='. Текст
        /// нормализуется обрезкой пробелов по краям.
        /// </summary>
        private static bool TryValidateAreaMeasureFormula(MShArea area, string measIdnt, string formula, out string normalizedFormula, out string errorMessage)
        {
            // Trimming happens before any check, and normalizedFormula is set even when validation
            // fails.
            normalizedFormula = formula == null ? null : formula.Trim();
            errorMessage = null;
            if (string.IsNullOrWhiteSpace(normalizedFormula))
            {
                errorMessage = "текст формулы не задан.";
                return false;
            }

            // This check runs before the '=' test, so it also applies to text that is not a
            // formula.
            if (AreaHierarchyFormulaPrefixRegex.IsMatch(normalizedFormula) && !IsHierarchyFormulaText(normalizedFormula))
            {
                errorMessage = "конструкция HIERARCHY/ИЕРАРХИЯ допускает только вид HIERARCHY или HIERARCHY{SUM|AVERAGE|MAX|MIN}.";
                return false;
            }

            // Constant values skip the syntax checks and are returned as trimmed text.
            if (!normalizedFormula.StartsWith("=", StringComparison.Ordinal))
                return true;

            if (normalizedFormula.Length == 1)
            {
                errorMessage = "после '=' отсутствует выражение.";
                return false;
            }

            Match wrappedVariable = AreaFormulaWrappedVariableRegex.Match(normalizedFormula);
            if (wrappedVariable.Success)
            {
                errorMessage = "переменная задается точным идентификатором без фигурных скобок: '" + wrappedVariable.Value + "'.";
                return false;
            }

            // A single left-to-right scan is made. Inside quotes everything up to the same quote
            // character is skipped, so ="a(" passes. In =(1+2], the ']' pops '(' and returns the
            // closing-bracket message.
            Stack<char> brackets = new Stack<char>();
            char quote = '\0';
            foreach (char symbol in normalizedFormula)
            {
                if (quote != '\0')
                {
                    if (symbol == quote) quote = '\0';
                    continue;
                }

                // A quote of the other kind inside a quoted string is plain text, so "it's" inside
                // double quotes is fine.
                if (symbol == '"' || symbol == '\'') quote = symbol;
                else if (symbol == '(' || symbol == '{' || symbol == '[') brackets.Push(symbol);
                else if (symbol == ')' || symbol == '}' || symbol == ']')
                {
                    char expected = symbol == ')' ? '(' : symbol == '}' ? '{' : '[';
                    if (brackets.Count == 0 || brackets.Pop() != expected)
                    {
                        errorMessage = "лишняя закрывающая скобка '" + symbol + "'.";
                        return false;
                    }
                }
            }

            if (quote != '\0')
            {
                errorMessage = "не закрыта кавычка " + quote + ".";
                return false;
            }

            // Peek names the innermost unclosed bracket, so =((1 reports '('.
            if (brackets.Count > 0)
            {
                errorMessage = "не закрыта скобка '" + brackets.Peek() + "'.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// BOOLEAN приводится к BOOL; пустое значение дает null.
        /// </summary>
        private static string NormalizeMeasureType(string measureType)
        {
            // For example, " boolean " gives "BOOL", " double" gives "DOUBLE", and whitespace
            // alone gives null.
            if (string.IsNullOrWhiteSpace(measureType)) return null;
            string normalized = measureType.Trim().ToUpperInvariant();
            return normalized == "BOOLEAN" ? "BOOL" : normalized;
        }

        private static bool IsSupportedMeasureType(string measureType)
        {
            // The comparison is ordinal, so input must already be normalized to upper case; null
            // is not supported.
            return measureType != null && SupportedMeasureTypes.Contains(measureType);
        }

        /// <summary>
        /// Unlike ListObjectTypeValues, this set also accepts DECIMAL.
        /// </summary>
        private static readonly HashSet<string> SupportedMeasureTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "TEXT", "INTEGER", "LONG", "DOUBLE", "DECIMAL", "DATE", "BOOL", "RELATION"
        };

        /// <summary>
        /// The array only grows. Null gets a new array, a shorter one is enlarged keeping its
        /// values, and a longer one is left as is.
        /// </summary>
        private static void EnsureMeasureArrayLength(MShDicValue value, int length)
        {
            if (value == null) return;
            if (value.AttrVals == null)
            {
                value.AttrVals = new object[length];
                return;
            }

            if (value.AttrVals.Length < length)
            {
                object[] attrVals = value.AttrVals;
                // Array.Resize creates a new array, so it has to be assigned back to the property.
                Array.Resize(ref attrVals, length);
                value.AttrVals = attrVals;
            }
        }

        /// <summary>
        /// Новые и удаленные переменные сохраняют свое состояние; остальные помечаются
        /// измененными в основной таблице и таблице атрибутов.
        /// </summary>
        private static void MarkMeasureValueEdited(MShDicValue value)
        {
            if (value == null) return;
            value.SetEditionState(1);
            value.SetEditionState(2);
        }

        /// <summary>
        /// Следующий номер сортировки: наибольший номер активных переменных плюс 10.
        /// </summary>
        private static long GetNextMeasureSortNumber(List<MShDicValue> values)
        {
            // Only non-deleted values whose AttrVals[8] parses as a long are counted. With none,
            // the result is 10; sort numbers 10 and 30 give 40. Since the maximum starts at 0,
            // negative numbers never win.
            long maxSortNumber = 0L;
            foreach (MShDicValue value in values ?? new List<MShDicValue>())
            {
                long sortNumber;
                if (value != null && value.State != (int)MShState.deleted && value.AttrVals != null && value.AttrVals.Length > 8 &&
                    long.TryParse(Convert.ToString(value.AttrVals[8]), out sortNumber) && sortNumber > maxSortNumber)
                    maxSortNumber = sortNumber;
            }

            return maxSortNumber + 10L;
        }

        private static long GetChangeSortNumber(JObject change, long defaultSortNumber)
        {
            // A missing key or JSON null gives the default. Any other token goes through
            // Value<long>, which throws if it cannot be converted.
            JToken token = change == null ? null : change.GetValue("sortNumber", StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null) return defaultSortNumber;
            return token.Value<long>();
        }

        private static (bool, string, long)[] CreateEmptyHierarchyLinks(int count)
        {
            (bool, string, long)[] links = new (bool, string, long)[Math.Max(0, count)];
            for (int i = 0; i < links.Length; i++)
                links[i] = (false, null, -1L);
            return links;
        }

        /// <summary>
        /// Поле меняется только если оно передано. Пустое значение очищает атрибут, кроме
        /// обязательного поля, которое в этом случае сохраняет текущее значение.
        /// </summary>
        private static void ApplyOptionalMeasureString(JObject change, string propertyName, MShDicValue target, int attributeIndex, bool required)
        {
            // Key presence is checked case-insensitively; an absent key leaves the attribute
            // unchanged.
            if (change == null || target == null || change.GetValue(propertyName, StringComparison.OrdinalIgnoreCase) == null) return;

            string value = GetOptionalString(change, propertyName);
            if (string.IsNullOrWhiteSpace(value))
            {
                if (!required) target.AttrVals[attributeIndex] = null;
                return;
            }

            // AttrVals must already reach attributeIndex, for example after
            // EnsureMeasureArrayLength. The stored text is trimmed.
            target.AttrVals[attributeIndex] = value.Trim();
        }

        #endregion Area measures
    }
}
