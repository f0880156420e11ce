/*
 * Holds small helper classes that carry delegate bodies and captured state for
 * AIConversationService. CachedLambdas keeps stateless predicates, selectors and sort keys over
 * JSON task data, execution group manifests, tool definitions and executed tool calls.
 * RequestClosure bundles one request's service, history entry, knowledge references, task state
 * and callback. StageTraceClosure points at a RequestClosure and turns trace strings into stage
 * progress reports, keeping the last started tool name between a tool trace and its result trace.
 * ChunkClosure holds a single knowledge chunk.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService
    {
        /// <summary>
        /// Each member reads only its argument, except the group-order methods, which also consult
        /// AIExecutionGroupCatalog.
        /// </summary>
        private sealed class CachedLambdas
        {
            internal string GetValCode(Newtonsoft.Json.Linq.JObject m) =>
                m.Value<string>("val_code");
            internal bool IsNonEmptyCode(string code) =>
                !string.IsNullOrWhiteSpace(code);

            internal Newtonsoft.Json.Linq.JObject GetTask(AIConversationService.AIUserDataTaskProgress t) =>
                t.Task;
            internal bool IsNotObject(Newtonsoft.Json.Linq.JToken v) =>
                v.Type != Newtonsoft.Json.Linq.JTokenType.Object;
            /// <summary>
            /// DeepClone gives the progress record its own copy of the task, so later edits to the
            /// progress task leave the source object untouched; every new record starts with status
            /// "pending".
            /// </summary>
            internal AIConversationService.AIUserDataTaskProgress CreatePendingProgress(Newtonsoft.Json.Linq.JObject t) =>
                new AIUserDataTaskProgress { Task = (Newtonsoft.Json.Linq.JObject)t.DeepClone(), Status = "pending" };
            /// <summary>
            /// Tolerates null entries, treating them as not needing revision.
            /// </summary>
            internal bool NeedsRevision(AIUserDataTaskProgress p) =>
                p != null && p.NeedsRevision;
            internal bool IsNotString(Newtonsoft.Json.Linq.JToken v) =>
                v.Type != Newtonsoft.Json.Linq.JTokenType.String;
            /// <summary>
            /// Returns true for anything other than a positive integer that fits in Int32. For
            /// example, 5 gives false, while 0, 3000000000 and the string "5" give true. For a
            /// non-integer token the first operand is already true, so the short-circuit means
            /// ToObject&lt;long&gt; is never reached.
            /// </summary>
            internal bool IsNotPositiveInt32(Newtonsoft.Json.Linq.JToken v) =>
                !(v.Type == Newtonsoft.Json.Linq.JTokenType.Integer && v.ToObject<long>() > 0) || v.ToObject<long>() > int.MaxValue;
            internal int GetScenarioCode(Newtonsoft.Json.Linq.JObject scenario) =>
                scenario.Value<int>("scenario_code");
            internal string GetModelValCode(Newtonsoft.Json.Linq.JObject m) =>
                m.Value<string>("val_code");
            internal Newtonsoft.Json.Linq.JToken CloneModel(Newtonsoft.Json.Linq.JObject m) =>
                m.DeepClone();
            internal bool IsNotStringToken(Newtonsoft.Json.Linq.JToken v) =>
                v.Type != Newtonsoft.Json.Linq.JTokenType.String;
            internal bool IsNotStringValue(Newtonsoft.Json.Linq.JToken v) =>
                v.Type != Newtonsoft.Json.Linq.JTokenType.String;
            /// <summary>
            /// The null-conditional Count treats a missing answers list the same as an empty one.
            /// </summary>
            internal bool HasClarificationAnswers(AIConversationService.AIUserDataTaskProgress t) =>
                t != null && (t.ClarificationAnswers?.Count ?? 0) > 0;
            /// <summary>
            /// A null Targets list counts as having no targets.
            /// </summary>
            internal bool HasTargets(AIExecutionGroupManifest item) =>
                item != null && (item.Targets?.Count ?? 0) > 0;
            /// <summary>
            /// Sort key for groups. An id the catalog does not know maps to int.MaxValue, so
            /// unknown groups sort after every known group; a known group with Order 2 sorts before
            /// it.
            /// </summary>
            internal int GetGroupOrder(AIExecutionGroupManifest item)
            {
                var definition = AIExecutionGroupCatalog.Get(item.GroupId);
                return definition == null ? int.MaxValue : definition.Order;
            }
            internal string GetGroupId(AIExecutionGroupManifest item) =>
                item.GroupId;
            /// <summary>
            /// Keeps every tool except the two material-context tools, matched by name without
            /// regard to case. Null tools and tools without a Function also return false and are
            /// dropped.
            /// </summary>
            internal bool IsNotMaterialContractTool(AIToolDefinition tool) =>
                tool != null && tool.Function != null
                && !string.Equals(tool.Function.Name, "context_get_execution_material_contract", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(tool.Function.Name, "context_get_material_chunk", StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// Drops tools whose name starts with the topic_history_ prefix, in any letter case,
            /// along with null tools and tools without a Function.
            /// </summary>
            internal bool IsNotTopicHistoryTool(AIToolDefinition tool) =>
                tool != null && tool.Function != null
                && !tool.Function.Name.StartsWith("topic_history_", StringComparison.OrdinalIgnoreCase);
            internal bool IsTaskDefinitionStage(AIHighLevelTaskStageDefinition item) =>
                string.Equals(item.StageId, "task_definition", StringComparison.OrdinalIgnoreCase);
            internal bool HasTargetsForPrompt(AIExecutionGroupManifest item) =>
                item != null && (item.Targets?.Count ?? 0) > 0;
            /// <summary>
            /// Uses the same catalog lookup and int.MaxValue fallback as GetGroupOrder.
            /// </summary>
            internal int GetGroupOrderForPrompt(AIExecutionGroupManifest item)
            {
                var definition = AIExecutionGroupCatalog.Get(item.GroupId);
                return definition == null ? int.MaxValue : definition.Order;
            }
            internal string GetGroupIdForPrompt(AIExecutionGroupManifest item) =>
                item.GroupId;
            internal bool HasExecutableTargets(AIExecutionGroupManifest group) =>
                group != null && (group.Targets?.Count ?? 0) > 0;
            /// <summary>
            /// Uses the same ordering rule again: groups missing from the catalog run last.
            /// </summary>
            internal int GetExecutionOrder(AIExecutionGroupManifest group)
            {
                var definition = AIExecutionGroupCatalog.Get(group.GroupId);
                return definition == null ? int.MaxValue : definition.Order;
            }
            internal string GetExecutableGroupId(AIExecutionGroupManifest group) =>
                group.GroupId;
            internal string SelectGroupId(AIExecutionGroupManifest group) => group.GroupId;
            internal bool IsExecutedCall(AIExecutedToolCall item) => item != null;
            internal int GetSequence(AIExecutedToolCall item) => item.Sequence;
            internal int GetRound(AIExecutedToolCall item) => item.Round;
            internal bool HasTargetId(AIExecutionTargetManifestItem target) =>
                target != null && !string.IsNullOrWhiteSpace(target.TargetId);
            internal string GetTrimmedTargetId(AIExecutionTargetManifestItem target) =>
                target.TargetId.Trim();
            internal bool IsResolvedCall(AIExecutedToolCall item) => item != null;
            internal bool IsAppliedCall(AIExecutedToolCall item) => item != null;
            /// <summary>
            /// A missing "code" value yields null, so the comparison returns false.
            /// </summary>
            internal bool IsManifestTargetsUnsatisfied(Newtonsoft.Json.Linq.JObject error) =>
                string.Equals(error.Value<string>("code"), "manifest_targets_unsatisfied", StringComparison.OrdinalIgnoreCase);
            internal string SelectValue(string value) => value;
            internal string GetStepId(Newtonsoft.Json.Linq.JObject item) =>
                item.Value<string>("step_id");
            internal bool IsNonEmptyValue(string value) =>
                !string.IsNullOrWhiteSpace(value);
            /// <summary>
            /// Only an explicit true counts; a false, null or absent "success" value all yield
            /// false.
            /// </summary>
            internal bool IsSuccessful(Newtonsoft.Json.Linq.JObject item) =>
                item.Value<bool?>("success") == true;
            internal bool IsNonEmptyText(string value) =>
                !string.IsNullOrWhiteSpace(value);
            internal string SelectText(string value) => value;
            internal string SelectKey(string value) => value;
        }
        /// <summary>
        /// Shared state for one request, read by StageTraceClosure through its request field.
        /// </summary>
        private sealed class RequestClosure
        {
            public AIConversationService service;
            public AIPanelHistoryEntry entry;
            public List<AIKnowledgeBaseReference> allKnowledge;
            public AIHighLevelTaskState state;
            public System.Action callback;
            /// <summary>
            /// Registers this closure's full knowledge reference list in the workspace under the
            /// history entry's Id.
            /// </summary>
            internal void ApplyKnowledgeReferences() =>
                service.controller.Workspace.SetRequestKnowledgeReferences(entry.Id, allKnowledge);
        }
        /// <summary>
        /// activeToolName persists between OnTrace calls, so a result trace is labelled with the
        /// name taken from the latest tool-start trace.
        /// </summary>
        private sealed class StageTraceClosure
        {
            public string activeToolName;
            public AIHighLevelTaskStageDefinition stage;
            public RequestClosure request;
            /// <summary>
            /// Translates runtime tool traces into user-visible stage progress events.
            /// </summary>
            internal void OnTrace(string trace)
            {
                // Every trace goes to TraceExecutionStatus first, whatever its prefix.
                request.service.TraceExecutionStatus(trace);
                var statusText = request.service.GetExecutionStatusText(trace);
                if (trace.StartsWith("[TOOL] ", StringComparison.Ordinal))
                {
                    // "[TOOL] " is 7 characters long. For the trace "[TOOL] kb_search {...}", the
                    // remainder is "kb_search {...}", the first space is at index 9, and
                    // activeToolName becomes "kb_search". Result traces start with
                    // "[TOOL-RESULT]", so they never match this branch.
                    var toolName = trace.Substring(7).Trim();
                    var separator = toolName.IndexOf(' ');
                    activeToolName = separator < 0 ? toolName : toolName.Substring(0, separator);
                    // The start event is reported only when a status text exists, and its trailing
                    // periods are trimmed.
                    if (!string.IsNullOrWhiteSpace(statusText))
                        request.service.ReportStageProgress(request.entry.Id, request.state, stage, AIHighLevelTaskProgressEventType.OperationStarted, statusText.TrimEnd('.'));
                }
                else if (trace.StartsWith("[TOOL-RESULT]", StringComparison.Ordinal))
                {
                    var json = trace.Substring("[TOOL-RESULT]".Length).Trim();
                    var result = TryParseObject(json);
                    // Success is true if either spacing of "success":true appears anywhere in the
                    // raw text, or if the parsed object has success set to true.
                    var success = json.IndexOf("\"success\":true", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  json.IndexOf("\"success\": true", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  result.Value<bool?>("success") == true;
                    // Falls back to a fixed generic label when no tool-start trace has set a name.
                    var name = string.IsNullOrWhiteSpace(activeToolName) ? "Операция" : activeToolName;
                    // The failure text uses the result's "error" value, then "message", then a
                    // fixed fallback phrase.
                    request.service.ReportStageProgress(request.entry.Id, request.state, stage, success ? AIHighLevelTaskProgressEventType.OperationCompleted : AIHighLevelTaskProgressEventType.OperationFailed, success ? $"{name} выполнена." : $"{name} вернула ошибку: {(result["error"] ?? result["message"] ?? "неизвестная ошибка")}");
                }
            }

            /// <summary>
            /// Matches only errors for this closure's stage that carry the missing-created-object
            /// code; both comparisons ignore case.
            /// </summary>
            internal bool IsMissingCreatedObjectError(Newtonsoft.Json.Linq.JObject item) =>
                string.Equals(item.Value<string>("stage_id"), stage.StageId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.Value<string>("error_code"), "stage_summary_missing_created_object", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Carries one knowledge chunk for a delegate that needs it.
        /// </summary>
        private sealed class ChunkClosure
        {
            public AIKnowledgeBaseChunk chunk;
        }
    }
}
