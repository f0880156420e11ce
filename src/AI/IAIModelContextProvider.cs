namespace ElveBex.AI
{
    /// <summary>
    /// Источник текущего контекста модели (выбранный объект ModelPanel2) для ИИ.
    /// </summary>
    public interface IAIModelContextProvider
    {
        AIModelContext GetCurrentContext();
    }
}
