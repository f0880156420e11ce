/*
 * Turns several sources into lists of AIValidationCandidate: the compact model tree snapshot, the
 * execution object-type catalog, the semantic operation catalogs, the active plan's tickets,
 * workflow steps, direct targets, stages and scope-plan JSON, and dictionary structure and values
 * fetched from the host. Resolvers that read plan state take planSync. The JSON-based ones
 * deep-clone the plan under the lock and filter the copy after releasing it. Each resolver builds
 * a new list and returns an empty one when its source is missing, so callers can treat "nothing
 * found" and "no source" alike.
 */
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Starts from every non-deleted snapshot object and narrows it by expected types, parent
        /// code, owner code and allowed child type. The Where clauses are only composed here and
        /// nothing is enumerated until the final ToList. The query itself is dereferenced without a
        /// null check, so callers must pass one.
        /// </summary>
        private List<AIValidationCandidate> ResolveModelObjectCandidates(AIValidationCandidateQuery query)
        {
            AICompactModelTreeSnapshot snapshot = operationHost.GetCompactModelTreeSnapshot();
            // A null snapshot or a null Objects list yields an empty sequence rather than an
            // exception. Null entries and entries flagged IsDeleted are dropped before any other
            // filter runs.
            IEnumerable<AICompactModelTreeObject> objects = (snapshot?.Objects ?? new List<AICompactModelTreeObject>())
                .Where(obj => obj != null && !obj.IsDeleted);

            // The set ignores case, and a null ExpectedObjectTypes gives an empty set, which
            // disables type filtering further down.
            HashSet<string> expectedTypes = new HashSet<string>(
                query.ExpectedObjectTypes ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);

            // Descriptors are grouped by Type ignoring case and the first of each group is kept.
            // This way type names that differ only in case do not make ToDictionary throw on a
            // duplicate key.
            Dictionary<string, AIExecutionObjectTypeDescriptor> descriptorsByType = GetExecutionObjectTypeCatalog()
                .ObjectTypes
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Type))
                .GroupBy(item => item.Type, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // Expected type names are translated into numeric GnType values through their
            // descriptors. A name with no descriptor or no GnType adds nothing to this set.
            HashSet<int> expectedGnTypes = new HashSet<int>();
            foreach (string expectedType in expectedTypes)
            {
                if (descriptorsByType.TryGetValue(expectedType, out AIExecutionObjectTypeDescriptor descriptor)
                    && descriptor != null
                    && descriptor.GnType.HasValue)
                {
                    expectedGnTypes.Add(descriptor.GnType.Value);
                }
            }

            if (expectedTypes.Count > 0)
            {
                // If at least one expected name mapped to a GnType, only GnType is compared and
                // unmapped names are ignored. For example, with expected {"A","B"} where only A
                // has GnType 5, only objects with GnType 5 pass and B objects are dropped. If no
                // name mapped, the raw ObjectType strings are compared instead.
                objects = objects.Where(obj => expectedGnTypes.Count > 0
                    ? expectedGnTypes.Contains(obj.GnType)
                    : expectedTypes.Contains(obj.ObjectType));
            }

            // ParentCode is matched against ParentId ignoring case.
            if (!string.IsNullOrWhiteSpace(query.ParentCode))
            {
                objects = objects.Where(obj => string.Equals(obj.ParentId, query.ParentCode, StringComparison.OrdinalIgnoreCase));
            }

            // OwnerCode is also compared with ParentId, so when both codes are given and they
            // differ, no object can pass.
            if (!string.IsNullOrWhiteSpace(query.OwnerCode))
            {
                objects = objects.Where(obj => string.Equals(obj.ParentId, query.OwnerCode, StringComparison.OrdinalIgnoreCase));
            }

            // Objects with a null AllowedChildGnTypes list are excluded whenever a child type is
            // requested.
            if (query.AllowedChildGnType.HasValue)
            {
                objects = objects.Where(obj => obj.AllowedChildGnTypes != null
                    && obj.AllowedChildGnTypes.Contains(query.AllowedChildGnType.Value));
            }

            // Value is either the formula ident or the object id, depending on RequiredValueKind.
            // ObjectType is replaced by the catalog's canonical name where a descriptor matches
            // the object's GnType.
            List<AIValidationCandidate> candidates = objects
                .Select(obj => new AIValidationCandidate
                {
                    Value = GetValidationCandidateObjectValue(obj, query.RequiredValueKind),
                    Code = obj.ObjectId,
                    Name = obj.Name,
                    FormulaIdent = obj.FormulaIdent,
                    ObjectType = GetCanonicalSnapshotObjectType(obj, descriptorsByType.Values),
                    ParentCode = obj.ParentId,
                    Metadata = new JObject
                    {
                        ["gn_type"] = obj.GnType,
                        ["full_name"] = obj.FullName == null ? JValue.CreateNull() : new JValue(obj.FullName)
                    }
                })
                .ToList();

            return candidates;
        }

        /// <summary>
        /// Returns the Type of the first descriptor whose GnType equals the object's GnType.
        /// Otherwise it falls back to the snapshot's own ObjectType. A null descriptor sequence
        /// behaves like an empty one.
        /// </summary>
        private static string GetCanonicalSnapshotObjectType(AICompactModelTreeObject obj, IEnumerable<AIExecutionObjectTypeDescriptor> descriptors)
        {
            if (obj == null)
            {
                return null;
            }

            AIExecutionObjectTypeDescriptor descriptor = (descriptors ?? Enumerable.Empty<AIExecutionObjectTypeDescriptor>())
                .FirstOrDefault(item => item != null
                    && item.GnType.HasValue
                    && item.GnType.Value == obj.GnType);
            return descriptor == null
                ? obj.ObjectType
                : descriptor.Type;
        }

        /// <summary>
        /// Only "formula_ident", in any case, selects FormulaIdent. Any other kind, including null,
        /// yields ObjectId.
        /// </summary>
        private static string GetValidationCandidateObjectValue(AICompactModelTreeObject obj, string requiredValueKind)
        {
            if (obj == null)
            {
                return null;
            }

            return string.Equals(requiredValueKind, "formula_ident", StringComparison.OrdinalIgnoreCase)
                ? obj.FormulaIdent
                : obj.ObjectId;
        }

        /// <summary>
        /// Lists every catalog type with a non-blank Type. When the query's StageId is "scope" or
        /// "task_definition" (ignoring case), only types with PlannedObjectAllowed are kept. A null
        /// query or a blank StageId keeps them all. OwnerType is exposed in Metadata under the key
        /// container_type.
        /// </summary>
        private List<AIValidationCandidate> ResolveObjectTypeCandidates(AIValidationCandidateQuery query)
        {
            return GetExecutionObjectTypeCatalog()
                .ObjectTypes
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Type))
                .Where(item => !(query != null
                    && !string.IsNullOrWhiteSpace(query.StageId)
                    && (string.Equals(query.StageId, "scope", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(query.StageId, "task_definition", StringComparison.OrdinalIgnoreCase)))
                    || item.PlannedObjectAllowed)
                .Select(item => new AIValidationCandidate
                {
                    Value = item.Type,
                    Code = item.Type,
                    Name = item.Name,
                    ObjectType = item.Type,
                    Metadata = new JObject
                    {
                        ["design_level"] = item.DesignLevel,
                        ["planned_object_allowed"] = item.PlannedObjectAllowed,
                        ["container_type"] = item.OwnerType == null ? JValue.CreateNull() : new JValue(item.OwnerType)
                    }
                })
                .ToList();
        }


        /// <summary>
        /// Candidates must appear in the current stage's CatalogOperationCodes. When scope
        /// subcontracts are enforced, they must also target an approved entity type. Finally they
        /// must pass IsOperationAllowedForCurrentStage.
        /// </summary>
        private List<AIValidationCandidate> ResolveOperationCodeCandidates(AIValidationCandidateQuery query)
        {
            HashSet<string> catalogCodes;
            bool enforceScopeSubcontracts;
            List<string> allowedEntityTypes;
            AIExecutionPlan plan;
            AIExecutionStageState stage;
            // The code set and the approved entity types are copied while planSync is held. The
            // catalog lookups and filtering below run after the lock is released.
            lock (planSync)
            {
                plan = GetActivePlanUnsafe();
                stage = GetCurrentStageUnsafe(plan);
                catalogCodes = new HashSet<string>(
                    stage == null || stage.CatalogOperationCodes == null
                        ? new List<string>()
                        : stage.CatalogOperationCodes,
                    StringComparer.OrdinalIgnoreCase);
                // This call also reports, through enforceScopeSubcontracts, whether the
                // entity-type restriction applies to this stage.
                allowedEntityTypes = ResolveApprovedStageOperationEntityTypes(plan, stage, out enforceScopeSubcontracts);
            }

            // Without a current stage or any catalog codes, no operation could match, so an empty
            // list is returned before the host catalogs are fetched.
            if (stage == null || catalogCodes.Count == 0)
            {
                return new List<AIValidationCandidate>();
            }

            // When enforcement is on but no entity type is approved, every operation would fail
            // the type check, so the method returns early.
            if (enforceScopeSubcontracts && allowedEntityTypes.Count == 0)
            {
                return new List<AIValidationCandidate>();
            }

            List<AISemanticOperationDescriptor> catalog = new List<AISemanticOperationDescriptor>();
            // The false and true arguments select two catalogs. The current one is added first,
            // which matters for the duplicate handling below.
            AISemanticOperationCatalog currentCatalog = operationHost.GetSemanticOperationCatalog(false);
            AISemanticOperationCatalog machineDeltaCatalog = operationHost.GetSemanticOperationCatalog(true);
            if (currentCatalog != null && currentCatalog.Operations != null)
            {
                catalog.AddRange(currentCatalog.Operations);
            }

            if (machineDeltaCatalog != null && machineDeltaCatalog.Operations != null)
            {
                catalog.AddRange(machineDeltaCatalog.Operations);
            }

            // Entries with a blank OperationCode are discarded. Code membership is checked
            // case-insensitively through the HashSet comparer.
            return catalog
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.OperationCode))
                .Where(item => catalogCodes.Contains(item.OperationCode))
                .Where(item => !enforceScopeSubcontracts
                    || allowedEntityTypes.Any(allowedType =>
                    {
                        // The operation's canonical object type must be non-blank and compatible
                        // with at least one approved type. Otherwise the operation is rejected
                        // under enforcement.
                        string operationObjectType = AIScopeObjectTypeCatalog.GetCanonicalOperationObjectType(item);
                        return !string.IsNullOrWhiteSpace(operationObjectType)
                            && AreArchitectureTypesCompatible(allowedType, operationObjectType);
                    }))
                .Where(item => IsOperationAllowedForCurrentStage(plan, stage, item.OperationCode))
                .GroupBy(item => item.OperationCode, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Select(item => new AIValidationCandidate
                {
                    Value = item.OperationCode,
                    Code = item.OperationCode,
                    OperationCode = item.OperationCode,
                    Name = item.OperationName,
                    ObjectType = AIScopeObjectTypeCatalog.GetCanonicalOperationObjectType(item),
                    Action = AIDirectActionCatalog.Normalize(item.SemanticAction)
                })
                .ToList();
        }
        /// <summary>
        /// Lists input tickets whose PlanId equals the active plan's Id (ordinal comparison) and
        /// whose StageId matches the current stage, ignoring case. With no current stage, only
        /// tickets whose StageId is null match. The dictionary key serves as both Value and Code.
        /// </summary>
        private List<AIValidationCandidate> ResolveOperationInputTicketCandidates()
        {
            lock (planSync)
            {
                AIExecutionPlan plan = GetActivePlanUnsafe();
                AIExecutionStageState stage = GetCurrentStageUnsafe(plan);
                return operationInputTickets
                    .Where(pair => pair.Value != null
                        && string.Equals(pair.Value.PlanId, plan.Id, StringComparison.Ordinal)
                        && string.Equals(pair.Value.StageId, stage == null ? null : stage.StageId, StringComparison.OrdinalIgnoreCase))
                    .Select(pair => new AIValidationCandidate
                    {
                        Value = pair.Key,
                        Code = pair.Key,
                        Name = pair.Value.OperationCode,
                        OperationCode = pair.Value.OperationCode,
                        ObjectType = pair.Value.ExecutionTarget == null ? null : pair.Value.ExecutionTarget.ObjectType,
                        Metadata = new JObject
                        {
                            ["object_id"] = pair.Value.ExecutionTarget != null && !string.IsNullOrWhiteSpace(pair.Value.ExecutionTarget.ObjectId)
                                ? new JValue(pair.Value.ExecutionTarget.ObjectId)
                                : JValue.CreateNull(),
                            ["stage_id"] = pair.Value.StageId == null ? JValue.CreateNull() : new JValue(pair.Value.StageId)
                        }
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// Lists the active plan's workflow steps keyed by step id. Blank keys are skipped. A null
        /// step value still yields a candidate, with null name, operation code and type.
        /// </summary>
        private List<AIValidationCandidate> ResolveWorkflowStepCandidates()
        {
            lock (planSync)
            {
                AIExecutionPlan plan = GetActivePlanUnsafe();
                Dictionary<string, AIPreparedModelOperation> steps = GetWorkflowStepsUnsafe(plan.Id);
                return steps
                    .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                    .Select(pair => new AIValidationCandidate
                    {
                        Value = pair.Key,
                        Code = pair.Key,
                        Name = pair.Value == null ? null : pair.Value.DisplayName,
                        OperationCode = pair.Value == null ? null : pair.Value.OperationCode,
                        ObjectType = pair.Value != null && pair.Value.Target != null ? pair.Value.Target.ObjectType : null,
                        Metadata = new JObject
                        {
                            ["status"] = pair.Value == null ? JValue.CreateNull() : new JValue(pair.Value.State.ToString())
                        }
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// A null DirectTargets list gives an empty result. Targets with a blank TargetId are
        /// skipped, and the parent type and name go into Metadata.
        /// </summary>
        private List<AIValidationCandidate> ResolveDirectTargetCandidates()
        {
            lock (planSync)
            {
                AIExecutionPlan plan = GetActivePlanUnsafe();
                return (plan.DirectTargets ?? new List<AIDirectExecutionTarget>())
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.TargetId))
                    .Select(item => new AIValidationCandidate
                    {
                        Value = item.TargetId,
                        Code = item.TargetId,
                        Name = item.ObjectName,
                        ObjectType = item.ObjectType,
                        Action = item.Action,
                        Metadata = new JObject
                        {
                            ["parent_object_type"] = item.ParentObjectType == null ? JValue.CreateNull() : new JValue(item.ParentObjectType),
                            ["parent_object_name"] = item.ParentObjectName == null ? JValue.CreateNull() : new JValue(item.ParentObjectName)
                        }
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// Reads planned objects from the pending scope plan if there is one, otherwise from the
        /// approved scope plan. The query must be non-null because its ExpectedObjectTypes is read.
        /// </summary>
        private List<AIValidationCandidate> ResolvePlannedObjectCandidates(AIValidationCandidateQuery query)
        {
            JObject planJson;
            AIExecutionPlan plan;
            lock (planSync)
            {
                plan = GetActivePlanUnsafe();
                JObject pendingOrScopePlan = plan.PendingScopeExecutionPlan ?? plan.ScopeExecutionPlan;
                // The chosen plan JSON is deep-cloned under the lock, so the reads after the lock
                // is released work on a separate copy.
                planJson = pendingOrScopePlan == null ? null : (JObject)pendingOrScopePlan.DeepClone();
            }

            // A missing plan, or a planned_objects value that is absent or not an array, yields an
            // empty list.
            JArray objects = planJson == null ? null : planJson["planned_objects"] as JArray;
            if (objects == null)
            {
                return new List<AIValidationCandidate>();
            }

            HashSet<string> expectedTypes = new HashSet<string>(
                query.ExpectedObjectTypes ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);

            return objects
                .OfType<JObject>()
                .Where(item => expectedTypes.Count == 0 || expectedTypes.Contains(item.Value<string>("object_type")))
                .Select(item => new AIValidationCandidate
                {
                    Value = item.Value<string>("object_ref"),
                    ObjectRef = item.Value<string>("object_ref"),
                    Code = item.Value<string>("existing_object_code"),
                    Name = item.Value<string>("name"),
                    FormulaIdent = item.Value<string>("formula_ident"),
                    ObjectType = item.Value<string>("object_type"),
                    SubcontractId = item.Value<string>("subcontract_ref")
                })
                .ToList();
        }

        /// <summary>
        /// Unlike planned objects, subcontracts are read only from the approved ScopeExecutionPlan,
        /// never from the pending one.
        /// </summary>
        private List<AIValidationCandidate> ResolveSubcontractCandidates(AIValidationCandidateQuery query)
        {
            JObject planJson;
            AIExecutionPlan plan;
            lock (planSync)
            {
                plan = GetActivePlanUnsafe();
                planJson = plan.ScopeExecutionPlan == null ? null : (JObject)plan.ScopeExecutionPlan.DeepClone();
            }

            JArray subcontracts = planJson == null ? null : planJson["subcontracts"] as JArray;
            if (subcontracts == null)
            {
                return new List<AIValidationCandidate>();
            }

            return subcontracts
                .OfType<JObject>()
                .Where(item => string.IsNullOrWhiteSpace(query.StageId)
                    || string.Equals(item.Value<string>("stage_id"), query.StageId, StringComparison.OrdinalIgnoreCase))
                .Select(item => new AIValidationCandidate
                {
                    Value = item.Value<string>("subcontract_id"),
                    SubcontractId = item.Value<string>("subcontract_id"),
                    StageId = item.Value<string>("stage_id"),
                    ObjectRef = item.Value<string>("entity_ref"),
                    ObjectType = item.Value<string>("entity_type"),
                    Name = item.Value<string>("purpose")
                })
                .ToList();
        }

        /// <summary>
        /// Lists the active plan's stage states, skipping null states and blank ids. A null
        /// StageStates dictionary gives an empty list.
        /// </summary>
        private List<AIValidationCandidate> ResolveStageCandidates()
        {
            lock (planSync)
            {
                AIExecutionPlan plan = GetActivePlanUnsafe();
                return (plan.StageStates ?? new Dictionary<string, AIExecutionStageState>())
                    .Values
                    .Where(stage => stage != null && !string.IsNullOrWhiteSpace(stage.StageId))
                    .Select(stage => new AIValidationCandidate
                    {
                        Value = stage.StageId,
                        StageId = stage.StageId,
                        Code = stage.StageId,
                        Name = stage.StageName
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// propertyName picks an array inside the fetched dictionary object. It also picks the
        /// candidate type, compared case-sensitively: "attributes" gives DicAttribute,
        /// "hierarchies" gives UserHierarchy, and any other name gives SavedSelection.
        /// </summary>
        private List<AIValidationCandidate> ResolveDictionaryStructureCandidates(AIValidationCandidateQuery query, string propertyName)
        {
            // The dictionary code comes only from Filters["dictionary_code"]. If it is missing or
            // blank, nothing is fetched.
            string dictionaryCode = query == null || query.Filters == null
                ? null
                : query.Filters.Value<string>("dictionary_code");
            if (string.IsNullOrWhiteSpace(dictionaryCode))
            {
                return new List<AIValidationCandidate>();
            }

            MShGnObjectInfo objectInfo = operationHost.GetObject(dictionaryCode, false, true, true, true, 100, true);
            JObject dictionary = objectInfo == null ? null : objectInfo.Dictionary;
            // A missing dictionary, or a property that is absent or not an array, yields an empty
            // list.
            JArray items = dictionary == null ? null : dictionary[propertyName] as JArray;
            if (items == null)
            {
                return new List<AIValidationCandidate>();
            }

            List<AIValidationCandidate> candidates = new List<AIValidationCandidate>();
            for (int i = 0; i < items.Count; i++)
            {
                JObject item = items[i] as JObject;
                if (item == null)
                {
                    continue;
                }

                // objCode takes precedence over code, and likewise objName over name below.
                string code = item.Value<string>("objCode") ?? item.Value<string>("code");
                // For RequiredValueKind "index", Value is the position in the raw array, counting
                // skipped non-object entries. For example, [object, number, object] yields the
                // values "0" and "2".
                string value = string.Equals(query.RequiredValueKind, "index", StringComparison.OrdinalIgnoreCase)
                    ? Convert.ToString(i)
                    : code;
                candidates.Add(new AIValidationCandidate
                {
                    Value = value,
                    Code = code,
                    Name = item.Value<string>("objName") ?? item.Value<string>("name"),
                    FormulaIdent = item.Value<string>("formulaIdent"),
                    ObjectType = propertyName == "attributes" ? "DicAttribute" : (propertyName == "hierarchies" ? "UserHierarchy" : "SavedSelection"),
                    ParentCode = dictionaryCode,
                    Metadata = new JObject
                    {
                        ["index"] = i,
                        ["details"] = item.DeepClone()
                    }
                });
            }

            return candidates;
        }

        /// <summary>
        /// Fetches one page of values at offset 0 with limit 21. It then records the host's total
        /// count in the caller's query as Filters["resolved_total_count"], creating Filters when it
        /// is null. A null query gets no count written.
        /// </summary>
        private List<AIValidationCandidate> ResolveDictionaryValueCandidates(AIValidationCandidateQuery query, string nameContains)
        {
            int totalCount;
            List<AIValidationCandidate> candidates = ResolveDictionaryValueCandidatePage(query, nameContains, 0, 21, out totalCount);
            if (query != null)
            {
                if (query.Filters == null)
                {
                    query.Filters = new JObject();
                }

                query.Filters["resolved_total_count"] = totalCount;
            }

            return candidates;
        }

        private List<AIValidationCandidate> ResolveDictionaryValueCandidatePage(AIValidationCandidateQuery query, string nameContains, int offset, int limit, out int totalCount)
        {
            // totalCount is zeroed first so that every early return reports 0. It takes the host's
            // TotalCount only when a page with values comes back.
            totalCount = 0;
            string dictionaryCode = query == null || query.Filters == null
                ? null
                : query.Filters.Value<string>("dictionary_code");
            if (string.IsNullOrWhiteSpace(dictionaryCode))
            {
                return new List<AIValidationCandidate>();
            }

            MShDictionaryValuesPage page = operationHost.GetDictionaryValues(dictionaryCode, null, nameContains, offset, limit, false, true);
            if (page == null || page.Values == null)
            {
                return new List<AIValidationCandidate>();
            }

            totalCount = page.TotalCount;

            // Value and Code both prefer valCode over code, and Name prefers valName over name.
            // Metadata is a deep copy of the whole raw value object.
            return page.Values
                .Select(item => new AIValidationCandidate
                {
                    Value = item.Value<string>("valCode") ?? item.Value<string>("code"),
                    Code = item.Value<string>("valCode") ?? item.Value<string>("code"),
                    Name = item.Value<string>("valName") ?? item.Value<string>("name"),
                    ParentCode = dictionaryCode,
                    Metadata = (JObject)item.DeepClone()
                })
                .ToList();
        }
    }
}
