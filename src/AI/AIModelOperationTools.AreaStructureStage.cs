/*
 * Checks the area_structure stage output against the scope plan and the runtime results of the
 * earlier workbook, dictionary and time stages, and reads the per-Area axis filter policy from the
 * plan's subcontracts. ValidateAreaStructureStageOutput walks each planned Area, compares its
 * binding with the architecture and the earlier runtimes, and collects Russian error messages
 * instead of stopping at the first problem. The axis filter policy is found by
 * GetAreaAxisFilterPolicy; both the structure validator and ValidateAreaAxisFilterMutationPolicy
 * use it, the latter against the operations that actually ran. GetFormulaSpecs separately gathers
 * formula specifications from area_formulas subcontracts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ElveBex.GeneralObjects;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Returns every problem found; an empty list means the output passed. The only early
        /// returns are when area_runtime or area_bindings is not an object, because nothing
        /// per-Area can be checked without them. displayRelevantAreaCodes may be null, which turns
        /// off the display_fields_verified requirement.
        /// </summary>
        private static List<string> ValidateAreaStructureStageOutput(
            AIExecutionPlan plan,
            JObject stageOutput,
            ISet<string> displayRelevantAreaCodes)
        {
            var errors = new List<string>();
            var runtime = stageOutput?["area_runtime"] as JObject;
            if (runtime == null)
            {
                errors.Add("stage_output.area_runtime должен быть JSON-объектом.");
                return errors;
            }

            var bindings = runtime["area_bindings"] as JObject;
            if (bindings == null)
            {
                errors.Add("stage_output.area_runtime.area_bindings должен быть JSON-объектом.");
                return errors;
            }

            var scope = GetScopeArchitecture(plan);
            // With no architecture areas the loop does nothing, and every entry in area_bindings
            // is later reported as an unplanned Area.
            var architectureAreas = scope?["areas"] as JArray ?? new JArray();
            // Expected object codes come only from completed earlier stages; a missing stage
            // leaves these as null, which then shows up as "missing binding" errors for each
            // reference that needs it.
            var workbookRuntime = GetCompletedStageRuntime(plan, "workbooks_and_sheets", "workbook_runtime");
            var workbookBindings = workbookRuntime?["workbook_bindings"] as JObject;
            var dictionaryRuntime = GetCompletedStageRuntime(plan, "dictionaries", "dictionary_runtime");
            var dictionaryBindings = dictionaryRuntime?["dictionary_bindings"] as JObject;
            var timeRuntime = GetCompletedStageRuntime(plan, "time_periods", "time_runtime");
            var timeDictionary = timeRuntime?["dictionary"] as JObject;
            var timeDesign = scope?["time_design"] as JObject;
            // This dictionary design ref is resolved through time_runtime rather than
            // dictionary_bindings, both for its object_code and for the expected runtime_source.
            string timeDictionaryRef = timeDesign?.Value<string>("dictionary_ref");
            // Case-insensitive, so the unplanned-Area check at the end treats "Sales" and "sales"
            // as the same reference.
            var expectedAreaRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var area in architectureAreas.OfType<JObject>())
            {
                string areaRef = area.Value<string>("design_ref");
                // Areas without a design_ref are neither validated nor expected, so a binding
                // written for one is reported as unplanned.
                if (string.IsNullOrWhiteSpace(areaRef))
                {
                    continue;
                }
                expectedAreaRefs.Add(areaRef);
                string binding = "stage_output.area_runtime.area_bindings." + areaRef;
                // A missing or non-object binding produces one error, and every other check for
                // that Area is skipped.
                if (!(bindings[areaRef] is JObject areaRuntime))
                {
                    errors.Add(binding + " отсутствует для architecture.areas[].design_ref.");
                    continue;
                }

                foreach (string key in new[] { "object_code", "formula_ident", "name" })
                {
                    if (string.IsNullOrWhiteSpace(areaRuntime.Value<string>(key)))
                    {
                        errors.Add(binding + "." + key + " обязателен.");
                    }
                }
                string resolutionAction = areaRuntime.Value<string>("resolution_action");
                // A null or absent resolution_action is not in the list, so it is reported too.
                if (!new[] { "created", "reused", "modified" }.Contains(resolutionAction, StringComparer.OrdinalIgnoreCase))
                {
                    errors.Add(binding + ".resolution_action допускает created, reused или modified.");
                }
                string actualAreaCode = areaRuntime.Value<string>("object_code");
                // True only when the binding's own object_code is non-blank and appears in the
                // supplied set; it later makes display_fields_verified mandatory for each explicit
                // dictionary.
                bool areaDisplayChanged = displayRelevantAreaCodes != null &&
                    !string.IsNullOrWhiteSpace(actualAreaCode) &&
                    displayRelevantAreaCodes.Contains(actualAreaCode);

                string workbookRef = area.Value<string>("workbook_ref");
                string worksheetRef = area.Value<string>("worksheet_ref");
                var workbookPlacement = areaRuntime["workbook"] as JObject;
                var worksheetPlacement = areaRuntime["worksheet"] as JObject;
                // The placement must exist, point to the architecture's workbook_ref and carry a
                // non-blank object_code. If the placement is null, the negated first operand is
                // already true, so the short-circuit `||` never reads object_code from a null
                // object.
                if (!(workbookPlacement != null &&
                      string.Equals(workbookPlacement.Value<string>("design_ref"), workbookRef, StringComparison.OrdinalIgnoreCase)) ||
                    string.IsNullOrWhiteSpace(workbookPlacement.Value<string>("object_code")))
                {
                    errors.Add(binding + ".workbook должен ссылаться на workbook_ref и содержать фактический object_code.");
                }
                if (!(worksheetPlacement != null &&
                      string.Equals(worksheetPlacement.Value<string>("design_ref"), worksheetRef, StringComparison.OrdinalIgnoreCase)) ||
                    string.IsNullOrWhiteSpace(worksheetPlacement.Value<string>("object_code")))
                {
                    errors.Add(binding + ".worksheet должен ссылаться на worksheet_ref и содержать фактический object_code.");
                }
                // A null workbook_ref skips the lookup, so the error text ends with an empty
                // reference.
                var workbookExpected = workbookRef == null ? null : workbookBindings?[workbookRef] as JObject;
                if (workbookExpected == null)
                {
                    errors.Add(binding + ": отсутствует workbook_runtime binding для " + workbookRef + ".");
                }
                else
                {
                    // Only compared when a placement exists; a missing placement was already
                    // reported above.
                    if (workbookPlacement != null &&
                        !string.Equals(workbookPlacement.Value<string>("object_code"), workbookExpected.Value<string>("object_code"), StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add(binding + ".workbook.object_code не совпадает с workbook_runtime.");
                    }
                    // Worksheet bindings live inside the expected workbook binding, so they are
                    // checked only when the workbook binding was found.
                    var worksheetBindings = workbookExpected["worksheets"] as JObject;
                    var worksheetExpected = worksheetRef == null ? null : worksheetBindings?[worksheetRef] as JObject;
                    if (worksheetExpected == null)
                    {
                        errors.Add(binding + ": отсутствует worksheet runtime binding для " + worksheetRef + ".");
                    }
                    else if (worksheetPlacement != null &&
                        !string.Equals(worksheetPlacement.Value<string>("object_code"), worksheetExpected.Value<string>("object_code"), StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add(binding + ".worksheet.object_code не совпадает с workbook_runtime.");
                    }
                }

                var dataSlices = area["data_slices"] as JObject;
                // Blank entries are dropped and the sets are case-insensitive, so names that
                // differ only in case count once in the planned set.
                var plannedExplicit = new HashSet<string>(
                    ((dataSlices?["explicit_dictionaries"] as JArray) ?? new JArray()).Values<string>().Where(value => !string.IsNullOrWhiteSpace(value)),
                    StringComparer.OrdinalIgnoreCase);
                var plannedInherited = new HashSet<string>(
                    ((dataSlices?["inherited_dictionaries"] as JArray) ?? new JArray()).Values<string>().Where(value => !string.IsNullOrWhiteSpace(value)),
                    StringComparer.OrdinalIgnoreCase);

                var explicitActual = areaRuntime["explicit_dictionaries"] as JObject;
                var inheritedActual = areaRuntime["inherited_dictionaries"] as JObject;
                if (explicitActual == null)
                {
                    errors.Add(binding + ".explicit_dictionaries должен быть JSON-объектом.");
                }
                else
                {
                    // Both directions are reported: planned dictionaries absent from the runtime
                    // and runtime dictionaries that were never planned.
                    var actualNames = new HashSet<string>(explicitActual.Properties().Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
                    foreach (var missing in plannedExplicit.Except(actualNames, StringComparer.OrdinalIgnoreCase)) errors.Add(binding + ".explicit_dictionaries отсутствует " + missing + ".");
                    foreach (var extra in actualNames.Except(plannedExplicit, StringComparer.OrdinalIgnoreCase)) errors.Add(binding + ".explicit_dictionaries содержит незапланированный " + extra + ".");
                    // Only planned names are checked in detail; extras were already reported, and
                    // planned names missing from the runtime are skipped by the continue below.
                    foreach (var dictionaryRef in plannedExplicit)
                    {
                        if (!(explicitActual[dictionaryRef] is JObject actual)) continue;
                        string expectedObjectCode = null;
                        if (string.Equals(dictionaryRef, timeDictionaryRef, StringComparison.OrdinalIgnoreCase))
                        {
                            expectedObjectCode = timeDictionary?.Value<string>("object_code");
                        }
                        else
                        {
                            // Any other dictionary must come from dictionaries-stage bindings; a
                            // missing binding or a blank object_code gives the "no runtime
                            // binding" error instead of a mismatch.
                            expectedObjectCode = (dictionaryBindings?[dictionaryRef] as JObject)?.Value<string>("object_code");
                        }

                        if (string.IsNullOrWhiteSpace(expectedObjectCode))
                        {
                            errors.Add(binding + ".explicit_dictionaries." + dictionaryRef + " не имеет runtime binding предыдущего этапа.");
                        }
                        else if (!string.Equals(actual.Value<string>("object_code"), expectedObjectCode, StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(binding + ".explicit_dictionaries." + dictionaryRef + ".object_code не совпадает с runtime предыдущего этапа.");
                        }
                        string actualRuntimeSource = actual.Value<string>("runtime_source");
                        string actualRuntimeRef = actual.Value<string>("runtime_ref");
                        // Example: with time_design.dictionary_ref "Period", an entry "period"
                        // must have runtime_source time_runtime and runtime_ref "period" (any
                        // case), while "Region" must have dictionary_runtime.
                        string expectedRuntimeSource = string.Equals(dictionaryRef, timeDictionaryRef, StringComparison.OrdinalIgnoreCase) ? "time_runtime" : "dictionary_runtime";
                        if (!string.Equals(actualRuntimeSource, expectedRuntimeSource, StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(binding + ".explicit_dictionaries." + dictionaryRef + ".runtime_source должен быть " + expectedRuntimeSource + ".");
                        }
                        if (!string.Equals(actualRuntimeRef, dictionaryRef, StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(binding + ".explicit_dictionaries." + dictionaryRef + ".runtime_ref должен совпадать с design_ref справочника.");
                        }
                        string axis = actual.Value<string>("axis");
                        if (!string.Equals(axis, "X", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(axis, "Y", StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(binding + ".explicit_dictionaries." + dictionaryRef + ".axis допускает X или Y.");
                        }
                        // A missing position becomes -1, so absence fails the same way as a
                        // negative value.
                        if ((actual.Value<int?>("position") ?? -1) < 0)
                        {
                            errors.Add(binding + ".explicit_dictionaries." + dictionaryRef + ".position должен быть >= 0.");
                        }
                        if (areaDisplayChanged && !(actual.Value<bool?>("display_fields_verified") ?? false))
                        {
                            errors.Add(binding + ".explicit_dictionaries." + dictionaryRef + ".display_fields_verified должен быть true, потому что отображаемые поля этой Area изменялись в текущем scope.");
                        }
                        var selection = actual["selection"] as JObject;
                        // The selection object and a non-blank fingerprint are both required for
                        // every explicit dictionary.
                        if (selection == null || string.IsNullOrWhiteSpace(selection.Value<string>("selection_fingerprint")))
                        {
                            errors.Add(binding + ".explicit_dictionaries." + dictionaryRef + ".selection.selection_fingerprint обязателен после reread.");
                        }
                    }
                }
                if (inheritedActual == null)
                {
                    errors.Add(binding + ".inherited_dictionaries должен быть JSON-объектом.");
                }
                else
                {
                    // Inherited dictionaries are checked only as name sets; no object_code, axis
                    // or selection rules apply to them.
                    var actualNames = new HashSet<string>(inheritedActual.Properties().Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
                    foreach (var missing in plannedInherited.Except(actualNames, StringComparer.OrdinalIgnoreCase)) errors.Add(binding + ".inherited_dictionaries отсутствует " + missing + ".");
                    foreach (var extra in actualNames.Except(plannedInherited, StringComparer.OrdinalIgnoreCase)) errors.Add(binding + ".inherited_dictionaries содержит незапланированный " + extra + ".");
                }

                var measureBindings = areaRuntime["measure_bindings"] as JObject;
                // Planned measures come from the architecture's measures array; blank entries are
                // ignored.
                var measureRefs = new HashSet<string>(((area["measures"] as JArray) ?? new JArray()).Values<string>().Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
                if (measureBindings == null)
                {
                    errors.Add(binding + ".measure_bindings должен быть JSON-объектом.");
                }
                else
                {
                    var actualNames = new HashSet<string>(measureBindings.Properties().Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
                    foreach (var missing in measureRefs.Except(actualNames, StringComparer.OrdinalIgnoreCase)) errors.Add(binding + ".measure_bindings отсутствует " + missing + ".");
                    foreach (var extra in actualNames.Except(measureRefs, StringComparer.OrdinalIgnoreCase)) errors.Add(binding + ".measure_bindings содержит незапланированный " + extra + ".");
                    foreach (var designRef in measureRefs)
                    {
                        // Absent measures were reported as missing above, so they are skipped
                        // here.
                        if (!(measureBindings[designRef] is JObject actual))
                        {
                            continue;
                        }
                        // Each bound measure needs all four keys non-blank; each missing key adds
                        // its own error.
                        foreach (string key in new[] { "val_code", "measure_idnt", "short_name", "data_type" })
                            if (string.IsNullOrWhiteSpace(actual.Value<string>(key))) errors.Add(binding + ".measure_bindings." + designRef + "." + key + " обязателен.");
                    }
                }

                var axisLayout = areaRuntime["axis_layout"] as JObject;
                var layoutX = axisLayout?["X"] as JArray;
                var layoutY = axisLayout?["Y"] as JArray;
                // Both axes must be arrays; if either is missing the layout is not compared at
                // all.
                if (layoutX == null || layoutY == null)
                {
                    errors.Add(binding + ".axis_layout должен содержать массивы X и Y.");
                }
                else
                {
                    // The list keeps every entry from X followed by Y, while the set drops blanks
                    // and case-only repeats. Because blanks are counted in the list but not the
                    // set, a blank entry also makes the counts differ and gives the duplicate
                    // message. Example: X=["Region"], Y=["region","measures"] gives 3 versus 2.
                    var actualLayout = layoutX.Values<string>().Concat(layoutY.Values<string>()).ToList();
                    // The expected layout is the planned explicit dictionaries plus the literal
                    // token "measures"; inherited dictionaries are not placed on axes.
                    var expectedLayout = new HashSet<string>(plannedExplicit, StringComparer.OrdinalIgnoreCase) { "measures" };
                    var actualSet = new HashSet<string>(actualLayout.Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
                    if (actualLayout.Count != actualSet.Count) errors.Add(binding + ".axis_layout содержит дублирующий справочник.");
                    foreach (var missing in expectedLayout.Except(actualSet, StringComparer.OrdinalIgnoreCase)) errors.Add(binding + ".axis_layout отсутствует " + missing + ".");
                    foreach (var extra in actualSet.Except(expectedLayout, StringComparer.OrdinalIgnoreCase)) errors.Add(binding + ".axis_layout содержит незапланированный " + extra + ".");
                }

                var axisFilters = areaRuntime["axis_filters"] as JObject;
                bool hasFilter = false;
                // The indexer returns C# null only for an absent property. An explicit JSON null
                // is a token of type Null, so it passes here and means "no filter" below.
                if (axisFilters == null || axisFilters["X"] == null || axisFilters["Y"] == null)
                {
                    errors.Add(binding + ".axis_filters должен явно содержать X и Y со значением object или null.");
                }
                else foreach (var axis in new[] { "X", "Y" })
                    {
                        JToken token = axisFilters[axis];
                        // Any object counts as a filter, and it needs a filter_fingerprint; other
                        // types such as strings or numbers are rejected.
                        if (token.Type == JTokenType.Object)
                        {
                            hasFilter = true;
                            if (string.IsNullOrWhiteSpace(((JObject)token).Value<string>("filter_fingerprint")))
                                errors.Add(binding + ".axis_filters." + axis + ".filter_fingerprint обязателен.");
                        }
                        else if (token.Type != JTokenType.Null) errors.Add(binding + ".axis_filters." + axis + " должен быть object или null.");
                    }

                // The policy decides how hasFilter is judged. "preserve" adds no check here;
                // ValidateAreaAxisFilterMutationPolicy enforces it against executed operations.
                string axisPolicy = GetAreaAxisFilterPolicy(plan, areaRef);
                if (string.IsNullOrWhiteSpace(axisPolicy))
                {
                    errors.Add(binding + ": не найден обязательный user_defined_details.axis_filter_policy (required/preserve/forbidden) соответствующего area_structure-subcontract.");
                }
                else if (string.Equals(axisPolicy, "required", StringComparison.OrdinalIgnoreCase) && !hasFilter)
                {
                    errors.Add(binding + ": axis_filter_policy=required, но фактический фильтр оси не записан в area_runtime.");
                }
                else if (string.Equals(axisPolicy, "forbidden", StringComparison.OrdinalIgnoreCase) && hasFilter)
                {
                    errors.Add(binding + ": axis_filter_policy=forbidden, поэтому AxisXFilterExpression и AxisYFilterExpression должны быть null.");
                }
            }

            // Reports bindings whose name matches no architecture design_ref, compared
            // case-insensitively.
            foreach (var actualArea in bindings.Properties().Select(x => x.Name).Where(name => !expectedAreaRefs.Contains(name)))
                errors.Add("stage_output.area_runtime.area_bindings содержит незапланированную Area " + actualArea + ".");

            var validation = runtime["validation"] as JObject;
            // Each of these seven validation flags is passed to RequireBooleanValue with the
            // expected value true, together with the shared error list.
            foreach (string key in new[] { "architecture_preserved", "full_dictionary_set_confirmed", "dependency_outputs_used", "measure_bindings_confirmed", "axis_layout_confirmed", "formulas_untouched", "formatting_untouched" })
                RequireBooleanValue(validation, key, true, "stage_output.area_runtime.validation", errors);
            return errors;
        }

        /// <summary>
        /// Returns "required", "preserve", "forbidden" in lower case, or null when no policy can be
        /// found. It first finds the planned Area object, then the matching area_structure
        /// subcontract, and reads user_defined_details from it.
        /// </summary>
        private static string GetAreaAxisFilterPolicy(AIExecutionPlan plan, string areaRef)
        {
            var scope = plan?.ScopeExecutionPlan;
            if (scope == null || string.IsNullOrWhiteSpace(areaRef)) return null;
            var plannedObjects = scope["planned_objects"] as JArray ?? new JArray();
            // The first planned object wins. It matches when either source_architecture_ref or
            // object_ref equals the Area ref, and it is marked as an Area by object_type or
            // object_family.
            var plannedObject = plannedObjects.OfType<JObject>().FirstOrDefault(item =>
                (string.Equals(item.Value<string>("source_architecture_ref"), areaRef, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(item.Value<string>("object_ref"), areaRef, StringComparison.OrdinalIgnoreCase)) &&
                (string.Equals(item.Value<string>("object_type"), "area", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(item.Value<string>("object_family"), "areas", StringComparison.OrdinalIgnoreCase)));
            string objectRef = plannedObject?.Value<string>("object_ref");
            string subcontractRef = plannedObject?.Value<string>("subcontract_ref");
            var subcontracts = scope["subcontracts"] as JArray ?? new JArray();
            // The first area_structure subcontract wins. It matches by subcontract_id against the
            // planned object's subcontract_ref, by entity_ref against its object_ref, or by
            // entity_ref against the Area ref itself. The first two checks are used only when
            // those values are non-blank.
            var areaSubcontract = subcontracts.OfType<JObject>().FirstOrDefault(item =>
                string.Equals(item.Value<string>("stage_id"), "area_structure", StringComparison.OrdinalIgnoreCase) &&
                ((!string.IsNullOrWhiteSpace(subcontractRef) && string.Equals(item.Value<string>("subcontract_id"), subcontractRef, StringComparison.OrdinalIgnoreCase)) ||
                 (!string.IsNullOrWhiteSpace(objectRef) && string.Equals(item.Value<string>("entity_ref"), objectRef, StringComparison.OrdinalIgnoreCase)) ||
                 string.Equals(item.Value<string>("entity_ref"), areaRef, StringComparison.OrdinalIgnoreCase)));
            var details = areaSubcontract?["user_defined_details"] as JObject;
            string explicitPolicy = details?.Value<string>("axis_filter_policy");
            // A null or unknown value fails this check and falls through to the legacy flag.
            if (new[] { "required", "preserve", "forbidden" }.Contains(explicitPolicy, StringComparer.OrdinalIgnoreCase))
                return explicitPolicy.ToLowerInvariant();

            // Backward compatibility for plans that only record axis_filter_required.
            bool? legacyRequired = details?.Value<bool?>("axis_filter_required");
            // true maps to "required", false to "preserve", and absence to null, which the
            // structure validator reports as a missing policy.
            return legacyRequired.HasValue
                ? (legacyRequired.Value ? "required" : "preserve")
                : null;
        }

        /// <summary>
        /// Reports Areas whose policy is "preserve" but where a successful horizontal or vertical
        /// area filter operation ran in this stage. Missing bindings give an empty list, since
        /// ValidateAreaStructureStageOutput already reports that structural problem.
        /// </summary>
        private static List<string> ValidateAreaAxisFilterMutationPolicy(
            AIExecutionPlan plan,
            JObject stageOutput,
            IEnumerable<AIPreparedModelOperation> stageOperations)
        {
            var errors = new List<string>();
            var runtime = stageOutput?["area_runtime"] as JObject;
            var bindings = runtime?["area_bindings"] as JObject;
            if (bindings == null)
            {
                return errors;
            }

            // Maps actual Area object codes back to design refs so operation targets can be traced
            // to their policy. If two bindings share a code, the later one overwrites the earlier.
            var areaCodeToRef = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in bindings.Properties())
            {
                if (!(prop.Value is JObject a))
                {
                    continue;
                }
                string code = a.Value<string>("object_code");
                if (!string.IsNullOrWhiteSpace(code))
                {
                    areaCodeToRef[code] = prop.Name;
                }
            }

            var axisFilterOps = new HashSet<string>(new[]
            {
                MShGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode(),
                MShGnOperationsRegistrar.GetSetAreaVerticalFilterOperationCode()
            }, StringComparer.OrdinalIgnoreCase);

            foreach (var operation in stageOperations ?? Enumerable.Empty<AIPreparedModelOperation>())
            {
                // Only successfully executed filter operations with a non-blank target ObjectId
                // are considered.
                if (!IsSuccessfulExecutedOperation(operation) || !axisFilterOps.Contains(operation.OperationCode) || operation.Target == null || string.IsNullOrWhiteSpace(operation.Target.ObjectId))
                {
                    continue;
                }

                string areaRef;
                // Operations on objects that no Area binding names are ignored, so they cannot
                // cause an error here.
                if (!areaCodeToRef.TryGetValue(operation.Target.ObjectId, out areaRef))
                {
                    continue;
                }

                string axisPolicy = GetAreaAxisFilterPolicy(plan, areaRef);
                // Only "preserve" is enforced here; "required" and "forbidden" are judged by the
                // recorded filters in the structure validator.
                if (string.Equals(axisPolicy, "preserve", StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add("Area '" + areaRef + "' имеет axis_filter_policy=preserve, поэтому текущий этап не должен изменять существующий фильтр оси.");
                }
            }

            return errors;
        }

        /// <summary>
        /// Collects formula_specs from every area_formulas subcontract in array order. Subcontracts
        /// without them add nothing, and a plan without a scope gives an empty list.
        /// </summary>
        private static List<JObject> GetFormulaSpecs(AIExecutionPlan plan)
        {
            var result = new List<JObject>();
            var scope = plan?.ScopeExecutionPlan;
            var subcontracts = scope?["subcontracts"] as JArray;
            foreach (var subcontract in (subcontracts ?? new JArray()).OfType<JObject>())
            {
                if (!string.Equals(subcontract.Value<string>("stage_id"), "area_formulas", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var details = subcontract["user_defined_details"] as JObject;
                var specs = details?["formula_specs"] as JObject;
                if (specs != null)
                {
                    // Deep clones are returned, so callers can change the specs without altering
                    // the plan's own JSON.
                    result.Add((JObject)specs.DeepClone());
                }
            }
            return result;
        }
    }
}
