using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.ZENVIVORepModel;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using MSHRepository = ElveBex.DraroTro.ZENVIVORepository;
using Ops = ElveBex.GeneralObjects.MShGnOperationsRegistrar;

namespace ElveBex.Tests
{
    /// <summary>
    /// Task actions and table data from the navigator's tree menu: the field mapping dialog the
    /// operation opens by name (the copy profile dialog: WorkbookJobsTests.CopyTask_SendsTheDataByFileToTheClosedReceiver_WhichReceivesItByTheDictionaryRows), and table data loaded from a file; and table
    /// data from the Management tab's list.
    /// </summary>
    [Collection("ThisAddIn")]
    public class TaskJobsTests : IDisposable
    {
        private readonly ThisAddIn addIn = TestAddIn.Get();
        private readonly string role = Properties.Settings.Default.Role;
        private readonly Form host = new Form(); // the host docks the task pane in Excel's window
        private readonly string csv = Path.Combine(Path.GetTempPath(), "ElveBexRates_" + Guid.NewGuid().ToString("N") + ".csv");
        private ModelPanel2 panel;
        private string reg;

        public TaskJobsTests() => Properties.Settings.Default.Role = addIn.ClntParameters.Role = "Modeller";

        public void Dispose()
        {
            host.Controls.Clear();
            host.Dispose();
            TestAddIn.ResetTaskPanes(addIn);
            Properties.Settings.Default.Role = addIn.ClntParameters.Role = role;
            File.Delete(csv);
        }

        private static void Call(object o, string name) =>
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new object[] { null, EventArgs.Empty });

        private MSHRepository Repo => addIn.RepositoryDev;

        private MShDicValue Dev(string ident) => Repo.Model.General.Values.Single(v => v.GetGnIdnt() == ident);

        private MShDicValue Measure(string idnt) => Repo.Model.Measures.Values.Single(m => m.ValName == idnt);

        /// <summary>Measures of an area, as the measures editor adds them.</summary>
        private void Measures(MShDicValue area, params string[] idnts)
        {
            MShDicValue parent = Repo.Model.General.Values.Single(v => v.ValCode == area.GetGnParent());
            foreach (string idnt in idnts) RepositoryTests.AddMeasure(Repo, parent, area, idnt, idnt);
        }

        /// <summary>Dictionary REG on the area (or table data), its values and the measures shown by their codes.</summary>
        private void WithRegions(MShDicValue area)
        {
            TestAddIn.Run(Repo, Ops.GetDefineAreaDictionariesOperationCode(), area, "{'areaDictionaries':['" + reg + "']}");
            foreach (string dic in new[] { reg, Properties.Settings.Default.MeasuresCode })
                TestAddIn.Run(Repo, Ops.GetEditAreaDisplayedFieldsOperationCode(), area, "{'dicFields':{'Item1':'" + dic + "','Item2':[{'FieldType':'CODE'}]}}");
        }

