/*
 * Checks the cross-references inside an architecture JSON against the planned objects list and the
 * subcontracts, adding readable error strings to a shared errors list instead of throwing.
 * ValidateTimeHorizonObjectLinks walks each time horizon and confirms that its dictionary,
 * boundary parameters, selections, area usages and formula usages point to planned objects of the
 * matching semantic type. ValidateTimeDesignObjectLinks checks that the time_design flags, the
 * dictionary planned object, and the time_periods and general_parameters subcontracts agree,
 * including the dependency between those two subcontracts. ValidateNamedArchitectureObject checks
 * one named architecture entry, with stricter rules from schema version 2. All three only add to
 * errors and return nothing, so callers read the list afterwards.
 */
namespace ElveBex.AI
{
    using Newtonsoft.Json.Linq;
    using System.Collections.Generic;
    using System;
    using System.Linq;

    public static partial class AIHighLevelTaskStageCatalog
    {
        /// <summary>
        /// Each error carries a path such as "architecture.time_horizons[2].dictionary.object_ref",
        /// so the faulty node can be found in the JSON. Several errors can come from a single
        /// horizon.
        /// </summary>
        private static void ValidateTimeHorizonObjectLinks(
            JObject architecture,
            IList<JObject> plannedObjects,
            IList<string> errors)
        {
            // A missing architecture, or a missing or empty horizons array, is not an error here;
            // the method returns without adding anything.
            if (architecture == null) return;
            var horizons = architecture["time_horizons"] as JArray;
            if (horizons == null || horizons.Count == 0) return;

            // Indexes planned objects by object_ref, ignoring case. Null items and blank refs are
            // dropped. When several objects share a ref, the first in list order wins, so "Cal"
            // and "cal" both resolve to the earlier one. A null list gives an empty index, and
            // then every reference check below fails.
            var objectsByRef = (plannedObjects ?? Array.Empty<JObject>())
                .Where(item => item != null
                               && !string.IsNullOrWhiteSpace(
                                   item.Value<string>("object_ref")))
                .GroupBy(
                    item => item.Value<string>("object_ref"),
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(),
                              StringComparer.OrdinalIgnoreCase);

            // Indexes the entries of architecture.areas by design_ref, ignoring case, skipping
            // non-object entries and blank refs. Only area_usage[].area_ref is resolved against
            // it.
            var areasByDesignRef = ((JArray)architecture["areas"]
                                    ??
                                    new JArray())
                .OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(
                                   item.Value<string>("design_ref")))
                .ToDictionary(
                    item => item.Value<string>("design_ref"), item => item,
                    StringComparer.OrdinalIgnoreCase);

