// Stand-in for the host (Excel with the VSTO runtime): starts the add-in the way Excel does and shows it.
using System;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel;

namespace ExcelHost
{
    /// <summary>Excel's part: the application with one new workbook, the add-in started in Office's order.</summary>
    public sealed class Host
    {
        public Excel.Application Application { get; private set; }
        public ApplicationFactory Factory { get; private set; }
        public ElveBex.ThisAddIn AddIn { get; private set; }

        public static Host Start()
        {
            var host = new Host { Application = new Excel.Application() };
            host.Application.Workbooks.Add();
            host.Factory = new ApplicationFactory(host.Application);
            host.AddIn = new ElveBex.ThisAddIn(host.Factory, null);
            host.AddIn.RunInitialize();
            host.AddIn.RunInitializeDataBindings();
            // VSTO makes the add-in's ribbons before Startup; Globals.Ribbons (ThisRibbonCollection) finds them in the factory
            new ElveBex.MShRibbon();
            foreach (var ribbon in ElveBex.Globals.Ribbons) ribbon.PerformLoad();
            host.AddIn.RunFinishInitialization();
            return host;
        }

        public void Shutdown() => AddIn.RunShutdown();
    }

    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Excel goes on when an add-in's handler throws (here the error goes to the console); without this Mono ends the host
            System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
            System.Windows.Forms.Application.ThreadException += (s, e) => Console.Error.WriteLine(e.Exception);
            System.Windows.Forms.Application.EnableVisualStyles();
            Host host = Host.Start();
            System.Windows.Forms.Application.Run(new HostWindow(host));
            host.Shutdown();
        }
    }
}
