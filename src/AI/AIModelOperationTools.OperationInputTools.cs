/*
 * Implements AI tool handlers that read model data and prepare operation inputs. The measure
 * reader pages through the host's measure list into a compact JSON array and stops with an error
 * if paging fails to advance. The version-parameter reader passes through a host snapshot.
 * ResolveDirectTargetForOperation ties an operation code to one direct target of the active
 * execution plan. GetOperationInputFromTool uses it under planSync, checks the operation against a
 * service target, a parent or an existing object, and pre-fills an argument template from loaded
 * object state. It stores a ticket in operationInputTickets and returns the template with its
 * schema and required-argument lists. The plan, the resolved ids written back into its direct
 * targets and the ticket map are shared state, and every access in this file takes the planSync
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Collects all non-deleted measures as objects with area_code, formula_ident and name,
        /// turning blank strings into JSON null. Host failures and stalled paging return
        /// success=false objects, and anything collected before the failure is dropped. The success
        /// result is a JObject carrying the count and the array.
        /// </summary>
        private object GetAllMeasureIdentifiersFromTool()
        {
            // Page size for each host call. With full pages, 1200 measures are read at offsets 0,
            // 500 and 1000, and the third page reports HasMore=false.
            const int pageSize = 500;
            int offset = 0;
            var values = new JArray();
            // Remembers every offset already requested, so a host that sends paging back to an
            // earlier offset cannot cause an endless loop.
            var seenOffsets = new HashSet<int>();
            while (true)
            {
                // HashSet.Add returns false for an offset that was already requested, which ends
                // the loop with measures_paging_stalled.
                if (!seenOffsets.Add(offset))
                    return new
                    {
                        success = false,
                        error_code = "measures_paging_stalled",
                        error = "Полный список переменных повторил тот же offset."
                    };
                var page = operationHost.GetMeasures(
                    null,
                    null,
                    offset,
                    pageSize,
                    false);
                // A null page and a page with non-blank Error text both map to
                // measures_read_failed, and the host's Error text is returned as it is.
                if (page == null)
                    return new
                    {
                        success = false,
                        error_code = "measures_read_failed",
                        error = "Пустой ответ при чтении переменных модели."
                    };
                if (!string.IsNullOrWhiteSpace(page.Error))
                    return new
                    {
                        success = false,
                        error_code = "measures_read_failed",
                        error = page.Error
                    };
                // A null Values list is treated as empty, so the loop and the Count-based stall
                // checks below work without null checks.
                List<MShModelMeasureInfo> pageValues = page.Values
                    ?? new List<MShModelMeasureInfo>();
                foreach (MShModelMeasureInfo measure in pageValues)
                {
                    // Null and deleted entries are left out of the result but still count toward
                    // the next offset, because nextOffset uses pageValues.Count rather than the
                    // number of values added.
                    if (measure == null || measure.IsDeleted)
                        continue;
                    // Blank and whitespace-only strings become JSON null, so a consumer sees one
                    // form for an absent field instead of a mix of "" and null.
                    values.Add(new JObject
                    {
                        ["area_code"] = string.IsNullOrWhiteSpace(measure.AreaCode)
                            ? JValue.CreateNull()
                            : new JValue(measure.AreaCode),
                        ["formula_ident"] = string.IsNullOrWhiteSpace(measure.MeasureIdnt)
                            ? JValue.CreateNull()
                            : new JValue(measure.MeasureIdnt),
                        ["name"] = string.IsNullOrWhiteSpace(measure.ShortName)
                            ? JValue.CreateNull()
                            : new JValue(measure.ShortName)
                    });
                }
                // HasMore is checked before the empty-page check, so an empty last page with
                // HasMore=false ends normally rather than as a stall.
                if (!page.HasMore)
                    break;
                // A page that claims more data but returns nothing would never advance the offset,
                // so it is reported as a stall.
                if (pageValues.Count == 0)
                    return new
                    {
                        success = false,
                        error_code = "measures_paging_stalled",
                        error = "Полный список переменных сообщает has_more=true, но следующая страница пуста."
                    };
                // The next offset follows the page's own reported Offset plus the number of items
                // returned. Example: page.Offset 500 with 500 items gives 1000, even if some of
                // those items were deleted.
                int nextOffset = page.Offset + pageValues.Count;
                // Catches a page whose reported Offset puts the next request at or before the
                // current one, which the seenOffsets check would only detect one round later.
                if (nextOffset <= offset)
                    return new
                    {
                        success = false,
                        error_code = "measures_paging_stalled",
                        error = "Полный список переменных не продвинул offset."
                    };
                // Only offsets that passed every stall check are requested next.
                offset = nextOffset;
            }
            // Reached only through the HasMore=false break, after all pages were read without
            // error.
            return new JObject
            {
                ["success"] = true,
                ["count"] = values.Count,
                ["values"] = values
            };
        }

        /// <summary>
        /// Returns the host's version-parameter snapshot wrapped with success=true. This method
        /// builds no failure object of its own.
        /// </summary>
        private object GetVersionParametersFromTool(
            JObject args)
        {
            // include_inactive defaults to true when args is null or the key is absent. Example:
            // {} gives true, and {"include_inactive": false} gives false.
            bool includeInactive = args == null || args["include_inactive"] == null
                || args.Value<bool>("include_inactive");
            // version_code is optional and is passed to the host as read.
            string versionCode = GetOptionalString(
                args,
                "version_code");
            AIVersionParametersSnapshot parameters = operationHost
                .GetVersionParameters(includeInactive, versionCode);
            return new
            {
                success = true,
                parameters
            };
        }

        /// <summary>
        /// Picks the direct target id that the operation will run under. It returns the stored
        /// TargetId, with its own casing, or throws a validation exception telling the model what
        /// to pass instead.
        /// </summary>
        private static string ResolveDirectTargetForOperation(
            AIExecutionPlan plan,
            string requestedTargetId,
            string operationCode)
        {
            // A plan without direct targets leaves the requested id unchanged, including null, so
            // non-DIRECT plans skip every check below.
            if (plan == null || plan.DirectTargets == null || plan.DirectTargets.Count == 0)
                return requestedTargetId;
            // Null entries are removed so the lambdas below can read target fields without null
            // checks.
            List<AIDirectExecutionTarget> targets = plan.DirectTargets
                .Where(item => item != null)
                .ToList();
            // An explicitly requested target has to exist in the plan, and the operation has to
            // belong to it.
            if (!string.IsNullOrWhiteSpace(requestedTargetId))
            {
                // Ids are matched case-insensitively, so "a1" selects a target stored as "A1", and
                // "A1" is what gets returned.
                AIDirectExecutionTarget requested = targets.FirstOrDefault(item =>
                    string.Equals(
                        item.TargetId,
                        requestedTargetId,
                        StringComparison.OrdinalIgnoreCase));
                // The error lists every target id in the plan so the caller can pick a valid one.
                if (requested == null)
                    throw new AIModelOperationValidationException(
                        "direct_target_id",
                        "один из target_id текущего DIRECT-запроса: "
                            + string.Join(", ", targets.Select(item => item.TargetId)),
                        new JValue(requestedTargetId),
                        "Указанный direct_target_id отсутствует в текущем execution-router targets[].");
                // An operation belongs to a target if its code appears in the primary codes,
                // equals the name follow-up code, or appears in the additional codes, all compared
                // case-insensitively. Null lists count as empty.
                bool operationBelongsToTarget =
                    (requested.PrimaryOperationCodes ?? new List<string>()).Contains(
                        operationCode,
                        StringComparer.OrdinalIgnoreCase)
                    || string.Equals(
                        requested.NameFollowUpOperationCode,
                        operationCode,
                        StringComparison.OrdinalIgnoreCase)
                    || (requested.AdditionalOperationCodes ?? new List<string>()).Contains(
                        operationCode,
                        StringComparer.OrdinalIgnoreCase);
                // With FullDirectCatalogUnlocked set, a named target accepts any operation code.
                // Otherwise a code outside the target's closure is rejected.
                if (!operationBelongsToTarget && !plan.FullDirectCatalogUnlocked)
                {
                    var mismatch = new AIModelOperationValidationException(
                        "operation_code",
                        "operation_code из implementation-closure target_id="
                            + requested.TargetId,
                        new JValue(operationCode),
                        "execution_target_contract_gap: выбранная операция не входит в runtime "
                            + "closure этой target. Не угадывай другой operation_code и не запускай "
                            + "общий поиск каталога. Используй operation_schemas текущей target; если "
                            + "ни одна схема не покрывает оставшееся requirement, runtime должен "
                            + "расширить closure и повторно передать target state.");
                    // The issue's code, resolution type and instruction are set after construction
                    // so this case is reported as a contract gap. Instruction copies the
                    // exception's Message.
                    mismatch.Issue.Code = "execution_target_contract_gap";
                    mismatch.Issue.ResolutionType = "runtime_contract_gap";
                    mismatch.Issue.Instruction = mismatch.Message;
                    throw mismatch;
                }
                return requested.TargetId;
            }

            // With no target named, candidates are every target whose code sets contain the
            // operation, using the same membership rule as above.
            List<AIDirectExecutionTarget> candidates = targets.Where(target =>
                (target.PrimaryOperationCodes ?? new List<string>()).Contains(
                    operationCode,
                    StringComparer.OrdinalIgnoreCase)
                || string.Equals(
                    target.NameFollowUpOperationCode,
                    operationCode,
                    StringComparison.OrdinalIgnoreCase)
                || (target.AdditionalOperationCodes ?? new List<string>()).Contains(
                    operationCode,
                    StringComparer.OrdinalIgnoreCase)).ToList();
            // Exactly one owner decides the target. Example: with target A owning X and target B
            // owning Y, operation Y resolves to B.
            if (candidates.Count == 1)
                return candidates[0].TargetId;
            // A plan with a single target and an unlocked catalog uses that target even when the
            // operation is not in its lists.
            if (targets.Count == 1 && plan.FullDirectCatalogUnlocked)
                return targets[0].TargetId;
            // Reached with several candidates, or with an unlocked catalog and no single owner.
            // Either way the caller must name direct_target_id.
            if (candidates.Count > 1 || plan.FullDirectCatalogUnlocked)
                throw new AIModelOperationValidationException(
                    "direct_target_id",
                    "target_id конкретной DIRECT-цели",
                    null,
                    "Несколько целей текущего запроса могут использовать выбранный operation_code. "
                        + "Передай direct_target_id из execution-router targets[].");
            // Reached only when no target owns the code and the catalog is locked.
            throw new AIModelOperationValidationException(
                "operation_code",
                "operation_code из shortlist одной из DIRECT-целей",
                new JValue(operationCode),
                "Операция не принадлежит ни одной target текущего DIRECT-запроса. "
                    + "При необходимости сначала вызови model_list_direct_operations.");
        }

        /// <summary>
        /// Builds an operation input ticket. It resolves the direct target and the object or parent
        /// ids, validates the operation against the concrete target, and pre-fills arguments from
        /// the loaded object. Host-level lookups that fail return success=false objects. Argument
        /// and plan violations are thrown as validation exceptions.
        /// </summary>
        private object GetOperationInputFromTool(JObject args, string userRole)
        {
            string operationCode = GetRequiredString(args, "operation_code");
            string directTargetId = GetOptionalString(args, "direct_target_id");
            string requestedExecutionTargetId = GetOptionalString(args, "execution_target_id");
            AIDirectExecutionTarget directTarget = null;
            // Stage-catalog validation and target resolution run against one plan read under the
            // lock. directTarget is a reference into that plan and is only mutated later under the
            // same lock.
            lock (planSync)
            {
                AIExecutionPlan targetPlan = GetActivePlanUnsafe();
                ValidateOperationInCurrentStageCatalog(targetPlan, operationCode);
                directTargetId = ResolveDirectTargetForOperation(
                    targetPlan,
                    directTargetId,
                    operationCode);
                // directTarget stays null when no id was resolved, or when the plan has no direct
                // targets and a requested id was passed through unchanged. In that case object_id
                // and parent_object_id from args are used as given.
                if (!string.IsNullOrWhiteSpace(directTargetId) && targetPlan.DirectTargets != null)
                    directTarget = targetPlan.DirectTargets.FirstOrDefault(item =>
                        item != null
                        && string.Equals(
                            item.TargetId,
                            directTargetId,
                            StringComparison.OrdinalIgnoreCase));
            }
            // The first lookup, without a target, only confirms that the operation exists for this
            // role. Each branch below replaces it with a descriptor tied to the actual target.
            AIOperationDescriptor operation = operationHost.GetOperation(operationCode, null, userRole);
            if (operation == null)
                return new
                {
                    success = false,
                    error_code = "operation_not_available",
                    error = "Операция '" + operationCode + "' не найдена или недоступна текущей роли."
                };
            // Each descriptor that becomes the result passes through
            // ValidateOperationForActiveInterface, here and again after a branch replaces it.
            ValidateOperationForActiveInterface(operation);

            // Create operations are recognised only by the "GnCreate_" code prefix, ignoring case.
            bool isCreateOperation = operationCode.StartsWith(
                "GnCreate_",
                StringComparison.OrdinalIgnoreCase);
            // Ids from args are defaults, and a direct target's resolved ids override them below.
            string objectId = GetOptionalString(args, "object_id");
            string parentObjectId = GetOptionalString(args, "parent_object_id");
            if (directTarget != null)
            {
                // Creates take the target's resolved parent id. Other operations take its resolved
                // object id.
                if (isCreateOperation)
                {
                    if (!string.IsNullOrWhiteSpace(directTarget.ResolvedParentObjectId))
                        parentObjectId = directTarget.ResolvedParentObjectId;
                }
                else
                {
                    // Ids already resolved by an earlier call for this target win over whatever
                    // object_id the caller sent.
                    string resolvedObjectId = directTarget.ResolvedObjectId;
                    if (string.IsNullOrWhiteSpace(resolvedObjectId))
                    {
                        // With no resolved object id, types that use an owner object id and list
                        // UserDictionary or SystemDictionary among their '|'-separated owner types
                        // fall back to the dictionary reference's resolved id. Example:
                        // "UserDictionary | X" splits into two entries, and the trimmed first
                        // entry matches.
                        string ownerTypes = AIScopeObjectTypeCatalog.GetOwnerType(directTarget.ObjectType) ?? string.Empty;
                        bool dictionaryOwner = AIScopeObjectTypeCatalog.UsesOwnerObjectId(directTarget.ObjectType)
                            && ownerTypes.Split('|').Any(item =>
                                string.Equals(item.Trim(), "UserDictionary", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(item.Trim(), "SystemDictionary", StringComparison.OrdinalIgnoreCase));
                        if (dictionaryOwner && directTarget.DictionaryRef != null)
                            resolvedObjectId = directTarget.DictionaryRef.ResolvedObjectId;
                    }
                    // A blank resolved id keeps the object_id from args.
                    if (!string.IsNullOrWhiteSpace(resolvedObjectId))
                        objectId = resolvedObjectId;
                }
            }

            MShGnObjectInfo objectInfo = null;
            MShGnObjectInfo effectivePayloadTarget = null;
            MShGnObjectInfo effectiveParent = null;
            MShOperationTarget requestTarget;
            // When a canonical service target exists, requestTarget is prebuilt. No object is
            // loaded, and the template gets only the values added after the branches, so every
            // schema-based pre-fill below is skipped.
            bool hasCanonicalServiceTarget = TryCreateCanonicalServiceOperationTarget(
                operationCode,
                out requestTarget);
            if (hasCanonicalServiceTarget)
                ValidateCanonicalServiceObjectAlias(operationCode, objectId, requestTarget);
            // Collects the pre-filled arguments. The required-argument lists below are computed
            // against it, so what goes in here decides what is reported missing.
            var argumentTemplate = new JObject();
            if (hasCanonicalServiceTarget)
            {
                // A target in args is parsed only when present, and it is checked against the
                // canonical one.
                ValidateSuppliedCanonicalServiceTarget(
                    operationCode,
                    args["target"] == null ? null : ParseTarget(args),
                    requestTarget);
                // The descriptor is fetched again for the canonical target, because availability
                // can differ from the untargeted lookup.
                operation = operationHost.GetOperation(operationCode, requestTarget, userRole);
                if (operation == null)
                    return new
                    {
                        success = false,
                        error_code = "operation_not_available_for_service_target",
                        error = "Операция '" + operationCode
                            + "' недоступна для канонической служебной цели.",
                        target = requestTarget
                    };
                ValidateOperationForActiveInterface(operation);
            }
            else if (isCreateOperation)
            {
                // Create branch: the target is the related object type with an empty ObjectId and
                // whole-object scope, since the object does not exist yet.
                MShOperationParentPolicy parentPolicy = ParseParentPolicy(operation);
                bool parentRequired = parentPolicy == MShOperationParentPolicy.Required
                    || parentPolicy == MShOperationParentPolicy.RequiredFromPreviousStep;
                requestTarget = new MShOperationTarget
                {
                    ObjectType = operation.RelatedObjectType,
                    ObjectId = string.Empty,
                    Scope = MShOperationTargetScope.WholeObject
                };
                // A required but unknown parent is recorded as an explicit JSON null. The
                // missing-required check treats null as absent, so parentCode is reported back
                // when the schema requires it.
                if (parentRequired && string.IsNullOrWhiteSpace(parentObjectId))
                    argumentTemplate["parentCode"] = JValue.CreateNull();
                // This block and the null placeholder above never both apply, because one needs a
                // blank parentObjectId and the other a non-blank one.
                if (!string.IsNullOrWhiteSpace(parentObjectId))
                {
                    // The parent has to be available to the current stage of the active plan,
                    // which is checked under the lock.
                    lock (planSync) { ValidateObjectAvailableForCurrentStage(GetActivePlanUnsafe(), parentObjectId, "parent_object_id"); }
                    // The parent is loaded with the same arguments the edit branch uses for its
                    // source object.
                    MShGnObjectInfo parentInfo = operationHost.GetObject(parentObjectId, true, true, false, false, 100, false);
                    // objectInfo is set before the null check, so a create reports its requested
                    // parent as source_object.
                    objectInfo = parentInfo;
                    if (parentInfo == null || parentInfo.Object == null)
                        return new
                        {
                            success = false,
                            error_code = "parent_not_found",
                            error = "Родительский объект '" + parentObjectId + "' не найден."
                        };
                    var parentTarget = new MShOperationTarget
                    {
                        ObjectType = parentInfo.Object.ObjectType,
                        ObjectId = parentInfo.Object.ObjectId,
                        Scope = MShOperationTargetScope.WholeObject
                    };
                    // The create has to be listed among the operations the role may run on this
                    // parent, and that listed descriptor replaces the untargeted one.
                    IReadOnlyList<AIOperationDescriptor> parentOperations =
                        operationHost.GetAllowedOperations(parentTarget, userRole);
                    AIOperationDescriptor exposedCreateOperation = parentOperations
                        .FirstOrDefault(item => item != null
                            && string.Equals(
                                item.OperationCode,
                                operationCode,
                                StringComparison.OrdinalIgnoreCase));
                    if (exposedCreateOperation == null)
                        return new
                        {
                            success = false,
                            error_code = "operation_not_allowed_for_parent",
                            error = "Операция '" + operationCode
                                + "' не разрешена для родительского объекта '"
                                + parentObjectId + "'.",
                            parent = parentInfo.Object
                        };
                    ValidateOperationForActiveInterface(exposedCreateOperation);
                    // A listed but disabled operation returns the host's reason, or a generic
                    // message when the reason is null.
                    if (!exposedCreateOperation.IsEnabled)
                        return new
                        {
                            success = false,
                            error_code = "operation_disabled",
                            error = exposedCreateOperation.DisabledReason
                                ?? "Операция временно недоступна для выбранного объекта.",
                            operation = exposedCreateOperation,
                            parent = parentInfo.Object
                        };
                    operation = exposedCreateOperation;
                    // A delegated operation works under another parent. That parent is loaded only
                    // when its id differs, ignoring case, and the already loaded parent is reused
                    // otherwise.
                    string effectiveCreateParentId = exposedCreateOperation.IsDelegatedToParent
                        ? exposedCreateOperation.DelegatedParentObjectId
                        : parentInfo.Object.ObjectId;
                    effectiveParent = string.Equals(
                            effectiveCreateParentId,
                            parentInfo.Object.ObjectId,
                            StringComparison.OrdinalIgnoreCase)
                        ? parentInfo
                        : operationHost.GetObject(
                            effectiveCreateParentId,
                            true,
                            true,
                            false,
                            false,
                            100,
                            false);
                    if (effectiveParent == null || effectiveParent.Object == null)
                        return new
                        {
                            success = false,
                            error_code = "effective_parent_not_found",
                            error = "Фактический родитель операции '"
                                + effectiveCreateParentId + "' не найден."
                        };
                    // parentCode holds the effective parent, which can be the delegated parent
                    // rather than the one the caller named.
                    argumentTemplate["parentCode"] = effectiveParent.Object.ObjectId;
                    // Writes the effective parent back into the shared plan target so later calls
                    // for this target reuse it, under the lock because the plan is shared.
                    if (directTarget != null)
                        lock (planSync)
                        {
                            directTarget.ResolvedParentObjectId = effectiveParent.Object.ObjectId;
                        }
                }
            }
            else
            {
                // Edits, deletes, moves and special operations need an existing object id, and a
                // missing one is thrown instead of returned.
                if (string.IsNullOrWhiteSpace(objectId))
                    throw new AIModelOperationValidationException(
                        "object_id",
                        "код существующего объекта",
                        null,
                        "Для редактирования, удаления, перемещения или специальной операции необходимо передать object_id.");

                // The named object has to be available to the current stage, which is checked
                // under the lock.
                lock (planSync) { ValidateObjectAvailableForCurrentStage(GetActivePlanUnsafe(), objectId, "object_id"); }
                objectInfo = operationHost.GetObject(objectId, true, true, false, false, 100, false);
                if (objectInfo == null || objectInfo.Object == null)
                    return new
                    {
                        success = false,
                        error_code = "object_not_found",
                        error = "Объект '" + objectId + "' не найден."
                    };

                // This first target is the object as named. It is used only to look up allowed
                // operations and is replaced by the effective target further down.
                requestTarget = new MShOperationTarget
                {
                    ObjectType = objectInfo.Object.ObjectType,
                    ObjectId = objectInfo.Object.ObjectId,
                    Scope = MShOperationTargetScope.WholeObject
                };
                IReadOnlyList<AIOperationDescriptor> allowedOperations =
                    operationHost.GetAllowedOperations(requestTarget, userRole);
                AIOperationDescriptor exposedOperation = allowedOperations
                    .FirstOrDefault(item => item != null
                        && string.Equals(
                            item.OperationCode,
                            operationCode,
                            StringComparison.OrdinalIgnoreCase));
                if (exposedOperation == null)
                    return new
                    {
                        success = false,
                        error_code = "operation_not_allowed_for_object",
                        error = "Операция '" + operationCode + "' не разрешена для объекта '"
                            + objectId + "'.",
                        target = requestTarget
                    };
                ValidateOperationForActiveInterface(exposedOperation);
                if (!exposedOperation.IsEnabled)
                    return new
                    {
                        success = false,
                        error_code = "operation_disabled",
                        error = exposedOperation.DisabledReason
                            ?? "Операция временно недоступна для выбранного объекта.",
                        operation = exposedOperation,
                        target = requestTarget
                    };
                operation = exposedOperation;
                // A delegated operation acts on the parent object. Example: running an operation
                // on child C that is delegated to parent P makes P the payload target and its
                // gnCode.
                string effectiveTargetId = exposedOperation.IsDelegatedToParent
                    ? exposedOperation.DelegatedParentObjectId
                    : objectInfo.Object.ObjectId;
                // The effective object is loaded with a different flag set from the source object,
                // because its details feed the template below.
                effectivePayloadTarget = operationHost.GetObject(
                    effectiveTargetId,
                    true,
                    true,
                    true,
                    true,
                    100,
                    true);
                if (effectivePayloadTarget == null || effectivePayloadTarget.Object == null)
                    return new
                    {
                        success = false,
                        error_code = "effective_object_not_found",
                        error = "Фактический объект операции '" + effectiveTargetId + "' не найден."
                    };
                // The object exists but its details failed to load. Pre-filling from partial data
                // is avoided, and the loaded info is returned for diagnosis.
                if (HasObjectLoadError(effectivePayloadTarget))
                    return new
                    {
                        success = false,
                        error_code = "object_details_load_failed",
                        error = effectivePayloadTarget.LoadStatus.ErrorMessage
                            ?? "Не удалось загрузить актуальные данные объекта перед подготовкой операции.",
                        object_info = effectivePayloadTarget
                    };

                // objectId and requestTarget are rebased onto the effective object, so gnCode, the
                // ticket and tool_resolution all refer to the object the operation really changes.
                objectId = effectivePayloadTarget.Object.ObjectId;
                requestTarget = new MShOperationTarget
                {
                    ObjectType = effectivePayloadTarget.Object.ObjectType,
                    ObjectId = effectivePayloadTarget.Object.ObjectId,
                    Scope = MShOperationTargetScope.WholeObject
                };
                // The resolved object id is stored on the shared target, and its parent id too
                // when non-blank, so later calls for this target skip resolution.
                if (directTarget != null)
                {
                    lock (planSync)
                    {
                        directTarget.ResolvedObjectId = effectivePayloadTarget.Object.ObjectId;
                        if (!string.IsNullOrWhiteSpace(effectivePayloadTarget.Object.ParentId))
                            directTarget.ResolvedParentObjectId = effectivePayloadTarget.Object.ParentId;
                    }
                }
                // Pre-fills are chosen by code prefix. Loaded JSON is deep-cloned so edits to the
                // template do not change the loaded object info returned alongside it.
                if (operationCode.StartsWith("GnEditDescription_", StringComparison.OrdinalIgnoreCase))
                {
                    argumentTemplate["objectDescription"] = effectivePayloadTarget.ObjectDescription
                        == null ? new JObject()
                        : effectivePayloadTarget.ObjectDescription.DeepClone();
                }
                else if (operationCode.StartsWith("GnEditProperties_", StringComparison.OrdinalIgnoreCase))
                {
                    // Task-action types get no objectProperties here. The schema-based step below
                    // can put the same properties under taskAction instead.
                    if (!IsTaskActionGnTypeForAi(operation.RelatedGnType))
                        argumentTemplate["objectProperties"] = effectivePayloadTarget.ObjectProperties
                            == null ? new JObject()
                            : effectivePayloadTarget.ObjectProperties.DeepClone();
                }
                else if (operationCode.StartsWith("GnEditDictionaryProperties_", StringComparison.OrdinalIgnoreCase))
                {
                    argumentTemplate["gnCode"] = objectId;
                    // Only the propertyPatch part of the dictionary state is copied, and an empty
                    // object is used when it is absent.
                    JObject dictionaryState = effectivePayloadTarget.Dictionary;
                    argumentTemplate["dictionaryProperties"] =
                        dictionaryState != null && dictionaryState["propertyPatch"] != null
                        ? dictionaryState["propertyPatch"].DeepClone()
                        : new JObject();
                }
                else if (operationCode.StartsWith("GnDelete_", StringComparison.OrdinalIgnoreCase)
                    || operationCode.StartsWith("GnMove_", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(
                        operationCode,
                        MShGnOperationsRegistrar.GetEditValuesOperationCode(),
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(
                        operationCode,
                        MShGnOperationsRegistrar.GetLoadValuesOperationCode(),
                        StringComparison.OrdinalIgnoreCase))
                    argumentTemplate["gnCode"] = objectId;
                // Edit-values starts with replaceAll=false and an empty values array, so by
                // default the caller's values are not sent with replaceAll enabled.
                if (string.Equals(
                    operationCode,
                    MShGnOperationsRegistrar.GetEditValuesOperationCode(),
                    StringComparison.OrdinalIgnoreCase))
                {
                    argumentTemplate["replaceAll"] = false;
                    argumentTemplate["values"] = new JArray();
                }
                if (string.Equals(
                    operationCode,
                    MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode(),
                    StringComparison.OrdinalIgnoreCase))
                {
                    // The empty array is a placeholder. If measureChanges is required, the step
                    // below reports it in required_arguments.
                    argumentTemplate["measureChanges"] = new JArray();
                }
            }

            JObject optionalSchemaProperties;
            // The effective schema is built from the descriptor's schema, and the descriptor's
            // JsonSchema is overwritten with it, so the returned operation carries the same schema
            // as optional_arguments_schema.
            JObject effectiveSchema = BuildEffectiveOperationSchema(operationCode, operation == null
                ? null
                : operation.JsonSchema);
            if (operation != null)
                operation.JsonSchema = effectiveSchema.ToString(Newtonsoft.Json.Formatting.None);
            optionalSchemaProperties = effectiveSchema["properties"] as JObject;
            // Schema-driven backfill runs only for non-create operations with a loaded effective
            // object. Each key is filled only when the schema declares it, ignoring case, and the
            // template still lacks it, so the prefix-based values above win.
            if (!isCreateOperation && optionalSchemaProperties != null
                && effectivePayloadTarget != null)
            {
                if (optionalSchemaProperties.GetValue("gnCode", StringComparison.OrdinalIgnoreCase) != null
                    && argumentTemplate.GetValue("gnCode", StringComparison.OrdinalIgnoreCase) == null)
                    argumentTemplate["gnCode"] = objectId;
                if (optionalSchemaProperties.GetValue("objectDescription", StringComparison.OrdinalIgnoreCase) != null
                    && argumentTemplate.GetValue("objectDescription", StringComparison.OrdinalIgnoreCase) == null
                    && effectivePayloadTarget.ObjectDescription != null)
                    argumentTemplate["objectDescription"] = effectivePayloadTarget.ObjectDescription.DeepClone();
                if (optionalSchemaProperties.GetValue("objectProperties", StringComparison.OrdinalIgnoreCase) != null
                    && argumentTemplate.GetValue("objectProperties", StringComparison.OrdinalIgnoreCase) == null
                    && effectivePayloadTarget.ObjectProperties != null
                    && !IsTaskActionGnTypeForAi(operation.RelatedGnType))
                    argumentTemplate["objectProperties"] = effectivePayloadTarget.ObjectProperties.DeepClone();
                // taskAction is filled from ObjectProperties, the same source objectProperties
                // uses for types that are not task actions.
                if (optionalSchemaProperties.GetValue("taskAction", StringComparison.OrdinalIgnoreCase) != null
                    && argumentTemplate.GetValue("taskAction", StringComparison.OrdinalIgnoreCase) == null
                    && effectivePayloadTarget.ObjectProperties != null)
                    argumentTemplate["taskAction"] = effectivePayloadTarget.ObjectProperties.DeepClone();
                JObject relatedData = effectivePayloadTarget.RelatedData;
                // measCopy comes from the object's related copyProfile when one exists.
                if (optionalSchemaProperties.GetValue("measCopy", StringComparison.OrdinalIgnoreCase) != null
                    && argumentTemplate.GetValue("measCopy", StringComparison.OrdinalIgnoreCase) == null
                    && relatedData != null && relatedData["copyProfile"] != null)
                    argumentTemplate["measCopy"] = relatedData["copyProfile"].DeepClone();
                // selection and gnSelection are both copied from the same related selection, and
                // only when IsStructurallyUsableSelectionTemplate accepts it.
                if (optionalSchemaProperties.GetValue("selection", StringComparison.OrdinalIgnoreCase) != null
                    && argumentTemplate.GetValue("selection", StringComparison.OrdinalIgnoreCase) == null
                    && relatedData != null
                    && IsStructurallyUsableSelectionTemplate(relatedData["selection"]))
                    argumentTemplate["selection"] = relatedData["selection"].DeepClone();
                if (optionalSchemaProperties.GetValue("gnSelection", StringComparison.OrdinalIgnoreCase) != null
                    && argumentTemplate.GetValue("gnSelection", StringComparison.OrdinalIgnoreCase) == null
                    && relatedData != null
                    && IsStructurallyUsableSelectionTemplate(relatedData["selection"]))
                    argumentTemplate["gnSelection"] = relatedData["selection"].DeepClone();
            }

            JArray requiredFields = effectiveSchema["required"] as JArray;
            // The delete impact fingerprint is copied only for delete codes whose schema declares
            // the field, and only when the loaded impact has a non-blank fingerprint.
            if (!isCreateOperation
                && operationCode.StartsWith("GnDelete_", StringComparison.OrdinalIgnoreCase)
                && optionalSchemaProperties != null
                && optionalSchemaProperties.GetValue(
                    "deleteImpactFingerprint",
                    StringComparison.OrdinalIgnoreCase) != null
                && effectivePayloadTarget != null && effectivePayloadTarget.DeleteImpact != null)
            {
                string impactFingerprint = effectivePayloadTarget.DeleteImpact.Value<string>("fingerprint");
                if (!string.IsNullOrWhiteSpace(impactFingerprint))
                    argumentTemplate["deleteImpactFingerprint"] = impactFingerprint;
            }
            // Required names whose template value is absent or JSON null. Example: required
            // ["parentCode","name"] with the null parentCode placeholder lists both.
            List<string> missingRequired = requiredFields == null
                ? new List<string>()
                : requiredFields
                    .Select(token => Convert.ToString(token))
                    .Where(name =>
                    {
                        JToken value = argumentTemplate.GetValue(
                            name,
                            StringComparison.OrdinalIgnoreCase);
                        return value == null || value.Type == JTokenType.Null;
                    })
                    .ToList();
            // Required keys holding an empty array are present, so they are not missing, but they
            // still need caller content and are added here. Example: a required "values" for
            // edit-values appears in required_arguments and not in delegated_required_arguments.
            List<string> effectiveRequired = new List<string>(missingRequired);
            foreach (JProperty property in argumentTemplate.Properties())
            {
                JArray template = property.Value as JArray;
                if (template != null && template.Count == 0
                    && requiredFields != null && requiredFields.Values<string>().Any(name =>
                        string.Equals(name, property.Name, StringComparison.OrdinalIgnoreCase))
                    && !effectiveRequired.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                    effectiveRequired.Add(property.Name);
            }
            // Defaults are added after both lists are built, so they never change which arguments
            // are reported as required.
            AddAreaDisplayedFieldTemplateDefaults(operationCode, argumentTemplate);
            JArray standardHierarchySelections =
                BuildStandardHierarchySelectionTemplates(
                    operationCode,
                    effectivePayloadTarget);
            // The "N" format gives 32 hex digits without hyphens.
            string ticket = Guid.NewGuid().ToString("N");
            // The ticket is tied to the current plan and stage, and it stores deep clones of the
            // target and template, so later changes to the returned objects do not alter the
            // stored ticket.
            lock (planSync)
            {
                AIExecutionPlan currentPlan = GetActivePlanUnsafe();
                AIExecutionStageState currentStage = GetCurrentStageUnsafe(currentPlan);
                operationInputTickets[ticket] = new AIOperationInputTicket
                {
                    Id = ticket,
                    PlanId = currentPlan.Id,
                    StageId = currentStage == null ? null : currentStage.StageId,
                    OperationCode = operation.OperationCode,
                    DirectTargetId = directTargetId,
                    ExecutionTargetId = requestedExecutionTargetId,
                    ExecutionTarget = requestTarget == null ? null : requestTarget.DeepClone(),
                    ArgumentTemplate = (JObject)argumentTemplate.DeepClone(),
                    CreatedAtUtc = DateTime.UtcNow
                };
            }
            // target and execution_target are the same object. parent_policy is parsed only for
            // creates. The saved-selection policy and next_step text depend on
            // IsSavedSelectionOperation. group_execution describes batching limits of 1 to 100
            // items, not atomic.
            return new
            {
                success = true,
                runtime_validation_revision = RuntimeValidationRevision,
                operation_input_id = ticket,
                direct_target_id = directTargetId,
                execution_target_id = requestedExecutionTargetId,
                operation,
                parent_policy = isCreateOperation
                    ? ParseParentPolicy(operation).ToString()
                    : MShOperationParentPolicy.None.ToString(),
                target = requestTarget,
                execution_target = requestTarget,
                arguments_template = argumentTemplate,
                optional_arguments_schema = effectiveSchema,
                standard_hierarchy_selections = standardHierarchySelections,
                conversation_selection_policy = IsSavedSelectionOperation(operationCode)
                    ? new
                    {
                        operation = "ai_create_saved_selection",
                        rule = "ai_selection_rule_constraints",
                        expression = "ai_expression_contract",
                        authority = "expression_contract",
                        source = "MShFilterExpression expression_contract"
                    }
                    : null,
                delegated_required_arguments = missingRequired,
                required_arguments = effectiveRequired,
                tool_resolution = BuildOperationToolArgumentContract(
                    operationCode,
                    isCreateOperation,
                    directTargetId,
                    objectId,
                    parentObjectId,
                    missingRequired),
                group_execution = new
                {
                    group_tool = "model_prepare_operations_group",
                    optional_action = true,
                    minimum_items = 1,
                    maximum_items = 100,
                    same_target_chaining =
                        "same target_id + depends_on(create step) follow-up or target_from_step/parent_from_step",
                    target_from_step_pattern = "${step_id.createdGnCode}",
                    independent_targets_within_package = true,
                    parallel_independent_comms = true,
                    parallel_independent_payloads = true,
                    single_conversation_final_step = true,
                    shared_request_observability = true,
                    atomic = false
                },
                source_object = objectInfo,
                effective_object = effectivePayloadTarget,
                effective_parent = effectiveParent,
                next_step = IsSavedSelectionOperation(operationCode)
                    ? "Подготовь operation-specific arguments строго по json_schema/technical_contract_refs "
                        + "и включи эту операцию в единый model_prepare_operations_group. "
                        + "Для OperationType=EXPRESSION внутренний FltrExpression не восстанавливай по памяти: "
                        + "используй ai_expression_contract. operation_input_id можно переиспользовать как "
                        + "item.operation_input_id, но отдельный model_prepare_operation/model_prepare_operations_batch "
                        + "ИИ не вызывает."
                    : "Подготовь полный native operation-specific payload согласно factual context/schema "
                        + "и включи операцию в единый model_prepare_operations_group. Для существующего объекта "
                        + "используй уже выбранный runtime object_id/ticket без какого-либо package-binding. "
                        + "Если объект создается предыдущим item этого же package, не записывай "
                        + "${step.createdGnCode} в object_id/objCode/gnCode: повторный native follow-up того же "
                        + "semantic target_id runtime свяжет автоматически; для другого target используй "
                        + "target_from_step, для нового родителя parent_from_step. Runtime после успешного create "
                        + "сам получит fresh ticket и подставит technical ids из arguments_template."
            };
        }
    }
}
