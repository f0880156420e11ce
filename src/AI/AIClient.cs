/*
 * Sends chat-completion requests to an OpenAI-style HTTP endpoint chosen by the active LLM profile
 * or the configuration. It also runs the model's tool calls in a loop until the model stops
 * calling tools, confirms a workflow stage or task, or runs out of rounds. Tool lists for the
 * model are filtered from the tool registry by role group, while web_fetch is built and served
 * here. Each send resolves the endpoint and key, builds a JSON body, retries on network failure,
 * then reads an SSE stream or a single JSON reply into a WireCompletion. A shared lock covers the
 * profile, the usage counter opened by BeginRequestUsage and closed by EndRequestUsage, and the
 * executed tool call list, which technical snapshot and log files read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Клиент OpenAI-совместимого сервера chat completions: POST BaseUrl/ApiUrl активного профиля LLM,
    /// ключ из переменной окружения профиля, потоковый (SSE) или обычный ответ, цикл вызова
    /// прикладных инструментов из AIToolRegistry.
    /// </summary>
    public sealed class AIClient : IDisposable
    {
        /// <summary>
        /// Default max_tokens sent when a request sets none and token minimization is off; it is
        /// also quoted in the failure text when the model stops with finish_reason=length.
        /// </summary>
        private const int MaximumGenerationTokens = 32768;

        /// <summary>
        /// Tool name groups combined by the Create*Tools methods; a name becomes a tool only if the
        /// registry holds a definition with that name, matched without regard to case.
        /// </summary>
        private static readonly string[] KnowledgeToolNames =
        {
            "kb_search", "kb_get_chunk", "kb_get_document", "kb_get_contents", "kb_get_action", "kb_get_concept_catalog", "kb_get_materials"
        };

        private static readonly string[] HistoryToolNames =
        {
            "topic_history_search", "topic_history_get_request", "topic_history_get_material"
        };

        private static readonly string[] MaterialToolNames =
        {
            "context_get_execution_material_contract", "context_get_material_chunk"
        };

        private static readonly string[] ModelReadToolNames =
        {
            "model_get_context", "model_search_objects", "model_get_object", "model_get_children", "model_get_dictionary_values",
            "model_get_selection_rule_reference", "model_get_measures", "model_get_all_measure_identifiers", "model_get_version_parameters"
        };

        private static readonly string[] OperationReadToolNames =
        {
            "model_list_direct_operations", "model_list_operations", "model_get_operation_schema", "model_get_operation_input",
            "model_get_validation_candidates", "model_get_scope_plan_fragment"
        };

        /// <summary>
        /// Tools that change the model or close a stage or task; CreateAvailableTools adds them
        /// only for roles that may change the model and only when includeMutationTools is true.
        /// </summary>
        private static readonly string[] MutationToolNames =
        {
            "model_prepare_operation", "model_prepare_operations_batch", "model_prepare_operations_group", "model_complete_stage", "model_complete_task"
        };

        /// <summary>
        /// Names are taken from AIUserDataOperations constants, so this group follows whatever
        /// codes that class defines.
        /// </summary>
        private static readonly string[] UserDataToolNames =
        {
            AIUserDataOperations.ListMeasuresCode, AIUserDataOperations.DescribeMeasuresCode, AIUserDataOperations.FillCode,
            AIUserDataOperations.ValidateCode, AIUserDataOperations.ReadCode
        };

        private readonly AIClientConfig config;
        private readonly AIToolRegistry registry;
        private readonly HttpClient httpClient;
        /// <summary>
        /// Lock object taken around reads and writes of the profile, the usage counter, the
        /// executed tool call list, the dialogue exchange fields and log file appends.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Null until ApplyLLMProfile runs; while null, the model, URLs and key variable come from
        /// config instead.
        /// </summary>
        private LLMProfile profile;
        /// <summary>
        /// User's thinking switch; starts from config and is replaced by the profile's
        /// EnableThinking in ApplyLLMProfile and by SetThinkingPreference.
        /// </summary>
        private bool thinkingPreference;
        /// <summary>
        /// Counter that RecordResponse adds token usage to; null outside a
        /// BeginRequestUsage/EndRequestUsage pair, and then usage is not summed anywhere.
        /// </summary>
        private AIRequestUsageCounter activeUsage;
        /// <summary>
        /// Executed tool calls of the current request across all tool loops; BeginRequestUsage
        /// replaces it with a new list.
        /// </summary>
        private List<AIExecutedToolCall> requestToolCalls = new List<AIExecutedToolCall>();
        /// <summary>
        /// Exchanges of the request named by dialogueRequestId; SaveSystemAiDialogueExchange clears
        /// them when a different id arrives.
        /// </summary>
        private readonly List<JObject> dialogueExchanges = new List<JObject>();
        private string dialogueRequestId;

        public AIClient(AIClientConfig config, AIToolRegistry registry)
        {
            this.config = config ?? new AIClientConfig();
            this.registry = registry;
            // A null config gives defaults, and a non-positive TimeoutSeconds falls back to 600
            // seconds for the single HttpClient used by both chat calls and web_fetch.
            httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(this.config.TimeoutSeconds > 0 ? this.config.TimeoutSeconds : 600) };
            thinkingPreference = this.config.EnableThinkingMode;
        }

        public string ActiveLLMProfileName
        {
            get { lock (sync) return profile == null ? null : profile.Name; }
        }

        public string DefaultModel
        {
            get
            {
                // The profile's model wins unless blank; otherwise config.DefaultModel is used,
                // also when no profile has been applied.
                lock (sync)
                    return profile != null && !string.IsNullOrWhiteSpace(profile.Model) ? profile.Model : config.DefaultModel;
            }
        }

        public bool TokenMinimizationEnabled
        {
            get { lock (sync) return profile != null && profile.MinimizeTokens; }
        }

        /// <summary>
        /// Thinking is on when the configuration allows it, the profile does not minimize tokens and
        /// the user has not switched it off.
        /// </summary>
        public bool ThinkingEnabled
        {
            // Example: a profile with MinimizeTokens true turns thinking off even when the user
            // switched it on, without changing thinkingPreference, so clearing MinimizeTokens
            // brings it back.
            get { return config.EnableThinkingMode && !TokenMinimizationEnabled && thinkingPreference; }
        }

        public string LowReasoningEffortIfSupported
        {
            // Value a caller can pass as ReasoningEffort; null while thinking is off, which
            // BuildBody treats as no reasoning_effort field.
            get { return ThinkingEnabled ? "low" : null; }
        }

        public string LongTaskStateDirectory
        {
            get { return config.LongTaskStateDirectory; }
        }

        public void ApplyLLMProfile(LLMProfile llmProfile)
        {
            if (llmProfile == null) throw new ArgumentNullException(nameof(llmProfile));
            lock (sync)
            {
                // The stored profile is the result of Clone, not the passed object, and applying a
                // profile resets the thinking switch to that profile's EnableThinking.
                profile = llmProfile.Clone();
                thinkingPreference = profile.EnableThinking;
            }
        }

        public void SetThinkingPreference(bool enabled)
        {
            lock (sync)
            {
                thinkingPreference = enabled;
                // The choice is written into the stored profile as well, so its EnableThinking
                // agrees with the switch.
                if (profile != null) profile.EnableThinking = enabled;
            }
        }

        public AIRequestUsageCounter BeginRequestUsage()
        {
            var counter = new AIRequestUsageCounter();
            lock (sync)
            {
                // Installing a new counter and a new tool call list marks the start of a user
                // request; calls from an earlier request no longer appear in recovery or
                // snapshots.
                activeUsage = counter;
                requestToolCalls = new List<AIExecutedToolCall>();
            }
            return counter;
        }

        public void EndRequestUsage(AIRequestUsageCounter counter)
        {
            if (counter == null) return;
            lock (sync)
            {
                // The completion time is set only once, so ending the same counter twice keeps the
                // first time.
                if (!counter.CompletedAtUtc.HasValue) counter.CompletedAtUtc = DateTime.UtcNow;
                // Only the counter that is still active is detached; ending an older counter after
                // a newer BeginRequestUsage leaves the newer one collecting usage.
                if (ReferenceEquals(activeUsage, counter)) activeUsage = null;
            }
        }

        /// <summary>
        /// The tool calls already run in the current request, for recovery after a stop or failure.
        /// </summary>
        public List<AIExecutedToolCall> GetTechnicalExecutedToolCallsForRecovery()
        {
            // A copy is returned so the caller can read it while tool loops keep adding to the
            // live list.
            lock (sync) return requestToolCalls.ToList();
        }

        #region Tool sets

        public List<AIToolDefinition> CreateAvailableTools(AIRoleGroup role, bool includeMutationTools)
        {
            // Every role gets knowledge, history and material tools; model read tools need a
            // reading role, operation tools an editing or administration role, and user data tools
            // whatever AIUserDataOperations.CanWorkWithData allows.
            var names = new List<string>(KnowledgeToolNames);
            names.AddRange(HistoryToolNames);
            names.AddRange(MaterialToolNames);
            if (CanReadModel(role)) names.AddRange(ModelReadToolNames);
            if (CanChangeModel(role))
            {
                names.AddRange(OperationReadToolNames);
                if (includeMutationTools) names.AddRange(MutationToolNames);
            }
            if (AIUserDataOperations.CanWorkWithData(role)) names.AddRange(UserDataToolNames);
            // A name listed twice yields no extra tool, since SelectTools keeps registry
            // definitions whose name is in a set.
            return SelectTools(names);
        }

        public List<AIToolDefinition> CreateInformationReadTools(AIRoleGroup role)
        {
            var names = new List<string>(KnowledgeToolNames);
            names.AddRange(HistoryToolNames);
            names.AddRange(MaterialToolNames);
            if (CanReadModel(role)) names.AddRange(ModelReadToolNames);
            return SelectTools(names);
        }

        public List<AIToolDefinition> CreateInformationStateReadTools(AIRoleGroup role)
        {
            // Only model read tools, and an empty list for roles that cannot read the model.
            return CanReadModel(role) ? SelectTools(ModelReadToolNames) : new List<AIToolDefinition>();
        }

        public List<AIToolDefinition> CreateTaskDefinitionTools(AIRoleGroup role)
        {
            var names = new List<string>(KnowledgeToolNames);
            names.AddRange(HistoryToolNames);
            names.AddRange(MaterialToolNames);
            if (CanReadModel(role)) names.AddRange(ModelReadToolNames);
            // The stage completion tool is added for every role, so even a role without model
            // access can end the task definition stage.
            names.Add("model_complete_stage");
            return SelectTools(names);
        }

        public List<AIToolDefinition> CreateReadOnlyDesignTools(AIRoleGroup role)
        {
            var names = new List<string>(KnowledgeToolNames);
            names.AddRange(HistoryToolNames);
            names.AddRange(MaterialToolNames);
            if (CanReadModel(role)) names.AddRange(ModelReadToolNames);
            // Editing roles may look up operations and their schemas here, but no preparing tool
            // is offered.
            if (CanChangeModel(role)) names.AddRange(new[] { "model_list_operations", "model_get_operation_schema" });
            names.Add("model_complete_stage");
            names.Add("model_complete_task");
            return SelectTools(names);
        }

        public List<AIToolDefinition> CreateExecutionRoutingTools(bool includeMaterialTools)
        {
            // Routing sees only knowledge tools plus object search and lookup, whatever the role.
            var names = new List<string>(KnowledgeToolNames) { "model_search_objects", "model_get_object" };
            if (includeMaterialTools) names.AddRange(MaterialToolNames);
            return SelectTools(names);
        }

        public List<AIToolDefinition> CreateCommonExecutionReadTools(string groupId, IEnumerable<string> targetKinds)
        {
            // Model read tools plus the operation list and schema.
            var names = new List<string>(ModelReadToolNames) { "model_list_operations", "model_get_operation_schema" };
            return SelectTools(names);
        }

        public List<AIToolDefinition> CreateCommonExecutionMaterialTools()
        {
            return SelectTools(MaterialToolNames);
        }

        /// <summary>
        /// web_fetch is run by the add-in itself. Without it (EnableWebFetchTool off) the list is empty.
        /// </summary>
        public List<AIToolDefinition> CreateWebInformationTools()
        {
            var tools = new List<AIToolDefinition>();
            // web_fetch is built here instead of taken from the registry, and the tool loop runs
            // it through WebFetchAsync.
            if (config.EnableWebFetchTool) tools.Add(CreateWebFetchDefinition());
            return tools;
        }

        private static bool CanReadModel(AIRoleGroup role)
        {
            // Roles outside these three get no model read tools from any set.
            return role == AIRoleGroup.Information || role == AIRoleGroup.Editing || role == AIRoleGroup.Administration;
        }

        private static bool CanChangeModel(AIRoleGroup role)
        {
            return role == AIRoleGroup.Editing || role == AIRoleGroup.Administration;
        }

        private List<AIToolDefinition> SelectTools(IEnumerable<string> names)
        {
            // With no registry every registry-based set is empty, so only web_fetch from
            // CreateWebInformationTools can still be offered.
            if (registry == null) return new List<AIToolDefinition>();
            var wanted = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            // The result keeps registry order, not the order of the names; definitions without a
            // Function are skipped.
            return registry.GetDefinitions()
                .Where(definition => definition != null && definition.Function != null && wanted.Contains(definition.Function.Name))
                .ToList();
        }

        private static AIToolDefinition CreateWebFetchDefinition()
        {
            // JSON schema with one required string argument, url, in the shape BuildBody sends as
            // function parameters.
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "web_fetch",
                    Description = "Загрузить страницу по URL (http/https) и вернуть ее текст.",
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>
                        {
                            ["url"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Адрес страницы." }
                        },
                        ["required"] = new[] { "url" }
                    }
                }
            };
        }

        #endregion

        #region Requests

        /// <summary>
        /// One request without a tool loop.
        /// </summary>
        public async Task<AIChatResponse> SendChatRequestAsync(AIChatRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Messages are reduced to role and content; a returned tool call is not run and does
            // not appear in the response, which carries only content and reasoning.
            var completion = await SendCompletionAsync(request, BuildWireMessages(request.Messages), cancellationToken).ConfigureAwait(false);
            return completion.ToResponse();
        }

        /// <summary>
        /// Sends the request and runs the tools the model calls until it answers without tool calls,
        /// confirms the stage or task (WorkflowCompletionMode "stage"/"task") or MaxToolRounds is used up.
        /// toolTrace receives "[TOOL] name" before and "[TOOL-RESULT] json" after each call.
        /// </summary>
        public async Task<AIAdvancedChatResult> SendChatRequestWithToolsAsync(AIChatRequest request, Action<string> toolTrace, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            JArray messages = BuildWireMessages(request.Messages);
            // Names offered in this request; a call to any other name is answered with an error
            // result instead of being run, even if the registry knows it.
            var offered = new HashSet<string>(
                (request.Tools ?? new List<AIToolDefinition>()).Where(t => t != null && t.Function != null).Select(t => t.Function.Name),
                StringComparer.OrdinalIgnoreCase);
            // Only "stage" or "task", in any case, lets a successful completion tool end the loop;
            // any other value leaves a plain answer or the round limit as the only ends.
            string mode = (request.WorkflowCompletionMode ?? string.Empty).Trim();
            // Cap on tool calls in this loop; it counts every recorded call, rejected ones
            // included.
            int? informationLimit = request.CommonExecutionInformationToolCallLimit;
            var executed = new List<AIExecutedToolCall>();
            var result = new AIAdvancedChatResult { ExecutedToolCalls = executed };
            // A non-positive MaxToolRounds still allows one round.
            int maxRounds = config.MaxToolRounds > 0 ? config.MaxToolRounds : 1;
            int round = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                round++;
                var completion = await SendCompletionAsync(request, messages, cancellationToken).ConfigureAwait(false);
                // Result fields are overwritten each round, so after return they describe the last
                // answer.
                result.FinalResponse = completion.ToResponse();
                result.RoundCount = round;
                result.Content = completion.Content;
                result.ReasoningContent = completion.ReasoningContent;

                // Checked before looking at tool calls, so a truncated answer ends the loop as a
                // failure even if it contains tool calls.
                if (string.Equals(completion.FinishReason, "length", StringComparison.OrdinalIgnoreCase))
                {
                    result.TerminalFailure = true;
                    result.FailureReason = "LLM прервала генерацию (finish_reason=length). " + (TokenMinimizationEnabled
                        ? "АЭТ не передавал max_tokens: ограничение задано сервером/моделью."
                        : "Достигнут верхний предел генерации " + MaximumGenerationTokens + " токенов.");
                    return result;
                }

                // A round with no tool calls is the normal end, even when the mode expects a
                // completion tool.
                if (completion.ToolCalls.Count == 0) return result;

                // The assistant turn with its tool_calls must precede the tool messages, since
                // each tool message refers back to a call id listed here.
                var assistant = new JObject { ["role"] = "assistant", ["content"] = completion.Content };
                // reasoning_content is echoed back only while thinking is on, so with thinking off
                // the server gets no earlier reasoning.
                if (!string.IsNullOrEmpty(completion.ReasoningContent) && ThinkingEnabled) assistant["reasoning_content"] = completion.ReasoningContent;
                assistant["tool_calls"] = new JArray(completion.ToolCalls.Select(call => new JObject
                {
                    ["id"] = call.Id,
                    ["type"] = "function",
                    ["function"] = new JObject { ["name"] = call.Name, ["arguments"] = call.Arguments ?? string.Empty }
                }));
                messages.Add(assistant);

                bool completed = false;
                foreach (var call in completion.ToolCalls)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    toolTrace?.Invoke("[TOOL] " + call.Name);
                    string toolResult;
                    // Checks run in this order: not offered, limit reached, web_fetch, no
                    // registry, then the registry; the first that matches produces the result.
                    if (!offered.Contains(call.Name ?? string.Empty))
                    {
                        toolResult = AIToolRegistry.SerializeError("Инструмент не предоставлен в этом запросе: " + call.Name);
                    }
                    else if (informationLimit.HasValue && executed.Count >= informationLimit.Value)
                    {
                        // Example: limit 2 and three offered calls in one answer: the first two
                        // run, and the third gets this error because executed.Count is already 2.
                        toolResult = AIToolRegistry.SerializeError("Исчерпан лимит информационных вызовов инструментов: " + informationLimit.Value + ".");
                    }
                    else if (string.Equals(call.Name, "web_fetch", StringComparison.OrdinalIgnoreCase))
                    {
                        // web_fetch is served here even when the registry also has a tool of that
                        // name, as long as it was offered.
                        toolResult = await WebFetchAsync(call.Arguments, cancellationToken).ConfigureAwait(false);
                    }
                    else if (registry == null)
                    {
                        toolResult = AIToolRegistry.SerializeError("Реестр инструментов не подключен.");
                    }
                    else
                    {
                        // The registry receives the raw arguments string and the trace callback.
                        toolResult = await registry.ExecuteAsync(call.Name, call.Arguments, toolTrace, cancellationToken).ConfigureAwait(false);
                    }
                    toolTrace?.Invoke("[TOOL-RESULT] " + toolResult);

                    // Sequence is 1-based across the whole loop, not per round; e.g. two calls in
                    // round 1 and one in round 2 get 1, 2 and 3.
                    var executedCall = new AIExecutedToolCall
                    {
                        Id = call.Id,
                        Name = call.Name,
                        ArgumentsJson = call.Arguments,
                        ResultJson = toolResult,
                        Round = round,
                        Sequence = executed.Count + 1
                    };
                    executed.Add(executedCall);
                    // Also recorded in the request-wide list, so recovery and snapshots see calls
                    // from this loop before it returns.
                    lock (sync) requestToolCalls.Add(executedCall);
                    // Every call gets a tool message, rejected ones included, so the next request
                    // answers each tool_call_id the assistant turn listed.
                    messages.Add(new JObject { ["role"] = "tool", ["tool_call_id"] = call.Id, ["content"] = toolResult ?? string.Empty });

                    // A result counts as successful only when it parses as a JSON object with
                    // success true; anything else, including unparsable text, completes nothing.
                    if (IsSuccessfulResult(toolResult))
                    {
                        // Completion does not break the loop over calls: the remaining calls of
                        // the same answer still run before returning.
                        if (string.Equals(mode, "stage", StringComparison.OrdinalIgnoreCase) && string.Equals(call.Name, "model_complete_stage", StringComparison.OrdinalIgnoreCase))
                        {
                            result.StageCompleted = true;
                            completed = true;
                        }
                        else if (string.Equals(mode, "task", StringComparison.OrdinalIgnoreCase) && string.Equals(call.Name, "model_complete_task", StringComparison.OrdinalIgnoreCase))
                        {
                            result.StageCompleted = true;
                            result.TaskCompleted = true;
                            completed = true;
                        }
                    }
                }

                // Completion is checked before the round limit, so a completing call in the last
                // allowed round ends in success.
                if (completed) return result;
                // Example: MaxToolRounds 3 and rounds 1 to 3 all call tools without completing;
                // after round 3 the loop fails without a fourth request.
                if (round >= maxRounds)
                {
                    result.TerminalFailure = true;
                    result.FailureReason = "Превышено максимальное число раундов вызова инструментов (" + maxRounds + ").";
                    result.Content = result.FailureReason;
                    return result;
                }
            }
        }

        /// <summary>
        /// One probe request to the active profile. True when the server answered with a choice.
        /// </summary>
        public async Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // A minimal one-message request on the default model; stream is forced off below so
            // the answer is one JSON body.
            var request = new AIChatRequest
            {
                Model = DefaultModel,
                Messages = new List<AIMessage> { new AIMessage { Role = "user", Content = "ping" } }
            };
            // Network failures get the same retries as other calls; HTTP error statuses and a
            // missing key throw instead of returning false.
            var completion = await SendCompletionAsync(request, BuildWireMessages(request.Messages), cancellationToken, false).ConfigureAwait(false);
            return completion.HasChoice;
        }

        private static JArray BuildWireMessages(IEnumerable<AIMessage> messages)
        {
            var array = new JArray();
            foreach (var message in messages ?? Enumerable.Empty<AIMessage>())
            {
                if (message == null) continue;
                // Null messages are skipped, a null role becomes "user" and null content an empty
                // string.
                array.Add(new JObject { ["role"] = message.Role ?? "user", ["content"] = message.Content ?? string.Empty });
            }
            return array;
        }

        private JObject BuildBody(AIChatRequest request, JArray messages, bool stream)
        {
            var body = new JObject
            {
                ["model"] = string.IsNullOrWhiteSpace(request.Model) ? DefaultModel : request.Model,
                ["messages"] = messages
            };
            if (request.Temperature != null) body["temperature"] = request.Temperature;
            // An explicit MaxTokens always wins; otherwise 32768 is sent unless the profile
            // minimizes tokens, in which case no limit field is sent.
            if (request.MaxTokens.HasValue) body["max_tokens"] = request.MaxTokens.Value;
            else if (!TokenMinimizationEnabled) body["max_tokens"] = MaximumGenerationTokens;
            if (!string.IsNullOrWhiteSpace(request.ReasoningEffort)) body["reasoning_effort"] = request.ReasoningEffort;
            // Thinking is requested through a thinking object, separate from reasoning_effort,
            // which depends only on the request.
            if (ThinkingEnabled) body["thinking"] = new JObject { ["type"] = "enabled" };
            // Tool definitions without Function are dropped; null parameters become an empty
            // object schema and other parameter objects are serialized with JToken.FromObject.
            if (request.Tools != null && request.Tools.Count > 0)
            {
                body["tools"] = new JArray(request.Tools.Where(t => t != null && t.Function != null).Select(t => new JObject
                {
                    ["type"] = "function",
                    ["function"] = new JObject
                    {
                        ["name"] = t.Function.Name,
                        ["description"] = t.Function.Description ?? string.Empty,
                        ["parameters"] = t.Function.Parameters == null ? new JObject { ["type"] = "object" } : JToken.FromObject(t.Function.Parameters)
                    }
                }));
            }
            // tool_choice goes only with a tool list; without tools no call can be made anyway.
            if (body["tools"] != null && !string.IsNullOrWhiteSpace(request.ToolChoice)) body["tool_choice"] = request.ToolChoice;
            // stream_options.include_usage asks for a usage chunk, so token counts can be recorded
            // for streamed answers too.
            if (stream)
            {
                body["stream"] = true;
                body["stream_options"] = new JObject { ["include_usage"] = true };
            }
            return body;
        }

        private Uri BuildEndpoint()
        {
            string baseUrl, apiUrl;
            lock (sync)
            {
                baseUrl = profile != null ? profile.BaseUrl : config.BaseUrl;
                apiUrl = profile != null ? profile.ApiUrl : config.ApiUrl;
            }
            // An empty ApiUrl defaults to the chat/completions path.
            if (string.IsNullOrWhiteSpace(apiUrl)) apiUrl = "chat/completions";
            Uri absolute;
            // An absolute http or https ApiUrl is used as is and BaseUrl is ignored, so BaseUrl
            // may then be blank.
            if (Uri.TryCreate(apiUrl.Trim(), UriKind.Absolute, out absolute) && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps)) return absolute;
            if (string.IsNullOrWhiteSpace(baseUrl)) throw new AIApiException("Не задан адрес LLM (BaseUrl) активного профиля.");
            // Slashes at the join collapse to one; e.g. a BaseUrl ending in "/v1/" and ApiUrl
            // "/chat/completions" join as ".../v1/chat/completions".
            return new Uri(baseUrl.Trim().TrimEnd('/') + "/" + apiUrl.Trim().TrimStart('/'));
        }

        /// <summary>
        /// The key comes only from the environment variable the profile names. A blank name means a
        /// server without authorization.
        /// </summary>
        private string ResolveApiKey()
        {
            string variable;
            lock (sync) variable = profile != null ? profile.ApiKeyEnvironmentVariable : config.ApiKeyEnvironmentVariable;
            // No variable name means no Authorization header is sent.
            if (string.IsNullOrWhiteSpace(variable)) return null;
            string key = LLMApiKeyResolver.Resolve(variable);
            // A named but empty variable is an error raised before any request is made, with code
            // api_key_missing.
            if (string.IsNullOrWhiteSpace(key))
                throw new AIApiException("Не задана переменная окружения с API-ключом: " + variable.Trim() + ".", "api_key_missing");
            return key;
        }

        private Task<WireCompletion> SendCompletionAsync(AIChatRequest request, JArray messages, CancellationToken cancellationToken)
        {
            // Streaming is used when either the configuration prefers it or the request asks for
            // it.
            return SendCompletionAsync(request, messages, cancellationToken, config.PreferStreamingResponses || request.Stream);
        }

        /// <summary>
        /// Network failures and timeouts (no HTTP answer) are retried up to MaxRetries times; an HTTP
        /// error status is reported at once.
        /// </summary>
        private async Task<WireCompletion> SendCompletionAsync(AIChatRequest request, JArray messages, CancellationToken cancellationToken, bool stream)
        {
            // Endpoint, key and body are prepared once, before the loop, so each retry sends the
            // identical request and a configuration error fails without any network call.
            Uri endpoint = BuildEndpoint();
            string apiKey = ResolveApiKey();
            string body = BuildBody(request, messages, stream).ToString(Formatting.None);
            // attempts counts every send including the first; e.g. MaxRetries 3 allows at most
            // three sends and 0 still allows one.
            int attempts = Math.Max(1, config.MaxRetries);
            for (int attempt = 1; ; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    using (var message = new HttpRequestMessage(HttpMethod.Post, endpoint))
                    {
                        message.Content = new StringContent(body, config.Encoding ?? Encoding.UTF8, "application/json");
                        if (!string.IsNullOrEmpty(apiKey)) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                        if (stream) message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                        // ResponseHeadersRead returns once headers arrive, so a streamed body is
                        // read line by line as it comes.
                        using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                        {
                            // The error body is read in full so CreateHttpError can pull the
                            // server's message from it.
                            if (!response.IsSuccessStatusCode)
                            {
                                string errorBody = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                throw CreateHttpError(response.StatusCode, errorBody);
                            }
                            string mediaType = response.Content.Headers.ContentType == null ? null : response.Content.Headers.ContentType.MediaType;
                            WireCompletion completion;
                            // A stream is parsed only when requested and the server answered with
                            // text/event-stream; a server that ignores stream and returns JSON is
                            // parsed as a plain body.
                            if (stream && string.Equals(mediaType, "text/event-stream", StringComparison.OrdinalIgnoreCase))
                            {
                                using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                                    completion = await ReadStreamAsync(reader, cancellationToken).ConfigureAwait(false);
                            }
                            else
                            {
                                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                completion = ParseCompletion(text);
                            }
                            // Usage and logging happen only for answers that were parsed without
                            // exceptions.
                            RecordResponse(request, completion);
                            return completion;
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation by the caller is never retried; a TaskCanceledException without
                    // caller cancellation, such as the HttpClient timeout, falls to the retry
                    // clause.
                    throw;
                }
                catch (Exception ex) when (attempt < attempts && (ex is HttpRequestException || ex is TaskCanceledException || ex is IOException))
                {
                    // No HTTP answer: the same body is sent again.
                }
            }
        }

        private static AIApiException CreateHttpError(HttpStatusCode statusCode, string body)
        {
            string message = null, code = null, type = null;
            try
            {
                // An empty or unparsable body is caught below and leaves message null; the error
                // field may be an object with message, code and type, or any other token whose
                // text becomes the message.
                var error = JObject.Parse(body ?? string.Empty)["error"];
                if (error is JObject)
                {
                    message = error.Value<string>("message");
                    code = Convert.ToString(error["code"], CultureInfo.InvariantCulture);
                    type = error.Value<string>("type");
                }
                else if (error != null) message = error.ToString();
            }
            catch (JsonException) { }
            // Example: status 429 with body {"error":{"message":"slow down"}} gives "LLM вернула
            // HTTP 429: slow down"; with no usable message the raw body, or the status name when
            // the body is null, follows the number.
            return new AIApiException(
                "LLM вернула HTTP " + (int)statusCode + ": " + (string.IsNullOrWhiteSpace(message) ? (body ?? statusCode.ToString()) : message),
                code, type, (int)statusCode, body);
        }

        private static WireCompletion ParseCompletion(string text)
        {
            JObject root;
            // Non-JSON answers are wrapped in AIApiException that keeps the raw text.
            try { root = JObject.Parse(text ?? string.Empty); }
            catch (JsonException ex) { throw new AIApiException("Ответ LLM не является JSON: " + ex.Message, rawResponseBody: text); }
            // An error field counts as a failure only when no choices are present.
            if (root["error"] != null && root["choices"] == null)
                throw new AIApiException("LLM вернула ошибку: " + (root.SelectToken("error.message") ?? root["error"]), rawResponseBody: text);

            var completion = new WireCompletion { Raw = text };
            // Only the first choice is read; further choices are ignored.
            var choice = (root["choices"] as JArray)?.OfType<JObject>().FirstOrDefault();
            if (choice != null)
            {
                completion.HasChoice = true;
                completion.FinishReason = choice.Value<string>("finish_reason");
                var message = choice["message"] as JObject;
                if (message != null)
                {
                    // TokenText keeps strings as they are and writes other tokens as compact JSON,
                    // so content given as an array or arguments given as an object still become
                    // strings.
                    completion.Content = TokenText(message["content"]);
                    completion.ReasoningContent = TokenText(message["reasoning_content"]);
                    foreach (var call in (message["tool_calls"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        completion.ToolCalls.Add(new WireToolCall
                        {
                            Id = call.Value<string>("id"),
                            Name = call.SelectToken("function.name")?.ToString(),
                            Arguments = TokenText(call.SelectToken("function.arguments"))
                        });
                    }
                }
            }
            // Usage is read even when there is no choice; missing fields leave the counts at zero.
            completion.ReadUsage(root["usage"] as JObject);
            // Calls without an id get a positional one, so the tool loop can pair results with
            // calls.
            completion.EnsureToolCallIds();
            return completion;
        }

        /// <summary>
        /// Reads "data: {...}" chunks up to "data: [DONE]". Content, reasoning and tool call
        /// arguments arrive in pieces and are joined; tool calls are matched by their index.
        /// </summary>
        private static async Task<WireCompletion> ReadStreamAsync(StreamReader reader, CancellationToken cancellationToken)
        {
            var completion = new WireCompletion();
            var content = new StringBuilder();
            var reasoning = new StringBuilder();
            var raw = new StringBuilder();
            // Sorted by index, so the final tool call list follows the server's indexes whatever
            // order the deltas came in.
            var calls = new SortedDictionary<int, WireToolCall>();
            var arguments = new Dictionary<int, StringBuilder>();
            string line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Other SSE lines, such as event names, comments or blank separators, are ignored.
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                // Text after "data:" is trimmed, so both "data:{...}" and "data: {...}" work.
                string data = line.Substring(5).Trim();
                if (data.Length == 0) continue;
                // Reading stops at [DONE]; lines after it are never read.
                if (data == "[DONE]") break;
                raw.AppendLine(data);
                JObject chunk;
                // Chunks that are not valid JSON are skipped rather than failing the whole answer.
                try { chunk = JObject.Parse(data); }
                catch (JsonException) { continue; }
                // An error chunk fails the answer at once, even after content has arrived; the
                // exception carries the raw chunks read so far.
                if (chunk["error"] != null)
                    throw new AIApiException("LLM вернула ошибку: " + (chunk.SelectToken("error.message") ?? chunk["error"]), rawResponseBody: raw.ToString());
                // Usage may come in a chunk with no choices, so it is read before the choice
                // check; later values replace earlier ones.
                completion.ReadUsage(chunk["usage"] as JObject);
                var choice = (chunk["choices"] as JArray)?.OfType<JObject>().FirstOrDefault();
                if (choice == null) continue;
                completion.HasChoice = true;
                string finish = choice.Value<string>("finish_reason");
                // The finish reason is kept from the last chunk that states one; chunks with a
                // null finish_reason do not clear it.
                if (!string.IsNullOrEmpty(finish)) completion.FinishReason = finish;
                var delta = choice["delta"] as JObject;
                if (delta == null) continue;
                content.Append(TokenText(delta["content"]));
                reasoning.Append(TokenText(delta["reasoning_content"]));
                foreach (var callDelta in (delta["tool_calls"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    // Without an index the delta starts a new call at the next count; e.g. with
                    // calls 0 and 1 known it becomes call 2.
                    int index = callDelta.Value<int?>("index") ?? calls.Count;
                    WireToolCall call;
                    if (!calls.TryGetValue(index, out call))
                    {
                        call = new WireToolCall();
                        calls[index] = call;
                        arguments[index] = new StringBuilder();
                    }
                    string id = callDelta.Value<string>("id");
                    // A later non-empty id replaces an earlier one.
                    if (!string.IsNullOrEmpty(id)) call.Id = id;
                    string name = callDelta.SelectToken("function.name")?.ToString();
                    // Name fragments are appended, so a name split over several chunks is rebuilt
                    // in order.
                    if (!string.IsNullOrEmpty(name)) call.Name = (call.Name ?? string.Empty) + name;
                    // Argument fragments are joined per index and assigned once the stream ends.
                    arguments[index].Append(TokenText(callDelta.SelectToken("function.arguments")));
                }
            }
            completion.Raw = raw.ToString();
            completion.Content = content.ToString();
            // Streamed content is never null, only possibly empty, whereas reasoning is null when
            // no piece arrived.
            completion.ReasoningContent = reasoning.Length == 0 ? null : reasoning.ToString();
            foreach (var pair in calls)
            {
                pair.Value.Arguments = arguments[pair.Key].ToString();
                completion.ToolCalls.Add(pair.Value);
            }
            completion.EnsureToolCallIds();
            return completion;
        }

        private static string TokenText(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            // Example: a JSON string "abc" yields abc without quotes, while an object {"a":1}
            // yields the text {"a":1}.
            return token.Type == JTokenType.String ? token.Value<string>() : token.ToString(Formatting.None);
        }

        private static bool IsSuccessfulResult(string resultJson)
        {
            // Null, empty or non-object results fail to parse and return false through the catch.
            try { return JObject.Parse(resultJson ?? string.Empty).Value<bool?>("success") == true; }
            catch (JsonException) { return false; }
        }

        /// <summary>
        /// Completion tokens of the last answer received.
        /// </summary>
        public long LastResponseTokens { get; private set; }

        private void RecordResponse(AIChatRequest request, WireCompletion completion)
        {
            lock (sync)
            {
                // Overwritten by each parsed answer, health checks included, and counted into the
                // active counter when a request is open.
                LastResponseTokens = completion.CompletionTokens;
                if (activeUsage != null) activeUsage.Add(completion.PromptTokens, completion.CompletionTokens, completion.TotalTokens);
            }
            // Only the response log depends on EnableLogging; the trace methods below append
            // without checking it.
            if (!config.EnableLogging) return;
            AppendLog(config.AllLlmResponsesLogFileName, new JObject
            {
                ["saved_at_utc"] = DateTime.UtcNow,
                ["request_id"] = request.DialogueRequestId,
                ["phase"] = request.DialoguePhase,
                ["round"] = request.DialogueRound,
                ["finish_reason"] = completion.FinishReason,
                ["response"] = completion.Raw
            });
        }

        /// <summary>
        /// web_fetch: GET of one http/https page; HTML is reduced to text and cut to WebFetchMaxChars.
        /// </summary>
        private async Task<string> WebFetchAsync(string argumentsJson, CancellationToken cancellationToken)
        {
            string url;
            // Missing or blank arguments are read as an empty object, which then fails the URL
            // check.
            try { url = JObject.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson).Value<string>("url"); }
            catch (JsonException ex) { return AIToolRegistry.SerializeError("Некорректный JSON arguments: " + ex.Message); }
            Uri uri;
            // Only absolute http or https addresses are fetched; relative paths, other schemes and
            // a missing url return an error result.
            if (!Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return AIToolRegistry.SerializeError("web_fetch: нужен абсолютный http/https URL.");
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // A non-positive WebToolTimeoutSeconds falls back to 20 seconds; the linked source
                // cancels on either this timeout or the caller's token.
                timeout.CancelAfter(TimeSpan.FromSeconds(config.WebToolTimeoutSeconds > 0 ? config.WebToolTimeoutSeconds : 20));
                try
                {
                    using (var response = await httpClient.GetAsync(uri, timeout.Token).ConfigureAwait(false))
                    {
                        // The body is read whatever the status, so an error page comes back as
                        // text with success false.
                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        string mediaType = response.Content.Headers.ContentType == null ? string.Empty : response.Content.Headers.ContentType.MediaType ?? string.Empty;
                        if (mediaType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Script and style blocks go first so their code does not survive as
                            // text; then every tag becomes a space, entities are decoded and
                            // whitespace runs shrink to one space.
                            text = Regex.Replace(text, "<(script|style)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", " "));
                            text = Regex.Replace(text, "\\s+", " ").Trim();
                        }
                        // The cut applies to the cleaned text; e.g. WebFetchMaxChars 1000 and a
                        // 2500-character page return the first 1000 with truncated true. Zero or
                        // less means no cut.
                        bool truncated = config.WebFetchMaxChars > 0 && text.Length > config.WebFetchMaxChars;
                        if (truncated) text = text.Substring(0, config.WebFetchMaxChars);
                        return JsonConvert.SerializeObject(new
                        {
                            success = response.IsSuccessStatusCode,
                            url = uri.ToString(),
                            status = (int)response.StatusCode,
                            truncated,
                            text
                        });
                    }
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested && (ex is HttpRequestException || ex is OperationCanceledException))
                {
                    // Reached for network errors and for the web timeout; when the caller
                    // cancelled, the exception propagates instead of becoming a result.
                    return AIToolRegistry.SerializeError("web_fetch: не удалось загрузить " + uri + ": " + ex.Message);
                }
            }
        }

        #endregion

        #region Technical files

        /// <summary>
        /// Overwrites the last technical response file with the current request state.
        /// </summary>
        public void SaveTechnicalSnapshot(JObject technicalContext, string stage, string status, string detail = null)
        {
            List<AIExecutedToolCall> calls;
            // The list is copied under the lock and serialized outside it.
            lock (sync) calls = requestToolCalls.ToList();
            // Each call replaces the whole file, so only the latest snapshot remains.
            WriteFile(config.TechnicalResponseFileName, new JObject
            {
                ["saved_at_utc"] = DateTime.UtcNow,
                ["stage"] = stage,
                ["status"] = status,
                ["detail"] = detail,
                ["technical_context"] = technicalContext == null ? null : technicalContext.DeepClone(),
                ["executed_tool_calls"] = JArray.FromObject(calls)
            }.ToString(Formatting.Indented));
        }

        /// <summary>
        /// Keeps the system AI dialogue of one user request: a new request id starts a new file.
        /// </summary>
        public void SaveSystemAiDialogueExchange(string requestId, AIChatRequest request, AIChatResponse response, int attempt, string phase)
        {
            JArray all;
            lock (sync)
            {
                // Ids are compared ordinally; a null id after a non-null one also starts over.
                if (!string.Equals(dialogueRequestId, requestId, StringComparison.Ordinal))
                {
                    dialogueExchanges.Clear();
                    dialogueRequestId = requestId;
                }
                dialogueExchanges.Add(new JObject
                {
                    ["saved_at_utc"] = DateTime.UtcNow,
                    ["request_id"] = requestId,
                    ["phase"] = phase,
                    ["attempt"] = attempt,
                    ["request"] = request == null ? null : JToken.FromObject(request),
                    ["response"] = response == null ? null : JToken.FromObject(response)
                });
                // Deep clones are taken under the lock, so the file is written outside it from a
                // stable copy.
                all = new JArray(dialogueExchanges.Select(item => item.DeepClone()));
            }
            // The file is rewritten with every exchange of the current request each time, not
            // appended to.
            WriteFile(config.TechnicalDialogueFileName, all.ToString(Formatting.Indented));
        }

        public void TraceLlmValidationFailure(string requestId, string phase, int attempt, string error)
        {
            // Appended to the response log without checking EnableLogging.
            AppendLog(config.AllLlmResponsesLogFileName, new JObject
            {
                ["saved_at_utc"] = DateTime.UtcNow,
                ["request_id"] = requestId,
                ["phase"] = phase,
                ["attempt"] = attempt,
                ["validation_error"] = error
            });
        }

        public void TraceUserData(string requestId, string stage, string status, string detail)
        {
            AppendLog(config.AllLlmResponsesLogFileName, new JObject
            {
                ["saved_at_utc"] = DateTime.UtcNow,
                ["request_id"] = requestId,
                ["user_data_stage"] = stage,
                ["status"] = status,
                ["detail"] = detail
            });
        }

        private void WriteFile(string fileName, string text)
        {
            string path = TechnicalPath(fileName);
            if (path == null) return;
            // Failures from I/O or access rights are swallowed, so those errors do not interrupt
            // the request.
            try { File.WriteAllText(path, text, Encoding.UTF8); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private void AppendLog(string fileName, JObject record)
        {
            string path = TechnicalPath(fileName);
            if (path == null) return;
            try
            {
                // Appends go through the shared lock, so records from concurrent calls on this
                // client do not interleave.
                lock (sync) File.AppendAllText(path, record.ToString(Formatting.None) + Environment.NewLine, Encoding.UTF8);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private string TechnicalPath(string fileName)
        {
            // Technical files need both a configured directory and a file name.
            if (string.IsNullOrWhiteSpace(config.TechnicalResponseDirectory) || string.IsNullOrWhiteSpace(fileName)) return null;
            // The directory is not created; if it is absent, nothing is written.
            if (!Directory.Exists(config.TechnicalResponseDirectory)) return null;
            return Path.Combine(config.TechnicalResponseDirectory, fileName);
        }

        #endregion

        public void Dispose()
        {
            httpClient.Dispose();
        }

        private sealed class WireToolCall
        {
            public string Id;
            public string Name;
            public string Arguments;
        }

        private sealed class WireCompletion
        {
            public bool HasChoice;
            public string Content;
            public string ReasoningContent;
            public string FinishReason;
            public string Raw;
            public long PromptTokens;
            public long CompletionTokens;
            public long TotalTokens;
            public readonly List<WireToolCall> ToolCalls = new List<WireToolCall>();

            public void ReadUsage(JObject usage)
            {
                if (usage == null) return;
                // Each count keeps its previous value when its field is absent, so a usage object
                // lacking a field does not reset it.
                PromptTokens = usage.Value<long?>("prompt_tokens") ?? PromptTokens;
                CompletionTokens = usage.Value<long?>("completion_tokens") ?? CompletionTokens;
                TotalTokens = usage.Value<long?>("total_tokens") ?? TotalTokens;
            }

            public void EnsureToolCallIds()
            {
                // Ids are 1-based by list position; e.g. a second call without an id becomes
                // call_2.
                for (int i = 0; i < ToolCalls.Count; i++)
                    if (string.IsNullOrEmpty(ToolCalls[i].Id)) ToolCalls[i].Id = "call_" + (i + 1).ToString(CultureInfo.InvariantCulture);
            }

            public AIChatResponse ToResponse()
            {
                // Tool calls are not copied into the response; with no choice the Choices list is
                // empty.
                return new AIChatResponse
                {
                    Choices = HasChoice
                        ? new List<AIChoice>
                        {
                            new AIChoice
                            {
                                FinishReason = FinishReason,
                                Message = new AIMessage { Role = "assistant", Content = Content, ReasoningContent = ReasoningContent }
                            }
                        }
                        : new List<AIChoice>()
                };
            }
        }
    }
}
