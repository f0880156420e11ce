/*
 * Implements the measure formulas editor part of the area tab control: context menus for the
 * formula grid and the formula selections list, positioning on a measure and formula line from
 * outside, filling the measure lists, matching tab-page colours to the enclosing model panel,
 * reacting to development operation results, and flushing pending edits. The shared fields area
 * and currentFormMeasureIdnt drive what is shown. Selecting a measure refreshes its format
 * controls and reloads the formula grid, and each grid row carries a FormulaGridRowState in its
 * Tag. The flags suppressFormMeasureEvents and suppressFormulaGridEvents, along with the two
 * dialog-open flags, stop event handlers from saving while the code itself is changing the
 * controls. BindEvents must run once before any of this UI reacts to the user.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using ElveBex.ZENVIVOData;

namespace ElveBex.ZENVIVONavigator.GnArea
{
    /// <summary>
    /// Part of <see cref="AreaTabControl"/> for the measure formulas editor: context menus of the formula
    /// grid and of the formula selections, the measures lists, and the handling of development operation results.
    /// </summary>
    public partial class AreaTabControl : UserControl
    {
        #region Context menus

        /// <summary>
        /// Creates the context menu of the formula selections list (open the selection editor, toggle the
        /// hierarchy calculation, delete a selection) and binds it to the list. Idempotent.
        /// </summary>
        private void EnsureFormulaSelectionsContextMenu()
        {
            // Without the list there is nothing to attach a menu to. The menu is not created, so a
            // later call can still build it.
            if (FormulaSelectionsListView == null) return;

            // The strip is built only once and reused. A repeated call only binds it to the list
            // again, so the click and Opening handlers are never subscribed twice.
            if (formulaSelectionsContextMenuStrip != null)
            {
                FormulaSelectionsListView.ContextMenuStrip = formulaSelectionsContextMenuStrip;
                return;
            }

            formulaSelectionsContextMenuStrip = new ContextMenuStrip();

            openFormulaSelectionEditorMenuItem = new ToolStripMenuItem("Открыть редактор отбора");
            toggleFormulaHierarchyCalculationMenuItem = new ToolStripMenuItem("Включить расчет по иерархии");
            deleteFormulaSelectionMenuItem = new ToolStripMenuItem("Удалить отбор для формулы");

            openFormulaSelectionEditorMenuItem.Click += OpenFormulaSelectionEditorMenuItem_Click;
            toggleFormulaHierarchyCalculationMenuItem.Click += ToggleFormulaHierarchyCalculationMenuItem_Click;
            deleteFormulaSelectionMenuItem.Click += DeleteFormulaSelectionMenuItem_Click;
            // Opening is handled so the item states can be set for the row under the mouse just
            // before the menu appears.
            formulaSelectionsContextMenuStrip.Opening += FormulaSelectionsContextMenuStrip_Opening;

            formulaSelectionsContextMenuStrip.Items.Add(openFormulaSelectionEditorMenuItem);
            formulaSelectionsContextMenuStrip.Items.Add(toggleFormulaHierarchyCalculationMenuItem);
            // The separator keeps the delete item apart from the two non-destructive commands.
            formulaSelectionsContextMenuStrip.Items.Add(new ToolStripSeparator());
            formulaSelectionsContextMenuStrip.Items.Add(deleteFormulaSelectionMenuItem);

            FormulaSelectionsListView.ContextMenuStrip = formulaSelectionsContextMenuStrip;
        }

        /// <summary>
        /// Creates the context menu of the measure formulas grid (move a formula up/down, delete a formula)
        /// and binds it to the grid. Idempotent.
        /// </summary>
        private void EnsureFormulaGridContextMenu()
        {
            // This mirrors the selections menu: with no grid, the method does nothing and leaves
            // the strip uncreated.
            if (FormulasDataGridView == null) return;

            if (formulasContextMenuStrip != null)
            {
                // The menu is already built, so it is only bound again. The handlers stay
                // subscribed exactly once.
                FormulasDataGridView.ContextMenuStrip = formulasContextMenuStrip;
                return;
            }

            formulasContextMenuStrip = new ContextMenuStrip();

            moveFormulaUpMenuItem = new ToolStripMenuItem("Перемещение формулы вверх");
            moveFormulaDownMenuItem = new ToolStripMenuItem("Перемещение формулы вниз");
            deleteFormulaMenuItem = new ToolStripMenuItem("Удаление формулы");

            moveFormulaUpMenuItem.Click += MoveFormulaUpMenuItem_Click;
            moveFormulaDownMenuItem.Click += MoveFormulaDownMenuItem_Click;
            deleteFormulaMenuItem.Click += DeleteFormulaMenuItem_Click;
            // Opening decides which items are enabled, and whether the menu shows at all, for the
            // row that was right-clicked.
            formulasContextMenuStrip.Opening += FormulasContextMenuStrip_Opening;

            formulasContextMenuStrip.Items.Add(moveFormulaUpMenuItem);
            formulasContextMenuStrip.Items.Add(moveFormulaDownMenuItem);
            formulasContextMenuStrip.Items.Add(new ToolStripSeparator());
            formulasContextMenuStrip.Items.Add(deleteFormulaMenuItem);

            FormulasDataGridView.ContextMenuStrip = formulasContextMenuStrip;
        }

        private void FormulasContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The context row comes from GetFormulaContextRow. It is null when the right-click did
            // not land on a usable data row.
            DataGridViewRow contextRow = GetFormulaContextRow();
            FormulaGridRowState rowState = contextRow != null ? contextRow.Tag as FormulaGridRowState : null;

            // Both neighbour indexes stay -1 when there is no context row. A negative neighbour
            // later disables the matching move item.
            int previousIndex = contextRow != null ? GetAdjacentVisibleFormulaRowIndex(contextRow.Index, -1) : -1;
            int nextIndex = contextRow != null ? GetAdjacentVisibleFormulaRowIndex(contextRow.Index, 1) : -1;
            // Only a visible, committed row that has its FormulaGridRowState can be moved or
            // deleted. The new-row placeholder and untagged rows never qualify.
            bool contextRowAvailableForEdit = contextRow != null
                && contextRow.Visible
                && !contextRow.IsNewRow
                && rowState != null;
            // Reordering needs at least two visible data rows. With exactly one row, both move
            // items stay disabled even though delete stays enabled.
            bool canChangeRowOrder = contextRowAvailableForEdit && GetVisibleFormulaDataRowCount() > 1;

            // Example: on the first visible row previousIndex is -1, so "up" is disabled while
            // "down" stays enabled if a later visible row exists.
            if (moveFormulaUpMenuItem != null) moveFormulaUpMenuItem.Enabled = canChangeRowOrder && previousIndex >= 0;
            if (moveFormulaDownMenuItem != null) moveFormulaDownMenuItem.Enabled = canChangeRowOrder && nextIndex >= 0;
            if (deleteFormulaMenuItem != null) deleteFormulaMenuItem.Enabled = contextRowAvailableForEdit;

            // The menu is cancelled, and so not shown at all, unless the control is in edit mode,
            // a measure is selected, and the row is editable. Outside edit mode a right-click
            // therefore shows nothing.
            e.Cancel = !(editMode && !string.IsNullOrWhiteSpace(currentFormMeasureIdnt) && contextRowAvailableForEdit);
        }

        private void MoveFormulaUpMenuItem_Click(object sender, EventArgs e)
        {
            // The row is looked up again on click rather than taken from Opening, because the
            // context row is only read here. A null result makes the click a no-op.
            DataGridViewRow contextRow = GetFormulaContextRow();
            if (contextRow == null) return;
            // The target is the nearest visible row above, so rows hidden by the formula filter
            // are skipped when moving.
            MoveFormulaGridRowByOperation(contextRow.Index, GetAdjacentVisibleFormulaRowIndex(contextRow.Index, -1));
        }

        private void MoveFormulaDownMenuItem_Click(object sender, EventArgs e)
        {
            DataGridViewRow contextRow = GetFormulaContextRow();
            if (contextRow == null) return;
            // This is symmetric to moving up: the target is the nearest visible row below the
            // context row.
            MoveFormulaGridRowByOperation(contextRow.Index, GetAdjacentVisibleFormulaRowIndex(contextRow.Index, 1));
        }

        private void DeleteFormulaMenuItem_Click(object sender, EventArgs e)
        {
            // The context row is passed even when null. The delete operation receives whatever
            // GetFormulaContextRow returns.
            DeleteFormulaGridRowByOperation(GetFormulaContextRow());
        }

        #endregion

        #region External positioning

        /// <summary>
        /// Activates the measure formulas editor, selects the measure, exits the formula filter mode
        /// if it is active (the filter may hide the target formula) and
        /// positions at the formula line given by the 1-based line number within the measure.
        /// </summary>
        /// <param name="MeasureIdnt">Measure identifier.</param>
        /// <param name="NumLine">Formula line number within the selected measure (1 – the first formula).</param>
        public void SelectFormula(string MeasureIdnt, int NumLine)
        {
            // Any missing argument or UI part aborts the call before any state changes, so no edit
            // is committed and no tab is switched.
            if (string.IsNullOrWhiteSpace(MeasureIdnt)
                || area == null
                || TabControl == null
                || FormulaTabPage == null
                || FormMeasuresListView == null
                || FormulasDataGridView == null)
            {
                return;
            }

            // A cell still being edited is closed first, so its typed value is in the grid before
            // the row and measure change.
            if (FormulasDataGridView.IsCurrentCellInEditMode)
            {
                FormulasDataGridView.EndEdit();
            }

            // Flush pending description/format changes before the re-positioning.
            SaveFormulaDescriptionIfNeeded();
            SaveCurrentMeasureFormatChangesIfNeeded();

            // Switching the tab and checking the Formula radio button brings the formulas page
            // forward before the measure is looked up.
            TabControl.SelectedTab = FormulaTabPage;

            if (FormulaRadioButton != null)
            {
                FormulaRadioButton.Checked = true;
            }

            // If the measure is not in the list, the method stops here. The tab has already been
            // switched, but no formula line is selected.
            if (!SelectFormMeasureByIdnt(MeasureIdnt))
            {
                return;
            }

            // This is called explicitly so currentFormMeasureIdnt and the formula grid match the
            // measure just selected, before the filter is handled.
            RefreshSelectedFormMeasureFormat();

            // The target line may be hidden by the active filter of the measure formula set;
            // exit the filter mode instead of searching among the hidden rows.
            if (FormulaFilterCheckBox != null && FormulaFilterCheckBox.Checked)
            {
                // Unchecking the box raises FormulaFilterCheckBox_CheckedChanged, which is bound
                // in BindEvents. Only the else branch applies the filter directly, because there
                // the box does not change and no event fires.
                FormulaFilterCheckBox.Checked = false;
            }
            else
            {
                ApplyFormulaFilterToRows();
            }

            // The line number is applied only after the grid has been reloaded for the new
            // measure.
            SelectFormulaGridLine(NumLine);
        }

        /// <summary>
        /// Selects the measure with the given identifier in the list of measures.
        /// </summary>
        /// <returns>Whether the measure was found in the list.</returns>
        private bool SelectFormMeasureByIdnt(string MeasureIdnt)
        {
            // A blank identifier returns false without touching the current selection.
            if (FormMeasuresListView == null || string.IsNullOrWhiteSpace(MeasureIdnt))
            {
                return false;
            }

            // A while loop over index 0 is used because deselecting an item removes it from
            // SelectedItems. The collection shrinks on each pass until it is empty.
            while (FormMeasuresListView.SelectedItems.Count > 0)
            {
                FormMeasuresListView.SelectedItems[0].Selected = false;
            }

            // The match is case-insensitive, so "m1" selects a measure whose identifier is "M1".
            // Only the first match is selected.
            foreach (ListViewItem item in FormMeasuresListView.Items)
            {
                ZenviVoDicValue link = item != null ? item.Tag as ZenviVoDicValue : null;
                if (link == null || !string.Equals(link.GetMeasIdnt(), MeasureIdnt, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                item.Selected = true;
                // Focusing and scrolling the item makes the selection visible. Focusing the list
                // view gives it the keyboard.
                item.Focused = true;
                item.EnsureVisible();
                FormMeasuresListView.Focus();
                return true;
            }

            // After a failed search every item is left deselected, because the loop above already
            // cleared the selection.
            return false;
        }

        /// <summary>
        /// Selects the n-th data row of the measure formulas grid (1-based; the first line is the first formula).
        /// </summary>
        private void SelectFormulaGridLine(int NumLine)
        {
            if (FormulasDataGridView == null) return;

            // Line numbers are 1-based, and zero or negative values fall back to the first line.
            // Example: NumLine 3 gives targetRowIndex 2, and NumLine 0 gives 0.
            int targetRowIndex = NumLine > 0 ? NumLine - 1 : 0;
            int visibleDataRowIndex = 0;

            // Every tagged, non-new row is counted, whatever its Visible state. Example: with rows
            // A, B and C all tagged, target index 2 selects C. If fewer rows exist, nothing is
            // selected and focus is unchanged.
            foreach (DataGridViewRow row in FormulasDataGridView.Rows)
            {
                if (row == null || row.IsNewRow || row.Tag as FormulaGridRowState == null)
                {
                    continue;
                }

                if (visibleDataRowIndex == targetRowIndex)
                {
                    // The row is selected without opening a cell editor, and the grid is then
                    // focused so keyboard navigation starts at that line.
                    SelectFormulaGridRowWithoutCellEditor(row.Index);
                    FormulasDataGridView.Focus();
                    return;
                }

                visibleDataRowIndex++;
            }
        }

        #endregion

        #region Measures list

        private void RefreshMeasuresStrListView()
        {
            // The identifier is captured before rebuilding. Clearing the form list can raise its
            // SelectedIndexChanged, and the handler resets currentFormMeasureIdnt from the
            // then-empty selection.
            string selectedMeasIdnt = currentFormMeasureIdnt;

            try
            {
                // While this flag is set, the selection handler skips saving the formula
                // description, so rebuilding the list does not save it against the wrong measure.
                suppressFormMeasureEvents = true;

                RefreshMeasuresListView(MeasuresStrListView);
                RefreshMeasuresListView(FormMeasuresListView);
                // The previous measure is selected again in the rebuilt form list. If it no longer
                // exists, the list is left with no selection.
                RestoreFormMeasureSelection(selectedMeasIdnt);
            }
            finally
            {
                suppressFormMeasureEvents = false;
            }

            // This runs after the flag is reset, so the format controls and formula grid reflect
            // whatever selection survived the rebuild.
            RefreshSelectedFormMeasureFormat();
        }

        private void RefreshMeasuresListView(ListView listView)
        {
            if (listView == null) return;

            // BeginUpdate stops repainting during the rebuild. The finally block always calls
            // EndUpdate, including on the early returns inside the try.
            listView.BeginUpdate();

            try
            {
                // The list is cleared first, so a missing area or measure collection leaves it
                // empty instead of showing stale measures.
                listView.Items.Clear();

                if (area == null) return;

                IEnumerable<ZenviVoDicValue> measures = area.MeasuresValues;
                if (measures == null) return;

                // Deleted measures are left out. The rest are ordered by AttrVals[8] converted to
                // Int64, where a null value converts to 0 and so sorts first.
                foreach (ZenviVoDicValue measure in measures
                    .Where(w => w != null && w.State != ZenviVoDicValue.DicValueState.Deleted)
                    .OrderBy(o => Convert.ToInt64(o.AttrVals[8])))
                {
                    // Each row shows the name, identifier and type of the measure. The measure
                    // object goes into Tag, where the selection lookups read it back.
                    ListViewItem item = new ListViewItem(measure.ValName);
                    item.SubItems.Add(measure.GetMeasIdnt());
                    item.SubItems.Add(measure.GetMeasType());
                    item.Tag = measure;

                    listView.Items.Add(item);
                }

                // Columns are resized only after all items are added, so the content width covers
                // every row.
                AutoResizeMeasuresColumns(listView);
            }
            finally
            {
                listView.EndUpdate();
            }
        }

        private void RestoreFormMeasureSelection(string measIdnt)
        {
            // Unlike SelectFormMeasureByIdnt, this comparison is ordinal and case-sensitive, and
            // the existing selection is not cleared first.
            if (FormMeasuresListView == null || string.IsNullOrWhiteSpace(measIdnt)) return;

            foreach (ListViewItem item in FormMeasuresListView.Items)
            {
                ZenviVoDicValue link = item != null ? item.Tag as ZenviVoDicValue : null;
                if (link == null || !string.Equals(link.GetMeasIdnt(), measIdnt, StringComparison.Ordinal))
                {
                    continue;
                }

                item.Selected = true;
                item.Focused = true;
                item.EnsureVisible();
                return;
            }
        }

        private void AutoResizeMeasuresColumns(ListView listView)
        {
            // A list with no columns has nothing to resize.
            if (listView == null || listView.Columns.Count == 0) return;

            // Only the measure-name column is autosized to its content; the other
            // columns are autosized to their headers.
            int contentColumnIndex = ReferenceEquals(listView, MeasuresStrListView) && MeasureNameColumnHeader != null
                ? MeasureNameColumnHeader.Index
                : 0;

            for (int i = 0; i < listView.Columns.Count; i++)
            {
                ColumnHeader column = listView.Columns[i];
                if (column == null) continue;

                ColumnHeaderAutoResizeStyle autoResizeStyle = i == contentColumnIndex
                    ? ColumnHeaderAutoResizeStyle.ColumnContent
                    : ColumnHeaderAutoResizeStyle.HeaderSize;

                column.AutoResize(autoResizeStyle);
            }
        }

        #endregion

        #region Model panel tab-page theme

        /// <summary>
        /// Aligns the area tab-pages (Properties / Format / Formulas) with the first page of the model panel:
        /// its visual-style setting is copied, and its background color is used when the visual style is off.
        /// </summary>
        private void ApplyModelPanelTabPageColors()
        {
            // The colour and the visual-style flag are resolved once and applied to all three
            // pages, so they stay consistent with each other.
            bool useVisualStyleBackColor;
            Color backColor = ResolveModelPanelTabPageBackColor(out useVisualStyleBackColor);

            ApplyTabPageColor(StructureTabPage, backColor, useVisualStyleBackColor);
            ApplyTabPageColor(FormatTabPage, backColor, useVisualStyleBackColor);
            ApplyTabPageColor(FormulaTabPage, backColor, useVisualStyleBackColor);

            // With visual styles on, the tab control falls back to the system control colour.
            // Otherwise it takes the same colour as the pages.
            TabControl.BackColor = useVisualStyleBackColor ? SystemColors.Control : backColor;
        }

        private Color ResolveModelPanelTabPageBackColor(out bool useVisualStyleBackColor)
        {
            // Only the first page of the model panel is sampled. Its UseVisualStyleBackColor and
            // BackColor are what get copied.
            TabControl modelPanelTabControl = FindModelPanelTabControl();
            if (modelPanelTabControl != null && modelPanelTabControl.TabPages.Count > 0)
            {
                TabPage modelTabPage = modelPanelTabControl.TabPages[0];
                if (modelTabPage != null)
                {
                    useVisualStyleBackColor = modelTabPage.UseVisualStyleBackColor;
                    return modelTabPage.BackColor;
                }
            }

            // Without a model panel, or when it has no pages, visual styles are enabled and the
            // system control colour is returned.
            useVisualStyleBackColor = true;
            return SystemColors.Control;
        }

        private TabControl FindModelPanelTabControl()
        {
            // The search starts at this control itself and climbs through Parent. The first
            // control that exposes a non-null ModelPanelTabControl member wins.
            for (Control current = this; current != null; current = current.Parent)
            {
                TabControl tabControl = TryGetControlMemberValue<TabControl>(current, "ModelPanelTabControl");
                if (tabControl != null)
                {
                    return tabControl;
                }
            }

            return null;
        }

        /// <summary>
        /// A null page is skipped, so a page missing from the designer does not stop the others
        /// being coloured.
        /// </summary>
        private static void ApplyTabPageColor(TabPage tabPage, Color backColor, bool useVisualStyleBackColor)
        {
            if (tabPage == null) return;

            tabPage.UseVisualStyleBackColor = useVisualStyleBackColor;
            // BackColor is assigned only when visual styles are off. With them on, the page's
            // existing BackColor is left unchanged.
            if (!useVisualStyleBackColor)
            {
                tabPage.BackColor = backColor;
            }
        }

        /// <summary>
        /// Reads a member value of the given object by its name. Returns <c>null</c> when the member
        /// is absent or has another type.
        /// </summary>
        private static T TryGetControlMemberValue<T>(object source, string memberName) where T : class
        {
            // GetMemberValue supplies the raw value. The as-cast turns any value of another type
            // into null, and for a class type default(T) is also null.
            object value = GetMemberValue(source, memberName);
            T typed = value as T;
            if (typed != null) return typed;
            return default(T);
        }

        #endregion

        #region Development operation UI results

        /// <summary>
        /// Handles the UI outcome of the development operations. After a successful operation the selected
        /// area is reloaded and the measures, dictionaries, formats and filters are refreshed; the result is
        /// then forwarded to the parent controls.
        /// </summary>
        /// <param name="operationCode">The notified operation code.</param>
        /// <param name="result">Operation outcome; may be <c>null</c>.</param>
        public void HandleDevelopmentOperationUiResult(string operationCode, ZenviVoOperationResult result)
        {
            // Only a successful, non-cancelled result refreshes the UI. A null, failed or
            // cancelled result skips straight to forwarding.
            if (result != null && result.Success && !result.IsCancelled)
            {
                // EditMode is switched on before the refreshes, so the reloaded grid and format
                // controls come up editable.
                EditMode = true;
                // The area is reloaded first because each following refresh reads the area field.
                ReloadCurrentArea();
                RefreshMeasuresStrListView();
                // Area dictionaries are reinitialised only for operation codes that
                // IsEditAreaMeasuresOperationCode accepts. Other successful operations keep the
                // current dictionaries.
                if (IsEditAreaMeasuresOperationCode(operationCode))
                {
                    InitializeAreaDictionaries();
                }
                RefreshAreaFormatControls();
                RefreshFormulaFilterDictionaries();
                ApplyModelPanelTabPageColors();
            }

            // Forwarding to the ancestors happens on every path, including a null, failed or
            // cancelled result.
            NotifyDevelopmentOperationUiResultFromParent(operationCode, result);
        }

        /// <summary>
        /// Re-reads the area with the current code from the development repository model.
        /// </summary>
        private void ReloadCurrentArea()
        {
            // Without a current area code there is nothing to look up, and the area field is left
            // unchanged.
            string areaCode = area != null ? area.ObjCode : null;
            if (string.IsNullOrWhiteSpace(areaCode)
                || Globals.ThisAddIn == null
                || Globals.ThisAddIn.RepositoryDev == null
                || Globals.ThisAddIn.RepositoryDev.Model == null
                || Globals.ThisAddIn.RepositoryDev.Model.General == null
                || Globals.ThisAddIn.RepositoryDev.Model.General.Values == null)
            {
                return;
            }

            // Values not of type ZenviVoDicValue are ignored. The first one whose GetGnCode
            // matches the code, ignoring case, is used.
            ZenviVoDicValue areaValue = Globals.ThisAddIn.RepositoryDev.Model.General.Values
                .OfType<ZenviVoDicValue>()
                .FirstOrDefault(v => string.Equals(v.GetGnCode(), areaCode, StringComparison.OrdinalIgnoreCase));

            if (areaValue != null)
            {
                // If no matching value is found, the old area object stays in place.
                area = areaValue.Area.Item1;
            }
        }

        /// <summary>
        /// Walks up the ancestors and forwards the UI result to the first ancestor that accepts it.
        /// </summary>
        private void NotifyDevelopmentOperationUiResultFromParent(string operationCode, ZenviVoOperationResult result)
        {
            // The search starts at the parent, not at this control. It stops at the first ancestor
            // for which TryInvokeDevelopmentOperationUiResult returns true, so at most one
            // ancestor handles the result.
            for (Control ancestor = this.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (TryInvokeDevelopmentOperationUiResult(ancestor, operationCode, result))
                {
                    return;
                }
            }
        }

        #endregion

        #region External save

        /// <summary>
        /// Commits the pending edits (formula grid, dimension fields grid, area dictionary format,
        /// area parameters, measure format, formula description, area description) before a
        /// development tool strip action, so that unsaved edits do not get lost.
        /// </summary>
        public void CommitPendingChangesBeforeDevelopmentToolStripAction()
        {
            // Outside edit mode, or once disposed, nothing is saved, because only edit mode
            // produces pending changes.
            if (!editMode || this.IsDisposed) return;

            // The grids commit first, so values still held by an open cell editor reach the cells
            // before the save methods read them.
            CommitDataGridViewEdit(FormulasDataGridView);
            CommitDataGridViewEdit(DimFieldsDataGridView);

            SaveCurrentAreaDictionaryFormatIfNeeded();
            SaveCurrentAreaParametersIfNeeded();
            SaveCurrentMeasureFormatChangesIfNeeded();
            // Only an existing data row is saved. The new-row placeholder has no saved state.
            if (FormulasDataGridView != null && FormulasDataGridView.CurrentRow != null && !FormulasDataGridView.CurrentRow.IsNewRow)
            {
                SaveFormulaGridRowIfNeeded(FormulasDataGridView.CurrentRow.Index);
            }

            SaveFormulaDescriptionIfNeeded();
            // The argument true is passed to SaveCurrentDimFieldsChangesIfNeeded. What it controls
            // is decided by that method.
            SaveCurrentDimFieldsChangesIfNeeded(true);

            if (AreaGnDescriptionControl != null)
            {
                // The nested description control commits its own pending edits last, after this
                // control has saved.
                AreaGnDescriptionControl.CommitPendingChangesBeforeDevelopmentToolStripAction();
            }
        }

        private static void CommitDataGridViewEdit(DataGridView dataGridView)
        {
            // A disposed grid is skipped, because touching its edit state would act on a control
            // that is already gone.
            if (dataGridView == null || dataGridView.IsDisposed) return;
            try
            {
                // CommitEdit pushes a dirty value into the cell. EndEdit then closes the editor,
                // so the cell is left out of edit mode either way.
                if (dataGridView.IsCurrentCellDirty)
                {
                    dataGridView.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
                if (dataGridView.IsCurrentCellInEditMode)
                {
                    dataGridView.EndEdit();
                }
            }
            catch
            {
                // A pending value that cannot be committed is left to the grid's own handling.
            }
        }

        #endregion

        #region Events

        private void BindEvents()
        {
            // The three radio buttons share one handler, which tells them apart by sender.
            StructureRadioButton.CheckedChanged += TabSwitchRadioButton_CheckedChanged;
            FormatRadioButton.CheckedChanged += TabSwitchRadioButton_CheckedChanged;
            FormulaRadioButton.CheckedChanged += TabSwitchRadioButton_CheckedChanged;
            TabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;
            AreaDicListBox.SelectedIndexChanged += AreaDicListBox_SelectedIndexChanged;
            ArDicPropertyGrid.PropertyValueChanged += ArDicPropertyGrid_PropertyValueChanged;
            ArDicPropertyGrid.Leave += ArDicPropertyGrid_Leave;
            AreaPropertyGrid.PropertyValueChanged += AreaPropertyGrid_PropertyValueChanged;
            AreaPropertyGrid.Leave += AreaPropertyGrid_Leave;
            AxisXareaDictionariesControl.SelectedDicSelFrmChanged += AxisXareaDictionariesControl_SelectedDicSelFrmChanged;
            AxisYareaDictionariesControl.SelectedDicSelFrmChanged += AxisYareaDictionariesControl_SelectedDicSelFrmChanged;
            // Resizing or moving any of these six controls runs FilterButtonsLayoutChanged, so the
            // filter buttons follow both axis panels.
            DicXRightPanel.Resize += FilterButtonsLayoutChanged;
            DicYRightPanel.Resize += FilterButtonsLayoutChanged;
            AxisXareaDictionariesControl.Resize += FilterButtonsLayoutChanged;
            AxisYareaDictionariesControl.Resize += FilterButtonsLayoutChanged;
            AxisXareaDictionariesControl.LocationChanged += FilterButtonsLayoutChanged;
            AxisYareaDictionariesControl.LocationChanged += FilterButtonsLayoutChanged;
            DicXFilterButton.Click += DicXFilterButton_Click;
            DicYFilterButton.Click += DicYFilterButton_Click;
            FormMeasuresListView.SelectedIndexChanged += FormMeasuresListView_SelectedIndexChanged;
            MeasureDataFormat.DataFormatChanged += MeasureDataFormat_DataFormatChanged;
            MeasureDataFormat.Leave += MeasureDataFormat_Leave;
            LevelTextBox.TextChanged += LevelTextBox_TextChanged;
            LevelTextBox.Leave += LevelTextBox_Leave;
            FormulaFilterCheckBox.CheckedChanged += FormulaFilterCheckBox_CheckedChanged;
            FiltrDicComboBox.SelectedIndexChanged += FiltrDicComboBox_SelectedIndexChanged;
            FiltrDicValComboBox.SelectedIndexChanged += FiltrDicValComboBox_SelectedIndexChanged;
            // Formula rows are saved on RowValidated and on Leave. Both handlers skip saving while
            // grid events are suppressed or a formula dialog is open.
            FormulasDataGridView.RowValidated += FormulasDataGridView_RowValidated;
            FormulasDataGridView.Leave += FormulasDataGridView_Leave;
            FormulasDataGridView.DataError += FormulasDataGridView_DataError;
            FormulasDataGridView.SelectionChanged += FormulasDataGridView_SelectionChanged;
            FormulasDataGridView.CellMouseDown += FormulasDataGridView_CellMouseDown;
            FormulasDataGridView.CellContentClick += FormulasDataGridView_CellContentClick;
            FormulasDataGridView.CellPainting += FormulasDataGridView_CellPainting;
            FormulasDataGridView.KeyDown += FormulasDataGridView_KeyDown;
            FormulasDataGridView.EditingControlShowing += FormulasDataGridView_EditingControlShowing;
            FormulasDataGridView.MouseDown += FormulasDataGridView_MouseDown;
            FormulasDataGridView.MouseMove += FormulasDataGridView_MouseMove;
            FormulasDataGridView.DragOver += FormulasDataGridView_DragOver;
            FormulasDataGridView.DragDrop += FormulasDataGridView_DragDrop;
            FormulaDiscriptionTextBox.Leave += FormulaDiscriptionTextBox_Leave;
            FormulaSelectionsListView.DoubleClick += FormulaSelectionsListView_DoubleClick;
            // BindEvents adds handlers without removing old ones, so it must run only once per
            // control instance.
            FormulaSelectionsListView.MouseDown += FormulaSelectionsListView_MouseDown;
        }

        private void FormMeasuresListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Format changes are saved on every selection change, including programmatic ones made
            // during a list rebuild.
            SaveCurrentMeasureFormatChangesIfNeeded();

            // Save the pending formula description of the previously selected measure
            // before the UI switches to the newly selected measure.
            if (!suppressFormMeasureEvents)
            {
                SaveFormulaDescriptionIfNeeded();
            }

            // This reloads the format controls and the formula grid for whatever measure is now
            // selected.
            RefreshSelectedFormMeasureFormat();
        }

        private void MeasureDataFormat_DataFormatChanged(object sender, EventArgs e)
        {
            // Changes made while the code fills the control are not counted as user edits, because
            // the flag is set around SetDataFormat.
            if (!editMode || suppressFormMeasureEvents) return;

            hasPendingMeasureDataFormatChanges = true;
        }

        private void MeasureDataFormat_Leave(object sender, EventArgs e)
        {
            SaveCurrentMeasureFormatChangesIfNeeded();
        }

        private void LevelTextBox_TextChanged(object sender, EventArgs e)
        {
            // Setting LevelTextBox.Text in RefreshSelectedFormMeasureFormat raises TextChanged.
            // The suppress flag keeps that from marking a pending level change.
            if (!editMode || suppressFormMeasureEvents) return;

            hasPendingMeasureHeaderLevelChanges = true;
        }

        private void LevelTextBox_Leave(object sender, EventArgs e)
        {
            SaveCurrentMeasureFormatChangesIfNeeded();
        }

        private void RefreshSelectedFormMeasureFormat()
        {
            // The flag is set here and cleared in finally, so every control assignment below is
            // treated as programmatic.
            suppressFormMeasureEvents = true;

            try
            {
                ZenviVoDicValue link = GetSelectedFormMeasure();
                currentFormMeasureIdnt = link != null ? link.GetMeasIdnt() : null;

                // With no area or no selected measure, the format controls are cleared, the
                // pending flags are reset, and the grid is reloaded empty.
                if (area == null || string.IsNullOrWhiteSpace(currentFormMeasureIdnt))
                {
                    currentMeasureDataFormat = null;
                    currentMeasureHeaderLevel = 0;
                    MeasureDataFormat.SetDataFormat(null);
                    LevelTextBox.Text = string.Empty;
                    hasPendingMeasureDataFormatChanges = false;
                    hasPendingMeasureHeaderLevelChanges = false;
                    RefreshFormulasDataGridView();
                    RefreshFormulaEditingAvailability();
                    return;
                }

                // The control receives the result of CloneMeasureDataFormat, not the object
                // returned by the area. The header level is shown as its integer text.
                currentMeasureDataFormat = CloneMeasureDataFormat(area.GetMeasDataFormat(currentFormMeasureIdnt));
                currentMeasureHeaderLevel = area.GetMeasHeadLevel(currentFormMeasureIdnt);
                MeasureDataFormat.SetDataFormat(currentMeasureDataFormat);
                LevelTextBox.Text = currentMeasureHeaderLevel.ToString();
                // The pending flags are reset only after the controls are filled. Values that were
                // just loaded never count as edits.
                hasPendingMeasureDataFormatChanges = false;
                hasPendingMeasureHeaderLevelChanges = false;
                RefreshFormulasDataGridView();
                RefreshFormulaEditingAvailability();
            }
            finally
            {
                suppressFormMeasureEvents = false;
            }
        }

        private void RefreshFormulasDataGridView()
        {
            if (FormulasDataGridView == null) return;

            try
            {
                // Suppression hides the row add and clear events from the RowValidated and
                // SelectionChanged handlers while the grid is refilled.
                suppressFormulaGridEvents = true;
                FormulasDataGridView.Rows.Clear();

                if (area != null && !string.IsNullOrWhiteSpace(currentFormMeasureIdnt))
                {
                    // A null formula list from the area is treated as empty.
                    List<ZenviVoMeasFormula> formulas = area.GetMeasureFormulas(currentFormMeasureIdnt)
                        ?? new List<ZenviVoMeasFormula>();

                    for (int i = 0; i < formulas.Count; i++)
                    {
                        ZenviVoMeasFormula formula = formulas[i];
                        // Null entries are skipped, but IList keeps the source index. Example: for
                        // [f0, null, f2] the grid gets two rows, with IList 0 and IList 2.
                        if (formula == null) continue;

                        // The first cell is left null because that column is the editor-button
                        // cell, which CellPainting draws itself.
                        int rowIndex = FormulasDataGridView.Rows.Add(
                            null,
                            formula.Formula ?? string.Empty,
                            FormatFormulaHeaderIndex(formula.iExtHeader));

                        DataGridViewRow row = FormulasDataGridView.Rows[rowIndex];
                        // The row state keeps the loaded values, including the results of
                        // CloneSelections and CloneAggregateDictionary. Later saves compare the
                        // row against this state.
                        row.Tag = new FormulaGridRowState
                        {
                            IList = i,
                            SessionUniqueKey = formula.SessionUniqueKey,
                            Formula = formula.Formula,
                            Comments = formula.Comments,
                            IExtHeader = formula.iExtHeader,
                            Selections = CloneSelections(formula.Selections),
                            IsAggregate = CloneAggregateDictionary(formula.IsAggregate),
                        };
                    }
                }
            }
            finally
            {
                suppressFormulaGridEvents = false;
            }

            // Keep the filter-dependant row visibility in sync with the freshly loaded grid content.
            ApplyFormulaFilterToRows();
        }

        /// <summary>
        /// Formats the formula header index for display in the grid; negative values are shown as empty cells.
        /// </summary>
        private static string FormatFormulaHeaderIndex(int iExtHeader)
        {
            // Example: -1 displays as an empty cell, and 3 displays as "3".
            return iExtHeader < 0 ? string.Empty : Convert.ToString(iExtHeader);
        }

        private void FormulasDataGridView_RowValidated(object sender, DataGridViewCellEventArgs e)
        {
            // The save is skipped while a formula dialog is open. Focus moving into the modal
            // dialog would otherwise validate and save the row midway.
            if (!editMode
                || suppressFormulaGridEvents
                || isFormulaQdrDialogOpen
                || isFormulaEditorDialogOpen
                || e.RowIndex < 0)
            {
                return;
            }

            SaveFormulaGridRowIfNeeded(e.RowIndex);
        }

        private void FormulasDataGridView_Leave(object sender, EventArgs e)
        {
            if (!editMode
                || suppressFormulaGridEvents
                || isFormulaQdrDialogOpen
                || isFormulaEditorDialogOpen
                || FormulasDataGridView == null)
            {
                return;
            }

            // Leaving the grid ends any open edit first, so the typed text is in the cell when the
            // current row is saved.
            if (FormulasDataGridView.IsCurrentCellInEditMode)
            {
                FormulasDataGridView.EndEdit();
            }

            if (FormulasDataGridView.CurrentRow != null && !FormulasDataGridView.CurrentRow.IsNewRow)
            {
                SaveFormulaGridRowIfNeeded(FormulasDataGridView.CurrentRow.Index);
            }
        }

        private void FormulasDataGridView_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // Suppress standard exception dialogs for invalid input.
            e.ThrowException = false;
        }

        private void FormulasDataGridView_SelectionChanged(object sender, EventArgs e)
        {
            // During a programmatic reload, the description box and selections list are not
            // refreshed row by row.
            if (suppressFormulaGridEvents) return;
            RefreshFormulaDescriptionTextBoxForCurrentRow();
            RefreshFormulaSelectionsListViewForCurrentRow();
        }

        private void FormulasDataGridView_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (FormulasDataGridView == null) return;

            // A left click on the row header, where the column index is negative, commits the open
            // edit. The row selection is then queued instead of done at once.
            if (e.Button == MouseButtons.Left && e.ColumnIndex < 0)
            {
                CommitPendingFormulaGridEdit();
                QueueSelectFormulaGridRowWithoutCellEditor(e.RowIndex);
                return;
            }

            if (e.Button != MouseButtons.Right)
            {
                return;
            }

            // The context row is reset on every right-click, so clicking a header, the new row or
            // an untagged row leaves no stale target for the menu.
            formulaContextRowIndex = -1;

            if (e.RowIndex < 0 || e.RowIndex >= FormulasDataGridView.Rows.Count)
            {
                return;
            }

            DataGridViewRow row = FormulasDataGridView.Rows[e.RowIndex];
            if (row == null || row.IsNewRow || row.Tag as FormulaGridRowState == null)
            {
                return;
            }

            // A right-clicked data row is committed, selected without an editor, and remembered in
            // formulaContextRowIndex before the Opening event fires.
            CommitPendingFormulaGridEdit();
            SelectFormulaGridRowWithoutCellEditor(e.RowIndex);
            formulaContextRowIndex = e.RowIndex;
        }

        private void FormulasDataGridView_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Only a click on the editor-button column of an existing row index in edit mode opens
            // the editor.
            if (!editMode
                || FormulasDataGridView == null
                || FormulaEditorButtonColumn == null
                || e.RowIndex < 0
                || e.ColumnIndex != FormulaEditorButtonColumn.Index
                || e.RowIndex >= FormulasDataGridView.Rows.Count)
            {
                return;
            }

            DataGridViewRow row = FormulasDataGridView.Rows[e.RowIndex];
            if (row == null) return;

            bool isNewRow = row.IsNewRow;
            FormulaGridRowState rowState = !isNewRow ? row.Tag as FormulaGridRowState : null;
            // A committed row without its FormulaGridRowState is ignored. The new-row placeholder
            // is allowed through.
            if (!isNewRow && rowState == null) return;

            CommitPendingFormulaGridEdit();

            DataGridViewCell formulaCell = row.Cells[Formula.Name];
            // The new-row placeholder starts the editor with empty text. A null cell value also
            // becomes an empty string.
            string initialFormulaText = !isNewRow ? Convert.ToString(formulaCell.Value) ?? string.Empty : string.Empty;
            DialogResult dialogResult;
            string formulaText = initialFormulaText;

            // The flag is set for the lifetime of the modal editor, and the finally block always
            // clears it, even if the dialog throws.
            isFormulaEditorDialogOpen = true;
            try
            {
                using (FormulaEditor editor = new FormulaEditor(fModel, initialFormulaText))
                {
                    dialogResult = editor.ShowDialog(FindForm());
                    if (dialogResult == DialogResult.OK)
                    {
                        formulaText = editor.FormulaText ?? string.Empty;
                    }
                }
            }
            finally
            {
                isFormulaEditorDialogOpen = false;
            }

            // Cancel or close discards the edit and changes nothing in the grid.
            if (dialogResult != DialogResult.OK) return;

            if (isNewRow)
            {
                // For the placeholder, a real row is added with the edited text and an empty
                // header index, then saved straight away.
                int newRowIndex = FormulasDataGridView.Rows.Add(null, formulaText, string.Empty);
                DataGridViewRow newRow = FormulasDataGridView.Rows[newRowIndex];
                FormulasDataGridView.CurrentCell = newRow.Cells[Formula.Name];
                SaveFormulaGridRowIfNeeded(newRowIndex);
            }
            else
            {
                // For an existing row, the cell is overwritten and made current, then the row is
                // saved without waiting for validation.
                formulaCell.Value = formulaText;
                FormulasDataGridView.CurrentCell = formulaCell;
                SaveFormulaGridRowIfNeeded(e.RowIndex);
            }
        }

        private void FormulasDataGridView_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (FormulasDataGridView == null
                || FormulaEditorButtonColumn == null
                || e.RowIndex < 0
                || e.ColumnIndex != FormulaEditorButtonColumn.Index)
            {
                return;
            }

            // Paint the cell with the standard routine first,
            // then draw the edit icon centered in the cell.
            e.Paint(e.CellBounds, DataGridViewPaintParts.All);

            Image editImage = Properties.Resources.dev_edit;
            if (editImage != null)
            {
                // The icon has a 4-pixel margin on each side and is capped at 16 pixels. Example:
                // a 30x22 cell gives the sizes 22 and 14, so the icon is 14 pixels, placed 8
                // pixels from the left and 4 from the top.
                int maxWidth = Math.Max(1, e.CellBounds.Width - 8);
                int maxHeight = Math.Max(1, e.CellBounds.Height - 8);
                int iconSize = Math.Min(16, Math.Min(maxWidth, maxHeight));
                Rectangle drawRectangle = new Rectangle(
                    e.CellBounds.Left + (e.CellBounds.Width - iconSize) / 2,
                    e.CellBounds.Top + (e.CellBounds.Height - iconSize) / 2,
                    iconSize,
                    iconSize);
                e.Graphics.DrawImage(editImage, drawRectangle);
            }

            e.Handled = true;
        }

        private void FormulasDataGridView_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (e.Control == null)
            {
                return;
            }

            // The grid reuses its editing controls between edits, so the handler is always removed
            // first. Otherwise each edit would add one more subscription.
            e.Control.KeyDown -= FormulaEditingControl_KeyDown;

            // The key handler is attached again only in edit mode, only for the Formula column,
            // and only when the editor is a text box.
            if (!editMode
                || FormulasDataGridView == null
                || FormulasDataGridView.CurrentCell == null
                || !ReferenceEquals(FormulasDataGridView.CurrentCell.OwningColumn, Formula)
                || !(e.Control is TextBoxBase))
            {
                return;
            }

            e.Control.KeyDown += FormulaEditingControl_KeyDown;
        }

        #endregion
    }
}
