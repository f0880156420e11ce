/*
 * Keeps the persistent state of a long, multi-stage AI design task and stores it as JSON files on
 * disk. AIHighLevelTaskState.Create seeds a new state from a request classification and a list of
 * stage definitions. It then calls SynchronizeStages, which first runs EnsureDeterministicState:
 * empty containers replace nulls, and old stage summaries are rewritten into compact checkpoint
 * references. The same state renders a markdown progress view of the stages, marking each as done,
 * current or pending. AIHighLevelTaskStateRepository saves the state through a temporary file and
 * loads it back, re-running SynchronizeStages so that older or partial files are normalized the
 * same way as new ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed class AIHighLevelTaskState
    {
        /// <summary>
        /// Caps the narrative text copied out of an old stage summary; for example, a
        /// 2000-character narrative keeps only its first 1500 characters.
        /// </summary>
        private const int MaximumStoredNarrativeSummaryCharacters = 1500;

        public string TaskId { get; set; }
        public string PlanId { get; set; }
        public string OriginalUserRequest { get; set; }
        public string Intent { get; set; }
        public string Scope { get; set; }
        public string SolutionDomain { get; set; }
        public AISemanticPrimaryObject PrimaryObject { get; set; }
        public List<string> AllowedObjectFamilies { get; set; } = new List<string>();
        public List<string> RequiredStages { get; set; } = new List<string>();
        public List<string> ContractProfiles { get; set; } = new List<string>();
        public List<string> ExcludedObjectFamilies { get; set; } = new List<string>();
        public string ScopeReason { get; set; }
        public string RequestBranch { get; set; }
        public string TaskMode { get; set; }
        public string ProgressHeader { get; set; }
        public bool ProhibitImplicitObjectCreation { get; set; }
        /// <summary>
        /// Filled at creation with duplicates removed, so a classification list of 3, 3, 5 is
        /// stored as 3, 5.
        /// </summary>
        public List<int> ExplicitCreationGnTypes { get; set; } = new List<int>();
        public List<string> ExplicitObjectTypeOrder { get; set; } = new List<string>();
        public AISemanticOperationCatalog InitialOperationCatalog { get; set; }
        public AICompactModelTreeSnapshot InitialModelTreeSnapshot { get; set; }
        public AICompactModelTreeSnapshot CurrentModelTreeSnapshot { get; set; }
        public AIDesignCoreProject CoreProject { get; set; }
        public AIDesignCompletedProject CompletedProject { get; set; }
        public AIHighLevelTaskExecutionPlan ExecutionPlan { get; set; }
        public AIExecutionManifest CommonExecutionManifest { get; set; }
        public JObject CommonExecutionGroupResults { get; set; } = new JObject();
        public string Status { get; set; }
        public string CurrentStageId { get; set; }
        public string CurrentStageName { get; set; }
        public List<string> CompletedStageIds { get; set; } = new List<string>();
        /// <summary>
        /// Keys match without regard to case. Values are JSON text; after migration each one is a
        /// compact checkpoint reference, not a full copy of the task data.
        /// </summary>
        public Dictionary<string, string> StageSummaries { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by migration only for stages that have no narrative yet, so an existing narrative
        /// is never overwritten from an old summary.
        /// </summary>
        public Dictionary<string, string> StageNarrativeSummaries { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public JObject ObjectRegistry { get; set; } = new JObject();
        public JArray CompletedOperations { get; set; } = new JArray();
        public JArray VerifiedObjects { get; set; } = new JArray();
        public JObject StageOutputs { get; set; } = new JObject();
        public JArray VerifiedFacts { get; set; } = new JArray();
        public JArray Decisions { get; set; } = new JArray();
        public JArray ResolvedErrors { get; set; } = new JArray();
        public JArray UnresolvedErrors { get; set; } = new JArray();
        public List<AIHighLevelTaskStageSnapshot> Stages { get; set; } = new List<AIHighLevelTaskStageSnapshot>();
        public string LastError { get; set; }
        public List<AIHighLevelTaskProgressRecord> Progress { get; set; } = new List<AIHighLevelTaskProgressRecord>();
        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public string LastSummaryCheckpointStageId { get; set; }

        /// <summary>
        /// Builds a fresh in-progress state. Lists are copied with ToList, so later edits to the
        /// classification's lists do not reach the state. A null classification leaves every
        /// classification-derived field null or empty and turns off the implicit-creation
        /// prohibition. The created and updated timestamps share one UtcNow reading.
        /// </summary>
        public static AIHighLevelTaskState Create(
            string taskId,
            string planId,
            string request,
            string intent,
            AIRequestClassification classification,
            IList<AIHighLevelTaskStageDefinition> stages)
        {
            DateTime now = DateTime.UtcNow;
            AIHighLevelTaskState state = new AIHighLevelTaskState
            {
                TaskId = taskId,
                PlanId = planId,
                OriginalUserRequest = request,
                Intent = intent,
                Scope = classification == null ? null : classification.DesignScope,
                SolutionDomain = classification == null ? null : classification.SolutionDomain,
                PrimaryObject = classification == null || classification.PrimaryObject == null
                    ? null
                    : classification.PrimaryObject.Clone(),
                AllowedObjectFamilies = classification == null || classification.AllowedObjectFamilies == null
                    ? new List<string>()
                    : classification.AllowedObjectFamilies.ToList(),
                RequiredStages = classification == null || classification.RequiredStages == null
                    ? new List<string>()
                    : classification.RequiredStages.ToList(),
                ContractProfiles = classification == null || classification.ContractProfiles == null
                    ? new List<string>()
                    : classification.ContractProfiles.ToList(),
                ExcludedObjectFamilies = classification == null || classification.ExcludedObjectFamilies == null
                    ? new List<string>()
                    : classification.ExcludedObjectFamilies.ToList(),
                ScopeReason = classification == null ? null : classification.ScopeReason,
                RequestBranch = classification == null
                    ? null
                    : AIRequestBranchNaming.ToPersistentName(classification.Branch),
                TaskMode = classification == null ? null : classification.TaskMode,
                ProgressHeader = "Выполнение запроса с проектированием",
                ProhibitImplicitObjectCreation = classification != null
                    && classification.ProhibitImplicitObjectCreation,
                ExplicitCreationGnTypes = classification == null || classification.ExplicitCreationGnTypes == null
                    ? new List<int>()
                    : classification.ExplicitCreationGnTypes.Distinct().ToList(),
                ExplicitObjectTypeOrder = classification == null || classification.ExplicitObjectTypeOrder == null
                    ? new List<string>()
                    : classification.ExplicitObjectTypeOrder.ToList(),
                Status = "in_progress",
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            };
            
            // Must run after the initializer: it builds the stage snapshots and also rewrites
            // SolutionDomain and ContractProfiles from the classification values copied above.
            state.SynchronizeStages(stages);
            
            return state;
        }

        /// <summary>
        /// Replaces every null collection with an empty one, for example after JSON that held
        /// explicit nulls, and then migrates old summaries. The null checks must come first,
        /// because the migration reads StageSummaries and writes StageNarrativeSummaries without
        /// checking them.
        /// </summary>
        public void EnsureDeterministicState()
        {
            if (ObjectRegistry == null)
                ObjectRegistry = new JObject();
            if (CommonExecutionGroupResults == null)
                CommonExecutionGroupResults = new JObject();
            if (CompletedOperations == null)
                CompletedOperations = new JArray();
            if (VerifiedObjects == null)
                VerifiedObjects = new JArray();
            if (StageOutputs == null)
                StageOutputs = new JObject();
            if (VerifiedFacts == null)
                VerifiedFacts = new JArray();
            if (Decisions == null)
                Decisions = new JArray();
            if (ResolvedErrors == null)
                ResolvedErrors = new JArray();
            if (UnresolvedErrors == null)
                UnresolvedErrors = new JArray();
            if (StageSummaries == null)
                StageSummaries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (StageNarrativeSummaries == null)
                StageNarrativeSummaries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Runs on every call, but entries that are already compact are skipped, so repeated
            // calls convert nothing twice.
            MigrateLegacyStageSummaries();
        }

        /// <summary>
        /// Rewrites each old stage summary that held full task data into a small reference object.
        /// That object keeps only version strings, the completed stage list, the next-stage fields
        /// and element counts, for example completed_operation_count 4 where the old entry held
        /// four operations.
        /// </summary>
        private void MigrateLegacyStageSummaries()
        {
            // Iterates over a copied key list because the loop assigns StageSummaries[stageId],
            // and changing the dictionary while enumerating its live Keys would throw.
            foreach (string stageId in StageSummaries.Keys.ToList())
            {
                string raw = StageSummaries[stageId];
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                JObject old;
                // Entries that are not valid JSON objects are left exactly as they were instead of
                // failing the whole load.
                try { old = JObject.Parse(raw); } catch { continue; }
                // Entries already in the compact form are skipped; this is what makes the
                // migration idempotent.
                if (string.Equals(old.Value<string>("summary_kind"), "workflow_checkpoint_reference", StringComparison.OrdinalIgnoreCase))
                    continue;

                string narrative = old.Value<string>("narrative_summary");
                if (!string.IsNullOrWhiteSpace(narrative) && !StageNarrativeSummaries.ContainsKey(stageId))
                    StageNarrativeSummaries[stageId] = narrative.Length <= MaximumStoredNarrativeSummaryCharacters
                        ? narrative
                        : narrative.Substring(0, MaximumStoredNarrativeSummaryCharacters);

                JObject taskPlan = old["task_plan"] as JObject;
                JObject catalog = old["operation_catalog"] as JObject;
                JObject snapshot = old["model_tree_snapshot"] as JObject;
                JObject registry = old["object_registry"] as JObject;
                JArray operations = old["completed_operations"] as JArray;
                JArray objects = old["verified_objects"] as JArray;
                JArray facts = old["verified_facts"] as JArray;
                JArray resolved = old["resolved_errors"] as JArray;
                JArray unresolved = old["unresolved_errors"] as JArray;

                // The values here are deep-cloned or reduced to counts, so the new entry shares no
                // tokens with the parsed old object.
                JObject compact = new JObject
                {
                    ["schema_version"] = "3.0",
                    ["summary_kind"] = "workflow_checkpoint_reference",
                    ["task_id"] = old.Value<string>("task_id") ?? TaskId,
                    ["checkpoint_stage_id"] = old.Value<string>("checkpoint_stage_id") ?? stageId,
                    ["checkpoint_stage_name"] = old.Value<string>("checkpoint_stage_name"),
                    ["created_at_utc"] = old["created_at_utc"] == null ? JValue.CreateNull() : old["created_at_utc"].DeepClone(),
                    ["operation_catalog_version"] = catalog == null ? null : catalog.Value<string>("version"),
                    ["model_tree_snapshot_version"] = snapshot == null ? null : snapshot.Value<string>("version"),
                    ["execution_plan_schema_version"] = taskPlan == null || taskPlan["schema_version"] == null ? JValue.CreateNull() : taskPlan["schema_version"].DeepClone(),
                    ["completed_stage_ids"] = old["completed_stage_ids"] == null ? new JArray() : old["completed_stage_ids"].DeepClone(),
                    ["object_registry_count"] = registry == null ? 0 : registry.Properties().Count(),
                    ["completed_operation_count"] = operations == null ? 0 : operations.Count,
                    ["verified_object_count"] = objects == null ? 0 : objects.Count,
                    ["verified_fact_count"] = facts == null ? 0 : facts.Count,
                    ["resolved_error_count"] = resolved == null ? 0 : resolved.Count,
                    ["unresolved_error_count"] = unresolved == null ? 0 : unresolved.Count,
                    ["next_stage_requirements"] = old["next_stage_requirements"] == null ? new JArray() : old["next_stage_requirements"].DeepClone(),
                    ["next_stage"] = old["next_stage"] == null ? JValue.CreateNull() : old["next_stage"].DeepClone()
                };
                StageSummaries[stageId] = compact.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Replaces Stages entirely with snapshots of the given definitions; a null list yields no
        /// stages. It then normalizes the domain: an empty SolutionDomain takes the first contract
        /// profile, and two specific domain names are mapped to newer ones.
        /// </summary>
        public void SynchronizeStages(IList<AIHighLevelTaskStageDefinition> stages)
        {
            EnsureDeterministicState();
            Stages = (stages ?? new List<AIHighLevelTaskStageDefinition>())
                .Select(stage => new AIHighLevelTaskStageSnapshot
                {
                    StageId = stage.StageId,
                    StageName = stage.StageName,
                    StageIndex = stage.StageIndex,
                    StageCount = stage.StageCount
                })
                .ToList();

            if (CompletedStageIds == null)
                CompletedStageIds = new List<string>();
            if (StageSummaries == null)
                StageSummaries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (StageNarrativeSummaries == null)
                StageNarrativeSummaries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (Progress == null)
                Progress = new List<AIHighLevelTaskProgressRecord>();
            if (AllowedObjectFamilies == null)
                AllowedObjectFamilies = new List<string>();
            if (RequiredStages == null)
                RequiredStages = new List<string>();
            if (ContractProfiles == null)
                ContractProfiles = new List<string>();
            // Example: SolutionDomain empty and profiles payroll_budget_example, x gives domain
            // payroll_budget_example, which the next step maps to budget_plan_forecast.
            if (string.IsNullOrWhiteSpace(SolutionDomain) && ContractProfiles.Count > 0)
                SolutionDomain = ContractProfiles[0];
            if (string.Equals(SolutionDomain, "payroll_budget_example", StringComparison.OrdinalIgnoreCase))
                SolutionDomain = "budget_plan_forecast";
            else if (string.Equals(SolutionDomain, "single_object", StringComparison.OrdinalIgnoreCase))
                SolutionDomain = "general_model";
            // After this step, ContractProfiles holds exactly one entry equal to SolutionDomain,
            // or none when the domain is blank, so any other profiles are dropped.
            ContractProfiles = string.IsNullOrWhiteSpace(SolutionDomain)
                ? new List<string>()
                : new List<string> { SolutionDomain };
            if (ExcludedObjectFamilies == null)
                ExcludedObjectFamilies = new List<string>();
        }

        /// <summary>
        /// Looks up the stage by id, ignoring case, and returns the id of the stage after it in
        /// list order. With stages A, B, C, passing B returns C; passing C, or an unknown id,
        /// returns null.
        /// </summary>
        public string GetNextStageId(string completedStageId)
        {
            int index = Stages.FindIndex(stage => string.Equals(stage.StageId, completedStageId, StringComparison.OrdinalIgnoreCase));
            return index >= 0 && index + 1 < Stages.Count ? Stages[index + 1].StageId : null;
        }

        /// <summary>
        /// Builds the header, one line per stage and the current-action line, and returns them
        /// separately and joined as markdown. Each stage line uses the stored StageIndex, not the
        /// position in the list.
        /// </summary>
        public AIRequestProgressView BuildProgressView()
        {
            string header = string.IsNullOrWhiteSpace(ProgressHeader) ? "Выполнение запроса с проектированием" : ProgressHeader.Trim();
            StringBuilder stages = new StringBuilder();
            foreach (AIHighLevelTaskStageSnapshot stage in Stages)
            {
                bool completed = CompletedStageIds.Contains(stage.StageId, StringComparer.OrdinalIgnoreCase);
                bool isCurrent = string.Equals(CurrentStageId, stage.StageId, StringComparison.OrdinalIgnoreCase);
                if (stages.Length > 0)
                    stages.AppendLine();

                // A completed stage shows the check mark even when it is also the current stage;
                // the arrow appears only for the current stage that is not yet completed.
                string symbol = completed ? "✓" : isCurrent ? "→" : "○";
                string numbered = stage.StageIndex + ". " + stage.StageName;
                stages.Append(symbol + " " + numbered);
            }

            AIHighLevelTaskProgressRecord last = Progress.LastOrDefault();
            string current = last == null ? null : last.Message;
            // A non-empty LastError takes priority over the latest progress message; a fixed
            // waiting text is used only when both are empty.
            if (!string.IsNullOrWhiteSpace(LastError))
                current = "Ошибка этапа: " + LastError;
            if (string.IsNullOrWhiteSpace(current))
                current = "Ожидание следующего действия";
            current = NormalizeProgressLine(current);

            string stageText = stages.ToString();
            // The full text is the header, a blank line, the stage lines, a blank line, a bold
            // label and the current action; the final Trim removes any leading or trailing
            // whitespace.
            StringBuilder fullText = new StringBuilder();
            fullText.AppendLine("### " + header);
            fullText.AppendLine();
            fullText.AppendLine(stageText);
            fullText.AppendLine();
            fullText.AppendLine("**Текущие действия:**");
            fullText.Append(current);

            return new AIRequestProgressView
            {
                HeaderText = header,
                StagesText = stageText,
                CurrentActionText = current,
                FullText = fullText.ToString().Trim()
            };
        }

        public string BuildProgressMarkdown()
        {
            return BuildProgressView().FullText;
        }

        /// <summary>
        /// Turns line breaks into spaces so the action fits on one markdown line, then caps it at
        /// 240 characters. For example, a 300-character message becomes its first 239 characters
        /// plus an ellipsis, 240 in total.
        /// </summary>
        private static string NormalizeProgressLine(string value)
        {
            string normalized = (value ?? string.Empty)
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
            return normalized.Length <= 240 ? normalized : normalized.Substring(0, 239) + "…";
        }
    }

    /// <summary>
    /// Stores one JSON file per task id in a single directory.
    /// </summary>
    public sealed class AIHighLevelTaskStateRepository
    {
        private readonly string directory;

        public AIHighLevelTaskStateRepository(string directory)
        {
            // A blank directory argument falls back to a fixed subfolder of the user's temporary
            // path.
            this.directory = string.IsNullOrWhiteSpace(directory)
                ? Path.Combine(Path.GetTempPath(), "LANMERO", "ai_long_tasks")
                : directory;
        }

        /// <summary>
        /// Returns null when the file is missing, and also on any read or parse error, since the
        /// catch swallows every exception. Callers therefore cannot tell a corrupt file from a task
        /// that does not exist.
        /// </summary>
        public AIHighLevelTaskState Load(string taskId)
        {
            string path = GetPath(taskId);
            if (!File.Exists(path))
                return null;

            try
            {
                AIHighLevelTaskState state =
                    JsonConvert.DeserializeObject<AIHighLevelTaskState>(File.ReadAllText(path, Encoding.UTF8));
                if (state != null)
                {
                    // Stage definitions are rebuilt from the stored snapshots so that
                    // SynchronizeStages can run. That call also fills null collections, migrates
                    // old summaries and normalizes the domain for files written in an older shape.
                    List<AIHighLevelTaskStageSnapshot> loadedStages = state.Stages ?? new List<AIHighLevelTaskStageSnapshot>();
                    state.SynchronizeStages(loadedStages.Select(snapshot => new AIHighLevelTaskStageDefinition
                    {
                        StageId = snapshot.StageId,
                        StageName = snapshot.StageName,
                        StageIndex = snapshot.StageIndex,
                        StageCount = snapshot.StageCount
                    }).ToList());
                }
                return state;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Does nothing for a null state or a blank TaskId. Otherwise it writes the whole state as
        /// indented UTF-8 JSON without a byte-order mark to a .tmp file next to the target, and
        /// then puts that file in place.
        /// </summary>
        public void Save(AIHighLevelTaskState state)
        {
            if (state == null || string.IsNullOrWhiteSpace(state.TaskId))
                return;

            // The directory is created on each save, so the first save works even when the folder
            // does not exist yet.
            Directory.CreateDirectory(directory);
            string path = GetPath(state.TaskId);
            string temp = path + ".tmp";
            string json = JsonConvert.SerializeObject(state, Formatting.Indented);
            File.WriteAllText(temp, json, new UTF8Encoding(false));

            if (File.Exists(path))
            {
                string backup = path + ".bak";
                try
                {
                    // Swaps the temporary file in for the existing one and keeps the old content
                    // as a .bak file until the swap succeeds; the merge-errors flag is true.
                    File.Replace(temp, path, backup, true);
                    try
                    {
                        if (File.Exists(backup))
                            File.Delete(backup);
                    }
                    catch
                    {
                        // The new file is already in place; a leftover backup is harmless.
                    }
                }
                catch
                {
                    // If the replace call fails, the code falls back to deleting the old file and
                    // moving the temporary file in. An exception from either step is not caught
                    // and reaches the caller, leaving the .tmp file on disk.
                    File.Delete(path);
                    File.Move(temp, path);
                }
            }
            else
            {
                // When there is no earlier file, a plain move is enough, because there is nothing
                // to back up.
                File.Move(temp, path);
            }
        }

        /// <summary>
        /// Every character outside ASCII letters, digits, underscore, dot and hyphen becomes an
        /// underscore; for example, the id a/b c maps to a_b_c.json. A null id maps to task.json.
        /// </summary>
        private string GetPath(string taskId)
        {
            string safeName = Regex.Replace(taskId ?? "task", "[^A-Za-z0-9_.-]", "_");
            return Path.Combine(directory, safeName + ".json");
        }
    }
}
