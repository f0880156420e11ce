// Stand-in for Excel (Microsoft.Office.Interop.Excel): the file that Workbook.SaveAs writes and Workbooks.Open reads.
// A plain UTF-8 text format of the stand-in's own (not .xlsx): one record per line, fields separated by tabs.
//   ExcelStandIn workbook 1
//   docprop  name  value          custom document property
//   xmlpart  id    xml            custom XML part
//   sheet    name  visibility  tab colour
//   prop     name  value          custom property of the sheet above
//   table    name  r1 c1 r2 c2 headers
//   cell     row   col  value|formula
//   active   sheet name
// Values carry a type letter: n number, s text, b bool, d date, f formula, x nothing.
// Open also reads the cell values and formulas of a real .xlsx file (a zip), as Excel opens a data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Excel
{
    internal static class WorkbookFile
    {
        private const string Header = "ExcelStandIn workbook 1";

        /// <summary>
        /// Only custom document and sheet properties, XML parts, sheets, tables, cells and the
        /// active sheet are written. Formats, merges, protection, filters, charts and pivot tables
        /// do not survive a save and reopen here, while Excel's own file formats keep them.
        /// </summary>
        internal static void Write(Workbook wb, string path)
        {
            var sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            var props = (Microsoft.Office.Core.DocumentProperties)wb.CustomDocumentProperties;
            foreach (Microsoft.Office.Core.DocumentProperty p in props) Line(sb, "docprop", Esc(p.Name), Enc(p.Value));
            foreach (Microsoft.Office.Core.CustomXMLPart x in wb.CustomXMLParts.list) Line(sb, "xmlpart", Esc(x.Id), Esc(x.XML));
            foreach (Worksheet ws in wb.sheets)
            {
                object tab = ws.Tab.Color;
                Line(sb, "sheet", Esc(ws.Name), ((int)ws.Visible).ToString(CultureInfo.InvariantCulture),
                    tab is System.Drawing.Color col ? col.ToArgb().ToString(CultureInfo.InvariantCulture) : tab is double d ? ((int)d).ToString(CultureInfo.InvariantCulture) : "");
                foreach (CustomProperty p in ws.CustomProperties.list) Line(sb, "prop", Esc(p.Name), Enc((object)p.Value));
                foreach (ListObject lo in ws.ListObjects.list)
                    Line(sb, "table", Esc(lo.Name), I(lo.r1), I(lo.c1), I(lo.r2), I(lo.c2), lo.ShowHeaders ? "1" : "0");
                foreach (var kv in ws.cells.OrderBy(k => k.Key))
                    Line(sb, "cell", I((int)(kv.Key >> 16)), I((int)(kv.Key & 0xFFFF)), kv.Value.Formula != null ? "f" + Esc(kv.Value.Formula) : Enc(kv.Value.Value));
            }
            if (wb.activeSheet != null) Line(sb, "active", Esc(wb.activeSheet.Name));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        internal static void Read(Workbook wb, string path)
        {
            using (var fs = File.OpenRead(path))
                if (fs.ReadByte() == 'P' && fs.ReadByte() == 'K') { fs.Position = 0; ReadXlsx(wb, fs); return; }
            string[] lines = File.ReadAllText(path, Encoding.UTF8).Split('\n');
            if (lines.Length == 0 || lines[0].TrimEnd('\r') != Header)
                throw Errors.Failed("Excel stand-in cannot open '" + Path.GetFileName(path) + "': not a file saved by the stand-in.");
            var props = (Microsoft.Office.Core.DocumentProperties)wb.CustomDocumentProperties;
            Worksheet ws = null;
            foreach (string raw in lines.Skip(1))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                string[] f = line.Split('\t');
                switch (f[0])
                {
                    case "docprop": props.Add(Unesc(f[1]), false, Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeString, Dec(f[2])); break;
                    case "xmlpart": wb.CustomXMLParts.Load(Unesc(f[1]), Unesc(f[2])); break;
                    case "sheet":
                        ws = wb.AddSheetAt(wb.sheets.Count, Unesc(f[1]));
                        ws.Visible = (XlSheetVisibility)int.Parse(f[2], CultureInfo.InvariantCulture);
                        if (f[3].Length > 0) ws.Tab.Color = System.Drawing.Color.FromArgb(int.Parse(f[3], CultureInfo.InvariantCulture));
                        break;
                    case "prop": ws.CustomProperties.Add(Unesc(f[1]), Dec(f[2])); break;
                    case "table":
                        var lo = new ListObject(ws, new Range(ws, P(f[2]), P(f[3]), P(f[4]), P(f[5]), RangeKind.Cells)) { Name = Unesc(f[1]), ShowHeaders = f[6] == "1" };
                        ws.ListObjects.list.Add(lo);
                        break;
                    case "cell":
                        if (f[3].StartsWith("f")) ws.Set(P(f[1]), P(f[2]), null, Unesc(f[3].Substring(1)));
                        else ws.Set(P(f[1]), P(f[2]), Dec(f[3]), null);
                        break;
                    case "active": wb.activeSheet = wb.sheets.FirstOrDefault(s => s.Name == Unesc(f[1])); break;
                }
            }
        }

        /// <summary>Sheets of an .xlsx file with their cell values and formulas (no formats).</summary>
        private static void ReadXlsx(Workbook wb, Stream stream)
        {
            XNamespace m = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            XNamespace pr = "http://schemas.openxmlformats.org/package/2006/relationships";
            using (var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read))
            {
                XDocument Load(string name)
                {
                    var e = zip.Entries.FirstOrDefault(z => string.Equals(z.FullName.TrimStart('/'), name, StringComparison.OrdinalIgnoreCase));
                    if (e == null) return null;
                    using (var s = e.Open()) return XDocument.Load(s);
                }
                var book = Load("xl/workbook.xml") ?? throw Errors.Failed("Not an Excel workbook.");
                var rels = Load("xl/_rels/workbook.xml.rels");
                var shared = Load("xl/sharedStrings.xml")?.Root.Elements(m + "si").Select(si => string.Concat(si.Descendants(m + "t").Select(t => t.Value))).ToList() ?? new List<string>();
                foreach (XElement sh in book.Descendants(m + "sheet"))
                {
                    string target = rels?.Root.Elements(pr + "Relationship").FirstOrDefault(x => (string)x.Attribute("Id") == (string)sh.Attribute(r + "id"))?.Attribute("Target")?.Value;
                    if (target == null) continue;
                    Worksheet ws = wb.AddSheetAt(wb.sheets.Count, (string)sh.Attribute("name"));
                    if ((string)sh.Attribute("state") == "hidden") ws.Visible = XlSheetVisibility.xlSheetHidden;
                    if ((string)sh.Attribute("state") == "veryHidden") ws.Visible = XlSheetVisibility.xlSheetVeryHidden;
                    var doc = Load(target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target);
                    if (doc == null) continue;
                    foreach (XElement c in doc.Descendants(m + "c"))
                    {
                        var a = (string)c.Attribute("r");
                        int i = 0;
                        while (i < a.Length && char.IsLetter(a[i])) i++;
                        int col = Address.ColumnNumber(a.Substring(0, i)), row = P(a.Substring(i));
                        string f = (string)c.Element(m + "f"), v = (string)c.Element(m + "v"), t = (string)c.Attribute("t");
                        // Only the formula is kept, and the cached result in the cell's v element
                        // is dropped.
                        if (!string.IsNullOrEmpty(f)) { ws.Set(row, col, null, "=" + f); continue; }
                        // Styles are not read, so a date cell, which .xlsx stores as a serial
                        // number, comes back as a double rather than the DateTime Excel gives. An
                        // error cell (t "e") comes back as its text, such as "#N/A", while Excel's
                        // Value gives an error code number.
                        object val = t == "s" ? shared[P(v)] : t == "inlineStr" ? string.Concat(c.Descendants(m + "t").Select(x => x.Value))
                            : t == "b" ? (object)(v == "1") : t == "str" || t == "e" ? v
                            : v == null ? null : (object)double.Parse(v, CultureInfo.InvariantCulture);
                        ws.Set(row, col, val, null);
                    }
                }
            }
        }

        private static void Line(StringBuilder sb, params string[] fields) => sb.Append(string.Join("\t", fields)).Append('\n');
        private static string I(int i) => i.ToString(CultureInfo.InvariantCulture);
        private static int P(string s) => int.Parse(s, CultureInfo.InvariantCulture);

        private static string Enc(object v)
        {
            switch (v)
            {
                case null: return "x";
                case bool b: return b ? "b1" : "b0";
                case DateTime d: return "d" + d.ToString("o", CultureInfo.InvariantCulture);
                case string s: return "s" + Esc(s);
                case IConvertible c: return "n" + c.ToDouble(CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture);
                default: return "s" + Esc(v.ToString());
            }
        }

        private static object Dec(string s)
        {
            switch (s.Length == 0 ? 'x' : s[0])
            {
                case 'b': return s == "b1";
                case 'd': return DateTime.Parse(s.Substring(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case 's': return Unesc(s.Substring(1));
                case 'n': return double.Parse(s.Substring(1), CultureInfo.InvariantCulture);
                default: return null;
            }
        }

        private static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unesc(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char n = s[++i];
                sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
            }
            return sb.ToString();
        }
    }
}