        /// <summary>A new repository with dictionary REG and AREA (SALES, COSTS by REG) and what more makes, saved; the navigator opened from the ribbon.</summary>
        private void Open(Action more = null)
        {
            TestAddIn.WithNewRepository();
            Assert.Equal(0, Repo.Repository_ReLoad(out string err));
            reg = WorkbookJobsTests.Regions(Repo).Dic;
            (MShDicValue sheet, MShDicValue area) = RepositoryTests.NewSheetWithArea(Repo);
            Measures(area, "SALES", "COSTS");
            WithRegions(area);
            more?.Invoke();
            Assert.True(0 == Repo.Model.General.SaveAllGnObjectsOpn(out err), err);
            TestAddIn.ResetTaskPanes(addIn);
            TestAddIn.PurgePendingOperations();
            host.Show();
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Globals.Ribbons.MShRibbon.ModPanelButton.PerformClick()));
            host.Controls.Add(panel = addIn.ModelPanel2);
        }

        private MShDicValue Menu(MShDicValue on, string operationCode) => TestAddIn.CallTreeMenu(panel, on, operationCode);

        /// <summary>Creates an object under parent as the navigator's create operation does (what the operation manager marks: the object).</summary>
        private MShDicValue Create(MSHGnTypes kind, MShDicValue parent)
        {
            MShDicValue created = Repo.Model.General.GnValueCreate(kind, out ZenviVoError e, parent.ValCode);
            Assert.True(e.ErrCode == 0, e.ErrMessage);
            Repo.Model.General.UpdateStatuses.SetUpdate(created.ValCode, MSHUpdateObject.GeneralObject);
            return created;
        }

        /// <summary>Table data RATES (RATE by REG) and a CSV file import under it, mapped: made by the operations the navigator runs; returns the import.</summary>
        private MShDicValue Rates()
        {
            MShDicValue rates = Create(MSHGnTypes.TableData, Repo.Model.General.Values.Single(v => v.ValCode == Properties.Settings.Default.GnTableDataGroupCode));
            Assert.Equal(0, Repo.Model.General.GnValueEditDescription(new ZenviVoObject { ObjCode = rates.ValCode, ObjName = "Rates", ObjFullName = "Rates", FormulaIdent = "RATES" }, out _).ErrCode);
            Measures(rates, "RATE");
            WithRegions(rates);
            MShDicValue file = Create(MSHGnTypes.FileImport, rates);
            Assert.Equal(0, Repo.Model.General.GnValueEditDescription(new ZenviVoObject { ObjCode = file.ValCode, ObjName = "Rates file", ObjFullName = "Rates file", FormulaIdent = "RATESFILE" }, out _).ErrCode);
            File.WriteAllLines(csv, new[] { "REGION,RATE", "N,1.5", "N1,2.25", "N2,3", "S,4.75" });
            TestAddIn.Run(Repo, Ops.GetEditPropertiesOperationCode(MSHGnTypes.FileImport), file,
                "{'objectProperties':{'InFile':'" + csv.Replace("\\", "/") + "','FlDataFormat':'CSV','TxtEncoding':'utf-8'}}");
            TestAddIn.Run(Repo, Ops.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.FileImport), file,
                "{'mapping':{'isMeasMapping':true,'measureMappings':[{'areaCode':'" + rates.ValCode + "','measureCode':'" + Measure("RATE").ValCode +
                "','measureIdnt':'RATE','fieldName':'RATE'}],'dimensions':[{'dictionaryCode':'" + reg + "','fieldName':'REGION'}]}}");
            return file;
        }

        /// <summary>A row per region of the active sheet RATES: its code, then its rate.</summary>
        private string RatesShown()
        {
            Excel.Worksheet ws = addIn.Application.ActiveSheet;
            Assert.Equal("RATES", ws.Name);
            object[,] cells = ws.UsedRange.Value2;
            return string.Join(";", Enumerable.Range(1, cells.GetLength(0)).Select(r => FormattableString.Invariant($"{cells[r, cells.GetLength(1) - 1]}|{cells[r, cells.GetLength(1)]}")));
        }

        private void SaveAllAndReload()
        {
            TestAddIn.Field<ToolStripButton>(panel, "DevSaveAllToolStripButton").PerformClick();
            TestAddIn.Field<ToolStripButton>(panel, "ReloadToolStripButton").PerformClick();
        }

        private MShDicValue NewAction(MSHGnTypes kind)
        {
            MShDicValue task = Menu(Repo.Model.General.Values.Single(v => v.ValCode == Properties.Settings.Default.TaskCode), Ops.GetCreateOperationCode(MSHGnTypes.Task));
            return Menu(task, Ops.GetCreateOperationCode(kind));
        }

        private static void Pick(TreeView tree, MShDicValue measure) => tree.SelectedNode = tree.Nodes.Find("#MSHMeas#" + measure.ValCode, true).Single();

        [Fact]
        public void FieldsMappingDialog_MapsAMeasureAndADictionaryToFields()
        {
            Open();
            // the sheet renamed in its description first ("Редактировать", its name, "Сохранить")
            TestAddIn.Field<GnTreeView2>(panel, "DevelopmentGnTreeView").SetSelectedGN(Dev("SHEET").ValCode);
            Application.DoEvents();
            TestAddIn.Field<ToolStripButton>(panel, "DevEditSaveToolStripButton").PerformClick();
            TestAddIn.Field<SplitContainer>(panel, "DevelopmentSplitContainer").Panel1.Controls.Find("NameTextBox", true).Single().Text = "sheet2";
            TestAddIn.Field<ToolStripButton>(panel, "DevEditSaveToolStripButton").PerformClick();
            MShDicValue export = NewAction(MSHGnTypes.FileExport);
            List<string> shown = TestAddIn.Driving(DialogResult.OK, () => Menu(export, Ops.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.FileExport)), f =>
            {
                // the mapping dialog's own controls: the measure picked in the tree, added, its field copied from its identifier;
                // then the area's dictionary, its field copied too (the rows' menu items)
                MSHRepModel.TaskFieldsMapping mapping = TestAddIn.Field<MSHRepModel.TaskFieldsMapping>(f, "Mapping");
                Pick(TestAddIn.Field<TreeView>(mapping, "MeasTreeView"), Measure("COSTS"));
                TestAddIn.Field<Button>(mapping, "AddButton").PerformClick();
                TestAddIn.Field<ListView>(mapping, "AreaMeasListView").Items[0].Selected = true;
                Call(mapping, "AreaMeasCopyFld_Click");
                TestAddIn.Field<ListView>(mapping, "TskDimsListView").Items.Cast<ListViewItem>().Single(i => i.Text == reg).Selected = true;
                Call(mapping, "DimsCopyFld_Click");
                ((Button)f.AcceptButton).PerformClick();
            });
            Assert.Empty(shown);
            SaveAllAndReload();
            MshTaskAction action = Repo.Model.General.Values.Single(v => v.GetGnType() == (int)MSHGnTypes.FileExport).TaskAction;
            Assert.Equal((Dev("AREA").ValCode, "COSTS", "COSTS"), (action.AreaMeasDataMapping.Single().Item1, action.AreaMeasDataMapping.Single().Item3, action.AreaMeasDataMapping.Single().Item4));
            Assert.Equal("REG", action.DimsMapping[reg].Item1);
        }

        [Fact]
        public void TableData_LoadedFromACsv_IsStoredAndShownAfterAReload()
        {
            MShDicValue file = null;
            Open(() => file = Rates());

            // the file import under the table data offers "Загрузить табличные данные" in its tree menu
            file = Dev(file.GetGnIdnt());
            string load = Ops.GetLoadTableDataValuesOperationCode(MSHGnTypes.FileImport);
            Assert.True(TestAddIn.Field<Dictionary<MSHGnTypes, List<DraroTro.MenuItemConfig>>>(panel, "SetupGnMenu")[MSHGnTypes.FileImport].Single(m => m.OperationCode == load).IsVisibleFor(file));
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Menu(file, load)));
            SaveAllAndReload();

            // opened after the reload: the values read from the file, kept in the repository
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Menu(Dev("RATES"), Ops.GetOpenTableDataOperationCode())));
            Assert.Equal("N|1.5;N1|2.25;N2|3;S|4.75", RatesShown());
        }

        [Fact]
        public void TableData_LoadedFromAOneLineCsvWithoutHeader_ShowsThatLine()
        {
            MShDicValue file = null;
            Open(() =>
            {
                file = Rates();
                // one data line and no header row: the fields are named by their place
                File.WriteAllLines(csv, new[] { "N,1.5" });
                TestAddIn.Run(Repo, Ops.GetEditPropertiesOperationCode(MSHGnTypes.FileImport), file, "{'objectProperties':{'IsFieldsFirstRow':false}}");
                TestAddIn.Run(Repo, Ops.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.FileImport), file,
                    "{'mapping':{'isMeasMapping':true,'measureMappings':[{'areaCode':'" + Dev("RATES").ValCode + "','measureCode':'" + Measure("RATE").ValCode +
                    "','measureIdnt':'RATE','fieldName':'Поле1'}],'dimensions':[{'dictionaryCode':'" + reg + "','fieldName':'Поле0'}]}}");
            });
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Menu(Dev(file.GetGnIdnt()), Ops.GetLoadTableDataValuesOperationCode(MSHGnTypes.FileImport))));
            Assert.StartsWith("N|1.5;", RatesShown());
        }

        [Fact]
        public void TableData_OfOneCell_TypedInItsSheet_IsSavedAndOpenedFromTheRepository()
        {
            Open(() =>
            {
                MShDicValue one = Create(MSHGnTypes.TableData, Repo.Model.General.Values.Single(v => v.ValCode == Properties.Settings.Default.GnTableDataGroupCode));
                Assert.Equal(0, Repo.Model.General.GnValueEditDescription(new ZenviVoObject { ObjCode = one.ValCode, ObjName = "One", ObjFullName = "One", FormulaIdent = "ONE" }, out _).ErrCode);
                Measures(one, "RATE");
            });
            TestAddIn.Field<TabControl>(panel, "ModelPanelTabControl").SelectedTab = TestAddIn.Field<TabPage>(panel, "ManagmentTabPage");
            ListBox list = TestAddIn.Field<ListBox>(panel, "TDataListBox");
            List<string> Choose(DialogResult answer, int item)
            {
                list.SelectedIndex = list.FindStringExact("One");
                list.ContextMenuStrip.Show(list, 1, 1);
                try { return TestAddIn.Driving(answer, () => list.ContextMenuStrip.Items[item].PerformClick()); }
                finally { list.ContextMenuStrip.Close(); }
            }
            Assert.Empty(Choose(DialogResult.OK, 0));
            Excel.Worksheet ws = addIn.Application.ActiveSheet;
            Assert.Equal("ONE", ws.Name);
            // the table's data range: its one cell
            Excel.Range Data(Excel.Worksheet sheet) => Repo.Sheets.Values.SelectMany(s => s.Item1.Areas).Single(a => a.FormulaIdent == "ONE").ExecData.Rng.DataRange(sheet);
            Data(ws).Value = 7.5;
            Assert.Equal(new[] { "Подтверждение|Сохранить табличные данные One?" }, Choose(DialogResult.Yes, 2));
            TestAddIn.Field<ToolStripButton>(panel, "ReloadToolStripButton").PerformClick();
            ws.Delete();
            Assert.Empty(Choose(DialogResult.OK, 0));
            Assert.Equal(7.5, (double)Data(addIn.Application.ActiveSheet).Value2);
        }

        [Fact]
        public void TableData_LoadedFromItsFileInTheList_IsSavedAndOpenedFromTheRepository()
        {
            Open(() => Rates());
            // the navigator's Management tab
            TestAddIn.Field<TabControl>(panel, "ModelPanelTabControl").SelectedTab = TestAddIn.Field<TabPage>(panel, "ManagmentTabPage");
            ListBox list = TestAddIn.Field<ListBox>(panel, "TDataListBox");
            // the user's right click on Rates, then a click on an item of its menu (closed after it: Mono's stays open)
            List<string> Choose(DialogResult answer, Func<ContextMenuStrip, ToolStripItem> item)
            {
                list.SelectedIndex = list.FindStringExact("Rates");
                list.ContextMenuStrip.Show(list, 1, 1);
                try { return TestAddIn.Driving(answer, () => item(list.ContextMenuStrip).PerformClick()); }
                finally { list.ContextMenuStrip.Close(); }
            }
            // "Загрузить табличные данные" > "Rates file": the file's rows in the table's sheet
            Assert.Empty(Choose(DialogResult.OK, m => ((ToolStripMenuItem)m.Items[1]).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Rates file")));
            Assert.Equal("N|1.5;N1|2.25;N2|3;S|4.75", RatesShown());
            // "Сохранить табличные данные": kept in the repository; after a reload "Открыть табличные данные" shows them
            Assert.Equal(new[] { "Подтверждение|Сохранить табличные данные Rates?" }, Choose(DialogResult.Yes, m => m.Items[2]));
            TestAddIn.Field<ToolStripButton>(panel, "ReloadToolStripButton").PerformClick();
            ((Excel.Worksheet)addIn.Application.ActiveWorkbook.Sheets["RATES"]).Delete(); // the loaded sheet gone: the opened one is made anew
            Assert.Empty(Choose(DialogResult.OK, m => m.Items[0]));
            Assert.Equal("N|1.5;N1|2.25;N2|3;S|4.75", RatesShown());
        }
    }
}
