/*
 * Validates and prepares a model operation requested through a tool call. Depending on the
 * prepared operation, it either executes the operation at once or queues it for user confirmation.
 * The batch variant runs several items through the same path under one operation input ticket. The
 * single-item path does all plan-state work under the planSync lock: it checks the ticket, stage
 * and step, resolves placeholders, merges the ticket template with the caller's arguments,
 * canonicalizes the code and target, prunes arguments by schema, then normalizes and validates. It
 * then calls operationHost.Prepare outside the lock and takes the lock again to record the result.
 * operationInputTickets, the workflow steps, the request operations and the active plan are the
 * shared state that planSync guards.
 */
using ElveBex.GeneralObjects;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Returns an anonymous response object. Argument problems throw
        /// AIModelOperationValidationException and workflow problems throw
        /// InvalidOperationException. When consumeOperationInputTicket is true, the ticket is
        /// removed only after operationHost.Prepare returns. If anything before that throws, the
        /// ticket stays available for a corrected retry.
        /// </summary>
        private object PrepareFromToolInternal(JObject args, string userRole, AIModelContext modelContext, bool consumeOperationInputTicket)
        {
            string operationInputId = GetOptionalString(args, "operation_input_id");
            string operationCode = GetOptionalString(args, "operation_code");
            // At least one of operation_input_id or the legacy operation_code is required. The
            // legacy path also reads target from args further down.
            if (string.IsNullOrWhiteSpace(operationInputId) && string.IsNullOrWhiteSpace(operationCode))
            {
                throw new AIModelOperationValidationException("operation_input_id", "идентификатор из model_get_operation_input", null, "Передай operation_input_id. Устаревший путь operation_code+target допускается только для обратной совместимости.");
            }
            string stepId = GetOptionalString(args, "step_id");
            List<string> dependencies = GetDependencies(args);
            AIExecutionPlan activePlan;
            AIExecutionStageState currentStage;
            AIOperationInputTicket ticket;
            JToken resolvedArguments;
            JObject effectiveArguments;
            Dictionary<string, AIPreparedModelOperation> workflowSteps;
            MShOperationTarget operationTarget;
            JObject model;
            string parentCode;
            string explicitObjectType = null;
            string argumentsJson;
            AIOperationDescriptor descriptor;
            List<string> ignoredArguments = new List<string>();
            // All reads and checks of shared plan state happen inside this block. The activePlan
            // and workflowSteps references captured here are reused after the lock is released.
            lock (planSync)
            {
                activePlan = GetActivePlanUnsafe();
                currentStage = GetCurrentStageUnsafe(activePlan);
                ticket = null;
                if (!string.IsNullOrWhiteSpace(operationInputId))
                {
                    // A missing id and an entry stored with a null value are rejected the same
                    // way.
                    if (!operationInputTickets.TryGetValue(operationInputId, out ticket) || ticket == null)
                    {
                        throw new AIModelOperationValidationException("operation_input_id", "действующий идентификатор текущего этапа", new JValue(operationInputId), "Сначала вызови model_get_operation_input для этой операции и используй возвращенный operation_input_id.");
                    }
                    // Plan ids are compared ordinally, case-sensitively, while stage ids ignore
                    // case. A null current stage matches only a ticket whose StageId is also null.
                    if (!string.Equals(ticket.PlanId, activePlan.Id, StringComparison.Ordinal) || !string.Equals(ticket.StageId, (currentStage != null) ? currentStage.StageId : null, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new AIModelOperationValidationException("operation_input_id", "идентификатор текущего плана и этапа", new JValue(operationInputId), "operation_input_id нельзя переносить между запросами или этапами.");
                    }
                    // With a ticket, the target always comes from ticket.ExecutionTarget. A
                    // non-null caller target is stripped and reported as ignored. An explicit JSON
                    // null target is dropped silently because it never reaches this branch.
                    if (args["target"] != null && args["target"].Type != JTokenType.Null)
                    {
                        ignoredArguments.Add("target");
                        args.Remove("target");
                    }
                    // The caller may omit operation_code or repeat the ticket's code in any letter
                    // case. Any other value is rejected, and the ticket's code then replaces it.
                    if (!string.IsNullOrWhiteSpace(operationCode) && !string.Equals(operationCode, ticket.OperationCode, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new AIModelOperationValidationException("operation_code", ticket.OperationCode, new JValue(operationCode), "operation_code нельзя изменять после model_get_operation_input.");
                    }
                    operationCode = ticket.OperationCode;
                }
                // This first catalog check uses the code as received. It is repeated at 101
                // because ResolveCanonicalOperationCode may change the code.
                ValidateOperationInCurrentStageCatalog(activePlan, operationCode);
                if (IsMutationForbiddenStage(activePlan, currentStage))
                {
                    throw new AIModelOperationValidationException("operation_code", "read-only этап без операций", new JValue(operationCode), "Текущий этап '" + ((currentStage != null) ? currentStage.StageId : string.Empty) + "' не разрешает mutation текущего execution package.");
                }
                workflowSteps = GetWorkflowStepsUnsafe(activePlan.Id);
                // A step_id can be reused only to retry an attempt that ended Failed or
                // SkippedByDependency. Any other existing step with that id, such as one pending
                // or completed, blocks the call.
                if (!string.IsNullOrWhiteSpace(stepId) && workflowSteps.TryGetValue(stepId, out var existingStep) && existingStep != null && existingStep.State != AIOperationPlanItemState.Failed && existingStep.State != AIOperationPlanItemState.SkippedByDependency)
                {
                    throw new InvalidOperationException("Шаг workflow '" + stepId + "' уже существует и не является неуспешной попыткой. Повтор того же step_id разрешен только для исправления Failed/SkippedByDependency.");
                }
                // Dependencies are checked before placeholders are resolved, because placeholders
                // are resolved from these same workflow steps.
                EnsureDependenciesSucceeded(dependencies, workflowSteps);
                resolvedArguments = ResolvePlaceholders(args["arguments"], workflowSteps);
                // A missing arguments field resolves to null and fails here, as does an array or
                // scalar. In the batch path this InvalidOperationException becomes a technical
                // failure item.
                if (resolvedArguments == null || resolvedArguments.Type != JTokenType.Object)
                {
                    throw new InvalidOperationException("Аргументы операции должны передаваться в поле arguments как JSON-объект.");
                }
                JObject callerArguments = (JObject)resolvedArguments;
                if (ticket != null)
                {
                    // The ticket's target and template are deep-cloned, so merging and normalizing
                    // never alter the stored ticket. The batch path relies on this because it
                    // reuses one ticket for every item.
                    operationTarget = ((ticket.ExecutionTarget != null) ? ticket.ExecutionTarget.DeepClone() : null);
                    effectiveArguments = ((ticket.ArgumentTemplate != null) ? ((JObject)ticket.ArgumentTemplate.DeepClone()) : new JObject());
                    // Caller values override template values. Arrays are replaced whole, and an
                    // explicit null overwrites the template value. For example, template
                    // {"a":[1,2],"b":1} merged with caller {"a":[3],"b":null} gives
                    // {"a":[3],"b":null}.
                    effectiveArguments.Merge(callerArguments, new JsonMergeSettings
                    {
                        MergeArrayHandling = MergeArrayHandling.Replace,
                        MergeNullValueHandling = MergeNullValueHandling.Merge
                    });
                }
                else
                {
                    // Legacy path: the target is taken from args.target after its placeholders are
                    // resolved against the workflow steps.
                    operationTarget = ParseTarget(ResolvePlaceholders(args["target"], workflowSteps));
                    // On the path without a ticket, effectiveArguments is the resolved argument object
                    // itself, not a copy.
                    effectiveArguments = callerArguments;
                }
                ValidateResolvedOperationTarget(operationTarget);
                // The code may be rewritten to its canonical form based on the target and the user
                // role. All later checks and the Prepare call use the rewritten code.
                operationCode = ResolveCanonicalOperationCode(operationCode, operationTarget, userRole);
                EnsureAreaDisplayedFieldReplacementDefaults(operationCode, effectiveArguments);
                ValidateOperationInCurrentStageCatalog(activePlan, operationCode);
                MShOperationTarget target;
                // For codes that have a fixed service target, any supplied target is checked
                // against that target and then replaced by it. Otherwise only a target with a
                // non-empty objectId is checked against the current stage.
                if (TryCreateCanonicalServiceOperationTarget(operationCode, out target))
                {
                    ValidateSuppliedCanonicalServiceTarget(operationCode, operationTarget, target);
                    operationTarget = target;
                }
                else if (operationTarget != null && !string.IsNullOrWhiteSpace(operationTarget.ObjectId))
                {
                    ValidateObjectAvailableForCurrentStage(activePlan, operationTarget.ObjectId, "target.objectId");
                }
                // model and effectiveArguments are the same object. The normalizations below therefore also
                // change the arguments later passed to RegisterMutationVerificationRequirements.
                model = effectiveArguments;
                // A non-empty parentCode must also refer to an object available in the current
                // stage.
                parentCode = GetOptionalStrictString(model, "parentCode");
                if (!string.IsNullOrWhiteSpace(parentCode))
                {
                    ValidateObjectAvailableForCurrentStage(activePlan, parentCode, "arguments.parentCode");
                }
                // The descriptor may be null, and the schema is then built from a null JsonSchema.
                descriptor = operationHost.GetOperation(operationCode, operationTarget, userRole);
                ValidateOperationForInterface(activePlan, descriptor);
                JObject effectiveSchema = BuildEffectiveOperationSchema(operationCode, (descriptor != null) ? descriptor.JsonSchema : null);
                // Names of removed arguments accumulate in ignoredArguments. The same list is returned to the
                // caller as ignored_arguments.
                RemoveUnusedTopLevelOperationArguments(model, effectiveSchema, ignoredArguments);
                RemoveUnusedArgumentsBySchema(model, effectiveSchema, "arguments", ignoredArguments);
                // Registration runs again at 138 with the same list, after
                // ValidateSelectionRulesFromAiCommand, which also receives that list.
                RegisterIgnoredArguments(ignoredArguments);
                ValidateCreatePermission(activePlan, operationCode);
                ValidateResolvedAreaDictionaryCodes(operationCode, model);
                NormalizeDictionaryCreateParent(operationCode, model);
                NormalizeDictionaryValuesTarget(operationCode, operationTarget, model);
                NormalizeAndValidateDictionaryValueAttributeKeysBeforeValues(operationCode, operationTarget, model);
                ValidateHighLevelArchitectureScope(activePlan, operationCode, operationTarget);
                explicitObjectType = ResolveExplicitOperationObjectType(operationCode, operationTarget);
                ValidateExplicitOperationScope(activePlan, operationCode, explicitObjectType);
                ValidateExplicitOperationSequenceOrder(activePlan, explicitObjectType);
                ValidateSelectionRulesFromAiCommand(ResolveCanonicalScopeOperationObjectType(operationCode, activePlan.InterfaceRole), model, ignoredArguments);
                RegisterIgnoredArguments(ignoredArguments);
                ValidateTimePeriodsDynamicSelection(activePlan, currentStage, operationCode, model);
                ValidateDictionaryDisplayNameAttributeBeforeValues(activePlan, operationCode, operationTarget, model);
                ValidateDictionaryTableColumnCoverageBeforeValues(activePlan, operationCode, operationTarget, model);
                // The serialized model includes every normalization above, and it is exactly what
                // operationHost.Prepare receives.
                argumentsJson = model.ToString(Newtonsoft.Json.Formatting.None);
            }
            // Prepare runs outside planSync.
            AIPreparedModelOperation preparedOperation = operationHost.Prepare(operationCode, operationTarget, argumentsJson, userRole);
            // The batch path passes false here and removes the ticket itself once all items are
            // done.
            if (consumeOperationInputTicket && !string.IsNullOrWhiteSpace(operationInputId))
            {
                lock (planSync)
                {
                    operationInputTickets.Remove(operationInputId);
                }
            }
            // This check runs after the ticket may already have been removed, so a rejection here
            // still consumes it.
            if (!IsPreparedOperationAllowedForInterface(activePlan, preparedOperation))
            {
                throw new AIModelOperationValidationException("operation_code", (activePlan.InterfaceRole == AIRoleGroup.Administration) ? "административная операция" : "операция разработки модели", new JValue(operationCode), "Подготовленная операция не соответствует режиму интерфейса текущего запроса.");
            }
            preparedOperation.StepId = stepId;
            // Each dependency step id is translated into the Id of that step's prepared operation,
            // using the workflowSteps reference captured under the lock.
            preparedOperation.DependsOnOperationIds = dependencies.Select((string dependencyStepId) => workflowSteps[dependencyStepId].Id).ToList();
            // Operations that need no confirmation are marked confirmed and executed immediately.
            // Their state moves from Executing to Completed or Failed according to
            // ExecutionResult.Success.
            if (!preparedOperation.RequiresConfirmation)
            {
                preparedOperation.IsConfirmed = true;
                preparedOperation.State = AIOperationPlanItemState.Executing;
                preparedOperation.ExecutionResult = operationHost.Execute(preparedOperation, userRole);
                preparedOperation.State = ((!preparedOperation.ExecutionResult.Success) ? AIOperationPlanItemState.Failed : AIOperationPlanItemState.Completed);
                lock (planSync)
                {
                    // The operation is recorded as a request operation and a workflow step whether
                    // it succeeded or failed. That is what lets a failed step_id be retried under
                    // the rule at 70.
                    GetRequestOperationsUnsafe(activePlan.Id).Add(preparedOperation);
                    StoreWorkflowStepUnsafe(activePlan.Id, stepId, preparedOperation);
                    if (preparedOperation.ExecutionResult.Success)
                    {
                        // A successful operation with an explicit object type adds that type to
                        // the plan once, compared without regard to case. The list is created on
                        // first use.
                        if (!string.IsNullOrWhiteSpace(explicitObjectType))
                        {
                            if (activePlan.CompletedExplicitObjectTypes == null)
                            {
                                activePlan.CompletedExplicitObjectTypes = new List<string>();
                            }
                            if (!activePlan.CompletedExplicitObjectTypes.Contains(explicitObjectType, StringComparer.OrdinalIgnoreCase))
                            {
                                activePlan.CompletedExplicitObjectTypes.Add(explicitObjectType);
                            }
                        }
                        // After a successful mutation, the plan and the current stage get the same
                        // mutation timestamp and have their last verification read cleared.
                        activePlan.LastMutationUtc = DateTime.UtcNow;
                        activePlan.LastVerificationReadUtc = null;
                        AIExecutionStageState refreshedStage = GetCurrentStageUnsafe(activePlan);
                        if (refreshedStage != null)
                        {
                            refreshedStage.LastMutationUtc = activePlan.LastMutationUtc;
                            refreshedStage.LastVerificationReadUtc = null;
                        }
                        // effectiveArguments is the same object as model, so verification
                        // requirements see the pruned and normalized arguments.
                        RegisterMutationVerificationRequirements(activePlan, refreshedStage, preparedOperation, effectiveArguments);
                    }
                }
                // The message depends on the operation. Administrator operations are saved without
                // Undo. Operations that persist immediately and disallow rollback are saved
                // without Undo. All others join the unsaved operations list.
                return preparedOperation.ExecutionResult.Success ? ((object)new
                {
                    success = true,
                    executed_immediately = true,
                    step_id = stepId,
                    prepared_operation = ClonePrepared(preparedOperation),
                    execution_result = preparedOperation.ExecutionResult,
                    result_payload = ParseOutput(preparedOperation.ExecutionResult),
                    ignored_arguments = ignoredArguments,
                    validation_warnings = BuildIgnoredOperationArgumentWarnings(ignoredArguments),
                    message = preparedOperation.IsAdministratorOperation ? "Административная операция выполнена сразу и сохранена без создания Undo." : ((preparedOperation.PersistsImmediately && !preparedOperation.AllowRollback) ? "Операция разработки выполнена сразу, сохранена и не имеет Undo." : "Операция разработки выполнена и добавлена в список несохраненных операций АЭТ.")
                }) : ((object)new
                {
                    // The error text prefers ExecutionResult.ErrorText and falls back to Message.
                    // next_step gives a specific hint for the edit-values and configure-report
                    // codes and a generic hint otherwise.
                    success = false,
                    error_code = "operation_execution_failed",
                    operation_code = operationCode,
                    executed_immediately = true,
                    step_id = stepId,
                    prepared_operation = ClonePrepared(preparedOperation),
                    execution_result = preparedOperation.ExecutionResult,
                    error = (!string.IsNullOrWhiteSpace(preparedOperation.ExecutionResult.ErrorText)) ? preparedOperation.ExecutionResult.ErrorText : preparedOperation.ExecutionResult.Message,
                    pending_user_confirmation = false,
                    ignored_arguments = ignoredArguments,
                    validation_warnings = BuildIgnoredOperationArgumentWarnings(ignoredArguments),
                    next_step = string.Equals(operationCode, MShGnOperationsRegistrar.GetEditValuesOperationCode(), StringComparison.OrdinalIgnoreCase) ? "GnEditValues_8 не открывает DicDVValuesEditor. Проверь target.objectType=8, target.objectId/arguments.gnCode; ключ attributes должен быть фактическим FormulaIdent/ObjCode/ObjName/ObjFullName конкретного DicAttribute, а не литералом с названием метаполя." : (string.Equals(operationCode, MShGnOperationsRegistrar.GetConfigureReportOperationCode(), StringComparison.OrdinalIgnoreCase) ? "GnConfigureReport_27 не открывает MSHRepConstructor. Перечитай relatedData.reportConfiguration, проверь target.objectType=27, target.objectId/arguments.gnCode и semantic report patch по живой схеме." : "Проверь живую схему операции, target и аргументы.")
                });
            }
            // Confirmation path: the operation is recorded without executing and the response
            // reports it as pending.
            lock (planSync)
            {
                GetRequestOperationsUnsafe(activePlan.Id).Add(preparedOperation);
                StoreWorkflowStepUnsafe(activePlan.Id, stepId, preparedOperation);
            }

            return new
            {
                success = true,
                executed_immediately = false,
                pending_user_confirmation = true,
                step_id = stepId,
                prepared_operation = ClonePrepared(preparedOperation),
                ignored_arguments = ignoredArguments,
                validation_warnings = BuildIgnoredOperationArgumentWarnings(ignoredArguments),
                message = "Операция добавлена в видимый пользователю план и ожидает подтверждения."
            };
        }
        /// <summary>
        /// Runs two to fifty items of one operation under a single ticket. Each item goes through
        /// PrepareFromToolInternal, and one summary object is returned.
        /// </summary>
        private object PrepareBatchFromTool(JObject args, string userRole, AIModelContext modelContext)
        {
            string operationInputId = GetRequiredString(args, "operation_input_id");
            JArray items = args["items"] as JArray;
            if (items == null || items.Count < 2)
            {
                throw new AIModelOperationValidationException("items", "массив минимум из двух однотипных операций", args["items"], "Для одного изменения используй model_prepare_operation; batch предназначен для двух и более items.");
            }
            if (items.Count > 50)
            {
                throw new AIModelOperationValidationException("items", "не более 50 элементов", new JValue(items.Count), "Разбей слишком большой пакет на несколько последовательных batch-вызовов.");
            }
            // stop_on_error defaults to true, so the first failed item ends the loop unless the
            // caller turns it off.
            bool stopOnError = GetOptionalBoolean(args, "stop_on_error", defaultValue: true);
            string operationCode;
            JArray results;
            string stageId;
            int processedCount;
            int failedCount;
            int successfulCount;
            bool executedImmediately;
            bool hasPendingOperations;
            // The ticket is validated once, with the same plan and stage checks as the single
            // path. Its code is used only in the summary response.
            lock (planSync)
            {
                AIExecutionPlan activePlan = GetActivePlanUnsafe();
                AIExecutionStageState currentStage = GetCurrentStageUnsafe(activePlan);
                stageId = ((currentStage != null) ? currentStage.StageId : null);
                if (!operationInputTickets.TryGetValue(operationInputId, out var ticket) || ticket == null)
                {
                    throw new AIModelOperationValidationException("operation_input_id", "действующий идентификатор текущего этапа", new JValue(operationInputId), "Сначала вызови model_get_operation_input один раз для операции пакета.");
                }
                if (!string.Equals(ticket.PlanId, activePlan.Id, StringComparison.Ordinal) || !string.Equals(ticket.StageId, (currentStage != null) ? currentStage.StageId : null, StringComparison.OrdinalIgnoreCase))
                {
                    throw new AIModelOperationValidationException("operation_input_id", "идентификатор текущего плана и этапа", new JValue(operationInputId), "operation_input_id нельзя переносить между запросами или этапами.");
                }
                operationCode = ticket.OperationCode;
            }

            results = new JArray();
            processedCount = 0;
            failedCount = 0;
            successfulCount = 0;
            executedImmediately = false;
            hasPendingOperations = false;
            try
            {
                for (int i = 0; i < items.Count; i++)
                {
                    // Non-object items skip preparation entirely and count as both processed and
                    // failed.
                    if (!(items[i] is JObject batchItem))
                    {
                        failedCount++;
                        processedCount++;
                        results.Add(new JObject
                        {
                            ["index"] = i,
                            ["success"] = false,
                            ["error_code"] = "batch_item_invalid",
                            ["error"] = "Элемент batch должен быть JSON-объектом с полем arguments."
                        });
                        if (stopOnError)
                        {
                            break;
                        }
                        continue;
                    }
                    List<string> ignoredArguments = new List<string>();
                    // Only arguments, step_id and depends_on are kept. Any other key is removed
                    // from the item and reported with its position, for example "items[3].target".
                    HashSet<string> allowed = new HashSet<string>(new string[3] { "arguments", "step_id", "depends_on" }, StringComparer.OrdinalIgnoreCase);
                    foreach (JProperty property in batchItem.Properties().ToList())
                    {
                        if (allowed.Contains(property.Name))
                        {
                            continue;
                        }
                        ignoredArguments.Add("items[" + i + "]." + property.Name);
                        property.Remove();
                    }
                    RegisterIgnoredArguments(ignoredArguments);
                    // Each item gets a fresh argument object carrying the shared ticket id.
                    // Because of the ticket, any target is taken from the ticket rather than the
                    // item.
                    JObject itemArguments = new JObject
                    {
                        ["operation_input_id"] = operationInputId,
                        ["arguments"] = ((batchItem["arguments"] == null) ? JValue.CreateNull() : batchItem["arguments"].DeepClone())
                    };
                    if (batchItem["step_id"] != null)
                    {
                        itemArguments["step_id"] = batchItem["step_id"].DeepClone();
                    }
                    if (batchItem["depends_on"] != null)
                    {
                        itemArguments["depends_on"] = batchItem["depends_on"].DeepClone();
                    }
                    JObject itemResponse;
                    try
                    {
                        // The ticket is not consumed per item, so every remaining item can still
                        // use it.
                        object prepared = PrepareFromToolInternal(itemArguments, userRole, modelContext, consumeOperationInputTicket: false);
                        // The anonymous response is converted to a JObject so that success and
                        // pending flags can be read uniformly.
                        itemResponse = ((prepared == null) ? new JObject() : JObject.FromObject(prepared));
                    }
                    catch (AIModelOperationValidationException validation)
                    {
                        itemResponse = BuildValidationErrorResponse(validation, "model_prepare_operations_batch", itemArguments, userRole);
                    }
                    catch (Exception ex)
                    {
                        itemResponse = BuildTechnicalFailureResponse(ex, "model_prepare_operations_batch", itemArguments);
                    }
                    if (ignoredArguments.Count > 0)
                    {
                        itemResponse = (JObject)AttachIgnoredArgumentWarnings(itemResponse, ignoredArguments);
                    }
                    processedCount++;
                    // success is read strictly with a default of false. executed_immediately and
                    // pending_user_confirmation are aggregated only from successful items.
                    bool itemSucceeded = ReadInternalBooleanStrict(itemResponse.GetValue("success", StringComparison.OrdinalIgnoreCase), "batch.result.success", false);
                    if (itemSucceeded)
                    {
                        successfulCount++;
                        executedImmediately = executedImmediately || ReadInternalBooleanStrict(itemResponse.GetValue("executed_immediately", StringComparison.OrdinalIgnoreCase), "batch.result.executed_immediately", false);
                        hasPendingOperations = hasPendingOperations || ReadInternalBooleanStrict(itemResponse.GetValue("pending_user_confirmation", StringComparison.OrdinalIgnoreCase), "batch.result.pending_user_confirmation", false);
                    }
                    else
                    {
                        failedCount++;
                    }
                    JObject itemResult = new JObject
                    {
                        ["index"] = i,
                        ["step_id"] = ((batchItem["step_id"] == null) ? JValue.CreateNull() : batchItem["step_id"].DeepClone()),
                        ["success"] = itemSucceeded,
                        ["result"] = itemResponse
                    };
                    results.Add(itemResult);
                    if (!itemSucceeded && stopOnError)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // The ticket is removed however the loop ends, including on an exception. A
                // follow-up batch therefore needs a new ticket, as the partial-failure message
                // says.
                lock (planSync)
                {
                    operationInputTickets.Remove(operationInputId);
                }
            }

            // Success requires no failures and every item processed. For example, five items with
            // stopOnError and a failure at index 2 give processed 3, failed 1, and success false.
            bool batchSucceeded = failedCount == 0 && processedCount == items.Count;
            // The stage counts as an execution stage when its id starts with "execution_",
            // ignoring case. Post-mutation verification is then required only if at least one item
            // succeeded.
            bool isExecutionStage = !string.IsNullOrWhiteSpace(stageId) && stageId.StartsWith("execution_", StringComparison.OrdinalIgnoreCase);
            // The top-level executed_immediately and pending_user_confirmation are constant. The
            // per-item facts are in has_pending_operations and
            // all_processed_operations_executed_immediately. The latter is true only when some
            // successful item executed immediately and none is pending.
            return new
            {
                success = batchSucceeded,
                error_code = batchSucceeded ? null : "batch_item_failed",
                validation_revision = RuntimeValidationRevision,
                operation_input_id = operationInputId,
                executed_immediately = true,
                operation_code = operationCode,
                batch_processed = true,
                pending_user_confirmation = false,
                stop_on_error = stopOnError,
                contains_successful_changes = successfulCount > 0,
                total_items = items.Count,
                processed_items = processedCount,
                successful_items = successfulCount,
                failed_items = failedCount,
                all_processed_operations_executed_immediately = executedImmediately && !hasPendingOperations,
                has_pending_operations = hasPendingOperations,
                results = results,
                mutation_verification_required = isExecutionStage && successfulCount > 0,
                verification_mode = (!isExecutionStage) ? "direct_native_success_no_mandatory_post_read" : "stage_specific_runtime_evidence_and_optional_ai_review",
                next_step = (successfulCount <= 0) ? null : (isExecutionStage ? "Runtime автоматически подготовит verification evidence согласно policy текущего execution-stage. Не перечитывай цель только из-за результата batch; следуй следующему authoritative EXECUTION_STAGE_STATE." : "DIRECT: successful native result является техническим completion evidence explicit target_id. Post-read выполняй только если фактическое состояние нужно следующему решению/операции; обязательного semantic reread нет."),
                message = batchSucceeded ? "Пакет однотипных операций обработан полностью." : "Пакет обработан частично; уже успешные операции не откатывались автоматически. Исправь ошибочный item и сформируй новый ticket для продолжения."
            };
        }
    }
}
