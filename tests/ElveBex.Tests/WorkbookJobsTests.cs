using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using MSHRepository = ElveBex.DraroTro.ZENVIVORepository;
using MShSheet = ElveBex.DraroTro.ZenviVoSheet;
using MShError = ElveBex.DraroTro.ZenviVoError;

namespace ElveBex.Tests
{
    /// <summary>
    /// The jobs of a model workbook (jobs.md §4 D, E), started from the ribbon, the Excel events and the navigator.
    /// The program's message boxes are answered by the test (they run their own modal loop, in which a timer ticks).
    /// </summary>
    [Collection("ThisAddIn")]
    public class WorkbookJobsTests : IDisposable
    {
        /// <summary>Runs act, answering every message box it shows with answer; returns "caption|text" of each.</summary>
        internal static List<string> Answering(DialogResult answer, Action act)
        {
            var shown = new List<string>();
            var timer = new Timer { Interval = 30 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToList())
                {
                    object text = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(f);
                    shown.Add(f.Text + "|" + text);
                    f.DialogResult = answer;
                }
            };
            timer.Start();
            try { act(); }
            finally { timer.Dispose(); }
            return shown;
        }

        private readonly ThisAddIn addIn = TestAddIn.Get();
        private readonly MShRibbon ribbon = Globals.Ribbons.MShRibbon;
        private readonly string role = Properties.Settings.Default.Role, books = Properties.Settings.Default.PathSpreadsheets, exchange = Properties.Settings.Default.PathExchange;

        public WorkbookJobsTests()
        {
            // a user of the workbooks: the ribbon shows the workbook groups to the three roles
            Properties.Settings.Default.Role = addIn.ClntParameters.Role = "SuperUser";
            Properties.Settings.Default.PathSpreadsheets = Path.Combine(Path.GetTempPath(), "ElveBexBooks_" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            addIn.ClntParameters.DBConParameters.RemoveAll(c => c.DBCode != null && c.DBCode.StartsWith("MSHDataStorage_ElveBexRepo_"));
            addIn.RepositoryDev.Storage.DBCode = null;
            Properties.Settings.Default.Role = addIn.ClntParameters.Role = role;
            Properties.Settings.Default.PathSpreadsheets = books;
            Properties.Settings.Default.PathExchange = exchange;
            foreach (Excel.Workbook wb in addIn.Application.Workbooks.Cast<Excel.Workbook>().ToList()) if (wb.FullName.Contains("ElveBexBooks_")) wb.Close(false);
        }

        /// <summary>A new repository with version 1 of the model of RepositoryTests.NewSheetWithArea.</summary>
        private MShDicValue WithVersion()
        {
            TestAddIn.WithNewRepository();
            MSHRepository repo = addIn.RepositoryDev;
            Assert.Equal(0, repo.Repository_ReLoad(out string err));
            (MShDicValue sheet, MShDicValue area) = RepositoryTests.NewSheetWithArea(repo);
            // measure SALES of the area, as the measures editor adds it (RepositoryTests)
            repo.Model.Measures.Values.Add(new MShDicValue
            {
                ValCode = addIn.GetTemporySequenceForObject().ToString(), ValName = "Продажи", State = 1, HierLinks = new (bool, string, long)[0],
                AttrVals = new object[] { "Продажи", "Продажи, тыс.", area.ValCode, sheet.ValCode, "BOOK", "SHEET", "SALES", "DOUBLE", 10L, "тыс.", null }
            });
            repo.Model.General.UpdateStatuses.SetUpdate(area.ValCode, MSHUpdateObject.Measures);
            // the measures shown by their codes, as the area's "displayed fields" operation sets them
            Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(), area, "{'dicFields':{'Item1':'" + Properties.Settings.Default.MeasuresCode + "','Item2':[{'FieldType':'CODE'}]}}");
            MSHGeneralObjects general = repo.Model.General;
            Assert.True(0 == general.SaveAllGnObjectsOpn(out err), err);
            MSHVersions versions = addIn.RepositoryAdmin.Versions;
            Assert.Equal(0, versions.VersionsLoad("RUS", out err));
            var version = new MShDicValue { ValName = "План 2027", State = 1, AttrVals = new object[15], HierLinks = new (bool, string, long)[0] };
            version.AttrVals[0] = version.ValName;
            MSHVersions saving = versions.Clone();
            saving.Values = new List<MShDicValue> { version };
            Assert.True(0 == saving.VersionsSaveOpn(null, out err), err);
            Assert.True(0 == versions.CopyDevModelToVersion(version, out err), err);
            Assert.Equal(0, versions.VersionsLoad("RUS", out err));
            return versions.Values.Single(v => v.ValCode == "1");
        }

