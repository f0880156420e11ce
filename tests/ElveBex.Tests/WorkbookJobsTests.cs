using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using Xunit;
using static ElveBex.Tests.TestAddIn;
using Excel = Microsoft.Office.Interop.Excel;
using MSHRepository = ElveBex.DraroTro.ZENVIVORepository;
using MShSheet = ElveBex.DraroTro.ZenviVoSheet;
using MShError = ElveBex.DraroTro.ZenviVoError;

namespace ElveBex.Tests
{
    /// <summary>
    /// The jobs of a model workbook, started from the ribbon, the Excel events and the navigator.
    /// The program's message boxes are answered by the test (they run their own modal loop, in which a timer ticks).
    /// </summary>
    [Collection("ThisAddIn")]
    public class WorkbookJobsTests : IDisposable
    {
        internal static T F<T>(Control owner, string name) where T : Control => (T)owner.Controls.Find(name, true).Single();

        /// <summary>The dialog's OK as a user reaches it: its AcceptButton (else its OkButton), shown inside the window.</summary>
        internal static void Ok(Form f)
        {
            Control ok = (Control)f.AcceptButton ?? F<Button>(f, "OkButton");
            var at = f.RectangleToClient(ok.RectangleToScreen(ok.ClientRectangle));
            Assert.True(f.ClientRectangle.Contains(at), f.GetType().Name + ": OK at " + at + " outside " + f.ClientRectangle);
            ((IButtonControl)ok).PerformClick();
        }

        /// <summary>In the scenario dialog of an export: a new scenario named name added and chosen.</summary>
        private static Action<Form> NewScenario(string name) => f =>
        {
            F<TextBox>(f, "NewScenTextBox").Text = name;
            F<Button>(f, "AddButton").PerformClick();
            Ok(f);
        };

