/*
 * Plain data shapes for an operation catalog, serialized by Newtonsoft under snake_case keys: a
 * group names the target kinds and targets it covers and lists its operations, each with a raw
 * JSON schema.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace ElveBex.AI
{
    public sealed class AIExecutionOperationSchemaItem
    {
        [JsonProperty("operation_code")]
        public string OperationCode { get; set; }

        [JsonProperty("display_name")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Kept as an untyped JToken, so any schema shape passes through without a matching class.
        /// </summary>
        [JsonProperty("json_schema")]
        public JToken JsonSchema { get; set; }
    }

    public sealed class AIExecutionOperationSchemaGroup
    {
        [JsonProperty("schema_group_id")]
        public string SchemaGroupId { get; set; }

        [JsonProperty("target_kinds")]
        public List<string> TargetKinds { get; set; } = new List<string>();

        [JsonProperty("applies_to_targets")]
        public List<string> AppliesToTargets { get; set; } = new List<string>();

        /// <summary>
        /// When null, the key is omitted from the JSON rather than written as null.
        /// </summary>
        [JsonProperty("auto_selected_operation_code", NullValueHandling = NullValueHandling.Ignore)]
        public string AutoSelectedOperationCode { get; set; }

        /// <summary>
        /// Lists start empty, so a new group serializes empty arrays instead of nulls.
        /// </summary>
        [JsonProperty("operations")]
        public List<AIExecutionOperationSchemaItem> Operations { get; set; } = new List<AIExecutionOperationSchemaItem>();
    }
}
