using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ElveBex.AI;
using Xunit;

namespace ElveBex.Tests
{
    /// <summary>
    /// The AI jobs from the ribbon: the add-in's one AI runtime talks to the LLM stand-in (stubs/LLM/server.py)
    /// and reads a knowledge base built from a small source folder; both are made once for the test process.
    /// </summary>
    [Collection("ThisAddIn")]
    public class AiJobsTests
    {
        private static Process llm;
        private static string llmUrl, kbPath;

        /// <summary>The add-in on a new repository, its AI settings pointed at the stand-in and the test knowledge base.</summary>
        internal static ThisAddIn WithAi()
        {
            ThisAddIn addIn = TestAddIn.WithNewRepository();
            if (llm == null) Start();
            var store = new LLMProfileStore();
            store.LoadForSetup(true);
            store.ReplaceAll(new[] { new LLMProfile { Id = "standin", Name = "Stand-in", BaseUrl = llmUrl, ApiUrl = "chat/completions", Model = "standin-model" } }, "standin", kbPath);
            addIn.ClntParameters.ReloadAIParameters();
            return addIn;
        }

        private static void Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // python3 stubs/LLM/server.py PORT, ended with the test process (setpriv --pdeathsig)
            llm = Process.Start(new ProcessStartInfo("setpriv", "--pdeathsig KILL python3 \"" + Path.Combine(TestAddIn.RepoRoot(), "stubs", "LLM", "server.py") + "\" " + port) { UseShellExecute = false });
            llmUrl = "http://127.0.0.1:" + port;
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { Thread.Sleep(50); }
            }

