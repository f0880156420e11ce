/*
 * Builds the JSON Schema definitions for the batch, group, read and generic operation tools, and
 * supplies the argument parsing and workflow-step bookkeeping those tools rely on. Raw tool
 * arguments arrive as JObject values and go through ParseTarget, GetArgumentsJson, GetDependencies
 * and the string getters, which throw on a wrong JSON shape. Operations are tracked per plan id in
 * the requestOperations, plans and workflowSteps dictionaries. The methods ending in Unsafe take
 * no lock, while StoreWorkflowStep wraps its Unsafe counterpart in a lock on planSync.
 * Dependencies are checked against those steps, and ${step.path} references in arguments are
 * replaced with values read from the output JSON of earlier successful steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveBex.GeneralObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Describes model_prepare_operations_batch as nested dictionaries that use JSON Schema
        /// keywords. The batch has one ticket and 2 to 50 argument items, and stop_on_error is
        /// advertised with a default of true.
        /// </summary>
        static AIToolDefinition CreatePrepareOperationsBatchDefinition()
        {
            // Holds the property map only. Inside each item only arguments is required, so step_id
            // and depends_on are optional, and any other key in an item is rejected by
            // additionalProperties false.
            var ticketSchema = new Dictionary<string, object>
            {
                ["operation_input_id"] = new Dictionary<string, object>
                {
                    ["type"] = "string",
                    ["minLength"] = 1,
                    ["description"] = "One canonical ticket from model_get_operation_input. The same operation_code and protected execution_target are used for every item; the ticket is consumed once by the whole batch."
                },
                ["items"] = new Dictionary<string, object>
                {
                    ["type"] = "array",
                    ["minItems"] = 2,
                    ["maxItems"] = 50,
                    ["description"] = "Two or more sequential invocations of the same operation against the same protected target.",
                    ["items"] = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>
                        {
                            ["arguments"] = new Dictionary<string, object>
                            {
                                ["type"] = "object",
                                ["description"] = "Arguments for this item, using the same live operation schema and arguments_template as the bound operation_input_id."
                            },
                            ["step_id"] = new Dictionary<string, object>
                            {
                                ["type"] = "string",
                                ["description"] = "Optional unique workflow step identifier for this item. In DIRECT, when one item corresponds to one semantic target, pass that target_id as step_id so runtime can close the exact target without inference."
                            },
                            ["depends_on"] = new Dictionary<string, object>
                            {
                                ["type"] = "array",
                                ["items"] = new Dictionary<string, object> { ["type"] = "string" },
                                ["description"] = "Optional step_id values of earlier operations, including earlier successful items in this batch."
                            }
                        },
                        ["required"] = new[] { "arguments" },
                        ["additionalProperties"] = false
                    }
                },
                ["stop_on_error"] = new Dictionary<string, object>
                {
                    ["type"] = "boolean",
                    ["default"] = true,
                    ["description"] = "Stop after the first failed item. The batch is not atomic: already successful items are not rolled back automatically."
                }
            };
            // At the top level only operation_input_id and items are required, and stop_on_error
            // may be omitted. Unlike the item objects, the top level sets additionalProperties to
            // true, so unknown top-level keys are not rejected by the schema.
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "model_prepare_operations_batch",
                    Description = "Execute a homogeneous batch: one operation_input_id, one operation_code, one protected execution_target, and 2-50 different arguments items. Prefer this tool when the AI already knows that several independent changes repeat the same operation on the same target (for example several saved selections in one dictionary). Items are validated and executed sequentially using the normal live operation contract. The batch is not atomic; stop_on_error defaults to true.",
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = ticketSchema,
                        ["required"] = new[] { "operation_input_id", "items" },
                        ["additionalProperties"] = true
                    }
                }
            };
        }
        /// <summary>
        /// Describes model_prepare_operations_group, a package of 1 to 100 steps in which each step
        /// can name its own operation_code or ticket. Steps are linked through step_id, depends_on
        /// and the *_from_step references.
        /// </summary>
        static AIToolDefinition CreatePrepareOperationsGroupDefinition()
        {
            // Most step fields declare the type pair string and null, so a model may send an
            // explicit null instead of leaving the key out. The optional string reader
            // GetOptionalString treats a null or blank value the same as a missing one.
            var stepSchema = new Dictionary<string, object>
            {
                ["step_id"] = new Dictionary<string, object>
                {
                    ["type"] = "string",
                    ["minLength"] = 1,
                    ["description"] = "Unique operation step inside this package. Use stable logical names. New objects created by this step may be reused only inside the same package through target_from_step/parent_from_step; legacy ${step_id.createdGnCode} remains supported for compatibility."
                },
                ["target_id"] = new Dictionary<string, object>
                {
                    ["type"] = new[] { "string", "null" },
                    ["description"] = "Semantic DIRECT/DESIGN execution target_id. Reuse the target_id supplied by runtime; several native operations (create/description/properties) may share one target_id."
                },
                ["operation_input_id"] = new Dictionary<string, object>
                {
                    ["type"] = new[] { "string", "null" },
                    ["description"] = "Optional already prepared ticket. If absent, runtime obtains a fresh live ticket lazily from operation_code immediately before this item executes."
                },
                ["operation_code"] = new Dictionary<string, object>
                {
                    ["type"] = new[] { "string", "null" },
                    ["description"] = "Native operation selected from the runtime shortlist/schema. Required when operation_input_id is absent. Different items may use different operation_code values."
                },
                ["target_from_step"] = new Dictionary<string, object>
                {
                    ["type"] = new[] { "string", "null" },
                    ["description"] = "Package-local reference used ONLY when this operation works on a NEW object created by an earlier step of this same package. Runtime resolves createdGnCode and obtains a fresh live ticket. Omit for pre-existing objects."
                },
                ["parent_from_step"] = new Dictionary<string, object>
                {
                    ["type"] = new[] { "string", "null" },
                    ["description"] = "Package-local reference used ONLY when a create operation's parent is a NEW object created by an earlier step of this same package. Runtime resolves createdGnCode and obtains the create ticket with that parent. Omit for pre-existing parents."
                },
                ["object_id"] = new Dictionary<string, object>
                {
                    ["type"] = new[] { "string", "null" },
                    ["description"] = "Legacy/direct physical object id. Use only for an already existing object when a direct id is explicitly required by a legacy path. For a NEW object created earlier in this package use target_from_step or reuse the same target_id plus depends_on(create step) for its follow-up; do not write ${step.createdGnCode} in normal packages."
                },
                ["parent_object_id"] = new Dictionary<string, object>
                {
                    ["type"] = new[] { "string", "null" },
                    ["description"] = "Legacy/direct physical parent hint. For an already existing parent a direct id may be used by legacy paths. If the parent is NEW and created earlier in this package use parent_from_step; do not write a future GnCode."
                },
                ["arguments"] = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["description"] = "Operation-specific semantic values chosen by AI from the live schema and user/DESIGN semantics. Do not duplicate technical self/parent ids for objects created earlier in this package: runtime gets a fresh ticket after the dependency and merges its arguments_template (objCode/gnCode/parentCode/etc.). Legacy ${step_id.outputField} remains accepted only for compatibility."
                },
                ["depends_on"] = new Dictionary<string, object>
                {
                    ["type"] = "array",
                    ["items"] = new Dictionary<string, object> { ["type"] = "string" },
                    ["description"] = "Optional package-local dependencies on EARLIER steps. target_from_step/parent_from_step and legacy ${step_id...} references are treated as the same technical dependency. Runtime validates availability but never reorders items."
                }
            };
            // Each item needs step_id and arguments. The anyOf requires at least one of
            // operation_input_id or operation_code, and because it is anyOf rather than oneOf, an
            // item may also carry both. Extra keys are rejected both in items and at the top
            // level.
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "model_prepare_operations_group",
                    Description = "Compatibility mutation package for standalone/older workflows. It is NOT used by the common DIRECT/DESIGN level 2 executor. Common execution validates its own native package first and supports only explicit tN -> createdGnCode binding for new MSHGnTypes objects.",
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>
                        {
                            ["items"] = new Dictionary<string, object>
                            {
                                ["type"] = "array",
                                ["minItems"] = 1,
                                ["maxItems"] = 100,
                                ["items"] = new Dictionary<string, object>
                                {
                                    ["type"] = "object",
                                    ["properties"] = stepSchema,
                                    ["required"] = new[] { "step_id", "arguments" },
                                    ["additionalProperties"] = false,
                                    ["anyOf"] = new object[]
                                    {
                                        new Dictionary<string, object>{ ["required"]=new[]{"operation_input_id"}},
                                        new Dictionary<string, object>{ ["required"]=new[]{"operation_code"}}
                                    }
                                }
                            }
                        },
                        ["required"] = new[] { "items" },
                        ["additionalProperties"] = false
                    }
                }
            };
        }
        /// <summary>
        /// Wraps a caller-supplied property map in an object schema. Because required is a params
        /// array, calling it with no names yields an empty required list. It sets no
        /// additionalProperties key.
        /// </summary>
        static AIToolDefinition CreateReadToolDefinition(string name, string description, Dictionary<string, object> properties, params string[] required)
        {
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = name,
                    Description = description,
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = properties,
                        ["required"] = required
                    }
                }
            };
        }
        /// <summary>
        /// Builds the generic single-operation schema from operation_code, target, arguments,
        /// step_id and depends_on, and the caller decides which of them are required. Inside target
        /// only objectType is required. The scope default of WholeObject matches the default that
        /// ParseTarget writes when scope is missing.
        /// </summary>
        static AIToolDefinition CreateDefinition(string name, string description, string[] required)
        {
            return new AIToolDefinition { Function = new AIToolFunctionDefinition { Name = name, Description = description, Parameters = new Dictionary<string, object>
            {
                ["type"]="object",["properties"]=new Dictionary<string,object>
                {
                    ["operation_code"]=new Dictionary<string,object>{["type"]="string"},
                    ["target"]=new Dictionary<string, object>{["type"]="object",["description"]="MShOperationTarget. scope is a string enum and defaults to WholeObject when omitted.",["additionalProperties"]=false,["properties"]=new Dictionary<string, object>
                    {
                        ["objectType"]=new Dictionary<string, object>{["type"]="string",["minLength"]=1},
                        ["objectId"]=new Dictionary<string, object>{["type"]="string"},
                        ["scope"]=new Dictionary<string, object>{["type"]="string",["enum"]=new[]{"WholeObject","ObjectPart"},["default"]="WholeObject"},
                        ["partType"]=new Dictionary<string, object>{["type"]="string"},
                        ["partId"]=new Dictionary<string, object>{["type"]="string"},
                        ["partPath"]=new Dictionary<string, object>{["type"]="string"}
                    },["required"]=new[]{"objectType"}},
                    ["arguments"]=new Dictionary<string,object>{["type"]="object",["description"]="Operation arguments matching model_get_operation_schema. Exact strings like ${step_id.createdGnCode} are resolved from earlier successful steps."},
                    ["step_id"]=new Dictionary<string,object>{["type"]="string",["description"]="Unique workflow step identifier. Required when later steps reference this operation result."},
                    ["depends_on"]=new Dictionary<string,object>{["type"]="array",["items"]=new Dictionary<string,object>{["type"]="string"},["description"]="Optional step_id values of earlier operations that must have completed successfully."}
                },["required"]=required
            }}};
        }
        /// <summary>
        /// The JObject string indexer matches the property name exactly, so the key must be spelled
        /// "target". By contrast, depends_on and the string getters below look up their keys
        /// ignoring case.
        /// </summary>
        static MShOperationTarget ParseTarget(JObject args)
        {
            return ParseTarget(args == null ? null : args["target"]);
        }
        /// <summary>
        /// Normalizes target.scope to the canonical enum name and then deserializes the object into
        /// MShOperationTarget. A missing target, or one that is not a JSON object, is rejected
        /// before any parsing.
        /// </summary>
        static MShOperationTarget ParseTarget(JToken token)
        {
            if (token == null || token.Type != JTokenType.Object)
            {
                throw new InvalidOperationException("Не задан объект target операции.");
            }

            // Works on a deep clone so that rewriting scope never changes the arguments object the
            // caller still holds.
            var normalized = (JObject)token.DeepClone();
            // The lookup ignores case, so "Scope" or "SCOPE" is found as well.
            var scopeToken = normalized.GetValue("scope", StringComparison.OrdinalIgnoreCase);
            // A missing scope, an explicit null, or a blank string all fall back to WholeObject,
            // which makes the field optional in practice.
            if (scopeToken == null ||
                scopeToken.Type == JTokenType.Null ||
                (scopeToken.Type == JTokenType.String && string.IsNullOrWhiteSpace(scopeToken.Value<string>())))
            {
                normalized["scope"] = MShOperationTargetScope.WholeObject.ToString();
            }
            else if (scopeToken.Type == JTokenType.String)
            {
                // Enum.TryParse with ignoreCase accepts names in any casing, so "wholeobject" is
                // rewritten as "WholeObject". It also accepts numeric strings, and IsDefined then
                // rejects a number that names no member.
                MShOperationTargetScope parsedScope;
                if (!Enum.TryParse(scopeToken.Value<string>(), true, out parsedScope) ||
                    !Enum.IsDefined(typeof(MShOperationTargetScope), parsedScope))
                    throw new InvalidOperationException("target.scope должен быть строкой WholeObject или ObjectPart.");
                normalized["scope"] = parsedScope.ToString();
            }
            else
            {
                // Numbers, booleans and objects are rejected here even if their value could map to
                // a member, because only the string form is allowed.
                throw new InvalidOperationException("target.scope должен быть строкой WholeObject или ObjectPart.");
            }

            // After deserialization only objectType is checked, and it must be non-blank. The
            // error text mentions objectId, but objectId is not validated in this method.
            var target = normalized.ToObject<MShOperationTarget>();
            if (target == null || string.IsNullOrWhiteSpace(target.ObjectType))
                throw new InvalidOperationException("В target должен быть задан objectType. Для GnCreate_* objectId может быть пустым; для остальных операций он обязателен.");
            return target;
        }
        /// <summary>
        /// Reads the exact key "arguments" and hands the token to the overload that does the
        /// validation.
        /// </summary>
        static string GetArgumentsJson(JObject args)
        {
            return GetArgumentsJson(args == null ? null : args["arguments"]);
        }
        /// <summary>
        /// Returns compact JSON with Formatting.None, for example "{}" for an empty object.
        /// ParseArguments can read this text back. Arrays, strings and null are rejected rather
        /// than wrapped.
        /// </summary>
        static string GetArgumentsJson(JToken token)
        {
            if (token == null || token.Type != JTokenType.Object)
                throw new InvalidOperationException("Аргументы операции должны передаваться в поле arguments как JSON-объект.");
            return token.ToString(Formatting.None);
        }
        /// <summary>
        /// A missing or null depends_on gives an empty list, and any other non-array value throws.
        /// Each element must be a JSON string, and its index appears in the field name of the
        /// error. Blank entries are skipped and the rest are trimmed. Duplicates are then removed
        /// with ordinal comparison, keeping the order of first occurrence. For example ["a"," a
        /// ","","b"] becomes ["a","b"].
        /// </summary>
        static List<string> GetDependencies(JObject args)
        {
            var token = args == null ? null : args.GetValue("depends_on", StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null) return new List<string>();
            var array = token as JArray;
            if (array == null) throw JsonTypeValidationFailure("depends_on", "array of strings", token);
            var result = new List<string>();
            for (var i = 0; i < array.Count; i++)
            {
                var item = array[i];
                if (item == null || item.Type != JTokenType.String)
                    throw JsonTypeValidationFailure("depends_on[" + i.ToString() + "]", "string", item);
                var value = item.Value<string>();
                if (!string.IsNullOrWhiteSpace(value)) result.Add(value.Trim());
            }
            return result.Distinct(StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// A missing key, a null value, a non-string value and a blank string each throw a
        /// validation failure with its own expected text. A JSON number such as 5 is rejected
        /// rather than converted, and a valid value comes back trimmed.
        /// </summary>
        static string GetRequiredString(JObject args, string name)
        {
            var token = args == null ? null : args.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
                throw JsonTypeValidationFailure(name, "required non-empty string", token);
            if (token.Type != JTokenType.String)
                throw JsonTypeValidationFailure(name, "string", token);
            var value = token.Value<string>();
            if (string.IsNullOrWhiteSpace(value))
                throw JsonTypeValidationFailure(name, "required non-empty string", token);
            return value.Trim();
        }
        /// <summary>
        /// Missing, null and blank values all map to null, so callers only need one check. A
        /// non-string value still throws, and a non-blank value is returned trimmed.
        /// </summary>
        static string GetOptionalString(JObject args, string name)
        {
            var token = args == null ? null : args.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type != JTokenType.String)
                throw JsonTypeValidationFailure(name, "string or null", token);
            var value = token.Value<string>();
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        /// <summary>
        /// Creates the exception that the JSON shape checks throw. When the exception carries an
        /// Issue, the issue is marked json_argument_invalid for manual correction, and a JSON
        /// pointer is derived from the field name. Indexed names such as "depends_on[2]" from
        /// GetDependencies are passed to ConvertValidationFieldToJsonPointer unchanged.
        /// </summary>
        static AIModelOperationValidationException JsonTypeValidationFailure(string field, string expected, JToken received)
        {
            var ex = new AIModelOperationValidationException(
                field,
                expected,
                received,
                "Поле '" + field + "' имеет неверный JSON-тип/значение. Ожидается " + expected + ".");
            if (ex.Issue != null)
            {
                ex.Issue.Code = "json_argument_invalid";
                ex.Issue.JsonPointer = ConvertValidationFieldToJsonPointer(field);
                ex.Issue.ResolutionType = "manual_correction";
                ex.Issue.Instruction = "Исправь только JSON-форму этого поля по live tool schema.";
            }
            return ex;
        }
        /// <summary>
        /// Yields the successfully executed operations of a plan, first from the per-request list
        /// and then from the stored plan. This is an iterator, so both dictionaries are read only
        /// while the caller enumerates the result, not when the method is called. When
        /// GetRequestOperationsUnsafe has reused plan.Operations as the request list, both passes
        /// walk the same list and each operation is yielded twice.
        /// </summary>
        IEnumerable<AIPreparedModelOperation> GetCompletedOperationsUnsafe(string planId)
        {
            List<AIPreparedModelOperation> immediateOperations;
            if (requestOperations.TryGetValue(planId, out immediateOperations))
            {
                foreach (var operation in immediateOperations)
                    if (operation != null && operation.State == AIOperationPlanItemState.Executed &&
                        operation.ExecutionResult != null && operation.ExecutionResult.Success)
                        yield return operation;
            }
            AIExecutionPlan plan;
            if (plans.TryGetValue(planId, out plan) && plan.Operations != null)
            {
                foreach (var operation in plan.Operations)
                    if (operation != null && operation.State == AIOperationPlanItemState.Executed &&
                        operation.ExecutionResult != null && operation.ExecutionResult.Success)
                        yield return operation;
            }
        }

        /// <summary>
        /// Gets the request list for a plan, creating it on first use. If a plan exists, its
        /// Operations list, created here if null, is reused as the request list, so operations
        /// added to it become part of the plan. Otherwise a detached list is created. Either way
        /// the list is cached in requestOperations, so later calls return the same instance.
        /// </summary>
        List<AIPreparedModelOperation> GetRequestOperationsUnsafe(string planId)
        {
            List<AIPreparedModelOperation> operations;
            if (!requestOperations.TryGetValue(planId, out operations))
            {
                AIExecutionPlan plan;
                if (plans.TryGetValue(planId, out plan))
                {
                    if (plan.Operations == null) plan.Operations = new List<AIPreparedModelOperation>();
                    operations = plan.Operations;
                }
                else
                {
                    // Standalone tool-context fallback.
                    operations = new List<AIPreparedModelOperation>();
                }
                requestOperations[planId] = operations;
            }
            return operations;
        }

        /// <summary>
        /// Gets the step map for a plan, created lazily. Its keys compare without regard to case,
        /// so "Step1" and "step1" name the same step.
        /// </summary>
        Dictionary<string, AIPreparedModelOperation> GetWorkflowStepsUnsafe(string planId)
        {
            Dictionary<string, AIPreparedModelOperation> steps;
            if (!workflowSteps.TryGetValue(planId, out steps))
            {
                steps = new Dictionary<string, AIPreparedModelOperation>(StringComparer.OrdinalIgnoreCase);
                workflowSteps[planId] = steps;
            }
            return steps;
        }

        /// <summary>
        /// A blank stepId is ignored, so unnamed operations are never stored. Storing an existing
        /// id overwrites the earlier entry.
        /// </summary>
        void StoreWorkflowStep(string planId, string stepId, AIPreparedModelOperation operation)
        {
            if (string.IsNullOrWhiteSpace(stepId)) return;
            lock (planSync)
            {
                StoreWorkflowStepUnsafe(planId, stepId, operation);
            }
        }

        /// <summary>
        /// Repeats the blank check, because callers may reach this method directly without going
        /// through StoreWorkflowStep.
        /// </summary>
        void StoreWorkflowStepUnsafe(string planId, string stepId, AIPreparedModelOperation operation)
        {
            if (!string.IsNullOrWhiteSpace(stepId)) GetWorkflowStepsUnsafe(planId)[stepId] = operation;
        }

        /// <summary>
        /// A null list counts as no dependencies. Each id must exist in steps, looked up with the
        /// dictionary's own comparer. It must either have executed successfully or be prepared and
        /// still awaiting confirmation, so a later step can build on an earlier step that is not
        /// yet confirmed.
        /// </summary>
        static void EnsureDependenciesSucceeded(IEnumerable<string> dependencyStepIds, IDictionary<string, AIPreparedModelOperation> steps)
        {
            foreach (var stepId in dependencyStepIds ?? Array.Empty<string>())
            {
                AIPreparedModelOperation step;
                if (!steps.TryGetValue(stepId, out step)) throw new InvalidOperationException("Не найден предыдущий шаг workflow '" + stepId + "'.");
                var preparedForConfirmation = step.RequiresConfirmation && step.State == AIOperationPlanItemState.Prepared;
                var executed = step.State == AIOperationPlanItemState.Executed &&
                               step.ExecutionResult != null && step.ExecutionResult.Success;
                if (!preparedForConfirmation && !executed)
                    throw new InvalidOperationException("Предыдущий шаг workflow '" + stepId + "' не завершен успешно и не подготовлен к подтверждению.");
            }
        }

        /// <summary>
        /// Resolves target_from_step and parent_from_step to the code of a newly created object.
        /// The referenced step must have succeeded, and its operation code must start with
        /// GnCreate_, checked ignoring case. Its output must contain a non-blank createdGnCode.
        /// </summary>
        static string GetSuccessfulPackageStepObjectId(IDictionary<string, AIPreparedModelOperation> steps, string stepId)
        {
            if (steps == null || string.IsNullOrWhiteSpace(stepId))
                throw new InvalidOperationException("Не указан package step для временной ссылки на новый объект.");
            AIPreparedModelOperation step;
            if (!steps.TryGetValue(stepId, out step) || step == null || step.ExecutionResult == null || !step.ExecutionResult.Success)
                throw new InvalidOperationException("Невозможно получить object_id: шаг package '" + stepId + "' еще не выполнен успешно.");
            if (string.IsNullOrWhiteSpace(step.OperationCode) || !step.OperationCode.StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Package-local target_from_step/parent_from_step может ссылаться только на successful GnCreate_* step. Шаг '" + stepId + "' не является create.");
            // If the output is not JSON, ParseOutput wraps it under "raw". There is then no
            // createdGnCode, and a missing token converts to an empty string, so the check below
            // throws.
            var output = ParseOutput(step.ExecutionResult);
            var value = Convert.ToString(output.GetValue("createdGnCode", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(value))
                throw new InvalidOperationException("Успешный create step package '" + stepId + "' не вернул createdGnCode.");
            return value;
        }

        /// <summary>
        /// Returns a deep copy of source in which every string value carrying ${step.path}
        /// references is resolved against the successful steps. For example, with output
        /// {"createdGnCode":42}, the value "${s1.createdGnCode}" becomes the number 42, and
        /// "id-${s1.createdGnCode}" becomes "id-42". Any reference that cannot be resolved throws,
        /// so a partly resolved result is never returned.
        /// </summary>
        static JToken ResolvePlaceholders(JToken source, IDictionary<string, AIPreparedModelOperation> steps)
        {
            if (source == null) return null;
            var clone = source.DeepClone();
            var container = clone as JContainer;
            // A lone value has no descendants, so the clone itself is the only candidate.
            IEnumerable<JToken> tokens = container != null ? container.DescendantsAndSelf() : new[] { clone };
            // ToList takes a snapshot of the string values first, because replacing tokens inside
            // the tree during a live enumeration would change the sequence being iterated.
            foreach (var value in tokens.OfType<JValue>().Where(x => x.Type == JTokenType.String).ToList())
            {
                // The step id may contain letters, digits, underscore, colon and hyphen. The path
                // may contain letters, digits, underscore, dot and hyphen, and spaces are not
                // allowed anywhere in a reference.
                string text = Convert.ToString(value.Value);
                // A JSON token whose whole value is a step reference must be replaced
                // with the referenced JSON token itself. String interpolation is still
                // used afterwards only for longer strings containing embedded references.
                var whole = System.Text.RegularExpressions.Regex.Match(
                    text ?? string.Empty,
                    "^\\$\\{(?<step>[A-Za-z0-9_:\\-]+)\\.(?<path>[A-Za-z0-9_.-]+)\\}$");
                if (whole.Success)
                {
                    // A whole-value reference keeps the JSON type of the referenced token, such as
                    // a number, object or array, instead of turning it into text.
                    var referenced = GetStepOutputToken(steps, whole.Groups["step"].Value, whole.Groups["path"].Value);
                    // The clone detaches the referenced value from the parsed output object before
                    // it is placed into the arguments tree.
                    value.Replace(referenced.DeepClone());
                    continue;
                }
                // Inside a longer string, string results are inserted as plain text and any other
                // token is inserted as compact JSON. For example, an object result {"a":1} appears
                // as the text {"a":1} inside the surrounding string.
                string replaced = System.Text.RegularExpressions.Regex.Replace(text ?? string.Empty, "\\$\\{(?<step>[A-Za-z0-9_:\\-]+)\\.(?<path>[A-Za-z0-9_.-]+)\\}", match =>
                {
                    var token = GetStepOutputToken(steps, match.Groups["step"].Value, match.Groups["path"].Value);
                    return token.Type == JTokenType.String ? Convert.ToString(token.Value<string>()) : token.ToString(Formatting.None);
                });
                // Strings that contain no reference are written back with the same text.
                value.Value = replaced;
            }
            return clone;
        }

        /// <summary>
        /// Looks up the step again, so it throws if that step is missing or did not succeed, even
        /// after an earlier availability check. A leading "output." is stripped, so
        /// "output.createdGnCode" and "createdGnCode" select the same field.
        /// </summary>
        static JToken GetStepOutputToken(IDictionary<string, AIPreparedModelOperation> steps, string stepId, string path)
        {
            AIPreparedModelOperation step;
            if (!steps.TryGetValue(stepId, out step) || step.ExecutionResult == null || !step.ExecutionResult.Success)
                throw new InvalidOperationException("Невозможно разрешить ссылку: шаг '" + stepId + "' не выполнен успешно.");
            var output = ParseOutput(step.ExecutionResult);
            var normalized = path.StartsWith("output.", StringComparison.OrdinalIgnoreCase) ? path.Substring("output.".Length) : path;
            // With errorWhenNoMatch set to false, a missing field returns null instead of
            // throwing, which lets the next line raise a message that names the step and the
            // field.
            var result = output.SelectToken(normalized, false);
            if (result == null) throw new InvalidOperationException("В результате шага '" + stepId + "' отсутствует поле '" + normalized + "'.");
            return result;
        }

        static JObject ParseArguments(string argumentsJson)
        {
            // Blank stored arguments are treated as an empty object rather than an error.
            if (string.IsNullOrWhiteSpace(argumentsJson)) return new JObject();
            try { return JObject.Parse(argumentsJson); }
            catch (JsonReaderException ex) { throw new InvalidOperationException("Сохраненные аргументы операции должны быть JSON-объектом: " + ex.Message, ex); }
        }

        /// <summary>
        /// Never throws on content. A null result or blank output gives an empty object, and text
        /// that is not valid JSON is wrapped, so "ok" becomes {"raw":"ok"}. Callers therefore see a
        /// missing field rather than a parse failure.
        /// </summary>
        static JObject ParseOutput(AIModelOperationExecutionResult result)
        {
            if (result == null || string.IsNullOrWhiteSpace(result.OutputJson)) return new JObject();
            try { return JObject.Parse(result.OutputJson); }
            catch (JsonReaderException) { return new JObject { ["raw"] = result.OutputJson }; }
        }
    }
}
