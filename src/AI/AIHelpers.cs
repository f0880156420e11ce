using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElveBex.AI
{
    /// <summary>
    /// The sections model_get_object accepts, for checking model reads of manifests and designs.
    /// </summary>
    public static class AIExecutionModelReadSectionCatalog
    {
        public static IReadOnlyList<string> GetAll()
        {
            return AIModelOperationTools.ModelGetObjectSupportedSections
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Trimmed and compared ignoring case; blank gives false.
        /// </summary>
        public static bool Contains(string section)
        {
            return !string.IsNullOrWhiteSpace(section)
                && AIModelOperationTools.ModelGetObjectSupportedSections.Contains(section.Trim());
        }
    }

    /// <summary>
    /// Guards against answers in which the model wrote a tool call as text instead of calling the
    /// tool.
    /// </summary>
    public static class AIToolCallTextGuard
    {
        private static readonly Regex[] ToolCallPatterns =
        {
            new Regex(@"<\|?/?tool_calls?\|?>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"""tool_calls""\s*:", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^\s*(```[a-z]*\s*)?\{\s*""(name|function)""\s*:\s*""[A-Za-z0-9_.\-]+""\s*,\s*""(arguments|parameters)""\s*:", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^\s*functions\.[A-Za-z0-9_]+\s*\(", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
        };

        public static bool LooksLikeTextualToolCall(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            return ToolCallPatterns.Any(pattern => pattern.IsMatch(text));
        }

        /// <summary>
        /// The text as it is, or a notice in place of a textual tool call.
        /// </summary>
        public static string GetSafeResponse(string response)
        {
            if (!LooksLikeTextualToolCall(response)) return response;
            return "Модель вернула текст вызова инструмента вместо ответа. Ответ не показан; повторите запрос.";
        }
    }

    /// <summary>
    /// Reads the JSON object out of a model answer that may wrap it in markdown or text.
    /// </summary>
    public static class AIFunctionCatalog
    {
        /// <summary>
        /// The text from the first "{" to its matching "}", braces inside strings skipped. A
        /// ```json fence around it is dropped with the rest. Text without an object is returned
        /// trimmed, so the parser reports it.
        /// </summary>
        public static string ExtractJsonText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            int start = text.IndexOf('{');
            if (start < 0) return text.Trim();

            int depth = 0;
            bool inString = false;
            bool escaped = false;
            for (int index = start; index < text.Length; index++)
            {
                char current = text[index];
                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (current == '\\') escaped = true;
                    else if (current == '"') inString = false;
                    continue;
                }
                if (current == '"') inString = true;
                else if (current == '{') depth++;
                else if (current == '}' && --depth == 0) return text.Substring(start, index - start + 1);
            }
            return text.Substring(start).Trim();
        }

        public static JObject ParseStructuredJsonText(string text)
        {
            return JObject.Parse(ExtractJsonText(text));
        }
    }

    /// <summary>
    /// Decides which recorded workflow errors stop a high-level task.
    /// </summary>
    public static class AIOperationFailurePolicy
    {
        /// <summary>
        /// Runtime (technical) failures block: a retry with other arguments cannot fix them. An
        /// error kept open past stage completion (a created object missing from the stage summary)
        /// blocks too. Validation errors the model can fix do not.
        /// </summary>
        public static bool IsBlockingError(JObject error)
        {
            if (error == null) return false;
            if (error.Value<bool?>("fatal_runtime_error") == true) return true;
            string code = error.Value<string>("error_code");
            return string.Equals(code, "technical_execution_failed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "stage_summary_missing_created_object", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Texts of the assistant persona by section.
    /// </summary>
    public static class PersonaLoader
    {
        /// <summary>
        /// The section's prompt text, followed by the context of the current request when there is
        /// one. The persona id names the persona the text is for; there is one persona.
        /// </summary>
        public static string GetSectionTextForContext(string personaId, PersonaSections section, string context)
        {
            string text = AI_SystemPrompts.Get("PERSONA_" + section.ToString());
            return string.IsNullOrWhiteSpace(context) ? text : text + "\n" + context;
        }
    }

    public static class LogService
    {
        private static readonly Logger Log = LogManager.GetLogger("ElveBex.AI");

        public static void Warning(string source, string message, string details)
        {
            Log.Warn("{0}: {1}{2}", source, message, string.IsNullOrWhiteSpace(details) ? string.Empty : " (" + details + ")");
        }
    }
}
