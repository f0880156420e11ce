/*
 * Runs an ordered package of model operations one item at a time and builds a JSON report of what
 * happened to each item and to the package as a whole. Preflight validation issues are first
 * grouped by item index. An issue that cannot be tied to an item marks every item invalid. Each
 * remaining item has its tN temp codes resolved from bindings made by earlier successful items, is
 * rewritten into native arguments, prepared, confirmed when allowed, executed, and optionally
 * recorded on a plan under planSync. Because temp bindings only accumulate as the loop advances,
 * item order decides which consumers can run and which are reported blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Выполняет общий execution package последовательно в строгом порядке ИИ.
        ///
        /// <para>
        /// Runtime выполняет только full-valid и подтвержденные partial operations.
        /// Ошибка конкретного params/schema/objCode/gnCode или domain resource item
        /// не останавливает пакет: item нельзя считать успешным, но независимые
        /// доступные items продолжаются. Зависимости от недоступных tN помечаются blocked.
        /// </para>
        /// </summary>
        public JObject ExecuteCommonExecutionPackage(
            AIExecutionGroupManifest group,
            JArray sourceItems,
            string userRole,
            string planId = null,
            ISet<string> alreadySuccessfulStepIds = null,
            ISet<string> alreadySatisfiedTargetIds = null)
        {
            // Preflight runs once for the whole package before any operation executes; its issues
            // drive the invalid status of items in the loop below.
            AICommonExecutionValidationResult preflight = ValidateCommonExecutionPackage(
                group,
                sourceItems,
                userRole,
                alreadySatisfiedTargetIds);

            // Step ids that already succeeded in an earlier round are added as issues with an
            // items[idx] path, so the index lookup below treats the repeated item as invalid and
            // it does not run again.
            if (sourceItems != null && alreadySuccessfulStepIds != null && alreadySuccessfulStepIds.Count > 0)
            {
                for (int idx = 0; idx < sourceItems.Count; idx++)
                {
                    JObject item = sourceItems[idx] as JObject;
                    string stepId = GetOptionalString(item, "step_id");

                    if (!string.IsNullOrWhiteSpace(stepId)
                        && alreadySuccessfulStepIds.Contains(stepId))
                    {
                        AICommonExecutionRuntime.AddIssue(
                            preflight,
                            "already_succeeded_step_repeated",
                            "items[" + idx.ToString() + "].step_id",
                            "step_id '" + stepId + "' уже успешно выполнен в предыдущем correction-round и не должен повторяться.");
                    }
                }
            }

            // Snapshot taken after the repeated-step issues are appended, so the report's
            // preflight_issues includes them.
            JArray preflightIssues = JArray.FromObject(preflight.Issues ?? new List<AICommonExecutionValidationIssue>());

            // package-level issues не привязаны к конкретному item; такие ошибки делают весь пакет invalid до сетевых операций.
            bool hasPackageLevelPreflightIssue = (preflight.Issues ?? new List<AICommonExecutionValidationIssue>()).Any(issue => GetCommonExecutionIssueItemIndex(issue == null ? null : issue.Path) < 0);
            // Maps an item index to its own issues; issues whose path yields -1 are left out here
            // and counted as package-level instead.
            Dictionary<int, List<AICommonExecutionValidationIssue>> issuesByIndex = new Dictionary<int, List<AICommonExecutionValidationIssue>>();

            foreach (AICommonExecutionValidationIssue issue in preflight.Issues ?? new List<AICommonExecutionValidationIssue>())
            {
                int index = GetCommonExecutionIssueItemIndex(issue == null ? null : issue.Path);
                if (index < 0) continue;

                List<AICommonExecutionValidationIssue> bucket;
                if (!issuesByIndex.TryGetValue(index, out bucket))
                {
                    bucket = new List<AICommonExecutionValidationIssue>();
                    issuesByIndex[index] = bucket;
                }

                bucket.Add(issue);
            }

            // Empty or null input returns early, but still after preflight, so preflight_issues is
            // reported; this early shape has no failed_index or satisfied_target_ids.
            if (sourceItems == null || sourceItems.Count == 0)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["phase"] = "execution",
                    ["strict_item_order"] = true,
                    ["stop_on_first_error"] = false,
                    ["continue_independent_after_error"] = true,
                    ["atomic"] = false,
                    ["requested"] = sourceItems == null ? 0 : sourceItems.Count,
                    ["succeeded"] = 0,
                    ["failed"] = 0,
                    ["invalid"] = 0,
                    ["blocked"] = 0,
                    ["not_executed"] = 0,
                    ["preflight_issues"] = preflightIssues,
                    ["temp_code_bindings"] = new JObject(),
                    ["results"] = new JArray(),
                    ["message"] = "Package не содержит исполнимых операций."
                };
            }

            // Targets are keyed case-insensitively and duplicates collapse to the first one
            // declared; targets with a blank id are dropped.
            Dictionary<string, AIExecutionTargetManifestItem> declaredTargetsById = (group.Targets ?? new List<AIExecutionTargetManifestItem>())
                .Where(target => target != null && !string.IsNullOrWhiteSpace(target.TargetId))
                .GroupBy(target => target.TargetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(grp => grp.Key, grp => grp.First(), StringComparer.OrdinalIgnoreCase);

            // Maps temp_code to the createdGnCode returned by a successful producer. It only grows
            // as the loop advances, so a consumer placed before its producer finds no binding and
            // is blocked.
            Dictionary<string, string> tempBindings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            JArray results = new JArray();

            // Holds only operations whose native result reported success; its size is reported as
            // successful_operations_count.
            List<AIPreparedModelOperation> successfulPreparedOperations = new List<AIPreparedModelOperation>();

            // Index of the first item reported invalid or failed. Blocked items never set it, so a
            // package with only blocked items reports failed_index as null.
            int failedIndex = -1;

            for (int i = 0; i < sourceItems.Count; i++)
            {
                JObject sourceItem = sourceItems[i] as JObject;

                // A non-object entry has no step or target fields to report, so its result carries
                // only the index and an error.
                if (sourceItem == null)
                {
                    if (failedIndex < 0) failedIndex = i;

                    results.Add(new JObject
                    {
                        ["index"] = i,
                        ["success"] = false,
                        ["status"] = "invalid",
                        ["error_code"] = "package_item_invalid",
                        ["error"] = "Package item не является JSON-объектом."
                    });

                    continue;
                }

                string stepId = GetOptionalString(sourceItem, "step_id");
                string targetId = GetOptionalString(sourceItem, "target_id");
                string operationCode = GetOptionalString(sourceItem, "operation_code");
                string tempCode = GetOptionalString(sourceItem, "temp_code");
                JArray satisfiesTargetIds = sourceItem["satisfies_target_ids"] as JArray ?? new JArray();
                AIExecutionTargetManifestItem declaredTarget = null;

                if (!string.IsNullOrWhiteSpace(targetId))
                {
                    declaredTargetsById.TryGetValue(targetId, out declaredTarget);
                }
                List<AICommonExecutionValidationIssue> itemPreflightIssues = null;
                // With a package-level issue, every item fails preflight even if no issue points
                // at it. itemPreflightIssues stays null in that case, because the short-circuit
                // skips TryGetValue.
                bool itemPreflightFailed = hasPackageLevelPreflightIssue
                    || issuesByIndex.TryGetValue(i, out itemPreflightIssues);

                if (itemPreflightFailed)
                {
                    if (failedIndex < 0) failedIndex = i;

                    // Package-level failures give each item a deep copy of the full issue list, so
                    // no JToken is attached to two parents in the result tree.
                    JArray itemIssues = hasPackageLevelPreflightIssue
                        ? (JArray)preflightIssues.DeepClone()
                        : JArray.FromObject(itemPreflightIssues ?? new List<AICommonExecutionValidationIssue>());

                    results.Add(new JObject
                    {
                        ["index"] = i,
                        ["step_id"] = stepId,
                        ["target_id"] = targetId,
                        ["operation_code"] = operationCode,
                        ["satisfies_target_ids"] = satisfiesTargetIds.DeepClone(),
                        ["success"] = false,
                        ["status"] = "invalid",
                        ["error_code"] = "package_item_preflight_failed",
                        ["issues"] = itemIssues,
                        ["error"] = "Операция не выполнена: Runtime подтвердил technical/preflight error в этом item."
                    });

                    continue;
                }

                // Temp codes are looked for only in object_id and arguments; temp codes elsewhere
                // in the item are neither resolved nor checked.
                JArray argumentSnapshots = new JArray();
                if (sourceItem["object_id"] != null) argumentSnapshots.Add(sourceItem["object_id"].DeepClone());
                if (sourceItem["arguments"] != null) argumentSnapshots.Add(sourceItem["arguments"].DeepClone());
                List<string> requiredTempCodes = AICommonExecutionRuntime.CollectTempCodes(argumentSnapshots);
                // Only codes not yet bound count. For example, if t1 was bound by item 0 and item
                // 2 needs t1 and t2, the item is blocked with blocked_temp_codes ["t2"].
                List<string> unavailableTempCodes = requiredTempCodes
                    .Where(temp => !tempBindings.ContainsKey(temp))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (unavailableTempCodes.Count > 0)
                {
                    // Blocked items are reported but not executed and do not set failedIndex;
                    // later independent items still run.
                    results.Add(new JObject
                    {
                        ["index"] = i,
                        ["step_id"] = stepId,
                        ["target_id"] = targetId,
                        ["operation_code"] = operationCode,
                        ["satisfies_target_ids"] = satisfiesTargetIds.DeepClone(),
                        ["success"] = false,
                        ["status"] = "blocked",
                        ["error_code"] = "blocked_by_unavailable_temp_binding",
                        ["blocked_temp_codes"] = JArray.FromObject(unavailableTempCodes),
                        ["message"] = "Операция технически не выполнялась, потому что required tN еще не получил createdGnCode."
                    });

                    continue;
                }

                // Any exception from resolution through result parsing is caught per item and
                // reported as failed, so one bad item does not stop the package.
                try
                {
                    // The result is cast to JObject, so arguments that resolve to a non-object
                    // token make the cast throw, and the item is recorded as failed by the catch.
                    JObject resolvedArguments = (JObject)AICommonExecutionRuntime.ResolveTempCodes(
                        sourceItem["arguments"],
                        tempBindings);

                    string declaredObjectId = GetOptionalString(sourceItem, "object_id");
                    string resolvedObjectId = declaredObjectId;
                    // object_id is resolved separately because it is a plain string that is
                    // replaced only when the whole value is a temp code.
                    if (!string.IsNullOrWhiteSpace(declaredObjectId)
                        && AICommonExecutionRuntime.IsTempCode(declaredObjectId))
                    {
                        JToken tempObjectId = AICommonExecutionRuntime.ResolveTempCodes(
                            new JValue(declaredObjectId),
                            tempBindings);
                        resolvedObjectId = Convert.ToString(tempObjectId);
                    }

                    // Copies the resolved object id into the operation-specific argument fields
                    // before the native target is built and the operation is prepared.
                    resolvedArguments = ApplyCommonExecutionObjectIdToNativeArguments(
                        operationCode,
                        resolvedObjectId,
                        resolvedArguments,
                        userRole,
                        declaredTarget);

                    ElveBex.GeneralObjects.MShOperationTarget nativeTarget = BuildCommonExecutionNativeTarget(
                        operationCode,
                        resolvedObjectId);

                    // Arguments reach the host as compact JSON text with no indentation.
                    AIPreparedModelOperation preparedOperation = operationHost.Prepare(
                        operationCode,
                        nativeTarget,
                        resolvedArguments.ToString(Formatting.None),
                        userRole);

                    // Only the operation approved by CanAutoConfirmCommonExecutionOperation is
                    // confirmed here. Any other operation that needs confirmation throws before
                    // Execute, so it never runs and is reported as failed.
                    if (preparedOperation.RequiresConfirmation)
                    {
                        if (CanAutoConfirmCommonExecutionOperation(operationCode))
                        {
                            preparedOperation.IsConfirmed = true;
                        }
                        else
                        {
                            throw new InvalidOperationException(
                                "Операция '" + operationCode + "' требует отдельного пользовательского подтверждения и не может быть автоматически продолжена внутри общего execution package.");
                        }
                    }

                    AIModelOperationExecutionResult nativeExecutionResult = operationHost.Execute(
                        preparedOperation,
                        userRole);

                    // The prepared operation records its own result and state; a null native
                    // result counts as Failed.
                    preparedOperation.ExecutionResult = nativeExecutionResult;
                    preparedOperation.State = nativeExecutionResult != null && nativeExecutionResult.Success
                        ? AIOperationPlanItemState.ResultChecked
                        : AIOperationPlanItemState.Failed;

                    if (nativeExecutionResult != null && nativeExecutionResult.Success)
                        successfulPreparedOperations.Add(preparedOperation);

                    // Plan bookkeeping happens only when a planId is supplied, and under planSync
                    // because the plans and their operation lists are shared.
                    if (!string.IsNullOrWhiteSpace(planId))
                    {
                        lock (planSync)
                        {
                            // The operation and its workflow step are stored whether it succeeded
                            // or failed; only the mutation timestamps below depend on success.
                            GetRequestOperationsUnsafe(planId).Add(preparedOperation);
                            StoreWorkflowStepUnsafe(planId, stepId, preparedOperation);

                            AIExecutionPlan executionPlan;
                            if (plans.TryGetValue(planId, out executionPlan)
                                && nativeExecutionResult != null
                                && nativeExecutionResult.Success)
                            {
                                // A successful mutation stamps the time and clears the last
                                // verification read on the plan and its current stage, so no
                                // verification read is recorded as following this change.
                                executionPlan.LastMutationUtc = DateTime.UtcNow;
                                executionPlan.LastVerificationReadUtc = null;

                                AIExecutionStageState stage = GetCurrentStageUnsafe(executionPlan);
                                if (stage != null)
                                {
                                    stage.LastMutationUtc = executionPlan.LastMutationUtc;
                                    stage.LastVerificationReadUtc = null;
                                }
                            }
                        }
                    }

                    // A null native result still yields an empty output object, so the result
                    // entry always has an output.
                    JObject parsedResult = nativeExecutionResult == null
                        ? new JObject()
                        : ParseOutput(nativeExecutionResult);

                    // Only a successful item that declares temp_code becomes a producer; failed
                    // producers leave their tN unbound, so every later consumer of it is blocked.
                    if (nativeExecutionResult != null && nativeExecutionResult.Success && !string.IsNullOrWhiteSpace(tempCode))
                    {
                        JToken createdCode = parsedResult.GetValue("createdGnCode", StringComparison.OrdinalIgnoreCase);
                        string createdGnCode = Convert.ToString(createdCode);

                        if (string.IsNullOrWhiteSpace(createdGnCode))
                        {
                            // By this point the operation has run and may already be stored on the
                            // plan and counted in successfulPreparedOperations. The throw only
                            // makes the item report failed and leaves tempCode unbound.
                            throw new InvalidOperationException("GnCreate producer с temp_code='" + tempCode + "' завершился без createdGnCode.");
                        }

                        // A later producer with the same temp_code, compared case-insensitively,
                        // overwrites the earlier binding for the items after it.
                        tempBindings[tempCode] = createdGnCode;
                    }

                    bool itemSucceeded = nativeExecutionResult != null && nativeExecutionResult.Success;

                    results.Add(new JObject
                    {
                        ["index"] = i,
                        ["step_id"] = stepId,
                        ["target_id"] = targetId,
                        ["operation_code"] = operationCode,
                        ["satisfies_target_ids"] = satisfiesTargetIds.DeepClone(),
                        ["resolved_object_id"] = string.IsNullOrWhiteSpace(resolvedObjectId)
                            ? (JToken)JValue.CreateNull()
                            : new JValue(resolvedObjectId),
                        ["temp_code"] = string.IsNullOrWhiteSpace(tempCode)
                            ? (JToken)JValue.CreateNull()
                            : new JValue(tempCode),
                        ["success"] = itemSucceeded,
                        ["status"] = itemSucceeded ? "succeeded" : "failed",
                        ["message"] = nativeExecutionResult == null ? (JToken)JValue.CreateNull() : new JValue(nativeExecutionResult.Message),
                        ["error"] = nativeExecutionResult != null && !string.IsNullOrWhiteSpace(nativeExecutionResult.ErrorText) ? new JValue(nativeExecutionResult.ErrorText) : (JToken)JValue.CreateNull(),
                        ["output"] = parsedResult
                    });

                    // A native failure does not throw; it is reported with status failed and only
                    // sets failedIndex if no earlier item did.
                    if (!itemSucceeded && failedIndex < 0)
                    {
                        failedIndex = i;
                    }
                }
                catch (Exception ex)
                {
                    if (failedIndex < 0) failedIndex = i;

                    results.Add(new JObject
                    {
                        ["index"] = i,
                        ["step_id"] = stepId,
                        ["target_id"] = targetId,
                        ["operation_code"] = operationCode,
                        ["satisfies_target_ids"] = satisfiesTargetIds.DeepClone(),
                        ["temp_code"] = string.IsNullOrWhiteSpace(tempCode)
                            ? (JToken)JValue.CreateNull()
                            : new JValue(tempCode),
                        ["success"] = false,
                        ["status"] = "failed",
                        ["error_code"] = "native_or_technical_execution_failed",
                        ["error"] = AIExceptionFormatter.GetDetailedMessage(ex)
                    });
                }
            }

            // Bindings are reported as a flat temp_code to gnCode object.
            JObject bindingsJson = new JObject();

            foreach (var kv in tempBindings)
            {
                bindingsJson[kv.Key] = kv.Value;
            }

            // All counts are taken from the result entries, so every item counts exactly once. For
            // example, 4 items with one invalid and one blocked give succeeded 2, invalid 1,
            // blocked 1, not_executed 2, and success false.
            int succeededCount = results.OfType<JObject>().Count(item => ReadInternalBooleanStrict(item.GetValue("success", StringComparison.OrdinalIgnoreCase), "execution.result.success", false));
            int failedCount = results.OfType<JObject>().Count(item => string.Equals(GetInternalOptionalStringStrict(item, "status", "execution.result.status"), "failed", StringComparison.OrdinalIgnoreCase));
            int invalidCount = results.OfType<JObject>().Count(item => string.Equals(GetInternalOptionalStringStrict(item, "status", "execution.result.status"), "invalid", StringComparison.OrdinalIgnoreCase));
            int blockedCount = results.OfType<JObject>().Count(item => string.Equals(GetInternalOptionalStringStrict(item, "status", "execution.result.status"), "blocked", StringComparison.OrdinalIgnoreCase));
            int notExecutedCount = invalidCount + blockedCount;
            // The package succeeds only if every source item succeeded; any invalid, blocked or
            // failed entry makes it false.
            bool packageSucceeded = succeededCount == sourceItems.Count
                && failedCount == 0
                && invalidCount == 0
                && blockedCount == 0;

            // Targets count as satisfied only through items that succeeded. Ids are trimmed,
            // deduplicated case-insensitively and sorted in the report.
            HashSet<string> satisfiedTargetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JObject resultItem in results.OfType<JObject>().Where(item => ReadInternalBooleanStrict(item.GetValue("success", StringComparison.OrdinalIgnoreCase), "execution.result.success", false)))
            {
                JArray satisfiesJson = resultItem["satisfies_target_ids"] as JArray;
                if (satisfiesJson == null) continue;

                foreach (string targetId in satisfiesJson.Values<string>().Where(value => !string.IsNullOrWhiteSpace(value)))
                    satisfiedTargetIds.Add(targetId.Trim());
            }

            // Items that already ran are not undone when a later item fails, which is why atomic
            // is reported as false.
            return new JObject
            {
                ["success"] = packageSucceeded,
                ["phase"] = "execution",
                ["strict_item_order"] = true,
                ["stop_on_first_error"] = false,
                ["continue_independent_after_error"] = true,
                // Возобновляемое выполнение не является атомарной транзакцией.
                ["atomic"] = false,
                ["requested"] = sourceItems.Count,
                ["succeeded"] = succeededCount,
                ["failed"] = failedCount,
                ["invalid"] = invalidCount,
                ["blocked"] = blockedCount,
                ["failed_index"] = failedIndex < 0 ? (JToken)JValue.CreateNull() : new JValue((long)failedIndex),
                ["not_executed"] = notExecutedCount,
                ["preflight_issues"] = preflightIssues,
                ["temp_code_bindings"] = bindingsJson,
                ["results"] = results,
                ["satisfied_target_ids"] = new JArray(satisfiedTargetIds.OrderBy(value => value, StringComparer.OrdinalIgnoreCase)),
                ["successful_operations_count"] = successfulPreparedOperations.Count,
                ["message"] = packageSucceeded
                    ? "Общий execution package выполнен полностью в заданном ИИ порядке."
                    : "Runtime выполнил все доступные операции без technical errors; ошибочные items пропущены, зависимые от недоступных tN помечены blocked, независимые корректные items продолжены."
            };
        }

        /// <summary>
        /// Операция ADMIN_DICTIONARY_VALUES_LOAD_SAVE подтверждается автоматически
        /// внутри общего execution package.
        /// </summary>
        private static bool CanAutoConfirmCommonExecutionOperation(string operationCode)
        {
            // The code is compared case-insensitively; every other operation that needs
            // confirmation is refused inside the package.
            return string.Equals(
                operationCode,
                "ADMIN_DICTIONARY_VALUES_LOAD_SAVE",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the item index from an issue path that starts with items[N]. For example,
        /// "items[3].step_id" gives 3, while "targets[0]", null, or a number too large for int
        /// gives -1, which the caller treats as a package-level issue.
        /// </summary>
        private static int GetCommonExecutionIssueItemIndex(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return -1;

            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
                path,
                "^items\\[(?<index>[0-9]+)\\]",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            int value;
            return match.Success && int.TryParse(match.Groups["index"].Value, out value)
                ? value
                : -1;
        }

        /// <summary>
        /// Returns the target's trimmed ObjectId, or null when the target is null or its ObjectId
        /// is blank.
        /// </summary>
        private static string GetDeclaredManifestPhysicalObjectId(AIExecutionTargetManifestItem target)
        {
            if (target == null || string.IsNullOrWhiteSpace(target.ObjectId))
                return null;

            return target.ObjectId.Trim();
        }

        /// <summary>
        /// Writes objectId into whichever argument fields the operation uses. The non-null
        /// arguments object is modified in place and returned. A blank objectId or operationCode
        /// leaves the arguments untouched.
        /// </summary>
        private JObject ApplyCommonExecutionObjectIdToNativeArguments(
            string operationCode,
            string objectId,
            JObject arguments,
            string userRole,
            AIExecutionTargetManifestItem target)
        {
            JObject resolved = arguments ?? new JObject();

            if (string.IsNullOrWhiteSpace(objectId)
                || string.IsNullOrWhiteSpace(operationCode))
            {
                return resolved;
            }

            // For description edits, objCode is set only when an objectDescription object is
            // already present; none is created.
            if (operationCode.StartsWith("GnEditDescription_", StringComparison.OrdinalIgnoreCase))
            {
                JObject objectDescription = resolved["objectDescription"] as JObject;
                if (objectDescription != null)
                    objectDescription["objCode"] = objectId;
            }

            if (string.Equals(
                operationCode,
                "ADMIN_DICTIONARY_VALUES_LOAD_SAVE",
                StringComparison.OrdinalIgnoreCase))
            {
                // The dictionary load/save operation always takes its dictionary code from the
                // object id, overwriting any dictionaryCode the item supplied.
                resolved["dictionaryCode"] = objectId;
            }

            bool isSavedSelectionToken =
                string.Equals(
                    operationCode,
                    ElveBex.GeneralObjects.MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode(),
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    operationCode,
                    ElveBex.GeneralObjects.MShGnOperationsRegistrar.GetEditSavedSelectionOperationCode(),
                    StringComparison.OrdinalIgnoreCase);

            if (isSavedSelectionToken)
            {
                JObject selection = resolved["selection"] as JObject;
                if (selection != null)
                {
                    // For saved-selection add and edit, the object id becomes DicCode. ObjCode is
                    // taken from a non-blank FormulaIdent, trimmed, and is otherwise left as
                    // supplied.
                    selection["DicCode"] = objectId;

                    string currentFormulaIdent = Convert.ToString(
                        selection.GetValue("FormulaIdent", StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrWhiteSpace(currentFormulaIdent))
                        selection["ObjCode"] = currentFormulaIdent.Trim();
                }
            }

            // Applies only when the target is the built-in MEASURES display-fields slice and the
            // operation is the area displayed-fields edit.
            bool isBuiltInMeasuresDisplayProjection =
                IsBuiltInMeasuresDisplayTarget(target)
                && string.Equals(
                    operationCode,
                    ElveBex.GeneralObjects.MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(),
                    StringComparison.OrdinalIgnoreCase);

            if (isBuiltInMeasuresDisplayProjection)
            {
                string measuresDictionaryCode = GetMeasuresDictionaryCodeForProjection();
                // An unresolvable measures code throws, and ExecuteCommonExecutionPackage reports
                // the item as failed instead of sending an incomplete dicFields.
                if (string.IsNullOrWhiteSpace(measuresDictionaryCode))
                    throw new InvalidOperationException(
                        "Runtime не смог разрешить physical DicCode встроенного MEASURES slice из системной конфигурации.");

                JObject dicFields = resolved["dicFields"] as JObject;
                // dicFields is created if absent, so Item1 can always be set to the physical
                // measures dictionary code.
                if (dicFields == null)
                {
                    dicFields = new JObject();
                    resolved["dicFields"] = dicFields;
                }

                dicFields["Item1"] = measuresDictionaryCode.Trim();
            }

            // The effective schema is built even when no descriptor is found, with a null base
            // schema passed in.
            AIOperationDescriptor descriptor = operationHost.GetOperation(operationCode, null, userRole);
            JObject schema = BuildEffectiveOperationSchema(
                operationCode,
                descriptor == null ? null : descriptor.JsonSchema);

            JObject properties = schema["properties"] as JObject;
            // gnCode is set last and only when the effective schema declares a gnCode property,
            // matched case-insensitively, so operations without that field get no extra argument.
            if (properties != null && properties.GetValue("gnCode", StringComparison.OrdinalIgnoreCase) != null)
                resolved["gnCode"] = objectId;

            return resolved;
        }

        /// <summary>
        /// True only for an Area.Dictionary.DisplayFields target whose TargetSpec names
        /// built_in_dictionary_slice MEASURES, compared case-insensitively after trimming; a
        /// missing TargetSpec gives false.
        /// </summary>
        private static bool IsBuiltInMeasuresDisplayTarget(AIExecutionTargetManifestItem target)
        {
            if (target == null || target.TargetSpec == null)
                return false;

            if (!string.Equals(target.TargetKind, "Area.Dictionary.DisplayFields", StringComparison.OrdinalIgnoreCase))
                return false;

            string builtInSlice = Convert.ToString(target.TargetSpec.GetValue(
                "built_in_dictionary_slice",
                StringComparison.OrdinalIgnoreCase));

            return string.Equals((builtInSlice ?? string.Empty).Trim(), "MEASURES", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes every string entry in the schema's required array that equals propertyName
        /// case-insensitively. It does nothing for a null schema, a blank name, or a schema with no
        /// required array.
        /// </summary>
        private static void RemoveRequiredSchemaProperty(JObject schema, string propertyName)
        {
            if (schema == null || string.IsNullOrWhiteSpace(propertyName))
                return;

            JArray required = schema["required"] as JArray;
            if (required == null)
                return;

            // Matches are copied to a list before removal, so the required array is not changed
            // while it is being enumerated.
            foreach (JToken token in required
                .Where(token => token.Type == JTokenType.String
                    && string.Equals((string)token, propertyName, StringComparison.OrdinalIgnoreCase))
                .ToList())
            {
                token.Remove();
            }
        }
    }
}
