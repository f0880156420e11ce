namespace ElveBex.AI
{
    /// <summary>
    /// Interface role of the AI panel. The first value is the default role of a new store.
    /// </summary>
    public enum AIRoleGroup
    {
        Information,
        Editing,
        Administration,
        DataWork,
        User
    }

    public enum AIWindowMode
    {
        Compact,
        Full
    }

    /// <summary>
    /// Dialog the panel opens with: user data of a workbook, the model, or plain information.
    /// </summary>
    public enum AIDialogMode
    {
        User,
        Model,
        Information
    }

    /// <summary>
    /// What a key combination in the request box does.
    /// </summary>
    public enum AIRequestShortcut
    {
        Send,
        NewLine
    }

    public enum AIProcessingRoute
    {
        CompleteInitialAnswer,
        RejectMixedDomains,
        RecommendAdministrationMode,
        RecommendDevelopmentMode,
        RequestTechnicalClarification,
        InformationWithKnowledgeBase,
        InformationWithModelRead,
        InformationWithInternet,
        DirectAdministration,
        DirectDevelopment,
        ModelObjectDesign
    }

    public enum AIRequestState
    {
        Ready,
        Thinking,
        Completed,
        Answer = Completed,
        Stopped,
        Error
    }

    public enum AIRequestBranch
    {
        Information,
        ExplicitOperation,
        ExplicitOperationSequence,
        ModelDesignTask
    }

    public enum AIOperationPlanItemState
    {
        Prepared,
        Ready,
        Executing,
        ResultChecked, // a step whose result has been checked
        Executed = ResultChecked, // a step that has run
        Completed = Executed,
        Failed,
        SkippedByDependency,
        Excluded
    }

    public enum AIHighLevelTaskProgressEventType
    {
        TaskStarted,
        StageStarted,
        OperationStarted,
        OperationCompleted,
        OperationFailed,
        StageCompleted,
        StageFailed,
        SummarizationStarted,
        TaskCompleted
    }

    /// <summary>
    /// Sections of the persona text that prompts can ask for.
    /// </summary>
    public enum PersonaSections
    {
        PromptUserDataChangeProcessing
    }
}
