/*
 * Formula-grid and measure-format editing for an area tab: each change is sent as an area
 * operation through ExecuteAreaOperationFromUi, and the grid or cached state is updated only when
 * that operation succeeds without being cancelled. Each formula row carries a FormulaGridRowState
 * in its Tag, holding its list position (IList), session key, formula text, selections and
 * aggregate flags; the row helpers only count rows that carry one. Edits, moves and deletes first
 * commit any pending cell edit, then send measIdnt, iList and sessionUniqueKey, then change the
 * grid while suppressFormulaGridEvents is set. Format objects are copied and compared through
 * their Newtonsoft.Json text, and the axis filter buttons are laid out over their axis grids.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using System.Reflection;
using Excel = Microsoft.Office.Interop.Excel;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using Npgsql;
using Microsoft.Data.Sqlite;


namespace ElveBex
{
    namespace ZENVIVONavigator.GnArea
    {
        public partial class AreaTabControl : UserControl
        {
            /// <summary>
            /// Sets the active filter's dictionary entry as a single-value LIST selection on the
            /// row's formula and sends the result through the set-selections operation. It does
            /// nothing when the row has no state or no active filter is found.
            /// </summary>
            private void ApplyCurrentFilterSelectionToCreatedFormula(DataGridViewRow row)
            {
                FormulaGridRowState rowState = row?.Tag as FormulaGridRowState;
                if (rowState == null)
                    return;

                if (!TryGetActiveFormulaFilter(out string dicCode, out string entryIdnt))
                    return;

                // The selections are copied, so the row state itself is left unchanged until
                // ExecuteSetFormulaSelectionsOperation runs; a null copy becomes an empty list, so
                // the filter selection is then simply appended.
                List<MShSelection> selections =
                    CloneSelections(rowState.Selections) ?? new List<MShSelection>();

                // The match on dictionary code is ordinal and case-sensitive. Only the first match
                // is found, so at most one existing selection for that dictionary is replaced.
                int selectionIndex = selections.FindIndex(
                    s => s != null && string.Equals(s.DicCode, dicCode, StringComparison.Ordinal));

                MShSelection filterSelection = new MShSelection(
                    dicCode,
                    new SelectionRule
                    {
                        OperationType = "LIST",
                        Values = new List<string> { entryIdnt }
                    });

                if (fModel != null)
                    filterSelection.limit(fModel, true);

                // An existing selection for the same dictionary is overwritten in place and keeps
                // its position; otherwise the filter selection goes to the end of the list.
                if (selectionIndex >= 0)
                    selections[selectionIndex] = filterSelection;
                else
                    selections.Add(filterSelection);

                // The aggregate flags are passed as a copy, so they are sent along unchanged
                // beside the new selection list.
                Dictionary<string, bool> isAggregate =
                    CloneAggregateDictionary(rowState.IsAggregate);

                ExecuteSetFormulaSelectionsOperation(
                    row,
                    rowState,
                    selections,
                    isAggregate);
            }


            /// <summary>
            /// Sends an edited formula, its comments and its header index for the row's list
            /// position and session key, then rebuilds the row state from the operation's output.
            /// </summary>
            private void ExecuteEditFormulaOperation(
    DataGridViewRow row,
    FormulaGridRowState rowState,
    string formula,
    string comments,
    int iExtHeader)
            {
                JObject inputData = new JObject();
                {
                    inputData["measIdnt"] = currentFormMeasureIdnt;
                    inputData["iList"] = rowState.IList;
                    inputData["sessionUniqueKey"] = rowState.SessionUniqueKey;
                    // A null formula is sent as an empty string, but null comments are sent as
                    // JSON null, so the operation can tell "no comments" apart from empty
                    // comments.
                    inputData["formula"] = formula ?? string.Empty;
                    inputData["comments"] = comments != null
                        ? new JValue(comments)
                        : JValue.CreateNull();
                    inputData["iExtHeader"] = iExtHeader;
                }

                MShOperationResult result = ExecuteAreaOperationFromUi(
                    MShGnOperationsRegistrar.GetEditAreaMeasureFormulaOperationCode(),
                    inputData);

                // Only a success that was not cancelled touches the row. A failure shows an error,
                // while a cancelled result, including the one returned outside edit mode, is
                // dropped without a message.
                if (result != null && result.Success && !result.IsCancelled)
                {
                    ApplyFormulaOperationResultToRow(
                        row,
                        result,
                        formula,
                        comments,
                        iExtHeader);

                    RefreshFormulaDescriptionTextBoxForCurrentRow();

                    NotifyDevelopmentOperationUiResult(
                        MShGnOperationsRegistrar.GetEditAreaMeasureFormulaOperationCode(),
                        result);
                }
                else if (result != null && !result.IsCancelled)
                {
                    ShowOperationError(result);
                }
            }

            /// <summary>
            /// Moves a formula row by asking the operation to move it first, and reorders the grid
            /// only when that succeeds, so the grid never shows an order the backend rejected.
            /// </summary>
            private void MoveFormulaGridRowByOperation(int sourceRowIndex, int destinationRowIndex)
            {
                if (!editMode)
                    return;

                if (!CanMoveFormulaGridRow(sourceRowIndex, destinationRowIndex))
                    return;

                if (area == null || string.IsNullOrWhiteSpace(area.ObjCode))
                    return;

                if (string.IsNullOrWhiteSpace(currentFormMeasureIdnt))
                    return;

                // Any open cell edit is committed and saved before the move, so the row state read
                // below includes the latest text.
                CommitPendingFormulaGridEdit();

                DataGridViewRow sourceRow = FormulasDataGridView.Rows[sourceRowIndex];
                FormulaGridRowState rowState = sourceRow.Tag as FormulaGridRowState;
                if (rowState == null)
                    return;

                // The IList sent is the destination row's IList, not a grid index; hidden rows
                // keep their IList values, so the two can differ while a filter is active.
                int moveIndex =
                    ConvertFormulaDestinationIndexToMoveArgument(sourceRowIndex, destinationRowIndex);

                JObject inputData = new JObject();
                {
                    inputData["measIdnt"] = currentFormMeasureIdnt;
                    inputData["iList"] = rowState.IList;
                    inputData["sessionUniqueKey"] = rowState.SessionUniqueKey;
                    inputData["iNewList"] = moveIndex;
                }

                MShOperationResult result = ExecuteAreaOperationFromUi(
                    MShGnOperationsRegistrar.GetMoveAreaMeasureFormulaOperationCode(),
                    inputData);

                if (result != null && result.Success && !result.IsCancelled)
                {
                    MoveFormulaGridRowInUi(sourceRowIndex, destinationRowIndex);

                    NotifyDevelopmentOperationUiResult(
                        MShGnOperationsRegistrar.GetMoveAreaMeasureFormulaOperationCode(),
                        result);
                }
                else if (result != null && !result.IsCancelled)
                {
                    ShowOperationError(result);
                }
            }

            /// <summary>
            /// Allows a move only between two different, visible rows that carry state. At least
            /// two visible formula rows must exist, and the new-row placeholder can never be either
            /// end.
            /// </summary>
            private bool CanMoveFormulaGridRow(int sourceRowIndex, int destinationRowIndex)
            {
                if (FormulasDataGridView == null)
                    return false;

                if (GetVisibleFormulaDataRowCount() < 2)
                    return false;

                if (sourceRowIndex < 0 || sourceRowIndex >= FormulasDataGridView.Rows.Count)
                    return false;

                if (destinationRowIndex < 0 || destinationRowIndex >= FormulasDataGridView.Rows.Count)
                    return false;

                if (sourceRowIndex == destinationRowIndex)
                    return false;

                DataGridViewRow sourceRow = FormulasDataGridView.Rows[sourceRowIndex];
                DataGridViewRow destinationRow = FormulasDataGridView.Rows[destinationRowIndex];

                return sourceRow != null
                    && destinationRow != null
                    && sourceRow.Visible
                    && destinationRow.Visible
                    && !sourceRow.IsNewRow
                    && !destinationRow.IsNewRow
                    && sourceRow.Tag is FormulaGridRowState
                    && destinationRow.Tag is FormulaGridRowState;
            }

            /// <summary>
            /// Maps the drop point to a formula row index, or -1 when the drop lands on the header,
            /// empty space or any row past the data rows, such as the new-row placeholder.
            /// </summary>
            private int GetFormulaDropRowIndex(DragEventArgs e)
            {
                if (FormulasDataGridView == null)
                    return -1;

                // DragEventArgs gives screen coordinates, so they are converted to grid client
                // coordinates before the hit test.
                Point clientPoint = FormulasDataGridView.PointToClient(new Point(e.X, e.Y));
                DataGridView.HitTestInfo hitTestInfo =
                    FormulasDataGridView.HitTest(clientPoint.X, clientPoint.Y);

                // The upper bound is the count of data rows, so this check assumes the data rows
                // fill the grid's first positions.
                if (hitTestInfo != null
                    && hitTestInfo.RowIndex >= 0
                    && hitTestInfo.RowIndex < GetFormulaDataRowCount())
                {
                    return hitTestInfo.RowIndex;
                }

                return -1;
            }

            /// <summary>
            /// Returns the IList of the destination row's state, or -1 when either row is out of
            /// range or has no state. The source index is checked only so that a move with no
            /// source state yields -1.
            /// </summary>
            private int ConvertFormulaDestinationIndexToMoveArgument(
                int sourceRowIndex,
                int destinationRowIndex)
            {
                DataGridViewRow sourceRow =
                    FormulasDataGridView != null
                    && sourceRowIndex >= 0
                    && sourceRowIndex < FormulasDataGridView.Rows.Count
                    ? FormulasDataGridView.Rows[sourceRowIndex]
                    : null;

                DataGridViewRow destinationRow =
                    FormulasDataGridView != null
                    && destinationRowIndex >= 0
                    && destinationRowIndex < FormulasDataGridView.Rows.Count
                    ? FormulasDataGridView.Rows[destinationRowIndex]
                    : null;

                FormulaGridRowState sourceRowState = sourceRow?.Tag as FormulaGridRowState;
                FormulaGridRowState destinationRowState = destinationRow?.Tag as FormulaGridRowState;

                if (sourceRowState == null || destinationRowState == null)
                    return -1;

                // The move operation takes the final position, where the grid places the row:
                // moving from IList 1 onto IList 4 sends 4, as moving from IList 6 onto IList 4
                // does.
                return destinationRowState.IList;
            }

            /// <summary>
            /// Reorders the grid to match a completed move by removing the source row and inserting
            /// a copy at the destination index. Example: with data rows 0 to 4, moving row 1 to row
            /// 4 removes row 1, leaving rows 0 to 3, and inserts at 4, so it becomes the last row;
            /// moving row 4 to row 1 inserts at 1 and pushes the old rows 1 to 3 down.
            /// </summary>
            private void MoveFormulaGridRowInUi(int sourceRowIndex, int destinationRowIndex)
            {
                if (FormulasDataGridView == null || sourceRowIndex == destinationRowIndex)
                    return;

                DataGridViewRow sourceRow = FormulasDataGridView.Rows[sourceRowIndex];

                // The state is copied, and the formula and header cell texts are read, before
                // RemoveAt, because the source row object leaves the grid.
                FormulaGridRowState rowState = CloneFormulaGridRowState(
                    sourceRow.Tag as FormulaGridRowState);

                string formula = Convert.ToString(sourceRow.Cells[Formula.Name].Value) ?? string.Empty;
                string extHeader = Convert.ToString(sourceRow.Cells[iExtHeader.Name].Value) ?? string.Empty;

                // Both suppression flags stop the grid and description handlers from reacting to
                // the transient remove, insert and selection changes; the finally block clears
                // them even if an insert throws.
                suppressFormulaGridEvents = true;
                suppressFormulaDescriptionEvents = true;
                try
                {
                    FormulasDataGridView.Rows.RemoveAt(sourceRowIndex);

                    // After the removal, the destination index can exceed the remaining data-row
                    // count; clamping it keeps the inserted row at or before the new-row
                    // placeholder.
                    int insertIndex = destinationRowIndex;
                    int dataRowCount = GetFormulaDataRowCount();
                    if (insertIndex > dataRowCount)
                        insertIndex = dataRowCount;

                    // The first cell value is null, so the first column gets no value, while the
                    // formula and header texts fill the next two columns in column order.
                    FormulasDataGridView.Rows.Insert(insertIndex, null, formula, extHeader);

                    DataGridViewRow insertedRow = FormulasDataGridView.Rows[insertIndex];
                    insertedRow.Tag = rowState;

                    // Renumbering rewrites the IList of every row, including the moved row's
                    // copied state, so IList again equals each row's data position.
                    UpdateFormulaGridRowIndexesFromCurrentOrder();

                    FormulasDataGridView.ClearSelection();
                    insertedRow.Selected = true;

                    DataGridViewCell visibleCell = GetFirstVisibleFormulaCell(insertIndex);
                    if (visibleCell != null)
                        FormulasDataGridView.CurrentCell = visibleCell;
                }
                finally
                {
                    suppressFormulaDescriptionEvents = false;
                    suppressFormulaGridEvents = false;
                    // Drag and context-menu tracking is reset here, so a drag or menu started
                    // before the move cannot act on a row index that no longer points to the same
                    // row.
                    formulaDragSourceRowIndex = -1;
                    formulaDragBoxFromMouseDown = Rectangle.Empty;
                    formulaContextRowIndex = -1;
                }

                // The filter is reapplied after the suppression flags are cleared, because the
                // inserted row starts visible whatever the current filter would decide.
                ApplyFormulaFilterToRows();
            }

            /// <summary>
            /// Sets each data row's IList to its position among all data rows, counting from 0.
            /// Hidden rows are counted too, so a row after two filtered-out rows still gets its
            /// full-grid position.
            /// </summary>
            private void UpdateFormulaGridRowIndexesFromCurrentOrder()
            {
                if (FormulasDataGridView == null)
                    return;

                int currentListIndex = 0;

                foreach (DataGridViewRow row in FormulasDataGridView.Rows)
                {
                    if (row == null || row.IsNewRow)
                        continue;

                    FormulaGridRowState rowState = row.Tag as FormulaGridRowState;
                    if (rowState == null)
                        continue;

                    rowState.IList = currentListIndex;
                    currentListIndex++;
                }
            }

            /// <summary>
            /// Counts visible rows that carry a FormulaGridRowState; hidden rows and the new-row
            /// placeholder are left out.
            /// </summary>
            private int GetVisibleFormulaDataRowCount()
            {
                if (FormulasDataGridView == null)
                    return 0;

                int count = 0;
                foreach (DataGridViewRow row in FormulasDataGridView.Rows)
                {
                    if (row != null
                        && row.Visible
                        && !row.IsNewRow
                        && row.Tag is FormulaGridRowState)
                    {
                        count++;
                    }
                }

                return count;
            }

            /// <summary>
            /// Scans from the next row in the sign of direction and returns the first visible data
            /// row, or -1. Only the sign matters: a direction of -5 from row 3 checks rows 2, 1 and
            /// 0, one at a time.
            /// </summary>
            private int GetAdjacentVisibleFormulaRowIndex(int rowIndex, int direction)
            {
                if (FormulasDataGridView == null || direction == 0)
                    return -1;

                int step = direction < 0 ? -1 : 1;

                for (int i = rowIndex + step;
                     i >= 0 && i < FormulasDataGridView.Rows.Count;
                     i += step)
                {
                    DataGridViewRow row = FormulasDataGridView.Rows[i];
                    if (row != null
                        && row.Visible
                        && !row.IsNewRow
                        && row.Tag is FormulaGridRowState)
                    {
                        return i;
                    }
                }

                return -1;
            }

            /// <summary>
            /// Counts every row that carries a FormulaGridRowState, visible or not; unlike
            /// GetVisibleFormulaDataRowCount, it includes filtered-out rows.
            /// </summary>
            private int GetFormulaDataRowCount()
            {
                if (FormulasDataGridView == null)
                    return 0;

                int count = 0;
                foreach (DataGridViewRow row in FormulasDataGridView.Rows)
                {
                    if (row != null
                        && !row.IsNewRow
                        && row.Tag is FormulaGridRowState)
                    {
                        ++count;
                    }
                }

                return count;
            }

            /// <summary>
            /// Ends any open cell edit and saves the current row when needed, so later operations
            /// read committed row state.
            /// </summary>
            private void CommitPendingFormulaGridEdit()
            {
                if (FormulasDataGridView == null)
                    return;

                // The current row index is captured before EndEdit, so the row that held the
                // editor is the one saved.
                int savedCurrentRowIndex =
                    FormulasDataGridView.CurrentRow != null
                    ? FormulasDataGridView.CurrentRow.Index
                    : -1;

                if (FormulasDataGridView.IsCurrentCellInEditMode)
                    FormulasDataGridView.EndEdit();

                if (savedCurrentRowIndex >= 0
                    && savedCurrentRowIndex < FormulasDataGridView.Rows.Count)
                {
                    SaveFormulaGridRowIfNeeded(savedCurrentRowIndex);
                }
            }

            /// <summary>
            /// Posts the selection with BeginInvoke once the grid has a handle, so it runs after
            /// the current event finishes. Without a handle it selects at once, because BeginInvoke
            /// needs one.
            /// </summary>
            private void QueueSelectFormulaGridRowWithoutCellEditor(int rowIndex)
            {
                if (FormulasDataGridView == null || FormulasDataGridView.IsDisposed)
                    return;

                if (FormulasDataGridView.IsHandleCreated)
                {
                    FormulasDataGridView.BeginInvoke(new MethodInvoker(() =>
                    {
                        SelectFormulaGridRowWithoutCellEditor(rowIndex);
                    }));
                    return;
                }

                SelectFormulaGridRowWithoutCellEditor(rowIndex);
            }

            /// <summary>
            /// Selects a data row as a whole without a current cell, so no cell editor opens, then
            /// refreshes the description and selections views for it.
            /// </summary>
            private void SelectFormulaGridRowWithoutCellEditor(int rowIndex)
            {
                if (FormulasDataGridView == null
                    || rowIndex < 0
                    || rowIndex >= FormulasDataGridView.Rows.Count)
                    return;

                DataGridViewRow row = FormulasDataGridView.Rows[rowIndex];
                if (row == null
                    || row.IsNewRow
                    || !(row.Tag is FormulaGridRowState))
                    return;

                try
                {
                    suppressFormulaGridEvents = true;

                    if (FormulasDataGridView.IsCurrentCellInEditMode)
                        FormulasDataGridView.EndEdit();

                    FormulasDataGridView.ClearSelection();
                    // Setting CurrentCell to null before selecting the row leaves the row
                    // highlighted with no cell that can enter edit mode.
                    FormulasDataGridView.CurrentCell = null;
                    row.Selected = true;
                }
                finally
                {
                    suppressFormulaGridEvents = false;
                }

                // The refreshes run after the finally block, so they see the new selection with
                // grid events enabled again.
                RefreshFormulaDescriptionTextBoxForCurrentRow();
                RefreshFormulaSelectionsListViewForCurrentRow();
            }

            /// <summary>
            /// Returns the first selected row that is visible and carries state. If none qualifies,
            /// it falls back to GetCurrentFormulaGridRow.
            /// </summary>
            private DataGridViewRow GetSelectedFormulaGridRow()
            {
                if (FormulasDataGridView == null)
                    return null;

                foreach (DataGridViewRow row in FormulasDataGridView.SelectedRows)
                {
                    if (row == null)
                        continue;

                    if (!row.Visible)
                        continue;

                    if (row.IsNewRow)
                        continue;

                    if (!(row.Tag is FormulaGridRowState))
                        continue;

                    return row;
                }

                return GetCurrentFormulaGridRow();
            }

            /// <summary>
            /// Deletes a formula row through the delete operation and removes it from the grid only
            /// on success, then renumbers the remaining rows.
            /// </summary>
            private void DeleteFormulaGridRowByOperation(DataGridViewRow row)
            {
                if (!editMode)
                    return;

                if (FormulasDataGridView == null)
                    return;

                if (area == null || string.IsNullOrWhiteSpace(area.ObjCode))
                    return;

                if (string.IsNullOrWhiteSpace(currentFormMeasureIdnt))
                    return;

                if (row == null || row.IsNewRow)
                    return;

                CommitPendingFormulaGridEdit();

                // The index is read after the commit. A row no longer in the grid reports -1 and
                // stops here; the row is then fetched again at that index, so its current Tag is
                // used.
                int rowIndex = row.Index;
                if (rowIndex < 0 || rowIndex >= FormulasDataGridView.Rows.Count)
                    return;

                row = FormulasDataGridView.Rows[rowIndex];

                FormulaGridRowState rowState = row.Tag as FormulaGridRowState;
                if (rowState == null)
                    return;

                JObject inputData = new JObject();
                {
                    inputData["measIdnt"] = currentFormMeasureIdnt;
                    inputData["iList"] = rowState.IList;
                    inputData["sessionUniqueKey"] = rowState.SessionUniqueKey;
                }

                MShOperationResult result = ExecuteAreaOperationFromUi(
                    MShGnOperationsRegistrar.GetDeleteAreaMeasureFormulaOperationCode(),
                    inputData);

                if (result != null && result.Success && !result.IsCancelled)
                {
                    try
                    {
                        suppressFormulaGridEvents = true;
                        // Removal and renumbering run with grid events suppressed, and the context
                        // index is cleared because it may now point at a shifted row.
                        FormulasDataGridView.Rows.RemoveAt(rowIndex);
                        UpdateFormulaGridRowIndexesFromCurrentOrder();
                        formulaContextRowIndex = -1;
                    }
                    finally
                    {
                        suppressFormulaGridEvents = false;
                    }

                    ApplyFormulaFilterToRows();
                    RefreshFormulaDescriptionTextBoxForCurrentRow();
                    RefreshFormulaSelectionsListViewForCurrentRow();

                    NotifyDevelopmentOperationUiResult(
                        MShGnOperationsRegistrar.GetDeleteAreaMeasureFormulaOperationCode(),
                        result);
                }
                else if (result != null && !result.IsCancelled)
                {
                    ShowOperationError(result);
                }
            }

            /// <summary>
            /// Returns the row at formulaContextRowIndex when that index is in range, even if it is
            /// the new-row placeholder or has no state; otherwise it falls back to the current row.
            /// </summary>
            private DataGridViewRow GetFormulaContextRow()
            {
                if (FormulasDataGridView == null)
                    return null;

                if (formulaContextRowIndex >= 0
                    && formulaContextRowIndex < FormulasDataGridView.Rows.Count)
                {
                    return FormulasDataGridView.Rows[formulaContextRowIndex];
                }

                return GetCurrentFormulaGridRow();
            }

            /// <summary>
            /// Picks the cell to make current in a row: the editor-button column if visible, else
            /// the formula column if visible, else the first visible column in collection order; it
            /// returns null if no column is visible.
            /// </summary>
            private DataGridViewCell GetFirstVisibleFormulaCell(int rowIndex)
            {
                if (FormulasDataGridView == null
                    || rowIndex < 0
                    || rowIndex >= FormulasDataGridView.Rows.Count)
                    return null;

                if (FormulaEditorButtonColumn != null && FormulaEditorButtonColumn.Visible)
                    return FormulasDataGridView.Rows[rowIndex].Cells[FormulaEditorButtonColumn.Index];

                if (Formula != null && Formula.Visible)
                    return FormulasDataGridView.Rows[rowIndex].Cells[Formula.Index];

                foreach (DataGridViewColumn column in FormulasDataGridView.Columns)
                {
                    if (column != null && column.Visible)
                        return FormulasDataGridView.Rows[rowIndex].Cells[column.Index];
                }

                return null;
            }

            /// <summary>
            /// Copies a row state field by field; selections and aggregate flags go through their
            /// own clone helpers, so the copy does not share those collections by reference. A null
            /// source gives null.
            /// </summary>
            private static FormulaGridRowState CloneFormulaGridRowState(FormulaGridRowState source)
            {
                if (source == null)
                    return null;

                return new FormulaGridRowState
                {
                    IList = source.IList,
                    SessionUniqueKey = source.SessionUniqueKey,
                    Formula = source.Formula,
                    Comments = source.Comments,
                    IExtHeader = source.IExtHeader,
                    Selections = CloneSelections(source.Selections),
                    IsAggregate = CloneAggregateDictionary(source.IsAggregate)
                };
            }

            /// <summary>
            /// Replaces the row's Tag with a new state built from the values that were sent and the
            /// operation's output, keeping the previous selections and aggregate flags.
            /// </summary>
            private void ApplyFormulaOperationResultToRow(
                DataGridViewRow row,
                MShOperationResult result,
                string formula,
                string comments,
                int iExtHeader)
            {
                if (row == null)
                    return;

                // If the output lacks iList, the row's grid index is used; a missing session key
                // becomes -1.
                int iList = GetOperationOutputInt(result, "iList", row.Index);
                long sessionUniqueKey = GetOperationOutputLong(result, "sessionUniqueKey", -1L);

                row.Tag = new FormulaGridRowState
                {
                    IList = iList,
                    SessionUniqueKey = sessionUniqueKey,
                    Formula = formula,
                    Comments = comments,
                    IExtHeader = iExtHeader,
                    Selections = CloneSelections(
                        row.Tag is FormulaGridRowState
                        ? ((FormulaGridRowState)row.Tag).Selections
                        : null),
                    IsAggregate = CloneAggregateDictionary(
                        row.Tag is FormulaGridRowState
                        ? ((FormulaGridRowState)row.Tag).IsAggregate
                        : null)
                };
            }

            /// <summary>
            /// Reads an integer output value, returning the default when the result, the output
            /// data or the value is missing or null, or when conversion fails; for example,
            /// 3000000000 overflows int and yields the default.
            /// </summary>
            private static int GetOperationOutputInt(
                MShOperationResult result,
                string name,
                int defaultValue)
            {
                if (result == null || result.OutputData == null)
                    return defaultValue;

                JToken token = result.OutputData[name];
                if (token == null || token.Type == JTokenType.Null)
                    return defaultValue;

                try
                {
                    return token.Value<int>();
                }
                catch
                {
                    return defaultValue;
                }
            }

            /// <summary>
            /// Same as GetOperationOutputInt for long values, with every read or conversion failure
            /// also mapped to the default.
            /// </summary>
            private static long GetOperationOutputLong(
                MShOperationResult result,
                string name,
                long defaultValue)
            {
                if (result == null || result.OutputData == null)
                    return defaultValue;

                JToken token = result.OutputData[name];
                if (token == null || token.Type == JTokenType.Null)
                    return defaultValue;

                try
                {
                    return token.Value<long>();
                }
                catch
                {
                    return defaultValue;
                }
            }

            /// <summary>
            /// Shows a validation message with error code -1 saying the formula header index must
            /// be an integer or empty.
            /// </summary>
            private static void ShowFormulaHeaderValidationError()
            {
                MShError E = new MShError();
                E.ErrCode = -1;
                E.ErrMessage = "Индекс заголовка формулы должен быть целым числом или пустым значением.";
                MShMessage.MShError(E, "ERROR");
            }

            /// <summary>
            /// Returns the first selected measure item's tag as an MShDicValue, or null when
            /// nothing is selected or the tag is of another type.
            /// </summary>
            private MShDicValue GetSelectedFormMeasure()
            {
                if (FormMeasuresListView == null || FormMeasuresListView.SelectedItems.Count == 0)
                    return null;

                return FormMeasuresListView.SelectedItems[0].Tag as MShDicValue;
            }

            /// <summary>
            /// Saves pending measure format and header-level changes, in that order, when editing
            /// is enabled and a measure of a coded area is current. Each save runs only if its own
            /// pending flag is set.
            /// </summary>
            private void SaveCurrentMeasureFormatChangesIfNeeded()
            {
                if (!editMode)
                    return;

                {
                    // While measure events are suppressed, nothing is saved and both pending flags
                    // stay set for a later call.
                    if (suppressFormMeasureEvents)
                        return;

                    if (area == null || string.IsNullOrWhiteSpace(area.ObjCode))
                        return;

                    if (string.IsNullOrWhiteSpace(currentFormMeasureIdnt))
                        return;

                    if (hasPendingMeasureDataFormatChanges)
                        SaveCurrentMeasureDataFormatIfNeeded();

                    if (hasPendingMeasureHeaderLevelChanges)
                        SaveCurrentMeasureHeaderLevelIfNeeded();
                }
            }

            /// <summary>
            /// Sends the data format from the format control only if it differs from the last saved
            /// one; an unchanged format just clears the pending flag.
            /// </summary>
            private void SaveCurrentMeasureDataFormatIfNeeded()
            {
                MShMeasDataFormat measDataFormat = MeasureDataFormat.GetDataFormat();

                if (AreMeasureDataFormatsEqual(currentMeasureDataFormat, measDataFormat))
                {
                    hasPendingMeasureDataFormatChanges = false;
                    return;
                }

                JObject inputData = new JObject();
                {
                    inputData["measIdnt"] = currentFormMeasureIdnt;
                    inputData["measDataFormat"] = JToken.FromObject(measDataFormat);
                }

                MShOperationResult result = ExecuteAreaOperationFromUi(
                    MShGnOperationsRegistrar.GetDefineAreaMeasureDataFormatOperationCode(),
                    inputData);

                if (result != null && result.Success && !result.IsCancelled)
                {
                    // The stored baseline is a separate copy of what was sent. On failure the flag
                    // stays set, so the next save tries again.
                    currentMeasureDataFormat = CloneMeasureDataFormat(measDataFormat);
                    hasPendingMeasureDataFormatChanges = false;

                    NotifyDevelopmentOperationUiResult(
                        MShGnOperationsRegistrar.GetDefineAreaMeasureDataFormatOperationCode(),
                        result);
                }
                else if (result != null && !result.IsCancelled)
                {
                    ShowOperationError(result);
                }
            }

            /// <summary>
            /// Sends the header level typed in LevelTextBox when it parses as an int and differs
            /// from the stored level.
            /// </summary>
            private void SaveCurrentMeasureHeaderLevelIfNeeded()
            {
                if (!int.TryParse(LevelTextBox.Text, out int headerLevel))
                {
                    // Text that is not an integer is replaced by the stored level, and the change
                    // is dropped without an error; for example, "abc" with a stored level of 2
                    // turns back into "2".
                    LevelTextBox.Text = currentMeasureHeaderLevel.ToString();
                    hasPendingMeasureHeaderLevelChanges = false;
                    return;
                }

                if (currentMeasureHeaderLevel == headerLevel)
                {
                    hasPendingMeasureHeaderLevelChanges = false;
                    return;
                }

                JObject inputData = new JObject();
                {
                    inputData["measIdnt"] = currentFormMeasureIdnt;
                    inputData["headLevel"] = headerLevel;
                }

                MShOperationResult result = ExecuteAreaOperationFromUi(
                    MShGnOperationsRegistrar.GetSetAreaMeasureHeaderLevelOperationCode(),
                    inputData);

                if (result != null && result.Success && !result.IsCancelled)
                {
                    currentMeasureHeaderLevel = headerLevel;
                    hasPendingMeasureHeaderLevelChanges = false;

                    NotifyDevelopmentOperationUiResult(
                        MShGnOperationsRegistrar.GetSetAreaMeasureHeaderLevelOperationCode(),
                        result);
                }
                else if (result != null && !result.IsCancelled)
                {
                    ShowOperationError(result);
                }
            }

            /// <summary>
            /// Runs an operation on the whole area from the UI with a new operation manager for
            /// each call. Outside edit mode it returns a cancelled result, which the callers ignore
            /// without a message.
            /// </summary>
            private MShOperationResult ExecuteAreaOperationFromUi(
                string operationCode,
                JObject inputData)
            {
                if (!editMode)
                    return MShOperationResult.Cancelled(
                        "Объект не находится в режиме редактирования.");
                else
                {
                    MShOperationManager operationManager =
                        new MShOperationManager(
                            Globals.ThisAddIn.RepositoryDev.registryOperations,
                            null,
                            Globals.ThisAddIn.RepositoryDev);

                    MShOperationTarget target =
                        new MShOperationTarget
                        {
                            ObjectType = GetAreaLikeObjectTypeKey(),
                            ObjectId = area.ObjCode,
                            Scope = MShOperationTargetScope.WholeObject
                        };

                    // A null input is replaced by an empty JSON object, so the operation always
                    // receives an object.
                    return operationManager.StartFromUi(
                        operationCode,
                        target,
                        inputData ?? new JObject(),
                        "UI",
                        null);
                }
            }

            /// <summary>
            /// Copies a dictionary format by a Newtonsoft.Json round trip, so only serialized
            /// members are carried over; null stays null.
            /// </summary>
            private static MShArDicFormat CloneAreaDictionaryFormat(MShArDicFormat source)
            {
                if (source == null)
                    return null;

                return JsonConvert.DeserializeObject<MShArDicFormat>(
                    JsonConvert.SerializeObject(source));
            }

            /// <summary>
            /// Compares two formats by their serialized JSON text, ordinally. Two nulls both
            /// serialize to "null" and are equal, while null against any instance is not.
            /// </summary>
            private static bool AreAreaDictionaryFormatsEqual(
    MShArDicFormat left,
    MShArDicFormat right)
            {
                string leftJson = JsonConvert.SerializeObject(left);
                string rightJson = JsonConvert.SerializeObject(right);

                return string.Equals(leftJson, rightJson, StringComparison.Ordinal);
            }

            /// <summary>
            /// Copies area parameters by a JSON round trip, so only members that serialize are
            /// copied; null stays null.
            /// </summary>
            private static MShAreaParameters CloneAreaFormatParameters(MShAreaParameters source)
            {
                if (source == null)
                    return null;

                return JsonConvert.DeserializeObject<MShAreaParameters>(
                    JsonConvert.SerializeObject(source));
            }

            /// <summary>
            /// Compares area parameters by their serialized JSON text, with the same null handling
            /// as the dictionary-format comparison.
            /// </summary>
            private static bool AreAreaFormatParametersEqual(
                MShAreaParameters left,
                MShAreaParameters right)
            {
                string leftJson = JsonConvert.SerializeObject(left);
                string rightJson = JsonConvert.SerializeObject(right);

                return string.Equals(leftJson, rightJson, StringComparison.Ordinal);
            }

            /// <summary>
            /// Copies a measure data format by a JSON round trip; the copy serves as the baseline
            /// for later change checks.
            /// </summary>
            private static MShMeasDataFormat CloneMeasureDataFormat(MShMeasDataFormat source)
            {
                if (source == null)
                    return null;

                return JsonConvert.DeserializeObject<MShMeasDataFormat>(
                    JsonConvert.SerializeObject(source));
            }

            /// <summary>
            /// A format counts as changed when its serialized JSON differs by even one character
            /// from the baseline's.
            /// </summary>
            private static bool AreMeasureDataFormatsEqual(
                MShMeasDataFormat left,
                MShMeasDataFormat right)
            {
                return string.Equals(
                    JsonConvert.SerializeObject(left),
                    JsonConvert.SerializeObject(right),
                    StringComparison.Ordinal);
            }

            /// <summary>
            /// Relays any layout change of the filter-button hosts to the alignment of both
            /// buttons.
            /// </summary>
            private void FilterButtonsLayoutChanged(object sender, EventArgs e)
            {
                AlignFilterButtonsWithAxisGrids();
            }

            private void AlignFilterButtonsWithAxisGrids()
            {
                AlignFilterButtonWithAxisGrid(
                    DicXFilterButton,
                    DicXRightPanel,
                    AxisXareaDictionariesControl);

                AlignFilterButtonWithAxisGrid(
                    DicYFilterButton,
                    DicYRightPanel,
                    AxisYareaDictionariesControl);
            }

            /// <summary>
            /// Stretches a filter button across its host panel with a 10-pixel margin on each side,
            /// matching the axis grid's top and height without running past the panel's bottom.
            /// Example: a 200x300 panel and a grid at top 40 with height 500 give the bounds (10,
            /// 40, 180, 260).
            /// </summary>
            private static void AlignFilterButtonWithAxisGrid(
                Button button,
                Panel hostPanel,
                Control axisGrid)
            {
                if (button == null || hostPanel == null || axisGrid == null)
                    return;

                int left = 10;
                // Each size is kept at least 1, and the top at least 0, so a small panel or a grid
                // placed above it still gives valid bounds.
                int width = Math.Max(1, hostPanel.ClientSize.Width - 20);

                int top = Math.Max(0, axisGrid.Top);
                int height = Math.Max(1, Math.Min(axisGrid.Height, hostPanel.ClientSize.Height - top));

                button.Anchor =
                    AnchorStyles.Top
                    | AnchorStyles.Left
                    | AnchorStyles.Right;

                button.SetBounds(left, top, width, height);
            }

            private void DicXFilterButton_Click(object sender, EventArgs e)
            {
                // Pending edits are committed before the filter operation starts, so it runs on
                // the latest saved state.
                CommitPendingChangesBeforeDevelopmentToolStripAction();

                ExecuteSetAreaFilterOperation(isHorizontal: true);
            }

            private void DicYFilterButton_Click(object sender, EventArgs e)
            {
                CommitPendingChangesBeforeDevelopmentToolStripAction();

                ExecuteSetAreaFilterOperation(isHorizontal: false);
            }

            /// <summary>
            /// Starts the horizontal or vertical area-filter operation with empty input against the
            /// whole area. It builds its own operation manager and target instead of going through
            /// ExecuteAreaOperationFromUi, and it returns early outside edit mode or without an
            /// area code.
            /// </summary>
            private void ExecuteSetAreaFilterOperation(bool isHorizontal)
            {
                if (!editMode || area == null || string.IsNullOrWhiteSpace(area.ObjCode))
                    return;

                MShOperationManager operationManager =
                    new MShOperationManager(
                        Globals.ThisAddIn.RepositoryDev.registryOperations,
                        null,
                        Globals.ThisAddIn.RepositoryDev);

                MShOperationTarget target =
                    new MShOperationTarget
                    {
                        ObjectType = GetAreaLikeObjectTypeKey(),
                        ObjectId = area.ObjCode,
                        Scope = MShOperationTargetScope.WholeObject
                    };

                string operationCode =
                    isHorizontal
                    ? MShGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode()
                    : MShGnOperationsRegistrar.GetSetAreaVerticalFilterOperationCode();

                MShOperationResult result =
                    operationManager.StartFromUi(
                        operationCode,
                        target,
                        new JObject(),
                        "UI",
                        null);

                // As with the other operations, success is reported, failure shows an error, and a
                // cancelled result is ignored.
                if (result != null && result.Success && !result.IsCancelled)
                {
                    NotifyDevelopmentOperationUiResult(
                        operationCode,
                        result);
                }
                else if (result != null && !result.IsCancelled)
                {
                    ShowOperationError(result);
                }
            }
        }
    }
}
