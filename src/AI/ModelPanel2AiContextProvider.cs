/*
 * Adapts a panel lookup to IAIModelContextProvider: each call asks the delegate for the current
 * ModelPanel2 and returns its context, or a context with an unknown repository state when none is
 * open.
 */
using System;
using ElveBex.ZENVIVORepModel;

namespace ElveBex.AI
{
    public sealed class ModelPanel2AiContextProvider : IAIModelContextProvider
    {
        private readonly Func<ModelPanel2> panelProvider;
        public ModelPanel2AiContextProvider(Func<ModelPanel2> panelProvider)
        {
            this.panelProvider = panelProvider ?? throw new ArgumentNullException(nameof(panelProvider));
        }
        public AIModelContext GetCurrentContext()
        {
            var panel = panelProvider();
            return panel == null
                ? new AIModelContext { RepositoryState = "unknown", Message = "ModelPanel2 не открыт." }
                : panel.GetAiModelContext();
        }
    }
}
