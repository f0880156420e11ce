/*
 * Normalizes and validates the architecture part of an execution_plan JSON object, and turns
 * validation messages into one numbered report. NormalizeScopeExecutionPlanJsonShape works on a
 * deep copy of the plan. It fills missing or JSON-null sections with empty objects or arrays and
 * coerces scalar-or-array fields into arrays through NormalizeStringArrayToken; schema_version 5
 * returns early and versions 3 and up get a different layout from older ones.
 * ValidateArchitectureJson does not stop at the first problem: it appends path-prefixed messages
 * to a caller-owned list, and FormatScopeExecutionPlanValidationErrors joins such a list into a
 * single message. Many normalizer defaults are exactly the shapes the validator checks, such as
 * worksheets arrays and data_slices and time_detail objects.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public static partial class AIHighLevelTaskStageCatalog
    {
        /// <summary>
        /// Walks up from an area through at most two parent_ref levels in plannedByRef. A parent
        /// adds refs only when its normalized object_type is WorksheetWithDic or WorkbookWithDic.
        /// It then adds each related ref that is planned as UserDictionary or SystemDictionary,
        /// plus its design_details.context_dictionary_ref. For an area under a dictionary worksheet
        /// inside a dictionary workbook, both levels contribute. A third ancestor is never visited.
        /// A null area or null map yields an empty set.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> GetDesignAreaContextDictionaryRefs(
            Newtonsoft.Json.Linq.JObject area,
            System.Collections.Generic.IDictionary<string, Newtonsoft.Json.Linq.JObject> plannedByRef)
        {
            // Case-insensitive, so refs that differ only in letter case are collected once.
            var refs = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var parentRef = area == null ? null : area.Value<string>("parent_ref");
            // The depth cap of 2 covers only the parent and the grandparent. A blank parent_ref at
            // any level ends the walk early.
            for (int depth = 0; depth < 2 && !string.IsNullOrWhiteSpace(parentRef); depth++)
            {
                // A parent_ref that is not in the map stops the walk rather than skipping to a
                // further ancestor. The null check here also covers the later TryGetValue on the
                // same map.
                if (plannedByRef == null || !plannedByRef.TryGetValue(parentRef, out var parent))
                    break;
                // Parents of any other type add nothing, but the walk still moves on to their own
                // parent.
                var parentType = AIScopeObjectTypeCatalog.NormalizeKnownType(parent.Value<string>("object_type"));
                if (System.String.Equals(parentType, "WorksheetWithDic", System.StringComparison.OrdinalIgnoreCase) ||
                    System.String.Equals(parentType, "WorkbookWithDic", System.StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var relatedRef in GetDesignRelatedRefs(parent))
                    {
                        // Related refs that are not planned objects are ignored, as are planned
                        // ones of any type other than the two dictionary types.
                        if (plannedByRef.TryGetValue(relatedRef, out var related))
                        {
                            var relatedType = AIScopeObjectTypeCatalog.NormalizeKnownType(related.Value<string>("object_type"));
                            if (System.String.Equals(relatedType, "UserDictionary", System.StringComparison.OrdinalIgnoreCase) ||
                                System.String.Equals(relatedType, "SystemDictionary", System.StringComparison.OrdinalIgnoreCase))
                                refs.Add(relatedRef);
                        }
                    }
                    // The context dictionary ref is added as written, without the map lookup and
                    // type check that related refs go through.
                    var details = parent["design_details"] as Newtonsoft.Json.Linq.JObject;
                    var contextRef = details == null ? null : details.Value<string>("context_dictionary_ref");
                    if (!string.IsNullOrWhiteSpace(contextRef))
                        refs.Add(contextRef);
                }
                // Moves the walk one level up; the next iteration looks up the grandparent.
                parentRef = parent.Value<string>("parent_ref");
            }
            return refs;
        }

        /// <summary>
        /// Builds a ref from prefix, owner and a slug taken from formulaIdent, else name, else
        /// "object". The slug is lowercased with the invariant culture, and every char that is not
        /// a letter or digit becomes '_'. Leading and trailing underscores are then trimmed and
        /// runs are collapsed. Example: prefix "area", ownerRef "wb1", name "Sales Plan / Q1" gives
        /// "sales_plan___q1", then "sales_plan_q1", and the result "area_wb1_sales_plan_q1". prefix
        /// and ownerRef are not cleaned; null becomes "object" or "owner".
        /// </summary>
        private static string BuildSuggestedDesignObjectRef(string prefix, string ownerRef, string formulaIdent, string name)
        {
            var source = !string.IsNullOrWhiteSpace(formulaIdent) ? formulaIdent : !string.IsNullOrWhiteSpace(name) ? name : "object";
            var chars = new System.Text.StringBuilder();
            // char.IsLetterOrDigit accepts Unicode letters, so Cyrillic names keep their letters
            // instead of turning into underscores.
            foreach (var ch in (source ?? "object").ToLowerInvariant())
                chars.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            var normalized = chars.ToString().Trim('_');
            // A loop is needed because one Replace pass turns "___" into "__", not "_". Passes
            // repeat until no double underscore is left.
            while (normalized.Contains("__"))
                normalized = normalized.Replace("__", "_");
            // A source made only of punctuation, such as "---", trims to empty and falls back to
            // "object".
            if (string.IsNullOrWhiteSpace(normalized))
                normalized = "object";
            return (prefix ?? "object") + "_" + (ownerRef ?? "owner") + "_" + normalized;
        }

        /// <summary>
        /// Returns null when the list, after blank entries are dropped, is empty, so null means
        /// there is nothing to report; a null argument counts as empty. Otherwise it writes a
        /// header with the count, one numbered line per error starting at 1, and a closing
        /// instruction, all on separate lines. Example: ["a", " ", "b"] gives a header with 2, then
        /// "1. a" and "2. b".
        /// </summary>
        public static string FormatScopeExecutionPlanValidationErrors(System.Collections.Generic.IEnumerable<string> errors)
        {
            var items = (errors ?? System.Linq.Enumerable.Empty<string>())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .ToList();
            if (items.Count == 0)
                return null;

            var result = new System.Text.StringBuilder();
            result.Append("execution_plan содержит ")
                .Append(items.Count)
                .Append(" ошибок:");
            for (int i = 0; i < items.Count; i++)
                result.AppendLine().Append(i + 1).Append(". ").Append(items[i]);
            result.AppendLine()
                .Append("Исправь все перечисленные ошибки одновременно и повтори model_complete_stage один раз.");
            return result.ToString();
        }
        /// <summary>
        /// Нормализует только синтаксически безопасные альтернативы полей. Смысл не
        /// угадывается.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject NormalizeScopeExecutionPlanJsonShape(
            Newtonsoft.Json.Linq.JObject value)
        {
            // Null in, null out; no empty plan is made up.
            if (value == null)
                return null;

            // All later edits go to this copy, so the caller's object keeps its original shape.
            var normalized = (Newtonsoft.Json.Linq.JObject)value.DeepClone();

            // A missing or JSON-null schema_version is written as 1 into the copy, so the version
            // later used for validation matches the one normalized here.
            if (normalized["schema_version"] == null
                || normalized["schema_version"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                normalized["schema_version"] = 1;

            // The fallback to 1 covers only a value that reads back as null; the defaulting above
            // already rules out missing and JSON null.
            int schemaVersion = normalized.Value<int?>("schema_version") ?? 1;

            // Version 5 plans get only the schema_version default; none of the shape filling below
            // applies to them.
            if (schemaVersion == 5)
                return normalized;

            if (normalized["design_basis"] == null
                || normalized["design_basis"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                normalized["design_basis"] = new Newtonsoft.Json.Linq.JObject();

            // required_components accepts three shapes here: missing or null becomes an empty
            // object, and an array is converted. Any other value, including an existing object, a
            // string or a number, is left as is.
            var requiredComponentsToken = normalized["required_components"];
            if (requiredComponentsToken == null
                || requiredComponentsToken.Type == Newtonsoft.Json.Linq.JTokenType.Null)
            {
                normalized["required_components"] = new Newtonsoft.Json.Linq.JObject();
            }
            else if (requiredComponentsToken is Newtonsoft.Json.Linq.JArray aliasArray)
            {
                // Алиас списка обязательных компонентов трактуется только буквально:
                // каждая непустая строковая запись становится true, остальные записи отбрасываются.
                var converted = new Newtonsoft.Json.Linq.JObject();
                // Example: ["a", "", 3, " ", "a", "b"] becomes {"a": true, "b": true}.
                // Whitespace-only strings are dropped like empty ones, and a duplicate string just
                // sets the same key again.
                foreach (var item in aliasArray
                    .Where(token => token.Type == Newtonsoft.Json.Linq.JTokenType.String)
                    .Select(token => token.Value<string>())
                    .Where(item => !string.IsNullOrWhiteSpace(item)))
                    converted[item] = true;
                normalized["required_components"] = converted;
            }

            // Architecture is filled in only when it is a JSON object. A missing or differently
            // typed architecture is left for validation to report.
            if (normalized["architecture"] is Newtonsoft.Json.Linq.JObject arch)
            {
                // Only missing or null keys get empty arrays. A present value of the wrong type is
                // kept, so ValidateArchitectureJson still reports it.
                foreach (var key in new[] { "general_parameters", "dictionaries", "workbooks", "areas", "variables", "jobs", "reports" })
                {
                    if (arch[key] == null || arch[key].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                        arch[key] = new Newtonsoft.Json.Linq.JArray();
                }

                // Versions 3 and 4 use the newer layout: a time_design object, a
                // calculation_design object and a data_flows array. Versions 1 and 2 share the
                // else branch.
                if (schemaVersion >= 3)
                {
                    if (arch["time_design"] == null || arch["time_design"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                        arch["time_design"] = new Newtonsoft.Json.Linq.JObject();
                    // An existing calculation_design object gets its three lists filled in. A
                    // non-null value that is not an object is left untouched.
                    if (arch["calculation_design"] == null || arch["calculation_design"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                        arch["calculation_design"] = CreateEmptyCalculationDesignJson();
                    else if (arch["calculation_design"] is Newtonsoft.Json.Linq.JObject calculationDesign)
                    {
                        foreach (var key in new[] { "formula_rules", "formula_scopes", "selection_requirements" })
                            if (calculationDesign[key] == null || calculationDesign[key].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                                calculationDesign[key] = new Newtonsoft.Json.Linq.JArray();
                    }
                    if (arch["data_flows"] == null || arch["data_flows"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                        arch["data_flows"] = new Newtonsoft.Json.Linq.JArray();
                }
                else
                {
                    // Versions 1 and 2 both get these defaults, although ValidateArchitectureJson
                    // checks these keys only for version 2.
                    if (arch["time_detail_design"] == null || arch["time_detail_design"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                        arch["time_detail_design"] = new Newtonsoft.Json.Linq.JObject();
                    if (arch["time_horizons"] == null || arch["time_horizons"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                        arch["time_horizons"] = new Newtonsoft.Json.Linq.JArray();
                    // In the older layout calculation_design defaults to an array, not the object
                    // used from version 3 on.
                    foreach (var key in new[] { "calculation_design", "hierarchy_aggregation_requirements", "data_flows" })
                        if (arch[key] == null || arch[key].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                            arch[key] = new Newtonsoft.Json.Linq.JArray();
                }

                if (arch["workbooks"] is Newtonsoft.Json.Linq.JArray workbooks)
                {
                    // Only object entries get a worksheets default. Non-object entries stay as
                    // they are and are reported by the validator.
                    foreach (var workbook in workbooks.OfType<Newtonsoft.Json.Linq.JObject>())
                        if (workbook["worksheets"] == null || workbook["worksheets"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                            workbook["worksheets"] = new Newtonsoft.Json.Linq.JArray();
                }

                if (arch["areas"] is Newtonsoft.Json.Linq.JArray areas)
                {
                    foreach (var area in areas.OfType<Newtonsoft.Json.Linq.JObject>())
                    {
                        // Areas from version 3 on no longer carry horizontal_dimensions or
                        // vertical_dimensions, so those keys are neither coerced nor checked for
                        // them.
                        var measureKeys = schemaVersion >= 3
                            ? new[] { "grain", "measures" }
                            : new[] { "grain", "horizontal_dimensions", "vertical_dimensions", "measures" };
                        foreach (var key in measureKeys)
                            area[key] = NormalizeStringArrayToken(area[key]);
                        if (area["data_slices"] == null || area["data_slices"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                            area["data_slices"] = new Newtonsoft.Json.Linq.JObject();
                        if (area["time_detail"] == null || area["time_detail"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                            area["time_detail"] = new Newtonsoft.Json.Linq.JObject();
                        // These two defaults exist only in the older area layout, matching the
                        // version 2 checks in ValidateArchitectureJson.
                        if (schemaVersion <= 2)
                        {
                            if (area["selection_requirements"] == null || area["selection_requirements"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                                area["selection_requirements"] = new Newtonsoft.Json.Linq.JArray();
                            if (area["column_cardinality_assessment"] == null || area["column_cardinality_assessment"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                                area["column_cardinality_assessment"] = new Newtonsoft.Json.Linq.JObject();
                        }
                    }
                }

                if (arch["variables"] is Newtonsoft.Json.Linq.JArray variables)
                {
                    foreach (var variable in variables.OfType<Newtonsoft.Json.Linq.JObject>())
                    {
                        // Variable lists are coerced the same way as area lists, so a single
                        // dependency string turns into a one-element array.
                        variable["required_data_slices"] = NormalizeStringArrayToken(variable["required_data_slices"]);
                        variable["population_modes"] = NormalizeStringArrayToken(variable["population_modes"]);
                        variable["dependencies"] = NormalizeStringArrayToken(variable["dependencies"]);
                        if (variable["time_detail"] == null || variable["time_detail"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                            variable["time_detail"] = new Newtonsoft.Json.Linq.JObject();
                    }
                }
            }

            if (normalized["planned_objects"] == null || normalized["planned_objects"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                normalized["planned_objects"] = new Newtonsoft.Json.Linq.JArray();
            // The checks are separate because a present planned_objects that is not an array
            // survives the default above. Per-item coercion then simply does not run.
            if (normalized["planned_objects"] is Newtonsoft.Json.Linq.JArray plannedObjects)
            {
                foreach (var item in plannedObjects.OfType<Newtonsoft.Json.Linq.JObject>())
                    item["related_object_refs"] = NormalizeStringArrayToken(item["related_object_refs"]);
            }

            if (normalized["subcontracts"] == null || normalized["subcontracts"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                normalized["subcontracts"] = new Newtonsoft.Json.Linq.JArray();
            // As with planned_objects, a present subcontracts value that is not an array is kept
            // and its items are not touched.
            if (normalized["subcontracts"] is Newtonsoft.Json.Linq.JArray subcontracts)
            {
                foreach (var item in subcontracts.OfType<Newtonsoft.Json.Linq.JObject>())
                {
                    item["depends_on"] = NormalizeStringArrayToken(item["depends_on"]);
                    if (item["user_defined_details"] == null || item["user_defined_details"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                        item["user_defined_details"] = new Newtonsoft.Json.Linq.JObject();
                    // For schema versions below 2 only, a missing entity_ref is copied from
                    // entity_name.
                    if (schemaVersion < 2 && (item["entity_ref"] == null || item["entity_ref"].Type == Newtonsoft.Json.Linq.JTokenType.Null))
                        item["entity_ref"] = item.Value<string>("entity_name");
                }
            }

            normalized["required_stages"] = NormalizeStringArrayToken(normalized["required_stages"]);

            // Строковая запись исключенного этапа превращается в объект с обоснованием
            // по умолчанию; остальные записи копируются без изменений.
            var excludedToken = normalized["excluded_stages"];
            // A present excluded_stages that is not an array is left unchanged. Example:
            // ["reports", {"stage_id": "jobs", "reason": "x"}] becomes a default-reason object for
            // "reports" followed by a copy of the second entry.
            if (excludedToken == null || excludedToken.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                normalized["excluded_stages"] = new Newtonsoft.Json.Linq.JArray();
            else if (excludedToken is Newtonsoft.Json.Linq.JArray excludedArray)
            {
                var converted = new Newtonsoft.Json.Linq.JArray();
                foreach (var item in excludedArray)
                {
                    if (item.Type == Newtonsoft.Json.Linq.JTokenType.String)
                        converted.Add(new Newtonsoft.Json.Linq.JObject
                        {
                            ["stage_id"] = item.Value<string>(),
                            ["reason"] = "Этап не требуется по сформированному проекту."
                        });
                    else
                        converted.Add(item.DeepClone());
                }
                normalized["excluded_stages"] = converted;
            }

            // A structured completion_definition contributes only its criteria. Example:
            // {"criteria": "all done"} becomes ["all done"]. An object without criteria is wrapped
            // whole as a one-element array, and a missing value becomes [].
            var completion = normalized["completion_definition"];
            if (completion is Newtonsoft.Json.Linq.JObject structuredCompletion && structuredCompletion["criteria"] != null)
                completion = structuredCompletion["criteria"];
            normalized["completion_definition"] = NormalizeStringArrayToken(completion);

            // Only a missing or null flag defaults to false; a non-boolean value is kept as given.
            if (normalized["requires_user_input"] == null || normalized["requires_user_input"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                normalized["requires_user_input"] = false;
            normalized["blocking_requirements"] = NormalizeStringArrayToken(normalized["blocking_requirements"]);

            return normalized;
        }


        /// <summary>
        /// Always returns a new array. Null or JSON null gives [], an array gives a deep copy, and
        /// a string gives a one-element array. Any other token, such as a number, boolean or
        /// object, is wrapped as a single cloned element. Element types are not checked here
        /// despite the name.
        /// </summary>
        private static Newtonsoft.Json.Linq.JArray NormalizeStringArrayToken(Newtonsoft.Json.Linq.JToken token)
        {
            if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                return new Newtonsoft.Json.Linq.JArray();
            if (token is Newtonsoft.Json.Linq.JArray array)
                return (Newtonsoft.Json.Linq.JArray)array.DeepClone();
            if (token.Type == Newtonsoft.Json.Linq.JTokenType.String)
                return new Newtonsoft.Json.Linq.JArray(token.Value<string>());
            return new Newtonsoft.Json.Linq.JArray(token.DeepClone());
        }

        /// <summary>
        /// True only when all seven canonical keys hold arrays and every element is an object.
        /// Empty arrays pass, while a null architecture or any missing key fails.
        /// </summary>
        private static bool HasArchitectureArrays(Newtonsoft.Json.Linq.JObject architecture)
        {
            if (architecture == null) return false;
            foreach (var key in new[] { "general_parameters", "dictionaries", "workbooks", "areas", "variables", "jobs", "reports" })
            {
                if (!(architecture[key] is Newtonsoft.Json.Linq.JArray array) ||
                    array.Any(token => token.Type != Newtonsoft.Json.Linq.JTokenType.Object))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reports every structural problem it finds rather than stopping at the first. Each
        /// message starts with a path such as "architecture.areas[0]", so the whole list can be
        /// shown at once through FormatScopeExecutionPlanValidationErrors. The required fields and
        /// the nested checks depend on schemaVersion, so the same object can be valid under one
        /// version and not under another.
        /// </summary>
        private static void ValidateArchitectureJson(
            Newtonsoft.Json.Linq.JObject architecture,
            int schemaVersion,
            System.Collections.Generic.IList<string> errors)
        {
            // A missing architecture produces one error and no further checks, since every later
            // step reads from it.
            if (architecture == null)
            {
                errors.Add("execution_plan.architecture обязателен: первый уровень должен спроектировать конкретный состав модели.");
                return;
            }

            var canonicalArrays = new[] { "general_parameters", "dictionaries", "workbooks", "areas", "variables", "jobs", "reports" };
            // Keys that are not arrays are stored as null so that the per-section blocks below can
            // skip them without reporting the same problem twice.
            var byKey = new System.Collections.Generic.Dictionary<string, Newtonsoft.Json.Linq.JArray>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var key in canonicalArrays)
            {
                var array = architecture[key] as Newtonsoft.Json.Linq.JArray;
                byKey[key] = array;
                if (array == null)
                {
                    errors.Add("execution_plan.architecture." + key + " должен быть массивом объектов.");
                    continue;
                }
                // Non-object elements are reported here by their real index. The section loops
                // below use OfType<JObject> and pass over them silently.
                for (int i = 0; i < array.Count; i++)
                    if (array[i].Type != Newtonsoft.Json.Linq.JTokenType.Object)
                        errors.Add("execution_plan.architecture." + key + "[" + i + "] должен быть объектом.");
            }

            // Version 2 checks the older time and calculation layout. Version 1 has no checks for
            // these keys, and versions 3 and up use the branch below.
            if (schemaVersion == 2)
            {
                if (!(architecture["time_detail_design"] is Newtonsoft.Json.Linq.JObject))
                    errors.Add("execution_plan.architecture.time_detail_design должен быть объектом совместимости или пустым объектом.");
                if (!(architecture["time_horizons"] is Newtonsoft.Json.Linq.JArray timeHorizons))
                    errors.Add("execution_plan.architecture.time_horizons должен быть массивом проектных решений по временным справочникам.");
                else
                    ValidateTimeHorizonsJson(timeHorizons, errors);
                foreach (var key in new[] { "calculation_design", "hierarchy_aggregation_requirements", "data_flows" })
                    if (!(architecture[key] is Newtonsoft.Json.Linq.JArray))
                        errors.Add("execution_plan.architecture." + key + " должен быть массивом.");
            }
            else if (schemaVersion >= 3)
            {
                // The byKey entries passed here may be null when those sections were not arrays.
                ValidateTimeDesignJson(
                    architecture["time_design"] as Newtonsoft.Json.Linq.JObject,
                    byKey["dictionaries"],
                    byKey["areas"],
                    byKey["variables"],
                    errors);
                if (!(architecture["calculation_design"] is Newtonsoft.Json.Linq.JObject calculationDesign))
                    errors.Add("execution_plan.architecture.calculation_design должен быть объектом formula_rules/formula_scopes/selection_requirements.");
                else
                    ValidateCalculationDesignJson(architecture, calculationDesign, errors);
                if (!(architecture["data_flows"] is Newtonsoft.Json.Linq.JArray))
                    errors.Add("execution_plan.architecture.data_flows должен быть массивом.");
            }

            // These three sections get only the common named-object check, with no
            // section-specific rules.
            foreach (string key in new[] { "general_parameters", "jobs", "reports" })
            {
                var arrayValue = byKey[key];
                if (arrayValue == null) continue;
                int itemIndex = 0;
                foreach (var item in arrayValue.OfType<Newtonsoft.Json.Linq.JObject>())
                {
                    ValidateNamedArchitectureObject(item, "architecture." + key + "[" + itemIndex + "]", schemaVersion, errors);
                    itemIndex++;
                }
            }

            var dictionaries = byKey["dictionaries"];
            if (dictionaries != null)
            {
                int itemIndex = 0;
                foreach (var item in dictionaries.OfType<Newtonsoft.Json.Linq.JObject>())
                {
                    var owner = "architecture.dictionaries[" + itemIndex + "]";
                    ValidateNamedArchitectureObject(item, owner, schemaVersion, errors);
                    // Dictionary-specific rules apply only from version 3 on; versions 1 and 2
                    // check just the common named fields.
                    if (schemaVersion >= 3)
                        ValidateDictionaryArchitectureJson(item, owner, errors);
                    itemIndex++;
                }
            }

            var workbooks = byKey["workbooks"];
            if (workbooks != null)
            {
                int workbookIndex = 0;
                foreach (var item in workbooks.OfType<Newtonsoft.Json.Linq.JObject>())
                {
                    var owner = "architecture.workbooks[" + workbookIndex + "]";
                    ValidateNamedArchitectureObject(item, owner, schemaVersion, errors);
                    // From version 2 on, workbooks and their worksheets must each have
                    // object_kind. They must also carry context_dictionary_ref as a string or
                    // null, under RequireNullableStringProperty.
                    if (schemaVersion >= 2)
                    {
                        RequireNonEmptyString(item, "object_kind", owner, errors);
                        RequireNullableStringProperty(item, "context_dictionary_ref", owner, errors);
                    }
                    var worksheets = item["worksheets"] as Newtonsoft.Json.Linq.JArray;
                    // A workbook without a worksheets array is reported once, and none of its
                    // worksheets are checked.
                    if (worksheets == null)
                        errors.Add(owner + ".worksheets должен быть массивом объектов.");
                    else
                    {
                        for (int i = 0; i < worksheets.Count; i++)
                        {
                            var worksheetOwner = owner + ".worksheets[" + i + "]";
                            if (worksheets[i].Type != Newtonsoft.Json.Linq.JTokenType.Object)
                                errors.Add(worksheetOwner + " должен быть объектом.");
                            else
                            {
                                var worksheet = (Newtonsoft.Json.Linq.JObject)worksheets[i];
                                ValidateNamedArchitectureObject(worksheet, worksheetOwner, schemaVersion, errors);
                                if (schemaVersion >= 2)
                                {
                                    RequireNonEmptyString(worksheet, "object_kind", worksheetOwner, errors);
                                    RequireNullableStringProperty(worksheet, "context_dictionary_ref", worksheetOwner, errors);
                                }
                            }
                        }
                    }
                    workbookIndex++;
                }
            }

            var areas = byKey["areas"];
            if (areas != null)
            {
                int areaIndex = 0;
                foreach (var item in areas.OfType<Newtonsoft.Json.Linq.JObject>())
                {
                    var owner = "architecture.areas[" + areaIndex + "]";
                    ValidateNamedArchitectureObject(item, owner, schemaVersion, errors);
                    // From version 2 on, areas point to their workbook and worksheet by ref and
                    // must describe data_slices and time_detail. Version 1 areas name them
                    // directly instead.
                    if (schemaVersion >= 2)
                    {
                        RequireNonEmptyString(item, "workbook_ref", owner, errors);
                        RequireNonEmptyString(item, "worksheet_ref", owner, errors);
                        RequireNonEmptyString(item, "cell_meaning", owner, errors);
                        if (!(item["data_slices"] is Newtonsoft.Json.Linq.JObject dataSlices))
                            errors.Add(owner + ".data_slices должен описывать полный набор срезов данных области.");
                        else
                        {
                            ValidateStringArray(dataSlices["explicit_dictionaries"], owner + ".data_slices.explicit_dictionaries", false, errors);
                            ValidateStringArray(dataSlices["inherited_dictionaries"], owner + ".data_slices.inherited_dictionaries", false, errors);
                            // Only a JSON boolean passes, so the string "true" or a missing flag
                            // both produce this error.
                            if (dataSlices["measure_dimension"] == null ||
                                dataSlices["measure_dimension"].Type != Newtonsoft.Json.Linq.JTokenType.Boolean)
                                errors.Add(owner + ".data_slices.measure_dimension должен быть boolean-признаком служебного измерения показателей.");
                        }
                        // Every area from version 2 on needs the time_detail object. Its contents
                        // are checked only from version 3 on.
                        if (!(item["time_detail"] is Newtonsoft.Json.Linq.JObject timeDetail))
                            errors.Add(owner + ".time_detail должен быть объектом детализации по времени.");
                        else if (schemaVersion >= 3)
                            ValidateArchitectureTimeDetailJson(timeDetail, owner + ".time_detail", errors);
                        if (schemaVersion == 2)
                        {
                            if (!(item["selection_requirements"] is Newtonsoft.Json.Linq.JArray))
                                errors.Add(owner + ".selection_requirements должен быть массивом требований к отборам.");
                            if (!(item["column_cardinality_assessment"] is Newtonsoft.Json.Linq.JObject))
                                errors.Add(owner + ".column_cardinality_assessment должен быть объектом оценки ширины табличной области данных.");
                        }
                    }
                    else
                    {
                        foreach (var key in new[] { "workbook", "worksheet" })
                            RequireNonEmptyString(item, key, owner, errors);
                    }
                    // grain and measures are checked under every version with the flag set to
                    // true. The dimension lists are checked with false, and only up to version 2.
                    ValidateStringArray(item["grain"], owner + ".grain", true, errors);
                    if (schemaVersion <= 2)
                    {
                        ValidateStringArray(item["horizontal_dimensions"], owner + ".horizontal_dimensions", false, errors);
                        ValidateStringArray(item["vertical_dimensions"], owner + ".vertical_dimensions", false, errors);
                    }
                    ValidateStringArray(item["measures"], owner + ".measures", true, errors);
                    areaIndex++;
                }
            }

            var variables = byKey["variables"];
            if (variables != null)
            {
                int variableIndex = 0;
                foreach (var item in variables.OfType<Newtonsoft.Json.Linq.JObject>())
                {
                    var owner = "architecture.variables[" + variableIndex + "]";
                    ValidateNamedArchitectureObject(item, owner, schemaVersion, errors);
                    // From version 2 on, variables need an area ref, meaning, data type and unit,
                    // together with array fields. Version 1 variables need only area and kind
                    // strings.
                    if (schemaVersion >= 2)
                    {
                        RequireNonEmptyString(item, "area_ref", owner, errors);
                        RequireNonEmptyString(item, "economic_meaning", owner, errors);
                        RequireNonEmptyString(item, "data_type", owner, errors);
                        RequireNonEmptyString(item, "unit", owner, errors);
                        ValidateStringArray(item["required_data_slices"], owner + ".required_data_slices", false, errors);
                        if (!(item["time_detail"] is Newtonsoft.Json.Linq.JObject varTimeDetail))
                            errors.Add(owner + ".time_detail должен быть объектом детализации по времени.");
                        else if (schemaVersion >= 3)
                            ValidateArchitectureTimeDetailJson(varTimeDetail, owner + ".time_detail", errors);
                        ValidateStringArray(item["population_modes"], owner + ".population_modes", true, errors);
                        ValidateStringArray(item["dependencies"], owner + ".dependencies", false, errors);
                    }
                    else
                    {
                        RequireNonEmptyString(item, "area", owner, errors);
                        RequireNonEmptyString(item, "kind", owner, errors);
                    }
                    variableIndex++;
                }
            }

            // Cross-section checks between workbooks and sheets run last and only from version 3
            // on, after the per-item checks above.
            if (schemaVersion >= 3)
                ValidateWorkbookSheetArchitectureJson(architecture, errors);
        }
    }
}
