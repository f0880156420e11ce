/*
 * Serves model-facing tool calls and guard checks around the active execution plan. It reads a
 * narrow slice of the pending legacy Scope execution plan by JSON Pointer, pages the candidates of
 * a registered validation issue, and decides which operations, object ids and live reads the
 * plan's interface role and current stage permit. Plan state is read under planSync, and the plan
 * fragment and candidate query are cloned inside the lock so the rest of the work runs without
 * holding it. Tool methods report refusals as anonymous objects with success=false and an
 * error_code, while the Validate* methods reject a call by throwing
 * AIModelOperationValidationException.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Набор model-visible инструментов для безопасного чтения, сборки и
    /// выполнения операций разработчика модели.
    /// </summary>
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Returns one fragment of the pending legacy Scope execution plan, addressed by a JSON
        /// Pointer, and pages it when the fragment is an array. The checks run in order: ref
        /// present, pointer shape, active plan with a pending plan and matching ref, blocked
        /// planned_objects paths, then resolution. Only the first failing check is reported.
        /// </summary>
        private object GetScopePlanFragmentFromTool(JObject args)
        {
            string executionPlanRef = GetOptionalString(args, "execution_plan_ref");
            string path = GetRequiredString(args, "path");
            // Out-of-range paging values are clamped rather than rejected. For example, offset -5
            // becomes 0, limit 0 becomes 1, and any limit above ValidationCandidateInlineLimit is
            // cut to that cap.
            int offset = GetOptionalInteger(args, "offset", 0);
            int limit = GetOptionalInteger(args, "limit", ValidationCandidateInlineLimit);
            if (offset < 0)
                offset = 0;
            if (limit < 1)
                limit = 1;
            if (limit > ValidationCandidateInlineLimit)
                limit = ValidationCandidateInlineLimit;

            if (string.IsNullOrWhiteSpace(executionPlanRef))
                return new
                {
                    success = false,
                    error_code = "scope_plan_fragment_ref_required",
                    error = "Для legacy Scope fragment read требуется execution_plan_ref."
                };

            // "/" is rejected so the whole plan is never returned. A blank path is also rejected,
            // even though an empty string would address the whole document in JSON Pointer syntax.
            bool planRootRequested = string.Equals(path, "/", StringComparison.Ordinal);
            if (string.IsNullOrWhiteSpace(path)
                || !path.StartsWith("/", StringComparison.Ordinal)
                || planRootRequested)
                return new
                {
                    success = false,
                    error_code = "scope_plan_fragment_path_invalid",
                    error = "path должен быть конкретным непустым JSON Pointer и не может указывать корень execution_plan."
                };

            JObject planSnapshot;
            int planVersion;
            // The plan must be active and must hold a pending Scope plan, and the caller's ref
            // must equal PendingScopeExecutionPlanRef exactly (ordinal, case-sensitive). On a
            // mismatch both refs are returned so the caller can retry with the expected one.
            lock (this.planSync)
            {
                AIExecutionPlan plan = this.GetActivePlanUnsafe();
                if (plan == null)
                    return new
                    {
                        success = false,
                        error_code = "fragment_unavailable",
                        error = "Активный workflow отсутствует."
                    };
                if (plan.PendingScopeExecutionPlan == null)
                    return new
                    {
                        success = false,
                        error_code = "scope_plan_fragment_unavailable",
                        error = "Pending legacy execution_plan отсутствует; fragment tool доступен только после validation error legacy Scope."
                    };
                if (!string.Equals(executionPlanRef, plan.PendingScopeExecutionPlanRef, StringComparison.Ordinal))
                    return new
                    {
                        success = false,
                        error_code = "scope_execution_plan_ref_mismatch",
                        expected_execution_plan_ref = plan.PendingScopeExecutionPlanRef,
                        received_execution_plan_ref = executionPlanRef,
                        error = "execution_plan_ref не соответствует pending legacy Scope plan."
                    };

                // A deep clone taken inside the lock lets resolution and paging run after the lock
                // is released without touching the live plan. The version is read in the same lock
                // so it matches the snapshot.
                planSnapshot = (JObject)plan.PendingScopeExecutionPlan.DeepClone();
                planVersion = plan.PendingScopeExecutionPlanVersion;
            }

            // Blocks re-reading the whole planned_objects array or a whole item, matched
            // case-insensitively. For example, "/planned_objects" and "/planned_objects/3" are
            // refused.
            bool designFragmentReadRequested =
                string.Equals(path, "/planned_objects", StringComparison.OrdinalIgnoreCase)
                || Regex.IsMatch(path, @"^/planned_objects/\d+$", RegexOptions.IgnoreCase);
            // Also blocks the listed identity and link fields of an item. For example,
            // "/planned_objects/0/name" is refused, while "/planned_objects/0/formula" passes this
            // check because only the exact field names in the pattern are blocked.
            bool wholeContextPatchRequested = Regex.IsMatch(
                path,
                @"^/planned_objects/\d+/(object_ref|object_type|name|formula_ident|action|existing_object_code|parent_ref|parent_existing_object_code)$",
                RegexOptions.IgnoreCase);
            if (designFragmentReadRequested || wholeContextPatchRequested)
                return new
                {
                    success = false,
                    error_code = "design_fragment_collection_read_blocked",
                    error = "После legacy Scope validation нельзя перечитывать весь planned_objects или identity/index-поля. Используй correction_context + patch_index и только узкий недостающий fragment."
                };

            JToken fragment;
            string error;
            // Resolution runs against the cloned snapshot, so a missing path reports the ref and
            // version that were actually searched.
            if (!TryResolveScopeExecutionPlanPointer(planSnapshot, path, out fragment, out error))
                return new
                {
                    success = false,
                    error_code = "scope_plan_fragment_path_not_found",
                    execution_plan_ref = executionPlanRef,
                    execution_plan_version = planVersion,
                    path = path,
                    error = error
                };

            // Only array fragments are paged. With 10 items, offset 3 and limit 5 return items
            // 3..7 and has_more is true (3+5 < 10). With offset 8 the call returns 2 items and
            // has_more is false (8+2 = 10).
            JArray fragmentArray = fragment as JArray;
            if (fragmentArray != null)
            {
                JArray returnedItems = new JArray(
                    fragmentArray
                        .Skip(offset)
                        .Take(limit)
                        .Select(item => item.DeepClone()));
                return new
                {
                    success = true,
                    source = "execution_plan",
                    execution_plan_ref = executionPlanRef,
                    execution_plan_version = planVersion,
                    path = path,
                    offset = offset,
                    limit = limit,
                    returned_items = returnedItems.Count,
                    total_items = fragmentArray.Count,
                    has_more = offset + returnedItems.Count < fragmentArray.Count,
                    fragment = returnedItems
                };
            }

            // A non-array fragment (an object or a scalar) is returned whole, and offset and limit
            // are ignored and not echoed back.
            return new
            {
                success = true,
                source = "execution_plan",
                execution_plan_ref = executionPlanRef,
                execution_plan_version = planVersion,
                path = path,
                fragment = fragment == null ? null : fragment.DeepClone()
            };
        }

        /// <summary>
        /// Walks a slash-separated pointer from root. Each segment after the leading "/" is passed
        /// through DecodeJsonPointerSegment and then applied to the current token: a property name
        /// on an object, a numeric index on an array. For example, "/planned_objects/2/name" yields
        /// the segments planned_objects, 2, name. On failure, value stays null and error holds a
        /// message that quotes the path.
        /// </summary>
        private static bool TryResolveScopeExecutionPlanPointer(
            JToken root,
            string path,
            out JToken value,
            out string error)
        {
            value = null;
            error = null;
            if (root == null)
            {
                error = "Корневой execution_plan отсутствует.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("/", StringComparison.Ordinal))
            {
                error = "Неверный JSON Pointer: " + (path ?? "<null>") + ".";
                return false;
            }

            JToken current = root;
            // Split keeps empty segments, so a trailing slash in "/a/" produces a final empty
            // segment. That segment is looked up as a property named "".
            string[] segments = path
                .Substring(1)
                .Split(new[] { '/' }, StringSplitOptions.None)
                .Select(DecodeJsonPointerSegment)
                .ToArray();
            foreach (string segment in segments)
            {
                JObject currentObject = current as JObject;
                if (currentObject != null)
                {
                    // JObject property lookup is exact-name. A property present with a JSON null
                    // value yields a null-typed token rather than a C# null, so it resolves
                    // successfully; only an absent property fails here.
                    current = currentObject[segment];
                    if (current == null)
                    {
                        error = "JSON Pointer не найден: " + path + ".";
                        return false;
                    }

                    continue;
                }

                JArray currentArray = current as JArray;
                if (currentArray != null)
                {
                    int index;
                    // The index must parse as an int and fall within 0..Count-1. Otherwise
                    // resolution fails instead of throwing on out-of-range access.
                    if (!int.TryParse(segment, out index)
                        || index < 0
                        || index >= currentArray.Count)
                    {
                        error = "JSON Pointer содержит неверный индекс массива: " + path + ".";
                        return false;
                    }

                    current = currentArray[index];
                    continue;
                }

                // Reaching a string, number, bool or null token while segments remain means the
                // pointer goes deeper than the data.
                error = "JSON Pointer проходит через скалярное значение: " + path + ".";
                return false;
            }

            value = current;
            return true;
        }

        /// <summary>
        /// Pages the candidates stored for a registered validation issue, optionally narrowed by a
        /// name_contains text. The issue id must exist in validationIssueQueries; otherwise the
        /// tool refuses and does not fall back to a general search.
        /// </summary>
        private object GetValidationCandidatesFromTool(JObject args, string userRole)
        {
            string issueId = GetRequiredString(args, "issue_id");
            int offset = GetOptionalInteger(args, "offset", 0);
            int limit = GetOptionalInteger(args, "limit", ValidationCandidateInlineLimit);
            string nameContains = GetOptionalString(args, "name_contains");
            // Uses the same clamping as the plan fragment reader: offset is at least 0, and limit
            // runs from 1 to ValidationCandidateInlineLimit.
            if (offset < 0)
                offset = 0;
            if (limit < 1)
                limit = 1;
            if (limit > ValidationCandidateInlineLimit)
                limit = ValidationCandidateInlineLimit;

            AIValidationCandidateQuery query;
            lock (this.planSync)
            {
                if (!this.validationIssueQueries.TryGetValue(issueId, out query)
                    || query == null)
                    return new
                    {
                        success = false,
                        error_code = "validation_issue_not_found",
                        issue_id = issueId,
                        error = "Такой validation issue не зарегистрирован в текущем runtime. Не выполняй общий поиск; повтори исходный validator/tool-call при необходимости."
                    };
                // The stored query is cloned inside the lock, so candidate resolution runs outside
                // it and cannot change the registered entry.
                query = CloneValidationCandidateQuery(query);
            }

            List<AIValidationCandidate> candidates;
            int total;
            // The dictionary_value kind gets its page and total from
            // ResolveDictionaryValueCandidatePage. Sorting is then applied to that page only, not
            // to the whole result set.
            if (string.Equals(query.Kind, "dictionary_value", StringComparison.OrdinalIgnoreCase))
            {
                candidates = ResolveDictionaryValueCandidatePage(
                    query,
                    nameContains,
                    offset,
                    limit,
                    out total);
                candidates = SortValidationCandidates(candidates, null);
            }
            else
            {
                // Every other kind resolves the full filtered list first. total is its full count,
                // and the page is cut from it afterwards.
                List<AIValidationCandidate> filtered = ResolveValidationCandidates(
                    query,
                    null,
                    userRole,
                    nameContains);
                total = filtered.Count;
                candidates = filtered
                    .Skip(offset)
                    .Take(limit)
                    .ToList();
            }

            return new
            {
                success = true,
                issue_id = issueId,
                total = total,
                offset = offset,
                limit = limit,
                has_more = offset + candidates.Count < total,
                candidates = candidates,
                complete_for_processing = total <= ValidationCandidateInlineLimit
                    && offset == 0
                    && candidates.Count == total,
                selection_rule = "Выбирай только из допустимых candidates. Для object_code используй candidate.code; received из исходной ошибки не является фильтром."
            };
        }

        /// <summary>
        /// Keeps only the operations allowed for the active plan's interface role. A null sequence
        /// gives an empty list, and with no active plan every operation is dropped.
        /// </summary>
        private List<AIOperationDescriptor> FilterOperationsForActiveInterface(IEnumerable<AIOperationDescriptor> operations)
        {
            AIExecutionPlan plan;
            lock (this.planSync)
            {
                // The lock covers only fetching the plan reference. The role check afterwards
                // reads that plan outside the lock.
                plan = this.GetActivePlanUnsafe();
            }

            List<AIOperationDescriptor> result = (operations ?? Enumerable.Empty<AIOperationDescriptor>())
                .Where(operation => IsOperationAllowedForInterface(plan, operation))
                .ToList();
            return result;
        }

        /// <summary>
        /// Throws unless the operation is allowed for the interface role of the plan active at the
        /// moment of the call.
        /// </summary>
        private void ValidateOperationForActiveInterface(AIOperationDescriptor operation)
        {
            AIExecutionPlan plan;
            lock (this.planSync)
            {
                plan = this.GetActivePlanUnsafe();
            }

            ValidateOperationForInterface(plan, operation);
        }

        /// <summary>
        /// Throws for a null operation, reported as not found or not available to the user's role.
        /// It also throws for an operation the role rejects. The expected-value text is chosen by
        /// role, and when there is no plan the refused mode is named as Information.
        /// </summary>
        private static void ValidateOperationForInterface(
            AIExecutionPlan plan,
            AIOperationDescriptor operation)
        {
            if (operation == null)
                throw new AIModelOperationValidationException(
                    "operation_code",
                    "операция из живого реестра",
                    null,
                    "Операция не найдена или недоступна текущей роли пользователя.");

            if (!IsOperationAllowedForInterface(plan, operation))
            {
                string expectedDescription =
                    plan != null && plan.InterfaceRole == AIRoleGroup.Administration
                        ? "административная операция"
                        : plan != null && plan.InterfaceRole == AIRoleGroup.Editing
                            ? "операция разработки модели"
                            : "информационный ответ без операций";
                throw new AIModelOperationValidationException(
                    "operation_code",
                    expectedDescription,
                    new JValue(operation.OperationCode),
                    "Операция '" + operation.OperationCode + "' запрещена в режиме интерфейса '"
                    + (plan == null ? AIRoleGroup.Information.ToString() : plan.InterfaceRole.ToString()) + "'.");
            }
        }

        /// <summary>
        /// Administration allows only administrator operations, and Editing allows only
        /// non-administrator ones, so the two sets never overlap. Any other role, a null plan or a
        /// null operation allows nothing.
        /// </summary>
        private static bool IsOperationAllowedForInterface(
            AIExecutionPlan plan,
            AIOperationDescriptor operation)
        {
            if (operation == null || plan == null)
                return false;
            if (plan.InterfaceRole == AIRoleGroup.Administration)
                return operation.IsAdministratorOperation;
            if (plan.InterfaceRole == AIRoleGroup.Editing)
                return !operation.IsAdministratorOperation;
            return false;
        }

        /// <summary>
        /// Applies the same role rule to an already prepared operation, using that operation's own
        /// administrator flag.
        /// </summary>
        private static bool IsPreparedOperationAllowedForInterface(
            AIExecutionPlan plan,
            AIPreparedModelOperation operation)
        {
            if (plan == null || operation == null)
                return false;
            if (plan.InterfaceRole == AIRoleGroup.Administration)
                return operation.IsAdministratorOperation;
            if (plan.InterfaceRole == AIRoleGroup.Editing)
                return !operation.IsAdministratorOperation;
            return false;
        }

        /// <summary>
        /// Applies only to the model_search_objects, model_get_children and model_get_object tools
        /// (names compared case-insensitively). During the scope and design_validation stages, when
        /// a complete initial snapshot exists, the call must carry a snapshot_gap_reason argument.
        /// </summary>
        private void ValidateDesignReadToolUse(string toolName, JObject args)
        {
            if (!string.Equals(toolName, "model_search_objects", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(toolName, "model_get_children", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(toolName, "model_get_object", StringComparison.OrdinalIgnoreCase))
                return;

            lock (this.planSync)
            {
                AIExecutionPlan plan = this.TryGetActivePlanUnsafe();
                AIExecutionStageState stage = plan == null ? null : GetCurrentStageUnsafe(plan);
                // The snapshot counts as complete only when its version is non-blank and is
                // neither "unavailable" nor "not_applicable" in any letter case. In every other
                // case live reads pass without a reason.
                bool hasCompleteSnapshot = plan != null
                    && !string.IsNullOrWhiteSpace(plan.InitialModelSnapshotVersion)
                    && !string.Equals(plan.InitialModelSnapshotVersion, "unavailable", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(plan.InitialModelSnapshotVersion, "not_applicable", StringComparison.OrdinalIgnoreCase);
                bool isStructureTarget =
                    stage != null
                    && (string.Equals(stage.StageId, "scope", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(stage.StageId, "design_validation", StringComparison.OrdinalIgnoreCase));
                if (!hasCompleteSnapshot || !isStructureTarget)
                    return;

                string reason = GetOptionalString(args, "snapshot_gap_reason");
                // Only the presence of a non-blank reason is checked; its content is not
                // inspected.
                if (string.IsNullOrWhiteSpace(reason))
                    throw new AIModelOperationValidationException(
                        "snapshot_gap_reason",
                        "конкретное свойство, отсутствующее в model_tree_snapshot",
                        null,
                        "Начальный model_tree_snapshot уже является полной инвентаризацией дерева. Не выполняй повторный общий поиск или обход ветвей. Для точечного живого чтения укажи, какого именно свойства выбранного объекта нет в snapshot и зачем оно необходимо текущему решению.");
            }
        }

        /// <summary>
        /// Stage-level allow-list applied after catalog membership. A null stage or a blank code is
        /// allowed. general_parameters allows only two version-parameter codes. time_periods is
        /// narrowed to three saved-selection codes only when the time dictionary kind is
        /// system_periods or system_days. Every other case is allowed.
        /// </summary>
        private static bool IsOperationAllowedForCurrentStage(
            AIExecutionPlan plan,
            AIExecutionStageState stage,
            string operationCode)
        {
            if (stage == null || string.IsNullOrWhiteSpace(operationCode))
                return true;
            if (string.Equals(stage.StageId, "general_parameters", StringComparison.OrdinalIgnoreCase))
                return string.Equals(operationCode, "ADMIN_VERSION_PARAMETERS_STRUCTURE_EDIT", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(operationCode, "ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT", StringComparison.OrdinalIgnoreCase);

            if (string.Equals(stage.StageId, "time_periods", StringComparison.OrdinalIgnoreCase))
            {
                // When no time dictionary architecture is found, timeKind stays null and
                // time_periods gets no extra restriction.
                JObject timeConstruction = FindTimeDictionaryArchitecture(plan);
                string timeKind = timeConstruction == null
                    ? null
                    : timeConstruction.Value<string>("dictionary_kind");
                if (string.Equals(timeKind, "system_periods", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(timeKind, "system_days", StringComparison.OrdinalIgnoreCase))
                    return string.Equals(operationCode, "GnAddSavedSelection_8", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(operationCode, "GnEditSavedSelection_8", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(operationCode, "GnDeleteSavedSelection_8", StringComparison.OrdinalIgnoreCase);
            }

            return true;
        }

        /// <summary>
        /// Authorizes an operation code against the current stage. Codes are trimmed and compared
        /// case-insensitively, so " gnaddsavedselection_8" matches a catalog entry
        /// GnAddSavedSelection_8. A missing plan, blank code or missing stage passes. An empty
        /// catalog throws, because the resolver has not produced a shortlist yet.
        /// </summary>
        private static void ValidateOperationInCurrentStageCatalog(AIExecutionPlan plan, string operationCode)
        {
            if (plan == null || string.IsNullOrWhiteSpace(operationCode))
                return;

            AIExecutionStageState stage = GetCurrentStageUnsafe(plan);
            if (stage == null)
                return;
            if (stage.CatalogOperationCodes == null
                || stage.CatalogOperationCodes.Count == 0)
                throw new AIModelOperationValidationException(
                    "operation_catalog",
                    "target-level shortlist общего execute",
                    null,
                    "Для активной execution target еще не выполнен internal operation resolver. Runtime не может авторизовать operation_code до target-level resolution.");

            if (stage.CatalogOperationCodes.Contains(operationCode.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                // The stage boundary is checked only for codes already in the catalog, so a
                // catalog entry can still be refused by the stage contract.
                if (!IsOperationAllowedForCurrentStage(plan, stage, operationCode.Trim()))
                    throw new AIModelOperationValidationException(
                        "operation_code",
                        "операция, разрешенная контрактом текущего этапа",
                        new JValue(operationCode),
                        "Операция присутствует в общем каталоге, но запрещена границей stage_id='"
                        + stage.StageId
                        + "'. Не расширяй разрешения этапа.");
                return;
            }

            // Reached only when the trimmed code is absent from a non-empty catalog.
            throw new AIModelOperationValidationException(
                "operation_code",
                "точный operation_code из operation_catalog текущего этапа",
                new JValue(operationCode),
                "Операция отсутствует в переданном каталоге. Не придумывай и не конструируй operation_code; выбери существующую операцию из operation_catalog либо верни operation_not_found_in_catalog.");
        }

        /// <summary>
        /// Accepts an object id only if it appears in the current stage's snapshot ids or in the
        /// plan's WorkflowKnownObjectIds. Ids are trimmed and compared case-insensitively. A
        /// missing plan, blank id or missing stage passes.
        /// </summary>
        private static void ValidateObjectAvailableForCurrentStage(
            AIExecutionPlan plan,
            string objectId,
            string argumentName)
        {
            if (plan == null || string.IsNullOrWhiteSpace(objectId))
                return;

            AIExecutionStageState stage = GetCurrentStageUnsafe(plan);
            if (stage == null)
                return;
            // An empty stage snapshot throws before any lookup, even when the id is known to the
            // workflow.
            if (stage.SnapshotObjectIds == null || stage.SnapshotObjectIds.Count == 0)
                throw new AIModelOperationValidationException(
                    "model_tree_snapshot",
                    "непустой снимок дерева текущего этапа",
                    null,
                    "Снимок текущего этапа отсутствует. Runtime не может разрешать ссылки на объекты без model_tree_snapshot.");

            string requestedId = objectId.Trim();
            bool exists = stage.SnapshotObjectIds.Contains(requestedId, StringComparer.OrdinalIgnoreCase);
            bool createdInWorkflow = plan.WorkflowKnownObjectIds != null
                && plan.WorkflowKnownObjectIds.Contains(requestedId, StringComparer.OrdinalIgnoreCase);
            if (exists || createdInWorkflow)
                return;

            // The error names the caller's argument, or "object_id" when none is given, and
            // reports the id as it was received, without trimming.
            throw new AIModelOperationValidationException(
                string.IsNullOrWhiteSpace(argumentName) ? "object_id" : argumentName,
                "объект из model_tree_snapshot или подтвержденный объект текущего workflow",
                new JValue(objectId),
                "Объект отсутствует в актуальном snapshot и реестре подтвержденных объектов. Не придумывай идентификатор и не расширяй проект результатом общего поиска; верни object_not_available_in_snapshot_or_design.");
        }

        /// <summary>
        /// True for task_definition, design_structure, design_completion, scope and
        /// design_validation. It is also true for final_validation, but only when the plan's
        /// TaskMode is model_design_only. A null stage gives false.
        /// </summary>
        private static bool IsMutationForbiddenStage(AIExecutionPlan plan, AIExecutionStageState stage)
        {
            if (stage == null)
                return false;
            return string.Equals(stage.StageId, "task_definition", StringComparison.OrdinalIgnoreCase)
                || string.Equals(stage.StageId, "design_structure", StringComparison.OrdinalIgnoreCase)
                || string.Equals(stage.StageId, "design_completion", StringComparison.OrdinalIgnoreCase)
                || string.Equals(stage.StageId, "scope", StringComparison.OrdinalIgnoreCase)
                || string.Equals(stage.StageId, "design_validation", StringComparison.OrdinalIgnoreCase)
                || (string.Equals(stage.StageId, "final_validation", StringComparison.OrdinalIgnoreCase)
                    && plan != null
                    && string.Equals(plan.TaskMode, "model_design_only", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Forwards all arguments to PrepareFromToolInternal with its final flag set to true.
        /// </summary>
        private object PrepareFromTool(JObject args, string userRole, AIModelContext modelContext)
        {
            return this.PrepareFromToolInternal(args, userRole, modelContext, true);
        }

    }
}
