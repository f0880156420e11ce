/*
 * Handles requests submitted through the controller and asks a language model to choose an
 * execution route for development requests. The model must answer with a JSON decision, which is
 * checked before use. Attach subscribes to the controller's submit and stop events, and Dispose
 * unsubscribes. Stopping cancels the shared token source under requestCancellationSync. The
 * routing path builds a system prompt from prompt fragments and JSON catalog projections, plus a
 * user message holding the prompt and materials. It sends these with routing tools, then parses,
 * normalizes and validates the reply, and retries once with the model's own answer and the error
 * as feedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        private readonly AIController controller;
        private readonly AIClient client;
        private readonly IAIKnowledgeBase knowledgeBase;
        private readonly AIModelOperationTools operationTools;
        private readonly AIUserDataOperations dataOperations;
        /// <summary>
        /// Lock object for CancelCurrentRequest, which reads currentRequestCancellation and can be
        /// reached from the StopRequested handler or from Dispose.
        /// </summary>
        private readonly object requestCancellationSync = new object();
        /// <summary>
        /// Token source of the running request; CancelCurrentRequest cancels it only when it is set
        /// and has not already been cancelled.
        /// </summary>
        private CancellationTokenSource currentRequestCancellation;
        private string currentRequestId;
        private string currentPlanId;
        private JObject currentTechnicalContext;
        /// <summary>
        /// Makes Attach and Dispose idempotent: a second Attach does not subscribe twice, and
        /// Dispose before Attach does nothing.
        /// </summary>
        private bool isAttached;

        public bool ShowOperationPlanForm { get; set; } = true;
        private const int MaximumNarrativeSummaryCharacters = 1500;
        private const int MaximumTopicMaterialPreviewCharacters = 900;
        private const int MaximumTopicMaterialContentPerItem = 250000;
        private const int MaximumTopicMaterialContextCharacters = 500000;
        private const int MaximumInformationKnowledgeChunks = 8;
        private const int MaximumInformationKnowledgeCharacters = 10000;
        private const string ContractRegistryDocumentId = "ai_contracts_contract_registry";

        public Func<bool> PersistUserDataCheckpoint { get; set; }

        /// <summary>
        /// Every dependency except knowledgeBase is required; a null one throws
        /// ArgumentNullException, while a null knowledge base is stored as is.
        /// </summary>
        public AIConversationService(AIController controller, AIClient client, IAIKnowledgeBase knowledgeBase, AIModelOperationTools operationTools, AIUserDataOperations dataOperations)
        {
            this.controller = controller ?? throw new ArgumentNullException(nameof(controller));
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.knowledgeBase = knowledgeBase;
            this.operationTools = operationTools ?? throw new ArgumentNullException(nameof(operationTools));
            this.dataOperations = dataOperations ?? throw new ArgumentNullException(nameof(dataOperations));
        }

        public void Attach()
        {
            if (isAttached)
            {
                return;
            }

            controller.RequestSubmitted += Controller_RequestSubmitted;
            controller.StopRequested += Controller_StopRequested;
            isAttached = true;
        }

        /// <summary>
        /// Unsubscribes before cancelling, so no new submission reaches the handler while the
        /// running request is being stopped; the flag is cleared last so a later Attach can
        /// subscribe again.
        /// </summary>
        public void Dispose()
        {
            if (!isAttached)
            {
                return;
            }

            controller.RequestSubmitted -= Controller_RequestSubmitted;
            controller.StopRequested -= Controller_StopRequested;
            CancelCurrentRequest();
            isAttached = false;
        }

        public AIExecutionPlanResult ExecutePlan(string planId, IEnumerable<string> selectedOperationIds)
        {
            // Passes null as the third argument, so plans run from this public entry point get no
            // extra value in that parameter.
            return operationTools.ExecutePlan(planId, selectedOperationIds, null);
        }

        private async void Controller_RequestSubmitted(object sender, AIRequestSubmittedEventArgs e)
        {
            // An event handler must return void, so the asynchronous work is awaited here;
            // ConfigureAwait(false) lets the rest of the processing continue off the caller's
            // context.
            await ProcessRequestAsync(e.Entry).ConfigureAwait(false);
        }

        private void Controller_StopRequested(object sender, EventArgs e)
        {
            CancelCurrentRequest();
        }

        public void CancelCurrentRequest()
        {
            lock (requestCancellationSync)
            {
                if (currentRequestCancellation != null && !currentRequestCancellation.IsCancellationRequested)
                {
                    currentRequestCancellation.Cancel();
                }
            }
        }

        /// <summary>
        /// Stamps the dialogue id, phase and round onto the request, overwriting any values already
        /// set, then sends it. A response whose first choice finished with reason "length"
        /// (compared case-insensitively) is treated as truncated and raised as AIApiException. Any
        /// other finish reason, or a response with no choices, is returned unchanged.
        /// </summary>
        private async Task<AIChatResponse> SendSimpleStageAsync(
            AIChatRequest request,
            CancellationToken cancellationToken,
            string dialogueRequestId = null,
            string dialoguePhase = null,
            int dialogueRound = 0)
        {
            // A null request skips the stamping and is still handed to the client.
            if (request != null)
            {
                request.DialogueRequestId = dialogueRequestId;
                request.DialoguePhase = dialoguePhase;
                request.DialogueRound = dialogueRound;
            }

            AIChatResponse response = await client
                .SendChatRequestAsync(request, cancellationToken)
                .ConfigureAwait(false);
            AIChoice firstChoice = response?.Choices == null
                ? null
                : response.Choices.FirstOrDefault();
            if (firstChoice != null
                && string.Equals(
                    firstChoice.FinishReason,
                    "length",
                    StringComparison.OrdinalIgnoreCase))
            {
                // The message names the phase, or "simple_call" when no phase was given. Its
                // explanation depends on TokenMinimizationEnabled: one text for a limit set by the
                // server or model, another for the generation cap.
                throw new AIApiException(
                    "LLM прервала генерацию (finish_reason=length) на этапе "
                    + (dialoguePhase ?? "simple_call")
                    + ". " + (client.TokenMinimizationEnabled
                        ? "АЭТ не передавал max_tokens: ограничение задано сервером/моделью."
                        : "Достигнут верхний предел генерации 32768 токенов."));
            }

            return response;
        }

        /// <summary>
        /// Asks the model for a routing decision in at most two attempts. A decision is returned
        /// only when the JSON parses, deserializes and passes
        /// ValidateDevelopmentExecutionRouteDecision. When both attempts fail, the last recorded
        /// error is thrown.
        /// </summary>
        private async Task<AIExecutionRoutingDecision> AnalyzeDevelopmentExecutionRouteAsync(AIPanelHistoryEntry entry, JObject compactExistingObjects, CancellationToken cancellationToken)
        {
            List<AIMessage> messages = BuildDevelopmentExecutionRouteMessages(entry, compactExistingObjects);
            string lastError = null;
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                AIChatRequest request = new AIChatRequest
                {
                    Model = client.DefaultModel,
                    Temperature = 0f,
                    ReasoningEffort = client.LowReasoningEffortIfSupported,
                    WorkflowCompletionMode = "none",
                    DialogueRequestId = entry == null ? null : entry.Id,
                    DialoguePhase = "development_execution_route",
                    DialogueRound = attempt,
                    Messages = messages
                };
                // Materials are projected again on every attempt, only to tell
                // CreateExecutionRoutingTools whether material-related tools are wanted.
                bool hasCurrentMaterials = BuildExecutionRoutingMaterialProjection(entry).Count > 0;
                List<AIToolDefinition> routingTools = client.CreateExecutionRoutingTools(hasCurrentMaterials);
                // When no tools are produced, Tools and ToolChoice are left null so the request
                // carries no tool settings.
                if (routingTools != null && routingTools.Count > 0)
                {
                    request.Tools = routingTools;
                    request.ToolChoice = "auto";
                }
                else
                {
                    request.Tools = null;
                    request.ToolChoice = null;
                }
                AIAdvancedChatResult routingResult = await client.SendChatRequestWithToolsAsync(request, null, cancellationToken).ConfigureAwait(false);
                AIChatResponse response = routingResult == null ? null : routingResult.FinalResponse;
                // Each attempt's exchange is saved with its attempt number as the round, whether
                // it succeeded or not.
                client.SaveSystemAiDialogueExchange(entry == null ? null : entry.Id, request, response, attempt, "development_execution_route");
                // A terminal failure reason is kept as lastError, but parsing is still attempted,
                // and any later error in this attempt replaces it.
                if (routingResult != null && routingResult.TerminalFailure) lastError = routingResult.FailureReason;
                string content = routingResult == null ? null : routingResult.Content;
                JObject root;
                string jsonError;
                if (TryParseExecutionRoutingJsonObject(content, out root, out jsonError))
                {
                    try
                    {
                        // The request type is forced to "execution" before deserializing, whatever
                        // the model wrote in that field.
                        root["request_type"] = "execution";
                        AIExecutionRoutingDecision decision = root.ToObject<AIExecutionRoutingDecision>();
                        if (decision != null)
                        {
                            decision.Normalize();
                            // Design decisions always get "model_development". Other decisions get
                            // "administration" only when the entry's role is Administration, and
                            // "model_development" otherwise, including for a null entry.
                            decision.RequestDomain = decision.IsDesign ? "model_development" : (entry != null && entry.Role == AIRoleGroup.Administration) ? "administration" : "model_development";
                            if (decision.IsDirect && decision.Manifest != null)
                            {
                                // Canonical group normalization runs only for direct decisions
                                // that carry a manifest, and it runs before validation so that the
                                // normalized manifest is the one checked.
                                AICommonExecutionRuntime.NormalizeCanonicalGroups(decision.Manifest);
                            }
                            List<string> decisionErrors = ValidateDevelopmentExecutionRouteDecision(decision, compactExistingObjects);
                            // An empty error list accepts the decision. Otherwise the errors are
                            // joined with "; " to form the feedback for the next attempt.
                            if (decisionErrors.Count == 0) return decision;
                            lastError = string.Join("; ", decisionErrors);
                        }
                    }
                    catch (Exception ex)
                    {
                        lastError = "JSON execution-router не разбирается: " + ex.Message;
                    }
                }
                else
                {
                    lastError = string.IsNullOrWhiteSpace(jsonError) ? "Execution-router не вернул JSON-объект." : "JSON execution-router не разбирается: " + jsonError;
                }
                if (attempt < 2)
                {
                    // A new list is built so the list already assigned to the previous request
                    // keeps its contents. The reply is echoed as the assistant turn, or "{}" when
                    // it was blank, followed by a user turn with the error label and lastError.
                    messages = new List<AIMessage>(messages) { new AIMessage { Role = "assistant", Content = string.IsNullOrWhiteSpace(content) ? "{}" : content } };
                    messages.Add(new AIMessage
                    {
                        Role = "user",
                        Content = AI_SystemPrompts.GetDynamic("S03_EXECUTION_ROUTING_MESSAGE_LABEL_01")
                            + lastError
                    });
                }
            }
            // Both attempts failed. The exception carries only the error from the second attempt,
            // prefixed by a prompt fragment.
            throw new InvalidOperationException(AI_SystemPrompts.GetDynamic("S03_EXECUTION_ROUTING_TEXT_FRAGMENT_01")
                + lastError);
        }

        /// <summary>
        /// Edits system messages in place. It normalizes CRLF and CR to LF, drops every line that
        /// contains the marker (case-insensitive), and rejoins the rest with Environment.NewLine. A
        /// system message without the marker still has its line endings rewritten. For example,
        /// "a\nX b\nc" with marker "x" becomes "a" and "c" on two lines.
        /// </summary>
        private static void RemoveSystemPromptLinesContaining(IEnumerable<AIMessage> messages, string marker)
        {
            if (messages == null || string.IsNullOrWhiteSpace(marker)) return;
            foreach (AIMessage message in messages.Where(item => item != null && string.Equals(item.Role, "system", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.Content)))
            {
                string[] lines = message.Content.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                message.Content = string.Join(Environment.NewLine, lines.Where(line => line.IndexOf(marker, StringComparison.OrdinalIgnoreCase) < 0));
            }
        }
        /// <summary>
        /// Returns true only when the text is a JSON object whose "success" property, matched
        /// case-insensitively, is a JSON boolean true. A string "true", a missing property, a
        /// non-object root or unparsable text all yield false.
        /// </summary>
        private static bool IsSuccessfulToolResultJson(string resultJson)
        {
            if (string.IsNullOrWhiteSpace(resultJson)) return false;
            try { JObject root = JObject.Parse(resultJson); JToken success = root.GetValue("success", StringComparison.OrdinalIgnoreCase); return success != null && success.Type == JTokenType.Boolean && success.Value<bool>(); }
            catch { return false; }
        }

        /// <summary>
        /// Tries the trimmed text as one JSON object first. If that fails, it falls back to the
        /// single embedded object found by TryExtractSingleJsonObject. Blank input returns false
        /// with a null error.
        /// </summary>
        private static bool TryParseExecutionRoutingJsonObject(string content, out JObject root, out string error)
        {
            root = null;
            error = null;
            string text = (content ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text)) return false;
            try
            {
                root = JObject.Parse(text);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            string single = TryExtractSingleJsonObject(text);
            // When no single object can be extracted, the error from the whole-text parse is kept
            // as the reason.
            if (string.IsNullOrWhiteSpace(single)) return false;
            try
            {
                root = JObject.Parse(single);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Finds the balanced object that starts at each '{' by tracking brace depth, and ignores
        /// braces inside quoted strings, including escaped quotes. A balanced span is kept only if
        /// it parses. The text is accepted only when exactly one such object is found. For example,
        /// "ok {\"a\":1} done" gives {"a":1}, while "{\"a\":1} {\"b\":2}" gives null.
        /// </summary>
        private static string TryExtractSingleJsonObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            List<string> candidates = new List<string>();
            for (int start = 0; start < text.Length; start++)
            {
                if (text[start] != '{') continue;
                int depth = 0;
                bool inString = false;
                bool escape = false;
                for (int i = start; i < text.Length; i++)
                {
                    char ch = text[i];
                    if (inString)
                    {
                        if (escape) escape = false;
                        else if (ch == '\\') escape = true;
                        else if (ch == '"') inString = false;
                        continue;
                    }
                    if (ch == '"') { inString = true; continue; }
                    if (ch == '{') { depth++; continue; }
                    if (ch != '}') continue;
                    depth--;
                    if (depth != 0) continue;
                    string candidate = text.Substring(start, i - start + 1);
                    // A balanced span that fails to parse is dropped, but scanning still continues
                    // after it.
                    try { JObject.Parse(candidate); candidates.Add(candidate); } catch { }
                    // Setting start to the closing brace, followed by the loop increment, resumes
                    // scanning after the candidate, so objects nested inside it are not counted
                    // again. If a '{' never balances, the inner loop ends without this jump and
                    // the scan moves on to the next '{'.
                    start = i;
                    break;
                }
            }
            return candidates.Count == 1 ? candidates[0] : null;
        }

        /// <summary>
        /// The system message joins prompt blocks with live values in a fixed order: the role label
        /// (Administration or Development), the compact existing objects (an empty object when
        /// null), and whether implicit object creation is prohibited. The group catalog, target
        /// catalog and read-section catalog follow. The user message is compact JSON with the
        /// current prompt, which is an empty string for a null entry or prompt.
        /// </summary>
        private List<AIMessage> BuildDevelopmentExecutionRouteMessages(AIPanelHistoryEntry entry, JObject compactExistingObjects)
        {
            StringBuilder system = new StringBuilder();
            system.Append(AI_SystemPrompts.GetDynamic("S03_EXECUTION_ROUTING_SYSTEM_BLOCK_01"));
            system.AppendLine(AI_SystemPrompts.GetDynamic("S03_EXECUTION_ROUTING_SYSTEM_FRAGMENT_02")
                + ((entry != null && entry.Role == AIRoleGroup.Administration) ? "Administration" : "Development")
                + AI_SystemPrompts.GetDynamic("S03_EXECUTION_ROUTING_SYSTEM_FRAGMENT_01"));
            system.Append(AI_SystemPrompts.GetDynamic("S03_EXECUTION_ROUTING_SYSTEM_BLOCK_02"));
            system.AppendLine((compactExistingObjects ?? new JObject()).ToString(Formatting.None));
            system.Append(AI_SystemPrompts.GetDynamic("S03_EXECUTION_ROUTING_SYSTEM_BLOCK_03"));
            system.AppendLine(AI_SystemPrompts.GetDynamic("S03_EXECUTION_ROUTING_SYSTEM_FRAGMENT_04")
                + (controller.Workspace.ProhibitImplicitObjectCreation ? "prohibited" : "allowed")
                + AI_SystemPrompts.GetDynamic("S03_EXECUTION_ROUTING_SYSTEM_FRAGMENT_03"));
            system.Append(AI_SystemPrompts.GetDynamic("S03_EXECUTION_ROUTING_SYSTEM_BLOCK_04"));
            system.AppendLine(AI_SystemPrompts.GetDynamic("S03_EXECUTION_ROUTING_SYSTEM_FRAGMENT_05")
                + BuildCommonExecutionGroupCatalogProjection().ToString(Formatting.None));
            system.AppendLine(AI_SystemPrompts.GetDynamic("S03_EXECUTION_ROUTING_SYSTEM_FRAGMENT_06")
                + BuildCommonExecutionTargetCatalogProjection().ToString(Formatting.None));
            system.AppendLine(AI_SystemPrompts.GetDynamic("S03_EXECUTION_ROUTING_SYSTEM_FRAGMENT_07")
                + new JArray(AIExecutionModelReadSectionCatalog.GetAll()).ToString(Formatting.None));
            system.Append(AI_SystemPrompts.GetDynamic("S03_EXECUTION_ROUTING_SYSTEM_BLOCK_05"));
            JObject currentMessage = new JObject
            {
                ["current_request"] = entry == null ? string.Empty : entry.Prompt ?? string.Empty
            };
            JArray currentMaterials = BuildExecutionRoutingMaterialProjection(entry);
            // The materials key is added only when there are materials, so the model sees no empty
            // array.
            if (currentMaterials.Count > 0) currentMessage["current_materials_compact"] = currentMaterials;
            return new List<AIMessage>
            {
                new AIMessage { Role = "system", Content = system.ToString() },
                new AIMessage { Role = "user", Content = currentMessage.ToString(Formatting.None) }
            };
        }

        private static JArray BuildCommonExecutionGroupCatalogProjection()
        {
            return new JArray(AIExecutionGroupCatalog.GetAll().Select(item => new JObject
            {
                ["group_id"] = item.GroupId,
                ["name"] = item.DisplayName,
                ["order"] = item.Order
            }));
        }

        /// <summary>
        /// Projects each target kind for the prompt, using JSON null where an optional value is
        /// absent. formula_ident_mode is "target" when the runtime supports formula identifiers for
        /// the kind. Otherwise it is "none" when a GnType is set or the kind starts with
        /// "VersionParameter.", and "object_identity" for everything else. So "VersionParameter.X"
        /// without formula support and without a GnType gives "none".
        /// </summary>
        private static JArray BuildCommonExecutionTargetCatalogProjection()
        {
            return new JArray(AIExecutionTargetCatalog.GetAll().Select(item => new JObject
            {
                ["target_kind"] = item.TargetKind,
                ["description"] = item.Description,
                ["default_group"] = item.DefaultGroupId,
                ["identity_mode"] = item.IdentityMode,
                ["gn_type"] = item.GnType.HasValue
                    ? (JToken)new JValue((long)item.GnType.Value)
                    : JValue.CreateNull(),
                ["formula_ident_mode"] = AICommonExecutionRuntime.TargetSupportsFormulaIdent(item.TargetKind)
                    ? "target"
                    : item.GnType.HasValue || item.TargetKind.StartsWith("VersionParameter.", StringComparison.OrdinalIgnoreCase)
                        ? "none"
                        : "object_identity",
                ["read_section_hints"] = new JArray(item.ReadSectionHints ?? new List<string>()),
                ["parent_required"] = item.ParentRequired.HasValue ? new JValue(item.ParentRequired.Value) : JValue.CreateNull(),
                ["allowed_parent_target_kinds"] = new JArray(item.AllowedParentTargetKinds ?? new List<string>()),
                ["allowed_parent_gn_types"] = new JArray(item.AllowedParentGnTypes ?? new List<int>()),
                ["parent_rule"] = string.IsNullOrWhiteSpace(item.ParentRule) ? (JToken)JValue.CreateNull() : new JValue(item.ParentRule),
                ["target_kind_actions"] = new JObject((item.TargetKindActions ?? new List<AIExecutionTargetKindActionDefinition>())
                    .Where(action => action != null && !string.IsNullOrWhiteSpace(action.Action))
                    .Select(action => new JProperty(action.Action, action.Description ?? string.Empty)))
            }));
        }

        /// <summary>
        /// Builds the stage list for a design run. It starts with two fixed stages, task_definition
        /// and design_completion, then adds one stage per manifest group that has targets, sorted
        /// by catalog Order. A group missing from the catalog sorts last and uses its GroupId as
        /// its name. Every stage allows no mutation and has no completion criteria.
        /// </summary>
        private static List<AIHighLevelTaskStageDefinition> BuildDesignCommonExecutionStages(AIExecutionManifest manifest)
        {
            List<AIHighLevelTaskStageDefinition> stages = new List<AIHighLevelTaskStageDefinition>
            {
                new AIHighLevelTaskStageDefinition
                {
                    StageId = "task_definition",
                    StageName = "Проектирование структуры модели",
                    AllowNoMutation = true,
                    RequiredCompletionCriteria = new List<string>()
                },
                new AIHighLevelTaskStageDefinition
                {
                    StageId = "design_completion",
                    StageName = "Завершение проектирования объектов",
                    AllowNoMutation = true,
                    RequiredCompletionCriteria = new List<string>()
                }
            };

            // A null manifest or a null group list leaves only the two fixed stages, numbered 1
            // and 2 with a count of 2.
            foreach (AIExecutionGroupManifest group in (manifest == null ? new List<AIExecutionGroupManifest>() : manifest.Groups ?? new List<AIExecutionGroupManifest>())
                .Where(item => item != null && item.Targets != null && item.Targets.Count > 0)
                .OrderBy(item =>
                {
                    AIExecutionGroupDefinition definition = AIExecutionGroupCatalog.Get(item.GroupId);
                    return definition == null ? int.MaxValue : definition.Order;
                }))
            {
                AIExecutionGroupDefinition definition = AIExecutionGroupCatalog.Get(group.GroupId);
                stages.Add(new AIHighLevelTaskStageDefinition
                {
                    StageId = group.GroupId,
                    StageName = definition == null ? group.GroupId : definition.DisplayName,
                    AllowNoMutation = true,
                    RequiredCompletionCriteria = new List<string>()
                });
            }

            // Numbering runs after all stages are added, so StageCount is the final total. Two
            // groups give four stages numbered 1 to 4, each with StageCount 4.
            int stageCount = stages.Count;
            for (int i = 0; i < stageCount; i++)
            {
                stages[i].StageIndex = i + 1;
                stages[i].StageCount = stageCount;
            }

            return stages;
        }

        /// <summary>
        /// Projects object types for the prompt and skips null entries and those with a blank type.
        /// Semantic actions are sorted case-insensitively. Planned-object actions are limited to
        /// create, reuse, edit and delete, with duplicates removed ignoring case, and sorted.
        /// container_type is written only when an owner type exists.
        /// </summary>
        private static JArray BuildExecutionObjectTypeCatalogProjection(AIExecutionObjectTypeCatalog catalog)
        {
            JArray result = new JArray();
            foreach (AIExecutionObjectTypeDescriptor item in (catalog == null ? new List<AIExecutionObjectTypeDescriptor>() : catalog.ObjectTypes ?? new List<AIExecutionObjectTypeDescriptor>()))
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Type)) continue;
                JObject row = new JObject
                {
                    ["type"] = item.Type,
                    ["name"] = CompactObjectTypeDisplayName(item.Name, item.Type),
                    ["design_level"] = item.DesignLevel,
                    ["planned_object_allowed"] = item.PlannedObjectAllowed,
                    ["actions"] = new JArray((item.SemanticActions ?? new List<string>()).OrderBy(value => value, StringComparer.OrdinalIgnoreCase)),
                    ["planned_object_actions"] = new JArray((item.PlannedObjectActions ?? new List<string>())
                        .Where(value => new[] { "create", "reuse", "edit", "delete" }.Contains(value, StringComparer.OrdinalIgnoreCase))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
                };
                if (!string.IsNullOrWhiteSpace(item.OwnerType)) row["container_type"] = item.OwnerType;
                result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Trims the name and strips a trailing "[]" together with surrounding whitespace. It falls
        /// back when the name is blank or nothing is left. For example, "Rows [ ]" gives "Rows",
        /// and "[]" gives the fallback.
        /// </summary>
        private static string CompactObjectTypeDisplayName(string name, string fallback)
        {
            string result = string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
            if (string.IsNullOrWhiteSpace(result)) return fallback;
            result = System.Text.RegularExpressions.Regex.Replace(
                result,
                "\\s*\\[\\s*\\]\\s*$",
                string.Empty).Trim();
            return string.IsNullOrWhiteSpace(result) ? fallback : result;
        }

        /// <summary>
        /// Collects the target kinds of the design completion stages that the state marks as
        /// required. Stages are visited in catalog order, and a kind that appears in several stages
        /// keeps the definition from the last one visited. Output is sorted by kind, and
        /// completion_stages lists only required stages. A null state or null RequiredStages
        /// produces an empty array.
        /// </summary>
        private static JArray BuildDesignCompletionObjectCatalogProjection(
            AIExecutionObjectTypeCatalog catalog,
            AIHighLevelTaskState state)
        {
            HashSet<string> required = new HashSet<string>(
                (state == null || state.RequiredStages == null)
                    ? Enumerable.Empty<string>()
                    : state.RequiredStages,
                StringComparer.OrdinalIgnoreCase);
            Dictionary<string, AIExecutionTargetDefinition> result =
                new Dictionary<string, AIExecutionTargetDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (string stage in AIDesignCompletionStageCatalog.GetAll())
            {
                if (!required.Contains(stage)) continue;
                foreach (AIExecutionTargetDefinition target
                    in AIExecutionTargetCatalog.GetForDesignCompletionStage(stage))
                {
                    if (target == null || string.IsNullOrWhiteSpace(target.TargetKind)) continue;
                    result[target.TargetKind] = target;
                }
            }

            return new JArray(result.Values.OrderBy(item => item.TargetKind, StringComparer.OrdinalIgnoreCase).Select(item => new JObject
            {
                ["target_kind"] = item.TargetKind,
                ["description"] = item.Description,
                ["identity_mode"] = item.IdentityMode,
                ["parent_required"] = item.ParentRequired.HasValue ? new JValue(item.ParentRequired.Value) : JValue.CreateNull(),
                ["allowed_parent_target_kinds"] = new JArray(item.AllowedParentTargetKinds ?? new List<string>()),
                ["allowed_parent_gn_types"] = new JArray(item.AllowedParentGnTypes ?? new List<int>()),
                ["parent_rule"] = string.IsNullOrWhiteSpace(item.ParentRule) ? (JToken)JValue.CreateNull() : new JValue(item.ParentRule),
                ["target_kind_actions"] = new JObject((item.TargetKindActions ?? new List<AIExecutionTargetKindActionDefinition>())
                    .Where(action => action != null && !string.IsNullOrWhiteSpace(action.Action))
                    .Select(action => new JProperty(action.Action, action.Description ?? string.Empty))),
                ["reference_only"] = AIExecutionTargetCatalog.IsDesignReferenceOnlyTargetKind(item.TargetKind),
                ["completion_stages"] = new JArray((item.DesignCompletionStages ?? new List<string>())
                    .Where(required.Contains)
                    .OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
            }));
        }
    }
}
