/*
 * Serves the model operation tools with an object type catalog, reads of model objects, clean-up
 * and decoration of tool arguments and responses, lookup of validation candidates, and checks that
 * reject an operation before it is prepared. Reads go through operationHost.SearchObjects and
 * GetObject, and the sections the caller asks for decide the shape of the JSON returned. State of
 * the active plan and its current stage, the ignored arguments and the registered validation issue
 * queries is read or written under the planSync lock. The checks throw
 * AIModelOperationValidationException, and BuildValidationErrorResponse turns such an exception
 * into a JSON response after PopulateValidationIssueCandidates has registered the issue's query
 * and filled in its first candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveBex.DraroTro;
using ElveBex.GeneralObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Helpers of the model operation tools that their other parts call: reads for the tools,
    /// argument clean-up, validation candidates and the checks run before an operation is prepared.
    /// </summary>
    public sealed partial class AIModelOperationTools
    {
        #region Object type catalog

        /// <summary>
        /// One descriptor per MSHGnTypes value plus the additional non-tree types.
        /// </summary>
        internal AIExecutionObjectTypeCatalog GetExecutionObjectTypeCatalog()
        {
            // For each enum value, Type and Name both hold the enum name. PlannedObjectActions is
            // an empty list rather than null when the type does not allow planned objects, so
            // readers of the catalog need no null check.
            var catalog = new AIExecutionObjectTypeCatalog();
            foreach (MSHGnTypes gnType in Enum.GetValues(typeof(MSHGnTypes)))
            {
                string name = gnType.ToString();
                bool planned = AIScopeObjectTypeCatalog.IsPlannedObjectAllowed(name);
                catalog.ObjectTypes.Add(new AIExecutionObjectTypeDescriptor
                {
                    Type = name,
                    Name = name,
                    OwnerType = AIScopeObjectTypeCatalog.GetOwnerType(name),
                    GnType = (int)gnType,
                    DesignLevel = AIScopeObjectTypeCatalog.GetDesignLevel(name),
                    PlannedObjectAllowed = planned,
                    PlannedObjectActions = planned ? AIScopeObjectTypeCatalog.GetPlannedExecutionActions().ToList() : new List<string>()
                });
            }
            // The additional descriptors come after all enum-derived descriptors, so in the list
            // the non-tree types follow the tree types.
            catalog.ObjectTypes.AddRange(AIScopeObjectTypeCatalog.CreateAdditionalDescriptors());
            return catalog;
        }

        /// <summary>
        /// Keys are schema 5 execution stage ids, matched without regard to case. A type can belong
        /// to several stages: Area is built in execution_model_structure, execution_area_layout and
        /// execution_formatting, and AreaMeasure in execution_area_layout, execution_calculations
        /// and execution_formatting.
        /// </summary>
        private static readonly Dictionary<string, string[]> SchemaV5StageObjectTypes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["execution_dictionaries"] = new[] { "UserDictionary", "SystemDictionary", "UserHierarchy", "SystemHierarchy", "DicAttribute", "UserDictionaryAlias" },
            ["execution_globals_selections"] = new[] { "SavedSelection", "VersionParameter", "VersionParameterStructure" },
            ["execution_model_structure"] = new[] { "Workbook", "WorkbookWithDic", "Worksheet", "WorksheetWithDic", "Area", "UserFolder" },
            ["execution_area_layout"] = new[] { "Area", "AreaMeasure" },
            ["execution_calculations"] = new[] { "AreaMeasure", "AreaFormula" },
            ["execution_formatting"] = new[] { "Area", "AreaMeasure" },
            ["execution_jobs"] = new[] { "Task", "ActionGroup", "Copy", "DBImport", "DBExport", "FileImport", "FileExport", "ExcelImport", "WebImport", "WebExport", "PythonProgramm" },
            ["execution_reports"] = new[] { "Report" }
        };

        /// <summary>
        /// Whether an object type is built in the given execution stage of a schema 5 design.
        /// </summary>
        private static bool IsSchemaV5OptimizedStageObjectType(string stageId, string objectType)
        {
            string[] types;
            // The object type is trimmed before it is compared without regard to case, so stage
            // "execution_calculations" with " areaformula " gives true. A blank object type gives
            // false. A null stage id is looked up as an empty key, which the map does not hold, so
            // that also gives false.
            return !string.IsNullOrWhiteSpace(objectType) && SchemaV5StageObjectTypes.TryGetValue(stageId ?? string.Empty, out types)
                && types.Contains(objectType.Trim(), StringComparer.OrdinalIgnoreCase);
        }

        private static string GetRequestBranchName(AIRequestBranch branch)
        {
            return AIRequestBranchNaming.ToPersistentName(branch);
        }

        #endregion

        #region Reads

        private object SearchObjectsFromTool(JObject args)
        {
            // A null result from the host becomes an empty list, so the tool reports success with
            // count 0 instead of failing. The default limit is ValidationCandidateInlineLimit, and
            // include_deleted defaults to false.
            var found = operationHost.SearchObjects(
                GetOptionalString(args, "query"),
                GetIntegerArray(args, "object_types"),
                GetOptionalString(args, "parent_code"),
                GetOptionalBoolean(args, "include_deleted", false),
                GetOptionalInteger(args, "limit", ValidationCandidateInlineLimit)) ?? new List<MShGnSearchResult>();
            return new { success = true, count = found.Count, objects = found };
        }

        /// <summary>
        /// Reads one object, or each item of requests[], with the sections asked for. The locator is
        /// object_id, then formula_ident, then name.
        /// </summary>
        private object GetObjectFromTool(JObject args, string userRole)
        {
            // When requests is absent or not an array, args itself is the single request. In batch
            // mode, items that are not JSON objects are skipped by OfType.
            JArray requests = args["requests"] as JArray;
            if (requests == null) return ReadModelObject(args);
            var results = new JArray();
            foreach (JObject request in requests.OfType<JObject>())
                results.Add(JToken.FromObject(ReadModelObject(request)));
            // The batch succeeds only if every item reports success true. An empty requests array
            // gives success true with count 0, because All over no items is true.
            return new { success = results.All(item => item.Value<bool?>("success") == true), count = results.Count, results };
        }

        private JObject ReadModelObject(JObject args)
        {
            // Example: with object_id "A1" and name "Sales", the locator is "A1" and the name is
            // not used.
            string locator = GetOptionalString(args, "object_id") ?? GetOptionalString(args, "formula_ident") ?? GetOptionalString(args, "name");
            // A missing locator is reported in the returned object rather than thrown, so one bad
            // item in a batch does not stop the other items.
            if (string.IsNullOrWhiteSpace(locator))
                return new JObject { ["success"] = false, ["error"] = "object_locator_missing", ["message"] = "Передай object_id, formula_ident или name." };
            List<string> sections = GetStringArray(args, "sections").ToList();
            // With no sections given, only the description is returned, along with the object and
            // load status that every successful result carries.
            if (sections.Count == 0) sections.Add("description");
            int childrenLimit = GetOptionalInteger(args, "children_limit", 100);
            // Each load flag comes from the section names. Children load when any section ends in
            // "children". Ancestors load for "ancestors". Properties load for "properties" or
            // "general_attributes". Dictionary data loads when any section starts with
            // "dictionary". The same tests are repeated below to decide which sections reach the
            // result.
            MShGnObjectInfo info = operationHost.GetObject(
                locator,
                sections.Any(item => item.EndsWith("children", StringComparison.OrdinalIgnoreCase)),
                sections.Contains("ancestors", StringComparer.OrdinalIgnoreCase),
                sections.Contains("properties", StringComparer.OrdinalIgnoreCase) || sections.Contains("general_attributes", StringComparer.OrdinalIgnoreCase),
                sections.Any(item => item.StartsWith("dictionary", StringComparison.OrdinalIgnoreCase)),
                childrenLimit,
                true);
            if (info == null || info.Object == null)
                return new JObject { ["success"] = false, ["error"] = "object_not_found", ["object_id"] = locator, ["message"] = "Объект '" + locator + "' не найден." };

            // object_id echoes the locator as given, so it can be a formula ident or a name rather
            // than an id.
            var result = new JObject
            {
                ["success"] = true,
                ["object_id"] = locator,
                ["Object"] = JToken.FromObject(info.Object),
                ["LoadStatus"] = info.LoadStatus == null ? null : JToken.FromObject(info.LoadStatus)
            };
            // DeepClone gives the result its own copies of the host's tokens. Description,
            // properties, attributes, delete impact and dictionary are left out when the host
            // returned null for them.
            if (sections.Contains("description", StringComparer.OrdinalIgnoreCase) && info.ObjectDescription != null) result["ObjectDescription"] = info.ObjectDescription.DeepClone();
            if (sections.Contains("properties", StringComparer.OrdinalIgnoreCase) && info.ObjectProperties != null) result["ObjectProperties"] = info.ObjectProperties.DeepClone();
            if (sections.Contains("general_attributes", StringComparer.OrdinalIgnoreCase) && info.GeneralAttributes != null) result["GeneralAttributes"] = info.GeneralAttributes.DeepClone();
            // Ancestors and Children are always present when requested, as an empty array if the
            // host returned null, unlike the other sections, which are omitted.
            if (sections.Contains("ancestors", StringComparer.OrdinalIgnoreCase)) result["Ancestors"] = JToken.FromObject(info.Ancestors ?? new List<MShGnObjectReference>());
            if (sections.Any(item => item.EndsWith("children", StringComparison.OrdinalIgnoreCase))) result["Children"] = JToken.FromObject(info.Children ?? new List<MShGnObjectReference>());
            if (sections.Contains("delete_impact", StringComparer.OrdinalIgnoreCase) && info.DeleteImpact != null) result["DeleteImpact"] = info.DeleteImpact.DeepClone();
            if (sections.Any(item => item.StartsWith("dictionary", StringComparison.OrdinalIgnoreCase)) && info.Dictionary != null) result["Dictionary"] = info.Dictionary.DeepClone();
            // The area sections and the related sections are added last, after the base sections,
            // from the same info and section list.
            AddModelGetObjectAreaSections(result, info, sections, args);
            AddModelGetObjectRelatedSections(result, info, sections);
            return result;
        }

        private static bool HasObjectLoadError(MShGnObjectInfo info)
        {
            // A load counts as failed when the error code is nonzero or the error message is not
            // blank. A null info or a null load status counts as no error.
            return info != null && info.LoadStatus != null && (info.LoadStatus.ErrorCode != 0 || !string.IsNullOrWhiteSpace(info.LoadStatus.ErrorMessage));
        }

        #endregion

        #region Arguments and responses

        /// <summary>
        /// Top-level arguments the tool schema does not know are removed and reported.
        /// </summary>
        private static List<string> RemoveUnusedToolArguments(string toolName, JObject args)
        {
            // The schema's Parameters are serialized to a JToken to read its "properties" object.
            // Names are matched without regard to case. Example: with schema properties {query,
            // limit} and args {Query, foo}, Query is kept and foo is removed and returned.
            var removed = new List<string>();
            AIToolDefinition definition = GetRuntimeToolDefinition(toolName);
            // With no known definition, no parameter schema, no properties object or no args,
            // nothing is removed, so every argument is kept.
            if (definition == null || definition.Function == null || definition.Function.Parameters == null || args == null) return removed;
            JObject properties = JToken.FromObject(definition.Function.Parameters)["properties"] as JObject;
            if (properties == null) return removed;
            // ToList takes a snapshot so that properties can be removed from args inside the loop.
            foreach (JProperty property in args.Properties().ToList())
            {
                if (properties.GetValue(property.Name, StringComparison.OrdinalIgnoreCase) != null) continue;
                removed.Add(property.Name);
                property.Remove();
            }
            return removed;
        }

        /// <summary>
        /// snapshot_gap_reason matters only in the scope and design validation stages.
        /// </summary>
        private List<string> RemoveContextuallyUnusedToolArguments(string toolName, JObject args, string userRole)
        {
            var removed = new List<string>();
            // Only snapshot_gap_reason is handled here. Args without it return an empty list
            // without touching the plan lock.
            if (args == null || args["snapshot_gap_reason"] == null) return removed;
            string stageId;
            // The stage id is copied out under the lock, so the lock is not held while args is
            // edited. The Unsafe helpers expect the caller to hold planSync.
            lock (planSync)
            {
                AIExecutionStageState stage = GetCurrentStageUnsafe(GetActivePlanUnsafe());
                stageId = stage == null ? null : stage.StageId;
            }
            // When the current stage is null the id stays null, so the argument is removed as
            // well.
            if (string.Equals(stageId, "scope", StringComparison.OrdinalIgnoreCase) || string.Equals(stageId, "design_validation", StringComparison.OrdinalIgnoreCase)) return removed;
            args.Remove("snapshot_gap_reason");
            removed.Add("snapshot_gap_reason");
            return removed;
        }

        private void RegisterIgnoredArguments(List<string> ignoredArguments)
        {
            if (ignoredArguments == null || ignoredArguments.Count == 0) return;
            // The names are recorded on the plan and on its current stage. A name already present
            // in either list is skipped without regard to case. With no active plan, nothing is
            // recorded.
            lock (planSync)
            {
                AIExecutionPlan plan = GetActivePlanUnsafe();
                if (plan == null) return;
                plan.IgnoredArguments = plan.IgnoredArguments ?? new List<string>();
                foreach (string name in ignoredArguments.Where(name => !plan.IgnoredArguments.Contains(name, StringComparer.OrdinalIgnoreCase)))
                    plan.IgnoredArguments.Add(name);
                AIExecutionStageState stage = GetCurrentStageUnsafe(plan);
                if (stage != null)
                {
                    stage.IgnoredArguments = stage.IgnoredArguments ?? new List<string>();
                    stage.IgnoredArguments.AddRange(ignoredArguments.Where(name => !stage.IgnoredArguments.Contains(name, StringComparer.OrdinalIgnoreCase)));
                }
            }
        }

        private static object AttachIgnoredArgumentWarnings(object response, List<string> ignoredArguments)
        {
            // When there is nothing to report, the response is returned as is. Otherwise a
            // response that is not a JObject is converted with JObject.FromObject, so the caller
            // gets a JObject back.
            if (response == null || ignoredArguments == null || ignoredArguments.Count == 0) return response;
            JObject result = response as JObject ?? JObject.FromObject(response);
            // Duplicate names are collapsed without regard to case; "Foo" and "foo" appear once.
            result["ignored_arguments"] = new JArray(ignoredArguments.Distinct(StringComparer.OrdinalIgnoreCase));
            result["ignored_arguments_warning"] = "Аргументы не используются этим инструментом и были отброшены.";
            return result;
        }

        /// <summary>
        /// Reads of the scope plan carry the version of the pending plan they were taken from.
        /// </summary>
        private object AttachScopeExecutionPlanPatchMetadata(object response, string toolName, JObject args)
        {
            // Only responses of model_get_scope_plan_fragment are stamped. When there is no active
            // plan or no pending scope execution plan, the response is returned unchanged.
            if (response == null || !string.Equals(toolName, "model_get_scope_plan_fragment", StringComparison.OrdinalIgnoreCase)) return response;
            int version;
            lock (planSync)
            {
                AIExecutionPlan plan = GetActivePlanUnsafe();
                if (plan == null || plan.PendingScopeExecutionPlan == null) return response;
                // The version is read under the lock and written to the response after the lock is
                // released.
                version = plan.PendingScopeExecutionPlanVersion;
            }
            JObject result = response as JObject ?? JObject.FromObject(response);
            result["scope_execution_plan_version"] = version;
            return result;
        }

        /// <summary>
        /// A JSON error during a design stage does not count as progress of the stage.
        /// </summary>
        private JObject ApplyDesignLiveSchemaNoProgress(JObject response, string toolName)
        {
            if (response == null) return response;
            // Only stage and task completion tools get stage_progress "none". The responses of
            // other tools are returned unchanged.
            if (string.Equals(toolName, "model_complete_stage", StringComparison.OrdinalIgnoreCase) || string.Equals(toolName, "model_complete_task", StringComparison.OrdinalIgnoreCase))
                response["stage_progress"] = "none";
            return response;
        }

        private JObject BuildValidationErrorResponse(AIModelOperationValidationException validation, string toolName, JObject args, string userRole)
        {
            AIValidationIssue issue = validation == null ? null : validation.Issue;
            // The issue is given its id, its required value kind and its candidates before
            // SerializeValidationError runs on the exception that holds it.
            if (issue != null) PopulateValidationIssueCandidates(issue, userRole);
            JObject response = JObject.Parse(AIToolRegistry.SerializeValidationError(validation));
            response["tool_name"] = toolName;
            // The arguments are cloned so that later edits to args do not change the response.
            if (args != null) response["arguments"] = args.DeepClone();
            return response;
        }

        #endregion

        #region Validation candidates

        private static AIValidationCandidateQuery CreateEnumCandidateQuery(string requiredValueKind, params string[] values)
        {
            // The cast selects the IEnumerable overload. Without it, a string[] argument would
            // bind to this params overload again and the method would call itself.
            return CreateEnumCandidateQuery(requiredValueKind, (IEnumerable<string>)values);
        }

        private static AIValidationCandidateQuery CreateEnumCandidateQuery(string requiredValueKind, IEnumerable<string> values)
        {
            return new AIValidationCandidateQuery
            {
                Kind = "enum",
                Source = "schema",
                RequiredValueKind = requiredValueKind,
                Filters = new JObject { ["values"] = new JArray((values ?? Enumerable.Empty<string>()).Where(value => value != null)) }
            };
        }

        private static AIValidationCandidateQuery CloneValidationCandidateQuery(AIValidationCandidateQuery query)
        {
            // A JSON round trip produces an independent copy, so later changes to the issue's
            // query do not alter the registered one.
            return query == null ? null : JToken.FromObject(query).ToObject<AIValidationCandidateQuery>();
        }

        private static List<AIValidationCandidate> SortValidationCandidates(List<AIValidationCandidate> candidates, string preferredValue)
        {
            // Null candidates are dropped. A candidate whose Value equals preferredValue, ignoring
            // case, comes first because true sorts above false in OrderByDescending. The rest are
            // ordered by Name, else Value, else Code. Example: with preferred "b", candidates a, B
            // and c come out as B, a, c.
            return (candidates ?? new List<AIValidationCandidate>())
                .Where(candidate => candidate != null)
                .OrderByDescending(candidate => !string.IsNullOrEmpty(preferredValue) && string.Equals(candidate.Value, preferredValue, StringComparison.OrdinalIgnoreCase))
                .ThenBy(candidate => candidate.Name ?? candidate.Value ?? candidate.Code, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Candidates by the kind of the query, filtered by nameContains over name, code and value.
        /// </summary>
        private List<AIValidationCandidate> ResolveValidationCandidates(AIValidationCandidateQuery query, string preferredValue, string userRole, string nameContains)
        {
            List<AIValidationCandidate> candidates;
            // The kind is trimmed and lowercased. A null query gives an empty kind and falls to
            // the default empty list, so the enum branch below always has a non-null query.
            switch ((query == null ? string.Empty : query.Kind ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "enum":
                    // Each enum value becomes a candidate whose Value and Name are the same text.
                    candidates = ((query.Filters == null ? null : query.Filters["values"] as JArray) ?? new JArray())
                        .Select(value => new AIValidationCandidate { Value = Convert.ToString(value), Name = Convert.ToString(value) }).ToList();
                    break;
                case "model_object":
                case "object_code":
                    candidates = ResolveModelObjectCandidates(query);
                    break;
                case "object_type":
                    candidates = ResolveObjectTypeCandidates(query);
                    break;
                case "operation_code":
                    candidates = ResolveOperationCodeCandidates(query);
                    break;
                case "operation_input_id":
                    candidates = ResolveOperationInputTicketCandidates();
                    break;
                case "step_id":
                    candidates = ResolveWorkflowStepCandidates();
                    break;
                case "direct_target":
                    candidates = ResolveDirectTargetCandidates();
                    break;
                case "planned_object":
                case "object_ref":
                    candidates = ResolvePlannedObjectCandidates(query);
                    break;
                case "subcontract":
                case "subcontract_id":
                    candidates = ResolveSubcontractCandidates(query);
                    break;
                case "stage":
                    candidates = ResolveStageCandidates();
                    break;
                case "dictionary_attribute":
                    candidates = ResolveDictionaryStructureCandidates(query, "Attributes");
                    break;
                case "dictionary_value":
                    // Only dictionary value lookup receives nameContains. Its result is still
                    // filtered again below, like the results of every other kind.
                    candidates = ResolveDictionaryValueCandidates(query, nameContains);
                    break;
                default:
                    candidates = new List<AIValidationCandidate>();
                    break;
            }
            // A candidate is kept when its name, code, value or formula ident contains the text,
            // ignoring case. Example: "sal" keeps a candidate named "Sales" even if its code does
            // not match.
            if (!string.IsNullOrWhiteSpace(nameContains))
                candidates = candidates.Where(candidate => new[] { candidate.Name, candidate.Code, candidate.Value, candidate.FormulaIdent }
                    .Any(text => text != null && text.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            return SortValidationCandidates(candidates, preferredValue);
        }

        private static string GetValidationCandidateRequiredValue(AIValidationCandidate candidate, string requiredValueKind)
        {
            if (candidate == null) return null;
            // Each required kind picks its field, mostly with a fallback. Example: for
            // "object_code", a candidate with a null Code and Value "X" gives "X". "formula_ident"
            // and "name" have no fallback and can give null. An unknown kind gives Value, else
            // Code.
            switch ((requiredValueKind ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "object_code":
                case "object_id":
                case "code":
                    return candidate.Code ?? candidate.Value;
                case "formula_ident":
                    return candidate.FormulaIdent;
                case "object_ref":
                    return candidate.ObjectRef ?? candidate.Value;
                case "subcontract_id":
                    return candidate.SubcontractId ?? candidate.Value;
                case "object_type":
                    return candidate.ObjectType ?? candidate.Value;
                case "name":
                    return candidate.Name;
                default:
                    return candidate.Value ?? candidate.Code;
            }
        }

        /// <summary>
        /// The issue is registered for model_get_validation_candidates and gets the first candidates
        /// inline; a single candidate of a known query is complete.
        /// </summary>
        private void PopulateValidationIssueCandidates(AIValidationIssue issue, string userRole)
        {
            // An issue without a candidate query is left untouched. A missing id becomes "VAL-"
            // followed by the first 10 hex digits of a new GUID.
            if (issue == null || issue.CandidateQuery == null) return;
            if (string.IsNullOrWhiteSpace(issue.IssueId)) issue.IssueId = "VAL-" + Guid.NewGuid().ToString("N").Substring(0, 10);
            if (string.IsNullOrWhiteSpace(issue.RequiredValueKind)) issue.RequiredValueKind = issue.CandidateQuery.RequiredValueKind;
            // The query is registered before candidates are resolved, so the issue stays
            // registered even when resolution throws below.
            lock (planSync) validationIssueQueries[issue.IssueId] = CloneValidationCandidateQuery(issue.CandidateQuery);
            List<AIValidationCandidate> all;
            // A failing lookup leaves the issue without inline candidates, and the error response
            // is still built.
            try { all = ResolveValidationCandidates(issue.CandidateQuery, null, userRole, null); }
            catch (Exception) { return; }
            // Example: with 12 candidates and an inline limit of 5, the first 5 are inlined,
            // CandidateCount is 12, CandidatesComplete is false and RequiredTool names
            // model_get_validation_candidates. At or under the limit, RequiredTool is cleared.
            issue.Candidates = all.Take(ValidationCandidateInlineLimit).ToList();
            issue.CandidateCount = all.Count;
            issue.CandidateCountKnown = true;
            issue.CandidatesComplete = all.Count <= ValidationCandidateInlineLimit;
            issue.RequiredTool = issue.CandidatesComplete ? null : "model_get_validation_candidates";
        }

        #endregion

        #region Checks before prepare

        /// <summary>
        /// With implicit creation prohibited, only create operations named in the request or of an
        /// explicitly requested type may run.
        /// </summary>
        private static void ValidateCreatePermission(AIExecutionPlan plan, string operationCode)
        {
            // The check applies only when the plan prohibits implicit creation, and only to codes
            // of the form GnCreate_<digits>. Other codes return at the regex test.
            if (plan == null || !plan.ProhibitImplicitObjectCreation || string.IsNullOrWhiteSpace(operationCode)) return;
            var match = System.Text.RegularExpressions.Regex.Match(operationCode.Trim(), @"^GnCreate_(\d+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success) return;
            // A create operation passes when its trimmed code was requested explicitly, or when
            // its type number is among the explicitly requested creation types. Example:
            // GnCreate_12 passes when 12 is listed in ExplicitCreationGnTypes.
            if ((plan.ExplicitOperationCodes ?? new List<string>()).Contains(operationCode.Trim(), StringComparer.OrdinalIgnoreCase)) return;
            int gnType = int.Parse(match.Groups[1].Value);
            if ((plan.ExplicitCreationGnTypes ?? new List<int>()).Contains(gnType)) return;
            throw new AIModelOperationValidationException("operation_code", "явно запрошенное создание", operationCode,
                "Неявное создание объектов запрещено: операция " + operationCode + " не была явно запрошена пользователем.");
        }

        /// <summary>
        /// Dictionary codes given to an area operation must be existing dictionaries.
        /// </summary>
        private void ValidateResolvedAreaDictionaryCodes(string operationCode, JObject model)
        {
            // DicCodes is used when present, else dictionary_codes. When the chosen token is not
            // an array, nothing is checked.
            JArray codes = model == null ? null : (model["DicCodes"] ?? model["dictionary_codes"]) as JArray;
            if (codes == null) return;
            // Blank entries are skipped. Each code is looked up with no extra sections, and the
            // first code that is not found throws.
            foreach (string code in codes.Select(item => Convert.ToString(item)).Where(item => !string.IsNullOrWhiteSpace(item)))
            {
                MShGnObjectInfo info = operationHost.GetObject(code, false, false, false, false, 1, false);
                if (info == null || info.Object == null)
                    throw new AIModelOperationValidationException("arguments.DicCodes", "код существующего справочника", code,
                        "Справочник '" + code + "' для операции " + operationCode + " не найден.");
            }
        }

        /// <summary>
        /// In a high-level task the operation's object type must be one the approved architecture
        /// plans.
        /// </summary>
        private void ValidateHighLevelArchitectureScope(AIExecutionPlan plan, string operationCode, MShOperationTarget target)
        {
            // Only high-level tasks are checked. The allowed types are resolved under the lock
            // because resolving them reads the current stage.
            if (plan == null || !plan.IsHighLevelTask) return;
            List<string> allowed;
            bool enforce;
            lock (planSync) allowed = ResolveApprovedStageOperationEntityTypes(plan, GetCurrentStageUnsafe(plan), out enforce);
            // The operation passes when the stage has no subcontracts, when its subcontracts list
            // no types, or when the object type cannot be determined.
            if (!enforce || allowed.Count == 0) return;
            string objectType = ResolveExplicitOperationObjectType(operationCode, target);
            if (string.IsNullOrWhiteSpace(objectType)) return;
            if (!allowed.Any(type => AreArchitectureTypesCompatible(type, objectType)))
                throw new AIModelOperationValidationException("operation_code", "операция над типом из утвержденной архитектуры: " + string.Join(", ", allowed), operationCode,
                    "Операция " + operationCode + " над типом " + objectType + " не входит в утвержденную архитектуру этапа.");
        }

        /// <summary>
        /// The object type an operation works on: the created type of GnCreate_N, else the target type.
        /// </summary>
        private string ResolveExplicitOperationObjectType(string operationCode, MShOperationTarget target)
        {
            // Example: GnCreate_5 gives the name of MSHGnTypes value 5 if it is defined, otherwise
            // null, with no fallback to the target. A code of any other form gives the type of the
            // target object, looked up through the host.
            var match = System.Text.RegularExpressions.Regex.Match((operationCode ?? string.Empty).Trim(), @"^GnCreate_(\d+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (match.Success)
            {
                int gnType = int.Parse(match.Groups[1].Value);
                return Enum.IsDefined(typeof(MSHGnTypes), gnType) ? ((MSHGnTypes)gnType).ToString() : null;
            }
            if (target == null || string.IsNullOrWhiteSpace(target.ObjectId)) return null;
            MShGnObjectInfo info = operationHost.GetObject(target.ObjectId, false, false, false, false, 1, false);
            return info == null || info.Object == null ? null : info.Object.ObjectType;
        }

        /// <summary>
        /// Explicit operations of the request limit what may run: with a fully explicit request only
        /// the named codes pass.
        /// </summary>
        private static void ValidateExplicitOperationScope(AIExecutionPlan plan, string operationCode, string objectType)
        {
            // There is no restriction when the plan has no explicit codes or the full direct
            // catalog is unlocked. Otherwise the code must be one of the explicit codes or an
            // allowed direct code, compared without regard to case. A null code is compared as an
            // empty string.
            if (plan == null || plan.ExplicitOperationCodes == null || plan.ExplicitOperationCodes.Count == 0 || plan.FullDirectCatalogUnlocked) return;
            if (plan.ExplicitOperationCodes.Contains(operationCode ?? string.Empty, StringComparer.OrdinalIgnoreCase)) return;
            if (plan.AllowedDirectOperationCodes != null && plan.AllowedDirectOperationCodes.Contains(operationCode ?? string.Empty, StringComparer.OrdinalIgnoreCase)) return;
            throw new AIModelOperationValidationException("operation_code", "одна из явно запрошенных операций: " + string.Join(", ", plan.ExplicitOperationCodes), operationCode,
                "Операция " + operationCode + " не входит в явно запрошенные пользователем операции.");
        }

        /// <summary>
        /// For an explicit sequence of object types, a type may not run before the types listed
        /// ahead of it have been created.
        /// </summary>
        private static void ValidateExplicitOperationSequenceOrder(AIExecutionPlan plan, string objectType)
        {
            // The order is enforced only for sequences of two or more types. A type that is not in
            // the list, or that comes first in it, passes.
            if (plan == null || plan.ExplicitObjectTypeOrder == null || plan.ExplicitObjectTypeOrder.Count < 2 || string.IsNullOrWhiteSpace(objectType)) return;
            int index = plan.ExplicitObjectTypeOrder.FindIndex(type => string.Equals(type, objectType, StringComparison.OrdinalIgnoreCase));
            if (index <= 0) return;
            var completed = plan.CompletedExplicitObjectTypes ?? new List<string>();
            // Example: with the order [UserDictionary, Workbook, Worksheet] and only
            // UserDictionary completed, Worksheet is at index 2, the first uncompleted type before
            // it is Workbook, and the check throws naming Workbook.
            string missing = plan.ExplicitObjectTypeOrder.Take(index).FirstOrDefault(type => !completed.Contains(type, StringComparer.OrdinalIgnoreCase));
            if (missing != null)
                throw new AIModelOperationValidationException("operation_code", "порядок типов: " + string.Join(" -> ", plan.ExplicitObjectTypeOrder), objectType,
                    "Объект типа " + objectType + " нельзя создавать раньше объекта типа " + missing + ".");
        }

        private string ResolveCanonicalScopeOperationObjectType(string operationCode, AIRoleGroup interfaceRole)
        {
            // The administration role selects its own catalog. The first descriptor whose code
            // matches without regard to case is used. A null catalog or no match gives null.
            AISemanticOperationCatalog catalog = operationHost.GetSemanticOperationCatalog(interfaceRole == AIRoleGroup.Administration);
            AISemanticOperationDescriptor operation = (catalog == null ? null : catalog.Operations ?? new List<AISemanticOperationDescriptor>())?
                .FirstOrDefault(item => item != null && string.Equals(item.OperationCode, operationCode, StringComparison.OrdinalIgnoreCase));
            return operation == null ? null : AIScopeObjectTypeCatalog.GetCanonicalOperationObjectType(operation);
        }

        /// <summary>
        /// When the plan asks for every column of the source table, values may be added only after
        /// the dictionary has an attribute for each column.
        /// </summary>
        private void ValidateDictionaryTableColumnCoverageBeforeValues(AIExecutionPlan plan, string operationCode, MShOperationTarget target, JObject model)
        {
            // Only operations whose code contains "Value" and that have a target id are checked,
            // and only when the plan requires column coverage and lists source columns.
            if (plan == null || !plan.RequiresDictionaryTableColumnCoverage || plan.SourceTableColumns == null || plan.SourceTableColumns.Count == 0) return;
            if ((operationCode ?? string.Empty).IndexOf("Value", StringComparison.OrdinalIgnoreCase) < 0 || target == null || string.IsNullOrWhiteSpace(target.ObjectId)) return;
            MShGnObjectInfo info = operationHost.GetObject(target.ObjectId, false, false, false, true, 1, true);
            // The dictionary section is serialized to compact JSON. A column counts as covered
            // when its text appears anywhere in that text, ignoring case.
            string dictionaryText = info == null || info.Dictionary == null ? string.Empty : info.Dictionary.ToString(Formatting.None);
            // Blank columns and the column at SourceCodeColumnIndex are skipped. Example: with
            // columns [Code, Name, Price], index 0 and a dictionary mentioning only Name, Price is
            // reported as missing.
            var missing = plan.SourceTableColumns
                .Where((column, index) => index != plan.SourceCodeColumnIndex && !string.IsNullOrWhiteSpace(column) && dictionaryText.IndexOf(column, StringComparison.OrdinalIgnoreCase) < 0)
                .ToList();
            if (missing.Count > 0)
                throw new AIModelOperationValidationException("operation_code", "атрибуты для всех колонок таблицы", operationCode,
                    "Перед добавлением значений создай атрибуты справочника для колонок: " + string.Join(", ", missing) + ".");
        }

        /// <summary>
        /// Entity types the current stage may change: the stage's subcontracts of the approved scope
        /// plan. Enforced only when the plan has subcontracts for the stage.
        /// </summary>
        private List<string> ResolveApprovedStageOperationEntityTypes(AIExecutionPlan plan, AIExecutionStageState stage, out bool enforceScopeSubcontracts)
        {
            // Enforcement starts false and is turned on by any subcontract of the current stage,
            // even one that adds no types. The caller still passes an empty list through.
            enforceScopeSubcontracts = false;
            var types = new List<string>();
            JArray subcontracts = plan == null || plan.ScopeExecutionPlan == null ? null : plan.ScopeExecutionPlan["subcontracts"] as JArray;
            if (subcontracts == null || stage == null) return types;
            // Each matching subcontract adds its allowed_operation_entity_types and then its
            // entity_type. A type already in the list is skipped without regard to case.
            foreach (JObject subcontract in subcontracts.OfType<JObject>().Where(item => string.Equals(item.Value<string>("stage_id"), stage.StageId, StringComparison.OrdinalIgnoreCase)))
            {
                enforceScopeSubcontracts = true;
                foreach (JToken type in (subcontract["allowed_operation_entity_types"] as JArray ?? new JArray()))
                    if (!types.Contains(Convert.ToString(type), StringComparer.OrdinalIgnoreCase)) types.Add(Convert.ToString(type));
                string entityType = subcontract.Value<string>("entity_type");
                if (!string.IsNullOrWhiteSpace(entityType) && !types.Contains(entityType, StringComparer.OrdinalIgnoreCase)) types.Add(entityType);
            }
            return types;
        }

        /// <summary>
        /// Types match ignoring case; a hierarchy or alias counts as its dictionary and a worksheet
        /// or workbook "WithDic" as its plain form.
        /// </summary>
        private static bool AreArchitectureTypesCompatible(string architectureType, string operationObjectType)
        {
            // The canonical form is trimmed and has "WithDic" removed, so WorksheetWithDic matches
            // Worksheet.
            Func<string, string> canonical = value => (value ?? string.Empty).Trim().Replace("WithDic", string.Empty);
            string left = canonical(architectureType), right = canonical(operationObjectType);
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return true;
            // The dictionary rule works only one way: an architecture type ending in Dictionary
            // covers any type ending in Hierarchy or DictionaryAlias, and DicAttribute. Example:
            // UserDictionary covers SystemHierarchy, but a Hierarchy architecture type does not
            // cover a dictionary.
            return left.EndsWith("Dictionary", StringComparison.OrdinalIgnoreCase)
                && (right.EndsWith("Hierarchy", StringComparison.OrdinalIgnoreCase) || right.EndsWith("DictionaryAlias", StringComparison.OrdinalIgnoreCase) || right.Equals("DicAttribute", StringComparison.OrdinalIgnoreCase));
        }

        #endregion
    }
}
