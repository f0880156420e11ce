using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ElveBex.DraroTro;
using Microsoft.Office.Tools.Excel;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using MShError = ElveBex.DraroTro.ZenviVoError;
using MShObject = ElveBex.DraroTro.ZenviVoObject;
using MShSheet = ElveBex.DraroTro.ZenviVoSheet;
using MSHRepository = ElveBex.DraroTro.ZENVIVORepository;
using Newtonsoft.Json;

[assembly: ElveBex.Tests.TestAddIn.CleanStart]

namespace ElveBex.Tests
{
    /// <summary>
    /// The one add-in of the test process (VSTO allows one per process, Globals): started once, the way
    /// StartTests starts it, and pointed at the test's repository and servers by its client parameters.
    /// </summary>
    internal static class TestAddIn
    {
        private static readonly object Gate = new object();

        public static ThisAddIn Get()
        {
            lock (Gate)
            {
                if (Globals.ThisAddIn == null)
                {
                    // each run starts from the settings' defaults, whatever an earlier run saved
                    _ = Properties.Settings.Default.Role; // (Mono resets only the values it has read)
                    Properties.Settings.Default.Reset();
                    var app = new Excel.Application();
                    app.Workbooks.Add();
                    var addIn = new ThisAddIn(new ApplicationFactory(app), null);
                    addIn.RunInitialize();
                    addIn.RunInitializeDataBindings();
                    new MShRibbon();
                    addIn.RunFinishInitialization();
                    started = SnapshotSettings();
                    connections = JsonConvert.SerializeObject(addIn.ClntParameters.DBConParameters);
                }
                else if (resetDue) Reset(Globals.ThisAddIn);
                resetDue = false;
                return Globals.ThisAddIn;
            }
        }

        private static Dictionary<string, object> started; // the settings and connections the add-in started with
        private static string connections;
        private static bool resetDue; // a test has ended: the next one starts clean on its first Get()

        /// <summary>
        /// A clean start, whatever earlier tests left in the one add-in: settings and client parameters of the start,
        /// no unsaved operations, the AI panel off, every workbook closed as the user closes it (the program then
        /// drops its context and the navigator pane of its window) and one new blank workbook active, no storage
        /// connection open. Message boxes this brings up are answered No, other windows cancelled.
        /// </summary>
        private static void Reset(ThisAddIn addIn)
        {
            Excel.Application app = addIn.Application;
            app.EnableEvents = true; // a job stopped by a failure between ExcelReactionOff and ExcelReactionOn
            Driving(DialogResult.No, () =>
            {
                PurgePendingOperations();
                if (Globals.Ribbons.MShRibbon.AIToggleButton.Checked) Globals.Ribbons.MShRibbon.AIToggleButton.PerformClick();
                foreach (var s in started) if (!Equals(Properties.Settings.Default[s.Key], s.Value)) Properties.Settings.Default[s.Key] = s.Value;
                addIn.ClntParameters.DBConParameters = (dynamic)JsonConvert.DeserializeObject(connections, addIn.ClntParameters.DBConParameters.GetType());
                addIn.ClntParameters.ZenviVoParametersInit();
                foreach (Excel.Workbook wb in app.Workbooks.Cast<Excel.Workbook>().ToList())
                {
                    wb.Activate();
                    wb.Close(false);
                }
                app.Workbooks.Add();
            });
            // the panes of the closed windows go with them (Excel drops a window's task panes)
            foreach (Microsoft.Office.Tools.CustomTaskPane pane in addIn.CustomTaskPanes.Where(p => p.Control is ZENVIVORepModel.ModelPanel2)) addIn.CustomTaskPanes.Remove(pane);
            ResetTaskPanes(addIn);
            string err = null;
            foreach (string code in addIn.ExternalDB.DBConnections.Keys.ToList()) addIn.ExternalDB.CloseDB(code, ref err);
        }