            // the knowledge base's source folder, beside the tests (made anew by each run)
            string folder = Path.Combine(Path.GetDirectoryName(typeof(AiJobsTests).Assembly.Location), "aikb");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(Path.Combine(folder, "ai", "contracts"));
            Directory.CreateDirectory(Path.Combine(folder, "docs"));
            File.WriteAllText(Path.Combine(folder, "ai", "contracts", "contract_registry.json"),
                "{\"registry_version\":\"1\",\"contracts\":[{\"contract_id\":\"guide\",\"document_id\":\"docs_guide\"}]}");
            File.WriteAllText(Path.Combine(folder, "docs", "guide.md"),
                "---\naudience: human_ai\n---\n# Справочники\n\nСправочник хранит значения измерения. Ключевое слово: квазиоборот.\n\n# Области\n\nОбласть связывает справочники и переменные.\n");
            Assert.True(SQLiteAIKnowledgeBase.RebuildIndex(folder, "gpt37_20260623", out string err), err);
            kbPath = Path.Combine(folder, "kb.sqlite");
        }

        /// <summary>The user closes the navigator's task pane (if a test left it open): the AI panel leaves the model modes.</summary>
        internal static void CloseNavigator(ThisAddIn addIn)
        {
            foreach (Microsoft.Office.Tools.CustomTaskPane pane in addIn.CustomTaskPanes.Where(p => p.Control is ZENVIVORepModel.ModelPanel2)) pane.Visible = false;
        }

        internal static void Click(Control owner, string name)
        {
            Control control = owner.Controls.Find(name, true).Single();
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        internal static void WaitUntil(Func<bool> done, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done(), "timed out");
        }

        [Fact]
        public void AIToggle_ShowsPanel_SwitchesToFullWindowAndBack_AndHides()
        {
            ThisAddIn addIn = WithAi();
            CloseNavigator(addIn);
            var toggle = Globals.Ribbons.MShRibbon.AIToggleButton;
            toggle.PerformClick();
            try
            {
                Assert.True(toggle.Checked);
                AI_Panel panel = addIn.AIPanel;
                Assert.NotNull(panel);
                Microsoft.Office.Tools.CustomTaskPane pane = addIn.CustomTaskPanes.Single(p => p.Control == panel);
                Assert.True(pane.Visible);
                Assert.Equal("ИИ-помощник", pane.Title);
                Assert.Equal("Информационный режим", panel.Controls.Find("RoleTitleLabel", true).Single().Text);

                Click(panel, "ExpandLabel");
                AI_Panel_Form form = Application.OpenForms.OfType<AI_Panel_Form>().Single();
                Assert.True(form.Visible);
                Assert.False(pane.Visible);
                Assert.Equal(AIWindowMode.Full, addIn.aiController.CurrentView);

                Click(form.FullPanel, "CompactLabel");
                Assert.False(form.Visible);
                Assert.True(pane.Visible);
            }
            finally
            {
                toggle.PerformClick();
            }
            Assert.False(toggle.Checked);
            Assert.All(addIn.CustomTaskPanes.Where(p => p.Control is AI_Panel), p => Assert.False(p.Visible));
        }

        /// <summary>Sends the prompt from the panel's own prompt box and send label; waits for the answer.</summary>
        internal static AIPanelHistoryEntry Ask(ThisAddIn addIn, string prompt)
        {
            AI_Panel panel = addIn.AIPanel;
            panel.CompactPanel.SetPromptText(prompt);
            Click(panel, "SendLabel");
            AIPanelHistoryEntry entry = addIn.aiController.Workspace.GetCurrentEntries().Last();
            Assert.Equal(prompt, entry.Prompt);
            WaitUntil(() => entry.State != AIRequestState.Thinking && !addIn.aiController.IsRequestRunning);
            return entry;
        }

        [Fact]
        public void InformationQuestion_IsAnsweredFromTheKnowledgeBase()
        {
            ThisAddIn addIn = WithAi();
            CloseNavigator(addIn);
            var toggle = Globals.Ribbons.MShRibbon.AIToggleButton;
            toggle.PerformClick();
            try
            {
                AIPanelHistoryEntry entry = Ask(addIn, "Что такое квазиоборот? {\"relation\":\"new_request\",\"request_type\":\"information\",\"history_required\":false,\"history_query\":\"\",\"context_request\":\"none\"," +
                    "\"lanmero_knowledge_required\":true,\"internet_required\":false,\"required_read\":\"none\",\"concept_ids\":[],\"kb_queries\":[\"квазиоборот\"],\"kb_document_ids\":[]}");
                Assert.True(entry.State == AIRequestState.Completed, entry.State + ": " + entry.ErrorText);
                // the stand-in quotes the material the program put before it: the chunk found in the knowledge base
                Assert.Contains("Справочник хранит значения измерения", entry.Response);
                Assert.Contains("Справочник хранит значения измерения", addIn.AIPanel.Controls.Find("ConversationRichTextBox", true).Single().Text);
            }
            finally
            {
                toggle.PerformClick();
            }
        }

        [Fact]
        public void LLMSetup_AddedProfile_IsSavedInSettings_AndBecomesTheActiveProfile()
        {
            ThisAddIn addIn = WithAi();
            string saved = Properties.Settings.Default.AIParameters;
            try
            {
                // as ThisAddIn.ShowAISettings opens it (there modal)
                var store = new LLMProfileStore();
                store.LoadForSetup(addIn.ClntParameters.IsAI);
                using (var setup = new LLMSetup(store))
                {
                    setup.Show();
                    ((Button)setup.Controls.Find("AddProfileButton", true).Single()).PerformClick();
                    setup.Controls.Find("NameTextBox", true).Single().Text = " Локальная ";
                    setup.Controls.Find("BaseUrlTextBox", true).Single().Text = llmUrl;
                    setup.Controls.Find("ModelTextBox", true).Single().Text = "local-model";
                    setup.Controls.Find("ApiKeyEnvironmentTextBox", true).Single().Text = "";
                    setup.AcceptButton.PerformClick();
                    Assert.Equal(DialogResult.OK, setup.DialogResult);
                }

                addIn.ClntParameters.ReloadAIParameters();
                Assert.True(addIn.ClntParameters.HasConfiguredAIParameters());
                Assert.Equal(new[] { "Stand-in", "Локальная" }, addIn.ClntParameters.AIParameters.Profiles.Select(p => p.Name));
                Assert.Equal(kbPath, addIn.ClntParameters.AIParameters.KnowledgeBasePath);
                LLMProfile active = addIn.ClntParameters.GetActiveAIProfile();
                Assert.Equal(("Локальная", llmUrl, "chat/completions", "local-model", ""), (active.Name, active.BaseUrl, active.ApiUrl, active.Model, active.ApiKeyEnvironmentVariable));
            }
            finally
            {
                Properties.Settings.Default.AIParameters = saved;
                addIn.ClntParameters.ReloadAIParameters();
            }
        }

        [Fact]
        public void AdministrationMode_ReadsTheRepositoryModelThroughTheModelTools()
        {
            ThisAddIn addIn = WithAi();
            Assert.Equal(0, addIn.RepositoryDev.Repository_ReLoad(out string err));
            RepositoryTests.NewSheetWithArea(addIn.RepositoryDev);
            Assert.True(0 == addIn.RepositoryDev.Model.General.SaveAllGnObjectsOpn(out err), err);
            string role = Properties.Settings.Default.Role;
            Properties.Settings.Default.Role = addIn.ClntParameters.Role = "Modeller";
            var host = new Form(); // the host docks the navigator's task pane in Excel's window
            var toggle = Globals.Ribbons.MShRibbon.AIToggleButton;
            try
            {
                Globals.Ribbons.MShRibbon.ModPanelButton.PerformClick();
                host.Controls.Add(addIn.ModelPanel2);
                host.Show();
                var tabs = (TabControl)addIn.ModelPanel2.Controls.Find("ModelPanelTabControl", true).Single();
                tabs.SelectedTab = tabs.TabPages["ManagmentTabPage"];
                toggle.PerformClick();
                Assert.Equal("Режим администрирование", addIn.AIPanel.Controls.Find("RoleTitleLabel", true).Single().Text);

                // the stand-in calls the tool the prompt names, with the JSON after it (the routing answers ride along)
                AIPanelHistoryEntry entry = Ask(addIn, "Какие книги есть? model_search_objects {\"query\":\"BOOK\",\"relation\":\"new_request\",\"request_type\":\"information\",\"history_required\":false,\"history_query\":\"\",\"context_request\":\"none\"," +
                    "\"lanmero_knowledge_required\":false,\"internet_required\":false,\"required_read\":\"administration\",\"concept_ids\":[],\"kb_queries\":[],\"kb_document_ids\":[]}");
                Assert.True(entry.State == AIRequestState.Completed, entry.State + ": " + entry.ErrorText);
                AIExecutedToolCall call = Assert.Single(entry.ToolCalls);
                Assert.Equal("model_search_objects", call.Name);
                Assert.Contains("\"Path\":\"Модель/BOOK плана\"", call.ResultJson);
            }
            finally
            {
                toggle.PerformClick();
                CloseNavigator(addIn);
                host.Controls.Clear();
                host.Dispose();
                Properties.Settings.Default.Role = addIn.ClntParameters.Role = role;
            }
        }
    }
}
