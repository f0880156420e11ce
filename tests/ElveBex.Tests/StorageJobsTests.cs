using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ElveBex.DraroTro;
using Xunit;
using static ElveBex.Tests.TestAddIn;
using static ElveBex.Tests.WorkbookJobsTests;
using ParametersSetup = ElveBex.ZenviVoSetup.ZenviVoParametersSetup;

namespace ElveBex.Tests
{
    /// <summary>
    /// The storage of the repository (storage manager, "О программе") when the repository changes, and a model
    /// report configured in the navigator's report constructor.
    /// </summary>
    [Collection("ThisAddIn")]
    public class StorageJobsTests : IDisposable
    {
        private readonly ThisAddIn addIn = TestAddIn.Get();
        private readonly MShRibbon ribbon = Globals.Ribbons.MShRibbon;
        private readonly Dictionary<string, object> settings = TestAddIn.SnapshotSettings();
        private readonly Form host = new Form(); // the host docks the navigator's pane in Excel's window

        public StorageJobsTests() => Properties.Settings.Default.Role = addIn.ClntParameters.Role = "Modeller";

        /// <summary>The setup saves the settings: put back the ones of the test run; the navigator's pane goes with its window.</summary>
        public void Dispose()
        {
            RestoreSettings(settings);
            host.Controls.Clear();
            host.Dispose();
            ResetTaskPanes(addIn);
        }

        /// <summary>The storage manager opened from the ribbon, act done in it; what it then says of the storage.</summary>
        private string Manager(Action<StorageManager> act = null)
        {
            ribbon.StorageManagerButton.PerformClick();
            using (StorageManager manager = Application.OpenForms.OfType<StorageManager>().Single())
            {
                act?.Invoke(manager);
                return F<Label>(manager, "StorageLabel").Text;
            }
        }

        /// <summary>The repository file chosen in the common setup (Shift+"О программе" opens it so) and saved.</summary>
        private static void ChooseRepository(string file)
        {
            using (var setup = new ParametersSetup())
            {
                setup.RegimtSet(ParametersSetup.SetupRegim.Common);
                setup.Show();
                PropertyGrid grid = F<PropertyGrid>(setup, "propertyGrid");
                object owner = grid.SelectedObject is ICustomTypeDescriptor view ? view.GetPropertyOwner(null) : grid.SelectedObject;
                TypeDescriptor.GetProperties(owner)["RepositoryFile"].SetValue(owner, file);
                F<Button>(setup, "save").PerformClick();
                Assert.Equal(DialogResult.OK, setup.DialogResult);
            }
        }

        [Fact]
        public void StorageOfTheRepository_FollowsTheRepositoryFileChosen()
        {
            string other = TestAddIn.WithNewRepository().ClntParameters.RepositoryFile; // a repository without storage
            string repository = TestAddIn.WithNewRepository().ClntParameters.RepositoryFile;
            string code = "MSHDataStorage_" + Path.GetFileNameWithoutExtension(repository);
            Assert.Equal("Хранилище результатов: " + code, Manager(m => F<Button>(m, "CreateSQLiteButton").PerformClick()));

            ChooseRepository(other);
            Assert.Equal(other, addIn.ClntParameters.RepositoryFile);
            Assert.Contains("Хранилище результатов: —", InfoForm.GetInfoText()); // "О программе"
            Assert.Equal("Хранилище результатов не подключено", Manager());

            ChooseRepository(repository);
            Assert.Contains("Хранилище результатов: " + code, InfoForm.GetInfoText());
            Assert.Equal("Хранилище результатов: " + code, Manager());
        }

        [Fact]
        public void ModelReport_PivotAndChartSheetsSetInTheConstructor_AreSaved()
        {
            TestAddIn.WithNewRepository();
            ZENVIVORepository repo = addIn.RepositoryDev;
            Assert.Equal(0, repo.Repository_ReLoad(out string err));
            (MShDicValue sheet, MShDicValue area) = RepositoryTests.NewSheetWithArea(repo);
            RepositoryTests.AddMeasure(repo, sheet, area);
            Assert.True(0 == repo.Model.General.SaveAllGnObjectsOpn(out err), err);
            PurgePendingOperations();
            ResetTaskPanes(addIn); // a pane another test left: this test opens its own
            host.Show();
            Assert.Empty(Driving(DialogResult.OK, () => ribbon.ModPanelButton.PerformClick()));
            ZENVIVORepModel.ModelPanel2 panel = addIn.ModelPanel2;
            host.Controls.Add(panel);
            void Menu(MShDicValue on, string operation) => CallTreeMenu(panel, on, operation);

            // a report of the book, its pivot table and chart sheets given in the constructor ("Настройка отчета")
            Menu(repo.Model.General.Values.Single(v => v.GetGnIdnt() == "BOOK"), GeneralObjects.MShGnOperationsRegistrar.GetCreateOperationCode(MSHGnTypes.Report));
            MShDicValue report = repo.Model.General.Values.Single(v => v.GetGnType() == (int)MSHGnTypes.Report);
            Assert.Empty(Driving(DialogResult.OK, () => Menu(report, GeneralObjects.MShGnOperationsRegistrar.GetConfigureReportOperationCode()), f =>
            {
                Assert.False(F<TextBox>(f, "NameTextBox").Visible); // the report's name is its object's
                F<CheckedListBox>(f, "MeasuresListBox").SetItemChecked(0, true);
                F<RadioButton>(f, "PivotRadioButton").Checked = true;
                F<TextBox>(f, "SheetTextBox").Text = "PIV";
                F<CheckBox>(f, "ChartCheckBox").Checked = true;
                F<TextBox>(f, "ChartSheetTextBox").Text = "CHART";
                Ok(f);
            }));
            ((ToolStripButton)panel.GetType().GetField("DevSaveAllToolStripButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel)).PerformClick();

            Assert.Equal(0, repo.Repository_ReLoad(out err));
            ZENVIVOData.ZENVIVOReport saved = repo.Model.General.Values.Single(v => v.GetGnType() == (int)MSHGnTypes.Report).Report;
            Assert.Equal(("PIV", true, "CHART", "SALES"), (saved.SheetPivot.PivotSheetName, saved.SheetPivot.IsChart, saved.SheetPivot.ChartSheetName, Assert.Single(saved.RepMeasures).GetMeasIdnt()));
        }
    }
}
