/*
 * Repairs a JSON project description in place and records every change as a path-prefixed notice
 * through AddNormalizationNotice. The repairs rewrite parent reference fields on nested objects
 * from their actual containment, rebuild each project dictionary's "selections" list from the
 * selection entries that point at it, empty the values of SystemDictionary targets, fill a missing
 * axis position when only one slot fits, and attach a lone unbound materializer to a lone
 * uncovered requirement. Separately, per plan-and-stage keys in instance dictionaries count how
 * often the same formal validation failure repeats, and clear the technical-failure counters after
 * a successful tool response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Normalizes mutually redundant structural reference fields without touching a single formula.
        /// When the nested object is contained by its parent, parent_design_id is the single
        /// typed source of truth and parent_object_id is rebuilt from the parent object_id.
        /// </summary>
        private static void NormalizeDesignStructuralParents(
            JObject project,
            IList<String> notices,
            String rootPath)
        {
            // A null project yields no changes and no notices.
            if (project == null) return;

            // Copies the container's design_id and string object_id into the child's
            // parent_design_id and parent_object_id. A parent without a non-blank design_id gives
            // no reference to copy, so the child is left as it is.
            Action<JObject, JObject, String> normalize = delegate(JObject node, JObject parent, String path)
            {
                if (node == null || parent == null) return;
                var expectedParentDesignId = parent.Value<String>("design_id");
                if (String.IsNullOrWhiteSpace(expectedParentDesignId)) return;

                // Only a JSON string counts as the parent's object id; a number or other token
                // type is treated as absent, so the child then gets an explicit null.
                var parentObjectToken = parent["object_id"];
                var expectedParentObjectId = parentObjectToken != null && parentObjectToken.Type == JTokenType.String
                    ? parentObjectToken.Value<String>() : null;
                var currentParentDesignId = node.Value<String>("parent_design_id");
                var currentParentObjectToken = node["parent_object_id"];
                var currentParentObjectId = currentParentObjectToken != null && currentParentObjectToken.Type == JTokenType.String
                    ? currentParentObjectToken.Value<String>() : null;
                // When the parent has no object id, the child matches only if parent_object_id is
                // missing or JSON null; an empty string there still triggers a rewrite to null.
                // Otherwise the ids are compared without regard to case.
                var parentObjectIdMatches = String.IsNullOrWhiteSpace(expectedParentObjectId)
                    ? currentParentObjectToken == null || currentParentObjectToken.Type == JTokenType.Null
                    : String.Equals(currentParentObjectId, expectedParentObjectId, StringComparison.OrdinalIgnoreCase);
                // Returning here when both fields already agree is what keeps a second pass from
                // producing new notices, because the writes below always leave both fields
                // matching.
                if (String.Equals(currentParentDesignId, expectedParentDesignId, StringComparison.OrdinalIgnoreCase)
                    && parentObjectIdMatches)
                    return;

                // Both fields are rewritten even when only one was wrong, and the node gets a
                // single notice for that.
                node["parent_design_id"] = expectedParentDesignId;
                node["parent_object_id"] = String.IsNullOrWhiteSpace(expectedParentObjectId)
                    ? JValue.CreateNull()
                    : new JValue(expectedParentObjectId);
                AddNormalizationNotice(notices, path + ": structural parent refs restored from typed containment.");
            };

            // A missing or non-array "workbooks" is treated as empty, and the same fallback is
            // used for every child array below.
            var workbooks = project["workbooks"] as JArray ?? new JArray();
            // Collects every worksheet object across all workbooks, which the area loop later uses
            // as the candidate parents for areas.
            var workbookObjects = new List<JObject>();
            for (int w = 0; w < workbooks.Count; w++)
            {
                var workbook = workbooks[w] as JObject;
                if (workbook == null) continue;
                var sheets = workbook["worksheets"] as JArray ?? new JArray();
                for (int s = 0; s < sheets.Count; s++)
                {
                    var sheet = sheets[s] as JObject;
                    // A null sheet is passed through on purpose, because the delegate ignores it.
                    normalize(sheet, workbook, rootPath + "/workbooks/" + w.ToString() + "/worksheets/" + s.ToString());
                    if (sheet != null) workbookObjects.Add(sheet);
                }

                // Selection applications at workbook level take the workbook itself as their
                // parent.
                var workbookSelections = workbook["selection_applications"] as JArray
                    ?? new JArray();
                for (int si = 0; si < workbookSelections.Count; si++)
                    normalize(
                        workbookSelections[si] as JObject,
                        workbook,
                        rootPath + "/workbooks/" + w.ToString()
                        + "/selection_applications/" + si.ToString());

                // Sheet-level selection applications take their sheet as parent, so their paths
                // nest under the worksheet index.
                for (int s = 0; s < sheets.Count; s++)
                {
                    var sheet = sheets[s] as JObject;
                    if (sheet == null) continue;
                    var sheetSelections = sheet["selection_applications"] as JArray
                        ?? new JArray();
                    for (int si = 0; si < sheetSelections.Count; si++)
                        normalize(
                            sheetSelections[si] as JObject,
                            sheet,
                            rootPath + "/workbooks/" + w.ToString()
                            + "/worksheets/" + s.ToString()
                            + "/selection_applications/" + si.ToString());
                }
            }

            // Each project dictionary is the parent of the entries in its attributes, hierarchies,
            // values and saved_selections arrays.
            var dictionaries = project["dictionaries"] as JArray ?? new JArray();
            for (int d = 0; d < dictionaries.Count; d++)
            {
                var dictionary = dictionaries[d] as JObject;
                if (dictionary == null) continue;
                foreach (var childKey in new[] { "attributes", "hierarchies", "values", "saved_selections" })
                {
                    var children = dictionary[childKey] as JArray ?? new JArray();
                    for (int c = 0; c < children.Count; c++)
                        normalize(children[c] as JObject,
                            dictionary,
                            rootPath + "/dictionaries/" + d.ToString() + "/" + childKey + "/" + c.ToString());
                }
            }

            var areas = project["areas"] as JArray ?? new JArray();
            for (int a = 0; a < areas.Count; a++)
            {
                var area = areas[a] as JObject;
                if (area == null) continue;
                // The area's parent is the worksheet whose design_id equals its parent_design_id,
                // ignoring case. With no parent_design_id, the single worksheet in the whole
                // project is used if there is exactly one. If the id names no worksheet, the
                // area's own references are left untouched, but its children are still processed.
                var areaParentDesignId = area.Value<String>("parent_design_id");
                JObject areaParent = null;
                if (!String.IsNullOrWhiteSpace(areaParentDesignId))
                    areaParent = workbookObjects.FirstOrDefault(item =>
                        item != null && String.Equals(item.Value<String>("design_id"), areaParentDesignId, StringComparison.OrdinalIgnoreCase));
                else if (workbookObjects.Count == 1)
                    areaParent = workbookObjects[0];
                if (areaParent != null)
                    normalize(area, areaParent, rootPath + "/areas/" + a.ToString());

                // The area is the parent of each entry in these four arrays, including its
                // dictionaries, which are processed again below as parents of their own children.
                foreach (var childKey in new[] { "dictionaries", "measures", "formulas", "formatting" })
                {
                    var children = area[childKey] as JArray ?? new JArray();
                    for (int c = 0; c < children.Count; c++)
                        normalize(children[c] as JObject,
                            area,
                            rootPath + "/areas/" + a.ToString() + "/" + childKey + "/" + c.ToString());
                }

                // measures_displayed_fields is a single object, not an array; when it is absent,
                // the cast yields null and the delegate does nothing.
                var displayedFields = area["measures_displayed_fields"] as JObject;
                normalize(displayedFields,
                    area,
                    rootPath + "/areas/" + a.ToString() + "/measures_displayed_fields");

                // Each area dictionary is the parent of its displayed_fields object and of its
                // selection_applications and filters entries.
                var areaDictionaries = area["dictionaries"] as JArray ?? new JArray();
                for (int d = 0; d < areaDictionaries.Count; d++)
                {
                    var dictionary = areaDictionaries[d] as JObject;
                    if (dictionary == null) continue;
                    normalize(dictionary["displayed_fields"] as JObject,
                        dictionary,
                        rootPath + "/areas/" + a.ToString() + "/dictionaries/" + d.ToString() + "/displayed_fields");
                    foreach (var childKey in new[] { "selection_applications", "filters" })
                    {
                        var children = dictionary[childKey] as JArray ?? new JArray();
                        for (int c = 0; c < children.Count; c++)
                            normalize(children[c] as JObject,
                                dictionary,
                                rootPath + "/areas/" + a.ToString() + "/dictionaries/" + d.ToString() + "/" + childKey + "/" + c.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes an existing dictionary's direct-use union from typed
        /// selection-application ownership.
        /// </summary>
        private static void RecomputeDesignDictionarySelectionUnions(
            JObject project,
            IList<String> notices,
            String rootPath)
        {
            // A null project yields no changes and no notices.
            if (project == null) return;

            // Only project-level dictionaries get a bucket, keyed by their trimmed design_id and
            // compared without regard to case. Two dictionaries whose ids differ only in case or
            // spacing share one list and end up with identical selections.
            var union = new Dictionary<String, List<String>>(StringComparer.OrdinalIgnoreCase);
            foreach (var dictionary in ((project["dictionaries"] as JArray ?? new JArray())
                .OfType<JObject>()))
            {
                var id = dictionary.Value<String>("design_id");
                if (!String.IsNullOrWhiteSpace(id) && !union.ContainsKey(id.Trim()))
                    union[id.Trim()] = new List<String>();
            }

            // Each selection names its dictionary through dictionary_design_id, or falls back to
            // the owner's dictionary id. Selections without a selection id, or aimed at a
            // dictionary with no bucket, are dropped. Ids are trimmed and kept in first-seen order
            // without case-insensitive duplicates.
            Action<String, JArray> addConsumer = delegate(
                String ownerDictionaryId,
                JArray selections)
            {
                if (selections == null) return;
                foreach (var selection in selections.OfType<JObject>())
                {
                    var dictionaryId = selection.Value<String>("dictionary_design_id");
                    if (String.IsNullOrWhiteSpace(dictionaryId))
                        dictionaryId = ownerDictionaryId;
                    var selectionId = selection.Value<String>("selection_design_id");
                    List<String> consumers;
                    if (String.IsNullOrWhiteSpace(dictionaryId)
                        || String.IsNullOrWhiteSpace(selectionId)
                        || !union.TryGetValue(dictionaryId.Trim(), out consumers))
                        continue;
                    if (!consumers.Contains(selectionId.Trim(), StringComparer.OrdinalIgnoreCase))
                        consumers.Add(selectionId.Trim());
                }
            };

            // Workbook and worksheet "selections" use that object's dictionary_design_id as the
            // fallback owner.
            foreach (var workbook in (project["workbooks"] as JArray ?? new JArray())
                .OfType<JObject>())
            {
                addConsumer(workbook.Value<String>("dictionary_design_id"),
                    workbook["selections"] as JArray);
                foreach (var sheet in (workbook["worksheets"] as JArray ?? new JArray())
                    .OfType<JObject>())
                    addConsumer(sheet.Value<String>("dictionary_design_id"),
                        sheet["selections"] as JArray);
            }

            foreach (var area in (project["areas"] as JArray ?? new JArray())
                .OfType<JObject>())
            {
                foreach (var dictionary in (area["dictionaries"] as JArray
                    ?? new JArray()).OfType<JObject>())
                    addConsumer(dictionary.Value<String>("dictionary_design_id"),
                        dictionary["selections"] as JArray);
                // Formula selections have no owner, so they count only when they carry their own
                // dictionary_design_id.
                foreach (var formula in (area["formulas"] as JArray ?? new JArray())
                    .OfType<JObject>())
                    addConsumer(null, formula["selections"] as JArray);
            }

            var projectDictionaries = project["dictionaries"] as JArray ?? new JArray();
            int d = 0;
            foreach (var dictionary in projectDictionaries.OfType<JObject>())
            {
                var dictionaryId = dictionary.Value<String>("design_id");
                List<String> consumers;
                if (!String.IsNullOrWhiteSpace(dictionaryId)
                    && union.TryGetValue(dictionaryId.Trim(), out consumers))
                {
                    // The expected list follows the discovery order: workbooks with their
                    // worksheets, then area dictionaries, then formulas. DeepEquals is
                    // order-sensitive, so an existing ["S2","S1"] is rewritten when consumers were
                    // found as S1 then S2. A dictionary with no consumers gets an empty array,
                    // which is also written when "selections" was absent.
                    var expected = new JArray(consumers);
                    if (!JToken.DeepEquals(dictionary["selections"], expected))
                    {
                        dictionary["selections"] = expected;
                        AddNormalizationNotice(
                            notices,
                            rootPath + "/dictionaries/" + d.ToString()
                            + "/selections: mechanical union recomputed from consumers.");
                    }
                }
                d++;
            }
        }

        private static void RemoveSystemDictionaryCompletionValues(
            JObject completedProject,
            IList<String> notices)
        {
            // A null project yields no changes and no notices.
            if (completedProject == null) return;
            var dictionaries = completedProject["dictionaries"] as JArray ?? new JArray();
            for (int i = 0; i < dictionaries.Count; i++)
            {
                var dictionary = dictionaries[i] as JObject;
                // Only dictionaries whose target_kind equals "SystemDictionary", ignoring case,
                // are affected.
                if (dictionary == null || !String.Equals(
                    dictionary.Value<String>("target_kind"), "SystemDictionary",
                    StringComparison.OrdinalIgnoreCase)) continue;
                var values = dictionary["values"] as JArray;
                // A missing, non-array or already empty values field is left alone, so no notice
                // is raised for it.
                if (values == null || values.Count == 0) continue;
                dictionary["values"] = new JArray();
                AddNormalizationNotice(
                    notices,
                    "/completed_project/dictionaries/" + i.ToString()
                    + "/values: SystemDictionary completion values removed; system values are factual read-only context.");
            }
        }

        private static void NormalizeUniqueAreaDictionaryPositions(
            JObject completedProject,
            IList<String> notices)
        {
            // A null project yields no changes and no notices.
            if (completedProject == null) return;
            var areas = completedProject["areas"] as JArray ?? new JArray();
            for (int areaIndex = 0; areaIndex < areas.Count; areaIndex++)
            {
                var area = areas[areaIndex] as JObject;
                if (area == null) continue;
                var dictionaries = area["dictionaries"] as JArray ?? new JArray();
                // Horizontal and vertical axes are handled separately; dictionaries with any other
                // axis value are never touched.
                foreach (var axis in new[] { "horizontal", "vertical" })
                {
                    var axisItems = dictionaries.OfType<JObject>()
                        .Where(item => String.Equals(
                            item.Value<String>("axis"), axis,
                            StringComparison.OrdinalIgnoreCase)).ToList();
                    if (axisItems.Count == 0) continue;
                    // A position counts as missing when the key is absent or holds JSON null. Any
                    // other value, even a string, counts as set.
                    var missing = axisItems.Where(item => item["position"] == null
                        || item["position"].Type == JTokenType.Null).ToList();
                    if (missing.Count == 0) continue;
                    int? inferred = null;
                    // A sole dictionary on the axis with no position can only be at 0.
                    if (axisItems.Count == 1 && missing.Count == 1) inferred = 0;
                    else if (missing.Count == 1)
                    {
                        var occupied = new HashSet<int>();
                        bool explicitConflictFree = true;
                        foreach (var candidate in axisItems.Where(item => !missing.Contains(item)))
                        {
                            var existing = candidate["position"];
                            // Every other item must hold a JSON integer in the range [0, count)
                            // that no other item uses; otherwise the axis is left unchanged. For
                            // example, with three items at 0, 5 and missing, 5 is out of range, so
                            // nothing is set.
                            if (existing == null || existing.Type != JTokenType.Integer)
                            {
                                explicitConflictFree = false;
                                break;
                            }
                            int value = existing.Value<int>();
                            if (value < 0 || value >= axisItems.Count || !occupied.Add(value))
                            {
                                explicitConflictFree = false;
                                break;
                            }
                        }
                        if (explicitConflictFree)
                        {
                            // Once the n-1 explicit positions are distinct and in range, exactly
                            // one slot in 0..n-1 stays free. For example, positions 0 and 2 among
                            // three items leave [1], so the missing item gets 1.
                            var free = Enumerable.Range(0, axisItems.Count)
                                .Where(value => !occupied.Contains(value)).ToList();
                            if (free.Count == 1) inferred = free[0];
                        }
                    }
                    if (!inferred.HasValue) continue;
                    var selected = missing[0];
                    selected["position"] = inferred.Value;
                    // The notice path uses the item's index in the area's full dictionaries array,
                    // not its index within the axis subset.
                    int dictionaryIndex = dictionaries.IndexOf(selected);
                    AddNormalizationNotice(
                        notices,
                        "/completed_project/areas/" + areaIndex.ToString()
                        + "/dictionaries/" + dictionaryIndex.ToString()
                        + "/position: unique mechanical position="
                        + inferred.Value.ToString() + " inferred for axis '" + axis + "'.");
                }
            }
        }

        private static void BindUniqueDesignRequirementReferences(
            JObject completedProject,
            IList<String> notices)
        {
            // A null project yields no changes and no notices.
            if (completedProject == null) return;
            foreach (var dictionary in (completedProject["dictionaries"] as JArray
                ?? new JArray()).OfType<JObject>())
            {
                // Each requirements array is paired with the array of objects that materialize it,
                // and the family label prefixes the notice. A pair with either side missing is
                // skipped by the helper.
                BindUniqueRequirementPair(
                    dictionary["attribute_requirements"] as JArray,
                    dictionary["attributes"] as JArray,
                    notices,
                    "Dictionary.Attribute");
                BindUniqueRequirementPair(
                    dictionary["hierarchy_requirements"] as JArray,
                    dictionary["hierarchies"] as JArray,
                    notices,
                    "Dictionary.Hierarchy");
                BindUniqueRequirementPair(
                    dictionary["value_requirements"] as JArray,
                    dictionary["values"] as JArray,
                    notices,
                    "Dictionary.Values");
            }

            foreach (var area in (completedProject["areas"] as JArray ?? new JArray())
                .OfType<JObject>())
            {
                // Filter requirements are checked for each dictionary inside an area, not at
                // project level.
                foreach (var dictionary in (area["dictionaries"] as JArray
                    ?? new JArray()).OfType<JObject>())
                    BindUniqueRequirementPair(
                        dictionary["filter_requirements"] as JArray,
                        dictionary["filters"] as JArray,
                        notices,
                        "Area.Axis.Filters");
            }
        }

        private static void BindUniqueRequirementPair(
            JArray requirements,
            JArray materializers,
            IList<String> notices,
            String family)
        {
            if (requirements == null || materializers == null) return;
            // "covered" gathers every requirement id already referenced by some materializer.
            // "unbound" holds materializers whose requirement_design_ids list is absent or has
            // only blank entries; such entries are overwritten if binding happens.
            var covered = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            var unbound = new List<JObject>();
            foreach (var materializer in materializers.OfType<JObject>())
            {
                var refs = materializer["requirement_design_ids"] as JArray;
                var refIds = ((refs ?? new JArray()).Values<String>())
                    .Where(value => !String.IsNullOrWhiteSpace(value))
                    .Select(value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (refIds.Count == 0) unbound.Add(materializer);
                foreach (var id in refIds) covered.Add(id);
            }
            // Requirement ids that are blank are ignored. The rest are trimmed and deduplicated
            // without regard to case, and only those no materializer references remain.
            var uncovered = requirements.OfType<JObject>()
                .Select(item => item.Value<String>("requirement_design_id"))
                .Where(value => !String.IsNullOrWhiteSpace(value)
                    && !covered.Contains(value.Trim()))
                .Select(value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The binding is done only when exactly one materializer and one requirement are left.
            // For example, requirements R1 and R2 with a single materializer citing R1 and another
            // citing nothing bind R2 to the latter; two unbound materializers bind nothing.
            if (unbound.Count != 1 || uncovered.Count != 1) return;
            unbound[0]["requirement_design_ids"] = new JArray(uncovered[0]);
            AddNormalizationNotice(
                notices,
                family + ": единственный compatible requirement_design_id='"
                + uncovered[0] + "' связан Runtime механически.");
        }

        private static String BuildDesignValidationNoProgressSignature(
            String stageId,
            AIValidationIssue issue)
        {
            // The signature joins the stage id, issue code, location and expected value with "|",
            // treating nulls as empty and preferring JsonPointer over Field. A null issue gets a
            // fixed marker instead of the issue fields.
            if (issue == null) return (stageId ?? String.Empty) + "|<null-issue>";
            return (stageId ?? String.Empty) + "|"
                + (issue.Code ?? String.Empty) + "|"
                + (issue.JsonPointer ?? issue.Field ?? String.Empty) + "|"
                + (issue.Expected ?? String.Empty);
        }

        private int RegisterFormalValidationFailure(
            AIExecutionPlan plan,
            AIExecutionStageState stage,
            IEnumerable<String> messages)
        {
            // Plans that are not high-level, or a null plan or stage, always report 1 and leave
            // the stored state unchanged.
            if (plan == null || stage == null || !plan.IsHighLevelTask) return 1;
            var key = plan.Id + "|" + stage.StageId;
            // The messages are normalized so that the same set of messages produces the same
            // signature. Blank messages are dropped, whitespace runs collapse to one space, and
            // the results are sorted without regard to case before being joined with "||".
            var normalized = String.Join("||", (messages ?? Enumerable.Empty<String>())
                .Where(value => !String.IsNullOrWhiteSpace(value))
                .Select(value => System.Text.RegularExpressions.Regex
                    .Replace(value, @"\s+", " ").Trim())
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
            // Long signatures are cut to 8000 characters, so failures that differ only after that
            // point count as repeats.
            if (normalized.Length > 8000) normalized = normalized.Substring(0, 8000);
            int repeats;
            string previous;
            // The comparison is ordinal, so messages differing only in letter case count as a new
            // failure. Identical consecutive signatures give 1, 2, 3 and so on, and a stored
            // signature without a stored count continues at 2. Any different signature resets the
            // count to 1. An empty message list also yields a signature, so repeated empty lists
            // count up too.
            if (lastFormalValidationSignatureByStage.TryGetValue(key, out previous)
                && String.Equals(previous, normalized, StringComparison.Ordinal))
                repeats = repeatedFormalValidationCountByStage.ContainsKey(key)
                    ? repeatedFormalValidationCountByStage[key] + 1 : 2;
            else
                repeats = 1;
            // The signature and the count are always stored together under the same plan-and-stage
            // key.
            lastFormalValidationSignatureByStage[key] = normalized;
            repeatedFormalValidationCountByStage[key] = repeats;
            return repeats;
        }

        private void ClearFormalValidationFailure(AIExecutionPlan plan, AIExecutionStageState stage)
        {
            // Unlike registration, clearing does not check IsHighLevelTask, so it removes the
            // entries for any plan.
            if (plan == null || stage == null) return;
            var key = plan.Id + "|" + stage.StageId;
            lastFormalValidationSignatureByStage.Remove(key);
            repeatedFormalValidationCountByStage.Remove(key);
        }

        private void RegisterHighLevelToolProgress(object response)
        {
            // A non-JObject response is converted with JObject.FromObject; if that throws, the
            // response is ignored without any error.
            JObject parsed = response as JObject;
            if (parsed == null && response != null)
            {
                try { parsed = JObject.FromObject(response); }
                catch { return; }
            }
            // The counters are reset only when ReadInternalBooleanStrict returns true for a
            // "success" property, found without regard to case, with false given as its default.
            if (parsed == null
                || !ReadInternalBooleanStrict(
                    parsed.GetValue("success", StringComparison.OrdinalIgnoreCase),
                    "tool_progress.success",
                    false))
                return;

            // The active plan and current stage are read inside planSync, together with the
            // removal of the technical-failure entries. Formal validation counters are not touched
            // here.
            lock (planSync)
            {
                var plan = GetActivePlanUnsafe();
                var stage = GetCurrentStageUnsafe(plan);
                if (plan == null || !plan.IsHighLevelTask || stage == null) return;
                var key = plan.Id + "|" + stage.StageId;
                lastTechnicalFailureSignatureByStage.Remove(key);
                repeatedTechnicalFailureCountByStage.Remove(key);
            }
        }
    }
}
