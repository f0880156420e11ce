/*
 * Fills in missing collections on a plan architecture, turns architecture objects into a flat list
 * of planned objects, and derives ordering dependencies between subcontracts from the references
 * the architecture holds. NormalizeArchitecture replaces null lists and JSON containers with empty
 * ones, and BuildLegacyPlannedObjectsFromArchitecture calls it before walking every family of
 * objects. NormalizeDerivedSubcontractDependencies builds case-insensitive lookups over
 * subcontracts, planned objects and calculation design entries. It then follows each reference
 * chain, from architecture ref to planned object to SubcontractRef to subcontract, and passes each
 * pair it finds to AddSubcontractDependency with a reason text. References that cannot be resolved
 * at any step are skipped and produce no notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public static partial class AIHighLevelTaskStageCatalog
    {
/// <summary>
/// Links subcontracts that consume another subcontract's output: time design to general parameters,
/// workbooks and worksheets to context dictionaries, areas to their worksheet and dictionaries, and
/// area_formulas subcontracts to their area and to dictionaries named by selection requirements.
/// Each new link is handed to AddSubcontractDependency together with the shared notices list.
/// </summary>
private static void NormalizeDerivedSubcontractDependencies(
            AIHighLevelTaskExecutionPlan plan,
            IList<string> notices)
        {
            // Without any one of these three parts no reference chain can be resolved, so the
            // method returns before building its lookups and leaves the plan unchanged.
            if (plan == null || plan.Architecture == null || plan.Subcontracts == null)
                return;

            // Entries that are null or have a blank id are dropped. When ids repeat in any letter
            // case, the first subcontract in list order wins. For example, "S1" and "s1" both map
            // to the first of the two.
            Dictionary<string, AIHighLevelTaskSubcontract> subById = plan.Subcontracts
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.SubcontractId))
                .GroupBy(item => item.SubcontractId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Keyed by ObjectRef and used only to resolve a subcontract's EntityRef. Duplicates
            // follow the same first-wins rule as the subcontract lookup.
            Dictionary<string, AIHighLevelTaskPlannedObject> planned = (plan.PlannedObjects ?? new List<AIHighLevelTaskPlannedObject>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.ObjectRef))
                .GroupBy(item => item.ObjectRef, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Each planned object may expose several architecture refs, and every non-blank one
            // becomes a key pointing back to that object. When two objects claim the same ref, the
            // object earlier in PlannedObjects wins.
            Dictionary<string, AIHighLevelTaskPlannedObject> plannedByArchitectureRef = (plan.PlannedObjects ?? new List<AIHighLevelTaskPlannedObject>())
                .Where(item => item != null)
                .SelectMany(item => GetTypedPlannedArchitectureRefs(item).Select(reference => new { reference, item }))
                .Where(pair => !string.IsNullOrWhiteSpace(pair.reference))
                .GroupBy(pair => pair.reference, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().item, StringComparer.OrdinalIgnoreCase);

            // The time dictionary dependency is derived only when the time design says general
            // parameters are required.
            if (plan.Architecture.TimeDesign != null
                && plan.Architecture.TimeDesign.GeneralParametersRequired)
            {
                AIHighLevelTaskPlannedObject timeDictionary;
                // Finds the first planned object whose normalized type matches
                // VersionParameterStructure, compared case-insensitively. This is the object that
                // carries the general parameters subcontract.
                AIHighLevelTaskPlannedObject versionParameterStructure = (plan.PlannedObjects ?? new List<AIHighLevelTaskPlannedObject>())
                    .FirstOrDefault(item => item != null && string.Equals(
                        AIScopeObjectTypeCatalog.NormalizeKnownType(item.ObjectType),
                        "VersionParameterStructure",
                        StringComparison.OrdinalIgnoreCase));
                // A null ref is replaced with an empty string because Dictionary.TryGetValue
                // throws on a null key. An empty key is never stored, since blank refs were
                // filtered out, so the lookup simply fails.
                if (plannedByArchitectureRef.TryGetValue(plan.Architecture.TimeDesign.DictionaryRef ?? string.Empty, out timeDictionary)
                    && versionParameterStructure != null)
                {
                    AIHighLevelTaskSubcontract dictionarySubcontract;
                    AIHighLevelTaskSubcontract generalSubcontract;
                    // Both planned objects must point at subcontracts that exist before the time
                    // dictionary's subcontract is made to depend on the general parameters
                    // subcontract.
                    if (subById.TryGetValue(timeDictionary.SubcontractRef ?? string.Empty, out dictionarySubcontract)
                        && subById.TryGetValue(versionParameterStructure.SubcontractRef ?? string.Empty, out generalSubcontract))
                    {
                        AddSubcontractDependency(
                            dictionarySubcontract,
                            generalSubcontract.SubcontractId,
                            notices,
                            "time_design использует общие параметры");
                    }
                }
            }

            // Shared by workbooks and worksheets. Both the object's DesignRef and its context ref
            // must map to planned objects. The object's own subcontract then depends on the
            // subcontract of the context dictionary.
            Action<AIHighLevelTaskArchitectureObject, string> addContext = (architectureObject, contextRef) =>
            {
                if (architectureObject == null || string.IsNullOrWhiteSpace(architectureObject.DesignRef)
                    || string.IsNullOrWhiteSpace(contextRef))
                    return;
                AIHighLevelTaskPlannedObject architecturePlanned;
                AIHighLevelTaskPlannedObject contextPlanned;
                // If either side is not a planned object, no dependency is recorded and no notice
                // is added.
                if (!plannedByArchitectureRef.TryGetValue(architectureObject.DesignRef, out architecturePlanned)
                    || !plannedByArchitectureRef.TryGetValue(contextRef, out contextPlanned))
                    return;
                AIHighLevelTaskSubcontract architectureSubcontract;
                if (subById.TryGetValue(architecturePlanned.SubcontractRef ?? string.Empty, out architectureSubcontract))
                    AddSubcontractDependency(
                        architectureSubcontract,
                        contextPlanned.SubcontractRef,
                        notices,
                        "контекстный справочник должен иметь готовый runtime");
            };
            // Each workbook is processed first, then each of its worksheets, so a worksheet gets
            // its own context dependency in addition to its workbook's.
            foreach (AIHighLevelTaskWorkbookArchitecture workbook in (plan.Architecture.Workbooks ?? new List<AIHighLevelTaskWorkbookArchitecture>()).Where(item => item != null))
            {
                addContext(workbook, workbook.ContextDictionaryRef);
                foreach (AIHighLevelTaskWorksheetArchitecture worksheet in (workbook.Worksheets ?? new List<AIHighLevelTaskWorksheetArchitecture>()).Where(item => item != null))
                    addContext(worksheet, worksheet.ContextDictionaryRef);
            }

            foreach (AIHighLevelTaskAreaArchitecture area in (plan.Architecture.Areas ?? new List<AIHighLevelTaskAreaArchitecture>()).Where(item => item != null))
            {
                AIHighLevelTaskPlannedObject areaPlanned;
                // An area that has no planned object, or whose planned object names an unknown
                // subcontract, is skipped entirely, including its worksheet and dictionary links.
                if (!plannedByArchitectureRef.TryGetValue(area.DesignRef ?? string.Empty, out areaPlanned)
                    || !subById.TryGetValue(areaPlanned.SubcontractRef ?? string.Empty, out AIHighLevelTaskSubcontract areaSubcontract))
                    continue;

                AIHighLevelTaskPlannedObject parentWorksheet;
                // The area depends on its parent worksheet's subcontract when the WorksheetRef
                // resolves to a planned object.
                if (plannedByArchitectureRef.TryGetValue(area.WorksheetRef ?? string.Empty, out parentWorksheet))
                    AddSubcontractDependency(
                        areaSubcontract,
                        parentWorksheet.SubcontractRef,
                        notices,
                        "Area использует workbook_runtime родительского листа");

                // A null DataSlices is treated as empty, so the two fields below produce no
                // references.
                JObject dataSlices = area.DataSlices ?? new JObject();
                // Combines the explicit and inherited dictionary arrays. Missing or non-array
                // fields count as empty, blank strings are dropped, and duplicates are removed
                // case-insensitively. For example, explicit ["Products","regions"] plus inherited
                // ["products"] yields "Products" and "regions", so each dictionary is linked once.
                IEnumerable<string> references = new[] { "explicit_dictionaries", "inherited_dictionaries" }
                    .SelectMany(field => (dataSlices[field] as JArray ?? new JArray()).Values<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                // The reference text goes into the reason string, so each notice names the
                // dictionary concerned.
                foreach (string reference in references)
                {
                    AIHighLevelTaskPlannedObject dictionaryPlanned;
                    if (plannedByArchitectureRef.TryGetValue(reference, out dictionaryPlanned))
                        AddSubcontractDependency(
                            areaSubcontract,
                            dictionaryPlanned.SubcontractRef,
                            notices,
                            "Area использует runtime справочника " + reference);
                }
            }

            // These three lookups serve only the formula pass below. Each is keyed
            // case-insensitively, and the first entry wins on duplicate refs.
            Dictionary<string, AIHighLevelTaskVariableArchitecture> variableByRef = (plan.Architecture.Variables ?? new List<AIHighLevelTaskVariableArchitecture>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.DesignRef))
                .GroupBy(item => item.DesignRef, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Absent or non-array formula_scopes give an empty lookup. Elements that are not JSON
            // objects, or that have a blank scope_ref, are ignored.
            Dictionary<string, JObject> formulaScopeByRef = (plan.Architecture.CalculationDesign?["formula_scopes"] as JArray ?? new JArray())
                .OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("scope_ref")))
                .GroupBy(item => item.Value<string>("scope_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Maps requirement_ref to its selection requirement object, so that dictionary scopes
            // can reach the dictionary_ref behind them.
            Dictionary<string, JObject> selectionByRef = (plan.Architecture.CalculationDesign?["selection_requirements"] as JArray ?? new JArray())
                .OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("requirement_ref")))
                .GroupBy(item => item.Value<string>("requirement_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // Only subcontracts whose StageId is area_formulas are considered, compared
            // case-insensitively. All other stages get no formula dependencies.
            foreach (AIHighLevelTaskSubcontract formulaSubcontract in plan.Subcontracts.Where(item =>
                item != null && string.Equals(item.StageId, "area_formulas", StringComparison.OrdinalIgnoreCase)))
            {
                AIHighLevelTaskPlannedObject formulaPlanned;
                string areaReference = null;
                // EntityRef is matched against planned ObjectRef, not against architecture refs.
                // If it does not match, areaReference stays null and the rule filter below falls
                // back to its unfiltered case.
                if (planned.TryGetValue(formulaSubcontract.EntityRef ?? string.Empty, out formulaPlanned))
                {
                    // Formulas that target an area take the area's first architecture ref
                    // directly. Formulas that target a measure take the AreaRef of the measure's
                    // variable. Any other target type leaves the area unknown.
                    string formulaTargetType = GetSemanticObjectTypeKey(formulaPlanned.ObjectType);
                    if (string.Equals(formulaTargetType, "area", StringComparison.OrdinalIgnoreCase))
                        areaReference = GetTypedPlannedArchitectureRefs(formulaPlanned).FirstOrDefault();
                    else if (string.Equals(formulaTargetType, "measure", StringComparison.OrdinalIgnoreCase))
                    {
                        string measureDesignRef = GetTypedPlannedArchitectureRefs(formulaPlanned).FirstOrDefault();
                        AIHighLevelTaskVariableArchitecture measure;
                        if (!string.IsNullOrWhiteSpace(measureDesignRef)
                            && variableByRef.TryGetValue(measureDesignRef, out measure))
                            areaReference = measure.AreaRef;
                    }
                }

                AIHighLevelTaskPlannedObject areaRuntimePlanned;
                // The formula subcontract depends on the area's subcontract only when an area ref
                // was found and that area is planned.
                if (!string.IsNullOrWhiteSpace(areaReference)
                    && plannedByArchitectureRef.TryGetValue(areaReference, out areaRuntimePlanned))
                    AddSubcontractDependency(
                        formulaSubcontract,
                        areaRuntimePlanned.SubcontractRef,
                        notices,
                        "формулы требуют готовый area_runtime");

                // The whole formula_rules list is scanned again for each formula subcontract. The
                // filter below keeps only the rules that apply to this subcontract.
                foreach (JObject rule in (plan.Architecture.CalculationDesign?["formula_rules"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    AIHighLevelTaskVariableArchitecture ruleMeasure;
                    // A rule is skipped when its measure_ref names no known variable. It is also
                    // skipped when an area is known and the measure belongs to a different area.
                    // When no area is known, every rule with a known measure is used.
                    if (!variableByRef.TryGetValue(rule.Value<string>("measure_ref") ?? string.Empty, out ruleMeasure)
                        || (!string.IsNullOrWhiteSpace(areaReference)
                            && !string.Equals(ruleMeasure.AreaRef, areaReference, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    JObject scope;
                    // A rule whose scope_ref matches no formula scope cannot lead to any
                    // dictionary and is skipped.
                    if (!formulaScopeByRef.TryGetValue(rule.Value<string>("scope_ref") ?? string.Empty, out scope))
                        continue;
                    foreach (JObject dictionaryScope in (scope["dictionary_scopes"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        JObject requirement;
                        AIHighLevelTaskPlannedObject selectionDictionaryPlanned;
                        // Each dictionary scope is followed through selection_requirement_ref to a
                        // requirement, then through its dictionary_ref to a planned dictionary. A
                        // break at either step skips that scope without affecting the others.
                        if (selectionByRef.TryGetValue(dictionaryScope.Value<string>("selection_requirement_ref") ?? string.Empty, out requirement)
                            && plannedByArchitectureRef.TryGetValue(requirement.Value<string>("dictionary_ref") ?? string.Empty, out selectionDictionaryPlanned))
                            AddSubcontractDependency(
                                formulaSubcontract,
                                selectionDictionaryPlanned.SubcontractRef,
                                notices,
                                "формула использует selection requirement этого справочника");
                    }
                }
            }
        }
/// <summary>
/// Builds a calculation design with the three arrays that the dependency pass and
/// NormalizeArchitecture expect, each one empty.
/// </summary>
private static JObject CreateEmptyCalculationDesignJson()
        {
            return new JObject
            {
                ["formula_rules"] = new JArray(),
                ["formula_scopes"] = new JArray(),
                ["selection_requirements"] = new JArray()
            };
        }


/// <summary>
/// Changes the given architecture in place and returns it, or returns a new one when the input is
/// null. Afterwards every top-level list and JSON container is non-null. Callers can then walk the
/// architecture without null checks, apart from null elements inside lists.
/// </summary>
private static AIHighLevelTaskArchitecture NormalizeArchitecture(AIHighLevelTaskArchitecture architecture)
        {
            architecture = architecture ?? new AIHighLevelTaskArchitecture();
            if (architecture.GeneralParameters == null)
                architecture.GeneralParameters = new List<AIHighLevelTaskArchitectureObject>();
            if (architecture.Dictionaries == null)
                architecture.Dictionaries = new List<AIHighLevelTaskDictionaryArchitecture>();
            if (architecture.TimeDesign == null)
                architecture.TimeDesign = new AIHighLevelTaskTimeDesign();
            if (architecture.TimeDetailDesign == null)
                architecture.TimeDetailDesign = new JObject();
            if (architecture.TimeHorizons == null)
                architecture.TimeHorizons = new JArray();
            if (architecture.Workbooks == null)
                architecture.Workbooks = new List<AIHighLevelTaskWorkbookArchitecture>();
            if (architecture.Areas == null)
                architecture.Areas = new List<AIHighLevelTaskAreaArchitecture>();
            if (architecture.Variables == null)
                architecture.Variables = new List<AIHighLevelTaskVariableArchitecture>();
            if (architecture.CalculationDesign == null)
                architecture.CalculationDesign = CreateEmptyCalculationDesignJson();
            // An existing CalculationDesign may lack a key or hold an explicit JSON null there.
            // Both cases become an empty array, so later casts to JArray succeed.
            foreach (string field in new[] { "formula_rules", "formula_scopes", "selection_requirements" })
            {
                if (architecture.CalculationDesign[field] == null
                    || architecture.CalculationDesign[field].Type == JTokenType.Null)
                    architecture.CalculationDesign[field] = new JArray();
            }

            if (architecture.HierarchyAggregationRequirements == null)
                architecture.HierarchyAggregationRequirements = new JArray();
            if (architecture.DataFlows == null)
                architecture.DataFlows = new JArray();

            if (architecture.Jobs == null)
                architecture.Jobs = new List<AIHighLevelTaskArchitectureObject>();
            if (architecture.Reports == null)
                architecture.Reports = new List<AIHighLevelTaskArchitectureObject>();

            // Dictionaries that are null elements are skipped. Only Totals is filled in for the
            // rest.
            foreach (AIHighLevelTaskDictionaryArchitecture dictionary in (architecture.Dictionaries ?? new List<AIHighLevelTaskDictionaryArchitecture>())
                .Where(item => item != null))
            {
                if (dictionary.Totals == null)
                    dictionary.Totals = new JObject();
            }

            foreach (AIHighLevelTaskWorkbookArchitecture workbook in (architecture.Workbooks ?? new List<AIHighLevelTaskWorkbookArchitecture>())
                .Where(item => item != null))
            {
                if (workbook.Worksheets == null)
                    workbook.Worksheets = new List<AIHighLevelTaskWorksheetArchitecture>();
                // A missing InstanceScope stays null. Only the Values of a scope that already
                // exists is replaced with an empty list.
                if (workbook.InstanceScope != null)
                {
                    if (workbook.InstanceScope.Values == null)
                        workbook.InstanceScope.Values = new List<string>();
                }
                foreach (AIHighLevelTaskWorksheetArchitecture worksheet in (workbook.Worksheets ?? new List<AIHighLevelTaskWorksheetArchitecture>())
                    .Where(item => item != null))
                {
                    if (worksheet.InstanceScope != null)
                    {
                        if (worksheet.InstanceScope.Values == null)
                            worksheet.InstanceScope.Values = new List<string>();
                    }
                }
            }

            // Each non-null area gets empty containers for every slice, dimension, measure and
            // time-detail field that is null.
            foreach (AIHighLevelTaskAreaArchitecture area in (architecture.Areas ?? new List<AIHighLevelTaskAreaArchitecture>()).Where(item => item != null))
            {
                if (area.DataSlices == null)
                    area.DataSlices = new JObject();
                if (area.Grain == null)
                    area.Grain = new List<string>();
                if (area.HorizontalDimensions == null)
                    area.HorizontalDimensions = new List<string>();
                if (area.VerticalDimensions == null)
                    area.VerticalDimensions = new List<string>();
                if (area.Measures == null)
                    area.Measures = new List<string>();
                if (area.TimeDetail == null)
                    area.TimeDetail = new JObject();
                if (area.SelectionRequirements == null)
                    area.SelectionRequirements = new JArray();
                if (area.ColumnCardinalityAssessment == null)
                    area.ColumnCardinalityAssessment = new JObject();
            }

            foreach (AIHighLevelTaskVariableArchitecture variable in (architecture.Variables ?? new List<AIHighLevelTaskVariableArchitecture>()).Where(item => item != null))
            {
                if (variable.RequiredDataSlices == null)
                    variable.RequiredDataSlices = new List<string>();
                if (variable.TimeDetail == null)
                    variable.TimeDetail = new JObject();
                if (variable.PopulationModes == null)
                    variable.PopulationModes = new List<string>();
                if (variable.Dependencies == null)
                    variable.Dependencies = new List<string>();
            }

            return architecture;
        }

        /// <summary>
        /// Flattens the architecture into planned objects in a fixed order: general parameters,
        /// dictionaries, each workbook followed by its worksheets, areas, variables as measures,
        /// jobs, then reports. SourceArchitectureRef keeps the original DesignRef, which may be
        /// null.
        /// </summary>
        private static List<AIHighLevelTaskPlannedObject> BuildLegacyPlannedObjectsFromArchitecture(
            AIHighLevelTaskArchitecture architecture)
        {
            architecture = NormalizeArchitecture(architecture);
            List<AIHighLevelTaskPlannedObject> result = new List<AIHighLevelTaskPlannedObject>();
            // Counts every non-null item in every family, including items that have a DesignRef,
            // so fallback refs stay unique across families. For example, if the third item is a
            // dictionary without a DesignRef, its ref becomes legacy_dictionary_3.
            int sequence = 0;

            Action<string, string, AIHighLevelTaskArchitectureObject, string> add =
                (family, type, item, parentRef) =>
                {
                    // Null elements add no entry and leave the sequence counter unchanged.
                    if (item == null)
                        return;
                    sequence++;
                    // A non-blank DesignRef is used as ObjectRef as it stands. Otherwise a ref is
                    // built from the type and the running sequence number.
                    string objectRef = !string.IsNullOrWhiteSpace(item.DesignRef)
                        ? item.DesignRef
                        : "legacy_" + type + "_" + sequence.ToString();
                    result.Add(new AIHighLevelTaskPlannedObject
                    {
                        ObjectRef = objectRef,
                        ObjectFamily = family,
                        ObjectType = type,
                        Name = item.Name,
                        Action = item.Action,
                        ExistingObjectCode = item.ExistingObjectCode,
                        ParentRef = parentRef,
                        ArchitecturalRole = item.ArchitecturalRole,
                        Purpose = item.Purpose,
                        SourceArchitectureRef = item.DesignRef
                    });
                };

            foreach (AIHighLevelTaskArchitectureObject general in architecture.GeneralParameters ?? new List<AIHighLevelTaskArchitectureObject>())
                add("general_parameters", "general_parameters", general, null);
            foreach (AIHighLevelTaskDictionaryArchitecture dictionary in architecture.Dictionaries ?? new List<AIHighLevelTaskDictionaryArchitecture>())
                add("dictionaries", "dictionary", dictionary, null);
            foreach (AIHighLevelTaskWorkbookArchitecture workbook in architecture.Workbooks ?? new List<AIHighLevelTaskWorkbookArchitecture>())
            {
                add("workbooks_and_sheets", "workbook", workbook, null);
                // Read right after the workbook's add call, so when the workbook was added this is
                // its ObjectRef, which its worksheets take as their ParentRef.
                string workbookRef = result.LastOrDefault() == null ? null : result.Last().ObjectRef;
                foreach (AIHighLevelTaskWorksheetArchitecture worksheet in workbook?.Worksheets ?? new List<AIHighLevelTaskWorksheetArchitecture>())
                    add("workbooks_and_sheets", "worksheet", worksheet, workbookRef);
            }

            foreach (AIHighLevelTaskAreaArchitecture area in architecture.Areas ?? new List<AIHighLevelTaskAreaArchitecture>())
                add("areas", "area", area, null);
            // Variables are recorded with the family name variables but the type name measure. The
            // formula pass looks for this measure type when it resolves a measure to its area.
            foreach (AIHighLevelTaskVariableArchitecture variable in architecture.Variables ?? new List<AIHighLevelTaskVariableArchitecture>())
                add("variables", "measure", variable, null);
            foreach (AIHighLevelTaskArchitectureObject job in architecture.Jobs ?? new List<AIHighLevelTaskArchitectureObject>())
                add("jobs", "job", job, null);
            foreach (AIHighLevelTaskArchitectureObject report in architecture.Reports ?? new List<AIHighLevelTaskArchitectureObject>())
                add("reports", "report", report, null);
            return result;
        }

    }
}