        /// <summary>Before and after every test of the assembly: the next test starts clean; no test waits forever on a modal window.</summary>
        [AttributeUsage(AttributeTargets.Assembly)]
        internal sealed class CleanStartAttribute : Xunit.Sdk.BeforeAfterTestAttribute
        {
            private static readonly List<string> closed = new List<string>();
            private static readonly Dictionary<Form, DateTime> seen = new Dictionary<Form, DateTime>();
            // a modal window no test answers within 15 s is cancelled and noted, and the test fails
            private static readonly System.Threading.Timer watchdog = new System.Threading.Timer(_ =>
            {
                lock (closed)
                    try
                    {
                        foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                        {
                            if (!seen.ContainsKey(f)) seen[f] = DateTime.Now;
                            else if (DateTime.Now - seen[f] > TimeSpan.FromSeconds(15) && seen[f] != DateTime.MaxValue)
                            {
                                seen[f] = DateTime.MaxValue;
                                closed.Add(f.GetType().Name + " '" + f.Text + "' " + f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f));
                                f.BeginInvoke((Action)(() => f.DialogResult = DialogResult.Cancel));
                            }
                        }
                    }
                    catch (InvalidOperationException) { } // the forms changed meanwhile: next time
            }, null, 1000, 1000);

            public override void After(MethodInfo methodUnderTest)
            {
                resetDue = true;
                lock (closed)
                {
                    string left = string.Join("; ", closed);
                    closed.Clear();
                    seen.Clear();
                    Assert.True(left.Length == 0, "unanswered modal windows, closed after 15 s: " + left);
                }
            }
        }

