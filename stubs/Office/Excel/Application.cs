// Stand-in for Excel (Microsoft.Office.Interop.Excel): the Application with its state and its events.
// No formula engine: Calculate does nothing and CalculationState is always xlDone.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_NewWorkbookEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_WorkbookNewSheetEventHandler(Workbook Wb, object Sh);
    public delegate void AppEvents_SheetActivateEventHandler(object Sh);
    public delegate void AppEvents_SheetBeforeDoubleClickEventHandler(object Sh, Range Target, ref bool Cancel);
    public delegate void AppEvents_SheetBeforeRightClickEventHandler(object Sh, Range Target, ref bool Cancel);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_WindowActivateEventHandler(Workbook Wb, Window Wn);

    public class Application
    {
        internal readonly List<Workbook> books = new List<Workbook>();
        internal Workbook activeBook;
        private int nextHwnd = 1001;
        private int nextBook = 1;

        public Application()
        {
            Workbooks = new Workbooks(this);
            CommandBars = new Microsoft.Office.Core.CommandBars();
        }

        public string Version { get; set; } = "16.0";
        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook => activeBook;
        public dynamic ActiveSheet => activeBook?.ActiveSheet;
        public Window ActiveWindow => activeBook?.window;
        public Windows Windows => new Windows(books.Select(b => b.window).ToList());
        public Microsoft.Office.Core.CommandBars CommandBars { get; }

        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
        public XlCalculationState CalculationState => XlCalculationState.xlDone;
        public bool ScreenUpdating { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool Iteration { get; set; }
        public bool EnableAutoComplete { get; set; } = true;
        public bool AutoFormatAsYouTypeReplaceHyperlinks { get; set; } = true;

        public void Calculate() { }

        internal int NewHwnd() => nextHwnd++;
        internal string NewBookName() => "Book" + nextBook++;

        // ---- events (Excel's delegate types) ----
        public event AppEvents_NewWorkbookEventHandler NewWorkbook;
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_WorkbookNewSheetEventHandler WorkbookNewSheet;
        public event AppEvents_SheetActivateEventHandler SheetActivate;
        public event AppEvents_SheetBeforeDoubleClickEventHandler SheetBeforeDoubleClick;
        public event AppEvents_SheetBeforeRightClickEventHandler SheetBeforeRightClick;
        public event AppEvents_SheetChangeEventHandler SheetChange;
        public event AppEvents_WindowActivateEventHandler WindowActivate;

        // Raised by the model itself (Workbooks.Add/Open, Activate, Sheets.Add, Close, cell writes) while
        // EnableEvents is on; the host raises the mouse events (double-click, right-click).
        internal void OnNewWorkbook(Workbook wb) { if (EnableEvents) NewWorkbook?.Invoke(wb); }
        internal void OnWorkbookOpen(Workbook wb) { if (EnableEvents) WorkbookOpen?.Invoke(wb); }
        internal void OnWorkbookNewSheet(Workbook wb, Worksheet sh) { if (EnableEvents) WorkbookNewSheet?.Invoke(wb, sh); }
        internal bool OnWorkbookBeforeClose(Workbook wb)
        {
            bool cancel = false;
            if (EnableEvents) WorkbookBeforeClose?.Invoke(wb, ref cancel);
            return cancel;
        }
        internal void OnSheetChange(Worksheet sh, Range target) { if (EnableEvents) SheetChange?.Invoke(sh, target); }

        /// <summary>Makes the workbook active, raising the activate events as Excel does.</summary>
        internal void ActivateBook(Workbook wb)
        {
            if (wb == activeBook) return;
            activeBook = wb;
            if (wb != null && EnableEvents)
            {
                WorkbookActivate?.Invoke(wb);
                WindowActivate?.Invoke(wb, wb.window);
            }
        }

        internal void ActivateSheet(Worksheet sh)
        {
            if (EnableEvents && sh.book == activeBook) SheetActivate?.Invoke(sh);
        }

        /// <summary>Host: the user double-clicked Target; returns true when a handler cancelled Excel's own action.</summary>
        public bool RaiseSheetBeforeDoubleClick(Range Target)
        {
            bool cancel = false;
            if (EnableEvents) SheetBeforeDoubleClick?.Invoke(Target.Worksheet, Target, ref cancel);
            return cancel;
        }

        /// <summary>Host: the user right-clicked Target; returns true when a handler cancelled the context menu.</summary>
        public bool RaiseSheetBeforeRightClick(Range Target)
        {
            bool cancel = false;
            if (EnableEvents) SheetBeforeRightClick?.Invoke(Target.Worksheet, Target, ref cancel);
            return cancel;
        }
    }
}
