/*
 * Works out which execution stages a high-level task needs from its architecture JSON, and
 * attaches per-measure details to the area subcontracts of a typed plan.
 * GetArchitectureImpliedStages reads the architecture sections, the subcontract list and the
 * required-component flags. It gathers stage ids into one case-insensitive set and asks
 * IsTimePeriodsStageRequired whether time periods are needed. PopulateAreaMeasureSpecs is
 * separate: for each area it finds the matching planned object and subcontract. It then writes a
 * "measure_specs" object into that subcontract's UserDefinedDetails, changing the plan in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace ElveBex.AI
{
    public static partial class AIHighLevelTaskStageCatalog
    {
        /// <summary>
        /// Returns true only when time_design.required is true and time_design.dictionary_ref is
        /// non-blank. That ref must match, case-insensitively, the design_ref of a dictionaries
        /// entry whose kind passes IsTimeDictionaryKind. At least one of five uses must also hold:
        /// areas, variables, workbooks, calculation selection, or general parameters.
        /// </summary>
        private static bool IsTimePeriodsStageRequired(JObject architecture)
        {
            if (architecture == null)
                return false;

            JObject timeDesign = architecture["time_design"] as JObject;
            // An absent "required" flag counts as false, so the stage is off unless the flag is
            // set explicitly.
            if (timeDesign == null || !(timeDesign.Value<bool?>("required") ?? false))
                return false;

            string dictionaryRef = timeDesign.Value<string>("dictionary_ref");
            if (string.IsNullOrWhiteSpace(dictionaryRef))
                return false;

            // Only the first dictionary with this design_ref is checked; a missing "dictionaries"
            // array is treated as empty.
            JObject timeDictionary = (architecture["dictionaries"] as JArray ?? new JArray())
                .OfType<JObject>()
                .FirstOrDefault(item => string.Equals(
                    item.Value<string>("design_ref"),
                    dictionaryRef,
                    StringComparison.OrdinalIgnoreCase));
            if (timeDictionary == null || !IsTimeDictionaryKind(timeDictionary.Value<string>("dictionary_kind")))
                return false;

            // The ref may appear in an area's grain or its explicit or inherited data slices.
            // Separately, any area with time_detail.required set also counts, even if it never
            // names the ref.
            bool requiredByDataContexts = (architecture["areas"] as JArray ?? new JArray())
                .OfType<JObject>()
                .Any(area =>
                    ContainsString(area["grain"] as JArray, dictionaryRef)
                    || ContainsString((area["data_slices"] as JObject)?["explicit_dictionaries"] as JArray, dictionaryRef)
                    || ContainsString((area["data_slices"] as JObject)?["inherited_dictionaries"] as JArray, dictionaryRef)
                    || ((area["time_detail"] as JObject)?.Value<bool?>("required") ?? false));

            // The same rule applies to variables: the ref in required_data_slices, or any variable
            // whose time_detail.required is true.
            bool requiredByVariables = (architecture["variables"] as JArray ?? new JArray())
                .OfType<JObject>()
                .Any(variable =>
                    ContainsString(variable["required_data_slices"] as JArray, dictionaryRef)
                    || ((variable["time_detail"] as JObject)?.Value<bool?>("required") ?? false));

            // A workbook counts if its own context_dictionary_ref or any worksheet's
            // context_dictionary_ref equals the time dictionary ref.
            bool requiredByWorkbooks = (architecture["workbooks"] as JArray ?? new JArray())
                .OfType<JObject>()
                .Any(workbook =>
                    string.Equals(
                        workbook.Value<string>("context_dictionary_ref"),
                        dictionaryRef,
                        StringComparison.OrdinalIgnoreCase)
                    || (workbook["worksheets"] as JArray ?? new JArray())
                        .OfType<JObject>()
                        .Any(sheet => string.Equals(
                            sheet.Value<string>("context_dictionary_ref"),
                            dictionaryRef,
                            StringComparison.OrdinalIgnoreCase)));

            JObject calculationDesign = architecture["calculation_design"] as JObject;
            bool requiredByCalculation = (calculationDesign?["selection_requirements"] as JArray ?? new JArray())
                .OfType<JObject>()
                .Any(requirement => string.Equals(
                    requirement.Value<string>("dictionary_ref"),
                    dictionaryRef,
                    StringComparison.OrdinalIgnoreCase));
            // The general-parameters flag counts only with one of the three listed business modes.
            // A missing business_mode compares unequal to all three, so it gives false.
            bool generalParametersRequired = (timeDesign.Value<bool?>("general_parameters_required") ?? false)
                && new[] { "plan_only", "fact_only", "fact_and_plan" }.Contains(
                    timeDesign.Value<string>("business_mode"),
                    StringComparer.OrdinalIgnoreCase);

            // Any single reason is enough; every check is computed before this line.
            return requiredByDataContexts || requiredByVariables || requiredByWorkbooks
                || requiredByCalculation || generalParametersRequired;
        }

        /// <summary>
        /// Builds the set of stage ids implied by the architecture, then adds every named stage id
        /// from the subcontracts and the stages tied to required components.
        /// </summary>
        private static HashSet<string> GetArchitectureImpliedStages(
            JObject architecture,
            JArray subcontracts,
            JObject requiredComponents)
        {
            // Case-insensitive, so "Jobs" from a subcontract and "jobs" from the architecture
            // merge into one entry.
            HashSet<string> stageIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            JObject timeDesign = architecture["time_design"] as JObject;
            // Here general_parameters follows the time_design flag alone, with no business_mode
            // check. The architecture's own general_parameters array is consulted only when time
            // periods are not required.
            if (IsTimePeriodsStageRequired(architecture))
            {
                stageIds.Add("time_periods");
                if (timeDesign != null && (timeDesign.Value<bool?>("general_parameters_required") ?? false))
                    stageIds.Add("general_parameters");
            }
            else if (ContainsArchitectureActionRequiringExecution(
                architecture["general_parameters"] as JArray))
            {
                stageIds.Add("general_parameters");
            }

            JArray dictionaries = architecture["dictionaries"] as JArray;
            // These three sets collect dictionary refs that are actually consumed, so a reused
            // dictionary still gets a stage when something depends on it.
            HashSet<string> explicitAreaDictionaryRefs = new HashSet<string>(
                (architecture["areas"] as JArray ?? new JArray())
                    .OfType<JObject>()
                    .SelectMany(area => (((area["data_slices"] as JObject)?["explicit_dictionaries"] as JArray)
                        ?? new JArray()).Values<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);
            HashSet<string> formulaSelectionDictionaryRefs = new HashSet<string>(
                (((architecture["calculation_design"] as JObject)?["selection_requirements"] as JArray)
                    ?? new JArray())
                    .OfType<JObject>()
                    .Select(item => item.Value<string>("dictionary_ref"))
                    .Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);
            HashSet<string> businessContextDictionaryRefs = new HashSet<string>(
                (architecture["workbooks"] as JArray ?? new JArray())
                    .OfType<JObject>()
                    .SelectMany(workbook => new[]
                    {
                        workbook.Value<string>("context_dictionary_ref")
                    }.Concat((workbook["worksheets"] as JArray ?? new JArray())
                        .OfType<JObject>()
                        .Select(sheet => sheet.Value<string>("context_dictionary_ref"))))
                    .Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);
            // A non-time dictionary triggers the stage unless its action is "reuse". A reused one
            // also counts if it is named in explicit area slices, calculation selection, or a
            // workbook or sheet context. Example: a reused dictionary named only in an area grain
            // adds nothing here.
            if (dictionaries != null && dictionaries.OfType<JObject>().Any(
                item => !IsTimeDictionaryKind(item.Value<string>("dictionary_kind"))
                    && (!string.Equals(item.Value<string>("action"), "reuse", StringComparison.OrdinalIgnoreCase)
                        || explicitAreaDictionaryRefs.Contains(item.Value<string>("design_ref"))
                        || formulaSelectionDictionaryRefs.Contains(item.Value<string>("design_ref"))
                        || businessContextDictionaryRefs.Contains(item.Value<string>("design_ref")))))
                stageIds.Add("dictionaries");

            // Any object in "workbooks" is enough, whatever its contents.
            if ((architecture["workbooks"] as JArray ?? new JArray()).OfType<JObject>().Any())
                stageIds.Add("workbooks_and_sheets");

            if ((architecture["areas"] as JArray ?? new JArray()).OfType<JObject>().Any())
                stageIds.Add("area_structure");
            if (ContainsArchitectureActionRequiringExecution(architecture["jobs"] as JArray))
                stageIds.Add("jobs");
            if (ContainsArchitectureActionRequiringExecution(architecture["reports"] as JArray))
                stageIds.Add("reports");

            JObject calculationDesign = architecture["calculation_design"] as JObject;
            // Any formula rule at all implies the area_formulas stage; horizons and required
            // components below can add it too, and the set ignores repeats.
            if (((calculationDesign?["formula_rules"] as JArray) ?? new JArray()).Count > 0)
                stageIds.Add("area_formulas");

            JArray timeHorizons = architecture["time_horizons"] as JArray;
            if (timeHorizons != null)
            {
                // Each horizon is checked on its own, so one horizon needing population and
                // another needing a job adds both stages.
                foreach (JObject horizon in timeHorizons.OfType<JObject>())
                {
                    JArray formulaUsage = horizon["formula_usage"] as JArray;
                    if (formulaUsage != null && formulaUsage.Count > 0)
                        stageIds.Add("area_formulas");

                    JObject dataUsage = horizon["data_usage"] as JObject;
                    if (dataUsage != null && (dataUsage.Value<bool?>("requires_population") ?? false))
                        stageIds.Add("data_population");
                    if (dataUsage != null && (dataUsage.Value<bool?>("requires_job") ?? false))
                        stageIds.Add("jobs");
                }
            }

            // Subcontract stage ids are added as written; only blank ones are dropped, so ids
            // outside the names above can appear.
            foreach (string stageId in (subcontracts ?? new JArray())
                .OfType<JObject>()
                .Select(item => item.Value<string>("stage_id")))
            {
                if (!string.IsNullOrWhiteSpace(stageId))
                    stageIds.Add(stageId);
            }

            // The lambda captures stageIds, so each call adds to the same set being returned.
            Action<string, string> addStageWhenComponentRequired = (component, stageId) =>
            {
                if (requiredComponents != null && (requiredComponents.Value<bool?>(component) ?? false))
                    stageIds.Add(stageId);
            };

            // A required-components object that is null or lacks a flag adds none of these three
            // stages.
            addStageWhenComponentRequired("formulas", "area_formulas");
            addStageWhenComponentRequired("data_population", "data_population");
            addStageWhenComponentRequired("formatting", "area_formatting");

            return stageIds;
        }

        /// <summary>
        /// Fills in "measure_specs" on the subcontract of each architecture area. Each entry
        /// combines planned-object data with the matching variable architecture for every measure
        /// ref. Areas with no matching subcontract are left untouched.
        /// </summary>
        private static void PopulateAreaMeasureSpecs(AIHighLevelTaskExecutionPlan plan)
        {
            if (plan == null || plan.Architecture == null)
                return;

            // Null lists are replaced by empty ones so the lookups below need no null checks.
            List<AIHighLevelTaskPlannedObject> plannedObjects = plan.PlannedObjects ?? new List<AIHighLevelTaskPlannedObject>();
            List<AIHighLevelTaskSubcontract> subcontracts = plan.Subcontracts ?? new List<AIHighLevelTaskSubcontract>();
            List<AIHighLevelTaskVariableArchitecture> variables = plan.Architecture.Variables ?? new List<AIHighLevelTaskVariableArchitecture>();

            foreach (AIHighLevelTaskAreaArchitecture area in plan.Architecture.Areas ?? new List<AIHighLevelTaskAreaArchitecture>())
            {
                if (area == null)
                    continue;

                // Matches by SourceArchitectureRef or ObjectRef equal to the area's DesignRef, and
                // requires type "area" or family "areas". A blank DesignRef never matches.
                AIHighLevelTaskPlannedObject areaObject = plannedObjects.FirstOrDefault(item =>
                    item != null
                    && ((!string.IsNullOrWhiteSpace(area.DesignRef)
                            && string.Equals(item.SourceArchitectureRef, area.DesignRef, StringComparison.OrdinalIgnoreCase))
                        || (!string.IsNullOrWhiteSpace(area.DesignRef)
                            && string.Equals(item.ObjectRef, area.DesignRef, StringComparison.OrdinalIgnoreCase)))
                    && (string.Equals(item.ObjectType, "area", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(item.ObjectFamily, "areas", StringComparison.OrdinalIgnoreCase)));

                AIHighLevelTaskSubcontract areaSubcontract = null;
                // The subcontract named by the planned object's SubcontractRef takes priority.
                if (areaObject != null && !string.IsNullOrWhiteSpace(areaObject.SubcontractRef))
                    areaSubcontract = subcontracts.FirstOrDefault(item =>
                        item != null
                        && string.Equals(item.SubcontractId, areaObject.SubcontractRef, StringComparison.OrdinalIgnoreCase));
                // Otherwise falls back to an area_structure subcontract whose EntityRef equals the
                // planned object's ref or the area's DesignRef.
                if (areaSubcontract == null)
                    areaSubcontract = subcontracts.FirstOrDefault(item =>
                        item != null
                        && string.Equals(item.StageId, "area_structure", StringComparison.OrdinalIgnoreCase)
                        && (string.Equals(item.EntityRef, areaObject == null ? null : areaObject.ObjectRef, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(item.EntityRef, area.DesignRef, StringComparison.OrdinalIgnoreCase)));
                if (areaSubcontract == null)
                    continue;

                // Existing details are kept; only the measure_specs key is replaced below.
                areaSubcontract.UserDefinedDetails = areaSubcontract.UserDefinedDetails ?? new JObject();
                // A fresh object is built each time, so a repeated run replaces earlier specs
                // rather than merging with them.
                JObject specs = new JObject();
                foreach (string measureRef in area.Measures ?? new List<string>())
                {
                    if (string.IsNullOrWhiteSpace(measureRef))
                        continue;

                    AIHighLevelTaskVariableArchitecture variable = variables.FirstOrDefault(item =>
                        item != null
                        && string.Equals(item.DesignRef, measureRef, StringComparison.OrdinalIgnoreCase));
                    // A planned variable must match by source ref or object ref and be typed
                    // "variable" or "measure", or belong to the "variables" family.
                    AIHighLevelTaskPlannedObject plannedVariable = plannedObjects.FirstOrDefault(item =>
                        item != null
                        && (string.Equals(item.SourceArchitectureRef, measureRef, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(item.ObjectRef, measureRef, StringComparison.OrdinalIgnoreCase))
                        && ((string.Equals(item.ObjectType, "variable", StringComparison.OrdinalIgnoreCase))
                            || (string.Equals(item.ObjectType, "measure", StringComparison.OrdinalIgnoreCase))
                            || string.Equals(item.ObjectFamily, "variables", StringComparison.OrdinalIgnoreCase)));
                    // Name, action and existing_object_code come from the planned variable when
                    // one exists, otherwise from the architecture variable. formula_ident comes
                    // only from the planned variable, and the remaining fields only from the
                    // architecture variable. A measure ref listed twice overwrites its own key.
                    specs[measureRef] = new JObject
                    {
                        ["design_ref"] = measureRef,
                        ["name"] = plannedVariable == null ? (variable == null ? null : variable.Name) : plannedVariable.Name,
                        ["formula_ident"] = plannedVariable == null ? null : plannedVariable.FormulaIdent,
                        ["action"] = plannedVariable == null ? (variable == null ? null : variable.Action) : plannedVariable.Action,
                        ["existing_object_code"] = plannedVariable == null ? (variable == null ? null : variable.ExistingObjectCode) : plannedVariable.ExistingObjectCode,
                        ["economic_meaning"] = variable == null ? null : variable.EconomicMeaning,
                        ["data_type"] = variable == null ? null : variable.DataType,
                        ["unit"] = variable == null ? null : variable.Unit,
                        ["required_data_slices"] = new JArray(variable == null ? new List<string>() : (variable.RequiredDataSlices ?? new List<string>())),
                        ["time_detail"] = variable == null || variable.TimeDetail == null ? new JObject() : variable.TimeDetail.DeepClone(),
                        ["population_modes"] = new JArray(variable == null ? new List<string>() : (variable.PopulationModes ?? new List<string>())),
                        ["dependencies"] = new JArray(variable == null ? new List<string>() : (variable.Dependencies ?? new List<string>()))
                    };
                }

                // Keyed by measure ref, e.g. {"revenue": {"design_ref": "revenue", ...}}.
                // Time_detail is a deep clone, so later edits here do not reach the architecture.
                areaSubcontract.UserDefinedDetails["measure_specs"] = specs;
            }
        }
    }
}
