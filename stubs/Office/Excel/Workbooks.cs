// Stand-in for Excel (Microsoft.Office.Interop.Excel): Workbooks, Workbook, Sheets, Windows, Window.
// A workbook is saved/opened in the stand-in's own tab-separated text file (see WorkbookFile.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    internal static class Errors
    {
        internal static COMException BadIndex(object index) => new COMException("Invalid index: " + index, unchecked((int)0x8002000B));
        internal static COMException Failed(string what) => new COMException(what, unchecked((int)0x800A03EC));
        internal static bool IsMissing(object o) => o == null || o is System.Reflection.Missing;
        // Excel takes both separators; the add-in builds paths with '\', so a name ends after the last of either
        internal static int LastSeparator(string path) => Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
        internal static string FileName(string path) => path.Substring(LastSeparator(path) + 1);
    }

    public class Workbooks : IEnumerable
    {
        private readonly Application app;
        internal Workbooks(Application app) { this.app = app; }

        [System.Runtime.CompilerServices.IndexerName("_Default")] public Workbook this[object Index] => Item(Index);

        public Workbook Item(object Index)
        {
            if (Index is string name)
            {
                Workbook wb = app.books.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? app.books.FirstOrDefault(b => string.Equals(System.IO.Path.GetFileNameWithoutExtension(b.Name), name, StringComparison.OrdinalIgnoreCase));
                if (wb == null) throw Errors.BadIndex(Index);
                return wb;
            }
            int i = Convert.ToInt32(Index);
            if (i < 1 || i > app.books.Count) throw Errors.BadIndex(Index);
            return app.books[i - 1];
        }

        /// <summary>A new workbook with one sheet; it becomes the active one (WorkbookActivate, WindowActivate), then NewWorkbook.</summary>
        public Workbook Add([Optional] object Template)
        {
            // Template is ignored here, unlike Excel, which bases the new workbook on the given
            // template file or sheet type; without a template Excel also creates as many sheets as
            // its new-workbook setting asks for, while this stub always creates exactly one.
            var wb = new Workbook(app, app.NewBookName());
            wb.AddSheetAt(0, null);
            app.books.Add(wb);
            app.ActivateBook(wb);
            app.OnNewWorkbook(wb);
            return wb;
        }

        /// <summary>Opens a file written by Workbook.SaveAs (the stand-in's format); an open workbook of that path is returned as is.</summary>
        public Workbook Open(string Filename, [Optional] object UpdateLinks, [Optional] object ReadOnly, [Optional] object Format,
            [Optional] object Password, [Optional] object WriteResPassword, [Optional] object IgnoreReadOnlyRecommended,
            [Optional] object Origin, [Optional] object Delimiter, [Optional] object Editable, [Optional] object Notify,
            [Optional] object Converter, [Optional] object AddToMru, [Optional] object Local, [Optional] object CorruptLoad)
        {
            string full = System.IO.Path.GetFullPath(Filename);
            Workbook open = app.books.FirstOrDefault(b => string.Equals(b.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (open != null) { open.Activate(); return open; }
            if (!File.Exists(full)) throw Errors.Failed("'" + Filename + "' could not be found.");
            var wb = new Workbook(app, Errors.FileName(full)) { fullPath = full };
            WorkbookFile.Read(wb, full);
            wb.LockFile();
            if (wb.sheets.Count == 0) wb.AddSheetAt(0, null);
            if (wb.activeSheet == null) wb.activeSheet = wb.sheets[0];
            // Of the optional arguments, only ReadOnly is used here; Password, Format, Delimiter,
            // UpdateLinks and the rest are ignored. Excel, in contrast, needs the right password
            // to open a protected file.
            wb.ReadOnly = !Errors.IsMissing(ReadOnly) && Convert.ToBoolean(ReadOnly);
            wb.Saved = true;
            app.books.Add(wb);
            app.OnWorkbookOpen(wb);
            app.ActivateBook(wb);
            return wb;
        }

        public IEnumerator GetEnumerator() => app.books.ToList().GetEnumerator();
    }

    public class Workbook
    {
        internal readonly Application app;
        internal readonly List<Worksheet> sheets = new List<Worksheet>();
        internal Worksheet activeSheet;
        internal readonly Window window;
        internal string name;
        internal string fullPath;
        private FileStream fileLock;   // like Excel, an open workbook keeps its file from being written by others
        private int nextSheet = 1;
        private int nextTable = 1;
        private int nextPivot = 1;

        internal Workbook(Application app, string name)
        {
            this.app = app;
            this.name = name;
            window = new Window(app.NewHwnd());
            Sheets = new Sheets(this);
            CustomDocumentProperties = new Microsoft.Office.Core.DocumentProperties();
            CustomXMLParts = new Microsoft.Office.Core.CustomXMLParts();
        }

        public string Name => name;
        public string FullName => fullPath ?? name;
        public Sheets Sheets { get; }
        public Sheets Worksheets => Sheets;
        public dynamic ActiveSheet => activeSheet;
        internal bool Saved = true;
        internal bool ReadOnly;
        internal bool ProtectStructure;
        /// <summary>Protect with Structure true: as in Excel, no sheet can then be added.</summary>
        public void Protect([Optional] object Password, [Optional] object Structure, [Optional] object Windows) => ProtectStructure = !Errors.IsMissing(Structure) && Convert.ToBoolean(Structure);
        /// <summary>Office DocumentProperties, late-bound in the add-in as in Excel.</summary>
        public dynamic CustomDocumentProperties { get; }
        public Microsoft.Office.Core.CustomXMLParts CustomXMLParts { get; }

        private PivotCaches pivotCaches;
        public PivotCaches PivotCaches() => pivotCaches ?? (pivotCaches = new PivotCaches(this));

        internal string NewSheetName()
        {
            string n;
            do n = "Sheet" + nextSheet++; while (sheets.Any(s => string.Equals(s.Name, n, StringComparison.OrdinalIgnoreCase)));
            return n;
        }
        internal string NewTableName() => "Table" + nextTable++;
        internal string NewPivotName() => "PivotTable" + nextPivot++;

        internal Worksheet AddSheetAt(int position, string sheetName)
        {
            var ws = new Worksheet(this, sheetName ?? NewSheetName());
            sheets.Insert(position, ws);
            if (activeSheet == null) activeSheet = ws;
            return ws;
        }

        public void Activate()
        {
            app.ActivateBook(this);
        }

        public void Save()
        {
            if (fullPath == null)
                fullPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), name + ".xlsx");
            fileLock?.Dispose();
            WorkbookFile.Write(this, fullPath);
            LockFile();
            name = Errors.FileName(fullPath);
            Saved = true;
        }

        public void SaveAs([Optional] object Filename, [Optional] object FileFormat, [Optional] object Password, [Optional] object WriteResPassword,
            [Optional] object ReadOnlyRecommended, [Optional] object CreateBackup, [Optional] object AccessMode,
            [Optional] object ConflictResolution, [Optional] object AddToMru, [Optional] object TextCodepage, [Optional] object TextVisualLayout,
            [Optional] object Local)
        {
            if (!Errors.IsMissing(Filename))
            {
                string full = System.IO.Path.GetFullPath(Filename.ToString());
                if (Errors.FileName(full).IndexOf('.') < 0) full += ".xlsx";
                if (!Directory.Exists(System.IO.Path.GetDirectoryName(full))) throw Errors.Failed("Cannot access '" + full + "'.");
                fullPath = full;
            }
            Save();
        }

        /// <summary>Closes the workbook after WorkbookBeforeClose (which may cancel it); SaveChanges true saves it first.</summary>
        public void Close([Optional] object SaveChanges, [Optional] object Filename, [Optional] object RouteWorkbook)
        {
            if (!app.books.Contains(this)) return;
            if (app.OnWorkbookBeforeClose(this)) return;
            // When SaveChanges is missing, this stub closes the workbook without saving and
            // without asking. Excel, in that case, asks the user whether to save if there are
            // unsaved changes and alerts are on.
            if (!Errors.IsMissing(SaveChanges) && Convert.ToBoolean(SaveChanges))
            {
                if (!Errors.IsMissing(Filename)) SaveAs(Filename); else Save();
            }
            int idx = app.books.IndexOf(this);
            app.books.Remove(this);
            fileLock?.Dispose();
            fileLock = null;
            if (app.activeBook == this)
            {
                app.activeBook = null;
                if (app.books.Count > 0) app.ActivateBook(app.books[Math.Min(idx, app.books.Count - 1)]);
            }
        }

        internal void LockFile()
        {
            fileLock = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        internal void OnSheetWritten(Worksheet ws, Range target)
        {
            Saved = false;
            app.OnSheetChange(ws, target);
        }
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook book;
        internal Sheets(Workbook book) { this.book = book; }

        public int Count => book.sheets.Count;

        [System.Runtime.CompilerServices.IndexerName("_Default")] public dynamic this[object Index] => Item(Index);

        public dynamic Item(object Index)
        {
            if (Index is string name)
            {
                Worksheet ws = book.sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                if (ws == null) throw Errors.BadIndex(Index);
                return ws;
            }
            int i = Convert.ToInt32(Index);
            if (i < 1 || i > book.sheets.Count) throw Errors.BadIndex(Index);
            return book.sheets[i - 1];
        }

        /// <summary>Adds Count new sheets before Before, after After, or else before the active sheet; each becomes active (SheetActivate), then WorkbookNewSheet.</summary>
        public dynamic Add([Optional] object Before, [Optional] object After, [Optional] object Count, [Optional] object Type)
        {
            if (book.ProtectStructure) throw Errors.Failed("Add method of Sheets class failed");
            // Type is ignored, so only worksheets are ever added. Excel's Type can also ask for
            // chart sheets or for sheets built from a template.
            int n = Errors.IsMissing(Count) ? 1 : Convert.ToInt32(Count);
            int pos;
            if (Before is Worksheet b) pos = book.sheets.IndexOf(b);
            else if (After is Worksheet a) pos = book.sheets.IndexOf(a) + 1;
            else pos = book.activeSheet == null ? 0 : book.sheets.IndexOf(book.activeSheet);
            if (pos < 0) pos = book.sheets.Count;
            Worksheet ws = null;
            for (int i = 0; i < n; i++)
            {
                ws = book.AddSheetAt(pos, null);
                book.Saved = false;
                ws.Activate();
                book.app.OnWorkbookNewSheet(book, ws);
            }
            return ws;
        }

        public IEnumerator GetEnumerator() => book.sheets.ToList().GetEnumerator();
    }

    public class Windows : IEnumerable
    {
        private readonly List<Window> list;
        internal Windows(List<Window> list) { this.list = list; }
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    /// <summary>The one window of a workbook; Hwnd is a number unique in the application.</summary>
    public class Window
    {
        internal Window(int hwnd) { Hwnd = hwnd; }

        public int Hwnd { get; }
    }
}
