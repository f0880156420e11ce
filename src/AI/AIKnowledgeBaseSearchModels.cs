/*
 * Plain data shapes for a knowledge-base search: a request carrying query text and optional
 * filters, plus result types for matched chunks, action records and contents entries. The chunk
 * and contents-entry results both derive from the shared reference type, so code needing only
 * identifying and source fields can treat either one as a reference. None of the types hold logic.
 */
using Newtonsoft.Json;
using NLog;
using Npgsql;

namespace ElveBex.AI
{
    public sealed class AIKnowledgeBaseSearchRequest
    {
        public string Query { get; set; }
        public string OperationCode { get; set; }
        public string Module { get; set; }
        public string ObjectType { get; set; }
        public string Audience { get; set; }
        public string Role { get; set; }
        public string Intent { get; set; }
        public string SectionId { get; set; }
        public string Topic { get; set; }
        public string ContentKind { get; set; }
        public bool PreferUserHelp { get; set; }
        /// <summary>
        /// Nullable, unlike the matching flag on the chunk result, so a request can leave this
        /// filter unset instead of forcing true or false.
        /// </summary>
        public bool? ShowInHelp { get; set; }
        public bool? UseForAi { get; set; }
        /// <summary>
        /// Also nullable, and no default count is assigned here.
        /// </summary>
        public int? Limit { get; set; }
    }

    /// <summary>
    /// The only type left unsealed, because the chunk and contents-entry types extend it.
    /// </summary>
    public class AIKnowledgeBaseReference
    {
        public string ChunkId { get; set; }
        public string DocumentId { get; set; }
        public string DocumentTitle { get; set; }
        public string Heading { get; set; }
        public string SourceStatus { get; set; }
        public string OperationCode { get; set; }
        public string Audience { get; set; }
        public string ObjectType { get; set; }
        public string SourceReference { get; set; }
        /// <summary>
        /// Held as one string rather than a collection, as on the action type, and this type sets
        /// no format for it.
        /// </summary>
        public string Roles { get; set; }
        public string UiArea { get; set; }
        public string Intent { get; set; }
    }

    public sealed class AIKnowledgeBaseChunk : AIKnowledgeBaseReference
    {
        public string Content { get; set; }
        public string Tags { get; set; }
        public double Score { get; set; }
        public bool ShowInHelp { get; set; }
        public bool UseForAi { get; set; }
        public int Priority { get; set; }
    }

    public sealed class AIKnowledgeBaseAction
    {
        public string Id { get; set; }
        public string OperationCode { get; set; }
        public string Title { get; set; }
        public string ActionClass { get; set; }
        public string ObjectType { get; set; }
        public string Module { get; set; }
        public string Preconditions { get; set; }
        public string Steps { get; set; }
        public string Validation { get; set; }
        public string Rollback { get; set; }
        public string SourceReference { get; set; }
        public string Roles { get; set; }
        public string AiSchema { get; set; }
        public string ExecutionPolicy { get; set; }
    }

    public sealed class AIKnowledgeBaseContentsItem : AIKnowledgeBaseReference
    {
        public int ChunkOrder { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// Declared here rather than on the reference base, so chunk results carry no module.
        /// </summary>
        public string Module { get; set; }
        public string SectionId { get; set; }
        public string ParentId { get; set; }
        public int NavOrder { get; set; }
        public string ContentKind { get; set; }
        public string Topic { get; set; }
        public string ContentPreview { get; set; }
    }
}
