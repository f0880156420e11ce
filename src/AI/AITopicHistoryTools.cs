/*
 * Exposes a topic's earlier requests and saved materials to a model as five named tools in an
 * AIToolRegistry. Register binds every tool name to one shared ExecuteAsync. ExecuteAsync parses
 * the JSON arguments, switches on the tool name and serializes the returned anonymous object back
 * to JSON. Any exception is turned into a serialized error and is not rethrown. Search ranks
 * entries and materials by keyword score and returns short previews. The three read tools return
 * text in pages by offset and limit and report where to continue. All data comes from the
 * AIWorkspace given to the constructor and is queried again on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed class AITopicHistoryTools
    {
        /// <summary>
        /// Search results are clamped to 1..12, with 8 by default. Previews are cut to 700
        /// characters. Read pages default to 12000 characters and are capped at 50000, and
        /// NormalizeContentLimit adds a floor of 1000.
        /// </summary>
        private const int DefaultSearchLimit = 8;
        private const int MaximumSearchLimit = 12;
        private const int PreviewCharacters = 700;
        private const int DefaultContentChunkCharacters = 12000;
        private const int MaximumContentChunkCharacters = 50000;
        /// <summary>
        /// The only data source. Each tool call queries it again, and this class keeps no copy of
        /// entries or materials between calls.
        /// </summary>
        private readonly AIWorkspace workspace;

        public AITopicHistoryTools(AIWorkspace workspace)
        {
            this.workspace = workspace ?? throw new ArgumentNullException("workspace");
        }

        /// <summary>
        /// Pairs each tool name with its JSON schema and the same ExecuteAsync handler. The name
        /// string here must match a case label in ExecuteAsync; otherwise calls fall through to the
        /// unknown-tool result.
        /// </summary>
        public void Register(AIToolRegistry registry)
        {
            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }

            registry.Register(new DelegateAIToolHandler(
                "topic_history_search",
                CreateSearchDefinition(),
                ExecuteAsync));
            registry.Register(new DelegateAIToolHandler(
                "topic_history_get_request",
                CreateGetRequestDefinition(),
                ExecuteAsync));
            registry.Register(new DelegateAIToolHandler(
                "topic_history_get_material",
                CreateGetMaterialDefinition(),
                ExecuteAsync));
            registry.Register(new DelegateAIToolHandler(
                "context_get_material_chunk",
                CreateCurrentMaterialChunkDefinition(),
                ExecuteAsync));
            registry.Register(new DelegateAIToolHandler(
                "context_get_execution_material_contract",
                CreateExecutionMaterialContractDefinition(),
                ExecuteAsync));
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. Missing or whitespace
        /// arguments become an empty object, so the parameterless contract tool still works.
        /// Malformed JSON, or a missing required parameter that GetRequired throws on, is caught
        /// below and returned as a serialized error carrying only the exception message.
        /// </summary>
        private Task<string> ExecuteAsync(AIToolExecutionContext context, string toolName, string argumentsJson)
        {
            try
            {
                var arguments = string.IsNullOrWhiteSpace(argumentsJson)
                    ? new JObject()
                    : JObject.Parse(argumentsJson);

                object result;
                switch (toolName)
                {
                    case "topic_history_search":
                        result = Search(arguments);
                        break;
                    case "topic_history_get_request":
                        result = GetRequest(arguments);
                        break;
                    case "topic_history_get_material":
                        result = GetMaterial(arguments);
                        break;
                    case "context_get_material_chunk":
                        result = GetCurrentMaterialChunk(arguments);
                        break;
                    case "context_get_execution_material_contract":
                        result = GetExecutionMaterialContract();
                        break;
                    // An unknown name is returned as an ok=false result instead of being thrown,
                    // so it serializes like any other tool answer.
                    default:
                        result = new
                        {
                            ok = false,
                            error = "Неизвестный инструмент истории темы: " + toolName,
                        };
                        break;
                }

                return Task.FromResult(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                return Task.FromResult(AIToolRegistry.SerializeError(ex.Message));
            }
        }

        /// <summary>
        /// Scores every non-thinking request entry and every material that has an id. Only positive
        /// scores are kept. Hits are ordered by score, then by newest CreatedAt, and the clamped
        /// limit is taken. Request and material hits compete in one list, so a strong material
        /// match can push all requests out of the results.
        /// </summary>
        private object Search(JObject args)
        {
            var query = (args.Value<string>("query") ?? string.Empty).Trim();
            // A missing limit gives 8, limit=50 becomes 12, and limit=0 or a negative value
            // becomes 1.
            var limit = Math.Max(1, Math.Min(MaximumSearchLimit, args.Value<int?>("limit") ?? DefaultSearchLimit));
            var terms = Tokenize(query);
            var hits = new List<HistorySearchHit>();

            // Entries still in the Thinking state are left out, as are null items. Every other
            // state, including entries that carry error text, is searchable.
            var requests = workspace.GetCurrentEntries()
                .Where(item => item != null && item.State != AIRequestState.Thinking)
                .ToList();
            // The 1-based position in the list from GetCurrentEntries. It is used as the score
            // only when the query has no terms, so entries further down that list rank higher.
            var latestOrder = 0;
            foreach (var entry in requests)
            {
                latestOrder++;
                // The newline-joined haystack covers prompt, response, error text and attachment
                // names. Text found only here earns the lowest weights in Score.
                var searchable = string.Join(
                    "\n",
                    entry.Prompt ?? string.Empty,
                    entry.Response ?? string.Empty,
                    entry.ErrorText ?? string.Empty,
                    string.Join(" ", entry.AttachedFileNames ?? new List<string>()));
                // The prompt is the primary field and the response is the secondary one, so prompt
                // matches outweigh response matches.
                var score = Score(query, terms, searchable, entry.Prompt, entry.Response);
                // Empty/noisy queries should still point the model to the newest context.
                if (terms.Count == 0)
                {
                    score = latestOrder;
                }

                // With terms present, zero means nothing matched and the entry is dropped. With no
                // terms, every entry passes because latestOrder starts at 1.
                if (score <= 0)
                {
                    continue;
                }

                // The title comes from the whitespace-collapsed prompt, and both previews are cut
                // to 700 characters. MaterialIds is copied into a new list, so later changes to
                // the entry's list do not show in this hit.
                hits.Add(new HistorySearchHit
                {
                    Kind = "request",
                    Id = entry.Id,
                    CreatedAt = entry.CreatedAt,
                    Score = score,
                    Title = BuildTitle(entry.Prompt),
                    PromptPreview = Trim(entry.Prompt, PreviewCharacters),
                    ResponsePreview = Trim(entry.Response, PreviewCharacters),
                    MaterialIds = entry.ProducedTopicMaterialIds == null
                        ? new List<string>()
                        : entry.ProducedTopicMaterialIds.ToList(),
                });
            }

            // A material without an id is skipped, because no read tool could fetch it back.
            foreach (var material in workspace.GetCurrentTopicMaterials())
            {
                if (material == null || string.IsNullOrWhiteSpace(material.Id))
                {
                    continue;
                }

                var searchable = string.Join(
                    "\n",
                    material.Title ?? string.Empty,
                    material.SourceName ?? string.Empty,
                    material.Content ?? string.Empty,
                    string.Join(" ", material.SourceReferences ?? new List<string>()));
                // The title is primary and the content is secondary. Source name and references
                // only count through the full haystack.
                var score = Score(query, terms, searchable, material.Title, material.Content);
                if (terms.Count == 0)
                {
                    // This is CreatedAt in seconds since DateTime.MinValue, which is many orders
                    // of magnitude above any keyword score or entry position. In a no-terms
                    // search, every dated material therefore outranks every request entry. A
                    // material with a default CreatedAt scores 0 and is dropped by the check
                    // below.
                    score = material.CreatedAt.Ticks / (double)TimeSpan.TicksPerSecond;
                }

                if (score <= 0)
                {
                    continue;
                }

                // For material hits, PromptPreview carries SourceName instead of a prompt. Source
                // references are capped at 12 by reusing MaximumSearchLimit, and MaterialIds stays
                // null so it is left out of the JSON.
                hits.Add(new HistorySearchHit
                {
                    Kind = "material",
                    Id = material.Id,
                    SourceEntryId = material.SourceEntryId,
                    CreatedAt = material.CreatedAt,
                    Score = score,
                    Title = material.Title,
                    SourceKind = material.SourceKind,
                    PromptPreview = material.SourceName,
                    ResponsePreview = Trim(material.Content, PreviewCharacters),
                    SourceReferences = (material.SourceReferences ?? new List<string>())
                        .Take(MaximumSearchLimit)
                        .ToList(),
                });
            }

            // Ties on score go to the newer CreatedAt. Take applies the clamped limit only after
            // both kinds are merged.
            var selected = hits
                .OrderByDescending(item => item.Score)
                .ThenByDescending(item => item.CreatedAt)
                .Take(limit)
                .ToList();

            // The note changes with the hit count. An empty result tells the model not to repeat
            // the same search; a non-empty one points it to the two read tools.
            return new
            {
                ok = true,
                query,
                theme = workspace.CurrentThemeName,
                count = selected.Count,
                results = selected,
                note = selected.Count == 0
                    ? "В истории темы релевантный материал не найден. Для предметного содержания можно переходить к следующему разрешенному источнику; не повторяй тот же поиск без новых терминов."
                    : "Это компактные результаты. Если детали результата нужны для синтеза, прочитай выбранный request через topic_history_get_request или material через topic_history_get_material до обращения к БЗ за альтернативным предметным содержанием.",
            };
        }

        /// <summary>
        /// Finds the entry by a case-insensitive id match among all current entries. Unlike Search,
        /// this includes entries still in Thinking. The prompt, response and error text are joined
        /// under fixed headers and returned as one paged text. Linked materials are listed by
        /// metadata only.
        /// </summary>
        private object GetRequest(JObject args)
        {
            var entryId = GetRequired(args, "entry_id");
            var entry = workspace.GetCurrentEntries()
                .FirstOrDefault(item => item != null
                    && string.Equals(item.Id, entryId, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                return new { ok = false, error = "Запись истории текущей темы не найдена: " + entryId };
            }

            // Only ids the entry itself produced are looked up; their content is never inlined
            // here and must be read through GetMaterial.
            var materials = workspace.GetTopicMaterialsByIds(
                entry.ProducedTopicMaterialIds ?? new List<string>());
            var content = "REQUEST:\n" + (entry.Prompt ?? string.Empty)
                + "\n\nRESPONSE:\n" + (entry.Response ?? string.Empty)
                + "\n\nERROR_TEXT:\n" + (entry.ErrorText ?? string.Empty);
            // A negative offset becomes 0. An offset past the end is pulled back to the length,
            // which yields an empty chunk with has_more false instead of a Substring exception.
            var offset = Math.Max(0, args.Value<int?>("offset") ?? 0);
            var limit = NormalizeContentLimit(args.Value<int?>("limit"));
            if (offset > content.Length)
            {
                offset = content.Length;
            }

            // With 30000 characters and the default limit, offset 0 returns 12000 characters with
            // next_offset 12000. Offset 24000 returns the last 6000 characters with has_more false
            // and next_offset null.
            var length = Math.Min(limit, content.Length - offset);
            var chunk = length <= 0 ? string.Empty : content.Substring(offset, length);
            var hasMore = offset + length < content.Length;

            return new
            {
                ok = true,
                theme = workspace.CurrentThemeName,
                entry_id = entry.Id,
                created_at = entry.CreatedAt,
                state = entry.State.ToString(),
                chunk,
                offset,
                returned_chars = length,
                total_chars = content.Length,
                has_more = hasMore,
                next_offset = hasMore ? (int?)(offset + length) : null,
                attachments = entry.AttachedFileNames ?? new List<string>(),
                materials = materials.Select(material => new
                {
                    material_id = material.Id,
                    source_kind = material.SourceKind,
                    title = material.Title,
                    source_name = material.SourceName,
                    is_truncated = material.IsTruncated,
                    source_references = material.SourceReferences ?? new List<string>(),
                }).ToList(),
                note = hasMore
                    ? "Ход истории выдан не полностью. Продолжи topic_history_get_request с тем же entry_id и offset=next_offset; не делай вывод о непрочитанной части. Материалы/вложения читай отдельно через topic_history_get_material."
                    : "Ход истории прочитан до конца. Материалы/вложения при необходимости читай отдельно через topic_history_get_material.",
            };
        }

        /// <summary>
        /// Looks up a single material through GetTopicMaterialsByIds and pages its raw content with
        /// the same offset and limit rules as GetRequest. A found material with null content
        /// reports total_chars 0 and an empty chunk.
        /// </summary>
        private object GetMaterial(JObject args)
        {
            var materialId = GetRequired(args, "material_id");
            var material = workspace
                .GetTopicMaterialsByIds(new[] { materialId })
                .FirstOrDefault();
            if (material == null)
            {
                return new { ok = false, error = "Материал текущей темы не найден: " + materialId };
            }

            var content = material.Content ?? string.Empty;
            var offset = Math.Max(0, args.Value<int?>("offset") ?? 0);
            var limit = NormalizeContentLimit(args.Value<int?>("limit"));
            if (offset > content.Length)
            {
                offset = content.Length;
            }

            var length = Math.Min(limit, content.Length - offset);
            var chunk = length <= 0 ? string.Empty : content.Substring(offset, length);
            var hasMore = offset + length < content.Length;

            return new
            {
                ok = true,
                theme = workspace.CurrentThemeName,
                material_id = material.Id,
                source_entry_id = material.SourceEntryId,
                source_kind = material.SourceKind,
                title = material.Title,
                source_name = material.SourceName,
                chunk,
                offset,
                returned_chars = length,
                total_chars = content.Length,
                has_more = hasMore,
                next_offset = hasMore ? (int?)(offset + length) : null,
                source_references = material.SourceReferences ?? new List<string>(),
                note = hasMore
                    ? "Материал выдан не полностью. Продолжи topic_history_get_material с тем же material_id и offset=next_offset. Не делай вывод о непрочитанной части."
                    : "Материал прочитан до конца.",
            };
        }

        /// <summary>
        /// Takes no input and reads no workspace state. It returns a fixed instruction object
        /// tagged with a versioned contract name, and only this text reaches the model. None of
        /// these rules is enforced anywhere in this class.
        /// </summary>
        private static object GetExecutionMaterialContract()
        {
            return new
            {
                ok = true,
                contract = "execution_current_material_contract_v1",
                purpose = "Интерпретировать текущие материалы только в части, необходимой для выделения DIRECT-targets после уже выполненного выбора DIRECT_EXECUTION первым execution-step.",
                current_material_rules = new[]
                {
                    "Материал может быть присоединенным файлом или текстовым материалом текущего запроса и иметь произвольную структуру.",
                    "Рассматривай материал совместно с current_request. Первый execution-step уже определил DIRECT_EXECUTION; не выполняй повторную классификацию.",
                    "Если пользователь требует конкретное действие над распознаваемым объектом, материал может задавать дополнительные targets и данные этого действия.",
                    "Не придумывай структуру или targets, которых нет в запросе или материале, и не делай вывод о непрочитанной части.",
                },
                reading_rules = new[]
                {
                    "Если has_more=true и текущей порции недостаточно, вызови context_get_material_chunk с точным material_ref и offset=next_offset.",
                    "Если состав targets зависит от всего материала, продолжай context_get_material_chunk до has_more=false; иначе дочитай только необходимый объем.",
                },
                targeting_rules = new[]
                {
                    "Цели, однозначно выведенные из структуры материала, имеют target_source=material и material_ref ТОЧНО из current_materials_compact.",
                    "Данные, находящиеся непосредственно в тексте current_request, относятся к user_request и не требуют искусственного material_ref.",
                    "Для нового объекта, имя которого не задано текстом и который создается на данных одного файла, допускается использовать имя файла без расширения как object_name.",
                    "Не используй значения строк таблицы как имя целевого объекта.",
                },
                example_pattern = new object[]
                {
                    new
                    {
                        // The worked example lists the exact target sequence expected for one
                        // table file. It is data sent to the model and is not checked against real
                        // materials.
                        id = "user_dictionary_table",
                        main_task = "Пользователь просит создать пользовательский справочник по текущему табличному материалу.",
                        semantic_columns_rule = new[]
                        {
                            "Колонка «Код» задает код элемента и не создается как атрибут.",
                            "Все остальные содержательные колонки создают отдельные DicAttribute/create targets.",
                            "Колонка «Наименование» также является отдельным атрибутом отображаемого наименования и не отбрасывается как ValName.",
                            "Если после заголовка есть строки данных, добавь один DictionaryValue/edit target для пакетной загрузки значений.",
                            "Корневой UserDictionary/create является родителем material-derived DicAttribute/create и DictionaryValue/edit targets.",
                        },
                        example = "FILE Спр1.xlsx: Код, Наименование, Тип + строки; запрос «Создай справочник на данных файла» -> t1 UserDictionary/create Спр1; t2 DicAttribute/create Наименование parent=t1; t3 DicAttribute/create Тип parent=t1; t4 DictionaryValue/edit parent=t1; для t2-t4 target_source=material и material_ref='Спр1.xlsx'.",
                    },
                },
            };
        }

        /// <summary>
        /// Resolves material_ref in a fixed order. It first looks at attachments of the entry with
        /// the newest CreatedAt, matching FileName case-insensitively. Failing that, it checks all
        /// current topic materials by Id or SourceName, again case-insensitively. Within each step
        /// the last match wins, so a re-attached file with the same name shadows the earlier one.
        /// </summary>
        private object GetCurrentMaterialChunk(JObject args)
        {
            var materialRef = GetRequired(args, "material_ref");
            var latestEntry = workspace.GetCurrentEntries()
                .Where(item => item != null)
                .OrderByDescending(item => item.CreatedAt)
                .FirstOrDefault();

            // Only the newest entry is considered, so attachments of earlier turns are reachable
            // only as topic materials.
            var attachment = latestEntry == null || latestEntry.AttachedMaterials == null
                ? null
                : latestEntry.AttachedMaterials.LastOrDefault(item =>
                    item != null && string.Equals(item.FileName, materialRef, StringComparison.OrdinalIgnoreCase));
            // An attachment with null content is treated like no match, and the lookup falls
            // through to topic materials.
            var content = attachment == null ? null : attachment.Content;
            // When an attachment matches, kind and id stay at these defaults, and the caller's
            // reference is echoed back as material_ref.
            var materialKind = "current_user_material";
            var materialId = materialRef;

            if (content == null)
            {
                var topicMaterial = workspace.GetCurrentTopicMaterials()
                    .LastOrDefault(item => item != null
                        && (string.Equals(item.Id, materialRef, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(item.SourceName, materialRef, StringComparison.OrdinalIgnoreCase)));
                if (topicMaterial != null)
                {
                    // Null content becomes empty text, so a matched material is still reported as
                    // found with zero characters. Null SourceKind or Id fall back to a generic
                    // kind and the original reference.
                    content = topicMaterial.Content ?? string.Empty;
                    materialKind = topicMaterial.SourceKind ?? "topic_material";
                    materialId = topicMaterial.Id ?? materialRef;
                }
            }

            if (content == null)
            {
                return new
                {
                    ok = false,
                    error = "Материал не найден в текущем execution-context: " + materialRef,
                };
            }

            // Same paging rules as GetRequest. Unlike the other read tools, the page is returned
            // under the key content instead of chunk.
            var offset = Math.Max(0, args.Value<int?>("offset") ?? 0);
            var limit = NormalizeContentLimit(args.Value<int?>("limit"));
            if (offset > content.Length)
            {
                offset = content.Length;
            }

            var length = Math.Min(limit, content.Length - offset);
            var chunk = length <= 0 ? string.Empty : content.Substring(offset, length);
            var hasMore = offset + length < content.Length;

            return new
            {
                ok = true,
                material_ref = materialId,
                kind = materialKind,
                content = chunk,
                offset,
                returned_chars = length,
                total_chars = content.Length,
                has_more = hasMore,
                next_offset = hasMore ? (int?)(offset + length) : null,
                note = hasMore
                    ? "Материал выдан не полностью. Для следующей порции повтори context_get_material_chunk с тем же material_ref и offset=next_offset. Если для операции нужны все данные, продолжай до has_more=false."
                    : "Материал прочитан до конца.",
            };
        }

        /// <summary>
        /// Clamps the page size to 1000..50000 and uses 12000 when it is absent. A request for 500
        /// is raised to 1000 instead of being rejected, and 80000 becomes 50000.
        /// </summary>
        private static int NormalizeContentLimit(int? requested)
        {
            return Math.Max(1000, Math.Min(MaximumContentChunkCharacters, requested ?? DefaultContentChunkCharacters));
        }

        /// <summary>
        /// Returns 0 without terms. If the whole trimmed query is longer than two characters, it
        /// adds one phrase bonus: 100 if found in primary, else 70 in secondary, else 50 anywhere.
        /// Each distinct term then adds 14, 8 or 4 by the same priority. Example: query "cube
        /// build" with both words in the prompt gives 100 + 14 + 14 = 128.
        /// </summary>
        private static double Score(
            string query,
            IList<string> terms,
            string searchable,
            string primary,
            string secondary)
        {
            if (terms == null || terms.Count == 0)
            {
                return 0;
            }

            // All texts are lowercased so Contains matches case-insensitively against the
            // lowercase terms from Tokenize. The haystack already includes primary and secondary,
            // so each check only decides which single weight applies.
            var haystack = (searchable ?? string.Empty).ToLowerInvariant();
            var primaryText = (primary ?? string.Empty).ToLowerInvariant();
            var secondaryText = (secondary ?? string.Empty).ToLowerInvariant();
            var queryText = (query ?? string.Empty).Trim().ToLowerInvariant();
            var score = 0d;
            if (queryText.Length > 2)
            {
                if (primaryText.Contains(queryText))
                {
                    score += 100;
                }
                else if (secondaryText.Contains(queryText))
                {
                    score += 70;
                }
                else if (haystack.Contains(queryText))
                {
                    score += 50;
                }
            }

            // Terms are already lowercase, so Distinct only removes repeated words. A word typed
            // twice therefore does not double its weight.
            foreach (var term in terms.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (primaryText.Contains(term))
                {
                    score += 14;
                }
                else if (secondaryText.Contains(term))
                {
                    score += 8;
                }
                else if (haystack.Contains(term))
                {
                    score += 4;
                }
            }

            return score;
        }

        /// <summary>
        /// Lowercases the value and takes runs that start with a letter or digit, followed by at
        /// least two more letters, digits, dots, underscores, slashes or hyphens. At most 24 tokens
        /// are returned. Example: "show me the sales-q3 report" gives show, the, sales-q3 and
        /// report, and "me" is dropped. A query made only of short words yields no terms, which
        /// switches Search to recency ranking.
        /// </summary>
        private static List<string> Tokenize(string value)
        {
            return Regex.Matches((value ?? string.Empty).ToLowerInvariant(), @"[\p{L}\p{Nd}][\p{L}\p{Nd}._/-]{2,}")
                .Cast<Match>()
                .Select(match => match.Value)
                .Where(token => token.Length >= 3)
                .Take(24)
                .ToList();
        }

        /// <summary>
        /// A missing or whitespace value throws, and ExecuteAsync turns that into a serialized
        /// error. The returned value is trimmed, so surrounding spaces in ids never affect lookups.
        /// </summary>
        private static string GetRequired(JObject args, string name)
        {
            var value = args.Value<string>(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException("Не задан обязательный параметр '" + name + "'.");
            }

            return value.Trim();
        }

        /// <summary>
        /// Text longer than max is cut to max minus 16 characters, and a marker is appended. For
        /// 700 the result is 684 characters plus the marker, so it still fits within max.
        /// </summary>
        private static string Trim(string value, int max)
        {
            var text = (value ?? string.Empty).Trim();
            return text.Length <= max
                ? text
                : text.Substring(0, Math.Max(0, max - 16)) + "...<сокращено>";
        }

        /// <summary>
        /// Whitespace runs, including newlines, collapse to single spaces. Anything over 120
        /// characters keeps 117 characters plus "...", so titles are at most 120 long.
        /// </summary>
        private static string BuildTitle(string prompt)
        {
            var compact = Regex.Replace((prompt ?? string.Empty).Trim(), @"\s+", " ");
            return compact.Length <= 120 ? compact : compact.Substring(0, 117) + "...";
        }

        /// <summary>
        /// The limit bounds in the schema mirror the clamp in Search. Search still clamps on its
        /// own, because the model may send values outside the schema.
        /// </summary>
        private static AIToolDefinition CreateSearchDefinition()
        {
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "topic_history_search",
                    Description = "Search previous requests, answers and saved user/web materials in the CURRENT conversation topic. For any substantive synthesis, use this before searching the knowledge base for subject-matter content. Results are compact previews; read the chosen request/material fully when details matter.",
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>
                        {
                            ["query"] = new Dictionary<string, object>
                            {
                                ["type"] = "string",
                                ["description"] = "Semantic keywords/names from the content that must be synthesized, including a named source such as a site/domain when the user refers to it.",
                            },
                            ["limit"] = new Dictionary<string, object>
                            {
                                ["type"] = "integer",
                                ["minimum"] = 1,
                                ["maximum"] = MaximumSearchLimit,
                            },
                        },
                        ["required"] = new[] { "query" },
                    },
                },
            };
        }

        /// <summary>
        /// The offset and limit bounds match NormalizeContentLimit, and the same schema shape is
        /// repeated in the other two read tools.
        /// </summary>
        private static AIToolDefinition CreateGetRequestDefinition()
        {
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "topic_history_get_request",
                    Description = "Read one previous request/assistant answer in pages from the CURRENT topic. Use entry_id from topic_history_search. If has_more=true continue with offset=next_offset; material contents remain separate in topic_history_get_material.",
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>
                        {
                            ["entry_id"] = new Dictionary<string, object> { ["type"] = "string" },
                            ["offset"] = new Dictionary<string, object> { ["type"] = "integer", ["minimum"] = 0, ["default"] = 0 },
                            ["limit"] = new Dictionary<string, object> { ["type"] = "integer", ["minimum"] = 1000, ["maximum"] = MaximumContentChunkCharacters },
                        },
                        ["required"] = new[] { "entry_id" },
                    },
                },
            };
        }

        private static AIToolDefinition CreateGetMaterialDefinition()
        {
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "topic_history_get_material",
                    Description = "Read saved material in pages. If has_more=true, continue with offset=next_offset until the needed content is read; never infer omitted content.",
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>
                        {
                            ["material_id"] = new Dictionary<string, object> { ["type"] = "string" },
                            ["offset"] = new Dictionary<string, object> { ["type"] = "integer", ["minimum"] = 0, ["default"] = 0 },
                            ["limit"] = new Dictionary<string, object> { ["type"] = "integer", ["minimum"] = 1000, ["maximum"] = MaximumContentChunkCharacters },
                        },
                        ["required"] = new[] { "material_id" },
                    },
                },
            };
        }

        /// <summary>
        /// Empty properties together with additionalProperties=false declare a tool that takes no
        /// arguments. ExecuteAsync ignores any arguments for it anyway.
        /// </summary>
        private static AIToolDefinition CreateExecutionMaterialContractDefinition()
        {
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "context_get_execution_material_contract",
                    Description = "Return the current execution-material interpretation contract. The execution router must call this when current_materials_compact is not empty, before deriving targets from attached/current materials.",
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>(),
                        ["additionalProperties"] = false,
                    },
                },
            };
        }

        /// <summary>
        /// material_ref is the only required field. The resolution order behind it is attachments
        /// of the newest entry first, then topic materials.
        /// </summary>
        private static AIToolDefinition CreateCurrentMaterialChunkDefinition()
        {
            return new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "context_get_material_chunk",
                    Description = "Read the current execution material referenced by current_materials_compact/material_ref. Materials may come from files or directly from the user's text and may have arbitrary structure. Read sequential pages; when has_more=true continue with offset=next_offset. Do not assume semantics from the transport format.",
                    Parameters = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>
                        {
                            ["material_ref"] = new Dictionary<string, object> { ["type"] = "string" },
                            ["offset"] = new Dictionary<string, object> { ["type"] = "integer", ["minimum"] = 0, ["default"] = 0 },
                            ["limit"] = new Dictionary<string, object> { ["type"] = "integer", ["minimum"] = 1000, ["maximum"] = MaximumContentChunkCharacters },
                        },
                        ["required"] = new[] { "material_ref" },
                    },
                },
            };
        }

        /// <summary>
        /// Serialized with snake_case keys, and null fields are left out. Request hits therefore
        /// have no source_entry_id, source_kind or source_references, and material hits have no
        /// material_ids. Kind, id, created_at, score and title are always written.
        /// </summary>
        private sealed class HistorySearchHit
        {
            [JsonProperty("kind")]
            public string Kind { get; set; }
            [JsonProperty("id")]
            public string Id { get; set; }
            [JsonProperty("source_entry_id", NullValueHandling = NullValueHandling.Ignore)]
            public string SourceEntryId { get; set; }
            [JsonProperty("created_at")]
            public DateTime CreatedAt { get; set; }
            [JsonProperty("score")]
            public double Score { get; set; }
            [JsonProperty("title")]
            public string Title { get; set; }
            [JsonProperty("source_kind", NullValueHandling = NullValueHandling.Ignore)]
            public string SourceKind { get; set; }
            [JsonProperty("prompt_preview", NullValueHandling = NullValueHandling.Ignore)]
            public string PromptPreview { get; set; }
            [JsonProperty("response_preview", NullValueHandling = NullValueHandling.Ignore)]
            public string ResponsePreview { get; set; }
            [JsonProperty("material_ids", NullValueHandling = NullValueHandling.Ignore)]
            public List<string> MaterialIds { get; set; }
            [JsonProperty("source_references", NullValueHandling = NullValueHandling.Ignore)]
            public List<string> SourceReferences { get; set; }
        }
    }
}
