using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using Newtonsoft.Json;
using Npgsql;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using Tools = Microsoft.Office.Tools;
using NLog;
using ElveBex.DraroTro;
using ElveBex.MSHRepModel;
using ElveBex.ZENVIVORepModel;
using ElveBex.MSHData;
using System.Data.Odbc;
using System.Data.OleDb;
using RestSharp;
using RestSharp.Serializers;
using ElveBex.GeneralObjects;
using System.CodeDom;
using ElveBex.AI;

namespace ElveBex
{
    [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObjectAttribute(0)]
    [System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {

        static ThisAddIn()
        {
            string defaultCulture = ElveBex.Properties.Settings.Default.Culture ?? "ru-RU";

            if (!string.IsNullOrWhiteSpace(defaultCulture))
            {
                try
                {
                    var c = System.Globalization.CultureInfo.GetCultureInfo(defaultCulture);
                    System.Threading.Thread.CurrentThread.CurrentUICulture = c;
                    System.Threading.Thread.CurrentThread.CurrentCulture = c;
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = c;
                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = c;
                }
                catch { }
            }
        }

        public string OfficeVersion;
        private AddinAutomation _automation;
        private readonly Dictionary<int, AiWindowPane> aiPanes = new Dictionary<int, AiWindowPane>();
        private bool aiPanesUpdating;
        internal MSHRepository RepositoryDev;//Модель в процессе разработки
        internal DraroTro.MShFullModel RepositoryAdmin;//Модель, предназначенная для администратрования
        internal MShWorkBooks WorkBooks;//Все открытые рабочие книги
        internal DraroTro.MShActiveWorkBook ActiveWrkBook;
        internal MShActiveSheet ActiveSheet;
        public ZENVIVORepModel.ModelPanel2 ModelPanel2; //создание панели
        readonly AIWorkspace aiWorkspace = new AIWorkspace();

        public AIController aiController;
        internal MShParameters ClntParameters;
        internal DraroTro.MShLoader Loader;
        internal MShExternalDB ExternalDB;
        internal Excel.Range TargetCell; //AreaMainCellChange
        internal MSHExcelDna ExcelDna;
        private AIRuntime aiRuntime;
        private int CTPWndHwnd2; //Керманента панели справочника ModelPanel2

        private bool IsCLosePane = false; //когда происходит переключение ИИ - нет обработки панели СПРАВОЧНИКА
        private int aiActiveWindowKey = -1;
        private Excel.Window aiTransitionWindow;
        private string aiPendingPrompt;
        private long temporySequenceForObject = 10000000L;
        private long temporySequenceOther = 100L;
        private int CTPWndHwnd_AI;
        public AI_Panel AIPanel;

        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;
        internal Microsoft.Office.Tools.SmartTagCollection VstoSmartTags;

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        private object missing = System.Type.Missing;

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        internal Excel.Application Application;

        public void AIInit()
        {
            if (aiController == null)
            {
                aiController = new AIController(aiWorkspace);
                aiController.VisibilityRequested += AiController_VisibilityRequested;
            }
            AIWireWindowHandlers();

            // LLMSetup открывается именно по кнопке действия этого окна, поэтому
            // после сохранения настроек не нужно возвращаться в само окно действия.
            aiController.LLMSetupRequested -= AiController_LLMSetupRequestedBeforeRuntime;
            aiController.LLMSetupRequested += AiController_LLMSetupRequestedBeforeRuntime;

            if (!ClntParameters.HasConfiguredAIParameters())
            {
                if (!ShowAISettings()) return;
            }

            TryInitializeAiRuntime();
        }

        private bool ShowAISettings()
        {
            var profileStore = new LLMProfileStore();
            profileStore.LoadForSetup(ClntParameters.IsAI);

            using (var setup = new LLMSetup(profileStore))
            {
                if (setup.ShowDialog() != DialogResult.OK) return false;
            }

            ClntParameters.ReloadAIParameters();
            return ClntParameters.HasConfiguredAIParameters();
        }

        private void AiController_LLMSetupRequestedBeforeRuntime(object sender,EventArgs e)
        {
            if (!ShowAISettings()) return;

            TryInitializeAiRuntime();
        }

        private void TryInitializeAiRuntime()
        {
            if (aiRuntime != null) return;
            try
            {
                InitializeAiRuntime();

                if (aiRuntime != null) aiController.LLMSetupRequested -= AiController_LLMSetupRequestedBeforeRuntime; // больше не нужно, runtime уже в памяти
            }
            catch (Exception ex)
            {
                MShMessage.MShError(1000, "Ошибка инициализации ИИ: " + ex.Message, "ERROR");
            }
        }


        public int RepositoryFileReload(out string ErrMessage)
        {
            int FErr = 0;
            ErrMessage = null;

            //Проверим была ли открыта панель
            if (ModelPanel2 != null)
            {
                //Формируем структуру разработчика
                RepositoryStructureSet();
                //грузим версии из репозитория
                FErr = RepositoryAdmin.Versions.VersionsLoad(ClntParameters.GetLangugeIdnt(), out ErrMessage);
                if (FErr == 0)
                {
                    //Обновляем панель
                    MShError FMShError = ModelPanel2.ModelPanel_Refresh();
                    if (FMShError.ErrCode != 0)
                    {
                        FErr = FMShError.ErrCode;
                        ErrMessage = FMShError.ErrMessage;
                    }
                    else if (FErr == 0 && RepositoryAdmin.Versions.Values.Count() > 0)
                        RepositoryAdmin.VerCodeLoaded = null;
                }
            }
            return FErr;
        }

        //Метод заполнения структуры объектов репозитория списков и листов(используется всеми уровнями(разработчика, администратора, конечного пользователя))
        public void RepositoryStructureSet()
        {
            //Структура разработчика
            RepositoryDev.Model = new MShModel();
            RepositoryDev.Model.MShModel_DefStructue();
            RepositoryDev.Model.General.FModel = RepositoryDev;
            RepositoryDev.Model.Vers = RepositoryDev.DevelopmentVersion;

            RepositoryDev.Versions = new MSHVersions(RepositoryDev);
            RepositoryDev.Versions.MSHVersions_DefStructure();

            RepositoryDev.Versions.Values = new List<MShDicValue> { RepositoryDev.DevelopmentVersion };
            //Структура администратора
            RepositoryAdmin.Versions = new MSHVersions(RepositoryAdmin);
            RepositoryAdmin.Versions.MSHVersions_DefStructure();

            RepositoryAdmin.Model.MShModel_DefStructue();
            RepositoryAdmin.Model.General.FModel = RepositoryAdmin;
        }

        #region Event/VST Generated Code
        protected override object RequestComAddInAutomationService()
        {
            return _automation ?? (_automation = new AddinAutomation());
        }

        public void ExcelReactionOff(bool IsOffEvent = true)
        {
            Globals.ThisAddIn.Application.AutoFormatAsYouTypeReplaceHyperlinks = false;
            Globals.ThisAddIn.Application.EnableAutoComplete = false;
            Globals.ThisAddIn.Application.Iteration = false;
            Globals.ThisAddIn.Application.ScreenUpdating = false;
            Globals.ThisAddIn.Application.DisplayAlerts = false;
            if (IsOffEvent) Globals.ThisAddIn.Application.EnableEvents = false;
            OldCalcMode.Push(Globals.ThisAddIn.Application.Calculation);
            Globals.ThisAddIn.Application.Calculation = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual;
        }

        private Stack<Microsoft.Office.Interop.Excel.XlCalculation> OldCalcMode = new Stack<Microsoft.Office.Interop.Excel.XlCalculation>();

        public void ExcelReactionOn(bool IsNeedSyncActiveSht = false)
        {
            Globals.ThisAddIn.Application.AutoFormatAsYouTypeReplaceHyperlinks = true;
            Globals.ThisAddIn.Application.EnableAutoComplete = true;
            Globals.ThisAddIn.Application.Iteration = true;
            Globals.ThisAddIn.Application.ScreenUpdating = true;
            Globals.ThisAddIn.Application.DisplayAlerts = true;
            Globals.ThisAddIn.Application.EnableEvents = true;
            Globals.ThisAddIn.Application.Calculation = OldCalcMode.Pop();
            if (IsNeedSyncActiveSht)
            {
                if (Globals.ThisAddIn.Application.ActiveWorkbook != ActiveWrkBook.GetExclWorkBook())
                {
                    ActiveWrkBook.InitWorkBook(Globals.ThisAddIn.Application.ActiveWorkbook);
                    ActiveSheet.MSHInitSheet(Globals.ThisAddIn.Application.ActiveSheet, -1, false);
                }
                else
                {
                    if (Globals.ThisAddIn.Application.ActiveSheet != ActiveSheet.ActSheet)
                        ActiveSheet.MSHInitSheet(Globals.ThisAddIn.Application.ActiveSheet, -1, false);
                }
            }
        }
        
        //Инициализация панели справочника
        public void ModelPanelAdd2()
        {
            if (OfficeVersion.Equals("14.0")) //Excel 2010
            {
                //Если панель навигатора справочника не инициализирована, то добавить панель
                if (CTP2 == null)
                {
                    ModelPanel2 = new ModelPanel2();
                    CTP2 = CustomTaskPanes.Add(ModelPanel2, "Навигатор листов и книг", Globals.ThisAddIn.Application.ActiveWindow);
                    CTP2.VisibleChanged += CTP2_VisibleChanged;
                    CTP2.DockPosition = Office.MsoCTPDockPosition.msoCTPDockPositionRight;//вправо
                    CTP2.Width = 540;
                    CTP2.DockPositionRestrict = Office.MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNoChange;//закрепить в положении
                    CTP2.Visible = true;
                }
                else
                {
                    CTP2.Visible = true;
                    //Переинициализации для последующих активаций при уже созданных панелях
                    if (ModelPanel2 != null) ModelPanel2.ModelPanel_Reinitialize();
                }
            }
            else //Excel 2013 - 2024 динамические панели
            {
                if (CTP2 == null)
                {
                    ModelPanel2 = new ModelPanel2();
                    CTP2 = CustomTaskPanes.Add(ModelPanel2, "Навигатор АЭТ", Globals.ThisAddIn.Application.ActiveWindow);
                    CTPWndHwnd2 = CTP2.Window.Hwnd;
                    CTP2.VisibleChanged += CTP2_VisibleChanged;
                    CTP2.DockPosition = Office.MsoCTPDockPosition.msoCTPDockPositionRight;//вправо
                    CTP2.DockPositionRestrict = Office.MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNoChange;//закрепить в положении
                    CTP2.Width = 540;
                    CTP2.Visible = true;
                }
                else if (CTPWndHwnd2 >= 0 && CTPWndHwnd2 == Globals.ThisAddIn.Application.ActiveWindow.Hwnd)
                {
                    CTP2.Visible = true;
                    //Переинициализации для последующих активаций при уже созданных панелях
                    if (ModelPanel2 != null) ModelPanel2.ModelPanel_Reinitialize();
                }
                else MShMessage.Information("Панель репозитория уже открыта в другой книге!", "Предупреждение");
            }
        }

        private void CTP2_VisibleChanged(object sender, System.EventArgs e)
        {
            if (aiController != null && !aiController.IsSwitchingAIMode && !aiPanesUpdating && Globals.Ribbons.MShRibbon.AIToggleButton.Checked) AIRegime(true);
        }


        public bool ModelPanelIsOpen()
        {
            return CTP2 != null && CTP2.Visible && ModelPanel2 != null;
        }

        private int AIWindowKey(Microsoft.Office.Interop.Excel.Window window)
        {
            return OfficeVersion == "14.0" ? 0 : window.Hwnd;

            /* 14.0 это Excel 2010 - там нет возможность создавать точный CTP, только предустановленного типа размещения/закрепления*/
        }

        private void AISetActivePane(int hwnd)
        {
            AiWindowPane pane;
            if (aiPanes.TryGetValue(hwnd, out pane))
            {
                CTP_AI = pane.Pane;
                CTPWndHwnd_AI = hwnd;
                AIPanel = pane.Control;
            }
            else
            {
                CTP_AI = null;
                CTPWndHwnd_AI = -1;
                AIPanel = null;
            }
        }


        public void AI_CTPPanelOpen() //создание АИ-панели, если ее еще нет если есть - она НЕ спрячется
        {
            if (aiController == null || aiController.CurrentView != AIWindowMode.Compact || (aiTransitionWindow == null && Application.ActiveWindow == null) || aiPanesUpdating) return;
            RemoveClosedAIWindowPanes();
            var window = aiTransitionWindow ?? Application.ActiveWindow;
            int key = AIWindowKey(window);
            aiPanesUpdating = true;
            try
            {
                AiWindowPane pane;
                if (aiPanes.TryGetValue(key, out pane) && (pane.Control == null || pane.Control.IsDisposed))
                {
                    AIRemoveWindowPane(key);
                    pane = null;
                }
                if (pane == null)
                {
                    var control = aiController.CreatePanel();
                    Tools.CustomTaskPane newPane = null;
                    try
                    {
                        newPane = CustomTaskPanes.Add(control, "ИИ-помощник", window);
                        newPane.DockPosition = Office.MsoCTPDockPosition.msoCTPDockPositionRight;
                        newPane.Width = 540;
                        newPane.DockPositionRestrict = Office.MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone;
                        newPane.VisibleChanged += CTP_AI_VisibleChanged;
                        pane = new AiWindowPane { Pane = newPane, Control = control };
                        aiPanes.Add(key, pane);
                    }
                    catch
                    {
                        aiController.DetachPanel(control);
                        if (newPane != null)
                        {
                            try { CustomTaskPanes.Remove(newPane); }
                            catch (ObjectDisposedException) { }
                            catch (InvalidOperationException) { }
                            catch (System.Runtime.InteropServices.COMException) { }
                        }
                        control.Dispose();
                        throw;
                    }
                }
                else
                {
                    // Excel уже создал CTP и UserControl этой книги
                    aiController.AttachPanel(pane.Control);
                }
                AISetActivePane(key);
                if (!IsCLosePane) aiActiveWindowKey = key;
                if (!string.IsNullOrEmpty(aiPendingPrompt) && string.IsNullOrWhiteSpace(pane.Control.GetActivePromptText()))
                {
                    pane.Control.CompactPanel.SetPromptText(aiPendingPrompt);
                    aiPendingPrompt = null;
                }
                if (!pane.Pane.Visible) pane.Pane.Visible = true;
            }
            finally
            {
                aiPanesUpdating = false;
            }
        }

        private void AIHideWindowPane(int hwnd)
        {
            AiWindowPane pane;
            if (!aiPanes.TryGetValue(hwnd, out pane)) return;
            bool wasUpdating = aiPanesUpdating;
            aiPanesUpdating = true;
            try
            {
                if (pane.Control != null && !pane.Control.IsDisposed)
                {
                    string promptText = pane.Control.GetActivePromptText();
                    if (!string.IsNullOrWhiteSpace(promptText) &&
                        aiController.CurrentView == AIWindowMode.Compact) aiPendingPrompt = promptText;
                }
                try
                {
                    if (pane.Pane.Visible) pane.Pane.Visible = false;
                    aiController.DetachPanel(pane.Control);
                }
                catch { }
            }
            finally
            {
                aiPanesUpdating = wasUpdating;
            }
        }

        public void AI_CTPPanelClose() //закрытие АИ-панели
        {
            Excel.Window window = aiTransitionWindow ?? Application.ActiveWindow;
            if (window == null || aiController == null) return;
            bool wasClosing = IsCLosePane;
            IsCLosePane = true;
            try
            {
                AIHideWindowPane(AIWindowKey(window));
            }
            finally
            {
                IsCLosePane = wasClosing;
            }
        }

        private void CTP_AI_VisibleChanged(object sender, System.EventArgs e) //обработка закрытия АИ-панели крестиком
        {
            Tools.CustomTaskPane pane = sender as Tools.CustomTaskPane;
            if (pane == null || pane.Visible || aiPanesUpdating || IsCLosePane || aiController == null || aiController.IsSwitchingAIMode || aiController.CurrentView != AIWindowMode.Compact) return;
            Excel.Window window = Application.ActiveWindow;
            AiWindowPane ownerPane;
            if (window != null && aiPanes.TryGetValue(AIWindowKey(window), out ownerPane) && ownerPane.Pane == pane)
            {
                aiController.AIPanelClose(ownerPane.Control);
                aiController.DetachPanel(ownerPane.Control);
                aiController.ShowPanel(false);
                Globals.Ribbons.MShRibbon.AIToggleButton_SetCheck(false);
            }
        }

        private void AiController_VisibilityRequested(object sender, AIPanelVisibilityEventArgs e)
        {
            if (!e.Visible) Globals.Ribbons.MShRibbon.AIToggleButton_SetCheck(false);
        }

        private void AI_WindowActivate(Microsoft.Office.Interop.Excel.Workbook workbook,
                                       Microsoft.Office.Interop.Excel.Window window)
        {
            if (aiController == null || window == null || IsCLosePane || aiController.IsSwitchingAIMode || aiPanesUpdating) return;
            int key = AIWindowKey(window);
            // Также недооткрытая книга может активировать уже временно созданное окно
            // раньше чем успеет стать текущим окном Excel. В этом случае ждём
            // фактического перехода пользователя.
            var currentWindow = Application.ActiveWindow;
            if (currentWindow != null && AIWindowKey(currentWindow) != key) return;
            // Этот обработчик также вызывается UpdateAIRegime при повторном открытии
            // панели или при системном WindowActivate. Переключай видимость только
            // при реальной смене окна.
            if (aiActiveWindowKey == key) return;

            IsCLosePane = true;
            aiTransitionWindow = window;
            try
            {
                int oldKey = aiActiveWindowKey;
                aiActiveWindowKey = key;
                if (oldKey >= 0 && oldKey != key) AIHideWindowPane(oldKey);

                if (workbook != null && ActiveWrkBook.IsInitAllow &&
                    ActiveWrkBook.InitWorkBook(workbook))
                {
                    Application_SheetActivate(ActiveWrkBook.GetExclWorkBook().ActiveSheet);
                }
                RemoveClosedAIWindowPanes();
                AISetActivePane(key);
                if (Globals.Ribbons.MShRibbon.AIGroup.Visible) AIRegime(Globals.Ribbons.MShRibbon.AIToggleButton.Checked);
            }
            finally
            {
                aiTransitionWindow = null;
                IsCLosePane = false;
            }
        }

        private void RemoveClosedAIWindowPanes()
        {
            var live = new HashSet<int>();
            try { foreach (Excel.Window w in Application.Windows) live.Add(AIWindowKey(w)); }
            catch (System.Runtime.InteropServices.COMException) { return; }
            bool wasUpdating = aiPanesUpdating;
            aiPanesUpdating = true;
            try { foreach (int key in aiPanes.Keys.Where(k => !live.Contains(k)).ToList()) AIRemoveWindowPane(key); }
            finally { aiPanesUpdating = wasUpdating; }
        }

        private void AIRemoveWindowPane(int hwnd)
        {
            AiWindowPane pane;
            if (!aiPanes.TryGetValue(hwnd, out pane)) return;
            aiPanes.Remove(hwnd);
            if (aiController != null) aiController.DetachPanel(pane.Control);
            pane.Pane.VisibleChanged -= CTP_AI_VisibleChanged;
            if (CTP_AI == pane.Pane)
            {
                CTP_AI = null;
                CTPWndHwnd_AI = -1;
                AIPanel = null;
            }
            try { CustomTaskPanes.Remove(pane.Pane); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (System.Runtime.InteropServices.COMException) { }
        }

        private void AIClearWindowPanes()
        {
            foreach (int key in aiPanes.Keys.ToList()) AIRemoveWindowPane(key);
        }

        private sealed class AiWindowPane
        {
            public Tools.CustomTaskPane Pane;
            public AI_Panel Control;
        }

        public void AIOpenInformationMode()
        {
            if (aiController != null)
            {
                aiController.SelectRole(AIRoleGroup.Information);
                if (Globals.Ribbons.MShRibbon.AIToggleButton.Checked)
                    aiController.ShowPanel(true);
            }
        }

        public void AIOpenEditingMode()
        {
            if (aiController != null)
            {
                aiController.SelectRole(AIRoleGroup.Editing);
                if (Globals.Ribbons.MShRibbon.AIToggleButton.Checked)
                    aiController.ShowPanel(true);
            }
        }

        public void AIOpenAdministrationMode()
        {
            if (aiController != null)
            {
                aiController.SelectRole(AIRoleGroup.Administration);
                if (Globals.Ribbons.MShRibbon.AIToggleButton.Checked)
                    aiController.ShowPanel(true);
            }
        }

        public void AIRegime(bool isVisible)
        {
            if (aiController == null || aiController.IsSwitchingAIMode || aiPanesUpdating) return;
            if (!isVisible)
            {
                aiController.ShowPanel(false);
                return;
            }

            // Проверяем является книга открытой через репозиторий или вообще сторонняя 
            if (ActiveWrkBook != null && ActiveWrkBook.WrkBook != null) aiController.SwitchOpenDialogMode(AIDialogMode.User, null);
            else if (ModelPanelIsOpen() && (OfficeVersion == "14.0" || (CTPWndHwnd2 >= 0 && (aiTransitionWindow ?? Application.ActiveWindow) != null &&
                                CTPWndHwnd2 == AIWindowKey(aiTransitionWindow ?? Application.ActiveWindow))))
                aiController.SwitchOpenDialogMode(AIDialogMode.Model, ModelPanel2);
            else aiController.SwitchOpenDialogMode(AIDialogMode.Information, null);

            aiController.ShowPanel(true);
        }



        /// <summary>
        /// Создаёт реализации внешних зависимостей IA и подключает их к AIRuntime.
        /// </summary>
        private void InitializeAiRuntime()
        {

            var activeProfile = Globals.ThisAddIn.ClntParameters.GetActiveAIProfile();
            if (activeProfile == null)
                throw new InvalidOperationException("Не настроена активная LLM.");

            var clientConfig =
                new AIClientConfig
                {
                    BaseUrl = activeProfile.BaseUrl,
                    ApiUrl = activeProfile.ApiUrl,
                    ApiKeyEnvironmentVariable = activeProfile.ApiKeyEnvironmentVariable,
                    DefaultModel = activeProfile.Model
                };

            string kbPath = Globals.ThisAddIn.ClntParameters.AIParameters == null ? null : Globals.ThisAddIn.ClntParameters.AIParameters.KnowledgeBasePath;

            aiRuntime = AIRuntime.Start(aiController, new AIRuntimeOptions
                {
                    ClientConfig = clientConfig,
                    KnowledgeBasePath = kbPath,
                    RequiredOperationRegistryVersion = "gpt37_20260623",
                    RegistryProvider = () => Globals.ThisAddIn.RepositoryDev == null ? null : Globals.ThisAddIn.RepositoryDev.registryOperations,
                    OperationHostProvider = () => ModelPanel2,
                UserRoleProvider = () => Globals.ThisAddIn.ClntParameters == null ? null : Globals.ThisAddIn.ClntParameters.Role,
                ModelPanelProvider = () => ModelPanel2,
                RepositoryFileProvider = () => Globals.ThisAddIn.ClntParameters == null ? null : Globals.ThisAddIn.ClntParameters.RepositoryFile
            });

        }


        private void Application_WorkbookWorkbookOpen(object bk)
        {
        }

        private void Application_NewWorkbook(object bk) //AfterNewWorkBook
        {
            ActiveSheet.ActSheet = Globals.ThisAddIn.Application.ActiveSheet;
            ActiveSheet.Sheet = null;
            Globals.Ribbons.MShRibbon.SheetTaskButton.Enabled = false;
        }

        public void Application_WorkbookActivate(object bk)
        {
            try
            {
                if (bk != null && ActiveWrkBook.IsInitAllow)
                {
                    if (ActiveWrkBook.InitWorkBook((Excel.Workbook)bk))
                        Application_SheetActivate(ActiveWrkBook.GetExclWorkBook().ActiveSheet);
                }

                if (OfficeVersion == "14.0" && !IsCLosePane && aiController != null && Globals.Ribbons.MShRibbon.AIGroup.Visible)
                      AIRegime(Globals.Ribbons.MShRibbon.AIToggleButton.Checked);
            }
            catch (Exception ex)
            {
                MShMessage.MShError(9999, ex.Message, "ERROR");
            }
        }

        private void Application_WorkbookBeforeClose(object bk, ref bool Cancel)
        {
            try
            {
                if (CTPWndHwnd2 >= 0 && CTPWndHwnd2 == Globals.ThisAddIn.Application.ActiveWindow.Hwnd)
                {
                    CTP2 = null;
                    CTPWndHwnd2 = -1;
                }
            }
            catch { }

            try
            {
                if (bk != null && WorkBooks.WrkBooks.ContainsKey(((Excel.Workbook)bk).Name))
                {
                    ActiveWrkBook.ExcelWorkBook = null;
                    Globals.ThisAddIn.ActiveSheet.ActSheet = null;
                    WorkBooks.WrkBooks.Remove(((Excel.Workbook)bk).Name);
                }
            }
            catch { }
        }

        //Обработка события активации инструментов листа
        private void Application_SheetActivate(object sht)
        {
            try
            {
                if (sht != null && ActiveSheet.IsInitAllow && (ActiveSheet.ActSheet == null || (Excel.Worksheet)sht != ActiveSheet.ActSheet))
                {
                    ActiveSheet.ActSheet = (Excel.Worksheet)sht;
                    ActiveSheet.MSHInitSheet(ActiveSheet.ActSheet);
                    if (ActiveSheet.Sheet != null)
                        Globals.Ribbons.MShRibbon.SheetTaskButton.Enabled = (ActiveSheet.Sheet.RunList != null) ? true : false;
                    else Globals.Ribbons.MShRibbon.SheetTaskButton.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                MShMessage.MShError(99999, ex.Message, "ERROR");
            }
        }

        private void Application_WorkbookNewSheet(Excel.Workbook Wb, object Sh) //AfterNewSheet
        {
            ActiveSheet.ActSheet = (Excel.Worksheet)Sh;
            ActiveSheet.Sheet = null;
            Globals.Ribbons.MShRibbon.SheetTaskButton.Enabled = false;
        }

        //Обработка события двойного клика мыши по области. Обработка производится на уровне области.
        private void Application_SheetBeforeDoubleClick(object sh, Excel.Range Target, ref bool Cancel)
        {
            if (ActiveSheet != null) Cancel = ActiveSheet.ShtDoubleClick((Excel.Worksheet)sh, Target);
            else Cancel = false;
        }

        //Обработка события правой кнопки мыши - подготовка ctx меню по умолчанию

        private void Application_SheetBeforeRightClick(object Sh, Microsoft.Office.Interop.Excel.Range Target, ref bool Cancel)
        {
            Cancel = false;
            Microsoft.Office.Interop.Excel.Worksheet ExcelWorksheet = (Microsoft.Office.Interop.Excel.Worksheet)Sh;
            ResetContextMenu().Reset();
            (MShSheet, int) ActiveSheet = default;

            if (ActiveWrkBook != null && ActiveWrkBook.WrkBook != null && ActiveWrkBook.ExcelWorkBook != null && this.ActiveSheet.Sheet != null)
            {
                foreach (DraroTro.MShArea area in this.ActiveSheet.Sheet.Areas)
                {
                    if (area.RightClick(ExcelWorksheet, Target)) break;
                }
            }
            else if (Globals.ThisAddIn.RepositoryDev.Sheets.TryGetValue(Application.ActiveSheet.Name, out ActiveSheet))
            {
                foreach ( DraroTro.MShArea area in ActiveSheet.Item1.Areas)
                {
                    if (area.RightClick(ExcelWorksheet, Target)) break;
                }
            }
        }

        public Microsoft.Office.Core.CommandBar ResetContextMenu()
        {
            //Версии Excel 11.0 и 12.0 используют "Cell" в качестве ContextMenu. 
            return Globals.ThisAddIn.Application.CommandBars["Cell"];
        }

        //Универсальный поиск, загрузка листа и его инициализация 
        // Если подали неправильное имя листов, то возвращает как есть. Таблицы группы данных проинициализируются в последующих методах GetMeasAreaFromMeasCode(Mode, Mes.Item1, AreasWithSheet, Allows);
        public int GetSheetByIdnt(int Mode, string ShtIdnt, string ShtDicValCode, string WrkBkDicValCode, out (MShSheet, int) Sht_i, out string ErrMessage)
        {
            int FErr = 0; ErrMessage = null; Sht_i = (null, -1); string ShtCode; bool FCheckDic = true;
            //Ищем в версии разработчика
            //Получаем код объекта по его Идентификатору
            MShFullModel FModel = (Mode > 1)? (MShFullModel)ActiveWrkBook.WrkBook: (MShFullModel)RepositoryDev;

            if (FModel != null && ShtIdnt != null && (ShtCode = FModel.Model.GetSheetCodeByIdnt(ShtIdnt)) != null)
            {
                var FGnId = FModel.Model.GetGnIdByCode(ShtCode);
                //Определяем код развертки - код репозитория может совпадать с наименованием листа
                string Code = ShtDicValCode == null ? ShtIdnt : ShtIdnt + "_" + ShtDicValCode;
                if (Code.Equals("TableDataGroup"))
                {
                    // Группы таблиц данных у разных альтернатив и книг - это разные
                    // физические листы с разными contentObj. Ключ в Sheets не
                    // является альтернативно-зависимым, поэтому общий объект нельзя
                    // использовать для команд задачи.
                    FModel.Sheets.TryGetValue(Code, out Sht_i);
                    FCheckDic = false;
                }
                else if (Mode == 0 && !RepositoryDev.Sheets.TryGetValue(Code, out Sht_i))
                {
                    FErr = RepositoryDev.Model.General.GnSheetLoadOpn(ShtCode, out ErrMessage);
                    if (FErr == 0 && RepositoryDev.Sheets.TryGetValue(Code, out Sht_i)) FCheckDic = false;
                }
                //Была найдена в версии разработчика и диалоговом окне
                else if (Mode == 1 && RepositoryDev.Sheets.TryGetValue(Code, out Sht_i)) FCheckDic = false;

                if (FCheckDic && (Mode == 1 || Mode == 2))
                {
                    //Вычислим код хозяина листа - документ или модель и проверим его контекст
                    string DocCode = FModel.Model.General.Values[FGnId].HierLinks[0].Item2;
                    var FDocId = FModel.Model.GetGnIdByCode(DocCode);
                    string HostIdnt = (string)FModel.Model.General.Values[FDocId].AttrVals[3]; //Совпадать с кодом репозитория
                    if (ActiveWrkBook.WrkBook != null && HostIdnt.Equals(FModel.Model.GetGnIdntByCode(ActiveWrkBook.WrkBook.WrkBookCode)) && (WrkBkDicValCode == null || WrkBkDicValCode.Equals(ActiveWrkBook.WrkBook.GetWrkBkDic().Item2)))
                    {
                        if (!ActiveWrkBook.WrkBook.Sheets.TryGetValue(Code, out Sht_i) && !ActiveWrkBook.WrkBook.GetSheetByIdnt(Code, out Sht_i))
                        {
                        //Хотя бы ищем в книге
                        Microsoft.Office.Interop.Excel.Worksheet ExcelSheet = null;

                            if (ActiveSheet.ActSheet != null && ActiveSheet.ActSheet.Name.Length >= Code.Length && ActiveSheet.ActSheet.Name.Substring(0, Code.Length).Equals(Code)) ExcelSheet = ActiveSheet.ActSheet;
                            else
                            {
                                foreach (Microsoft.Office.Interop.Excel.Worksheet Sht in ActiveWrkBook.GetExclWorkBook().Worksheets) //конкатенация имени через подчерк
                                {
                                    if (Sht.Name.Length >= Code.Length && Sht.Name.Substring(0, Code.Length).Equals(Code))
                                    {
                                        ExcelSheet = Sht; break;
                                    }
                                }
                            }
                            if (ExcelSheet != null && (Sht_i = ActiveSheet.LoadSheetFromProperties(ExcelSheet, -1, ActiveWrkBook.WrkBook)).Item1 != null)
                                ActiveWrkBook.WrkBook.Sheets[Code] = Sht_i;
                        }
                    }
                    else
                    {
                        foreach (var Book_i in WorkBooks.WrkBooks)
                        {
                            if (FModel.Model.Vers.ValCode.Equals(Book_i.Value.Item1.Model.Vers.ValCode) && HostIdnt.Equals(FModel.Model.GetGnIdntByCode(Book_i.Value.Item1.WrkBookCode)) && (WrkBkDicValCode == null || WrkBkDicValCode.Equals(Book_i.Value.Item1.GetWrkBkDic().Item2)))
                            {
                                if (!Book_i.Value.Item1.Sheets.TryGetValue(Code, out Sht_i) && !Book_i.Value.Item1.GetSheetByIdnt(Code, out Sht_i) && Book_i.Value.Item1.GetExclWrkBk() != null)
                                {
                                //Хотя бы ищем в книге
                                foreach (Microsoft.Office.Interop.Excel.Worksheet Sht in Book_i.Value.Item1.GetExclWrkBk().Worksheets)
                                    {
                                        if (Sht.Visible != Excel.XlSheetVisibility.xlSheetVeryHidden && Sht.Name.Length >= Code.Length && Sht.Name.Substring(0, Code.Length).Equals(Code))
                                        {
                                        if ((Sht_i = ActiveSheet.LoadSheetFromProperties(Sht, -1, Book_i.Value.Item1)).Item1 != null) Book_i.Value.Item1.Sheets[Code] = Sht_i;
                                            break;
                                        }
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
            }
            return FErr;
        }

        //Получение области по кодам
        public int GetAreaByCode(int Mode, string AreaCode, string ShtCode, string ShtDicValCode, string WrkBkDicValCode, out DraroTro.MShArea Area, out string ErrMessage)
        {
            Area = null;
            MShFullModel FModel = (Mode > 1) ? (MShFullModel)ActiveWrkBook.WrkBook : (MShFullModel)RepositoryDev;
            {
                int FErr, Ind; (MShSheet, int) Sht_i; 
                string ShtName = FModel.Model.GetGnIdntByCode(ShtCode);
                if ((FErr = GetSheetByIdnt(Mode, ShtName, ShtDicValCode, WrkBkDicValCode, out Sht_i, out ErrMessage)) == 0 && Sht_i.Item1 != null && (Ind = Sht_i.Item1.Areas.FindIndex((a) => a.ObjCode.Equals(AreaCode))) >= 0)
                    Area = Sht_i.Item1.Areas[Ind];
                return FErr;
            }
        }

        //Получение области по коду операции меры
        public int GetMeasAreaByMeasCode(int Mode, string MeasCode, string ShtDicValCode, string WrkBkDicValCode, out DraroTro.MShArea MeasArea, out string ErrMessage)
        {
            int FErr = 0, Ind; ErrMessage = null; MeasArea = null;
            MShFullModel FModel = (Mode > 1) ? (MShFullModel)ActiveWrkBook.WrkBook : (MShFullModel)RepositoryDev;
            {
                if ((Ind = FModel.Model.Measures.Values.FindIndex((m) => m.ValCode.Equals(MeasCode))) >= 0)
                {
                    var FMeas = FModel.Model.Measures.Values[Ind];
                    FErr = GetAreaByCode(Mode, Convert.ToString(FMeas.AttrVals[2]), Convert.ToString(FMeas.AttrVals[3]), ShtDicValCode, WrkBkDicValCode, out MeasArea, out ErrMessage);
                }
            }
            return FErr;
        }

        public int GenerateExclWorkBk(MShDicValue Vers, MShDicValue DvWrkBk, string BkDicDVCode, out Excel.Workbook ExclWorkBook, out string ErrMessage)
        {
            int FErr = 0; ErrMessage = null;

            if (Vers != null && DvWrkBk != null)
            {
                string DirPath = (Properties.Settings.Default.PathSpreadsheets != null && Properties.Settings.Default.PathSpreadsheets.Count() > 0) ? Properties.Settings.Default.PathSpreadsheets + "\\" + Vers.ValCode : Path.GetDirectoryName(Properties.Settings.Default.RepositoryFile) + "\\" + Vers.ValCode;
                string FileName = this.GetExcelFileName(false, (string)DvWrkBk.AttrVals[3], BkDicDVCode, Vers);
                FErr = CreateExcelFile(DirPath, FileName, out ExclWorkBook, out ErrMessage);
            }
            else
            {
                ExclWorkBook = null; FErr = 9051; ErrMessage = "Не указана версия или книга";
            }
            return FErr;
        }

        public int NewSheet(Excel.Workbook wrkBk, String name, Microsoft.Office.Interop.Excel.Worksheet wrkShtAfter, out Excel.Worksheet excelSheet, out string errMessage)
        {
            int FErr = 0;
            excelSheet = null;
            errMessage = null;

            Excel.Application ExcelApp = Globals.ThisAddIn.Application;
            bool prevAlerts = ExcelApp.DisplayAlerts;
            //Отключаем вывод сообщений
            ExcelApp.DisplayAlerts = false; //отключить вывод сообщений Excel			
            try
            {
                if (wrkShtAfter != null) excelSheet = (Excel.Worksheet)wrkBk.Sheets.Add(Type: Excel.XlSheetType.xlWorksheet, Before: Type.Missing, After: wrkShtAfter, Count: Type.Missing);
                else
                {
                    var wrkShts = wrkBk.Sheets;
                    excelSheet = (Excel.Worksheet)wrkShts.Add(Type: Excel.XlSheetType.xlWorksheet, Before: Type.Missing, After: wrkShts[wrkShts.Count], Count: Type.Missing);
                }
                if (!String.IsNullOrEmpty(name))
                {
                    excelSheet.Name = name;
                }
            }
            catch (Exception e) { FErr = 9044; 
                errMessage = "Ошибка вставки листа: " + e.Message; }
            finally{ ExcelApp.DisplayAlerts = prevAlerts;} //вернуть обратно оповещение
            return FErr;
        }


        /// <summary>
        /// Проверяет, существует ли лист с указанным именем в книге Excel.
        /// </summary>
        public bool IsSheetExists(Excel.Workbook ExcelWrkBk, string ShtName)
        {
            bool FIsSheetExists = false;
            foreach (Excel.Worksheet Excel_i in ExcelWrkBk.Worksheets)
                if (Excel_i.Name.Equals(ShtName)) { FIsSheetExists = true; break; }
            return FIsSheetExists;
        }


        /// <summary>
        /// Возвращает лист книги Excel по имени.
        /// </summary>
        public Excel.Worksheet GetSheet(Excel.Workbook ExcelWrkBk, string ShtName)
        {
            Excel.Worksheet FSheet = null;
            foreach (Excel.Worksheet Excel_i in ExcelWrkBk.Worksheets)
                if (Excel_i.Name.Equals(ShtName)) { FSheet = Excel_i; break; }
            return FSheet;
        }




        public string GetExcelFileName(bool IsExtention, string WrkBkIdnt, string BkDicDVCode, MShDicValue Vers)
        {
            string FileName = (BkDicDVCode == null) ? (IsExtention ? WrkBkIdnt + "_" + Vers.ValCode + "." + Properties.Settings.Default.FileExtention : WrkBkIdnt + "_" + Vers.ValCode)
                                                    : (IsExtention ? WrkBkIdnt + "_" + BkDicDVCode + "_" + Vers.ValCode + "." + Properties.Settings.Default.FileExtention : WrkBkIdnt + "_" + BkDicDVCode + "_" + Vers.ValCode);
            return FileName;
        }

        public String GetSheetsPath(string VersionCode = null)
        {
            String PathSheet = "";

            if ( !string.IsNullOrWhiteSpace(Properties.Settings.Default.PathSpreadsheets)) PathSheet = Properties.Settings.Default.PathSpreadsheets;
            else if( !string.IsNullOrWhiteSpace(Properties.Settings.Default.RepositoryFile)) PathSheet = Path.GetDirectoryName(Properties.Settings.Default.RepositoryFile);
            if (!string.IsNullOrEmpty(VersionCode)) PathSheet = PathSheet + "\\" + VersionCode;
            return PathSheet;
        }

        public bool IsFileOpen(string FileName)
        {
            bool FIsOpen = false;

            foreach (Excel.Workbook Exlbk_i in Application.Workbooks)
                if (string.Equals(FileName, Exlbk_i.Name, StringComparison.OrdinalIgnoreCase)) { FIsOpen = true; break; }
            return FIsOpen;
        }



        /// <summary>
        /// Выполняет создание нового Excel-файла в указанной папке. 
        /// При необходимости создаёт папку, в которой будет сохранён файл Excel.
        /// </summary>
        /// <param name="DirPath">Путь к папке Excel-файла.</param>
        /// <param name="FileName">Файл Excel.</param>
        /// <param name="ExclWorkBook">Созданная книга.</param>
        /// <param name="ErrMessage">Текст сообщания при ошибке.</param>
        /// <returns>Код ошибки.</returns>
        public int CreateExcelFile(string DirPath, string FileName, out Excel.Workbook ExclWorkBook, out string ErrMessage)
        {
            int FErr = 0;
            ErrMessage = null;


            //Создать папку, если она не существует
            if (!Directory.Exists(DirPath))
            {
                try { Directory.CreateDirectory(DirPath); }
                catch
                {
                    try { Directory.CreateDirectory(DirPath); }
                    catch (Exception Ex) { FErr = 1006; ErrMessage = "Ошибка создания папки или файла: " + Ex.Message; }
                }
            }

            //Создать файл
            ExclWorkBook = Application.Workbooks.Add(System.Type.Missing);
            try { ExclWorkBook.SaveAs(DirPath + "\\" + FileName, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing); }
            catch
            {
                //2 повтор! В ячейках <пример> в режиме разработчика!
                try { ExclWorkBook.SaveAs(DirPath + "\\" + FileName, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing); }
                catch (Exception Ex) { FErr = 1006; ErrMessage = "Ошибка создания папки или файла: " + Ex.Message; }
            }
            return FErr;
        }

        public int SaveExclWorkBk(Excel.Workbook ExclWorkBook, out string ErrMessage)
        {
            int FErr = 0; ErrMessage = null;
            if (ExclWorkBook != null)
            {
                try
                { ExclWorkBook.Save(); }
                catch (Exception Ex) { FErr = 9018; ErrMessage = "Ошибка сохранения файла: " + Ex.Message; }
            }
            else { FErr = 9018; ErrMessage = "Ошибка сохранения файла"; }

            return FErr;
        }

        public int SaveAsExclWorkBk(MShDicValue Vers, MShDicValue DvWrkBk, string BkDicDvCode, Excel.Workbook ExclWorkBook, out string ErrMessage)
        {
            int FErr = 0;
            ErrMessage = null;
            if (ExclWorkBook != null && Vers != null && DvWrkBk != null)
            {
                string PathBooks = (Properties.Settings.Default.PathSpreadsheets != null && Properties.Settings.Default.PathSpreadsheets.Count() > 0) ? Properties.Settings.Default.PathSpreadsheets + "\\" + Vers.ValCode : Path.GetDirectoryName(Properties.Settings.Default.RepositoryFile) + "\\" + Vers.ValCode;
                string FileName = GetExcelFileName(true, (string)DvWrkBk.AttrVals[3], BkDicDvCode, Vers);

                if (!Directory.Exists(PathBooks))
                {
                    //Создать папку, если она не существует
                    try { Directory.CreateDirectory(PathBooks); }
                    catch
                    {
                        //2 повтор! В ячейках <пример> в режиме разработчика!
                        try { Directory.CreateDirectory(PathBooks); }
                        catch (Exception Ex) { FErr = 1006; ErrMessage = "Ошибка создания папки или файла: " + Ex.Message; }
                    }
                }

                Globals.ThisAddIn.ExcelReactionOff(true); //без событий
                try
                {
                    ExclWorkBook.SaveAs(PathBooks + "\\" + FileName, System.Type.Missing, System.Type.Missing, System.Type.Missing, false, false, Excel.XlSaveAsAccessMode.xlNoChange, Excel.XlSaveConflictResolution.xlLocalSessionChanges, false, System.Type.Missing, System.Type.Missing, System.Type.Missing);
                }
                catch
                {
                    //2 повтор! В ячейках <пример> в режиме разработчика!
                    try { ExclWorkBook.SaveAs(PathBooks + "\\" + FileName, System.Type.Missing, System.Type.Missing, System.Type.Missing, false, false, Excel.XlSaveAsAccessMode.xlNoChange, Excel.XlSaveConflictResolution.xlLocalSessionChanges, false, System.Type.Missing, System.Type.Missing, System.Type.Missing); }
                    catch (Exception Ex) { FErr = 1006; ErrMessage = "Ошибка создания папки или файла: " + Ex.Message; }
                }
                Globals.ThisAddIn.ExcelReactionOn(false);
            }
            else { FErr = 8001; ErrMessage = "Не указана версия или книга"; }
            return FErr;
        }

        public int OpenExclWorkBk(MShDicValue Vers, MShDicValue DvWrkBk, MShDicValue DvBkDic, bool IsReadOnly, out Excel.Workbook ExclWorkBook, out string ErrMessage)
        {
            int FErr = 0;
            ErrMessage = null; ExclWorkBook = null;
            if (Vers != null && DvWrkBk != null)
            {
                string PathBooks = (Properties.Settings.Default.PathSpreadsheets != null && Properties.Settings.Default.PathSpreadsheets.Count() > 0) ? Properties.Settings.Default.PathSpreadsheets + "\\" + Vers.ValCode : Path.GetDirectoryName(Properties.Settings.Default.RepositoryFile) + "\\" + Vers.ValCode;

                //Если папка существует, то выполняем открытие
                if (Directory.Exists(PathBooks))
                {
                    string FileName = GetExcelFileName(true, (string)DvWrkBk.AttrVals[3], (DvBkDic == null) ? null : DvBkDic.ValCode, Vers);
                    Globals.ThisAddIn.Application.DisplayAlerts = false;
                    //Оптимизация процесса открытия через отключение автоматического пересчёта Excel
                    Excel.XlCalculation oldCalcMode = Globals.ThisAddIn.Application.Calculation;
                    Globals.ThisAddIn.Application.Calculation = Excel.XlCalculation.xlCalculationManual;
                    try { Globals.ThisAddIn.Application.Workbooks.Open(PathBooks + "\\" + FileName, true, IsReadOnly); }
                    catch (Exception Ex) { FErr = 8001; ErrMessage = "Ошибка открытия файла: " + Ex.Message; }
                    Globals.ThisAddIn.Application.DisplayAlerts = true;
                    Globals.ThisAddIn.Application.Calculation = Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation ? Excel.XlCalculation.xlCalculationAutomatic : oldCalcMode;
                }
                else { FErr = 8001; ErrMessage = "Не указана версия или книга"; }
            }
            else { FErr = 8001; ErrMessage = "Не указана версия или книга"; }
            return FErr;
        }

        /// <param name="ExclWorkBook"> закрытие книги ExclWorkBook </param>
        /// <param name="DisplayAlert"> с выводом сообщений </param>
        public void CloseExclWorkBk(Excel.Workbook ExclWorkBook, bool DisplayAlert)
        {
            bool prevAlerts = Application.DisplayAlerts;
            Application.DisplayAlerts = DisplayAlert; //например, false - отключить вывод сообщений перед закрытием
            try { ExclWorkBook.Close(System.Type.Missing, System.Type.Missing, System.Type.Missing); } catch { }
            Application.DisplayAlerts = prevAlerts; //сообщения по умолчанию
        }

        public void CloseWorkBooks(MShDicValue Version, List<string> FileNames)
        {
            Excel.XlCalculation oldCalcMode = Globals.ThisAddIn.Application.Calculation;
            Globals.ThisAddIn.Application.Calculation = Excel.XlCalculation.xlCalculationManual;
            bool oldEnableAutoComplete = Globals.ThisAddIn.Application.EnableAutoComplete;
            Globals.ThisAddIn.Application.EnableAutoComplete = false;
            bool oldAutoFormatAsYouTypeReplaceHyperlinks = Globals.ThisAddIn.Application.AutoFormatAsYouTypeReplaceHyperlinks;
            Globals.ThisAddIn.Application.AutoFormatAsYouTypeReplaceHyperlinks = false;

            foreach (string FileName in FileNames)
            {
                if (Globals.ThisAddIn.ActiveWrkBook.SetActiveWorkBook(Version, FileName))
                {
                    CloseExclWorkBk(Application.ActiveWorkbook, false); //закрыть без сообщения пользователю
                    try { Globals.ThisAddIn.WorkBooks.WrkBooks.Remove(FileName); } catch { }
                }
            }
            Globals.ThisAddIn.Application.Calculation = Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation ? Excel.XlCalculation.xlCalculationAutomatic : oldCalcMode;
            Globals.ThisAddIn.Application.EnableAutoComplete = oldEnableAutoComplete;
            Globals.ThisAddIn.Application.AutoFormatAsYouTypeReplaceHyperlinks = oldAutoFormatAsYouTypeReplaceHyperlinks;
        }

        public int SaveWorkBooks(MShDicValue Version, List<string> FileNames, out string ErrMessage)
        {
            int FErr = 0; ErrMessage = null;
            Excel.XlCalculation oldCalcMode = Globals.ThisAddIn.Application.Calculation;
            Globals.ThisAddIn.Application.Calculation = Excel.XlCalculation.xlCalculationManual;
            bool oldEnableAutoComplete = Globals.ThisAddIn.Application.EnableAutoComplete;
            Globals.ThisAddIn.Application.EnableAutoComplete = false;
            bool oldAutoFormatAsYouTypeReplaceHyperlinks = Globals.ThisAddIn.Application.AutoFormatAsYouTypeReplaceHyperlinks;
            Globals.ThisAddIn.Application.AutoFormatAsYouTypeReplaceHyperlinks = false;
            foreach (string FileName in FileNames)
            {
                if (Globals.ThisAddIn.ActiveWrkBook.SetActiveWorkBook(Version, FileName))
                {
                    if ((FErr = SaveExclWorkBk(Application.ActiveWorkbook, out ErrMessage)) != 0)
                        break;
                }
            }
            Globals.ThisAddIn.Application.Calculation = Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation ? Excel.XlCalculation.xlCalculationAutomatic : oldCalcMode;
            Globals.ThisAddIn.Application.EnableAutoComplete = oldEnableAutoComplete;
            Globals.ThisAddIn.Application.AutoFormatAsYouTypeReplaceHyperlinks = oldAutoFormatAsYouTypeReplaceHyperlinks;
            return FErr;
        }


        /// <summary>
        /// Выполняет загрузку шаблона из свойств пользовательского документа, полученного при обращении к существующему Excel-документу в текущем сеансе.
        /// </summary>
        /// <param name="ExlSht">Объект Excel-листа</param>
        /// <param name="IndProp">Индекс CustomProperty свойства репозитория. Если индекс свойства не указан(отрицательный) то она будет найдена в этом методе</param>
        /// <returns>Объект отчёта и индекс свойства</returns>
        public (MSHReport, int) LoadReportFromProperties(Excel.Worksheet ExlSht, int IndProp = -1)
        {
            var FProps = ExlSht.CustomProperties;
            MSHReport FReport = null;
            if (ExlSht != null)
            {
                IndProp = (IndProp < 0)? this.GetIndProperties(ExlSht, MShConstants.RepPropName): FProps[IndProp].Name.Equals(MShConstants.RepPropName) ? IndProp : -1;
            if (IndProp >= 0) //Выполняем восстановление модели на уровне листа
            {
                //Джейсон
                string content = FProps[IndProp].Value;
                if (content != null) { try { FReport = JsonConvert.DeserializeObject<MSHReport>(content); } 
                        catch
                            {
                                FReport = null;
                            }
                        }
                }
            }
            return (FReport, IndProp);
        }

        public List<(Excel.Worksheet, MSHReport)> GetReportSheetForPivots(Excel.Worksheet ExlSht)
        {
            List<(Excel.Worksheet, MSHReport)> excelReports = new List<(Excel.Worksheet, MSHReport)>();
            // Получаем сводные таблицы, которые используют заданную таблицу данных
            foreach (Excel.PivotTable Piv in ExlSht.PivotTables())
            {
                string dt = Piv.SourceData as string;
                MSHReport wsTable = null;

                foreach (Excel.Worksheet WS in ExlSht.Parent.Worksheets)
                {
                    if (!ExlSht.Name.Equals(WS.Name))
                    {
                        foreach (Excel.ListObject Tb in WS.ListObjects)
                        {
                            if (Tb.Name.Equals(dt, StringComparison.OrdinalIgnoreCase))
                            {
                                if ((wsTable = this.LoadReportFromProperties(WS, -1).Item1) != null)
                                {
                                    excelReports.Add((WS, wsTable));
                                    break;
                                }
                            }
                        }
                    }
                    if (wsTable != null) break;
                }
            }
            return excelReports;
        }


        public void RefreshPivots(Excel.Workbook ExclWrkBk, List<string> ExcelTableNames, List<string> OldExcelTableNames = null)
        {
            if (OldExcelTableNames == null)
            {
                foreach (Excel.Worksheet S in ExclWrkBk.Worksheets)
                {
                    foreach (Excel.PivotTable P in S.PivotTables())
                    {
                        if (ExcelTableNames.Contains(Convert.ToString(P.SourceData).Trim())) P.RefreshTable();
                    }
                }
            }
            else
            {
                foreach (Excel.Worksheet S in ExclWrkBk.Worksheets)
                {
                    foreach (Excel.PivotTable P in S.PivotTables())
                    {
                        for (int i = 0; i < OldExcelTableNames.Count; i++)
                        {
                            if (OldExcelTableNames[i].Equals(Convert.ToString(P.SourceData)))
                            {
                                if (!ExcelTableNames[i].Equals(Convert.ToString(P.SourceData)))
                                    P.SourceData = ExcelTableNames[i];
                                P.RefreshTable();
                            }
                        }
                    }
                }
            }
        }

        public int SaveReportToProperties( Excel.Worksheet ExcelWrksht, MSHReport Report, int IndProp)
        {
            if (ExcelWrksht != null)
            {
                try
                {
                    string Content = JsonConvert.SerializeObject(Report);
                    var FProps = ExcelWrksht.CustomProperties;

                    IndProp = (IndProp < 0)? GetIndProperties(ExcelWrksht, MShConstants.RepPropName) :FProps[IndProp].Name.Equals(MShConstants.RepPropName)? IndProp: -1;

                    if (IndProp < 0)
                    {
                        FProps.Add(MShConstants.RepPropName, Content);
                        IndProp = FProps.Count;
                    }
                    else FProps[IndProp].Value = Content;
                }
                catch { }
            }
            return IndProp;
        }

        public int GetIndProperties(Excel.Worksheet ExcelWrksht, string PropName)
        {
            int FIndProp = -1;
            var FProps = ExcelWrksht.CustomProperties;
            for (int i = 1; i <= FProps.Count; i++) if (FProps[i].Name.Equals(PropName)) { FIndProp = i; break; }
            return FIndProp;
        }

        public int SetEmptyWorksheet(Excel.Worksheet CurExcelWrksht, string ShtName, bool IsRebuildSheet, Color TabColor, out Excel.Worksheet ResExclSht, out string ErrMessage)
        {
            int FErr = 0; ErrMessage = null; ResExclSht = null;
            Excel.Workbook ExcelWrkBk = (Excel.Workbook)CurExcelWrksht.Parent;
            var ExcelSh = ExcelWrkBk.Worksheets.OfType<Excel.Worksheet>().FirstOrDefault(ws => ws.Name == ShtName);
            if (ExcelSh == null) FErr = NewSheet(ExcelWrkBk, ShtName, null, out ResExclSht, out ErrMessage);
            else
            {
                if (IsRebuildSheet)
                {
                    if ((FErr = NewSheet(ExcelWrkBk, null, ExcelSh, out ResExclSht, out ErrMessage)) == 0)
                    {
                        ExcelSh.Delete(); ResExclSht.Name = ShtName;
                    }
                }
                else
                {
                    //Берем его и чистим
                    ResExclSht = ExcelSh;
                    if (ResExclSht.UsedRange != null)
                    {
                        try { ResExclSht.UsedRange.Value = null; } catch { }
                        try { ResExclSht.UsedRange.UnMerge(); } catch { }
                        try { ResExclSht.UsedRange.ClearFormats(); } catch { }
                        try { ResExclSht.UsedRange.Validation.Delete(); } catch { }
                    }
                }
            }
            if (ResExclSht != null && !Color.Empty.Equals(TabColor))
            {
                if (!Color.Equals(TabColor, ResExclSht.Tab.Color)) ResExclSht.Tab.Color = TabColor;
            }
            else if (ResExclSht != null && (ResExclSht.Tab.Color.GetType() != typeof(bool) || ResExclSht.Tab.Color != false)) ResExclSht.Tab.Color = false;
            return FErr;
        }

        public int SetExcelDNAToExcelParameters(out string ErrMessage)
        {
            int FErr = 0;
            ErrMessage = null;

            const string ExcelParamsAddParms = "OPEN";

            try
            {
                bool is64BitProcess = Environment.Is64BitProcess;
                string ExcelDNA = is64BitProcess
                    ? "ElveBexDna-AddIn64-packed.xll"
                    : "ElveBexDna-AddIn-packed.xll";

                string OtherExcelDNA = is64BitProcess
                    ? "ElveBexDna-AddIn-packed.xll"
                    : "ElveBexDna-AddIn64-packed.xll";

                // Каталог текущей сборки ElveBex.dll.
                // Важно получать путь через Assembly, без Application.StartupPath,
                // потому что для пользовательских надстроек VSTO StartupPath
                // может быть пустым или отличаться от папки тестовой сборки.
                string ElveBexDll = new Uri(this.GetType().Assembly.CodeBase).LocalPath;
                string BaseDirectory = System.IO.Path.GetDirectoryName(ElveBexDll);

                if (string.IsNullOrEmpty(BaseDirectory))
                {
                    FErr = 1;
                    ErrMessage = "Не удалось определить каталог ElveBex.dll.";
                    return FErr;
                }

                string ExcelDnaAddInPath = System.IO.Path.Combine(BaseDirectory, ExcelDNA);

                if (!System.IO.File.Exists(ExcelDnaAddInPath))
                {
                    FErr = 1;
                    ErrMessage = "Не найден Excel-DNA Add-In: " + ExcelDnaAddInPath;
                    return FErr;
                }

                ExcelDnaAddInPath = System.IO.Path.GetFullPath(ExcelDnaAddInPath);

                // Регистрируемся по пути к ElveBexDna-AddIn*.xll.
                // packed.xll искать не нужно: в реестр записывается именно
                // тот файл, путь к которому задан в этом параметре.
                string ExcelRegistredCommand = "/R \"" + ExcelDnaAddInPath + "\"";
                string OfficeVersion = Globals.ThisAddIn.Application.Version;

                if (string.IsNullOrWhiteSpace(OfficeVersion))
                {
                    FErr = 1;
                    ErrMessage = "Не удалось определить версию Excel.";
                    return FErr;
                }

                string ExcelOptionsKeyPath = "Software\\Microsoft\\Office\\" + OfficeVersion + "\\Excel\\Options";

                using (Microsoft.Win32.RegistryKey ExcelOptionsKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ExcelOptionsKeyPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (ExcelOptionsKey == null)
                    {
                        FErr = 1;
                        ErrMessage = "Не удалось открыть параметры Excel в реестре: HKCU\\" + ExcelOptionsKeyPath;
                        return FErr;
                    }

                    // Ищем только параметры запуска, которые ссылаются на ElveBexDna-AddIn*.xll.
                    // Остальные надстройки OPEN1, OPEN2 и т.д. не трогаем.
                    string ExistingAddInValueName = null;

                    foreach (string ValueName in ExcelOptionsKey.GetValueNames())
                    {
                        if (string.IsNullOrEmpty(ValueName))
                        {
                            continue;
                        }

                        bool IsLoadBehaviorValue = false;

                        // OPEN без номера тоже является параметром запуска.
                        if (ValueName.Equals("OPEN", StringComparison.OrdinalIgnoreCase))
                        {
                            IsLoadBehaviorValue = true;
                        }
                        // OPEN1, OPEN2, ..., но не OPEN и не OPENX.
                        else if (ValueName.StartsWith("OPEN", StringComparison.OrdinalIgnoreCase))
                        {
                            string ValueNumber = ValueName.Substring(4);
                            int OpenNumber;

                            IsLoadBehaviorValue = ValueNumber.Length > 0 && int.TryParse(ValueNumber, out OpenNumber) && OpenNumber >= 1;
                        }

                        if (!IsLoadBehaviorValue)
                        {
                            continue;
                        }

                        object ValueObject = ExcelOptionsKey.GetValue(ValueName);

                        if (ValueObject == null)
                        {
                            continue;
                        }

                        string ValueText = Convert.ToString(ValueObject);

                        if (string.IsNullOrWhiteSpace(ValueText))
                        {
                            continue;
                        }

                        // Нужно найти именно запись ElveBexDna-AddIn*.xll.
                        // Запись другой разрядности заменяется текущим файлом, потому что
                        // в реестре должен быть зарегистрирован только текущий файл.
                        if (ValueText.IndexOf(ExcelDNA, StringComparison.OrdinalIgnoreCase) >= 0 || ValueText.IndexOf(OtherExcelDNA, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            ExistingAddInValueName = ValueName;
                            break;
                        }
                    }

                    if (ExistingAddInValueName != null)
                    {
                        // Если запись уже есть, а путь совпал, повторно не записываем.
                        string CurrentCommand = Convert.ToString(ExcelOptionsKey.GetValue(ExistingAddInValueName));

                        if (!string.Equals(CurrentCommand == null ? null : CurrentCommand.Trim(), ExcelRegistredCommand, StringComparison.OrdinalIgnoreCase))
                        {
                            ExcelOptionsKey.SetValue(ExistingAddInValueName, ExcelRegistredCommand, Microsoft.Win32.RegistryValueKind.String);
                        }
                    }
                    else
                    {
                        // Если ни одна разрядность еще не зарегистрирована:
                        // записываем обычный параметр запуска "OPEN" без номера.
                        string NewValueName = ExcelParamsAddParms;

                        if (ExcelOptionsKey.GetValue(NewValueName) != null)
                        {
                            int Index = 1;

                            while (true)
                            {
                                NewValueName = ExcelParamsAddParms + Index.ToString(System.Globalization.CultureInfo.InvariantCulture);

                                if (ExcelOptionsKey.GetValue(NewValueName) == null)
                                {
                                    break;
                                }

                                Index++;

                                if (Index > 1000)
                                {
                                    FErr = 1;
                                    ErrMessage = "Не удалось найти свободный параметр OPEN для регистрации Excel-DNA Add-In.";
                                    return FErr;
                                }
                            }
                        }

                        ExcelOptionsKey.SetValue(NewValueName, ExcelRegistredCommand, Microsoft.Win32.RegistryValueKind.String);
                    }

                    ExcelOptionsKey.Flush();
                }
            }
            catch (UnauthorizedAccessException Ex)
            {
                FErr = 1;
                ErrMessage = "Нет прав для изменения параметров Excel: " + Ex.Message;
            }
            catch (System.Security.SecurityException Ex)
            {
                FErr = 1;
                ErrMessage = "Ошибка безопасности при регистрации Excel-DNA Add-In: " + Ex.Message;
            }
            catch (Exception Ex)
            {
                FErr = 1;
                ErrMessage = "Ошибка регистрации Excel-DNA Add-In: " + Ex.Message;
            }

            return FErr;
        }


        public object[] GetValue(string WorkbookName, string Scen, string MeasIdnt, params object[] DVs)
        {
            if (Globals.ThisAddIn.ClntParameters.IsExcelDna) //ExcelDna
            {
                string[] LDvs = DVs == null ? Array.Empty<string>() : DVs.Select(dv => Convert.ToString(dv)).ToArray();
                if (ActiveWrkBook != null && ActiveWrkBook.WrkBook != null) return ExcelDna.GetValue(ActiveWrkBook.WrkBook, WorkbookName, Scen, MeasIdnt, LDvs);
                else if (RepositoryDev != null) return ExcelDna.GetValue(RepositoryDev, WorkbookName, Scen, MeasIdnt, LDvs);
            }

            return new object[] { "ERR", 0 };

        }

        public long GetTemporySequenceForObject()
        {
            return temporySequenceForObject++;
        }

        public long GetTemporySequenceOther()
        {
            return temporySequenceOther++;
        }

        private string StorageRepositoryFile; // the repository file whose storage RepositoryDev.Storage holds

        public int TryGetStorage(MShFullModel FModel, out MSHData.MSHStorage storage, out string errMessage)
        {
            int err = 0; errMessage = null;
            if (FModel != Globals.ThisAddIn.RepositoryDev)
            {
                storage = FModel.Storage;
                if (storage.DBCode == null)
                {
                    err = 9053;
                    errMessage = "В модели не настроено соединение с хранилищем";
                }
            }
            else
            {
                // the storage is the repository's: read anew when the repository file is another one
                if (StorageRepositoryFile != ClntParameters.RepositoryFile) Globals.ThisAddIn.RepositoryDev.Storage = new MSHData.MSHStorage();
                StorageRepositoryFile = ClntParameters.RepositoryFile;
                storage = Globals.ThisAddIn.RepositoryDev.Storage;
                if (storage.DBCode == null)
                {
                    if ((err = storage.MSHStorageParametersLoadOpn(out errMessage)) != 0)
                        storage.DBCode = null;
                }
            }
            return err;
        }

        private void InternalStartup()
        {
            this.Startup += ThisAddIn_Startup;
            this.Shutdown += ThisAddIn_Shutdown;
        }
        #endregion

        [System.Diagnostics.DebuggerNonUserCode, System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public ThisAddIn(Microsoft.Office.Tools.Excel.ApplicationFactory factory, System.IServiceProvider serviceProvider) : base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            RepositoryDev = new MSHRepository();
            RepositoryAdmin = new DraroTro.MShFullModel();
            WorkBooks = new MShWorkBooks();
            ActiveWrkBook = new DraroTro.MShActiveWorkBook();
            ActiveSheet = new MShActiveSheet();
            ClntParameters = new MShParameters();
            Loader = new DraroTro.MShLoader();
            ExternalDB = new MShExternalDB();
            ExcelDna = new MSHExcelDna();
            CTP2 = null; CTPWndHwnd2 = -1; ModelPanel2 = null;
            CTP_AI = null; CTPWndHwnd_AI = -1; AIPanel = null;
            Globals.Factory = factory;
        }

        #region VSTO Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void Initialize()
        {
            base.Initialize();
            Application = GetHostItem<Excel.Application>(typeof(Excel.Application), "Application");
            Globals.ThisAddIn = this;

            System.Windows.Forms.Application.EnableVisualStyles();
            this.InitializeCachedData();
            this.InitializeControls();
            this.InitializeComponents();
            this.InitializeData();
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void FinishInitialization()
        {
            this.InternalStartup();
            this.OnStartup();
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void InitializeDataBindings()
        {
            this.BeginInitialization();
            this.BindToData();
            this.EndInitialization();
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeCachedData()
        {
            if (this.DataHost == null)
            {
                return;
            }
            if (this.DataHost.IsCacheInitialized)
            {
                this.DataHost.FillCachedData(this);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeData()
        {
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void BindToData()
        {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced), System.Diagnostics.DebuggerNonUserCode]
        private void StartCaching(string MemberName)
        {
            this.DataHost.StartCaching(this, MemberName);
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced), System.Diagnostics.DebuggerNonUserCode]
        private void StopCaching(string MemberName)
        {
            this.DataHost.StopCaching(this, MemberName);
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced), System.Diagnostics.DebuggerNonUserCode]
        private bool IsCached(string MemberName)
        {
            return this.DataHost.IsCached(this, MemberName);
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void BeginInitialization()
        {
            this.BeginInit();
            this.CustomTaskPanes.BeginInit();
            this.VstoSmartTags.BeginInit();
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void EndInitialization()
        {
            this.VstoSmartTags.EndInit();
            this.CustomTaskPanes.EndInit();
            this.EndInit();
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeControls()
        {
            this.CustomTaskPanes = Globals.Factory.CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
            this.VstoSmartTags = Globals.Factory.CreateSmartTagCollection(null, null, "VstoSmartTags", "VstoSmartTags", this);
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeComponents()
        {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced), System.Diagnostics.DebuggerNonUserCode]
        private bool NeedsFill(string MemberName)
        {
            return this.DataHost.NeedsFill(this, MemberName);
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            this.VstoSmartTags.Dispose();
            this.CustomTaskPanes.Dispose();
            base.OnShutdown();
        }

        #endregion
    }
}
