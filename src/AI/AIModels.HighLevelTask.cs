using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace ElveBex.AI
{
    /// <summary>
    /// One stage of a high-level (design) task.
    /// </summary>
    public class AIHighLevelTaskStageDefinition
    {
        public string StageId { get; set; }
        public string StageName { get; set; }
        public int StageIndex { get; set; }
        public int StageCount { get; set; }
        public string ContractIntent { get; set; }
        public bool AllowNoMutation { get; set; }
        public bool IsFinalValidation
        {
            // Compares case-insensitively, so "Final_Validation" also counts; a null StageId gives
            // false.
            get { return string.Equals(StageId, "final_validation", StringComparison.OrdinalIgnoreCase); }
        }
        /// <summary>
        /// Starts empty rather than null, so callers can add criteria without a null check.
        /// </summary>
        public List<string> RequiredCompletionCriteria { get; set; } = new List<string>();
    }

    /// <summary>
    /// The scope execution plan of a high-level task as the model writes it (snake_case JSON):
    /// architecture, planned objects and subcontracts. Fields without a property here are kept in
    /// ExtensionData, so FromJObject/ToJObject lose nothing the model wrote.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIHighLevelTaskExecutionPlan
    {
        /// <summary>
        /// Newtonsoft puts every JSON key without a matching property here on read, and writes the
        /// entries back as top-level keys on write; it stays null when nothing unknown was read.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        /// <summary>
        /// Names turn snake_case on the wire: SchemaVersion is "schema_version" and
        /// RequiredComponents is "required_components". A missing key leaves 0.
        /// </summary>
        public int SchemaVersion { get; set; }
        public string SolutionKind { get; set; }
        public bool RequiresUserInput { get; set; }
        /// <summary>
        /// No list in this type has an initializer: a key the model left out stays null, so readers
        /// must check before use.
        /// </summary>
        public List<string> BlockingRequirements { get; set; }
        public JObject DesignBasis { get; set; }
        public List<string> CompletionDefinition { get; set; }
        public Dictionary<string, bool> RequiredComponents { get; set; }
        public List<string> RequiredStages { get; set; }
        public List<AIHighLevelTaskExcludedStage> ExcludedStages { get; set; }
        public AIHighLevelTaskArchitecture Architecture { get; set; }
        public List<AIHighLevelTaskPlannedObject> PlannedObjects { get; set; }
        public List<AIHighLevelTaskSubcontract> Subcontracts { get; set; }

        public static AIHighLevelTaskExecutionPlan FromJObject(JObject json)
        {
            // A null input gives an empty plan with every list null instead of throwing.
            return json == null ? new AIHighLevelTaskExecutionPlan() : json.ToObject<AIHighLevelTaskExecutionPlan>();
        }

        public JObject ToJObject()
        {
            // Uses the default serializer, so names and extension data handling come from the
            // attributes on these types.
            return JObject.FromObject(this);
        }

        public AIHighLevelTaskExecutionPlan DeepClone()
        {
            // Round-trips through JSON, so the copy shares no list or JToken with the source; each
            // call costs a full serialize and parse.
            return FromJObject(ToJObject());
        }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIHighLevelTaskExcludedStage
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        public string StageId { get; set; }
        public string Reason { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIHighLevelTaskArchitecture
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        /// <summary>
        /// GeneralParameters, Jobs and Reports use the base object type, so any extra fields the
        /// model writes for them are kept only in ExtensionData.
        /// </summary>
        public List<AIHighLevelTaskArchitectureObject> GeneralParameters { get; set; }
        public List<AIHighLevelTaskDictionaryArchitecture> Dictionaries { get; set; }
        public AIHighLevelTaskTimeDesign TimeDesign { get; set; }
        /// <summary>
        /// JObject and JArray members are kept as raw JSON with no fixed shape here.
        /// </summary>
        public JObject TimeDetailDesign { get; set; }
        public JArray TimeHorizons { get; set; }
        public List<AIHighLevelTaskWorkbookArchitecture> Workbooks { get; set; }
        public List<AIHighLevelTaskAreaArchitecture> Areas { get; set; }
        public List<AIHighLevelTaskVariableArchitecture> Variables { get; set; }
        public JObject CalculationDesign { get; set; }
        public JArray HierarchyAggregationRequirements { get; set; }
        public JArray DataFlows { get; set; }
        public List<AIHighLevelTaskArchitectureObject> Jobs { get; set; }
        public List<AIHighLevelTaskArchitectureObject> Reports { get; set; }
    }

    /// <summary>
    /// An object of the architecture: its design ref, name and what is done with it.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIHighLevelTaskArchitectureObject
    {
        /// <summary>
        /// Declared once here; the derived architecture types inherit it, so their unknown keys are
        /// kept too.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        public string DesignRef { get; set; }
        public string Name { get; set; }
        public string Action { get; set; }
        public string ExistingObjectCode { get; set; }
        public string ArchitecturalRole { get; set; }
        public string Purpose { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIHighLevelTaskDictionaryArchitecture : AIHighLevelTaskArchitectureObject
    {
        public string DictionaryKind { get; set; }
        public JObject Totals { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIHighLevelTaskTimeDesign
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        public bool Required { get; set; }
        public bool GeneralParametersRequired { get; set; }
        public string DictionaryRef { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIHighLevelTaskInstanceScope
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        public string Mode { get; set; }
        public List<string> Values { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIHighLevelTaskWorkbookArchitecture : AIHighLevelTaskArchitectureObject
    {
        public string ObjectKind { get; set; }
        public string ContextDictionaryRef { get; set; }
        public AIHighLevelTaskInstanceScope InstanceScope { get; set; }
        /// <summary>
        /// Worksheets are nested under their workbook; the worksheet type repeats the kind, context
        /// and scope fields rather than deriving from the workbook type.
        /// </summary>
        public List<AIHighLevelTaskWorksheetArchitecture> Worksheets { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIHighLevelTaskWorksheetArchitecture : AIHighLevelTaskArchitectureObject
    {
        public string ObjectKind { get; set; }
        public string ContextDictionaryRef { get; set; }
        public AIHighLevelTaskInstanceScope InstanceScope { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIHighLevelTaskAreaArchitecture : AIHighLevelTaskArchitectureObject
    {
        public string WorkbookRef { get; set; }
        public string WorksheetRef { get; set; }
        public JObject DataSlices { get; set; }
        public List<string> Grain { get; set; }
        public List<string> HorizontalDimensions { get; set; }
        public List<string> VerticalDimensions { get; set; }
        public List<string> Measures { get; set; }
        public JObject TimeDetail { get; set; }
        public JArray SelectionRequirements { get; set; }
        public JObject ColumnCardinalityAssessment { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIHighLevelTaskVariableArchitecture : AIHighLevelTaskArchitectureObject
    {
        public string AreaRef { get; set; }
        public string DataType { get; set; }
        public string Unit { get; set; }
        public string EconomicMeaning { get; set; }
        public List<string> Dependencies { get; set; }
        public List<string> PopulationModes { get; set; }
        public List<string> RequiredDataSlices { get; set; }
        public JObject TimeDetail { get; set; }
    }

    /// <summary>
    /// An object the plan will create, edit or reuse, tied to its architecture ref and subcontract.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIHighLevelTaskPlannedObject
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        public string ObjectRef { get; set; }
        public string ObjectFamily { get; set; }
        public string ObjectType { get; set; }
        public string Name { get; set; }
        public string FormulaIdent { get; set; }
        public string Action { get; set; }
        public string ExistingObjectCode { get; set; }
        public string ParentRef { get; set; }
        public string ArchitecturalRole { get; set; }
        public string Purpose { get; set; }
        public string SourceArchitectureRef { get; set; }
        public List<string> SourceArchitectureRefs { get; set; }
        public string SubcontractRef { get; set; }
        public List<string> RelatedObjectRefs { get; set; }
        public JObject DesignDetails { get; set; }
    }

    /// <summary>
    /// The part of the work one stage does for one entity, with what it depends on.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIHighLevelTaskSubcontract
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        public string SubcontractId { get; set; }
        public string EntityRef { get; set; }
        public string EntityName { get; set; }
        public string EntityType { get; set; }
        public string StageId { get; set; }
        /// <summary>
        /// A missing key reads as false.
        /// </summary>
        public bool SynthesisRequired { get; set; }
        public List<string> AllowedOperationEntityTypes { get; set; }
        public List<string> DependsOn { get; set; }
        public JObject UserDefinedDetails { get; set; }
        public List<AIHighLevelTaskOperationTargetSpec> OperationTargets { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIHighLevelTaskOperationTargetSpec
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        public string ObjectType { get; set; }
        public string Action { get; set; }
    }

    public class AIKnowledgeBaseUsageEventArgs : EventArgs
    {
        public string Action { get; set; }
        public string Intent { get; set; }
        public List<AIKnowledgeBaseChunk> Chunks { get; set; } = new List<AIKnowledgeBaseChunk>();
    }

    public class AITaskProgressEventArgs : EventArgs
    {
        public string TaskId { get; set; }
        public string Status { get; set; }
        public string CurrentStepMessage { get; set; }
    }

    /// <summary>
    /// What the agent is doing now: which tool it runs and for how long.
    /// </summary>
    public class AIProgressStatusEventArgs : EventArgs
    {
        public string Agent { get; set; }
        public string ToolName { get; set; }
        /// <summary>
        /// Nullable so that "no index" can be told from index 0.
        /// </summary>
        public int? ToolRequestIndex { get; set; }
        public int? ToolCallIndex { get; set; }
        public double ElapsedSeconds { get; set; }
        public string Message { get; set; }
    }
}
