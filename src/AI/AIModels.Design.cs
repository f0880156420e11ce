using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace ElveBex.AI
{
    // DESIGN projects as the model writes them (snake_case JSON): the Core Project of the first
    // design round and the Completed Project of the second. Every object of a project is a node.
    // Fields without a property here are kept in ExtensionData, so a round trip loses nothing.

    /// <summary>
    /// One object of a design project: its logical design id, target kind, action, physical
    /// identity when it exists, owner/parent, dependencies and the model reads it needs.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignProjectNode
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        public string DesignId { get; set; }
        public string TargetKind { get; set; }
        public string Action { get; set; }
        public string Name { get; set; }
        public string FormulaIdent { get; set; }
        public string Purpose { get; set; }
        public string SemanticRequirement { get; set; }
        public string SemanticDefinition { get; set; }
        public JObject CompletionSpec { get; set; }
        public string ObjectId { get; set; }
        public string OwnerDesignId { get; set; }
        public string OwnerObjectId { get; set; }
        public string ParentDesignId { get; set; }
        public string ParentObjectId { get; set; }
        public List<string> DependencyDesignIds { get; set; }
        public List<string> RequirementDesignIds { get; set; }
        public List<AIExecutionModelReadSpec> ModelReads { get; set; }
    }

    /// <summary>
    /// A requirement the design states in words; completion nodes cover it by its id.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignSemanticRequirement
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        public string RequirementDesignId { get; set; }
        public string SemanticRequirement { get; set; }
    }

    /// <summary>
    /// A selection a consumer (workbook, worksheet, area dictionary) needs on a dictionary.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignSelectionRequirement
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        public string SelectionDesignId { get; set; }
        public string DictionaryDesignId { get; set; }
        public string SemanticRequirement { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignFormulaSelectionRequirement
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        public string SelectionDesignId { get; set; }
        public string DictionaryDesignId { get; set; }
        public string SemanticRequirement { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignCoreProject
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        public int SchemaVersion { get; set; }
        public string Goal { get; set; }
        public string SolutionKind { get; set; }
        public bool RequiresUserInput { get; set; }
        public List<string> BlockingRequirements { get; set; }
        public List<string> Unresolved { get; set; }
        public List<AIDesignWorkbookProject> Workbooks { get; set; }
        public List<AIDesignDictionaryProject> Dictionaries { get; set; }
        public List<AIDesignAreaProject> Areas { get; set; }
        public List<AIDesignSemanticRequirement> TableDataRequirements { get; set; }
        public List<AIDesignSemanticRequirement> JobsExchangeRequirements { get; set; }
        public List<AIDesignSemanticRequirement> ReportsRequirements { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignCompletedProject
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        public int SchemaVersion { get; set; }
        public string SolutionKind { get; set; }
        public bool RequiresUserInput { get; set; }
        public List<string> BlockingRequirements { get; set; }
        public List<AIDesignWorkbookProject> Workbooks { get; set; }
        public List<AIDesignDictionaryProject> Dictionaries { get; set; }
        public List<AIDesignAreaProject> Areas { get; set; }
        public List<AIDesignVersionParameterProject> Parameters { get; set; }
        public List<AIDesignProjectNode> AdditionalObjects { get; set; }
        public List<AIDesignSemanticRequirement> TableDataRequirements { get; set; }
        public List<AIDesignSemanticRequirement> JobsExchangeRequirements { get; set; }
        public List<AIDesignSemanticRequirement> ReportsRequirements { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignWorkbookProject : AIDesignProjectNode
    {
        public string DictionaryDesignId { get; set; }
        public List<AIDesignSelectionRequirement> Selections { get; set; }
        public List<AIDesignSelectionApplicationProject> SelectionApplications { get; set; }
        public List<AIDesignWorksheetProject> Worksheets { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignWorksheetProject : AIDesignProjectNode
    {
        public string DictionaryDesignId { get; set; }
        public List<AIDesignSelectionRequirement> Selections { get; set; }
        public List<AIDesignSelectionApplicationProject> SelectionApplications { get; set; }
    }

    /// <summary>
    /// Applies a dictionary selection to its consumer.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignSelectionApplicationProject : AIDesignProjectNode
    {
        public string DictionaryDesignId { get; set; }
        public List<string> SelectionDesignIds { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignDictionaryProject : AIDesignProjectNode
    {
        public List<string> Selections { get; set; }
        public List<AIDesignSemanticRequirement> AttributeRequirements { get; set; }
        public List<AIDesignSemanticRequirement> HierarchyRequirements { get; set; }
        public List<AIDesignSemanticRequirement> ValueRequirements { get; set; }
        public List<AIDesignProjectNode> Attributes { get; set; }
        public List<AIDesignProjectNode> Hierarchies { get; set; }
        public List<AIDesignProjectNode> Values { get; set; }
        public List<AIDesignSavedSelectionProject> SavedSelections { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignSavedSelectionProject : AIDesignProjectNode
    {
        public string DictionaryDesignId { get; set; }
        public string SelectionCode { get; set; }
        public List<string> ParameterDesignIds { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignVersionParameterProject : AIDesignProjectNode
    {
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignAreaProject : AIDesignProjectNode
    {
        public List<AIDesignAreaDictionaryProject> Dictionaries { get; set; }
        public List<AIDesignAreaMeasureProject> Measures { get; set; }
        public List<AIDesignAreaFormulaProject> Formulas { get; set; }
        public string MeasuresDisplayRequirement { get; set; }
        public AIDesignProjectNode MeasuresDisplayedFields { get; set; }
        public List<AIDesignSemanticRequirement> FormattingRequirements { get; set; }
        public List<AIDesignFormattingProject> Formatting { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignAreaDictionaryProject : AIDesignProjectNode
    {
        public string DictionaryDesignId { get; set; }
        public string HierarchyDesignId { get; set; }
        public string Axis { get; set; }
        public int? Position { get; set; }
        public List<AIDesignSelectionRequirement> Selections { get; set; }
        public List<AIDesignSelectionApplicationProject> SelectionApplications { get; set; }
        public AIDesignProjectNode DisplayedFields { get; set; }
        public List<AIDesignSemanticRequirement> FilterRequirements { get; set; }
        public List<AIDesignAxisFilterProject> Filters { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignAreaMeasureProject : AIDesignProjectNode
    {
        public string AggregationRequirement { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignAreaFormulaProject : AIDesignProjectNode
    {
        public string TargetMeasureDesignId { get; set; }
        public List<string> OperandDesignIds { get; set; }
        public List<AIDesignFormulaSelectionRequirement> Selections { get; set; }
        public string ApplicationSemantics { get; set; }
        public JToken HierarchySemantics { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignAxisFilterProject : AIDesignProjectNode
    {
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AIDesignFormattingProject : AIDesignProjectNode
    {
    }
}
