/*
 * Shows the dictionaries on one axis of an area-like object as grid rows, one row per DicSelFrm,
 * with the dictionary name, the member count, a hierarchy combo box, a saved-selection combo box
 * and an image button that opens the selection dialog. AreaDictionariesControl_Init stores the
 * list and the repository model, clears the per-code caches, sets up the grid and queues a reload.
 * FillRowsCore then rebuilds the rows and puts an AreaDictionaryRowInfo into each row's Tag, which
 * the later handlers read. In edit mode, combo changes, the selection dialog, dragging a row and
 * the context menu do not change the grid directly. Instead they start operations through
 * ZenviVoOperationManager against the object named by AreaGnCode, refresh the row on success and
 * notify an ancestor control. Ancestors are reached by walking the Parent chain and invoking
 * methods found by name through reflection.
 */
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using ElveBex.Properties;
using ElveBex.SelectorElem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ElveBex.ZENVIVONavigator.GnArea
{
    public class AreaDictionariesControl : DataGridView
    {
        /// <summary>
        /// Column names, used as keys both in Columns and in row.Cells; the Ensure*Column methods
        /// create columns under these names.
        /// </summary>
        private const string ColumnDicName = "colDicName";
        private const string ColumnCount = "colCount";
        private const string ColumnHierarchy = "colHierarchy";
        private const string ColumnSavedSelection = "colSavedSelection";
        private const string ColumnSelect = "colSelect";
        /// <summary>
        /// Custom data format for the drag payload. A drag whose data lacks this format is never
        /// accepted by this control.
        /// </summary>
        private const string DictionaryDragDataFormat = "ElveBex.AreaDictionaryDragData";
        /// <summary>
        /// Payload kind for a dictionary that is not yet on the area. This control builds it but
        /// refuses to accept it as a drop.
        /// </summary>
        private const string DictionaryDragKindNew = "NewDictionary";
        /// <summary>
        /// Payload kind for a row dragged out of an AreaDictionariesControl; the only kind this
        /// control acts on when dropped.
        /// </summary>
        private const string DictionaryDragKindExisting = "ExistingDictionary";

        /// <summary>
        /// Set by AreaDictionariesControl_Init and never null after it. FillRowsCore enumerates it,
        /// so Init must run before any reload.
        /// </summary>
        private List<DicSelFrm> dics;
        /// <summary>
        /// Repository model read at Init. It is passed to GetDictionary, Count, CheckSavedSelection
        /// and the Selector2 dialog.
        /// </summary>
        private ZenviVoFullModel fModel;
        /// <summary>
        /// Ellipsis bitmap created once in InitializeGrid. It serves as the column image, as the
        /// null-value image and as each select cell's value.
        /// </summary>
        private Image selectButtonImage;
        private ContextMenuStrip rowContextMenu;
        private ToolStripMenuItem openRowMenuItem;
        private ToolStripMenuItem defineDictionariesMenuItem;
        /// <summary>
        /// True while code assigns cell values during a fill or a row refresh. CellValueChanged
        /// checks it so that these assignments are not taken as user edits that would start
        /// operations.
        /// </summary>
        private bool suppressSelectionOperations;
        /// <summary>
        /// Set while a reload is pending, so repeated QueueRowsReload calls before it runs lead to
        /// a single FillRowsCore.
        /// </summary>
        private bool rowsReloadQueued;
        /// <summary>
        /// Drag origin in client coordinates, recorded on every MouseDown. MouseMove measures the
        /// drag threshold from this point.
        /// </summary>
        private Point dragStartPoint = Point.Empty;
        /// <summary>
        /// Row the drag would start from, or -1 when no drag is armed. MouseDown sets it only for a
        /// left press in edit mode on a row outside the combo and select columns.
        /// </summary>
        private int dragStartRowIndex = -1;
        private string dragStartColumnName;
        private bool editMode = false;
        /// <summary>
        /// Saved-selection combo lists per dictionary code, filled lazily by
        /// GetSavedSelectionObjects. Only Init clears it, so one list instance stays the DataSource
        /// for a code across reloads.
        /// </summary>
        private readonly Dictionary<string, List<ZenviVoSelection>> savedSelectionsByDicCode =
            new Dictionary<string, List<ZenviVoSelection>>();
        /// <summary>
        /// Hierarchy combo lists per dictionary code, filled lazily by GetHierarchyObjects and
        /// cleared only in Init.
        /// </summary>
        private readonly Dictionary<string, List<ZenviVoObjectAttributeHierarchy>> hierarchiesByDicCode =
            new Dictionary<string, List<ZenviVoObjectAttributeHierarchy>>();
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Raised on SelectionChanged, on CurrentCellChanged, on ClearCurrentSelection and after a
        /// successful selection edit. A single click can raise it more than once.
        /// </summary>
        public event EventHandler SelectedDicSelFrmChanged;

        /// <summary>
        /// Code of the object whose dictionaries are shown. Operations, drop effects and the
        /// define-dictionaries menu item do nothing while it is blank.
        /// </summary>
        public string AreaGnCode { get; set; }
        /// <summary>
        /// Axis of this grid. Drop and move-permission checks treat "Y" (any case) as the Y axis
        /// and every other value, null included, as X. The value is also put into drag payloads and
        /// passed to ancestor callbacks.
        /// </summary>
        public string AxisKey { get; set; }
        /// <summary>
        /// Object type whose operation key GetAreaLikeObjectTypeKey returns for every operation
        /// target built here.
        /// </summary>
        public ZENVIVOGnTypes AreaLikeGnType { get; set; } = ZENVIVOGnTypes.Area;

        public AreaDictionariesControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Maps AreaLikeGnType to the object-type key the operation registry uses for
        /// ZenviVoOperationTarget.ObjectType.
        /// </summary>
        private string GetAreaLikeObjectTypeKey()
        {
            return ZenviVoGnOperationsRegistrar.GetObjectTypeKey(AreaLikeGnType);
        }

        /// <summary>
        /// Setting the value reapplies edit mode at once, updating columns, existing rows, drop
        /// acceptance and menu items without a reload.
        /// </summary>
        public bool GnEditMode
        {
            get { return editMode; }
            set
            {
                editMode = value;
                ApplyEditMode();
            }
        }

        /// <summary>
        /// Builds a payload of the "new dictionary" kind with no axis and row index -1. This
        /// control's own drop logic returns DragDropEffects.None for that kind.
        /// </summary>
        public static DataObject CreateNewDictionaryDragData(string dicCode)
        {
            return CreateDictionaryDragData(DictionaryDragKindNew, dicCode, null, -1);
        }

        /// <summary>
        /// Payload for a row dragged out of this grid. The axis key and row index let the drop
        /// target detect a reorder on the same axis.
        /// </summary>
        private static DataObject CreateExistingDictionaryDragData(string dicCode, string axisKey, int rowIndex)
        {
            return CreateDictionaryDragData(DictionaryDragKindExisting, dicCode, axisKey, rowIndex);
        }

        /// <summary>
        /// Stores the payload as a JSON string under the custom format, for example
        /// {"Kind":"ExistingDictionary","DicCode":"D1","AxisKey":"X","RowIndex":2}. A null axis key
        /// becomes a JSON null.
        /// </summary>
        private static DataObject CreateDictionaryDragData(string kind, string dicCode, string axisKey, int rowIndex)
        {
            DataObject dataObject = new DataObject();
            JObject payload = new JObject();
            payload["Kind"] = kind;
            payload["DicCode"] = dicCode;
            payload["AxisKey"] = axisKey;
            payload["RowIndex"] = rowIndex;
            dataObject.SetData(DictionaryDragDataFormat, payload.ToString());
            return dataObject;
        }

        /// <summary>
        /// Reads a payload written by CreateDictionaryDragData. It returns false when the data is
        /// null, lacks the format, is blank or is not JSON, and it also returns false when the kind
        /// or the code is blank. A missing or null RowIndex leaves -1, and the axis key may come
        /// back null.
        /// </summary>
        private static bool TryGetDictionaryDragData(
            IDataObject dataObject,
            out string kind,
            out string dicCode,
            out string axisKey,
            out int rowIndex)
        {
            // Out values are reset first so that callers see null and -1 on every false return.
            kind = null;
            dicCode = null;
            axisKey = null;
            rowIndex = -1;

            if (dataObject == null || !dataObject.GetDataPresent(DictionaryDragDataFormat))
                return false;

            string rawData = dataObject.GetData(DictionaryDragDataFormat) as string;
            if (string.IsNullOrWhiteSpace(rawData))
                return false;

            JObject payload;
            // Malformed JSON is treated as "not our payload" rather than raising an error during
            // drag feedback.
            try
            {
                payload = JObject.Parse(rawData);
            }
            catch
            {
                return false;
            }

            kind = payload.Value<string>("Kind");
            dicCode = payload.Value<string>("DicCode");
            axisKey = payload.Value<string>("AxisKey");

            JToken rowIndexToken = payload["RowIndex"];
            if (rowIndexToken != null && rowIndexToken.Type != JTokenType.Null)
                rowIndex = rowIndexToken.Value<int>();

            return !string.IsNullOrWhiteSpace(kind) && !string.IsNullOrWhiteSpace(dicCode);
        }

        /// <summary>
        /// CurrentDicSelFrm, CurrentDictionary, CurrentSelection and CurrentDicCode all read the
        /// row found by GetCurrentRowInfo. They return null when no row is current or the row
        /// carries no info.
        /// </summary>
        public DicSelFrm CurrentDicSelFrm
        {
            get
            {
                AreaDictionaryRowInfo info = GetCurrentRowInfo();
                return info == null ? null : info.DicSelFrm;
            }
        }

        public ZenviVoDictionary CurrentDictionary
        {
            get
            {
                AreaDictionaryRowInfo info = GetCurrentRowInfo();
                return info == null ? null : info.Dictionary;
            }
        }

        public ZenviVoSelection CurrentSelection
        {
            get
            {
                AreaDictionaryRowInfo info = GetCurrentRowInfo();
                return info == null ? null : info.Selection;
            }
        }

        public string CurrentDicCode
        {
            get
            {
                AreaDictionaryRowInfo info = GetCurrentRowInfo();
                return info == null ? null : info.DicCode;
            }
        }

        /// <summary>
        /// May be called again for a new list. Handlers are detached before they are attached, the
        /// menu is reused and the columns are reconfigured in place, so repeated calls do not stack
        /// subscriptions.
        /// </summary>
        public void AreaDictionariesControl_Init(List<DicSelFrm> Dics)
        {
            // A null list is replaced by an empty one, which yields an empty grid.
            dics = Dics ?? new List<DicSelFrm>();
            fModel = Globals.ThisAddIn.RepositoryDev;
            // Clearing both caches makes the next fill reread hierarchies and saved selections
            // from the repository.
            savedSelectionsByDicCode.Clear();
            hierarchiesByDicCode.Clear();

            InitializeGrid();
            // The fill is deferred through the message loop when the window handle exists, and
            // runs at once otherwise.
            QueueRowsReload();
        }

        public void ClearCurrentSelection()
        {
            ClearCurrentSelectionCore(true);
        }

        /// <summary>
        /// Same as ClearCurrentSelection but without raising SelectedDicSelFrmChanged. FillRowsCore
        /// uses it so that a rebuild does not report a selection change.
        /// </summary>
        public void ClearCurrentSelectionSilently()
        {
            ClearCurrentSelectionCore(false);
        }

        /// <summary>
        /// Does nothing on an empty grid. Otherwise it selects row 0 and makes its first cell
        /// current.
        /// </summary>
        public void SelectFirstRow()
        {
            if (Rows.Count <= 0)
                return;

            SetCurrentRow(Rows[0]);
        }

        /// <summary>
        /// Sets up grid behaviour, creates the columns and the select image, wires the context menu
        /// and attaches the event handlers. ApplyEditMode runs last so that the per-mode flags win
        /// over the defaults set here.
        /// </summary>
        private void InitializeGrid()
        {
            AutoGenerateColumns = false;
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            AllowUserToResizeRows = false;
            MultiSelect = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            RowHeadersVisible = false;
            ColumnHeadersVisible = false;
            ShowCellToolTips = true;
            // Cell font is an 8-point copy of the control font's family and style. Together with
            // the 18-pixel row height it gives compact rows.
            DefaultCellStyle.Font = new Font(Font.FontFamily, 8.0f, Font.Style);
            DefaultCellStyle.WrapMode = DataGridViewTriState.False;
            RowsDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            RowTemplate.Height = 18;
            // With EditProgrammatically, a combo opens only through BeginEdit in
            // BeginHierarchyComboEdit or BeginSavedSelectionComboEdit, never from a keypress.
            EditMode = DataGridViewEditMode.EditProgrammatically;

            // ApplyEditMode at the end resets this to the current edit mode, so drops are accepted
            // only while editing.
            AllowDrop = true;
            EnsureGridColumns();
            selectButtonImage = CreateEllipsisImage();
            EnsureSelectButtonImage();
            InitializeRowContextMenu();

            // Removing before adding keeps a single subscription per handler when Init runs more
            // than once.
            CellClick -= AreaDictionariesControl_CellClick;
            CellClick += AreaDictionariesControl_CellClick;
            CellDoubleClick -= AreaDictionariesControl_CellDoubleClick;
            CellDoubleClick += AreaDictionariesControl_CellDoubleClick;
            CellMouseDown -= AreaDictionariesControl_CellMouseDown;
            CellMouseDown += AreaDictionariesControl_CellMouseDown;
            SelectionChanged -= AreaDictionariesControl_SelectionChanged;
            SelectionChanged += AreaDictionariesControl_SelectionChanged;
            CurrentCellChanged -= AreaDictionariesControl_CurrentCellChanged;
            CurrentCellChanged += AreaDictionariesControl_CurrentCellChanged;
            CellToolTipTextNeeded -= AreaDictionariesControl_CellToolTipTextNeeded;
            CellToolTipTextNeeded += AreaDictionariesControl_CellToolTipTextNeeded;
            DataError -= AreaDictionariesControl_DataError;
            DataError += AreaDictionariesControl_DataError;
            CurrentCellDirtyStateChanged -= AreaDictionariesControl_CurrentCellDirtyStateChanged;
            CurrentCellDirtyStateChanged += AreaDictionariesControl_CurrentCellDirtyStateChanged;
            CellValueChanged -= AreaDictionariesControl_CellValueChanged;
            CellValueChanged += AreaDictionariesControl_CellValueChanged;
            MouseDown -= AreaDictionariesControl_MouseDown;
            MouseDown += AreaDictionariesControl_MouseDown;
            MouseMove -= AreaDictionariesControl_MouseMove;
            MouseMove += AreaDictionariesControl_MouseMove;
            MouseUp -= AreaDictionariesControl_MouseUp;
            MouseUp += AreaDictionariesControl_MouseUp;
            DragEnter -= AreaDictionariesControl_DragEnter;
            DragEnter += AreaDictionariesControl_DragEnter;
            DragOver -= AreaDictionariesControl_DragOver;
            DragOver += AreaDictionariesControl_DragOver;
            DragDrop -= AreaDictionariesControl_DragDrop;
            DragDrop += AreaDictionariesControl_DragDrop;
            ApplyEditMode();
        }

        /// <summary>
        /// The grid itself is left writable and editability is decided per column and per cell.
        /// Name, count and select columns are always read-only, while the two combo columns follow
        /// the edit mode.
        /// </summary>
        private void ApplyEditMode()
        {
            ReadOnly = false;
            AllowDrop = editMode;
            MultiSelect = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            EditMode = DataGridViewEditMode.EditProgrammatically;

            // Columns may not exist yet when GnEditMode is set before Init, hence the null checks.
            if (Columns[ColumnDicName] != null)
                Columns[ColumnDicName].ReadOnly = true;
            if (Columns[ColumnCount] != null)
                Columns[ColumnCount].ReadOnly = true;
            if (Columns[ColumnHierarchy] != null)
                Columns[ColumnHierarchy].ReadOnly = !editMode;
            if (Columns[ColumnSavedSelection] != null)
                Columns[ColumnSavedSelection].ReadOnly = !editMode;
            if (Columns[ColumnSelect] != null)
                Columns[ColumnSelect].ReadOnly = true;

            // Cell-level settings are needed on top of the column flags, because the
            // measures-dictionary row must stay read-only even in edit mode.
            foreach (DataGridViewRow row in Rows)
            {
                AreaDictionaryRowInfo info = row == null ? null : row.Tag as AreaDictionaryRowInfo;
                if (info != null)
                {
                    ApplyHierarchyCellEditMode(row, info.DicCode);
                    ApplySavedSelectionCellEditMode(row, info.DicCode);
                }
            }

            // These values hold only until the menu opens, when RowContextMenu_Opening recomputes
            // them for the current row.
            if (openRowMenuItem != null)
                openRowMenuItem.Enabled = editMode;
            if (defineDictionariesMenuItem != null)
                defineDictionariesMenuItem.Enabled = editMode;
        }

        /// <summary>
        /// Call order sets the column order when the columns are created fresh: name, count,
        /// hierarchy, saved selection, select.
        /// </summary>
        private void EnsureGridColumns()
        {
            EnsureDicNameColumn();
            EnsureCountColumn();
            EnsureHierarchyColumn();
            EnsureSavedSelectionColumn();
            EnsureSelectButtonColumn();
        }

        /// <summary>
        /// If a text column with this name exists it is reconfigured in place and nothing is added;
        /// otherwise a new column is appended. The other Ensure*Column methods follow the same
        /// pattern.
        /// </summary>
        private void EnsureDicNameColumn()
        {
            DataGridViewTextBoxColumn dicNameColumn =
                Columns[ColumnDicName] as DataGridViewTextBoxColumn;

            if (dicNameColumn != null)
            {
                dicNameColumn.HeaderText = "Справочник";
                dicNameColumn.ReadOnly = true;
                dicNameColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
                dicNameColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                dicNameColumn.Width = 160;
                return;
            }

            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn
            {
                Name = ColumnDicName,
                HeaderText = "Справочник",
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 160
            };

            Columns.Add(column);
        }

        private void EnsureCountColumn()
        {
            DataGridViewTextBoxColumn countColumn =
                Columns[ColumnCount] as DataGridViewTextBoxColumn;

            if (countColumn != null)
            {
                countColumn.HeaderText = "Количество";
                countColumn.ReadOnly = true;
                countColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
                countColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                countColumn.Width = 65;
                return;
            }

            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn
            {
                Name = ColumnCount,
                HeaderText = "Количество",
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 65
            };

            Columns.Add(column);
        }

        /// <summary>
        /// Combo items are shown by ObjName while the cell value is the ObjCode string.
        /// ConfigureHierarchyCell and SaveSelectedHierarchy rely on that code value.
        /// </summary>
        private void EnsureHierarchyColumn()
        {
            DataGridViewComboBoxColumn hierarchyColumn =
                Columns[ColumnHierarchy] as DataGridViewComboBoxColumn;

            if (hierarchyColumn != null)
            {
                hierarchyColumn.HeaderText = "Иерархия";
                hierarchyColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
                hierarchyColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                hierarchyColumn.Width = 150;
                hierarchyColumn.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
                hierarchyColumn.FlatStyle = FlatStyle.Standard;
                hierarchyColumn.DisplayMember = "ObjName";
                hierarchyColumn.ValueMember = "ObjCode";
                return;
            }

            DataGridViewComboBoxColumn column = new DataGridViewComboBoxColumn
            {
                Name = ColumnHierarchy,
                HeaderText = "Иерархия",
                SortMode = DataGridViewColumnSortMode.NotSortable,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 150,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                FlatStyle = FlatStyle.Standard,
                DisplayMember = "ObjName",
                ValueMember = "ObjCode"
            };

            Columns.Add(column);
        }

        /// <summary>
        /// Same binding as the hierarchy column: ObjName is shown and the ObjCode string is stored
        /// as the cell value.
        /// </summary>
        private void EnsureSavedSelectionColumn()
        {
            DataGridViewComboBoxColumn savedSelectionColumn =
                Columns[ColumnSavedSelection] as DataGridViewComboBoxColumn;

            if (savedSelectionColumn != null)
            {
                savedSelectionColumn.HeaderText = "Сохраненный отбор";
                savedSelectionColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
                savedSelectionColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                savedSelectionColumn.Width = 150;
                savedSelectionColumn.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
                savedSelectionColumn.FlatStyle = FlatStyle.Standard;
                savedSelectionColumn.DisplayMember = "ObjName";
                savedSelectionColumn.ValueMember = "ObjCode";
                return;
            }

            DataGridViewComboBoxColumn column = new DataGridViewComboBoxColumn
            {
                Name = ColumnSavedSelection,
                HeaderText = "Сохраненный отбор",
                SortMode = DataGridViewColumnSortMode.NotSortable,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 150,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                FlatStyle = FlatStyle.Standard,
                DisplayMember = "ObjName",
                ValueMember = "ObjCode"
            };

            Columns.Add(column);
        }

        /// <summary>
        /// Narrow image column that holds the 16x16 ellipsis image, centered.
        /// </summary>
        private void EnsureSelectButtonColumn()
        {
            DataGridViewImageColumn selectColumn =
                Columns[ColumnSelect] as DataGridViewImageColumn;

            if (selectColumn != null)
            {
                selectColumn.HeaderText = "Отбор";
                selectColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                selectColumn.Width = 28;
                selectColumn.ImageLayout = DataGridViewImageCellLayout.Normal;
                selectColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                return;
            }

            DataGridViewImageColumn column = new DataGridViewImageColumn
            {
                Name = ColumnSelect,
                HeaderText = "Отбор",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 28,
                ImageLayout = DataGridViewImageCellLayout.Normal
            };
            column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            Columns.Add(column);
        }

        /// <summary>
        /// NullValue is set as well so that a select cell whose value is null still shows the
        /// image.
        /// </summary>
        private void EnsureSelectButtonImage()
        {
            DataGridViewImageColumn selectColumn =
                Columns[ColumnSelect] as DataGridViewImageColumn;

            if (selectColumn == null)
                return;

            selectColumn.Image = selectButtonImage;
            selectColumn.DefaultCellStyle.NullValue = selectButtonImage;
        }

        /// <summary>
        /// The menu and its two items are created once and reused on later Init calls. Only the
        /// assignment to ContextMenuStrip is repeated.
        /// </summary>
        private void InitializeRowContextMenu()
        {
            if (rowContextMenu == null)
            {
                rowContextMenu = new ContextMenuStrip();

                openRowMenuItem = new ToolStripMenuItem("Открыть");
                openRowMenuItem.Click += OpenRowMenuItem_Click;
                rowContextMenu.Items.Add(openRowMenuItem);
                defineDictionariesMenuItem = new ToolStripMenuItem("Определить справочники");
                defineDictionariesMenuItem.Click += DefineDictionariesMenuItem_Click;
                rowContextMenu.Items.Add(defineDictionariesMenuItem);

                rowContextMenu.Opening += RowContextMenu_Opening;
            }

            ContextMenuStrip = rowContextMenu;
        }

        /// <summary>
        /// Coalesces reload requests. With a handle, BeginInvoke posts a single
        /// ProcessPendingRowsReload to the message loop, so several calls within one event lead to
        /// one rebuild. Without a handle the fill runs synchronously. A disposed control is
        /// ignored.
        /// </summary>
        private void QueueRowsReload()
        {
            if (IsDisposed)
                return;

            if (rowsReloadQueued)
                return;

            rowsReloadQueued = true;

            if (IsHandleCreated)
            {
                BeginInvoke((Action)ProcessPendingRowsReload);
                return;
            }

            ProcessPendingRowsReload();
        }

        /// <summary>
        /// The flag is cleared before filling, so a reload requested during the fill queues a new
        /// one instead of being lost.
        /// </summary>
        private void ProcessPendingRowsReload()
        {
            if (IsDisposed)
                return;

            rowsReloadQueued = false;
            FillRowsCore();
        }

        /// <summary>
        /// Rebuilds every row from dics. Each row gets an AreaDictionaryRowInfo in its Tag plus
        /// name, count, select image and both configured combos. The suppress flag is reset in
        /// finally even if a row fails. Afterwards the current cell and selection are cleared
        /// without raising the event, and an ancestor is told which axis was reloaded.
        /// </summary>
        private void FillRowsCore()
        {
            suppressSelectionOperations = true;

            try
            {
                Rows.Clear();

                foreach (DicSelFrm dicSelFrm in dics)
                {
                    // A null entry still produces a row, with null selection, dictionary and code
                    // and therefore blank cells.
                    ZenviVoSelection selection = dicSelFrm == null ? null : dicSelFrm.Selection;
                    ZenviVoDictionary dictionary = GetDictionary(dicSelFrm);
                    string dicCode = GetDicCode(dicSelFrm, dictionary);
                    string dicName = dictionary == null ? null : dictionary.ObjName;
                    object count = GetCount(selection);

                    int rowIndex = Rows.Add();
                    DataGridViewRow row = Rows[rowIndex];
                    // The Tag is the link every handler uses to get from a grid row back to its
                    // DicSelFrm, selection and code.
                    row.Tag = new AreaDictionaryRowInfo(dicSelFrm, selection, dictionary, dicCode);
                    row.Cells[ColumnDicName].Value = dicName;
                    row.Cells[ColumnCount].Value = count;
                    // The value is set per cell, in addition to the column image, so the button
                    // shows in each filled row.
                    row.Cells[ColumnSelect].Value = selectButtonImage;
                    row.Cells[ColumnSelect].ToolTipText = "Отбор";
                    ConfigureHierarchyCell(row, dicCode, selection);
                    ConfigureSavedSelectionCell(row, dicCode, selection);
                }
            }
            finally
            {
                suppressSelectionOperations = false;
            }

            // Clearing runs after the flag is reset, and silently, so rebuilding the rows does not
            // raise SelectedDicSelFrmChanged.
            ClearCurrentSelectionSilently();
            NotifyAreaTabRowsReloaded();
        }

        /// <summary>
        /// Binds the cell to the cached hierarchy list and sets its value to the selection's
        /// HierCode only when the list holds an item with that code; otherwise the value is null.
        /// For example, HierCode "H2" with list [blank, H1, H2] gives "H2", while "H9" or a null
        /// selection gives null.
        /// </summary>
        private void ConfigureHierarchyCell(DataGridViewRow row, string dicCode, ZenviVoSelection selection)
        {
            DataGridViewComboBoxCell hierarchyCell =
                row.Cells[ColumnHierarchy] as DataGridViewComboBoxCell;

            if (hierarchyCell == null)
                return;

            List<ZenviVoObjectAttributeHierarchy> hierarchies = GetHierarchyObjects(dicCode);
            hierarchyCell.DisplayMember = "ObjName";
            hierarchyCell.ValueMember = "ObjCode";
            // DataSource is set before Value, so the chosen code is matched against the new list.
            hierarchyCell.DataSource = hierarchies;
            ApplyHierarchyCellEditMode(row, dicCode);

            string currentCode = selection != null ? selection.HierCode : null;
            hierarchyCell.Value =
                hierarchies.Any(x => x != null && string.Equals(x.ObjCode, currentCode, StringComparison.Ordinal))
                    ? currentCode
                    : null;
        }

        /// <summary>
        /// Builds the hierarchy items for a dictionary. A blank first item with a null ObjCode
        /// allows "no hierarchy", followed by the dictionary's non-null HierList entries. A
        /// non-empty code caches the list; an empty code gets a fresh list with only the blank item
        /// on each call.
        /// </summary>
        private List<ZenviVoObjectAttributeHierarchy> GetHierarchyObjects(string dicCode)
        {
            List<ZenviVoObjectAttributeHierarchy> hierarchies;
            if (!string.IsNullOrEmpty(dicCode) && hierarchiesByDicCode.TryGetValue(dicCode, out hierarchies))
                return hierarchies;

            hierarchies = new List<ZenviVoObjectAttributeHierarchy>
            {
                new ZenviVoObjectAttributeHierarchy
                {
                    ObjCode = null,
                    ObjName = string.Empty
                }
            };

            // Repository lookup returns null for unknown codes, which leaves just the blank item.
            ZenviVoDictionary dictionary = GetDictionaryByDicCode(dicCode);
            if (dictionary != null && dictionary.HierList != null)
            {
                hierarchies.AddRange(dictionary.HierList
                    .Where(x => x != null));
            }

            if (!string.IsNullOrEmpty(dicCode))
                hierarchiesByDicCode[dicCode] = hierarchies;

            return hierarchies;
        }

        /// <summary>
        /// Cell editability follows the edit mode, except for the dictionary whose code equals
        /// Settings.Default.MeasuresCode, whose cell is read-only in every mode. DisplayStyle
        /// Nothing hides the drop-down button so read-only cells look like plain text.
        /// </summary>
        private void ApplyHierarchyCellEditMode(DataGridViewRow row, string dicCode)
        {
            DataGridViewComboBoxCell hierarchyCell =
                row == null ? null : row.Cells[ColumnHierarchy] as DataGridViewComboBoxCell;

            if (hierarchyCell == null)
                return;

            bool measuresDictionary = string.Equals(dicCode, Settings.Default.MeasuresCode, StringComparison.Ordinal);
            hierarchyCell.ReadOnly = !editMode || measuresDictionary;
            hierarchyCell.DisplayStyle = editMode && !measuresDictionary
                ? DataGridViewComboBoxDisplayStyle.DropDownButton
                : DataGridViewComboBoxDisplayStyle.Nothing;
            hierarchyCell.FlatStyle = FlatStyle.Standard;
        }

        /// <summary>
        /// Binds the cell to the saved-selection list and works out which item to show. A selection
        /// covering all members maps to "ALL"; otherwise CheckSavedSelection against the model
        /// supplies a saved-selection code. The cell gets that code only if the list contains it,
        /// else null, which shows an empty cell.
        /// </summary>
        private void ConfigureSavedSelectionCell(DataGridViewRow row, string dicCode, ZenviVoSelection selection)
        {
            DataGridViewComboBoxCell savedSelectionCell =
                row.Cells[ColumnSavedSelection] as DataGridViewComboBoxCell;

            if (savedSelectionCell == null)
                return;

            List<ZenviVoSelection> savedSelections = GetSavedSelectionObjects(dicCode);
            savedSelectionCell.DisplayMember = "ObjName";
            savedSelectionCell.ValueMember = "ObjCode";
            savedSelectionCell.DataSource = savedSelections;
            ApplySavedSelectionCellEditMode(row, dicCode);

            string currentCode = null;
            if (selection != null)
            {
                if (selection.IsSelectionAll())
                    currentCode = "ALL";
                else
                    currentCode = selection.CheckSavedSelection(fModel);
            }

            // Setting a code that is not in the list is avoided; null is used instead. DataError
            // handling also ignores such mismatches.
            if (!string.IsNullOrEmpty(currentCode) &&
                savedSelections.Any(x => string.Equals(x.ObjCode, currentCode, StringComparison.Ordinal)))
            {
                savedSelectionCell.Value = currentCode;
            }
            else
            {
                savedSelectionCell.Value = null;
            }
        }

        /// <summary>
        /// Builds the saved-selection items. The list starts with the synthetic "ALL" item and
        /// continues with the dictionary's SavedSelection entries. An empty code gets a fresh,
        /// uncached list holding only "ALL"; a non-empty code is cached.
        /// </summary>
        private List<ZenviVoSelection> GetSavedSelectionObjects(string dicCode)
        {
            if (string.IsNullOrEmpty(dicCode))
                return new List<ZenviVoSelection> { CreateAllSelectionObject(dicCode) };

            List<ZenviVoSelection> savedSelections;
            if (savedSelectionsByDicCode.TryGetValue(dicCode, out savedSelections))
                return savedSelections;

            savedSelections = new List<ZenviVoSelection>
            {
                CreateAllSelectionObject(dicCode)
            };
            ZenviVoDictionary dictionary = GetDictionaryByDicCode(dicCode);
            if (dictionary != null && dictionary.SavedSelection != null)
            {
                savedSelections.AddRange(dictionary.SavedSelection);
            }

            savedSelectionsByDicCode[dicCode] = savedSelections;
            return savedSelections;
        }

        /// <summary>
        /// Synthetic item with ObjCode "ALL" and an empty SelectionRule.
        /// ConfigureSavedSelectionCell maps a selection covering all members to the same "ALL"
        /// code.
        /// </summary>
        private static ZenviVoSelection CreateAllSelectionObject(string dicCode)
        {
            return new ZenviVoSelection(
                "ALL",
                "ВСЕ",
                dicCode,
                new SelectionRule());
        }

        /// <summary>
        /// Same rule as ApplyHierarchyCellEditMode: editable only in edit mode, and never for the
        /// measures dictionary.
        /// </summary>
        private void ApplySavedSelectionCellEditMode(DataGridViewRow row, string dicCode)
        {
            DataGridViewComboBoxCell savedSelectionCell =
                row == null ? null : row.Cells[ColumnSavedSelection] as DataGridViewComboBoxCell;

            if (savedSelectionCell == null)
                return;

            bool measuresDictionary = string.Equals(dicCode, Settings.Default.MeasuresCode, StringComparison.Ordinal);
            savedSelectionCell.ReadOnly = !editMode || measuresDictionary;
            savedSelectionCell.DisplayStyle = editMode && !measuresDictionary
                ? DataGridViewComboBoxDisplayStyle.DropDownButton
                : DataGridViewComboBoxDisplayStyle.Nothing;
            savedSelectionCell.FlatStyle = FlatStyle.Standard;
        }
    
        /// <summary>
        /// Commits a combo pick as soon as the cell becomes dirty. CellValueChanged then fires when
        /// an item is chosen, not only when the cell loses focus, which is what starts the save.
        /// </summary>
        private void AreaDictionariesControl_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (IsCurrentCellDirty && CurrentCell != null &&
                (string.Equals(Columns[CurrentCell.ColumnIndex].Name, ColumnHierarchy, StringComparison.Ordinal) ||
                 string.Equals(Columns[CurrentCell.ColumnIndex].Name, ColumnSavedSelection, StringComparison.Ordinal)))
            {
                CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Routes committed combo values to the matching save method. It is ignored outside edit
        /// mode, during programmatic fills and for header indices.
        /// </summary>
        private void AreaDictionariesControl_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (!editMode || suppressSelectionOperations)
                return;

            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            string columnName = Columns[e.ColumnIndex].Name;
            if (string.Equals(columnName, ColumnHierarchy, StringComparison.Ordinal))
            {
                SaveSelectedHierarchy(Rows[e.RowIndex]);
            }
            else if (string.Equals(columnName, ColumnSavedSelection, StringComparison.Ordinal))
                SaveSelectedSavedSelection(Rows[e.RowIndex]);
        }

        /// <summary>
        /// A click on the select column makes the row current and, in edit mode only, opens the
        /// selection dialog. A click on either combo column makes the row current and tries to drop
        /// the list down; the Begin*ComboEdit methods return at once outside edit mode. Other
        /// columns keep the grid's default selection behaviour.
        /// </summary>
        private void AreaDictionariesControl_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            string columnName = Columns[e.ColumnIndex].Name;
            if (string.Equals(columnName, ColumnSelect, StringComparison.Ordinal))
            {
                SetCurrentRow(Rows[e.RowIndex], e.ColumnIndex);

                if (!editMode)
                    return;

                OpenSelectionDialog(Rows[e.RowIndex]);
            }
            else if (string.Equals(columnName, ColumnHierarchy, StringComparison.Ordinal))
            {
                SetCurrentRow(Rows[e.RowIndex], e.ColumnIndex);
                BeginHierarchyComboEdit(Rows[e.RowIndex]);
            }
            else if (string.Equals(columnName, ColumnSavedSelection, StringComparison.Ordinal))
            {
                SetCurrentRow(Rows[e.RowIndex], e.ColumnIndex);
                BeginSavedSelectionComboEdit(Rows[e.RowIndex]);
            }
        }

        /// <summary>
        /// Edit mode only. A header double-click (negative column) is treated as column 0. Combo
        /// columns open their lists, while every other column, the name, count and select columns
        /// included, opens the selection dialog.
        /// </summary>
        private void AreaDictionariesControl_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (!editMode || e.RowIndex < 0)
                return;

            int columnIndex = e.ColumnIndex >= 0 ? e.ColumnIndex : 0;
            string columnName = columnIndex >= 0 && columnIndex < Columns.Count ? Columns[columnIndex].Name : null;
            SetCurrentRow(Rows[e.RowIndex], columnIndex);

            if (string.Equals(columnName, ColumnHierarchy, StringComparison.Ordinal))
            {
                BeginHierarchyComboEdit(Rows[e.RowIndex]);
            }
            else if (string.Equals(columnName, ColumnSavedSelection, StringComparison.Ordinal))
            {
                BeginSavedSelectionComboEdit(Rows[e.RowIndex]);
            }
            else
                OpenSelectionDialog(Rows[e.RowIndex]);
        }

        /// <summary>
        /// Makes the hierarchy cell current, enters edit and drops the list down, so a single click
        /// shows the choices. It returns without effect outside edit mode, for the measures
        /// dictionary or for a read-only cell.
        /// </summary>
        private void BeginHierarchyComboEdit(DataGridViewRow row)
        {
            if (!editMode || row == null || row.Index < 0)
                return;

            AreaDictionaryRowInfo rowInfo = row.Tag as AreaDictionaryRowInfo;
            if (rowInfo == null || string.Equals(rowInfo.DicCode, Settings.Default.MeasuresCode, StringComparison.Ordinal))
                return;

            DataGridViewCell hierarchyCell = row.Cells[ColumnHierarchy];
            if (hierarchyCell == null || hierarchyCell.ReadOnly)
                return;

            // Any exception from changing the current cell or starting the edit is swallowed, so a
            // click that cannot begin editing just leaves the row selected.
            try
            {
                CurrentCell = hierarchyCell;
                BeginEdit(true);
                DataGridViewComboBoxEditingControl combo = EditingControl as DataGridViewComboBoxEditingControl;
                if (combo != null)
                    combo.DroppedDown = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same sequence as BeginHierarchyComboEdit, for the saved-selection cell.
        /// </summary>
        private void BeginSavedSelectionComboEdit(DataGridViewRow row)
        {
            if (!editMode || row == null || row.Index < 0)
                return;

            AreaDictionaryRowInfo rowInfo = row.Tag as AreaDictionaryRowInfo;
            if (rowInfo == null || string.Equals(rowInfo.DicCode, Settings.Default.MeasuresCode, StringComparison.Ordinal))
                return;

            DataGridViewCell savedSelectionCell = row.Cells[ColumnSavedSelection];
            if (savedSelectionCell == null || savedSelectionCell.ReadOnly)
                return;

            try
            {
                CurrentCell = savedSelectionCell;
                BeginEdit(true);
                DataGridViewComboBoxEditingControl combo = EditingControl as DataGridViewComboBoxEditingControl;
                if (combo != null)
                    combo.DroppedDown = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// A right click makes the row under the pointer current before the context menu opens, so
        /// RowContextMenu_Opening and the menu actions act on that row.
        /// </summary>
        private void AreaDictionariesControl_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex < 0)
                return;

            if (e.Button == MouseButtons.Right)
                SetCurrentRow(Rows[e.RowIndex], e.ColumnIndex >= 0 ? e.ColumnIndex : 0);
        }

        /// <summary>
        /// Arms a possible row drag. The start point is recorded on every press, but the row is
        /// armed only for a left press in edit mode on a row cell outside the hierarchy,
        /// saved-selection and select columns, so combo and button clicks never start a drag.
        /// </summary>
        private void AreaDictionariesControl_MouseDown(object sender, MouseEventArgs e)
        {
            dragStartRowIndex = -1;
            dragStartColumnName = null;
            dragStartPoint = e.Location;

            if (!editMode || e.Button != MouseButtons.Left)
                return;

            HitTestInfo hit = HitTest(e.X, e.Y);
            if (hit.RowIndex < 0)
                return;

            string columnName = hit.ColumnIndex >= 0 && hit.ColumnIndex < Columns.Count ? Columns[hit.ColumnIndex].Name : null;
            if (string.Equals(columnName, ColumnHierarchy, StringComparison.Ordinal) ||
                string.Equals(columnName, ColumnSavedSelection, StringComparison.Ordinal) ||
                string.Equals(columnName, ColumnSelect, StringComparison.Ordinal))
                return;

            dragStartRowIndex = hit.RowIndex;
            dragStartColumnName = columnName;
        }

        /// <summary>
        /// Starts the drag once the pointer leaves a DragSize box centered on the press point. With
        /// DragSize 4x4 and a press at (100,50) the box covers x 98 to 101, so moving to x 102
        /// starts the drag. Rows without a non-blank dictionary code are not draggable.
        /// </summary>
        private void AreaDictionariesControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (!editMode || e.Button != MouseButtons.Left || dragStartRowIndex < 0)
                return;

            Size dragSize = SystemInformation.DragSize;
            Rectangle dragBox = new Rectangle(
                dragStartPoint.X - dragSize.Width / 2,
                dragStartPoint.Y - dragSize.Height / 2,
                dragSize.Width,
                dragSize.Height);

            if (dragBox.Contains(e.Location))
                return;

            // The armed index may be past the end if the rows were rebuilt since the press.
            if (dragStartRowIndex >= Rows.Count)
                return;

            DataGridViewRow row = Rows[dragStartRowIndex];
            AreaDictionaryRowInfo rowInfo = row == null ? null : row.Tag as AreaDictionaryRowInfo;
            if (rowInfo == null || string.IsNullOrWhiteSpace(rowInfo.DicCode))
                return;

            // The drag state is cleared before DoDragDrop, which runs until the drop ends, so the
            // same press cannot start a second drag afterwards.
            dragStartRowIndex = -1;
            dragStartColumnName = null;
            DoDragDrop(
                CreateExistingDictionaryDragData(rowInfo.DicCode, AxisKey, row.Index),
                DragDropEffects.Move);
        }

        /// <summary>
        /// Releasing the button disarms any pending drag that never passed the threshold.
        /// </summary>
        private void AreaDictionariesControl_MouseUp(object sender, MouseEventArgs e)
        {
            dragStartRowIndex = -1;
            dragStartColumnName = null;
        }

        /// <summary>
        /// Drop feedback is recomputed on enter and on each move, since the permission can depend
        /// on the payload and on the target area.
        /// </summary>
        private void AreaDictionariesControl_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = ResolveDictionaryDragEffect(e);
        }

        private void AreaDictionariesControl_DragOver(object sender, DragEventArgs e)
        {
            e.Effect = ResolveDictionaryDragEffect(e);
        }

        /// <summary>
        /// Moves a dragged existing dictionary into this grid's axis. The predecessor code is taken
        /// from the drop point, and the target axis is this control's AxisKey. A "new" payload is
        /// parsed but not acted on. When the area refuses the move, an information message is shown
        /// and nothing is sent.
        /// </summary>
        private void AreaDictionariesControl_DragDrop(object sender, DragEventArgs e)
        {
            if (!editMode || e == null)
                return;

            string kind;
            string dicCode;
            string sourceAxisKey;
            int sourceRowIndex;
            if (!TryGetDictionaryDragData(e.Data, out kind, out dicCode, out sourceAxisKey, out sourceRowIndex))
                return;

            // DragEventArgs carries screen coordinates, which are converted before hit-testing
            // rows.
            Point clientPoint = PointToClient(new Point(e.X, e.Y));
            string afterDicCode = ResolveDropAfterDicCode(clientPoint, sourceAxisKey, sourceRowIndex);
            bool isX = !string.Equals(AxisKey, "Y", StringComparison.OrdinalIgnoreCase);

            if (string.Equals(kind, DictionaryDragKindExisting, StringComparison.Ordinal))
            {
                if (!CanMoveDictionaryToCurrentAxis(dicCode))
                {
                    MessageBox.Show(
                        "На одной оси области может находиться не более " + 5.ToString() +
                        " измерений (разрезов), включая служебный справочник показателей.",
                        "Ограничение оси",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                ExecuteMoveAreaDictionaryOperation(isX, dicCode, afterDicCode);
            }
        }

        /// <summary>
        /// Returns Move only in edit mode, for a valid payload of the existing kind, with
        /// AreaGnCode set and with the area permitting the dictionary on this axis. Every other
        /// case returns None.
        /// </summary>
        private DragDropEffects ResolveDictionaryDragEffect(DragEventArgs e)
        {
            if (!editMode)
                return DragDropEffects.None;

            string kind;
            string dicCode;
            string sourceAxisKey;
            int sourceRowIndex;
            if (!TryGetDictionaryDragData(e == null ? null : e.Data, out kind, out dicCode, out sourceAxisKey, out sourceRowIndex))
                return DragDropEffects.None;

            if (string.IsNullOrWhiteSpace(AreaGnCode) || string.IsNullOrWhiteSpace(dicCode))
                return DragDropEffects.None;

            if (string.Equals(kind, DictionaryDragKindNew, StringComparison.Ordinal))
                return DragDropEffects.None;

            if (string.Equals(kind, DictionaryDragKindExisting, StringComparison.Ordinal))
                return CanMoveDictionaryToCurrentAxis(dicCode) ? DragDropEffects.Move : DragDropEffects.None;

            return DragDropEffects.None;
        }

        /// <summary>
        /// Resolves the area and asks it whether the dictionary may go onto this grid's axis. When
        /// the area cannot be found the answer is false, so the drop is refused.
        /// </summary>
        private bool CanMoveDictionaryToCurrentAxis(string dicCode)
        {
            ZenviVoArea area = GetCurrentArea();
            if (area == null)
                return false;

            bool isXAxis = !string.Equals(AxisKey, "Y", StringComparison.OrdinalIgnoreCase);
            return area.CanMoveDictionaryToAxis(isXAxis, dicCode);
        }

        /// <summary>
        /// Saves a hierarchy pick. A blank cell value becomes null, which means no hierarchy. A
        /// clone of the current selection (or a new one for the code) gets the new HierCode. If it
        /// serializes the same as the current selection, nothing is sent and the row is redrawn.
        /// For example, current "H1" with the blank item picked gives null, which differs, so the
        /// edit operation runs.
        /// </summary>
        private void SaveSelectedHierarchy(DataGridViewRow row)
        {
            if (!editMode)
                return;

            AreaDictionaryRowInfo rowInfo = row == null ? null : row.Tag as AreaDictionaryRowInfo;
            if (rowInfo == null || rowInfo.DicSelFrm == null)
                return;

            DataGridViewComboBoxCell hierarchyCell =
                row.Cells[ColumnHierarchy] as DataGridViewComboBoxCell;
            string hierarchyCode = Convert.ToString(hierarchyCell != null ? hierarchyCell.Value : null);
            if (string.IsNullOrWhiteSpace(hierarchyCode))
                hierarchyCode = null;

            // Cloning keeps the row's current selection unchanged until the operation succeeds.
            ZenviVoSelection selectionToSave = rowInfo.Selection != null
                ? rowInfo.Selection.Clone()
                : new ZenviVoSelection(rowInfo.DicCode, new SelectionRule());
            selectionToSave.HierCode = hierarchyCode;

            if (AreSelectionsEqual(rowInfo.Selection, selectionToSave))
            {
                UpdateRowSelectionState(row, rowInfo.DicCode, rowInfo.Selection);
                return;
            }

            ExecuteEditSelectionOperation(row, rowInfo, selectionToSave);
        }

        /// <summary>
        /// Saves a saved-selection pick. A blank value is ignored. The chosen item is looked up in
        /// the cached list; its RefSavedSelection result is cloned when it is not null, otherwise
        /// the item itself is cloned. The current HierCode is carried over, so picking a saved
        /// selection does not change the hierarchy.
        /// </summary>
        private void SaveSelectedSavedSelection(DataGridViewRow row)
        {
            if (!editMode)
                return;

            AreaDictionaryRowInfo rowInfo = row == null ? null : row.Tag as AreaDictionaryRowInfo;
            if (rowInfo == null || rowInfo.DicSelFrm == null)
                return;

            DataGridViewComboBoxCell savedSelectionCell =
                row.Cells[ColumnSavedSelection] as DataGridViewComboBoxCell;
            object selectedValue = savedSelectionCell == null ? null : savedSelectionCell.Value;
            string selectedCode = Convert.ToString(selectedValue);

            if (string.IsNullOrWhiteSpace(selectedCode))
                return;

            List<ZenviVoSelection> savedSelections = GetSavedSelectionObjects(rowInfo.DicCode);
            ZenviVoSelection savedSelection = savedSelections
                .FirstOrDefault(x => x != null && string.Equals(x.ObjCode, selectedCode, StringComparison.Ordinal));
            if (savedSelection == null)
                return;

            ZenviVoSelection selectionToSave = savedSelection.RefSavedSelection();
            // Cloning keeps the cached combo items unchanged when HierCode is assigned below.
            selectionToSave = selectionToSave != null ? selectionToSave.Clone() : savedSelection.Clone();
            selectionToSave.HierCode = rowInfo.Selection != null ? rowInfo.Selection.HierCode : null;

            if (AreSelectionsEqual(rowInfo.Selection, selectionToSave))
            {
                UpdateRowSelectionState(row, rowInfo.DicCode, rowInfo.Selection);
                return;
            }

            ExecuteEditSelectionOperation(row, rowInfo, selectionToSave);
        }

        /// <summary>
        /// Opens Selector2 on a clone of the form's selection, in edit mode only and not for the
        /// measures dictionary. Acceptance comes from the dialog's IsEnter member when it exists
        /// and converts to bool, otherwise from DialogResult.OK. The clone is then compared with
        /// the row selection; an operation is sent only when they differ, so a dialog that leaves
        /// the clone unchanged sends nothing.
        /// </summary>
        private void OpenSelectionDialog(DataGridViewRow row)
        {
            if (!editMode)
                return;

            AreaDictionaryRowInfo rowInfo = row == null ? null : row.Tag as AreaDictionaryRowInfo;
            DicSelFrm dicSelFrm = rowInfo == null ? null : rowInfo.DicSelFrm;
            if (dicSelFrm == null || rowInfo == null ||
                string.Equals(rowInfo.DicCode, Settings.Default.MeasuresCode, StringComparison.Ordinal))
                return;

            ZenviVoSelection initialSelection = dicSelFrm.Selection != null
                ? dicSelFrm.Selection.Clone()
                : new ZenviVoSelection(rowInfo.DicCode);

            // The dialog is disposed before the operation starts; only the edited clone is used
            // afterwards.
            using (Selector2 selector = new Selector2(fModel, null, initialSelection))
            {
                DialogResult dialogResult = selector.ShowDialog();
                bool isEnter = GetBoolPropertyOrFieldValue(selector, "IsEnter")
                               ?? (dialogResult == DialogResult.OK);
                if (!isEnter)
                    return;
            }

            if (AreSelectionsEqual(rowInfo.Selection, initialSelection))
                return;

            ExecuteEditSelectionOperation(row, rowInfo, initialSelection);
        }

        /// <summary>
        /// Adds the tooltip to the select button cells on demand; other cells keep their default
        /// tooltips.
        /// </summary>
        private void AreaDictionariesControl_CellToolTipTextNeeded(object sender,
            DataGridViewCellToolTipTextNeededEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            if (string.Equals(Columns[e.ColumnIndex].Name, ColumnSelect, StringComparison.Ordinal))
                e.ToolTipText = "Отбор";
        }

        /// <summary>
        /// Uses the current cell's row, falling back to the first selected row. OpenSelectionDialog
        /// repeats the edit-mode and measures checks.
        /// </summary>
        private void OpenRowMenuItem_Click(object sender, EventArgs e)
        {
            if (!editMode)
                return;

            DataGridViewRow row = CurrentCell == null ? null : CurrentCell.OwningRow;
            if (row == null && SelectedRows.Count > 0)
                row = SelectedRows[0];

            OpenSelectionDialog(row);
        }

        private void DefineDictionariesMenuItem_Click(object sender, EventArgs e)
        {
            if (!editMode)
                return;

            ExecuteDefineAreaDictionariesOperation();
        }

        /// <summary>
        /// Enables the items for the current row and cancels the menu when no row is current.
        /// "Open" is disabled for the measures dictionary, and the define item needs AreaGnCode.
        /// </summary>
        private void RowContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            AreaDictionaryRowInfo rowInfo = GetCurrentRowInfo();
            bool hasDictionary = rowInfo != null && !string.Equals(rowInfo.DicCode, Settings.Default.MeasuresCode, StringComparison.Ordinal);

            if (openRowMenuItem != null)
                openRowMenuItem.Enabled = editMode && hasDictionary;
            if (defineDictionariesMenuItem != null)
                defineDictionariesMenuItem.Enabled = editMode && rowInfo != null && !string.IsNullOrWhiteSpace(AreaGnCode);

            e.Cancel = rowInfo == null;
        }

        /// <summary>
        /// Data errors, such as a combo value missing from its list, are not thrown as exceptions.
        /// </summary>
        private void AreaDictionariesControl_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            e.ThrowException = false;
        }

        /// <summary>
        /// Both SelectionChanged and CurrentCellChanged raise the event, so one row change may
        /// notify listeners twice.
        /// </summary>
        private void AreaDictionariesControl_SelectionChanged(object sender, EventArgs e)
        {
            OnSelectedDicSelFrmChanged();
        }

        private void AreaDictionariesControl_CurrentCellChanged(object sender, EventArgs e)
        {
            OnSelectedDicSelFrmChanged();
        }

        /// <summary>
        /// ClearSelection alone leaves a current cell, which GetCurrentRowInfo would still report,
        /// so the current cell is cleared too.
        /// </summary>
        private void ClearCurrentSelectionCore(bool raiseEvent)
        {
            ClearSelection();
            if (CurrentCell != null)
                CurrentCell = null;
            if (raiseEvent)
                OnSelectedDicSelFrmChanged();
        }

        /// <summary>
        /// Makes the first row whose code matches ordinally (case-sensitive) current and returns
        /// true. It returns false for a blank code or when no row matches.
        /// </summary>
        public bool SelectRowByDicCode(string dicCode)
        {
            if (string.IsNullOrWhiteSpace(dicCode))
                return false;

            foreach (DataGridViewRow row in Rows)
            {
                AreaDictionaryRowInfo info = row == null ? null : row.Tag as AreaDictionaryRowInfo;
                if (info == null)
                    continue;

                if (!string.Equals(info.DicCode, dicCode, StringComparison.Ordinal))
                    continue;

                SetCurrentRow(row);
                return true;
            }

            return false;
        }

        private void SetCurrentRow(DataGridViewRow row)
        {
            SetCurrentRow(row, 0);
        }

        /// <summary>
        /// Selects only this row and makes one of its cells current. An out-of-range column index
        /// falls back to 0; for example, index 7 on a five-cell row uses cell 0. Setting
        /// CurrentCell raises CurrentCellChanged and therefore SelectedDicSelFrmChanged.
        /// </summary>
        private void SetCurrentRow(DataGridViewRow row, int columnIndex)
        {
            if (row == null)
                return;

            ClearSelection();
            row.Selected = true;
            int targetColumnIndex = columnIndex >= 0 && columnIndex < row.Cells.Count ? columnIndex : 0;
            if (row.Cells.Count > 0)
                CurrentCell = row.Cells[targetColumnIndex];
        }

        /// <summary>
        /// Redraws count and both combos from a selection while suppressing CellValueChanged, so
        /// the values it assigns do not start another save. It is used to put a combo back after a
        /// no-op or a cancelled operation, and to show the result after success.
        /// </summary>
        private void UpdateRowSelectionState(DataGridViewRow row, string dicCode, ZenviVoSelection selection)
        {
            if (row == null)
                return;

            suppressSelectionOperations = true;
            try
            {
                row.Cells[ColumnCount].Value = GetCount(selection);
                ConfigureHierarchyCell(row, dicCode, selection);
                ConfigureSavedSelectionCell(row, dicCode, selection);
            }
            finally
            {
                suppressSelectionOperations = false;
            }
        }

        /// <summary>
        /// Walks ancestors from Parent and invokes the first parameterless method with this name
        /// that it finds, then stops. With no such ancestor it does nothing. It runs before each
        /// area operation so that pending edits held by an ancestor are committed first.
        /// </summary>
        private void CommitParentPendingChangesBeforeAreaDictionaryOperation()
        {
            Control parent = Parent;
            while (parent != null)
            {
                MethodInfo method = parent.GetType().GetMethod(
                    "CommitPendingChangesBeforeDevelopmentToolStripAction",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);

                if (method != null)
                {
                    method.Invoke(parent, new object[0]);
                    return;
                }

                parent = parent.Parent;
            }
        }

        /// <summary>
        /// Sends the edit-selection operation for the area, with the selection serialized as
        /// "dicSelection". On success the row takes the selection its DicSelFrm now holds, is
        /// redrawn, raises the change event and notifies an ancestor of the result. A non-cancelled
        /// failure shows the error text. A cancel or a null result redraws the row from the
        /// unchanged selection, which puts the combo back.
        /// </summary>
        private void ExecuteEditSelectionOperation(DataGridViewRow row, AreaDictionaryRowInfo rowInfo, ZenviVoSelection selectionToSave)
        {
            if (!editMode || row == null || rowInfo == null || selectionToSave == null || string.IsNullOrWhiteSpace(AreaGnCode))
                return;

            CommitParentPendingChangesBeforeAreaDictionaryOperation();

            ZenviVoOperationManager manager = new ZenviVoOperationManager(
                Globals.ThisAddIn.RepositoryDev.registryOperations,
                null,
                Globals.ThisAddIn.RepositoryDev);

            ZenviVoOperationTarget target = new ZenviVoOperationTarget
            {
                ObjectType = GetAreaLikeObjectTypeKey(),
                ObjectId = AreaGnCode,
                Scope = ZenviVoOperationTargetScope.WholeObject
            };

            JObject parameters = new JObject();
            parameters["dicSelection"] = JToken.FromObject(selectionToSave);

            ZenviVoOperationResult result = manager.StartFromUi(
                ZenviVoGnOperationsRegistrar.GetEditAreaSelectionOperationCode(),
                target,
                parameters,
                "UI",
                null);

            if (result != null && result.Success && !result.IsCancelled)
            {
                rowInfo.Selection = rowInfo.DicSelFrm != null
                    ? rowInfo.DicSelFrm.Selection
                    : selectionToSave;
                UpdateRowSelectionState(row, rowInfo.DicCode, rowInfo.Selection);
                OnSelectedDicSelFrmChanged();
                NotifyDevelopmentOperationUiResult(ZenviVoGnOperationsRegistrar.GetEditAreaSelectionOperationCode(), result);
                return;
            }

            if (result != null && !result.IsCancelled)
            {
                ShowOperationError(result);
                return;
            }

            UpdateRowSelectionState(row, rowInfo.DicCode, rowInfo.Selection);
        }

        /// <summary>
        /// Turns a drop point into the code the moved dictionary should follow, or null for first
        /// place. The insertion index is 0 above the rows, the row count below them, the hovered
        /// row for its upper half and the next row for its lower half. For a same-axis drag the
        /// source is removed first. Example: rows A,B,C,D, drag B onto the lower half of C gives
        /// index 3; removing B gives [A,C,D] and index 2, so the result is C.
        /// </summary>
        private string ResolveDropAfterDicCode(Point clientPoint, string sourceAxisKey, int sourceRowIndex)
        {
            if (Rows.Count <= 0)
                return null;

            HitTestInfo hit = HitTest(clientPoint.X, clientPoint.Y);
            int insertionIndex;
            if (hit.RowIndex < 0)
            {
                // The hit test misses rows both above and below them; Y at or above the top edge
                // means first place, anything else means last.
                insertionIndex = clientPoint.Y <= 0 ? 0 : Rows.Count;
            }
            else
            {
                Rectangle displayRectangle = GetRowDisplayRectangle(hit.RowIndex, false);
                insertionIndex = clientPoint.Y < displayRectangle.Top + displayRectangle.Height / 2
                    ? hit.RowIndex
                    : hit.RowIndex + 1;
            }

            List<string> dicCodes = Rows.Cast<DataGridViewRow>()
                .Select(x => (x.Tag as AreaDictionaryRowInfo)?.DicCode)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            if (string.Equals(sourceAxisKey, AxisKey, StringComparison.OrdinalIgnoreCase) &&
                sourceRowIndex >= 0 &&
                sourceRowIndex < dicCodes.Count)
            {
                dicCodes.RemoveAt(sourceRowIndex);
                if (sourceRowIndex < insertionIndex)
                    insertionIndex--;
            }

            // Clamped so that the index stays within the code list after the removal.
            insertionIndex = Math.Max(0, Math.Min(insertionIndex, dicCodes.Count));
            return insertionIndex == 0 ? null : dicCodes[insertionIndex - 1];
        }

        /// <summary>
        /// Finds the area by code through the repository model, read by member name. The result is
        /// whatever GetGnByCode returns, or its GeneralValue, when that is a ZenviVoDicValue.
        /// Returns null if any step is missing.
        /// </summary>
        private ZenviVoArea GetCurrentArea()
        {
            if (string.IsNullOrWhiteSpace(AreaGnCode))
                return null;

            object repository = Globals.ThisAddIn.RepositoryDev;
            object model = GetPropertyOrFieldValue(repository, "Model");
            object general = InvokeMethod(model, "GetGnByCode", AreaGnCode);
            ZenviVoDicValue dicValue = general as ZenviVoDicValue ?? GetPropertyOrFieldValue(general, "GeneralValue") as ZenviVoDicValue;
            // Area is read as a tuple and only its first item is returned.
            return dicValue != null ? dicValue.Area.Item1 : null;
        }

        /// <summary>
        /// True when the area reports a non-negative position for the code. It returns false for a
        /// blank code or when the area cannot be found.
        /// </summary>
        private bool AreaContainsDictionary(string dicCode)
        {
            if (string.IsNullOrWhiteSpace(dicCode))
                return false;

            ZenviVoArea area = GetCurrentArea();
            return area != null && area.GetDicPosition(dicCode).Item2 >= 0;
        }

        /// <summary>
        /// True only when the move targets this grid's axis and the dictionary's current
        /// predecessor row already equals afterDicCode, compared case-insensitively, with null
        /// matching the first row. Example: rows A,B,C with B to go after A gives true, so no
        /// operation is sent.
        /// </summary>
        private bool IsDictionaryAlreadyAtRequestedPosition(bool isX, string dicCode, string afterDicCode)
        {
            if (string.IsNullOrWhiteSpace(dicCode))
                return false;

            string requestedAxisKey = isX ? "X" : "Y";
            if (!string.Equals(AxisKey, requestedAxisKey, StringComparison.OrdinalIgnoreCase))
                return false;

            int currentIndex = -1;
            for (int rowIndex = 0; rowIndex < Rows.Count; rowIndex++)
            {
                AreaDictionaryRowInfo rowInfo = Rows[rowIndex].Tag as AreaDictionaryRowInfo;
                if (rowInfo != null && string.Equals(rowInfo.DicCode, dicCode, StringComparison.OrdinalIgnoreCase))
                {
                    currentIndex = rowIndex;
                    break;
                }
            }

            if (currentIndex < 0)
                return false;

            string currentAfterDicCode = null;
            if (currentIndex > 0)
            {
                AreaDictionaryRowInfo previousRowInfo = Rows[currentIndex - 1].Tag as AreaDictionaryRowInfo;
                currentAfterDicCode = previousRowInfo != null ? previousRowInfo.DicCode : null;
            }

            return string.Equals(currentAfterDicCode, afterDicCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sends the move-dictionary operation unless the dictionary already sits at the requested
        /// place. Arguments are shaped as a tuple: Item1 the X-axis flag, Item2 the code, Item3 the
        /// predecessor code or a JSON null for first place. On success the moved code is passed to
        /// an ancestor and the result is reported; a non-cancelled failure shows an error.
        /// </summary>
        private void ExecuteMoveAreaDictionaryOperation(bool isX, string dicCode, string afterDicCode)
        {
            if (!editMode || string.IsNullOrWhiteSpace(dicCode) || string.IsNullOrWhiteSpace(AreaGnCode))
                return;

            if (IsDictionaryAlreadyAtRequestedPosition(isX, dicCode, afterDicCode))
                return;

            CommitParentPendingChangesBeforeAreaDictionaryOperation();

            ZenviVoOperationManager manager = new ZenviVoOperationManager(
                Globals.ThisAddIn.RepositoryDev.registryOperations,
                null,
                Globals.ThisAddIn.RepositoryDev);

            ZenviVoOperationTarget target = new ZenviVoOperationTarget
            {
                ObjectType = GetAreaLikeObjectTypeKey(),
                ObjectId = AreaGnCode,
                Scope = ZenviVoOperationTargetScope.WholeObject
            };

            JObject areaDictionaryMoveArguments = new JObject();
            areaDictionaryMoveArguments["Item1"] = isX;
            areaDictionaryMoveArguments["Item2"] = dicCode;
            areaDictionaryMoveArguments["Item3"] = string.IsNullOrWhiteSpace(afterDicCode)
                ? JValue.CreateNull()
                : new JValue(afterDicCode);

            JObject parameters = new JObject();
            parameters["areaDictionaryMove"] = areaDictionaryMoveArguments;

            string moveOperationCode = ZenviVoGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode();
            ZenviVoOperationResult result = manager.StartFromUi(
                moveOperationCode,
                target,
                parameters,
                "UI",
                null);

            if (result != null && result.Success && !result.IsCancelled)
            {
                RememberAreaTabSelection(dicCode);
                NotifyDevelopmentOperationUiResult(moveOperationCode, result);
                return;
            }

            if (result != null && !result.IsCancelled)
                ShowOperationError(result);
        }

        /// <summary>
        /// Starts the define-dictionaries operation on the area with empty parameters. The outcome
        /// is handled as in the other operations: an ancestor is notified on success, an error is
        /// shown on non-cancelled failure.
        /// </summary>
        private void ExecuteDefineAreaDictionariesOperation()
        {
            if (!editMode || string.IsNullOrWhiteSpace(AreaGnCode))
                return;

            CommitParentPendingChangesBeforeAreaDictionaryOperation();

            ZenviVoOperationManager manager = new ZenviVoOperationManager(
                Globals.ThisAddIn.RepositoryDev.registryOperations,
                null,
                Globals.ThisAddIn.RepositoryDev);

            ZenviVoOperationTarget target = new ZenviVoOperationTarget
            {
                ObjectType = GetAreaLikeObjectTypeKey(),
                ObjectId = AreaGnCode,
                Scope = ZenviVoOperationTargetScope.WholeObject
            };

            string defineOperationCode =
                ZenviVoGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode();

            ZenviVoOperationResult result = manager.StartFromUi(
                defineOperationCode,
                target,
                new JObject(),
                "UI",
                null);

            if (result != null && result.Success && !result.IsCancelled)
            {
                NotifyDevelopmentOperationUiResult(defineOperationCode, result);
                return;
            }

            if (result != null && !result.IsCancelled)
                ShowOperationError(result);
        }

        /// <summary>
        /// Passes AxisKey and the code to the nearest control with a
        /// RememberAreaTabSelection(string, string) method. Unlike the commit and result walks,
        /// this search starts at the control itself.
        /// </summary>
        private void RememberAreaTabSelection(string dicCode)
        {
            if (string.IsNullOrWhiteSpace(dicCode))
                return;

            Control current = this;
            while (current != null)
            {
                MethodInfo method = current.GetType().GetMethod(
                    "RememberAreaDictionarySelection",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new Type[] { typeof(string), typeof(string) },
                    null);

                if (method != null)
                {
                    method.Invoke(current, new object[] { AxisKey, dicCode });
                    break;
                }

                current = current.Parent;
            }
        }

        /// <summary>
        /// Tells the nearest control with HandleAreaDictionaryRowsReloaded(string) which axis was
        /// rebuilt. The search starts at the control itself and stops at the first match.
        /// </summary>
        private void NotifyAreaTabRowsReloaded()
        {
            Control current = this;
            while (current != null)
            {
                MethodInfo method = current.GetType().GetMethod(
                    "HandleAreaDictionaryRowsReloaded",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new Type[] { typeof(string) },
                    null);

                if (method != null)
                {
                    method.Invoke(current, new object[] { AxisKey });
                    break;
                }

                current = current.Parent;
            }
        }

        /// <summary>
        /// Finds the relevant row by precedence: the current cell's row first, then the first
        /// selected row, then the first selected cell's row. It returns null if none exists or the
        /// row's Tag is not row info.
        /// </summary>
        private AreaDictionaryRowInfo GetCurrentRowInfo()
        {
            DataGridViewRow row = null;

            if (CurrentCell != null)
                row = CurrentCell.OwningRow;
            else if (SelectedRows.Count > 0)
                row = SelectedRows[0];
            else if (SelectedCells.Count > 0)
                row = SelectedCells[0].OwningRow;

            return row == null ? null : row.Tag as AreaDictionaryRowInfo;
        }

        private void OnSelectedDicSelFrmChanged()
        {
            SelectedDicSelFrmChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Offers the operation result to ancestors, starting at Parent, until one has
        /// HandleDevelopmentOperationUiResult. Returns true if one handled it, false if none did.
        /// </summary>
        private bool NotifyDevelopmentOperationUiResult(string operationCode, ZenviVoOperationResult result)
        {
            Control current = Parent;
            while (current != null)
            {
                if (TryInvokeDevelopmentOperationUiResult(current, operationCode, result))
                    return true;

                current = current.Parent;
            }

            return false;
        }

        /// <summary>
        /// Looks up an instance method with exactly (string, ZenviVoOperationResult) parameters,
        /// public or not, and invokes it.
        /// </summary>
        private static bool TryInvokeDevelopmentOperationUiResult(object target, string operationCode, ZenviVoOperationResult result)
        {
            if (target == null)
                return false;

            MethodInfo method = target.GetType().GetMethod(
                "HandleDevelopmentOperationUiResult",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new Type[] { typeof(string), typeof(ZenviVoOperationResult) },
                null);

            if (method == null)
                return false;

            method.Invoke(target, new object[] { operationCode, result });
            return true;
        }

        /// <summary>
        /// Shows the operation's ErrorText, falling back to its Message when ErrorText is blank,
        /// with error code -1.
        /// </summary>
        private static void ShowOperationError(ZenviVoOperationResult result)
        {
            ZenviVoError error = new ZenviVoError();
            error.ErrCode = -1;
            error.ErrMessage = !string.IsNullOrWhiteSpace(result != null ? result.ErrorText : null)
                ? result.ErrorText
                : result != null ? result.Message : null;
            ZenviVoMessage.ZenviVoError(error, "ERROR");
        }

        /// <summary>
        /// Compares selections structurally through their JSON form. The same reference or both
        /// null gives true, exactly one null gives false, and two distinct objects that serialize
        /// identically compare equal.
        /// </summary>
        private static bool AreSelectionsEqual(ZenviVoSelection left, ZenviVoSelection right)
        {
            if (ReferenceEquals(left, right))
                return true;

            if (left == null || right == null)
                return false;

            return JToken.DeepEquals(JToken.FromObject(left), JToken.FromObject(right));
        }

        /// <summary>
        /// Calls DicSelFrm.GetDictionary(model) through reflection. It returns null for a null
        /// form, when no matching method exists, or when the result is not a ZenviVoDictionary.
        /// </summary>
        private ZenviVoDictionary GetDictionary(DicSelFrm dicSelFrm)
        {
            object result = InvokeMethod(dicSelFrm, "GetDictionary", fModel);
            return result as ZenviVoDictionary;
        }

        /// <summary>
        /// Prefers the form's DicCode member. When that is missing or empty, it falls back to the
        /// dictionary's ObjCode, and to null without a dictionary.
        /// </summary>
        private string GetDicCode(DicSelFrm dicSelFrm, ZenviVoDictionary dictionary)
        {
            object dicCodeValue = GetPropertyOrFieldValue(dicSelFrm, "DicCode");
            string dicCode = Convert.ToString(dicCodeValue);
            if (!string.IsNullOrEmpty(dicCode))
                return dicCode;

            return dictionary == null ? null : dictionary.ObjCode;
        }

        /// <summary>
        /// Reads Model.Dictionaries from the repository and calls its string indexer through
        /// reflection. It returns null for an empty code, a missing container or indexer, or a
        /// non-dictionary value. Any exception from the indexer, for example for an unknown code,
        /// is swallowed and also gives null.
        /// </summary>
        private ZenviVoDictionary GetDictionaryByDicCode(string dicCode)
        {
            if (string.IsNullOrEmpty(dicCode))
                return null;

            object repository = Globals.ThisAddIn.RepositoryDev;
            object model = GetPropertyOrFieldValue(repository, "Model");
            object dictionariesContainer = GetPropertyOrFieldValue(model, "Dictionaries");

            if (dictionariesContainer == null)
                return null;

            try
            {
                PropertyInfo itemProperty = dictionariesContainer.GetType().GetProperty(
                    "Item",
                    new Type[] { typeof(string) });

                if (itemProperty != null)
                    return itemProperty.GetValue(dictionariesContainer, new object[] { dicCode }) as ZenviVoDictionary;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Null selection gives a null value, so the count cell stays empty.
        /// </summary>
        private object GetCount(ZenviVoSelection selection)
        {
            if (selection == null)
                return null;

            return selection.Count(fModel);
        }

        /// <summary>
        /// Invokes the first method with this name whose parameter count matches and whose
        /// parameters each accept the argument. A null argument fits a reference or nullable
        /// parameter, and a non-null one must be an instance of the parameter type, with no
        /// conversion. A return of null means no match as well as a null result. Exceptions thrown
        /// by the invoked method come back wrapped in TargetInvocationException.
        /// </summary>
        private static object InvokeMethod(object instance, string methodName, params object[] arguments)
        {
            if (instance == null || string.IsNullOrEmpty(methodName))
                return null;

            MethodInfo[] methods = instance.GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(x => string.Equals(x.Name, methodName, StringComparison.Ordinal))
                .ToArray();

            object[] actualArguments = arguments ?? new object[0];

            foreach (MethodInfo method in methods)
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != actualArguments.Length)
                    continue;

                bool matches = true;
                for (int i = 0; i < parameters.Length; i++)
                {
                    object argument = actualArguments[i];
                    Type parameterType = parameters[i].ParameterType;
                    if (argument == null)
                    {
                        if (parameterType.IsValueType && Nullable.GetUnderlyingType(parameterType) == null)
                        {
                            matches = false;
                            break;
                        }

                        continue;
                    }

                    if (!parameterType.IsInstanceOfType(argument))
                    {
                        matches = false;
                        break;
                    }
                }

                if (!matches)
                    continue;

                return method.Invoke(instance, actualArguments);
            }

            return null;
        }

        /// <summary>
        /// Reads an instance member by name, trying a property before a field, public or not. It
        /// returns null for a null instance or name, or when neither member exists.
        /// </summary>
        private static object GetPropertyOrFieldValue(object instance, string memberName)
        {
            if (instance == null || string.IsNullOrEmpty(memberName))
                return null;

            Type type = instance.GetType();
            PropertyInfo property = type.GetProperty(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (property != null)
                return property.GetValue(instance);

            FieldInfo field = type.GetField(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (field != null)
                return field.GetValue(instance);

            return null;
        }

        /// <summary>
        /// Converts the member value with Convert.ToBoolean. A missing member or a value that will
        /// not convert gives null, for example "True" gives true while "yes" gives null.
        /// </summary>
        private static bool? GetBoolPropertyOrFieldValue(object instance, string memberName)
        {
            object value = GetPropertyOrFieldValue(instance, memberName);
            if (value == null)
                return null;

            try
            {
                return Convert.ToBoolean(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Per-row state stored in the Tag. Only Selection is writable, so a successful edit can
        /// update it; the form, dictionary and code stay as they were at fill time.
        /// </summary>
        private sealed class AreaDictionaryRowInfo
        {
            public AreaDictionaryRowInfo(
                DicSelFrm dicSelFrm,
                ZenviVoSelection selection,
                ZenviVoDictionary dictionary,
                string dicCode)
            {
                DicSelFrm = dicSelFrm;
                Selection = selection;
                Dictionary = dictionary;
                DicCode = dicCode;
            }

            public DicSelFrm DicSelFrm { get; }
            public ZenviVoSelection Selection { get; set; }
            public ZenviVoDictionary Dictionary { get; }
            public string DicCode { get; }
        }

        /// <summary>
        /// Draws a 16x16 bitmap on a transparent background: three 2-pixel black dots across the
        /// middle row (y 7) inside a 1-pixel gray border. The bitmap is returned undisposed because
        /// the grid keeps it for display.
        /// </summary>
        private Image CreateEllipsisImage()
        {
            Bitmap bitmap = new Bitmap(16, 16);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                using (Brush brush = new SolidBrush(Color.Black))
                {
                    graphics.FillEllipse(brush, 3, 7, 2, 2);
                    graphics.FillEllipse(brush, 7, 7, 2, 2);
                    graphics.FillEllipse(brush, 11, 7, 2, 2);
                }

                using (Pen borderPen = new Pen(Color.Gray))
                {
                    graphics.DrawRectangle(borderPen, 0, 0, 15, 15);
                }
            }
            return bitmap;
        }


        /// <summary>
        /// Adds nothing to the base painting.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
        }


        /// <summary>
        /// Disposes the components container when disposing, then lets the grid release its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
