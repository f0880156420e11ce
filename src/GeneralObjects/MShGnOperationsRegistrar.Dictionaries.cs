/*
 * Implements the registrar's operations for saved dictionary selections, table data objects and
 * data areas, plus an in-memory restore of dictionary values. Each Execute method finds its target
 * code in either the request target's ObjectId or the InputData "gnCode" field. It looks the
 * object up, validates the input, changes the model and returns an MShOperationResult whose
 * JObject output names the edited object. Checks that fail return Fail with a message and a title,
 * and an edit that changes nothing returns Cancelled. The saved-selection operations and the table
 * data operations record the prior state before changing anything and put restore JSON in their
 * output. The area operations change the area in place without adding restore data, except the
 * axis-rule creation.
 */
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Puts a dictionary's value list back to an earlier state. It first drops every value
        /// whose ValCode appears in newValuesCode, then reinstates each entry of oldValues. For
        /// example, with values [A1, A2], newValuesCode ["a2"] and oldValues [A1 snapshot], A2 is
        /// removed because the match ignores case. A1 is still present, so the snapshot is applied
        /// to the A1 instance already in the list instead of a second A1 being added.
        /// </summary>
        private static void RestoreDictionaryValuesInMemory(MShDictionary dictionary, List<MShDicValue> oldValues, List<string> newValuesCode)
        {
            // A null code list becomes an empty set, so nothing is removed. The set ignores case,
            // so "X1" and "x1" count as the same code.
            HashSet<string> newCodes = new HashSet<string>(newValuesCode ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

            // Walks backwards so that RemoveAt only shifts entries that have already been visited
            // and no element is skipped.
            for (int i = dictionary.Values.Count - 1; i >= 0; i--)
            {
                MShDicValue value = dictionary.Values[i];
                // Null entries are never removed by this pass.
                if (value != null && newCodes.Contains(value.ValCode))
                    dictionary.Values.RemoveAt(i);
            }

            // A null oldValues list restores nothing. The removal pass above still runs.
            foreach (MShDicValue oldValue in oldValues ?? new List<MShDicValue>())
            {
                // An old value matches an entry whose current, loaded or last code equals its
                // ValCode, ignoring case. This lets a value whose code changed since loading still
                // be found under the old code.
                MShDicValue existing = dictionary.Values.FirstOrDefault(value => value != null &&
                    (string.Equals(value.ValCode, oldValue.ValCode, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(value.LoadedValCode, oldValue.ValCode, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(value.LastValCode, oldValue.ValCode, StringComparison.OrdinalIgnoreCase)));

                // No match means the value was removed entirely, so a clone is added and the
                // snapshot object itself never enters the list.
                if (existing == null)
                    dictionary.Values.Add(oldValue.Clone());
                else
                    oldValue.Copy(existing);
            }
        }
        #region ExecuteAddSavedSelection

        /// <summary>
        /// Adds a new saved selection to the dictionary's source value. The selection comes from a
        /// form when the request is launched from the UI, and from InputData otherwise. It must
        /// pass definition, dictionary-code, value-reference and uniqueness checks before it is
        /// stored. The output carries restore JSON that undoes the add by deleting the selection
        /// again.
        /// </summary>
        private static MShOperationResult ExecuteAddSavedSelectionOperation(MShOperationExecutionContext context)
        {
            // A non-null result means the context could not be resolved. It is returned unchanged,
            // and the out values are not used.
            MShOperationResult contextError = ResolveSavedSelectionOperationContext(
                context,
                "добавления сохраненного отбора",
                out string dicCode,
                out MShDicValue sourceDicValue,
                out MShDictionary dictionary);

            if (contextError != null)
                return contextError;

            MShSelection selection;
            // Only a UI launch opens the form. Every other source must supply the selection in
            // InputData.
            if (context?.Request != null && context.Request.Source == MShOperationLaunchSource.UI)
            {
                // The form starts empty (null) because a new selection is being created. Any
                // non-null result from the form ends the operation with that result.
                MShOperationResult formResult = RequestSavedSelectionFromForm(null, dicCode, out selection);
                if (formResult != null)
                    return formResult;
            }
            else if (!TryReadSelectionFromInput(context?.InputData, out selection, out string parseError))
            {
                // When the parser gives no reason of its own, the message states that no
                // MShSelection was passed in the "selection" field.
                return MShOperationResult.Fail(parseError ?? "Не передан MShSelection в поле selection.", "Некорректные аргументы операции.");
            }

            // The normalized identifier is the key used below to check for a duplicate and is
            // reported in the output.
            string identificator = NormalizeSavedSelectionForDictionary(selection, dicCode);
            string error = null;
            // If selection is null, error is still null, so the default text is used.
            if (selection == null || !selection.ValidateSavedSelectionDefinition(out error))
                return MShOperationResult.Fail(error ?? "Не передан сохраненный отбор.", "Некорректный сохраненный отбор.");

            // This comparison is ordinal and case-sensitive, so a DicCode that differs from the
            // target only in letter case is rejected.
            if (!string.Equals(selection.DicCode, dicCode, StringComparison.Ordinal))
                return MShOperationResult.Fail("DicCode сохраненного отбора должен точно совпадать с кодом целевого справочника '" + dicCode + "'.", "Некорректный справочник сохраненного отбора.");

            if (!ValidateSavedSelectionValueReferences(context, sourceDicValue, dictionary, selection, out error))
                return MShOperationResult.Fail(error, "Некорректные коды значений сохраненного отбора.");

            // Identifiers must be unique within the dictionary, so adding an existing one fails
            // and the stored selection is left unchanged.
            if (FindSavedSelection(dictionary, identificator) != null)
                return MShOperationResult.Fail("Сохраненный отбор с идентификатором '" + identificator + "' уже существует.", "Дублирование сохраненного отбора.");

            // The State and the serialized saved selections are captured before SetSavedSelection
            // so that the restore JSON describes the dictionary as it was before the add.
            int oldState = sourceDicValue.State;
            string oldSavedSelectionsJson = SerializeSavedSelectionsForUndo(dictionary);
            // A clone is stored, so the selection object placed in the output is not the same
            // instance as the one kept on the source value.
            sourceDicValue.SetSavedSelection(selection.Clone());

            JObject output = BuildSavedSelectionOutput(
                dicCode,
                selection,
                identificator,
                BuildSavedSelectionDeleteRestoreJson(dicCode, identificator, oldState, oldSavedSelectionsJson));
            return MShOperationResult.Ok("", output);
        }


        #endregion ExecuteAddSavedSelection

        #region ExecuteEditSavedSelection

        /// <summary>
        /// Replaces an existing saved selection, identified by InputData, with an edited version.
        /// The new version may carry a different identifier, and it must not collide with another
        /// saved selection. An edit that is identical to the current selection ends as Cancelled
        /// before anything is changed.
        /// </summary>
        private static MShOperationResult ExecuteEditSavedSelectionOperation(MShOperationExecutionContext context)
        {
            MShOperationResult contextError = ResolveSavedSelectionOperationContext(
                context,
                "редактирования сохраненного отбора",
                out string dicCode,
                out MShDicValue sourceDicValue,
                out MShDictionary dictionary);

            if (contextError != null)
                return contextError;

            // The identifier always comes from InputData, even for UI launches, where it stands
            // for the row selected in the saved-selection list.
            string identificator = ResolveSavedSelectionIdentificator(context?.InputData);
            MShSelection current = FindSavedSelection(dictionary, identificator);
            if (current == null)
            {
                // A UI caller gets a prompt to pick a row, while other callers get the identifier
                // that was not found.
                if (context?.Request != null && context.Request.Source == MShOperationLaunchSource.UI)
                    return MShOperationResult.Fail("Для редактирования сохраненного отбора выберите значение в списке сохраненных отборов.", "Сохраненный отбор не выбран.");

                return MShOperationResult.Fail("Не найден сохраненный отбор с идентификатором '" + (identificator ?? string.Empty) + "'.", "Сохраненный отбор не найден.");
            }

            MShSelection selection;
            if (context?.Request != null && context.Request.Source == MShOperationLaunchSource.UI)
            {
                // The form edits a clone, so the stored selection stays untouched until every
                // check below has passed.
                MShOperationResult formResult = RequestSavedSelectionFromForm(current.Clone(), dicCode, out selection);
                if (formResult != null)
                    return formResult;
            }
            else if (!TryReadSelectionFromInput(context?.InputData, out selection, out string parseError))
            {
                return MShOperationResult.Fail(parseError ?? "Не передан MShSelection в поле selection.", "Некорректные аргументы операции.");
            }

            string newIdentificator = NormalizeSavedSelectionForDictionary(selection, dicCode);
            string error = null;
            if (selection == null || !selection.ValidateSavedSelectionDefinition(out error))
                return MShOperationResult.Fail(error ?? "Не передан сохраненный отбор.", "Некорректный сохраненный отбор.");

            if (!string.Equals(selection.DicCode, dicCode, StringComparison.Ordinal))
                return MShOperationResult.Fail("DicCode сохраненного отбора должен точно совпадать с кодом целевого справочника '" + dicCode + "'.", "Некорректный справочник сохраненного отбора.");

            if (!ValidateSavedSelectionValueReferences(context, sourceDicValue, dictionary, selection, out error))
                return MShOperationResult.Fail(error, "Некорректные коды значений сохраненного отбора.");

            // A hit on the new identifier counts as a duplicate only when it is a different
            // selection from the one being edited. Keeping the same identifier is therefore
            // allowed.
            MShSelection existing = FindSavedSelection(dictionary, newIdentificator);
            if (existing != null && !IsSameSavedSelection(existing, current))
                return MShOperationResult.Fail("Сохраненный отбор с идентификатором '" + newIdentificator + "' уже существует.", "Дублирование сохраненного отбора.");

            // The equality check runs before any state is captured, so an unchanged edit leaves no
            // restore data.
            if (AreSelectionsEqual(current, selection))
                return MShOperationResult.Cancelled("Изменения сохраненного отбора отсутствуют.");

            int oldState = sourceDicValue.State;
            string oldSavedSelectionsJson = SerializeSavedSelectionsForUndo(dictionary);
            MShSelection oldSelection = current?.Clone();

            // The comparison ignores case. A rename that only changes letter case does not delete
            // the old entry, while any other rename removes the entry under its old identifier
            // before the new one is set.
            if (!string.Equals(identificator, newIdentificator, StringComparison.OrdinalIgnoreCase))
            {
                sourceDicValue.DeleteSavedSelection(identificator);
                // State is reset to its captured value after the delete, so only the following
                // SetSavedSelection decides the final State.
                sourceDicValue.State = oldState;
            }

            sourceDicValue.SetSavedSelection(selection.Clone());

            // Restoring sets the old selection back under the new identifier, using the captured
            // State and serialized list.
            JObject output = BuildSavedSelectionOutput(
                dicCode,
                selection,
                newIdentificator,
                BuildSavedSelectionSetRestoreJson(
                    dicCode,
                    newIdentificator,
                    oldSelection,
                    oldState,
                    oldSavedSelectionsJson));
            return MShOperationResult.Ok("", output);
        }

        #endregion ExecuteEditSavedSelection

        #region ExecuteDeleteSavedSelection

        /// <summary>
        /// Deletes one saved selection from the dictionary's source value. A UI launch first asks
        /// the user to confirm. The output describes the removed selection and carries set-restore
        /// JSON that can put it back.
        /// </summary>
        private static MShOperationResult ExecuteDeleteSavedSelectionOperation(MShOperationExecutionContext context)
        {
            MShOperationResult contextError = ResolveSavedSelectionOperationContext(
                context,
                "удаления сохраненного отбора",
                out string dicCode,
                out MShDicValue sourceDicValue,
                out MShDictionary dictionary);

            if (contextError != null)
                return contextError;

            string identificator = ResolveSavedSelectionIdentificator(context?.InputData);
            MShSelection target = FindSavedSelection(dictionary, identificator);
            if (target == null)
            {
                if (context?.Request != null && context.Request.Source == MShOperationLaunchSource.UI)
                    return MShOperationResult.Fail("Для удаления сохраненного отбора выберите значение в списке сохраненных отборов.", "Сохраненный отбор не выбран.");

                return MShOperationResult.Fail("Не найден сохраненный отбор с идентификатором '" + (identificator ?? string.Empty) + "'.", "Сохраненный отбор не найден.");
            }

            // Confirmation is asked only for UI launches, so callers from other sources delete
            // without a prompt.
            if (context?.Request != null && context.Request.Source == MShOperationLaunchSource.UI)
            {
                // The name shown in the prompt falls back from ObjName to FormulaIdent to ObjCode,
                // skipping blank values.
                string displayName = !string.IsNullOrWhiteSpace(target.ObjName) ? target.ObjName :
                    !string.IsNullOrWhiteSpace(target.FormulaIdent) ? target.FormulaIdent : target.ObjCode;
                bool confirm = MShMessage.Question(
                    "Вы уверены в удалении сохраненного отбора '" + displayName + "'?",
                    "Подтверждение удаления");
                // Declining ends the operation as Cancelled with nothing changed.
                if (!confirm)
                    return MShOperationResult.Cancelled("Удаление сохраненного отбора отменено пользователем.");
            }

            int oldState = sourceDicValue.State;
            string oldSavedSelectionsJson = SerializeSavedSelectionsForUndo(dictionary);
            // The clone keeps a copy of the selection being removed so that it can be put in the
            // output and in the restore data after the delete.
            MShSelection oldSelection = target?.Clone();
            // The delete uses the identifier computed from the found selection, not the raw input
            // string.
            string deletedIdentificator = GetSavedSelectionIdentificator(target);

            sourceDicValue.DeleteSavedSelection(deletedIdentificator);

            JObject output = BuildSavedSelectionOutput(
                dicCode,
                oldSelection,
                deletedIdentificator,
                BuildSavedSelectionSetRestoreJson(
                    dicCode,
                    deletedIdentificator,
                    oldSelection,
                    oldState,
                    oldSavedSelectionsJson));
            return MShOperationResult.Ok("", output);
        }

        #endregion ExecuteDeleteSavedSelection
        #region ExecuteOpenTableData

        /// <summary>
        /// Opens a TableData object through the development repository. The object code is taken
        /// from the request target first and from InputData "gnCode" second. The output reports the
        /// opened code and whether TableDataDATA is set afterwards.
        /// </summary>
        private static MShOperationResult ExecuteOpenTableDataOperation(MShOperationExecutionContext context)
        {
            string valCode = context?.Target != null ? context.Target.ObjectId : null;
            if (string.IsNullOrWhiteSpace(valCode))
                valCode = GetOptionalString(context?.InputData, "gnCode");

            MShDicValue gnValue = FindGeneralValueByCode(valCode);
            if (gnValue == null)
                return MShOperationResult.Fail("Не найден объект табличных данных '" + (valCode ?? string.Empty) + "'.");

            // GetGnType may throw, and any exception is turned into a failure result instead of
            // propagating.
            try
            {
                if (gnValue.GetGnType() != Convert.ToInt32(MSHGnTypes.TableData))
                    return MShOperationResult.Fail("Операция открытия данных допустима только для объекта TableData.");
            }
            catch
            {
                return MShOperationResult.Fail("Не удалось определить тип объекта табличных данных.");
            }

            if (Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryDev == null)
                return MShOperationResult.Fail("Не найден репозиторий разработки Globals.ThisAddIn.RepositoryDev.");

            // Any non-zero return code counts as failure. The message joins the code and the error
            // text, and the title uses the error text unless it is blank.
            int result = Globals.ThisAddIn.RepositoryDev.OpenDataTable(gnValue, out string error);
            if (result != 0)
                return MShOperationResult.Fail(result + ": " + (error ?? string.Empty), string.IsNullOrWhiteSpace(error) ? "Ошибка открытия табличных данных." : error);

            JObject output = new JObject();
            output["openedGnCode"] = gnValue.ValCode;
            output["openedGnType"] = Convert.ToInt32(MSHGnTypes.TableData);
            output["hasTableDataDATA"] = gnValue.TableDataDATA != null;
            return MShOperationResult.Ok("", output);
        }

        #endregion ExecuteOpenTableData

        #region ExecuteLoadTableDataValues

        /// <summary>
        /// Loads values from a source object into the TableData object it is directly linked to.
        /// gnType is the type the caller expects the source to have. The target's stored value is
        /// captured first, and after a successful load the new state is accepted and the target is
        /// marked as updated. The output carries "TableDataSave" restore JSON holding the old
        /// stored value.
        /// </summary>
        private static MShOperationResult ExecuteLoadTableDataValuesOperation(
            MShOperationExecutionContext context,
            MSHGnTypes gnType)
        {
            string valCode = context?.Target != null ? context.Target.ObjectId : null;
            if (string.IsNullOrWhiteSpace(valCode))
                valCode = GetOptionalString(context?.InputData, "gnCode");

            MShDicValue sourceValue = FindGeneralValueByCode(valCode);
            if (sourceValue == null)
                return MShOperationResult.Fail("Не найден источник загрузки табличных данных '" + (valCode ?? string.Empty) + "'.");

            try
            {
                // Both conditions are required: the source's actual type must equal gnType, and
                // gnType must be one that IsTableDataImportType accepts.
                if (sourceValue.GetGnType() != Convert.ToInt32(gnType)
                    || !IsTableDataImportType(gnType))
                {
                    return MShOperationResult.Fail("Операция загрузки табличных данных недопустима для выбранного типа объекта.");
                }
            }
            catch
            {
                return MShOperationResult.Fail("Не удалось определить тип источника загрузки табличных данных.");
            }

            // Only the first HierLinks entry is considered, and its Item2 is taken as the target
            // code. A null or empty HierLinks array leaves the code null, so the lookup below
            // fails.
            string targetValCode = sourceValue.HierLinks != null && sourceValue.HierLinks.Length > 0
                ? sourceValue.HierLinks[0].Item2
                : null;
            MShDicValue targetValue = FindGeneralValueByCode(targetValCode);
            MSHGnTypes? targetType = GetGnType(targetValue);
            // A target that is missing, has no resolvable type or has any type other than
            // TableData is rejected.
            if (targetValue == null || !targetType.HasValue || targetType.Value != MSHGnTypes.TableData)
                return MShOperationResult.Fail("Операция «Загрузить табличные данные» доступна только источникам, непосредственно привязанным к TableData.");

            if (Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryDev == null)
                return MShOperationResult.Fail("Не найден репозиторий разработки Globals.ThisAddIn.RepositoryDev.");

            // The stored value is read before the load so that the restore JSON holds the state
            // from before the change.
            string oldStoredValue = targetValue.GetTableDataDATABeforeSaveStoredValue();
            int result = Globals.ThisAddIn.RepositoryDev.LoadDataTableValues(sourceValue, out string error);
            // On failure the target has not been accepted or marked, so its state is left as the
            // repository call left it.
            if (result != 0)
                return MShOperationResult.Fail(result + ": " + (error ?? string.Empty), string.IsNullOrWhiteSpace(error) ? "Ошибка загрузки табличных данных." : error);

            JObject saveRestore = new JObject();
            saveRestore["StateType"] = "TableDataSave";
            saveRestore["GnCode"] = targetValue.ValCode;
            // A null old value is written as an explicit JSON null, so the "OldStoredValue" key is
            // always present.
            saveRestore["OldStoredValue"] = oldStoredValue == null ? JValue.CreateNull() : new JValue(oldStoredValue);
            // The new state is accepted only after the restore snapshot has been taken.
            targetValue.AcceptTableDataDATAState();
            // The update mark is skipped without a failure when Model or General is null.
            // UpdateStatuses is created on first use, and the target is then marked with
            // DataTableValue.
            if (Globals.ThisAddIn.RepositoryDev.Model != null && Globals.ThisAddIn.RepositoryDev.Model.General != null)
            {
                if (Globals.ThisAddIn.RepositoryDev.Model.General.UpdateStatuses == null)
                    Globals.ThisAddIn.RepositoryDev.Model.General.UpdateStatuses = new MShUpdateStatuses();
                Globals.ThisAddIn.RepositoryDev.Model.General.UpdateStatuses.SetUpdate(
                    targetValue.ValCode,
                    new[] { MSHUpdateObject.DataTableValue });
            }

            JObject output = new JObject();
            output["loadedSourceGnCode"] = sourceValue.ValCode;
            output["loadedTableDataGnCode"] = targetValue.ValCode;
            output["tableDataRestoreJson"] = saveRestore.ToString(Formatting.None);
            return MShOperationResult.Ok("", output);
        }

        #endregion ExecuteLoadTableDataValues

        #region ExecuteSaveTableData

        /// <summary>
        /// Writes the values entered for a TableData object into its TableDataDATA through the
        /// development repository. The stored value from before the write goes into "TableDataSave"
        /// restore JSON, and the new state is then accepted.
        /// </summary>
        private static MShOperationResult ExecuteSaveTableDataOperation(MShOperationExecutionContext context)
        {
            string valCode = context?.Target != null ? context.Target.ObjectId : null;
            if (string.IsNullOrWhiteSpace(valCode))
                valCode = GetOptionalString(context?.InputData, "gnCode");

            MShDicValue gnValue = FindGeneralValueByCode(valCode);
            if (gnValue == null)
                return MShOperationResult.Fail("Не найден объект табличных данных '" + (valCode ?? string.Empty) + "'.");

            try
            {
                if (gnValue.GetGnType() != Convert.ToInt32(MSHGnTypes.TableData))
                    return MShOperationResult.Fail("Операция сохранения данных допустима только для объекта TableData.");
            }
            catch
            {
                return MShOperationResult.Fail("Не удалось определить тип объекта табличных данных.");
            }

            if (Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryDev == null)
                return MShOperationResult.Fail("Не найден репозиторий разработки Globals.ThisAddIn.RepositoryDev.");

            // The stored value is captured before DataTableValuesToDV so that the restore JSON
            // reflects the data from before the save.
            string oldStoredValue = gnValue.GetTableDataDATABeforeSaveStoredValue();
            int result = Globals.ThisAddIn.RepositoryDev.DataTableValuesToDV(gnValue, out string error);
            if (result != 0)
                return MShOperationResult.Fail(result + ": " + (error ?? string.Empty), string.IsNullOrWhiteSpace(error) ? "Ошибка сохранения введенных табличных данных в TableDataDATA." : error);

            // TableDataDATA is read before AcceptTableDataDATAState is called, so "hasTableData"
            // reports the data the conversion produced.
            MShData savedData = gnValue.TableDataDATA;

            JObject saveRestore = new JObject();
            saveRestore["StateType"] = "TableDataSave";
            saveRestore["GnCode"] = gnValue.ValCode;
            saveRestore["OldStoredValue"] = oldStoredValue == null ? JValue.CreateNull() : new JValue(oldStoredValue);
            gnValue.AcceptTableDataDATAState();

            JObject output = new JObject();
            output["editedGnCode"] = gnValue.ValCode;
            output["hasTableData"] = savedData != null;
            output["tableDataRestoreJson"] = saveRestore.ToString(Formatting.None);
            return MShOperationResult.Ok("", output);
        }

        #endregion ExecuteSaveTableData
        #region ExecuteEditAreaSelection

        /// <summary>
        /// Reports TableData only when the code resolves to a value whose type is TableData. A
        /// missing value, any other type, or an exception from GetGnType all give Area.
        /// </summary>
        private static MSHGnTypes GetAreaLikeGnType(string gnCode)
        {
            MShDicValue gnValue = FindGeneralValueByCode(gnCode);
            if (gnValue != null)
            {
                try
                {
                    if (gnValue.GetGnType() == Convert.ToInt32(MSHGnTypes.TableData))
                        return MSHGnTypes.TableData;
                }
                catch
                {
                }
            }

            return MSHGnTypes.Area;
        }

        /// <summary>
        /// Writes the code, numeric type and type name of the edited object, so that areas and
        /// TableData objects are reported the same way. A null output is ignored.
        /// </summary>
        private static void SetAreaLikeEditedObjectOutput(JObject output, string gnCode)
        {
            if (output == null)
                return;

            MSHGnTypes gnType = GetAreaLikeGnType(gnCode);
            output["editedGnCode"] = gnCode;
            output["editedGnType"] = Convert.ToInt32(gnType);
            output["editedGnTypeName"] = GetGnTypeName(gnType);
        }

        /// <summary>
        /// Replaces an area's dictionary selection with one deserialized from InputData. Unlike the
        /// table data operations, the area operations read InputData "gnCode" first and fall back
        /// to the request target.
        /// </summary>
        private static MShOperationResult ExecuteEditAreaSelectionOperation(MShOperationExecutionContext context)
        {
            string gnCode = GetOptionalString(context?.InputData, "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) && context?.Target != null)
                gnCode = context.Target.ObjectId;

            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код области данных для редактирования отбора.", "Некорректные аргументы операции.");

            MShArea area = FindAreaByCode(gnCode);
            if (area == null)
                return MShOperationResult.Fail("Не найдена область данных с кодом '" + gnCode + "'.");

            // The "dicSelection" field takes precedence over "selection" when both are present.
            JToken selectionToken = context?.InputData == null
                ? null
                : (context.InputData["dicSelection"] ?? context.InputData["selection"]);

            MShSelection selection = null;
            // A missing or JSON-null token leaves selection null, so the validation below rejects
            // it.
            if (selectionToken != null && selectionToken.Type != JTokenType.Null)
            {
                try
                {
                    selection = selectionToken.ToObject<MShSelection>();
                }
                catch (Exception ex)
                {
                    // The deserialization exception's message is appended to the failure text.
                    return MShOperationResult.Fail("Не удалось преобразовать dicSelection в MShSelection: " + ex.Message, "Некорректные аргументы операции.");
                }
            }

            string validationError;
            // The selection must pass the structural check and must also have a non-blank DicCode.
            if (!ValidateSelectionStructure(selection, out validationError) || string.IsNullOrWhiteSpace(selection.DicCode))
                return MShOperationResult.Fail(validationError ?? "Не задан корректный MShSelection для операции редактирования отбора.", "Некорректные аргументы операции.");

            // The selection's dictionary must lie on the area's horizontal or vertical axis.
            if (!AreaContainsAxisDictionary(area, selection.DicCode))
                return MShOperationResult.Fail("Справочник '" + selection.DicCode + "' не найден на горизонтальной или вертикальной оси области данных.", "Некорректные аргументы операции.");

            // The deserialized object is assigned directly, and no restore data is produced.
            area.DicSelection = selection;

            JObject output = new JObject();
            SetAreaLikeEditedObjectOutput(output, gnCode);
            return MShOperationResult.Ok("", output);
        }
        #endregion ExecuteEditAreaSelection
        #region ExecuteEditAreaDisplayedFields

        /// <summary>
        /// Replaces the fields an area shows for one dictionary. The InputData argument is parsed
        /// into a dictionary code and a field list, and both are checked against the area before
        /// they are stored as a pair.
        /// </summary>
        private static MShOperationResult ExecuteEditAreaDisplayedFieldsOperation(MShOperationExecutionContext context)
        {
            string gnCode = GetOptionalString(context?.InputData, "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) && context?.Target != null)
                gnCode = context.Target.ObjectId;

            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код области данных для редактирования отображаемых полей.", "Некорректные аргументы операции.");

            MShArea area = FindAreaByCode(gnCode);
            if (area == null)
                return MShOperationResult.Fail("Не найдена область данных с кодом '" + gnCode + "'.");

            string dicCode;
            List<MShDicField> dicFields;
            if (!TryParseAreaDicFieldsArgument(context?.InputData, out dicCode, out dicFields))
                return MShOperationResult.Fail("Не задана корректная структура (string, List<MShDicField>) для редактирования отображаемых полей.", "Некорректные аргументы операции.");

            string validationError;
            if (!TryValidateAreaDisplayedFields(area, dicCode, dicFields, out validationError))
                return MShOperationResult.Fail(validationError, "Некорректные аргументы операции.");

            // A null field list is stored as an empty list, so DicFields never holds a null list.
            area.DicFields = (dicCode, dicFields ?? new List<MShDicField>());

            JObject output = new JObject();
            SetAreaLikeEditedObjectOutput(output, gnCode);
            return MShOperationResult.Ok("", output);
        }
        #endregion ExecuteEditAreaDisplayedFields
        #region ExecuteSetAreaDictionaryFormat

        /// <summary>
        /// Applies a JSON patch to an area's formatting for one dictionary. The current format is
        /// cloned and patched, and the result is compared with the clone. The area changes only
        /// when the patch actually alters something.
        /// </summary>
        private static MShOperationResult ExecuteSetAreaDictionaryFormatOperation(MShOperationExecutionContext context)
        {
            string gnCode = GetOptionalString(context?.InputData, "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) && context?.Target != null)
                gnCode = context.Target.ObjectId;

            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код области данных для задания форматирования в разрезе справочников.", "Некорректные аргументы операции.");

            MShArea area = FindAreaByCode(gnCode);
            if (area == null)
                return MShOperationResult.Fail("Не найдена область данных с кодом '" + gnCode + "'.");

            string dicCode = GetOptionalString(context?.InputData, "dicCode");
            if (string.IsNullOrWhiteSpace(dicCode))
                return MShOperationResult.Fail("Не задан код справочника для задания форматирования.", "Некорректные аргументы операции.");

            // The "dicFormat" field takes precedence over "dictionaryFormat".
            JToken defaultToken = context?.InputData == null
                ? null
                : (context.InputData["dicFormat"] ?? context.InputData["dictionaryFormat"]);
            if (defaultToken == null || defaultToken.Type == JTokenType.Null)
                return MShOperationResult.Fail("Не задан объект MShArDicFormat для задания форматирования справочника.", "Некорректные аргументы операции.");

            // The stored format is cloned so that the comparison has an untouched original to
            // check the patched copy against.
            MShArDicFormat current = CloneAreaDictionaryFormat(area.GetDicFormat(dicCode));
            MShArDicFormat patched = MergeJsonPatch(current, defaultToken);
            // A patch that leaves every compared value equal ends as Cancelled, and the area is
            // not updated.
            if (AreAreaDictionaryFormatsEqual(current, patched))
                return MShOperationResult.Cancelled("Изменения форматирования справочника области данных отсутствуют.");

            area.SetDicFormat(dicCode, patched);

            JObject output = new JObject();
            SetAreaLikeEditedObjectOutput(output, gnCode);
            output["dicCode"] = dicCode;
            return MShOperationResult.Ok("", output);
        }
        #endregion ExecuteSetAreaDictionaryFormat
        #region ExecuteEditAreaFormatParameters

        /// <summary>
        /// Applies a JSON patch to an area's format parameters in the same way: clone, patch,
        /// compare, and assign only on a difference. The "areaParameters" field takes precedence
        /// over "formatParameters".
        /// </summary>
        private static MShOperationResult ExecuteEditAreaFormatParametersOperation(MShOperationExecutionContext context)
        {
            string gnCode = GetOptionalString(context?.InputData, "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) && context?.Target != null)
                gnCode = context.Target.ObjectId;

            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код области данных для редактирования параметров форматирования.", "Некорректные аргументы операции.");

            MShArea area = FindAreaByCode(gnCode);
            if (area == null)
                return MShOperationResult.Fail("Не найдена область данных с кодом '" + gnCode + "'.");

            JToken parametersToken = context?.InputData == null
                ? null
                : (context.InputData["areaParameters"] ?? context.InputData["formatParameters"]);
            if (parametersToken == null || parametersToken.Type == JTokenType.Null)
                return MShOperationResult.Fail("Не задан объект MShAreaParameters для редактирования параметров форматирования области.", "Некорректные аргументы операции.");

            MShAreaParameters current = CloneAreaFormatParameters(area.AreaParameters);
            MShAreaParameters patched = MergeJsonPatch(current, parametersToken);
            if (AreAreaFormatParametersEqual(current, patched))
                return MShOperationResult.Cancelled("Изменения параметров форматирования области отсутствуют.");

            area.AreaParameters = patched;

            JObject output = new JObject();
            SetAreaLikeEditedObjectOutput(output, gnCode);
            return MShOperationResult.Ok("", output);
        }
        #endregion ExecuteEditAreaFormatParameters
        #region ExecuteCreateAxisFormatRule

        /// <summary>
        /// Adds a new axis format rule to an area from the InputData "axisFormatRule" object. The
        /// output returns the position and key of the new rule, with restore JSON built from the
        /// same two numbers.
        /// </summary>
        private static MShOperationResult ExecuteCreateAreaAxisFormatRuleOperation(MShOperationExecutionContext context)
        {
            string gnCode = GetOptionalString(context?.InputData, "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) && context?.Target != null)
                gnCode = context.Target.ObjectId;

            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код области данных для добавления правила форматирования.", "Некорректные аргументы операции.");

            MShArea area = FindAreaByCode(gnCode);
            if (area == null)
                return MShOperationResult.Fail("Не найдена область данных с кодом '" + gnCode + "'.");

            MShAxisFormatRule rule = ReadAxisFormatRule(context?.InputData, "axisFormatRule");
            if (rule == null)
                return MShOperationResult.Fail("Не задан объект MShAxisFormatRule для добавления правила форматирования.", "Некорректные аргументы операции.");

            // A clone of the parsed rule is passed, along with -1 and -1L as the first and third
            // arguments.
            var created = area.SetAxisFormatRule(-1, CloneAxisFormatRule(rule), -1L);
            // The call counts as failed when the returned rule is null or either returned number
            // is negative.
            if (created.Item3 == null || created.Item1 < 0 || created.Item2 < 0)
                return MShOperationResult.Fail("Не удалось добавить правило форматирования.");

            JObject output = new JObject();
            SetAreaLikeEditedObjectOutput(output, gnCode);
            output["iList"] = created.Item1;
            output["sessionUniqueKey"] = created.Item2;
            // The restore JSON depends only on the returned position and key, so undo has to run
            // against the same list and session.
            output["dictionaryValuesRestoreJson"] = BuildAreaAxisFormatRuleCreateRestoreJson(created.Item1, created.Item2);
            return MShOperationResult.Ok("", output);
        }

        #endregion ExecuteCreateAxisFormatRule
    }
}
