/*
 * Presents one dictionary's values as editable rows of a DataGridView and writes accepted edits
 * straight back into the ZenviVoDicValue objects held in Dic.Values. DicValuesTable_FormatSet must
 * run first. It builds the columns and the ColumnIndexes map, which tells every other method
 * whether a column holds the code, an attribute, a hierarchy parent or a sort number. It also adds
 * a hidden last column in which each row keeps its bound value object. DicValuesTable_DVSet then
 * fills the rows, and after that grid events, clipboard paste and InsertRows all convert cell text
 * through TryConvertCellToStoredValue and store it through ApplyStoredValue. Change tracking is
 * shared state: OriginalSnapshots keeps the first copy of each edited loaded value,
 * SessionNewValues holds the values created here, and OldValues and NewValuesCode are rebuilt from
 * them after each change, while IsEvent is switched off whenever the code itself writes cells so
 * that only user edits reach the model.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using Newtonsoft.Json.Linq;

namespace ElveBex.Dictionary
{
    /// <summary>
    /// A DataGridView in which each row stands for one ZenviVoDicValue. Column layout, row bindings
    /// and change tracking all live in the fields below, and DicValuesTable_FormatSet resets them.
    /// </summary>
    class DicValuesTable2 : DataGridView
    {
        /// <summary>
        /// Model that supplies the other dictionaries named by attributes. It is read to build
        /// attribute combobox sources and to evaluate default and prefix filter expressions.
        /// </summary>
        private ZenviVoFullModel FModel;
        /// <summary>
        /// Dictionary being edited. Almost every method reads Dic.Values, AttrList or HierList, so
        /// nothing works before FormatSet assigns it.
        /// </summary>
        private ZenviVoDictionary Dic;

        //*********** Дополнительные данные для обработки информации в DataGridView

        public Dictionary<string, (string DefValue, int ColNumber)> DefFixedValues = new Dictionary<string, (string DefValue, int ColNumber)>(); // Обязательное название колонки равно ключу Словаря. Если значения нет, то значение ключа равно null, и колонка не заполняется

        /// <summary>
        /// Besides setting the code column's ReadOnly, this flag makes CreateNewDicValue ask
        /// Dic.GetAutoCode for a code with AutoCodePrefix. FormatSet sets it from DicShwValues.
        /// </summary>
        public bool IsAutoCode = false; // Флаг необходимости автоматической генереции кода (отвечает за ReadOnly в колонке Code)
        /// <summary>
        /// Consulted only when IsAutoCode is off: new values then get a code from Dic.GetAutoCode
        /// with TemporaryCodePrefix. This class reads it but never sets it.
        /// </summary>
        public bool IsTemporaryCodeMode = false;
        public string TemporaryCodePrefix = null;
        /// <summary>
        /// FormatSet takes it from the result of the prefix filter expression and leaves it null if
        /// that evaluation reports a nonzero error code.
        /// </summary>
        private string AutoCodePrefix = null; // Префикс генерации кода (если есть флаг автогенерации)

        /// <summary>
        /// One entry per working column, in column order. Item1 is the column group: 1 code, 2
        /// attribute, 3 hierarchy parent, 4 hierarchy sort number, 5 attribute that refers to this
        /// same dictionary. Item2 indexes AttrList for groups 2 and 5 and HierList for groups 3 and
        /// 4. Item4 and Item5 hold, per web resource, the import field name and the prefix added to
        /// imported text. The hidden reference column has no entry, so the list length equals
        /// NWrkColumns.
        /// </summary>
        public List<(int, int, int, List<string>, List<string>)> ColumnIndexes = new List<(int, int, int, List<string>, List<string>)>(); // Item3 - индекс таблицы ДВ для группы(если есть, если нет 0)
       
        /// <summary>
        /// Copy of ColumnIndexes.Count taken at the end of FormatSet; the combobox refresh loops
        /// run up to it.
        /// </summary>
        private int NColumnIndexes = 0;

        //*********** Переменные для редактирования комбобоксов

        private Dictionary<int, List<ZenviVoDicValue>> CmbsSource =
            new Dictionary<int, List<ZenviVoDicValue>>();

        //*********** Дополнительные процедуры для обработки информации в DataGridView

        public bool IsEvent = false;
        /// <summary>
        /// Filled only by RebuildValuesBeforeChanged, with clones of the OriginalSnapshots entries
        /// whose value now differs from its snapshot. An edit that the user undoes by hand
        /// therefore drops out of this list again.
        /// </summary>
        public List<ZenviVoDicValue> OldValues { get; private set; } = new List<ZenviVoDicValue>(); // Исходные словарные значения, которые мы модифицируем в таблице
        /// <summary>
        /// Rebuilt by RebuildNewValuesCode from SessionNewValues. It holds the non-blank codes of
        /// values created here that are still in Dic.Values, with no case-insensitive duplicates.
        /// </summary>
        public List<string> NewValuesCode { get; private set; } = new List<string>(); // Код только для новых значений

        // Скрытые системные колонки

        int NWrkColumns;
        /// <summary>
        /// Count of visible columns, kept by FormatSet; pasting whole rows requires the clipboard
        /// to carry exactly this many columns. NWrkColumns above is the index of the hidden column
        /// that holds each row's value object, and so it is also the number of working columns.
        /// </summary>
        int NTblColumnsVisible;

        /// <summary>
        /// Counts of attributes, hierarchies and web resources of Dic, taken in FormatSet.
        /// EnsureDicValueStructure resizes every value's AttrVals to NAttr and its HierLinks to
        /// NHier.
        /// </summary>
        int NAttr, NHier, NWebRes;

        //******** Словарные значения
        public List<ZenviVoDicValue> DicValuesWrk = null; // Могут быть только DicValues
        /// <summary>
        /// Grid index of the first plain text attribute column, or -1 when there is none. A value
        /// stored in that column is also copied into ValName.
        /// </summary>
        private int FirstTextAttr = -1;

        /// <summary>
        /// Set by DVSet: true when no index list is given; otherwise ShouldDisplayValue shows only
        /// the values in SelectedValues.
        /// </summary>
        bool ShowAllValues = true; // Флаг показа всех легких элементов
        /// <summary>
        /// Values added here by DVSet, by row materialization, by import or by a restore stay shown
        /// in a filtered view; deleting or removing a value takes it out again.
        /// </summary>
        HashSet<ZenviVoDicValue> SelectedValues = new HashSet<ZenviVoDicValue>();// значения, выбранные для показа
        /// <summary>
        /// Keyed by reference. CaptureOriginalValueIfNeeded adds a clone before the first change of
        /// a loaded value. Entries stay until FormatSet clears them, except those removed for
        /// transient values.
        /// </summary>
        Dictionary<ZenviVoDicValue, ZenviVoDicValue> OriginalSnapshots = new Dictionary<ZenviVoDicValue, ZenviVoDicValue>(); // исходные состояния значений, которые были в справочнике при заливке
        /// <summary>
        /// Membership here is what IsCreatedInCurrentSession tests, and it keeps these values out
        /// of snapshot tracking.
        /// </summary>
        HashSet<ZenviVoDicValue> SessionNewValues = new HashSet<ZenviVoDicValue>(); // Новые значения, созданные текущей сессией редактирования
        /// <summary>
        /// Raised while the code itself sets the combobox editor, so that DirtyStateChanged does
        /// not commit a half-set combobox value back into the cell.
        /// </summary>
        private bool IsComboBoxEditingControlSync = false;

        //*************** Словарные значения
        private long[] MaxSortNumb; // Индексы - индексы иерархий

        /// <summary>
        /// Only wires the grid events. The handlers do nothing useful until
        /// DicValuesTable_FormatSet has built the columns, and most of them return at once while
        /// IsEvent is false.
        /// </summary>
        public DicValuesTable2()  // конструктор
        {
            this.KeyDown += new KeyEventHandler(this.DicValuesTable_KeyDown);
            this.UserDeletingRow += new DataGridViewRowCancelEventHandler(this.DicValuesTable_UserDeletingRow);
            this.CellValueChanged += new DataGridViewCellEventHandler(this.DicValuesTable_CellValueChanged);
            this.DefaultValuesNeeded += new DataGridViewRowEventHandler(this.DicValuesTable_DefaultValuesNeeded);
            this.DataError += new DataGridViewDataErrorEventHandler(this.DicValuesTable_DataError);
            this.CellEndEdit += new DataGridViewCellEventHandler(this.DicValuesTable_CellEndEdit);
            this.CellValidating += new DataGridViewCellValidatingEventHandler(this.DicValuesTable_CellValidating);
            this.CurrentCellDirtyStateChanged += new EventHandler(this.DicValuesTable_CurrentCellDirtyStateChanged);
            this.EditingControlShowing += new DataGridViewEditingControlShowingEventHandler(this.DicValuesTable_EditingControlShowing);
            this.RowValidated += new DataGridViewCellEventHandler(this.DicValuesTable_RowValidated);
        }

        /// <summary>
        /// Commits comboboxes and checkboxes as soon as they turn dirty, so CellValueChanged and
        /// the model update follow each pick or click instead of waiting for the user to leave the
        /// cell. Text cells keep the normal commit at the end of the edit.
        /// </summary>
        private void DicValuesTable_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (!this.IsCurrentCellDirty) return;

            bool isComboBoxCell = this.CurrentCell is DataGridViewComboBoxCell;
            bool isCheckBoxCell = this.CurrentCell is DataGridViewCheckBoxCell;
            if (!isComboBoxCell && !isCheckBoxCell) return;
            // During a programmatic sync of the editor the pending change does not come from the
            // user, so it is left uncommitted.
            if (isComboBoxCell && this.IsComboBoxEditingControlSync) return;

            this.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        /// <summary>
        /// Prepares the combobox editor each time one is shown for a combobox cell.
        /// </summary>
        private void DicValuesTable_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            ComboBox comboBox = e.Control as ComboBox;
            if (comboBox == null || !(this.CurrentCell is DataGridViewComboBoxCell)) return;

            // The grid reuses its editing control, so each handler is removed before it is added.
            // Without the removal, every opening of a combobox cell would add one more
            // subscription.
            comboBox.SelectionChangeCommitted -= new EventHandler(ComboBoxEditingControl_SelectionChangeCommitted);
            comboBox.SelectionChangeCommitted += new EventHandler(ComboBoxEditingControl_SelectionChangeCommitted);
            comboBox.KeyDown -= new KeyEventHandler(ComboBoxEditingControl_KeyDown);
            comboBox.KeyDown += new KeyEventHandler(ComboBoxEditingControl_KeyDown);

            object currentValue = this.CurrentCell.Value;
            // Hierarchy parent cells may hold blank text or DBNull. These are turned into null
            // before the editor is synced, so an empty parent shows as no selection.
            if (this.CurrentCell.ColumnIndex >= 0
                && this.CurrentCell.ColumnIndex < this.ColumnIndexes.Count
                && this.ColumnIndexes[this.CurrentCell.ColumnIndex].Item1 == 3)
            {
                object normalizedParentCode = NormalizeHierarchyParentCode(currentValue);
                if (!ValuesEqual(currentValue, normalizedParentCode))
                {
                    // IsEvent is off while the normalized value is written, so CellValueChanged
                    // does not treat this cleanup as a user edit. The previous flag is restored
                    // even if the write throws.
                    bool previousIsEvent = this.IsEvent;
                    this.IsEvent = false;
                    try
                    {
                        this.CurrentCell.Value = normalizedParentCode;
                    }
                    finally
                    {
                        this.IsEvent = previousIsEvent;
                    }
                }

                currentValue = normalizedParentCode;
            }

            // Setting SelectedValue on the editor raises dirty-state changes, and this flag keeps
            // them from being committed.
            this.IsComboBoxEditingControlSync = true;
            try
            {
                SyncEditingComboWithCurrentCell(comboBox, currentValue);
            }
            finally
            {
                this.IsComboBoxEditingControlSync = false;
            }
        }

        /// <summary>
        /// Handles a pick that the user has committed in the combobox editor.
        /// </summary>
        private void ComboBoxEditingControl_SelectionChangeCommitted(object sender, EventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox == null) return;

            // The work is posted with BeginInvoke, so it runs after the combobox and the grid have
            // finished handling the selection; the IsDisposed check covers the control closing in
            // between. EndEdit then pushes the chosen code into the cell, and from there into the
            // model.
            this.BeginInvoke((Action)(() =>
            {
                if (this.IsDisposed) return;
                SyncEditingComboWithCurrentCell(comboBox, comboBox.SelectedValue);
                if (this.CurrentCell is DataGridViewComboBoxCell)
                {
                    this.EndEdit();
                    this.InvalidateCell(this.CurrentCell);
                    this.Update();
                }
            }));
        }

        /// <summary>
        /// Clears the current combobox cell, both the editor and the cell value, and reports
        /// whether there was such a cell. For a bound row with IsEvent on, the null is applied to
        /// the model at once through ApplyGridCellValue, so any exception from it reaches the
        /// caller. The commit and end of edit run with the sync flag raised, so DirtyStateChanged
        /// stays out of them.
        /// </summary>
        private bool ClearCurrentComboBoxValue(ComboBox comboBox = null)
        {
            if (!(this.CurrentCell is DataGridViewComboBoxCell)
                || this.CurrentCell.RowIndex < 0
                || this.CurrentCell.ColumnIndex < 0)
            {
                return false;
            }

            this.IsComboBoxEditingControlSync = true;
            try
            {
                if (comboBox != null && !comboBox.IsDisposed)
                {
                    comboBox.SelectedIndex = -1;
                    comboBox.Text = string.Empty;
                }

                this.CurrentCell.Value = null;
                if (this.IsEvent
                    && this.CurrentCell.RowIndex >= 0
                    && this.CurrentCell.ColumnIndex >= 0
                    && this.CurrentCell.ColumnIndex < this.NWrkColumns
                    && this.GetRowDicValue(this.CurrentCell.RowIndex) != null)
                {
                    this.ApplyGridCellValue(this.CurrentCell.RowIndex, this.CurrentCell.ColumnIndex);
                }

                this.CommitEdit(DataGridViewDataErrorContexts.Commit);
                this.EndEdit();
                this.InvalidateCell(this.CurrentCell);
                this.Update();
            }
            finally
            {
                this.IsComboBoxEditingControlSync = false;
            }

            return true;
        }

        /// <summary>
        /// Delete or Backspace inside an open combobox editor clears the cell. The key is swallowed
        /// only when a combobox cell was actually cleared.
        /// </summary>
        private void ComboBoxEditingControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Delete && e.KeyCode != Keys.Back) return;
            if (this.ClearCurrentComboBoxValue(sender as ComboBox))
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Makes the editor show the given cell value. Null, DBNull or empty text means no
        /// selection and no text; anything else is matched through SelectedValue against the
        /// ValueMember codes.
        /// </summary>
        private static void SyncEditingComboWithCurrentCell(ComboBox comboBox, object currentValue)
        {
            if (comboBox == null || comboBox.IsDisposed) return;

            try
            {
                if (currentValue == null || currentValue == DBNull.Value || string.IsNullOrEmpty(Convert.ToString(currentValue)))
                {
                    comboBox.SelectedIndex = -1;
                    comboBox.Text = string.Empty;
                    return;
                }

                // If setting SelectedValue throws, the editor is left as it is and the exception
                // goes no further.
                comboBox.SelectedValue = currentValue;
            }
            catch
            {
            }
        }

        /// <summary>
        /// After an edit of the code column, the cell text is replaced by its NormalizeCode form,
        /// and blank text becomes null. With IsEvent on, this write raises CellValueChanged again;
        /// a code that is already stored makes ApplyCodeValue return false.
        /// </summary>
        private void DicValuesTable_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            if (e.ColumnIndex == 0)
            {
                DataGridViewCell CodeCell = this[0, e.RowIndex];
                if (CodeCell != null) CodeCell.Value = NormalizeCode(CodeCell.Value);
            }
        }


        /// <summary>
        /// Blocks leaving a cell of a bound row whose text cannot be stored. That covers conversion
        /// errors, a code already used by another value, and a hierarchy parent that is missing,
        /// outside the hierarchy, the value itself or part of a cycle. Rows not yet bound to a
        /// value are not checked here, and nothing is checked while IsEvent is off.
        /// </summary>
        private void DicValuesTable_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (!IsEvent || e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex >= NWrkColumns) return;

            ZenviVoDicValue dv = GetRowDicValue(e.RowIndex);
            if (dv == null) return;

            object normalizedValue;
            string errorMessage;

            if (!TryConvertCellToStoredValue(e.ColumnIndex, e.FormattedValue, out normalizedValue, out errorMessage))
            {
                DraroTro.ZenviVoMessage.ZenviVoError(7012, errorMessage, "ERROR");
                e.Cancel = true;
                return;
            }

            // Code text is checked in its normalized form, which is the same form ApplyCodeValue
            // will store.
            if (ColumnIndexes[e.ColumnIndex].Item1 == 1)
            {
                string newCode = Convert.ToString(normalizedValue);
                if (!ValidateCodeCandidate(dv, newCode, out errorMessage))
                {
                    DraroTro.ZenviVoMessage.ZenviVoError(7013, errorMessage, "ERROR");
                    e.Cancel = true;
                }
            }
            else if (ColumnIndexes[e.ColumnIndex].Item1 == 3)
            {
                // The FormattedValue of a combobox cell is its shown text, not the code. The code
                // is therefore taken from the open editor first, then from the cell, and only then
                // from FormattedValue.
                string parentCode = GetHierarchyParentCodeForValidation(e.RowIndex, e.ColumnIndex, normalizedValue);
                if (!ValidateHierarchyParent(dv, ColumnIndexes[e.ColumnIndex].Item2, parentCode, out errorMessage))
                {
                    DraroTro.ZenviVoMessage.ZenviVoError(7015, errorMessage, "ERROR");
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Handles grid data errors. An ArgumentException in a combobox column is repaired by
        /// writing back the value stored in the row's bound object, or null for an unbound row.
        /// Every other error is only kept from being thrown.
        /// </summary>
        private void DicValuesTable_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && this.Columns[e.ColumnIndex] is DataGridViewComboBoxColumn)
            {
                if (e.Exception is ArgumentException)
                {
                    ZenviVoDicValue dv = GetRowDicValue(e.RowIndex);
                    if (dv != null)
                    {
                        bool prevIsEvent = IsEvent;
                        IsEvent = false;
                        try
                        {
                            object storedValue = GetStoredValueFromDicValue(dv, e.ColumnIndex);
                            this.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = GetDisplayValueForColumn(e.ColumnIndex, storedValue);
                        }
                        finally
                        {
                            IsEvent = prevIsEvent;
                        }
                    }
                    else this.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = null;
                    e.Cancel = true;
                    e.ThrowException = false;
                    return;
                }
            }
            e.ThrowException = false;
        }

        /// <summary>
        /// Nothing is filled here. Defaults for new values are applied when a row is turned into a
        /// value, through CreateNewDicValue and ApplyDefaultValuesToNewValue.
        /// </summary>
        private void DicValuesTable_DefaultValuesNeeded(object sender, DataGridViewRowEventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds the grid's columns for Dic and resets all session tracking; DVSet has to run
        /// afterwards to add rows. Columns come in this order: the code, one column per attribute,
        /// a parent column and a sort number column per hierarchy, and last the hidden ListItemRef
        /// column. The counter i tracks the grid index of each column, so DefFixedValues records
        /// where each default belongs. A null DicShwValues shows every column of visible type and
        /// sets no defaults, and IsRelDimRfresh loads referenced dictionaries that are not yet
        /// loaded.
        /// </summary>
        public void DicValuesTable_FormatSet(ZenviVoFullModel FModel, ZenviVoDictionary Dic, ZenviVoDimAddValuesParameters DicShwValues, bool IsRelDimRfresh = false)
        {
            int ErrCode = 0;
            string ErrMessage = null;
            DraroTro.ZenviVoError Err = new DraroTro.ZenviVoError { ErrCode = 0 };

            this.FModel = FModel;
            this.Dic = Dic;
            
            NAttr = Dic.AttrList.Count(); // количество атрибутов
            NHier = Dic.HierList.Count(); // сколько всего иерархий
            MaxSortNumb = new long[NHier]; // количество иерархий по индексам для расчета максимальной сортировки
            NWebRes = Dic.WebResourcesDB.Count();

            DataGridViewTextBoxColumn CodeCol;
            DataGridViewComboBoxColumn AttrCol;
            DataGridViewCheckBoxColumn BoolCol;

            /* Формирование всех колонок и задание свойств колонок */

            ZenviVoDictionary d;
            int i = 0; // счетчик прочитанных данных
            
            // Values get their AttrVals and HierLinks resized to the current attribute and
            // hierarchy counts before anything reads them.
            EnsureDictionaryStructure();
            OldValues = new List<ZenviVoDicValue>();
            NewValuesCode = new List<string>();

            // IsEvent stays off until the end, so nothing added here reaches the model through
            // events.
            IsEvent = false;
            this.SuspendLayout();
            // The sort counters are seeded here from all existing values, so new values created
            // later get numbers above any stored one.
            RecalculateMaxSortNumbers();
            Columns.Clear();
            ColumnIndexes.Clear();
            DefFixedValues.Clear();
            CmbsSource.Clear();
            // Snapshots and session values from an earlier setup are dropped, so change tracking
            // starts fresh from the current state of the values.
            OriginalSnapshots.Clear();
            SessionNewValues.Clear();
            AutoCodePrefix = null;
            IsAutoCode = DicShwValues != null && DicShwValues.IsAutoCode;
            // Отдельно вручную добавляем колонку и описываем параметры автокода для данного справочника !!! здесь также автоматическая генерация кода
            NTblColumnsVisible = 0; // всего колонок в таблице

            CodeCol = new System.Windows.Forms.DataGridViewTextBoxColumn();
            {
                CodeCol.HeaderText = "Код";
                CodeCol.ReadOnly = IsAutoCode;
                CodeCol.Name = "CodeDV";
                CodeCol.MinimumWidth = 6;
                CodeCol.Width = 125;
                Columns.Add(CodeCol);
                // Добавляем колонку таблицы
                ColumnIndexes.Add((1, 0, 0, Dic.WebResourcesDB.Select(wr => wr.WebResponseFieldNameKeyCode).ToList(), Dic.WebResourcesDB.Select(wr => wr.WebResponsePrefixKeyCode).ToList()));
                // The prefix expression is evaluated against a selection of this dictionary. Err
                // carries the outcome, and a nonzero ErrCode leaves AutoCodePrefix null.
                if ((DicShwValues != null) && DicShwValues.IsAutoCode && DicShwValues.AutoCodePrefix != null)
                {
                    ZenviVoSelection Sel = new ZenviVoSelection(Dic.ObjCode, new SelectionRule());
                    Sel.limit(FModel, true, null);
                    DicShwValues.AutoCodePrefix.FilterExpressionInit(FModel, new ZENVIVOData.ZENVIVOIncomeDics(FModel, new List<ZenviVoSelection> { Sel }, (null, null), (null, null)), Err, true);
                    AutoCodePrefix = Err.ErrCode == 0
                        ? Convert.ToString(DicShwValues.AutoCodePrefix.Result())
                        : null;
                }
                // The code column gets a DefFixedValues entry with no default value;
                // ApplyDefaultValuesToNewValue skips the CODE key.
                DefFixedValues["CODE"] = (null, i);
                CodeCol.Visible = DicShwValues == null || DicShwValues.IsCodeVisible;
                if (CodeCol.Visible) NTblColumnsVisible++;
                i++;
            }

            FirstTextAttr = -1;

            for (int j = 0; j < Dic.AttrList.Count(); j++)
            {
                DraroTro.ZenviVoObjectAttributeHierarchy Attr = Dic.AttrList[j];

                // Attributes absent from the AttrValues map, and all attributes when DicShwValues
                // is null, get no edit flag and no filter. Their visibility then depends only on
                // DicShwValues being null.
                if (DicShwValues == null || !DicShwValues.AttrValues.TryGetValue(Attr.ObjCode, out (bool Edit, ZenviVoFilterExpression Filter) AttributeInfo)) AttributeInfo = (false, null);

                // An attribute that names a known dictionary becomes a combobox of that
                // dictionary's non-deleted values, keyed by code and shown by name. When that
                // dictionary is Dic itself, the column is group 5, and ParentComboboxesRefresh
                // later rebuilds its item list from the active values of Dic.
                if (Attr.DicCode != null && FModel.Model.Dictionaries.TryGetValue(Attr.DicCode, out d)) // Это таблица
                {
                    if (IsRelDimRfresh && !d.IsLoaded)
                    {
                        ErrCode = d.Load(FModel.Model.Vers.ValCode, out ErrMessage);
                        if (ErrCode != 0) { DraroTro.ZenviVoMessage.ZenviVoError(ErrCode, ErrMessage, "ERROR"); }
                    }
                    AttrCol = new System.Windows.Forms.DataGridViewComboBoxColumn();
                    {
                        AttrCol.HeaderText = Attr.ObjName;
                        // The item list is a list taken now. Group 2 columns are not among those
                        // that ParentComboboxesRefresh rebuilds.
                        AttrCol.DataSource =  d.Values.Where(v => v.State != ZenviVoDicValue.DicValueState.Deleted).ToList();
                        AttrCol.ValueMember = "ValCode";
                        AttrCol.DisplayMember = "ValName";
                        // Attributes with ObjType 0 are never shown, whatever DicShwValues says.
                        AttrCol.Visible = ((DicShwValues == null || AttributeInfo.Edit) && (Attr.ObjType != 0)); if (AttrCol.Visible) NTblColumnsVisible++;
                        // если таблица, то она всегда редактируема
                        AttrCol.ReadOnly = false; AttrCol.Name = "ATTR_" + Attr.ObjCode;
                        AttrCol.MinimumWidth = 6; AttrCol.Width = 250;
                        Columns.Add(AttrCol);
                        // Добавляем колонку таблицы
                        ColumnIndexes.Add((Dic.ObjCode.Equals(d.ObjCode) ? 5 : 2, j, ResolveTableIndex(Attr.ObjTableName), DraroTro.DefaultFunctions.FieldNamesParse(Attr.WebResponseFieldName, NWebRes), null));
                    }
                }
                else if (Attr.ObjectValType != null && Attr.ObjectValType.Equals("BOOL", StringComparison.OrdinalIgnoreCase))
                {
                    // BOOL attributes get a three-state checkbox, so an unset value (null) shows
                    // differently from false.
                    BoolCol = new DataGridViewCheckBoxColumn();
                    {
                        BoolCol.HeaderText = Attr.ObjName;
                        BoolCol.ThreeState = true;
                        BoolCol.Visible = ((DicShwValues == null || AttributeInfo.Edit) && (Attr.ObjType != 0)); if (BoolCol.Visible) NTblColumnsVisible++;
                        BoolCol.ReadOnly = false; BoolCol.Name = "ATTR_" + Attr.ObjCode;
                        BoolCol.MinimumWidth = 6; BoolCol.Width = 80;
                        Columns.Add(BoolCol);
                        ColumnIndexes.Add((2, j, ResolveTableIndex(Attr.ObjTableName), DraroTro.DefaultFunctions.FieldNamesParse(Attr.WebResponseFieldName, NWebRes), DraroTro.DefaultFunctions.FieldNamesParse(Attr.WebResponsePrefix, NWebRes)));
                    }
                }
                else
                {
                    // Only the first plain text attribute is remembered; later ones leave
                    // FirstTextAttr as it is.
                    FirstTextAttr = FirstTextAttr >= 0 ? FirstTextAttr : i;
                    CodeCol = new System.Windows.Forms.DataGridViewTextBoxColumn(); // отдельная колонка для каждого атрибута
                    {
                        CodeCol.HeaderText = Attr.ObjName;
                        CodeCol.Visible = ((DicShwValues == null || AttributeInfo.Edit) && (Attr.ObjType != 0)); if (CodeCol.Visible) NTblColumnsVisible++;
                        CodeCol.ReadOnly = false; CodeCol.Name = "ATTR_" + Attr.ObjCode;
                        CodeCol.MinimumWidth = 6; CodeCol.Width = 250;
                        CodeCol.ValueType = typeof(string);
                        Columns.Add(CodeCol);
                        ColumnIndexes.Add((2, j, ResolveTableIndex(Attr.ObjTableName), DraroTro.DefaultFunctions.FieldNamesParse(Attr.WebResponseFieldName, NWebRes), DraroTro.DefaultFunctions.FieldNamesParse(Attr.WebResponsePrefix, NWebRes)));
                    }
                }

                // A filter expression on the attribute supplies a default for new values. The
                // default is stored only if the expression evaluates without an error code and to
                // a non-null result.
                if (AttributeInfo.Filter != null )
                {
                    // Err is shared with the prefix expression above, so its code is cleared
                    // before each evaluation.
                    Err.ErrCode = 0;
                    AttributeInfo.Filter.FilterExpressionInit(FModel, new ZENVIVOData.ZENVIVOIncomeDics(FModel, new List<ZenviVoSelection>(), (null, null), (null, null)), Err, true);
                    object ob = AttributeInfo.Filter.Result();
                    if (Err.ErrCode == 0 && ob != null) DefFixedValues["ATTR_" + Attr.ObjCode] = (Convert.ToString(ob), i);
                }

                i++;
            }

            for (int j = 0; j < Dic.HierList.Count(); j++)
            {
                DraroTro.ZenviVoObjectAttributeHierarchy Attr = Dic.HierList[j];

                // Each hierarchy may bring a default parent: through Dflt, looked up with
                // Dic.GetDicVal when its first item is 0 or more, or else through Expr. Dflt takes
                // priority when both are present.
                if (DicShwValues == null || !DicShwValues.HierParents.TryGetValue(Attr.ObjCode, out (bool Edt, (int, string) Dflt, ZenviVoData Expr) Info)) Info = (false, (-1,null),null);

                // The parent column's items are not set here; ParentComboboxesRefresh fills them
                // with the values that belong to this hierarchy.
                AttrCol = new System.Windows.Forms.DataGridViewComboBoxColumn();
                {
                    AttrCol.HeaderText = "Родитель (" + Attr.ObjName + ")";
                    AttrCol.ValueMember = "ValCode";
                    AttrCol.DisplayMember = "ValName";
                    AttrCol.Visible = DicShwValues == null || Info.Edt; if (AttrCol.Visible) NTblColumnsVisible++;
                    AttrCol.ReadOnly = false; AttrCol.Name = "HIER_"+Attr.ObjCode;
                    AttrCol.MinimumWidth = 6; AttrCol.Width = 250;
                    Columns.Add(AttrCol);
                    ColumnIndexes.Add((3, j, ResolveTableIndex(Attr.ObjTableName), DraroTro.DefaultFunctions.FieldNamesParse(Attr.WebResponseFieldName, NWebRes), DraroTro.DefaultFunctions.FieldNamesParse(Attr.WebResponsePrefix, NWebRes)));

                    if (Info.Dflt.Item1 >= 0)
                    {
                        ZenviVoDicValue dv = Dic.GetDicVal(Info.Dflt);
                        if (dv != null) DefFixedValues["HIER_" + Attr.ObjCode] = (dv.ValCode, i);
                    }
                    else if (Info.Expr != null)
                    {
                        object ob = Info.Expr.GetValue();
                        if (ob != null)
                        {
                            DefFixedValues["HIER_" + Attr.ObjCode] = (Convert.ToString(ob), i);
                        }
                    }
                }
                // i moves here from the parent column to the sort number column. The parent
                // default above was recorded with the earlier index.
                i++;
                CodeCol = new System.Windows.Forms.DataGridViewTextBoxColumn();
                {
                    CodeCol.HeaderText = "Номер сортировки (" + Attr.ObjName + ")";
                    CodeCol.Visible = DicShwValues == null || Info.Edt; if (CodeCol.Visible) NTblColumnsVisible++;
                    CodeCol.ReadOnly = false; CodeCol.Name = "SORTNUMB_" + Attr.ObjCode;
                    CodeCol.MinimumWidth = 6; CodeCol.Width = 250;
                    CodeCol.ValueType = typeof(string);
                    Columns.Add(CodeCol);
                }
                i++;
                // The sort column's ColumnIndexes entry is added after the column itself, so list
                // position still equals column index. It has no prefix list, so imported sort
                // numbers are taken as they come.
                ColumnIndexes.Add((4, j, ResolveTableIndex(Attr.ObjTableName), DraroTro.DefaultFunctions.FieldNamesParse(Attr.WebResponseFieldNameSNumb, NWebRes), null));

            }

            // This last column stays hidden and holds the ZenviVoDicValue bound to each row.
            // GetRowDicValue and SetRowDicValue address it as column NWrkColumns.
            CodeCol = new System.Windows.Forms.DataGridViewTextBoxColumn()
            {
                HeaderText = "Ссылка",
                Visible = false,
                ReadOnly = false,
                Name = "ListItemRef",
                MinimumWidth = 6,
                Width = 250
            };
            Columns.Add(CodeCol);
            i++;

            NColumnIndexes = ColumnIndexes.Count();
            // Every column before the hidden one is a working column. Example: 2 attributes and 1
            // hierarchy give code + 2 + 2 + hidden = 6 columns, so NWrkColumns is 5.
            NWrkColumns = ColumnCount - 1;   // обрезаем все справочные колонки

            this.ResumeLayout();
            IsEvent = true;
        }

        // Загрузка ВСЕХ значений справочника или отдельных записей
        public void DicValuesTable_DVSet(List<int> DValInds)
        {
            int row;
            ZenviVoDicValue dv;

            // Row writes here must not reach the model, so IsEvent stays off until the rows and
            // the combobox sources are in place.
            IsEvent = false;
            EnsureDictionaryStructure();
            // A null list shows every non-deleted value. Otherwise only the listed indexes of
            // Dic.Values are shown: out-of-range indexes are skipped, and deleted values are not
            // shown, although they still join SelectedValues.
            ShowAllValues = DValInds == null;
            SelectedValues.Clear();

            if (ShowAllValues)
            {
                DicValuesWrk = Dic.Values.Where(ShouldDisplayValue).ToList();
            }
            else
            {
                DicValuesWrk = new List<ZenviVoDicValue>();

                foreach (int ind in DValInds)
                {
                    if (ind < 0 || ind >= Dic.Values.Count) continue;

                    dv = Dic.Values[ind];
                    EnsureDicValueStructure(dv, false);
                    SelectedValues.Add(dv);
                    if (ShouldDisplayValue(dv)) DicValuesWrk.Add(dv);
                }
            }

            Rows.Clear();

            foreach (ZenviVoDicValue d in DicValuesWrk)
            {
                // Each row is bound to its value before it is filled, so GetRowDicValue works on
                // the row from the start.
                row = Rows.Add();
                SetRowDicValue(row, d);
                FillRowFromValue(row, d);
            }
                
            // Hierarchy and self-reference combos get their item lists only after all rows exist.
            ParentComboboxesRefresh();
            IsEvent = true;
        }

        /// <summary>
        /// A row that holds typed or pasted data but is not yet bound to a value becomes a new
        /// dictionary value when the user leaves it, provided at least one working cell holds data.
        /// On failure the message is shown, and MaterializeRowFromGrid has already undone its
        /// partial work.
        /// </summary>
        private void DicValuesTable_RowValidated(object sender, DataGridViewCellEventArgs e)
        {
            if (!IsEvent || Dic == null || e.RowIndex < 0 || e.RowIndex >= Rows.Count) return;

            DataGridViewRow row = Rows[e.RowIndex];
            if (row == null || row.IsNewRow || GetRowDicValue(e.RowIndex) != null
                || !RowContainsCommittedData(e.RowIndex)) return;

            try
            {
                MaterializeRowFromGrid(e.RowIndex);
            }
            catch (Exception ex)
            {
                DraroTro.ZenviVoMessage.ZenviVoError(7015, ex.Message, "ERROR");
            }
        }

        /// <summary>
        /// A value with New state and no loaded code is taken out of Dic.Values entirely. Any other
        /// value is snapshotted and marked Deleted, so the deletion shows up in OldValues. Either
        /// way the value leaves the working and selected lists.
        /// </summary>
        private void DicValuesTable_UserDeletingRow(object sender, DataGridViewRowCancelEventArgs e)
        {
            if (!IsEvent || e.Row == null || e.Row.Index < 0) return;

            ZenviVoDicValue dv = GetRowDicValue(e.Row.Index);
            if (dv == null) return;

            if (IsTransientNewValue(dv))
            {
                Dic.Values.Remove(dv);
                SessionNewValues.Remove(dv);
                RebuildNewValuesCode();
                RemoveOriginalSnapshot(dv);
            }
            else
            {
                CaptureOriginalValueIfNeeded(dv);
                dv.State = ZenviVoDicValue.DicValueState.Deleted;
                RebuildValuesBeforeChanged();
            }

            DicValuesWrk.Remove(dv);
            SelectedValues.Remove(dv);
            // The combobox sources are rebuilt later through BeginInvoke, after the grid has
            // removed the row, so the deleted value drops out of the parent lists.
            BeginInvoke((Action)ParentComboboxesRefresh);
        }

        /// <summary>
        /// True when any working cell of a real row holds a value as TryGetExplicitCellValue counts
        /// it.
        /// </summary>
        private bool RowContainsCommittedData(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= Rows.Count) return false;
            DataGridViewRow row = Rows[rowIndex];
            if (row == null || row.IsNewRow) return false;

            for (int col = 0; col < NWrkColumns; col++)
            {
                if (TryGetExplicitCellValue(rowIndex, col, out _)) return true;
            }

            return false;
        }

        /// <summary>
        /// Reads one working cell and says whether it holds a value the user gave. DBNull and null
        /// never count, a BOOL attribute counts for any non-null value including false, and other
        /// columns need text that is not just whitespace. Example: a cell holding "  " counts as
        /// empty, while a checkbox set to false counts as filled.
        /// </summary>
        private bool TryGetExplicitCellValue(int rowIndex, int colIndex, out object explicitValue)
        {
            explicitValue = null;
            if (rowIndex < 0 || rowIndex >= Rows.Count || colIndex < 0 || colIndex >= NWrkColumns) return false;

            object formattedValue = Rows[rowIndex].Cells[colIndex].Value;
            if (formattedValue == DBNull.Value) formattedValue = null;
            if (formattedValue == null) return false;

            int groupIndex = ColumnIndexes[colIndex].Item1;
            if (groupIndex == 2)
            {
                int attrIndex = ColumnIndexes[colIndex].Item2;
                if (attrIndex >= 0 && attrIndex < Dic.AttrList.Count)
                {
                    string valType = Dic.AttrList[attrIndex].ObjectValType;
                    if (!string.IsNullOrEmpty(valType)
                        && valType.Equals("BOOL", StringComparison.OrdinalIgnoreCase))
                    {
                        explicitValue = formattedValue;
                        return true;
                    }
                }
            }

            string text = Convert.ToString(formattedValue);
            if (string.IsNullOrWhiteSpace(text)) return false;

            explicitValue = formattedValue;
            return true;
        }

        /// <summary>
        /// Turns an unbound row into a new dictionary value and returns it. It returns the value
        /// already bound if there is one, and null for the new row or a row without data. The value
        /// is created with defaults, registered in Dic.Values and the session lists, and bound to
        /// the row before the cells are applied, because applying a code may swap the binding to a
        /// restored deleted value.
        /// </summary>
        private ZenviVoDicValue MaterializeRowFromGrid(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= Rows.Count) return null;
            DataGridViewRow row = Rows[rowIndex];
            if (row == null || row.IsNewRow) return null;

            ZenviVoDicValue existing = GetRowDicValue(rowIndex);
            if (existing != null) return existing;
            if (!RowContainsCommittedData(rowIndex)) return null;

            ZenviVoDicValue dv = CreateNewDicValue();
            Dic.Values.Add(dv);
            SessionNewValues.Add(dv);
            RebuildNewValuesCode();

            if (!DicValuesWrk.Contains(dv)) DicValuesWrk.Add(dv);
            SelectedValues.Add(dv);
            SetRowDicValue(rowIndex, dv);
            ZenviVoDicValue createdValue = dv;

            // IsEvent is off while the cells are applied, so the row refills do not call back into
            // CellValueChanged.
            bool previousIsEvent = IsEvent;
            IsEvent = false;
            try
            {
                for (int col = 0; col < NWrkColumns; col++)
                {
                    // Only cells that hold data are applied, so the defaults from
                    // CreateNewDicValue survive in columns the user left empty.
                    if (!TryGetExplicitCellValue(rowIndex, col, out object explicitValue)) continue;

                    object normalizedValue;
                    string errorMessage;
                    if (!TryConvertCellToStoredValue(col, explicitValue, out normalizedValue, out errorMessage))
                        throw new InvalidOperationException(errorMessage);

                    ApplyStoredValue(dv, rowIndex, col, normalizedValue);
                    // ApplyCodeValue may have merged the new value into a deleted one with the
                    // same code and rebound the row. In that case the later columns go to that
                    // restored value.
                    dv = GetRowDicValue(rowIndex) ?? dv;
                }

                FillRowFromValue(rowIndex, dv);
            }
            catch
            {
                // On failure the created item is taken out of every list and the row is unbound;
                // a restored deleted item stays bound and its row is repainted. Then the exception
                // goes on to the caller, which reports it.
                if (ReferenceEquals(dv, createdValue))
                {
                    if (Dic.Values.Contains(dv)) Dic.Values.Remove(dv);
                    DicValuesWrk.Remove(dv);
                    SelectedValues.Remove(dv);
                    SessionNewValues.Remove(dv);
                    RebuildNewValuesCode();
                    SetRowDicValue(rowIndex, null);
                }
                else FillRowFromValue(rowIndex, dv);
                throw;
            }
            finally
            {
                IsEvent = previousIsEvent;
            }

            // The combos are rebuilt because the new value may now be a selectable parent.
            ParentComboboxesRefresh();
            return dv;
        }

        /// <summary>
        /// Pushes a user edit of a visible working cell of a bound row into its value. Cells in
        /// hidden columns are not applied here, and unbound rows wait for RowValidated.
        /// </summary>
        private void DicValuesTable_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (!IsEvent || DicValuesWrk == null || e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex >= NWrkColumns)
                return;
            if (!this[e.ColumnIndex, e.RowIndex].Visible) return;

            ZenviVoDicValue dv = GetRowDicValue(e.RowIndex);
            if (dv == null) return;

            try
            {
                ApplyGridCellValue(e.RowIndex, e.ColumnIndex);

                // Code, parent and self-reference edits change what the parent combos must list.
                // The rebuild is posted with BeginInvoke, so the column data sources are not
                // replaced while the grid is still raising this event.
                if (ColumnIndexes[e.ColumnIndex].Item1 == 1 || ColumnIndexes[e.ColumnIndex].Item1 == 3 || ColumnIndexes[e.ColumnIndex].Item1 == 5) BeginInvoke((Action)RefreshParentComboboxesPreserveValues);
            }
            catch (Exception ex)
            {
                // When storing fails, the error is shown and the whole row is rewritten from the
                // value, which replaces the rejected text.
                DraroTro.ZenviVoMessage.ZenviVoError(7014, ex.Message, "ERROR");
                bool previousIsEvent = IsEvent;
                IsEvent = false;
                FillRowFromValue(e.RowIndex, dv);
                IsEvent = previousIsEvent;
            }
        }

        /// <summary>
        /// Converts the cell's current value and stores it. A conversion error is thrown as an
        /// InvalidOperationException for the caller to report.
        /// </summary>
        private void ApplyGridCellValue(int row, int col)
        {
            ZenviVoDicValue dv = GetRowDicValue(row);
            if (dv == null) return;

            object normalizedValue;
            string errorMessage;
            if (!TryConvertCellToStoredValue(col, this[col, row].Value, out normalizedValue, out errorMessage))
                throw new InvalidOperationException(errorMessage);

            ApplyStoredValue(dv, row, col, normalizedValue);
        }

        /// <summary>
        /// Stores one converted value into the part of dv chosen by the column group. When
        /// something actually changed, it marks the column's table as changed, resets the state if
        /// the value is back to its snapshot, and rebuilds OldValues and NewValuesCode. row may be
        /// -1 when no grid row is involved, as for defaults.
        /// </summary>
        private void ApplyStoredValue(ZenviVoDicValue dv, int row, int col, object normalizedValue)
        {
            int groupIndex = ColumnIndexes[col].Item1;
            int colIndex = ColumnIndexes[col].Item2;
            int tableIndex = ColumnIndexes[col].Item3;
            List<string> wsIndex = ColumnIndexes[col].Item5;
            bool changed = false;

            switch (groupIndex)
            {
                case 1:
                    changed = ApplyCodeValue(dv, row, Convert.ToString(normalizedValue));
                    // Every table of the value is keyed by its code, so a code change marks them
                    // all (table 0 below): each row is closed off and inserted under the new code.
                    if (changed) for (int t = 1; t < Dic.AddDvTables.Count; t++) MarkValueChanged(dv, t);
                    break;
                case 2:
                case 5:
                    // Attribute values are compared before writing, so retyping the same value
                    // neither snapshots nor marks the value.
                    EnsureDicValueStructure(dv, false);
                    if (!ValuesEqual(dv.AttrVals[colIndex], normalizedValue))
                    {
                        CaptureOriginalValueIfNeeded(dv);
                        dv.AttrVals[colIndex] = normalizedValue;
                        // Editing the first text attribute also renames the value.
                        if (col == FirstTextAttr) dv.ValName = Convert.ToString(normalizedValue);
                        changed = true;
                    }
                    break;
                case 3:
                    EnsureDicValueStructure(dv, false);
                    {
                        // The parent must pass the same checks as in CellValidating, since import
                        // and paste also come through here; the existing sort number is kept.
                        string newParentCode = NormalizeHierarchyParentCode(normalizedValue);
                        string hierarchyValidationError;
                        if (!ValidateHierarchyParent(dv, colIndex, newParentCode, out hierarchyValidationError))
                            throw new InvalidOperationException(hierarchyValidationError);

                        (bool Use, string Parent, long SortNumb) currentHierLink = dv.HierLinks[colIndex];
                        (bool Use, string Parent, long SortNumb) newHierLink =
                            BuildHierLink(newParentCode, currentHierLink.SortNumb);

                        if (!HierLinkEquals(currentHierLink, newHierLink))
                        {
                            CaptureOriginalValueIfNeeded(dv);
                            dv.HierLinks[colIndex] = newHierLink;
                            changed = true;
                        }
                        break;
                    }
                case 4:
                    EnsureDicValueStructure(dv, false);
                    {
                        // Null means an empty cell and becomes 0. A negative number sets Use to
                        // false through BuildHierLink, and the value then drops out of this
                        // hierarchy's parent lists.
                        long newSort = normalizedValue == null ? 0L : Convert.ToInt64(normalizedValue);
                        (bool Use, string Parent, long SortNumb) currentHierLink = dv.HierLinks[colIndex];
                        (bool Use, string Parent, long SortNumb) newHierLink =
                            BuildHierLink(currentHierLink.Parent, newSort);

                        if (!HierLinkEquals(currentHierLink, newHierLink))
                        {
                            CaptureOriginalValueIfNeeded(dv);
                            dv.HierLinks[colIndex] = newHierLink;
                            changed = true;
                        }
                        break;
                    }
            }

            if (changed)
            {
                // The table bit is set first, and then NormalizeStateAgainstOriginal runs; it may
                // overwrite State with the snapshot's state when the value again equals its
                // original.
                MarkValueChanged(dv, tableIndex);
                NormalizeStateAgainstOriginal(dv);
                RebuildValuesBeforeChanged();
                RebuildNewValuesCode();
            }
        }

        /// <summary>
        /// Changes the code of dv and returns false if the normalized code is unchanged. A
        /// transient new value given the code of a deleted value does not keep its own identity.
        /// Instead its non-null attributes and its name are merged into the deleted value, which is
        /// restored, rebound to the row and given the code.
        /// </summary>
        private bool ApplyCodeValue(ZenviVoDicValue dv, int row, string newCode)
        {
            newCode = NormalizeCode(newCode);
            string oldCode = dv.ValCode;
            if (string.Equals(oldCode, newCode, StringComparison.Ordinal)) return false;

            string validationError;
            if (!ValidateCodeCandidate(dv, newCode, out validationError))
                throw new InvalidOperationException(validationError);

            ZenviVoDicValue currentValue = dv;
            // Only deleted values are searched here, because a clash with an active value was
            // already rejected by ValidateCodeCandidate.
            ZenviVoDicValue deletedTarget = FindValueByCode(newCode, true, dv);
            if (deletedTarget != null && IsTransientNewValue(dv))
            {
                CaptureOriginalValueIfNeeded(deletedTarget);
                MergeTransientValueIntoDeleted(dv, deletedTarget);

                Dic.Values.Remove(dv);
                DicValuesWrk.Remove(dv);
                SelectedValues.Remove(dv);
                SessionNewValues.Remove(dv);
                RebuildNewValuesCode();
                RemoveOriginalSnapshot(dv);

                SelectedValues.Add(deletedTarget);
                SetRowDicValue(row, deletedTarget);
                currentValue = deletedTarget;
                // After the merge, oldCode is the restored value's own code, equal to newCode, and
                // the following steps work on that value.
                oldCode = deletedTarget.ValCode;
                MarkDeletedValueRestoredAsChanged(deletedTarget);
            }
            // The first code change of a loaded value records its old code as LoadedValCode, and
            // only once; later changes keep the first recorded code.
            if (!IsTransientNewValue(currentValue) && string.IsNullOrEmpty(GetLoadedCode(currentValue))) SetLoadedCode(currentValue, oldCode);

            CaptureOriginalValueIfNeeded(currentValue);
            currentValue.ValCode = newCode;
            // The grid cell is rewritten with the normalized code, except when the call has no row
            // (-1).
            if (row >= 0) this[0, row].Value = newCode;
            NormalizeStateAgainstOriginal(currentValue);
            RebuildValuesBeforeChanged();
            return true;
        }

        /// <summary>
        /// Blank codes always pass. A code used by another active value fails, compared
        /// case-sensitively. A code held by a deleted value is allowed only for a transient new
        /// value; for that value, ApplyCodeValue then restores the deleted one.
        /// </summary>
        private bool ValidateCodeCandidate(ZenviVoDicValue currentValue, string newCode, out string errorMessage)
        {
            errorMessage = null;
            if (string.IsNullOrWhiteSpace(newCode)) return true;

            ZenviVoDicValue activeDuplicate = Dic.Values
                .FirstOrDefault(v => !ReferenceEquals(v, currentValue) && v.State != ZenviVoDicValue.DicValueState.Deleted
                                     && string.Equals(v.ValCode, newCode, StringComparison.Ordinal));
            if (activeDuplicate != null)
            {
                errorMessage = "Код '" + newCode + "' уже существует в справочнике.";
                return false;
            }

            if (!IsTransientNewValue(currentValue))
            {
                ZenviVoDicValue deletedDuplicate = FindValueByCode(newCode, true, currentValue);
                if (deletedDuplicate != null)
                {
                    errorMessage = "Код '" + newCode + "' уже принадлежит удаленному элементу. Такой код допускается только для новой строки, чтобы восстановить удаленный элемент как редактирование.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies into the deleted value every attribute the transient value has set, and its name
        /// when that is not blank. Codes, hierarchy links and state are left to the caller.
        /// </summary>
        private void MergeTransientValueIntoDeleted(ZenviVoDicValue transientValue, ZenviVoDicValue deletedValue)
        {
            EnsureDicValueStructure(transientValue, false);
            EnsureDicValueStructure(deletedValue, false);

            for (int i = 0; i < NAttr; i++)
            {
                if (transientValue.AttrVals[i] != null) deletedValue.AttrVals[i] = transientValue.AttrVals[i];
            }

            if (!string.IsNullOrWhiteSpace(transientValue.ValName)) deletedValue.ValName = transientValue.ValName;
        }

        /// <summary>
        /// New and Deleted values keep their state; only loaded, live values collect table change
        /// bits.
        /// </summary>
        private void MarkValueChanged(ZenviVoDicValue dv, int tableIndex)
        {
            if (dv == null || dv.State == ZenviVoDicValue.DicValueState.New || dv.State == ZenviVoDicValue.DicValueState.Deleted) return;

            MarkValueChangedCore(dv, tableIndex);
        }

        /// <summary>
        /// Puts a deleted value back to Normal and marks table 0 as changed. A value in New state
        /// is left unmarked.
        /// </summary>
        private void MarkDeletedValueRestoredAsChanged(ZenviVoDicValue dv)
        {
            if (dv == null) return;
            if (dv.State == ZenviVoDicValue.DicValueState.Deleted) dv.State = ZenviVoDicValue.DicValueState.Normal;
            if (dv.State == ZenviVoDicValue.DicValueState.New) return;

            MarkValueChangedCore(dv, 0);
        }

        /// <summary>
        /// States of 10 and above mean changed, and State minus 10 holds the change bits. A state
        /// below 10 starts from empty bits; the result of DefaultFunctions.SetBinDigit for
        /// tableIndex is then stored back above 10. A negative index counts as table 0.
        /// </summary>
        private void MarkValueChangedCore(ZenviVoDicValue dv, int tableIndex)
        {
            if (dv == null) return;
            if (tableIndex < 0) tableIndex = 0;

            int bits = dv.State >= 10 ? dv.State - 10 : 0;
            dv.State = 10 + DraroTro.DefaultFunctions.SetBinDigit(bits, tableIndex);
        }

        /// <summary>
        /// The snapshot is taken once, before the first change, so it keeps the state the value had
        /// when the editor received it. Values created in this session are never snapshotted.
        /// </summary>
        private void CaptureOriginalValueIfNeeded(ZenviVoDicValue dv)
        {
            if (dv == null || Dic == null || IsCreatedInCurrentSession(dv)) return;
            if (!OriginalSnapshots.ContainsKey(dv)) OriginalSnapshots[dv] = dv.Clone();
        }

        /// <summary>
        /// Used when a transient value leaves the dictionary. OldValues is rebuilt so that the
        /// value can no longer appear there.
        /// </summary>
        private void RemoveOriginalSnapshot(ZenviVoDicValue dv)
        {
            if (dv == null) return;
            OriginalSnapshots.Remove(dv);
            RebuildValuesBeforeChanged();
        }

        /// <summary>
        /// Values that were edited and then returned to their original content fall out here. The
        /// list holds fresh clones of the snapshots, not the snapshots themselves.
        /// </summary>
        private void RebuildValuesBeforeChanged()
        {
            OldValues = OriginalSnapshots
                .Where(kvp => IsCurrentlyChanged(kvp.Key, kvp.Value))
                .Select(kvp => kvp.Value.Clone())
                .ToList();
        }

        /// <summary>
        /// Ignores values that are no longer in Dic.Values and values without a code. Example:
        /// session values with codes A, a and a blank code give a single entry for A/a.
        /// </summary>
        private void RebuildNewValuesCode()
        {
            NewValuesCode = SessionNewValues
                .Where(v => v != null && Dic != null && Dic.Values.Contains(v))
                .Where(v => !string.IsNullOrWhiteSpace(v.ValCode))
                .Select(v => v.ValCode)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Values created in this session never count. A value deleted now, or one restored from a
        /// deleted snapshot, counts as changed. Otherwise the code, name, attributes and hierarchy
        /// links are compared.
        /// </summary>
        private bool IsCurrentlyChanged(ZenviVoDicValue currentValue, ZenviVoDicValue originalValue)
        {
            if (currentValue == null || originalValue == null || IsCreatedInCurrentSession(currentValue)) return false;
            if (currentValue.State == ZenviVoDicValue.DicValueState.Deleted || (originalValue.State == ZenviVoDicValue.DicValueState.Deleted && currentValue.State != ZenviVoDicValue.DicValueState.Deleted)) return true;

            return !AreBusinessValuesEqual(currentValue, originalValue);
        }

        /// <summary>
        /// When a loaded value is edited back to its snapshot content, State, LoadedValCode and
        /// LastValCode return to the snapshot's, so the value no longer looks changed. Deleted
        /// values, and values restored from deletion, keep their current state.
        /// </summary>
        private void NormalizeStateAgainstOriginal(ZenviVoDicValue dv)
        {
            if (dv == null || IsCreatedInCurrentSession(dv)) return;
            if (!OriginalSnapshots.TryGetValue(dv, out ZenviVoDicValue originalValue)) return;
            if (originalValue.State == ZenviVoDicValue.DicValueState.Deleted && dv.State != ZenviVoDicValue.DicValueState.Deleted) return;

            if (dv.State != ZenviVoDicValue.DicValueState.Deleted && AreBusinessValuesEqual(dv, originalValue))
            {
                dv.State = originalValue.State;
                dv.LoadedValCode = originalValue.LoadedValCode;
                dv.LastValCode = originalValue.LastValCode;
            }
        }

        /// <summary>
        /// Compares what the user can edit: the code and name case-sensitively, the attributes
        /// through ValuesEqual, and for each hierarchy the Use flag, the parent code and the sort
        /// number. Both sides are resized first, so the comparison runs slot by slot over equal
        /// lengths.
        /// </summary>
        private bool AreBusinessValuesEqual(ZenviVoDicValue left, ZenviVoDicValue right)
        {
            if (left == null || right == null) return ReferenceEquals(left, right);

            EnsureDicValueStructure(left, false);
            EnsureDicValueStructure(right, false);

            if (!string.Equals(left.ValCode, right.ValCode, StringComparison.Ordinal)) return false;
            if (!string.Equals(left.ValName, right.ValName, StringComparison.Ordinal)) return false;

            if (left.AttrVals == null || right.AttrVals == null)
            {
                if (!ReferenceEquals(left.AttrVals, right.AttrVals)) return false;
            }
            else
            {
                if (left.AttrVals.Length != right.AttrVals.Length) return false;
                for (int i = 0; i < left.AttrVals.Length; i++)
                {
                    if (!ValuesEqual(left.AttrVals[i], right.AttrVals[i])) return false;
                }
            }

            if (left.HierLinks == null || right.HierLinks == null)
            {
                if (!ReferenceEquals(left.HierLinks, right.HierLinks)) return false;
            }
            else
            {
                if (left.HierLinks.Length != right.HierLinks.Length) return false;
                for (int i = 0; i < left.HierLinks.Length; i++)
                {
                    if (left.HierLinks[i].Item1 != right.HierLinks[i].Item1) return false;
                    if (!string.Equals(left.HierLinks[i].Parent, right.HierLinks[i].Parent, StringComparison.Ordinal)) return false;
                    if (left.HierLinks[i].Item3 != right.HierLinks[i].Item3) return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Handles Delete or Backspace on a combobox cell, and Ctrl+C and Ctrl+V for the grid.
        /// </summary>
        private void DicValuesTable_KeyDown(object sender, KeyEventArgs e)
        {
            // обработка Del в ячейке
            if (!e.Control && !e.Alt && (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back) && ClearCurrentComboBoxValue(EditingControl as ComboBox))
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            // обработка Ctrl+C
            if (e.Control && (e.KeyCode == Keys.C))
            {
                // GetClipboardContent returns the selected cells in the grid's standard clipboard
                // formats, and that object goes onto the clipboard unchanged.
                DataObject a = GetClipboardContent();
                
                Clipboard.SetDataObject(a);
                e.Handled = true;
            }

            // обработка Ctrl+V
            else if (e.Control && (e.KeyCode == Keys.V))
            {
                // Empty clipboard text clears the current cell instead of pasting.
                string clippy = Clipboard.GetText();

                if (clippy == null || clippy.Equals(""))
                {
                    if (CurrentCell != null) CurrentCell.Value = null;
                    return;
                }
                // Lines are split on '\n' with empty entries removed. Any '\r' left at a line end
                // is trimmed from that line's last value by DicValuesTable_Fill.
                string[] lines = clippy.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                int NBufRows = lines.Count();
                // количество колонок в буфере
                int NBufColumns = NBufRows > 0 ? StripRowHeaderField(lines[0]).Split('\t').Length : 0;
                // начало вставки
                int BufColumns = 0;
                // Pasting at or past the new row's index first adds a real row in that position.
                int NRowIndex = NewRowIndex; // индекс новой строки на момент вставки
                int rIndex = 0; // номер используемой строки
                int i = 0; // номер колонки, в которую нужно вставлять
                int j = 0; // счетчик закэшированных данных

                ParentComboboxesRefresh();
                // With whole rows selected, the clipboard must have as many columns as the grid
                // has visible columns. Clipboard lines go to the selected rows, taken from the
                // last selection entry to the first. Lines left over after the selection spill
                // into newly added rows, but only when the row after the last one used is at or
                // beyond the new row's index.
                if (SelectedRows.Count > 0)
                {
                    // строки, выделенные целиком
                    if (NBufColumns != NTblColumnsVisible)
                    {
                        DraroTro.ZenviVoMessage.ZenviVoError(7011, "Не совпадает количество запомненных и выделенных колонок", "ERROR");
                    }
                    else
                    {
                        BufColumns = 0;
                        for (int k = 0; k < SelectedRows.Count; k++)
                        {
                            if (k < NBufRows)
                            {
                                j = k;
                                rIndex = SelectedRows[SelectedRows.Count - 1 - k].Index;

                                if (rIndex >= NRowIndex) Rows.Add();
                                DicValuesTable_Fill(rIndex, BufColumns, StripRowHeaderField(lines[k]));
                            }
                            else
                            {
                                break;
                            }
                        }
                        j++; rIndex++;
                        while ((j < NBufRows) && (rIndex >= NRowIndex))
                        {
                            Rows.Add();
                            DicValuesTable_Fill(rIndex, BufColumns, lines[j]);
                            j++; rIndex++;
                        }
                    }
                }
                else if (SelectedCells.Count <= 1)
                {
                    // есть текущая ячейка
                    rIndex = CurrentCell.RowIndex; i = CurrentCell.ColumnIndex;

                    // With at most one cell selected, pasting starts at the current cell and fills
                    // one grid row per non-empty clipboard line, adding rows past the end.
                    foreach (string CBRow in lines)
                    {
                        if (CBRow.Length > 0) // Проверяем, что в строке есть хоть 1 символ
                        {
                            if (rIndex >= NRowIndex) Rows.Add();
                            DicValuesTable_Fill(rIndex, i, CBRow);
                            rIndex++;
                        }
                    }
                }
                else DraroTro.ZenviVoMessage.ZenviVoError(7010, "Для вставки необходимо выделить строку целиком или одну ячейку", "ERROR");
            }
        }
        /// <summary>
        /// Writes one tab-separated clipboard line into a row, starting at column col. Consecutive
        /// values go to consecutive visible working columns, hidden columns are skipped, and values
        /// beyond the last working column are dropped. Example: with col 1, column 2 hidden and the
        /// line "a\tb", a goes to column 1 and b to column 3. After the writes, an unbound row is
        /// turned into a new value when IsEvent is on.
        /// </summary>
        private void DicValuesTable_Fill(int row, int col, string CBRow)
        {
            ZenviVoDictionary d;
            string[] r;
            (int, int, int, List<string>, List<string>) inf;
            int dIndex;

            int j = 0;

            r = CBRow.Split('\t');

            // Цикл по недоступным для вставки колонкам
            while (col + j < ColumnCount && !this[col + j, row].Visible) j++;

            for (int i = 0; i < r.Count(); i++)
            {
                // если колонка не увидима, она пропускается, поэтому пишем циклом по видимым колонкам

                if (col + j < NWrkColumns)
                {
                    int rcol = col + j;
                    // Empty values become null, and trailing whitespace, including a '\r' line
                    // end, is trimmed.
                    string rawValue = r[i] == null || r[i].Equals("") ? null : r[i].TrimEnd();

                    inf = ColumnIndexes[rcol];

                    // Attribute combos accept either a code or the exact display name of an active
                    // value of the referenced dictionary, and a name is turned into its code. Text
                    // matching neither leaves the cell as it was.
                    if ((inf.Item1 == 2 || inf.Item1 == 5) && Dic.AttrList[inf.Item2].DicCode != null &&
                        FModel.Model.Dictionaries.TryGetValue(Dic.AttrList[inf.Item2].DicCode, out d)) // Это таблица
                    {
                        if (rawValue == null || d.Values.Any(v => v.State != ZenviVoDicValue.DicValueState.Deleted && v.ValCode.Equals(rawValue)))
                            this[rcol, row].Value = rawValue;
                        else if ((dIndex = d.Values.FindIndex(v =>
                                     v.State != ZenviVoDicValue.DicValueState.Deleted && v.ValName != null && v.ValName.Equals(rawValue))) >= 0)
                            this[rcol, row].Value = d.Values[dIndex].ValCode;
                    }
                    else if (inf.Item1 == 3)
                    {
                        // Parent cells do the same against the hierarchy's item list, using the
                        // cached source when there is one.
                        if (!CmbsSource.TryGetValue(rcol, out var Cmb) || Cmb == null)
                            Cmb = GetHierarchyComboboxSource(inf.Item2);
                        if (rawValue == null || Cmb.Any(v => string.Equals(v.ValCode, rawValue)))
                            this[rcol, row].Value = rawValue;
                        else if ((dIndex = Cmb.FindIndex(v => v.ValName != null && v.ValName.Equals(rawValue))) >= 0)
                            this[rcol, row].Value = Cmb[dIndex].ValCode;
                    }
                    else if (inf.Item1 == 2 && Dic.AttrList[inf.Item2].ObjectValType != null
                                              && Dic.AttrList[inf.Item2].ObjectValType.Equals("BOOL", StringComparison.OrdinalIgnoreCase))
                    {
                        // Checkbox cells take the forms that TryParseBool accepts; any other text
                        // leaves the cell unchanged.
                        bool? normalizedBool;
                        if (TryParseBool(rawValue, out normalizedBool))
                            this[rcol, row].Value = normalizedBool;
                    }
                    else
                    {
                        this[rcol, row].Value = rawValue;
                    }
                }
                else
                {
                    break;
                }
                // переходим к следующей видимой колонке
                while (col + ++j < ColumnCount && !this[col + j, row].Visible) ;
            }
            // Rows that were already bound were updated cell by cell through CellValueChanged.
            // This call creates a value for a row that is still unbound.
            if (IsEvent)
                MaterializeRowFromGrid(row);
        }
        /// <summary>
        /// Drops the empty row-header field that a whole-row copy from the grid puts before the
        /// cells; other lines are kept as they are, so an empty first cell still counts.
        /// </summary>
        private string StripRowHeaderField(string line)
        {
            // Example: with 3 visible columns, "\tA\tB\tC" has 4 fields and becomes "A\tB\tC",
            // while "\tB\tC" has 3 fields and is kept.
            return line.StartsWith("\t") && line.Split('\t').Length == NTblColumnsVisible + 1 ? line.Substring(1) : line;
        }

        // Обновление заливаемых значений для комбобоксов иерархий
        public void ParentComboboxesRefresh()
        {
            // Rebuilds the item lists of hierarchy parent columns (members of that hierarchy) and
            // of self-reference columns (every active value), and caches them in CmbsSource for
            // paste lookups. The data source is set to null first, so each column rebinds to the
            // new list.
            CmbsSource.Clear();
            List<ZenviVoDicValue> activeRefs = Dic == null ? new List<ZenviVoDicValue>() : Dic.Values.Where(v => v.State != ZenviVoDicValue.DicValueState.Deleted).ToList();

            for (int i = 0; i < NColumnIndexes; i++)
            {
                int groupIndex = ColumnIndexes[i].Item1;
                int colIndex = ColumnIndexes[i].Item2;

                if (groupIndex != 3 && groupIndex != 5) continue;

                DataGridViewComboBoxColumn col = (DataGridViewComboBoxColumn)Columns[i];
                List<ZenviVoDicValue> Cmb = groupIndex == 3 ? GetHierarchyComboboxSource(colIndex) : activeRefs;

                CmbsSource[i] = Cmb;
                col.DataSource = null;
                col.DataSource = Cmb;
                col.ValueMember = "ValCode";
                col.DisplayMember = "ValName";
            }
        }

        /// <summary>
        /// Rebuilds the parent lists, then writes each bound row's parent and self-reference cells
        /// again from the stored codes. IsEvent is off during this, so these writes are not taken
        /// as edits.
        /// </summary>
        private void RefreshParentComboboxesPreserveValues()
        {
            bool previousIsEvent = IsEvent;
            IsEvent = false;
            try
            {
                ParentComboboxesRefresh();

                for (int r = 0; r < Rows.Count; r++)
                {
                    if (Rows[r].IsNewRow) continue;
                    ZenviVoDicValue dv = GetRowDicValue(r);
                    if (dv == null) continue;

                    for (int i = 0; i < NColumnIndexes; i++)
                    {
                        int groupIndex = ColumnIndexes[i].Item1;
                        if (groupIndex != 3 && groupIndex != 5) continue;

                        object storedValue = GetStoredValueFromDicValue(dv, i);
                        Rows[r].Cells[i].Value = GetDisplayValueForColumn(i, storedValue);
                    }
                }
            }
            finally
            {
                IsEvent = previousIsEvent;
            }
        }

        /// <summary>
        /// Imports rows from a JSON array or a DataTable into the dictionary and the grid, matching
        /// them by key code, and returns 0 or an error code with ErrMessage. IndResourceDb picks,
        /// for every column, which web-resource field name and prefix in ColumnIndexes apply.
        /// Values found by code are updated (a deleted one is restored), unknown codes become new
        /// values, and codes in SyncList that the import did not bring are deleted afterwards.
        /// Parents that cannot be resolved while reading are retried once all rows are in.
        /// </summary>
        public int InsertRows(bool IsJson, JArray JArr, DataTable DTable, ZenviVoDicWebResourceDb ResDb, int IndResourceDb, List<(int, string)> SyncList, out string ErrMessage)
        {
            int ErrCode = 0;
            string WorkingField = null;
            ErrMessage = null;

            List<(ZenviVoDicValue DV, string ParentRef, int Col)> PendingRefs = new List<(ZenviVoDicValue, string, int)>();

            int NItems;
            HashSet<string> ImportedCodes;
            bool previousIsEvent;

            // A missing source for the chosen format is not an error; it simply imports nothing.
            if ((IsJson && JArr == null) || (!IsJson && DTable == null)) return 0;
            if (ResDb == null || string.IsNullOrWhiteSpace(ResDb.WebResponseFieldNameKeyCode))
            {
                ErrMessage = "У справочника не задано наименование ключевого поля в загружаемых данных";
                return 9008;
            }

            if (Dic == null)
            {
                ErrMessage = "Не задан рабочий справочник редактора";
                return 1035;
            }

            EnsureDictionaryStructure();
            // RefKeyToCode maps external parent keys to codes. It is built on demand and grows
            // below as parents are found.
            if (Dic.RefKeyToCode == null)
                Dic.CodeByRefKeyInit();
            NItems = IsJson ? JArr.Count : DTable.Rows.Count;
            ImportedCodes = new HashSet<string>(StringComparer.Ordinal);
            previousIsEvent = IsEvent;
            // All cell writes during the import are made with IsEvent off and stored through
            // ApplyStoredValue directly, so grid events do not apply them a second time.
            IsEvent = false;

            try
            {
                // The loop stops at the first item that sets ErrCode, and values already imported
                // stay in the dictionary.
                for (int i = 0; i < NItems && ErrCode == 0; i++)
                {
                    JObject Row = null;
                    DataRow DRow = null;

                    if (IsJson)
                    {
                        Row = JArr[i] as JObject;
                        if (Row == null)
                        {
                            ErrCode = 1018;
                            ErrMessage = "Строка " + (i + 1) + " JSON не является объектом";
                            break;
                        }
                    }
                    else
                    {
                        DRow = DTable.Rows[i];
                    }

                    WorkingField = ResDb.WebResponseFieldNameKeyCode;
                    // The key field is normalized first and the prefix is added afterwards, so the
                    // prefix itself is not passed through NormalizeCode. Items with an empty key
                    // are skipped.
                    string DVCode = NormalizeCode(Convert.ToString(IsJson ? Row[WorkingField] : DRow[WorkingField]));
                    if (string.IsNullOrEmpty(DVCode)) continue;

                    DVCode = (ResDb.WebResponsePrefixKeyCode ?? string.Empty) + DVCode;

                    ImportedCodes.Add(DVCode);

                    // An active value with the code wins over a deleted one, and a deleted match
                    // is restored instead of a duplicate being created.
                    ZenviVoDicValue dv = Dic.Values.FirstOrDefault(v =>
                            v != null && v.State != ZenviVoDicValue.DicValueState.Deleted
                            && string.Equals(DVCode, v.ValCode, StringComparison.Ordinal)) ??
                        Dic.Values.FirstOrDefault(v =>
                            v != null && v.State == ZenviVoDicValue.DicValueState.Deleted
                            && string.Equals(DVCode, v.ValCode, StringComparison.Ordinal));

                    if (dv == null)
                    {
                        // CreateNewDicValue may set an automatic code and defaults; the imported
                        // key code then replaces that code.
                        dv = CreateNewDicValue();
                        dv.ValCode = DVCode;
                        Dic.Values.Add(dv);
                        SessionNewValues.Add(dv);
                        SelectedValues.Add(dv);
                        RebuildNewValuesCode();
                    }
                    else if (dv.State == ZenviVoDicValue.DicValueState.Deleted)
                    {
                        CaptureOriginalValueIfNeeded(dv);
                        MarkDeletedValueRestoredAsChanged(dv);
                        RebuildValuesBeforeChanged();
                        SelectedValues.Add(dv);
                    }

                    // The value gets a row if it has none, even when the grid shows a filtered
                    // subset.
                    int rowIndex = EnsureVisibleRow(dv);
                    // Column 0 is written directly, without ApplyCodeValue, because the value
                    // already carries this code.
                    Rows[rowIndex].Cells[0].Value = DVCode;

                    // Общий цикл по колонкам

                    for (int j = 1; j < NWrkColumns; j++)
                    {
                        List<string> FieldList = ColumnIndexes[j].Item4;
                        // Columns without a field name for this resource, or whose field list is
                        // too short, are left untouched.
                        if (FieldList == null || FieldList.Count <= IndResourceDb || string.IsNullOrWhiteSpace(FieldList[IndResourceDb])) continue;

                        bool deferredParent = false;
                        string plainStr;

                        WorkingField = FieldList[IndResourceDb];

                        if (ColumnIndexes[j].Item1 != 3)
                        {
                            // Это не иерархия, чтение происходит легко

                            plainStr = Convert.ToString(IsJson ? Row[WorkingField] : DRow[WorkingField]);
                            if (string.IsNullOrEmpty(plainStr)) plainStr = null;
                            List<string> PrefixFieldList = ColumnIndexes[j].Item5;
                            // A prefix is added only to non-empty text, so an empty source field
                            // stores null rather than the bare prefix.
                            if (plainStr != null && PrefixFieldList != null && PrefixFieldList.Count > IndResourceDb && PrefixFieldList[IndResourceDb] != null)
                                plainStr = PrefixFieldList[IndResourceDb] + plainStr;
                        }
                        else
                        {
                            // Hierarchy columns read an external parent key. When the dictionary
                            // has a reference-key attribute (NAttrWithRefKey 0 or more), the key
                            // is matched against that attribute, first through the RefKeyToCode
                            // cache and then through a scan whose hit is added to the cache.
                            // Otherwise the key must equal a parent's code.
                            string ParentExternal = Convert.ToString(IsJson ? Row[WorkingField] : DRow[WorkingField]);
                            if (string.IsNullOrEmpty(ParentExternal)) ParentExternal = null;
                            List<string> PrefixFieldList = ColumnIndexes[j].Item5;
                            if (ParentExternal != null && PrefixFieldList != null && PrefixFieldList.Count > IndResourceDb && PrefixFieldList[IndResourceDb] != null)
                                ParentExternal = PrefixFieldList[IndResourceDb] + ParentExternal;
                            if (ParentExternal == null)
                            {
                                plainStr = null;
                            }
                            else if (Dic.NAttrWithRefKey >= 0)
                            {
                                if (!Dic.RefKeyToCode.TryGetValue(ParentExternal, out plainStr))
                                {
                                    ZenviVoDicValue parentVal = Dic.Values.FirstOrDefault(x =>
                                        x != null && x.State != ZenviVoDicValue.DicValueState.Deleted &&
                                        x.AttrVals != null && Dic.NAttrWithRefKey < x.AttrVals.Length &&
                                        ParentExternal.Equals(Convert.ToString(x.AttrVals[Dic.NAttrWithRefKey])));
                                    if (parentVal != null)
                                    {
                                        plainStr = parentVal.ValCode;
                                        Dic.RefKeyToCode[ParentExternal] = plainStr;
                                    }
                                    else
                                    {
                                        plainStr = null;
                                        // A parent that is not found yet may be among later items,
                                        // so the link is queued in PendingRefs and this column is
                                        // skipped for now.
                                        deferredParent = true;
                                        PendingRefs.Add((dv, ParentExternal, j));
                                    }
                                }
                            }
                            else
                            {
                                ZenviVoDicValue parentVal = Dic.Values.FirstOrDefault(x =>
                                    x != null && x.State != ZenviVoDicValue.DicValueState.Deleted && string.Equals(ParentExternal, x.ValCode, StringComparison.Ordinal));
                                if (parentVal != null) plainStr = parentVal.ValCode;
                                else
                                {
                                    plainStr = null;
                                    deferredParent = true;
                                    PendingRefs.Add((dv, ParentExternal, j));
                                }
                            }
                        }

                        if (deferredParent) continue;

                        // A value that cannot be converted stops the whole import with error 1018,
                        // naming the field.
                        if (!TryConvertCellToStoredValue(j, plainStr, out object normalizedValue, out string errorMessage))
                        {
                            ErrCode = 1018;
                            ErrMessage = "При загрузке выявлено неверное значение поля '" + WorkingField + "': " + errorMessage;
                            break;
                        }

                        object currentStoredValue = GetStoredValueFromDicValue(dv, j);
                        // Unchanged values are not written, so re-importing the same data neither
                        // snapshots nor marks values.
                        if (ValuesEqual(currentStoredValue, normalizedValue)) continue;

                        // The cell is written with IsEvent off, so the model is updated only by
                        // the ApplyStoredValue call that follows.
                        Rows[rowIndex].Cells[j].Value = GetDisplayValueForColumn(j, normalizedValue);
                        ApplyStoredValue(dv, rowIndex, j, normalizedValue);
                    }

                    // After each item, the display-name attribute is passed to
                    // Dic.TrySynchronizeDisplayName, but only when the dictionary has one and it
                    // is filled.
                    if (ErrCode == 0) SynchronizeDisplayNameAfterImport(dv);
                }

                // SyncList lists codes to compare against the source. Each listed active code that
                // did not arrive in this import is removed from the grid and deleted: outright for
                // a transient new value, and by marking it Deleted otherwise.
                if (ErrCode == 0 && SyncList != null)
                {
                    foreach ((int indEl, string SyncCode) in SyncList)
                    {
                        if (string.IsNullOrEmpty(SyncCode) || ImportedCodes.Contains(SyncCode)) continue;
                        ZenviVoDicValue dv = Dic.Values.FirstOrDefault(v =>
                            v != null && v.State != ZenviVoDicValue.DicValueState.Deleted && string.Equals(SyncCode, v.ValCode, StringComparison.Ordinal));
                        if (dv == null)
                        {
                           continue;
                        }

                        if (IsTransientNewValue(dv))
                        {
                            Dic.Values.Remove(dv);
                            SessionNewValues.Remove(dv);
                            RemoveOriginalSnapshot(dv);
                        }
                        else
                        {
                            CaptureOriginalValueIfNeeded(dv);
                            dv.State = ZenviVoDicValue.DicValueState.Deleted;
                        }

                        int row = FindRowByValue(dv);
                        if (row >= 0) Rows.RemoveAt(row);
                        DicValuesWrk.Remove(dv);
                        SelectedValues.Remove(dv);
                    }

                    RebuildValuesBeforeChanged();
                    RebuildNewValuesCode();
                }

                if (ErrCode == 0)
                {
                    // Queued parents are looked up again now that every item is in, and a parent
                    // that is still missing clears the link's parent. Values deleted by the sync
                    // step are skipped.
                    foreach ((ZenviVoDicValue pending, string ParentRef, int col) in PendingRefs)
                    {
                        if (pending == null || pending.State == ZenviVoDicValue.DicValueState.Deleted || !Dic.Values.Contains(pending)) continue;

                        ZenviVoDicValue parentVal;

                        if (Dic.NAttrWithRefKey < 0)
                        {
                            parentVal = Dic.Values.FirstOrDefault(v =>
                                v != null && v.State != ZenviVoDicValue.DicValueState.Deleted &&
                                string.Equals(ParentRef, v.ValCode, StringComparison.Ordinal));
                        }
                        else
                        {
                            parentVal = Dic.Values.FirstOrDefault(v =>
                                v != null && v.State != ZenviVoDicValue.DicValueState.Deleted &&
                                v.AttrVals != null && Dic.NAttrWithRefKey < v.AttrVals.Length &&
                                ParentRef.Equals(Convert.ToString(v.AttrVals[Dic.NAttrWithRefKey])));
                        }

                        int currentRow = FindRowByValue(pending);
                        // A value whose row was removed in the meantime gets its row back before
                        // the parent is written.
                        if (currentRow < 0) currentRow = EnsureVisibleRow(pending);

                        string newParentCode = parentVal == null ? null : parentVal.ValCode;
                        object currentStoredValue = GetStoredValueFromDicValue(pending, col);
                        if (!ValuesEqual(currentStoredValue, newParentCode))
                        {
                            Rows[currentRow].Cells[col].Value = newParentCode;
                            ApplyStoredValue(pending, currentRow, col, newParentCode);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a hierarchy validation failure thrown by
                // ApplyStoredValue, becomes error 1018 naming the field being read.
                ErrCode = 1018;
                ErrMessage = "При загрузке выявлено неверное поле '" + WorkingField + "': " + ex.Message;
            }
            finally
            {
                // The combo sources are rebuilt and IsEvent is restored whether the import
                // succeeded or not.
                ParentComboboxesRefresh();
                IsEvent = previousIsEvent;
            }

            return ErrCode;
        }

        /// <summary>
        /// Calls Dic.TrySynchronizeDisplayName only when the display-name attribute exists, lies
        /// inside AttrVals and is not blank.
        /// </summary>
        private void SynchronizeDisplayNameAfterImport(ZenviVoDicValue dv)
        {
            if (dv == null || Dic == null || !Dic.HasDisplayNameAttribute()) return;

            int displayNameIndex = Dic.GetDisplayNameAttributeIndex();
            if (dv.AttrVals == null || displayNameIndex < 0 || displayNameIndex >= dv.AttrVals.Length) return;

            string attrValue = Convert.ToString(dv.AttrVals[displayNameIndex]);
            if (string.IsNullOrWhiteSpace(attrValue)) return;

            string errorMessage;
            Dic.TrySynchronizeDisplayName(dv, out errorMessage);
        }

        /// <summary>
        /// Checks every active value's parent in every hierarchy with ValidateHierarchyParent and
        /// stops at the first failure, returning its message. Values without a parent pass.
        /// </summary>
        public bool ValidateDictionaryHierarchies(out string errorMessage)
        {
            errorMessage = null;
            if (Dic == null || Dic.Values == null) return true;

            foreach (ZenviVoDicValue dv in Dic.Values)
            {
                if (dv == null || dv.State == ZenviVoDicValue.DicValueState.Deleted) continue;
                EnsureDicValueStructure(dv, false);

                for (int hierarchyIndex = 0; hierarchyIndex < NHier; hierarchyIndex++)
                {
                    string parentCode = NormalizeHierarchyParentCode(dv.HierLinks[hierarchyIndex].Parent);
                    if (string.IsNullOrEmpty(parentCode)) continue;
                    if (!ValidateHierarchyParent(dv, hierarchyIndex, parentCode, out errorMessage)) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares all three parts of a hierarchy link, with parent codes compared
        /// case-sensitively.
        /// </summary>
        private static bool HierLinkEquals((bool Use, string Parent, long SortNumb) left, (bool Use, string Parent, long SortNumb) right)
        {
            return left.Use == right.Use
                && string.Equals(left.Parent, right.Parent, StringComparison.Ordinal)
                && left.SortNumb == right.SortNumb;
        }
        /*
         * Коллекция используется для заполнения комбобоксов иерархии.
         *
         * В комбобокс попадают только элементы, не помеченные как Delete
         * и входящие в данную иерархию.
         */
        private List<ZenviVoDicValue> GetHierarchyComboboxSource(int hierIndex)
        {
            // A value is a member of a hierarchy when its link for that hierarchy has a sort
            // number of 0 or more. The list is built fresh from Dic.Values on each call.
            if (Dic == null || Dic.Values == null || hierIndex < 0 || hierIndex >= NHier) return new List<ZenviVoDicValue>();

            var Cmb = new List<ZenviVoDicValue>();
            foreach (var dv in Dic.Values)
            {
                if (dv == null || dv.State == ZenviVoDicValue.DicValueState.Deleted) continue;
                EnsureDicValueStructure(dv, false);
                if (dv.HierLinks.Length > hierIndex && dv.HierLinks[hierIndex].Item3 >= 0) Cmb.Add(dv);
            }

            return Cmb;
        }

        /// <summary>
        /// Seeds MaxSortNumb for each hierarchy with one more than the largest sort number among
        /// all values, deleted ones included. Example: sort numbers 3, 7 and -1 give 8; when every
        /// value has -1, or there are no values, the counter starts at 1.
        /// </summary>
        private void RecalculateMaxSortNumbers()
        {
            for (int hierarchyIndex = 0; hierarchyIndex < NHier; hierarchyIndex++)
            {
                long maxSortNumb = 0;
                if (Dic.Values != null)
                {
                    foreach (ZenviVoDicValue dv in Dic.Values)
                    {
                        EnsureDicValueStructure(dv, false);
                        if (dv.HierLinks.Length > hierarchyIndex)
                            maxSortNumb = Math.Max(maxSortNumb, dv.HierLinks[hierarchyIndex].Item3);
                    }
                }

                MaxSortNumb[hierarchyIndex] = maxSortNumb + 1;
            }
        }

        /// <summary>
        /// Hands out the counter's current value and then advances it, so successive new values get
        /// 8, 9, 10 and so on. An unknown index or an unset array gives 0.
        /// </summary>
        private long GetNextSortNumber(int hierIndex)
        {
            if (MaxSortNumb == null || hierIndex < 0 || hierIndex >= MaxSortNumb.Length) return 0;
            return MaxSortNumb[hierIndex]++;
        }

        /// <summary>
        /// Null, DBNull and blank text all mean no parent and come back as null; any other value
        /// comes back as its string.
        /// </summary>
        private static string NormalizeHierarchyParentCode(object parentCode)
        {
            if (parentCode == null || parentCode == DBNull.Value) return null;
            string result = Convert.ToString(parentCode);
            return string.IsNullOrWhiteSpace(result) ? null : result;
        }

        /// <summary>
        /// Picks the parent code to validate: the open combobox's selected code, then the cell
        /// value, then the formatted value, taking the first that is not blank.
        /// </summary>
        private string GetHierarchyParentCodeForValidation(int rowIndex, int columnIndex, object formattedValue)
        {
            if (CurrentCell != null
                && CurrentCell.RowIndex == rowIndex
                && CurrentCell.ColumnIndex == columnIndex
                && EditingControl is ComboBox editingComboBox)
            {
                string codeFromEditor = NormalizeHierarchyParentCode(editingComboBox.SelectedValue);
                if (!string.IsNullOrEmpty(codeFromEditor)) return codeFromEditor;
            }

            if (rowIndex >= 0 && rowIndex < Rows.Count && columnIndex >= 0 && columnIndex < NWrkColumns)
            {
                string codeFromGrid = NormalizeHierarchyParentCode(Rows[rowIndex].Cells[columnIndex].Value);
                if (!string.IsNullOrEmpty(codeFromGrid)) return codeFromGrid;
            }

            return NormalizeHierarchyParentCode(formattedValue);
        }

        /// <summary>
        /// Use is true exactly when the sort number is 0 or more. The parent is normalized, so
        /// blank text is stored as null.
        /// </summary>
        private static (bool Use, string Parent, long SortNumb) BuildHierLink(string parentCode, long sortNumb)
        {
            return (sortNumb >= 0, NormalizeHierarchyParentCode(parentCode), sortNumb);
        }

        /// <summary>
        /// A null or blank parent is accepted. Otherwise the parent must be an active value of Dic
        /// whose code matches case-insensitively, must belong to the hierarchy, and must not be the
        /// child itself. Walking up its chain of parents must also end at a value without a parent,
        /// without meeting the child or repeating a code. Example: giving X the parent P, where P's
        /// parent is Q and Q's parent is X, fails when the walk reaches X.
        /// </summary>
        private bool ValidateHierarchyParent(ZenviVoDicValue childValue, int hierarchyIndex, string newParentCode, out string errorMessage)
        {
            errorMessage = null;
            newParentCode = NormalizeHierarchyParentCode(newParentCode);
            if (string.IsNullOrEmpty(newParentCode)) return true;

            if (Dic == null || Dic.Values == null)
            {
                errorMessage = "Не задан справочник для проверки родителя иерархии.";
                return false;
            }

            if (childValue == null || hierarchyIndex < 0 || hierarchyIndex >= NHier)
            {
                errorMessage = "Не удалось определить элемент или иерархию для проверки родителя.";
                return false;
            }

            ZenviVoDicValue parentValue = Dic.Values.FirstOrDefault(v => v != null && v.State != ZenviVoDicValue.DicValueState.Deleted
                && string.Equals(v.ValCode, newParentCode, StringComparison.OrdinalIgnoreCase));
            if (parentValue == null)
            {
                errorMessage = "Родительский элемент '" + newParentCode + "' не найден среди активных значений справочника.";
                return false;
            }

            EnsureDicValueStructure(parentValue, false);
            if (parentValue.HierLinks == null || hierarchyIndex >= parentValue.HierLinks.Length ||
                parentValue.HierLinks[hierarchyIndex].Item3 < 0)
            {
                errorMessage = "Родительский элемент '" + newParentCode + "' не входит в выбранную иерархию.";
                return false;
            }

            if (ReferenceEquals(childValue, parentValue)
                || (!string.IsNullOrWhiteSpace(childValue.ValCode) && string.Equals(childValue.ValCode, parentValue.ValCode, StringComparison.OrdinalIgnoreCase)))
            {
                errorMessage = "Элемент справочника не может быть родителем самого себя.";
                return false;
            }

            HashSet<string> visitedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ZenviVoDicValue currentValue = parentValue;
            // The walk is capped at one step more than there are values, and running past the cap
            // is reported as a cycle.
            int maxIterations = Dic.Values.Count + 1;

            for (int iteration = 0; currentValue != null && iteration < maxIterations; iteration++)
            {
                if (ReferenceEquals(currentValue, childValue)
                    || (!string.IsNullOrWhiteSpace(childValue.ValCode) && string.Equals(currentValue.ValCode, childValue.ValCode, StringComparison.OrdinalIgnoreCase)))
                {
                    errorMessage = "Выбранный родитель приводит к циклической ссылке в иерархии справочника.";
                    return false;
                }

                // A blank code, or a code already seen on the chain, means the chain loops without
                // passing through the child.
                if (string.IsNullOrWhiteSpace(currentValue.ValCode) || !visitedCodes.Add(currentValue.ValCode))
                {
                    errorMessage = "В иерархии справочника обнаружен цикл в цепочке родителей.";
                    return false;
                }

                EnsureDicValueStructure(currentValue, false);
                string currentParentCode = NormalizeHierarchyParentCode(currentValue.HierLinks[hierarchyIndex].Parent);
                if (string.IsNullOrEmpty(currentParentCode)) return true;

                currentValue = Dic.Values.FirstOrDefault(v => v != null && v.State != ZenviVoDicValue.DicValueState.Deleted
                    && string.Equals(v.ValCode, currentParentCode, StringComparison.OrdinalIgnoreCase));
                if (currentValue == null)
                {
                    errorMessage = "В цепочке родителей не найден активный элемент '" + currentParentCode + "'.";
                    return false;
                }

                EnsureDicValueStructure(currentValue, false);
                if (currentValue.HierLinks == null || hierarchyIndex >= currentValue.HierLinks.Length ||
                    currentValue.HierLinks[hierarchyIndex].Item3 < 0)
                {
                    errorMessage = "Элемент '" + currentParentCode + "' из цепочки родителей не входит в выбранную иерархию.";
                    return false;
                }
            }

            errorMessage = "В иерархии справочника обнаружена циклическая ссылка.";
            return false;
        }

        /// <summary>
        /// Builds a value in New state with sized arrays and a fresh sort number in every
        /// hierarchy. It also sets an automatic or temporary code when those modes are on, and
        /// applies the defaults from DefFixedValues. The value is not added to Dic.Values here;
        /// callers do that.
        /// </summary>
        private ZenviVoDicValue CreateNewDicValue()
        {
            ZenviVoDicValue dv = new ZenviVoDicValue
            {
                State = ZenviVoDicValue.DicValueState.New,
                LastValCode = null
            };

            // initializeAsNew draws the next sort number for each hierarchy, so the new value is a
            // member of all of them from the start.
            EnsureDicValueStructure(dv, true);

            if (IsAutoCode) dv.ValCode = Dic.GetAutoCode(AutoCodePrefix);
            else if (IsTemporaryCodeMode) dv.ValCode = Dic.GetAutoCode(TemporaryCodePrefix);

            ApplyDefaultValuesToNewValue(dv);
            return dv;
        }

        /// <summary>
        /// Applies every stored default except CODE through the normal store path, with row -1.
        /// Defaults that fail conversion are skipped.
        /// </summary>
        private void ApplyDefaultValuesToNewValue(ZenviVoDicValue dv)
        {
            if (dv == null) return;

            foreach (KeyValuePair<string, (string DefValue, int ColNumber)> kvp in DefFixedValues)
            {
                if (kvp.Value.ColNumber < 0 || kvp.Value.ColNumber >= NWrkColumns) continue;
                if (kvp.Key == "CODE") continue;

                object normalizedValue;
                string errorMessage;
                if (TryConvertCellToStoredValue(kvp.Value.ColNumber, kvp.Value.DefValue, out normalizedValue, out errorMessage))
                {
                    ApplyStoredValue(dv, -1, kvp.Value.ColNumber, normalizedValue);
                }
            }
        }

        /// <summary>
        /// Makes sure Dic.Values and RefKeyToCode exist, and that every value is sized to the
        /// current attribute and hierarchy counts.
        /// </summary>
        private void EnsureDictionaryStructure()
        {
            if (Dic == null) return;
            if (Dic.Values == null) Dic.Values = new List<ZenviVoDicValue>();
            if (Dic.RefKeyToCode == null) Dic.CodeByRefKeyInit();

            foreach (ZenviVoDicValue dv in Dic.Values)
            {
                EnsureDicValueStructure(dv, false);
            }
        }

        /// <summary>
        /// Resizes AttrVals to NAttr and HierLinks to NHier, keeping existing entries up to the new
        /// length and dropping any extra ones. New hierarchy slots get no parent and sort number
        /// -1, which means not a member. New arrays are assigned on every call, even when the size
        /// is unchanged.
        /// </summary>
        private void EnsureDicValueStructure(ZenviVoDicValue dv, bool initializeAsNew)
        {
            if (dv == null) return;

            object[] attrVals = new object[NAttr];
            if (dv.AttrVals != null) Array.Copy(dv.AttrVals, attrVals, Math.Min(dv.AttrVals.Length, attrVals.Length));
            dv.AttrVals = attrVals;

            (bool Use, string Parent, long SortNumb)[] hierLinks = new (bool, string, long)[NHier];
            for (int i = 0; i < hierLinks.Length; i++)
            {
                hierLinks[i] = BuildHierLink(null, -1L);
            }

            if (dv.HierLinks != null)
            {
                int copyLength = Math.Min(dv.HierLinks.Length, hierLinks.Length);
                for (int i = 0; i < copyLength; i++)
                {
                    hierLinks[i] = dv.HierLinks[i];
                }
            }

            if (initializeAsNew)
            {
                for (int i = 0; i < hierLinks.Length; i++)
                {
                    hierLinks[i] = BuildHierLink(null, GetNextSortNumber(i));
                }
            }

            dv.HierLinks = hierLinks;
        }

        /// <summary>
        /// Deleted values are never shown. Otherwise all values are shown in full mode, and only
        /// SelectedValues in filtered mode.
        /// </summary>
        private bool ShouldDisplayValue(ZenviVoDicValue dv)
        {
            return dv != null && dv.State != ZenviVoDicValue.DicValueState.Deleted && (ShowAllValues || SelectedValues.Contains(dv));
        }

        /// <summary>
        /// Reads the model value behind a working column: the code, an attribute, a normalized
        /// parent code or the sort number, depending on the column group.
        /// </summary>
        private object GetStoredValueFromDicValue(ZenviVoDicValue dv, int col)
        {
            if (dv == null || col < 0 || col >= NWrkColumns) return null;

            int groupIndex = ColumnIndexes[col].Item1;
            int colIndex = ColumnIndexes[col].Item2;
            EnsureDicValueStructure(dv, false);

            switch (groupIndex)
            {
                case 1:
                    return dv.ValCode;
                case 2:
                case 5:
                    return dv.AttrVals[colIndex];
                case 3:
                    return NormalizeHierarchyParentCode(dv.HierLinks[colIndex].Parent);
                case 4:
                    return dv.HierLinks[colIndex].Item3;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Turns a stored value into what the cell shows. Parent codes are normalized, and codes,
        /// self-references and sort numbers become strings. BOOL attributes become a nullable bool
        /// for the three-state checkbox. DATE attributes become text in the configured date format,
        /// with ZenviVoConstants.NullDate and unreadable dates shown as empty. Everything else
        /// becomes a string.
        /// </summary>
        private object GetDisplayValueForColumn(int col, object storedValue)
        {
            if (col < 0 || col >= NWrkColumns) return null;

            int groupIndex = ColumnIndexes[col].Item1;
            int colIndex = ColumnIndexes[col].Item2;

            if (groupIndex == 3) return NormalizeHierarchyParentCode(storedValue);
            if (groupIndex == 1 || groupIndex == 5) return storedValue == null ? null : Convert.ToString(storedValue);
            if (groupIndex == 4) return storedValue == null ? null : Convert.ToString(storedValue);

            if (groupIndex == 2)
            {
                DraroTro.ZenviVoObjectAttributeHierarchy attr = Dic.AttrList[colIndex];
                if (attr.ObjectValType != null && attr.ObjectValType.Equals("BOOL", StringComparison.OrdinalIgnoreCase))
                    return ConvertToNullableBool(storedValue);
                if (attr.ObjectValType != null && attr.ObjectValType.Equals("DATE", StringComparison.OrdinalIgnoreCase))
                {
                    if (storedValue == null) return null;

                    DateTime dateValue;
                    if (!ZenviVoDicValue.TryGetDateAttributeDateTime(storedValue, out dateValue)) return null;

                    return dateValue == ZenviVoConstants.NullDate
                        ? null
                        : dateValue.ToString(ElveBex.Properties.Settings.Default.DateFormat);
                }
            }

            return storedValue == null ? null : Convert.ToString(storedValue);
        }

        /// <summary>
        /// Writes every working cell from dv and binds dv in the hidden column, with IsEvent off so
        /// that no write flows back into the model.
        /// </summary>
        private void FillRowFromValue(int row, ZenviVoDicValue dv)
        {
            if (row < 0 || row >= Rows.Count || dv == null) return;

            EnsureDicValueStructure(dv, false);
            bool previousIsEvent = IsEvent;
            IsEvent = false;
            for (int col = 0; col < NWrkColumns; col++)
            {
                Rows[row].Cells[col].Value = GetDisplayValueForColumn(col, GetStoredValueFromDicValue(dv, col));
            }
            Rows[row].Cells[NWrkColumns].Value = dv;
            IsEvent = previousIsEvent;
        }

        /// <summary>
        /// Returns null for an out-of-range row, before any columns exist, and for rows whose
        /// hidden cell holds no value, such as the new row.
        /// </summary>
        private ZenviVoDicValue GetRowDicValue(int row)
        {
            if (row < 0 || row >= Rows.Count || NWrkColumns < 0 || NWrkColumns >= ColumnCount) return null;
            return Rows[row].Cells[NWrkColumns].Value as ZenviVoDicValue;
        }

        private void SetRowDicValue(int row, ZenviVoDicValue dv)
        {
            if (row < 0 || row >= Rows.Count || NWrkColumns < 0 || NWrkColumns >= ColumnCount) return;
            Rows[row].Cells[NWrkColumns].Value = dv;
        }

        /// <summary>
        /// Finds a value's row by reference, skipping the new row, and returns -1 when the value is
        /// not shown.
        /// </summary>
        private int FindRowByValue(ZenviVoDicValue dv)
        {
            if (dv == null) return -1;

            for (int i = 0; i < Rows.Count; i++)
            {
                if (!Rows[i].IsNewRow && ReferenceEquals(GetRowDicValue(i), dv)) return i;
            }

            return -1;
        }

        /// <summary>
        /// Returns the value's row; when it has none, adds and fills one at the end and keeps
        /// DicValuesWrk in step.
        /// </summary>
        private int EnsureVisibleRow(ZenviVoDicValue dv)
        {
            int row = FindRowByValue(dv);
            if (row >= 0) return row;

            bool previousIsEvent = IsEvent;
            IsEvent = false;
            row = Rows.Add();
            SetRowDicValue(row, dv);
            FillRowFromValue(row, dv);
            IsEvent = previousIsEvent;
            if (!DicValuesWrk.Contains(dv)) DicValuesWrk.Add(dv);
            return row;
        }

        /// <summary>
        /// Finds the additional table by name, ignoring case. An empty name, missing tables or an
        /// unknown name all map to table 0.
        /// </summary>
        private int ResolveTableIndex(string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName) || Dic == null || Dic.AddDvTables == null || Dic.AddDvTables.Count == 0) return 0;

            int index = Dic.AddDvTables.FindIndex(t => t != null && string.Equals(t.TableName, tableName, StringComparison.OrdinalIgnoreCase));
            return index >= 0 ? index : 0;
        }

        /// <summary>
        /// DBNull counts as null. Other values compare with the Equals of their runtime type, so a
        /// boxed int and a boxed long of the same number are not equal.
        /// </summary>
        private static bool ValuesEqual(object left, object right)
        {
            if (left == DBNull.Value) left = null;
            if (right == DBNull.Value) right = null;
            if (left == null && right == null) return true;
            if (left == null || right == null) return false;
            return left.Equals(right);
        }

        /// <summary>
        /// Blank input gives null; any other text goes through
        /// DefaultFunctions.RemoveSymbolsInCodes.
        /// </summary>
        private string NormalizeCode(object value)
        {
            string code = Convert.ToString(value);
            if (string.IsNullOrWhiteSpace(code)) return null;
            return DraroTro.DefaultFunctions.RemoveSymbolsInCodes(code);
        }

        /// <summary>
        /// Converts cell or import input into the form stored in the model for that column, and
        /// reports failure with a message instead of throwing. Input is trimmed, and empty text
        /// counts as null. Codes are normalized, parents and self-references are kept as text, sort
        /// numbers are parsed as long with empty meaning 0, and attributes are converted by their
        /// type.
        /// </summary>
        private bool TryConvertCellToStoredValue(int col, object inputValue, out object normalizedValue, out string errorMessage)
        {
            normalizedValue = null;
            errorMessage = null;

            if (inputValue == DBNull.Value) inputValue = null;

            int groupIndex = ColumnIndexes[col].Item1;
            int colIndex = ColumnIndexes[col].Item2;
            string text = inputValue == null ? null : Convert.ToString(inputValue)?.Trim();
            if (string.IsNullOrEmpty(text)) text = null;

            try
            {
                switch (groupIndex)
                {
                    case 1:
                        normalizedValue = NormalizeCode(text);
                        return true;
                    case 3:
                        normalizedValue = NormalizeHierarchyParentCode(text);
                        return true;
                    case 5:
                        normalizedValue = text;
                        return true;
                    case 4:
                    {
                        if (text == null) { normalizedValue = 0L; return true; }

                        if (long.TryParse(text, out long parsedValue))
                        {
                            normalizedValue = parsedValue;
                            return true;
                        }

                        errorMessage = "Номер сортировки должен быть целым числом: '" + text + "'.";
                        return false;
                    }
                    case 2:
                        DraroTro.ZenviVoObjectAttributeHierarchy attrConn = Dic.AttrList[colIndex];
                        // DATE is checked before the dictionary reference, and its conversion is
                        // left to ZenviVoDicValue.TryNormalizeDateAttributeValue with the
                        // untrimmed input.
                        if (attrConn.ObjectValType != null && attrConn.ObjectValType.Equals("DATE", StringComparison.OrdinalIgnoreCase))
                        {
                            return ZenviVoDicValue.TryNormalizeDateAttributeValue(inputValue, out normalizedValue, out errorMessage);
                        }
                        // A combobox attribute stores the chosen code as text.
                        if (attrConn.DicCode != null)
                        {
                            normalizedValue = text;
                            return true;
                        }
                        if (attrConn.ObjectValType != null && attrConn.ObjectValType.Equals("BOOL", StringComparison.OrdinalIgnoreCase))
                        {
                            bool? parsedBool;
                            if (TryParseBool(inputValue, out parsedBool))
                            {
                                normalizedValue = parsedBool;
                                return true;
                            }

                            errorMessage = "Неверное логическое значение: '" + text + "'.";
                            return false;
                        }
                        if (text == null)
                        {
                            normalizedValue = null;
                            return true;
                        }
                        // Typed attributes go through DefaultFunctions.ConvertToType. If that
                        // reports an error, the trimmed text is stored as it is rather than
                        // rejected.
                        if (!string.IsNullOrEmpty(attrConn.ObjectValType))
                        {
                            string conversionError;
                            normalizedValue = DraroTro.DefaultFunctions.ConvertToType(text, attrConn.ObjectValType, null, false, out conversionError);
                            if (conversionError == null) return true;
                        }
                        normalizedValue = text;
                        return true;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }

            // Unknown column groups keep the trimmed text.
            normalizedValue = text;
            return true;
        }

        /// <summary>
        /// Used for display. A bool stays as it is, text that bool.TryParse accepts is converted,
        /// and anything else, null included, shows as the indeterminate state.
        /// </summary>
        private static bool? ConvertToNullableBool(object value)
        {
            if (value == null || value == DBNull.Value) return null;

            if (value is bool)
            {
                return (bool)value;
            }

            bool parsedValue;
            if (bool.TryParse(Convert.ToString(value), out parsedValue))
                return parsedValue;

            return null;
        }

        /// <summary>
        /// Returns false only for text it cannot read. Null, DBNull, empty text and an
        /// indeterminate CheckState give null. "true" or "false" in any letter case, "1" or "да"
        /// give true, and "0" or "нет" give false.
        /// </summary>
        private static bool TryParseBool(object value, out bool? boolValue)
        {
            boolValue = null;

            if (value == null || value == DBNull.Value) return true;

            if (value is bool)
            {
                bool directValue = (bool)value;
                boolValue = directValue;
                return true;
            }

            if (value is CheckState)
            {
                CheckState checkState = (CheckState)value;
                boolValue = checkState == CheckState.Indeterminate ? (bool?)null : checkState == CheckState.Checked;
                return true;
            }

            string text = Convert.ToString(value)?.Trim();
            if (string.IsNullOrEmpty(text)) return true;

            bool parsedValue;
            if (bool.TryParse(text, out parsedValue))
            {
                boolValue = parsedValue;
                return true;
            }

            if (text == "1" || text.Equals("да", StringComparison.OrdinalIgnoreCase))
            {
                boolValue = true;
                return true;
            }

            if (text == "0" || text.Equals("нет", StringComparison.OrdinalIgnoreCase))
            {
                boolValue = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Searches by exact code, among deleted values when deletedOnly is true and among active
        /// ones otherwise, ignoring excludeValue. A blank code finds nothing.
        /// </summary>
        private ZenviVoDicValue FindValueByCode(string code, bool deletedOnly, ZenviVoDicValue excludeValue)
        {
            if (string.IsNullOrEmpty(code) || Dic?.Values == null) return null;

            return Dic.Values.FirstOrDefault(v => !ReferenceEquals(v, excludeValue)
                && (deletedOnly ? v.State == ZenviVoDicValue.DicValueState.Deleted : v.State != ZenviVoDicValue.DicValueState.Deleted)
                && string.Equals(v.ValCode, code, StringComparison.Ordinal));
        }

        /// <summary>
        /// A value in New state that has never had a loaded code. Such values are dropped from the
        /// dictionary outright instead of being marked deleted.
        /// </summary>
        private bool IsTransientNewValue(ZenviVoDicValue dv)
        {
            return dv != null && dv.State == ZenviVoDicValue.DicValueState.New && string.IsNullOrEmpty(GetLoadedCode(dv));
        }

        /// <summary>
        /// Membership in SessionNewValues; unlike IsTransientNewValue, it does not look at State.
        /// </summary>
        private bool IsCreatedInCurrentSession(ZenviVoDicValue dv)
        {
            return dv != null && SessionNewValues.Contains(dv);
        }

        private string GetLoadedCode(ZenviVoDicValue dv)
        {
            return dv == null ? null : dv.LoadedValCode;
        }

        private void SetLoadedCode(ZenviVoDicValue dv, string code)
        {
            if (dv == null) return;
            dv.LoadedValCode = code;
        }
    }
}
