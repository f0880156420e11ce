/*
 * Builds and wires the AI subsystem from one set of options and tears it down again. Start checks
 * the options and fills in missing working directories. It then opens the SQLite knowledge base
 * and registers its tools, the topic-history tools, the model-operation tools and the user-data
 * tools in one registry shared with the client. It also applies the active LLM profile and hooks
 * the controller's thinking and model-selection callbacks. Before each request, the per-repository
 * history is activated and saved. Dispose releases the conversation service, detaches the three
 * stored handlers, then disposes the history store, client and knowledge base.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ElveBex.AI;
using System.IO;

namespace ElveBex.AI
{
    /// <summary>Готовая AI-подсистема. Создается через AIRuntime.Start.</summary>
    public sealed class AIRuntime : IDisposable
    {
        /// <summary>
        /// Set by Dispose; the public methods check it through ThrowIfDisposed, and a second
        /// Dispose call returns at once.
        /// </summary>
        private bool disposed;
        private readonly AIController controller;
        /// <summary>
        /// The three handler fields keep the exact delegate instances that Start subscribed, so
        /// Dispose can remove those same instances from the controller and history store.
        /// </summary>
        private readonly System.EventHandler<AIRequestSubmittingEventArgs> requestSubmittingHandler;
        private readonly System.EventHandler<AIHistoryPersistenceErrorEventArgs> historyErrorHandler;
        private readonly System.EventHandler llmSetupRequestedHandler;
        /// <summary>
        /// Private: instances come only from Start, which builds every dependency and subscribes
        /// the handlers before passing them in.
        /// </summary>
        private AIRuntime(AIToolRegistry tools, AIClient client, SQLiteAIKnowledgeBase knowledgeBase, AIModelOperationTools operationTools, AIConversationService conversationService, AIController controller, AIWorkspaceHistoryStore historyStore, LLMProfileStore llmProfiles, System.EventHandler<AIRequestSubmittingEventArgs> requestSubmittingHandler, System.EventHandler<AIHistoryPersistenceErrorEventArgs> historyErrorHandler, System.EventHandler llmSetupRequestedHandler)
        {
            Tools=tools; Client=client; KnowledgeBase=knowledgeBase; OperationTools=operationTools; ConversationService=conversationService; this.controller=controller; HistoryStore=historyStore; LLMProfiles=llmProfiles; this.requestSubmittingHandler=requestSubmittingHandler; this.historyErrorHandler=historyErrorHandler; this.llmSetupRequestedHandler=llmSetupRequestedHandler;
        }
        /// <summary>
        /// The properties have private setters and are assigned once in the constructor, so each
        /// refers to the same component for the life of the runtime.
        /// </summary>
        public AIToolRegistry Tools { get; private set; }
        public AIClient Client { get; private set; }
        public SQLiteAIKnowledgeBase KnowledgeBase { get; private set; }
        public AIModelOperationTools OperationTools { get; private set; }
        public AIConversationService ConversationService { get; private set; }
        public AIWorkspaceHistoryStore HistoryStore { get; private set; }
        public LLMProfileStore LLMProfiles { get; private set; }
        /// <summary>
        /// Throws for a null controller or options, and for a missing client config, knowledge base
        /// path, registry provider, role provider or repository file provider. It also throws if
        /// the knowledge base file is unavailable, or if the active LLM profile is missing or its
        /// name does not carry over to the client.
        /// </summary>
        public static AIRuntime Start(AIController controller,AIRuntimeOptions options)
        {
            if(controller==null)throw new ArgumentNullException("controller"); if(options==null)throw new ArgumentNullException("options"); if(options.ClientConfig==null)throw new InvalidOperationException("Не задана конфигурация подключения к ИИ."); if(string.IsNullOrWhiteSpace(options.KnowledgeBasePath))throw new InvalidOperationException("Не задан путь к kb.sqlite базы знаний."); if(options.RegistryProvider==null)throw new InvalidOperationException("Не задан поставщик MShOperationRegistry."); if(options.UserRoleProvider==null)throw new InvalidOperationException("Не задан поставщик роли пользователя."); if(options.RepositoryFileProvider==null)throw new InvalidOperationException("Не задан RepositoryFileProvider для локального сохранения истории ИИ.");
            // Defaults are written back into options.ClientConfig. For a knowledge base path
            // "data\kb.sqlite", technical responses go to the full path of "data", and long-task
            // state goes to "data\ai_long_tasks" beneath it.
            if(string.IsNullOrWhiteSpace(options.ClientConfig.TechnicalResponseDirectory)){ var kbFull=Path.GetFullPath(options.KnowledgeBasePath); options.ClientConfig.TechnicalResponseDirectory=Path.GetDirectoryName(kbFull);} if(string.IsNullOrWhiteSpace(options.ClientConfig.LongTaskStateDirectory)){options.ClientConfig.LongTaskStateDirectory=Path.Combine(options.ClientConfig.TechnicalResponseDirectory,"ai_long_tasks"); }
            var synchronizationContext=options.UiSynchronizationContext ?? System.Threading.SynchronizationContext.Current;
            // When neither the options nor the current thread supply a context, a WinForms context
            // is installed so the dispatcher below still has a context to post work to.
            if(synchronizationContext==null){System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall=true; synchronizationContext=new System.Windows.Forms.WindowsFormsSynchronizationContext();}
            // Without an explicit operation host provider, the model panel provider is used, and
            // it yields null when that is also absent.
            var hostProvider=options.OperationHostProvider ?? delegate{return options.ModelPanelProvider==null?null:options.ModelPanelProvider();};
            var registry=new AIToolRegistry();
            var kb=new SQLiteAIKnowledgeBase(new AIKnowledgeBaseOptions{DatabasePath=options.KnowledgeBasePath,RequiredOperationRegistryVersion=options.RequiredOperationRegistryVersion});
            // Checked before anything else is created, so a missing knowledge base fails Start
            // with its path in the message.
            if(!kb.IsAvailable)throw new InvalidOperationException("Не найден файл базы знаний: "+options.KnowledgeBasePath);
            new AIKnowledgeBaseTools(kb).Register(registry); new AITopicHistoryTools(controller.Workspace).Register(registry);
            var dispatcher=new AISynchronizationContextDispatcher(synchronizationContext);
            var host=new MShOperationAiHost(options.RegistryProvider,hostProvider,options.UserRoleProvider,dispatcher,options.ModelPanelProvider);
            // A stub context provider stands in when there is no model panel, so the operation
            // tools are registered either way.
            IAIModelContextProvider contextProvider=options.ModelPanelProvider==null?(IAIModelContextProvider)new AIModelContextProviderStub():new ModelPanel2AiContextProvider(options.ModelPanelProvider);
            var operationTools=new AIModelOperationTools(host,contextProvider); operationTools.Register(registry);
            // The role is read through a delegate, so each call sees the workspace's current role
            // rather than the role at startup.
            var userDataOperations=new AIUserDataOperations(dispatcher,delegate{return controller.Workspace.CurrentRole;}); userDataOperations.Register(registry);
            var llmProfiles=new LLMProfileStore(); llmProfiles.LoadOrCreate(options.ClientConfig,options.KnowledgeBasePath);
            var client=new AIClient(options.ClientConfig,registry);
            // The client must report the same trimmed name as the profile, otherwise Start throws
            // here.
            var initialLLM=llmProfiles.GetActiveProfile(); if(initialLLM==null)throw new InvalidOperationException("Не удалось определить активный профиль LLM."); client.ApplyLLMProfile(initialLLM); var initialLLMName=VerifyAppliedLLMDisplayName(client,initialLLM);
            controller.SetActiveLLMDisplayNameProvider(delegate{return client.ActiveLLMProfileName;});
            controller.SetActiveLLMDisplayName(initialLLMName);
            controller.ConfigureThinkingControls(
                delegate{return client.TokenMinimizationEnabled;},
                delegate{return client.ThinkingEnabled;},
                delegate(bool enabled){
                    if(controller.IsRequestRunning)return;
                    var active=llmProfiles.GetActiveProfile();
                    if(active==null||active.MinimizeTokens)return;
                    var all=llmProfiles.GetProfiles();
                    var target=all.FirstOrDefault(p=>string.Equals(p.Id,active.Id,StringComparison.OrdinalIgnoreCase));
                    if(target==null)return;
                    target.EnableThinking=enabled;
                    llmProfiles.ReplaceAll(all,active.Id);
                    client.SetThinkingPreference(enabled);
                });
            controller.ConfigureModelSelection(
                delegate{return llmProfiles.GetProfiles().Select(profile=>new AIModelChoice{Id=profile.Id,Name=profile.Name}).ToList();},
                delegate{ var active=llmProfiles.GetActiveProfile(); return active==null ? null : active.Id; },
                delegate(string selectedId){
                    if(controller.IsRequestRunning)return;
                    var profiles=llmProfiles.GetProfiles();
                    var target=profiles.FirstOrDefault(profile=>string.Equals(profile.Id,selectedId,StringComparison.OrdinalIgnoreCase));
                    if(target==null)throw new InvalidOperationException("Профиль LLM больше не существует.");
                    var previous=llmProfiles.GetActiveProfile();
                    // The client switches first; if saving the profiles then fails, the previous
                    // profile is reapplied before the exception is rethrown, so the client never
                    // stays on an unsaved choice.
                    client.ApplyLLMProfile(target);
                    try
                    {
                        llmProfiles.ReplaceAll(profiles,target.Id);
                    }
                    catch
                    {
                        if(previous!=null)client.ApplyLLMProfile(previous);
                        throw;
                    }
                    // Any exception from reloading these parameters is discarded, and the switch
                    // still completes.
                    try{ if(Globals.ThisAddIn!=null && Globals.ThisAddIn.ClntParameters!=null)Globals.ThisAddIn.ClntParameters.ReloadAIParameters();}catch{}
                    var appliedName=VerifyAppliedLLMDisplayName(client,target);
                    controller.SetActiveLLMDisplayName(appliedName);
                    controller.SetExecutionStatus("Активная модель: "+appliedName,false);
                });
            // Attach hooks the service to the controller; it is disposed first in Dispose.
            var conversation=new AIConversationService(controller,client,kb,operationTools,userDataOperations){ShowOperationPlanForm=options.ShowOperationPlanForm};
            conversation.Attach();
            var history=new AIWorkspaceHistoryStore(controller.Workspace,options.RepositoryFileProvider,options.HistoryDirectory);
            // Checkpoints taken by the conversation save the active history and return the store's
            // result.
            conversation.PersistUserDataCheckpoint=delegate{return history.SaveActiveHistory();};
            System.EventHandler<AIRequestSubmittingEventArgs> requestHandler=delegate(object sender,AIRequestSubmittingEventArgs e)
            {
                // Pending files are captured before activation, because switching to another
                // repository's history can replace them. They are restored only when activation
                // switched something and the list is not empty.
                var pendingFiles=controller.Workspace.GetPendingFilePaths();
                // So is the panel's mode (it follows the window), not the one stored in that history.
                var role=controller.Workspace.CurrentRole;
                if(history.ActivateCurrentRepository())
                {
                    controller.Workspace.SelectRole(role);
                    if(pendingFiles.Count>0)controller.Workspace.SetPendingFiles(pendingFiles);
                    controller.RefreshWorkspaceViews();
                }
                // Saving happens only when no earlier error is recorded. LastError is read again
                // afterwards, so a failure during this save also cancels the request.
                if(string.IsNullOrWhiteSpace(history.LastError))history.SaveActiveHistory();
                if(!history.HasActiveRepository || !string.IsNullOrWhiteSpace(history.LastError))
                {
                    e.Cancel=true;
                    e.ErrorText=string.IsNullOrWhiteSpace(history.LastError)
                        ?"Не удалось определить файл репозитория для сохранения истории ИИ."
                        :"История ИИ не сохранена: "+history.LastError;
                }
            };
            // The warning is posted through the controller rather than shown directly, so the
            // message box is raised through the controller's UI path.
            System.EventHandler<AIHistoryPersistenceErrorEventArgs> errorHandler=delegate(object sender,AIHistoryPersistenceErrorEventArgs e){ controller.PostToUi(delegate{MessageBox.Show("Ошибка сохранения истории ИИ: "+e.ErrorText,"ИИ",MessageBoxButtons.OK,MessageBoxIcon.Warning);});};
            System.EventHandler llmHandler=delegate(object sender,EventArgs e)
            {
                if(controller.IsRequestRunning)
                {
                    MessageBox.Show("Нельзя менять LLM во время выполнения запроса. Остановите или дождитесь завершения текущего запроса.","Настройка LLM",MessageBoxButtons.OK,MessageBoxIcon.Information);
                    return;
                }

                // The sender, when it is a window, becomes the dialog owner; otherwise the dialog
                // opens unowned.
                var owner=sender as System.Windows.Forms.IWin32Window;
                using(var setup=new LLMSetup(llmProfiles))
                {
                    var result=owner==null?setup.ShowDialog():setup.ShowDialog(owner);
                    // Cancelling the dialog leaves the client and the displayed name unchanged.
                    if(result!=DialogResult.OK)return;

                    try{ if(Globals.ThisAddIn!=null && Globals.ThisAddIn.ClntParameters!=null)Globals.ThisAddIn.ClntParameters.ReloadAIParameters();}catch{}
                    var profile=llmProfiles.GetActiveProfile();
                    if(profile==null)return;
                    client.ApplyLLMProfile(profile);
                    var appliedName=VerifyAppliedLLMDisplayName(client,profile);
                    controller.SetActiveLLMDisplayName(appliedName);
                    controller.SetExecutionStatus("Активная LLM: "+appliedName,false);
                }
            };
            // Subscribed only after every component exists, so a handler never runs against a
            // half-built runtime.
            controller.RequestSubmitting+=requestHandler; controller.LLMSetupRequested+=llmHandler; history.PersistenceError+=errorHandler;
            // Loads the current repository's history once at startup and refreshes the views only
            // if activation succeeded.
            if(history.ActivateCurrentRepository())controller.RefreshWorkspaceViews();
            return new AIRuntime(registry,client,kb,operationTools,conversation,controller,history,llmProfiles,requestHandler,errorHandler,llmHandler);
        }
        /// <summary>
        /// Works like the pre-request step, keeping pending files across activation, but it does
        /// not reselect the role and does not save.
        /// </summary>
        public bool ActivateRepositoryHistory(){ ThrowIfDisposed(); var pending=controller.Workspace.GetPendingFilePaths(); var ok=HistoryStore.ActivateCurrentRepository(); if(ok){if(pending.Count>0)controller.Workspace.SetPendingFiles(pending);controller.RefreshWorkspaceViews();} return ok; }
        /// <summary>
        /// Delegates to the client's health check and passes the caller's cancellation token
        /// through unchanged.
        /// </summary>
        public System.Threading.Tasks.Task<bool> CheckConnectionAsync(System.Threading.CancellationToken cancellationToken=default(System.Threading.CancellationToken)){ThrowIfDisposed();return Client.HealthCheckAsync(cancellationToken);}
        /// <summary>
        /// Trims both names and compares them ordinally. A profile " Local " matches a client name
        /// "Local", while "local" would throw. It returns the client's name, which callers show as
        /// the active model.
        /// </summary>
        private static string VerifyAppliedLLMDisplayName(AIClient client, LLMProfile profile)
        {
            if(client==null)throw new ArgumentNullException("client");
            if(profile==null)throw new ArgumentNullException("profile");
            var profileName=(profile.Name ?? string.Empty).Trim();
            if(string.IsNullOrWhiteSpace(profileName))
            {
                throw new InvalidOperationException("У активного профиля LLM не задано наименование. Откройте «Настройка LLM» и заполните поле «Наименование».");
            }
            var appliedName=(client.ActiveLLMProfileName ?? string.Empty).Trim();
            if(string.IsNullOrWhiteSpace(appliedName))
            {
                throw new InvalidOperationException("Наименование активной LLM не было перенесено в AIClient после ApplyLLMProfile.");
            }
            if(!string.Equals(profileName,appliedName,StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Наименование активной LLM в AIClient не совпадает с выбранным профилем: «"+profileName+"» / «"+appliedName+"».");
            }
            return appliedName;
        }        public void Dispose(){if(disposed)return;disposed=true;if(ConversationService!=null)ConversationService.Dispose();if(controller!=null && requestSubmittingHandler!=null)controller.RequestSubmitting-=requestSubmittingHandler;if(controller!=null && llmSetupRequestedHandler!=null)controller.LLMSetupRequested-=llmSetupRequestedHandler;if(HistoryStore!=null && historyErrorHandler!=null)HistoryStore.PersistenceError-=historyErrorHandler;if(HistoryStore!=null)HistoryStore.Dispose();if(Client!=null)Client.Dispose();if(KnowledgeBase!=null)KnowledgeBase.Dispose();}
        /// <summary>
        /// Used by the public instance methods after Dispose, so calls on a disposed runtime fail
        /// instead of touching released components.
        /// </summary>
        private void ThrowIfDisposed(){ if(disposed)throw new ObjectDisposedException("AIRuntime");}
    }
}
