/*
 * Normalizes a high-level task execution plan in place and adds a notice for each change it makes.
 * The area step moves the context dictionary refs of an area's workbook and worksheet out of the
 * area's explicit dictionary list and into its inherited list. The subcontract step aligns entity
 * types with planned objects, canonicalizes operation targets, rebuilds the allowed entity types
 * from the types the subcontract actually uses, and removes duplicate and self dependencies. Two
 * helpers list a planned object's architecture refs and add one dependency with a notice. Refs,
 * ids and types are compared ignoring case throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public static partial class AIHighLevelTaskStageCatalog
    {
        /// <summary>
        /// Edits each area's DataSlices JSON so that dictionaries the area gets from its workbook
        /// or worksheet appear only under inherited_dictionaries. A plan with no architecture is
        /// left as is.
        /// </summary>
        private static void NormalizeAreaContextSlices(AIHighLevelTaskExecutionPlan plan, IList<string> notices)
        {
            if (plan == null || plan.Architecture == null)
            {
                return;
            }

            // Workbooks with a blank DesignRef are dropped, and among refs that differ only in
            // case the first workbook wins. An area that points to a dropped workbook is skipped.
            var workbookByRef = (plan.Architecture.Workbooks ?? new List<AIHighLevelTaskWorkbookArchitecture>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.DesignRef))
                .GroupBy(item => item.DesignRef, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var area in (plan.Architecture.Areas ?? new List<AIHighLevelTaskAreaArchitecture>()).Where(item => item != null))
            {
                // A null WorkbookRef becomes an empty string because Dictionary.TryGetValue throws
                // on a null key. An empty key also never matches, since blank refs were filtered
                // out.
                if (!workbookByRef.TryGetValue(area.WorkbookRef ?? string.Empty, out var workbook))
                {
                    continue;
                }

                // If no worksheet matches the area's WorksheetRef, only the workbook's context
                // dictionary is used.
                var worksheet = (workbook.Worksheets ?? new List<AIHighLevelTaskWorksheetArchitecture>())
                    .FirstOrDefault(item => item != null && string.Equals(item.DesignRef, area.WorksheetRef, StringComparison.OrdinalIgnoreCase));

                // Workbook ref "ctx" and worksheet ref "CTX" collapse into one entry, so the same
                // dictionary is never added twice.
                var contextRefs = new[] { workbook.ContextDictionaryRef, worksheet?.ContextDictionaryRef }
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (contextRefs.Count == 0)
                {
                    continue;
                }

                area.DataSlices = area.DataSlices ?? new JObject();

                var explicitToken = area.DataSlices["explicit_dictionaries"];
                var inheritedToken = area.DataSlices["inherited_dictionaries"];

                // If either key holds something other than an array, such as a string, the area is
                // skipped so that data is not overwritten. A missing key is accepted and treated
                // as an empty array.
                if (!(explicitToken == null || explicitToken.Type == JTokenType.Array)
                    || (inheritedToken != null && !(inheritedToken.Type == JTokenType.Array)))
                {
                    continue;
                }

                var explicitArray = explicitToken as JArray ?? new JArray();
                var inheritedArray = inheritedToken as JArray ?? new JArray();

                // Blank entries and case-insensitive duplicates are dropped here. Those dropped
                // entries are later written back even when nothing else changes.
                var explicitValues = ((JContainer)explicitArray).Values<string>()
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var inheritedValues = ((JContainer)inheritedArray).Values<string>()
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var changed = false;
                // Example: explicit ["ctx","other"], inherited [] and context ref "CTX" give
                // explicit ["other"] and inherited ["CTX"], with a notice.
                foreach (var contextRef in contextRefs)
                {
                    var removed = explicitValues.RemoveAll(value => string.Equals(value, contextRef, StringComparison.OrdinalIgnoreCase));
                    if (removed > 0)
                    {
                        changed = true;
                    }

                    if (!inheritedValues.Contains(contextRef, StringComparer.OrdinalIgnoreCase))
                    {
                        inheritedValues.Add(contextRef);
                        changed = true;
                    }
                }

                // Both keys are written back on every pass that reaches here. Cleaned lists and a
                // newly created empty explicit array are saved even when no notice is raised.
                area.DataSlices["explicit_dictionaries"] = new JArray(explicitValues);
                area.DataSlices["inherited_dictionaries"] = new JArray(inheritedValues);

                if (changed)
                {
                    AddNormalizationNotice(
                        notices,
                        $"Area '{area.Name ?? area.DesignRef ?? "<без имени>"}': контекстные справочники книги/листа канонизированы как inherited_dictionaries и удалены из explicit_dictionaries.");
                }
            }
        }

        /// <summary>
        /// For each subcontract, it fixes the entity type, canonicalizes operation targets,
        /// rebuilds allowed_operation_entity_types and cleans depends_on, adding a notice for each
        /// visible change.
        /// </summary>
        private static void NormalizeSubcontractDerivedMetadata(AIHighLevelTaskExecutionPlan plan, IList<string> notices)
        {
            if (plan == null || plan.Subcontracts == null)
            {
                return;
            }

            // The first planned object wins for each ObjectRef, compared ignoring case. Objects
            // with a blank ref can't be looked up by entity_ref.
            var plannedObjectByRef = (plan.PlannedObjects ?? new List<AIHighLevelTaskPlannedObject>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.ObjectRef))
                .GroupBy(item => item.ObjectRef, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var subcontract in plan.Subcontracts.Where(item => item != null))
            {
                if (!string.IsNullOrWhiteSpace(subcontract.EntityRef)
                    && plannedObjectByRef.TryGetValue(subcontract.EntityRef, out var entityPlanned))
                {
                    // EntityType is replaced only by a non-blank normalized type that differs from
                    // it ignoring case.
                    var normalized = AIScopeObjectTypeCatalog.NormalizeKnownType(entityPlanned.ObjectType);
                    if (!string.IsNullOrWhiteSpace(normalized)
                        && !string.Equals(subcontract.EntityType, normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        var previous = subcontract.EntityType;
                        subcontract.EntityType = normalized;
                        AddNormalizationNotice(
                            notices,
                            $"subcontract {subcontract.SubcontractId ?? "<без id>"}: entity_type канонизирован по entity_ref с '{previous ?? "null"}' на '{normalized}'.");
                    }
                }

                // Both lists are made non-null so the loops and queries below can run without null
                // checks.
                subcontract.OperationTargets = subcontract.OperationTargets ?? new List<AIHighLevelTaskOperationTargetSpec>();
                subcontract.AllowedOperationEntityTypes = subcontract.AllowedOperationEntityTypes ?? new List<string>();

                // Gathers the types this subcontract really uses: its own entity type, the types
                // of planned objects assigned to it, and its operation target types.
                var derivedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(subcontract.EntityType))
                {
                    var normalizedEntityType = AIScopeObjectTypeCatalog.NormalizeKnownType(subcontract.EntityType);
                    if (!string.IsNullOrWhiteSpace(normalizedEntityType))
                    {
                        derivedTypes.Add(normalizedEntityType);
                    }
                }

                // A planned object belongs to the subcontract when SubcontractRef equals
                // SubcontractId ignoring case. If both are null they are equal, so planned objects
                // with no ref are gathered by a subcontract with no id.
                foreach (var planned in (plan.PlannedObjects ?? new List<AIHighLevelTaskPlannedObject>())
                    .Where(item => item != null)
                    .Where(item => string.Equals(item.SubcontractRef, subcontract.SubcontractId, StringComparison.OrdinalIgnoreCase)))
                {
                    var normalizedPlannedType = AIScopeObjectTypeCatalog.NormalizeKnownType(planned.ObjectType);
                    if (!string.IsNullOrWhiteSpace(normalizedPlannedType))
                    {
                        derivedTypes.Add(normalizedPlannedType);
                    }
                }

                foreach (var targetSpec in subcontract.OperationTargets.Where(item => item != null))
                {
                    var normalizedTargetType = AIScopeObjectTypeCatalog.NormalizeKnownType(targetSpec.ObjectType);
                    if (!string.IsNullOrWhiteSpace(normalizedTargetType))
                    {
                        targetSpec.ObjectType = normalizedTargetType;
                        derivedTypes.Add(normalizedTargetType);
                    }

                    // The action is rewritten only when it normalizes to something other than
                    // blank or "other". Otherwise the original text is kept.
                    var normalizedTargetAction = AIDirectActionCatalog.Normalize(targetSpec.Action);
                    if (!string.IsNullOrWhiteSpace(normalizedTargetAction)
                        && !string.Equals(normalizedTargetAction, "other", StringComparison.OrdinalIgnoreCase))
                    {
                        targetSpec.Action = normalizedTargetAction;
                    }
                }

                // Existing allowed types are kept only if they normalize, are not at the
                // "exploitation" design level, and, when a StageId is set, are compatible with
                // that stage.
                var normalizedAllowed = subcontract.AllowedOperationEntityTypes
                    .Select(AIScopeObjectTypeCatalog.NormalizeKnownType)
                    .Where(type => !string.IsNullOrWhiteSpace(type)
                        && !string.Equals(AIScopeObjectTypeCatalog.GetDesignLevel(type), "exploitation", StringComparison.OrdinalIgnoreCase)
                        && (string.IsNullOrWhiteSpace(subcontract.StageId) || IsSubcontractStageCompatible(subcontract.StageId, type)))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Derived types are added after filtering, so a type the subcontract really uses
                // stays allowed even if it would fail the level or stage filter.
                foreach (var derivedType in derivedTypes)
                {
                    if (!normalizedAllowed.Contains(derivedType, StringComparer.OrdinalIgnoreCase))
                    {
                        normalizedAllowed.Add(derivedType);
                    }
                }

                var currentAllowed = subcontract.AllowedOperationEntityTypes
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The comparison ignores order and case. A raw list ["A","a"] and a normalized
                // ["a"] compare equal, so there is no notice, but the list is still replaced
                // below.
                if (!currentAllowed.OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                    .SequenceEqual(normalizedAllowed.OrderBy(value => value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase))
                {
                    subcontract.AllowedOperationEntityTypes = normalizedAllowed;
                    AddNormalizationNotice(
                        notices,
                        $"subcontract {subcontract.SubcontractId ?? "<без id>"}: allowed_operation_entity_types сужен/дополнен runtime до канонических типов, реально используемых stage.");
                }
                else
                {
                    // The list is assigned on this branch too, so the cleaned and deduplicated
                    // order is saved without a notice.
                    subcontract.AllowedOperationEntityTypes = normalizedAllowed;
                }

                // Drops blank ids, the subcontract's own id and case-insensitive duplicates,
                // keeping the first occurrence.
                var cleanedDependsOn = (subcontract.DependsOn ?? new List<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value)
                        && !string.Equals(value, subcontract.SubcontractId, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The notice depends only on a change in count. A null list counts as empty, so
                // null becoming an empty list gives no notice.
                if (!(subcontract.DependsOn ?? new List<string>()).Count.Equals(cleanedDependsOn.Count))
                {
                    AddNormalizationNotice(
                        notices,
                        $"subcontract {subcontract.SubcontractId ?? "<без id>"}: дубли/самозависимость depends_on удалены runtime.");
                }
                subcontract.DependsOn = cleanedDependsOn;
            }
        }
        /// <summary>
        /// Lazily yields SourceArchitectureRef first and then each non-blank entry of
        /// SourceArchitectureRefs. It does not deduplicate, so a ref present in both is yielded
        /// twice.
        /// </summary>
        private static IEnumerable<string> GetTypedPlannedArchitectureRefs(AIHighLevelTaskPlannedObject item)
        {
            if (item == null)
            {
                yield break;
            }

            if (!string.IsNullOrWhiteSpace(item.SourceArchitectureRef))
            {
                yield return item.SourceArchitectureRef;
            }

            foreach (var value in item.SourceArchitectureRefs ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    yield return value;
                }
            }
        }

        /// <summary>
        /// Does nothing for a null subcontract, a blank id, a self-dependency or an id already
        /// listed (ignoring case). Otherwise it appends the id and adds a notice that includes the
        /// given reason.
        /// </summary>
        private static void AddSubcontractDependency(AIHighLevelTaskSubcontract subcontract, string dependencyId, IList<string> notices, string reason)
        {
            if (subcontract == null || string.IsNullOrWhiteSpace(dependencyId) || string.Equals(subcontract.SubcontractId, dependencyId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            subcontract.DependsOn = subcontract.DependsOn ?? new List<string>();
            if (subcontract.DependsOn.Contains(dependencyId, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            subcontract.DependsOn.Add(dependencyId);
            AddNormalizationNotice(notices, $"subcontract {subcontract.SubcontractId ?? "<без id>"}: runtime добавил depends_on='{dependencyId}' ({reason}).");
        }
    }
}
