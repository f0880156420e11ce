// Stand-in for Excel (Microsoft.Office.Interop.Excel): Font, Interior, Borders and Validation of a Range.
// They keep what is set on the range's rectangle and read back the value of its first cell.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public class Font
    {
        private readonly Range rng;
        internal Font(Range rng) { this.rng = rng; }
        public dynamic Bold { get => rng.GetFmt("Font.Bold", false); set => rng.SetFmt("Font.Bold", value); }
        public dynamic Italic { get => rng.GetFmt("Font.Italic", false); set => rng.SetFmt("Font.Italic", value); }
        public dynamic Underline { get => rng.GetFmt("Font.Underline", -4142); set => rng.SetFmt("Font.Underline", value); }
        public dynamic Strikethrough { get => rng.GetFmt("Font.Strikethrough", false); set => rng.SetFmt("Font.Strikethrough", value); }
        public dynamic Name { get => rng.GetFmt("Font.Name", "Calibri"); set => rng.SetFmt("Font.Name", value); }
        public dynamic Size { get => rng.GetFmt("Font.Size", 11.0); set => rng.SetFmt("Font.Size", value); }
        public dynamic Color { get => rng.GetFmt("Font.Color", 0.0); set => rng.SetFmt("Font.Color", value); }
    }

    public class Interior
    {
        private readonly Range rng;
        internal Interior(Range rng) { this.rng = rng; }
        public dynamic Color { get => rng.GetFmt("Interior.Color", 16777215.0); set => rng.SetFmt("Interior.Color", value); }
        public dynamic Pattern { get => rng.GetFmt("Interior.Pattern", XlPattern.xlPatternNone); set => rng.SetFmt("Interior.Pattern", value); }
        public dynamic PatternColorIndex { get => rng.GetFmt("Interior.PatternColorIndex", XlColorIndex.xlColorIndexAutomatic); set => rng.SetFmt("Interior.PatternColorIndex", value); }
    }

    /// <summary>All borders of the range at once (the add-in sets them only on the whole collection).</summary>
    public class Borders
    {
        private readonly Range rng;
        internal Borders(Range rng) { this.rng = rng; }
        public dynamic LineStyle { get => rng.GetFmt("Borders.LineStyle", XlLineStyle.xlLineStyleNone); set => rng.SetFmt("Borders.LineStyle", value); }
        public dynamic ColorIndex { get => rng.GetFmt("Borders.ColorIndex", XlColorIndex.xlColorIndexAutomatic); set => rng.SetFmt("Borders.ColorIndex", value); }
        public dynamic Weight { get => rng.GetFmt("Borders.Weight", XlBorderWeight.xlThin); set => rng.SetFmt("Borders.Weight", value); }
    }

    /// <summary>Data validation of the range (e.g. a drop-down list), kept as given.</summary>
    public class Validation
    {
        private readonly Range rng;
        internal Validation(Range rng) { this.rng = rng; }

        internal sealed class Data
        {
            public XlDVType Type; public object AlertStyle, Operator, Formula1, Formula2;
        }

        private Data Current => rng.GetFmt("Validation", null) as Data;

        public void Add(XlDVType Type, [Optional] object AlertStyle, [Optional] object Operator, [Optional] object Formula1, [Optional] object Formula2)
        {
            if (Current != null) throw Errors.Failed("Validation already exists; delete it first.");
            rng.SetFmt("Validation", new Data { Type = Type, AlertStyle = AlertStyle, Operator = Operator, Formula1 = Formula1, Formula2 = Formula2 });
        }

        public void Delete() => rng.SetFmt("Validation", null);
    }
}
