/*
 * Tracks which model objects need checking after a mutation, pins service operations to targets
 * chosen by operation code, and tidies execution-plan JSON. After a mutation,
 * RegisterMutationVerificationRequirements gathers the affected ids. It adds them to the plan's
 * known-id list and to the plan and stage pending-verification lists. ExtractVerifiedObjectIds
 * gathers the ids a read tool's arguments and response touched, with ADMIN_VERSIONS as a shared
 * marker for version parameters. The validation methods reject supplied ids or types that disagree
 * with the canonical service target. The normalization methods rewrite the plan JSON in place and
 * record each change once as a notice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ElveBex.GeneralObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
public sealed partial class AIModelOperationTools
{
        /// <summary>
        /// Builds a case-insensitive set of ids touched by one read-tool call. It takes values from
        /// a fixed list of argument names, values at fixed JSON paths in the serialized response,
        /// and the ADMIN_VERSIONS marker for model_get_version_parameters. "Obj1" and "obj1" count
        /// as a single entry.
        /// </summary>
        private static HashSet<string> ExtractVerifiedObjectIds(string toolName, JObject args, object response)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only string and integer tokens are kept, so an integer 42 becomes "42". Missing
            // tokens, JSON nulls, objects, arrays, booleans and floats are ignored. Blank strings
            // are dropped, and other strings are trimmed before they are added.
            Action<JToken> addToken = token =>
            {
                if (token == null || token.Type == JTokenType.Null) return;
                string value = token.Type == JTokenType.String || token.Type == JTokenType.Integer
                    ? Convert.ToString(((JValue)token).Value)
                    : null;
                if (!string.IsNullOrWhiteSpace(value)) result.Add(value.Trim());
            };

            if (args != null)
            {
                // The case-insensitive GetValue also matches keys such as "Object_ID". A missing
                // key yields null, which addToken skips.
                addToken(args.GetValue("object_id", StringComparison.OrdinalIgnoreCase));
                addToken(args.GetValue("parent_object_id", StringComparison.OrdinalIgnoreCase));
                addToken(args.GetValue("parent_code", StringComparison.OrdinalIgnoreCase));
                addToken(args.GetValue("dictionary_code", StringComparison.OrdinalIgnoreCase));
                addToken(args.GetValue("area_code", StringComparison.OrdinalIgnoreCase));
                addToken(args.GetValue("area_identifier", StringComparison.OrdinalIgnoreCase));
                addToken(args.GetValue("version_code", StringComparison.OrdinalIgnoreCase));
            }

            JObject root = null;
            // JObject.FromObject throws when the response does not serialize to a JSON object, for
            // example a bare array or string. In that case only the argument ids gathered above
            // are returned.
            try
            {
                root = response == null ? null : JObject.FromObject(response);
            }
            catch
            {
                root = null;
            }
            if (root == null) return result;
            // Paths expected to hold one value. SelectToken with errorWhenNoMatch false returns
            // null for an absent path, so missing sections are skipped rather than thrown.
            string[] objectIdPaths =
            {
                "object_info.Object.ObjectId",
                "object_info.Parent.ObjectId",
                "Object.ObjectId",
                "Parent.ObjectId",
                "page.DictionaryCode",
                "Dictionary.gnCode",
                "object_info.Dictionary.gnCode",
                "snapshot.ObjectId",
                "context.SelectedObjectId"
            };
            foreach (string path in objectIdPaths) addToken(root.SelectToken(path, false));
            // Each [*] wildcard fans out over every array element, so every ancestor, child,
            // attribute and hierarchy code found is added.
            string[] attributePaths =
            {
                "object_info.Ancestors[*].ObjectId",
                "object_info.Children[*].ObjectId",
                "Ancestors[*].ObjectId",
                "Children[*].ObjectId",
                "object_info.Dictionary.attributes[*].objCode",
                "object_info.Dictionary.hierarchies[*].objCode",
                "Dictionary.attributes[*].objCode",
                "Dictionary.hierarchies[*].objCode",
                "page.Structure.attributes[*].objCode",
                "page.Structure.hierarchies[*].objCode"
            };
            foreach (string path in attributePaths)
            {
                foreach (JToken token in root.SelectTokens(path)) addToken(token);
            }
            // Adds the same ADMIN_VERSIONS marker that RegisterMutationVerificationRequirements
            // records for version-parameter operations, so the two id sets share that value.
            if (string.Equals(toolName, "model_get_version_parameters", StringComparison.OrdinalIgnoreCase))
                result.Add("ADMIN_VERSIONS");
            return result;
        }
        /// <summary>
        /// Records the ids a completed mutation affected in three places: WorkflowKnownObjectIds,
        /// the plan's pending-verification list, and, when a stage is given, the stage's list.
        /// Sources are the target ObjectId, four argument keys, and the created, edited and deleted
        /// codes of the parsed execution result. Each id is added at most once per list, ignoring
        /// case, so repeated calls for the same operation add nothing new.
        /// </summary>
        private static void RegisterMutationVerificationRequirements(
            AIExecutionPlan plan,
            AIExecutionStageState stage,
            AIPreparedModelOperation operation,
            JObject operationArguments)
        {
            if (plan == null || operation == null) return;
            // Plans that carry a non-empty DirectTargets list return before any list is created,
            // so no verification is queued for them.
            if (plan.DirectTargets != null && plan.DirectTargets.Count > 0) return;
            // The pending lists are created here so the loop below can add without null checks.
            // The stage list is created only when a stage exists.
            if (plan.PendingVerificationObjectIds == null)
                plan.PendingVerificationObjectIds = new List<string>();
            if (stage != null && stage.PendingVerificationObjectIds == null)
                stage.PendingVerificationObjectIds = new List<string>();
            var affected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> addValue = value => { if (!string.IsNullOrWhiteSpace(value)) affected.Add(value.Trim()); };
            addValue(operation.Target == null ? null : operation.Target.ObjectId);
            if (operationArguments != null)
            {
                // The argument keys here are camelCase, unlike the snake_case read-tool argument
                // names in ExtractVerifiedObjectIds.
                addValue(GetOptionalStrictString(operationArguments, "gnCode"));
                addValue(GetOptionalStrictString(operationArguments, "parentCode"));
                addValue(GetOptionalStrictString(operationArguments, "objectId"));
                addValue(GetOptionalStrictString(operationArguments, "versionCode"));
            }
            // The execution result is parsed only when present, and the code continues when
            // ParseOutput returns null.
            JObject executionResult = operation.ExecutionResult == null ? null : ParseOutput(operation.ExecutionResult);
            if (executionResult != null)
            {
                addValue(GetOptionalStrictString(executionResult, "createdGnCode"));
                addValue(GetOptionalStrictString(executionResult, "editedGnCode"));
                addValue(GetOptionalStrictString(executionResult, "deletedGnCode"));
            }
            // Any version-parameters operation code, or any target typed ADMIN_VERSIONS, always
            // ends with ADMIN_VERSIONS in the affected set.
            if (IsVersionParametersOperation(operation.OperationCode) ||
                string.Equals(operation.Target == null ? null : operation.Target.ObjectType, "ADMIN_VERSIONS", StringComparison.OrdinalIgnoreCase))
            {
                // For the structure-edit and development-edit codes, the alias ids Versions,
                // DevelopmentVersion and ADMIN_VERSION are removed so only ADMIN_VERSIONS stays
                // pending. Example: target id "Versions" with
                // ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT yields {ADMIN_VERSIONS}. With
                // ADMIN_VERSION_PARAMETERS_EDIT it yields {Versions, ADMIN_VERSIONS}.
                if (IsDevelopmentImmediateVersionParametersOperation(operation.OperationCode))
                {
                    affected.Remove("Versions");
                    affected.Remove("DevelopmentVersion");
                    affected.Remove("ADMIN_VERSION");
                }
                affected.Add("ADMIN_VERSIONS");
            }
            else if (operation.IsAdministratorOperation && affected.Count == 0)
            {
                // An administrator operation that produced no ids from any source falls back to
                // ADMIN_VERSIONS, so at least one entry is queued for it.
                affected.Add("ADMIN_VERSIONS");
            }
            // List.Contains with a comparer scans linearly. Together with the set above, this
            // keeps every list free of case-insensitive duplicates across calls.
            foreach (string id in affected)
            {
                // WorkflowKnownObjectIds is created only inside the loop, so it stays null when
                // nothing was affected.
                if (plan.WorkflowKnownObjectIds == null)
                    plan.WorkflowKnownObjectIds = new List<string>();
                if (!plan.WorkflowKnownObjectIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                    plan.WorkflowKnownObjectIds.Add(id);
                if (!plan.PendingVerificationObjectIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                    plan.PendingVerificationObjectIds.Add(id);
                if (stage != null &&
                    !stage.PendingVerificationObjectIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    stage.PendingVerificationObjectIds.Add(id);
                }
            }
        }
        /// <summary>
        /// True for two of the three codes accepted by IsVersionParametersOperation;
        /// ADMIN_VERSION_PARAMETERS_EDIT is excluded. A null code returns false.
        /// </summary>
        private static bool IsDevelopmentImmediateVersionParametersOperation(string operationCode)
        {
            return string.Equals(operationCode, "ADMIN_VERSION_PARAMETERS_STRUCTURE_EDIT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(operationCode, "ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The same three codes that TryCreateCanonicalServiceOperationTarget maps to a versions
        /// target. Comparison ignores case.
        /// </summary>
        private static bool IsVersionParametersOperation(string operationCode)
        {
            return string.Equals(operationCode, "ADMIN_VERSION_PARAMETERS_STRUCTURE_EDIT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(operationCode, "ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(operationCode, "ADMIN_VERSION_PARAMETERS_EDIT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Каноническая цель служебной операции. Цель определяется только по operation_code;
        /// модель и данные AI не могут выбрать ObjectType.
        /// </summary>
        private static bool TryCreateCanonicalServiceOperationTarget(string operationCode, out MShOperationTarget target)
        {
            // Cleared first, so every false return leaves target null.
            target = null;
            // Maps each of the three version codes to a kind. For example,
            // ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT becomes
            // CreateVersionsTarget("DevelopmentVersionParameters").
            string versionTargetKind = null;
            if (string.Equals(operationCode, "ADMIN_VERSION_PARAMETERS_STRUCTURE_EDIT", StringComparison.OrdinalIgnoreCase))
                versionTargetKind = "VersionParametersStructure";
            else if (string.Equals(operationCode, "ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT", StringComparison.OrdinalIgnoreCase))
                versionTargetKind = "DevelopmentVersionParameters";
            else if (string.Equals(operationCode, "ADMIN_VERSION_PARAMETERS_EDIT", StringComparison.OrdinalIgnoreCase))
                versionTargetKind = "CurrentVersionParameters";
            // The dictionary-load and task-run codes share no value with the version codes, so
            // checking them after the kind lookup does not change the outcome.
            if (string.Equals(operationCode, "ADMIN_DICTIONARY_VALUES_LOAD_SAVE", StringComparison.OrdinalIgnoreCase))
            {
                target = MShAdminOperationsRegistrar.CreateDictionariesTarget("DictionaryValuesLoad");
                return true;
            }
            if (string.Equals(operationCode, "ADMIN_TASK_RUN", StringComparison.OrdinalIgnoreCase))
            {
                target = MShAdminOperationsRegistrar.CreateTasksTarget("TaskRun");
                return true;
            }
            // Any other code, including null, has no canonical service target.
            if (versionTargetKind == null) return false;
            target = MShAdminOperationsRegistrar.CreateVersionsTarget(versionTargetKind);
            return true;
        }

        /// <summary>
        /// Accepts a blank objectId, or one equal to the canonical target's ObjectId or ObjectType
        /// ignoring case and surrounding spaces. For the development-edit code it also accepts
        /// "DevelopmentVersion". Anything else throws a validation exception on the object_id
        /// field.
        /// </summary>
        private static void ValidateCanonicalServiceObjectAlias(
            string operationCode,
            string objectId,
            MShOperationTarget canonicalTarget)
        {
            // An absent id passes because the application, not the caller, fixes the target.
            if (string.IsNullOrWhiteSpace(objectId)) return;
            string suppliedId = objectId.Trim();
            // With a null canonicalTarget both comparisons are against null and fail for any
            // non-blank id, so only the DevelopmentVersion alias can pass.
            bool allowedAlias = string.Equals(suppliedId, canonicalTarget == null ? null : canonicalTarget.ObjectId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(suppliedId, canonicalTarget == null ? null : canonicalTarget.ObjectType, StringComparison.OrdinalIgnoreCase)
                // Исторический входной алиас шага Реквизиты в текущей версии.
                || (string.Equals(operationCode, "ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(suppliedId, "DevelopmentVersion", StringComparison.OrdinalIgnoreCase));
            if (allowedAlias) return;
            // Builds the expected text for the message as "ObjectId/ObjectType", or a generic
            // phrase when there is no canonical target.
            string expected = canonicalTarget == null ? "каноническая служебная цель" : canonicalTarget.ObjectId + "/" + canonicalTarget.ObjectType;
            // The exception carries the field name, the expected description, the untrimmed
            // supplied value, and an instruction telling the model the target comes from
            // operation_code.
            throw new AIModelOperationValidationException(
                "object_id",
                "поле отсутствует либо содержит канонический алиас " + expected,
                new JValue(objectId),
                "Для этой служебной операции execution_target определяется приложением по operation_code. Не выбирай объект дерева и не конструируй служебную цель вручную.");
        }

        /// <summary>
        /// Checks a whole supplied target. A null target passes. The id is checked by the alias
        /// rules first, then any non-blank ObjectType must equal the canonical type, ignoring case.
        /// </summary>
        private static void ValidateSuppliedCanonicalServiceTarget(
            string operationCode,
            MShOperationTarget suppliedTarget,
            MShOperationTarget canonicalTarget)
        {
            if (suppliedTarget == null) return;
            ValidateCanonicalServiceObjectAlias(operationCode, suppliedTarget.ObjectId, canonicalTarget);
            // A blank ObjectType counts as not supplied and is not compared.
            if (!string.IsNullOrWhiteSpace(suppliedTarget.ObjectType) &&
                !string.Equals(suppliedTarget.ObjectType, canonicalTarget.ObjectType, StringComparison.OrdinalIgnoreCase))
            {
                throw new AIModelOperationValidationException(
                    "target.objectType",
                    canonicalTarget.ObjectType,
                    new JValue(suppliedTarget.ObjectType),
                    "Для служебной операции objectType задается приложением и не может быть изменен моделью.");
            }
        }

        /// <summary>
        /// True only for the three fixed type/id pairs, each matched ignoring case. A mixed pair
        /// such as ADMIN_TASKS with id "Versions" is false.
        /// </summary>
        private static bool IsCanonicalServiceTarget(MShOperationTarget target)
        {
            return target != null && (
                (string.Equals(target.ObjectType, "ADMIN_VERSIONS", StringComparison.OrdinalIgnoreCase) &&
                 string.Equals(target.ObjectId, "Versions", StringComparison.OrdinalIgnoreCase))
                || (string.Equals(target.ObjectType, "ADMIN_TASKS", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(target.ObjectId, "Tasks", StringComparison.OrdinalIgnoreCase))
                || (string.Equals(target.ObjectType, "ADMIN_DICTIONARIES", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(target.ObjectId, "Dictionaries", StringComparison.OrdinalIgnoreCase)));
        }
        /// <summary>
        /// Read tools whose calls count as verification reads. Unlike the detailed list below, it
        /// includes model_get_context and model_search_objects.
        /// </summary>
        private static bool IsModelVerificationReadTool(string toolName)
        {
            return string.Equals(toolName, "model_get_context", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "model_search_objects", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "model_get_object", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "model_get_children", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "model_get_dictionary_values", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "model_get_measures", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "model_get_all_measure_identifiers", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "model_get_version_parameters", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Identical to the list above except that model_get_context and model_search_objects are
        /// left out.
        /// </summary>
        private static bool IsDetailedModelVerificationReadTool(string toolName)
        {
            return string.Equals(toolName, "model_get_object", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "model_get_children", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "model_get_dictionary_values", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "model_get_measures", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "model_get_all_measure_identifiers", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "model_get_version_parameters", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// True only when model_get_object was called with a non-blank object_id and the response
        /// is not an explicit success but carries error_code object_not_found. Such a lookup counts
        /// as evidence that a deleted object is gone.
        /// </summary>
        private static bool IsDeletedObjectAbsenceVerification(string toolName, JObject args, object response)
        {
            if (!string.Equals(toolName, "model_get_object", StringComparison.OrdinalIgnoreCase) ||
                args == null ||
                string.IsNullOrWhiteSpace(GetOptionalString(args, "object_id")) ||
                response == null)
            {
                return false;
            }
            try
            {
                JObject root = JObject.FromObject(response);
                JToken success = root.GetValue("success", StringComparison.OrdinalIgnoreCase);
                // An explicit boolean true for success means the object was found. A missing or
                // non-boolean success falls through to the error-code check.
                if (success != null && success.Type == JTokenType.Boolean && success.Value<bool>())
                    return false;
                // A missing error_code gives an empty string, which does not match.
                string errorCode = Convert.ToString(root.GetValue("error_code", StringComparison.OrdinalIgnoreCase));
                return string.Equals(errorCode, "object_not_found", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A response that cannot be serialized to a JSON object is never treated as an
                // absence verification.
                return false;
            }
        }
        /// <summary>
        /// Success requires a boolean token equal to true. A string "true", a missing field, or an
        /// unserializable response all count as failure.
        /// </summary>
        private static bool IsSuccessfulToolResponse(object response)
        {
            if (response == null) return false;
            try
            {
                JObject root = JObject.FromObject(response);
                JToken success = root.GetValue("success", StringComparison.OrdinalIgnoreCase);
                return success != null && success.Type == JTokenType.Boolean && success.Value<bool>();
            }
            catch
            {
                return false;
            }
        }
        private static void AddNormalizationNotice(IList<string> notices, string message)
        {
            // Ignores a null list and blank messages. Other messages are added once, with
            // duplicates compared ignoring case.
            if (notices == null || string.IsNullOrWhiteSpace(message)) return;
            if (!notices.Contains(message, StringComparer.OrdinalIgnoreCase)) notices.Add(message);
        }

        /// <summary>
        /// Cleans the execution-plan JSON in place, one subcontract at a time. Operation targets
        /// are dropped when they repeat an object_type|action key or when planned_objects of that
        /// subcontract already cover the key. Blank and duplicate allowed types and dependencies
        /// are removed. Then required_stages and excluded_stages are deduplicated, and
        /// mutation-profile notices are added. Each change that alters an item count produces one
        /// notice.
        /// </summary>
        private static void NormalizeDeterministicScopeTechnicalDuplicates(
            JObject executionPlan,
            IList<string> normalizationNotices)
        {
            if (executionPlan == null) return;
            JArray plannedObjects = executionPlan["planned_objects"] as JArray;
            JArray subcontracts = executionPlan["subcontracts"] as JArray;
            if (subcontracts != null)
            {
                foreach (JObject subcontract in subcontracts.OfType<JObject>())
                {
                    // A subcontract without an id matches planned objects whose subcontract_ref is
                    // also missing, because string.Equals treats two nulls as equal.
                    string subcontractId = subcontract.Value<string>("subcontract_id");
                    var coveredActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (plannedObjects != null)
                    {
                        foreach (JObject candidate in plannedObjects.OfType<JObject>())
                        {
                            if (!string.Equals(candidate.Value<string>("subcontract_ref"), subcontractId, StringComparison.OrdinalIgnoreCase)) continue;
                            // "modify" is normalized to "edit", so a planned modify covers a
                            // target written as edit.
                            string normalizedAction = NormalizeScopeLifecycleAction(candidate.Value<string>("action"));
                            // reuse не является мутацией: операция чтения не должна удалять дубль
                            // соседней mutation-цели того же типа.
                            if (string.IsNullOrWhiteSpace(normalizedAction) ||
                                string.Equals(normalizedAction, "reuse", StringComparison.OrdinalIgnoreCase))
                                continue;
                            // Keys look like "Measure|edit". A missing object_type becomes an
                            // empty prefix, giving "|edit".
                            coveredActions.Add((candidate.Value<string>("object_type") ?? string.Empty) + "|" + normalizedAction);
                        }
                    }

                    JArray operationTargets = subcontract["operation_targets"] as JArray;
                    if (operationTargets != null)
                    {
                        // The original count is saved so the notice fires only when the rebuild
                        // removed something.
                        int originalCount = operationTargets.Count;
                        var seenActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var normalizedTargets = new JArray();
                        // OfType drops entries that are not objects from the rebuilt array. That
                        // also lowers the count and triggers the notice.
                        foreach (JObject target in operationTargets.OfType<JObject>())
                        {
                            // Reuse and blank actions are not skipped here. Because coveredActions
                            // never holds them, such targets are only deduplicated among
                            // themselves.
                            string normalizedAction = NormalizeScopeLifecycleAction(target.Value<string>("action"));
                            string key = (target.Value<string>("object_type") ?? string.Empty) + "|" + normalizedAction;
                            if (seenActions.Contains(key)) continue; // дубль того же действия одного и того же типа
                            // The key is recorded before the coverage check, so a later target
                            // with the same key is dropped as a duplicate too.
                            seenActions.Add(key);
                            if (coveredActions.Contains(key)) continue; // дубль обязательства planned_objects
                            normalizedTargets.Add(target.DeepClone());
                        }
                        // Example: targets Measure/modify, Measure/edit and Dimension/create, with
                        // a planned Dimension/create in the same subcontract. Only Measure/modify
                        // is kept, the count goes from 3 to 1, and one notice is added.
                        subcontract["operation_targets"] = normalizedTargets;
                        if (normalizedTargets.Count != originalCount)
                            AddNormalizationNotice(normalizationNotices, "subcontract " +
                                (subcontractId ?? "<без id>") +
                                ": runtime удалил дубли operation_targets и lifecycle-action, уже заданные planned_objects.");
                    }

                    JArray allowedTypes = subcontract["allowed_operation_entity_types"] as JArray;
                    if (allowedTypes != null)
                    {
                        // Blanks are removed before counting, and Distinct keeps the first
                        // spelling. ["A", "a", ""] gives ["A"] with a notice, because source holds
                        // 2 values and unique holds 1. ["A", ""] gives ["A"] with no notice.
                        List<string> source = allowedTypes.Values<string>().Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
                        List<string> unique = source.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        subcontract["allowed_operation_entity_types"] = new JArray(unique);
                        if (unique.Count != source.Count)
                            AddNormalizationNotice(normalizationNotices, "subcontract " +
                                (subcontractId ?? "<без id>") +
                                ": дубли allowed_operation_entity_types удалены runtime.");
                    }

                    JArray dependencies = subcontract["depends_on"] as JArray;
                    if (dependencies != null)
                    {
                        // Same rule as the allowed types: blank dependencies vanish silently, and
                        // case-insensitive duplicates are removed with a notice.
                        List<string> source = dependencies.Values<string>().Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
                        List<string> unique = source.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        subcontract["depends_on"] = new JArray(unique);
                        if (unique.Count != source.Count)
                            AddNormalizationNotice(normalizationNotices, "subcontract " +
                                (subcontractId ?? "<без id>") +
                                ": дубли depends_on удалены runtime.");
                    }
                }
            }

            // Blank strings and case-insensitive duplicate stage names are removed, keeping the
            // first occurrence.
            JArray requiredStages = executionPlan["required_stages"] as JArray;
            if (requiredStages != null)
            {
                int originalCount = requiredStages.Count;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var normalized = new JArray();
                foreach (JToken token in requiredStages)
                {
                    if (token != null && token.Type == JTokenType.String)
                    {
                        string value = token.Value<string>();
                        // Пустая строка не становится фиктивным этапом, а дубль удаляется.
                        if (string.IsNullOrWhiteSpace(value) || !seen.Add(value)) continue;
                    }
                    // Non-string tokens skip the seen check, so duplicate numbers or objects are
                    // kept as they are.
                    normalized.Add(token == null ? JValue.CreateNull() : token.DeepClone());
                }
                executionPlan["required_stages"] = normalized;
                if (normalized.Count != originalCount)
                    AddNormalizationNotice(normalizationNotices, "required_stages: пустые значения/дубли удалены runtime.");
            }

            // Entries are deduplicated by stage_id and the first one is kept, together with its
            // reason. Entries without a stage_id, and entries that are not objects, are always
            // kept.
            JArray excludedStages = executionPlan["excluded_stages"] as JArray;
            if (excludedStages != null)
            {
                int originalCount = excludedStages.Count;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var normalized = new JArray();
                foreach (JToken token in excludedStages)
                {
                    var item = token as JObject;
                    if (item != null)
                    {
                        string stageId = item.Value<string>("stage_id");
                        if (!string.IsNullOrWhiteSpace(stageId) && !seen.Add(stageId)) continue;
                    }
                    normalized.Add(token == null ? JValue.CreateNull() : token.DeepClone());
                }
                executionPlan["excluded_stages"] = normalized;
                if (normalized.Count != originalCount)
                    AddNormalizationNotice(normalizationNotices, "excluded_stages: дубли stage_id удалены runtime, reason первого элемента сохранен.");
            }

            // Runs after deduplication, so the notices describe the cleaned targets.
            AddScopeMutationProfileNotices(executionPlan, normalizationNotices);
        }

        /// <summary>
        /// Only adds notices and never changes the plan. A notice is added where the
        /// mutation-profile catalog prefers a runtime action different from the normalized semantic
        /// action. Planned objects with action reuse are skipped; operation targets are checked
        /// whatever their action.
        /// </summary>
        private static void AddScopeMutationProfileNotices(JObject executionPlan, IList<string> normalizationNotices)
        {
            if (executionPlan == null) return;
            JArray plannedObjects = executionPlan["planned_objects"] as JArray;
            if (plannedObjects != null)
            {
                foreach (JObject candidate in plannedObjects.OfType<JObject>())
                {
                    string objectType = candidate.Value<string>("object_type");
                    string semantic = candidate.Value<string>("action");
                    if (string.Equals(semantic, "reuse", StringComparison.OrdinalIgnoreCase)) continue;
                    string runtime = AIObjectMutationProfileCatalog.GetPreferredRuntimeAction(objectType, semantic);
                    string normalizedSemantic = AIDirectActionCatalog.Normalize(semantic);
                    // A notice needs both actions to be non-blank and different, ignoring case.
                    if (!string.IsNullOrWhiteSpace(runtime) &&
                        !string.IsNullOrWhiteSpace(normalizedSemantic) &&
                        !string.Equals(runtime, normalizedSemantic, StringComparison.OrdinalIgnoreCase))
                    {
                        AddNormalizationNotice(normalizationNotices,
                            "planned_object " + (candidate.Value<string>("object_ref") ?? "<без ref>") +
                            ": semantic_action='" + normalizedSemantic + "' будет реализован runtime_action='" + runtime +
                            "' по mutation profile " + (AIObjectMutationProfileCatalog.GetMutationKind(objectType) ?? "unknown") + ".");
                    }
                }
            }

            JArray subcontracts = executionPlan["subcontracts"] as JArray;
            if (subcontracts == null) return;
            foreach (JObject subcontract in subcontracts.OfType<JObject>())
            {
                // A missing operation_targets array is treated as empty.
                JArray targets = subcontract["operation_targets"] as JArray ?? new JArray();
                foreach (JObject target in targets.OfType<JObject>())
                {
                    string objectType = target.Value<string>("object_type");
                    string semantic = target.Value<string>("action");
                    string runtime = AIObjectMutationProfileCatalog.GetPreferredRuntimeAction(objectType, semantic);
                    string normalizedSemantic = AIDirectActionCatalog.Normalize(semantic);
                    if (!string.IsNullOrWhiteSpace(runtime) &&
                        !string.IsNullOrWhiteSpace(normalizedSemantic) &&
                        !string.Equals(runtime, normalizedSemantic, StringComparison.OrdinalIgnoreCase))
                    {
                        AddNormalizationNotice(normalizationNotices,
                            "subcontract " + (subcontract.Value<string>("subcontract_id") ?? "<без id>") +
                            ": " + (objectType ?? "<без type>") + " semantic_action='" + normalizedSemantic +
                            "' будет реализован runtime_action='" + runtime + "'; operation_code выбирается только по live registry.");
                    }
                }
            }
        }

        /// <summary>
        /// Sets solution_kind from the active plan's TaskMode. model_design_only gives design_only,
        /// and any other mode, null included, gives design_and_execute. For example, TaskMode
        /// model_design_only with plan value design_and_execute is rewritten to design_only and a
        /// notice is added.
        /// </summary>
        private static void NormalizeScopeModeDerivedFields(
            JObject executionPlan,
            AIExecutionPlan activePlan,
            IList<string> normalizationNotices)
        {
            if (executionPlan == null || activePlan == null) return;
            string expectedKind = string.Equals(activePlan.TaskMode, "model_design_only", StringComparison.OrdinalIgnoreCase)
                ? "design_only"
                : "design_and_execute";
            string actualKind = executionPlan.Value<string>("solution_kind");
            // The comparison ignores case, so a value such as "Design_Only" is accepted and left
            // as written.
            if (!string.Equals(actualKind, expectedKind, StringComparison.OrdinalIgnoreCase))
            {
                executionPlan["solution_kind"] = expectedKind;
                AddNormalizationNotice(normalizationNotices,
                    "solution_kind канонизирован runtime с '" + (actualKind ?? "null") +
                    "' на '" + expectedKind + "' по режиму текущего запроса.");
            }
        }

        /// <summary>
        /// Trims, lowercases with invariant culture and maps modify to edit. For example, " Modify
        /// " gives "edit", and null gives an empty string.
        /// </summary>
        private static string NormalizeScopeLifecycleAction(string action)
        {
            string normalized = (action ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "modify") return "edit";
            return normalized;
        }
}
}