        /// <summary>The workbook BOOK_1 of version 1, created as the navigator's "Создать" creates it (job 17), active.</summary>
        private Excel.Workbook ModelWorkbook(bool withStorage = false)
        {
            WithVersion();
            // the results storage: a SQLite file beside the repository, as the storage manager makes it
            if (withStorage) Assert.True(0 == addIn.RepositoryDev.Storage.CreateSQLiteStorageConnection(out string serr), serr);
            Assert.True(0 == addIn.RepositoryAdmin.ModelLoad("1", "RUS", out string err, true), err);
            MShDicValue book = addIn.RepositoryAdmin.Model.General.Values.Single(v => v.GetGnIdnt() == "BOOK");
            int i = 0;
            List<string> shown = Answering(DialogResult.OK, () => i = addIn.WorkBooks.CreateWorkBooks(addIn.RepositoryAdmin, new List<(MShDicValue, MShDicValue)> { (book, null) }, out err));
            Assert.True(i == 0, i + " " + err + string.Join(";", shown));
            return addIn.Application.ActiveWorkbook;
        }

        private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(o);

        [Fact]
        public void Job17_NavigatorCreatesTheVersionsWorkbookFiles()
        {
            MShDicValue version = WithVersion();
            ribbon.ModPanelButton.PerformClick();
            ZENVIVORepModel.ModelPanel2 panel = addIn.ModelPanel2;
            using (var pane = new Form()) // the host docks the task pane in Excel's window
            {
            pane.Controls.Add(panel);
            pane.Show();
            Field<TabControl>(panel, "ModelPanelTabControl").SelectedTab = Field<TabPage>(panel, "ManagmentTabPage");
            Field<ToolStripComboBox>(panel, "VersionStripComboBox").SelectedItem = Field<ToolStripComboBox>(panel, "VersionStripComboBox").Items.Cast<MShDicValue>().Single(v => v.ValCode == "1");
            Field<RadioButton>(panel, "FileCreateRadioButton").Checked = true;
            ListView files = Field<ListView>(panel, "FilesListView");
            ListViewItem file = Assert.Single(files.Items.Cast<ListViewItem>());
            Assert.Equal(("BOOK_1.xlsx", "Файл не создан"), (file.SubItems[3].Text, file.SubItems[2].Text));
            file.Checked = true;

            List<string> shown = Answering(DialogResult.Yes, () => Field<Button>(panel, "ExecuteButton").PerformClick());

            Assert.Equal(new[] { "Подтверждение|Создать файлы: BOOK_1.xlsx?", "Сообщение|Создано 1 файлов успешно!" }, shown);
            Excel.Workbook wb = addIn.Application.ActiveWorkbook;
            Assert.Equal(Path.Combine(Properties.Settings.Default.PathSpreadsheets, "1", "BOOK_1.xlsx"), wb.FullName);
            Assert.True(File.Exists(wb.FullName));
            Assert.NotNull(wb.Sheets["SHEET"]);
            }
        }

        [Fact]
        public void Job21_ActivatingAModelWorkbook_SetsRibbonAndActiveSheet()
        {
            Excel.Workbook model = ModelWorkbook();
            Excel.Workbook plain = addIn.Application.Workbooks.Add();
            Assert.False(ribbon.LayoutGroup.Visible);
            Assert.Null(addIn.ActiveWrkBook.WrkBook);

            model.Activate();
            Assert.True(ribbon.LayoutGroup.Visible && ribbon.DataGroup.Visible && ribbon.DocumentGroup.Visible);
            Assert.Equal("План 2027", ribbon.VValueLabel.Label);
            Assert.Equal("BOOK", addIn.ActiveWrkBook.WrkBook.Model.GetGnIdntByCode(addIn.ActiveWrkBook.WrkBook.WrkBookCode));
            ((Excel.Worksheet)model.Sheets["SHEET"]).Activate();
            MShArea area = Assert.Single(addIn.ActiveSheet.Sheet.Areas);
            Assert.Equal("AREA", area.FormulaIdent);
            // the area keeps its dictionaries (the measures on X) in the workbook made from the version
            Assert.Equal(Properties.Settings.Default.MeasuresCode, Assert.Single(area.AxisX.Dics).Selection.DicCode);
            plain.Close(false);
        }
    
        [Fact]
        public void Job24_RefreshMenu_RebuildsSheetAndWorkbook()
        {
            Excel.Workbook wb = ModelWorkbook();
            ((Excel.Worksheet)wb.Sheets["SHEET"]).Activate();
            Assert.Equal(new[] { "Подтверждение|Пересоздать структуру данных листа?", "Сообщение|Пересоздание структуры листа выполнено успешно!" },
                Answering(DialogResult.Yes, () => ribbon.RefreshMenu.Items.OfType<Microsoft.Office.Tools.Ribbon.RibbonButton>().Single(b => b.Label == "Лист").PerformClick()));
            Assert.Equal(new[] { "Подтверждение|Пересоздать структуру листов книги?", "Сообщение|Пересоздание структуры листов книги выполнено успешно!" },
                Answering(DialogResult.Yes, () => ribbon.RefreshMenu.Items.OfType<Microsoft.Office.Tools.Ribbon.RibbonButton>().Single(b => b.Label == "Книга").PerformClick()));
            Assert.Equal("AREA", Assert.Single(addIn.ActiveSheet.Sheet.Areas).FormulaIdent);
        }

