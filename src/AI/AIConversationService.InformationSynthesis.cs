/*
 * Prepares the prompt messages for the information-answer and web-research steps, and keeps a
 * compact JSON list of objects created while execution manifests run. Knowledge chunks and
 * attached files are filtered and, when the client's token minimization is on, cut to character
 * budgets; explicit marker notes are left where text was dropped. The synthesis and web-research
 * builders both write the same resolved-context section: relation, last working object, history
 * query, then compact history. The JSON helpers restore earlier group results, fold new tool
 * results into the created-object list, and merge entries through a single upsert routine keyed by
 * object_id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElveBex.GeneralObjects;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        /// <summary>
        /// Keeps at most the first 8 chunks whose Content is not blank, skipping nulls. With token
        /// minimization off, these are returned unchanged. With it on,
        /// MaximumInformationKnowledgeCharacters is spent in order and new chunk objects are built,
        /// so the caller's chunks keep their Content. Example with a budget of 1000 and chunks of
        /// 600, 700 and 300 characters: the first is kept whole, leaving 400. The second is cut to
        /// 400 minus the suffix length and gets the suffix, and the budget drops to 0. The third
        /// becomes only the marker note.
        /// </summary>
        private List<AIKnowledgeBaseChunk> LimitInformationKnowledge(IEnumerable<AIKnowledgeBaseChunk> source)
        {
            var candidates = (source ?? Enumerable.Empty<AIKnowledgeBaseChunk>())
                .Where(chunk => chunk != null && !string.IsNullOrWhiteSpace(chunk.Content))
                .Take(8)
                .ToList();
            if (!client.TokenMinimizationEnabled) return candidates;
            var limited = new List<AIKnowledgeBaseChunk>();
            int budget = MaximumInformationKnowledgeCharacters;
            foreach (var chunk in candidates)
            {
                if (limited.Count >= 8 || chunk == null) break;
                var content = chunk.Content ?? string.Empty;
                string bounded;
                // Once the budget is spent, the content is replaced entirely by a note naming the
                // chunk_id. The model still sees that the chunk exists but gets none of its text.
                if (budget <= 0)
                {
                    bounded = "[Фрагмент не встроен из-за локального token budget: chunk_id=" + (chunk.ChunkId ?? string.Empty) + ". Отсутствующую часть не домысливать.]";
                }
                else if (content.Length > budget)
                {
                    string suffix = Environment.NewLine + "[Фрагмент сокращен из-за локального token budget: chunk_id=" + (chunk.ChunkId ?? string.Empty) + ". Отсутствующую часть не домысливать.]";
                    // removed holds the number of leading characters kept, so that the kept text
                    // plus the suffix fits the remaining budget. If the suffix alone is longer
                    // than the budget, only the suffix is kept.
                    int removed = Math.Max(0, budget - suffix.Length);
                    bounded = (removed <= 0 ? string.Empty : content.Substring(0, removed)) + suffix;
                    // The budget is set to 0 rather than reduced, so every later chunk takes the
                    // marker-only branch above.
                    budget = 0;
                }
                else
                {
                    bounded = content;
                    // Only whole chunks reduce the budget here. The truncation branch ends the
                    // budget outright.
                    budget -= bounded.Length;
                }
                limited.Add(new AIKnowledgeBaseChunk
                {
                    ChunkId = chunk.ChunkId,
                    DocumentId = chunk.DocumentId,
                    DocumentTitle = chunk.DocumentTitle,
                    Heading = chunk.Heading,
                    Content = bounded,
                    Tags = chunk.Tags,
                    SourceStatus = chunk.SourceStatus,
                    OperationCode = chunk.OperationCode,
                    Audience = chunk.Audience,
                    ObjectType = chunk.ObjectType,
                    SourceReference = chunk.SourceReference,
                    Roles = chunk.Roles,
                    UiArea = chunk.UiArea,
                    Intent = chunk.Intent,
                    ShowInHelp = chunk.ShowInHelp,
                    UseForAi = chunk.UseForAi,
                    Priority = chunk.Priority,
                    Score = chunk.Score
                });
            }
            return limited;
        }

        /// <summary>
        /// Builds one system message and one user message. The user message puts fixed prompt
        /// blocks between its sections in this order: question, resolved context, knowledge text,
        /// current state, internet material, attached files. Each section that is blank is replaced
        /// by its own fallback fragment, so the block that labels a section is always followed by
        /// some text.
        /// </summary>
        private List<AIMessage> BuildInformationSynthesisMessages(
            AIPanelHistoryEntry currentEntry,
            List<AIKnowledgeBaseChunk> knowledge,
            string currentStateMaterial,
            string internetMaterial,
            AIConversationRelationResult relation,
            AIConversationService.AIResolvedObjectContext lastWorkingObject,
            IList<AIPanelHistoryEntry> informationHistory)
        {
            var system = new StringBuilder();
            system.Append(AI_SystemPrompts.Get("S06_INFORMATION_SYNTHESIS_SYSTEM_BLOCK_01"));

            var user = new StringBuilder();
            user.AppendLine(AI_SystemPrompts.GetDynamic("S06_INFORMATION_SYNTHESIS_USER_FRAGMENT_01"));
            // A null entry or prompt gives an empty question line rather than failing.
            user.AppendLine(currentEntry?.Prompt ?? string.Empty);
            AppendResolvedInformationContext(user, relation, lastWorkingObject, informationHistory);
            user.Append(AI_SystemPrompts.GetDynamic("S06_INFORMATION_SYNTHESIS_USER_BLOCK_01"));
            string knowledgeText = BuildInformationKnowledgeSourceText(knowledge);
            user.AppendLine(string.IsNullOrWhiteSpace(knowledgeText) ? AI_SystemPrompts.GetDynamic("S06_INFORMATION_SYNTHESIS_USER_FRAGMENT_02") : knowledgeText);
            user.Append(AI_SystemPrompts.GetDynamic("S06_INFORMATION_SYNTHESIS_USER_BLOCK_02"));
            // The current-state and internet texts are trimmed. Knowledge and file text come
            // already trimmed from their builders.
            user.AppendLine(string.IsNullOrWhiteSpace(currentStateMaterial) ? AI_SystemPrompts.GetDynamic("S06_INFORMATION_SYNTHESIS_USER_FRAGMENT_03") : currentStateMaterial.Trim());
            user.Append(AI_SystemPrompts.GetDynamic("S06_INFORMATION_SYNTHESIS_USER_BLOCK_03"));
            user.AppendLine(string.IsNullOrWhiteSpace(internetMaterial) ? AI_SystemPrompts.GetDynamic("S06_INFORMATION_SYNTHESIS_USER_FRAGMENT_04") : internetMaterial.Trim());
            user.Append(AI_SystemPrompts.GetDynamic("S06_INFORMATION_SYNTHESIS_USER_BLOCK_04"));
            string materialText = BuildInformationSynthesisUserMaterial(currentEntry);
            user.AppendLine(string.IsNullOrWhiteSpace(materialText) ? AI_SystemPrompts.GetDynamic("S06_INFORMATION_SYNTHESIS_USER_FRAGMENT_05") : materialText);

            return new List<AIMessage>
            {
                new AIMessage { Role = "system", Content = system.ToString() },
                new AIMessage { Role = "user", Content = user.ToString() }
            };
        }

        /// <summary>
        /// Writes each attached material that is loaded as text and not blank as a "FILE name:"
        /// header followed by its content. Returns null when there is no materials list, and an
        /// empty string when none qualify. With token minimization on, all files share an
        /// 8000-character budget. Example: a 20-character header and 10000 characters of content
        /// give 8000 − 20 − 96 = 7884 kept characters plus the shortening note. The budget then
        /// drops by min(8000, 20 + 7884 + 96) = 8000 to 0, so every later file is skipped.
        /// </summary>
        private string BuildInformationSynthesisUserMaterial(AIPanelHistoryEntry entry)
        {
            if (entry?.AttachedMaterials == null) return null;
            var sb = new StringBuilder();
            // int.MaxValue marks "unlimited". The code below checks for it rather than
            // subtracting, so the budget arithmetic cannot overflow.
            int materialBudget = client.TokenMinimizationEnabled ? 8000 : int.MaxValue;
            foreach (var material in entry.AttachedMaterials.Where(item => item != null && item.IsTextLoaded && !string.IsNullOrWhiteSpace(item.Content)))
            {
                if (materialBudget <= 0) break;
                string content = material.Content ?? string.Empty;
                string prefix = "FILE " + (material.FileName ?? "material") + ":" + Environment.NewLine;
                // 96 characters are set aside for the shortening note, so a cut file's note is
                // counted in the budget whether or not it is written.
                int reservedSuffix = 96;
                int contentBudget = materialBudget == int.MaxValue
                    ? content.Length
                    : Math.Max(0, materialBudget - prefix.Length - reservedSuffix);
                int contentLength = Math.Min(content.Length, contentBudget);
                sb.Append(prefix);
                // When the remaining budget is smaller than the header plus reserve, contentLength
                // is 0. The header and the shortening note are still written.
                if (contentLength > 0) sb.Append(content.Substring(0, contentLength));
                if (contentLength < content.Length)
                    sb.Append(Environment.NewLine).Append("[Материал сокращен для финального synthesis; отсутствующую часть не домысливать.]");
                sb.AppendLine();
                sb.AppendLine();
                // Math.Min keeps the budget from going below zero. The reserved 96 characters are
                // charged even when the file fit whole.
                if (materialBudget != int.MaxValue) materialBudget -= Math.Min(materialBudget, prefix.Length + contentLength + reservedSuffix);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Lists each chunk with non-blank content under a "Документ:" line, using the title or
        /// else the document ID, an optional "Раздел:" heading line, and the content. Chunks are
        /// separated by a blank line. Returns null when there is nothing to list, so callers can
        /// use their fallback fragment.
        /// </summary>
        private static string BuildInformationKnowledgeSourceText(IEnumerable<AIKnowledgeBaseChunk> knowledge)
        {
            var snippets = (knowledge ?? Enumerable.Empty<AIKnowledgeBaseChunk>()).Where(chunk => chunk != null && !string.IsNullOrWhiteSpace(chunk.Content)).ToList();
            if (snippets.Count == 0) return null;
            var sb = new StringBuilder();
            foreach (var snippet in snippets)
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.AppendLine("Документ: " + (snippet.DocumentTitle ?? snippet.DocumentId ?? string.Empty));
                if (!string.IsNullOrWhiteSpace(snippet.Heading)) sb.AppendLine("Раздел: " + snippet.Heading);
                sb.AppendLine(snippet.Content);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Always writes the "resolved_context:" header, and "[none]" when no item applies, so the
        /// prompt layout does not change between turns. The compact history is appended after the
        /// items in every case where target is not null.
        /// </summary>
        private static void AppendResolvedInformationContext(
            StringBuilder target,
            AIConversationRelationResult relation,
            AIConversationService.AIResolvedObjectContext lastWorkingObject,
            IList<AIPanelHistoryEntry> informationHistory)
        {
            if (target == null) return;
            var items = new List<string>();
            // A relation of "new_request", compared case-insensitively, is left out. A relation
            // object whose Relation is null is written as "unclear".
            if (relation != null && !string.Equals(relation.Relation, "new_request", StringComparison.OrdinalIgnoreCase))
                items.Add("relation=" + (relation.Relation ?? "unclear"));
            // The last working object is written only when IsComplete is set, and then as three
            // lines: type, name and object_id.
            if (lastWorkingObject != null && lastWorkingObject.IsComplete)
            {
                items.Add("last_working_object.type=" + lastWorkingObject.ObjectType);
                items.Add("last_working_object.name=" + lastWorkingObject.ObjectName);
                items.Add("last_working_object.object_id=" + lastWorkingObject.ObjectId);
            }
            if (relation != null && !string.IsNullOrWhiteSpace(relation.HistoryQuery))
                items.Add("history_query=" + relation.HistoryQuery);
            target.AppendLine();
            target.AppendLine("resolved_context:");
            if (items.Count == 0)
                target.AppendLine("[none]");
            else
                foreach (var item in items) target.AppendLine(item);
            AppendCompactInformationHistory(target, informationHistory);
        }

        /// <summary>
        /// Builds the web-research request. The system prompt can be extended with the chunks of
        /// the knowledge-base document "ai_web_information_search", and the user message holds the
        /// question plus the same resolved context used for synthesis. If knowledgeBase is null, no
        /// contract is added and no error is raised.
        /// </summary>
        private List<AIMessage> BuildInformationWebResearchMessages(AIPanelHistoryEntry currentEntry, AIConversationRelationResult relation, AIConversationService.AIResolvedObjectContext lastWorkingObject, IList<AIPanelHistoryEntry> informationHistory)
        {
            var systemPrompt = new StringBuilder();
            systemPrompt.Append(AI_SystemPrompts.GetDynamic("S05_INFORMATION_WEB_SYSTEM_BLOCK_01"));
            var userSearchContract = knowledgeBase?.GetDocumentChunks("ai_web_information_search") ?? new List<AIKnowledgeBaseChunk>();
            string contractReadError = knowledgeBase?.LastError;
            // A non-blank LastError after the read stops the request with an
            // InvalidOperationException, so the search does not run with a contract that only
            // partly loaded.
            if (!string.IsNullOrWhiteSpace(contractReadError)) throw new InvalidOperationException("Ошибка чтения контракта интернет-поиска: " + contractReadError);
            if (userSearchContract.Count > 0)
            {
                // The contract block and the chunk texts are added only when the document returned
                // at least one chunk. Null or blank chunks are skipped.
                systemPrompt.Append(AI_SystemPrompts.GetDynamic("S05_INFORMATION_WEB_SYSTEM_BLOCK_02"));
                foreach (var chunk in userSearchContract)
                    if (chunk != null && !string.IsNullOrWhiteSpace(chunk.Content)) systemPrompt.AppendLine(chunk.Content);
            }

            var userPrompt = new StringBuilder();
            userPrompt.AppendLine(AI_SystemPrompts.GetDynamic("S05_INFORMATION_WEB_USER_FRAGMENT_01"));
            userPrompt.AppendLine(currentEntry?.Prompt ?? string.Empty);
            AppendResolvedInformationContext(userPrompt, relation, lastWorkingObject, informationHistory);

            return new List<AIMessage>
            {
                new AIMessage { Role = "system", Content = systemPrompt.ToString() },
                new AIMessage { Role = "user", Content = userPrompt.ToString() }
            };
        }

        /// <summary>
        /// Returns an empty list unless the route is a mutation and a classification is present.
        /// Otherwise it keeps explicit operations that need a name follow-up and have both an
        /// operation code and a target name. Each one becomes a contract linking the related create
        /// code to the description-edit code, the trimmed expected name and the formula identifier.
        /// </summary>
        private static List<AIExpectedObjectNameContract> BuildExpectedObjectNameContracts(bool mutationRoute, AIRequestClassification classification)
        {
            if (!mutationRoute || classification == null) return new List<AIExpectedObjectNameContract>();
            return (classification.ExplicitOperations ?? new List<AIExplicitOperationHint>())
                .Where(operation => operation != null && operation.IsRequiredNameFollowUp && !string.IsNullOrWhiteSpace(operation.OperationCode) && !string.IsNullOrWhiteSpace(operation.TargetName))
                .Select(operation => new AIExpectedObjectNameContract
                {
                    CreateOperationCode = operation.RelatedCreateOperationCode,
                    EditDescriptionOperationCode = operation.OperationCode,
                    ExpectedName = operation.TargetName.Trim(),
                    ExpectedFormulaIdent = operation.FormulaIdent
                })
                .ToList();
        }

        /// <summary>
        /// Runs a manifest through the common executor, passing null for its three further
        /// arguments.
        /// </summary>
        private Task<AIAdvancedChatResult> ExecuteDirectExecutionManifestAsync(AIPanelHistoryEntry entry, string planId, AIRequestClassification classification, AIExecutionManifest manifest, CancellationToken cancellationToken)
        {
            return ExecuteCommonExecutionManifestAsync(entry, planId, classification, manifest, null, null, null, cancellationToken);
        }

        /// <summary>
        /// Walks the groups in the given order and returns a deep copy of the
        /// created_objects_compact array of the last group that has one. For example, if groups A
        /// and B have arrays and C does not, B's array is returned. The copy lets later edits leave
        /// previousGroupResults untouched. Missing input gives an empty array.
        /// </summary>
        private static JArray RestoreCreatedObjectsCompact(JObject previousGroupResults, IEnumerable<AIExecutionGroupManifest> orderedGroups)
        {
            var restored = new JArray();
            if (previousGroupResults == null || orderedGroups == null) return restored;
            foreach (var group in orderedGroups.Where(item => item != null))
            {
                var groupResult = previousGroupResults[group.GroupId] as JObject;
                var compact = groupResult?["created_objects_compact"] as JArray;
                if (compact != null) restored = (JArray)compact.DeepClone();
            }
            return restored;
        }

        /// <summary>
        /// Collects the createdGnCode of every successful GnCreate_ result across all group
        /// results, without regard to case. Each group's successful_results_all array is used when
        /// present, and its results array otherwise.
        /// </summary>
        private static HashSet<string> RestoreCreatedGnObjectIds(JObject previousGroupResults)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (previousGroupResults == null) return ids;
            foreach (var groupResult in previousGroupResults.Properties().Select(property => property.Value as JObject).Where(value => value != null))
            {
                var toolResults = groupResult["successful_results_all"] as JArray ?? groupResult["results"] as JArray;
                if (toolResults == null) continue;
                foreach (var result in toolResults.OfType<JObject>().Where(value => value.Value<bool?>("success") == true && (value.Value<string>("operation_code") ?? string.Empty).StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase)))
                {
                    var output = result["output"] as JObject;
                    string createdId = output?.Value<string>("createdGnCode");
                    if (!string.IsNullOrWhiteSpace(createdId)) ids.Add(createdId);
                }
            }
            return ids;
        }

        /// <summary>
        /// Folds one execution result into the created-object list and ID set, which the caller
        /// owns and which are changed in place. Only results with success true are used. A create
        /// adds its ID and an entry with empty name and identifier fields. A description edit fills
        /// that entry only for IDs already in the set, so the create must come earlier in the same
        /// results or be restored beforehand. Area measures and saved selections add entries
        /// without replacing anything.
        /// </summary>
        private static void UpdateCreatedObjectsCompactFromCommonExecution(JArray createdObjectsCompact, HashSet<string> createdGnObjectIds, JObject executionResult)
        {
            if (createdObjectsCompact == null || createdGnObjectIds == null || executionResult == null) return;
            var results = executionResult["results"] as JArray;
            if (results == null) return;
            foreach (var result in results.OfType<JObject>().Where(value => value.Value<bool?>("success") == true))
            {
                string operationCode = result.Value<string>("operation_code") ?? string.Empty;
                var output = result["output"] as JObject;
                if (operationCode.StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase))
                {
                    string createdId = output?.Value<string>("createdGnCode");
                    if (!string.IsNullOrWhiteSpace(createdId))
                    {
                        createdGnObjectIds.Add(createdId);
                        UpsertCreatedObjectCompact(createdObjectsCompact, createdId, null, null, true);
                    }
                }
                else if (operationCode.StartsWith("GnEditDescription_", StringComparison.OrdinalIgnoreCase))
                {
                    // resolved_object_id is preferred, and the output's editedGnCode is used only
                    // when it is missing.
                    string editedId = result.Value<string>("resolved_object_id") ?? output?.Value<string>("editedGnCode");
                    if (!string.IsNullOrWhiteSpace(editedId) && createdGnObjectIds.Contains(editedId))
                    {
                        string name = output?.Value<string>("objectName");
                        string identifier = output?.Value<string>("objectIdentifier");
                        UpsertCreatedObjectCompact(createdObjectsCompact, editedId, name, identifier, true);
                    }
                }
                else if (string.Equals(operationCode, MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode(), StringComparison.OrdinalIgnoreCase))
                {
                    string objectId = result.Value<string>("resolved_object_id") ?? output?.Value<string>("editedGnCode");
                    var measures = output?["createdMeasures"] as JArray;
                    if (string.IsNullOrWhiteSpace(objectId) || measures == null) continue;
                    // One entry is added per measure under the same object ID. Entries are told
                    // apart by name and identifier, so identical measures are not listed twice.
                    foreach (var measure in measures.OfType<JObject>()) UpsertCreatedObjectCompact(createdObjectsCompact, objectId, measure.Value<string>("name"), measure.Value<string>("identifier"), false);
                }
                else if (string.Equals(operationCode, MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase))
                {
                    string objectId = result.Value<string>("resolved_object_id") ?? output?.Value<string>("editedGnCode");
                    var saved = output?["savedSelection"] as JObject;
                    string identifier = output?.Value<string>("selectionIdentificator");
                    string name = saved?.Value<string>("ObjName");
                    // When no selectionIdentificator is given, the saved selection's FormulaIdent
                    // is used, and then its ObjCode.
                    if (string.IsNullOrWhiteSpace(identifier) && saved != null) identifier = saved.Value<string>("FormulaIdent") ?? saved.Value<string>("ObjCode");
                    // objectId may be blank here. The upsert then returns without changing the
                    // list.
                    UpsertCreatedObjectCompact(createdObjectsCompact, objectId, name, identifier, false);
                }
            }
        }

        /// <summary>
        /// Finds or appends the entry for objectId, then overwrites its object_id, name and
        /// identifier with the trimmed values or with JSON null. In replace mode it first looks for
        /// an entry with that ID that still lacks a name or identifier. Only when none is found and
        /// a value is supplied does it take the first entry with that ID. Example: {X, null, null}
        /// updated with name "A" and identifier "a1" is filled in place. A later call with only
        /// name "B" finds no gap, takes that entry, and sets identifier back to null.
        /// </summary>
        private static void UpsertCreatedObjectCompact(JArray list, string objectId, string name, string identifier, bool replaceGnPlaceholder)
        {
            if (list == null || string.IsNullOrWhiteSpace(objectId)) return;
            string normalizedName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            string normalizedIdentifier = string.IsNullOrWhiteSpace(identifier) ? null : identifier.Trim();
            JObject existing = null;
            if (replaceGnPlaceholder)
            {
                existing = list.OfType<JObject>().FirstOrDefault(item => string.Equals(item.Value<string>("object_id"), objectId, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrWhiteSpace(item.Value<string>("name")) || string.IsNullOrWhiteSpace(item.Value<string>("identifier"))));
                // A call in replace mode with neither a name nor an identifier, and no gap to
                // fill, falls through to appending a new entry.
                if (existing == null && (normalizedName != null || normalizedIdentifier != null))
                    existing = list.OfType<JObject>().FirstOrDefault(item => string.Equals(item.Value<string>("object_id"), objectId, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // Outside replace mode an entry is reused only on an exact match: name compared
                // ordinally, ID and identifier compared without regard to case. Any other
                // combination is appended as a new entry.
                existing = list.OfType<JObject>().FirstOrDefault(item => string.Equals(item.Value<string>("object_id"), objectId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item.Value<string>("name") ?? string.Empty, normalizedName ?? string.Empty, StringComparison.Ordinal)
                    && string.Equals(item.Value<string>("identifier") ?? string.Empty, normalizedIdentifier ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            }
            if (existing == null)
            {
                existing = new JObject();
                list.Add(existing);
            }
            existing["object_id"] = objectId;
            // An explicit JSON null is written, so every entry always has all three properties.
            existing["name"] = normalizedName == null ? JValue.CreateNull() : (JToken)new JValue(normalizedName);
            existing["identifier"] = normalizedIdentifier == null ? JValue.CreateNull() : (JToken)new JValue(normalizedIdentifier);
        }
    }
}
