/*
 * Checks a version-5 design plan JSON object and appends one readable message per problem to the
 * caller's list, so a single run reports every defect instead of stopping at the first. After the
 * legacy shape check passes, it checks the top-level fields and then walks planned_objects in
 * ordered passes. The first pass indexes object_ref values, the second resolves parent and related
 * links, and later passes apply rules per object type for VersionParameterStructure, dictionaries,
 * Areas with their AreaMeasures, and WorkbookWithDic/WorksheetWithDic containers. The dictionary
 * pass fills shared requirement collections that the Area, fill-method and container passes read,
 * so that pass must stay ahead of them. Ref and keyword comparisons are case-insensitive.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{
    public static partial class AIHighLevelTaskStageCatalog
    {
        /// <summary>
        /// Returns nothing; callers learn the outcome only from the entries added to errors. The
        /// method adds messages only and never removes or clears existing entries.
        /// </summary>
        private static void ValidateDesignPlanV5(JObject value, List<string> errors)
        {
            // A failed shape check ends validation here, so none of the semantic checks below run
            // on a structurally broken object and no follow-on errors pile up.
            if (!ValidateLegacyDesignV5RuntimeJsonShape(value, errors))
                return;

            // The goal must be a real JSON string token that is not blank. A number, object or
            // whitespace-only string is rejected.
            var goal = value["goal"];
            if (goal == null || goal.Type != JTokenType.String || string.IsNullOrWhiteSpace(goal.Value<string>()))
                errors.Add("execution_plan.goal должен содержать цель разработки/доработки.");

            // A missing solution_kind comes back as null, which matches neither allowed value, so
            // it is reported the same way as a misspelled one.
            var solutionKind = value.Value<string>("solution_kind");
            if (!string.Equals(solutionKind, "design_only", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(solutionKind, "design_and_execute", StringComparison.OrdinalIgnoreCase))
                errors.Add("execution_plan.solution_kind допускает только design_only или design_and_execute.");

            // A missing or non-object design_basis makes basis null, and the null-conditional
            // access turns that into the same "task_definition required" error.
            var basis = value["design_basis"] as JObject;
            var taskDefinition = basis?["task_definition"] as JObject;
            if (taskDefinition == null)
                errors.Add("execution_plan.design_basis.task_definition обязателен.");
            else
            {
                if (string.IsNullOrWhiteSpace(taskDefinition.Value<string>("goal")))
                    errors.Add("task_definition.goal обязателен.");
                // An unresolved list is required even when it is empty. Only the token type is
                // checked here, not its contents.
                if (!(taskDefinition["unresolved"] is JArray))
                    errors.Add("task_definition.unresolved должен быть массивом.");
            }

            // Every check from here to the end depends on this array. When planned_objects is
            // missing, none of them run, including the requires_user_input and
            // blocking_requirements checks at the bottom.
            var plannedArray = value["planned_objects"] as JArray;
            if (plannedArray == null)
            {
                errors.Add("execution_plan.planned_objects должен быть массивом.");
            }
            else
            {
                // refs holds each non-blank object_ref seen so far. byRef maps a ref to its first
                // item only, so a later duplicate is reported and never replaces the indexed item.
                var refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var actions = new HashSet<string>(new[] { "create", "reuse", "edit", "delete" }, StringComparer.OrdinalIgnoreCase);
                var byRef = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < plannedArray.Count; i++)
                {
                    // Non-object entries are reported and skipped here. The later passes drop them
                    // through OfType<JObject> or the same type test.
                    if (!(plannedArray[i] is JObject item))
                    {
                        errors.Add($"planned_objects[{i}] должен быть объектом.");
                        continue;
                    }

                    var objectRef = item.Value<string>("object_ref");
                    // The type is normalized before any check. The per-type filters further down
                    // use the same normalization, so this pass and those filters agree on which
                    // items are dictionaries, Areas and so on.
                    var objectType = AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type"));
                    var name = item.Value<string>("name");
                    var action = item.Value<string>("action");

                    // Duplicates are detected case-insensitively. For example, "Sales" followed by
                    // "sales" yields one uniqueness error, and byRef keeps the first item.
                    if (string.IsNullOrWhiteSpace(objectRef))
                        errors.Add($"planned_objects[{i}].object_ref обязателен.");
                    else if (!refs.Add(objectRef))
                        errors.Add($"planned_objects.object_ref должен быть уникальным: {objectRef}.");
                    else
                        byRef[objectRef] = item;

                    if (string.IsNullOrWhiteSpace(objectType))
                        errors.Add($"planned_objects[{i}].object_type должен быть точным ObjectType каталога АЭТ.");
                    else if (!IsDesignStructureCoreObjectType(objectType))
                        errors.Add($"planned_objects[{i}].object_type={objectType} не допускается в Call 1. Допустимы core Dictionary, Workbook/Worksheet, Area, AreaMeasure и VersionParameterStructure общих параметров.");

                    if (string.IsNullOrWhiteSpace(name))
                        errors.Add($"planned_objects[{i}].name обязателен.");

                    // A missing action becomes an empty string, which is not in the set, so it
                    // fails like any unknown verb instead of throwing.
                    if (!actions.Contains(action ?? string.Empty))
                        errors.Add($"planned_objects[{i}].action допускает create/reuse/edit/delete.");

                    // This compares the normalized type, so a SystemDictionary written in any
                    // letter case must use reuse.
                    if (string.Equals(objectType, "SystemDictionary", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase))
                        errors.Add($"planned_objects[{i}] SystemDictionary на Call 1 допускает только action=reuse текущего системного справочника.");

                    // Reuse points at an object that already exists, so it needs the code of that
                    // object.
                    if (string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(item.Value<string>("existing_object_code")))
                        errors.Add($"planned_objects[{i}] reuse требует existing_object_code.");

                    // A reused object is already placed in the existing model. Giving it either
                    // kind of parent link is reported as an error.
                    if (string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase)
                        && (!string.IsNullOrWhiteSpace(item.Value<string>("parent_ref"))
                            || !string.IsNullOrWhiteSpace(item.Value<string>("parent_existing_object_code"))))
                        errors.Add($"planned_objects[{i}] action=reuse уже идентифицирует существующий объект через existing_object_code; parent_ref и parent_existing_object_code для reuse не задавай.");
                }

                // This second pass runs only after refs is complete, so a parent_ref or related
                // ref may point to an item that appears later in the array. For example, item 0
                // with parent_ref "b" resolves when item 1 declares object_ref "b".
                for (var i = 0; i < plannedArray.Count; i++)
                {
                    if (!(plannedArray[i] is JObject item))
                        continue;

                    var parentRef = item.Value<string>("parent_ref");
                    var existingParentCode = item.Value<string>("parent_existing_object_code");
                    // The two parent fields are mutually exclusive. One names a planned item and
                    // the other an existing model object, so having both is reported.
                    if (!string.IsNullOrWhiteSpace(parentRef) && !string.IsNullOrWhiteSpace(existingParentCode))
                        errors.Add($"planned_objects[{i}] содержит две родительские связи. Оставь parent_ref для planned parent либо parent_existing_object_code для существующего CURRENT_MODEL parent.");

                    // Only existence among planned refs is checked here. The type of the parent is
                    // not checked in this pass.
                    if (!string.IsNullOrWhiteSpace(parentRef) && !refs.Contains(parentRef))
                        errors.Add($"planned_objects[{i}].parent_ref='{parentRef}' не найден среди planned_objects.object_ref.");

                    // The related_object_refs array is required on every object even when it is
                    // empty. Blank entries inside it are ignored and only non-blank unknown refs
                    // are reported.
                    var related = item["related_object_refs"] as JArray;
                    if (related == null)
                    {
                        errors.Add($"planned_objects[{i}].related_object_refs должен быть массивом object_ref.");
                    }
                    else
                    {
                        foreach (var relatedRef in related.Values<string>())
                        {
                            if (!string.IsNullOrWhiteSpace(relatedRef) && !refs.Contains(relatedRef))
                                errors.Add($"planned_objects[{i}].related_object_refs содержит неизвестный object_ref='{relatedRef}'.");
                        }
                    }
                }

                // VersionParameterStructure is treated as one aggregate container for all shared
                // parameters. A second one is reported, and each instance is still checked
                // individually below.
                var vpsItems = plannedArray
                    .OfType<JObject>()
                    .Where(item => string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")),
                        "VersionParameterStructure", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (vpsItems.Count > 1)
                    errors.Add("Call 1 допускает один агрегатный VersionParameterStructure; все общие параметры описываются в его design_details.parameter_specs.");

                foreach (var vpsItem in vpsItems)
                {
                    var vpsRef = vpsItem.Value<string>("object_ref") ?? "?";
                    // The raw action is compared here without normalization, unlike the parameter
                    // specs below, so only a literal create (any case) passes.
                    if (!string.Equals(vpsItem.Value<string>("action"), "create", StringComparison.OrdinalIgnoreCase))
                        errors.Add($"VersionParameterStructure '{vpsRef}' является агрегатной DESIGN-структурой и использует canonical action=create; reuse/edit/delete задаются только на parameter_specs.");
                    if (!string.IsNullOrWhiteSpace(vpsItem.Value<string>("existing_object_code")))
                        errors.Add($"VersionParameterStructure '{vpsRef}' не имеет собственного GnCode; existing_object_code не задается.");

                    var vpsDetails = vpsItem["design_details"] as JObject;
                    var specs = vpsDetails?["parameter_specs"] as JArray;
                    // A missing or empty spec list ends the checks for this structure, because the
                    // per-spec rules below would have nothing to examine.
                    if (specs == null || specs.Count == 0)
                    {
                        errors.Add($"VersionParameterStructure '{vpsRef}'.design_details.parameter_specs должен содержать состав требуемых общих параметров без значений конкретной версии.");
                        continue;
                    }
                    // Both sets are local to one structure, so parameter refs and semantic roles
                    // only have to be unique within the same VersionParameterStructure.
                    var seenParameterRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var seenSemanticRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Non-object specs are skipped silently by OfType, so they produce no error of
                    // their own.
                    foreach (var spec in specs.OfType<JObject>())
                    {
                        var parameterRef = spec.Value<string>("parameter_ref");
                        // A blank ref and a repeated ref produce the same message. A case-only
                        // repeat such as "P1" and "p1" counts as a repeat.
                        if (string.IsNullOrWhiteSpace(parameterRef) || !seenParameterRefs.Add(parameterRef))
                            errors.Add($"VersionParameterStructure '{vpsRef}': каждый parameter_specs должен иметь уникальный parameter_ref.");
                        if (string.IsNullOrWhiteSpace(spec.Value<string>("name")))
                            errors.Add($"VersionParameterStructure '{vpsRef}': каждый parameter_specs должен иметь name.");
                        var semanticRole = spec.Value<string>("semantic_role");
                        if (string.IsNullOrWhiteSpace(semanticRole))
                            errors.Add($"VersionParameterStructure '{vpsRef}': каждый parameter_specs должен иметь semantic_role, отражающую реальную роль параметра.");
                        else if (!seenSemanticRoles.Add(semanticRole))
                            errors.Add($"VersionParameterStructure '{vpsRef}': semantic_role='{semanticRole}' дублируется. Одна semantic role должна быть представлена ровно одним parameter_spec.");
                        // The spec action goes through NormalizePlannedExecutionAction before the
                        // whitelist check, so whatever that method maps to one of the four verbs
                        // is accepted.
                        var specAction = AIConversationService.NormalizePlannedExecutionAction(spec.Value<string>("action"));
                        if (!new[] { "create", "reuse", "edit", "delete" }.Contains(specAction, StringComparer.OrdinalIgnoreCase))
                            errors.Add($"VersionParameterStructure '{vpsRef}': каждый parameter_spec требует action=create|reuse|edit|delete.");
                        // Reuse of a parameter requires the exact existing parameter_code, which
                        // matches the rule for reused planned objects.
                        if (string.Equals(specAction, "reuse", StringComparison.OrdinalIgnoreCase)
                            && string.IsNullOrWhiteSpace(spec.Value<string>("parameter_code")))
                            errors.Add($"VersionParameterStructure '{vpsRef}': parameter_spec action=reuse требует точный существующий parameter_code.");
                    }
                }

                // These collections are shared across all dictionaries and are passed only to the
                // ValidateSemanticRequirements calls below. The Area slice, fill-method and
                // container checks then resolve requirement refs against them.
                var selectionValuesByRef = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var selectionRefOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var hierarchyRefOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // All three dictionary kinds take part, including UserDictionaryAlias. Requirement
                // refs from any of them can be referenced later.
                var dictionaryPlans = plannedArray
                    .OfType<JObject>()
                    .Where(item => new[] { "UserDictionary", "SystemDictionary", "UserDictionaryAlias" }
                        .Contains(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), StringComparer.OrdinalIgnoreCase))
                    .ToList();
                foreach (var dict in dictionaryPlans)
                {
                    var objectRef = dict.Value<string>("object_ref") ?? "?";
                    var designDetails = dict["design_details"] as JObject;
                    // Without design_details, this dictionary's requirements are never passed to
                    // the shared collections. Later references to them are then reported as
                    // unknown as well.
                    if (designDetails == null)
                    {
                        errors.Add($"Dictionary '{objectRef}' должен иметь design_details с requirements Call 1.");
                        continue;
                    }

                    // The value must be a JSON boolean token. A string such as "true" or a number
                    // is rejected.
                    if (designDetails["aggregation_required"] == null
                        || designDetails["aggregation_required"].Type != JTokenType.Boolean)
                        errors.Add($"Dictionary '{objectRef}'.design_details.aggregation_required должен быть boolean.");
                    var hierarchyReqs = designDetails["hierarchy_requirements"] as JArray;
                    var selectionReqs = designDetails["selection_requirements"] as JArray;
                    if (hierarchyReqs == null)
                        errors.Add($"Dictionary '{objectRef}'.design_details.hierarchy_requirements должен быть массивом semantic requirements.");
                    if (selectionReqs == null)
                        errors.Add($"Dictionary '{objectRef}'.design_details.selection_requirements должен быть массивом semantic requirements.");
                    // Both calls share selectionValuesByRef, but each gets its own owner map.
                    // Hierarchy owners go to hierarchyRefOwners and selection owners go to
                    // selectionRefOwners. The calls run even when an array was reported missing
                    // just above.
                    ValidateSemanticRequirements(objectRef, "hierarchy_requirements", hierarchyReqs, selectionValuesByRef, hierarchyRefOwners, errors);
                    ValidateSemanticRequirements(objectRef, "selection_requirements", selectionReqs, selectionValuesByRef, selectionRefOwners, errors);

                    // The type test guards the Value<bool> read, and it also means this rule fires
                    // only when aggregation_required is a real true. A missing or empty hierarchy
                    // list then counts as no hierarchy.
                    if (designDetails["aggregation_required"]?.Type == JTokenType.Boolean
                        && designDetails.Value<bool>("aggregation_required")
                        && (hierarchyReqs == null || hierarchyReqs.Count == 0))
                        errors.Add($"Dictionary '{objectRef}' требует агрегацию/итоги, но hierarchy_requirements пуст. Сформулируй хотя бы одно семантическое требование к иерархии итогов.");
                }

                var areaPlans = plannedArray.OfType<JObject>()
                    .Where(item => string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")),
                        "Area", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                var measurePlans = plannedArray.OfType<JObject>()
                    .Where(item => string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")),
                        "AreaMeasure", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                foreach (var areaPlan in areaPlans)
                {
                    var areaRef = areaPlan.Value<string>("object_ref") ?? "?";
                    var areaDetails = areaPlan["design_details"] as JObject;
                    var sliceReqs = areaDetails?["slice_requirements"] as JArray;
                    // A missing design_details, a missing slice list and an empty slice list all
                    // produce the same error. The measure checks for this Area still run
                    // afterwards.
                    if (sliceReqs == null || sliceReqs.Count == 0)
                    {
                        errors.Add($"Area '{areaRef}'.design_details.slice_requirements должен содержать полный набор срезов Area.");
                    }
                    else
                    {
                        // dimensions is local to one Area, so the same dictionary may slice
                        // several Areas but only once per Area.
                        var dimensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var sl in sliceReqs.OfType<JObject>())
                        {
                            var dimRef = sl.Value<string>("dictionary_ref");
                            var source = sl.Value<string>("source");
                            // The ref checks form a chain: blank, then unknown in byRef, then
                            // duplicate. byRef accepts any planned object_ref here, whatever its
                            // type.
                            if (string.IsNullOrWhiteSpace(dimRef))
                            {
                                errors.Add($"Area '{areaRef}' slice_requirement source='{source ?? "<null>"}' обязан содержать dictionary_ref; для source=own dictionary_ref mandatory.");
                            }
                            else if (!byRef.ContainsKey(dimRef))
                                errors.Add($"Area '{areaRef}' содержит slice_requirement с неизвестным dictionary_ref='{dimRef}'.");
                            else if (!dimensions.Add(dimRef))
                                errors.Add($"Area '{areaRef}' дублирует slice_requirement dictionary_ref='{dimRef}'.");
                            // The source check runs even when dictionary_ref was blank. One bad
                            // slice can therefore add both a missing-ref error and a bad-source
                            // error.
                            if (!string.Equals(source, "own", StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(source, "context", StringComparison.OrdinalIgnoreCase))
                                errors.Add($"Area '{areaRef}' slice dictionary_ref='{dimRef}' должен иметь source=own|context.");
                            // Deciding whether a container up the parent chain provides the
                            // dictionary is delegated to IsDictionaryProvidedByPlannedContainer,
                            // which receives byRef to follow planned refs.
                            if (string.Equals(source, "context", StringComparison.OrdinalIgnoreCase)
                                && !IsDictionaryProvidedByPlannedContainer(areaPlan, dimRef, byRef))
                                errors.Add($"Area '{areaRef}' slice dictionary_ref='{dimRef}' указан source=context, но ни planned WorkbookWithDic/WorksheetWithDic в цепочке родителей не передает этот Dictionary.");
                            // The array itself is mandatory but may be empty. Only non-blank
                            // entries are resolved.
                            var srefs = sl["selection_requirement_refs"] as JArray;
                            if (srefs == null)
                            {
                                errors.Add($"Area '{areaRef}' slice dictionary_ref='{dimRef}' должен иметь selection_requirement_refs массив (может быть пустым).");
                            }
                            else
                            {
                                foreach (var srefRaw in srefs.Values<string>())
                                {
                                    if (string.IsNullOrWhiteSpace(srefRaw))
                                        continue;
                                    // A ref must first exist in the shared set. The owner
                                    // comparison then applies only when selectionRefOwners has an
                                    // entry for it. For example, a ref owned by "dictB" on a slice
                                    // of "dictA" is reported.
                                    if (!selectionValuesByRef.Contains(srefRaw))
                                        errors.Add($"Area '{areaRef}' slice dictionary_ref='{dimRef}' ссылается на неизвестный semantic requirement_ref='{srefRaw}'.");
                                    else if (selectionRefOwners.TryGetValue(srefRaw, out var owner)
                                        && !string.Equals(owner, dimRef, StringComparison.OrdinalIgnoreCase))
                                        errors.Add($"Area '{areaRef}' slice dictionary_ref='{dimRef}' использует selection_requirement_ref='{srefRaw}', канонически определенный у другого Dictionary='{owner}'.");
                                }
                            }
                        }
                    }

                    // Measures are linked to the Area only by their parent_ref matching this
                    // Area's object_ref. When the Area has no object_ref, areaRef is "?" and only
                    // a measure whose parent_ref is literally "?" would match.
                    var measurePlansForArea = measurePlans
                        .Where(measure => string.Equals(measure.Value<string>("parent_ref"), areaRef, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    if (measurePlansForArea.Count == 0)
                        errors.Add($"Area '{areaRef}' должна иметь хотя бы один core planned AreaMeasure.");
                    // The link must run both ways: each child measure also has to be listed in the
                    // Area's related_object_refs. A missing related array is treated as empty
                    // here, so every child measure is reported.
                    foreach (var measure in measurePlansForArea)
                    {
                        var measureRef = measure.Value<string>("object_ref");
                        if (!((areaPlan["related_object_refs"] as JArray) ?? new JArray()).Values<string>()
                            .Contains(measureRef, StringComparer.OrdinalIgnoreCase))
                            errors.Add($"Area '{areaRef}'.related_object_refs должен содержать AreaMeasure '{measureRef}'.");
                    }
                }
                foreach (var measurePlan in measurePlans)
                {
                    var measureRef = measurePlan.Value<string>("object_ref") ?? "?";
                    var parentRef = measurePlan.Value<string>("parent_ref");
                    // This is the reverse check, made from the measure's side. A blank parent_ref,
                    // or one that names no planned Area, is reported even if the measure is
                    // otherwise valid.
                    if (string.IsNullOrWhiteSpace(parentRef)
                        || !areaPlans.Any(area => string.Equals(area.Value<string>("object_ref"), parentRef, StringComparison.OrdinalIgnoreCase)))
                        errors.Add($"AreaMeasure '{measureRef}' должен иметь parent_ref на core planned Area.");
                    var measureDetails = measurePlan["design_details"] as JObject;
                    var methods = measureDetails?["fill_methods"] as JArray;
                    if (methods == null || methods.Count == 0)
                    {
                        errors.Add($"AreaMeasure '{measureRef}'.design_details.fill_methods должен содержать хотя бы один способ заполнения.");
                    }
                    else
                    {
                        var seenMethodRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var fm in methods.OfType<JObject>())
                        {
                            var methodRef = fm.Value<string>("method_ref");
                            // method and materialization_status are trimmed and lowercased before
                            // comparison, so " Load " is accepted as load, while method_ref and
                            // data_scope are used as given.
                            var method = (fm.Value<string>("method") ?? string.Empty).Trim().ToLowerInvariant();
                            var dataScope = fm.Value<string>("data_scope");
                            var materializationStatus = (fm.Value<string>("materialization_status") ?? string.Empty).Trim().ToLowerInvariant();
                            // method_ref uniqueness is checked per measure only. Two different
                            // measures may reuse the same method_ref.
                            if (string.IsNullOrWhiteSpace(methodRef) || !seenMethodRefs.Add(methodRef))
                                errors.Add($"AreaMeasure '{measureRef}' каждый fill_method должен иметь уникальный method_ref.");
                            if (!new[] { "input", "load", "copy", "formula", "aggregation" }.Contains(method))
                                errors.Add($"AreaMeasure '{measureRef}' fill_method '{methodRef ?? "<null>"}' method='{method}' допускает input|load|copy|formula|aggregation. method_ref является уникальным semantic ID, а method — отдельным enum-полем.");
                            if (string.IsNullOrWhiteSpace(dataScope))
                                errors.Add($"AreaMeasure '{measureRef}' fill_method '{methodRef}' требует semantic data_scope.");
                            // Only load methods carry a materialization status. Ready requires a
                            // source and blocked requires a blocker, and both presence tests are
                            // delegated to HasSemanticRequirement.
                            if (string.Equals(method, "load", StringComparison.OrdinalIgnoreCase))
                            {
                                if (!new[] { "ready", "blocked" }.Contains(materializationStatus))
                                    errors.Add($"AreaMeasure '{measureRef}' fill_method '{methodRef}' method=load требует materialization_status=ready|blocked.");
                                if (string.Equals(materializationStatus, "blocked", StringComparison.OrdinalIgnoreCase)
                                    && !HasSemanticRequirement(fm["blocker"]))
                                    errors.Add($"AreaMeasure '{measureRef}' fill_method '{methodRef}' load materialization_status=blocked требует явный blocker; неизвестный source нельзя переносить в execution.");
                                if (string.Equals(materializationStatus, "ready", StringComparison.OrdinalIgnoreCase)
                                    && !HasSemanticRequirement(fm["source"]))
                                    errors.Add($"AreaMeasure '{measureRef}' fill_method '{methodRef}' load со status=ready требует design-time source; неизвестный источник должен быть status=blocked с blocker.");
                            }
                            // Like the Area slices, the array is required but may be empty.
                            var fmRefs = fm["selection_requirement_refs"] as JArray;
                            if (fmRefs == null)
                            {
                                errors.Add($"AreaMeasure '{measureRef}' fill_method '{methodRef}' должен иметь selection_requirement_refs массив (может быть пустым).");
                            }
                            else
                            {
                                // areaSliceDims collects the dictionary refs from the parent
                                // Area's slices. When the parent is missing or has no slices, the
                                // set is empty and the membership test below is skipped.
                                var areaSliceDims = new HashSet<string>(
                                    areaPlans.Where(area => string.Equals(area.Value<string>("object_ref"), parentRef, StringComparison.OrdinalIgnoreCase))
                                        .SelectMany(area => (area["design_details"] as JObject)?["slice_requirements"] as JArray ?? new JArray())
                                        .OfType<JObject>().Select(slice => slice.Value<string>("dictionary_ref"))
                                        .Where(val => !string.IsNullOrWhiteSpace(val)),
                                    StringComparer.OrdinalIgnoreCase);
                                foreach (var refRaw in fmRefs.Values<string>())
                                {
                                    if (string.IsNullOrWhiteSpace(refRaw)) continue;
                                    // Resolution here uses only selectionRefOwners, not the shared
                                    // selectionValuesByRef set, so the ref must have a recorded
                                    // owning dictionary.
                                    if (!selectionRefOwners.TryGetValue(refRaw, out var owner))
                                    {
                                        errors.Add($"AreaMeasure '{measureRef}' fill_method '{methodRef}' ссылается на неизвестный selection_requirement_ref='{refRaw}'. Ссылка должна разрешаться только в canonical Dictionary.selection_requirements.");
                                    }
                                    else if (areaSliceDims.Count > 0 && !areaSliceDims.Contains(owner))
                                        errors.Add($"AreaMeasure '{measureRef}' fill_method '{methodRef}' использует selection_requirement_ref='{refRaw}' Dictionary='{owner}', который не входит в slice_requirements родительской Area.");
                                }
                            }
                            // method was lowercased above, so the plain == comparison matches
                            // "Copy" or "COPY" as well.
                            if (method == "copy")
                            {
                                var sourceMeasureRef = fm.Value<string>("source_measure_ref");
                                // The copy source must name a planned AreaMeasure anywhere in the
                                // plan, not necessarily one under the same Area.
                                if (string.IsNullOrWhiteSpace(sourceMeasureRef)
                                    || !measurePlans.Any(candidate => string.Equals(candidate.Value<string>("object_ref"), sourceMeasureRef, StringComparison.OrdinalIgnoreCase)))
                                    errors.Add($"AreaMeasure '{measureRef}' fill_method copy требует source_measure_ref на core planned AreaMeasure.");
                            }
                            if (method == "aggregation" && string.IsNullOrWhiteSpace(fm.Value<string>("semantic_aggregation")))
                                errors.Add($"AreaMeasure '{measureRef}' fill_method aggregation требует semantic_aggregation.");
                        }
                    }
                }

                // Containers that supply a dictionary context to their children are checked last,
                // after the dictionary requirements and their owners have been collected.
                var contextualObjects = plannedArray.OfType<JObject>()
                    .Where(item => new[] { "WorkbookWithDic", "WorksheetWithDic" }.Contains(
                        AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), StringComparer.OrdinalIgnoreCase))
                    .ToList();
                foreach (var item in contextualObjects)
                {
                    var objectRef = item.Value<string>("object_ref") ?? "?";
                    var design = item["design_details"] as JObject;
                    var dictionaryRef = design?.Value<string>("dictionary_ref");
                    // The checks short-circuit, so providerDictionary is read only after
                    // TryGetValue succeeds. The ref must name a planned item of one of the three
                    // dictionary kinds.
                    if (string.IsNullOrWhiteSpace(dictionaryRef)
                        || !byRef.TryGetValue(dictionaryRef, out var providerDictionary)
                        || !new[] { "UserDictionary", "SystemDictionary", "UserDictionaryAlias" }.Contains(
                            AIScopeObjectTypeCatalog.NormalizeKnownType(providerDictionary.Value<string>("object_type")),
                            StringComparer.OrdinalIgnoreCase))
                        errors.Add($"{item.Value<string>("object_type")} '{objectRef}' должен иметь design_details.dictionary_ref на core planned Dictionary контекста.");
                    // This is checked even when dictionary_ref failed above, so a bad container
                    // can get both errors.
                    var selectionRef = design?.Value<string>("selection_requirement_ref");
                    if (string.IsNullOrWhiteSpace(selectionRef))
                    {
                        errors.Add($"{item.Value<string>("object_type")} '{objectRef}' должен иметь design_details.selection_requirement_ref на canonical Dictionary.selection_requirements (включая requirement со смыслом all/все значения, если ограничения нет).");
                    }
                    else if (!selectionRefOwners.TryGetValue(selectionRef, out var selectionOwner))
                        errors.Add($"{item.Value<string>("object_type")} '{objectRef}'.selection_requirement_ref='{selectionRef}' не найден среди canonical Dictionary.selection_requirements.");
                    else if (!string.Equals(selectionOwner, dictionaryRef, StringComparison.OrdinalIgnoreCase))
                        errors.Add($"{item.Value<string>("object_type")} '{objectRef}'.selection_requirement_ref='{selectionRef}' принадлежит Dictionary='{selectionOwner}', а контекстный dictionary_ref='{dictionaryRef}'.");
                }

                // These two top-level checks sit inside the planned_objects branch, so they run
                // only when planned_objects is an array.
                if (value["requires_user_input"] == null || value["requires_user_input"].Type != JTokenType.Boolean)
                    errors.Add("execution_plan.requires_user_input должен быть boolean.");
                if (!(value["blocking_requirements"] is JArray))
                    errors.Add("execution_plan.blocking_requirements должен быть массивом.");
            }
        }
    }
}
