/*
 * Builds the JSON schemas for two completion tools in an LLM tool-calling flow, and turns an
 * operation code supplied by the model into the code the operation host knows. The
 * completed-project schema starts from the core-project schema as a Json.NET tree and adds
 * completion fields at fixed nested paths. It then converts the tree back into a dictionary. The
 * stage tool embeds both project schemas next to legacy plan fields; the task tool only takes
 * boolean checks and a summary. Operation codes are looked up exactly first, then by a
 * letters-and-digits-only key, and a target whose objectId is "-1" is rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ElveBex.GeneralObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Edits the core-project schema as a JObject so that nested item schemas can be reached by
        /// SelectToken paths and changed in place. The result is the core schema with project_phase
        /// fixed to "completed", per-node completion fields, selection, formatting and parameter
        /// entries, and an additional_objects list.
        /// </summary>
        private static Dictionary<string, object> CreateDesignCompletedProjectSchema()
        {
            JObject schema = JObject.FromObject(CreateDesignCoreProjectSchema());
            // The as-cast yields null when the core schema has no "properties" object; the return
            // below then keeps the core schema with only the description replaced.
            JObject properties = schema["properties"] as JObject;
            schema["description"] =
                "DESIGN LLM2 AI-friendly Completed Project. Preserve all Core Project semantic decisions; materialize only the explicit RequiredStages. Native operation_code/arguments, FltrExpression and native Formula/Filter AST remain forbidden.";
            if (properties == null)
                return schema.ToObject<Dictionary<string, object>>();

            // A one-value enum, so a payload that still says "core" fails validation against this
            // schema.
            properties["project_phase"] = new JObject { ["type"] = "string", ["enum"] = new JArray("completed") };
            // These are templates; each node gets its own DeepClone, so later edits to one node's
            // copy cannot alter another node's schema.
            JObject modelReads = new JObject
            {
                ["type"] = "array",
                ["items"] = CreateDesignModelReadSchemaJson()
            };
            JObject requirementIds = new JObject
            {
                ["type"] = "array",
                ["items"] = new JObject { ["type"] = "string" }
            };
            // Adds the same five fields to any node schema that has a "properties" object,
            // overwriting same-named fields from the core schema. A null node, or a node without
            // properties, is skipped silently, which lets the loop below pass paths that were not
            // found.
            Action<JObject> augmentNode = nodeSchema =>
            {
                JObject nodeProperties = nodeSchema == null ? null : nodeSchema["properties"] as JObject;
                if (nodeProperties == null)
                    return;
                nodeProperties["semantic_definition"] = new JObject
                {
                    ["type"] = new JArray("string", "null")
                };
                // dependency_design_ids has the same shape as requirementIds but is built fresh
                // inline instead of cloned.
                nodeProperties["requirement_design_ids"] = requirementIds.DeepClone();
                nodeProperties["dependency_design_ids"] = new JObject
                {
                    ["type"] = "array",
                    ["items"] = new JObject { ["type"] = "string" }
                };
                // An open object or null: additionalProperties true lets the model put any keys in
                // completion_spec.
                nodeProperties["completion_spec"] = new JObject
                {
                    ["type"] = new JArray("object", "null"),
                    ["additionalProperties"] = true
                };
                nodeProperties["model_reads"] = modelReads.DeepClone();
            };

            // "workbooks.items" walks properties.workbooks.items, which is the schema of one array
            // element. Worksheets are nested in the workbook item, and area dictionaries, measures
            // and formulas in the area item, so a missing parent leaves its children null.
            JObject workbook = properties.SelectToken("workbooks.items") as JObject;
            JObject worksheet = workbook == null ? null : workbook.SelectToken("properties.worksheets.items") as JObject;
            JObject dictionary = properties.SelectToken("dictionaries.items") as JObject;
            JObject area = properties.SelectToken("areas.items") as JObject;
            JObject areaDictionary = area == null ? null : area.SelectToken("properties.dictionaries.items") as JObject;
            JObject measure = area == null ? null : area.SelectToken("properties.measures.items") as JObject;
            JObject formula = area == null ? null : area.SelectToken("properties.formulas.items") as JObject;

            // Nested nodes are augmented on their own; giving workbook new fields does not replace
            // its worksheets property, so worksheet items get the fields as well.
            foreach (JObject nodeSchema in new[] { workbook, worksheet, dictionary, area, areaDictionary, measure, formula })
                augmentNode(nodeSchema);

            // One template requires a dictionary id and at least one selection id. Its target_kind
            // enum is rewritten on clones below, so this relies on the helper output having
            // properties.target_kind as an object.
            JObject workbookOrWorksheetSelection = CreateDesignCompletionNodeSchemaJson(
                new[] { "WorkbookWithDic.Selection" },
                new JObject
                {
                    ["dictionary_design_id"] = new JObject { ["type"] = "string" },
                    ["selection_design_ids"] = new JObject
                    {
                        ["type"] = "array",
                        ["items"] = new JObject { ["type"] = "string" },
                        ["minItems"] = 1
                    }
                },
                new[] { "dictionary_design_id", "selection_design_ids" });
            // The workbook clone keeps "WorkbookWithDic.Selection"; the worksheet and area clones
            // get their own single enum value. The template itself is never inserted.
            JObject workbookSelection = (JObject)workbookOrWorksheetSelection.DeepClone();
            JObject worksheetSelection = (JObject)workbookOrWorksheetSelection.DeepClone();
            ((JObject)worksheetSelection.SelectToken("properties.target_kind"))["enum"] =
                new JArray("WorksheetWithDic.Selection");
            JObject areaSelection = (JObject)workbookOrWorksheetSelection.DeepClone();
            ((JObject)areaSelection.SelectToken("properties.target_kind"))["enum"] =
                new JArray("Area.Dictionary.Selection");

            // Only workbook and worksheet items get selection_applications at this level; area
            // selections are attached to area dictionaries further down.
            if (workbook != null)
                ((JObject)workbook["properties"])["selection_applications"] =
                    new JObject { ["type"] = "array", ["items"] = workbookSelection };
            if (worksheet != null)
                ((JObject)worksheet["properties"])["selection_applications"] =
                    new JObject { ["type"] = "array", ["items"] = worksheetSelection };
            // The top-level dictionary item gains four array properties, each item schema built by
            // the helper with only the target kinds listed.
            if (dictionary != null)
            {
                JObject dictionaryProperties = dictionary["properties"] as JObject;
                dictionaryProperties["attributes"] = new JObject
                {
                    ["type"] = "array",
                    ["items"] = CreateDesignCompletionNodeSchemaJson(new[] { "Dictionary.Attribute.Object" }, null, null)
                };
                // Each hierarchy item may carry either the system or the user hierarchy kind.
                dictionaryProperties["hierarchies"] = new JObject
                {
                    ["type"] = "array",
                    ["items"] = CreateDesignCompletionNodeSchemaJson(new[]
                    {
                        "Dictionary.SystemHierarchy", "Dictionary.UserHierarchy.Object"
                    }, null, null)
                };
                dictionaryProperties["values"] = new JObject
                {
                    ["type"] = "array",
                    ["items"] = CreateDesignCompletionNodeSchemaJson(new[] { "Dictionary.Values" }, null, null)
                };
                // A saved selection must name its dictionary; selection_code may be null and
                // parameter_design_ids is an optional list of ids.
                dictionaryProperties["saved_selections"] = new JObject
                {
                    ["type"] = "array",
                    ["items"] = CreateDesignCompletionNodeSchemaJson(new[]
                    {
                        "SystemDictionary.SavedSelection", "UserDictionary.SavedSelection"
                    }, new JObject
                    {
                        ["dictionary_design_id"] = new JObject { ["type"] = "string" },
                        ["selection_code"] = new JObject { ["type"] = new JArray("string", "null") },
                        ["parameter_design_ids"] = new JObject
                        {
                            ["type"] = "array",
                            ["items"] = new JObject { ["type"] = "string" }
                        }
                    }, new[] { "dictionary_design_id" })
                };
            }
            // Area dictionaries get the area selection clone plus placement fields: axis,
            // position, hierarchy, displayed fields and filters.
            if (areaDictionary != null)
            {
                JObject dictionaryProperties = areaDictionary["properties"] as JObject;
                dictionaryProperties["selection_applications"] =
                    new JObject { ["type"] = "array", ["items"] = areaSelection };
                // null is in both the type list and the enum, so an explicit null passes both
                // keywords; any string other than the two axis names is rejected.
                dictionaryProperties["axis"] = new JObject
                {
                    ["type"] = new JArray("string", "null"),
                    ["enum"] = new JArray("horizontal", "vertical", JValue.CreateNull())
                };
                // A zero-based slot or null; negative positions are rejected by minimum 0.
                dictionaryProperties["position"] = new JObject
                {
                    ["type"] = new JArray("integer", "null"),
                    ["minimum"] = 0
                };
                dictionaryProperties["hierarchy_design_id"] = new JObject
                {
                    ["type"] = new JArray("string", "null")
                };
                // oneOf accepts either an explicit null or a DisplayFields node whose fields array
                // holds open objects.
                dictionaryProperties["displayed_fields"] = new JObject
                {
                    ["oneOf"] = new JArray
                    {
                        new JObject { ["type"] = "null" },
                        CreateDesignCompletionNodeSchemaJson(new[] { "Area.Dictionary.DisplayFields" }, new JObject
                        {
                            ["fields"] = new JObject
                            {
                                ["type"] = "array",
                                ["items"] = new JObject
                                {
                                    ["type"] = "object",
                                    ["additionalProperties"] = true
                                }
                            }
                        }, new[] { "fields" })
                    }
                };
                // The filter's own axis repeats the nullable axis enum; null for the required list
                // adds no required fields beyond what the helper sets.
                dictionaryProperties["filters"] = new JObject
                {
                    ["type"] = "array",
                    ["items"] = CreateDesignCompletionNodeSchemaJson(new[] { "Area.Axis.Filters" }, new JObject
                    {
                        ["axis"] = new JObject
                        {
                            ["type"] = new JArray("string", "null"),
                            ["enum"] = new JArray("horizontal", "vertical", JValue.CreateNull())
                        }
                    }, null)
                };
            }
            // Formula items inside areas gain a nullable free-text application_semantics and an
            // open, nullable hierarchy_semantics object.
            if (formula != null)
            {
                JObject properties2 = formula["properties"] as JObject;
                properties2["application_semantics"] = new JObject
                {
                    ["type"] = new JArray("string", "null")
                };
                properties2["hierarchy_semantics"] = new JObject
                {
                    ["type"] = new JArray("object", "null"),
                    ["additionalProperties"] = true
                };
            }
            // measures_displayed_fields has the same nullable DisplayFields shape as the
            // area-dictionary displayed_fields, but it is built as a separate tree.
            if (area != null)
            {
                JObject properties2 = area["properties"] as JObject;
                properties2["measures_displayed_fields"] = new JObject
                {
                    ["oneOf"] = new JArray
                    {
                        new JObject { ["type"] = "null" },
                        CreateDesignCompletionNodeSchemaJson(new[] { "Area.Dictionary.DisplayFields" }, new JObject
                        {
                            ["fields"] = new JObject
                            {
                                ["type"] = "array",
                                ["items"] = new JObject
                                {
                                    ["type"] = "object",
                                    ["additionalProperties"] = true
                                }
                            }
                        }, new[] { "fields" })
                    }
                };
                // The description carries the formatting cascade for the model; items may be any
                // of the five formatting kinds listed.
                properties2["formatting"] = new JObject
                {
                    ["type"] = "array",
                    ["description"] =
                        "Materialize formatting with the cascade DictionaryAllLabelFormatting -> Area FormatParameters(data/AreaLabel) -> MeasureDataFormat -> AxisFormatRules. DictionaryAllLabelFormatting gives one common format to all dictionary headers; formatting by a specific dictionary value/value set, selection or expression uses AxisFormatRules. Horizontal axis/slice means corresponding rows; vertical means corresponding columns. Dynamic rules select rows/columns of one axis and then choose header/extHeader/data; later rules may override earlier properties. MeasureHeaderLevel is only left-edge header indentation.",
                    ["items"] = CreateDesignCompletionNodeSchemaJson(new[]
                    {
                        "Area.DictionaryAllLabelFormatting", "Area.FormatParameters",
                        "Area.MeasureDataFormat", "Area.AxisFormatRules", "Area.MeasureHeaderLevel"
                    }, new JObject
                    {
                        ["requirements"] = new JObject
                        {
                            ["type"] = "array",
                            ["items"] = new JObject()
                        }
                    }, null)
                };
            }

            // Written at the top level, so any "parameters" property from the core schema is
            // replaced rather than extended.
            properties["parameters"] = new JObject
            {
                ["type"] = "array",
                ["items"] = CreateDesignCompletionNodeSchemaJson(new[] { "VersionParameter.Structure" }, new JObject
                {
                    ["value_type"] = new JObject { ["type"] = new JArray("string", "null") }
                }, null)
            };

            // The allowed kinds come from the manifest lowering, so adding a kind there also
            // widens this schema; ToArray evaluates the sequence once before the helper uses it.
            string[] additionalObjectKinds = AIDesignExecutionManifestLowering
                .GetAdditionalObjectTargetKinds()
                .ToArray();
            properties["additional_objects"] = new JObject
            {
                ["type"] = "array",
                ["items"] = CreateDesignCompletionNodeSchemaJson(additionalObjectKinds, null, null)
            };

            // Converts back to the dictionary form used by tool definitions; with Json.NET's
            // default handling, nested objects and arrays stay as JObject and JArray values inside
            // the dictionary.
            return schema.ToObject<Dictionary<string, object>>();
        }

        /// <summary>
        /// An open object with no listed properties, so any execution_plan object validates.
        /// </summary>
        private static Dictionary<string, object> CreateScopeExecutionPlanSchema()
        {
            return new Dictionary<string, object>
            {
                ["type"] = "object",
                ["description"] = "Legacy scope execution_plan. New DESIGN task_definition must use core_project instead.",
                ["additionalProperties"] = true
            };
        }

        /// <summary>
        /// Builds the model_complete_stage tool. Only completion_check is required and
        /// additionalProperties false rejects unknown top-level keys. Both project schemas are
        /// rebuilt each time this method is called.
        /// </summary>
        private static AIToolDefinition CreateCompleteStageDefinition()
        {
            AIToolDefinition definition = new AIToolDefinition();
            // completion_check accepts any key whose value is boolean, for example
            // {"ids_resolved": true}. The execution_plan_ref/version/patch fields describe a
            // correction path that sends patch operations in place of the full plan.
            definition.Function = new AIToolFunctionDefinition
            {
                Name = "model_complete_stage",
                Description = "Complete only the active contract. DESIGN Call 1 sends one AI-friendly core_project (project_phase=core). DESIGN Call 2 sends one full AI-friendly completed_project (project_phase=completed) preserving Core Project decisions and materializing only RequiredStages. Native execution representation is forbidden in both DESIGN rounds. Legacy execution_plan/stage_output remain only for legacy stages. stage_id may be omitted when one active stage is known.",
                Parameters = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["stage_id"] = new Dictionary<string, object>
                        {
                            ["type"] = "string",
                            ["description"] = "Active stage_id. Optional when runtime has exactly one active stage."
                        },
                        ["completion_check"] = new Dictionary<string, object>
                        {
                            ["type"] = "object",
                            ["description"] = "Boolean checks named exactly as required by the current stage contract.",
                            ["additionalProperties"] = new Dictionary<string, object> { ["type"] = "boolean" }
                        },
                        ["summary"] = new Dictionary<string, object>
                        {
                            ["type"] = "string",
                            ["description"] = "Short factual result of the current stage."
                        },
                        ["core_project"] = CreateDesignCoreProjectSchema(),
                        ["completed_project"] = CreateDesignCompletedProjectSchema(),
                        ["stage_output"] = new Dictionary<string, object>
                        {
                            ["type"] = new[] { "object", "null" },
                            ["description"] = "Legacy structured result for non-migrated stages. New DESIGN design_completion uses completed_project, not stage_output.",
                            ["additionalProperties"] = true
                        },
                        ["execution_plan"] = CreateScopeExecutionPlanSchema(),
                        ["execution_plan_ref"] = new Dictionary<string, object>
                        {
                            ["type"] = "string",
                            ["description"] = "Server-side reference returned after the first failed task_definition plan validation. Use only for correction calls; do not resend execution_plan."
                        },
                        ["execution_plan_version"] = new Dictionary<string, object>
                        {
                            ["type"] = "integer",
                            ["minimum"] = 1,
                            ["description"] = "Exact current version returned with execution_plan_ref."
                        },
                        ["execution_plan_patch"] = new Dictionary<string, object>
                        {
                            ["type"] = "array",
                            ["description"] = "Compact correction of the saved Call 1 design plan. Use JSON Pointer paths and add/replace/remove. Send all validation fixes in one patch.",
                            ["items"] = new Dictionary<string, object>
                            {
                                ["type"] = "object",
                                ["properties"] = new Dictionary<string, object>
                                {
                                    ["op"] = new Dictionary<string, object>
                                    {
                                        ["type"] = "string",
                                        ["enum"] = new[] { "add", "replace", "remove" }
                                    },
                                    ["path"] = new Dictionary<string, object>
                                    {
                                        ["type"] = "string",
                                        ["description"] = "JSON Pointer path, e.g. /architecture/workbooks/0/instance_scope or /subcontracts/1/depends_on/-"
                                    },
                                    ["value"] = new Dictionary<string, object>()
                                },
                                ["required"] = new[] { "op", "path" },
                                ["additionalProperties"] = false
                            }
                        }
                    },
                    ["required"] = new[] { "completion_check" },
                    ["additionalProperties"] = false
                }
            };
            return definition;
        }

        /// <summary>
        /// Builds the model_complete_task tool: completion_check is a free map of named booleans,
        /// summary is optional, and no other keys are accepted.
        /// </summary>
        private static AIToolDefinition CreateCompleteTaskDefinition()
        {
            AIToolDefinition definition = new AIToolDefinition();
            definition.Function = new AIToolFunctionDefinition
            {
                Name = "model_complete_task",
                Description = "Complete the dynamically planned high-level task. completion_check must contain all criteria listed by the current final_validation instruction; runtime verifies required stages and model state.",
                Parameters = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["completion_check"] = new Dictionary<string, object>
                        {
                            ["type"] = "object",
                            ["description"] = "Boolean checks required by the current dynamic execution plan.",
                            ["additionalProperties"] = new Dictionary<string, object> { ["type"] = "boolean" }
                        },
                        ["summary"] = new Dictionary<string, object>
                        {
                            ["type"] = "string",
                            ["description"] = "Short factual summary of the verified result."
                        }
                    },
                    ["required"] = new[] { "completion_check" },
                    ["additionalProperties"] = false
                }
            };
            return definition;
        }

        /// <summary>
        /// Maps the requested code to the exact code string the operation host uses for this target
        /// and role, or throws a validation exception naming operation_code.
        /// </summary>
        private string ResolveCanonicalOperationCode(string requestedCode, MShOperationTarget target, string userRole)
        {
            // The exact lookup wins whenever it returns a non-blank code, and that returned code
            // is used, not the requested string.
            AIOperationDescriptor exact = operationHost.GetOperation(requestedCode, target, userRole);
            if (exact != null && !string.IsNullOrWhiteSpace(exact.OperationCode))
                return exact.OperationCode;
            // The fallback compares normalized keys over allowed operations only; for example
            // "gn-create workbook" and "GnCreate_Workbook" both become "gncreateworkbook".
            string requestedKey = NormalizeTechnicalOperationCode(requestedCode);
            List<AIOperationDescriptor> matches = operationHost.GetAllowedOperations(target, userRole)
                .Where(operation => operation != null && !string.IsNullOrWhiteSpace(operation.OperationCode)
                                    && string.Equals(
                                        NormalizeTechnicalOperationCode(operation.OperationCode),
                                        requestedKey, StringComparison.Ordinal))
                .ToList();
            // A single match returns that operation's own spelling, so later steps always see the
            // host's exact code.
            if (matches.Count == 1) return matches[0].OperationCode;
            // Several allowed codes collapsing to one key, e.g. "Gn_Create" and "GnCreate" both to
            // "gncreate", are reported as ambiguous instead of picking one.
            if (matches.Count > 1)
            {
                throw new AIModelOperationValidationException(
                    "operation_code",
                    "точный operation_code из model_list_operations/model_get_operation_schema",
                    new JValue(requestedCode),
                    "Код неоднозначен после нормализации. Перед новым model_prepare_operations_group используй актуальный runtime shortlist/live schema и скопируй operation_code посимвольно; successful package items не повторяй.");
            }
            // No allowed operation shares the normalized key, so the code is reported as not found
            // for this target; the message points back to the listing and schema tools.
            throw new AIModelOperationValidationException(
                "operation_code",
                "точный operation_code из model_list_operations/model_get_operation_schema",
                new JValue(requestedCode),
                "Операция не найдена среди разрешенных для текущей цели. Перед новым model_prepare_operations_group используй актуальный runtime shortlist/live schema и скопируй operation_code посимвольно; successful package items не повторяй.");
        }

        /// <summary>
        /// Null or whitespace input gives the empty key. Otherwise only letter and digit characters
        /// are kept and lowercased with invariant culture, so underscores, dots, dashes and spaces
        /// are dropped.
        /// </summary>
        private static string NormalizeTechnicalOperationCode(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// A null target passes unchecked. ObjectId is trimmed and null counts as empty, so " -1 "
        /// is rejected while an empty id passes.
        /// </summary>
        private static void ValidateResolvedOperationTarget(MShOperationTarget target)
        {
            if (target == null) return;
            if (string.Equals((target.ObjectId ?? string.Empty).Trim(), "-1", StringComparison.Ordinal))
            {
                throw new AIModelOperationValidationException(
                    "target.objectId",
                    "objectId существующего объекта либо пустое значение только для GnCreate_*",
                    new JValue(target.ObjectId),
                    "target.objectId='-1' означает, что объект не найден. Повторно разреши цель через model_search_objects/model_get_object.");
            }
        }
    }
}
