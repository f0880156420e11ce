/*
 * Edits the formula rows of a measure on an area tab and the dictionary selections attached to
 * each formula. It covers the F5 query insert, row deletion, drag reordering, the description box
 * and a list of dictionaries with their selections and hierarchy-calculation flags. Each change
 * becomes a JSON payload run through ExecuteAreaOperationFromUi, and the row is updated only when
 * the result is successful and not cancelled. Grid rows carry a FormulaGridRowState in Tag and
 * list items carry a FormulaSelectionListViewState, both holding cloned copies so edits never
 * touch live state before success. Suppress flags keep programmatic refreshes from being saved
 * back.
 */
using ElveBex.GeneralObjects;
using ElveBex.ZENVIVOData;
using ElveBex.DraroTro;
using ElveBex.ZENVIVONavigator;
using ElveBex.SelectorElem;
using Newtonsoft.Json.Linq;
using Npgsql;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace ElveBex.ZENVIVONavigator.GnArea
{
    public partial class AreaTabControl : UserControl
    {
        /// <summary>
        /// Runs on F5 inside the formula cell's editor: it opens QDRForm, replaces the selected
        /// text with the dialog's result and puts the caret after it. With a selection, the
        /// fragment is passed as mdxQueryText so the dialog starts from it. Example: text "a+b"
        /// with "b" selected (start 2, length 1) and result "X" becomes "a+X" with the caret at 3.
        /// </summary>
        private void FormulaEditingControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Only F5 is handled, only in edit mode, and only with a model and a current cell; any
            // other key passes through untouched.
            if (e.KeyCode != Keys.F5 || !editMode || fModel == null || FormulasDataGridView == null || FormulasDataGridView.CurrentCell == null)
                return;
            if (FormulasDataGridView.CurrentCell.OwningColumn != Formula)
                return;

            // The sender is the cell's editing control, and only text-box based editors can supply
            // the text and selection used below.
            TextBoxBase editControl = sender as TextBoxBase;
            if (editControl == null)
                return;

            // The key is marked handled before the dialog opens, so F5 never reaches the grid or
            // the form.
            e.Handled = true;
            e.SuppressKeyPress = true;

            DataGridViewCell currentCell = FormulasDataGridView.CurrentCell;
            string currentText = editControl.Text ?? string.Empty;
            // Selection values are clamped to the text bounds so Substring, Remove and Insert
            // cannot throw. Example: text length 5 with SelectionStart 7 gives start 5 and length
            // 0.
            int selectionStart = Math.Max(0, Math.Min(editControl.SelectionStart, currentText.Length));
            int selectionLength = Math.Max(0, Math.Min(editControl.SelectionLength, currentText.Length - selectionStart));
            string selectedFragment = selectionLength > 0
                ? currentText.Substring(selectionStart, selectionLength)
                : null;

            // The flag is set for the dialog's lifetime and cleared in finally, so an exception in
            // the dialog cannot leave it set.
            isFormulaQdrDialogOpen = true;
            try
            {
                using (QDRForm qdrForm = selectionLength > 0
                           ? new QDRForm(fModel, idnt: null, measIdnt: null, registerOnHierLinks: false, forMeasure: false, mdxQueryText: selectedFragment)
                           : new QDRForm(fModel, forMeasure: false))
                {
                    // Modal, owned by the containing form.
                    qdrForm.ShowDialog(this.FindForm());

                    // With no QDRResult or a null text, the original text is written back
                    // unchanged and the caret returns to the selection start.
                    string newText = currentText;
                    int newSelectionStart = selectionStart;

                    if (qdrForm.QDRResult != null)
                    {
                        string insertedText = qdrForm.QDRResult.GetQDRText(fModel);
                        if (insertedText != null)
                        {
                            newText = currentText.Remove(selectionStart, selectionLength).Insert(selectionStart, insertedText);
                            newSelectionStart = selectionStart + insertedText.Length;
                        }
                    }

                    // The value goes into the cell first, then edit mode is reopened and the
                    // editing control is fetched again rather than reusing the sender, so the text
                    // and caret land in the editor the grid now shows.
                    currentCell.Value = newText;
                    FormulasDataGridView.CurrentCell = currentCell;
                    FormulasDataGridView.BeginEdit(true);

                    TextBoxBase restoredEditControl = FormulasDataGridView.EditingControl as TextBoxBase;
                    if (restoredEditControl != null)
                    {
                        restoredEditControl.Text = newText;
                        // The caret is clamped to the editor's actual text length.
                        restoredEditControl.SelectionStart = Math.Min(newSelectionStart, restoredEditControl.TextLength);
                        restoredEditControl.SelectionLength = 0;
                        restoredEditControl.Focus();
                    }
                }
            }
            finally
            {
                isFormulaQdrDialogOpen = false;
            }
        }

        /// <summary>
        /// Delete removes the selected formula row through an operation. It does nothing while a
        /// cell is being edited, so Delete inside the cell text still deletes characters.
        /// </summary>
        private void FormulasDataGridView_KeyDown(object sender, KeyEventArgs e)
        {
            if (!editMode || FormulasDataGridView == null || e.KeyCode != Keys.Delete || FormulasDataGridView.IsCurrentCellInEditMode)
                return;

            DataGridViewRow row = GetSelectedFormulaGridRow();
            if (row == null)
                return;

            // The key is consumed only when a row was found; with no selected row it passes on.
            DeleteFormulaGridRowByOperation(row);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        /// <summary>
        /// Records where a row drag may start. State is reset on every press so a stale index never
        /// drives a later drag. The drag box is SystemInformation.DragSize centred on the press
        /// point; for example, a 4x4 size at (100,50) gives the rectangle (98,48,4,4).
        /// </summary>
        private void FormulasDataGridView_MouseDown(object sender, MouseEventArgs e)
        {
            formulaDragSourceRowIndex = -1;
            formulaDragBoxFromMouseDown = Rectangle.Empty;

            if (!editMode || FormulasDataGridView == null || e.Button != MouseButtons.Left)
                return;

            DataGridView.HitTestInfo hitTest = FormulasDataGridView.HitTest(e.X, e.Y);
            if (hitTest == null || hitTest.RowIndex < 0 || hitTest.RowIndex >= FormulasDataGridView.Rows.Count)
                return;

            DataGridViewRow row = FormulasDataGridView.Rows[hitTest.RowIndex];
            // Only saved rows, those tagged with FormulaGridRowState, can be dragged; the new row
            // and unsaved rows are excluded.
            if (row == null || row.IsNewRow || !(row.Tag is FormulaGridRowState))
                return;

            formulaDragSourceRowIndex = hitTest.RowIndex;
            Size dragSize = SystemInformation.DragSize;
            formulaDragBoxFromMouseDown = new Rectangle(new Point(e.X - dragSize.Width / 2, e.Y - dragSize.Height / 2), dragSize);
        }

        /// <summary>
        /// Starts the drag only while the left button is held and the pointer has left the drag
        /// box, so small jitters during a click do not start a move.
        /// </summary>
        private void FormulasDataGridView_MouseMove(object sender, MouseEventArgs e)
        {
            if (!editMode || FormulasDataGridView == null
                || (e.Button & MouseButtons.Left) != MouseButtons.Left
                || formulaDragSourceRowIndex < 0
                || formulaDragBoxFromMouseDown == Rectangle.Empty)
            {
                return;
            }

            if (formulaDragBoxFromMouseDown.Contains(e.X, e.Y))
                return;

            // The row count can shrink between press and move, so the recorded index is checked
            // again.
            if (formulaDragSourceRowIndex >= FormulasDataGridView.Rows.Count)
                return;

            DataGridViewRow row = FormulasDataGridView.Rows[formulaDragSourceRowIndex];
            if (row == null || row.IsNewRow || !(row.Tag is FormulaGridRowState))
                return;

            // The row object is the drag data, but DragOver and DragDrop only test that a row is
            // present and take the source from formulaDragSourceRowIndex.
            FormulasDataGridView.DoDragDrop(row, DragDropEffects.Move);
        }

        /// <summary>
        /// Shows the move cursor only when CanMoveFormulaGridRow accepts the recorded source and
        /// the target under the pointer; otherwise the effect is None and a drop is refused.
        /// </summary>
        private void FormulasDataGridView_DragOver(object sender, DragEventArgs e)
        {
            if (!editMode || FormulasDataGridView == null || !e.Data.GetDataPresent(typeof(DataGridViewRow)))
            {
                e.Effect = DragDropEffects.None;
                return;
            }

            int dropRowIndex = GetFormulaDropRowIndex(e);
            e.Effect = CanMoveFormulaGridRow(formulaDragSourceRowIndex, dropRowIndex)
                ? DragDropEffects.Move
                : DragDropEffects.None;
        }

        /// <summary>
        /// The drop passes the recorded source index and the computed target index to
        /// MoveFormulaGridRowByOperation.
        /// </summary>
        private void FormulasDataGridView_DragDrop(object sender, DragEventArgs e)
        {
            if (!editMode || FormulasDataGridView == null || !e.Data.GetDataPresent(typeof(DataGridViewRow)))
                return;

            int dropRowIndex = GetFormulaDropRowIndex(e);
            MoveFormulaGridRowByOperation(formulaDragSourceRowIndex, dropRowIndex);
        }

        /// <summary>
        /// Leaving the description box is the commit point for a changed description.
        /// </summary>
        private void FormulaDiscriptionTextBox_Leave(object sender, EventArgs e)
        {
            if (!editMode)
                return;
            SaveFormulaDescriptionIfNeeded();
        }

        /// <summary>
        /// Saves the description box text as the current row's comments through an edit operation,
        /// and only when the text differs from the stored comments. Any open cell edit is ended
        /// first, so the formula and header re-read from the row and sent along include pending
        /// typing.
        /// </summary>
        private void SaveFormulaDescriptionIfNeeded()
        {
            if (!editMode || suppressFormulaDescriptionEvents || FormulaDiscriptionTextBox == null || FormulasDataGridView == null)
                return;

            DataGridViewRow row = GetCurrentFormulaGridRow();
            FormulaGridRowState rowState = row != null ? row.Tag as FormulaGridRowState : null;
            if (row == null || row.IsNewRow || rowState == null)
                return;

            string newComments = FormulaDiscriptionTextBox.Text;
            // Null and empty count as equal under ordinal comparison; stored null with an empty
            // box sends no operation.
            if (string.Equals(rowState.Comments ?? string.Empty, newComments ?? string.Empty, StringComparison.Ordinal))
                return;

            if (FormulasDataGridView.IsCurrentCellInEditMode)
                FormulasDataGridView.EndEdit();

            string formula;
            int iExtHeader;
            bool hasUserValues;
            // A header cell that is not an integer makes TryReadFormulaGridRow show an error, and
            // the description is then not saved.
            if (!TryReadFormulaGridRow(row, out formula, out iExtHeader, out hasUserValues))
                return;

            ExecuteEditFormulaOperation(row, rowState, formula, newComments, iExtHeader);
        }

        /// <summary>
        /// Prefers CurrentRow, then the first selected row. The result can be the new row, so
        /// callers check IsNewRow themselves.
        /// </summary>
        private DataGridViewRow GetCurrentFormulaGridRow()
        {
            if (FormulasDataGridView == null)
                return null;
            if (FormulasDataGridView.CurrentRow != null)
                return FormulasDataGridView.CurrentRow;
            if (FormulasDataGridView.SelectedRows != null && FormulasDataGridView.SelectedRows.Count > 0)
                return FormulasDataGridView.SelectedRows[0];
            return null;
        }

        /// <summary>
        /// Loads the current row's comments into the description box. The suppress flag is held
        /// during the update so SaveFormulaDescriptionIfNeeded ignores this programmatic change,
        /// and finally always resets it. The box is disabled for the new row and unsaved rows, and
        /// read-only outside edit mode.
        /// </summary>
        private void RefreshFormulaDescriptionTextBoxForCurrentRow()
        {
            if (FormulaDiscriptionTextBox == null)
                return;

            suppressFormulaDescriptionEvents = true;
            try
            {
                DataGridViewRow row = GetCurrentFormulaGridRow();
                FormulaGridRowState rowState = row != null ? row.Tag as FormulaGridRowState : null;
                bool isEditableRow = row != null && !row.IsNewRow && rowState != null;

                FormulaDiscriptionTextBox.Enabled = isEditableRow;
                FormulaDiscriptionTextBox.ReadOnly = !editMode || !isEditableRow;
                FormulaDiscriptionTextBox.Text = isEditableRow ? (rowState.Comments ?? string.Empty) : string.Empty;
            }
            finally
            {
                suppressFormulaDescriptionEvents = false;
            }
        }

        /// <summary>
        /// Rebuilds the dictionary list for the current formula row, one item per entry returned by
        /// area.GetAreaDictionariesDataForPanel. The formula comes from the area, or, when the area
        /// has none, from a snapshot of the row's own selections and aggregate flags. Items are
        /// cleared first, so with no row state, no area or no data the list stays empty. The early
        /// returns sit inside try, so EndUpdate still runs.
        /// </summary>
        private void RefreshFormulaSelectionsListViewForCurrentRow()
        {
            if (FormulaSelectionsListView == null)
                return;

            FormulaSelectionsListView.BeginUpdate();
            try
            {
                FormulaSelectionsListView.Items.Clear();

                FormulaGridRowState rowState = GetCurrentFormulaGridRowState();
                if (rowState == null)
                    return;

                ZenviVoMeasFormula formula = GetCurrentFormulaObject(rowState);
                if (formula == null)
                    formula = CreateFormulaSnapshot(rowState);

                List<string[]> dictionaries = area != null
                    ? area.GetAreaDictionariesDataForPanel(fModel, formula)
                    : null;
                if (dictionaries == null)
                    return;

                // Each entry is read by position: code, class code, name, count, quantity,
                // hierarchy name, aggregate marker, description. Missing or null positions become
                // empty text, and entries with a blank code are skipped.
                foreach (string[] dictionaryData in dictionaries)
                {
                    string dicCode = GetSelectionDataValue(dictionaryData, 0, string.Empty);
                    if (string.IsNullOrWhiteSpace(dicCode))
                        continue;

                    string classCode = GetSelectionDataValue(dictionaryData, 1, string.Empty);
                    string dicName = GetSelectionDataValue(dictionaryData, 2, string.Empty);
                    string count = GetSelectionDataValue(dictionaryData, 3, string.Empty);
                    string quantity = GetSelectionDataValue(dictionaryData, 4, string.Empty);
                    string hierarchyName = GetSelectionDataValue(dictionaryData, 5, string.Empty);
                    string isAggregate = GetSelectionDataValue(dictionaryData, 6, string.Empty);
                    string description = GetSelectionDataValue(dictionaryData, 7, string.Empty);

                    // The selection is looked up in the row state, not in the area data, so an
                    // item shows whether this formula row has its own selection for the
                    // dictionary.
                    ZenviVoSelection selection = FindFormulaSelection(rowState.Selections, dicCode);
                    bool hasFormulaSelection = selection != null;

                    ListViewItem item = new ListViewItem(dicCode);
                    item.SubItems.Add(classCode);
                    item.SubItems.Add(dicName);
                    item.SubItems.Add(count);
                    item.SubItems.Add(quantity);
                    item.SubItems.Add(hierarchyName);
                    item.SubItems.Add(isAggregate);
                    item.SubItems.Add(description);
                    // The Tag keeps a clone, so the editor can change it without touching the row
                    // state until an operation succeeds. IsAggregate is true only when the marker
                    // equals "A", ignoring case.
                    item.Tag = new FormulaSelectionListViewState
                    {
                        Selection = selection != null ? selection.Clone() : null,
                        DicCode = dicCode,
                        HierarchyName = hierarchyName,
                        IsAggregate = string.Equals(isAggregate, "A", StringComparison.OrdinalIgnoreCase),
                        HasFormulaSelection = hasFormulaSelection
                    };
                    FormulaSelectionsListView.Items.Add(item);
                }

                // Visible columns are fitted to their header text.
                AutoResizeFormulaSelectionsColumns();
            }
            finally
            {
                FormulaSelectionsListView.EndUpdate();
            }
        }

        /// <summary>
        /// Builds a formula object carrying only cloned selections and aggregate flags; it is used
        /// when the area returns no formula for the row.
        /// </summary>
        private static ZenviVoMeasFormula CreateFormulaSnapshot(FormulaGridRowState rowState)
        {
            if (rowState == null)
                return null;

            return new ZenviVoMeasFormula
            {
                Selections = CloneSelections(rowState.Selections),
                IsAggregate = CloneAggregateDictionary(rowState.IsAggregate)
            };
        }

        /// <summary>
        /// Returns the first entry whose code matches exactly and case-sensitively; null entries
        /// are skipped, and with duplicates only the first is found.
        /// </summary>
        private static ZenviVoSelection FindFormulaSelection(List<ZenviVoSelection> selections, string dicCode)
        {
            if (selections == null || string.IsNullOrWhiteSpace(dicCode))
                return null;

            return selections.FirstOrDefault(s => s != null && string.Equals(s.DicCode, dicCode, StringComparison.Ordinal));
        }

        private static bool HasFormulaSelection(FormulaGridRowState rowState, string dicCode)
        {
            return rowState != null && FindFormulaSelection(rowState.Selections, dicCode) != null;
        }

        /// <summary>
        /// Falls back to the default when the array is null, the index is out of range or the
        /// element is null; a null default becomes empty text.
        /// </summary>
        private static string GetSelectionDataValue(string[] selectionData, int index, string defaultValue)
        {
            if (selectionData == null || index < 0 || index >= selectionData.Length || selectionData[index] == null)
                return defaultValue ?? string.Empty;
            return selectionData[index];
        }

        /// <summary>
        /// Any exception from the area's quantity lookup turns into empty text.
        /// </summary>
        private string GetAreaSelectionQuantityText(string dicCode)
        {
            if (area == null || string.IsNullOrWhiteSpace(dicCode))
                return string.Empty;

            try
            {
                return Convert.ToString(area.GetDicSelectionQuantity(dicCode));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Columns with width 0 are skipped so hidden columns stay hidden; the rest are sized to
        /// their header, not their contents.
        /// </summary>
        private void AutoResizeFormulaSelectionsColumns()
        {
            if (FormulaSelectionsListView == null || FormulaSelectionsListView.Columns == null)
                return;

            foreach (ColumnHeader column in FormulaSelectionsListView.Columns)
            {
                if (column == null)
                    continue;
                if (column.Width == 0)
                    continue;
                column.AutoResize(ColumnHeaderAutoResizeStyle.HeaderSize);
            }
        }

        /// <summary>
        /// Returns null for the new row and for rows without a FormulaGridRowState.
        /// </summary>
        private FormulaGridRowState GetCurrentFormulaGridRowState()
        {
            DataGridViewRow row = GetCurrentFormulaGridRow();
            return row != null && !row.IsNewRow ? row.Tag as FormulaGridRowState : null;
        }

        /// <summary>
        /// Looks up the live formula by measure id, the row's IList and its session key; null when
        /// any of these is missing.
        /// </summary>
        private ZenviVoMeasFormula GetCurrentFormulaObject(FormulaGridRowState rowState)
        {
            if (area == null || rowState == null || string.IsNullOrWhiteSpace(currentFormMeasureIdnt))
                return null;

            return area.GetMeasFormula(currentFormMeasureIdnt, rowState.IList, rowState.SessionUniqueKey);
        }

        private void FormulaSelectionsListView_DoubleClick(object sender, EventArgs e)
        {
            if (!editMode)
                return;
            OpenFormulaSelectionEditor(GetCurrentFormulaSelectionItem());
        }

        /// <summary>
        /// A right click selects the item under the pointer and remembers its index, so the context
        /// menu and its commands act on the clicked item. The index is reset on every press, so
        /// after a left click GetCurrentFormulaSelectionItem falls back to the selection.
        /// </summary>
        private void FormulaSelectionsListView_MouseDown(object sender, MouseEventArgs e)
        {
            formulaSelectionContextItemIndex = -1;
            if (FormulaSelectionsListView == null || e.Button != MouseButtons.Right)
                return;

            ListViewItem item = FormulaSelectionsListView.GetItemAt(e.X, e.Y);
            if (item == null)
                return;

            FormulaSelectionsListView.SelectedItems.Clear();
            item.Selected = true;
            item.Focused = true;
            formulaSelectionContextItemIndex = item.Index;
        }

        /// <summary>
        /// Opens the menu only in edit mode, with a measure, on an item that has a dictionary code.
        /// The toggle item needs a hierarchy name, and its caption is the switch-off text when the
        /// item is aggregate and the switch-on text otherwise. Delete is enabled when the item had
        /// a selection when built or the current row has one for that code now.
        /// </summary>
        private void FormulaSelectionsContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            if (!editMode || string.IsNullOrWhiteSpace(currentFormMeasureIdnt))
            {
                e.Cancel = true;
                return;
            }

            ListViewItem item = GetCurrentFormulaSelectionItem();
            FormulaSelectionListViewState itemState = item != null ? item.Tag as FormulaSelectionListViewState : null;
            bool hasItem = itemState != null && !string.IsNullOrWhiteSpace(itemState.DicCode);
            bool hasHierarchy = hasItem && !string.IsNullOrWhiteSpace(itemState.HierarchyName);

            if (openFormulaSelectionEditorMenuItem != null)
                openFormulaSelectionEditorMenuItem.Enabled = hasItem;
            if (toggleFormulaHierarchyCalculationMenuItem != null)
            {
                toggleFormulaHierarchyCalculationMenuItem.Enabled = hasHierarchy;
                toggleFormulaHierarchyCalculationMenuItem.Text = itemState != null && itemState.IsAggregate
                    ? "Выключить расчет по иерархии"
                    : "Включить расчет по иерархии";
            }
            if (deleteFormulaSelectionMenuItem != null)
            {
                deleteFormulaSelectionMenuItem.Enabled = hasItem
                    && (itemState.HasFormulaSelection || HasFormulaSelection(GetCurrentFormulaGridRowState(), itemState.DicCode));
            }

            e.Cancel = !hasItem;
        }

        private void OpenFormulaSelectionEditorMenuItem_Click(object sender, EventArgs e)
        {
            if (!editMode)
                return;
            OpenFormulaSelectionEditor(GetCurrentFormulaSelectionItem());
        }

        private void ToggleFormulaHierarchyCalculationMenuItem_Click(object sender, EventArgs e)
        {
            if (!editMode)
                return;

            ListViewItem item = GetCurrentFormulaSelectionItem();
            FormulaSelectionListViewState itemState = item != null ? item.Tag as FormulaSelectionListViewState : null;
            if (itemState == null || string.IsNullOrWhiteSpace(itemState.DicCode) || string.IsNullOrWhiteSpace(itemState.HierarchyName))
                return;

            // Sends the inverse of the item's current flag.
            ToggleFormulaHierarchyCalculation(itemState.DicCode, !itemState.IsAggregate);
        }

        private void DeleteFormulaSelectionMenuItem_Click(object sender, EventArgs e)
        {
            if (!editMode)
                return;
            DeleteFormulaSelectionForFormula(GetCurrentFormulaSelectionItem());
        }

        /// <summary>
        /// Prefers the remembered right-click index while it is still in range, otherwise the first
        /// selected item, or null.
        /// </summary>
        private ListViewItem GetCurrentFormulaSelectionItem()
        {
            if (FormulaSelectionsListView == null)
                return null;
            if (formulaSelectionContextItemIndex >= 0 && formulaSelectionContextItemIndex < FormulaSelectionsListView.Items.Count)
                return FormulaSelectionsListView.Items[formulaSelectionContextItemIndex];
            return FormulaSelectionsListView.SelectedItems.Count > 0 ? FormulaSelectionsListView.SelectedItems[0] : null;
        }

        /// <summary>
        /// Edits one dictionary's selection for the current formula row in Selector2 and sends the
        /// whole updated selection list. Acceptance is read from a bool IsEnter property or field
        /// on the form, and if there is none, from DialogResult.OK. On acceptance, the edited
        /// selection replaces the entry with the same code in a cloned list, or is appended, and is
        /// sent with cloned aggregate flags.
        /// </summary>
        private void OpenFormulaSelectionEditor(ListViewItem item)
        {
            if (!editMode)
                return;

            FormulaSelectionListViewState itemState = item != null ? item.Tag as FormulaSelectionListViewState : null;
            FormulaGridRowState rowState = GetCurrentFormulaGridRowState();
            DataGridViewRow row = GetCurrentFormulaGridRow();
            if (itemState == null || rowState == null || row == null || string.IsNullOrWhiteSpace(itemState.DicCode))
                return;

            // The dialog gets a clone or a fresh selection for the code, so cancelling leaves the
            // item's Tag untouched.
            ZenviVoSelection selection = itemState.Selection != null ? itemState.Selection.Clone() : new ZenviVoSelection(itemState.DicCode);
            if (string.IsNullOrWhiteSpace(selection.DicCode))
                selection.DicCode = itemState.DicCode;

            using (Selector2 selectionForm = new Selector2(fModel, null, selection))
            {
                DialogResult dr = selectionForm.ShowDialog();
                bool isEnter = GetBoolPropertyOrFieldValue(selectionForm, "IsEnter") ?? (dr == DialogResult.OK);
                if (!isEnter)
                    return;
            }

            // If the dialog left the code blank, the item's code is restored so the selection
            // stays tied to its dictionary.
            if (string.IsNullOrWhiteSpace(selection.DicCode))
                selection.DicCode = itemState.DicCode;

            List<ZenviVoSelection> selections = CloneSelections(rowState.Selections);
            if (selections == null)
                selections = new List<ZenviVoSelection>();

            // Only the first entry with the code is replaced; with none, the selection is
            // appended.
            int index = selections.FindIndex(s => s != null && string.Equals(s.DicCode, itemState.DicCode, StringComparison.Ordinal));
            if (index >= 0)
                selections[index] = selection.Clone();
            else
                selections.Add(selection.Clone());

            Dictionary<string, bool> isAggregate = CloneAggregateDictionary(rowState.IsAggregate);

            ExecuteSetFormulaSelectionsOperation(row, rowState, selections, isAggregate);
        }

        /// <summary>
        /// Removes every entry with the item's code from a cloned list and sends the result.
        /// Nothing is sent when nothing matched. Example: codes [A, B, A] with code A leave [B],
        /// and removedCount is 2.
        /// </summary>
        private void DeleteFormulaSelectionForFormula(ListViewItem item)
        {
            FormulaSelectionListViewState itemState = item != null ? item.Tag as FormulaSelectionListViewState : null;
            FormulaGridRowState rowState = GetCurrentFormulaGridRowState();
            DataGridViewRow row = GetCurrentFormulaGridRow();
            if (itemState == null || rowState == null || row == null || string.IsNullOrWhiteSpace(itemState.DicCode))
                return;

            List<ZenviVoSelection> selections = CloneSelections(rowState.Selections);
            if (selections == null)
                selections = new List<ZenviVoSelection>();

            int removedCount = selections.RemoveAll(s => s != null && string.Equals(s.DicCode, itemState.DicCode, StringComparison.Ordinal));
            if (removedCount == 0)
                return;

            Dictionary<string, bool> isAggregate = CloneAggregateDictionary(rowState.IsAggregate);
            ExecuteSetFormulaSelectionsOperation(row, rowState, selections, isAggregate);
        }

        /// <summary>
        /// Sets the dictionary's flag in a cloned aggregate map, creating the map if the row had
        /// none, and sends it with the unchanged selections.
        /// </summary>
        private void ToggleFormulaHierarchyCalculation(string dicCode, bool newIsAggregate)
        {
            FormulaGridRowState rowState = GetCurrentFormulaGridRowState();
            DataGridViewRow row = GetCurrentFormulaGridRow();
            if (rowState == null || row == null || string.IsNullOrWhiteSpace(dicCode))
                return;

            List<ZenviVoSelection> selections = CloneSelections(rowState.Selections);
            if (selections == null)
                selections = new List<ZenviVoSelection>();

            Dictionary<string, bool> isAggregate = CloneAggregateDictionary(rowState.IsAggregate);
            if (isAggregate == null)
                isAggregate = new Dictionary<string, bool>();
            isAggregate[dicCode] = newIsAggregate;

            ExecuteToggleFormulaHierarchyCalculationOperation(row, rowState, dicCode, newIsAggregate, selections, isAggregate);
        }

        /// <summary>
        /// Sends the measure id, the row's IList and session key, the selections and the aggregate
        /// map; null collections go as an empty array or an empty object. On success, the row state
        /// takes clones of what was sent. A failure that was not cancelled shows the error. A
        /// cancelled or null result changes nothing.
        /// </summary>
        private void ExecuteSetFormulaSelectionsOperation(DataGridViewRow row, FormulaGridRowState rowState, List<ZenviVoSelection> selections, Dictionary<string, bool> isAggregate)
        {
            if (area == null || rowState == null || string.IsNullOrWhiteSpace(currentFormMeasureIdnt))
                return;

            var payload = new Newtonsoft.Json.Linq.JObject();
            payload["measIdnt"] = currentFormMeasureIdnt;
            payload["iList"] = rowState.IList;
            payload["sessionUniqueKey"] = rowState.SessionUniqueKey;
            payload["selections"] = selections != null ? Newtonsoft.Json.Linq.JToken.FromObject(selections) : new Newtonsoft.Json.Linq.JArray();
            payload["isAggregate"] = isAggregate != null ? Newtonsoft.Json.Linq.JToken.FromObject(isAggregate) : new Newtonsoft.Json.Linq.JObject();

            ZenviVoOperationResult operationResult = ExecuteAreaOperationFromUi(
                ZenviVoGnOperationsRegistrar.GetSetAreaMeasureFormulaSelectionsOperationCode(),
                payload);
            if (operationResult != null && operationResult.Success && !operationResult.IsCancelled)
            {
                ApplyFormulaSelectionsOperationResult(row, selections, isAggregate);
                NotifyDevelopmentOperationUiResult(
                    ZenviVoGnOperationsRegistrar.GetSetAreaMeasureFormulaSelectionsOperationCode(),
                    operationResult);
            }
            else if (operationResult != null && !operationResult.IsCancelled)
            {
                ShowOperationError(operationResult);
            }
        }

        /// <summary>
        /// Works like the selections operation but also sends the dictionary code and the new flag;
        /// the map passed in already holds that new value.
        /// </summary>
        private void ExecuteToggleFormulaHierarchyCalculationOperation(DataGridViewRow row, FormulaGridRowState rowState, string dicCode, bool isAggregateValue, List<ZenviVoSelection> selections, Dictionary<string, bool> isAggregate)
        {
            if (area == null || rowState == null || string.IsNullOrWhiteSpace(currentFormMeasureIdnt))
                return;

            var payload = new Newtonsoft.Json.Linq.JObject();
            payload["measIdnt"] = currentFormMeasureIdnt;
            payload["iList"] = rowState.IList;
            payload["sessionUniqueKey"] = rowState.SessionUniqueKey;
            payload["dicCode"] = dicCode;
            payload["isAggregateValue"] = isAggregateValue;
            payload["selections"] = selections != null ? Newtonsoft.Json.Linq.JToken.FromObject(selections) : new Newtonsoft.Json.Linq.JArray();
            payload["isAggregate"] = isAggregate != null ? Newtonsoft.Json.Linq.JToken.FromObject(isAggregate) : new Newtonsoft.Json.Linq.JObject();

            ZenviVoOperationResult operationResult = ExecuteAreaOperationFromUi(
                ZenviVoGnOperationsRegistrar.GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode(),
                payload);
            if (operationResult != null && operationResult.Success && !operationResult.IsCancelled)
            {
                ApplyFormulaSelectionsOperationResult(row, selections, isAggregate);
                NotifyDevelopmentOperationUiResult(
                    ZenviVoGnOperationsRegistrar.GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode(),
                    operationResult);
            }
            else if (operationResult != null && !operationResult.IsCancelled)
            {
                ShowOperationError(operationResult);
            }
        }

        /// <summary>
        /// Stores clones, so lists the caller keeps are not shared with the row state, and then
        /// ApplyFormulaFilterToRows re-evaluates the grid.
        /// </summary>
        private void ApplyFormulaSelectionsOperationResult(DataGridViewRow row, List<ZenviVoSelection> selections, Dictionary<string, bool> isAggregate)
        {
            FormulaGridRowState rowState = row != null ? row.Tag as FormulaGridRowState : null;
            if (rowState == null)
                return;

            rowState.Selections = CloneSelections(selections);
            rowState.IsAggregate = CloneAggregateDictionary(isAggregate);

            ApplyFormulaFilterToRows();
        }

        /// <summary>
        /// True only when the code is present and mapped to true; a missing code or a null map
        /// gives false.
        /// </summary>
        private static bool IsDictionaryAggregate(Dictionary<string, bool> isAggregate, string dicCode)
        {
            bool value;
            return isAggregate != null
                && !string.IsNullOrWhiteSpace(dicCode)
                && isAggregate.TryGetValue(dicCode, out value)
                && value;
        }

        /// <summary>
        /// Copies element by element through Clone, keeping order and null entries. A null list
        /// stays null so callers can tell "none" from "empty".
        /// </summary>
        private static List<ZenviVoSelection> CloneSelections(List<ZenviVoSelection> selections)
        {
            if (selections == null)
                return null;

            return selections
                .Select(s => s != null ? s.Clone() : null)
                .ToList();
        }

        /// <summary>
        /// The values are bools, so the copy is fully independent. It uses the default key
        /// comparer, not the source's.
        /// </summary>
        private static Dictionary<string, bool> CloneAggregateDictionary(Dictionary<string, bool> source)
        {
            if (source == null)
                return null;

            return source.ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>
        /// Checks an instance property first, then a field, public or not, and counts it only when
        /// it is exactly bool. It returns null when neither exists, so the caller can fall back.
        /// </summary>
        private static bool? GetBoolPropertyOrFieldValue(object source, string name)
        {
            if (source == null || string.IsNullOrWhiteSpace(name))
                return null;

            PropertyInfo property = source.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null && property.PropertyType == typeof(bool))
                return (bool)property.GetValue(source, null);

            FieldInfo field = source.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && field.FieldType == typeof(bool))
                return (bool)field.GetValue(source);

            return null;
        }

        /// <summary>
        /// Commits one grid row. It is skipped while grid events are suppressed, for the new row,
        /// and without an area code or measure. An untagged row is created only if the user entered
        /// a formula or a header. A tagged row is edited only when its formula or header changed,
        /// keeping its existing comments.
        /// </summary>
        private void SaveFormulaGridRowIfNeeded(int rowIndex)
        {
            if (!editMode || suppressFormulaGridEvents || FormulasDataGridView == null)
                return;
            if (rowIndex < 0 || rowIndex >= FormulasDataGridView.Rows.Count)
                return;

            DataGridViewRow row = FormulasDataGridView.Rows[rowIndex];
            if (row == null || row.IsNewRow)
                return;

            if (area == null || string.IsNullOrWhiteSpace(area.ObjCode) || string.IsNullOrWhiteSpace(currentFormMeasureIdnt))
                return;

            string formula;
            int iExtHeader;
            bool hasUserValues;
            if (!TryReadFormulaGridRow(row, out formula, out iExtHeader, out hasUserValues))
                return;

            FormulaGridRowState rowState = row.Tag as FormulaGridRowState;
            if (rowState == null)
            {
                if (!hasUserValues)
                    return;

                ExecuteCreateFormulaOperation(row, formula, iExtHeader);
            }
            else
            {
                // Example: stored formula "A+B" with header 2, and cells "A+B" and "2", send no
                // operation.
                if (string.Equals(rowState.Formula ?? string.Empty, formula ?? string.Empty, StringComparison.Ordinal)
                    && rowState.IExtHeader == iExtHeader)
                {
                    return;
                }

                ExecuteEditFormulaOperation(row, rowState, formula, rowState.Comments, iExtHeader);
            }
        }

        /// <summary>
        /// Reads the formula text and header number from the row; a blank header becomes -1. A
        /// header that does not parse as an integer shows an error and returns false. hasUserValues
        /// is true when the formula is not blank or the header is 0 or more. Example: empty formula
        /// and header " 3 " give 3 and true.
        /// </summary>
        private bool TryReadFormulaGridRow(DataGridViewRow row, out string formula, out int iExtHeader, out bool hasUserValues)
        {
            formula = Convert.ToString(row.Cells[Formula.Name].Value) ?? string.Empty;
            iExtHeader = -1;

            // this.iExtHeader is the grid column, distinct from the out parameter of the same
            // name.
            string iExtHeaderText = Convert.ToString(row.Cells[this.iExtHeader.Name].Value);
            if (!string.IsNullOrWhiteSpace(iExtHeaderText))
            {
                if (!int.TryParse(iExtHeaderText.Trim(), out iExtHeader))
                {
                    ShowFormulaHeaderValidationError();
                    hasUserValues = false;
                    return false;
                }
            }

            hasUserValues = !string.IsNullOrWhiteSpace(formula) || iExtHeader >= 0;
            return true;
        }

        /// <summary>
        /// Creates a formula with null comments. On success it first applies the result to the row
        /// so the row gains its state, then refreshes the description box and notifies. It then
        /// applies the current filter selection to the new formula and reruns the row filter.
        /// </summary>
        private void ExecuteCreateFormulaOperation(DataGridViewRow row, string formula, int iExtHeader)
        {
            var payload = new JObject();
            payload["measIdnt"] = currentFormMeasureIdnt;
            payload["formula"] = formula ?? string.Empty;
            payload["comments"] = JValue.CreateNull();
            payload["iExtHeader"] = iExtHeader;

            ZenviVoOperationResult operationResult = ExecuteAreaOperationFromUi(
                ZenviVoGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(),
                payload);
            if (operationResult != null && operationResult.Success && !operationResult.IsCancelled)
            {
                ApplyFormulaOperationResultToRow(row, operationResult, formula, null, iExtHeader);
                RefreshFormulaDescriptionTextBoxForCurrentRow();
                NotifyDevelopmentOperationUiResult(
                    ZenviVoGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(),
                    operationResult);
                ApplyCurrentFilterSelectionToCreatedFormula(row);
                ApplyFormulaFilterToRows();
            }
            else if (operationResult != null && !operationResult.IsCancelled)
            {
                ShowOperationError(operationResult);
            }
        }
    }
}
