using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Helpers of the conversation service that its other parts call: status reporting, text and
    /// JSON helpers, initial results of the routes, and the checks of DIRECT manifests.
    /// </summary>
    public sealed partial class AIConversationService : IDisposable
    {
        private sealed class AIChatCoreAnswer
        {
            public string Text { get; set; }
            public long ResponseTokens { get; set; }
        }

        #region Status and progress

        private void ReportExecutionStatus(string statusText, bool busy)
        {
            controller.PostToUi(() => controller.SetExecutionStatus(statusText, busy));
        }

        /// <summary>
        /// Tool traces from the client: "[TOOL] name" shows which tool runs; results are not shown.
        /// </summary>
        private void TraceExecutionStatus(string trace)
        {
            string status = GetExecutionStatusText(trace);
            if (!string.IsNullOrWhiteSpace(status)) ReportExecutionStatus(status, true);
        }

        private string GetExecutionStatusText(string trace)
        {
            if (string.IsNullOrWhiteSpace(trace)) return null;
            if (trace.StartsWith("[TOOL] ", StringComparison.Ordinal))
            {
                // The prefix "[TOOL] " is 7 characters. Only the first word after it is shown,
                // e.g. "[TOOL] search q=x" gives "search".
                string tool = trace.Substring(7).Trim();
                int separator = tool.IndexOf(' ');
                if (separator >= 0) tool = tool.Substring(0, separator);
                return "Выполняется инструмент " + tool + "...";
            }
            // Result traces show nothing. This check must stay before the plain-text fallback
            // below, or they would be shown trimmed.
            if (trace.StartsWith("[TOOL-RESULT]", StringComparison.Ordinal)) return null;
            return trace.Trim();
        }

        /// <summary>
        /// Records the event in the task state and shows it as task progress.
        /// </summary>
        private void ReportStageProgress(string taskId, AIHighLevelTaskState state, AIHighLevelTaskStageDefinition stage, AIHighLevelTaskProgressEventType eventType, string message)
        {
            if (state != null)
            {
                // The progress list is created on first use.
                state.Progress = state.Progress ?? new List<AIHighLevelTaskProgressRecord>();
                state.Progress.Add(new AIHighLevelTaskProgressRecord
                {
                    OccurredAtUtc = DateTime.UtcNow,
                    StageId = stage == null ? null : stage.StageId,
                    StageName = stage == null ? null : stage.StageName,
                    StageIndex = stage == null ? 0 : stage.StageIndex,
                    StageCount = stage == null ? 0 : stage.StageCount,
                    EventType = eventType,
                    Message = message
                });
            }
            // Only stage or operation failures map to "failed" and only TaskCompleted to
            // "completed"; every other event is "in_progress".
            string status = eventType == AIHighLevelTaskProgressEventType.StageFailed || eventType == AIHighLevelTaskProgressEventType.OperationFailed
                ? "failed"
                : eventType == AIHighLevelTaskProgressEventType.TaskCompleted ? "completed" : "in_progress";
            // For example, "Этап 2/5 «Импорт»: message". Without a stage the message is shown as
            // is.
            string text = stage == null ? message : "Этап " + stage.StageIndex + "/" + stage.StageCount + " «" + stage.StageName + "»: " + message;
            controller.PostToUi(() => controller.RaiseAiTaskProgress(new AITaskProgressEventArgs { TaskId = taskId, Status = status, CurrentStepMessage = text }));
        }

        private void ShowExecutionPlanIfNeeded(AIExecutionPlan plan)
        {
            // The form opens only when enabled and the plan has operations. ShowDialog blocks
            // until it closes.
            if (!ShowOperationPlanForm || plan == null || plan.Operations == null || plan.Operations.Count == 0) return;
            // The role is captured before the dialog opens, so executions from the form use that
            // role.
            string role = controller.Workspace.CurrentRole.ToString();
            using (var form = new AIOperationPlanForm(plan, (planId, ids) => operationTools.ExecutePlan(planId, ids, role)))
                form.ShowDialog();
        }

        #endregion

        #region Text and JSON

        private static string TrimText(string text, int maximumCharacters)
        {
            // A limit of zero or less returns the text unchanged, and null becomes "". The
            // ellipsis is added after the cut, so "abcdef" with 4 gives "abcd...", three
            // characters over the limit.
            if (string.IsNullOrEmpty(text) || maximumCharacters <= 0 || text.Length <= maximumCharacters) return text ?? string.Empty;
            return text.Substring(0, maximumCharacters) + "...";
        }

        private static JObject TryParseObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new JObject();
            // Arrays and scalars give an empty object, like malformed JSON. Only JsonException is
            // caught.
            try { return JToken.Parse(json) as JObject ?? new JObject(); }
            catch (JsonException) { return new JObject(); }
        }

        /// <summary>
        /// The JSON object of a reply: the whole text, a ```json block, or the text from the first
        /// "{" to the last "}".
        /// </summary>
        private static string ExtractJsonObject(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return null;
            string text = content.Trim();
            // A fenced block wins over raw braces, so prose around the fence cannot widen the
            // result. The Singleline option lets the braces span lines.
            Match fence = Regex.Match(text, "```(?:json)?\\s*(\\{.*\\})\\s*```", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (fence.Success) return fence.Groups[1].Value;
            int start = text.IndexOf('{');
            int end = text.LastIndexOf('}');
            // This needs a "}" after the first "{". The slice may still not be valid JSON;
            // TryParseObject turns that into an empty object instead of throwing.
            return start >= 0 && end > start ? text.Substring(start, end - start + 1) : null;
        }

        private static bool ContainsAny(string text, params string[] fragments)
        {
            if (string.IsNullOrEmpty(text) || fragments == null) return false;
            // Empty fragments are skipped because IndexOf with "" returns 0 and would match any
            // text.
            return fragments.Any(fragment => !string.IsNullOrEmpty(fragment) && text.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static string NormalizeIntentText(string text)
        {
            // Lower-casing, ё→е and collapsing whitespace let phrases match across case, spelling
            // and line breaks, e.g. "Отчёт\n  настроить" becomes "отчет настроить".
            return Regex.Replace((text ?? string.Empty).Trim().ToLowerInvariant().Replace('ё', 'е'), "\\s+", " ");
        }

        #endregion

        #region Intent and classification

        /// <summary>
        /// The knowledge intent from the words of the prompt; null when none matches.
        /// </summary>
        internal static string DetectKnowledgeIntent(string prompt)
        {
            string text = NormalizeIntentText(prompt);
            if (text.Length == 0) return null;
            // The first matching rule wins, so order matters: a payroll example that also mentions
            // "общие параметры" is still create_payroll_budget_example. Matching is by substring,
            // so "настро" covers "настроить" and "настройка".
            if (ContainsAny(text, "из таблицы", "по таблице") && ContainsAny(text, "справочник")) return "create_dictionary_from_table";
            if (IsExplicitPayrollOperationsExampleRequest(text)) return "create_payroll_budget_example";
            // The same topic turns into the long-task variant when the prompt mentions a stage
            // ("этап").
            if (ContainsAny(text, "общие параметры", "общих параметров")) return ContainsAny(text, "этап") ? "long_task_general_parameters_stage" : "execute_general_parameters_operations";
            if (ContainsAny(text, "отчет") && ContainsAny(text, "настро")) return "configure_report";
            if (ContainsAny(text, "с чего начать", "как начать", "начало работы")) return "getting_started";
            if (ContainsAny(text, "обзор модели", "состав модели")) return "overview_model_complex";
            if (ContainsAny(text, "интернет", "в сети", "в вебе"))
                return ContainsAny(text, "сравни", "обобщи", "анализ", "сведи") ? "web_research_with_synthesis" : "web_information_search";
            return null;
        }

        private static string ResolveKnowledgeIntent(AIInitialRequestResult initial, string prompt)
        {
            // An intent set by the initial result wins over word matching, trimmed.
            if (initial != null && !string.IsNullOrWhiteSpace(initial.KnowledgeIntent)) return initial.KnowledgeIntent.Trim();
            return DetectKnowledgeIntent(prompt);
        }

        private static bool IsExplicitPayrollOperationsExampleRequest(string prompt)
        {
            string text = NormalizeIntentText(prompt);
            // Both a payroll word and "пример" are required.
            return ContainsAny(text, "фот", "фонд оплаты труда", "заработн", "зарплат") && ContainsAny(text, "пример");
        }

        private static AIRequestClassification ClassifyRequest(string prompt, bool prohibitImplicitObjectCreation)
        {
            return BuildClassificationFromInitialResult(prompt, prohibitImplicitObjectCreation, null);
        }

        /// <summary>
        /// A prompt that says only named objects may be created switches implicit creation off.
        /// </summary>
        private void UpdateImplicitObjectCreationPolicy(string prompt)
        {
            string text = NormalizeIntentText(prompt);
            // This only switches implicit creation off; nothing here switches it back on.
            if (ContainsAny(text, "не создавай других объектов", "не создавай новых объектов", "только явно указанные объекты"))
                controller.PostToUi(() => controller.Workspace.SetProhibitImplicitObjectCreation(true));
        }

        private static AIInitialRequestResult BuildInformationInitialResult(AIPanelHistoryEntry entry, AIInformationRoutingDecision routing)
        {
            // A null routing or null RequiredRead means "none". Comparisons ignore case, so
            // "Model" sets CurrentModelReadRequired. Any other value is still listed in
            // RequiredReads but sets neither flag.
            string read = routing == null ? "none" : routing.RequiredRead ?? "none";
            return new AIInitialRequestResult
            {
                RequestDomain = "information",
                InternetRequired = routing != null && routing.InternetRequired,
                FinalAnswerReady = false,
                RequiredReads = string.Equals(read, "none", StringComparison.OrdinalIgnoreCase) ? new List<string>() : new List<string> { read },
                CurrentModelReadRequired = string.Equals(read, "model", StringComparison.OrdinalIgnoreCase),
                AdministrationReadRequired = string.Equals(read, "administration", StringComparison.OrdinalIgnoreCase),
                ContextMaterialRefs = entry == null || entry.ContextMaterialRefs == null ? new List<string>() : entry.ContextMaterialRefs.ToList()
            };
        }

        private static AIInitialRequestResult BuildDirectInitialResult(AIExecutionRoutingDecision routing, AIPanelHistoryEntry entry)
        {
            return new AIInitialRequestResult
            {
                RequestDomain = routing == null || string.IsNullOrWhiteSpace(routing.RequestDomain) ? "model_development" : routing.RequestDomain,
                ExecutionKind = "DIRECT_EXECUTION",
                MutationRequired = true,
                OperationsAreFullyDefined = true,
                ContextMaterialRefs = entry == null || entry.ContextMaterialRefs == null ? new List<string>() : entry.ContextMaterialRefs.ToList()
            };
        }

        private static AIInitialRequestResult BuildDesignInitialResult()
        {
            return new AIInitialRequestResult
            {
                RequestDomain = "model_development",
                ExecutionKind = "DESIGN_EXECUTION",
                MutationRequired = true,
                Design = new AIInitialDesignDecision()
            };
        }

        /// <summary>
        /// The header cells of the first table row in the prompt (markdown "|", tab or ";" separated).
        /// </summary>
        internal static List<string> ExtractTableHeaders(string prompt)
        {
            foreach (string rawLine in (prompt ?? string.Empty).Split('\n'))
            {
                string line = rawLine.Trim();
                // The separator is chosen per line with priority "|", then tab, then ";". A line
                // holding both "|" and ";" is split on "|".
                char separator = line.Contains('|') ? '|' : line.Contains('\t') ? '\t' : line.Contains(';') ? ';' : '\0';
                if (separator == '\0') continue;
                // Empty cells are dropped, so "| a | b |" yields ["a", "b"] and not blank headers
                // at the edges.
                var cells = line.Split(separator).Select(cell => cell.Trim()).Where(cell => cell.Length > 0).ToList();
                // Markdown rules like "|---|:---:|" and single-cell lines are skipped, so the
                // first real header row is returned.
                if (cells.Count < 2 || cells.All(cell => Regex.IsMatch(cell, "^[-: ]+$"))) continue;
                return cells;
            }
            return new List<string>();
        }

        /// <summary>
        /// The column that holds codes: a header named "код"/"code"; -1 when there is none.
        /// </summary>
        internal static int FindCodeColumnIndex(List<string> headers)
        {
            if (headers == null) return -1;
            // This matches by substring on normalized text, so "Код товара" and "Barcode" both
            // count. The first such header wins.
            return headers.FindIndex(header => ContainsAny(NormalizeIntentText(header), "код", "code"));
        }

        /// <summary>
        /// The information router gets the question, its dialogue context and the concept catalog,
        /// and answers with the JSON the caller checks.
        /// </summary>
        private List<AIMessage> BuildInformationRoutingMessages(AIPanelHistoryEntry entry, AIConversationRelationResult relation, AIResolvedObjectContext lastWorkingObject, IList<AIPanelHistoryEntry> informationHistory, List<AIKnowledgeConceptCatalogEntry> conceptCatalog)
        {
            // The field names below are the contract the caller checks in the router's answer.
            string system = "Определи источники для ответа на информационный вопрос. Ответь одним JSON-объектом с полями: "
                + "lanmero_knowledge_required (true/false: нужна база знаний), internet_required (true/false), "
                + "required_read (none, model или administration: нужно ли читать текущее состояние системы), "
                + "concept_ids[] (понятия из каталога), kb_queries[] (поисковые запросы к базе знаний), kb_document_ids[]. "
                + "Если база знаний не нужна, все три списка пусты.";
            var user = new StringBuilder();
            user.AppendLine("Вопрос пользователя:");
            user.AppendLine(entry == null ? string.Empty : entry.Prompt ?? string.Empty);
            AppendResolvedInformationContext(user, relation, lastWorkingObject, informationHistory);
            user.AppendLine("Каталог понятий базы знаний: " + JsonConvert.SerializeObject(conceptCatalog ?? new List<AIKnowledgeConceptCatalogEntry>(), Formatting.None));
            return new List<AIMessage>
            {
                new AIMessage { Role = "system", Content = system },
                new AIMessage { Role = "user", Content = user.ToString() }
            };
        }

        #endregion

        #region Chat helpers

        private async Task<AIChatCoreAnswer> SendChatCoreAsync(AIPanelHistoryEntry entry, string phase, string title, string system, string prompt, int maxTokens, CancellationToken cancellationToken)
        {
            AIChatRequest request = new AIChatRequest
            {
                Model = client.DefaultModel,
                Temperature = 0f,
                ReasoningEffort = client.LowReasoningEffortIfSupported,
                WorkflowCompletionMode = "none",
                MaxTokens = maxTokens > 0 ? (int?)maxTokens : null,
                Messages = new List<AIMessage>
                {
                    new AIMessage { Role = "system", Content = system ?? string.Empty },
                    new AIMessage { Role = "user", Content = prompt ?? string.Empty }
                }
            };
            // The same attempt number 1 is used for sending and for saving the exchange.
            AIChatResponse response = await SendSimpleStageAsync(request, cancellationToken, entry == null ? null : entry.Id, phase, 1).ConfigureAwait(false);
            client.SaveSystemAiDialogueExchange(entry == null ? null : entry.Id, request, response, 1, phase);
            return new AIChatCoreAnswer
            {
                Text = response?.Choices?.FirstOrDefault()?.Message?.Content,
                ResponseTokens = client.LastResponseTokens
            };
        }

        private string ResolveTaskPersonaId(AIPanelHistoryEntry entry, string taskId, string stage, string persona)
        {
            // An explicit persona wins over the role of the entry or workspace.
            if (!string.IsNullOrWhiteSpace(persona)) return persona;
            return AIRoleCatalog.GetRole(entry == null ? controller.Workspace.CurrentRole : entry.Role).Code;
        }

        private string GetCurrentEntryPersonaContext(AIPanelHistoryEntry entry)
        {
            return "Режим ИИ: " + AIRoleCatalog.GetRoleName(entry == null ? controller.Workspace.CurrentRole : entry.Role);
        }

        /// <summary>
        /// Every user-data stage answers with one JSON object; a "status" given must be a non-empty text.
        /// </summary>
        private void ValidateUserDataJsonStageContract(string phase, JObject structured)
        {
            // HasValues is false for "{}", so an empty object fails too. A missing status is
            // allowed; a status that is a number or blank text is not.
            if (structured == null || !structured.HasValues)
                throw new InvalidOperationException("Стадия " + phase + " вернула пустой JSON-объект.");
            JToken status = structured["status"];
            if (status != null && (status.Type != JTokenType.String || string.IsNullOrWhiteSpace(status.Value<string>())))
                throw new InvalidOperationException("Стадия " + phase + ": поле status должно быть непустой строкой.");
        }

        private static void AppendDictionaryTableCompletenessInstruction(StringBuilder sb, string userPrompt, string intent)
        {
            // This applies only to the create_dictionary_from_table intent and only when the
            // prompt holds a table.
            if (!string.Equals(intent, "create_dictionary_from_table", StringComparison.OrdinalIgnoreCase)) return;
            List<string> headers = ExtractTableHeaders(userPrompt);
            if (headers.Count == 0) return;
            sb.AppendLine("Перенеси в справочник все колонки таблицы: " + string.Join(", ", headers) + ".");
            int codeColumn = FindCodeColumnIndex(headers);
            if (codeColumn >= 0) sb.AppendLine("Колонка кода: " + headers[codeColumn] + ".");
        }

        private static string BuildStageContext(AIHighLevelTaskState state, AIHighLevelTaskStageDefinition stage)
        {
            var context = new JObject
            {
                ["stage_id"] = stage == null ? null : stage.StageId,
                ["completed_stage_ids"] = state == null ? new JArray() : new JArray(state.CompletedStageIds ?? new List<string>()),
                ["stage_summaries"] = state == null ? new JObject() : JObject.FromObject(state.StageSummaries ?? new Dictionary<string, string>()),
                ["unresolved_errors"] = state == null ? new JArray() : new JArray(state.UnresolvedErrors.OfType<JObject>().Where(item => item.Value<bool?>("resolved") != true))
            };
            return "Состояние задачи: " + context.ToString(Formatting.None);
        }

        private JObject BuildStoppedTechnicalContext(AIPanelHistoryEntry entry, string planId, string stopMessage)
        {
            return new JObject
            {
                ["request_id"] = entry == null ? null : entry.Id,
                ["plan_id"] = planId,
                ["status"] = "stopped_by_user",
                ["message"] = stopMessage,
                ["stopped_at_utc"] = DateTime.UtcNow,
                ["executed_tool_calls"] = JArray.FromObject(client.GetTechnicalExecutedToolCallsForRecovery())
            };
        }

        /// <summary>
        /// A saved long task of the request is marked stopped, so a later resume knows why it ended.
        /// </summary>
        private void MarkLongTaskStopped(AIPanelHistoryEntry entry, string planId, string stopMessage)
        {
            // Nothing is recorded without an entry, a state directory, or a saved state for the
            // entry.
            if (entry == null || string.IsNullOrWhiteSpace(client.LongTaskStateDirectory)) return;
            var repository = new AIHighLevelTaskStateRepository(client.LongTaskStateDirectory);
            AIHighLevelTaskState state = repository.Load(entry.Id);
            if (state == null) return;
            state.Status = "stopped_by_user";
            state.LastError = stopMessage;
            state.UpdatedAtUtc = DateTime.UtcNow;
            repository.Save(state);
        }

        #endregion

        #region Workflow state

        private static JObject GetOrCreateObjectRegistryItem(JObject registry, string objectId)
        {
            // The registry is keyed by object id, and the item is created once. Later operations
            // overwrite its fields and never add a second entry.
            JObject item = registry[objectId] as JObject;
            if (item == null)
            {
                item = new JObject { ["object_id"] = objectId };
                registry[objectId] = item;
            }
            return item;
        }

        /// <summary>
        /// Replaces the item whose key field has the value, or appends it.
        /// </summary>
        private static void UpsertJsonArrayItem(JArray array, JObject item, string keyName, string keyValue)
        {
            // An existing non-null key is kept, but lookup always uses keyValue, compared
            // case-insensitively as text. Replace swaps the whole object, so fields of the old
            // item that the new one lacks are dropped. Only the first match is replaced.
            item[keyName] = item[keyName] == null || item[keyName].Type == JTokenType.Null ? keyValue : item[keyName];
            JObject existing = array.OfType<JObject>().FirstOrDefault(value => string.Equals(Convert.ToString(value[keyName]), keyValue, StringComparison.OrdinalIgnoreCase));
            if (existing == null) array.Add(item);
            else existing.Replace(item);
        }

        /// <summary>
        /// An object created or changed by a successful operation enters the registry with the stage
        /// and operation that last touched it.
        /// </summary>
        private static void UpdateObjectRegistryFromSuccessfulOperation(AIHighLevelTaskState state, AIHighLevelTaskStageDefinition stage, JObject completed)
        {
            JToken output = completed["output"];
            // Lookup order: output.object_id, output.ObjectId, output.result.object_id, then
            // target.object_id and target.ObjectId. The first non-null value wins.
            string objectId = Convert.ToString(
                output?.SelectToken("object_id") ?? output?.SelectToken("ObjectId") ?? output?.SelectToken("result.object_id")
                ?? completed.SelectToken("target.object_id") ?? completed.SelectToken("target.ObjectId"));
            // Operations that report no object id leave the registry unchanged.
            if (string.IsNullOrWhiteSpace(objectId)) return;
            JObject item = GetOrCreateObjectRegistryItem(state.ObjectRegistry, objectId);
            item["last_operation_id"] = completed["operation_id"];
            item["last_operation_code"] = completed["operation_code"];
            item["last_stage_id"] = stage == null ? null : stage.StageId;
            item["updated_at_utc"] = DateTime.UtcNow;
        }

        private static void AddWorkflowError(JArray errors, AIHighLevelTaskStageDefinition stage, AIExecutedToolCall call, JObject result, string stepId, string operationCode)
        {
            errors.Add(new JObject
            {
                ["stage_id"] = stage == null ? null : stage.StageId,
                ["tool_name"] = call == null ? null : call.Name,
                ["sequence"] = call == null ? 0 : call.Sequence,
                ["step_id"] = stepId,
                ["operation_code"] = operationCode,
                ["error_code"] = result == null ? null : result["errorCode"] ?? result["error_code"],
                ["fatal_runtime_error"] = result != null && result.Value<bool?>("technicalFailure") == true,
                ["message"] = result == null ? null : result["message"],
                ["result"] = result == null ? null : result.DeepClone(),
                ["resolved"] = false,
                ["created_at_utc"] = DateTime.UtcNow
            });
        }

        #endregion

        #region DIRECT manifest checks

        /// <summary>
        /// A target without a parent gets the parent object when exactly one existing object of the
        /// parent kind named by its target_spec exists.
        /// </summary>
        private static void NormalizeDirectUniqueStructuralParents(AIExecutionManifest manifest, List<JObject> physicalRows)
        {
            foreach (var target in (manifest.Groups ?? new List<AIExecutionGroupManifest>()).Where(group => group != null)
                .SelectMany(group => group.Targets ?? new List<AIExecutionTargetManifestItem>()).Where(target => target != null))
            {
                // Targets that already name a parent, by object or by target, are left alone.
                if (!string.IsNullOrWhiteSpace(target.ParentObjectId) || !string.IsNullOrWhiteSpace(target.ParentTargetId)) continue;
                string parentType = target.TargetSpec == null ? null : target.TargetSpec.Value<string>("parent_object_type");
                if (string.IsNullOrWhiteSpace(parentType)) continue;
                var candidates = physicalRows.Where(row => string.Equals(row.Value<string>("object_type"), parentType, StringComparison.OrdinalIgnoreCase)).ToList();
                // With zero or several candidates the target keeps no parent. The candidate row's
                // "code" becomes the parent id, and the manifest is changed in place.
                if (candidates.Count == 1) target.ParentObjectId = candidates[0].Value<string>("code");
            }
        }

        private static void ValidateDirectPhysicalObjectId(string objectId, string path, HashSet<string> physicalIds, List<string> issues, bool required)
        {
            // A blank id is an issue only when required; otherwise it is accepted silently.
            if (string.IsNullOrWhiteSpace(objectId))
            {
                if (required) issues.Add(path + " обязателен.");
                return;
            }
            // The id is trimmed before lookup, but the message quotes it as given.
            if (!physicalIds.Contains(objectId.Trim()))
                issues.Add(path + "='" + objectId + "' не найден среди существующих объектов системы.");
        }

        /// <summary>
        /// Edit, delete and move need an existing object; a created object needs a resolvable parent
        /// when it names one.
        /// </summary>
        private static void ValidateDirectStructuralParentResolution(AIExecutionTargetManifestItem target, string path, List<AIExecutionTargetManifestItem> manifestTargets, List<JObject> physicalRows, List<string> issues)
        {
            string action = (target.TargetKindAction ?? string.Empty).Trim().ToLowerInvariant();
            // Any action other than "create", including an empty one, needs an object_id.
            if (action != "create" && string.IsNullOrWhiteSpace(target.ObjectId))
                issues.Add(path + ": для действия '" + action + "' нужен object_id существующего объекта.");
            // A parent target must be another target of the same manifest, matched
            // case-insensitively.
            if (!string.IsNullOrWhiteSpace(target.ParentTargetId)
                && !manifestTargets.Any(item => string.Equals(item.TargetId, target.ParentTargetId, StringComparison.OrdinalIgnoreCase)))
                issues.Add(path + ".parent_target_id='" + target.ParentTargetId + "' не найден среди целей manifest.");
        }

        /// <summary>
        /// A field given in target_spec must carry a value: null or blank text is reported.
        /// </summary>
        private static void ValidateDirectTargetSpecContract(JObject targetSpec, string path, List<string> issues)
        {
            if (targetSpec == null) return;
            foreach (JProperty property in targetSpec.Properties())
                if (property.Value.Type == JTokenType.Null || (property.Value.Type == JTokenType.String && string.IsNullOrWhiteSpace(property.Value.Value<string>())))
                    issues.Add(path + "." + property.Name + " задан без значения.");
        }

        private static void ValidateDirectMeasureFormulaIdentifiers(AIExecutionTargetManifestItem target, List<string> issues)
        {
            if (string.IsNullOrWhiteSpace(target.FormulaIdent)) return;
            // The identifier must start with a Latin or Cyrillic letter or "_", e.g. "Выручка_2"
            // passes and "2x" fails. It is trimmed before the check.
            if (!Regex.IsMatch(target.FormulaIdent.Trim(), "^[A-Za-zА-Яа-яЁё_][A-Za-zА-Яа-яЁё0-9_]*$"))
                issues.Add("DIRECT target '" + (target.TargetId ?? "?") + "'.formula_ident='" + target.FormulaIdent + "' не является идентификатором формулы.");
        }

        /// <summary>
        /// Every *_object_id / *_object_ids value of a target_spec must be an existing object.
        /// </summary>
        private static void ValidateDirectTargetSpecObjectIds(JObject targetSpec, string path, HashSet<string> physicalIds, List<string> issues)
        {
            if (targetSpec == null) return;
            // Descendants also reaches nested objects, so ids inside nested specs are checked. Any
            // name ending in object_id or object_ids counts, e.g. parent_object_id.
            foreach (JProperty property in targetSpec.Descendants().OfType<JProperty>())
            {
                if (!property.Name.EndsWith("object_id", StringComparison.OrdinalIgnoreCase) && !property.Name.EndsWith("object_ids", StringComparison.OrdinalIgnoreCase)) continue;
                IEnumerable<JToken> values = property.Value is JArray array ? (IEnumerable<JToken>)array : new[] { property.Value };
                // Non-string values and blank ids are skipped here.
                foreach (JToken value in values.Where(value => value != null && value.Type == JTokenType.String))
                {
                    string id = value.Value<string>();
                    if (!string.IsNullOrWhiteSpace(id) && !physicalIds.Contains(id.Trim()))
                        issues.Add(path + "." + property.Name + "='" + id + "' не найден среди существующих объектов системы.");
                }
            }
        }

        #endregion
    }
}
