using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using MSHRepository = ElveBex.DraroTro.ZENVIVORepository;
using Ops = ElveBex.GeneralObjects.MShGnOperationsRegistrar;

namespace ElveBex.Tests
{
    /// <summary>The navigator's Management tab (jobs.md §4 C): table data (job 19) from its "Табличные данные" list menu.</summary>
    [Collection("ThisAddIn")]
    public class ManagementJobsTests : IDisposable
    {
        private readonly ThisAddIn addIn = TestAddIn.Get();
        private readonly string role = Properties.Settings.Default.Role;
        private readonly Form host = new Form(); // the host docks the task pane in Excel's window
        private readonly string csv = Path.Combine(Path.GetTempPath(), "ElveBexRates_" + Guid.NewGuid().ToString("N") + ".csv");

        public ManagementJobsTests() => Properties.Settings.Default.Role = addIn.ClntParameters.Role = "Modeller";

        public void Dispose()
        {
            host.Controls.Clear();
            host.Dispose();
            TestAddIn.ResetTaskPanes(addIn);
            Properties.Settings.Default.Role = addIn.ClntParameters.Role = role;
            File.Delete(csv);
        }

        [Fact]
        public void Job19_TableData_LoadedFromItsFileInTheList_IsSavedAndOpenedFromTheRepository()
        {
            // table data RATES (RATE by REG) with a CSV file import under it, made as the navigator's operations make them, saved
            TestAddIn.WithNewRepository();
            MSHRepository repo = addIn.RepositoryDev;
            Assert.Equal(0, repo.Repository_ReLoad(out string err));
            string reg = WorkbookJobsTests.Regions(repo).Dic;
            MShDicValue Create(MSHGnTypes kind, MShDicValue parent, string name)
            {
                MShDicValue created = repo.Model.General.GnValueCreate(kind, out ZenviVoError e, parent.ValCode);
                repo.Model.General.UpdateStatuses.SetUpdate(created.ValCode, MSHUpdateObject.GeneralObject);
                Assert.Equal(0, repo.Model.General.GnValueEditDescription(new ZenviVoObject { ObjCode = created.ValCode, ObjName = name, ObjFullName = name, FormulaIdent = name.ToUpper().Replace(" ", "") }, out _).ErrCode);
                return created;
            }
            MShDicValue group = repo.Model.General.Values.Single(v => v.ValCode == Properties.Settings.Default.GnTableDataGroupCode), rates = Create(MSHGnTypes.TableData, group, "Rates");
            RepositoryTests.AddMeasure(repo, group, rates, "RATE", "RATE");
            TestAddIn.Run(repo, Ops.GetDefineAreaDictionariesOperationCode(), rates, "{'areaDictionaries':['" + reg + "']}");
            foreach (string dic in new[] { reg, Properties.Settings.Default.MeasuresCode })
                TestAddIn.Run(repo, Ops.GetEditAreaDisplayedFieldsOperationCode(), rates, "{'dicFields':{'Item1':'" + dic + "','Item2':[{'FieldType':'CODE'}]}}");
            MShDicValue file = Create(MSHGnTypes.FileImport, rates, "Rates file");
            File.WriteAllLines(csv, new[] { "REGION,RATE", "N,1.5", "N1,2.25", "N2,3", "S,4.75" });
            TestAddIn.Run(repo, Ops.GetEditPropertiesOperationCode(MSHGnTypes.FileImport), file, "{'objectProperties':{'InFile':'" + csv.Replace("\\", "/") + "','FlDataFormat':'CSV','TxtEncoding':'utf-8'}}");
            TestAddIn.Run(repo, Ops.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.FileImport), file, "{'mapping':{'isMeasMapping':true,'measureMappings':[{'areaCode':'" + rates.ValCode + "','measureCode':'" +
                repo.Model.Measures.Values.Single(m => m.ValName == "RATE").ValCode + "','measureIdnt':'RATE','fieldName':'RATE'}],'dimensions':[{'dictionaryCode':'" + reg + "','fieldName':'REGION'}]}}");
            Assert.True(0 == repo.Model.General.SaveAllGnObjectsOpn(out err), err);

            // the navigator opened from the ribbon, its Management tab
            TestAddIn.ResetTaskPanes(addIn);
            TestAddIn.PurgePendingOperations();
            host.Show();
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Globals.Ribbons.MShRibbon.ModPanelButton.PerformClick()));
            ZENVIVORepModel.ModelPanel2 panel = addIn.ModelPanel2;
            host.Controls.Add(panel);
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
            // a row per region: its code, then its rate
            string Rows()
            {
                Excel.Worksheet ws = addIn.Application.ActiveSheet;
                Assert.Equal("RATES", ws.Name);
                object[,] cells = ws.UsedRange.Value2;
                return string.Join(";", Enumerable.Range(1, cells.GetLength(0)).Select(r => FormattableString.Invariant($"{cells[r, cells.GetLength(1) - 1]}|{cells[r, cells.GetLength(1)]}")));
            }

            // "Загрузить табличные данные" > "Rates file": the file's rows in the table's sheet
            Assert.Empty(Choose(DialogResult.OK, m => ((ToolStripMenuItem)m.Items[1]).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Rates file")));
            Assert.Equal("N|1.5;N1|2.25;N2|3;S|4.75", Rows());
            // "Сохранить табличные данные": kept in the repository; after a reload "Открыть табличные данные" shows them
            Assert.Equal(new[] { "Подтверждение|Сохранить табличные данные Rates?" }, Choose(DialogResult.Yes, m => m.Items[2]));
            host.ActiveControl = null; // (Mono moves focus badly when the panel rebuilds its tabs)
            TestAddIn.Field<ToolStripButton>(panel, "ReloadToolStripButton").PerformClick();
            ((Excel.Worksheet)addIn.Application.ActiveWorkbook.Sheets["RATES"]).Delete(); // the loaded sheet gone: the opened one is made anew
            Assert.Empty(Choose(DialogResult.OK, m => m.Items[0]));
            Assert.Equal("N|1.5;N1|2.25;N2|3;S|4.75", Rows());
        }
    }
}
