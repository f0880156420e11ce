// Stand-in for the host (Excel's window): the ribbon as a toolbar, the active sheet as a grid with sheet tabs,
// the add-in's task panes docked at the side; what the user does here raises the Excel events.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;

namespace ExcelHost
{
    public sealed class HostWindow : Form
    {
        /// <summary>
        /// The grid shows only the first 200 rows and 30 columns of the active sheet, whereas an
        /// Excel sheet has 1,048,576 rows and 16,384 columns.
        /// </summary>
        private const int Rows = 200, Cols = 30;
        private readonly Host host;
        private readonly ToolStrip ribbonBar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, LayoutStyle = ToolStripLayoutStyle.Flow };
        private readonly DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill, VirtualMode = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowCount = 0, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            EditMode = DataGridViewEditMode.EditProgrammatically, SelectionMode = DataGridViewSelectionMode.CellSelect
        };
        private readonly TabControl sheetTabs = new TabControl { Dock = DockStyle.Bottom, Height = 24, Alignment = TabAlignment.Bottom };
        private readonly Panel paneHost = new Panel { Dock = DockStyle.Right, Width = 0 };
        private readonly ToolStripDropDownButton booksButton = new ToolStripDropDownButton("Книги");
        private bool ribbonDirty, refreshPending, syncingTabs, refreshing, editAsked;
        private Excel.Worksheet shownSheet;
        private int? shownSheets;

        public HostWindow(Host host)
        {
            this.host = host;
            Text = "Excel (стенд) — ElveBex";
            Size = new Size(1400, 850);
            for (int c = 1; c <= Cols; c++)
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = ColumnName(c), Width = 90, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.RowCount = Rows;
            grid.RowHeadersWidth = 56;
            grid.CellValueNeeded += (s, e) => e.Value = Cell(e.RowIndex, e.ColumnIndex)?.Text;
            grid.RowPostPaint += (s, e) => TextRenderer.DrawText(e.Graphics, (e.RowIndex + 1).ToString(), grid.Font,
                new Rectangle(e.RowBounds.Left, e.RowBounds.Top, grid.RowHeadersWidth - 4, e.RowBounds.Height), Color.Black, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            grid.CellValuePushed += (s, e) => EditCell(Cell(e.RowIndex, e.ColumnIndex), Convert.ToString(e.Value));
            grid.CellEndEdit += (s, e) => RefreshAll();
            grid.CellDoubleClick += (s, e) => DoubleClickCell(e.RowIndex, e.ColumnIndex);
            // The Delete key does not clear the selected cells here as it does in Excel.
            grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.F2 && grid.CurrentCell != null) EditCurrentCell(); };
            // a cell is edited only as Excel starts it (F2, typing, a double-click no handler took): Mono's grid would start
            // an edit on a click in the current cell, and the edit box would then take the second click of a double-click
            grid.CellBeginEdit += (s, e) => { e.Cancel = !editAsked; editAsked = false; };
            grid.KeyPress += (s, e) =>
            {
                if (char.IsControl(e.KeyChar) || grid.CurrentCell == null || grid.IsCurrentCellInEditMode) return;
                EditCurrentCell();
                if (grid.EditingControl is TextBox tb) { tb.Text = e.KeyChar.ToString(); tb.SelectionStart = 1; }
                e.Handled = true;
            };
            grid.CellMouseDown += (s, e) => RightClickCell(e);
            sheetTabs.SelectedIndexChanged += (s, e) => { if (!syncingTabs && sheetTabs.SelectedTab?.Tag is Excel.Worksheet ws) { ws.Activate(); RequestRefresh(); } };
            ribbonBar.Items.Add(booksButton);
            booksButton.DropDownOpening += (s, e) => FillBooksMenu();

            Controls.Add(grid);
            Controls.Add(paneHost);
            Controls.Add(sheetTabs);
            Controls.Add(ribbonBar);

            Excel.Application app = host.Application;
            app.SheetActivate += sh => RequestRefresh();
            app.WorkbookActivate += wb => RequestRefresh();
            app.WorkbookNewSheet += (wb, sh) => RequestRefresh();
            app.SheetChange += (sh, target) => grid.Invalidate();
            foreach (CustomTaskPaneCollection panes in host.Factory.TaskPaneCollections) panes.Changed += (s, e) => LayoutPanes();
            Activated += (s, e) => RequestRefresh();
            // Excel always shows the active sheet: what the add-in opens from its task pane (outside any event the host
            // raised, often with events off) is shown once it is done
            var watch = new Timer { Interval = 500 };
            watch.Tick += (s, e) =>
            {
                if (refreshing) return;
                if (ActiveSheet != shownSheet || host.Application.ActiveWorkbook?.Sheets.Count != shownSheets) RequestRefresh();
                else grid.Invalidate();
            };
            watch.Start();
            RefreshAll();
        }

        private Excel.Worksheet ActiveSheet => host.Application.ActiveSheet as Excel.Worksheet;

        private Excel.Range Cell(int row, int col)
        {
            Excel.Worksheet ws = ActiveSheet;
            return ws == null || row < 0 || col < 0 ? null : (Excel.Range)ws.Cells[row + 1, col + 1];
        }

        private static string ColumnName(int c) => c <= 26 ? ((char)('A' + c - 1)).ToString() : ColumnName((c - 1) / 26) + (char)('A' + (c - 1) % 26);

        /// <summary>Cell edit: Excel keeps a formula as text, numbers as numbers; the model raises SheetChange.</summary>
        private static void EditCell(Excel.Range cell, string text)
        {
            if (cell == null) return;
            // Only plain numbers become numbers here. Text that Excel would convert, such as 10%
            // or a date, is stored as text.
            if (text.StartsWith("=")) cell.Formula = text;
            else if (double.TryParse(text, out double d)) cell.Value = d;
            else cell.Value = string.IsNullOrEmpty(text) ? null : text;
        }

        private void DoubleClickCell(int row, int col)
        {
            Excel.Range cell = Cell(row, col);
            if (cell == null) return;
            if (host.Application.RaiseSheetBeforeDoubleClick(cell)) RefreshAll();
            else EditCurrentCell();
        }

        private void EditCurrentCell()
        {
            editAsked = true;
            grid.BeginEdit(true);
            editAsked = false;
        }

        /// <summary>Right-click: Excel raises SheetBeforeRightClick, then shows the "Cell" context menu the add-in built.</summary>
        private void RightClickCell(DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            grid.CurrentCell = grid[e.ColumnIndex, e.RowIndex];
            Excel.Range cell = Cell(e.RowIndex, e.ColumnIndex);
            if (host.Application.RaiseSheetBeforeRightClick(cell)) return;
            var menu = new ContextMenuStrip();
            foreach (Office.CommandBarControl c in host.Application.CommandBars["Cell"].Controls)
            {
                if (!c.Visible) continue;
                if (c.BeginGroup && menu.Items.Count > 0) menu.Items.Add(new ToolStripSeparator());
                Office.CommandBarControl control = c;
                menu.Items.Add(new ToolStripMenuItem(c.Caption, null, (s, a) => { control.Execute(); RefreshAll(); }) { Enabled = c.Enabled });
            }
            if (menu.Items.Count == 0) menu.Items.Add(new ToolStripMenuItem("(пусто)") { Enabled = false });
            menu.Show(grid, grid.PointToClient(Cursor.Position));
        }

        private void FillBooksMenu()
        {
            booksButton.DropDownItems.Clear();
            foreach (Excel.Workbook wb in host.Application.Workbooks)
            {
                Excel.Workbook book = wb;
                booksButton.DropDownItems.Add(new ToolStripMenuItem(wb.Name, null, (s, e) => { book.Activate(); RefreshAll(); })
                    { Checked = wb == host.Application.ActiveWorkbook });
            }
            Excel.Workbook active = host.Application.ActiveWorkbook;
            if (active == null) return;
            booksButton.DropDownItems.Add(new ToolStripSeparator());
            // File > Close: Excel asks whether to save the book, then closes it (WorkbookBeforeClose first)
            booksButton.DropDownItems.Add(new ToolStripMenuItem("Закрыть " + active.Name, null, (s, e) =>
            {
                // The stub asks about saving every time, while Excel asks only when the workbook
                // has unsaved changes.
                DialogResult answer = MessageBox.Show("Сохранить изменения в книге " + active.Name + "?", "Excel", MessageBoxButtons.YesNoCancel);
                if (answer != DialogResult.Cancel) RunClick(() => active.Close(answer == DialogResult.Yes));
            }));
        }

        /// <summary>Repaints after the current event (Excel events may come in the middle of the add-in's work).</summary>
        private void RequestRefresh()
        {
            if (refreshPending || !IsHandleCreated) return;
            refreshPending = true;
            BeginInvoke((Action)RefreshAll);
        }

        /// <summary>
        /// Shows the active workbook and sheet. Safe to re-enter: clearing the tabs ends a cell edit, whose end runs
        /// the refresh again inside this one; that inner run is left out (this one does it all).
        /// </summary>
        private void RefreshAll()
        {
            refreshPending = false;
            if (IsDisposed || refreshing) return;
            refreshing = true;
            try { RefreshWindow(); }
            finally { refreshing = false; }
        }

        private void RefreshWindow()
        {
            Excel.Workbook wb = host.Application.ActiveWorkbook;
            Text = "Excel (стенд) — " + (wb?.Name ?? "нет книги");
            syncingTabs = true;
            sheetTabs.TabPages.Clear();
            if (wb != null)
                foreach (Excel.Worksheet ws in wb.Sheets)
                {
                    if (ws.Visible != Excel.XlSheetVisibility.xlSheetVisible) continue;
                    var page = new TabPage(ws.Name) { Tag = ws };
                    sheetTabs.TabPages.Add(page);
                    if (ws == ActiveSheet) sheetTabs.SelectedTab = page;
                }
            syncingTabs = false;
            shownSheet = ActiveSheet;
            shownSheets = wb?.Sheets.Count;
            ShowHiddenRowsAndColumns();
            grid.Invalidate();
            BuildRibbon();
            LayoutPanes();
        }

        /// <summary>Rows and columns the add-in hides (EntireRow / EntireColumn .Hidden) are hidden in the grid, as Excel hides them.</summary>
        private void ShowHiddenRowsAndColumns()
        {
            Excel.Worksheet ws = ActiveSheet;
            for (int r = 0; r < Rows; r++)
            {
                bool visible = ws == null || !Equals(((Excel.Range)ws.Cells[r + 1, 1]).EntireRow.Hidden, true);
                if (grid.Rows[r].Visible == visible) continue;
                if (!visible && grid.CurrentCell?.RowIndex == r) grid.CurrentCell = null;
                grid.Rows[r].Visible = visible;
            }
            for (int c = 0; c < Cols; c++)
            {
                bool visible = ws == null || !Equals(((Excel.Range)ws.Cells[1, c + 1]).EntireColumn.Hidden, true);
                if (grid.Columns[c].Visible == visible) continue;
                if (!visible && grid.CurrentCell?.ColumnIndex == c) grid.CurrentCell = null;
                grid.Columns[c].Visible = visible;
            }
        }

        // ---- ribbon: tabs -> groups -> buttons, toggles, menus (items read when opened), labels ----

        private void BuildRibbon()
        {
            ribbonDirty = false;
            ribbonBar.SuspendLayout();
            foreach (ToolStripItem old in ribbonBar.Items.Cast<ToolStripItem>().Where(i => i != booksButton).ToList()) { ribbonBar.Items.Remove(old); old.Dispose(); }
            // Every ribbon tab is shown at once, whether or not its Visible is set, while Excel
            // shows only visible tabs and one tab at a time.
            foreach (RibbonBase ribbon in host.Factory.GetRibbonFactory().Ribbons)
                foreach (RibbonTab tab in ribbon.Tabs)
                {
                    Watch(tab);
                    ribbonBar.Items.Add(new ToolStripLabel("[" + tab.Label + "]") { Font = new Font(ribbonBar.Font, FontStyle.Bold) });
                    foreach (RibbonGroup group in tab.Groups)
                    {
                        Watch(group);
                        if (!group.Visible) continue;
                        ribbonBar.Items.Add(new ToolStripSeparator());
                        ribbonBar.Items.Add(new ToolStripLabel(group.Label + ":") { ForeColor = Color.DimGray });
                        foreach (RibbonControl control in group.Items.Where(c => { Watch(c); return c.Visible; }))
                            ribbonBar.Items.Add(RibbonItem(control));
                    }
                }
            ribbonBar.ResumeLayout();
            ribbonBar.PerformLayout(); // the new items get their sizes in the first layout; this one places and wraps them by those
        }

        private ToolStripItem RibbonItem(RibbonControl control)
        {
            switch (control)
            {
                case RibbonToggleButton toggle:
                    return new ToolStripButton(toggle.Label, toggle.ShowImage ? toggle.Image : null, (s, e) => RunClick(toggle.PerformClick))
                        { Checked = toggle.Checked, Enabled = toggle.Enabled, Name = toggle.Name };
                case RibbonButton button:
                    return new ToolStripButton(button.Label, button.ShowImage ? button.Image : null, (s, e) => RunClick(button.PerformClick))
                        { Enabled = button.Enabled, Name = button.Name };
                case RibbonMenu menu:
                    var drop = new ToolStripDropDownButton(menu.Label, menu.ShowImage ? menu.Image : null) { Enabled = menu.Enabled, Name = menu.Name };
                    drop.DropDownItems.Add(new ToolStripMenuItem("(пусто)") { Enabled = false });
                    drop.DropDownOpening += (s, e) =>
                    {
                        drop.DropDownItems.Clear();
                        foreach (RibbonControl item in menu.Items.Where(i => i.Visible)) drop.DropDownItems.Add(MenuItem(item));
                        if (drop.DropDownItems.Count == 0) drop.DropDownItems.Add(new ToolStripMenuItem("(пусто)") { Enabled = false });
                    };
                    return drop;
                // Controls other than buttons, toggles and menus, such as check boxes, combo
                // boxes, edit boxes and galleries, appear only as labels and cannot be used,
                // unlike in Excel.
                default:
                    return new ToolStripLabel(control.Label) { Name = control.Name, ForeColor = Color.Navy };
            }
        }

        private ToolStripItem MenuItem(RibbonControl item)
        {
            if (item is RibbonButton b) return new ToolStripMenuItem(b.Label, null, (s, e) => RunClick(b.PerformClick)) { Enabled = b.Enabled };
            if (item is RibbonToggleButton t) return new ToolStripMenuItem(t.Label, null, (s, e) => RunClick(t.PerformClick)) { Checked = t.Checked, Enabled = t.Enabled };
            // Nested menus, separators and other menu contents appear as disabled items, while
            // Excel opens submenus and draws separators.
            return new ToolStripMenuItem(item.Label) { Enabled = false };
        }

        private void RunClick(Action perform)
        {
            try { perform(); }
            catch (Exception ex) { MessageBox.Show(ex.ToString(), "Ошибка надстройки", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            RefreshAll();
        }

        /// <summary>Redraws the ribbon once after the add-in changes labels, visibility or items.</summary>
        private void Watch(RibbonComponent component)
        {
            component.Changed -= RibbonChanged;
            component.Changed += RibbonChanged;
        }

        private void RibbonChanged(object sender, EventArgs e)
        {
            if (ribbonDirty || !IsHandleCreated) return;
            ribbonDirty = true;
            BeginInvoke((Action)BuildRibbon);
        }

        // ---- task panes: visible panes of the active window, docked at their side ----

        private void LayoutPanes()
        {
            object window = host.Application.ActiveWindow;
            var visible = host.Factory.TaskPaneCollections.SelectMany(c => c).Where(p => p.Visible && (p.Window == null || p.Window == window)).ToList();
            foreach (CustomTaskPaneCollection panes in host.Factory.TaskPaneCollections)
                foreach (CustomTaskPane pane in panes)
                {
                    pane.VisibleChanged -= PaneVisibleChanged;
                    pane.VisibleChanged += PaneVisibleChanged;
                }
            paneHost.SuspendLayout();
            foreach (Control c in paneHost.Controls.Cast<Control>().ToList()) if (!visible.Any(p => p.Control == c)) paneHost.Controls.Remove(c);
            foreach (CustomTaskPane pane in visible)
            {
                pane.Control.Dock = DockStyle.Left;
                pane.Control.Width = pane.Width;
                if (!paneHost.Controls.Contains(pane.Control)) paneHost.Controls.Add(pane.Control);
            }
            CustomTaskPane first = visible.FirstOrDefault();
            // All visible panes share one side, taken from the first pane. Excel docks each pane
            // at its own DockPosition, and top or bottom panes land on the right here.
            paneHost.Dock = first != null && first.DockPosition == Office.MsoCTPDockPosition.msoCTPDockPositionLeft ? DockStyle.Left : DockStyle.Right;
            paneHost.Width = visible.Sum(p => p.Width);
            paneHost.ResumeLayout();
        }

        private void PaneVisibleChanged(object sender, EventArgs e) => LayoutPanes();
    }
}
