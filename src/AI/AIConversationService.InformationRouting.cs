/*
 * Asks the chat model to decide where information for a panel entry's answer should come from: the
 * knowledge base, the internet and a required-read mode. The prompt is built from the entry, its
 * relation, the last working object, the history and the knowledge-base concept catalog. Each
 * reply is logged, its JSON is extracted and type-checked, then normalized and validated. A failed
 * reply gets one retry with corrective feedback, and an InvalidOperationException is thrown when
 * the catalog read fails or both attempts fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        private async Task<AIInformationRoutingDecision> AnalyzeInformationRoutingAsync(
            AIPanelHistoryEntry entry,
            AIConversationRelationResult relation,
            AIResolvedObjectContext lastWorkingObject,
            IList<AIPanelHistoryEntry> informationHistory,
            CancellationToken cancellationToken)
        {
            // When the knowledge base is null or unavailable, the catalog is empty and routing
            // still goes ahead.
            List<AIKnowledgeConceptCatalogEntry> conceptCatalog =
                knowledgeBase != null && knowledgeBase.IsAvailable
                    ? knowledgeBase.GetConceptCatalog()
                    : new List<AIKnowledgeConceptCatalogEntry>();
            // This check runs after GetConceptCatalog, so an error left by that read stops the
            // method before any model call is made.
            if (knowledgeBase != null && knowledgeBase.IsAvailable
                && !string.IsNullOrWhiteSpace(knowledgeBase.LastError))
            {
                throw new InvalidOperationException(
                    "Не удалось прочитать каталог понятий БЗ: "
                    + knowledgeBase.LastError);
            }

            List<AIMessage> messages = BuildInformationRoutingMessages(
                entry, relation, lastWorkingObject, informationHistory, conceptCatalog);
            string lastError = null;

            // There are at most two attempts, and the second one sees the first reply together
            // with the reason it was rejected.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                // A fresh request is built on each attempt so it carries the current messages
                // list, which grows before the retry.
                AIChatRequest request = new AIChatRequest
                {
                    Model = client.DefaultModel,
                    Temperature = 0f,
                    ReasoningEffort = client.LowReasoningEffortIfSupported,
                    WorkflowCompletionMode = "none",
                    Messages = messages
                };
                AIChatResponse response = await SendSimpleStageAsync(
                        request,
                        cancellationToken,
                        entry == null ? null : entry.Id,
                        "information_route_classification",
                        attempt)
                    .ConfigureAwait(false);
                // Every attempt's exchange is saved before parsing, including replies that are
                // later rejected.
                client.SaveSystemAiDialogueExchange(
                    entry == null ? null : entry.Id,
                    request,
                    response,
                    attempt,
                    "information_route_classification");

                // The null-conditional chain yields null when the response, choice or message is
                // missing. A null or whitespace JSON result then takes the "no JSON" branch.
                string content = response?.Choices?.FirstOrDefault()?.Message?.Content;
                string json = ExtractJsonObject(content);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        JObject parsed = JObject.Parse(json);
                        // Presence and token types are checked explicitly because ToObject leaves
                        // missing properties at their defaults and would not reject them.
                        bool hasRequiredFields = parsed["lanmero_knowledge_required"] != null
                            && parsed["lanmero_knowledge_required"].Type
                                == JTokenType.Boolean
                            && parsed["internet_required"] != null
                            && parsed["internet_required"].Type
                                == JTokenType.Boolean
                            && parsed["required_read"] != null
                            && parsed["required_read"].Type
                                == JTokenType.String
                            && parsed["concept_ids"] is JArray
                            && parsed["kb_queries"] is JArray
                            && parsed["kb_document_ids"] is JArray;
                        AIInformationRoutingDecision decision =
                            parsed.ToObject<AIInformationRoutingDecision>();
                        // Missing fields, a null decision and a decision invalid after Normalize
                        // all fall through to the same lastError text.
                        if (hasRequiredFields && decision != null)
                        {
                            decision.Normalize();
                            if (decision.IsValid)
                            {
                                return decision;
                            }
                        }

                        lastError = "Обязательны lanmero_knowledge_required, internet_required, "
                            + "required_read=none|model|administration, concept_ids[], "
                            + "kb_queries[], kb_document_ids[]. При "
                            + "lanmero_knowledge_required=true нужен хотя бы один выбранный "
                            + "материал.";
                    }
                    catch (Exception ex)
                    {
                        lastError = "JSON информационного маршрута не разбирается: "
                            + ex.Message;
                    }
                }
                else
                {
                    lastError = "Информационный маршрутизатор не вернул JSON-объект.";
                }

                if (attempt < 2)
                {
                    // A new list is built, so the earlier list is not modified. It appends the
                    // model's reply, or "{}" when that reply is blank, and a user message made of
                    // the label plus lastError. For example, a prose reply on attempt 1 yields a
                    // second request with two extra messages.
                    messages = new List<AIMessage>(messages)
                    {
                        new AIMessage
                        {
                            Role = "assistant",
                            Content = string.IsNullOrWhiteSpace(content) ? "{}" : content
                        },
                        new AIMessage
                        {
                            Role = "user",
                            Content = AI_SystemPrompts.GetDynamic("S03_INFORMATION_ROUTING_MESSAGE_LABEL_01") + lastError
                        }
                    };
                }
            }

            // Reached only after both attempts fail, and it reports the last attempt's error.
            throw new InvalidOperationException(
                "ИИ не смог определить источники информационного ответа: "
                + lastError);
        }
    }
}
