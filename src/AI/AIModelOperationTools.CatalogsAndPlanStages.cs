/*
 * Reads the editor runtime's operation catalog, tree snapshot, measures, version parameters and
 * dictionary saved selections, and records execution plans and their stages. Readers are gated by
 * AIRoleGroup and turn runtime failures into "unavailable" or error results instead of throwing.
 * Plan state (plans, workflowSteps, requestOperations, activePlanId, operationInputTickets) is
 * shared across these methods and changed only inside lock(planSync). The expected order is
 * BeginPlan, which makes the new plan active, then BeginStage or BeginCommonExecutionStage to set
 * the current stage, then AuthorizePreResolvedExecutionTargetOperation, which requires that same
 * stage to be current, and finally CompleteCommonExecutionStage.
 */
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Регистрирует уже разрешенный DESIGN code в live
        /// catalog/current stage.
        /// </summary>
        public void AuthorizePreResolvedExecutionTargetOperation(
            string planId,
            string stageId,
            AIRoleGroup interfaceRole,
            AIExecutionRuntimeTarget target)
        {
            // A null target or a blank stage id returns quietly, without touching the catalog or
            // any plan state.
            if (target == null || String.IsNullOrWhiteSpace(stageId)) return;

            // Every later step produces a new list (Concat and ToList), so the target's own
            // PrimaryOperationCodes list is never modified.
            List<string> operationCodes = target.PrimaryOperationCodes ?? new List<string>();

            if (!String.IsNullOrWhiteSpace(target.SelectedOperationCode))
                operationCodes = operationCodes.Concat(new[] { target.SelectedOperationCode }).ToList();

            // Codes are cleaned by dropping blanks, trimming and removing duplicates
            // case-insensitively, keeping the first spelling. For example [" Add ", "add", ""]
            // becomes ["Add"].
            operationCodes = operationCodes
                .Where(code => !String.IsNullOrWhiteSpace(code))
                .Select(code => code.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With nothing to register, the method returns before it reads the catalog or takes
            // the lock.
            if (operationCodes.Count == 0) return;

            // The catalog is read outside the lock. For roles other than Editing and
            // Administration the reader returns an empty catalog, so any code will fail the
            // live-registry check below and throw.
            var catalog = GetSemanticOperationCatalog(interfaceRole) ?? new AISemanticOperationCatalog();
            HashSet<string> liveCodes = new HashSet<string>(
                (catalog.Operations ?? new List<AISemanticOperationDescriptor>())
                    .Where(item => item != null && !String.IsNullOrWhiteSpace(item.OperationCode))
                    .Select(item => item.OperationCode.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // This is all-or-nothing: the first code absent from the live catalog throws before
            // anything is added to the stage.
            string missing = operationCodes.FirstOrDefault(code => !liveCodes.Contains(code));
            if (!String.IsNullOrWhiteSpace(missing))
                throw new InvalidOperationException(
                    "COMMON EXECUTE pre-resolved DESIGN operation отсутствует в live registry: target_id=" +
                    (target.TargetId ?? "?") + ", operation_code=" + missing + ".");

            // The plan lookup, the stage checks and the append share one lock, so the current
            // stage cannot change between the check and the write.
            lock (planSync)
            {
                AIExecutionPlan plan;
                // A blank planId, an unknown plan or a null plan entry throws rather than silently
                // skipping registration.
                if (String.IsNullOrWhiteSpace(planId) || !plans.TryGetValue(planId, out plan) || plan == null)
                    throw new InvalidOperationException(
                        "COMMON EXECUTE не найден active plan для pre-resolved DESIGN operation.");

                // The call is valid only while the requested stage is the plan's current stage.
                // Ids are compared case-insensitively.
                AIExecutionStageState stage = GetCurrentStageUnsafe(plan);
                if (stage == null ||
                    !String.Equals(stage.StageId, stageId, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "COMMON EXECUTE pre-resolved authorizer вызван вне active stage_id='" +
                        (stageId ?? "?") + "'.");

                // Each code must also pass the current stage's hard filter. The first blocked code
                // throws before the stage's code list is changed.
                string blocked = operationCodes.FirstOrDefault(
                    code => !IsOperationAllowedForCurrentStage(plan, stage, code));
                if (!String.IsNullOrWhiteSpace(blocked))
                    throw new InvalidOperationException(
                        "COMMON EXECUTE pre-resolved DESIGN operation запрещена hard-filter текущего stage: stage_id=" +
                        stage.StageId + ", target_id=" + (target.TargetId ?? "?") +
                        ", operation_code=" + blocked + ".");

                // Codes are appended and never replaced, so any codes the stage already has are
                // kept.
                if (stage.CatalogOperationCodes == null)
                    stage.CatalogOperationCodes = new List<string>();

                // Codes already present in any letter case are skipped, which keeps the list free
                // of duplicates.
                foreach (string code in operationCodes)
                    if (!stage.CatalogOperationCodes.Contains(code, StringComparer.OrdinalIgnoreCase))
                        stage.CatalogOperationCodes.Add(code);

                // If the catalog has no version, a fixed marker is used so the stage still shows
                // that its codes came through this authorizer.
                stage.OperationCatalogVersion = String.IsNullOrWhiteSpace(catalog.Version)
                    ? "common_execute_pre_resolved_authorizer"
                    : catalog.Version;
            }
        }

        /// <summary>
        /// Converts the enum to its numeric text (value 7 gives "7"), looks for a GnTypes entry
        /// with that ObjCode using ordinal comparison, and falls back to the enum member name when
        /// there is no entry or no ObjName.
        /// </summary>
        private static string GetExecutionGnTypeDisplayName(DraroTro.MSHGnTypes gnType)
        {
            string typeCode = Convert.ToInt32(gnType).ToString();
            var type = DraroTro.MSHFixesValues.GnTypes.FirstOrDefault(item => item != null && string.Equals(item.ObjCode, typeCode, StringComparison.Ordinal));
            return type == null || String.IsNullOrWhiteSpace(type.ObjName) ? gnType.ToString() : type.ObjName;
        }

        public AISemanticOperationCatalog GetSemanticOperationCatalog(AIRoleGroup interfaceRole)
        {
            // Only Editing and Administration get a real catalog. Every other role gets an empty
            // catalog.
            if (interfaceRole != AIRoleGroup.Editing &&
                interfaceRole != AIRoleGroup.Administration)
                return new AISemanticOperationCatalog();

            try
            {
                // The host flag is true only for Administration, so Editing and Administration can
                // receive different catalogs.
                return operationHost.GetSemanticOperationCatalog(
                    interfaceRole == AIRoleGroup.Administration);
            }
            catch
            {
                // Every exception is swallowed. The caller sees a catalog with version
                // "unavailable" and no error details.
                return new AISemanticOperationCatalog { Version = "unavailable" };
            }
        }

        public AICompactModelTreeSnapshot GetCompactModelTreeSnapshot(AIRoleGroup interfaceRole)
        {
            // Only Editing gets a tree snapshot. Other roles get the "not_applicable" marker.
            if (interfaceRole != AIRoleGroup.Editing)
                return new AICompactModelTreeSnapshot { Version = "not_applicable" };

            try
            {
                AICompactModelTreeSnapshot snapshot = operationHost.GetCompactModelTreeSnapshot();
                // This read also stamps the active plan, if there is one, with the snapshot
                // version, or null when the host returned null. The stamp is overwritten on every
                // call.
                lock (planSync)
                {
                    AIExecutionPlan plan = TryGetActivePlanUnsafe();
                    if (plan != null) plan.InitialModelSnapshotVersion = snapshot == null ? null : snapshot.Version;
                }
                return snapshot;
            }
            catch
            {
                // A failure in the host call or inside the lock gives version "unavailable", which
                // BeginStage rejects as a missing snapshot.
                return new AICompactModelTreeSnapshot { Version = "unavailable" };
            }
        }

        /// <summary>
        /// Явное DESIGN-чтение runtime.getMeasures. Стабильная
        /// пагинация строит полный перечень Area Measures.
        /// </summary>
        public MShModelMeasuresPage GetCurrentModelMeasuresForDesign(AIRoleGroup interfaceRole)
        {
            // Non-Editing roles get an empty page with no Error set.
            if (interfaceRole != AIRoleGroup.Editing)
                return new MShModelMeasuresPage();

            try
            {
                // Fetches pages of 500. seenOffsets stops the loop if the runtime keeps pointing
                // back to an offset it has already returned.
                const int pageLimit = 500;
                int offset = 0;
                int aggregateTotal = 0;
                HashSet<int> seenOffsets = new HashSet<int>();
                List<MShModelMeasureInfo> all = new List<MShModelMeasureInfo>();

                while (true)
                {
                    // A repeated offset means the pages cannot be joined into a complete list, so
                    // an error page is returned and the partial results are dropped.
                    if (!seenOffsets.Add(offset))
                        return new MShModelMeasuresPage
                        {
                            Error = "Полный перечень Area Measures не может быть построен: paging повторил offset."
                        };

                    MShModelMeasuresPage page = operationHost.GetMeasures(null, null, offset, pageLimit, false);
                    if (page == null)
                        return new MShModelMeasuresPage
                        {
                            Error = "Полный перечень Area Measures не может быть построен: пустой ответ runtime."
                        };

                    // A runtime error on any page discards the pages collected so far and passes
                    // only the error text on.
                    if (!String.IsNullOrWhiteSpace(page.Error))
                        return new MShModelMeasuresPage { Error = page.Error };

                    List<MShModelMeasureInfo> pageValues = page.Values ?? new List<MShModelMeasureInfo>();
                    // Null entries in a page are dropped, so the final Limit can be smaller than
                    // the raw number of items returned.
                    all.AddRange(pageValues.Where(item => item != null));
                    // The total keeps the largest TotalCount reported by any page, because pages
                    // may report different totals.
                    aggregateTotal = Math.Max(aggregateTotal, page.TotalCount);
                    // HasMore=false ends the loop even on an empty page. An empty page is treated
                    // as an error only while the runtime still claims there is more.
                    if (!page.HasMore)
                        break;

                    if (pageValues.Count == 0)
                        return new MShModelMeasuresPage
                        {
                            Error = "Полный перечень Area Measures не может быть построен: has_more=true при пустой странице."
                        };

                    // The next offset is the page's own Offset plus its item count. If a request
                    // at 500 came back with Offset 0 and 500 items, next would be 500, which is
                    // not past 500, so the loop stops with an error.
                    int next = page.Offset + pageValues.Count;
                    if (next <= offset)
                        return new MShModelMeasuresPage
                        {
                            Error = "Полный перечень Area Measures не может быть построен: paging не продвинул offset."
                        };
                    offset = next;
                }

                // The pages are merged into one page. For pages of 500, 500 and 120 items with a
                // reported total of 1100, the result is Limit 1120 and TotalCount max(1100, 1120)
                // = 1120.
                return new MShModelMeasuresPage
                {
                    Offset = 0,
                    Limit = all.Count,
                    TotalCount = Math.Max(aggregateTotal, all.Count),
                    HasMore = false,
                    Values = all
                };
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown. They come back as the page's Error text.
                return new MShModelMeasuresPage { Error = AIExceptionFormatter.GetDetailedMessage(ex) };
            }
        }

        public AIVersionParametersSnapshot GetCurrentVersionParametersForDesign(AIRoleGroup interfaceRole)
        {
            if (interfaceRole != AIRoleGroup.Editing)
                return new AIVersionParametersSnapshot { ReadStatus = "not_applicable" };

            try
            {
                // A null snapshot from the host is replaced by an empty one, and ReadStatus is
                // still set to "ok" in that case.
                AIVersionParametersSnapshot snapshot = operationHost.GetVersionParameters(false, null)
                                                       ?? new AIVersionParametersSnapshot();
                snapshot.ReadStatus = "ok";
                return snapshot;
            }
            catch (Exception ex)
            {
                // On failure the caller gets ReadStatus "unavailable" and the detailed exception
                // text in place of parameters.
                return new AIVersionParametersSnapshot
                {
                    ReadStatus = "unavailable",
                    Error = AIExceptionFormatter.GetDetailedMessage(ex)
                };
            }
        }

        /// <summary>
        /// Читает у runtime ОДИН полный словарь на каждый objectId и возвращает
        /// список СОХРАНЕННЫХ выборок словаря (savedSelections).
        ///
        /// Сбой чтения одного словаря не отменяет остальные — unavailable с
        /// причиной.
        /// </summary>
        
        public JObject GetCurrentDictionarySavedSelectionsForDesign(
            AIRoleGroup interfaceRole, IEnumerable<string> dictionaryObjectIds)
        {
            // The result is keyed by trimmed object id. Non-Editing roles get an empty object.
            JObject byObjectId = new JObject();

            if (interfaceRole != AIRoleGroup.Editing)
                return byObjectId;

            // A null sequence counts as empty. Ids are trimmed and deduplicated
            // case-insensitively, so each dictionary is read only once, under its first spelling.
            foreach (string id in (dictionaryObjectIds ?? Enumerable.Empty<string>())
                     .Where(value => !String.IsNullOrWhiteSpace(value))
                     .Select(value => value.Trim())
                     .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Each entry starts as "unavailable" with an empty list and becomes "ok" only
                // after mapping finishes.
                JObject entry = new JObject
                {
                    ["status"] = "unavailable",
                    ["saved_selections"] = new JArray()
                };

                try
                {
                    // Один полный словарь на objectId.
                    MShGnObjectInfo info = operationHost.GetObject(
                        id, false, false, false, true, 0, true);

                    // The entry has to be stored here because continue skips the shared assignment
                    // at the end of the loop.
                    if (info == null || info.Object == null || info.Dictionary == null)
                    {
                        entry["reason"] = "dictionary_snapshot_unavailable";
                        byObjectId[id] = entry;
                        continue;
                    }

                    // If savedSelections is missing or is not an array, an empty array is used, so
                    // the entry can still be "ok" with a count of 0.
                    JArray saved = GetPropertyIgnoreCase(info.Dictionary, "savedSelections") as JArray ?? new JArray();
                    JArray mapped = new JArray();

                    // Elements that are not JSON objects are skipped. Fields are looked up
                    // ignoring case, and a missing field becomes a null value.
                    foreach (JObject item in saved.OfType<JObject>())
                    {
                        mapped.Add(new JObject
                        {
                            ["selection_code"] = item.GetValue("objCode", StringComparison.OrdinalIgnoreCase)?.Value<string>(),
                            ["name"] = item.GetValue("name", StringComparison.OrdinalIgnoreCase)?.Value<string>(),
                            ["full_name"] = item.GetValue("fullName", StringComparison.OrdinalIgnoreCase)?.Value<string>(),
                            ["formula_ident"] = item.GetValue("formulaIdent", StringComparison.OrdinalIgnoreCase)?.Value<string>(),
                            ["hierarchy_code"] = item.GetValue("hierarchyCode", StringComparison.OrdinalIgnoreCase)?.Value<string>()
                        });
                    }

                    // The status, the mapped list and the count are written together, only after
                    // every selection has been mapped.
                    entry["status"] = "ok";
                    entry["saved_selections"] = mapped;
                    entry["saved_selection_count"] = mapped.Count;
                }
                catch (Exception exception)
                {
                    // A failure on one dictionary leaves its entry "unavailable" with the
                    // exception text, and the loop goes on to the next id.
                    entry["reason"] = AIExceptionFormatter.GetDetailedMessage(exception);
                }

                byObjectId[id] = entry;
            }

            return byObjectId;
        }

        public string GenerateFormulaIdentifier(string objectName,
          IEnumerable<string> additionalReservedIdentifiers = null)
        {
            // Passes the call straight to the host. The reserved identifiers are forwarded
            // unchanged, even when null.
            return operationHost.GenerateFormulaIdentifier(objectName, additionalReservedIdentifiers);
        }

        /// <summary>
        /// This overload always throws because it has no classification. It is kept only so older
        /// callers fail with a clear message.
        /// </summary>
        [Obsolete("BeginPlan требует результат первичной семантической классификации ИИ.")]
        public string BeginPlan(string requestId)
        {
            throw new InvalidOperationException("BeginPlan нельзя запускать до первичной семантической классификации ИИ.");
        }

        /// <summary>
        /// This overload also always throws, even though it receives the prompt, because the
        /// classification result is still missing.
        /// </summary>
        [Obsolete("BeginPlan требует результат первичной семантической классификации ИИ.")]
        public string BeginPlan(string requestId, string userPrompt)
        {
            throw new InvalidOperationException("BeginPlan нельзя запускать до первичной семантической классификации ИИ.");
        }

        public string BeginPlan(
            string requestId,
            string userPrompt,
            AIRequestClassification classification,
            bool prohibitImplicitObjectCreation)
        {
            // Overload that defaults the interface role to Editing.
            return BeginPlan(
                requestId,
                userPrompt,
                classification,
                prohibitImplicitObjectCreation,
                AIRoleGroup.Editing);
        }

        public string BeginPlan(
            string requestId,
            string userPrompt,
            AIRequestClassification classification,
            bool prohibitImplicitObjectCreation,
            AIRoleGroup interfaceRole)
        {
            // The intent is detected from the prompt before the classification is checked, and it
            // decides below whether table headers are extracted.
            string intent = AIConversationService.DetectKnowledgeIntent(userPrompt);

            if (classification == null)
                throw new ArgumentNullException(nameof(classification), "BeginPlan требует результат первичной семантической классификации ИИ.");

            // Table headers are extracted only for the create_dictionary_from_table intent. Any
            // other intent gets an empty list.
            List<string> tableHeaders = string.Equals(intent, "create_dictionary_from_table", StringComparison.OrdinalIgnoreCase)
                ? AIConversationService.ExtractTableHeaders(userPrompt)
                : new List<string>();

            // -1 means there are no headers to search, so no code column exists.
            int codeColumnIndex = tableHeaders.Count > 0
                ? AIConversationService.FindCodeColumnIndex(tableHeaders)
                : -1;

            // Column coverage is required only when there is more than one column. Explicit
            // hierarchy is detected when the prompt contains "иерарх" in any letter case. Lists
            // are copied with ToList and targets are cloned, so later changes to the
            // classification do not reach the plan. Explicit and direct operation codes lose
            // blanks and duplicates but are not trimmed.
            AIExecutionPlan plan = new AIExecutionPlan
            {
                Id = Guid.NewGuid().ToString("N"),
                RequestId = requestId,
                CreatedAtUtc = DateTime.UtcNow,
                RequiresDictionaryTableColumnCoverage = tableHeaders.Count > 1,
                SourceTableColumns = tableHeaders,
                SourceCodeColumnIndex = codeColumnIndex,
                SourceTableHasExplicitHierarchy = !String.IsNullOrWhiteSpace(userPrompt) && userPrompt.IndexOf("иерарх", StringComparison.OrdinalIgnoreCase) >= 0,
                DetectedIntent = intent,
                TaskMode = classification.TaskMode,
                RequestBranch = GetRequestBranchName(classification.Branch),
                SemanticDesignScope = classification.DesignScope,
                SemanticPrimaryObjectFamily = classification.PrimaryObject == null ? null : classification.PrimaryObject.ObjectFamily,
                SemanticAllowedObjectFamilies = classification.AllowedObjectFamilies == null ? new List<string>() : classification.AllowedObjectFamilies.ToList(),
                SemanticExplicitExclusions = classification.ExcludedObjectFamilies == null ? new List<string>() : classification.ExcludedObjectFamilies.ToList(),
                ContextMaterialRefs = classification.ContextMaterialRefs == null ? new List<string>() : classification.ContextMaterialRefs.ToList(),
                InterfaceRole = interfaceRole,
                ProhibitImplicitObjectCreation = prohibitImplicitObjectCreation,
                ExplicitOperationCodes = classification.ExplicitOperationCodes == null
                    ? new List<string>()
                    : classification.ExplicitOperationCodes
                                   .Where(code => !String.IsNullOrWhiteSpace(code))
                                   .Distinct(StringComparer.OrdinalIgnoreCase)
                                   .ToList(),
                AllowedDirectOperationCodes = classification.AllowedDirectOperationCodes == null
                    ? new List<string>()
                    : classification.AllowedDirectOperationCodes
                                   .Where(code => !String.IsNullOrWhiteSpace(code))
                                   .Distinct(StringComparer.OrdinalIgnoreCase)
                                   .ToList(),
                DirectAction = classification.DirectAction,
                DirectObjectType = classification.DirectObjectType,
                DirectObjectName = classification.DirectObjectName,
                DirectParentObjectType = classification.DirectParentObjectType,
                DirectParentObjectName = classification.DirectParentObjectName,
                DirectTargets = classification.DirectTargets == null
                    ? new List<AIDirectExecutionTarget>()
                    : classification.DirectTargets
                        .Where(item => item != null)
                        .Select(item => item.Clone())
                        .ToList(),
                ExplicitCreationGnTypes = classification.ExplicitCreationGnTypes == null
                    ? new List<int>()
                    : classification.ExplicitCreationGnTypes
                        .Distinct()
                        .ToList(),
                ExplicitObjectTypeOrder = classification.ExplicitObjectTypeOrder == null
                    ? new List<string>()
                    : classification.ExplicitObjectTypeOrder.ToList(),
                IsHighLevelTask = classification.Branch == AIRequestBranch.ModelDesignTask
            };

            // Registration runs under the lock. The new plan becomes the active plan, replacing
            // whatever plan was active before.
            lock (planSync)
            {
                plans[plan.Id] = plan;
                // Workflow steps are keyed case-insensitively and start empty for every new plan.
                workflowSteps[plan.Id] = new Dictionary<string, AIPreparedModelOperation>(StringComparer.OrdinalIgnoreCase);
                requestOperations[plan.Id] = plan.Operations;
                activePlanId = plan.Id;
            }

            return plan.Id;
        }

        /// <summary>
        /// Starts a planned stage of an existing plan. The new stage becomes current, and any input
        /// tickets issued earlier for this plan stop being valid.
        /// </summary>
        public void BeginStage(
            string planId,
            string stageId,
            string stageName,
            int stageIndex,
            int stageCount,
            IEnumerable<string> requiredCriteria,
            bool allowNoMutation,
            AISemanticOperationCatalog operationCatalog = null,
            AICompactModelTreeSnapshot modelSnapshot = null)
        {
            // Blank ids throw before any state is read.
            if (String.IsNullOrWhiteSpace(planId))
                throw new ArgumentException("Не задан planId.", nameof(planId));

            if (String.IsNullOrWhiteSpace(stageId))
                throw new ArgumentException("Не задан stageId.", nameof(stageId));

            // Отсутствие модельного снимка недопустимо: запуск этапа
            // без актуального снимка дерева запрещен.
            if (modelSnapshot == null || modelSnapshot.Objects == null ||
                String.Equals(modelSnapshot.Version, "unavailable", StringComparison.OrdinalIgnoreCase))
                throw new AIModelOperationValidationException(
                    "model_tree_snapshot",
                    "актуальный компактный снимок дерева текущего этапа",
                    null,
                    "Каждый этап workflow обязан получить model_tree_snapshot. Запуск этапа без снимка запрещен.");

            lock (planSync)
            {
                // An unknown plan throws, so a stage cannot be started for a plan that was never
                // registered with BeginPlan.
                if (!plans.TryGetValue(planId, out AIExecutionPlan plan))
                    throw new InvalidOperationException("План длительной задачи не найден: " + planId);

                // Collects the ids of every ticket that belongs to this plan. The ids are gathered
                // into a list first, so the collection is not changed while it is being
                // enumerated.
                List<string> staleTicketIds = operationInputTickets.Values
                    .Where(ticket => ticket != null && String.Equals(ticket.PlanId, planId, StringComparison.Ordinal))
                    .Select(ticket => ticket.Id)
                    .ToList();
                // Removes the collected tickets, so tickets prepared under the previous stage
                // cannot be used in the new one.
                foreach (string ticketId in staleTicketIds)
                    operationInputTickets.Remove(ticketId);

                // Index and count are clamped to at least 1 (0 becomes 1). Criteria and object ids
                // are trimmed and deduplicated. A null catalog gives version
                // "deferred_to_common_execute" with no codes, so codes can only be added later
                // through the pre-resolved authorizer.
                AIExecutionStageState state = new AIExecutionStageState
                {
                    StageId = stageId.Trim(),
                    StageName = String.IsNullOrWhiteSpace(stageName) ? stageId.Trim() : stageName.Trim(),
                    StageIndex = Math.Max(1, stageIndex),
                    StageCount = Math.Max(1, stageCount),
                    StartedAtUtc = DateTime.UtcNow,
                    AllowNoMutation = allowNoMutation,
                    RequiredCriteria = requiredCriteria == null
                        ? new List<string>()
                        : requiredCriteria
                            .Where(x => !String.IsNullOrWhiteSpace(x))
                            .Select(x => x.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList(),
                    OperationCatalogVersion = operationCatalog == null ? "deferred_to_common_execute" : operationCatalog.Version,
                    CatalogOperationCodes = operationCatalog == null || operationCatalog.Operations == null
                        ? new List<string>()
                        : operationCatalog.Operations
                            .Where(item => item != null && !String.IsNullOrWhiteSpace(item.OperationCode))
                            .Select(item => item.OperationCode.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList(),
                    ModelTreeSnapshotVersion = modelSnapshot == null ? null : modelSnapshot.Version,
                    SnapshotObjectIds = modelSnapshot == null || modelSnapshot.Objects == null
                        ? new List<string>()
                        : modelSnapshot.Objects
                            .Where(item => item != null && !String.IsNullOrWhiteSpace(item.ObjectId))
                            .Select(item => item.ObjectId.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList()
                };

                // The plan copies the stage's catalog and snapshot versions so they can be read
                // without looking up the stage.
                plan.CurrentOperationCatalogVersion = state.OperationCatalogVersion;
                plan.CurrentModelSnapshotVersion = state.ModelTreeSnapshotVersion;
                if (plan.WorkflowKnownObjectIds == null)
                    plan.WorkflowKnownObjectIds = new List<string>();

                // Known object ids build up across stages and are never removed here, compared
                // case-insensitively.
                foreach (string oid in state.SnapshotObjectIds)
                    if (!plan.WorkflowKnownObjectIds.Contains(oid, StringComparer.OrdinalIgnoreCase))
                        plan.WorkflowKnownObjectIds.Add(oid);
                plan.CurrentStageId = state.StageId;
                plan.CurrentStageName = state.StageName;
                plan.CurrentStageIndex = state.StageIndex;
                plan.StageCount = state.StageCount;
                // The stage is stored under its trimmed id. Starting the same id again replaces
                // the earlier state.
                plan.StageStates[state.StageId] = state;
                activePlanId = plan.Id;
            }
        }

        /// <summary>
        /// Starts a stage with no catalog or snapshot: it has no operation codes, allows
        /// no-mutation completion and uses fixed marker versions. Unlike BeginStage, it does not
        /// clear tickets or change the plan's versions or known object ids.
        /// </summary>
        public void BeginCommonExecutionStage(string planId, string stageId, string stageName, int stageIndex, int stageCount)
        {
            // Blank ids throw, while an unknown plan throws inside the lock below.
            if (String.IsNullOrWhiteSpace(planId) || String.IsNullOrWhiteSpace(stageId))
                throw new ArgumentException("planId/stageId required for common execution stage.");

            lock (planSync)
            {
                if (!plans.TryGetValue(planId, out AIExecutionPlan plan))
                    throw new InvalidOperationException("План выполнения не найден: " + planId);

                AIExecutionStageState state = new AIExecutionStageState
                {
                    StageId = stageId.Trim(),
                    StageName = String.IsNullOrWhiteSpace(stageName) ? stageId.Trim() : stageName.Trim(),
                    StageIndex = Math.Max(1, stageIndex),
                    StageCount = Math.Max(1, stageCount),
                    StartedAtUtc = DateTime.UtcNow,
                    AllowNoMutation = true,
                    RequiredCriteria = new List<string>(),
                    OperationCatalogVersion = "fixed_target_catalog",
                    CatalogOperationCodes = new List<string>(),
                    ModelTreeSnapshotVersion = "grouped_model_reads",
                    SnapshotObjectIds = new List<string>()
                };

                plan.CurrentStageId = state.StageId;
                plan.CurrentStageName = state.StageName;
                plan.CurrentStageIndex = state.StageIndex;
                plan.StageCount = state.StageCount;
                // Creates a case-insensitive stage dictionary if the plan does not have one yet.
                if (plan.StageStates == null) plan.StageStates = new Dictionary<string, AIExecutionStageState>(StringComparer.OrdinalIgnoreCase);
                plan.StageStates[state.StageId] = state;
                activePlanId = plan.Id;
            }
        }

        public void SetCommonExecutionRequiredStages(string planId, IEnumerable<string> stageIds)
        {
            lock (planSync)
            {
                // An unknown or blank plan id is ignored without an error.
                if (String.IsNullOrWhiteSpace(planId) || !plans.TryGetValue(planId, out AIExecutionPlan plan)) return;
                // Only ids known to AIExecutionGroupCatalog are kept, sorted by their catalog
                // Order. OrderBy is stable, so equal orders keep their input order. For example,
                // ids with orders 2 and 1 come out in the order 1, 2.
                List<string> ordered = (stageIds ?? Enumerable.Empty<string>())
                    .Where(stageId => !String.IsNullOrWhiteSpace(stageId))
                    .Select(stageId => stageId.Trim())
                    .Where(AIExecutionGroupCatalog.Contains)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(stageId => { var definition = AIExecutionGroupCatalog.Get(stageId); return definition == null ? Int32.MaxValue : definition.Order; })
                    .ToList();
                // Replaces the whole required-stage list instead of merging with the previous one.
                plan.RequiredStageIds = ordered;
                // The ordered list is mirrored into the scope plan's JSON only when that plan
                // exists.
                if (plan.ScopeExecutionPlan != null)
                    plan.ScopeExecutionPlan["execution_groups"] = new JArray(ordered);
            }
        }

        public void CompleteCommonExecutionStage(string planId, string stageId, bool success, string summary)
        {
            lock (planSync)
            {
                // An unknown plan is ignored without an error.
                if (String.IsNullOrWhiteSpace(planId) || !plans.TryGetValue(planId, out AIExecutionPlan plan)) return;
                // The stage is looked up with stageId exactly as given, although stages are stored
                // under trimmed ids. A stage that is not found is ignored.
                if (plan.StageStates == null || String.IsNullOrWhiteSpace(stageId) || !plan.StageStates.TryGetValue(stageId, out AIExecutionStageState state) || state == null) return;
                state.Summary = summary;
                // A failed stage keeps IsCompleted false, but the summary and the completion time
                // are still recorded.
                state.IsCompleted = success;
                state.CompletedAtUtc = DateTime.UtcNow;
            }
        }
    }
}
