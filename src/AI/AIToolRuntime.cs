/*
 * Keeps a set of named tool handlers, publishes their function definitions sorted by name, and
 * runs a handler by name with its JSON argument text. A run parses the arguments and checks them
 * against a subset of JSON Schema taken from the handler's definition. It then passes the argument
 * text to the handler. Every failure except cancellation comes back as a JSON string with
 * success=false instead of an exception. Validation walks the schema recursively, and each
 * mismatch throws a validation exception carrying a field path, a JSON Pointer and a fix
 * instruction. anyOf and oneOf branches are probed by catching that exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed class AIToolRegistry
    {
        /// <summary>
        /// Lookups ignore case, so "Search" and "search" address the same handler.
        /// </summary>
        private readonly Dictionary<string, IAIToolHandler> handlers = new Dictionary<string, IAIToolHandler>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registering a second handler whose name equals an existing one, ignoring case, silently
        /// replaces the first.
        /// </summary>
        public void Register(IAIToolHandler handler)
        {
            if (handler == null)
                throw new ArgumentNullException("handler");
            if (string.IsNullOrWhiteSpace(handler.Name))
                throw new InvalidOperationException("Для инструмента не задано имя.");
            if (handler.Definition == null || handler.Definition.Function == null)
                throw new InvalidOperationException("Для инструмента не задано описание OpenAI tool schema.");

            handlers[handler.Name] = handler;
        }

        public bool Contains(string name)
        {
            // A blank or null name returns false before reaching the dictionary, which would throw
            // on a null key.
            return !string.IsNullOrWhiteSpace(name) && handlers.ContainsKey(name);
        }

        public List<AIToolDefinition> GetDefinitions()
        {
            // Sorting by name keeps the published list in the same order whatever the registration
            // order was.
            return handlers.Values
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Definition)
                .ToList();
        }

        public async Task<string> ExecuteAsync(string name, string argumentsJson, Action<string> trace, CancellationToken cancellationToken)
        {
            IAIToolHandler handler;
            // A null name is looked up as the empty string because the dictionary throws on null
            // keys; unknown names get the plain error shape with no errorCode.
            if (!handlers.TryGetValue(name ?? string.Empty, out handler))
                return SerializeError("Неизвестный прикладной инструмент: " + (name ?? string.Empty));

            try
            {
                // Blank arguments are treated as an empty object, and this substituted text is
                // what the handler receives.
                string effectiveArguments = string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson;
                JObject parsedArguments;
                try
                {
                    parsedArguments = JObject.Parse(effectiveArguments);
                }
                catch (JsonReaderException exception)
                {
                    // Malformed JSON is reported as a validation error carrying the raw text, not
                    // as a technical failure.
                    return SerializeValidationError(CreateJsonParseValidationFailure(argumentsJson, exception));
                }

                // Arguments for "model_complete_stage" are only parsed, never schema-checked here.
                // For every other tool, unknown top-level properties are tolerated and required
                // fields are not enforced.
                if (!string.Equals(name, "model_complete_stage", StringComparison.OrdinalIgnoreCase))
                    ValidateArgumentsAgainstDefinition(handler.Definition, parsedArguments, true, false);

                // The parsed object serves only validation; the handler gets the argument string
                // and must parse it itself.
                return await handler.ExecuteAsync(new AIToolExecutionContext
                {
                    Trace = trace,
                    CancellationToken = cancellationToken
                }, effectiveArguments).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation reaches the caller; otherwise the general catch below
                // would turn it into a technical-error JSON.
                throw;
            }
            catch (AIModelOperationValidationException exception)
            {
                // Validation exceptions thrown inside a handler land here too, so they produce the
                // same response shape as schema failures.
                return SerializeValidationError(exception);
            }
            catch (Exception exception)
            {
                return SerializeTechnicalError("Ошибка выполнения инструмента " + handler.Name + ": " + AIExceptionFormatter.GetDetailedMessage(exception));
            }
        }

        /// <summary>
        /// The defaults are strict: unknown root properties are rejected and required fields are
        /// enforced. A missing definition or parameters object means no check at all, and so does
        /// parameters that do not convert to a JSON object.
        /// </summary>
        public static void ValidateArgumentsAgainstDefinition(AIToolDefinition definition, JObject arguments, bool tolerateUnknownRootProperties = false, bool validateRequired = true)
        {
            if (definition == null || definition.Function == null || definition.Function.Parameters == null)
                return;

            JObject schema = JToken.FromObject(definition.Function.Parameters) as JObject;
            if (schema == null)
                return;

            // Null arguments are validated as an empty object, so strict mode still reports
            // missing required fields.
            ValidateTokenAgainstSchema(arguments ?? new JObject(), schema, "arguments", tolerateUnknownRootProperties, true, validateRequired);
        }

        /// <summary>
        /// Checks run in a fixed order: anyOf, oneOf, type, enum, string length, numeric range,
        /// then array items or object properties. The first failure throws and ends the walk.
        /// </summary>
        private static void ValidateTokenAgainstSchema(JToken value, JObject schema, string path, bool tolerateUnknownRootProperties, bool isRoot, bool validateRequired)
        {
            if (schema == null)
                return;

            JArray anyOf = schema["anyOf"] as JArray;
            if (anyOf != null && anyOf.Count > 0)
            {
                // Each branch is validated as a non-root schema, so unknown properties inside a
                // branch are never tolerated.
                bool matchedBranch = anyOf.OfType<JObject>().Any(branch => SchemaBranchMatches(value, branch, path, validateRequired));
                if (!matchedBranch)
                {
                    throw ValidationFailure(path, "value matching schema.anyOf", value,
                        "Поле '" + path + "' не соответствует ни одному допустимому варианту JSON Schema.");
                }
            }

            JArray oneOf = schema["oneOf"] as JArray;
            if (oneOf != null && oneOf.Count > 0)
            {
                // Every branch is counted, not just up to the second match; zero matches and two
                // or more both fail.
                int matchingBranches = oneOf.OfType<JObject>().Count(branch => SchemaBranchMatches(value, branch, path, validateRequired));
                if (matchingBranches != 1)
                {
                    throw ValidationFailure(path, "value matching exactly one schema.oneOf branch", value,
                        "Поле '" + path + "' должно соответствовать ровно одному варианту JSON Schema.");
                }
            }

            // The type is checked before the null early return, so a JSON null fails "type":
            // "string" unless "null" is also allowed. With no type at all, a null passes every
            // remaining check.
            JToken schemaType = schema["type"];
            if (schemaType != null && !MatchesSchemaType(value, schemaType))
            {
                string expected = FormatExpectedType(schemaType);
                throw ValidationFailure(path, expected, value,
                    "Поле '" + path + "' имеет неверный JSON-тип. Ожидается " + expected + ".");
            }

            if (value == null || value.Type == JTokenType.Null || value.Type == JTokenType.Undefined)
                return;

            JArray enumValues = schema["enum"] as JArray;
            if (enumValues != null && enumValues.Count > 0 && !enumValues.Any(item => JToken.DeepEquals(item, value)))
            {
                throw ValidationFailure(path, "one of enum: " + string.Join(", ", enumValues.Select(item => item.ToString(Formatting.None)).ToArray()), value,
                    "Поле '" + path + "' содержит значение вне допустимого enum.");
            }

            // Length is string.Length, counting UTF-16 code units; with minLength=3, "ab" has
            // length 2 and fails.
            if (value.Type == JTokenType.String)
            {
                int? minLength = ReadSchemaInteger(schema, "minLength");
                int? maxLength = ReadSchemaInteger(schema, "maxLength");
                string textValue = value.Value<string>() ?? string.Empty;
                if (minLength.HasValue && textValue.Length < minLength.Value)
                    throw ValidationFailure(path, "string with minLength=" + minLength.Value, value, "Строка '" + path + "' короче допустимого minLength=" + minLength.Value + ".");
                if (maxLength.HasValue && textValue.Length > maxLength.Value)
                    throw ValidationFailure(path, "string with maxLength=" + maxLength.Value, value, "Строка '" + path + "' длиннее допустимого maxLength=" + maxLength.Value + ".");
            }

            // Both integers and floats are compared as decimal with inclusive bounds: minimum=0
            // accepts 0 and rejects -1.
            if (value.Type == JTokenType.Integer || value.Type == JTokenType.Float)
            {
                decimal numericValue = value.Value<decimal>();
                decimal? minimum = ReadSchemaDecimal(schema, "minimum");
                decimal? maximum = ReadSchemaDecimal(schema, "maximum");
                if (minimum.HasValue && numericValue < minimum.Value)
                    throw ValidationFailure(path, "number >= " + minimum.Value, value, "Число '" + path + "' меньше допустимого minimum=" + minimum.Value + ".");
                if (maximum.HasValue && numericValue > maximum.Value)
                    throw ValidationFailure(path, "number <= " + maximum.Value, value, "Число '" + path + "' больше допустимого maximum=" + maximum.Value + ".");
            }

            // Arrays check item counts and then each element, and return early so the object
            // checks below never apply to them.
            JArray array = value as JArray;
            if (array != null)
            {
                int? minItems = ReadSchemaInteger(schema, "minItems");
                int? maxItems = ReadSchemaInteger(schema, "maxItems");
                if (minItems.HasValue && array.Count < minItems.Value)
                    throw ValidationFailure(path, "array with minItems=" + minItems.Value, value, "Массив '" + path + "' содержит меньше допустимого числа элементов.");
                if (maxItems.HasValue && array.Count > maxItems.Value)
                    throw ValidationFailure(path, "array with maxItems=" + maxItems.Value, value, "Массив '" + path + "' содержит больше допустимого числа элементов.");

                JObject itemSchema = schema["items"] as JObject;
                if (itemSchema != null)
                {
                    // Element paths take the form "arguments.tags[0]", which ToJsonPointer later
                    // turns into "/arguments/tags/0".
                    for (int i = 0; i < array.Count; i++)
                        ValidateTokenAgainstSchema(array[i], itemSchema, path + "[" + i + "]", false, false, validateRequired);
                }

                return;
            }

            JObject objectValue = value as JObject;
            if (objectValue == null)
                return;

            JObject properties = schema["properties"] as JObject;
            JArray requiredFields = schema["required"] as JArray;
            // Required names are matched ignoring case. A property present with a JSON null value
            // counts as present, because GetValue returns a null token rather than a C# null.
            if (validateRequired && requiredFields != null)
            {
                foreach (JToken requiredToken in requiredFields)
                {
                    if (requiredToken == null || requiredToken.Type != JTokenType.String)
                        continue;

                    string requiredName = requiredToken.Value<string>();
                    if (string.IsNullOrWhiteSpace(requiredName))
                        continue;

                    if (objectValue.GetValue(requiredName, StringComparison.OrdinalIgnoreCase) == null)
                        throw ValidationFailure(path + "." + requiredName, "required field", null, "В объекте '" + path + "' отсутствует обязательное поле '" + requiredName + "'.");
                }
            }

            JToken additionalProperties = schema["additionalProperties"];
            foreach (JProperty property in objectValue.Properties())
            {
                // A property with its own schema is validated against it and never reaches the
                // additionalProperties rules below.
                JObject childSchema = properties == null ? null : properties.GetValue(property.Name, StringComparison.OrdinalIgnoreCase) as JObject;
                if (childSchema != null)
                {
                    ValidateTokenAgainstSchema(property.Value, childSchema, path + "." + property.Name, false, false, validateRequired);
                    continue;
                }

                // Only the top-level object can skip unknown properties; nested objects always
                // follow additionalProperties.
                if (isRoot && tolerateUnknownRootProperties)
                    continue;

                // additionalProperties=false rejects the property, and an object schema validates
                // it. When it is absent or true, anything is allowed.
                if (additionalProperties != null && additionalProperties.Type == JTokenType.Boolean && !additionalProperties.Value<bool>())
                    throw ValidationFailure(path + "." + property.Name, "no additional property", property.Value,
                        "Поле '" + path + "." + property.Name + "' не разрешено JSON Schema инструмента.");

                JObject additionalSchema = additionalProperties as JObject;
                if (additionalSchema != null)
                    ValidateTokenAgainstSchema(property.Value, additionalSchema, path + "." + property.Name, false, false, validateRequired);
            }
        }

        /// <summary>
        /// Turns a thrown failure into false so anyOf and oneOf can probe branches. The branch's
        /// specific message is discarded, and the caller reports a generic one.
        /// </summary>
        private static bool SchemaBranchMatches(JToken value, JObject schema, string path, bool validateRequired)
        {
            try
            {
                ValidateTokenAgainstSchema(value, schema, path, false, false, validateRequired);
                return true;
            }
            catch (AIModelOperationValidationException)
            {
                return false;
            }
        }

        /// <summary>
        /// A type entry that is neither a string nor an array never matches, so such a schema
        /// rejects every value.
        /// </summary>
        private static bool MatchesSchemaType(JToken value, JToken typeDefinition)
        {
            JArray allowedTypes = typeDefinition as JArray;
            if (allowedTypes != null)
            {
                return allowedTypes.Any(item => item != null && item.Type == JTokenType.String && MatchesSingleSchemaType(value, item.Value<string>()));
            }

            return typeDefinition.Type == JTokenType.String && MatchesSingleSchemaType(value, typeDefinition.Value<string>());
        }

        private static bool MatchesSingleSchemaType(JToken value, string schemaType)
        {
            // "null" is handled before the other names; any other type name rejects a null,
            // missing or undefined value.
            if (string.Equals(schemaType, "null", StringComparison.OrdinalIgnoreCase))
                return value == null || value.Type == JTokenType.Null || value.Type == JTokenType.Undefined;

            if (value == null || value.Type == JTokenType.Null || value.Type == JTokenType.Undefined)
                return false;

            // For "integer", the value 3 matches but 3.0 (a Float token) does not; "number"
            // accepts both.
            switch ((schemaType ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "object":
                    return value.Type == JTokenType.Object;
                case "array":
                    return value.Type == JTokenType.Array;
                case "string":
                    return value.Type == JTokenType.String;
                case "integer":
                    return value.Type == JTokenType.Integer;
                case "number":
                    return value.Type == JTokenType.Integer || value.Type == JTokenType.Float;
                case "boolean":
                    return value.Type == JTokenType.Boolean;
                default:
                    // Unrecognised type names match any non-null value.
                    return true;
            }
        }

        private static string FormatExpectedType(JToken typeDefinition)
        {
            // An array type renders as "string | null"; a single type renders as its JSON text,
            // quotes included.
            JArray allowedTypes = typeDefinition as JArray;
            if (allowedTypes != null)
                return string.Join(" | ", allowedTypes.Where(item => item != null && item.Type == JTokenType.String).Select(item => item.Value<string>()).ToArray());

            return typeDefinition == null ? "valid JSON value" : typeDefinition.ToString(Formatting.None);
        }

        /// <summary>
        /// Only integer tokens count, so a limit written as 3.0 or "3" is ignored as if absent.
        /// </summary>
        private static int? ReadSchemaInteger(JObject schema, string name)
        {
            JToken token = schema == null ? null : schema[name];
            return token != null && token.Type == JTokenType.Integer ? token.Value<int>() : (int?)null;
        }

        private static decimal? ReadSchemaDecimal(JObject schema, string name)
        {
            JToken token = schema == null ? null : schema[name];
            // Both integer and float tokens are accepted as numeric limits.
            return token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) ? token.Value<decimal>() : (decimal?)null;
        }

        private static AIModelOperationValidationException ValidationFailure(string field, string expected, JToken received, string message)
        {
            // Every schema failure gets the same code and resolution type; only the pointer and
            // message vary.
            AIModelOperationValidationException exception = new AIModelOperationValidationException(field, expected, received, message);
            if (exception.Issue != null)
            {
                exception.Issue.Code = "json_argument_invalid";
                exception.Issue.JsonPointer = ToJsonPointer(field);
                exception.Issue.ResolutionType = "manual_correction";
                exception.Issue.Instruction = "Исправь JSON-форму аргумента строго по live tool schema.";
            }

            return exception;
        }

        /// <summary>
        /// For "arguments.items[2].name", the prefix is stripped to give "items[2].name", which
        /// becomes "items/2/name" and then "/arguments/items/2/name".
        /// </summary>
        private static string ToJsonPointer(string field)
        {
            if (string.IsNullOrWhiteSpace(field) || string.Equals(field, "arguments", StringComparison.OrdinalIgnoreCase))
                return "/arguments";

            string normalized = field.StartsWith("arguments.", StringComparison.OrdinalIgnoreCase)
                ? field.Substring("arguments.".Length)
                : field;

            normalized = normalized.Replace("[", "/").Replace("]", string.Empty).Replace(".", "/");
            string[] parts = normalized.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Tildes in a segment are escaped as "~0", as JSON Pointer requires.
            return "/arguments/" + string.Join("/", parts.Select(part => part.Replace("~", "~0").Replace("/", "~1")).ToArray());
        }

        private static AIModelOperationValidationException CreateJsonParseValidationFailure(string rawArguments, JsonReaderException exception)
        {
            // The raw text is reported as a JSON string value, and blank text as no received
            // value.
            JToken receivedToken = string.IsNullOrWhiteSpace(rawArguments)
                ? null
                : new JValue(rawArguments);

            AIModelOperationValidationException validation = new AIModelOperationValidationException(
                "arguments",
                "valid JSON object",
                receivedToken,
                "Некорректный JSON arguments: " + (exception == null ? "parse failure" : exception.Message));

            if (validation.Issue != null)
            {
                validation.Issue.Code = "json_argument_invalid";
                validation.Issue.JsonPointer = "/arguments";
                validation.Issue.ResolutionType = "manual_correction";
                validation.Issue.Instruction = "Исправь JSON-синтаксис arguments строго по live tool schema.";
            }

            return validation;
        }

        /// <summary>
        /// The issue appears both alone and as a one-element array. errorCode falls back to
        /// "json_argument_invalid" when the issue has no code.
        /// </summary>
        public static string SerializeValidationError(AIModelOperationValidationException exception)
        {
            AIValidationIssue issue = exception == null ? null : exception.Issue;
            return JsonConvert.SerializeObject(new
            {
                success = false,
                errorCode = issue != null && !string.IsNullOrWhiteSpace(issue.Code) ? issue.Code : "json_argument_invalid",
                issue,
                issues = issue == null ? new object[0] : new object[] { issue },
                message = exception == null ? "Некорректные arguments инструмента." : exception.Message
            });
        }

        /// <summary>
        /// technicalFailure marks runtime faults apart from argument errors, which never carry that
        /// flag.
        /// </summary>
        public static string SerializeTechnicalError(string message)
        {
            return JsonConvert.SerializeObject(new
            {
                success = false,
                errorCode = "technical_execution_failed",
                technicalFailure = true,
                message = message ?? "Внутренняя ошибка Runtime инструмента."
            });
        }

        /// <summary>
        /// Unlike the other two shapes, this one has no errorCode, only success and message.
        /// </summary>
        public static string SerializeError(string message)
        {
            return JsonConvert.SerializeObject(new
            {
                success = false,
                message = message ?? "Неизвестная ошибка инструмента."
            });
        }
    }

    /// <summary>
    /// Built fresh for each call and carries the trace callback and cancellation token from
    /// ExecuteAsync to the handler.
    /// </summary>
    public sealed class AIToolExecutionContext
    {
        public Action<string> Trace { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }
}