            for (int horizonIndex = 0; horizonIndex < horizons.Count; horizonIndex++)
            {
                // Non-object entries are skipped silently, but the index still advances, so paths
                // keep the entry's real position.
                var horizon = horizons[horizonIndex] as JObject;
                if (horizon == null) continue;
                // For example, the third horizon gives "architecture.time_horizons[2]".
                string horizonPath = "architecture.time_horizons[" + horizonIndex + "]";

                var dictionaryUsage = horizon["dictionary"] as JObject;
                string dictionaryObjectRef =
                    dictionaryUsage?.Value<string>("object_ref");
                JObject dictionaryObject;
                // The dictionary ref anchors the whole horizon, because the area_usage slice
                // checks compare against dictionaryObjectRef. If it is blank or unknown, one error
                // is added and every other check for this horizon is skipped. Faults in its
                // boundaries or usages therefore appear only after this ref resolves.
                if (string.IsNullOrWhiteSpace(dictionaryObjectRef)
                    || !objectsByRef.TryGetValue(
                        dictionaryObjectRef, out dictionaryObject))
                {
                    errors.Add(horizonPath
                               +
                               ".dictionary.object_ref должен ссылаться на planned_object временного справочника.");
                    continue;
                }

                // The type is compared through GetSemanticObjectTypeKey rather than as the raw
                // object_type string, so the match follows whatever key that helper returns.
                string objectType =
                    GetSemanticObjectTypeKey(
                        dictionaryObject.Value<string>("object_type"));
                // A wrong type skips only the action and code consistency checks; the boundary,
                // selection and usage checks for this horizon still run.
                if (!string.Equals(
                        objectType, "dictionary",
                        StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(horizonPath
                               +
                               ".dictionary.object_ref должен ссылаться на object_type=dictionary.");
                }
                else if (dictionaryUsage != null)
                {
                    string expectedAction =
                        dictionaryUsage.Value<string>("action");
                    string plannedAction =
                        dictionaryObject.Value<string>("action");
                    // Both the action and existing_object_code on the horizon are optional and are
                    // compared only when given. A given value must match the planned object's
                    // value, ignoring case: "reuse" against "Reuse" passes, while "reuse" against
                    // a missing action fails.
                    if (!string.IsNullOrWhiteSpace(expectedAction)
                        && !string.Equals(
                               expectedAction, plannedAction,
                               StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add(horizonPath
                                   +
                                   ".dictionary.action не совпадает с planned_object.action.");
                    }

                    string expectedCode =
                        dictionaryUsage.Value<string>("existing_object_code");
                    string actualCode =
                        dictionaryObject.Value<string>("existing_object_code");
                    if (!string.IsNullOrWhiteSpace(expectedCode)
                        && !string.Equals(
                               expectedCode, actualCode,
                               StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add(horizonPath
                                   +
                                   ".dictionary.existing_object_code не совпадает с planned_object.");
                    }
                }

                // Shared check for saved-selection references, used by selection_requirements,
                // area_usage, formula_usage and data_usage. It captures objectsByRef and errors. A
                // blank ref is treated as optional and passes. A filled ref must resolve to a
                // planned object whose semantic type is saved_selection, otherwise the error is
                // reported under referencePath.
                Action<string, string> requireSelectionObject =
                    delegate (string selectionRef, string referencePath)
                {
                    if (string.IsNullOrWhiteSpace(selectionRef)) return;
                    JObject selectionObject;
                    if (!objectsByRef.TryGetValue(selectionRef, out selectionObject)
                        || !string.Equals(
                               GetSemanticObjectTypeKey(
                                   selectionObject.Value<string>("object_type")),
                               "saved_selection",
                               StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add(referencePath
                                   +
                                   " должен ссылаться на planned_object object_type=saved_selection.");
                    }
                };
                var boundaries = horizon["boundaries"] as JObject;
                if (boundaries != null)
                {
                    // Each of the three boundary refs is optional. A filled one must name a
                    // planned object of semantic type general_parameters. Errors are reported per
                    // boundary name, so two bad refs give two errors.
                    foreach (string boundaryName in new[]
                             { "start_parameter_ref", "first_plan_parameter_ref",
                               "end_parameter_ref" })
                    {
                        string boundaryRef = boundaries.Value<string>(boundaryName);
                        if (string.IsNullOrWhiteSpace(boundaryRef)) continue;
                        JObject parameterObject;
                        if (!objectsByRef.TryGetValue(boundaryRef, out parameterObject)
                            || !string.Equals(
                                   GetSemanticObjectTypeKey(
                                       parameterObject.Value<string>("object_type")),
                                   "general_parameters",
                                   StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(horizonPath
                                       + ".boundaries." + boundaryName
                                       +
                                       " должен ссылаться на planned_object общего параметра.");
                        }
                    }
                }

                var selection = horizon["selection_requirements"] as JObject;
                if (selection != null)
                {
                    // Every selection requirement is optional and goes through the shared
                    // saved_selection rule.
                    foreach (string selectionName in new[]
                             { "area_horizon_ref", "actual_scope_ref",
                               "plan_scope_ref" })
                    {
                        requireSelectionObject.Invoke(
                            selection.Value<string>(selectionName),
                            horizonPath + ".selection_requirements." + selectionName);
                    }
                }

                // A missing or non-array area_usage is treated as empty, so it adds no errors.
                var areaUsage = horizon["area_usage"] as JArray ?? new JArray();
                for (int usageIndex = 0;
                     usageIndex < areaUsage.Count;
                     usageIndex++)
                {
                    var usage = areaUsage[usageIndex] as JObject;
                    if (usage == null) continue;
                    string usagePath = horizonPath
                                       + ".area_usage[" + usageIndex + "]";
                    string areaRef = usage.Value<string>("area_ref");
                    JObject areaDesign;
                    // area_ref is mandatory in each usage and must match a design_ref from
                    // architecture.areas. A blank ref and an unknown ref give the same error.
                    if (string.IsNullOrWhiteSpace(areaRef)
                        || !areasByDesignRef.TryGetValue(areaRef, out areaDesign))
                    {
                        errors.Add(usagePath
                                   +
                                   ".area_ref должен ссылаться на architecture.areas[].design_ref.");
                    }
                    else
                    {
                        // Two independent checks follow: the time dictionary must be in the slice
                        // list chosen by slice_source, and it must also be in area.grain. Both can
                        // report for one usage.
                        var dataSlices = areaDesign["data_slices"] as JObject;
                        var explicitDictionaries =
                            dataSlices?["explicit_dictionaries"] as JArray;
                        var inheritedDictionaries =
                            dataSlices?["inherited_dictionaries"] as JArray;
                        var grainDictionaries =
                            areaDesign["grain"] as JArray;
                        var sliceSource =
                            usage.Value<string>("slice_source");
                        // Only the value "explicit", ignoring case, selects explicit_dictionaries.
                        // Any other value, including a missing one, falls back to
                        // inherited_dictionaries. So "Explicit" uses the explicit list, and
                        // "derived" or null uses the inherited list.
                        var expectedSlices =
                            string.Equals(
                                sliceSource, "explicit",
                                StringComparison.OrdinalIgnoreCase)
                                ? explicitDictionaries
                                : inheritedDictionaries;
                        // A missing list counts as not containing the dictionary, so an area
                        // without data_slices always gets this error.
                        bool inExpectedSlice = expectedSlices != null
                            && expectedSlices
                                .Values<string>()
                                .Contains(dictionaryObjectRef,
                                          StringComparer.OrdinalIgnoreCase);
                        if (!inExpectedSlice)
                        {
                            // The message recomputes the same choice from sliceSource, so it names
                            // the list that was actually searched.
                            errors.Add(usagePath
                                       + " не согласован с area.data_slices: временной справочник "
                                       + dictionaryObjectRef
                                       + " отсутствует в "
                                       + (string.Equals(
                                              sliceSource, "explicit",
                                              StringComparison.OrdinalIgnoreCase)
                                              ? "explicit_dictionaries"
                                              : "inherited_dictionaries")
                                       + ".");
                        }
                        // grain is checked whatever slice_source says, and a missing grain array
                        // always fails.
                        if (grainDictionaries == null
                            || !grainDictionaries.Values<string>().Contains(
                                   dictionaryObjectRef,
                                   StringComparer.OrdinalIgnoreCase))
                        {
                            errors.Add(usagePath
                                       + ": временной справочник "
                                       + dictionaryObjectRef
                                       +
                                       " отсутствует в полном наборе срезов area.grain.");
                        }
                        // selection_ref is checked only when area_ref resolved, because this call
                        // sits in the else branch.
                        requireSelectionObject.Invoke(
                            usage.Value<string>("selection_ref"),
                            usagePath + ".selection_ref");
                    }
                }

                // Unlike area_usage, a missing or non-array formula_usage skips the block
                // outright.
                var formulaUsage = horizon["formula_usage"] as JArray;
                if (formulaUsage != null)
                {
                    for (int usageIndex = 0;
                         usageIndex < formulaUsage.Count;
                         usageIndex++)
                    {
                        var usage = formulaUsage[usageIndex] as JObject;
                        if (usage == null) continue;
                        string usagePath = horizonPath + ".formula_usage["
                                           + usageIndex + "]";
                        string measureRef = usage.Value<string>("measure_ref");
                        JObject measureObject;
                        // measure_ref is mandatory. A blank, unknown or non-measure ref all give
                        // the same error.
                        if (string.IsNullOrWhiteSpace(measureRef)
                            || !objectsByRef.TryGetValue(measureRef, out measureObject)
                            || !string.Equals(
                                   GetSemanticObjectTypeKey(
                                       measureObject.Value<string>("object_type")),
                                   "measure",
                                   StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(usagePath
                                       +
                                       ".measure_ref должен ссылаться на planned_object object_type=measure.");
                        }
                        // selection_ref is checked even when measure_ref failed, so one formula
                        // usage can give two errors.
                        requireSelectionObject.Invoke(
                            usage.Value<string>("selection_ref"),
                            usagePath + ".selection_ref");
                    }
                }

                // Both data_usage scope refs are optional and reuse the saved_selection rule.
                var dataUsage = horizon["data_usage"] as JObject;
                if (dataUsage != null)
                {
                    requireSelectionObject.Invoke(
                        dataUsage.Value<string>("actual_scope_ref"),
                        horizonPath + ".data_usage.actual_scope_ref");
                    requireSelectionObject.Invoke(
                        dataUsage.Value<string>("plan_scope_ref"),
                        horizonPath + ".data_usage.plan_scope_ref");
                }
            }
        }

        /// <summary>
        /// Checks one named architecture entry found at path. Every schema version needs a name and
        /// an allowed action. From version 2 on it also needs design_ref, purpose and
        /// architectural_role, and it checks the existing_object_code property. A null item gives a
        /// single error and no further checks.
        /// </summary>
        private static void ValidateNamedArchitectureObject(
            JObject item,
            string path,
            int schemaVersion,
            IList<string> errors)
        {
            if (item == null)
            {
                errors.Add(path + " должен быть объектом.");
                return;
            }

            RequireNonEmptyString(item, "name", path, errors);
            RequireNonEmptyString(item, "action", path, errors);
            // A blank action skips the allowed-values test below, so it is reported only by the
            // RequireNonEmptyString call above.
            string action = item.Value<string>("action");
            // Allowed values are compared ignoring case: "Modify" passes, while "update" fails.
            if (!string.IsNullOrWhiteSpace(action)
                && !(new[] { "create", "reuse", "modify" }).Contains(
                    action, StringComparer.OrdinalIgnoreCase))
            {
                errors.Add(path
                           +
                           ".action допускает только create, reuse или modify.");
            }
            if (schemaVersion >= 2)
            {
                RequireNonEmptyString(item, "design_ref", path, errors);
                RequireNonEmptyString(item, "purpose", path, errors);
                RequireNonEmptyString(
                    item, "architectural_role", path, errors);
                RequireNullableStringProperty(
                    item, "existing_object_code", path, errors);
                // For reuse or modify, an existing object must be named. For example, action
                // "reuse" with existing_object_code null or "  " adds an error. "create" has no
                // such requirement.
                if ((string.Equals(action, "reuse",
                                   System.StringComparison.OrdinalIgnoreCase)
                     || string.Equals(action, "modify",
                                      System.StringComparison.OrdinalIgnoreCase))
                    && string.IsNullOrWhiteSpace(
                        item.Value<string>("existing_object_code")))
                {
                    errors.Add(path
                               + ".existing_object_code обязателен для action="
                               + action + ".");
                }
            }
        }

        /// <summary>
        /// The required flag first decides whether a time_periods subcontract may exist at all.
        /// IsTimePeriodsStageRequired then decides whether a required time design is justified.
        /// After that, the dictionary planned object must map to a time_periods subcontract. When
        /// general parameters are needed, the parameter package must map to a general_parameters
        /// subcontract, and the time subcontract must depend on it.
        /// </summary>
        private static void ValidateTimeDesignObjectLinks(
            JObject architecture,
            IList<JObject> plannedObjects,
            JArray subcontracts,
            IList<string> errors)
        {
            JObject timeDesign =
                architecture?["time_design"] as JObject;
            // Evaluated before the required flag is examined, but its result matters only on the
            // required path.
            bool timeStageRequired =
                IsTimePeriodsStageRequired(architecture);
            // Only a literal true counts. A missing, null or false value all mean not required.
            bool timeDesignRequired = timeDesign != null
                                      &&
                                      (timeDesign.Value<bool?>("required")
                                       == true);
            // Any subcontract with stage_id time_periods counts, whatever object it is linked to.
            bool hasTimePeriodsSubcontract =
                (subcontracts ?? new JArray()).OfType<JObject>().Any(
                    item => string.Equals(
                        item.Value<string>("stage_id"),
                        "time_periods",
                        StringComparison.OrdinalIgnoreCase));

            // When time design is not required, the only rule is that no time_periods subcontract
            // exists, and all other checks are skipped.
            if (!timeDesignRequired)
            {
                if (hasTimePeriodsSubcontract)
                {
                    errors.Add(
                        "Subcontract time_periods недопустим при architecture.time_design.required=false.");
                }
                return;
            }

            // required=true without any real use of the time dictionary is an error that ends the
            // checks, so nothing below runs.
            if (!timeStageRequired)
            {
                errors.Add(
                    "architecture.time_design.required=true, но временной справочник не используется ни динамическим горизонтом, ни срезами, показателями или контекстом книги/листа; subcontract time_periods не должен запускаться без фактической необходимости.");
                return;
            }

            string dictionaryDesignRef =
                timeDesign.Value<string>("dictionary_ref");
            // Takes the first planned object that both covers dictionary_ref, as judged by
            // PlannedObjectCoversArchitectureRef, and has semantic type dictionary; later matches
            // are ignored.
            JObject dictionaryObject = plannedObjects.FirstOrDefault(
                item => PlannedObjectCoversArchitectureRef(
                            item, dictionaryDesignRef)
                        && string.Equals(
                               GetSemanticObjectTypeKey(
                                   item.Value<string>("object_type")),
                               "dictionary",
                               StringComparison.OrdinalIgnoreCase));
            if (dictionaryObject == null)
            {
                errors.Add(
                    "architecture.time_design.dictionary_ref не покрыт planned_object object_type=dictionary.");
            }
            else
            {
                // A planned object links to its subcontract by a subcontract_ref equal to the
                // subcontract's subcontract_id, ignoring case. A missing subcontract and one with
                // another stage_id give the same error.
                string subcontractRef =
                    dictionaryObject.Value<string>(
                        "subcontract_ref");
                var timeSubcontract =
                    (subcontracts ?? new JArray()).OfType<JObject>()
                        .FirstOrDefault(item => string.Equals(
                            item.Value<string>("subcontract_id"),
                            subcontractRef,
                            StringComparison.OrdinalIgnoreCase));
                if (timeSubcontract == null
                    || !string.Equals(
                           timeSubcontract.Value<string>("stage_id"),
                           "time_periods",
                           StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(
                        "Временной справочник должен быть связан с subcontract stage_id=time_periods, включая action=reuse.");
                }
            }

            // Runs whatever the dictionary result was. If no dictionary object was found, the
            // package checks still run, but the dependency check further down is skipped.
            if (timeDesign.Value<bool?>("general_parameters_required")
                == true)
            {
                var packages =
                    architecture["general_parameters"] as JArray;
                // Collects the non-blank design_ref values of the architecture.general_parameters
                // entries, ignoring case. A planned object qualifies as the package if any of its
                // architecture refs is in this set and its semantic type is general_parameters.
                var packageRefs = new HashSet<string>(
                    (packages ?? new JArray())
                        .OfType<JObject>()
                        .Select(item =>
                            item.Value<string>("design_ref"))
                        .Where(item => !string.IsNullOrWhiteSpace(item)),
                    StringComparer.OrdinalIgnoreCase);
                JObject packageObject = plannedObjects.FirstOrDefault(
                    item => GetPlannedObjectArchitectureRefs(item)
                                .Any(packageRefs.Contains)
                        && string.Equals(
                               GetSemanticObjectTypeKey(
                                   item.Value<string>("object_type")),
                               "general_parameters",
                               StringComparison.OrdinalIgnoreCase));
                if (packageObject == null)
                {
                    errors.Add(
                        "architecture.time_design.general_parameters_required=true требует логический пакет architecture.general_parameters и соответствующий planned_object.");
                }
                else
                {
                    // Resolved the same way as the dictionary's subcontract. A missing subcontract
                    // and one whose stage_id is not general_parameters are reported with one
                    // message.
                    string subcontractRef =
                        packageObject.Value<string>(
                            "subcontract_ref");
                    var packageSubcontract =
                        (subcontracts ?? new JArray()).OfType<JObject>()
                            .FirstOrDefault(item => string.Equals(
                                item.Value<string>("subcontract_id"),
                                subcontractRef,
                                StringComparison.OrdinalIgnoreCase));
                    if (packageSubcontract == null
                        || !string.Equals(
                               packageSubcontract.Value<string>(
                                   "stage_id"),
                               "general_parameters",
                               StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add(
                            "Логический пакет общих параметров должен быть связан с subcontract stage_id=general_parameters.");
                    }
                    else if (dictionaryObject != null)
                    {
                        // The time subcontract is looked up again by the dictionary's
                        // subcontract_ref. Its depends_on array must list the package
                        // subcontract's id, as decided by ContainsString, so the time stage is
                        // ordered after the general parameters stage.
                        string timeSubcontractRef =
                            dictionaryObject.Value<string>(
                                "subcontract_ref");
                        var timeSubcontract =
                            (subcontracts ?? new JArray()).OfType<JObject>()
                                .FirstOrDefault(item => string.Equals(
                                    item.Value<string>("subcontract_id"),
                                    timeSubcontractRef,
                                    StringComparison.OrdinalIgnoreCase));
                        var dependencies =
                            timeSubcontract?["depends_on"] as JArray;
                        if (!ContainsString(
                                dependencies,
                                packageSubcontract.Value<string>(
                                    "subcontract_id")))
                        {
                            errors.Add(
                                "Subcontract time_periods должен зависеть от subcontract general_parameters, когда временной модели нужны общие параметры.");
                        }
                    }
                }
            }
        }
    }
}
