/*
 * Prepares operations for an AI "common package" flow by working over operation schemas and
 * catalogs. BuildCommonExecutionAiSchema copies an operation's JSON schema and strips fields the
 * runtime fills from object_id, recording the removed paths in extension keys.
 * BuildCommonExecutionNativeTarget turns an operation code and object id into a whole-object
 * target, looking existing objects up through operationHost. FindCommonTempCodeCycles runs a
 * depth-first search over a code graph to report cycles. CollectCommonJsonSchemaIssues checks a
 * JSON value against a subset of JSON Schema, and GetSemanticOperationCatalogForInitialAnalysis
 * merges two catalogs into one sorted, de-duplicated list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveBex.GeneralObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using DraroTro = ElveBex.DraroTro;
using GeneralObjects = ElveBex.GeneralObjects;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Works on a deep clone, so the caller's schema is never changed, and a null source yields
        /// an empty object. Each removal adds a path string to nativePaths or derivedFields, and
        /// those lists are written into the clone as x-common-* extension objects at the end.
        /// </summary>
        private static JObject BuildCommonExecutionAiSchema(
            string operationCode,
            JObject sourceSchema,
            AIExecutionTargetManifestItem target = null)
        {
            var sanitized = sourceSchema == null
                ? new JObject()
                : (JObject)sourceSchema.DeepClone();
            // A reference into the clone, so every Remove on its properties edits sanitized
            // directly. If the schema has no properties object, every removal block below is
            // skipped.
            JObject sourceProperties = sanitized["properties"] as JObject;
            var nativePaths = new JArray();
            var derivedFields = new JArray();

            // Runs only when all three hold: the target is the built-in measures display target,
            // the code matches the edit-area displayed-fields code ignoring case, and properties
            // exist.
            if (IsBuiltInMeasuresDisplayTarget(target)
                && string.Equals(
                    operationCode,
                    MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(),
                    StringComparison.OrdinalIgnoreCase)
                && sourceProperties != null)
            {
                var displayedFields = sourceProperties.GetValue("dicFields", StringComparison.OrdinalIgnoreCase) as JObject;
                var displayedProperties = displayedFields == null
                    ? null
                    : displayedFields["properties"] as JObject;
                // Only the first property whose name matches Item1 ignoring case is taken.
                JProperty legacyCommonSource = displayedProperties == null
                    ? null
                    : displayedProperties.Properties().FirstOrDefault(property =>
                        string.Equals(property.Name, "Item1", StringComparison.OrdinalIgnoreCase));

                if (legacyCommonSource != null)
                {
                    legacyCommonSource.Remove();
                    RemoveRequiredSchemaProperty(displayedFields, "Item1");
                    // The entry is descriptive text for the AI schema, noting which runtime slice
                    // supplies Item1. It is not a JSON path that gets resolved.
                    nativePaths.Add("dicFields.Item1<-Runtime:built_in_dictionary_slice=MEASURES");
                }
            }

            // Exact match on the literal code, ignoring case. The field is removed at the top
            // level, and the top-level schema is passed for the required-list cleanup.
            if (string.Equals(
                    operationCode,
                    "ADMIN_DICTIONARY_VALUES_LOAD_SAVE",
                    StringComparison.OrdinalIgnoreCase)
                && sourceProperties != null)
            {
                JProperty dictionaryCode = sourceProperties.Properties().FirstOrDefault(property =>
                    string.Equals(property.Name, "dictionaryCode", StringComparison.OrdinalIgnoreCase));

                if (dictionaryCode != null)
                {
                    dictionaryCode.Remove();
                    RemoveRequiredSchemaProperty(sanitized, "dictionaryCode");
                    nativePaths.Add("dictionaryCode");
                }
            }

            // Prefix match, so every operation code starting with GnEditDescription_ in any letter
            // case is handled here.
            if (!string.IsNullOrWhiteSpace(operationCode)
                && operationCode.StartsWith(
                    "GnEditDescription_",
                    StringComparison.OrdinalIgnoreCase)
                && sourceProperties != null)
            {
                var objectDescription = sourceProperties.GetValue("objectDescription", StringComparison.OrdinalIgnoreCase) as JObject;
                var descriptionProperties = objectDescription == null
                    ? null
                    : objectDescription["properties"] as JObject;
                JProperty objCode = descriptionProperties == null
                    ? null
                    : descriptionProperties.Properties().FirstOrDefault(property =>
                        string.Equals(property.Name, "objCode", StringComparison.OrdinalIgnoreCase));

                if (objCode != null)
                {
                    objCode.Remove();
                    nativePaths.Add("objectDescription.objCode");
                }
            }

            // Applies to both the add and the edit saved-selection operations.
            if ((string.Equals(
                    operationCode,
                    MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode(),
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    operationCode,
                    MShGnOperationsRegistrar.GetEditSavedSelectionOperationCode(),
                    StringComparison.OrdinalIgnoreCase))
                && sourceProperties != null)
            {
                var selection = sourceProperties.GetValue("selection", StringComparison.OrdinalIgnoreCase) as JObject;
                var selectionProperties = selection == null
                    ? null
                    : selection["properties"] as JObject;
                // The required array is read once from the clone, so the token removals below edit
                // the schema that is returned.
                var selectionRequired = selection == null
                    ? null
                    : selection["required"] as JArray;

                if (selectionProperties != null)
                {
                    // Each name is handled on its own. A missing property or required entry is
                    // simply skipped.
                    foreach (string hiddenName in new[] { "DicCode", "ObjCode" })
                    {
                        JProperty property = selectionProperties.Properties().FirstOrDefault(candidate =>
                            string.Equals(candidate.Name, hiddenName, StringComparison.OrdinalIgnoreCase));
                        if (property != null)
                            property.Remove();

                        if (selectionRequired != null)
                        {
                            // Looping over a copy of the array lets tokens be removed from the
                            // live array while the loop runs.
                            foreach (JToken requiredToken in selectionRequired.ToList())
                            {
                                if (string.Equals(
                                        Convert.ToString(requiredToken),
                                        hiddenName,
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    requiredToken.Remove();
                                }
                            }
                        }
                    }

                    // These two entries are added whenever the selection has a properties object,
                    // whether or not DicCode or ObjCode was actually present.
                    nativePaths.Add("selection.DicCode");
                    // ObjCode is reported as derived from FormulaIdent rather than as a native
                    // identity path.
                    derivedFields.Add("selection.ObjCode <- selection.FormulaIdent");
                }
            }

            // Unlike the blocks above, gnCode is stripped from the top level of any operation's
            // schema.
            if (sourceProperties != null)
            {
                JProperty legacyGnCode = sourceProperties.Properties().FirstOrDefault(property =>
                    string.Equals(property.Name, "gnCode", StringComparison.OrdinalIgnoreCase));
                if (legacyGnCode != null)
                {
                    legacyGnCode.Remove();
                    nativePaths.Add("gnCode");
                    var topRequired = sanitized["required"] as JArray;
                    if (topRequired != null)
                    {
                        foreach (JToken requiredToken in topRequired.ToList())
                        {
                            if (string.Equals(Convert.ToString(requiredToken), "gnCode", StringComparison.OrdinalIgnoreCase))
                                requiredToken.Remove();
                        }
                    }
                }
            }

            // Generic pass over the remaining top-level properties. A property is removed when its
            // schema has x-ai-hidden set to true, or x-ai-requirement equal to RUNTIME_IDENTITY
            // ignoring case. For example, a property schema of
            // {"type":"string","x-ai-requirement":"runtime_identity"} is removed and its name goes
            // into nativePaths.
            if (sourceProperties != null)
            {
                var topRequired = sanitized["required"] as JArray;
                // The loop runs over a snapshot because properties are removed during iteration.
                // Fields removed earlier are already gone, so they are not listed twice.
                foreach (JProperty property in sourceProperties.Properties().ToList())
                {
                    var propertySchema = property.Value as JObject;
                    // Values that are not objects, such as boolean schemas, are never treated as
                    // hidden.
                    if (propertySchema == null)
                        continue;

                    // The x-ai-hidden key is looked up with exact case, while x-ai-requirement is
                    // looked up ignoring case.
                    bool hidden = propertySchema.Value<bool?>("x-ai-hidden") == true;
                    string requirement = Convert.ToString(propertySchema.GetValue(
                        "x-ai-requirement",
                        StringComparison.OrdinalIgnoreCase));
                    bool runtimeIdentity = string.Equals(
                        requirement,
                        "RUNTIME_IDENTITY",
                        StringComparison.OrdinalIgnoreCase);
                    if (!hidden && !runtimeIdentity)
                        continue;

                    property.Remove();
                    nativePaths.Add(property.Name);
                    if (topRequired != null)
                    {
                        foreach (JToken requiredToken in topRequired.ToList())
                        {
                            if (string.Equals(Convert.ToString(requiredToken), property.Name, StringComparison.OrdinalIgnoreCase))
                                requiredToken.Remove();
                        }
                    }
                }
            }

            // The physical-identity block is added only when at least one path was removed. It
            // names item.object_id as the single source for all of them.
            if (nativePaths.Count > 0)
            {
                sanitized["x-common-physical-identity"] = new JObject
                {
                    ["source"] = "item.object_id",
                    ["native_argument_paths"] = nativePaths,
                    ["rule"] = "Do not provide these paths in common package arguments. Runtime fills them mechanically from object_id."
                };
            }

            if (derivedFields.Count > 0)
            {
                sanitized["x-common-derived-fields"] = new JObject
                {
                    ["paths"] = derivedFields,
                    ["rule"] = "Do not provide these legacy duplicate fields. Runtime derives them mechanically from canonical package fields."
                };
            }

            return sanitized;
        }

        /// <summary>
        /// The checks run in a fixed order: a canonical service target comes first, then creation
        /// of a generated object, then lookup of an existing object. Each failure throws
        /// InvalidOperationException with a message that includes the operation code or object id.
        /// </summary>
        private GeneralObjects.MShOperationTarget BuildCommonExecutionNativeTarget(
            string operationCode,
            string objectId)
        {
            GeneralObjects.MShOperationTarget serviceTarget;
            if (TryCreateCanonicalServiceOperationTarget(operationCode, out serviceTarget))
                return serviceTarget;

            if (AICommonExecutionRuntime.IsGnCreateForGeneratedObject(operationCode))
            {
                // The text after the GnCreate_ prefix must parse as an int that is a defined
                // MSHGnTypes value. For example, "GnCreate_12" yields 12 and is accepted only if
                // 12 is defined in that enum.
                if (!int.TryParse(
                        operationCode.Substring("GnCreate_".Length),
                        out int gnTypeInt)
                    || !Enum.IsDefined(typeof(DraroTro.MSHGnTypes), gnTypeInt))
                {
                    throw new InvalidOperationException(
                        "Не удалось определить MSHGnTypes из create operation '"
                        + operationCode + "'.");
                }

                // ObjectType holds the enum value as a decimal string, and ObjectId is null
                // because the object does not exist yet.
                return new GeneralObjects.MShOperationTarget
                {
                    ObjectType = gnTypeInt.ToString(),
                    ObjectId = null,
                    Scope = GeneralObjects.MShOperationTargetScope.WholeObject
                };
            }

            // Blank or whitespace ids are rejected before any lookup.
            if (string.IsNullOrWhiteSpace(objectId))
            {
                throw new InvalidOperationException(
                    "Для operation над существующим объектом/component slice '"
                    + operationCode + "' требуется явный object_id изменяемого объекта из AI package.");
            }

            MShGnObjectInfo info = operationHost.GetObject(
                objectId,
                false,
                false,
                false,
                false,
                1,
                false);
            // A missing info record and a record without an Object are both treated as not found.
            if (info == null || info.Object == null)
            {
                throw new InvalidOperationException(
                    "Объект '" + objectId
                    + "' не найден в оперативной модели.");
            }

            // Type and id come from the looked-up object, not from the caller's objectId string.
            return new GeneralObjects.MShOperationTarget
            {
                ObjectType = info.Object.ObjectType,
                ObjectId = info.Object.ObjectId,
                Scope = GeneralObjects.MShOperationTargetScope.WholeObject
            };
        }

        /// <summary>
        /// Colored depth-first search: a node missing from the state map is unvisited, 1 means it
        /// is on the current stack, and 2 means it is finished. Cycles are de-duplicated by
        /// signature and returned in the order found. A null graph yields an empty list.
        /// </summary>
        private static IEnumerable<List<string>> FindCommonTempCodeCycles(
            IDictionary<string, List<string>> graph)
        {
            var state = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var stack = new List<string>();
            var signatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cycles = new List<List<string>>();
            // Every key is used as a start node so that disconnected parts are also searched.
            // Nodes already finished return at once.
            foreach (string node in (graph ?? new Dictionary<string, List<string>>()).Keys)
                VisitCommonTempNode(node, graph, state, stack, signatures, cycles);
            return cycles;
        }

        private static void VisitCommonTempNode(
            string node,
            IDictionary<string, List<string>> graph,
            IDictionary<string, int> state,
            IList<string> stack,
            ISet<string> signatures,
            IList<List<string>> cycles)
        {
            // When the key is missing, TryGetValue leaves current at 0, so the second check sees 0
            // and the visit continues.
            if (state.TryGetValue(node, out int current) && current == 2)
                return;
            if (current == 1)
                return;

            state[node] = 1;
            stack.Add(node);
            if (graph.TryGetValue(node, out List<string> neighbors))
            {
                foreach (string next in neighbors ?? new List<string>())
                {
                    // Edges to nodes that are not graph keys are ignored, so they can never close
                    // a cycle.
                    if (!graph.ContainsKey(next))
                        continue;
                    state.TryGetValue(next, out int nextState);
                    // A neighbor still on the stack is a back edge, so the stack slice from that
                    // neighbor onward forms a cycle.
                    if (nextState == 1)
                    {
                        int start = -1;
                        for (int i = 0; i < stack.Count; i++)
                        {
                            if (string.Equals(
                                    stack[i],
                                    next,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                start = i;
                                break;
                            }
                        }
                        if (start >= 0)
                        {
                            // Example: with stack [A,B,C] and an edge C→A, start is 0 and the
                            // cycle is [A,B,C,A]. Its signature is the sorted join "A|A|B|C".
                            List<string> cycle = stack.Skip(start).ToList();
                            cycle.Add(next);
                            string signature = string.Join(
                                "|",
                                cycle.OrderBy(
                                    value => value,
                                    StringComparer.OrdinalIgnoreCase));
                            // HashSet.Add returns false for a signature already seen, so closed
                            // paths with the same sorted nodes are reported once.
                            if (signatures.Add(signature))
                                cycles.Add(cycle);
                        }
                    }
                    else if (nextState == 0)
                    {
                        VisitCommonTempNode(
                            next,
                            graph,
                            state,
                            stack,
                            signatures,
                            cycles);
                    }
                }
            }

            // The node is popped and marked finished only after all its neighbors are handled, so
            // later visits skip it.
            stack.RemoveAt(stack.Count - 1);
            state[node] = 2;
        }
        /// <summary>
        /// Checks only anyOf, oneOf, type, enum, minLength, required, properties,
        /// additionalProperties, minItems, maxItems and items, and ignores every other keyword.
        /// Issues are added to result rather than thrown. Paths grow as path.name for properties
        /// and path[i] for array items.
        /// </summary>
        private static void CollectCommonJsonSchemaIssues(
            JToken value,
            JObject schema,
            string path,
            AICommonExecutionValidationResult result)
        {
            if (schema == null)
                return;

            // Each branch is checked against a separate result, and only a single summary issue
            // reaches the caller, carrying a copy of the branches.
            if (schema["anyOf"] is JArray anyOf && anyOf.Count > 0)
            {
                bool matches = anyOf.OfType<JObject>().Any(branch =>
                    CommonSchemaBranchMatches(value, branch));
                if (!matches)
                    AICommonExecutionRuntime.AddIssue(result, "schema_anyof_failed", path, "Значение не соответствует ни одному допустимому варианту schema.anyOf.", anyOf.DeepClone());
            }

            if (schema["oneOf"] is JArray oneOf && oneOf.Count > 0)
            {
                int matches = oneOf.OfType<JObject>().Count(branch =>
                    CommonSchemaBranchMatches(value, branch));
                // Zero matching branches fails, and so do two or more. For example, if both
                // branches of a two-branch oneOf accept the value, the count is 2 and an issue is
                // added.
                if (matches != 1)
                    AICommonExecutionRuntime.AddIssue(result, "schema_oneof_failed", path, "Значение должно соответствовать ровно одному варианту schema.oneOf.", oneOf.DeepClone());
            }

            JToken typeToken = schema["type"];
            // A type mismatch returns at once, so enum, length, property and item checks add no
            // further issues. anyOf and oneOf have already been checked by this point.
            if (typeToken != null && !CommonMatchesJsonType(value, typeToken))
            {
                AICommonExecutionRuntime.AddIssue(result, "schema_type_failed", path, "Неверный JSON-тип. Ожидается " + typeToken.ToString(Formatting.None) + ".", typeToken.DeepClone());
                return;
            }

            if (schema["enum"] is JArray enumValues && !enumValues.Any(candidate =>
                JToken.DeepEquals(candidate, value)))
            {
                AICommonExecutionRuntime.AddIssue(result, "schema_enum_failed", path, "Значение отсутствует в допустимом enum.", enumValues.DeepClone());
            }

            if (value != null && value.Type == JTokenType.String)
            {
                // minLength is checked only for string values, counting UTF-16 chars.
                int? minLength = schema.Value<int?>("minLength");
                if (minLength.HasValue && (Convert.ToString(value) ?? string.Empty).Length < minLength.Value)
                    AICommonExecutionRuntime.AddIssue(result, "schema_min_length", path, "Строка короче допустимого minLength=" + minLength.Value + ".", new JValue(minLength.Value));
            }

            var jsonObject = value as JObject;
            if (jsonObject != null)
            {
                JObject properties = schema["properties"] as JObject;
                var required = schema["required"] as JArray;
                if (required != null)
                {
                    // Required names are matched ignoring case, and blank entries are skipped. A
                    // missing field is reported at its own child path.
                    foreach (string name in required.Values<string>().Where(name =>
                        !string.IsNullOrWhiteSpace(name)))
                    {
                        if (jsonObject.GetValue(name, StringComparison.OrdinalIgnoreCase) == null)
                            AICommonExecutionRuntime.AddIssue(
                                result,
                                "schema_required",
                                path + "." + name,
                                "Отсутствует обязательное поле '" + name + "'.",
                                null);
                    }
                }

                foreach (JProperty property in jsonObject.Properties())
                {
                    // For each property, a matching schema in properties is used, found ignoring
                    // case. Otherwise, additionalProperties set to false reports the field, an
                    // object schema validates it, and an absent or true value accepts it silently.
                    var propertySchema = properties == null
                        ? null
                        : properties.GetValue(property.Name, StringComparison.OrdinalIgnoreCase) as JObject;
                    if (propertySchema != null)
                    {
                        CollectCommonJsonSchemaIssues(
                            property.Value,
                            propertySchema,
                            path + "." + property.Name,
                            result);
                    }
                    else
                    {
                        JToken additional = schema["additionalProperties"];
                        if (additional != null
                            && additional.Type == JTokenType.Boolean
                            && !additional.Value<bool>())
                        {
                            AICommonExecutionRuntime.AddIssue(
                                result,
                                "schema_additional_property",
                                path + "." + property.Name,
                                "Поле не разрешено JSON Schema операции.",
                                null);
                        }
                        else if (additional is JObject additionalSchema)
                        {
                            CollectCommonJsonSchemaIssues(
                                property.Value,
                                additionalSchema,
                                path + "." + property.Name,
                                result);
                        }
                    }
                }
            }

            var jsonArray = value as JArray;
            if (jsonArray != null)
            {
                // Item count limits are checked separately, so an array can get at most one of the
                // two issues.
                int? minItems = schema.Value<int?>("minItems");
                int? maxItems = schema.Value<int?>("maxItems");
                if (minItems.HasValue && jsonArray.Count < minItems.Value)
                    AICommonExecutionRuntime.AddIssue(result, "schema_min_items", path, "Массив содержит меньше minItems=" + minItems.Value + " элементов.", new JValue(minItems.Value));
                if (maxItems.HasValue && jsonArray.Count > maxItems.Value)
                    AICommonExecutionRuntime.AddIssue(result, "schema_max_items", path, "Массив содержит больше maxItems=" + maxItems.Value + " элементов.", new JValue(maxItems.Value));

                // Only a single object schema in items is applied, to every element. Other forms
                // of items are not checked here.
                if (schema["items"] is JObject itemSchema)
                {
                    for (int i = 0; i < jsonArray.Count; i++)
                        CollectCommonJsonSchemaIssues(jsonArray[i], itemSchema, path + "[" + i + "]", result);
                }
            }
        }

        /// <summary>
        /// Runs the full checker on a throwaway result with root path "$" and reports whether it
        /// succeeded.
        /// </summary>
        private static bool CommonSchemaBranchMatches(JToken value, JObject schema)
        {
            var nested = new AICommonExecutionValidationResult();
            CollectCommonJsonSchemaIssues(value, schema, "$", nested);
            return nested.Success;
        }

        /// <summary>
        /// A type array passes when any listed type matches. For example, ["string","null"] accepts
        /// both "x" and null.
        /// </summary>
        private static bool CommonMatchesJsonType(JToken value, JToken typeDefinition)
        {
            if (typeDefinition is JArray array)
                return array.Values<string>().Any(type => CommonMatchesSingleJsonType(value, type));
            return CommonMatchesSingleJsonType(value, Convert.ToString(typeDefinition));
        }

        private static bool CommonMatchesSingleJsonType(JToken value, string schemaType)
        {
            // A C# null token matches only the type name "null", compared ignoring case.
            if (value == null)
                return string.Equals(schemaType, "null", StringComparison.OrdinalIgnoreCase);

            // Type names are trimmed and lower-cased. An unrecognised name matches any value.
            switch ((schemaType ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "null":
                    return value.Type == JTokenType.Null || value.Type == JTokenType.Undefined;
                case "object":
                    return value.Type == JTokenType.Object;
                case "array":
                    return value.Type == JTokenType.Array;
                case "string":
                    return value.Type == JTokenType.String;
                case "integer":
                    // Only integer tokens count as integers, so a value parsed as 3.0 (Float)
                    // fails "integer" but passes "number".
                    return value.Type == JTokenType.Integer;
                case "number":
                    return value.Type == JTokenType.Integer || value.Type == JTokenType.Float;
                case "boolean":
                    return value.Type == JTokenType.Boolean;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Merges the two catalogs returned by operationHost for the arguments false and true,
        /// treating a null result as empty.
        /// </summary>
        public AISemanticOperationCatalog GetSemanticOperationCatalogForInitialAnalysis()
        {
            try
            {
                AISemanticOperationCatalog internalCatalog = operationHost
                    .GetSemanticOperationCatalog(false)
                    ?? new AISemanticOperationCatalog();

                AISemanticOperationCatalog semanticCatalog = operationHost
                    .GetSemanticOperationCatalog(true)
                    ?? new AISemanticOperationCatalog();

                // Internal operations are concatenated first, and GroupBy keeps the first item of
                // each code, compared ignoring case, so an internal entry wins over a semantic one
                // with the same code. Null items and blank codes are dropped. The result is sorted
                // by domain, then by name falling back to code, then by code.
                var operations = (internalCatalog.Operations
                        ?? new List<AISemanticOperationDescriptor>())
                    .Concat(semanticCatalog.Operations
                                ?? new List<AISemanticOperationDescriptor>())
                    .Where(item =>
                        item != null
                        && !string.IsNullOrWhiteSpace(item.OperationCode))
                    .GroupBy(item => item.OperationCode, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(item => item.OperationDomain)
                    .ThenBy(item => item.OperationName ?? item.OperationCode)
                    .ThenBy(item => item.OperationCode)
                    .ToList();

                // The version joins both source versions with a colon, using "unavailable" for a
                // missing one, for example "3:unavailable".
                return new AISemanticOperationCatalog
                {
                    Version = (internalCatalog.Version ?? "unavailable")
                              + ":"
                              + (semanticCatalog.Version ?? "unavailable"),
                    Operations = operations
                };
            }
            catch
            {
                // Any exception yields a catalog whose Version is "unavailable", with Operations
                // left unset.
                return new AISemanticOperationCatalog
                {
                    Version = "unavailable"
                };
            }
        }
    }
}
