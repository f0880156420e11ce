/*
 * Builds a SQLite knowledge base from a folder of Markdown, YAML and JSON files, and answers
 * read-only queries against it. The static rebuild path first validates the contract registry. It
 * then splits each document into chunks at its headings and derives chunk metadata from path
 * rules, text markers and front matter. All rows are written in one transaction, together with
 * concept, action, source, tag, relation and meta rows. Instance methods open the file read-only
 * on every call. Search runs an operation-code lookup, then a full-text or LIKE text stage, then a
 * metadata-only stage, and removes duplicates as it fills a capped list; query failures are
 * recorded in instance fields instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// База знаний: индексатор из каталогов документации и поиск
    /// по KB SQLite с FTS5. Класс не зависит от конкретного ИИ-провайдера.
    /// Индекс перестраивается в режиме ReadWriteCreate, а запросы открывают
    /// опубликованную БД в режиме ReadOnly.
    /// </summary>
    public sealed class SQLiteAIKnowledgeBase : IAIKnowledgeBase, IDisposable
    {
        /// <summary>
        /// Holds the database path, the required registry version and the result and chunk-size
        /// limits; every query reads it, and the constructor guarantees it is non-null with a
        /// non-blank DatabasePath.
        /// </summary>
        private readonly AIKnowledgeBaseOptions options;
        /// <summary>
        /// Message of the most recent failure on this instance, built by GetExceptionDetails; query
        /// methods set it in their catch blocks and most reset it to null on success, so it
        /// reflects only the latest call.
        /// </summary>
        private string lastError;
        /// <summary>
        /// Set only by Search, when the FTS5 module is missing and the LIKE fallback was used;
        /// Search and QueryContents clear it at the start of each call.
        /// </summary>
        private string lastWarning;

        /// <summary>
        /// Validates options eagerly so later members can read options.DatabasePath without null
        /// checks; the file itself need not exist yet, so an instance can be created first and the
        /// index built afterwards.
        /// </summary>
        public SQLiteAIKnowledgeBase(AIKnowledgeBaseOptions options)
        {
            if (options == null)
                throw new ArgumentNullException("options");
            if (string.IsNullOrWhiteSpace(options.DatabasePath))
                throw new ArgumentException("Не задан путь к kb.sqlite.", "options");

            this.options = options;
        }

        /// <summary>
        /// Checks only that the file exists and does not open it, so a corrupt or foreign file
        /// still counts as available until a query fails.
        /// </summary>
        public bool IsAvailable
        {
            get { return File.Exists(options.DatabasePath); }
        }

        /// <summary>
        /// Returns false when the file is missing and true when no required version is configured;
        /// otherwise it compares the stored operation_registry_version meta value, ignoring case.
        /// Example: required "auto_1a2b" and stored "AUTO_1A2B" are compatible. If the meta read
        /// fails, GetMetaValue returns null and the result is false.
        /// </summary>
        public bool IsOperationContractCompatible
        {
            get
            {
                // When nothing is required, the answer reduces to availability and no database
                // connection is opened.
                if (!IsAvailable || string.IsNullOrWhiteSpace(options.RequiredOperationRegistryVersion))
                    return IsAvailable;
                string actual = GetMetaValue("operation_registry_version");
                return string.Equals(actual, options.RequiredOperationRegistryVersion,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        public string LastError
        {
            get { return lastError; }
        }

        public string LastWarning
        {
            get { return lastWarning; }
        }

        /// <summary>
        /// Rebuilds the file named in options and stamps it with the configured required version,
        /// so a rebuild through this instance makes IsOperationContractCompatible pass afterwards;
        /// with no configured version, the static path computes an auto_ hash instead.
        /// </summary>
        public bool RebuildIndex(out string errMessage)
        {
            return RebuildIndex(options.DatabasePath, options.RequiredOperationRegistryVersion,
                out errMessage);
        }

        /// <summary>
        /// Convenience overload that always lets the version be computed from the catalog and rule
        /// files.
        /// </summary>
        public static bool RebuildIndex(string knowledgeBasePathOrFolder, out string errMessage)
        {
            return RebuildIndex(knowledgeBasePathOrFolder, null, out errMessage);
        }

        /// <summary>
        /// Rebuilds the whole index in one transaction and reports failure through the return value
        /// and errMessage instead of throwing. Any exception from validation, parsing or SQL ends
        /// in the catch block. Because Commit is never reached in that case, the transaction is
        /// rolled back when it is disposed, and the previous contents of an existing database stay
        /// in place.
        /// </summary>
        public static bool RebuildIndex(string knowledgeBasePathOrFolder, string operationRegistryVersion,
            out string errMessage)
        {
            errMessage = null;

            try
            {
                string rootFolder;
                string databasePath;
                ResolveRebuildPaths(knowledgeBasePathOrFolder, out rootFolder, out databasePath);
                // An explicit version wins; otherwise the version is a hash of the operation
                // catalog and selection rules. It is computed before the folder check, so for a
                // missing folder it just hashes the path, and the method then returns false
                // anyway.
                string resolvedOperationRegistryVersion = string.IsNullOrWhiteSpace(operationRegistryVersion)
                    ? BuildOperationRegistryVersion(rootFolder)
                    : operationRegistryVersion;

                // A database path whose folder does not exist stops here with a message, before
                // any file is created.
                if (string.IsNullOrWhiteSpace(rootFolder) || !Directory.Exists(rootFolder))
                {
                    errMessage = "Папка базы знаний не найдена: " + (rootFolder ?? knowledgeBasePathOrFolder);
                    return false;
                }
                // Runs before the connection is opened, so an invalid contract registry fails the
                // rebuild without creating or touching the database file; the registry_version it
                // returns is stored in meta at the end.
                string contractVersion = ValidateContractRegistry(rootFolder);

                // ReadWriteCreate creates the file if needed; this is the only place the class
                // writes, while queries go through OpenConnection in read-only mode.
                using (SqliteConnection connection = new SqliteConnection("Data Source=" + databasePath + ";Mode=ReadWriteCreate;"))
                {
                    connection.Open();
                    // Every helper below receives this transaction and assigns it to its commands,
                    // which Microsoft.Data.Sqlite requires while a transaction is open on the
                    // connection.
                    using (SqliteTransaction transaction = connection.BeginTransaction())
                    {
                        // Order matters. EnsureRebuildSchema drops the full-text table and its
                        // triggers, so the deletes in ClearRebuildTables run with no triggers
                        // attached. EnsureSearchIndexSchema then recreates an empty full-text
                        // table and the insert trigger, so each chunk inserted afterwards is
                        // indexed once.
                        EnsureRebuildSchema(connection, transaction);
                        ClearRebuildTables(connection, transaction);
                        EnsureSearchIndexSchema(connection, transaction);
                        // Documents and concepts come from separate folders:
                        // AddKnowledgeBaseDocuments skips terms/concepts/, which
                        // AddKnowledgeBaseConcepts reads instead.
                        ReplaceSources(connection, transaction, rootFolder);
                        AddKnowledgeBaseDocuments(connection, transaction, rootFolder);
                        AddKnowledgeBaseConcepts(connection, transaction, rootFolder);
                        AddKnowledgeBaseActions(connection, transaction, rootFolder);
                        AddDefaultTagsAndRelations(connection, transaction);

                        // Meta rows are written last with INSERT OR REPLACE, so these keys are
                        // overwritten while any other keys from earlier builds survive;
                        // kb_format_version records the schema generation written by this code.
                        string indexedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                        SetMeta(connection, transaction, "kb_format_version", "5");
                        SetMeta(connection, transaction, "indexed_at_utc", indexedAt);
                        SetMeta(connection, transaction, "operation_registry_version", resolvedOperationRegistryVersion);
                        SetMeta(connection, transaction, "operation_contract_source", "MShOperationRegistry");
                        SetMeta(connection, transaction, "product", "Архитектор электронных таблиц");
                        SetMeta(connection, transaction, "contract_registry_version", contractVersion);
                        // Only a successful commit makes the new content visible; until then,
                        // other connections still read the previous index.
                        transaction.Commit();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // The message joins the exception with its inner exceptions, so SQLite or JSON
                // errors reach the caller together with their underlying cause.
                errMessage = GetExceptionDetails(ex);
                return false;
            }
        }

        /// <summary>
        /// Lists every concept id and name, ordered by section file order, then sort_order, then
        /// id. On any failure the partial list is cleared and lastError is set, so callers get
        /// either the full catalog or an empty one.
        /// </summary>
        public List<AIKnowledgeConceptCatalogEntry> GetConceptCatalog()
        {
            List<AIKnowledgeConceptCatalogEntry> catalog = new List<AIKnowledgeConceptCatalogEntry>();
            try
            {
                using (SqliteConnection connection = OpenConnection())
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT id, name FROM kb_concept ORDER BY section_order, sort_order, id";
                        using (SqliteDataReader reader = command.ExecuteReader())
                            while (reader.Read()) catalog.Add(new AIKnowledgeConceptCatalogEntry
                            { Id = reader.GetString(0), Name = reader.GetString(1) });
                    }
                }
                lastError = null;
            }
            catch (Exception ex) { lastError = GetExceptionDetails(ex); catalog.Clear(); }
            return catalog;
        }

        /// <summary>
        /// Returns full concept cards for the requested ids, in the order the caller gave them, and
        /// skips ids with no row. An empty request after cleaning returns an empty list without
        /// opening the database; failures clear the list and set lastError.
        /// </summary>
        public List<AIKnowledgeConcept> GetConceptCards(IEnumerable<string> conceptIds)
        {
            List<AIKnowledgeConcept> result = new List<AIKnowledgeConcept>();
            // Blank ids are dropped, the rest are trimmed, and duplicates are removed ignoring
            // case. Example: [" a ", "A", "", "b"] becomes ["a", "b"] because trimming happens
            // before the case-insensitive Distinct.
            List<string> ids = (conceptIds ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (ids.Count == 0) return result;
            try
            {
                using (SqliteConnection connection = OpenConnection())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // Each id becomes its own parameter (@id0, @id1 and so on), so the IN list
                    // contains only parameter names and no id text enters the SQL.
                    List<string> parameters = new List<string>();
                    for (int i = 0; i < ids.Count; i++)
                    {
                        string label = "@id" + i.ToString();
                        parameters.Add(label);
                        command.Parameters.AddWithValue(label, ids[i]);
                    }
                    command.CommandText = "SELECT id, name, section, sort_order, aliases, short, description, principles, example, related, not_confuse_with, details FROM kb_concept WHERE id IN (" + string.Join(",", parameters) + ")";
                    Dictionary<string, AIKnowledgeConcept> found = new Dictionary<string, AIKnowledgeConcept>(StringComparer.OrdinalIgnoreCase);
                    using (SqliteDataReader reader = command.ExecuteReader()) while (reader.Read())
                    {
                        AIKnowledgeConcept item = new AIKnowledgeConcept { Id = reader.GetString(0), Name = reader.GetString(1), Section = reader.GetString(2), SortOrder = reader.GetInt32(3), Aliases = Convert.ToString(reader[4]), Short = Convert.ToString(reader[5]), Description = Convert.ToString(reader[6]), Principles = Convert.ToString(reader[7]), Example = Convert.ToString(reader[8]), Related = Convert.ToString(reader[9]), NotConfuseWith = Convert.ToString(reader[10]), Details = Convert.ToString(reader[11]) };
                        found[item.Id] = item;
                    }
                    // Restores the caller's order from the dictionary; ids with no matching row
                    // are skipped silently.
                    foreach (string id in ids) { AIKnowledgeConcept item; if (found.TryGetValue(id, out item)) result.Add(item); }
                }
                lastError = null;
            }
            catch (Exception ex) { lastError = GetExceptionDetails(ex); result.Clear(); }
            return result;
        }

        /// <summary>
        /// Fills up to limit chunks in three stages on one read-only connection. First come chunks
        /// tagged with request.OperationCode, then text matches through FTS5 (or LIKE when FTS5 is
        /// missing), then, when a strong metadata filter is set, chunks matching the filters alone.
        /// Each stage runs only while the list has room. AddChunks skips chunk ids and normalized
        /// contents already collected, so earlier stages take precedence. On error, lastError is
        /// set and the chunks collected so far are still returned.
        /// </summary>
        public List<AIKnowledgeBaseChunk> Search(AIKnowledgeBaseSearchRequest request)
        {
            request = request ?? new AIKnowledgeBaseSearchRequest();
            // The requested limit falls back to DefaultResultLimit, is capped by
            // MaximumResultLimit, and is raised to at least 1. Example with maximum 20 and default
            // 8: null gives 8, 50 gives 20, and 0 or -5 gives 1.
            int limit = Math.Max(1, Math.Min(options.MaximumResultLimit, request.Limit ?? options.DefaultResultLimit));
            List<AIKnowledgeBaseChunk> result = new List<AIKnowledgeBaseChunk>();
            // Both diagnostics are reset first, so a warning from an earlier call cannot carry
            // over into this one.
            lastError = null;
            lastWarning = null;

            try
            {
                using (SqliteConnection connection = OpenConnection())
                {
                    // Operation-code stage: exact match on c.operation_code, with a fixed score of
                    // 0.0, ordered by module tier, source status, priority and chunk order.
                    string operationCode = (request.OperationCode ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(operationCode))
                    {
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            // Module tiers: with PreferUserHelp the order is help, docs, ai,
                            // actions, then others; without it, ai, actions, docs, help. The tier
                            // is compared first, so with PreferUserHelp a help chunk of priority
                            // 200 still comes before an ai chunk of priority 1.
                            command.CommandText = @"SELECT c.id, c.document_id, d.title, c.heading, c.content,
                                    c.tags, d.source_status, c.operation_code, d.audience, c.object_type,
                                    c.source_ref, c.roles, c.ui_area, c.intent, c.show_in_help,
                                    c.use_for_ai, c.priority, c.chunk_order, 0.0 AS score
                                FROM kb_chunk c
                                INNER JOIN kb_document d ON d.id = c.document_id
                                WHERE c.operation_code = @operationCode
                                  AND " + BuildSearchFilterWhere(connection, "c", "d") + @"
                                ORDER BY CASE WHEN @preferUserHelp = 1 THEN
                                        CASE d.module WHEN 'help' THEN 0 WHEN 'docs' THEN 1 WHEN 'ai' THEN 2 WHEN 'actions' THEN 3 ELSE 4 END
                                    ELSE CASE d.module WHEN 'ai' THEN 0 WHEN 'actions' THEN 1 WHEN 'docs' THEN 2 WHEN 'help' THEN 3 ELSE 4 END END,
                                    CASE d.source_status WHEN 'new_code' THEN 1 WHEN 'project_rule' THEN 2 ELSE 3 END,
                                    c.priority, c.chunk_order
                                LIMIT @limit";
                            command.Parameters.AddWithValue("@operationCode", operationCode);
                            AddSearchFilterParameters(command, request);
                            command.Parameters.AddWithValue("@limit", limit);
                            AddChunks(result, command, limit);
                        }
                    }

                    // The text query is built even when the operation-code stage filled the list;
                    // it is run only when the text yields at least one word and room remains.
                    string ftsQuery = BuildFtsQuery(request.Query);
                    if (!string.IsNullOrWhiteSpace(ftsQuery) && result.Count < limit)
                    {
                        try
                        {
                            AddFtsChunks(connection, request, ftsQuery, result, limit);
                        }
                        catch (SqliteException ex)
                        {
                            // Only the missing-module error switches to LIKE; any other SQLite
                            // error propagates to the outer catch and becomes lastError.
                            if (!IsFts5Unavailable(ex)) throw;
                            lastWarning = "FTS5 недоступен в загруженной SQLite-библиотеке; " +
                                "использован резервный LIKE-поиск. Для полноценного поиска нужен SQLITE_ENABLE_FTS5.";
                            AddLikeChunks(connection, request, result, limit);
                        }
                    }

                    // The metadata-only stage needs at least one of intent, topic, section,
                    // content kind, module or object type; a request with only audience, role or
                    // flag filters never reaches it.
                    if (result.Count < limit && HasStrongMetadataFilter(request))
                        AddMetadataFilteredChunks(connection, request, result, limit);
                }

                lastError = null;
            }
            catch (Exception ex)
            {
                lastError = GetExceptionDetails(ex);
            }

            return result;
        }

        /// <summary>
        /// Navigation contents for all documents, with no audience or role filter; QueryContents
        /// decides which chunks qualify.
        /// </summary>
        public List<AIKnowledgeBaseContentsItem> GetContents()
        {
            return QueryContents(null);
        }

        /// <summary>
        /// Same list, narrowed to one audience (documents marked human_ai always pass) and to
        /// chunks whose roles allow the given role.
        /// </summary>
        public List<AIKnowledgeBaseContentsItem> GetContents(string audience, string role)
        {
            return QueryContents(null, audience, role);
        }

        /// <summary>
        /// A blank id returns an empty list without touching the database; otherwise every chunk of
        /// that document is listed, including chunks hidden from help.
        /// </summary>
        public List<AIKnowledgeBaseContentsItem> GetDocumentContents(string documentId)
        {
            return string.IsNullOrWhiteSpace(documentId)
                ? new List<AIKnowledgeBaseContentsItem>()
                : QueryContents(documentId.Trim(), null, null);
        }

        /// <summary>
        /// Returns every chunk of one document in chunk order, with no filters and with full
        /// content, because ReadChunk is called without the character limit. Failures clear the
        /// list and set lastError.
        /// </summary>
        public List<AIKnowledgeBaseChunk> GetDocumentChunks(string documentId)
        {
            List<AIKnowledgeBaseChunk> result = new List<AIKnowledgeBaseChunk>();
            if (string.IsNullOrWhiteSpace(documentId)) return result;
            try
            {
                using (SqliteConnection connection = OpenConnection())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"SELECT c.id, c.document_id, d.title, c.heading, c.content,
                            c.tags, d.source_status, c.operation_code, d.audience, c.object_type,
                            c.source_ref, c.roles, c.ui_area, c.intent, c.show_in_help,
                            c.use_for_ai, c.priority, c.chunk_order, 0.0 AS score
                        FROM kb_chunk c INNER JOIN kb_document d ON d.id = c.document_id
                        WHERE c.document_id = @documentId
                        ORDER BY c.chunk_order";
                    command.Parameters.AddWithValue("@documentId", documentId.Trim());
                    using (SqliteDataReader reader = command.ExecuteReader())
                        while (reader.Read()) result.Add(ReadChunk(reader, false));
                }
                lastError = null;
            }
            catch (Exception ex) { lastError = GetExceptionDetails(ex); result.Clear(); }
            return result;
        }

        /// <summary>
        /// Looks up one chunk by exact id and returns it untruncated. Null means a blank id, no
        /// such row, or an error; only the error case sets lastError.
        /// </summary>
        public AIKnowledgeBaseChunk GetChunk(string chunkId)
        {
            if (string.IsNullOrWhiteSpace(chunkId)) return null;
            try
            {
                using (SqliteConnection connection = OpenConnection())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"SELECT c.id, c.document_id, d.title, c.heading, c.content,
                            c.tags, d.source_status, c.operation_code, d.audience, c.object_type,
                            c.source_ref, c.roles, c.ui_area, c.intent, c.show_in_help,
                            c.use_for_ai, c.priority, c.chunk_order, 0.0 AS score
                        FROM kb_chunk c INNER JOIN kb_document d ON d.id = c.document_id
                        WHERE c.id = @id";
                    command.Parameters.AddWithValue("@id", chunkId.Trim());
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read()) return null;
                        lastError = null;
                        return ReadChunk(reader, false);
                    }
                }
            }
            catch (Exception ex) { lastError = GetExceptionDetails(ex); return null; }
        }

        /// <summary>
        /// Reads the action row for an operation code with SELECT * and maps columns by name
        /// through ReadString, so a column absent from the row set comes back as null. If several
        /// rows share the code, the first row SQLite returns is used.
        /// </summary>
        public AIKnowledgeBaseAction GetAction(string operationCode)
        {
            if (string.IsNullOrWhiteSpace(operationCode)) return null;
            try
            {
                using (SqliteConnection connection = OpenConnection())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM kb_action WHERE operation_code = @operationCode LIMIT 1";
                    command.Parameters.AddWithValue("@operationCode", operationCode.Trim());
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read()) return null;
                        lastError = null;
                        return new AIKnowledgeBaseAction
                        {
                            Id = ReadString(reader, "id"),
                            OperationCode = ReadString(reader, "operation_code"),
                            Title = ReadString(reader, "title"),
                            ActionClass = ReadString(reader, "action_class"),
                            ObjectType = ReadString(reader, "object_type"),
                            Module = ReadString(reader, "module"),
                            Preconditions = ReadString(reader, "preconditions"),
                            Steps = ReadString(reader, "steps"),
                            Validation = ReadString(reader, "validation"),
                            Rollback = ReadString(reader, "rollback"),
                            SourceReference = ReadString(reader, "source_ref"),
                            Roles = ReadString(reader, "roles"),
                            AiSchema = ReadString(reader, "ai_schema"),
                            ExecutionPolicy = ReadString(reader, "execution_policy")
                        };
                    }
                }
            }
            catch (Exception ex) { lastError = GetExceptionDetails(ex); return null; }
        }

        /// <summary>
        /// Reads one kb_meta value by trimmed key. Null stands for a blank key, a missing key, a
        /// NULL value or an error; only an error updates lastError.
        /// </summary>
        public string GetMetaValue(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            try
            {
                using (SqliteConnection connection = OpenConnection())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT value FROM kb_meta WHERE key = @key LIMIT 1";
                    command.Parameters.AddWithValue("@key", key.Trim());
                    object value = command.ExecuteScalar();
                    return value == null || value == DBNull.Value ? null : Convert.ToString(value);
                }
            }
            catch (Exception ex) { lastError = GetExceptionDetails(ex); return null; }
        }

        public void Dispose()
        {
            // Каждое соединение открывается локально и закрывается явно.
        }

        /// <summary>
        /// Opens a new read-only connection on every call and throws FileNotFoundException when the
        /// file is missing. Callers dispose the connection through using blocks and turn the
        /// exception into lastError.
        /// </summary>
        private Microsoft.Data.Sqlite.SqliteConnection OpenConnection()
        {
            if (!File.Exists(options.DatabasePath))
            {
                throw new FileNotFoundException("Не найден файл базы знаний.", options.DatabasePath);
            }

            Microsoft.Data.Sqlite.SqliteConnection connection = new Microsoft.Data.Sqlite.SqliteConnection(
                "Data Source=" + options.DatabasePath + ";Mode=ReadOnly;");
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Appends rows from command to result until limit is reached. A row is skipped when its
        /// chunk id is already present or when its normalized content matches content already
        /// collected. Rows are read in SQL order, so the first occurrence wins across all stages.
        /// </summary>
        private void AddChunks(List<AIKnowledgeBaseChunk> result, Microsoft.Data.Sqlite.SqliteCommand command, int limit)
        {
            // Seeded with the contents already in the list, so a later stage also rejects text an
            // earlier stage returned under a different chunk id; blank contents are never added,
            // so empty chunks are not compared by content.
            HashSet<string> returnedContent = new HashSet<string>(
                (result ?? new List<AIKnowledgeBaseChunk>())
                    .Where(item => item != null)
                    .Select(item => NormalizeChunkContent(item.Content))
                    .Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);

            using (Microsoft.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
            {
                // Each SQL query already returns at most limit rows, so rows skipped as duplicates
                // can leave a stage short of the limit; the next stage in Search then tops the
                // list up.
                while (reader.Read() && result.Count < limit)
                {
                    AIKnowledgeBaseChunk chunk = ReadChunk(reader, true);
                    if (result.Any(item => string.Equals(
                        item.ChunkId, chunk.ChunkId, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Несколько SQL-запросов могут вернуть одну и ту же запись.
                        continue;
                    }

                    // Normalization runs on content that ReadChunk may have truncated, so two long
                    // chunks that differ only after the cut-off count as the same content.
                    string normalizedContent = NormalizeChunkContent(chunk.Content);
                    // Дубликат по содержимому не занимает слот результата.
                    if (!string.IsNullOrWhiteSpace(normalizedContent) &&
                        !returnedContent.Add(normalizedContent))
                    {
                        continue;
                    }

                    result.Add(chunk);
                }
            }
        }

        /// <summary>
        /// Builds the key used to compare chunk contents: lower-cased, ё folded to е, and runs of
        /// whitespace collapsed to one space. Example: "Шаг  1", a line break and "Ёлка" become
        /// "шаг 1 елка".
        /// </summary>
        private static string NormalizeChunkContent(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string normalized = value.ToLowerInvariant().Replace('ё', 'е');
            normalized = Regex.Replace(normalized, "\\s+", " ").Trim();
            return normalized;
        }

        /// <summary>
        /// Full-text stage: matches the OR query against heading, heading path, content and tags,
        /// then applies the shared filters. Within a module tier, rows are ordered by bm25, which
        /// FTS5 makes lower (more negative) for better matches, so ascending order puts the best
        /// matches first. Source status, priority and chunk order break ties.
        /// </summary>
        private void AddFtsChunks(SqliteConnection connection, AIKnowledgeBaseSearchRequest request,
            string ftsQuery, List<AIKnowledgeBaseChunk> result, int limit)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"SELECT c.id, c.document_id, d.title, c.heading, c.content,
                        c.tags, d.source_status, c.operation_code, d.audience, c.object_type,
                        c.source_ref, c.roles, c.ui_area, c.intent, c.show_in_help,
                        c.use_for_ai, c.priority, c.chunk_order, bm25(kb_chunk_fts) AS score
                    FROM kb_chunk_fts
                    INNER JOIN kb_chunk c ON c.rowid = kb_chunk_fts.rowid
                    INNER JOIN kb_document d ON d.id = c.document_id
                    WHERE kb_chunk_fts MATCH @ftsQuery
                      AND " + BuildSearchFilterWhere(connection, "c", "d") + @"
                    ORDER BY CASE WHEN @preferUserHelp = 1 THEN
                            CASE d.module WHEN 'help' THEN 0 WHEN 'docs' THEN 1 WHEN 'ai' THEN 2 WHEN 'actions' THEN 3 ELSE 4 END
                        ELSE CASE d.module WHEN 'ai' THEN 0 WHEN 'actions' THEN 1 WHEN 'docs' THEN 2 WHEN 'help' THEN 3 ELSE 4 END END,
                        score,
                        CASE d.source_status WHEN 'new_code' THEN 1 WHEN 'project_rule' THEN 2 ELSE 3 END,
                        c.priority, c.chunk_order
                    LIMIT @limit";
                command.Parameters.AddWithValue("@ftsQuery", ftsQuery);
                AddSearchFilterParameters(command, request);
                command.Parameters.AddWithValue("@limit", limit);
                AddChunks(result, command, limit);
            }
        }

        /// <summary>
        /// Metadata-only stage: there is no text condition, only the shared filters, so it returns
        /// the best-ranked chunks for the requested intent, topic, section and so on. After
        /// priority, it also orders by document navigation order.
        /// </summary>
        private void AddMetadataFilteredChunks(SqliteConnection connection, AIKnowledgeBaseSearchRequest request,
            List<AIKnowledgeBaseChunk> result, int limit)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                // When kb_document has no nav_order column, c.priority is repeated in its place so
                // the ORDER BY stays valid.
                string navHonorClause = HasColumn(connection, "kb_document", "nav_order")
                    ? "d.nav_order"
                    : "c.priority";
                command.CommandText = @"SELECT c.id, c.document_id, d.title, c.heading, c.content,
                        c.tags, d.source_status, c.operation_code, d.audience, c.object_type,
                        c.source_ref, c.roles, c.ui_area, c.intent, c.show_in_help,
                        c.use_for_ai, c.priority, c.chunk_order, 0.0 AS score
                    FROM kb_chunk c
                    INNER JOIN kb_document d ON d.id = c.document_id
                    WHERE " + BuildSearchFilterWhere(connection, "c", "d") + @"
                    ORDER BY CASE WHEN @preferUserHelp = 1 THEN
                            CASE d.module WHEN 'help' THEN 0 WHEN 'docs' THEN 1 WHEN 'ai' THEN 2 WHEN 'actions' THEN 3 ELSE 4 END
                        ELSE CASE d.module WHEN 'ai' THEN 0 WHEN 'actions' THEN 1 WHEN 'docs' THEN 2 WHEN 'help' THEN 3 ELSE 4 END END,
                        CASE d.source_status WHEN 'new_code' THEN 1 WHEN 'project_rule' THEN 2 ELSE 3 END,
                        c.priority, " + navHonorClause + @", c.chunk_order
                    LIMIT @limit";
                AddSearchFilterParameters(command, request);
                command.Parameters.AddWithValue("@limit", limit);
                AddChunks(result, command, limit);
            }
        }

        /// <summary>
        /// Null-safe test for the six fields that enable the metadata-only stage; whitespace-only
        /// values count as absent, in line with the trimming in AddSearchFilterParameters.
        /// </summary>
        private static bool HasStrongMetadataFilter(AIKnowledgeBaseSearchRequest request)
        {
            return request != null && (
                !string.IsNullOrWhiteSpace(request.Intent) || !string.IsNullOrWhiteSpace(request.Topic) ||
                !string.IsNullOrWhiteSpace(request.SectionId) || !string.IsNullOrWhiteSpace(request.ContentKind) ||
                !string.IsNullOrWhiteSpace(request.Module) || !string.IsNullOrWhiteSpace(request.ObjectType));
        }

        /// <summary>
        /// Fallback text stage used only when FTS5 is missing. Each search word becomes a %word%
        /// pattern tested against heading, content and tags, and a chunk matches if any word
        /// matches. There is no relevance score, so rows are ordered by module tier, source status,
        /// priority and chunk order. SQLite's built-in LIKE folds case only for ASCII letters, so
        /// Cyrillic words match only in the case they were typed in.
        /// </summary>
        private void AddLikeChunks(SqliteConnection connection, AIKnowledgeBaseSearchRequest request,
            List<AIKnowledgeBaseChunk> result, int limit)
        {
            List<string> words = BuildSearchWords(request.Query);
            if (words.Count == 0) return;
            using (SqliteCommand command = connection.CreateCommand())
            {
                List<string> conditions = new List<string>();
                for (int i = 0; i < words.Count; i++)
                {
                    string label = "@word" + i.ToString();
                    // Words come from the same BuildSearchWords as the FTS path, so synonyms apply
                    // here too; a multi-word synonym is matched as one contiguous substring.
                    conditions.Add("(c.heading LIKE " + label + " OR c.content LIKE " + label + " OR c.tags LIKE " + label + ")");
                    command.Parameters.AddWithValue(label, "%" + words[i] + "%");
                }
                command.CommandText = @"SELECT c.id, c.document_id, d.title, c.heading, c.content,
                        c.tags, d.source_status, c.operation_code, d.audience, c.object_type,
                        c.source_ref, c.roles, c.ui_area, c.intent, c.show_in_help,
                        c.use_for_ai, c.priority, c.chunk_order, 0.0 AS score
                    FROM kb_chunk c
                    INNER JOIN kb_document d ON d.id = c.document_id
                    WHERE (" + string.Join(" OR ", conditions) + @")
                      AND " + BuildSearchFilterWhere(connection, "c", "d") + @"
                    ORDER BY CASE WHEN @preferUserHelp = 1 THEN
                            CASE d.module WHEN 'help' THEN 0 WHEN 'docs' THEN 1 WHEN 'ai' THEN 2 WHEN 'actions' THEN 3 ELSE 4 END
                        ELSE CASE d.module WHEN 'ai' THEN 0 WHEN 'actions' THEN 1 WHEN 'docs' THEN 2 WHEN 'help' THEN 3 ELSE 4 END END,
                        CASE d.source_status WHEN 'new_code' THEN 1 WHEN 'project_rule' THEN 2 ELSE 3 END,
                        c.priority, c.chunk_order
                    LIMIT @limit";
                AddSearchFilterParameters(command, request);
                command.Parameters.AddWithValue("@limit", limit);
                AddChunks(result, command, limit);
            }
        }

        private List<AIKnowledgeBaseContentsItem> QueryContents(string documentId)
        {
            return QueryContents(documentId, null, null);
        }

        /// <summary>
        /// Lists navigation entries, each with a one-line preview. With a document id, it returns
        /// every chunk of that document. Without one, it returns only chunks flagged show_in_help
        /// with a non-blank heading, across all documents. Audience and role filters work as in
        /// BuildSearchFilterWhere. On failure, rows already read are kept rather than cleared.
        /// </summary>
        private List<AIKnowledgeBaseContentsItem> QueryContents(string documentId, string audience, string role)
        {
            List<AIKnowledgeBaseContentsItem> result = new List<AIKnowledgeBaseContentsItem>();
            lastError = null;
            lastWarning = null;
            try
            {
                using (SqliteConnection connection = OpenConnection())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // Optional kb_document columns are projected as NULL, and ordering falls back
                    // to chunk priority, when the opened database does not have them, so such a
                    // file still yields contents.
                    string sectionIdProjection = HasColumn(connection, "kb_document", "section_id") ? "d.section_id" : "NULL";
                    string parentIdProjection = HasColumn(connection, "kb_document", "parent_id") ? "d.parent_id" : "NULL";
                    string orderProjection = HasColumn(connection, "kb_document", "nav_order") ? "d.nav_order" : "c.priority";
                    string contentProjection = HasColumn(connection, "kb_document", "content_kind") ? "d.content_kind" : "NULL";
                    string topicProjection = HasColumn(connection, "kb_document", "topic") ? "d.topic" : "NULL";
                    // CR and LF are replaced with spaces before substr, which is 1-based in
                    // SQLite, so each preview is at most the first 300 characters, on one line.
                    command.CommandText = @"SELECT c.id, c.document_id, d.title, c.heading,
                            d.source_status, c.operation_code, c.chunk_order, d.module, d.audience,
                            c.object_type, c.source_ref, c.roles, c.ui_area, c.intent, c.priority,
                            " + sectionIdProjection + @" AS section_id,
                            " + parentIdProjection + @" AS parent_id,
                            " + orderProjection + @" AS nav_order,
                            " + contentProjection + @" AS content_kind,
                            " + topicProjection + @" AS topic,
                            substr(replace(replace(c.content, char(13), ' '), char(10), ' '), 1, 300) AS content_preview
                        FROM kb_chunk c
                        INNER JOIN kb_document d ON d.id = c.document_id
                        WHERE (@documentId = '' OR c.document_id = @documentId)
                          AND (@audience = '' OR d.audience = @audience OR d.audience = 'human_ai')
                          AND (@role = '' OR c.roles IS NULL OR c.roles = ''
                               OR c.roles LIKE '%All%' OR c.roles LIKE '%' || @role || '%')
                          AND (@documentId <> '' OR (c.show_in_help = 1 AND c.heading IS NOT NULL AND trim(c.heading) <> ''))
                        ORDER BY " + orderProjection + @",
                            CASE d.source_status WHEN 'new_code' THEN 1 WHEN 'project_rule' THEN 2 ELSE 3 END,
                            d.title, c.chunk_order";
                    // An empty string disables each filter in the SQL. Nulls are therefore bound
                    // as empty strings: a NULL would make every comparison unknown and drop every
                    // row.
                    command.Parameters.AddWithValue("@documentId", documentId ?? string.Empty);
                    command.Parameters.AddWithValue("@audience", (audience ?? string.Empty).Trim());
                    command.Parameters.AddWithValue("@role", (role ?? string.Empty).Trim());
                    using (SqliteDataReader reader = command.ExecuteReader())
                        while (reader.Read()) result.Add(ReadContentsItem(reader));
                }
                lastError = null;
            }
            catch (Exception ex) { lastError = GetExceptionDetails(ex); }
            return result;
        }

        /// <summary>
        /// Maps a contents row by column name; GetHumanTitle replaces file-like titles, so the
        /// contents never show names ending in .md, .yaml, .yml or .json.
        /// </summary>
        private AIKnowledgeBaseContentsItem ReadContentsItem(SqliteDataReader reader)
        {
            return new AIKnowledgeBaseContentsItem
            {
                ChunkId = ReadString(reader, "id"),
                DocumentId = ReadString(reader, "document_id"),
                DocumentTitle = GetHumanTitle(ReadString(reader, "title"), ReadString(reader, "document_id")),
                Heading = ReadString(reader, "heading"),
                SourceStatus = ReadString(reader, "source_status"),
                OperationCode = ReadString(reader, "operation_code"),
                ChunkOrder = ReadInt(reader, "chunk_order"),
                Module = ReadString(reader, "module"),
                Audience = ReadString(reader, "audience"),
                ObjectType = ReadString(reader, "object_type"),
                SourceReference = ReadString(reader, "source_ref"),
                Roles = ReadString(reader, "roles"),
                UiArea = ReadString(reader, "ui_area"),
                Intent = ReadString(reader, "intent"),
                Priority = ReadInt(reader, "priority"),
                SectionId = ReadString(reader, "section_id"),
                ParentId = ReadString(reader, "parent_id"),
                NavOrder = ReadInt(reader, "nav_order"),
                ContentKind = ReadString(reader, "content_kind"),
                Topic = ReadString(reader, "topic"),
                ContentPreview = ReadString(reader, "content_preview")
            };
        }

        /// <summary>
        /// Maps a chunk row by column name. When applyCharacterLimit is set and
        /// MaximumChunkCharacters is positive, longer content is cut and a marker line is appended.
        /// Example: with a limit of 1000 and content of 1500 characters, the result is the first
        /// 1000 characters, a newline and the marker. Search stages pass true; GetDocumentChunks
        /// and GetChunk pass false. Columns missing from the row set read as null, 0 or false.
        /// </summary>
        private AIKnowledgeBaseChunk ReadChunk(SqliteDataReader reader, bool applyCharacterLimit)
        {
            string content = ReadString(reader, "content");
            if (applyCharacterLimit && options.MaximumChunkCharacters > 0
                && content != null && content.Length > options.MaximumChunkCharacters)
            {
                content = content.Substring(0, options.MaximumChunkCharacters) + Environment.NewLine + "[Предварительный фрагмент сокращен]";
            }

            return new AIKnowledgeBaseChunk
            {
                ChunkId = ReadString(reader, "id"),
                DocumentId = ReadString(reader, "document_id"),
                DocumentTitle = GetHumanTitle(ReadString(reader, "title"), ReadString(reader, "document_id")),
                Heading = ReadString(reader, "heading"),
                Content = content,
                Tags = ReadString(reader, "tags"),
                SourceStatus = ReadString(reader, "source_status"),
                OperationCode = ReadString(reader, "operation_code"),
                Audience = ReadString(reader, "audience"),
                ObjectType = ReadString(reader, "object_type"),
                SourceReference = ReadString(reader, "source_ref"),
                Roles = ReadString(reader, "roles"),
                UiArea = ReadString(reader, "ui_area"),
                Intent = ReadString(reader, "intent"),
                ShowInHelp = ReadBool(reader, "show_in_help"),
                UseForAi = ReadBool(reader, "use_for_ai"),
                Priority = ReadInt(reader, "priority"),
                Score = ReadDouble(reader, "score")
            };
        }

        /// <summary>
        /// Turns the search words into an FTS5 OR query of quoted terms, so any word can match and
        /// none is read as an FTS operator. Example: 'Как создать справочник' yields the three
        /// words plus the dictionary synonyms, joined as "Как" OR "создать" OR "справочник" OR and
        /// so on. An empty word list gives an empty string, which makes Search skip the text stage.
        /// </summary>
        private static string BuildFtsQuery(string text)
        {
            List<string> words = BuildSearchWords(text);
            return string.Join(" OR ", words.Select(EscapeFtsTerm));
        }

        /// <summary>
        /// Extracts distinct words of at least two letters, digits or underscores, ignoring case,
        /// and keeps the first 12 before adding synonyms. Punctuation splits words, so 'work-book'
        /// gives 'work' and 'book', and single characters are dropped.
        /// </summary>
        private static List<string> BuildSearchWords(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return new List<string>();

            List<string> result = Regex.Matches(text, @"[\p{L}\p{N}_]{2,}")
                .Cast<Match>()
                .Select(x => x.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(12)
                .ToList();

            // Synonyms are appended after the original words, so the final Take(24) keeps every
            // original word (at most 12) and can only cut synonyms, which happens when several
            // groups fire.
            ExpandRussianSynonyms(result);
            return result.Distinct(StringComparer.OrdinalIgnoreCase).Take(24).ToList();
        }

        /// <summary>
        /// Each call is one synonym group: if any member matches a word, all members are added. The
        /// list grows as groups fire, so a member added by an earlier group can trigger a later
        /// one. Multi-word members become FTS phrases once quoted.
        /// </summary>
        private static void ExpandRussianSynonyms(List<string> words)
        {
            AddSynonyms(words, "формул", "формула", "формулы", "Formula", "FormulasDataGridView");
            AddSynonyms(words, "справочник", "справочника", "справочники", "Dictionary", "UserDictionary");
            AddSynonyms(words, "отбор", "отбора", "selection", "Selection");
            AddSynonyms(words, "область", "область данных", "Area");
            AddSynonyms(words, "табличные", "табличные данные", "TableData");
            AddSynonyms(words, "показател", "показатель", "показатели", "переменн", "переменная", "переменные", "measure", "Measures");
            AddSynonyms(words, "иерархия", "иерархии", "родитель", "узел", "Hierarchy");
            AddSynonyms(words, "книга", "книги", "workbook", "WorkbookWithDic");
            AddSynonyms(words, "лист", "листы", "worksheet", "WorksheetWithDic");
            AddSynonyms(words, "версия", "версии", "version", "DevelopmentVersion");
            AddSynonyms(words, "хранилище", "сценарий", "результаты", "storage");
            AddSynonyms(words, "задание", "задания", "загрузка", "выгрузка", "task", "exchange");
            AddSynonyms(words, "откат", "отменить", "undo", "rollback");
            // Вводные вопросы («с чего начать», «как работать») дополняются
            // синонимами, сам текст запроса при этом не меняется.
            AddSynonyms(words, "начать", "начало", "начинать", "приступить", "первый запуск", "getting started");
            AddSynonyms(words, "работать", "работа", "работы", "работе", "пользоваться", "подготовка к работе");
        }

        /// <summary>
        /// A group applies when a member equals a word, ignoring case, or when a member of at least
        /// four characters with no space is a prefix of a word. Example: 'формулами' starts with
        /// 'формул', so the formula group fires. Members are appended as written, duplicates
        /// included; BuildSearchWords removes the duplicates afterwards.
        /// </summary>
        private static void AddSynonyms(List<string> words, params string[] synonyms)
        {
            bool applies = synonyms.Any(synonym => !string.IsNullOrWhiteSpace(synonym) && words.Any(word =>
                string.Equals(word, synonym, StringComparison.OrdinalIgnoreCase) ||
                // Префиксное совпадение учитывает словоформы; минимальная длина
                // исключает ложные совпадения коротких слов.
                (synonym.Length >= 4 && synonym.IndexOf(' ') < 0 &&
                 word.StartsWith(synonym, StringComparison.OrdinalIgnoreCase))));

            if (!applies) return;
            foreach (string synonym in synonyms.Where(synonym => !string.IsNullOrWhiteSpace(synonym)))
                words.Add(synonym);
        }

        /// <summary>
        /// Wraps a term in double quotes and doubles any embedded quote, which is FTS5 string
        /// syntax, so words such as AND, OR, NOT or NEAR are searched literally and multi-word
        /// synonyms become phrases.
        /// </summary>
        private static string EscapeFtsTerm(string value)
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Recognizes, by its message text, the SQLite error raised when the fts5 virtual-table
        /// module is not available.
        /// </summary>
        private static bool IsFts5Unavailable(Microsoft.Data.Sqlite.SqliteException exception)
        {
            return exception != null && exception.Message.IndexOf("no such module: fts5",
                StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string BuildSearchFilterWhere(Microsoft.Data.Sqlite.SqliteConnection connection,
            string chunkAlias, string documentAlias)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("(@module = '' OR ").Append(documentAlias).Append(".module = @module) ");
            sb.Append("AND (@objectType = '' OR ").Append(chunkAlias).Append(".object_type = @objectType) ");
            // Documents marked human_ai pass any audience filter. For example, audience 'human'
            // accepts 'human' and 'human_ai' rows but not 'ai' rows.
            sb.Append("AND (@audience = '' OR ").Append(documentAlias).Append(".audience = @audience OR ")
                .Append(documentAlias).Append(".audience = 'human_ai') ");
            sb.Append("AND (@intent = '' OR ").Append(chunkAlias).Append(".intent = @intent) ");
            if (HasColumn(connection, "kb_document", "section_id"))
                sb.Append("AND (@sectionId = '' OR ").Append(documentAlias).Append(".section_id = @sectionId) ");
            // A topic matches itself or any dotted child: 'model' accepts 'model' and
            // 'model.areas' but not 'modeling'.
            if (HasColumn(connection, "kb_document", "topic"))
                sb.Append("AND (@topic = '' OR ").Append(documentAlias).Append(".topic = @topic OR ")
                    .Append(documentAlias).Append(".topic LIKE @topic || '.%') ");
            if (HasColumn(connection, "kb_document", "content_kind"))
                sb.Append("AND (@contentKind = '' OR ").Append(documentAlias).Append(".content_kind = @contentKind) ");
            // Chunks with no roles, an empty roles value, or roles containing 'All' are open to
            // everyone. Otherwise the role must appear as a substring of the stored comma list, so
            // 'Modeller' matches 'Modeller,SuperUser', and 'User' matches 'SuperUser' as well.
            sb.Append("AND (@role = '' OR ").Append(chunkAlias).Append(".roles IS NULL OR ").Append(chunkAlias)
                .Append(".roles = '' OR ").Append(chunkAlias).Append(".roles LIKE '%All%' OR ")
                .Append(chunkAlias).Append(".roles LIKE '%' || @role || '%') ");
            // ShowInHelp and UseForAi are tri-state: -1 disables the check, while 0 or 1 require
            // that stored value.
            sb.Append("AND (@showInHelp < 0 OR ").Append(chunkAlias).Append(".show_in_help = @showInHelp) ");
            sb.Append("AND (@useForAi < 0 OR ").Append(chunkAlias).Append(".use_for_ai = @useForAi)");
            return sb.ToString();
        }

        private static void AddSearchFilterParameters(Microsoft.Data.Sqlite.SqliteCommand command, AIKnowledgeBaseSearchRequest request)
        {
            command.Parameters.AddWithValue("@module", (request.Module ?? string.Empty).Trim());
            command.Parameters.AddWithValue("@objectType", (request.ObjectType ?? string.Empty).Trim());
            command.Parameters.AddWithValue("@audience", (request.Audience ?? string.Empty).Trim());
            command.Parameters.AddWithValue("@role", (request.Role ?? string.Empty).Trim());
            command.Parameters.AddWithValue("@intent", (request.Intent ?? string.Empty).Trim());
            command.Parameters.AddWithValue("@sectionId", (request.SectionId ?? string.Empty).Trim());
            command.Parameters.AddWithValue("@topic", (request.Topic ?? string.Empty).Trim());
            command.Parameters.AddWithValue("@contentKind", (request.ContentKind ?? string.Empty).Trim());
            command.Parameters.AddWithValue("@preferUserHelp", request.PreferUserHelp ? 1 : 0);
            command.Parameters.AddWithValue("@showInHelp",
                request.ShowInHelp.HasValue ? (request.ShowInHelp.Value ? 1 : 0) : -1);
            command.Parameters.AddWithValue("@useForAi",
                request.UseForAi.HasValue ? (request.UseForAi.Value ? 1 : 0) : -1);
        }

        /// <summary>
        /// The Read* helpers look columns up by name, ignoring case, and return null, 0 or false
        /// when the column is absent or NULL, so one mapper serves queries with different column
        /// lists. Values go through Convert, so any stored type reads as a string here.
        /// </summary>
        private static string ReadString(Microsoft.Data.Sqlite.SqliteDataReader reader, string column)
        {
            int ordinal = GetOrdinal(reader, column);
            return ordinal < 0 || reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal));
        }

        private static int ReadInt(Microsoft.Data.Sqlite.SqliteDataReader reader, string column)
        {
            int ordinal = GetOrdinal(reader, column);
            return ordinal < 0 || reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal));
        }

        private static double ReadDouble(Microsoft.Data.Sqlite.SqliteDataReader reader, string column)
        {
            int ordinal = GetOrdinal(reader, column);
            return ordinal < 0 || reader.IsDBNull(ordinal) ? 0 : Convert.ToDouble(reader.GetValue(ordinal));
        }

        /// <summary>
        /// Any non-zero integer counts as true, matching the 0/1 flags the indexer writes.
        /// </summary>
        private static bool ReadBool(Microsoft.Data.Sqlite.SqliteDataReader reader, string column)
        {
            int ordinal = GetOrdinal(reader, column);
            return ordinal >= 0 && !reader.IsDBNull(ordinal) && Convert.ToInt32(reader.GetValue(ordinal)) != 0;
        }

        /// <summary>
        /// Keeps a real title as is, trimmed. A blank title is replaced by the humanized document
        /// id; a title that looks like a file name is replaced by its humanized stem. Example:
        /// 'create_dictionary.yaml' becomes 'Create dictionary'.
        /// </summary>
        private static string GetHumanTitle(string title, string documentId)
        {
            if (!string.IsNullOrWhiteSpace(title) &&
                !title.EndsWith(".md", StringComparison.OrdinalIgnoreCase) &&
                !title.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase) &&
                !title.EndsWith(".yml", StringComparison.OrdinalIgnoreCase) &&
                !title.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                return title.Trim();
            }

            // Вместо технического имени файла показываем человекочитаемое имя.
            string source = string.IsNullOrWhiteSpace(title) ? documentId : Path.GetFileNameWithoutExtension(title);
            return HumanizeTechnicalName(source);
        }

        /// <summary>
        /// Accepts either a database file or a folder, checked in this order: an existing file or
        /// any path named kb.sqlite; folder\kb.sqlite; folder\elvebex_kb\kb.sqlite; otherwise a
        /// new kb.sqlite in the folder itself. The root is always the folder that holds the
        /// database, so sources are read from beside it. Example: a folder containing only
        /// elvebex_kb\kb.sqlite resolves the root to that elvebex_kb subfolder.
        /// </summary>
        private static void ResolveRebuildPaths(string knowledgeBasePathOrFolder, out string rootFolder, out string databasePath)
        {
            if (string.IsNullOrWhiteSpace(knowledgeBasePathOrFolder))
                throw new ArgumentException("Не задан путь к базе знаний.", "knowledgeBasePathOrFolder");

            // Trims whitespace and then surrounding double quotes, so a quoted path containing
            // spaces resolves the same as an unquoted one.
            string value = knowledgeBasePathOrFolder.Trim().Trim('"');
            if (File.Exists(value) || Path.GetFileName(value).Equals("kb.sqlite", StringComparison.OrdinalIgnoreCase))
            {
                databasePath = Path.GetFullPath(value);
                rootFolder = Path.GetDirectoryName(databasePath);
            }
            else
            {
                string packagedDatabase = Path.Combine(value, "kb.sqlite");
                if (File.Exists(packagedDatabase))
                {
                    databasePath = Path.GetFullPath(packagedDatabase);
                    rootFolder = Path.GetDirectoryName(databasePath);
                    return;
                }

                string bundledDatabase = Path.Combine(value, "elvebex_kb", "kb.sqlite");
                if (File.Exists(bundledDatabase))
                {
                    databasePath = Path.GetFullPath(bundledDatabase);
                    rootFolder = Path.GetDirectoryName(databasePath);
                    return;
                }

                rootFolder = Path.GetFullPath(value);
                databasePath = Path.Combine(rootFolder, "kb.sqlite");
            }
        }

        /// <summary>
        /// Derives a version string from the catalog text followed by the rules text: 'auto_' plus
        /// the first 12 hex digits of their SHA-256. Any edit to either file changes the version.
        /// If neither file exists, the folder path is hashed instead, so the value still differs
        /// between folders.
        /// </summary>
        private static string BuildOperationRegistryVersion(string rootFolder)
        {
            string catalogPath = Path.Combine(rootFolder, "actions", "operation_catalog.json");
            string rulesPath = Path.Combine(rootFolder, "ai", "operation_selection_rules.yaml");
            StringBuilder source = new StringBuilder();

            // Версия реестра операций вычисляется по каталогу операций
            // и правилам выбора операций.
            if (File.Exists(catalogPath)) source.Append(File.ReadAllText(catalogPath, Encoding.UTF8));
            if (File.Exists(rulesPath)) source.Append(File.ReadAllText(rulesPath, Encoding.UTF8));
            if (source.Length == 0) source.Append(rootFolder ?? string.Empty);
            return "auto_" + GetSha256(source.ToString()).Substring(0, 12);
        }

        /// <summary>
        /// Creates missing tables and indexes, and adds columns that an existing file lacks, so the
        /// database is upgraded in place rather than recreated. It also drops the full-text table
        /// and its three triggers, which EnsureSearchIndexSchema recreates after
        /// ClearRebuildTables.
        /// </summary>
        private static void EnsureRebuildSchema(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction)
        {
            ExecuteNonQuery(connection, transaction, @"CREATE TABLE IF NOT EXISTS kb_meta (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );");
            ExecuteNonQuery(connection, transaction, @"CREATE TABLE IF NOT EXISTS kb_source (
                id TEXT PRIMARY KEY,
                source_type TEXT NOT NULL,
                title TEXT NOT NULL,
                location TEXT,
                status TEXT,
                priority INTEGER NOT NULL DEFAULT 100,
                notes TEXT
            );");
            ExecuteNonQuery(connection, transaction, @"CREATE TABLE IF NOT EXISTS kb_document (
                id TEXT PRIMARY KEY,
                path TEXT NOT NULL,
                title TEXT NOT NULL,
                audience TEXT NOT NULL,
                module TEXT,
                section_id TEXT,
                parent_id TEXT,
                nav_order INTEGER NOT NULL DEFAULT 100,
                content_kind TEXT,
                topic TEXT,
                canonical_id TEXT,
                aliases TEXT,
                source_status TEXT,
                source_id TEXT,
                content_hash TEXT,
                updated_at TEXT
            );");
            ExecuteNonQuery(connection, transaction, @"CREATE TABLE IF NOT EXISTS kb_chunk (
                id TEXT PRIMARY KEY,
                document_id TEXT NOT NULL,
                chunk_order INTEGER NOT NULL,
                heading TEXT,
                heading_path TEXT,
                content TEXT NOT NULL,
                tags TEXT,
                object_type TEXT,
                operation_code TEXT,
                source_ref TEXT,
                roles TEXT,
                ui_area TEXT,
                intent TEXT,
                show_in_help INTEGER NOT NULL DEFAULT 1,
                use_for_ai INTEGER NOT NULL DEFAULT 1,
                priority INTEGER NOT NULL DEFAULT 100
            );");
            // CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so these EnsureColumn
            // calls are what give an existing kb_document every column the later inserts and
            // queries use.
            EnsureColumn(connection, transaction, "kb_document", "section_id", "TEXT");
            EnsureColumn(connection, transaction, "kb_document", "parent_id", "TEXT");
            EnsureColumn(connection, transaction, "kb_document", "nav_order", "INTEGER NOT NULL DEFAULT 100");
            EnsureColumn(connection, transaction, "kb_document", "content_kind", "TEXT");
            EnsureColumn(connection, transaction, "kb_document", "topic", "TEXT");
            EnsureColumn(connection, transaction, "kb_document", "canonical_id", "TEXT");
            EnsureColumn(connection, transaction, "kb_document", "aliases", "TEXT");
            ExecuteNonQuery(connection, transaction, @"CREATE TABLE IF NOT EXISTS kb_concept (
                id TEXT PRIMARY KEY, name TEXT NOT NULL, section TEXT NOT NULL,
                section_order INTEGER NOT NULL, sort_order INTEGER NOT NULL,
                aliases TEXT, short TEXT, description TEXT, principles TEXT,
                example TEXT, related TEXT, not_confuse_with TEXT, details TEXT
            );");
            ExecuteNonQuery(connection, transaction, "CREATE INDEX IF NOT EXISTS ix_kb_concept_order ON kb_concept(section_order, sort_order);");
            EnsureColumn(connection, transaction, "kb_chunk", "heading_path", "TEXT");
            EnsureColumn(connection, transaction, "kb_chunk", "roles", "TEXT");
            EnsureColumn(connection, transaction, "kb_chunk", "ui_area", "TEXT");
            EnsureColumn(connection, transaction, "kb_chunk", "intent", "TEXT");
            EnsureColumn(connection, transaction, "kb_chunk", "show_in_help", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn(connection, transaction, "kb_chunk", "use_for_ai", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn(connection, transaction, "kb_chunk", "priority", "INTEGER NOT NULL DEFAULT 100");
            ExecuteNonQuery(connection, transaction, @"CREATE TABLE IF NOT EXISTS kb_action (
                id TEXT PRIMARY KEY,
                operation_code TEXT,
                title TEXT NOT NULL,
                action_class TEXT NOT NULL,
                object_type TEXT,
                module TEXT,
                preconditions TEXT,
                steps TEXT,
                validation TEXT,
                rollback TEXT,
                source_ref TEXT,
                roles TEXT,
                ai_schema TEXT,
                execution_policy TEXT
            );");
            EnsureColumn(connection, transaction, "kb_action", "roles", "TEXT");
            EnsureColumn(connection, transaction, "kb_action", "ai_schema", "TEXT");
            EnsureColumn(connection, transaction, "kb_action", "execution_policy", "TEXT");
            ExecuteNonQuery(connection, transaction, @"CREATE TABLE IF NOT EXISTS kb_relation (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                from_id TEXT NOT NULL,
                relation_type TEXT NOT NULL,
                to_id TEXT NOT NULL,
                notes TEXT
            );");
            ExecuteNonQuery(connection, transaction, @"CREATE TABLE IF NOT EXISTS kb_tag (
                tag TEXT PRIMARY KEY,
                description TEXT
            );");
            // The triggers must go along with the table: a remaining kb_chunk_ad would fire on the
            // deletes in ClearRebuildTables and fail against the dropped kb_chunk_fts.
            ExecuteNonQuery(connection, transaction, "DROP TRIGGER IF EXISTS kb_chunk_ai;");
            ExecuteNonQuery(connection, transaction, "DROP TRIGGER IF EXISTS kb_chunk_ad;");
            ExecuteNonQuery(connection, transaction, "DROP TRIGGER IF EXISTS kb_chunk_au;");
            ExecuteNonQuery(connection, transaction, "DROP TABLE IF EXISTS kb_chunk_fts;");
            ExecuteNonQuery(connection, transaction, "CREATE INDEX IF NOT EXISTS ix_kb_action_operation_code ON kb_action(operation_code);");
            ExecuteNonQuery(connection, transaction, "CREATE INDEX IF NOT EXISTS ix_kb_chunk_operation_code ON kb_chunk(operation_code);");
            ExecuteNonQuery(connection, transaction, "CREATE INDEX IF NOT EXISTS ix_kb_chunk_object_type ON kb_chunk(object_type);");
            ExecuteNonQuery(connection, transaction, "CREATE INDEX IF NOT EXISTS ix_kb_chunk_intent ON kb_chunk(intent);");
            ExecuteNonQuery(connection, transaction, "CREATE INDEX IF NOT EXISTS ix_kb_chunk_help ON kb_chunk(show_in_help, priority);");
            ExecuteNonQuery(connection, transaction, "CREATE INDEX IF NOT EXISTS ix_kb_document_audience ON kb_document(audience);");
            ExecuteNonQuery(connection, transaction, "CREATE INDEX IF NOT EXISTS ix_kb_document_parent ON kb_document(parent_id, nav_order);");
            ExecuteNonQuery(connection, transaction, "CREATE INDEX IF NOT EXISTS ix_kb_document_section ON kb_document(section_id, nav_order);");
            ExecuteNonQuery(connection, transaction, "CREATE INDEX IF NOT EXISTS ix_kb_document_topic ON kb_document(topic, nav_order);");
            ExecuteNonQuery(connection, transaction, "CREATE INDEX IF NOT EXISTS ix_kb_document_canonical ON kb_document(canonical_id);");
        }

        /// <summary>
        /// Creates kb_chunk_fts as an external-content FTS5 table over kb_chunk, keyed by its
        /// rowid, so the text is stored once in kb_chunk and the index holds only terms;
        /// document_id is carried but not indexed. The triggers keep the index in step with
        /// inserts, deletes and updates. No IF NOT EXISTS is needed because EnsureRebuildSchema has
        /// just dropped these objects; on a SQLite build without FTS5 this statement throws and the
        /// rebuild fails.
        /// </summary>
        private static void EnsureSearchIndexSchema(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction)
        {
            ExecuteNonQuery(connection, transaction, @"CREATE VIRTUAL TABLE kb_chunk_fts USING fts5(
                heading,
                heading_path,
                content,
                tags,
                document_id UNINDEXED,
                content='kb_chunk',
                content_rowid='rowid'
            );");
            ExecuteNonQuery(connection, transaction, @"CREATE TRIGGER kb_chunk_ai AFTER INSERT ON kb_chunk BEGIN
                INSERT INTO kb_chunk_fts(rowid, heading, heading_path, content, tags, document_id)
                VALUES (new.rowid, new.heading, new.heading_path, new.content, new.tags, new.document_id);
            END;");
            // An external-content FTS5 table removes entries when a row is inserted whose first
            // column is the table name with the value 'delete', followed by the old values. Those
            // values must equal what was indexed, which is why the update trigger deletes with
            // old.* before it inserts new.*.
            ExecuteNonQuery(connection, transaction, @"CREATE TRIGGER kb_chunk_ad AFTER DELETE ON kb_chunk BEGIN
                INSERT INTO kb_chunk_fts(kb_chunk_fts, rowid, heading, heading_path, content, tags, document_id)
                VALUES('delete', old.rowid, old.heading, old.heading_path, old.content, old.tags, old.document_id);
            END;");
            ExecuteNonQuery(connection, transaction, @"CREATE TRIGGER kb_chunk_au AFTER UPDATE ON kb_chunk BEGIN
                INSERT INTO kb_chunk_fts(kb_chunk_fts, rowid, heading, heading_path, content, tags, document_id)
                VALUES('delete', old.rowid, old.heading, old.heading_path, old.content, old.tags, old.document_id);
                INSERT INTO kb_chunk_fts(rowid, heading, heading_path, content, tags, document_id)
                VALUES (new.rowid, new.heading, new.heading_path, new.content, new.tags, new.document_id);
            END;");
        }

        private static bool HasColumn(Microsoft.Data.Sqlite.SqliteConnection connection, string tableName, string columnName)
        {
            using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA table_info(" + tableName + ")";
                using (Microsoft.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        if (string.Equals(Convert.ToString(reader["name"]), columnName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static void EnsureColumn(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction,
            string tableName, string columnName, string columnDefinition)
        {
            using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "PRAGMA table_info(" + tableName + ")";
                using (Microsoft.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string currentName = Convert.ToString(reader["name"]);
                        if (string.Equals(currentName, columnName, StringComparison.OrdinalIgnoreCase))
                            return;
                    }
                }
            }

            ExecuteNonQuery(connection, transaction, "ALTER TABLE " + tableName
                + " ADD COLUMN " + columnName + " " + columnDefinition);
        }

        /// <summary>
        /// Empties every content table but keeps kb_meta, whose keys are overwritten at the end of
        /// the rebuild; kb_chunk is cleared while no full-text triggers exist.
        /// </summary>
        private static void ClearRebuildTables(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction)
        {
            ExecuteNonQuery(connection, transaction, "DELETE FROM kb_chunk");
            ExecuteNonQuery(connection, transaction, "DELETE FROM kb_document");
            ExecuteNonQuery(connection, transaction, "DELETE FROM kb_concept");
            ExecuteNonQuery(connection, transaction, "DELETE FROM kb_action");
            ExecuteNonQuery(connection, transaction, "DELETE FROM kb_source");
            ExecuteNonQuery(connection, transaction, "DELETE FROM kb_tag");
            ExecuteNonQuery(connection, transaction, "DELETE FROM kb_relation");
        }

        /// <summary>
        /// Writes five fixed source rows with priorities 1 to 5, then one row with priority 100 for
        /// each entry in sources/source_manifest.json. Because the insert is INSERT OR REPLACE, a
        /// manifest entry with the same id as a fixed row replaces it. Entries without an id are
        /// skipped.
        /// </summary>
        private static void ReplaceSources(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction, string rootFolder)
        {
            InsertSource(connection, transaction, "new_code_archive", "zip", "Код актуального интерфейса", null, "actual_new_interface_code", 1);
            InsertSource(connection, transaction, "project_rules", "generated", "Правила проекта", null, "current_project_rules", 2);
            InsertSource(connection, transaction, "old_developer_instruction", "docx", "Инструкция по разработке многомерной модели", null, "old_pre_modelpanel2_instruction", 3);
            InsertSource(connection, transaction, "old_admin_instruction", "docx", "Инструкция по администрированию", null, "old_pre_modelpanel2_instruction", 4);
            InsertSource(connection, transaction, "site_excel_architect", "web", "Архитектор электронных таблиц", "https://vendor.example/excel_architect", "old_public_general_description", 5);

            string manifestPath = Path.Combine(rootFolder, "sources", "source_manifest.json");
            if (!File.Exists(manifestPath)) return;

            // The try covers only the manifest; rows inserted before a parsing error stay in the
            // transaction and are committed with everything else.
            try
            {
                JObject manifest = JObject.Parse(File.ReadAllText(manifestPath, Encoding.UTF8));
                JArray sources = manifest["sources"] as JArray;
                if (sources == null) return;
                foreach (JToken source in sources)
                {
                    string id = Convert.ToString(source["id"]);
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    InsertSource(connection, transaction,
                        id,
                        Convert.ToString(source["type"]) ?? "file",
                        Convert.ToString(source["title"]) ?? id,
                        Convert.ToString(source["location"]),
                        Convert.ToString(source["status"]),
                        100);
                }
            }
            catch
            {
                // Некорректный source_manifest.json не мешает индексации документов.
            }
        }

        /// <summary>
        /// Loads ai/contracts/contract_registry.json and throws InvalidOperationException, which
        /// fails the rebuild, when: the file is missing; contracts[] is empty; an id is blank or
        /// repeated (ignoring case); a document_id names no indexable file; a dependency targets an
        /// unknown contract or relation; or non-reference dependencies form a cycle. Returns
        /// registry_version as a string, or '1' when absent.
        /// </summary>
        private static string ValidateContractRegistry(string rootFolder)
        {
            string registryPath = Path.Combine(rootFolder, "ai", "contracts", "contract_registry.json");
            if (!File.Exists(registryPath))
                throw new InvalidOperationException("Не найден обязательный ai/contracts/contract_registry.json.");

            JObject root = JObject.Parse(File.ReadAllText(registryPath, Encoding.UTF8));
            JArray contracts = root["contracts"] as JArray;
            if (contracts == null || contracts.Count == 0)
                throw new InvalidOperationException("contract_registry.json не содержит непустой contracts[].");

            // Entries that are not JSON objects are ignored rather than rejected.
            List<JObject> definitions = contracts.OfType<JObject>().ToList();
            Dictionary<string, JObject> byId = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            foreach (JObject definition in definitions)
            {
                string id = definition.Value<string>("contract_id");
                if (string.IsNullOrWhiteSpace(id))
                    throw new InvalidOperationException("В contract_registry.json найден пустой contract_id.");
                if (byId.ContainsKey(id))
                    throw new InvalidOperationException("Дублирующий contract_id: " + id + ".");
                byId.Add(id, definition);
            }

            // Document ids are computed with MakeDocumentId and the same extension and folder
            // rules as AddKnowledgeBaseDocuments, so a contract can only point at a file that gets
            // indexed. Files under terms/concepts/ are accepted here as well, although they are
            // stored as concepts rather than documents.
            HashSet<string> knowledgeDocIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] knowledgeExtensions = new[] { ".md", ".yaml", ".yml", ".json" };
            foreach (string file in Directory.GetFiles(rootFolder, "*.*", SearchOption.AllDirectories))
            {
                string rel = GetRelativePath(rootFolder, file).Replace('\\', '/');
                string extension = Path.GetExtension(file);
                if (!knowledgeExtensions.Any(value => string.Equals(value, extension, StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (rel.StartsWith("db/", StringComparison.OrdinalIgnoreCase)
                    || rel.StartsWith("tools/", StringComparison.OrdinalIgnoreCase)
                    || rel.StartsWith("archive/", StringComparison.OrdinalIgnoreCase))
                    continue;
                knowledgeDocIds.Add(MakeDocumentId(rel));
            }

            // Every contract gets an adjacency list up front, so graph[id] in the cycle check
            // always finds an entry for a known id.
            Dictionary<string, List<string>> graph = byId.Keys
                .ToDictionary(key => key, key => new List<string>(), StringComparer.OrdinalIgnoreCase);
            HashSet<string> allowedRelations = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "required", "extends", "conditional", "reference" };
            foreach (KeyValuePair<string, JObject> pair in byId)
            {
                string documentId = pair.Value.Value<string>("document_id");
                if (string.IsNullOrWhiteSpace(documentId))
                    throw new InvalidOperationException("Для contract_id='" + pair.Key + "' не задан document_id.");
                if (!knowledgeDocIds.Contains(documentId))
                    throw new InvalidOperationException("Для contract_id='" + pair.Key + "' не найден document_id='" + documentId + "'.");

                JArray dependencies = pair.Value["dependencies"] as JArray;
                if (dependencies == null) continue;
                foreach (JObject dependency in dependencies.OfType<JObject>())
                {
                    string target = dependency.Value<string>("contract_id");
                    // A dependency with no relation counts as 'required'. Example: if A depends on
                    // B with 'reference' and B depends on A with 'extends', only B -> A enters the
                    // graph, so there is no cycle.
                    string relation = dependency.Value<string>("relation") ?? "required";
                    if (string.IsNullOrWhiteSpace(target) || !byId.ContainsKey(target))
                        throw new InvalidOperationException("Неизвестная зависимость контрактов: " + pair.Key + " -> " + (target ?? string.Empty) + ".");
                    if (!allowedRelations.Contains(relation))
                        throw new InvalidOperationException("Неизвестный relation='" + relation + "' у зависимости " + pair.Key + " -> " + target + ".");
                    // Связь reference не участвует в проверке циклов зависимостей.
                    if (!string.Equals(relation, "reference", StringComparison.OrdinalIgnoreCase))
                        graph[pair.Key].Add(target);
                }
            }

            // Depth-first search with three states: unvisited, on the current path (visiting), and
            // finished (visited); reaching a node that is still on the path means a cycle.
            HashSet<string> visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string id in graph.Keys)
                ValidateContractRegistryNode(id, graph, visiting, visited, new List<string>());

            // A numeric registry_version such as 3 is returned as "3".
            return Convert.ToString(root["registry_version"] ?? (JToken)"1");
        }

        /// <summary>
        /// Recursive step of the cycle check. Example: A requires B and B extends A. Visiting A
        /// puts A on the path, then B; reaching A again makes visiting.Add fail, and the message
        /// reads A -&gt; B -&gt; A. Finished nodes return at once, so each contract is expanded
        /// only once in total.
        /// </summary>
        private static void ValidateContractRegistryNode(string contractId, IDictionary<string, List<string>> graph,
            ISet<string> visiting, ISet<string> visited, IList<string> path)
        {
            if (visited.Contains(contractId)) return;
            if (!visiting.Add(contractId))
                throw new InvalidOperationException("Цикл зависимостей контрактов: " + string.Join(" -> ", path.Concat(new[] { contractId })) + ".");

            path.Add(contractId);
            foreach (string next in graph[contractId])
                ValidateContractRegistryNode(next, graph, visiting, visited, path);
            path.RemoveAt(path.Count - 1);
            visiting.Remove(contractId);
            visited.Add(contractId);
        }

        /// <summary>
        /// Indexes every .md, .yaml, .yml and .json file under the root, except those in db/,
        /// tools/, archive/ and terms/concepts/. Each file gets one kb_document row and then one
        /// kb_chunk row per chunk. Two files that map to the same id, such as x.md and x.yaml in
        /// one folder, violate the primary key and fail the rebuild.
        /// </summary>
        private static void AddKnowledgeBaseDocuments(Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction, string rootFolder)
        {
            string[] extensions = new[] { ".md", ".yaml", ".yml", ".json" };
            foreach (string file in Directory.GetFiles(rootFolder, "*.*", SearchOption.AllDirectories))
            {
                string rel = GetRelativePath(rootFolder, file).Replace('\\', '/');
                string extension = Path.GetExtension(file);
                if (!extensions.Any(x => string.Equals(x, extension, StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (rel.StartsWith("db/", StringComparison.OrdinalIgnoreCase)
                    || rel.StartsWith("tools/", StringComparison.OrdinalIgnoreCase)
                    || rel.StartsWith("archive/", StringComparison.OrdinalIgnoreCase)
                    || rel.StartsWith("terms/concepts/", StringComparison.OrdinalIgnoreCase))
                    continue;

                string content = File.ReadAllText(file, Encoding.UTF8);
                Dictionary<string, string> frontMatter;
                // The stored hash is taken from the raw text, front matter included, while chunks
                // are cut from the body only.
                string cleanContent = RemoveFrontMatter(content, out frontMatter);
                // For YAML files, keys written at the top level of the file are merged in, but
                // values already taken from front matter keep priority.
                if (string.Equals(extension, ".yaml", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".yml", StringComparison.OrdinalIgnoreCase))
                    AddTopLevelYamlMetadata(content, frontMatter);
                // Example: 'help/01_overview.md' gives document id 'help_01_overview' and module
                // 'help'; a file directly in the root gets its own file name as its module.
                string id = MakeDocumentId(rel);
                string[] pathParts = rel.Split('/');
                string module = pathParts.Length == 0 ? string.Empty : pathParts[0];
                // Default audience: help/ is for people, ai/, actions/ and docs/ are for the AI,
                // and anything else is for people. Front matter can override it with human, ai or
                // human_ai.
                string defaultAudience = string.Equals(module, "help", StringComparison.OrdinalIgnoreCase) ? "human"
                    : module == "ai" || module == "actions" || module == "docs" ? "ai" : "human";
                string audience = NormalizeAudience(GetFrontMatterValue(frontMatter, "audience"), defaultAudience);

                string sourceStatus;
                string sourceId;
                GetSourceMetadata(rel, out sourceStatus, out sourceId);
                string title = ResolveDocumentTitle(frontMatter, cleanContent, file);
                string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                string sectionId = GetFrontMatterValue(frontMatter, "section_id");
                string parentId = GetFrontMatterValue(frontMatter, "parent_id");
                int navOrder = GetFrontMatterInt(frontMatter, "nav_order", 100);
                string contentKind = GetFrontMatterValue(frontMatter, "content_kind");
                string topic = GetFrontMatterValue(frontMatter, "topic");
                string canonicalId = GetFrontMatterValue(frontMatter, "canonical_id");
                // canonical_id falls back to topic, so any document with a topic also carries a
                // canonical id.
                if (string.IsNullOrWhiteSpace(canonicalId))
                    canonicalId = topic;
                string aliases = GetFrontMatterValue(frontMatter, "aliases");

                InsertDocument(connection, transaction, id, rel, title, audience, module,
                    sectionId, parentId, navOrder, contentKind, topic, canonicalId, aliases,
                    sourceStatus, sourceId, GetSha256(content), now);
                List<ChunkPart> chunks = SplitChunks(cleanContent);
                for (int i = 0; i < chunks.Count; i++)
                {
                    ChunkMetadata metadata = BuildChunkMetadata(rel, chunks[i].Heading,
                        chunks[i].HeadingPath, chunks[i].Content, audience, sourceStatus, sourceId, frontMatter);
                    // Chunk ids append a four-digit, 1-based counter: the third chunk of
                    // 'help_01_overview' is 'help_01_overview_0003', and chunk_order stores the
                    // same number.
                    InsertChunk(connection, transaction, id + "_" + (i + 1).ToString("0000"), id, i + 1,
                        chunks[i].Heading, chunks[i].HeadingPath, chunks[i].Content, metadata);
                }
            }
        }
        /// <summary>
        /// Loads concept cards from the top-level *.yaml files of terms/concepts, in file-name
        /// order ignoring case. The files are parsed with JObject.Parse, so their content must be
        /// JSON. section_order is the file's position in that order, starting at 1, and a concept's
        /// own section overrides the file's section. Array fields are stored as compact JSON text.
        /// A file without concepts[], a concept without id or name, or a duplicate id fails the
        /// rebuild.
        /// </summary>
        private static void AddKnowledgeBaseConcepts(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction, string rootFolder)
        {
            string folder = Path.Combine(rootFolder, "terms", "concepts"); if (!Directory.Exists(folder)) return;
            int section = 0;
            foreach (string file in Directory.GetFiles(folder, "*.yaml").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                JObject root = JObject.Parse(File.ReadAllText(file, Encoding.UTF8)); string sectionName = Convert.ToString(root["section"]) ?? string.Empty;
                JArray concepts = root["concepts"] as JArray; if (concepts == null) throw new InvalidOperationException("Некорректный раздел понятий: " + file); section++;
                foreach (JObject concept in concepts.OfType<JObject>())
                {
                    string id = Convert.ToString(concept["id"]); string name = Convert.ToString(concept["name"]);
                    if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Нет id/name понятия: " + file);
                    ExecuteNonQuery(connection, transaction, "INSERT INTO kb_concept(id,name,section,section_order,sort_order,aliases,short,description,principles,example,related,not_confuse_with,details) VALUES(@id,@name,@section,@section_order,@sort_order,@aliases,@short,@description,@principles,@example,@related,@not_confuse_with,@details)",
                        new Dictionary<string, object>{{"@id",id},{"@name",name},{"@section",Convert.ToString(concept["section"]) ?? sectionName},{"@section_order",section},{"@sort_order",Convert.ToInt32(concept["sort_order"] ?? 0)},{"@aliases",concept["aliases"] == null ? null : concept["aliases"].ToString(Newtonsoft.Json.Formatting.None)},{"@short",Convert.ToString(concept["short"])},{"@description",Convert.ToString(concept["description"])},{"@principles",concept["principles"] == null ? null : concept["principles"].ToString(Newtonsoft.Json.Formatting.None)},{"@example",Convert.ToString(concept["example"])},{"@related",concept["related"] == null ? null : concept["related"].ToString(Newtonsoft.Json.Formatting.None)},{"@not_confuse_with",concept["not_confuse_with"] == null ? null : concept["not_confuse_with"].ToString(Newtonsoft.Json.Formatting.None)},{"@details",concept["details"] == null ? null : concept["details"].ToString(Newtonsoft.Json.Formatting.None)}});
                }
            }
        }

        /// <summary>
        /// Reads actions/operation_catalog.json if it exists: generic_templates are keyed by
        /// 'template' and special_operations by 'code'. When the file is missing, kb_action stays
        /// empty.
        /// </summary>
        private static void AddKnowledgeBaseActions(Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction, string rootFolder)
        {
            string catalogPath = Path.Combine(rootFolder, "actions", "operation_catalog.json");
            if (!File.Exists(catalogPath)) return;
            JObject catalog = JObject.Parse(File.ReadAllText(catalogPath, Encoding.UTF8));
            AddActionsFromArray(connection, transaction, catalog["generic_templates"] as JArray, true);
            AddActionsFromArray(connection, transaction, catalog["special_operations"] as JArray, false);
        }

        /// <summary>
        /// Entries without a code are skipped. A blank class becomes 'developer', and the
        /// context-dependent class name is folded into 'developer' too; only 'administrative'
        /// changes roles and policy in AddAction.
        /// </summary>
        private static void AddActionsFromArray(Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction, JArray items, bool isTemplate)
        {
            if (items == null) return;
            foreach (JToken item in items)
            {
                string code = Convert.ToString(isTemplate ? item["template"] : item["code"]);
                if (string.IsNullOrWhiteSpace(code)) continue;
                string actionClass = Convert.ToString(item["class"]);
                if (string.IsNullOrWhiteSpace(actionClass)) actionClass = "developer";
                if (string.Equals(actionClass, "developer_or_immediate_by_context", StringComparison.OrdinalIgnoreCase))
                    actionClass = "developer";
                AddAction(connection, transaction, code,
                    Convert.ToString(item["title"]) ?? code,
                    actionClass,
                    Convert.ToString(item["objectType"]),
                    "actions/operation_catalog.json",
                    Convert.ToString(item["description"]));
            }
        }

        /// <summary>
        /// Seeds a fixed set of five tags and five relations. Relations are plain inserts with an
        /// autoincrement key, and ClearRebuildTables empties kb_relation first, so each rebuild
        /// holds one copy of each.
        /// </summary>
        private static void AddDefaultTagsAndRelations(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction)
        {
            InsertTag(connection, transaction, "AI", "инструкции для ИИ");
            InsertTag(connection, transaction, "Area", "область данных");
            InsertTag(connection, transaction, "ModelPanel2", "актуальный интерфейс");
            InsertTag(connection, transaction, "Operations", "операции и откат");
            InsertTag(connection, transaction, "TableData", "табличные данные");
            InsertRelation(connection, transaction, "ModelPanel2", "uses", "MShOperationRegistry", "UI получает доступные операции из реестра");
            InsertRelation(connection, transaction, "ModelPanel2", "uses", "MShOperationManager", "UI запускает операции через общий менеджер");
            InsertRelation(connection, transaction, "Area", "shares_structure_with", "TableData", "оба используют MShArea, но статусы TableData нормализуются");
            InsertRelation(connection, transaction, "GnDelete", "uses", "GnValueDeleteCascade", "каскадное удаление и снимки для отката");
            InsertRelation(connection, transaction, "GnMove", "uses", "MoveGn", "перемещение возвращает все измененные Gn-объекты");
        }

        /// <summary>
        /// Splits text at level-1 and level-2 Markdown headings. A heading line opens the new chunk
        /// and is kept in its content, and text before the first heading becomes a chunk with an
        /// empty heading. Example: '# A', 'intro', '## B', 'text', '### C', 'more' gives chunk 'A'
        /// (path 'A') with '# A' and 'intro', and chunk 'B' (path 'A &gt; B') with the other four
        /// lines. Every indexed file passes through here, so a YAML comment line such as '# note'
        /// also starts a chunk.
        /// </summary>
        private static List<ChunkPart> SplitChunks(string text)
        {
            List<ChunkPart> result = new List<ChunkPart>();
            string currentH1 = string.Empty;
            string currentH2 = string.Empty;
            string currentHeading = string.Empty;
            string currentHeadingPath = string.Empty;
            StringBuilder current = new StringBuilder();
            string[] lines = (text ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                Match headingMatch = Regex.Match(line ?? string.Empty, @"^(#{1,6})\s+(.+?)\s*$");
                if (headingMatch.Success)
                {
                    int level = headingMatch.Groups[1].Value.Length;
                    string title = headingMatch.Groups[2].Value.Trim();
                    // h1/h2 задают структуру документа; h3 остается внутри фрагмента.
                    if (level <= 2)
                    {
                        // Text collected so far is flushed before the heading state changes, so it
                        // keeps the heading it was written under.
                        if (current.Length > 0)
                        {
                            AddChunkPart(result, currentHeading, currentHeadingPath, current.ToString());
                            current.Length = 0;
                        }
                        // A new h1 clears the h2, so the next h2 is nested only under the new h1.
                        if (level == 1)
                        {
                            currentH1 = title;
                            currentH2 = string.Empty;
                        }
                        else
                        {
                            currentH2 = title;
                        }
                        currentHeading = title;
                        currentHeadingPath = string.Join(" > ", new[] { currentH1, currentH2 }
                            .Where(value => !string.IsNullOrWhiteSpace(value)));
                    }
                }
                current.AppendLine(line);
            }
            if (current.Length > 0) AddChunkPart(result, currentHeading, currentHeadingPath, current.ToString());
            return result;
        }

        /// <summary>
        /// Trims the collected text and drops it when empty, so blank sections produce no chunks
        /// and chunk numbering has no gaps.
        /// </summary>
        private static void AddChunkPart(List<ChunkPart> result, string heading, string headingPath, string content)
        {
            string normalized = (content ?? string.Empty).Trim();
            if (normalized.Length == 0) return;
            result.Add(new ChunkPart { Heading = heading, HeadingPath = headingPath, Content = normalized });
        }

        /// <summary>
        /// Reads top-level YAML keys line by line, without a YAML parser. A line counts when it
        /// starts in the first column, is not a comment, and has the form 'key:' with an allowed
        /// key. Existing keys are never overwritten, so the first occurrence wins. Empty values and
        /// block-scalar markers (|, &gt;, |-, &gt;-) are skipped; an inline ' #' comment is cut off
        /// and surrounding quotes are removed. Example: 'priority: 3 # high' stores '3'.
        /// </summary>
        private static void AddTopLevelYamlMetadata(string text, Dictionary<string, string> metadata)
        {
            if (metadata == null || string.IsNullOrWhiteSpace(text)) return;
            HashSet<string> allowed = new HashSet<string>(new[] { "id", "title", "help_title", "audience", "module", "status",
                "intent", "priority", "roles", "show_in_help", "use_for_ai", "ui_area", "section_id", "parent_id",
                "nav_order", "content_kind", "topic", "canonical_id", "aliases" }, StringComparer.OrdinalIgnoreCase);
            string[] lines = (text ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (string rawLine in lines)
            {
                // Strips a leading byte-order mark so the first key is still recognized.
                string line = (rawLine ?? string.Empty).TrimStart('\uFEFF');
                if (line.Length == 0 || char.IsWhiteSpace(line[0]) || line[0] == '#') continue;
                int separator = line.IndexOf(':');
                if (separator <= 0) continue;
                string key = line.Substring(0, separator).Trim();
                if (!allowed.Contains(key) || metadata.ContainsKey(key)) continue;
                string value = line.Substring(separator + 1).Trim();
                if (value.Length == 0 || value == "|" || value == ">" || value == "|-" || value == ">-") continue;
                int comment = value.IndexOf(" #", StringComparison.Ordinal);
                if (comment >= 0) value = value.Substring(0, comment).TrimEnd();
                value = value.Trim().Trim('"', '\'');
                if (value.Length > 0) metadata[key] = value;
            }
        }

        /// <summary>
        /// Front matter is recognized only when the text starts with '---'; otherwise the text is
        /// returned unchanged with empty metadata. Each 'key: value' line is split at its first
        /// colon, so 'title: A: B' gives 'A: B'. Lines without a colon, such as list items, are
        /// ignored, and a repeated key keeps its last value. Keys ignore case, and the returned
        /// body has leading whitespace removed.
        /// </summary>
        private static string RemoveFrontMatter(string text, out Dictionary<string, string> metadata)
        {
            metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text) || !text.StartsWith("---", StringComparison.Ordinal)) return text ?? string.Empty;
            // Требуем закрывающую границу, а не просто `^---`.
            Match m = Regex.Match(text, @"^---\s*\r?\n(.*?)\r?\n---\s*(?:\r?\n|$)(.*)$", RegexOptions.Singleline);
            if (!m.Success) return text;
            foreach (string line in m.Groups[1].Value.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                int index = line.IndexOf(':');
                if (index <= 0) continue;
                string key = line.Substring(0, index).Trim();
                string value = line.Substring(index + 1).Trim().Trim('"', '\'');
                metadata[key] = value;
            }
            return m.Groups[2].Value.TrimStart();
        }

        private static string GetFrontMatterValue(Dictionary<string, string> metadata, string key)
        {
            string value;
            return metadata != null && metadata.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Title priority: help_title, then title, then the first '# ' heading of the body, then
        /// the humanized file stem.
        /// </summary>
        private static string ResolveDocumentTitle(Dictionary<string, string> frontMatter, string content, string filePath)
        {
            string title = GetFrontMatterValue(frontMatter, "help_title");
            if (string.IsNullOrWhiteSpace(title)) title = GetFrontMatterValue(frontMatter, "title");
            if (string.IsNullOrWhiteSpace(title)) title = GetFirstMarkdownHeading(content);
            if (!string.IsNullOrWhiteSpace(title)) return title.Trim();

            string stem = Path.GetFileNameWithoutExtension(filePath) ?? string.Empty;
            return HumanizeTechnicalName(stem);
        }

        /// <summary>
        /// Lines are trimmed first, so an indented '# x' counts, while '## x' does not because it
        /// does not start with '# '.
        /// </summary>
        private static string GetFirstMarkdownHeading(string content)
        {
            foreach (string line in (content ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("# ", StringComparison.Ordinal)) return trimmed.Substring(2).Trim();
            }
            return null;
        }

        /// <summary>
        /// Accepts only human, ai and human_ai after lower-casing; blank or unknown values fall
        /// back to the default. Example: 'AI' gives 'ai', and 'everyone' gives the default.
        /// </summary>
        private static string NormalizeAudience(string value, string defaultValue)
        {
            string actual = string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim().ToLowerInvariant();
            return actual == "human" || actual == "ai" || actual == "human_ai" ? actual : defaultValue;
        }

        /// <summary>
        /// Returns true only for a recognized value, and the caller then keeps its current setting
        /// for anything else. True, yes, да and 1 mean true; false, no, нет and 0 mean false, all
        /// ignoring case.
        /// </summary>
        private static bool TryParseFrontMatterBoolean(Dictionary<string, string> metadata, string key, out bool value)
        {
            value = false;
            string raw = GetFrontMatterValue(metadata, key);
            if (string.IsNullOrWhiteSpace(raw)) return false;
            raw = raw.Trim();
            if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "да", StringComparison.OrdinalIgnoreCase)
                || raw == "1")
            {
                value = true;
                return true;
            }
            if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "no", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "нет", StringComparison.OrdinalIgnoreCase)
                || raw == "0")
            {
                value = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Example: a nav_order of '10' gives 10, while 'ten' or a missing key gives defaultValue.
        /// </summary>
        private static int GetFrontMatterInt(Dictionary<string, string> metadata, string key, int defaultValue)
        {
            string raw = GetFrontMatterValue(metadata, key);
            int value;
            return !string.IsNullOrWhiteSpace(raw) && int.TryParse(raw, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Runs last in BuildChunkMetadata, so front matter overrides path rules and text detection
        /// for show_in_help, use_for_ai, roles, priority, ui_area and intent. Object type,
        /// operation code and tags cannot be set this way, and a priority that does not parse as an
        /// integer is ignored.
        /// </summary>
        private static void ApplyFrontMatterChunkMetadata(ChunkMetadata metadata, Dictionary<string, string> frontMatter)
        {
            if (metadata == null || frontMatter == null) return;

            bool boolValue;
            if (TryParseFrontMatterBoolean(frontMatter, "show_in_help", out boolValue))
                metadata.ShowInHelp = boolValue ? 1 : 0;
            if (TryParseFrontMatterBoolean(frontMatter, "use_for_ai", out boolValue))
                metadata.UseForAi = boolValue ? 1 : 0;

            int priority;
            string raw;
            if (frontMatter.TryGetValue("roles", out raw) && !string.IsNullOrWhiteSpace(raw))
                metadata.Roles = raw.Trim();
            if (frontMatter.TryGetValue("priority", out raw) && int.TryParse(raw, out priority))
                metadata.Priority = priority;
            if (frontMatter.TryGetValue("ui_area", out raw) && !string.IsNullOrWhiteSpace(raw))
                metadata.UiArea = raw.Trim();
            if (frontMatter.TryGetValue("intent", out raw) && !string.IsNullOrWhiteSpace(raw))
                metadata.Intent = raw.Trim();
        }

        /// <summary>
        /// Example: 'load-dictionary_values' becomes 'Load dictionary values'. Blank input, or
        /// input made only of separators, gives the fixed section label.
        /// </summary>
        private static string HumanizeTechnicalName(string value)
        {
            // Техническое имя файла показывается человекочитаемо:
            // подчеркивания и дефисы заменяются пробелами.
            if (string.IsNullOrWhiteSpace(value)) return "Раздел справки";
            string normalized = value.Replace('_', ' ').Replace('-', ' ').Trim();
            return normalized.Length == 0 ? "Раздел справки" : char.ToUpper(normalized[0]) + normalized.Substring(1);
        }

        /// <summary>
        /// Computes each chunk's metadata in layers, each of which can override the one before:
        /// defaults, path rules in the order written, text detection for files outside terms/ and
        /// help/, and finally front matter. Example: ai/getting_started.yaml first gets the ai/
        /// rule (hidden from help, Modeller and SuperUser, priority 40), then its own rule sets
        /// roles to All and priority 0; FillSemanticMetadata can still replace the roles.
        /// </summary>
        private static ChunkMetadata BuildChunkMetadata(string relativePath, string heading, string headingPath,
            string content, string audience, string status, string sourceId, Dictionary<string, string> frontMatter)
        {
            // Text detection works on the heading plus the content, lower-cased with the invariant
            // culture.
            string text = ((heading ?? string.Empty) + "\n" + (content ?? string.Empty)).ToLowerInvariant();
            // Defaults: tags join the top folder, topic, aliases, canonical id and heading path
            // with spaces; source_ref is the source id, or the status when there is none; a chunk
            // is shown in help only for human audiences; every chunk is used for AI; priority is
            // 100, and lower values sort earlier. Example tags for help/x.md with topic 'model'
            // under '# Intro': 'help model Intro'.
            ChunkMetadata metadata = new ChunkMetadata
            {
                Tags = string.Join(" ", new[] { relativePath.Split('/')[0], GetFrontMatterValue(frontMatter, "topic"),
                    GetFrontMatterValue(frontMatter, "aliases"), GetFrontMatterValue(frontMatter, "canonical_id"), headingPath }
                    .Where(value => !string.IsNullOrWhiteSpace(value))),
                SourceRef = string.IsNullOrWhiteSpace(sourceId) ? status : sourceId,
                Roles = "All",
                ShowInHelp = string.Equals(audience, "human", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(audience, "human_ai", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
                UseForAi = 1,
                Priority = 100
            };

            // Служебные материалы проекта не показываются в справке
            // и получают низкий приоритет.
            if (relativePath.StartsWith("sources/", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(relativePath, "README.md", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(relativePath, "docs/knowledge_base_design.md", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(relativePath, "docs/operation_ai_description_standard.md", StringComparison.OrdinalIgnoreCase))
            {
                metadata.ShowInHelp = 0;
                metadata.Priority = 900;
            }
            // Everything under ai/ and actions/, including ai/contracts/long_tasks/, is hidden
            // from help and limited to Modeller and SuperUser; the more specific rules below can
            // widen this again.
            if (relativePath.StartsWith("ai/", StringComparison.OrdinalIgnoreCase) ||
                relativePath.StartsWith("actions/", StringComparison.OrdinalIgnoreCase))
            {
                metadata.ShowInHelp = 0;
                metadata.Roles = "Modeller,SuperUser";
                metadata.Priority = 40;
            }
            if (string.Equals(relativePath, "help/01_overview.md", StringComparison.OrdinalIgnoreCase))
            {
                metadata.ObjectType = "Model";
                metadata.Intent = "overview_model_complex";
                metadata.Roles = "All";
                metadata.Priority = 1;
            }
            if (string.Equals(relativePath, "ai/overview_model_complex.yaml", StringComparison.OrdinalIgnoreCase))
            {
                metadata.ObjectType = "Model";
                metadata.Intent = "overview_model_complex";
                metadata.Roles = "All";
                metadata.Priority = 2;
            }
            if (string.Equals(relativePath, "ai/getting_started.yaml", StringComparison.OrdinalIgnoreCase))
            {
                metadata.ObjectType = "Model/Repository/Navigator";
                metadata.Intent = "getting_started";
                metadata.Roles = "All";
                metadata.Priority = 0;
            }
            if (string.Equals(relativePath, "docs/overview_model_complex.md", StringComparison.OrdinalIgnoreCase))
            {
                metadata.ObjectType = "Model";
                metadata.Intent = "overview_model_complex";
                metadata.Roles = "All";
                metadata.Priority = 4;
            }
            // Long-task contract files get their intent from a fixed file-name table. A file not
            // in the table gets a null intent, which lets text detection assign one later.
            // Priority is 0 for the global-rules and final-validation files and 1 for every other
            // file in this folder.
            if (relativePath.StartsWith("ai/contracts/long_tasks/", StringComparison.OrdinalIgnoreCase))
            {
                Dictionary<string, string> longTaskIntents =
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "global_rules.yaml", "long_task_global_rules" },
                    { "00_two_level_synthesis.yaml", "long_task_two_level_synthesis" },
                    { "01_scope.yaml", "long_task_scope_stage" },
                    { "02_general_parameters.yaml", "long_task_general_parameters_stage" },
                    { "03_time_periods.yaml", "long_task_time_periods_stage" },
                    { "03_dictionaries.yaml", "long_task_dictionaries_stage" },
                    { "04_workbooks_sheets.yaml", "long_task_workbooks_sheets_stage" },
                    { "05_area_structure.yaml", "long_task_area_structure_stage" },
                    { "06_area_formulas.yaml", "long_task_area_formulas_stage" },
                    { "07a_data_population.yaml", "long_task_data_population_stage" },
                    { "07_area_formatting_preview.yaml", "long_task_area_formatting_preview_stage" },
                    { "08_jobs.yaml", "long_task_jobs_stage" },
                    { "09_reports.yaml", "long_task_reports_stage" },
                    { "10_final_validation.yaml", "long_task_final_validation_stage" },
                    { "state_summary.yaml", "long_task_state_summary" }
                };
                string fileName = Path.GetFileName(relativePath);
                metadata.ObjectType = "LongTaskOrchestration";
                string longTaskIntent;
                metadata.Intent = longTaskIntents.TryGetValue(fileName, out longTaskIntent)
                    ? longTaskIntent : null;
                metadata.Roles = "Modeller,SuperUser";
                metadata.Priority = string.Equals(fileName, "global_rules.yaml", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fileName, "10_final_validation.yaml", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
            }
            if (string.Equals(relativePath, "docs/ai_long_running_requests.md", StringComparison.OrdinalIgnoreCase))
            {
                metadata.ObjectType = "LongTaskOrchestration";
                metadata.Intent = "long_task_runtime_design";
                metadata.Roles = "Modeller,SuperUser";
                metadata.Priority = 20;
            }
            if (string.Equals(relativePath, "ai/create_dictionary.yaml", StringComparison.OrdinalIgnoreCase))
            {
                metadata.ObjectType = "UserDictionary";
                metadata.Intent = "create_dictionary";
                metadata.OperationCode = "GnCreate_8,GnEditDescription_8,GnCreate_15,GnEditDescription_15,GnEditProperties_15";
                metadata.Roles = "Modeller";
                metadata.Priority = 3;
            }
            if (string.Equals(relativePath, "ai/create_dictionary_from_table.yaml", StringComparison.OrdinalIgnoreCase))
            {
                metadata.ObjectType = "UserDictionary";
                metadata.Intent = "create_dictionary_from_table";
                metadata.OperationCode = "GnCreate_8,GnEditDescription_8,GnCreate_15,GnEditDescription_15,GnEditProperties_15,GnEditValues_8";
                metadata.Roles = "Modeller";
                metadata.Priority = 4;
            }
            if (string.Equals(relativePath, "ai/create_saved_selection.yaml", StringComparison.OrdinalIgnoreCase))
            {
                metadata.ObjectType = "UserDictionary/SystemDictionary";
                metadata.Intent = "create_saved_selection";
                metadata.OperationCode = "GnAddSavedSelection_8,GnEditSavedSelection_8";
                metadata.Roles = "Modeller";
                metadata.Priority = 1;
            }
            if (string.Equals(relativePath, "ai/edit_dictionary_values.yaml", StringComparison.OrdinalIgnoreCase))
            {
                metadata.ObjectType = "UserDictionary";
                metadata.Intent = "edit_dictionary_values";
                metadata.OperationCode = "GnEditValues_8";
                metadata.Roles = "Modeller";
                metadata.Priority = 2;
            }
            if (string.Equals(relativePath, "ai/load_dictionary_values_development.yaml", StringComparison.OrdinalIgnoreCase))
            {
                metadata.ObjectType = "UserDictionary";
                metadata.Intent = "load_dictionary_values_development";
                metadata.OperationCode = "GnLoadValues_8";
                metadata.Roles = "Modeller";
                metadata.UiArea = "DevelopmentTabPage";
                metadata.Priority = 1;
            }
            if (string.Equals(relativePath, "ai/load_dictionary_values_admin.yaml", StringComparison.OrdinalIgnoreCase))
            {
                metadata.ObjectType = "UserDictionary";
                metadata.Intent = "load_dictionary_values_admin";
                metadata.OperationCode = "ADMIN_DICTIONARY_VALUES_LOAD_SAVE";
                metadata.Roles = "Modeller,SuperUser";
                metadata.UiArea = "ManagmentTabPage";
                metadata.Priority = 1;
            }
            if (string.Equals(relativePath, "ai/configure_report.yaml", StringComparison.OrdinalIgnoreCase))
            {
                metadata.ObjectType = "Report";
                metadata.Intent = "configure_report";
                metadata.OperationCode = "GnConfigureReport_27";
                metadata.Roles = "Modeller";
                metadata.Priority = 2;
            }
            if (string.Equals(relativePath, "docs/modeling_order.md", StringComparison.OrdinalIgnoreCase))
            {
                metadata.Roles = "Modeller,SuperUser";
                metadata.Priority = 5;
            }

            if (relativePath.StartsWith("terms/", StringComparison.OrdinalIgnoreCase))
            {
                // Термины не показываются в дереве справки и имеют пониженный приоритет.
                metadata.ShowInHelp = 0;
                metadata.Roles = "All";
                metadata.Priority = 70;
            }
            if (string.Equals(relativePath, "docs/user_scenarios.md", StringComparison.OrdinalIgnoreCase))
            {
                metadata.Roles = "Modeller,SuperUser";
                metadata.Priority = 10;
            }
            // Для терминов и пользовательской справки семантические
            // метаданные по тексту не вычисляются.
            if (!relativePath.StartsWith("terms/", StringComparison.OrdinalIgnoreCase) &&
                !relativePath.StartsWith("help/", StringComparison.OrdinalIgnoreCase))
                FillSemanticMetadata(metadata, text);
            ApplyFrontMatterChunkMetadata(metadata, frontMatter);

            return metadata;
        }

        /// <summary>
        /// Guesses object type, UI area, roles, intent and operation code from the lower-cased
        /// text. Object type is set only while it is empty, and the first matching check wins, in
        /// this order: dictionary, area, table data, report, formula. UI area and roles are
        /// overwritten by each matching block, so the last match wins; text containing both
        /// 'несохран' and 'файл' ends with ManagmentTabPage. Intents are set only while none
        /// exists, so the first matching helper decides.
        /// </summary>
        private static void FillSemanticMetadata(ChunkMetadata metadata, string text)
        {
            if (string.IsNullOrWhiteSpace(metadata.ObjectType) &&
                (text.IndexOf("справочник", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 text.IndexOf("dictionary", StringComparison.OrdinalIgnoreCase) >= 0))
                metadata.ObjectType = "UserDictionary";

            if (string.IsNullOrWhiteSpace(metadata.ObjectType) &&
                (text.IndexOf("область данных", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 text.IndexOf("area", StringComparison.OrdinalIgnoreCase) >= 0))
                metadata.ObjectType = "Area";

            if (string.IsNullOrWhiteSpace(metadata.ObjectType) &&
                (text.IndexOf("табличные данные", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 text.IndexOf("tabledata", StringComparison.OrdinalIgnoreCase) >= 0))
                metadata.ObjectType = "TableData";

            if (string.IsNullOrWhiteSpace(metadata.ObjectType) &&
                (text.IndexOf("отчет", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 text.IndexOf("отчёт", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 text.IndexOf("report", StringComparison.OrdinalIgnoreCase) >= 0))
                metadata.ObjectType = "Report";

            if (string.IsNullOrWhiteSpace(metadata.ObjectType) &&
                (text.IndexOf("формул", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 text.IndexOf("formula", StringComparison.OrdinalIgnoreCase) >= 0))
                metadata.ObjectType = "Area/TableData";

            // These three blocks overwrite roles and UI area even when a path rule set them
            // earlier.
            if (text.IndexOf("верси", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                metadata.UiArea = "ManagmentTabPage";
                metadata.Roles = "Modeller,SuperUser";
            }

            if (text.IndexOf("разработка модели", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("несохран", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                metadata.UiArea = "DevelopmentTabPage";
                metadata.Roles = "Modeller";
            }

            if (text.IndexOf("управление моделью", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("файл", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                metadata.UiArea = "ManagmentTabPage";
                metadata.Roles = "Modeller,SuperUser";
            }

            // The dictionary-specific detectors run before the generic markers, so text about
            // adding rows to a dictionary gets edit_dictionary_values before any other intent can
            // be chosen.
            SetDictionaryValuesIntent(metadata, text);
            SetDictionaryCreationIntent(metadata, text);
            SetIntentIfContains(metadata, text, "редактировать значения справочника",
                "edit_dictionary_values", "GnEditValues_8");
            SetIntentIfContains(metadata, text, "настроить отчет",
                "configure_report", "GnConfigureReport_27");
            SetIntentIfContains(metadata, text, "настроить отчёт",
                "configure_report", "GnConfigureReport_27");
            SetIntentIfContains(metadata, text, "настройка отчета",
                "configure_report", "GnConfigureReport_27");
            SetIntentIfContains(metadata, text, "настройка отчёта",
                "configure_report", "GnConfigureReport_27");
            // «Определить отбор» - параметрическая операция: точный код зависит
            // от конкретного objectType, поэтому универсальный алгоритм
            // показывает <gnTypeCode>, а не один жестко выбранный объект.
            SetIntentIfContains(metadata, text, "настроить отбор", "define_selection",
                "GnDefineSelection_<gnTypeCode>");
            SetIntentIfContains(metadata, text, "сохранить изменения объекта",
                "save_developer_changes", null);
            SetIntentIfContains(metadata, text, "отменить несохраненную операцию",
                "undo_operation", null);
            SetIntentIfContains(metadata, text, "создать файлы",
                "create_files", "ADMIN_FILE_CREATE");
            SetIntentIfContains(metadata, text, "синхронизировать описание модели",
                "sync_files", "ADMIN_FILE_SYNC");
            SetIntentIfContains(metadata, text, "синхронизацию",
                "sync_files", "ADMIN_FILE_SYNC");
            SetIntentIfContains(metadata, text, "открыть табличные данные",
                "open_table_data", "ADMIN_TABLE_DATA_OPEN");
            SetIntentIfContains(metadata, text, "сохранить табличные данные",
                "save_table_data", "ADMIN_TABLE_DATA_SAVE");
        }

        /// <summary>
        /// Chooses edit_dictionary_values when the text names a dictionary-like target together
        /// with an adding verb stem, or names dictionary elements or values directly. Example:
        /// 'добавить строку в справочник' matches 'в справочник' and 'добав'. It also forces
        /// ObjectType to UserDictionary, replacing any type detected earlier.
        /// </summary>
        private static void SetDictionaryValuesIntent(ChunkMetadata metadata, string text)
        {
            if (!string.IsNullOrWhiteSpace(metadata.Intent)) return;

            bool explicitRows = ContainsAny(text,
                "в справочник", "в классификатор", "в каталог", "в список значений") &&
                ContainsAny(text, "добав", "внес", "запис", "создать элемент", "создай элемент");
            bool explicitGenericRows = ContainsAny(text,
                "элемент справочника", "значение справочника", "строку справочника",
                "редактировать значения справочника");
            if (!explicitRows && !explicitGenericRows) return;

            metadata.ObjectType = "UserDictionary";
            metadata.Intent = "edit_dictionary_values";
            metadata.OperationCode = "GnEditValues_8";
        }

        /// <summary>
        /// Chooses dictionary creation when a creation verb stem and a dictionary-like noun stem
        /// both occur; a table-source marker switches to the from-table intent, whose operation
        /// list adds GnEditValues_8. Example: 'создать справочник из таблицы' gives
        /// create_dictionary_from_table. The stems are short, so common wording such as 'настроить'
        /// together with 'каталог' is enough.
        /// </summary>
        private static void SetDictionaryCreationIntent(ChunkMetadata metadata, string text)
        {
            if (!string.IsNullOrWhiteSpace(metadata.Intent)) return;

            bool createVerb = ContainsAny(text, "созда", "завед", "сформир", "сделать", "настроить") ||
                ContainsAny(text, "добавить справочник", "добавь справочник",
                    "добавить классификатор", "добавь классификатор");
            bool dictionaryObject = ContainsAny(text, "справоч", "классификатор",
                "список значен", "измерен", "каталог");
            if (!createVerb || !dictionaryObject) return;

            bool sourceTable = ContainsAny(text, "из таблиц", "колонк", "строк", "табличн",
                "загрузить значения", "массив values");
            metadata.Intent = sourceTable ? "create_dictionary_from_table" : "create_dictionary";
            metadata.OperationCode = sourceTable
                ? "GnCreate_8,GnEditDescription_8,GnCreate_15,GnEditDescription_15,GnEditProperties_15,GnEditValues_8"
                : "GnCreate_8,GnEditDescription_8,GnCreate_15,GnEditDescription_15,GnEditProperties_15";
        }

        /// <summary>
        /// True when any non-blank marker occurs in the text, ignoring case; null or blank text
        /// never matches.
        /// </summary>
        private static bool ContainsAny(string text, params string[] markers)
        {
            return !string.IsNullOrWhiteSpace(text) && markers != null &&
                markers.Any(marker => !string.IsNullOrWhiteSpace(marker) &&
                    text.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Sets intent and operation code together, the latter possibly null, only while no intent
        /// exists and only when the marker occurs.
        /// </summary>
        private static void SetIntentIfContains(ChunkMetadata metadata, string text, string marker, string intent, string operationCode)
        {
            if (!string.IsNullOrWhiteSpace(metadata.Intent)) return;
            if (text.IndexOf(marker, StringComparison.OrdinalIgnoreCase) < 0) return;

            metadata.Intent = intent;
            metadata.OperationCode = operationCode;
        }

        /// <summary>
        /// Inserts one kb_action row per catalog entry, with fixed preconditions and validation
        /// text. The class 'administrative' gives roles Modeller and SuperUser, a rollback text
        /// saying there is no undo, and a policy with pending_operations and rollback false; any
        /// other class gives role Modeller and both flags true. A catalog description is placed
        /// before the default steps. Two entries with the same code fail the rebuild on the primary
        /// key.
        /// </summary>
        private static void AddAction(Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction, string code,
            string title, string actionClass, string objectType, string sourceRef, string description)
        {
            bool administrative = string.Equals(actionClass, "administrative", StringComparison.OrdinalIgnoreCase);
            string roles = administrative ? "Modeller,SuperUser" : "Modeller";
            string defaultSteps = "1. Получить карточку базы знаний и живую JSON Schema из MShOperationRegistry. " +
                "2. Подготовить target и все обязательные JSON arguments. 3. Вызвать model_prepare_operation. " +
                "4. Любая явно запрошенная AI-операция выполняется сразу без форм и отдельного подтверждения; " +
                "административная операция отличается отсутствием pending-записи и Undo.";
            if (!string.IsNullOrWhiteSpace(description))
                defaultSteps = description + Environment.NewLine + defaultSteps;
            string rollback = administrative
                ? "Административная операция выполняется сразу без интерфейсов, не добавляется в список "
                  + "несохраненных операций и не имеет отката."
                : "Операция разработчика выполняется сразу, попадает в несохраненные и откатывается стандартным "
                  + "механизмом OperationManager.";
            ExecuteNonQuery(connection, transaction, @"INSERT INTO kb_action(id,operation_code,title,action_class,object_type,module,preconditions,steps,validation,rollback,source_ref,roles,ai_schema,execution_policy)
                VALUES(@id,@operation_code,@title,@action_class,@object_type,@module,@preconditions,@steps,@validation,@rollback,@source_ref,@roles,@ai_schema,@execution_policy)",
                new Dictionary<string, object>
                {
                    {"@id","action_" + SanitizeId(code)},{"@operation_code",code},{"@title",title},{"@action_class",actionClass},{"@object_type",objectType},
                    {"@module","Operations"},
                    {"@preconditions","Роль пользователя разрешает действие; репозиторий и целевой объект загружены."},
                    {"@steps",defaultSteps},
                    {"@validation","Перед запуском проверить роль, существование operationCode, привязку операции к target и обязательные параметры."},
                    {"@rollback",rollback},{"@source_ref",sourceRef},{"@roles",roles},
                    {"@ai_schema",null},
                    {"@execution_policy",BuildActionPolicyJson(administrative)}
                });
        }

        /// <summary>
        /// JSON built by hand, where only the two trailing booleans vary; a non-administrative
        /// action ends with "pending_operations":true,"rollback":true.
        /// </summary>
        private static string BuildActionPolicyJson(bool administrative)
        {
            return "{\"requires_confirmation\":false,\"uses_ui\":false,\"execution_source\":\"MShOperationManager.StartFromAi\",\"live_registry_required\":true,\"immediate\":true,\"pending_operations\":" + (administrative ? "false" : "true") + ",\"rollback\":" + (administrative ? "false" : "true") + "}";
        }

        /// <summary>
        /// A plain INSERT, so a duplicate document id aborts the rebuild instead of replacing an
        /// earlier file.
        /// </summary>
        private static void InsertDocument(Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction, string id, string path, string title,
            string audience, string module, string sectionId, string parentId, int navOrder,
            string contentKind, string topic, string canonicalId, string aliases, string sourceStatus,
            string sourceId, string contentHash, string updatedAt)
        {
            ExecuteNonQuery(connection, transaction, @"INSERT INTO kb_document(id,path,title,audience,module,section_id,parent_id,nav_order,content_kind,topic,canonical_id,aliases,source_status,source_id,content_hash,updated_at)
                VALUES(@id,@path,@title,@audience,@module,@section_id,@parent_id,@nav_order,@content_kind,@topic,@canonical_id,@aliases,@source_status,@source_id,@content_hash,@updated_at)",
                new Dictionary<string, object>
                {
                    {"@id",id},{"@path",path},{"@title",title},{"@audience",audience},{"@module",module},
                    {"@section_id",sectionId},{"@parent_id",parentId},{"@nav_order",navOrder},
                    {"@content_kind",contentKind},{"@topic",topic},{"@canonical_id",canonicalId},
                    {"@aliases",aliases},{"@source_status",sourceStatus},{"@source_id",sourceId},
                    {"@content_hash",contentHash},{"@updated_at",updatedAt}
                });
        }

        /// <summary>
        /// This insert also fires kb_chunk_ai, which adds the row to kb_chunk_fts.
        /// </summary>
        private static void InsertChunk(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction,
            string id, string documentId, int chunkOrder, string heading, string headingPath, string content, ChunkMetadata metadata)
        {
            ExecuteNonQuery(connection, transaction, @"INSERT INTO kb_chunk(id,document_id,chunk_order,heading,heading_path,content,tags,object_type,operation_code,source_ref,roles,ui_area,intent,show_in_help,use_for_ai,priority)
                VALUES(@id,@document_id,@chunk_order,@heading,@heading_path,@content,@tags,@object_type,@operation_code,@source_ref,@roles,@ui_area,@intent,@show_in_help,@use_for_ai,@priority)",
                new Dictionary<string, object>
                {
                    {"@id",id},{"@document_id",documentId},{"@chunk_order",chunkOrder},{"@heading",heading},{"@heading_path",headingPath},{"@content",content},
                    {"@tags",metadata.Tags},{"@object_type",metadata.ObjectType},{"@operation_code",metadata.OperationCode},{"@source_ref",metadata.SourceRef},
                    {"@roles",metadata.Roles},{"@ui_area",metadata.UiArea},{"@intent",metadata.Intent},
                    {"@show_in_help",metadata.ShowInHelp},{"@use_for_ai",metadata.UseForAi},{"@priority",metadata.Priority}
                });
        }

        /// <summary>
        /// INSERT OR REPLACE lets manifest rows overwrite built-in sources that have the same id;
        /// notes are always NULL.
        /// </summary>
        private static void InsertSource(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction,
            string id, string type, string title, string location, string status, int priority)
        {
            ExecuteNonQuery(connection, transaction, @"INSERT OR REPLACE INTO kb_source(id,source_type,title,location,status,priority,notes)
                VALUES(@id,@source_type,@title,@location,@status,@priority,NULL)",
                new Dictionary<string, object>
                {
                    {"@id",id},{"@source_type",type},{"@title",title},{"@location",location},{"@status",status},{"@priority",priority}
                });
        }

        /// <summary>
        /// Tags are replaced by name, while InsertRelation always adds a new row.
        /// </summary>
        private static void InsertTag(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction,
            string tag, string description)
        {
            ExecuteNonQuery(connection, transaction, @"INSERT OR REPLACE INTO kb_tag(tag,description) VALUES(@tag,@description)",
                new Dictionary<string, object> { { "@tag", tag }, { "@description", description } });
        }

        private static void InsertRelation(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction,
            string fromId, string relationType, string toId, string notes)
        {
            ExecuteNonQuery(connection, transaction, @"INSERT INTO kb_relation(from_id,relation_type,to_id,notes) VALUES(@from_id,@relation_type,@to_id,@notes)",
                new Dictionary<string, object> { { "@from_id", fromId }, { "@relation_type", relationType }, { "@to_id", toId }, { "@notes", notes } });
        }

        /// <summary>
        /// Inserts or replaces one meta key. A null value would be bound as NULL and violate the
        /// NOT NULL constraint on value, failing the rebuild.
        /// </summary>
        private static void SetMeta(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction,
            string key, string value)
        {
            ExecuteNonQuery(connection, transaction, @"INSERT OR REPLACE INTO kb_meta(key,value) VALUES(@key,@value)",
                new Dictionary<string, object> { { "@key", key }, { "@value", value } });
        }

        private static void ExecuteNonQuery(Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction, string sql)
        {
            ExecuteNonQuery(connection, transaction, sql, null);
        }

        /// <summary>
        /// Binds every command to the rebuild transaction and sends null parameter values as
        /// DBNull.Value, so optional fields are stored as SQL NULL.
        /// </summary>
        private static void ExecuteNonQuery(Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction, string sql, Dictionary<string, object> parameters)
        {
            using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                if (parameters != null)
                    foreach (KeyValuePair<string, object> parameter in parameters)
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Assigns the source status used in ranking (new_code first, project_rule second, anything
        /// else third) and the source id stored on documents and chunks. Exact paths are checked
        /// before folder prefixes, so help/section_getting_started.md takes the first branch, not
        /// the help/section_ one. Other files get 'generated' and no source id.
        /// </summary>
        private static void GetSourceMetadata(string relativePath, out string status, out string sourceId)
        {
            if (string.Equals(relativePath, "ai/getting_started.yaml", StringComparison.OrdinalIgnoreCase)
                || string.Equals(relativePath, "help/10_prepare_model_solution.md", StringComparison.OrdinalIgnoreCase)
                || string.Equals(relativePath, "help/11_navigator_aet.md", StringComparison.OrdinalIgnoreCase)
                || string.Equals(relativePath, "help/20_roles_and_modes.md", StringComparison.OrdinalIgnoreCase)
                || string.Equals(relativePath, "help/section_getting_started.md", StringComparison.OrdinalIgnoreCase))
            {
                // Вводные разделы «с чего начать» относятся к правилам проекта,
                // которые сортируются раньше остальных источников.
                status = "project_rule";
                sourceId = "user_getting_started_ai_routing_2026_07_30";
            }
            else if (string.Equals(relativePath, "docs/modelpanel2_new_interface.md", StringComparison.OrdinalIgnoreCase)
                || string.Equals(relativePath, "docs/operations_overview.md", StringComparison.OrdinalIgnoreCase))
            {
                status = "new_code";
                sourceId = "new_code_archive";
            }
            else if (relativePath.StartsWith("ai/", StringComparison.OrdinalIgnoreCase)
                || relativePath.StartsWith("actions/", StringComparison.OrdinalIgnoreCase))
            {
                status = "project_rule";
                sourceId = "project_rules";
            }
            else if (string.Equals(relativePath, "help/01_overview.md", StringComparison.OrdinalIgnoreCase)
                || string.Equals(relativePath, "docs/overview_model_complex.md", StringComparison.OrdinalIgnoreCase))
            {
                status = "project_rule";
                sourceId = "user_general_overview_2026_07_28";
            }
            else if (relativePath.StartsWith("help/section_", StringComparison.OrdinalIgnoreCase))
            {
                status = "project_rule";
                sourceId = "user_help_tree_parent_sections_2026_07_28";
            }
            else if (relativePath.StartsWith("help/", StringComparison.OrdinalIgnoreCase))
            {
                status = "project_rule";
                sourceId = "user_kb_reorganization_step346_2026_07_28";
            }
            else
            {
                status = "generated";
                sourceId = null;
            }
        }

        /// <summary>
        /// Builds a document id from the relative path: the last extension is removed, slashes and
        /// hyphens become underscores, and SanitizeId replaces any other character that is not a
        /// letter or digit. Example: 'ai/long-tasks/01.scope.yaml' gives 'ai_long_tasks_01_scope'.
        /// </summary>
        private static string MakeDocumentId(string relativePath)
        {
            string withoutExtension = relativePath;
            string extension = Path.GetExtension(withoutExtension);
            if (!string.IsNullOrEmpty(extension)) withoutExtension = withoutExtension.Substring(0, withoutExtension.Length - extension.Length);
            return SanitizeId(withoutExtension.Replace('/', '_').Replace('-', '_'));
        }

        /// <summary>
        /// Letters of any script, digits and underscores are kept and everything else becomes '_',
        /// so Cyrillic names stay readable; blank input gives 'item'.
        /// </summary>
        private static string SanitizeId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "item";
            StringBuilder builder = new StringBuilder();
            foreach (char ch in value)
            {
                if (char.IsLetterOrDigit(ch) || ch == '_') builder.Append(ch);
                else builder.Append('_');
            }
            return builder.ToString();
        }

        /// <summary>
        /// Uses Uri.MakeRelativeUri to get a path relative to the root with forward slashes, then
        /// unescapes it so spaces and non-ASCII names come back as written. The root must end with
        /// a separator; otherwise its last folder would be treated as a file name and appear at the
        /// start of the result.
        /// </summary>
        private static string GetRelativePath(string rootFolder, string filePath)
        {
            Uri rootUri = new Uri(AppendDirectorySeparatorChar(Path.GetFullPath(rootFolder)));
            Uri fileUri = new Uri(Path.GetFullPath(filePath));
            return Uri.UnescapeDataString(rootUri.MakeRelativeUri(fileUri).ToString());
        }

        private static string AppendDirectorySeparatorChar(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? path : path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters; null is hashed
        /// like an empty string.
        /// </summary>
        private static string GetSha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                StringBuilder sb = new StringBuilder();
                foreach (byte value in bytes) sb.Append(value.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Linear search over the result columns, ignoring case; -1 means the column is absent,
        /// which the Read* helpers treat like NULL.
        /// </summary>
        private static int GetOrdinal(Microsoft.Data.Sqlite.SqliteDataReader reader, string column)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), column, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Collects the messages of the exception and each inner exception, skipping blank and
        /// repeated ones. It joins them with a line break and a fixed prefix, so the outer message
        /// comes first and each inner cause follows on its own line.
        /// </summary>
        private static string GetExceptionDetails(Exception exception)
        {
            List<string> messages = new List<string>();
            Exception current = exception;
            while (current != null)
            {
                if (!string.IsNullOrWhiteSpace(current.Message) && !messages.Contains(current.Message))
                    messages.Add(current.Message);
                current = current.InnerException;
            }
            return string.Join(Environment.NewLine + "Внутренняя ошибка: ", messages);
        }

        /// <summary>
        /// One heading-delimited piece of a document, as produced by SplitChunks; Content is
        /// already trimmed and never empty.
        /// </summary>
        private sealed class ChunkPart
        {
            public string Heading { get; set; }
            public string HeadingPath { get; set; }
            public string Content { get; set; }
        }

        /// <summary>
        /// Metadata assembled for one chunk before InsertChunk. The flags are ints because they are
        /// stored in INTEGER 0/1 columns, and Priority sorts ascending, so smaller numbers come
        /// first.
        /// </summary>
        private sealed class ChunkMetadata
        {
            public string Tags { get; set; }
            public string ObjectType { get; set; }
            public string OperationCode { get; set; }
            public string SourceRef { get; set; }
            public string Roles { get; set; }
            public string UiArea { get; set; }
            public string Intent { get; set; }
            public int ShowInHelp { get; set; }
            public int UseForAi { get; set; }
            public int Priority { get; set; }
        }
    }
}
