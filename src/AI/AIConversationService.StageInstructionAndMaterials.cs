/*
 * Assembles the text that goes into model prompts for a staged high-level task and for the
 * materials attached to a conversation topic. BuildStageSystemInstruction starts from the role's
 * system prompt and adds fragments chosen by the stage id, looked up by key through
 * AI_SystemPrompts.GetDynamic. It then appends task state, stage context and knowledge-base
 * chunks. Topic materials from the controller's workspace are listed as a catalog, checked against
 * the material ids the model returns, and inlined in full or under a character budget when token
 * minimization is on. Smaller helpers map free-form action text to a canonical verb, collect URLs
 * from web_fetch tool calls, and detect prompts that refer back to earlier conversation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        /// <summary>
        /// The output always has the same layout: role prompt, common stage header,
        /// implicit-creation flag, one stage-specific section, task mode and request branch, stage
        /// context, then optional knowledge chunks. Every stage id test ignores case. Exactly one
        /// section of the if/else chain below is emitted, and the first matching test wins.
        /// </summary>
        private static string BuildStageSystemInstruction(AIRoleGroup role, AIHighLevelTaskState state, AIHighLevelTaskStageDefinition stage, List<AIKnowledgeBaseChunk> stageKnowledge)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(AIRoleCatalog.GetSystemPrompt(role));
            builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_04"));
            // The stage id, name, index and count are placed between five fixed fragments, so
            // these fragments and values must keep this order.
            builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_09") + stage.StageId + AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_08") + stage.StageName + AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_07") + stage.StageIndex + AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_06") + stage.StageCount + AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_05"));
            builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_02"));
            // The flag is written here as a Russian on/off word. When it is true, the extra
            // fragment added after the next block repeats it as a rule.
            builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_10") + (state.ProhibitImplicitObjectCreation ? "включена" : "выключена") + ".");
            builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_03"));
            if (state.ProhibitImplicitObjectCreation) builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_11"));
            // These four named stages are tested before IsFinalValidation. A stage flagged as
            // final validation that also has one of these ids, or an execution_ prefix, therefore
            // gets that specific section and not the final-validation one.
            bool isTaskDefinition = string.Equals(stage.StageId, "task_definition", StringComparison.OrdinalIgnoreCase);
            bool isDesignStructure = string.Equals(stage.StageId, "design_structure", StringComparison.OrdinalIgnoreCase);
            bool isDesignCompletion = string.Equals(stage.StageId, "design_completion", StringComparison.OrdinalIgnoreCase);
            bool isScopeStage = string.Equals(stage.StageId, "scope", StringComparison.OrdinalIgnoreCase);
            bool isDesignValidation = string.Equals(stage.StageId, "design_validation", StringComparison.OrdinalIgnoreCase);
            // Computed for every stage but read only in the dictionaries case of the generic
            // branch near the end.
            bool useDictionaryContract = ShouldUseDictionaryDesignSubcontract(state, stage);
            if (isTaskDefinition)
            {
                builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_04"));
                // The stage's required completion criteria are joined with ", " and closed with a
                // period.
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_12") + string.Join(", ", stage.RequiredCompletionCriteria) + ".");
            }
            else if (isDesignStructure)
            {
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_13"));
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_14") + string.Join(", ", stage.RequiredCompletionCriteria) + ".");
            }
            else if (isDesignCompletion)
            {
                builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_05"));
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_15") + string.Join(", ", stage.RequiredCompletionCriteria) + ".");
            }
            else if (isScopeStage)
            {
                builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_06"));
                // A null scope prints "none" and a null reason prints a Russian placeholder. With
                // both null the line reads fragment, "none", fragment, placeholder, ".".
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_17") + ((state.Scope ?? "none") + AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_16") + (state.ScopeReason ?? "не передано")) + ".");
                // The primary object, when present, is serialized by Json.NET as compact
                // single-line JSON so it fits on one prompt line.
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_18") + (state.PrimaryObject == null ? "не задан" : (JsonConvert.SerializeObject(state.PrimaryObject, Formatting.None))) + ".");
                // An empty family list prints a Russian "none" word in place of an empty join.
                // Count is read directly, so both lists must be non-null here.
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_20") + ((state.AllowedObjectFamilies.Count == 0 ? "нет" : string.Join(", ", state.AllowedObjectFamilies)) + AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_19") + ((state.ExcludedObjectFamilies.Count == 0 ? "нет" : string.Join(", ", state.ExcludedObjectFamilies)))) + ".");
                // The solution domain falls back in three steps: SolutionDomain if not blank, else
                // the first contract profile, else a placeholder. For example, SolutionDomain ""
                // with ContractProfiles ["budget"] prints "budget".
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_22") + ((string.IsNullOrWhiteSpace(state.SolutionDomain)
                    ? (state.ContractProfiles == null || state.ContractProfiles.Count == 0
                        ? "не задан"
                        : state.ContractProfiles[0])
                    : state.SolutionDomain)) + AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_21"));
                builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_07"));
                builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_08"));
                builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_09"));
                // Only TaskMode "model_design_only" (any case) yields design_only. Every other
                // value, null included, yields design_and_execute.
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_23") + (string.Equals(state.TaskMode, "model_design_only", StringComparison.OrdinalIgnoreCase) ? "design_only" : "design_and_execute") + ".");
                builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_10"));
                builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_11"));
            }
            else if (isDesignValidation)
            {
                builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_12"));
            }
            else if (stage.StageId != null && stage.StageId.StartsWith("execution_", StringComparison.OrdinalIgnoreCase))
            {
                // All execution stages share this leading fragment, then at most one
                // stage-specific text. An execution_ id not listed below gets only the shared
                // fragment, the executor line and the criteria line.
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_24"));
                if (string.Equals(stage.StageId, "execution_dictionaries", StringComparison.OrdinalIgnoreCase))
                {
                    builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_13"));
                }
                else if (string.Equals(stage.StageId, "execution_globals_selections", StringComparison.OrdinalIgnoreCase))
                {
                    builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_14"));
                }
                else if (string.Equals(stage.StageId, "execution_model_structure", StringComparison.OrdinalIgnoreCase)) builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_25"));
                else if (string.Equals(stage.StageId, "execution_area_layout", StringComparison.OrdinalIgnoreCase)) builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_26"));
                else if (string.Equals(stage.StageId, "execution_calculations", StringComparison.OrdinalIgnoreCase)) builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_27"));
                else if (string.Equals(stage.StageId, "execution_formatting", StringComparison.OrdinalIgnoreCase)) builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_28"));
                else if (string.Equals(stage.StageId, "execution_jobs", StringComparison.OrdinalIgnoreCase)) builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_29"));
                else if (string.Equals(stage.StageId, "execution_reports", StringComparison.OrdinalIgnoreCase)) builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_30"));
                // These four execution stages get the first of the two executor fragments and all
                // other execution stages get the second. StageId is non-null here because the
                // branch condition checked it.
                bool allowsAtomicExecutorSelection = new[] { "execution_dictionaries", "execution_globals_selections", "execution_model_structure", "execution_area_layout" }.Contains(stage.StageId, StringComparer.OrdinalIgnoreCase);
                if (allowsAtomicExecutorSelection) builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_31")); else builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_32"));
                // Null completion criteria become an empty list here, so the join yields an empty
                // string between the two fragments.
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_34") + string.Join(", ", stage.RequiredCompletionCriteria ?? new List<string>()) + AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_33"));
            }
            else if (stage.IsFinalValidation)
            {
                // In design-only mode a single fragment is written, otherwise a longer block.
                if (string.Equals(state.TaskMode, "model_design_only", StringComparison.OrdinalIgnoreCase)) builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_35"));
                else
                {
                    builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_15"));
                }
                // The criteria listed here come from the catalog's task-level criteria for the
                // whole execution plan, not from this stage's own list.
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_36") + string.Join(", ", AIHighLevelTaskStageCatalog.GetTaskCompletionCriteria(state.ExecutionPlan)) + ".");
            }
            else
            {
                // Generic design stages share this block and then get extras keyed by stage id.
                // The tests are separate ifs, but each compares against a different literal, so at
                // most one extra applies.
                builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_16"));
                if (string.Equals(stage.StageId, "general_parameters", StringComparison.OrdinalIgnoreCase))
                {
                    builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_17"));
                }
                if (string.Equals(stage.StageId, "time_periods", StringComparison.OrdinalIgnoreCase))
                {
                    builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_18"));
                }
                if (string.Equals(stage.StageId, "workbooks_and_sheets", StringComparison.OrdinalIgnoreCase))
                {
                    builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_19"));
                }
                if (string.Equals(stage.StageId, "area_structure", StringComparison.OrdinalIgnoreCase))
                {
                    builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_20"));
                }
                if (string.Equals(stage.StageId, "dictionaries", StringComparison.OrdinalIgnoreCase))
                {
                    builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_21"));
                    // The dictionaries stage picks one of two fragments depending on whether the
                    // dictionary design subcontract applies to this state and stage.
                    if (useDictionaryContract) builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_37")); else builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_38"));
                }
                if (string.Equals(stage.StageId, "area_formulas", StringComparison.OrdinalIgnoreCase))
                {
                    builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_22"));
                }
                if (string.Equals(stage.StageId, "area_formatting", StringComparison.OrdinalIgnoreCase)) builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_39"));
                if (string.Equals(stage.StageId, "data_population", StringComparison.OrdinalIgnoreCase)) builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_23"));
                // The same criteria line closes every generic design stage, including ids that
                // matched none of the extras above.
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_40") + string.Join(", ", stage.RequiredCompletionCriteria) + ".");
            }
            // Only null is replaced by the default here; an empty or whitespace TaskMode is
            // printed as it is.
            builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_41") + (state.TaskMode ?? "create_or_complete_solution") + ".");
            builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_42") + (state.RequestBranch ?? "ModelDesignTask") + ".");
            builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_24"));
            // The stage context is placed after the fixed instructions and before any knowledge
            // chunks.
            builder.AppendLine(BuildStageContext(state, stage));
            // The knowledge header is written only when at least one chunk exists. Each chunk then
            // gets a bracketed header line, closed by "]", followed by its content.
            if (stageKnowledge != null && stageKnowledge.Count > 0)
            {
                builder.Append(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_BLOCK_25"));
                foreach (AIKnowledgeBaseChunk chunk in stageKnowledge)
                {
                    // A chunk without a title falls back to its document id, and a missing heading
                    // or chunk id prints as empty.
                    builder.AppendLine(AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_45") + (chunk.DocumentTitle ?? chunk.DocumentId) + AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_44") + (chunk.Heading ?? string.Empty) + AI_SystemPrompts.GetDynamic("S04_DESIGN_STAGE_TEXT_FRAGMENT_43") + (chunk.ChunkId ?? string.Empty) + "]");
                    builder.AppendLine(chunk.Content ?? string.Empty);
                }
            }
            return builder.ToString();
        }
        /// <summary>
        /// Returns null for blank input. Otherwise it returns the catalog's normalized form when
        /// the catalog knows it, and failing that it runs keyword checks on the intent text in a
        /// fixed order where the first hit wins. For example, "create or update" gives "create"
        /// because create is tested before edit, and "verify existing sheet" gives null. When
        /// nothing matches, the catalog's normalized text is returned even though it is not a known
        /// action.
        /// </summary>
        internal static string NormalizePlannedExecutionAction(string action)
        {
            if (string.IsNullOrWhiteSpace(action)) return null;
            string normalized = AIDirectActionCatalog.Normalize(action);
            if (AIDirectActionCatalog.IsKnown(normalized)) return normalized;
            string text = NormalizeIntentText(action);
            // Reuse is tested first so that a reuse step is not captured by the create or edit
            // keywords below. It matches either the exact word or the Russian stem.
            if (string.Equals(text, "reuse", StringComparison.OrdinalIgnoreCase) || ContainsAny(text, "переиспольз")) return "reuse";
            // Read-only wording such as verify, read or existing yields null, meaning the step
            // carries no write action. This check comes before create so that "verify created" is
            // not treated as a create.
            if (string.IsNullOrWhiteSpace(text) || ContainsAny(text, "verify", "read", "existing", "провер")) return null;
            if (ContainsAny(text, "create", "add", "созда", "добав", "сформир")) return "create";
            if (ContainsAny(text, "delete", "remove", "удал")) return "delete";
            if (ContainsAny(text, "move", "перемест", "перенес")) return "move";
            if (ContainsAny(text, "copy", "копир")) return "copy";
            if (ContainsAny(text, "run", "execute", "запуст", "выполн")) return "run";
            if (ContainsAny(text, "configure", "настро")) return "configure";
            if (ContainsAny(text, "edit", "update", "change", "modify", "измен", "редакт")) return "edit";
            return AIDirectActionCatalog.Normalize(action);
        }
        /// <summary>
        /// Lists every workspace topic material except those whose SourceEntryId equals
        /// currentEntryId (case-sensitive), oldest first. It returns null when none remain, so the
        /// caller can leave the section out. Each material gets id, kind, title and source name
        /// (each trimmed to 240 characters), creation time, a one-line preview, a cut flag and one
        /// of two guidance lines.
        /// </summary>
        private string BuildTopicMaterialCatalog(string currentEntryId)
        {
            List<AITopicMaterial> materials = controller.Workspace.GetCurrentTopicMaterials()
                .Where(x => x != null && !string.Equals(x.SourceEntryId, currentEntryId, StringComparison.Ordinal))
                .OrderBy(x => x.CreatedAt)
                .ToList();

            if (materials.Count == 0) return null;

            StringBuilder builder = new StringBuilder();
            foreach (AITopicMaterial material in materials)
            {
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_01") + material.Id);
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_02") + (material.SourceKind ?? "unknown"));
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_03") + TrimText(material.Title, 240));
                if (!string.IsNullOrWhiteSpace(material.SourceName))
                    builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_04") + TrimText(material.SourceName, 240));
                // The "s" format gives the sortable ISO 8601 date-time without time zone.
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_05") + material.CreatedAt.ToString("s"));
                string sourceContent = material.Content ?? string.Empty;
                // CR and LF each become a space, so the preview stays on one line; a CRLF pair
                // becomes two spaces.
                string preview = TrimText(sourceContent.Replace("\r", " ").Replace("\n", " "), MaximumTopicMaterialPreviewCharacters);
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_06") + preview);
                // The replacements above keep the content length. Comparing the raw length with
                // the preview limit therefore reports whether the preview was cut.
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_07") + (sourceContent.Length > MaximumTopicMaterialPreviewCharacters ? "true" : "false"));
                // IsTruncated is the material's own stored flag, separate from the preview cut
                // above, and it chooses which of the two guidance lines is written.
                if (material.IsTruncated)
                {
                    builder.Append(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_BLOCK_01"));
                    builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_09") + material.Id + AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_08"));
                }
                else
                {
                    builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_11") + material.Id + AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_10"));
                }
            }
            // Trimming drops the trailing newline left by the last AppendLine.
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Inlines the text of the current request's attachments, keeping only those that are
        /// loaded as text and non-blank. It returns null when the entry or its list is null, and an
        /// empty string when no attachment qualifies.
        /// </summary>
        private string BuildCurrentUserMaterialContext(AIPanelHistoryEntry entry)
        {
            if (entry == null || entry.AttachedMaterials == null) return null;
            StringBuilder builder = new StringBuilder();
            foreach (AIUserMaterialSnapshot material in entry.AttachedMaterials.Where(x => x != null && x.IsTextLoaded && !string.IsNullOrWhiteSpace(x.Content)))
            {
                string fileName = material.FileName ?? "material";
                string sourceContent = material.Content ?? string.Empty;
                // With token minimization each attachment is capped at 12000 characters; otherwise
                // the whole text is used. For example, a 30000-character file with minimization on
                // includes 12000, and the note below reports 12000 of 30000.
                int charactersToInclude = client.TokenMinimizationEnabled ? Math.Min(12000, sourceContent.Length) : sourceContent.Length;
                // The filter already excludes blank content, so zero only arises for empty text;
                // the guard keeps Substring from being called then.
                string content = charactersToInclude <= 0 ? string.Empty : sourceContent.Substring(0, charactersToInclude);
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_12") + fileName + ":");
                builder.AppendLine(content);
                if (charactersToInclude < sourceContent.Length)
                {
                    // The cut note interleaves the included count, the total length, the file name
                    // and the included count again between fixed fragments, in this order.
                    builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_19") + (charactersToInclude.ToString()) + AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_18") + (sourceContent.Length.ToString()) + AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_17") + (charactersToInclude.ToString()) + AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_16") + AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_15") + fileName + AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_14") + (charactersToInclude.ToString()) + AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_13"));
                }
                else
                {
                    builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_20"));
                }
                // A blank line separates consecutive attachments.
                builder.AppendLine();
            }
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Returns one warning for each material id the model cited that is not among the current
        /// topic's materials, excluding those produced by this entry. It never returns null; with
        /// nothing to check the list is empty.
        /// </summary>
        private List<string> ValidateTopicMaterialReferences(AIInitialRequestResult result, AIPanelHistoryEntry entry)
        {
            List<string> warnings = new List<string>();
            if (result == null || result.ContextMaterialRefs == null || result.ContextMaterialRefs.Count == 0) return warnings;
            HashSet<string> allowed = new HashSet<string>(
                controller.Workspace.GetCurrentTopicMaterials()
                    .Where(x => x != null && !string.Equals(x.SourceEntryId, entry == null ? null : entry.Id, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(x.Id))
                    .Select(x => x.Id),
                StringComparer.OrdinalIgnoreCase);
            // Lookups ignore case. A repeated unknown id produces one warning for each occurrence.
            foreach (string material in result.ContextMaterialRefs)
                if (!allowed.Contains(material))
                    warnings.Add("context_material_refs содержит неизвестный material_id: " + material);
            return warnings;
        }

        /// <summary>
        /// Gathers the ids the entry cited and the ids it produced, drops blanks and
        /// case-insensitive duplicates, and inlines those materials oldest first. With token
        /// minimization a shared character budget applies, and once it is spent later materials get
        /// only reference lines instead of content. For example, with a total budget of 10000 and a
        /// per-item cap of 4000, three 5000-character materials take 4000, 4000 and 2000, and a
        /// fourth gets only its reference.
        /// </summary>
        private string BuildSelectedTopicMaterialContext(AIPanelHistoryEntry entry)
        {
            if (entry == null) return null;
            List<string> ids = new List<string>();
            ids.AddRange(entry.ContextMaterialRefs ?? new List<string>());
            ids.AddRange(entry.ProducedTopicMaterialIds ?? new List<string>());
            ids = ids.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<AITopicMaterial> materials = controller.Workspace.GetTopicMaterialsByIds(ids);
            if (materials.Count == 0) return null;
            StringBuilder builder = new StringBuilder();
            // int.MaxValue without minimization means the exhausted-budget branch is never
            // reached.
            int remainingCharacters = client.TokenMinimizationEnabled ? MaximumTopicMaterialContextCharacters : int.MaxValue;
            foreach (AITopicMaterial material in materials.OrderBy(x => x.CreatedAt))
            {
                if (remainingCharacters <= 0)
                {
                    builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_21") + material.Id);
                    builder.Append(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_BLOCK_02"));
                    builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_23") + material.Id + AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_22"));
                    builder.AppendLine();
                    continue;
                }
                string sourceContent = material.Content ?? string.Empty;
                // Without minimization the full length is used, so no cut note can follow.
                int charactersToInclude = client.TokenMinimizationEnabled ? Math.Min(MaximumTopicMaterialContentPerItem, remainingCharacters) : sourceContent.Length;
                // When the allowance is longer than the content, the whole content is kept.
                string content = sourceContent.Length <= charactersToInclude ? sourceContent : sourceContent.Substring(0, charactersToInclude);
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_24") + material.Id);
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_25") + (material.SourceKind ?? "unknown"));
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_26") + (material.Title ?? string.Empty));
                if (material.SourceReferences != null && material.SourceReferences.Count > 0)
                    builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_27") + string.Join("; ", material.SourceReferences));
                builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_28"));
                builder.AppendLine(content);
                // A material cut here gets a note with the included length. Only an uncut material
                // that carries its own IsTruncated flag gets the other note, so a cut flagged
                // material gets only the first.
                if (content.Length < sourceContent.Length)
                {
                    builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_31") + material.Id + AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_30") + content.Length + AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_29"));
                }
                else if (material.IsTruncated)
                {
                    builder.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_32"));
                }
                builder.AppendLine();
                // The budget falls by the characters actually included; an empty material costs
                // nothing.
                remainingCharacters -= content.Length;
            }
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Adds the selected-materials text to the conversation in place. It does nothing when
        /// there is no text or messages is null. Otherwise the text goes into the first system
        /// message after a blank line, or into a new system message inserted at index 0. Calling it
        /// twice appends the text twice.
        /// </summary>
        private void AppendSelectedTopicMaterialMessage(IList<AIMessage> messages, AIPanelHistoryEntry entry)
        {
            string materialContext = BuildSelectedTopicMaterialContext(entry);
            if (string.IsNullOrWhiteSpace(materialContext) || messages == null) return;
            // The fixed Russian instruction asks the model to infer each material's role from the
            // request and not to replace it with a similar knowledge-base example.
            string instruction = "Материалы пользователя, относящиеся к текущей постановке (включая вложения текущего запроса и явно выбранные материалы темы). Определи их роль по смыслу запроса: это могут быть исходные данные, пример, макет, требования, структура или материал для анализа. Не навязывай материалу тип объекта и не заменяй его похожим примером из базы знаний:\n" + materialContext;
            AIMessage systemMessage = messages.FirstOrDefault(message => message != null && string.Equals(message.Role, "system", StringComparison.OrdinalIgnoreCase));
            if (systemMessage != null)
            {
                systemMessage.Content = (systemMessage.Content ?? string.Empty).TrimEnd() + Environment.NewLine + Environment.NewLine + instruction;
            }
            else messages.Insert(0, new AIMessage { Role = "system", Content = instruction });
        }

        /// <summary>
        /// Collects http and https URLs only from web_fetch calls, matched regardless of case,
        /// searching both the arguments and the result text. Duplicates are removed ignoring case,
        /// and at most 20 are returned in HashSet enumeration order, which is not defined as
        /// insertion order.
        /// </summary>
        private static List<string> ExtractWebSourceReferences(IEnumerable<AIExecutedToolCall> toolCalls)
        {
            HashSet<string> references = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (AIExecutedToolCall call in toolCalls ?? Enumerable.Empty<AIExecutedToolCall>())
            {
                if (call == null || !string.Equals(call.Name, "web_fetch", StringComparison.OrdinalIgnoreCase)) continue;
                // The newline between arguments and results ends any match at the boundary,
                // because the pattern stops at whitespace.
                string text = (call.ArgumentsJson ?? string.Empty) + "\n" + (call.ResultJson ?? string.Empty);
                // A match runs until whitespace, a quote or an angle bracket.
                foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(text, @"https?://[^\s""'<>]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // TrimEnd strips any trailing run of closing brackets and punctuation, so a
                    // match ending in ")." loses both characters.
                    string value = match.Value.TrimEnd(')', ']', '}', ',', '.', ';');
                    if (!string.IsNullOrWhiteSpace(value)) references.Add(value);
                }
            }
            return references.Take(20).ToList();
        }

        /// <summary>
        /// True when the normalized prompt contains any of the Russian marker phrases that point
        /// back to earlier work, and false for blank input. The markers are matched as substrings
        /// ignoring case, so stems such as "предыдущ" match any inflected form.
        /// </summary>
        private static bool ShouldIncludeRecentConversationContext(string prompt)
        {
            string text = NormalizeIntentText(prompt);
            if (string.IsNullOrWhiteSpace(text)) return false;
            string[] references =
            {
                "предыдущ", "ранее", "как раньше", "такой же", "аналогично", "продолжи", "добавь к",
                "измени его", "измени ее", "измени это", "в нем", "в ней", "к нему", "к ней",
                "этот план", "эту модель", "созданный справочник", "созданную область", "то же самое"
            };
            // The markers are matched against NormalizeIntentText output, so a new marker must be
            // written in the same normalized form.
            return references.Any(marker => text.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
