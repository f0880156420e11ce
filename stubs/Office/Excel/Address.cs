// Stand-in for Excel (Microsoft.Office.Interop.Excel): A1 addresses and formula text (no formula engine).
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    internal static class Address
    {
        internal static string ColumnName(int c)
        {
            var sb = new StringBuilder();
            for (; c > 0; c = (c - 1) / 26) sb.Insert(0, (char)('A' + (c - 1) % 26));
            return sb.ToString();
        }

        internal static int ColumnNumber(string s)
        {
            int n = 0;
            foreach (char ch in s.ToUpperInvariant()) n = n * 26 + (ch - 'A' + 1);
            return n;
        }

        private static readonly Regex Cell = new Regex(@"^\$?([A-Za-z]{1,3})?\$?([0-9]{1,7})?$");

        /// <summary>"A1", "$A$1:C3", "A:C", "2:5", "Sheet1!A1".</summary>
        internal static Range Parse(Worksheet ws, string text)
        {
            string s = text.Trim();
            int bang = s.LastIndexOf('!');
            if (bang >= 0)
            {
                string sheet = s.Substring(0, bang).Trim('\'');
                ws = (Worksheet)ws.book.Sheets[sheet];
                s = s.Substring(bang + 1);
            }
            string[] parts = s.Split(':');
            if (parts.Length > 2) throw Errors.Failed("Invalid address: " + text);
            var a = Cell.Match(parts[0]);
            var b = Cell.Match(parts.Length == 2 ? parts[1] : parts[0]);
            if (!a.Success || !b.Success || parts[0].Length == 0)
                throw Errors.Failed("Invalid address: " + text);
            int r1 = a.Groups[2].Success ? int.Parse(a.Groups[2].Value) : 1;
            int c1 = a.Groups[1].Success ? ColumnNumber(a.Groups[1].Value) : 1;
            int r2 = b.Groups[2].Success ? int.Parse(b.Groups[2].Value) : Worksheet.MaxRow;
            int c2 = b.Groups[1].Success ? ColumnNumber(b.Groups[1].Value) : Worksheet.MaxCol;
            if (parts.Length == 1) { r2 = a.Groups[2].Success ? r1 : r2; c2 = a.Groups[1].Success ? c1 : c2; }
            var kind = !a.Groups[1].Success ? RangeKind.Rows : !a.Groups[2].Success ? RangeKind.Columns : RangeKind.Cells;
            return new Range(ws, Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2), kind);
        }
    }

    internal static class FormulaText
    {
        /// <summary>Excel refuses a formula whose brackets or quotes don't pair up; so does the stand-in.</summary>
        internal static void Check(string f)
        {
            int depth = 0; bool inStr = false;
            foreach (char ch in f)
            {
                if (ch == '"') inStr = !inStr;
                else if (!inStr && ch == '(') depth++;
                else if (!inStr && ch == ')' && --depth < 0) break;
            }
            // Only brackets and quotes are checked. Excel also refuses other bad syntax (unknown
            // functions, stray operators), which passes here.
            if (inStr || depth != 0) throw Errors.Failed("There's a problem with this formula: " + f);
        }

        /// <summary>The value of a formula that is a plain constant (=5, ="x"); other formulas show their text.</summary>
        internal static object ConstantValue(string f)
        {
            string body = f.Substring(1).Trim();
            if (double.TryParse(body, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)) return x;
            if (body.Length >= 2 && body[0] == '"' && body[body.Length - 1] == '"' && body.IndexOf('"', 1) == body.Length - 1) return body.Substring(1, body.Length - 2);
            // Any formula that is not a plain constant keeps its text as its value. Excel would
            // calculate it.
            return f;
        }

        private static readonly Regex A1Ref = new Regex(@"(?<![A-Za-z0-9_.""!])(\$?)([A-Z]{1,3})(\$?)([0-9]{1,7})(?![A-Za-z0-9_(])");
        private static readonly Regex R1C1Ref = new Regex(@"(?<![A-Za-z0-9_.""])R(\[-?[0-9]+\]|[0-9]+)?C(\[-?[0-9]+\]|[0-9]+)?(?![A-Za-z0-9_(])");

        internal static string ToR1C1(string f, int row, int col) => MapOutsideStrings(f, part => A1Ref.Replace(part, m =>
        {
            int r = int.Parse(m.Groups[4].Value), c = Address.ColumnNumber(m.Groups[2].Value);
            string rs = m.Groups[3].Value == "$" ? "R" + r : r == row ? "R" : "R[" + (r - row) + "]";
            string cs = m.Groups[1].Value == "$" ? "C" + c : c == col ? "C" : "C[" + (c - col) + "]";
            return rs + cs;
        }));

        internal static string FromR1C1(string f, int row, int col) => MapOutsideStrings(f, part => R1C1Ref.Replace(part, m =>
        {
            string rg = m.Groups[1].Value, cg = m.Groups[2].Value;
            bool rAbs = rg.Length > 0 && rg[0] != '[', cAbs = cg.Length > 0 && cg[0] != '[';
            int r = rg.Length == 0 ? row : rAbs ? int.Parse(rg) : row + int.Parse(rg.Trim('[', ']'));
            int c = cg.Length == 0 ? col : cAbs ? int.Parse(cg) : col + int.Parse(cg.Trim('[', ']'));
            return (cAbs ? "$" : "") + Address.ColumnName(c) + (rAbs ? "$" : "") + r;
        }));

        private static string MapOutsideStrings(string f, Func<string, string> map)
        {
            var sb = new StringBuilder();
            string[] parts = f.Split('"');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) sb.Append('"');
                sb.Append(i % 2 == 0 ? map(parts[i]) : parts[i]);
            }
            return sb.ToString();
        }
    }
}
