using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    /// <summary>
    /// Runs one registered operation (MShOperationDefinition.Handler).
    /// </summary>
    public interface IMShOperationHandler
    {
        MShOperationResult Execute(MShOperationExecutionContext context);
    }

    /// <summary>
    /// Asks the user for an operation's input before it runs (MShOperationManager, operations with
    /// UseUiInput). The returned Data replaces the input; Accepted false cancels the operation.
    /// </summary>
    public interface IMShOperationUiService
    {
        MShOperationUiResult RequestOperationInput(
            string uiKey,
            MShOperationDefinition definition,
            MShOperationTarget target,
            JObject inputData,
            object host);
    }
}
