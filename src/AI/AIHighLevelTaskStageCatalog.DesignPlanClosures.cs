/*
 * Checks a planned design, given as a JSON array of planned objects, for closure and appends one
 * human-readable message to the caller's shared errors list for each gap it finds. The checks
 * cover dictionary requirements that must be materialized by planned objects, UserDictionary
 * entries that have initial values but no TEXT display attribute, and Area entries whose measures,
 * dictionary slices or formulas are missing or wrongly linked. Many messages carry a ready-to-add
 * planned_object serialized as compact JSON, with its ref taken from
 * BuildSuggestedDesignObjectRef. Object types are compared after
 * AIScopeObjectTypeCatalog.NormalizeKnownType, and every ref and type comparison ignores case.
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
        /// For each requirement object, looks for at least one planned item that is of an expected
        /// type, whose design_details field named by materializedReferenceField equals the
        /// requirement's requirement_ref, and that is tied to the dictionary. The method reports
        /// failures only and returns nothing.
        /// </summary>
        private static void ValidateMaterializedRequirements(
            string dictionaryRef,
            JArray requirements,
            JArray finalPlanned,
            IEnumerable<string> expectedTypes,
            string materializedReferenceField,
            IList<string> errors)
        {
            // If expectedTypes is null, the set is empty, so no item can match and every
            // requirement object yields an error. If requirements is null, nothing is reported.
            var types = new HashSet<string>(expectedTypes ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var requirement in (requirements ?? new JArray()).OfType<JObject>())
            {
                string requirementRef = requirement.Value<string>("requirement_ref");
                bool materialized = finalPlanned.OfType<JObject>().Any(item =>
                {
                    // The item's object_type goes through NormalizeKnownType before the set
                    // lookup, so the set holds normalized type names.
                    if (!types.Contains(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")))) return false;
                    var details = item["design_details"] as JObject;
                    if (!string.Equals(details?.Value<string>(materializedReferenceField), requirementRef, StringComparison.OrdinalIgnoreCase)) return false;
                    // Any one of three links is enough: parent_ref, membership in
                    // related_object_refs, or design_details.dictionary_ref equal to
                    // dictionaryRef.
                    return string.Equals(item.Value<string>("parent_ref"), dictionaryRef, StringComparison.OrdinalIgnoreCase)
                        || (((item["related_object_refs"] as JArray) ?? new JArray()).Values<string>().Contains(dictionaryRef, StringComparer.OrdinalIgnoreCase))
                        || string.Equals(details?.Value<string>("dictionary_ref"), dictionaryRef, StringComparison.OrdinalIgnoreCase);
                });
                // One message is added per unmaterialized requirement, and it lists the expected
                // types joined with "/".
                if (!materialized)
                    errors.Add($"Dictionary '{dictionaryRef}' requirement_ref='{requirementRef}' не материализован planned_object типа {string.Join("/", types.ToArray())} через design_details.{materializedReferenceField}.");
            }
        }

        /// <summary>
        /// Returns true when some planned item of an expected type has
        /// design_details.fill_method_ref equal to methodRef and points at measureRef, either
        /// through target_measure_ref or through related_object_refs. A null finalPlanned or null
        /// expectedTypes gives false.
        /// </summary>
        private static bool HasMaterializedFillObject(
            JArray finalPlanned,
            string methodRef,
            string measureRef,
            IEnumerable<string> expectedTypes)
        {
            var types = new HashSet<string>(expectedTypes ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return (finalPlanned ?? new JArray()).OfType<JObject>().Any(item =>
            {
                if (!types.Contains(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")))) return false;
                // A missing design_details becomes an empty object, so the lookups below return
                // null instead of dereferencing null.
                var details = item["design_details"] as JObject ?? new JObject();
                if (!string.Equals(details.Value<string>("fill_method_ref"), methodRef, StringComparison.OrdinalIgnoreCase)) return false;
                return string.Equals(details.Value<string>("target_measure_ref"), measureRef, StringComparison.OrdinalIgnoreCase)
                    || ((item["related_object_refs"] as JArray) ?? new JArray()).Values<string>().Contains(measureRef, StringComparer.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Checks only UserDictionary items that have a non-blank object_ref and a non-empty
        /// design_details.initial_values. Each such dictionary needs a display attribute that is a
        /// DicAttribute child of that dictionary and has value_type TEXT.
        /// </summary>
        private static void ValidateDesignPlanV5DictionaryInitialValuesClosure(
            JArray planned,
            IDictionary<string, JObject> plannedByRef,
            IList<string> errors)
        {
            var plannedItems = (planned ?? new JArray()).OfType<JObject>().ToList();
            foreach (var dictionary in plannedItems.Where(item => string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), "UserDictionary", StringComparison.OrdinalIgnoreCase)))
            {
                string dictionaryRef = dictionary.Value<string>("object_ref");
                if (string.IsNullOrWhiteSpace(dictionaryRef)) continue;
                var details = dictionary["design_details"] as JObject ?? new JObject();
                var initialValues = details["initial_values"] as JArray;
                if (initialValues == null || initialValues.Count == 0) continue;

                string displayAttributeRef = details.Value<string>("display_attribute_ref");
                JObject displayAttribute = null;
                // The ref is resolved only through plannedByRef. A ref that is not in the map
                // leaves displayAttribute null and falls into the same path as a missing ref.
                if (!string.IsNullOrWhiteSpace(displayAttributeRef)) plannedByRef.TryGetValue(displayAttributeRef, out displayAttribute);
                if (displayAttribute == null)
                {
                    // Fallback search for DicAttribute children of this dictionary whose
                    // design_details.display_role is display_name.
                    var candidates = plannedItems.Where(item =>
                        string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), "DicAttribute", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(item.Value<string>("parent_ref"), dictionaryRef, StringComparison.OrdinalIgnoreCase)
                        && string.Equals((item["design_details"] as JObject)?.Value<string>("display_role"), "display_name", StringComparison.OrdinalIgnoreCase)).ToList();
                    // Exactly one candidate means the fix is only to point display_attribute_ref
                    // at it. With zero or two or more candidates, a brand-new attribute is
                    // suggested instead.
                    if (candidates.Count == 1)
                    {
                        string candidateRef = candidates[0].Value<string>("object_ref");
                        errors.Add($"UserDictionary '{dictionaryRef}' содержит design_details.initial_values, и уже запланирован display DicAttribute '{candidateRef}'. Очевидное исправление: добавь design_details.display_attribute_ref='{candidateRef}' и сохрани этот DicAttribute как TEXT display_name.");
                    }
                    else
                    {
                        string suggestedRef = BuildSuggestedDesignObjectRef("attr_name", dictionaryRef, dictionary.Value<string>("formula_ident"), dictionary.Value<string>("name"));
                        // The suggested attribute's formula_ident is the dictionary's
                        // formula_ident plus "_NAME", or dictionaryRef plus "_NAME" when the
                        // dictionary has none. For example, "CLIENTS" becomes "CLIENTS_NAME".
                        var suggestedAttribute = new JObject
                        {
                            ["object_ref"] = suggestedRef,
                            ["object_type"] = "DicAttribute",
                            ["name"] = "Наименование",
                            ["formula_ident"] = (dictionary.Value<string>("formula_ident") ?? dictionaryRef) + "_NAME",
                            ["action"] = "create",
                            ["existing_object_code"] = JValue.CreateNull(),
                            ["parent_ref"] = dictionaryRef,
                            ["parent_existing_object_code"] = JValue.CreateNull(),
                            ["purpose"] = "Отображаемое наименование элементов справочника " + (dictionary.Value<string>("name") ?? dictionaryRef),
                            ["related_object_refs"] = new JArray(dictionaryRef),
                            ["design_details"] = new JObject { ["display_role"] = "display_name", ["value_type"] = "TEXT" }
                        };
                        errors.Add($"UserDictionary '{dictionaryRef}' содержит design_details.initial_values, но не имеет planned DicAttribute отображаемого наименования. Очевидное исправление: добавь planned_object {suggestedAttribute.ToString(Formatting.None)} и установи UserDictionary.design_details.display_attribute_ref='{suggestedRef}'.");
                    }
                    // No attribute was resolved, so the type, parent and value_type checks below
                    // are skipped for this dictionary.
                    continue;
                }

                string attributeType = AIScopeObjectTypeCatalog.NormalizeKnownType(displayAttribute.Value<string>("object_type"));
                var attributeDetails = displayAttribute["design_details"] as JObject ?? new JObject();
                // The two checks are independent. An attribute with the wrong type or parent and a
                // non-TEXT value_type produces two messages.
                if (!string.Equals(attributeType, "DicAttribute", StringComparison.OrdinalIgnoreCase) || !string.Equals(displayAttribute.Value<string>("parent_ref"), dictionaryRef, StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add($"UserDictionary '{dictionaryRef}'.design_details.display_attribute_ref='{displayAttributeRef}' должен ссылаться на planned DicAttribute с parent_ref='{dictionaryRef}'.");
                }
                if (!string.Equals(attributeDetails.Value<string>("value_type"), "TEXT", StringComparison.OrdinalIgnoreCase))
                    errors.Add($"Display DicAttribute '{displayAttributeRef}' для UserDictionary '{dictionaryRef}' должен иметь design_details.value_type='TEXT'.");
            }
        }

        /// <summary>
        /// For each Area with a non-blank object_ref, the method requires at least one AreaMeasure
        /// child listed in the Area's related_object_refs. It also requires every entry in
        /// design_details.measures to exist as a separate planned AreaMeasure, every related
        /// dictionary to be a context dictionary or to have its own AreaDictionary slice, and each
        /// calculated measure to have an AreaMeasureFormula.
        /// </summary>
        private static void ValidateDesignPlanV5AreaClosure(
            JArray planned,
            IDictionary<string, JObject> plannedByRef,
            IList<string> errors)
        {
            var plannedItems = (planned ?? new JArray()).OfType<JObject>().ToList();
            foreach (var area in plannedItems.Where(item => string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), "Area", StringComparison.OrdinalIgnoreCase)))
            {
                string areaRef = area.Value<string>("object_ref");
                if (string.IsNullOrWhiteSpace(areaRef)) continue;
                // Children are found by parent_ref alone. Listing an AreaMeasure in
                // related_object_refs does not make it a child.
                var childMeasures = plannedItems.Where(item => string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), "AreaMeasure", StringComparison.OrdinalIgnoreCase) && string.Equals(item.Value<string>("parent_ref"), areaRef, StringComparison.OrdinalIgnoreCase)).ToList();
                var childMeasureRefs = new HashSet<string>(childMeasures.Select(item => item.Value<string>("object_ref")).Where(item => !string.IsNullOrWhiteSpace(item)), StringComparer.OrdinalIgnoreCase);
                var areaRelatedRefs = GetDesignRelatedRefs(area);
                // An Area with no children still goes through the remaining checks.
                if (childMeasures.Count == 0) errors.Add($"Area '{areaRef}' не содержит planned AreaMeasure. Добавь отдельные AreaMeasure для показателей этой Area и включи их object_ref в Area.related_object_refs.");
                foreach (var measure in childMeasures)
                {
                    string measureRef = measure.Value<string>("object_ref");
                    // Children with a blank object_ref are skipped here, since there is no ref to
                    // add.
                    if (!string.IsNullOrWhiteSpace(measureRef) && !areaRelatedRefs.Contains(measureRef))
                        errors.Add($"Area '{areaRef}' имеет planned AreaMeasure '{measureRef}', но Area.related_object_refs его не содержит. Добавь '{measureRef}' в related_object_refs Area.");
                }
                var areaDetails = area["design_details"] as JObject;
                var embeddedMeasures = areaDetails?["measures"] as JArray;
                foreach (var embeddedMeasure in (embeddedMeasures ?? new JArray()).OfType<JObject>())
                {
                    string embeddedFormulaIdent = embeddedMeasure.Value<string>("formula_ident");
                    string embeddedName = embeddedMeasure.Value<string>("name");
                    // An embedded measure matches a child when either its non-blank formula_ident
                    // or its non-blank name equals the child's. An embedded measure with both
                    // values blank can never match.
                    var existing = childMeasures.FirstOrDefault(item =>
                        (!string.IsNullOrWhiteSpace(embeddedFormulaIdent) && string.Equals(item.Value<string>("formula_ident"), embeddedFormulaIdent, StringComparison.OrdinalIgnoreCase))
                        || (!string.IsNullOrWhiteSpace(embeddedName) && string.Equals(item.Value<string>("name"), embeddedName, StringComparison.OrdinalIgnoreCase)));
                    if (existing == null)
                    {
                        string suggestedRef = BuildSuggestedDesignObjectRef("measure", areaRef, embeddedFormulaIdent, embeddedName);
                        var suggestedMeasure = new JObject
                        {
                            ["object_ref"] = suggestedRef, ["object_type"] = "AreaMeasure", ["name"] = embeddedName ?? embeddedFormulaIdent ?? "Показатель",
                            ["formula_ident"] = string.IsNullOrWhiteSpace(embeddedFormulaIdent) ? (JToken)JValue.CreateNull() : new JValue(embeddedFormulaIdent),
                            ["action"] = "create", ["existing_object_code"] = JValue.CreateNull(), ["parent_ref"] = areaRef, ["parent_existing_object_code"] = JValue.CreateNull(),
                            ["purpose"] = "Переменная Area " + areaRef, ["related_object_refs"] = new JArray(), ["design_details"] = new JObject()
                        };
                        errors.Add($"Area '{areaRef}' описывает показатель '{embeddedName ?? embeddedFormulaIdent ?? "<без имени>"}' только в design_details.measures. Очевидное исправление: добавь отдельный planned_object {suggestedMeasure.ToString(Formatting.None)} и добавь его object_ref в Area.related_object_refs.");
                    }
                    else if (HasDesignFormulaHint(embeddedMeasure)) ValidateDesignMeasureFormulaClosure(areaRef, existing, plannedItems, errors);
                }

                var contextDictionaryRefs = GetDesignAreaContextDictionaryRefs(area, plannedByRef);
                // Walks the Area's related refs. Refs not found in plannedByRef and objects that
                // are neither UserDictionary nor SystemDictionary are skipped.
                foreach (string relatedRef in areaRelatedRefs)
                {
                    if (!plannedByRef.TryGetValue(relatedRef, out var related)) continue;
                    string relatedType = AIScopeObjectTypeCatalog.NormalizeKnownType(related.Value<string>("object_type"));
                    if (!string.Equals(relatedType, "UserDictionary", StringComparison.OrdinalIgnoreCase) && !string.Equals(relatedType, "SystemDictionary", StringComparison.OrdinalIgnoreCase)) continue;
                    if (contextDictionaryRefs.Contains(relatedRef)) continue;
                    // A dedicated slice is an AreaDictionary whose parent is this Area and whose
                    // related_object_refs lists the dictionary.
                    bool hasDedicatedSlice = plannedItems.Any(item => string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), "AreaDictionary", StringComparison.OrdinalIgnoreCase) && string.Equals(item.Value<string>("parent_ref"), areaRef, StringComparison.OrdinalIgnoreCase) && GetDesignRelatedRefs(item).Contains(relatedRef));
                    if (!hasDedicatedSlice)
                    {
                        string suggestedRef = BuildSuggestedDesignObjectRef("area_dictionary", areaRef, related.Value<string>("formula_ident"), related.Value<string>("name"));
                        var suggestedSlice = new JObject
                        {
                            ["object_ref"] = suggestedRef, ["object_type"] = "AreaDictionary", ["name"] = "Срез " + (related.Value<string>("name") ?? relatedRef),
                            ["formula_ident"] = JValue.CreateNull(), ["action"] = "create", ["existing_object_code"] = JValue.CreateNull(),
                            ["parent_ref"] = areaRef, ["parent_existing_object_code"] = JValue.CreateNull(), ["purpose"] = "Собственный dictionary-срез Area " + areaRef,
                            ["related_object_refs"] = new JArray(relatedRef),
                            ["design_details"] = new JObject()
                        };
                        errors.Add($"Area '{areaRef}' использует собственный срез dictionary_ref='{relatedRef}'. Очевидное исправление: добавь planned_object {suggestedSlice.ToString(Formatting.None)}.");
                    }
                }
                // Checks every child measure whose own design_details has a formula hint,
                // separately from the hints in the embedded measures handled above.
                foreach (var childMeasure in childMeasures)
                {
                    if (HasDesignFormulaHint(childMeasure["design_details"] as JObject)) ValidateDesignMeasureFormulaClosure(areaRef, childMeasure, plannedItems, errors);
                }
            }
        }

        /// <summary>
        /// Does nothing for a measure with a blank object_ref. The formula is closed when some
        /// AreaMeasureFormula has parent_ref equal to areaRef and lists measureRef in
        /// related_object_refs. Otherwise the method reports either a misattached existing formula
        /// or a missing one.
        /// </summary>
        private static void ValidateDesignMeasureFormulaClosure(
            string areaRef,
            JObject measure,
            IEnumerable<JObject> planned,
            IList<string> errors)
        {
            string measureRef = measure?.Value<string>("object_ref");
            if (string.IsNullOrWhiteSpace(measureRef)) return;
            bool hasChildFormula = (planned ?? Enumerable.Empty<JObject>()).Any(item =>
                string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), "AreaMeasureFormula", StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.Value<string>("parent_ref"), areaRef, StringComparison.OrdinalIgnoreCase)
                && GetDesignRelatedRefs(item).Contains(measureRef));
            if (hasChildFormula) return;
            // Second search, made only after the correct link was not found: an AreaMeasureFormula
            // whose parent is the measure itself, or one that lists the measure under any parent.
            // Such a formula is reported for correction rather than duplicated.
            var existingFormula = (planned ?? Enumerable.Empty<JObject>()).FirstOrDefault(item =>
                string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), "AreaMeasureFormula", StringComparison.OrdinalIgnoreCase)
                && (string.Equals(item.Value<string>("parent_ref"), measureRef, StringComparison.OrdinalIgnoreCase) || GetDesignRelatedRefs(item).Contains(measureRef)));
            if (existingFormula != null)
            {
                // A formula without its own ref is shown with a placeholder text.
                string formulaRef = existingFormula.Value<string>("object_ref") ?? "<без ref>";
                var formulaRelatedRefs = GetDesignRelatedRefs(existingFormula);
                // The set is a fresh copy, so adding measureRef does not change the JSON. For
                // example, existing deps {X} plus measure M give the message the list "X, M", and
                // M is not repeated if it was already there.
                formulaRelatedRefs.Add(measureRef);
                errors.Add($"Расчетный AreaMeasure '{measureRef}' уже имеет planned_object AreaMeasureFormula '{formulaRef}', но его связь с владельцем/показателем оформлена неверно. Очевидное исправление существующего объекта: parent_ref='{areaRef}'; related_object_refs должен включать '{measureRef}' (сохрани остальные зависимости: {string.Join(", ", formulaRelatedRefs)}). Новый AreaMeasureFormula не создавай.");
            }
            else
            {
                // No formula exists, so a new one is suggested, parented to the Area and linked to
                // the measure through related_object_refs.
                string suggestedRef = BuildSuggestedDesignObjectRef("formula", areaRef, measure.Value<string>("formula_ident"), measure.Value<string>("name"));
                var suggestedFormula = new JObject
                {
                    ["object_ref"] = suggestedRef, ["object_type"] = "AreaMeasureFormula", ["name"] = "Формула " + (measure.Value<string>("name") ?? measureRef),
                    ["formula_ident"] = JValue.CreateNull(), ["action"] = "create", ["existing_object_code"] = JValue.CreateNull(), ["parent_ref"] = areaRef, ["parent_existing_object_code"] = JValue.CreateNull(),
                    ["purpose"] = "Расчет AreaMeasure " + measureRef, ["related_object_refs"] = new JArray(measureRef), ["design_details"] = new JObject()
                };
                errors.Add($"Расчетный AreaMeasure '{measureRef}' требует отдельный planned_object AreaMeasureFormula. Очевидное исправление: добавь {suggestedFormula.ToString(Formatting.None)}.");
            }
        }

        /// <summary>
        /// Returns true if any of five formula-like keys holds a non-null token whose string form
        /// is not blank, or if is_calculated is the boolean true. A null object, an empty string or
        /// a missing is_calculated gives false.
        /// </summary>
        private static bool HasDesignFormulaHint(JObject value)
        {
            if (value == null) return false;
            foreach (string key in new[] { "formula", "formula_expression", "expression", "calculation", "calculation_rule" })
            {
                var token = value[key];
                if (token != null && token.Type != JTokenType.Null && !string.IsNullOrWhiteSpace(Convert.ToString(token))) return true;
            }
            return value.Value<bool?>("is_calculated") == true;
        }

        /// <summary>
        /// Builds a new case-insensitive set from the string entries of related_object_refs.
        /// Non-string tokens and blank strings are dropped, and a null item or a missing array
        /// gives an empty set.
        /// </summary>
        private static HashSet<string> GetDesignRelatedRefs(JObject item)
        {
            var related = item?["related_object_refs"] as JArray;
            if (related == null) related = new JArray();
            return new HashSet<string>(related.Where(token => token.Type == JTokenType.String).Select(token => token.Value<string>()).Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
        }
    }
}
