/*
 * Handles the model's request to finish the current stage of the active plan. It checks the
 * arguments against the one active stage, then takes a different input path by stage id:
 * task_definition accepts a full core_project, scope accepts either a full execution_plan or a
 * versioned patch to a saved candidate, design_completion accepts a full completed_project, and
 * other stages accept a typed stage_output. Next it checks the operations recorded since the stage
 * started: stage boundaries, read-only limits, pending work, at least one successful mutation, a
 * read-back after the last mutation, postconditions and the required criteria. Every read and
 * write of plan and stage state happens inside one lock on planSync, and the first failed check
 * returns at once. Repeated identical validation failures are counted per stage, and a count of 2
 * or more is escalated to a user blocker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Пошаговые инструменты, доступные модели во время исполнения.
    /// DESIGN Call 1 принимает полный core_project;
    /// DESIGN Call 2 принимает полный completed_project.
    /// </summary>
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Returns either a success object that describes the completed stage or a failure object
        /// with success=false, an error_code and correction fields. A missing or non-object
        /// completion_check is the one case this method throws on its own; every other refusal is
        /// returned as data. Because the checks run in a fixed order, each later check only sees
        /// input that passed the earlier ones.
        /// </summary>
        private object CompleteStageFromTool(JObject args)
        {
            // A null args is replaced with an empty object so the lookups below never dereference
            // null; an empty object then fails at the completion_check test.
            args = args ?? new JObject();
            // stage_id is optional here; when it is blank, it is filled in from the current stage
            // once the lock is taken.
            string unusedStageId = GetOptionalString(args, "stage_id");
            // The `as` cast yields null for an absent property and also for a string, array or
            // number, so every non-object completion_check ends in the exception below instead of
            // a failure object.
            JObject completionCheck = args["completion_check"] as JObject;
            if (completionCheck == null)
                throw new InvalidOperationException("Для model_complete_stage необходимо передать completion_check как JSON-объект.");

            // summary is stored on the stage only if the stage completes; nothing before that
            // reads it.
            string summary = GetOptionalString(args, "summary");
            // Each of these `as` casts yields null both when the property is missing and when it
            // has another JSON type, so a wrongly typed value is treated the same as an absent one
            // by the checks that follow.
            JObject coreProject = args == null ? null : args["core_project"] as JObject;
            JObject completedProject = args == null ? null : args["completed_project"] as JObject;
            JObject rawExecutionPlan = args == null ? null : args["execution_plan"] as JObject;
            string requestedPatchPlanRef = GetOptionalString(args, "execution_plan_ref");
            // A missing execution_plan_version stays null. The patch path later requires it to be
            // present and equal to the saved candidate's version.
            int? requestedPatchPlanVersion = GetOptionalNullableInteger(args, "execution_plan_version");
            // The manifest is null both when execution_plan_patch is absent and when it is not an
            // array; the patch path reads args directly to tell these two cases apart.
            JArray requestedPatchManifest = args == null ? null : args["execution_plan_patch"] as JArray;
            JObject incomingStageOutput = args == null ? null : args["stage_output"] as JObject;

            // A null context from the provider becomes an empty AIModelContext, so the user role
            // may be null. The role is passed unchanged to every validator and issue builder
            // below.
            var currentContext = contextProvider.GetCurrentContext() ?? new AIModelContext();
            string currentUserRole = currentContext.UserRole;
            // Collects messages about fields the runtime filled in or corrected itself. They are
            // returned as runtime_normalizations on success and on several failures, so that the
            // model can tell them apart from errors it must fix.
            var normalizationNotices = new List<string>();

            // Plan and stage objects are read and changed only inside this lock, and the Unsafe
            // getters below are called only while it is held, so two completions cannot interleave
            // on the same plan.
            lock (planSync)
            {
                // The current stage of the active plan; a null stage means there is nothing to
                // complete.
                var plan = GetActivePlanUnsafe();
                var stage = GetCurrentStageUnsafe(plan);
                if (stage != null)
                {
                    // Pending design normalization notices are copied in before the stage-id
                    // checks, so they are taken from the plan even when this call fails later.
                    foreach (string notice in ConsumePendingDesignNormalizationNotices(plan, stage))
                        AddNormalizationNotice(normalizationNotices, notice);
                }
                // Without a started stage the call is refused at once, before any argument is
                // looked at.
                if (stage == null)
                {
                    return new
                    {
                        success = false,
                        error_code = "stage_not_started",
                        message = "Приложение не активировало короткий контракт перед вызовом model_complete_stage."
                    };
                }
                // A blank stage_id is replaced by the current stage id, written back into args and
                // recorded as a notice. For example, a call without stage_id while stage "scope"
                // is active continues as stage_id "scope".
                if (string.IsNullOrWhiteSpace(unusedStageId))
                {
                    unusedStageId = stage.StageId;
                    args["stage_id"] = unusedStageId;
                    AddNormalizationNotice(normalizationNotices,
                        "model_complete_stage.stage_id подставлен runtime из единственного активного stage: " + unusedStageId + ".");
                }
                // The comparison ignores case, so "Scope" matches "scope". Any other id is refused
                // with both ids in the reply, which keeps one call from closing a different stage
                // or skipping ahead.
                if (!string.Equals(stage.StageId, unusedStageId, StringComparison.OrdinalIgnoreCase))
                {
                    return new
                    {
                        success = false,
                        error_code = "stage_id_mismatch",
                        current_stage_id = stage.StageId,
                        requested_stage_id = unusedStageId,
                        message = "Нельзя завершить другой этап или перейти к следующему этапу из tool call."
                    };
                }

                // task_definition is DESIGN Call 1 and takes core_project; scope is the path that
                // takes an execution_plan. Every stage id in this method is compared without
                // regard to case.
                bool isScope = string.Equals(stage.StageId, "scope", StringComparison.OrdinalIgnoreCase);
                bool isDesignCore = string.Equals(stage.StageId, "task_definition", StringComparison.OrdinalIgnoreCase);

                if (isDesignCore)
                {
                    // execution_plan is refused here even when a valid core_project comes with it.
                    if (rawExecutionPlan != null)
                    {
                        return new
                        {
                            success = false,
                            error_code = "design_core_project_expected",
                            message = "Новый DESIGN Call 1 не принимает legacy execution_plan/planned_objects. Передай core_project."
                        };
                    }
                    if (coreProject == null)
                    {
                        return new
                        {
                            success = false,
                            error_code = "design_core_project_missing",
                            message = "DESIGN Call 1 должен передать полный AI-friendly core_project."
                        };
                    }

                    AIDesignCoreProject core;
                    // Deserialization into AIDesignCoreProject; any exception it throws is turned
                    // into an invalid_shape failure that carries the exception text.
                    try { core = coreProject.ToObject<AIDesignCoreProject>(); }
                    catch (Exception ex)
                    {
                        return new
                        {
                            success = false,
                            error_code = "design_core_project_invalid_shape",
                            message = "core_project не соответствует AI-friendly DESIGN contract: " + ex.Message
                        };
                    }
                    // The header is read from the raw JSON rather than from the typed object.
                    // schema_version must be exactly 1 and project_phase must be "core", compared
                    // without regard to case.
                    if (core == null || coreProject.Value<int?>("schema_version") != 1 ||
                        !string.Equals(coreProject.Value<string>("project_phase"), "core", StringComparison.OrdinalIgnoreCase))
                    {
                        return new
                        {
                            success = false,
                            error_code = "design_core_project_invalid_header",
                            message = "core_project обязан иметь schema_version=1 и project_phase='core'."
                        };
                    }

                    // Structural validation of the typed project. Each issue then gets its current
                    // value filled in from the submitted JSON under the /core_project prefix, so
                    // the correction context can show what was actually sent.
                    var coreIssues = ValidateDesignCoreProject(core);
                    foreach (AIValidationIssue issue in coreIssues)
                        PopulateValidationIssueCurrentValue(issue, coreProject, "/core_project");
                    if (coreIssues.Count > 0)
                    {
                        // Issue texts are formatted, blanks are dropped and duplicates are removed
                        // without regard to case, giving the flat validation_errors list.
                        var messages = coreIssues.Select(FormatValidationIssueForErrorList)
                            .Where(message => !string.IsNullOrWhiteSpace(message)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        // Each issue is turned into a no-progress signature for this stage, and
                        // the register returns a repetition count. A count below 2 returns
                        // design_core_project_invalid; 2 or more returns
                        // repeated_formal_validation_failure with force_user_blocker true.
                        int repeatedCount = RegisterFormalValidationFailure(
                            plan, stage, coreIssues.Select(issue => BuildDesignValidationNoProgressSignature(stage.StageId, issue)));
                        bool repeated = repeatedCount >= 2;
                        if (repeated)
                        {
                            // On a repeat, only issues marked manual_correction become
                            // no_progress. Their new instruction is a fixed prefix followed by the
                            // old instruction, or by the message if there was no instruction.
                            foreach (var issue in coreIssues.Where(item => item != null &&
                                         string.Equals(item.ResolutionType, "manual_correction", StringComparison.OrdinalIgnoreCase)))
                            {
                                issue.ResolutionType = "no_progress";
                                issue.Instruction = "Тот же structural issue Core Project повторился без прогресса. Исправь поля по json_pointer и повторно передай полный core_project; Runtime не меняет semantic decisions. " + (issue.Instruction ?? issue.Message);
                            }
                        }
                        // Unlike the scope path, a core failure sets
                        // can_resubmit_with_same_contract to false and can_request_user_correction
                        // to true. same_response_repair_attempt reports the repetition count.
                        return new
                        {
                            success = false,
                            error_code = repeated ? "repeated_formal_validation_failure" : "design_core_project_invalid",
                            message = "Core Project не прошёл deterministic structural validation.",
                            validation_errors = messages,
                            validation_issues = coreIssues,
                            correction_context = BuildDesignValidationCorrectionContext(coreProject, coreIssues, "/core_project"),
                            can_resubmit_with_same_contract = false,
                            can_request_user_correction = true,
                            force_user_blocker = repeated,
                            same_response_repair_attempt = repeatedCount,
                            correction_instruction = "Исправь все structural issues и повторно передай полный core_project. Не меняй semantic решения, которые не указаны validation_issues."
                        };
                    }

                    // Separate deep clones go to the stage and to the plan, so neither shares a
                    // JObject with the other or with the caller's args.
                    stage.DesignCoreProject = (JObject)coreProject.DeepClone();
                    plan.DesignCoreProject = (JObject)coreProject.DeepClone();
                    // solution_kind "design_only" (any case) gives model_design_only; any other
                    // value, including none, gives create_or_complete_solution.
                    plan.TaskMode = string.Equals(core.SolutionKind, "design_only", StringComparison.OrdinalIgnoreCase)
                        ? "model_design_only" : "create_or_complete_solution";
                    // The plan's required stages are replaced with the list the catalog derives
                    // from the accepted core project.
                    plan.RequiredStageIds = AIDesignCompletionStageCatalog.DeriveRequiredStages(core).ToList();
                }
                else if (isScope)
                {
                    // Patch mode is on when any one of the three patch fields is present. For
                    // example, a call that sends only execution_plan_version=3 already counts as a
                    // patch.
                    bool usingPatchPath = !string.IsNullOrWhiteSpace(requestedPatchPlanRef) ||
                        requestedPatchPlanVersion.HasValue || (args != null && args["execution_plan_patch"] != null);
                    // A full plan and patch fields in the same call are refused, because the
                    // runtime could not tell which one to validate.
                    if (rawExecutionPlan != null && usingPatchPath)
                    {
                        return new
                        {
                            success = false,
                            error_code = "scope_execution_plan_patch_conflict",
                            message = "Передай либо полный execution_plan (только первый вызов), либо execution_plan_ref/version + execution_plan_patch. Одновременно оба режима запрещены."
                        };
                    }

                    // With no full plan, the only way forward is a patch to the candidate saved by
                    // an earlier call.
                    if (rawExecutionPlan == null)
                    {
                        // No full plan and no patch field means there is nothing to validate.
                        if (!usingPatchPath)
                        {
                            return new
                            {
                                success = false,
                                error_code = "scope_execution_plan_missing",
                                message = "Первый вызов task_definition (или legacy scope) должен передать полный execution_plan. После первой validation error используй execution_plan_ref/version + execution_plan_patch."
                            };
                        }
                        // A present execution_plan_patch that is not an array is refused. If the
                        // patch is absent but a ref or version is given, the path continues and
                        // applies an empty array below.
                        if (args["execution_plan_patch"] != null && requestedPatchManifest == null)
                        {
                            return new
                            {
                                success = false,
                                error_code = "scope_execution_plan_patch_invalid",
                                message = "execution_plan_patch должен быть JSON-массивом операций add/replace/remove по JSON Pointer path."
                            };
                        }
                        // Patching needs a saved candidate: a pending plan, a non-blank ref and a
                        // version greater than zero. Any one of these missing asks the model to
                        // send the full plan once.
                        if (plan.PendingScopeExecutionPlan == null ||
                            string.IsNullOrWhiteSpace(plan.PendingScopeExecutionPlanRef) ||
                            plan.PendingScopeExecutionPlanVersion <= 0)
                        {
                            return new
                            {
                                success = false,
                                error_code = "scope_execution_plan_patch_base_missing",
                                message = "Runtime не имеет сохраненной кандидатной версии execution_plan. Передай полный execution_plan один раз."
                            };
                        }
                        // The ref comparison is ordinal and case-sensitive, unlike the stage id
                        // comparisons.
                        if (!string.Equals(requestedPatchPlanRef, plan.PendingScopeExecutionPlanRef, StringComparison.Ordinal))
                        {
                            return new
                            {
                                success = false,
                                error_code = "scope_execution_plan_ref_mismatch",
                                current_plan_ref = plan.PendingScopeExecutionPlanRef,
                                provided_plan_ref = requestedPatchPlanRef,
                                message = "execution_plan_ref не соответствует сохраненному плану текущего scope."
                            };
                        }
                        // The version must equal the saved one exactly. For example, if the saved
                        // version is 4 and the patch names 3, the reply returns
                        // current_plan_version 4, so patches only apply to the newest candidate.
                        if (!requestedPatchPlanVersion.HasValue ||
                            requestedPatchPlanVersion.Value != plan.PendingScopeExecutionPlanVersion)
                        {
                            return new
                            {
                                success = false,
                                error_code = "scope_execution_plan_version_mismatch",
                                current_plan_ref = plan.PendingScopeExecutionPlanRef,
                                current_plan_version = plan.PendingScopeExecutionPlanVersion,
                                provided_plan_version = requestedPatchPlanVersion,
                                message = "execution_plan_version устарела. Используй текущую версию и сформируй patch только к ней."
                            };
                        }
                        string patchError;
                        JObject patchedPlan;
                        // The patch is applied to the saved candidate, with a missing manifest
                        // treated as an empty array. On failure the helper's error text becomes
                        // the message, and the model is told to fix only the patch.
                        if (!TryApplyScopeExecutionPlanPatch(plan.PendingScopeExecutionPlan,
                                requestedPatchManifest ?? new JArray(), out patchedPlan, out patchError))
                        {
                            return new
                            {
                                success = false,
                                error_code = "scope_execution_plan_patch_invalid",
                                current_plan_ref = plan.PendingScopeExecutionPlanRef,
                                current_plan_version = plan.PendingScopeExecutionPlanVersion,
                                message = patchError,
                                correction_instruction = "Исправь только execution_plan_patch. Полный execution_plan повторно не передавай."
                            };
                        }
                        // From here on, the patched plan goes through the same normalization and
                        // validation as a full plan.
                        rawExecutionPlan = patchedPlan;
                    }

                    // Notices from this path are held in a local list and only merged into
                    // normalizationNotices after normalization succeeds; the hard-error reply
                    // returns the local list itself.
                    var notices = new List<string>();
                    // Fields derived from the scope mode are adjusted in place on the raw plan
                    // before the main normalization runs.
                    if (isScope) NormalizeScopeModeDerivedFields(rawExecutionPlan, plan, notices);

                    string normalizationStep;
                    string normalizationDetail;
                    JObject normalizedPlan;
                    List<string> candidateDimensions;
                    // Besides the normalized plan and its errors, normalization returns
                    // candidate-dimension notices and a step/detail pair. A non-blank step means
                    // the runtime's own normalization failed.
                    if (!TryNormalizeScopeExecutionPlan(rawExecutionPlan, out normalizedPlan, out List<string> normalizationErrors,
                            out candidateDimensions, out normalizationStep, out normalizationDetail))
                    {
                        // Even on failure, any plan that was produced is saved as the pending
                        // candidate, so the next call can patch it instead of resending the whole
                        // plan.
                        foreach (string notice in candidateDimensions ?? new List<string>())
                            AddNormalizationNotice(notices, notice);
                        if (normalizedPlan != null) SavePendingScopeExecutionPlan(plan, normalizedPlan);
                        // A failure at a named step is reported as an internal runtime error. The
                        // model is told not to rewrite the plan or repeat the same call.
                        if (!string.IsNullOrWhiteSpace(normalizationStep))
                        {
                            return new
                            {
                                success = false,
                                error_code = "scope_normalization_failed",
                                step = normalizationStep,
                                message = "Внутренняя нормализация execution_plan завершилась ошибкой на шаге '" + normalizationStep + "': " + normalizationDetail,
                                correction_instruction = "Не переписывай execution_plan и не повторяй идентичный model_complete_stage. Это внутренняя ошибка runtime; технический лог содержит normalization_step."
                            };
                        }
                        // schema_version 5 marks a design-format plan. For it, hard errors become
                        // structured issues and all four semantic validators also run, so one
                        // reply lists every problem at once.
                        bool failedDesignPlan = normalizedPlan != null && normalizedPlan.Value<int?>("schema_version") == 5;
                        // Cascading errors are collapsed first, so the issue builder and the
                        // repetition count work from the reduced list.
                        var hardErrors = CollapseCascadingDesignValidationErrors(normalizationErrors ?? new List<string>());
                        List<AIValidationIssue> hardIssues;
                        if (failedDesignPlan)
                        {
                            hardIssues = BuildTaskDefinitionPlanValidationIssues(
                                normalizedPlan, hardErrors, currentUserRole);
                            AddDistinctValidationIssues(
                                hardIssues,
                                ValidateDesignPlannedParentRelations(normalizedPlan, currentUserRole));
                            AddDistinctValidationIssues(
                                hardIssues,
                                ValidateDesignExistingParentIdentity(normalizedPlan, currentUserRole));
                            AddDistinctValidationIssues(
                                hardIssues,
                                ValidateScopeReuseObjectIdentity(normalizedPlan, currentUserRole));
                            AddDistinctValidationIssues(hardIssues,
                                ValidateVersionParameterSemanticRoleCompatibility(normalizedPlan,
                                    currentUserRole));
                            // Issues are collapsed by root, and the error list is then rebuilt
                            // from the collapsed issues so that validation_errors and
                            // validation_issues match.
                            hardIssues = CollapseDesignValidationIssuesByRoot(hardIssues);
                            hardErrors = hardIssues.Select(FormatValidationIssueForErrorList)
                                .Where(message => !string.IsNullOrWhiteSpace(message))
                                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        }
                        else
                        {
                            // Other schemas get generic issues built from the normalization error
                            // messages under the scope_execution_plan_invalid code.
                            hardIssues = BuildValidationIssuesFromMessages(
                                normalizationErrors, "scope_execution_plan_invalid", currentUserRole, null, null);
                        }
                        // Here repetition is keyed on the error strings, whereas the core and
                        // completed paths use per-issue signatures.
                        int repeatedCount = RegisterFormalValidationFailure(plan, stage, hardErrors);
                        bool repeated = repeatedCount >= 2;
                        if (repeated)
                        {
                            foreach (var issue in hardIssues.Where(item => item != null &&
                                         string.Equals(item.ResolutionType, "manual_correction", StringComparison.OrdinalIgnoreCase)))
                            {
                                issue.ResolutionType = "no_progress";
                                issue.Instruction = "Тот же набор formal validation issues Call 1 повторился без прогресса. Исправь только поля по json_pointer одним execution_plan_patch; не пересылай полный plan и не перебирай варианты. " + (issue.Instruction ?? issue.Message);
                            }
                        }
                        // Scope failures allow resubmission under the same contract.
                        // runtime_normalizations is never null and lists the notices without
                        // duplicates.
                        return new
                        {
                            success = false,
                            error_code = repeated ? "repeated_formal_validation_failure" : "scope_execution_plan_invalid",
                            message = AIHighLevelTaskStageCatalog.FormatScopeExecutionPlanValidationErrors(hardErrors),
                            validation_errors = hardErrors,
                            validation_issues = hardIssues,
                            correction_context = BuildDesignValidationCorrectionContext(normalizedPlan, hardIssues, null),
                            can_resubmit_with_same_contract = true,
                            force_user_blocker = repeated,
                            same_response_repair_attempt = repeatedCount,
                            runtime_normalizations = notices == null ? new List<string>() : notices.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                            normalization_notice = notices != null && notices.Count > 0 ? "Эти поля runtime уже исправил автоматически; они не являются validation errors и не требуют correction." : null
                        };
                    }
                    // After normalization succeeds, the candidate is saved before the semantic
                    // checks, so a semantic failure can be fixed by patching this saved version.
                    SavePendingScopeExecutionPlan(plan, normalizedPlan);
                    foreach (string notice in candidateDimensions ?? new List<string>()) AddNormalizationNotice(notices, notice);
                    foreach (string notice in notices ?? new List<string>()) AddNormalizationNotice(normalizationNotices, notice);

                    // Decides below whether the legacy live-catalog, bounds and topic checks run;
                    // they are skipped for schema 5.
                    bool isDesignPlan = normalizedPlan.Value<int?>("schema_version") == 5;
                    var semanticIssues = new List<AIValidationIssue>();
                    // At most 3 passes. Each pass rebuilds the semantic issues, stops if there are
                    // none, and otherwise lets ApplySingletonDesignValidationCandidates change the
                    // plan, stopping if nothing changed and saving the candidate if something did.
                    // For example: pass 0 finds 2 issues and changes 1 plan, which is saved; pass
                    // 1 finds 1 issue and changes nothing, so the loop stops with 1 issue left.
                    for (int semanticPass = 0; semanticPass < 3; semanticPass++)
                    {
                        // The list is cleared at the start of each pass, so only issues found
                        // against the current state of the plan are kept.
                        semanticIssues.Clear();
                        AddDistinctValidationIssues(
                            semanticIssues,
                            ValidateDesignPlannedParentRelations(normalizedPlan, currentUserRole));
                        AddDistinctValidationIssues(
                            semanticIssues,
                            ValidateDesignExistingParentIdentity(normalizedPlan, currentUserRole));
                        AddDistinctValidationIssues(
                            semanticIssues,
                            ValidateScopeReuseObjectIdentity(normalizedPlan, currentUserRole));
                        AddDistinctValidationIssues(semanticIssues,
                            ValidateVersionParameterSemanticRoleCompatibility(normalizedPlan,
                                currentUserRole));
                        semanticIssues = CollapseDesignValidationIssuesByRoot(semanticIssues);
                        if (semanticIssues.Count == 0)
                        {
                            break;
                        }

                        int changedPlans = ApplySingletonDesignValidationCandidates(
                            normalizedPlan, semanticIssues, normalizationNotices);
                        if (changedPlans == 0)
                        {
                            break;
                        }

                        SavePendingScopeExecutionPlan(plan, normalizedPlan);
                    }
                    // Any issues still left end the call. The message is the list of details, and
                    // message_text holds the same details formatted by the catalog.
                    if (semanticIssues.Count > 0)
                    {
                        var details = semanticIssues.Select(FormatValidationIssueForErrorList)
                            .Where(message => !string.IsNullOrWhiteSpace(message))
                            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        // Repetition is counted on the formatted details. A count of 2 or more
                        // turns manual_correction issues into no_progress, as on the other paths.
                        int repeatedCount = RegisterFormalValidationFailure(plan, stage, details);
                        bool repeated = repeatedCount >= 2;
                        if (repeated)
                        {
                            foreach (var issue in semanticIssues.Where(item => item != null &&
                                         string.Equals(item.ResolutionType, "manual_correction", StringComparison.OrdinalIgnoreCase)))
                            {
                                issue.ResolutionType = "no_progress";
                                issue.Instruction = "Та же formal validation issue Call 1 повторилась без прогресса. Исправь только поле по json_pointer через execution_plan_patch либо верни blocker; полный execution_plan не повторяй. " + (issue.Instruction ?? issue.Message);
                            }
                        }
                        return new
                        {
                            success = false,
                            error_code = repeated ? "repeated_formal_validation_failure" : "scope_execution_plan_invalid",
                            message = details,
                            validation_issues = semanticIssues,
                            correction_context = BuildDesignValidationCorrectionContext(normalizedPlan, semanticIssues, null),
                            can_resubmit_with_same_contract = true,
                            force_user_blocker = repeated,
                            same_response_repair_attempt = repeatedCount,
                            runtime_normalizations = normalizationNotices.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                            message_text = AIHighLevelTaskStageCatalog.FormatScopeExecutionPlanValidationErrors(details)
                        };
                    }
                    // Plans that are not in design format go through three more checks, in order:
                    // the live catalog, the saved semantic bounds and the topic material basis.
                    // Each returns on its first failure and does not add to the repetition count.
                    if (!isDesignPlan)
                    {
                        var liveCatalogIssues = ValidateScopeMutationActionsAgainstLiveCatalog(normalizedPlan, currentUserRole);
                        if (liveCatalogIssues.Count > 0)
                        {
                            return new
                            {
                                success = false,
                                error_code = "scope_semantic_action_unresolvable",
                                message = liveCatalogIssues.Select(issue => issue.Message).ToList(),
                                validation_issues = liveCatalogIssues,
                                correction_instruction = "Legacy Scope semantic actions не разрешаются live registry."
                            };
                        }
                        var semanticBoundsErrors = ValidateScopePlanAgainstSemanticBounds(plan, normalizedPlan);
                        if (semanticBoundsErrors.Count > 0)
                        {
                            return new
                            {
                                success = false,
                                error_code = "scope_semantic_bounds_violation",
                                message = semanticBoundsErrors,
                                validation_issues = BuildValidationIssuesFromMessages(
                                    semanticBoundsErrors, "scope_semantic_bounds_violation", currentUserRole, null, null),
                                correction_instruction = "Legacy Scope нарушает сохраненные semantic bounds."
                            };
                        }
                        var topicProvenanceErrors = ValidateScopeTopicMaterialBasis(plan, normalizedPlan);
                        if (topicProvenanceErrors.Count > 0)
                        {
                            return new
                            {
                                success = false,
                                error_code = "scope_topic_material_basis_invalid",
                                message = topicProvenanceErrors,
                                validation_issues = BuildValidationIssuesFromMessages(
                                    topicProvenanceErrors, "scope_topic_material_basis_invalid", currentUserRole, null, null),
                                correction_instruction = "Legacy Scope потерял сохраненную постановку темы."
                            };
                        }
                    }
                    // The normalized plan takes the place of the raw one, so the plan stored on
                    // completion is the normalized version.
                    rawExecutionPlan = normalizedPlan;
                }
                else if (rawExecutionPlan != null)
                {
                    return new
                    {
                        success = false,
                        error_code = "execution_plan_not_allowed",
                        message = "execution_plan разрешен только для legacy scope; новый DESIGN Call 1 использует core_project."
                    };
                }

                // A core_project is refused on every stage except task_definition, including
                // scope, whose checks above have already passed at this point.
                if (!isDesignCore && coreProject != null)
                {
                    return new
                    {
                        success = false,
                        error_code = "core_project_not_allowed",
                        message = "core_project разрешен только для DESIGN Call 1 task_definition."
                    };
                }

                // design_completion is DESIGN Call 2 and takes a completed_project instead of a
                // stage_output.
                bool isDesignCompletion = string.Equals(stage.StageId, "design_completion", StringComparison.OrdinalIgnoreCase);
                if (isDesignCompletion)
                {
                    // A stage_output is refused on this stage even when a completed_project comes
                    // with it.
                    if (incomingStageOutput != null)
                    {
                        return new
                        {
                            success = false,
                            error_code = "completed_project_expected",
                            message = "DESIGN Call 2 больше не принимает legacy stage_output/stage_output_patch. Передай полный completed_project."
                        };
                    }
                    if (completedProject == null)
                    {
                        return new
                        {
                            success = false,
                            error_code = "design_completed_project_missing",
                            message = "DESIGN Call 2 должен передать полный AI-friendly completed_project."
                        };
                    }
                    AIDesignCompletedProject completed;
                    // Deserialization into AIDesignCompletedProject; any exception is reported as
                    // invalid_shape with its text.
                    try { completed = completedProject.ToObject<AIDesignCompletedProject>(); }
                    catch (Exception ex)
                    {
                        return new
                        {
                            success = false,
                            error_code = "design_completed_project_invalid_shape",
                            message = "completed_project не соответствует AI-friendly DESIGN contract: " + ex.Message
                        };
                    }
                    // A copy of the current required stages (empty if none) and the saved core
                    // project are given to the validator, so the completed project is checked
                    // against the accepted Call 1 result.
                    var oldStages = plan.RequiredStageIds == null ? new List<string>() : plan.RequiredStageIds.ToList();
                    var completedIssues = ValidateDesignCompletedProject(
                        completed, completedProject, plan.DesignCoreProject, oldStages);
                    // Each issue gets its current value from the submitted JSON under the
                    // /completed_project prefix.
                    foreach (AIValidationIssue issue in completedIssues)
                        PopulateValidationIssueCurrentValue(issue, completedProject, "/completed_project");
                    if (completedIssues.Count > 0)
                    {
                        var messages = completedIssues.Select(FormatValidationIssueForErrorList)
                            .Where(message => !string.IsNullOrWhiteSpace(message)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        // As in the core path, repetition is counted on per-issue signatures, and
                        // a count of 2 or more escalates the error code and sets
                        // force_user_blocker.
                        int repeatedCount = RegisterFormalValidationFailure(
                            plan, stage,
                            completedIssues.Select(issue => BuildDesignValidationNoProgressSignature(stage.StageId, issue)));
                        bool repeated = repeatedCount >= 2;
                        if (repeated)
                        {
                            foreach (var issue in completedIssues.Where(item => item != null &&
                                         string.Equals(item.ResolutionType, "manual_correction", StringComparison.OrdinalIgnoreCase)))
                            {
                                issue.ResolutionType = "no_progress";
                                issue.Instruction = "Тот же structural issue Completed Project повторился без прогресса. Исправь поля по json_pointer и повторно передай полный completed_project. Runtime не меняет semantic decisions. " + (issue.Instruction ?? issue.Message);
                            }
                        }
                        return new
                        {
                            success = false,
                            error_code = repeated ? "repeated_formal_validation_failure" : "design_completed_project_invalid",
                            message = "Completed Project не прошёл deterministic structural validation.",
                            validation_errors = messages,
                            validation_issues = completedIssues,
                            correction_context = BuildDesignValidationCorrectionContext(completedProject, completedIssues, "/completed_project"),
                            can_resubmit_with_same_contract = false,
                            can_request_user_correction = true,
                            force_user_blocker = repeated,
                            same_response_repair_attempt = repeatedCount,
                            correction_instruction = "Исправь все structural issues и повторно передай полный completed_project. Не меняй semantic решения Core Project, которые не указаны validation_issues."
                        };
                    }
                    // The accepted project is stored as two separate clones, and the failure
                    // counter is cleared. The stage itself is still not complete until the
                    // operation checks below pass.
                    stage.DesignCompletedProject = (JObject)completedProject.DeepClone();
                    plan.DesignCompletedProject = (JObject)completedProject.DeepClone();
                    ClearFormalValidationFailure(plan, stage);
                }
                else if (completedProject != null)
                {
                    return new
                    {
                        success = false,
                        error_code = "completed_project_not_allowed",
                        message = "completed_project разрешен только для DESIGN Call 2 design_completion."
                    };
                }

                // Only operations created at or after the stage's start time belong to this stage,
                // so earlier work on the plan neither satisfies nor breaks its checks.
                var stageOperations = GetAllOperationsUnsafe(plan.Id)
                    .Where(operation => operation != null && operation.CreatedAtUtc >= stage.StartedAtUtc)
                    .ToList();
                // The task counts as design-only when the plan has at least one direct target. In
                // that case the area_structure boundary and policy checks, the read-back check,
                // the display-field check, the derived-selection check and the layout check are
                // all skipped.
                bool isDesignOnlyTask = plan.DirectTargets != null && plan.DirectTargets.Count > 0;
                // Affected area codes are worked out only for area_structure; every other stage
                // passes an empty set to the output validator.
                var affectedAreaCodes = string.Equals(
                        stage.StageId,
                        "area_structure",
                        StringComparison.OrdinalIgnoreCase)
                    ? ResolveAffectedAreaCodes(stageOperations, true)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Этап завершения проектирования не имеет stage_output: его parse/validation не должен ни исправлять исходный plan,
                // ни порождать сообщения о несмежном stage_output.
                if (!isDesignCompletion)
                {
                    // Every stage except design_completion has its stage_output normalized to the
                    // typed shape, with any notices added to the shared list.
                    incomingStageOutput = NormalizeTypedStageOutputShape(
                        plan,
                        stage.StageId,
                        incomingStageOutput,
                        stageOperations,
                        normalizationNotices);
                }
                // design_completion skips typed output validation completely, so the error list is
                // empty and this block never fails for it.
                var validationErrors = isDesignCompletion
                    ? new List<string>()
                    : CollapseCascadingDesignValidationErrors(ValidateTypedStageOutput(
                        plan,
                        stage,
                        incomingStageOutput,
                        affectedAreaCodes));
                if (validationErrors.Count > 0)
                {
                    // Unlike the other message-based calls, this one passes the stage output and
                    // the /stage_output prefix, so issues can point into the submitted output.
                    var legacyIssues = BuildValidationIssuesFromMessages(
                        validationErrors, "stage_output_invalid", currentUserRole, incomingStageOutput, "/stage_output");
                    legacyIssues = CollapseDesignValidationIssuesByRoot(legacyIssues);
                    validationErrors = legacyIssues.Select(FormatValidationIssueForErrorList)
                        .Where(message => !string.IsNullOrWhiteSpace(message))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // Repetition is counted on the collapsed and formatted messages, so the same
                    // set of errors sent twice reaches a count of 2.
                    int repeatedCount = RegisterFormalValidationFailure(plan, stage, validationErrors);
                    bool repeated = repeatedCount >= 2;
                    if (repeated)
                    {
                        foreach (var issue in legacyIssues.Where(item => item != null &&
                                     string.Equals(item.ResolutionType, "manual_correction", StringComparison.OrdinalIgnoreCase)))
                        {
                            issue.ResolutionType = "no_progress";
                            issue.Instruction = "Та же formal validation issue повторилась без прогресса. Исправь точное поле/связь по json_pointer и не повторяй неизмененный результат. " + (issue.Instruction ?? issue.Message);
                        }
                    }
                    // The message changes with the repetition count: a first failure asks for all
                    // errors to be fixed together, and a repeat says there was no progress.
                    return new
                    {
                        success = false,
                        error_code = repeated ? "repeated_formal_validation_failure" : "stage_output_invalid",
                        stage_id = stage.StageId,
                        validation_errors = validationErrors,
                        validation_issues = legacyIssues,
                        correction_context = BuildDesignValidationCorrectionContext(incomingStageOutput, legacyIssues, "/stage_output"),
                        can_resubmit_with_same_contract = true,
                        force_user_blocker = repeated,
                        same_response_repair_attempt = repeatedCount,
                        runtime_normalizations = normalizationNotices.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                        normalization_notice = normalizationNotices.Count > 0 ? "Runtime уже исправил перечисленные производные/лишние поля; не включай их в correction." : null,
                        message = repeated
                            ? "Тот же набор formal validation issues повторился без прогресса."
                            : "Формальный результат текущего legacy этапа не прошел проверку. Исправь все validation_errors одновременно и повторно вызови model_complete_stage."
                    };
                }

                // Each stage-specific check below runs only for its own stage, returns on its
                // first failure and does not add to the repetition count.
                if (string.Equals(stage.StageId, "general_parameters", StringComparison.OrdinalIgnoreCase))
                {
                    // general_parameters: changes to general parameters are checked against the
                    // stage output and the operations of this stage.
                    var parameterScopeViolations = ValidateGeneralParametersMutationBoundaries(
                        plan, incomingStageOutput, stageOperations);
                    if (parameterScopeViolations.Count > 0)
                    {
                        return new
                        {
                            success = false,
                            error_code = "general_parameters_scope_violation",
                            stage_id = stage.StageId,
                            validation_errors = parameterScopeViolations,
                            validation_issues = BuildValidationIssuesFromMessages(
                                parameterScopeViolations, "general_parameters_scope_violation", currentUserRole, null, null),
                            runtime_normalizations = normalizationNotices.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                            message = "Изменения общих параметров вышли за локальный scope или затронули ParN, которые должны были сохраниться."
                        };
                    }
                }
                // time_periods: the output must be supported by the stage's actual time-selection
                // operations.
                if (string.Equals(stage.StageId, "time_periods", StringComparison.OrdinalIgnoreCase))
                {
                    var dynamicEvidenceErrors = ValidateTimePeriodsOperationEvidence(incomingStageOutput, stageOperations);
                    if (dynamicEvidenceErrors.Count > 0)
                    {
                        return new
                        {
                            success = false,
                            error_code = "dynamic_time_selection_evidence_invalid",
                            stage_id = stage.StageId,
                            validation_errors = dynamicEvidenceErrors,
                            validation_issues = BuildValidationIssuesFromMessages(
                                dynamicEvidenceErrors, "dynamic_time_selection_evidence_invalid", currentUserRole, null, null),
                            runtime_normalizations = normalizationNotices.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                            message = "Фактические операции временных отборов не подтверждают сравнение параметров с атрибутами дат."
                        };
                    }
                }
                // dictionaries: deleting an attribute or hierarchy must be backed by a dependency
                // check found among the stage operations.
                if (string.Equals(stage.StageId, "dictionaries", StringComparison.OrdinalIgnoreCase))
                {
                    var dependencyEvidenceErrors = ValidateDictionaryDeletionEvidence(
                        incomingStageOutput, stageOperations);
                    if (dependencyEvidenceErrors.Count > 0)
                    {
                        return new
                        {
                            success = false,
                            error_code = "dictionary_delete_dependency_evidence_invalid",
                            stage_id = stage.StageId,
                            validation_errors = dependencyEvidenceErrors,
                            validation_issues = BuildValidationIssuesFromMessages(
                                dependencyEvidenceErrors, "dictionary_delete_dependency_evidence_invalid", currentUserRole, null, null),
                            runtime_normalizations = normalizationNotices.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                            message = "Удаление атрибута или иерархии не подтверждено проверкой отсутствия зависимостей."
                        };
                    }
                }

                // area_structure, only when the task is not design-only. First the operations are
                // checked against the stage boundary, then against the axis filter policy.
                if (!isDesignOnlyTask && string.Equals(stage.StageId, "area_structure", StringComparison.OrdinalIgnoreCase))
                {
                    // Runtime inference is strictly stage-local: model output remains the source of truth, while
                    // the formal completion gate rejects non-structural mutations that can mask an unassembled area.
                    var stageBoundaryErrors = ValidateAreaStructureOperationBoundaries(stageOperations);
                    if (stageBoundaryErrors.Count > 0)
                    {
                        return new
                        {
                            success = false,
                            error_code = "area_structure_stage_boundary_violation",
                            stage_id = stage.StageId,
                            validation_errors = stageBoundaryErrors,
                            validation_issues = BuildValidationIssuesFromMessages(
                                stageBoundaryErrors, "area_structure_stage_boundary_violation", currentUserRole, null, null),
                            runtime_normalizations = normalizationNotices.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                            message = "Структура Area не должна выполнять операции формул или форматирования."
                        };
                    }

                    var axisFilterPolicyErrors = ValidateAreaAxisFilterMutationPolicy(
                        plan, incomingStageOutput, stageOperations);
                    if (axisFilterPolicyErrors.Count > 0)
                    {
                        return new
                        {
                            success = false,
                            error_code = "area_axis_filter_policy_violation",
                            stage_id = stage.StageId,
                            validation_errors = axisFilterPolicyErrors,
                            validation_issues = BuildValidationIssuesFromMessages(
                                axisFilterPolicyErrors, "area_axis_filter_policy_violation", currentUserRole, null, null),
                            runtime_normalizations = normalizationNotices.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                            message = "Операции фильтра оси нарушили axis_filter_policy текущей Area."
                        };
                    }
                }
                // area_formulas runs for every task, design-only ones included, unlike the
                // area_structure checks above.
                if (string.Equals(stage.StageId, "area_formulas", StringComparison.OrdinalIgnoreCase))
                {
                    var formulaBoundaryErrors = ValidateAreaFormulasOperationBoundaries(stageOperations);
                    if (formulaBoundaryErrors.Count > 0)
                    {
                        return new
                        {
                            success = false,
                            error_code = "area_formulas_stage_boundary_violation",
                            stage_id = stage.StageId,
                            validation_errors = formulaBoundaryErrors,
                            validation_issues = BuildValidationIssuesFromMessages(
                                formulaBoundaryErrors, "area_formulas_stage_boundary_violation", currentUserRole, null, null),
                            runtime_normalizations = normalizationNotices.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                            message = "Этап формул может изменять только строки формул и их области применения."
                        };
                    }
                }

                // Only successfully executed operations break the read-only rule. Refused or
                // failed attempts on a read-only stage do not block completion, and every
                // successful one is listed.
                if (IsMutationForbiddenStage(plan, stage) && stageOperations.Any(IsSuccessfulExecutedOperation))
                    return new
                    {
                        success = false,
                        error_code = "read_only_stage_mutation_not_allowed",
                        stage_id = stage.StageId,
                        violating_operations = stageOperations.Where(IsSuccessfulExecutedOperation).Select(operation => new
                        {
                            operation_code = operation.OperationCode,
                            step_id = operation.StepId,
                            object_id = operation.Target == null ? null : operation.Target.ObjectId,
                            state = operation.State.ToString(),
                            requires_confirmation = operation.RequiresConfirmation
                        }).ToList(),
                        message = "Read-only этап проектирования не допускает успешно выполненных изменяющих операций. Перечень violating_operations содержит конкретные шаги, нарушившие границу этапа; отклоненные/неуспешные попытки остаются только диагностикой."
                    };

                // Unresolved failed operations are taken here. They appear in the
                // no-completed-operations reply and as diagnostics in the success reply.
                var failedOperations = GetUnresolvedFailedOperations(stageOperations);
                // Operations in the Prepared or Executing state block completion on every stage,
                // and each entry shows whether it is waiting for user confirmation.
                var pendingOperations = stageOperations
                    .Where(operation => operation.State == AIOperationPlanItemState.Prepared ||
                        operation.State == AIOperationPlanItemState.Executing)
                    .ToList();
                if (pendingOperations.Count > 0)
                    return new
                    {
                        success = false,
                        error_code = "stage_pending_operations",
                        pending_operations = pendingOperations.Select(operation => new
                        {
                            operation_code = operation.OperationCode,
                            step_id = operation.StepId,
                            state = operation.State.ToString(),
                            requires_confirmation = operation.RequiresConfirmation
                        }).ToList(),
                        message = "Этап нельзя завершить, пока имеются подготовленные или выполняемые операции. Поле requires_confirmation показывает, ожидает ли конкретный шаг подтверждения пользователя."
                    };

                // A completed operation must be in the Executed state and have a result marked
                // successful; the Executed state without a result does not count.
                bool hasCompletedOperation = stageOperations.Any(operation =>
                    operation.State == AIOperationPlanItemState.Executed &&
                    operation.ExecutionResult != null &&
                    operation.ExecutionResult.Success);
                // Stages with AllowNoMutation may finish with no successful operation; all others
                // are refused, listing failed operations if there are any.
                if (!stage.AllowNoMutation && !hasCompletedOperation)
                    return new
                    {
                        success = false,
                        error_code = "stage_has_no_completed_operations",
                        failed_operations = failedOperations.Select(operation => new
                        {
                            operation_code = operation.OperationCode,
                            step_id = operation.StepId,
                            object_id = operation.Target == null ? null : operation.Target.ObjectId,
                            state = operation.State.ToString(),
                            requires_confirmation = operation.RequiresConfirmation,
                            reason = operation.ExecutionResult == null
                                ? "Операция не имеет успешного результата выполнения."
                                : operation.ExecutionResult.ErrorText ?? operation.ExecutionResult.Message
                        }).ToList(),
                        message = failedOperations.Count > 0
                            ? "Для данного этапа не найдено ни одной успешно выполненной изменяющей операции. Исправь причины из failed_operations и повтори только необходимые действия."
                            : "Для данного этапа не найдено ни одной успешно выполненной изменяющей операции; изменяющие операции этапа еще не выполнялись."
                    };

                // Контроль чтения обязан относиться ровно к окончательному состоянию последней мутации этапа. Наличие более раннего
                // контроля, в том числе для той же области, доказывает чтение только старой версии и не может разрешить завершение.
                bool readBackNotRequired = stage.PendingVerificationObjectIds != null && stage.PendingVerificationObjectIds.Count > 0;
                // This only applies when a mutation time is recorded and the task is not
                // design-only. If any pending verification object ids are present, completion is
                // refused whatever the timestamps are. Otherwise a read at exactly the mutation
                // time passes: with a mutation at 10:05, a read at 10:04 is refused and a read at
                // 10:05 is accepted.
                if (!isDesignOnlyTask &&
                    stage.LastMutationUtc.HasValue &&
                    (readBackNotRequired
                        ? true
                        : (!stage.LastVerificationReadUtc.HasValue || stage.LastVerificationReadUtc.Value < stage.LastMutationUtc.Value)))
                {
                    return new
                    {
                        success = false,
                        error_code = "stage_result_not_reloaded",
                        last_mutation_utc = stage.LastMutationUtc,
                        last_verification_read_utc = stage.LastVerificationReadUtc,
                        pending_verification_object_ids = stage.PendingVerificationObjectIds == null ? new List<string>() : stage.PendingVerificationObjectIds.ToList(),
                        message = readBackNotRequired
                            ? "Ожидается результат автоматического контрольного чтения конкретных измененных объектов: " + string.Join(", ", stage.PendingVerificationObjectIds) + ". Получи и проверь этот результат перед завершением этапа."
                            : "Ожидается результат автоматического контрольного чтения после последней операции этапа. Получи и проверь фактический результат перед завершением этапа."
                    };
                }

                if (!isDesignOnlyTask && string.Equals(stage.StageId, "area_structure", StringComparison.OrdinalIgnoreCase))
                {
                    // The display fields are checked against every operation of the plan, not only
                    // those of this stage.
                    var missingDisplayFields = ValidateHighLevelAreaDisplayFields(GetAllOperationsUnsafe(plan.Id), true);
                    if (missingDisplayFields.Count > 0)
                    {
                        return new
                        {
                            success = false,
                            error_code = "area_structure_display_fields_missing",
                            missing_fields = missingDisplayFields.Select(issue => new
                            {
                                area_code = issue.AreaCode,
                                area_name = issue.AreaName,
                                dictionary_code = issue.DictionaryCode,
                                dictionary_name = issue.DictionaryName,
                                is_measures_dictionary = issue.IsMeasuresDictionary,
                                reason = issue.Reason
                            }).ToList(),
                            next_required_operation = ElveBex.GeneralObjects.MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(),
                            message = "Этап area_structure нельзя завершить: для каждого справочника на осях области, включая справочник показателей, требуется непустое отображаемое поле заголовка."
                        };
                    }
                }

                // This check runs on every stage of a task that is not design-only, not only on
                // dictionary stages. A failure reports stage_id dictionary_execution_core instead
                // of the current stage id.
                var missingDerivedDictionarySelections = isDesignOnlyTask
                    ? new List<string>()
                    : ValidateDictionaryDerivedSelectionsPostcondition(
                        plan, stage, stageOperations);
                if (missingDerivedDictionarySelections.Count > 0)
                {
                    return new
                    {
                        success = false,
                        error_code = "dictionary_derived_selections_missing",
                        stage_id = "dictionary_execution_core",
                        message = missingDerivedDictionarySelections,
                        validation_issues = BuildValidationIssuesFromMessages(
                            missingDerivedDictionarySelections, "dictionary_derived_selections_missing", currentUserRole, null, null),
                        correction_instruction = "Для пользовательской иерархии не подтверждены производные отборы, требуемые dictionary_execution_core. Создай или исправь перечисленные отборы, затем получи результат автоматического контрольного чтения справочника и повторно вызови model_complete_stage; пользовательский запрос не завершай."
                    };
                }

                // execution_area_layout is checked against every operation of the plan, so that
                // the final area layout matches the approved design.
                if (!isDesignOnlyTask && string.Equals(stage.StageId, "execution_area_layout", StringComparison.OrdinalIgnoreCase))
                {
                    var missingDesignLayout = ValidateOptimizedAreaLayoutPostcondition(
                        plan, GetAllOperationsUnsafe(plan.Id));
                    if (missingDesignLayout.Count > 0)
                    {
                        return new
                        {
                            success = false,
                            error_code = "execution_area_layout_design_mismatch",
                            stage_id = stage.StageId,
                            message = missingDesignLayout,
                            validation_issues = BuildValidationIssuesFromMessages(
                                missingDesignLayout, "execution_area_layout_design_mismatch", currentUserRole, null, null),
                            correction_instruction = "Фактическая разметка Area не соответствует утвержденному DESIGN. Исправь только перечисленные расхождения; успешные несвязанные изменения не повторяй."
                        };
                    }
                }

                // Each required criterion is looked up by name in completion_check; a missing key
                // passes null to the satisfaction test. All missing criteria are reported
                // together, along with the names that were sent.
                var missingCriteria = stage.RequiredCriteria.Where(name => !IsCompletionCriterionSatisfied(completionCheck[name])).ToList();
                if (missingCriteria.Count > 0)
                {
                    var missingMessages = missingCriteria.Select(name => "Не подтвержден обязательный критерий '" + name + "'.").ToList();
                    return new
                    {
                        success = false,
                        error_code = "stage_missing_criteria",
                        stage_id = stage.StageId,
                        required_criteria = stage.RequiredCriteria,
                        provided_criteria = completionCheck.Properties().Select(property => property.Name).ToList(),
                        missing_criteria = missingCriteria,
                        validation_errors = missingMessages,
                        validation_issues = BuildValidationIssuesFromMessages(
                            missingMessages, "stage_missing_criteria", currentUserRole, null, null),
                        message = "Не подтверждены обязательные критерии завершения текущего короткого контракта. Исправь все перечисленные критерии одновременно."
                    };
                }

                // Only reached after every check has passed. The stage is marked complete with the
                // current UTC time, the summary and a clone of the completion check, and its
                // failure counter is cleared.
                stage.IsCompleted = true;
                stage.CompletedAtUtc = DateTime.UtcNow;
                stage.Summary = summary;
                stage.CompletionCheck = (JObject)completionCheck.DeepClone();
                ClearFormalValidationFailure(plan, stage);

                // The normalized stage output is stored as a clone, or null if none was sent;
                // design_completion always stores null here.
                stage.StageOutput = incomingStageOutput == null ? null : (JObject)incomingStageOutput.DeepClone();
                // After the earlier refusals, a plan reaches this point only on the scope stage.
                // It becomes the plan's scope plan, and the pending candidate is cleared (ref
                // null, version 0), so a later patch fails with base_missing.
                if (rawExecutionPlan != null)
                {
                    stage.ExecutionPlan = (JObject)rawExecutionPlan.DeepClone();
                    plan.ScopeExecutionPlan = (JObject)rawExecutionPlan.DeepClone();
                    plan.PendingScopeExecutionPlan = null;
                    plan.PendingScopeExecutionPlanRef = null;
                    plan.PendingScopeExecutionPlanVersion = 0;
                    // required_stages from the accepted plan replace the plan's list, with
                    // duplicates removed without regard to case. A missing array gives an empty
                    // list.
                    var incomingRequired = rawExecutionPlan["required_stages"] as JArray ?? new JArray();
                    plan.RequiredStageIds = incomingRequired.Values<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // For design-format plans, TaskMode follows the same solution_kind rule used
                    // for the core project.
                    if (rawExecutionPlan.Value<int?>("schema_version") == 5)
                    {
                        plan.TaskMode = string.Equals(
                            rawExecutionPlan.Value<string>("solution_kind"),
                            "design_only",
                            StringComparison.OrdinalIgnoreCase)
                            ? "model_design_only"
                            : "create_or_complete_solution";
                    }
                    // Task completion criteria are rebuilt from the new stage list, so they always
                    // match the stages just set.
                    plan.RequiredTaskCompletionCriteria = BuildTaskCompletionCriteria(plan.RequiredStageIds);
                }

                // The success reply echoes the stored stage fields, deduplicated notices and
                // ignored arguments, and lists unresolved failed operations as diagnostics only.
                return new
                {
                    success = true,
                    plan_id = plan.Id,
                    stage_id = stage.StageId,
                    stage_name = stage.StageName,
                    stage_index = stage.StageIndex,
                    stage_count = stage.StageCount,
                    completion_check = stage.CompletionCheck,
                    stage_output = stage.StageOutput,
                    design_core_project = stage.DesignCoreProject,
                    design_completed_project = stage.DesignCompletedProject,
                    execution_plan = stage.ExecutionPlan,
                    summary = stage.Summary,
                    runtime_normalizations = normalizationNotices.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    normalization_notice = normalizationNotices.Count > 0 ? "Runtime автоматически исправил перечисленные производные/лишние поля. Этап не надо повторять из-за этих notices." : null,
                    ignored_arguments = stage.IgnoredArguments == null ? new List<string>() : stage.IgnoredArguments.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    ignored_arguments_notice = stage.IgnoredArguments != null && stage.IgnoredArguments.Count > 0 ? "Эти аргументы были лишними и runtime их не использовал; они не являются ошибкой этапа." : null,
                    failed_operations = failedOperations.Select(operation => new
                    {
                        operation_code = operation.OperationCode,
                        step_id = operation.StepId,
                        reason = operation.ExecutionResult == null
                            ? "Операция завершилась ошибкой."
                            : operation.ExecutionResult.ErrorText ?? operation.ExecutionResult.Message
                    }).ToList(),
                    message = "Этап завершен после проверки фактического результата; неуспешные попытки сохранены только как диагностика."
                };
            }
        }

    }
}
