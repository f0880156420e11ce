// Stand-in for Excel (Microsoft.Office.Interop.Excel): Worksheet with an in-memory cell store.
// Cells hold a value or a formula (kept as text, never calculated); formats are kept per rectangle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    internal sealed class CellData
    {
        public object Value;     // double, string, bool, DateTime (never a formula)
        public string Formula;   // "=..." in A1 style, or null
    }

    internal sealed class FormatEntry
    {
        public int R1, C1, R2, C2;
        public string Key;       // "Font.Bold", "Interior.Color", "NumberFormat", ... or "*" (ClearFormats)
        public object Value;
        public long Seq;
        public bool Covers(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;
    }

    /// <summary>Format entries by key, then by rectangle; a later entry wins over an earlier one.</summary>
    internal sealed class FormatStore
    {
        private readonly Dictionary<string, Dictionary<(int, int, int, int), FormatEntry>> byKey = new Dictionary<string, Dictionary<(int, int, int, int), FormatEntry>>();
        private long seq;

        internal IEnumerable<FormatEntry> All => byKey.Values.SelectMany(d => d.Values).ToList();

        internal void Set(FormatEntry f, bool newer = true)
        {
            if (newer) f.Seq = ++seq;
            if (!byKey.TryGetValue(f.Key, out var d)) byKey[f.Key] = d = new Dictionary<(int, int, int, int), FormatEntry>();
            d[(f.R1, f.C1, f.R2, f.C2)] = f;
        }

        internal void Remove(FormatEntry f)
        {
            if (byKey.TryGetValue(f.Key, out var d) && d.TryGetValue((f.R1, f.C1, f.R2, f.C2), out var g) && g == f) d.Remove((f.R1, f.C1, f.R2, f.C2));
        }

        /// <summary>Takes all entries out, lets them be changed, and puts back those the function keeps.</summary>
        internal void Rebuild(Func<FormatEntry, bool> keep)
        {
            var all = All;
            byKey.Clear();
            foreach (FormatEntry f in all) if (keep(f)) Set(f, false);
        }

        internal object Get(int r, int c, string key, object dflt)
        {
            FormatEntry best = null;
            foreach (string k in new[] { key, "*" })
                if (byKey.TryGetValue(k, out var d))
                    foreach (FormatEntry f in d.Values)
                        if (f.Covers(r, c) && (best == null || f.Seq > best.Seq)) best = f;
            return best == null || best.Key == "*" ? dflt : best.Value;
        }
    }

    public class Worksheet
    {
        internal const int MaxRow = 1048576, MaxCol = 16384;
        internal readonly Workbook book;
        internal readonly Dictionary<long, CellData> cells = new Dictionary<long, CellData>();
        internal readonly FormatStore formats = new FormatStore();
        internal readonly List<int[]> merged = new List<int[]>();
        private string name;

        internal Worksheet(Workbook book, string name)
        {
            this.book = book;
            this.name = name;
            Range = new RangeAccessor(this);
            Tab = new Tab();
            CustomProperties = new CustomProperties();
            ListObjects = new ListObjects(this);
        }

        internal static long Key(int r, int c) => ((long)r << 16) | (uint)c;

        public dynamic Parent => book;

        public string Name
        {
            get => name;
            set
            {
                string v = value ?? "";
                // Excel also refuses names that begin or end with an apostrophe, and the name
                // History. This check does not.
                if (v.Length == 0 || v.Length > 31 || v.IndexOfAny(new[] { ':', '\\', '/', '?', '*', '[', ']' }) >= 0
                    || book.sheets.Any(s => s != this && string.Equals(s.name, v, StringComparison.OrdinalIgnoreCase)))
                    throw Errors.Failed("You typed an invalid name for a sheet or chart.");
                name = v;
                book.Saved = false;
            }
        }

        private XlSheetVisibility visible = XlSheetVisibility.xlSheetVisible;
        /// <summary>Hiding the active sheet activates the next visible one (the one before when none follows), as Excel does.</summary>
        public XlSheetVisibility Visible
        {
            get => visible;
            set
            {
                visible = value;
                int idx = book.sheets.IndexOf(this);
                if (value != XlSheetVisibility.xlSheetVisible && book.activeSheet == this)
                    book.sheets.Skip(idx + 1).Concat(book.sheets.Take(idx).Reverse()).FirstOrDefault(s => s.visible == XlSheetVisibility.xlSheetVisible)?.Activate();
            }
        }
        public Tab Tab { get; }
        public CustomProperties CustomProperties { get; }
        public ListObjects ListObjects { get; }

        /// <summary>ws.Range[cell1, cell2] / ws.Range["A1:C3"].</summary>
        public RangeAccessor Range { get; }
        public Range Cells => new Range(this, 1, 1, MaxRow, MaxCol, RangeKind.Cells);

        internal Range Cell(int r, int c) => new Range(this, r, c, r, c, RangeKind.Cells);

        /// <summary>The rectangle from the first to the last cell that holds a value or a formula (A1 if none).</summary>
        public Range UsedRange
        {
            get
            {
                // Cells that hold only formatting are left out here, unlike Excel, whose UsedRange
                // also covers formatted cells.
                if (cells.Count == 0) return Cell(1, 1);
                int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
                foreach (long k in cells.Keys)
                {
                    int r = (int)(k >> 16), c = (int)(k & 0xFFFF);
                    if (r < r1) r1 = r; if (r > r2) r2 = r; if (c < c1) c1 = c; if (c > c2) c2 = c;
                }
                return new Range(this, r1, c1, r2, c2, RangeKind.Cells);
            }
        }

        // ---- protection, filters ----
        internal bool ProtectContents;
        internal string password;
        /// <summary>
        /// Only Password and Contents are kept here, and the other options are ignored. The Range
        /// writes shown do not check ProtectContents, whereas Excel refuses changes to locked cells
        /// of a protected sheet.
        /// </summary>
        public void Protect([Optional] object Password, [Optional] object DrawingObjects, [Optional] object Contents, [Optional] object Scenarios,
            [Optional] object UserInterfaceOnly, [Optional] object AllowFormattingCells, [Optional] object AllowFormattingColumns,
            [Optional] object AllowFormattingRows, [Optional] object AllowInsertingColumns, [Optional] object AllowInsertingRows,
            [Optional] object AllowInsertingHyperlinks, [Optional] object AllowDeletingColumns, [Optional] object AllowDeletingRows,
            [Optional] object AllowSorting, [Optional] object AllowFiltering, [Optional] object AllowUsingPivotTables)
        {
            password = Errors.IsMissing(Password) ? null : Password.ToString();
            ProtectContents = Errors.IsMissing(Contents) || Convert.ToBoolean(Contents);
        }

        public void Unprotect([Optional] object Password)
        {
            if (!ProtectContents) return;
            if (!string.IsNullOrEmpty(password) && (Errors.IsMissing(Password) || Password.ToString() != password))
                throw Errors.Failed("The password you supplied is not correct.");
            ProtectContents = false;
        }

        public bool AutoFilterMode { get; set; }
        /// <summary>
        /// Always false here, since no rows are ever hidden. Excel reports true while a filter
        /// hides rows.
        /// </summary>
        public bool FilterMode => false;
        /// <summary>The sheet's AutoFilter while AutoFilterMode is on, else null.</summary>
        public AutoFilter AutoFilter => AutoFilterMode ? new AutoFilter() : null;
        /// <summary>
        /// Does nothing here, while Excel shows again the rows a filter hides.
        /// </summary>
        public void ShowAllData() { }

        // ---- pivot tables, charts ----
        internal readonly List<PivotTable> pivotTables = new List<PivotTable>();
        internal readonly List<ChartObject> chartObjects = new List<ChartObject>();
        public dynamic PivotTables() => new PivotTables(pivotTables);
        public dynamic ChartObjects() => new ChartObjects(this);

        // ---- sheet actions ----
        /// <summary>Makes this the active sheet of its workbook and activates the workbook (SheetActivate).</summary>
        public void Activate()
        {
            if (book.app.activeBook != book) book.app.ActivateBook(book);
            if (book.activeSheet == this) return;
            book.activeSheet = this;
            book.app.ActivateSheet(this);
        }

        public void Delete()
        {
            if (!book.sheets.Contains(this)) return;
            if (book.sheets.Count(s => s.Visible == XlSheetVisibility.xlSheetVisible) <= 1 && Visible == XlSheetVisibility.xlSheetVisible)
                throw Errors.Failed("A workbook must contain at least one visible worksheet.");
            int idx = book.sheets.IndexOf(this);
            book.sheets.Remove(this);
            book.Saved = false;
            if (book.activeSheet == this)
            {
                book.activeSheet = null;
                book.sheets[Math.Min(idx, book.sheets.Count - 1)].Activate();
            }
        }

        // ---- cell store ----
        internal CellData Get(int r, int c) => cells.TryGetValue(Key(r, c), out CellData d) ? d : null;

        internal void Set(int r, int c, object value, string formula)
        {
            if (value == null && formula == null) cells.Remove(Key(r, c));
            else cells[Key(r, c)] = new CellData { Value = value, Formula = formula };
        }

        /// <summary>Cells inside the rectangle, found from the store (so whole rows/columns cost nothing).</summary>
        internal List<(int r, int c, CellData d)> CellsIn(int r1, int c1, int r2, int c2)
        {
            var list = new List<(int, int, CellData)>();
            foreach (var kv in cells)
            {
                int r = (int)(kv.Key >> 16), c = (int)(kv.Key & 0xFFFF);
                if (r >= r1 && r <= r2 && c >= c1 && c <= c2) list.Add((r, c, kv.Value));
            }
            return list;
        }

        internal void ClearCells(int r1, int c1, int r2, int c2)
        {
            foreach (var (r, c, _) in CellsIn(r1, c1, r2, c2)) cells.Remove(Key(r, c));
        }

        internal void SetFormat(int r1, int c1, int r2, int c2, string key, object value)
        {
            formats.Set(new FormatEntry { R1 = r1, C1 = c1, R2 = r2, C2 = c2, Key = key, Value = value });
        }

        internal object GetFormat(int r, int c, string key, object dflt)
            => formats.Get(r, c, key, dflt);

        /// <summary>Moves cells, formats and merges of rows r1..r2 (columns c1..c2) by dr rows and dc columns.</summary>
        private void Move(int r1, int c1, int r2, int c2, int dr, int dc)
        {
            // Formulas that refer to moved cells keep their text unchanged here, while Excel
            // adjusts such references on insert and delete.
            var moved = CellsIn(r1, c1, r2, c2);
            foreach (var (r, c, _) in moved) cells.Remove(Key(r, c));
            foreach (var (r, c, d) in moved)
                if (r + dr >= 1 && r + dr <= MaxRow && c + dc >= 1 && c + dc <= MaxCol) cells[Key(r + dr, c + dc)] = d;
            formats.Rebuild(f =>
            {
                if (f.R1 >= r1 && f.R2 <= r2 && f.C1 >= c1 && f.C2 <= c2)
                {
                    f.R1 = Math.Max(1, f.R1 + dr); f.R2 = Math.Min(MaxRow, f.R2 + dr);
                    f.C1 = Math.Max(1, f.C1 + dc); f.C2 = Math.Min(MaxCol, f.C2 + dc);
                }
                return f.R1 <= f.R2 && f.C1 <= f.C2;
            });
            foreach (int[] m in merged)
                if (m[0] >= r1 && m[2] <= r2 && m[1] >= c1 && m[3] <= c2) { m[0] += dr; m[2] += dr; m[1] += dc; m[3] += dc; }
            foreach (ListObject lo in ListObjects.list)
                if (lo.r1 >= r1 && lo.r2 <= r2 && lo.c1 >= c1 && lo.c2 <= c2) { lo.r1 += dr; lo.r2 += dr; lo.c1 += dc; lo.c2 += dc; }
        }

        /// <summary>Inserts n blank rows at row 'at' in columns c1..c2 (whole rows when c1..c2 is 1..MaxCol).</summary>
        internal void InsertRows(int at, int n, int c1, int c2)
        {
            ClearBeyond(MaxRow - n + 1, c1, MaxRow, c2);
            Move(at, c1, MaxRow, c2, n, 0);
            GrowAcross(at, n, true, c1, c2);
        }

        internal void InsertColumns(int at, int n, int r1, int r2)
        {
            ClearBeyond(r1, MaxCol - n + 1, r2, MaxCol);
            Move(r1, at, r2, MaxCol, 0, n);
            GrowAcross(at, n, false, r1, r2);
        }

        internal void DeleteRows(int at, int n, int c1, int c2)
        {
            ClearBeyond(at, c1, at + n - 1, c2);
            Move(at + n, c1, MaxRow, c2, -n, 0);
        }

        internal void DeleteColumns(int at, int n, int r1, int r2)
        {
            ClearBeyond(r1, at, r2, at + n - 1);
            Move(r1, at + n, r2, MaxCol, 0, -n);
        }

        // formats and merges wholly inside a rectangle are dropped, cells cleared
        private void ClearBeyond(int r1, int c1, int r2, int c2)
        {
            ClearCells(r1, c1, r2, c2);
            formats.Rebuild(f => !(f.R1 >= r1 && f.R2 <= r2 && f.C1 >= c1 && f.C2 <= c2));
            merged.RemoveAll(m => m[0] >= r1 && m[2] <= r2 && m[1] >= c1 && m[3] <= c2);
        }

        // a format spanning the insertion line grows with it (as Excel widens a formatted block)
        private void GrowAcross(int at, int n, bool rows, int o1, int o2)
        {
            formats.Rebuild(f =>
            {
                if (rows && f.R1 < at && f.R2 >= at && f.C1 >= o1 && f.C2 <= o2) f.R2 = Math.Min(MaxRow, f.R2 + n);
                if (!rows && f.C1 < at && f.C2 >= at && f.R1 >= o1 && f.R2 <= o2) f.C2 = Math.Min(MaxCol, f.C2 + n);
                return true;
            });
        }

        /// <summary>Cut: the source block's cells and formats go to the destination's top-left cell.</summary>
        internal void MoveBlock(int r1, int c1, int r2, int c2, Worksheet dest, int dr1, int dc1)
        {
            var moved = CellsIn(r1, c1, r2, c2);
            foreach (var (r, c, _) in moved) cells.Remove(Key(r, c));
            dest.ClearCells(dr1, dc1, Math.Min(MaxRow, dr1 + r2 - r1), Math.Min(MaxCol, dc1 + c2 - c1));
            foreach (var (r, c, d) in moved)
            {
                int nr = r - r1 + dr1, nc = c - c1 + dc1;
                if (nr <= MaxRow && nc <= MaxCol) dest.cells[Key(nr, nc)] = d;
            }
            // Formats move only when the destination is this same sheet, and merged areas stay
            // where they were. Excel's cut moves formats and merges with the cells, to another
            // sheet as well.
            if (dest == this)
            {
                foreach (FormatEntry f in formats.All.Where(f => f.R1 >= r1 && f.R2 <= r2 && f.C1 >= c1 && f.C2 <= c2))
                {
                    formats.Remove(f);
                    f.R1 += dr1 - r1; f.R2 += dr1 - r1; f.C1 += dc1 - c1; f.C2 += dc1 - c1;
                    formats.Set(f);
                }
            }
        }
    }

    /// <summary>The indexed property Worksheet.Range[Cell1, Cell2].</summary>
    public sealed class RangeAccessor
    {
        private readonly Worksheet ws;
        internal RangeAccessor(Worksheet ws) { this.ws = ws; }

        public Range this[object Cell1, [Optional] object Cell2]
        {
            get
            {
                Range a = ToRange(Cell1);
                if (Errors.IsMissing(Cell2)) return a;
                Range b = ToRange(Cell2);
                return new Range(ws, Math.Min(a.r1, b.r1), Math.Min(a.c1, b.c1), Math.Max(a.r2, b.r2), Math.Max(a.c2, b.c2), RangeKind.Cells);
            }
        }

        private Range ToRange(object o)
        {
            if (o is Range r) return r;
            if (o is string s) return Address.Parse(ws, s);
            throw Errors.Failed("Invalid range argument.");
        }
    }

    public class Tab
    {
        /// <summary>false when the tab has no colour (as Excel reports it), else what was set.</summary>
        public dynamic Color { get; set; } = false;
    }

    public class AutoFilter { }

    public class CustomProperty
    {
        internal CustomProperty(string name, object value) { Name = name; Value = value; }
        public string Name { get; set; }
        public dynamic Value { get; set; }
    }

    /// <summary>Worksheet custom properties (name/value pairs kept with the sheet and saved with the workbook).</summary>
    public class CustomProperties
    {
        internal readonly List<CustomProperty> list = new List<CustomProperty>();
        public int Count => list.Count;
        [System.Runtime.CompilerServices.IndexerName("_Default")] public CustomProperty this[object Index] => Item(Index);
        public CustomProperty Item(object Index)
        {
            if (Index is string n)
                return list.FirstOrDefault(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)) ?? throw Errors.BadIndex(Index);
            int i = Convert.ToInt32(Index);
            if (i < 1 || i > list.Count) throw Errors.BadIndex(Index);
            return list[i - 1];
        }
        public CustomProperty Add(string Name, object Value)
        {
            var p = new CustomProperty(Name, Value);
            list.Add(p);
            return p;
        }
    }
}
