using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ElveBex.AI;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.Tests
{
    /// <summary>
    /// The AI jobs from the ribbon: the add-in's one AI runtime talks to the LLM stand-in (stubs/LLM/server.py, with the
    /// answers a test scripts: llm_script.py) and reads a knowledge base built from a small source folder; both are
    /// made once for the test process.
    /// </summary>
    [Collection("ThisAddIn")]
    public class AiJobsTests
    {
        private static Process llm;
        private static string llmUrl, kbPath, answers;

        /// <summary>The add-in on a new repository, its AI settings pointed at the stand-in and the test knowledge base.</summary>
        internal static ThisAddIn WithAi()
        {
            // Every call gets a fresh repository, but the LLM process and the knowledge base are
            // built only on the first call.
            ThisAddIn addIn = TestAddIn.WithNewRepository();
            // This check is not locked; it relies on the "ThisAddIn" collection, which xUnit runs
            // one test at a time.
            if (llm == null) Start();
            var store = new LLMProfileStore();
            store.LoadForSetup(true);
            // Replaces all stored profiles with the single "standin" profile, makes it active and
            // sets kbPath as the knowledge base, so profiles added by earlier tests do not carry
            // over.
            store.ReplaceAll(new[] { new LLMProfile { Id = "standin", Name = "Stand-in", BaseUrl = llmUrl, ApiUrl = "chat/completions", Model = "standin-model" } }, "standin", kbPath);
            // Reloads after the store write so that ClntParameters picks up the profile and
            // knowledge-base path just saved.
            addIn.ClntParameters.ReloadAIParameters();
            return addIn;
        }

        private static void Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // python3 llm_script.py PORT ANSWERS (the stand-in with scripted answers), ended with the test process (setpriv --pdeathsig)
            answers = Path.Combine(Path.GetDirectoryName(typeof(AiJobsTests).Assembly.Location), "llm_answers.json");
            // The script path and the answers path are each wrapped in quotes, so folders with
            // spaces stay single arguments on the command line.
            llm = Process.Start(new ProcessStartInfo("setpriv", "--pdeathsig KILL python3 \"" + Path.Combine(TestAddIn.RepoRoot(), "tests", "ElveBex.Tests", "llm_script.py") + "\" " + port + " \"" + answers + "\"") { UseShellExecute = false });
            llmUrl = "http://127.0.0.1:" + port;
            for (int i = 0; i < 100; i++)
            {
                // The client is disposed at once; only a successful connect matters, and break
                // leaves the polling loop.
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { Thread.Sleep(50); }
            }

            // the knowledge base's source folder, beside the tests (made anew by each run)
            string folder = Path.Combine(Path.GetDirectoryName(typeof(AiJobsTests).Assembly.Location), "aikb");
            // Deleting the folder first keeps a stale kb.sqlite or document from an earlier run
            // out of the new index.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(Path.Combine(folder, "ai", "contracts"));
            Directory.CreateDirectory(Path.Combine(folder, "docs"));
            // The registry maps all five contract ids to the one document docs_guide, so each
            // contract id resolves to guide.md.
            File.WriteAllText(Path.Combine(folder, "ai", "contracts", "contract_registry.json"),
                "{\"registry_version\":\"1\",\"contracts\":[{\"contract_id\":\"guide\",\"document_id\":\"docs_guide\"}," +
                "{\"contract_id\":\"design_planned_objects_core\",\"document_id\":\"docs_guide\"},{\"contract_id\":\"workbook_sheet_architecture_reference\",\"document_id\":\"docs_guide\"}," +
                "{\"contract_id\":\"planning_from_fact\",\"document_id\":\"docs_guide\"},{\"contract_id\":\"long_task_final_validation_stage\",\"document_id\":\"docs_guide\"}]}");
            // The guide has front matter and two headings. "квазиоборот" appears only in the first
            // section, which is why the information test expects that section's first sentence
            // back.
            File.WriteAllText(Path.Combine(folder, "docs", "guide.md"),
                "---\naudience: human_ai\n---\n# Справочники\n\nСправочник хранит значения измерения. Ключевое слово: квазиоборот.\n\n# Области\n\nОбласть связывает справочники и переменные.\n");
            // RebuildIndex reports failure through err, and err becomes the assertion message, so
            // a failed build names its cause.
            Assert.True(SQLiteAIKnowledgeBase.RebuildIndex(folder, "gpt37_20260623", out string err), err);
            // The rebuilt index is expected at kb.sqlite inside the source folder; WithAi hands
            // this path to the profile store.
            kbPath = Path.Combine(folder, "kb.sqlite");
        }

        /// <summary>The user closes the navigator's task pane (if a test left it open): the AI panel leaves the model modes.</summary>
        internal static void CloseNavigator(ThisAddIn addIn)
        {
            // Hides, but does not remove, every pane holding ModelPanel2. With no navigator shown,
            // the panel is in its information role, which the first tests check.
            foreach (Microsoft.Office.Tools.CustomTaskPane pane in addIn.CustomTaskPanes.Where(p => p.Control is ZENVIVORepModel.ModelPanel2)) pane.Visible = false;
        }

        /// <summary>
        /// Presses a control by its name anywhere under owner. Find searches nested controls, and
        /// Single fails the test if the name is missing or appears twice.
        /// </summary>
        internal static void Click(Control owner, string name)
        {
            Control control = owner.Controls.Find(name, true).Single();
            // OnClick is protected, so it is called through reflection. This raises Click as a
            // user's click would, and it also works for Labels, which have no PerformClick.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Waits up to seconds (30 by default) for done. The test thread is the UI thread, so it
        /// pumps messages with Application.DoEvents to let work that reports back to it run.
        /// </summary>
        internal static void WaitUntil(Func<bool> done, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // Checks done once more after the loop, so a condition that became true at the
            // deadline still passes; otherwise the message is "timed out".
            Assert.True(done(), "timed out");
        }

        /// <summary>Asks from the panel, the LLM answering a stage whose system prompt contains a key of script with its JSON.</summary>
        internal static AIPanelHistoryEntry Ask(ThisAddIn addIn, string prompt, JObject script)
        {
            File.WriteAllText(answers, script.ToString());
            try { return Ask(addIn, prompt); }
            finally { File.Delete(answers); }
        }

        [Fact]
        public void AIToggle_ShowsPanel_SwitchesToFullWindowAndBack_AndHides()
        {
            ThisAddIn addIn = WithAi();
            // Closes the navigator first so the panel opens in the information role asserted
            // below.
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

                // ExpandLabel moves the panel into the full-window form: the form is shown, the
                // task pane is hidden and the controller's view becomes Full.
                Click(panel, "ExpandLabel");
                AI_Panel_Form form = Application.OpenForms.OfType<AI_Panel_Form>().Single();
                Assert.True(form.Visible);
                Assert.False(pane.Visible);
                Assert.Equal(AIWindowMode.Full, addIn.aiController.CurrentView);

                // CompactLabel reverses that: it hides the form and shows the task pane again.
                Click(form.FullPanel, "CompactLabel");
                Assert.False(form.Visible);
                Assert.True(pane.Visible);
            }
            finally
            {
                // The toggle is pressed again in finally so the panel is closed even when an
                // assertion above failed.
                toggle.PerformClick();
            }
            Assert.False(toggle.Checked);
            // After the second press, every pane holding an AI_Panel must be hidden, not just the
            // one found at the start.
            Assert.All(addIn.CustomTaskPanes.Where(p => p.Control is AI_Panel), p => Assert.False(p.Visible));
        }

        /// <summary>Sends the prompt from the panel's own prompt box and send label; waits for the answer.</summary>
        internal static AIPanelHistoryEntry Ask(ThisAddIn addIn, string prompt)
        {
            AI_Panel panel = addIn.AIPanel;
            // Types the prompt into the compact panel's box, the same place a user types.
            panel.CompactPanel.SetPromptText(prompt);
            Click(panel, "SendLabel");
            // Reads the entry right after the click as the last one in the workspace, so sending
            // must add the entry before the click returns; the prompt check confirms it is the new
            // one.
            AIPanelHistoryEntry entry = addIn.aiController.Workspace.GetCurrentEntries().Last();
            Assert.Equal(prompt, entry.Prompt);
            // Waits both for the entry to leave Thinking and for the controller to report no
            // running request, so the test reads the result only after both have settled.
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
                // The state and ErrorText go into the failure message, so a failed request shows
                // why.
                Assert.True(entry.State == AIRequestState.Completed, entry.State + ": " + entry.ErrorText);
                // the stand-in quotes the material the program put before it: the chunk found in the knowledge base
                Assert.Contains("Справочник хранит значения измерения", entry.Response);
                // Also checks the conversation box, so the answer reached the screen and not only
                // the history entry.
                Assert.Contains("Справочник хранит значения измерения", addIn.AIPanel.Controls.Find("ConversationRichTextBox", true).Single().Text);
            }
            finally
            {
                toggle.PerformClick();
            }
        }

        [Fact]
        public void LLMSetup_OpenedFromThePanel_AddedProfile_IsSaved_AndAnswersTheNextQuestion()
        {
            ThisAddIn addIn = WithAi();
            CloseNavigator(addIn);
            // The saved settings string is restored in finally, because the setup dialog writes
            // the new profile into user settings.
            string saved = Properties.Settings.Default.AIParameters;
            var toggle = Globals.Ribbons.MShRibbon.AIToggleButton;
            toggle.PerformClick();
            try
            {
                // the panel's "Настройка LLM" opens the setup (modal)
                TestAddIn.Driving(DialogResult.OK, () => Click(addIn.AIPanel, "LLMSetupLabel"), setup =>
                {
                    ((Button)setup.Controls.Find("AddProfileButton", true).Single()).PerformClick();
                    // The name is typed with spaces around it; the assertions below expect the
                    // stored name "Локальная" without them.
                    setup.Controls.Find("NameTextBox", true).Single().Text = " Локальная ";
                    setup.Controls.Find("BaseUrlTextBox", true).Single().Text = llmUrl;
                    setup.Controls.Find("ModelTextBox", true).Single().Text = "local-model";
                    // An empty key variable means the new profile names no environment variable
                    // for its key, which the active-profile assertion checks as "".
                    setup.Controls.Find("ApiKeyEnvironmentTextBox", true).Single().Text = "";
                    WorkbookJobsTests.Ok(setup);
                });

                Assert.True(addIn.ClntParameters.HasConfiguredAIParameters());
                Assert.Equal(new[] { "Stand-in", "Локальная" }, addIn.ClntParameters.AIParameters.Profiles.Select(p => p.Name));
                Assert.Equal(kbPath, addIn.ClntParameters.AIParameters.KnowledgeBasePath);
                LLMProfile active = addIn.ClntParameters.GetActiveAIProfile();
                // ApiUrl is "chat/completions" even though the dialog never set it, so a profile
                // added here gets that value without the user typing it.
                Assert.Equal(("Локальная", llmUrl, "chat/completions", "local-model", ""), (active.Name, active.BaseUrl, active.ApiUrl, active.Model, active.ApiKeyEnvironmentVariable));
                // The panel's profile combo box shows the new active profile without the panel
                // being reopened.
                Assert.Equal("Локальная", addIn.AIPanel.Controls.Find("ActiveLLMComboBox", true).Single().Text);

                // the next question reaches the stand-in, which quotes it back into the panel
                AIPanelHistoryEntry entry = Ask(addIn, "Что такое справочник? {\"relation\":\"new_request\",\"request_type\":\"information\",\"history_required\":false,\"history_query\":\"\",\"context_request\":\"none\"," +
                    "\"lanmero_knowledge_required\":false,\"internet_required\":false,\"required_read\":\"none\",\"concept_ids\":[],\"kb_queries\":[],\"kb_document_ids\":[]}");
                Assert.True(entry.State == AIRequestState.Completed, entry.State + ": " + entry.ErrorText);
                Assert.Contains("You said: Вопрос пользователя:\nЧто такое справочник?", addIn.AIPanel.Controls.Find("ConversationRichTextBox", true).Single().Text);
            }
            finally
            {
                toggle.PerformClick();
                // Settings are restored and reloaded so later tests do not see the added profile.
                Properties.Settings.Default.AIParameters = saved;
                addIn.ClntParameters.ReloadAIParameters();
            }
        }

        [Fact]
        public void CommonSettings_LLMEditor_ListsProfilesByName_AndClearsTheKeyVariable()
        {
            ThisAddIn addIn = WithAi();
            string saved = Properties.Settings.Default.AIParameters;
            try
            {
                // the profile keeps a key variable, as a new profile does
                var store = new LLMProfileStore();
                store.LoadForSetup(true);
                List<LLMProfile> profiles = store.GetProfiles();
                // Gives the first profile a key variable, so the editor has a non-empty value to
                // show and then clear.
                profiles[0].ApiKeyEnvironmentVariable = "ELVEBEX_AI_API_KEY";
                // This call passes no knowledge-base path, unlike WithAi.
                store.ReplaceAll(profiles, profiles[0].Id);
                // as Shift+Info opens the common settings (InfoButton_Click; there modal)
                using (var setup = new ZenviVoSetup.ZenviVoParametersSetup())
                {
                    // Common regime opens the parameters dialog as the common settings do, with
                    // the AI page reachable through its navigation list.
                    setup.RegimtSet(ZenviVoSetup.ZenviVoParametersSetup.SetupRegim.Common);
                    setup.Show();
                    ((ListBox)setup.Controls.Find("navigation", true).Single()).SelectedIndex = 1; // "Искусственный интеллект"
                    var list = (ListBox)setup.Controls.Find("ProfilesListBox", true).Single();
                    // GetItemText makes the comparison use what the list box shows, so the profile
                    // must be listed by its Name and not by its type name.
                    Assert.Equal(new[] { "Stand-in" }, list.Items.Cast<object>().Select(list.GetItemText));
                    Control key = setup.Controls.Find("ApiKeyEnvironmentTextBox", true).Single();
                    // A zero width would mean the key box is laid out out of view even though Find
                    // still returns it.
                    Assert.True(key.Width > 0, "the key variable box has no width");
                    Assert.Equal("ELVEBEX_AI_API_KEY", key.Text);
                    key.Text = "";
                    // Driving is expected to return the windows shown while saving; the list must
                    // be empty, meaning no other dialog came up.
                    Assert.Empty(TestAddIn.Driving(DialogResult.OK, () =>
                    {
                        ((Button)setup.Controls.Find("save", true).Single()).PerformClick();
                        // Saving may complete after PerformClick returns, so the test waits for
                        // the dialog's result to become OK.
                        WaitUntil(() => setup.DialogResult == DialogResult.OK);
                    }));
                }
                // Reloads from settings to prove the empty key variable was saved, not just left
                // in the editor.
                addIn.ClntParameters.ReloadAIParameters();
                Assert.Equal("", addIn.ClntParameters.GetActiveAIProfile().ApiKeyEnvironmentVariable);
            }
            finally
            {
                Properties.Settings.Default.AIParameters = saved;
                addIn.ClntParameters.ReloadAIParameters();
            }
        }

        /// <summary>
        /// The modeller opens the navigator (its pane docked in host, as Excel docks it) on the tab, then presses the AI
        /// toggle; test runs with it, and the toggle, the navigator and the role are put back.
        /// </summary>
        private static void WithNavigatorAndAi(ThisAddIn addIn, string tab, Action test)
        {
            // The role is saved here and restored in finally, because it is set both in settings
            // and on ClntParameters.
            string role = Properties.Settings.Default.Role;
            // The Modeller role, together with the navigator tab chosen below, sets the AI panel's
            // mode that each test checks through RoleTitleLabel.
            Properties.Settings.Default.Role = addIn.ClntParameters.Role = "Modeller";
            // A plain form hosts ModelPanel2 so the navigator has a shown window, as it does when
            // docked in Excel.
            var host = new Form();
            var toggle = Globals.Ribbons.MShRibbon.AIToggleButton;
            try
            {
                Globals.Ribbons.MShRibbon.ModPanelButton.PerformClick();
                host.Controls.Add(addIn.ModelPanel2);
                host.Show();
                var tabs = (TabControl)addIn.ModelPanel2.Controls.Find("ModelPanelTabControl", true).Single();
                // The tab picks the mode: "ManagmentTabPage" gives administration and
                // "DevelopmentTabPage" gives development in the tests below.
                tabs.SelectedTab = tabs.TabPages[tab];
                toggle.PerformClick();
                test();
            }
            finally
            {
                // The toggle is pressed only if still checked; pressing it otherwise would open
                // the panel again.
                if (toggle.Checked) toggle.PerformClick();
                CloseNavigator(addIn);
                // The controls are cleared before Dispose because disposing a form also disposes
                // its child controls, which would destroy the add-in's ModelPanel2.
                host.Controls.Clear();
                host.Dispose();
                Properties.Settings.Default.Role = addIn.ClntParameters.Role = role;
            }
        }

        [Fact]
        public void AdministrationMode_ReadsTheRepositoryModelThroughTheModelTools()
        {
            ThisAddIn addIn = WithAi();
            // Reloading must return 0 before objects are added; err carries the reason otherwise.
            Assert.Equal(0, addIn.RepositoryDev.Repository_ReLoad(out string err));
            RepositoryTests.NewSheetWithArea(addIn.RepositoryDev);
            // Saves the sheet and area so the model tools find them in the repository.
            Assert.True(0 == addIn.RepositoryDev.Model.General.SaveAllGnObjectsOpn(out err), err);
            WithNavigatorAndAi(addIn, "ManagmentTabPage", () =>
            {
                // With the Management tab, the panel shows the administration role.
                Assert.Equal("Режим администрирование", addIn.AIPanel.Controls.Find("RoleTitleLabel", true).Single().Text);

                // the stand-in calls the tool the prompt names, with the JSON after it (the routing answers ride along)
                AIPanelHistoryEntry entry = Ask(addIn, "Какие книги есть? model_search_objects {\"query\":\"BOOK\",\"relation\":\"new_request\",\"request_type\":\"information\",\"history_required\":false,\"history_query\":\"\",\"context_request\":\"none\"," +
                    "\"lanmero_knowledge_required\":false,\"internet_required\":false,\"required_read\":\"administration\",\"concept_ids\":[],\"kb_queries\":[],\"kb_document_ids\":[]}");
                Assert.True(entry.State == AIRequestState.Completed, entry.State + ": " + entry.ErrorText);
                // Exactly one tool call must run, and its JSON result must contain the book's path
                // under the model.
                AIExecutedToolCall call = Assert.Single(entry.ToolCalls);
                Assert.Equal("model_search_objects", call.Name);
                Assert.Contains("\"Path\":\"Модель/book\"", call.ResultJson);
            });
        }

        [Fact]
        public void EditingMode_BooksCreatedThroughThePanel_DirectlyAndByStagedDesign_ShowInTheNavigatorTree()
        {
            ThisAddIn addIn = WithAi();
            WithNavigatorAndAi(addIn, "DevelopmentTabPage", () =>
            {
                // The Development tab gives the development role, where requests may change the
                // model.
                Assert.Equal("Режим разработка", addIn.AIPanel.Controls.Find("RoleTitleLabel", true).Single().Text);
                // the LLM's answers: a direct request, its manifest (a new book) and the group's package (create, describe)
                var script = JObject.FromObject(new Dictionary<string, object>
                {
                    ["Определи связь текущего запроса"] = new { relation = "new_request", request_type = "execution", history_required = false, history_query = (string)null, context_request = "none" },
                    ["Определи, как выполнить запрос на изменение модели"] = new
                    {
                        request_type = "execution", execution_kind = "DIRECT_EXECUTION", manifest = new
                        {
                            source = "direct", groups = new[] { new { group_id = "execution_model_structure", model_reads = new object[0], targets = new[] { new {
                                // parent_object_id is the model code, so the book is created
                                // directly under the model in the navigator tree.
                                target_id = "target_1", target_kind = "Workbook.Object", target_kind_action = "create", name = "План", formula_ident = "PLAN",
                                parent_object_id = Properties.Settings.Default.ModelCode, target_spec = new { result = "Книга «План» в модели" } } } } }
                        }
                    },
                    ["Сформируй пакет операций группы выполнения"] = new
                    {
                        complete_without_mutation = false, items = new object[]
                        {
                            new { step_id = "s1", target_id = "target_1", satisfies_target_ids = new string[0], operation_code = "GnCreate_2", temp_code = "t1", arguments = new { } },
                            new { step_id = "s2", target_id = "target_1", satisfies_target_ids = new[] { "target_1" }, operation_code = "GnEditDescription_2", object_id = "t1", depends_on = new[] { "s1" },
                                arguments = new { objectDescription = new { objName = "План", objFullName = "План", formulaIdent = "PLAN" } } }
                        }
                    }
                });
                // Assigned inside the lambda passed to Driving and read afterwards.
                AIPanelHistoryEntry entry = null;
                // the program shows the executed operations in its plan form at the end: the user closes it
                List<string> shown = TestAddIn.Driving(DialogResult.OK, () => entry = Ask(addIn, "Создай книгу «План»", script));
                Assert.True(entry.State == AIRequestState.Completed, entry.State + ": " + entry.ErrorText);
                Assert.Equal(new[] { "window AIOperationPlanForm" }, shown);
                var tree = (DraroTro.GnTreeView2)addIn.ModelPanel2.Controls.Find("DevelopmentGnTreeView", true).Single();
                // The new book must appear in the development tree without a manual refresh.
                Assert.Contains("План", tree.AllNodes(tree.Nodes).Select(n => n.Text));

                // a design request: the staged design (task definition, design completion) with the stage contracts of the
                // knowledge base, its project lowered to a new book with its sheet
                var core = JObject.FromObject(new
                {
                    schema_version = 1, project_phase = "core", goal = "Книга урожая с листом секций", solution_kind = "design_and_execute", requires_user_input = false,
                    data_requirements = new { }, dictionaries = new object[0], areas = new object[0],
                    workbooks = new[] { new { design_id = "wb", target_kind = "Workbook.Object", action = "create", name = "Урожай", formula_ident = "HARVEST",
                        parent_object_id = Properties.Settings.Default.ModelCode, worksheets = new[] { new {
                            // The worksheet refers to its book by parent_design_id "wb", not by a
                            // model code, because the book does not exist yet when the project is
                            // designed.
                            design_id = "ws", target_kind = "Worksheet.Object", action = "create", name = "Секции", formula_ident = "SECTIONS", parent_design_id = "wb" } } } }
                });
                // The completed project is a deep clone, so marking it "completed" leaves core
                // unchanged.
                var completed = (JObject)core.DeepClone();
                completed["project_phase"] = "completed";
                // DESIGN_EXECUTION sends the request through the staged design instead of a direct
                // manifest.
                script["Определи, как выполнить запрос на изменение модели"] = JObject.FromObject(new { request_type = "execution", execution_kind = "DESIGN_EXECUTION" });
                // Each stage answers with a model_complete_stage call: task_definition carries the
                // core project, and design_completion the completed one.
                script["Этап: task_definition"] = JObject.FromObject(new { tool_call = "model_complete_stage", arguments = new { completion_check = new { }, core_project = core } });
                script["Этап: design_completion"] = JObject.FromObject(new { tool_call = "model_complete_stage", arguments = new { completion_check = new { }, completed_project = completed } });
                // In this package, s3 creates the sheet with parentCode "t1", the temporary code
                // s1 gives the book. depends_on orders s3 after s1 and s4 after s3, so the parent
                // exists first.
                script["Сформируй пакет операций группы выполнения"] = JObject.FromObject(new
                {
                    complete_without_mutation = false, items = new object[]
                    {
                        new { step_id = "s1", target_id = "wb", satisfies_target_ids = new string[0], operation_code = "GnCreate_2", temp_code = "t1", arguments = new { } },
                        new { step_id = "s2", target_id = "wb", satisfies_target_ids = new[] { "wb" }, operation_code = "GnEditDescription_2", object_id = "t1", depends_on = new[] { "s1" },
                            arguments = new { objectDescription = new { objName = "Урожай", objFullName = "Урожай", formulaIdent = "HARVEST" } } },
                        new { step_id = "s3", target_id = "ws", satisfies_target_ids = new string[0], operation_code = "GnCreate_4", temp_code = "t2", depends_on = new[] { "s1" }, arguments = new { parentCode = "t1" } },
                        new { step_id = "s4", target_id = "ws", satisfies_target_ids = new[] { "ws" }, operation_code = "GnEditDescription_4", object_id = "t2", depends_on = new[] { "s3" },
                            arguments = new { objectDescription = new { objName = "Секции", objFullName = "Секции", formulaIdent = "SECTIONS" } } }
                    }
                });
                shown = TestAddIn.Driving(DialogResult.OK, () => entry = Ask(addIn, "Спроектируй книгу урожая HARVEST с листом секций SECTIONS", script));
                Assert.True(entry.State == AIRequestState.Completed, entry.State + ": " + entry.ErrorText);
                // One execution group is reported because the book and its sheet were lowered
                // together.
                Assert.StartsWith("Проект реализован. Завершено execution-групп: 1.", entry.Response);
                Assert.Equal(new[] { "window AIOperationPlanForm" }, shown);
                // Single requires exactly one "Урожай" book, and its only child must be the sheet
                // "Секции".
                TreeNode book = tree.AllNodes(tree.Nodes).Single(n => n.Text == "Урожай");
                Assert.Equal(new[] { "Секции" }, book.Nodes.Cast<TreeNode>().Select(n => n.Text));

                // a design-only request: the same stages, nothing lowered, and the last stage completes the task
                core["solution_kind"] = completed["solution_kind"] = "design_only";
                // The stage answers are pointed at the changed projects, so the script carries the
                // design_only kind.
                script["Этап: task_definition"]["arguments"]["core_project"] = core;
                script["Этап: design_completion"]["arguments"]["completed_project"] = completed;
                // With design_only, a final_validation stage answering model_complete_task ends
                // the task.
                script["Этап: final_validation"] = JObject.FromObject(new { tool_call = "model_complete_task", arguments = new { completion_check = new { result_matches_user_request = true } } });
                // The node count before the request lets the test prove that no object was
                // created.
                int nodes = tree.AllNodes(tree.Nodes).Count();
                entry = Ask(addIn, "Только спроектируй книгу роёв SWARM с листом маток QUEENS, ничего не создавая", script);
                Assert.True(entry.State == AIRequestState.Completed, entry.State + ": " + entry.ErrorText);
                // Task state is stored under ai_long_tasks beside the knowledge base, keyed by the
                // entry's id, and must reach "completed".
                Assert.Equal("completed", new AIHighLevelTaskStateRepository(Path.Combine(Path.GetDirectoryName(kbPath), "ai_long_tasks")).Load(entry.Id).Status);
                Assert.Equal(nodes, tree.AllNodes(tree.Nodes).Count());

                // a completed project that renames the approved book and drops its sheet: the approved core, as the stage took it, is built
                Func<JToken, JObject> apiary = token => JObject.Parse(token.ToString().Replace("Урожай", "Пасека").Replace("HARVEST", "APIARY").Replace("Секции", "Ульи").Replace("SECTIONS", "HIVES"));
                core = apiary(core);
                core["solution_kind"] = "design_and_execute";
                completed = (JObject)core.DeepClone();
                completed["project_phase"] = "completed";
                // The completed project gets another design id, another name and no sheets. The
                // assertions below expect the approved core's "Пасека" with "Ульи" to be built,
                // not this version.
                completed["workbooks"][0]["design_id"] = "wb2";
                completed["workbooks"][0]["name"] = "Другая";
                completed["workbooks"][0]["worksheets"] = new JArray();
                // final_validation is removed again because this request is design_and_execute and
                // ends with execution.
                script.Remove("Этап: final_validation");
                script["Этап: task_definition"]["arguments"]["core_project"] = core;
                script["Этап: design_completion"]["arguments"]["completed_project"] = completed;
                // The package is renamed the same way so its steps create the approved core's book
                // and sheet.
                script["Сформируй пакет операций группы выполнения"] = apiary(script["Сформируй пакет операций группы выполнения"]);
                shown = TestAddIn.Driving(DialogResult.OK, () => entry = Ask(addIn, "Спроектируй книгу пасеки APIARY с листом ульев HIVES", script));
                Assert.True(entry.State == AIRequestState.Completed, entry.State + ": " + entry.ErrorText);
                book = tree.AllNodes(tree.Nodes).Single(n => n.Text == "Пасека");
                Assert.Equal(new[] { "Ульи" }, book.Nodes.Cast<TreeNode>().Select(n => n.Text));

                // a design-only dictionary whose core lists its values by name, a field the core schema has not: the stage
                // drops it, and the design goes on from the core project the stage took
                core = JObject.FromObject(new
                {
                    schema_version = 1, project_phase = "core", goal = "Справочник регионов", solution_kind = "design_only", requires_user_input = false,
                    data_requirements = new { }, workbooks = new object[0], areas = new object[0],
                    dictionaries = new[] { new { design_id = "regions", target_kind = "UserDictionary.Object", action = "create", name = "Регионы", formula_ident = "REGIONS", values = new[] { "Север", "Юг" } } }
                });
                // The completed project drops values, so only the core carries the field the core
                // schema does not know.
                completed = (JObject)core.DeepClone();
                completed["project_phase"] = "completed";
                ((JObject)completed["dictionaries"][0]).Remove("values");
                script["Этап: task_definition"]["arguments"]["core_project"] = core;
                script["Этап: design_completion"]["arguments"]["completed_project"] = completed;
                // Restored because it was removed at the previous request; the design_only path
                // ends through it.
                script["Этап: final_validation"] = JObject.FromObject(new { tool_call = "model_complete_task", arguments = new { completion_check = new { result_matches_user_request = true } } });
                entry = Ask(addIn, "Только спроектируй справочник регионов REGIONS со значениями Север и Юг, ничего не создавая", script);
                Assert.True(entry.State == AIRequestState.Completed, entry.State + ": " + entry.ErrorText);
                // Reaching "completed" shows the stage dropped values and the design went on from
                // the core it accepted.
                Assert.Equal("completed", new AIHighLevelTaskStateRepository(Path.Combine(Path.GetDirectoryName(kbPath), "ai_long_tasks")).Load(entry.Id).Status);
            });
        }

        [Fact]
        public void DataWork_FillRequestFromThePanel_WritesTheMeasureIntoTheModelWorkbook()
        {
            // The disposable WorkbookJobsTests supplies the model workbook and is disposed at the
            // end of the using block.
            using (var books = new WorkbookJobsTests())
            {
                ThisAddIn addIn = WithAi();
                Excel.Worksheet sheet = books.ModelWorkbook().Sheets["SHEET"];
                sheet.Activate();
                // The SALES code is looked up from the workbook's model because the plan and data
                // table must name measures by code.
                string sales = addIn.ActiveWrkBook.WrkBook.Model.Measures.Values.Single(m => m.ValName == "SALES").ValCode;
                var toggle = Globals.Ribbons.MShRibbon.AIToggleButton;
                toggle.PerformClick();
                try
                {
                    // The navigator is not opened here, so the panel is in the user role, where
                    // requests work with workbook data.
                    Assert.Equal("Режим пользователя", addIn.AIPanel.Controls.Find("RoleTitleLabel", true).Single().Text);
                    // the LLM's answers: a data request, its plan (one fill of SALES) and the table to write
                    var script = JObject.FromObject(new Dictionary<string, object>
                    {
                        ["Определи связь текущего запроса"] = new { relation = "new_request", request_type = "user_data", history_required = false, history_query = (string)null, context_request = "none" },
                        ["Составь план работы с данными"] = new { status = "ok", tasks = new[] { new {
                            // One fill task from Excel for SALES, depending on nothing, makes up
                            // the whole plan.
                            name = "Продажи", instruction = "Записать продажи 12,5", action = "fill", source = "excel", depends_on = new string[0], measure_codes = new[] { sales }, internet_required = false, internet_query = "" } } },
                        ["Подготовь таблицу данных для записи"] = new { status = "ok", measure_codes = new[] { sales }, columns = new[] { "Value", "MEASURES" }, rows = new[] { new object[] { 12.5, sales } } }
                    });
                    AIPanelHistoryEntry entry = Ask(addIn, "Запиши продажи 12,5", script);
                    Assert.True(entry.State == AIRequestState.Completed, entry.State + ": " + entry.ErrorText);
                    // The response reports the written measure codes and the row count, here one.
                    Assert.Contains("УСПЕШНО. Переменные: " + sales + ". Передано строк: 1", entry.Response);
                    // The test expects the written value in cell B2 of SHEET.
                    Assert.Equal(12.5, sheet.Cells[2, 2].Value2);

                    // a read whose every preparation asks for clarification without a question: the part fails, nothing is read
                    script["Составь план работы с данными"] = JObject.FromObject(new { status = "ok", tasks = new[] { new {
                        // The plan is replaced by one read task of SALES; the table answer left in
                        // the script is not used for a read.
                        name = "Чтение", instruction = "Прочитать продажи", action = "read", source = "excel", depends_on = new string[0], measure_codes = new[] { sales }, internet_required = false, internet_query = "" } } });
                    // needs_clarification without a question gives the read no parameters, and the
                    // response must report that as an error.
                    script["Подготовь чтение данных"] = JObject.FromObject(new { status = "needs_clarification", source = "excel" });
                    entry = Ask(addIn, "Прочитай продажи", script);
                    Assert.Contains("ОШИБКА: ИИ не подготовил параметры считывания", entry.Response);
                }
                finally
                {
                    toggle.PerformClick();
                }
            }
        }

        [Fact]
        public void DataWork_FillRowWithADepartmentTheAreaHasNot_IsNotReportedAsWritten()
        {
            using (var books = new WorkbookJobsTests())
            {
                ThisAddIn addIn = WithAi();
                // dims: true builds the workbook with a DEPT dimension whose area, per the comment
                // below, holds D1 and D2.
                Excel.Worksheet sheet = books.ModelWorkbook(dims: true).Sheets["SHEET"];
                sheet.Activate();
                string sales = addIn.ActiveWrkBook.WrkBook.Model.Measures.Values.Single(m => m.ValName == "SALES").ValCode;
                var toggle = Globals.Ribbons.MShRibbon.AIToggleButton;
                toggle.PerformClick();
                try
                {
                    // the table names department D3, which the area (departments D1, D2) has not
                    var script = JObject.FromObject(new Dictionary<string, object>
                    {
                        ["Определи связь текущего запроса"] = new { relation = "new_request", request_type = "user_data", history_required = false, history_query = (string)null, context_request = "none" },
                        ["Составь план работы с данными"] = new { status = "ok", tasks = new[] { new {
                            name = "Продажи", instruction = "Записать продажи D3 12,5", action = "fill", source = "excel", depends_on = new string[0], measure_codes = new[] { sales }, internet_required = false, internet_query = "" } } },
                        ["Подготовь таблицу данных для записи"] = new { status = "ok", measure_codes = new[] { sales }, columns = new[] { "Value", "MEASURES", "DEPT" }, rows = new[] { new object[] { 12.5, sales, "D3" } } }
                    });
                    AIPanelHistoryEntry entry = Ask(addIn, "Запиши продажи отдела D3 12,5", script);
                    // Response may be null when the request fails, so it is replaced with an empty
                    // string before the check.
                    Assert.DoesNotContain("УСПЕШНО", entry.Response ?? string.Empty);
                    Assert.Contains("D3", entry.Response + entry.ErrorText); // the user is told which code the area has not
                    // The third row is compared with "1||", so any value written for D3 would fail
                    // the test.
                    Assert.Equal("1||", WorkbookJobsTests.Row(sheet, 3, 3));
                }
                finally
                {
                    toggle.PerformClick();
                }
            }
        }

        [Fact]
        public void DataWork_AreaParametersOfTwoMeasures_NameEachDictionaryOnceInTheHeaders()
        {
            using (var books = new WorkbookJobsTests())
            {
                ThisAddIn addIn = WithAi();
                Excel.Worksheet sheet = books.ModelWorkbook(dims: true).Sheets["SHEET"];
                sheet.Activate();
                var model = addIn.ActiveWrkBook.WrkBook.Model;
                // Both measures' codes are looked up by name, since the headers are built from
                // codes.
                List<string> codes = new[] { "SALES", "COSTS" }.Select(name => model.Measures.Values.Single(m => m.ValName == name).ValCode).ToList();
                // the headers of the data the AI writes, as the data operations take them for both measures of the area
                var areas = GeneralObjects.MShUserOperationsRegistrar.GetInitializedDataForAI(false).GetAreasGeneralParameters(codes);
                // The headers must name DEPT once even though both measures belong to an area with
                // that dictionary; the measure column header is the measures' formula ident.
                Assert.Equal(new[] { "Value", model.Measures.FormulaIdent, "DEPT" }, areas.AreaHeaders);
            }
        }
    }
}
