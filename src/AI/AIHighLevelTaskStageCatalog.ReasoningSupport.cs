/*
 * Validates the JSON architecture contract for workbook and worksheet contexts, dictionaries, the
 * single time design, area and variable time details, and time horizons. Each validator receives a
 * JObject or JArray node plus a dotted path for messages, and appends messages to the caller's
 * errors list instead of throwing, so one pass can report many violations. A validator returns
 * early when a structural check fails, such as a wrong kind or a missing object, that the later
 * checks depend on. String values are compared case-insensitively. ValidateTimeDesignJson
 * cross-checks dictionaries, areas and variables against the time design's dictionary_ref, using
 * IsTimeDictionaryKind and ContainsString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Проверки контрактов JSON-архитектуры: контекст книг и листов, справочники, временная модель и горизонты.
    /// </summary>
    public static partial class AIHighLevelTaskStageCatalog
    {
        /// <summary>
        /// Checks one workbook or worksheet context. A plain kind must carry null dictionary
        /// fields, and a "WithDic" kind must carry a known dictionary reference and a valid
        /// instance_scope. parentWorkbook is only read for dependent worksheets, and dictionaryRefs
        /// may be null to skip the reference lookup.
        /// </summary>
        private static void ValidateWorkbookSheetContextObject(
            JObject item,
            bool isWorksheet,
            JObject parentWorkbook,
            string path,
            ISet<string> dictionaryRefs,
            IList<string> errors)
        {
            var kind = item.Value<string>("object_kind");
            var expectedKind = isWorksheet ? "Worksheet" : "Workbook";
            var dictionaryKind = isWorksheet ? "WorksheetWithDic" : "WorkbookWithDic";
            // Both the plain and the dictionary variant are accepted. For example,
            // isWorksheet=true with object_kind "Workbook" fails here, and the method stops
            // because every later rule depends on which variant is present.
            if (!string.Equals(kind, expectedKind, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(kind, dictionaryKind, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"{path}.object_kind допускает только {expectedKind} или {dictionaryKind}.");
                return;
            }

            var dictionaryRef = item.Value<string>("context_dictionary_ref");
            var instanceScope = item["instance_scope"];
            var hasDictionary = string.Equals(kind, dictionaryKind, StringComparison.OrdinalIgnoreCase);
            if (!hasDictionary)
            {
                if (!string.IsNullOrWhiteSpace(dictionaryRef))
                    errors.Add($"{path}.context_dictionary_ref должен быть null для {expectedKind}.");
                // The indexer returns null when the key is absent, so this test fails both for a
                // missing instance_scope and for a non-null value. The key must be present with an
                // explicit JSON null.
                if (instanceScope == null || instanceScope.Type != JTokenType.Null)
                    errors.Add($"{path}.instance_scope должен быть null для {expectedKind}.");
                return;
            }

            // The existence check runs only when a reference is given and the caller supplied a
            // reference set. A null dictionaryRefs accepts any non-blank reference.
            if (string.IsNullOrWhiteSpace(dictionaryRef))
                errors.Add($"{path}.context_dictionary_ref обязателен для {dictionaryKind}.");
            else if (dictionaryRefs != null && !dictionaryRefs.Contains(dictionaryRef))
                errors.Add($"{path}.context_dictionary_ref не найден в architecture.dictionaries: {dictionaryRef}.");

            // The pattern match fails for a missing key, a JSON null, or any non-object token. The
            // scope checks below need an object, so the method returns.
            if (!(instanceScope is JObject scope))
            {
                errors.Add($"{path}.instance_scope должен быть объектом для {dictionaryKind}.");
                return;
            }

            var scopePath = path + ".instance_scope";
            var mode = scope.Value<string>("mode");
            var explicitModes = new[] { "user_list", "web_research_list", "hierarchy_leaves", "all_elements", "runtime_selection", "dependent_on_parent_context" };
            // A missing mode is also reported here, because a null value matches none of the six
            // allowed names.
            if (!explicitModes.Contains(mode, StringComparer.OrdinalIgnoreCase))
                errors.Add($"{scopePath}.mode имеет недопустимое значение.");
            RequireNonEmptyString(scope, "meaning", scopePath, errors);
            // Explicit values are required only for the two list modes. The other modes still pass
            // values to the array check, but as optional.
            var valuesRequired = string.Equals(mode, "user_list", StringComparison.OrdinalIgnoreCase)
                || string.Equals(mode, "web_research_list", StringComparison.OrdinalIgnoreCase);
            ValidateStringArray(scope["values"], $"{scopePath}.values", valuesRequired, errors);
            RequireNullableStringProperty(scope, "selection_role", scopePath, errors);
            RequireNullableStringProperty(scope, "parent_context_ref", scopePath, errors);
            // A runtime selection needs a role naming who or what picks the elements. Other modes
            // may leave selection_role null.
            if (string.Equals(mode, "runtime_selection", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(scope.Value<string>("selection_role")))
                errors.Add($"{scopePath}.selection_role обязателен для runtime_selection.");
            // A dependent scope is accepted only on a worksheet whose parent is a WorkbookWithDic.
            // Its parent_context_ref must equal that workbook's design_ref, and each rule adds its
            // own message.
            if (string.Equals(mode, "dependent_on_parent_context", StringComparison.OrdinalIgnoreCase))
            {
                if (!isWorksheet)
                    errors.Add($"{scopePath}: dependent_on_parent_context допускается только для WorksheetWithDic.");
                var parentRef = scope.Value<string>("parent_context_ref");
                var parentDesignRef = parentWorkbook?.Value<string>("design_ref");
                if (string.IsNullOrWhiteSpace(parentRef))
                    errors.Add($"{scopePath}.parent_context_ref обязателен для зависимого листа.");
                else if (!string.Equals(parentRef, parentDesignRef, StringComparison.OrdinalIgnoreCase))
                    errors.Add($"{scopePath}.parent_context_ref должен ссылаться на design_ref родительской книги.");
                if (parentWorkbook == null || !string.Equals(parentWorkbook.Value<string>("object_kind"), "WorkbookWithDic", StringComparison.OrdinalIgnoreCase))
                    errors.Add($"{scopePath}: зависимый лист требует родительскую WorkbookWithDic.");
            }
            else if (!string.IsNullOrWhiteSpace(scope.Value<string>("parent_context_ref")))
            {
                errors.Add($"{scopePath}.parent_context_ref допускается только для dependent_on_parent_context.");
            }
        }

        /// <summary>
        /// Checks one entry of architecture.dictionaries: its kind, whether detail_level fits that
        /// kind, and the totals decision object.
        /// </summary>
        private static void ValidateDictionaryArchitectureJson(JObject dictionary, string path, IList<string> errors)
        {
            RequireNonEmptyString(dictionary, "dictionary_kind", path, errors);
            var kind = dictionary.Value<string>("dictionary_kind");
            var validKinds = new[] { "business", "system_periods", "system_days", "user_time_dictionary" };
            // A blank kind skips this check, so an empty value is not reported a second time as
            // unknown.
            if (!string.IsNullOrWhiteSpace(kind) && !validKinds.Contains(kind, StringComparer.OrdinalIgnoreCase))
                errors.Add($"{path}.dictionary_kind содержит неизвестное значение: {kind}.");

            RequireNullableStringProperty(dictionary, "detail_level", path, errors);
            // An unknown or blank kind counts as non-time here, so it must leave detail_level
            // blank. For example, "business" with detail_level "month" is rejected.
            var requiresTimeDetail = IsTimeDictionaryKind(kind);
            if (requiresTimeDetail && string.IsNullOrWhiteSpace(dictionary.Value<string>("detail_level")))
                errors.Add($"{path}.detail_level обязателен для временного справочника.");
            if (!requiresTimeDetail && !string.IsNullOrWhiteSpace(dictionary.Value<string>("detail_level")))
                errors.Add($"{path}.detail_level должен быть null для обычного предметного справочника.");

            // Totals must be an object, and the method stops otherwise because all remaining
            // checks read its properties.
            if (!(dictionary["totals"] is JObject totals))
            {
                errors.Add($"{path}.totals должен быть объектом архитектурного решения по групповому элементу.");
                return;
            }

            if (totals["required"] == null || totals["required"].Type != JTokenType.Boolean)
                errors.Add($"{path}.totals.required должен быть boolean-решением.");
            RequireNullableStringProperty(totals, "meaning", path + ".totals", errors);
            RequireNonEmptyString(totals, "reason", path + ".totals", errors);
            // This is false unless required is a real JSON boolean set to true. A malformed
            // required is therefore reported once above and does not also trigger the meaning
            // rule.
            var totalsRequired = totals["required"]?.Type == JTokenType.Boolean && totals.Value<bool>("required");
            if (totalsRequired && string.IsNullOrWhiteSpace(totals.Value<string>("meaning")))
                errors.Add($"{path}.totals.meaning обязателен при totals.required=true.");
            // The days system dictionary may not request group total elements, even if the rest of
            // totals is well formed.
            if (string.Equals(kind, "system_days", StringComparison.OrdinalIgnoreCase) && totalsRequired)
                errors.Add($"{path}.totals.required должен быть false для системного справочника Дни: групповые итоговые элементы этим контрактом не используются.");
        }

        /// <summary>
        /// Checks the single architecture.time_design object and its consistency with dictionaries,
        /// areas and variables. Any of the three arrays may be null and is then treated as empty.
        /// </summary>
        private static void ValidateTimeDesignJson(
            JObject timeDesign,
            JArray dictionaries,
            JArray areas,
            JArray variables,
            IList<string> errors)
        {
            if (timeDesign == null)
            {
                errors.Add("architecture.time_design должен быть объектом минимального временного решения.");
                return;
            }

            if (timeDesign["required"] == null || timeDesign["required"].Type != JTokenType.Boolean)
                errors.Add("architecture.time_design.required должен быть boolean-признаком.");
            foreach (var property in new[] { "design_ref", "purpose", "dictionary_ref", "detail_level", "business_mode" })
                RequireNullableStringProperty(timeDesign, property, "architecture.time_design", errors);
            if (timeDesign["general_parameters_required"] == null || timeDesign["general_parameters_required"].Type != JTokenType.Boolean)
                errors.Add("architecture.time_design.general_parameters_required должен быть boolean-признаком.");

            // A missing or non-boolean required is treated as false, so the not-required branch
            // below still runs its consistency checks.
            var required = timeDesign["required"]?.Type == JTokenType.Boolean && timeDesign.Value<bool>("required");
            // Without a time model, general parameters must not be requested, and no area or
            // variable may declare time_detail.required=true. Otherwise the top-level required
            // flag contradicts them.
            if (!required)
            {
                if (timeDesign.Value<bool?>("general_parameters_required") == true)
                    errors.Add("architecture.time_design.general_parameters_required должен быть false при required=false.");
                var anyTimeArea = (areas ?? new JArray()).OfType<JObject>()
                    .Any(item => (item["time_detail"] as JObject)?.Value<bool?>("required") == true);
                var anyTimeVariable = (variables ?? new JArray()).OfType<JObject>()
                    .Any(item => (item["time_detail"] as JObject)?.Value<bool?>("required") == true);
                if (anyTimeArea || anyTimeVariable)
                    errors.Add("architecture.time_design.required должен быть true, если область или показатель содержит временную детализацию.");
                return;
            }

            // When time is required, all five descriptive strings become mandatory, although the
            // loop above accepted them as nullable.
            foreach (var property in new[] { "design_ref", "purpose", "dictionary_ref", "detail_level", "business_mode" })
                if (string.IsNullOrWhiteSpace(timeDesign.Value<string>(property)))
                    errors.Add($"architecture.time_design.{property} обязателен при required=true.");
            var businessMode = timeDesign.Value<string>("business_mode");
            var validModes = new[] { "plan_only", "fact_only", "fact_and_plan" };
            if (!string.IsNullOrWhiteSpace(businessMode) && !validModes.Contains(businessMode, StringComparer.OrdinalIgnoreCase))
                errors.Add("architecture.time_design.business_mode допускает только plan_only, fact_only или fact_and_plan.");
            if (timeDesign.Value<bool?>("general_parameters_required") != true)
                errors.Add("architecture.time_design.general_parameters_required должен быть true для временной модели.");

            var dictionaryRef = timeDesign.Value<string>("dictionary_ref");
            // The first dictionary whose design_ref matches case-insensitively is taken. Later
            // duplicates are not examined.
            var dictionary = (dictionaries ?? new JArray()).OfType<JObject>()
                .FirstOrDefault(item => string.Equals(item.Value<string>("design_ref"), dictionaryRef, StringComparison.OrdinalIgnoreCase));
            if (dictionary == null)
            {
                errors.Add("architecture.time_design.dictionary_ref должен ссылаться на architecture.dictionaries[].design_ref.");
            }
            else
            {
                var dictionaryKind = dictionary.Value<string>("dictionary_kind");
                if (!IsTimeDictionaryKind(dictionaryKind))
                    errors.Add("architecture.time_design.dictionary_ref должен ссылаться на временной справочник.");
                // The time design's granularity must equal the referenced dictionary's
                // detail_level. For example, "month" against "day" fails.
                if (!string.Equals(dictionary.Value<string>("detail_level"), timeDesign.Value<string>("detail_level"), StringComparison.OrdinalIgnoreCase))
                    errors.Add("architecture.time_design.detail_level должен совпадать с detail_level временного справочника.");
            }

            foreach (var area in (areas ?? new JArray()).OfType<JObject>())
            {
                var areaGrain = area["grain"] as JArray;
                var dataSlices = area["data_slices"] as JObject;
                var explicitSlices = dataSlices?["explicit_dictionaries"] as JArray;
                var inheritedSlices = dataSlices?["inherited_dictionaries"] as JArray;
                var areaTime = area["time_detail"] as JObject;
                // An area counts as time-based if it declares required time detail or already
                // lists the time dictionary in grain or in either slice list. Areas with none of
                // these are skipped.
                var areaUsesTime = (areaTime?.Value<bool?>("required") == true)
                    || ContainsString(areaGrain, dictionaryRef)
                    || ContainsString(explicitSlices, dictionaryRef)
                    || ContainsString(inheritedSlices, dictionaryRef);
                if (!areaUsesTime)
                    continue;

                // These checks apply only when the area itself declares time_detail.required=true.
                // Areas included only through grain or slices skip them.
                if (areaTime != null && areaTime.Value<bool?>("required") == true)
                {
                    if (!string.Equals(areaTime.Value<string>("dictionary_ref"), dictionaryRef, StringComparison.OrdinalIgnoreCase))
                        errors.Add($"architecture.areas[{area.Value<string>("design_ref") ?? area.Value<string>("name")}].time_detail.dictionary_ref должен совпадать с architecture.time_design.dictionary_ref.");
                    if (!string.Equals(areaTime.Value<string>("detail_level"), timeDesign.Value<string>("detail_level"), StringComparison.OrdinalIgnoreCase))
                        errors.Add($"architecture.areas[{area.Value<string>("design_ref") ?? area.Value<string>("name")}].time_detail.detail_level должен совпадать с architecture.time_design.detail_level.");
                }

                var gridParticipation = ContainsString(areaGrain, dictionaryRef);
                var sliceParticipation = ContainsString(explicitSlices, dictionaryRef) || ContainsString(inheritedSlices, dictionaryRef);
                // A time-based area must list the dictionary in grain and in at least one slice
                // list. For example, grain only, with neither explicit nor inherited slices, is
                // rejected.
                if (!gridParticipation || !sliceParticipation)
                    errors.Add($"architecture.areas[{area.Value<string>("design_ref") ?? area.Value<string>("name")}] с временной детализацией должна включать временной справочник в grain и data_slices.");
            }

            // Only variables with time_detail.required=true are checked. Each one must match the
            // time design's dictionary and level and list the dictionary in required_data_slices.
            foreach (var variable in (variables ?? new JArray()).OfType<JObject>())
            {
                var variableTime = variable["time_detail"] as JObject;
                if (variableTime == null || variableTime.Value<bool?>("required") != true)
                    continue;
                var variableName = variable.Value<string>("design_ref") ?? variable.Value<string>("name");
                if (!string.Equals(variableTime.Value<string>("dictionary_ref"), dictionaryRef, StringComparison.OrdinalIgnoreCase))
                    errors.Add($"architecture.variables[{variableName}].time_detail.dictionary_ref должен совпадать с architecture.time_design.dictionary_ref.");
                if (!string.Equals(variableTime.Value<string>("detail_level"), timeDesign.Value<string>("detail_level"), StringComparison.OrdinalIgnoreCase))
                    errors.Add($"architecture.variables[{variableName}].time_detail.detail_level должен совпадать с architecture.time_design.detail_level.");
                if (!ContainsString(variable["required_data_slices"] as JArray, dictionaryRef))
                    errors.Add($"architecture.variables[{variableName}] с временной детализацией должна включать временной справочник в required_data_slices.");
            }
        }

        /// <summary>
        /// Checks a single time_detail block of an area or variable. When required is true,
        /// dictionary_ref and detail_level are mandatory; otherwise both must be blank.
        /// </summary>
        private static void ValidateArchitectureTimeDetailJson(JObject timeDetail, string path, IList<string> errors)
        {
            if (timeDetail["required"] == null || timeDetail["required"].Type != JTokenType.Boolean)
                errors.Add($"{path}.required должен быть boolean-признаком.");
            RequireNullableStringProperty(timeDetail, "dictionary_ref", path, errors);
            RequireNullableStringProperty(timeDetail, "detail_level", path, errors);
            if (timeDetail.Value<bool?>("required") == true)
            {
                if (string.IsNullOrWhiteSpace(timeDetail.Value<string>("dictionary_ref")))
                    errors.Add($"{path}.dictionary_ref обязателен при required=true.");
                if (string.IsNullOrWhiteSpace(timeDetail.Value<string>("detail_level")))
                    errors.Add($"{path}.detail_level обязателен при required=true.");
            }
            else if (!string.IsNullOrWhiteSpace(timeDetail.Value<string>("dictionary_ref"))
                     || !string.IsNullOrWhiteSpace(timeDetail.Value<string>("detail_level")))
            {
                errors.Add($"{path} не должен содержать dictionary_ref/detail_level при required=false.");
            }
        }

        /// <summary>
        /// These three kinds denote time dictionaries. "business", unknown values and null return
        /// false.
        /// </summary>
        private static bool IsTimeDictionaryKind(string value)
            => string.Equals(value, "system_periods", StringComparison.OrdinalIgnoreCase)
               || string.Equals(value, "system_days", StringComparison.OrdinalIgnoreCase)
               || string.Equals(value, "user_time_dictionary", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false for a null array or a blank value. Non-string items such as nested objects
        /// or numbers are ignored, and the match is case-insensitive, so ["Periods"] contains
        /// "periods".
        /// </summary>
        private static bool ContainsString(JArray array, string value)
            => array != null && !string.IsNullOrWhiteSpace(value)
               && array.Where(item => item.Type == JTokenType.String)
                   .Any(item => string.Equals(item.Value<string>(), value, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Checks every entry of architecture.time_horizons. timeHorizons is dereferenced directly,
        /// so the caller must pass a non-null array.
        /// </summary>
        private static void ValidateTimeHorizonsJson(JArray timeHorizons, IList<string> errors)
        {
            // The set is shared across the whole loop, so design_ref must be unique among all
            // horizons, ignoring case.
            var refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dictionaryKinds = new[] { "system_days", "system_periods", "user_time_dictionary" };
            var dataModes = new[] { "from_actual", "plan_only", "actual_only", "analysis_only", "custom" };
            var calendarBindings = new[] { "absolute", "recurring", "custom" };
            var sliceSources = new[] { "explicit", "workbook_inherited", "worksheet_inherited" };
            for (var i = 0; i < timeHorizons.Count; i++)
            {
                var path = $"architecture.time_horizons[{i}]";
                // A non-object entry is reported and skipped, and the next index is still checked.
                if (!(timeHorizons[i] is JObject horizon))
                {
                    errors.Add($"{path} должен быть объектом.");
                    continue;
                }

                RequireNonEmptyString(horizon, "design_ref", path, errors);
                RequireNonEmptyString(horizon, "name", path, errors);
                RequireNonEmptyString(horizon, "purpose", path, errors);
                var designRef = horizon.Value<string>("design_ref");
                // The Add call both records the reference and detects repeats. For example, "H1"
                // followed by "h1" reports the second one.
                if (!string.IsNullOrWhiteSpace(designRef) && !refs.Add(designRef))
                    errors.Add($"{path}.design_ref должен быть уникальным: {designRef}.");

                if (!(horizon["dictionary"] is JObject dictionary))
                    errors.Add($"{path}.dictionary должен описывать один временной справочник.");
                else
                {
                    RequireNonEmptyString(dictionary, "object_ref", path + ".dictionary", errors);
                    RequireNonEmptyString(dictionary, "dictionary_kind", path + ".dictionary", errors);
                    RequireNonEmptyString(dictionary, "action", path + ".dictionary", errors);
                    RequireNullableStringProperty(dictionary, "existing_object_code", path + ".dictionary", errors);
                    RequireNonEmptyString(dictionary, "detail_level", path + ".dictionary", errors);
                    RequireNonEmptyString(dictionary, "calendar_binding", path + ".dictionary", errors);
                    var dictionaryKind = dictionary.Value<string>("dictionary_kind");
                    if (!string.IsNullOrWhiteSpace(dictionaryKind) && !dictionaryKinds.Contains(dictionaryKind, StringComparer.OrdinalIgnoreCase))
                        errors.Add($"{path}.dictionary.dictionary_kind содержит неизвестный вид: {dictionaryKind}.");
                    var action = dictionary.Value<string>("action");
                    if (!string.IsNullOrWhiteSpace(action)
                        && !new[] { "create", "reuse", "modify" }.Contains(action, StringComparer.OrdinalIgnoreCase))
                        errors.Add($"{path}.dictionary.action допускает только create, reuse или modify.");
                    // Reusing or modifying needs the code of an existing object. An action of
                    // create may leave existing_object_code null.
                    if ((string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(action, "modify", StringComparison.OrdinalIgnoreCase))
                        && string.IsNullOrWhiteSpace(dictionary.Value<string>("existing_object_code")))
                        errors.Add($"{path}.dictionary.existing_object_code обязателен для action={action}.");
                    var calendarBinding = dictionary.Value<string>("calendar_binding");
                    // A blank binding is skipped here so that the earlier required-string check is
                    // the one that applies.
                    if (!string.IsNullOrWhiteSpace(calendarBinding) && !calendarBindings.Contains(calendarBinding, StringComparer.OrdinalIgnoreCase))
                        errors.Add($"{path}.dictionary.calendar_binding содержит неизвестное значение: {calendarBinding}.");
                }

                RequireNonEmptyString(horizon, "data_mode", path, errors);
                var dataMode = horizon.Value<string>("data_mode");
                // A missing or unknown data_mode is reported, but later checks still run and treat
                // it as a mode other than from_actual.
                if (!string.IsNullOrWhiteSpace(dataMode) && !dataModes.Contains(dataMode, StringComparer.OrdinalIgnoreCase))
                    errors.Add($"{path}.data_mode содержит неизвестный режим: {dataMode}.");

                if (!(horizon["boundaries"] is JObject boundaries))
                    errors.Add($"{path}.boundaries должен быть объектом границ горизонта.");
                else
                {
                    foreach (var property in new[] { "start_parameter_ref", "first_plan_parameter_ref", "end_parameter_ref" })
                        RequireNullableStringProperty(boundaries, property, path + ".boundaries", errors);
                    // A horizon starting from actual data needs all three boundary parameters:
                    // start, first plan period and end. The other modes may leave them null.
                    if (string.Equals(dataMode, "from_actual", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var property in new[] { "start_parameter_ref", "first_plan_parameter_ref", "end_parameter_ref" })
                            if (string.IsNullOrWhiteSpace(boundaries.Value<string>(property)))
                                errors.Add($"{path}.boundaries.{property} обязателен для data_mode=from_actual.");
                    }
                }

                if (!(horizon["selection_requirements"] is JObject requirements))
                    errors.Add($"{path}.selection_requirements должен быть объектом ссылок на отборы.");
                else
                {
                    foreach (var property in new[] { "area_horizon_ref", "actual_scope_ref", "plan_scope_ref" })
                        RequireNullableStringProperty(requirements, property, path + ".selection_requirements", errors);
                    // As with the boundaries, the from_actual mode requires all three selection
                    // references.
                    if (string.Equals(dataMode, "from_actual", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var property in new[] { "area_horizon_ref", "actual_scope_ref", "plan_scope_ref" })
                            if (string.IsNullOrWhiteSpace(requirements.Value<string>(property)))
                                errors.Add($"{path}.selection_requirements.{property} обязателен для data_mode=from_actual.");
                    }
                }

                // area_usage must be an array. Each element is validated separately, and a
                // non-object element is reported and skipped.
                if (!(horizon["area_usage"] is JArray usages))
                    errors.Add($"{path}.area_usage должен быть массивом связей с областями.");
                else
                    for (var u = 0; u < usages.Count; u++)
                    {
                        var usagePath = $"{path}.area_usage[{u}]";
                        if (!(usages[u] is JObject usage))
                        {
                            errors.Add($"{usagePath} должен быть объектом.");
                            continue;
                        }

                        RequireNonEmptyString(usage, "area_ref", usagePath, errors);
                        RequireNonEmptyString(usage, "slice_source", usagePath, errors);
                        RequireNullableStringProperty(usage, "axis", usagePath, errors);
                        RequireNullableStringProperty(usage, "selection_ref", usagePath, errors);
                        if (usage["display_fields_required"] == null || usage["display_fields_required"].Type != JTokenType.Boolean)
                            errors.Add($"{usagePath}.display_fields_required должен быть boolean-признаком.");
                        var sliceSource = usage.Value<string>("slice_source");
                        if (!string.IsNullOrWhiteSpace(sliceSource) && !sliceSources.Contains(sliceSource, StringComparer.OrdinalIgnoreCase))
                            errors.Add($"{usagePath}.slice_source содержит неизвестное значение: {sliceSource}.");
                        // An explicit slice needs an axis and display fields set to true.
                        // Inherited sources take both from the workbook or worksheet and are not
                        // checked for them.
                        if (string.Equals(sliceSource, "explicit", StringComparison.OrdinalIgnoreCase))
                        {
                            if (string.IsNullOrWhiteSpace(usage.Value<string>("axis")))
                                errors.Add($"{usagePath}.axis обязателен для явного временного среза.");
                            if (usage.Value<bool?>("display_fields_required") != true)
                                errors.Add($"{usagePath}.display_fields_required должен быть true для явного временного среза.");
                        }
                    }

                // Only the container types of formula_usage and data_usage are checked here, and
                // their contents are not inspected.
                if (!(horizon["formula_usage"] is JArray))
                    errors.Add($"{path}.formula_usage должен быть массивом требований к формулам.");
                if (!(horizon["data_usage"] is JObject))
                    errors.Add($"{path}.data_usage должен быть объектом требований к заполнению или загрузке.");
            }
        }
    }
}
