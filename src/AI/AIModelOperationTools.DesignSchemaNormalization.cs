/*
 * Normalizes the arguments of the "model_complete_stage" tool for a high-level design plan before
 * they are checked against a schema. The entry method picks the core or completed project object
 * by the current stage id and walks it against a JSON schema. That walk fixes property-name case,
 * blank nullable strings, defaults, enum spelling, duplicate set items and unknown properties in
 * place. For the completion stage it first rebuilds the project from the stored approved core,
 * taking from the candidate only the fields the core schema lacks. Every change adds a text
 * notice, and notices are stored per plan and stage so the consume method can hand them out once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Acts only for this tool name with non-null args, and only when the active plan is a
        /// high-level task with a current stage. Otherwise args are left untouched. Changes are
        /// made to args in place.
        /// </summary>
        private void NormalizeDesignModelCompleteStageArgumentsBeforeSchema(string toolName, JObject args)
        {
            if (!string.Equals(toolName, "model_complete_stage", StringComparison.OrdinalIgnoreCase) || args == null) return;
            // The active plan, its current stage and the pending notice dictionary are all read
            // and written inside this one lock.
            lock (planSync)
            {
                var plan = GetActivePlanUnsafe();
                var stage = GetCurrentStageUnsafe(plan);
                if (plan == null || !plan.IsHighLevelTask || stage == null) return;
                var notices = new List<string>();
                // Stage ids are compared case-insensitively. A stage other than these two collects
                // no notices and leaves args unchanged.
                var isCoreStage = string.Equals(stage.StageId, "task_definition", StringComparison.OrdinalIgnoreCase);
                var isCompletionStage = string.Equals(stage.StageId, "design_completion", StringComparison.OrdinalIgnoreCase);
                if (isCoreStage)
                {
                    // A missing core_project, or one that is not a JSON object, is skipped without
                    // any notice.
                    if (args["core_project"] is JObject coreProject)
                    {
                        var schema = JObject.FromObject(CreateDesignCoreProjectSchema());
                        NormalizeDesignJsonBySchema(coreProject, schema, "/core_project", notices);
                        NormalizeDesignStructuralParents(coreProject, notices, "/core_project");
                        RecomputeDesignDictionarySelectionUnions(coreProject, notices, "/core_project");
                    }
                }
                else if (isCompletionStage)
                {
                    if (args["completed_project"] is JObject completedProject)
                    {
                        var schema = JObject.FromObject(CreateDesignCompletedProjectSchema());
                        // This first pass makes candidate names and values canonical before the
                        // merge copies them. The second pass after the rebuild normalizes the
                        // combined object, because that object comes from the stored core plus
                        // accepted candidate fields.
                        NormalizeDesignJsonBySchema(completedProject, schema, "/completed_project", notices);
                        if (plan.DesignCoreProject != null)
                        {
                            // When an approved core exists, args receives a new object. After
                            // this, the earlier completedProject reference is no longer the value
                            // that is passed on.
                            var rebuilt = BuildCompletedProjectFromApprovedCore(plan.DesignCoreProject, completedProject, notices);
                            args["completed_project"] = rebuilt;
                            completedProject = rebuilt;
                        }
                        NormalizeDesignJsonBySchema(completedProject, schema, "/completed_project", notices);
                        NormalizeDesignStructuralParents(completedProject, notices, "/completed_project");
                        RecomputeDesignDictionarySelectionUnions(completedProject, notices, "/completed_project");
                        // The remaining passes run in this order on the rebuilt object, and all of
                        // them append to the same notice list.
                        RemoveSystemDictionaryCompletionValues(completedProject, notices);
                        NormalizeUniqueAreaDictionaryPositions(completedProject, notices);
                        BindUniqueDesignRequirementReferences(completedProject, notices);
                    }
                }
                // Notices are merged case-insensitively into one bucket per "planId|stageId" key,
                // and blank notices are dropped. Repeated calls in the same stage therefore add
                // only new notices. For example, plan 7 in stage task_definition uses the key
                // "7|task_definition".
                if (notices.Count > 0)
                {
                    var key = plan.Id + "|" + stage.StageId;
                    if (!pendingDesignNormalizationNoticesByStage.TryGetValue(key, out var bucket))
                    {
                        bucket = new List<string>();
                        pendingDesignNormalizationNoticesByStage[key] = bucket;
                    }
                    foreach (var notice in notices.Where(value => !string.IsNullOrWhiteSpace(value)))
                    {
                        if (!bucket.Contains(notice, StringComparer.OrdinalIgnoreCase)) bucket.Add(notice);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the bucket for this plan and stage pair and returns a copy of it. A second call
        /// returns an empty list until new notices are recorded under the same key.
        /// </summary>
        private List<string> ConsumePendingDesignNormalizationNotices(AIExecutionPlan plan, AIExecutionStageState stage)
        {
            if (plan == null || stage == null) return new List<string>();
            var key = plan.Id + "|" + stage.StageId;
            if (!pendingDesignNormalizationNoticesByStage.TryGetValue(key, out var notices)) return new List<string>();
            pendingDesignNormalizationNoticesByStage.Remove(key);
            return notices == null ? new List<string>() : notices.ToList();
        }

        /// <summary>
        /// Recursive, in-place normalizer that walks value alongside schema. The path is a
        /// JSON-Pointer-style location used only in notice text. Replacements go through the parent
        /// JProperty, and value is re-pointed to the new token so later steps see it.
        /// </summary>
        private static void NormalizeDesignJsonBySchema(JToken value, JObject schema, string path, IList<string> notices)
        {
            if (value == null || schema == null) return;
            // Uses a oneOf/anyOf branch only when exactly one branch accepts the token's JSON
            // type. In every other case the whole schema is used.
            JObject selectedSchema = ResolveDesignSchemaBranch(value, schema);
            if (selectedSchema == null) selectedSchema = schema;

            // A whitespace-only string becomes JSON null, but only when the schema allows null and
            // the string is a property value.
            if (value.Type == JTokenType.String && SchemaAllowsJsonType(selectedSchema, "null"))
            {
                var text = value.Value<string>();
                if (string.IsNullOrWhiteSpace(text) && value.Parent is JProperty parentProperty)
                {
                    parentProperty.Value = JValue.CreateNull();
                    AddNormalizationNotice(notices, path + ": whitespace-only nullable string -> null.");
                    value = parentProperty.Value;
                }
            }

            // Enum matching ignores case, and the value is rewritten only on a single differing
            // match. For example, "Create" against ["create","update"] becomes "create". With
            // ["A","a"], the input "A" matches twice and is left as it is.
            var enumValues = selectedSchema["enum"] as JArray;
            if (value.Type == JTokenType.String && enumValues != null)
            {
                var current = value.Value<string>();
                var matches = enumValues
                    .Where(item => item != null && item.Type == JTokenType.String && string.Equals(item.Value<string>(), current, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (matches.Count == 1 && !JToken.DeepEquals(matches[0], value) && value.Parent is JProperty enumProperty)
                {
                    enumProperty.Value = matches[0].DeepClone();
                    AddNormalizationNotice(notices, path + ": enum canonicalized to '" + matches[0].Value<string>() + "'.");
                    value = enumProperty.Value;
                }
            }

            if (value is JObject obj)
            {
                var properties = selectedSchema["properties"] as JObject;
                if (properties == null) return;
                // Required names are compared case-insensitively, and a schema without a
                // "required" array makes nothing required.
                var required = new HashSet<string>(((selectedSchema["required"] as JArray) ?? new JArray()).Values<string>(), StringComparer.OrdinalIgnoreCase);
                foreach (var schemaProperty in properties.Properties().ToList())
                {
                    var name = schemaProperty.Name;
                    if (!(schemaProperty.Value is JObject propertySchema)) continue;
                    // The first property whose name matches ignoring case is renamed to the
                    // schema's exact spelling. Because this removes and re-adds the property, it
                    // moves to the end of the object.
                    var actual = obj.Properties().FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (actual != null && !string.Equals(actual.Name, name, StringComparison.Ordinal))
                    {
                        var moved = actual.Value == null ? JValue.CreateNull() : actual.Value.DeepClone();
                        actual.Remove();
                        obj[name] = moved;
                        actual = obj.Property(name);
                        AddNormalizationNotice(notices, path + "/" + EscapeDesignJsonPointerSegment(name) + ": property name canonicalized by exact case-insensitive match.");
                    }
                    var actualValue = actual?.Value;
                    // For a missing property, a schema default wins. Otherwise a required nullable
                    // property gets an explicit null. Any other missing property stays absent and
                    // is not recursed into.
                    if (actualValue == null)
                    {
                        var schemaDefault = propertySchema["default"];
                        if (schemaDefault != null)
                        {
                            obj[name] = schemaDefault.DeepClone();
                            actualValue = obj[name];
                            AddNormalizationNotice(notices, path + "/" + EscapeDesignJsonPointerSegment(name) + ": missing property restored from schema default.");
                        }
                        else if (required.Contains(name) && SchemaAllowsJsonType(propertySchema, "null"))
                        {
                            obj[name] = JValue.CreateNull();
                            actualValue = obj[name];
                            AddNormalizationNotice(notices, path + "/" + EscapeDesignJsonPointerSegment(name) + ": missing required nullable property -> null.");
                        }
                    }
                    else if (actualValue.Type == JTokenType.Null && propertySchema["default"] != null)
                    {
                        obj[name] = propertySchema["default"].DeepClone();
                        actualValue = obj[name];
                        AddNormalizationNotice(notices, path + "/" + EscapeDesignJsonPointerSegment(name) + ": null property restored from schema default.");
                    }
                    // Recurses with the property's own schema and extends the path with the
                    // escaped property name.
                    if (actualValue != null) NormalizeDesignJsonBySchema(actualValue, propertySchema, path + "/" + EscapeDesignJsonPointerSegment(name), notices);
                }

                // Only a literal false closes the object. A schema object or true for
                // additionalProperties keeps extra properties. Names are compared ignoring case,
                // so properties renamed above are kept.
                var additionalProperties = selectedSchema["additionalProperties"];
                if (additionalProperties != null
                    && additionalProperties.Type == JTokenType.Boolean
                    && !additionalProperties.Value<bool>())
                {
                    var allowedNames = new HashSet<string>(properties.Properties().Select(item => item.Name), StringComparer.OrdinalIgnoreCase);
                    foreach (var unknown in obj.Properties().Where(item => !allowedNames.Contains(item.Name)).ToList())
                    {
                        var unknownName = unknown.Name;
                        unknown.Remove();
                        AddNormalizationNotice(notices, path + "/" + EscapeDesignJsonPointerSegment(unknownName) + ": unknown property removed by closed DESIGN schema.");
                    }
                }
                // Objects end here, so the array handling below never applies to them.
                return;
            }

            if (value is JArray array)
            {
                // Duplicates are found by deep equality and the first occurrence is kept. The
                // existing array is refilled rather than replaced, so its parent still holds it.
                // For example, ["a","b","a"] becomes ["a","b"] with one notice.
                if (selectedSchema.Value<bool?>("uniqueItems") == true)
                {
                    var unique = new JArray();
                    foreach (var item in array)
                    {
                        if (!unique.Any(existing => JToken.DeepEquals(existing, item)))
                            unique.Add(item == null ? JValue.CreateNull() : item.DeepClone());
                    }
                    if (unique.Count != array.Count)
                    {
                        array.Clear();
                        foreach (var item in unique)
                            array.Add(item == null ? JValue.CreateNull() : item.DeepClone());
                        AddNormalizationNotice(notices, path + ": duplicate set-like items removed.");
                    }
                }
                // Each element is recursed with the item schema and a path suffix of its index,
                // such as "/items/0".
                var itemSchema = selectedSchema["items"] as JObject;
                if (itemSchema != null)
                {
                    for (var index = 0; index < array.Count; index++)
                        NormalizeDesignJsonBySchema(array[index], itemSchema, path + "/" + index.ToString(), notices);
                }
            }
        }

        /// <summary>
        /// Tries oneOf first, then anyOf. A combinator with zero or several type-matching branches
        /// is skipped, and the method falls back to the schema itself.
        /// </summary>
        private static JObject ResolveDesignSchemaBranch(JToken value, JObject schema)
        {
            if (schema == null) return null;
            foreach (var combinatorName in new[] { "oneOf", "anyOf" })
            {
                var branches = schema[combinatorName] as JArray;
                if (branches == null) continue;
                var matches = branches.OfType<JObject>()
                    .Where(branch => DesignSchemaBranchTypeMatches(value, branch))
                    .ToList();
                if (matches.Count == 1) return matches[0];
            }
            return schema;
        }

        /// <summary>
        /// Decides by JSON type alone, not by enum or property checks. An integer matches either
        /// "integer" or "number", while a float matches only "number". Other token types, such as
        /// Date or Guid, match no branch.
        /// </summary>
        private static bool DesignSchemaBranchTypeMatches(JToken value, JObject schema)
        {
            if (schema == null) return false;
            if (value == null || value.Type == JTokenType.Null) return SchemaAllowsJsonType(schema, "null");
            if (value.Type == JTokenType.Object) return SchemaAllowsJsonType(schema, "object");
            if (value.Type == JTokenType.Array) return SchemaAllowsJsonType(schema, "array");
            if (value.Type == JTokenType.String) return SchemaAllowsJsonType(schema, "string");
            if (value.Type == JTokenType.Boolean) return SchemaAllowsJsonType(schema, "boolean");
            if (value.Type == JTokenType.Integer) return SchemaAllowsJsonType(schema, "integer") || SchemaAllowsJsonType(schema, "number");
            if (value.Type == JTokenType.Float) return SchemaAllowsJsonType(schema, "number");
            return false;
        }

        /// <summary>
        /// Starts from a deep clone of the approved core, so core values win and the stored core is
        /// not changed. The candidate only supplies completion fields. The result then always
        /// carries schema_version 1 and project_phase "completed", whatever either input held.
        /// </summary>
        private static JObject BuildCompletedProjectFromApprovedCore(JObject approvedCore, JObject call2Candidate, IList<string> notices)
        {
            var result = approvedCore == null ? new JObject() : (JObject)approvedCore.DeepClone();
            var coreSchema = JObject.FromObject(CreateDesignCoreProjectSchema());
            var completedSchema = JObject.FromObject(CreateDesignCompletedProjectSchema());
            MergeDesignCompletionProjection(result, call2Candidate ?? new JObject(), coreSchema, completedSchema, notices, "/completed_project");
            result["schema_version"] = 1;
            result["project_phase"] = "completed";
            return result;
        }

        /// <summary>
        /// Null, JSON null or a blank string count as missing. Non-string values such as 0 or false
        /// are not missing.
        /// </summary>
        private static bool IsMissingDesignString(JToken value)
        {
            return value == null || value.Type == JTokenType.Null ||
                (value.Type == JTokenType.String && string.IsNullOrWhiteSpace(value.Value<string>()));
        }

        /// <summary>
        /// True only for a node being created, meaning action is "create" with a missing object_id.
        /// Its target_kind must also resolve in the catalog to a target that has a GnType value and
        /// is not a reference-only kind.
        /// </summary>
        private static bool IsNewStandaloneGnDesignNodeForFormulaIdentCompletion(JObject node)
        {
            if (node == null || !string.Equals(node.Value<string>("action"), "create", StringComparison.OrdinalIgnoreCase)
                || !IsMissingDesignString(node["object_id"]))
                return false;
            var target = AIExecutionTargetCatalog.GetForDesignProject(node.Value<string>("target_kind"));
            return target != null
                && target.GnType.HasValue
                && !AIExecutionTargetCatalog.IsDesignReferenceOnlyTargetKind(target.TargetKind);
        }

        /// <summary>
        /// Recursive overlay driven by the completed schema's properties, with project_phase always
        /// skipped. Fields the core schema lacks are copied from the candidate. For core fields the
        /// target keeps its value, except for the formula_ident case, nested objects (recursed) and
        /// arrays of objects (matched item by item).
        /// </summary>
        private static void MergeDesignCompletionProjection(
            JObject target,
            JObject candidate,
            JObject coreSchema,
            JObject completedSchema,
            IList<string> notices,
            string path)
        {
            // A null coreSchema leaves coreProperties null, which makes every completed-schema
            // field a completion-only field.
            if (target == null || candidate == null || completedSchema == null) return;
            var completedProperties = completedSchema["properties"] as JObject;
            var coreProperties = coreSchema == null ? null : coreSchema["properties"] as JObject;
            if (completedProperties == null) return;
            foreach (var property in completedProperties.Properties())
            {
                var propertyName = property.Name;
                if (string.Equals(propertyName, "project_phase", StringComparison.OrdinalIgnoreCase)) continue;
                var completedPropertySchema = property.Value as JObject;
                var corePropertySchema = coreProperties == null ? null : coreProperties[propertyName] as JObject;
                // The candidate is looked up ignoring case, but the value is written under the
                // schema's spelling of the name.
                var candidateValue = candidate.GetValue(propertyName, StringComparison.OrdinalIgnoreCase);
                if (corePropertySchema == null)
                {
                    // When the candidate lacks a completion-only field, any value the target
                    // already has is kept.
                    if (candidateValue != null)
                    {
                        target[propertyName] = candidateValue.DeepClone();
                        AddNormalizationNotice(notices, path + "/" + EscapeDesignJsonPointerSegment(propertyName) + ": completion-only field accepted from Call 2.");
                    }
                    continue;
                }
                var targetValue = target.GetValue(propertyName, StringComparison.OrdinalIgnoreCase);
                // formula_ident is the only core field the candidate can fill. This needs the
                // current target object to be a new standalone node, its own formula_ident to be
                // missing, and the candidate to supply a non-blank string.
                if (string.Equals(propertyName, "formula_ident", StringComparison.OrdinalIgnoreCase)
                    && IsNewStandaloneGnDesignNodeForFormulaIdentCompletion(target)
                    && IsMissingDesignString(targetValue)
                    && candidateValue != null && candidateValue.Type == JTokenType.String
                    && !string.IsNullOrWhiteSpace(candidateValue.Value<string>()))
                {
                    target[propertyName] = candidateValue.DeepClone();
                    AddNormalizationNotice(notices, path + "/" + EscapeDesignJsonPointerSegment(propertyName) + ": missing Core formula_ident accepted as technical completion from Call 2.");
                }
                else if (targetValue is JObject targetObject && candidateValue is JObject candidateObject)
                {
                    MergeDesignCompletionProjection(targetObject, candidateObject, corePropertySchema, completedPropertySchema, notices, path + "/" + EscapeDesignJsonPointerSegment(propertyName));
                }
                else if (targetValue is JArray targetArray && candidateValue is JArray candidateArray
                         && corePropertySchema["items"] is JObject coreItemSchema
                         && completedPropertySchema?["items"] is JObject completedItemSchema
                         && SchemaAllowsJsonType(coreItemSchema, "object")
                         && SchemaAllowsJsonType(completedItemSchema, "object"))
                {
                    // Items are paired by design_id, ignoring case. If that finds no pair, the
                    // item at the same index is used only when it has no design_id. Unpaired items
                    // on either side are skipped, and the target array's length never changes. For
                    // example, target {design_id:"A"} pairs with candidate {design_id:"a"}.
                    for (var itemIndex = 0; itemIndex < targetArray.Count; itemIndex++)
                    {
                        if (!(targetArray[itemIndex] is JObject targetItem)) continue;
                        var designId = targetItem.Value<string>("design_id");
                        JObject candidateItem = null;
                        if (!string.IsNullOrWhiteSpace(designId))
                            candidateItem = candidateArray.OfType<JObject>().FirstOrDefault(item => string.Equals(item.Value<string>("design_id"), designId, StringComparison.OrdinalIgnoreCase));
                        if (candidateItem == null && itemIndex < candidateArray.Count && candidateArray[itemIndex] is JObject sameIndex)
                        {
                            var candidateIndexId = sameIndex.Value<string>("design_id");
                            if (string.IsNullOrWhiteSpace(candidateIndexId)) candidateItem = sameIndex;
                        }
                        if (candidateItem == null) continue;
                        MergeDesignCompletionProjection(targetItem, candidateItem, coreItemSchema, completedItemSchema, notices, path + "/" + EscapeDesignJsonPointerSegment(propertyName) + "/" + itemIndex.ToString());
                    }
                }
            }
        }
    }
}
