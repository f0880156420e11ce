/*
 * Checks an AI-produced execution plan against the live model and returns validation issues for
 * planned reuse or edit steps that point at something that does not exist or does not fit. One
 * check looks at each version parameter spec inside VersionParameterStructure objects. It tests
 * that the spec's parameter_code is an active parameter whose data type suits its semantic_role,
 * and it offers compatible parameters as candidates. A second check tests that each reused or
 * edited planned object names an existing, non-deleted object of the expected GnType, and it
 * passes a parent hint to the shared candidate lookup. A third routine merges issues that share
 * one unresolved reference or one JSON pointer, so the caller sees one issue per root cause.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Returns one issue per reuse or edit parameter spec whose parameter_code is missing,
        /// inactive, or has a DataType that IsVersionParameterRoleDataTypeCompatible rejects for
        /// the spec's semantic_role. The list is empty when every such spec is valid.
        /// </summary>
        private List<AIValidationIssue> ValidateVersionParameterSemanticRoleCompatibility(
            JObject executionPlan,
            string userRole)
        {
            var issues = new List<AIValidationIssue>();
            if (executionPlan == null) return issues;

            AIVersionParametersSnapshot snapshot;
            // If the parameter snapshot cannot be read, the method returns an empty list, so the
            // plan passes this check instead of failing.
            try { snapshot = operationHost.GetVersionParameters(false, null); }
            catch { return issues; }

            // Only active parameters with a non-blank code count, both for the existence test and
            // for the candidate list.
            var activeParameters = (snapshot?.Parameters ?? new List<AIVersionParameterSnapshotItem>())
                .Where(item => item != null && item.IsActive && !string.IsNullOrWhiteSpace(item.ParameterCode))
                .ToList();
            // The lookup ignores case, so "par1" finds "Par1". When codes differ only by case, the
            // first item is kept.
            var parametersByCode = activeParameters
                .GroupBy(item => item.ParameterCode, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            var plannedObjects = executionPlan["planned_objects"] as JArray;
            if (plannedObjects == null) return issues;

            for (int objectIndex = 0; objectIndex < plannedObjects.Count; objectIndex++)
            {
                if (!(plannedObjects[objectIndex] is JObject plannedObject)) continue;
                // The type is normalized before the comparison, so the known type is matched even
                // when the plan writes it in another accepted form.
                var normalizedObjectType = AIScopeObjectTypeCatalog.NormalizeKnownType(
                    plannedObject.Value<string>("object_type"));
                if (!string.Equals(
                        normalizedObjectType,
                        "VersionParameterStructure",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!(plannedObject["design_details"]?["parameter_specs"] is JArray specs))
                    continue;

                for (int specIndex = 0; specIndex < specs.Count; specIndex++)
                {
                    if (!(specs[specIndex] is JObject spec)) continue;
                    // Spec actions are normalized first. Specs with any action other than reuse or
                    // edit are skipped, because only those refer to an existing parameter.
                    var action = NormalizeScopeLifecycleAction(spec.Value<string>("action"));
                    if (!string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(action, "edit", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var parameterCode = spec.Value<string>("parameter_code");
                    var semanticRole = spec.Value<string>("semantic_role");
                    AIVersionParameterSnapshotItem selectedParameter = null;
                    // TryGetValue runs only when the code is non-blank, so a blank code gives
                    // exists=false and the issue code version_parameter_code_invalid.
                    var exists = !string.IsNullOrWhiteSpace(parameterCode)
                        && parametersByCode.TryGetValue(parameterCode, out selectedParameter);
                    var roleCompatible = exists
                        && selectedParameter != null
                        && AIConversationService.IsVersionParameterRoleDataTypeCompatible(
                            semanticRole,
                            selectedParameter.DataType);
                    // A spec passes only when the parameter exists and its type suits the role.
                    // Otherwise it falls through and produces exactly one issue.
                    if (exists && roleCompatible) continue;

                    // Candidates are all active parameters whose DataType suits the role, so the
                    // spec's current parameter is included only if it is compatible.
                    var candidates = activeParameters
                        .Where(candidate => AIConversationService.IsVersionParameterRoleDataTypeCompatible(
                            semanticRole,
                            candidate.DataType))
                        .OrderByDescending(candidate =>
                        {
                            var formulaIdent = candidate.FormulaIdent ?? string.Empty;
                            var name = (candidate.Name ?? string.Empty)
                                .ToLowerInvariant()
                                .Replace('ё', 'е');
                            // The key is true only for the plan_start role. Descending order puts
                            // those matches first. Example: for plan_start, a parameter with
                            // FormulaIdent FIRST_PLAN_DATE, or a name that contains both fixed
                            // name fragments after lowercasing and mapping ё to е, sorts ahead of
                            // the rest. The rest then sort by ParameterCode. For other roles every
                            // key is false, so the order is by code alone.
                            return string.Equals(semanticRole, "plan_start", StringComparison.OrdinalIgnoreCase)
                                && (string.Equals(formulaIdent, "FIRST_PLAN_DATE", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(formulaIdent, "plan_start", StringComparison.OrdinalIgnoreCase)
                                    || (name.Contains("план") && (name.Contains("перв") || name.Contains("начал"))));
                        })
                        .ThenBy(candidate => candidate.ParameterCode)
                        .ToList();
                    // Builds the pointer from both indices. For example, objectIndex=2 and
                    // specIndex=0 give
                    // /planned_objects/2/design_details/parameter_specs/0/parameter_code.
                    // CollapseDesignValidationIssuesByRoot later groups on this pointer.
                    var pointer = "/planned_objects/" + objectIndex + "/design_details/parameter_specs/" + specIndex + "/parameter_code";
                    // The issue code, message and expected text depend on whether the code was
                    // found. The plan_start role also adds a TEXT-only filter, a required value
                    // kind and its own instruction, because that role stores a dictionary element
                    // code rather than a date.
                    var issue = new AIValidationIssue
                    {
                        IssueId = "VAL-" + Guid.NewGuid().ToString("N").Substring(0, 10),
                        Code = exists ? "version_parameter_role_type_incompatible" : "version_parameter_code_invalid",
                        Field = "planned_objects[" + objectIndex + "].design_details.parameter_specs[" + specIndex + "].parameter_code",
                        JsonPointer = pointer,
                        Expected = string.Equals(semanticRole, "plan_start", StringComparison.OrdinalIgnoreCase)
                            ? "существующий ParN, способный хранить temporal_dictionary_element_code (TEXT)"
                            : "существующий совместимый ParN",
                        Received = parameterCode,
                        RequiredValueKind = "parameter_code",
                        ResolutionType = "candidate_choice",
                        CandidateCount = candidates.Count,
                        CandidateCountKnown = true,
                        CandidatesComplete = candidates.Count <= ValidationCandidateInlineLimit,
                        CandidateQuery = new AIValidationCandidateQuery
                        {
                            Kind = "version_parameter",
                            Source = "current_version_parameters",
                            RequiredValueKind = "parameter_code",
                            Filters = new JObject
                            {
                                ["semantic_role"] = semanticRole,
                                ["required_value_kind"] = string.Equals(semanticRole, "plan_start", StringComparison.OrdinalIgnoreCase)
                                    ? "temporal_dictionary_element_code"
                                    : null,
                                ["compatible_data_types"] = string.Equals(semanticRole, "plan_start", StringComparison.OrdinalIgnoreCase)
                                    ? new JArray("TEXT")
                                    : new JArray()
                            }
                        },
                        Message = exists
                            ? "Выбранный параметр существует, но его data_type несовместим с semantic_role='" + semanticRole + "'."
                            : "parameter_code не найден среди активных общих параметров версии.",
                        Instruction = string.Equals(semanticRole, "plan_start", StringComparison.OrdinalIgnoreCase)
                            ? "plan_start хранит код элемента временного Dictionary, а не дату. Выбери существующий совместимый TEXT ParN из candidates; DATE-параметр не используй даже при похожем имени/FormulaIdent."
                            : "Выбери существующий совместимый parameter_code из candidates."
                    };
                    // Only the first ValidationCandidateInlineLimit candidates go inline.
                    // CandidateCount still reports the full number. For example, 25 matches with a
                    // limit of 20 give 20 inline candidates, CandidateCount=25 and
                    // CandidatesComplete=false.
                    issue.Candidates = candidates.Take(ValidationCandidateInlineLimit).Select(candidate => new AIValidationCandidate
                    {
                        Value = candidate.ParameterCode,
                        Code = candidate.ParameterCode,
                        Name = candidate.Name,
                        FormulaIdent = candidate.FormulaIdent,
                        ObjectType = "VersionParameter",
                        Metadata = new JObject
                        {
                            ["data_type"] = candidate.DataType,
                            ["semantic_role"] = semanticRole,
                            ["required_value_kind"] = string.Equals(semanticRole, "plan_start", StringComparison.OrdinalIgnoreCase)
                                ? "temporal_dictionary_element_code"
                                : null,
                            ["data_type_compatible"] = true
                        }
                    }).ToList();
                    issues.Add(issue);
                }
            }

            return issues;
        }

        /// <summary>
        /// Merges issues so each root cause appears once. Issues whose text names the same
        /// unresolved reference form one group. The others group by JsonPointer, then Field, then
        /// Code. One representative is kept from each group, in the order the groups first appear.
        /// </summary>
        private static List<AIValidationIssue> CollapseDesignValidationIssuesByRoot(
            IEnumerable<AIValidationIssue> issues)
        {
            // A null input and null items are tolerated, and a null input gives an empty result.
            var items = (issues ?? Enumerable.Empty<AIValidationIssue>())
                .Where(item => item != null)
                .ToList();
            var result = new List<AIValidationIssue>();
            // The key prefixes keep reference groups apart from pointer groups. An issue with no
            // pointer, field or code gets a fresh Guid, so it never merges with any other issue.
            foreach (var group in items.GroupBy(item =>
            {
                return TryGetUnresolvedDesignReference(item, out var refKind, out var refValue)
                    ? "unresolved_ref|" + refKind + "|" + refValue
                    : "pointer|" + (string.IsNullOrWhiteSpace(item.JsonPointer)
                        ? (item.Field ?? item.Code ?? Guid.NewGuid().ToString())
                        : item.JsonPointer);
            }, StringComparer.OrdinalIgnoreCase))
            {
                // The representative is the issue with the most inline candidates. Ties go first
                // to candidate_choice resolution, then to having a CandidateQuery, then to having
                // an instruction. Remaining ties keep the input order, because LINQ ordering is
                // stable.
                var issue = group
                    .OrderByDescending(item => item.Candidates == null ? 0 : item.Candidates.Count)
                    .ThenByDescending(item => string.Equals(item.ResolutionType, "candidate_choice", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                    .ThenByDescending(item => item.CandidateQuery == null ? 0 : 1)
                    .ThenByDescending(item => string.IsNullOrWhiteSpace(item.Instruction) ? 0 : 1)
                    .First();
                // The representative is tested again, because a pointer-keyed group can also hold
                // reference issues, and only reference issues get usage lists.
                if (TryGetUnresolvedDesignReference(issue, out var refKind, out var refValue))
                {
                    var usages = group.ToList();
                    // Usages and the prefixed instruction are added only when the reference occurs
                    // more than once. A single occurrence is returned unchanged.
                    if (usages.Count > 1)
                    {
                        // Usages list every location in the group, taking JsonPointer and falling
                        // back to Field. Blanks are dropped, and duplicates are removed regardless
                        // of case.
                        issue.Usages = usages.Select(item => item.JsonPointer ?? item.Field)
                            .Where(pointer => !string.IsNullOrWhiteSpace(pointer))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();
                        // The new instruction keeps the previous instruction, or the message if
                        // there is none, after the summary, so the original guidance is not lost.
                        issue.Instruction = "Одна unresolved ссылка " + refKind + "='" + refValue
                            + "' используется в " + usages.Count
                            + " местах. Исправь root definition/binding один раз; usages перечислены в validation_issue.usages. "
                            + (issue.Instruction ?? issue.Message ?? string.Empty);
                    }
                }
                result.Add(issue);
            }
            return result;
        }

        /// <summary>
        /// Extracts a reference kind and value from an issue's message and instruction text. It
        /// returns true only when both parts are non-blank.
        /// </summary>
        private static bool TryGetUnresolvedDesignReference(
            AIValidationIssue issue,
            out string referenceKind,
            out string referenceValue)
        {
            referenceKind = null;
            referenceValue = null;
            if (issue == null) return false;

            // Message and instruction are joined, so the marker and the reference may come from
            // different fields.
            var text = (issue.Message ?? string.Empty) + " " + (issue.Instruction ?? string.Empty);
            // The text is treated as an unresolved reference only if it contains one of three
            // fixed Russian fragments, compared without regard to case. Other issues return false
            // at once.
            if (text.IndexOf("неизвест", StringComparison.OrdinalIgnoreCase) < 0
                && text.IndexOf("не найден", StringComparison.OrdinalIgnoreCase) < 0
                && text.IndexOf("не разреш", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            // Matches a known reference kind followed by an equals sign and a single-quoted value.
            // For example, dictionary_ref = 'Regions' gives the kind dictionary_ref and the value
            // Regions. Only the first match in the text is used.
            var match = System.Text.RegularExpressions.Regex.Match(
                text,
                "(dictionary_ref|selection_requirement_ref|hierarchy_requirement_ref|object_ref|parent_ref)\\s*=\\s*'([^']+)'",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                // The fallback accepts the same form without the equals sign, such as object_ref
                // 'Root'.
                match = System.Text.RegularExpressions.Regex.Match(
                    text,
                    "(dictionary_ref|selection_requirement_ref|hierarchy_requirement_ref|object_ref|parent_ref)\\s*'([^']+)'",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            }
            if (!match.Success) return false;
            referenceKind = match.Groups[1].Value;
            referenceValue = match.Groups[2].Value;
            return !string.IsNullOrWhiteSpace(referenceKind) && !string.IsNullOrWhiteSpace(referenceValue);
        }

        /// <summary>
        /// Returns one issue for each reuse or edit planned object whose existing_object_code does
        /// not name a live snapshot object of the type's expected GnType. Each issue carries a
        /// candidate query limited to that type and, when a parent can be resolved, to that parent.
        /// </summary>
        private List<AIValidationIssue> ValidateScopeReuseObjectIdentity(
            JObject executionPlan,
            string userRole)
        {
            var issues = new List<AIValidationIssue>();
            if (executionPlan == null) return issues;

            AICompactModelTreeSnapshot snapshot = operationHost.GetCompactModelTreeSnapshot();
            // Snapshot objects are indexed by ObjectId without regard to case. That id is compared
            // with existing_object_code, and the first object wins when ids repeat.
            var objectsByCode = (snapshot?.Objects ?? new List<AICompactModelTreeObject>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.ObjectId))
                .GroupBy(item => item.ObjectId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            var plannedObjects = executionPlan["planned_objects"] as JArray;
            if (plannedObjects == null) return issues;

            // Planned objects are indexed by object_ref so that a parent_ref can be resolved to
            // its planned object. The first object wins when refs repeat.
            var plannedObjectsByRef = plannedObjects
                .OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("object_ref")))
                .GroupBy(
                    item => item.Value<string>("object_ref"),
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // Catalog descriptors, keyed by type name, supply the GnType the reused object must
            // have.
            var typeDescriptors = GetExecutionObjectTypeCatalog().ObjectTypes
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Type))
                .GroupBy(item => item.Type, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            for (int index = 0; index < plannedObjects.Count; index++)
            {
                if (!(plannedObjects[index] is JObject plannedObject)) continue;
                var action = NormalizeScopeLifecycleAction(plannedObject.Value<string>("action"));
                if (!string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(action, "edit", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var objectType = plannedObject.Value<string>("object_type");
                // Types that are missing from the catalog or have no GnType are skipped, so they
                // can never produce an issue here.
                if (string.IsNullOrWhiteSpace(objectType)
                    || !typeDescriptors.TryGetValue(objectType, out var expectedType)
                    || expectedType == null
                    || !expectedType.GnType.HasValue)
                {
                    continue;
                }
                var existingCode = plannedObject.Value<string>("existing_object_code");
                // The object passes only if the code exists in the snapshot, the object is not
                // deleted and its GnType equals the expected one. A deleted object or a type
                // mismatch both lead to an issue.
                if (!string.IsNullOrWhiteSpace(existingCode)
                    && objectsByCode.TryGetValue(existingCode, out var existingObject)
                    && existingObject != null
                    && !existingObject.IsDeleted
                    && expectedType.GnType.HasValue
                    && existingObject.GnType == expectedType.GnType.Value)
                {
                    continue;
                }

                var candidateQuery = new AIValidationCandidateQuery
                {
                    Kind = "model_object",
                    Source = "model_tree_snapshot",
                    RequiredValueKind = "object_code",
                    ExpectedObjectTypes = new List<string> { objectType }
                };
                var parentCode = plannedObject.Value<string>("parent_existing_object_code");
                // A parent code is used only if it exists in the snapshot. Otherwise, when the
                // parent_ref resolves to a planned object, that object's existing_object_code is
                // used if it exists in the snapshot. If neither applies, ParentCode stays unset.
                if (!string.IsNullOrWhiteSpace(parentCode) && objectsByCode.ContainsKey(parentCode))
                {
                    candidateQuery.ParentCode = parentCode;
                }
                else
                {
                    var parentRef = plannedObject.Value<string>("parent_ref");
                    if (!string.IsNullOrWhiteSpace(parentRef)
                        && plannedObjectsByRef.TryGetValue(parentRef, out var parent))
                    {
                        var parentObjectCode = parent.Value<string>("existing_object_code");
                        if (!string.IsNullOrWhiteSpace(parentObjectCode)
                            && objectsByCode.ContainsKey(parentObjectCode))
                        {
                            candidateQuery.ParentCode = parentObjectCode;
                        }
                    }
                }
                // Candidates are not built here. PopulateValidationIssueCandidates fills them from
                // the query after the issue is created.
                var issue = new AIValidationIssue
                {
                    IssueId = "VAL-" + Guid.NewGuid().ToString("N").Substring(0, 10),
                    Code = "planned_reuse_object_code_invalid",
                    Field = "planned_objects[" + index + "].existing_object_code",
                    JsonPointer = "/planned_objects/" + index + "/existing_object_code",
                    Expected = "GnCode существующего объекта ObjectType=" + objectType,
                    Received = existingCode,
                    RequiredValueKind = "object_code",
                    ResolutionType = "candidate_resolution",
                    CandidateQuery = candidateQuery,
                    Message = "Для reuse нужен точный object code/GnCode из snapshot. Name и FormulaIdent вместо code запрещены."
                };
                PopulateValidationIssueCandidates(issue, userRole);
                issues.Add(issue);
            }
            return issues;
        }
    }
}
