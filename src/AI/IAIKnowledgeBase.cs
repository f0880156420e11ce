using System.Collections.Generic;

namespace ElveBex.AI
{
    /// <summary>
    /// База знаний ИИ в том виде, в каком ее читают диалог и инструменты kb_*.
    /// </summary>
    public interface IAIKnowledgeBase
    {
        bool IsAvailable { get; }
        bool IsOperationContractCompatible { get; }
        string LastError { get; }
        string LastWarning { get; }
        List<AIKnowledgeConceptCatalogEntry> GetConceptCatalog();
        List<AIKnowledgeConcept> GetConceptCards(IEnumerable<string> conceptIds);
        List<AIKnowledgeBaseChunk> Search(AIKnowledgeBaseSearchRequest request);
        List<AIKnowledgeBaseContentsItem> GetContents(string audience, string role);
        List<AIKnowledgeBaseChunk> GetDocumentChunks(string documentId);
        AIKnowledgeBaseChunk GetChunk(string chunkId);
        AIKnowledgeBaseAction GetAction(string operationCode);
    }
}
