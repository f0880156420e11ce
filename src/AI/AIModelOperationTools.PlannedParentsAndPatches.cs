/*
 * Checks and repairs parent links in AI-produced execution plans, and stores and patches those
 * plans. Allowed parent types come from the execution type catalog's owner list or, when that list
 * does not apply, from a built-in table; a second rule marks types that may not sit under another
 * planned object. NormalizeDesignCall1UniqueParents rewrites a row in place only when exactly one
 * candidate parent exists. ValidateDesignPlannedParentRelations reports what is still wrong as
 * validation issues. The remaining helpers keep a versioned copy of the pending plan, apply a
 * limited add/replace/remove patch to a clone of it, and format and de-duplicate issues.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using NLog;
using Npgsql;

namespace ElveBex.AI {
    public sealed partial class AIModelOperationTools {
        /// <summary>
        /// An empty result means no type limit on a planned parent, and both callers treat it that
        /// way. Catalog owner types are used only when the descriptor exists, has no GnType and has
        /// a non-blank OwnerType; otherwise the built-in table applies.
        /// </summary>
        private List<string> GetAllowedDesignPlannedParentTypes(string childObjectType) {
            string childType = AIScopeObjectTypeCatalog.NormalizeKnownType(childObjectType);
            var descriptor = GetExecutionObjectTypeCatalog().ObjectTypes.FirstOrDefault(item => item != null && string.Equals(item.Type, childType, StringComparison.OrdinalIgnoreCase));
            // Splits on '|', trims, drops blanks and removes case-insensitive duplicates, so an
            // OwnerType of "Workbook| WorkbookWithDic|workbook" gives ["Workbook",
            // "WorkbookWithDic"].
            if (descriptor != null && !descriptor.GnType.HasValue && !string.IsNullOrWhiteSpace(descriptor.OwnerType)) return descriptor.OwnerType.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(value => value.Trim()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (string.Equals(childType, "Worksheet", StringComparison.OrdinalIgnoreCase) || string.Equals(childType, "WorksheetWithDic", StringComparison.OrdinalIgnoreCase)) return new List<string> { "Workbook", "WorkbookWithDic" };
            if (string.Equals(childType, "Area", StringComparison.OrdinalIgnoreCase)) return new List<string> { "Worksheet", "WorksheetWithDic" };
            if (string.Equals(childType, "AreaMeasure", StringComparison.OrdinalIgnoreCase)) return new List<string> { "Area" };
            if (string.Equals(childType, "DicAttribute", StringComparison.OrdinalIgnoreCase) || string.Equals(childType, "UserHierarchy", StringComparison.OrdinalIgnoreCase)) return new List<string> { "UserDictionary", "UserDictionaryAlias" };
            if (string.Equals(childType, "SystemHierarchy", StringComparison.OrdinalIgnoreCase)) return new List<string> { "SystemDictionary" };
            return new List<string>();
        }

        /// <summary>
        /// Returns true for SystemDictionary, UserDictionary, UserDictionaryAlias, Workbook,
        /// WorkbookWithDic and VersionParameterStructure, and false for every other type, including
        /// null.
        /// </summary>
        private static bool DesignTypeForbidsPlannedParent(string childObjectType) {
            string childType = AIScopeObjectTypeCatalog.NormalizeKnownType(childObjectType);
            // The negated chain of not-equals is true exactly when the type matches one of the
            // five names.
            return !(!string.Equals(childType, "SystemDictionary", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(childType, "UserDictionary", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(childType, "UserDictionaryAlias", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(childType, "Workbook", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(childType, "WorkbookWithDic", StringComparison.OrdinalIgnoreCase)) ||
                   string.Equals(childType, "VersionParameterStructure", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Edits rows of objects in place and only adds notices; it never removes a row or throws
        /// for a bad link. Rows it cannot fix stay as they are and are reported later by
        /// ValidateDesignPlannedParentRelations.
        /// </summary>
        private void NormalizeDesignCall1UniqueParents(JObject plan, IList<JObject> objects, IList<string> notices) {
            if (plan == null || objects == null) return;
            // When object_ref values repeat (ignoring case), only the first row with that ref can
            // be found as a parent.
            var plannedByRef = objects.Where(item => item != null && !string.IsNullOrWhiteSpace(item.Value<string>("object_ref"))).GroupBy(item => item.Value<string>("object_ref"), StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            AICompactModelTreeSnapshot snapshot = operationHost.GetCompactModelTreeSnapshot();
            // Objects already in the model that have an ObjectId. These are the only candidates
            // for an existing parent code.
            List<AICompactModelTreeObject> existing = snapshot == null ? new List<AICompactModelTreeObject>() : (snapshot.Objects ?? new List<AICompactModelTreeObject>()).Where(item => item != null && !string.IsNullOrWhiteSpace(item.ObjectId)).ToList();
            var descriptors = GetExecutionObjectTypeCatalog().ObjectTypes.Where(item => item != null && !string.IsNullOrWhiteSpace(item.Type)).GroupBy(item => item.Type, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            foreach (JObject row in objects.Where(item => item != null)) {
                string action = NormalizeScopeLifecycleAction(row.Value<string>("action"));
                // Reused rows keep their parents untouched.
                if (string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase)) continue;
                string childRef = row.Value<string>("object_ref") ?? "?";
                string childType = AIScopeObjectTypeCatalog.NormalizeKnownType(row.Value<string>("object_type"));
                string parentRef = row.Value<string>("parent_ref");
                string parentExisting = row.Value<string>("parent_existing_object_code");
                var allowedParentTypes = GetAllowedDesignPlannedParentTypes(childType);
                bool forbidsPlanned = DesignTypeForbidsPlannedParent(childType);
                JObject parent;
                // A planned parent is kept when it resolves, the child type allows planned
                // parents, and its type is in the allowed list (or the list is empty).
                if (!string.IsNullOrWhiteSpace(parentRef) && plannedByRef.TryGetValue(parentRef, out parent) && parent != null && !forbidsPlanned && (allowedParentTypes.Count == 0 || allowedParentTypes.Contains(AIScopeObjectTypeCatalog.NormalizeKnownType(parent.Value<string>("object_type")), StringComparer.OrdinalIgnoreCase))) continue;
                // A row with an existing parent code is left alone even when its parent_ref is
                // also set and did not pass the check above.
                if (!string.IsNullOrWhiteSpace(parentExisting)) continue;
                // Planned parents are looked up across every other row, reused rows included. The
                // link is rewritten only when exactly one row has an allowed type; zero or several
                // candidates leave the row unchanged. For example, an Area with a single Worksheet
                // row in the plan gets that Worksheet as its parent_ref.
                if (!forbidsPlanned && allowedParentTypes.Count > 0) {
                    var plannedParents = objects.Where(item => item != null && item != row && allowedParentTypes.Contains(AIScopeObjectTypeCatalog.NormalizeKnownType(item.Value<string>("object_type")), StringComparer.OrdinalIgnoreCase)).ToList();
                    if (plannedParents.Count == 1) {
                        // parent_existing_object_code is cleared so the row ends up with exactly
                        // one kind of parent link.
                        row["parent_ref"] = plannedParents[0].Value<string>("object_ref");
                        row["parent_existing_object_code"] = JValue.CreateNull();
                        AddNormalizationNotice(notices, "Call 1: parent_ref объекта '" + childRef + "' исправлен runtime на единственного допустимого structural parent '" + plannedParents[0].Value<string>("object_ref") + "'.");
                        continue;
                    }
                }
                AIExecutionObjectTypeDescriptor childDescriptor;
                // Second repair path. It covers only newly created UserDictionary or
                // UserDictionaryAlias rows whose catalog descriptor has a GnType. It looks in the
                // model snapshot for active objects with that GnType and the child's own
                // ObjectType.
                if (forbidsPlanned && (string.Equals(childType, "UserDictionary", StringComparison.OrdinalIgnoreCase) || string.Equals(childType, "UserDictionaryAlias", StringComparison.OrdinalIgnoreCase)) && string.Equals(action, "create", StringComparison.OrdinalIgnoreCase) && descriptors.TryGetValue(childType ?? string.Empty, out childDescriptor) && childDescriptor != null && childDescriptor.GnType.HasValue) {
                    var systemParents = existing.Where(item => item != null && item.GnType == childDescriptor.GnType.Value && string.Equals(item.ObjectType, childType, StringComparison.OrdinalIgnoreCase) && string.Equals(item.LifecycleState, "active", StringComparison.OrdinalIgnoreCase)).ToList();
                    // With exactly one match, the row switches from a planned link to that
                    // object's ObjectId. Ambiguous or empty matches are left for validation to
                    // report.
                    if (systemParents.Count == 1) {
                        row["parent_ref"] = JValue.CreateNull();
                        row["parent_existing_object_code"] = systemParents[0].ObjectId;
                        AddNormalizationNotice(notices, "Call 1: business-like parent_ref объекта '" + childRef + "' заменен runtime на единственного допустимого существующего structural parent GnCode='" + systemParents[0].ObjectId + "'.");
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Returns one issue per planned_objects row whose parent link is wrong. It reads the plan
        /// without changing it, and returns an empty list when the plan or its planned_objects
        /// array is missing.
        /// </summary>
        private List<AIValidationIssue> ValidateDesignPlannedParentRelations(JObject executionPlan, string userRole) {
            var issues = new List<AIValidationIssue>();
            JArray objects = executionPlan == null ? null : executionPlan["planned_objects"] as JArray;
            if (objects == null) return issues;
            var plannedByRef = objects.OfType<JObject>().Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("object_ref"))).GroupBy(item => item.Value<string>("object_ref"), StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            var descriptors = GetExecutionObjectTypeCatalog().ObjectTypes.Where(item => item != null && !string.IsNullOrWhiteSpace(item.Type)).GroupBy(item => item.Type, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Indexes count every array element, non-object entries included, so the Field and
            // JsonPointer values match positions in the raw array.
            for (int index = 0; index < objects.Count; index++) {
                var row = objects[index] as JObject;
                if (row == null) continue;
                string action = NormalizeScopeLifecycleAction(row.Value<string>("action"));
                if (string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase)) continue;
                string childType = AIScopeObjectTypeCatalog.NormalizeKnownType(row.Value<string>("object_type"));
                string parentRef = row.Value<string>("parent_ref");
                string parentExisting = row.Value<string>("parent_existing_object_code");
                List<string> allowedParentTypes = GetAllowedDesignPlannedParentTypes(childType);
                bool forbidsPlanned = DesignTypeForbidsPlannedParent(childType);
                JObject parent = null;
                // A parent_ref that does not resolve to a planned row counts as no planned parent
                // and is not reported here.
                bool hasPlannedParent = !string.IsNullOrWhiteSpace(parentRef) && plannedByRef.TryGetValue(parentRef, out parent) && parent != null;
                string parentType = hasPlannedParent ? AIScopeObjectTypeCatalog.NormalizeKnownType(parent.Value<string>("object_type")) : null;
                // Invalid when a resolved planned parent exists and either the child type forbids
                // planned parents or the parent's type is missing from a non-empty allowed list.
                bool invalidPlannedParent = hasPlannedParent && (forbidsPlanned || allowedParentTypes.Count > 0 && !allowedParentTypes.Contains(parentType, StringComparer.OrdinalIgnoreCase));
                // Missing only for create rows with both parent fields blank, and only when the
                // type has allowed parent types or is UserDictionary or UserDictionaryAlias;
                // update rows are never reported as missing.
                bool missingRequiredParent = string.Equals(action, "create", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(parentRef) && string.IsNullOrWhiteSpace(parentExisting) && (allowedParentTypes.Count > 0 || string.Equals(childType, "UserDictionary", StringComparison.OrdinalIgnoreCase) || string.Equals(childType, "UserDictionaryAlias", StringComparison.OrdinalIgnoreCase));
                if (!invalidPlannedParent && !missingRequiredParent) continue;
                // The issue id is "VAL-" plus the first ten hex digits of a new GUID, so it
                // differs on each run. If both conditions hold, the invalid-type code wins.
                var issue = new AIValidationIssue { IssueId = "VAL-" + Guid.NewGuid().ToString("N").Substring(0, 10), Code = invalidPlannedParent ? "planned_parent_type_invalid" : "planned_parent_missing", Field = "planned_objects[" + index + "].parent_ref", JsonPointer = "/planned_objects/" + index + "/parent_ref", Received = parentRef, RequiredValueKind = "object_ref", ResolutionType = "candidate_resolution" };
                // Three shapes of issue: a search over planned objects of the allowed types, a
                // search over existing model objects for dictionary types, or a plain instruction
                // to drop parent_ref.
                if (!forbidsPlanned && allowedParentTypes.Count > 0) {
                    issue.Expected = "structural parent_ref ObjectType: " + string.Join("|", allowedParentTypes);
                    issue.CandidateQuery = new AIValidationCandidateQuery { Kind = "planned_object", Source = "scope_execution_plan", RequiredValueKind = "object_ref", ExpectedObjectTypes = allowedParentTypes.ToList() };
                    issue.Message = "parent_ref — структурный владелец объекта. Для ObjectType=" + childType + " допустим только planned parent типов " + string.Join(", ", allowedParentTypes) + "; бизнес-связь не оформляй через parent_ref.";
                } else {
                    bool systemDictionaryParent = string.Equals(childType, "UserDictionary", StringComparison.OrdinalIgnoreCase) || string.Equals(childType, "UserDictionaryAlias", StringComparison.OrdinalIgnoreCase);
                    if (systemDictionaryParent) {
                        AIExecutionObjectTypeDescriptor childDescriptor;
                        descriptors.TryGetValue(childType ?? string.Empty, out childDescriptor);
                        issue.Expected = "parent_ref=null и parent_existing_object_code допустимого системного родителя";
                        issue.RequiredValueKind = "object_code";
                        // AllowedChildGnType stays null when the catalog has no descriptor for the
                        // child type.
                        issue.CandidateQuery = new AIValidationCandidateQuery { Kind = "model_object", Source = "model_tree_snapshot", RequiredValueKind = "object_code", AllowedChildGnType = childDescriptor == null ? (int?)null : childDescriptor.GnType };
                        issue.Message = "ObjectType=" + childType + " не может иметь другой planned_object как structural parent. Удали parent_ref; для create используй parent_existing_object_code системного узла справочников из CURRENT_MODEL.";
                    } else {
                        // Used for types that forbid planned parents but are not dictionaries, for
                        // example Workbook. The fix needs no lookup, so no candidate query is set.
                        issue.Expected = "parent_ref=null";
                        issue.RequiredValueKind = "value";
                        issue.CandidateQuery = null;
                        issue.ResolutionType = "obvious_repair";
                        issue.Instruction = "Удали поле parent_ref или установи null: для ObjectType=" + childType + " planned parent не является допустимой структурной связью.";
                        issue.Message = issue.Instruction;
                    }
                }
                // Candidates are filled only after the branch above has set the query kind and
                // source, because they depend on it.
                PopulateValidationIssueCandidates(issue, userRole);
                issues.Add(issue);
            }
            return issues;
        }

        /// <summary>
        /// Keeps a deep copy, so later changes to executionPlan do not reach the stored plan. A
        /// missing reference is set to "scope-plan:" plus the plan Id.
        /// </summary>
        private static void SavePendingScopeExecutionPlan(AIExecutionPlan activePlan, JObject executionPlan) {
            if (activePlan == null || executionPlan == null) return;
            if (string.IsNullOrWhiteSpace(activePlan.PendingScopeExecutionPlanRef)) activePlan.PendingScopeExecutionPlanRef = "scope-plan:" + activePlan.Id;
            // Must be computed before the stored plan is overwritten below; otherwise it would
            // always compare the new plan with itself.
            bool changed = activePlan.PendingScopeExecutionPlan == null || !JToken.DeepEquals(activePlan.PendingScopeExecutionPlan, executionPlan);
            // The version starts at 1 and grows only when the content changes. At version 3,
            // saving an identical plan keeps 3, while a different plan gives 4.
            if (activePlan.PendingScopeExecutionPlanVersion <= 0) activePlan.PendingScopeExecutionPlanVersion = 1;
            else if (changed) activePlan.PendingScopeExecutionPlanVersion++;
            activePlan.PendingScopeExecutionPlan = (JObject)executionPlan.DeepClone();
        }

        /// <summary>
        /// Applies add, replace and remove operations in order to a deep clone, so basePlan is
        /// never changed. On failure it returns false with a message, and patchedPlan may hold the
        /// operations applied before the failing one. Each operation sees the result of the earlier
        /// ones, so array indexes shift after an insert or remove.
        /// </summary>
        private static bool TryApplyScopeExecutionPlanPatch(JObject basePlan, JArray patch, out JObject patchedPlan, out string error) {
            patchedPlan = basePlan == null ? null : (JObject)basePlan.DeepClone();
            error = null;
            if (patchedPlan == null) { error = "Сохраненная базовая версия execution_plan отсутствует."; return false; }
            // A null patch counts as an empty one and returns an unchanged clone.
            JArray operations = patch ?? new JArray();
            // More than 64 operations rejects the whole patch before any of it is applied.
            if (operations.Count > 64) { error = "execution_plan_patch содержит более 64 операций. Раздели исправление на несколько коротких correction-round."; return false; }
            for (int operationIndex = 0; operationIndex < operations.Count; operationIndex++) {
                var operation = operations[operationIndex] as JObject;
                if (operation == null) { error = "execution_plan_patch[" + operationIndex + "] должен быть JSON-объектом."; return false; }
                // The op name is trimmed and lower-cased, so " Replace " is accepted.
                string op = (operation.Value<string>("op") ?? string.Empty).Trim().ToLowerInvariant();
                string path = operation.Value<string>("path");
                if (op != "add" && op != "replace" && op != "remove") { error = "execution_plan_patch[" + operationIndex + "].op допускает только add, replace или remove."; return false; }
                if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("/", StringComparison.Ordinal)) { error = "execution_plan_patch[" + operationIndex + "].path должен быть непустым JSON Pointer, начинающимся с '/'."; return false; }
                // The value property must be present for add and replace, but may hold JSON null.
                if ((op == "add" || op == "replace") && operation.Property("value") == null) { error = "execution_plan_patch[" + operationIndex + "] для " + op + " должен содержать поле value (null разрешен)."; return false; }
                // Splits on every '/', keeping empty segments, and then decodes each segment.
                // "/planned_objects/3/parent_ref" gives ["planned_objects", "3", "parent_ref"].
                var segments = path.Substring(1).Split(new[] { '/' }, StringSplitOptions.None).Select(DecodeJsonPointerSegment).ToArray();
                if (segments.Length == 0) { error = "Замена корневого execution_plan целиком через patch запрещена; меняй только нужные поля."; return false; }
                JToken parent = patchedPlan;
                // Walks every segment except the last. The path must already exist: properties are
                // never created along the way, and array indexes must be within range.
                for (int segmentIndex = 0; segmentIndex < segments.Length - 1; segmentIndex++) {
                    string segment = segments[segmentIndex];
                    var obj = parent as JObject;
                    var arr = parent as JArray;
                    if (obj != null) {
                        JToken next = obj[segment];
                        if (next == null) { error = "execution_plan_patch[" + operationIndex + "] path не найден: " + path + "."; return false; }
                        parent = next;
                    } else if (arr != null) {
                        int arrayIndex;
                        if (!int.TryParse(segment, out arrayIndex) || arrayIndex < 0 || arrayIndex >= arr.Count) { error = "execution_plan_patch[" + operationIndex + "] содержит неверный индекс массива в path: " + path + "."; return false; }
                        parent = arr[arrayIndex];
                    } else { error = "execution_plan_patch[" + operationIndex + "] проходит через скалярное значение: " + path + "."; return false; }
                }
                string leaf = segments[segments.Length - 1];
                var parentObject = parent as JObject;
                var parentArray = parent as JArray;
                // The value is cloned, so the patch and the plan share no tokens.
                JToken value = operation.Property("value") == null ? null : operation["value"].DeepClone();
                if (parentObject != null) {
                    // Property names match case-sensitively. Remove needs the property to exist.
                    // Replace sets it whether or not it exists. Add overwrites an existing value.
                    JProperty existingProperty = parentObject.Properties().FirstOrDefault(property => string.Equals(property.Name, leaf, StringComparison.Ordinal));
                    if (op == "remove") { if (existingProperty == null) { error = "execution_plan_patch[" + operationIndex + "] remove: поле не найдено: " + path + "."; return false; } existingProperty.Remove(); }
                    else if (op == "replace") { if (existingProperty == null) parentObject[leaf] = value ?? JValue.CreateNull(); else existingProperty.Value = value ?? JValue.CreateNull(); }
                    else parentObject[leaf] = value ?? JValue.CreateNull();
                } else if (parentArray != null) {
                    // "-" appends, but only for add. For replace or remove it fails the index
                    // parse below.
                    if (op == "add" && leaf == "-") parentArray.Add(value ?? JValue.CreateNull());
                    else {
                        int arrayIndex;
                        if (!int.TryParse(leaf, out arrayIndex)) { error = "execution_plan_patch[" + operationIndex + "] содержит неверный индекс массива: " + path + "."; return false; }
                        // Add accepts indexes 0 to Count inclusive, and Count appends. With 3
                        // items, index 3 appends and index 4 fails.
                        if (op == "add") {
                            if (arrayIndex < 0 || arrayIndex > parentArray.Count) { error = "execution_plan_patch[" + operationIndex + "] add: индекс массива вне диапазона: " + path + "."; return false; }
                            if (arrayIndex == parentArray.Count) parentArray.Add(value ?? JValue.CreateNull()); else parentArray.Insert(arrayIndex, value ?? JValue.CreateNull());
                        } else {
                            // Replace and remove need an existing element, so the index must be
                            // from 0 to Count-1.
                            if (arrayIndex < 0 || arrayIndex >= parentArray.Count) { error = "execution_plan_patch[" + operationIndex + "] " + op + ": индекс массива вне диапазона: " + path + "."; return false; }
                            if (op == "remove") parentArray.RemoveAt(arrayIndex); else parentArray[arrayIndex] = value ?? JValue.CreateNull();
                        }
                    }
                } else { error = "execution_plan_patch[" + operationIndex + "] parent path не является object/array: " + path + "."; return false; }
            }
            return true;
        }

        /// <summary>
        /// Decodes JSON Pointer escapes. "~1" is turned into "/" before "~0" into "~", so "a~1b"
        /// gives "a/b" and "~01" gives "~1", not "/".
        /// </summary>
        private static string DecodeJsonPointerSegment(string value) {
            return (value ?? string.Empty).Replace("~1", "/").Replace("~0", "~");
        }

        /// <summary>
        /// Gives "location: text". The text is Instruction, then Message, then Code, whichever is
        /// first non-blank; the location is JsonPointer, else Field. A null issue gives null.
        /// </summary>
        private static string FormatValidationIssueForErrorList(AIValidationIssue issue) {
            if (issue == null) return null;
            string text = !string.IsNullOrWhiteSpace(issue.Instruction) ? issue.Instruction : issue.Message;
            if (string.IsNullOrWhiteSpace(text)) text = issue.Code;
            string location = !string.IsNullOrWhiteSpace(issue.JsonPointer) ? issue.JsonPointer : issue.Field;
            return string.IsNullOrWhiteSpace(location) ? text : location + ": " + text;
        }

        /// <summary>
        /// Appends only issues whose key is new, checked against both target and earlier additions,
        /// so the first of several equal issues wins. Duplicates already in target are kept.
        /// </summary>
        private static void AddDistinctValidationIssues(IList<AIValidationIssue> target, IEnumerable<AIValidationIssue> additions) {
            if (target == null) return;
            // Keys compare ignoring case, so issues that differ only in letter case count as the
            // same.
            var uniqueKeys = new HashSet<string>(target.Where(item => item != null).Select(BuildValidationIssueDedupKey), StringComparer.OrdinalIgnoreCase);
            foreach (AIValidationIssue issue in additions ?? Enumerable.Empty<AIValidationIssue>()) {
                if (issue == null) continue;
                string key = BuildValidationIssueDedupKey(issue);
                if (!uniqueKeys.Add(key)) continue;
                target.Add(issue);
            }
        }

        /// <summary>
        /// The key is Code|pointer|Message and leaves out IssueId, so two issues with the same
        /// content but different random ids merge. Field is used only when JsonPointer is null.
        /// </summary>
        private static string BuildValidationIssueDedupKey(AIValidationIssue issue) {
            if (issue == null) return string.Empty;
            return (issue.Code ?? string.Empty) + "|" + (issue.JsonPointer ?? issue.Field ?? string.Empty) + "|" + (issue.Message ?? string.Empty);
        }
    }
}
