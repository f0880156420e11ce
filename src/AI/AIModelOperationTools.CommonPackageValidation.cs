/*
 * Checks a package of native operations, given as JSON items, against the targets of one execution
 * group and against the caller's role. Problems are recorded as coded issues on the returned
 * result instead of being thrown, so one call reports every problem it finds. A first pass checks
 * each item on its own: step and target ids, satisfies_target_ids, whether the operation is
 * allowed, arguments, temp codes, create and object_id rules, the argument schema and a native
 * preflight. A second pass then checks that every tN reference points to an earlier producer and
 * looks for cycles among temp codes. AreCommonExecutionTargetSubjectsCompatible decides whether
 * one operation may also satisfy another target.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using ElveBex.GeneralObjects;
using System.IO.Compression;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Only a missing group or an empty item list stops validation early; every other check
        /// adds an issue and goes on. alreadySatisfiedTargetIds holds target ids already closed by
        /// earlier successful operations, and any item that reuses or re-covers one of them is
        /// reported.
        /// </summary>
        public AICommonExecutionValidationResult ValidateCommonExecutionPackage(
            AIExecutionGroupManifest group,
            JArray sourceItems,
            string userRole,
            ISet<string> alreadySatisfiedTargetIds = null
        )
        {
            var result = new AICommonExecutionValidationResult();
            // Without a group there are no targets to compare against, so nothing else can be
            // checked.
            if (group == null)
            {
                AICommonExecutionRuntime.AddIssue(result, "execution_group_missing", "group", "Execution group отсутствует.");
                return result;
            }

            if (sourceItems == null || sourceItems.Count == 0)
            {
                AICommonExecutionRuntime.AddIssue(result, "package_empty", "items", "Native package должен содержать хотя бы одну операцию.");
                return result;
            }

            // A package with more than 100 items is reported, with 100 as the detail, but its
            // items are still validated.
            if (sourceItems.Count > 100)
                AICommonExecutionRuntime.AddIssue(result, "package_too_large", "items", "В одном package допускается не более 100 операций.", 100);

            // Targets are indexed by TargetId, ignoring case, and null or blank ids are dropped.
            // When ids repeat, the first one wins: "T1" and "t1" become a single key that keeps
            // the first item.
            Dictionary<string, AIExecutionTargetManifestItem> targetsById =
                (group.Targets ?? new List<AIExecutionTargetManifestItem>())
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.TargetId))
                    .GroupBy(item => item.TargetId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(grp => grp.Key, grp => grp.First(), StringComparer.OrdinalIgnoreCase);

            // Maps each step_id to the index of its first item and is used only to detect
            // duplicates.
            var stepIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Maps each validly formatted temp code to the index of its producing item; the second
            // pass reads it to check references.
            var tempProducerIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var tempProducerStepIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Records the first GnCreate item index for each target_id so that a second create on
            // the same target can name the first one.
            var targetCreateItemIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Maps a producer's temp code to the temp codes that its own object_id and arguments
            // refer to; it feeds cycle detection.
            var tempCodeDependencies = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // A non-object entry is stored as null so that index i here always matches items[i] in
            // the second pass.
            var packageItems = new List<JObject>();

            for (int i = 0; i < sourceItems.Count; i++)
            {
                var item = sourceItems[i] as JObject;
                string path = $"items[{i}]";
                if (item == null)
                {
                    AICommonExecutionRuntime.AddIssue(result, "package_item_invalid", path, "Package item должен быть JSON-объектом.");
                    packageItems.Add(null);
                    continue;
                }
                packageItems.Add(item);

                string stepId = GetOptionalString(item, "step_id");
                // When step ids repeat, the first occurrence is kept and each later one is
                // reported.
                if (string.IsNullOrWhiteSpace(stepId))
                    AICommonExecutionRuntime.AddIssue(result, "step_id_required", path + ".step_id", "Не задан step_id.");
                else if (stepIndexes.ContainsKey(stepId))
                    AICommonExecutionRuntime.AddIssue(result, "duplicate_step_id", path + ".step_id", "step_id должен быть уникален внутри package.");
                else
                    stepIndexes[stepId] = i;

                string targetId = GetOptionalString(item, "target_id");
                // target stays null when the id is blank or unknown. The subject-compatibility,
                // allowed-operation, temp-code and create checks below all skip work when it is
                // null. A reused, already-satisfied target keeps its resolved value.
                AIExecutionTargetManifestItem target = null;
                if (string.IsNullOrWhiteSpace(targetId))
                {
                    AICommonExecutionRuntime.AddIssue(result, "target_id_required", path + ".target_id", "Каждая native operation должна ссылаться на execution target_id текущей группы.");
                }
                else if (!targetsById.TryGetValue(targetId, out target))
                {
                    AICommonExecutionRuntime.AddIssue(
                        result,
                        "unknown_target_id",
                        path + ".target_id",
                        "target_id '" + targetId + "' отсутствует в текущей execution-группе.",
                        new JArray(targetsById.Keys)
                    );
                }
                else if (alreadySatisfiedTargetIds != null && alreadySatisfiedTargetIds.Contains(targetId))
                {
                    AICommonExecutionRuntime.AddIssue(
                        result,
                        "already_satisfied_target_reused",
                        path + ".target_id",
                        "target_id '" + targetId + "' уже semantic satisfied успешной operation предыдущего correction-round. Не выполняй повторную mutation; используй remaining unsatisfied target как primary target_id."
                    );
                }

                // A value that is missing or is not an array is reported and treated as an empty
                // array. The loop below and the later per-target operation check then see no
                // entries.
                JArray satisfiesTargetIds = item["satisfies_target_ids"] as JArray;
                if (satisfiesTargetIds == null)
                {
                    AICommonExecutionRuntime.AddIssue(
                        result,
                        "satisfies_target_ids_required",
                        path + ".satisfies_target_ids",
                        "Каждый package item обязан содержать satisfies_target_ids как массив. Используй [] для промежуточной operation, после которой semantic target ещё не завершён."
                    );
                    satisfiesTargetIds = new JArray();
                }
                var satisfiedTargetSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (JToken satisfiedTargetToken in satisfiesTargetIds)
                {
                    // A token that is not a string becomes null and is reported as invalid. A
                    // string token is trimmed before any lookup.
                    string satisfiedTargetId = satisfiedTargetToken != null && satisfiedTargetToken.Type == JTokenType.String
                        ? ((string)satisfiedTargetToken ?? string.Empty).Trim()
                        : null;
                    if (string.IsNullOrWhiteSpace(satisfiedTargetId))
                    {
                        AICommonExecutionRuntime.AddIssue(
                            result,
                            "satisfies_target_id_invalid",
                            path + ".satisfies_target_ids",
                            "Каждый satisfies_target_ids должен быть непустой строкой target_id текущей execution group."
                        );
                        continue;
                    }
                    // A duplicate is reported, but the remaining checks still run for it.
                    if (!satisfiedTargetSeen.Add(satisfiedTargetId))
                    {
                        AICommonExecutionRuntime.AddIssue(
                            result,
                            "duplicate_satisfies_target_id",
                            path + ".satisfies_target_ids",
                            "satisfies_target_ids не должен содержать дубликаты."
                        );
                    }
                    if (alreadySatisfiedTargetIds != null && alreadySatisfiedTargetIds.Contains(satisfiedTargetId))
                    {
                        AICommonExecutionRuntime.AddIssue(
                            result,
                            "already_satisfied_target_covered_again",
                            path + ".satisfies_target_ids",
                            "satisfies_target_id '" + satisfiedTargetId + "' уже semantic satisfied предыдущей successful operation и не должен закрываться повторно."
                        );
                    }
                    // An unknown id is reported with the list of valid keys. Subject compatibility
                    // is checked only when the item's own target was resolved.
                    if (!targetsById.TryGetValue(satisfiedTargetId, out AIExecutionTargetManifestItem satisfiedTarget))
                    {
                        AICommonExecutionRuntime.AddIssue(
                            result,
                            "unknown_satisfies_target_id",
                            path + ".satisfies_target_ids",
                            "satisfies_target_id '" + satisfiedTargetId + "' отсутствует в текущей execution group.",
                            new JArray(targetsById.Keys)
                        );
                    }
                    else if (target != null && !AreCommonExecutionTargetSubjectsCompatible(target, satisfiedTarget))
                    {
                        AICommonExecutionRuntime.AddIssue(
                            result,
                            "satisfies_target_subject_mismatch",
                            path + ".satisfies_target_ids",
                            "Одна native operation может удовлетворять несколько semantic targets только если они изменяют тот же physical/logical subject.",
                            new JArray(target.TargetId, satisfiedTarget.TargetId)
                        );
                    }
                }

                string operationCode = GetOptionalString(item, "operation_code");
                if (string.IsNullOrWhiteSpace(operationCode))
                {
                    AICommonExecutionRuntime.AddIssue(result, "operation_code_required", path + ".operation_code", "Не задан operation_code.");
                }
                else if (target != null)
                {
                    // An unknown target kind is reported against target_id, because the kind comes
                    // from the manifest target and not from the operation.
                    AIExecutionTargetDefinition targetDefinition = AIExecutionTargetCatalog.Get(target.TargetKind);
                    if (targetDefinition == null)
                    {
                        AICommonExecutionRuntime.AddIssue(result, "unknown_target_kind", path + ".target_id", "Для target_id '" + targetId + "' неизвестен target_kind '" + target.TargetKind + "'.");
                    }
                    else
                    {
                        string allowedOperationsReason;
                        // The allowed operation codes depend on both the target and userRole, and
                        // the comparison ignores case.
                        List<string> allowedOperations = GetCommonExecutionAllowedOperationCodes(target, userRole, out allowedOperationsReason);
                        if (!allowedOperations.Contains(operationCode, StringComparer.OrdinalIgnoreCase))
                        {
                            string operationScopeReason = "Операция '" + operationCode + "' запрещена для target_kind '" + target.TargetKind + "' после фильтрации по target_kind_action='" + target.TargetKindAction + "'.";
                            AICommonExecutionRuntime.AddIssue(
                                result,
                                "operation_not_allowed_for_target",
                                path + ".operation_code",
                                operationScopeReason,
                                new JArray(allowedOperations)
                            );
                        }
                    }
                }

                // Beyond the primary target, the same operation code must also be allowed for
                // every target listed in satisfies_target_ids. Ids that are unknown or not strings
                // were reported above and are skipped here.
                if (!string.IsNullOrWhiteSpace(operationCode) && satisfiesTargetIds != null)
                {
                    foreach (string satisfiedTargetId in satisfiesTargetIds
                                 .Where(token => token != null && token.Type == JTokenType.String)
                                 .Select(token => (string)token)
                                 .Where(value => !string.IsNullOrWhiteSpace(value))
                                 .Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        if (!targetsById.TryGetValue(satisfiedTargetId.Trim(), out AIExecutionTargetManifestItem satisfiedTarget)) continue;
                        List<string> satisfiedTargetAllowedOperations = GetCommonExecutionAllowedOperationCodes(
                            satisfiedTarget,
                            userRole,
                            out string satisfiedTargetScopeReason
                        );
                        if (!satisfiedTargetAllowedOperations.Contains(operationCode, StringComparer.OrdinalIgnoreCase))
                        {
                            AICommonExecutionRuntime.AddIssue(
                                result,
                                "operation_not_allowed_for_satisfied_target",
                                path + ".satisfies_target_ids",
                                "Операция '" + operationCode + "' не разрешена контрактом semantic target_id='" + satisfiedTargetId
                                + "' (" + satisfiedTarget.TargetKind + "/" + satisfiedTarget.TargetKindAction + ").",
                                new JArray(satisfiedTargetAllowedOperations)
                            );
                        }
                    }
                }

                // If arguments is missing or is not an object, arguments stays null, and the
                // schema check and preflight below are skipped.
                JObject arguments = item["arguments"] as JObject;
                if (arguments == null)
                    AICommonExecutionRuntime.AddIssue(result, "arguments_required", path + ".arguments", "arguments должен быть JSON-объектом.");

                string tempCode = GetOptionalString(item, "temp_code");
                // The three temp-code checks are independent of each other. The producer is
                // recorded only when the code is well formed and not yet used, so later duplicates
                // keep pointing at the first producer.
                if (!string.IsNullOrWhiteSpace(tempCode))
                {
                    if (!AICommonExecutionRuntime.IsTempCode(tempCode))
                        AICommonExecutionRuntime.AddIssue(result, "temp_code_invalid", path + ".temp_code", "temp_code должен иметь формат t1, t2, ... .");
                    else if (tempProducerIndexes.ContainsKey(tempCode))
                        AICommonExecutionRuntime.AddIssue(result, "duplicate_temp_code", path + ".temp_code", "Один temp_code может иметь только одну create-operation producer.");
                    else
                    {
                        tempProducerIndexes[tempCode] = i;
                        tempProducerStepIds[tempCode] = stepId;
                    }

                    // Only a create operation for a generated object may declare tN. This is
                    // checked even when the code's format is invalid.
                    if (!AICommonExecutionRuntime.IsGnCreateForGeneratedObject(operationCode))
                        AICommonExecutionRuntime.AddIssue(result, "temp_code_non_gn_create", path + ".temp_code", "tN разрешен только для результата GnCreate_<MSHGnTypes>, который возвращает createdGnCode.");
                    if (target != null)
                    {
                        var targetDefinition = AIExecutionTargetCatalog.Get(target.TargetKind);
                        // Only a target kind whose IdentityMode is exactly GN_GENERATED_CODE may
                        // receive tN. An unknown kind was already reported above, so it is not
                        // reported again here.
                        if (targetDefinition != null && !string.Equals(targetDefinition.IdentityMode, "GN_GENERATED_CODE", StringComparison.Ordinal))
                            AICommonExecutionRuntime.AddIssue(result, "temp_code_for_component", path + ".temp_code", "target_kind '" + target.TargetKind + "' не является самостоятельным MSHGnTypes и не может получать tN.");
                    }
                }

                if (!string.IsNullOrWhiteSpace(operationCode))
                {
                    bool isCanonicalServiceOperation = TryCreateCanonicalServiceOperationTarget(operationCode, out MShOperationTarget canonicalServiceTarget);
                    bool isSetOperation = string.Equals(operationCode, "ADMIN_DICTIONARY_VALUES_LOAD_SAVE", StringComparison.OrdinalIgnoreCase);
                    bool isCreateOperation = AICommonExecutionRuntime.IsGnCreateForGeneratedObject(operationCode);
                    // Each target_id may have at most one GnCreate producer. For example, if
                    // items[2] and items[5] both create on the same target, items[5] is reported
                    // with the detail "items[2]".
                    if (isCreateOperation && target != null && !string.IsNullOrWhiteSpace(targetId))
                    {
                        if (targetCreateItemIndexes.TryGetValue(targetId, out int previousCreateIndex))
                        {
                            AICommonExecutionRuntime.AddIssue(
                                result,
                                "duplicate_target_create",
                                path + ".target_id",
                                "Один execution target_id не может иметь две GnCreate_* producer-операции. Для двух самостоятельных Gn-объектов нужны два manifest targets.",
                                new JArray("items[" + previousCreateIndex + "]")
                            );
                        }
                        else
                        {
                            targetCreateItemIndexes[targetId] = i;
                        }
                    }

                    string rawObjectId = GetOptionalString(item, "object_id");
                    // object_id is required unless the operation is a create. For a non-create
                    // operation, it is required when the operation is not a canonical service
                    // operation, or when it is ADMIN_DICTIONARY_VALUES_LOAD_SAVE. So a canonical
                    // service operation other than that one may omit it, and a create never needs
                    // it.
                    if ((isCreateOperation ? false : (!isCanonicalServiceOperation || isSetOperation)) && string.IsNullOrWhiteSpace(rawObjectId))
                        AICommonExecutionRuntime.AddIssue(result, "object_id_required", path + ".object_id", "Для native operation над существующим объектом или component/list slice укажи physical object_id изменяемого объекта. Runtime не выводит другую semantic identity из скрытых связей.");
                    // A create must not carry an object_id; later items refer to the created
                    // object through its temp_code.
                    if (isCreateOperation && !string.IsNullOrWhiteSpace(rawObjectId))
                        AICommonExecutionRuntime.AddIssue(result, "create_object_id_forbidden", path + ".object_id", "GnCreate_* не принимает будущий object_id. Если код нужен следующим items, объяви temp_code=tN и используй tN в их arguments/object_id.");
                    string manifestPhysicalObjectId = GetDeclaredManifestPhysicalObjectId(target);
                    // Uses the same need-an-object_id condition as above. It compares only when
                    // both the manifest id and object_id are non-blank, and it ignores case, so
                    // "ABC" and "abc" match.
                    if ((isCreateOperation ? false : (!isCanonicalServiceOperation || isSetOperation)) && !string.IsNullOrWhiteSpace(manifestPhysicalObjectId)
                        && !string.IsNullOrWhiteSpace(rawObjectId)
                        && !string.Equals(manifestPhysicalObjectId, rawObjectId, StringComparison.OrdinalIgnoreCase))
                    {
                        AICommonExecutionRuntime.AddIssue(
                            result,
                            "manifest_physical_identity_mismatch",
                            path + ".object_id",
                            "Manifest уже зафиксировал factual physical target ID '" + manifestPhysicalObjectId + "'. Common package не может заменить его другим object_id '" + rawObjectId + "'.",
                            manifestPhysicalObjectId
                        );
                    }

                    // The descriptor is looked up with userRole, so an operation hidden from this
                    // role is reported the same way as an unregistered one.
                    AIOperationDescriptor descriptor = operationHost.GetOperation(operationCode, null, userRole);
                    if (descriptor == null)
                    {
                        AICommonExecutionRuntime.AddIssue(result, "operation_unavailable", path + ".operation_code", "Операция '" + operationCode + "' не зарегистрирована либо недоступна текущей технической роли.");
                    }
                    else if (arguments != null)
                    {
                        // The descriptor schema is first widened into an effective schema and then
                        // adapted to the target. Schema issues are reported under path.arguments.
                        JObject effectiveSchema = BuildEffectiveOperationSchema(operationCode, descriptor.JsonSchema);
                        JObject aiSchema = BuildCommonExecutionAiSchema(operationCode, effectiveSchema, target);
                        CollectCommonJsonSchemaIssues(arguments, aiSchema, path + ".arguments", result);
                        // The preflight payload holds clones of object_id and arguments, used only
                        // to search for temp codes.
                        JArray preflightPayloadItems = new JArray();
                        if (!string.IsNullOrWhiteSpace(rawObjectId)) preflightPayloadItems.Add(new JValue(rawObjectId));
                        preflightPayloadItems.Add(arguments.DeepClone());
                        bool hasUnresolvedArgumentTemp = AICommonExecutionRuntime.CollectTempCodes(preflightPayloadItems).Count > 0;
                        // If a tN appears anywhere in object_id or arguments, the preflight is
                        // skipped, because that code has no real value until its producer runs.
                        if (!hasUnresolvedArgumentTemp)
                        {
                            try
                            {
                                // Preflight builds the native target, places object_id into a
                                // cloned copy of arguments, and calls Prepare with compact JSON.
                                // Any exception is recorded as native_preflight_failed, so the
                                // loop moves on to the next item.
                                MShOperationTarget nativeTarget = BuildCommonExecutionNativeTarget(operationCode, rawObjectId);
                                JObject preflightArguments = ApplyCommonExecutionObjectIdToNativeArguments(operationCode, rawObjectId, (JObject)arguments.DeepClone(), userRole, target);
                                operationHost.Prepare(operationCode, nativeTarget, preflightArguments.ToString(Newtonsoft.Json.Formatting.None), userRole);
                            }
                            catch (Exception ex)
                            {
                                AICommonExecutionRuntime.AddIssue(result, "native_preflight_failed", path, AIExceptionFormatter.GetDetailedMessage(ex));
                            }
                        }
                    }
                }
            }

            // References are checked in a second pass because a producer may appear after the item
            // that uses it; tempProducerIndexes has to be complete first.
            for (int i = 0; i < packageItems.Count; i++)
            {
                JObject item = packageItems[i];
                if (item == null) continue;
                string path = "items[" + i + "]";
                var referenceScope = new JArray();
                // Temp-code references are collected only from object_id and arguments, not from
                // temp_code or any other field.
                if (item["object_id"] != null) referenceScope.Add(item["object_id"].DeepClone());
                if (item["arguments"] != null) referenceScope.Add(item["arguments"].DeepClone());
                List<string> tempCodes = AICommonExecutionRuntime.CollectTempCodes(referenceScope);
                string itemTempCode = GetOptionalString(item, "temp_code");
                // If several items declare the same temp code, the last one's dependencies
                // overwrite the earlier ones in this map.
                if (!string.IsNullOrWhiteSpace(itemTempCode)) tempCodeDependencies[itemTempCode] = tempCodes.ToList();
                foreach (string tempCode in tempCodes)
                {
                    if (!tempProducerIndexes.TryGetValue(tempCode, out int producerIndex))
                    {
                        AICommonExecutionRuntime.AddIssue(result, "temp_code_producer_missing", path, "В package используется '" + tempCode + "', но нет GnCreate producer с temp_code='" + tempCode + "'.");
                        continue;
                    }
                    // The producer must come strictly before the user. For example, if items[1]
                    // uses t1 produced by items[3], the issue gets the detail "producer_index=3".
                    // An item that refers to its own temp code is also reported, because then the
                    // two indexes are equal.
                    if (producerIndex >= i)
                        AICommonExecutionRuntime.AddIssue(result, "temp_code_forward_reference", path, "Временный код '" + tempCode + "' используется до успешного выполнения его producer. Runtime не переупорядочивает package.", "producer_index=" + producerIndex);
                }
            }

            // Each cycle is reported once with its codes joined by " -> ". For example, a cycle
            // list [t1, t2, t1] reads "t1 -> t2 -> t1".
            foreach (List<string> cycle in FindCommonTempCodeCycles(tempCodeDependencies))
                AICommonExecutionRuntime.AddIssue(result, "temp_code_cycle", "items", "Обнаружена циклическая зависимость временных Gn-кодов: " + string.Join(" -> ", cycle) + ".", new JArray(cycle));
            // The result is returned whether or not issues were added; the caller decides what the
            // issues mean.
            return result;
        }
        /// <summary>
        /// Decides whether an operation on primary may also close covered. A null on either side is
        /// incompatible, and equal TargetIds are always compatible. Otherwise the first field
        /// present on both sides decides, tried in order: ObjectId, then FormulaIdent, then Name.
        /// Values are compared trimmed and ignoring case, so ObjectId "A1" and " a1 " match. If no
        /// field is present on both sides, the targets count as compatible.
        /// </summary>
        private static bool AreCommonExecutionTargetSubjectsCompatible(
            AIExecutionTargetManifestItem primary,
            AIExecutionTargetManifestItem covered)
        {
            if (primary == null || covered == null) return false;
            if (string.Equals(primary.TargetId, covered.TargetId, StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrWhiteSpace(primary.ObjectId) && !string.IsNullOrWhiteSpace(covered.ObjectId))
                return string.Equals(primary.ObjectId.Trim(), covered.ObjectId.Trim(), StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(primary.FormulaIdent) && !string.IsNullOrWhiteSpace(covered.FormulaIdent))
                return string.Equals(primary.FormulaIdent.Trim(), covered.FormulaIdent.Trim(), StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(primary.Name) && !string.IsNullOrWhiteSpace(covered.Name))
                return string.Equals(primary.Name.Trim(), covered.Name.Trim(), StringComparison.OrdinalIgnoreCase);
            return true;
        }
    }
}
