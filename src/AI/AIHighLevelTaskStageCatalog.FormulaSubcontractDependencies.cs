/*
 * Validates the calculation design inside an architecture JSON against planned objects and
 * subcontracts, and appends readable error strings to `errors` instead of throwing. It first
 * indexes scopes, selection requirements, variables, planned objects and subcontracts by their
 * reference keys. It then makes two passes. First, each selection requirement must resolve to a
 * planned dictionary object whose subcontract exists. Second, each area reached through formula
 * rules must have area_formulas subcontracts that depend on the area's own subcontract and on the
 * dictionary subcontracts its rule scopes require. All key lookups ignore case.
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
        /// `errors` is written to directly, so it must be non-null and writable. `plannedObjects`
        /// and `subcontracts` may be null and are then treated as empty.
        /// </summary>
        private static void ValidateFormulaDesignSubcontractDependencies(JObject architecture, JArray plannedObjects, IEnumerable<JObject> subcontracts, IList<string> errors)
        {
            if (architecture == null)
            {
                return;
            }

            JObject designData = architecture["calculation_design"] as JObject;
            // If calculation_design is missing or has no formula_rules, the method returns here,
            // so selection requirements are not checked in that case either.
            JArray formulaRules = designData?["formula_rules"] as JArray ?? new JArray();
            if (formulaRules.Count == 0)
            {
                return;
            }

            // `designData` cannot be null here, because a non-empty `formulaRules` can only have
            // come from it.
            JArray formulaScopes = designData["formula_scopes"] as JArray ?? new JArray();
            JArray selectionRequirements = designData["selection_requirements"] as JArray ?? new JArray();
            // Each index drops entries with blank keys. Keys that differ only in case collapse to
            // the first entry, so "S1" followed by "s1" keeps only the "S1" object. The indexes
            // below follow the same pattern.
            Dictionary<string, JObject> scopeByRef = formulaScopes.OfType<JObject>()
                .Where(item => !String.IsNullOrWhiteSpace(item.Value<string>("scope_ref")))
                .GroupBy(item => item.Value<string>("scope_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, JObject> requirementByRef = selectionRequirements.OfType<JObject>()
                .Where(item => !String.IsNullOrWhiteSpace(item.Value<string>("requirement_ref")))
                .GroupBy(item => item.Value<string>("requirement_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, JObject> variableByRef = (architecture["variables"] as JArray ?? new JArray()).OfType<JObject>()
                .Where(item => !String.IsNullOrWhiteSpace(item.Value<string>("design_ref")))
                .GroupBy(item => item.Value<string>("design_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Maps an architecture element's ref to the planned object built from it. Both passes
            // use this map to go from design items (dictionaries, areas) to their plans.
            Dictionary<string, JObject> plannedObjectBySourceRef = (plannedObjects ?? new JArray()).OfType<JObject>()
                .Where(item => !String.IsNullOrWhiteSpace(item.Value<string>("source_architecture_ref")))
                .GroupBy(item => item.Value<string>("source_architecture_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, JObject> plannedObjectByRef = (plannedObjects ?? new JArray()).OfType<JObject>()
                .Where(item => !String.IsNullOrWhiteSpace(item.Value<string>("object_ref")))
                .GroupBy(item => item.Value<string>("object_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, JObject> subcontractById = (subcontracts ?? Enumerable.Empty<JObject>()).Where(item => item != null && !String.IsNullOrWhiteSpace(item.Value<string>("subcontract_id")))
                .GroupBy(item => item.Value<string>("subcontract_id"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // Every requirement is checked, including ones with a blank requirement_ref; those are
            // reported as "<unknown>".
            foreach (JObject requirement in selectionRequirements.OfType<JObject>())
            {
                string dictionaryRef = requirement.Value<string>("dictionary_ref");
                // A null dictionary_ref is looked up as an empty string. Blank keys were excluded
                // from the index, so that lookup always fails and reports an error.
                if (!plannedObjectBySourceRef.TryGetValue(dictionaryRef ?? String.Empty, out JObject dictionaryPlan))
                {
                    errors.Add("calculation_design.selection_requirement " + (requirement.Value<string>("requirement_ref") ?? "<unknown>") + " не имеет planned_object справочника " + dictionaryRef + ".");
                    continue;
                }

                string subcontractRef = dictionaryPlan.Value<string>("subcontract_ref");
                // This only checks that the plan's subcontract_ref names an existing subcontract
                // id; the subcontract's stage is not examined.
                if (String.IsNullOrWhiteSpace(subcontractRef) || !subcontractById.TryGetValue(subcontractRef, out _))
                {
                    errors.Add("Для selection_requirement справочника " + dictionaryRef + " отсутствует subcontract dictionaries/time_periods.");
                }
            }

            // Pairs each rule with the variable named by its measure_ref. Rules with an unknown
            // measure, or whose variable has no area_ref, are silently dropped. The rest are
            // grouped by the variable's area_ref, ignoring case.
            IEnumerable<IGrouping<string, (JObject Rule, JObject Variable)>> rulesByArea = formulaRules.OfType<JObject>()
                .Select(rule => (Rule: rule, Variable: variableByRef.ContainsKey(rule.Value<string>("measure_ref") ?? String.Empty) ? variableByRef[rule.Value<string>("measure_ref")] : null))
                .Where(item => item.Variable != null && !String.IsNullOrWhiteSpace(item.Variable.Value<string>("area_ref")))
                .GroupBy(item => item.Variable.Value<string>("area_ref"), StringComparer.OrdinalIgnoreCase);
            foreach (IGrouping<string, (JObject Rule, JObject Variable)> rulesByAreaGroup in rulesByArea)
            {
                string areaRef = rulesByAreaGroup.Key;
                // The area_ref is resolved as a source_architecture_ref, the same way dictionary
                // refs are resolved above.
                if (!plannedObjectBySourceRef.TryGetValue(areaRef, out JObject areaPlan))
                {
                    errors.Add("calculation_design для Area " + areaRef + " не имеет planned_object Area.");
                    continue;
                }

                string areaSubcontractRef = areaPlan.Value<string>("subcontract_ref");
                HashSet<string> areaMeasureRefs = new HashSet<string>(
                    rulesByAreaGroup.Select(item => item.Rule.Value<string>("measure_ref")).Where(value => !String.IsNullOrWhiteSpace(value)),
                    StringComparer.OrdinalIgnoreCase);
                // Collects the object_refs of planned objects built from this area's measures, so
                // a formula subcontract aimed at a measure object also counts as belonging to the
                // area.
                HashSet<string> areaMeasureObjectRefs = new HashSet<string>(
                    (plannedObjects ?? new JArray()).OfType<JObject>()
                        .Where(item => areaMeasureRefs.Contains(item.Value<string>("source_architecture_ref") ?? String.Empty))
                        .Select(item => item.Value<string>("object_ref"))
                        .Where(value => !String.IsNullOrWhiteSpace(value)),
                    StringComparer.OrdinalIgnoreCase);
                // A subcontract matches this area when its stage_id is area_formulas and its
                // entity_ref equals the area plan's object_ref, the raw area ref, or one of the
                // measure object refs. For example, with area plan object "obj_sales" and area ref
                // "area.sales", an entity_ref of "OBJ_SALES" matches.
                List<JObject> formulaSubcontracts = (subcontracts ?? Enumerable.Empty<JObject>())
                    .Where(item => item != null && String.Equals(item.Value<string>("stage_id"), "area_formulas", StringComparison.OrdinalIgnoreCase))
                    .Where(item => String.Equals(item.Value<string>("entity_ref"), areaPlan.Value<string>("object_ref"), StringComparison.OrdinalIgnoreCase)
                        || String.Equals(item.Value<string>("entity_ref"), areaRef, StringComparison.OrdinalIgnoreCase)
                        || areaMeasureObjectRefs.Contains(item.Value<string>("entity_ref") ?? String.Empty))
                    .ToList();
                if (formulaSubcontracts.Count == 0)
                {
                    errors.Add("Area " + areaRef + " имеет formula_rules, но не имеет subcontract stage_id=area_formulas.");
                    continue;
                }

                // The expected set starts with the area plan's subcontract_ref. It then adds
                // dictionary subcontracts reached via rule scope_ref → scope → dictionary_scopes →
                // selection requirement → dictionary plan. A broken link at any step is skipped
                // silently here; a missing dictionary plan was already reported in the first pass.
                HashSet<string> expectedDependencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!String.IsNullOrWhiteSpace(areaSubcontractRef)) expectedDependencies.Add(areaSubcontractRef);
                foreach (JObject rule in rulesByAreaGroup.Select(item => item.Rule))
                {
                    if (!scopeByRef.TryGetValue(rule.Value<string>("scope_ref") ?? String.Empty, out JObject scopeItem)) continue;
                    foreach (JObject scopeMap in (scopeItem["dictionary_scopes"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        if (!requirementByRef.TryGetValue(scopeMap.Value<string>("selection_requirement_ref") ?? String.Empty, out JObject requirement)) continue;
                        if (plannedObjectBySourceRef.TryGetValue(requirement.Value<string>("dictionary_ref") ?? String.Empty, out JObject dictionaryPlan)
                            && !String.IsNullOrWhiteSpace(dictionaryPlan.Value<string>("subcontract_ref")))
                        {
                            expectedDependencies.Add(dictionaryPlan.Value<string>("subcontract_ref"));
                        }
                    }
                }

                // Every matched subcontract must list every expected dependency; extra depends_on
                // entries are allowed. With expected {A, D1} and depends_on ["a"], "a" satisfies A
                // ignoring case, and one error is added for D1.
                foreach (JObject subcontract in formulaSubcontracts)
                {
                    HashSet<string> dependsOn = new HashSet<string>((subcontract["depends_on"] as JArray ?? new JArray()).Values<string>().Where(value => !String.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
                    foreach (string expected in expectedDependencies)
                    {
                        if (!dependsOn.Contains(expected))
                            errors.Add("Subcontract area_formulas " + subcontract.Value<string>("subcontract_id") + " для Area " + areaRef + " должен зависеть от " + expected + ".");
                    }
                }
            }
        }
    }
}
