/*
 * A settings holder with no behavior of its own. Its Func properties defer getting the registry,
 * host, role, panel and repository file until a consumer invokes them.
 */
using System;
using System.Threading;

using ElveBex.GeneralObjects;
using ElveBex.ZENVIVORepModel;

namespace ElveBex.AI
{
    public sealed class AIRuntimeOptions
    {
        /// <summary>
        /// Defaults to true; every other property starts null until assigned.
        /// </summary>
        public bool ShowOperationPlanForm { get; set; } = true;
        public AIClientConfig ClientConfig { get; set; }
        public string KnowledgeBasePath { get; set; }
        public string RequiredOperationRegistryVersion { get; set; }
        public Func<MShOperationRegistry> RegistryProvider { get; set; }
        public Func<object> OperationHostProvider { get; set; }
        public Func<string> UserRoleProvider { get; set; }
        public Func<ModelPanel2> ModelPanelProvider { get; set; }
        public Func<string> RepositoryFileProvider { get; set; }
        public string HistoryDirectory { get; set; }
        public SynchronizationContext UiSynchronizationContext { get; set; }
    }
}
