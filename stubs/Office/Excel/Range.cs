// Stand-in for Excel (Microsoft.Office.Interop.Excel): Range over a Worksheet's in-memory cells.
// Several cells read/write as a 1-based object[,]; formulas are kept as text (no formula engine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    internal enum RangeKind { Cells, Rows, Columns }

    public class Range : IEnumerable
    {
        internal readonly Worksheet ws;
        internal readonly int r1, c1, r2, c2;
        internal readonly RangeKind kind;

        internal Range(Worksheet ws, int r1, int c1, int r2, int c2, RangeKind kind)
        {
            if (r1 < 1 || c1 < 1 || r2 > Worksheet.MaxRow || c2 > Worksheet.MaxCol || r1 > r2 || c1 > c2)
                throw Errors.Failed("Invalid cell reference.");
            this.ws = ws; this.r1 = r1; this.c1 = c1; this.r2 = r2; this.c2 = c2; this.kind = kind;
        }

        private int RowCount => r2 - r1 + 1;
        private int ColCount => c2 - c1 + 1;
        private long CellCount => (long)RowCount * ColCount;
        private bool IsSingle => r1 == r2 && c1 == c2;
        private bool WholeRows => c1 == 1 && c2 == Worksheet.MaxCol;
        private bool WholeColumns => r1 == 1 && r2 == Worksheet.MaxRow;

        public Worksheet Worksheet => ws;
        public int Row => r1;
        public int Column => c1;
        /// <summary>
        /// Counts above int.MaxValue are capped here. Excel instead raises an overflow error for
        /// such a range, such as the whole sheet's Cells, and offers CountLarge for them.
        /// </summary>
        public int Count => kind == RangeKind.Rows ? RowCount : kind == RangeKind.Columns ? ColCount : (int)Math.Min(int.MaxValue, CellCount);

        public Range Cells => new Range(ws, r1, c1, r2, c2, RangeKind.Cells);
        public Range Rows => new Range(ws, r1, c1, r2, c2, RangeKind.Rows);
        public Range Columns => new Range(ws, r1, c1, r2, c2, RangeKind.Columns);
        public Range EntireRow => new Range(ws, r1, 1, r2, Worksheet.MaxCol, RangeKind.Rows);
        public Range EntireColumn => new Range(ws, 1, c1, Worksheet.MaxRow, c2, RangeKind.Columns);

        /// <summary>Cell relative to this range's top-left cell (Cells[r,c]); late-bound as in Excel.</summary>
        public dynamic this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int r = r1 + Convert.ToInt32(RowIndex) - 1;
                int c = c1 + (ColumnIndex is string s && !int.TryParse(s, out _) ? Microsoft.Office.Interop.Excel.Address.ColumnNumber(s) : Convert.ToInt32(ColumnIndex)) - 1;
                return new Range(ws, r, c, r, c, RangeKind.Cells);
            }
        }

        /// <summary>The i-th cell (row by row), row (Rows) or column (Columns) of the range.</summary>
        public dynamic this[object Index]
        {
            get
            {
                int i = Convert.ToInt32(Index);
                if (kind == RangeKind.Rows) return new Range(ws, r1 + i - 1, c1, r1 + i - 1, c2, RangeKind.Rows);
                if (kind == RangeKind.Columns) return new Range(ws, r1, c1 + i - 1, r2, c1 + i - 1, RangeKind.Columns);
                int r = r1 + (i - 1) / ColCount, c = c1 + (i - 1) % ColCount;
                return new Range(ws, r, c, r, c, RangeKind.Cells);
            }
        }

        public IEnumerator GetEnumerator()
        {
            if (kind == RangeKind.Rows) { for (int r = r1; r <= r2; r++) yield return new Range(ws, r, c1, r, c2, RangeKind.Rows); yield break; }
            if (kind == RangeKind.Columns) { for (int c = c1; c <= c2; c++) yield return new Range(ws, r1, c, r2, c, RangeKind.Columns); yield break; }
            for (int r = r1; r <= r2; r++)
                for (int c = c1; c <= c2; c++) yield return new Range(ws, r, c, r, c, RangeKind.Cells);
        }

        // ---------------- values ----------------
        public dynamic Value
        {
            get => Read(CellValue);
            set => Write(value, false);
        }

        /// <summary>Excel's lower-case late-bound spelling (IDispatch ignores case).</summary>
        public dynamic value
        {
            get => Value;
            set => Value = value;
        }

        /// <summary>
        /// RangeValueDataType is ignored here. Excel uses it to read or write the value in other
        /// forms, such as XML spreadsheet data.
        /// </summary>
        public void set_Value([Optional] object RangeValueDataType, object value) => Value = value;

        /// <summary>As Value, but dates come as OLE numbers.</summary>
        public dynamic Value2
        {
            get => Read((r, c) => { object v = CellValue(r, c); return v is DateTime d ? d.ToOADate() : v; });
            set => Write(value, false);
        }

        public dynamic Formula
        {
            get => Read(CellFormula, "");
            set => Write(value, true);
        }

        public dynamic FormulaR1C1
        {
            get => Read((r, c) => { CellData d = ws.Get(r, c); return d?.Formula != null ? FormulaText.ToR1C1(d.Formula, r, c) : CellFormula(r, c); }, "");
            set => Write(value, true, true);
        }

        /// <summary>The displayed text of the first cell.</summary>
        public dynamic Text
        {
            get
            {
                // NumberFormat and column width are not applied here: a number gives its
                // current-culture ToString and a date its short date form. Excel shows the cell as
                // it is formatted, or number signs when the column is too narrow.
                object v = CellValue(r1, c1);
                switch (v)
                {
                    case null: return "";
                    case bool b: return b ? "TRUE" : "FALSE";
                    case DateTime d: return d.ToString("d", CultureInfo.CurrentCulture);
                    case double x: return x.ToString(CultureInfo.CurrentCulture);
                    default: return v.ToString();
                }
            }
        }

        private object CellValue(int r, int c)
        {
            CellData d = ws.Get(r, c);
            if (d == null) return null;
            if (d.Formula == null) return d.Value;
            return FormulaText.ConstantValue(d.Formula);
        }

        private object CellFormula(int r, int c)
        {
            CellData d = ws.Get(r, c);
            if (d == null) return "";
            if (d.Formula != null) return d.Formula;
            switch (d.Value)
            {
                case bool b: return b ? "TRUE" : "FALSE";
                case double x: return x.ToString("R", CultureInfo.InvariantCulture);
                case DateTime t: return t.ToOADate().ToString("R", CultureInfo.InvariantCulture);
                default: return d.Value?.ToString() ?? "";
            }
        }

        /// <summary>One cell's value, or a 1-based object[,] for several cells (empty cells: null, or "" for formulas).</summary>
        private object Read(Func<int, int, object> cell, object empty = null)
        {
            if (IsSingle) return cell(r1, c1);
            if (CellCount > 20000000) throw Errors.Failed("Range too large for the stand-in.");
            var arr = (object[,])Array.CreateInstance(typeof(object), new[] { RowCount, ColCount }, new[] { 1, 1 });
            if (empty != null)
                for (int i = 1; i <= RowCount; i++)
                    for (int j = 1; j <= ColCount; j++) arr[i, j] = empty;
            foreach (var (r, c, _) in ws.CellsIn(r1, c1, r2, c2)) arr[r - r1 + 1, c - c1 + 1] = cell(r, c);
            return arr;
        }

        private void Write(object v, bool asFormula, bool r1c1 = false)
        {
            if (v is Array a && a.Rank == 2)
            {
                int lr = a.GetLowerBound(0), lc = a.GetLowerBound(1), nr = a.GetLength(0), nc = a.GetLength(1);
                var cells = new List<(int, int, object, string)>();
                for (int r = r1; r <= r2 && r - r1 < nr; r++)
                    for (int c = c1; c <= c2 && c - c1 < nc; c++)
                    {
                        var (val, frm) = Convert1(a.GetValue(lr + r - r1, lc + c - c1), r, c, asFormula, r1c1);
                        cells.Add((r, c, val, frm));
                    }
                foreach (var (r, c, val, frm) in cells) ws.Set(r, c, val, frm);
            }
            else if (v is Array a1 && a1.Rank == 1)
            {
                int lb = a1.GetLowerBound(0), n = a1.GetLength(0);
                var cells = new List<(int, int, object, string)>();
                for (int r = r1; r <= r2; r++)
                    for (int c = c1; c <= c2 && c - c1 < n; c++)
                    {
                        var (val, frm) = Convert1(a1.GetValue(lb + c - c1), r, c, asFormula, r1c1);
                        cells.Add((r, c, val, frm));
                    }
                foreach (var (r, c, val, frm) in cells) ws.Set(r, c, val, frm);
            }
            else
            {
                if (v == null || v is DBNull || (v is string s0 && s0.Length == 0)) { ws.ClearCells(r1, c1, r2, c2); }
                else
                {
                    if (CellCount > 20000000) throw Errors.Failed("Range too large for the stand-in.");
                    for (int r = r1; r <= r2; r++)
                        for (int c = c1; c <= c2; c++)
                        {
                            var (val, frm) = Convert1(v, r, c, asFormula, r1c1);
                            ws.Set(r, c, val, frm);
                        }
                }
            }
            ws.book.OnSheetWritten(ws, this);
        }

        /// <summary>One value as Excel stores it: numbers as double, "=..." as a formula, "'x" as text x, number text as a number.</summary>
        private (object, string) Convert1(object v, int r, int c, bool asFormula, bool r1c1)
        {
            switch (v)
            {
                case null: return (null, null);
                case DBNull _: return (null, null);
                case System.Reflection.Missing _: return (null, null);
                case string s:
                    if (s.Length == 0) return (null, null);
                    if (s.Length > 1 && s[0] == '=')
                    {
                        string f = r1c1 ? FormulaText.FromR1C1(s, r, c) : s;
                        FormulaText.Check(f);
                        return (null, f);
                    }
                    if (s[0] == '\'') return (s.Substring(1), null);
                    object parsed = null;
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out double x)) parsed = x;
                    else if (asFormula && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out x)) parsed = x;
                    else if (asFormula && (s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || s.Equals("FALSE", StringComparison.OrdinalIgnoreCase)))
                        parsed = s.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                    // a cell formatted as text ("@") keeps number-like text as text
                    return (parsed != null && !"@".Equals(ws.GetFormat(r, c, "NumberFormat", null) as string) ? parsed : s, null);
                case bool b: return (b, null);
                case DateTime d: return (d, null);
                case char ch: return (ch.ToString(), null);
                case Enum e: return (Convert.ToDouble(e), null);
                case IConvertible n when !(v is string): return (n.ToDouble(CultureInfo.InvariantCulture), null);
                default: return (v.ToString(), null);
            }
        }

        // ---------------- formats ----------------
        internal object GetFmt(string key, object dflt) => ws.GetFormat(r1, c1, key, dflt);
        internal void SetFmt(string key, object v) { ws.SetFormat(r1, c1, r2, c2, key, v); ws.book.Saved = false; }

        public Font Font => new Font(this);
        public Interior Interior => new Interior(this);
        public Borders Borders => new Borders(this);
        public Validation Validation => new Validation(this);

        public dynamic NumberFormat { get => GetFmt("NumberFormat", "General"); set => SetFmt("NumberFormat", value); }
        public dynamic Locked { get => GetFmt("Locked", true); set => SetFmt("Locked", value); }
        public dynamic FormulaHidden { get => GetFmt("FormulaHidden", false); set => SetFmt("FormulaHidden", value); }
        public dynamic Hidden { get => GetFmt("Hidden", false); set => SetFmt("Hidden", value); }
        /// <summary>
        /// The add-in also calls rng.WrapText() late-bound, which Excel's IDispatch answers as a read of the property;
        /// so the getter hands out a function returning the value, which the runtime binder invokes.
        /// </summary>
        public dynamic WrapText { get { object v = GetFmt("WrapText", false); return (Func<object>)(() => v); } set => SetFmt("WrapText", value); }
        public dynamic IndentLevel { get => GetFmt("IndentLevel", 0); set => SetFmt("IndentLevel", value); }
        public dynamic VerticalAlignment { get => GetFmt("VerticalAlignment", XlVAlign.xlVAlignBottom); set => SetFmt("VerticalAlignment", value); }

        /// <summary>
        /// Across is ignored here, while Excel, when it is True, merges each row of the range
        /// separately. All cell values inside the merged area are kept here, while Excel keeps only
        /// the upper-left one.
        /// </summary>
        public void Merge([Optional] object Across)
        {
            UnMerge();
            if (!IsSingle) ws.merged.Add(new[] { r1, c1, r2, c2 });
        }

        public void UnMerge() => ws.merged.RemoveAll(m => m[0] <= r2 && m[2] >= r1 && m[1] <= c2 && m[3] >= c1);

        public dynamic ClearFormats()
        {
            ws.SetFormat(r1, c1, r2, c2, "*", null);
            UnMerge();
            return true;
        }

        public dynamic ClearContents()
        {
            ws.ClearCells(r1, c1, r2, c2);
            ws.book.OnSheetWritten(ws, this);
            return true;
        }

        public dynamic Clear()
        {
            ClearFormats();
            return ClearContents();
        }

        // ---------------- structure ----------------
        /// <summary>Inserts blank cells the size of this range, moving the cells down or to the right.</summary>
        public dynamic Insert([Optional] object Shift, [Optional] object CopyOrigin)
        {
            if (Down(Shift, true)) ws.InsertRows(r1, RowCount, c1, c2);
            else ws.InsertColumns(c1, ColCount, r1, r2);
            ws.book.Saved = false;
            return true;
        }

        /// <summary>Deletes the cells, moving the cells below up or those to the right left.</summary>
        public dynamic Delete([Optional] object Shift)
        {
            if (Down(Shift, false)) ws.DeleteRows(r1, RowCount, c1, c2);
            else ws.DeleteColumns(c1, ColCount, r1, r2);
            ws.book.Saved = false;
            return true;
        }

        private bool Down(object shift, bool insert)
        {
            if (WholeRows) return true;
            if (WholeColumns) return false;
            if (!Errors.IsMissing(shift))
            {
                int s = Convert.ToInt32(shift);
                return s == (int)XlInsertShiftDirection.xlShiftDown || s == (int)XlDeleteShiftDirection.xlShiftUp;
            }
            return ColCount >= RowCount;
        }

        /// <summary>Moves the cells (values, formulas, formats) to Destination's top-left cell.</summary>
        public dynamic Cut([Optional] object Destination)
        {
            // With no Destination, Excel puts the range on the clipboard for a later paste. This
            // stub does nothing in that case and still returns true.
            if (Destination is Range d)
            {
                ws.MoveBlock(r1, c1, r2, c2, d.ws, d.r1, d.c1);
                ws.book.Saved = false;
            }
            return true;
        }

        public dynamic AutoFilter([Optional] object Field, [Optional] object Criteria1, [Optional] object Operator,
            [Optional] object Criteria2, [Optional] object VisibleDropDown)
        {
            // Field and the criteria only switch AutoFilterMode here: a Field turns it on, and a
            // call without one toggles it. No rows are ever hidden, whereas Excel filters the rows
            // by the criteria.
            ws.AutoFilterMode = !Errors.IsMissing(Field) || !ws.AutoFilterMode;
            return true;
        }

        /// <summary>
        /// Nothing is recalculated here, while Excel recalculates the formulas of the range.
        /// </summary>
        public dynamic Calculate() => true;
    }
}
