/*
 * Defines the data model for operations run against stored objects: the operation definition with
 * its parameters, the target, the request, the result, the record of an executed operation and the
 * context handed to a handler. The definition also renders itself for an AI caller in two ways.
 * GetAiExpectedStructureJson gives a flat summary of arguments. GetAiJsonSchema builds a JSON
 * Schema with one property per parameter via BuildParameterJsonSchema, then walks the whole tree
 * with ApplyAiFieldMethodologyRecursive to fill in x-ai-* hints. Both renderings share
 * InferAiStateSemantics and GetExecutionPolicy, so changes there alter both outputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    public class MShOperationDefinition
    {
        public string OperationCode { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string AiDescription { get; set; }
        public string AiStateSemantics { get; set; } // PATCH / FULL_REPLACE / CREATE / DELETE / MOVE.
        public string AiMissingFieldPolicy { get; set; }
        public string AiDataSourcePolicy { get; set; }
        public MShOperationParentPolicy ParentPolicy { get; set; }
        public bool UseUiInput { get; set; }
        public string RelatedObjectType { get; set; }
        public string RelatedObjectTypeName { get; set; }
        public int RelatedGnType { get; set; }
        public string UiKey { get; set; }
        public string UiDescription { get; set; }
        public List<MShOperationParameterDefinition> Parameters { get; private set; }
        public IMShOperationHandler Handler { get; set; }

        public bool IsAdministratorOperation { get; set; }
        public bool AddToPendingOperations { get; set; }
        public bool AllowRollback { get; set; }
        public bool SupportsDirectAiExecution { get; set; }

        /// <summary>
        /// Defaults give a user-runnable operation that goes to pending operations, allows rollback
        /// and supports direct AI execution, so GetExecutionPolicy returns
        /// execute_immediately_with_rollback until a caller changes a flag. Parameters is created
        /// here once; its setter is private, so callers add to this list rather than replace it.
        /// </summary>
        public MShOperationDefinition()
        {
            Parameters = new List<MShOperationParameterDefinition>();
            ParentPolicy = MShOperationParentPolicy.None;
            IsAdministratorOperation = false;
            AddToPendingOperations = true;
            AllowRollback = true;
            SupportsDirectAiExecution = true;
            AiDataSourcePolicy = "target_spec -> user_prompt -> operation methodology -> factual live data only when required";
        }

        /// <summary>
        /// Returns an indented JSON summary with operation metadata, an args object keyed by
        /// parameter name and a required array. Unlike GetAiJsonSchema, it does not infer state
        /// semantics when AiStateSemantics is blank; that field is emitted as an empty string.
        /// </summary>
        public string GetAiExpectedStructureJson()
        {
            var root = new JObject();
            root["operationCode"] = OperationCode ?? string.Empty;
            root["displayName"] = DisplayName ?? string.Empty;
            // Falls back from AiDescription to Description to an empty string, so a null
            // AiDescription shows the ordinary description.
            root["description"] = AiDescription ?? Description ?? string.Empty;
            root["relatedObjectType"] = RelatedObjectType ?? string.Empty;
            root["relatedObjectTypeName"] = RelatedObjectTypeName ?? string.Empty;
            root["relatedGnType"] = RelatedGnType;
            root["isAdministratorOperation"] = IsAdministratorOperation;
            root["addToPendingOperations"] = AddToPendingOperations;
            root["allowRollback"] = AllowRollback;
            root["supportsDirectAiExecution"] = SupportsDirectAiExecution;
            root["parentPolicy"] = ParentPolicy.ToString();
            root["aiStateSemantics"] = AiStateSemantics ?? string.Empty;
            root["aiMissingFieldPolicy"] = AiMissingFieldPolicy ?? string.Empty;
            root["aiDataSourcePolicy"] = AiDataSourcePolicy ?? string.Empty;
            // Always true in this output, whatever the definition holds.
            root["targetRequired"] = true;
            root["executionPolicy"] = GetExecutionPolicy();

            var argsObject = new JObject();
            var required = new JArray();
            foreach (MShOperationParameterDefinition parameter in Parameters)
            {
                var parameterObject = new JObject();
                // Date maps to the name date here, while the schema builder writes type string
                // with format date for the same parameter.
                parameterObject["type"] = GetJsonTypeName(parameter.ParameterType);
                // A parameter counts as required if either flag is set, so IsRequiredForAiOnly
                // alone is enough to list it in required.
                parameterObject["required"] = parameter.IsRequired || parameter.IsRequiredForAiOnly;
                parameterObject["description"] = parameter.Description ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(parameter.AiRequirement)) parameterObject["aiRequirement"] = parameter.AiRequirement;
                if (!string.IsNullOrWhiteSpace(parameter.AiSource)) parameterObject["aiSource"] = parameter.AiSource;
                if (!string.IsNullOrWhiteSpace(parameter.AiIfMissing)) parameterObject["aiIfMissing"] = parameter.AiIfMissing;
                if (!string.IsNullOrWhiteSpace(parameter.AiOmitEffect)) parameterObject["aiOmitEffect"] = parameter.AiOmitEffect;
                if (!string.IsNullOrWhiteSpace(parameter.AiExplicitNullSemantics)) parameterObject["aiExplicitNullSemantics"] = parameter.AiExplicitNullSemantics;
                // The default and schema are deep-cloned so the definition's own tokens are not
                // placed into the output tree.
                if (parameter.DefaultValue != null) parameterObject["default"] = parameter.DefaultValue.DeepClone();
                if (!string.IsNullOrWhiteSpace(parameter.ExtendedDescription)) parameterObject["extendedDescription"] = parameter.ExtendedDescription;
                if (parameter.JsonSchema != null) parameterObject["jsonSchema"] = parameter.JsonSchema.DeepClone();
                // Entries are keyed by Name, so a repeated name overwrites the earlier args entry
                // while the required array gets the name twice.
                argsObject[parameter.Name] = parameterObject;
                if (parameter.IsRequired || parameter.IsRequiredForAiOnly) required.Add(parameter.Name);
            }

            root["args"] = argsObject;
            root["required"] = required;
            return root.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Builds a JSON Schema object for the operation's arguments. Each parameter becomes a
        /// property built by BuildParameterJsonSchema. The recursive pass then fills any x-ai-*
        /// keys still missing at every nesting level.
        /// </summary>
        public string GetAiJsonSchema()
        {
            var root = new JObject();
            root["$schema"] = "https://json-schema.org/draft/2020-12/schema";
            root["type"] = "object";
            root["title"] = DisplayName ?? OperationCode ?? "Operation arguments";
            root["description"] = AiDescription ?? Description ?? string.Empty;
            // Forbids argument names that are not declared parameters.
            root["additionalProperties"] = false;
            root["x-target-required"] = true;
            root["x-parent-policy"] = ParentPolicy.ToString();
            // An explicit AiStateSemantics wins; only a blank one is inferred from OperationCode.
            // The same choice is passed to the recursive pass, so both always agree.
            root["x-ai-state-semantics"] = string.IsNullOrWhiteSpace(AiStateSemantics) ? InferAiStateSemantics() : AiStateSemantics;
            // A blank AiMissingFieldPolicy is replaced by a built-in instruction text.
            root["x-ai-missing-field-policy"] = !string.IsNullOrWhiteSpace(AiMissingFieldPolicy) ? AiMissingFieldPolicy : "Required parameters must be supplied or derived exactly as their field schema permits. Optional parameters must follow field default/omit semantics; do not invent factual values.";
            root["x-ai-data-source-policy"] = AiDataSourcePolicy ?? string.Empty;
            root["x-supports-direct-ai-execution"] = SupportsDirectAiExecution;
            root["x-execution-policy"] = GetExecutionPolicy();

            var properties = new JObject();
            var required = new JArray();
            foreach (MShOperationParameterDefinition parameter in Parameters)
            {
                JObject jsonSchema = BuildParameterJsonSchema(parameter);
                properties[parameter.Name] = jsonSchema;
                if (parameter.IsRequired || parameter.IsRequiredForAiOnly) required.Add(parameter.Name);
            }

            root["properties"] = properties;
            root["required"] = required;
            // This runs after BuildParameterJsonSchema has already set x-ai-requirement and
            // x-ai-if-missing on each top-level property. At that level it therefore mainly adds
            // x-ai-source and x-ai-omit-effect. Nested fields from a parameter's JsonSchema get
            // the full treatment.
            ApplyAiFieldMethodologyRecursive(root, string.IsNullOrWhiteSpace(AiStateSemantics) ? InferAiStateSemantics() : AiStateSemantics);
            return root.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Fills x-ai-requirement, x-ai-source, x-ai-if-missing and x-ai-omit-effect on each
        /// property schema, but only where the key is absent, so values set earlier always win. It
        /// then recurses into each property, into items, and into one branch list. Tokens that are
        /// not JSON objects, such as an items array, are skipped by the early return.
        /// </summary>
        private static void ApplyAiFieldMethodologyRecursive(JToken schemaToken, string stateSemantics)
        {
            JObject schema = schemaToken as JObject;
            if (schema == null) return;

            JObject properties = schema["properties"] as JObject;
            // Required names are matched case-insensitively, and blank or null entries in the
            // required array are ignored.
            HashSet<string> required = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            JArray requiredArray = schema["required"] as JArray;
            if (requiredArray != null)
            {
                foreach (JToken item in requiredArray)
                {
                    string value = item == null ? null : item.Value<string>();
                    if (!string.IsNullOrWhiteSpace(value)) required.Add(value);
                }
            }

            if (properties != null)
            {
                // Iterates a snapshot of the properties while their child schemas are edited in
                // place.
                foreach (JProperty property in properties.Properties().ToList())
                {
                    JObject fieldSchema = property.Value as JObject;
                    if (fieldSchema == null) continue;
                    bool isRequired = required.Contains(property.Name);
                    string requirement = fieldSchema.Value<string>("x-ai-requirement");
                    // Inferred requirement order: a required name gives REQUIRED, then a default
                    // gives OPTIONAL_DEFAULT, then a PATCH operation gives OPTIONAL_PRESERVE, else
                    // OPTIONAL. Example: a nested optional field without default in a PATCH
                    // operation becomes OPTIONAL_PRESERVE. A top-level optional parameter arrives
                    // with OPTIONAL already set, so it never becomes OPTIONAL_PRESERVE.
                    if (string.IsNullOrWhiteSpace(requirement))
                    {
                        if (isRequired) requirement = "REQUIRED";
                        else if (fieldSchema["default"] != null) requirement = "OPTIONAL_DEFAULT";
                        else if (string.Equals(stateSemantics, "PATCH", StringComparison.OrdinalIgnoreCase)) requirement = "OPTIONAL_PRESERVE";
                        else requirement = "OPTIONAL";
                        fieldSchema["x-ai-requirement"] = requirement;
                    }
                    if (fieldSchema["x-ai-source"] == null)
                    {
                        // Only RUNTIME_IDENTITY fields get the runtime/adapter source; every other
                        // requirement gets the default source chain, which matches the constructor
                        // default of AiDataSourcePolicy.
                        fieldSchema["x-ai-source"] = string.Equals(requirement, "RUNTIME_IDENTITY", StringComparison.OrdinalIgnoreCase) ? "Runtime/adapter" : "target_spec -> user_prompt -> operation methodology -> factual live data only when required";
                    }
                    // Chooses the missing-value instruction by requirement label. Labels not
                    // listed, including plain REQUIRED and OPTIONAL, fall to the last branch,
                    // which decides by required membership or a REQUIRED label.
                    if (fieldSchema["x-ai-if-missing"] == null)
                    {
                        if (string.Equals(requirement, "RUNTIME_IDENTITY", StringComparison.OrdinalIgnoreCase)) fieldSchema["x-ai-if-missing"] = "Do not invent or request a second identity; Runtime/adapter derives it mechanically.";
                        else if (string.Equals(requirement, "OPTIONAL_PRESERVE", StringComparison.OrdinalIgnoreCase)) fieldSchema["x-ai-if-missing"] = "Omit the field; preserve the current value.";
                        else if (string.Equals(requirement, "OPTIONAL_DEFAULT", StringComparison.OrdinalIgnoreCase)) fieldSchema["x-ai-if-missing"] = "Use only the documented default from this schema.";
                        else if (string.Equals(requirement, "FACTUAL_REQUIRED", StringComparison.OrdinalIgnoreCase)) fieldSchema["x-ai-if-missing"] = "Obtain the exact live factual value with the relevant grouped read; never invent it.";
                        else if (string.Equals(requirement, "DERIVED_REQUIRED", StringComparison.OrdinalIgnoreCase)) fieldSchema["x-ai-if-missing"] = "Derive it using this operation methodology from target_spec/user_prompt; read live state only if the methodology explicitly requires a fact.";
                        else if (string.Equals(requirement, "CONDITIONAL_REQUIRED", StringComparison.OrdinalIgnoreCase)) fieldSchema["x-ai-if-missing"] = "Supply it when the condition described by this field/operation applies; otherwise omit it.";
                        else if (string.Equals(requirement, "FULL_STATE", StringComparison.OrdinalIgnoreCase)) fieldSchema["x-ai-if-missing"] = "Build the complete final state required by the operation; if only a partial change is known, read the current state first.";
                        else fieldSchema["x-ai-if-missing"] = (isRequired || string.Equals(requirement, "REQUIRED", StringComparison.OrdinalIgnoreCase)) ? "The package is incomplete: obtain or derive this value exactly as the operation methodology allows; do not invent factual values." : "Optional: omit unless the requested semantic change requires this field.";
                    }
                    // Omission effect is chosen by requirement first, and the operation's state
                    // semantics only matter for non-required fields without PRESERVE or DEFAULT
                    // labels. Example: a top-level optional parameter labelled OPTIONAL in a PATCH
                    // operation gets the no-independent-change text. Under FULL_REPLACE it gets
                    // the FULL_REPLACE contract text.
                    if (fieldSchema["x-ai-omit-effect"] == null)
                    {
                        if (string.Equals(requirement, "OPTIONAL_PRESERVE", StringComparison.OrdinalIgnoreCase)) fieldSchema["x-ai-omit-effect"] = "PRESERVE current value.";
                        else if (string.Equals(requirement, "OPTIONAL_DEFAULT", StringComparison.OrdinalIgnoreCase)) fieldSchema["x-ai-omit-effect"] = "Use documented default.";
                        else if (isRequired || string.Equals(requirement, "REQUIRED", StringComparison.OrdinalIgnoreCase) || string.Equals(requirement, "DERIVED_REQUIRED", StringComparison.OrdinalIgnoreCase) || string.Equals(requirement, "FACTUAL_REQUIRED", StringComparison.OrdinalIgnoreCase)) fieldSchema["x-ai-omit-effect"] = "Required value missing; operation package is incomplete.";
                        else if (string.Equals(stateSemantics, "FULL_REPLACE", StringComparison.OrdinalIgnoreCase)) fieldSchema["x-ai-omit-effect"] = "Follow the operation FULL_REPLACE contract; omission never means preserve unless explicitly stated.";
                        else fieldSchema["x-ai-omit-effect"] = "No independent change requested for this field.";
                    }
                    ApplyAiFieldMethodologyRecursive(fieldSchema, stateSemantics);
                }
            }

            JToken items = schema["items"];
            if (items != null) ApplyAiFieldMethodologyRecursive(items, stateSemantics);
            // Only the first of oneOf, anyOf, allOf that is present as an array is visited; the
            // others in the same schema are not walked.
            JArray branches = schema["oneOf"] as JArray ?? schema["anyOf"] as JArray ?? schema["allOf"] as JArray;
            if (branches != null)
            {
                foreach (JToken branch in branches) ApplyAiFieldMethodologyRecursive(branch, stateSemantics);
            }
        }

        /// <summary>
        /// Infers semantics from substrings of OperationCode, checked in this order: Add or Create,
        /// then Delete, then Move, then Define or SetAreaDisplayedFields, else PATCH. Because the
        /// checks are ordered, a code containing both Add and Delete yields CREATE. A null or empty
        /// code yields PATCH.
        /// </summary>
        private string InferAiStateSemantics()
        {
            string code = OperationCode ?? string.Empty;
            if (code.StartsWith("GnCreate", StringComparison.OrdinalIgnoreCase) || code.IndexOf("Add", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("Create", StringComparison.OrdinalIgnoreCase) >= 0) return "CREATE";
            if (code.StartsWith("GnDelete", StringComparison.OrdinalIgnoreCase) || code.IndexOf("Delete", StringComparison.OrdinalIgnoreCase) >= 0) return "DELETE";
            if (code.StartsWith("GnMove", StringComparison.OrdinalIgnoreCase) || code.IndexOf("Move", StringComparison.OrdinalIgnoreCase) >= 0) return "MOVE";
            if (code.IndexOf("Define", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("SetAreaDisplayedFields", StringComparison.OrdinalIgnoreCase) >= 0) return "FULL_REPLACE";
            return "PATCH";
        }

        /// <summary>
        /// Maps flags to a policy name in priority order. For example, SupportsDirectAiExecution
        /// false wins over every other flag. An administrator operation without rollback gives the
        /// wait-for-confirmation policy even if AddToPendingOperations is false.
        /// AddToPendingOperations false with AllowRollback false gives
        /// execute_immediately_without_rollback. Every other combination gives
        /// execute_immediately_with_rollback.
        /// </summary>
        private string GetExecutionPolicy()
        {
            if (!SupportsDirectAiExecution) return "direct_ai_contract_required";
            if (IsAdministratorOperation && !AllowRollback) return "add_to_user_visible_plan_and_wait_confirmation";
            if (!AddToPendingOperations && !AllowRollback) return "execute_immediately_without_rollback";
            return "execute_immediately_with_rollback";
        }

        /// <summary>
        /// Starts from a deep copy of the parameter's own JsonSchema, if any, and fills only keys
        /// that copy lacks. A hand-written schema therefore overrides type, format, description,
        /// default and every x-ai-* value computed here.
        /// </summary>
        private JObject BuildParameterJsonSchema(MShOperationParameterDefinition parameter)
        {
            JObject schema = parameter != null && parameter.JsonSchema != null
                ? (JObject)parameter.JsonSchema.DeepClone()
                : new JObject();

            if (schema["type"] == null)
            {
                // JSON Schema has no date type, so Date parameters are typed as string and the
                // next step adds format date.
                schema["type"] = parameter.ParameterType == MShOperationParameterType.Date ? "string" : GetJsonTypeName(parameter.ParameterType);
            }

            if (parameter.ParameterType == MShOperationParameterType.Date && schema["format"] == null)
                schema["format"] = "date";

            // ExtendedDescription is preferred over Description here, the reverse of the summary
            // output, which uses Description and lists ExtendedDescription separately.
            if (schema["description"] == null)
                schema["description"] = parameter.ExtendedDescription ?? parameter.Description ?? string.Empty;

            if (parameter.DefaultValue != null && schema["default"] == null)
                schema["default"] = parameter.DefaultValue.DeepClone();

            // An explicit AiRequirement wins; otherwise the flags give REQUIRED, a default gives
            // OPTIONAL_DEFAULT, else OPTIONAL. Because this key is always set, the recursive pass
            // never infers OPTIONAL_PRESERVE for a top-level parameter.
            if (schema["x-ai-requirement"] == null) schema["x-ai-requirement"] = !string.IsNullOrWhiteSpace(parameter.AiRequirement) ? parameter.AiRequirement : ((parameter.IsRequired || parameter.IsRequiredForAiOnly) ? "REQUIRED" : (parameter.DefaultValue != null ? "OPTIONAL_DEFAULT" : "OPTIONAL"));
            if (!string.IsNullOrWhiteSpace(parameter.AiSource) && schema["x-ai-source"] == null) schema["x-ai-source"] = parameter.AiSource;
            if (schema["x-ai-if-missing"] == null)
            {
                if (!string.IsNullOrWhiteSpace(parameter.AiIfMissing)) schema["x-ai-if-missing"] = parameter.AiIfMissing;
                else if (parameter.IsRequired || parameter.IsRequiredForAiOnly) schema["x-ai-if-missing"] = "Required: obtain from target_spec/user_prompt or an explicitly required factual read; do not invent it.";
                else if (parameter.DefaultValue != null) schema["x-ai-if-missing"] = "Use the documented default value.";
                else schema["x-ai-if-missing"] = "Optional: omit unless the operation/field description requires a value for the requested change.";
            }
            if (!string.IsNullOrWhiteSpace(parameter.AiOmitEffect) && schema["x-ai-omit-effect"] == null) schema["x-ai-omit-effect"] = parameter.AiOmitEffect;
            // The explicit-null text goes under the key x-ai-explicit-null, while the summary
            // output calls it aiExplicitNullSemantics.
            if (!string.IsNullOrWhiteSpace(parameter.AiExplicitNullSemantics) && schema["x-ai-explicit-null"] == null) schema["x-ai-explicit-null"] = parameter.AiExplicitNullSemantics;

            return schema;
        }

        /// <summary>
        /// Values outside the listed cases fall back to string.
        /// </summary>
        private string GetJsonTypeName(MShOperationParameterType type)
        {
            switch (type)
            {
                case MShOperationParameterType.String: return "string";
                case MShOperationParameterType.Integer: return "integer";
                case MShOperationParameterType.Decimal: return "number";
                case MShOperationParameterType.Boolean: return "boolean";
                case MShOperationParameterType.Date: return "date";
                case MShOperationParameterType.Object: return "object";
                case MShOperationParameterType.Array: return "array";
                default: return "string";
            }
        }
    }

    /// <summary>
    /// Links an operation code to an object type, with flags for whether the whole object or a part
    /// of it may be targeted and an optional UI key that replaces the definition's UiKey.
    /// </summary>
    public class MShOperationBinding
    {
        public string OperationCode { get; set; }
        public string ObjectType { get; set; }
        public bool AllowWholeObject { get; set; }
        public bool AllowObjectPart { get; set; }
        public string UiKeyOverride { get; set; }
    }

    public class MShOperationParameterDefinition
    {
        public string Name { get; set; }
        /// <summary>
        /// Drives both the JSON type name and, for Date, the string-plus-format mapping in the
        /// schema.
        /// </summary>
        public MShOperationParameterType ParameterType { get; set; }
        public bool IsRequired { get; set; }
        /// <summary>
        /// Treated exactly like IsRequired in both AI outputs, so it makes a parameter required for
        /// the AI caller.
        /// </summary>
        public bool IsRequiredForAiOnly { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Emitted as default in both outputs and turns an optional parameter into OPTIONAL_DEFAULT
        /// when no AiRequirement is given.
        /// </summary>
        public JToken DefaultValue { get; set; }
        public string ExtendedDescription { get; set; }
        // AiRequirement: REQUIRED / FACTUAL_REQUIRED / DERIVED_REQUIRED / CONDITIONAL_REQUIRED / RUNTIME_IDENTITY / FULL_STATE / OPTIONAL_PRESERVE / OPTIONAL_DEFAULT / OPTIONAL.
        public string AiRequirement { get; set; }
        public string AiSource { get; set; }
        public string AiIfMissing { get; set; }
        public string AiOmitEffect { get; set; }
        public string AiExplicitNullSemantics { get; set; }
        /// <summary>
        /// When set, this schema is the starting point for the parameter's property schema, and its
        /// keys take priority over generated ones.
        /// </summary>
        public JObject JsonSchema { get; set; }
    }

    public class MShOperationTarget
    {
        public string ObjectType { get; set; }
        public string ObjectId { get; set; }
        public MShOperationTargetScope Scope { get; set; }
        public string PartType { get; set; }
        public string PartId { get; set; }
        public string PartPath { get; set; }

        /// <summary>
        /// The key depends only on type and id, joined by two colons; for example, type Area and id
        /// 42 give Area::42, and both null give just the separator. Targets that differ only in
        /// scope or part share one key.
        /// </summary>
        public string GetStorageKey()
        {
            return (ObjectType ?? string.Empty) + "::" + (ObjectId ?? string.Empty);
        }

        /// <summary>
        /// All members are strings or an enum value, so copying each member gives a fully
        /// independent target.
        /// </summary>
        public MShOperationTarget DeepClone()
        {
            return new MShOperationTarget
            {
                ObjectType = ObjectType,
                ObjectId = ObjectId,
                Scope = Scope,
                PartType = PartType,
                PartId = PartId,
                PartPath = PartPath
            };
        }
    }

    public class MShOperationRequest
    {
        public string OperationCode { get; set; }
        public MShOperationLaunchSource Source { get; set; }
        public MShOperationTarget Target { get; set; }
        public JObject InputData { get; set; }
        public string Initiator { get; set; }
        public string Comment { get; set; }
    }

    public class MShOperationResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Cancellation is reported with Success false, so callers must check IsCancelled to tell
        /// it apart from a failure.
        /// </summary>
        public bool IsCancelled { get; set; }
        public string Message { get; set; }
        public JObject OutputData { get; set; }
        public string ErrorText { get; set; }

        /// <summary>
        /// A null outputData is replaced by an empty object, so OutputData is never null on results
        /// made by these factories.
        /// </summary>
        public static MShOperationResult Ok(string message, JObject outputData)
        {
            return new MShOperationResult
            {
                Success = true,
                IsCancelled = false,
                Message = message,
                OutputData = outputData ?? new JObject(),
                ErrorText = null
            };
        }

        public static MShOperationResult Ok(string message)
        {
            return Ok(message, new JObject());
        }

        public static MShOperationResult Cancelled(string message)
        {
            return new MShOperationResult
            {
                Success = false,
                IsCancelled = true,
                Message = message,
                OutputData = new JObject(),
                ErrorText = null
            };
        }

        /// <summary>
        /// A blank message is replaced by a fixed default error message, while ErrorText is stored
        /// as given, even if null.
        /// </summary>
        public static MShOperationResult Fail(string errorText, string message)
        {
            return new MShOperationResult
            {
                Success = false,
                IsCancelled = false,
                Message = string.IsNullOrWhiteSpace(message) ? "Операция завершилась с ошибкой." : message,
                OutputData = new JObject(),
                ErrorText = errorText
            };
        }

        public static MShOperationResult Fail(string errorText)
        {
            return Fail(errorText, "Операция завершилась с ошибкой.");
        }
    }

    public class MShExecutedOperation
    {
        public Guid ExecutionId { get; set; }
        public DateTime ExecuteDateTime { get; set; }
        public string OperationCode { get; set; }
        public string OperationName { get; set; }
        public string Initiator { get; set; }
        public MShOperationLaunchSource Source { get; set; }
        public MShOperationTarget Target { get; set; }
        /// <summary>
        /// Holds an object id for rollback, kept separate from Target in this record.
        /// </summary>
        public string RollbackObjectId { get; set; }
        public JObject InputData { get; set; }
        public JObject ResultData { get; set; }
        /// <summary>
        /// Holds the object's JSON text as captured before the operation ran.
        /// </summary>
        public string ObjectJsonBeforeExecution { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ErrorText { get; set; }

        /// <summary>
        /// Serialises every public property with Json.NET, including the nested target and the JSON
        /// objects.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        /// <summary>
        /// Target and both JSON objects are deep-copied so edits to the clone cannot reach the
        /// original. A null InputData or ResultData becomes an empty object in the clone, so the
        /// clone is not an exact copy of such a record.
        /// </summary>
        public MShExecutedOperation DeepClone()
        {
            return new MShExecutedOperation
            {
                ExecutionId = ExecutionId,
                ExecuteDateTime = ExecuteDateTime,
                OperationCode = OperationCode,
                OperationName = OperationName,
                Initiator = Initiator,
                Source = Source,
                Target = Target != null ? Target.DeepClone() : null,
                RollbackObjectId = RollbackObjectId,
                InputData = InputData != null ? (JObject)InputData.DeepClone() : new JObject(),
                ResultData = ResultData != null ? (JObject)ResultData.DeepClone() : new JObject(),
                ObjectJsonBeforeExecution = ObjectJsonBeforeExecution,
                Success = Success,
                Message = Message,
                ErrorText = ErrorText
            };
        }
    }

    public class MShOperationExecutionContext
    {
        public MShOperationDefinition Definition { get; set; }
        public MShOperationRequest Request { get; set; }
        /// <summary>
        /// Held next to Request, whose own Target and InputData are separate properties that this
        /// class does not keep in sync.
        /// </summary>
        public MShOperationTarget Target { get; set; }
        public JObject InputData { get; set; }
        public object Host { get; set; }
        /// <summary>
        /// Created once in the constructor with a private setter, so the dictionary is never
        /// replaced; callers add and read entries by key.
        /// </summary>
        public Dictionary<string, object> Items { get; private set; }

        public MShOperationExecutionContext()
        {
            Items = new Dictionary<string, object>();
        }
    }
}
