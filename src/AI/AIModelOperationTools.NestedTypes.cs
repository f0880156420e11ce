/*
 * Holds the copying helpers and lookup data behind the AI model operation tools. ClonePlan builds
 * an independent copy of an execution plan and calls ClonePrepared for each operation and
 * CloneStage for each stage state. It gives every list its own new instance and turns null lists
 * into empty ones. The static sets are filled once, when the type is first initialized, and are
 * then used for membership checks on selection actions, operation types, object types and object
 * sections. The small nested classes carry expression, design-core, display-field and
 * selection-candidate findings between methods of this partial class.
 */
using System.Collections.Generic;
using System.Linq;
using ElveBex.GeneralObjects;

using Newtonsoft.Json.Linq;
using System;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
               
        /// <summary>
        /// Copies a plan so that changes to the copy's lists, JSON objects or stage states do not
        /// reach the source. Strings and value fields are assigned directly. Each null list becomes
        /// a new empty list, not null, while null JObject fields stay null and non-null ones are
        /// copied with DeepClone. Operations has no null check, so Select throws
        /// ArgumentNullException if it is null, and source itself must not be null.
        /// </summary>
        private static AIExecutionPlan ClonePlan(AIExecutionPlan source)
        {
            // The initializer sets every member it names, so a member added to AIExecutionPlan and
            // not listed here keeps its default value in the copy.
            return new AIExecutionPlan
            {
                Id = source.Id,
                RequestId = source.RequestId,
                CreatedAtUtc = source.CreatedAtUtc,
                Operations = source.Operations.Select(ClonePrepared).ToList(),
                RequiresDictionaryTableColumnCoverage = source.RequiresDictionaryTableColumnCoverage,
                SourceTableColumns = source.SourceTableColumns == null ? new List<string>() : source.SourceTableColumns.ToList(),
                SourceCodeColumnIndex = source.SourceCodeColumnIndex,
                SourceTableHasExplicitHierarchy = source.SourceTableHasExplicitHierarchy,
                DetectedIntent = source.DetectedIntent,
                TaskMode = source.TaskMode,
                IsHighLevelTask = source.IsHighLevelTask,
                RequestBranch = source.RequestBranch,
                SemanticDesignScope = source.SemanticDesignScope,
                SemanticPrimaryObjectFamily = source.SemanticPrimaryObjectFamily,
                SemanticAllowedObjectFamilies = source.SemanticAllowedObjectFamilies == null ? new List<string>() : source.SemanticAllowedObjectFamilies.ToList(),
                SemanticExplicitExclusions = source.SemanticExplicitExclusions == null ? new List<string>() : source.SemanticExplicitExclusions.ToList(),
                InterfaceRole = source.InterfaceRole,
                ProhibitImplicitObjectCreation = source.ProhibitImplicitObjectCreation,
                ExplicitCreationGnTypes = source.ExplicitCreationGnTypes == null ? new List<int>() : source.ExplicitCreationGnTypes.ToList(),
                ExplicitOperationCodes = source.ExplicitOperationCodes == null ? new List<string>() : source.ExplicitOperationCodes.ToList(),
                AllowedDirectOperationCodes = source.AllowedDirectOperationCodes == null ? new List<string>() : source.AllowedDirectOperationCodes.ToList(),
                DirectAction = source.DirectAction,
                DirectObjectType = source.DirectObjectType,
                DirectObjectName = source.DirectObjectName,
                DirectParentObjectType = source.DirectParentObjectType,
                DirectParentObjectName = source.DirectParentObjectName,
                DirectTargets = source.DirectTargets == null ? new List<AIDirectExecutionTarget>() : source.DirectTargets.Where(item => item != null).Select(item => item.Clone()).ToList(),
                FullDirectCatalogUnlocked = source.FullDirectCatalogUnlocked,
                ExplicitObjectTypeOrder = source.ExplicitObjectTypeOrder == null ? new List<string>() : source.ExplicitObjectTypeOrder.ToList(),
                CompletedExplicitObjectTypes = source.CompletedExplicitObjectTypes == null ? new List<string>() : source.CompletedExplicitObjectTypes.ToList(),
                DesignCoreProject = source.DesignCoreProject == null ? null : (JObject)source.DesignCoreProject.DeepClone(),
                DesignCompletedProject = source.DesignCompletedProject == null ? null : (JObject)source.DesignCompletedProject.DeepClone(),
                ScopeExecutionPlan = source.ScopeExecutionPlan == null ? null : (JObject)source.ScopeExecutionPlan.DeepClone(),
                PendingScopeExecutionPlan = source.PendingScopeExecutionPlan == null ? null : (JObject)source.PendingScopeExecutionPlan.DeepClone(),
                PendingScopeExecutionPlanRef = source.PendingScopeExecutionPlanRef,
                PendingScopeExecutionPlanVersion = source.PendingScopeExecutionPlanVersion,
                RequiredStageIds = source.RequiredStageIds == null ? new List<string>() : source.RequiredStageIds.ToList(),
                RequiredTaskCompletionCriteria = source.RequiredTaskCompletionCriteria == null ? new List<string>() : source.RequiredTaskCompletionCriteria.ToList(),
                IsCompletionDeclared = source.IsCompletionDeclared,
                CompletionSummary = source.CompletionSummary,
                CompletionCheck = source.CompletionCheck == null ? null : (JObject)source.CompletionCheck.DeepClone(),
                ModelReadCount = source.ModelReadCount,
                LastMutationUtc = source.LastMutationUtc,
                LastVerificationReadUtc = source.LastVerificationReadUtc,
                PendingVerificationObjectIds = source.PendingVerificationObjectIds == null ? new List<string>() : source.PendingVerificationObjectIds.ToList(),
                InitialModelSnapshotVersion = source.InitialModelSnapshotVersion,
                CurrentOperationCatalogVersion = source.CurrentOperationCatalogVersion,
                CurrentModelSnapshotVersion = source.CurrentModelSnapshotVersion,
                WorkflowKnownObjectIds = source.WorkflowKnownObjectIds == null ? new List<string>() : source.WorkflowKnownObjectIds.ToList(),
                IgnoredArguments = source.IgnoredArguments == null ? new List<string>() : source.IgnoredArguments.ToList(),
                CurrentStageId = source.CurrentStageId,
                CurrentStageName = source.CurrentStageName,
                CurrentStageIndex = source.CurrentStageIndex,
                StageCount = source.StageCount,
                StageStates = source.StageStates == null ? new Dictionary<string, AIExecutionStageState>(StringComparer.OrdinalIgnoreCase) : source.StageStates.ToDictionary(
                    pair => pair.Key,
                    pair => CloneStage(pair.Value),
                    StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Makes one copy per prepared operation, as used by ClonePlan through Operations.Select.
        /// DependsOnOperationIds gets a new list, so editing the copy's dependencies leaves the
        /// source alone, and a null list becomes empty. ArgumentsJson is a string and is copied by
        /// reference, which is enough because strings are immutable.
        /// </summary>
        private static AIPreparedModelOperation ClonePrepared(AIPreparedModelOperation source)
        {
            // A null ExecutionResult stays null. Otherwise a new result object is built from the
            // five fields listed below, so the copy never shares that object with the source.
            return new AIPreparedModelOperation
            {
                Id = source.Id,
                StepId = source.StepId,
                OperationCode = source.OperationCode,
                Target = source.Target == null ? null : source.Target.DeepClone(),
                ArgumentsJson = source.ArgumentsJson,
                DisplayName = source.DisplayName,
                IsAdministratorOperation = source.IsAdministratorOperation,
                AddToPendingOperations = source.AddToPendingOperations,
                AllowRollback = source.AllowRollback,
                PersistsImmediately = source.PersistsImmediately,
                RequiresConfirmation = source.RequiresConfirmation,
                IsConfirmed = source.IsConfirmed,
                IsExecuted = source.IsExecuted,
                DependsOnOperationIds = source.DependsOnOperationIds == null ? new List<string>() : source.DependsOnOperationIds.ToList(),
                State = source.State,
                ExecutionResult = source.ExecutionResult == null ? null : new AIModelOperationExecutionResult
                {
                    Success = source.ExecutionResult.Success,
                    IsCancelled = source.ExecutionResult.IsCancelled,
                    Message = source.ExecutionResult.Message,
                    ErrorText = source.ExecutionResult.ErrorText,
                    OutputJson = source.ExecutionResult.OutputJson
                },
                CreatedAtUtc = source.CreatedAtUtc
            };
        }

        /// <summary>
        /// Filled from the registrar when the type is initialized, and matched with Ordinal
        /// comparison, so a selection action only matches with its exact casing. If the registrar
        /// call throws, the first use of this class fails with TypeInitializationException.
        /// </summary>
        private static readonly HashSet<string> AllowedSelectionActions = new HashSet<string>(MShGnOperationsRegistrar.GetCanonicalSelectionActionsForAi(),StringComparer.Ordinal);

        /// <summary>
        /// Uses the same Ordinal, case-sensitive matching as AllowedSelectionActions, with its
        /// values taken from the registrar's selection operation types.
        /// </summary>
        private static readonly HashSet<string> AllowedSelectionOperationTypes = new HashSet<string>(MShGnOperationsRegistrar.GetCanonicalSelectionOperationTypesForAi(),
            StringComparer.Ordinal);

        /// <summary>
        /// Object types whose selections are checked. Matching ignores case, so "savedselection"
        /// and "SavedSelection" both count as members.
        /// </summary>
        private static readonly HashSet<string> SelectionValidationObjectTypes = new HashSet<string>(
            new[]
            {
                "AreaSelection",
                "AreaMeasureFormulaSelection",
                "SavedSelection",
                "ActionGroupSelection",
                "WorkbookWithDicSelection",
                "WorksheetWithDicSelection"
            },
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Selection operation types that walk a hierarchy. Matching is Ordinal, so only these
        /// upper-case spellings match: "HIERARCHY" is found but "Hierarchy" is not.
        /// </summary>
        private static readonly HashSet<string> HierarchicalSelectionOperationTypes = new HashSet<string>(
            new[]
            {
                "HIERARCHY",
                "PARENTS",
                "CHILDS",
                "ANCESTORS",
                "DESCENDANTS",
                "TOPANCESTORS",
                "BOTTOMDESCENDANTS"
            },
            StringComparer.Ordinal);
        /// <summary>
        /// Section names that can be requested for an object, matched without regard to case. Names
        /// without a dot apply generally. Dotted names start with the object kind they belong to,
        /// for example "area.filters" or "dictionary.values".
        /// </summary>
        internal static readonly HashSet<string> ModelGetObjectSupportedSections = new HashSet<string>(new[]
        {
            "description",
            "properties",
            "general_attributes",
            "children",
            "ancestors",
            "delete_impact",
            "folder.children",
            "workbook.sheets",
            "workbook.reports",
            "workbook.selection",
            "workbook.structure",
            "worksheet.areas",
            "worksheet.selection",
            "worksheet.structure",
            "dictionary.structure",
            "dictionary.attributes",
            "dictionary.hierarchies",
            "dictionary.saved_selections",
            "dictionary.values",
            "dictionary.properties",
            "hierarchy.dictionary",
            "hierarchy.structure",
            "hierarchy.properties",
            "attribute.definition",
            "attribute.dictionary",
            "area.summary",
            "area.dictionaries",
            "area.measures",
            "area.axes",
            "area.selections",
            "area.displayed_fields",
            "area.filters",
            "area.formulas",
            "area.formatting",
            "area.parameters",
            "area.execution",
            "table_data.structure",
            "copy.profile",
            "report.configuration",
            "action_group.selection",
            "db_import.mapping",
            "db_export.mapping",
            "web_import.mapping",
            "web_export.mapping",
            "file_import.mapping",
            "file_export.mapping",
            "excel_import.mapping",
            "python_program.mapping"
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Describes one side of a comparison found in an expression, using the codes that the
        /// operand refers to.
        /// </summary>
        private sealed class AIExpressionOperandEvidence
        {
            public int ExprType { get; set; }
            public string DataCode { get; set; }
            public string DicCode { get; set; }
            /// <summary>
            /// Nullable, so a missing index (null) can be told apart from index zero.
            /// </summary>
            public int? DimValParInd { get; set; }
            public string AttrHierCode { get; set; }
        }

        /// <summary>
        /// Pairs the two operands of one comparison with the id of the operation it came from.
        /// Either side can be null if it was not filled in.
        /// </summary>
        private sealed class AIExpressionComparisonEvidence
        {
            public string OperationId { get; set; }
            public AIExpressionOperandEvidence Left { get; set; }
            public AIExpressionOperandEvidence Right { get; set; }
        }

        /// <summary>
        /// Collects what was found across an expression. The three collections are get-only and
        /// created with the object, so they are never null and callers add to them in place.
        /// </summary>
        private sealed class AIExpressionEvidence
        {
            /// <summary>
            /// Case-insensitive, so codes that differ only in letter case are stored once: adding
            /// "A1" and then "a1" leaves one entry.
            /// </summary>
            public HashSet<string> DataCodes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public List<AIExpressionComparisonEvidence> Comparisons { get; } = new List<AIExpressionComparisonEvidence>();
            public List<string> Errors { get; } = new List<string>();
            /// <summary>
            /// A plain counter that callers increase. It starts at zero.
            /// </summary>
            public int FixedDateLiteralCount { get; set; }
        }

        /// <summary>
        /// Ties a design project node to the path where it was found and the set of target kinds
        /// expected there.
        /// </summary>
        private sealed class AIDesignCoreNodeLocation
        {
            public AIDesignProjectNode Node { get; set; }
            public string Path { get; set; }
            /// <summary>
            /// Case-insensitive by default, but this property has a setter, so a caller can replace
            /// the set with one that compares differently, or with null.
            /// </summary>
            public HashSet<string> ExpectedTargetKinds { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Records one display-field issue for an area, identified by the area and the dictionary
        /// involved, with a text reason.
        /// </summary>
        private sealed class AIHighLevelAreaDisplayFieldIssue
        {
            public string AreaCode { get; set; }
            public string AreaName { get; set; }
            public string DictionaryCode { get; set; }
            public string DictionaryName { get; set; }
            /// <summary>
            /// Set when the dictionary involved is the measures dictionary rather than an ordinary
            /// one.
            /// </summary>
            public bool IsMeasuresDictionary { get; set; }
            public string Reason { get; set; }
        }

        /// <summary>
        /// A selection JSON object paired with the path at which it was found, so that results can
        /// point back to where it sits.
        /// </summary>
        private sealed class AISelectionObjectCandidate
        {
            public JObject SelectionObject { get; set; }
            public string Path { get; set; }
        }
    }
}
