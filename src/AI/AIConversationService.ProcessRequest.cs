/*
 * Runs one AI panel request from classification to the final UI report. Under a lock it registers
 * a fresh cancellation source and marks this request as current. It then classifies the prompt
 * against recent history and takes one of several paths: resume a saved user-data workflow, start
 * a new one, refuse, answer directly from the initial analysis, or open an operation plan and
 * dispatch to the information pipeline, a direct manifest, staged design, a general-parameters
 * stage or a tool-enabled chat. Technical snapshots are saved at each milestone, and each outcome
 * is posted to the UI thread with usage statistics appended. Two helpers scan finished history
 * entries from last to first for the most recent working object and dictionary, with tool-call
 * results as a fallback for objects.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel;
using Npgsql;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using RestSharp;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics.Eventing.Reader;
using static System.Windows.Forms.Design.AxImporter;
using NLog.Layouts;
using NLog;
using Excel2 = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        /// <summary>
        /// Handles a single request end to end. Exceptions from the main body become a stop report
        /// (cancellation of this request's own source) or a failure report, both shown against
        /// entry. planId stays null until a plan is begun, and the catch blocks use that to decide
        /// whether an interface refresh is needed.
        /// </summary>
        private async Task ProcessRequestAsync(AIPanelHistoryEntry entry)
        {
            // Declared outside the try so the catch blocks can see whether an operation plan was
            // opened; it remains null on the user-data, refused and initial-answer paths.
            string planId = null;
            var requestCancellation = new CancellationTokenSource();
            // The shared current-request fields are swapped under requestCancellationSync so that
            // any code reading them under the same lock sees this request, with no plan and no
            // technical context yet.
            lock (requestCancellationSync)
            {
                // Disposing the earlier source does not cancel it. A request still running on it
                // keeps its own reference, and its finally block will later skip the field reset
                // because its reference check no longer matches.
                if (currentRequestCancellation != null)
                    currentRequestCancellation.Dispose();

                currentRequestCancellation = requestCancellation;
                currentRequestId = entry == null ? null : entry.Id;
                currentPlanId = null;
                currentTechnicalContext = null;
            }

            // This token is passed to every awaited stage; cancelling it surfaces as
            // OperationCanceledException in the stop handler below.
            CancellationToken cancellationToken = requestCancellation.Token;
            // Set only once a user-data workflow actually starts, so the catch blocks add a
            // user-data trace record only in that case.
            bool userDataRequestStarted = false;
            // The usage counter for this request is appended to every user-facing message through
            // AppendRequestStatistics and is closed in finally by EndRequestUsage.
            AIRequestUsageCounter requestUsage = client.BeginRequestUsage();

            try
            {
                // A stop requested before any work begins goes straight to the stop handler,
                // without any analysis call.
                cancellationToken.ThrowIfCancellationRequested();
                // The last working object and dictionary come from earlier finished history
                // entries (see the helpers below). They feed both the combined analysis and the
                // construction of the processing entry.
                AIResolvedObjectContext lastWorkingObject = FindLastWorkingObjectContext(entry);
                AIResolvedObjectContext lastWorkingDictionary = FindLastWorkingDictionaryContext(entry);
                AIPanelHistoryEntry previousInteraction = GetImmediatePreviousHistoryEntry(entry);
                ReportExecutionStatus("Определение контекста и типа запроса...", true);
                // The first pass passes null for relation history; the result carries both the
                // relation to the previous interaction and the request type.
                AICombinedRequestDecision combined = await AnalyzeRequestContextAndTypeAsync(entry, previousInteraction, lastWorkingObject, lastWorkingDictionary, null, cancellationToken).ConfigureAwait(false);
                // The relation is passed through EnsureReverseHistoryForMissingContext. Its
                // HistoryRequired flag decides whether up to 4 relevant earlier entries are
                // searched for with HistoryQuery; otherwise the list is empty.
                AIConversationRelationResult conversationRelation = EnsureReverseHistoryForMissingContext(entry, previousInteraction, combined.Relation, lastWorkingObject);
                List<AIPanelHistoryEntry> relationHistory = conversationRelation.HistoryRequired
                    ? FindRelevantPreviousHistoryEntries(conversationRelation.HistoryQuery, entry, previousInteraction, 4)
                    : new List<AIPanelHistoryEntry>();
                AIRequestTypeDecision requestType = combined.RequestType;
                // Second pass: when the type is invalid but relevant history was found, the
                // analysis is repeated with that history, and the relation and type are replaced.
                // History is searched again only if the new relation still requires it; otherwise
                // the first-pass list is kept.
                if (!requestType.IsValid && relationHistory.Count > 0)
                {
                    combined = await AnalyzeRequestContextAndTypeAsync(entry, previousInteraction, lastWorkingObject, lastWorkingDictionary, relationHistory, cancellationToken).ConfigureAwait(false);
                    conversationRelation = EnsureReverseHistoryForMissingContext(entry, previousInteraction, combined.Relation, lastWorkingObject);
                    requestType = combined.RequestType;
                    if (conversationRelation.HistoryRequired)
                        relationHistory = FindRelevantPreviousHistoryEntries(conversationRelation.HistoryQuery, entry, previousInteraction, 4);
                }
                // Resume branch, taken only when the previous entry awaits clarification, holds
                // saved user-data workflow state, and the new relation is clarification_answer
                // (case-insensitive). It runs before the request-type validity check and skips all
                // later routing.
                if (previousInteraction != null
                    && previousInteraction.PendingClarification
                    && !string.IsNullOrWhiteSpace(previousInteraction.UserDataWorkflowStateJson)
                    && string.Equals(conversationRelation.Relation, "clarification_answer", StringComparison.OrdinalIgnoreCase))
                {
                    // Unreadable saved state stops the request with an exception rather than
                    // re-running the Excel operations from the start.
                    AIUserDataWorkflowState restored = ReadUserDataState(previousInteraction);
                    if (restored == null)
                        throw new InvalidOperationException("Не удалось восстановить сохранённый план действий с данными. Автоматический повтор Excel-операций запрещён.");
                    // The two flags cannot both be true: awaitingTask needs a non-empty task list
                    // with a task in needs_clarification status (ordinal match), while
                    // awaitingPlanning needs a null or empty list. A non-empty list with no such
                    // task throws.
                    bool awaitingTask = restored.Tasks != null && restored.Tasks.Any(task => task != null && string.Equals(task.Status, "needs_clarification", StringComparison.Ordinal));
                    bool awaitingPlanning = restored.Tasks == null || restored.Tasks.Count == 0;
                    if (!awaitingTask && !awaitingPlanning)
                        throw new InvalidOperationException("Сохранённый план не содержит действия, ожидающего уточнения. Автоматическое повторное выполнение запрещено.");
                    AIPanelHistoryEntry resumedEntry = entry;
                    if (awaitingTask)
                    {
                        // For a task awaiting clarification, the new prompt is applied to the
                        // restored state as the answer, and the original entry is processed
                        // unchanged.
                        ApplyUserDataClarification(restored, entry.Prompt);
                    }
                    else
                    {
                        // For planning still awaiting answers, the prompt (or an empty string) is
                        // appended to PlanningAnswers. A cloned entry is then built whose prompt
                        // holds the original request followed by every answer in order, one per
                        // line. After a third answer, for example, three answer lines follow the
                        // heading.
                        if (restored.PlanningAnswers == null) restored.PlanningAnswers = new List<string>();
                        restored.PlanningAnswers.Add(entry.Prompt ?? string.Empty);
                        resumedEntry = CloneEntryForProcessing(entry, "ИСХОДНОЕ ЗАДАНИЕ:\n" + restored.OriginalRequest + "\nПОСЛЕДОВАТЕЛЬНЫЕ ОТВЕТЫ НА УТОЧНЕНИЯ:\n" + string.Join("\n", restored.PlanningAnswers) + "\nВыполни задание с учётом всех ответов; прежний вопрос не является ограничением.");
                    }
                    userDataRequestStarted = true;
                    // The trace records how many tasks the restored state holds, with 0 when the
                    // list is null.
                    TraceUserData(entry, "user_data_resume_started", "in_progress", "tasks=" + (restored.Tasks == null ? 0 : restored.Tasks.Count));
                    // The workflow receives the entry to process, which may be the clone, and the
                    // original entry, which is the one completed in the UI.
                    AIUserDataWorkflowOutcome resumed = await ExecuteUserDataWorkflowAsync(resumedEntry, entry, restored, cancellationToken).ConfigureAwait(false);
                    CompleteUserDataRequest(entry, resumed, requestUsage);
                    return;
                }

                // A type still invalid after the second pass ends the request with a fixed
                // clarification message. No plan is opened and no technical snapshot is saved.
                if (!requestType.IsValid)
                {
                    string clarification = "Не удалось однозначно определить тип запроса. Уточните, требуется получить информацию, изменить описание модели или выполнить работу со значениями переменных. Если в запросе объединены разные виды работ, задайте их отдельно.";
                    controller.PostToUi(() =>
                    {
                        controller.CompleteRequest(entry.Id, AppendRequestStatistics(clarification, requestUsage));
                        controller.SetExecutionStatus("Готово", false);
                    });
                    return;
                }

                // Built from the previous interaction and the relation history, with a limit
                // argument of 3; used only for information routing and the information pipeline.
                List<AIPanelHistoryEntry> informationHistory = BuildMinimalInformationHistory(
                    entry,
                    previousInteraction,
                    relationHistory,
                    3);
                // processingEntry carries a prompt enriched with conversation context. It drives
                // user-data, execution routing, planning and chat messages, while information
                // intent detection uses the raw prompt.
                AIPanelHistoryEntry processingEntry = BuildConversationAwareProcessingEntry(
                    entry,
                    previousInteraction,
                    conversationRelation,
                    relationHistory,
                    lastWorkingObject,
                    lastWorkingDictionary);
                // Relation analysis is added to the technical contexts only when a previous
                // interaction exists.
                bool hasConversationRelationAnalysis = previousInteraction != null;
                // The implicit-creation policy is derived from the raw prompt and then stored
                // against this request id. Later stages read ProhibitImplicitObjectCreation as set
                // here.
                UpdateImplicitObjectCreationPolicy(entry.Prompt);
                controller.Workspace.SetRequestImplicitCreationPolicy(entry.Id, controller.Workspace.ProhibitImplicitObjectCreation);
                List<AIKnowledgeBaseChunk> knowledge = new List<AIKnowledgeBaseChunk>();
                AIInformationRoutingDecision informationRouting = null;
                AIExecutionRoutingDecision executionRouting = null;
                JObject directCompactExistingObjects = null;

                // User-data requests go to the workflow before the role check and before any
                // routing, so the User and DataWork roles can still reach them.
                if (requestType.IsUserData)
                {
                    // The data entry starts from the conversation-aware processing entry and may
                    // be replaced below by an entry built around a previous data result.
                    AIPanelHistoryEntry dataEntry = BuildUserDataProcessingEntry(processingEntry, entry, previousInteraction, conversationRelation);
                    string previousDataContextStamp;
                    AIPanelHistoryEntry priorDataEntry = WithPreviousUserDataResult(entry, conversationRelation, out previousDataContextStamp);
                    AIUserDataWorkflowState initialDataState = null;
                    // WithPreviousUserDataResult returns the same entry object when no earlier
                    // data result applies. Any other object means an earlier result is referenced:
                    // that entry is processed instead, and a fresh state records its prompt and
                    // the returned context stamp.
                    if (!object.ReferenceEquals(priorDataEntry, entry))
                    {
                        dataEntry = priorDataEntry;
                        initialDataState = new AIUserDataWorkflowState { OriginalRequest = dataEntry.Prompt, ReferencedDataContextStamp = previousDataContextStamp };
                    }
                    userDataRequestStarted = true;
                    TraceUserData(entry, "user_data_new_started", "in_progress", null);
                    AIUserDataWorkflowOutcome dataResult = await ExecuteUserDataWorkflowAsync(dataEntry, entry, initialDataState, cancellationToken).ConfigureAwait(false);
                    CompleteUserDataRequest(entry, dataResult, requestUsage);
                    return;
                }
                // Execution requests are refused for the User and DataWork roles, each with its
                // own message, with no plan, snapshot or tool calls.
                if (requestType.IsExecution && (entry.Role == AIRoleGroup.User || entry.Role == AIRoleGroup.DataWork))
                {
                    string denied = entry.Role == AIRoleGroup.User
                        ? "Операции изменения модели недоступны в информационном режиме."
                        : "Операции разработки/администрирования недоступны в режиме пользователя.";
                    controller.PostToUi(() =>
                    {
                        controller.CompleteRequest(entry.Id, AppendRequestStatistics(denied, requestUsage));
                        controller.SetExecutionStatus("Готово", false);
                    });
                    return;
                }

                AIInitialRequestResult initial;
                // Information requests are routed from the raw entry and information history. All
                // other requests first need a complete compact index of existing objects.
                if (requestType.IsInformation)
                {
                    ReportExecutionStatus("Определение источника информации...", true);
                    informationRouting = await AnalyzeInformationRoutingAsync(entry, conversationRelation, lastWorkingObject, informationHistory, cancellationToken).ConfigureAwait(false);
                    initial = BuildInformationInitialResult(entry, informationRouting);
                }
                else
                {
                    ReportExecutionStatus("Определение DIRECT/DESIGN...", true);
                    directCompactExistingObjects = BuildDirectCompactExistingObjects(entry.Role);
                    // is_complete must be exactly true; false, null or a missing key all throw.
                    // The message carries the status object serialised without formatting, or an
                    // empty object if status is absent.
                    if (directCompactExistingObjects.Value<bool?>("is_complete") != true)
                    {
                        throw new InvalidOperationException("Не удалось сформировать ПОЛНЫЙ ПЕРЕЧЕНЬ ОБЪЕКТОВ СИСТЕМЫ. Execution routing не запускается с частичным identity-index. status=" + (directCompactExistingObjects["status"] as JObject ?? new JObject()).ToString(Formatting.None));
                    }
                    executionRouting = await AnalyzeDevelopmentExecutionRouteAsync(processingEntry, directCompactExistingObjects, cancellationToken).ConfigureAwait(false);
                    // A direct verdict builds the initial result from the routing decision itself.
                    // Otherwise a design initial result is used, with no further input.
                    if (executionRouting.IsDirect)
                    {
                        initial = BuildDirectInitialResult(executionRouting, entry);
                    }
                    else
                    {
                        ReportExecutionStatus("Запуск проектирования...", true);
                        initial = BuildDesignInitialResult();
                    }
                }

                // Knowledge references are posted to the UI thread from the knowledge list as it
                // stands at this point.
                controller.PostToUi(() => { controller.Workspace.SetRequestKnowledgeReferences(entry.Id, knowledge.Cast<AIKnowledgeBaseReference>()); });

                // The classification is built from the enriched prompt, the current
                // implicit-creation policy and the initial result. It feeds planning, the chat
                // request and both technical contexts.
                AIRequestClassification classification = BuildClassificationFromInitialResult(processingEntry.Prompt, controller.Workspace.ProhibitImplicitObjectCreation, initial);
                controller.PostToUi(() =>
                {
                    controller.Workspace.SetRequestContextMaterialRefs(entry.Id, initial.ContextMaterialRefs);
                    if (initial.PreserveCurrentUserMaterial)
                    {
                        controller.Workspace.SaveCurrentUserMaterial(entry.Id);
                    }
                });
                // The entry keeps its own copy of the material references, empty when the initial
                // result has none. This runs on this thread, while the UI post above reads the
                // initial result's list directly.
                entry.ContextMaterialRefs = initial.ContextMaterialRefs == null ? new List<string>() : initial.ContextMaterialRefs.ToList();

                // Information requests resolve intent from the raw prompt; others from the
                // enriched prompt. When information routing requires AET knowledge and no intent
                // was found, aet_information is used.
                string intentPrompt = requestType.IsInformation
                    ? (entry == null ? null : entry.Prompt)
                    : processingEntry.Prompt;
                string detectedIntent = ResolveKnowledgeIntent(initial, intentPrompt);
                if (informationRouting != null && informationRouting.AetKnowledgeRequired && string.IsNullOrWhiteSpace(detectedIntent))
                {
                    detectedIntent = "aet_information";
                }
                // The route depends on both the role and the initial result, and it decides the
                // early-answer exit and the dispatch below.
                AIProcessingRoute route = ResolveProcessingRoute(entry.Role, initial);
                // This first context has no plan id. It records every analysis made so far and is
                // saved as the semantic_classification snapshot before any plan exists.
                currentTechnicalContext = BuildRequestTechnicalContext(entry, classification, detectedIntent, null);
                currentTechnicalContext["request_type_analysis"] = JObject.FromObject(requestType);
                if (informationRouting != null) currentTechnicalContext["information_routing"] = JObject.FromObject(informationRouting);
                if (executionRouting != null) currentTechnicalContext["execution_routing"] = JObject.FromObject(executionRouting);
                if (executionRouting != null && executionRouting.IsDirect && executionRouting.Manifest != null) currentTechnicalContext["execution_manifest"] = JObject.FromObject(executionRouting.Manifest);
                if (directCompactExistingObjects != null) currentTechnicalContext["direct_compact_existing_objects"] = directCompactExistingObjects.DeepClone();
                currentTechnicalContext["initial_analysis"] = JObject.FromObject(initial);
                currentTechnicalContext["processing_route"] = route.ToString();
                if (hasConversationRelationAnalysis) { AppendConversationRelationTechnicalContext(currentTechnicalContext, conversationRelation, previousInteraction, relationHistory, processingEntry.Prompt); }
                client.SaveTechnicalSnapshot(currentTechnicalContext, "semantic_classification", "in_progress", null);

                // These four routes finish with text built from the initial analysis alone. Tool
                // calls are set to an empty list, and the completed snapshot is flagged
                // completed_on_initial_analysis.
                if (route == AIProcessingRoute.RejectMixedDomains
                    || route == AIProcessingRoute.RecommendAdministrationMode
                    || route == AIProcessingRoute.RecommendDevelopmentMode
                    || route == AIProcessingRoute.RequestTechnicalClarification)
                {
                    string initialAnswer = BuildInitialCompletionText(route, initial);
                    JObject completedInitialContext = BuildFinalTechnicalContext(entry, null, "completed", null);
                    completedInitialContext["completed_on_initial_analysis"] = true;
                    client.SaveTechnicalSnapshot(completedInitialContext, "initial_answer_completed", "completed", null);
                    controller.PostToUi(() =>
                    {
                        controller.Workspace.SetRequestToolCalls(entry.Id, new List<AIExecutedToolCall>());
                        controller.CompleteRequest(entry.Id, AppendRequestStatistics(initialAnswer, requestUsage));
                        controller.SetExecutionStatus("Готово", false);
                    });
                    return;
                }

                // A plan is opened only for the remaining routes. Its id is published under the
                // lock so readers of currentPlanId see it.
                planId = operationTools.BeginPlan(entry.Id, processingEntry.Prompt, classification, controller.Workspace.ProhibitImplicitObjectCreation, entry.Role);
                lock (requestCancellationSync)
                {
                    currentPlanId = planId;
                }
                // Rebuilt with the plan id, this context repeats the routing, manifest, object
                // index, initial analysis, route and relation fields but not request_type_analysis
                // or information_routing. It is saved as route_started.
                currentTechnicalContext = BuildRequestTechnicalContext(entry, classification, detectedIntent, planId);
                if (executionRouting != null) currentTechnicalContext["execution_routing"] = JObject.FromObject(executionRouting);
                if (executionRouting != null && executionRouting.IsDirect && executionRouting.Manifest != null) currentTechnicalContext["execution_manifest"] = JObject.FromObject(executionRouting.Manifest);
                if (directCompactExistingObjects != null) currentTechnicalContext["direct_compact_existing_objects"] = directCompactExistingObjects.DeepClone();
                currentTechnicalContext["initial_analysis"] = JObject.FromObject(initial);
                currentTechnicalContext["processing_route"] = route.ToString();
                if (hasConversationRelationAnalysis) { AppendConversationRelationTechnicalContext(currentTechnicalContext, conversationRelation, previousInteraction, relationHistory, processingEntry.Prompt); }
                client.SaveTechnicalSnapshot(currentTechnicalContext, "route_started", "in_progress", null);

                ReportExecutionStatus("Формирование контекста запроса...", true);

                bool informationRoute = requestType.IsInformation;
                // Internet research applies only to information requests whose routing reported
                // that the internet is required.
                bool internetRoute = informationRoute
                    && informationRouting != null
                    && informationRouting.InternetRequired;
                bool informationPipelineRoute = informationRoute;
                // mutationRoute covers both direct administration and direct development routes.
                // directRoute further requires ExecutionKind DIRECT_EXECUTION, compared
                // case-insensitively.
                bool mutationRoute = route == AIProcessingRoute.DirectAdministration || route == AIProcessingRoute.DirectDevelopment;
                bool directRoute = mutationRoute && string.Equals(initial.ExecutionKind, "DIRECT_EXECUTION", StringComparison.OrdinalIgnoreCase);
                AIChatRequest request = null;
                // A chat request is built only for routes that use neither the information
                // pipeline nor a direct manifest, and only the final fallback in the dispatch
                // below consumes it.
                if (!informationPipelineRoute && !directRoute)
                {
                    // Mutation routes get the full tool set and the codes of recognised explicit
                    // operations with non-blank codes; other routes get read tools and no expected
                    // codes. The technical context is deep-cloned, so later edits to
                    // currentTechnicalContext do not reach the request.
                    request = new AIChatRequest
                    {
                        Model = client.DefaultModel,
                        Temperature = 0.2f,
                        Messages = BuildMessages(processingEntry, knowledge, classification, detectedIntent),
                        Tools = mutationRoute ? client.CreateAvailableTools(processingEntry.Role, true) : client.CreateInformationReadTools(processingEntry.Role),
                        ToolChoice = "auto",
                        TechnicalContext = (JObject)currentTechnicalContext.DeepClone(),
                        KnowledgeSearchRequired = false,
                        WebSearchRequired = internetRoute,
                        MinimumWebFetchSources = internetRoute ? 2 : 0,
                        ExpectedOperationCodes = mutationRoute
                            ? classification.ExplicitOperations
                                .Where(operation => operation != null && operation.IsRecognized && !string.IsNullOrWhiteSpace(operation.OperationCode))
                                .Select(operation => operation.OperationCode).ToList()
                            : new List<string>(),
                        ExpectedObjectNames = BuildExpectedObjectNameContracts(mutationRoute, classification),
                        DirectExecutionTargets = new List<AIExecutionRuntimeTarget>()
                    };
                }

                ReportExecutionStatus("Ожидание ответа ИИ...", true);
                // Dispatch order: information pipeline, then direct manifest, then staged
                // model-object design. Next comes the standalone general-parameters stage, only
                // for direct administration with intent long_task_general_parameters_stage.
                // Anything else goes to the tool-enabled chat request.
                AIAdvancedChatResult result = informationPipelineRoute
                    ? await ExecuteInformationPipelineAsync(entry, informationRouting, currentTechnicalContext, conversationRelation, lastWorkingObject, informationHistory, cancellationToken).ConfigureAwait(false)
                    : directRoute
                        ? await ExecuteDirectExecutionManifestAsync(processingEntry, planId, classification, executionRouting == null ? null : executionRouting.Manifest, cancellationToken).ConfigureAwait(false)
                    : route == AIProcessingRoute.ModelObjectDesign
                        ? await ExecuteModelObjectDesignByStagesAsync(processingEntry, planId, knowledge, classification, detectedIntent, lastWorkingObject, cancellationToken).ConfigureAwait(false)
                        : route == AIProcessingRoute.DirectAdministration
                            && string.Equals(detectedIntent, "long_task_general_parameters_stage", StringComparison.OrdinalIgnoreCase)
                            ? await ExecuteStandaloneGeneralParametersStageAsync(processingEntry, planId, knowledge, classification, detectedIntent, cancellationToken).ConfigureAwait(false)
                            : await client.SendChatRequestWithToolsAsync(request, TraceExecutionStatus, cancellationToken).ConfigureAwait(false);

                // Terminal failure: the reason is FailureReason if non-blank, else Content, else a
                // fixed message about the tool loop.
                if (result != null && result.TerminalFailure)
                {
                    string terminalReason = string.IsNullOrWhiteSpace(result.FailureReason)
                        ? result.Content
                        : result.FailureReason;
                    if (string.IsNullOrWhiteSpace(terminalReason))
                    {
                        terminalReason = "Выполнение остановлено из-за технической ошибки инструментального цикла.";
                    }

                    // If any mutation tool call succeeded before the failure, the message states
                    // that those changes stay unsaved and were not rolled back.
                    // partial_model_changes records the same in the failed snapshot.
                    bool hasPartialMutations = HasSuccessfulMutationToolCall(result.ExecutedToolCalls);
                    if (hasPartialMutations)
                    {
                        terminalReason += " Ранее успешно выполненные изменения не откатывались и остаются в списке несохраненных операций АЭТ; этап завершен частично.";
                    }
                    // The failed snapshot is saved before the interface refresh, so it never
                    // contains the refresh warning added below.
                    JObject failedContext = BuildFinalTechnicalContext(entry, planId, "failed", terminalReason);
                    failedContext["partial_model_changes"] = hasPartialMutations;
                    client.SaveTechnicalSnapshot(
                        failedContext,
                        "request_failed",
                        "failed",
                        terminalReason);

                    string terminalRefreshWarning = null;
                    // The refresh runs only when a plan exists. Any exception it throws is
                    // discarded so the failure report still reaches the UI, and a returned warning
                    // is appended to the reason.
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(planId))
                            terminalRefreshWarning = operationTools.RefreshUserInterfaceAfterRequest(planId);
                    }
                    catch { }
                    if (!string.IsNullOrWhiteSpace(terminalRefreshWarning))
                        terminalReason = terminalReason + " Интерфейс обновлен не полностью: " + terminalRefreshWarning;

                    // On the UI thread the executed tool calls are stored even on failure, the
                    // request is marked failed, and the plan is shown if needed.
                    controller.PostToUi(() =>
                    {
                        controller.Workspace.SetRequestToolCalls(entry.Id, result.ExecutedToolCalls);
                        controller.FailRequest(entry.Id, AppendRequestStatistics(terminalReason, requestUsage));
                        controller.SetExecutionStatus("Ошибка: " + terminalReason, false);
                        ShowExecutionPlanIfNeeded(operationTools.GetPlan(planId));
                    });
                    return;
                }

                // Success path: when the result asks for clarification, the snapshot records the
                // enriched prompt as pending context and is saved with waiting_for_clarification
                // status instead of completed.
                JObject completedContext = BuildFinalTechnicalContext(entry, planId, "completed", null);
                if (result != null && result.RequiresUserClarification)
                {
                    completedContext["pending_clarification"] = true;
                    completedContext["pending_clarification_context"] = processingEntry.Prompt;
                }
                client.SaveTechnicalSnapshot(
                    completedContext,
                    result != null && result.RequiresUserClarification ? "request_waiting_for_clarification" : "request_completed",
                    result != null && result.RequiresUserClarification ? "waiting_for_clarification" : "completed",
                    null);

                ReportExecutionStatus("Обновление интерфейса после выполнения операций...", true);

                // Unlike the failure paths, this refresh has neither a try block nor a planId
                // check, so an exception here is handled by the general catch below. A returned
                // warning is appended to the answer after a blank line.
                string uiRefreshWarning = operationTools.RefreshUserInterfaceAfterRequest(planId);
                if (!string.IsNullOrWhiteSpace(uiRefreshWarning))
                    result.Content = (result.Content ?? string.Empty) + "\r\n\r\nИзменения выполнены, но интерфейс не удалось полностью обновить: " + uiRefreshWarning;

                // Web source references are extracted from tool calls only on the internet route;
                // otherwise an empty list is used.
                List<string> webSourceReferences = internetRoute ? ExtractWebSourceReferences(result.ExecutedToolCalls) : new List<string>();
                // PendingClarification and its context are set on the UI thread. On the next
                // request, the resume check above inspects them together with any saved workflow
                // state.
                controller.PostToUi(() =>
                {
                    controller.Workspace.SetRequestToolCalls(entry.Id, result.ExecutedToolCalls);
                    if (internetRoute) controller.Workspace.SaveInternetResearchMaterial(entry.Id, result.Content, webSourceReferences);
                    entry.PendingClarification = result.RequiresUserClarification;
                    entry.PendingClarificationContext = result.RequiresUserClarification ? processingEntry.Prompt : null;
                    controller.CompleteRequest(entry.Id, AppendRequestStatistics(result.Content, requestUsage));
                    controller.SetExecutionStatus(result.RequiresUserClarification ? "Требуется уточнение" : "Готово", false);
                    ShowExecutionPlanIfNeeded(operationTools.GetPlan(planId));
                });
            }
            catch (OperationCanceledException) when (requestCancellation.IsCancellationRequested)
            {
                if (userDataRequestStarted && entry != null) TraceUserData(entry, "request_cancelled", "cancelled", null);
                string stopMessage = "Выполнение запроса остановлено пользователем.";
                List<AIExecutedToolCall> partialToolCalls = client.GetTechnicalExecutedToolCallsForRecovery();
                // The stopped context may carry a null plan id when the stop came before planning.
                JObject stoppedContext = BuildStoppedTechnicalContext(entry, planId, stopMessage);
                client.SaveTechnicalSnapshot(stoppedContext, "stopped_by_user", "stopped_by_user", stopMessage);
                // Long-task state is marked stopped with the same message that is recorded in the
                // stopped_by_user snapshot.
                MarkLongTaskStopped(entry, planId, stopMessage);
                string uiRefreshWarning = null;
                // Same guarded refresh as on terminal failure: skipped without a plan, exceptions
                // discarded, and a warning appended to the stop message.
                try
                {
                    if (!string.IsNullOrWhiteSpace(planId))
                        uiRefreshWarning = operationTools.RefreshUserInterfaceAfterRequest(planId);
                }
                catch { }
                if (!string.IsNullOrWhiteSpace(uiRefreshWarning))
                    stopMessage = stopMessage + " Выполненные изменения сохранены, но интерфейс обновлен не полностью: " + uiRefreshWarning;
                controller.PostToUi(() =>
                {
                    controller.StopRequest(entry.Id, AppendRequestStatistics(stopMessage, requestUsage));
                    controller.SetExecutionStatus("Остановлено", false);
                });
            }
            catch (Exception ex)
            {
                // Any other exception saves a failed snapshot with the exception message and
                // reports that same message, extended by the refresh warning when there is one.
                if (userDataRequestStarted && entry != null) TraceUserData(entry, "request_failed", "failed", "error_type=" + ex.GetType().Name);
                JObject failedContext = BuildFinalTechnicalContext(entry, planId, "failed", ex.Message);
                client.SaveTechnicalSnapshot(failedContext, "request_failed", "failed", ex.Message);
                string uiRefreshWarning = null;
                try
                {
                    if (!string.IsNullOrWhiteSpace(planId))
                        uiRefreshWarning = operationTools.RefreshUserInterfaceAfterRequest(planId);
                }
                catch { }
                // Only the message is shown in the UI; the exception type appears only in the
                // user-data trace.
                string errorMessage = ex.Message;
                if (!string.IsNullOrWhiteSpace(uiRefreshWarning))
                    errorMessage = errorMessage + " Изменения модели могли выполниться, но интерфейс не обновлен: " + uiRefreshWarning;
                controller.PostToUi(() =>
                {
                    controller.FailRequest(entry.Id, AppendRequestStatistics(errorMessage, requestUsage));
                    controller.SetExecutionStatus("Ошибка: " + errorMessage, false);
                });
            }
            finally
            {
                // The shared fields are cleared only while they still refer to this request's
                // source; if a newer request has already replaced them, they are left untouched.
                // Usage is ended and this source disposed in every case.
                lock (requestCancellationSync)
                {
                    if (ReferenceEquals(currentRequestCancellation, requestCancellation))
                    {
                        currentRequestCancellation = null;
                        currentRequestId = null;
                        currentPlanId = null;
                        currentTechnicalContext = null;
                    }
                }
                client.EndRequestUsage(requestUsage);
                requestCancellation.Dispose();
            }
        }

        /// <summary>
        /// Walks workspace entries from last to first, skipping null entries, the current entry,
        /// and entries that are Thinking, Error or Stopped. Physical object fields override plain
        /// ones field by field, so one result can mix both. If the saved context is incomplete,
        /// that entry's tool calls are searched before moving to an earlier entry; returns null
        /// when none is found.
        /// </summary>
        private AIResolvedObjectContext FindLastWorkingObjectContext(AIPanelHistoryEntry currentEntry)
        {
            foreach (AIPanelHistoryEntry item in controller.Workspace.GetCurrentEntries()
                .Where(value => value != null
                    && (currentEntry == null || !string.Equals(value.Id, currentEntry.Id, StringComparison.Ordinal))
                    && value.State != AIRequestState.Thinking
                    && value.State != AIRequestState.Error
                    && value.State != AIRequestState.Stopped)
                .Reverse())
            {
                AIResolvedObjectContext saved = new AIResolvedObjectContext
                {
                    ObjectType = item.LastWorkingPhysicalObjectType ?? item.LastWorkingObjectType,
                    ObjectName = item.LastWorkingPhysicalObjectName ?? item.LastWorkingObjectName,
                    ObjectId = item.LastWorkingPhysicalObjectId ?? item.LastWorkingObjectId
                };
                if (saved.IsComplete) return saved;

                AIResolvedObjectContext fromTools = ExtractWorkingObjectContextFromTools(item.ToolCalls);
                if (fromTools != null && fromTools.IsComplete) return fromTools;
            }
            return null;
        }

        /// <summary>
        /// Same filter and order as the object search, but only the stored dictionary fields are
        /// used and there is no tool-call fallback.
        /// </summary>
        private AIResolvedObjectContext FindLastWorkingDictionaryContext(AIPanelHistoryEntry currentEntry)
        {
            foreach (AIPanelHistoryEntry item in controller.Workspace.GetCurrentEntries()
                .Where(value => value != null
                    && (currentEntry == null || !string.Equals(value.Id, currentEntry.Id, StringComparison.Ordinal))
                    && value.State != AIRequestState.Thinking
                    && value.State != AIRequestState.Error
                    && value.State != AIRequestState.Stopped)
                .Reverse())
            {
                AIResolvedObjectContext saved = new AIResolvedObjectContext
                {
                    ObjectType = item.LastWorkingDictionaryType,
                    ObjectName = item.LastWorkingDictionaryName,
                    ObjectId = item.LastWorkingDictionaryId
                };
                if (saved.IsComplete) return saved;
            }
            return null;
        }

        /// <summary>
        /// Scans calls from last to first, skipping null calls, blank results and results whose
        /// success is explicitly false; a missing success key counts as usable. For
        /// model_get_operation_input it tries the parent, context and object info paths in that
        /// order. For model_get_object it tries object_info.Object, then a top-level Object. Other
        /// tool names are ignored, and the first complete candidate wins.
        /// </summary>
        private static AIResolvedObjectContext ExtractWorkingObjectContextFromTools(IEnumerable<AIExecutedToolCall> toolCalls)
        {
            foreach (AIExecutedToolCall call in (toolCalls ?? Enumerable.Empty<AIExecutedToolCall>()).Reverse())
            {
                if (call == null || string.IsNullOrWhiteSpace(call.ResultJson)) continue;
                JObject result = TryParseObject(call.ResultJson);
                if (result.Value<bool?>("success") == false) continue;
                if (string.Equals(call.Name, "model_get_operation_input", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string path in new[] { "parent_info.Object", "context_object_info.Object", "object_info.Object" })
                    {
                        AIResolvedObjectContext candidate = BuildResolvedObjectContext(
                            result.SelectToken(path, false) as JObject);
                        if (candidate != null && candidate.IsComplete) return candidate;
                    }
                }
                else if (string.Equals(call.Name, "model_get_object", StringComparison.OrdinalIgnoreCase))
                {
                    AIResolvedObjectContext candidate = BuildResolvedObjectContext(
                        result.SelectToken("object_info.Object", false) as JObject
                        ?? result.SelectToken("Object", false) as JObject);
                    if (candidate != null && candidate.IsComplete) return candidate;
                }
            }
            return null;
        }

    }
}
