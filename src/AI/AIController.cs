/*
 * Coordinates an AI chat workspace with its views: any number of registered compact task-pane
 * panels and one full window form that is created lazily. User actions raised by either kind of
 * view arrive in the private Panel_* handlers. These update the AIWorkspace and then call
 * RefreshViews, which snapshots workspace state on the calling thread and pushes it to each live
 * view on that view's UI thread. A request runs from Panel_SendRequested through the
 * RequestSubmitting and RequestSubmitted events; outside code then reports progress and the
 * outcome through UpdateRequestProgress, CompleteRequest, FailRequest or StopRequest, and ends the
 * busy state with SetExecutionStatus(..., false). While a request runs, role changes are deferred
 * until the busy state ends, and model and thinking changes are refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ElveBex.AI
{
    public sealed class AIController
    {
        /// <summary>
        /// Holds every panel registered through AttachPanel; an entry leaves on DetachPanel or when
        /// its panel is disposed. Loops over it iterate a ToList copy of the undisposed panels, so
        /// the list can change while views are being updated.
        /// </summary>
        private readonly List<AI_Panel> compactTaskPaneHosts = new List<AI_Panel>();
        /// <summary>
        /// The single full window. EnsureFullForm creates it on first use and again after disposal;
        /// this class only ever hides it.
        /// </summary>
        private AI_Panel_Form fullForm;
        /// <summary>
        /// Names the view that ShowPanel opens; only SwitchView changes it.
        /// </summary>
        private AIWindowMode currentView = AIWindowMode.Compact;
        /// <summary>
        /// Re-entrancy guard that is true for the duration of SwitchView. While it is set,
        /// SwitchView and SwitchOpenDialogMode return at once, and SelectRole drops the requested
        /// role instead of deferring it.
        /// </summary>
        private bool isSwitchingAIMode;
        /// <summary>
        /// Last status text, reapplied to every view on each refresh; SetExecutionStatus picks a
        /// default when it is given blank text.
        /// </summary>
        private string executionStatusText = "Готово";
        /// <summary>
        /// Captured in the constructor; PostToUi falls back to it when no control with a created
        /// handle exists.
        /// </summary>
        private readonly SynchronizationContext uiSynchronizationContext;
        /// <summary>
        /// Incremented once per RefreshViews; queued view updates compare against it to skip stale
        /// snapshots.
        /// </summary>
        private long viewRefreshVersion;
        /// <summary>
        /// Starts as the placeholder dash. NormalizeActiveLLMDisplayName treats the dash as no
        /// name, so no setter can store it again.
        /// </summary>
        private string activeLLMDisplayName = "—";
        /// <summary>
        /// Only SetExecutionStatus changes this flag; it stays true from a busy status until a call
        /// with busy false.
        /// </summary>
        private bool isRequestRunning;
        /// <summary>
        /// Role requested while a request was running. The latest request overwrites earlier ones,
        /// and SetExecutionStatus applies it once the busy state clears.
        /// </summary>
        private AIRoleGroup? pendingRoleAfterRequest;
        /// <summary>
        /// Optional provider, polled at the start of every RefreshViews.
        /// </summary>
        private Func<string> activeLLMDisplayNameProvider;

        /// <summary>
        /// ConfigureThinkingControls and ConfigureModelSelection supply these callbacks. Any of
        /// them may stay null, and the readers below substitute defaults.
        /// </summary>
        private Func<bool> minimizeTokensProvider;
        private Func<bool> thinkingEnabledProvider;
        private Action<bool> updateThinkingPreference;
        private Func<List<AIModelChoice>> modelChoicesProvider;
        private Func<string> activeModelIdProvider;
        private Action<string> selectModelProfile;

        /// <summary>
        /// Both providers are called on every refresh to fill the model selector, and
        /// Panel_ModelChanged calls onChanged with the picked profile id. The immediate refresh
        /// shows the list right away.
        /// </summary>
        public void ConfigureModelSelection(Func<List<AIModelChoice>> models, Func<string> activeId, Action<string> onChanged)
        {
            modelChoicesProvider = models;
            activeModelIdProvider = activeId;
            selectModelProfile = onChanged;
            RefreshViews();
        }

        /// <summary>
        /// A blank id, or a change made during a running request, is not applied; the refresh
        /// re-sends the active model id so the selector shows the unchanged choice again. A
        /// throwing selection callback is reported in a warning box. The finally block refreshes in
        /// every case, so the views match whatever the callback left active.
        /// </summary>
        private void Panel_ModelChanged(object sender, string profileId)
        {
            if (isRequestRunning || string.IsNullOrWhiteSpace(profileId)) { RefreshViews(); return; }
            try { selectModelProfile?.Invoke(profileId); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Выбор модели", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { RefreshViews(); }
        }

        /// <summary>
        /// Follows the same pattern as ConfigureModelSelection: the providers are read whenever
        /// thinking controls are updated, and onChanged is called when the user toggles thinking.
        /// </summary>
        public void ConfigureThinkingControls(Func<bool> minimizeProvider, Func<bool> thinkingProvider,
            Action<bool> onChanged)
        {
            minimizeTokensProvider = minimizeProvider;
            thinkingEnabledProvider = thinkingProvider;
            updateThinkingPreference = onChanged;
            RefreshViews();
        }

        /// <summary>
        /// Toggles made during a request are ignored; the refresh reapplies the provider's current
        /// value, so the control returns to its stored state.
        /// </summary>
        private void Panel_ThinkingModeChanged(object sender, bool enabled)
        {
            if (isRequestRunning)
            {
                RefreshViews();
                return;
            }
            updateThinkingPreference?.Invoke(enabled);
            RefreshViews();
        }


        /// <summary>
        /// Construct this on the UI thread: SynchronizationContext.Current is captured here, and
        /// PostToUi's fallback posts to it. A null workspace is rejected.
        /// </summary>
        public AIController(AIWorkspace workspace)
        {
            if (workspace == null) throw new ArgumentNullException("workspace");
            Workspace = workspace;
            uiSynchronizationContext = SynchronizationContext.Current;
        }

        public AIWorkspace Workspace { get; private set; }

        public bool IsRequestRunning
        {
            get { return isRequestRunning; }
        }

        /// <summary>
        /// A blank or placeholder name keeps the previous one: " Model A " is stored as "Model A",
        /// while " — " changes nothing. When a provider is set, the refresh below polls it, and a
        /// usable provider value overwrites the name stored here.
        /// </summary>
        public void SetActiveLLMDisplayName(string displayName)
        {
            var normalizedDisplayName = NormalizeActiveLLMDisplayName(displayName);
            if (normalizedDisplayName != null)
                activeLLMDisplayName = normalizedDisplayName;
            RefreshViews();
        }

        /// <summary>
        /// Polls the new provider at once; it is polled again on every refresh.
        /// </summary>
        public void SetActiveLLMDisplayNameProvider(Func<string> provider)
        {
            activeLLMDisplayNameProvider = provider;
            RefreshActiveLLMDisplayNameFromProvider();
            RefreshViews();
        }

        /// <summary>
        /// If the provider throws, or returns a blank or placeholder value, the current name is
        /// left unchanged; exceptions are swallowed here.
        /// </summary>
        private void RefreshActiveLLMDisplayNameFromProvider()
        {
            if (activeLLMDisplayNameProvider == null)
                return;

            string displayName;
            try
            {
                displayName = activeLLMDisplayNameProvider();
            }
            catch
            {
                return;
            }

            var normalizedDisplayName = NormalizeActiveLLMDisplayName(displayName);
            if (normalizedDisplayName != null)
                activeLLMDisplayName = normalizedDisplayName;
        }

        /// <summary>
        /// Returns null to mean no usable name: null, empty or whitespace input, or the placeholder
        /// dash after trimming. Otherwise it returns the trimmed text, and callers treat null as
        /// "keep the old name".
        /// </summary>
        private static string NormalizeActiveLLMDisplayName(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                return null;

            var normalizedDisplayName = displayName.Trim();
            return string.Equals(normalizedDisplayName, "—", StringComparison.Ordinal)
                ? null
                : normalizedDisplayName;
        }

        /// <summary>
        /// Order matters here. The busy flag is cleared before the deferred role is applied;
        /// otherwise SelectRole would see a running request and defer the role again. Blank status
        /// text falls back to a running or a ready default, chosen by busy. Views are updated
        /// directly rather than through RefreshViews, and thinking controls are reapplied because
        /// they receive the busy flag.
        /// </summary>
        public void SetExecutionStatus(string statusText, bool busy)
        {
            isRequestRunning = busy;
            if (!busy && pendingRoleAfterRequest.HasValue)
            {
                var pendingRole = pendingRoleAfterRequest.Value;
                pendingRoleAfterRequest = null;
                SelectRole(pendingRole);
            }
            executionStatusText = string.IsNullOrWhiteSpace(statusText)
                ? (busy ? "Выполняется..." : "Готово")
                : statusText;

            foreach (var currentPanel in compactTaskPaneHosts.Where(p => !p.IsDisposed).ToList())
            {
                InvokeOnControl(currentPanel, () =>
                {
                    currentPanel.CompactPanel.SetExecutionStatus(executionStatusText, isRequestRunning);
                    UpdateThinkingMode(currentPanel.CompactPanel);
                });
            }

            if (fullForm != null && !fullForm.IsDisposed)
            {
                var form = fullForm;
                InvokeOnControl(form, () =>
                {
                    form.FullPanel.SetExecutionStatus(executionStatusText, isRequestRunning);
                    UpdateThinkingMode(form.FullPanel);
                });
            }
        }

        /// <summary>
        /// Runs an action on the UI thread; a null action is ignored. A live control with a created
        /// handle is preferred: on that control's thread the action runs synchronously, and from
        /// other threads it is queued. Without such a control, the action runs inline if no context
        /// was captured or the caller is already on it; otherwise it is posted asynchronously to
        /// the captured context.
        /// </summary>
        public void PostToUi(Action action)
        {
            if (action == null)
                return;

            var invoker = GetUiInvoker();
            if (invoker != null)
            {
                InvokeOnControl(invoker, action);
                return;
            }

            if (uiSynchronizationContext == null || SynchronizationContext.Current == uiSynchronizationContext)
            {
                action();
                return;
            }

            uiSynchronizationContext.Post(delegate(object state) { action(); }, null);
        }

        public AIWindowMode CurrentView
        {
            get { return currentView; }
        }

        /// <summary>
        /// This property and IsExpandedFormVisible both return IsAnyFormVisible: the full form
        /// exists, is undisposed and is visible.
        /// </summary>
        public bool IsInformationFormVisible
        {
            get { return IsAnyFormVisible; }
        }

        public bool IsExpandedFormVisible
        {
            get { return IsAnyFormVisible; }
        }

        public bool IsAnyFormVisible
        {
            get { return fullForm != null && !fullForm.IsDisposed && fullForm.Visible; }
        }

        /// <summary>
        /// Like IsSwitchingAIMode, this is true only while SwitchView runs, in either direction.
        /// </summary>
        public bool IsOpeningExpandedForm
        {
            get { return isSwitchingAIMode; }
        }

        public bool IsSwitchingAIMode
        {
            get { return isSwitchingAIMode; }
        }

        public bool IsUserMode
        {
            get { return Workspace.CurrentRole == AIRoleGroup.DataWork; }
        }

        /// <summary>
        /// The model panel may be opened only while the compact view is current.
        /// </summary>
        public bool CanOpenModelAiPanel
        {
            get
            {
                return currentView == AIWindowMode.Compact;
            }
        }

        public string CurrentPaneTitle
        {
            get { return GetRoleTitle(Workspace.CurrentRole); }
        }

        /// <summary>
        /// Any other enum value falls back to a generic title with the role's enum name in
        /// parentheses.
        /// </summary>
        public static string GetRoleTitle(AIRoleGroup role)
        {
            switch (role)
            {
                case AIRoleGroup.Information:
                    return "ИИ-помощник (Информационный режим)";
                case AIRoleGroup.Editing:
                    return "ИИ-помощник (Разработка)";
                case AIRoleGroup.Administration:
                    return "ИИ-помощник (Администрирование)";
                case AIRoleGroup.DataWork:
                    return "ИИ-помощник (Режим пользователя)";
                default:
                    return "ИИ-помощник (" + role + ")";
            }
        }

        /// <summary>
        /// RequestSubmitting fires before the entry is stored and can cancel it; RequestSubmitted
        /// fires afterwards with the stored entry.
        /// </summary>
        public event EventHandler<AIRequestSubmittedEventArgs> RequestSubmitted;
        public event EventHandler StopRequested;
        public event EventHandler<AIRequestSubmittingEventArgs> RequestSubmitting;
        public event EventHandler<AIPanelVisibilityEventArgs> VisibilityRequested;
        public event EventHandler<AIWindowModeChangedEventArgs> WindowModeChanged;
        public event EventHandler LLMSetupRequested;
        public event EventHandler<AIKnowledgeBaseUsageEventArgs> AiKnowledgeBaseUsed;
        public event EventHandler<AITaskProgressEventArgs> AiTaskProgress;
        public event EventHandler<AIProgressStatusEventArgs> AiProgressStatusChanged;

        /// <summary>
        /// The agent is the role the user chose for the request.
        /// </summary>
        public AIRoleDescription Agent
        {
            get { return AIRoleCatalog.GetRole(Workspace.CurrentRole); }
        }

        /// <summary>
        /// Let outside request code raise these events on the controller; each one does nothing
        /// when it has no subscribers.
        /// </summary>
        public void RaiseAiKnowledgeBaseUsed(AIKnowledgeBaseUsageEventArgs e) { AiKnowledgeBaseUsed?.Invoke(this, e); }
        public void RaiseAiTaskProgress(AITaskProgressEventArgs e) { AiTaskProgress?.Invoke(this, e); }
        public void RaiseAiProgressStatusChanged(AIProgressStatusEventArgs e) { AiProgressStatusChanged?.Invoke(this, e); }

        /// <summary>
        /// Same as calling AttachPanel on a fresh AI_Panel, returning that panel.
        /// </summary>
        public AI_Panel CreatePanel()
        {
            var panel = new AI_Panel();
            AttachPanel(panel);
            return panel;
        }

        /// <summary>
        /// Registering the same panel twice is a no-op, so its events are never wired twice. The
        /// Disposed subscription removes the panel from the list automatically.
        /// </summary>
        public void AttachPanel(AI_Panel panel)
        {
            if (panel == null) throw new ArgumentNullException("panel");
            if (compactTaskPaneHosts.Contains(panel)) return;
            compactTaskPaneHosts.Add(panel);
            WireCompactPanel(panel.CompactPanel);
            panel.FullRequested += TaskPanePanel_FullRequested;
            panel.Disposed += TaskPanePanel_Disposed;
            RefreshViews();
        }

        /// <summary>
        /// Returns early for null or unregistered panels. Events are unwired only on undisposed
        /// panels; handlers on a disposed panel are left attached.
        /// </summary>
        public void DetachPanel(AI_Panel panel)
        {
            if (panel == null || !compactTaskPaneHosts.Remove(panel)) return;
            if (!panel.IsDisposed)
            {
                UnwireCompactPanel(panel.CompactPanel);
                panel.FullRequested -= TaskPanePanel_FullRequested;
                panel.Disposed -= TaskPanePanel_Disposed;
            }
        }

        /// <summary>
        /// The Initialize methods register the panel before selecting the role, so the refresh
        /// triggered by SelectRole reaches the new panel. The role is deferred during a request and
        /// dropped during a view switch.
        /// </summary>
        public void InitializeEditingMode(AI_Panel panel)
        {
            AttachPanel(panel);
            SelectRole(AIRoleGroup.Editing);
        }

        public void InitializeAdministrationMode(AI_Panel panel)
        {
            AttachPanel(panel);
            SelectRole(AIRoleGroup.Administration);
        }

        /// <summary>
        /// A new form is created and wired only when none exists or the previous one was disposed,
        /// so each form instance is wired exactly once. The form is not shown here.
        /// </summary>
        private AI_Panel_Form EnsureFullForm()
        {
            if (fullForm == null || fullForm.IsDisposed)
            {
                fullForm = new AI_Panel_Form();
                WireFullPanel(fullForm.FullPanel);
                fullForm.AIPanelCloseRequested += Form_AIPanelCloseRequested;
                fullForm.SetWindowTitle(Workspace.CurrentRole);
                fullForm.FullPanel.SetCompactModeAvailable(true);
            }

            return fullForm;
        }

        /// <summary>
        /// Selects the information role and returns the full form without showing it.
        /// </summary>
        public AI_Panel_Form InitializeInformationMode()
        {
            SelectRole(AIRoleGroup.Information);
            return EnsureFullForm();
        }

        /// <summary>
        /// InitializeDataWorkMode and the panel overload both end up here.
        /// </summary>
        public void InitializeUserMode()
        {
            SelectRole(AIRoleGroup.DataWork);
        }

        public void InitializeUserMode(AI_Panel panel)
        {
            AttachPanel(panel);
            InitializeUserMode();
        }

        public void InitializeDataWorkMode()
        {
            InitializeUserMode();
        }

        /// <summary>
        /// The role changes only when showing; hiding keeps the current role.
        /// </summary>
        public void ShowUserPanel(bool visible)
        {
            if (visible)
                SelectRole(AIRoleGroup.DataWork);
            ShowPanel(visible);
        }

        public void ShowInformationPanel(bool visible)
        {
            if (visible)
                SelectRole(AIRoleGroup.Information);
            ShowPanel(visible);
        }

        /// <summary>
        /// Hiding only hides the full form, so its prompt and state survive, and it also closes the
        /// task panes. Showing opens whichever view currentView names.
        /// </summary>
        public void ShowPanel(bool visible)
        {
            if (!visible)
            {
                if (fullForm != null && !fullForm.IsDisposed)
                    fullForm.Hide();

                CloseCustomTaskPanes();
                return;
            }

            if (currentView == AIWindowMode.Full)
                ShowFullWindow();
            else
                OpenCustomTaskPane();
        }

        /// <summary>
        /// Going to Full copies the prompt from the source pane, or the add-in's active pane,
        /// before the panes close. It puts that prompt into the full form and clears the pane.
        /// Going to Compact reads the full form's prompt before hiding the form and moves it into
        /// the pane that opens afterwards. Text moves only when it is non-empty. Re-entrant calls
        /// return at once, and the guard is reset in finally even if showing the form throws.
        /// </summary>
        public void SwitchView(AIWindowMode view, AI_Panel sourcePanel = null)
        {
            if (isSwitchingAIMode)
                return;

            if (view != AIWindowMode.Compact && view != AIWindowMode.Full)
                throw new ArgumentOutOfRangeException("view");

            isSwitchingAIMode = true;

            try
            {
                if (view == AIWindowMode.Full)
                {
                    AI_Panel taskPane = sourcePanel ?? GetActiveTaskPanePanel();
                    string pendingPrompt = taskPane == null
                        ? null
                        : taskPane.GetActivePromptText();

                    currentView = AIWindowMode.Full;
                    CloseCustomTaskPanes();

                    AI_Panel_Form form = EnsureFullForm();
                    if (!string.IsNullOrEmpty(pendingPrompt))
                    {
                        // The source pane is cleared only when text was moved, so a pane with an
                        // empty prompt is left alone.
                        form.FullPanel.SetPromptText(pendingPrompt);
                        taskPane.ClearActivePrompt();
                    }

                    form.SetWindowTitle(Workspace.CurrentRole);
                    RefreshViews();
                    form.Show();
                    form.Activate();

                    // taskPane can be null here when no source pane was given and the add-in has
                    // none.
                    RaiseWindowModeChanged(taskPane, AIWindowMode.Full);
                    return;
                }

                string pendingFullPrompt = fullForm == null || fullForm.IsDisposed
                    ? null
                    : fullForm.FullPanel.GetPromptText();

                currentView = AIWindowMode.Compact;

                if (fullForm != null && !fullForm.IsDisposed)
                    fullForm.Hide();

                OpenCustomTaskPane();

                // Looked up after OpenCustomTaskPane, so the prompt goes to the pane that is
                // current after opening. If there is none, the full form keeps its prompt.
                AI_Panel openedTaskPane = GetActiveTaskPanePanel();
                if (openedTaskPane != null && !string.IsNullOrEmpty(pendingFullPrompt))
                {
                    openedTaskPane.CompactPanel.SetPromptText(pendingFullPrompt);
                    // fullForm cannot be null here, because a non-empty pendingFullPrompt can only
                    // have been read from an existing, undisposed form.
                    fullForm.FullPanel.ClearPrompt();
                }

                RefreshViews();
                RaiseWindowModeChanged(openedTaskPane, AIWindowMode.Compact);
            }
            finally
            {
                isSwitchingAIMode = false;
            }
        }

        /// <summary>
        /// Returns the add-in's AIPanel only when the add-in global and the panel both exist and
        /// the panel is undisposed; otherwise null.
        /// </summary>
        private AI_Panel GetActiveTaskPanePanel()
        {
            if (Globals.ThisAddIn == null)
                return null;

            AI_Panel panel = Globals.ThisAddIn.AIPanel;
            return panel != null && !panel.IsDisposed
                ? panel
                : null;
        }

        /// <summary>
        /// Unlike SwitchView, this does not activate the form and does not change currentView.
        /// </summary>
        private void ShowFullWindow()
        {
            AI_Panel_Form form = EnsureFullForm();
            CloseCustomTaskPanes();
            form.SetWindowTitle(Workspace.CurrentRole);
            RefreshViews();
            if (!form.Visible)
                form.Show();
        }

        public void AIPanelClose(AI_Panel closedPanel)
        {
        }

        /// <summary>
        /// Only the controller's current form counts. The form is not hidden here;
        /// VisibilityRequested is raised with a null panel and visible false, and subscribers act
        /// on it.
        /// </summary>
        public void AIPanelClose(AI_Panel_Form closedForm)
        {
            if (closedForm == null || closedForm != fullForm)
                return;

            RaiseVisibilityRequested(null, false);
        }

        /// <summary>
        /// Maps a dialog mode to a role and returns true only when that role was applied
        /// immediately. Model mode needs an open ModelPanel2: a selected management tab gives
        /// Administration and is checked first, a selected development tab gives Editing, and any
        /// other state throws. During a view switch it returns false and records nothing. During a
        /// request it stores the role for later and returns false.
        /// </summary>
        public bool SwitchOpenDialogMode(AIDialogMode mode, ElveBex.ZENVIVORepModel.ModelPanel2 modelPanel = null)
        {
            if (isSwitchingAIMode)
                return false;

            AIRoleGroup targetRole;
            switch (mode)
            {
                case AIDialogMode.User:
                    targetRole = AIRoleGroup.DataWork;
                    break;
                case AIDialogMode.Information:
                    targetRole = AIRoleGroup.Information;
                    break;
                case AIDialogMode.Model:
                    if (modelPanel == null || modelPanel.IsDisposed)
                        throw new InvalidOperationException("Для режима модели требуется открытая панель ModelPanel2.");
                    if (modelPanel.IsManagementTabSelected)
                        targetRole = AIRoleGroup.Administration;
                    else if (modelPanel.IsDevelopmentTabSelected)
                        targetRole = AIRoleGroup.Editing;
                    else
                        throw new InvalidOperationException("В ModelPanel2 не выбрана вкладка разработки или управления моделью.");
                    break;
                default:
                    throw new ArgumentOutOfRangeException("mode", mode, "Неизвестный режим диалога ИИ.");
            }

            if (isRequestRunning)
            {
                pendingRoleAfterRequest = targetRole;
                return false;
            }

            pendingRoleAfterRequest = null;
            SelectRole(targetRole);
            return true;
        }
        /// <summary>
        /// Applies a role to the workspace and to the full form's title. During SwitchView the role
        /// is silently dropped. During a request it replaces any earlier deferred role, and
        /// SetExecutionStatus applies it when the request ends.
        /// </summary>
        public void SelectRole(AIRoleGroup role)
        {
            if (isSwitchingAIMode)
                return;

            if (isRequestRunning)
            {
                pendingRoleAfterRequest = role;
                return;
            }

            Workspace.SelectRole(role);
            if (fullForm != null && !fullForm.IsDisposed)
            {
                var form = fullForm;
                InvokeOnControl(form, () =>
                {
                    form.SetWindowTitle(role);
                });
            }
            RefreshViews();
        }

        /// <summary>
        /// Stores the text progress and performs a full refresh of all views.
        /// </summary>
        public void UpdateRequestProgress(string entryId, string progressText)
        {
            Workspace.UpdateRequestProgress(entryId, progressText);
            RefreshViews();
        }

        /// <summary>
        /// Stores only the text form in the workspace, then hands the progress object straight to
        /// each view instead of calling RefreshViews. These updates bypass the refresh version
        /// check. A null progress is ignored.
        /// </summary>
        public void UpdateRequestProgress(string entryId, AIRequestProgressView progress)
        {
            if (progress == null)
                return;

            Workspace.UpdateRequestProgress(entryId, progress.FullText);

            foreach (var currentPanel in compactTaskPaneHosts.Where(p => !p.IsDisposed).ToList())
            {
                InvokeOnControl(currentPanel, () =>
                {
                    currentPanel.CompactPanel.UpdateRequestProgress(entryId, progress);
                });
            }

            if (fullForm != null && !fullForm.IsDisposed)
                InvokeOnControl(fullForm, () =>
                {
                    fullForm.FullPanel.UpdateRequestProgress(entryId, progress);
                });
        }

        public void CompleteRequest(string entryId, string response)
        {
            // The raw response goes through AIToolCallTextGuard.GetSafeResponse before it is
            // stored, and the null third argument records no error. None of CompleteRequest,
            // FailRequest or StopRequest clears the busy state.
            string safeResponse = AIToolCallTextGuard.GetSafeResponse(response);
            Workspace.CompleteRequest(entryId, safeResponse, null);
            RefreshViews();
        }

        public void FailRequest(string entryId, string errorText)
        {
            // Stores an error with a null response; when the entry is later copied, the error
            // appears under the error header.
            Workspace.CompleteRequest(entryId, null, errorText);
            RefreshViews();
        }

        public void StopRequest(string entryId, string response)
        {
            Workspace.StopRequest(entryId, response);
            RefreshViews();
        }

        /// <summary>
        /// In the full view the text goes to the full form, which is created if missing but not
        /// shown. In the compact view it goes to the add-in's active pane and is dropped when there
        /// is none.
        /// </summary>
        public void AppendPrompt(string prompt)
        {
            if (currentView == AIWindowMode.Full)
            {
                AI_Panel_Form form = EnsureFullForm();
                InvokeOnControl(form, () =>
                {
                    form.FullPanel.AppendPromptText(prompt);
                });
            }
            else
            {
                AI_Panel panel = GetActiveTaskPanePanel();
                if (panel != null)
                    InvokeOnControl(panel, () =>
                {
                    panel.AppendPromptText(prompt);
                });
            }
        }

        /// <summary>
        /// Only compact panels get previous/next paging. Entry selection, rename, delete and the
        /// compact switch are wired only on the full panel.
        /// </summary>
        private void WireCompactPanel(AI_Panel_Compact panel)
        {
            panel.ThemeChanged += Panel_ThemeChanged;
            panel.PreviousRequested += Panel_PreviousRequested;
            panel.NextRequested += Panel_NextRequested;
            panel.CopyCurrentRequested += Panel_CopyCurrentRequested;
            panel.AttachFileRequested += Panel_AttachFileRequested;
            panel.CopyPromptRequested += Panel_CopyPromptRequested;
            panel.SendRequested += Panel_SendRequested;
            panel.StopRequested += Panel_StopRequested;
            panel.NewThemeRequested += Panel_NewThemeRequested;
            panel.ClearContextRequested += Panel_ClearContextRequested;
            panel.LLMSetupRequested += Panel_LLMSetupRequested;
            panel.ModelChanged += Panel_ModelChanged;
            panel.ThinkingModeChanged += Panel_ThinkingModeChanged;
        }

        /// <summary>
        /// Must stay an exact mirror of WireCompactPanel, so that DetachPanel leaves no handler
        /// attached.
        /// </summary>
        private void UnwireCompactPanel(AI_Panel_Compact panel)
        {
            panel.ThemeChanged -= Panel_ThemeChanged;
            panel.PreviousRequested -= Panel_PreviousRequested;
            panel.NextRequested -= Panel_NextRequested;
            panel.CopyCurrentRequested -= Panel_CopyCurrentRequested;
            panel.AttachFileRequested -= Panel_AttachFileRequested;
            panel.CopyPromptRequested -= Panel_CopyPromptRequested;
            panel.SendRequested -= Panel_SendRequested;
            panel.StopRequested -= Panel_StopRequested;
            panel.NewThemeRequested -= Panel_NewThemeRequested;
            panel.ClearContextRequested -= Panel_ClearContextRequested;
            panel.LLMSetupRequested -= Panel_LLMSetupRequested;
            panel.ModelChanged -= Panel_ModelChanged;
            panel.ThinkingModeChanged -= Panel_ThinkingModeChanged;
        }

        /// <summary>
        /// Called once per form instance, from EnsureFullForm.
        /// </summary>
        private void WireFullPanel(AI_Panel_Full panel)
        {
            panel.ThemeChanged += Panel_ThemeChanged;
            panel.EntrySelected += Panel_EntrySelected;
            panel.CopyCurrentRequested += Panel_CopyCurrentRequested;
            panel.AttachFileRequested += Panel_AttachFileRequested;
            panel.CopyPromptRequested += Panel_CopyPromptRequested;
            panel.SendRequested += Panel_SendRequested;
            panel.StopRequested += Panel_StopRequested;
            panel.NewThemeRequested += Panel_NewThemeRequested;
            panel.EditThemeRequested += Panel_EditThemeRequested;
            panel.DeleteThemeRequested += Panel_DeleteThemeRequested;
            panel.ClearContextRequested += Panel_ClearContextRequested;
            panel.LLMSetupRequested += Panel_LLMSetupRequested;
            panel.ModelChanged += Panel_ModelChanged;
            panel.ThinkingModeChanged += Panel_ThinkingModeChanged;
            panel.CompactRequested += FullPanel_CompactRequested;
        }

        /// <summary>
        /// Public entry point for outside code that has changed the workspace directly.
        /// </summary>
        public void RefreshWorkspaceViews()
        {
            RefreshViews();
        }

        /// <summary>
        /// Snapshots workspace state on the calling thread, then runs or queues one update per live
        /// view. Each call bumps viewRefreshVersion, and each queued update first checks that it is
        /// still the newest. If refresh 7 is queued on a panel and refresh 8 starts before it runs,
        /// update 7 is skipped and only 8's snapshot is applied. Compact views get the selected
        /// entry and the count; the full view gets the whole list.
        /// </summary>
        private void RefreshViews()
        {
            RefreshActiveLLMDisplayNameFromProvider();
            long refreshVersion = Interlocked.Increment(ref viewRefreshVersion);
            List<string> themeNames = Workspace.GetThemeNames();
            List<AIPanelHistoryEntry> entries = Workspace.GetCurrentEntries();
            int selectedIndex = Workspace.SelectedEntryIndex;
            AIPanelHistoryEntry selectedEntry = Workspace.GetSelectedEntry();
            List<string> pendingFiles = Workspace.GetPendingFileNames();
            string currentTheme = Workspace.CurrentThemeName;

            foreach (var currentPanel in compactTaskPaneHosts.Where(p => !p.IsDisposed).ToList())
            {
                InvokeOnControl(currentPanel, () =>
                {
                    if (!IsCurrentRefresh(refreshVersion))
                        return;
                    RefreshCompactPanel(currentPanel.CompactPanel, themeNames, currentTheme, selectedEntry, selectedIndex, entries.Count, pendingFiles);
                });
            }

            if (fullForm != null && !fullForm.IsDisposed)
            {
                var form = fullForm;
                InvokeOnControl(form, () =>
                {
                    if (!IsCurrentRefresh(refreshVersion))
                        return;
                    RefreshFullPanel(form.FullPanel, themeNames, currentTheme, entries, selectedIndex, selectedEntry, pendingFiles);
                });
            }
        }

        /// <summary>
        /// Atomic read of the counter that Interlocked.Increment writes.
        /// </summary>
        private bool IsCurrentRefresh(long refreshVersion)
        {
            return Interlocked.Read(ref viewRefreshVersion) == refreshVersion;
        }

        /// <summary>
        /// With no provider, thinking shows as off while token minimizing defaults to on. The
        /// providers are called without a try, so an exception thrown by a provider propagates to
        /// the caller.
        /// </summary>
        private void UpdateThinkingMode(AI_Panel_Compact panel)
        {
            if (panel == null || panel.IsDisposed) return;
            panel.SetThinkingMode(thinkingEnabledProvider != null && thinkingEnabledProvider(),
                minimizeTokensProvider == null || minimizeTokensProvider(),
                isRequestRunning);
        }

        /// <summary>
        /// Follows the same rules as the compact overload.
        /// </summary>
        private void UpdateThinkingMode(AI_Panel_Full panel)
        {
            if (panel == null || panel.IsDisposed) return;
            panel.SetThinkingMode(thinkingEnabledProvider != null && thinkingEnabledProvider(),
                minimizeTokensProvider == null || minimizeTokensProvider(),
                isRequestRunning);
        }

        /// <summary>
        /// A missing or throwing provider yields an empty list, so model lookup never makes a
        /// refresh fail.
        /// </summary>
        private List<AIModelChoice> GetModelChoices()
        {
            try { return modelChoicesProvider == null ? new List<AIModelChoice>() : modelChoicesProvider(); }
            catch { return new List<AIModelChoice>(); }
        }

        /// <summary>
        /// Likewise returns null, meaning no active model, when the provider is missing or throws.
        /// </summary>
        private string GetActiveModelId()
        {
            try { return activeModelIdProvider == null ? null : activeModelIdProvider(); }
            catch { return null; }
        }

        /// <summary>
        /// The selected index becomes a 1-based position: index 0 of 3 entries shows as 1 of 3, and
        /// an index of -1 would pass 0.
        /// </summary>
        private void RefreshCompactPanel(AI_Panel_Compact panel, List<string> themeNames, string currentTheme, AIPanelHistoryEntry selectedEntry, int selectedIndex, int entryCount, List<string> pendingFiles)
        {
            panel.SetRoleTitle(CurrentPaneTitle);
            panel.SetThemes(themeNames, currentTheme);
            panel.SetModels(GetModelChoices(), GetActiveModelId(), isRequestRunning);
            UpdateThinkingMode(panel);
            panel.SetCurrentEntry(selectedEntry, selectedIndex + 1, entryCount);
            panel.SetPendingFiles(pendingFiles);
            panel.SetExecutionStatus(executionStatusText, isRequestRunning);
        }

        /// <summary>
        /// The full panel gets the whole entry list with the zero-based selected index, plus the
        /// selected entry separately.
        /// </summary>
        private void RefreshFullPanel(AI_Panel_Full panel, List<string> themeNames, string currentTheme, List<AIPanelHistoryEntry> entries, int selectedIndex, AIPanelHistoryEntry selectedEntry, List<string> pendingFiles)
        {
            panel.SetThemes(themeNames, currentTheme);
            panel.SetModels(GetModelChoices(), GetActiveModelId(), isRequestRunning);
            UpdateThinkingMode(panel);
            panel.SetEntries(entries, selectedIndex);
            panel.SetCurrentEntry(selectedEntry);
            panel.SetPendingFiles(pendingFiles);
            panel.SetExecutionStatus(executionStatusText, isRequestRunning);
        }

        /// <summary>
        /// Prefers the full form when its handle exists; otherwise returns the first registered
        /// compact panel with a created handle, or null.
        /// </summary>
        private Control GetUiInvoker()
        {
            if (fullForm != null && !fullForm.IsDisposed && fullForm.IsHandleCreated)
                return fullForm;
            return compactTaskPaneHosts.FirstOrDefault(x => x != null && !x.IsDisposed && x.IsHandleCreated);
        }

        /// <summary>
        /// Null or disposed controls are skipped. Off the owning thread the action is queued with
        /// BeginInvoke and checks disposal again when it runs; on the owning thread it runs
        /// synchronously. InvalidOperationException, which WinForms raises when a control has no
        /// usable handle, is swallowed, and that update is lost.
        /// </summary>
        private static void InvokeOnControl(Control control, Action action)
        {
            if (control == null || control.IsDisposed || action == null)
                return;

            try
            {
                if (control.InvokeRequired)
                {
                    control.BeginInvoke(new MethodInvoker(delegate
                    {
                        if (!control.IsDisposed)
                            action();
                    }));
                    return;
                }

                action();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Refreshes only when the workspace reports a change; entry navigation below uses the same
        /// pattern.
        /// </summary>
        private void Panel_ThemeChanged(object sender, string themeName)
        {
            if (Workspace.SelectTheme(themeName))
                RefreshViews();
        }

        private void Panel_PreviousRequested(object sender, EventArgs e)
        {
            if (Workspace.SelectPreviousEntry())
                RefreshViews();
        }

        private void Panel_NextRequested(object sender, EventArgs e)
        {
            if (Workspace.SelectNextEntry())
                RefreshViews();
        }

        private void Panel_EntrySelected(object sender, int index)
        {
            if (Workspace.SelectEntry(index))
                RefreshViews();
        }

        /// <summary>
        /// Builds two parts: the prompt under a request header, a blank line, then either the error
        /// under an error header when ErrorText is non-blank or else the response under an answer
        /// header. Null parts become empty text.
        /// </summary>
        private void Panel_CopyCurrentRequested(object sender, EventArgs e)
        {
            AIPanelHistoryEntry entry = Workspace.GetSelectedEntry();
            if (entry == null) return;
            string answer = string.IsNullOrWhiteSpace(entry.ErrorText) ? entry.Response : entry.ErrorText;
            Clipboard.SetText("Запрос:" + Environment.NewLine + (entry.Prompt ?? string.Empty) + Environment.NewLine + Environment.NewLine + (string.IsNullOrWhiteSpace(entry.ErrorText) ? "Ответ:" : "Ошибка:") + Environment.NewLine + (answer ?? string.Empty));
        }

        /// <summary>
        /// Several files can be picked. Cancelling leaves the pending files unchanged, and the
        /// using block disposes the dialog.
        /// </summary>
        private void Panel_AttachFileRequested(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Multiselect = true;
                dialog.Title = "Добавить файлы к запросу ИИ";
                dialog.Filter = "Все файлы|*.*";
                if (dialog.ShowDialog() != DialogResult.OK) return;
                Workspace.AddPendingFiles(dialog.FileNames);
                RefreshViews();
            }
        }

        /// <summary>
        /// sender is the panel that raised the event; a blank prompt leaves the clipboard
        /// unchanged.
        /// </summary>
        private void Panel_CopyPromptRequested(object sender, EventArgs e)
        {
            string prompt = GetPromptText(sender as Control);
            if (!string.IsNullOrWhiteSpace(prompt))
                Clipboard.SetText(prompt);
        }

        /// <summary>
        /// A second send while busy is ignored. All RequestSubmitting subscribers share one args
        /// object, so the Cancel value left after they have all run decides. A cancel shows the
        /// given error, or a default warning, and keeps the prompt. The prompt is cleared only
        /// after the workspace accepts the entry; a null entry leaves it in place.
        /// </summary>
        private void Panel_SendRequested(object sender, EventArgs e)
        {
            if (isRequestRunning)
                return;

            Control panel = sender as Control;
            string prompt = GetPromptText(panel);
            EventHandler<AIRequestSubmittingEventArgs> submittingHandler = RequestSubmitting;
            if (submittingHandler != null)
            {
                var submittingArgs = new AIRequestSubmittingEventArgs();
                submittingHandler(this, submittingArgs);
                if (submittingArgs.Cancel)
                {
                    MessageBox.Show(string.IsNullOrWhiteSpace(submittingArgs.ErrorText)
                            ? "Невозможно сохранить историю запроса ИИ."
                            : submittingArgs.ErrorText,
                        "ИИ",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
            }

            AIPanelHistoryEntry submittedEntry = Workspace.AddRequest(prompt);
            if (submittedEntry == null) return;
            ClearPrompt(panel);

            RefreshViews();
            // From here isRequestRunning stays true until SetExecutionStatus is called with busy
            // false, so ending the request falls to the RequestSubmitted subscribers.
            SetExecutionStatus("Подготовка запроса...", true);

            EventHandler<AIRequestSubmittedEventArgs> handler = RequestSubmitted;
            // With no subscribers, the request is completed at once with a fixed placeholder reply
            // and the busy state is cleared, so the views do not stay busy.
            if (handler == null)
            {
                CompleteRequest(submittedEntry.Id, "Запрос сохранен в общей истории. Подключение к ИИ будет добавлено на следующем этапе.");
                SetExecutionStatus("Готово", false);
            }
            else
            {
                handler(this, new AIRequestSubmittedEventArgs(submittedEntry));
            }
        }

        /// <summary>
        /// Acts only while busy. The status stays busy with a stopping text, and clearing it is
        /// left to whatever handles StopRequested.
        /// </summary>
        private void Panel_StopRequested(object sender, EventArgs e)
        {
            if (!isRequestRunning)
                return;

            SetExecutionStatus("Остановка запроса...", true);
            EventHandler handler = StopRequested;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void Panel_NewThemeRequested(object sender, EventArgs e)
        {
            // Every new theme is created with the same fixed default name.
            Workspace.CreateTheme("Новая тема");
            RefreshViews();
        }
        /// <summary>
        /// Cancelling the dialog changes nothing; a false result from RenameCurrentTheme is
        /// reported as a name that already exists.
        /// </summary>
        private void Panel_EditThemeRequested(object sender, EventArgs e)
        {
            string name;
            if (!AITopicNameDialog.TryGetName("Переименовать тему", "Наименование темы:", Workspace.CurrentThemeName, out name))
                return;

            if (Workspace.RenameCurrentTheme(name))
                RefreshViews();
            else
                MessageBox.Show("Тема с таким наименованием уже существует.", "ИИ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void Panel_DeleteThemeRequested(object sender, EventArgs e)
        {
            // Deletes the theme and its history only after the user confirms with Yes.
            DialogResult result = MessageBox.Show("Удалить текущую тему вместе с ее историей?", "ИИ", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes) return;
            Workspace.DeleteCurrentTheme();
            RefreshViews();
        }

        private void Panel_ClearContextRequested(object sender, EventArgs e)
        {
            Workspace.ClearCurrentThemeContext();
            RefreshViews();
        }

        /// <summary>
        /// Forwards the original sender, not the controller, to LLMSetupRequested subscribers.
        /// </summary>
        private void Panel_LLMSetupRequested(object sender, EventArgs e)
        {
            EventHandler handler = LLMSetupRequested;
            if (handler != null)
                handler(sender, e);
        }

        /// <summary>
        /// The raising pane is passed as the source, so its prompt text moves into the full form.
        /// </summary>
        private void TaskPanePanel_FullRequested(object sender, EventArgs e)
        {
            AI_Panel panel = sender as AI_Panel;
            if (panel != null)
                SwitchView(AIWindowMode.Full, panel);
        }

        /// <summary>
        /// Ignores events from any panel other than the current form's, such as one from a form
        /// that has been replaced.
        /// </summary>
        private void FullPanel_CompactRequested(object sender, EventArgs e)
        {
            if (fullForm != null &&
                !fullForm.IsDisposed &&
                sender == fullForm.FullPanel)
            {
                SwitchView(AIWindowMode.Compact);
            }
        }

        private void Form_AIPanelCloseRequested(object sender, EventArgs e)
        {
            AIPanelClose(sender as AI_Panel_Form);
        }

        /// <summary>
        /// Removes the panel without unwiring its events, because it is already disposed.
        /// </summary>
        private void TaskPanePanel_Disposed(object sender, EventArgs e)
        {
            AI_Panel panel = sender as AI_Panel;
            if (panel == null) return;
            compactTaskPaneHosts.Remove(panel);
        }

        /// <summary>
        /// Dispatches on the concrete panel type; any other sender yields an empty prompt.
        /// </summary>
        private string GetPromptText(Control panel)
        {
            if (panel is AI_Panel_Compact) return ((AI_Panel_Compact)panel).GetPromptText();
            if (panel is AI_Panel_Full) return ((AI_Panel_Full)panel).GetPromptText();
            return string.Empty;
        }

        private void ClearPrompt(Control panel)
        {
            if (panel is AI_Panel_Compact) { ((AI_Panel_Compact)panel).ClearPrompt(); return; }
            if (panel is AI_Panel_Full) ((AI_Panel_Full)panel).ClearPrompt();
        }

        /// <summary>
        /// Both task-pane helpers do nothing when the add-in global is not set.
        /// </summary>
        private void CloseCustomTaskPanes()
        {
            if (Globals.ThisAddIn != null)
                Globals.ThisAddIn.AI_CTPPanelClose();
        }

        private void OpenCustomTaskPane()
        {
            if (Globals.ThisAddIn != null)
                Globals.ThisAddIn.AI_CTPPanelOpen();
        }

        /// <summary>
        /// AIPanelClose raises this with a null panel and visible false.
        /// </summary>
        private void RaiseVisibilityRequested(AI_Panel panel, bool visible)
        {
            EventHandler<AIPanelVisibilityEventArgs> handler = VisibilityRequested;
            if (handler != null)
                handler(this, new AIPanelVisibilityEventArgs(panel, visible));
        }

        /// <summary>
        /// panel can be null when SwitchView found no task pane.
        /// </summary>
        private void RaiseWindowModeChanged(AI_Panel panel, AIWindowMode mode)
        {
            EventHandler<AIWindowModeChangedEventArgs> handler = WindowModeChanged;
            if (handler != null)
                handler(this, new AIWindowModeChangedEventArgs(panel, mode));
        }
    }
}
