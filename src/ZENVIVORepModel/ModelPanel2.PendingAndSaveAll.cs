/*
 * Keeps the Development panel's pending-operation and save workflow for the model. Before a
 * toolbar action it flushes uncommitted edits from the shown object control's tree, both grid
 * edits and a commit method found by reflection. It then saves either the current object with its
 * dependents or the whole model. After a successful save it clears pending operations, update
 * statuses and edit modes for the affected codes, then refreshes the tree, the object control and
 * the toolbar buttons in that order. A per-code edit-mode dictionary drives the Edit/Save toggle.
 * A reload from file disposes the cached editors, rebinds to the new repository and initializes
 * both panels again.
 */
using ElveBex.DraroTro;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using ElveBex.GeneralObjects;

namespace ElveBex.ZENVIVORepModel
{
    public partial class ModelPanel2 : UserControl
    {
        /// <summary>
        /// Scans the area's axis format rules in list order and returns the position of the first
        /// one whose SessionUniqueKey matches. It returns -1 when the area or its rule list is
        /// null, or when no rule has that key.
        /// </summary>
        private static int FindAxisFormatRuleIndexForUndo(
            ZenviVoArea area,
            long sessionUniqueKey)
        {
            if (area == null)
                return -1;

            List<ZenviVoAxisFormatRule> rules = area.GetAxisFormatRule();
            if (rules == null)
                return -1;

            for (int index = 0; index < rules.Count; index++)
            {
                ZenviVoAxisFormatRule rule = rules[index];
                if (rule != null && rule.SessionUniqueKey == sessionUniqueKey)
                    return index;
            }

            /* Если sessionUniqueKey не найден (например объект переоткрыт),
               откат не может быть выполнен безопасно. */
            return -1;
        }

        /// <summary>
        /// Turns the index a rule ends at into the argument for a move from finalIList back to
        /// oldIList. The argument is measured right after the insert. For example, oldIList 2 and
        /// finalIList 5 give 4, while oldIList 5 and finalIList 2 give 2. A negative old index
        /// leaves the value as it is, and a negative final index gives -1.
        /// </summary>
        private static int ConvertAxisFormatRuleFinalIndexToMoveArgument(
            int oldIList,
            int finalIList)
        {
            if (finalIList < 0)
                return -1;

            /* Правило сначала вставляется в finalIList, а потом перемещается
               из finalIList в oldIList, поэтому индекс считается сразу после вставки. */
            if (oldIList >= 0 && finalIList > oldIList)
                return finalIList - 1;

            return finalIList;
        }

        /// <summary>
        /// Refreshes the tree and the current object after an undo on gnCode. The blank-code check
        /// only skips the tree step; the checks and button refreshes below still run.
        /// </summary>
        private void RefreshDevelopmentObjectAfterUndo(string gnCode)
        {
            if (!string.IsNullOrWhiteSpace(gnCode))
            {
                // Only the node for this code is refreshed first. The whole tree is rebuilt only
                // if the node then cannot be selected, and selection is tried once more
                // afterwards.
                DevelopmentGnTreeView.GnNodeRefresh(gnCode);

                /* После GnNodeRefresh выбираем корректный узел, чтобы GetSelectedGN() вернул актуальный объект. */
                if (!TrySelectDevelopmentTreeNodeByGnCode(gnCode))
                {
                    DevelopmentGnTreeView.GTVRefresh(true);
                    TrySelectDevelopmentTreeNodeByGnCode(gnCode);
                }
            }

            // The object is reloaded and re-shown only when the undo touched the object now on
            // screen. string.Equals counts two nulls as equal, so with no code and no current
            // object this branch still runs.
            if (string.Equals(GetCurrentDevelopmentGnCode(), gnCode, StringComparison.OrdinalIgnoreCase))
            {
                // The value is looked up by code again rather than kept, so the control shows the
                // object as it is in the model after the undo.
                developmentGnValue = FindGeneralValueByCode(gnCode);

                ZenviVoError error;
                ShowDevelopmentObjectControl(out error);
                if (error != null && error.ErrCode != 0)
                    ZenviVoMessage.ZenviVoError(error, "ERROR");
            }

            RefreshDevelopmentExecutedOperationsView();
            RefreshDevelopmentEditToolStripButtonState();
            RefreshDevelopmentUndoToolStripButtonState();
        }

        /// <summary>
        /// Returns the selected row's operation, or else the operation on the first row of the
        /// list. It returns null when the list is missing or empty, or when the Tag is not a
        /// ZenviVoExecutedOperation.
        /// </summary>
        private ZenviVoExecutedOperation GetSelectedOrLatestExecutedOperation()
        {
            if (DevExecOperationsListView != null
                && DevExecOperationsListView.SelectedItems.Count > 0)
            {
                return DevExecOperationsListView.SelectedItems[0].Tag as ZenviVoExecutedOperation;
            }

            if (DevExecOperationsListView != null
                && DevExecOperationsListView.Items.Count > 0)
                return DevExecOperationsListView.Items[0].Tag as ZenviVoExecutedOperation;

            return null;
        }

        /* Обновляет доступность кнопок отмены последней операции/всех операций
           в общем верхнем правом toolStrip Development. */
        private void RefreshDevelopmentUndoToolStripButtonState()
        {
            // Two different sources drive these buttons. Save All and Undo All follow the
            // operation manager's pending count, while undo of one operation only needs some
            // operation in the executed-operations list.
            int pendingOperationsCount = GetPendingDevelopmentOperationsCount();
            ZenviVoExecutedOperation latestExecutedOperation = GetSelectedOrLatestExecutedOperation();

            if (DevUndoOperationToolStripButton != null)
                DevUndoOperationToolStripButton.Enabled = latestExecutedOperation != null;

            if (DevSaveAllToolStripButton != null)
                DevSaveAllToolStripButton.Enabled = pendingOperationsCount > 0;

            if (DevUndoAllOperationsToolStripButton != null)
                DevUndoAllOperationsToolStripButton.Enabled = pendingOperationsCount > 0;
        }

