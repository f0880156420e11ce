/*
 * Lowers a Completed Project into an AIExecutionManifest in a fixed sequence. CollectNodes
 * flattens the project tree into an ordered list of nodes, each paired with its container. Lower
 * indexes those nodes by trimmed design_id, turns each executed node into a target in the group
 * its catalog definition names, and then routes every model read to a group. Groups are created on
 * first use and kept in first-use order in manifest.Groups, so target order follows CollectNodes
 * order. All lowering errors are collected before returning; only an error-free manifest is
 * normalized and validated by the runtime, and success also needs at least one group.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Errors gathers every problem found along the way; Manifest is set only together with Success
    /// = true, after every check has passed.
    /// </summary>
    public class AIDesignExecutionLoweringResult
    {
        public bool Success { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public AIExecutionManifest Manifest { get; set; }
    }

    /// <summary>
    /// Turns a Completed Project into a Unified Execution Manifest by rule, with no semantic
    /// choice: every node that changes the model becomes one target of its kind's canonical group.
    /// </summary>
    public static class AIDesignExecutionManifestLowering
    {
        /// <summary>
        /// A target kind counts as an additional object when any of its DesignCompletionStages
        /// equals one of these stage ids, ignoring case.
        /// </summary>
        private static readonly string[] AdditionalObjectStages =
        {
            AIDesignCompletionStageCatalog.TableDataCompletion,
            AIDesignCompletionStageCatalog.JobsExchangeCompletion,
            AIDesignCompletionStageCatalog.ReportsCompletion
        };

        /// <summary>
        /// Target kinds a Completed Project lists under additional_objects: those completed by the
        /// table data, jobs/exchange and reports stages.
        /// </summary>
        public static IReadOnlyList<string> GetAdditionalObjectTargetKinds()
        {
            // Kinds keep the catalog's GetAll order; a definition whose DesignCompletionStages is
            // null is treated as having no stages and is left out.
            return AIExecutionTargetCatalog.GetAll()
                .Where(item => (item.DesignCompletionStages ?? new List<string>())
                    .Any(stage => AdditionalObjectStages.Contains(stage, StringComparer.OrdinalIgnoreCase)))
                .Select(item => item.TargetKind)
                .ToList();
        }

        /// <summary>
        /// Pairs a node with the workbook, worksheet, dictionary or area it was listed under;
        /// top-level nodes have a null Container.
        /// </summary>
        private sealed class LoweringNode
        {
            public AIDesignProjectNode Node;
            public AIDesignProjectNode Container;
        }

        /// <summary>
        /// Nodes with action reuse and the design reference kinds (SystemDictionary,
        /// Dictionary.SystemHierarchy) are not executed; they only give their object_id to the
        /// nodes below them. A parent or owner is taken from parent_design_id/owner_design_id, else
        /// from the node's container in the project. A component target identifies its object by
        /// the owner's object_id, else formula_ident/name. A model read goes to the group of its
        /// consumer_design_id node (else of the node holding it). The manifest is checked by
        /// AICommonExecutionRuntime.ValidateManifest; its issues are the errors.
        /// </summary>
        public static AIDesignExecutionLoweringResult Lower(AIDesignCompletedProject project)
        {
            var result = new AIDesignExecutionLoweringResult();
            // A null project fails at once, with Success false and no manifest.
            if (project == null)
            {
                result.Errors.Add("Completed Project отсутствует.");
                return result;
            }

            // Index pass: nodes without a design_id, and duplicate ids, are reported but do not
            // stop the loop. For a duplicate the first occurrence stays in the index, so later
            // lookups resolve to it. Keys are trimmed and compared ignoring case, so 'A1' and ' a1
            // ' collide.
            List<LoweringNode> nodes = CollectNodes(project);
            var byDesignId = new Dictionary<string, AIDesignProjectNode>(StringComparer.OrdinalIgnoreCase);
            foreach (LoweringNode item in nodes)
            {
                if (string.IsNullOrWhiteSpace(item.Node.DesignId))
                {
                    result.Errors.Add("Узел target_kind '" + item.Node.TargetKind + "' не имеет design_id.");
                    continue;
                }
                if (byDesignId.ContainsKey(item.Node.DesignId.Trim()))
                    result.Errors.Add("design_id '" + item.Node.DesignId + "' повторяется в Completed Project.");
                else
                    byDesignId[item.Node.DesignId.Trim()] = item.Node;
            }

            var manifest = new AIExecutionManifest { Source = "design" };
            var groups = new Dictionary<string, AIExecutionGroupManifest>(StringComparer.OrdinalIgnoreCase);
            // groupFor creates a group the first time its id is asked for and appends it to
            // manifest.Groups, so ids that differ only in case share one group and groups appear
            // in the order of their first target or read.
            Func<string, AIExecutionGroupManifest> groupFor = groupId =>
            {
                AIExecutionGroupManifest group;
                if (!groups.TryGetValue(groupId, out group))
                {
                    group = new AIExecutionGroupManifest { GroupId = groupId };
                    groups[groupId] = group;
                    manifest.Groups.Add(group);
                }
                return group;
            };
            foreach (LoweringNode item in nodes)
            {
                AIDesignProjectNode node = item.Node;
                // Reuse and design-reference nodes produce no target, but they stay in byDesignId,
                // so the nodes below them can still take their object_id.
                if (!IsExecuted(node)) continue;

                // An unknown kind, or a kind without a default group, is an error; that node is
                // skipped and the loop goes on.
                AIExecutionTargetDefinition definition = AIExecutionTargetCatalog.Get(node.TargetKind);
                if (definition == null)
                {
                    result.Errors.Add("target_kind '" + node.TargetKind + "' (design_id '" + node.DesignId + "') отсутствует в TargetCatalog.");
                    continue;
                }
                if (string.IsNullOrWhiteSpace(definition.DefaultGroupId))
                {
                    result.Errors.Add("target_kind '" + node.TargetKind + "' не имеет canonical execution group.");
                    continue;
                }

                // TargetSpec carries the whole node serialized, and the action is trimmed and
                // lowercased, so 'Create ' becomes 'create'. Blank turns whitespace-only
                // identifiers into null, and the component branch below relies on those nulls.
                var target = new AIExecutionTargetManifestItem
                {
                    TargetId = node.DesignId.Trim(),
                    TargetKind = definition.TargetKind,
                    TargetKindAction = (node.Action ?? string.Empty).Trim().ToLowerInvariant(),
                    ObjectId = Blank(node.ObjectId),
                    FormulaIdent = Blank(node.FormulaIdent),
                    Name = Blank(node.Name),
                    TargetSpec = JObject.FromObject(node)
                };

                // An explicit parent_object_id always wins, even for kinds that do not require a
                // parent. Otherwise, only when ParentRequired is true, the parent node (by
                // parent_design_id, or else the container) supplies its object_id if it has one,
                // or its design_id as ParentTargetId when it is executed. A reuse parent without
                // an object_id leaves both fields unset. An unknown parent_design_id silently
                // falls back to the container.
                AIDesignProjectNode parent = Find(byDesignId, node.ParentDesignId) ?? item.Container;
                if (!string.IsNullOrWhiteSpace(node.ParentObjectId))
                    target.ParentObjectId = node.ParentObjectId.Trim();
                else if (parent != null && definition.ParentRequired == true)
                {
                    if (!string.IsNullOrWhiteSpace(parent.ObjectId)) target.ParentObjectId = parent.ObjectId.Trim();
                    else if (IsExecuted(parent)) target.ParentTargetId = parent.DesignId.Trim();
                }

                // Definitions without a GnType are handled as components.
                if (!definition.GnType.HasValue)
                {
                    // A component changes the state of its owner object, so it names that object.
                    AIDesignProjectNode owner = Find(byDesignId, node.OwnerDesignId) ?? item.Container;
                    // ObjectId falls back in order: the node's own object_id, then
                    // owner_object_id, then the owner node's object_id. Only when all three are
                    // blank are the owner's formula_ident and name copied, and only into fields
                    // the node left blank. For example, a node named 'X' with no ids keeps 'X' but
                    // takes the owner's formula_ident.
                    if (target.ObjectId == null)
                        target.ObjectId = Blank(node.OwnerObjectId) ?? (owner == null ? null : Blank(owner.ObjectId));
                    if (target.ObjectId == null && owner != null)
                    {
                        target.FormulaIdent = target.FormulaIdent ?? Blank(owner.FormulaIdent);
                        target.Name = target.Name ?? Blank(owner.Name);
                    }
                }

                // Targets enter their group in CollectNodes order, so within one group a container
                // listed earlier precedes its parts.
                groupFor(definition.DefaultGroupId).Targets.Add(target);
            }

            // A read goes to the group of its consumer_design_id node, or of the node that holds
            // it when no consumer is named.
            foreach (LoweringNode item in nodes)
            {
                // Reads are routed in a separate pass after all targets, so a consumer listed
                // later than the node that holds the read is still found; null entries are
                // skipped.
                foreach (AIExecutionModelReadSpec read in (item.Node.ModelReads ?? new List<AIExecutionModelReadSpec>()).Where(read => read != null))
                {
                    // A read on a non-executed node with no consumer_design_id is dropped without
                    // an error. A named consumer that is unknown, not executed, or has no
                    // canonical group is reported as an error.
                    AIDesignProjectNode consumer = string.IsNullOrWhiteSpace(read.ConsumerDesignId) ? item.Node : Find(byDesignId, read.ConsumerDesignId);
                    AIExecutionTargetDefinition definition = consumer == null || !IsExecuted(consumer) ? null : AIExecutionTargetCatalog.Get(consumer.TargetKind);
                    if (definition == null || string.IsNullOrWhiteSpace(definition.DefaultGroupId))
                    {
                        if (!string.IsNullOrWhiteSpace(read.ConsumerDesignId))
                            result.Errors.Add("model_read design_id '" + item.Node.DesignId + "': consumer_design_id '" + read.ConsumerDesignId + "' не является исполняемым узлом Completed Project.");
                        continue;
                    }
                    // The clone, not the project's read, is added with ConsumerDesignId cleared.
                    AIExecutionModelReadSpec clone = read.Clone();
                    clone.ConsumerDesignId = null;
                    groupFor(definition.DefaultGroupId).ModelReads.Add(clone);
                }
            }

            // Any lowering error stops here, so runtime validation issues are reported only for a
            // manifest that lowered without errors.
            if (result.Errors.Count > 0) return result;

            // Normalization runs before validation, so the validator checks the normalized
            // manifest.
            AICommonExecutionRuntime.NormalizeCanonicalGroups(manifest);
            AICommonExecutionValidationResult validation = AICommonExecutionRuntime.ValidateManifest(manifest);
            if (!validation.Success)
            {
                // Each issue becomes one error in the form 'path: message'.
                result.Errors.AddRange(validation.Issues.Select(issue => issue.Path + ": " + issue.Message));
                return result;
            }
            // This is checked after validation: a project whose nodes are all reuse or
            // reference-only yields no groups and fails here.
            if (manifest.Groups.Count == 0)
            {
                result.Errors.Add("Completed Project не содержит изменений модели.");
                return result;
            }

            result.Manifest = manifest;
            result.Success = true;
            return result;
        }

        /// <summary>
        /// A node is executed unless it is null, its action is 'reuse' (trimmed, any case), or its
        /// trimmed target kind is design-reference-only.
        /// </summary>
        private static bool IsExecuted(AIDesignProjectNode node)
        {
            return node != null
                && !string.Equals((node.Action ?? string.Empty).Trim(), "reuse", StringComparison.OrdinalIgnoreCase)
                && !AIExecutionTargetCatalog.IsDesignReferenceOnlyTargetKind((node.TargetKind ?? string.Empty).Trim());
        }

        /// <summary>
        /// Whitespace-only or null becomes null; any other text is trimmed.
        /// </summary>
        private static string Blank(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// A blank or unknown id gives null, which lets callers fall back to the container with ??.
        /// </summary>
        private static AIDesignProjectNode Find(Dictionary<string, AIDesignProjectNode> byDesignId, string designId)
        {
            AIDesignProjectNode node;
            return !string.IsNullOrWhiteSpace(designId) && byDesignId.TryGetValue(designId.Trim(), out node) ? node : null;
        }

        /// <summary>
        /// Every node in execution order: workbooks and worksheets, dictionaries with their parts,
        /// version parameters, areas with their parts, then additional objects.
        /// </summary>
        private static List<LoweringNode> CollectNodes(AIDesignCompletedProject project)
        {
            var result = new List<LoweringNode>();
            // Null nodes are dropped here, for example an area without DisplayedFields, so the
            // nested lists below need no null filter of their own.
            Action<AIDesignProjectNode, AIDesignProjectNode> add = (node, container) =>
            {
                if (node != null) result.Add(new LoweringNode { Node = node, Container = container });
            };

            foreach (AIDesignWorkbookProject workbook in (project.Workbooks ?? new List<AIDesignWorkbookProject>()).Where(item => item != null))
            {
                add(workbook, null);
                foreach (AIDesignWorksheetProject worksheet in (workbook.Worksheets ?? new List<AIDesignWorksheetProject>()).Where(item => item != null))
                    add(worksheet, workbook);
            }
            foreach (AIDesignDictionaryProject dictionary in (project.Dictionaries ?? new List<AIDesignDictionaryProject>()).Where(item => item != null))
            {
                add(dictionary, null);
                foreach (AIDesignProjectNode attribute in dictionary.Attributes ?? new List<AIDesignProjectNode>()) add(attribute, dictionary);
                foreach (AIDesignProjectNode hierarchy in dictionary.Hierarchies ?? new List<AIDesignProjectNode>()) add(hierarchy, dictionary);
                foreach (AIDesignProjectNode value in dictionary.Values ?? new List<AIDesignProjectNode>()) add(value, dictionary);
            }
            // Version parameters have no container.
            foreach (AIDesignVersionParameterProject parameter in project.Parameters ?? new List<AIDesignVersionParameterProject>())
                add(parameter, null);
            // Dictionaries and workbooks are walked a second time, so saved selections and
            // selection applications come after every dictionary, worksheet and version parameter.
            foreach (AIDesignDictionaryProject dictionary in (project.Dictionaries ?? new List<AIDesignDictionaryProject>()).Where(item => item != null))
                foreach (AIDesignSavedSelectionProject selection in dictionary.SavedSelections ?? new List<AIDesignSavedSelectionProject>())
                    add(selection, dictionary);
            foreach (AIDesignWorkbookProject workbook in (project.Workbooks ?? new List<AIDesignWorkbookProject>()).Where(item => item != null))
            {
                foreach (AIDesignSelectionApplicationProject application in workbook.SelectionApplications ?? new List<AIDesignSelectionApplicationProject>())
                    add(application, workbook);
                foreach (AIDesignWorksheetProject worksheet in (workbook.Worksheets ?? new List<AIDesignWorksheetProject>()).Where(item => item != null))
                    foreach (AIDesignSelectionApplicationProject application in worksheet.SelectionApplications ?? new List<AIDesignSelectionApplicationProject>())
                        add(application, worksheet);
            }
            foreach (AIDesignAreaProject area in (project.Areas ?? new List<AIDesignAreaProject>()).Where(item => item != null))
            {
                add(area, null);
                foreach (AIDesignAreaDictionaryProject areaDictionary in (area.Dictionaries ?? new List<AIDesignAreaDictionaryProject>()).Where(item => item != null))
                {
                    add(areaDictionary, area);
                    // Selection applications, displayed fields and filters under an area
                    // dictionary get the area, not the area dictionary, as their container.
                    foreach (AIDesignSelectionApplicationProject application in areaDictionary.SelectionApplications ?? new List<AIDesignSelectionApplicationProject>())
                        add(application, area);
                    add(areaDictionary.DisplayedFields, area);
                    foreach (AIDesignAxisFilterProject filter in areaDictionary.Filters ?? new List<AIDesignAxisFilterProject>())
                        add(filter, area);
                }
                foreach (AIDesignAreaMeasureProject measure in area.Measures ?? new List<AIDesignAreaMeasureProject>()) add(measure, area);
                add(area.MeasuresDisplayedFields, area);
                foreach (AIDesignAreaFormulaProject formula in area.Formulas ?? new List<AIDesignAreaFormulaProject>()) add(formula, area);
                foreach (AIDesignFormattingProject formatting in area.Formatting ?? new List<AIDesignFormattingProject>()) add(formatting, area);
            }
            // Additional objects have no container, so a component among them finds its object
            // only through owner_design_id, owner_object_id or its own identifiers.
            foreach (AIDesignProjectNode additional in project.AdditionalObjects ?? new List<AIDesignProjectNode>())
                add(additional, null);
            return result;
        }
    }
}
