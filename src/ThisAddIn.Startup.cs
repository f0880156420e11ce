using System;
using System.IO;
using NLog;
using Excel = Microsoft.Office.Interop.Excel;
using Tools = Microsoft.Office.Tools;

namespace ElveBex
{
    public sealed partial class ThisAddIn
    {
        private Tools.CustomTaskPane CTP2; //Панель навигатора ModelPanel2
        private Tools.CustomTaskPane CTP_AI; //АИ-панель активного окна

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            OfficeVersion = Application.Version;

            //Журналы: NLog.config поставляется вместе с надстройкой, каталог журналов задают параметры (PathLog)
            if (LogManager.Configuration == null)
            {
                string nlogConfig = Path.Combine(Path.GetDirectoryName(new Uri(GetType().Assembly.CodeBase).LocalPath), "NLog.config");
                if (File.Exists(nlogConfig)) LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(nlogConfig);
            }
            ClntParameters.ZenviVoParametersInit();

            //Структура объектов репозитория (используется всеми уровнями)
            RepositoryStructureSet();

            Application.WorkbookOpen += Application_WorkbookWorkbookOpen;
            Application.NewWorkbook += Application_NewWorkbook;
            Application.WorkbookActivate += Application_WorkbookActivate;
            Application.WorkbookBeforeClose += Application_WorkbookBeforeClose;
            Application.SheetActivate += Application_SheetActivate;
            Application.WorkbookNewSheet += Application_WorkbookNewSheet;
            Application.SheetBeforeDoubleClick += Application_SheetBeforeDoubleClick;
            Application.SheetBeforeRightClick += Application_SheetBeforeRightClick;

            MShRibbon ribbon = Globals.Ribbons.MShRibbon;
            ribbon.RibbonChngVersionSubMenu();
            ribbon.RibbonRefreshSubMenu();
            ribbon.RibbonCopyLoadMenuSubMenu();

            //Книга, открытая вместе с Excel
            if (Application.ActiveWorkbook != null) Application_WorkbookActivate(Application.ActiveWorkbook);
            ribbon.RibbonSet(ActiveWrkBook.WrkBook);

            if (ClntParameters.IsExcelDna && SetExcelDNAToExcelParameters(out string ErrMessage) != 0)
                MShMessage.MShError(1, ErrMessage, "WARNING");
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            if (aiRuntime != null)
            {
                aiRuntime.Dispose();
                aiRuntime = null;
            }
            AIClearWindowPanes();

            Application.WorkbookOpen -= Application_WorkbookWorkbookOpen;
            Application.NewWorkbook -= Application_NewWorkbook;
            Application.WorkbookActivate -= Application_WorkbookActivate;
            Application.WorkbookBeforeClose -= Application_WorkbookBeforeClose;
            Application.SheetActivate -= Application_SheetActivate;
            Application.WorkbookNewSheet -= Application_WorkbookNewSheet;
            Application.SheetBeforeDoubleClick -= Application_SheetBeforeDoubleClick;
            Application.SheetBeforeRightClick -= Application_SheetBeforeRightClick;
            Application.WindowActivate -= AI_WindowActivate;

            string ErrMessage = null;
            Loader.CloseDB(ref ErrMessage);
            foreach (string DBCode in new System.Collections.Generic.List<string>(ExternalDB.DBConnections.Keys))
                ExternalDB.CloseDB(DBCode, ref ErrMessage);

            //Сохраняются только изменённые параметры (IsUpd)
            ClntParameters.ZenviVoParametersSave();
        }

        //Панель ИИ создаётся для каждого окна Excel: следим за сменой окна
        private void AIWireWindowHandlers()
        {
            Application.WindowActivate -= AI_WindowActivate;
            Application.WindowActivate += AI_WindowActivate;
        }
    }
}
