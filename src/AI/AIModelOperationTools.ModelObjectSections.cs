/*
 * Builds a caller-chosen subset of a model object's related data into a JSON result, and handles
 * three read tools that list children, dictionary values and measures through operationHost.
 * AddModelGetObjectAreaSections clones the "area" object from source.RelatedData and passes it to
 * the static Build* helpers, one per requested area.* section. It then tags every nested
 * dictionaryCode entry with identity facts from the compact model tree snapshot.
 * AddModelGetObjectRelatedSections copies other named related-data properties. Both merge into an
 * existing result["RelatedData"] object instead of replacing it, and section names are matched
 * case-insensitively throughout.
 */
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Does nothing unless at least one requested section starts with "area." or is exactly
        /// "table_data.structure". All later reads use projectedArea, a deep clone, so overwriting
        /// its "Dictionaries" below does not touch source.RelatedData. The method writes
        /// result["RelatedData"]["area"] only when some section produced output. It also calls
        /// operationHost.GetMeasures and GetCompactModelTreeSnapshot, so it is an instance method.
        /// </summary>
        private void AddModelGetObjectAreaSections(JObject result, MShGnObjectInfo source, IList<string> sections, JObject args)
        {
            if (result == null || source == null || sections == null || !sections.Any(item =>
                item.StartsWith("area.", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item, "table_data.structure", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            JObject relatedData = source.RelatedData;
            JObject area = GetObjectValueIgnoreCase(relatedData, "area");
            // A missing "area" leaves projectedArea null, and each Build* helper then returns an
            // empty or null-valued projection rather than failing.
            JObject projectedArea = area == null ? null : (JObject)area.DeepClone();
            JToken areaDictionaryCodes = relatedData == null ? null : relatedData.GetValue("areaExplicitDictionaryCodes", StringComparison.OrdinalIgnoreCase);
            // The explicit dictionary codes replace the clone's own "Dictionaries".
            // GetExplicitAreaDictionaryCodes later reads that property, so this list decides which
            // dictionaries are tagged "explicit". Without the override, the area's original
            // Dictionaries array is used.
            if (projectedArea != null && areaDictionaryCodes != null)
            {
                projectedArea["Dictionaries"] = areaDictionaryCodes.DeepClone();
            }
            JObject areaSection = new JObject();

            // "table_data.structure" asks for the same summary as "area.summary", and it alone is
            // enough to pass the guard at the top.
            if (sections.Contains("area.summary", StringComparer.OrdinalIgnoreCase) ||
                sections.Contains("table_data.structure", StringComparer.OrdinalIgnoreCase))
            {
                JToken briefInfo = relatedData == null ? null : relatedData.GetValue("areaBriefInfo", StringComparison.OrdinalIgnoreCase);
                if (briefInfo != null) areaSection["BriefInfo"] = briefInfo.DeepClone();
                // Only the listed identity properties are copied. Absent or JSON-null ones are
                // skipped by CopyJsonProperty, so the summary may hold only BriefInfo.
                foreach (string propertyName in new[] { "ObjCode", "ObjName", "ObjFullName", "FormulaIdent", "ShtCode" })
                {
                    CopyJsonProperty(projectedArea, areaSection, propertyName);
                }
            }

            if (sections.Contains("area.dictionaries", StringComparer.OrdinalIgnoreCase))
            {
                // The three flags pick which extras each dictionary entry carries. All false gives
                // codes, positions and kind metadata only. The Selections and DisplayedFields
                // sections below reuse the same builder with one flag set.
                areaSection["Dictionaries"] = BuildAreaDictionarySection(projectedArea, false, false, false);
            }
            if (sections.Contains("area.axes", StringComparer.OrdinalIgnoreCase))
            {
                areaSection["Axes"] = BuildAreaAxesSection(projectedArea);
            }
            if (sections.Contains("area.selections", StringComparer.OrdinalIgnoreCase))
            {
                areaSection["Selections"] = BuildAreaDictionarySection(projectedArea, true, false, false);
            }
            if (sections.Contains("area.displayed_fields", StringComparer.OrdinalIgnoreCase))
            {
                areaSection["DisplayedFields"] = BuildAreaDictionarySection(projectedArea, false, true, false);
            }
            if (sections.Contains("area.filters", StringComparer.OrdinalIgnoreCase))
            {
                areaSection["Filters"] = BuildAreaFiltersSection(projectedArea);
            }
            if (sections.Contains("area.formulas", StringComparer.OrdinalIgnoreCase))
            {
                // Item1 of each MeasFrmlsDtFrmts tuple holds the formula. Formatting reads Item2
                // and Item3 of the same map.
                areaSection["Formulas"] = BuildAreaMeasureTupleSection(projectedArea, "Item1");
            }
            if (sections.Contains("area.formatting", StringComparer.OrdinalIgnoreCase))
            {
                areaSection["Formatting"] = BuildAreaFormattingSection(projectedArea);
            }
            if (sections.Contains("area.parameters", StringComparer.OrdinalIgnoreCase))
            {
                JToken parameters = projectedArea == null ? null : projectedArea.GetValue("ArParameters", StringComparison.OrdinalIgnoreCase);
                if (parameters != null) areaSection["Parameters"] = parameters.DeepClone();
            }
            if (sections.Contains("area.execution", StringComparer.OrdinalIgnoreCase))
            {
                JToken execution = projectedArea == null ? null : projectedArea.GetValue("ExecData", StringComparison.OrdinalIgnoreCase);
                if (execution != null) areaSection["Execution"] = execution.DeepClone();
            }
            // Measures need a non-blank ObjectId on the source object; otherwise the section is
            // silently left out.
            if (sections.Contains("area.measures", StringComparer.OrdinalIgnoreCase) &&
                source.Object != null &&
                !string.IsNullOrWhiteSpace(source.Object.ObjectId))
            {
                MShModelMeasuresPage measuresPage = operationHost.GetMeasures(
                    source.Object.ObjectId,
                    GetOptionalString(args, "query"),
                    GetOptionalInteger(args, "offset", 0),
                    Math.Min(200, Math.Max(1, GetOptionalInteger(args, "limit", 50))),
                    GetOptionalBoolean(args, "include_deleted", false));
                areaSection["Measures"] = JObject.FromObject(measuresPage);
            }

            // Enrichment runs after every section is built, so any dictionaryCode found anywhere
            // in areaSection, in any section, gets the identity fields.
            if (areaSection.HasValues)
            {
                EnrichAreaDictionaryIdentityFacts(areaSection);
                // Reuses a RelatedData object already on the result, so sections added earlier by
                // AddModelGetObjectRelatedSections are kept. Only the "area" key is replaced.
                JObject relatedDataProjection = result["RelatedData"] as JObject ?? new JObject();
                relatedDataProjection["area"] = areaSection;
                result["RelatedData"] = relatedDataProjection;
            }
        }

        /// <summary>
        /// Loads the compact model tree once and indexes it by ObjectId, then walks the token in
        /// place. A null operationHost or a failed snapshot gives an empty index, so nothing is
        /// enriched and nothing throws.
        /// </summary>
        private void EnrichAreaDictionaryIdentityFacts(JToken token)
        {
            if (token == null || operationHost == null)
            {
                return;
            }

            AICompactModelTreeSnapshot snapshot = null;
            try
            {
                snapshot = operationHost.GetCompactModelTreeSnapshot();
            }
            catch
            {
                // Read-only inspect metadata is best-effort; a missing tree must
                // not hide the primary area projection.
            }

            // Deleted objects and objects with a blank ObjectId are dropped. Ids that differ only
            // in case fall into one group, and the first object in snapshot order wins. This keeps
            // ToDictionary from throwing on duplicate keys.
            var byId = (snapshot == null
                    ? Enumerable.Empty<AICompactModelTreeObject>()
                    : snapshot.Objects ?? new List<AICompactModelTreeObject>())
                .Where(item =>
                    item != null &&
                    !item.IsDeleted &&
                    !string.IsNullOrWhiteSpace(item.ObjectId))
                .GroupBy(item => item.ObjectId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.First(),
                    StringComparer.OrdinalIgnoreCase);

            EnrichAreaDictionaryIdentityFactsRecursive(token, byId);
        }

        /// <summary>
        /// Depth-first walk over objects and arrays; other token kinds are ignored.
        /// </summary>
        private static void EnrichAreaDictionaryIdentityFactsRecursive(
            JToken token,
            IDictionary<string, AICompactModelTreeObject> byId)
        {
            if (token is JObject obj)
            {
                // The key is matched case-insensitively, so both the "dictionaryCode" items built
                // here and any "DicCode"-less source objects that use that name are looked up. A
                // code not in the index leaves the object unchanged.
                string dictionaryCode = Convert.ToString(
                    obj.GetValue("dictionaryCode", StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(dictionaryCode) &&
                    byId != null &&
                    byId.TryGetValue(dictionaryCode, out AICompactModelTreeObject knownObject) &&
                    knownObject != null)
                {
                    // Existing values under these snake_case keys are overwritten. Identity fields
                    // the tree object has as null are written as JSON nulls.
                    obj["object_id"] = knownObject.ObjectId;
                    obj["object_type"] = knownObject.ObjectType;
                    obj["name"] = knownObject.Name;
                    obj["full_name"] = knownObject.FullName;
                    obj["formula_ident"] = knownObject.FormulaIdent;
                }

                // The property list is copied before recursing. The values just added are
                // primitives, so recursing into them changes nothing.
                foreach (JProperty property in obj.Properties().ToList())
                {
                    EnrichAreaDictionaryIdentityFactsRecursive(property.Value, byId);
                }

                return;
            }

            if (token is JArray array)
            {
                foreach (JToken item in array)
                {
                    EnrichAreaDictionaryIdentityFactsRecursive(item, byId);
                }
            }
        }

        /// <summary>
        /// Copies whole related-data properties for non-area sections. Several section names map to
        /// the same property. For example, "worksheet.selection" and "action_group.selection" both
        /// copy "selection", and every mapping section copies "externalDataMapping". The result is
        /// assigned only if something was copied or RelatedData already existed.
        /// </summary>
        private static void AddModelGetObjectRelatedSections(
            JObject result,
            MShGnObjectInfo source,
            IList<string> sections)
        {
            if (result == null || source == null || sections == null)
            {
                return;
            }

            JObject relatedData = source.RelatedData;
            // When the result already has RelatedData, this is that same object, so the copies
            // land in place even before the assignment at the end.
            JObject projectedRelatedData = result["RelatedData"] as JObject ?? new JObject();
            if (sections.Contains("workbook.selection", StringComparer.OrdinalIgnoreCase) ||
                sections.Contains("worksheet.selection", StringComparer.OrdinalIgnoreCase) ||
                sections.Contains("action_group.selection", StringComparer.OrdinalIgnoreCase))
            {
                CopyJsonProperty(relatedData, projectedRelatedData, "selection");
            }
            if (sections.Contains("copy.profile", StringComparer.OrdinalIgnoreCase))
            {
                CopyJsonProperty(relatedData, projectedRelatedData, "copyProfile");
            }
            if (sections.Contains("report.configuration", StringComparer.OrdinalIgnoreCase))
            {
                CopyJsonProperty(relatedData, projectedRelatedData, "reportConfiguration");
            }
            if (sections.Any(IsExternalMappingSection))
            {
                CopyJsonProperty(relatedData, projectedRelatedData, "externalDataMapping");
            }
            if (projectedRelatedData.HasValues)
            {
                result["RelatedData"] = projectedRelatedData;
            }
        }

        /// <summary>
        /// True only for the eight listed names, compared case-insensitively. For example,
        /// "DB_IMPORT.mapping" matches, but "db_import" does not.
        /// </summary>
        private static bool IsExternalMappingSection(string section)
        {
            return string.Equals(section, "db_import.mapping", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(section, "db_export.mapping", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(section, "web_import.mapping", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(section, "web_export.mapping", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(section, "file_import.mapping", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(section, "file_export.mapping", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(section, "excel_import.mapping", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(section, "python_program.mapping", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Substring test ignoring case that returns false when either argument is blank. For
        /// example, ("Area.Summary", "summary") gives true, and ("", "x") gives false.
        /// </summary>
        private static bool ContainsIgnoreCaseForModelObjectSection(string value, string fragment)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   !string.IsNullOrWhiteSpace(fragment) &&
                   value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Finds the property ignoring case but writes it under propertyName's spelling. For
        /// example, a source "objcode" is copied as "ObjCode". Missing and JSON-null values are
        /// skipped, so the target never gets a null under that name from here.
        /// </summary>
        private static void CopyJsonProperty(JObject source, JObject target, string propertyName)
        {
            if (source == null || target == null || string.IsNullOrWhiteSpace(propertyName))
                return;

            JToken value = source.GetValue(propertyName, StringComparison.OrdinalIgnoreCase);
            if (value != null && value.Type != JTokenType.Null)
                target[propertyName] = value.DeepClone();
        }

        /// <summary>
        /// Returns a deep clone of the first object in dictionary[arrayName] whose objCode equals
        /// objectId, ignoring case. The ObjectId property is consulted only when objCode is absent
        /// altogether. Returns null for a blank id, a non-array property or no match.
        /// </summary>
        private static JObject FindDictionaryMemberByObjectId(
            JObject dictionary,
            string arrayName,
            string objectId)
        {
            if (dictionary == null || string.IsNullOrWhiteSpace(objectId))
                return null;

            JArray array = dictionary.GetValue(arrayName, StringComparison.OrdinalIgnoreCase) as JArray;
            if (array == null)
                return null;

            JObject member = array.OfType<JObject>().FirstOrDefault(item =>
                string.Equals(
                    Convert.ToString(item.GetValue("objCode", StringComparison.OrdinalIgnoreCase) ?? item.GetValue("ObjectId", StringComparison.OrdinalIgnoreCase)),
                    objectId,
                    StringComparison.OrdinalIgnoreCase));
            return member == null ? null : (JObject)member.DeepClone();
        }

        /// <summary>
        /// Accepts "Dictionaries" entries as plain strings, or as objects read for ValCode, then
        /// DicCode, then ObjectId. The first lookup that returns a non-null string wins. Blank
        /// codes are dropped, and the set ignores case, so "Reg" and "REG" count once. A missing
        /// array gives an empty set.
        /// </summary>
        private static HashSet<string> GetExplicitAreaDictionaryCodes(JObject area)
        {
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            JArray dictionaries = GetArrayValueIgnoreCase(area, "Dictionaries");
            if (dictionaries == null)
            {
                return codes;
            }

            foreach (JToken item in dictionaries)
            {
                string code = item.Type == JTokenType.String
                    ? Convert.ToString(item)
                    : GetStringValueIgnoreCase(item as JObject, "ValCode")
                      ?? GetStringValueIgnoreCase(item as JObject, "DicCode")
                      ?? GetStringValueIgnoreCase(item as JObject, "ObjectId");
                if (!string.IsNullOrWhiteSpace(code))
                {
                    codes.Add(code);
                }
            }

            return codes;
        }

        /// <summary>
        /// Any exception while reading the setting yields null. That turns off "service_measures"
        /// tagging, and the measures dictionary is then classed like any other code.
        /// </summary>
        private static string GetMeasuresDictionaryCodeForProjection()
        {
            try { return Properties.Settings.Default.MeasuresCode; }
            catch { return null; }
        }

        /// <summary>
        /// Adds is_explicit and dictionary_kind; blank codes get neither field. The measures code
        /// takes precedence over the explicit set. For example, with measuresCode "M" and explicit
        /// set {"M","R"}, "m" gives false/"service_measures", "R" gives true/"explicit", and "Q"
        /// gives false/"non_explicit_axis".
        /// </summary>
        private static void AddAreaDictionaryKindMetadata(
            JObject item,
            string dictionaryCode,
            HashSet<string> explicitCodes,
            string measuresCode)
        {
            if (item == null || string.IsNullOrWhiteSpace(dictionaryCode))
            {
                return;
            }

            bool isServiceMeasures = !string.IsNullOrWhiteSpace(measuresCode) &&
                                     string.Equals(dictionaryCode, measuresCode,
                                         StringComparison.OrdinalIgnoreCase);
            bool isExplicit = !isServiceMeasures &&
                              explicitCodes != null &&
                              explicitCodes.Contains(dictionaryCode);
            item["is_explicit"] = isExplicit;
            item["dictionary_kind"] = isServiceMeasures
                ? "service_measures"
                : isExplicit ? "explicit" : "non_explicit_axis";
        }

        /// <summary>
        /// Returns one flat array with AxisX entries first, then AxisY. Each entry carries its axis
        /// label and index, so the two axes can be told apart.
        /// </summary>
        private static JArray BuildAreaDictionarySection(
            JObject area,
            bool includeSelection,
            bool includeDisplayedFields,
            bool includeFormat)
        {
            var result = new JArray();
            AddAreaDictionaryAxisProjection(result, area, "AxisX", "horizontal", includeSelection, includeDisplayedFields, includeFormat);
            AddAreaDictionaryAxisProjection(result, area, "AxisY", "vertical", includeSelection, includeDisplayedFields, includeFormat);
            return result;
        }

        private static void AddAreaDictionaryAxisProjection(
            JArray result,
            JObject area,
            string axisName,
            string axisLabel,
            bool includeSelection,
            bool includeDisplayedFields,
            bool includeFormat)
        {
            // The explicit-code set and the measures setting are recomputed on each axis call, so
            // one section reads them twice.
            if (result == null || area == null) return;

            HashSet<string> explicitCodes = GetExplicitAreaDictionaryCodes(area);
            string measuresCode = GetMeasuresDictionaryCodeForProjection();
            JObject axis = GetObjectValueIgnoreCase(area, axisName);
            JArray dictionaries = GetArrayValueIgnoreCase(axis, "Dics");
            if (dictionaries == null) return;

            // position is the index in the raw Dics array, and non-object entries are skipped
            // without renumbering. For example, Dics [a, 5, b] yields positions 0 and 2.
            for (int position = 0; position < dictionaries.Count; position++)
            {
                JObject dictionary = dictionaries[position] as JObject;
                if (dictionary == null) continue;
                JObject selection = GetObjectValueIgnoreCase(dictionary, "Selection");
                var item = new JObject
                {
                    ["axis"] = axisLabel,
                    ["position"] = position
                };
                // Entries without a Selection are still emitted, with only axis and position, so
                // the entry count matches the object entries of Dics.
                if (selection != null)
                {
                    JToken dictionaryCode = selection.GetValue("DicCode", StringComparison.OrdinalIgnoreCase);
                    if (dictionaryCode != null)
                    {
                        item["dictionaryCode"] = dictionaryCode.DeepClone();
                        AddAreaDictionaryKindMetadata(
                            item,
                            Convert.ToString(dictionaryCode),
                            explicitCodes,
                            measuresCode);
                    }
                    JToken hierarchyCode = selection.GetValue("HierCode", StringComparison.OrdinalIgnoreCase);
                    if (hierarchyCode != null) item["hierarchyCode"] = hierarchyCode.DeepClone();
                    if (includeSelection) item["selection"] = selection.DeepClone();
                }

                JObject format = GetObjectValueIgnoreCase(dictionary, "DicFormat");
                // With DicFormat present but DicFields missing, displayedFields is an empty array.
                // With no DicFormat, the key is omitted.
                if (includeDisplayedFields && format != null)
                {
                    JToken displayedFields = format.GetValue("DicFields", StringComparison.OrdinalIgnoreCase);
                    item["displayedFields"] = displayedFields == null
                        ? new JArray()
                        : displayedFields.DeepClone();
                }
                if (includeFormat && format != null) item["format"] = format.DeepClone();
                result.Add(item);
            }
        }

        /// <summary>
        /// Only axes that exist appear, under "horizontal" and "vertical", so a missing AxisY
        /// leaves only the "horizontal" key.
        /// </summary>
        private static JObject BuildAreaAxesSection(JObject area)
        {
            var result = new JObject();
            AddAreaAxisSummary(result, area, "AxisX", "horizontal");
            AddAreaAxisSummary(result, area, "AxisY", "vertical");
            return result;
        }

        private static void AddAreaAxisSummary(JObject result, JObject area, string axisName, string outputName)
        {
            JObject axis = GetObjectValueIgnoreCase(area, axisName);
            if (result == null || axis == null) return;

            var projected = new JObject();
            CopyJsonProperty(axis, projected, "MeasInd");
            CopyJsonProperty(axis, projected, "ExtHeaders");
            projected["dictionaries"] = BuildAreaAxisDictionaryOrder(area, axis);
            result[outputName] = projected;
        }

        /// <summary>
        /// Unlike AddAreaDictionaryAxisProjection, every Dics entry yields an order item, including
        /// non-objects. Those get null codes and no kind fields, because
        /// AddAreaDictionaryKindMetadata returns early on a blank code.
        /// </summary>
        private static JArray BuildAreaAxisDictionaryOrder(JObject area, JObject axis)
        {
            var order = new JArray();
            HashSet<string> explicitCodes = GetExplicitAreaDictionaryCodes(area);
            string measuresCode = GetMeasuresDictionaryCodeForProjection();
            JArray dictionaries = GetArrayValueIgnoreCase(axis, "Dics");
            if (dictionaries == null) return order;
            for (int position = 0; position < dictionaries.Count; position++)
            {
                JObject dictionary = dictionaries[position] as JObject;
                JObject selection = GetObjectValueIgnoreCase(dictionary, "Selection");
                string dictionaryCode = selection == null ? null : Convert.ToString(selection.GetValue("DicCode", StringComparison.OrdinalIgnoreCase));
                var orderItem = new JObject
                {
                    ["position"] = position,
                    ["dictionaryCode"] = string.IsNullOrWhiteSpace(dictionaryCode)
                        ? JValue.CreateNull()
                        : new JValue(dictionaryCode),
                    ["hierarchyCode"] = selection == null
                        ? JValue.CreateNull()
                        : (selection.GetValue("HierCode", StringComparison.OrdinalIgnoreCase) ?? JValue.CreateNull()).DeepClone()
                };
                AddAreaDictionaryKindMetadata(
                    orderItem,
                    dictionaryCode,
                    explicitCodes,
                    measuresCode);
                order.Add(orderItem);
            }
            return order;
        }

        /// <summary>
        /// Both keys are always present, and each is null when its axis or FilterExpression is
        /// missing, so readers need not test for absence.
        /// </summary>
        private static JObject BuildAreaFiltersSection(JObject area)
        {
            var result = new JObject();
            JObject axisX = GetObjectValueIgnoreCase(area, "AxisX");
            JObject axisY = GetObjectValueIgnoreCase(area, "AxisY");
            JToken horizontal = axisX == null ? null : axisX.GetValue("FilterExpression", StringComparison.OrdinalIgnoreCase);
            JToken vertical = axisY == null ? null : axisY.GetValue("FilterExpression", StringComparison.OrdinalIgnoreCase);
            result["horizontal"] = horizontal == null ? JValue.CreateNull() : horizontal.DeepClone();
            result["vertical"] = vertical == null ? JValue.CreateNull() : vertical.DeepClone();
            return result;
        }

        /// <summary>
        /// MeasFrmlsDtFrmts maps a name to a tuple object, and this picks one ItemN from each. For
        /// example, {"m1":{"Item1":"=a","Item2":"0.0"}} with "Item1" gives {"m1":"=a"}. Non-object
        /// tuples and tuples lacking the item are skipped.
        /// </summary>
        private static JToken BuildAreaMeasureTupleSection(JObject area, string tupleProperty)
        {
            JToken tuples = area == null ? null : area.GetValue("MeasFrmlsDtFrmts", StringComparison.OrdinalIgnoreCase);
            // A map that is not an object is returned cloned as it stands, and a missing one
            // becomes an empty object, so callers always get a token.
            if (!(tuples is JObject map)) return tuples == null ? new JObject() : tuples.DeepClone();

            var projected = new JObject();
            foreach (JProperty property in map.Properties())
            {
                if (!(property.Value is JObject tuple)) continue;
                JToken value = tuple.GetValue(tupleProperty, StringComparison.OrdinalIgnoreCase);
                if (value != null) projected[property.Name] = value.DeepClone();
            }
            return projected;
        }

        /// <summary>
        /// Gathers everything format-related: area parameters, axis rules, per-dictionary DicFormat
        /// (includeFormat only), and tuple items 2 and 3. A null area gives an empty object.
        /// </summary>
        private static JObject BuildAreaFormattingSection(JObject area)
        {
            var result = new JObject();
            if (area == null) return result;

            CopyJsonProperty(area, result, "ArParameters");
            CopyJsonProperty(area, result, "AxisFormatRules");
            result["dictionaries"] = BuildAreaDictionarySection(area, false, false, true);
            result["measureDataFormats"] = BuildAreaMeasureTupleSection(area, "Item2");
            result["measureHeaderLevels"] = BuildAreaMeasureTupleSection(area, "Item3");
            return result;
        }

        /// <summary>
        /// Resolves the parent first, then lists its children by the resolved ObjectId, so callers
        /// may pass any identifier GetObject accepts. The response echoes both the id as given and
        /// the runtime id.
        /// </summary>
        private object GetChildrenFromTool(JObject args)
        {
            string parentId = GetRequiredString(args, "parent_object_id");
            MShGnObjectInfo parentInfo = operationHost.GetObject(parentId, false, false, false, false, 1, false);
            if (parentInfo == null || parentInfo.Object == null)
            {
                // A failed lookup is returned as a result object with success false and error
                // "parent_not_found", not as an exception.
                return new { success = false, error = "parent_not_found", message = "Parent с physical code/FormulaIdent '" + parentId + "' не найден." };
            }

            string resolvedParentId = parentInfo.Object.ObjectId;
            // The limit defaults to 100 and is passed through unclamped; object_types and
            // include_deleted go straight to operationHost.
            var children = operationHost.GetChildren(
                resolvedParentId,
                GetIntegerArray(args, "object_types"),
                GetOptionalBoolean(args, "include_deleted", false),
                GetOptionalInteger(args, "limit", 100));

            return new
            {
                success = true,
                parent_object_id = parentId,
                parent_runtime_id = resolvedParentId,
                count = children.Count,
                children = children
            };
        }

        private object GetDictionaryValuesFromTool(JObject args)
        {
            string dictionaryCode = GetRequiredString(args, "dictionary_code");
            // Defaults are offset 0 and limit 50, with load_if_needed true, so the host may load
            // the dictionary before reading.
            MShDictionaryValuesPage page = operationHost.GetDictionaryValues(
                dictionaryCode,
                GetStringArray(args, "value_codes"),
                GetOptionalString(args, "query"),
                GetOptionalInteger(args, "offset", 0),
                GetOptionalInteger(args, "limit", 50),
                GetOptionalBoolean(args, "include_deleted", false),
                GetOptionalBoolean(args, "load_if_needed", true));

            // Errors travel inside the page, not as exceptions. A non-blank Error marks failure,
            // but the page is still returned for its details.
            if (!string.IsNullOrWhiteSpace(page.Error))
            {
                return new { success = false, error = "dictionary_read_failed", message = page.Error, page = page };
            }

            return new { success = true, page = page };
        }

        private object GetMeasuresFromTool(JObject args)
        {
            // area_code takes precedence; area_identifier is read only when area_code is blank. If
            // both are blank, the blank value is passed on to the host as it stands.
            string areaCode = GetOptionalString(args, "area_code");
            if (string.IsNullOrWhiteSpace(areaCode))
            {
                areaCode = GetOptionalString(args, "area_identifier");
            }

            // Defaults here are offset 0 and limit 100, with no clamp, unlike the 1..200 range
            // used for the area.measures section.
            MShModelMeasuresPage page = operationHost.GetMeasures(
                areaCode,
                GetOptionalString(args, "query"),
                GetOptionalInteger(args, "offset", 0),
                GetOptionalInteger(args, "limit", 100),
                GetOptionalBoolean(args, "include_deleted", false));

            if (!string.IsNullOrWhiteSpace(page.Error))
            {
                return new { success = false, error = "measures_read_failed", message = page.Error, page = page };
            }

            return new { success = true, page = page };
        }
    }
}