        /// <summary>
        /// Pushes edits still held in the shown object's controls into the operation registry, then
        /// refreshes the list and the buttons so they count those edits. SaveAllDevelopmentObjects
        /// and DevEditSaveToolStripButton_Click call it first.
        /// </summary>
        private void CommitPendingDevelopmentAutoOperationsBeforeToolStripAction()
        {
            /* До обработки верхнего toolstrip текущие контролы объекта могут содержать
               незафиксированные изменения, которые пока не попали в реестр операций.
               Скрытые контролы не участвуют в текущем объекте и не должны фиксировать изменения. */

            if (isFlushingDevelopmentAutoOperations)
                return;

            // The flag makes a nested call return at once while a flush is running. Only the
            // current object control's tree is walked, so cached editors that are not shown are
            // not touched.
            if (currentDevelopmentObjectControl == null || currentDevelopmentObjectControl.IsDisposed)
                return;

            // The flag is set before the walk and cleared in finally, so an exception from a
            // control's commit method cannot leave flushing stuck on.
            isFlushingDevelopmentAutoOperations = true;
            try
            {
                CommitPendingChangesInControlTree(currentDevelopmentObjectControl);
                RefreshDevelopmentExecutedOperationsView();
                RefreshDevelopmentEditToolStripButtonState();
                RefreshDevelopmentUndoToolStripButtonState();
            }
            finally
            {
                isFlushingDevelopmentAutoOperations = false;
            }
        }

        /// <summary>
        /// Walks depth first, handling each control before its children. Every control is offered
        /// both the grid commit (the cast gives null for non-grids, which the callee ignores) and
        /// the reflected commit method.
        /// </summary>
        private static void CommitPendingChangesInControlTree(System.Windows.Forms.Control control)
        {
            if (control == null || control.IsDisposed)
                return;

            CommitPendingDataGridViewEdit(control as System.Windows.Forms.DataGridView);
            InvokePendingChangesCommitMethod(control);

            foreach (System.Windows.Forms.Control childControl in control.Controls)
                CommitPendingChangesInControlTree(childControl);
        }

