/*
 * Reconciles a second-stage model output ("Call 2") with the approved plan from the first stage
 * ("Call 1") held in activePlan.ScopeExecutionPlan. CompileDesignCompletionDelta handles output
 * sent as a delta of additions, design_details_patches and relation_patches. It builds a full
 * planned_objects array from deep copies of the approved objects and applies the delta to those
 * copies. NormalizeDesignCompletionCoreFields restores core fields that a full planned_objects
 * output left empty, using the approved objects matched by object_ref. Both methods edit
 * stageOutput in place, match refs case-insensitively, and record each repair through
 * AddNormalizationNotice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        private static void NormalizeDesignCompletionCoreFields(AIExecutionPlan activePlan, JObject stageOutput, IList<string> notices)
        {
            if (activePlan?.ScopeExecutionPlan == null || stageOutput == null) return;
            JArray plannedObjects = activePlan.ScopeExecutionPlan["planned_objects"] as JArray;
            JArray productObjects = stageOutput["planned_objects"] as JArray;
            if (plannedObjects == null || productObjects == null) return;
            // Indexes output objects by object_ref, ignoring case; entries with a blank ref are
            // left out, and for a repeated ref only its first object is kept and repaired.
            Dictionary<string, JObject> productByRef = productObjects
                .OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("object_ref")))
                .GroupBy(item => item.Value<string>("object_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            foreach (JObject approved in plannedObjects.OfType<JObject>())
            {
                string objectRef = approved.Value<string>("object_ref");
                // Approved objects with no ref or no counterpart in the output are skipped; output
                // objects absent from Call 1 are never touched.
                if (string.IsNullOrWhiteSpace(objectRef) || !productByRef.TryGetValue(objectRef, out JObject product))
                    continue;

                foreach (string field in new[] { "object_type", "name", "formula_ident", "action", "existing_object_code", "parent_ref", "parent_existing_object_code", "purpose" })
                {
                    // Only a missing field or an explicit JSON null counts as empty; an empty
                    // string or any other value from Call 2 is kept as is.
                    if ((product[field] == null || product[field].Type == JTokenType.Null) && approved[field] != null)
                    {
                        product[field] = approved[field].DeepClone();
                        AddNormalizationNotice(notices, $"Call 2: core '{objectRef}.{field}' восстановлен из единственного утвержденного значения Call 1.");
                    }
                }

                JArray productRelations = product["related_object_refs"] as JArray;
                if (productRelations == null)
                {
                    productRelations = new JArray();
                    product["related_object_refs"] = productRelations;
                }
                // Relations are unioned, never pruned: approved ["A","b"] against output ["B"]
                // yields ["B","A"], since "b" already matches "B" ignoring case.
                foreach (string relatedRef in (approved["related_object_refs"] as JArray)?.Values<string>() ?? new JArray().Values<string>())
                {
                    if (!productRelations.Values<string>().Contains(relatedRef, StringComparer.OrdinalIgnoreCase))
                    {
                        productRelations.Add(relatedRef);
                        AddNormalizationNotice(notices, $"Call 2: related_object_ref '{relatedRef}' core-объекта '{objectRef}' восстановлен из Call 1.");
                    }
                }

                JObject approvedDetails = approved["design_details"] as JObject ?? new JObject();
                JObject productDetails = product["design_details"] as JObject;
                if (productDetails == null)
                {
                    productDetails = new JObject();
                    product["design_details"] = productDetails;
                }
                // Each known type has its own required detail keys, e.g. AreaMeasure needs
                // fill_methods; any other type gets an empty list, so no details are restored for
                // it.
                string type = AIScopeObjectTypeCatalog.NormalizeKnownType(approved.Value<string>("object_type"));
                IEnumerable<string> coreDetailNames = string.Equals(type, "AreaMeasure", StringComparison.OrdinalIgnoreCase)
                    ? new[] { "fill_methods" }
                    : string.Equals(type, "Area", StringComparison.OrdinalIgnoreCase)
                        ? new[] { "slice_requirements" }
                        : new[] { "UserDictionary", "SystemDictionary", "UserDictionaryAlias" }.Contains(type, StringComparer.OrdinalIgnoreCase)
                            ? new[] { "aggregation_required", "hierarchy_requirements", "selection_requirements" }
                            : new[] { "WorkbookWithDic", "WorksheetWithDic" }.Contains(type, StringComparer.OrdinalIgnoreCase)
                                ? new[] { "dictionary_ref", "selection_requirement_ref" }
                                : string.Equals(type, "VersionParameterStructure", StringComparison.OrdinalIgnoreCase)
                                    ? new[] { "parameter_specs" }
                                    : new string[0];
                foreach (string coreName in coreDetailNames)
                    if (productDetails[coreName] == null && approvedDetails[coreName] != null)
                    {
                        productDetails[coreName] = approvedDetails[coreName].DeepClone();
                        AddNormalizationNotice(notices, $"Call 2: core design_details.{coreName} объекта '{objectRef}' восстановлен из Call 1.");
                    }
            }
        }

        private static void CompileDesignCompletionDelta(AIExecutionPlan activePlan, JObject stageOutput, IList<string> notices)
        {
            // An output that already carries a planned_objects array is treated as complete and
            // left for normalization; only delta-form output is compiled here.
            if (stageOutput == null || stageOutput["planned_objects"] is JArray) return;
            JArray approvedObjects = activePlan?.ScopeExecutionPlan?["planned_objects"] as JArray;
            if (approvedObjects == null) return;

            // The compiled list starts as deep copies of the approved objects, so the patches
            // below never change activePlan; null entries stay as JSON nulls in their positions.
            JArray compiled = new JArray(approvedObjects.Select(item => item == null ? JValue.CreateNull() : item.DeepClone()));
            // The index points into the copies, which lets later patches reach both Call 1 objects
            // and new additions through one lookup.
            Dictionary<string, JObject> byRef = compiled.OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("object_ref")))
                .GroupBy(item => item.Value<string>("object_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            JArray additions = stageOutput["additions"] as JArray ?? new JArray();
            for (int i = 0; i < additions.Count; i++)
            {
                if (!(additions[i] is JObject item)) continue;
                string objectRef = item.Value<string>("object_ref");
                // An addition may not reuse an approved ref. When two additions share a ref, the
                // later one replaces the earlier in the index, so patches reach only the last.
                // Additions without a ref are appended but can never be patched.
                if (!string.IsNullOrWhiteSpace(objectRef) && byRef.ContainsKey(objectRef))
                    throw new AIModelOperationValidationException($"stage_output.additions[{i}].object_ref", "новый уникальный object_ref", objectRef, "Call 2 additions содержит object_ref, уже существующий в Call 1; для изменения используй design_details_patches/relation_patches.");
                JObject clone = (JObject)item.DeepClone();
                compiled.Add(clone);
                if (!string.IsNullOrWhiteSpace(objectRef)) byRef[objectRef] = clone;
            }

            JArray detailPatches = stageOutput["design_details_patches"] as JArray ?? new JArray();
            for (int i = 0; i < detailPatches.Count; i++)
            {
                if (!(detailPatches[i] is JObject item)) continue;
                string objectRef = item.Value<string>("object_ref");
                // A patch must name an object from Call 1 or from this call's additions; a blank
                // or unknown ref stops the whole compilation with a validation error.
                if (string.IsNullOrWhiteSpace(objectRef) || !byRef.TryGetValue(objectRef, out JObject planned))
                    throw new AIModelOperationValidationException($"stage_output.design_details_patches[{i}].object_ref", "object_ref существующего planned_object", objectRef, "design_details_patches должен ссылаться на Call 1 object или addition текущего Call 2.");
                JObject plannedDetails = planned["design_details"] as JObject;
                if (plannedDetails == null) { plannedDetails = new JObject(); planned["design_details"] = plannedDetails; }
                JObject detailObject = item["design_details"] as JObject;
                // Merge form replaces top-level keys shallowly: details {a:1,b:2} patched with
                // {b:3} become {a:1,b:3}, and a nested object is swapped whole rather than merged.
                if (detailObject != null)
                {
                    foreach (JProperty property in detailObject.Properties())
                        plannedDetails[property.Name] = property.Value == null ? JValue.CreateNull() : property.Value.DeepClone();
                }
                else
                {
                // The older op/path form is rebased under design_details, so path
                // "/fill_methods/0" becomes "/design_details/fill_methods/0". It is applied to a
                // copied wrapper, which leaves the object unchanged if the patch fails.
                string path = item.Value<string>("path");
                string op = item.Value<string>("op");
                JObject detailHost = new JObject { ["design_details"] = plannedDetails.DeepClone() };
                JObject relativeOperation = new JObject { ["op"] = op, ["path"] = "/design_details" + (path ?? string.Empty) };
                // A value is sent only when the property exists, so an op such as remove can go
                // without one, while an explicit null value is passed through as null.
                if (item.Property("value") != null) relativeOperation["value"] = item["value"] == null ? JValue.CreateNull() : item["value"].DeepClone();
                string message;
                if (!TryApplyScopeExecutionPlanPatch(detailHost, new JArray(relativeOperation), out JObject patched, out message))
                    throw new AIModelOperationValidationException($"stage_output.design_details_patches[{i}]", "{object_ref, design_details:{...}} (legacy op/path/value также поддерживается)", item.ToString(Formatting.None), message);
                planned["design_details"] = patched["design_details"] as JObject ?? new JObject();
                }
            }

            JArray relationPatches = stageOutput["relation_patches"] as JArray ?? new JArray();
            for (int i = 0; i < relationPatches.Count; i++)
            {
                if (!(relationPatches[i] is JObject item)) continue;
                string objectRef = item.Value<string>("object_ref");
                if (string.IsNullOrWhiteSpace(objectRef) || !byRef.TryGetValue(objectRef, out JObject planned))
                    throw new AIModelOperationValidationException($"stage_output.relation_patches[{i}].object_ref", "object_ref существующего planned_object", objectRef, "relation patch должен ссылаться на Call 1 object или addition текущего Call 2.");
                JArray refs = planned["related_object_refs"] as JArray;
                if (refs == null) { refs = new JArray(); planned["related_object_refs"] = refs; }
                // Blank refs are dropped and case variants collapse into one entry. Removals run
                // before additions, so a ref listed in both remains in the result.
                HashSet<string> merged = new HashSet<string>(refs.Values<string>().Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
                foreach (string value in ((item["remove_related_object_refs"] as JArray) ?? new JArray()).Values<string>().Where(value => !string.IsNullOrWhiteSpace(value)))
                    merged.Remove(value);
                foreach (string value in ((item["add_related_object_refs"] as JArray) ?? new JArray()).Values<string>().Where(value => !string.IsNullOrWhiteSpace(value)))
                    merged.Add(value);
                planned["related_object_refs"] = new JArray(merged);
            }

            // Only planned_objects is replaced; the additions and patch arrays stay in
            // stageOutput, and a single notice records the merge.
            stageOutput["planned_objects"] = compiled;
            AddNormalizationNotice(notices, "Call 2 delta объединен runtime с core planned_objects Call 1 перед validation.");
        }
    }
}
