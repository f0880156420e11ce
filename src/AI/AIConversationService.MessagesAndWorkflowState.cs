/*
 * Records which object a successful execution last touched in a history entry's working context,
 * builds the chat message list sent to the model, and assembles that list's system instruction.
 * BuildMessages puts the system instruction first, then any topic material, then up to eight prior
 * turns, then the current prompt. BuildSystemInstruction appends dynamic text blocks chosen by
 * request classification, knowledge intent and task mode, and then any retrieved knowledge chunks.
 * Both methods derive intent from the prompt in the same way when none is passed, so the history
 * cut and the instruction agree. The nested classes hold resolved object context and user-data
 * workflow progress.
 */
using MethodInvoker = System.Windows.Forms.MethodInvoker;
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElveBex.DraroTro;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        /// <summary>
        /// Picks one object from the execution results and copies it into the entry's owner,
        /// physical, legacy and dictionary fields. It returns with the entry unchanged if any input
        /// is null, no result succeeded, no object id is found, or the id is missing from the
        /// role's compact model tree snapshot.
        /// </summary>
        private void UpdateLastWorkingObjectContextFromCommonExecution(
            AIPanelHistoryEntry entry,
            AIExecutionGroupManifest group,
            JObject executionResult)
        {
            if (entry == null || group == null || executionResult == null) return;
            JArray results = executionResult["results"] as JArray;
            // A result counts only when "success" is exactly true; a missing or null flag is
            // skipped. With flags true, false, true, the third item is chosen.
            JObject lastSuccess = results == null
                ? null
                : results.OfType<JObject>()
                    .Where(item => item.Value<bool?>("success") == true)
                    .LastOrDefault();
            if (lastSuccess == null) return;

            string objectId = lastSuccess.Value<string>("resolved_object_id");
            JObject output = lastSuccess["output"] as JObject;
            // A non-blank created id, matched case-insensitively, replaces the resolved id. This
            // makes a freshly created object the working object rather than the object the call
            // resolved against.
            string createdId = output == null ? null : Convert.ToString(output.GetValue("createdGnCode", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(createdId)) objectId = createdId;
            if (string.IsNullOrWhiteSpace(objectId)) return;

            AICompactModelTreeSnapshot snapshot = operationTools.GetCompactModelTreeSnapshot(entry.Role);
            AICompactModelTreeObject compact = snapshot == null || snapshot.Objects == null
                ? null
                : snapshot.Objects.FirstOrDefault(item => item != null && string.Equals(item.ObjectId, objectId, StringComparison.OrdinalIgnoreCase));
            // This return comes before any field is written, so the semantic component fields also
            // keep their earlier values when the object is not in the snapshot.
            if (compact == null) return;

            string targetId = lastSuccess.Value<string>("target_id");
            // A null Targets list is treated as empty. If no target matches target_id, the
            // semantic type and name become null, the definition stays null, and the owner fields
            // are cleared below.
            AIExecutionTargetManifestItem target = (group.Targets ?? new List<AIExecutionTargetManifestItem>())
                .FirstOrDefault(item => item != null && string.Equals(item.TargetId, targetId, StringComparison.OrdinalIgnoreCase));
            entry.LastWorkingSemanticComponentType = target == null ? null : target.TargetKind;
            entry.LastWorkingSemanticComponentName = target == null ? null : (target.Name ?? target.TargetKind);
            AIExecutionTargetDefinition definition = target == null ? null : AIExecutionTargetCatalog.Get(target.TargetKind);
            // The owner is kept only when the catalog has a definition for the target kind and
            // that definition has no GnType. A definition with a GnType, or no definition at all,
            // nulls all three owner fields.
            bool preservesOwner = definition != null && !definition.GnType.HasValue;
            if (preservesOwner)
            {
                entry.LastWorkingOwnerObjectType = compact.ObjectType;
                entry.LastWorkingOwnerObjectName = compact.Name;
                entry.LastWorkingOwnerObjectId = compact.ObjectId;
            }
            else
            {
                entry.LastWorkingOwnerObjectType = null;
                entry.LastWorkingOwnerObjectName = null;
                entry.LastWorkingOwnerObjectId = null;
            }
            // Once the object is found, the physical fields and the legacy aliases below are
            // always overwritten with the snapshot object.
            entry.LastWorkingPhysicalObjectType = compact.ObjectType;
            entry.LastWorkingPhysicalObjectName = compact.Name;
            entry.LastWorkingPhysicalObjectId = compact.ObjectId;
            // Backward-compatible aliases remain physical only.
            entry.LastWorkingObjectType = compact.ObjectType;
            entry.LastWorkingObjectName = compact.Name;
            entry.LastWorkingObjectId = compact.ObjectId;
            // Only the three dictionary GnTypes update the dictionary fields. For any other object
            // the earlier dictionary values are left as they were, not cleared.
            if (compact.GnType == (int)MSHGnTypes.SystemDictionary || compact.GnType == (int)MSHGnTypes.UserDictionary || compact.GnType == (int)MSHGnTypes.UserDictionaryAlias)
            {
                entry.LastWorkingDictionaryType = compact.ObjectType;
                entry.LastWorkingDictionaryName = compact.Name;
                entry.LastWorkingDictionaryId = compact.ObjectId;
            }
        }

        /// <summary>
        /// currentEntry is dereferenced without a check, so it must not be null. A
        /// knownClassification or knownIntent passed in skips reclassifying the prompt inside
        /// BuildSystemInstruction.
        /// </summary>
        private List<AIMessage> BuildMessages(
            AIPanelHistoryEntry currentEntry,
            List<AIKnowledgeBaseChunk> knowledge,
            AIRequestClassification knownClassification = null,
            string knownIntent = null)
        {
            List<AIMessage> messages = new List<AIMessage>
            {
                new AIMessage
                {
                    Role = "system",
                    Content = BuildSystemInstruction(
                        currentEntry.Role,
                        knowledge,
                        currentEntry.Prompt,
                        controller.Workspace.ProhibitImplicitObjectCreation,
                        knownClassification,
                        knownIntent)
                }
            };

            AppendSelectedTopicMaterialMessage(messages, currentEntry);

            // The current entry is removed by ordinal Id match so its prompt is not sent twice. It
            // is appended once, as the last message.
            List<AIPanelHistoryEntry> allPrior = controller.Workspace.GetCurrentEntries()
                .Where(x => x != null && !string.Equals(x.Id, currentEntry.Id, StringComparison.Ordinal))
                .ToList();

            // A long-task general parameters stage gets no prior-turn history;
            // otherwise the last eight prior turns are included.
            string intent = string.IsNullOrWhiteSpace(knownIntent)
                ? DetectKnowledgeIntent(currentEntry.Prompt)
                : knownIntent;
            // With eleven prior entries, Skip(3) keeps entries four to eleven. With five prior
            // entries, Skip(0) keeps all of them.
            List<AIPanelHistoryEntry> helpHistory = string.Equals(
                    intent, "long_task_general_parameters_stage", StringComparison.OrdinalIgnoreCase)
                ? new List<AIPanelHistoryEntry>()
                : allPrior.Skip(Math.Max(0, allPrior.Count - 8)).ToList();

            foreach (AIPanelHistoryEntry item in helpHistory)
            {
                // The prompt and the response are checked separately, so a turn can add only a
                // user message or only an assistant message, and roles need not alternate.
                if (!string.IsNullOrWhiteSpace(item.Prompt))
                    messages.Add(new AIMessage { Role = "user", Content = item.Prompt });

                // Prior responses that look like textual tool calls are skipped.
                if (!string.IsNullOrWhiteSpace(item.Response)
                    && !AIToolCallTextGuard.LooksLikeTextualToolCall(item.Response))
                {
                    messages.Add(new AIMessage { Role = "assistant", Content = item.Response });
                }
            }

            // The current prompt is added even when it is blank.
            messages.Add(new AIMessage { Role = "user", Content = currentEntry.Prompt });
            return messages;
        }

        /// <summary>
        /// Static: classification comes from ClassifyRequest only when none is given, and intent
        /// comes from DetectKnowledgeIntent only when knownIntent is blank. Sections are appended
        /// in a fixed order, so reordering these statements changes the prompt text the model
        /// receives.
        /// </summary>
        private static string BuildSystemInstruction(
            AIRoleGroup role,
            List<AIKnowledgeBaseChunk> knowledge,
            string userPrompt,
            bool prohibitImplicitObjectCreation,
            AIRequestClassification knownClassification = null,
            string knownIntent = null)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AIRoleCatalog.GetSystemPrompt(role));
            sb.Append(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_BLOCK_03"));
            sb.Append(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_BLOCK_04"));
            sb.Append(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_BLOCK_05"));
            string intent = string.IsNullOrWhiteSpace(knownIntent)
                ? DetectKnowledgeIntent(userPrompt)
                : knownIntent;
            AIRequestClassification classification = knownClassification
                ?? ClassifyRequest(userPrompt, prohibitImplicitObjectCreation);
            string taskMode = classification.TaskMode;

            // The operation list is serialized as compact JSON and the codes are joined with ", ".
            // Each line is emitted only when its collection is non-empty.
            if (classification.Branch == AIRequestBranch.ExplicitOperation
                || classification.Branch == AIRequestBranch.ExplicitOperationSequence)
            {
                sb.Append(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_BLOCK_06"));
                if (classification.ExplicitOperations.Count > 0)
                    sb.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_33")
                        + JsonConvert.SerializeObject(classification.ExplicitOperations, Formatting.None) + ".");
                if (classification.ExplicitOperationCodes.Count > 0)
                    sb.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_35")
                        + string.Join(", ", classification.ExplicitOperationCodes) + AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_34"));
            }
            // The branch name and the implicit-creation flag are always stated. The flag is
            // written as the Russian words for "on" or "off".
            sb.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_36")
                + classification.Branch.ToString() + ".");
            sb.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_37")
                + (classification.ProhibitImplicitObjectCreation ? "включен" : "выключен") + ".");
            if (classification.ProhibitImplicitObjectCreation)
                sb.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_38"));
            // The object type order is shown as "A -> B -> C" and only for the sequence branch
            // with at least one entry.
            if (classification.Branch == AIRequestBranch.ExplicitOperationSequence && classification.ExplicitObjectTypeOrder.Count > 0)
            {
                sb.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_39")
                    + string.Join(" -> ", classification.ExplicitObjectTypeOrder) + ".");
            }

            // The intent checks are separate ifs on a single string, so at most one
            // intent-specific block below is appended.
            if (!string.IsNullOrWhiteSpace(intent))
                sb.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_41") + intent + AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_40"));

            if (string.Equals(intent, "web_information_search", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_BLOCK_07"));
            }

            if (string.Equals(intent, "web_research_with_synthesis", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_BLOCK_08"));
            }

            if (string.Equals(intent, "overview_model_complex", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_BLOCK_09"));
            }

            if (string.Equals(intent, "getting_started", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_BLOCK_10"));
            }

            if (string.Equals(intent, "long_task_general_parameters_stage", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_BLOCK_11"));
            }

            if (string.Equals(intent, "configure_report", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_42"));
            }

            if (string.Equals(intent, "execute_general_parameters_operations", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_43"));
            }

            // The information_only fragment is case-insensitive and comes before the task-mode
            // line, which is always appended.
            if (string.Equals(taskMode, "information_only", StringComparison.OrdinalIgnoreCase))
                sb.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_44"));

            sb.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_45")
                + taskMode + ".");

            AppendDictionaryTableCompletenessInstruction(sb, userPrompt, intent);

            // A null or empty list adds nothing, not even the header block. Each chunk gets a
            // bracketed label using the title, or the document id when the title is null, followed
            // by its content on its own lines.
            if (knowledge != null && knowledge.Count > 0)
            {
                sb.Append(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_BLOCK_12"));
                foreach (AIKnowledgeBaseChunk chunk in knowledge)
                {
                    sb.AppendLine(AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_48")
                        + (chunk.DocumentTitle ?? chunk.DocumentId) + AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_47") + (chunk.Heading ?? string.Empty) + AI_SystemPrompts.GetDynamic("S05_AGENT_RUNTIME_TEXT_FRAGMENT_46")
                        + (chunk.ChunkId ?? string.Empty) + "]");
                    sb.AppendLine(chunk.Content ?? string.Empty);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// IsComplete is true only when type, name and id are all non-blank. An id alone does not
        /// count.
        /// </summary>
        private sealed class AIResolvedObjectContext
        {
            public string ObjectType { get; set; }
            public string ObjectName { get; set; }
            public string ObjectId { get; set; }

            public bool IsComplete => !string.IsNullOrWhiteSpace(ObjectType) && !string.IsNullOrWhiteSpace(ObjectName) && !string.IsNullOrWhiteSpace(ObjectId);
        }

        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them without checks.
        /// Token and request counters start at zero.
        /// </summary>
        private sealed class AIUserDataWorkflowState
        {
            public List<AIUserDataTaskProgress> Tasks { get; set; } = new List<AIUserDataTaskProgress>();
            public List<string> PlanningAnswers { get; set; } = new List<string>();
            public string OriginalRequest { get; set; }
            public string DataContextStamp { get; set; }
            public string ReferencedDataContextStamp { get; set; }
            public string PlanningQuestion { get; set; }
            public long TokensUsed { get; set; }
            public int RequestsUsed { get; set; }
        }

        private sealed class AIUserDataTaskProgress
        {
            /// <summary>
            /// Each task starts as "pending", and its answer list starts empty.
            /// </summary>
            public string Status { get; set; } = "pending";
            public JObject Task { get; set; }
            public string Result { get; set; }
            public string Clarification { get; set; }
            public List<string> ClarificationAnswers { get; set; } = new List<string>();
            public string InternetInformation { get; set; }
            public bool InternetResearchCompleted { get; set; }
            public string LastReadDataJson { get; set; }
            public string LastWrittenDataJson { get; set; }
            public string LastWriteOutcomeJson { get; set; }
            public string PreparedFillJson { get; set; }
            public bool NeedsRevision { get; set; }
        }

        /// <summary>
        /// Carries the text shown to the user together with the workflow state, and whether the
        /// workflow stopped to ask for clarification.
        /// </summary>
        private sealed class AIUserDataWorkflowOutcome
        {
            public string Response { get; set; }
            public AIUserDataWorkflowState State { get; set; }
            public bool NeedsClarification { get; set; }
        }

        /// <summary>
        /// Pairs a conversation relation result with a request-type decision so both can be
        /// returned from one step.
        /// </summary>
        private sealed class AICombinedRequestDecision
        {
            public AIConversationRelationResult Relation { get; set; }
            public AIRequestTypeDecision RequestType { get; set; }
        }
    }
}
