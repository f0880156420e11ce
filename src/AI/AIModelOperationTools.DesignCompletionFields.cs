/*
 * Normalizes stage output JSON produced for a model plan before it is used.
 * NormalizeTypedStageOutputShape deep-copies a stage's output, runs the shared alias and
 * runtime-enrichment steps, then branches on the stage id to stage-specific shaping. For the
 * design_completion stage it ends with NormalizeDesignCompletionDeterministicFields, which
 * rewrites planned_objects in place using facts from the current model snapshot: it fills a
 * missing action, resolves owners of reused objects and strips their parent fields, gives reused
 * dictionaries a value_source, canonicalizes DicAttribute value types and repairs Area layout
 * dictionary entries. Each applied repair appends a readable notice to the caller's list.
 * HasSemanticRequirement decides whether an existing token counts as filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Mutates stageOutput in place, so the caller sees changes on the same object, and adds
        /// one notice per applied repair. It returns without changes when stageOutput or its
        /// planned_objects array is missing. The two preliminary normalizers run before the
        /// per-object pass, so the per-object rules see their results.
        /// </summary>
        private void NormalizeDesignCompletionDeterministicFields(
            JObject stageOutput,
            IList<string> notices)
        {
            if (stageOutput == null) return;
            JArray plannedObjects = stageOutput["planned_objects"] as JArray;
            if (plannedObjects == null) return;
            // planned_objects is read again after each preliminary normalizer because they receive
            // the whole stageOutput, and the loop should work on whatever the property holds after
            // them rather than on the reference captured earlier.
            NormalizeDesignCall1CanonicalTimeSystemDictionaries(stageOutput, notices);
            plannedObjects = stageOutput["planned_objects"] as JArray;
            if (plannedObjects == null) return;
            NormalizeDesignHierarchyTypeByOwner(stageOutput, notices);
            plannedObjects = stageOutput["planned_objects"] as JArray;

            // Все deterministic owner/type facts для reuse берутся из CURRENT_MODEL.
            var snapshot = operationHost.GetCompactModelTreeSnapshot();
            // A null snapshot or a null Objects list is treated as an empty model; reuse
            // resolution then falls back to the fields declared on the planned object itself.
            List<AICompactModelTreeObject> snapshotObjects = snapshot != null
                ? snapshot.Objects ?? new List<AICompactModelTreeObject>()
                : new List<AICompactModelTreeObject>();
            // Keys are object ids compared case-insensitively. Deleted entries and blank ids are
            // dropped, and when several live entries share an id the first in snapshot order wins,
            // so ToDictionary cannot throw on duplicates.
            Dictionary<string, AICompactModelTreeObject> currentObjects = snapshotObjects
                .Where(obj => obj != null &&
                              !obj.IsDeleted &&
                              !string.IsNullOrWhiteSpace(obj.ObjectId))
                .GroupBy(obj => obj.ObjectId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // Fixed list of the object entries, used both for iteration and as the candidate set
            // for parent lookups; non-object items in planned_objects are ignored.
            List<JObject> plannedObjectList = plannedObjects.OfType<JObject>().ToList();

            foreach (JObject plannedObject in plannedObjectList)
            {
                // The raw action goes through NormalizeScopeLifecycleAction, and every later
                // comparison against it is case-insensitive.
                string action = NormalizeScopeLifecycleAction(plannedObject.Value<string>("action"));
                string existingObjectCode = plannedObject.Value<string>("existing_object_code");
                // Create is assumed only when both action and existing_object_code are blank.
                // Example: {object_ref:"x"} gets action=create plus a notice, while
                // {existing_object_code:"D1"} with no action is left as is here.
                if (string.IsNullOrWhiteSpace(action) &&
                    string.IsNullOrWhiteSpace(existingObjectCode))
                {
                    plannedObject["action"] = "create";
                    action = "create";
                    AddNormalizationNotice(
                        notices,
                        "Call 2: planned_object '" +
                        (plannedObject.Value<string>("object_ref") ?? "?") +
                        "' без existing_object_code получил единственный допустимый action=create.");
                }

                // For reuse the owner is resolved in priority order: first the parent recorded in
                // the current model, mapped to the planned object that reuses that parent id; then
                // the object's own parent_ref; then parent_existing_object_code, mapped to the
                // planned object reusing that code. The first non-blank object_ref found wins.
                if (string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase))
                {
                    string existingParentCode = existingObjectCode;
                    AICompactModelTreeObject existingObject;
                    string resolvedParentRef = null;
                    if (!string.IsNullOrWhiteSpace(existingParentCode) &&
                        currentObjects.TryGetValue(existingParentCode, out existingObject) &&
                        !string.IsNullOrWhiteSpace(existingObject.ParentId))
                    {
                        // Example: existing_object_code "D1" whose model ParentId is "P1", with
                        // another planned entry {existing_object_code:"P1", object_ref:"dict_p"},
                        // resolves to "dict_p". If no planned entry reuses "P1", resolution falls
                        // through to the declared fields.
                        JObject parentPlanned = plannedObjectList.FirstOrDefault(
                            candidate => string.Equals(
                                candidate.Value<string>("existing_object_code"),
                                existingObject.ParentId,
                                StringComparison.OrdinalIgnoreCase));
                        resolvedParentRef = parentPlanned == null
                            ? null
                            : parentPlanned.Value<string>("object_ref");
                    }
                    if (string.IsNullOrWhiteSpace(resolvedParentRef))
                    {
                        // parent_ref is read here, before the structural parent fields are removed
                        // further down; this fallback depends on that order.
                        resolvedParentRef = plannedObject.Value<string>("parent_ref");
                    }
                    if (string.IsNullOrWhiteSpace(resolvedParentRef))
                    {
                        string declaredParentCode =
                            plannedObject.Value<string>("parent_existing_object_code");
                        // With a blank declared code the predicate rejects every candidate, so the
                        // result stays null and no relation is added.
                        JObject parentPlanned = plannedObjectList.FirstOrDefault(
                            candidate => !string.IsNullOrWhiteSpace(declaredParentCode) &&
                                         string.Equals(
                                             candidate.Value<string>("existing_object_code"),
                                             declaredParentCode,
                                             StringComparison.OrdinalIgnoreCase));
                        resolvedParentRef = parentPlanned == null
                            ? null
                            : parentPlanned.Value<string>("object_ref");
                    }
                    // The resolved owner is recorded as a relation rather than a structural
                    // parent. related_object_refs is created when missing, and replaced when it is
                    // not an array. A value already present under any casing is not added again,
                    // so repeated runs add nothing new.
                    if (!string.IsNullOrWhiteSpace(resolvedParentRef))
                    {
                        JArray relationRefs = plannedObject["related_object_refs"] as JArray;
                        if (relationRefs == null)
                        {
                            relationRefs = new JArray();
                            plannedObject["related_object_refs"] = relationRefs;
                        }
                        if (!relationRefs.Values<string>().Contains(
                                resolvedParentRef,
                                StringComparer.OrdinalIgnoreCase))
                        {
                            relationRefs.Add(resolvedParentRef);
                            AddNormalizationNotice(
                                notices,
                                "Call 2: reuse planned_object '" +
                                (plannedObject.Value<string>("object_ref") ?? "?") +
                                "' получил owner relation '" +
                                resolvedParentRef +
                                "' из фактического CURRENT_MODEL parent binding.");
                        }
                    }

                    // Structural parent fields are removed from every reuse object, whether or not
                    // an owner was resolved. Names are matched case-insensitively, only the first
                    // property matching each name is removed, and a property holding JSON null is
                    // kept and does not trigger the notice.
                    bool removedStructuralParentField = false;
                    JProperty parentRefField = plannedObject.Properties()
                        .FirstOrDefault(property => string.Equals(
                            property.Name,
                            "parent_ref",
                            StringComparison.OrdinalIgnoreCase));
                    if (parentRefField != null &&
                        parentRefField.Value != null &&
                        parentRefField.Value.Type != JTokenType.Null)
                    {
                        parentRefField.Remove();
                        removedStructuralParentField = true;
                    }
                    JProperty parentCodeField = plannedObject.Properties()
                        .FirstOrDefault(property => string.Equals(
                            property.Name,
                            "parent_existing_object_code",
                            StringComparison.OrdinalIgnoreCase));
                    if (parentCodeField != null &&
                        parentCodeField.Value != null &&
                        parentCodeField.Value.Type != JTokenType.Null)
                    {
                        parentCodeField.Remove();
                        removedStructuralParentField = true;
                    }
                    // One notice per object covers the removal of either or both fields.
                    if (removedStructuralParentField)
                    {
                        AddNormalizationNotice(
                            notices,
                            "Call 2: у reuse planned_object '" +
                            (plannedObject.Value<string>("object_ref") ?? "?") +
                            "' structural parent fields удалены после deterministic owner resolution из CURRENT_MODEL.");
                    }
                }

                string normalizedObjectType = AIScopeObjectTypeCatalog.NormalizeKnownType(
                    plannedObject.Value<string>("object_type"));
                // Applies only to the three dictionary kinds when reused with a non-blank
                // existing_object_code. design_details is created when missing, or replaced when
                // not an object. value_source is written only when HasSemanticRequirement finds it
                // empty, so a filled value_source is never overwritten. Example:
                // existing_object_code "D1" with no value_source gets
                // {kind:"existing_model_object", object_code:"D1", source:"CURRENT_MODEL"}.
                if ((string.Equals(normalizedObjectType, "SystemDictionary", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(normalizedObjectType, "UserDictionary", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(normalizedObjectType, "UserDictionaryAlias", StringComparison.OrdinalIgnoreCase)) &&
                    string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(plannedObject.Value<string>("existing_object_code")))
                {
                    JObject reuseDetails = plannedObject["design_details"] as JObject;
                    if (reuseDetails == null)
                    {
                        reuseDetails = new JObject();
                        plannedObject["design_details"] = reuseDetails;
                    }
                    if (!HasSemanticRequirement(reuseDetails["value_source"]))
                    {
                        reuseDetails["value_source"] = new JObject
                        {
                            ["kind"] = "existing_model_object",
                            ["object_code"] = plannedObject.Value<string>("existing_object_code"),
                            ["source"] = "CURRENT_MODEL"
                        };
                        AddNormalizationNotice(
                            notices,
                            "Call 2: Dictionary '" +
                            (plannedObject.Value<string>("object_ref") ?? "?") +
                            "' action=reuse получил deterministic value_source из existing_object_code='" +
                            plannedObject.Value<string>("existing_object_code") + "'.");
                    }
                }

                // DicAttribute rules apply whatever the action is, not only for reuse.
                if (string.Equals(normalizedObjectType, "DicAttribute", StringComparison.OrdinalIgnoreCase))
                {
                    JObject attrDetails = plannedObject["design_details"] as JObject;
                    if (attrDetails == null)
                    {
                        attrDetails = new JObject();
                        plannedObject["design_details"] = attrDetails;
                    }
                    // attribute_type is treated as another name for value_type. It is copied only
                    // when value_type is blank, and the attribute_type property is removed
                    // whenever present, so value_type wins when both are set. Example:
                    // {attribute_type:"X"} becomes {value_type:"X"}; {attribute_type:"A",
                    // value_type:"B"} keeps "B" and drops "A".
                    string attrType = attrDetails.Value<string>("attribute_type");
                    if (string.IsNullOrWhiteSpace(attrDetails.Value<string>("value_type")) &&
                        !string.IsNullOrWhiteSpace(attrType))
                    {
                        attrDetails["value_type"] = attrType;
                        AddNormalizationNotice(
                            notices,
                            "Call 2: DicAttribute '" +
                            (plannedObject.Value<string>("object_ref") ?? "?") +
                            "'.design_details.attribute_type нормализован в canonical value_type.");
                    }
                    if (attrDetails.Property("attribute_type") != null)
                        attrDetails.Remove("attribute_type");

                    // The TEXT default is considered only when parent_ref names a planned
                    // UserDictionary whose action is create; attributes of reused dictionaries or
                    // other owner types are skipped.
                    string parentRef = plannedObject.Value<string>("parent_ref");
                    JObject parentDictionary = plannedObjects.OfType<JObject>().FirstOrDefault(
                        candidate => string.Equals(
                            candidate.Value<string>("object_ref"),
                            parentRef,
                            StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(
                                AIScopeObjectTypeCatalog.NormalizeKnownType(candidate.Value<string>("object_type")),
                                "UserDictionary",
                                StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(
                                NormalizeScopeLifecycleAction(candidate.Value<string>("action")),
                                "create",
                                StringComparison.OrdinalIgnoreCase));
                    if (parentDictionary != null)
                    {
                        // "First" means the earliest DicAttribute in planned_objects order with
                        // the same parent_ref, chosen regardless of whether it already has a
                        // value_type. Only that one can receive TEXT, and only if its value_type
                        // is still blank after the attribute_type step. Example: untyped
                        // attributes A then B under new dictionary "dict_x": A gets TEXT, B stays
                        // blank.
                        JObject firstAttribute = plannedObjects.OfType<JObject>().FirstOrDefault(
                            candidate => string.Equals(
                                AIScopeObjectTypeCatalog.NormalizeKnownType(candidate.Value<string>("object_type")),
                                "DicAttribute",
                                StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(
                                    candidate.Value<string>("parent_ref"),
                                    parentRef,
                                    StringComparison.OrdinalIgnoreCase));
                        if (ReferenceEquals(firstAttribute, plannedObject) &&
                            string.IsNullOrWhiteSpace(attrDetails.Value<string>("value_type")))
                        {
                            attrDetails["value_type"] = "TEXT";
                            AddNormalizationNotice(
                                notices,
                                "Call 2: первый DicAttribute нового UserDictionary '" +
                                parentRef + "' получил единственное допустимое value_type=TEXT.");
                        }
                    }
                }

                // Processing of any non-Area object ends here; the rest of the loop body only
                // touches Area layouts.
                if (!string.Equals(normalizedObjectType, "Area", StringComparison.OrdinalIgnoreCase))
                    continue;
                // When design_details, layout or layout.dictionaries is missing or of the wrong
                // JSON type, the Area is skipped unchanged. Non-object entries inside dictionaries
                // are ignored.
                JObject areaDetails = plannedObject["design_details"] as JObject;
                JObject layout = areaDetails == null ? null : areaDetails["layout"] as JObject;
                JArray dictionaries = layout == null ? null : layout["dictionaries"] as JArray;
                if (dictionaries == null) continue;
                foreach (JObject dictionary in dictionaries.OfType<JObject>())
                {
                    // Единственный допустимый канонический layout-ref — массив selection_refs[].
                    // Старый скалярный selection_ref приводится к этому же
                    // runtime-контракту, чтобы общая валидация не теряла конкретную причину.
                    if (!(dictionary["selection_refs"] is JArray))
                    {
                        // This runs when selection_refs is missing or not an array, so a non-array
                        // value there is replaced. A blank selection_ref yields an empty array,
                        // which means an entry with neither field still gets selection_refs:[] and
                        // a notice. Removing selection_ref when it is absent has no effect.
                        string selectionRef = dictionary.Value<string>("selection_ref");
                        dictionary["selection_refs"] = string.IsNullOrWhiteSpace(selectionRef)
                            ? new JArray()
                            : new JArray(selectionRef);
                        dictionary.Remove("selection_ref");
                        AddNormalizationNotice(
                            notices,
                            "Call 2: layout.selection_ref нормализован runtime в selection_refs[] для dictionary_ref='" +
                            (dictionary.Value<string>("dictionary_ref") ?? "?") + "'.");
                    }

                    // A missing, non-array or empty displayed_fields becomes ["CODE"]; a non-empty
                    // array is kept whatever its items are.
                    JArray displayedFields = dictionary["displayed_fields"] as JArray;
                    if (displayedFields == null || displayedFields.Count == 0)
                    {
                        dictionary["displayed_fields"] = new JArray("CODE");
                        AddNormalizationNotice(
                            notices,
                            "Call 2: пустой layout.displayed_fields для dictionary_ref='" +
                            (dictionary.Value<string>("dictionary_ref") ?? "?") +
                            "' нормализован runtime в единственный default [\"CODE\"].");
                    }
                }
            }
        }

        /// <summary>
        /// Counts a token as filled only when it carries content: a non-empty array, an object with
        /// at least one property, or a non-blank string. null, JSON null, [], {}, "  " and any
        /// number or boolean all count as empty, so for example value_source: 0 would be replaced
        /// by the caller.
        /// </summary>
        private static bool HasSemanticRequirement(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return false;
            JArray array = token as JArray;
            if (array != null) return array.Count > 0;
            JObject obj = token as JObject;
            if (obj != null) return obj.HasValues;
            return token.Type == JTokenType.String &&
                   !string.IsNullOrWhiteSpace(token.Value<string>());
        }

        /// <summary>
        /// Works on a deep clone, so the caller's stageOutput is not modified; a null input becomes
        /// an empty object that still goes through every step. Alias normalization and runtime
        /// enrichment run for every stage before the stage-specific branch, and stage ids are
        /// matched case-insensitively.
        /// </summary>
        private JObject NormalizeTypedStageOutputShape(
            AIExecutionPlan activePlan,
            string stageId,
            JObject stageOutput,
            IEnumerable<AIPreparedModelOperation> stageOperations,
            IList<string> normalizationNotices)
        {
            JObject normalized = stageOutput == null
                ? new JObject()
                : (JObject)stageOutput.DeepClone();
            NormalizeTechnicalStageOutputAliases(normalized);
            EnrichTechnicalStageOutputFromRuntime(
                activePlan,
                stageId,
                normalized,
                stageOperations);
            // design_completion returns early, so none of the wrapper or binding steps below apply
            // to it. Its three steps run in this order and end with the deterministic pass, which
            // edits planned_objects inside the clone.
            if (string.Equals(stageId, "design_completion", StringComparison.OrdinalIgnoreCase))
            {
                CompileDesignCompletionDelta(activePlan, normalized, normalizationNotices);
                NormalizeDesignCompletionCoreFields(activePlan, normalized, normalizationNotices);
                NormalizeDesignCompletionDeterministicFields(normalized, normalizationNotices);
                return normalized;
            }
            // For the five wrapped stages, NormalizeRuntimeWrapper is called with the wrapper
            // property name and that stage's list of keys. This runs before the per-stage blocks
            // below, which read the wrapper object by the same name. general_parameters has no
            // wrapper and is shaped on the root object.
            if (string.Equals(stageId, "time_periods", StringComparison.OrdinalIgnoreCase))
                NormalizeRuntimeWrapper(normalized, "time_runtime", new[] { "dictionary", "business_mode", "parameter_bindings", "date_attribute_bindings", "selection_bindings", "selection_requirement_bindings", "hierarchy_bindings", "validation" });
            else if (string.Equals(stageId, "dictionaries", StringComparison.OrdinalIgnoreCase))
                NormalizeRuntimeWrapper(normalized, "dictionary_runtime", new[] { "dictionary_bindings", "dependency_checks" });
            else if (string.Equals(stageId, "workbooks_and_sheets", StringComparison.OrdinalIgnoreCase))
                NormalizeRuntimeWrapper(normalized, "workbook_runtime", new[] { "workbook_bindings", "validation" });
            else if (string.Equals(stageId, "area_structure", StringComparison.OrdinalIgnoreCase))
                NormalizeRuntimeWrapper(normalized, "area_runtime", new[] { "area_bindings", "validation" });
            else if (string.Equals(stageId, "area_formulas", StringComparison.OrdinalIgnoreCase))
                NormalizeRuntimeWrapper(normalized, "formula_runtime", new[] { "area_bindings", "validation" });
            // Root-level parameter_bindings is passed with its ordered list of field names, then
            // the non-blocking field pass runs with the plan and the notice list.
            if (string.Equals(stageId, "general_parameters", StringComparison.OrdinalIgnoreCase))
            {
                NormalizeObjectMapProperty(normalized, "parameter_bindings", new[] { "role", "parameter_role", "design_ref", "formula_ident", "parameter_code" });
                NormalizeGeneralParametersNonBlockingFields(activePlan, normalized, normalizationNotices);
                return normalized;
            }

            if (string.Equals(stageId, "time_periods", StringComparison.OrdinalIgnoreCase))
            {
                // When time_runtime is missing or not an object at this point, the clone is
                // returned without binding normalization; otherwise each of the four binding maps
                // is handled with its own field list.
                JObject timeRuntime = normalized["time_runtime"] as JObject;
                if (timeRuntime == null) return normalized;
                NormalizeObjectMapProperty(timeRuntime, "parameter_bindings", new[] { "role", "parameter_role", "formula_ident", "parameter_code" });
                NormalizeObjectMapProperty(timeRuntime, "date_attribute_bindings", new[] { "role", "attribute_role", "formula_ident", "attribute_code", "object_code" });
                NormalizeObjectMapProperty(timeRuntime, "selection_bindings", new[] { "role", "selection_role", "requirement_ref", "formula_ident", "object_code", "name" });
                NormalizeObjectMapProperty(timeRuntime, "selection_requirement_bindings", new[] { "requirement_ref", "selection_requirement_ref", "design_ref", "formula_ident", "object_code", "name" });
                return normalized;
            }

            if (string.Equals(stageId, "dictionaries", StringComparison.OrdinalIgnoreCase))
            {
                JObject dictionaryRuntime = normalized["dictionary_runtime"] as JObject;
                if (dictionaryRuntime == null) return normalized;
                NormalizeObjectMapProperty(dictionaryRuntime, "dictionary_bindings", new[] { "design_ref", "dictionary_ref", "object_ref", "formula_ident", "object_code", "name" });
                JObject dictionaryBindings = dictionaryRuntime["dictionary_bindings"] as JObject;
                // Properties are copied with ToList before the loop, so changes the inner calls
                // make to the bindings object cannot break the enumeration. A missing bindings map
                // iterates an empty object, and non-object values are skipped. Each dictionary has
                // its four nested maps handled before display-attribute and value-summary
                // normalization.
                foreach (JProperty dictionaryProperty in (dictionaryBindings ?? new JObject()).Properties().ToList())
                {
                    JObject dictionary = dictionaryProperty.Value as JObject;
                    if (dictionary == null) continue;
                    NormalizeObjectMapProperty(dictionary, "attribute_bindings", new[] { "design_ref", "attribute_ref", "object_ref", "formula_ident", "object_code", "name" });
                    NormalizeObjectMapProperty(dictionary, "hierarchy_bindings", new[] { "design_ref", "hierarchy_ref", "object_ref", "formula_ident", "object_code", "name" });
                    NormalizeObjectMapProperty(dictionary, "selection_bindings", new[] { "design_ref", "selection_ref", "requirement_ref", "formula_ident", "object_code", "name" });
                    NormalizeObjectMapProperty(dictionary, "selection_requirement_bindings", new[] { "requirement_ref", "selection_requirement_ref", "design_ref", "formula_ident", "object_code", "name" });
                    NormalizeDictionaryDisplayAttribute(dictionary);
                    // value_summary is passed as null when it is missing or not an object.
                    NormalizeDictionaryValueSummary(dictionary["value_summary"] as JObject);
                }
                return normalized;
            }

            if (string.Equals(stageId, "workbooks_and_sheets", StringComparison.OrdinalIgnoreCase))
            {
                JObject workbookRuntime = normalized["workbook_runtime"] as JObject;
                if (workbookRuntime == null) return normalized;
                NormalizeObjectMapProperty(workbookRuntime, "workbook_bindings", new[] { "workbook_ref", "design_ref", "object_ref", "formula_ident", "object_code", "name" });
                JObject workbookBindings = workbookRuntime["workbook_bindings"] as JObject;
                foreach (JProperty workbookProperty in (workbookBindings ?? new JObject()).Properties().ToList())
                {
                    JObject workbook = workbookProperty.Value as JObject;
                    if (workbook == null) continue;
                    // The fallback built from the active scope plan is tried only when
                    // NormalizeObjectMapProperty returns false for a workbook's worksheets.
                    if (!NormalizeObjectMapProperty(workbook, "worksheets", new[] { "worksheet_ref", "design_ref", "object_ref", "formula_ident", "object_code", "name" }))
                        NormalizeObjectMapPropertyFromScopePlan(activePlan, workbook, "worksheets");
                }
                // The non-blocking pass runs once on the whole workbook_runtime, after every
                // workbook has been visited.
                NormalizeWorkbookRuntimeNonBlockingFields(activePlan, workbookRuntime, normalizationNotices);
                return normalized;
            }

            if (string.Equals(stageId, "area_structure", StringComparison.OrdinalIgnoreCase))
            {
                JObject areaRuntime = normalized["area_runtime"] as JObject;
                if (areaRuntime == null) return normalized;
                NormalizeObjectMapProperty(areaRuntime, "area_bindings", new[] { "area_ref", "design_ref", "object_ref", "formula_ident", "object_code", "name" });
                JObject areaBindings = areaRuntime["area_bindings"] as JObject;
                // Areas follow the same copy-then-iterate pattern; each object-valued area has its
                // explicit and inherited dictionary maps and its measure map handled.
                foreach (JProperty areaProperty in (areaBindings ?? new JObject()).Properties().ToList())
                {
                    JObject area = areaProperty.Value as JObject;
                    if (area == null) continue;
                    NormalizeObjectMapProperty(area, "explicit_dictionaries", new[] { "dictionary_ref", "design_ref", "runtime_ref", "object_ref", "formula_ident", "object_code", "name" });
                    NormalizeObjectMapProperty(area, "inherited_dictionaries", new[] { "dictionary_ref", "design_ref", "runtime_ref", "object_ref", "formula_ident", "object_code", "name" });
                    NormalizeObjectMapProperty(area, "measure_bindings", new[] { "measure_ref", "variable_ref", "design_ref", "measure_idnt", "formula_ident", "val_code", "name" });
                }
                return normalized;
            }

            if (string.Equals(stageId, "area_formulas", StringComparison.OrdinalIgnoreCase))
            {
                JObject formulaRuntime = normalized["formula_runtime"] as JObject;
                if (formulaRuntime == null) return normalized;
                // formula_runtime is handled on three levels: area_bindings, then each area's
                // rule_bindings, then each rule's selection requirement and hierarchy strategy
                // maps, with every level iterating a copied property list and skipping non-object
                // values.
                NormalizeObjectMapProperty(formulaRuntime, "area_bindings", new[] { "area_ref", "design_ref", "object_ref", "formula_ident", "object_code", "name" });
                JObject areaBindings = formulaRuntime["area_bindings"] as JObject;
                foreach (JProperty areaProperty in (areaBindings ?? new JObject()).Properties().ToList())
                {
                    JObject area = areaProperty.Value as JObject;
                    if (area == null) continue;
                    NormalizeObjectMapProperty(area, "rule_bindings", new[] { "rule_ref", "formula_rule_ref", "design_ref", "formula_ident", "object_code", "name" });
                    JObject ruleBindings = area["rule_bindings"] as JObject;
                    foreach (JProperty ruleProperty in (ruleBindings ?? new JObject()).Properties().ToList())
                    {
                        JObject rule = ruleProperty.Value as JObject;
                        if (rule == null) continue;
                        NormalizeObjectMapProperty(rule, "resolved_selection_requirements", new[] { "requirement_ref", "selection_requirement_ref", "design_ref", "formula_ident", "object_code", "name" });
                        NormalizeObjectMapProperty(rule, "hierarchy_strategies", new[] { "dictionary_ref", "strategy_ref", "hierarchy_ref", "design_ref", "formula_ident", "object_code", "name" });
                    }
                }
                return normalized;
            }

            // Only stage ids matched by none of the branches above reach this point, returning the
            // clone after the shared steps.
            return normalized;
        }
    }
}
