using System.Threading.Tasks;

namespace ElveBex.AI
{
    /// <summary>
    /// Обработчик одного инструмента ИИ в реестре AIToolRegistry.
    /// </summary>
    public interface IAIToolHandler
    {
        string Name { get; }
        AIToolDefinition Definition { get; }
        Task<string> ExecuteAsync(AIToolExecutionContext context, string argumentsJson);
    }
}
