/*
 * Defines the role catalog and the plain data types of the AI panel: attached files, material
 * snapshots, topic materials, history entries, themes, the conversation store, a status-text
 * formatter and an API exception. AIRoleCatalog holds a fixed list of four role descriptions,
 * built once when the static class is first used. Every lookup hands out a fresh copy, so callers
 * cannot alter the shared list. Role lookups go through GetRole, so a role value with no entry
 * resolves to the first catalog entry instead of failing. The data classes carry no logic beyond
 * default values, a short display string and the status prefix rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{

    /// <summary>
    /// One catalog row. Instances returned by the catalog are copies, so setting their properties
    /// changes nothing in the shared list.
    /// </summary>
    public class AIRoleDescription
    {
        public AIRoleGroup Role { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string SystemPrompt { get; set; }

    }

    // Единый каталог ролей
    public static class AIRoleCatalog
    {
        /// <summary>
        /// Built once at static initialization, so each prompt is fetched a single time and then
        /// reused. Order matters because the first entry (Information) is the fallback in GetRole.
        /// </summary>
        private static readonly List<AIRoleDescription> _roles = new List<AIRoleDescription>
        {

            new AIRoleDescription
            {
                Role = AIRoleGroup.Information,
                Code = "Information",
                Name = "Информационный",
                ShortName = "Информация",
                SystemPrompt = AI_SystemPrompts.Get("S00_ROLE_INFORMATION_SYSTEM")
            },

            new AIRoleDescription
            {
                Role = AIRoleGroup.Editing,
                Code = "Editing",
                Name = "Редактирование",
                ShortName = "Редактирование",
                SystemPrompt = AI_SystemPrompts.Get("S00_ROLE_DEVELOPMENT_SYSTEM")
            },

            new AIRoleDescription
            {
                Role = AIRoleGroup.Administration,
                Code = "Administration",
                Name = "Администрирование",
                ShortName = "Администр.",
                SystemPrompt = AI_SystemPrompts.Get("S00_ROLE_ADMINISTRATION_SYSTEM")
            },
            new AIRoleDescription
            {
                Role = AIRoleGroup.DataWork,
                Code = "DataWork",
                Name = "Режим пользователя — работа с данными",
                ShortName = "Пользователь",
                SystemPrompt = AI_SystemPrompts.Get("S00_ROLE_DATA_WORK_SYSTEM")
            }
        };

        /// <summary>
        /// Projects every entry into a new object, so adding, removing or editing items in the
        /// returned list leaves the catalog untouched.
        /// </summary>
        public static List<AIRoleDescription> GetRoles()
        {
            return _roles.Select(r => new AIRoleDescription
            {
                Role = r.Role,
                Code = r.Code,
                Name = r.Name,
                ShortName = r.ShortName,
                SystemPrompt = r.SystemPrompt
            }).ToList();
        }

        /// <summary>
        /// Matches on the enum value. Any AIRoleGroup value without a catalog entry gets the first
        /// entry, so the result is never null.
        /// </summary>
        public static AIRoleDescription GetRole(AIRoleGroup role)
        {
            AIRoleDescription result =
                _roles.FirstOrDefault(r => r.Role == role);

            if (result == null)
            {
                result = _roles[0];
            }

            // Returns a copy rather than the stored row, which keeps the shared catalog read-only
            // for callers.
            return new AIRoleDescription
            {
                Role = result.Role,
                Code = result.Code,
                Name = result.Name,
                ShortName = result.ShortName,
                SystemPrompt = result.SystemPrompt
            };
        }

        /// <summary>
        /// Inherits the fallback from GetRole: an unmatched role yields the first entry's name.
        /// </summary>
        public static string GetRoleName(AIRoleGroup role)
        {
            return GetRole(role).Name;
        }

        /// <summary>
        /// Uses the same fallback as GetRoleName. The value is the prompt captured when the catalog
        /// was built.
        /// </summary>
        public static string GetSystemPrompt(AIRoleGroup role)
        {
            return GetRole(role).SystemPrompt;
        }

    }



    /// <summary>
    /// Информация о прикрепленном файле
    /// </summary>
    public class AIAttachedFileInfo
    {
        public string FileName { get; set; }
        public string FullPath { get; set; }
        public string TextContent { get; set; }
        public bool IsTextLoaded { get; set; }
    }

    /// <summary>
    /// Копия пользовательского материала в момент запроса.
    /// </summary>
    public sealed class AIUserMaterialSnapshot
    {
        public string FileName { get; set; }
        public string Content { get; set; }
        public bool IsTextLoaded { get; set; }
        public bool IsTruncated { get; set; }
        public int OriginalCharacterCount { get; set; }
        public string LoadError { get; set; }
    }

    /// <summary>
    /// Рабочий материал выбранной темы.
    /// </summary>
    public sealed class AITopicMaterial
    {
        public string Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public string SourceEntryId { get; set; }
        public string SourceKind { get; set; }
        public string Title { get; set; }
        public string SourceName { get; set; }
        /// <summary>
        /// Starts as an empty list, so code that appends references to a freshly created material
        /// needs no null check.
        /// </summary>
        public List<string> SourceReferences { get; set; } = new List<string>();
        public string Content { get; set; }
        public bool IsTruncated { get; set; }
    }

    /// <summary>
    /// Полный текст последнего запроса и его разделение на заголовок,
    /// этапы и текущее действие.
    /// </summary>
    public sealed class AIRequestProgressView
    {
        public string FullText { get; set; }
        public string HeaderText { get; set; }
        public string StagesText { get; set; }
        public string CurrentActionText { get; set; }
    }

    internal static class AIExecutionStatusText
    {
        /// <summary>
        /// Format guarantees this prefix at the start of the text it returns, comparing it
        /// case-insensitively.
        /// </summary>
        public const string Caption = "Текущие действия:";

        /// <summary>
        /// Builds the status line. Blank input becomes the busy or ready placeholder, other input
        /// is trimmed, and the caption is prepended unless it is already there. For example, (null,
        /// true) gives the caption, a space and "Выполняется...", while "  Текущие действия: X "
        /// comes back only trimmed.
        /// </summary>
        public static string Format(string statusText, bool busy)
        {
            string text = string.IsNullOrWhiteSpace(statusText)
                ? (busy ? "Выполняется..." : "Готово")
                : statusText.Trim();

            // The check runs after trimming, so leading spaces cannot hide an existing caption and
            // the prefix is never doubled.
            return text.StartsWith(Caption, StringComparison.OrdinalIgnoreCase)
                ? text
                : Caption + " " + text;
        }
    }

    /// <summary>
    /// Одна запись истории панели AI.
    /// </summary>
    public class AIPanelHistoryEntry
    {
        public string Id { get; set; }

        public DateTime CreatedAt { get; set; }

        public AIRoleGroup Role { get; set; }

        public string ThemeName { get; set; }

        public string Prompt { get; set; }

        public string Response { get; set; }

        public string ErrorText { get; set; }

        /// <summary>
        /// Nullable, so an entry with no completion time can be told apart from one that holds a
        /// default date.
        /// </summary>
        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// Ожидается обязательное уточнение от пользователя.
        /// </summary>
        public bool PendingClarification { get; set; }

        /// <summary>
        /// Сериализованный контекст ожидаемого уточнения.
        /// </summary>
        public string PendingClarificationContext { get; set; }

        /// <summary>
        /// Сериализованное состояние пользовательского диалога о конкретном объекте.
        /// </summary>
        public string UserDataWorkflowStateJson { get; set; }

        public bool ProhibitImplicitObjectCreation { get; set; }

        public string LastWorkingObjectType { get; set; }

        public string LastWorkingObjectName { get; set; }
        public string LastWorkingObjectId { get; set; }
        public string LastWorkingSemanticComponentType { get; set; }
        public string LastWorkingSemanticComponentName { get; set; }
        public string LastWorkingOwnerObjectType { get; set; }
        public string LastWorkingOwnerObjectName { get; set; }
        public string LastWorkingOwnerObjectId { get; set; }
        public string LastWorkingPhysicalObjectType { get; set; }
        public string LastWorkingPhysicalObjectName { get; set; }
        public string LastWorkingPhysicalObjectId { get; set; }
        public string LastWorkingDictionaryType { get; set; }
        public string LastWorkingDictionaryName { get; set; }
        public string LastWorkingDictionaryId { get; set; }
        public string InformationTopicSummary { get; set; }
        public string InformationVerifiedFacts { get; set; }

        /// <summary>
        /// Produces a one-line label: creation time as day.month.year hours:minutes, two spaces,
        /// then the prompt with line breaks turned into spaces and cut to 80 characters.
        /// </summary>
        public override string ToString()
        {
            // Each \r and each \n becomes a space before trimming, so a CRLF pair turns into two
            // spaces. A null prompt is treated as empty.
            string shortPrompt = (Prompt ?? string.Empty)
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();

            // Example: a 100-character prompt keeps its first 80 characters plus "...", 83 in
            // total. A prompt of exactly 80 characters is left as is.
            if (shortPrompt.Length > 80)
            {
                shortPrompt = shortPrompt.Substring(0, 80) + "...";
            }

            return string.Format(
                "{0:dd.MM.yyyy HH:mm}  {1}",
                CreatedAt,
                shortPrompt);
        }

        /// <summary>
        /// The collection properties start as empty lists, so a new entry can be filled by
        /// appending without null checks.
        /// </summary>
        public List<string> AttachedFileNames { get; set; }
            = new List<string>();

        public List<AIUserMaterialSnapshot> AttachedMaterials { get; set; }
            = new List<AIUserMaterialSnapshot>();

        public List<string> ContextMaterialRefs { get; set; }
            = new List<string>();

        public List<string> ProducedTopicMaterialIds { get; set; }
            = new List<string>();

        public List<AIKnowledgeBaseReference> KnowledgeReferences { get; set; }
        = new List<AIKnowledgeBaseReference>();

        public List<AIExecutedToolCall> ToolCalls { get; set; }
            = new List<AIExecutedToolCall>();

        public AIRequestState State { get; set; } = AIRequestState.Ready;
    }

    /// <summary>
    /// Тема беседы панели AI.
    /// </summary>
    public class AIPanelTheme
    {
        public string Name { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public bool ProhibitImplicitObjectCreation { get; set; } = false;

        public List<AIPanelHistoryEntry> Entries { get; set; }
            = new List<AIPanelHistoryEntry>();

        public List<AITopicMaterial> Materials { get; set; }
            = new List<AITopicMaterial>();
    }

    /// <summary>
    /// Все темы панели AI.
    /// </summary>
    public class AIPanelConversationStore
    {
        /// <summary>
        /// Names the theme and role to restore. Nothing here checks that the theme exists in
        /// Themes.
        /// </summary>
        public string LastThemeName { get; set; }

        public AIRoleGroup LastRole { get; set; }

        public List<AIPanelTheme> Themes { get; set; }
            = new List<AIPanelTheme>();
    }

    /// <summary>
    /// Исключение API
    /// </summary>
    public class AIApiException : Exception
    {
        public string ErrorCode { get; }
        public string ErrorType { get; }
        public int HttpStatusCode { get; }
        public string RawResponseBody { get; }

        /// <summary>
        /// Only the message is required. A status code of 0 and a null code, type and body mean the
        /// caller supplied none.
        /// </summary>
        public AIApiException(
            string message,
            string errorCode = null,
            string errorType = null,
            int httpStatusCode = 0,
            string rawResponseBody = null)
            : base(message)
        {
            ErrorCode = errorCode;
            ErrorType = errorType;
            HttpStatusCode = httpStatusCode;
            RawResponseBody = rawResponseBody;
        }
    }
}
