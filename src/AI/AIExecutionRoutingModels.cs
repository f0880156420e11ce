/*
 * Models for the decisions an AI request pipeline makes: request type, execution kind, what
 * information a request needs, and how a prompt relates to earlier conversation. Each is read from
 * snake_case JSON and has a Normalize method that trims and fixes casing. Normalize also clears
 * fields that do not apply to the chosen case, so the Is* and IsValid flags are meant to be read
 * after it. AIInitialRequestResult gathers many of these outcomes in one object, most of them
 * JsonIgnore properties that never enter or leave JSON. AIRequestBranchNaming turns branch enum
 * values into stored names and recognizes those names again.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Sorts a request into information, direct execution or design execution. A manifest is kept
    /// only for direct execution.
    /// </summary>
    public sealed class AIExecutionRoutingDecision
    {
        [JsonProperty("request_type")]
        public string RequestType { get; set; }

        [JsonProperty("execution_kind")]
        public string ExecutionKind { get; set; }

        [JsonProperty("request_domain")]
        public string RequestDomain { get; set; }

        [JsonProperty("manifest")]
        public AIExecutionManifest Manifest { get; set; }

        [JsonIgnore]
        public bool IsInformation
        {
            get { return string.Equals(RequestType, "information", StringComparison.OrdinalIgnoreCase); }
        }

        [JsonIgnore]
        public bool IsExecution
        {
            get { return string.Equals(RequestType, "execution", StringComparison.OrdinalIgnoreCase); }
        }

        [JsonIgnore]
        public bool IsDirect
        {
            // Direct needs both parts: ExecutionKind "DIRECT_EXECUTION" with RequestType
            // "information" is not direct.
            get { return IsExecution && string.Equals(ExecutionKind, "DIRECT_EXECUTION", StringComparison.OrdinalIgnoreCase); }
        }

        [JsonIgnore]
        public bool IsDesign
        {
            get { return IsExecution && string.Equals(ExecutionKind, "DESIGN_EXECUTION", StringComparison.OrdinalIgnoreCase); }
        }

        [JsonIgnore]
        public bool IsValid
        {
            get
            {
                // An execution whose kind is null or unknown is invalid. For example, RequestType
                // "execution" with ExecutionKind null gives false.
                return (IsInformation || IsDirect) || IsDesign;
            }
        }

        public void Normalize()
        {
            // Lowercasing the type and uppercasing the kind matches the literals the flags compare
            // against, although those comparisons ignore case anyway.
            RequestType = string.IsNullOrWhiteSpace(RequestType) ? null : RequestType.Trim().ToLowerInvariant();
            ExecutionKind = string.IsNullOrWhiteSpace(ExecutionKind) ? null : ExecutionKind.Trim().ToUpperInvariant();

            // Only one branch applies. Information clears both kind and manifest, and design drops
            // the manifest. For an invalid combination no branch runs, so any manifest is kept
            // untouched.
            if (IsInformation)
            {
                ExecutionKind = null;
                Manifest = null;
            }
            else if (IsDesign)
            {
                Manifest = null;
            }
            else if (IsDirect)
            {
                if (Manifest != null)
                {
                    // Source is forced to "direct" whatever the JSON said.
                    Manifest.Source = "direct";
                    Manifest.Groups = Manifest.Groups ?? new List<AIExecutionGroupManifest>();
                    // Null groups are skipped, not removed, so the Groups list can still contain
                    // nulls after this.
                    foreach (var group in Manifest.Groups.Where(item => item != null))
                    {
                        group.GroupId = string.IsNullOrWhiteSpace(group.GroupId) ? null : group.GroupId.Trim();
                        group.Targets = group.Targets ?? new List<AIExecutionTargetManifestItem>();
                        group.ModelReads = group.ModelReads ?? new List<AIExecutionModelReadSpec>();
                        // As with groups, null targets stay in the list; only non-null ones are
                        // cleaned.
                        foreach (var target in group.Targets.Where(item => item != null))
                        {
                            target.TargetId = string.IsNullOrWhiteSpace(target.TargetId) ? null : target.TargetId.Trim();
                            target.TargetKind = string.IsNullOrWhiteSpace(target.TargetKind) ? null : target.TargetKind.Trim();
                            // TargetKindAction is the only target field that is also lowercased;
                            // the others are just trimmed, and blank ones become null.
                            target.TargetKindAction = string.IsNullOrWhiteSpace(target.TargetKindAction) ? null : target.TargetKindAction.Trim().ToLowerInvariant();
                            target.ObjectId = string.IsNullOrWhiteSpace(target.ObjectId) ? null : target.ObjectId.Trim();
                            target.ParentTargetId = string.IsNullOrWhiteSpace(target.ParentTargetId) ? null : target.ParentTargetId.Trim();
                            target.ParentObjectId = string.IsNullOrWhiteSpace(target.ParentObjectId) ? null : target.ParentObjectId.Trim();
                        }
                    }
                }
            }

            // Runs after the branching, so the flags reflect normalized values. A blank domain
            // becomes "model_development" only for design and null otherwise, and an explicit
            // domain is lowercased.
            RequestDomain = string.IsNullOrWhiteSpace(RequestDomain) ? (IsDesign ? "model_development" : null) : RequestDomain.Trim().ToLowerInvariant();
        }
    }

    /// <summary>
    /// Has three valid request types, including "user_data", and no execution kind.
    /// </summary>
    public sealed class AIRequestTypeDecision
    {
        [JsonProperty("request_type")]
        public string RequestType { get; set; }

        [JsonIgnore]
        public bool IsInformation
        {
            get { return string.Equals(RequestType, "information", StringComparison.OrdinalIgnoreCase); }
        }

        [JsonIgnore]
        public bool IsExecution
        {
            get { return string.Equals(RequestType, "execution", StringComparison.OrdinalIgnoreCase); }
        }

        [JsonIgnore]
        public bool IsUserData
        {
            get { return string.Equals(RequestType, "user_data", StringComparison.OrdinalIgnoreCase); }
        }

        [JsonIgnore]
        public bool IsValid
        {
            get { return IsInformation || IsExecution || IsUserData; }
        }

        public void Normalize()
        {
            RequestType = string.IsNullOrWhiteSpace(RequestType) ? null : RequestType.Trim().ToLowerInvariant();
        }
    }

    public sealed class AIInformationRoutingDecision
    {
        [JsonProperty("lanmero_knowledge_required")]
        public bool AetKnowledgeRequired { get; set; }

        [JsonProperty("internet_required")]
        public bool InternetRequired { get; set; }

        [JsonProperty("required_read")]
        public string RequiredRead { get; set; }

        [JsonProperty("concept_ids")]
        public List<string> ConceptIds { get; set; }

        [JsonProperty("kb_queries")]
        public List<string> KbQueries { get; set; }

        [JsonProperty("kb_document_ids")]
        public List<string> KbDocumentIds { get; set; }

        [JsonProperty("kb_query")]
        public string KbQuery { get; set; }

        /// <summary>
        /// The only RequiredRead values IsValid accepts; the comparison ignores case.
        /// </summary>
        private static readonly HashSet<string> AllowedReads = new HashSet<string>(
            new[] { "none", "model", "administration" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// KbQuery is not part of this check. For example, knowledge required with only KbQuery set
        /// and all three lists empty gives false.
        /// </summary>
        [JsonIgnore]
        public bool IsValid
        {
            get
            {
                if (string.IsNullOrWhiteSpace(RequiredRead) || !AllowedReads.Contains(RequiredRead)) return false;
                // When knowledge is required, at least one of the three lists must be non-empty.
                if (AetKnowledgeRequired) return (ConceptIds != null && ConceptIds.Count > 0) || (KbQueries != null && KbQueries.Count > 0) || (KbDocumentIds != null && KbDocumentIds.Count > 0);
                // When knowledge is not required, all three lists must be null or empty.
                return (ConceptIds == null || ConceptIds.Count == 0) && (KbQueries == null || KbQueries.Count == 0) && (KbDocumentIds == null || KbDocumentIds.Count == 0);
            }
        }

        public void Normalize()
        {
            // A blank value becomes "none", so after Normalize only an unrecognized value fails
            // the first validity check.
            RequiredRead = string.IsNullOrWhiteSpace(RequiredRead) ? "none" : RequiredRead.Trim().ToLowerInvariant();
            KbQuery = string.IsNullOrWhiteSpace(KbQuery) ? null : KbQuery.Trim();
            // After these calls the lists are never null, which the Clear calls below depend on.
            ConceptIds = NormalizeMaterialIdentifiers(ConceptIds);
            KbQueries = NormalizeMaterialIdentifiers(KbQueries);
            KbDocumentIds = NormalizeMaterialIdentifiers(KbDocumentIds);
            // Clearing everything when knowledge is not required makes the empty-list rule in
            // IsValid hold.
            if (!AetKnowledgeRequired)
            {
                KbQuery = null;
                ConceptIds.Clear();
                KbQueries.Clear();
                KbDocumentIds.Clear();
            }
        }

        /// <summary>
        /// Removes blanks, trims, then drops case-insensitive duplicates and keeps the first. For
        /// example [" a", "A", null, ""] gives ["a"], and null input gives an empty list.
        /// </summary>
        private static List<string> NormalizeMaterialIdentifiers(IEnumerable<string> values)
        {
            return (values ?? Enumerable.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    public sealed class AIConversationRelationResult
    {
        [JsonProperty("relation")]
        public string Relation { get; set; }

        [JsonProperty("history_required")]
        public bool HistoryRequired { get; set; }

        [JsonProperty("history_query")]
        public string HistoryQuery { get; set; }

        [JsonProperty("context_request")]
        public string ContextRequest { get; set; }

        private static readonly HashSet<string> AllowedRelations = new HashSet<string>(new[] {
            "new_request", "continuation", "clarification_answer", "correction",
            "follow_up", "earlier_history_reference", "unclear"
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stores and returns one of four values, and anything else becomes "none". For example,
        /// "Previous_Answer " gives "previous_answer" and "everything" gives "none". Normalize
        /// resets ContextRequest to "none", so this result must be read before Normalize runs.
        /// </summary>
        public string NormalizeContextRequest()
        {
            var normalized = string.IsNullOrWhiteSpace(ContextRequest) ? "none" : ContextRequest.Trim().ToLowerInvariant();
            if (normalized != "none" && normalized != "previous_request" && normalized != "previous_answer" && normalized != "both") normalized = "none";
            ContextRequest = normalized;
            return normalized;
        }

        public void Normalize(string currentPrompt)
        {
            // Membership is checked on the trimmed value, ignoring case, and then the value is
            // lowercased. For example, " Follow_Up" gives "follow_up", while an unknown or blank
            // relation gives "unclear".
            if (string.IsNullOrWhiteSpace(Relation) || !AllowedRelations.Contains(Relation.Trim()))
                Relation = "unclear";
            else
                Relation = Relation.Trim().ToLowerInvariant();

            // This relation always turns history on, whatever the JSON said.
            if (string.Equals(Relation, "earlier_history_reference", StringComparison.OrdinalIgnoreCase))
                HistoryRequired = true;
            // A history query exists only when history is required. If it is blank, the trimmed
            // prompt is used, and a null prompt gives an empty string.
            if (!HistoryRequired)
                HistoryQuery = null;
            else if (string.IsNullOrWhiteSpace(HistoryQuery))
                HistoryQuery = (currentPrompt ?? string.Empty).Trim();
            else
                HistoryQuery = HistoryQuery.Trim();
            ContextRequest = "none";
        }

        /// <summary>
        /// Default result for a prompt with no tie to earlier conversation: no history and no
        /// context request.
        /// </summary>
        public static AIConversationRelationResult NewRequest()
        {
            return new AIConversationRelationResult { Relation = "new_request", HistoryRequired = false, HistoryQuery = null, ContextRequest = "none" };
        }

        public static AIConversationRelationResult Unclear(string currentPrompt)
        {
            return new AIConversationRelationResult { Relation = "unclear", HistoryRequired = false, HistoryQuery = null, ContextRequest = "none" };
        }
    }

    /// <summary>
    /// Only the JsonProperty members are read from or written to JSON; the others stay at their
    /// defaults unless code sets them. List properties start empty rather than null.
    /// </summary>
    public sealed class AIInitialRequestResult
    {
        [JsonProperty("request_domain")]
        public string RequestDomain { get; set; }

        [JsonProperty("internet_required")]
        public bool InternetRequired { get; set; }

        [JsonProperty("preserve_current_user_material")]
        public bool PreserveCurrentUserMaterial { get; set; }

        [JsonProperty("final_answer")]
        public string FinalAnswer { get; set; }

        [JsonIgnore]
        public string RequestedOutcome { get; set; }

        [JsonIgnore]
        public string CompletionKind { get; set; }

        [JsonIgnore]
        public bool FinalAnswerReady { get; set; }

        [JsonProperty("design")]
        public AIInitialDesignDecision Design { get; set; }

        [JsonProperty("required_reads")]
        public List<string> RequiredReads { get; set; } = new List<string>();

        [JsonIgnore]
        public bool CurrentModelReadRequired { get; set; }

        [JsonIgnore]
        public bool AdministrationReadRequired { get; set; }

        [JsonProperty("context_material_refs")]
        public List<string> ContextMaterialRefs { get; set; } = new List<string>();

        [JsonIgnore]
        public bool MutationRequired { get; set; }

        [JsonProperty("explicit_operations")]
        public List<AIExplicitOperationHint> ExplicitOperations { get; set; } = new List<AIExplicitOperationHint>();

        [JsonIgnore]
        public List<string> MaterialDesignDecisions { get; set; } = new List<string>();

        [JsonIgnore]
        public bool OperationsAreFullyDefined { get; set; }

        [JsonIgnore]
        public bool ObjectSynthesisRequired { get; set; }

        [JsonIgnore]
        public bool ValueSynthesisRequired { get; set; }

        [JsonIgnore]
        public string RecommendedProcessing { get; set; }

        [JsonIgnore]
        public List<string> AllowedObjectFamilies { get; set; } = new List<string>();

        [JsonIgnore]
        public string KnowledgeIntent { get; set; }

        [JsonIgnore]
        public string DesignExecutionMode { get; set; }

        [JsonIgnore]
        public string DesignScope { get; set; }

        [JsonIgnore]
        public AISemanticPrimaryObject PrimaryObject { get; set; }

        [JsonIgnore]
        public string ScopeReason { get; set; }

        [JsonIgnore]
        public List<string> RequiredStages { get; set; } = new List<string>();

        [JsonIgnore]
        public List<string> ContractProfiles { get; set; } = new List<string>();

        [JsonIgnore]
        public List<string> ExcludedObjectFamilies { get; set; } = new List<string>();

        [JsonIgnore]
        public string ClassificationReason { get; set; }

        [JsonIgnore]
        public string ExecutionKind { get; set; }

        [JsonIgnore]
        public string DirectAction { get; set; }

        [JsonIgnore]
        public string DirectObjectType { get; set; }

        [JsonIgnore]
        public string DirectObjectName { get; set; }

        [JsonIgnore]
        public string DirectParentObjectType { get; set; }

        [JsonIgnore]
        public string DirectParentObjectName { get; set; }

        [JsonIgnore]
        public int DirectManifestTargetCount { get; set; }

        [JsonIgnore]
        public List<AIDirectExecutionTarget> DirectTargets { get; set; } = new List<AIDirectExecutionTarget>();
    }

    internal static class AIRequestBranchNaming
    {
        /// <summary>
        /// ModelDesignTask gets its stored name fixed explicitly; every other branch is stored
        /// under its enum name.
        /// </summary>
        public static string ToPersistentName(AIRequestBranch branch)
        {
            return branch == AIRequestBranch.ModelDesignTask ? "ModelDesignTask" : branch.ToString();
        }

        /// <summary>
        /// Either stored name counts as the model design branch, compared ignoring case, and null
        /// gives false.
        /// </summary>
        public static bool IsModelDesignTaskName(string requestBranch)
        {
            return string.Equals(requestBranch, "ModelDesignTask", StringComparison.OrdinalIgnoreCase)
                || string.Equals(requestBranch, "GoalBasedTask", StringComparison.OrdinalIgnoreCase);
        }
    }
}
