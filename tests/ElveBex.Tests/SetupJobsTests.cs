/*
 * Drives the ribbon's setup jobs (the workplace wizard, the common setup, the repository file and
 * workbooks folder dialogs, the storage manager and the periods window) as a user would, on a new
 * repository for each test. Each test either clicks a ribbon button through TestAddIn.Driving,
 * which runs a handler on each form that opens and returns the messages shown as "title|text"
 * strings, or shows a form itself. Find, Choose and Set locate named controls, press a dialog's
 * accept button and write a property-grid value. The settings are snapshotted when the test class
 * is built and restored in Dispose, so values a setup job saves do not reach later tests in the
 * collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using Xunit;
using ParametersSetup = ElveBex.ZenviVoSetup.ZenviVoParametersSetup;

namespace ElveBex.Tests
{
    /// <summary>
    /// The setup jobs started from the ribbon: workplace setup, repository file, folder of
    /// workbooks, storage manager, calendar periods. Dialogs are driven as a user does: values typed into their
    /// boxes and grids, their buttons pressed (under Mono the file and folder dialogs are forms too).
    /// </summary>
    [Collection("ThisAddIn")]
    public class SetupJobsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh repository from
        /// this initializer.
        /// </summary>
        private readonly ThisAddIn addIn = TestAddIn.WithNewRepository();
        private readonly MShRibbon ribbon = Globals.Ribbons.MShRibbon;
        /// <summary>
        /// The snapshot is taken before the constructor body runs, so Dispose also undoes the Role
        /// set below.
        /// </summary>
        private readonly Dictionary<string, object> settings = TestAddIn.SnapshotSettings();

        public SetupJobsTests()
        {
            // The settings role and the live parameters are set together so they agree; the wizard
            // tests clear both to reach the unfinished-workplace path.
            Properties.Settings.Default.Role = addIn.ClntParameters.Role = "Modeller";
        }

        public void Dispose() => TestAddIn.RestoreSettings(settings);

        /// <summary>
        /// The search covers nested controls, and Single fails if the name is missing or repeated,
        /// so a renamed control fails the test at the lookup rather than later.
        /// </summary>
        private static T Find<T>(Control owner, string name) where T : Control => (T)owner.Controls.Find(name, true).Single();

        /// <summary>A user types text into the file name box of a file dialog (if any) and presses Enter.</summary>
        private static Action<Form> Choose(string text) => f =>
        {
            // the box is found by its kind: Mono's file dialog does not always give it the focus
            if (text != null) f.Controls.OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = text;
            ((Button)f.AcceptButton).PerformClick();
        };

        /// <summary>Sets a parameter in the setup form's grid, as the grid does (on the object that owns it).</summary>
        private static void Set(Form setup, string name, object value)
        {
            PropertyGrid grid = Find<PropertyGrid>(setup, "propertyGrid");
            // When the grid shows a custom type descriptor, its properties belong to the object it
            // wraps, so the value has to be set on GetPropertyOwner's result.
            object owner = grid.SelectedObject is ICustomTypeDescriptor view ? view.GetPropertyOwner(null) : grid.SelectedObject;
            // Setting through the PropertyDescriptor writes the value the way the grid's editor
            // does, not just a field; an unknown name gives null here and fails the test.
            TypeDescriptor.GetProperties(owner)[name].SetValue(owner, value);
        }

        [Fact]
        public void FirstStart_WithoutRole_RunsTheWizard_CancelLeavesTheWorkplaceUnset()
        {
            // The new repository's path is kept so the wizard can be pointed back at it after the
            // settings are cleared.
            string repository = addIn.ClntParameters.RepositoryFile;
            Properties.Settings.Default.Role = addIn.ClntParameters.Role = "";
            // The chained assignment clears the saved AI parameters and the live repository file,
            // so the workplace counts as never set up.
            addIn.ClntParameters.RepositoryFile = Properties.Settings.Default.AIParameters = null; // nothing set up yet
            // The live parameters re-read the cleared AI settings; without this the old ones would
            // still be in memory.
            addIn.ClntParameters.ReloadAIParameters();

            // The first run cancels the wizard at once: the single error and the still empty role
            // show that cancelling saves nothing.
            List<string> shown = TestAddIn.Driving(DialogResult.OK, () => ribbon.PathButton.PerformClick(), f => Find<Button>(f, "cancel").PerformClick());
            Assert.Equal(new[] { "Ошибка 7083|Не закончена настройка рабочего места!" }, shown);
            Assert.Equal("", Properties.Settings.Default.Role);

            // the wizard: the workplace step (the role is Modeller by default), Next, the AI step (off), Finish
            shown = TestAddIn.Driving(DialogResult.OK, () => ribbon.PathButton.PerformClick(), f =>
            {
                // Both values go on the first step; "next" then moves to the AI step, where AI
                // stays off, so "save" can finish.
                Set(f, "RepositoryDBType", "SQLite");
                Set(f, "RepositoryFile", repository);
                Find<Button>(f, "next").PerformClick();
                Find<Button>(f, "save").PerformClick();
            });
            // The shown messages are joined into the failure text so an unexpected dialog is
            // visible in the report.
            Assert.True(shown.Count == 0, string.Join("\n", shown));
            Assert.Equal(("Modeller", "SQLite", repository), (Properties.Settings.Default.Role, Properties.Settings.Default.RepositoryDB, Properties.Settings.Default.RepositoryFile));
            Assert.Equal(repository, addIn.ClntParameters.RepositoryFile);
            Assert.Equal("Разработчик модели", ribbon.RoleLabel.Label);
            Assert.True(ribbon.ToolsGroup.Visible);
            // 0 is the result expected when the connection for the model panel is prepared on the
            // repository chosen in the wizard.
            Assert.Equal(0, addIn.Loader.PrepareConnectionForModelPanelOpening(out string err));
        }

        [Fact]
        public void Wizard_WithAIOn_IsNotFinishedWithoutAKnowledgeBase()
        {
            Properties.Settings.Default.Role = addIn.ClntParameters.Role = "";
            // The knowledge base path points to a file that does not exist, so once AI is turned
            // on the AI step cannot be saved.
            Properties.Settings.Default.AIParameters = "{\"IsAI\":false,\"KnowledgeBasePath\":\"/nonexistent/kb.sqlite\",\"ActiveProfileId\":\"p\"," +
                "\"Profiles\":[{\"Id\":\"p\",\"Name\":\"P\",\"BaseUrl\":\"http://127.0.0.1:9\",\"ApiUrl\":\"chat/completions\",\"Model\":\"m\"}]}";
            addIn.ClntParameters.ReloadAIParameters();

            List<string> shown = TestAddIn.Driving(DialogResult.OK, () => ribbon.PathButton.PerformClick(), f =>
            {
                Set(f, "IsAI", true);
                // The AI step is reached with IsAI set to true on the first step.
                Find<Button>(f, "next").PerformClick(); // the AI step shows the LLM profiles
                // This save is refused with the knowledge base message and the wizard stays open,
                // so the cancel that follows produces the unfinished-workplace error.
                Find<Button>(f, "save").PerformClick();
                Find<Button>(f, "cancel").PerformClick();
            });
            Assert.Equal(new[] { "Настройка ИИ|Выберите существующий файл базы знаний.", "Ошибка 7083|Не закончена настройка рабочего места!" }, shown);
            Assert.Equal("", Properties.Settings.Default.Role);
        }

        [Fact]
        public void CommonSetup_SavesTheChangedParameterOfAnySection()
        {
            // The current value is read so the test can flip it, whatever its starting value.
            bool log = addIn.ClntParameters.IsOperLog;
            // Shift+Info opens the form so (InfoButton_Click)
            using (var setup = new ParametersSetup())
            {
                // The Common regime opens the form with its section list instead of the wizard
                // steps.
                setup.RegimtSet(ParametersSetup.SetupRegim.Common);
                setup.Show();
                // Selecting section 4 brings the logging parameters into the grid before IsOperLog
                // is set.
                Find<ListBox>(setup, "navigation").SelectedIndex = 4; // "Журналы"
                Set(setup, "IsOperLog", !log);
                Find<Button>(setup, "save").PerformClick();
                Assert.Equal(DialogResult.OK, setup.DialogResult);
                Assert.True(setup.ParametersChanged);
            }
            // Both the stored setting and the live parameters must show the flipped value.
            Assert.Equal(!log, Properties.Settings.Default.IsOperLog);
            Assert.Equal(!log, addIn.ClntParameters.IsOperLog);
        }

        [Fact]
        public void RepositoryFile_ChosenInTheDialog_IsSetAndClearsTheWorkbooksFolder()
        {
            // a small folder of its own: Mono's file dialog, closed before it has listed a large folder, hangs
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ElveBexRepFile_" + Guid.NewGuid().ToString("N"))).FullName;
            // The working repository is copied so the dialog can choose a real file while the old
            // path points at a file that does not exist.
            string repository = Path.Combine(dir, "Repository.sqlite");
            File.Copy(addIn.ClntParameters.RepositoryFile, repository);
            Properties.Settings.Default.RepositoryFile = addIn.ClntParameters.RepositoryFile = Path.Combine(dir, "old.sqlite");
            // A workbooks folder is set beforehand so the test can show that choosing a repository
            // clears it.
            Properties.Settings.Default.PathSpreadsheets = Path.GetTempPath();

            // Choose types the full path into the name box and accepts; an empty list means no
            // message box appeared.
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => ribbon.RepFileButton.PerformClick(), Choose(repository)));
            Assert.Equal(repository, Properties.Settings.Default.RepositoryFile);
            Assert.Equal(repository, addIn.ClntParameters.RepositoryFile);
            Assert.Null(Properties.Settings.Default.PathSpreadsheets);
            Assert.Equal(Path.GetFileName(repository), ribbon.RepFileLabel.Label);
        }

        [Fact]
        public void WorkbooksFolder_ChosenInTheDialog_TheRepositoryFolderMeansNone()
        {
            // The "N" format gives a GUID without hyphens, so each run gets its own empty folder.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ElveBexBooks_" + Guid.NewGuid().ToString("N"))).FullName;
            Properties.Settings.Default.RepositoryFile = addIn.ClntParameters.RepositoryFile;
            Properties.Settings.Default.PathSpreadsheets = folder;
            // Choose(null) only presses OK, accepting the folder the dialog opened on, which is
            // the one already saved.
            TestAddIn.Driving(DialogResult.OK, () => ribbon.PathButton.PerformClick(), Choose(null));
            Assert.Equal(folder, Properties.Settings.Default.PathSpreadsheets);
            Assert.Equal(folder, addIn.ClntParameters.PathSpreadsheets);

            // no folder: the dialog opens on the repository's folder, which is where the workbooks go anyway
            Properties.Settings.Default.PathSpreadsheets = null;
            // With no folder saved, accepting the repository's folder leaves the setting null, and
            // GetSheetsPath falls back to the repository's folder.
            TestAddIn.Driving(DialogResult.OK, () => ribbon.PathButton.PerformClick(), Choose(null));
            Assert.Null(Properties.Settings.Default.PathSpreadsheets);
            Assert.Equal(Path.GetDirectoryName(addIn.ClntParameters.RepositoryFile), addIn.GetSheetsPath());
            // Directory.Delete without recursion succeeds only because nothing was written into
            // the folder.
            Directory.Delete(folder);
        }

        [Fact]
        public void StorageManager_CreatesALocalStorage_UsesIt_AndDisablesIt()
        {
            ribbon.StorageManagerButton.PerformClick();
            // The manager is found among the open forms; Single fails if the click opened none or
            // more than one, and the using block closes it.
            using (StorageManager manager = Application.OpenForms.OfType<StorageManager>().Single())
            {
                Label state = Find<Label>(manager, "StorageLabel");
                Assert.Equal("Хранилище результатов не подключено", state.Text);
                Find<Button>(manager, "CreateSQLiteButton").PerformClick();
                // The storage code is built from the repository file name: a repository
                // "Repository.sqlite" gives "MSHDataStorage_Repository", stored as
                // MSHDataStorage_Repository.sqlite next to it.
                string code = "MSHDataStorage_" + Path.GetFileNameWithoutExtension(addIn.ClntParameters.RepositoryFile);
                // The status box text is the failure message, so a failed creation reports its
                // reason.
                Assert.True(state.Text == "Хранилище результатов: " + code, Find<TextBox>(manager, "StatusTextBox").Text);
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(addIn.ClntParameters.RepositoryFile), code + ".sqlite")));
                Assert.Contains(addIn.ClntParameters.DBConParameters, c => c.DBCode == code && c.TypeDB == "SQLite");
                var saved = new MSHData.MSHStorage();
                // A separate MSHStorage object reads the saved parameters, which shows the storage
                // was persisted and not only held in the manager.
                Assert.Equal(0, saved.MSHStorageParametersLoadOpn(out string err));
                Assert.Equal(code, saved.DBCode);

                Find<Button>(manager, "CheckButton").PerformClick();
                Assert.EndsWith("Проверка подключения: выполнено", Find<TextBox>(manager, "StatusTextBox").Text.TrimEnd());
                // the dictionaries of the version loaded in the navigator's management tab
                Assert.Equal(0, addIn.RepositoryAdmin.Versions.VersionsLoad("RUS", out err));
                Assert.Equal(0, addIn.RepositoryAdmin.ModelLoad("0", Properties.Settings.Default.Language, out err, true));
                Find<Button>(manager, "DictionariesButton").PerformClick();
                Assert.EndsWith("Обновление справочников: выполнено", Find<TextBox>(manager, "StatusTextBox").Text.TrimEnd());

                // Driving answers Yes to the confirmation that disabling asks for.
                TestAddIn.Driving(DialogResult.Yes, () => Find<Button>(manager, "DisableButton").PerformClick());
                Assert.Equal("Хранилище результатов не подключено", state.Text);
                Assert.Equal(0, saved.MSHStorageParametersLoadOpn(out err));
                // After disabling, the saved parameters no longer name a storage.
                Assert.Null(saved.DBCode);
            }
        }

        private long Count(string sql)
        {
            // A new connection is opened on the repository file for each query, so the counts
            // include whatever the periods window has written.
            using (DbConnection con = new MShSQLiteDbProvider().CreateConnection("Data Source=" + addIn.ClntParameters.RepositoryFile))
            using (DbCommand cmd = con.CreateCommand())
            {
                con.Open();
                cmd.CommandText = sql;
                // Convert.ToInt64 accepts any numeric type ExecuteScalar returns for COUNT(*).
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        [Fact]
        public void PeriodsSetup_BuildsTheCalendarOfTheYears_AndKeepsThem()
        {
            List<string> shown = TestAddIn.Driving(DialogResult.OK, () => ribbon.PeriodsSetupButton.PerformClick(), f =>
            {
                // The two years chosen include a leap year, so the day count below checks leap
                // handling.
                Find<NumericUpDown>(f, "YearFirstNumericUpDown").Value = 2024;
                Find<NumericUpDown>(f, "YearLastNumericUpDown").Value = 2025;
                Find<Button>(f, "PeriodsRefreshButton").PerformClick();
                Find<Button>(f, "CloseButton").PerformClick();
            });
            Assert.Equal(new[] { "Сообщение|Справочники периодов и дней обновлены" }, shown);
            // per year: the year, 2 halves, 4 quarters, 12 months; every day
            Assert.Equal(2 * 19, Count("SELECT COUNT(*) FROM Periods"));
            // 2024 is a leap year: 366 + 365 = 731 days.
            Assert.Equal(366 + 365, Count("SELECT COUNT(*) FROM Days"));
            Assert.Equal(1, Count("SELECT COUNT(*) FROM Periods WHERE PeriodCode = '2024' AND PeriodQDays = 366"));

            // opened again, the window shows the years saved in the repository
            decimal first = 0;
            TestAddIn.Driving(DialogResult.OK, () => ribbon.PeriodsSetupButton.PerformClick(), f =>
            {
                // The value is captured inside the handler because the form is closed before
                // Driving returns.
                first = Find<NumericUpDown>(f, "YearFirstNumericUpDown").Value;
                Find<Button>(f, "CloseButton").PerformClick();
            });
            Assert.Equal(2024, first);
        }
    }
}
