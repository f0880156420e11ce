/*
 * Assembles the JSON context and the chat messages that a language model receives during design
 * stages. BuildDesignCompletionCurrentModelContext keeps the live snapshot objects whose GnType
 * belongs to the core project or to one of the required completion stages. It projects them
 * through CreateCompactDesignObjectProjection, regroups the completion objects under their parent
 * containers and attaches saved dictionary selections. It also adds measure and version-parameter
 * lists when their stages are required. BuildStageRuntimeContextInstruction turns the stage, the
 * catalogs and that context into prompt text, and BuildStageMessages prefixes it with the stage
 * system instruction to form one system message and one user message. Type labels are resolved
 * from the snapshot's type schemas, then from MSHGnTypes enum names, then from the object's own
 * ObjectType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using ElveBex.DraroTro;
using Newtonsoft.Json;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        /// <summary>
        /// Null state, null snapshot or null object lists give empty sets rather than exceptions.
        /// The optional measure and parameter sections appear only when their stage id is among the
        /// required stages.
        /// </summary>
        private JObject BuildDesignCompletionCurrentModelContext(
            AICompactModelTreeSnapshot modelSnapshot,
            AIHighLevelTaskState state,
            AIRoleGroup role)
        {
            // The set is case-insensitive. A null state or null RequiredStages gives an empty set,
            // so no completion GnTypes are collected and neither optional section is added.
            HashSet<string> completionStages = new HashSet<string>(state == null || state.RequiredStages == null
                    ? Enumerable.Empty<string>()
                    : state.RequiredStages,
                StringComparer.OrdinalIgnoreCase);
            // Null and deleted objects are dropped here, so every later list sees only live
            // objects. This includes the parent lookup for containers.
            List<AICompactModelTreeObject> currentObjects = (modelSnapshot == null
                    ? new List<AICompactModelTreeObject>()
                    : modelSnapshot.Objects ?? new List<AICompactModelTreeObject>())
                .Where(item => item != null && !item.IsDeleted)
                .ToList();
            // Definitions without a GnType are skipped; only their numeric GnTypes enter the set.
            HashSet<int> coreGnTypes = new HashSet<int>(
                AIExecutionTargetCatalog.GetForDesignCoreProject()
                    .Where(definition =>
                        definition != null && definition.GnType.HasValue)
                    .Select(definition => definition.GnType.Value));
            HashSet<int> completionGnTypes = new HashSet<int>();
            // The loop walks the stage catalog, not completionStages. A required stage id that the
            // catalog does not list therefore contributes no GnTypes.
            foreach (string stageId in AIDesignCompletionStageCatalog.GetAll())
            {
                if (!completionStages.Contains(stageId)) continue;

                foreach (AIExecutionTargetDefinition definition
                    in AIExecutionTargetCatalog.GetForDesignCompletionStage(stageId))
                    if (definition != null && definition.GnType.HasValue)
                        completionGnTypes.Add(definition.GnType.Value);
            }

            // The "objects" array covers core and completion types together, while the
            // per-container grouping below uses completion types only.
            HashSet<int> allCall2GnTypes = new HashSet<int>(coreGnTypes);
            allCall2GnTypes.UnionWith(completionGnTypes);

            List<AICompactModelTreeObject> existingCandidates = currentObjects
                .Where(item => allCall2GnTypes.Contains(item.GnType)).ToList();
            List<AICompactModelTreeObject> currentCompletionObjects = currentObjects
                .Where(item => completionGnTypes.Contains(item.GnType)).ToList();
            Dictionary<int, string> semanticTypeByGn =
                BuildSnapshotSemanticTypeMap(modelSnapshot);
            // Objects with a blank ParentId are left out of this grouping, though they still
            // appear in "objects". Parent ids are grouped case-insensitively, so "A1" and "a1"
            // form one group keyed by the first id seen.
            JArray existingByContainer = new JArray(currentCompletionObjects
                .Where(item => !string.IsNullOrWhiteSpace(item.ParentId))
                .GroupBy(item => item.ParentId, StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    // The parent is searched among live objects only. A deleted or absent parent
                    // leaves container_type, container_gn_type and container_name null.
                    AICompactModelTreeObject parent = currentObjects.FirstOrDefault(item =>
                        string.Equals(item.ObjectId, group.Key, StringComparison.OrdinalIgnoreCase));
                    // container_type uses the snapshot semantic map and otherwise the parent's
                    // ObjectType, without the enum-name fallback that the projection applies.
                    return new JObject
                    {
                        ["container_id"] = group.Key,
                        ["container_type"] = parent == null
                            ? null
                            : semanticTypeByGn.TryGetValue(parent.GnType, out string containerType)
                                ? containerType
                                : parent.ObjectType,
                        ["container_gn_type"] = parent?.GnType,
                        ["container_name"] = parent?.Name,
                        ["candidates"] = CreateCompactDesignObjectProjection(group, modelSnapshot)
                    };
                }));

            // These JObjects become result["objects"] and are annotated in place below. The
            // container groups hold separate projections and do not receive saved_selection_facts.
            JArray currentCandidates = CreateCompactDesignObjectProjection(
                existingCandidates, modelSnapshot);
            // Only Attrs and Measure objects with a non-blank id are sent for saved-selection
            // lookup. Duplicate ids are removed case-insensitively.
            List<string> dictionaryObjectIds = currentObjects
                .Where(item => item != null
                               && (item.GnType == (int)MSHGnTypes.Attrs
                                   || item.GnType == (int)MSHGnTypes.Measure)
                               && !string.IsNullOrWhiteSpace(item.ObjectId))
                .Select(item => item.ObjectId)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            JObject dictionarySelections = operationTools.GetCurrentDictionarySavedSelectionsForDesign(
                role, dictionaryObjectIds);
            // Each projected candidate is matched to a saved selection by object_id, ignoring
            // case. Candidates that are not dictionary objects simply find no entry.
            foreach (JObject candidate in currentCandidates.OfType<JObject>())
            {
                string candidateId = candidate.Value<string>("object_id");
                // A blank id or a null selections object skips the lookup instead of calling
                // GetValue.
                JToken selection = !string.IsNullOrWhiteSpace(candidateId)
                    && dictionarySelections != null
                        ? dictionarySelections.GetValue(candidateId, StringComparison.OrdinalIgnoreCase)
                        : null;
                // A deep copy is attached, so the returned JSON does not share nodes with
                // dictionarySelections.
                if (selection != null)
                    candidate["saved_selection_facts"] = selection.DeepClone();
            }

            // required_stages keeps catalog order, not the order in state.RequiredStages. For
            // example, {"b","a"} is emitted as a,b when the catalog lists a first.
            JObject result = new JObject
            {
                ["statement"] = AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_49"),
                ["call1_current_model_preserved"] = true,
                ["model_version"] = modelSnapshot == null ? null : modelSnapshot.Version,
                ["required_stages"] = new JArray(AIDesignCompletionStageCatalog.GetAll()
                    .Where(completionStages.Contains)),
                ["objects"] = currentCandidates,
                ["existing_candidates_by_container"] = existingByContainer
            };
            // Measures are read only when formula_completion is required.
            if (completionStages.Contains("formula_completion"))
            {
                MShModelMeasuresPage snapshot =
                    operationTools.GetCurrentModelMeasuresForDesign(role);
                // A read counts as ok only when the page exists and its Error is blank. Otherwise
                // the status is "unavailable" and the list is empty.
                bool measuresOk = snapshot != null && string.IsNullOrWhiteSpace(snapshot.Error);
                result["common_variables_status"] = measuresOk ? "ok" : "unavailable";
                // The error is a fixed code when no page came back and the page's own Error text
                // otherwise.
                result["common_variables_error"] = measuresOk
                    ? null
                    : snapshot == null
                        ? "measure_read_unavailable"
                        : snapshot.Error;
                // Null Values is treated as empty, and deleted measures are excluded.
                result["common_variables"] = measuresOk ? new JArray(
                    (snapshot.Values ?? new List<MShModelMeasureInfo>())
                    .Where(item => item != null && !item.IsDeleted)
                    .Select(item => new JObject
                    {
                        ["object_id"] = item.ValCode,
                        ["name"] = item.ShortName,
                        ["formula_ident"] = item.MeasureIdnt,
                        ["measure_type"] = item.MeasureType,
                        ["area_code"] = item.AreaCode
                    })) : new JArray();
            }
            // Version parameters are read only when selection_materialization is required.
            if (completionStages.Contains("selection_materialization"))
            {
                AIVersionParametersSnapshot versionSnapshot =
                    operationTools.GetCurrentVersionParametersForDesign(role);
                // "ok" is compared ignoring case. Any other ReadStatus marks the read as failed.
                bool parametersOk = versionSnapshot != null
                    && string.Equals(versionSnapshot.ReadStatus, "ok",
                        StringComparison.OrdinalIgnoreCase);
                // A failed read reports the snapshot's own ReadStatus, or "unavailable" when the
                // snapshot or its status is null. For example, ReadStatus "denied" yields status
                // "denied" and error = versionSnapshot.Error.
                result["common_parameters_status"] = parametersOk
                    ? "ok" : versionSnapshot?.ReadStatus ?? "unavailable";
                result["common_parameters_error"] = parametersOk
                    ? null : versionSnapshot == null
                        ? "version_parameters_read_unavailable" : versionSnapshot.Error;
                // Only active, non-null parameters are listed, and a null Parameters list counts
                // as empty.
                result["common_parameters"] = parametersOk ? new JArray(
                    (versionSnapshot.Parameters ?? new List<AIVersionParameterSnapshotItem>())
                    .Where(item => item != null && item.IsActive)
                    .Select(item => new JObject
                    {
                        ["parameter_code"] = item.ParameterCode,
                        ["name"] = item.Name,
                        ["formula_ident"] = item.FormulaIdent,
                        ["data_type"] = item.DataType
                    })) : new JArray();
                // Role candidates are computed only from a successful read; a failed read yields
                // an empty array.
                result["parameter_semantic_role_candidates"] = parametersOk
                    ? BuildVersionParameterSemanticRoleCandidates(versionSnapshot)
                    : new JArray();
            }

            return result;
        }

        /// <summary>
        /// Returns a one-element array describing the plan_start role. Every active parameter is
        /// listed with two flags, and a parameter code is recommended only when exactly one
        /// parameter passes both checks.
        /// </summary>
        private static JArray BuildVersionParameterSemanticRoleCandidates(
            AIVersionParametersSnapshot snapshot)
        {
            List<AIVersionParameterSnapshotItem> activeParameters =
                (snapshot == null
                    ? new List<AIVersionParameterSnapshotItem>()
                    : snapshot.Parameters ?? new List<AIVersionParameterSnapshotItem>())
                .Where(item => item != null && item.IsActive)
                .ToList();
            JArray candidates = new JArray();
            foreach (AIVersionParameterSnapshotItem item in activeParameters)
            {
                // Null fields become empty strings and are trimmed, so the comparisons below never
                // see null.
                string formulaIdent = (item.FormulaIdent ?? string.Empty).Trim();
                string name = (item.Name ?? string.Empty).Trim();
                // Lowercasing and folding ё to е let both spellings of a name match the Cyrillic
                // fragments below.
                string normalizedName = name.ToLowerInvariant().Replace('ё', 'е');
                // A parameter matches when its trimmed formula ident equals FIRST_PLAN_DATE or
                // plan_start ignoring case, or when its name contains "план" together with "перв"
                // or "начал". For example, "Первая дата плана" normalizes to "первая дата плана"
                // and matches.
                bool semanticMatch =
                    string.Equals(formulaIdent, "FIRST_PLAN_DATE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(formulaIdent, "plan_start", StringComparison.OrdinalIgnoreCase)
                    || (normalizedName.Contains("план")
                        && (normalizedName.Contains("перв")
                            || normalizedName.Contains("начал")));
                // Compatibility is checked against the plan_start role, so only TEXT-typed
                // parameters pass.
                bool compatible = IsVersionParameterRoleDataTypeCompatible(
                    "plan_start", item.DataType);

                candidates.Add(new JObject
                {
                    ["parameter_code"] = item.ParameterCode,
                    ["name"] = item.Name,
                    ["formula_ident"] = item.FormulaIdent,
                    ["data_type"] = item.DataType,
                    ["semantic_match"] = semanticMatch,
                    ["data_type_compatible"] = compatible
                });
            }

            // The flags are read back from the JObjects built above; a candidate must be true on
            // both to count.
            List<JObject> exactCandidates = candidates
                .OfType<JObject>()
                .Where(item => item.Value<bool?>("semantic_match") == true
                               && item.Value<bool?>("data_type_compatible") == true)
                .ToList();

            // With zero or with two or more exact candidates, recommended_parameter_code is JSON
            // null. For example, two TEXT parameters whose names both match give no
            // recommendation.
            return new JArray(new JObject
            {
                ["semantic_role"] = "plan_start",
                ["required_value_kind"] = "temporal_dictionary_element_code",
                ["compatible_data_types"] = new JArray("TEXT"),
                ["recommended_parameter_code"] = exactCandidates.Count == 1
                    ? new JValue(exactCandidates[0].Value<string>("parameter_code"))
                    : JValue.CreateNull(),
                ["candidates"] = candidates
            });
        }

        /// <summary>
        /// Any role other than plan_start is always compatible. For plan_start, only a data type
        /// equal to TEXT after trimming, ignoring case, passes, so a null or empty type fails.
        /// </summary>
        internal static bool IsVersionParameterRoleDataTypeCompatible(
            string semanticRole,
            string dataType)
        {
            return !string.Equals(semanticRole, "plan_start", StringComparison.OrdinalIgnoreCase)
                   || string.Equals((dataType ?? string.Empty).Trim(), "TEXT",
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps semantic type names to GnTypes in two ways: through snapshot type schemas whose
        /// normalized TypeName is requested, and through names that parse as MSHGnTypes.
        /// </summary>
        private static HashSet<int> ResolveSnapshotGnTypes(
            AICompactModelTreeSnapshot snapshot,
            IEnumerable<string> semanticObjectTypes)
        {
            // Requested names are normalized first, and blank results are discarded. Matching is
            // case-insensitive.
            HashSet<string> requested = new HashSet<string>(
                (semanticObjectTypes ?? Enumerable.Empty<string>())
                    .Select(AIScopeObjectTypeCatalog.NormalizeKnownType)
                    .Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);
            HashSet<int> result = new HashSet<int>();
            var schemas = snapshot == null
                ? new List<AIModelObjectTypeSchema>()
                : snapshot.TypeSchemas ?? new List<AIModelObjectTypeSchema>();
            foreach (AIModelObjectTypeSchema schema in schemas)
            {
                // Null schemas are skipped, and so is a null or missing TypeSchemas list, which is
                // handled above.
                if (schema == null) continue;
                string semanticType = AIScopeObjectTypeCatalog
                    .NormalizeKnownType(schema.TypeName);
                if (!string.IsNullOrWhiteSpace(semanticType)
                    && requested.Contains(semanticType))
                    result.Add(schema.GnType);
            }
            // This pass adds enum-based GnTypes even when the snapshot carries no schema for them.
            // Because result is a set, duplicates from both passes collapse.
            foreach (string value in requested)
            {
                if (Enum.TryParse(value, true, out MSHGnTypes type))
                    result.Add(Convert.ToInt32(type));
            }
            return result;
        }

        /// <summary>
        /// Builds a GnType-to-semantic-type lookup from the snapshot schemas. An empty or null
        /// snapshot gives an empty map.
        /// </summary>
        private static Dictionary<int, string> BuildSnapshotSemanticTypeMap(
            AICompactModelTreeSnapshot snapshot)
        {
            var result = new Dictionary<int, string>();
            var schemas = snapshot == null
                ? new List<AIModelObjectTypeSchema>()
                : snapshot.TypeSchemas ?? new List<AIModelObjectTypeSchema>();
            foreach (AIModelObjectTypeSchema schema in schemas)
            {
                if (schema == null) continue;
                string semanticType = AIScopeObjectTypeCatalog.NormalizeKnownType(schema.TypeName);
                // When the schema name does not normalize to a known type, the MSHGnTypes name is
                // used if the GnType is defined there. Otherwise the schema is left out.
                if (string.IsNullOrWhiteSpace(semanticType)
                    && Enum.IsDefined(typeof(MSHGnTypes), schema.GnType))
                    semanticType = ((MSHGnTypes)schema.GnType).ToString();
                // A later schema with the same GnType overwrites an earlier one.
                if (!string.IsNullOrWhiteSpace(semanticType))
                    result[schema.GnType] = semanticType;
            }
            return result;
        }

        /// <summary>
        /// Produces compact JSON rows sorted by GnType and then Name. target_kind prefers the
        /// core-catalog kind for the GnType and falls back to the semantic type.
        /// </summary>
        private static JArray CreateCompactDesignObjectProjection(
            IEnumerable<AICompactModelTreeObject> objects,
            AICompactModelTreeSnapshot snapshot)
        {
            Dictionary<int, string> semanticTypeByGn =
                BuildSnapshotSemanticTypeMap(snapshot);
            // Grouping before ToDictionary keeps the first definition per GnType. Without it, two
            // core definitions sharing a GnType would make ToDictionary throw.
            Dictionary<int, string> coreTargetKindByGn =
                AIExecutionTargetCatalog.GetForDesignCoreProject()
                    .Where(definition => definition != null && definition.GnType.HasValue)
                    .GroupBy(definition => definition.GnType.Value)
                    .ToDictionary(
                        group => group.Key,
                        group => group.First().TargetKind);
            // Null objects are skipped. Names use the default string ordering, so a null Name
            // sorts before any text.
            return new JArray((objects ?? Enumerable.Empty<AICompactModelTreeObject>())
                .Where(item => item != null)
                .OrderBy(item => item.GnType)
                .ThenBy(item => item.Name)
                .Select(item =>
            {
                // Types missing from the snapshot map fall back to the enum name when defined, and
                // otherwise to the object's ObjectType.
                if (!semanticTypeByGn.TryGetValue(item.GnType, out string semanticType))
                {
                    semanticType = Enum.IsDefined(
                            typeof(MSHGnTypes),
                            item.GnType)
                        ? ((MSHGnTypes)item.GnType).ToString()
                        : item.ObjectType;
                }

                // A missing GnType leaves coreTargetKind null, which the blank check below turns
                // into the semantic type.
                coreTargetKindByGn.TryGetValue(
                    item.GnType,
                    out string coreTargetKind);
                return new JObject
                {
                    ["object_id"] = item.ObjectId,
                    ["target_kind"] = string.IsNullOrWhiteSpace(coreTargetKind)
                        ? semanticType
                        : coreTargetKind,
                    ["object_type"] = semanticType,
                    ["gn_type"] = item.GnType,
                    ["name"] = item.Name,
                    ["formula_ident"] = item.FormulaIdent,
                    ["parent_id"] = item.ParentId
                };
            }));
        }

        /// <summary>
        /// Only the task_definition and design_completion stage ids, compared ignoring case, count
        /// as design exposure. A null stage falls to the general branch.
        /// </summary>
        private static string BuildStageRuntimeContextInstruction(
            AISemanticOperationCatalog operationCatalog,
            AICompactModelTreeSnapshot modelSnapshot,
            AIHighLevelTaskState state = null,
            AIHighLevelTaskStageDefinition stage = null,
            AIExecutionObjectTypeCatalog scopeObjectCatalog = null,
            JObject designCurrentModelContext = null)
        {
            bool taskDefinitionStage = stage != null
                && string.Equals(stage.StageId, "task_definition", StringComparison.OrdinalIgnoreCase);
            bool designCompletionStage = stage != null
                && string.Equals(stage.StageId, "design_completion", StringComparison.OrdinalIgnoreCase);
            bool designExposure = taskDefinitionStage || designCompletionStage;
            StringBuilder runtime = new StringBuilder();
            runtime.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_CONTEXT_FRAGMENT_01"));
            // Design stages are labeled semantic_design and all others semantic.
            runtime.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_CONTEXT_FRAGMENT_02")
                               + (designExposure ? "semantic_design" : "semantic"));
            // A null catalog is reported as not_exposed_to_design, and a catalog without a version
            // as none.
            runtime.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_CONTEXT_FRAGMENT_03")
                               + (operationCatalog == null ? "not_exposed_to_design" : operationCatalog.Version ?? "none"));
            if (taskDefinitionStage)
            {
                runtime.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_CONTEXT_FRAGMENT_04"));
                runtime.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_CONTEXT_FRAGMENT_05") + JsonConvert.SerializeObject(BuildDesignStructureCoreObjectCatalogProjection(scopeObjectCatalog), Formatting.None));
            }
            else if (designCompletionStage)
            {
                runtime.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_CONTEXT_FRAGMENT_06"));
                // Missing state or RequiredStages serializes as an empty JSON array, so the
                // fragment always carries valid JSON.
                runtime.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_CONTEXT_FRAGMENT_07")
                                   + JsonConvert.SerializeObject(state != null
                                       && state.RequiredStages != null
                    ? state.RequiredStages
                    : new List<string>(), Formatting.None));
                // A missing CoreProject is sent as an empty JSON object.
                runtime.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_CONTEXT_FRAGMENT_08")
                                   + JsonConvert.SerializeObject(state != null && state.CoreProject != null
                                       ? state.CoreProject : new JObject(), Formatting.None));
                runtime.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_CONTEXT_FRAGMENT_09")
                                   + JsonConvert.SerializeObject(BuildDesignCompletionObjectCatalogProjection(scopeObjectCatalog, state), Formatting.None));
            }
            else
            {
                runtime.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_CONTEXT_FRAGMENT_10"));
            }

            // The compact current-model context replaces the raw snapshot only for design stages
            // and only when it is supplied.
            if (designExposure && designCurrentModelContext != null)
            {
                runtime.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_CONTEXT_FRAGMENT_11"));
                runtime.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_CONTEXT_FRAGMENT_12")
                                   + designCurrentModelContext.ToString(Formatting.None));
            }
            else
            {
                // A null snapshot is serialized as a new snapshot whose Version is "unavailable",
                // so the model still receives a JSON object.
                runtime.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_CONTEXT_FRAGMENT_13")
                                   + JsonConvert.SerializeObject(modelSnapshot ?? new AICompactModelTreeSnapshot { Version = "unavailable" }, Formatting.None));
            }

            // Append rather than AppendLine means the instruction ends without a trailing newline.
            runtime.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_CONTEXT_BLOCK_01"));
            return runtime.ToString();
        }

        /// <summary>
        /// entry and stage must be non-null, since entry.Role, entry.Prompt and stage.StageName are
        /// dereferenced here.
        /// </summary>
        private List<AIMessage> BuildStageMessages(
            AIPanelHistoryEntry entry,
            AIHighLevelTaskState state,
            AIHighLevelTaskStageDefinition stage,
            List<AIKnowledgeBaseChunk> stageKnowledge,
            AISemanticOperationCatalog operationCatalog = null,
            AICompactModelTreeSnapshot modelSnapshot = null,
            AIExecutionObjectTypeCatalog scopeObjectCatalog = null,
            JObject designCurrentModelContext = null)
        {
            // Trailing whitespace is trimmed before two newlines are added, so exactly one blank
            // line separates the stage instruction from the runtime context.
            string systemInstruction = BuildStageSystemInstruction(entry.Role, state, stage, stageKnowledge)
                .TrimEnd() + Environment.NewLine + Environment.NewLine
                + BuildStageRuntimeContextInstruction(
                    operationCatalog,
                    modelSnapshot,
                    state,
                    stage,
                    scopeObjectCatalog,
                    designCurrentModelContext);
            // The user message holds the labeled prompt followed by a sentence restricting the
            // model to the named current stage.
            return new List<AIMessage>
            {
                new AIMessage { Role = "system", Content = systemInstruction },
                new AIMessage
                {
                    Role = "user",
                    Content = AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_MESSAGE_LABEL_01") + entry.Prompt
                              + "\n\nВыполни только текущий этап «" + stage.StageName + "»." + AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_50")
                }
            };
        }
    }
}
