/*
 * Decides whether the active execution plan may be declared complete and, if so, records that
 * completion. Under the planSync lock, CompleteTaskFromTool runs its gates in a fixed order:
 * operations still in progress, no successful model reads, changes not re-read, unfinished stages,
 * unconfirmed criteria, then missing area header fields. The first gate that fails returns an
 * anonymous object carrying an error code and a message. The helpers gather the plan's operations,
 * find failures that no later success has superseded, and work out which areas were changed so
 * each can be re-read through operationHost and its axis dictionaries checked. A set of strict
 * JSON readers throws when a field has the wrong token type.
 */
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Returns an anonymous object, never a bool. Success is false with an error code when any
        /// gate fails, and true with the stored check once the plan is marked complete. The gates
        /// run in order and the first failure returns at once, so the caller sees one error kind
        /// per call. Failed operations that were never resolved do not block completion; they are
        /// only listed in the success result.
        /// </summary>
        private object CompleteTaskFromTool(JObject args)
        {
            // A missing args object or a completion_check that is not a JSON object (for example a
            // string or an array) throws rather than returning a failure object.
            JObject completionCheck = args != null ? args["completion_check"] as JObject : null;
            if (completionCheck == null)
                throw new InvalidOperationException("Для model_complete_task необходимо передать completion_check как JSON-объект.");

            string explicitSummary = GetOptionalString(args, "summary");
            // A null context falls back to a fresh AIModelContext, so the role passed later into
            // validation issues may be that object's default.
            AIModelContext currentContext = contextProvider.GetCurrentContext() ?? new AIModelContext();
            string currentUserRole = currentContext.UserRole;

            // Every read of plan state and the final writes to the plan happen in one hold of this
            // lock, so no other caller can change the plan between the checks and the completion
            // flags. The "Unsafe" helpers are called only from inside it.
            lock (planSync)
            {
                AIExecutionPlan activePlan = GetActivePlanUnsafe();
                // GetAllOperationsUnsafe is a lazy iterator. ToList runs it here, inside the lock,
                // and fixes the order (request operations first, then plan operations) that
                // GetUnresolvedFailedOperations depends on.
                List<AIPreparedModelOperation> allOperations = GetAllOperationsUnsafe(activePlan.Id)
                    .Where(operation => operation != null)
                    .ToList();
                // Computed before the gates but used only in the success result, so a failing
                // operation never stops completion by itself.
                List<AIPreparedModelOperation> unresolvedFailedOperations = GetUnresolvedFailedOperations(allOperations);
                // Each failure is rendered as "code: text". The text is ErrorText, or Message when
                // ErrorText is null, or a fixed phrase when the operation has no ExecutionResult.
                List<string> failedUnresolvedOperations = unresolvedFailedOperations
                    .Select(operation => operation.OperationCode + ": " + (operation.ExecutionResult != null
                        ? operation.ExecutionResult.ErrorText ?? operation.ExecutionResult.Message
                        : "операция завершилась ошибкой"))
                    .ToList();
                // Prepared and Executing both count as pending. requires_confirmation is returned
                // for each one so the caller can tell which operations are waiting on
                // confirmation.
                var pendingOperations = allOperations
                    .Where(operation => operation.State == AIOperationPlanItemState.Prepared ||
                                        operation.State == AIOperationPlanItemState.Executing)
                    .ToList();
                if (pendingOperations.Count > 0)
                    return new
                    {
                        success = false,
                        error = "pending_operations",
                        pending = pendingOperations.Select(operation => new
                        {
                            operation = operation.OperationCode,
                            stepId = operation.StepId,
                            state = operation.State.ToString(),
                            requires_confirmation = operation.RequiresConfirmation
                        }).ToList(),
                        message = "Нельзя завершить задачу, пока имеются подготовленные или выполняемые операции."
                    };



                // The TaskMode comparison ignores case, so "Create_Or_Complete_Solution" also
                // selects the stricter producer rules below.
                bool isCreateOrCompleteProducerTask = activePlan.IsHighLevelTask &&
                    string.Equals(activePlan.TaskMode, "create_or_complete_solution", StringComparison.OrdinalIgnoreCase);
                // For producer tasks, at least one counted model read must exist before anything
                // can be declared done. A count of zero or below fails here, before stages or
                // criteria are looked at.
                if (isCreateOrCompleteProducerTask && activePlan.ModelReadCount <= 0)
                    return new
                    {
                        success = false,
                        error = "existing_objects_not_analyzed",
                        message = "До создания решения не выполнено ни одного успешного чтения объектов модели."
                    };

                // True when any required stage id is known to AIExecutionGroupCatalog. Such
                // stage-driven plans skip the reload gate below.
                bool hasStageState = (activePlan.RequiredStageIds != null &&
                    activePlan.RequiredStageIds.Any(AIExecutionGroupCatalog.Contains));

                bool hasPendingVerification = activePlan.PendingVerificationObjectIds != null &&
                    activePlan.PendingVerificationObjectIds.Count > 0;


                // Example: LastMutationUtc 10:00 and LastVerificationReadUtc 09:59 fails. A null
                // verification time fails. Any non-empty PendingVerificationObjectIds fails
                // whatever the timestamps. A plan with no recorded mutation always passes this
                // gate.
                if (!hasStageState &&
                    isCreateOrCompleteProducerTask &&
                    activePlan.LastMutationUtc.HasValue &&
                    (hasPendingVerification ||
                     !activePlan.LastVerificationReadUtc.HasValue ||
                     activePlan.LastVerificationReadUtc.Value < activePlan.LastMutationUtc.Value))
                {
                    return new
                    {
                        success = false,
                        error = "result_not_reloaded_after_last_change",
                        last_mutation_utc = activePlan.LastMutationUtc,
                        last_verification_read_utc = activePlan.LastVerificationReadUtc,
                        pending_verification = activePlan.PendingVerificationObjectIds != null
                            ? activePlan.PendingVerificationObjectIds.ToList()
                            : new List<string>(),
                        message = hasPendingVerification
                            ? "Перед завершением необходимо получить и проверить результаты автоматического контрольного чтения измененных объектов: " + string.Join(", ", activePlan.PendingVerificationObjectIds) + "."
                            : "После последней изменяющей операции необходимо получить и проверить результат автоматического post-write контроля (model_get_object/model_get_measures/model_get_version_parameters по типу операции) и только затем завершать задачу."
                    };
                }

                bool isModelDesignOnlyResult = string.Equals(
                    activePlan.TaskMode,
                    "model_design_only",
                    StringComparison.OrdinalIgnoreCase);

                // A high-level plan's own non-empty criteria list wins. Otherwise producer tasks
                // get the fixed list and every other plan needs only result_matches_user_request.
                // Criteria stored on a plan that is not high-level are ignored.
                List<string> requiredCriteria =
                    activePlan.IsHighLevelTask && activePlan.RequiredTaskCompletionCriteria != null && activePlan.RequiredTaskCompletionCriteria.Count > 0
                        ? activePlan.RequiredTaskCompletionCriteria
                        : isCreateOrCompleteProducerTask ? GetRequiredHighLevelCompletionCriteria() : new List<string> { "result_matches_user_request" };

                // A missing schema_version is read as 1, so only plans that explicitly state 5
                // count as v5.
                bool isSnapshotV5 = activePlan.ScopeExecutionPlan != null &&
                    (activePlan.ScopeExecutionPlan.Value<int?>("schema_version") ?? 1) == 5;

                // For v5 plans that are not design-only, stage ids not in the catalog are dropped
                // and duplicates removed ignoring case. Otherwise the raw list is used, unknown
                // ids and duplicates included, and a null list becomes empty.
                var requiredStages = (isSnapshotV5 && !isModelDesignOnlyResult)
                    ? (activePlan.RequiredStageIds ?? new List<string>()).Where(AIExecutionGroupCatalog.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                    : (activePlan.RequiredStageIds ?? new List<string>());

                // Design-only plans check a fixed stage pair and ignore RequiredStageIds: the design
                // plan's pair when the plan is schema 5 or holds a design core project, else the
                // older pair. Other plans skip final_validation because this call completes that
                // stage further down.
                List<string> unfinishedRequiredStages = isModelDesignOnlyResult
                    ? (isSnapshotV5 || activePlan.DesignCoreProject != null
                        ? new List<string> { "task_definition", "design_completion" }
                        : new List<string> { "scope", "design_validation" })
                      .Where(stageId => !activePlan.StageStates.ContainsKey(stageId) || !activePlan.StageStates[stageId].IsCompleted)
                      .ToList()
                    : requiredStages
                        .Where(stageId => !string.Equals(stageId, "final_validation", StringComparison.OrdinalIgnoreCase))
                        .Where(stageId => !activePlan.StageStates.ContainsKey(stageId) || !activePlan.StageStates[stageId].IsCompleted)
                        .ToList();

                // A stage missing from StageStates counts the same as one present but not
                // completed.
                if (unfinishedRequiredStages.Count > 0)
                    return new
                    {
                        success = false,
                        error = "required_stages_not_completed",
                        unfinished_stages = unfinishedRequiredStages,
                        message = "Нельзя завершить задачу до успешного завершения всех этапов из execution_plan."
                    };

                // The JObject indexer matches property names exactly, so a criterion sent under a
                // different casing is missing and fails. The order of requiredCriteria is kept in
                // the missing list.
                List<string> missingCriteria = requiredCriteria
                    .Where(name => !IsCompletionCriterionSatisfied(completionCheck[name]))
                    .ToList();
                // provided lists every name the caller sent, so it can be compared with required.
                // The same per-criterion messages feed both missing_details and validation_issues.
                if (missingCriteria.Count > 0)
                    return new
                    {
                        success = false,
                        error = "missing_criteria",
                        required = requiredCriteria,
                        provided = completionCheck.Properties().Select(property => property.Name).ToList(),
                        missing = missingCriteria,
                        missing_details = missingCriteria.Select(name => "Не подтвержден обязательный критерий '" + name + "'.").ToList(),
                        validation_issues = BuildValidationIssuesFromMessages(
                            missingCriteria.Select(name => "Не подтвержден обязательный критерий '" + name + "'.").ToList(),
                            "missing_criteria",
                            currentUserRole,
                            null,
                            null),
                        message = "Не подтверждены обязательные критерии завершения задачи. Исправь все перечисленные критерии одновременно."
                    };

                // The header check runs only for non-v5 producer plans whose required stages
                // include area_structure, matched ignoring case. Passing true restricts it to
                // areas touched by display-related operations.
                List<AIHighLevelAreaDisplayFieldIssue> displayFieldIssues = !isSnapshotV5 && isCreateOrCompleteProducerTask &&
                    activePlan.RequiredStageIds != null &&
                    activePlan.RequiredStageIds.Contains("area_structure", StringComparer.OrdinalIgnoreCase)
                        ? ValidateHighLevelAreaDisplayFields(allOperations, true)
                        : new List<AIHighLevelAreaDisplayFieldIssue>();
                if (displayFieldIssues.Count > 0)
                    return new
                    {
                            success = false,
                            error = "display_fields_missing",
                            issues = displayFieldIssues.Select(issue => new
                            {
                                area_code = issue.AreaCode,
                                area_name = issue.AreaName,
                                dictionary_code = issue.DictionaryCode,
                                dictionary_name = issue.DictionaryName,
                                is_measures_dictionary = issue.IsMeasuresDictionary,
                                reason = issue.Reason
                            }).ToList(),
                            missing_object_type_code = ElveBex.GeneralObjects.MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(),
                            message = "Для каждого справочника на осях области, включая справочник показателей, необходимо настроить хотя бы одно отображаемое поле заголовка."
                        };

                // Only a current stage named final_validation is marked completed here. Any other
                // current stage, or none, is left unchanged, while the plan-level flags below are
                // set either way.
                AIExecutionStageState currentStage = GetCurrentStageUnsafe(activePlan);
                if (currentStage != null && string.Equals(currentStage.StageId, "final_validation", StringComparison.OrdinalIgnoreCase))
                {
                    currentStage.IsCompleted = true;
                    currentStage.CompletedAtUtc = DateTime.UtcNow;
                    // DeepClone stores an independent copy, so later edits to the args object do
                    // not alter what the stage or the plan keeps.
                    currentStage.CompletionCheck = (JObject)completionCheck.DeepClone();
                    currentStage.Summary = explicitSummary;
                }
                activePlan.IsCompletionDeclared = true;
                activePlan.CompletionSummary = explicitSummary;
                activePlan.CompletionCheck = (JObject)completionCheck.DeepClone();

                // Ignored arguments are de-duplicated ignoring case. runtime_notice stays null
                // when the list is missing or empty.
                return new
                {
                    success = true,
                    plan_id = activePlan.Id,
                    completion_check = activePlan.CompletionCheck,
                    summary = activePlan.CompletionSummary,
                    ignored_invalid_arguments = activePlan.IgnoredArguments != null
                        ? activePlan.IgnoredArguments.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                        : new List<string>(),
                    runtime_notice = activePlan.IgnoredArguments != null && activePlan.IgnoredArguments.Count > 0
                        ? "В ходе workflow были переданы лишние аргументы; runtime их проигнорировал и они не влияли на результат."
                        : null,
                    failed_unresolved_operations = failedUnresolvedOperations,
                    message = "Верхнеуровневая задача подтверждена как завершенная после проверки результата."
                };
            }
        }


        /// <summary>
        /// A failure counts as resolved only when a successful operation appears after it in the
        /// list. Example: [create X fails, create X succeeds] resolves the failure; the reverse
        /// order leaves it unresolved. The scan is quadratic in the number of operations, and a
        /// null list gives an empty result.
        /// </summary>
        private static List<AIPreparedModelOperation> GetUnresolvedFailedOperations(List<AIPreparedModelOperation> allOperations)
        {
            List<AIPreparedModelOperation> result = new List<AIPreparedModelOperation>();
            List<AIPreparedModelOperation> operations = allOperations ?? new List<AIPreparedModelOperation>();

            for (int i = 0; i < operations.Count; i++)
            {
                AIPreparedModelOperation failedOperation = operations[i];
                if (!IsFailedOperation(failedOperation))
                    continue;

                bool hasLaterSuccessfulSameLogicalOperation = false;
                for (int j = i + 1; j < operations.Count; j++)
                {
                    AIPreparedModelOperation laterOperation = operations[j];
                    if (!IsSuccessfulExecutedOperation(laterOperation))
                        continue;

                    // Either test is enough. Through IsSameLogicalTarget, any later success on the
                    // same object id and type resolves the failure, even under a different
                    // operation code.
                    if (IsSameLogicalOperation(failedOperation, laterOperation) ||
                        IsSameLogicalTarget(failedOperation, laterOperation))
                    {
                        hasLaterSuccessfulSameLogicalOperation = true;
                        break;
                    }
                }

                if (!hasLaterSuccessfulSameLogicalOperation)
                    result.Add(failedOperation);
            }

            return result;
        }

        /// <summary>
        /// An operation counts as failed when its state is Failed, or when its result reports
        /// Success false, whatever its state is.
        /// </summary>
        private static bool IsFailedOperation(AIPreparedModelOperation operation)
        {
            return operation != null &&
                   (operation.State == AIOperationPlanItemState.Failed ||
                    (operation.ExecutionResult != null && !operation.ExecutionResult.Success));
        }

        /// <summary>
        /// All three conditions must hold. An Executed operation without a result, or with Success
        /// false, is not a success.
        /// </summary>
        private static bool IsSuccessfulExecutedOperation(AIPreparedModelOperation operation)
        {
            return operation != null &&
                   operation.State == AIOperationPlanItemState.Executed &&
                   operation.ExecutionResult != null &&
                   operation.ExecutionResult.Success;
        }

        /// <summary>
        /// Matches on operation code, object id and object type, ignoring case. Missing targets
        /// give null ids on both sides, and null equals null, so two target-less operations with
        /// the same code match.
        /// </summary>
        private static bool IsSameLogicalOperation(AIPreparedModelOperation first, AIPreparedModelOperation second)
        {
            if (first == null || second == null)
                return false;

            string firstObjectId = first.Target != null ? first.Target.ObjectId : null;
            string secondObjectId = second.Target != null ? second.Target.ObjectId : null;
            string firstObjectType = first.Target != null ? first.Target.ObjectType : null;
            string secondObjectType = second.Target != null ? second.Target.ObjectType : null;

            return string.Equals(first.OperationCode, second.OperationCode, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(firstObjectId, secondObjectId, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(firstObjectType, secondObjectType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike IsSameLogicalOperation, blank or missing ids never match, so two operations
        /// without a target id are not treated as the same target. Null object types still compare
        /// equal to each other.
        /// </summary>
        private static bool IsSameLogicalTarget(AIPreparedModelOperation first, AIPreparedModelOperation second)
        {
            if (first == null || second == null || first.Target == null || second.Target == null)
                return false;

            if (string.IsNullOrWhiteSpace(first.Target.ObjectId) || string.IsNullOrWhiteSpace(second.Target.ObjectId))
                return false;

            return string.Equals(first.Target.ObjectId, second.Target.ObjectId, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(first.Target.ObjectType, second.Target.ObjectType, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Returns one issue per problem found, not one per area. Each affected area is re-read,
        /// the dictionaries on its AxisX and AxisY are collected, and every dictionary that has a
        /// code but no display fields is reported. When a measures code is configured, an area
        /// without that dictionary is reported as well.
        /// </summary>
        private List<AIHighLevelAreaDisplayFieldIssue> ValidateHighLevelAreaDisplayFields(
            IEnumerable<AIPreparedModelOperation> allOperations,
            bool onlyDisplayRelevantMutations)
        {
            List<AIHighLevelAreaDisplayFieldIssue> issues = new List<AIHighLevelAreaDisplayFieldIssue>();
            HashSet<string> affectedAreaCodes = ResolveAffectedAreaCodes(allOperations, onlyDisplayRelevantMutations);

            foreach (string areaCode in affectedAreaCodes)
            {
                MShGnObjectInfo areaInfo;
                try
                {
                    // Read failures become an issue for that area and the loop moves on, so one
                    // unreadable area does not stop the others from being checked.
                    areaInfo = operationHost.GetObject(areaCode, false, false, true, false, ValidationCandidateInlineLimit, true);
                }
                catch (Exception ex)
                {
                    issues.Add(new AIHighLevelAreaDisplayFieldIssue
                    {
                        AreaCode = areaCode,
                        Reason = "Не удалось повторно прочитать область для проверки заголовков: " + AIExceptionFormatter.GetDetailedMessage(ex)
                    });
                    continue;
                }

                // The full area JSON is taken from the "area" entry of RelatedData, looked up
                // ignoring case. A missing entry or one that is not an object is reported as
                // unavailable.
                JObject areaJson = areaInfo != null && areaInfo.RelatedData != null
                    ? GetObjectValueIgnoreCase(areaInfo.RelatedData, "area")
                    : null;
                if (areaJson == null)
                {
                    issues.Add(new AIHighLevelAreaDisplayFieldIssue
                    {
                        AreaCode = areaCode,
                        AreaName = areaInfo != null && areaInfo.Object != null ? areaInfo.Object.Name : null,
                        Reason = "Полный объект MShArea недоступен для проверки отображаемых полей."
                    });
                    continue;
                }

                List<JObject> areaDictionaries = new List<JObject>();
                AddAxisDictionaries(areaJson, "AxisX", areaDictionaries);
                AddAxisDictionaries(areaJson, "AxisY", areaDictionaries);

                string measuresDictionaryCode = null;
                // When the setting cannot be read, the code stays null, which turns off both the
                // measures flag and the missing-measures check below.
                try
                {
                    measuresDictionaryCode = Properties.Settings.Default.MeasuresCode;
                }
                catch
                {
                    measuresDictionaryCode = null;
                }

                bool measuresDictionaryFound = false;
                foreach (JObject areaDictionary in areaDictionaries)
                {
                    JObject selectionJson = GetObjectValueIgnoreCase(areaDictionary, "Selection");
                    // Dictionaries without a DicCode are skipped. A DicCode that is present but
                    // not a string throws out of this method and out of CompleteTaskFromTool,
                    // since only GetObject calls are guarded here.
                    string dictionaryCode = GetStringValueIgnoreCase(selectionJson, "DicCode");
                    if (string.IsNullOrWhiteSpace(dictionaryCode))
                        continue;

                    bool isMeasuresDictionary = !string.IsNullOrWhiteSpace(measuresDictionaryCode) &&
                        string.Equals(dictionaryCode, measuresDictionaryCode, StringComparison.OrdinalIgnoreCase);
                    if (isMeasuresDictionary)
                        measuresDictionaryFound = true;

                    JObject dicFormatJson = GetObjectValueIgnoreCase(areaDictionary, "DicFormat");
                    // DicFormat.DicFields is tried first, then DicFields directly on the
                    // dictionary entry. Any non-empty array counts as configured; its items are
                    // not examined.
                    JArray displayFields = GetArrayValueIgnoreCase(dicFormatJson, "DicFields") ??
                        GetArrayValueIgnoreCase(areaDictionary, "DicFields");
                    if (displayFields != null && displayFields.Count > 0)
                        continue;

                    // The dictionary is read only to fill in its name for the issue. A failed read
                    // is swallowed and leaves DictionaryName null.
                    MShGnObjectInfo dictionaryInfo = null;
                    try
                    {
                        dictionaryInfo = operationHost.GetObject(dictionaryCode, false, false, false, true, ValidationCandidateInlineLimit, true);
                    }
                    catch
                    {
                    }

                    issues.Add(new AIHighLevelAreaDisplayFieldIssue
                    {
                        AreaCode = areaCode,
                        AreaName = areaInfo.Object != null ? areaInfo.Object.Name : null,
                        DictionaryCode = dictionaryCode,
                        DictionaryName = dictionaryInfo != null && dictionaryInfo.Object != null ? dictionaryInfo.Object.Name : null,
                        IsMeasuresDictionary = isMeasuresDictionary,
                        Reason = isMeasuresDictionary
                            ? "Не настроено поле заголовка для отображения переменных."
                            : "Не настроено ни одного отображаемого поля справочника области."
                    });
                }

                // Added at most once per area, after all of its axis dictionaries have been
                // scanned.
                if (!string.IsNullOrWhiteSpace(measuresDictionaryCode) && !measuresDictionaryFound)
                {
                    issues.Add(new AIHighLevelAreaDisplayFieldIssue
                    {
                        AreaCode = areaCode,
                        AreaName = areaInfo.Object != null ? areaInfo.Object.Name : null,
                        DictionaryCode = measuresDictionaryCode,
                        IsMeasuresDictionary = true,
                        Reason = "Системный справочник показателей не найден на осях области."
                    });
                }
            }

            return issues;
        }

        /// <summary>
        /// Returns a case-insensitive set, so the same area reached by several operations or output
        /// fields is checked once. Only successful executed operations count. Every candidate id
        /// goes through AddAreaCodeIfArea, which adds it only when the host reports an area or
        /// table-data object.
        /// </summary>
        private HashSet<string> ResolveAffectedAreaCodes(IEnumerable<AIPreparedModelOperation> allOperations, bool onlyDisplayRelevantMutations)
        {
            HashSet<string> areaCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (AIPreparedModelOperation operation in allOperations ?? Enumerable.Empty<AIPreparedModelOperation>())
            {
                if (!IsSuccessfulExecutedOperation(operation))
                    continue;

                if (onlyDisplayRelevantMutations && !IsDisplayFieldRelevantAreaMutation(operation))
                    continue;

                // The target is tried before the output is parsed, so an operation whose output is
                // empty or unparseable can still contribute its target area.
                AddAreaCodeIfArea(areaCodes, operation.Target != null ? operation.Target.ObjectId : null);

                if (operation.ExecutionResult == null || string.IsNullOrWhiteSpace(operation.ExecutionResult.OutputJson))
                    continue;

                JToken output;
                try
                {
                    output = JToken.Parse(operation.ExecutionResult.OutputJson);
                }
                catch
                {
                    continue;
                }

                // Output that is a single scalar has no properties, so it yields no codes.
                // Example: {"result":{"areaCode":"A1"}} contributes A1 at any nesting depth.
                IEnumerable<JToken> descendants = output as JContainer != null
                    ? ((JContainer)output).DescendantsAndSelf()
                    : new[] { output };
                foreach (JProperty property in descendants.OfType<JProperty>())
                {
                    if (string.Equals(property.Name, "createdGnCode", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(property.Name, "areaCode", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(property.Name, "editedGnCode", StringComparison.OrdinalIgnoreCase))
                    {
                        // JSON null values are skipped. Other non-string values are passed on in
                        // their ToString form.
                        AddAreaCodeIfArea(
                            areaCodes,
                            property.Value != null && property.Value.Type != JTokenType.Null
                                ? property.Value.ToString()
                                : null);
                    }
                }
            }

            return areaCodes;
        }

        /// <summary>
        /// Relevant operations are the three area-editing codes from the registrar, plus creation
        /// of an area or of table data. Creation codes are built as "GnCreate_" followed by the
        /// integer value of the type.
        /// </summary>
        private static bool IsDisplayFieldRelevantAreaMutation(AIPreparedModelOperation operation)
        {
            if (!IsSuccessfulExecutedOperation(operation) || string.IsNullOrWhiteSpace(operation.OperationCode))
                return false;

            string operationCode = operation.OperationCode;
            if (string.Equals(operationCode, ElveBex.GeneralObjects.MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, ElveBex.GeneralObjects.MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, ElveBex.GeneralObjects.MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode(), StringComparison.OrdinalIgnoreCase))
                return true;

            string areaCreationCode = "GnCreate_" + Convert.ToInt32(MSHGnTypes.Area).ToString();
            string tableDataCreationCode = "GnCreate_" + Convert.ToInt32(MSHGnTypes.TableData).ToString();
            return string.Equals(operationCode, areaCreationCode, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(operationCode, tableDataCreationCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every call performs a host read. The id that gets added is the ObjectId the host
        /// returns, not the input string. Any exception is swallowed, so an unknown id is simply
        /// not added.
        /// </summary>
        private void AddAreaCodeIfArea(HashSet<string> areaCodes, string objectId)
        {
            if (areaCodes == null || string.IsNullOrWhiteSpace(objectId))
                return;

            try
            {
                MShGnObjectInfo objectInfo = operationHost.GetObject(objectId, false, false, false, false, 5, true);
                if (objectInfo != null && objectInfo.Object != null &&
                    (objectInfo.Object.GnType == Convert.ToInt32(MSHGnTypes.Area) ||
                     objectInfo.Object.GnType == Convert.ToInt32(MSHGnTypes.TableData)))
                    areaCodes.Add(objectInfo.Object.ObjectId);
            }
            catch
            {
            }
        }

        private static void AddAxisDictionaries(JObject area, string axisName, List<JObject> result)
        {
            JObject axis = GetObjectValueIgnoreCase(area, axisName);
            JArray dictionaries = GetArrayValueIgnoreCase(axis, "Dics");
            if (dictionaries == null)
                return;

            // Only object entries of the Dics array are kept. A missing axis or a missing Dics
            // array adds nothing.
            foreach (JObject dictionary in dictionaries.OfType<JObject>())
                result.Add(dictionary);
        }

        /// <summary>
        /// The name lookup ignores case. A value of another type gives null rather than an error.
        /// </summary>
        private static JObject GetObjectValueIgnoreCase(JObject source, string propertyName)
        {
            if (source == null || string.IsNullOrWhiteSpace(propertyName))
                return null;

            JToken token = source.GetValue(propertyName, StringComparison.OrdinalIgnoreCase);
            return token as JObject;
        }

        /// <summary>
        /// Same lookup as GetObjectValueIgnoreCase, but only an array is returned; any other token
        /// gives null.
        /// </summary>
        private static JArray GetArrayValueIgnoreCase(JObject source, string propertyName)
        {
            if (source == null || string.IsNullOrWhiteSpace(propertyName))
                return null;

            JToken token = source.GetValue(propertyName, StringComparison.OrdinalIgnoreCase);
            return token as JArray;
        }

        /// <summary>
        /// Missing or JSON-null fields give null. Any other non-string token throws, and the
        /// message names the supplied path rather than the bare property name.
        /// </summary>
        private static string GetInternalOptionalStringStrict(JObject source, string propertyName, string path)
        {
            if (source == null || string.IsNullOrWhiteSpace(propertyName))
                return null;

            JToken token = source.GetValue(propertyName, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
                return null;

            if (token.Type != JTokenType.String)
                throw new InvalidOperationException("Runtime JSON shape error: поле '" + path + "' должно быть string/null, получен " + token.Type.ToString() + ".");

            return token.Value<string>();
        }

        /// <summary>
        /// Same rule as GetInternalOptionalStringStrict, applied to a token the caller has already
        /// looked up.
        /// </summary>
        private static string ReadInternalOptionalStringStrict(JToken token, string path)
        {
            if (token == null || token.Type == JTokenType.Null)
                return null;

            if (token.Type != JTokenType.String)
                throw new InvalidOperationException("Runtime JSON shape error: поле '" + path + "' должно быть string/null, получен " + token.Type.ToString() + ".");

            return token.Value<string>();
        }

        /// <summary>
        /// Missing or JSON-null gives defaultValue. Only a real JSON boolean is accepted; the
        /// string "true" throws.
        /// </summary>
        private static bool ReadInternalBooleanStrict(JToken token, string path, bool defaultValue)
        {
            if (token == null || token.Type == JTokenType.Null)
                return defaultValue;

            if (token.Type != JTokenType.Boolean)
                throw new InvalidOperationException("Runtime JSON shape error: поле '" + path + "' должно быть boolean/null, получен " + token.Type.ToString() + ".");

            return token.Value<bool>();
        }

        /// <summary>
        /// Behaves like GetInternalOptionalStringStrict, but the error message names the property
        /// itself.
        /// </summary>
        private static string GetStringValueIgnoreCase(JObject source, string propertyName)
        {
            if (source == null || string.IsNullOrWhiteSpace(propertyName))
                return null;

            JToken token = source.GetValue(propertyName, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
                return null;

            if (token.Type != JTokenType.String)
                throw new InvalidOperationException("Runtime JSON shape error: поле '" + propertyName + "' должно быть string/null, получен " + token.Type.ToString() + ".");

            return token.Value<string>();
        }

        /// <summary>
        /// Builds a fresh list of 18 names on every call, so a caller that changes it does not
        /// affect later calls. The order of the names sets the order of any missing-criteria
        /// report.
        /// </summary>
        private static List<string> GetRequiredHighLevelCompletionCriteria()
        {
            return new List<string>
            {
                "existing_objects_analyzed",
                "dictionaries_ready",
                "dictionary_name_attributes_ready",
                "dictionary_values_ready",
                "hierarchies_ready_or_not_required",
                "books_ready",
                "worksheets_ready",
                "data_areas_ready",
                "variables_ready",
                "area_dictionaries_ready",
                "axes_ready_or_not_required",
                "selections_ready_or_not_required",
                "filters_ready_or_not_required",
                "display_fields_ready",
                "formulas_ready_or_not_required",
                "hierarchy_totals_ready_or_not_required",
                "objects_reloaded_and_verified",
                "result_matches_user_request"
            };
        }

        /// <summary>
        /// Only boolean true, or one of the strings not_required, not_applicable or verified
        /// (ignoring case), counts. Example: "Verified" passes, while "yes", "true" as a string, 1
        /// and objects all fail.
        /// </summary>
        private static bool IsCompletionCriterionSatisfied(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return false;
            if (token.Type == JTokenType.Boolean)
                return token.Value<bool>();
            if (token.Type == JTokenType.String)
            {
                string value = token.Value<string>();
                return string.Equals(value, "not_required", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(value, "not_applicable", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(value, "verified", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// The body runs only when the result is enumerated, so it must be enumerated while
        /// planSync is held. Request operations are yielded before plan operations, and an
        /// operation held in both collections is yielded twice. A plan id found in neither yields
        /// nothing.
        /// </summary>
        private IEnumerable<AIPreparedModelOperation> GetAllOperationsUnsafe(string planId)
        {
            List<AIPreparedModelOperation> immediate;
            if (requestOperations.TryGetValue(planId, out immediate))
            {
                foreach (AIPreparedModelOperation operation in immediate)
                    yield return operation;
            }

            AIExecutionPlan plan;
            if (plans.TryGetValue(planId, out plan) && plan.Operations != null)
            {
                foreach (AIPreparedModelOperation operation in plan.Operations)
                    yield return operation;
            }
        }
    }
}
