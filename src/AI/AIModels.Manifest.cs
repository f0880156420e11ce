using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Unified Execution Manifest: what a direct request or a finished design asks COMMON EXECUTE
    /// to do, as groups of targets with the model reads each group needs. Written by the model as
    /// JSON with snake_case names.
    /// </summary>
    public class AIExecutionManifest
    {
        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("project_refs")]
        public List<AIExecutionProjectReference> ProjectRefs { get; set; } = new List<AIExecutionProjectReference>();

        [JsonProperty("groups")]
        public List<AIExecutionGroupManifest> Groups { get; set; } = new List<AIExecutionGroupManifest>();
    }

    public class AIExecutionGroupManifest
    {
        [JsonProperty("group_id")]
        public string GroupId { get; set; }

        [JsonProperty("targets")]
        public List<AIExecutionTargetManifestItem> Targets { get; set; } = new List<AIExecutionTargetManifestItem>();

        [JsonProperty("model_reads")]
        public List<AIExecutionModelReadSpec> ModelReads { get; set; } = new List<AIExecutionModelReadSpec>();
    }

    public class AIExecutionTargetManifestItem
    {
        [JsonProperty("target_id")]
        public string TargetId { get; set; }

        [JsonProperty("target_kind")]
        public string TargetKind { get; set; }

        [JsonProperty("target_kind_action")]
        public string TargetKindAction { get; set; }

        [JsonProperty("object_id")]
        public string ObjectId { get; set; }

        [JsonProperty("formula_ident")]
        public string FormulaIdent { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("parent_target_id")]
        public string ParentTargetId { get; set; }

        [JsonProperty("parent_object_id")]
        public string ParentObjectId { get; set; }

        [JsonProperty("target_spec")]
        public JObject TargetSpec { get; set; }
    }

    /// <summary>
    /// One model_get_object read: the object by object_id, else formula_ident, else name.
    /// </summary>
    public class AIExecutionModelReadSpec
    {
        [JsonProperty("object_id")]
        public string ObjectId { get; set; }

        [JsonProperty("formula_ident")]
        public string FormulaIdent { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("sections")]
        public List<string> Sections { get; set; } = new List<string>();

        [JsonProperty("query")]
        public string Query { get; set; }

        [JsonProperty("offset")]
        public int? Offset { get; set; }

        [JsonProperty("limit")]
        public int? Limit { get; set; }

        [JsonProperty("include_deleted")]
        public bool? IncludeDeleted { get; set; }

        [JsonProperty("children_limit")]
        public int? ChildrenLimit { get; set; }

        /// <summary>
        /// In a design project: the design_id of the node that uses the read; the read goes to that
        /// node's execution group.
        /// </summary>
        [JsonProperty("consumer_design_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ConsumerDesignId { get; set; }

        public AIExecutionModelReadSpec Clone()
        {
            AIExecutionModelReadSpec clone = (AIExecutionModelReadSpec)MemberwiseClone();
            clone.Sections = Sections == null ? null : Sections.ToList();
            return clone;
        }
    }

    /// <summary>
    /// A design project object that targets refer to by project_ref_id.
    /// </summary>
    public class AIExecutionProjectReference
    {
        [JsonProperty("project_ref_id")]
        public string ProjectRefId { get; set; }

        [JsonProperty("target_kind")]
        public string TargetKind { get; set; }

        [JsonProperty("object_id")]
        public string ObjectId { get; set; }
    }
}
