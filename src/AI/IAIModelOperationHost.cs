/*
 * Gives the AI tools a single entry point to the model and its operations. Read methods return
 * catalogs, tree snapshots, object details, children, and pages of dictionary values and measures.
 * Changes take a typed path: Prepare turns an operation code, a target and JSON arguments into an
 * AIPreparedModelOperation. Execute takes that object, and RefreshUserInterfaceAfterRequest
 * receives the operations that were completed.
 */
using System.Collections.Generic;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;

namespace ElveBex.AI
{
    /// <summary>
    /// Доступ инструментов ИИ к модели и операциям надстройки.
    /// </summary>
    public interface IAIModelOperationHost
    {
        AISemanticOperationCatalog GetSemanticOperationCatalog(bool administrationOperations);
        AICompactModelTreeSnapshot GetCompactModelTreeSnapshot();
        string GenerateFormulaIdentifier(string objectName, IEnumerable<string> additionalReservedIdentifiers);
        /// <summary>
        /// Both the operation list and the single lookup are narrowed by target and user role, so
        /// the same code may be allowed for one role and absent for another.
        /// </summary>
        List<AIOperationDescriptor> GetAllowedOperations(MShOperationTarget target, string userRole);
        AIOperationDescriptor GetOperation(string operationCode, MShOperationTarget target, string userRole);
        List<MShGnSearchResult> SearchObjects(string query, IEnumerable<int> gnTypes, string parentCode, bool includeDeleted, int limit);
        MShGnObjectInfo GetObject(string objectId, bool includeChildren, bool includeAncestors, bool includeProperties, bool includeDictionaryStructure, int childrenLimit, bool loadDetails);
        List<MShGnObjectReference> GetChildren(string parentObjectId, IEnumerable<int> gnTypes, bool includeDeleted, int limit);
        /// <summary>
        /// Paged by offset and limit, like GetMeasures; the same query and filter arguments with a
        /// larger offset give the next page.
        /// </summary>
        MShDictionaryValuesPage GetDictionaryValues(string dictionaryCode, IEnumerable<string> valueCodes, string query, int offset, int limit, bool includeDeleted, bool loadIfNeeded);
        MShModelMeasuresPage GetMeasures(string areaCode, string query, int offset, int limit, bool includeDeleted);
        AIVersionParametersSnapshot GetVersionParameters(bool includeInactive, string versionCode);
        AIPreparedModelOperation Prepare(string operationCode, MShOperationTarget target, string argumentsJson, string userRole);
        /// <summary>
        /// Receives the object Prepare produced, not the code and arguments again, and is given the
        /// user role a second time.
        /// </summary>
        AIModelOperationExecutionResult Execute(AIPreparedModelOperation preparedOperation, string userRole);
        string RefreshUserInterfaceAfterRequest(IEnumerable<AIPreparedModelOperation> completedOperations);
    }
}
