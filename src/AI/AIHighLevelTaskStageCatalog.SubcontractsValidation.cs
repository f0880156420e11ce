/*
 * Validates the execution plan's subcontracts array by appending error messages to `errors` rather
 * than throwing or returning a verdict. It first indexes planned objects by object_ref and
 * architecture dictionaries by design_ref, then runs one loop that checks each element's fields
 * independently. The rules tighten as schemaVersion rises: entity_ref must resolve from version 2,
 * dictionary stage routing is checked from version 3, and operation_targets plus the
 * exploitation-level bans apply from version 4. A second pass checks depends_on once every id is
 * known, and for version 3 and above two cross-subcontract dependency validators run on the
 * collected object items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public static partial class AIHighLevelTaskStageCatalog
    {
        /// <summary>
        /// Requires a non-null `errors` list, which the caller inspects afterwards. A null
        /// subcontracts array adds exactly one error and returns before any other check.
        /// </summary>
        private static void ValidateSubcontractsJson(
            JArray subcontracts,
            JObject architecture,
            JArray plannedObjects,
            int schemaVersion,
            IList<string> errors)
        {
            if (subcontracts == null)
            {
                errors.Add("execution_plan.subcontracts должен быть массивом downstream subcontracts после Design L1.");
                return;
            }

            // Entries with a blank object_ref are dropped, so no entity_ref can ever resolve to
            // them. Keys that differ only in case collapse to one, and the first entry wins:
            // "Obj1" followed by "obj1" yields a single key mapped to the "Obj1" object. A null
            // plannedObjects gives an empty map, so every version 2+ entity_ref is reported as
            // unknown.
            Dictionary<string, JObject> plannedByObjectRef = (plannedObjects ?? new JArray()).OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("object_ref")))
                .GroupBy(item => item.Value<string>("object_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            HashSet<string> allowedObjectRefs = new HashSet<string>(plannedByObjectRef.Keys, StringComparer.OrdinalIgnoreCase);
            // When architecture is null or its dictionaries value is not an array, this becomes
            // empty. Every later design_ref lookup then misses, and dictionaries are treated as
            // non-temporal.
            JArray architectureDictionaries = (architecture == null ? null : architecture["dictionaries"] as JArray) ?? new JArray();
            Dictionary<string, JObject> dictionaryByDesignRef = architectureDictionaries.OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("design_ref")))
                .GroupBy(item => item.Value<string>("design_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            HashSet<string> allowedStages = new HashSet<string>(OrderedOptionalStageIds, StringComparer.OrdinalIgnoreCase);
            // Only non-blank subcontract ids are added here. The set drives the uniqueness check
            // in the loop and the unknown-dependency check in the second pass.
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only elements that are JSON objects are collected, so a malformed element takes no
            // part in the dependency passes after the loop.
            List<JObject> subcontractItems = new List<JObject>();

            for (int index = 0; index < subcontracts.Count; index++)
            {
                // A non-object element is reported once and skipped, and none of its fields are
                // examined.
                if (subcontracts[index].Type != JTokenType.Object)
                {
                    errors.Add("execution_plan.subcontracts[" + index + "] должен быть объектом.");
                    continue;
                }

                JObject subcontract = (JObject)subcontracts[index];
                subcontractItems.Add(subcontract);
                string path = "execution_plan.subcontracts[" + index + "]";
                string subcontractId = subcontract.Value<string>("subcontract_id");
                string stageId = subcontract.Value<string>("stage_id");
                string entityRef = subcontract.Value<string>("entity_ref");
                string entityType = subcontract.Value<string>("entity_type");
                string entityName = subcontract.Value<string>("entity_name");
                // Comparison ignores case, so for "A" followed by "a" the second one is reported
                // as the duplicate.
                if (string.IsNullOrWhiteSpace(subcontractId)) errors.Add(path + ".subcontract_id должен быть непустой строкой.");
                else if (!ids.Add(subcontractId)) errors.Add(path + ".subcontract_id должен быть уникальным: " + subcontractId + ".");
                if (string.IsNullOrWhiteSpace(stageId) || !allowedStages.Contains(stageId)) errors.Add(path + ".stage_id должен ссылаться на допустимый downstream stage.");
                if (schemaVersion >= 2)
                {
                    if (string.IsNullOrWhiteSpace(entityRef)) errors.Add(path + ".entity_ref должен ссылаться на конкретный planned_object.");
                    else if (!allowedObjectRefs.Contains(entityRef)) errors.Add(path + ".entity_ref содержит неизвестный object_ref: " + entityRef + ".");
                }
                // The else-if chain reports at most one entity_type problem. An unrecognised type
                // passes only at schemaVersion 3 or lower, and only when it is a legacy broad
                // stage type. From version 4, a recognised type whose design level is
                // "exploitation" is also rejected.
                if (string.IsNullOrWhiteSpace(entityType)) errors.Add(path + ".entity_type должен быть непустой строкой.");
                else if (!AIScopeObjectTypeCatalog.IsKnownType(entityType) && (schemaVersion > 3 || !IsLegacyBroadStageEntityType(entityType))) errors.Add(path + ".entity_type должен содержать точный type из фиксированного Scope Object Catalog.");
                else if (schemaVersion >= 4 && AIScopeObjectTypeCatalog.IsKnownType(entityType) && string.Equals(AIScopeObjectTypeCatalog.GetDesignLevel(entityType), "exploitation", StringComparison.OrdinalIgnoreCase)) errors.Add(path + ".entity_type=" + entityType + " относится к эксплуатации и запрещен в DESIGN.");
                JObject plannedEntity;
                // Applies from version 4 when entity_ref resolves. Both types are normalised
                // first, and the check is skipped if either normalises to blank, so a mismatch is
                // reported only between two resolvable types.
                if (schemaVersion >= 4 && !string.IsNullOrWhiteSpace(entityRef) && plannedByObjectRef.TryGetValue(entityRef, out plannedEntity))
                {
                    string plannedTypeKey = AIScopeObjectTypeCatalog.NormalizeKnownType(plannedEntity.Value<string>("object_type"));
                    string entityTypeKey = AIScopeObjectTypeCatalog.NormalizeKnownType(entityType);
                    if (!string.IsNullOrWhiteSpace(plannedTypeKey) && !string.IsNullOrWhiteSpace(entityTypeKey)
                        && !string.Equals(plannedTypeKey, entityTypeKey, StringComparison.OrdinalIgnoreCase))
                        errors.Add(path + ".entity_type должен совпадать с object_type planned_object " + entityRef + ": " + plannedTypeKey + ".");
                }

                JArray allowedOperations = subcontract["allowed_operation_entity_types"] as JArray;
                if (allowedOperations == null) errors.Add(path + ".allowed_operation_entity_types должен быть непустым массивом канонических типов.");
                else
                {
                    HashSet<string> fixedTypes = new HashSet<string>(AIScopeObjectTypeCatalog.GetFixedObjectTypeNames(), StringComparer.OrdinalIgnoreCase);
                    if (allowedOperations.Count == 0) errors.Add(path + ".allowed_operation_entity_types не должен быть пустым массивом.");
                    for (int operationIndex = 0; operationIndex < allowedOperations.Count; operationIndex++)
                    {
                        JToken item = allowedOperations[operationIndex];
                        // A non-string item gets a null type, which makes it fail the first branch
                        // below regardless of its value.
                        string type = item.Type == JTokenType.String ? item.Value<string>() : null;
                        bool fixedKnown = !string.IsNullOrWhiteSpace(type) && fixedTypes.Contains(type);
                        bool legacyDownstreamLifecycleType = schemaVersion <= 3 && !string.IsNullOrWhiteSpace(type) && IsLegacyBroadStageEntityType(type);
                        // The item checks run in order: catalog membership (legacy types allowed
                        // up to version 3), then the version 4 exploitation ban, then stage
                        // compatibility. The stage check runs only when stage_id itself is valid,
                        // so a bad stage is not reported again for each item.
                        if (item.Type != JTokenType.String || (!fixedKnown && !legacyDownstreamLifecycleType)) errors.Add(path + ".allowed_operation_entity_types[" + operationIndex + "] должен содержать точный type из фиксированного Scope Object Catalog.");
                        else if (schemaVersion >= 4 && fixedKnown && string.Equals(AIScopeObjectTypeCatalog.GetDesignLevel(type), "exploitation", StringComparison.OrdinalIgnoreCase)) errors.Add(path + ".allowed_operation_entity_types[" + operationIndex + "]=" + type + " относится к эксплуатации и запрещен в DESIGN.");
                        else if (!string.IsNullOrWhiteSpace(stageId) && allowedStages.Contains(stageId) && !IsSubcontractStageCompatible(stageId, type)) errors.Add(path + ".allowed_operation_entity_types[" + operationIndex + "]=" + item.Value<string>() + " не соответствует этапу " + stageId + ".");
                    }
                    // Only string items are compared, ignoring case. The error is added once per
                    // subcontract however many repeats exist: ["Form","form","FORM"] gives one
                    // message.
                    if (allowedOperations.Where(token => token.Type == JTokenType.String).Select(token => token.Value<string>()).GroupBy(value => value, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1)) errors.Add(path + ".allowed_operation_entity_types не должен содержать дубликаты.");
                }

                JArray operationTargets = subcontract["operation_targets"] as JArray;
                // A missing array is an error only from version 4, and an empty array is accepted.
                // For older versions the targets block is simply skipped when the array is absent.
                if (operationTargets == null && schemaVersion >= 4) errors.Add(path + ".operation_targets должен присутствовать в schema_version=4 (пустой массив допустим для reuse/read-only subcontract).");
                if (operationTargets != null)
                {
                    // Holds "type|normalised action" keys for this subcontract only. The same pair
                    // may appear in different subcontracts without error.
                    HashSet<string> targetPairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int targetIndex = 0; targetIndex < operationTargets.Count; targetIndex++)
                    {
                        JObject target = operationTargets[targetIndex] as JObject;
                        string targetPath = path + ".operation_targets[" + targetIndex + "]";
                        if (target == null) { errors.Add(targetPath + " должен быть объектом."); continue; }
                        string targetType = target.Value<string>("object_type");
                        string targetAction = target.Value<string>("action");
                        // Target types are checked with IsKnownType rather than against the
                        // fixed-type list used for allowed_operation_entity_types.
                        if (!AIScopeObjectTypeCatalog.IsKnownType(targetType)) errors.Add(targetPath + ".object_type должен содержать точный type из Scope Object Catalog.");
                        else if (schemaVersion >= 4 && string.Equals(AIScopeObjectTypeCatalog.GetDesignLevel(targetType), "exploitation", StringComparison.OrdinalIgnoreCase)) errors.Add(targetPath + ".object_type=" + targetType + " относится к эксплуатации и запрещен в DESIGN.");
                        // The action must be recognised, and it must not normalise to "other".
                        if (!AIDirectActionCatalog.IsKnown(targetAction) || string.Equals(AIDirectActionCatalog.Normalize(targetAction), "other", StringComparison.OrdinalIgnoreCase)) errors.Add(targetPath + ".action должен содержать конкретное каноническое действие Scope Object Catalog.");
                        // From version 4, a target whose type is at design level "design_l1" must
                        // be matched by a planned object with the same normalised object_type and
                        // a subcontract_ref equal to this subcontract's id, compared ignoring
                        // case.
                        if (schemaVersion >= 4 && AIScopeObjectTypeCatalog.IsKnownType(targetType) && string.Equals(AIScopeObjectTypeCatalog.GetDesignLevel(targetType), "design_l1", StringComparison.OrdinalIgnoreCase))
                        {
                            bool hasPlannedL1Object = (plannedObjects ?? new JArray()).OfType<JObject>()
                                .Any(planned => string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(planned.Value<string>("object_type")), AIScopeObjectTypeCatalog.NormalizeKnownType(targetType), StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(planned.Value<string>("subcontract_ref"), subcontractId, StringComparison.OrdinalIgnoreCase));
                            if (!hasPlannedL1Object) errors.Add(targetPath + " пытается ввести новый Design L1 ObjectType=" + targetType + " без соответствующего planned_object. L2/implementation не может расширять архитектуру L1. Если этот объект действительно выбран проектом (например ExcelImport), сначала добавь его в planned_objects того же subcontract; если конкретный тип внешнего источника еще не определен, удали преждевременный operation_target и зафиксируй blocking requirement/requires_user_input вместо угадывания типа.");
                        }
                        // The target type must also be listed in this subcontract's
                        // allowed_operation_entity_types. The check is skipped when that array is
                        // missing, because its absence was already reported above.
                        if (allowedOperations != null && AIScopeObjectTypeCatalog.IsKnownType(targetType)
                            && !allowedOperations.Where(token => token.Type == JTokenType.String).Select(token => token.Value<string>()).Contains(targetType, StringComparer.OrdinalIgnoreCase))
                            errors.Add(targetPath + ".object_type должен присутствовать в allowed_operation_entity_types того же subcontract.");
                        if (!string.IsNullOrWhiteSpace(stageId) && allowedStages.Contains(stageId) && AIScopeObjectTypeCatalog.IsKnownType(targetType) && !IsSubcontractStageCompatible(stageId, targetType))
                            errors.Add(targetPath + ".object_type=" + targetType + " не соответствует этапу " + stageId + ".");
                        string targetSemanticAction = AIDirectActionCatalog.Normalize(targetAction);
                        // A null type becomes an empty string, so a pair is still formed and
                        // counted. Two targets with type "T" and actions that both normalise to
                        // "a" both produce "T|a", and the second one is reported.
                        string targetPair = (targetType ?? string.Empty) + "|" + targetSemanticAction;
                        if (!targetPairs.Add(targetPair)) errors.Add(targetPath + " дублирует пару ObjectType + semantic action в том же subcontract.");
                        JObject plannedForDuplicateCheck;
                        // When entity_ref resolves, a target whose normalised action and type
                        // equal the planned object's own lifecycle action is reported. The planned
                        // type is normalised, while targetType is compared as written, ignoring
                        // case.
                        if (!string.IsNullOrWhiteSpace(entityRef) && plannedByObjectRef.TryGetValue(entityRef, out plannedForDuplicateCheck))
                        {
                            string plannedTypeKey = AIScopeObjectTypeCatalog.NormalizeKnownType(plannedForDuplicateCheck.Value<string>("object_type"));
                            string plannedActionKey = AIConversationService.NormalizePlannedExecutionAction(plannedForDuplicateCheck.Value<string>("action"));
                            if (!string.IsNullOrWhiteSpace(plannedTypeKey) && !string.IsNullOrWhiteSpace(plannedActionKey) && string.Equals(plannedTypeKey, targetType, StringComparison.OrdinalIgnoreCase) && string.Equals(plannedActionKey, targetSemanticAction, StringComparison.OrdinalIgnoreCase))
                                errors.Add(targetPath + " дублирует lifecycle-action planned_object " + entityRef + ". Удали эту пару из operation_targets.");
                        }
                    }
                }
                if (string.IsNullOrWhiteSpace(entityName)) errors.Add(path + ".entity_name должен быть непустой строкой.");
                // The value must be a real JSON boolean; the string "true" fails.
                if (subcontract["synthesis_required"] == null || subcontract["synthesis_required"].Type != JTokenType.Boolean) errors.Add(path + ".synthesis_required должен быть boolean-признаком.");
                JArray dependsOn = subcontract["depends_on"] as JArray;
                if (dependsOn == null) errors.Add(path + ".depends_on должен быть строковым массивом.");
                else
                {
                    for (int dependencyIndex = 0; dependencyIndex < dependsOn.Count; dependencyIndex++)
                        if (dependsOn[dependencyIndex].Type != JTokenType.String) errors.Add(path + ".depends_on[" + dependencyIndex + "] должен быть строкой.");
                    // Only self-reference is caught here. Ids that are not known are checked after
                    // the loop, once every subcontract id has been collected.
                    if (!string.IsNullOrWhiteSpace(subcontractId) && dependsOn.Where(token => token.Type == JTokenType.String).Select(token => token.Value<string>()).Any(value => string.Equals(value, subcontractId, StringComparison.OrdinalIgnoreCase))) errors.Add(path + " не может зависеть сам от себя: " + subcontractId + ".");
                }
                // For area_structure, a valid axis_filter_policy is one of the three listed words.
                // If it is missing or invalid, a boolean axis_filter_required is accepted as the
                // legacy form, and an error is added only when neither is usable.
                if (subcontract["user_defined_details"] == null || subcontract["user_defined_details"].Type != JTokenType.Object) errors.Add(path + ".user_defined_details должен быть объектом.");
                else if (string.Equals(stageId, "area_structure", StringComparison.OrdinalIgnoreCase))
                {
                    JObject areaDetails = (JObject)subcontract["user_defined_details"];
                    JToken policy = areaDetails["axis_filter_policy"];
                    if (policy == null || policy.Type != JTokenType.String || !new[] { "required", "preserve", "forbidden" }.Contains(policy.Value<string>(), StringComparer.OrdinalIgnoreCase))
                    {
                        JToken legacy = areaDetails["axis_filter_required"];
                        if (legacy == null || legacy.Type != JTokenType.Boolean) errors.Add(path + ".user_defined_details.axis_filter_policy должен быть required, preserve или forbidden.");
                    }
                }
                // The whole-subcontract compatibility check runs only when stage_id is valid and
                // entity_type is present, which avoids adding to errors already recorded for those
                // fields.
                if (!string.IsNullOrWhiteSpace(stageId) && !string.IsNullOrWhiteSpace(entityType) && allowedStages.Contains(stageId) && !IsSubcontractStageCompatible(stageId, entityType)) errors.Add(path + " не соответствует этапу " + stageId + " для entity_type=" + entityType + ".");
                JObject plannedEntry = null;
                // From version 3, a planned object of semantic type "dictionary" is looked up in
                // the architecture through its source_architecture_ref. A temporal dictionary_kind
                // must use stage time_periods, and a non-temporal one must not. An unresolved
                // reference counts as non-temporal, so time_periods with an unresolved reference
                // is reported.
                if (schemaVersion >= 3 && !string.IsNullOrWhiteSpace(entityRef)
                    && plannedByObjectRef.TryGetValue(entityRef, out plannedEntry)
                    && string.Equals(GetSemanticObjectTypeKey(plannedEntry.Value<string>("object_type")), "dictionary", StringComparison.OrdinalIgnoreCase))
                {
                    JObject architectureEntry = null;
                    dictionaryByDesignRef.TryGetValue(plannedEntry.Value<string>("source_architecture_ref") ?? string.Empty, out architectureEntry);
                    bool temporalDictionary = architectureEntry != null && IsTimeDictionaryKind(architectureEntry.Value<string>("dictionary_kind"));
                    if (string.Equals(stageId, "time_periods", StringComparison.OrdinalIgnoreCase) && !temporalDictionary)
                        errors.Add(path + " stage_id=time_periods может ссылаться только на временной справочник.");
                    if (string.Equals(stageId, "dictionaries", StringComparison.OrdinalIgnoreCase) && temporalDictionary)
                        errors.Add(path + " временной справочник должен использовать stage_id=time_periods, а не dictionaries.");
                }
                // Applies only below version 2, where entity_ref is not required. The architecture
                // lookup runs only when it has arrays and both entity fields are filled.
                if (schemaVersion < 2 && architecture != null && !string.IsNullOrWhiteSpace(entityType) && !string.IsNullOrWhiteSpace(entityName) && HasArchitectureArrays(architecture) && !ArchitectureContainsSubcontractEntity(architecture, subcontract))
                    errors.Add(path + " ссылается на сущность или родительский объект, отсутствующие в architecture: " + entityType + " «" + entityName + "».");
            }

            // This runs after the loop so that a subcontract may depend on one listed after it.
            // Each unknown occurrence is reported, and the message carries no element index.
            foreach (JObject subcontract in subcontractItems)
            {
                JArray dependsOn = subcontract["depends_on"] as JArray;
                if (dependsOn == null) continue;
                foreach (string dependencyId in dependsOn.Where(token => token.Type == JTokenType.String).Select(token => token.Value<string>()))
                    if (!string.IsNullOrWhiteSpace(dependencyId) && !ids.Contains(dependencyId)) errors.Add("subcontracts[].depends_on содержит неизвестный subcontract_id: " + dependencyId + ".");
            }
            // The cross-subcontract validators get only the object items collected in the loop,
            // including items that failed field checks.
            if (schemaVersion >= 3)
            {
                ValidateWorkbookSheetSubcontractDependencies(architecture, plannedObjects, subcontractItems, errors);
                ValidateFormulaDesignSubcontractDependencies(architecture, plannedObjects, subcontractItems, errors);
            }
        }
    }
}
