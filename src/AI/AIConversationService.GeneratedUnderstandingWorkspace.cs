/*
 * Builds and sends a chat request that asks the model for a "common execution package" for one
 * group of targets, turns the reply text into a validated package, and derives the correction
 * state used on later rounds. The request method puts together system prompt fragments, a compact
 * JSON user payload and a deduplicated tool list, sends it with tool support, and logs the
 * exchange. Parsing accepts either a blocked_contract_gap package or one with a boolean
 * complete_without_mutation flag. The error helpers turn execution results into pending_errors
 * with stable error_id values, flag steps that vanished from a new package, and wrap all of it in
 * a correction context; its pending_errors array is what the request method reads to detect a
 * format-only correction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        /// <summary>
        /// Sends one model round for a common execution group and returns the raw result, which may
        /// be null. The phase label "design_common_level2_package" or
        /// "direct_common_level2_package" is chosen by designMode and is used both on the request
        /// and when the exchange is saved. The correction context and round number change which
        /// instructions and tools go out, so repeated calls for one entry should pass increasing
        /// correctionRound values.
        /// </summary>
        private async Task<AIAdvancedChatResult> GenerateCommonExecutionGroupPackageAsync(
            AIPanelHistoryEntry entry,
            JObject groupContext,
            JObject correctionContext,
            int correctionRound,
            bool designMode,
            int remainingInformationToolCalls,
            CancellationToken cancellationToken)
        {
            var system = new StringBuilder();
            // designMode chooses the opening prompt fragment; the remaining blocks are the same in
            // both modes.
            if (designMode)
            {
                system.AppendLine(AI_SystemPrompts.GetDynamic("S05_COMMON_EXECUTION_SYSTEM_FRAGMENT_01"));
            }
            else
            {
                system.AppendLine(AI_SystemPrompts.GetDynamic("S05_COMMON_EXECUTION_SYSTEM_FRAGMENT_02"));
            }

            system.Append(AI_SystemPrompts.GetDynamic("S05_COMMON_EXECUTION_SYSTEM_BLOCK_01"));
            // The workspace flag is inserted as the literal word "prohibited" or "allowed" between
            // fragments 04 and 03.
            system.AppendLine(AI_SystemPrompts.GetDynamic("S05_COMMON_EXECUTION_SYSTEM_FRAGMENT_04") +
                (controller.Workspace.ProhibitImplicitObjectCreation ? "prohibited" : "allowed") +
                AI_SystemPrompts.GetDynamic("S05_COMMON_EXECUTION_SYSTEM_FRAGMENT_03"));
            system.Append(AI_SystemPrompts.GetDynamic("S05_COMMON_EXECUTION_SYSTEM_BLOCK_02"));
            // A negative remaining budget is clamped, so -2 is written as "0"; the same clamped
            // value is set as the request's tool call limit below.
            system.AppendLine(AI_SystemPrompts.GetDynamic("S05_COMMON_EXECUTION_SYSTEM_FRAGMENT_06") +
                Math.Max(0, remainingInformationToolCalls).ToString(CultureInfo.InvariantCulture) +
                AI_SystemPrompts.GetDynamic("S05_COMMON_EXECUTION_SYSTEM_FRAGMENT_05"));
            system.Append(AI_SystemPrompts.GetDynamic("S05_COMMON_EXECUTION_SYSTEM_BLOCK_03"));

            // A correction is format-only when pending_errors is a non-empty array and every
            // object in it has code package_json_invalid (case-insensitive). An empty array is not
            // format-only because of the Count check, and entries that are not objects are ignored
            // by OfType, so an array holding only such entries counts as format-only.
            bool formatOnlyCorrection = false;
            if (correctionContext != null)
            {
                JArray pendingErrors = correctionContext["pending_errors"] as JArray;
                formatOnlyCorrection = pendingErrors != null && pendingErrors.Count > 0 &&
                    pendingErrors.OfType<JObject>().All(error => string.Equals(
                        error.Value<string>("code"),
                        "package_json_invalid",
                        StringComparison.OrdinalIgnoreCase));
                // Fragment 07 is added for any correction round; fragment 08 is added only for a
                // format-only correction.
                system.AppendLine(AI_SystemPrompts.GetDynamic("S05_COMMON_EXECUTION_SYSTEM_FRAGMENT_07"));
                if (formatOnlyCorrection)
                {
                    system.AppendLine(AI_SystemPrompts.GetDynamic("S05_COMMON_EXECUTION_SYSTEM_FRAGMENT_08"));
                }
            }

            JObject user = new JObject();
            // Deep copies keep the payload independent of the caller's objects; a null group
            // context becomes {} while a null correction context becomes JSON null.
            user["group_context"] = groupContext == null ? new JObject() : groupContext.DeepClone();
            user["correction_context"] = correctionContext == null ? JValue.CreateNull() : correctionContext.DeepClone();
            // Materials are only sent when there are any, and the same condition gates the
            // material tools further down.
            JArray currentMaterials = BuildExecutionRoutingMaterialProjection(entry);
            if (currentMaterials.Count > 0)
                user["current_materials_compact"] = currentMaterials;

            AIChatRequest request = new AIChatRequest();
            request.Model = client.DefaultModel;
            // Temperature 0 and the low reasoning effort setting apply to every round, design or
            // direct.
            request.Temperature = 0f;
            request.ReasoningEffort = client.LowReasoningEffortIfSupported;
            request.WorkflowCompletionMode = "none";
            request.DialogueRequestId = entry == null ? null : entry.Id;
            request.DialoguePhase = designMode
                ? "design_common_level2_package"
                : "direct_common_level2_package";
            request.DialogueRound = correctionRound;
            request.CommonExecutionInformationToolCallLimit = Math.Max(0, remainingInformationToolCalls);
            request.Messages = new List<AIMessage>();
            request.Messages.Add(new AIMessage { Role = "system", Content = system.ToString() });
            request.Messages.Add(new AIMessage { Role = "user", Content = user.ToString(Formatting.None) });

            List<AIToolDefinition> tools = new List<AIToolDefinition>();
            // A format-only correction sends no tools at all, which leaves the list empty and
            // makes ToolChoice "none" below.
            if (!formatOnlyCorrection)
            {
                JObject commonGroup = groupContext == null ? null : groupContext["group"] as JObject;
                JArray commonTargets = commonGroup == null ? null : commonGroup["targets"] as JArray;
                // Target kinds come from group.targets; blank or missing target_kind values are
                // dropped before being passed on with the group_id, which may be null.
                var commonTargetKinds = (commonTargets ?? new JArray()).OfType<JObject>()
                    .Select(target => target.Value<string>("target_kind"))
                    .Where(value => !string.IsNullOrWhiteSpace(value));
                tools.AddRange(client.CreateCommonExecutionReadTools(commonGroup == null ? null : commonGroup.Value<string>("group_id"), commonTargetKinds));
                if (currentMaterials.Count > 0)
                {
                    tools.AddRange(client.CreateCommonExecutionMaterialTools());
                }
            }

            // On correction round 1 the model_get_operation_schema tool is removed by name,
            // compared case-insensitively, whichever factory produced it.
            if (correctionRound == 1)
            {
                tools.RemoveAll(tool =>
                    tool != null &&
                    tool.Function != null &&
                    string.Equals(tool.Function.Name, "model_get_operation_schema", StringComparison.OrdinalIgnoreCase));
            }

            // Null tools and tools without a Function are dropped, then tools are grouped by name
            // case-insensitively and the first of each group is kept, so two factories returning
            // "x" and "X" yield a single tool.
            tools = tools
                .Where(tool => tool != null && tool.Function != null)
                .GroupBy(tool => tool.Function.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            request.Tools = tools;
            request.ToolChoice = tools.Count > 0 ? "auto" : "none";

            // TraceExecutionStatus is passed as the status callback; the exchange is saved after
            // the call returns, with a null final response when the result is null.
            AIAdvancedChatResult result = await client.SendChatRequestWithToolsAsync(
                request,
                TraceExecutionStatus,
                cancellationToken).ConfigureAwait(false);
            client.SaveSystemAiDialogueExchange(
                entry == null ? null : entry.Id,
                request,
                result == null ? null : result.FinalResponse,
                correctionRound,
                designMode ? "design_common_level2_package" : "direct_common_level2_package");
            return result;
        }

        /// <summary>
        /// Returns the parsed package or null. The whole trimmed text is tried first; only when
        /// that fails is a single embedded JSON object extracted and validated, and recoveredJson
        /// is set to true only on that fallback path. Null or whitespace content returns null
        /// without attempting either step.
        /// </summary>
        private static JObject TryParseCommonExecutionPackage(string content, out bool recoveredJson)
        {
            recoveredJson = false;
            string trimmed = (content ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed)) return null;
            JObject strictPackage;
            if (TryParseCommonExecutionPackageObject(trimmed, out strictPackage)) return strictPackage;

            string recoveredObject = TryExtractSingleCommonExecutionJsonObject(trimmed);
            if (string.IsNullOrWhiteSpace(recoveredObject)) return null;
            JObject recoveredPackage;
            if (!TryParseCommonExecutionPackageObject(recoveredObject, out recoveredPackage)) return null;
            recoveredJson = true;
            return recoveredPackage;
        }

        /// <summary>
        /// Validates shape as well as syntax. A status of blocked_contract_gap (trimmed,
        /// case-insensitive) needs non-blank target_id and reason_code, and items may be absent but
        /// must be an array if present. Any other status needs a boolean complete_without_mutation,
        /// and when it is false, items must be an array. Text that is not a JSON object makes
        /// JObject.Parse throw, which is caught and reported as false.
        /// </summary>
        private static bool TryParseCommonExecutionPackageObject(string json, out JObject package)
        {
            package = null;
            try
            {
                JObject parsed = JObject.Parse(json);
                string status = (parsed.Value<string>("status") ?? string.Empty).Trim();
                if (string.Equals(status, "blocked_contract_gap", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(parsed.Value<string>("target_id")) ||
                        string.IsNullOrWhiteSpace(parsed.Value<string>("reason_code")))
                        return false;
                    JToken blockedItems = parsed["items"];
                    if (blockedItems != null && !(blockedItems is JArray)) return false;
                    package = parsed;
                    return true;
                }
                JToken complete = parsed["complete_without_mutation"];
                if (complete == null || complete.Type != JTokenType.Boolean) return false;
                if (!complete.Value<bool>() && !(parsed["items"] is JArray)) return false;
                package = parsed;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans every '{' as a possible start, tracks brace depth while skipping braces inside
        /// string literals (honouring backslash escapes), and tests each balanced span as a
        /// package. Only when exactly one span is valid is it returned; for example "Here:
        /// {\"complete_without_mutation\":true} done" yields that object, while text holding two
        /// valid packages yields null.
        /// </summary>
        private static string TryExtractSingleCommonExecutionJsonObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            List<string> candidates = new List<string>();
            for (int start = 0; start < text.Length; start++)
            {
                if (text[start] != '{') continue;
                int depth = 0;
                bool inString = false;
                bool escaped = false;
                for (int index = start; index < text.Length; index++)
                {
                    char ch = text[index];
                    if (inString)
                    {
                        // Inside a string an escaped character is consumed without effect, so \"
                        // does not end the string.
                        if (escaped) escaped = false;
                        else if (ch == '\\') escaped = true;
                        else if (ch == '"') inString = false;
                        continue;
                    }
                    if (ch == '"') { inString = true; continue; }
                    if (ch == '{') { depth++; continue; }
                    if (ch != '}') continue;
                    depth--;
                    if (depth != 0) continue;
                    // The span runs from the opening brace to its matching close, inclusive.
                    string candidate = text.Substring(start, index - start + 1);
                    JObject parsed;
                    if (TryParseCommonExecutionPackageObject(candidate, out parsed)) candidates.Add(candidate);
                    // Whether or not the span was valid, scanning continues after its closing
                    // brace, so objects nested inside a balanced span are never tried on their
                    // own. If a '{' is never balanced, the inner loop ends without this jump and
                    // the next '{' is tried.
                    start = index;
                    break;
                }
            }
            return candidates.Count == 1 ? candidates[0] : null;
        }

        /// <summary>
        /// Returns a copy of the list with the error inserted, replacing the first entry whose
        /// error_id matches case-insensitively, or appended if none matches. An error that is null
        /// or has a blank error_id is not added, and the copy is returned unchanged.
        /// </summary>
        private static JArray AddOrReplaceCommonExecutionError(JArray source, JObject error)
        {
            JArray result = source == null ? new JArray() : (JArray)source.DeepClone();
            string errorId = error == null ? null : error.Value<string>("error_id");
            if (!string.IsNullOrWhiteSpace(errorId))
            {
                JObject existing = result.OfType<JObject>().FirstOrDefault(item =>
                    string.Equals(item.Value<string>("error_id"), errorId, StringComparison.OrdinalIgnoreCase));
                if (existing != null) existing.Replace(error.DeepClone());
                else result.Add(error.DeepClone());
            }
            return result;
        }

        /// <summary>
        /// Returns a new array of deep copies without every entry whose error_id equals errorId
        /// case-insensitively; entries that are not objects are dropped. With a null errorId,
        /// entries that have no error_id are the ones removed.
        /// </summary>
        private static JArray RemoveCommonExecutionError(JArray source, string errorId)
        {
            JArray result = new JArray();
            if (source == null) return result;
            foreach (JObject error in source.OfType<JObject>())
            {
                if (!string.Equals(error.Value<string>("error_id"), errorId, StringComparison.OrdinalIgnoreCase))
                    result.Add(error.DeepClone());
            }
            return result;
        }

        /// <summary>
        /// Turns an execution result into pending errors: preflight issues first, then failed step
        /// results. Preflight ids are numbered by 1-based position, such as
        /// "preflight_2_unknown_operation" for the second issue, so they are stable only while the
        /// issue order is stable. A null execution result gives an empty array.
        /// </summary>
        private static JArray BuildCommonExecutionPendingErrors(JObject executionResult)
        {
            JArray pendingErrors = new JArray();
            if (executionResult == null) return pendingErrors;

            JArray results = executionResult["results"] as JArray;
            JArray preflightIssues = executionResult["preflight_issues"] as JArray;
            if (preflightIssues != null)
            {
                int index = 0;
                foreach (JObject issue in preflightIssues.OfType<JObject>())
                {
                    index++;
                    string codeForId = issue.Value<string>("code") ?? "preflight_error";
                    string path = issue.Value<string>("path") ?? "items";
                    int itemIndex = GetCommonExecutionItemIndexFromPath(path);
                    // The issue path is mapped to a result entry by item index, so
                    // "items[3].arguments" picks the result whose "index" is 3; paths without an
                    // index give no step_id.
                    JObject matchingResult = results == null || itemIndex < 0
                        ? null
                        : results.OfType<JObject>().FirstOrDefault(value => value.Value<int?>("index") == itemIndex);
                    string stepIdForId = matchingResult == null ? null : matchingResult.Value<string>("step_id");
                    pendingErrors.Add(new JObject
                    {
                        ["error_id"] = "preflight_" + index.ToString() + "_" + codeForId,
                        ["code"] = codeForId,
                        ["path"] = path,
                        ["step_id"] = string.IsNullOrWhiteSpace(stepIdForId) ? JValue.CreateNull() : new JValue(stepIdForId),
                        ["message"] = issue.Value<string>("message") ?? "Техническая ошибка preflight.",
                        ["allowed"] = issue["allowed"] == null ? JValue.CreateNull() : issue["allowed"].DeepClone()
                    });
                }
            }

            if (results != null)
            {
                // Only results with status "failed" become errors; blocked results are handled in
                // the correction context instead.
                foreach (JObject technical in results.OfType<JObject>().Where(value =>
                    string.Equals(value.Value<string>("status"), "failed", StringComparison.OrdinalIgnoreCase)))
                {
                    string stepId = technical.Value<string>("step_id");
                    string code = technical.Value<string>("error_code") ?? "native_execution_failed";
                    pendingErrors.Add(new JObject
                    {
                        ["error_id"] = "execution_" + (string.IsNullOrWhiteSpace(stepId) ? technical.Value<int?>("index").ToString() : stepId) + "_" + code,
                        ["code"] = code,
                        ["path"] = "items[" + technical.Value<int?>("index").GetValueOrDefault(-1).ToString() + "]",
                        ["step_id"] = string.IsNullOrWhiteSpace(stepId) ? JValue.CreateNull() : new JValue(stepId),
                        ["message"] = technical.Value<string>("error") ?? technical.Value<string>("message") ?? "Native/technical execution error."
                    });
                }
            }
            return pendingErrors;
        }

        /// <summary>
        /// Reads the leading items[N] index from a path. The pattern is anchored at the start and
        /// accepts digits only, so "items[12].object_id" gives 12, while "items", "x.items[1]" or a
        /// number too large for int all give -1.
        /// </summary>
        private static int GetCommonExecutionItemIndexFromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return -1;
            Match match = Regex.Match(path, "^items\\[(?<index>[0-9]+)\\]", RegexOptions.CultureInvariant);
            int index;
            return match.Success && int.TryParse(match.Groups["index"].Value, out index) ? index : -1;
        }

        /// <summary>
        /// Reports previous errors whose step_id has disappeared from the new items, so dropping a
        /// failing item cannot count as correcting it. Errors without a step_id, those coded
        /// package_json_invalid or already_succeeded_step_repeated, and those whose step is still
        /// present are skipped. Each report keeps a deep copy of the original error and uses the id
        /// "pending_step_missing_" plus the step id.
        /// </summary>
        private static JArray BuildOmittedPendingCommonExecutionErrors(JArray previousErrors, JArray currentItems)
        {
            JArray result = new JArray();
            if (previousErrors == null || previousErrors.Count == 0) return result;
            HashSet<string> currentStepIds = new HashSet<string>(
                (currentItems ?? new JArray()).OfType<JObject>()
                .Select(item => item.Value<string>("step_id"))
                .Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);
            foreach (JObject error in previousErrors.OfType<JObject>())
            {
                string stepId = error.Value<string>("step_id");
                string code = error.Value<string>("code");
                if (string.IsNullOrWhiteSpace(stepId) ||
                    string.Equals(code, "package_json_invalid", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(code, "already_succeeded_step_repeated", StringComparison.OrdinalIgnoreCase) ||
                    currentStepIds.Contains(stepId))
                    continue;
                result.Add(new JObject
                {
                    ["error_id"] = "pending_step_missing_" + stepId,
                    ["code"] = "pending_error_step_missing",
                    ["path"] = "items",
                    ["step_id"] = stepId,
                    ["message"] = "Ранее подтвержденная ошибка step_id='" + stepId + "' не может считаться исправленной: этот remaining item исчез из нового полного package вместо технически проверяемого исправления.",
                    ["original_error"] = error.DeepClone()
                });
            }
            return result;
        }

        /// <summary>
        /// Reports steps of the previous package that neither succeeded nor appear in the new
        /// items, since each new package must list all remaining work. Step ids are compared
        /// case-insensitively, items without a step_id are ignored, and a previous package without
        /// an items array gives an empty result.
        /// </summary>
        private static JArray BuildMissingRemainingCommonExecutionStepErrors(JObject previousPackage, JArray successfulResultsAll, JArray currentItems)
        {
            JArray result = new JArray();
            JArray previousItems = previousPackage == null ? null : previousPackage["items"] as JArray;
            if (previousItems == null) return result;
            HashSet<string> successfulStepIds = new HashSet<string>(
                (successfulResultsAll ?? new JArray()).OfType<JObject>()
                .Select(item => item.Value<string>("step_id"))
                .Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);
            HashSet<string> currentStepIds = new HashSet<string>(
                (currentItems ?? new JArray()).OfType<JObject>()
                .Select(item => item.Value<string>("step_id"))
                .Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);
            foreach (JObject item in previousItems.OfType<JObject>())
            {
                string stepId = item.Value<string>("step_id");
                if (string.IsNullOrWhiteSpace(stepId) || successfulStepIds.Contains(stepId) || currentStepIds.Contains(stepId))
                    continue;
                result.Add(new JObject
                {
                    ["error_id"] = "remaining_step_missing_" + stepId,
                    ["code"] = "remaining_step_missing",
                    ["path"] = "items",
                    ["step_id"] = stepId,
                    ["message"] = "Package должен содержать полный remaining work. Ранее корректный/заблокированный remaining step_id='" + stepId + "' исчез из нового package и должен быть возвращен без изменения, если Runtime не отметил его ошибочным."
                });
            }
            return result;
        }

        /// <summary>
        /// Assembles the JSON handed back to the model on the next correction round. Every input is
        /// deep-copied, and null inputs become JSON null or an empty array depending on the field.
        /// Results with status "blocked" are copied into blocked_operations, and
        /// satisfied_target_ids and remaining_target_ids are copied only when they are arrays,
        /// otherwise left empty. package_status and instruction are fixed Russian texts telling the
        /// model to fix only the pending errors and return a full package rather than a patch.
        /// </summary>
        private static JObject BuildCommonExecutionCorrectionContext(
            string phase,
            JObject previousPackage,
            JArray pendingErrors,
            JArray successfulResultsAll,
            JObject executionResult)
        {
            JArray blockedCopy = new JArray();
            if (executionResult != null && executionResult["results"] is JArray)
            {
                foreach (JObject blocked in ((JArray)executionResult["results"]).OfType<JObject>()
                    .Where(value => string.Equals(value.Value<string>("status"), "blocked", StringComparison.OrdinalIgnoreCase)))
                    blockedCopy.Add(blocked.DeepClone());
            }
            JObject context = new JObject();
            context["phase"] = phase;
            context["package_status"] = "Запрос/package корректен, кроме перечисленных pending_errors.";
            context["previous_package"] = previousPackage == null ? JValue.CreateNull() : previousPackage.DeepClone();
            context["pending_errors"] = pendingErrors == null ? new JArray() : pendingErrors.DeepClone();
            context["successful_results_all"] = successfulResultsAll == null ? new JArray() : successfulResultsAll.DeepClone();
            context["blocked_operations"] = blockedCopy;
            context["execution_result"] = executionResult == null ? JValue.CreateNull() : executionResult.DeepClone();
            context["satisfied_target_ids"] = executionResult != null && executionResult["satisfied_target_ids"] is JArray
                ? executionResult["satisfied_target_ids"].DeepClone() : new JArray();
            context["remaining_target_ids"] = executionResult != null && executionResult["remaining_target_ids"] is JArray
                ? executionResult["remaining_target_ids"].DeepClone() : new JArray();
            context["instruction"] = "Исправь ТОЛЬКО pending_errors. Все остальные remaining items, их step_id, target_id, satisfies_target_ids, operation_code, object_id, arguments, значения и порядок считаются корректными и не должны изменяться. Не удаляй ошибочный item вместо исправления. Успешно выполненные операции не повторяй. Уже satisfied targets не закрывай повторной mutation. Для объекта, созданного успешным item прошлого package, найди его по target_id в successful_results_all/execution_result и используй реальный createdGnCode; tN прошлого package не используй. Верни ПОЛНЫЙ common package всей оставшейся работы, не patch.";
            return context;
        }

        /// <summary>
        /// Joins validation issues as "path: message" separated by "; ", leaving out the path
        /// prefix when it is blank; with no issues a fixed Russian fallback text is returned.
        /// </summary>
        private static string BuildCommonExecutionIssueSummary(AICommonExecutionValidationResult validation)
        {
            if (validation == null || validation.Issues == null || validation.Issues.Count == 0) return "неизвестная техническая ошибка";
            return string.Join("; ", validation.Issues.Select(issue => (string.IsNullOrWhiteSpace(issue.Path) ? string.Empty : issue.Path + ": ") + issue.Message));
        }
    }
}