        /// <summary>
        /// Commits a dirty current cell into the grid's data, then ends edit mode if the cell is
        /// still being edited. Any exception from validation or binding is swallowed, so one grid
        /// cannot stop the rest of the walk.
        /// </summary>
        private static void CommitPendingDataGridViewEdit(System.Windows.Forms.DataGridView dataGridView)
        {
            if (dataGridView == null || dataGridView.IsDisposed)
                return;

            try
            {
                if (dataGridView.IsCurrentCellDirty)
                    dataGridView.CommitEdit(System.Windows.Forms.DataGridViewDataErrorContexts.Commit);

                if (dataGridView.IsCurrentCellInEditMode)
                    dataGridView.EndEdit();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up a parameterless instance method with this exact name, public or not, on the
        /// control's runtime type. Controls without it are skipped. An exception thrown inside the
        /// method comes out of Invoke wrapped in a TargetInvocationException and is not caught
        /// here.
        /// </summary>
        private static void InvokePendingChangesCommitMethod(System.Windows.Forms.Control control)
        {
            System.Reflection.MethodInfo method = control.GetType().GetMethod(
                "CommitPendingChangesBeforeDevelopmentToolStripAction",
                System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic,
                null,
                Type.EmptyTypes,
                null);

            if (method == null)
                return;

            method.Invoke(control, new object[0]);
        }

        /// <summary>
        /// The count covers every pending operation the operation manager holds, not only those of
        /// the current object.
        /// </summary>
        private int GetPendingDevelopmentOperationsCount()
        {
            return ZenviVoOperationManager.GetAllPendingOperations().Count;
        }

        /// <summary>
        /// The bool result of the save is not used by the click handler; a failure has already been
        /// shown to the user.
        /// </summary>
        private void DevSaveAllToolStripButton_Click(object sender, EventArgs e)
        {
            SaveAllDevelopmentObjects();
        }

        /// <summary>
        /// Returns false after showing the error when the model save returns a non-zero code. In
        /// that case nothing is cleared, so pending operations and edit modes stay as they were.
        /// </summary>
        private bool SaveAllDevelopmentObjects()
        {
            CommitPendingDevelopmentAutoOperationsBeforeToolStripAction();

            string message;
            int result = Globals.ThisAddIn.RepositoryDev.Model.General.SaveAllGnObjectsOpn(out message);
            if (result != 0)
            {
                ZenviVoMessage.ZenviVoError(result, message, "ERROR");
                return false;
            }

            // Statuses, edit modes and pending operations are cleared before the refresh below.
            // This matters because the refreshed buttons read the pending count and the edit mode.
            ClearAllDevelopmentUpdateStatuses();
            SetAllDevelopmentObjectsEditMode(false);
            ClearAllPendingDevelopmentOperations();
            // The tree knows its nodes by the codes they had when it was built: after new objects
            // got their codes, it is built again, or their nodes keep the temporary ones.
            RefreshDevelopmentStateAfterMassPendingOperationsCleanup(Globals.ThisAddIn.RepositoryDev.Model.General.GetLastGnMapping().Count > 0);
            // The Management dictionaries list is refreshed too, as a full save can change
            // dictionary objects shown there.
            RefreshManagementDictionariesList();
            return true;
        }

        /// <summary>
        /// Passing false empties GnEditMode, so a code with no entry counts as not editing. Passing
        /// true only flips codes already in the dictionary and adds none.
        /// </summary>
        private void SetAllDevelopmentObjectsEditMode(bool editMode)
        {
            if (GnEditMode == null)
                return;

            /* EditMode хранится в словаре GnEditMode по gnCode,
               поэтому при выключении режима словарь очищается целиком. */
            if (!editMode)
            {
                GnEditMode.Clear();
                return;
            }

            /* При включении режима все известные объекты переводятся в режим редактирования. */
            List<string> objectCodes = new List<string>(GnEditMode.Keys);
            // The keys are copied first so the loop does not write into the dictionary it is
            // enumerating.
            foreach (string objectCode in objectCodes)
                GnEditMode[objectCode] = true;
        }

        private void ClearAllPendingDevelopmentOperations()
        {
            /* После успешного сохранения всей модели очищаем все pending-операции. */
            ZenviVoOperationManager operationManager =
                new ZenviVoOperationManager(registryOperations, null, RepositoryDev);

            // A new manager is built over the shared registryOperations for this call. Clearing
            // therefore acts on the panel's registry, not on state of its own.
            operationManager.ClearAllPendingOperations();
        }

        /// <summary>
        /// The null chain lets this run before a repository or model is loaded without failing.
        /// </summary>
        private void ClearAllDevelopmentUpdateStatuses()
        {
            /* При Save All статусы обновления неактуальны для всей модели:
               очищаем весь ZenviVoUpdateStatuses. */
            if (RepositoryDev != null
                && RepositoryDev.Model != null
                && RepositoryDev.Model.General != null
                && RepositoryDev.Model.General.UpdateStatuses != null)
            {
                RepositoryDev.Model.General.UpdateStatuses.AllUpdateStatusesClear();
            }
        }

        /// <summary>
        /// Clears update statuses for one code. It does nothing for a blank code or when any part
        /// of the repository chain is null.
        /// </summary>
        private void ClearDevelopmentUpdateStatuses(string gnCode)
        {
            if (string.IsNullOrWhiteSpace(gnCode))
                return;

            if (RepositoryDev != null
                && RepositoryDev.Model != null
                && RepositoryDev.Model.General != null
                && RepositoryDev.Model.General.UpdateStatuses != null)
            {
                RepositoryDev.Model.General.UpdateStatuses.GnUpdateStatusesClear(gnCode);
            }
        }

        /// <summary>
        /// Clears statuses for the requested code, every saved object's code, and both codes of
        /// each mapping pair. Each code is cleared once, compared without case. For example,
        /// requested "A", objects "a" and "B", and mapping A→C clear A, B and C, and "a" is skipped
        /// as a repeat of "A".
        /// </summary>
        private void ClearDevelopmentUpdateStatuses(List<ZenviVoDicValue> gnObjects, string requestedGnCode, Dictionary<string, string> gnMapping)
        {
            HashSet<string> processedGnCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(requestedGnCode)
                && processedGnCodes.Add(requestedGnCode))
            {
                ClearDevelopmentUpdateStatuses(requestedGnCode);
            }

            if (gnObjects != null)
            {
                foreach (ZenviVoDicValue generalValue in gnObjects)
                {
                    string gnCode = generalValue != null ? generalValue.GetGnCode() : null;
                    if (!string.IsNullOrWhiteSpace(gnCode) && processedGnCodes.Add(gnCode))
                        ClearDevelopmentUpdateStatuses(gnCode);
                }
            }

            if (gnMapping != null)
            {
                foreach (KeyValuePair<string, string> pair in gnMapping)
                {
                    if (!string.IsNullOrWhiteSpace(pair.Key) && processedGnCodes.Add(pair.Key))
                        ClearDevelopmentUpdateStatuses(pair.Key);

                    if (!string.IsNullOrWhiteSpace(pair.Value) && processedGnCodes.Add(pair.Value))
                        ClearDevelopmentUpdateStatuses(pair.Value);
                }
            }
        }

        /// <summary>
        /// Clears pending operations for every object saved with the requested one, keyed by object
        /// type and code. Saved objects come first, then the requested object, then both sides of
        /// each code mapping.
        /// </summary>
        private void ClearPendingDevelopmentOperationsAfterSave(
            List<ZenviVoDicValue> gnObjects,
            string requestedGnCode,
            string requestedObjectType,
            Dictionary<string, string> gnMapping)
        {
            ZenviVoOperationManager operationManager =
                new ZenviVoOperationManager(registryOperations, null, RepositoryDev);

            HashSet<string> processedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The first object type met for a code is kept. This lets a mapping pair borrow the
            // type of the saved object whose code equals the pair's value.
            Dictionary<string, string> generalValueTypesByCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /* Область очистки определяется списком объектов, сохранённых вместе с запрошенным. */
            if (gnObjects != null)
            {
                // Objects that are null or have blank codes are skipped, since there is no code to
                // clear under.
                foreach (ZenviVoDicValue generalValue in gnObjects)
                {
                    if (generalValue == null)
                        continue;

                    string gnCode = generalValue.GetGnCode();
                    if (string.IsNullOrWhiteSpace(gnCode))
                        continue;

                    string objectType = ZenviVoGnOperationsRegistrar.GetObjectTypeKey(
                        (ZENVIVOGnTypes)generalValue.GetGnType());

                    if (!generalValueTypesByCode.ContainsKey(gnCode))
                        generalValueTypesByCode.Add(gnCode, objectType);

                    ClearPendingDevelopmentOperationsAfterSave(operationManager, objectType, gnCode, processedKeys);
                }
            }

            // The requested object is cleared under its own type even if it is not in the saved
            // list.
            ClearPendingDevelopmentOperationsAfterSave(operationManager, requestedObjectType, requestedGnCode, processedKeys);

            if (gnMapping != null)
            {
                foreach (KeyValuePair<string, string> pair in gnMapping)
                {
                    string objectType = null;
                    if (!string.IsNullOrWhiteSpace(pair.Value))
                        generalValueTypesByCode.TryGetValue(pair.Value, out objectType);

                    if (string.IsNullOrWhiteSpace(objectType) && string.Equals(pair.Key, requestedGnCode, StringComparison.OrdinalIgnoreCase))
                        objectType = requestedObjectType;

                    if (string.IsNullOrWhiteSpace(objectType))
                        continue;

                    /* Очищаем операции по обоим кодам сопоставления, чтобы после
                       переименования кода не осталось операций по старому коду. */
                    ClearPendingDevelopmentOperationsAfterSave(operationManager, objectType, pair.Key, processedKeys);
                    // For example, a pair TMP1→G5 with G5 saved as type T clears the pending
                    // operations under both T::TMP1 and T::G5.
                    ClearPendingDevelopmentOperationsAfterSave(operationManager, objectType, pair.Value, processedKeys);
                }
            }
        }

        /// <summary>
        /// Clears pending operations for one type and code. It does nothing if the manager, type or
        /// code is missing, or if the "type::code" key was already cleared during this save. The
        /// key is compared without case.
        /// </summary>
        private void ClearPendingDevelopmentOperationsAfterSave(
            ZenviVoOperationManager operationManager,
            string objectType,
            string gnCode,
            HashSet<string> processedKeys)
        {
            if (operationManager == null || string.IsNullOrWhiteSpace(objectType) || string.IsNullOrWhiteSpace(gnCode))
                return;

            string key = objectType + "::" + gnCode;
            if (!processedKeys.Add(key))
                return;

            operationManager.ClearPendingOperationsAfterSave(objectType, gnCode);
        }

        /// <summary>
        /// Sets the edit mode of each saved object by its code; null objects and blank codes are
        /// skipped.
        /// </summary>
        private void SetDevelopmentObjectsEditMode(List<ZenviVoDicValue> gnObjects, bool editMode)
        {
            if (gnObjects == null)
                return;

            foreach (ZenviVoDicValue generalValue in gnObjects)
            {
                string gnCode = generalValue != null ? generalValue.GetGnCode() : null;
                if (!string.IsNullOrWhiteSpace(gnCode))
                    SetGnEditMode(gnCode, editMode);
            }
        }

        /// <summary>
        /// Only the current node is refreshed when an object is shown; otherwise, or when asked
        /// (rebuildTree), the whole tree is rebuilt. The object is reloaded by code even if selecting
        /// it in the tree fails. With no current code, developmentGnValue is left as it is.
        /// </summary>
        private void RefreshDevelopmentStateAfterMassPendingOperationsCleanup(bool rebuildTree = false)
        {
            // The code is read once, before the tree is touched, so the refresh, the selection and
            // the reload below all use the same code.
            string currentGnCode = GetCurrentDevelopmentGnCode();

            if (DevelopmentGnTreeView != null)
            {
                if (!rebuildTree && !string.IsNullOrWhiteSpace(currentGnCode))
                    DevelopmentGnTreeView.GnNodeRefresh(currentGnCode);
                else
                    DevelopmentGnTreeView.GTVRefresh(true);

                if (!string.IsNullOrWhiteSpace(currentGnCode))
                    TrySelectDevelopmentTreeNodeByGnCode(currentGnCode);
            }

            if (!string.IsNullOrWhiteSpace(currentGnCode))
                developmentGnValue = FindGeneralValueByCode(currentGnCode);

            ZenviVoError error;
            // The object control is shown again even with no current code, so the panel matches
            // whatever developmentGnValue now holds.
            ShowDevelopmentObjectControl(out error);
            if (error != null && error.ErrCode != 0)
                ZenviVoMessage.ZenviVoError(error, "ERROR");

            RefreshDevelopmentExecutedOperationsView();
            RefreshDevelopmentEditToolStripButtonState();
            RefreshDevelopmentUndoToolStripButtonState();
        }

        /// <summary>
        /// Looks for a save routine by name. Targets are tried in array order, and on each non-null
        /// target every public instance method whose name matches the list, ignoring case, is
        /// tried. It stops at the first call that reports success.
        /// </summary>
        private bool TrySaveAllDevelopmentPendingOperations(out string errorMessage)
        {
            errorMessage = null;

            object[] possibleTargets = new object[]
            {
                RepositoryDev,
                Globals.ThisAddIn != null ? Globals.ThisAddIn.RepositoryDev : null,
                Globals.ThisAddIn != null ? Globals.ThisAddIn.Loader : null
            };

            string[] methodNames = new string[]
            {
                "Repository_Save",
                "RepositorySave",
                "Repository_SaveOpn",
                "SaveAll",
                "SaveAllChanges",
                "SaveChanges",
                "SaveModel"
            };

            foreach (object target in possibleTargets)
            {
                if (target == null)
                    continue;

                MethodInfo[] methods = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public);
                foreach (MethodInfo method in methods)
                {
                    bool known = false;
                    foreach (string methodName in methodNames)
                    {
                        if (string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                        {
                            known = true;
                            break;
                        }
                    }

                    if (!known)
                        continue;

                    // errorMessage is reset by each attempt, so after a failure it holds only the
                    // message of the last method tried. An unsupported signature leaves it null,
                    // which is why the default text below is set.
                    if (TryInvokeDevelopmentSaveMethod(target, method, out errorMessage))
                        return true;
                }
            }

            if (string.IsNullOrWhiteSpace(errorMessage))
                errorMessage = "Не удалось найти доступную процедуру сохранения всех операций.";

            return false;
        }

        /// <summary>
        /// Calls the method only if its parameters match one of four shapes: none, (out string),
        /// (string), or (string, out string). Any other shape returns false with no message. The
        /// string argument is VersionCode, or "0" when VersionCode is blank.
        /// </summary>
        private bool TryInvokeDevelopmentSaveMethod(object saveTarget, MethodInfo method, out string errorMessage)
        {
            errorMessage = null;

            try
            {
                ParameterInfo[] parameters = method.GetParameters();
                object result;

                if (parameters.Length == 0)
                {
                    object[] arguments = new object[0];
                    result = method.Invoke(saveTarget, arguments);
                }
                else if (parameters.Length == 1
                    && parameters[0].IsOut
                    && parameters[0].ParameterType == typeof(string).MakeByRefType())
                {
                    object[] arguments = new object[] { null };
                    result = method.Invoke(saveTarget, arguments);
                    if (arguments[0] is string && !string.IsNullOrWhiteSpace((string)arguments[0]))
                        errorMessage = Convert.ToString(arguments[0]);
                }
                else if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
                {
                    object[] arguments = new object[] { string.IsNullOrWhiteSpace(VersionCode) ? "0" : VersionCode };
                    result = method.Invoke(saveTarget, arguments);
                }
                else if (parameters.Length == 2
                    && parameters[0].ParameterType == typeof(string)
                    && parameters[1].IsOut
                    && parameters[1].ParameterType == typeof(string).MakeByRefType())
                {
                    object[] arguments = new object[] { string.IsNullOrWhiteSpace(VersionCode) ? "0" : VersionCode, null };
                    result = method.Invoke(saveTarget, arguments);
                    if (arguments[1] is string && !string.IsNullOrWhiteSpace((string)arguments[1]))
                        errorMessage = Convert.ToString(arguments[1]);
                }
                else
                {
                    return false;
                }

                // Invoke returns null for a void method, so success is decided by whether an out
                // message came back.
                if (result == null)
                    return string.IsNullOrWhiteSpace(errorMessage);

                if (result is bool)
                    return (bool)result;

                // An int result is read as an error code where 0 means success; for example, a
                // return of 3 makes this false.
                if (result is int)
                    return Convert.ToInt32(result) == 0;

                // Other results are checked for a public ErrCode property. A null ErrCode counts
                // as 0. A non-zero code takes its text from ErrMessage, or a default text if that
                // is missing or blank.
                PropertyInfo errCodeProperty = result.GetType().GetProperty("ErrCode", BindingFlags.Instance | BindingFlags.Public);
                if (errCodeProperty != null)
                {
                    object errCodeValue = errCodeProperty.GetValue(result, null);
                    int errCode = errCodeValue == null ? 0 : Convert.ToInt32(errCodeValue);

                    if (errCode == 0)
                        return true;

                    PropertyInfo errMessageProperty = result.GetType().GetProperty("ErrMessage", BindingFlags.Instance | BindingFlags.Public);
                    if (errMessageProperty != null)
                        errorMessage = Convert.ToString(errMessageProperty.GetValue(result, null));

                    if (string.IsNullOrWhiteSpace(errorMessage))
                        errorMessage = "Сохранение завершилось с ошибкой.";

                    return false;
                }

                // A result of any other type counts as success unless the out message is
                // non-blank.
                return string.IsNullOrWhiteSpace(errorMessage);
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside the invoked method arrive wrapped by reflection, so the
                // inner exception's message is preferred when it exists.
                errorMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                return false;
            }
        }

        /* После перезагрузки модели может измениться состав узлов дерева,
           поэтому заново инициализируем обе панели: Development и Management. */
        public ZenviVoError ModelPanel_Reinitialize()
        {
            // When role rights fail, the panel close is scheduled and the new error object is
            // returned without setting ErrCode. Rights are checked again after the reload, inside
            // the reinitialization.
            ZenviVoError error = new ZenviVoError();

            if (!RoleRightsRefresh(Regime))
            {
                ScheduleModelPanelClose();
                return error;
            }

            /* Важно: перед ReinitializeModelPanelAfterRepositoryFileReload
               репозиторий должен быть перезагружен из файла. */
            error.ErrCode = Globals.ThisAddIn.RepositoryFileReload(out error.ErrMessage);
            // A failed file reload returns before anything is reset, so the panel keeps its
            // current objects and state.
            if (error.ErrCode != 0)
                return error;
            ReinitializeModelPanelAfterRepositoryFileReload();

            return error;
        }

        /* После перезагрузки репозитория из файла сначала сбрасываются все ссылки
           на объекты старого репозитория: активный контрол объекта, текущий выбранный
           объект и кэшированные контролы Area/DescProperties/Sheet/Dictionary/Report/Task.
           После этого заново привязывается RepositoryDev, очищаются режимы редактирования
           и pending-операции, а панели инициализируются заново. */
        private void ReloadToolStripButton_Click(object sender, EventArgs e)
        {
            // Reload from file reports any error from reinitialization but does nothing else with
            // it.
            ZenviVoError error = ModelPanel_Reinitialize();
            if (error.ErrCode != 0)
                ZenviVoMessage.ZenviVoError(error, "ERROR");
        }

        /// <summary>
        /// The old editors are disposed before RepositoryDev is rebound. registryOperations is
        /// taken from the new repository before the operation manager is built over it, so the
        /// clearing acts on the new registry.
        /// </summary>
        private void ReinitializeModelPanelAfterRepositoryFileReload()
        {
            ResetDevelopmentObjectControlsAfterRepositoryFileReload();

            RepositoryDev = Globals.ThisAddIn.RepositoryDev;
            registryOperations = RepositoryDev.registryOperations;

            // Edit modes and pending operations belong to the old repository's objects, so both
            // are dropped in full.
            GnEditMode.Clear();

            ZenviVoOperationManager operationManager =
                new ZenviVoOperationManager(registryOperations, null, RepositoryDev);

            operationManager.ClearAllPendingOperations();

            // The rights check comes after the reset, so even when the panel is closed it no
            // longer holds the old repository's editors or operations.
            if (!RoleRightsRefresh(Regime))
            {
                ScheduleModelPanelClose();
                return;
            }

            DevelopmentModelPanel_Init();
            ManagementModelPanel_Init();

            RefreshVersionParametersUserControl();
            RefreshManagementVersionsComboBox(null);
            RefreshManagementDataTablesList();
            RefreshManagementDictionariesList();

            // The tree is bound to the new model and rebuilt only in Development regime, with the
            // client language and today's date as its settings.
            if (Regime == ZENVIVOModelRegime.Development)
            {
                DevelopmentGnTreeView.SetModel(
                    RepositoryDev,
                    Globals.ThisAddIn.ClntParameters.GetLangugeIdnt(),
                    DateTime.Today);
                DevelopmentGnTreeView.GTVRefresh(true);
            }

            RefreshDevelopmentExecutedOperationsView();
            RefreshDevelopmentEditToolStripButtonState();
            RefreshDevelopmentPreviewToolStripButtonState();
            RefreshDevelopmentObjectStatusLabel();
        }

        /// <summary>
        /// The panel is given null as its control before the cached editors are disposed. The
        /// fields are then set to null so none of them keeps a disposed control.
        /// </summary>
        private void ResetDevelopmentObjectControlsAfterRepositoryFileReload()
        {
            SetDevelopmentPanel1Control(null);
            developmentGnValue = null;

            DisposeDevelopmentControl(developmentAreaControl);
            DisposeDevelopmentControl(developmentDescPropertiesControl);
            DisposeDevelopmentControl(developmentSheetControl);
            DisposeDevelopmentControl(developmentDictionaryControl);
            DisposeDevelopmentControl(developmentReportControl);
            DisposeDevelopmentControl(developmentTaskControl);

            developmentAreaControl = null;
            developmentDescPropertiesControl = null;
            developmentSheetControl = null;
            developmentDictionaryControl = null;
            developmentReportControl = null;
            developmentTaskControl = null;
        }

        /// <summary>
        /// Skips null and already disposed controls, so calling it twice on the same control is
        /// harmless.
        /// </summary>
        private static void DisposeDevelopmentControl(System.Windows.Forms.Control control)
        {
            if (control != null && !control.IsDisposed)
                control.Dispose();
        }

        /// <summary>
        /// One button serves both purposes: in edit mode it saves the current object, and otherwise
        /// it switches the object into edit mode. Pending control edits are flushed first so the
        /// save includes them.
        /// </summary>
        private void DevEditSaveToolStripButton_Click(object sender, EventArgs e)
        {
            CommitPendingDevelopmentAutoOperationsBeforeToolStripAction();

            if (developmentGnValue == null)
                return;

            bool editMode = GetCurrentDevelopmentEditMode();
            if (editMode)
            {
                SaveCurrentDevelopmentObject();
            }
            else
                SetCurrentDevelopmentEditMode(true);
        }

        /// <summary>
        /// Saves the current object together with the objects that depend on it. Nothing happens
        /// when there is no current code. On a non-zero result the error is shown and no state is
        /// cleared.
        /// </summary>
        private void SaveCurrentDevelopmentObject()
        {
            string gnCode = GetCurrentDevelopmentGnCode();
            if (string.IsNullOrWhiteSpace(gnCode))
                return;

            string requestedObjectType = developmentGnValue != null
                ? ZenviVoGnOperationsRegistrar.GetObjectTypeKey((ZENVIVOGnTypes)developmentGnValue.GetGnType())
                : string.Empty;

            string message;
            List<ZenviVoDicValue> gnObjects;
            int result = Globals.ThisAddIn.RepositoryDev.Model.General.SaveGnDependentObjectsOpn(
                gnCode,
                out gnObjects,
                out message);

            if (result == 0)
            {
                // The mapping is read right after this save, so it describes the codes that this
                // save changed.
                Dictionary<string, string> gnMapping = Globals.ThisAddIn.RepositoryDev.Model.General.GetLastGnMapping();
                // Pending operations and statuses are cleared before edit modes are switched off
                // and the view is refreshed, so the refreshed list and buttons no longer count
                // this save's operations.
                ClearPendingDevelopmentOperationsAfterSave(gnObjects, gnCode, requestedObjectType, gnMapping);
                ClearDevelopmentUpdateStatuses(gnObjects, gnCode, gnMapping);
                SetDevelopmentObjectsEditMode(gnObjects, false);
                SetCurrentDevelopmentEditMode(false);
                RefreshDevelopmentExecutedOperationsView();
                RefreshDevelopmentUndoToolStripButtonState();
                // New objects got their codes: the tree is built again, as after "Сохранить все".
                if (gnMapping.Count > 0)
                    RefreshDevelopmentStateAfterMassPendingOperationsCleanup(true);
            }
            else
                ZenviVoMessage.ZenviVoError(result, message, "ERROR");
        }

        /// <summary>
        /// With no code, the tree root selected, or a non-editable object, only the button is
        /// refreshed and no mode is stored. Otherwise the object control is shown again so it
        /// redraws in the new mode.
        /// </summary>
        private void SetCurrentDevelopmentEditMode(bool editMode)
        {
            string gnCode = GetCurrentDevelopmentGnCode();
            if (string.IsNullOrWhiteSpace(gnCode) || IsCurrentDevelopmentTreeRootNodeSelected() || !IsCurrentDevelopmentObjectEditable())
            {
                RefreshDevelopmentEditToolStripButtonState();
                return;
            }

            SetGnEditMode(gnCode, editMode);

            ZenviVoError error;
            ShowDevelopmentObjectControl(out error);
            if (error != null && error.ErrCode != 0)
                ZenviVoMessage.ZenviVoError(error, "ERROR");

            RefreshDevelopmentEditToolStripButtonState();
        }

        /* Обновляет внешний вид верхней левой кнопки разработки.
           В режиме редактирования используется картинка сохранения и надпись «Сохранить»,
           в обычном режиме — картинка редактирования и надпись «Редактировать».
           Кнопка недоступна для корня дерева, где редактируемый объект не выбран. */
        private void RefreshDevelopmentEditToolStripButtonState()
        {
            // Enabled needs a current object that is not the tree root, that has a control type
            // other than None, and that is editable. The Save look is only possible when the
            // button is also enabled, so a disabled button always shows Edit.
            if (DevEditSaveToolStripButton == null)
                return;

            bool enabled = developmentGnValue != null
                && !IsCurrentDevelopmentTreeRootNodeSelected()
                && ResolveDevelopmentObjectControlType() != DevelopmentObjectControlType.None
                && IsCurrentDevelopmentObjectEditable();
            bool showSaveCommand = enabled && GetCurrentDevelopmentEditMode();

            DevEditSaveToolStripButton.Enabled = enabled;
            DevEditSaveToolStripButton.Image = showSaveCommand ? developmentSaveImage : developmentEditImage;
            DevEditSaveToolStripButton.Text = showSaveCommand ? "Сохранить" : "Редактировать";
            DevEditSaveToolStripButton.ToolTipText = showSaveCommand ? "Сохранить" : "Редактировать";
            RefreshDevelopmentObjectStatusLabel();
        }

        /* Управляет доступностью кнопок просмотра в верхней панели Development
           в зависимости от типа выбранного объекта.
           Для корня модели и неподдержанных типов кнопки отключаются. */
        private void RefreshDevelopmentPreviewToolStripButtonState()
        {
            // A null type, meaning no object or the root selected, disables all three buttons.
            int? gnType = GetCurrentDevelopmentGnType();
            if (SheetPreviewToolStripButton != null)
                SheetPreviewToolStripButton.Enabled = gnType.HasValue && IsSheetPreviewAllowed(gnType.Value);

            if (SheetsPreviewToolStripButton != null)
                SheetsPreviewToolStripButton.Enabled = gnType.HasValue && IsSheetsPreviewAllowed(gnType.Value);

            if (AreaPreviewToolStripButton != null)
                AreaPreviewToolStripButton.Enabled = gnType.HasValue && IsAreaPreviewAllowed(gnType.Value);
        }

        private int? GetCurrentDevelopmentGnType()
        {
            if (developmentGnValue == null || IsCurrentDevelopmentTreeRootNodeSelected())
                return null;

            return developmentGnValue.GetGnType();
        }

        /// <summary>
        /// Single-sheet preview is allowed for types 4, 5 and 9.
        /// </summary>
        private static bool IsSheetPreviewAllowed(int gnType)
        {
            return gnType == 4
                || gnType == 5
                || gnType == 9;
        }

        /// <summary>
        /// Multi-sheet preview is allowed for types 2, 3 and 5, so type 5 enables both sheet
        /// buttons.
        /// </summary>
        private static bool IsSheetsPreviewAllowed(int gnType)
        {
            return gnType == 5
                || gnType == 2
                || gnType == 3;
        }

        /// <summary>
        /// Area preview is allowed for types 9 and 16, so type 9 enables both single-sheet and area
        /// preview.
        /// </summary>
        private static bool IsAreaPreviewAllowed(int gnType)
        {
            return gnType == 9
                || gnType == 16;
        }

        /* Объекты типов 1, 6 и 10 не редактируются в этой схеме.
           Для них режим EditMode не включается, поэтому кнопка никогда не переходит в режим сохранения. */
        private bool IsCurrentDevelopmentObjectEditable()
        {
            // GetCurrentDevelopmentEditMode and SetCurrentDevelopmentEditMode both use this check,
            // so a non-editable type is never in edit mode, whatever GnEditMode holds.
            return IsDevelopmentObjectEditable(developmentGnValue);
        }

        /// <summary>
        /// A null value is never editable; every other type except 1, 6 and 10 is.
        /// </summary>
        private static bool IsDevelopmentObjectEditable(ZenviVoDicValue value)
        {
            if (value == null)
                return false;

            int gnType = value.GetGnType();
            return gnType != 1
                && gnType != 6
                && gnType != 10;
        }

        /// <summary>
        /// Gives false for a blank code or a non-editable object even when GnEditMode holds true
        /// for that code.
        /// </summary>
        private bool GetCurrentDevelopmentEditMode()
        {
            string gnCode = GetCurrentDevelopmentGnCode();
            if (string.IsNullOrWhiteSpace(gnCode) || !IsCurrentDevelopmentObjectEditable())
                return false;

            return GetGnEditMode(gnCode);
        }

        private string GetCurrentDevelopmentGnCode()
        {
            return developmentGnValue != null ? developmentGnValue.GetGnCode() : null;
        }

        private bool IsCurrentDevelopmentTreeRootNodeSelected()
        {
            // With no tree or no selected node this gives false, so such cases are not treated as
            // the root.
            return IsDevelopmentTreeRootNode(DevelopmentGnTreeView != null ? DevelopmentGnTreeView.SelectedNode : null);
        }

        private static bool IsDevelopmentTreeRootNode(TreeNode node)
        {
            /* В дереве Development корень модели является узлом верхнего уровня.
               Это достаточно для режима отображения и не зависит от текущей локали. */
            return node != null && node.Parent == null;
        }

        /// <summary>
        /// A missing entry means not in edit mode. Blank codes always give false.
        /// </summary>
        private bool GetGnEditMode(string gnCode)
        {
            if (string.IsNullOrWhiteSpace(gnCode))
                return false;

            bool editMode;
            return GnEditMode.TryGetValue(gnCode, out editMode) && editMode;
        }

        /// <summary>
        /// Blank codes are ignored, so GnEditMode never gets an empty key.
        /// </summary>
        private void SetGnEditMode(string gnCode, bool editMode)
        {
            if (string.IsNullOrWhiteSpace(gnCode))
                return;

            GnEditMode[gnCode] = editMode;
        }

        /// <summary>
        /// A writable property named EditMode, matched without case and public or not, wins.
        /// SetEditMode(bool) is tried only when no such property exists, and nothing happens if
        /// neither is found.
        /// </summary>
        private void ApplyEditModeToCurrentDevelopmentControl(bool editMode)
        {
            if (currentDevelopmentObjectControl == null)
                return;

            /* У разных редакторов режим задаётся либо свойством EditMode,
               либо методом SetEditMode(). Пробуем оба варианта. */
            PropertyInfo property = currentDevelopmentObjectControl.GetType().GetProperty(
                "EditMode",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);

            if (property != null && property.CanWrite)
            {
                property.SetValue(currentDevelopmentObjectControl, editMode, null);
                return;
            }

            MethodInfo method = currentDevelopmentObjectControl.GetType().GetMethod(
                "SetEditMode",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase,
                null,
                new Type[] { typeof(bool) },
                null);

            if (method != null)
                method.Invoke(currentDevelopmentObjectControl, new object[] { editMode });
        }

        /// <summary>
        /// Accepts either a ZenviVoDicValue itself or an object whose public GeneralValue property
        /// or field holds one. It gives null in every other case.
        /// </summary>
        private static ZenviVoDicValue ExtractGeneralValue(object selectedGn)
        {
            if (selectedGn == null)
                return null;

            ZenviVoDicValue directValue = selectedGn as ZenviVoDicValue;
            if (directValue != null)
                return directValue;

            object nestedValue = GetObjectMemberValue(selectedGn, "GeneralValue");
            return nestedValue as ZenviVoDicValue;
        }

        /// <summary>
        /// Looks up a public instance property by name, ignoring case, and falls back to a public
        /// field. It gives null if neither is found or the input is empty.
        /// </summary>
        private static object GetObjectMemberValue(object source, string memberName)
        {
            if (source == null || string.IsNullOrWhiteSpace(memberName))
                return null;

            PropertyInfo property = source.GetType().GetProperty(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (property != null)
                return property.GetValue(source, null);

            FieldInfo field = source.GetType().GetField(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (field != null)
                return field.GetValue(source);

            return null;
        }

        /// <summary>
        /// Reads "createdGnCode" from the operation's output. A missing output, a missing key or a
        /// JSON null all give null.
        /// </summary>
        private static string GetCreatedGnCode(ZenviVoOperationResult result)
        {
            if (result == null || result.OutputData == null)
                return null;

            JToken token = result.OutputData["createdGnCode"];
            return token == null || token.Type == JTokenType.Null ? null : Convert.ToString(token);
        }

        /// <summary>
        /// Linear scan of every general value in the model, returning the first whose code matches
        /// without case. It gives null for a blank code or no match.
        /// </summary>
        private ZenviVoDicValue FindGeneralValueByCode(string gnCode)
        {
            if (string.IsNullOrWhiteSpace(gnCode))
                return null;

            foreach (ZenviVoDicValue value in RepositoryDev.Model.General.Values)
            {
                ZenviVoDicValue candidateValue = value;
                if (candidateValue != null && string.Equals(candidateValue.GetGnCode(), gnCode, StringComparison.OrdinalIgnoreCase))
                    return candidateValue;
            }

            return null;
        }

        private bool TrySelectDevelopmentTreeNodeByGnCode(string gnCode)
        {
            if (string.IsNullOrWhiteSpace(gnCode))
                return false;

            /* SetSelectedGN(string) не возвращает признак успешного поиска,
               поэтому после выбора явно сверяем фактически выбранный объект. */
            try
            {
                // The selection is checked by reading back the selected object and comparing its
                // code without case. A mismatch falls through to the node search below just as an
                // exception does.
                DevelopmentGnTreeView.SetSelectedGN(gnCode);
                object selectedGn = DevelopmentGnTreeView.GetSelectedGN();
                ZenviVoDicValue selectedValue = ExtractGeneralValue(selectedGn);
                if (selectedValue != null
                    && string.Equals(selectedValue.GetGnCode(), gnCode, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch
            {
                /* При ошибке ниже выполняется резервный поиск по узлам дерева. */
            }

            // The fallback searches each top-level node in turn and selects the first node that
            // matches. It scrolls that node into view and reports success.
            foreach (TreeNode rootNode in DevelopmentGnTreeView.Nodes)
            {
                TreeNode node = FindDevelopmentTreeNodeByGnCode(rootNode, gnCode);
                if (node == null)
                    continue;

                DevelopmentGnTreeView.SelectedNode = node;
                node.EnsureVisible();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pre-order search: a node is tested before its children, so the match nearest the top in
        /// each branch wins.
        /// </summary>
        private TreeNode FindDevelopmentTreeNodeByGnCode(TreeNode rootNode, string gnCode)
        {
            if (rootNode == null)
                return null;

            if (DoesDevelopmentTreeNodeMatchGnCode(rootNode, gnCode))
                return rootNode;

            foreach (TreeNode childNode in rootNode.Nodes)
            {
                TreeNode foundNode = FindDevelopmentTreeNodeByGnCode(childNode, gnCode);
                if (foundNode != null)
                    return foundNode;
            }

            return null;
        }

        /// <summary>
        /// A node matches when its Name equals the code, or when ExtractGnCodeFromObject yields the
        /// code from the node itself or from its Tag. All comparisons ignore case, and a blank code
        /// never matches.
        /// </summary>
        private static bool DoesDevelopmentTreeNodeMatchGnCode(TreeNode node, string gnCode)
        {
            if (node == null || string.IsNullOrWhiteSpace(gnCode))
                return false;

            if (string.Equals(node.Name, gnCode, StringComparison.OrdinalIgnoreCase))
                return true;

            string foundGnCode = ExtractGnCodeFromObject(node);
            if (!string.IsNullOrWhiteSpace(foundGnCode)
                && string.Equals(foundGnCode, gnCode, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            object tagValue = node.Tag;
            foundGnCode = ExtractGnCodeFromObject(tagValue);
            return !string.IsNullOrWhiteSpace(foundGnCode)
                && string.Equals(foundGnCode, gnCode, StringComparison.OrdinalIgnoreCase);
        }

    }
}
