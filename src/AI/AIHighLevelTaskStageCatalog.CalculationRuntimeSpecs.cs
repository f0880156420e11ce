/*
 * Copies the plan's formula calculation design into the per-subcontract details that later stages
 * read. Selection requirements are attached to the dictionary or time-period subcontract that owns
 * the referenced dictionary. Each area-formula subcontract receives the rules, scopes and
 * requirements that belong to its area, plus a flag saying whether hierarchy calculation is
 * needed. Lookups are built once as case-insensitive dictionaries keyed by design, architecture,
 * object and subcontract refs, and the plan's subcontracts are changed in place. A public
 * NormalizeScopePlan overload forwards to a three-argument version with null as the third
 * argument.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
#endregion

namespace ElveBex.AI
{
    public static partial class AIHighLevelTaskStageCatalog
    {
        // ── Formula calculation specs ──────────────────────────────────────────

        private static void PopulateCalculationRuntimeSpecs(AIHighLevelTaskExecutionPlan plan)
        {
            // Without an architecture or calculation design there is nothing to distribute, so the
            // plan is returned from untouched.
            if (plan?.Architecture == null || plan.Architecture.CalculationDesign == null)
            {
                return;
            }

            var calculationDesign = plan.Architecture.CalculationDesign;
            // A missing section, or one that is not a JSON array, becomes an empty array, so the
            // loops below simply do nothing for it.
            var formulaRules = calculationDesign["formula_rules"] as JArray ?? new JArray();
            var formulaScopes = calculationDesign["formula_scopes"] as JArray ?? new JArray();
            var selectionRequirements = calculationDesign["selection_requirements"] as JArray ?? new JArray();

            var plannedObjects = plan.PlannedObjects ?? new List<AIHighLevelTaskPlannedObject>();
            var subcontracts = plan.Subcontracts ?? new List<AIHighLevelTaskSubcontract>();
            // GroupBy followed by First keeps only the first item for each key, so ToDictionary
            // cannot throw on duplicate refs. Keys ignore case, so "Sales" and "sales" collapse
            // into one entry.
            var variableArchitectures = (plan.Architecture.Variables ?? new List<AIHighLevelTaskVariableArchitecture>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.DesignRef))
                .GroupBy(item => item.DesignRef, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            var plannedObjectsByArchId = plannedObjects
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.SourceArchitectureRef))
                .GroupBy(item => item.SourceArchitectureRef, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            var plannedObjectsByRef = plannedObjects
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.ObjectRef))
                .GroupBy(item => item.ObjectRef, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            var subcontractsById = subcontracts
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.SubcontractId))
                .GroupBy(item => item.SubcontractId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // Each requirement is routed to at most one subcontract. A requirement is skipped if
            // it has no dictionary_ref or if no owning subcontract can be found.
            foreach (var requirement in selectionRequirements.OfType<JObject>())
            {
                var dictionaryRef = requirement.Value<string>("dictionary_ref");
                if (string.IsNullOrWhiteSpace(dictionaryRef))
                {
                    continue;
                }

                AIHighLevelTaskPlannedObject dictionaryObject;
                AIHighLevelTaskSubcontract targetSubcontract = null;
                // dictionary_ref is matched against the planned objects' SourceArchitectureRef,
                // not their ObjectRef. The object's own SubcontractRef is tried first.
                if (plannedObjectsByArchId.TryGetValue(dictionaryRef, out dictionaryObject))
                {
                    if (!string.IsNullOrWhiteSpace(dictionaryObject.SubcontractRef))
                    {
                        subcontractsById.TryGetValue(dictionaryObject.SubcontractRef, out targetSubcontract);
                    }

                    // Fallback: take the first dictionaries or time_periods stage subcontract
                    // whose EntityRef equals either the object's ObjectRef or the raw
                    // dictionary_ref.
                    if (targetSubcontract == null)
                    {
                        targetSubcontract = subcontracts.FirstOrDefault(item =>
                            item != null
                            && (string.Equals(item.StageId, "dictionaries", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(item.StageId, "time_periods", StringComparison.OrdinalIgnoreCase))
                            && (string.Equals(item.EntityRef, dictionaryObject.ObjectRef, StringComparison.OrdinalIgnoreCase)
                             || string.Equals(item.EntityRef, dictionaryRef, StringComparison.OrdinalIgnoreCase)));
                    }
                }

                if (targetSubcontract == null)
                {
                    continue;
                }

                // The details object and its array are created only when absent, so requirements
                // already stored there by earlier passes are kept.
                targetSubcontract.UserDefinedDetails = targetSubcontract.UserDefinedDetails ?? new JObject();
                var requirementArray = targetSubcontract.UserDefinedDetails["formula_selection_requirements"] as JArray;
                if (requirementArray == null)
                {
                    requirementArray = new JArray();
                    targetSubcontract.UserDefinedDetails["formula_selection_requirements"] = requirementArray;
                }

                var requirementRef = requirement.Value<string>("requirement_ref");
                // Duplicates are detected by requirement_ref, ignoring case. Because string.Equals
                // treats two nulls as equal, a second requirement without a requirement_ref is
                // also treated as already present.
                var alreadyExists = requirementArray.OfType<JObject>().Any(item =>
                    string.Equals(item.Value<string>("requirement_ref"), requirementRef, StringComparison.OrdinalIgnoreCase));
                if (!alreadyExists)
                {
                    // The requirement is deep-cloned, so later edits to the subcontract copy do
                    // not reach the calculation design.
                    requirementArray.Add(requirement.DeepClone());
                }
            }

            // Each area_formulas subcontract first has to resolve the area it works on; a
            // subcontract whose area cannot be found gets no formula specs.
            foreach (var subcontract in subcontracts.Where(item => item != null && string.Equals(item.StageId, "area_formulas", StringComparison.OrdinalIgnoreCase)))
            {
                string areaRef = null;
                if (!string.IsNullOrWhiteSpace(subcontract.EntityRef)
                    && plannedObjectsByRef.TryGetValue(subcontract.EntityRef, out var dictionaryItem))
                {
                    // An area object maps directly to its own architecture ref. A measure or
                    // formula object is mapped to the area of its variable architecture.
                    var normalizedType = GetSemanticObjectTypeKey(dictionaryItem.ObjectType);
                    if (string.Equals(normalizedType, "area", StringComparison.OrdinalIgnoreCase))
                    {
                        areaRef = dictionaryItem.SourceArchitectureRef;
                    }
                    else if (string.Equals(normalizedType, "measure", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(normalizedType, "formula", StringComparison.OrdinalIgnoreCase))
                    {
                        // A null SourceArchitectureRef is swapped for an empty string because
                        // Dictionary.TryGetValue throws on a null key.
                        if (variableArchitectures.TryGetValue(dictionaryItem.SourceArchitectureRef ?? string.Empty, out var measureArchitecture))
                        {
                            areaRef = measureArchitecture.AreaRef;
                        }
                    }
                }

                // Fallback: the subcontract's EntityRef is used as the area ref when it directly
                // names an area design.
                if (string.IsNullOrWhiteSpace(areaRef)
                    && (plan.Architecture.Areas ?? new List<AIHighLevelTaskAreaArchitecture>()).Any(area =>
                        area != null && string.Equals(area.DesignRef, subcontract.EntityRef, StringComparison.OrdinalIgnoreCase)))
                {
                    areaRef = subcontract.EntityRef;
                }

                if (string.IsNullOrWhiteSpace(areaRef))
                {
                    continue;
                }

                // This collects the measures of every area carrying this DesignRef, so duplicate
                // area entries contribute their measures together.
                var areaMeasureRefs = new HashSet<string>(
                    (plan.Architecture.Areas ?? new List<AIHighLevelTaskAreaArchitecture>())
                        .Where(area => area != null && string.Equals(area.DesignRef, areaRef, StringComparison.OrdinalIgnoreCase))
                        .SelectMany(area => area.Measures ?? new List<string>())
                        .Where(value => !string.IsNullOrWhiteSpace(value)),
                    StringComparer.OrdinalIgnoreCase);

                // The area's slice is chosen through a chain: measures select rules, the rules'
                // scope_refs select scopes, and those scopes' dictionary_scopes select
                // requirements. For example, with measure M1, a rule on M1 with scope S1, and S1
                // listing requirement R1, only R1 is copied even if the design holds R2 as well.
                var areaRuleArray = new JArray(formulaRules.OfType<JObject>()
                    .Where(rule => areaMeasureRefs.Contains(rule.Value<string>("measure_ref") ?? string.Empty))
                    .Select(rule => rule.DeepClone()));

                var relevantScopeRefs = new HashSet<string>(
                    areaRuleArray.OfType<JObject>()
                        .Select(rule => rule.Value<string>("scope_ref"))
                        .Where(value => !string.IsNullOrWhiteSpace(value)),
                    StringComparer.OrdinalIgnoreCase);

                var areaScopeArray = new JArray(formulaScopes.OfType<JObject>()
                    .Where(scope => relevantScopeRefs.Contains(scope.Value<string>("scope_ref") ?? string.Empty))
                    .Select(scope => scope.DeepClone()));

                var relevantRequirementRefs = new HashSet<string>(
                    areaScopeArray.OfType<JObject>()
                        .SelectMany(scope => (scope["dictionary_scopes"] as JArray ?? new JArray()).OfType<JObject>())
                        .Select(item => item.Value<string>("selection_requirement_ref"))
                        .Where(value => !string.IsNullOrWhiteSpace(value)),
                    StringComparer.OrdinalIgnoreCase);

                var areaRequirementArray = new JArray(selectionRequirements.OfType<JObject>()
                    .Where(requirement => relevantRequirementRefs.Contains(requirement.Value<string>("requirement_ref") ?? string.Empty))
                    .Select(requirement => requirement.DeepClone()));

                // Hierarchy calculation is flagged when any selected requirement uses the "groups"
                // element scope or explicitly sets include_totals to true. A missing or false
                // include_totals does not count.
                var hierarchyCalculationRequired = areaRequirementArray.OfType<JObject>().Any(requirement =>
                    string.Equals(requirement.Value<string>("element_scope"), "groups", StringComparison.OrdinalIgnoreCase)
                    || requirement.Value<bool?>("include_totals") == true);

                subcontract.UserDefinedDetails = subcontract.UserDefinedDetails ?? new JObject();
                // formula_specs is replaced as a whole on each run, unlike the merged requirement
                // array above, so running again rebuilds it rather than accumulating entries.
                subcontract.UserDefinedDetails["formula_specs"] = new JObject
                {
                    ["area_ref"] = areaRef,
                    ["formula_rules"] = areaRuleArray,
                    ["formula_scopes"] = areaScopeArray,
                    ["selection_requirements"] = areaRequirementArray
                };
                subcontract.UserDefinedDetails["hierarchy_formula_calculation_required"] = hierarchyCalculationRequired;
            }
        }

        // ── Scope plan normalization ───────────────────────────────────────────

        public static AIHighLevelTaskExecutionPlan NormalizeScopePlan(AIHighLevelTaskExecutionPlan plan, string originalPrompt)
        {
            // Forwards to the three-argument overload with null as the third argument.
            return NormalizeScopePlan(plan, originalPrompt, null);
        }
    }
}
