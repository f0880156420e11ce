/*
 * Tests the Help, Logs and Info buttons of the ribbon against the one shared add-in. Help's window
 * stays open after the click, so the test finds it among Application.OpenForms and disposes it
 * itself. Logs and Info open modal windows, so ReadModal clicks them inside TestAddIn.Driving,
 * which reads the window's text box and closes it while the click is still blocked.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ElveBex.OthForms;
using Xunit;
using MShMessage = ElveBex.DraroTro.ZenviVoMessage;

namespace ElveBex.Tests
{
    /// <summary>
    /// Help, logs and about from the ribbon's note group (Help's window is modeless, Logs and Info are modal).
    /// </summary>
    [Collection("ThisAddIn")]
    public class HelpJobsTests
    {
        [Fact]
        public void HelpButton_ShowsKnowledgeBaseContents_AndFindsSections()
        {
            AiJobsTests.WithAi();
            Globals.Ribbons.MShRibbon.HelpButton.PerformClick();
            // Single fails if no help window or more than one is open; the using block disposes it
            // so the next test does not find it.
            using (HelpForm help = Application.OpenForms.OfType<HelpForm>().Single())
            {
                // Find with true searches nested containers too, so the tree is found inside the
                // tab pages.
                var tree = (TreeView)help.Controls.Find("ContentsTreeView", true).Single();
                TreeNode document = tree.Nodes.Cast<TreeNode>().Single();
                Assert.Equal("Справочники", document.Text);
                Assert.Equal(new[] { "Области" }, document.Nodes.Cast<TreeNode>().Select(n => n.Text));

                var tabs = (TabControl)help.Controls.Find("NavigationTabControl", true).Single();
                // The search controls live on the search tab, which is selected first.
                tabs.SelectedTab = tabs.TabPages["SearchTabPage"];
                help.Controls.Find("SearchTextBox", true).Single().Text = "переменные";
                ((Button)help.Controls.Find("SearchButton", true).Single()).PerformClick();
                var found = (ListView)help.Controls.Find("SearchResultsListView", true).Single();
                // Exactly one hit is expected, and the search also fills the content box with that
                // section's text.
                Assert.Equal("Области", found.Items.Cast<ListViewItem>().Single().Text);
                Assert.Contains("Область связывает справочники и переменные", help.Controls.Find("ContentRichTextBox", true).Single().Text);
            }
        }

        /// <summary>Clicks the button and reads the modal form it opens, then closes it.</summary>
        private static string ReadModal(Microsoft.Office.Tools.Ribbon.RibbonButton button, Func<Form, string> read)
        {
            // Set inside the step, which runs on the window while PerformClick is still blocked.
            string text = null;
            // Driving returns notes of message boxes and unexpected windows, so Assert.Empty
            // requires the click to open only the one window the step handles.
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => button.PerformClick(), f => { text = read(f); f.Close(); }));
            return text;
        }

        [Fact]
        public void LogsButton_ShowsTheOperationsLogTheAddInWrites()
        {
            TestAddIn.Get();
            MShMessage.InformationToLog("проверка журнала операций");
            // Flushes NLog so the written line is already in Operations.log when the form reads
            // the file.
            NLog.LogManager.Flush();
            string shown = ReadModal(Globals.Ribbons.MShRibbon.LogsButton, logs =>
            {
                ((ListBox)logs.Controls.Find("FilesListBox", true).Single()).SelectedItem = "Operations.log";
                return logs.Controls.Find("LogTextBox", true).Single().Text;
            });
            Assert.Contains("INFO проверка журнала операций", shown);
        }

        [Fact]
        public void InfoButton_ShowsTheWorkplaceTheAddInRunsWith()
        {
            // A fresh repository gives a known repository file path for the assertion.
            ThisAddIn addIn = TestAddIn.WithNewRepository();
            string shown = ReadModal(Globals.Ribbons.MShRibbon.InfoButton, info => info.Controls.Find("InfoTextBox", true).Single().Text);
            Assert.Contains("Файл репозитория: " + addIn.ClntParameters.RepositoryFile, shown);
            Assert.Contains("Каталог журналов: " + addIn.ClntParameters.PathLog, shown);
        }
    }
}
