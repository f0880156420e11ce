/*
 * Repairs an AI design plan JSON in place and records each repair as a notice.
 * NormalizeDesignCall1UniqueRepairs first runs the canonical time system dictionary normalization.
 * It then fills missing arrays, moves legacy field names to their canonical ones, forces the
 * lifecycle action of some object types, and links children to a parent when exactly one candidate
 * parent exists. It also lists each Area's measures, lifts blocked load fill methods into
 * blocking_requirements and recomputes requires_user_input. Last, it calls
 * NormalizeDesignHierarchyTypeByOwner, which corrects hierarchy object types using the current
 * model tree snapshot or the parent dictionary's type, and then NormalizeDesignCall1UniqueParents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Runtime-слой типовых MOPR-операций AI-модели.
    /// </summary>
    public sealed partial class AIModelOperationTools
    {
        // Normalize the design call1 unique repairs and mutate in-memory state.
        private void NormalizeDesignCall1UniqueRepairs(JObject plan, IList<string> notices)
        {
            // A null plan, or a planned_objects value that is missing or not an array, ends the
            // method with nothing changed, and requires_user_input is not recomputed.
            JArray plannedObjects = plan == null ? null : plan["planned_objects"] as JArray;
            if (plannedObjects == null)
            {
                return;
            }

            NormalizeDesignCall1CanonicalTimeSystemDictionaries(plan, notices);
            // planned_objects is read again after the time system dictionary normalization, so
            // every list below is built from the array that call leaves on the plan.
            plannedObjects = plan["planned_objects"] as JArray;
            // Only JObject entries are kept; scalars or nested arrays in planned_objects are
            // ignored by every later step. This same list is passed to
            // NormalizeDesignCall1UniqueParents at the end.
            List<JObject> items = plannedObjects == null ? new List<JObject>() : plannedObjects.OfType<JObject>().ToList();
            List<JObject> dictionaries = items.Where(item => new[] { "SystemDictionary", "UserDictionary", "UserDictionaryAlias" }.Contains(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), StringComparer.OrdinalIgnoreCase)).ToList();
            // Object kinds are matched on the normalized type, case-insensitively; Workbook and
            // WorkbookWithDic are the candidate parents for worksheets.
            List<JObject> structures = items.Where(item => new[] { "Workbook", "WorkbookWithDic" }.Contains(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), StringComparer.OrdinalIgnoreCase)).ToList();
            List<JObject> worksheets = items.Where(item => new[] { "Worksheet", "WorksheetWithDic" }.Contains(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), StringComparer.OrdinalIgnoreCase)).ToList();
            List<JObject> areas = items.Where(item => string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), "Area", StringComparison.OrdinalIgnoreCase)).ToList();
            JObject taskDefinition = (plan["design_basis"] as JObject)?["task_definition"] as JObject;
            // Only a missing property or a JSON null is replaced by an empty array. A present
            // non-array value such as a string is left as it is and produces no notice.
            Action<JObject, string, string> ensureArray = (owner, propertyName, pathLabel) =>
            {
                if (owner == null)
                {
                    return;
                }
                JToken token = owner[propertyName];
                if (token != null && token.Type != JTokenType.Null)
                {
                    return;
                }
                owner[propertyName] = new JArray();
                AddNormalizationNotice(notices, "Call 1: отсутствующий массив " + pathLabel + " нормализован runtime в [].");
            };
            // unresolved is ensured only when design_basis.task_definition already exists; neither
            // object is created here.
            if (taskDefinition != null) ensureArray(taskDefinition, "unresolved", "/design_basis/task_definition/unresolved");
            ensureArray(plan, "blocking_requirements", "/blocking_requirements");
            foreach (JObject item in items)
            {
                string objectRef = item.Value<string>("object_ref") ?? "?";
                // The index in the path label counts only object entries, so it can differ from
                // the raw array position when planned_objects holds non-object values.
                ensureArray(item, "related_object_refs", "/planned_objects[" + items.IndexOf(item).ToString() + "]/related_object_refs");
                JObject details = item["design_details"] as JObject;
                string objectType = AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type"));
                // For a reuse item, both structural parent fields are cleared whenever either one
                // is set, because existing_object_code alone identifies the object.
                if (string.Equals(NormalizeScopeLifecycleAction(item.Value<string>("action")), "reuse", StringComparison.OrdinalIgnoreCase) &&
                    (!string.IsNullOrWhiteSpace(item.Value<string>("parent_ref")) || !string.IsNullOrWhiteSpace(item.Value<string>("parent_existing_object_code"))))
                {
                    item["parent_ref"] = JValue.CreateNull();
                    item["parent_existing_object_code"] = JValue.CreateNull();
                    AddNormalizationNotice(notices, "Call 1: reuse planned_object '" + objectRef + "' очищен от лишнего structural parent; existing_object_code остается source of identity.");
                }
                // This compares the raw action, not the normalized one, so any spelling other than
                // "reuse" is rewritten to the literal "reuse" and gets a notice.
                if (string.Equals(objectType, "SystemDictionary", StringComparison.OrdinalIgnoreCase) && !string.Equals(item.Value<string>("action"), "reuse", StringComparison.OrdinalIgnoreCase))
                {
                    item["action"] = "reuse";
                    AddNormalizationNotice(notices, "Call 1: SystemDictionary '" + objectRef + "' имеет единственно допустимый semantic action=reuse; runtime применил его автоматически.");
                }
                // Items without a design_details object skip the per-type repairs below but have
                // already received the action and parent repairs above.
                if (details == null)
                {
                    continue;
                }
                if (new[] { "SystemDictionary", "UserDictionary", "UserDictionaryAlias" }.Contains(objectType, StringComparer.OrdinalIgnoreCase))
                {
                    ensureArray(details, "hierarchy_requirements", objectRef + ".design_details.hierarchy_requirements");
                    ensureArray(details, "selection_requirements", objectRef + ".design_details.selection_requirements");
                    // Rows from both requirement arrays are handled together, and non-object rows
                    // are skipped.
                    foreach (JObject row in new[] { details["hierarchy_requirements"] as JArray, details["selection_requirements"] as JArray }.Where(array => array != null).SelectMany(array => array.OfType<JObject>()))
                    {
                        // description moves to semantic only when semantic is absent or null and
                        // description is a string; if both are present, nothing changes.
                        if ((row["semantic"] == null || row["semantic"].Type == JTokenType.Null) && row["description"] != null && row["description"].Type == JTokenType.String)
                        {
                            row["semantic"] = row["description"].DeepClone();
                            row.Remove("description");
                            AddNormalizationNotice(notices, "Call 1: requirement.description нормализован runtime в canonical semantic для Dictionary '" + objectRef + "'.");
                        }
                    }
                }
                else if (string.Equals(objectType, "Area", StringComparison.OrdinalIgnoreCase))
                {
                    JArray rows = details["slice_requirements"] as JArray;
                    // Each object row of slice_requirements gets a selection_requirement_refs
                    // array; a missing slice_requirements array is not created.
                    foreach (JObject row in (rows ?? new JArray()).OfType<JObject>()) ensureArray(row, "selection_requirement_refs", objectRef + ".slice_requirements.selection_requirement_refs");
                }
                else if (string.Equals(objectType, "AreaMeasure", StringComparison.OrdinalIgnoreCase))
                {
                    JArray rows = details["fill_methods"] as JArray;
                    foreach (JObject row in (rows ?? new JArray()).OfType<JObject>())
                    {
                        if ((row["method"] == null || row["method"].Type == JTokenType.Null) && row["fill_method"] != null && row["fill_method"].Type == JTokenType.String)
                        {
                            string legacyMethod = row.Value<string>("fill_method");
                            // The legacy value is moved only when, after trimming and lowercasing,
                            // it is one of the five known methods. For example, " Load " becomes
                            // method "load", while an unknown value stays in fill_method and
                            // method stays missing.
                            if (new[] { "input", "load", "copy", "formula", "aggregation" }.Contains((legacyMethod ?? string.Empty).Trim().ToLowerInvariant()))
                            {
                                row["method"] = (legacyMethod ?? string.Empty).Trim().ToLowerInvariant();
                                row.Remove("fill_method");
                                AddNormalizationNotice(notices, "Call 1: " + objectRef + ".fill_methods legacy field fill_method нормализован runtime в canonical method.");
                            }
                        }
                        // This runs for every fill_methods row, whether or not the legacy field
                        // was migrated.
                        ensureArray(row, "selection_requirement_refs", objectRef + ".fill_methods.selection_requirement_refs");
                    }
                }
                else if (string.Equals(objectType, "VersionParameterStructure", StringComparison.OrdinalIgnoreCase))
                {
                    // Any action that does not normalize to create, or any existing_object_code,
                    // forces the canonical form. For example, action "reuse" with an existing code
                    // becomes action "create" with the code and both parent fields set to null.
                    if (!string.Equals(NormalizeScopeLifecycleAction(item.Value<string>("action")), "create", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(item.Value<string>("existing_object_code")))
                    {
                        item["action"] = "create";
                        item["existing_object_code"] = JValue.CreateNull();
                        item["parent_ref"] = JValue.CreateNull();
                        item["parent_existing_object_code"] = JValue.CreateNull();
                        AddNormalizationNotice(notices, "Call 1: VersionParameterStructure '" + objectRef + "' нормализован в canonical action=create без GnCode; lifecycle существующих ParN задается только parameter_specs.");
                    }
                    JArray specs = details["parameter_specs"] as JArray;
                    foreach (JObject spec in (specs ?? new JArray()).OfType<JObject>())
                    {
                        // role moves to semantic_role under the same rule as description: only
                        // when semantic_role is absent or null and role is a string.
                        if ((spec["semantic_role"] == null || spec["semantic_role"].Type == JTokenType.Null) && spec["role"] != null && spec["role"].Type == JTokenType.String)
                        {
                            spec["semantic_role"] = spec["role"].DeepClone();
                            spec.Remove("role");
                            AddNormalizationNotice(notices, "Call 1: VersionParameterStructure parameter_specs.role нормализован runtime в semantic_role.");
                        }
                    }
                }
            }

            // Links each child to the single candidate parent. Zero or several candidates leave
            // every child untouched, and children that already have a parent or whose raw action
            // is reuse are skipped. For example, one Workbook W with worksheets S1 and S2 gives
            // both worksheets parent_ref W, but areas get no parent because there are two
            // worksheets.
            Action<IEnumerable<JObject>, List<JObject>, string> attachUniqueParent = (children, parents, label) =>
            {
                if (parents.Count != 1)
                {
                    return;
                }
                string parentRef = parents[0].Value<string>("object_ref");
                foreach (JObject child in children)
                {
                    if (!string.IsNullOrWhiteSpace(child.Value<string>("parent_ref")) ||
                        !string.IsNullOrWhiteSpace(child.Value<string>("parent_existing_object_code")) ||
                        string.Equals(child.Value<string>("action"), "reuse", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    child["parent_ref"] = parentRef;
                    AddNormalizationNotice(notices, "Call 1: " + label + " '" + (child.Value<string>("object_ref") ?? "?") + "' автоматически связан с единственным допустимым parent '" + parentRef + "'.");
                }
            };
            attachUniqueParent(worksheets, structures, "Worksheet");
            attachUniqueParent(areas, worksheets, "Area");
            // Measures must be attached before the loop below, because that loop collects measures
            // by parent_ref and so also counts links set here.
            attachUniqueParent(items.Where(item => string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), "AreaMeasure", StringComparison.OrdinalIgnoreCase)), areas, "AreaMeasure");
            // Each Area gets the object_ref of every AreaMeasure whose parent_ref equals the
            // Area's ref, case-insensitively, added once.
            foreach (JObject area in areas)
            {
                string areaRef = area.Value<string>("object_ref");
                JArray relatedRefs = area["related_object_refs"] as JArray;
                // The array was already ensured above, so this branch replaces only a
                // related_object_refs value that is present but not an array.
                if (relatedRefs == null)
                {
                    relatedRefs = new JArray();
                    area["related_object_refs"] = relatedRefs;
                }
                foreach (string measureRef in items.Where(item => string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), "AreaMeasure", StringComparison.OrdinalIgnoreCase)
                                                               && string.Equals(item.Value<string>("parent_ref"), areaRef, StringComparison.OrdinalIgnoreCase))
                                                     .Select(item => item.Value<string>("object_ref"))
                                                     .Where(value => !string.IsNullOrWhiteSpace(value)))
                {
                    if (!relatedRefs.Values<string>().Contains(measureRef, StringComparer.OrdinalIgnoreCase))
                    {
                        relatedRefs.Add(measureRef);
                        AddNormalizationNotice(notices, "Call 1: Area '" + areaRef + "'.related_object_refs дополнен однозначно принадлежащим AreaMeasure '" + measureRef + "'.");
                    }
                }
            }
            // A blocking_requirements value that is not an array is replaced by an empty array,
            // which drops its previous content.
            JArray planBlocking = plan["blocking_requirements"] as JArray;
            if (planBlocking == null)
            {
                planBlocking = new JArray();
                plan["blocking_requirements"] = planBlocking;
            }
            // Existing non-blank entries seed a case-insensitive set, so an entry that differs
            // only in case is not added twice.
            HashSet<string> blockingValues = new HashSet<string>(planBlocking.Values<string>().Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
            bool hasLoadBlocking = false;
            foreach (JObject measure in items.Where(item => string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), "AreaMeasure", StringComparison.OrdinalIgnoreCase)))
            {
                string measureRef = measure.Value<string>("object_ref") ?? "?";
                JObject details = measure["design_details"] as JObject ?? new JObject();
                foreach (JObject method in (details["fill_methods"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    // Only methods with method "load" and materialization_status "blocked", both
                    // compared case-insensitively, count as blocking.
                    if (!string.Equals(method.Value<string>("method"), "load", StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(method.Value<string>("materialization_status"), "blocked", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // The flag is set even when the matching entry is already in
                    // blocking_requirements.
                    hasLoadBlocking = true;
                    string methodRef = method.Value<string>("method_ref") ?? "?";
                    string blocker = method.Value<string>("blocker");
                    // For measure "M1" and method_ref "fm1" with a blank blocker, the entry is
                    // "M1/fm1: DESIGN blocker"; a non-blank blocker is trimmed and used instead.
                    string normalized = measureRef + "/" + methodRef + ": " + (string.IsNullOrWhiteSpace(blocker) ? "DESIGN blocker" : blocker.Trim());
                    if (blockingValues.Add(normalized))
                    {
                        planBlocking.Add(normalized);
                        AddNormalizationNotice(notices, "Call 1: blocked fill_method '" + measureRef + "/" + methodRef + "' поднят runtime в blocking_requirements.");
                    }
                }
            }
            // The flag is true if task_definition.unresolved has entries, if blocking_requirements
            // has any entry (including ones that were already present), or if a blocked load
            // method was found.
            bool requiresUserInput = (taskDefinition != null && (taskDefinition["unresolved"] as JArray ?? new JArray()).Count > 0) || planBlocking.Count > 0 || hasLoadBlocking;
            bool previousRequiresUserInput = plan["requires_user_input"] != null && plan["requires_user_input"].Type == JTokenType.Boolean;
            bool oldRequiresUserInput = previousRequiresUserInput && plan.Value<bool>("requires_user_input");
            plan["requires_user_input"] = requiresUserInput;
            // A notice is added when the stored value was missing or not a JSON boolean, even if
            // the new value matches it, or when the boolean value changed.
            if (!previousRequiresUserInput || oldRequiresUserInput != requiresUserInput)
            {
                AddNormalizationNotice(notices, "Call 1: requires_user_input детерминированно пересчитан runtime из unresolved/blocking requirements.");
            }
            // Both calls run after all repairs above, so they see the final parent links and
            // action values.
            NormalizeDesignHierarchyTypeByOwner(plan, notices);
            NormalizeDesignCall1UniqueParents(plan, items, notices);
        }

        // Приводит technical type hierarchy planned_object к типу, подтвержденному существующим объектом или его Dictionary-владельцем.
        private void NormalizeDesignHierarchyTypeByOwner(JObject plan, IList<string> notices)
        {
            // The method ends silently when the plan or its planned_objects array is missing.
            JArray plannedObjects = plan == null ? null : plan["planned_objects"] as JArray;
            if (plannedObjects == null)
            {
                return;
            }

            List<JObject> plannedItems = plannedObjects.OfType<JObject>().ToList();
            // When object_ref values repeat, ignoring case, the first planned object with that ref
            // is used for parent lookup.
            Dictionary<string, JObject> plannedByRef = plannedItems
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("object_ref")))
                .GroupBy(item => item.Value<string>("object_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // The snapshot of the current model is read once per call. A null snapshot or object
            // list gives an empty list, and deleted or null objects are dropped.
            AICompactModelTreeSnapshot snapshot = operationHost.GetCompactModelTreeSnapshot();
            List<AICompactModelTreeObject> objects = snapshot == null
                ? new List<AICompactModelTreeObject>()
                : (snapshot.Objects ?? new List<AICompactModelTreeObject>()).Where(item => item != null && !item.IsDeleted).ToList();
            // Existing objects are keyed by ObjectId, case-insensitively, keeping the first object
            // when IDs repeat.
            Dictionary<string, AICompactModelTreeObject> existingByCode = objects
                .Where(item => !string.IsNullOrWhiteSpace(item.ObjectId))
                .GroupBy(item => item.ObjectId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // These descriptors are passed to GetCanonicalSnapshotObjectType to resolve the
            // canonical type of snapshot objects.
            List<AIExecutionObjectTypeDescriptor> descriptors = GetExecutionObjectTypeCatalog().ObjectTypes
                .Where(item => item != null)
                .ToList();

            // Only items stored as UserHierarchy or SystemHierarchy are examined; all other
            // planned objects are left untouched.
            foreach (JObject item in plannedItems)
            {
                string storedType = AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type"));
                if (!string.Equals(storedType, "UserHierarchy", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(storedType, "SystemHierarchy", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string ownerType = null;
                string action = NormalizeScopeLifecycleAction(item.Value<string>("action"));
                string existingCode = item.Value<string>("existing_object_code");
                AICompactModelTreeObject existing;
                // The first source of evidence is a reuse item whose existing_object_code is found
                // in the snapshot and whose canonical type is itself a hierarchy type.
                if (string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(existingCode) &&
                    existingByCode.TryGetValue(existingCode, out existing))
                {
                    string existingType = AIScopeObjectTypeCatalog.NormalizeKnownType(GetCanonicalSnapshotObjectType(existing, descriptors));
                    if (string.Equals(existingType, "UserHierarchy", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(existingType, "SystemHierarchy", StringComparison.OrdinalIgnoreCase))
                    {
                        ownerType = existingType;
                    }
                }

                // The fallback derives the type from the parent. A planned parent_ref wins, and
                // parent_existing_object_code is consulted only when parent_ref is blank or
                // matches no planned ref.
                if (string.IsNullOrWhiteSpace(ownerType))
                {
                    string parentType = null;
                    string parentRef = item.Value<string>("parent_ref");
                    JObject plannedParent;
                    if (!string.IsNullOrWhiteSpace(parentRef) && plannedByRef.TryGetValue(parentRef, out plannedParent))
                    {
                        parentType = AIScopeObjectTypeCatalog.NormalizeKnownType(plannedParent.Value<string>("object_type"));
                    }
                    else
                    {
                        string parentCode = item.Value<string>("parent_existing_object_code");
                        AICompactModelTreeObject parentExisting;
                        if (!string.IsNullOrWhiteSpace(parentCode) && existingByCode.TryGetValue(parentCode, out parentExisting))
                        {
                            parentType = AIScopeObjectTypeCatalog.NormalizeKnownType(GetCanonicalSnapshotObjectType(parentExisting, descriptors));
                        }
                    }
                    // A SystemDictionary parent means SystemHierarchy; a UserDictionary or
                    // UserDictionaryAlias parent means UserHierarchy. Any other parent type gives
                    // no evidence.
                    if (string.Equals(parentType, "SystemDictionary", StringComparison.OrdinalIgnoreCase))
                    {
                        ownerType = "SystemHierarchy";
                    }
                    else if (string.Equals(parentType, "UserDictionary", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(parentType, "UserDictionaryAlias", StringComparison.OrdinalIgnoreCase))
                    {
                        ownerType = "UserHierarchy";
                    }
                }

                // The type is left unchanged when there is no evidence or it already matches. For
                // example, a UserHierarchy whose parent_ref points to a planned SystemDictionary
                // becomes SystemHierarchy.
                if (string.IsNullOrWhiteSpace(ownerType) || string.Equals(storedType, ownerType, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Only object_type is rewritten; the semantic fields of the item are left
                // unchanged.
                item["object_type"] = ownerType;
                AddNormalizationNotice(notices, "DESIGN: hierarchy planned_object '" + (item.Value<string>("object_ref") ?? "?") +
                                                "' technical type '" + storedType + "' заменен runtime на '" + ownerType +
                                                "' по подтвержденной identity объекта; semantic target не изменялся.");
            }
        }
    }
}