        [Fact]
        public void Job25_SyncButton_RebuildsTheWorkbookFromTheRepository()
        {
            Excel.Workbook wb = ModelWorkbook();
            Assert.Equal(new[] { "Подтверждение|Установить связь с репозиторием и сихронизировать структуру данных?", "Сообщение|Синхронизация файла произведена успешно!" },
                Answering(DialogResult.Yes, () => ribbon.SyncButton.PerformClick()));
            Assert.Same(wb, addIn.ActiveWrkBook.GetExclWorkBook());
            Assert.NotNull(wb.Sheets["SHEET"]);
        }

        [Fact]
        public void Job28_CopyLoadMenu_ChecksTheExchangeFolder()
        {
            ModelWorkbook();
            Properties.Settings.Default.PathExchange = Path.Combine(Properties.Settings.Default.PathSpreadsheets, "EXCHANGE");
            Directory.CreateDirectory(Properties.Settings.Default.PathExchange);
            Assert.Equal(new[] { "Сообщение|Нет поступления данных" },
                Answering(DialogResult.OK, () => ribbon.CopyLoadMenu.Items.OfType<Microsoft.Office.Tools.Ribbon.RibbonButton>().Single(b => b.Label == "Проверить поступление данных").PerformClick()));
        }
    
        private static void Run(MSHRepository repo, string code, MShDicValue target, string input)
        {
            var manager = new GeneralObjects.MShOperationManager(repo.registryOperations, null, repo);
            GeneralObjects.MShOperationResult r = manager.StartFromAi(code, new GeneralObjects.MShOperationTarget { ObjectType = GeneralObjects.MShGnOperationsRegistrar.GetObjectTypeKey((MSHGnTypes)target.GetGnType()), ObjectId = target.ValCode }, input);
            Assert.True(r.Success, code + ": " + r.ErrorText);
        }

        [Fact]
        public void Job30_RightClickInTheArea_FillsTheCellMenu()
        {
            Excel.Workbook wb = ModelWorkbook();
            Excel.Worksheet ws = wb.Sheets["SHEET"];
            ws.Activate();
            Microsoft.Office.Core.CommandBar menu = addIn.Application.CommandBars["Cell"];
            List<string> Menu() => menu.Controls.Cast<Microsoft.Office.Core.CommandBarControl>().Select(c => c.Caption + (c.Enabled ? "" : " (-)")).ToList();

            Assert.Equal("1", Convert.ToString(ws.Cells[2, 1].Value2)); // the header: the measure's code
            Assert.False(addIn.Application.RaiseSheetBeforeRightClick(ws.Cells[2, 1]));
            // the measures can't get new values: the items are there, disabled
            Assert.Equal(new[] { "Добавить значение справочника (-)", "Изменить / удалить значения справочника (-)" }, Menu());
            addIn.Application.RaiseSheetBeforeRightClick(ws.Cells[2, 2]);
            Assert.Equal(new[] { "Копировать идентификатор ячейки", "Копировать функцию GetAETVal" }, Menu());
            Assert.Same(ws, addIn.TargetCell.Worksheet);
            addIn.Application.RaiseSheetBeforeRightClick(ws.Cells[9, 9]);
            Assert.Empty(Menu());
        }
    
        [Fact]
        public void Job31_32_ExportToStorage_ThenImportBack()
        {
            Excel.Workbook wb = ModelWorkbook(true);
            Assert.True(ribbon.ReportingGroup.Visible);
            Excel.Worksheet ws = wb.Sheets["SHEET"];
            ws.Activate();
            ws.Cells[2, 2].Value2 = 12.5;
            Assert.Equal(new[] { "Сообщение|Данные выгружены в хранилище расчетов успешно" }, Answering(DialogResult.OK, () => ribbon.DtExportButton.PerformClick()));

            ws.Cells[2, 2].Value2 = null;
            Assert.Equal(new[] { "Подтверждение|Загрузить данные из хранилища (существующие данные будут затерты)?", "Сообщение|Данные загружены из хранилища успешно" },
                Answering(DialogResult.Yes, () => ribbon.ImpDataButton.PerformClick()));
            Assert.Equal(12.5, Convert.ToDouble(ws.Cells[2, 2].Value2));
        }
    }
}
