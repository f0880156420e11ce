/*
 * Checks and reshapes an execution manifest made of groups that hold targets and model reads, and
 * rewrites package-local temporary codes (t1, t2, ...) found in JSON. ValidateManifest walks
 * project refs, then groups, targets and reads, and appends every problem to one result object
 * through AddIssue. During that walk it gathers logical references from target specs and parent
 * links, and resolves them only after all target ids and project ref ids are known. It also writes
 * the canonical action back into valid targets. NormalizeCanonicalGroups rebuilds manifest.Groups:
 * it moves each target to its catalog default group, sends model reads after the targets they
 * identify, then merges reads through DeduplicateReads and orders the groups by catalog order.
 * CollectTempCodes lists tN strings, and ResolveTempCodes replaces them in a deep clone, throwing
 * if any code has no binding.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElveBex.AI
{

    public static class AICommonExecutionRuntime
    {
        /// <summary>
        /// Builds the identity key from the first non-blank field, in the order ObjectId,
        /// FormulaIdent, Name. The prefix keeps equal text in different fields from colliding; for
        /// example, ObjectId " 42 " gives "id:42", while a Name of "42" gives "name:42". An empty
        /// key means the read has no identity, and DeduplicateReads drops such reads.
        /// </summary>
        private static string GetReadIdentityKey(AIExecutionModelReadSpec read)
        {
            if (read == null) return string.Empty;
            if (!string.IsNullOrWhiteSpace(read.ObjectId)) return "id:" + read.ObjectId.Trim();
            if (!string.IsNullOrWhiteSpace(read.FormulaIdent)) return "formula:" + read.FormulaIdent.Trim();
            if (!string.IsNullOrWhiteSpace(read.Name)) return "name:" + read.Name.Trim();
            return string.Empty;
        }

        /// <summary>
        /// Matches a lowercase "t" followed by a positive integer with no leading zero. "t1" and
        /// "t12" match; "t0", "t01" and "T1" do not, because the pattern is case-sensitive.
        /// </summary>
        private static readonly Regex TempCodeRegex = new Regex(
            @"^t[1-9][0-9]*$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// The pattern ignores case, so "gncreate_5" also matches. The digits after the underscore
        /// are captured as the type group.
        /// </summary>
        private static readonly Regex GnCreateRegex = new Regex(
            @"^GnCreate_(?<type>[0-9]+)$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Trims before matching, so " t3 " counts as a temp code. Callers that look up or store
        /// the code trim it the same way.
        /// </summary>
        public static bool IsTempCode(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   TempCodeRegex.IsMatch(value.Trim());
        }

        /// <summary>
        /// Returns true only when the code has the GnCreate_&lt;digits&gt; form and the number is a
        /// defined member of DraroTro.MSHGnTypes. Null is matched as an empty string and gives
        /// false. A digit run too large for int fails TryParse and also gives false instead of
        /// throwing.
        /// </summary>
        public static bool IsGnCreateForGeneratedObject(string operationCode)
        {
            var match = GnCreateRegex.Match(operationCode ?? string.Empty);
            int gnType;

            return match.Success &&
                   int.TryParse(match.Groups["type"].Value, out gnType) &&
                   Enum.IsDefined(typeof(DraroTro.MSHGnTypes), gnType);
        }

        /// <summary>
        /// Maps synonyms onto the four canonical actions; for example, " Update " becomes "edit".
        /// An unknown non-empty word comes back lowercased rather than as null, so ValidateManifest
        /// can report it as invalid instead of missing. A blank input returns null.
        /// </summary>
        private static string NormalizeTargetKindAction(string action)
        {
            string normalized = (action ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "create" || normalized == "add") return "create";
            if (normalized == "edit" || normalized == "update" || normalized == "modify" || normalized == "change") return "edit";
            if (normalized == "delete" || normalized == "remove") return "delete";
            if (normalized == "move") return "move";
            return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
        }

        /// <summary>
        /// An unknown target kind has no definition, so it returns false.
        /// </summary>
        public static bool TargetSupportsFormulaIdent(string targetKind)
        {
            AIExecutionTargetDefinition definition = AIExecutionTargetCatalog.Get(targetKind);
            return definition != null && definition.GnType.HasValue;
        }

        /// <summary>
        /// Every string value at any depth is checked, including the root when the root is itself a
        /// string value. Property names are never rewritten. The caller's token is left unchanged
        /// because only the clone is edited.
        /// </summary>
        public static JToken ResolveTempCodes(JToken source, IDictionary<string, string> bindings)
        {
            if (source == null) return null;

            JToken clone = source.DeepClone();
            // A lone non-container token is wrapped in an array so the same loop handles it.
            IEnumerable<JToken> descendants = (clone is JContainer)
                ? ((JContainer)clone).DescendantsAndSelf()
                : new[] { clone };

            // The ToList call builds the list before any value is changed, so the token tree is
            // not enumerated while it is being edited.
            foreach (JValue value in descendants.OfType<JValue>()
                .Where(item => item.Type == JTokenType.String)
                .ToList())
            {
                string text = Convert.ToString(value.Value);
                if (!IsTempCode(text)) continue;

                string replacement;
                // The lookup uses the trimmed code and the dictionary's own key comparer. Null
                // bindings, a missing key or a blank replacement all throw, so a partly resolved
                // token is never returned.
                if (bindings == null ||
                    !bindings.TryGetValue(text.Trim(), out replacement) ||
                    string.IsNullOrWhiteSpace(replacement))
                {
                    throw new InvalidOperationException(
                        "Не разрешен временный код нового Gn-объекта '" + text + "'.");
                }

                // The whole value is replaced, and any whitespace around the code is dropped. For
                // example, " t2 " with the binding t2 → "1005" becomes "1005".
                value.Value = replacement;
            }

            return clone;
        }

        /// <summary>
        /// Reads the source in place without cloning, because nothing is changed. The codes come
        /// back trimmed, without duplicates, in the order they are first met while walking the
        /// tree.
        /// </summary>
        public static List<string> CollectTempCodes(JToken source)
        {
            if (source == null) return new List<string>();

            IEnumerable<JToken> descendants = (source is JContainer)
                ? ((JContainer)source).DescendantsAndSelf()
                : new[] { source };

            return descendants.OfType<JValue>()
                .Where(item => item.Type == JTokenType.String && IsTempCode(Convert.ToString(item.Value)))
                .Select(item => Convert.ToString(item.Value).Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Merges reads that share an identity key, Query, Offset, Limit, IncludeDeleted and
        /// ChildrenLimit, and joins their section lists. Each kept entry is a clone, so the input
        /// specs are not changed. Each new read is compared against every kept read, so the cost
        /// grows with the square of the count.
        /// </summary>
        public static List<AIExecutionModelReadSpec> DeduplicateReads(IEnumerable<AIExecutionModelReadSpec> reads)
        {
            List<AIExecutionModelReadSpec> result = new List<AIExecutionModelReadSpec>();

            foreach (AIExecutionModelReadSpec source in reads ?? Enumerable.Empty<AIExecutionModelReadSpec>())
            {
                // Reads with no identity are dropped without any issue being reported.
                if (source == null || string.IsNullOrWhiteSpace(GetReadIdentityKey(source))) continue;

                // Identity keys are compared ignoring case. Query is compared exactly, with null
                // treated the same as an empty string.
                AIExecutionModelReadSpec existing = result.FirstOrDefault(item =>
                    string.Equals(GetReadIdentityKey(item), GetReadIdentityKey(source), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.Query ?? string.Empty, source.Query ?? string.Empty, StringComparison.Ordinal) &&
                    item.Offset == source.Offset &&
                    item.Limit == source.Limit &&
                    item.IncludeDeleted == source.IncludeDeleted &&
                    item.ChildrenLimit == source.ChildrenLimit);

                if (existing == null)
                {
                    // The first occurrence is cloned and cleaned: identity fields are trimmed,
                    // blank ones become null, and sections are trimmed and have duplicates
                    // removed.
                    existing = source.Clone();
                    existing.ObjectId = string.IsNullOrWhiteSpace(existing.ObjectId) ? null : existing.ObjectId.Trim();
                    existing.FormulaIdent = string.IsNullOrWhiteSpace(existing.FormulaIdent) ? null : existing.FormulaIdent.Trim();
                    existing.Name = string.IsNullOrWhiteSpace(existing.Name) ? null : existing.Name.Trim();
                    existing.Sections = (existing.Sections ?? new List<string>())
                        .Where(section => !string.IsNullOrWhiteSpace(section))
                        .Select(section => section.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    result.Add(existing);
                    continue;
                }

                // A later duplicate adds only its sections; its other fields are ignored. For
                // example, sections ["a"] followed by ["A", "b"] give ["a", "b"]; the first
                // spelling of each section is kept.
                existing.Sections = (existing.Sections ?? new List<string>())
                    .Concat(source.Sections ?? new List<string>())
                    .Where(section => !string.IsNullOrWhiteSpace(section))
                    .Select(section => section.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            return result;
        }

        /// <summary>
        /// Replaces manifest.Groups with a rebuilt list. Target objects are moved as they are, not
        /// copied, while reads are cloned. Groups left with no targets are removed, together with
        /// any reads they received.
        /// </summary>
        public static void NormalizeCanonicalGroups(AIExecutionManifest manifest)
        {
            if (manifest == null || manifest.Groups == null || manifest.Groups.Count == 0) return;

            Dictionary<string, AIExecutionGroupManifest> normalized =
                new Dictionary<string, AIExecutionGroupManifest>(StringComparer.OrdinalIgnoreCase);

            // Creates destination groups on first use, keyed by the trimmed id and ignoring case.
            // The GroupId keeps the first spelling seen. A blank id returns null, so a target
            // whose resolved group id is blank is placed in no group.
            Func<string, AIExecutionGroupManifest> groupFor = groupId =>
            {
                string normalizedGroupId = string.IsNullOrWhiteSpace(groupId) ? null : groupId.Trim();
                if (string.IsNullOrWhiteSpace(normalizedGroupId)) return null;

                AIExecutionGroupManifest group;
                if (!normalized.TryGetValue(normalizedGroupId, out group))
                {
                    group = new AIExecutionGroupManifest { GroupId = normalizedGroupId };
                    normalized[normalizedGroupId] = group;
                }
                return group;
            };

            foreach (AIExecutionGroupManifest sourceGroup in manifest.Groups.Where(item => item != null))
            {
                List<KeyValuePair<AIExecutionTargetManifestItem, string>> placedTargets =
                    new List<KeyValuePair<AIExecutionTargetManifestItem, string>>();

                foreach (AIExecutionTargetManifestItem target in sourceGroup.Targets ?? new List<AIExecutionTargetManifestItem>())
                {
                    if (target == null) continue;

                    AIExecutionTargetDefinition definition = AIExecutionTargetCatalog.Get(target.TargetKind);
                    // The catalog's default group takes priority over the group where the target
                    // was listed. Targets of an unknown kind, or with no default group, stay in
                    // their source group.
                    string targetGroupId = definition != null && !string.IsNullOrWhiteSpace(definition.DefaultGroupId)
                        ? definition.DefaultGroupId
                        : sourceGroup.GroupId;

                    AIExecutionGroupManifest destination = groupFor(targetGroupId);
                    if (destination != null) destination.Targets.Add(target);
                    // The pair is recorded even when no destination exists, so reads can still
                    // match the target and see the group id it resolved to.
                    placedTargets.Add(new KeyValuePair<AIExecutionTargetManifestItem, string>(target, targetGroupId));
                }

                List<string> placedGroupIds = placedTargets.Select(item => item.Value)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (AIExecutionModelReadSpec read in sourceGroup.ModelReads ?? new List<AIExecutionModelReadSpec>())
                {
                    if (read == null) continue;

                    // Finds the groups of the placed targets that this read identifies, using
                    // ManifestReadMatchesTargetIdentity.
                    List<string> exactTargetGroupIds = placedTargets
                        .Where(item => ManifestReadMatchesTargetIdentity(read, item.Key))
                        .Select(item => item.Value)
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    List<string> destinationGroupIds;
                    // When the matching targets ended up in exactly one group, the read goes
                    // there. Otherwise it stays in the source group if that group still holds at
                    // least one target. Otherwise it is copied to every group that received
                    // targets from this source group. For example, if a source group "A" sent its
                    // targets to "B" and "C" and the read matches none of them, it is cloned into
                    // both B and C. If no target was placed at all, the list is empty and the read
                    // is dropped.
                    if (exactTargetGroupIds.Count == 1)
                    {
                        destinationGroupIds = exactTargetGroupIds;
                    }
                    else if (placedGroupIds.Contains(sourceGroup.GroupId, StringComparer.OrdinalIgnoreCase))
                    {
                        destinationGroupIds = new List<string> { sourceGroup.GroupId };
                    }
                    else if (placedGroupIds.Count == 1)
                    {
                        destinationGroupIds = placedGroupIds;
                    }
                    else
                    {
                        destinationGroupIds = placedGroupIds;
                    }

                    foreach (string groupId in destinationGroupIds)
                    {
                        AIExecutionGroupManifest destination = groupFor(groupId);
                        // Each destination gets its own clone, so the later deduplication and
                        // trimming in one group do not change the read in another group.
                        if (destination != null) destination.ModelReads.Add(read.Clone());
                    }
                }
            }

            // Keeps only groups that have targets, deduplicates each group's reads, and sorts the
            // groups by catalog Order. Groups not in the catalog sort last (int.MaxValue), and
            // ties are broken by GroupId ignoring case.
            manifest.Groups = normalized.Values
                .Where(group => group != null && group.Targets != null && group.Targets.Count > 0)
                .Select(group =>
                {
                    group.ModelReads = DeduplicateReads(group.ModelReads);
                    return group;
                })
                .OrderBy(group =>
                {
                    AIExecutionGroupDefinition definition = AIExecutionGroupCatalog.Get(group.GroupId);
                    return definition == null ? int.MaxValue : definition.Order;
                })
                .ThenBy(group => group.GroupId, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Only the read's highest-priority non-blank identity field is compared. A read with an
        /// ObjectId does not match a target that lacks one, even if their formula idents are equal.
        /// </summary>
        private static bool ManifestReadMatchesTargetIdentity(
            AIExecutionModelReadSpec read,
            AIExecutionTargetManifestItem target)
        {
            if (read == null || target == null) return false;

            if (!string.IsNullOrWhiteSpace(read.ObjectId))
            {
                return !string.IsNullOrWhiteSpace(target.ObjectId) &&
                       string.Equals(read.ObjectId.Trim(), target.ObjectId.Trim(), StringComparison.OrdinalIgnoreCase);
            }

            if (!string.IsNullOrWhiteSpace(read.FormulaIdent))
            {
                return !string.IsNullOrWhiteSpace(target.FormulaIdent) &&
                       string.Equals(read.FormulaIdent.Trim(), target.FormulaIdent.Trim(), StringComparison.OrdinalIgnoreCase);
            }

            if (!string.IsNullOrWhiteSpace(read.Name))
            {
                return !string.IsNullOrWhiteSpace(target.Name) &&
                       string.Equals(read.Name.Trim(), target.Name.Trim(), StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// Reports every issue without stopping early; only a null manifest ends the check at once.
        /// As a side effect, each valid TargetKindAction is rewritten to its canonical form.
        /// </summary>
        public static AICommonExecutionValidationResult ValidateManifest(AIExecutionManifest manifest)
        {
            AICommonExecutionValidationResult result = new AICommonExecutionValidationResult();

            if (manifest == null)
            {
                AddIssue(result, "manifest_missing", "manifest", "Execution manifest отсутствует.", null);
                return result;
            }

            // Source is compared ignoring case but is not trimmed, so " direct" is rejected.
            if (string.IsNullOrWhiteSpace(manifest.Source) ||
                (!string.Equals(manifest.Source, "direct", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(manifest.Source, "design", StringComparison.OrdinalIgnoreCase)))
            {
                AddIssue(result, "manifest_source_invalid", "source", "Unified Execution Manifest source должен быть 'direct' или 'design'.", new JArray("direct", "design"));
            }

            HashSet<string> groupIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> targetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> projectRefIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<string, string>> logicalTargetReferences = new List<KeyValuePair<string, string>>();
            List<KeyValuePair<string, string>> logicalProjectReferences = new List<KeyValuePair<string, string>>();

            for (int refIndex = 0; refIndex < (manifest.ProjectRefs ?? new List<AIExecutionProjectReference>()).Count; refIndex++)
            {
                AIExecutionProjectReference projectRef = manifest.ProjectRefs[refIndex];
                string refPath = "project_refs[" + refIndex + "]";
                if (projectRef == null || string.IsNullOrWhiteSpace(projectRef.ProjectRefId))
                {
                    AddIssue(result, "project_ref_id_required", refPath + ".project_ref_id", "Не задан project_ref_id.", null);
                    continue;
                }

                if (IsTempCode(projectRef.ProjectRefId))
                    AddIssue(result, "project_ref_id_reserved", refPath + ".project_ref_id", "Формат t1, t2, ... зарезервирован для package-local temporary codes.", null);
                // Ids are stored trimmed and compared ignoring case. All ids are gathered before
                // the targets are checked, so project references in target specs can be resolved
                // at the end. A reserved tN id is still recorded and checked for duplicates.
                if (!projectRefIds.Add(projectRef.ProjectRefId.Trim()))
                    AddIssue(result, "duplicate_project_ref", refPath + ".project_ref_id", "project_ref_id должен быть уникален во всем execution manifest.", null);
                // Project refs are looked up with GetForDesignProject, not with the Get lookup
                // used for execution targets.
                if (AIExecutionTargetCatalog.GetForDesignProject(projectRef.TargetKind) == null)
                    AddIssue(result, "unknown_project_ref_target_kind", refPath + ".target_kind", "Неизвестный target_kind project_ref '" + projectRef.TargetKind + "'.", null);
                ValidateManifestPhysicalId(result, refPath + ".object_id", projectRef.ObjectId);
            }

            for (int groupIndex = 0; groupIndex < (manifest.Groups ?? new List<AIExecutionGroupManifest>()).Count; groupIndex++)
            {
                AIExecutionGroupManifest group = manifest.Groups[groupIndex];
                string groupPath = $"groups[{groupIndex}]";

                // A null group, or one with no id, is skipped together with all of its targets and
                // reads.
                if (group == null || string.IsNullOrWhiteSpace(group.GroupId))
                {
                    AddIssue(result, "group_id_required", groupPath + ".group_id", "Не задан group_id.", null);
                    continue;
                }

                if (!AIExecutionGroupCatalog.Contains(group.GroupId))
                {
                    AddIssue(result, "unknown_group", groupPath + ".group_id",
                        "Неизвестная execution-группа '" + group.GroupId + "'.",
                        new JArray(AIExecutionGroupCatalog.GetAll().Select(item => item.GroupId)));
                }

                // Group ids are compared ignoring case but are not trimmed, so "A" and " A" count
                // as different groups.
                if (!groupIds.Add(group.GroupId))
                    AddIssue(result, "duplicate_group", groupPath + ".group_id", "Одна execution-группа должна присутствовать в manifest не более одного раза.", null);

                for (int targetIndex = 0; targetIndex < (group.Targets ?? new List<AIExecutionTargetManifestItem>()).Count; targetIndex++)
                {
                    AIExecutionTargetManifestItem target = group.Targets[targetIndex];
                    string targetPath = $"{groupPath}.targets[{targetIndex}]";

                    if (target == null || string.IsNullOrWhiteSpace(target.TargetId))
                    {
                        AddIssue(result, "target_id_required", targetPath + ".target_id", "Не задан target_id.", null);
                    }
                    else
                    {
                        if (IsTempCode(target.TargetId))
                            AddIssue(result, "target_id_reserved", targetPath + ".target_id", "Формат t1, t2, ... зарезервирован только для временных кодов новых Gn-объектов внутри native package. Используй target_1/tg1 для execution target_id.", null);
                        // targetIds holds the raw ids, not trimmed, while references are trimmed
                        // before lookup. A reserved tN id is still recorded here.
                        if (!targetIds.Add(target.TargetId))
                            AddIssue(result, "duplicate_target", targetPath + ".target_id", "target_id должен быть уникален во всем execution manifest.", null);

                        // A blank action gives the "required" issue, an unknown word gives the
                        // "invalid" issue, and a valid action is written back in canonical form.
                        string normalizedAction = NormalizeTargetKindAction(target.TargetKindAction);
                        if (string.IsNullOrWhiteSpace(normalizedAction))
                            AddIssue(result, "target_kind_action_required", targetPath + ".target_kind_action",
                                "Для каждого execution target обязателен target_kind_action: create, edit, delete или move.",
                                new JArray("create", "edit", "delete", "move"));
                        else if (!new[] { "create", "edit", "delete", "move" }.Contains(normalizedAction, StringComparer.OrdinalIgnoreCase))
                            AddIssue(result, "target_kind_action_invalid", targetPath + ".target_kind_action",
                                "target_kind_action допускает только create, edit, delete или move.",
                                new JArray("create", "edit", "delete", "move"));
                        else
                            target.TargetKindAction = normalizedAction;

                        // For an unknown kind, only the catalog-dependent checks below are
                        // skipped. The target_spec and physical id checks still run.
                        AIExecutionTargetDefinition targetDefinition = AIExecutionTargetCatalog.Get(target.TargetKind);
                        if (targetDefinition == null)
                        {
                            AddIssue(result, "unknown_target_kind", targetPath + ".target_kind",
                                "Неизвестный execution target_kind '" + target.TargetKind + "'.",
                                new JArray(AIExecutionTargetCatalog.GetAll().Select(item => item.TargetKind)));
                        }
                        else
                        {
                            // A create of a kind that requires a parent must have exactly one of
                            // ParentObjectId or ParentTargetId. Setting neither reports the
                            // catalog's parent rule as the allowed hint; setting both is a
                            // conflict. Only the action "create" triggers this check; unknown
                            // actions do not.
                            if (string.Equals(normalizedAction, "create", StringComparison.OrdinalIgnoreCase) &&
                                targetDefinition.ParentRequired == true)
                            {
                                bool hasExistingParent = !string.IsNullOrWhiteSpace(target.ParentObjectId);
                                bool hasNewParentTarget = !string.IsNullOrWhiteSpace(target.ParentTargetId);
                                if (!hasExistingParent && !hasNewParentTarget)
                                    AddIssue(result, "structural_parent_required", targetPath,
                                        "Для create target_kind '" + target.TargetKind + "' structural parent обязателен. Укажи существующий parent_object_id либо parent_target_id нового parent target согласно parent_rule TargetCatalog.",
                                        string.IsNullOrWhiteSpace(targetDefinition.ParentRule) ? null : new JValue(targetDefinition.ParentRule));
                                else if (hasExistingParent && hasNewParentTarget)
                                    AddIssue(result, "structural_parent_identity_conflict", targetPath,
                                        "Для structural parent указывай только один вариант: parent_object_id либо parent_target_id.", null);
                            }
                            // Here a target in the wrong group is reported as an issue, whereas
                            // NormalizeCanonicalGroups moves it to its default group instead.
                            if (!string.IsNullOrWhiteSpace(targetDefinition.DefaultGroupId) &&
                                !string.Equals(targetDefinition.DefaultGroupId, group.GroupId, StringComparison.OrdinalIgnoreCase))
                                AddIssue(result, "target_group_mismatch", targetPath + ".target_kind",
                                    "target_kind '" + target.TargetKind + "' должен находиться в canonical execution group '" + targetDefinition.DefaultGroupId + "'.",
                                    new JValue(targetDefinition.DefaultGroupId));
                            // Checked against the catalog's own action list for the kind. An
                            // unrecognized word reaches this point too, and gets this issue
                            // whenever GetTargetKindAction returns null for it.
                            if (!string.IsNullOrWhiteSpace(normalizedAction) &&
                                targetDefinition.GetTargetKindAction(normalizedAction) == null)
                                AddIssue(result, "target_kind_action_not_allowed", targetPath + ".target_kind_action",
                                    "target_kind_action='" + normalizedAction + "' не определён контрактом target_kind '" + target.TargetKind + "'.",
                                    new JArray((targetDefinition.TargetKindActions ?? new List<AIExecutionTargetKindActionDefinition>())
                                        .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Action))
                                        .Select(item => item.Action)));
                        }

                        // References found inside the spec are only collected here; they are
                        // resolved after all groups have been walked.
                        if (target.TargetSpec == null)
                        {
                            AddIssue(result, "target_spec_required", targetPath + ".target_spec", "Каждый execution target должен явно содержать target_spec — semantic context требуемого результата для COMMON EXECUTE.", null);
                        }
                        else
                        {
                            CollectTargetSpecReferences(result, target.TargetSpec, targetPath + ".target_spec", logicalTargetReferences, logicalProjectReferences);
                        }

                        ValidateManifestPhysicalId(result, targetPath + ".object_id", target.ObjectId);
                        ValidateManifestPhysicalId(result, targetPath + ".parent_object_id", target.ParentObjectId);

                        // For Gn-typed kinds, a new object (no ObjectId) needs a FormulaIdent, and
                        // a trimmed FormulaIdent longer than 20 characters is flagged. For
                        // example, a 21-character ident is reported.
                        if (targetDefinition != null && targetDefinition.GnType.HasValue)
                        {
                            if (string.IsNullOrWhiteSpace(target.ObjectId) && string.IsNullOrWhiteSpace(target.FormulaIdent))
                                AddIssue(result, "formula_ident_required_for_new_object", targetPath + ".formula_ident", "Новый самостоятельный Gn-объект с object_id=null должен иметь formula_ident.", null);
                            if (!string.IsNullOrWhiteSpace(target.FormulaIdent) && target.FormulaIdent.Trim().Length > 20)
                                AddIssue(result, "formula_ident_too_long", targetPath + ".formula_ident", "formula_ident должен содержать не более 20 символов.", new JValue(20));
                        }
                        else if (RequiresManifestObjectIdentity(targetDefinition) &&
                                 string.IsNullOrWhiteSpace(target.ObjectId) &&
                                 string.IsNullOrWhiteSpace(target.FormulaIdent) &&
                                 string.IsNullOrWhiteSpace(target.Name))
                        {
                            AddIssue(result, "component_object_identity_required", targetPath,
                                "Component/list target является частью состояния объекта и должен идентифицировать изменяемый объект напрямую через object_id либо, если physical ID еще нет, через formula_ident/name. Дополнительная containment identity не создаётся.", null);
                        }

                        // The parent link is checked later, against the full set of target ids, so
                        // the parent may be declared in a later group.
                        if (!string.IsNullOrWhiteSpace(target.ParentTargetId))
                            logicalTargetReferences.Add(new KeyValuePair<string, string>(targetPath + ".parent_target_id", target.ParentTargetId));
                    }
                }

                for (int readIndex = 0; readIndex < (group.ModelReads ?? new List<AIExecutionModelReadSpec>()).Count; readIndex++)
                {
                    AIExecutionModelReadSpec read = group.ModelReads[readIndex];
                    string readPath = $"{groupPath}.model_reads[{readIndex}]";
                    // A read needs at least one identity field. Each section that is not in the
                    // catalog gets its own issue.
                    if (read == null || (string.IsNullOrWhiteSpace(read.ObjectId) && string.IsNullOrWhiteSpace(read.FormulaIdent) && string.IsNullOrWhiteSpace(read.Name)))
                    {
                        AddIssue(result, "read_identity_required", readPath, "Grouped model read должен идентифицировать объект по object_id, либо при его отсутствии по formula_ident, либо по name.", null);
                        continue;
                    }
                    ValidateManifestPhysicalId(result, readPath + ".object_id", read.ObjectId);
                    foreach (string section in read.Sections ?? new List<string>())
                        if (!AIExecutionModelReadSectionCatalog.Contains(section))
                            AddIssue(result, "unknown_model_read_section", readPath + ".sections", "Неизвестная section model_get_object '" + section + "'.", new JArray(AIExecutionModelReadSectionCatalog.GetAll()));
                }
            }

            // Runs only after every group has been walked, so forward references resolve. The
            // references are trimmed, but targetIds holds the ids as written.
            foreach (KeyValuePair<string, string> reference in logicalTargetReferences)
            {
                string normalized = string.IsNullOrWhiteSpace(reference.Value) ? null : reference.Value.Trim();
                if (string.IsNullOrWhiteSpace(normalized) || !targetIds.Contains(normalized))
                    AddIssue(result, "unknown_target_reference", reference.Key,
                        "Logical target reference '" + reference.Value + "' отсутствует в этом Unified Execution Manifest.",
                        new JArray(targetIds.OrderBy(value => value, StringComparer.OrdinalIgnoreCase)));
            }

            foreach (KeyValuePair<string, string> reference in logicalProjectReferences)
            {
                string normalized = string.IsNullOrWhiteSpace(reference.Value) ? null : reference.Value.Trim();
                if (string.IsNullOrWhiteSpace(normalized) || !projectRefIds.Contains(normalized))
                    AddIssue(result, "unknown_project_reference", reference.Key,
                        "project_ref reference '" + reference.Value + "' отсутствует в Unified Execution Manifest.project_refs.",
                        new JArray(projectRefIds.OrderBy(value => value, StringComparer.OrdinalIgnoreCase)));
            }

            // Maps each trimmed target id to the first target with that id. Duplicate ids were
            // already reported above, so only the first one is checked here.
            Dictionary<string, AIExecutionTargetManifestItem> targetsById = (manifest.Groups ?? new List<AIExecutionGroupManifest>())
                .Where(executionGroup => executionGroup != null)
                .SelectMany(executionGroup => executionGroup.Targets ?? new List<AIExecutionTargetManifestItem>())
                .Where(manifestTarget => manifestTarget != null && !string.IsNullOrWhiteSpace(manifestTarget.TargetId))
                .Select(manifestTarget => new { Key = manifestTarget.TargetId.Trim(), Target = manifestTarget })
                .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().Target, StringComparer.OrdinalIgnoreCase);

            // Checks that the parent kind is allowed for create targets with a logical parent. A
            // parent id that was not found is skipped here, because it was already reported as
            // unknown_target_reference. An empty allowed list means no parent kind is accepted, so
            // the issue is always raised.
            foreach (AIExecutionTargetManifestItem target in targetsById.Values)
            {
                if (!string.Equals(NormalizeTargetKindAction(target.TargetKindAction), "create", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrWhiteSpace(target.ParentTargetId)) continue;

                AIExecutionTargetDefinition targetDefinition = AIExecutionTargetCatalog.Get(target.TargetKind);
                if (targetDefinition == null || targetDefinition.ParentRequired != true) continue;
                AIExecutionTargetManifestItem parentTarget;
                if (!targetsById.TryGetValue(target.ParentTargetId.Trim(), out parentTarget)) continue;

                List<string> allowedParentKinds = targetDefinition.AllowedParentTargetKinds ?? new List<string>();
                if (allowedParentKinds.Count == 0 ||
                    !allowedParentKinds.Contains(parentTarget.TargetKind, StringComparer.OrdinalIgnoreCase))
                {
                    // The path names the target by its target_id instead of by its group and list
                    // index.
                    AddIssue(result, "structural_parent_target_kind_invalid", "target_id=" + target.TargetId + ".parent_target_id",
                        "target_kind '" + target.TargetKind + "' нельзя создавать внутри target_kind '" + parentTarget.TargetKind + "'.",
                        new JArray(allowedParentKinds));
                }
            }

            return result;
        }

        /// <summary>
        /// Returns false for null or Gn-typed definitions, and also for the two VersionParameter
        /// kinds named below.
        /// </summary>
        private static bool RequiresManifestObjectIdentity(AIExecutionTargetDefinition definition)
        {
            if (definition == null || definition.GnType != null) return false;
            return !string.Equals(definition.TargetKind, "VersionParameter.Structure", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(definition.TargetKind, "VersionParameter.DevelopmentValues", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks the spec recursively, sorting properties by the suffix of their names. A name
        /// ending in "_target_id" (but not "target_id" itself) holds a single target reference, and
        /// one ending in "_target_ids" holds a list. The suffixes "_project_ref_id" and
        /// "_project_ref_ids" do the same for project refs. A property that holds a reference is
        /// not walked further. For example, {"parent_target_id": " tg1 "} adds the pair (path +
        /// ".parent_target_id", "tg1").
        /// </summary>
        private static void CollectTargetSpecReferences(
            AICommonExecutionValidationResult result,
            JToken token,
            string path,
            List<KeyValuePair<string, string>> targetReferences,
            List<KeyValuePair<string, string>> projectReferences)
        {
            if (token == null) return;
            JObject obj = token as JObject;
            if (obj != null)
            {
                foreach (JProperty property in obj.Properties())
                {
                    string childPath = path + "." + property.Name;
                    bool targetRef = property.Name.EndsWith("_target_id", StringComparison.OrdinalIgnoreCase) &&
                                     !string.Equals(property.Name, "target_id", StringComparison.OrdinalIgnoreCase);
                    bool targetList = property.Name.EndsWith("_target_ids", StringComparison.OrdinalIgnoreCase);
                    bool projectRef = property.Name.EndsWith("_project_ref_id", StringComparison.OrdinalIgnoreCase);
                    bool projectList = property.Name.EndsWith("_project_ref_ids", StringComparison.OrdinalIgnoreCase);
                    // Picks the list that this property's references go into.
                    List<KeyValuePair<string, string>> referenceTarget = projectRef || projectList ? projectReferences : targetReferences;

                    if (targetRef || projectRef)
                    {
                        // A null value means there is no reference, and it is accepted.
                        if (property.Value == null || property.Value.Type == JTokenType.Null) continue;
                        if (property.Value.Type != JTokenType.String)
                        {
                            AddIssue(result, "target_spec_reference_type_invalid", childPath, "Logical reference field must be string or null.", null);
                            continue;
                        }
                        // A blank single reference is skipped without an issue, whereas a blank
                        // item in a list is reported.
                        string logicalId = ((string)property.Value ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(logicalId) && referenceTarget != null) referenceTarget.Add(new KeyValuePair<string, string>(childPath, logicalId));
                        continue;
                    }

                    if (targetList || projectList)
                    {
                        if (property.Value == null || property.Value.Type == JTokenType.Null) continue;
                        JArray array = property.Value as JArray;
                        if (array == null)
                        {
                            AddIssue(result, "target_spec_references_type_invalid", childPath, "Logical reference list must be array or null.", null);
                            continue;
                        }
                        for (int itemIndex = 0; itemIndex < array.Count; itemIndex++)
                        {
                            JToken item = array[itemIndex];
                            string itemPath = childPath + "[" + itemIndex + "]";
                            // Each list item must be a non-blank string; an item that is not gets
                            // its own issue, and the remaining items are still checked.
                            if (item == null || item.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)item))
                            {
                                AddIssue(result, "target_spec_reference_item_invalid", itemPath, "Each logical reference must be a non-empty string.", null);
                                continue;
                            }
                            if (referenceTarget != null) referenceTarget.Add(new KeyValuePair<string, string>(itemPath, ((string)item).Trim()));
                        }
                        continue;
                    }

                    // Any other property is walked recursively. Scalar values add nothing.
                    CollectTargetSpecReferences(result, property.Value, childPath, targetReferences, projectReferences);
                }
                return;
            }

            // Array elements are walked with their index added to the path. A scalar token matches
            // neither branch and adds nothing.
            JArray jArray = token as JArray;
            if (jArray != null)
            {
                for (int index = 0; index < jArray.Count; index++)
                    CollectTargetSpecReferences(result, jArray[index], path + "[" + index + "]", targetReferences, projectReferences);
            }
        }

        /// <summary>
        /// A blank value is accepted, since it marks a new object. A trimmed value that is a tN
        /// code or "-1" is reported.
        /// </summary>
        private static void ValidateManifestPhysicalId(AICommonExecutionValidationResult result, string path, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            string normalized = value.Trim();
            if (IsTempCode(normalized))
                AddIssue(result, "manifest_physical_id_temp_forbidden", path, "tN запрещен в Unified Execution Manifest physical identity fields; tN существует только внутри одного native package после GnCreate_*.", null);
            if (string.Equals(normalized, "-1", StringComparison.Ordinal))
                AddIssue(result, "manifest_physical_id_invalid", path, "Physical identity '-1' не является существующим ObjectId. Оставь поле null для нового объекта либо укажи factual existing ID.", null);
        }

        public static void AddIssue(AICommonExecutionValidationResult result, string code, string path, string message, JToken allowed = null)
        {
            // A null result is ignored. The optional allowed value is a hint for the caller, given
            // as a JArray or a single JValue.
            if (result == null) return;
            result.Issues.Add(new AICommonExecutionValidationIssue
            {
                Code = code,
                Path = path,
                Message = message,
                Allowed = allowed
            });
        }
    }
}
