/*
 * Collects the knowledge-base chunks that one stage of a multi-stage task needs, by resolving
 * contracts declared in a JSON registry document. FindStageKnowledge picks root contract ids from
 * the stage id and calls ResolveRegisteredContracts for each root. That method parses the
 * registry, walks dependencies depth-first through ResolveRegisteredContractNode, filters
 * conditional edges with ContractConditionMatches, and loads the chunks of every resolved
 * contract's document. Flags from the ShouldUse... predicates feed those conditions. A missing
 * knowledge base, registry entry, contract document or chunk raises InvalidOperationException
 * instead of returning a partial list, and the final list is deduplicated by ChunkId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        #region Алгоритмы

        /// <summary>
        /// Returns the deduplicated chunks for one stage. Three stage ids (task_definition,
        /// design_structure, design_completion) use fixed root contracts. Every other stage
        /// resolves its own ContractIntent. Two extra additions follow: the expression contract for
        /// dynamic saved selections, and payroll example chunks for the scope stage.
        /// </summary>
        private List<AIKnowledgeBaseChunk> FindStageKnowledge(string prompt, AIHighLevelTaskState state, AIHighLevelTaskStageDefinition stage, string detectedIntent)
        {
            // Chunks from several roots accumulate here in resolution order and may repeat; the
            // final grouping removes the repeats.
            var knowledge = new List<AIKnowledgeBaseChunk>();
            // Checked before anything else, so a missing or unavailable knowledge base fails the
            // whole stage rather than yielding an empty list.
            if (knowledgeBase == null || !knowledgeBase.IsAvailable)
                throw new InvalidOperationException("Невозможно выполнить многоэтапный workflow без доступной базы знаний и обязательных контрактов.");

            // Every later step reads stage.StageId, so a null stage must stop here. ContractIntent
            // is required even for the three stage ids that never read it.
            if (stage == null || string.IsNullOrWhiteSpace(stage.ContractIntent))
                throw new InvalidOperationException("Для этапа не задан обязательный contract_intent.");

            // These five flags are computed for every stage but reach the resolver only in the
            // final else branch. The fixed branches pass false for all of them, so a conditional
            // dependency whose when-clause requires one of these flags to be true is never
            // followed there.
            bool shouldUseDesignSubcontract = ShouldUseDictionaryDesignSubcontract(state, stage);
            bool shouldUseWorkbookSheetContextSelection = ShouldUseWorkbookSheetContextSelectionContract(state, stage);
            bool dependentSheetSelectionRequired = ShouldUseDependentSheetSelectionContract(state, stage);
            bool areaAxisFilterRequired         = ShouldUseAreaAxisFilterContract(state, stage);
            bool hierarchyFormulaCalculationRequired = ShouldUseHierarchyFormulaCalculationContract(state, stage);
            // solutionDomain is matched against solution_domains in conditional dependencies.
            string solutionDomain = state?.SolutionDomain;

            // Falls back to the first contract profile when no domain is set. For example, a
            // SolutionDomain of null with ContractProfiles ["a", "b"] gives "a". An empty profile
            // list leaves null, and no solution_domains condition can match null.
            if (string.IsNullOrWhiteSpace(solutionDomain) && state?.ContractProfiles != null)
                solutionDomain = state.ContractProfiles.FirstOrDefault();

            // task_definition always loads these three roots, whatever the stage's ContractIntent
            // says.
            if (string.Equals(stage.StageId, "task_definition", StringComparison.OrdinalIgnoreCase))
            {
                knowledge.AddRange(ResolveRegisteredContracts(
                    "design_planned_objects_core", stage.StageId, detectedIntent, solutionDomain,
                    false, false, false, false, false));
                knowledge.AddRange(ResolveRegisteredContracts(
                    "workbook_sheet_architecture_reference", stage.StageId, detectedIntent, solutionDomain,
                    false, false, false, false, false));
                knowledge.AddRange(ResolveRegisteredContracts(
                    "planning_from_fact", stage.StageId, detectedIntent, solutionDomain,
                    false, false, false, false, false));
            }
            else if (string.Equals(stage.StageId, "design_structure", StringComparison.OrdinalIgnoreCase))
            {
                // A null RequiredStages list becomes an empty set; then no branch below adds
                // anything and only the later additions can fill the list. Matching ignores case.
                var requiredStages = new HashSet<string>(state?.RequiredStages ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                if (requiredStages.Contains("general_parameters"))
                    knowledge.AddRange(ResolveRegisteredContracts(
                        "design_general_parameters", stage.StageId, detectedIntent, solutionDomain,
                        false, false, false, false, false));
                // Either of the two required stages is enough to pull in the shared
                // dictionaries-and-selections contract.
                if (requiredStages.Contains("dictionaries") || requiredStages.Contains("saved_selections"))
                    knowledge.AddRange(ResolveRegisteredContracts(
                        "design_dictionaries_selections", stage.StageId, detectedIntent, solutionDomain,
                        false, false, false, false, false));
                // As above, one root covers both model_structure and area_layout.
                if (requiredStages.Contains("model_structure") || requiredStages.Contains("area_layout"))
                    knowledge.AddRange(ResolveRegisteredContracts(
                        "design_model_structure_layout", stage.StageId, detectedIntent, solutionDomain,
                        false, false, false, false, false));
            }
            else if (string.Equals(stage.StageId, "design_completion", StringComparison.OrdinalIgnoreCase))
            {
                // Several flags here can pull the same root more than once. For example,
                // selection_materialization together with dictionary_completion resolves
                // design_dictionaries_selections twice; the duplicate chunks are dropped by the
                // final grouping.
                var requiredStages = new HashSet<string>(state?.RequiredStages ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                if (requiredStages.Contains("selection_materialization"))
                {
                    knowledge.AddRange(ResolveRegisteredContracts(
                        "design_general_parameters", stage.StageId, detectedIntent, solutionDomain,
                        false, false, false, false, false));
                    knowledge.AddRange(ResolveRegisteredContracts(
                        "design_dictionaries_selections", stage.StageId, detectedIntent, solutionDomain,
                        false, false, false, false, false));
                    knowledge.AddRange(ResolveRegisteredContracts(
                        "temporal_saved_selection_semantics", stage.StageId, detectedIntent, solutionDomain,
                        false, false, false, false, false));
                }
                // This root is resolved without the dictionary design flag, even when a
                // subcontract asks for synthesis.
                if (requiredStages.Contains("dictionary_completion"))
                    knowledge.AddRange(ResolveRegisteredContracts(
                        "design_dictionaries_selections", stage.StageId, detectedIntent, solutionDomain,
                        false, false, false, false, false));
                // Area layout completion needs both the layout contract and the workbook and sheet
                // architecture reference.
                if (requiredStages.Contains("area_layout_completion"))
                {
                    knowledge.AddRange(ResolveRegisteredContracts(
                        "design_model_structure_layout", stage.StageId, detectedIntent, solutionDomain,
                        false, false, false, false, false));
                    knowledge.AddRange(ResolveRegisteredContracts(
                        "workbook_sheet_architecture_reference", stage.StageId, detectedIntent, solutionDomain,
                        false, false, false, false, false));
                }
                // Each remaining completion stage maps to exactly one design contract.
                if (requiredStages.Contains("formula_completion"))
                    knowledge.AddRange(ResolveRegisteredContracts(
                        "design_formulas", stage.StageId, detectedIntent, solutionDomain,
                        false, false, false, false, false));
                if (requiredStages.Contains("table_data_completion"))
                    knowledge.AddRange(ResolveRegisteredContracts(
                        "design_table_data", stage.StageId, detectedIntent, solutionDomain,
                        false, false, false, false, false));
                if (requiredStages.Contains("jobs_exchange_completion"))
                    knowledge.AddRange(ResolveRegisteredContracts(
                        "design_jobs_exchange", stage.StageId, detectedIntent, solutionDomain,
                        false, false, false, false, false));
                if (requiredStages.Contains("reports_completion"))
                    knowledge.AddRange(ResolveRegisteredContracts(
                        "design_reports", stage.StageId, detectedIntent, solutionDomain,
                        false, false, false, false, false));
            }
            else
            {
                // The only path that passes the real flags, so conditional dependencies keyed on
                // them take effect only for stages that resolve their own ContractIntent.
                knowledge.AddRange(ResolveRegisteredContracts(
                    stage.ContractIntent,
                    stage.StageId,
                    detectedIntent,
                    solutionDomain,
                    shouldUseDesignSubcontract,
                    shouldUseWorkbookSheetContextSelection,
                    dependentSheetSelectionRequired,
                    areaAxisFilterRequired,
                    hierarchyFormulaCalculationRequired));
            }

            // Для динамических сохранённых выборок этап глобальных параметров дополнительно получает контракт выражений.
            if (string.Equals(stage.StageId, "execution_globals_selections", StringComparison.OrdinalIgnoreCase) &&
                state?.ExecutionPlan != null &&
                (state.ExecutionPlan.PlannedObjects ?? new List<AIHighLevelTaskPlannedObject>()).Any(item =>
                    item != null &&
                    string.Equals(AIScopeObjectTypeCatalog.NormalizeKnownType(item.ObjectType), "SavedSelection", StringComparison.OrdinalIgnoreCase) &&
                    item.DesignDetails != null &&
                    (item.DesignDetails.Value<bool?>("dynamic") == true || !string.IsNullOrWhiteSpace(item.DesignDetails.Value<string>("semantic_range")))))
            {
                // One qualifying planned object is enough. A non-blank semantic_range counts even
                // when dynamic is absent or false, and objects with null DesignDetails are
                // ignored.
                knowledge.AddRange(ResolveRegisteredContracts(
                    "expression_contract", stage.StageId, detectedIntent, solutionDomain,
                    false, false, false, false, false));
            }

            // This addition comes from a ranked search, not the registry, so it adds nothing, and
            // does not fail, when no chunk matches.
            if (string.Equals(stage.StageId, "scope", StringComparison.OrdinalIgnoreCase) &&
                IsExplicitPayrollOperationsExampleRequest(prompt))
            {
                // Adds at most four search hits for this intent, skipping any ChunkId already in
                // the list.
                AddKnowledgeByIntent(prompt, "create_payroll_budget_example", knowledge, 4);
            }

            // Keeps the first chunk for each ChunkId, ignoring case, so insertion order decides
            // which copy survives. Chunks with a null ChunkId all share the empty-string key. For
            // example, ids "A", "a", null, null leave "A" and the first null chunk.
            return knowledge
                .Where(chunk => chunk != null)
                .GroupBy(chunk => chunk.ChunkId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Appends search results for an intent to destination. Unlike the contract path, it
        /// silently does nothing when destination, the knowledge base, the intent or a positive
        /// limit is missing. The prompt is passed as the query without a check.
        /// </summary>
        private void AddKnowledgeByIntent(
            string prompt,
            string intent,
            List<AIKnowledgeBaseChunk> destination,
            int limit)
        {
            if (destination == null || knowledgeBase == null || !knowledgeBase.IsAvailable ||
                string.IsNullOrWhiteSpace(intent) || limit <= 0)
                return;

            // The search is restricted to chunks meant for AI use, and a null result is treated as
            // no hits.
            List<AIKnowledgeBaseChunk> candidates = knowledgeBase.Search(new AIKnowledgeBaseSearchRequest
            {
                Query = prompt,
                Intent = intent,
                Audience = "ai",
                UseForAi = true,
                Limit = limit
            }) ?? new List<AIKnowledgeBaseChunk>();

            foreach (AIKnowledgeBaseChunk chunk in candidates)
            {
                if (chunk == null)
                    continue;

                // The duplicate test also covers chunks appended earlier in this loop, so a
                // repeated id within the results is added once.
                bool duplicate = destination.Any(existing =>
                    string.Equals(existing.ChunkId, chunk.ChunkId, StringComparison.OrdinalIgnoreCase));
                if (!duplicate)
                    destination.Add(chunk);
            }
        }

        /// <summary>
        /// Resolves one root contract and its dependency tree into chunks. It parses the registry
        /// on each call, orders the resolved contracts by prompt_order and then by dependency
        /// order, and returns their AI-usable chunks with ChunkId duplicates removed.
        /// </summary>
        private List<AIKnowledgeBaseChunk> ResolveRegisteredContracts(
            string rootContractId,
            string stageId,
            string detectedIntent,
            string solutionDomain,
            bool dictionaryDesignSubcontractRequired,
            bool workbookSheetContextSelectionRequired,
            bool dependentSheetSelectionRequired,
            bool areaAxisFilterRequired,
            bool hierarchyFormulaCalculationRequired)
        {
            // The registry document must have at least one chunk; otherwise resolution cannot
            // start and an exception tells the caller to rebuild the index.
            List<AIKnowledgeBaseChunk> registryChunks = knowledgeBase.GetDocumentChunks(ContractRegistryDocumentId) ?? new List<AIKnowledgeBaseChunk>();
            if (registryChunks.Count == 0)
            {
                throw new InvalidOperationException("Не найден обязательный реестр контрактов document_id='ai_contracts_contract_registry'. Пересоберите индекс базы знаний.");
            }

            // The registry may be split across chunks. They are rejoined with line breaks in the
            // order GetDocumentChunks returns them, then parsed as one JSON object. Each chunk
            // boundary must therefore fall where an added line break is still valid JSON.
            string registryText = string.Join(Environment.NewLine,
                registryChunks.Where(chunk => chunk != null).Select(chunk => chunk.Content ?? string.Empty));
            JObject root;
            try
            {
                root = JObject.Parse(registryText);
            }
            catch (Exception ex)
            {
                // A parse failure is wrapped so callers see the same exception type as for other
                // registry errors, with the parser error kept as the inner exception.
                throw new InvalidOperationException("Не удалось прочитать явный реестр контрактов: " + ex.Message, ex);
            }

            JArray contractArray = root["contracts"] as JArray;
            if (contractArray == null || contractArray.Count == 0)
                throw new InvalidOperationException("Явный реестр контрактов не содержит contracts[].");

            // Array entries that are not objects, or that have a blank contract_id, are dropped
            // without error.
            var descriptors = contractArray
                .OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("contract_id")))
                .ToList();

            // Duplicates are found by comparing counts after a case-insensitive grouping. For
            // example, ids "x", "X" and "y" form two groups for three descriptors, so the registry
            // is rejected.
            var byId = descriptors
                .GroupBy(item => item.Value<string>("contract_id"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            if (byId.Count != descriptors.Count)
                throw new InvalidOperationException("Явный реестр содержит дублирующий contract_id.");

            // resolvedIds collects contracts in post-order, so dependencies come before the
            // contracts that need them. visiting holds the current DFS path for cycle detection,
            // and visited holds contracts already finished.
            var resolvedIds = new List<string>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ResolveRegisteredContractNode(
                rootContractId,
                byId,
                resolvedIds,
                visiting,
                visited,
                stageId,
                detectedIntent,
                solutionDomain,
                dictionaryDesignSubcontractRequired,
                workbookSheetContextSelectionRequired,
                dependentSheetSelectionRequired,
                areaAxisFilterRequired,
                hierarchyFormulaCalculationRequired);

            // Maps each contract id to its position in dependency order; this is the tie-breaker
            // for equal prompt_order values.
            var resolutionOrder = resolvedIds
                .Select((contractId, index) => new { contractId, index })
                .ToDictionary(item => item.contractId, item => item.index, StringComparer.OrdinalIgnoreCase);

            // A missing prompt_order counts as 100. For example, if A requires B, resolvedIds is
            // [B, A]. If A has prompt_order 10 and B has none, A sorts first; with equal orders, B
            // would come first.
            var selectedDescriptors = resolvedIds
                .Select(contractId => byId[contractId])
                .OrderBy(item => item.Value<int?>("prompt_order") ?? 100)
                .ThenBy(item => resolutionOrder[item.Value<string>("contract_id")])
                .ToList();

            var result = new List<AIKnowledgeBaseChunk>();
            foreach (JObject descriptor in selectedDescriptors)
            {
                string contractId = descriptor.Value<string>("contract_id");
                string documentId = descriptor.Value<string>("document_id");
                // Every resolved contract, including those pulled in only through dependencies,
                // must name its document.
                if (string.IsNullOrWhiteSpace(documentId))
                    throw new InvalidOperationException("В реестре не задан document_id для обязательного контракта '" + contractId + "'.");

                List<AIKnowledgeBaseChunk> documentChunks = knowledgeBase.GetDocumentChunks(documentId) ?? new List<AIKnowledgeBaseChunk>();
                // Only chunks flagged for AI use count. A document with chunks but none flagged
                // for AI use is treated as not loaded.
                List<AIKnowledgeBaseChunk> completeContract = documentChunks
                    .Where(chunk => chunk != null && chunk.UseForAi)
                    .ToList();

                if (completeContract.Count == 0)
                    throw new InvalidOperationException("Обязательный контракт '" + contractId + "' не загружен полностью по document_id='" + documentId + "'. Пересоберите индекс базы знаний.");

                // Two contracts can point to the same document; the id check keeps each chunk once
                // within this root's result.
                foreach (AIKnowledgeBaseChunk chunk in completeContract)
                {
                    if (!result.Any(existing => string.Equals(existing.ChunkId, chunk.ChunkId, StringComparison.OrdinalIgnoreCase)))
                        result.Add(chunk);
                }
            }

            return result;
        }

        /// <summary>
        /// Depth-first visit of one contract. Its followed dependencies are resolved first, and the
        /// contract is appended to resolvedIds only after all of them. The descriptor table is
        /// read-only here, while resolvedIds, visiting and visited are shared across the whole
        /// walk.
        /// </summary>
        private static void ResolveRegisteredContractNode(
            string contractId,
            IDictionary<string, JObject> descriptors,
            IList<string> resolvedIds,
            ISet<string> visiting,
            ISet<string> visited,
            string stageId,
            string detectedIntent,
            string solutionDomain,
            bool dictionaryDesignSubcontractRequired,
            bool workbookSheetContextSelectionRequired,
            bool dependentSheetSelectionRequired,
            bool areaAxisFilterRequired,
            bool hierarchyFormulaCalculationRequired)
        {
            // This also catches a dependency entry that has no contract_id.
            if (string.IsNullOrWhiteSpace(contractId))
                throw new InvalidOperationException("Обнаружена пустая ссылка на контракт в реестре.");

            // A contract shared by several dependents is resolved and listed only once.
            if (visited.Contains(contractId))
                return;

            // Re-entering a contract that is still on the current path means a cycle. For example,
            // A requires B and B requires A: visiting A, then B, then A fails to add, so the walk
            // throws.
            if (!visiting.Add(contractId))
                throw new InvalidOperationException("Обнаружен цикл зависимостей контрактов: " + contractId + ".");

            JObject descriptor;
            // A dependency that names an unknown id fails resolution instead of being skipped.
            if (!descriptors.TryGetValue(contractId, out descriptor))
                throw new InvalidOperationException("В явном реестре отсутствует обязательный contract_id='" + contractId + "'.");

            JArray dependencies = descriptor["dependencies"] as JArray;
            if (dependencies != null)
            {
                foreach (JObject dependency in dependencies.OfType<JObject>())
                {
                    // A dependency without relation counts as required, and surrounding spaces are
                    // trimmed. A reference dependency is never loaded.
                    string relation = (dependency.Value<string>("relation") ?? "required").Trim();
                    if (string.Equals(relation, "reference", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // required and extends are handled identically: both are always followed. Any
                    // other spelling aborts the walk.
                    if (!string.Equals(relation, "required", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(relation, "extends", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(relation, "conditional", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Неизвестный relation зависимости контракта: " + relation + ".");

                    // A conditional edge is followed only when its when-object matches. A missing
                    // when-object never matches, so that dependency is skipped. A contract skipped
                    // here can still be reached through another edge.
                    if (string.Equals(relation, "conditional", StringComparison.OrdinalIgnoreCase) &&
                        !ContractConditionMatches(dependency["when"] as JObject,
                            stageId,
                            detectedIntent,
                            solutionDomain,
                            dictionaryDesignSubcontractRequired,
                            workbookSheetContextSelectionRequired,
                            dependentSheetSelectionRequired,
                            areaAxisFilterRequired,
                            hierarchyFormulaCalculationRequired))
                    {
                        continue;
                    }

                    ResolveRegisteredContractNode(
                        dependency.Value<string>("contract_id"),
                        descriptors,
                        resolvedIds,
                        visiting,
                        visited,
                        stageId,
                        detectedIntent,
                        solutionDomain,
                        dictionaryDesignSubcontractRequired,
                        workbookSheetContextSelectionRequired,
                        dependentSheetSelectionRequired,
                        areaAxisFilterRequired,
                        hierarchyFormulaCalculationRequired);
                }
            }

            // Marking the contract visited and appending it only after its dependencies is what
            // produces dependency-first order in resolvedIds.
            visiting.Remove(contractId);
            visited.Add(contractId);
            resolvedIds.Add(contractId);
        }

        /// <summary>
        /// Every property of the when-object must match, so the properties act as a logical AND. An
        /// empty object therefore matches, and an unrecognised key throws instead of being ignored.
        /// </summary>
        private static bool ContractConditionMatches(
            JObject condition,
            string stageId,
            string detectedIntent,
            string solutionDomain,
            bool dictionaryDesignSubcontractRequired,
            bool workbookSheetContextSelectionRequired,
            bool dependentSheetSelectionRequired,
            bool areaAxisFilterRequired,
            bool hierarchyFormulaCalculationRequired)
        {
            if (condition == null)
                return false;

            // List keys need the current value in their array, and boolean keys must equal the
            // flag exactly. For example, area_axis_filter_required: false matches only when that
            // flag is false.
            foreach (JProperty property in condition.Properties())
            {
                if (string.Equals(property.Name, "stage_ids", StringComparison.OrdinalIgnoreCase))
                {
                    if (!JsonStringArrayContains(property.Value, stageId)) return false;
                }
                else if (string.Equals(property.Name, "detected_intents", StringComparison.OrdinalIgnoreCase))
                {
                    if (!JsonStringArrayContains(property.Value, detectedIntent)) return false;
                }
                else if (string.Equals(property.Name, "solution_domains", StringComparison.OrdinalIgnoreCase))
                {
                    if (!JsonStringArrayContains(property.Value, solutionDomain)) return false;
                }
                else if (string.Equals(property.Name, "dictionary_design_subcontract_required", StringComparison.OrdinalIgnoreCase))
                {
                    bool required = property.Value.Value<bool>();
                    if (required != dictionaryDesignSubcontractRequired) return false;
                }
                else if (string.Equals(property.Name, "workbook_sheet_context_selection_required", StringComparison.OrdinalIgnoreCase))
                {
                    bool required = property.Value.Value<bool>();
                    if (required != workbookSheetContextSelectionRequired) return false;
                }
                else if (string.Equals(property.Name, "dependent_sheet_selection_required", StringComparison.OrdinalIgnoreCase))
                {
                    bool required = property.Value.Value<bool>();
                    if (required != dependentSheetSelectionRequired) return false;
                }
                else if (string.Equals(property.Name, "area_axis_filter_required", StringComparison.OrdinalIgnoreCase))
                {
                    bool required = property.Value.Value<bool>();
                    if (required != areaAxisFilterRequired) return false;
                }
                else if (string.Equals(property.Name, "hierarchy_formula_calculation_required", StringComparison.OrdinalIgnoreCase))
                {
                    bool required = property.Value.Value<bool>();
                    if (required != hierarchyFormulaCalculationRequired) return false;
                }
                else
                {
                    throw new InvalidOperationException("Явный реестр содержит неподдерживаемое условие зависимости: " + property.Name + ".");
                }
            }

            return true;
        }

        /// <summary>
        /// Case-insensitive membership test. A token that is not an array, or a blank value, gives
        /// false, so a null detectedIntent never satisfies a detected_intents condition.
        /// </summary>
        private static bool JsonStringArrayContains(JToken token, string value)
        {
            JArray array = token as JArray;
            if (array == null || string.IsNullOrWhiteSpace(value))
                return false;

            return array.Values<string>().Any(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Recognises chunks by one of five fixed intent values, compared without regard to case; a
        /// null chunk gives false.
        /// </summary>
        private static bool IsOptionalSemanticContractProfileChunk(AIKnowledgeBaseChunk chunk)
        {
            return chunk != null &&
                (string.Equals(chunk.Intent, "route_budget_plan_task", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(chunk.Intent, "create_payroll_budget_example", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(chunk.Intent, "period_domain_general_model", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(chunk.Intent, "period_domain_budget_plan_forecast", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(chunk.Intent, "period_domain_report", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A chunk matches by either of two fixed document ids, or by a ChunkId that contains the
        /// given substring anywhere, ignoring case.
        /// </summary>
        private static bool IsDictionaryHierarchyStandardSelectionsChunk(AIKnowledgeBaseChunk chunk)
        {
            if (chunk == null)
                return false;

            bool isLegacyDocument =
                string.Equals(chunk.DocumentId, "ai_dictionary_hierarchy_standard_selections", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(chunk.DocumentId, "ai_policies_dictionary_hierarchy_standard_selections", StringComparison.OrdinalIgnoreCase);

            return isLegacyDocument ||
                   (!string.IsNullOrWhiteSpace(chunk.ChunkId) &&
                    chunk.ChunkId.IndexOf("dictionary_hierarchy_standard_selections", StringComparison.OrdinalIgnoreCase) >= 0);
        }
        #endregion

        #region Вспомогательные методы

        /// <summary>
        /// True only for the dictionaries stage of a model-design request branch, where the plan's
        /// SolutionKind is design_and_execute and at least one non-null subcontract for the
        /// dictionaries stage requires synthesis. A null plan or subcontract list gives false.
        /// </summary>
        private static bool ShouldUseDictionaryDesignSubcontract(
            AIHighLevelTaskState state,
            AIHighLevelTaskStageDefinition stage)
        {
            if (state == null || stage == null ||
                state.ExecutionPlan == null)
                return false;
            if (!string.Equals(stage.StageId, "dictionaries", StringComparison.OrdinalIgnoreCase))
                return false;
            if (!AIRequestBranchNaming.IsModelDesignTaskName(state.RequestBranch))
                return false;
            if (!string.Equals(state.ExecutionPlan.SolutionKind, "design_and_execute",
                    StringComparison.OrdinalIgnoreCase))
                return false;

            return (state.ExecutionPlan.Subcontracts ?? new List<AIHighLevelTaskSubcontract>()).Any(item =>
                item != null &&
                item.SynthesisRequired &&
                string.Equals(item.StageId, "dictionaries", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True only for the workbooks_and_sheets stage, when any workbook in the plan's
        /// architecture is of kind WorkbookWithDic or contains a worksheet of kind
        /// WorksheetWithDic. A null architecture, workbook list or worksheet list counts as empty.
        /// </summary>
        private static bool ShouldUseWorkbookSheetContextSelectionContract(
            AIHighLevelTaskState state,
            AIHighLevelTaskStageDefinition stage)
        {
            if (state == null || stage == null || state.ExecutionPlan == null ||
                !string.Equals(stage.StageId, "workbooks_and_sheets", StringComparison.OrdinalIgnoreCase))
                return false;

            return (state.ExecutionPlan.Architecture?.Workbooks ?? new List<AIHighLevelTaskWorkbookArchitecture>())
                .Where(item => item != null)
                .Any(workbook =>
                    string.Equals(workbook.ObjectKind, "WorkbookWithDic", StringComparison.OrdinalIgnoreCase) ||
                    (workbook.Worksheets ?? new List<AIHighLevelTaskWorksheetArchitecture>()).Any(sheet =>
                        sheet != null && string.Equals(sheet.ObjectKind, "WorksheetWithDic", StringComparison.OrdinalIgnoreCase)));
        }

        #endregion
    }
}
