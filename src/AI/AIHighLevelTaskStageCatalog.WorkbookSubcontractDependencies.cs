/*
 * Checks and queries the JSON architecture and plan that drive workbook construction. The main
 * check indexes dictionaries, planned objects and subcontracts by their reference strings. It then
 * walks workbooks, worksheets and areas, checking that each owner's subcontract lists in
 * depends_on the subcontracts that produce the dictionaries and worksheets it uses. The remaining
 * helpers validate field types, collect design_ref values, and map object-type strings through
 * GetSemanticObjectTypeKey and Normalize to decide family, stage and presence matches. Validators
 * only append messages to the caller's errors list and change none of their inputs.
 */
namespace ElveBex.AI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Единый реестр высокоуровневых стадий построения таблицы.
    /// </summary>
    public static partial class AIHighLevelTaskStageCatalog
    {
        /// <summary>
        /// Runs two passes: workbooks and their worksheets that carry context_dictionary_ref, then
        /// areas with their worksheet and explicit dictionaries. A null architecture adds no
        /// errors. Every lookup below is case-insensitive.
        /// </summary>
        private static void ValidateWorkbookSheetSubcontractDependencies(
            JObject architecture,
            JArray plannedObjects,
            IEnumerable<JObject> subcontracts,
            IList<string> errors)
        {
            if (architecture == null) return;
            // Maps each dictionary's design_ref to its dictionary_kind. Entries with a blank
            // design_ref are dropped, and for duplicate refs differing only in case the first
            // entry wins.
            var dictionaryKinds = (((architecture["dictionaries"] as JArray) ?? new JArray())
                .OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("design_ref")))
                .GroupBy(item => item.Value<string>("design_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().Value<string>("dictionary_kind"), StringComparer.OrdinalIgnoreCase));
            // Indexes only the primary source_architecture_ref, not the source_architecture_refs
            // list, so an object reachable only through that list is not found by the checks
            // below. Duplicates keep the first object.
            var plannedByArchitectureRef = (plannedObjects ?? new JArray())
                .OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("source_architecture_ref")))
                .GroupBy(item => item.Value<string>("source_architecture_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Null subcontracts and those with a blank subcontract_id are skipped; duplicate ids
            // keep the first.
            var subcontractById = (subcontracts ?? Enumerable.Empty<JObject>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Value<string>("subcontract_id")))
                .GroupBy(item => item.Value<string>("subcontract_id"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // Follows the chain owner planned object, owner subcontract, dictionary planned
            // object, dictionary subcontract, and returns at the first missing link. Once the
            // chain resolves, the stage check and the depends_on check are independent, so both
            // errors can be reported for one object.
            Action<JObject, string> validateDictionaryRef = (architectureObject, path) =>
            {
                if (architectureObject == null)
                    return;
                var contextDictionaryRef = architectureObject.Value<string>("context_dictionary_ref");
                if (string.IsNullOrWhiteSpace(contextDictionaryRef))
                    return;
                var designRef = architectureObject.Value<string>("design_ref");
                JObject ownerPlanned;
                // Null design_ref is replaced by an empty string because Dictionary.TryGetValue
                // throws on a null key. Since blank keys were never indexed, the lookup then fails
                // and the object is skipped without an error.
                if (!plannedByArchitectureRef.TryGetValue(designRef ?? string.Empty, out ownerPlanned))
                    return;
                var ownerSubcontractRef = ownerPlanned.Value<string>("subcontract_ref");
                JObject ownerSubcontract;
                // A blank subcontract_ref and a ref that names no known subcontract produce the
                // same error.
                if (string.IsNullOrWhiteSpace(ownerSubcontractRef) || !subcontractById.TryGetValue(ownerSubcontractRef, out ownerSubcontract))
                {
                    errors.Add(path + " требует subcontract workbooks_and_sheets для формирования workbook_runtime.");
                    return;
                }
                JObject rangePlanned;
                if (!plannedByArchitectureRef.TryGetValue(contextDictionaryRef, out rangePlanned))
                {
                    errors.Add(path + ".context_dictionary_ref не имеет planned_object: " + contextDictionaryRef + ".");
                    return;
                }
                var rangeSubcontractRef = rangePlanned.Value<string>("subcontract_ref");
                JObject rangeSubcontract;
                if (string.IsNullOrWhiteSpace(rangeSubcontractRef) || !subcontractById.TryGetValue(rangeSubcontractRef, out rangeSubcontract))
                {
                    errors.Add(path + " требует subcontract контекстного справочника " + contextDictionaryRef + " для формирования runtime.");
                    return;
                }
                // The expected stage is time_periods only when the dictionary is indexed and
                // IsTimeDictionaryKind accepts its kind. A context dictionary absent from
                // architecture.dictionaries falls to dictionaries.
                var expectedStage = dictionaryKinds.ContainsKey(contextDictionaryRef)
                    && IsTimeDictionaryKind(dictionaryKinds[contextDictionaryRef])
                        ? "time_periods"
                        : "dictionaries";
                if (!string.Equals(rangeSubcontract.Value<string>("stage_id"), expectedStage, StringComparison.OrdinalIgnoreCase))
                    errors.Add(path + ": контекстный справочник должен выполняться этапом " + expectedStage + ".");
                // A missing or non-array depends_on gives an empty set, so the dependency below is
                // then reported as missing. Blank entries are ignored.
                var explicitDependencies = new HashSet<string>(
                    (((ownerSubcontract["depends_on"] as JArray) ?? new JArray()).Values<string>())
                        .Where(value => !string.IsNullOrWhiteSpace(value)),
                    StringComparer.OrdinalIgnoreCase);
                if (!explicitDependencies.Contains(rangeSubcontractRef))
                    errors.Add(path + ": subcontract " + ownerSubcontractRef + " должен зависеть от " + rangeSubcontractRef + ".");
            };

            var workbookIndex = 0;
            // Indices count only object elements, so a non-object entry in the array shifts the
            // reported index away from the raw array position.
            foreach (var workbook in ((architecture["workbooks"] as JArray) ?? new JArray()).OfType<JObject>())
            {
                validateDictionaryRef(workbook, "architecture.workbooks[" + workbookIndex + "]");
                var worksheetIndex = 0;
                foreach (var sheet in ((workbook["worksheets"] as JArray) ?? new JArray()).OfType<JObject>())
                {
                    validateDictionaryRef(sheet, "architecture.workbooks[" + workbookIndex + "].worksheets[" + worksheetIndex + "]");
                    worksheetIndex++;
                }
                workbookIndex++;
            }
            var areaIndex = 0;
            // An area is checked only when both its design_ref and its worksheet_ref resolve to
            // planned objects; otherwise it is skipped without any error.
            foreach (var area in ((architecture["areas"] as JArray) ?? new JArray()).OfType<JObject>())
            {
                var designRef = area.Value<string>("design_ref");
                var worksheetRef = area.Value<string>("worksheet_ref");
                JObject areaPlanned;
                JObject worksheetPlanned;
                if (plannedByArchitectureRef.TryGetValue(designRef ?? string.Empty, out areaPlanned)
                    && plannedByArchitectureRef.TryGetValue(worksheetRef ?? string.Empty, out worksheetPlanned))
                {
                    var areaSubcontractRef = areaPlanned.Value<string>("subcontract_ref");
                    var worksheetSubcontractRef = worksheetPlanned.Value<string>("subcontract_ref");
                    JObject areaSubcontract;
                    // The area's subcontract must exist, but the worksheet's subcontract_ref only
                    // needs to be non-blank; it is not looked up among the subcontracts.
                    if (!string.IsNullOrWhiteSpace(areaSubcontractRef)
                        && subcontractById.TryGetValue(areaSubcontractRef, out areaSubcontract)
                        && !string.IsNullOrWhiteSpace(worksheetSubcontractRef))
                    {
                        var explicitDependencies = new HashSet<string>(
                            (((areaSubcontract["depends_on"] as JArray) ?? new JArray()).Values<string>())
                                .Where(value => !string.IsNullOrWhiteSpace(value)),
                            StringComparer.OrdinalIgnoreCase);
                        if (!explicitDependencies.Contains(worksheetSubcontractRef))
                            errors.Add("architecture.areas[" + areaIndex + "]: subcontract " + areaSubcontractRef
                                + " должен зависеть от " + worksheetSubcontractRef + " для использования workbook_runtime.");
                        // A missing data_slices object or a non-array explicit_dictionaries is
                        // treated as an empty list, so no dictionary checks run.
                        var dataSlices = area["data_slices"] as JObject;
                        var explicitDictionaryRefs = (dataSlices == null
                            ? null
                            : dataSlices["explicit_dictionaries"] as JArray) ?? new JArray();
                        // Each explicit dictionary needs a planned object and a subcontract_ref
                        // present in the area's depends_on. For example, with depends_on ["ws1"]
                        // and explicit_dictionaries ["dim_a"] planned under subcontract "d1", this
                        // adds the error that the area's subcontract must depend on d1.
                        foreach (var dictionaryRef in explicitDictionaryRefs.Values<string>()
                            .Where(value => !string.IsNullOrWhiteSpace(value)))
                        {
                            JObject dictionaryPlanned;
                            if (!plannedByArchitectureRef.TryGetValue(dictionaryRef, out dictionaryPlanned))
                            {
                                errors.Add("architecture.areas[" + areaIndex + "].data_slices.explicit_dictionaries не имеет planned_object: "
                                    + dictionaryRef + ".");
                                continue;
                            }
                            var dictionarySubcontractRef = dictionaryPlanned.Value<string>("subcontract_ref");
                            // Unlike the worksheet case, the dictionary's subcontract_ref is only
                            // checked for being non-blank and listed in depends_on; it is not
                            // looked up among the subcontracts.
                            if (string.IsNullOrWhiteSpace(dictionarySubcontractRef))
                            {
                                errors.Add("architecture.areas[" + areaIndex + "]: для " + dictionaryRef + " отсутствует subcontract runtime-источника.");
                            }
                            else if (!explicitDependencies.Contains(dictionarySubcontractRef))
                            {
                                errors.Add("architecture.areas[" + areaIndex + "]: subcontract " + areaSubcontractRef
                                    + " должен зависеть от " + dictionarySubcontractRef + " для использования runtime справочника " + dictionaryRef + ".");
                            }
                        }
                    }
                }
                areaIndex++;
            }
        }
        /// <summary>
        /// Adds one error when the field is missing, is not a JSON string (for example the number
        /// 5), or is whitespace only.
        /// </summary>
        private static void RequireNonEmptyString(JObject item, string field, string path, IList<string> errors)
        {
            if (!(item[field] != null && item[field].Type == JTokenType.String) || string.IsNullOrWhiteSpace(item.Value<string>(field)))
                errors.Add(path + "." + field + " должен быть непустой строкой.");
        }

        /// <summary>
        /// Requires the key to be present; an explicit JSON null is accepted, and so is an empty
        /// string, while a missing key or any other token type is an error.
        /// </summary>
        private static void RequireNullableStringProperty(JObject item, string field, string path, IList<string> errors)
        {
            var token = item[field];
            if (token == null || (token.Type != JTokenType.String && token.Type != JTokenType.Null))
                errors.Add(path + "." + field + " должен присутствовать и иметь тип string или null.");
        }

        /// <summary>
        /// A non-array stops after one error. An empty array is an error only when requireNonEmpty
        /// is set. Each bad element gets its own message, so ["a", "", 3] reports index 1 and index
        /// 2.
        /// </summary>
        private static void ValidateStringArray(JToken token, string path, bool requireNonEmpty, IList<string> errors)
        {
            var array = token as JArray;
            if (array == null)
            {
                errors.Add(path + " должен быть строковым массивом.");
                return;
            }
            if (requireNonEmpty && array.Count == 0)
                errors.Add(path + " не должен быть пустым массивом.");
            for (var index = 0; index < array.Count; index++)
                if (array[index].Type != JTokenType.String || string.IsNullOrWhiteSpace(array[index].Value<string>()))
                    errors.Add(path + "[" + index + "] должен быть непустой строкой.");
        }

        /// <summary>
        /// Lazily yields the primary ref first, then entries of source_architecture_refs.
        /// Non-string and blank entries, and entries equal to the primary ignoring case, are
        /// skipped. Repeats within the additional list itself are still yielded.
        /// </summary>
        private static IEnumerable<string> GetPlannedObjectArchitectureRefs(JObject item)
        {
            if (item == null)
                yield break;
            var primary = item.Value<string>("source_architecture_ref");
            if (!string.IsNullOrWhiteSpace(primary))
                yield return primary;
            var additional = item["source_architecture_refs"] as JArray;
            if (additional == null)
                yield break;
            foreach (var token in additional)
            {
                if (token == null || token.Type != JTokenType.String)
                    continue;
                var value = token.Value<string>();
                if (!string.IsNullOrWhiteSpace(value) && !string.Equals(value, primary, StringComparison.OrdinalIgnoreCase))
                    yield return value;
            }
        }

        /// <summary>
        /// A blank designRef never matches. Otherwise the result is true when any ref yielded by
        /// GetPlannedObjectArchitectureRefs equals it, ignoring case.
        /// </summary>
        private static bool PlannedObjectCoversArchitectureRef(JObject item, string designRef)
        {
            if (string.IsNullOrWhiteSpace(designRef))
                return false;
            return GetPlannedObjectArchitectureRefs(item)
                .Any(value => string.Equals(value, designRef, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Collects non-blank design_ref values from each top-level category and from every
        /// workbook's worksheets. The set ignores case, so refs differing only in case count once.
        /// A null architecture gives an empty set.
        /// </summary>
        private static HashSet<string> GetArchitectureDesignRefs(JObject architecture)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (architecture == null) return result;
            // Null arrays and non-object elements are skipped, so a missing category adds nothing.
            Action<JArray> add = array =>
            {
                if (array == null) return;
                foreach (var item in array.OfType<JObject>())
                {
                    var value = item.Value<string>("design_ref");
                    if (!string.IsNullOrWhiteSpace(value)) result.Add(value);
                }
            };
            add(architecture["general_parameters"] as JArray);
            add(architecture["dictionaries"] as JArray);
            add(architecture["areas"] as JArray);
            add(architecture["variables"] as JArray);
            add(architecture["jobs"] as JArray);
            add(architecture["reports"] as JArray);
            var workbooks = architecture["workbooks"] as JArray;
            add(workbooks);
            if (workbooks != null)
            {
                foreach (var workbook in workbooks.OfType<JObject>())
                    add(workbook["worksheets"] as JArray);
            }
            return result;
        }

        /// <summary>
        /// Maps the semantic key of objectType to the one family it belongs to, after Normalize and
        /// after replacing spaces in the family with underscores. The family comparisons use ==, so
        /// they are case-sensitive on the normalized text, while the dictionary-group lookup
        /// ignores case. A worksheet type matches only workbooks_and_sheets, and an unrecognised
        /// semantic key always gives false.
        /// </summary>
        private static bool IsPlannedObjectFamilyCompatible(string family, string objectType)
        {
            var normalizedFamily = Normalize(family).Replace(" ", "_");
            var semantic = GetSemanticObjectTypeKey(objectType);
            if (semantic == "general_parameters") return normalizedFamily == "general_parameters";
            if (new[] { "dictionary", "dictionary_attribute", "dictionary_hierarchy", "dictionary_values", "saved_selection" }
                .Contains(semantic, StringComparer.OrdinalIgnoreCase)) return normalizedFamily == "dictionaries";
            if (semantic == "workbook" || semantic == "worksheet") return normalizedFamily == "workbooks_and_sheets";
            if (semantic == "area" || semantic == "data_population" || semantic == "formatting")
                return normalizedFamily == "areas";
            if (semantic == "measure" || semantic == "formula") return normalizedFamily == "variables";
            if (semantic == "job") return normalizedFamily == "jobs";
            if (semantic == "report") return normalizedFamily == "reports";
            return false;
        }

        /// <summary>
        /// Returns true when the normalized type, with spaces turned into underscores, is one of
        /// fifteen broad keys, ignoring case; "saved selection" becomes saved_selection and
        /// matches.
        /// </summary>
        private static bool IsLegacyBroadStageEntityType(string entityType)
        {
            var normalized = Normalize(entityType).Replace(" ", "_");
            return new[]
            {
                "general_parameters", "dictionary", "dictionary_attribute", "dictionary_hierarchy",
                "dictionary_values", "saved_selection", "workbook", "worksheet", "area",
                "measure", "formula", "data_population", "formatting", "job", "report"
            }.Contains(normalized, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The general_parameters stage is checked against
        /// AIScopeObjectTypeCatalog.NormalizeKnownType rather than the semantic key, so only
        /// VersionParameterStructure fits there. time_periods and dictionaries accept the same five
        /// dictionary-family keys. The area key fits all four area stages, while measure fits
        /// structure, formulas and data_population. An unknown stage returns false.
        /// </summary>
        private static bool IsSubcontractStageCompatible(string stageId, string entityType)
        {
            var semantic = GetSemanticObjectTypeKey(entityType);
            if (string.Equals(stageId, "general_parameters", StringComparison.OrdinalIgnoreCase))
                return string.Equals(
                    AIScopeObjectTypeCatalog.NormalizeKnownType(entityType),
                    "VersionParameterStructure",
                    StringComparison.OrdinalIgnoreCase);
            if (string.Equals(stageId, "time_periods", StringComparison.OrdinalIgnoreCase))
                return new[] { "dictionary", "dictionary_attribute", "dictionary_hierarchy", "dictionary_values", "saved_selection" }
                    .Contains(semantic, StringComparer.OrdinalIgnoreCase);
            if (string.Equals(stageId, "dictionaries", StringComparison.OrdinalIgnoreCase))
                return new[] { "dictionary", "dictionary_attribute", "dictionary_hierarchy", "dictionary_values", "saved_selection" }
                    .Contains(semantic, StringComparer.OrdinalIgnoreCase);
            if (string.Equals(stageId, "workbooks_and_sheets", StringComparison.OrdinalIgnoreCase))
                return semantic == "workbook" || semantic == "worksheet";
            if (string.Equals(stageId, "area_structure", StringComparison.OrdinalIgnoreCase))
                return semantic == "area" || semantic == "measure";
            if (string.Equals(stageId, "area_formulas", StringComparison.OrdinalIgnoreCase))
                return semantic == "area" || semantic == "measure" || semantic == "formula";
            if (string.Equals(stageId, "data_population", StringComparison.OrdinalIgnoreCase))
                return semantic == "area" || semantic == "measure" || semantic == "data_population";
            if (string.Equals(stageId, "area_formatting", StringComparison.OrdinalIgnoreCase))
                return semantic == "area" || semantic == "formatting";
            if (string.Equals(stageId, "jobs", StringComparison.OrdinalIgnoreCase)) return semantic == "job";
            if (string.Equals(stageId, "reports", StringComparison.OrdinalIgnoreCase)) return semantic == "report";
            return false;
        }

        /// <summary>
        /// For dictionary sub-entities the match is by parent dictionary, not by entity_name. Any
        /// other semantic key is passed to ArchitectureContainsEntity with entity_name.
        /// </summary>
        private static bool ArchitectureContainsSubcontractEntity(JObject architecture, JObject subcontract)
        {
            if (architecture == null || subcontract == null)
                return false;
            var entityType = subcontract.Value<string>("entity_type");
            var entityName = subcontract.Value<string>("entity_name");
            var semantic = GetSemanticObjectTypeKey(entityType);
            if (semantic == "dictionary_attribute" || semantic == "dictionary_hierarchy" || semantic == "dictionary_values"
                || semantic == "saved_selection")
            {
                var dictionaries = architecture["dictionaries"] as JArray;
                // With no dictionaries in the architecture, a sub-entity can never match.
                if (dictionaries == null || dictionaries.Count == 0)
                    return false;
                var details = subcontract["user_defined_details"] as JObject;
                // The parent name is taken from user_defined_details as parent_dictionary, then
                // dictionary_name, then dictionary. Missing details or none of these keys leave it
                // empty.
                var parent = (details == null
                        ? (string)null
                        : details.Value<string>("parent_dictionary") ?? details.Value<string>("dictionary_name")
                            ?? details.Value<string>("dictionary")) ?? string.Empty;
                // Without a named parent the sub-entity is accepted, because at least one
                // dictionary exists. For example, details {"dictionary": "Regions"} passes only if
                // some dictionary's normalized name equals Normalize("Regions"), ignoring case.
                if (string.IsNullOrWhiteSpace(parent))
                    return true;
                var normalizedParent = Normalize(parent);
                return dictionaries.OfType<JObject>()
                    .Any(item => string.Equals(Normalize(item.Value<string>("name")), normalizedParent, StringComparison.OrdinalIgnoreCase));
            }
            return ArchitectureContainsEntity(architecture, entityType, entityName);
        }

        /// <summary>
        /// Compares Normalize of each item's name with Normalize(entityName), ignoring case, inside
        /// the arrays chosen by the semantic key. An unknown key returns false.
        /// </summary>
        private static bool ArchitectureContainsEntity(JObject architecture, string entityType, string entityName)
        {
            var semantic = GetSemanticObjectTypeKey(entityType);
            var name = Normalize(entityName);
            Func<JArray, bool> has = array => array != null
                && array.OfType<JObject>().Any(item => string.Equals(
                    Normalize(item.Value<string>("name")),
                    name,
                    StringComparison.OrdinalIgnoreCase));

            if (semantic == "general_parameters")
                return has(architecture["general_parameters"] as JArray);
            if (semantic == "dictionary" || semantic == "dictionary_attribute"
                || semantic == "dictionary_hierarchy" || semantic == "dictionary_values"
                || semantic == "saved_selection")
                return has(architecture["dictionaries"] as JArray);
            if (semantic == "workbook")
                return has(architecture["workbooks"] as JArray);
            // Worksheets are searched across every workbook, so a match in any workbook counts.
            if (semantic == "worksheet")
            {
                return ((architecture["workbooks"] as JArray) ?? new JArray()).OfType<JObject>()
                    .SelectMany(item => ((item["worksheets"] as JArray) ?? new JArray()).OfType<JObject>())
                    .Any(item => string.Equals(
                        Normalize(item.Value<string>("name")),
                        name,
                        StringComparison.OrdinalIgnoreCase));
            }
            // These four keys also match a same-named entry in variables, whereas measure below
            // matches only variables.
            if (semantic == "area" || semantic == "formula" || semantic == "formatting" || semantic == "data_population")
                return has(architecture["areas"] as JArray) || has(architecture["variables"] as JArray);
            if (semantic == "measure")
                return has(architecture["variables"] as JArray);
            if (semantic == "job")
                return has(architecture["jobs"] as JArray);
            if (semantic == "report")
                return has(architecture["reports"] as JArray);
            return false;
        }

        /// <summary>
        /// Returns true when any object element has an action other than "reuse", ignoring case. A
        /// missing action counts as requiring execution, since null differs from "reuse". A null
        /// array, an empty array or one with only non-object elements returns false.
        /// </summary>
        private static bool ContainsArchitectureActionRequiringExecution(JArray items)
        {
            if (items == null)
                return false;
            return items.OfType<JObject>().Any(item =>
            {
                var action = item.Value<string>("action");
                return !string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase);
            });
        }
    }
}
