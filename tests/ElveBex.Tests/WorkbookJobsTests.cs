using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using MSHRepository = ElveBex.DraroTro.ZENVIVORepository;

namespace ElveBex.Tests
{
    /// <summary>
    /// The jobs of a model workbook (jobs.md §4 D, E), started from the ribbon, the Excel events and the navigator.
    /// The program's message boxes are answered by the test (they run their own modal loop, in which a timer ticks).
    /// </summary>
    [Collection("ThisAddIn")]
    public class WorkbookJobsTests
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

        /// <summary>
        /// Version 1 of the model of RepositoryTests.NewSheetWithArea, its workbook BOOK_1 created in a new folder
        /// (as the navigator's "Создать" does) and active.
        /// </summary>
        internal static ThisAddIn WithModelWorkbook()
        {
            ThisAddIn addIn = TestAddIn.WithNewRepository();
            MSHRepository repo = addIn.RepositoryDev;
            Assert.Equal(0, repo.Repository_ReLoad(out string err));
            RepositoryTests.NewSheetWithArea(repo);
            Assert.True(0 == repo.Model.General.SaveAllGnObjectsOpn(out err), err);
            MSHVersions versions = addIn.RepositoryAdmin.Versions;
            Assert.Equal(0, versions.VersionsLoad("RUS", out err));
            var version = new MShDicValue { ValName = "План 2027", State = 1, AttrVals = new object[15], HierLinks = new (bool, string, long)[0] };
            version.AttrVals[0] = version.ValName;
            MSHVersions saving = versions.Clone();
            saving.Values = new List<MShDicValue> { version };
            Assert.True(0 == saving.VersionsSaveOpn(null, out err), err);
            Assert.True(0 == versions.CopyDevModelToVersion(version, out err), err);
            Assert.Equal(0, versions.VersionsLoad("RUS", out err));
            Assert.True(0 == addIn.RepositoryAdmin.ModelLoad("1", "RUS", out err, true), err);
            Properties.Settings.Default.PathSpreadsheets = Path.Combine(Path.GetTempPath(), "ElveBexBooks_" + Guid.NewGuid().ToString("N"));
            MShDicValue book = addIn.RepositoryAdmin.Model.General.Values.Single(v => v.GetGnIdnt() == "BOOK");
            int i = 0;
            List<string> shown = Answering(DialogResult.OK, () => i = addIn.WorkBooks.CreateWorkBooks(addIn.RepositoryAdmin, new List<(MShDicValue, MShDicValue)> { (book, null) }, out err));
            Assert.True(i == 0, i + " " + err + string.Join(";", shown));
            return addIn;
        }

        [Fact]
        public void Scratch()
        {
            ThisAddIn addIn = WithModelWorkbook();
            Excel.Workbook wb = addIn.Application.ActiveWorkbook;
            Assert.True(false, wb.Name + " " + wb.FullName + " sheets=" + string.Join(",", wb.Sheets.Cast<Excel.Worksheet>().Select(s => s.Name)));
        }
    }
}
