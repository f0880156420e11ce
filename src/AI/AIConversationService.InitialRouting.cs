/*
 * Turns the result of the initial request analysis into a processing route, a request
 * classification and a completion text, and checks a proposed design decision against fixed
 * vocabularies. It also runs the user-data workflow around a history entry. That covers merging a
 * clarification answer with the original request, restoring and updating the stored workflow
 * state, and compacting a measures catalog for the model. Workflow state moves between calls as
 * JSON on the history entry. Checkpoint and completion writes are posted to the UI thread through
 * the controller, and the checkpoint caller waits up to 30 seconds for confirmation.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        /// <summary>
        /// Collects one readable message per violation, so an empty list means the design passed; a
        /// null design also yields an empty list. All vocabulary checks ignore case.
        /// </summary>
        private static List<string> ValidateInitialDesignDecision(AIInitialDesignDecision design)
        {
            var issues = new List<string>();
            if (design == null) return issues;
            var executionModes = new HashSet<string>(new[] { "design_only", "design_and_execute" }, StringComparer.OrdinalIgnoreCase);
            var scopes = new HashSet<string>(new[] { "single_object", "object_set", "full_solution", "structure_only" }, StringComparer.OrdinalIgnoreCase);
            var objectFamilies = new HashSet<string>(new[] { "general_parameters", "dictionaries", "workbooks_and_sheets", "areas", "variables", "jobs", "reports" }, StringComparer.OrdinalIgnoreCase);
            var contractProfiles = new HashSet<string>(new[] { "general_model", "budget_plan_forecast", "report" }, StringComparer.OrdinalIgnoreCase);
            var domains = new HashSet<string>(new[] { "general_model", "budget_plan_forecast", "report" }, StringComparer.OrdinalIgnoreCase);
            // A null field is compared as an empty string, so a missing execution mode, scope or
            // domain is reported as an invalid value rather than skipped.
            if (!executionModes.Contains(design.ExecutionMode ?? string.Empty)) issues.Add("design.execution_mode имеет недопустимое значение '" + (design.ExecutionMode ?? string.Empty) + "'; допустимы design_only и design_and_execute");
            if (!scopes.Contains(design.Scope ?? string.Empty)) issues.Add("design.scope имеет недопустимое значение '" + (design.Scope ?? string.Empty) + "'; допустимы single_object, object_set, full_solution, structure_only");
            if (!domains.Contains(design.SolutionDomain ?? string.Empty)) issues.Add("design.solution_domain имеет недопустимое значение '" + (design.SolutionDomain ?? string.Empty) + "'; допустимы general_model, budget_plan_forecast, report");
            if (string.IsNullOrWhiteSpace(design.Reason)) issues.Add("design.reason обязателен");
            // An empty family list is reported here, and the lines below substitute empty lists
            // for null ones so the per-item loops never see null.
            if (design.AllowedObjectFamilies == null || design.AllowedObjectFamilies.Count == 0) issues.Add("design.allowed_object_families не может быть пустым");
            var families = design.AllowedObjectFamilies ?? new List<string>();
            var profiles = design.ContractProfiles ?? new List<string>();
            var exclusions = design.ExplicitExclusions ?? new List<string>();
            // Each entry is checked by index so the message points at the offending position, for
            // example "design.contract_profiles[1]".
            for (var i = 0; i < profiles.Count; i++) if (!contractProfiles.Contains(profiles[i])) issues.Add("design.contract_profiles[" + i + "] содержит недопустимый профиль '" + profiles[i] + "'. Допустимые значения: " + string.Join(", ", contractProfiles));
            for (var i = 0; i < families.Count; i++) if (!objectFamilies.Contains(families[i])) issues.Add("design.allowed_object_families[" + i + "] содержит недопустимое object_family '" + families[i] + "'. Допустимые значения: " + string.Join(", ", objectFamilies));
            // Exclusions must name object families too; stage names placed here are rejected with
            // a hint that this list is not required_stages.
            for (var i = 0; i < exclusions.Count; i++) if (!objectFamilies.Contains(exclusions[i])) issues.Add("design.explicit_exclusions[" + i + "] содержит недопустимое object_family '" + exclusions[i] + "'. Это список семейств объектов, а не required_stages. Допустимые значения: " + string.Join(", ", objectFamilies));
            // One message is added per allowed entry, so with families ["jobs", "jobs"] and
            // exclusions ["Jobs"] the overlap is reported twice.
            foreach (var family in families) if (exclusions.Contains(family, StringComparer.OrdinalIgnoreCase)) issues.Add("семейство одновременно разрешено и явно исключено: " + family);
            // Only single_object scope needs a primary object. Its family is trimmed before
            // lookup, so " Areas " matches "areas", but entries in the allowed list are not
            // trimmed.
            if (string.Equals(design.Scope, "single_object", StringComparison.OrdinalIgnoreCase))
            {
                if (design.PrimaryObject == null) issues.Add("design.primary_object обязателен для single_object");
                else
                {
                    if (string.IsNullOrWhiteSpace(design.PrimaryObject.ObjectFamily)) issues.Add("design.primary_object.object_family обязателен");
                    if (string.IsNullOrWhiteSpace(design.PrimaryObject.Name)) issues.Add("design.primary_object.name обязателен");
                    if (!string.IsNullOrWhiteSpace(design.PrimaryObject.ObjectFamily) && !families.Contains(design.PrimaryObject.ObjectFamily.Trim(), StringComparer.OrdinalIgnoreCase)) issues.Add("design.primary_object.object_family должен входить в design.allowed_object_families");
                }
            }
            return issues;
        }

        /// <summary>
        /// Example: " Design_Only " becomes "design_only", while null or whitespace returns
        /// defaultValue unchanged.
        /// </summary>
        private static string NormalizeRouteValue(string value, string defaultValue)
        {
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The order of checks sets precedence. A mixed domain is rejected for every role, and an
        /// information domain is settled next for every role. Only after that does the interface
        /// role decide, and a null result simply completes with the initial answer.
        /// </summary>
        private static AIProcessingRoute ResolveProcessingRoute(AIRoleGroup interfaceRole, AIInitialRequestResult result)
        {
            if (result == null) return AIProcessingRoute.CompleteInitialAnswer;
            if (string.Equals(result.RequestDomain, "mixed", StringComparison.OrdinalIgnoreCase))
                return AIProcessingRoute.RejectMixedDomains;

            var isInformation = string.Equals(result.RequestDomain, "information", StringComparison.OrdinalIgnoreCase);
            var isDirectExecution = string.Equals(result.ExecutionKind, "DIRECT_EXECUTION", StringComparison.OrdinalIgnoreCase);

            // An information request ends immediately only when the first pass already produced a
            // final answer; otherwise the knowledge base is consulted.
            if (isInformation)
                return result.FinalAnswerReady
                    ? AIProcessingRoute.CompleteInitialAnswer
                    : AIProcessingRoute.InformationWithKnowledgeBase;

            // Information and data-work interfaces never execute administration or development;
            // they only recommend switching to the matching interface.
            if (interfaceRole == AIRoleGroup.Information || interfaceRole == AIRoleGroup.DataWork)
            {
                if (string.Equals(result.RequestDomain, "administration", StringComparison.OrdinalIgnoreCase))
                    return AIProcessingRoute.RecommendAdministrationMode;
                if (string.Equals(result.RequestDomain, "model_development", StringComparison.OrdinalIgnoreCase))
                    return AIProcessingRoute.RecommendDevelopmentMode;
                return AIProcessingRoute.CompleteInitialAnswer;
            }

            if (interfaceRole == AIRoleGroup.Administration)
            {
                if (string.Equals(result.RequestDomain, "model_development", StringComparison.OrdinalIgnoreCase))
                    return AIProcessingRoute.RecommendDevelopmentMode;
                // Either a DIRECT_EXECUTION kind or at least one explicit operation is enough for
                // direct administration; read-only needs fall back to a model read.
                if (isDirectExecution || result.ExplicitOperations.Count > 0)
                    return AIProcessingRoute.DirectAdministration;
                if (result.AdministrationReadRequired)
                    return AIProcessingRoute.InformationWithModelRead;
                return AIProcessingRoute.CompleteInitialAnswer;
            }

            // Any remaining role is handled as development. A design beats direct execution, which
            // beats internet lookup, which beats a model read. So a result with both a Design and
            // DIRECT_EXECUTION goes to ModelObjectDesign.
            if (string.Equals(result.RequestDomain, "administration", StringComparison.OrdinalIgnoreCase))
                return AIProcessingRoute.RecommendAdministrationMode;
            if (result.Design != null)
                return AIProcessingRoute.ModelObjectDesign;
            if (isDirectExecution || result.ExplicitOperations.Count > 0)
                return AIProcessingRoute.DirectDevelopment;
            if (result.InternetRequired)
                return AIProcessingRoute.InformationWithInternet;
            if (result.CurrentModelReadRequired)
                return AIProcessingRoute.InformationWithModelRead;
            return AIProcessingRoute.CompleteInitialAnswer;
        }

        /// <summary>
        /// Copies the initial result into a classification, cloning operations, targets and the
        /// primary object and copying design lists with ToList, so later edits to the
        /// classification leave the initial result untouched.
        /// </summary>
        private static AIRequestClassification BuildClassificationFromInitialResult(string prompt, bool prohibitImplicitObjectCreation, AIInitialRequestResult initial)
        {
            var designFlag = initial != null && initial.Design != null;
            var hasExplicitOperations = initial != null && initial.ExplicitOperations != null && initial.ExplicitOperations.Count > 0;
            // Extracts numeric types from codes shaped GnCreate_<digits>. The match ignores case
            // after trimming, so "gncreate_12 " gives 12. Codes like "GnCreate_x" or numbers too
            // large for int are dropped, and repeats are removed.
            var createTypes = !hasExplicitOperations ? new List<int>() : initial.ExplicitOperations
                .Where(operation => operation != null && !string.IsNullOrWhiteSpace(operation.OperationCode))
                .Select(operation => Regex.Match(operation.OperationCode.Trim(), @"^GnCreate_(\d+)$", RegexOptions.IgnoreCase))
                .Where(match => match.Success)
                .Select(match => { int value; return int.TryParse(match.Groups[1].Value, out value) ? (int?)value : null; })
                .Where(value => value.HasValue).Select(value => value.Value).Distinct().ToList();
            // Keeps distinct target types in first-seen order, ignoring case, so "Area" then
            // "area" leaves only "Area".
            var orderedTypes = !hasExplicitOperations ? new List<string>() : initial.ExplicitOperations
                .Where(operation => operation != null && !string.IsNullOrWhiteSpace(operation.TargetType))
                .Select(operation => operation.TargetType.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // ExplicitActionCount counts every listed operation, including null entries.
            // ExplicitOperationCodes keeps only recognized operations with a code. RequiredStages
            // and ContextMaterialRefs always start empty here.
            var classification = new AIRequestClassification
            {
                ProhibitImplicitObjectCreation = prohibitImplicitObjectCreation,
                HasExplicitExecutionRequest = initial != null && initial.MutationRequired,
                AllActionsExplicit = initial != null && initial.OperationsAreFullyDefined,
                ExplicitActionCount = hasExplicitOperations ? initial.ExplicitOperations.Count : 0,
                ExplicitOperationCodes = !hasExplicitOperations ? new List<string>() : initial.ExplicitOperations
                    .Where(operation => operation != null && operation.IsRecognized && !string.IsNullOrWhiteSpace(operation.OperationCode))
                    .Select(operation => operation.OperationCode).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                ExplicitOperationNames = !hasExplicitOperations ? new List<string>() : initial.ExplicitOperations
                    .Where(operation => operation != null && !string.IsNullOrWhiteSpace(operation.OperationName))
                    .Select(operation => operation.OperationName).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                ExplicitOperations = !hasExplicitOperations ? new List<AIExplicitOperationHint>() : initial.ExplicitOperations
                    .Where(operation => operation != null).Select(operation => operation.Clone()).ToList(),
                ClassificationReason = initial == null ? "semantic_analysis_unavailable" : (designFlag ? initial.Design.Reason : "Маршрут определен минимальным первичным контрактом."),
                RequiresSynthesis = designFlag,
                SynthesisScopes = designFlag ? initial.Design.AllowedObjectFamilies.ToList() : new List<string>(),
                ExplicitCreationGnTypes = createTypes,
                ExplicitObjectTypeOrder = orderedTypes,
                DirectAction = initial == null ? null : initial.DirectAction,
                DirectObjectType = initial == null ? null : initial.DirectObjectType,
                DirectObjectName = initial == null ? null : initial.DirectObjectName,
                DirectParentObjectType = initial == null ? null : initial.DirectParentObjectType,
                DirectParentObjectName = initial == null ? null : initial.DirectParentObjectName,
                DirectTargets = initial == null || initial.DirectTargets == null ? new List<AIDirectExecutionTarget>() : initial.DirectTargets
                    .Where(item => item != null).Select(item => item.Clone()).ToList(),
                DesignScope = designFlag ? initial.Design.Scope : "none",
                SolutionDomain = designFlag ? initial.Design.SolutionDomain : null,
                PrimaryObject = designFlag && initial.Design.PrimaryObject != null ? initial.Design.PrimaryObject.Clone() : null,
                AllowedObjectFamilies = designFlag ? initial.Design.AllowedObjectFamilies.ToList() : new List<string>(),
                RequiredStages = new List<string>(),
                ContractProfiles = designFlag ? initial.Design.ContractProfiles.ToList() : new List<string>(),
                ExcludedObjectFamilies = designFlag ? initial.Design.ExplicitExclusions.ToList() : new List<string>(),
                ScopeReason = designFlag ? initial.Design.Reason : null,
                ContextMaterialRefs = new List<string>()
            };
            if (designFlag)
            {
                // When the design allows no families, a single generic synthesis scope is used so
                // synthesis still has a scope to work on.
                if (classification.SynthesisScopes.Count == 0)
                    classification.SynthesisScopes.Add("model_object_design");
                classification.Branch = AIRequestBranch.ModelDesignTask;
                // Only an execution mode of design_only (any case) avoids creation; every other
                // value, including null, maps to create_or_complete_solution.
                classification.TaskMode = string.Equals(initial.Design.ExecutionMode, "design_only", StringComparison.OrdinalIgnoreCase)
                    ? "model_design_only"
                    : "create_or_complete_solution";
            }
            else if (initial == null || !initial.MutationRequired)
            {
                // No initial result, or one that needs no mutation, is treated as a pure
                // information request.
                classification.Branch = AIRequestBranch.Information;
                classification.TaskMode = "information_only";
            }
            else if (classification.ExplicitActionCount > 1 || classification.DirectTargets.Count > 1 ||
                (initial != null && initial.DirectManifestTargetCount > 1))
            {
                classification.Branch = AIRequestBranch.ExplicitOperationSequence;
                classification.TaskMode = "explicit_operation_sequence";
            }
            else
            {
                // Reached only for a mutation with at most one action and one target.
                classification.Branch = AIRequestBranch.ExplicitOperation;
                classification.TaskMode = "explicit_operation";
            }
            return classification;
        }

        /// <summary>
        /// The three redirect routes get fixed messages regardless of the model's answer. Every
        /// other route uses the trimmed final answer, or a "not enough knowledge base information"
        /// fallback when it is blank.
        /// </summary>
        private static string BuildInitialCompletionText(AIProcessingRoute route, AIInitialRequestResult initial)
        {
            if (route == AIProcessingRoute.RejectMixedDomains)
                return "Запрос одновременно требует административных операций и операций разработки модели. Выполните их отдельными запросами в соответствующих интерфейсах ИИ.";
            if (route == AIProcessingRoute.RecommendAdministrationMode)
                return "Запрос требует административной операции. Перейдите в интерфейс «ИИ — администрирование».";
            if (route == AIProcessingRoute.RecommendDevelopmentMode)
                return "Запрос требует разработки или проектирования объектов модели. Перейдите в интерфейс «ИИ — разработка».";
            if (initial != null && !string.IsNullOrWhiteSpace(initial.FinalAnswer))
                return initial.FinalAnswer.Trim();
            return "В базе знаний не найдено достаточно сведений для полного ответа.";
        }

        private static string AppendRequestStatistics(string text, AIRequestUsageCounter counter)
        {
            // Trailing whitespace is trimmed before a blank line, a separator and the usage footer
            // are appended; a null counter yields an "unavailable" line instead of a footer.
            return (text ?? string.Empty).TrimEnd() + Environment.NewLine + Environment.NewLine +
                "────────────────────────" + Environment.NewLine + (counter == null ? "Статистика запроса недоступна" : counter.FormatFooter());
        }

        /// <summary>
        /// Returns processingEntry unchanged unless all inputs are present and the relation is
        /// clarification_answer. In that case it builds a combined prompt of the original task, the
        /// user's answer and the previous AI question, and returns a processing copy carrying it.
        /// </summary>
        private AIPanelHistoryEntry BuildUserDataProcessingEntry(
            AIPanelHistoryEntry processingEntry,
            AIPanelHistoryEntry currentEntry,
            AIPanelHistoryEntry previousEntry,
            AIConversationRelationResult relation)
        {
            if (processingEntry == null || currentEntry == null || previousEntry == null ||
                relation == null || !string.Equals(relation.Relation, "clarification_answer", StringComparison.OrdinalIgnoreCase))
                return processingEntry;
            // PendingClarificationContext is preferred because completion stores the workflow's
            // original request there. A chain of clarifications therefore keeps restating the
            // first task rather than the previous answer.
            var originalRequest = !string.IsNullOrWhiteSpace(previousEntry.PendingClarificationContext)
                ? previousEntry.PendingClarificationContext
                : previousEntry.Prompt;
            if (string.IsNullOrWhiteSpace(originalRequest)) return processingEntry;
            var prompt = new StringBuilder();
            prompt.AppendLine("ИСХОДНОЕ ЗАДАНИЕ ПОЛЬЗОВАТЕЛЯ:");
            prompt.AppendLine(originalRequest);
            prompt.AppendLine();
            prompt.AppendLine("ОТВЕТ ПОЛЬЗОВАТЕЛЯ НА УТОЧНЕНИЕ (учитывай вместе с исходным заданием):");
            prompt.AppendLine(currentEntry.Prompt ?? string.Empty);
            prompt.AppendLine();
            prompt.AppendLine("ПРЕДЫДУЩИЙ ВОПРОС ИИ (только контекст, НЕ обязательное ограничение):");
            // The previous AI reply is passed through TrimConversationContext with a 4000 limit
            // and labelled as context only, not as a binding constraint.
            prompt.AppendLine(TrimConversationContext(previousEntry.Response, 4000));
            prompt.AppendLine();
            prompt.AppendLine("Выполняй исходное задание с учётом ответа пользователя как одну текущую постановку. Если ответ уже устранил неопределённость, не повторяй прежний вопрос.");
            return CloneEntryForProcessing(processingEntry, prompt.ToString());
        }

        private void TraceUserData(AIPanelHistoryEntry entry, string stage, string status = "in_progress", string detail = null)
        {
            // A null entry is traced with a null id rather than skipped.
            client.TraceUserData(entry == null ? null : entry.Id, stage, status, detail);
        }

        private Action<string, string, string> UserDataUiTrace(AIPanelHistoryEntry entry, string stage)
        {
            // The returned callback prefixes each event with the stage, so stage "fill" and event
            // "started" trace as "fill.started".
            return (eventName, status, detail) => TraceUserData(entry, stage + "." + eventName, status, detail);
        }

        /// <summary>
        /// Serializes the state on the calling thread, then the UI thread stores it on the
        /// workspace request and persists history to disk. The caller resumes only after the UI
        /// reports success, failure, cancellation or the 30-second timeout.
        /// </summary>
        private async Task SaveUserDataCheckpointAsync(AIPanelHistoryEntry historyEntry, AIConversationService.AIUserDataWorkflowState state, CancellationToken cancellationToken)
        {
            if (historyEntry == null || state == null) throw new InvalidOperationException("Нет состояния для сохранения пользовательского задания.");
            var json = JsonConvert.SerializeObject(state);
            TraceUserData(historyEntry, "checkpoint_queued", "in_progress", "tasks=" + (state.Tasks == null ? 0 : state.Tasks.Count));
            // Continuations run asynchronously so that completing the source on the UI thread does
            // not run the awaiting workflow code inline there.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            controller.PostToUi(delegate
            {
                // After a timeout or cancellation the source is already completed, so a late UI
                // callback does nothing instead of saving state nobody waits for.
                if (completion.Task.IsCompleted) return;
                try
                {
                    TraceUserData(historyEntry, "checkpoint_ui_started", "in_progress");
                    if (!controller.Workspace.SetRequestUserDataWorkflowState(historyEntry.Id, json))
                        throw new InvalidOperationException("Не удалось найти запрос для сохранения состояния.");
                    // Both the workspace update and the disk write must succeed; a missing
                    // persistence delegate counts as a failed write and surfaces as an
                    // IOException.
                    if (PersistUserDataCheckpoint == null || !PersistUserDataCheckpoint())
                        throw new System.IO.IOException("Контрольная точка не записана в историю на диск.");
                    TraceUserData(historyEntry, "checkpoint_saved", "ok");
                    completion.TrySetResult(true);
                }
                catch (Exception exception)
                {
                    TraceUserData(historyEntry, "checkpoint_failed", "failed", exception.GetType().Name);
                    completion.TrySetException(exception);
                }
            });
            // The delay observes the token, so cancellation also ends the wait here, not only the
            // 30 seconds elapsing.
            var finished = await Task.WhenAny(completion.Task, Task.Delay(TimeSpan.FromSeconds(30), cancellationToken)).ConfigureAwait(false);
            if (!ReferenceEquals(finished, completion.Task))
            {
                // Cancelling the source stops a still-queued UI callback. Cancellation then
                // surfaces as OperationCanceledException, and only a genuine timeout throws
                // TimeoutException.
                completion.TrySetCanceled();
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("Не получено подтверждение сохранения состояния ИИ на UI-потоке.");
            }
            // Awaiting again rethrows any exception the UI callback stored, such as the missing
            // request or failed disk write.
            await completion.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the final update and returns without waiting for the UI. The final state,
        /// clarification flag and original-request context are stored, the tool call list is
        /// cleared, and the request is completed with the statistics footer and a status line.
        /// </summary>
        private void CompleteUserDataRequest(AIPanelHistoryEntry historyEntry, AIConversationService.AIUserDataWorkflowOutcome outcome, AIRequestUsageCounter requestUsage)
        {
            TraceUserData(historyEntry, "completion_queued", "in_progress", "needs_clarification=" + outcome.NeedsClarification);
            controller.PostToUi(delegate
            {
                TraceUserData(historyEntry, "completion_ui_started");
                controller.Workspace.SetRequestUserDataWorkflowState(historyEntry.Id, JsonConvert.SerializeObject(outcome.State));
                historyEntry.PendingClarification = outcome.NeedsClarification;
                // The original request is kept only while a clarification is pending; this is the
                // context that BuildUserDataProcessingEntry reads back on the next answer.
                historyEntry.PendingClarificationContext = outcome.NeedsClarification ? outcome.State.OriginalRequest : null;
                controller.Workspace.SetRequestToolCalls(historyEntry.Id, new List<AIExecutedToolCall>());
                controller.CompleteRequest(historyEntry.Id, AppendRequestStatistics(outcome.Response, requestUsage));
                controller.SetExecutionStatus(outcome.NeedsClarification ? "Требуется уточнение" : "Готово", false);
                TraceUserData(historyEntry, "completion_saved", "ok");
            });
        }

        /// <summary>
        /// Returns null for a missing entry, blank or malformed JSON, or a state without an
        /// original request, so callers can treat null as "start fresh".
        /// </summary>
        private static AIConversationService.AIUserDataWorkflowState ReadUserDataState(AIPanelHistoryEntry historyEntry)
        {
            if (historyEntry == null || string.IsNullOrWhiteSpace(historyEntry.UserDataWorkflowStateJson)) return null;
            try
            {
                var state = JsonConvert.DeserializeObject<AIConversationService.AIUserDataWorkflowState>(historyEntry.UserDataWorkflowStateJson);
                return state != null && !string.IsNullOrWhiteSpace(state.OriginalRequest) ? state : null; // Отсутствие исходной постановки делает состояние непригодным для восстановления.
            }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Applies the answer to the first task whose status is exactly "needs_clarification"
        /// (case-sensitive); other waiting tasks stay untouched until later answers.
        /// </summary>
        private static void ApplyUserDataClarification(AIConversationService.AIUserDataWorkflowState state, string answer)
        {
            if (state == null || state.Tasks == null) return;
            var task = state.Tasks.FirstOrDefault(t => t != null && String.Equals(t.Status, "needs_clarification", StringComparison.Ordinal));
            if (task == null) return;
            if (task.ClarificationAnswers == null) task.ClarificationAnswers = new List<string>();
            // The question and answer are stored as one pair so the next revision sees both.
            task.ClarificationAnswers.Add("Вопрос: " + (task.Clarification ?? string.Empty) + "\nОтвет: " + (answer ?? string.Empty));
            // Earlier internet results and the prepared fill are discarded because the answer may
            // change them. The task is then flagged for revision and returned to pending.
            task.InternetResearchCompleted = false;
            task.InternetInformation = null;
            task.PreparedFillJson = null;
            task.NeedsRevision = true;
            task.Status = "pending";
            task.Clarification = null;
        }

        /// <summary>
        /// Groups measures by area_code in first-appearance order, with a missing code grouped
        /// under an empty string. Each area yields one object whose area_name comes from its first
        /// measure. Non-object items are skipped.
        /// </summary>
        private static string BuildCompactUserDataMeasuresCatalog(JArray measures)
        {
            var archive = new JArray();
            foreach (var area in measures.OfType<JObject>().GroupBy(m => m.Value<string>("area_code") ?? String.Empty, StringComparer.Ordinal))
            {
                var first = area.First();
                var rows = new JArray();
                foreach (var item in area)
                    rows.Add(new JArray(item.Value<string>("val_code"), item.Value<string>("val_name"), item.Value<string>("identifier"), item.Value<bool?>("active_in_excel") == true ? 1 : 0));
                archive.Add(new JObject { ["area_code"] = area.Key, ["area_name"] = first.Value<string>("area_name"), ["variables"] = rows });
            }
            // Formatting.None emits the catalog as a single compact line.
            return archive.ToString(Formatting.None);
        }
    }
}
