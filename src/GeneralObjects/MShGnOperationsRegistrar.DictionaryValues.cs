/*
 * Builds undo records and applies edits for operations on user dictionaries and general objects.
 * Before a cascading delete, a recursive walk collects a root general object and its non-deleted
 * descendants. The dictionaries, sheets, areas and measures that depend on them are then
 * serialized into one compact JSON state. Each of the three edit operations resolves a host model,
 * a target code and a dictionary, applies its change, and returns an execution state whose restore
 * JSON records what existed before. Direct value edits are parsed and validated by
 * TryParseDictionaryValuesInput, and file loads come from a dialog that does not write into the
 * dictionary. Both then pass through TryApplyDictionaryValuesInput.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElveBex.DraroTro;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Returns a compact JSON object tagged "GnDeleteCascade" with four arrays: dictionary,
        /// sheet, area and measure snapshots. The arrays cover everything reachable from
        /// rootGnCode, read from the global development repository. Each snapshot is keyed by code,
        /// and the case-insensitive sets below keep each code from being recorded twice when
        /// several cascade values share it.
        /// </summary>
        private static string CaptureGnDeleteOperationStateJson(string rootGnCode)
        {
            DraroTro.MSHGeneralObjects general = Globals.ThisAddIn.RepositoryDev.Model.General;
            // The list is in post-order, children before their parent, so snapshots follow the
            // same order.
            List<DraroTro.MShDicValue> gnValues = GetGnDeleteCascadeValues(general, rootGnCode);

            JObject oldStateToken = new JObject();
            oldStateToken["StateType"] = "GnDeleteCascade";
            oldStateToken["RootGnCode"] = rootGnCode;

            JArray dictionarySnapshots = new JArray();
            JArray sheetSnapshots = new JArray();
            JArray areaSnapshots = new JArray();
            // Measures are gathered as cloned objects and serialized in one step at the end,
            // unlike the other three, which are built as JTokens as they are found.
            List<DraroTro.MShDicValue> measureSnapshots = new List<DraroTro.MShDicValue>();

            HashSet<string> addedDictionaryCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> addedSheetObjCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> addedAreaCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> addedMeasureCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (DraroTro.MShDicValue gnValue in gnValues)
            {
                if (gnValue == null)
                    continue;

                // Values whose type cannot be determined add nothing to the snapshot.
                MSHGnTypes? gnType = GetGnType(gnValue);
                if (!gnType.HasValue)
                    continue;

                // Attributes and hierarchies contribute their parent dictionary, cloned so later
                // edits to the live dictionary do not change the snapshot. For example, two
                // attributes of dictionary D record D once, because the second Add into
                // addedDictionaryCodes returns false.
                if (gnType.Value == MSHGnTypes.DicAttribute || gnType.Value == MSHGnTypes.UserHierarchy)
                {
                    string dictionaryCode = gnValue.GetGnParent();
                    // The short-circuit order matters: the code is marked as added before the
                    // lookup, so a code missing from Dictionaries is also not looked up again.
                    if (!string.IsNullOrWhiteSpace(dictionaryCode)
                        && addedDictionaryCodes.Add(dictionaryCode)
                        && Globals.ThisAddIn.RepositoryDev.Model.Dictionaries.TryGetValue(dictionaryCode, out DraroTro.MShDictionary dictionarySnapshot)
                        && dictionarySnapshot != null)
                    {
                        dictionarySnapshots.Add(new JObject
                        {
                            ["DictionaryCode"] = dictionaryCode,
                            ["Dictionary"] = JToken.FromObject(dictionarySnapshot.Clone())
                        });
                    }
                }

                // Workbooks and worksheets, with or without a dictionary, contribute every sheet
                // they return. Sheets without an ObjCode are skipped, and a sheet shared by
                // several values is stored once.
                if (gnType.Value == MSHGnTypes.Workbook
                    || gnType.Value == MSHGnTypes.WorkbookWithDic
                    || gnType.Value == MSHGnTypes.Worksheet
                    || gnType.Value == MSHGnTypes.WorksheetWithDic)
                {
                    List<MShSheet> sheets = gnValue.GetGnSheets();
                    if (sheets != null)
                    {
                        foreach (MShSheet sheet in sheets)
                        {
                            if (sheet == null || string.IsNullOrWhiteSpace(sheet.ObjCode) || !addedSheetObjCodes.Add(sheet.ObjCode))
                                continue;

                            sheetSnapshots.Add(JToken.FromObject(sheet));
                        }
                    }
                }

                // Areas and table data are keyed by their own ValCode. Each entry stores the area
                // and its next-area code, or JSON null for either one that is missing.
                if ((gnType.Value == MSHGnTypes.Area || gnType.Value == MSHGnTypes.TableData)
                    && !string.IsNullOrWhiteSpace(gnValue.ValCode)
                    && addedAreaCodes.Add(gnValue.ValCode))
                {
                    (DraroTro.MShArea area, string nextAreaCode) areaState = gnValue.Area;
                    areaSnapshots.Add(new JObject
                    {
                        ["GnCode"] = gnValue.ValCode,
                        ["Area"] = areaState.area != null ? JToken.FromObject(areaState.area) : JValue.CreateNull(),
                        ["NextAreaCode"] = areaState.nextAreaCode != null ? new JValue(areaState.nextAreaCode) : JValue.CreateNull()
                    });

                    // Every measure in the model is scanned, and those whose area code equals this
                    // value's code are cloned into the snapshot.
                    foreach (DraroTro.MShDicValue measure in Globals.ThisAddIn.RepositoryDev.Model.Measures.Values)
                    {
                        if (measure == null || string.IsNullOrWhiteSpace(measure.ValCode) || !gnValue.ValCode.Equals(measure.GetMeasAreaCode()))
                            continue;

                        if (addedMeasureCodes.Add(measure.ValCode))
                            measureSnapshots.Add(measure.Clone());
                    }
                }
            }

            oldStateToken["DictionarySnapshots"] = dictionarySnapshots;
            oldStateToken["SheetSnapshots"] = sheetSnapshots;
            oldStateToken["AreaSnapshots"] = areaSnapshots;
            oldStateToken["MeasureSnapshots"] = JToken.FromObject(measureSnapshots);
            // Formatting.None keeps the state on one line, so it can be stored as a string value.
            return oldStateToken.ToString(Formatting.None);
        }

        /// <summary>
        /// Starts a fresh visited set for each call, so separate cascades do not affect each other.
        /// </summary>
        private static List<DraroTro.MShDicValue> GetGnDeleteCascadeValues(MSHGeneralObjects general, string rootGnCode)
        {
            List<DraroTro.MShDicValue> result = new List<DraroTro.MShDicValue>();
            HashSet<string> visitedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddGnDeleteCascadeValue(general, rootGnCode, visitedCodes, result);
            return result;
        }

        /// <summary>
        /// Adds gnCode and its descendants to result in post-order. For example, root A with
        /// children B and C (in that order in Values), where B has child D, yields D, B, C, A. The
        /// visited set stops recursion on repeated or cyclic parent links, and blank codes or a
        /// missing general model add nothing.
        /// </summary>
        private static void AddGnDeleteCascadeValue(
            MSHGeneralObjects general,
            string gnCode,
            HashSet<string> visitedCodes,
            List<DraroTro.MShDicValue> result)
        {
            if (general == null || general.Values == null || string.IsNullOrWhiteSpace(gnCode) || !visitedCodes.Add(gnCode))
                return;

            // The first value with a matching code is taken, compared case-insensitively. The root
            // itself is included even if its state is Deleted; only children are filtered by
            // state.
            DraroTro.MShDicValue rootValue = general.Values.Find(v => v != null && string.Equals(v.ValCode, gnCode, StringComparison.OrdinalIgnoreCase));
            if (rootValue == null)
                return;

            // Children are collected into a list before recursing, so the scan of Values is
            // complete before deeper calls run.
            List<DraroTro.MShDicValue> children = general.Values
                .Where(v => v != null
                    && v.State != MShDicValue.DicValueState.Deleted
                    && string.Equals(v.GetGnParent(), gnCode, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (DraroTro.MShDicValue child in children)
                AddGnDeleteCascadeValue(general, child.ValCode, visitedCodes, result);

            // Adding the root after its children places dependents ahead of the objects they hang
            // from.
            result.Add(rootValue);
        }

        /// <summary>
        /// Applies a JSON patch of dictionary properties to the dictionary named by gnCode and
        /// syncs the result into its General entry. It returns a restore state holding the old
        /// dictionary JSON and the old General value JSON.
        /// </summary>
        private static MShOperationResult ExecuteEditDictionaryPropertiesOperation(MShOperationExecutionContext context)
        {
            // A host supplied in the context wins; otherwise the global development repository is
            // used.
            DraroTro.MShFullModel host = context != null && context.Host is DraroTro.MShFullModel fullModelHost
                ? fullModelHost
                : Globals.ThisAddIn.RepositoryDev;
            if (host == null || host.Model == null || host.Model.Dictionaries == null)
                return MShOperationResult.Fail("Не удалось определить репозиторий для редактирования свойств справочника.");

            // The "gnCode" input takes priority over the target's ObjectId, which is only used
            // when the input is blank.
            string gnCode = GetOptionalString(context == null ? null : context.InputData, "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) && context != null && context.Target != null)
                gnCode = context.Target.ObjectId;
            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код справочника для редактирования свойств.", "Некорректные аргументы операции.");

            JToken dictionaryPropertiesToken = context == null || context.InputData == null ? null : context.InputData["dictionaryProperties"];
            if (dictionaryPropertiesToken == null || dictionaryPropertiesToken.Type != JTokenType.Object)
                return MShOperationResult.Fail("Не передан объект dictionaryProperties для редактирования свойств справочника.", "Некорректные аргументы операции.");

            // Dictionary lookup happens before any change, so a bad code fails without side
            // effects.
            if (!host.Model.Dictionaries.TryGetValue(gnCode, out DraroTro.MShDictionary dictionary) || dictionary == null)
                return MShOperationResult.Fail("Не найден пользовательский справочник \"" + gnCode + "\".");

            DraroTro.MShDictionary updatedDictionary;
            try
            {
                // The patch is applied to a clone, so a deserialization failure leaves the stored
                // dictionary untouched. ObjectCreationHandling.Replace makes Json.NET build new
                // objects and collections for patched members instead of adding into the existing
                // ones.
                updatedDictionary = dictionary.Clone();
                JsonConvert.PopulateObject(
                    dictionaryPropertiesToken.ToString(Formatting.None),
                    updatedDictionary,
                    new JsonSerializerSettings
                    {
                        ObjectCreationHandling = ObjectCreationHandling.Replace
                    });
            }
            catch (Exception ex)
            {
                return MShOperationResult.Fail(ex.ToString(), "Не удалось применить patch свойств справочника.");
            }

            if (updatedDictionary == null)
                return MShOperationResult.Fail("Не удалось применить patch свойств справочника.");

            DraroTro.MShDicValue dictionaryGeneralValue = host.Model.General == null || host.Model.General.Values == null
                ? null
                : host.Model.General.Values.Find(value => value != null && string.Equals(value.ValCode, gnCode, StringComparison.OrdinalIgnoreCase));
            if (dictionaryGeneralValue == null)
                return MShOperationResult.Fail("Не найден объект справочника в General.Values: \"" + gnCode + "\".");

            // A caller may supply the prior state. Otherwise the dictionary is serialized here,
            // before Copy below changes anything.
            string oldDictionaryPropertiesJson = GetOptionalString(context == null ? null : context.InputData, "oldDictionaryPropertiesJson");
            if (string.IsNullOrWhiteSpace(oldDictionaryPropertiesJson))
                oldDictionaryPropertiesJson = JsonConvert.SerializeObject(dictionary);

            // Captured before the sync so the restore state holds the General entry as it was.
            string oldGeneralValueJson = dictionaryGeneralValue.GetJson();

            // Forces the code back to gnCode, so a patch that sets ObjCode cannot move the
            // dictionary to another code.
            updatedDictionary.ObjCode = gnCode;
            // Copy receives the stored dictionary, and the sync below reads that stored instance,
            // not the clone.
            updatedDictionary.Copy(dictionary);

            MShError syncError = host.Model.General.SyncDictionaryPropertyToGeneral(dictionary);
            // A sync error with ErrCode 0 is treated as success.
            if (syncError != null && syncError.ErrCode != 0)
                return MShOperationResult.Fail(syncError.ErrMessage, "Не удалось перенести свойства справочника в General.");

            JObject oldStateToken = new JObject();
            oldStateToken["StateType"] = "DictionaryProperties";
            oldStateToken["DictionaryJson"] = oldDictionaryPropertiesJson;
            oldStateToken["GeneralValueJson"] = oldGeneralValueJson;

            JObject executionState = new JObject();
            executionState["editedGnCode"] = gnCode;
            executionState["editedGnType"] = Convert.ToInt32(MSHGnTypes.UserDictionary);
            executionState["editedGnTypeName"] = GetGnTypeName(MSHGnTypes.UserDictionary);
            executionState["dictionaryPropertiesRestoreJson"] = oldStateToken.ToString(Formatting.None);
            return MShOperationResult.Ok(string.Empty, executionState);
        }

        /// <summary>
        /// Replaces or merges the dictionary's values from a required "values" array and returns
        /// the old values and new codes as restore data. Unlike loading, it never opens a dialog.
        /// </summary>
        private static MShOperationResult ExecuteEditValuesOperation(MShOperationExecutionContext context)
        {
            DraroTro.MShFullModel host = context != null && context.Host is DraroTro.MShFullModel fullModelHost
                ? fullModelHost
                : Globals.ThisAddIn.RepositoryDev;
            if (host == null || host.Model == null || host.Model.Dictionaries == null)
                return MShOperationResult.Fail("Не удалось определить репозиторий для редактирования значений справочника.");

            string gnCode = GetOptionalString(context == null ? null : context.InputData, "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) && context != null && context.Target != null)
                gnCode = context.Target.ObjectId;
            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код справочника для редактирования значений.", "Некорректные аргументы операции.");

            if (!host.Model.Dictionaries.TryGetValue(gnCode, out DraroTro.MShDictionary dictionary) || dictionary == null)
                return MShOperationResult.Fail("Не найден пользовательский справочник \"" + gnCode + "\".");

            // A "values" key holding anything other than an array counts as missing.
            JArray valuesToken = context == null || context.InputData == null ? null : context.InputData["values"] as JArray;
            if (valuesToken == null)
                return MShOperationResult.Fail("Не передан обязательный массив values. Операция не открывает диалог и всегда получает значения на вход.", "Некорректные аргументы операции.");

            // context cannot be null here, because a null context already failed on the values
            // check. "replaceAll" defaults to false when it is absent or null.
            bool replaceAll = context.InputData.Value<bool?>("replaceAll") ?? false;
            // Calls launched from the UI are marked as UI-editor edits and are passed to the apply
            // step as such.
            bool uiEditorUsed = context != null
                && context.Request != null
                && context.Request.Source == MShOperationLaunchSource.UI;

            // The structure is normalized before parsing, because parsing reads AttrVals by
            // position in AttrList.
            dictionary.NormalizeValueStructure();

            List<DraroTro.MShDicValue> values;
            if (!TryParseDictionaryValuesInput(dictionary, valuesToken, out values, out string parseError))
                return MShOperationResult.Fail(parseError, "Некорректные значения справочника.");

            List<DraroTro.MShDicValue> oldValues;
            List<string> newValuesCode;
            string applyError;
            if (!TryApplyDictionaryValuesInput(dictionary, values, replaceAll, uiEditorUsed, out oldValues, out newValuesCode, out applyError))
                return MShOperationResult.Fail(applyError, "Не удалось применить значения справочника.");

            // If the apply step neither replaced nor added anything, the result is Cancelled
            // rather than Ok.
            if (oldValues.Count == 0 && newValuesCode.Count == 0)
                return MShOperationResult.Cancelled("Изменения значений справочника отсутствуют.");

            JObject oldStateToken = new JObject();
            oldStateToken["OldValues"] = JToken.FromObject(oldValues);
            oldStateToken["NewValuesCode"] = JToken.FromObject(newValuesCode);

            JObject executionState = new JObject();
            executionState["editedGnCode"] = gnCode;
            executionState["editedGnType"] = Convert.ToInt32(MSHGnTypes.UserDictionary);
            executionState["editedGnTypeName"] = GetGnTypeName(MSHGnTypes.UserDictionary);
            // The change count is the number of replaced or removed old values plus new codes. For
            // example, two old values and three new codes give 5.
            executionState["changedValuesCount"] = oldValues.Count + newValuesCode.Count;
            executionState["operationMode"] = uiEditorUsed ? "UI_EDITOR_VALUES_INPUT" : "AI_VALUES_PATCH";
            executionState["uiEditorUsed"] = uiEditorUsed;
            executionState["dictionaryValuesRestoreJson"] = oldStateToken.ToString(Formatting.None);
            return MShOperationResult.Ok(string.Empty, executionState);
        }

        /// <summary>
        /// Loads dictionary values from an external source through the values editor. An optional
        /// trimmed "filePath" overrides the source file. The loaded set replaces the current
        /// values, and the same restore data as a direct edit is returned.
        /// </summary>
        private static MShOperationResult ExecuteLoadValuesOperation(MShOperationExecutionContext context)
        {
            DraroTro.MShFullModel host = context != null && context.Host is DraroTro.MShFullModel fullModelHost
                ? fullModelHost
                : Globals.ThisAddIn.RepositoryDev;
            if (host == null || host.Model == null || host.Model.Dictionaries == null)
                return MShOperationResult.Fail("Не удалось определить репозиторий для загрузки значений справочника.");

            string gnCode = GetOptionalString(context == null ? null : context.InputData, "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) && context != null && context.Target != null)
                gnCode = context.Target.ObjectId;
            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код справочника для загрузки значений.", "Некорректные аргументы операции.");

            string filePathOverride = GetOptionalString(context == null ? null : context.InputData, "filePath");
            if (!string.IsNullOrWhiteSpace(filePathOverride))
                filePathOverride = filePathOverride.Trim();

            if (!host.Model.Dictionaries.TryGetValue(gnCode, out DraroTro.MShDictionary dictionary) || dictionary == null)
                return MShOperationResult.Fail("Не найден пользовательский справочник \"" + gnCode + "\".");

            dictionary.NormalizeValueStructure();

            List<DraroTro.MShDicValue> loadedValues = null;
            string loadStatus = null;
            int loadReturnCode;
            // Dialogs are suppressed unless the request came from the UI, including when context
            // or Request is null.
            bool suppressDialogs = !(context != null && context.Request != null && context.Request.Source == MShOperationLaunchSource.UI);
            using (MSHNavigator.GnDictionary.DicDVValuesEditor dialog = new MSHNavigator.GnDictionary.DicDVValuesEditor())
            {
                // The editor only prepares values and does not write them into the dictionary; the
                // apply step below does that. The using block disposes the editor once loading
                // finishes.
                dialog.ApplyToOriginalOnConfirm = false;
                dialog.DicDVValuesEditor_Init(host, dictionary);
                loadReturnCode = dialog.PrepareLoadedDictionaryValues(suppressDialogs, filePathOverride, out loadedValues, out loadStatus);
            }

            // Return code 9999 is reported as a cancellation, and the loader's status is used when
            // present. Any other nonzero code is reported as a failure.
            if (loadReturnCode == 9999)
                return MShOperationResult.Cancelled(string.IsNullOrWhiteSpace(loadStatus) ? "Загрузка справочника отменена пользователем." : loadStatus);

            if (loadReturnCode != 0)
                return MShOperationResult.Fail(string.IsNullOrWhiteSpace(loadStatus) ? "Ошибка загрузки значений справочника." : loadStatus, "Не удалось загрузить справочник.");

            if (loadedValues == null)
                return MShOperationResult.Fail("Загрузчик не вернул значения справочника.", "Не удалось загрузить справочник.");

            List<DraroTro.MShDicValue> oldValues;
            List<string> newValuesCode;
            string applyError;
            // The loaded values always replace the full set (replaceAll true) and are applied as
            // UI-editor input.
            if (!TryApplyDictionaryValuesInput(dictionary, loadedValues, true, true, out oldValues, out newValuesCode, out applyError))
                return MShOperationResult.Fail(applyError, "Не удалось применить загруженные значения справочника.");

            if (oldValues.Count == 0 && newValuesCode.Count == 0)
                return MShOperationResult.Cancelled("Загрузка завершена, но изменений значений справочника нет.");

            JObject oldStateToken = new JObject();
            oldStateToken["OldValues"] = JToken.FromObject(oldValues);
            oldStateToken["NewValuesCode"] = JToken.FromObject(newValuesCode);

            JObject executionState = new JObject();
            executionState["editedGnCode"] = gnCode;
            executionState["editedGnType"] = Convert.ToInt32(MSHGnTypes.UserDictionary);
            executionState["editedGnTypeName"] = GetGnTypeName(MSHGnTypes.UserDictionary);
            executionState["changedValuesCount"] = oldValues.Count + newValuesCode.Count;
            executionState["operationMode"] = "EXTERNAL_DICTIONARY_LOAD";
            // A null LdSrc is reported as an empty string.
            executionState["loadSource"] = dictionary.LdSrc ?? string.Empty;
            executionState["filePathOverrideUsed"] = !string.IsNullOrWhiteSpace(filePathOverride);
            executionState["dictionaryValuesRestoreJson"] = oldStateToken.ToString(Formatting.None);
            return MShOperationResult.Ok(string.Empty, executionState);
        }

        /// <summary>
        /// Turns each element of valuesToken into a value for the dictionary and stops at the first
        /// invalid element with an indexed message. On failure, values may hold the elements
        /// already accepted. Codes are trimmed and must be unique ignoring case, so "a" and " A "
        /// conflict. Hierarchy links are checked last, across the whole list.
        /// </summary>
        private static bool TryParseDictionaryValuesInput(
            DraroTro.MShDictionary dictionary,
            JArray valuesToken,
            out List<DraroTro.MShDicValue> values,
            out string errorMessage)
        {
            values = new List<DraroTro.MShDicValue>();
            errorMessage = null;

            if (dictionary == null)
            {
                errorMessage = "Не задан справочник.";
                return false;
            }

            HashSet<string> inputCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int idx = 0; idx < valuesToken.Count; idx++)
            {
                JObject valueToken = valuesToken[idx] as JObject;
                if (valueToken == null)
                {
                    errorMessage = "Строка values[" + idx + "] должна быть JSON-объектом.";
                    return false;
                }

                DraroTro.MShDicValue parsedValue;
                // Each of these keys is accepted in either casing. An element with any of them is
                // read as a full value object; an element with none is read by attribute names.
                bool hasAttrVals = valueToken["AttrVals"] != null || valueToken["attrVals"] != null || valueToken["HierLinks"] != null || valueToken["hierLinks"] != null;
                if (hasAttrVals)
                {
                    try
                    {
                        parsedValue = valueToken.ToObject<DraroTro.MShDicValue>();
                    }
                    catch (Exception ex)
                    {
                        errorMessage = "Не удалось прочитать values[" + idx + "] как MShDicValue: " + ex.Message;
                        return false;
                    }

                    if (parsedValue == null)
                    {
                        errorMessage = "Строка values[" + idx + "] не содержит значения справочника.";
                        return false;
                    }

                    NormalizeInputDictionaryValue(dictionary, parsedValue);

                    // DATE-typed attributes are normalized by position. The first one that fails
                    // aborts parsing, and the error names it by FormulaIdent, then ObjName, then
                    // index.
                    for (int attrIndex = 0; attrIndex < dictionary.AttrList.Count; attrIndex++)
                    {
                        MShObjectAttributeHierarchy attr = dictionary.AttrList[attrIndex];
                        if (attr == null || !string.Equals(attr.ObjectValType, "DATE", StringComparison.OrdinalIgnoreCase))
                            continue;

                        object normalizedDate;
                        string dateError;
                        if (!DraroTro.MShDicValue.TryNormalizeDateAttributeValue(parsedValue.AttrVals[attrIndex], out normalizedDate, out dateError))
                        {
                            errorMessage = "values[" + idx + "], атрибут '" + (attr.FormulaIdent ?? attr.ObjName ?? attrIndex.ToString()) + "': " + dateError;
                            return false;
                        }
                        parsedValue.AttrVals[attrIndex] = normalizedDate;
                    }
                }
                else
                {
                    if (!TryParseNamedDictionaryValue(dictionary, valueToken, idx, out parsedValue, out errorMessage))
                        return false;
                }

                // Both parsing paths must produce a ValCode, and only a non-blank one is accepted.
                if (string.IsNullOrWhiteSpace(parsedValue.ValCode))
                {
                    errorMessage = "В values[" + idx + "] не задан valCode.";
                    return false;
                }

                parsedValue.ValCode = parsedValue.ValCode.Trim();
                // The duplicate check runs on the trimmed code, so codes that differ only by
                // surrounding spaces or case are rejected.
                if (!inputCodes.Add(parsedValue.ValCode))
                {
                    errorMessage = "Во входном массиве повторяется код '" + parsedValue.ValCode + "'.";
                    return false;
                }

                values.Add(parsedValue);
            }

            // Runs only after every element has parsed, so a hierarchy check can refer to any code
            // in the input.
            return ValidateDictionaryInputHierarchies(dictionary, values, out errorMessage);
        }
    }
}
