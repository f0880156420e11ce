/*
 * Collects validation issues, each with a code, path, message and optional allowed values, and
 * derives success from whether any issue is present.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace ElveBex.AI
{
    public sealed class AICommonExecutionValidationIssue
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("allowed", NullValueHandling = NullValueHandling.Ignore)]
        public JToken Allowed { get; set; }
    }

    public sealed class AICommonExecutionValidationResult
    {
        /// <summary>
        /// Computed rather than stored, so a null or empty list gives true.
        /// </summary>
        [JsonProperty("success")]
        public bool Success => Issues == null || Issues.Count == 0;

        [JsonProperty("issues")]
        public List<AICommonExecutionValidationIssue> Issues { get; set; } = new List<AICommonExecutionValidationIssue>();

        /// <summary>
        /// Always the opposite of Success; a null list gives null &gt; 0, which is false.
        /// </summary>
        public bool HasIssues => Issues?.Count > 0;
    }
}
