/*
 * Answers an information request by collecting sources in a fixed order: knowledge-base material,
 * then a read of the current system state through read-only tools, then internet research, and
 * finally one synthesis call to the model. The pipeline method clones the technical context and
 * attaches an "information_sources" status object, which it fills lane by lane and saves as
 * snapshots before and after the state and internet lanes. Knowledge retrieval gathers concept
 * cards, whole documents and search hits and deduplicates them. A continuation step then lets the
 * model choose truncated chunks, whose full text replaces the previews in place. A terminal
 * failure in the state or web lane aborts the pipeline with an exception; otherwise tool calls
 * from both lanes are merged and renumbered, and round counts are summed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        /// <summary>Deterministic ordered execution of BZ, current-state and internet lanes for INFORMATION.</summary>
        private async Task<AIAdvancedChatResult> ExecuteInformationPipelineAsync(
            AIPanelHistoryEntry currentEntry,
            AIInformationRoutingDecision routing,
            JObject technicalContext,
            AIConversationRelationResult relation,
            AIResolvedObjectContext lastWorkingObject,
            IList<AIPanelHistoryEntry> informationHistory,
            CancellationToken cancellationToken)
        {
            // A null routing becomes a decision whose RequiredRead is "none" and whose other flags
            // keep their defaults. Normalize runs before any flag is read.
            AIInformationRoutingDecision decision = routing ?? new AIInformationRoutingDecision { RequiredRead = "none" };
            decision.Normalize();

            // Starts empty so the reference recording and counts below still work when the
            // knowledge lane is skipped.
            List<AIKnowledgeBaseChunk> retrievedKnowledge = new List<AIKnowledgeBaseChunk>();
            // Adds one round when any retrieved chunk carries the truncation marker, whether or
            // not the continuation step later replaces anything.
            int knowledgeContinuationRounds = 0;
            AIAdvancedChatResult stateResult = null;
            AIAdvancedChatResult webResult = null;
            string stateMaterial = null;
            string internetMaterial = null;
            // The deep clone keeps the status written below out of the caller's object; a null
            // context starts as an empty object.
            JObject sourceContext = technicalContext == null ? new JObject() : (JObject)technicalContext.DeepClone();
            // "order" records the fixed lane sequence. conversation_context lists only history
            // entries with a non-blank Id, so entry_ids can be shorter than entry_count.
            JObject sourceStatus = new JObject
            {
                ["aet_knowledge_required"] = decision.AetKnowledgeRequired,
                ["required_read"] = decision.RequiredRead ?? "none",
                ["internet_required"] = decision.InternetRequired,
                ["order"] = new JArray("conversation_context", "knowledge_base", "current_state", "internet"),
                ["conversation_context"] = new JObject
                {
                    ["used"] = informationHistory != null && informationHistory.Count > 0,
                    ["entry_count"] = informationHistory == null ? 0 : informationHistory.Count,
                    ["entry_ids"] = new JArray((informationHistory ?? new List<AIPanelHistoryEntry>()).Where(item => item != null && !string.IsNullOrWhiteSpace(item.Id)).Select(item => item.Id))
                }
            };
            // sourceStatus is attached by reference, so each lane's object added later also
            // appears in sourceContext and in every snapshot saved after this point.
            sourceContext["information_sources"] = sourceStatus;

            if (decision.AetKnowledgeRequired)
            {
                // Retrieval throws when the knowledge base is unavailable or reports an error, so
                // a request that needs KB material fails instead of being answered without it.
                ReportExecutionStatus("Поиск информации в БЗ...", true);
                retrievedKnowledge = RetrieveInformationKnowledge(currentEntry, decision);
                // The marker text must match, ordinally, the one the continuation step searches
                // for; otherwise the round count and the chunks actually completed drift apart.
                knowledgeContinuationRounds = retrievedKnowledge.Any(chunk => chunk != null
                    && chunk.Content != null
                    && chunk.Content.IndexOf("[Предварительный фрагмент сокращен]", StringComparison.Ordinal) >= 0) ? 1 : 0;
                // The completion step can replace list entries in place, so the counts and
                // document ids recorded below describe the list after replacement.
                int completedKnowledgeFragments = await CompleteSelectedInformationKnowledgeAsync(
                    currentEntry, retrievedKnowledge, cancellationToken).ConfigureAwait(false);
                // For example, three chunks where two share a document id differing only in case
                // give chunk_count 3 and two document_ids.
                sourceStatus["knowledge_base"] = new JObject
                {
                    ["used"] = true,
                    ["continuation_chunks"] = completedKnowledgeFragments,
                    ["concept_ids"] = new JArray(decision.ConceptIds ?? new List<string>()),
                    ["kb_queries"] = new JArray(decision.KbQueries ?? new List<string>()),
                    ["kb_document_ids"] = new JArray(decision.KbDocumentIds ?? new List<string>()),
                    ["chunk_count"] = retrievedKnowledge.Count,
                    ["character_count"] = retrievedKnowledge.Where(chunk => chunk != null && chunk.Content != null).Sum(chunk => chunk.Content.Length),
                    ["document_ids"] = new JArray(retrievedKnowledge
                        .Where(chunk => chunk != null && !string.IsNullOrWhiteSpace(chunk.DocumentId))
                        .Select(chunk => chunk.DocumentId)
                        .Distinct(StringComparer.OrdinalIgnoreCase))
                };
            }
            else
            {
                sourceStatus["knowledge_base"] = new JObject { ["used"] = false };
            }

            // References are recorded against the entry id even when the list is empty; without a
            // current entry nothing is recorded.
            if (currentEntry != null) controller.Workspace.SetRequestKnowledgeReferences(currentEntry.Id, retrievedKnowledge.Cast<AIKnowledgeBaseReference>());
            currentTechnicalContext = sourceContext;
            // This snapshot is taken after the knowledge lane and before the state and internet
            // lanes, which is why its phase is "information_sources_started".
            client.SaveTechnicalSnapshot(sourceContext, "information_sources_started", "in_progress", null);

            // Any value other than "none", compared case-insensitively, starts the state read; the
            // value itself is passed on and chooses the prompt fragment.
            if (!string.Equals(decision.RequiredRead, "none", StringComparison.OrdinalIgnoreCase))
            {
                ReportExecutionStatus("Чтение текущего состояния системы...", true);
                stateResult = await ExecuteInformationStateReadAsync(
                    currentEntry, decision.RequiredRead, relation, lastWorkingObject, informationHistory, sourceContext, cancellationToken).ConfigureAwait(false);
                // A terminal failure, including the one set when no model_* tool ran, becomes an
                // exception using FailureReason or, if that is null, Content; the internet lane
                // then never runs.
                if (stateResult != null && stateResult.TerminalFailure) throw new InvalidOperationException(stateResult.FailureReason ?? stateResult.Content);
                stateMaterial = stateResult == null ? null : stateResult.Content;
                sourceStatus["current_state"] = new JObject
                {
                    ["used"] = true,
                    ["kind"] = decision.RequiredRead,
                    ["tool_call_count"] = stateResult == null || stateResult.ExecutedToolCalls == null ? 0 : stateResult.ExecutedToolCalls.Count
                };
            }
            else
            {
                sourceStatus["current_state"] = new JObject { ["used"] = false };
            }

            if (decision.InternetRequired)
            {
                // Runs only after the state lane has finished, so web research sees the same
                // sourceContext object, with its current_state status already filled in.
                ReportExecutionStatus("Поиск информации в интернете...", true);
                webResult = await ExecuteInformationWebResearchAsync(
                    currentEntry, relation, lastWorkingObject, informationHistory, sourceContext, cancellationToken).ConfigureAwait(false);
                // Same rule as the state lane: a terminal failure aborts before synthesis, with
                // FailureReason or Content as the message.
                if (webResult != null && webResult.TerminalFailure) throw new InvalidOperationException(webResult.FailureReason ?? webResult.Content);
                internetMaterial = webResult == null ? null : webResult.Content;
                sourceStatus["internet"] = new JObject
                {
                    ["used"] = true,
                    ["tool_call_count"] = webResult == null || webResult.ExecutedToolCalls == null ? 0 : webResult.ExecutedToolCalls.Count
                };
            }
            else
            {
                sourceStatus["internet"] = new JObject { ["used"] = false };
            }
            currentTechnicalContext = sourceContext;
            // Second snapshot, "information_sources_collected", holds the completed status of all
            // lanes before synthesis starts.
            client.SaveTechnicalSnapshot(sourceContext, "information_sources_collected", "in_progress", null);

            // The synthesis call gets every collected source inside its messages and switches off
            // knowledge and web search, so it only composes an answer from material gathered
            // above.
            AIChatRequest synthesisRequest = new AIChatRequest
            {
                Model = client.DefaultModel,
                Temperature = 0.2f,
                WorkflowCompletionMode = "none",
                Messages = BuildInformationSynthesisMessages(
                    currentEntry, retrievedKnowledge, stateMaterial, internetMaterial, relation, lastWorkingObject, informationHistory),
                TechnicalContext = sourceContext,
                KnowledgeSearchRequired = false,
                WebSearchRequired = false,
                MinimumWebFetchSources = 0
            };
            ReportExecutionStatus("Формирование информационного ответа...", true);
            AIChatResponse synthesisResponse = await SendSimpleStageAsync(
                synthesisRequest,
                cancellationToken,
                currentEntry == null ? null : currentEntry.Id,
                "information_synthesis",
                1).ConfigureAwait(false);
            // Saved under the same phase name and round 1 as the send call, so the logged exchange
            // lines up with that stage.
            client.SaveSystemAiDialogueExchange(currentEntry == null ? null : currentEntry.Id, synthesisRequest, synthesisResponse, 1, "information_synthesis");
            AIChoice finalChoice = synthesisResponse == null || synthesisResponse.Choices == null
                ? null : synthesisResponse.Choices.FirstOrDefault();
            string finalContent = finalChoice == null || finalChoice.Message == null
                ? null : finalChoice.Message.Content;
            // An empty or whitespace answer is treated as failure even when every source lane
            // succeeded.
            if (string.IsNullOrWhiteSpace(finalContent)) throw new InvalidOperationException("LLM не вернула итоговый информационный ответ после сбора источников.");

            if (currentEntry != null)
            {
                // Verified facts come only from the state lane, trimmed to 4500 characters. When
                // no state read ran they are set to null, replacing any earlier value on the
                // entry.
                currentEntry.InformationTopicSummary = BuildInformationTopicSummary(currentEntry, lastWorkingObject, finalContent);
                currentEntry.InformationVerifiedFacts = string.IsNullOrWhiteSpace(stateMaterial)
                    ? null : TrimConversationContext(stateMaterial, 4500);
            }
            // State calls come first, then web calls, with nulls dropped. Sequence is rewritten on
            // the call objects themselves: two state calls and three web calls become 1–5, with
            // the web calls at 3–5.
            List<AIExecutedToolCall> calls = new List<AIExecutedToolCall>();
            if (stateResult != null && stateResult.ExecutedToolCalls != null) calls.AddRange(stateResult.ExecutedToolCalls.Where(call => call != null));
            if (webResult != null && webResult.ExecutedToolCalls != null) calls.AddRange(webResult.ExecutedToolCalls.Where(call => call != null));
            for (int index = 0; index < calls.Count; index++) calls[index].Sequence = index + 1;
            // RoundCount adds synthesis, the continuation flag and both lanes' rounds; for example
            // 1 + 1 + 2 + 3 = 7.
            return new AIAdvancedChatResult
            {
                Content = finalContent,
                ReasoningContent = finalChoice == null || finalChoice.Message == null ? null : finalChoice.Message.ReasoningContent,
                FinalResponse = synthesisResponse,
                RoundCount = 1 + knowledgeContinuationRounds + (stateResult == null ? 0 : stateResult.RoundCount) + (webResult == null ? 0 : webResult.RoundCount),
                ExecutedToolCalls = calls,
                StageCompleted = true,
                TaskCompleted = true
            };
        }

        /// <summary>
        /// Runs one tool-enabled chat limited to state-read tools for the entry's role, or the
        /// Information role without an entry. When no tools are offered it returns a placeholder
        /// text without TerminalFailure, so the pipeline carries on and uses that text as state
        /// material. Otherwise the result has to show at least one model_* tool call.
        /// </summary>
        private async Task<AIAdvancedChatResult> ExecuteInformationStateReadAsync(
            AIPanelHistoryEntry currentEntry,
            string requiredRead,
            AIConversationRelationResult relation,
            AIResolvedObjectContext lastWorkingObject,
            IList<AIPanelHistoryEntry> informationHistory,
            JObject technicalContext,
            CancellationToken cancellationToken)
        {
            List<AIToolDefinition> tools = client.CreateInformationStateReadTools(currentEntry == null ? AIRoleGroup.Information : currentEntry.Role);
            if (tools == null || tools.Count == 0)
            {
                return new AIAdvancedChatResult
                {
                    Content = "[Чтение текущего состояния не выполнено: активный режим интерфейса не предоставляет read-only model tools для источника " + (requiredRead ?? "model") + ".]",
                    RoundCount = 0,
                    ExecutedToolCalls = new List<AIExecutedToolCall>()
                };
            }
            // Temperature 0 and low reasoning effort, where supported, keep the read
            // deterministic; knowledge and web search are off so only the supplied tools can
            // supply facts.
            AIChatRequest request = new AIChatRequest
            {
                Model = client.DefaultModel,
                Temperature = 0f,
                ReasoningEffort = client.LowReasoningEffortIfSupported,
                WorkflowCompletionMode = "none",
                DialogueRequestId = currentEntry == null ? null : currentEntry.Id,
                DialoguePhase = "information_state_read",
                DialogueRound = 1,
                Messages = BuildInformationStateReadMessages(currentEntry, requiredRead, relation, lastWorkingObject, informationHistory),
                Tools = tools,
                ToolChoice = "auto",
                TechnicalContext = technicalContext,
                KnowledgeSearchRequired = false,
                WebSearchRequired = false,
                MinimumWebFetchSources = 0
            };
            // The client handles the tool rounds and reports progress through
            // TraceExecutionStatus; a null result is turned into an exception.
            AIAdvancedChatResult result = await client.SendChatRequestWithToolsAsync(request, TraceExecutionStatus, cancellationToken).ConfigureAwait(false);
            if (result == null) throw new InvalidOperationException("LLM не вернула результат чтения текущего состояния системы.");
            // The prefix test is case-insensitive and skips null calls or calls with blank names;
            // calls to other tools do not count as a state read.
            bool usedModelRead = result.ExecutedToolCalls != null && result.ExecutedToolCalls.Any(call =>
                call != null && !string.IsNullOrWhiteSpace(call.Name) && call.Name.StartsWith("model_", StringComparison.OrdinalIgnoreCase));
            // An existing terminal failure keeps its own reason; only an otherwise successful
            // result without a model_* call is marked failed, and its Content is replaced by the
            // reason.
            if (!usedModelRead && !result.TerminalFailure)
            {
                result.TerminalFailure = true;
                result.FailureReason = "Обязательный информационный read текущего состояния не подтвержден ни одним model_* tool-call. Нельзя объяснять конкретную текущую настройку модели только по БЗ или истории.";
                result.Content = result.FailureReason;
            }
            return result;
        }

        /// <summary>
        /// Web research requires search and at least two fetched sources, as set on the request.
        /// The result is returned unchanged, and its terminal failures are handled by the caller.
        /// </summary>
        private async Task<AIAdvancedChatResult> ExecuteInformationWebResearchAsync(
            AIPanelHistoryEntry currentEntry,
            AIConversationRelationResult relation,
            AIResolvedObjectContext lastWorkingObject,
            IList<AIPanelHistoryEntry> informationHistory,
            JObject technicalContext,
            CancellationToken cancellationToken)
        {
            AIChatRequest request = new AIChatRequest
            {
                Model = client.DefaultModel,
                Temperature = 0.1f,
                WorkflowCompletionMode = "none",
                DialogueRequestId = currentEntry == null ? null : currentEntry.Id,
                DialoguePhase = "information_web_research",
                DialogueRound = 1,
                Messages = BuildInformationWebResearchMessages(currentEntry, relation, lastWorkingObject, informationHistory),
                Tools = client.CreateWebInformationTools(),
                ToolChoice = "auto",
                TechnicalContext = technicalContext,
                KnowledgeSearchRequired = false,
                WebSearchRequired = true,
                MinimumWebFetchSources = 2
            };
            AIAdvancedChatResult result = await client.SendChatRequestWithToolsAsync(request, TraceExecutionStatus, cancellationToken).ConfigureAwait(false);
            if (result == null) throw new InvalidOperationException("LLM не вернула результат интернет-поиска.");
            return result;
        }

        /// <summary>
        /// Builds a system message from the fixed fragments, with "administration"
        /// (case-insensitive) choosing fragment 03 and any other value fragment 02. The user
        /// message holds the prompt plus the resolved relation, object and history context.
        /// </summary>
        private static List<AIMessage> BuildInformationStateReadMessages(
            AIPanelHistoryEntry currentEntry,
            string requiredRead,
            AIConversationRelationResult relation,
            AIResolvedObjectContext lastWorkingObject,
            IList<AIPanelHistoryEntry> informationHistory)
        {
            StringBuilder system = new StringBuilder();
            system.AppendLine(AI_SystemPrompts.GetDynamic("S05_INFORMATION_READ_SYSTEM_FRAGMENT_01"));
            system.AppendLine(string.Equals(requiredRead, "administration", StringComparison.OrdinalIgnoreCase)
                ? AI_SystemPrompts.GetDynamic("S05_INFORMATION_READ_SYSTEM_FRAGMENT_03")
                : AI_SystemPrompts.GetDynamic("S05_INFORMATION_READ_SYSTEM_FRAGMENT_02"));
            system.Append(AI_SystemPrompts.GetDynamic("S05_INFORMATION_READ_SYSTEM_BLOCK_01"));
            StringBuilder user = new StringBuilder();
            user.AppendLine(AI_SystemPrompts.GetDynamic("S05_INFORMATION_READ_USER_FRAGMENT_01"));
            user.AppendLine(currentEntry == null ? string.Empty : (currentEntry.Prompt ?? string.Empty));
            AppendResolvedInformationContext(user, relation, lastWorkingObject, informationHistory);
            return new List<AIMessage> { new AIMessage { Role = "system", Content = system.ToString() },
                new AIMessage { Role = "user", Content = user.ToString() } };
        }

        /// <summary>
        /// Sends the previews of truncated chunks to the model, parses its JSON chunk_ids, fetches
        /// the full chunks and swaps them into selected at the same positions. Returns how many
        /// were replaced. It returns 0 when the knowledge base is unavailable, nothing is
        /// truncated, or the answer has no usable JSON or no chunk_ids array.
        /// </summary>
        private async Task<int> CompleteSelectedInformationKnowledgeAsync(AIPanelHistoryEntry entry, List<AIKnowledgeBaseChunk> selected, CancellationToken cancellationToken)
        {
            if (selected == null || knowledgeBase == null || !knowledgeBase.IsAvailable) return 0;
            // Chunks without a ChunkId are left out because they cannot be fetched again by id.
            List<AIKnowledgeBaseChunk> incomplete = selected.Where(chunk => chunk != null
                && !string.IsNullOrWhiteSpace(chunk.ChunkId)
                && chunk.Content != null
                && chunk.Content.IndexOf("[Предварительный фрагмент сокращен]", StringComparison.Ordinal) >= 0).ToList();
            if (incomplete.Count == 0) return 0;
            StringBuilder user = new StringBuilder();
            user.AppendLine(AI_SystemPrompts.GetDynamic("S06_INFORMATION_KB_CONTINUATION_USER_FRAGMENT_01"));
            user.AppendLine(entry == null ? string.Empty : (entry.Prompt ?? string.Empty));
            user.AppendLine(AI_SystemPrompts.GetDynamic("S06_INFORMATION_KB_CONTINUATION_USER_FRAGMENT_02"));
            foreach (AIKnowledgeBaseChunk chunk in incomplete)
            {
                // Each listed chunk gives the model its id, document title and heading, so it can
                // answer with ids taken from this list.
                user.AppendLine(chunk.ChunkId + AI_SystemPrompts.GetDynamic("S06_INFORMATION_KB_CONTINUATION_USER_FRAGMENT_04") + (chunk.DocumentTitle ?? string.Empty) + AI_SystemPrompts.GetDynamic("S06_INFORMATION_KB_CONTINUATION_USER_FRAGMENT_03") + (chunk.Heading ?? string.Empty));
                // Previews are capped at 850 characters to keep the selection prompt short.
                user.AppendLine(TrimText(chunk.Content ?? string.Empty, 850));
            }
            List<AIMessage> messages = new List<AIMessage>
            {
                new AIMessage { Role = "system", Content = AI_SystemPrompts.GetDynamic("S06_INFORMATION_KB_CONTINUATION_MESSAGE_CONCAT_01") },
                new AIMessage { Role = "user", Content = user.ToString() }
            };
            AIChatRequest request = new AIChatRequest { Model = client.DefaultModel, Temperature = 0f, ReasoningEffort = client.LowReasoningEffortIfSupported, WorkflowCompletionMode = "none", Messages = messages };
            AIChatResponse response = await SendSimpleStageAsync(request, cancellationToken, entry == null ? null : entry.Id, "information_knowledge_continuation", 1).ConfigureAwait(false);
            client.SaveSystemAiDialogueExchange(entry == null ? null : entry.Id, request, response, 1, "information_knowledge_continuation");
            string content = response != null && response.Choices != null ? response.Choices.FirstOrDefault()?.Message?.Content : null;
            // A missing or unparsable JSON answer returns 0 and lets the pipeline continue with
            // the previews rather than failing.
            string json = ExtractJsonObject(content);
            if (string.IsNullOrWhiteSpace(json)) return 0;
            JObject selection;
            try { selection = JObject.Parse(json); }
            catch (JsonException) { return 0; }
            JArray ids = selection["chunk_ids"] as JArray;
            if (ids == null) return 0;
            // Only ids from the truncated set are honoured; ids the model invents, or ids of
            // chunks that were already complete, are skipped.
            HashSet<string> allowed = new HashSet<string>(incomplete.Select(x => x.ChunkId), StringComparer.OrdinalIgnoreCase);
            int readCount = 0;
            // Non-string tokens, blank ids and case-insensitive duplicates are dropped before any
            // fetch.
            foreach (string chunkId in ids.Where(id => id != null && id.Type == JTokenType.String).Select(id => id.Value<string>())
                                          .Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!allowed.Contains(chunkId)) continue;
                AIKnowledgeBaseChunk full = knowledgeBase.GetChunk(chunkId);
                // LastError is checked after every fetch, and any error aborts the whole request.
                // A chunk that is null or has blank content is skipped and keeps its preview.
                if (!string.IsNullOrWhiteSpace(knowledgeBase.LastError)) throw new InvalidOperationException("Ошибка дозапроса фрагмента БЗ: " + knowledgeBase.LastError);
                if (full == null || string.IsNullOrWhiteSpace(full.Content)) continue;
                // The first matching entry is replaced at its own index, so list order is
                // preserved; for example, a preview at index 2 is replaced by its full chunk at
                // index 2.
                AIKnowledgeBaseChunk old = selected.FirstOrDefault(x => x != null && string.Equals(x.ChunkId, chunkId, StringComparison.OrdinalIgnoreCase));
                if (old == null) continue;
                int index = selected.IndexOf(old);
                selected[index] = full;
                readCount++;
            }
            return readCount;
        }

        /// <summary>
        /// Collects, in order, concept cards, the chunks of whole documents and search hits,
        /// throwing on any knowledge-base error, then deduplicates the result.
        /// </summary>
        private List<AIKnowledgeBaseChunk> RetrieveInformationKnowledge(AIPanelHistoryEntry currentEntry, AIInformationRoutingDecision routing)
        {
            if (knowledgeBase == null || !knowledgeBase.IsAvailable) throw new InvalidOperationException("База знаний АЭТ недоступна для информационного ответа.");
            AIInformationRoutingDecision decision = routing ?? new AIInformationRoutingDecision();
            List<AIKnowledgeBaseChunk> retrieved = new List<AIKnowledgeBaseChunk>();
            List<AIKnowledgeConcept> concepts = knowledgeBase.GetConceptCards(decision.ConceptIds);
            if (!string.IsNullOrWhiteSpace(knowledgeBase.LastError))
                throw new InvalidOperationException("Ошибка получения понятий БЗ: " + knowledgeBase.LastError);
            // Every requested concept id must return a card. For example, three ids and two cards
            // throw; a null id list expects zero cards.
            if (concepts.Count != (decision.ConceptIds == null ? 0 : decision.ConceptIds.Count))
                throw new InvalidOperationException("ИИ запросил отсутствующий идентификатор понятия БЗ.");
            foreach (AIKnowledgeConcept concept in concepts)
            {
                // Each concept becomes a synthetic chunk whose chunk and document ids are
                // "concept_" plus the concept id, with all card fields joined into one text.
                retrieved.Add(new AIKnowledgeBaseChunk
                {
                    ChunkId = "concept_" + concept.Id,
                    DocumentId = "concept_" + concept.Id,
                    DocumentTitle = concept.Name,
                    Heading = concept.Section,
                    Content = "Понятие: " + concept.Name + "\nID: " + concept.Id + "\nОпределение: " + concept.Short
                        + "\nДополнительное объяснение: " + concept.Description
                        + "\nВажные особенности: " + concept.Principles
                        + "\nПример: " + concept.Example
                        + "\nСвязанные понятия: " + concept.Related
                        + "\nНе путать с: " + concept.NotConfuseWith
                        + "\nПодробности: " + concept.Details,
                    Audience = "human_ai",
                    ShowInHelp = true,
                    UseForAi = true
                });
            }
            foreach (string documentId in decision.KbDocumentIds ?? new List<string>())
            {
                List<AIKnowledgeBaseChunk> chunks = knowledgeBase.GetDocumentChunks(documentId) ?? new List<AIKnowledgeBaseChunk>();
                if (!string.IsNullOrWhiteSpace(knowledgeBase.LastError))
                    throw new InvalidOperationException("Ошибка чтения документа БЗ: " + knowledgeBase.LastError);
                // A listed document that yields no chunks is treated as an error rather than
                // skipped.
                if (chunks.Count == 0)
                    throw new InvalidOperationException("Документ БЗ не найден: " + documentId);
                retrieved.AddRange(chunks);
            }
            foreach (string query in decision.KbQueries ?? new List<string>())
            {
                // Each query returns at most 8 hits, aimed at the human audience and preferring
                // user-help material.
                List<AIKnowledgeBaseChunk> hits = knowledgeBase.Search(new AIKnowledgeBaseSearchRequest
                {
                    Query = query,
                    Audience = "human",
                    PreferUserHelp = true,
                    UseForAi = true,
                    Limit = 8
                }) ?? new List<AIKnowledgeBaseChunk>();
                if (!string.IsNullOrWhiteSpace(knowledgeBase.LastError))
                    throw new InvalidOperationException("Ошибка поиска по запросу ИИ: " + knowledgeBase.LastError);
                retrieved.AddRange(hits);
            }
            // Dedup keys on ChunkId, then DocumentId, then an empty string, case-insensitively,
            // and keeps the first entry in each group, so concept cards beat later duplicates.
            // Chunks with neither id all collapse into one.
            return retrieved.Where(c => c != null).GroupBy(c => c.ChunkId ?? c.DocumentId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                            .Select(group => group.First()).ToList();
        }
    }
}