        /// <summary>
        /// Runs act as a user answers the modal windows it opens: a message box with answer (noted "caption|text"); the other
        /// windows, in turn, by steps (each from the tick after it shows, outside the tick, so that what a step opens is answered
        /// too); windows beyond the steps cancelled (noted "window Type"). Returns the notes; a step's failure cancels its window
        /// and is thrown after act; every step must have had its window.
        /// </summary>
        public static List<string> Driving(DialogResult answer, Action act, params Action<Form>[] steps)
        {
            var shown = new List<string>();
            HashSet<Form> seen = new HashSet<Form>(), handled = new HashSet<Form>();
            int driven = 0;
            Exception failed = null;
            var timer = new Timer { Interval = 30 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                    if (f.GetType().Name == "MessageBoxForm")
                    {
                        shown.Add(f.Text + "|" + f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f));
                        f.DialogResult = answer;
                    }
                    else if (!seen.Add(f) && handled.Add(f))
                    {
                        if (driven == steps.Length) { shown.Add("window " + f.GetType().Name); f.DialogResult = DialogResult.Cancel; continue; }
                        Action<Form> step = steps[driven++];
                        f.BeginInvoke((Action)(() =>
                        {
                            try { step(f); }
                            catch (Exception ex) { failed = failed ?? ex; f.DialogResult = DialogResult.Cancel; }
                        }));
                    }
            };
            timer.Start();
            try { act(); }
            finally { timer.Dispose(); }
            if (failed != null) throw new Exception("a step failed", failed);
            Assert.True(driven == steps.Length, "windows driven: " + driven + " of " + steps.Length);
            return shown;
        }

        /// <summary>Runs a development operation on the repository's model the way the navigator's operation manager runs it.</summary>
        public static void Run(MSHRepository repo, string code, MShDicValue target, string input)
        {
            var manager = new GeneralObjects.MShOperationManager(repo.registryOperations, null, repo);
            GeneralObjects.MShOperationResult r = manager.StartFromAi(code, new GeneralObjects.MShOperationTarget { ObjectType = GeneralObjects.MShGnOperationsRegistrar.GetObjectTypeKey((MSHGnTypes)target.GetGnType()), ObjectId = target.ValCode }, input);
            Assert.True(r.Success, code + ": " + r.ErrorText);
        }

        /// <summary>Forgets the navigator pane as closing the workbook of its window does: the ribbon's button opens a new one.</summary>
        public static void ResetTaskPanes(ThisAddIn addIn)
        {
            typeof(ThisAddIn).GetField("CTP2", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(addIn, null);
            typeof(ThisAddIn).GetField("CTPWndHwnd2", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(addIn, -1);
            addIn.ModelPanel2 = null;
        }

        /// <summary>Runs the object's item of the navigator's tree menu (the handler its menu item calls); returns the object it created, if any.</summary>
        public static MShDicValue CallTreeMenu(ZENVIVORepModel.ModelPanel2 panel, MShDicValue on, string operationCode)
        {
            var before = Globals.ThisAddIn.RepositoryDev.Model.General.Values.ToList();
            panel.GetType().GetMethod("ExecuteDevelopmentTreeOperationFromMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, new object[] { on, operationCode });
            return Globals.ThisAddIn.RepositoryDev.Model.General.Values.Except(before).SingleOrDefault();
        }

        /// <summary>The object's private field (a window's control, a panel's state).</summary>
        public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>Drops the unsaved operations earlier tests left.</summary>
        public static void PurgePendingOperations()
        {
            foreach (GeneralObjects.MShExecutedOperation op in GeneralObjects.MShOperationManager.GetAllPendingOperations())
                GeneralObjects.MShOperationManager.RemovePendingOperation(op.ExecutionId);
        }

        public static Dictionary<string, object> SnapshotSettings() =>
            Properties.Settings.Default.Properties.Cast<System.Configuration.SettingsProperty>().ToDictionary(p => p.Name, p => Properties.Settings.Default[p.Name]);

        /// <summary>The jobs save the settings: the snapshot put back, saved and read into the client parameters.</summary>
        public static void RestoreSettings(Dictionary<string, object> settings)
        {
            foreach (var s in settings) Properties.Settings.Default[s.Key] = s.Value;
            Properties.Settings.Default.Save();
            Globals.ThisAddIn.ClntParameters.ZenviVoParametersInit();
        }

        /// <summary>
        /// The PostgreSQL of the storage tests (.ci/run sets ELVEBEX_PG; else the database the README's "Storage" makes) with its
        /// schema elvebex_test made anew; returns the connection string into that schema.
        /// </summary>
        public static string ResetPgSchema()
        {
            string pg = Environment.GetEnvironmentVariable("ELVEBEX_PG") ?? "Host=127.0.0.1;Port=5432;Database=elvebex;Username=elvebex;Password=elvebex";
            using (var con = new Npgsql.NpgsqlConnection(pg))
            using (var cmd = new Npgsql.NpgsqlCommand("DROP SCHEMA IF EXISTS elvebex_test CASCADE; CREATE SCHEMA elvebex_test", con))
            {
                con.Open();
                cmd.ExecuteNonQuery();
            }
            return pg + ";Search Path=elvebex_test";
        }

        public static string RepoRoot()
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(TestAddIn).Assembly.Location));
            while (!File.Exists(Path.Combine(dir.FullName, "ElveBex.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>A new repository made from src/Repository/Repository.sql, set as the add-in's repository.</summary>
        public static ThisAddIn WithNewRepository()
        {
            ThisAddIn addIn = Get();
            string file = Path.Combine(Path.GetTempPath(), "ElveBexRepo_" + Guid.NewGuid().ToString("N") + ".sqlite");
            using (DbConnection con = new MShSQLiteDbProvider().CreateConnection("Data Source=" + file))
            {
                con.Open();
                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = File.ReadAllText(Path.Combine(RepoRoot(), "src", "Repository", "Repository.sql"));
                    cmd.ExecuteNonQuery();
                }
            }
            string err = null;
            addIn.Loader.CloseDB(ref err);
            addIn.ClntParameters.RepositoryDBType = "SQLite";
            addIn.ClntParameters.RepositoryFile = file;
            addIn.Loader.ConnectionsSet();
            addIn.RepositoryStructureSet();
            // what belonged to the former repository: its sheets, loaded version and storage (read again from the new one)
            addIn.RepositoryDev.Sheets.Clear();
            addIn.RepositoryAdmin.Sheets.Clear();
            addIn.RepositoryAdmin.VerCodeLoaded = null;
            addIn.RepositoryDev.Storage = new MSHData.MSHStorage();
            addIn.RepositoryAdmin.Storage = new MSHData.MSHStorage();
            return addIn;
        }

        /// <summary>
        /// The development model copied to a new version "План 2027", made as the administrator's panel makes it
        /// (SaveNewManagementVersion); returns the versions read again.
        /// </summary>
        public static MSHVersions NewVersion()
        {
            MSHVersions versions = Globals.ThisAddIn.RepositoryAdmin.Versions;
            Assert.Equal(0, versions.VersionsLoad("RUS", out string err));
            var version = new MShDicValue { ValName = "План 2027", State = 1, AttrVals = new object[15], HierLinks = new (bool, string, long)[0] };
            version.AttrVals[0] = version.ValName;
            MSHVersions saving = versions.Clone();
            saving.Values = new List<MShDicValue> { version };
            Assert.True(0 == saving.VersionsSaveOpn(null, out err), err);
            Assert.True(0 == versions.CopyDevModelToVersion(version, out err), err);
            Assert.Equal(0, versions.VersionsLoad("RUS", out err));
            return versions;
        }
    }

    /// <summary>The repository job: the schema shipped as SQL carries a model through the program's own loader.</summary>
    [Collection("ThisAddIn")]
    public class RepositoryTests
    {
        private static List<string> Describe(MShFullModel model)
            => model.Model.General.Values.Select(v => string.Join("|", v.AttrVals[0], v.AttrVals[1], v.GetGnType(), v.GetGnIdnt(),
                   model.Model.GetGnIdntByCode(v.GetGnParent()))).OrderBy(s => s).ToList();

        [Fact]
        public void EmptyRepository_LoadsVersionsAndRootObjects()
        {
            ThisAddIn addIn = TestAddIn.WithNewRepository();

            Assert.Equal(0, addIn.RepositoryAdmin.Versions.VersionsLoad("RUS", out string err));
            Assert.Null(err);
            MShDicValue dev = Assert.Single(addIn.RepositoryAdmin.Versions.Values);
            Assert.Equal(("0", "Базовая версия"), (dev.ValCode, dev.ValName));

            Assert.Equal(0, addIn.RepositoryDev.Repository_ReLoad(out err));
            List<MShDicValue> general = addIn.RepositoryDev.Model.General.Values;
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, general.Select(v => v.ValCode).OrderBy(c => c));
            Assert.All(general, v => Assert.Null(v.GetGnParent()));
            Assert.Equal((int)MSHGnTypes.SystemFolder, general.Single(v => v.ValCode == Properties.Settings.Default.ModelCode).GetGnType());
            Assert.Equal("Показатели", addIn.RepositoryDev.Model.Measures.ObjName);
            Assert.Empty(addIn.RepositoryDev.Model.Measures.Values);
        }

        /// <summary>A workbook BOOK with sheet SHEET holding area AREA, made as the navigator makes them (not saved).</summary>
        internal static (MShDicValue Sheet, MShDicValue Area) NewSheetWithArea(MSHRepository repo)
        {
            MSHGeneralObjects general = repo.Model.General;
            MShDicValue book = general.GnValueCreate(MSHGnTypes.Workbook, out MShError e);
            Assert.True(e.ErrCode == 0, e.ErrMessage);
            MShDicValue sheet = general.GnValueCreate(MSHGnTypes.Worksheet, out e, book.ValCode);
            Assert.True(e.ErrCode == 0, e.ErrMessage);
            MShDicValue area = general.GnValueCreate(MSHGnTypes.Area, out e, sheet.ValCode);
            Assert.True(e.ErrCode == 0, e.ErrMessage);
            // what the operation manager marks for a created area (MShOperationManager, GnCreate_9)
            general.UpdateStatuses.SetUpdate(area.ValCode, MSHUpdateObject.GeneralObject, MSHUpdateObject.AreaParameters, MSHUpdateObject.AreaDictionaries);
            foreach ((MShDicValue v, string name) in new[] { (book, "BOOK"), (sheet, "SHEET"), (area, "AREA") })
                Assert.Equal(0, general.GnValueEditDescription(new MShObject { ObjCode = v.ValCode, ObjName = name.ToLower(), ObjFullName = name + " плана", FormulaIdent = name }, out _).ErrCode);
            return (sheet, area);
        }

        /// <summary>A measure of the area on the sheet, as the measures editor adds it (MShGnOperationsRegistrar, ADD).</summary>
        internal static void AddMeasure(MSHRepository repo, MShDicValue sheet, MShDicValue area, string name = "Продажи", string idnt = "SALES", string book = "BOOK")
        {
            repo.Model.Measures.Values.Add(new MShDicValue
            {
                ValCode = Globals.ThisAddIn.GetTemporySequenceForObject().ToString(), ValName = name, State = 1, HierLinks = new (bool, string, long)[0],
                AttrVals = new object[] { name, name + ", тыс.", area.ValCode, sheet.ValCode, book, sheet.GetGnIdnt(), idnt, "DOUBLE", 10L, "тыс.", null }
            });
            repo.Model.General.UpdateStatuses.SetUpdate(area.ValCode, MSHUpdateObject.Measures);
        }

        [Fact]
        public void ModelSavedByTheProgram_ReloadsTheSame()
        {
            ThisAddIn addIn = TestAddIn.WithNewRepository();
            MSHRepository repo = addIn.RepositoryDev;
            Assert.Equal(0, repo.Repository_ReLoad(out string err));
            (MShDicValue sheet, MShDicValue area) = NewSheetWithArea(repo);
            AddMeasure(repo, sheet, area);

            Assert.True(0 == repo.Model.General.SaveAllGnObjectsOpn(out err), err);
            Assert.True(long.Parse(area.ValCode) < 1000, "the repository gives saved objects their codes");
            List<string> saved = Describe(repo);

            Assert.Equal(0, repo.Repository_ReLoad(out err));
            Assert.Equal(saved, Describe(repo));
            Assert.Contains("book|BOOK плана|2|BOOK|MODEL", saved);
            Assert.Contains("sheet|SHEET плана|4|SHEET|BOOK", saved);
            Assert.Contains("area|AREA плана|9|AREA|SHEET", saved);

            // the sheet loads with its area and the area's dictionaries (the measures on X) that the save wrote
            Assert.True(0 == addIn.Loader.LoadSheetOpn2(repo, sheet.ValCode, out MShSheet loaded, out err), err);
            MShArea loadedArea = Assert.Single(loaded.Areas);
            Assert.Equal(area.ValCode, loadedArea.ObjCode);
            Assert.Equal(Properties.Settings.Default.MeasuresCode, Assert.Single(loadedArea.AxisX.Dics).Selection.DicCode);
            MShDicValue measure = Assert.Single(repo.Model.Measures.Values);
            Assert.Equal(new[] { "Продажи", "Продажи, тыс.", area.ValCode, sheet.ValCode, "BOOK", "SHEET", "SALES", "DOUBLE", "10", "тыс.", "" },
                measure.AttrVals.Select(Convert.ToString));
        }

        [Fact]
        public void DevelopmentModelCopiedToANewVersion_LoadsAsThatVersion()
        {
            ThisAddIn addIn = TestAddIn.WithNewRepository();
            MSHRepository repo = addIn.RepositoryDev;
            Assert.Equal(0, repo.Repository_ReLoad(out string err));
            NewSheetWithArea(repo);
            Assert.True(0 == repo.Model.General.SaveAllGnObjectsOpn(out err), err);

            // a new version as the administrator's panel makes it (SaveNewManagementVersion), then the copy
            MSHVersions versions = TestAddIn.NewVersion();
            Assert.Equal(new[] { "1|План 2027", "0|Базовая версия" }, versions.Values.Select(v => v.ValCode + "|" + v.ValName));
            Assert.NotNull(versions.Values[0].AttrVals[1]);
            Assert.True(0 == addIn.RepositoryAdmin.ModelLoad("1", "RUS", out err, true), err);
            Assert.Equal(Describe(repo), Describe(addIn.RepositoryAdmin));
        }
    }
}
