/*
 * Prepares what the model sees for one side-panel request. It scores earlier turns of the current
 * theme by keyword overlap. It wraps the current prompt with relation, working-object, dictionary
 * and history text into a copied entry. It builds JSON technical contexts for the request as a
 * whole, for each stage and for the final result. The stage and final builders both start from a
 * deep copy of the shared currentTechnicalContext field, so their stage-specific or final keys
 * never write back into it. The relation helper writes straight into whatever JObject it is given.
 * Text trimming and several context fields depend on the client's token-minimization setting.
 */
using Microsoft.Office.Tools.Ribbon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ElveBex.AI
{
    /// <summary>
    /// Класс управляет выполнением каждого показанного в боковой панели запроса
    /// и формирует для модели текст запроса и технический контекст.
    /// </summary>
    public sealed partial class AIConversationService : IDisposable
    {
        /// <summary>
        /// Метод ищет наиболее подходящие прошлые ходы диалога выбранной вкладки темы по ключевым словам.
        /// Поиск выполняется только в текущей теме и возвращает не больше указанного числа записей.
        /// </summary>
        private List<AIPanelHistoryEntry> FindRelevantPreviousHistoryEntries(string query, AIPanelHistoryEntry currentEntry, AIPanelHistoryEntry immediatePrevious, int limit)
        {
            string normalizedQuery = (query ?? string.Empty).Trim();
            // Terms come from the lower-cased query. Each term is a letter or digit followed by at
            // least two letters, digits or the characters . _ / -, so every match is at least
            // three characters long. Duplicates are dropped and at most 24 terms are kept. For
            // example, "Add field to Orders.Status" yields add, field and orders.status; "to" is
            // too short to match.
            List<string> terms = System.Text.RegularExpressions.Regex.Matches(normalizedQuery.ToLowerInvariant(), "[\\p{L}\\p{Nd}][\\p{L}\\p{Nd}._/-]{2,}")
                .Cast<System.Text.RegularExpressions.Match>()
                .Select(match => match.Value)
                .Where(token => token.Length >= 3)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(24)
                .ToList();
            // Skips entries still in the Thinking state, and skips the current and immediately
            // previous entries by Id. The previous turn is added to the prompt separately by
            // BuildConversationAwareProcessingEntry, so leaving it out here keeps it from
            // appearing twice.
            List<AIPanelHistoryEntry> source = controller.Workspace.GetCurrentEntries()
                .Where(item => item != null && item.State != AIRequestState.Thinking
                    && (currentEntry == null || !string.Equals(item.Id, currentEntry.Id, StringComparison.Ordinal))
                    && (immediatePrevious == null || !string.Equals(item.Id, immediatePrevious.Id, StringComparison.Ordinal)))
                .ToList();
            IEnumerable<Tuple<AIPanelHistoryEntry, double>> scored = source.Select((item, index) =>
            {
                string prompt = (item.Prompt ?? string.Empty).ToLowerInvariant();
                string response = (item.Response ?? string.Empty).ToLowerInvariant();
                string combined = prompt + "\n" + response;
                double score = 0;
                // A match of the whole query counts for more than single terms: 100 in the prompt,
                // else 70 in the response, else 50 across the joined text. For example, with query
                // "create table orders" found whole in a prompt that also holds all three terms,
                // the score is 100 + 3 × 14 = 142.
                if (!string.IsNullOrWhiteSpace(normalizedQuery))
                {
                    string normalized = normalizedQuery.ToLowerInvariant();
                    if (prompt.Contains(normalized)) score += 100;
                    else if (response.Contains(normalized)) score += 70;
                    else if (combined.Contains(normalized)) score += 50;
                }
                foreach (string term in terms)
                {
                    if (prompt.Contains(term)) score += 14;
                    else if (response.Contains(term)) score += 8;
                    else if (combined.Contains(term)) score += 4;
                }
                // With a blank query and no terms, every entry gets score index + 1 so that it
                // passes the score > 0 filter below. A non-blank query that matches nothing gives
                // 0, and that entry is dropped.
                if (terms.Count == 0 && string.IsNullOrWhiteSpace(normalizedQuery)) score = index + 1;
                return Tuple.Create(item, score);
            });
            // Newest CreatedAt decides the order first. The score only filters out zero matches
            // and breaks ties between equal timestamps. The result size is clamped to between 1
            // and 6, so a limit of 0 returns at most 1 entry and a limit of 10 returns at most 6.
            return scored
                .Where(pair => pair.Item2 > 0)
                .OrderByDescending(pair => pair.Item1.CreatedAt)
                .ThenByDescending(pair => pair.Item2)
                .Take(Math.Max(1, Math.Min(6, limit)))
                .Select(pair => pair.Item1)
                .ToList();
        }

        /// <summary>
        /// Метод формирует сообщение к структурной переработке с явной разрешимой ссылкой на объект и ходом диалога.
        /// Метод добавляет отношение к диалогу, последний рабочий объект и справочник, предыдущий ход и загруженную историю;
        /// если контекст не нужен, возвращается исходная запись.
        /// </summary>
        private AIPanelHistoryEntry BuildConversationAwareProcessingEntry(AIPanelHistoryEntry currentEntry, AIPanelHistoryEntry previousEntry, AIConversationRelationResult relation, IList<AIPanelHistoryEntry> historyEntries, AIResolvedObjectContext lastWorkingObject, AIResolvedObjectContext lastWorkingDictionary)
        {
            if (currentEntry == null) return null;
            // A missing relation does not by itself force context; only a non-null relation other
            // than "new_request" does (the check ignores case). Context is still added when there
            // is history or a complete working object or dictionary.
            bool requiresContext = relation != null && !string.Equals(relation.Relation, "new_request", StringComparison.OrdinalIgnoreCase);
            bool hasChatHistory = historyEntries != null && historyEntries.Count > 0;
            bool hasObjectContext = lastWorkingObject != null && lastWorkingObject.IsComplete;
            bool hasDictionaryContext = lastWorkingDictionary != null && lastWorkingDictionary.IsComplete;
            // When no context applies, the same instance is returned rather than a copy. Callers
            // therefore cannot assume the result is always a new object.
            if (!requiresContext && !hasChatHistory && !hasObjectContext && !hasDictionaryContext) return currentEntry;
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_07"));
            builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_08"));
            // The relation label is written into the header, with "unclear" used when no relation
            // was supplied.
            builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_09") + (relation == null ? "unclear" : relation.Relation));
            builder.AppendLine();
            // Object and dictionary blocks are written only when IsComplete holds, so partially
            // resolved references never reach the prompt.
            if (hasObjectContext)
            {
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_10"));
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_11") + lastWorkingObject.ObjectType);
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_12") + lastWorkingObject.ObjectName);
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_13") + lastWorkingObject.ObjectId);
                builder.Append(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_BLOCK_02"));
            }
            if (hasDictionaryContext)
            {
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_14"));
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_15") + lastWorkingDictionary.ObjectType);
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_16") + lastWorkingDictionary.ObjectName);
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_17") + lastWorkingDictionary.ObjectId);
                builder.Append(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_BLOCK_03"));
            }
            // The previous turn's prompt is trimmed to 8000 characters and its response to
            // MaximumInformationKnowledgeCharacters. Trimming happens only when token minimization
            // is enabled.
            if (previousEntry != null)
            {
                builder.Append(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_BLOCK_04"));
                builder.AppendLine(TrimConversationContext(previousEntry.Prompt, 8000));
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_18"));
                builder.AppendLine(TrimConversationContext(previousEntry.Response, MaximumInformationKnowledgeCharacters));
                builder.AppendLine();
            }
            // Each loaded history item is listed with its Id so the model can refer back to it.
            // Prompts are trimmed to 6000 characters and responses to 8000.
            if (hasChatHistory)
            {
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_19"));
                foreach (AIPanelHistoryEntry item in historyEntries)
                {
                    builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_20") + (item.Id ?? string.Empty));
                    builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_21") + TrimConversationContext(item.Prompt, 6000));
                    builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_22") + TrimConversationContext(item.Response, 8000));
                }
                builder.AppendLine();
            }
            // The user's own prompt always comes last, after all context blocks. A null prompt
            // becomes an empty line.
            builder.AppendLine(AI_SystemPrompts.GetDynamic("S01_CONVERSATION_CONTEXT_CONTEXT_FRAGMENT_23"));
            builder.AppendLine(currentEntry.Prompt ?? string.Empty);
            // The combined text goes into a copy of the entry, so the stored history entry keeps
            // the user's original prompt.
            return CloneEntryForProcessing(currentEntry, builder.ToString());
        }

        /// <summary>
        /// Метод создаёт копию текущей записи диалога
        /// с подставленным текстом запроса.
        /// Метод не меняет исходную запись.
        /// </summary>
        private static AIPanelHistoryEntry CloneEntryForProcessing(AIPanelHistoryEntry source, string prompt)
        {
            // Every field is copied, and only Prompt is replaced. List fields are copied into new
            // lists, so adding to or removing from the clone's lists leaves the source's lists
            // unchanged, though the items themselves are shared. Null lists become empty lists.
            // The source must not be null, because its members are read without a check.
            return new AIPanelHistoryEntry
            {
                Id = source.Id,
                CreatedAt = source.CreatedAt,
                Role = source.Role,
                ThemeName = source.ThemeName,
                Prompt = prompt,
                Response = source.Response,
                ErrorText = source.ErrorText,
                State = source.State,
                CompletedAt = source.CompletedAt,
                PendingClarification = source.PendingClarification,
                PendingClarificationContext = source.PendingClarificationContext,
                UserDataWorkflowStateJson = source.UserDataWorkflowStateJson,
                ProhibitImplicitObjectCreation = source.ProhibitImplicitObjectCreation,
                AttachedFileNames = source.AttachedFileNames == null ? new List<string>() : source.AttachedFileNames.ToList(),
                AttachedMaterials = source.AttachedMaterials == null ? new List<AIUserMaterialSnapshot>() : source.AttachedMaterials.ToList(),
                ContextMaterialRefs = source.ContextMaterialRefs == null ? new List<string>() : source.ContextMaterialRefs.ToList(),
                ProducedTopicMaterialIds = source.ProducedTopicMaterialIds == null ? new List<string>() : source.ProducedTopicMaterialIds.ToList(),
                LastWorkingObjectType = source.LastWorkingObjectType,
                LastWorkingObjectName = source.LastWorkingObjectName,
                LastWorkingObjectId = source.LastWorkingObjectId,
                LastWorkingSemanticComponentType = source.LastWorkingSemanticComponentType,
                LastWorkingSemanticComponentName = source.LastWorkingSemanticComponentName,
                LastWorkingOwnerObjectType = source.LastWorkingOwnerObjectType,
                LastWorkingOwnerObjectName = source.LastWorkingOwnerObjectName,
                LastWorkingOwnerObjectId = source.LastWorkingOwnerObjectId,
                LastWorkingPhysicalObjectType = source.LastWorkingPhysicalObjectType,
                LastWorkingPhysicalObjectName = source.LastWorkingPhysicalObjectName,
                LastWorkingPhysicalObjectId = source.LastWorkingPhysicalObjectId,
                LastWorkingDictionaryType = source.LastWorkingDictionaryType,
                LastWorkingDictionaryName = source.LastWorkingDictionaryName,
                LastWorkingDictionaryId = source.LastWorkingDictionaryId,
                InformationTopicSummary = source.InformationTopicSummary,
                InformationVerifiedFacts = source.InformationVerifiedFacts,
                KnowledgeReferences = source.KnowledgeReferences == null ? new List<AIKnowledgeBaseReference>() : source.KnowledgeReferences.ToList(),
                ToolCalls = source.ToolCalls == null ? new List<AIExecutedToolCall>() : source.ToolCalls.ToList()
            };
        }
        /// <summary>
        /// Trims leading and trailing whitespace and treats null as empty.
        /// </summary>
        private string TrimConversationContext(string value, int maximumCharacters)
        {
            string normalized = (value ?? string.Empty).Trim();
            // Text is shortened only when token minimization is on and the text is longer than the
            // limit. Otherwise the trimmed text comes back whole.
            if (!client.TokenMinimizationEnabled || normalized.Length <= maximumCharacters) return normalized;
            // Keeps the first maximumCharacters − 96 characters, never fewer than zero, and then
            // appends a marker that points to topic_history_get_request. For example, 9000
            // characters with a limit of 8000 keep 7904 characters plus the marker.
            return normalized.Substring(0, Math.Max(0, maximumCharacters - 96)) + "...<сокращено; при необходимости основному агенту доступен полный ход через topic_history_get_request>";
        }

        /// <summary>
        /// Метод добавляет в технический контекст запроса отношение к диалогу, признак и запрос загрузки истории,
        /// идентификаторы предыдущей и загруженных записей и действующий текст запроса.
        /// Метод не содержит предметных слов и переносит в модель результат классификатора отношения.
        /// </summary>
        private static void AppendConversationRelationTechnicalContext(JObject technicalContext, AIConversationRelationResult relation, AIPanelHistoryEntry previousEntry, IEnumerable<AIPanelHistoryEntry> historyEntries, string effectivePrompt)
        {
            // Does nothing for a null target. Otherwise it overwrites these keys if they are
            // already present.
            if (technicalContext == null) return;
            // A null relation gives "unclear", history-required false and a JSON null query. A
            // blank HistoryQuery is also written as null rather than as an empty string.
            technicalContext["conversation_relation"] = relation == null ? "unclear" : relation.Relation;
            technicalContext["conversation_history_required"] = relation != null && relation.HistoryRequired;
            technicalContext["conversation_history_query"] = relation == null || string.IsNullOrWhiteSpace(relation.HistoryQuery) ? (JToken)null : relation.HistoryQuery;
            technicalContext["previous_interaction_entry_id"] = previousEntry == null ? (JToken)null : previousEntry.Id;
            // Only non-null entries with a non-blank Id are listed. A null sequence gives an empty
            // array.
            technicalContext["loaded_history_entry_ids"] = new JArray((historyEntries ?? Enumerable.Empty<AIPanelHistoryEntry>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Id))
                .Select(item => item.Id));
            technicalContext["effective_prompt"] = effectivePrompt ?? string.Empty;
        }
        /// <summary>
        /// Метод определяет, выполнил ли хотя бы один вызов инструмента
        /// успешное изменение модели.
        /// Метод не меняет журнал вызовов.
        /// </summary>
        private static bool HasSuccessfulMutationToolCall(IEnumerable<AIExecutedToolCall> toolCalls)
        {
            // Returns true at the first call that shows a success and false otherwise. Calls with
            // other names are ignored, and so are null calls.
            foreach (AIExecutedToolCall call in toolCalls ?? Enumerable.Empty<AIExecutedToolCall>())
            {
                if (call == null) continue;
                try
                {
                    // A null ResultJson is parsed as an empty object, which holds no success flag.
                    // Invalid JSON, or a top-level array, throws inside the try; that call is
                    // skipped and the next one is checked.
                    JObject result = JObject.Parse(call.ResultJson ?? "{}");
                    if (string.Equals(call.Name, "model_prepare_operation", StringComparison.OrdinalIgnoreCase))
                    {
                        // A single-operation call counts only when success is exactly true; a
                        // missing or false flag moves on to the next call.
                        if (result.Value<bool?>("success") == true) return true;
                        continue;
                    }
                    if (string.Equals(call.Name, "model_prepare_operations_group", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(call.Name, "model_common_execution_package", StringComparison.OrdinalIgnoreCase))
                    {
                        // Group and package calls count when succeeded is above zero, or when any
                        // element of results has success true. A missing succeeded value makes the
                        // comparison false rather than throwing.
                        if (result.Value<int?>("succeeded") > 0) return true;
                        JArray results = result["results"] as JArray;
                        if (results != null && results.OfType<JObject>().Any(item => item.Value<bool?>("success") == true)) return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Метод формирует технический контекст запроса.
        /// Метод сообщает агенту только данные запроса, а не предметное решение вместо агента.
        /// </summary>
        private JObject BuildRequestTechnicalContext(AIPanelHistoryEntry entry, AIRequestClassification classification, string detectedIntent, string planId)
        {
            // Every field tolerates a null entry and writes nulls or zeros for it. detected_intent
            // is passed along but is always marked as not authoritative for direct execution.
            return new JObject
            {
                ["request_id"] = entry == null ? null : entry.Id,
                ["plan_id"] = planId,
                ["original_request"] = entry == null ? null : entry.Prompt,
                ["role"] = entry == null ? null : entry.Role.ToString(),
                ["detected_intent"] = detectedIntent,
                ["detected_intent_authoritative_for_direct_execution"] = false,
                ["token_minimization_enabled"] = client.TokenMinimizationEnabled,
                ["classification"] = classification == null ? null : JObject.FromObject(classification),
                ["workflow_level"] = ResolveInitialWorkflowLevel(classification),
                ["web_search_required"] = string.Equals(detectedIntent, "web_information_search", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(detectedIntent, "web_research_with_synthesis", StringComparison.OrdinalIgnoreCase),
                ["minimum_web_fetch_sources"] = string.Equals(detectedIntent, "web_information_search", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(detectedIntent, "web_research_with_synthesis", StringComparison.OrdinalIgnoreCase) ? 2 : 0,
                ["status"] = "in_progress",
                ["current_user_material_count"] = entry == null || entry.AttachedMaterials == null ? 0 : entry.AttachedMaterials.Count,
                ["attached_files"] = entry == null || entry.AttachedMaterials == null ? new JArray() : new JArray(entry.AttachedMaterials.Where(x => x != null).Select(x => new JObject
                {
                    ["file_name"] = x.FileName,
                    ["is_text_loaded"] = x.IsTextLoaded,
                    ["original_character_count"] = x.OriginalCharacterCount,
                    ["is_truncated"] = x.IsTruncated,
                    ["load_error"] = x.LoadError
                }))
            };
        }

        /// <summary>
        /// Метод определяет начальный уровень рабочего процесса
        /// по ветке классификации запроса.
        /// Метод не обращается к модели.
        /// </summary>
        private static string ResolveInitialWorkflowLevel(AIRequestClassification classification)
        {
            // Maps only four branches; every other branch, or a null classification, gives null.
            // Both explicit-operation branches map to direct execution.
            if (classification == null) return null;
            switch (classification.Branch)
            {
                case AIRequestBranch.Information:
                    return "information";
                case AIRequestBranch.ModelDesignTask:
                    return "level_1_pending";
                case AIRequestBranch.ExplicitOperation:
                case AIRequestBranch.ExplicitOperationSequence:
                    return "direct_execution";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Метод формирует технический контекст этапа: уровень рабочего процесса, текущий этап,
        /// каталог операций, снимок дерева модели, состояние проверки и состояние задачи.
        /// </summary>
        private JObject BuildStageTechnicalContext(AIPanelHistoryEntry entry, AIHighLevelTaskState state, AIHighLevelTaskStageDefinition stage, string planId, AISemanticOperationCatalog operationCatalog = null, AICompactModelTreeSnapshot modelSnapshot = null)
        {
            // Works on a deep copy so that stage keys such as current_stage do not persist in the
            // shared request context between stages.
            JObject context = currentTechnicalContext == null ? new JObject() : (JObject)currentTechnicalContext.DeepClone();
            context["plan_id"] = planId;
            // Only a stage whose StageId is "scope" (ignoring case) counts as level 1. Any other
            // stage, or a null stage, is reported as level 2.
            context["workflow_level"] = string.Equals(stage == null ? null : stage.StageId, "scope", StringComparison.OrdinalIgnoreCase) ? "level_1_architecture" : "level_2_subcontracts";
            context["current_stage"] = stage == null ? null : JObject.FromObject(new
            {
                stage.StageId,
                stage.StageName,
                stage.StageIndex,
                stage.StageCount,
                stage.IsFinalValidation
            });
            // Without a catalog, both catalog keys get fixed placeholder strings instead of null.
            // Without a snapshot, its version is null and the snapshot is a JSON null.
            context["operation_catalog_version"] = operationCatalog == null ? "resolved_inside_common_execute" : operationCatalog.Version;
            context["operation_catalog"] = operationCatalog == null ? (JToken)new JValue("internal_target_level") : JObject.FromObject(operationCatalog);
            context["model_tree_snapshot_version"] = modelSnapshot == null ? null : modelSnapshot.Version;
            context["model_tree_snapshot"] = modelSnapshot == null ? (JToken)JValue.CreateNull() : JObject.FromObject(modelSnapshot);
            AIExecutionPlan executionPlan = operationTools.GetPlan(planId);
            // Verification data is added only when operationTools knows the plan Id.
            // ReadbackSatisfied needs both timestamps, a read at or after the last mutation, and
            // no pending object Ids. For example, a mutation at T and a read at T+5s with an empty
            // pending list give true; the same times with one pending Id give false.
            if (executionPlan != null)
            {
                context["runtime_validation_revision"] = "2026-09-04.light-router-compact-direct-optional-action.v26";
                context["verification_state"] = JObject.FromObject(new
                {
                    ModelReadCount = executionPlan.ModelReadCount,
                    LastMutationUtc = executionPlan.LastMutationUtc,
                    LastVerificationReadUtc = executionPlan.LastVerificationReadUtc,
                    PendingVerificationObjectIds = executionPlan.PendingVerificationObjectIds == null ? new List<string>() : executionPlan.PendingVerificationObjectIds.ToList(),
                    ReadbackSatisfied = executionPlan.LastMutationUtc.HasValue && executionPlan.LastVerificationReadUtc.HasValue
                        && executionPlan.LastVerificationReadUtc.Value >= executionPlan.LastMutationUtc.Value
                        && (executionPlan.PendingVerificationObjectIds == null || executionPlan.PendingVerificationObjectIds.Count == 0)
                });
            }
            if (state != null)
            {
                // The serialized state has its catalog and both snapshots removed, and only their
                // versions are kept. Remove does nothing if the serializer did not emit a key with
                // that name.
                JObject compactState = JObject.FromObject(state);
                compactState.Remove("InitialOperationCatalog");
                compactState.Remove("InitialModelTreeSnapshot");
                compactState.Remove("CurrentModelTreeSnapshot");
                compactState["initial_operation_catalog_version"] = state.InitialOperationCatalog == null ? null : state.InitialOperationCatalog.Version;
                compactState["initial_model_tree_snapshot_version"] = state.InitialModelTreeSnapshot == null ? null : state.InitialModelTreeSnapshot.Version;
                compactState["current_model_tree_snapshot_version"] = state.CurrentModelTreeSnapshot == null ? null : state.CurrentModelTreeSnapshot.Version;
                context["workflow_state"] = compactState;
                context["core_project"] = state.CoreProject == null ? (JToken)JValue.CreateNull() : JObject.FromObject(state.CoreProject);
                context["completed_project"] = state.CompletedProject == null ? (JToken)JValue.CreateNull() : JObject.FromObject(state.CompletedProject);
                context["execution_plan"] = state.ExecutionPlan == null ? (JToken)JValue.CreateNull() : state.ExecutionPlan.ToJObject();
                // Subcontracts are added only when both an execution plan and a stage exist, and
                // only those whose StageId matches the current stage, ignoring case.
                if (state.ExecutionPlan != null && stage != null)
                    context["stage_subcontracts"] = JArray.FromObject(state.ExecutionPlan.Subcontracts.Where(item => item != null && string.Equals(item.StageId, stage.StageId, StringComparison.OrdinalIgnoreCase)).ToList());
            }
            return context;
        }
        /// <summary>
        /// Метод формирует итоговый технический контекст запроса со статусом, причиной
        /// и сохранённым состоянием длительной задачи.
        /// Метод не выполняет операций.
        /// </summary>
        private JObject BuildFinalTechnicalContext(AIPanelHistoryEntry entry, string planId, string status, string reason)
        {
            // Starts from a deep copy of the shared context. request_id, plan_id and status are
            // always overwritten, and a blank reason becomes JSON null.
            JObject context = currentTechnicalContext == null ? new JObject() : (JObject)currentTechnicalContext.DeepClone();
            context["request_id"] = entry == null ? null : entry.Id;
            context["plan_id"] = planId;
            context["status"] = status;
            context["reason"] = string.IsNullOrWhiteSpace(reason) ? (JToken)JValue.CreateNull() : reason;
            // The task state is reloaded from the long-task directory using the entry Id rather
            // than taken from memory, so it reflects whatever was last saved there. A null entry
            // skips the load.
            AIHighLevelTaskStateRepository repository = new AIHighLevelTaskStateRepository(client.LongTaskStateDirectory);
            AIHighLevelTaskState state = entry == null ? null : repository.Load(entry.Id);
            // Applies the same compaction as the stage context but adds no stage_subcontracts.
            // Without a saved state, no workflow keys are added.
            if (state != null)
            {
                JObject compactState = JObject.FromObject(state);
                compactState.Remove("InitialOperationCatalog");
                compactState.Remove("InitialModelTreeSnapshot");
                compactState.Remove("CurrentModelTreeSnapshot");
                compactState["initial_operation_catalog_version"] = state.InitialOperationCatalog == null ? null : state.InitialOperationCatalog.Version;
                compactState["initial_model_tree_snapshot_version"] = state.InitialModelTreeSnapshot == null ? null : state.InitialModelTreeSnapshot.Version;
                compactState["current_model_tree_snapshot_version"] = state.CurrentModelTreeSnapshot == null ? null : state.CurrentModelTreeSnapshot.Version;
                context["workflow_state"] = compactState;
                context["core_project"] = state.CoreProject == null ? (JToken)JValue.CreateNull() : JObject.FromObject(state.CoreProject);
                context["completed_project"] = state.CompletedProject == null ? (JToken)JValue.CreateNull() : JObject.FromObject(state.CompletedProject);
                context["execution_plan"] = state.ExecutionPlan == null ? (JToken)JValue.CreateNull() : state.ExecutionPlan.ToJObject();
            }
            return context;
        }
    }
}
