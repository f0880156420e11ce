using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.ZENVIVORepModel;
using Microsoft.Office.Tools.Ribbon;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using MShError = ElveBex.DraroTro.ZenviVoError;

namespace ElveBex.Tests
{
    /// <summary>
    /// The version jobs on a model whose area has a user dictionary (made by the program's
    /// table generator, as a new user's dictionaries are): the navigator's versions editor and "Подготовка расчетных
    /// модулей", the ribbon's "Сменить версию" and "Параметры версии".
    /// </summary>
    [Collection("ThisAddIn")]
    public class VersionJobsTests : IDisposable
    {
        private readonly ThisAddIn addIn = TestAddIn.Get();
        private readonly MShRibbon ribbon = Globals.Ribbons.MShRibbon;
        private readonly Form host = new Form(); // the host docks the task pane in Excel's window
        private ModelPanel2 panel;

        public VersionJobsTests()
        {
            Properties.Settings.Default.Role = addIn.ClntParameters.Role = "Modeller";
            Properties.Settings.Default.PathSpreadsheets = addIn.ClntParameters.PathSpreadsheets = Path.Combine(Path.GetTempPath(), "ElveBexBooks_" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            host.Controls.Clear();
            host.Dispose();
            foreach (Excel.Workbook wb in addIn.Application.Workbooks.Cast<Excel.Workbook>().ToList()) if (wb.FullName.Contains("ElveBexBooks_")) wb.Close(false);
        }

        /// <summary>
        /// A new repository with BOOK/SHEET/AREA, measure SALES and the user dictionary REG (values R1, R2) put on the
        /// area by "Определение справочников", saved; the navigator opened from the ribbon and version 1 "План 2027"
        /// made with its management toolbar.
        /// </summary>
        private void Version()
        {
            TestAddIn.WithNewRepository();
            Assert.Equal(0, addIn.RepositoryDev.Repository_ReLoad(out string err));
            MSHGeneralObjects general = addIn.RepositoryDev.Model.General;
            (MShDicValue sheet, MShDicValue area) = RepositoryTests.NewSheetWithArea(addIn.RepositoryDev);
            RepositoryTests.AddMeasure(addIn.RepositoryDev, sheet, area);
            MShDicValue dic = general.GnValueCreate(MSHGnTypes.UserDictionary, out MShError e, Properties.Settings.Default.DictionaryCode);
            Assert.True(e.ErrCode == 0, e.ErrMessage);
            Assert.Equal(0, general.GnValueEditDescription(new ZenviVoObject { ObjCode = dic.ValCode, ObjName = "Регионы", ObjFullName = "Регионы", FormulaIdent = "REG" }, out _).ErrCode);
            Assert.True(0 == general.SaveAllGnObjectsOpn(out err), err);
            dic = general.Values.Single(v => v.GetGnIdnt() == "REG");
            TestAddIn.Run(addIn.RepositoryDev, GeneralObjects.MShGnOperationsRegistrar.GetEditValuesOperationCode(), dic, "{'values':[{'ValCode':'R1'},{'ValCode':'R2'}]}");
            TestAddIn.Run(addIn.RepositoryDev, GeneralObjects.MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), general.Values.Single(v => v.GetGnIdnt() == "AREA"), "{'areaDictionaries':['" + dic.ValCode + "']}");
            Assert.True(0 == general.SaveAllGnObjectsOpn(out err), err);

            TestAddIn.PurgePendingOperations(); // saved with the model above
            TestAddIn.ResetTaskPanes(addIn);
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => ribbon.ModPanelButton.PerformClick()));
            host.Controls.Add(panel = addIn.ModelPanel2);
            host.Show();
            TestAddIn.Field<TabControl>(panel, "ModelPanelTabControl").SelectedTab = TestAddIn.Field<TabPage>(panel, "ManagmentTabPage");
            TestAddIn.Field<ToolStripButton>(panel, "NewVersionToolStripButton").PerformClick();
            TestAddIn.Field<TextBox>(panel, "VersionNameTextBox").Text = "План 2027";
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => TestAddIn.Field<ToolStripButton>(panel, "NewVersionToolStripButton").PerformClick()));
        }

        /// <summary>The version's workbook made by "Подготовка расчетных модулей" → "Создать", active.</summary>
        private Excel.Workbook Workbook()
        {
            Version();
            TestAddIn.Field<RadioButton>(panel, "FileCreateRadioButton").Checked = true;
            ListViewItem file = Assert.Single(TestAddIn.Field<ListView>(panel, "FilesListView").Items.Cast<ListViewItem>());
            Assert.Equal(("BOOK_1.xlsx", "Файл не создан"), (file.SubItems[3].Text, file.SubItems[2].Text));
            file.Checked = true;
            Assert.Equal(new[] { "Подтверждение|Создать файлы: BOOK_1.xlsx?", "Сообщение|Создано 1 файлов успешно!" },
                TestAddIn.Driving(DialogResult.Yes, () => TestAddIn.Field<Button>(panel, "ExecuteButton").PerformClick()));
            return addIn.Application.ActiveWorkbook;
        }

        /// <summary>The texts of the sheet's first columns, row by row.</summary>
        private static List<string> Cells(Excel.Worksheet ws) =>
            Enumerable.Range(1, 4).Select(r => string.Join("|", Enumerable.Range(1, 3).Select(c => Convert.ToString(ws.Cells[r, c].Value2)))).ToList();

        [Fact]
        public void CreatedWorkbook_IsSavedAndShowsTheValuesOfTheAreasDictionary()
        {
            Excel.Workbook wb = Workbook();
            Assert.Equal(Path.Combine(Properties.Settings.Default.PathSpreadsheets, "1", "BOOK_1.xlsx"), wb.FullName);
            Assert.True(File.Exists(wb.FullName));
            // the measure's code and the regions, one row each (the dictionaries' default displayed field: the code)
            Assert.Equal(new[] { "||", "1|R1|", "1|R2|", "||" }, Cells(wb.Sheets["SHEET"]));
        }

        [Fact]
        public void SavedWorkbook_StaysOpenForTheNextFileJob()
        {
            Excel.Workbook wb = Workbook();
            // "Сохранить", then "Синхронизировать" on the same, still open file
            void Execute(string mode, params string[] expected)
            {
                TestAddIn.Field<RadioButton>(panel, mode).Checked = true;
                Assert.Single(TestAddIn.Field<ListView>(panel, "FilesListView").Items.Cast<ListViewItem>()).Checked = true;
                Assert.Equal(expected, TestAddIn.Driving(DialogResult.Yes, () => TestAddIn.Field<Button>(panel, "ExecuteButton").PerformClick()));
            }
            Execute("FileSaveRadioButton");
            Assert.Same(wb, addIn.Application.Workbooks["BOOK_1.xlsx"]);
            Execute("FileSyncRadioButton", "Подтверждение|Синхронизировать описание модели в файлах: BOOK_1.xlsx?", "Сообщение|Синхронизация файлов выполнена успешно!");
        }

        [Fact]
        public void VersionParameter_NotSavedIntoTheBook_IsShownAsAnError()
        {
            Excel.Workbook wb = Workbook();
            // parameter 2 (a date) made editable and the book synchronised, as in the test above
            TestAddIn.Driving(DialogResult.OK, () => typeof(ZENVIVONavigator.Versions.VersionParametersUserControl).GetMethod("StructureConstructorLabel_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(TestAddIn.Field<ZENVIVONavigator.Versions.VersionParametersUserControl>(panel, "VersionParametersUserControl"), new object[] { null, EventArgs.Empty }), f =>
                {
                    TestAddIn.Field<DataGridView>(f, "ParametersDataGridView").Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[0].Value) == "Par2").Cells[4].Value = "2";
                    WorkbookJobsTests.Ok(f);
                });
            TestAddIn.Driving(DialogResult.Yes, () => ribbon.SyncButton.PerformClick());
            // saved under another name in Excel ("Сохранить как"), then the parameter edited from "Параметры версии"
            wb.SaveAs(Path.Combine(Path.GetDirectoryName(wb.FullName), "BOOK_1_copy.xlsx"));
            List<string> shown = TestAddIn.Driving(DialogResult.No, () => ribbon.VerEdParametersMenu.Items.OfType<RibbonButton>().Last().PerformClick(), f =>
            {
                DateTimePicker picker = TestAddIn.Field<DateTimePicker>(f, "ValueDateTimePicker");
                picker.Checked = true;
                picker.Value = new DateTime(2027, 3, 31);
                TestAddIn.Field<Button>(f, "OkButton").PerformClick();
            });
            Assert.Equal(2, shown.Count);
            Assert.StartsWith("Ошибка 9018|Ошибка сохранения описания книги: ", shown[0]);
            Assert.StartsWith("Подтверждение|Значение параметра", shown[1]);
        }

        [Fact]
        public void VersionsEditor_RenamesTheVersion()
        {
            Version();
            List<string> shown = TestAddIn.Driving(DialogResult.OK, () => TestAddIn.Field<ToolStripButton>(panel, "VersionEditorToolStripButton").PerformClick(), f =>
            {
                Button ok = TestAddIn.Field<Button>(f, "OkButton");
                List<DataGridViewCell> names = TestAddIn.Field<DataGridView>(f, "VersionsDataGridView").Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1]).ToList(); // versions 0 and 1
                names[0].Value = "Факт";
                names[1].Value = ""; // an emptied name is refused as for a new version, the editor stays open, the row before it not applied
                ok.PerformClick();
                Assert.Equal((DialogResult.None, "Базовая версия"), (f.DialogResult, ((MShDicValue)names[0].OwningRow.Tag).ValName));
                names[0].Value = "Базовая версия";
                names[1].Value = "План 2028";
                WorkbookJobsTests.Ok(f);
            });
            Assert.Equal(new[] { "Ошибка 7007|Введите наименование версии 1!" }, shown);
            // the version list read again from the repository: the name table and the version's parameters (its JSON)
            Assert.Equal(0, addIn.RepositoryAdmin.Versions.VersionsLoad("RUS", out string err));
            MShDicValue version = addIn.RepositoryAdmin.Versions.Values.Single(v => v.ValCode == "1");
            Assert.Equal(("План 2028", "План 2028"), (version.ValName, (string)version.AttrVals[0]));
            // the development version's dictionaries (REG among them) read for the management tab
            ToolStripComboBox versions = TestAddIn.Field<ToolStripComboBox>(panel, "VersionStripComboBox");
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => versions.SelectedItem = versions.Items.Cast<MShDicValue>().Single(v => v.ValCode == "0")));
            Assert.Equal("0", addIn.RepositoryAdmin.VerCodeLoaded);
        }

        [Fact]
        public void ChangeVersion_NewWorkbook_IsMadeFromTheOpenBook()
        {
            Excel.Workbook wb = Workbook();
            int books = addIn.Application.Workbooks.Cast<Excel.Workbook>().Count();
            List<string> shown = TestAddIn.Driving(DialogResult.OK, () => ribbon.ChangeVersionMenu.Items.OfType<RibbonButton>().Single(b => b.Label == "Новая книга").PerformClick(), f =>
            {
                ListBox list = TestAddIn.Field<ListBox>(f, "VersionsListBox");
                list.SelectedItem = list.Items.Cast<object>().Single(i => i.ToString() == "Базовая версия");
                TestAddIn.Field<Button>(f, "OkButton").PerformClick();
            });
            Assert.Equal(new[] { "Сообщение|Новая книга для версии 'Базовая версия' создана успешно!" }, shown);
            // the book itself saved under the version's name and filled again, no other book made
            Assert.Same(wb, addIn.Application.ActiveWorkbook);
            Assert.Equal(Path.Combine(Properties.Settings.Default.PathSpreadsheets, "0", "BOOK_0.xlsx"), wb.FullName);
            Assert.True(new FileInfo(wb.FullName).Length > 0);
            Assert.Equal(books, addIn.Application.Workbooks.Cast<Excel.Workbook>().Count());
            Assert.Equal("Базовая версия", ribbon.VValueLabel.Label);
            Assert.Equal(new[] { "||", "1|R1|", "1|R2|", "||" }, Cells(wb.Sheets["SHEET"]));
        }

        [Fact]
        public void VersionParameters_EditsTheClickedParameter_AndShowsDates()
        {
            Excel.Workbook wb = Workbook();
            // "Состав" of the general parameters: parameter 2 (a date) editable, parameter 1 before it left inactive
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => typeof(ZENVIVONavigator.Versions.VersionParametersUserControl).GetMethod("StructureConstructorLabel_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(TestAddIn.Field<ZENVIVONavigator.Versions.VersionParametersUserControl>(panel, "VersionParametersUserControl"), new object[] { null, EventArgs.Empty }), f =>
                {
                    TestAddIn.Field<DataGridView>(f, "ParametersDataGridView").Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[0].Value) == "Par2").Cells[4].Value = "2";
                    WorkbookJobsTests.Ok(f);
                }));
            Assert.Equal(new[] { "Подтверждение|Установить связь с репозиторием и сихронизировать структуру данных?", "Сообщение|Синхронизация файла произведена успешно!" },
                TestAddIn.Driving(DialogResult.Yes, () => ribbon.SyncButton.PerformClick()));
            MShDicValue version = addIn.ActiveWrkBook.WrkBook.Model.Vers;
            string Date(object oa) => DateTime.FromOADate(Convert.ToDouble(oa)).ToString("dd/MM/yyyy");
            List<string> Menu() => ribbon.VerEdParametersMenu.Items.Select(i => i.Label).ToList();
            Assert.Equal(new[] { "Наименование версии: План 2027", "Дата учета изменений: " + Date(version.AttrVals[1]), ">Параметр 2 (дата): <" }, Menu());

            var day = new DateTime(2027, 3, 31);
            List<string> shown = TestAddIn.Driving(DialogResult.No, () => ribbon.VerEdParametersMenu.Items.OfType<RibbonButton>().Last().PerformClick(), f =>
            {
                Assert.Equal("Параметр 2 (дата)", f.Controls.OfType<Label>().Single().Text);
                DateTimePicker picker = TestAddIn.Field<DateTimePicker>(f, "ValueDateTimePicker");
                picker.Checked = true;
                picker.Value = day;
                TestAddIn.Field<Button>(f, "OkButton").PerformClick();
            });
            Assert.Equal(new[] { "Подтверждение|Значение параметра 'Параметр 2 (дата)' изменено успешно. Пересоздать книгу?" }, shown);
            Assert.Equal(new object[] { null, day }, version.AttrVals.Skip(2).Take(2));
            Assert.Equal(">Параметр 2 (дата): " + day.ToString("dd/MM/yyyy") + "<", Menu().Last());
        }
    }
}
