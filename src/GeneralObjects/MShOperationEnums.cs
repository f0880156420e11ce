namespace ElveBex.GeneralObjects
{
    /// <summary>
    /// What part of an object an operation works on: the whole object or one of its parts
    /// (MShOperationTarget.PartType/PartId/PartPath).
    /// </summary>
    public enum MShOperationTargetScope
    {
        WholeObject = 0,
        ObjectPart = 1
    }

    /// <summary>
    /// JSON type of an operation parameter (see MShOperationDefinition.GetJsonTypeName).
    /// </summary>
    public enum MShOperationParameterType
    {
        String = 0,
        Integer = 1,
        Decimal = 2,
        Boolean = 3,
        Date = 4,
        Object = 5,
        Array = 6
    }

    /// <summary>
    /// Who started an operation: the user interface or the AI assistant.
    /// </summary>
    public enum MShOperationLaunchSource
    {
        UI = 0,
        AI = 1
    }

    /// <summary>
    /// How an operation needs the parent of its object.
    /// </summary>
    public enum MShOperationParentPolicy
    {
        None = 0,
        Required = 1,
        OptionalDefault = 2,
        RequiredFromPreviousStep = 3
    }

    /// <summary>
    /// Return codes of the model's int-returning methods (RunTask, SyncRepositoryAdminVersionsIfConfigured...):
    /// 0 is success, any other code is an error.
    /// </summary>
    public static class MSHReturnValues
    {
        public const int Ok = 0;
    }
}
