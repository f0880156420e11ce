/*
 * Adapts a delegate to the tool handler interface. The constructor stores the name, definition and
 * executor, and each ExecuteAsync forwards the context and arguments JSON together with the stored
 * name, so one executor can serve several tools.
 */
using System;
using System.Threading.Tasks;

namespace ElveBex.AI
{
    /// <summary>
    /// Обработчик инструмента ИИ, передающий вызов делегату вместе с именем инструмента.
    /// </summary>
    internal sealed class DelegateAIToolHandler : IAIToolHandler
    {
        private readonly Func<AIToolExecutionContext, string, string, Task<string>> executor;

        public DelegateAIToolHandler(string name, AIToolDefinition definition, Func<AIToolExecutionContext, string, string, Task<string>> executor)
        {
            Name = name;
            Definition = definition;
            this.executor = executor;
        }

        public string Name { get; private set; }

        public AIToolDefinition Definition { get; private set; }

        public Task<string> ExecuteAsync(AIToolExecutionContext context, string argumentsJson)
        {
            // The name goes second, matching the executor's parameter order of context, name,
            // arguments; the executor's task is returned as is.
            return executor(context, Name, argumentsJson);
        }
    }
}
