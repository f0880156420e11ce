/*
 * Reverses recorded development operations on saved selections, an object's own selection, moves,
 * property edits and copy profiles. Each undo method reads the snapshot stored in the operation's
 * ObjectJsonBeforeExecution, checks what kind of snapshot it is, finds the target general value by
 * its code and writes the earlier data back into the model. Only after the model change does it
 * call ValidateGeneralHierarchyAfterUndo. Only if that validation passes does it remove the
 * operation from MShOperationManager's pending list and refresh the development tree, the object
 * control and the toolbar buttons. Any failure shows a message box or an MShMessage error and
 * returns false, so the operation stays pending.
 */
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using ElveBex.ZENVIVONavigator.GnDictionary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.ZENVIVORepModel
{
    public partial class ModelPanel2 : UserControl
    {
        /// <summary>
        /// Accepts snapshots whose StateType is SavedSelectionDelete or SavedSelectionSet, compared
        /// ignoring case. If the snapshot holds SavedSelectionJsonBefore, the whole list of saved
        /// selections is replaced from it. Otherwise a single selection is removed or put back,
        /// depending on the StateType.
        /// </summary>
        private bool UndoSavedSelectionOperation(MShExecutedOperation operation)
        {
            JObject state = DeserializeJsonObject(operation == null ? null : operation.ObjectJsonBeforeExecution);
            // A missing StateType key gives a null token, which Convert.ToString turns into an
            // empty string, so it fails both comparisons below and the method shows the read
            // error.
            string stateType = state == null ? null : Convert.ToString(state["StateType"]);
            if (state == null || (!string.Equals(stateType, "SavedSelectionDelete", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(stateType, "SavedSelectionSet", StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("Не удалось прочитать исходное состояние сохраненного отбора.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }

            // When the snapshot has no usable GnCode, the code is taken from the operation itself
            // through GetOperationRestoreObjectCode.
            string gnCode = Convert.ToString(state["GnCode"]);
            if (string.IsNullOrWhiteSpace(gnCode))
                gnCode = GetOperationRestoreObjectCode(operation);

            MShDicValue value = FindGeneralValueByCode(gnCode);
            // Saved selections are restored only on values of type Dictionary or
            // ExtendedDictionary; any other general type is rejected before the model is touched.
            if (value == null || (value.GetGnType() != (int)MSHGnTypes.Dictionary && value.GetGnType() != (int)MSHGnTypes.ExtendedDictionary))
            {
                MessageBox.Show("Не удалось найти пользовательский или системный справочник для восстановления сохраненного отбора.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }

            MShDictionary dictionary;
            // The dictionary description is looked up under the same gnCode, and every link of the
            // RepositoryDev.Model.Dictionaries chain is null-checked, because the list-restore
            // branch writes into this object.
            if (RepositoryDev == null || RepositoryDev.Model == null || RepositoryDev.Model.Dictionaries == null
                || !RepositoryDev.Model.Dictionaries.TryGetValue(gnCode, out dictionary) || dictionary == null)
            {
                MessageBox.Show("Не удалось найти описание справочника для восстановления сохраненного отбора.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }

            // -1 means "leave State as it is". A StateBefore that is missing, null, or cannot be
            // read as an int also ends up as -1, so no state is written in those cases.
            int stateBefore = -1;
            JToken stateBeforeToken = state["StateBefore"];
            if (stateBeforeToken != null && stateBeforeToken.Type != JTokenType.Null)
            {
                try
                {
                    stateBefore = stateBeforeToken.Value<int>();
                }
                catch
                {
                    stateBefore = -1;
                }
            }

            string jsonBefore = Convert.ToString(state["SavedSelectionJsonBefore"]);
            if (!string.IsNullOrWhiteSpace(jsonBefore))
            {
                List<MShSelection> savedSelections;
                try
                {
                    // A snapshot whose JSON is the literal null deserializes to null and is turned
                    // into an empty list, which clears all saved selections.
                    savedSelections = JsonConvert.DeserializeObject<List<MShSelection>>(jsonBefore) ?? new List<MShSelection>();
                }
                catch
                {
                    MessageBox.Show("Не удалось восстановить список сохраненных отборов.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return false;
                }

                // The dictionary description and slot 5 of the value's AttrVals both receive the
                // same restored list, the latter as its JSON serialization, so the two stay in
                // step.
                dictionary.SavedSelection = savedSelections;
                value.AttrVals[5] = JsonConvert.SerializeObject(dictionary.SavedSelection);
                if (stateBefore >= 0)
                    value.State = stateBefore;
            }
            else
            {
                // With no list snapshot, a SavedSelectionDelete operation is undone by removing
                // the selection with the stored SelectionIdentificator.
                if (string.Equals(stateType, "SavedSelectionDelete", StringComparison.OrdinalIgnoreCase))
                {
                    string identificator = Convert.ToString(state["SelectionIdentificator"]);
                    value.DeleteSavedSelection(identificator);
                }
                else
                {
                    // A SavedSelectionSet operation needs the earlier MShSelection in the
                    // Selection key. If the key is missing, null, or cannot be converted, the undo
                    // stops before anything is changed.
                    MShSelection selectionBefore = null;
                    JToken selectionToken = state["Selection"];
                    if (selectionToken != null && selectionToken.Type != JTokenType.Null)
                    {
                        try
                        {
                            selectionBefore = selectionToken.ToObject<MShSelection>();
                        }
                        catch
                        {
                            MessageBox.Show("Не удалось восстановить исходный MShSelection сохраненного отбора.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            return false;
                        }
                    }

                    if (selectionBefore == null)
                    {
                        MessageBox.Show("В сохраненном состоянии нет MShSelection для восстановления.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return false;
                    }

                    // When an identificator was stored, the current entry with that identificator
                    // is deleted first, and SetSavedSelection then adds the earlier version back.
                    string identificator = Convert.ToString(state["SelectionIdentificator"]);
                    if (!string.IsNullOrWhiteSpace(identificator))
                    {
                        value.DeleteSavedSelection(identificator);
                        if (stateBefore >= 0)
                            value.State = stateBefore;
                    }

                    value.SetSavedSelection(selectionBefore);
                }

                // The state is written again after DeleteSavedSelection and SetSavedSelection, so
                // whatever those calls do, the final State is the snapshot's value whenever it is
                // 0 or more.
                if (stateBefore >= 0)
                    value.State = stateBefore;
            }

            // Validation runs on the already changed model. Returning here skips
            // RemovePendingOperation, so the operation remains pending.
            if (!ValidateGeneralHierarchyAfterUndo())
                return false;

            MShOperationManager.RemovePendingOperation(operation.ExecutionId);
            // The selection that the combo box should show afterwards is worked out from the
            // snapshot (see GetSavedSelectionUndoPreferredIdentificator).
            RefreshDevelopmentObjectAfterSavedSelectionUndo(gnCode, GetSavedSelectionUndoPreferredIdentificator(state));
            return true;
        }

        /// <summary>
        /// Refreshes the tree and dictionary view for the restored object first, then the
        /// executed-operations list, then the edit and undo button states, which reflect the
        /// pending list that the caller has just shortened.
        /// </summary>
        private void RefreshDevelopmentObjectAfterSavedSelectionUndo(string gnCode, string preferredSelectionIdentificator)
        {
            RefreshDevelopmentSavedSelectionOperationUi(gnCode, preferredSelectionIdentificator);
            RefreshDevelopmentExecutedOperationsView();
            RefreshDevelopmentEditToolStripButtonState();
            RefreshDevelopmentUndoToolStripButtonState();
        }

        /// <summary>
        /// The tree node is refreshed and selected only when a code is given. The dictionary
        /// control is reloaded only when the object now shown in the panel has the same code,
        /// compared ignoring case.
        /// </summary>
        private void RefreshDevelopmentSavedSelectionOperationUi(string gnCode, string preferredSelectionIdentificator)
        {
            if (!string.IsNullOrWhiteSpace(gnCode))
            {
                DevelopmentGnTreeView.GnNodeRefresh(gnCode);
                TrySelectDevelopmentTreeNodeByGnCode(gnCode);
            }

            if (string.Equals(GetCurrentDevelopmentGnCode(), gnCode, StringComparison.OrdinalIgnoreCase))
            {
                // developmentGnValue is fetched again from the model so that the panel works with
                // the value as it is after the undo.
                developmentGnValue = FindGeneralValueByCode(gnCode);
                RefreshCurrentDictionaryControlSavedSelections(preferredSelectionIdentificator);
            }
        }

        private void RefreshCurrentDictionaryControlSavedSelections(string preferredSelectionIdentificator)
        {
            // Only a DictionaryControl that has not been disposed has its saved-selection combo
            // box refreshed; any other control is left alone.
            DictionaryControl dictionaryControl = currentDevelopmentObjectControl as DictionaryControl;
            if (dictionaryControl != null && !dictionaryControl.IsDisposed)
                dictionaryControl.RefreshSavedSelectionComboBoxAfterOperation(preferredSelectionIdentificator);
        }

        /// <summary>
        /// Picks the identificator in this order: the snapshot Selection's FormulaIdent, then its
        /// ObjCode, then the top-level SelectionIdentificator. For example, a Selection with an
        /// empty FormulaIdent and ObjCode "S1" gives "S1". If the Selection cannot be converted,
        /// the error is swallowed and the method falls through to SelectionIdentificator. A null
        /// state gives null.
        /// </summary>
        private static string GetSavedSelectionUndoPreferredIdentificator(JObject state)
        {
            if (state == null)
                return null;

            JToken selectionToken = state["Selection"];
            if (selectionToken != null && selectionToken.Type != JTokenType.Null)
            {
                try
                {
                    MShSelection selection = selectionToken.ToObject<MShSelection>();
                    if (selection != null)
                    {
                        if (!string.IsNullOrWhiteSpace(selection.FormulaIdent))
                            return selection.FormulaIdent;
                        if (!string.IsNullOrWhiteSpace(selection.ObjCode))
                            return selection.ObjCode;
                    }
                }
                catch
                {
                }
            }

            return Convert.ToString(state["SelectionIdentificator"]);
        }

        /// <summary>
        /// Restores an object's own selection from a snapshot with StateType GnSelection. Unlike
        /// saved selections, the whole change goes through one model call, GnValueEditSelection.
        /// </summary>
        private bool UndoDefineSelectionOperation(MShExecutedOperation operation)
        {
            JObject state = DeserializeJsonObject(operation == null ? null : operation.ObjectJsonBeforeExecution);
            if (state == null || !string.Equals(Convert.ToString(state["StateType"]), "GnSelection", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Не удалось прочитать исходный отбор объекта.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }

            string gnCode = Convert.ToString(state["GnCode"]);
            // The code is taken from the operation when the snapshot lacks it. If it is still
            // blank afterwards, the undo is refused, because there is no object to restore.
            if (string.IsNullOrWhiteSpace(gnCode))
                gnCode = GetOperationRestoreObjectCode(operation);
            if (string.IsNullOrWhiteSpace(gnCode))
            {
                MessageBox.Show("Не удалось определить объект для восстановления отбора.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }

            // A missing or null GnSelection token leaves selectionBefore null, and that null is
            // passed on to GnValueEditSelection as the earlier selection. Only a token that fails
            // to convert aborts the undo.
            MShSelection selectionBefore = null;
            JToken selectionToken = state["GnSelection"];
            if (selectionToken != null && selectionToken.Type != JTokenType.Null)
            {
                try
                {
                    selectionBefore = selectionToken.ToObject<MShSelection>();
                }
                catch
                {
                    MessageBox.Show("Не удалось восстановить исходное значение MShSelection.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return false;
                }
            }

            int stateBefore = -1;
            JToken stateBeforeToken = state["StateBefore"];
            if (stateBeforeToken != null && stateBeforeToken.Type != JTokenType.Null)
            {
                try
                {
                    stateBefore = stateBeforeToken.Value<int>();
                }
                catch
                {
                    stateBefore = -1;
                }
            }

            // stateBefore may be -1 here (absent or unreadable), and it is passed through
            // unchanged. A returned error with ErrCode 0 counts as success.
            MShError error = Globals.ThisAddIn.RepositoryDev.Model.General.GnValueEditSelection(gnCode, selectionBefore, stateBefore);
            if (error != null && error.ErrCode != 0)
            {
                MShMessage.MShError(error, "ERROR");
                return false;
            }

            if (!ValidateGeneralHierarchyAfterUndo())
                return false;

            MShOperationManager.RemovePendingOperation(operation.ExecutionId);
            RefreshDevelopmentObjectAfterUndo(gnCode);
            return true;
        }

        /// <summary>
        /// Undoes a GnMove in one of two ways. If ChangedGnBefore lists affected values, each one's
        /// first hierarchy link and State are written back, an Area may be moved physically, and
        /// the attribute-hierarchy order is then synced. Otherwise the object is moved back with
        /// MoveGn under its stored ParentCode, before BeforeGnCode, and the states the move changed
        /// are reverted.
        /// </summary>
        private bool UndoMoveOperation(MShExecutedOperation operation)
        {
            JObject state = DeserializeJsonObject(operation == null ? null : operation.ObjectJsonBeforeExecution);
            if (state == null || !string.Equals(state.Value<string>("StateType"), "GnMove", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Не удалось прочитать исходную позицию перемещенного объекта.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }

            string gnCode = state.Value<string>("GnCode");
            JArray changedBeforeArray = state["ChangedGnBefore"] as JArray;
            bool hasChangedBefore = changedBeforeArray != null && changedBeforeArray.Count > 0;

            if (hasChangedBefore)
            {
                // Every entry is resolved and checked before any value is modified, so a single
                // missing object aborts the undo with the model still unchanged.
                List<Tuple<MShDicValue, bool, string, long, int>> restoredHierarchyStates = new List<Tuple<MShDicValue, bool, string, long, int>>();
                foreach (JToken changedToken in changedBeforeArray)
                {
                    JObject changed = changedToken as JObject;
                    string changedGnCode = changed == null ? null : changed.Value<string>("GnCode");
                    MShDicValue changedValue = FindGeneralValueByCode(changedGnCode);
                    if (changedValue == null || changedValue.HierLinks == null || changedValue.HierLinks.Length == 0)
                    {
                        MessageBox.Show("Не удалось найти измененный объект '" + changedGnCode + "' для восстановления его номера сортировки.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return false;
                    }

                    // A field missing from an entry falls back to the value's current data:
                    // IsIncluded and SortNumber from HierLinks[0], and State from the value.
                    // ParentCode has no fallback. For example, {"GnCode":"A","SortNumber":3} keeps
                    // A's current inclusion and State, sets sort number 3, and sets a null parent
                    // code.
                    bool isIncluded = changed.Value<bool?>("IsIncluded") ?? changedValue.HierLinks[0].Item1;
                    string parentCode = changed.Value<string>("ParentCode");
                    long sortNumber = changed.Value<long?>("SortNumber") ?? changedValue.HierLinks[0].Item3;
                    int changedState = changed.Value<int?>("State") ?? changedValue.State;
                    restoredHierarchyStates.Add(Tuple.Create(changedValue, isIncluded, parentCode, sortNumber, changedState));
                }

                // When the snapshot records a physical position, the moved object must be an Area
                // with a parent code. It is moved back through RepositoryDev.MoveArea before the
                // hierarchy links are rewritten, and a non-zero result aborts the undo.
                JObject physicalArea = state["AreaPhysicalPositionBeforeMove"] as JObject;
                if (physicalArea != null)
                {
                    MShDicValue areaValue = FindGeneralValueByCode(gnCode);
                    string physicalParentCode = physicalArea.Value<string>("ParentCode");
                    string physicalBeforeCode = physicalArea.Value<string>("BeforeGnCode");
                    if (areaValue == null || areaValue.GetGnType() != (int)MSHGnTypes.Area || String.IsNullOrWhiteSpace(physicalParentCode))
                    {
                        MessageBox.Show("Не удалось прочитать исходное физическое положение перемещенной области данных.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return false;
                    }

                    string physicalMessage;
                    int physicalResult = RepositoryDev.MoveArea(gnCode, physicalParentCode, physicalBeforeCode, out physicalMessage);
                    if (physicalResult != 0)
                    {
                        MShMessage.MShError(physicalResult, physicalMessage, "ERROR");
                        return false;
                    }
                }

                foreach (Tuple<MShDicValue, bool, string, long, int> restoredState in restoredHierarchyStates)
                {
                    // Only the first hierarchy link of each value is replaced; any further links
                    // are left as they are.
                    restoredState.Item1.HierLinks[0] = new ValueTuple<bool, string, long>(restoredState.Item2, restoredState.Item3, restoredState.Item4);
                    restoredState.Item1.State = restoredState.Item5;
                }
            }
            else
            {
                string parentGnCode = state.Value<string>("ParentCode");
                string beforeGnCode = state.Value<string>("BeforeGnCode");

                MShDicValue gnValue = FindGeneralValueByCode(gnCode);
                if (gnValue == null || String.IsNullOrWhiteSpace(parentGnCode))
                {
                    MessageBox.Show("Не удалось найти объект или его исходного родителя для восстановления.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return false;
                }

                // The State of every general value is recorded before MoveGn runs, keyed by
                // ValCode ignoring case, so that the states MoveGn changes can be put back.
                // ToDictionary throws if two codes differ only in case.
                Dictionary<string, int> stateBeforeByCode = RepositoryDev.Model.General.Values
                    .Where(v => v != null && !String.IsNullOrWhiteSpace(v.ValCode))
                    .ToDictionary(v => v.ValCode, v => v.State, StringComparer.OrdinalIgnoreCase);
                MShError moveError;
                List<MShDicValue> moveChanged = RepositoryDev.Model.General.MoveGn(gnCode, parentGnCode, out moveError, beforeGnCode);
                if (moveError != null && moveError.ErrCode != 0)
                {
                    MShMessage.MShError(moveError, "ERROR");
                    return false;
                }

                if (moveChanged != null)
                {
                    foreach (MShDicValue value in moveChanged)
                    {
                        int oldState;
                        // A changed value whose code is not in the recorded map keeps the state
                        // MoveGn gave it.
                        if (value != null && !String.IsNullOrWhiteSpace(value.ValCode) && stateBeforeByCode.TryGetValue(value.ValCode, out oldState))
                            value.State = oldState;
                    }
                }
            }

            // Syncing the attribute-hierarchy order is needed only in the ChangedGnBefore branch,
            // where sort numbers were written directly instead of through MoveGn.
            if (hasChangedBefore)
            {
                MShError sortError = RepositoryDev.Model.General.SyncMShObjectAttributeHierarchyOrderByGeneral(gnCode);
                if (sortError != null && sortError.ErrCode != 0)
                {
                    MShMessage.MShError(sortError, "ERROR");
                    return false;
                }
            }

            if (!ValidateGeneralHierarchyAfterUndo())
                return false;

            MShOperationManager.RemovePendingOperation(operation.ExecutionId);
            // A move changes where nodes sit, so the whole tree is rebuilt rather than a single
            // node. An error from ShowDevelopmentObjectControl is only reported, because by this
            // point the operation has already been removed from the pending list.
            DevelopmentGnTreeView.GTVRefresh(true);
            TrySelectDevelopmentTreeNodeByGnCode(gnCode);
            developmentGnValue = FindGeneralValueByCode(gnCode);
            MShError showError;
            ShowDevelopmentObjectControl(out showError);
            if (showError != null && showError.ErrCode != 0)
                MShMessage.MShError(showError, "ERROR");
            RefreshDevelopmentExecutedOperationsView();
            RefreshDevelopmentEditToolStripButtonState();
            RefreshDevelopmentUndoToolStripButtonState();
            return true;
        }

        /// <summary>
        /// The snapshot is a complete MShDicValue. Its general type decides which part of it is
        /// passed back to the model, and each branch also passes the snapshot's State.
        /// </summary>
        private bool UndoEditPropertiesOperation(MShExecutedOperation operation)
        {
            MShDicValue before = DeserializeDicValue(operation.ObjectJsonBeforeExecution);
            if (before == null)
            {
                MessageBox.Show("Не удалось восстановить исходные свойства объекта.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }

            int gnType = before.GetGnType();
            MShError error;
            // Task-action types restore TaskAction, sheet types restore Sheet, and every other
            // type restores ObjectAttributeHierarchy.
            if (IsTaskActionEditPropertiesGnType((MSHGnTypes)gnType))
                error = RepositoryDev.Model.General.GnValueEditTaskActionProperties(before.TaskAction, before.State);
            else if (IsSheetEditPropertiesGnType((MSHGnTypes)gnType))
                error = RepositoryDev.Model.General.GnValueEditSheetProperties(before.Sheet, before.State);
            else
                error = RepositoryDev.Model.General.GnValueEditProperties(before.ObjectAttributeHierarchy, before.State);

            if (error != null && error.ErrCode != 0)
            {
                MShMessage.MShError(error, "ERROR");
                return false;
            }

            if (!ValidateGeneralHierarchyAfterUndo())
                return false;

            MShOperationManager.RemovePendingOperation(operation.ExecutionId);
            RefreshDevelopmentObjectAfterUndo(before.GetGnCode());
            return true;
        }

        /// <summary>
        /// Restores the copy profile (MeasCopy) and State that the object had before the operation,
        /// looked up by the snapshot's own code. Afterwards it follows the same validate, remove
        /// and refresh sequence as the other undo methods.
        /// </summary>
        private bool UndoCopyProfileOperation(MShExecutedOperation operation)
        {
            MShDicValue before = DeserializeDicValue(operation.ObjectJsonBeforeExecution);
            if (before == null)
            {
                MessageBox.Show("Не удалось восстановить исходный профиль копирования.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }

            MShError error = Globals.ThisAddIn.RepositoryDev.Model.General.GnValueEditMeasCopyProperties(before.GetGnCode(), before.MeasCopy, before.State);
            if (error != null && error.ErrCode != 0)
            {
                MShMessage.MShError(error, "ERROR");
                return false;
            }

            if (!ValidateGeneralHierarchyAfterUndo())
                return false;

            MShOperationManager.RemovePendingOperation(operation.ExecutionId);
            RefreshDevelopmentObjectAfterUndo(before.GetGnCode());
            return true;
        }
    }
}