        /// <summary>Runs sql on the storage of the active model workbook; a query's rows as "a|b;c|d".</summary>
        private string Storage(string sql)
        {
            Assert.Equal(0, addIn.TryGetStorage(addIn.ActiveWrkBook.WrkBook, out MSHData.MSHStorage storage, out string err));
            using (addIn.ExternalDB.OpenDB(storage.DBCode, null, out int rc, out err))
            {
                Assert.True(rc == 0, err);
                System.Data.DataSet rows = null;
                rc = sql.StartsWith("select") ? addIn.ExternalDB.GetSqlTableSet(storage.DBCode, sql, "T", out rows, out err) : addIn.ExternalDB.RunSQL(storage.DBCode, sql, out err);
                addIn.ExternalDB.CloseDB(storage.DBCode, ref err);
                Assert.True(rc == 0, err);
                return rows == null ? null : string.Join(";", rows.Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)))));
            }
        }

        private readonly ThisAddIn addIn = TestAddIn.Get();
        private readonly MShRibbon ribbon = Globals.Ribbons.MShRibbon;
        private readonly string role = Properties.Settings.Default.Role, books = Properties.Settings.Default.PathSpreadsheets, exchange = Properties.Settings.Default.PathExchange;

        public WorkbookJobsTests()
        {
            // a user of the workbooks: the ribbon shows the workbook groups to the three roles
            Properties.Settings.Default.Role = addIn.ClntParameters.Role = "SuperUser";
            // (the client parameters too: the program saves them into the settings)
            Properties.Settings.Default.PathSpreadsheets = addIn.ClntParameters.PathSpreadsheets = Path.Combine(Path.GetTempPath(), "ElveBexBooks_" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            addIn.ClntParameters.DBConParameters.RemoveAll(c => c.DBCode != null && c.DBCode.StartsWith("MSHDataStorage_ElveBexRepo_"));
            addIn.RepositoryDev.Storage.DBCode = addIn.RepositoryAdmin.Storage.DBCode = null;
            Properties.Settings.Default.Role = addIn.ClntParameters.Role = role;
            Properties.Settings.Default.PathSpreadsheets = addIn.ClntParameters.PathSpreadsheets = books;
            Properties.Settings.Default.PathExchange = exchange;
            foreach (Excel.Workbook wb in addIn.Application.Workbooks.Cast<Excel.Workbook>().ToList()) if (wb.FullName.Contains("ElveBexBooks_")) wb.Close(false);
        }

        /// <summary>
        /// A user dictionary REG (its tables made by the program) with hierarchy REGH: N (children N1, N2), S;
        /// made, filled and saved as the navigator's operations do it. Returns the dictionary and the hierarchy codes.
        /// </summary>
        internal static (string Dic, string Hier) Regions(MSHRepository repo)
        {
            MSHGeneralObjects general = repo.Model.General;
            MShDicValue dic = general.GnValueCreate(MSHGnTypes.UserDictionary, out MShError e, Properties.Settings.Default.DictionaryCode);
            MShDicValue hier = general.GnValueCreate(MSHGnTypes.UserHierarchy, out e, dic.ValCode);
            foreach ((MShDicValue v, string name) in new[] { (dic, "REG"), (hier, "REGH") })
            {
                general.UpdateStatuses.SetUpdate(v.ValCode, MSHUpdateObject.GeneralObject);
                Assert.Equal(0, general.GnValueEditDescription(new ZenviVoObject { ObjCode = v.ValCode, ObjName = name, ObjFullName = name, FormulaIdent = name }, out _).ErrCode);
            }
            Assert.True(0 == general.SaveAllGnObjectsOpn(out string err), err);
            Assert.Equal(0, repo.Repository_ReLoad(out err));
            dic = repo.Model.General.Values.Single(v => v.GetGnIdnt() == "REG");
            string h = repo.Model.Dictionaries[dic.ValCode].HierList.Single().ObjCode;
            string Val(string code, string parent, int sort) => "{'valCode':'" + code + "','valName':'" + code + "','hierarchies':{'" + h + "':{'isIncluded':true,'parentCode':" + (parent == null ? "null" : "'" + parent + "'") + ",'sortNumber':" + sort + "}}}";
            Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditValuesOperationCode(), dic, "{'values':[" + Val("N", null, 1) + "," + Val("N1", "N", 2) + "," + Val("N2", "N", 3) + "," + Val("S", null, 4) + "]}");
            Assert.True(0 == repo.Model.General.SaveAllGnObjectsOpn(out err), err);
            Assert.Equal(0, repo.Repository_ReLoad(out err));
            return (dic.ValCode, h);
        }

        /// <summary>A new repository with version 1 of the model of RepositoryTests.NewSheetWithArea.</summary>
        private MShDicValue WithVersion(string task = null, bool copy = false, bool report = false, bool dims = false, bool regions = false, bool rebuild = false)
        {
            TestAddIn.WithNewRepository();
            MSHRepository repo = addIn.RepositoryDev;
            Assert.Equal(0, repo.Repository_ReLoad(out string err));
            // with copy the model is made with the navigator open: its "Сохранить все" saves it (see below)
            Form pane = copy ? new Form() : null; // the host docks the task pane in Excel's window
            if (copy)
            {
                ResetTaskPanes(addIn);
                Assert.Empty(Driving(DialogResult.OK, () => ribbon.ModPanelButton.PerformClick()));
                pane.Controls.Add(addIn.ModelPanel2);
                pane.Show();
            }
            (string reg, string regh) = regions ? Regions(repo) : (null, null);
            (MShDicValue sheet, MShDicValue area) = RepositoryTests.NewSheetWithArea(repo);
            if (dims)
            {
                // dictionary DEPT (D1, D2) across the area, as the navigator makes it (its tables made by the program)
                MShDicValue dic = repo.Model.General.GnValueCreate(MSHGnTypes.UserDictionary, out MShError de, Properties.Settings.Default.DictionaryCode);
                Assert.Equal(0, repo.Model.General.GnValueEditDescription(new ZenviVoObject { ObjCode = dic.ValCode, ObjName = "Отделы", ObjFullName = "Отделы", FormulaIdent = "DEPT" }, out _).ErrCode);
                Assert.True(0 == repo.Model.General.SaveAllGnObjectsOpn(out err), err);
                Assert.Equal(0, repo.Repository_ReLoad(out err));
                MShDicValue Gn(string idnt) => repo.Model.General.Values.Single(v => v.GetGnIdnt() == idnt);
                (sheet, area, dic) = (Gn("SHEET"), Gn("AREA"), Gn("DEPT"));
                Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditValuesOperationCode(), dic, "{'values':[{'valCode':'D1','valName':'Продажи'},{'valCode':'D2','valName':'Офис'}]}");
                Assert.True(0 == repo.Model.General.SaveAllGnObjectsOpn(out err), err);
                Assert.True(0 == addIn.Loader.LoadSheetOpn2(repo, sheet.ValCode, out MShSheet _, out err), err);
                Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), area, "{'areaDictionaries':['" + dic.ValCode + "']}");
                if (task == null) // (with the task DEPT stays down the rows beside the measures, where the area puts it)
                    Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode(), area, "{'areaDictionaryMove':{'Item1':false,'Item2':'" + dic.ValCode + "','Item3':null}}");
                Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(), area, "{'dicFields':{'Item1':'" + dic.ValCode + "','Item2':[{'FieldType':'CODE'}]}}");
            }
            // measures of an area, as the measures editor adds them (RepositoryTests)
            void Measures(MShDicValue a, MShDicValue sh, string book, params string[] idnts)
            {
                foreach (string idnt in idnts) RepositoryTests.AddMeasure(repo, sh, a, idnt, idnt, book);
            }
            Measures(area, sheet, "BOOK", "SALES", "COSTS");
            // the sheet made anew on each refresh (its "RebuildSheet")
            if (rebuild) Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditPropertiesOperationCode(MSHGnTypes.Worksheet), sheet, "{'objectProperties':{'RebuildSheet':true}}");
            // the measures shown by their codes, as the area's "displayed fields" operation sets them
            Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(), area, "{'dicFields':{'Item1':'" + Properties.Settings.Default.MeasuresCode + "','Item2':[{'FieldType':'CODE'}]}}");
            MSHGeneralObjects general = repo.Model.General;
            // a task with one action, made as the navigator makes them
            MShDicValue NewTask(string name, MSHGnTypes kind, out MShDicValue action)
            {
                MShDicValue t = general.GnValueCreate(MSHGnTypes.Task, out MShError te, Properties.Settings.Default.TaskCode);
                Assert.True(te.ErrCode == 0, te.ErrMessage);
                action = general.GnValueCreate(kind, out te, t.ValCode);
                Assert.True(te.ErrCode == 0, te.ErrMessage);
                Assert.Equal(0, general.GnValueEditDescription(new ZenviVoObject { ObjCode = t.ValCode, ObjName = name, ObjFullName = name, FormulaIdent = "T" + t.ValCode }, out _).ErrCode);
                return t;
            }
            string sales = repo.Model.Measures.Values.Single(m => m.ValName == "SALES").ValCode;
            if (task != null)
            {
                // "Выгрузка продаж": SALES written into the text file task; the sheet runs it too (its "RunList")
                MShDicValue tsk = NewTask("Выгрузка продаж", MSHGnTypes.FileExport, out MShDicValue export);
                Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditPropertiesOperationCode(MSHGnTypes.FileExport), export,
                    "{'objectProperties':{'OutFile':'" + task.Replace("\\", "/") + "','FlDataFormat':'CSV','TxtEncoding':'utf-8'}}");
                Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.FileExport), export,
                    "{'mapping':{'isMeasMapping':true,'measureMappings':[{'areaCode':'" + area.ValCode + "','measureCode':'" + sales + "','measureIdnt':'SALES','fieldName':'SALES'}]" + (dims ? ",'dimensions':[{'dictionaryCode':'" + general.Values.Single(v => v.GetGnIdnt() == "DEPT").ValCode + "','fieldName':'DEPT'}]" : "") + "}}");
                Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditPropertiesOperationCode(MSHGnTypes.Worksheet), sheet, "{'objectProperties':{'RunList':['" + tsk.ValCode + "']}}");
            }
            if (copy)
            {
                // workbook BOOK2 (sheet SHEET2, area AREA2 with measures SALES2, COSTS2) and dictionary DEPT, new too, down the rows of AREA and AREA2
                MShDicValue book2 = general.GnValueCreate(MSHGnTypes.Workbook, out MShError ce), sheet2 = general.GnValueCreate(MSHGnTypes.Worksheet, out ce, book2.ValCode),
                    area2 = general.GnValueCreate(MSHGnTypes.Area, out ce, sheet2.ValCode), dept = general.GnValueCreate(MSHGnTypes.UserDictionary, out ce, Properties.Settings.Default.DictionaryCode);
                general.UpdateStatuses.SetUpdate(area2.ValCode, MSHUpdateObject.GeneralObject, MSHUpdateObject.AreaParameters, MSHUpdateObject.AreaDictionaries, MSHUpdateObject.Measures);
                general.UpdateStatuses.SetUpdate(dept.ValCode, MSHUpdateObject.GeneralObject);
                foreach ((MShDicValue v, string name) in new[] { (book2, "BOOK2"), (sheet2, "SHEET2"), (area2, "AREA2"), (dept, "DEPT") })
                    Assert.Equal(0, general.GnValueEditDescription(new ZenviVoObject { ObjCode = v.ValCode, ObjName = name, ObjFullName = name, FormulaIdent = name }, out _).ErrCode);
                Measures(area2, sheet2, "BOOK2", "SALES2", "COSTS2");
                foreach (MShDicValue a in new[] { area, area2 })
                {
                    Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), a, "{'areaDictionaries':['" + dept.ValCode + "']}");
                    Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode(), a, "{'areaDictionaryMove':{'Item1':false,'Item2':'" + Properties.Settings.Default.MeasuresCode + "','Item3':null}}");
                    foreach (string dic in new[] { dept.ValCode, Properties.Settings.Default.MeasuresCode })
                        Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(), a, "{'dicFields':{'Item1':'" + dic + "','Item2':[{'FieldType':'CODE'}]}}");
                }
                NewTask("Передача продаж", MSHGnTypes.Copy, out MShDicValue send);
                // its copy profile in the dialog of the task's tree menu (SALES to SALES2, by file; DEPT paired with itself), then the navigator's "Сохранить все"
                ZENVIVORepModel.ModelPanel2 panel = addIn.ModelPanel2;
                void Pick(Form f, string tree, string measure) => F<TreeView>(f, tree).SelectedNode = F<TreeView>(f, tree).Nodes.Find("#MSHMeas#" + repo.Model.Measures.Values.Single(m => m.ValName == measure).ValCode, true).Single();
                Assert.Empty(Driving(DialogResult.OK, () => CallTreeMenu(panel, send, GeneralObjects.MShGnOperationsRegistrar.GetConfigureCopyProfileOperationCode()), f =>
                {
                    Pick(f, "SndTreeView", "SALES");
                    Pick(f, "RecTreeView", "SALES2");
                    F<Button>(f, "AddButton").PerformClick();
                    F<CheckBox>(f, "OnLineCheckBox").Checked = false;
                    Ok(f);
                }));
                Field<ToolStripButton>(panel, "DevSaveAllToolStripButton").PerformClick();
                ResetTaskPanes(addIn);
                pane.Dispose();
                // the departments D1, D2 given to the saved dictionary
                Assert.Equal(0, repo.Repository_ReLoad(out err));
                general = repo.Model.General;
                Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditValuesOperationCode(), general.Values.Single(v => v.GetGnIdnt() == "DEPT"), "{'values':[{'valCode':'D1','valName':'D1'},{'valCode':'D2','valName':'D2'}]}");
            }
            if (report)
            {
                // report REP of the book: SALES of the current version on sheet REP, as the navigator's "Настройка отчета" saves it
                // (made on the saved model, whose measures have their codes)
                Assert.True(0 == general.SaveAllGnObjectsOpn(out err), err);
                MShDicValue rep = general.GnValueCreate(MSHGnTypes.Report, out MShError re, sheet.GetGnParent());
                Assert.True(re.ErrCode == 0, re.ErrMessage);
                Assert.Equal(0, general.GnValueEditDescription(new ZenviVoObject { ObjCode = rep.ValCode, ObjName = "rep", ObjFullName = "rep", FormulaIdent = "REPORT" }, out _).ErrCode);
                Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetConfigureReportOperationCode(), rep,
                    "{'report':{'scenarioVersion':{'mode':'current_version'},'measures':[{'measureCode':'SALES'}],'output':{'mode':'table','sheetName':'REP'}}}");
            }
            if (regions)
            {
                // area AREAH on sheet SHEETH: the regions in their hierarchy down the rows (SALESH across)
                MShDicValue sheetH = general.GnValueCreate(MSHGnTypes.Worksheet, out MShError he, sheet.GetGnParent()), areaH = general.GnValueCreate(MSHGnTypes.Area, out he, sheetH.ValCode);
                general.UpdateStatuses.SetUpdate(areaH.ValCode, MSHUpdateObject.GeneralObject, MSHUpdateObject.AreaParameters, MSHUpdateObject.AreaDictionaries, MSHUpdateObject.Measures);
                foreach ((MShDicValue v, string name) in new[] { (sheetH, "SHEETH"), (areaH, "AREAH") })
                    Assert.Equal(0, general.GnValueEditDescription(new ZenviVoObject { ObjCode = v.ValCode, ObjName = name, ObjFullName = name, FormulaIdent = name }, out _).ErrCode);
                Measures(areaH, sheetH, "BOOK", "SALESH");
                Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), areaH, "{'areaDictionaries':['" + reg + "']}");
                Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(), areaH, "{'dicFields':{'Item1':'" + reg + "','Item2':[{'FieldType':'CODE'}]}}");
                Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode(), areaH, "{'areaDictionaryMove':{'Item1':false,'Item2':'" + Properties.Settings.Default.MeasuresCode + "','Item3':null}}");
                Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditAreaSelectionOperationCode(), areaH, "{'dicSelection':{'DicCode':'" + reg + "','HierCode':'" + regh + "','Rules':[{'Action':'TO','OperationType':'HIERARCHY','HierCode':'" + regh + "'}]}}");
            }
            Assert.True(0 == general.SaveAllGnObjectsOpn(out err), err);
            return NewVersion().Values.Single(v => v.ValCode == "1");
        }

        /// <summary>The workbook BOOK_1 of version 1, created as the navigator's "Создать" creates it, active.</summary>
        internal Excel.Workbook ModelWorkbook(string storage = null, string task = null, bool copy = false, bool report = false, bool dims = false, bool regions = false, bool rebuild = false)
        {
            WithVersion(task, copy, report, dims, regions, rebuild);
            // the results storage: a SQLite file beside the repository, as the storage manager makes it
            if (storage == "SQLite") Assert.True(0 == addIn.RepositoryDev.Storage.CreateSQLiteStorageConnection(out string serr), serr);
            if (storage == "PostgreSQL")
            {
                // the database of the storage tests, in a schema of its own, connected as the storage manager connects one
                addIn.ClntParameters.DBConParameters.Add(new ZenviVoBDConnectParameters { DBCode = "MSHDataStorage_ElveBexRepo_PG", TypeDB = "PostgreSQL", ConString = ResetPgSchema() });
                MSHData.MSHStorage pgStorage = addIn.RepositoryDev.Storage;
                pgStorage.DBCode = "MSHDataStorage_ElveBexRepo_PG";
                Assert.True(0 == pgStorage.SaveStorageSetup(out string perr), perr);
                Assert.True(0 == pgStorage.UpdateStorageStructureOpn(addIn.RepositoryDev, out perr), perr);
            }
            Assert.True(0 == addIn.RepositoryAdmin.ModelLoad("1", "RUS", out string err, true), err);
            var books = addIn.RepositoryAdmin.Model.General.Values.Where(v => v.GetGnType() == (int)MSHGnTypes.Workbook).Select(b => (b, (MShDicValue)null)).ToList();
            int i = 0;
            List<string> shown = Driving(DialogResult.OK, () => i = addIn.WorkBooks.CreateWorkBooks(addIn.RepositoryAdmin, books, out err));
            Assert.True(i == 0, i + " " + err + string.Join(";", shown));
            return addIn.Application.ActiveWorkbook;
        }

        [Fact]
        public void ActivatingAModelWorkbook_SetsRibbonAndActiveSheet()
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

            // saved, closed and opened again: the workbook and its sheet are read back from the file
            string file = model.FullName;
            model.Close(false);
            Assert.Null(addIn.ActiveWrkBook.WrkBook);
            model = addIn.Application.Workbooks.Open(file);
            ((Excel.Worksheet)model.Sheets["SHEET"]).Activate();
            Assert.Equal("План 2027", ribbon.VValueLabel.Label);
            Assert.Equal(2, Assert.Single(addIn.ActiveSheet.Sheet.Areas).ExecData.ArData.Data_XInd.Count);
        }
    
        [Fact]
        public void RefreshMenu_RebuildsSheetAndWorkbook()
        {
            Excel.Workbook wb = ModelWorkbook();
            ((Excel.Worksheet)wb.Sheets["SHEET"]).Activate();
            Assert.Equal(new[] { "Подтверждение|Пересоздать структуру данных листа?", "Сообщение|Пересоздание структуры листа выполнено успешно!" },
                Driving(DialogResult.Yes, () => ribbon.RefreshMenu.Items.OfType<Microsoft.Office.Tools.Ribbon.RibbonButton>().Single(b => b.Label == "Лист").PerformClick()));
            Assert.Equal(new[] { "Подтверждение|Пересоздать структуру листов книги?", "Сообщение|Пересоздание структуры листов книги выполнено успешно!" },
                Driving(DialogResult.Yes, () => ribbon.RefreshMenu.Items.OfType<Microsoft.Office.Tools.Ribbon.RibbonButton>().Single(b => b.Label == "Книга").PerformClick()));
            Assert.Equal("AREA", Assert.Single(addIn.ActiveSheet.Sheet.Areas).FormulaIdent);
        }

        [Fact]
        public void RefreshMenu_SheetRebuildRefused_IsReportedAsAnError()
        {
            Excel.Workbook wb = ModelWorkbook(rebuild: true);
            ((Excel.Worksheet)wb.Sheets["SHEET"]).Activate();
            // the workbook's structure protected: Excel adds no sheet, so the sheet can't be made anew
            wb.Protect(Structure: true);
            Assert.Equal(new[] { "Подтверждение|Пересоздать структуру данных листа?", "Ошибка 9044|Ошибка вставки листа: Add method of Sheets class failed!" },
                Driving(DialogResult.Yes, () => ribbon.RefreshMenu.Items.OfType<Microsoft.Office.Tools.Ribbon.RibbonButton>().Single(b => b.Label == "Лист").PerformClick()));
        }

        [Fact]
        public void SyncButton_RebuildsTheWorkbookFromTheRepository()
        {
            Excel.Workbook wb = ModelWorkbook();
            Assert.Equal(new[] { "Подтверждение|Установить связь с репозиторием и сихронизировать структуру данных?", "Сообщение|Синхронизация файла произведена успешно!" },
                Driving(DialogResult.Yes, () => ribbon.SyncButton.PerformClick()));
            Assert.Same(wb, addIn.ActiveWrkBook.GetExclWorkBook());
            Assert.NotNull(wb.Sheets["SHEET"]);
        }

        [Fact]
        public void SyncButton_DictionaryNotLoaded_IsReportedAndTheSheetKept()
        {
            Excel.Workbook wb = ModelWorkbook(dims: true);
            // the table of the dictionary DEPT gone from the repository: its values can't be read
            using (var con = new MShSQLiteDbProvider().CreateConnection("Data Source=" + addIn.ClntParameters.RepositoryFile))
            {
                con.Open();
                var cmd = con.CreateCommand();
                cmd.CommandText = "drop table DEPT";
                cmd.ExecuteNonQuery();
            }
            Assert.Equal(new[] { "Подтверждение|Установить связь с репозиторием и сихронизировать структуру данных?", "Ошибка 1001|SQLite Error 1: 'no such table: main.DEPT'.!" },
                Driving(DialogResult.Yes, () => ribbon.SyncButton.PerformClick()));
            Assert.Equal("|D1|D2", Row(wb.Sheets["SHEET"], 2, 3));
        }

        [Fact]
        public void RightClickInTheArea_FillsTheCellMenu()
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
    
        [Theory]
        [InlineData("SQLite")]
        [InlineData("PostgreSQL")]
        public void ExportIntoAScenarioMadeInTheDialog_ImportAndGetValueReadTheStorage(string db)
        {
            Excel.Workbook wb = ModelWorkbook(db, dims: true);
            Assert.True(ribbon.ReportingGroup.Visible);
            Excel.Worksheet ws = wb.Sheets["SHEET"];
            ws.Activate();
            Assert.Equal("|D1|D2", Row(ws, 2, 3)); // the departments across, SALES and COSTS down
            ws.Cells[3, 2].Value2 = 12.5; // SALES, D1
            ws.Cells[3, 3].Value2 = 30.0; // SALES, D2
            ws.Cells[4, 2].Value2 = 7.5;  // COSTS, D1
            // the new storage has no scenario: the user adds one in the scenario dialog and exports into it
            Assert.Equal(new[] { "Сообщение|Данные выгружены в хранилище расчетов успешно" }, Driving(DialogResult.OK, () => ribbon.DtExportButton.PerformClick(), NewScenario("План")));
            Assert.Equal("План|1|D1|12.5|7.5;План|1|D2|30|", Storage("select s.ScenName, s.VrCode, a.DEPT, a.SALES, a.COSTS from MSHAREA a join MSHScenarios s on s.ScenCode = a.ScenCode order by a.DEPT"));

            // changed in the storage: the import of the scenario chosen in the list puts the new number in its cell
            Storage("update MSHAREA set SALES = 20 where DEPT = 'D1'");
            Assert.Equal(new[] { "Подтверждение|Загрузить данные из хранилища (существующие данные будут затерты)?", "Сообщение|Данные загружены из хранилища успешно" },
                Driving(DialogResult.Yes, () => ribbon.ImpDataButton.PerformClick(), Ok));
            Assert.Equal("1|20|30", Row(ws, 3, 3));

            // the cell function GetAETVal asks the add-in's automation object (Excel-DNA on)
            addIn.ClntParameters.IsExcelDna = true;
            Assert.Equal(new object[] { "OK", 20.0 }, new AddinAutomation().GetValue(wb.Name, "1", "SALES", "D1").Select(v => v is string ? v : Convert.ToDouble(v)));
        }

        internal static string Row(Excel.Worksheet ws, int row, int columns) =>
            string.Join("|", Enumerable.Range(1, columns).Select(c => Convert.ToString(((Excel.Range)ws.Cells[row, c]).Value2, System.Globalization.CultureInfo.InvariantCulture)));

        [Fact]
        public void ReportMadeInTheConstructor_ShowsTheStorage_AndItsRefreshesShowNewNumbers()
        {
            Excel.Workbook wb = ModelWorkbook("SQLite");
            Excel.Worksheet ws = wb.Sheets["SHEET"];
            ws.Activate();
            ws.Cells[2, 2].Value2 = 12.5;
            ws.Cells[3, 2].Value2 = 7.5;
            Driving(DialogResult.OK, () => ribbon.DtExportButton.PerformClick(), NewScenario("План"));

            // a table report of both measures in the scenario, the measure columns named by the measures' identifiers
            Assert.Empty(Driving(DialogResult.OK, () => ribbon.SelectorButton.PerformClick(), f =>
            {
                F<TextBox>(f, "NameTextBox").Text = "Итоги";
                F<TextBox>(f, "IdentTextBox").Text = "TOTALS";
                F<CheckedListBox>(f, "ScenVerListBox").SetItemChecked(0, true);
                F<CheckedListBox>(f, "MeasuresListBox").SetItemChecked(0, true);
                F<CheckedListBox>(f, "MeasuresListBox").SetItemChecked(1, true);
                F<CheckedListBox>(f, "DicFieldsListBox").SetItemChecked(7, true); // "Показатели": attribute 6, the identifier
                F<TextBox>(f, "SheetTextBox").Text = "REP";
                Ok(f);
            }));
            Excel.Worksheet rep = wb.Sheets["REP"];
            Assert.Equal("VrCode|VrName|ScenCode|ScenName|SALES|COSTS", Row(rep, 1, 6));
            Assert.Equal("1|План 2027|1|План|12.5|7.5", Row(rep, 2, 6));
            Assert.Equal("TOTALS", Assert.Single(rep.ListObjects.Cast<Excel.ListObject>()).Name);

            // "Обновить отчёты" after a change in the storage (the report chosen in the refresh dialog)
            Storage("update MSHAREA set SALES = 20");
            Assert.Equal(new[] { "Сообщение|Отчеты обновлены успешно" }, Driving(DialogResult.OK, () => ribbon.RepRefreshButton.PerformClick(), Ok));
            Assert.Equal("1|План 2027|1|План|20|7.5", Row(rep, 2, 6));

            // typed in the sheet, exported and the report refreshed in one go
            ws.Cells[3, 2].Value2 = 9.0;
            Assert.Equal(new[] { "Сообщение|Данные экспортированы, отчеты обновлены успешно" }, Driving(DialogResult.OK, () => ribbon.DtExportRefreshButton.PerformClick(), Ok, Ok));
            Assert.Equal("1|План 2027|1|План|12.5|9", Row(rep, 2, 6));
        }

        [Fact]
        public void WorkbookOfAVersionWithAReport_IsCreatedWithTheReportSheet_AndSynchronised()
        {
            // created as the navigator's "Создать" creates it: the report's sheet made from the storage of the book being built
            Excel.Workbook wb = ModelWorkbook("SQLite", report: true);
            Assert.Equal("VrCode|VrName|ScenCode|ScenName|" + addIn.RepositoryAdmin.Model.GetMeasCodeByIdnt("SALES"), Row(wb.Sheets["REP"], 1, 5));
            Excel.Worksheet ws = wb.Sheets["SHEET"];
            ws.Activate();
            ws.Cells[2, 2].Value2 = 12.5;
            Driving(DialogResult.OK, () => ribbon.DtExportButton.PerformClick(), NewScenario("План"));

            // synchronised again: the report sheet is found under its name and filled anew
            Assert.Equal(new[] { "Подтверждение|Установить связь с репозиторием и сихронизировать структуру данных?", "Сообщение|Синхронизация файла произведена успешно!" },
                Driving(DialogResult.Yes, () => ribbon.SyncButton.PerformClick()));
            Assert.Equal("1|План 2027|1|План|12.5", Row(wb.Sheets["REP"], 2, 5));
        }

        [Fact]
        public void TaskMenu_RunsTheWorkbooksTask()
        {
            string outFile = Path.Combine(Properties.Settings.Default.PathSpreadsheets, "sales.csv");
            Excel.Workbook wb = ModelWorkbook(task: outFile, dims: true);
            Excel.Worksheet ws = wb.Sheets["SHEET"];
            Assert.Equal("1|D1|;1|D2|", Row(ws, 2, 3) + ";" + Row(ws, 3, 3)); // SALES and DEPT down the rows
            ws.Cells[2, 3].Value2 = 12.5; // SALES, D1
            ws.Cells[3, 3].Value2 = 30.0; // SALES, D2
            var item = ribbon.TaskMenu.Items.OfType<Microsoft.Office.Tools.Ribbon.RibbonButton>().Single();
            Assert.Equal("Выгрузка продаж", item.Label);
            string shown = Assert.Single(Driving(DialogResult.OK, () => item.PerformClick()));
            Assert.StartsWith("Информация|Задание выполнено", shown);
            Assert.Contains("BOOK : SHEET", shown);
            // the measure's and the department's columns, each value with its department, written in the add-in's culture
            Assert.Equal(new[] { "SALES,DEPT", 12.5.ToString() + ",D1", "30,D2" }, File.ReadAllLines(outFile).Where(l => l.Trim().Length > 0).Select(l => l.Trim()));
        }
    
        [Fact]
        public void SheetTaskButton_RunsTheSheetsTask()
        {
            string outFile = Path.Combine(Properties.Settings.Default.PathSpreadsheets, "sales.csv");
            Excel.Workbook wb = ModelWorkbook(task: outFile);
            Excel.Worksheet first = wb.Sheets[1], ws = wb.Sheets["SHEET"];
            first.Activate();
            Assert.False(ribbon.SheetTaskButton.Enabled);
            ws.Activate();
            Assert.True(ribbon.SheetTaskButton.Enabled);
            Assert.StartsWith("Информация|Задание листа выполнено", Assert.Single(Driving(DialogResult.OK, () => ribbon.SheetTaskButton.PerformClick())));
            Assert.True(File.Exists(outFile));
        }
    
        [Fact]
        public void CopyTask_SendsTheDataByFileToTheClosedReceiver_WhichReceivesItByTheDictionaryRows()
        {
            Excel.Workbook book2 = ModelWorkbook(copy: true), book = addIn.Application.Workbooks["BOOK_1.xlsx"];
            Assert.Equal("BOOK2_1.xlsx", book2.Name);
            string path2 = book2.FullName;
            book2.Close(false);
            book.Activate();
            Properties.Settings.Default.PathExchange = Path.Combine(Properties.Settings.Default.PathSpreadsheets, "EXCHANGE");
            Directory.CreateDirectory(Properties.Settings.Default.PathExchange);
            Excel.Worksheet ws = book.Sheets["SHEET"];
            Assert.Equal("|1|2;D1||;D2||", Row(ws, 2, 3) + ";" + Row(ws, 3, 3) + ";" + Row(ws, 4, 3)); // SALES, COSTS across, DEPT down
            ws.Cells[3, 2].Value2 = 12.5; // SALES, D1
            ws.Cells[4, 2].Value2 = 30.0; // SALES, D2
            Assert.StartsWith("Информация|Задание выполнено", Assert.Single(Driving(DialogResult.OK,
                () => ribbon.TaskMenu.Items.OfType<Microsoft.Office.Tools.Ribbon.RibbonButton>().Single(b => b.Label == "Передача продаж").PerformClick())));
            // the file the receiver's "Проверить поступление данных" looks for: named after it, with the action and the values
            string sent = Assert.Single(Directory.GetFiles(Properties.Settings.Default.PathExchange));
            Assert.StartsWith("BOOK2_1", Path.GetFileName(sent));
            // the receiver opened: its "Проверить поступление данных" puts the values into AREA2's SALES2 by the departments' rows
            book2 = addIn.Application.Workbooks.Open(path2);
            Assert.EndsWith("|Получены и загружены данные 1/1 файлов", Assert.Single(Driving(DialogResult.OK,
                () => ribbon.CopyLoadMenu.Items.OfType<Microsoft.Office.Tools.Ribbon.RibbonButton>().Single(b => b.Label == "Проверить поступление данных").PerformClick())));
            ws = book2.Sheets["SHEET2"];
            Assert.Equal("D1|12.5|;D2|30|", Row(ws, 3, 3) + ";" + Row(ws, 4, 3));
        }
    
        [Fact]
        public void DoubleClickInTheRowHeader_CollapsesAndExpandsTheHierarchy()
        {
            Excel.Workbook wb = ModelWorkbook(regions: true);
            Excel.Worksheet ws = wb.Sheets["SHEETH"];
            ws.Activate();
            int row = Enumerable.Range(1, 9).First(r => "N".Equals(Convert.ToString(((Excel.Range)ws.Cells[r, 1]).Value2)));
            Excel.Range n = ws.Cells[row, 1];
            bool[] Hidden() => new[] { 1, 2, 3 }.Select(i => (bool)((Excel.Range)ws.Cells[row + i, 1]).EntireRow.Hidden).ToArray();
            Assert.Equal(new[] { false, false, false }, Hidden());
            // N's children N1, N2 go; S, not under N, stays
            Assert.True(addIn.Application.RaiseSheetBeforeDoubleClick(n));
            Assert.Equal(new[] { true, true, false }, Hidden());
            ((Excel.Worksheet)wb.Sheets["SHEET"]).Activate();
            ws.Activate();
            Assert.True(addIn.Application.RaiseSheetBeforeDoubleClick(n));
            Assert.Equal(new[] { false, false, false }, Hidden());
        }
    }
}
