/*
 * Manages the development-mode object tree of the model panel: it turns drag-and-drop positions
 * into validated move operations, shows the editor control that matches the selected object's
 * type, lists pending (unsaved) operations and undoes them. A drop goes through
 * TryResolveDevelopmentGnTreeMoveTarget, which yields a parent code and a "before" sibling code.
 * ExecuteDevelopmentGnTreeMoveOperation then runs those codes as an operation through
 * MShOperationManager. Selection loads the object's elements, sets the shared developmentGnValue
 * and swaps a cached per-type control into the split container's first panel. Undo allows only the
 * latest pending operation per object and routes it by operation code to a restore routine. Each
 * restore validates the hierarchy before the operation leaves the pending list.
 */
using ElveBex.DraroTro;
using ElveBex.MSHNavigator;
using ElveBex.ZENVIVONavigator.GnArea;
using ElveBex.ZENVIVONavigator.GnDescription;
using ElveBex.ZENVIVONavigator.GnDictionary;
using ElveBex.ZENVIVONavigator.GnReport;
using ElveBex.ZENVIVONavigator.GnSheet;
using ElveBex.ZENVIVONavigator.GnTask;
using ElveBex.GeneralObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElveBex.ZENVIVORepModel
{
    public partial class ModelPanel2 : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Splits the drop row into thirds: the top third inserts before the drop node under the
        /// drop node's parent, the bottom third inserts before the drop node's next sibling, and
        /// the middle makes the dragged value a child of the drop node. If the preferred placement
        /// fails validation, it falls back to a child placement, then to a sibling placement split
        /// at the row's half. The result is true only for a validated placement that differs from
        /// the current one; a no-op returns false even though both outputs were filled.
        /// </summary>
        bool TryResolveDevelopmentGnTreeMoveTarget(TreeNode draggedNode, TreeNode dropNode, int mouseY, out string newParentCode, out string beforeGnCode)
        {
            // Cleared first so every early false return leaves both outputs null.
            newParentCode = null;
            beforeGnCode = null;

            MShDicValue draggedValue = draggedNode != null ? ExtractGeneralValue(draggedNode.Tag) : null;
            MShDicValue dropValue = dropNode != null ? ExtractGeneralValue(dropNode.Tag) : null;
            // Rejects values that may not be moved, drops on nodes whose tag carries no general
            // value, and a drop of a node onto itself (codes compared case-insensitively).
            if (!CanMoveDevelopmentGnTreeValue(draggedValue) || dropValue == null || string.Equals(draggedValue.ValCode, dropValue.ValCode, StringComparison.OrdinalIgnoreCase))
                return false;

            // Math.Max keeps the divisor at least 1 for zero-height bounds. Example with a height
            // of 18: relativeY below 6 means before, above 12 means after, and 6 to 12 is the
            // middle band.
            int rowHeight = Math.Max(1, dropNode.Bounds.Height);
            int relativeY = mouseY - dropNode.Bounds.Top;
            bool insertBefore = relativeY < rowHeight / 3;
            bool insertAfter = relativeY > (rowHeight * 2) / 3;

            // A node without a parent cannot take a sibling placement, so root-level drops go
            // straight to the child check.
            if ((insertBefore || insertAfter) && dropNode.Parent != null)
            {
                MShDicValue sameParentValue = ExtractGeneralValue(dropNode.Parent.Tag);
                // For an "after" drop, the before code is the next tree sibling, skipping the
                // dragged node itself. When no later sibling exists, null means the value is
                // appended at the end of the parent's children.
                string beforeCandidate = insertBefore ? dropValue.ValCode : GetNextDevelopmentTreeSiblingCode(dropNode, draggedValue.ValCode);
                if (sameParentValue != null && IsAllowedDevelopmentGnTreeMove(draggedValue, sameParentValue, beforeCandidate))
                {
                    newParentCode = sameParentValue.ValCode;
                    beforeGnCode = beforeCandidate;
                    return !IsDevelopmentGnTreeMoveNoOp(draggedValue, newParentCode, beforeGnCode);
                }
            }

            // Reached for the middle band, or when the sibling placement was rejected: the dragged
            // value becomes the last child of the drop value.
            if (IsAllowedDevelopmentGnTreeMove(draggedValue, dropValue, null))
            {
                newParentCode = dropValue.ValCode;
                beforeGnCode = null;
                return !IsDevelopmentGnTreeMoveNoOp(draggedValue, newParentCode, beforeGnCode);
            }

            // Last resort when the drop value cannot be a parent: sibling placement by halves,
            // where the upper half goes before the drop node and the lower half after it.
            if (dropNode.Parent != null)
            {
                MShDicValue sameParentValue = ExtractGeneralValue(dropNode.Parent.Tag);
                string beforeCandidate = relativeY <= rowHeight / 2 ? dropValue.ValCode : GetNextDevelopmentTreeSiblingCode(dropNode, draggedValue.ValCode);
                if (sameParentValue != null && IsAllowedDevelopmentGnTreeMove(draggedValue, sameParentValue, beforeCandidate))
                {
                    newParentCode = sameParentValue.ValCode;
                    beforeGnCode = beforeCandidate;
                    return !IsDevelopmentGnTreeMoveNoOp(draggedValue, newParentCode, beforeGnCode);
                }
            }

            return false;
        }

        /// <summary>
        /// Asks the model's GnHierarchyValidate whether a value of the dragged value's gn type may
        /// sit under the new parent before the given sibling; a null error or ErrCode 0 counts as
        /// allowed. Missing codes, repository, model or General collection give false without
        /// calling it.
        /// </summary>
        bool IsAllowedDevelopmentGnTreeMove(MShDicValue draggedValue, MShDicValue newParentValue, string beforeGnCode)
        {
            if (draggedValue == null || newParentValue == null ||
                string.IsNullOrWhiteSpace(draggedValue.ValCode) ||
                string.IsNullOrWhiteSpace(newParentValue.ValCode) ||
                RepositoryDev == null || RepositoryDev.Model == null || RepositoryDev.Model.General == null)
                return false;

            MShError error = RepositoryDev.Model.General.GnHierarchyValidate(
                (MSHGnTypes)draggedValue.GetGnType(),
                draggedValue.ValCode,
                newParentValue.ValCode,
                beforeGnCode,
                true,
                false);
            return error == null || error.ErrCode == 0;
        }

        /// <summary>
        /// Walks the tree siblings after node in display order. Returns the code of the first one
        /// whose tag yields a general value and whose code differs from excludedGnCode, or null
        /// when none is left, which means the end of the list.
        /// </summary>
        static string GetNextDevelopmentTreeSiblingCode(TreeNode node, string excludedGnCode)
        {
            for (TreeNode sibling = node != null ? node.NextNode : null; sibling != null; sibling = sibling.NextNode)
            {
                MShDicValue value = ExtractGeneralValue(sibling.Tag);
                if (value != null && !string.Equals(value.ValCode, excludedGnCode, StringComparison.OrdinalIgnoreCase))
                    return value.ValCode;
            }

            return null;
        }

        /// <summary>
        /// Compares the proposed placement with the model's current one. The current parent is the
        /// first hierarchy link's Item2, and the current "before" is the next sibling in the model.
        /// Both must match, case-insensitively, with null equal to null. Example: A is the last
        /// child of P, and the proposal is parent P with a null before code, so nothing changes. A
        /// value without hierarchy links counts as a no-op and is therefore never moved.
        /// </summary>
        bool IsDevelopmentGnTreeMoveNoOp(MShDicValue draggedValue, string newParentCode, string beforeGnCode)
        {
            if (draggedValue == null || draggedValue.HierLinks == null || draggedValue.HierLinks.Length == 0)
                return true;

            string currentParentCode = draggedValue.HierLinks[0].Item2;
            string currentNextSiblingCode = GetNextGeneralSiblingCode(draggedValue);
            return string.Equals(currentParentCode, newParentCode, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(currentNextSiblingCode, beforeGnCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Finds the next sibling from the model, not the tree. It collects non-deleted values
        /// whose first hierarchy link names the same parent, orders them by that link's Item3, and
        /// returns the code following value. The result is null when value is last or not found.
        /// </summary>
        string GetNextGeneralSiblingCode(MShDicValue value)
        {
            if (value == null || value.HierLinks == null || value.HierLinks.Length == 0 ||
                RepositoryDev == null || RepositoryDev.Model == null || RepositoryDev.Model.General == null)
                return null;

            string parentCode = value.HierLinks[0].Item2;
            List<MShDicValue> siblings = RepositoryDev.Model.General.Values
                .Where(sibling => sibling != null &&
                    sibling.State != MShDicValue.DicValueState.Deleted &&
                    sibling.HierLinks != null &&
                    sibling.HierLinks.Length > 0 &&
                    string.Equals(sibling.HierLinks[0].Item2, parentCode, StringComparison.OrdinalIgnoreCase))
                .OrderBy(sibling => sibling.HierLinks[0].Item3)
                .ToList();

            int index = siblings.FindIndex(sibling => string.Equals(sibling.ValCode, value.ValCode, StringComparison.OrdinalIgnoreCase));
            return index >= 0 && index + 1 < siblings.Count ? siblings[index + 1].ValCode : null;
        }

        /// <summary>
        /// Pending auto operations are committed first, so the move is recorded after them. The
        /// value is then looked up again by code and rechecked before the move operation code,
        /// target and JSON payload are built from its gn type.
        /// </summary>
        void ExecuteDevelopmentGnTreeMoveOperation(string gnCode, string newParentCode, string beforeGnCode)
        {
            if (string.IsNullOrWhiteSpace(gnCode) || string.IsNullOrWhiteSpace(newParentCode))
                return;

            CommitPendingDevelopmentAutoOperationsBeforeToolStripAction();

            MShDicValue selectedValue = FindGeneralValueByCode(gnCode);
            if (!CanMoveDevelopmentGnTreeValue(selectedValue))
                return;

            MSHGnTypes gnType = (MSHGnTypes)selectedValue.GetGnType();
            string operationCode = MShGnOperationsRegistrar.GetMoveOperationCode(gnType);
            JObject operationData = new JObject();
            operationData["gnCode"] = gnCode;
            operationData["newParentCode"] = newParentCode;
            // beforeGnCode is left out of the payload when empty, which stands for appending at
            // the end.
            if (!string.IsNullOrWhiteSpace(beforeGnCode))
                operationData["beforeGnCode"] = beforeGnCode;

            MShOperationTarget target = new MShOperationTarget
            {
                ObjectType = MShGnOperationsRegistrar.GetObjectTypeKey(gnType),
                ObjectId = gnCode,
                Scope = MShOperationTargetScope.WholeObject
            };

            // A new manager is created per call over the shared registryOperations and
            // RepositoryDev; the null arguments are passed as they stand.
            MShOperationManager operationManager = new MShOperationManager(registryOperations, null, RepositoryDev);
            MShOperationResult operationResult = operationManager.StartFromUi(
                operationCode,
                target,
                operationData,
                "UI",
                null);
            // A null or cancelled result ends silently; only an unsuccessful result reports an
            // error.
            if (operationResult == null || operationResult.IsCancelled)
                return;

            if (!operationResult.Success)
            {
                MShError error = new MShError();
                error.ErrCode = -1;
                // ErrorText is preferred; Message is the fallback when ErrorText is blank.
                error.ErrMessage = !string.IsNullOrWhiteSpace(operationResult.ErrorText)
                    ? operationResult.ErrorText
                    : operationResult.Message;
                MShMessage.MShError(error, "ERROR");
                return;
            }

            // Successful moves go through the same UI post-processing as other development
            // operations.
            HandleDevelopmentOperationUiResult(operationCode, operationResult);
        }

        /// <summary>
        /// BeginInvoke defers the tree rebuild to the message loop, so it runs after the current
        /// event handler returns. Without a window handle the refresh runs at once. After
        /// GTVRefresh the moved node is reselected, and developmentGnValue is reloaded from the
        /// model by code.
        /// </summary>
        void QueueRefreshDevelopmentGnTreeAfterMove(string gnCode)
        {
            Action refreshAction = () =>
            {
                // The panel or tree may have been disposed by the time the queued action runs.
                if (IsDisposed || DevelopmentGnTreeView == null || DevelopmentGnTreeView.IsDisposed)
                    return;

                DevelopmentGnTreeView.GTVRefresh(true);
                if (!string.IsNullOrWhiteSpace(gnCode))
                {
                    TrySelectDevelopmentTreeNodeByGnCode(gnCode);
                    developmentGnValue = FindGeneralValueByCode(gnCode);
                }
                DevelopmentGnTreeView.Focus();
            };

            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(refreshAction);
            else
                refreshAction();
        }

        /// <summary>
        /// Pending auto operations are committed before switching objects, so edits to the previous
        /// object are recorded. An empty selection clears the shared value and the panel. Otherwise
        /// the elements load, the matching control is shown, and only then are the operations list
        /// and undo button refreshed. Err is replaced by ShowDevelopmentObjectControl's output, so
        /// an error there skips that refresh and is shown instead.
        /// </summary>
        private void DevelopmentGnTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            CommitPendingDevelopmentAutoOperationsBeforeToolStripAction();

            MShError Err = new MShError();
            object selectedInstance = DevelopmentGnTreeView.GetSelectedGN();
            if (selectedInstance == null)
            {
                developmentGnValue = null;
                SetDevelopmentPanel1Control(null);
                RefreshDevelopmentEditToolStripButtonState();
                RefreshDevelopmentPreviewToolStripButtonState();
                return;
            }

            developmentGnValue = ExtractGeneralValue(selectedInstance);

            // GnElementsLoadOpn reports through its return code, where 0 means the elements
            // loaded, and its message goes into Err.ErrMessage.
            Err.ErrCode = RepositoryDev.Model.General.GnElementsLoadOpn(developmentGnValue, out Err.ErrMessage);
            if (Err.ErrCode == 0)
            {
                ShowDevelopmentObjectControl(out Err);
                RefreshDevelopmentEditToolStripButtonState();
                RefreshDevelopmentPreviewToolStripButtonState();
            }
            if (Err.ErrCode == 0)
            {
                RefreshDevelopmentExecutedOperationsView();
                RefreshDevelopmentUndoToolStripButtonState();
            }
            if (Err.ErrCode != 0)
                MShMessage.MShError(Err, "ERROR");
        }

        /// <summary>
        /// One cached control per kind is built on first use and retargeted afterwards with the
        /// current edit mode and value, so objects of the same kind share one control instance.
        /// Only the dictionary refresh writes Err; the other kinds leave it as the newly created
        /// MShError.
        /// </summary>
        void ShowDevelopmentObjectControl(out MShError Err)
        {
            Err = new MShError();

            // None leaves control null, which clears the panel.
            DevelopmentObjectControlType controlType = ResolveDevelopmentObjectControlType();
            Control control = null;
            bool edit = GetCurrentDevelopmentEditMode();

            switch (controlType)
            {
                case DevelopmentObjectControlType.GnAreaControl:
                    if (developmentAreaControl == null)
                        developmentAreaControl = new GnAreaControl(RepositoryDev, edit, developmentGnValue);
                    else
                        developmentAreaControl.GnAreaControl_Set(edit, developmentGnValue);
                    control = developmentAreaControl;
                    break;

                case DevelopmentObjectControlType.GnDescProperties:
                    if (developmentDescPropertiesControl == null)
                        developmentDescPropertiesControl = new GnDescProperties(RepositoryDev, edit, developmentGnValue);
                    else
                        developmentDescPropertiesControl.GnDescProperties_Set(edit, developmentGnValue);
                    control = developmentDescPropertiesControl;
                    break;

                case DevelopmentObjectControlType.GnSheetControl:
                    if (developmentSheetControl == null)
                        developmentSheetControl = new GnSheetControl(RepositoryDev, edit, developmentGnValue);
                    else
                        developmentSheetControl.GnSheetControl_Set(edit, developmentGnValue);
                    control = developmentSheetControl;
                    break;

                case DevelopmentObjectControlType.DictionaryControl:
                    if (developmentDictionaryControl == null)
                        developmentDictionaryControl = new DictionaryControl(RepositoryDev, edit, developmentGnValue);
                    else
                        developmentDictionaryControl.DictionaryControl_Refresh(out Err, edit, developmentGnValue);
                    control = developmentDictionaryControl;
                    break;

                case DevelopmentObjectControlType.GnReportControl:
                    if (developmentReportControl == null)
                        developmentReportControl = new GnReportControl(RepositoryDev, edit, developmentGnValue);
                    else
                        developmentReportControl.GnReportControl_Set(edit, developmentGnValue);
                    control = developmentReportControl;
                    break;

                case DevelopmentObjectControlType.GnTaskControl:
                    if (developmentTaskControl == null)
                        developmentTaskControl = new GnTaskControl(RepositoryDev, edit, developmentGnValue);
                    else
                        developmentTaskControl.GnTaskControl_Set(edit, developmentGnValue);
                    control = developmentTaskControl;
                    break;
            }

            SetDevelopmentPanel1Control(control);

            RefreshDevelopmentEditToolStripButtonState();
            RefreshDevelopmentPreviewToolStripButtonState();
        }

        /// <summary>
        /// No value, or a selected root node, gives None; gn types not listed below also give None
        /// and so an empty panel.
        /// </summary>
        DevelopmentObjectControlType ResolveDevelopmentObjectControlType()
        {
            if (developmentGnValue == null || IsCurrentDevelopmentTreeRootNodeSelected())
                return DevelopmentObjectControlType.None;

            int gnType = developmentGnValue.GetGnType();

            switch (gnType)
            {
                case (int)MSHGnTypes.Overall:    // 1
                case (int)MSHGnTypes.Domain:     // 2
                case (int)MSHGnTypes.SubDomain:  // 3
                case (int)MSHGnTypes.UserFolder:      // 7
                case (int)MSHGnTypes.Filter:     // 10
                case (int)MSHGnTypes.Data:       // 11
                case (int)MSHGnTypes.Period:     // 15
                case (int)MSHGnTypes.StructElem: // 21
                    return DevelopmentObjectControlType.GnDescProperties;

                case (int)MSHGnTypes.SubSet:     // 4
                case (int)MSHGnTypes.WorksheetWithDic:      // 5
                    return DevelopmentObjectControlType.GnSheetControl;

                case (int)MSHGnTypes.Dictionary:    // 6
                case (int)MSHGnTypes.AxisDictionary:// 8
                case (int)MSHGnTypes.StructDict:    // 26
                    return DevelopmentObjectControlType.DictionaryControl;

                case (int)MSHGnTypes.Display:    // 9
                case (int)MSHGnTypes.Area:       // 16
                    return DevelopmentObjectControlType.GnAreaControl;

                case (int)MSHGnTypes.Report:     // 27
                    return DevelopmentObjectControlType.GnReportControl;

                case (int)MSHGnTypes.Task:                 // 13
                case (int)MSHGnTypes.TaskEvent:            // 14
                case (int)MSHGnTypes.Condition:            // 17
                case (int)MSHGnTypes.Parameter:            // 18
                case (int)MSHGnTypes.User:                 // 19
                case (int)MSHGnTypes.WebExport:                // 20
                case (int)MSHGnTypes.TempTask:             // 22
                case (int)MSHGnTypes.EventHandle:          // 23
                case (int)MSHGnTypes.GlobalUpdateSettings: // 24
                case (int)MSHGnTypes.TaskPeriod:           // 25
                    return DevelopmentObjectControlType.GnTaskControl;

                default:
                    return DevelopmentObjectControlType.None;
            }
        }

        /// <summary>
        /// When the control is already shown, the reference check skips the clear and re-add. This
        /// lets every selection call it with a reused control.
        /// </summary>
        void SetDevelopmentPanel1Control(Control control)
        {
            if (object.ReferenceEquals(currentDevelopmentObjectControl, control))
                return;

            // SuspendLayout and ResumeLayout batch the clear and add into one layout pass.
            // Controls.Clear removes controls without disposing them, so the cached editors stay
            // usable.
            DevelopmentSplitContainer.Panel1.SuspendLayout();
            DevelopmentSplitContainer.Panel1.Controls.Clear();

            if (control != null)
            {
                control.Dock = DockStyle.Fill;
                DevelopmentSplitContainer.Panel1.Controls.Add(control);
            }

            currentDevelopmentObjectControl = control;
            DevelopmentSplitContainer.Panel1.ResumeLayout();
        }

        /// <summary>
        /// Rebuilds the pending list in the order the manager returns. Each row shows the execution
        /// time as day.month.year with 24-hour time, then the operation name, or the code when the
        /// name is blank, then the object display name. Tag keeps the operation for the undo
        /// handlers. BeginUpdate and EndUpdate avoid repainting per item.
        /// </summary>
        void RefreshDevelopmentExecutedOperationsView()
        {
            DevExecOperationsListView.BeginUpdate();
            DevExecOperationsListView.Items.Clear();
            foreach (MShExecutedOperation operation in MShOperationManager.GetAllPendingOperations())
            {
                string objectDisplayName = ResolvePendingOperationObjectDisplayName(operation);
                ListViewItem item = new ListViewItem(operation.ExecuteDateTime.ToString("dd.MM.yyyy HH:mm:ss"));
                item.SubItems.Add(string.IsNullOrWhiteSpace(operation.OperationName) ? operation.OperationCode : operation.OperationName);
                item.SubItems.Add(objectDisplayName);
                item.Tag = operation;
                DevExecOperationsListView.Items.Add(item);
            }
            DevExecOperationsListView.EndUpdate();
            // The group caption is set again on every refresh.
            DevGnObjectsOperationsHistGroupBox.Text = "Не сохраненные операции";
            RefreshDevelopmentUndoToolStripButtonState();
            RefreshDevelopmentObjectStatusLabel();
        }

        /// <summary>
        /// Looks up the first general value whose gn code matches the target ObjectId. It returns
        /// that value's short name, or its code in angle brackets when the name is blank. An id
        /// with no matching value is shown as "&lt;id&gt;", and a missing target gives an empty
        /// string.
        /// </summary>
        string ResolvePendingOperationObjectDisplayName(MShExecutedOperation operation)
        {
            if (operation == null || operation.Target == null || string.IsNullOrWhiteSpace(operation.Target.ObjectId))
                return string.Empty;

            MShDicValue value = null;
            foreach (MShDicValue candidate in RepositoryDev.Model.General.Values)
            {
                // value is reset to null on every miss, so after the loop it is non-null only if
                // the break was taken.
                value = candidate;
                if (value != null && string.Equals(value.GetGnCode(), operation.Target.ObjectId, StringComparison.OrdinalIgnoreCase))
                    break;

                value = null;
            }

            if (value == null)
                return "<" + operation.Target.ObjectId + ">";

            string name = value.GetShortName();
            if (!string.IsNullOrWhiteSpace(name))
                return name;

            string code = value.GetGnCode();
            if (!string.IsNullOrWhiteSpace(code))
                return "<" + code + ">";

            return string.Empty;
        }

        private void DevExecOperationsListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            RefreshDevelopmentUndoToolStripButtonState();
        }

        private void DevUndoOperationToolStripButton_Click(object sender, EventArgs e)
        {
            CommitPendingDevelopmentAutoOperationsBeforeToolStripAction();

            // Undoes the selected list row, or the latest pending operation when nothing is
            // selected.
            MShExecutedOperation operation = GetSelectedOrLatestExecutedOperation();
            if (operation == null)
                return;
            TryUndoExecutedOperation(operation);
        }

        /// <summary>
        /// Repeatedly undoes the first pending operation until the list is empty or an undo fails.
        /// The loop ends only if each successful undo removes its operation from the pending list,
        /// as the branches in this file do. Full success turns off edit mode everywhere, clears the
        /// pending operations and refreshes the whole state; a partial run refreshes only the list
        /// and buttons, leaving the rest pending.
        /// </summary>
        private void DevUndoAllOperationsToolStripButton_Click(object sender, EventArgs e)
        {
            CommitPendingDevelopmentAutoOperationsBeforeToolStripAction();

            bool allUndone = true;
            while (true)
            {
                MShExecutedOperation operation = GetLatestExecutedOperation();
                if (operation == null)
                    break;

                if (!TryUndoExecutedOperation(operation))
                {
                    allUndone = false;
                    break;
                }
            }

            if (allUndone)
            {
                SetAllDevelopmentObjectsEditMode(false);
                ClearAllPendingDevelopmentOperations();
                RefreshDevelopmentStateAfterMassPendingOperationsCleanup();
            }
            else
            {
                RefreshDevelopmentExecutedOperationsView();
                RefreshDevelopmentUndoToolStripButtonState();
            }
        }

        /// <summary>
        /// Treats index 0 of GetAllPendingOperations as the latest, so the manager's list is read
        /// newest-first.
        /// </summary>
        MShExecutedOperation GetLatestExecutedOperation()
        {
            List<MShExecutedOperation> operations = MShOperationManager.GetAllPendingOperations();
            return operations.Count > 0 ? operations[0] : null;
        }

        /// <summary>
        /// RollbackObjectId, when set, names the object whose before-state was saved; otherwise the
        /// target's ObjectId is used.
        /// </summary>
        static string GetOperationRestoreObjectCode(MShExecutedOperation operation)
        {
            if (operation == null)
                return null;

            if (!string.IsNullOrWhiteSpace(operation.RollbackObjectId))
                return operation.RollbackObjectId;

            return operation.Target != null ? operation.Target.ObjectId : null;
        }

        /// <summary>
        /// Enforces last-in-first-out per object: an operation can be undone only if its
        /// ExecutionId matches the latest pending operation for the same target type and id. The
        /// operation code then selects a restore routine: specific handlers are checked first, and
        /// a generic JSON overwrite of the live value comes last. Every refusal shows an
        /// information box and returns false, leaving the operation pending.
        /// </summary>
        bool TryUndoExecutedOperation(MShExecutedOperation operation)
        {
            if (operation == null)
                return false;
            if (operation.Target == null || string.IsNullOrWhiteSpace(operation.Target.ObjectId))
            {
                MessageBox.Show("Для выбранной операции не определен объект восстановления.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            MShExecutedOperation latestOperation = MShOperationManager.GetLatestPendingOperation(operation.Target.ObjectType, operation.Target.ObjectId);
            if (latestOperation == null || latestOperation.ExecutionId != operation.ExecutionId)
            {
                MessageBox.Show("Можно отменить только последнюю не сохраненную операцию по объекту.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // Create operations are handled before the saved-state check, since their undo does
            // not need ObjectJsonBeforeExecution.
            if (IsCreateOperationCode(operation.OperationCode))
                return UndoCreateOperation(operation);

            if (string.IsNullOrWhiteSpace(operation.ObjectJsonBeforeExecution))
            {
                MessageBox.Show("Для выбранной операции не сохранено исходное состояние объекта. Отмена недоступна.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            string objectGnCode = GetOperationRestoreObjectCode(operation);
            if (string.IsNullOrWhiteSpace(objectGnCode))
            {
                MessageBox.Show("Для выбранной операции не определен объект, по которому сохранено исходное состояние.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            if (IsMoveOperationCode(operation.OperationCode))
                return UndoMoveOperation(operation);

            if (IsDeleteOperationCode(operation.OperationCode))
                return UndoDeleteOperation(operation);

            if (string.Equals(operation.OperationCode, MShGnOperationsRegistrar.GetEditDictionaryPropertiesOperationCode(), StringComparison.OrdinalIgnoreCase))
                return UndoEditDictionaryPropertiesOperation(operation);

            // Value edits and value loads restore the dictionary that the restore code names from
            // the saved JSON.
            if (string.Equals(operation.OperationCode, MShGnOperationsRegistrar.GetEditValuesOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operation.OperationCode, MShGnOperationsRegistrar.GetLoadValuesOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                MShDictionary dictionary;
                if (!RepositoryDev.Model.Dictionaries.TryGetValue(objectGnCode, out dictionary) || dictionary == null)
                {
                    MessageBox.Show("Не удалось найти справочник для восстановления значений.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                string error;
                if (!RestoreDictionaryValuesOperationState(dictionary, operation.ObjectJsonBeforeExecution, out error))
                {
                    MessageBox.Show(error, "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // The hierarchy is checked before the operation leaves the pending list; on
                // failure the method returns false with the operation still listed, although the
                // restored values are already in place.
                if (!ValidateGeneralHierarchyAfterUndo())
                    return false;

                MShOperationManager.RemovePendingOperation(operation.ExecutionId);
                RefreshDevelopmentObjectAfterUndo(objectGnCode);
                return true;
            }

            if (IsSavedSelectionOperationCode(operation.OperationCode))
                return UndoSavedSelectionOperation(operation);

            if (string.Equals(operation.OperationCode, MShGnOperationsRegistrar.GetSaveTableDataOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                MShGnOperationsRegistrar.IsLoadTableDataValuesOperationCode(operation.OperationCode))
                return UndoSaveTableDataOperation(operation);

            if (IsDefineSelectionOperationCode(operation.OperationCode))
                return UndoDefineSelectionOperation(operation);

            if (IsEditPropertiesOperationCode(operation.OperationCode) ||
                IsConfigureExternalDataMappingOperationCode(operation.OperationCode))
                return UndoEditPropertiesOperation(operation);

            if (IsConfigureCopyProfileOperationCode(operation.OperationCode))
                return UndoCopyProfileOperation(operation);

            if (IsAreaEditSelectionOperationCode(operation.OperationCode) ||
                IsAreaEditDisplayedFieldsOperationCode(operation.OperationCode) ||
                IsAreaEditMeasuresOperationCode(operation.OperationCode) ||
                IsAreaDefineDictionariesOperationCode(operation.OperationCode) ||
                IsAreaMoveDictionaryOperationCode(operation.OperationCode) ||
                IsAreaSetHorizontalFilterOperationCode(operation.OperationCode) ||
                IsAreaSetVerticalFilterOperationCode(operation.OperationCode) ||
                IsAreaSetDictionaryFormatOperationCode(operation.OperationCode) ||
                IsAreaEditFormatParametersOperationCode(operation.OperationCode) ||
                IsAreaCreateAxisFormatRuleOperationCode(operation.OperationCode) ||
                IsAreaEditAxisFormatRuleOperationCode(operation.OperationCode) ||
                IsAreaDeleteAxisFormatRuleOperationCode(operation.OperationCode) ||
                IsAreaMoveAxisFormatRuleOperationCode(operation.OperationCode) ||
                IsAreaDefineMeasureDataFormatOperationCode(operation.OperationCode) ||
                IsAreaSetMeasureHeaderLevelOperationCode(operation.OperationCode) ||
                IsAreaCreateMeasureFormulaOperationCode(operation.OperationCode) ||
                IsAreaEditMeasureFormulaOperationCode(operation.OperationCode) ||
                IsAreaDeleteMeasureFormulaOperationCode(operation.OperationCode) ||
                IsAreaMoveMeasureFormulaOperationCode(operation.OperationCode) ||
                IsAreaSetMeasureFormulaSelectionsOperationCode(operation.OperationCode) ||
                IsAreaToggleMeasureFormulaHierarchyCalculationOperationCode(operation.OperationCode))
                return UndoAreaOperation(operation);

            // Description edits are recognised by the StateType field in the saved JSON, not by
            // the operation code.
            JObject beforeState = DeserializeJsonObject(operation.ObjectJsonBeforeExecution);
            if (beforeState != null && string.Equals(Convert.ToString(beforeState["StateType"]), "GnEditDescription", StringComparison.OrdinalIgnoreCase))
                return UndoEditDescriptionOperation(operation, beforeState);

            // Generic fallback: the live value is overwritten in place from the saved JSON, and
            // its loaded description is then resynchronised.
            MShDicValue beforeValue = FindGeneralValueByCode(objectGnCode);
            if (beforeValue == null)
            {
                MessageBox.Show("Не удалось найти объект '" + objectGnCode + "' для восстановления.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            string jsonError;
            if (!beforeValue.TryCopyFromJson(operation.ObjectJsonBeforeExecution, out jsonError))
            {
                MessageBox.Show(jsonError, "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            MShGnOperationsRegistrar.SynchronizeLoadedObjectDescription(beforeValue);

            if (!ValidateGeneralHierarchyAfterUndo())
                return false;

            MShOperationManager.RemovePendingOperation(operation.ExecutionId);
            RefreshDevelopmentObjectAfterUndo(beforeValue.GetGnCode());
            return true;
        }

        /// <summary>
        /// Needs saved JSON whose StateType is TableDataSave. The object code comes from its
        /// GnCode, falling back to the restore object code. OldStoredValue is restored as null when
        /// it is absent or a JSON null, and as its string form otherwise.
        /// </summary>
        bool UndoSaveTableDataOperation(MShExecutedOperation operation)
        {
            if (operation == null)
                return false;

            JObject beforeState = DeserializeJsonObject(operation.ObjectJsonBeforeExecution);
            if (beforeState == null || !string.Equals(Convert.ToString(beforeState["StateType"]), "TableDataSave", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Не удалось прочитать сохраненное состояние табличных данных.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            string gnCode = Convert.ToString(beforeState["GnCode"]);
            if (string.IsNullOrWhiteSpace(gnCode))
                gnCode = GetOperationRestoreObjectCode(operation);

            MShDicValue value = FindGeneralValueByCode(gnCode);
            if (value == null)
            {
                MessageBox.Show("Не удалось найти объект табличных данных для восстановления.", "Отмена операции", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            string oldStoredValue = beforeState["OldStoredValue"] == null || beforeState["OldStoredValue"].Type == JTokenType.Null
                ? null
                : Convert.ToString(beforeState["OldStoredValue"]);
            value.RestoreTableDataDATAState(oldStoredValue);

            if (!ValidateGeneralHierarchyAfterUndo())
                return false;

            MShOperationManager.RemovePendingOperation(operation.ExecutionId);
            // Save operations match this object by target id, and load operations by
            // loadedTableDataGnCode in their result data. Example: two saves on one table; undoing
            // the latest leaves the other pending, so the table's update status stays set.
            bool stillHasPendingTableDataOperations = MShOperationManager.GetAllPendingOperations().Any(p =>
            {
                if (p == null)
                    return false;

                if (string.Equals(p.OperationCode, MShGnOperationsRegistrar.GetSaveTableDataOperationCode(), StringComparison.OrdinalIgnoreCase))
                    return p.Target != null && string.Equals(p.Target.ObjectId, gnCode, StringComparison.OrdinalIgnoreCase);

                if (MShGnOperationsRegistrar.IsLoadTableDataValuesOperationCode(p.OperationCode))
                {
                    string loadedTableDataGnCode = p.ResultData != null ? Convert.ToString(p.ResultData["loadedTableDataGnCode"]) : null;
                    return string.Equals(loadedTableDataGnCode, gnCode, StringComparison.OrdinalIgnoreCase);
                }

                return false;
            });
            if (!stillHasPendingTableDataOperations &&
                RepositoryDev != null &&
                RepositoryDev.Model != null &&
                RepositoryDev.Model.General != null &&
                RepositoryDev.Model.General.UpdateStatuses != null)
            {
                // Only when no table-data operation for this object remains pending is its
                // DataTableValue update status cleared.
                RepositoryDev.Model.General.UpdateStatuses.ClearUpdate(gnCode, MSHUpdateObject.DataTableValue);
            }

            RefreshDevelopmentObjectAfterUndo(gnCode);
            return true;
        }
    }
}
