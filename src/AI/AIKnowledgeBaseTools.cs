/*
 * Exposes a local knowledge base to a language model as seven callable tools. Register adds one
 * handler per tool name to an AIToolRegistry, and each handler points at the same ExecuteAsync.
 * ExecuteAsync parses the JSON arguments and validates them against the schema built by the
 * matching Create...Definition factory. It then reads them through typed getters that throw
 * validation exceptions, calls the knowledge base, and serializes an anonymous object to JSON. The
 * knowledge base's LastError is checked after most lookups so that a failure becomes an error
 * response, and any exception is caught and returned as an already-completed task holding a JSON
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Компактные инструменты доступа AI к локальной базе знаний.
    /// Схемы передаются в LLM как список возможных вызовов и не загружают полный текст документов.
    /// </summary>
    public sealed class AIKnowledgeBaseTools
    {
        /// <summary>
        /// Shared by all seven handlers; every request reads its IsAvailable, LastError,
        /// LastWarning or IsOperationContractCompatible besides the lookup itself.
        /// </summary>
        private readonly IAIKnowledgeBase knowledgeBase;

        public AIKnowledgeBaseTools(IAIKnowledgeBase knowledgeBase)
        {
            this.knowledgeBase = knowledgeBase ?? throw new ArgumentNullException(nameof(knowledgeBase));
        }

        /// <summary>
        /// ExecuteAsync and GetDefinitionForRuntimeValidation switch on these same literal names,
        /// so renaming a tool means changing it in all three places.
        /// </summary>
        public void Register(AIToolRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));

            registry.Register(new DelegateAIToolHandler("kb_get_concept_catalog",
                CreateConceptCatalogDefinition(),
                ExecuteAsync));
            registry.Register(new DelegateAIToolHandler("kb_get_materials",
                CreateMaterialsDefinition(),
                ExecuteAsync));

            registry.Register(new DelegateAIToolHandler("kb_search",
                CreateSearchDefinition(),
                ExecuteAsync));

            registry.Register(new DelegateAIToolHandler("kb_get_contents",
                CreateGetContentsDefinition(),
                ExecuteAsync));

            registry.Register(new DelegateAIToolHandler("kb_get_chunk",
                CreateGetChunkDefinition(),
                ExecuteAsync));

            registry.Register(new DelegateAIToolHandler("kb_get_document",
                CreateGetDocumentDefinition(),
                ExecuteAsync));

            registry.Register(new DelegateAIToolHandler("kb_get_action",
                CreateGetActionDefinition(),
                ExecuteAsync));
        }

        /// <summary>
        /// Single entry point for every tool. Availability is checked before the arguments are
        /// parsed, so an unavailable base reports its LastError, or a fallback naming kb.sqlite,
        /// even when the arguments are malformed. Blank argument text is treated as an empty
        /// object, so tools without required fields can be called with no arguments at all.
        /// </summary>
        private System.Threading.Tasks.Task<string> ExecuteAsync(AIToolExecutionContext context,
            string toolName,
            string argumentsJson)
        {
            try
            {
                if (!knowledgeBase.IsAvailable)
                    return System.Threading.Tasks.Task.FromResult(AIToolRegistry.SerializeError(
                        "База знаний недоступна: " + (knowledgeBase.LastError ?? "не найден kb.sqlite")));

                var args = string.IsNullOrWhiteSpace(argumentsJson) ? new JObject() : JObject.Parse(argumentsJson);
                // Schema validation runs before dispatch, using a definition built by the same
                // factory the tool was registered with. The typed getters below then check JSON
                // types again as they read each field.
                AIToolRegistry.ValidateArgumentsAgainstDefinition(GetDefinitionForRuntimeValidation(toolName), args, false, true);
                switch (toolName)
                {
                    case "kb_get_concept_catalog":
                        return System.Threading.Tasks.Task.FromResult(JsonConvert.SerializeObject(new
                        {
                            success = true,
                            catalog = knowledgeBase.GetConceptCatalog()
                        }));

                    // Combines three independent sources into one response. missing starts as
                    // every requested concept id and loses each id matched by a returned concept
                    // card, ignoring case. A document with no chunks adds a "document:" entry, and
                    // search queries never add to missing. Example: concept_ids [a, b] with only b
                    // found and document_ids [d] with no chunks give missing [a, document:d] and
                    // success false, while concepts and chunks still carry what was found.
                    case "kb_get_materials":
                        var conceptIds = GetStringArray(args, "concept_ids");
                        var documentIds = GetStringArray(args, "document_ids");
                        var searchQueries = GetStringArray(args, "search_queries");
                        var concepts = knowledgeBase.GetConceptCards(conceptIds);
                        // Each knowledge base call is followed by a LastError check, so one
                        // failure aborts the whole batch with an error instead of returning
                        // partial materials.
                        if (!string.IsNullOrWhiteSpace(knowledgeBase.LastError))
                            return System.Threading.Tasks.Task.FromResult(
                                AIToolRegistry.SerializeError(knowledgeBase.LastError));

                        var chunks = new List<AIKnowledgeBaseChunk>();
                        var missing = new List<string>(conceptIds);
                        foreach (var concept in concepts)
                        {
                            missing.RemoveAll(id => string.Equals(id, concept.Id,
                                StringComparison.OrdinalIgnoreCase));
                        }
                        foreach (var materialDocumentId in documentIds)
                        {
                            var materialDocumentChunks = knowledgeBase.GetDocumentChunks(materialDocumentId);
                            if (!string.IsNullOrWhiteSpace(knowledgeBase.LastError))
                                return System.Threading.Tasks.Task.FromResult(
                                    AIToolRegistry.SerializeError(knowledgeBase.LastError));
                            if (materialDocumentChunks == null || materialDocumentChunks.Count == 0)
                                missing.Add("document:" + materialDocumentId);
                            else
                                chunks.AddRange(materialDocumentChunks);
                        }
                        // Every query uses fixed filters rather than caller-supplied ones: human
                        // audience, preferring user help, AI-usable chunks, and at most 8 hits per
                        // query.
                        foreach (var query in searchQueries)
                        {
                            var searchRequest = new AIKnowledgeBaseSearchRequest
                            {
                                Query = query,
                                Audience = "human",
                                PreferUserHelp = true,
                                UseForAi = true,
                                Limit = 8
                            };
                            var searchResults = knowledgeBase.Search(searchRequest);
                            if (!string.IsNullOrWhiteSpace(knowledgeBase.LastError))
                                return System.Threading.Tasks.Task.FromResult(
                                    AIToolRegistry.SerializeError(knowledgeBase.LastError));
                            if (searchResults != null) chunks.AddRange(searchResults);
                        }
                        // A chunk found both through a document and through a search is kept once,
                        // compared by ChunkId ignoring case. The first occurrence wins, so
                        // document chunks, added earlier, take precedence over search hits. A null
                        // ChunkId is grouped as an empty string, so all chunks without an id
                        // collapse into one.
                        var uniqueChunks = chunks.GroupBy(materialChunk => materialChunk.ChunkId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                            .Select(group => group.First())
                            .ToList();

                        return System.Threading.Tasks.Task.FromResult(JsonConvert.SerializeObject(new
                        {
                            success = missing.Count == 0,
                            missing_requested_ids = missing,
                            concepts,
                            chunks = uniqueChunks
                        }));

                    // Each optional filter is passed through as read: absent, null or blank
                    // strings become null. Only prefer_user_help defaults to false; show_in_help,
                    // use_for_ai and limit stay null when not given.
                    case "kb_search":
                        var results = knowledgeBase.Search(new AIKnowledgeBaseSearchRequest
                        {
                            Query = GetOptionalString(args, "query"),
                            OperationCode = GetOptionalString(args, "operation_code"),
                            Module = GetOptionalString(args, "module"),
                            ObjectType = GetOptionalString(args, "object_type"),
                            Audience = GetOptionalString(args, "audience"),
                            Role = GetOptionalString(args, "role"),
                            Intent = GetOptionalString(args, "intent"),
                            SectionId = GetOptionalString(args, "section_id"),
                            Topic = GetOptionalString(args, "topic"),
                            ContentKind = GetOptionalString(args, "content_kind"),
                            PreferUserHelp = GetOptionalBoolean(args, "prefer_user_help") ?? false,
                            ShowInHelp = GetOptionalBoolean(args, "show_in_help"),
                            UseForAi = GetOptionalBoolean(args, "use_for_ai"),
                            Limit = GetOptionalInteger(args, "limit")
                        });
                        if (!string.IsNullOrWhiteSpace(knowledgeBase.LastError))
                            return System.Threading.Tasks.Task.FromResult(
                                AIToolRegistry.SerializeError("Ошибка поиска в базе знаний: " + knowledgeBase.LastError));
                        // Besides the chunks, the response carries the base's LastWarning and its
                        // operation contract compatibility flag.
                        return System.Threading.Tasks.Task.FromResult(JsonConvert.SerializeObject(new
                        {
                            success = true,
                            operation_contract_compatible = knowledgeBase.IsOperationContractCompatible,
                            warning = knowledgeBase.LastWarning,
                            chunks = results
                        }));

                    case "kb_get_contents":
                        return System.Threading.Tasks.Task.FromResult(JsonConvert.SerializeObject(new
                        {
                            success = true,
                            operation_contract_compatible = knowledgeBase.IsOperationContractCompatible,
                            contents = knowledgeBase.GetContents(
                                GetOptionalString(args, "audience"),
                                GetOptionalString(args, "role"))
                        }));

                    // Returns one chunk a page of characters at a time. offset is raised to 0 if
                    // negative and capped at the content length, and limit defaults to 4500 and is
                    // clamped to 1..20000. Example: 10000 characters read with the default limit
                    // come back as 0..4499 (next_offset 4500), then 4500..8999 (next_offset 9000),
                    // then 1000 characters with has_more false. An offset at or past the end
                    // yields an empty page with has_more false.
                    case "kb_get_chunk":
                        var chunkId = GetRequired(args, "chunk_id");
                        var chunk = knowledgeBase.GetChunk(chunkId);
                        const int defaultChunkPageChars = 4500;
                        const int maximumChunkPageChars = 20000;
                        var offset = Math.Max(0, GetOptionalInteger(args, "offset") ?? 0);
                        var limit = GetOptionalInteger(args, "limit") ?? defaultChunkPageChars;
                        limit = Math.Max(1, Math.Min(limit, maximumChunkPageChars));
                        // An unknown chunk_id yields empty content, a null chunk and total_chars
                        // 0, while success stays true.
                        var fullContent = chunk?.Content ?? string.Empty;
                        if (offset > fullContent.Length) offset = fullContent.Length;
                        var takeChars = Math.Min(limit, fullContent.Length - offset);
                        var pageContent = takeChars <= 0 ? string.Empty : fullContent.Substring(offset, takeChars);
                        var hasMore = offset + takeChars < fullContent.Length;
                        // Metadata fields are serialized under their property names, except
                        // content, show_in_help and use_for_ai, which are given explicit names.
                        // content holds only the current page, not the whole text.
                        return System.Threading.Tasks.Task.FromResult(JsonConvert.SerializeObject(new
                        {
                            success = true,
                            operation_contract_compatible = knowledgeBase.IsOperationContractCompatible,
                            chunk = chunk == null ? null : new
                            {
                                chunk.ChunkId, chunk.DocumentId, chunk.DocumentTitle, chunk.Heading,
                                content = pageContent, chunk.Tags, chunk.Score,
                                show_in_help = chunk.ShowInHelp,
                                use_for_ai = chunk.UseForAi,
                                chunk.Priority, chunk.SourceStatus, chunk.OperationCode,
                                chunk.Audience, chunk.ObjectType,
                                chunk.SourceReference, chunk.Roles, chunk.UiArea, chunk.Intent
                            },
                            offset = offset,
                            limit = limit,
                            returned_chars = takeChars,
                            total_chars = fullContent.Length,
                            has_more = hasMore,
                            next_offset = hasMore ? (int?)(offset + takeChars) : null,
                            continuation_hint = hasMore
                                ? "Повтори kb_get_chunk с тем же chunk_id и offset=next_offset. Если остаток может влиять на решение, продолжай до has_more=false."
                                : null
                        }));

                    // A null chunk list is replaced by an empty one, so an unknown document_id
                    // returns chunk_count 0 with success true unless LastError is set. This
                    // differs from kb_get_materials, where an empty document is reported as
                    // missing.
                    case "kb_get_document":
                        var documentId = GetRequired(args, "document_id");
                        var documentChunks = knowledgeBase.GetDocumentChunks(documentId) ?? new List<AIKnowledgeBaseChunk>();
                        if (!string.IsNullOrWhiteSpace(knowledgeBase.LastError))
                            return System.Threading.Tasks.Task.FromResult(
                                AIToolRegistry.SerializeError("Ошибка чтения документа базы знаний: " + knowledgeBase.LastError));
                        return System.Threading.Tasks.Task.FromResult(JsonConvert.SerializeObject(new
                        {
                            success = true,
                            operation_contract_compatible = knowledgeBase.IsOperationContractCompatible,
                            document_id = documentId,
                            chunk_count = documentChunks.Count,
                            chunks = documentChunks
                        }));

                    // operation_code is read inline with GetRequired; a missing or blank value
                    // throws a validation exception that is caught below.
                    case "kb_get_action":
                        return System.Threading.Tasks.Task.FromResult(JsonConvert.SerializeObject(new
                        {
                            success = true,
                            operation_contract_compatible = knowledgeBase.IsOperationContractCompatible,
                            action = knowledgeBase.GetAction(GetRequired(args, "operation_code"))
                        }));

                    // Reached for any name not matched above, and answers with success false
                    // rather than a validation error.
                    default:
                        return System.Threading.Tasks.Task.FromResult(JsonConvert.SerializeObject(new
                        {
                            success = false,
                            message = "Неизвестный инструмент базы знаний: " + toolName
                        }));
                }
            }
            catch (AIModelOperationValidationException exception)
            {
                // Failures from the schema check or the typed getters become structured validation
                // errors.
                return System.Threading.Tasks.Task.FromResult(
                    AIToolRegistry.SerializeValidationError(exception));
            }
            catch (JsonReaderException exception)
            {
                // JObject.Parse throws this on malformed argument text. It is recast as a
                // validation issue on the whole arguments object, with code json_argument_invalid
                // and pointer /arguments, so the model gets the same error shape as for a field
                // type mismatch.
                var error = new AIModelOperationValidationException("arguments", "valid JSON object", null,
                    "Некорректный JSON arguments: " + exception.Message);
                if (error.Issue != null)
                {
                    error.Issue.Code = "json_argument_invalid";
                    error.Issue.JsonPointer = "/arguments";
                }
                return System.Threading.Tasks.Task.FromResult(AIToolRegistry.SerializeValidationError(error));
            }
            catch (Exception exception)
            {
                // Any other exception is reported as a technical error carrying only its message.
                return System.Threading.Tasks.Task.FromResult(
                    AIToolRegistry.SerializeTechnicalError(exception.Message));
            }
        }

        /// <summary>
        /// Maps a trimmed tool name to a freshly built definition from the same factories Register
        /// uses, so runtime checks match the advertised schema. An unknown or null name gives null.
        /// </summary>
        private static AIToolDefinition GetDefinitionForRuntimeValidation(string toolName)
        {
            switch ((toolName ?? string.Empty).Trim())
            {
                case "kb_get_concept_catalog":
                    return CreateConceptCatalogDefinition();
                case "kb_get_materials":
                    return CreateMaterialsDefinition();
                case "kb_search":
                    return CreateSearchDefinition();
                case "kb_get_contents":
                    return CreateGetContentsDefinition();
                case "kb_get_chunk":
                    return CreateGetChunkDefinition();
                case "kb_get_document":
                    return CreateGetDocumentDefinition();
                case "kb_get_action":
                    return CreateGetActionDefinition();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Looks the field up ignoring case and returns its value trimmed. Missing, null,
        /// non-string and whitespace-only values all throw. For example, the number 5 fails with
        /// expected "string", while "  " fails as "required non-empty string".
        /// </summary>
        private static string GetRequired(JObject args, string name)
        {
            var token = args?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
                throw CreateJsonTypeFailure(name, "required non-empty string", token);
            if (token.Type != JTokenType.String)
                throw CreateJsonTypeFailure(name, "string", token);
            var value = token.Value<string>();
            if (string.IsNullOrWhiteSpace(value))
                throw CreateJsonTypeFailure(name, "required non-empty string", token);
            return value.Trim();
        }

        /// <summary>
        /// Absent, null, empty and whitespace-only values all map to null, so callers cannot tell
        /// them apart. A present non-string such as 42 throws instead of being converted.
        /// </summary>
        private static string GetOptionalString(JObject args, string name)
        {
            var token = args?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type != JTokenType.String)
                throw CreateJsonTypeFailure(name, "string or null", token);
            var value = token.Value<string>();
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Accepts only a JSON boolean token; the string "true" is rejected rather than parsed.
        /// </summary>
        private static bool? GetOptionalBoolean(JObject args, string name)
        {
            var token = args?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type != JTokenType.Boolean)
                throw CreateJsonTypeFailure(name, "boolean or null", token);
            return token.Value<bool>();
        }

        /// <summary>
        /// Accepts only a JSON integer token; 3.0 and "3" are both rejected.
        /// </summary>
        private static int? GetOptionalInteger(JObject args, string name)
        {
            var token = args?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type != JTokenType.Integer)
                throw CreateJsonTypeFailure(name, "integer or null", token);
            return token.Value<int>();
        }

        /// <summary>
        /// Returns an empty list for a missing or null field. Each element must be a non-blank
        /// string; values are trimmed and deduplicated ignoring case, keeping the first spelling,
        /// so [" A ", "a", "b"] becomes ["A", "b"]. One bad element fails the whole field.
        /// </summary>
        private static List<string> GetStringArray(JObject args, string name)
        {
            var token = args.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null) return new List<string>();
            if (token.Type != JTokenType.Array)
                throw CreateJsonTypeFailure(name, "array of strings", token);
            var result = new List<string>();
            foreach (var item in (JArray)token)
            {
                if (item.Type != JTokenType.String || string.IsNullOrWhiteSpace(item.Value<string>()))
                    throw CreateJsonTypeFailure(name, "array of non-empty strings", item);
                var value = item.Value<string>().Trim();
                if (!result.Contains(value, StringComparer.OrdinalIgnoreCase)) result.Add(value);
            }
            return result;
        }

        /// <summary>
        /// Declares no properties, so the tool takes no input and returns the knowledge base's
        /// whole concept catalog.
        /// </summary>
        private static AIToolDefinition CreateConceptCatalogDefinition()
        {
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "kb_get_concept_catalog",
                    Description = "Return ALL AET concepts as id and name ONLY, without sections or definitions. AI must choose required IDs itself.",
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>()
                    }
                }
            };
        }

        /// <summary>
        /// All three arrays are optional and none is marked required. The schema only says that
        /// items are strings; non-blank items are enforced at read time by GetStringArray.
        /// </summary>
        private static AIToolDefinition CreateMaterialsDefinition()
        {
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "kb_get_materials",
                    Description = "Fetch AI-selected concepts and other KB materials together in ONE batch. Runtime does not decide which concepts are relevant.",
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>
                        {
                            ["concept_ids"] = new Dictionary<string, object>
                            { ["type"] = "array", ["items"] = new Dictionary<string, object> { ["type"] = "string" } },
                            ["document_ids"] = new Dictionary<string, object>
                            { ["type"] = "array", ["items"] = new Dictionary<string, object> { ["type"] = "string" } },
                            ["search_queries"] = new Dictionary<string, object>
                            { ["type"] = "array", ["items"] = new Dictionary<string, object> { ["type"] = "string" } }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Builds the validation exception used by every typed getter. The JSON pointer escapes the
        /// field name as JSON Pointer requires, replacing ~ before / so that the ~ introduced by ~1
        /// is not escaped again: a/b becomes /arguments/a~1b. When Issue is null, only the
        /// constructor arguments and message describe the failure.
        /// </summary>
        private static AIModelOperationValidationException CreateJsonTypeFailure(string field,
            string expected,
            JToken received)
        {
            var error = new AIModelOperationValidationException(field, expected, received,
                "Поле '" + field + "' имеет неверный JSON-тип/значение. Ожидается " + expected + ".");
            if (error.Issue != null)
            {
                error.Issue.Code = "json_argument_invalid";
                error.Issue.JsonPointer = "/arguments/" + field.Replace("~", "~0").Replace("/", "~1");
            }
            return error;
        }

        /// <summary>
        /// Every property is optional. In the schema, audience is limited to human, ai or human_ai,
        /// and limit to 1..8.
        /// </summary>
        private static AIToolDefinition CreateSearchDefinition()
        {
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "kb_search",
                    Description = "Search the local АЭТ (Архитектор электронных таблиц) knowledge base. Use it before explaining a feature or preparing an operation.",
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>
                        {
                            ["query"] = new Dictionary<string, object> { ["type"] = "string" },
                            ["operation_code"] = new Dictionary<string, object> { ["type"] = "string" },
                            ["module"] = new Dictionary<string, object> { ["type"] = "string" },
                            ["object_type"] = new Dictionary<string, object> { ["type"] = "string" },
                            ["audience"] = new Dictionary<string, object>
                            {
                                ["type"] = "string",
                                ["enum"] = new[] { "human", "ai", "human_ai" }
                            },
                            ["role"] = new Dictionary<string, object> { ["type"] = "string" },
                            ["intent"] = new Dictionary<string, object> { ["type"] = "string" },
                            ["section_id"] = new Dictionary<string, object> { ["type"] = "string" },
                            ["topic"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Canonical subject topic, for example model.areas.formulas or administration.files." },
                            ["content_kind"] = new Dictionary<string, object> { ["type"] = "string" },
                            ["prefer_user_help"] = new Dictionary<string, object> { ["type"] = "boolean", ["description"] = "Prefer canonical user-facing help texts for explanatory answers." },
                            ["show_in_help"] = new Dictionary<string, object> { ["type"] = "boolean" },
                            ["use_for_ai"] = new Dictionary<string, object> { ["type"] = "boolean" },
                            ["limit"] = new Dictionary<string, object>
                            {
                                ["type"] = "integer",
                                ["minimum"] = 1,
                                ["maximum"] = 8
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Unlike kb_search, the audience enum here omits ai; role is free text passed to
        /// GetContents together with audience.
        /// </summary>
        private static AIToolDefinition CreateGetContentsDefinition()
        {
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "kb_get_contents",
                    Description = "Get the user-visible knowledge-base table of contents. Use audience='human' for HelpForm-style contents.",
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>
                        {
                            ["audience"] = new Dictionary<string, object>
                            {
                                ["type"] = "string",
                                ["enum"] = new[] { "human", "human_ai" }
                            },
                            ["role"] = new Dictionary<string, object> { ["type"] = "string" }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// These schema bounds match the runtime clamp in ExecuteAsync (offset at least 0, limit
        /// 1..20000, default 4500). Changing one without the other makes the advertised and
        /// enforced paging differ.
        /// </summary>
        private static AIToolDefinition CreateGetChunkDefinition()
        {
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "kb_get_chunk",
                    Description = "Get one local knowledge-base fragment by chunk_id returned by kb_search. Supports character paging: when has_more=true continue with offset=next_offset until enough content or has_more=false.",
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>
                        {
                            ["chunk_id"] = new Dictionary<string, object> { ["type"] = "string" },
                            ["offset"] = new Dictionary<string, object>
                            {
                                ["type"] = "integer",
                                ["minimum"] = 0,
                                ["description"] = "Character offset for continuation. Use next_offset from the previous response."
                            },
                            ["limit"] = new Dictionary<string, object>
                            {
                                ["type"] = "integer",
                                ["minimum"] = 1,
                                ["maximum"] = 20000,
                                ["description"] = "Maximum characters in this page. Default 4500."
                            }
                        },
                        ["required"] = new[] { "chunk_id" }
                    }
                }
            };
        }

        /// <summary>
        /// document_id is the only property and is required; kb_get_document trims it before the
        /// lookup and echoes it back in the response.
        /// </summary>
        private static AIToolDefinition CreateGetDocumentDefinition()
        {
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "kb_get_document",
                    Description = "Get all fragments of one local knowledge-base document by exact document_id returned by kb_search.",
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>
                        {
                            ["document_id"] = new Dictionary<string, object> { ["type"] = "string" }
                        },
                        ["required"] = new[] { "document_id" }
                    }
                }
            };
        }

        /// <summary>
        /// Returns guidance only; the description tells the model that execution schema and
        /// permissions come from a separate live registry.
        /// </summary>
        private static AIToolDefinition CreateGetActionDefinition()
        {
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "kb_get_action",
                    Description = "Get the guidance card for an operation code. The live registry remains the source of execution schema and permissions.",
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>
                        {
                            ["operation_code"] = new Dictionary<string, object> { ["type"] = "string" }
                        },
                        ["required"] = new[] { "operation_code" }
                    }
                }
            };
        }
    }
}
