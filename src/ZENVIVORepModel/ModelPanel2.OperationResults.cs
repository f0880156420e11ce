/*
 * Turns the results of completed model operations into updates of the development panel: the tree,
 * the current object control, edit-mode flags and the toolbar states. Results reach it three ways:
 * from the operation manager's completion event, from a batch of AI-executed operations, or from a
 * tree context-menu action that runs an operation itself. AI-launched results from the event are
 * held in pendingAiOperationUiResults, keyed by execution id, until
 * HandleAiRequestCompletedUiResult takes them in creation order. All three routes end in
 * HandleDevelopmentOperationUiResult, which uses handledOperationUiResults to apply each execution
 * id once. Both collections are accessed only under the operationUiLifecycleSync lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using ElveBex.MSHNavigator;
using ElveBex.MSHNavigator.GnDictionary;
using ElveBex.MSHData;
using ElveBex.DraroTro;
using ElveBex.Properties;
using ElveBex.GeneralObjects;
using ElveBex.AI;

namespace ElveBex.ZENVIVORepModel
{
    public partial class ModelPanel2 : UserControl
    {
        /// <summary>
        /// Tries each source in a fixed order and returns the first hit: the object itself as an
        /// MShDicValue, then its GeneralValue member as an MShDicValue, then the first non-null of
        /// ValCode, ObjCode, GnCode and Code as a string. Returns null when every lookup yields
        /// null.
        /// </summary>
        private static string ExtractGnCodeFromObject(object source)
        {
            if (source == null) return null;

            var gnValue = source as DraroTro.MShDicValue;
            if (gnValue != null) return gnValue.GetGnCode();

            var generalValue = GetObjectMemberValue(source, "GeneralValue") as DraroTro.MShDicValue;
            if (generalValue != null) return generalValue.GetGnCode();

            // The ?? chain stops at the first member whose value is not null, so an object
            // exposing both ValCode and Code reports ValCode.
            var explicitCode = GetObjectMemberValue(source, "ValCode")
                ?? GetObjectMemberValue(source, "ObjCode")
                ?? GetObjectMemberValue(source, "GnCode")
                ?? GetObjectMemberValue(source, "Code");
            return explicitCode != null ? Convert.ToString(explicitCode) : null;
        }

        /// <summary>
        /// Acts only on successful, uncancelled results whose definition is marked
        /// AddToPendingOperations and whose host belongs to this panel. AI-launched results are
        /// parked for the AI batch handler. Every other result is copied and applied on the UI
        /// thread.
        /// </summary>
        private void OperationManager_OperationCompleted(object sender, MShOperationCompletedEventArgs e)
        {
            if (e == null || e.Request == null || e.Result == null) return;
            if (e.Definition == null || !e.Definition.AddToPendingOperations) return;
            if (!e.Result.Success || e.Result.IsCancelled) return;
            if (!IsOperationHostForCurrentPanel(e.Host)) return;

            // AI results are not applied here. HandleAiRequestCompletedUiResult replays them
            // later, in creation order, after the whole request completes.
            if (e.Request.Source == MShOperationLaunchSource.AI)
            {
                Guid operationExecutionId = GetOperationExecutionId(e.Result);
                // Without an execution id the parked result could never be matched, so it is
                // dropped. The AI batch handler then rebuilds a result from the operation's own
                // OutputJson.
                if (operationExecutionId == Guid.Empty) return;

                lock (operationUiLifecycleSync)
                {
                    // The indexer overwrites an earlier entry with the same id, so only the latest
                    // result per execution is kept. The clone means later changes to e.Result do
                    // not reach the stored copy.
                    pendingAiOperationUiResults[operationExecutionId] =
                        new KeyValuePair<string, MShOperationResult>(
                            e.Request.OperationCode,
                            CloneOperationResult(e.Result));
                }
                return;
            }

            string operationCode = e.Request.OperationCode;
            // Cloned before deferring, because the delegate may run after the event's result
            // object has been reused or changed.
            MShOperationResult operationResult = CloneOperationResult(e.Result);
            Action updateUi = delegate
            {
                // The panel can be disposed between queuing the delegate and running it.
                if (IsDisposed) return;
                HandleDevelopmentOperationUiResult(operationCode, operationResult);
            };

            // BeginInvoke needs a window handle, so before one exists the update runs
            // synchronously on the calling thread.
            if (IsHandleCreated)
            {
                BeginInvoke(updateUi);
            }
            else
            {
                updateUi();
            }
        }

        /// <summary>
        /// True when the host is this panel or its own RepositoryDev, compared by reference. It is
        /// also true for the add-in's global RepositoryDev, but only when this panel uses that same
        /// instance.
        /// </summary>
        private bool IsOperationHostForCurrentPanel(object operationHost)
        {
            if (operationHost == null) return false;
            if (operationHost == (object)this || operationHost == (object)RepositoryDev) return true;

            return Globals.ThisAddIn != null
                && Globals.ThisAddIn.RepositoryDev != null
                && operationHost == Globals.ThisAddIn.RepositoryDev
                && RepositoryDev == Globals.ThisAddIn.RepositoryDev;
        }

        /// <summary>
        /// Copies the status fields and deep-clones OutputData, so the copy shares no JSON with the
        /// source. A null OutputData becomes an empty JObject, so later lookups by key need no null
        /// check.
        /// </summary>
        private static MShOperationResult CloneOperationResult(MShOperationResult source)
        {
            if (source == null) return null;

            return new MShOperationResult
            {
                Success = source.Success,
                IsCancelled = source.IsCancelled,
                Message = source.Message,
                ErrorText = source.ErrorText,
                OutputData = source.OutputData == null
                    ? new JObject()
                    : (JObject)source.OutputData.DeepClone()
            };
        }

        /// <summary>
        /// Reads "operationExecutionId" from the output and parses it as a Guid. A missing key, a
        /// null OutputData or an unparseable value such as "abc" all yield Guid.Empty, which
        /// callers treat as "no id".
        /// </summary>
        private static Guid GetOperationExecutionId(MShOperationResult result)
        {
            if (result == null || result.OutputData == null) return Guid.Empty;

            var token = result.OutputData["operationExecutionId"];
            Guid operationExecutionId;
            return token != null && Guid.TryParse(Convert.ToString(token), out operationExecutionId)
                ? operationExecutionId
                : Guid.Empty;
        }

        /// <summary>
        /// Central dispatcher for successful results. It chooses a branch by operation code: open
        /// table data, load table data values, create, delete, move, or any other edit. Each branch
        /// re-reads the affected object by code, because the objects held before the operation may
        /// be stale.
        /// </summary>
        public void HandleDevelopmentOperationUiResult(string operationCode, MShOperationResult result)
        {
            if (result == null || result.IsCancelled || !result.Success) return;

            Guid operationExecutionId = GetOperationExecutionId(result);
            // Results without an execution id skip de-duplication and are applied every time they
            // arrive.
            if (operationExecutionId != Guid.Empty)
            {
                lock (operationUiLifecycleSync)
                {
                    // Add returns false for an id that is already recorded. A result that reaches
                    // this method by two routes, such as the completion event and the menu or AI
                    // path, is therefore applied only once.
                    if (!handledOperationUiResults.Add(operationExecutionId)) return;
                }
            }
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetOpenTableDataOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                string openedGnCode = GetResultObjectCode(result, "openedGnCode");
                // With no code in the output, the current object is assumed. The comparison below
                // then always matches, so the current control is reloaded.
                if (string.IsNullOrWhiteSpace(openedGnCode)) openedGnCode = GetCurrentDevelopmentGnCode();
                if (!string.IsNullOrWhiteSpace(openedGnCode) &&
                    string.Equals(GetCurrentDevelopmentGnCode(), openedGnCode, StringComparison.OrdinalIgnoreCase))
                {
                    // Re-read by code so the control shows the object's state after the operation,
                    // not the instance held before it.
                    developmentGnValue = FindGeneralValueByCode(openedGnCode);
                    MShError err;
                    ShowDevelopmentObjectControl(out err);
                    if (err != null && err.ErrCode != 0)
                        MShMessage.MShError(err, "ERROR");
                }
                RefreshDevelopmentExecutedOperationsView();
                RefreshDevelopmentUndoToolStripButtonState();
            }
            else if (MShGnOperationsRegistrar.IsLoadTableDataValuesOperationCode(operationCode))
            {
                // Only marks the loaded object as being in edit mode. The current control is not
                // rebuilt, so only the operations view and the toolbar buttons are refreshed.
                string loadedTableDataGnCode = GetResultObjectCode(result, "loadedTableDataGnCode");
                if (!string.IsNullOrWhiteSpace(loadedTableDataGnCode))
                    SetGnEditMode(loadedTableDataGnCode, true);
                RefreshDevelopmentExecutedOperationsView();
                RefreshDevelopmentEditToolStripButtonState();
                RefreshDevelopmentUndoToolStripButtonState();
            }
            else
            {
                if (IsCreateOperationCode(operationCode))
                {
                    // The tree is refreshed before selecting the new node, so the node exists when
                    // the selection is attempted.
                    string createdGnCode = GetCreatedGnCode(result);
                    if (!string.IsNullOrWhiteSpace(createdGnCode)) SetGnEditMode(createdGnCode, true);
                    DevelopmentGnTreeView.GTVRefresh(true);
                    bool selectedCreatedNode = TrySelectDevelopmentTreeNodeByGnCode(createdGnCode);
                    // If the new node cannot be selected in the tree, the created object is shown
                    // directly, so the control still moves to it.
                    if (!selectedCreatedNode)
                    {
                        developmentGnValue = FindGeneralValueByCode(createdGnCode);
                        MShError err;
                        ShowDevelopmentObjectControl(out err);
                        if (err != null && err.ErrCode != 0)
                            MShMessage.MShError(err, "ERROR");
                    }
                }
                else if (IsDeleteOperationCode(operationCode))
                {
                    string deletedGnCode = GetResultObjectCode(result, "deletedGnCode");
                    // The parent must be read before the tree refresh and the reload below,
                    // because developmentGnValue is replaced there. It is taken only when the
                    // deleted object is the current one and it has hierarchy links; the first
                    // link's Item2 is used.
                    string parentGnCode = (developmentGnValue != null
                        && string.Equals(developmentGnValue.GetGnCode(), deletedGnCode, StringComparison.OrdinalIgnoreCase)
                        && developmentGnValue.HierLinks != null
                        && developmentGnValue.HierLinks.Length > 0)
                        ? developmentGnValue.HierLinks[0].Item2
                        : null;
                    GnEditMode.Remove(deletedGnCode);
                    DevelopmentGnTreeView.GTVRefresh(true);
                    if (!string.IsNullOrWhiteSpace(parentGnCode)) TrySelectDevelopmentTreeNodeByGnCode(parentGnCode);
                    // Only when the deleted object was on screen is the control switched. It moves
                    // to the parent, or to nothing (developmentGnValue set to null) when no parent
                    // was found.
                    if (string.Equals(GetCurrentDevelopmentGnCode(), deletedGnCode, StringComparison.OrdinalIgnoreCase))
                    {
                        developmentGnValue = !string.IsNullOrWhiteSpace(parentGnCode)
                            ? FindGeneralValueByCode(parentGnCode)
                            : null;
                        MShError err;
                        ShowDevelopmentObjectControl(out err);
                        if (err != null && err.ErrCode != 0)
                            MShMessage.MShError(err, "ERROR");
                    }
                }
                else if (IsMoveOperationCode(operationCode))
                {
                    string movedGnCode = GetResultObjectCode(result, "movedGnCode");
                    // Falls back to the current object when the output names no moved code. The
                    // tree refresh is queued rather than done inline.
                    if (string.IsNullOrWhiteSpace(movedGnCode)) movedGnCode = GetCurrentDevelopmentGnCode();
                    QueueRefreshDevelopmentGnTreeAfterMove(movedGnCode);
                }
                else
                {
                    string editedGnCode = GetResultObjectCode(result, "editedGnCode");
                    // Other edits fall back to the current object when the output has no
                    // editedGnCode.
                    if (string.IsNullOrWhiteSpace(editedGnCode)) editedGnCode = GetCurrentDevelopmentGnCode();
                    if (!string.IsNullOrWhiteSpace(editedGnCode)) SetGnEditMode(editedGnCode, true);

                    // refreshCurrentControl picks between two paths. When true, the existing
                    // control is kept and updated in place. When false, the tree node is refreshed
                    // and the control is rebuilt through ShowDevelopmentObjectControl.
                    bool refreshCurrentControl = IsAreaOperationWithoutImmediateUiRefresh(operationCode);
                    if (IsSavedSelectionOperationCode(operationCode)) refreshCurrentControl = true;
                    // While pending auto operations are being flushed, edits to the object on
                    // screen are applied in place, so its control is not rebuilt in the middle of
                    // the flush.
                    if (isFlushingDevelopmentAutoOperations
                        && string.Equals(GetCurrentDevelopmentGnCode(), editedGnCode, StringComparison.OrdinalIgnoreCase))
                    {
                        refreshCurrentControl = true;
                    }
                    // If refreshCurrentControl is true but the edited object is not on screen,
                    // neither this block nor the rebuild below runs. Only the toolbar refresh at
                    // the end happens.
                    if (refreshCurrentControl
                        && string.Equals(GetCurrentDevelopmentGnCode(), editedGnCode, StringComparison.OrdinalIgnoreCase))
                    {
                        ApplyEditModeToCurrentDevelopmentControl(true);
                        if (IsEditDescriptionOperationCode(operationCode))
                            DevelopmentGnTreeView.GnNodeRefresh(editedGnCode);
                        // Area operations that define dictionaries, edit measures or move a
                        // dictionary queue a full reload of the area control. The reload runs
                        // after this handler returns.
                        if (IsAreaDefineDictionariesOperationCode(operationCode) || IsAreaEditMeasuresOperationCode(operationCode) || IsAreaMoveDictionaryOperationCode(operationCode))
                            QueueRefreshCurrentDevelopmentAreaControl(editedGnCode);
                        if (IsSavedSelectionOperationCode(operationCode))
                        {
                            // The saved-selection UI gets the selection identificator taken from
                            // the operation output, which may be null.
                            string selectionIdentificator = GetResultObjectCode(result, "selectionIdentificator");
                            RefreshDevelopmentSavedSelectionOperationUi(editedGnCode, selectionIdentificator);
                        }
                    }

                    // Rebuild path: refresh and select the edited node. The control is reloaded
                    // only if the edited object is the current one.
                    if (!refreshCurrentControl)
                    {
                        if (!string.IsNullOrWhiteSpace(editedGnCode))
                        {
                            DevelopmentGnTreeView.GnNodeRefresh(editedGnCode);
                            TrySelectDevelopmentTreeNodeByGnCode(editedGnCode);
                        }
                        if (!string.IsNullOrWhiteSpace(editedGnCode)
                            && string.Equals(GetCurrentDevelopmentGnCode(), editedGnCode, StringComparison.OrdinalIgnoreCase))
                        {
                            developmentGnValue = FindGeneralValueByCode(editedGnCode);
                            MShError err;
                            ShowDevelopmentObjectControl(out err);
                            if (err != null && err.ErrCode != 0)
                                MShMessage.MShError(err, "ERROR");
                        }
                    }
                }
                // Shared tail for the create, delete, move and edit branches: refresh the
                // executed-operations list and the Edit and Undo button states.
                RefreshDevelopmentExecutedOperationsView();
                RefreshDevelopmentEditToolStripButtonState();
                RefreshDevelopmentUndoToolStripButtonState();
            }
        }

        /// <summary>
        /// Replays a finished AI request on the UI. Only operations that were executed successfully
        /// are used, and they are sorted by CreatedAtUtc so their effects apply in creation order.
        /// Operations whose definition is not marked AddToPendingOperations are skipped, as in the
        /// completion event. When registryOperations is null, every operation is skipped.
        /// </summary>
        public void HandleAiRequestCompletedUiResult(IEnumerable<AIPreparedModelOperation> completedOperations)
        {
            List<AIPreparedModelOperation> operations = (completedOperations ?? Enumerable.Empty<AIPreparedModelOperation>())
                .Where(operation => operation != null
                    && operation.State == AIOperationPlanItemState.Executed
                    && operation.ExecutionResult != null
                    && operation.ExecutionResult.Success)
                .OrderBy(operation => operation.CreatedAtUtc)
                .ToList();

            // Holds the code of the last object created by a "GnCreate_8" operation. Selecting it
            // once at the end leaves that object selected after all the per-operation refreshes.
            string createdGnCode = null;
            foreach (AIPreparedModelOperation operation in operations)
            {
                MShOperationDefinition definition = registryOperations != null
                    ? registryOperations.GetOperation(operation.OperationCode)
                    : null;
                if (definition == null || !definition.AddToPendingOperations)
                {
                    continue;
                }

                MShOperationResult uiResult = null;
                Guid operationExecutionId = GetAiOperationExecutionId(operation);
                // The result parked by the completion event is preferred. It is removed as it is
                // taken, so each parked entry is consumed once.
                if (operationExecutionId != Guid.Empty)
                {
                    lock (operationUiLifecycleSync)
                    {
                        KeyValuePair<string, MShOperationResult> pending;
                        if (pendingAiOperationUiResults.TryGetValue(operationExecutionId, out pending))
                        {
                            uiResult = pending.Value;
                            pendingAiOperationUiResults.Remove(operationExecutionId);
                        }
                    }
                }

                // With no parked result, one is rebuilt from the AI operation's own output. If the
                // id was already handled, the de-duplication in HandleDevelopmentOperationUiResult
                // stops it from being applied twice.
                if (uiResult == null) uiResult = BuildOperationResultFromAiExecution(operation);
                HandleDevelopmentOperationUiResult(operation.OperationCode, uiResult);
                if (string.Equals(operation.OperationCode, "GnCreate_8", StringComparison.OrdinalIgnoreCase))
                {
                    string gnCode = GetResultObjectCode(uiResult, "createdGnCode");
                    // A blank code does not overwrite one found earlier, so the last non-blank
                    // created code is kept.
                    if (!string.IsNullOrWhiteSpace(gnCode)) createdGnCode = gnCode;
                }
            }

            if (!string.IsNullOrWhiteSpace(createdGnCode))
                TrySelectDevelopmentTreeNodeByGnCode(createdGnCode);
        }

        /// <summary>
        /// Parses OutputJson and reads "operationExecutionId". A missing key converts to an empty
        /// string, which fails TryParse. Malformed JSON or a JSON array raises a JsonException.
        /// Every such case returns Guid.Empty.
        /// </summary>
        private static Guid GetAiOperationExecutionId(AIPreparedModelOperation operation)
        {
            if (operation == null || operation.ExecutionResult == null || string.IsNullOrWhiteSpace(operation.ExecutionResult.OutputJson))
                return Guid.Empty;

            try
            {
                JObject output = JObject.Parse(operation.ExecutionResult.OutputJson);
                Guid operationExecutionId;
                return Guid.TryParse(Convert.ToString(output["operationExecutionId"]), out operationExecutionId)
                    ? operationExecutionId
                    : Guid.Empty;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Builds a result from the AI execution record. With no record, Success and IsCancelled
        /// are false and the texts are null. OutputData is an empty JObject when the JSON is absent
        /// or malformed, so GetResultObjectCode simply finds nothing.
        /// </summary>
        private static MShOperationResult BuildOperationResultFromAiExecution(AIPreparedModelOperation operation)
        {
            JObject outputData = new JObject();
            if (operation != null && operation.ExecutionResult != null && !string.IsNullOrWhiteSpace(operation.ExecutionResult.OutputJson))
            {
                try
                {
                    outputData = JObject.Parse(operation.ExecutionResult.OutputJson);
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    outputData = new JObject();
                }
            }

            return new MShOperationResult
            {
                Success = operation != null && operation.ExecutionResult != null && operation.ExecutionResult.Success,
                IsCancelled = operation != null && operation.ExecutionResult != null && operation.ExecutionResult.IsCancelled,
                Message = operation != null && operation.ExecutionResult != null ? operation.ExecutionResult.Message : null,
                ErrorText = operation != null && operation.ExecutionResult != null ? operation.ExecutionResult.ErrorText : null,
                OutputData = outputData
            };
        }

        /// <summary>
        /// Returns the first property, in the order given, whose token is neither missing, JSON
        /// null nor blank. Returns null when none qualifies, when there is no output, or when the
        /// JSON cannot be parsed.
        /// </summary>
        private static string GetAiOperationOutputCode(AIPreparedModelOperation operation, params string[] propertyNames)
        {
            if (operation == null || operation.ExecutionResult == null || string.IsNullOrWhiteSpace(operation.ExecutionResult.OutputJson))
                return null;

            try
            {
                JObject outputData = JObject.Parse(operation.ExecutionResult.OutputJson);
                foreach (string propertyName in propertyNames ?? new string[0])
                {
                    JToken token = outputData[propertyName];
                    if (token == null || token.Type == JTokenType.Null) continue;

                    string value = Convert.ToString(token);
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
            catch (Newtonsoft.Json.JsonException)
            {
            }

            return null;
        }

        /// <summary>
        /// Defers the area reload with BeginInvoke, so it runs after the current handler has
        /// finished. Before a handle exists the reload runs at once.
        /// </summary>
        private void QueueRefreshCurrentDevelopmentAreaControl(string gnCode)
        {
            if (string.IsNullOrWhiteSpace(gnCode) || IsDisposed) return;

            Action refreshControl = delegate
            {
                RefreshCurrentDevelopmentAreaControl(gnCode);
            };

            if (IsHandleCreated)
            {
                BeginInvoke(refreshControl);
            }
            else
            {
                refreshControl();
            }
        }

        private void RefreshCurrentDevelopmentAreaControl(string gnCode)
        {
            if (string.IsNullOrWhiteSpace(gnCode) || IsDisposed) return;
            // Checked again when the reload runs, because the selected object may have changed
            // since it was queued. Stale requests do nothing.
            if (!string.Equals(GetCurrentDevelopmentGnCode(), gnCode, StringComparison.OrdinalIgnoreCase)) return;

            developmentGnValue = FindGeneralValueByCode(gnCode);
            MShError err;
            ShowDevelopmentObjectControl(out err);
            if (err != null && err.ErrCode != 0)
                MShMessage.MShError(err, "ERROR");
        }

        /// <summary>
        /// Returns null for a missing key or a JSON null. Any other token is converted to text, so
        /// the number 42 becomes "42".
        /// </summary>
        private static string GetResultObjectCode(MShOperationResult result, string propertyName)
        {
            if (result == null || result.OutputData == null || string.IsNullOrWhiteSpace(propertyName)) return null;

            JToken token = result.OutputData[propertyName];
            return token == null || token.Type == JTokenType.Null ? null : Convert.ToString(token);
        }

        /// <summary>
        /// Runs a tree-menu operation on the selected object. It commits pending auto operations
        /// first, builds the target and input, and lets the current control or a dialog fill in the
        /// input. It then runs the operation through a new MShOperationManager with no UI service.
        /// Errors are shown, a cancellation is silent, and a success goes to
        /// HandleDevelopmentOperationUiResult.
        /// </summary>
        private void ExecuteDevelopmentTreeOperationFromMenu(DraroTro.MShDicValue selectedGn, string operationCode)
        {
            if (string.IsNullOrWhiteSpace(operationCode)) return;

            DraroTro.MShDicValue sourceGn = selectedGn ?? ExtractGeneralValue(DevelopmentGnTreeView.GetSelectedGN());
            if (sourceGn == null) return;
            // Pending auto operations are committed before the object is re-read, so the operation
            // works on the committed state.
            CommitPendingDevelopmentAutoOperationsBeforeToolStripAction();

            string selectedGnCode = sourceGn.GetGnCode();
            // The object is re-read by code to avoid acting on a stale tree instance. If the
            // lookup fails, the selected instance is used.
            DraroTro.MShDicValue currentGnValue = FindGeneralValueByCode(selectedGnCode) ?? sourceGn;
            DraroTro.MSHGnTypes currentGnType = (DraroTro.MSHGnTypes)currentGnValue.GetGnType();
            DevelopmentTreeOperationAction action = BuildDevelopmentTreeOperationAction(currentGnValue, currentGnType, operationCode);
            if (action == null) return;

            MShOperationManager operationManager = new MShOperationManager(registryOperations, (IMShOperationUiService)null, RepositoryDev);
            JObject treeInputData = action.InputData != null ? (JObject)action.InputData.DeepClone() : new JObject();
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetEditDescriptionOperationCode(currentGnType), StringComparison.OrdinalIgnoreCase))
            {
                treeInputData["objectDescription"] = BuildDevelopmentTreeObjectDescriptionJson(currentGnValue);
            }
            else if (string.Equals(operationCode, MShGnOperationsRegistrar.GetDeleteOperationCode(currentGnType), StringComparison.OrdinalIgnoreCase))
            {
                treeInputData["gnCode"] = currentGnValue.GetGnCode();
            }
            else if (treeInputData["parentCode"] != null)
            {
                treeInputData["parentCode"] = currentGnValue.GetGnCode();
            }
            // The current control may add fields to the input here. Its bool result is not
            // consulted, so the control cannot stop the operation at this point.
            PrepareDevelopmentOperationInputFromCurrentControl(operationCode, treeInputData);

            // For edit-values and configure-report operations, a dialog supplies the input.
            // Returning false, for example when the user cancels, aborts the whole action.
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetEditValuesOperationCode(), StringComparison.OrdinalIgnoreCase)
                && !PrepareDevelopmentDictionaryValuesInput(
                    action.Target != null ? action.Target.ObjectId : null,
                    treeInputData))
            {
                return;
            }
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetConfigureReportOperationCode(), StringComparison.OrdinalIgnoreCase)
                && !PrepareDevelopmentReportInput(
                    action.Target != null ? action.Target.ObjectId : null,
                    treeInputData))
            {
                return;
            }

            MShOperationResult result = operationManager.StartFromUi(
                operationCode,
                action.Target,
                treeInputData,
                "UI",
                null);
            if (result == null) return;
            if (!result.Success && !result.IsCancelled)
            {
                MShError err = new MShError();
                err.ErrCode = -1;
                // ErrorText is shown when present; otherwise Message is used.
                err.ErrMessage = !string.IsNullOrWhiteSpace(result.ErrorText) ? result.ErrorText : result.Message;
                MShMessage.MShError(err, "ERROR");
                return;
            }
            if (result.IsCancelled) return;

            // Success is applied directly. If the same result also reaches
            // OperationManager_OperationCompleted, the execution-id check keeps it from being
            // applied twice.
            HandleDevelopmentOperationUiResult(operationCode, result);
        }

        /// <summary>
        /// Opens the values editor for the dictionary named by the input's gnCode, or by
        /// targetGnCode when that is blank. On confirmation it writes gnCode, the editor's
        /// ResultValues and replaceAll = true into the input. Returns false when the repository,
        /// the dictionary or a confirmed result is missing.
        /// </summary>
        private bool PrepareDevelopmentDictionaryValuesInput(string targetGnCode, JObject inputData)
        {
            if (inputData == null || RepositoryDev == null || RepositoryDev.Model == null || RepositoryDev.Model.Dictionaries == null) return false;

            string gnCode = inputData.Value<string>("gnCode");
            if (string.IsNullOrWhiteSpace(gnCode)) gnCode = targetGnCode;

            DraroTro.MShDictionary dictionary;
            if (string.IsNullOrWhiteSpace(gnCode) || !RepositoryDev.Model.Dictionaries.TryGetValue(gnCode, out dictionary) || dictionary == null)
                return false;

            // The value structure is normalized before the editor is initialized with the
            // dictionary.
            dictionary.NormalizeValueStructure();

            using (DicDVValuesEditor valuesEditor = new DicDVValuesEditor())
            {
                valuesEditor.ApplyToOriginalOnConfirm = false;
                valuesEditor.DicDVValuesEditor_Init(RepositoryDev, dictionary);
                if (valuesEditor.ShowDialog() != DialogResult.OK || valuesEditor.ResultValues == null) return false;

                inputData["gnCode"] = gnCode;
                inputData["values"] = JToken.FromObject(valuesEditor.ResultValues);
                inputData["replaceAll"] = true;
                return true;
            }
        }

        /// <summary>
        /// Opens the report constructor for a Report-type general value that is not deleted and
        /// matches the code, ignoring case. On confirmation it stores gnCode and the serialized
        /// report in the input. Returns false when no such value exists, the type differs, or the
        /// user does not confirm.
        /// </summary>
        private bool PrepareDevelopmentReportInput(string targetGnCode, JObject inputData)
        {
            if (inputData == null || RepositoryDev == null || RepositoryDev.Model == null || RepositoryDev.Model.General == null) return false;

            string gnCode = inputData.Value<string>("gnCode");
            if (string.IsNullOrWhiteSpace(gnCode)) gnCode = targetGnCode;

            DraroTro.MShDicValue gnValue = RepositoryDev.Model.General.Values.FirstOrDefault(
                value => value != null
                    && value.State != MShDicValue.DicValueState.Deleted
                    && string.Equals(value.ValCode, gnCode, StringComparison.OrdinalIgnoreCase));
            if (gnValue == null || gnValue.GetGnType() != Convert.ToInt32(DraroTro.MSHGnTypes.Report)) return false;

            // The existing report is passed only when attribute slot 10 is populated. Otherwise
            // the constructor starts with a null report.
            MSHReport currentReport = gnValue.AttrVals != null
                && gnValue.AttrVals.Length > 10
                && gnValue.AttrVals[10] != null
                ? gnValue.Report
                : null;

            using (MSHData.MSHRepConstructor constructor = new MSHData.MSHRepConstructor(false, RepositoryDev, currentReport))
            {
                constructor.ShowDialog();
                if (!constructor.IsEnter || constructor.Report == null) return false;

                inputData["gnCode"] = gnCode;
                inputData["report"] = JObject.FromObject(constructor.Report);
                return true;
            }
        }

        /// <summary>
        /// Does nothing when there is no live current control.
        /// </summary>
        private void PrepareDevelopmentOperationInputFromCurrentControl(string operationCode, JObject inputData)
        {
            if (currentDevelopmentObjectControl == null || currentDevelopmentObjectControl.IsDisposed) return;
            TryInvokePrepareDevelopmentOperationInput(currentDevelopmentObjectControl, operationCode, inputData);
        }

        /// <summary>
        /// Calls an instance method named PrepareDevelopmentOperationInput(string, JObject), public
        /// or not, when the target defines one. Returns false when it does not. A void or non-bool
        /// return counts as true; only an explicit false returns false. Exceptions from the called
        /// method arrive wrapped in a TargetInvocationException.
        /// </summary>
        private static bool TryInvokePrepareDevelopmentOperationInput(object target, string operationCode, JObject inputData)
        {
            if (target == null || string.IsNullOrWhiteSpace(operationCode) || inputData == null) return false;

            MethodInfo prepare = target.GetType().GetMethod(
                "PrepareDevelopmentOperationInput",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new[] { typeof(string), typeof(JObject) },
                null);
            if (prepare == null) return false;

            object result = prepare.Invoke(target, new object[] { operationCode, inputData });
            return !(result is bool) || (bool)result;
        }

        /// <summary>
        /// Returns null when the operation is unknown or the type rules forbid it for this object.
        /// Otherwise it targets the whole current object. Create operations target a new object
        /// with an empty id, of the definition's RelatedObjectType or the current type, and receive
        /// the current object as parentCode. Delete, edit or load values, define selection and
        /// saved-selection operations receive gnCode.
        /// </summary>
        private DevelopmentTreeOperationAction BuildDevelopmentTreeOperationAction(
            DraroTro.MShDicValue currentGnValue,
            DraroTro.MSHGnTypes currentGnType,
            string operationCode)
        {
            if (currentGnValue == null || registryOperations == null || string.IsNullOrWhiteSpace(operationCode)) return null;

            MShOperationDefinition definition = registryOperations.GetOperation(operationCode);
            if (definition == null) return null;

            string currentGnCode = currentGnValue.GetGnCode();
            if (registryOperations.GnTypeRules != null
                && !registryOperations.GnTypeRules.IsOperationAllowed(currentGnType, currentGnCode, operationCode))
                return null;

            string objectType = MShGnOperationsRegistrar.GetObjectTypeKey(currentGnType);
            DevelopmentTreeOperationAction action = new DevelopmentTreeOperationAction
            {
                OperationCode = operationCode,
                Target = new MShOperationTarget
                {
                    ObjectType = objectType,
                    ObjectId = currentGnCode,
                    Scope = MShOperationTargetScope.WholeObject
                },
                InputData = new JObject()
            };

            if (IsCreateOperationCode(operationCode))
            {
                action.Target = new MShOperationTarget
                {
                    ObjectType = !string.IsNullOrWhiteSpace(definition.RelatedObjectType) ? definition.RelatedObjectType : objectType,
                    ObjectId = string.Empty,
                    Scope = MShOperationTargetScope.WholeObject
                };
                action.InputData["parentCode"] = currentGnCode;
            }
            else if (string.Equals(operationCode, MShGnOperationsRegistrar.GetDeleteOperationCode(currentGnType), StringComparison.OrdinalIgnoreCase))
            {
                action.InputData["gnCode"] = currentGnCode;
            }
            else if (string.Equals(operationCode, MShGnOperationsRegistrar.GetEditValuesOperationCode(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(operationCode, MShGnOperationsRegistrar.GetLoadValuesOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                action.InputData["gnCode"] = currentGnCode;
            }
            else if (string.Equals(operationCode, MShGnOperationsRegistrar.GetDefineSelectionOperationCode(currentGnType), StringComparison.OrdinalIgnoreCase))
            {
                action.InputData["gnCode"] = currentGnCode;
            }
            else if (IsSavedSelectionOperationCode(operationCode))
            {
                action.InputData["gnCode"] = currentGnCode;
            }

            return action;
        }

        /// <summary>
        /// Serializes the description as five JSON fields. All are null when no description could
        /// be built.
        /// </summary>
        private static JObject BuildDevelopmentTreeObjectDescriptionJson(DraroTro.MShDicValue currentGnValue)
        {
            MShObject description = BuildDevelopmentTreeOperationObject(currentGnValue);
            return new JObject
            {
                ["objCode"] = description != null ? description.ObjCode : null,
                ["objName"] = description != null ? description.ObjName : null,
                ["objFullName"] = description != null ? description.ObjFullName : null,
                ["formulaIdent"] = description != null ? description.FormulaIdent : null,
                ["dicCode"] = description != null ? description.DicCode : null
            };
        }

        /// <summary>
        /// Uses attribute slot 4 as the dictionary code, but a user dictionary always uses its own
        /// ValCode, and a blank slot also falls back to ValCode. The name falls back to slot 0 when
        /// ValName is blank.
        /// </summary>
        private static MShObject BuildDevelopmentTreeOperationObject(DraroTro.MShDicValue currentGnValue)
        {
            if (currentGnValue == null) return null;

            DraroTro.MSHGnTypes gnType = (DraroTro.MSHGnTypes)currentGnValue.GetGnType();
            string dicCode = GetDevelopmentTreeSafeAttrValue(currentGnValue, 4);
            if (gnType == DraroTro.MSHGnTypes.UserDictionary) dicCode = currentGnValue.ValCode;
            if (string.IsNullOrWhiteSpace(dicCode)) dicCode = currentGnValue.ValCode;

            return new MShObject
            {
                ObjCode = currentGnValue.ValCode,
                ObjName = !string.IsNullOrWhiteSpace(currentGnValue.ValName)
                    ? currentGnValue.ValName
                    : GetDevelopmentTreeSafeAttrValue(currentGnValue, 0),
                ObjFullName = GetDevelopmentTreeSafeAttrValue(currentGnValue, 1),
                GnType = Convert.ToInt16(gnType),
                FormulaIdent = GetDevelopmentTreeSafeAttrValue(currentGnValue, 3),
                DicCode = dicCode
            };
        }

        /// <summary>
        /// Bounds-checked read that returns null for a missing value, missing attributes or an
        /// index out of range. A null element inside the range converts to an empty string, not
        /// null.
        /// </summary>
        private static string GetDevelopmentTreeSafeAttrValue(DraroTro.MShDicValue value, int index)
        {
            if (value == null || value.AttrVals == null || index < 0 || index >= value.AttrVals.Length)
                return null;

            return Convert.ToString(value.AttrVals[index]);
        }

        /// <summary>
        /// Pending auto operations are committed before a new workbook is created.
        /// </summary>
        private void DevAddBookToolStripButton_Click(object sender, EventArgs e)
        {
            CommitPendingDevelopmentAutoOperationsBeforeToolStripAction();
            CreateDevelopmentObject(DraroTro.MSHGnTypes.Workbook);
        }

        /// <summary>
        /// Same ordering as the workbook button, but creates a user dictionary.
        /// </summary>
        private void DevAddDictionaryToolStripButton_Click(object sender, EventArgs e)
        {
            CommitPendingDevelopmentAutoOperationsBeforeToolStripAction();
            CreateDevelopmentObject(DraroTro.MSHGnTypes.UserDictionary);
        }
    }
}
