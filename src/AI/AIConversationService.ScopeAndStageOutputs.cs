/*
 * Runs the standalone general-parameters stage against the chat client, checks a high-level
 * execution plan against the request's semantic scope, and works out which design blockers call
 * for user input. The stage runner refuses to start without an operation catalog and a model
 * snapshot, registers the stage with operationTools, and only then sends the tool-enabled request.
 * RebuildDesignBlockingState clears and rebuilds BlockingRequirements from the task definition,
 * blocked AreaMeasure load methods and the implicit-creation policy, in that order. The Extract
 * helpers scan executed tool calls newest-first and pull JSON payloads from successful
 * model_complete_stage calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        private async Task<AIAdvancedChatResult> ExecuteStandaloneGeneralParametersStageAsync(
            AIPanelHistoryEntry entry,
            string planId,
            List<AIKnowledgeBaseChunk> knowledge,
            AIRequestClassification classification,
            string detectedIntent,
            CancellationToken cancellationToken)
        {
            // The stage is declared as index 1 of 1, and the request below repeats those numbers.
            // AllowNoMutation lets the stage finish without a model change, as long as the four
            // completion criteria are reported.
            var stage = new AIHighLevelTaskStageDefinition
            {
                StageId = "general_parameters",
                StageName = "Общие параметры модели",
                ContractIntent = "long_task_general_parameters_stage",
                StageIndex = 1,
                StageCount = 1,
                AllowNoMutation = true,
                RequiredCompletionCriteria = new List<string>
                {
                    "parameters_analyzed",
                    "parameter_structure_verified",
                    "only_required_parameters_visible",
                    "parameter_bindings_recorded"
                }
            };
            // Both the catalog and the snapshot are resolved for the entry's role. The same two
            // objects go into BeginStage, the system instruction and the technical context, so
            // every part of the run sees one view of the model.
            var standaloneOperationCatalog = operationTools.GetSemanticOperationCatalog(entry.Role);
            var standaloneModelSnapshot = operationTools.GetCompactModelTreeSnapshot(entry.Role);
            if (standaloneOperationCatalog?.Operations == null || standaloneOperationCatalog.Operations.Count == 0)
                throw new InvalidOperationException("Этап general_parameters не может быть запущен без operation_catalog.");
            // A snapshot whose Version is "unavailable" in any letter case counts the same as a
            // null snapshot.
            if (standaloneModelSnapshot == null || string.Equals(standaloneModelSnapshot.Version, "unavailable", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Этап general_parameters не может быть запущен без model_tree_snapshot.");
            // The stage is registered with operationTools before the request is sent, so tool
            // calls made during the chat run inside this stage.
            operationTools.BeginStage(
                planId,
                stage.StageId,
                stage.StageName,
                stage.StageIndex,
                stage.StageCount,
                stage.RequiredCompletionCriteria,
                stage.AllowNoMutation,
                standaloneOperationCatalog,
                standaloneModelSnapshot);
            var messages = BuildMessages(entry, knowledge, classification, detectedIntent);
            if (messages.Count > 0 && string.Equals(messages[0].Role, "system", StringComparison.OrdinalIgnoreCase))
            {
                // The runtime context is joined after a blank line. The stage instruction block in
                // the next step is appended directly, with no separator, so its own text must
                // begin with any spacing it needs. If the first message is not a system message,
                // neither addition is made.
                messages[0].Content = (messages[0].Content ?? String.Empty).TrimEnd() + Environment.NewLine + Environment.NewLine +
                    BuildStageRuntimeContextInstruction(standaloneOperationCatalog, standaloneModelSnapshot, null, null, null, null);
            }
            if (messages.Count > 0 && string.Equals(messages[0].Role, "system", StringComparison.OrdinalIgnoreCase))
            {
                var instruction = new StringBuilder(messages[0].Content ?? String.Empty);
                instruction.Append(AI_SystemPrompts.GetDynamic("S04_GENERAL_PARAMETERS_INSTRUCTION_BLOCK_01"));
                messages[0].Content = instruction.ToString();
            }
            // Temperature 0.1 keeps the model's answers nearly deterministic.
            // WorkflowCompletionMode "stage", together with the Expected* values, ties completion
            // to this stage's id and name.
            var request = new AIChatRequest
            {
                Model = client.DefaultModel,
                Temperature = 0.1f,
                Messages = messages,
                Tools = client.CreateAvailableTools(entry.Role, true),
                ToolChoice = "auto",
                WorkflowCompletionMode = "stage",
                ExpectedStageId = stage.StageId,
                ExpectedStageName = stage.StageName,
                ExpectedStageIndex = 1,
                ExpectedStageCount = 1,
                TechnicalContext = BuildStageTechnicalContext(
                    entry,
                    null,
                    stage,
                    planId,
                    standaloneOperationCatalog,
                    standaloneModelSnapshot)
            };
            return await client.SendChatRequestWithToolsAsync(
                request,
                TraceExecutionStatus,
                cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Returns a list of readable errors, and an empty list means the plan fits the scope. Null
        /// state or plan gives a single error and skips all other checks.
        /// </summary>
        private static List<string> ValidatePlanAgainstSemanticScope(AIHighLevelTaskState state, AIHighLevelTaskExecutionPlan plan)
        {
            var errors = new List<string>();
            if (state == null || plan == null)
            {
                errors.Add("semantic state или execution_plan отсутствует");
                return errors;
            }
            // allFamilies holds every family with at least one non-null object. mutationFamilies
            // holds the ones where some object does more than reuse.
            var allFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var mutationFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var architecture = plan.Architecture ?? new AIHighLevelTaskArchitecture();
            // A null Action also counts as a mutation, because String.Equals(null, "reuse") is
            // false. For example, dictionaries with actions "reuse" and "create" land in both
            // sets, while dictionaries that are all "reuse" land only in allFamilies.
            Action<string, IEnumerable<AIHighLevelTaskArchitectureObject>> collect = (family, items) =>
            {
                var arr = (items ?? Enumerable.Empty<AIHighLevelTaskArchitectureObject>()).Where(x => x != null).ToList();
                if (arr.Count == 0) return;
                allFamilies.Add(family);
                if (arr.Any(x => !String.Equals(x.Action, "reuse", StringComparison.OrdinalIgnoreCase)))
                    mutationFamilies.Add(family);
            };
            collect("general_parameters", architecture.GeneralParameters);
            collect("dictionaries", architecture.Dictionaries?.Cast<AIHighLevelTaskArchitectureObject>());
            collect("workbooks_and_sheets", architecture.Workbooks?.Cast<AIHighLevelTaskArchitectureObject>());
            collect("areas", architecture.Areas?.Cast<AIHighLevelTaskArchitectureObject>());
            collect("variables", architecture.Variables?.Cast<AIHighLevelTaskArchitectureObject>());
            collect("jobs", architecture.Jobs);
            collect("reports", architecture.Reports);
            // One family can produce both errors if it is missing from the allowed list and also
            // excluded.
            foreach (var family in mutationFamilies)
            {
                if (!state.AllowedObjectFamilies.Contains(family, StringComparer.OrdinalIgnoreCase))
                    errors.Add("создаваемое/изменяемое незапрошенное семейство architecture: " + family);
                if (state.ExcludedObjectFamilies.Contains(family, StringComparer.OrdinalIgnoreCase))
                    errors.Add("исключенное семейство изменяется в architecture: " + family);
            }
            // In single_object scope, the primary object's family must appear in the architecture.
            // A reuse-only entry is enough, because the check uses allFamilies.
            if (String.Equals(state.Scope, "single_object", StringComparison.OrdinalIgnoreCase) && state.PrimaryObject != null)
            {
                var family = state.PrimaryObject.ObjectFamily;
                if (!String.IsNullOrWhiteSpace(family) && !allFamilies.Contains(family))
                    errors.Add("architecture не содержит семейство основного объекта: " + family);
            }
            return errors;
        }
        /// <summary>
        /// A null project counts as unresolved. Blank strings in Unresolved or BlockingRequirements
        /// are ignored, so [" "] alone does not block.
        /// </summary>
        private static bool HasTaskDefinitionUnresolved(AIDesignCoreProject project)
        {
            if (project == null) return true;
            return (project.Unresolved ?? new List<string>()).Any(value => !String.IsNullOrWhiteSpace(value))
                || project.RequiresUserInput
                || (project.BlockingRequirements ?? new List<string>()).Any(value => !String.IsNullOrWhiteSpace(value));
        }
        /// <summary>
        /// Reads DesignBasis.task_definition.unresolved. A missing plan, basis, task_definition or
        /// array gives false, unlike the project overload, which gives true for null.
        /// </summary>
        private static bool HasTaskDefinitionUnresolved(AIHighLevelTaskExecutionPlan plan)
        {
            JObject taskDefinition = (plan?.DesignBasis?["task_definition"] as JObject);
            JArray unresolved = taskDefinition?["unresolved"] as JArray;
            return unresolved?.Values<string>().Any(value => !String.IsNullOrWhiteSpace(value)) == true;
        }
        private static void RebuildDesignBlockingState(AIHighLevelTaskExecutionPlan plan, AIRequestClassification classification)
        {
            if (plan == null) return;
            // The blockers are rebuilt from scratch each call, so any earlier entries, including
            // ones added by hand, are dropped.
            plan.BlockingRequirements = new List<string>();
            plan.RequiresUserInput = false;

            JObject taskDefinition = (plan.DesignBasis?["task_definition"] as JObject);
            JArray unresolved = taskDefinition?["unresolved"] as JArray;
            // Unresolved items are trimmed and de-duplicated ignoring case, so "Period" and "
            // period " produce one requirement.
            foreach (string item in unresolved?.Values<string>() ?? Enumerable.Empty<string>())
            {
                string value = (item ?? String.Empty).Trim();
                if (value.Length > 0 && !plan.BlockingRequirements.Contains(value, StringComparer.OrdinalIgnoreCase))
                    plan.BlockingRequirements.Add(value);
            }

            foreach (AIHighLevelTaskPlannedObject plannedObject in (plan.PlannedObjects ?? new List<AIHighLevelTaskPlannedObject>()))
            {
                // Only AreaMeasure objects are checked, and within them only fill methods with
                // method "load" and materialization_status "blocked".
                if (plannedObject == null || !String.Equals(plannedObject.ObjectType, "AreaMeasure", StringComparison.OrdinalIgnoreCase))
                    continue;
                JArray fillMethods = plannedObject.DesignDetails?["fill_methods"] as JArray;
                foreach (JObject method in (fillMethods ?? Enumerable.Empty<JToken>()).OfType<JObject>())
                {
                    string methodName = method.Value<string>("method");
                    string status = method.Value<string>("materialization_status");
                    if (!String.Equals(methodName, "load", StringComparison.OrdinalIgnoreCase) ||
                        !String.Equals(status, "blocked", StringComparison.OrdinalIgnoreCase))
                        continue;
                    string methodRef = method.Value<string>("method_ref") ?? "fill_method";
                    string blocker = method.Value<string>("blocker");
                    if (String.IsNullOrWhiteSpace(blocker))
                        blocker = "DESIGN blocker должен быть снят до execution.";
                    // Example: ObjectRef "m1", no method_ref and an empty blocker give
                    // "m1/fill_method: DESIGN blocker должен быть снят до execution.". If
                    // ObjectRef is null, Name is used, then "AreaMeasure".
                    string requirement = (plannedObject.ObjectRef ?? plannedObject.Name ?? "AreaMeasure") + "/" + methodRef + ": " + blocker.Trim();
                    if (!plan.BlockingRequirements.Contains(requirement, StringComparer.OrdinalIgnoreCase))
                        plan.BlockingRequirements.Add(requirement);
                }
            }

            // The implicit-creation policy runs after the reset and the blockers above, so its
            // requirements are added to this list and not wiped by it.
            ApplyImplicitCreationPolicy(plan, classification);
            // The flag is recomputed from the final list, so it follows every source above.
            plan.RequiresUserInput = plan.BlockingRequirements.Count > 0;
        }
        /// <summary>
        /// Does nothing unless the classification prohibits implicit creation. If it does, every
        /// planned creation whose semantic type is not in ExplicitObjectTypeOrder, and has no
        /// allowed ancestor, becomes a blocking requirement.
        /// </summary>
        private static void ApplyImplicitCreationPolicy(AIHighLevelTaskExecutionPlan plan, AIRequestClassification classification)
        {
            if (plan == null || classification == null || !classification.ProhibitImplicitObjectCreation)
                return;
            HashSet<string> explicitlyAllowed = new HashSet<string>(
                classification.ExplicitObjectTypeOrder ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            var objects = plan.PlannedObjects ?? new List<AIHighLevelTaskPlannedObject>();
            // If two objects share an ObjectRef (ignoring case), the first one wins. Objects with
            // a blank ref cannot be found as parents.
            Dictionary<string, AIHighLevelTaskPlannedObject> objectsByRef = objects
                .Where(item => item != null && !String.IsNullOrWhiteSpace(item.ObjectRef))
                .GroupBy(item => item.ObjectRef, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            var implicitRequirements = new List<string>();
            foreach (var plannedObject in objects)
            {
                if (plannedObject == null || !IsCreationAction(plannedObject.Action))
                    continue;
                // Objects whose type has no semantic key are skipped, so they never block.
                string semanticType = AIHighLevelTaskStageCatalog.GetSemanticObjectTypeKey(plannedObject.ObjectType);
                if (String.IsNullOrWhiteSpace(semanticType) || explicitlyAllowed.Contains(semanticType))
                    continue;
                if (IsCoveredByExplicitPlannedParent(plannedObject, objectsByRef, explicitlyAllowed))
                    continue;
                // Example: ObjectType "Dictionary" with Name "Regions" gives "Явно разрешить
                // создание: Dictionary «Regions».".
                string label = String.IsNullOrWhiteSpace(plannedObject.Name)
                    ? plannedObject.ObjectType
                    : plannedObject.ObjectType + " «" + plannedObject.Name + "»";
                implicitRequirements.Add("Явно разрешить создание: " + label + ".");
            }
            foreach (var requirement in implicitRequirements.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!plan.BlockingRequirements.Contains(requirement, StringComparer.OrdinalIgnoreCase))
                    plan.BlockingRequirements.Add(requirement);
            }
            // Sets the flag only when something was added. It never clears a flag that is already
            // true.
            if (implicitRequirements.Count > 0)
                plan.RequiresUserInput = true;
        }
        /// <summary>
        /// Walks up the ParentRef chain and returns true at the first ancestor whose semantic type
        /// is explicitly allowed. The object's own type is not checked here, because the caller has
        /// already done that.
        /// </summary>
        private static bool IsCoveredByExplicitPlannedParent(
            AIHighLevelTaskPlannedObject plannedObject,
            IDictionary<string, AIHighLevelTaskPlannedObject> objectsByRef,
            ISet<string> explicitlyAllowed)
        {
            if (plannedObject == null || objectsByRef == null || explicitlyAllowed == null)
                return false;
            string parentRef = plannedObject.ParentRef;
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The visited set stops cycles. For A→B→A, the walk ends once A is seen a second time
            // and returns false.
            while (!String.IsNullOrWhiteSpace(parentRef) && visited.Add(parentRef))
            {
                // A parent ref that is not found among the planned objects ends the walk with
                // false, even if an allowed type might exist further up.
                if (!objectsByRef.TryGetValue(parentRef, out var parent) || parent == null)
                    return false;
                string parentType = AIHighLevelTaskStageCatalog.GetSemanticObjectTypeKey(parent.ObjectType);
                if (!String.IsNullOrWhiteSpace(parentType) && explicitlyAllowed.Contains(parentType))
                    return true;
                parentRef = parent.ParentRef;
            }
            return false;
        }

        private static bool IsCreationAction(string action)
        {
            // The action is normalized first and then tested against English and Russian creation
            // stems, so the result depends on both helpers.
            string normalized = NormalizeIntentText(action);
            return ContainsAny(normalized, "create", "add", "созда", "добав", "завед", "сформир");
        }

        private static JObject ExtractDesignCoreProject(IList<AIExecutedToolCall> toolCalls)
        {
            // The argument has static type IList, so Reverse here is the LINQ extension. It reads
            // the calls newest-first without reordering the caller's list, which makes the latest
            // successful completion win.
            foreach (var call in (toolCalls ?? new List<AIExecutedToolCall>()).Reverse())
            {
                if (call == null || !String.Equals(call.Name, "model_complete_stage", StringComparison.OrdinalIgnoreCase))
                    continue;
                // The result payload is read first. design_core_project in the result takes
                // priority over core_project in the arguments of the same call.
                JObject result = TryParseObject(call.ResultJson);
                JObject project = result["design_core_project"] as JObject;
                if (result.Value<bool?>("success") == true && project != null)
                    return project;
                // Falls back to the arguments only when the tool reported success but returned no
                // design_core_project. A failed call is never used, even if its arguments carry a
                // project.
                JObject arguments = TryParseObject(call.ArgumentsJson);
                project = arguments["core_project"] as JObject;
                if (result.Value<bool?>("success") == true && project != null)
                    return project;
            }
            return null;
        }
        private static JObject ExtractDesignCompletedProject(IList<AIExecutedToolCall> toolCalls)
        {
            foreach (var call in (toolCalls ?? new List<AIExecutedToolCall>()).Reverse())
            {
                if (call == null || !String.Equals(call.Name, "model_complete_stage", StringComparison.OrdinalIgnoreCase))
                    continue;
                JObject result = TryParseObject(call.ResultJson);
                JObject project = result["design_completed_project"] as JObject;
                if (result.Value<bool?>("success") == true && project != null)
                    return project;
                // Same fallback as for the core project: the arguments count only when the result
                // itself reports success.
                JObject arguments = TryParseObject(call.ArgumentsJson);
                project = arguments["completed_project"] as JObject;
                if (result.Value<bool?>("success") == true && project != null)
                    return project;
            }
            return null;
        }
        /// <summary>
        /// Unlike the other extractors, this one reads only the result's execution_plan and never
        /// falls back to the call's arguments.
        /// </summary>
        private static JObject ExtractScopeExecutionPlan(IList<AIExecutedToolCall> toolCalls)
        {
            foreach (var call in (toolCalls ?? new List<AIExecutedToolCall>()).Reverse())
            {
                if (!String.Equals(call.Name, "model_complete_stage", StringComparison.OrdinalIgnoreCase))
                    continue;
                JObject result = TryParseObject(call.ResultJson);
                JObject plan2 = result["execution_plan"] as JObject;
                if (result.Value<bool?>("success") == true && plan2 != null)
                    return plan2;
            }
            return null;
        }
        /// <summary>
        /// The fallback reads the same stage_output key from the arguments, again only when the
        /// result reports success. A call that has output but failed is skipped, and the scan moves
        /// on to older calls.
        /// </summary>
        private static JObject ExtractStageOutput(IEnumerable<AIExecutedToolCall> calls)
        {
            foreach (var call in (calls ?? Enumerable.Empty<AIExecutedToolCall>()).Reverse())
            {
                if (call == null || !String.Equals(call.Name, "model_complete_stage", StringComparison.OrdinalIgnoreCase))
                    continue;
                JObject result = TryParseObject(call.ResultJson);
                JObject output = result["stage_output"] as JObject;
                if (result.Value<bool?>("success") == true && output != null)
                    return output;
                JObject arguments = TryParseObject(call.ArgumentsJson);
                output = arguments["stage_output"] as JObject;
                if (result.Value<bool?>("success") == true && output != null)
                    return output;
            }
            return null;
        }
    }
}
