/*
 * Decides which extra contracts apply to a high-level task stage and builds the JSON context for
 * the task-definition step. Each of the three Should… predicates returns false unless the state,
 * the stage and the execution plan are present and the stage id matches one of its expected ids.
 * Only then does it inspect the plan's architecture or subcontracts.
 * IsDictionaryDesignSubcontractChunk recognises knowledge-base chunks by document id or by chunk
 * id substring. BuildTaskDefinitionCurrentModelContext gathers the model snapshot, saved
 * selections, measures, version parameters, panel history and attached materials through
 * operationTools and helper methods into one JObject. Failed measure and parameter reads appear as
 * status and error fields in that object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElveBex.DraroTro;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        /// <summary>
        /// Returns true only for the "workbooks_and_sheets" stage, and only when at least one
        /// worksheet of any workbook in the plan architecture has an instance scope mode of
        /// "dependent_on_parent_context", compared case-insensitively.
        /// </summary>
        private static bool ShouldUseDependentSheetSelectionContract(
            AIHighLevelTaskState state,
            AIHighLevelTaskStageDefinition stage)
        {
            if (state == null
                || stage == null
                || state.ExecutionPlan == null
                || !string.Equals(stage.StageId, "workbooks_and_sheets", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The ?. chain yields null when Architecture or Workbooks is null, and "== true" turns
            // that null into false. Null workbooks are skipped, and a null worksheet list counts
            // as empty.
            return state.ExecutionPlan.Architecture?.Workbooks?
                .Where(item => item != null)
                .SelectMany(item => item.Worksheets ?? new List<AIHighLevelTaskWorksheetArchitecture>())
                .Any(sheet => sheet != null
                    && sheet.InstanceScope != null
                    && string.Equals(
                        sheet.InstanceScope.Mode,
                        "dependent_on_parent_context",
                        StringComparison.OrdinalIgnoreCase)) == true;
        }

        /// <summary>
        /// Applies to both the "area_structure" and "execution_area_layout" stages, but in both
        /// cases it inspects only the subcontracts whose StageId is "area_structure".
        /// </summary>
        private static bool ShouldUseAreaAxisFilterContract(
            AIHighLevelTaskState state,
            AIHighLevelTaskStageDefinition stage)
        {
            if (state == null
                || stage == null
                || state.ExecutionPlan == null
                || (!string.Equals(stage.StageId, "area_structure", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(stage.StageId, "execution_area_layout", StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            // A subcontract qualifies when its UserDefinedDetails has axis_filter_policy
            // "required" or axis_filter_required true. For example, policy "optional" with
            // axis_filter_required true still qualifies, because the boolean is checked after a
            // policy mismatch. A missing flag reads as false, and null Subcontracts gives false
            // through "== true".
            return state.ExecutionPlan.Subcontracts?
                .Where(item => item != null
                    && string.Equals(item.StageId, "area_structure", StringComparison.OrdinalIgnoreCase))
                .Any(item =>
                {
                    if (item.UserDefinedDetails == null)
                    {
                        return false;
                    }

                    string policy = item.UserDefinedDetails.Value<string>("axis_filter_policy");
                    if (string.Equals(policy, "required", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    return item.UserDefinedDetails.Value<bool?>("axis_filter_required").GetValueOrDefault();
                }) == true;
        }

        /// <summary>
        /// Used for the "area_formulas" or "execution_calculations" stage; true when any selection
        /// requirement in the calculation design has element_scope "groups" or include_totals set
        /// to true.
        /// </summary>
        private static bool ShouldUseHierarchyFormulaCalculationContract(
            AIHighLevelTaskState state,
            AIHighLevelTaskStageDefinition stage)
        {
            if (state == null
                || stage == null
                || state.ExecutionPlan == null
                || (!string.Equals(stage.StageId, "area_formulas", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(stage.StageId, "execution_calculations", StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            var design = state.ExecutionPlan.Architecture?.CalculationDesign;
            // A missing design, or a selection_requirements value that is not an array, falls back
            // to an empty JArray, so Any returns false. Array entries that are not objects are
            // dropped by OfType.
            return ((design?["selection_requirements"] as JArray) ?? new JArray()).OfType<JObject>()
                .Any(requirement => string.Equals(requirement.Value<string>("element_scope"), "groups", StringComparison.OrdinalIgnoreCase)
                    || requirement.Value<bool?>("include_totals").GetValueOrDefault());
        }

        /// <summary>
        /// Matches either of the two dictionary-design identifiers exactly against DocumentId,
        /// case-insensitively. Failing that, it looks for either identifier anywhere inside
        /// ChunkId. For example, ChunkId "ai_long_task_dictionary_design_subcontract#2" matches
        /// even when DocumentId differs.
        /// </summary>
        private static bool IsDictionaryDesignSubcontractChunk(AIKnowledgeBaseChunk chunk)
        {
            if (chunk == null)
            {
                return false;
            }

            bool idMatches =
                string.Equals(chunk.DocumentId, "ai_contracts_long_tasks_03_dictionary_design_subcontract", StringComparison.OrdinalIgnoreCase)
                || string.Equals(chunk.DocumentId, "ai_long_task_dictionary_design_subcontract", StringComparison.OrdinalIgnoreCase);
            if (idMatches)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(chunk.ChunkId))
            {
                return false;
            }

            return chunk.ChunkId.IndexOf("ai_contracts_long_tasks_03_dictionary_design_subcontract", StringComparison.OrdinalIgnoreCase) >= 0
                || chunk.ChunkId.IndexOf("ai_long_task_dictionary_design_subcontract", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Assembles the current-model part of the task-definition context. It covers projected
        /// design objects with their saved selections and the status of the relation working
        /// object. It also adds measures, version parameters, relevant history previews and a
        /// summary of available sources with tool guidance.
        /// </summary>
        private JObject BuildTaskDefinitionCurrentModelContext(
            AICompactModelTreeSnapshot modelSnapshot,
            AIResolvedObjectContext relationWorkingObject,
            AIRoleGroup role,
            AIPanelHistoryEntry currentEntry)
        {
            // A null snapshot gives an empty list. Deleted objects are removed here, so the
            // relation-object lookup below treats a deleted object as not found.
            List<AICompactModelTreeObject> sourceObjects = modelSnapshot?.Objects ?? new List<AICompactModelTreeObject>();
            List<AICompactModelTreeObject> objects = sourceObjects.Where(item => item != null && !item.IsDeleted).ToList();
            // Collects the GnType values of the design-core execution targets; only objects whose
            // GnType is in this set are projected into "objects".
            var callOneGnTypes = new HashSet<int>(AIExecutionTargetCatalog.GetForDesignCoreProject()
                .Where(definition => definition != null && definition.GnType.HasValue)
                .Select(definition => definition.GnType.Value));
            JArray projectObjects = CreateCompactDesignObjectProjection(
                objects.Where(item => callOneGnTypes.Contains(item.GnType)),
                modelSnapshot);
            // Saved selections are requested only for owners of GnType 6 or 8 that are also in the
            // design-core set. Their ids are deduplicated case-insensitively and blank ids are
            // skipped.
            var savedSelectionOwnerGnTypes = new HashSet<int> { 6, 8 };
            List<string> savedSelectionOwners = objects
                .Where(item => item != null
                    && savedSelectionOwnerGnTypes.Contains(item.GnType)
                    && callOneGnTypes.Contains(item.GnType)
                    && !string.IsNullOrWhiteSpace(item.ObjectId))
                .Select(item => item.ObjectId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            JObject currentSavedSelections = operationTools.GetCurrentDictionarySavedSelectionsForDesign(role, savedSelectionOwners);
            // Attaches saved_selection_facts to each projected object by a case-insensitive lookup
            // of its object_id. Objects without an id, or without an entry, are left unchanged.
            // DeepClone keeps the added token separate from currentSavedSelections.
            foreach (JObject item in projectObjects.OfType<JObject>())
            {
                string objectId = item.Value<string>("object_id");
                if (string.IsNullOrWhiteSpace(objectId))
                {
                    continue;
                }
                JToken selectionFacts = currentSavedSelections == null
                    ? null
                    : currentSavedSelections.GetValue(objectId, StringComparison.OrdinalIgnoreCase);
                if (selectionFacts != null)
                {
                    item["saved_selection_facts"] = selectionFacts.DeepClone();
                }
            }
            // Default result when there is no complete relation working object to compare against
            // the current model.
            JObject objectStatus = new JObject
            {
                ["status"] = "no_structured_reference"
            };
            if (relationWorkingObject != null && relationWorkingObject.IsComplete)
            {
                // Looks the previous object up by id, case-insensitively, among the non-deleted
                // objects only.
                AICompactModelTreeObject current = objects.FirstOrDefault(item =>
                    string.Equals(item.ObjectId, relationWorkingObject.ObjectId, StringComparison.OrdinalIgnoreCase));
                // Not found: the status becomes "changed" with reason
                // object_not_found_in_current_model. It carries the previous identity and an
                // instruction text.
                if (current == null)
                {
                    objectStatus = new JObject
                    {
                        ["status"] = "changed",
                        ["reason"] = "object_not_found_in_current_model",
                        ["previous"] = new JObject
                        {
                            ["object_id"] = relationWorkingObject.ObjectId,
                            ["object_type"] = relationWorkingObject.ObjectType,
                            ["name"] = relationWorkingObject.ObjectName
                        },
                        ["instruction"] = AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_46")
                    };
                }
                else
                {
                    // A type or name difference counts only when the previous value is non-blank,
                    // and comparison ignores case. For example, a previous name "Sales" against a
                    // current "sales" stays "current", while a blank previous name never marks a
                    // change.
                    bool typeChanged = !string.IsNullOrWhiteSpace(relationWorkingObject.ObjectType)
                        && !string.Equals(current.ObjectType, relationWorkingObject.ObjectType, StringComparison.OrdinalIgnoreCase);
                    bool nameChanged = !string.IsNullOrWhiteSpace(relationWorkingObject.ObjectName)
                        && !string.Equals(current.Name, relationWorkingObject.ObjectName, StringComparison.OrdinalIgnoreCase);
                    objectStatus = new JObject
                    {
                        ["status"] = typeChanged || nameChanged ? "changed" : "current",
                        ["previous"] = new JObject
                        {
                            ["object_id"] = relationWorkingObject.ObjectId,
                            ["object_type"] = relationWorkingObject.ObjectType,
                            ["name"] = relationWorkingObject.ObjectName
                        },
                        ["current"] = new JObject
                        {
                            ["object_id"] = current.ObjectId,
                            ["object_type"] = current.ObjectType,
                            ["name"] = current.Name,
                            ["formula_ident"] = current.FormulaIdent,
                            ["parent_id"] = current.ParentId
                        }
                    };
                    if (typeChanged || nameChanged)
                    {
                        objectStatus["reason"] = "relation_context_identity_changed";
                    }
                }
            }

            // Measures count as available only when the page is non-null and its Error is blank.
            // Null or deleted measures are skipped, and each remaining one is projected to its id,
            // name, formula identifier, type and area code.
            var measures = new JArray();
            MShModelMeasuresPage measurePage = operationTools.GetCurrentModelMeasuresForDesign(role);
            bool measuresAvailable = measurePage != null && string.IsNullOrWhiteSpace(measurePage.Error);
            if (measuresAvailable)
            {
                foreach (MShModelMeasureInfo measure in measurePage.Values ?? new List<MShModelMeasureInfo>())
                {
                    if (measure == null || measure.IsDeleted)
                    {
                        continue;
                    }
                    measures.Add(new JObject
                    {
                        ["object_id"] = measure.ValCode,
                        ["name"] = measure.ShortName,
                        ["formula_ident"] = measure.MeasureIdnt,
                        ["measure_type"] = measure.MeasureType,
                        ["area_code"] = measure.AreaCode
                    });
                }
            }

            // Parameters count as available only when ReadStatus equals "ok", ignoring case. Null
            // or inactive parameters are skipped.
            var parameters = new JArray();
            AIVersionParametersSnapshot versionParameters = operationTools.GetCurrentVersionParametersForDesign(role);
            bool parametersAvailable = versionParameters != null && string.Equals(versionParameters.ReadStatus, "ok", StringComparison.OrdinalIgnoreCase);
            if (parametersAvailable)
            {
                foreach (AIVersionParameterSnapshotItem parameter in versionParameters.Parameters ?? new List<AIVersionParameterSnapshotItem>())
                {
                    if (parameter == null || !parameter.IsActive)
                    {
                        continue;
                    }
                    parameters.Add(new JObject
                    {
                        ["parameter_code"] = parameter.ParameterCode,
                        ["name"] = parameter.Name,
                        ["formula_ident"] = parameter.FormulaIdent,
                        ["data_type"] = parameter.DataType
                    });
                }
            }

            // Semantic role candidates are built only from a successful parameter read; otherwise
            // an empty array is sent.
            JArray parameterSemanticRoleCandidates = parametersAvailable
                ? BuildVersionParameterSemanticRoleCandidates(versionParameters)
                : new JArray();

            // Asks for at most 3 earlier history entries related to the current prompt. A null
            // current entry passes a null prompt.
            List<AIPanelHistoryEntry> relevantPreviousEntries = FindRelevantPreviousHistoryEntries(
                currentEntry == null ? null : currentEntry.Prompt,
                currentEntry,
                null,
                3);
            // Prompt and response previews are shortened by BuildConversationRelationPreview with
            // limits of 240 and 360.
            JObject topicContext = new JObject
            {
                ["status"] = relevantPreviousEntries.Count == 0
                    ? "no_relevant_history"
                    : "relevant_history",
                ["items"] = new JArray(
                    relevantPreviousEntries.Select(item => new JObject
                    {
                        ["entry_id"] = item.Id,
                        ["prompt_preview"] = BuildConversationRelationPreview(item.Prompt, 240),
                        ["response_preview"] = BuildConversationRelationPreview(item.Response, 360)
                    }))
            };

            // A missing material list becomes empty, and null materials are dropped, so the counts
            // below include real items only.
            var attachedMaterials = currentEntry?.AttachedMaterials == null
                ? new List<AIUserMaterialSnapshot>()
                : currentEntry.AttachedMaterials.Where(item => item != null).ToList();

            // The task-definition context must keep themes and attachments distinct:
            // panel history is a collection of past themes, while current materials
            // belong only to the current user request.
            JArray attachmentProjection = new JArray(attachedMaterials.Select(material => new JObject
            {
                ["material_ref"] = string.IsNullOrWhiteSpace(material.FileName) ? "material" : material.FileName,
                ["file_name"] = material.FileName,
                ["text_available"] = material.IsTextLoaded,
                ["text_characters"] = material.Content == null ? 0 : material.Content.Length
            }));

            // The history and attachment availability flags and tool guidance follow from the
            // counts above. For example, zero relevant entries tells the model not to search
            // history again. The knowledge base is always reported as available.
            JObject sourceContext = new JObject
            {
                ["history"] = new JObject
                {
                    ["available"] = relevantPreviousEntries.Count > 0,
                    ["summary"] = relevantPreviousEntries.Count == 0
                        ? "Релевантная история текущей темы не найдена runtime."
                        : "Runtime нашел " + relevantPreviousEntries.Count + " релевантных предыдущих элементов; compact previews переданы в topic_context.items.",
                    ["tool_policy"] = relevantPreviousEntries.Count > 0
                        ? "topic_history_* доступны для точечного чтения исходника при необходимости."
                        : "topic_history_* не нужны: повторный поиск отсутствующей релевантной истории запрещен."
                },
                ["attached_materials"] = new JObject
                {
                    ["available"] = attachedMaterials.Count > 0,
                    ["summary"] = attachedMaterials.Count == 0
                        ? "Присоединенные материалы к текущему запросу отсутствуют."
                        : "К текущему запросу присоединено материалов: " + attachedMaterials.Count + ".",
                    ["items"] = attachmentProjection,
                    ["tool_policy"] = attachedMaterials.Count > 0
                        ? AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_47")
                        : "material tools не требуются."
                },
                ["knowledge_base"] = new JObject
                {
                    ["available"] = true,
                    ["tool_policy"] = "KB tools доступны всегда как методический/технический источник."
                }
            };

            // The error fields are null on success. On failure, a null source gives a fixed
            // "…_read_unavailable" code, otherwise the source's own Error is used.
            // common_parameters_status falls back to the raw ReadStatus, or "unavailable" when the
            // snapshot is null. For example, ReadStatus "partial" gives the status "partial" and
            // copies versionParameters.Error.
            return new JObject
            {
                ["statement"] = AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_48"),
                ["model_version"] = modelSnapshot?.Version,
                ["relation_context_update"] = objectStatus,
                ["objects"] = projectObjects,
                ["common_variables_status"] = measuresAvailable ? "ok" : "unavailable",
                ["common_variables_error"] = measuresAvailable
                    ? null
                    : measurePage == null ? "measure_read_unavailable" : measurePage.Error,
                ["common_variables"] = measures,
                ["common_parameters_status"] = parametersAvailable ? "ok" : (versionParameters?.ReadStatus ?? "unavailable"),
                ["common_parameters_error"] = parametersAvailable
                    ? null
                    : versionParameters == null ? "version_parameters_read_unavailable" : versionParameters.Error,
                ["common_parameters"] = parameters,
                ["parameter_semantic_role_candidates"] = parameterSemanticRoleCandidates,
                ["topic_context"] = topicContext,
                ["source_context"] = sourceContext
            };
        }
    }
}
