/*
 * Checks the planned_objects array of an execution plan against the plan's architecture and
 * subcontracts, and appends a Russian error message to the caller's list for each rule broken
 * instead of throwing. A first pass checks each object entry's own fields and collects its
 * object_ref into a case-insensitive set. A second pass resolves parent_ref and
 * related_object_refs against that full set. Later blocks check, at the plan level, that
 * architecture elements are covered by planned objects of the required types. schemaVersion turns
 * rules on: version 2 makes the array mandatory, and version 4 adds design_details, design-level,
 * semantic-action and type-coverage checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public static partial class AIHighLevelTaskStageCatalog
    {
        private static void ValidatePlannedObjectsJson(
            JArray plannedObjects,
            JObject architecture,
            JArray subcontracts,
            int schemaVersion,
            IList<string> errors)
        {
            // A missing array is only an error from schema version 2 on. Either way the method
            // returns at once, so none of the later link or coverage checks run.
            if (plannedObjects == null)
            {
                if (schemaVersion >= 2)
                    errors.Add("execution_plan.planned_objects должен быть обязательным массивом системных объектов Design L1.");
                return;
            }

            // An empty array is reported but validation goes on, so the coverage check at the end
            // will then list every architecture ref as uncovered.
            if (schemaVersion >= 2 && plannedObjects.Count == 0)
                errors.Add("execution_plan.planned_objects не должен быть пустым для архитектурной задачи.");

            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null subcontracts array gives an empty set, so any non-empty subcontract_ref will
            // then be reported as unknown.
            var subcontractIds = new HashSet<string>(
                (subcontracts ?? new JArray()).OfType<JObject>()
                    .Select(item => item.Value<string>("subcontract_id"))
                    .Where(item => !string.IsNullOrWhiteSpace(item)),
                StringComparer.OrdinalIgnoreCase);
            var architectureRefs = GetArchitectureDesignRefs(architecture);
            var plannedObjectItems = new List<JObject>();
            for (var index = 0; index < plannedObjects.Count; index++)
            {
                var prefix = "execution_plan.planned_objects[" + index + "]";
                // Non-object entries are reported and left out of plannedObjectItems, so they add
                // no ids and are skipped by every later check.
                if (plannedObjects[index].Type != JTokenType.Object)
                {
                    errors.Add(prefix + " должен быть объектом.");
                    continue;
                }

                var item = (JObject)plannedObjects[index];
                plannedObjectItems.Add(item);
                RequireNonEmptyString(item, "object_ref", prefix, errors);
                RequireNonEmptyString(item, "object_family", prefix, errors);
                RequireNonEmptyString(item, "object_type", prefix, errors);
                RequireNonEmptyString(item, "name", prefix, errors);
                RequireNonEmptyString(item, "action", prefix, errors);
                RequireNonEmptyString(item, "architectural_role", prefix, errors);
                RequireNonEmptyString(item, "purpose", prefix, errors);
                RequireNonEmptyString(item, "source_architecture_ref", prefix, errors);
                ValidateStringArray(item["related_object_refs"], prefix + ".related_object_refs", false, errors);
                // source_architecture_refs is optional and is only checked when present, while
                // related_object_refs is always passed to ValidateStringArray.
                if (item["source_architecture_refs"] != null)
                    ValidateStringArray(item["source_architecture_refs"], prefix + ".source_architecture_refs", false, errors);
                foreach (var property in new[]
                {
                    "formula_ident",
                    "existing_object_code",
                    "parent_ref",
                    "subcontract_ref"
                })
                    RequireNullableStringProperty(item, property, prefix, errors);
                // From schema version 4 on, design_details must be present and be a JSON object; a
                // string or array there is reported.
                if (schemaVersion >= 4 && (item["design_details"] == null || item["design_details"].Type != JTokenType.Object))
                    errors.Add(prefix + ".design_details должен быть JSON-объектом Design L1.");

                var objectRef = item.Value<string>("object_ref");
                // Ids compare case-insensitively, so "Obj1" followed by "obj1" is reported as a
                // duplicate. A blank object_ref is never added to the set, so other entries cannot
                // reference it.
                if (!string.IsNullOrWhiteSpace(objectRef) && !ids.Add(objectRef))
                    errors.Add(prefix + ".object_ref должен быть уникальным: " + objectRef + ".");

                var action = item.Value<string>("action");
                if (!string.IsNullOrWhiteSpace(action) && !AIScopeObjectTypeCatalog.GetPlannedExecutionActions()
                    .Contains(action, StringComparer.OrdinalIgnoreCase))
                    errors.Add(prefix + ".action отсутствует в каноническом Scope action catalog.");
                // A reuse entry must name the existing object it reuses through
                // existing_object_code.
                if (string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrWhiteSpace(item.Value<string>("existing_object_code")))
                    errors.Add(prefix + ".existing_object_code обязателен для action=reuse.");

                var objectType = item.Value<string>("object_type");
                // Example: an unknown type that GetSemanticObjectTypeKey can map passes under
                // schema 3 but is reported under schema 4. The else-if only runs when the first
                // test fails, so a known type is then checked for whether its design level is
                // allowed in planned_objects.
                if (!string.IsNullOrWhiteSpace(objectType) &&
                    !AIScopeObjectTypeCatalog.IsKnownType(objectType) &&
                    (schemaVersion > 3 || GetSemanticObjectTypeKey(objectType) == null))
                    errors.Add(prefix + ".object_type отсутствует в фиксированном scope_object_catalog: " + objectType + ".");
                else if (schemaVersion >= 4 &&
                         AIScopeObjectTypeCatalog.IsKnownType(objectType) &&
                         !AIScopeObjectTypeCatalog.IsPlannedObjectAllowed(objectType))
                    errors.Add(prefix + ".object_type=" + objectType + " имеет design_level=" +
                        AIScopeObjectTypeCatalog.GetDesignLevel(objectType) + " и не может находиться в planned_objects Design L1.");
                // From schema version 4 on, a known type with an action must pass the
                // mutation-profile check for that type and action pair.
                if (schemaVersion >= 4 && AIScopeObjectTypeCatalog.IsKnownType(objectType) &&
                    !string.IsNullOrWhiteSpace(action) &&
                    !AIObjectMutationProfileCatalog.IsPlannedObjectSemanticActionAllowed(objectType, action))
                    errors.Add(prefix + ".action=" + action + " не является допустимым semantic action planned_object для " +
                        objectType + ". Команды run/other не являются lifecycle Design L1.");

                var objectFamily = item.Value<string>("object_family");
                // The family check runs even when object_family or object_type is blank; its
                // outcome for those inputs is decided by IsPlannedObjectFamilyCompatible.
                if (!IsPlannedObjectFamilyCompatible(objectFamily, objectType))
                    errors.Add(prefix + ".object_family не соответствует object_type=" + objectType + ".");

                foreach (var architectureRef in GetPlannedObjectArchitectureRefs(item))
                {
                    // When the architecture yields no design refs, source refs are not checked at
                    // all, so any value is accepted.
                    if (!string.IsNullOrWhiteSpace(architectureRef) &&
                        architectureRefs.Count > 0 &&
                        !architectureRefs.Contains(architectureRef))
                        errors.Add(prefix + ".source_architecture_ref(s) не найден в architecture: " + architectureRef + ".");
                }

                var subcontractRef = item.Value<string>("subcontract_ref");
                // Every entry with a non-blank action other than reuse needs a subcontract_ref. A
                // reuse entry may omit it, but if it gives one, the check below still applies.
                if (!string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(action) && string.IsNullOrWhiteSpace(subcontractRef))
                    errors.Add(prefix + ".subcontract_ref обязателен для исполняемого planned_object.");
                if (!string.IsNullOrWhiteSpace(subcontractRef) && !subcontractIds.Contains(subcontractRef))
                    errors.Add(prefix + ".subcontract_ref содержит неизвестный subcontract_id: " + subcontractRef + ".");
            }

            // This runs as a second pass so that parent_ref and related_object_refs can point to
            // entries that appear later in the array.
            foreach (var item in plannedObjectItems)
            {
                var objectRef = item.Value<string>("object_ref");
                var parentRef = item.Value<string>("parent_ref");
                if (!string.IsNullOrWhiteSpace(parentRef) && !ids.Contains(parentRef))
                    errors.Add("planned_object " + objectRef + " содержит неизвестный parent_ref: " + parentRef + ".");

                // A related_object_refs value that is not an array is skipped here, and non-string
                // tokens inside it are ignored.
                var relatedRefs = item["related_object_refs"] as JArray;
                if (relatedRefs != null)
                {
                    foreach (var relatedRef in relatedRefs.Where(token => token.Type == JTokenType.String)
                        .Select(token => token.Value<string>()))
                        if (!string.IsNullOrWhiteSpace(relatedRef) && !ids.Contains(relatedRef))
                            errors.Add("planned_object " + objectRef + " содержит неизвестный related_object_ref: " + relatedRef + ".");
                }
            }

            if (schemaVersion >= 4 && architecture != null)
            {
                // From schema version 4 on, each architecture variable must be covered by a
                // planned object whose normalized type is AreaMeasure.
                foreach (var variable in (architecture["variables"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var variableRef = variable.Value<string>("design_ref");
                    var covered = plannedObjectItems.Any(item =>
                        PlannedObjectCoversArchitectureRef(item, variableRef) &&
                        string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(
                            item.Value<string>("object_type")), "AreaMeasure", StringComparison.OrdinalIgnoreCase));
                    if (!covered)
                        errors.Add("architecture.variables design_ref=" + variableRef +
                            " должен иметь planned_object object_type=AreaMeasure Design L1.");
                }

                foreach (var dictionary in (architecture["dictionaries"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var totals = dictionary["totals"] as JObject;
                    // Only dictionaries whose totals.required is exactly true need a hierarchy; a
                    // missing or false flag skips the dictionary.
                    if (totals == null || totals.Value<bool?>("required") != true)
                        continue;
                    var dictionaryRef = dictionary.Value<string>("design_ref");
                    var dictionaryKind = dictionary.Value<string>("dictionary_kind");
                    // Example: dictionary_kind "system_periods" requires SystemHierarchy, while
                    // any other kind, or a missing kind, requires UserHierarchy.
                    var requiredHierarchyType = string.Equals(dictionaryKind, "system_periods",
                        StringComparison.OrdinalIgnoreCase) ? "SystemHierarchy" : "UserHierarchy";
                    var covered = plannedObjectItems.Any(item =>
                        PlannedObjectCoversArchitectureRef(item, dictionaryRef) &&
                        string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(
                            item.Value<string>("object_type")), requiredHierarchyType, StringComparison.OrdinalIgnoreCase));
                    if (!covered)
                        errors.Add("architecture.dictionaries design_ref=" + dictionaryRef +
                            " с totals.required=true требует planned_object object_type=" + requiredHierarchyType + " Design L1.");
                }

                var timeDesign = architecture["time_design"] as JObject;
                var generalParamsRequired = timeDesign != null && timeDesign.Value<bool?>("general_parameters_required") == true;
                var generalParams = architecture["general_parameters"] as JArray ?? new JArray();
                // General parameters need a structure object when time_design sets the flag or
                // when any general parameter is listed, even if the flag is false.
                if (generalParamsRequired || generalParams.Count > 0)
                {
                    var structureItems = plannedObjectItems.Where(item => string.Equals(
                        AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")),
                        "VersionParameterStructure", StringComparison.OrdinalIgnoreCase)).ToList();
                    // Exactly one VersionParameterStructure is allowed. Example: three general
                    // parameters modeled as three structure objects give the aggregate error, not
                    // three separate errors.
                    if (structureItems.Count == 0)
                        errors.Add("Общие параметры требуют planned_object object_type=VersionParameterStructure Design L1.");
                    else if (structureItems.Count > 1)
                        errors.Add("VersionParameterStructure является единым агрегатным Design L1 объектом. " +
                            "Не создавай отдельный объект на каждый общий параметр; используй один planned_object " +
                            "и source_architecture_refs для всех architecture.general_parameters.");
                    else if (!structureItems.Any(item =>
                    {
                        // With exactly one structure object, its design_details.parameter_specs
                        // must be a non-empty array.
                        var details = item["design_details"] as JObject;
                        var parameterSpecs = details == null ? null : details["parameter_specs"] as JArray;
                        return parameterSpecs != null && parameterSpecs.Count > 0;
                    }))
                        errors.Add("VersionParameterStructure.design_details.parameter_specs должен заранее определить состав общих динамических параметров без значений версии.");
                }

                var calculationDesign = architecture["calculation_design"] as JObject;
                var selectionRequirements = calculationDesign == null ? null : calculationDesign["selection_requirements"] as JArray;
                // Each selection requirement is matched by
                // design_details.selection_requirement_ref on a SavedSelection object,
                // case-insensitively, not by the source architecture refs.
                foreach (var requirement in (selectionRequirements ?? new JArray()).OfType<JObject>())
                {
                    var requirementRef = requirement.Value<string>("requirement_ref");
                    var covered = plannedObjectItems.Any(item =>
                    {
                        if (!string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")),
                            "SavedSelection", StringComparison.OrdinalIgnoreCase))
                            return false;
                        var details = item["design_details"] as JObject;
                        return details != null && string.Equals(
                            details.Value<string>("selection_requirement_ref"), requirementRef, StringComparison.OrdinalIgnoreCase);
                    });
                    if (!covered)
                        errors.Add("calculation_design.selection_requirements requirement_ref=" + requirementRef +
                            " должен иметь заранее спроектированный planned_object SavedSelection Design L1.");
                }
            }

            // Schema version 2 and versions 3 and up use different time-link validators, and
            // version 1 uses neither.
            if (schemaVersion == 2)
                ValidateTimeHorizonObjectLinks(architecture, plannedObjectItems, errors);
            else if (schemaVersion >= 3)
                ValidateTimeDesignObjectLinks(architecture, plannedObjectItems, subcontracts, errors);
            // The union of source refs over all entries must include every architecture design
            // ref. Example: with architecture refs V1, D1 and P1 and entries covering only V1 and
            // D1, a single error lists P1.
            if (schemaVersion >= 2 && architectureRefs.Count > 0)
            {
                var coveredArchitectureRefs = new HashSet<string>(
                    plannedObjectItems.SelectMany(GetPlannedObjectArchitectureRefs)
                        .Where(item => !string.IsNullOrWhiteSpace(item)),
                    StringComparer.OrdinalIgnoreCase);
                var uncoveredArchitectureRefs = architectureRefs.Where(item => !coveredArchitectureRefs.Contains(item)).ToList();
                if (uncoveredArchitectureRefs.Count > 0)
                    errors.Add("planned_objects не покрывает архитектурные элементы: " +
                        string.Join(", ", uncoveredArchitectureRefs) + ".");
            }
        }
    }
}
