using System.Text;

namespace ElveBex.AI
{
    /// <summary>
    /// Конфигурация AI клиента
    /// </summary>
    public class AIClientConfig
    {
        /// <summary>
        /// API ключ для аутентификации
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>
        /// Папка состояния длительных задач
        /// </summary>
        public string LongTaskStateDirectory { get; set; }

        /// <summary>
        /// Папка технических ответов
        /// </summary>
        public string TechnicalResponseDirectory { get; set; }

        /// <summary>
        /// Имя переменной окружения, из которой берется штатный API-ключ
        /// </summary>
        public string ApiKeyEnvironmentVariable { get; set; } = "DEEPSEEK_API_KEY";

        /// <summary>
        /// Базовый URL API
        /// </summary>
        public string BaseUrl { get; set; } = "https://api.deepseek.com";

        /// <summary>
        /// URL конечной точки для чата.
        /// </summary>
        public string ApiUrl { get; set; } = "chat/completions";

        /// <summary>
        /// Модель по умолчанию
        /// </summary>
        public string DefaultModel { get; set; } = "deepseek-chat";

        /// <summary>
        /// Системное сообщение по умолчанию
        /// </summary>
        public string systemMessage =  AI_SystemPrompts.Get("S00_ROLE_DEFAULT_SYSTEM");


        /// <summary>
        /// Таймаут запроса в секундах
        /// </summary>
        public int TimeoutSeconds { get; set; } = 600;

        /// <summary>
        /// Максимальное количество попыток при ошибках без успешного HTTP-ответа
        /// </summary>
        public int MaxRetries { get; set; } = 3;

        /// <summary>
        /// Логирование включено
        /// </summary>
        public bool EnableLogging { get; set; } = false;

        /// <summary>
        /// Включен ли расширенный режим.
        /// </summary>
        public bool EnableAdvancedMode { get; set; } = true;

        /// <summary>
        /// Предпочитать потоковую передачу ответов
        /// </summary>
        public bool PreferStreamingResponses { get; set; } = true;

        /// <summary>
        /// Включить в штатный ответ LLM служебный встроенный web_search.
        /// </summary>
        public bool EnableWebSearchTool { get; set; } = true;

        /// <summary>
        /// Включить в штатный ответ LLM локальный инструмент web_fetch.
        /// </summary>
        public bool EnableWebFetchTool { get; set; } = true;

        /// <summary>
        /// Режим рассуждений для совместимой модели. По умолчанию включен.
        /// </summary>
        public bool EnableThinkingMode { get; set; } = true;

        /// <summary>
        /// Максимальное количество раундов обработки инструментов.
        /// </summary>
        public int MaxToolRounds { get; set; } = 500;

        /// <summary>
        /// Комплексные запросы разбиваются на последовательные этапы.
        /// </summary>
        public bool EnableStageOrchestration { get; set; } = true;

        /// <summary>
        /// Автоматически сжимать длинные контексты предыдущих этапов перед передачей
        /// их в LLM (pre-flight compaction). Включено по умолчанию.
        /// </summary>
        public bool EnableContextCompaction { get; set; } = true;

        /// <summary>
        /// Максимальный размер сводки одного этапа в символах.
        /// </summary>
        public int MaximumStageSummaryCharacters { get; set; } = 14000;

        /// <summary>
        /// Имя файла с последним техническим ответом LLM.
        /// </summary>
        public string TechnicalResponseFileName { get; set; } = "ai_last_technical_response.tmp";

        /// <summary>
        /// Имя файла последнего диалога системного AI с пользователем.
        /// </summary>
        public string TechnicalDialogueFileName { get; set; } = "ai_last_system_ai_dialog.tmp";

        /// <summary>
        /// Имя журнала всех ответов LLM.
        /// </summary>
        public string AllLlmResponsesLogFileName { get; set; } = "ai_all_llm_responses.log";

        /// <summary>
        /// Максимальное количество результатов служебного поиска на один вызов web_search.
        /// </summary>
        public int WebSearchMaxResults { get; set; } = 10;

        /// <summary>
        /// Максимальное количество символов текста страницы для web_fetch.
        /// </summary>
        public int WebFetchMaxChars { get; set; } = 12000;

        /// <summary>
        /// Отдельное короткое время ожидания веб-вызовов в секундах.
        /// </summary>
        public int WebToolTimeoutSeconds { get; set; } = 20;

        /// <summary>
        /// Кодировка текста, по умолчанию UTF-8.
        /// </summary>
        public Encoding Encoding { get; set; } = Encoding.UTF8;
    }
}
