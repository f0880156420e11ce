/*
 * Keeps execution plans in the shared `plans` dictionary, guarded by `planSync`, and exposes the
 * tool surface through which an AI agent reads model data and prepares, executes and completes
 * operations. The public methods read plans as clones, set task completion criteria, execute the
 * selected ready operations, and push a UI refresh for completed operations exactly once per
 * operation id. Register binds 20 tool names to ExecuteAsync. ExecuteAsync parses the JSON
 * arguments, strips unused ones, validates them against the matching GetRuntimeToolDefinition
 * entry, dispatches on the tool name and serializes the response. Failures come back as JSON
 * responses, except cancellation, which is rethrown. Helpers whose names end in Unsafe are only
 * called while `planSync` is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Устанавливает критерии завершения длительной задачи.
        /// </summary>
        public void SetTaskCompletionCriteria(string planId, IEnumerable<string> criteria)
        {
            // The criteria list is replaced wholesale, never merged, and the write happens under
            // the same lock that readers of the plan take.
            lock (planSync)
            {
                AIExecutionPlan plan;
                // A blank or unknown id throws here, unlike GetCurrentStage and GetPlan, which
                // return null for the same input.
                if (string.IsNullOrWhiteSpace(planId) || !plans.TryGetValue(planId, out plan))
                    throw new InvalidOperationException("План длительной задачи не найден: " + planId);

                // Null and blank entries are dropped, the rest are trimmed, and case-insensitive
                // duplicates collapse to the first one. For example {" Done ", "done", "  "}
                // becomes ["Done"]. A null criteria argument clears the list.
                plan.RequiredTaskCompletionCriteria = (criteria ?? Enumerable.Empty<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => value.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        /// <summary>
        /// Возвращает копию текущего этапа плана.
        /// </summary>
        public AIExecutionStageState GetCurrentStage(string planId)
        {
            lock (planSync)
            {
                AIExecutionPlan plan;
                // An unknown or blank plan id yields null rather than an exception, so callers
                // must null-check.
                if (string.IsNullOrWhiteSpace(planId) || !plans.TryGetValue(planId, out plan))
                    return null;

                // GetCurrentStageUnsafe relies on the lock held above. The caller gets the
                // CloneStage result, not the live stage object, and that result may be null when
                // the plan has no current stage.
                AIExecutionStageState stage = GetCurrentStageUnsafe(plan);
                return CloneStage(stage);
            }
        }

        /// <summary>
        /// Resolves a human-readable name for an operation code and never throws. A blank code
        /// gives null, and every other failure falls back to the code itself.
        /// </summary>
        public string GetOperationDisplayName(string operationCode)
        {
            if (string.IsNullOrWhiteSpace(operationCode))
                return null;

            try
            {
                // Looked up with no target and no user role, so the name comes from the
                // operation's general registration.
                AIOperationDescriptor descriptor = operationHost.GetOperation(operationCode, null, null);
                // A missing descriptor or a blank DisplayName gives the raw code. For "op_x" with
                // DisplayName "Create X" the result is "Create X", and with DisplayName "" it is
                // "op_x".
                return descriptor != null && !string.IsNullOrWhiteSpace(descriptor.DisplayName)
                    ? descriptor.DisplayName
                    : operationCode;
            }
            catch
            {
                // Any host exception is swallowed so that display-name lookups cannot break the
                // caller.
                return operationCode;
            }
        }

        public AIExecutionPlan GetPlan(string planId)
        {
            lock (planSync)
            {
                AIExecutionPlan plan;
                // Returns a ClonePlan copy under the lock, or null for a blank or unknown id.
                return !string.IsNullOrWhiteSpace(planId) && plans.TryGetValue(planId, out plan)
                    ? ClonePlan(plan)
                    : null;
            }
        }


        /// <summary>
        /// Синхронизирует UI только после завершения пользовательского запроса.
        /// </summary>
        public string RefreshUserInterfaceAfterRequest(string planId)
        {
            // Runs in two locked phases around an unlocked host call: first it collects
            // unrefreshed operations, then it calls the host, then it records their ids. If the
            // host throws, the ids are never recorded and the next call offers them again.
            List<AIPreparedModelOperation> operations;
            string refreshResult;

            lock (planSync)
            {
                // An unknown plan gives null, the same result as "nothing to refresh".
                if (string.IsNullOrWhiteSpace(planId) || !plans.ContainsKey(planId))
                    return null;

                // Operations without an Id are skipped because they could never be marked in
                // uiRefreshedOperationIds. The oldest are sent first, by CreatedAtUtc, and clones
                // are sent so the host works with copies taken under the lock.
                operations = GetCompletedOperationsUnsafe(planId)
                    .Where(operation => !string.IsNullOrWhiteSpace(operation.Id) && !uiRefreshedOperationIds.Contains(operation.Id))
                    .OrderBy(operation => operation.CreatedAtUtc)
                    .Select(ClonePrepared)
                    .ToList();
            }

            // When every completed operation has already been refreshed, the host is not called at
            // all, so repeated calls are cheap and return null.
            if (operations.Count == 0)
                return null;

            refreshResult = operationHost.RefreshUserInterfaceAfterRequest(operations);
            lock (planSync)
            {
                // Marking happens only after the host call returns, which keeps each operation id
                // refreshed at most once on the success path.
                foreach (AIPreparedModelOperation operation in operations)
                    uiRefreshedOperationIds.Add(operation.Id);
            }
            return refreshResult;
        }

        /// <summary>
        /// Walks plan.Operations in list order and only touches items still in the Ready state.
        /// Items from earlier runs keep their state. State changes are made on the stored plan
        /// under the lock, and the operations run synchronously while the lock is held.
        /// </summary>
        public AIExecutionPlanResult ExecutePlan(string planId, IEnumerable<string> selectedOperationIds, string userRole)
        {
            AIExecutionPlanResult result;
            lock (planSync)
            {
                AIExecutionPlan plan;
                if (string.IsNullOrWhiteSpace(planId) || !plans.TryGetValue(planId, out plan))
                    throw new InvalidOperationException("План операций не найден.");

                // Ids are compared case-sensitively, and a null selection excludes every ready
                // item.
                HashSet<string> selected = new HashSet<string>(selectedOperationIds ?? new string[0], StringComparer.Ordinal);
                foreach (AIPreparedModelOperation operation in plan.Operations)
                {
                    if (operation.State != AIOperationPlanItemState.Ready)
                        continue;

                    // A ready item that was not selected is excluded, and that exclusion then
                    // makes any dependents skip later in this same loop.
                    if (!selected.Contains(operation.Id))
                    {
                        operation.State = AIOperationPlanItemState.Excluded;
                        continue;
                    }

                    // A dependency counts as failed if it is missing from the plan or is not yet
                    // Executed. Because states are read while the loop updates them, order
                    // matters. With A then B, where B depends on A and both are selected, A runs
                    // first and B can run. With B listed before A, B sees A still Ready and is
                    // skipped.
                    bool dependencyFailed = operation.DependsOnOperationIds.Any(dependencyId =>
                    {
                        AIPreparedModelOperation dependency = plan.Operations.FirstOrDefault(x => x.Id == dependencyId);
                        return dependency == null || dependency.State != AIOperationPlanItemState.Executed;
                    });
                    if (dependencyFailed)
                    {
                        operation.State = AIOperationPlanItemState.SkippedByDependency;
                        continue;
                    }

                    // A failure under the interface mode recorded for the plan marks the item
                    // Failed without calling the host, and a Failed item blocks its dependents.
                    if (!IsPreparedOperationAllowedForInterface(plan, operation))
                    {
                        operation.State = AIOperationPlanItemState.Failed;
                        operation.ExecutionResult = new AIModelOperationExecutionResult
                        {
                            Success = false,
                            ErrorText = "Операция запрещена режимом интерфейса, зафиксированным для запроса.",
                            Message = "Операция не выполнена."
                        };
                        continue;
                    }

                    // IsConfirmed and Executing are set before the host call, so the host sees the
                    // operation as confirmed and in progress.
                    operation.IsConfirmed = true;
                    operation.State = AIOperationPlanItemState.Executing;
                    try
                    {
                        operation.ExecutionResult = operationHost.Execute(operation, userRole);
                    }
                    catch (Exception ex)
                    {
                        // Host exceptions become a failed result carrying the exception message,
                        // so one failing operation does not stop the rest of the loop.
                        operation.ExecutionResult = new AIModelOperationExecutionResult
                        {
                            Success = false,
                            ErrorText = ex.Message,
                            Message = "Операция не выполнена."
                        };
                    }
                    operation.State = operation.ExecutionResult.Success
                        ? AIOperationPlanItemState.Executed
                        : AIOperationPlanItemState.Failed;
                }

                // HasFailures scans every item in the plan, so a Failed item left from an earlier
                // call also sets it.
                result = new AIExecutionPlanResult
                {
                    Plan = ClonePlan(plan),
                    HasFailures = plan.Operations.Any(x => x.State == AIOperationPlanItemState.Failed)
                };
            }
            // Runs after the lock block and pushes the UI refresh for operations that have just
            // completed. The refresh result itself is discarded here.
            RefreshUserInterfaceAfterRequest(planId);
            return result;
        }

        public JObject GetScopeExecutionPlan(string planId)
        {
            lock (planSync)
            {
                AIExecutionPlan plan;
                if (string.IsNullOrWhiteSpace(planId) || !plans.TryGetValue(planId, out plan))
                    return null;
                // DeepClone hands back an independent JSON tree, so callers cannot edit the plan's
                // stored scope plan.
                return plan.ScopeExecutionPlan == null ? null : (JObject)plan.ScopeExecutionPlan.DeepClone();
            }
        }

        /// <summary>
        /// Every handler routes to ExecuteAsync, which switches on the name. A new tool must be
        /// added here, in GetRuntimeToolDefinition and in the ExecuteAsync switch, and the required
        /// argument names must match in all three.
        /// </summary>
        public void Register(AIToolRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            // Tools registered through RegisterTool get a generic definition built from a
            // description and required argument names. The others use dedicated
            // Create...Definition builders.
            RegisterTool(registry, "model_get_context", "Return the safe current ModelPanel2 context.");
            registry.Register(new DelegateAIToolHandler("model_search_objects", CreateSearchObjectsDefinition(), ExecuteAsync));
            registry.Register(new DelegateAIToolHandler("model_get_object", CreateGetObjectDefinition(), ExecuteAsync));
            registry.Register(new DelegateAIToolHandler("model_get_children", CreateGetChildrenDefinition(), ExecuteAsync));
            registry.Register(new DelegateAIToolHandler("model_get_dictionary_values", CreateGetDictionaryValuesDefinition(), ExecuteAsync));
            registry.Register(new DelegateAIToolHandler("model_get_selection_rule_reference", CreateGetSelectionRuleReferenceDefinition(), ExecuteAsync));
            registry.Register(new DelegateAIToolHandler("model_get_measures", CreateGetMeasuresDefinition(), ExecuteAsync));
            registry.Register(new DelegateAIToolHandler("model_get_all_measure_identifiers", CreateGetAllMeasureIdentifiersDefinition(), ExecuteAsync));
            registry.Register(new DelegateAIToolHandler("model_get_version_parameters", CreateGetVersionParametersDefinition(), ExecuteAsync));
            registry.Register(new DelegateAIToolHandler("model_get_operation_input", CreateGetOperationInputDefinition(), ExecuteAsync));
            registry.Register(new DelegateAIToolHandler("model_get_validation_candidates", CreateGetValidationCandidatesDefinition(), ExecuteAsync));
            registry.Register(new DelegateAIToolHandler("model_get_scope_plan_fragment", CreateGetScopePlanFragmentDefinition(), ExecuteAsync));
            RegisterTool(registry, "model_list_direct_operations", "Return the full compact DIRECT operation catalog for the current interface mode. Use only when the automatically supplied object/action shortlist does not contain the required operation.");
            RegisterTool(registry, "model_list_operations", "List operations allowed for an existing target, including child creation and special operations from MShGnTypeRuleRegistry. Use it to validate an explicit parent when the create operation parent_policy is Required or RequiredFromPreviousStep. Do not search a parent only for OptionalDefault operations.", "target");
            RegisterTool(registry, "model_get_operation_schema", "Return the live JSON Schema of a registered operation. Pass target for operations shared by several object types so relatedObjectType and relatedObjectTypeName match the actual object.", "operation_code");
            registry.Register(new DelegateAIToolHandler("model_prepare_operation", CreatePrepareOperationDefinition(), ExecuteAsync));
            registry.Register(new DelegateAIToolHandler("model_prepare_operations_batch", CreatePrepareOperationsBatchDefinition(), ExecuteAsync));
            registry.Register(new DelegateAIToolHandler("model_prepare_operations_group", CreatePrepareOperationsGroupDefinition(), ExecuteAsync));
            registry.Register(new DelegateAIToolHandler("model_complete_stage", CreateCompleteStageDefinition(), ExecuteAsync));
            registry.Register(new DelegateAIToolHandler("model_complete_task", CreateCompleteTaskDefinition(), ExecuteAsync));
        }

        /// <summary>
        /// The interface role is read from the active plan, falling back to Editing when no plan is
        /// active. The catalog is fetched outside the lock, and then the lock is taken again to
        /// record the unlocked codes on the plan.
        /// </summary>
        private object GetFullDirectOperationCatalogFromTool()
        {
            AIRoleGroup interfaceRole = AIRoleGroup.Editing;
            AIExecutionPlan plan = null;
            lock (planSync)
            {
                plan = GetActivePlanUnsafe();
                if (plan != null) interfaceRole = plan.InterfaceRole;
            }
            bool administrationMode = interfaceRole == AIRoleGroup.Administration;
            // Only the Administration role asks the host for the administration catalog. A null
            // catalog or a null operation list is treated as empty.
            AISemanticOperationCatalog full = operationHost.GetSemanticOperationCatalog(administrationMode) ?? new AISemanticOperationCatalog();
            List<AISemanticOperationDescriptor> operations = (full.Operations ?? new List<AISemanticOperationDescriptor>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.OperationCode))
                .ToList();

            lock (planSync)
            {
                // The active plan is read again because it may have changed while the lock was
                // released. The codes are stored on whichever plan is active now, and a missing
                // plan simply skips the recording.
                plan = GetActivePlanUnsafe();
                if (plan != null)
                {
                    // The allowed codes are deduplicated case-insensitively, and
                    // FullDirectCatalogUnlocked marks that the whole catalog has been exposed to
                    // this plan.
                    plan.AllowedDirectOperationCodes = operations.Select(item => item.OperationCode).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    plan.FullDirectCatalogUnlocked = true;
                }
            }

            return new
            {
                success = true,
                semantic_version = full.Version,
                operations = operations.Select(item => new
                {
                    operation_code = item.OperationCode,
                    operation_name = item.OperationName ?? item.OperationCode,
                    target_type = item.SemanticObjectType ?? item.TargetType ?? string.Empty,
                    action = AIDirectActionCatalog.Normalize(item.SemanticAction) ?? "other"
                }).ToList(),
                warning = "Полный DIRECT-каталог раскрыт как fallback; для выбранного operation_code вызови model_get_operation_input, который возвращает operation_input_id и живую json_schema."
            };
        }

        /// <summary>
        /// Any names passed as params become the required arguments of the generic definition, for
        /// example "target" for model_list_operations.
        /// </summary>
        private void RegisterTool(AIToolRegistry registry, string name, string description, params string[] required)
        {
            registry.Register(new DelegateAIToolHandler(name, CreateDefinition(name, description, required), ExecuteAsync));
        }

        /// <summary>
        /// Supplies the definition used to validate arguments at call time. The name is trimmed,
        /// and null or unknown names return null. The four generic tools get an empty description
        /// here, but their required arguments repeat those passed in Register.
        /// </summary>
        private static AIToolDefinition GetRuntimeToolDefinition(string toolName)
        {
            switch ((toolName ?? string.Empty).Trim())
            {
                case "model_search_objects": return CreateSearchObjectsDefinition();
                case "model_get_object": return CreateGetObjectDefinition();
                case "model_get_children": return CreateGetChildrenDefinition();
                case "model_get_dictionary_values": return CreateGetDictionaryValuesDefinition();
                case "model_get_selection_rule_reference": return CreateGetSelectionRuleReferenceDefinition();
                case "model_get_measures": return CreateGetMeasuresDefinition();
                case "model_get_all_measure_identifiers": return CreateGetAllMeasureIdentifiersDefinition();
                case "model_get_version_parameters": return CreateGetVersionParametersDefinition();
                case "model_get_operation_input": return CreateGetOperationInputDefinition();
                case "model_get_validation_candidates": return CreateGetValidationCandidatesDefinition();
                case "model_get_scope_plan_fragment": return CreateGetScopePlanFragmentDefinition();
                case "model_prepare_operation": return CreatePrepareOperationDefinition();
                case "model_prepare_operations_batch": return CreatePrepareOperationsBatchDefinition();
                case "model_prepare_operations_group": return CreatePrepareOperationsGroupDefinition();
                case "model_complete_stage": return CreateCompleteStageDefinition();
                case "model_complete_task": return CreateCompleteTaskDefinition();
                case "model_get_context": return CreateDefinition("model_get_context", string.Empty, new string[0]);
                case "model_list_direct_operations": return CreateDefinition("model_list_direct_operations", string.Empty, new string[0]);
                case "model_list_operations": return CreateDefinition("model_list_operations", string.Empty, new[] { "target" });
                case "model_get_operation_schema": return CreateDefinition("model_get_operation_schema", string.Empty, new[] { "operation_code" });
                default: return null;
            }
        }

        /// <summary>
        /// Processing order: cancellation check, JSON parse, removal of unused arguments, context
        /// and role lookup, contextual removal, stage argument normalization, schema validation,
        /// then dispatch. Failures at any step after parsing are turned into JSON by the catch
        /// blocks below.
        /// </summary>
        private Task<string> ExecuteAsync(AIToolExecutionContext context, string toolName, string argumentsJson)
        {
            JObject args = null;
            string currentUserRole = null;
            try
            {
                // Cancellation is checked only once, before any work, and a null context skips the
                // check.
                if (context != null) context.CancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Blank argument text is treated as an empty object, so tools with no required
                    // arguments accept it.
                    args = string.IsNullOrWhiteSpace(argumentsJson) ? new JObject() : JObject.Parse(argumentsJson);
                }
                catch (JsonReaderException exception)
                {
                    // A syntax error is answered with a structured validation response instead of
                    // an exception, so the caller can correct and retry.
                    JObject parseError = BuildJsonArgumentParseFailureResponse(toolName, argumentsJson, exception);
                    parseError = ApplyDesignLiveSchemaNoProgress(parseError, toolName);
                    return Task.FromResult(JsonConvert.SerializeObject(parseError));
                }
                // Unused arguments are stripped before validation, so stray fields turn into
                // warnings instead of rejections. The stripped names are attached to the response
                // on the success path.
                List<string> ignoredArguments = RemoveUnusedToolArguments(toolName, args);
                // A null context becomes an empty one, so currentUserRole may be null further
                // down.
                AIModelContext currentContext = contextProvider.GetCurrentContext() ?? new AIModelContext();
                currentUserRole = currentContext.UserRole;
                ignoredArguments.AddRange(RemoveContextuallyUnusedToolArguments(toolName, args, currentUserRole));
                NormalizeDesignModelCompleteStageArgumentsBeforeSchema(toolName, args);
                AIToolDefinition toolDefinition = GetRuntimeToolDefinition(toolName);
                // Validation runs against the trimmed-name definition from
                // GetRuntimeToolDefinition after every argument rewrite, so the rules apply to the
                // arguments as normalized.
                AIToolRegistry.ValidateArgumentsAgainstDefinition(toolDefinition, args, false, true);
                RegisterIgnoredArguments(ignoredArguments);
                ValidateDesignReadToolUse(toolName, args);

                object response;
                switch (toolName)
                {
                    case "model_get_context":
                        NormalizeModelContextMessage(currentContext);
                        response = new { success = true, context = currentContext };
                        break;
                    case "model_search_objects":
                        response = SearchObjectsFromTool(args);
                        break;
                    case "model_get_object":
                        response = GetObjectFromTool(args, currentUserRole);
                        break;
                    case "model_get_children":
                        response = GetChildrenFromTool(args);
                        break;
                    case "model_get_dictionary_values":
                        response = GetDictionaryValuesFromTool(args);
                        break;
                    case "model_get_selection_rule_reference":
                        response = GetSelectionRuleReferenceFromTool();
                        break;
                    case "model_get_measures":
                        response = GetMeasuresFromTool(args);
                        break;
                    case "model_get_all_measure_identifiers":
                        response = GetAllMeasureIdentifiersFromTool();
                        break;
                    case "model_get_version_parameters":
                        response = GetVersionParametersFromTool(args);
                        break;
                    case "model_get_operation_input":
                        response = GetOperationInputFromTool(args, currentUserRole);
                        break;
                    case "model_get_validation_candidates":
                        response = GetValidationCandidatesFromTool(args, currentUserRole);
                        break;
                    case "model_get_scope_plan_fragment":
                        response = GetScopePlanFragmentFromTool(args);
                        break;
                    case "model_list_direct_operations":
                        response = GetFullDirectOperationCatalogFromTool();
                        break;
                    case "model_list_operations":
                        // Validates the target against the current stage under the lock, queries
                        // the host without the lock, and then takes the lock again to narrow the
                        // result. Canonical service targets and targets without an ObjectId bypass
                        // the stage check.
                        ElveBex.GeneralObjects.MShOperationTarget target = ParseTarget(args);
                        lock (planSync)
                        {
                            AIExecutionPlan currentPlanForList = GetActivePlanUnsafe();
                            if (target != null && !string.IsNullOrWhiteSpace(target.ObjectId) && !IsCanonicalServiceTarget(target))
                                ValidateObjectAvailableForCurrentStage(currentPlanForList, target.ObjectId, "target.objectId");
                        }
                        List<AIOperationDescriptor> allowedOperations = FilterOperationsForActiveInterface(operationHost.GetAllowedOperations(target, currentUserRole));
                        lock (planSync)
                        {
                            AIExecutionPlan currentPlan = GetActivePlanUnsafe();
                            AIExecutionStageState currentStage = GetCurrentStageUnsafe(currentPlan);
                            // The narrowing happens only when the stage has a non-empty catalog.
                            // For example, a stage catalog of ["X"] with host results X and Y
                            // keeps only X, and only if the stage allows X. Code matching ignores
                            // case.
                            if (currentStage != null && currentStage.CatalogOperationCodes != null && currentStage.CatalogOperationCodes.Count > 0)
                                allowedOperations = allowedOperations.Where(item => item != null
                                    && currentStage.CatalogOperationCodes.Contains(item.OperationCode, StringComparer.OrdinalIgnoreCase)
                                    && IsOperationAllowedForCurrentStage(currentPlan, currentStage, item.OperationCode)).ToList();
                        }
                        response = new { success = true, operations = allowedOperations, warning = "Результат только уточняет применимость операций из operation_catalog к выбранной живой цели; он не расширяет каталог." };
                        break;
                    case "model_get_operation_schema":
                        // When the code has a canonical service target, that target replaces
                        // whatever the caller sent, but only after the supplied target has been
                        // checked against it.
                        string code = GetRequiredString(args, "operation_code");
                        ElveBex.GeneralObjects.MShOperationTarget schemaTarget = args["target"] == null ? null : ParseTarget(args);
                        ElveBex.GeneralObjects.MShOperationTarget canonicalTarget;
                        if (TryCreateCanonicalServiceOperationTarget(code, out canonicalTarget))
                        {
                            ValidateSuppliedCanonicalServiceTarget(code, schemaTarget, canonicalTarget);
                            schemaTarget = canonicalTarget;
                        }
                        lock (planSync)
                        {
                            AIExecutionPlan currentPlanForSchema = GetActivePlanUnsafe();
                            // The stage catalog check runs before the host lookup, so codes
                            // outside the stage are rejected without querying the host.
                            ValidateOperationInCurrentStageCatalog(currentPlanForSchema, code);
                            if (schemaTarget != null && !string.IsNullOrWhiteSpace(schemaTarget.ObjectId) && !IsCanonicalServiceTarget(schemaTarget))
                                ValidateObjectAvailableForCurrentStage(currentPlanForSchema, schemaTarget.ObjectId, "target.objectId");
                        }
                        AIOperationDescriptor descriptor = operationHost.GetOperation(code, schemaTarget, currentUserRole);
                        ValidateOperationForActiveInterface(descriptor);
                        JObject effectiveSchema = BuildEffectiveOperationSchema(code, descriptor == null ? null : descriptor.JsonSchema);
                        // The descriptor's JsonSchema is overwritten with the compact effective
                        // schema, so the operation payload and json_schema carry the same schema.
                        // A null descriptor still produces a schema from null input.
                        if (descriptor != null) descriptor.JsonSchema = effectiveSchema.ToString(Formatting.None);
                        response = new { success = true, operation = descriptor, json_schema = effectiveSchema, implementation_note = IsSavedSelectionOperation(code) ? "Схема selection самодостаточна: nested MShSelection/SelectionRule/FltrExpression contract, enums и factual-source semantics уже опубликованы в json_schema. Используй json_schema и factual live data; отдельный reference/schema tool не нужен." : null };
                        break;
                    case "model_prepare_operation":
                        response = PrepareFromTool(args, currentUserRole, currentContext);
                        break;
                    case "model_prepare_operations_batch":
                        response = PrepareBatchFromTool(args, currentUserRole, currentContext);
                        break;
                    case "model_prepare_operations_group":
                        response = PrepareOperationsGroupFromTool(args, currentUserRole, currentContext);
                        break;
                    case "model_complete_stage":
                        response = CompleteStageFromTool(args);
                        break;
                    case "model_complete_task":
                        response = CompleteTaskFromTool(args);
                        break;
                    default:
                        response = new { success = false, error = "Неизвестный инструмент операций: " + toolName };
                        break;
                }
                // Post-processing runs in a fixed order: scope plan patch metadata, then
                // ignored-argument warnings, then recording the read and the high-level progress,
                // both of which are based on the finished response.
                response = AttachScopeExecutionPlanPatchMetadata(response, toolName, args);
                response = AttachIgnoredArgumentWarnings(response, ignoredArguments);
                RegisterSuccessfulModelRead(toolName, args, response);
                RegisterHighLevelToolProgress(response);
                return Task.FromResult(JsonConvert.SerializeObject(response));
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller instead of becoming a JSON error.
                throw;
            }
            catch (AIModelOperationValidationException validationException)
            {
                // Validation failures reach the caller as JSON with patch metadata but without
                // ignored-argument warnings. currentUserRole is still null if validation failed
                // before the context was read.
                JObject validationError = BuildValidationErrorResponse(validationException, toolName, args, currentUserRole);
                validationError = ApplyDesignLiveSchemaNoProgress(validationError, toolName);
                object validationResponse = AttachScopeExecutionPlanPatchMetadata(validationError, toolName, args);
                return Task.FromResult(JsonConvert.SerializeObject(validationResponse));
            }
            catch (Exception ex)
            {
                // Every other exception becomes a technical failure response built by
                // BuildTechnicalFailureResponse.
                return Task.FromResult(JsonConvert.SerializeObject(BuildTechnicalFailureResponse(ex, toolName, args)));
            }
        }

        /// <summary>
        /// The issue id is "VAL-" followed by the first 10 of the 32 hex digits of a new GUID, 14
        /// characters in total. The raw argument text is echoed back unless it is blank.
        /// </summary>
        private static JObject BuildJsonArgumentParseFailureResponse(string toolName, string argumentsJson, JsonReaderException exception)
        {
            string detail = exception == null ? "Некорректный JSON arguments." : exception.Message;
            AIValidationIssue issue = new AIValidationIssue
            {
                IssueId = "VAL-" + Guid.NewGuid().ToString("N").Substring(0, 10),
                Code = "json_argument_invalid",
                Field = "arguments",
                JsonPointer = "/arguments",
                Expected = "valid JSON object matching live tool schema",
                Received = string.IsNullOrWhiteSpace(argumentsJson) ? null : argumentsJson,
                RequiredValueKind = "value",
                ResolutionType = "manual_correction",
                CandidateCount = null,
                CandidateCountKnown = false,
                CandidatesComplete = false,
                Message = detail,
                Instruction = "Исправь только JSON-синтаксис arguments и повтори tool call по live schema."
            };
            // The same issue appears once as validation_issue and once inside a one-element
            // validation_issues array, so consumers of either shape find it.
            return new JObject
            {
                ["success"] = false,
                ["error_code"] = "json_argument_invalid",
                ["tool"] = toolName,
                ["validation_issue"] = JObject.FromObject(issue),
                ["validation_issues"] = new JArray(JObject.FromObject(issue)),
                ["error"] = detail
            };
        }

        /// <summary>
        /// Outside an active high-level plan with a current stage, the response is a minimal fatal
        /// error with no repeat tracking. Inside one, repeated identical failures are counted per
        /// plan and stage.
        /// </summary>
        private JObject BuildTechnicalFailureResponse(Exception exception, string toolName, JObject args)
        {
            string error = AIExceptionFormatter.GetDetailedMessage(exception);
            AIExecutionPlan plan;
            AIExecutionStageState stage;
            lock (planSync)
            {
                plan = GetActivePlanUnsafe();
                stage = GetCurrentStageUnsafe(plan);
                if (plan == null || !plan.IsHighLevelTask || stage == null)
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["error_code"] = "technical_execution_failed",
                        ["fatal_runtime_error"] = true,
                        ["error"] = error
                    };
                }
            }

            // The object named in the signature is the first string argument among
            // operation_input_id, execution_target_id and operation_code, then the tool name, then
            // "tool".
            string criticalObject = SafeGetOptionalStringForDiagnostics(args, "operation_input_id")
                                    ?? SafeGetOptionalStringForDiagnostics(args, "execution_target_id")
                                    ?? SafeGetOptionalStringForDiagnostics(args, "operation_code")
                                    ?? toolName
                                    ?? "tool";
            // Runs of whitespace collapse to single spaces and the text is cut to 320 characters,
            // so errors that differ only in spacing or beyond that length count as the same
            // signature.
            string normalizedError = System.Text.RegularExpressions.Regex.Replace(error ?? string.Empty, @"\s+", " ").Trim();
            if (normalizedError.Length > 320) normalizedError = normalizedError.Substring(0, 320);
            string signature = (toolName ?? "tool") + "|" + criticalObject + "|technical_execution_failed|" + normalizedError;
            // The repeat key uses the plan and stage captured in the first lock, even though the
            // lock was released in between.
            string repeatKey = plan.Id + "|" + stage.StageId;
            int repeatCount;
            lock (planSync)
            {
                string previous;
                // The same signature on the same key increments the stored count, and 2 is the
                // fallback when no count exists. A different signature resets the count to 1.
                // Three identical failures give 1, 2, 3, and a different failure in between
                // restarts at 1.
                if (lastTechnicalFailureSignatureByStage.TryGetValue(repeatKey, out previous)
                    && string.Equals(previous, signature, StringComparison.Ordinal))
                {
                    repeatCount = repeatedTechnicalFailureCountByStage.ContainsKey(repeatKey) ? repeatedTechnicalFailureCountByStage[repeatKey] + 1 : 2;
                }
                else
                {
                    repeatCount = 1;
                }
                lastTechnicalFailureSignatureByStage[repeatKey] = signature;
                repeatedTechnicalFailureCountByStage[repeatKey] = repeatCount;
            }
            AIValidationIssue issue = new AIValidationIssue
            {
                IssueId = "VAL-" + Guid.NewGuid().ToString("N").Substring(0, 10),
                Code = "technical_execution_failed",
                Field = "runtime",
                JsonPointer = "/runtime",
                Expected = "successful deterministic Runtime execution",
                Received = null,
                RequiredValueKind = "value",
                ResolutionType = "runtime_failure",
                CandidateCount = null,
                CandidateCountKnown = false,
                CandidatesComplete = false,
                Message = error,
                Instruction = "Внутренняя ошибка Runtime не исправляется изменением LLM arguments. Не повторяй tool call."
            };
            return new JObject
            {
                ["success"] = false,
                ["error_code"] = "technical_execution_failed",
                ["fatal_runtime_error"] = true,
                ["validation_issue"] = JObject.FromObject(issue),
                ["validation_issues"] = new JArray(JObject.FromObject(issue)),
                ["no_progress"] = true,
                ["repeat_count"] = repeatCount,
                ["error"] = error
            };
        }

        /// <summary>
        /// Looks the name up case-insensitively and returns only string tokens. Numbers, objects
        /// and null args all give null, so the fallback chain in BuildTechnicalFailureResponse
        /// moves on instead of throwing.
        /// </summary>
        private static string SafeGetOptionalStringForDiagnostics(JObject args, string name)
        {
            if (args == null || string.IsNullOrWhiteSpace(name)) return null;
            JToken token = args.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return token != null && token.Type == JTokenType.String ? token.Value<string>() : null;
        }
    }
}
