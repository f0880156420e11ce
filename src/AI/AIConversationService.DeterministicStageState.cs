/*
 * Turns the tool calls executed during one stage of a staged task into deterministic JSON state on
 * an AIHighLevelTaskState, and builds the context and checkpoint text derived from that state.
 * AccumulateDeterministicStageState is the main writer: it sorts each call by tool name into
 * completed operations, object-registry updates, stage outputs, verification records or unresolved
 * errors, then closes the stage's errors and appends a completion fact.
 * ApplyObjectRegistryToSnapshot merges the registry into a copied model-tree snapshot.
 * BuildDeterministicCheckpointSummary reports counts and versions from the same state, and
 * UpdateCheckpointNextStage later refreshes the next-stage fields of a stored summary. The
 * remaining helpers classify tool names, pick a completion summary or format the last few
 * conversation turns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        /// <summary>
        /// Builds a plain-text transcript of up to three prior history entries, one line per
        /// non-blank prompt and per non-blank response, each tagged with the entry id. Returns an
        /// empty string when no entry qualifies.
        /// </summary>
        private string BuildRecentConversationContext(string currentEntryId)
        {
            // Null entries are dropped, and so is any entry whose Id matches currentEntryId by
            // case-sensitive ordinal comparison. When currentEntryId is null, entries with a null
            // Id are also excluded, because string.Equals(null, null) is true.
            List<AIPanelHistoryEntry> entries = controller.Workspace.GetCurrentEntries()
                .Where(x => x != null && !string.Equals(
                    x.Id,
                    currentEntryId,
                    StringComparison.Ordinal))
                .ToList();
            // Keeps only the last three entries. With 5 entries, Max(0, 2) skips the first two.
            // With 2 entries, Max(0, -1) is 0 and both are kept.
            entries = entries.Skip(Math.Max(0, entries.Count - 3)).ToList();
            StringBuilder builder = new StringBuilder();
            foreach (AIPanelHistoryEntry entry in entries)
            {
                if (!string.IsNullOrWhiteSpace(entry.Prompt))
                {
                    // When token minimization is on, each prompt is passed through TrimText with a
                    // limit of 1800. Otherwise the full prompt text is used.
                    string prompt = client.TokenMinimizationEnabled
                        ? TrimText(entry.Prompt, 1800)
                        : entry.Prompt;
                    builder.AppendLine(
                        "Пользователь [entry_id=" +
                        (entry.Id ?? string.Empty) +
                        "]: " +
                        prompt);
                }
                // A response that looks like a textual tool call is left out of the context. The
                // prompt of the same entry is still written.
                if (!string.IsNullOrWhiteSpace(entry.Response) &&
                    !AIToolCallTextGuard.LooksLikeTextualToolCall(entry.Response))
                {
                    string response = client.TokenMinimizationEnabled
                        ? TrimText(entry.Response, 1800)
                        : entry.Response;
                    builder.AppendLine(
                        "ИИ [entry_id=" +
                        (entry.Id ?? string.Empty) +
                        "; полный ход: topic_history_get_request]: " +
                        response);
                }
            }
            // Trim removes the newline added by the last AppendLine. If no line was appended, the
            // result is an empty string.
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Returns true only for the three listed stage ids, compared case-insensitively. Any other
        /// id, including null, gives false.
        /// </summary>
        private static bool ShouldCreateSummaryCheckpoint(string stageId)
        {
            return string.Equals(
                stageId,
                "task_definition",
                StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    stageId,
                    "design_structure",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    stageId,
                    "design_completion",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets bindings[logicalRef] = objectCode, replacing any earlier value under the same key.
        /// Does nothing when bindings is null or when either string is null or whitespace.
        /// </summary>
        private static void PublishExecutionBinding(
            JObject bindings,
            string logicalRef,
            string objectCode)
        {
            if (bindings == null || string.IsNullOrWhiteSpace(logicalRef) ||
                string.IsNullOrWhiteSpace(objectCode))
            {
                return;
            }
            bindings[logicalRef] = objectCode;
        }

        /// <summary>
        /// Walks toolCalls in order and dispatches on tool name. Successful prepare operations are
        /// upserted into CompletedOperations and fed to the object registry, and failures become
        /// unresolved errors. A successful stage completion stores the stage output, and successful
        /// read tools add verification records. Afterwards, every unresolved error of this stage is
        /// moved to ResolvedErrors, except the missing-created-object kind. A null state or stage
        /// makes this a no-op. A null toolCalls counts as an empty list, so the error resolution
        /// and completion fact still run.
        /// </summary>
        private static void AccumulateDeterministicStageState(
            AIHighLevelTaskState state,
            AIHighLevelTaskStageDefinition stage,
            IList<AIExecutedToolCall> toolCalls)
        {
            if (state == null || stage == null)
            {
                return;
            }
            // Called before any collection on state is touched, because the code below reads and
            // writes CompletedOperations, UnresolvedErrors, VerifiedFacts and the other
            // collections without null checks.
            state.EnsureDeterministicState();
            foreach (AIExecutedToolCall call in toolCalls ?? new List<AIExecutedToolCall>())
            {
                if (call == null || string.IsNullOrWhiteSpace(call.Name))
                {
                    continue;
                }
                // Both parsed objects are dereferenced directly below, for example through
                // result.Value and arguments["..."].
                JObject arguments = TryParseObject(call.ArgumentsJson);
                JObject result = TryParseObject(call.ResultJson);
                // Counts as success only when the result has a success field equal to true. A
                // missing or null field is treated as failure.
                bool success = result.Value<bool?>("success") == true;

                if (string.Equals(
                    call.Name,
                    "model_prepare_operation",
                    StringComparison.OrdinalIgnoreCase))
                {
                    // Absent operation or Target nodes are replaced with empty JObjects, so the
                    // lookups below yield null instead of throwing.
                    JObject operation = result["operation"] as JObject ?? new JObject();
                    JObject target = operation["Target"] as JObject ?? new JObject();
                    // Prefers the arguments stored on the prepared operation. Only when that parse
                    // yields an object with no properties does it fall back to the "arguments"
                    // member of the call's own arguments.
                    JObject storedArguments = TryParseObject(operation.Value<string>("ArgumentsJson"));
                    if (!storedArguments.HasValues)
                    {
                        storedArguments = arguments["arguments"] as JObject ?? new JObject();
                    }
                    // Output is taken from result.output when it is an object. Otherwise the
                    // OutputJson string on execution_result, or else on operation.ExecutionResult,
                    // is parsed.
                    JObject output = result["output"] as JObject;
                    if (output == null)
                    {
                        JObject executionResult = result["execution_result"] as JObject ??
                            operation["ExecutionResult"] as JObject;
                        output = TryParseObject(executionResult == null
                            ? null
                            : executionResult.Value<string>("OutputJson"));
                    }
                    // Step id precedence: result.step_id, then operation.StepId, then the call's
                    // step_id argument. Convert.ToString of a null object returns an empty string,
                    // so a missing id becomes "" rather than null.
                    string stepId = Convert.ToString(
                        result["step_id"] ?? operation["StepId"] ?? arguments["step_id"]);
                    string operationCode = Convert.ToString(operation["OperationCode"]);
                    string operationId = Convert.ToString(operation["Id"]);
                    // Target, arguments and output are deep-cloned, so the record stored in state
                    // does not share tokens with the parsed call JSON.
                    JObject completed = new JObject
                    {
                        ["sequence"] = call.Sequence,
                        ["stage_id"] = stage.StageId,
                        ["step_id"] = stepId,
                        ["operation_id"] = operationId,
                        ["operation_code"] = operationCode,
                        ["target"] = target.DeepClone(),
                        ["arguments"] = storedArguments.DeepClone(),
                        ["success"] = success,
                        ["output"] = output == null ? null : output.DeepClone()
                    };
                    if (success)
                    {
                        // Upserts by operation_id. When the operation has no id, a synthetic key
                        // is built from stage and sequence: stage "design_structure" with sequence
                        // 7 gives "design_structure:7".
                        UpsertJsonArrayItem(
                            state.CompletedOperations,
                            completed,
                            "operation_id",
                            string.IsNullOrWhiteSpace(operationId)
                                ? stage.StageId + ":" + call.Sequence
                                : operationId);
                        // The object registry is updated only from successful operations. Failed
                        // ones never change it.
                        UpdateObjectRegistryFromSuccessfulOperation(state, stage, completed);
                    }
                    else
                    {
                        // A failed single operation is recorded as an unresolved error together
                        // with the resolved step id and operation code.
                        AddWorkflowError(
                            state.UnresolvedErrors,
                            stage,
                            call,
                            result,
                            stepId,
                            operationCode);
                    }
                }
                else if (string.Equals(
                    call.Name,
                    "model_prepare_operations_batch",
                    StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(
                        call.Name,
                        "model_prepare_operations_group",
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Batch and group results are paired with the requested items by position. A
                    // result without a matching request uses an empty object, and requests beyond
                    // the result count are ignored.
                    JArray results = result["results"] as JArray ?? new JArray();
                    JArray requestedOperations = arguments["items"] as JArray ?? new JArray();
                    for (int index = 0; index < results.Count; index++)
                    {
                        JObject item = results[index] as JObject ?? new JObject();
                        JObject itemResult = item["result"] as JObject ?? new JObject();
                        // An item succeeds when its outer success is true and its inner result
                        // does not say success false. {success:true, result:{}} counts as success.
                        // {success:true, result:{success:false}} does not.
                        bool itemSuccess = item.Value<bool?>("success") == true &&
                            itemResult.Value<bool?>("success") != false;
                        JObject operation = itemResult["operation"] as JObject ?? new JObject();
                        JObject target = operation["Target"] as JObject ?? new JObject();
                        JObject requestedItem = index < requestedOperations.Count
                            ? requestedOperations[index] as JObject ?? new JObject()
                            : new JObject();
                        // Same fallback as the single case: stored ArgumentsJson first, then the
                        // "arguments" of the request item at the same index.
                        JObject requestedArguments = TryParseObject(
                            operation.Value<string>("ArgumentsJson"));
                        if (!requestedArguments.HasValues)
                        {
                            requestedArguments = requestedItem["arguments"] as JObject
                                ?? new JObject();
                        }
                        JObject output = itemResult["output"] as JObject;
                        if (output == null)
                        {
                            JObject executionResult =
                                itemResult["execution_result"] as JObject ??
                                operation["ExecutionResult"] as JObject;
                            output = TryParseObject(executionResult == null
                                ? null
                                : executionResult.Value<string>("OutputJson"));
                        }
                        // Step id precedence: outer item, inner result, operation.StepId, then the
                        // requested item. Missing everywhere gives "".
                        string stepId = Convert.ToString(
                            item["step_id"] ?? itemResult["step_id"] ??
                            operation["StepId"] ?? requestedItem["step_id"]);
                        // The operation code falls back from the operation to the batch item and
                        // then to the top-level result.
                        string operationCode = Convert.ToString(
                            operation["OperationCode"] ?? item["operation_code"] ??
                            result["operation_code"]);
                        string operationId = Convert.ToString(operation["Id"]);
                        // batch_index records the position within the call. The batch and package
                        // flags tell model_prepare_operations_batch apart from
                        // model_prepare_operations_group.
                        JObject completed = new JObject
                        {
                            ["sequence"] = call.Sequence,
                            ["batch_index"] = index,
                            ["stage_id"] = stage.StageId,
                            ["step_id"] = stepId,
                            ["operation_id"] = operationId,
                            ["operation_code"] = operationCode,
                            ["target"] = target.DeepClone(),
                            ["arguments"] = requestedArguments.DeepClone(),
                            ["success"] = itemSuccess,
                            ["output"] = output == null ? null : output.DeepClone(),
                            ["batch"] = string.Equals(
                                call.Name,
                                "model_prepare_operations_batch",
                                StringComparison.OrdinalIgnoreCase),
                            ["package"] = string.Equals(
                                call.Name,
                                "model_prepare_operations_group",
                                StringComparison.OrdinalIgnoreCase)
                        };
                        if (itemSuccess)
                        {
                            // The fallback key also carries the index, so items of one call do not
                            // collide. For example, index 2 of sequence 7 gives
                            // "design_structure:7:2".
                            UpsertJsonArrayItem(
                                state.CompletedOperations,
                                completed,
                                "operation_id",
                                string.IsNullOrWhiteSpace(operationId)
                                    ? stage.StageId + ":" + call.Sequence + ":" + index
                                    : operationId);
                            UpdateObjectRegistryFromSuccessfulOperation(
                                state,
                                stage,
                                completed);
                        }
                        else
                        {
                            // The error payload is the inner result when it has any properties,
                            // otherwise the outer batch item.
                            AddWorkflowError(
                                state.UnresolvedErrors,
                                stage,
                                call,
                                itemResult.HasValues ? itemResult : item,
                                stepId,
                                operationCode);
                        }
                    }
                }
                else if (string.Equals(
                    call.Name,
                    "model_complete_stage",
                    StringComparison.OrdinalIgnoreCase) && success)
                {
                    // stage_output from the call arguments takes priority over the one in the
                    // result. This branch runs only for a successful completion; a failed one
                    // falls through to the error branch below.
                    JObject stageOutput = arguments["stage_output"] as JObject ??
                        result["stage_output"] as JObject;
                    if (stageOutput != null && stageOutput.HasValues)
                    {
                        // A later successful completion in the same list overwrites the stored
                        // output for this stage. Every successful non-empty one still appends its
                        // own fact.
                        state.StageOutputs[stage.StageId] = stageOutput.DeepClone();
                        state.VerifiedFacts.Add(new JObject
                        {
                            ["fact_type"] = "stage_output_verified",
                            ["stage_id"] = stage.StageId,
                            ["actual_value"] = stageOutput.DeepClone(),
                            ["verified_at_utc"] = DateTime.UtcNow
                        });
                    }
                }
                else if (IsVerificationReadTool(call.Name) && success)
                {
                    AddVerificationRecord(state, stage, call, arguments, result);
                }
                else if (!success && IsWorkflowRelevantTool(call.Name))
                {
                    AddWorkflowError(
                        state.UnresolvedErrors,
                        stage,
                        call,
                        result,
                        Convert.ToString(arguments["step_id"]),
                        Convert.ToString(arguments["operation_code"]));
                }
            }

            // Materialized with ToList because error.Remove() below detaches items from
            // UnresolvedErrors, which would otherwise change the collection while it is being
            // enumerated. Errors added earlier in this same call are included. Only errors coded
            // stage_summary_missing_created_object stay open.
            List<JObject> stageErrors = state.UnresolvedErrors.OfType<JObject>()
                .Where(item => string.Equals(
                    item.Value<string>("stage_id"),
                    stage.StageId,
                    StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(
                        item.Value<string>("error_code"),
                        "stage_summary_missing_created_object",
                        StringComparison.OrdinalIgnoreCase))
                .ToList();
            foreach (JObject error in stageErrors)
            {
                error["resolved"] = true;
                error["resolved_by_stage_completion"] = true;
                error["resolved_at_utc"] = DateTime.UtcNow;
                // The clone is added to ResolvedErrors before Remove detaches the original from
                // UnresolvedErrors.
                state.ResolvedErrors.Add(error.DeepClone());
                error.Remove();
            }

            // The approval decision is recorded only when finishing task_definition with an
            // execution plan present, and only while Decisions is empty. Repeating the stage does
            // not add a second decision.
            if (string.Equals(
                    stage.StageId,
                    "task_definition",
                    StringComparison.OrdinalIgnoreCase)
                && state.ExecutionPlan != null
                && state.Decisions.Count == 0)
            {
                // Without a DesignBasis, an empty object is used, so the decision's
                // task_definition becomes null.
                JObject designBasis = state.ExecutionPlan.DesignBasis ??
                    new JObject();
                state.Decisions.Add(new JObject
                {
                    ["decision_type"] = "approved_task_definition_and_planned_objects",
                    ["stage_id"] = stage.StageId,
                    ["immutable_for_following_stages"] = true,
                    ["task_definition"] = designBasis["task_definition"] == null
                        ? null
                        : designBasis["task_definition"].DeepClone(),
                    ["planned_objects"] = JArray.FromObject(
                        state.ExecutionPlan.PlannedObjects ??
                        new List<AIHighLevelTaskPlannedObject>())
                });
            }

            // Appended on every call, even when there were no tool calls. Calling this twice for
            // one stage leaves two stage_completed facts.
            state.VerifiedFacts.Add(new JObject
            {
                ["fact_type"] = "stage_completed",
                ["stage_id"] = stage.StageId,
                ["stage_name"] = stage.StageName,
                ["actual_value"] = true,
                ["verified_at_utc"] = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Returns a new snapshot that merges each registry entry into Objects, matching object ids
        /// case-insensitively and creating a node when none matches. Non-blank registry fields
        /// overwrite node fields, and blank fields keep the existing values. ObjectCount and
        /// Version are recomputed.
        /// </summary>
        private static AICompactModelTreeSnapshot ApplyObjectRegistryToSnapshot(
            AICompactModelTreeSnapshot source,
            JObject objectRegistry,
            int completedOperationCount)
        {
            // Round-tripping through JObject copies the source, so the caller's snapshot is not
            // modified.
            AICompactModelTreeSnapshot snapshot = source == null
                ? new AICompactModelTreeSnapshot()
                : JObject.FromObject(source).ToObject<AICompactModelTreeSnapshot>();
            snapshot.Objects = snapshot.Objects
                ?? new List<AICompactModelTreeObject>();
            snapshot.TypeSchemas = snapshot.TypeSchemas
                ?? new List<AIModelObjectTypeSchema>();
            foreach (JProperty property in (objectRegistry ?? new JObject()).Properties())
            {
                if (!(property.Value is JObject item))
                {
                    continue;
                }
                // A registry value that is not an object is skipped. object_id falls back to the
                // property name, and an entry whose resulting id is blank is skipped.
                string objectId = item.Value<string>("object_id") ?? property.Name;
                if (string.IsNullOrWhiteSpace(objectId))
                {
                    continue;
                }
                AICompactModelTreeObject node = snapshot.Objects
                    .FirstOrDefault(value => value != null &&
                        string.Equals(value.ObjectId, objectId, StringComparison.OrdinalIgnoreCase));
                if (node == null)
                {
                    node = new AICompactModelTreeObject { ObjectId = objectId };
                    snapshot.Objects.Add(node);
                }
                // gn_type is parsed from its string form. A missing value becomes "" and fails
                // TryParse, and so does a non-numeric one; either way the node's GnType is left as
                // it was.
                if (int.TryParse(
                    Convert.ToString(item["gn_type"]),
                    out int gnType))
                {
                    node.GnType = gnType;
                }
                if (!string.IsNullOrWhiteSpace(item.Value<string>("object_type")))
                {
                    node.ObjectType = item.Value<string>("object_type");
                }
                if (!string.IsNullOrWhiteSpace(item.Value<string>("name")))
                {
                    node.Name = item.Value<string>("name");
                }
                if (!string.IsNullOrWhiteSpace(item.Value<string>("full_name")))
                {
                    node.FullName = item.Value<string>("full_name");
                }
                if (!string.IsNullOrWhiteSpace(item.Value<string>("formula_ident")))
                {
                    node.FormulaIdent = item.Value<string>("formula_ident");
                }
                if (!string.IsNullOrWhiteSpace(item.Value<string>("parent_id")))
                {
                    node.ParentId = item.Value<string>("parent_id");
                }
            }
            snapshot.ObjectCount = snapshot.Objects.Count;
            // With source version "v5", 12 completed operations and 40 objects, the result is
            // "v5+ops12+objects40". A null source or version gives "workflow+ops12+objects40".
            // Passing a previous result back in appends a further pair of suffixes.
            snapshot.Version = (source == null
                ? "workflow"
                : source.Version ?? "workflow")
                + "+ops" + completedOperationCount.ToString()
                + "+objects" + snapshot.ObjectCount.ToString();
            return snapshot;
        }

        /// <summary>
        /// Serializes a compact reference summary of the checkpoint: ids, snapshot and catalog
        /// versions, and counts of each state collection rather than their contents. Both state and
        /// stage are dereferenced, so neither may be null.
        /// </summary>
        private static string BuildDeterministicCheckpointSummary(
            AIHighLevelTaskState state,
            AIHighLevelTaskStageDefinition stage)
        {
            state.EnsureDeterministicState();
            JObject summary = new JObject
            {
                ["schema_version"] = "3.0",
                ["summary_kind"] = "workflow_checkpoint_reference",
                ["task_id"] = state.TaskId,
                ["checkpoint_stage_id"] = stage.StageId,
                ["checkpoint_stage_name"] = stage.StageName,
                ["created_at_utc"] = DateTime.UtcNow,
                ["operation_catalog_version"] = state.InitialOperationCatalog == null
                    ? null
                    : state.InitialOperationCatalog.Version,
                ["model_tree_snapshot_version"] = state.CurrentModelTreeSnapshot == null
                    ? null
                    : state.CurrentModelTreeSnapshot.Version,
                ["execution_plan_schema_version"] = state.ExecutionPlan == null
                    ? JValue.CreateNull()
                    : new JValue((long)state.ExecutionPlan.SchemaVersion),
                ["completed_stage_ids"] = new JArray(
                    state.CompletedStageIds ?? new List<string>()),
                ["object_registry_count"] = state.ObjectRegistry == null
                    ? 0
                    : state.ObjectRegistry.Properties().Count(),
                ["completed_operation_count"] = state.CompletedOperations == null
                    ? 0
                    : state.CompletedOperations.Count,
                ["verified_object_count"] = state.VerifiedObjects == null
                    ? 0
                    : state.VerifiedObjects.Count,
                ["stage_output_count"] = state.StageOutputs == null
                    ? 0
                    : state.StageOutputs.Properties().Count(),
                ["verified_fact_count"] = state.VerifiedFacts == null
                    ? 0
                    : state.VerifiedFacts.Count,
                ["resolved_error_count"] = state.ResolvedErrors == null
                    ? 0
                    : state.ResolvedErrors.Count,
                ["unresolved_error_count"] = state.UnresolvedErrors == null
                    ? 0
                    : state.UnresolvedErrors.Count,
                ["next_stage_requirements"] = BuildNextStageRequirements(
                    state,
                    stage.StageId),
                ["next_stage"] = state.GetNextStageId(stage.StageId)
            };
            return summary.ToString(Formatting.None);
        }

        /// <summary>
        /// Refreshes the completed stage list, next_stage and next_stage_requirements in the stored
        /// summary for completedStageId, keeping all other fields. Does nothing when there is no
        /// stored summary or it is blank.
        /// </summary>
        private static void UpdateCheckpointNextStage(
            AIHighLevelTaskState state,
            string completedStageId)
        {
            if (state == null || state.StageSummaries == null)
            {
                return;
            }
            if (!state.StageSummaries.TryGetValue(
                completedStageId,
                out string summaryJson) ||
                string.IsNullOrWhiteSpace(summaryJson))
            {
                return;
            }
            JObject summary = TryParseObject(summaryJson);
            summary["completed_stage_ids"] = new JArray(
                state.CompletedStageIds ?? new List<string>());
            summary["next_stage"] = state.GetNextStageId(completedStageId);
            summary["next_stage_requirements"] = BuildNextStageRequirements(
                state,
                completedStageId);
            state.StageSummaries[completedStageId] = summary.ToString(Formatting.None);
        }

        private static JArray BuildNextStageRequirements(
            AIHighLevelTaskState state,
            string completedStageId)
        {
            return BuildStageRequirementsForStage(
                state,
                state.GetNextStageId(completedStageId));
        }

        /// <summary>
        /// Returns the plan's subcontracts whose StageId matches case-insensitively, each reduced
        /// to five properties and serialized under their C# names. A blank stage id or a missing
        /// plan gives an empty array.
        /// </summary>
        private static JArray BuildStageRequirementsForStage(
            AIHighLevelTaskState state,
            string stageId)
        {
            if (string.IsNullOrWhiteSpace(stageId) || state.ExecutionPlan == null)
            {
                return new JArray();
            }

            return JArray.FromObject((state.ExecutionPlan.Subcontracts ??
                new List<AIHighLevelTaskSubcontract>())
                .Where(item => item != null && string.Equals(
                    item.StageId,
                    stageId,
                    StringComparison.OrdinalIgnoreCase))
                .Select(item => new
                {
                    item.StageId,
                    item.EntityType,
                    item.AllowedOperationEntityTypes,
                    item.OperationTargets,
                    item.UserDefinedDetails
                })
                .ToList());
        }

        /// <summary>
        /// Searches from the last call backwards through model_complete_stage and
        /// model_complete_task calls. The first one carrying a non-blank summary wins: the summary
        /// argument first, then the result's summary, then its message. The chosen text is trimmed
        /// to MaximumNarrativeSummaryCharacters. Returns an empty string when none is found.
        /// </summary>
        private static string ExtractStageCompletionSummary(
            IList<AIExecutedToolCall> toolCalls)
        {
            foreach (AIExecutedToolCall call in (toolCalls ??
                new List<AIExecutedToolCall>()).Reverse())
            {
                if (!string.Equals(
                        call.Name,
                        "model_complete_stage",
                        StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(
                        call.Name,
                        "model_complete_task",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                JObject arguments = TryParseObject(call.ArgumentsJson);
                string summary = Convert.ToString(arguments["summary"]);
                if (!string.IsNullOrWhiteSpace(summary))
                {
                    return TrimText(summary, MaximumNarrativeSummaryCharacters);
                }
                JObject result = TryParseObject(call.ResultJson);
                summary = Convert.ToString(
                    result["summary"] ?? result["message"]);
                if (!string.IsNullOrWhiteSpace(summary))
                {
                    return TrimText(summary, MaximumNarrativeSummaryCharacters);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Exactly five read tools count as verification reads, matched case-insensitively.
        /// </summary>
        private static bool IsVerificationReadTool(string toolName)
        {
            return string.Equals(
                    toolName,
                    "model_get_object",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    toolName,
                    "model_get_children",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    toolName,
                    "model_get_dictionary_values",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    toolName,
                    "model_get_measures",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    toolName,
                    "model_get_version_parameters",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The three prepare tools, model_get_operation_input, the two completion tools and every
        /// verification read tool are workflow-relevant.
        /// </summary>
        private static bool IsWorkflowRelevantTool(string toolName)
        {
            return string.Equals(
                    toolName,
                    "model_prepare_operation",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    toolName,
                    "model_prepare_operations_batch",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    toolName,
                    "model_prepare_operations_group",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    toolName,
                    "model_get_operation_input",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    toolName,
                    "model_complete_stage",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    toolName,
                    "model_complete_task",
                    StringComparison.OrdinalIgnoreCase)
                || IsVerificationReadTool(toolName);
        }

        /// <summary>
        /// Appends a verification record for a successful read call and, when an object id is
        /// found, marks that registry entry as verified.
        /// </summary>
        private static void AddVerificationRecord(
            AIHighLevelTaskState state,
            AIHighLevelTaskStageDefinition stage,
            AIExecutedToolCall call,
            JObject arguments,
            JObject result)
        {
            // The object id is the first non-null among the object_id, area_code and
            // parent_object_id arguments, then three casings of the id inside the result. When all
            // are missing, Convert.ToString yields "".
            string objectId = Convert.ToString(
                arguments["object_id"] ??
                arguments["area_code"] ??
                arguments["parent_object_id"] ??
                result.SelectToken("object.object_id") ??
                result.SelectToken("object.ObjectId") ??
                result.SelectToken("Object.ObjectId"));
            // The record is appended even when no object id was found. model_revision is preferred
            // over revision.
            JObject verification = new JObject
            {
                ["sequence"] = call.Sequence,
                ["stage_id"] = stage.StageId,
                ["tool_name"] = call.Name,
                ["object_id"] = objectId,
                ["model_revision"] = Convert.ToString(
                    result["model_revision"] ?? result["revision"]),
                ["verified_at_utc"] = DateTime.UtcNow
            };
            state.VerifiedObjects.Add(verification);
            if (!string.IsNullOrWhiteSpace(objectId))
            {
                // The flags are overwritten on each verification, so the registry keeps only the
                // last tool and stage that verified the object.
                JObject item = GetOrCreateObjectRegistryItem(
                    state.ObjectRegistry,
                    objectId);
                item["verified"] = true;
                item["last_verification_tool"] = call.Name;
                item["last_verified_stage_id"] = stage.StageId;
            }
        }
    }
}
