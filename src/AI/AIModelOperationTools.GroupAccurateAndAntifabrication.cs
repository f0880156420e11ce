/*
 * Runs a model-supplied package of operations strictly in array order, stops at the first failing
 * item, and records model verification reads against the active execution plan. The package method
 * validates every item before anything runs. It then snapshots the active plan and stage under
 * planSync. For each item it checks package-local dependencies, resolves object and parent ids
 * from earlier steps or from GnCreate_ bindings, finds or prepares an operation input ticket, and
 * hands a runnable item to PrepareFromToolInternal. Shared plan state is read only inside short
 * planSync blocks, and the read-registration method decrements pending verification ids through
 * its helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Works in two phases. The first pass throws a validation exception for a malformed
        /// package before any item runs. The second pass never lets a per-item error escape; it
        /// turns each one into a failed result entry and marks the remaining items as not executed.
        /// The returned JObject summarizes counts, the GnCreate_ bindings and every item's result.
        /// </summary>
        private object PrepareOperationsGroupFromTool(JObject args, string userRole, AIModelContext modelContext)
        {
            // A null args, a missing items key or a non-array value all yield null here, so every
            // one of them is rejected by the same non-empty check.
            JArray rawItems = args == null ? null : args["items"] as JArray;
            if (rawItems == null || rawItems.Count == 0)
                throw new AIModelOperationValidationException(
                    "items",
                    "непустой массив операций",
                    args == null ? null : args["items"],
                    "Передай одним package операции в том порядке, в котором они должны выполняться.");

            // The limit applies to the whole package: 101 items are rejected outright and none of
            // them run.
            if (rawItems.Count > 100)
                throw new AIModelOperationValidationException(
                    "items",
                    "не более 100 элементов",
                    new JValue(rawItems.Count),
                    "Раздели запрос на несколько последовательных package без изменения порядка внутри каждого package.");

            var items = new List<JObject>();
            // Maps each step_id to its array position, case-insensitively. The execution pass uses
            // these positions to tell whether a referenced step comes earlier than the item that
            // consumes it.
            var stepIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < rawItems.Count; index++)
            {
                var rawItem = rawItems[index] as JObject;
                if (rawItem == null)
                    throw new AIModelOperationValidationException(
                        "items[" + index + "]",
                        "JSON-объект операции",
                        rawItems[index],
                        "Каждый package item должен содержать step_id, arguments и operation_input_id либо operation_code.");

                // Later checks and placeholder resolution work on this deep copy, not on the token
                // inside args.
                var item = (JObject)rawItem.DeepClone();
                string stepId = GetRequiredString(item, "step_id");
                // The duplicate check ignores case, so "Load" and "load" in one package are
                // rejected as the same step.
                if (stepIndex.ContainsKey(stepId))
                    throw new AIModelOperationValidationException(
                        "items[" + index + "].step_id",
                        "уникальный step_id",
                        new JValue(stepId),
                        "Один step_id может обозначать только одну native operation внутри package.");

                // An empty object is accepted, but an array, a string or JSON null is rejected.
                if (item["arguments"] == null || item["arguments"].Type != JTokenType.Object)
                    throw new AIModelOperationValidationException(
                        "items[" + index + "].arguments",
                        "JSON-объект arguments",
                        item["arguments"],
                        "Заполни operation-specific arguments по live schema; пустой объект допустим, если schema не требует полей.");

                string inputId = GetOptionalString(item, "operation_input_id");
                string operationCode = GetOptionalString(item, "operation_code");
                // Blank or whitespace-only values count as absent, so at least one of the two must
                // hold real text.
                if (string.IsNullOrWhiteSpace(inputId) && string.IsNullOrWhiteSpace(operationCode))
                    throw new AIModelOperationValidationException(
                        "items[" + index + "].operation_code",
                        "operation_input_id либо operation_code",
                        null,
                        "Если runtime уже передал ticket, используй operation_input_id; иначе передай operation_code и target_id.");

                string targetStepId = GetOptionalString(item, "target_from_step");
                string parentStepId = GetOptionalString(item, "parent_from_step");
                // Only a non-null object_id conflicts with target_from_step; an explicit JSON null
                // object_id is accepted alongside it.
                if (!string.IsNullOrWhiteSpace(targetStepId) &&
                    item["object_id"] != null &&
                    item["object_id"].Type != JTokenType.Null)
                    throw new AIModelOperationValidationException(
                        "items[" + index + "].target_from_step",
                        "target_from_step без object_id",
                        item["target_from_step"],
                        "Для объекта, созданного более ранним item этого package, используй target_from_step; будущий GnCode вручную не дублируй.");

                if (!string.IsNullOrWhiteSpace(parentStepId) &&
                    item["parent_object_id"] != null &&
                    item["parent_object_id"].Type != JTokenType.Null)
                    throw new AIModelOperationValidationException(
                        "items[" + index + "].parent_from_step",
                        "parent_from_step без parent_object_id",
                        item["parent_from_step"],
                        "Для родителя, созданного более ранним item этого package, используй parent_from_step; будущий GnCode вручную не дублируй.");

                items.Add(item);
                // Recorded only after all of the item's checks pass, so the map holds exactly the
                // accepted items.
                stepIndex[stepId] = index;
            }

            string activePlanId;
            string activeStageId;
            bool directPackage;
            AIExecutionPlan plan;
            AIExecutionStageState stage;
            // Plan id, stage id and direct mode are captured once here. Ticket matching and input
            // preparation for every item use these captured values rather than re-reading the
            // plan.
            lock (planSync)
            {
                plan = GetActivePlanUnsafe();
                stage = GetCurrentStageUnsafe(plan);
                activePlanId = plan.Id;
                activeStageId = stage == null ? null : stage.StageId;
                // Decides whether target_id is sent as direct_target_id or execution_target_id
                // when an input has to be prepared.
                directPackage = plan.DirectTargets != null && plan.DirectTargets.Count > 0;
            }

            var results = new List<JObject>();
            var succeededSteps = new List<string>();
            // Maps target_id to the createdGnCode returned by a successful GnCreate_ step, so
            // later non-create items on the same target can use that code as their object id.
            var productionGnBindings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool stopped = false;
            // Holds the index of the single failed item, or -1. Because the loop stops at the
            // first failure, at most one item is ever marked failed.
            int failedIndex = -1;

            for (int index = 0; index < items.Count; index++)
            {
                JObject item = items[index];
                // Every item passed the step_id check in the first pass, so this read is expected
                // to succeed.
                string stepId = GetRequiredString(item, "step_id");
                string targetId = GetOptionalString(item, "target_id");
                string operationCode = GetOptionalString(item, "operation_code");
                string inputId = GetOptionalString(item, "operation_input_id");

                // Once a failure has occurred, each remaining item gets a not_executed entry and
                // no preparation or execution call is made.
                if (stopped)
                {
                    results.Add(new JObject
                    {
                        ["index"] = index,
                        ["step_id"] = stepId,
                        ["target_id"] = targetId == null ? (JToken)JValue.CreateNull() : new JValue(targetId),
                        ["operation_code"] = operationCode == null ? (JToken)JValue.CreateNull() : new JValue(operationCode),
                        ["success"] = false,
                        ["status"] = "not_executed",
                        ["error_code"] = "package_stopped_after_error",
                        ["error"] = "Item не выполнялся: package остановлен на первой предыдущей technical/native ошибке."
                    });
                    continue;
                }

                try
                {
                    // depends_on is package-local and stricter than global business dependencies.
                    var dependencies = new List<string>();
                    // Keeps first-seen order, drops blank values and ignores case, so a missing
                    // target_from_step or a repeated reference adds nothing.
                    Action<string> AddDependency = dependency =>
                    {
                        if (string.IsNullOrWhiteSpace(dependency))
                            return;
                        if (!dependencies.Contains(dependency, StringComparer.OrdinalIgnoreCase))
                            dependencies.Add(dependency);
                    };
                    foreach (string dependency in GetDependencies(item))
                        AddDependency(dependency);
                    AddDependency(GetOptionalString(item, "target_from_step"));
                    AddDependency(GetOptionalString(item, "parent_from_step"));
                    // A ${step.path} placeholder in any string anywhere in the item, including
                    // inside arguments, also counts as a dependency. For example,
                    // "${create1.output.id}" adds create1.
                    foreach (string placeholderStepId in CollectPlaceholderStepIds(item))
                        AddDependency(placeholderStepId);

                    foreach (string dependency in dependencies)
                    {
                        int dependencyIndex;
                        // A reference to a step_id that does not exist in this package fails the
                        // item.
                        if (!stepIndex.TryGetValue(dependency, out dependencyIndex))
                            throw new AIModelOperationValidationException(
                                "items[" + index + "].depends_on",
                                "step_id текущего package",
                                new JValue(dependency),
                                "Package-local dependency должна ссылаться на существующий step_id этого же package.");

                        // Order is never rearranged. An item at index 2 that references a step at
                        // index 2 (itself) or at index 4 is rejected.
                        if (dependencyIndex >= index)
                            throw new AIModelOperationValidationException(
                                "items[" + index + "].depends_on",
                                "только более ранний step_id",
                                new JValue(dependency),
                                "Runtime не переупорядочивает package. Producer должен находиться раньше consumer в массиве items.");

                        // The referenced step must also appear in succeededSteps, which only
                        // successful earlier items are added to.
                        if (!succeededSteps.Contains(dependency, StringComparer.OrdinalIgnoreCase))
                            throw new AIModelOperationValidationException(
                                "items[" + index + "].depends_on",
                                "успешный более ранний step_id",
                                new JValue(dependency),
                                "Зависимый step ещё не завершён успешно; package не может продолжаться.");
                    }

                    Dictionary<string, AIPreparedModelOperation> workflowSteps;
                    lock (planSync)
                    {
                        // Fetched again for each item, after the previous items have run, and then
                        // used to resolve placeholders in object_id, parent_object_id and
                        // arguments.
                        workflowSteps = GetWorkflowStepsUnsafe(activePlanId);
                    }

                    JToken rawObjectId = item["object_id"] == null ? null : ResolvePlaceholders(item["object_id"], workflowSteps);
                    JToken rawParentObjectId = item["parent_object_id"] == null ? null : ResolvePlaceholders(item["parent_object_id"], workflowSteps);
                    // An absent or JSON-null token becomes a null id string; any other token is
                    // converted to text.
                    string objectId = rawObjectId != null && rawObjectId.Type != JTokenType.Null ? Convert.ToString(rawObjectId) : null;
                    string parentObjectId = rawParentObjectId != null && rawParentObjectId.Type != JTokenType.Null ? Convert.ToString(rawParentObjectId) : null;

                    // Prefer machine-produced identifier references over recycled identifiers previously bound to a GNCode target.
                    string objectStepId = GetOptionalString(item, "target_from_step");
                    string parentStepForBinding = GetOptionalString(item, "parent_from_step");
                    bool objectFromStep = false;
                    bool parentFromStep = false;
                    if (!string.IsNullOrWhiteSpace(objectStepId))
                    {
                        // A step reference replaces whatever object_id produced. The object_id can
                        // only be null here, because a non-null object_id was rejected together
                        // with target_from_step.
                        objectId = GetSuccessfulPackageStepObjectId(workflowSteps, objectStepId);
                        objectFromStep = true;
                    }

                    if (!string.IsNullOrWhiteSpace(parentStepForBinding))
                    {
                        parentObjectId = GetSuccessfulPackageStepObjectId(workflowSteps, parentStepForBinding);
                        parentFromStep = true;
                    }

                    string productionBoundObjectId;
                    // The binding is used only when no id has been found yet, target_id is given
                    // and the item is not itself a GnCreate_. Example: step A runs GnCreate_X on
                    // target T and returns code C. Step B, with target T and no object_id, then
                    // gets C as its object id.
                    if (string.IsNullOrWhiteSpace(objectId) &&
                        !string.IsNullOrWhiteSpace(targetId) &&
                        productionGnBindings.TryGetValue(targetId, out productionBoundObjectId) &&
                        !string.IsNullOrWhiteSpace(productionBoundObjectId) &&
                        !(operationCode ?? string.Empty).StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase))
                    {
                        objectId = productionBoundObjectId;
                        // Flagging the binding as step-derived sends it down the same path as step
                        // references, so any supplied ticket is dropped below.
                        objectFromStep = true;
                    }

                    // If object/parent IDs are obtained from previous steps, their ticketed inputs are intentionally bypassed.
                    // Resolve the compatible operation code before preparing the replacement input.
                    if (objectFromStep || parentFromStep)
                    {
                        // When the item named only a ticket, that ticket's operation code is
                        // carried over so a fresh input can be prepared by code. If the ticket is
                        // unknown, operationCode stays null.
                        if (string.IsNullOrWhiteSpace(operationCode) && !string.IsNullOrWhiteSpace(inputId))
                        {
                            lock (planSync)
                            {
                                AIOperationInputTicket previousTicket;
                                if (operationInputTickets.TryGetValue(inputId, out previousTicket) && previousTicket != null)
                                    operationCode = previousTicket.OperationCode;
                            }
                        }
                        // In this branch the supplied ticket is always discarded, even when the
                        // operation code could not be recovered.
                        inputId = null;
                    }

                    // Native enumerations can reject copied executable codes even though the declared operation and the already
                    // discovered target context are sufficient. Reuse only the most recent compatible live ticket rather than
                    // bypassing execution preparation.
                    if (string.IsNullOrWhiteSpace(inputId) &&
                        !objectFromStep && !parentFromStep &&
                        !string.IsNullOrWhiteSpace(targetId) &&
                        !string.IsNullOrWhiteSpace(operationCode))
                    {
                        lock (planSync)
                        {
                            // A ticket matches on the same plan id (exact case), the same stage
                            // and operation code (any case), and a target that equals either its
                            // direct or its execution target. The newest ticket by CreatedAtUtc
                            // wins. A null stage id matches only tickets whose StageId is also
                            // null.
                            AIOperationInputTicket compatibleTicket = operationInputTickets.Values
                                .Where(ticket => ticket != null &&
                                                string.Equals(ticket.PlanId, activePlanId, StringComparison.Ordinal) &&
                                                string.Equals(ticket.StageId, activeStageId, StringComparison.OrdinalIgnoreCase) &&
                                                string.Equals(ticket.OperationCode, operationCode, StringComparison.OrdinalIgnoreCase) &&
                                                (string.Equals(ticket.DirectTargetId, targetId, StringComparison.OrdinalIgnoreCase) ||
                                                 string.Equals(ticket.ExecutionTargetId, targetId, StringComparison.OrdinalIgnoreCase)))
                                .OrderByDescending(ticket => ticket.CreatedAtUtc)
                                .FirstOrDefault();
                            if (compatibleTicket != null)
                                inputId = compatibleTicket.Id;
                        }
                    }

                    // Runtime may not have an operation_input_id ready for an item that explicitly names a live operation.
                    // Prepare it internally, including its exact enum/precondition gate, before argument placeholders are resolved.
                    if (string.IsNullOrWhiteSpace(inputId))
                    {
                        // Built from whatever the item resolved: the code, the target under the
                        // key chosen by directPackage, and whichever object and parent ids are
                        // non-blank.
                        var preparationArgs = new JObject
                        {
                            ["operation_code"] = operationCode
                        };
                        if (!string.IsNullOrWhiteSpace(targetId))
                            preparationArgs[directPackage ? "direct_target_id" : "execution_target_id"] = targetId;
                        if (!string.IsNullOrWhiteSpace(objectId))
                            preparationArgs["object_id"] = objectId;
                        if (!string.IsNullOrWhiteSpace(parentObjectId))
                            preparationArgs["parent_object_id"] = parentObjectId;

                        // The call may return a JObject or another object, which is converted with
                        // JObject.FromObject. A missing or unreadable success flag counts as
                        // failure.
                        object preparedInput = GetOperationInputFromTool(preparationArgs, userRole);
                        JObject preparedInputObject = preparedInput as JObject;
                        if (preparedInputObject == null && preparedInput != null)
                            preparedInputObject = JObject.FromObject(preparedInput);
                        if (preparedInputObject == null || !ReadInternalBooleanStrict(preparedInputObject.GetValue("success", StringComparison.OrdinalIgnoreCase), "group.operation_input.success", false))
                        {
                            // The preparation response is kept as the item's result when one
                            // exists; otherwise a generic operation_input_failed payload stands in
                            // for it.
                            JObject inputFailure = preparedInputObject ?? new JObject
                            {
                                ["success"] = false,
                                ["error_code"] = "operation_input_failed",
                                ["error"] = "Runtime не смог подготовить live operation input."
                            };
                            results.Add(new JObject
                            {
                                ["index"] = index,
                                ["step_id"] = stepId,
                                ["target_id"] = targetId == null ? (JToken)JValue.CreateNull() : new JValue(targetId),
                                ["operation_code"] = operationCode == null ? (JToken)JValue.CreateNull() : new JValue(operationCode),
                                ["success"] = false,
                                ["status"] = "failed",
                                ["result"] = inputFailure
                            });
                            // A preparation failure stops the package just like an execution
                            // failure, and continue skips execution of this item.
                            stopped = true;
                            failedIndex = index;
                            continue;
                        }

                        // The freshly prepared ticket id becomes this item's operation_input_id.
                        inputId = preparedInputObject.Value<string>("operation_input_id");
                    }

                    // Argument placeholders are resolved only now, after the ticket is settled,
                    // and against the same workflowSteps snapshot used for the object ids.
                    JToken resolvedArguments = ResolvePlaceholders(item["arguments"], workflowSteps);
                    var runnableItem = new JObject
                    {
                        ["operation_input_id"] = inputId,
                        ["arguments"] = resolvedArguments,
                        ["step_id"] = stepId
                    };
                    // depends_on is sent only when non-empty. It carries the merged list,
                    // including the step references and placeholder steps.
                    if (dependencies.Count > 0)
                        runnableItem["depends_on"] = new JArray(dependencies);

                    // Always validate/execute/stage all runnable items through the same internal path.
                    object executed = PrepareFromToolInternal(runnableItem, userRole, modelContext, true);
                    JObject result = executed as JObject;
                    if (result == null && executed != null)
                        result = JObject.FromObject(executed);
                    result = result ?? new JObject();

                    // A missing or unreadable success flag counts as failure and stops the
                    // package.
                    bool ok = ReadInternalBooleanStrict(result.GetValue("success", StringComparison.OrdinalIgnoreCase), "group.prepare_result.success", false);
                    // The operation code reported by the executed operation takes precedence over
                    // the requested one, both in the binding check and in the item's result.
                    string executedCode = ReadInternalOptionalStringStrict(
                        result.SelectToken("operation.OperationCode"),
                        "group.prepare_result.operation.OperationCode") ?? operationCode;
                    string createdGnCode = ReadInternalOptionalStringStrict(
                        result.SelectToken("output.createdGnCode"),
                        "group.prepare_result.output.createdGnCode");
                    // A binding is recorded only for a successful GnCreate_ operation that has
                    // both a target_id and a createdGnCode. A later create on the same target
                    // overwrites the earlier binding.
                    if (ok && !string.IsNullOrWhiteSpace(targetId) &&
                        !string.IsNullOrWhiteSpace(createdGnCode) &&
                        (executedCode ?? operationCode ?? string.Empty).StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase))
                    {
                        productionGnBindings[targetId] = createdGnCode;
                    }

                    results.Add(new JObject
                    {
                        ["index"] = index,
                        ["step_id"] = stepId,
                        ["target_id"] = targetId == null ? (JToken)JValue.CreateNull() : new JValue(targetId),
                        ["operation_code"] = executedCode == null ? (JToken)JValue.CreateNull() : new JValue(executedCode),
                        ["operation_input_id"] = inputId == null ? (JToken)JValue.CreateNull() : new JValue(inputId),
                        ["success"] = ok,
                        ["status"] = ok ? "succeeded" : "failed",
                        ["result"] = result
                    });

                    // Only a successful item is added to succeededSteps, which is the list that
                    // later dependency checks consult.
                    if (ok)
                        succeededSteps.Add(stepId);
                    else
                    {
                        stopped = true;
                        failedIndex = index;
                    }
                }
                catch (AIModelOperationValidationException validationError)
                {
                    results.Add(new JObject
                    {
                        ["index"] = index,
                        ["step_id"] = stepId,
                        ["target_id"] = targetId == null ? (JToken)JValue.CreateNull() : new JValue(targetId),
                        ["operation_code"] = operationCode == null ? (JToken)JValue.CreateNull() : new JValue(operationCode),
                        ["success"] = false,
                        ["status"] = "failed",
                        ["result"] = BuildValidationErrorResponse(validationError, "model_prepare_operations_group", item, userRole)
                    });
                    stopped = true;
                    failedIndex = index;
                }
                catch (Exception ex)
                {
                    results.Add(new JObject
                    {
                        ["index"] = index,
                        ["step_id"] = stepId,
                        ["target_id"] = targetId == null ? (JToken)JValue.CreateNull() : new JValue(targetId),
                        ["operation_code"] = operationCode == null ? (JToken)JValue.CreateNull() : new JValue(operationCode),
                        ["success"] = false,
                        ["status"] = "failed",
                        ["result"] = BuildTechnicalFailureResponse(ex, "model_prepare_operations_group", item)
                    });
                    stopped = true;
                    failedIndex = index;
                }
            }

            // Exposed twice. created_object_ids gets a deep copy so the two output properties are
            // separate token trees.
            var bindings = new JObject();
            foreach (var binding in productionGnBindings)
                bindings[binding.Key] = binding.Value;

            int succeeded = results.Count(item => ReadInternalBooleanStrict(item.GetValue("success", StringComparison.OrdinalIgnoreCase), "group.item.success", false));
            // This can only be 0 or 1, because execution stops at the first failure.
            int failed = failedIndex < 0 ? 0 : 1;
            int notExecuted = results.Count(item => string.Equals(GetInternalOptionalStringStrict(item, "status", "group.item.status"), "not_executed", StringComparison.OrdinalIgnoreCase));
            // Example: with 5 items where the third fails, succeeded is 2, failed is 1,
            // not_executed is 2, processed is 3, success is false and failed_index is 2.
            bool batchSuccess = failed == 0 && notExecuted == 0 && succeeded == items.Count;
            // Each flag is true when any single item's result reports it; a missing flag counts as
            // false.
            bool executedImmediately = results.Any(item => ReadInternalBooleanStrict(item.SelectToken("result.executed_immediately"), "group.result.executed_immediately", false));
            bool pending = results.Any(item => ReadInternalBooleanStrict(item.SelectToken("result.pending_user_confirmation"), "group.result.pending_user_confirmation", false));

            return new JObject
            {
                ["success"] = batchSuccess,
                ["error_code"] = batchSuccess ? (JToken)JValue.CreateNull() : "package_item_failed",
                ["runtime_validation_revision"] = RuntimeValidationRevision,
                ["package_mode"] = "heterogeneous_execution_group",
                ["strict_item_order"] = true,
                ["stop_on_first_error"] = true,
                ["atomic"] = false,
                ["requested"] = items.Count,
                ["processed"] = succeeded + failed,
                ["succeeded"] = succeeded,
                ["failed"] = failed,
                ["not_executed"] = notExecuted,
                ["failed_index"] = failedIndex < 0 ? (JToken)JValue.CreateNull() : new JValue(failedIndex),
                ["executed_immediately"] = executedImmediately,
                ["pending_user_confirmation"] = pending,
                ["created_object_ids"] = bindings.DeepClone(),
                ["bindings"] = bindings,
                ["results"] = new JArray(results),
                ["message"] = batchSuccess
                    ? "Пакет операций выполнен полностью в заданном порядке."
                    : "Пакет остановлен на первой technical/native ошибке. Уже успешные steps и их IDs сохранены; последующие items не выполнялись."
            };
        }

        /// <summary>
        /// Yields the distinct step names found in ${step.path} placeholders across all string
        /// values, in order of first appearance. Example: "${s1.output.id}-${S1.x}" yields only s1,
        /// because duplicates are compared without case. "${s1}" without a dot-path does not match.
        /// </summary>
        private static IEnumerable<string> CollectPlaceholderStepIds(JToken token)
        {
            if (token == null)
                yield break;

            // A container is walked together with all its descendants; a scalar token is checked
            // on its own.
            IEnumerable<JToken> nodes = token is JContainer
                ? ((JContainer)token).DescendantsAndSelf()
                : new JToken[] { token };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JValue value in nodes.OfType<JValue>().Where(item => item.Type == JTokenType.String))
            {
                string text = Convert.ToString(value.Value) ?? string.Empty;
                foreach (Match match in Regex.Matches(text, @"\$\{(?<step>[A-Za-z0-9_:\-]+)\.(?<path>[A-Za-z0-9_.-]+)\}"))
                {
                    string step = match.Groups["step"].Value;
                    if (!string.IsNullOrWhiteSpace(step) && seen.Add(step))
                        yield return step;
                }
            }
        }

        /// <summary>
        /// Produces one warning string for each distinct non-blank field name, keeping the first
        /// spelling seen when names differ only in case. A null or empty list yields an empty
        /// array.
        /// </summary>
        private static JArray BuildIgnoredOperationArgumentWarnings(IList<string> ignoredArguments)
        {
            if (ignoredArguments == null || ignoredArguments.Count == 0)
                return new JArray();

            return new JArray(
                ignoredArguments
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(value => "Поле '" + value + "' отсутствует в живой JSON Schema операции и было проигнорировано."));
        }

        /// <summary>
        /// Counts the read only for verification read tools, and only when the response succeeded
        /// or confirms that a deleted object is absent.
        /// </summary>
        private void RegisterSuccessfulModelRead(string toolName, JObject args, object response)
        {
            bool successful = IsSuccessfulToolResponse(response);
            bool authoritativeDeletedAbsence = IsDeletedObjectAbsenceVerification(toolName, args, response);
            if (!IsModelVerificationReadTool(toolName) || (!successful && !authoritativeDeletedAbsence))
                return;

            lock (planSync)
            {
                AIExecutionPlan plan = GetActivePlanUnsafe();
                // The plan counter and, when a current stage exists, the stage counter are
                // incremented together.
                plan.ModelReadCount++;
                AIExecutionStageState stage = GetCurrentStageUnsafe(plan);
                if (stage != null)
                    stage.ModelReadCount++;

                // Pending ids are cleared only after the plan has recorded a mutation, and only by
                // detailed verification reads.
                if (plan.LastMutationUtc.HasValue && IsDetailedModelVerificationReadTool(toolName))
                {
                    HashSet<string> verifiedIds = ExtractVerifiedObjectIds(toolName, args, response);
                    RemoveVerifiedObjectIds(plan.PendingVerificationObjectIds, verifiedIds);
                    if (stage != null)
                        RemoveVerifiedObjectIds(stage.PendingVerificationObjectIds, verifiedIds);

                    // The plan's verification time moves only when no pending ids remain; a read
                    // that leaves some ids unverified does not update it.
                    if (plan.PendingVerificationObjectIds == null || plan.PendingVerificationObjectIds.Count == 0)
                        plan.LastVerificationReadUtc = DateTime.UtcNow;
                    // The stage reuses the plan's timestamp when this read set it, so the two match.
                    // The stage is updated only if it has had a mutation of its own.
                    if (stage != null && stage.LastMutationUtc.HasValue && (stage.PendingVerificationObjectIds == null || stage.PendingVerificationObjectIds.Count == 0))
                        stage.LastVerificationReadUtc = (plan.PendingVerificationObjectIds == null || plan.PendingVerificationObjectIds.Count == 0) && plan.LastVerificationReadUtc.HasValue ? plan.LastVerificationReadUtc.Value : DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Removes in place every non-blank pending id that verifiedIds contains, matching by the
        /// set's own comparer. Null or empty inputs leave the list unchanged.
        /// </summary>
        private static void RemoveVerifiedObjectIds(List<string> pending, ISet<string> verifiedIds)
        {
            if (pending == null || pending.Count == 0 || verifiedIds == null || verifiedIds.Count == 0)
                return;

            pending.RemoveAll(value => !string.IsNullOrWhiteSpace(value) && verifiedIds.Contains(value));
        }
    }
}
