/*
 * Links two axis dictionary lists, X and Y, to a grid of fields for whichever dictionary is
 * selected, and writes grid edits back through an operation. Selecting on one axis saves pending
 * edits for the old dictionary, clears the other axis, remembers the axis and dictionary code, and
 * requests a grid reload. Reloads and axis re-selection are coalesced by queued flags: they are
 * posted through BeginInvoke when the handle exists and run at once otherwise, so several requests
 * in one message cycle give one pass. Grid edits, moves and deletes only mark changes pending. The
 * save is posted on leaving the grid, losing focus or closing its menu, and is held back while
 * focus or the menu stays in the grid.
 */
using ElveBex;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.ZENVIVONavigator.GnArea
{
    public partial class AreaTabControl : UserControl
    {
        /// <summary>
        /// Sets the grid up for whole-row selection and in-place editing, with combo cells always
        /// showing their dropdown button.
        /// </summary>
        private void ConfigureDimFieldsGrid()
        {
            DimFieldsDataGridView.AllowUserToAddRows = true;
            DimFieldsDataGridView.AllowUserToDeleteRows = true;
            DimFieldsDataGridView.AllowUserToResizeRows = false;
            DimFieldsDataGridView.ReadOnly = false;
            DimFieldsDataGridView.MultiSelect = false;
            DimFieldsDataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            DimFieldsDataGridView.RowHeadersVisible = true;
            DimFieldsDataGridView.AutoGenerateColumns = false;
            // Under EditOnEnter a cell's editor opens as soon as it becomes current, which is why
            // SelectDimFieldsRowWithoutCellEditor selects rows with CurrentCell set to null.
            DimFieldsDataGridView.EditMode = DataGridViewEditMode.EditOnEnter;
            FieldTypeColumn.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
            AttribyteColumn.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
            // Each handler is removed before being added, so calling this method again leaves
            // exactly one subscription instead of raising every handler twice.
            DimFieldsDataGridView.CurrentCellDirtyStateChanged -= DimFieldsDataGridView_CurrentCellDirtyStateChanged;
            DimFieldsDataGridView.CurrentCellDirtyStateChanged += DimFieldsDataGridView_CurrentCellDirtyStateChanged;
            DimFieldsDataGridView.EditingControlShowing -= DimFieldsDataGridView_EditingControlShowing;
            DimFieldsDataGridView.EditingControlShowing += DimFieldsDataGridView_EditingControlShowing;
            DimFieldsDataGridView.CellValueChanged -= DimFieldsDataGridView_CellValueChanged;
            DimFieldsDataGridView.CellValueChanged += DimFieldsDataGridView_CellValueChanged;
            DimFieldsDataGridView.UserDeletingRow -= DimFieldsDataGridView_UserDeletingRow;
            DimFieldsDataGridView.UserDeletingRow += DimFieldsDataGridView_UserDeletingRow;
            DimFieldsDataGridView.DataError -= DimFieldsDataGridView_DataError;
            DimFieldsDataGridView.DataError += DimFieldsDataGridView_DataError;
            DimFieldsDataGridView.Leave -= DimFieldsDataGridView_Leave;
            DimFieldsDataGridView.Leave += DimFieldsDataGridView_Leave;
            DimFieldsDataGridView.LostFocus -= DimFieldsDataGridView_LostFocus;
            DimFieldsDataGridView.LostFocus += DimFieldsDataGridView_LostFocus;
            DimFieldsDataGridView.CellMouseDown -= DimFieldsDataGridView_CellMouseDown;
            DimFieldsDataGridView.CellMouseDown += DimFieldsDataGridView_CellMouseDown;
            DimFieldsDataGridView.KeyDown -= DimFieldsDataGridView_KeyDown;
            DimFieldsDataGridView.KeyDown += DimFieldsDataGridView_KeyDown;
            // Builds the context menu the first time only; later calls return without doing
            // anything.
            EnsureDimFieldsContextMenu();
        }

        /// <summary>
        /// Pushes the area's code, type and per-axis dictionary lists into both axis controls; with
        /// no area, both get nulls.
        /// </summary>
        private void InitializeAreaDictionaries()
        {
            var areaCode = area == null ? null : area.ObjCode;
            AxisXareaDictionariesControl.AreaGnCode = areaCode;
            AxisYareaDictionariesControl.AreaGnCode = areaCode;
            AxisXareaDictionariesControl.AreaLikeGnType = areaLikeGnType;
            AxisYareaDictionariesControl.AreaLikeGnType = areaLikeGnType;
            // These keys are the same "X" and "Y" strings that activeAxisKey holds and that
            // TryRestoreSingleAxisSelection compares against.
            AxisXareaDictionariesControl.AxisKey = "X";
            AxisYareaDictionariesControl.AxisKey = "Y";
            AxisXareaDictionariesControl.AreaDictionariesControl_Init(area == null ? null : area.AreaXDics);
            AxisYareaDictionariesControl.AreaDictionariesControl_Init(area == null ? null : area.AreaYDics);
            // The initial selection is posted so it runs after the current message finishes;
            // without a handle it runs straight away.
            if (IsHandleCreated) BeginInvoke((Action)SelectInitialAreaDictionaryRow);
            else SelectInitialAreaDictionaryRow();
        }

        /// <summary>
        /// Can run from a posted call, so it first checks that the control still exists.
        /// </summary>
        private void SelectInitialAreaDictionaryRow()
        {
            if (IsDisposed) return;

            // Both axes are cleared before one is chosen, so the restored selection does not sit
            // beside a stale one on the other axis.
            AxisXareaDictionariesControl.ClearCurrentSelectionSilently();
            AxisYareaDictionariesControl.ClearCurrentSelectionSilently();

            if (TryRestoreSingleAxisSelection()) return;

            // Reached only when neither axis has any rows; the grid is emptied through a reload
            // with nulls.
            FillDimFieldsDataGridView(null, null);
        }

        /// <summary>
        /// The X and Y handlers pass the same pair of controls in swapped order, the sender's
        /// control always first as the active one.
        /// </summary>
        private void AxisXareaDictionariesControl_SelectedDicSelFrmChanged(object sender, EventArgs e)
        {
            HandleAxisSelectionChanged(AxisXareaDictionariesControl, AxisYareaDictionariesControl);
        }

        private void AxisYareaDictionariesControl_SelectedDicSelFrmChanged(object sender, EventArgs e)
        {
            HandleAxisSelectionChanged(AxisYareaDictionariesControl, AxisXareaDictionariesControl);
        }

        /// <summary>
        /// Picks one row in this order: the remembered code on the preferred axis, that axis's
        /// first row, the code on the other axis, then the other axis's first row. Only an exact
        /// "Y" prefers Y; null or anything else prefers X. Example: key "Y", code "D1" present only
        /// on X, and Y has rows: Y's first row wins and X's "D1" is never tried.
        /// </summary>
        private bool TryRestoreSingleAxisSelection()
        {
            var preferredControl = string.Equals(activeAxisKey, "Y", StringComparison.Ordinal)
                ? AxisYareaDictionariesControl
                : AxisXareaDictionariesControl;
            var otherControl = ReferenceEquals(preferredControl, AxisXareaDictionariesControl)
                ? AxisYareaDictionariesControl
                : AxisXareaDictionariesControl;

            if (!string.IsNullOrWhiteSpace(activeAxisDicCode) &&
                preferredControl.SelectRowByDicCode(activeAxisDicCode))
            {
                return true;
            }

            if (preferredControl.Rows.Count > 0)
            {
                preferredControl.SelectFirstRow();
                return true;
            }

            if (!string.IsNullOrWhiteSpace(activeAxisDicCode) &&
                otherControl.SelectRowByDicCode(activeAxisDicCode))
            {
                // Switching activeAxisKey to the axis that actually got the selection makes later
                // restores prefer it; activeAxisDicCode is left unchanged.
                activeAxisKey = ReferenceEquals(otherControl, AxisYareaDictionariesControl) ? "Y" : "X";
                return true;
            }

            if (otherControl.Rows.Count > 0)
            {
                activeAxisKey = ReferenceEquals(otherControl, AxisYareaDictionariesControl) ? "Y" : "X";
                otherControl.SelectFirstRow();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Records nothing when the control has no current selection, so clearing an axis does not
        /// wipe out the restore target.
        /// </summary>
        private void RememberActiveAxisSelection(AreaDictionariesControl activeControl)
        {
            if (activeControl == null ||
                activeControl.CurrentDicSelFrm == null)
            {
                return;
            }

            activeAxisKey = ReferenceEquals(activeControl, AxisYareaDictionariesControl) ? "Y" : "X";
            activeAxisDicCode = activeControl.CurrentDicCode;
        }

        /// <summary>
        /// "y" or "Y" maps to Y and any other non-blank key to X; a blank key keeps the current
        /// axis. The code is always overwritten, null included.
        /// </summary>
        public void RememberAreaDictionarySelection(string axisKey, string dicCode)
        {
            if (!string.IsNullOrWhiteSpace(axisKey))
            {
                activeAxisKey = string.Equals(axisKey, "Y", StringComparison.OrdinalIgnoreCase)
                    ? "Y"
                    : "X";
            }

            activeAxisDicCode = dicCode;
        }

        /// <summary>
        /// A row reload on either axis asks for one deferred re-selection across both axes.
        /// </summary>
        private void HandleAreaDictionaryRowsReloaded(string axisKey)
        {
            QueueNormalizeAreaAxisSelection();
        }

        private void QueueNormalizeAreaAxisSelection()
        {
            // The flag stops a second post while one is still waiting; it is reset only when the
            // queued pass runs.
            if (IsDisposed || areaAxisSelectionNormalizeQueued) return;
            areaAxisSelectionNormalizeQueued = true;
            if (IsHandleCreated)
            {
                BeginInvoke((Action)ProcessNormalizeAreaAxisSelection);
            }
            else
            {
                ProcessNormalizeAreaAxisSelection();
            }
        }

        private void ProcessNormalizeAreaAxisSelection()
        {
            if (IsDisposed) return;
            // Cleared before re-selecting, so a reload raised during the pass can queue another
            // one.
            areaAxisSelectionNormalizeQueued = false;
            SelectInitialAreaDictionaryRow();
        }

        /// <summary>
        /// suppressLinkedSelection makes any selection event raised while this runs, including one
        /// from the passive axis, return at once.
        /// </summary>
        private void HandleAxisSelectionChanged(AreaDictionariesControl activeControl, AreaDictionariesControl passiveControl)
        {
            if (suppressLinkedSelection) return;
            try
            {
                suppressLinkedSelection = true;
                // Saves first, while currentDimFieldsDicCode and the grid rows still belong to the
                // previously shown dictionary; the reload requested below replaces both.
                SaveCurrentDimFieldsChangesIfNeeded();

                if (activeControl == null)
                {
                    FillDimFieldsDataGridView(null, null);
                    return;
                }

                // Only a real selection is remembered and clears the other axis. An axis that just
                // lost its selection leaves the other axis and the memory alone.
                if (activeControl.CurrentDicSelFrm != null)
                {
                    RememberActiveAxisSelection(activeControl);
                    passiveControl.ClearCurrentSelectionSilently();
                }

                // A selection whose CurrentDictionary is null is still remembered above, but the
                // grid is emptied.
                if (activeControl.CurrentDicSelFrm == null || activeControl.CurrentDictionary == null)
                {
                    FillDimFieldsDataGridView(null, null);
                    return;
                }

                FillDimFieldsDataGridView(activeControl.CurrentDicSelFrm, activeControl.CurrentDictionary);
            }
            finally
            {
                suppressLinkedSelection = false;
            }
        }
        
        /// <summary>
        /// The last arguments win: calls with A and then B in one cycle give one reload, with B.
        /// Nulls request an empty grid.
        /// </summary>
        private void FillDimFieldsDataGridView(DicSelFrm dicSelFrm, MShDictionary dictionary)
        {
            pendingDimFieldsDicSelFrm = dicSelFrm;
            pendingDimFieldsDictionary = dictionary;

            if (dimFieldsReloadQueued) return;
            dimFieldsReloadQueued = true;

            if (IsHandleCreated)
            {
                BeginInvoke((Action)ProcessPendingDimFieldsGridReload);
            }
            else
            {
                ProcessPendingDimFieldsGridReload();
            }
        }

        private void ProcessPendingDimFieldsGridReload()
        {
            if (IsDisposed) return;

            // The flag is reset before filling, so a request made during the fill is queued again
            // rather than lost.
            dimFieldsReloadQueued = false;
            FillDimFieldsDataGridViewCore(pendingDimFieldsDicSelFrm, pendingDimFieldsDictionary);
        }
        /// <summary>
        /// Rebuilds the grid from the selection's field list while suppressDimFieldsEvents is set,
        /// so adding rows does not mark changes pending. The list object becomes the comparison
        /// baseline for saving, and each row's Tag holds its MShDicField.
        /// </summary>
        private void FillDimFieldsDataGridViewCore(DicSelFrm dicSelFrm, MShDictionary dictionary)
        {
            try
            {
                suppressDimFieldsEvents = true;
                DimFieldsDataGridView.Rows.Clear();

                // With either argument null, all current state is reset and the attribute column
                // is unbound.
                if (dicSelFrm == null || dictionary == null)
                {
                    currentDimFieldsDicSelFrm = null;
                    currentDimFieldsDictionary = null;
                    currentDimFieldsDicCode = null;
                    currentDimFields = null;
                    ConfigureDimFieldsColumns(null);
                    return;
                }

                currentDimFieldsDicSelFrm = dicSelFrm;
                currentDimFieldsDictionary = dictionary;
                // A null code here later makes SaveCurrentDimFieldsChangesIfNeeded return without
                // saving.
                currentDimFieldsDicCode = dicSelFrm.Selection == null ? null : dicSelFrm.Selection.DicCode;
                // When the selection has no field list yet, an empty one is created and attached
                // to it, so the grid still shows an empty, editable list.
                currentDimFields = EnsureDicFieldsCollection(dicSelFrm);
                // The attribute list of the new dictionary is bound before rows are added, so each
                // row's attribute code has that dictionary's items to match.
                ConfigureDimFieldsColumns(dictionary);

                if (currentDimFields == null) return;
                foreach (var dicField in currentDimFields)
                {
                    int rowIndex = DimFieldsDataGridView.Rows.Add(new object[]
                    {
                        dicField.FieldType,
                        GetAttributeCodeForField(dicField, dictionary),
                        dicField.ReplacementStr,
                        dicField.ReplacementHdFieldName
                    });
                    var row = DimFieldsDataGridView.Rows[rowIndex];
                    row.Tag = dicField;
                    // Applies the per-type read-only rule to the new row's attribute cell.
                    UpdateAttributeCellState(row, dicField.FieldType, dicField.AttrInd);
                }
                // Mono opens the first row's editor when the row is added, before the row has its
                // values: it is opened again on them.
                if (DimFieldsDataGridView.IsCurrentCellInEditMode && DimFieldsDataGridView.CancelEdit()) DimFieldsDataGridView.BeginEdit(false);
            }
            finally
            {
                suppressDimFieldsEvents = false;
            }
        }

        /// <summary>
        /// Both combo columns store ObjCode and show ObjName. Field types come from the fixed
        /// DimFieldTypeList; attributes come from the dictionary, or from no list when it is null.
        /// A column that is not a combo column is skipped.
        /// </summary>
        private void ConfigureDimFieldsColumns(MShDictionary dictionary)
        {
            var fieldTypeColumn = DimFieldsDataGridView.Columns[FieldTypeColumn.Name] as DataGridViewComboBoxColumn;
            if (fieldTypeColumn != null)
            {
                fieldTypeColumn.DataSource = MSHFixesValues.DimFieldTypeList;
                fieldTypeColumn.ValueMember = "ObjCode";
                fieldTypeColumn.DisplayMember = "ObjName";
            }

            var attributeColumn = DimFieldsDataGridView.Columns[AttribyteColumn.Name] as DataGridViewComboBoxColumn;
            if (attributeColumn != null)
            {
                attributeColumn.DataSource = dictionary == null ? null : dictionary.AttrList;
                attributeColumn.ValueMember = "ObjCode";
                attributeColumn.DisplayMember = "ObjName";
            }
        }

        /// <summary>
        /// Returns the existing list when there is one; otherwise it makes an empty list and tries
        /// to attach it, so the grid and the selection share one list object.
        /// </summary>
        private List<MShDicField> EnsureDicFieldsCollection(DicSelFrm dicSelFrm)
        {
            var existing = GetDicFieldsCollection(dicSelFrm);
            if (existing != null) return existing;

            existing = new List<MShDicField>();
            SetDicFieldsCollection(dicSelFrm, existing);
            return existing;
        }

        /// <summary>
        /// Looks for DicFields under DicFormat first and then on dicSelFrm itself; only a
        /// List&lt;MShDicField&gt; counts, so any other type counts as absent.
        /// </summary>
        private List<MShDicField> GetDicFieldsCollection(DicSelFrm dicSelFrm)
        {
            var dicFormat = GetFirstMemberValue(dicSelFrm, "DicFormat");
            var typedFields = GetFirstMemberValue(dicFormat, "DicFields") as List<MShDicField>;
            if (typedFields != null) return typedFields;

            var directTypedFields = GetFirstMemberValue(dicSelFrm, "DicFields") as List<MShDicField>;
            if (directTypedFields != null) return directTypedFields;

            return null;
        }

        /// <summary>
        /// Writes to DicFormat's DicFields, and falls back to dicSelFrm's own DicFields only when
        /// that first write returns false.
        /// </summary>
        private void SetDicFieldsCollection(DicSelFrm dicSelFrm, List<MShDicField> dicFields)
        {
            if (dicSelFrm == null) return;
            var dicFormat = GetFirstMemberValue(dicSelFrm, "DicFormat");
            if (!SetFirstMemberValue(dicFormat, dicFields, "DicFields"))
            {
                SetFirstMemberValue(dicSelFrm, dicFields, "DicFields");
            }
        }

        /// <summary>
        /// Turns an index into a code. An index outside AttrList gives null; for example, AttrInd 2
        /// with a two-entry list gives null, which leaves the attribute cell empty.
        /// </summary>
        private string GetAttributeCodeForField(MShDicField dicField, MShDictionary dictionary)
        {
            if (dicField == null ||
                dictionary == null ||
                dictionary.AttrList == null ||
                dicField.AttrInd < 0 ||
                dicField.AttrInd >= dictionary.AttrList.Count)
            {
                return null;
            }

            return dictionary.AttrList[dicField.AttrInd].ObjCode;
        }

        /// <summary>
        /// CODE and CODE_DATE types, matched without regard to case, take no attribute: the cell
        /// becomes read-only, loses its dropdown button and is emptied. For other types the cell is
        /// editable and emptied only when attrInd is negative, so attrInd 3 keeps whatever value
        /// the cell has.
        /// </summary>
        private void UpdateAttributeCellState(DataGridViewRow row, string fieldType, int attrInd)
        {
            var attributeCell = row == null ? null : row.Cells[AttribyteColumn.Name] as DataGridViewComboBoxCell;
            if (attributeCell == null) return;

            bool readOnly =
                string.Equals(fieldType, "CODE", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fieldType, "CODE_DATE", StringComparison.OrdinalIgnoreCase);

            attributeCell.ReadOnly = readOnly;
            attributeCell.DisplayStyle = readOnly
                ? DataGridViewComboBoxDisplayStyle.Nothing
                : DataGridViewComboBoxDisplayStyle.DropDownButton;

            if (readOnly)
            {
                attributeCell.Value = null;
                return;
            }

            if (attrInd < 0)
            {
                attributeCell.Value = null;
            }
        }

        /// <summary>
        /// Committing as soon as the cell is dirty makes a combo choice reach CellValueChanged
        /// right away instead of only when the cell is left.
        /// </summary>
        private void DimFieldsDataGridView_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (DimFieldsDataGridView.IsCurrentCellDirty)
            {
                DimFieldsDataGridView.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void DimFieldsDataGridView_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            // Mono's combo editor opens on its list's current item whatever the cell holds, and
            // Mono's grid writes the editor into the cell when it is left, changed or not. The
            // editor is set to the cell's value (a code, or a shown name Mono's cell keeps).
            var combo = e.Control as ComboBox;
            var cell = DimFieldsDataGridView.CurrentCell;
            if (combo == null || cell == null) return;
            // For the type column this is the index whose ObjCode equals the cell's code, or -1
            // when none matches, which leaves the editor with no item selected. Other combo
            // columns use ResolveAttributeIndex against the current dictionary; non-combo editors
            // return above.
            combo.SelectedIndex = cell.OwningColumn == FieldTypeColumn
                ? MSHFixesValues.DimFieldTypeList.FindIndex(t => t.ObjCode == FieldTypeCode(cell.Value))
                : ResolveAttributeIndex(Convert.ToString(cell.Value), currentDimFieldsDictionary);
        }

        private void DimFieldsDataGridView_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Ignores changes made by the code itself, header cells with index -1, and the
            // placeholder new row.
            if (suppressDimFieldsEvents || e.RowIndex < 0 || e.ColumnIndex < 0) return;

            var row = DimFieldsDataGridView.Rows[e.RowIndex];
            if (row == null || row.IsNewRow) return;

            var columnName = DimFieldsDataGridView.Columns[e.ColumnIndex].Name;
            if (string.Equals(columnName, FieldTypeColumn.Name, StringComparison.Ordinal))
            {
                var fieldType = FieldTypeCode(row.Cells[FieldTypeColumn.Name].Value);
                var attrInd = ResolveAttributeIndex(Convert.ToString(row.Cells[AttribyteColumn.Name].Value), currentDimFieldsDictionary);
                // A change to CODE or CODE_DATE forces attrInd to -1, whatever attribute was there
                // before.
                if (string.Equals(fieldType, "CODE", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fieldType, "CODE_DATE", StringComparison.OrdinalIgnoreCase))
                {
                    attrInd = -1;
                }

                try
                {
                    // Set so that emptying the attribute cell does not run this handler again.
                    suppressDimFieldsEvents = true;
                    UpdateAttributeCellState(row, fieldType, attrInd);
                }
                finally
                {
                    suppressDimFieldsEvents = false;
                }
            }

            // Any column change only marks the grid pending; the save waits for focus to leave the
            // grid.
            hasPendingDimFieldsChanges = true;
        }

        /// <summary>
        /// Runs before the grid removes the row, but the save it may trigger is posted, so the save
        /// reads the grid after the removal.
        /// </summary>
        private void DimFieldsDataGridView_UserDeletingRow(object sender, DataGridViewRowCancelEventArgs e)
        {
            if (suppressDimFieldsEvents || e == null || e.Row == null) return;
            MarkDimFieldsGridChanged();
        }

        private void EnsureDimFieldsContextMenu()
        {
            if (dimFieldsContextMenuStrip != null ||
                DimFieldsDataGridView == null) return;

            // Three items, move up, move down and delete, with a separator before delete.
            moveDimFieldUpMenuItem = new ToolStripMenuItem("Переместить вверх");
            moveDimFieldDownMenuItem = new ToolStripMenuItem("Переместить вниз");
            deleteDimFieldMenuItem = new ToolStripMenuItem("Удалить");
            moveDimFieldUpMenuItem.Click += MoveDimFieldUpMenuItem_Click;
            moveDimFieldDownMenuItem.Click += MoveDimFieldDownMenuItem_Click;
            deleteDimFieldMenuItem.Click += DeleteDimFieldMenuItem_Click;

            dimFieldsContextMenuStrip = new ContextMenuStrip();
            dimFieldsContextMenuStrip.Items.Add(moveDimFieldUpMenuItem);
            dimFieldsContextMenuStrip.Items.Add(moveDimFieldDownMenuItem);
            dimFieldsContextMenuStrip.Items.Add(new ToolStripSeparator());
            dimFieldsContextMenuStrip.Items.Add(deleteDimFieldMenuItem);
            dimFieldsContextMenuStrip.Opening += DimFieldsContextMenuStrip_Opening;
            dimFieldsContextMenuStrip.Closed += DimFieldsContextMenuStrip_Closed;
            DimFieldsDataGridView.ContextMenuStrip = dimFieldsContextMenuStrip;
        }

        /// <summary>
        /// The menu opens only in edit mode on a data row and is cancelled otherwise. A move item
        /// is enabled only when its neighbour is a data row, so the top row cannot move up and the
        /// row just above the placeholder new row cannot move down.
        /// </summary>
        private void DimFieldsContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            var row = GetDimFieldsContextRow();
            var hasDataRow = editMode && IsDimFieldsDataRow(row);
            var rowIndex = hasDataRow ? row.Index : -1;
            // While this flag is set, saves are held back so several moves from the menu do not
            // each start an operation.
            isDimFieldsContextMenuOpen = hasDataRow;
            moveDimFieldUpMenuItem.Enabled = hasDataRow && GetAdjacentDimFieldsRowIndex(rowIndex, -1) >= 0;
            moveDimFieldDownMenuItem.Enabled = hasDataRow && GetAdjacentDimFieldsRowIndex(rowIndex, 1) >= 0;
            deleteDimFieldMenuItem.Enabled = hasDataRow;
            if (!hasDataRow) e.Cancel = true;
        }

        /// <summary>
        /// Clears the remembered row so later lookups fall back to the selection, then posts the
        /// save that was held back while the menu was open.
        /// </summary>
        private void DimFieldsContextMenuStrip_Closed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            isDimFieldsContextMenuOpen = false;
            dimFieldsContextRowIndex = -1;
            BeginInvoke((Action)(() => SaveCurrentDimFieldsChangesIfNeeded()));
        }

        private void DimFieldsDataGridView_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (DimFieldsDataGridView == null) return;
            if (e.Button == MouseButtons.Left && e.ColumnIndex < 0)
            {
                // Клик по заголовку строки должен выделять только строку.
                // Если сначала перевести текущую ячейку вручную, следующий клик
                // по ComboBox-ячейке попадает в состояние "первый клик только активирует ячейку".
                CommitDataGridViewEdit(DimFieldsDataGridView);
                // Queued so the selection is applied after the grid finishes handling this mouse
                // press.
                QueueSelectDimFieldsRowWithoutCellEditor(e.RowIndex);
                return;
            }
            // From here on only a right click matters; it chooses the row the context menu acts
            // on.
            if (e.Button != MouseButtons.Right) return;

            // A right click outside the data rows leaves -1, so the menu falls back to the
            // selected row and is cancelled when there is none.
            dimFieldsContextRowIndex = -1;
            if (e.RowIndex < 0 || e.RowIndex >= DimFieldsDataGridView.Rows.Count) return;

            var row = DimFieldsDataGridView.Rows[e.RowIndex];
            if (!IsDimFieldsDataRow(row)) return;

            // Any open edit is committed first so its value is not lost when the selection moves
            // to the clicked row.
            CommitDataGridViewEdit(DimFieldsDataGridView);
            SelectDimFieldsRowWithoutCellEditor(e.RowIndex);
            dimFieldsContextRowIndex = e.RowIndex;
        }

        private void DimFieldsDataGridView_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete removes a row only in edit mode and when no cell editor is open, so Delete
            // inside an editor still edits the text.
            if (!editMode ||
                DimFieldsDataGridView == null ||
                e.KeyCode != Keys.Delete ||
                DimFieldsDataGridView.IsCurrentCellInEditMode) return;

            var row = GetSelectedDimFieldsRow();
            if (!IsDimFieldsDataRow(row)) return;

            DeleteDimFieldsGridRow(row);
            // Handled and SuppressKeyPress stop the grid from also acting on the key.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private void MoveDimFieldUpMenuItem_Click(object sender, EventArgs e)
        {
            MoveDimFieldsGridRow(GetDimFieldsContextRow(), -1);
        }

        private void MoveDimFieldDownMenuItem_Click(object sender, EventArgs e)
        {
            MoveDimFieldsGridRow(GetDimFieldsContextRow(), 1);
        }

        private void DeleteDimFieldMenuItem_Click(object sender, EventArgs e)
        {
            DeleteDimFieldsGridRow(GetDimFieldsContextRow());
        }

        /// <summary>
        /// Removes a data row, then selects the nearest remaining one, all under
        /// suppressDimFieldsEvents.
        /// </summary>
        private void DeleteDimFieldsGridRow(DataGridViewRow row)
        {
            if (!editMode || DimFieldsDataGridView == null || !IsDimFieldsDataRow(row)) return;

            // The open edit is committed first; the row index is read afterwards and checked again
            // against the row count.
            CommitDataGridViewEdit(DimFieldsDataGridView);
            var rowIndex = row.Index;
            if (rowIndex < 0 || rowIndex >= DimFieldsDataGridView.Rows.Count) return;

            try
            {
                suppressDimFieldsEvents = true;
                DimFieldsDataGridView.Rows.RemoveAt(rowIndex);
                SelectNearestDimFieldsGridRow(rowIndex);
            }
            finally
            {
                suppressDimFieldsEvents = false;
            }

            // Called after the flag is cleared, because SaveCurrentDimFieldsChangesIfNeeded
            // returns while suppressDimFieldsEvents is set.
            MarkDimFieldsGridChanged();
        }

        /// <summary>
        /// Moves a row by removing it and inserting its cell values and Tag at the neighbour's
        /// index. Example: data rows 0 to 3 and the new row at 4; moving row 2 down removes it and
        /// inserts at 3, swapping it with the old row 3. Moving row 3 down finds the new row at 4
        /// and does nothing.
        /// </summary>
        private void MoveDimFieldsGridRow(DataGridViewRow row, int direction)
        {
            if (!editMode ||
                DimFieldsDataGridView == null ||
                !IsDimFieldsDataRow(row) ||
                direction == 0) return;

            CommitDataGridViewEdit(DimFieldsDataGridView);
            var rowIndex = row.Index;
            var targetRowIndex = GetAdjacentDimFieldsRowIndex(rowIndex, direction);
            if (targetRowIndex < 0) return;

            // Values are captured in cell order before the removal, which is the order Insert
            // expects.
            var values = row.Cells.Cast<DataGridViewCell>().Select(cell => cell.Value).ToArray();
            var tag = row.Tag;
            try
            {
                suppressDimFieldsEvents = true;
                DimFieldsDataGridView.Rows.RemoveAt(rowIndex);
                DimFieldsDataGridView.Rows.Insert(targetRowIndex, values);
                var insertedRow = DimFieldsDataGridView.Rows[targetRowIndex];
                insertedRow.Tag = tag;
                // The inserted row has fresh cells, so the attribute cell's read-only state is
                // worked out again from its values.
                var fieldType = FieldTypeCode(insertedRow.Cells[FieldTypeColumn.Name].Value);
                var attrInd = ResolveAttributeIndex(Convert.ToString(insertedRow.Cells[AttribyteColumn.Name].Value), currentDimFieldsDictionary);
                UpdateAttributeCellState(insertedRow, fieldType, attrInd);
                SelectDimFieldsRowWithoutCellEditor(targetRowIndex);
            }
            finally
            {
                suppressDimFieldsEvents = false;
            }

            // The context row follows the moved row, so a later move or delete from the menu acts
            // on the same field.
            dimFieldsContextRowIndex = targetRowIndex;
            MarkDimFieldsGridChanged();
        }

        private void MarkDimFieldsGridChanged()
        {
            // Posts a save only when the menu is closed and the grid has no focus; otherwise the
            // Leave, LostFocus or menu Closed handlers post it later.
            hasPendingDimFieldsChanges = true;
            if (!isDimFieldsContextMenuOpen && !DimFieldsDataGridView.ContainsFocus)
            {
                BeginInvoke((Action)(() => SaveCurrentDimFieldsChangesIfNeeded()));
            }
        }

        /// <summary>
        /// Uses the right-clicked row while it is still in range, and otherwise the selected row.
        /// </summary>
        private DataGridViewRow GetDimFieldsContextRow()
        {
            if (DimFieldsDataGridView == null) return null;

            if (dimFieldsContextRowIndex >= 0 &&
                dimFieldsContextRowIndex < DimFieldsDataGridView.Rows.Count)
            {
                return DimFieldsDataGridView.Rows[dimFieldsContextRowIndex];
            }

            return GetSelectedDimFieldsRow();
        }

        /// <summary>
        /// Takes the first data row among the selected rows, then falls back to the current row;
        /// the placeholder new row never counts.
        /// </summary>
        private DataGridViewRow GetSelectedDimFieldsRow()
        {
            if (DimFieldsDataGridView == null) return null;

            foreach (DataGridViewRow row in DimFieldsDataGridView.SelectedRows)
            {
                if (IsDimFieldsDataRow(row)) return row;
            }

            return IsDimFieldsDataRow(DimFieldsDataGridView.CurrentRow) ? DimFieldsDataGridView.CurrentRow : null;
        }

        private static bool IsDimFieldsDataRow(DataGridViewRow row)
        {
            return row != null && !row.IsNewRow;
        }

        /// <summary>
        /// Only the sign of direction is used: 5 and 1 both look one row down. Off-grid or
        /// placeholder neighbours give -1.
        /// </summary>
        private int GetAdjacentDimFieldsRowIndex(int rowIndex, int direction)
        {
            if (DimFieldsDataGridView == null || direction == 0) return -1;

            var targetRowIndex = rowIndex + (direction < 0 ? -1 : 1);
            if (targetRowIndex < 0 || targetRowIndex >= DimFieldsDataGridView.Rows.Count) return -1;
            return IsDimFieldsDataRow(DimFieldsDataGridView.Rows[targetRowIndex]) ? targetRowIndex : -1;
        }

        private void QueueSelectDimFieldsRowWithoutCellEditor(int rowIndex)
        {
            if (DimFieldsDataGridView == null || DimFieldsDataGridView.IsDisposed) return;

            if (DimFieldsDataGridView.IsHandleCreated)
            {
                // Posted on the grid's own handle so it runs after the grid's pending input
                // handling.
                DimFieldsDataGridView.BeginInvoke((MethodInvoker)(() =>
                {
                    SelectDimFieldsRowWithoutCellEditor(rowIndex);
                }));
            }
            else
            {
                SelectDimFieldsRowWithoutCellEditor(rowIndex);
            }
        }

        /// <summary>
        /// Ends any edit and sets CurrentCell to null before selecting, so EditOnEnter has no
        /// current cell to open an editor on.
        /// </summary>
        private void SelectDimFieldsRowWithoutCellEditor(int rowIndex)
        {
            if (DimFieldsDataGridView == null ||
                rowIndex < 0 ||
                rowIndex >= DimFieldsDataGridView.Rows.Count ||
                !IsDimFieldsDataRow(DimFieldsDataGridView.Rows[rowIndex])) return;

            if (DimFieldsDataGridView.IsCurrentCellInEditMode)
            {
                DimFieldsDataGridView.EndEdit();
            }

            DimFieldsDataGridView.ClearSelection();
            DimFieldsDataGridView.CurrentCell = null;
            DimFieldsDataGridView.Rows[rowIndex].Selected = true;
        }

        /// <summary>
        /// Picks the row now at the removed index, or the last row, and steps up past the
        /// placeholder. Example: rows 0 to 2 plus the new row; deleting row 2 lands on the new row
        /// at 2 and steps to 1. Deleting the only data row leaves -1, so selection and current cell
        /// are cleared.
        /// </summary>
        private void SelectNearestDimFieldsGridRow(int removedRowIndex)
        {
            if (DimFieldsDataGridView == null) return;

            var targetRowIndex = Math.Min(removedRowIndex, DimFieldsDataGridView.Rows.Count - 1);
            while (targetRowIndex >= 0 && !IsDimFieldsDataRow(DimFieldsDataGridView.Rows[targetRowIndex]))
            {
                targetRowIndex--;
            }

            if (targetRowIndex >= 0)
            {
                SelectDimFieldsRowWithoutCellEditor(targetRowIndex);
            }
            else
            {
                DimFieldsDataGridView.ClearSelection();
                DimFieldsDataGridView.CurrentCell = null;
            }
        }

        private void DimFieldsDataGridView_Leave(object sender, EventArgs e)
        {
            // Posted so focus has settled before ContainsFocus is checked; when both this handler
            // and LostFocus fire, the second save finds nothing pending and returns.
            BeginInvoke((Action)(() => SaveCurrentDimFieldsChangesIfNeeded()));
        }

        private void DimFieldsDataGridView_LostFocus(object sender, EventArgs e)
        {
            BeginInvoke((Action)(() => SaveCurrentDimFieldsChangesIfNeeded()));
        }
        
        /// <summary>
        /// Without force, returns while focus is in the grid or the menu is open. It also needs an
        /// area code and a dictionary code, and otherwise keeps the pending flag set for a later
        /// try.
        /// </summary>
        private void SaveCurrentDimFieldsChangesIfNeeded(bool force = false)
        {
            if (IsDisposed || suppressDimFieldsEvents || !hasPendingDimFieldsChanges) return;
            if (!force && (DimFieldsDataGridView.ContainsFocus || isDimFieldsContextMenuOpen)) return;
            if (area == null || string.IsNullOrWhiteSpace(area.ObjCode) || string.IsNullOrWhiteSpace(currentDimFieldsDicCode)) return;

            // Ends the open edit so the editor's value is in the cell before the rows are read.
            if (DimFieldsDataGridView.IsCurrentCellInEditMode)
            {
                DimFieldsDataGridView.EndEdit();
            }

            var dicFields = BuildDicFieldsFromGrid();
            // When nothing really changed, the baseline is refreshed with a copy and the flag is
            // cleared without running an operation.
            if (AreDicFieldsEqual(currentDimFields, dicFields))
            {
                currentDimFields = CloneDicFieldsList(dicFields) ?? new List<MShDicField>();
                hasPendingDimFieldsChanges = false;
                return;
            }

            var operationManager = new MShOperationManager(
                Globals.ThisAddIn.RepositoryDev.registryOperations,
                null,
                Globals.ThisAddIn.RepositoryDev);
            var target = new MShOperationTarget
            {
                ObjectType = GetAreaLikeObjectTypeKey(),
                ObjectId = area.ObjCode,
                Scope = MShOperationTargetScope.WholeObject
            };
            // The payload pairs the dictionary code with the field list under Item1 and Item2, the
            // member names of a two-item tuple; a null list is sent as an empty array.
            var inputData = new JObject
            {
                ["dicFields"] = new JObject
                {
                    ["Item1"] = currentDimFieldsDicCode,
                    ["Item2"] = JToken.FromObject(dicFields ?? new List<MShDicField>())
                }
            };

            var result = operationManager.StartFromUi(
                MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(),
                target,
                inputData,
                "UI",
                null);

            // On success the baseline becomes a copy of what was saved. On failure the error is
            // shown and the flag stays set so a later trigger tries again; a cancelled or null
            // result also leaves the flag set.
            if (result != null && result.Success && !result.IsCancelled)
            {
                currentDimFields = CloneDicFieldsList(dicFields) ?? new List<MShDicField>();
                hasPendingDimFieldsChanges = false;
                NotifyDevelopmentOperationUiResult(MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(), result);
            }
            else if (result != null && !result.IsCancelled)
            {
                ShowOperationError(result);
            }
        }
    }
}
