/*
 * Runs a long design task as a sequence of stages whose progress is saved under the conversation
 * entry's id, so a later call resumes after the last completed stage. A first stage produces a
 * core project, which then determines the remaining stage list. A design completion stage produces
 * a completed project, which is either accepted as design only or lowered into an execution
 * manifest and handed to the shared manifest executor. Each stage sends one tool-enabled chat
 * request, and only the stage-completion flags returned with it can advance the task. Every exit
 * path saves the state before returning, so the saved status and last error always match the
 * returned result.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        /// <summary>
        /// Returns on the first failure or required user input, or on handoff to manifest
        /// execution. Otherwise it returns the last stage result, marked task-completed. Tool calls
        /// from all stages are gathered into one list and attached to whatever result is returned.
        /// </summary>
        private async Task<AIAdvancedChatResult> ExecuteModelObjectDesignByStagesAsync(
            AIActiveConversationEntry entry,
            string planId,
            AIKnowledgeBaseSearchResult initialKnowledge,
            AIRequestClassificationResult classification,
            string intent,
            AIResolvedObjectContext relationWorkingObject,
            CancellationToken cancellationToken)
        {
            // A blank intent is re-detected from the prompt, so callers may pass null or
            // whitespace.
            intent = string.IsNullOrWhiteSpace(intent) ? DetectKnowledgeIntent(entry.Prompt) : intent;
            // A null classification is rebuilt from the prompt and the workspace's
            // implicit-creation flag, so every later classification read is non-null.
            classification = classification ?? BuildClassificationFromInitialResult(entry.Prompt, controller.Workspace.ProhibitImplicitObjectCreation, null);
            var checkpoints = new AIHighLevelTaskStateRepository(client.LongTaskStateDirectory);
            // Null means no earlier run for this entry id, and a fresh state is created below.
            var state = checkpoints.Load(entry.Id);
            // Stage list precedence: lowered manifest (design finished, not design only), then
            // saved core project, then saved execution plan, then scope-only. A first run with no
            // saved state always gets the scope-only list.
            var definitions =
                state != null && state.CommonExecutionManifest != null
                && state.CompletedStageIds != null
                && state.CompletedStageIds.Contains("design_completion", StringComparer.OrdinalIgnoreCase)
                && !string.Equals(state.CompletedProject?.SolutionKind, "design_only", StringComparison.OrdinalIgnoreCase)
                    ? BuildDesignCommonExecutionStages(state.CommonExecutionManifest)
                    : state != null && state.CoreProject != null
                        ? AIHighLevelTaskStageCatalog.CreateFromCoreProject(state.CoreProject, entry.Prompt)
                        : state != null && state.ExecutionPlan != null
                            ? AIHighLevelTaskStageCatalog.CreateFromScope(state.ExecutionPlan, entry.Prompt)
                            : AIHighLevelTaskStageCatalog.CreateScopeOnly();
            // Only a brand-new state is seeded with these arguments. A resumed state keeps its
            // saved stages and results, while the classification fields below are overwritten on
            // every run.
            state = state ?? AIHighLevelTaskState.Create(entry.Id, planId, entry.Prompt, intent, classification, definitions);
            state.PlanId = planId;
            state.RequestBranch = AIRequestBranchNaming.ToPersistentName(classification.Branch);
            state.TaskMode = classification.TaskMode;
            state.Scope = classification.DesignScope;
            state.SolutionDomain = classification.SolutionDomain;
            state.PrimaryObject = classification.PrimaryObject?.Clone();
            state.AllowedObjectFamilies = classification.AllowedObjectFamilies?.ToList() ?? new List<string>();
            if (state.CommonExecutionManifest != null)
            {
                // Required stages are the manifest group ids that have at least one target, sorted
                // by catalog order. Example: groups A (order 2), B (no targets), C (unknown) give
                // [A, C]. Unknown ids sort last at int.MaxValue, and because OrderBy is stable
                // they keep their manifest order among themselves.
                state.RequiredStages = (state.CommonExecutionManifest.Groups ?? new List<AIExecutionGroupManifest>())
                    .Where(item => item != null && item.Targets != null && item.Targets.Count > 0)
                    .OrderBy(item =>
                    {
                        var group = AIExecutionGroupCatalog.Get(item.GroupId);
                        return group == null ? int.MaxValue : group.Order;
                    })
                    .Select(item => item.GroupId)
                    .ToList();
            }
            else if (state.CoreProject != null)
                state.RequiredStages = AIDesignCompletionStageCatalog.DeriveRequiredStages(state.CoreProject).ToList();
            else
                state.RequiredStages = state.RequiredStages ?? new List<string>();
            // Each list is copied, or replaced by an empty list when the classification has none,
            // so the state never shares or holds a null list.
            state.ContractProfiles = classification.ContractProfiles?.ToList() ?? new List<string>();
            state.ExcludedObjectFamilies = classification.ExcludedObjectFamilies?.ToList() ?? new List<string>();
            state.ScopeReason = classification.ScopeReason;
            state.ProhibitImplicitObjectCreation = classification.ProhibitImplicitObjectCreation;
            // Duplicate type numbers are removed, so [3, 3, 7] is stored as [3, 7].
            state.ExplicitCreationGnTypes = classification.ExplicitCreationGnTypes?.Distinct().ToList() ?? new List<int>();
            state.ExplicitObjectTypeOrder = classification.ExplicitObjectTypeOrder?.ToList() ?? new List<string>();
            // Aligns the saved stage records with the chosen definitions after the required stages
            // and scope fields have been refreshed.
            state.SynchronizeStages(definitions);
            if (state.ExecutionPlan != null)
            {
                // Completion criteria are registered with the plan id only when an execution plan
                // exists; design-only runs register none.
                operationTools.SetTaskCompletionCriteria(
                    planId,
                    AIHighLevelTaskStageCatalog.GetTaskCompletionCriteria(state.ExecutionPlan));
            }

            AISemanticOperationCatalog freshCatalog = null;
            if (state.ExecutionPlan != null)
            {
                // A fresh operation catalog is fetched only for plans. It counts as unusable when
                // null, empty or versioned "unavailable", and the copy saved at the task's start
                // is used instead.
                freshCatalog = operationTools.GetSemanticOperationCatalog(entry.Role);
                if (freshCatalog == null || freshCatalog.Operations == null
                    || freshCatalog.Operations.Count == 0
                    || string.Equals(freshCatalog.Version, "unavailable", StringComparison.OrdinalIgnoreCase))
                {
                    freshCatalog = state.InitialOperationCatalog;
                }
            }

            // The execution object catalog is likewise loaded only when an execution plan exists
            // and is null otherwise.
            var executionObjectCatalog = state.ExecutionPlan == null ? null : operationTools.GetExecutionObjectTypeCatalog();
            var freshCompactSnapshot = operationTools.GetCompactModelTreeSnapshot(entry.Role);
            if (freshCompactSnapshot == null || string.Equals(freshCompactSnapshot.Version, "unavailable", StringComparison.OrdinalIgnoreCase))
            {
                // An unusable fresh snapshot falls back to the latest saved snapshot, then to the
                // initial one.
                freshCompactSnapshot = state.CurrentModelTreeSnapshot ?? state.InitialModelTreeSnapshot;
            }

            // The "initial" fields are overwritten with whatever was chosen above. When there is
            // no execution plan, freshCatalog is null and so the saved catalog is cleared.
            state.InitialOperationCatalog = freshCatalog;
            state.InitialModelTreeSnapshot = freshCompactSnapshot;
            var snapshot = freshCompactSnapshot;
            state.CurrentModelTreeSnapshot = snapshot;
            // This throw happens before any save, so none of the state changes made above are
            // written when no usable snapshot exists.
            if (snapshot == null || string.Equals(snapshot.Version, "unavailable", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Многоэтапный workflow не может быть запущен без compact model_tree_snapshot.");
            }
            // Built once from the starting snapshot and reused by every stage except design
            // completion, which builds its own context.
            var taskDefinitionContext = BuildTaskDefinitionCurrentModelContext(
                snapshot,
                relationWorkingObject,
                entry.Role,
                entry);
            // Collects tool calls across all stages of this call, so their sequence numbers
            // continue from stage to stage.
            var aggregatedToolCalls = new List<AIExecutedToolCall>();
            var allKnowledge = new List<AIKnowledgeBaseReference>();
            if (initialKnowledge != null)
                allKnowledge.AddRange(initialKnowledge);

            // Same resume condition as the stage selection above: when design has already been
            // lowered into a manifest, no design stage runs again and control goes straight to
            // manifest execution.
            if (state.CommonExecutionManifest != null
                && state.CompletedStageIds.Contains("design_completion", StringComparer.OrdinalIgnoreCase)
                && !string.Equals(state.CompletedProject?.SolutionKind, "design_only", StringComparison.OrdinalIgnoreCase))
            {
                checkpoints.Save(state);
                return await ExecuteCommonExecutionManifestAsync(
                    entry,
                    planId,
                    classification,
                    state.CommonExecutionManifest,
                    state,
                    checkpoints,
                    aggregatedToolCalls,
                    cancellationToken).ConfigureAwait(false);
            }

            // Saved before the loop so that a resumed or newly created state is on disk even if
            // the first stage throws.
            checkpoints.Save(state);
            ReportStageProgress(entry.Id, state, null, AIHighLevelTaskProgressEventType.TaskStarted,
                state.CoreProject == null
                    ? "Начато проектирование по компактному снимку текущей модели."
                    : "Восстановлен двухраундовый DESIGN workflow из сохраненного Core Project.");
            // Holds the most recent successful stage result; it stays null when every stage was
            // already completed in an earlier run.
            AIAdvancedChatResult overallResult = null;
            // stageIndex can be reassigned inside the loop after the stage list is rebuilt, so the
            // loop bound re-reads the current list each time.
            for (var stageIndex = 0; stageIndex < definitions.Count; stageIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var stage = definitions[stageIndex];
                // Skipping completed stage ids is what lets a resumed run pick up where it
                // stopped.
                if (state.CompletedStageIds.Contains(stage.StageId, StringComparer.OrdinalIgnoreCase))
                    continue;

                state.CurrentStageId = stage.StageId;
                state.CurrentStageName = stage.StageName;
                state.UpdatedAtUtc = DateTime.UtcNow;
                ReportStageProgress(entry.Id, state, stage, AIHighLevelTaskProgressEventType.StageStarted, "Начат короткий контракт этапа.");

                // New chunks are added to the running knowledge list only when their ChunkId is
                // not already present. The UI event below still receives this stage's full list,
                // duplicates included.
                var knowledge = FindStageKnowledge(entry.Prompt, state, stage, intent);
                foreach (var chunk in knowledge)
                {
                    if (chunk != null && !allKnowledge.Any(item => item.ChunkId == chunk.ChunkId))
                        allKnowledge.Add(chunk);
                }

                controller.PostToUi(() =>
                {
                    controller.RaiseAiKnowledgeBaseUsed(new AIKnowledgeBaseUsageEventArgs { Action = $"Этап {stage.StageIndex}/{stage.StageCount}", Intent = intent, Chunks = knowledge });
                    controller.RaiseAiTaskProgress(new AITaskProgressEventArgs { TaskId = entry.Id, Status = "in_progress", CurrentStepMessage = $"Этап {stage.StageIndex}/{stage.StageCount}: {stage.StageName}" });
                });

                // Opens the stage for the plan with its criteria and no-mutation allowance. No
                // operation catalog is passed here, only the current snapshot.
                operationTools.BeginStage(planId, stage.StageId, stage.StageName, stage.StageIndex, stage.StageCount, stage.RequiredCompletionCriteria, stage.AllowNoMutation, null, snapshot);
                // Only the task definition stage gets the task-definition tool set; every other
                // stage gets the read-only design tools.
                var stageTools = string.Equals(stage.StageId, "task_definition", StringComparison.OrdinalIgnoreCase)
                    ? client.CreateTaskDefinitionTools(entry.Role)
                    : client.CreateReadOnlyDesignTools(entry.Role);
                // The projection is built only to test whether it is empty.
                var hasExecutionMaterial = BuildExecutionRoutingMaterialProjection(entry).Count > 0;
                if (!hasExecutionMaterial)
                {
                    // Without execution material, remove only the
                    // execution-material tools, never ordinary context reads.
                    stageTools = stageTools
                        .Where(tool => tool != null
                            && tool.Function != null
                            && !string.Equals(tool.Function.Name, "context_get_execution_material_contract", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(tool.Function.Name, "context_get_material_chunk", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }
                // A null context, a missing token or a false value all count as no history, and
                // then every tool whose name starts with "topic_history_" is removed.
                var historyAvailable = taskDefinitionContext?.SelectToken("source_context.history.available")?.Value<bool>() == true;
                if (!historyAvailable)
                {
                    stageTools = stageTools
                        .Where(tool => tool != null
                            && tool.Function != null
                            && !tool.Function.Name.StartsWith("topic_history_", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }
                // Design completion gets a context rebuilt from the current snapshot and the saved
                // state, which by then holds the core project.
                var currentModelContext = taskDefinitionContext;
                if (string.Equals(stage.StageId, "design_completion", StringComparison.OrdinalIgnoreCase))
                {
                    currentModelContext = BuildDesignCompletionCurrentModelContext(
                        snapshot,
                        state,
                        entry.Role);
                }
                // The final validation stage must confirm the whole task, while other stages
                // confirm only themselves. Web search is required, with at least 2 fetched
                // sources, only for the task definition stage under the web-research intent;
                // otherwise the minimum is 0.
                var request = new AIChatRequest
                {
                    Model = client.DefaultModel,
                    Temperature = 0.1f,
                    Messages = BuildStageMessages(entry, state, stage, knowledge, null, snapshot, executionObjectCatalog, currentModelContext),
                    Tools = stageTools,
                    ToolChoice = "auto",
                    WorkflowCompletionMode = stage.IsFinalValidation ? "task" : "stage",
                    ExpectedStageId = stage.StageId,
                    ExpectedStageName = stage.StageName,
                    ExpectedStageIndex = stage.StageIndex,
                    ExpectedStageCount = stage.StageCount,
                    StageExecutionTargets = new List<AIExecutionRuntimeTarget>(),
                    TechnicalContext = BuildStageTechnicalContext(entry, state, stage, planId, null, snapshot),
                    WebSearchRequired = string.Equals(intent, "web_research_with_synthesis", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(stage.StageId, "task_definition", StringComparison.OrdinalIgnoreCase),
                    MinimumWebFetchSources = string.Equals(intent, "web_research_with_synthesis", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(stage.StageId, "task_definition", StringComparison.OrdinalIgnoreCase)
                        ? 2
                        : 0
                };
                // Both markers are added to every design stage's technical context whenever one
                // was built.
                if (request.TechnicalContext != null)
                {
                    request.TechnicalContext["decision_mode"] = "semantic_design";
                    request.TechnicalContext["design_target_catalog_version"] = "fixed_target_catalog";
                }
                // A snapshot is recorded before the request goes out, so it exists even if the
                // call fails or is cancelled.
                client.SaveTechnicalSnapshot(request.TechnicalContext, "level_1_design_stage_started", "in_progress");
                string activeToolName = null;
                var result = await client.SendChatRequestWithToolsAsync(
                    request,
                    toolName =>
                    {
                        // The callback only tracks the current tool name and posts a status update
                        // to the UI thread; no elapsed time or call index is reported.
                        activeToolName = toolName;
                        controller.PostToUi(() => controller.RaiseAiProgressStatusChanged(new AIProgressStatusEventArgs
                        {
                            Agent = controller.Agent?.Name ?? "Агент",
                            ToolName = toolName,
                            ToolRequestIndex = null,
                            ToolCallIndex = null,
                            ElapsedSeconds = 0,
                            Message = "Выполняется этап: " + (toolName ?? "без инструмента")
                        }));
                    },
                    cancellationToken).ConfigureAwait(false);
                // Sequence numbers run across stages: if earlier stages produced 3 calls, this
                // stage's first call becomes 4. Null calls are dropped and do not use up a number.
                foreach (var call in result.ExecutedToolCalls ?? new List<AIExecutedToolCall>())
                {
                    if (call == null) continue;
                    call.Sequence = aggregatedToolCalls.Count + 1;
                    aggregatedToolCalls.Add(call);
                }

                // Final validation is judged by the task flag and every other stage by the stage
                // flag, matching the completion mode sent in the request.
                var stageCompleted = stage.IsFinalValidation ? result.TaskCompleted : result.StageCompleted;
                if (!stageCompleted)
                {
                    // The model's own content is returned as is; only an empty reply is replaced
                    // by a generic "not confirmed" message.
                    state.Status = "failed";
                    state.LastError = string.IsNullOrWhiteSpace(result.Content)
                        ? "Этап не подтвержден контрольным инструментом."
                        : result.Content;
                    state.UpdatedAtUtc = DateTime.UtcNow;
                    checkpoints.Save(state);
                    ReportStageProgress(entry.Id, state, stage, AIHighLevelTaskProgressEventType.StageFailed, state.LastError);
                    result.ExecutedToolCalls = aggregatedToolCalls;
                    return result;
                }

                if (string.Equals(stage.StageId, "task_definition", StringComparison.OrdinalIgnoreCase))
                {
                    // The task definition stage must produce a core project through its tool
                    // calls; without one the task fails here and nothing is accumulated.
                    var coreProject = ExtractDesignCoreProject(result.ExecutedToolCalls);
                    if (coreProject == null)
                    {
                        state.Status = "failed";
                        state.LastError = "DESIGN Call 1 завершился без core_project.";
                        checkpoints.Save(state);
                        result.Content = state.LastError;
                        result.ExecutedToolCalls = aggregatedToolCalls;
                        return result;
                    }
                    try
                    {
                        // A core project that cannot be mapped to the typed form fails the task
                        // and puts the exception message in LastError.
                        state.CoreProject = coreProject.ToObject<AIDesignCoreProject>();
                    }
                    catch (Exception ex)
                    {
                        state.Status = "failed";
                        state.LastError = $"Не удалось прочитать AI-friendly Core Project: {ex.Message}";
                        checkpoints.Save(state);
                        result.Content = state.LastError;
                        result.ExecutedToolCalls = aggregatedToolCalls;
                        return result;
                    }
                    // A null conversion result becomes an empty core project, so the
                    // required-stage derivation and the SolutionKind check below never see null.
                    if (state.CoreProject == null)
                        state.CoreProject = new AIDesignCoreProject();
                    state.RequiredStages = AIDesignCompletionStageCatalog.DeriveRequiredStages(state.CoreProject).ToList();
                    // SolutionKind "design_only" (any letter case) switches the task mode to
                    // model_design_only; any other value, including null, means
                    // create_or_complete_solution.
                    state.TaskMode = string.Equals(
                        state.CoreProject.SolutionKind,
                        "design_only",
                        StringComparison.OrdinalIgnoreCase)
                        ? "model_design_only"
                        : "create_or_complete_solution";
                    client.SaveTechnicalSnapshot(
                        BuildStageTechnicalContext(entry, state, stage, planId, freshCatalog, snapshot),
                        "design_call_1_core_project_completed",
                        "in_progress");
                }

                if (string.Equals(stage.StageId, "design_completion", StringComparison.OrdinalIgnoreCase))
                {
                    // Mirrors the core project handling for the second design call, this time
                    // requiring a completed project.
                    var completedProject = ExtractDesignCompletedProject(result.ExecutedToolCalls);
                    if (completedProject == null)
                    {
                        state.Status = "failed";
                        state.LastError = "DESIGN Call 2 завершился без completed_project.";
                        checkpoints.Save(state);
                        result.Content = state.LastError;
                        result.ExecutedToolCalls = aggregatedToolCalls;
                        return result;
                    }
                    try
                    {
                        state.CompletedProject = completedProject.ToObject<AIDesignCompletedProject>();
                    }
                    catch (Exception ex)
                    {
                        state.Status = "failed";
                        state.LastError = $"Не удалось прочитать AI-friendly Completed Project: {ex.Message}";
                        checkpoints.Save(state);
                        result.Content = state.LastError;
                        result.ExecutedToolCalls = aggregatedToolCalls;
                        return result;
                    }
                    if (state.CompletedProject == null)
                        state.CompletedProject = new AIDesignCompletedProject();
                    // Required stages are derived again from the core project, not from the
                    // completed project just read.
                    state.RequiredStages = AIDesignCompletionStageCatalog.DeriveRequiredStages(state.CoreProject)
                        .ToList();
                }

                AccumulateDeterministicStageState(state, stage, result.ExecutedToolCalls);
                // Every unresolved error in the state is checked, including errors kept from
                // earlier stages. The first one the policy marks as blocking fails the task, and
                // its "message" becomes LastError.
                var blockingError = state.UnresolvedErrors.OfType<JObject>().FirstOrDefault(item => AIOperationFailurePolicy.IsBlockingError(item));
                if (blockingError != null)
                {
                    state.Status = "failed";
                    state.LastError = blockingError.Value<string>("message");
                    state.UpdatedAtUtc = DateTime.UtcNow;
                    checkpoints.Save(state);
                    result.Content = state.LastError;
                    result.ExecutedToolCalls = aggregatedToolCalls;
                    return result;
                }

                // The stage is marked complete before the special cases below, so later steps run
                // on a state that already counts it done, and a returned or resumed run will not
                // repeat it.
                if (!state.CompletedStageIds.Contains(stage.StageId, StringComparer.OrdinalIgnoreCase))
                    state.CompletedStageIds.Add(stage.StageId);

                var needsSummaryCheckpoint = ShouldCreateSummaryCheckpoint(stage.StageId);
                if (needsSummaryCheckpoint)
                {
                    ReportStageProgress(entry.Id, state, stage, AIHighLevelTaskProgressEventType.SummarizationStarted,
                        "Формируется контрольный снимок состояния задачи.");
                    // The registry is applied to the snapshot together with the count of completed
                    // operations. The updated snapshot is used by every later stage of this call.
                    snapshot = ApplyObjectRegistryToSnapshot(snapshot, state.ObjectRegistry, state.CompletedOperations.Count);
                    state.CurrentModelTreeSnapshot = snapshot;
                    state.StageNarrativeSummaries[stage.StageId] = ExtractStageCompletionSummary(result.ExecutedToolCalls);
                    state.StageSummaries[stage.StageId] = BuildDeterministicCheckpointSummary(state, stage);
                    state.LastSummaryCheckpointStageId = stage.StageId;
                }
                // Only the final validation stage sets "completed" here; the cases below may still
                // change the status.
                state.Status = stage.IsFinalValidation ? "completed" : "in_progress";
                state.LastError = null;
                state.UpdatedAtUtc = DateTime.UtcNow;
                if (string.Equals(stage.StageId, "task_definition", StringComparison.OrdinalIgnoreCase))
                {
                    // Open questions in the core project stop the task and return its blocking
                    // requirements as a bulleted list for the user.
                    if (HasTaskDefinitionUnresolved(state.CoreProject))
                    {
                        state.Status = "awaiting_user_input";
                        checkpoints.Save(state);
                        result.Content = "Для продолжения проектирования нужны уточнения:\r\n- " + string.Join("\r\n- ", state.CoreProject.BlockingRequirements);
                        result.ExecutedToolCalls = aggregatedToolCalls;
                        return result;
                    }
                    // The stage list is rebuilt from the new core project. The loop then continues
                    // from the index of task_definition in the new list, so its increment lands on
                    // the next stage. If task_definition is not in the new list, the index is -1
                    // and the loop restarts at 0, where completed stages are skipped.
                    definitions = AIHighLevelTaskStageCatalog.CreateFromCoreProject(state.CoreProject, entry.Prompt);
                    state.SynchronizeStages(definitions);
                    UpdateCheckpointNextStage(state, stage.StageId);
                    stageIndex = definitions.FindIndex(item => string.Equals(item.StageId, "task_definition", StringComparison.OrdinalIgnoreCase));
                    checkpoints.Save(state);
                    ReportStageProgress(entry.Id, state, stage, AIHighLevelTaskProgressEventType.StageCompleted,
                        "AI-friendly Core Project спроектирован; следующий DESIGN-этап будет завершать его semantic requirements.");
                    overallResult = result;
                    continue;
                }

                if (string.Equals(stage.StageId, "design_completion", StringComparison.OrdinalIgnoreCase))
                {
                    // A null completed project is treated as having no blockers. Either the
                    // explicit user-input flag or any listed blocker stops the task.
                    var designBlockers = state.CompletedProject?.BlockingRequirements ?? new List<string>();
                    if (state.CompletedProject?.RequiresUserInput == true || designBlockers.Count > 0)
                    {
                        state.Status = "awaiting_user_input";
                        checkpoints.Save(state);
                        result.Content = "Проектирование завершено, но до execution нужно снять DESIGN blockers:\r\n- "
                            + string.Join("\r\n- ", designBlockers);
                        result.ExecutedToolCalls = aggregatedToolCalls;
                        ReportStageProgress(entry.Id, state, stage, AIHighLevelTaskProgressEventType.StageCompleted,
                            "AI-friendly Completed Project сформирован; execution ожидает снятия проектных blockers.");
                        return result;
                    }
                    // A design-only result skips lowering and the loop simply goes on to any
                    // remaining stages.
                    if (state.CompletedProject != null
                        && string.Equals(
                            state.CompletedProject.SolutionKind,
                            "design_only",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        checkpoints.Save(state);
                        ReportStageProgress(entry.Id, state, stage, AIHighLevelTaskProgressEventType.StageCompleted,
                            "AI-friendly Completed Project проверен; проектирование завершено.");
                        overallResult = result;
                        continue;
                    }

                    ReportStageProgress(entry.Id, state, stage, AIHighLevelTaskProgressEventType.OperationStarted,
                        "Механически формируется execution manifest из Completed Project.");
                    // Lowering turns the completed project into an execution manifest without
                    // another model call. A failure is marked terminal and its errors are joined
                    // with "; ".
                    var lowering = AIDesignExecutionManifestLowering.Lower(state.CompletedProject);
                    if (!lowering.Success)
                    {
                        var loweringError = "Не удалось выполнить deterministic DESIGN lowering: "
                            + string.Join("; ", lowering.Errors ?? new List<string>());
                        state.Status = "failed";
                        state.LastError = loweringError;
                        state.UpdatedAtUtc = DateTime.UtcNow;
                        checkpoints.Save(state);
                        ReportStageProgress(entry.Id, state, stage, AIHighLevelTaskProgressEventType.StageFailed, loweringError);
                        result.Content = loweringError;
                        result.TerminalFailure = true;
                        result.FailureReason = loweringError;
                        result.ExecutedToolCalls = aggregatedToolCalls;
                        return result;
                    }

                    var manifest = lowering.Manifest;
                    // The group results are reset and the stage list and required stages are
                    // rebuilt from the manifest, using the same ordering as at the start of the
                    // run. Once saved, a later run takes the resume path that goes straight to
                    // manifest execution.
                    state.CommonExecutionManifest = manifest;
                    state.CommonExecutionGroupResults = new JObject();
                    definitions = BuildDesignCommonExecutionStages(manifest);
                    state.SynchronizeStages(definitions);
                    state.RequiredStages = (manifest.Groups ?? new List<AIExecutionGroupManifest>())
                        .Where(item => item != null && item.Targets != null && item.Targets.Count > 0)
                        .OrderBy(item =>
                        {
                            var group = AIExecutionGroupCatalog.Get(item.GroupId);
                            return group == null ? int.MaxValue : group.Order;
                        })
                        .Select(item => item.GroupId)
                        .ToList();
                    UpdateCheckpointNextStage(state, stage.StageId);
                    checkpoints.Save(state);
                    ReportStageProgress(entry.Id, state, stage, AIHighLevelTaskProgressEventType.StageCompleted,
                        "Completed Project проверен и механически lowered в Unified Execution Manifest; выполнение передано на общий второй уровень.");
                    // The snapshot recorded for this handoff carries the full manifest in addition
                    // to the usual stage context.
                    var loweringSnapshot = BuildStageTechnicalContext(entry, state, stage, planId, freshCatalog, snapshot);
                    loweringSnapshot["common_execution_manifest"] = JObject.FromObject(manifest);
                    client.SaveTechnicalSnapshot(loweringSnapshot, "design_execution_lowering_completed", "in_progress");

                    // Execution of the manifest takes over; the remaining design stages in this
                    // loop are not visited.
                    return await ExecuteCommonExecutionManifestAsync(
                        entry,
                        planId,
                        classification,
                        manifest,
                        state,
                        checkpoints,
                        aggregatedToolCalls,
                        cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Every stage other than task definition and design completion is saved here.
                    // The message depends on whether a summary checkpoint was taken.
                    checkpoints.Save(state);
                    ReportStageProgress(entry.Id, state, stage, AIHighLevelTaskProgressEventType.StageCompleted,
                        needsSummaryCheckpoint
                            ? "Этап проверен; компактный checkpoint состояния сохранен."
                            : "Этап проверен; детерминированное состояние обновлено без нового checkpoint.");
                }

                // The snapshot label and status depend on whether this stage was the final
                // validation.
                client.SaveTechnicalSnapshot(
                    BuildStageTechnicalContext(entry, state, stage, planId, freshCatalog, snapshot),
                    stage.IsFinalValidation ? "final_validation_completed" : "level_2_stage_completed",
                    stage.IsFinalValidation ? "completed" : "in_progress");
                overallResult = result;
            }

            // When every stage was already completed, no request is sent, and a synthesized result
            // reports the task as done.
            if (overallResult == null)
                overallResult = new AIAdvancedChatResult { Content = "Длительная задача уже была завершена. Сохраненное состояние подтверждает выполнение динамического плана.", StageCompleted = true, TaskCompleted = true, ExecutedToolCalls = aggregatedToolCalls };
            // Whatever path reached here, the result carries all gathered tool calls and is marked
            // task-completed.
            overallResult.ExecutedToolCalls = aggregatedToolCalls;
            overallResult.TaskCompleted = true;
            state.Status = "completed";
            // The current stage is cleared so the saved state shows no stage in progress.
            state.CurrentStageId = null;
            state.CurrentStageName = null;
            state.UpdatedAtUtc = DateTime.UtcNow;
            checkpoints.Save(state);
            ReportStageProgress(entry.Id, state, null, AIHighLevelTaskProgressEventType.TaskCompleted, "Все запланированные этапы завершены.");
            return overallResult;
        }
    }
}
