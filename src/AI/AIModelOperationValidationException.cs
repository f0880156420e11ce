/*
 * Defines the JSON data contracts for a model-operation validation failure and an exception that
 * carries one. The exception constructor writes the received JSON token as compact text and builds
 * an AIValidationIssue with a generated id. It sets the resolution type by whether a candidate
 * query was supplied. Without a query, it infers the required value kind from keywords in the
 * field and expected text. The other types only hold properties, and Newtonsoft attributes map
 * them to snake_case JSON keys.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Describes one object type. Its list properties start as empty lists, so a newly constructed
    /// instance has non-null collections.
    /// </summary>
    public sealed class AIModelObjectTypeSchema
    {
        [JsonProperty("gn_type")]
        public int GnType { get; set; }

        [JsonProperty("type_name")]
        public string TypeName { get; set; }

        [JsonProperty("display_name")]
        public string DisplayName { get; set; }

        [JsonProperty("object_type")]
        public string ObjectType { get; set; }

        [JsonProperty("base_allowed_child_gn_types")]
        public System.Collections.Generic.List<int> BaseAllowedChildGnTypes { get; set; } = new System.Collections.Generic.List<int>();

        [JsonProperty("standard_fields")]
        public System.Collections.Generic.List<string> StandardFields { get; set; } = new System.Collections.Generic.List<string>();
    }

    public sealed class AIValidationCandidate
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("formula_ident")]
        public string FormulaIdent { get; set; }

        [JsonProperty("object_type")]
        public string ObjectType { get; set; }

        [JsonProperty("parent_code")]
        public string ParentCode { get; set; }

        [JsonProperty("object_ref")]
        public string ObjectRef { get; set; }

        [JsonProperty("subcontract_id")]
        public string SubcontractId { get; set; }

        [JsonProperty("stage_id")]
        public string StageId { get; set; }

        [JsonProperty("operation_code")]
        public string OperationCode { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("metadata")]
        public JObject Metadata { get; set; }
    }

    public sealed class AIValidationCandidateQuery
    {
        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("required_value_kind")]
        public string RequiredValueKind { get; set; }

        [JsonProperty("parent_code")]
        public string ParentCode { get; set; }

        /// <summary>
        /// The JSON key is "container_code" even though the property is named OwnerCode, so
        /// serialized output and incoming JSON use the container name.
        /// </summary>
        [JsonProperty("container_code")]
        public string OwnerCode { get; set; }

        [JsonProperty("stage_id")]
        public string StageId { get; set; }

        /// <summary>
        /// This is nullable, so an unset constraint can be told apart from a real type value of 0.
        /// </summary>
        [JsonProperty("allowed_child_gn_type")]
        public int? AllowedChildGnType { get; set; }

        [JsonProperty("expected_object_types")]
        public System.Collections.Generic.List<string> ExpectedObjectTypes { get; set; } = new System.Collections.Generic.List<string>();

        [JsonProperty("filters")]
        public JObject Filters { get; set; }
    }

    public sealed class AIValidationIssue
    {
        [JsonProperty("issue_id")]
        public string IssueId { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("field")]
        public string Field { get; set; }

        [JsonProperty("json_pointer")]
        public string JsonPointer { get; set; }

        [JsonProperty("expected")]
        public string Expected { get; set; }

        [JsonProperty("received")]
        public string Received { get; set; }

        [JsonProperty("required_value_kind")]
        public string RequiredValueKind { get; set; }

        [JsonProperty("resolution_type")]
        public string ResolutionType { get; set; }

        /// <summary>
        /// The exception below sets neither this count nor CandidateCountKnown, so its issues carry
        /// a null count and false.
        /// </summary>
        [JsonProperty("candidate_count")]
        public int? CandidateCount { get; set; }

        [JsonProperty("candidate_count_known")]
        public bool CandidateCountKnown { get; set; }

        [JsonProperty("candidates_complete")]
        public bool CandidatesComplete { get; set; }

        [JsonProperty("candidate_query")]
        public AIValidationCandidateQuery CandidateQuery { get; set; }

        [JsonProperty("candidates")]
        public System.Collections.Generic.List<AIValidationCandidate> Candidates { get; set; } = new System.Collections.Generic.List<AIValidationCandidate>();

        [JsonProperty("applied_value")]
        public string AppliedValue { get; set; }

        [JsonProperty("required_tool")]
        public string RequiredTool { get; set; }

        [JsonProperty("required_tool_arguments")]
        public JObject RequiredToolArguments { get; set; }

        [JsonProperty("instruction")]
        public string Instruction { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("usages")]
        public System.Collections.Generic.List<string> Usages { get; set; } = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// Carries both the raw failure details and a ready-built AIValidationIssue, so callers can
    /// report the issue without rebuilding it from the message.
    /// </summary>
    public sealed class AIModelOperationValidationException : InvalidOperationException
    {
        /// <summary>
        /// These setters are private and are assigned only in the constructor, so the values are
        /// fixed once the exception exists.
        /// </summary>
        public string Field { get; private set; }
        public string Expected { get; private set; }
        public string Received { get; private set; }
        public AIValidationIssue Issue { get; private set; }

        /// <summary>
        /// Passes a null candidate query, so the issue gets "manual_correction" and an inferred
        /// required value kind.
        /// </summary>
        public AIModelOperationValidationException(string field, string expected, JToken received, string message)
            : this(field, expected, received, message, null)
        {
        }

        public AIModelOperationValidationException(string field, string expected, JToken received, string message, AIValidationCandidateQuery candidateQuery)
            : base(message)
        {
            Field = field;
            Expected = expected;
            // The received value is stored as compact JSON, not as its raw text. A JSON string
            // token abc becomes "abc" with its quotes, and a null token stays null.
            Received = received == null ? null : received.ToString(Formatting.None);

            // The IssueId is "VAL-" plus the first 10 of the 32 hex digits of a fresh GUID, 14
            // characters in all. The message fills both Message and Instruction, and Candidates
            // stays an empty list.
            Issue = new AIValidationIssue
            {
                IssueId = "VAL-" + Guid.NewGuid().ToString("N").Substring(0, 10),
                Code = "schema_validation_failed",
                Field = field,
                Expected = expected,
                Received = Received,
                RequiredValueKind = candidateQuery == null ? InferRequiredValueKind(field, expected) : candidateQuery.RequiredValueKind,
                ResolutionType = candidateQuery == null ? "manual_correction" : "candidate_resolution",
                CandidateQuery = candidateQuery,
                Message = message,
                Instruction = message
            };
        }

        /// <summary>
        /// The matching ignores case because the text is lower-cased first, and the first matching
        /// check wins. For example, field "parent_ref" with expected "object_id" returns
        /// "reference" because that check runs before the object_code one. Field "ParentCode"
        /// becomes "parentcode" and returns "object_code", but "parent_code" does not match that
        /// keyword.
        /// </summary>
        private static string InferRequiredValueKind(string field, string expected)
        {
            // A null field or expected is treated as empty. The space between them stops the end
            // of one and the start of the other from forming a keyword neither contains.
            var text = ((field ?? string.Empty) + " " + (expected ?? string.Empty)).ToLowerInvariant();

            if (text.Contains("operation_code")) return "operation_code";
            if (text.Contains("object_ref") || text.Contains("parent_ref") || text.Contains("entity_ref") || text.Contains("subcontract_ref")) return "reference";
            if (text.Contains("formula_ident")) return "formula_ident";
            if (text.Contains("object_id") || text.Contains("parentcode") || text.Contains("parent_object_id") ||
                text.Contains("gncode") || text.Contains("diccode") || text.Contains("код существующего")) return "object_code";

            // Falls back to "value" when no keyword matches, including when both inputs are null.
            return "value";
        }
    }
}
