/*
 * Runs a validated execution manifest one group at a time and saves progress after each step, so a
 * resumed run skips groups that already have a stored result. Each group gets a facts-and-schemas
 * context first. Then up to five model attempts each produce a package, which is validated and
 * executed. Successful results and satisfied targets build up across attempts, and the remaining
 * errors go back to the model as correction context. The progress state, the working copy of group
 * results, the created-object records and one call list with its sequence and round counters are
 * shared by all groups. Every failure path follows the same order: mark the stage failed in
 * operationTools, save the state, report progress, and return a terminal result that carries the
 * calls made so far.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Office.Tools.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        /// <summary>
        /// Returns a terminal failure as soon as any group fails. Success is returned only after
        /// every non-empty group has finished or was already recorded as complete. The caller may
        /// pass an existing progress state to resume. It may also pass a null repository, in which
        /// case nothing is persisted.
        /// </summary>
        private async Task<AIAdvancedChatResult> ExecuteCommonExecutionManifestAsync(
            AIConversationEntry entry,
            string planId,
            AIHighLevelTaskClassification classification,
            AICommonExecutionManifest manifest,
            AIHighLevelTaskState progressState,
            AIHighLevelTaskStateRepository progressStateRepository,
            IReadOnlyList<AIExecutedToolCall> initialCalls,
            CancellationToken cancellationToken)
        {
            // Only a Source equal to "design", in any letter case, selects DESIGN mode. A null
            // manifest falls back to DIRECT. The mode label appears in failure messages and picks
            // the wording of the final success text.
            bool isDesign = manifest != null &&
                string.Equals(manifest.Source, "design", StringComparison.OrdinalIgnoreCase);
            string displayMode = isDesign ? "DESIGN" : "DIRECT";

            // Validation runs before the null test, so ValidateManifest receives the manifest even
            // when it is null. Either failing condition returns before operationTools is told
            // about stages and before any progress state is created or saved.
            var manifestValidation = AICommonExecutionRuntime.ValidateManifest(manifest);
            if (manifest == null || !manifestValidation.Success)
            {
                return new AIAdvancedChatResult
                {
                    TerminalFailure = true,
                    FailureReason = displayMode +
                        " execution manifest технически некорректен: " +
                        BuildCommonExecutionIssueSummary(manifestValidation),
                    Content = "Не удалось подготовить общий execution manifest."
                };
            }

            // Null groups and groups without targets are dropped. The rest are sorted by the
            // catalog Order, and groups missing from the catalog sort last through int.MaxValue.
            // OrderBy is stable, so groups with equal order keep their manifest order. Example:
            // catalog orders 2, unknown and 1 give the sequence 1, 2, unknown.
            var groups = (manifest.Groups ?? new List<AIExecutionGroupManifest>())
                .Where(group => group != null && group.Targets != null && group.Targets.Count > 0)
                .OrderBy(group =>
                {
                    var definition = AIExecutionGroupCatalog.Get(group.GroupId);
                    return definition == null ? int.MaxValue : definition.Order;
                })
                .ToList();
            // Reached when the manifest has groups but every one is null or empty, leaving nothing
            // to execute.
            if (groups.Count == 0)
            {
                return new AIAdvancedChatResult
                {
                    TerminalFailure = true,
                    FailureReason = displayMode + " execution manifest не содержит непустых execution-групп.",
                    Content = "Выполнение не начато."
                };
            }

            // Registers the ordered group ids as the plan's required stages before any stage
            // begins, so operationTools knows the full stage list up front.
            operationTools.SetCommonExecutionRequiredStages(planId, groups.Select(group => group.GroupId));
            var stages = new List<AIHighLevelTaskStageDefinition>();
            // A new stage's StageCount comes from the saved stage list when there is one,
            // otherwise from the group count. Example: a saved state with 4 stages and a manifest
            // that now yields 3 groups gives new stages a count of 4.
            var existingStages = progressState != null && progressState.Stages != null &&
                progressState.Stages.Count > 0 ? progressState.Stages.Count : groups.Count;
            for (int i = 0; i < groups.Count; i++)
            {
                var group = groups[i];
                var definition = AIExecutionGroupCatalog.Get(group.GroupId);
                // A saved stage is matched to the group by id, ignoring case. Null entries in the
                // saved list are tolerated.
                var existing = progressState == null || progressState.Stages == null ? null :
                    progressState.Stages.FirstOrDefault(item =>
                        string.Equals(item == null ? null : item.StageId, group.GroupId, StringComparison.OrdinalIgnoreCase));

                // A stage found in saved state keeps its name, index and count, so resumed
                // progress shows the same numbering as before. A new stage uses the catalog
                // display name, or the raw group id when the catalog has no entry, and a 1-based
                // index of i + 1. Every stage accepts completion without mutation and has no extra
                // completion criteria.
                stages.Add(new AIHighLevelTaskStageDefinition
                {
                    StageId = group.GroupId,
                    StageName = existing == null
                        ? (definition == null ? group.GroupId : definition.DisplayName)
                        : existing.StageName,
                    StageIndex = existing == null ? i + 1 : existing.StageIndex,
                    StageCount = existing == null ? existingStages : existing.StageCount,
                    AllowNoMutation = true,
                    RequiredCompletionCriteria = new List<string>()
                });
            }

            // A fresh state is created only when none was passed in. Its id is "direct_" plus the
            // entry id, or a new GUID without dashes when the entry is null. RequiredStages and
            // the TaskStarted report are set up only on this path; a resumed state keeps its own
            // values.
            if (progressState == null)
            {
                progressState = AIHighLevelTaskState.Create(
                    "direct_" + (entry == null ? Guid.NewGuid().ToString("N") : entry.Id),
                    planId,
                    entry == null ? null : entry.Prompt,
                    "direct_execution",
                    classification,
                    stages);
                progressState.ProgressHeader = "Выполнение запроса по прямому заданию";
                progressState.RequiredStages = groups.Select(group => group.GroupId).ToList();
                ReportStageProgress(
                    entry == null ? null : entry.Id,
                    progressState,
                    null,
                    AIHighLevelTaskProgressEventType.TaskStarted,
                    "Подготовлен план выполнения из " + groups.Count + " этапов.");
            }

            // Group results are worked on as a deep copy, so changes made during a stage do not
            // reach the progress state until that stage is committed below.
            var workbookResults = progressState.CommonExecutionGroupResults == null
                ? new JObject()
                : (JObject)progressState.CommonExecutionGroupResults.DeepClone();
            // Created objects and created ids are rebuilt from earlier group results. Context for
            // the remaining groups therefore still sees objects made before a resume.
            var createdObjectsCompact = RestoreCreatedObjectsCompact(workbookResults, groups);
            var createdGnObjectIds = RestoreCreatedGnObjectIds(workbookResults);
            // The caller's calls are copied into a new list with nulls removed; everything this
            // method records is appended to that list.
            var calls = initialCalls == null
                ? new List<AIExecutedToolCall>()
                : initialCalls.Where(item => item != null).ToList();
            // Numbering continues after the highest Sequence and Round in the initial calls.
            // Example: a maximum Sequence of 7 makes the first new call number 8.
            int callSequence = calls.Count == 0 ? 0 : calls.Max(item => item.Sequence);
            int totalRound = calls.Count == 0 ? 0 : calls.Max(item => item.Round);

            for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                // Cancellation is checked before each group and before each attempt. The thrown
                // exception leaves the last saved state as it was.
                cancellationToken.ThrowIfCancellationRequested();
                var group = groups[groupIndex];
                var stage = stages[groupIndex];
                // A group is skipped only when its id is marked complete and it also has a stored
                // result. A completed id without a result runs again.
                if (progressState.CompletedStageIds.Contains(group.GroupId, StringComparer.OrdinalIgnoreCase) &&
                    workbookResults[group.GroupId] != null)
                    continue;

                // The state is saved as in_progress with this stage as current before
                // operationTools begins the stage. An interruption then leaves the stage on
                // record.
                progressState.CurrentStageId = stage.StageId;
                progressState.CurrentStageName = stage.StageName;
                progressState.Status = "in_progress";
                progressState.LastError = null;
                progressState.UpdatedAtUtc = DateTime.UtcNow;
                if (progressStateRepository != null)
                    progressStateRepository.Save(progressState);
                operationTools.BeginCommonExecutionStage(
                    planId,
                    stage.StageId,
                    stage.StageName,
                    stage.StageIndex,
                    stage.StageCount);
                ReportStageProgress(
                    entry == null ? null : entry.Id,
                    progressState,
                    stage,
                    AIHighLevelTaskProgressEventType.StageStarted,
                    "Подготовка фактов и схем операций.");

                // The context combines the manifest, the prompt, the results of earlier groups and
                // the created objects. When the entry is null, the role defaults to Editing.
                var factsAndSchemas = operationTools.BuildCommonExecutionGroupContext(
                    manifest,
                    group.GroupId,
                    entry == null ? null : entry.Prompt,
                    workbookResults,
                    createdObjectsCompact,
                    entry == null ? AIRoleGroup.Editing.ToString() : entry.Role.ToString());
                // The context is recorded as a synthetic tool call before its success is checked,
                // so a failed context still shows up in the returned calls. It carries the current
                // totalRound, which has not yet been advanced for this group.
                callSequence++;
                calls.Add(new AIExecutedToolCall
                {
                    Round = totalRound,
                    Sequence = callSequence,
                    Id = "common_context_" + callSequence,
                    Name = "model_common_execution_context",
                    ArgumentsJson = new JObject { ["group_id"] = group.GroupId }
                        .ToString(Formatting.None),
                    ResultJson = factsAndSchemas.ToString(Formatting.None)
                });
                // Only an explicit true "success" counts; a false or missing value both fail the
                // group. The full context JSON is put into the message, trimmed to 5000
                // characters.
                if (factsAndSchemas.Value<bool?>("success") != true)
                {
                    string factsError = "Не удалось подготовить фактический контекст группы '" +
                        group.GroupId + "': " +
                        TrimText(factsAndSchemas.ToString(Formatting.None), 5000);
                    // First instance of the shared failure order: stage marked failed in
                    // operationTools, state set to failed and saved, StageFailed reported,
                    // terminal result returned with all calls recorded so far.
                    operationTools.CompleteCommonExecutionStage(planId, group.GroupId, false, factsError);
                    progressState.LastError = factsError;
                    progressState.Status = "failed";
                    progressState.UpdatedAtUtc = DateTime.UtcNow;
                    if (progressStateRepository != null)
                        progressStateRepository.Save(progressState);
                    ReportStageProgress(
                        entry == null ? null : entry.Id,
                        progressState,
                        stage,
                        AIHighLevelTaskProgressEventType.StageFailed,
                        factsError);
                    return new AIAdvancedChatResult
                    {
                        TerminalFailure = true,
                        FailureReason = factsError,
                        Content = factsError,
                        ExecutedToolCalls = calls,
                        RoundCount = totalRound
                    };
                }
                ReportStageProgress(
                    entry == null ? null : entry.Id,
                    progressState,
                    stage,
                    AIHighLevelTaskProgressEventType.OperationStarted,
                    "ИИ формирует native package по подготовленным фактам и схемам.");

                // Correction state for this group. The correction context is null on the first
                // attempt. previousItems carries the confirmed pending errors between attempts.
                // previousPackageJson is the last package that reached validation.
                // successfulResults collects every successful step across attempts.
                JObject correctionContext = null;
                JArray previousItems = new JArray();
                JObject previousPackageJson = null;
                string previousErrorSignature = null;
                bool stageCompleted = false;
                JObject stageResult = null;
                JArray successfulResults = new JArray();
                // The set of target ids a package may satisfy: the group's manifest target ids,
                // trimmed and compared without case. Blank ids are dropped and duplicates collapse
                // into one.
                var previouslyReportedTargetIds = new HashSet<string>(
                    (group.Targets ?? new List<AIExecutionTargetManifestItem>())
                        .Where(target => target != null && !string.IsNullOrWhiteSpace(target.TargetId))
                        .Select(target => target.TargetId.Trim()),
                    StringComparer.OrdinalIgnoreCase);
                // Grows as successful results claim targets. It is passed to validation and
                // execution, so later attempts know which targets are already closed.
                var satisfiedTargetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // identicalFailureCount tracks consecutive identical execution failures.
                // correctionRound counts tool calls made inside package generation, across all
                // attempts.
                int identicalFailureCount = 0;
                int correctionRound = 0;

                // Each group gets at most five package attempts. Every attempt advances
                // totalRound, including attempts that end early through continue.
                for (int attempt = 1; attempt <= 5; attempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    totalRound++;
                    // The reflection budget is 10 minus the inner tool calls used so far, never
                    // below zero. Example: earlier attempts with 4 and 7 inner calls give a
                    // correctionRound of 11, so 0 reflections remain.
                    int reflectionsRemaining = Math.Max(0, 10 - correctionRound);
                    var innerResult = await GenerateCommonExecutionGroupPackageAsync(
                        entry,
                        factsAndSchemas,
                        correctionContext,
                        attempt,
                        isDesign,
                        reflectionsRemaining,
                        cancellationToken).ConfigureAwait(false);
                    // Inner calls are counted toward the reflection budget. They are renumbered
                    // into the outer sequence by changing their Sequence in place, then appended.
                    if (innerResult != null && innerResult.ExecutedToolCalls != null)
                    {
                        correctionRound += innerResult.ExecutedToolCalls.Count(item => item != null);
                        foreach (var call in innerResult.ExecutedToolCalls.Where(item => item != null))
                        {
                            callSequence++;
                            call.Sequence = callSequence;
                            calls.Add(call);
                        }
                    }
                    // A missing or terminal generation result fails the whole run at once, without
                    // using the remaining attempts. A fixed message is used when no reason is
                    // given.
                    if (innerResult == null || innerResult.TerminalFailure)
                    {
                        string failure = innerResult != null &&
                            !string.IsNullOrWhiteSpace(innerResult.FailureReason)
                            ? innerResult.FailureReason
                            : "ИИ не смог сформировать native package группы.";
                        operationTools.CompleteCommonExecutionStage(planId, group.GroupId, false, failure);
                        progressState.LastError = failure;
                        progressState.Status = "failed";
                        progressState.UpdatedAtUtc = DateTime.UtcNow;
                        if (progressStateRepository != null)
                            progressStateRepository.Save(progressState);
                        ReportStageProgress(
                            entry == null ? null : entry.Id,
                            progressState,
                            stage,
                            AIHighLevelTaskProgressEventType.StageFailed,
                            failure);
                        return new AIAdvancedChatResult
                        {
                            TerminalFailure = true,
                            FailureReason = failure,
                            Content = failure,
                            ExecutedToolCalls = calls,
                            RoundCount = totalRound
                        };
                    }

                    // Copies of the pending errors and the previous package taken before this
                    // attempt changes them. They are used later to find pending errors the new
                    // package left out and steps from the earlier package it dropped.
                    var currentItems = (JArray)previousItems.DeepClone();
                    var currentPackageJson = previousPackageJson == null
                        ? null
                        : (JObject)previousPackageJson.DeepClone();
                    // A null package means the reply could not be read as one package object.
                    // extractedJson reports that the object had to be cut out of surrounding text.
                    JObject package = TryParseCommonExecutionPackage(innerResult.Content, out bool extractedJson);
                    // An unparseable reply uses up an attempt. The JSON error is added or replaced
                    // in the pending list, and the correction context is rebuilt around the last
                    // valid package. Five such replies in a row lead to the correction-failure
                    // path below the loop.
                    if (package == null)
                    {
                        previousItems = AddOrReplaceCommonExecutionError(previousItems, new JObject
                        {
                            ["error_id"] = "package_json_invalid",
                            ["code"] = "package_json_invalid",
                            ["path"] = "response",
                            ["message"] = "Ответ не удалось получить как один JSON-объект common package по заданной схеме после одной технической попытки извлечения JSON."
                        });
                        correctionContext = BuildCommonExecutionCorrectionContext(
                            "package_json",
                            previousPackageJson,
                            previousItems,
                            successfulResults,
                            null);
                        continue;
                    }

                    // Extraction does not change the outcome; it only produces a progress note.
                    if (extractedJson)
                    {
                        ReportStageProgress(
                            entry == null ? null : entry.Id,
                            progressState,
                            stage,
                            AIHighLevelTaskProgressEventType.OperationStarted,
                            "Ответ ИИ содержал лишнее оформление; Runtime один раз технически извлек единственный валидный common package JSON без изменения его содержимого.");
                    }
                    // Once a reply parses, any earlier JSON-format error is cleared from the
                    // pending list.
                    previousItems = RemoveCommonExecutionError(previousItems, "package_json_invalid");
                    // A blocked_contract_gap status ends the group and the whole run right away,
                    // with no retry. Missing target id, reason code or reason get default values.
                    // The returned Content is the gap JSON, including all successful results,
                    // rather than the message text.
                    if (string.Equals(
                        package.Value<string>("status"),
                        "blocked_contract_gap",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        string targetId = package.Value<string>("target_id");
                        string reasonCode = package.Value<string>("reason_code");
                        string reason = package.Value<string>("reason");
                        if (string.IsNullOrWhiteSpace(targetId))
                            targetId = "unknown_target";
                        if (string.IsNullOrWhiteSpace(reasonCode))
                            reasonCode = "required_operation_not_available";
                        if (string.IsNullOrWhiteSpace(reason))
                            reason = "Исчерпывающий operation_schema_groups не позволяет полностью реализовать target.";

                        JObject contractGap = new JObject
                        {
                            ["success"] = false,
                            ["status"] = "blocked_contract_gap",
                            ["group_id"] = group.GroupId,
                            ["target_id"] = targetId,
                            ["reason_code"] = reasonCode,
                            ["reason"] = reason,
                            ["successful_results_all"] = successfulResults.DeepClone()
                        };
                        callSequence++;
                        calls.Add(new AIExecutedToolCall
                        {
                            Round = totalRound,
                            Sequence = callSequence,
                            Id = "common_contract_gap_" + callSequence,
                            Name = "model_common_execution_contract_gap",
                            ArgumentsJson = new JObject { ["group_id"] = group.GroupId }
                                .ToString(Formatting.None),
                            ResultJson = contractGap.ToString(Formatting.None)
                        });
                        string blockedError = "COMMON EXECUTE заблокирован contract gap для target_id='" +
                            targetId + "' (" + reasonCode + "): " + reason;
                        operationTools.CompleteCommonExecutionStage(
                            planId,
                            group.GroupId,
                            false,
                            blockedError);
                        progressState.LastError = blockedError;
                        progressState.Status = "failed";
                        progressState.UpdatedAtUtc = DateTime.UtcNow;
                        if (progressStateRepository != null)
                            progressStateRepository.Save(progressState);
                        ReportStageProgress(
                            entry == null ? null : entry.Id,
                            progressState,
                            stage,
                            AIHighLevelTaskProgressEventType.StageFailed,
                            blockedError);
                        return new AIAdvancedChatResult
                        {
                            TerminalFailure = true,
                            FailureReason = blockedError,
                            Content = contractGap.ToString(Formatting.None),
                            ExecutedToolCalls = calls,
                            RoundCount = totalRound
                        };
                    }

                    // True only when the pending list is non-empty and every entry is the
                    // unsatisfied-targets code. An empty list gives false because of the count
                    // guard.
                    bool onlyPendingErrorsRemain = previousItems.Count > 0 &&
                        previousItems.OfType<JObject>().All(error =>
                            string.Equals(
                                error.Value<string>("code"),
                                "manifest_targets_unsatisfied",
                                StringComparison.OrdinalIgnoreCase));

                    // A package that claims completion without mutation is rejected while other
                    // confirmed errors are still pending. The rejection is recorded as an error,
                    // and the package is not stored as previousPackageJson. It is accepted when
                    // nothing is pending or only unsatisfied targets remain.
                    if (package.Value<bool?>("complete_without_mutation") == true &&
                        previousItems.Count > 0 &&
                        !onlyPendingErrorsRemain)
                    {
                        previousItems = AddOrReplaceCommonExecutionError(previousItems, new JObject
                        {
                            ["error_id"] = "pending_error_not_revalidated",
                            ["code"] = "pending_error_not_revalidated",
                            ["path"] = "complete_without_mutation",
                            ["message"] = "complete_without_mutation нельзя принять, пока ранее подтвержденные native/schema pending_errors не проверены на новом полном package."
                        });
                        correctionContext = BuildCommonExecutionCorrectionContext(
                            "pending_error_revalidation",
                            previousPackageJson,
                            previousItems,
                            successfulResults,
                            null);
                        continue;
                    }

                    // An accepted no-mutation completion runs nothing. It reports every manifest
                    // target id as satisfied, in sorted order, and none as remaining. The package
                    // reason is copied as is, or set to JSON null.
                    if (package.Value<bool?>("complete_without_mutation") == true)
                    {
                        var noMutationResult = new JObject
                        {
                            ["success"] = true,
                            ["complete_without_mutation"] = true,
                            ["reason"] = package["reason"] == null ? JValue.CreateNull() : package["reason"].DeepClone(),
                            ["targets"] = JArray.FromObject(
                                group.Targets ?? new List<AIExecutionTargetManifestItem>()),
                            ["satisfied_target_ids"] = new JArray(
                                previouslyReportedTargetIds.OrderBy(value => value, StringComparer.OrdinalIgnoreCase)),
                            ["remaining_target_ids"] = new JArray(),
                            ["successful_results_all"] = successfulResults.DeepClone()
                        };
                        stageResult = noMutationResult;
                        stageCompleted = true;
                        break;
                    }

                    // Only packages that reach validation become the previous package for the next
                    // correction round.
                    previousPackageJson = (JObject)package.DeepClone();
                    var currentPackageItems = package["items"] as JArray;
                    // The validation outcome only decides which progress message is reported. The
                    // package is executed afterwards in both cases.
                    var packageValidation = operationTools.ValidateCommonExecutionPackage(
                        group,
                        currentPackageItems,
                        entry == null ? AIRoleGroup.Editing.ToString() : entry.Role.ToString(),
                        satisfiedTargetIds);
                    if (!packageValidation.Success)
                    {
                        ReportStageProgress(
                            entry == null ? null : entry.Id,
                            progressState,
                            stage,
                            AIHighLevelTaskProgressEventType.OperationFailed,
                            "Пакетная проверка нашла " + packageValidation.Issues.Count +
                            " технических ошибок; Runtime выполнит только операции без ошибок и без заблокированных зависимостей.");
                    }
                    else
                    {
                        ReportStageProgress(
                            entry == null ? null : entry.Id,
                            progressState,
                            stage,
                            AIHighLevelTaskProgressEventType.OperationStarted,
                            "Пакет прошел техническую проверку; выполняются native operations в заданном ИИ порядке.");
                    }

                    // Step ids from all earlier successful results are passed to the executor, so
                    // steps that already succeeded in a previous attempt can be recognised. Blank
                    // step ids are ignored.
                    var alreadySuccessfulStepIds = new HashSet<string>(
                        successfulResults.OfType<JObject>()
                            .Select(item => item.Value<string>("step_id"))
                            .Where(value => !string.IsNullOrWhiteSpace(value)),
                        StringComparer.OrdinalIgnoreCase);

                    var packageExecution = operationTools.ExecuteCommonExecutionPackage(
                        group,
                        currentPackageItems,
                        entry == null ? AIRoleGroup.Editing.ToString() : entry.Role.ToString(),
                        planId,
                        alreadySuccessfulStepIds,
                        satisfiedTargetIds);
                    // The recorded call stores a deep copy of the items, or an empty array when
                    // the package had none, together with the raw execution result.
                    callSequence++;
                    calls.Add(new AIExecutedToolCall
                    {
                        Round = totalRound,
                        Sequence = callSequence,
                        Id = "common_package_" + callSequence,
                        Name = "model_common_execution_package",
                        ArgumentsJson = new JObject
                        {
                            ["group_id"] = group.GroupId,
                            ["items"] = currentPackageItems == null
                                ? new JArray()
                                : (JArray)currentPackageItems.DeepClone()
                        }.ToString(Formatting.None),
                        ResultJson = packageExecution.ToString(Formatting.None)
                    });
                    // Updates the working-object context and the created-object records. The
                    // created objects are later attached to the stage result and fed into the
                    // context of later groups.
                    UpdateLastWorkingObjectContextFromCommonExecution(entry, group, packageExecution);
                    UpdateCreatedObjectsCompactFromCommonExecution(
                        createdObjectsCompact,
                        createdGnObjectIds,
                        packageExecution);

                    // Each successful result is kept. Its satisfies_target_ids entries count only
                    // if, after trimming, they match a manifest target of this group, ignoring
                    // case. Example: manifest targets A and B and a claim of ["a ", "C"] mark A as
                    // satisfied and ignore C.
                    var results = packageExecution["results"] as JArray;
                    if (results != null)
                    {
                        foreach (var result in results.OfType<JObject>().Where(item =>
                            item.Value<bool?>("success") == true))
                        {
                            successfulResults.Add(result.DeepClone());
                            var satisfiedTargets = result["satisfies_target_ids"] as JArray;
                            if (satisfiedTargets != null)
                            {
                                foreach (string targetId in satisfiedTargets.Values<string>()
                                    .Where(value => !string.IsNullOrWhiteSpace(value)))
                                {
                                    if (previouslyReportedTargetIds.Contains(targetId.Trim()))
                                        satisfiedTargetIds.Add(targetId.Trim());
                                }
                            }
                        }
                    }

                    // Remaining targets are the manifest targets not yet satisfied, in sorted
                    // order. Both the satisfied and the remaining lists are written into the
                    // execution result, so they reach the correction context and the stage result.
                    var remainingTargetIds = new JArray(
                        previouslyReportedTargetIds
                            .Where(targetId => !satisfiedTargetIds.Contains(targetId))
                            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
                    packageExecution["satisfied_target_ids"] = new JArray(
                        satisfiedTargetIds.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
                    packageExecution["remaining_target_ids"] = remainingTargetIds.DeepClone();

                    // The error list starts from the execution's own pending errors. It then gains
                    // pending errors the new package left out. When a correction context exists,
                    // it also gains steps from the previous package that neither succeeded nor
                    // appear in the new items. All of these are merged through
                    // AddOrReplaceCommonExecutionError.
                    var executionErrors = BuildCommonExecutionPendingErrors(packageExecution);
                    foreach (JObject omittedPendingError in BuildOmittedPendingCommonExecutionErrors(
                        currentItems,
                        currentPackageItems).OfType<JObject>())
                        executionErrors = AddOrReplaceCommonExecutionError(executionErrors, omittedPendingError);
                    foreach (JObject missingRemainingError in BuildMissingRemainingCommonExecutionStepErrors(
                        correctionContext != null ? currentPackageJson : null,
                        successfulResults,
                        currentPackageItems).OfType<JObject>())
                        executionErrors = AddOrReplaceCommonExecutionError(executionErrors, missingRemainingError);
                    // Unsatisfied targets count as an error even when every item succeeded, which
                    // forces another attempt.
                    if (remainingTargetIds.Count > 0)
                    {
                        executionErrors = AddOrReplaceCommonExecutionError(executionErrors, new JObject
                        {
                            ["error_id"] = "manifest_targets_unsatisfied",
                            ["code"] = "manifest_targets_unsatisfied",
                            ["path"] = "items.satisfies_target_ids",
                            ["message"] = "Native package завершил свои items, но не все semantic targets текущего Manifest явно удовлетворены. Верни remaining work и закрой targets только через successful item.satisfies_target_ids.",
                            ["remaining_target_ids"] = remainingTargetIds.DeepClone()
                        });
                    }
                    // The merged errors become the pending list that the next attempt's checks and
                    // messages build on.
                    previousItems = executionErrors;
                    // The group completes only when the executor reports success, no errors are
                    // pending and no targets remain. The stage result then also lists the manifest
                    // targets and all successful results.
                    if (packageExecution.Value<bool?>("success") == true &&
                        executionErrors.Count == 0 &&
                        remainingTargetIds.Count == 0)
                    {
                        packageExecution["targets"] = JArray.FromObject(
                            group.Targets ?? new List<AIExecutionTargetManifestItem>());
                        packageExecution["successful_results_all"] = successfulResults.DeepClone();
                        stageResult = packageExecution;
                        stageCompleted = true;
                        break;
                    }

                    // A failed attempt always carries at least one error. The correction context
                    // and the loop signature then have something concrete to work with.
                    if (executionErrors.Count == 0)
                    {
                        executionErrors.Add(new JObject
                        {
                            ["error_id"] = "execution_incomplete",
                            ["code"] = "execution_incomplete",
                            ["path"] = "items",
                            ["message"] = "Execution не завершен, но Runtime не смог выделить конкретную техническую ошибку; не изменяй корректные части package."
                        });
                    }

                    // The signature joins the error list and the package items, each trimmed to
                    // 12000 characters, and is compared ordinally. The counter goes up on an exact
                    // repeat and resets to 1 on any change. Example: attempts 2, 3 and 4 with the
                    // same signature count 1, 2, 3 and fail at attempt 4. Attempts that end early
                    // through continue leave the counter unchanged.
                    string errorSignature = "execution|" +
                        TrimText(executionErrors.ToString(Formatting.None), 12000) + "|" +
                        TrimText((package["items"] ?? new JArray()).ToString(Formatting.None), 12000);
                    if (string.Equals(previousErrorSignature,
                        errorSignature,
                        StringComparison.Ordinal))
                    {
                        identicalFailureCount++;
                    }
                    else
                    {
                        previousErrorSignature = errorSignature;
                        identicalFailureCount = 1;
                    }
                    if (identicalFailureCount >= 3)
                    {
                        string loopFailure = "Исправление " + displayMode +
                            " execution зациклилось: три раза подряд повторился тот же полный package с теми же подтвержденными technical errors.";
                        operationTools.CompleteCommonExecutionStage(planId, group.GroupId, false, loopFailure);
                        progressState.LastError = loopFailure;
                        progressState.Status = "failed";
                        progressState.UpdatedAtUtc = DateTime.UtcNow;
                        if (progressStateRepository != null)
                            progressStateRepository.Save(progressState);
                        ReportStageProgress(
                            entry == null ? null : entry.Id,
                            progressState,
                            stage,
                            AIHighLevelTaskProgressEventType.StageFailed,
                            loopFailure);
                        return new AIAdvancedChatResult
                        {
                            TerminalFailure = true,
                            FailureReason = loopFailure,
                            Content = loopFailure,
                            ExecutedToolCalls = calls,
                            RoundCount = totalRound
                        };
                    }

                    // The correction status is execution_with_preflight_errors when the executor
                    // reported preflight issues, and partial_execution otherwise.
                    var currentPreflightErrors = packageExecution["preflight_issues"] as JArray;
                    string correctionPackageStatus = currentPreflightErrors != null &&
                        currentPreflightErrors.Count > 0
                        ? "execution_with_preflight_errors"
                        : "partial_execution";
                    // The next attempt is built from the current package, its errors, all
                    // successful results so far and the full execution result.
                    correctionContext = BuildCommonExecutionCorrectionContext(
                        correctionPackageStatus,
                        package,
                        executionErrors,
                        successfulResults,
                        packageExecution);
                    ReportStageProgress(
                        entry == null ? null : entry.Id,
                        progressState,
                        stage,
                        AIHighLevelTaskProgressEventType.OperationFailed,
                        "Runtime сохранил успешные операции. Package корректен кроме перечисленных technical errors; ИИ должен вернуть полный package оставшейся работы, изменив только ошибочные части.");
                }

                // Reached after five attempts without completion. Any remaining confirmed errors
                // are appended to the message, trimmed to 5000 characters, before the shared
                // failure path runs.
                if (!stageCompleted)
                {
                    string correctionFailure = displayMode +
                        " group '" + group.GroupId + "' не удалось завершить после 5 correction-round." +
                        (previousItems == null || previousItems.Count == 0
                            ? string.Empty
                            : " Остались подтвержденные ошибки: " +
                              TrimText(previousItems.ToString(Formatting.None), 5000));
                    operationTools.CompleteCommonExecutionStage(planId, group.GroupId, false, correctionFailure);
                    progressState.LastError = correctionFailure;
                    progressState.Status = "failed";
                    progressState.UpdatedAtUtc = DateTime.UtcNow;
                    if (progressStateRepository != null)
                        progressStateRepository.Save(progressState);
                    ReportStageProgress(
                        entry == null ? null : entry.Id,
                        progressState,
                        stage,
                        AIHighLevelTaskProgressEventType.StageFailed,
                        correctionFailure);
                    return new AIAdvancedChatResult
                    {
                        TerminalFailure = true,
                        FailureReason = correctionFailure,
                        Content = correctionFailure,
                        ExecutedToolCalls = calls,
                        RoundCount = totalRound
                    };
                }

                // The created-object snapshot is attached to every stage result. A bare success
                // object is used if no result was set.
                if (stageResult == null)
                    stageResult = new JObject { ["success"] = true };
                stageResult["created_objects_compact"] = createdObjectsCompact.DeepClone();
                // The result is stored in the working copy and, as another deep copy, in the
                // progress state. This is what lets a resumed run skip this group.
                workbookResults[group.GroupId] = stageResult.DeepClone();
                progressState.CommonExecutionGroupResults[group.GroupId] =
                    workbookResults[group.GroupId].DeepClone();
                operationTools.CompleteCommonExecutionStage(
                    planId,
                    group.GroupId,
                    true,
                    "Execution group completed.");
                // A group id is added to the completed list only once, no matter its letter case.
                // The state is saved after the stage completes in operationTools.
                if (!progressState.CompletedStageIds.Contains(group.GroupId, StringComparer.OrdinalIgnoreCase))
                    progressState.CompletedStageIds.Add(group.GroupId);
                progressState.LastError = null;
                progressState.UpdatedAtUtc = DateTime.UtcNow;
                if (progressStateRepository != null)
                    progressStateRepository.Save(progressState);
                ReportStageProgress(
                    entry == null ? null : entry.Id,
                    progressState,
                    stage,
                    AIHighLevelTaskProgressEventType.StageCompleted,
                    "Этап выполнен.");
            }

            // After the last group, the current stage is cleared and the task is saved as
            // completed before TaskCompleted is reported.
            progressState.CurrentStageId = null;
            progressState.CurrentStageName = null;
            progressState.Status = "completed";
            progressState.UpdatedAtUtc = DateTime.UtcNow;
            if (progressStateRepository != null)
                progressStateRepository.Save(progressState);
            ReportStageProgress(
                entry == null ? null : entry.Id,
                progressState,
                null,
                AIHighLevelTaskProgressEventType.TaskCompleted,
                "Все группы " + displayMode + " execution выполнены.");
            // The reported group count includes groups that were skipped because they had already
            // finished.
            return new AIAdvancedChatResult
            {
                Content = isDesign
                    ? "Проект реализован. Завершено execution-групп: " + groups.Count + "."
                    : "Запрос выполнен. Завершено групп: " + groups.Count + ".",
                StageCompleted = true,
                TaskCompleted = true,
                TerminalFailure = false,
                ExecutedToolCalls = calls,
                RoundCount = totalRound
            };
        }
    }
}
