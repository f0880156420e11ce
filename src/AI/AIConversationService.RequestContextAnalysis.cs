/*
 * Works out how a new chat request relates to earlier turns and builds the prompt text that
 * carries that context to the model. AnalyzeRequestContextAndTypeAsync sends a compact prompt from
 * BuildCombinedRequestContextPrompt and, if the model's answer asks for more of the previous turn,
 * rebuilds it with the expanded budgets and sends it again. EnsureReverseHistoryForMissingContext
 * uses keyword and regex checks on the prompt to force a history lookup when the request names an
 * object vaguely and the last working object does not match. The remaining helpers read the
 * workspace history, find the newest completed user-data task and format compact history blocks,
 * trimming long texts with a head-and-tail preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace ElveBex.AI {
    public sealed partial class AIConversationService : IDisposable {

        /// <summary>
        /// Builds an object context from a loosely shaped JSON object, trying several key spellings
        /// case-insensitively; null input gives null. A missing key gives an empty string, not
        /// null, because Convert.ToString turns a null token into an empty string.
        /// </summary>
        private static AIResolvedObjectContext BuildResolvedObjectContext(JObject obj) {
            if (obj == null) return null;
            string objectId = Convert.ToString(obj.GetValue("ObjectId", StringComparison.OrdinalIgnoreCase)
                ?? obj.GetValue("object_id", StringComparison.OrdinalIgnoreCase));
            string name = Convert.ToString(obj.GetValue("Name", StringComparison.OrdinalIgnoreCase)
                ?? obj.GetValue("ObjName", StringComparison.OrdinalIgnoreCase)
                ?? obj.GetValue("name", StringComparison.OrdinalIgnoreCase));
            string type = Convert.ToString(obj.GetValue("ObjectType", StringComparison.OrdinalIgnoreCase)
                ?? obj.GetValue("object_type", StringComparison.OrdinalIgnoreCase));
            int gnType;
            // The numeric GnType code replaces the type only when the type is blank or is itself a
            // bare number, and only when GnType parses. A type that is numeric with no GnType
            // stays as that numeric string.
            if ((string.IsNullOrWhiteSpace(type) || int.TryParse(type, out gnType))
                && int.TryParse(Convert.ToString(obj.GetValue("GnType", StringComparison.OrdinalIgnoreCase)), out gnType))
                type = MapGnTypeToExecutionObjectType(gnType);
            return new AIResolvedObjectContext {
                ObjectType = type,
                ObjectName = name,
                ObjectId = objectId
            };
        }

        /// <summary>
        /// Three specific codes map to named types. Any other positive code comes back as its
        /// decimal string, for example 42 gives "42", and zero or negative gives null.
        /// </summary>
        private static string MapGnTypeToExecutionObjectType(int gnType) {
            if (gnType == 8) return "UserDictionary";
            if (gnType == 15) return "DicAttribute";
            if (gnType == 16) return "UserHierarchy";
            return gnType > 0 ? gnType.ToString() : null;
        }

        /// <summary>
        /// Decides, without calling the model, whether the turn must fetch earlier history to
        /// resolve a vague object reference. A null relation is replaced with an Unclear result for
        /// the current prompt, and the relation is normalized against the prompt before it is
        /// returned.
        /// </summary>
        private static AIConversationRelationResult EnsureReverseHistoryForMissingContext(
            AIPanelHistoryEntry currentEntry, AIPanelHistoryEntry previousEntry, AIConversationRelationResult relation,
            AIResolvedObjectContext lastWorkingObject) {
            if (relation == null) relation = AIConversationRelationResult.Unclear(currentEntry == null ? null : currentEntry.Prompt);
            string prompt = currentEntry == null ? string.Empty : currentEntry.Prompt ?? string.Empty;
            bool incompleteReference = HasPotentiallyIncompleteObjectReference(prompt);
            // A previous turn counts as unanswered when it ended in the Error state, has error
            // text, or has no response.
            bool previousUnanswered = previousEntry != null &&
                (previousEntry.State == AIRequestState.Error || !string.IsNullOrWhiteSpace(previousEntry.ErrorText) ||
                 string.IsNullOrWhiteSpace(previousEntry.Response));
            // Detects the user resending the same text after a failed turn; the comparison ignores
            // case and surrounding whitespace.
            bool repeatedCurrentPrompt = previousEntry != null && previousUnanswered &&
                string.Equals((previousEntry.Prompt ?? string.Empty).Trim(), prompt.Trim(), StringComparison.OrdinalIgnoreCase);
            bool workingContextCompatible = IsLastWorkingContextCompatible(prompt, lastWorkingObject);

            // Only these four relation kinds can draw context from earlier turns; any other
            // relation leaves HistoryRequired as it is.
            bool previousCouldProvideContext = string.Equals(relation.Relation, "earlier_history_reference", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(relation.Relation, "follow_up", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(relation.Relation, "continuation", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(relation.Relation, "correction", StringComparison.OrdinalIgnoreCase);
            // Forces a history lookup only when the prompt looks incomplete or repeated, the last
            // working object does not fit, and no lookup was already asked for. An existing
            // HistoryQuery is never overwritten.
            if (previousCouldProvideContext && (incompleteReference || repeatedCurrentPrompt) && !workingContextCompatible && !relation.HistoryRequired) {
                relation.HistoryRequired = true;
                relation.HistoryQuery = BuildMissingContextHistoryQuery(prompt);
            }
            relation.Normalize(prompt);
            return relation;
        }

        /// <summary>
        /// An incomplete or missing context is never compatible. Keyword stems are tested in a
        /// fixed order, so a prompt containing both the workbook stem and the sheet stem is judged
        /// only against Workbook.
        /// </summary>
        private static bool IsLastWorkingContextCompatible(string prompt, AIResolvedObjectContext context) {
            if (context == null || !context.IsComplete) return false;
            string normalized = (prompt ?? string.Empty).ToLowerInvariant();
            if (normalized.Contains("справоч")) return string.Equals(context.ObjectType, "UserDictionary", StringComparison.OrdinalIgnoreCase);
            if (normalized.Contains("книг")) return context.ObjectType != null && context.ObjectType.IndexOf("Workbook", StringComparison.OrdinalIgnoreCase) >= 0;
            if (normalized.Contains("лист")) return context.ObjectType != null && context.ObjectType.IndexOf("Sheet", StringComparison.OrdinalIgnoreCase) >= 0;
            // For the area stem, a TableData type also counts as a match, alongside any type
            // containing Area.
            if (normalized.Contains("област")) return context.ObjectType != null && (context.ObjectType.IndexOf("Area", StringComparison.OrdinalIgnoreCase) >= 0 || string.Equals(context.ObjectType, "TableData", StringComparison.OrdinalIgnoreCase));
            if (normalized.Contains("отчет") || normalized.Contains("отчёт")) return context.ObjectType != null && context.ObjectType.IndexOf("Report", StringComparison.OrdinalIgnoreCase) >= 0;
            // A prompt with none of the known stems accepts any complete context.
            return true;
        }

        private static bool HasPotentiallyIncompleteObjectReference(string prompt) {
            string normalized = (prompt ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized)) return false;
            // Matches a preposition followed by an object noun that ends the prompt or is followed
            // only by punctuation or a line break, so the object is named by kind but not by name.
            // The same words followed by a name do not match.
            if (Regex.IsMatch(normalized, @"\b(в|из|для|у)\s+(справочник(?:е|а)?|книг(?:у|е|и)?|лист(?:е|а)?|област(?:ь|и)|отч[её]т(?:е|а)?|задани(?:е|и))\s*(?:$|[\r\n,.;])", RegexOptions.IgnoreCase)) return true;
            // The second pattern catches pronoun or "this object" phrases that point back to an
            // earlier object without naming it.
            return Regex.IsMatch(normalized, @"\b(в\s+него|в\s+не[еёй]|для\s+него|для\s+не[её]|измени\s+его|измени\s+е[её]|добавь\s+туда|этот\s+объект|этого\s+объекта)\b", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Picks a search query for the object kind the prompt mentions. The stems are checked in
        /// the same order as IsLastWorkingContextCompatible, and the last line is the fallback when
        /// no stem matches.
        /// </summary>
        private static string BuildMissingContextHistoryQuery(string prompt) {
            string normalized = (prompt ?? string.Empty).ToLowerInvariant();
            if (normalized.Contains("справоч")) return "последний пользовательский справочник имя код";
            if (normalized.Contains("книг")) return "последняя книга имя код";
            if (normalized.Contains("лист")) return "последний лист имя код";
            if (normalized.Contains("област")) return "последняя область имя код";
            if (normalized.Contains("отчет") || normalized.Contains("отчёт")) return "последний отчет имя код";
            return "последний однозначно разрешенный объект текущей темы";
        }

        /// <summary>
        /// Returns the last entry in workspace order that is not the current entry and is not still
        /// in the Thinking state. It may be an entry with an Error or Stopped state.
        /// </summary>
        private AIPanelHistoryEntry GetImmediatePreviousHistoryEntry(AIPanelHistoryEntry currentEntry) {
            if (currentEntry == null) return null;
            return controller.Workspace.GetCurrentEntries()
                .Where(item => item != null && !string.Equals(item.Id, currentEntry.Id, StringComparison.Ordinal) && item.State != AIRequestState.Thinking)
                .LastOrDefault();
        }

        /// <summary>
        /// Makes the first model call with short previews of the previous turn. When the returned
        /// context request is something other than "none" and a previous turn exists, it makes a
        /// second call with the previous request, the previous answer, or both expanded.
        /// </summary>
        private async Task<AICombinedRequestDecision> AnalyzeRequestContextAndTypeAsync(AIPanelHistoryEntry currentEntry,
            AIPanelHistoryEntry previousEntry, AIResolvedObjectContext lastWorkingObject, AIResolvedObjectContext lastWorkingDictionary,
            IList<AIPanelHistoryEntry> additionalHistory, CancellationToken cancellationToken) {
            string systemPrompt = AI_SystemPrompts.Get("S01_CONTEXT_AND_TYPE_SYSTEM");
            // The budgets are 2000 and 3000 characters for the previewed request and answer.
            // Expansion allows 8000 for the request and MaximumInformationKnowledgeCharacters for
            // the answer.
            string userPrompt = BuildCombinedRequestContextPrompt(
                currentEntry, previousEntry, lastWorkingObject, lastWorkingDictionary, additionalHistory, false, false,
                2000,
                3000,
                8000,
                MaximumInformationKnowledgeCharacters);

            AICombinedRequestDecision result = await SendCombinedRequestAttemptAsync(
                currentEntry, systemPrompt, userPrompt, 1, cancellationToken).ConfigureAwait(false);

            string contextRequest = result.Relation.NormalizeContextRequest();
            if (previousEntry != null && !string.Equals(contextRequest, "none", StringComparison.OrdinalIgnoreCase)) {
                // Any context request value other than these three still triggers the second call,
                // but nothing is expanded in it.
                bool expandRequest = contextRequest == "previous_request" || contextRequest == "both";
                bool expandAnswer = contextRequest == "previous_answer" || contextRequest == "both";
                userPrompt = BuildCombinedRequestContextPrompt(
                    currentEntry, previousEntry, lastWorkingObject, lastWorkingDictionary, additionalHistory, expandRequest, expandAnswer,
                    2000,
                    3000,
                    8000,
                    MaximumInformationKnowledgeCharacters);
                result = await SendCombinedRequestAttemptAsync(
                    currentEntry, systemPrompt, userPrompt, 3, cancellationToken).ConfigureAwait(false);
            }
            // Without a previous turn, the relation the model returned is discarded after
            // normalization, so a first message is always a new request.
            result.Relation.Normalize(currentEntry == null ? null : currentEntry.Prompt);
            if (previousEntry == null) result.Relation = AIConversationRelationResult.NewRequest();
            return result;
        }

        /// <summary>
        /// Scans answered entries in reverse workspace order, skipping the current entry. Within
        /// each entry it takes the last completed task that holds written or read data. The out
        /// stamp is set only when a task is found and stays null otherwise.
        /// </summary>
        private AIUserDataTaskProgress FindLastSuccessfulUserDataTask(AIPanelHistoryEntry currentEntry, out string sourceContextStamp) {
            sourceContextStamp = null;
            foreach (AIPanelHistoryEntry entry in controller.Workspace.GetCurrentEntries().Where(value => value != null && (currentEntry == null || !string.Equals(value.Id, currentEntry.Id, StringComparison.Ordinal)) && value.State == AIRequestState.Answer).Reverse()) {
                AIUserDataWorkflowState state = ReadUserDataState(entry);
                if (state == null || state.Tasks == null) continue;
                AIUserDataTaskProgress task = state.Tasks.LastOrDefault(t => t != null && t.Task != null && t.Status == "completed" && (!string.IsNullOrWhiteSpace(t.LastWrittenDataJson) || !string.IsNullOrWhiteSpace(t.LastReadDataJson)));
                if (task != null) {
                    sourceContextStamp = state.DataContextStamp;
                    return task;
                }
            }
            return null;
        }

        /// <summary>
        /// For follow-up-like relations, returns a copy of the entry whose prompt wraps the new
        /// command together with the data from the newest completed task. In every other case the
        /// original entry is returned unchanged and the stamp stays null.
        /// </summary>
        private AIPanelHistoryEntry WithPreviousUserDataResult(AIPanelHistoryEntry currentEntry, AIConversationRelationResult relation, out string sourceContextStamp) {
            sourceContextStamp = null;
            if (currentEntry == null || relation == null || (relation.Relation != "follow_up" && relation.Relation != "continuation" && relation.Relation != "correction" && relation.Relation != "earlier_history_reference")) return currentEntry;
            AIUserDataTaskProgress task = FindLastSuccessfulUserDataTask(currentEntry, out sourceContextStamp);
            if (task == null) return currentEntry;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ТЕКУЩЕЕ ЗАДАНИЕ ПОЛЬЗОВАТЕЛЯ (единственная новая команда):");
            sb.AppendLine(currentEntry.Prompt ?? string.Empty);
            sb.AppendLine("\nПРЕДЫДУЩИЕ ФАКТИЧЕСКИЕ ДАННЫЕ (контекст, НЕ новая команда):");
            sb.AppendLine("Часть: " + ((JToken)task.Task).Value<string>("name"));
            sb.AppendLine("Исходная операция: " + ((JToken)task.Task).Value<string>("instruction"));
            sb.AppendLine("Переменные (ValCode): " + task.Task["measure_codes"]?.ToString(Newtonsoft.Json.Formatting.None));
            sb.AppendLine("Итог: " + (task.Result ?? string.Empty));
            // Written data takes priority over read data, so when a task has both, only the
            // written table is shown.
            if (!string.IsNullOrWhiteSpace(task.LastWrittenDataJson)) {
                sb.AppendLine("Подготовленная и переданная на запись таблица (не обязательно все ячейки записались):");
                sb.AppendLine(task.LastWrittenDataJson);
            } else {
                sb.AppendLine("Фактические результаты чтения:");
                sb.AppendLine(task.LastReadDataJson);
            }
            if (!string.IsNullOrWhiteSpace(task.LastWriteOutcomeJson)) {
                sb.AppendLine("Фактический ответ операции записи (включая предупреждения):");
                sb.AppendLine(task.LastWriteOutcomeJson);
            }
            sb.AppendLine("Используй значения и координаты только в рамках ТЕКУЩЕГО запроса. Если нужны новые разрезы, определи их по актуальной модели; не утверждай успешную запись строк, не подтверждённых результатом операции.");
            // The composite text goes into a clone, so the stored history entry keeps the user's
            // original prompt.
            return CloneEntryForProcessing(currentEntry, sb.ToString());
        }

        /// <summary>
        /// Builds the user prompt for the context-and-type call as key/value lines. A first turn
        /// gets explicit [none] placeholders. Otherwise the relation prompt built from resource
        /// fragments is used, with the preview or expanded budgets passed through.
        /// </summary>
        private string BuildCombinedRequestContextPrompt(AIPanelHistoryEntry currentEntry, AIPanelHistoryEntry previousEntry,
            AIResolvedObjectContext lastWorkingObject, AIResolvedObjectContext lastWorkingDictionary,
            IList<AIPanelHistoryEntry> additionalHistory, bool expandPreviousRequest, bool expandPreviousAnswer,
            int previewRequestCharacters, int previewAnswerCharacters, int expandedRequestCharacters, int expandedAnswerCharacters) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("interface_mode: " + (currentEntry == null ? "Information" : currentEntry.Role.ToString()));
            if (previousEntry == null) {
                sb.AppendLine("previous_pending_clarification: false");
                sb.AppendLine("previous_request: [none]");
                sb.AppendLine("previous_answer: [none]");
                sb.AppendLine("current_request:");
                sb.AppendLine(currentEntry == null ? string.Empty : currentEntry.Prompt ?? string.Empty);
                if (currentEntry != null && currentEntry.AttachedFileNames != null && currentEntry.AttachedFileNames.Count > 0) {
                    sb.AppendLine("current_attached_files:");
                    foreach (string name in currentEntry.AttachedFileNames.Where(name => !string.IsNullOrWhiteSpace(name))) sb.AppendLine("- " + name);
                }
            } else {
                // BuildConversationRelationUserPrompt reads currentEntry and previousEntry fields
                // directly, so it expects both to be non-null.
                sb.Append(BuildConversationRelationUserPrompt(
                    currentEntry, previousEntry, lastWorkingObject, lastWorkingDictionary,
                    expandPreviousRequest, expandPreviousAnswer,
                    previewRequestCharacters, previewAnswerCharacters, expandedRequestCharacters, expandedAnswerCharacters));
            }

            string stamp;
            // The last successful data task is listed as context on both branches, so the model
            // can treat a short follow-up as referring to it.
            AIUserDataTaskProgress lastDataTask = FindLastSuccessfulUserDataTask(currentEntry, out stamp);
            if (lastDataTask != null) {
                sb.AppendLine("last_successful_user_data:");
                sb.AppendLine("- name: " + ((JToken)lastDataTask.Task).Value<string>("name"));
                sb.AppendLine("- action: " + ((JToken)lastDataTask.Task).Value<string>("action"));
                sb.AppendLine("- measure_codes: " + lastDataTask.Task["measure_codes"]?.ToString(Newtonsoft.Json.Formatting.None));
                sb.AppendLine("- structured_result_available: true");
                sb.AppendLine("- result_summary: " + TrimConversationContext(lastDataTask.Result, MaximumNarrativeSummaryCharacters));
                sb.AppendLine("Используй это как контекст для определения связи, НЕ как новую команду.");
            }

            // Each earlier entry is trimmed separately, up to 6000 characters for its request and
            // 8000 for its answer, so the total grows with the number of entries passed in.
            if (additionalHistory != null && additionalHistory.Count > 0) {
                sb.AppendLine();
                sb.AppendLine("earlier_history (только контекст, не новые команды):");
                foreach (AIPanelHistoryEntry item in additionalHistory.Where(item => item != null)) {
                        sb.AppendLine("previous_request:");
                        sb.AppendLine(TrimConversationContext(item.Prompt, 6000));
                        sb.AppendLine("previous_answer:");
                        sb.AppendLine(TrimConversationContext(item.Response, 8000));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fills resource fragments in a fixed order: the pending-clarification flag, the previous
        /// request and answer, the last working object and dictionary, then the current request and
        /// its attachments. A flag decides whether each previous text is cut with
        /// TrimConversationContext or with the head-and-tail preview.
        /// </summary>
        private string BuildConversationRelationUserPrompt(AIPanelHistoryEntry currentEntry, AIPanelHistoryEntry previousEntry,
            AIResolvedObjectContext lastWorkingObject, AIResolvedObjectContext lastWorkingDictionary,
            bool expandPreviousRequest, bool expandPreviousAnswer,
            int previewRequestCharacters, int previewAnswerCharacters, int expandedRequestCharacters, int expandedAnswerCharacters) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_FRAGMENT_01") + (previousEntry.PendingClarification ? "true" : "false"));
            sb.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_FRAGMENT_02"));
            sb.AppendLine(expandPreviousRequest ? TrimConversationContext(previousEntry.Prompt, expandedRequestCharacters) : BuildConversationRelationPreview(previousEntry.Prompt, previewRequestCharacters));
            sb.Append(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_BLOCK_01"));
            sb.AppendLine(expandPreviousAnswer ? TrimConversationContext(previousEntry.Response, expandedAnswerCharacters) : BuildConversationRelationPreview(previousEntry.Response, previewAnswerCharacters));
            sb.Append(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_BLOCK_02"));
            // An object that is missing or incomplete gets a placeholder fragment instead of empty
            // type, name and id lines.
            if (lastWorkingObject != null && lastWorkingObject.IsComplete) {
                sb.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_FRAGMENT_03") + lastWorkingObject.ObjectType);
                sb.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_FRAGMENT_04") + lastWorkingObject.ObjectName);
                sb.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_FRAGMENT_05") + lastWorkingObject.ObjectId);
            } else {
                sb.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_FRAGMENT_06"));
            }
            sb.Append(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_BLOCK_03"));
            if (lastWorkingDictionary != null && lastWorkingDictionary.IsComplete) {
                sb.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_FRAGMENT_07") + lastWorkingDictionary.ObjectType);
                sb.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_FRAGMENT_08") + lastWorkingDictionary.ObjectName);
                sb.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_FRAGMENT_09") + lastWorkingDictionary.ObjectId);
            } else {
                sb.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_FRAGMENT_10"));
            }
            sb.Append(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_BLOCK_04"));
            sb.AppendLine(currentEntry.Prompt ?? string.Empty);
            if (currentEntry.AttachedFileNames != null && currentEntry.AttachedFileNames.Count > 0) {
                sb.Append(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_BLOCK_05"));
                foreach (var name in currentEntry.AttachedFileNames.Where(name => !string.IsNullOrWhiteSpace(name))) {
                    sb.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_FRAGMENT_11") + name);
                }
            }
            // The closing block is added only on the expanded second pass.
            if (expandPreviousRequest || expandPreviousAnswer) {
                sb.Append(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_RELATION_USER_BLOCK_06"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keeps the head and the tail of a long text with a marker in between. For a limit of 320
        /// and a text of 1000 characters, 224 characters remain after the 96 reserved for the
        /// marker, giving a 112-character head and a 112-character tail.
        /// </summary>
        private static string BuildConversationRelationPreview(string value, int maximumCharacters) {
            string normalized = (value ?? string.Empty).Trim();
            // A non-positive limit turns trimming off. Short texts are returned trimmed but
            // otherwise unchanged.
            if (maximumCharacters <= 0 || normalized.Length <= maximumCharacters) return normalized;
            const string marker = "...<preview сокращен; можно запросить расширение предыдущего хода>...";
            // Very small limits still keep one character at each end. For example, a limit of 50
            // gives max(2, -46) = 2.
            int available = Math.Max(2, maximumCharacters - 96);
            int headLength = available / 2;
            int tailLength = available - headLength;
            return normalized.Substring(0, headLength) + marker + normalized.Substring(normalized.Length - tailLength);
        }

        /// <summary>
        /// Collects a few recent usable entries for information mode. Explicitly loaded entries
        /// come first, then the immediate previous entry, then workspace entries from newest back.
        /// The list is returned oldest first by CreatedAt.
        /// </summary>
        private List<AIPanelHistoryEntry> BuildMinimalInformationHistory(
            AIPanelHistoryEntry currentEntry, AIPanelHistoryEntry immediatePrevious,
            IEnumerable<AIPanelHistoryEntry> explicitlyLoaded, int limit) {
            var result = new List<AIPanelHistoryEntry>();
            // Entries that are thinking, failed or stopped are skipped, as is the current entry
            // itself.
            Func<AIPanelHistoryEntry, bool> isUsable = item => item != null && item.State != AIRequestState.Thinking && item.State != AIRequestState.Error && item.State != AIRequestState.Stopped && (currentEntry == null || !string.Equals(item.Id, currentEntry.Id, StringComparison.Ordinal));
            Action<AIPanelHistoryEntry> add = item => {
                if (!isUsable(item) || result.Any(existing => string.Equals(existing.Id, item.Id, StringComparison.Ordinal))) return;
                result.Add(item);
            };
            // Explicit entries are deduplicated by Id, with all null ids grouped together as one,
            // and capped at five.
            var explicitItems = (explicitlyLoaded ?? Enumerable.Empty<AIPanelHistoryEntry>())
                .Where(isUsable)
                .GroupBy(item => item.Id ?? string.Empty, StringComparer.Ordinal)
                .Select(group => group.First())
                .Take(5)
                .ToList();
            foreach (var item in explicitItems) add(item);
            // The target size is the larger of the limit and the explicit count, clamped to the
            // range 2 to 5. A limit of 0 gives 2, 3 gives 3 and 10 gives 5.
            int maximum = Math.Max(2, Math.Min(5, Math.Max(limit, explicitItems.Count)));
            // The immediate previous entry is added only if the explicit entries left room for it.
            // The add helper also drops it if its Id is already present.
            if (result.Count < maximum) add(immediatePrevious);
            // Fills the rest from newest to oldest in the workspace and stops once the target size
            // is reached.
            foreach (var item in controller.Workspace.GetCurrentEntries().Where(isUsable).Reverse()) {
                add(item);
                if (result.Count >= maximum) break;
            }
            return result.OrderBy(item => item.CreatedAt).ToList();
        }

        /// <summary>
        /// Writes a compact history block. An empty or all-null history writes a single placeholder
        /// line, and only a non-empty history gets the closing fragment.
        /// </summary>
        private static void AppendCompactInformationHistory(StringBuilder target, IList<AIPanelHistoryEntry> history) {
            if (target == null) return;
            target.Append(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_BLOCK_01"));
            var safeHistory = (history ?? new List<AIPanelHistoryEntry>()).Where(item => item != null).ToList();
            if (safeHistory.Count == 0) {
                target.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_01"));
            } else {
                foreach (var item in safeHistory) {
                    target.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_02") + (item.Id ?? string.Empty));
                    // A stored topic summary is preferred. Otherwise the topic is a 320-character
                    // preview of the prompt, and either one is then cut again to 520.
                    string topic = !string.IsNullOrWhiteSpace(item.InformationTopicSummary)
                        ? item.InformationTopicSummary
                        : BuildConversationRelationPreview(item.Prompt, 320);
                    target.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_03") + BuildConversationRelationPreview(topic, 520));
                    // Verified facts, at most 1200 characters, are preferred over the raw
                    // response, at most 700; an entry with neither gets only its id and topic
                    // lines.
                    if (!string.IsNullOrWhiteSpace(item.InformationVerifiedFacts)) target.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_04") + BuildConversationRelationPreview(item.InformationVerifiedFacts, 1200));
                    else if (!string.IsNullOrWhiteSpace(item.Response)) target.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_05") + BuildConversationRelationPreview(item.Response, 700));
                }
                target.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_06"));
            }
        }

        /// <summary>
        /// Produces a one-line summary such as request=...; object=Type 'Name' id=...; result=....
        /// The object part is written only for a complete context, and the result part only for a
        /// non-blank answer.
        /// </summary>
        private static string BuildInformationTopicSummary(AIPanelHistoryEntry entry, AIResolvedObjectContext workingObject, string answer) {
            StringBuilder sb = new StringBuilder();
            sb.Append("request=").Append(BuildConversationRelationPreview(entry == null ? null : entry.Prompt, 420));
            if (workingObject != null && workingObject.IsComplete) sb.Append("; object=").Append(workingObject.ObjectType).Append(" '").Append(workingObject.ObjectName).Append("' id=").Append(workingObject.ObjectId);
            if (!string.IsNullOrWhiteSpace(answer)) sb.Append("; result=").Append(BuildConversationRelationPreview(answer, 700));
            return sb.ToString();
        }
    }
}
