/*
 * Plain data holders for the AI execution pipeline: a plan with its prepared operations and stage
 * states, operation descriptors and catalogs, input tickets, version-parameter snapshots, AI
 * settings, name contracts, runtime targets, request classifications and object-type catalogs.
 * None of the types has behavior. Every list property starts as an empty list, so it can be
 * enumerated without a null check unless something assigns null. AIExecutionPlan ties most of them
 * together: it holds AIPreparedModelOperation items, each with an optional
 * AIModelOperationExecutionResult, and a dictionary of AIExecutionStageState. Many plan fields
 * share name and type with fields of AIRequestClassification or AIExecutionStageState.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using ElveBex.GeneralObjects;

namespace ElveBex.AI
{
    /// <summary>
    /// The operations prepared for one AI request, with the request's classification and the
    /// state of its stages.
    /// </summary>
    public class AIExecutionPlan
    {
        public string Id { get; set; }
        public string RequestId { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public List<AIPreparedModelOperation> Operations { get; set; } = new List<AIPreparedModelOperation>();

        /// <summary>
        /// These four fields describe a source table. SourceCodeColumnIndex picks an entry of
        /// SourceTableColumns and defaults to 0, which is also a valid index, so a 0 alone does not
        /// mean there is no code column.
        /// </summary>
        public bool RequiresDictionaryTableColumnCoverage { get; set; }
        public List<string> SourceTableColumns { get; set; } = new List<string>();
        public int SourceCodeColumnIndex { get; set; }
        public bool SourceTableHasExplicitHierarchy { get; set; }

        /// <summary>
        /// TaskMode, ProhibitImplicitObjectCreation, ExplicitCreationGnTypes,
        /// ExplicitOperationCodes, AllowedDirectOperationCodes and ContextMaterialRefs have fields
        /// of the same name and type on AIRequestClassification.
        /// </summary>
        public string DetectedIntent { get; set; }
        public string TaskMode { get; set; }
        public bool IsHighLevelTask { get; set; }
        /// <summary>
        /// RequestBranch is a plain string, while the classification holds its branch as an
        /// AIRequestBranch.
        /// </summary>
        public string RequestBranch { get; set; }
        public string SemanticDesignScope { get; set; }
        public string SemanticPrimaryObjectFamily { get; set; }
        public List<string> SemanticAllowedObjectFamilies { get; set; } = new List<string>();
        public List<string> SemanticExplicitExclusions { get; set; } = new List<string>();
        public AIRoleGroup InterfaceRole { get; set; }
        public bool ProhibitImplicitObjectCreation { get; set; }
        public List<int> ExplicitCreationGnTypes { get; set; } = new List<int>();
        public List<string> ExplicitOperationCodes { get; set; } = new List<string>();
        public List<string> AllowedDirectOperationCodes { get; set; } = new List<string>();
        public List<string> ContextMaterialRefs { get; set; } = new List<string>();

        /// <summary>
        /// These fields describe a direct request's target as an action, an object type and name,
        /// and an optional parent type and name. DirectTargets holds the same kind of target as a
        /// list.
        /// </summary>
        public string DirectAction { get; set; }
        public string DirectObjectType { get; set; }
        public string DirectObjectName { get; set; }
        public string DirectParentObjectType { get; set; }
        public string DirectParentObjectName { get; set; }
        public List<AIDirectExecutionTarget> DirectTargets { get; set; } = new List<AIDirectExecutionTarget>();
        public bool FullDirectCatalogUnlocked { get; set; }
        /// <summary>
        /// CompletedExplicitObjectTypes is a separate list. These types do not keep it a subset of
        /// ExplicitObjectTypeOrder or free of duplicates.
        /// </summary>
        public List<string> ExplicitObjectTypeOrder { get; set; } = new List<string>();
        public List<string> CompletedExplicitObjectTypes { get; set; } = new List<string>();

        /// <summary>
        /// Design projects and scope plans are kept as untyped JSON, so these types check nothing
        /// about their shape. Each of them is null until it is assigned.
        /// </summary>
        public JObject DesignCoreProject { get; set; }
        public JObject DesignCompletedProject { get; set; }
        public JObject ScopeExecutionPlan { get; set; }
        public JObject PendingScopeExecutionPlan { get; set; }
        /// <summary>
        /// The pending scope plan comes with a reference string and an int version. The version
        /// starts at 0.
        /// </summary>
        public string PendingScopeExecutionPlanRef { get; set; }
        public int PendingScopeExecutionPlanVersion { get; set; }

        public List<string> RequiredStageIds { get; set; } = new List<string>();
        public List<string> RequiredTaskCompletionCriteria { get; set; } = new List<string>();
        /// <summary>
        /// IsCompletionDeclared defaults to false. CompletionSummary and CompletionCheck stay null
        /// until they are set.
        /// </summary>
        public bool IsCompletionDeclared { get; set; }
        public string CompletionSummary { get; set; }
        public JObject CompletionCheck { get; set; }

        /// <summary>
        /// These are plan-wide counters and timestamps, and AIExecutionStageState has fields of the
        /// same names for a single stage. The nullable DateTime fields stay null until set, unlike
        /// CreatedAtUtc, which defaults to DateTime.MinValue.
        /// </summary>
        public int ModelReadCount { get; set; }
        public DateTime? LastMutationUtc { get; set; }
        public DateTime? LastVerificationReadUtc { get; set; }
        public List<string> PendingVerificationObjectIds { get; set; } = new List<string>();
        public string InitialModelSnapshotVersion { get; set; }
        public string CurrentOperationCatalogVersion { get; set; }
        public string CurrentModelSnapshotVersion { get; set; }
        public List<string> WorkflowKnownObjectIds { get; set; } = new List<string>();
        public List<string> IgnoredArguments { get; set; } = new List<string>();

        /// <summary>
        /// CurrentStageIndex and StageCount both default to 0, so a plan with no stage set reads as
        /// stage 0 of 0.
        /// </summary>
        public string CurrentStageId { get; set; }
        public string CurrentStageName { get; set; }
        public int CurrentStageIndex { get; set; }
        public int StageCount { get; set; }
        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so "Design" and "design" address the same
        /// entry. A second Add with either spelling throws, while the indexer replaces the existing
        /// entry.
        /// </summary>
        public Dictionary<string, AIExecutionStageState> StageStates { get; set; }
            = new Dictionary<string, AIExecutionStageState>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One model operation with checked arguments, waiting for (or after) execution.
    /// </summary>
    public class AIPreparedModelOperation
    {
        public string Id { get; set; }
        public string StepId { get; set; }
        public string OperationCode { get; set; }
        public string DisplayName { get; set; }
        public MShOperationTarget Target { get; set; }
        /// <summary>
        /// The arguments are kept as a JSON string, not as a JObject like the plan's JSON fields.
        /// </summary>
        public string ArgumentsJson { get; set; }
        /// <summary>
        /// These three flags have the same names as flags on AIOperationDescriptor.
        /// </summary>
        public bool IsAdministratorOperation { get; set; }
        public bool AddToPendingOperations { get; set; }
        public bool AllowRollback { get; set; }
        public bool PersistsImmediately { get; set; }
        /// <summary>
        /// These three booleans are independent of one another, and all of them default to false.
        /// </summary>
        public bool RequiresConfirmation { get; set; }
        public bool IsConfirmed { get; set; }
        public bool IsExecuted { get; set; }
        /// <summary>
        /// Starts empty, which means the operation lists no dependencies.
        /// </summary>
        public List<string> DependsOnOperationIds { get; set; } = new List<string>();
        public AIOperationPlanItemState State { get; set; }
        /// <summary>
        /// Null until a result is assigned.
        /// </summary>
        public AIModelOperationExecutionResult ExecutionResult { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }

    /// <summary>
    /// Success and IsCancelled are separate flags, and both are false by default. Message,
    /// ErrorText and OutputJson stay null unless they are set.
    /// </summary>
    public class AIModelOperationExecutionResult
    {
        public bool Success { get; set; }
        public bool IsCancelled { get; set; }
        public string Message { get; set; }
        public string ErrorText { get; set; }
        public string OutputJson { get; set; }
    }

    /// <summary>
    /// Pairs a plan with a single HasFailures flag for the whole run.
    /// </summary>
    public class AIExecutionPlanResult
    {
        public AIExecutionPlan Plan { get; set; }
        public bool HasFailures { get; set; }
    }

    /// <summary>
    /// Progress of one stage of a plan.
    /// </summary>
    public class AIExecutionStageState
    {
        public string StageId { get; set; }
        public string StageName { get; set; }
        /// <summary>
        /// StageIndex and StageCount mirror the plan's CurrentStageIndex and StageCount for this
        /// one stage.
        /// </summary>
        public int StageIndex { get; set; }
        public int StageCount { get; set; }
        /// <summary>
        /// StartedAtUtc is not nullable and defaults to DateTime.MinValue. CompletedAtUtc stays
        /// null until it is set.
        /// </summary>
        public DateTime StartedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
        public DateTime? LastMutationUtc { get; set; }
        public DateTime? LastVerificationReadUtc { get; set; }
        public int ModelReadCount { get; set; }
        /// <summary>
        /// IsCompleted is stored apart from CompletedAtUtc, and these types do not keep the two in
        /// step.
        /// </summary>
        public bool IsCompleted { get; set; }
        public bool AllowNoMutation { get; set; }
        public List<string> RequiredCriteria { get; set; } = new List<string>();
        /// <summary>
        /// Two pairs: a catalog version with its operation codes, and a model-tree snapshot version
        /// with its object ids.
        /// </summary>
        public string OperationCatalogVersion { get; set; }
        public List<string> CatalogOperationCodes { get; set; } = new List<string>();
        public string ModelTreeSnapshotVersion { get; set; }
        public List<string> SnapshotObjectIds { get; set; } = new List<string>();
        public List<string> PendingVerificationObjectIds { get; set; } = new List<string>();
        /// <summary>
        /// The JObject fields have the same names as the plan's fields and hold this stage's
        /// copies.
        /// </summary>
        public JObject CompletionCheck { get; set; }
        public JObject StageOutput { get; set; }
        public JObject DesignCoreProject { get; set; }
        public JObject DesignCompletedProject { get; set; }
        public JObject ExecutionPlan { get; set; }
        public string Summary { get; set; }
        public List<string> IgnoredArguments { get; set; } = new List<string>();
    }

    /// <summary>
    /// An operation of the registry as the AI sees it.
    /// </summary>
    public class AIOperationDescriptor
    {
        public string OperationCode { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool IsAdministratorOperation { get; set; }
        public bool AddToPendingOperations { get; set; }
        public bool AllowRollback { get; set; }
        public string RequiredRole { get; set; }
        public string RelatedObjectType { get; set; }
        public string RelatedObjectTypeName { get; set; }
        /// <summary>
        /// RelatedGnType is a non-nullable int that defaults to 0.
        /// AIExecutionObjectTypeDescriptor.GnType, by contrast, is nullable.
        /// </summary>
        public int RelatedGnType { get; set; }
        public string ParentPolicy { get; set; }
        /// <summary>
        /// IsEnabled defaults to false. DisabledReason is a separate string that may be null.
        /// </summary>
        public bool IsEnabled { get; set; }
        public string DisabledReason { get; set; }
        /// <summary>
        /// The schema is held as a raw string, not as parsed JSON.
        /// </summary>
        public string JsonSchema { get; set; }
        /// <summary>
        /// The delegation flag comes with a parent object id and type. Both stay null unless they
        /// are set.
        /// </summary>
        public bool IsDelegatedToParent { get; set; }
        public string DelegatedParentObjectId { get; set; }
        public string DelegatedParentObjectType { get; set; }
    }

    public class AISemanticOperationCatalog
    {
        /// <summary>
        /// Version is a free string. These types give it no ordering or format.
        /// </summary>
        public string Version { get; set; }
        public List<AISemanticOperationDescriptor> Operations { get; set; } = new List<AISemanticOperationDescriptor>();
    }

    public class AISemanticOperationDescriptor
    {
        public string OperationCode { get; set; }
        public string OperationName { get; set; }
        public string OperationDomain { get; set; }
        /// <summary>
        /// PersistenceMode is a string, and SupportsUndo and AddToPendingOperations are independent
        /// booleans.
        /// </summary>
        public string PersistenceMode { get; set; }
        public bool SupportsUndo { get; set; }
        public bool AddToPendingOperations { get; set; }
        public string TargetType { get; set; }
        public string SemanticObjectType { get; set; }
        public string SemanticObjectName { get; set; }
        public string SemanticAction { get; set; }
        public string SemanticIntent { get; set; }
        public List<string> RequiredRuntimeParameters { get; set; } = new List<string>();
        public List<string> NonImpliedExtensions { get; set; } = new List<string>();
        public string JsonSchema { get; set; }
        /// <summary>
        /// The follow-up is named by both a code and a name, and either may be null.
        /// </summary>
        public string RequiredNameFollowUpOperationCode { get; set; }
        public string RequiredNameFollowUpOperationName { get; set; }
    }

    /// <summary>
    /// Issued when the AI reads an operation's input contract; the later call must match it.
    /// </summary>
    public class AIOperationInputTicket
    {
        public string Id { get; set; }
        /// <summary>
        /// PlanId and StageId point to the plan and stage by their string ids, and the ticket holds
        /// no object references to them.
        /// </summary>
        public string PlanId { get; set; }
        public string StageId { get; set; }
        public string OperationCode { get; set; }
        public string DirectTargetId { get; set; }
        public string ExecutionTargetId { get; set; }
        /// <summary>
        /// ExecutionTarget is stored next to ExecutionTargetId, and ArgumentTemplate is untyped
        /// JSON.
        /// </summary>
        public MShOperationTarget ExecutionTarget { get; set; }
        public JObject ArgumentTemplate { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }

    public class AIVersionParametersSnapshot
    {
        public string RequestedVersionCode { get; set; }
        public bool SelectedVersionFound { get; set; }
        public string ReadStatus { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// ParameterCount and ActiveParameterCount are stored values, not computed from Parameters,
        /// so they can differ from Parameters.Count and from the number of items whose IsActive is
        /// true.
        /// </summary>
        public int ParameterCount { get; set; }
        public int ActiveParameterCount { get; set; }
        public List<AIVersionParameterSnapshotItem> Parameters { get; set; } = new List<AIVersionParameterSnapshotItem>();
    }

    public class AIVersionParameterSnapshotItem
    {
        public string ParameterCode { get; set; }
        public string DataCode { get; set; }
        public string FormulaIdent { get; set; }
        public string Name { get; set; }
        public string DataType { get; set; }
        /// <summary>
        /// Rights is a plain int.
        /// </summary>
        public int Rights { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Both values are typed object and may hold any CLR value, or null.
        /// </summary>
        public object DevelopmentValue { get; set; }
        public object SelectedVersionValue { get; set; }
    }

    /// <summary>
    /// AI settings kept with the parameters: on/off, log, knowledge base folder, LLM profiles.
    /// </summary>
    public class AIParametersData
    {
        /// <summary>
        /// SchemaVersion defaults to 0.
        /// </summary>
        public int SchemaVersion { get; set; }
        public bool IsAI { get; set; }
        public bool IsAILog { get; set; }
        public string KnowledgeBasePath { get; set; }
        /// <summary>
        /// ActiveProfileId is a string. Nothing here makes it match the Id of an entry in Profiles.
        /// </summary>
        public string ActiveProfileId { get; set; }
        public List<LLMProfile> Profiles { get; set; } = new List<LLMProfile>();
    }

    /// <summary>
    /// The name an explicit create operation must give its object, checked after execution.
    /// </summary>
    public class AIExpectedObjectNameContract
    {
        public string CreateOperationCode { get; set; }
        public string EditDescriptionOperationCode { get; set; }
        /// <summary>
        /// The expected name and the formula identifier are separate strings, and either may be
        /// null.
        /// </summary>
        public string ExpectedName { get; set; }
        public string ExpectedFormulaIdent { get; set; }
    }

    /// <summary>
    /// A manifest target as the running stage sees it, with the operations that serve it.
    /// </summary>
    public class AIExecutionRuntimeTarget
    {
        public string TargetId { get; set; }
        public string TargetKind { get; set; }
        public string TargetKindAction { get; set; }
        public string ObjectId { get; set; }
        /// <summary>
        /// SelectedOperationCode holds a single code, while PrimaryOperationCodes is a list.
        /// Nothing here requires the selected code to be in that list.
        /// </summary>
        public string SelectedOperationCode { get; set; }
        public List<string> PrimaryOperationCodes { get; set; } = new List<string>();
    }

    /// <summary>
    /// How a request was classified: its branch, explicit operations and design scope.
    /// </summary>
    public class AIRequestClassification
    {
        public AIRequestBranch Branch { get; set; }
        public string TaskMode { get; set; }
        public string ClassificationReason { get; set; }
        public bool HasExplicitExecutionRequest { get; set; }
        /// <summary>
        /// AllActionsExplicit and ExplicitActionCount are stored separately from the
        /// explicit-operation lists, so they are not derived from those lists' lengths.
        /// </summary>
        public bool AllActionsExplicit { get; set; }
        public int ExplicitActionCount { get; set; }
        public List<string> ExplicitOperationCodes { get; set; } = new List<string>();
        public List<string> ExplicitOperationNames { get; set; } = new List<string>();
        public List<AIExplicitOperationHint> ExplicitOperations { get; set; } = new List<AIExplicitOperationHint>();
        public List<string> AllowedDirectOperationCodes { get; set; } = new List<string>();
        public bool ProhibitImplicitObjectCreation { get; set; }
        public List<int> ExplicitCreationGnTypes { get; set; } = new List<int>();
        public List<string> ExplicitObjectTypeOrder { get; set; } = new List<string>();
        /// <summary>
        /// RequiresSynthesis defaults to false and SynthesisScopes starts empty. Neither one is
        /// derived from the other.
        /// </summary>
        public bool RequiresSynthesis { get; set; }
        public List<string> SynthesisScopes { get; set; } = new List<string>();

        public string DirectAction { get; set; }
        public string DirectObjectType { get; set; }
        public string DirectObjectName { get; set; }
        public string DirectParentObjectType { get; set; }
        public string DirectParentObjectName { get; set; }
        public List<AIDirectExecutionTarget> DirectTargets { get; set; } = new List<AIDirectExecutionTarget>();

        public string DesignScope { get; set; }
        public string SolutionDomain { get; set; }
        /// <summary>
        /// PrimaryObject stays null unless it is set.
        /// </summary>
        public AISemanticPrimaryObject PrimaryObject { get; set; }
        public List<string> AllowedObjectFamilies { get; set; } = new List<string>();
        public List<string> ExcludedObjectFamilies { get; set; } = new List<string>();
        public List<string> RequiredStages { get; set; } = new List<string>();
        public List<string> ContractProfiles { get; set; } = new List<string>();
        public string ScopeReason { get; set; }
        public List<string> ContextMaterialRefs { get; set; } = new List<string>();
    }

    public class AIExecutionObjectTypeCatalog
    {
        public List<AIExecutionObjectTypeDescriptor> ObjectTypes { get; set; } = new List<AIExecutionObjectTypeDescriptor>();
    }

    public class AIExecutionObjectTypeDescriptor
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public string OwnerType { get; set; }
        /// <summary>
        /// GnType is nullable here, so null can mark a type that has no GnType, unlike the
        /// descriptor's int RelatedGnType.
        /// </summary>
        public int? GnType { get; set; }
        public string DesignLevel { get; set; }
        /// <summary>
        /// PlannedObjectAllowed is a flag stored apart from PlannedObjectActions.
        /// </summary>
        public bool PlannedObjectAllowed { get; set; }
        public List<string> PlannedObjectActions { get; set; } = new List<string>();
        public List<string> DirectActions { get; set; } = new List<string>();
        public List<string> SemanticActions { get; set; } = new List<string>();
    }
}
