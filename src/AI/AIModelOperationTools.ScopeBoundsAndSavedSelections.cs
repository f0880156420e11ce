/*
 * Maps validation messages to JSON Pointers into a structured plan, and checks a scope execution
 * plan against the semantic bounds of the active plan. It also checks that, after a successful
 * dictionaries stage, each newly created hierarchy has two standard saved selections, and provides
 * the name-lookup helpers those checks use. ResolveStructuredValidationJsonPointer tries three
 * sources in order: an explicit field, a stage_output path quoted in the message, and then object
 * refs quoted in the message that are looked up in planned_objects. The two validators return
 * de-duplicated lists of error messages; an empty list means the check passed or did not apply.
 */
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Turns one validation error into a pointer to the offending JSON node. rootPrefix is
        /// where the structured root sits in the larger document. An explicit field always wins.
        /// Otherwise the message text is matched, first against a stage_output dotted path and then
        /// against phrases that quote a planned object ref. If nothing matches, the result is the
        /// whole planned_objects array or just the prefix. An empty string is returned when there
        /// is no prefix.
        /// </summary>
        private static string ResolveStructuredValidationJsonPointer(JObject structuredRoot, string rootPrefix, string field, string message)
        {
            // A trailing slash is trimmed so that appended segments never produce a double slash,
            // e.g. "/result/" plus "/planned_objects" gives "/result/planned_objects".
            string prefix = string.IsNullOrWhiteSpace(rootPrefix) ? string.Empty : rootPrefix.TrimEnd('/');
            if (!string.IsNullOrWhiteSpace(field))
            {
                string converted = ConvertValidationFieldToJsonPointer(field);
                // A converted field that already points under /stage_output/ is treated as
                // absolute and does not get the prefix. Every other pointer is taken as relative
                // to the structured root.
                return converted.StartsWith("/stage_output/", StringComparison.Ordinal)
                    ? converted
                    : prefix + converted;
            }

            string text = message ?? string.Empty;
            // Picks up a dotted path quoted in the message. For example,
            // "stage_output.areas.0.name is empty" gives the segments areas, 0 and name, and the
            // result is "/stage_output/areas/0/name". Each segment is escaped for JSON Pointer.
            // This path is absolute and ignores rootPrefix.
            Match pathMatch = Regex.Match(text, @"stage_output\.([A-Za-z0-9_\.]+)", RegexOptions.IgnoreCase);
            if (pathMatch.Success)
            {
                string converted = "/stage_output/" + string.Join("/",
                    pathMatch.Groups[1].Value.Split('.').Select(EscapeJsonPointerSegment));
                return converted;
            }

            // Every ref-based lookup below needs planned_objects to be a JSON array. Without one,
            // the method falls through to the prefix.
            JArray objects = structuredRoot?["planned_objects"] as JArray;
            if (objects != null)
            {
                // Handles the message about the first DicAttribute of a new UserDictionary. The
                // quoted text is the dictionary ref, and the target is the first planned
                // DicAttribute whose parent_ref equals it, compared case-insensitively after type
                // normalization.
                Match primaryMatch = Regex.Match(
                    text,
                    @"Первый DicAttribute нового UserDictionary\s+'([^']+)'",
                    RegexOptions.IgnoreCase);
                if (primaryMatch.Success)
                {
                    string dictionaryRef = primaryMatch.Groups[1].Value;
                    int primaryIndex = -1;
                    for (int i = 0; i < objects.Count; i++)
                    {
                        JObject item = objects[i] as JObject;
                        if (item == null)
                            continue;
                        string type = AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type"));
                        string parent = item.Value<string>("parent_ref");
                        if (string.Equals(type, "DicAttribute", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(parent, dictionaryRef, StringComparison.OrdinalIgnoreCase))
                        {
                            primaryIndex = i;
                            break;
                        }
                    }

                    if (primaryIndex >= 0)
                    {
                        string itemPointer = prefix + "/planned_objects/" + primaryIndex;
                        // The Russian phrases narrow the pointer. The first points at the value
                        // type when the attribute must be TEXT, and the second points at the name
                        // when the attribute must have a given name. Any other message points at
                        // the whole item.
                        if (text.IndexOf("должен быть TEXT", StringComparison.OrdinalIgnoreCase) >= 0)
                            return itemPointer + "/design_details/value_type";
                        if (text.IndexOf("должен называться", StringComparison.OrdinalIgnoreCase) >= 0)
                            return itemPointer + "/name";
                        return itemPointer;
                    }
                }

                // Matches messages that quote an object ref after one of these type words. If the
                // primary-attribute match above found no item, control also reaches here.
                Match objectMatch = Regex.Match(
                    text,
                    @"(?:Call 2 planned_object|Dictionary|AreaMeasure|Area|WorkbookWithDic|WorksheetWithDic)\s+'([^']+)'",
                    RegexOptions.IgnoreCase);
                if (objectMatch.Success)
                {
                    string objectRef = objectMatch.Groups[1].Value;
                    int index = -1;
                    for (int i = 0; i < objects.Count; i++)
                    {
                        JObject item = objects[i] as JObject;
                        if (item != null &&
                            string.Equals(item.Value<string>("object_ref"), objectRef, StringComparison.OrdinalIgnoreCase))
                        {
                            index = i;
                            break;
                        }
                    }

                    if (index >= 0)
                    {
                        string itemPointer = prefix + "/planned_objects/" + index;
                        // The order of these substring tests matters because later keys are
                        // substrings of earlier ones. For example, "parent_existing_object_code"
                        // has to be tested before "existing_object_code", and the bare "action"
                        // test comes last so that more specific keys such as fill_method or
                        // object_type win first.
                        if (text.IndexOf("semantic action", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            text.IndexOf(" action=create|reuse|edit|delete", StringComparison.OrdinalIgnoreCase) >= 0)
                            return itemPointer + "/action";
                        if (text.IndexOf("parent_ref", StringComparison.OrdinalIgnoreCase) >= 0)
                            return itemPointer + "/parent_ref";
                        if (text.IndexOf("parent_existing_object_code", StringComparison.OrdinalIgnoreCase) >= 0)
                            return itemPointer + "/parent_existing_object_code";
                        if (text.IndexOf("related_object_ref", StringComparison.OrdinalIgnoreCase) >= 0)
                            return itemPointer + "/related_object_refs";
                        if (text.IndexOf("existing_object_code", StringComparison.OrdinalIgnoreCase) >= 0)
                            return itemPointer + "/existing_object_code";
                        if (text.IndexOf("value_source", StringComparison.OrdinalIgnoreCase) >= 0)
                            return itemPointer + "/design_details/value_source";
                        if (text.IndexOf("selection_requirement_ref", StringComparison.OrdinalIgnoreCase) >= 0)
                            return itemPointer + "/design_details/selection_requirement_ref";
                        if (text.IndexOf("hierarchy_requirement_ref", StringComparison.OrdinalIgnoreCase) >= 0)
                            return itemPointer + "/design_details/hierarchy_requirement_ref";
                        if (text.IndexOf("layout", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            text.IndexOf("axis=", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            text.IndexOf("displayed_fields", StringComparison.OrdinalIgnoreCase) >= 0)
                            return itemPointer + "/design_details/layout";
                        if (text.IndexOf("fill_method", StringComparison.OrdinalIgnoreCase) >= 0)
                            return itemPointer + "/design_details/fill_methods";
                        if (text.IndexOf("object_type", StringComparison.OrdinalIgnoreCase) >= 0)
                            return itemPointer + "/object_type";
                        if (text.IndexOf("action", StringComparison.OrdinalIgnoreCase) >= 0)
                            return itemPointer + "/action";
                        return itemPointer;
                    }
                }
            }

            // Messages about materialization or required planned objects that name no resolvable
            // item point at the whole planned_objects array. This only happens when that array
            // exists.
            if (objects != null &&
                (text.IndexOf("материализован", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 text.IndexOf("должен иметь первым planned", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 text.IndexOf("требует planned", StringComparison.OrdinalIgnoreCase) >= 0))
                return prefix + "/planned_objects";

            return string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix;
        }

        /// <summary>
        /// Reads the token that follows "object_type=", or "ObjectType=" if the first form is
        /// absent, in either case ignoring case. The token runs over letters, digits and
        /// underscores only, so "object_type=UserDictionary, name=x" yields "UserDictionary". An
        /// empty token, or a message with neither key, returns null.
        /// </summary>
        private static string ExtractObjectTypeFromValidationMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return null;
            int start = message.IndexOf("object_type=", StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                start = message.IndexOf("ObjectType=", StringComparison.OrdinalIgnoreCase);
                if (start < 0)
                    return null;
                start += "ObjectType=".Length;
            }
            else
                start += "object_type=".Length;
            int end = start;
            while (end < message.Length && (char.IsLetterOrDigit(message[end]) || message[end] == '_'))
                end++;
            return end > start ? message.Substring(start, end - start) : null;
        }

        /// <summary>
        /// Checks the scope execution plan against the family whitelist, the explicit exclusions
        /// and the design scope from the active plan, and returns one message per violation.
        /// Families that are only reused may appear anywhere. Only families that are created or
        /// changed are checked against the whitelist and the exclusions.
        /// </summary>
        private static List<string> ValidateScopePlanAgainstSemanticBounds(AIExecutionPlan activePlan, JObject executionPlan)
        {
            List<string> errors = new List<string>();
            if (activePlan == null || executionPlan == null)
            {
                errors.Add("semantic runtime plan или execution_plan отсутствует.");
                return errors;
            }

            HashSet<string> allowed = new HashSet<string>(activePlan.SemanticAllowedObjectFamilies ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            HashSet<string> forbidden = new HashSet<string>(activePlan.SemanticExplicitExclusions ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            // With no whitelist, no exclusions and no design scope, there is nothing to check, so
            // the result is an empty list.
            if (allowed.Count == 0 && forbidden.Count == 0 && string.IsNullOrWhiteSpace(activePlan.SemanticDesignScope))
                return errors;

            JObject architecture = executionPlan["architecture"] as JObject;
            // Maps architecture bucket keys to canonical family names. Only "workbooks" is
            // renamed, to "workbooks_and_sheets". Buckets not listed here are never inspected.
            Dictionary<string, string> familyMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["general_parameters"] = "general_parameters",
                ["dictionaries"] = "dictionaries",
                ["workbooks"] = "workbooks_and_sheets",
                ["areas"] = "areas",
                ["variables"] = "variables",
                ["jobs"] = "jobs",
                ["reports"] = "reports"
            };
            HashSet<string> allFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> mutatingFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (architecture != null)
            {
                foreach (var pair in familyMap)
                {
                    JArray bucket = architecture[pair.Key] as JArray;
                    if (bucket == null || bucket.Count == 0)
                        continue;
                    // A non-empty bucket counts toward allFamilies even when every item in it is
                    // reused. This lets reuse-only families back required stages and the primary
                    // object below.
                    allFamilies.Add(pair.Value);
                    // An item with no action string is not equal to "reuse", so it counts as
                    // mutating. Array entries that are not objects are ignored.
                    bool mutates = bucket.OfType<JObject>().Any(item =>
                        !string.Equals(item.Value<string>("action"), "reuse", StringComparison.OrdinalIgnoreCase));
                    if (!mutates)
                        continue;
                    mutatingFamilies.Add(pair.Value);
                    // An empty whitelist disables the whitelist check, but the exclusion check
                    // still applies.
                    if (allowed.Count > 0 && !allowed.Contains(pair.Value))
                        errors.Add("execution_plan.architecture." + pair.Key + " содержит создаваемое/изменяемое незапрошенное семейство '" + pair.Value + "'. Разрешенные первичным ИИ семейства: " + string.Join(", ", allowed.OrderBy(value => value).ToArray()) + ".");
                    if (forbidden.Contains(pair.Value))
                        errors.Add("execution_plan.architecture." + pair.Key + " изменяет явно запрещенное пользователем семейство '" + pair.Value + "'. Reuse/read-зависимость допустима, mutation — нет.");
                }
            }

            JArray plannedObjects = executionPlan["planned_objects"] as JArray;
            if (plannedObjects != null)
            {
                for (int i = 0; i < plannedObjects.Count; i++)
                {
                    JObject planned = plannedObjects[i] as JObject;
                    if (planned == null)
                        continue;
                    // Normalizes free-form family names before comparing them, so "Workbooks and
                    // Sheets" becomes "workbooks_and_sheets". Items with an empty family are
                    // skipped entirely.
                    string family = (planned.Value<string>("object_family") ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", "_");
                    if (string.IsNullOrWhiteSpace(family))
                        continue;
                    allFamilies.Add(family);
                    bool mutates = !string.Equals(planned.Value<string>("action"), "reuse", StringComparison.OrdinalIgnoreCase);
                    if (!mutates)
                        continue;
                    mutatingFamilies.Add(family);
                    if (allowed.Count > 0 && !allowed.Contains(family))
                        errors.Add("execution_plan.planned_objects[" + i + "] изменяет незапрошенное семейство '" + family + "'.");
                    if (forbidden.Contains(family))
                        errors.Add("execution_plan.planned_objects[" + i + "] изменяет явно запрещенное пользователем семейство '" + family + "'.");
                }
            }

            // For design scope single_object, the primary family has to appear in the architecture
            // or in planned_objects, whether it is reused or changed.
            if (string.Equals(activePlan.SemanticDesignScope, "single_object", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(activePlan.SemanticPrimaryObjectFamily) &&
                !allFamilies.Contains(activePlan.SemanticPrimaryObjectFamily))
            {
                errors.Add("execution_plan.architecture не содержит семейство основного объекта '" + activePlan.SemanticPrimaryObjectFamily + "' для design.scope=single_object.");
            }

            // Lists the families that can back each stage, where any one of them is enough. For
            // example, area_structure is satisfied by areas or by variables, and time_periods is
            // satisfied by dictionaries. Stage ids not in this map, and empty stage entries, are
            // skipped.
            Dictionary<string, string[]> stageFamilies = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["general_parameters"] = new[] { "general_parameters" },
                ["time_periods"] = new[] { "dictionaries" },
                ["dictionaries"] = new[] { "dictionaries" },
                ["workbooks_and_sheets"] = new[] { "workbooks_and_sheets" },
                ["area_structure"] = new[] { "areas", "variables" },
                ["area_formulas"] = new[] { "variables", "areas" },
                ["data_population"] = new[] { "areas" },
                ["area_formatting"] = new[] { "areas" },
                ["jobs"] = new[] { "jobs" },
                ["reports"] = new[] { "reports" }
            };
            JArray requiredStages = executionPlan["required_stages"] as JArray;
            if (requiredStages != null)
            {
                for (int i = 0; i < requiredStages.Count; i++)
                {
                    string stage = requiredStages[i] == null ? null : requiredStages[i].Value<string>();
                    if (string.IsNullOrWhiteSpace(stage))
                        continue;
                    string[] requires;
                    if (!stageFamilies.TryGetValue(stage, out requires))
                        continue;
                    bool backed = requires.Any(family => allFamilies.Contains(family));
                    if (!backed)
                    {
                        errors.Add("execution_plan.required_stages[" + i + "]='" + stage + "' не имеет runtime-основания в execution_plan.architecture или planned_objects; ожидается семейство " + string.Join(" или ", requires) + ".");
                    }
                }
            }

            // Architecture buckets and planned objects can report the same problem, so identical
            // messages are collapsed, ignoring case.
            return errors.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static List<string> ValidateScopeTopicMaterialBasis(AIExecutionPlan activePlan, JObject executionPlan)
        {
            return new List<string>();
        }

        /// <summary>
        /// A postcondition for the dictionaries stage. For each hierarchy that this stage created
        /// successfully, the parent dictionary is re-read, and the check fails when the dictionary
        /// lacks a saved selection covering the whole hierarchy or one covering its leaf elements.
        /// Any other stage, or a null plan or stage, yields no errors.
        /// </summary>
        private List<string> ValidateDictionaryDerivedSelectionsPostcondition(
            AIExecutionPlan activePlan,
            AIExecutionStageState stage,
            IList<AIPreparedModelOperation> stageOperations)
        {
            List<string> errors = new List<string>();
            if (activePlan == null || stage == null ||
                !string.Equals(stage.StageId, "dictionaries", StringComparison.OrdinalIgnoreCase))
                return errors;

            // The operation code is built from the numeric value of the UserHierarchy enum member,
            // so only operations with exactly that code, compared case-insensitively, are checked.
            string createHierarchyCode = "GnCreate_" +
                Convert.ToInt32(MSHGnTypes.UserHierarchy).ToString();
            // Only executed operations whose result reports success are considered. If there are
            // none, the check passes immediately.
            List<AIPreparedModelOperation> createHierarchyOperations =
                (stageOperations ?? new List<AIPreparedModelOperation>())
                .Where(operation => operation != null &&
                    operation.State == AIOperationPlanItemState.Executed &&
                    operation.ExecutionResult != null &&
                    operation.ExecutionResult.Success &&
                    string.Equals(
                        operation.OperationCode,
                        createHierarchyCode,
                        StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (createHierarchyOperations.Count == 0)
                return errors;

            // Groups the operations by parent dictionary so that each dictionary is re-read only
            // once. Keys are compared ordinally, so codes that differ only in case form separate
            // groups.
            Dictionary<string, List<AIPreparedModelOperation>> operationsByDictionary =
                new Dictionary<string, List<AIPreparedModelOperation>>(StringComparer.Ordinal);
            foreach (AIPreparedModelOperation operation in createHierarchyOperations)
            {
                JObject arguments = ParseArguments(operation.ArgumentsJson);
                string dictionaryCode = GetOptionalStrictString(arguments, "parentCode");
                // A create operation with no parentCode cannot be matched to a dictionary. It is
                // reported, and grouping continues with the other operations.
                if (string.IsNullOrWhiteSpace(dictionaryCode))
                {
                    errors.Add("Операция создания иерархии '" + operation.StepId +
                        "' не содержит parentCode родительского справочника; невозможно проверить типовые отборы.");
                    continue;
                }
                List<AIPreparedModelOperation> bucket;
                if (!operationsByDictionary.TryGetValue(dictionaryCode, out bucket))
                {
                    bucket = new List<AIPreparedModelOperation>();
                    operationsByDictionary[dictionaryCode] = bucket;
                }
                bucket.Add(operation);
            }

            foreach (KeyValuePair<string, List<AIPreparedModelOperation>> dictionaryPair in operationsByDictionary)
            {
                string dictionaryCode = dictionaryPair.Key;
                // Re-reads the dictionary from the host after execution, so the check sees the
                // stored hierarchies and saved selections rather than what the plan intended.
                MShGnObjectInfo dictionaryInfo = operationHost.GetObject(
                    dictionaryCode,
                    false,
                    false,
                    false,
                    true,
                    100,
                    true);
                if (dictionaryInfo == null || dictionaryInfo.Object == null ||
                    dictionaryInfo.Dictionary == null)
                {
                    errors.Add("Не удалось перечитать справочник '" + dictionaryCode +
                        "' для проверки типовых сохраненных отборов иерархий.");
                    continue;
                }

                // The plan is consulted only after a successful re-read. A failed re-read is
                // therefore reported even for dictionaries whose selections the plan does not
                // require.
                if (!IsDerivedHierarchySelectionsRequired(
                        activePlan,
                        dictionaryCode,
                        dictionaryInfo.Object.Name))
                    continue;

                // A missing or non-array hierarchies or savedSelections property becomes an empty
                // array. All lookups then fail and are reported instead of throwing.
                JArray hierarchiesItems = GetPropertyIgnoreCase(
                    dictionaryInfo.Dictionary,
                    "hierarchies") as JArray ?? new JArray();
                JArray savedSelectionsItems = GetPropertyIgnoreCase(
                    dictionaryInfo.Dictionary,
                    "savedSelections") as JArray ?? new JArray();

                foreach (AIPreparedModelOperation operation in dictionaryPair.Value)
                {
                    JObject output = ParseOutput(operation.ExecutionResult);
                    string hierarchyCode = GetOptionalStrictString(output, "createdGnCode");
                    if (string.IsNullOrWhiteSpace(hierarchyCode))
                    {
                        errors.Add("Операция создания иерархии '" + operation.StepId +
                            "' не вернула createdGnCode; невозможно проверить типовые отборы.");
                        continue;
                    }

                    JObject hierarchyStructure = FindStructureItemByCode(hierarchiesItems, hierarchyCode);
                    if (hierarchyStructure == null)
                    {
                        errors.Add("Созданная иерархия '" + hierarchyCode +
                            "' отсутствует в повторно прочитанной структуре справочника '" +
                            dictionaryInfo.Object.Name + "'.");
                        continue;
                    }

                    string hierarchyName = GetStructureItemName(hierarchyStructure);
                    if (string.IsNullOrWhiteSpace(hierarchyName))
                    {
                        errors.Add("У созданной иерархии '" + hierarchyCode +
                            "' не установлено пользовательское имя; типовые отборы нельзя именовать.");
                        continue;
                    }

                    // The expected names come from the hierarchy's user name. For a hierarchy
                    // named "Regions", they are "Regions - Все" and "Regions - Конечные элементы".
                    string allSelectionName = hierarchyName + " - Все";
                    string leavesSelectionName = hierarchyName + " - Конечные элементы";

                    // A selection passes if it has the expected semantics. The name only decides
                    // which one is preferred, so an existing selection with a different name still
                    // satisfies the check. The name appears in the error only as a suggestion.
                    JObject allSelection = FindSavedSelectionBySemantics(
                        savedSelectionsItems,
                        allSelectionName,
                        selection => IsHierarchyAllSelection(selection, hierarchyCode));
                    if (allSelection == null)
                        errors.Add("Для иерархии '" + hierarchyName +
                            "' отсутствует динамический сохраненный отбор с семантикой всей иерархии. " +
                            "Для нового типового отбора рекомендуется имя '" + allSelectionName + "'.");

                    JObject leavesSelection = FindSavedSelectionBySemantics(
                        savedSelectionsItems,
                        leavesSelectionName,
                        selection => IsHierarchyLeavesSelection(selection, hierarchyCode));
                    if (leavesSelection == null)
                        errors.Add("Для иерархии '" + hierarchyName +
                            "' отсутствует динамический сохраненный отбор с семантикой конечных элементов. " +
                            "Для нового типового отбора рекомендуется имя '" + leavesSelectionName + "'.");
                }
            }

            return errors.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Decides whether the standard hierarchy selections are required for one dictionary. The
        /// default is true when the active plan has no scope execution plan, and also when no
        /// matching dictionaries subcontract decides otherwise.
        /// </summary>
        private static bool IsDerivedHierarchySelectionsRequired(
            AIExecutionPlan activePlan,
            string dictionaryCode,
            string dictionaryName)
        {
            JObject executionPlan = activePlan == null ? null : activePlan.ScopeExecutionPlan;
            if (executionPlan == null)
                return true;

            // A missing schema_version is treated as 1. Plans at version 4 or later never require
            // the derived selections.
            int schemaVersion = executionPlan.Value<int?>("schema_version") ?? 1;
            if (schemaVersion >= 4)
                return false;

            string normalizedDictionaryName = NormalizeTechnicalName(dictionaryName);
            JArray plannedObjects = executionPlan["planned_objects"] as JArray ?? new JArray();
            // Collects the object_refs of planned objects that refer to this dictionary, either by
            // its existing code or by its whitespace-normalized name. Subcontracts can then be
            // matched by ref as well as by name.
            HashSet<string> plannedDictionaryRefs = new HashSet<string>(
                plannedObjects
                    .OfType<JObject>()
                    .Where(item =>
                        (!string.IsNullOrWhiteSpace(dictionaryCode) &&
                         string.Equals(
                             item.Value<string>("existing_object_code"),
                             dictionaryCode,
                             StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrWhiteSpace(normalizedDictionaryName) &&
                         string.Equals(
                             NormalizeTechnicalName(item.Value<string>("name")),
                             normalizedDictionaryName,
                             StringComparison.OrdinalIgnoreCase)))
                    .Select(item => item.Value<string>("object_ref"))
                    .Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);

            JArray subcontracts = executionPlan["subcontracts"] as JArray;
            foreach (JObject contract in (subcontracts ?? new JArray()).OfType<JObject>())
            {
                if (!string.Equals(
                        contract.Value<string>("stage_id"),
                        "dictionaries",
                        StringComparison.OrdinalIgnoreCase))
                    continue;

                string entityRef = contract.Value<string>("entity_ref");
                string entityName = contract.Value<string>("entity_name");
                // A subcontract applies when its entity_ref is one of those refs, or when its
                // entity_name normalizes to the dictionary name. Names are compared ignoring case.
                bool entityMatches =
                    plannedDictionaryRefs.Contains(entityRef) ||
                    (!string.IsNullOrWhiteSpace(normalizedDictionaryName) &&
                     string.Equals(
                         NormalizeTechnicalName(entityName),
                         normalizedDictionaryName,
                         StringComparison.OrdinalIgnoreCase));
                if (!entityMatches)
                    continue;

                JObject executionDetails = contract["user_defined_details"] as JObject;
                JToken explicitDecision = GetPropertyIgnoreCase(
                    executionDetails,
                    "create_standard_hierarchy_selections");
                // The first applicable subcontract with a real JSON boolean
                // create_standard_hierarchy_selections decides the result. A string such as
                // "false" has type String, not Boolean, so it is ignored.
                if (explicitDecision != null &&
                    explicitDecision.Type == JTokenType.Boolean)
                    return explicitDecision.Value<bool>();

                // Without an explicit create flag, disable_derived_hierarchy_selections set to
                // true turns the requirement off. A false value, or a missing one, moves on to the
                // next subcontract.
                JToken disableDecision = GetPropertyIgnoreCase(
                    executionDetails,
                    "disable_derived_hierarchy_selections");
                if (disableDecision != null &&
                    disableDecision.Type == JTokenType.Boolean &&
                    disableDecision.Value<bool>())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Trims the value and collapses each run of whitespace to one space, so "  Sales   Region
        /// " becomes "Sales Region". Null or blank input returns an empty string. Case is kept, and
        /// callers compare ignoring case.
        /// </summary>
        private static string NormalizeTechnicalName(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : Regex.Replace(value.Trim(), @"\s+", " ");
        }

        /// <summary>
        /// Returns the first of name, objName, fullName and objFullName for which
        /// GetOptionalStrictString returns a non-null value. It returns null when none of them
        /// does.
        /// </summary>
        private static string GetStructureItemName(JObject item)
        {
            return GetOptionalStrictString(item, "name") ??
                GetOptionalStrictString(item, "objName") ??
                GetOptionalStrictString(item, "fullName") ??
                GetOptionalStrictString(item, "objFullName");
        }

        /// <summary>
        /// Uses the same fallback order of name keys as GetStructureItemName, applied to a saved
        /// selection entry.
        /// </summary>
        private static string GetSavedSelectionName(JObject selection)
        {
            return GetOptionalStrictString(selection, "name") ??
                GetOptionalStrictString(selection, "objName") ??
                GetOptionalStrictString(selection, "fullName") ??
                GetOptionalStrictString(selection, "objFullName");
        }

        /// <summary>
        /// Finds the first saved selection whose normalized name equals the normalized expected
        /// name, ignoring case. Semantics are not checked. A null array is treated as empty.
        /// </summary>
        private static JObject FindSavedSelectionByName(JArray savedSelections, string expectedName)
        {
            return (savedSelections ?? new JArray()).OfType<JObject>()
                .FirstOrDefault(selection => string.Equals(
                    NormalizeTechnicalName(GetSavedSelectionName(selection)),
                    NormalizeTechnicalName(expectedName),
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Prefers a selection that has the preferred name and also satisfies the predicate.
        /// Failing that, it returns the first selection that satisfies the predicate, whatever its
        /// name. A selection with the right name but the wrong semantics is never returned. With a
        /// null predicate the result is always null.
        /// </summary>
        private static JObject FindSavedSelectionBySemantics(
            JArray savedSelections,
            string preferredName,
            Func<JObject, bool> semanticPredicate)
        {
            IEnumerable<JObject> selections = (savedSelections ?? new JArray()).OfType<JObject>();
            JObject byName = selections.FirstOrDefault(selection =>
                string.Equals(
                    NormalizeTechnicalName(GetSavedSelectionName(selection)),
                    NormalizeTechnicalName(preferredName),
                    StringComparison.OrdinalIgnoreCase) &&
                semanticPredicate != null &&
                semanticPredicate(selection));
            if (byName != null)
                return byName;

            return semanticPredicate == null
                ? null
                : selections.FirstOrDefault(selection => semanticPredicate(selection));
        }

        /// <summary>
        /// Renders a saved selection's rules as compact single-line JSON with a fixed set of keys,
        /// so two selections can be compared or shown in a message. A missing or non-array Rules
        /// property returns the Russian text saying that Rules is absent.
        /// </summary>
        private static string DescribeSelectionRules(JObject selection)
        {
            JArray rules = GetPropertyIgnoreCase(selection, "Rules") as JArray;
            if (rules == null)
                return "Rules отсутствует";

            // Entries that are not objects are dropped. Action, OperationType and HierCode are
            // passed through GetNormalizedCode. IsIcl, Values and SelCode are copied as they are,
            // and become JSON null when absent, so every rule always has all six keys.
            JArray normalized = new JArray(rules.OfType<JObject>().Select(rule => new JObject
            {
                ["Action"] = GetNormalizedCode(rule, "Action"),
                ["OperationType"] = GetNormalizedCode(rule, "OperationType"),
                ["HierCode"] = GetNormalizedCode(rule, "HierCode"),
                ["IsIcl"] = GetPropertyIgnoreCase(rule, "IsIcl") ?? JValue.CreateNull(),
                ["Values"] = GetPropertyIgnoreCase(rule, "Values") ?? JValue.CreateNull(),
                ["SelCode"] = GetPropertyIgnoreCase(rule, "SelCode") ?? JValue.CreateNull()
            }));
            return normalized.ToString(Formatting.None);
        }
    }
}
