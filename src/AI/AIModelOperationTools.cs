/*
 * Prepares the context for one group of a shared execution manifest and trims model-supplied
 * arguments against JSON schemas. BuildCommonExecutionGroupContext validates the manifest and
 * finds the group. It then fills missing target object ids from the host's compact model tree and
 * runs the group's model reads through GetObjectFromTool. Next it builds schema groups, so targets
 * with the same allowed operation set share one schema group. Everything is returned as one
 * JObject, and no objects are created or written. The recursive and top-level pruning helpers
 * remove unknown properties in place and report each removed path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using NLog;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        public const string RuntimeValidationRevision = "2026-09-04.light-router-compact-direct-optional-action.v26";

        private readonly IAIModelOperationHost operationHost;
        private readonly IAIModelContextProvider contextProvider;
        private const int ValidationCandidateInlineLimit = 20;
        private string activePlanId;

        /// <summary>
        /// Walks a value alongside its schema and removes properties in place. For an array, each
        /// element is checked against "items", with the path extended as "[i]". For an object, a
        /// property found in "properties" is checked recursively. Any other property is removed and
        /// reported only when additionalProperties is literal false. If additionalProperties is a
        /// schema object, the property is checked against it instead. Example: path "arguments",
        /// properties {a}, additionalProperties false, value {"a":1,"b":2} leaves {"a":1} and adds
        /// "arguments.b". Scalars and shapes the schema does not describe are left as they are.
        /// </summary>
        private static void RemoveUnusedArgumentsBySchema(JToken value, JObject schema, string path, IList<string> ignoredArguments)
        {
            if (value == null || schema == null) return;
            var array = value as JArray;
            if (array != null)
            {
                var itemSchema = schema["items"] as JObject;
                if (itemSchema == null) return;
                for (int i = 0; i < array.Count; i++)
                    RemoveUnusedArgumentsBySchema(array[i], itemSchema, path + "[" + i + "]", ignoredArguments);
                return;
            }
            var obj = value as JObject;
            if (obj == null) return;
            var properties = schema["properties"] as JObject;
            var additionalProperties = schema["additionalProperties"];
            // The property list is copied first, so prop.Remove() below does not change the
            // sequence being enumerated.
            foreach (var prop in obj.Properties().ToList())
            {
                // Schema property names are matched case-insensitively, so an argument "Name" is
                // governed by a schema property "name".
                var childSchema = properties == null ? null : properties.GetValue(prop.Name, StringComparison.OrdinalIgnoreCase) as JObject;
                if (childSchema != null)
                {
                    RemoveUnusedArgumentsBySchema(prop.Value, childSchema, path + "." + prop.Name, ignoredArguments);
                    continue;
                }

                // A missing additionalProperties or a value of true keeps the unknown property
                // untouched and does not recurse into it.
                bool forbidsAdditional = additionalProperties != null && additionalProperties.Type == JTokenType.Boolean && !additionalProperties.Value<bool>();
                if (forbidsAdditional)
                {
                    if (ignoredArguments != null) ignoredArguments.Add(path + "." + prop.Name);
                    prop.Remove();
                }
                else if (additionalProperties is JObject additionalSchema)
                {
                    RemoveUnusedArgumentsBySchema(prop.Value, additionalSchema, path + "." + prop.Name, ignoredArguments);
                }
            }
        }
        /// <summary>
        /// Top-level variant that removes every argument whose name is not in schema.properties,
        /// whatever additionalProperties says. It does not recurse and records each removal as
        /// "arguments.&lt;name&gt;". If the schema has no "properties" object, nothing is removed.
        /// </summary>
        private static void RemoveUnusedTopLevelOperationArguments(JObject arguments, JObject schema, IList<string> ignoredArguments)
        {
            if (arguments == null || schema == null) return;
            var properties = schema["properties"] as JObject;
            if (properties == null) return;
            foreach (var prop in arguments.Properties().ToList())
            {
                if (properties.GetValue(prop.Name, StringComparison.OrdinalIgnoreCase) != null) continue;
                if (ignoredArguments != null) ignoredArguments.Add("arguments." + prop.Name);
                prop.Remove();
            }
        }
        private readonly object planSync = new object();
        /// <summary>
        /// These maps, like the ones below, use ordinal case-sensitive keys, so ids that differ
        /// only by letter case are stored as separate entries.
        /// </summary>
        private readonly Dictionary<string, AIExecutionPlan> plans = new Dictionary<string, AIExecutionPlan>(StringComparer.Ordinal);
        private readonly Dictionary<string, Dictionary<string, AIPreparedModelOperation>> workflowSteps = new Dictionary<string, Dictionary<string, AIPreparedModelOperation>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<AIPreparedModelOperation>> requestOperations = new Dictionary<string, List<AIPreparedModelOperation>>(StringComparer.Ordinal);
        private readonly Dictionary<string, AIOperationInputTicket> operationInputTickets = new Dictionary<string, AIOperationInputTicket>(StringComparer.Ordinal);
        private readonly Dictionary<string, AIValidationCandidateQuery> validationIssueQueries = new Dictionary<string, AIValidationCandidateQuery>(StringComparer.Ordinal);
        /// <summary>
        /// The per-stage maps pair a stored signature string with an integer counter under the same
        /// stage key.
        /// </summary>
        private readonly Dictionary<string, string> lastTechnicalFailureSignatureByStage = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> repeatedTechnicalFailureCountByStage = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> lastFormalValidationSignatureByStage = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> repeatedFormalValidationCountByStage = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<string>> pendingDesignNormalizationNoticesByStage = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private readonly HashSet<string> uiRefreshedOperationIds = new HashSet<string>(StringComparer.Ordinal);

        public AIModelOperationTools(IAIModelOperationHost operationHost, IAIModelContextProvider contextProvider)
        {
            // The host is mandatory. A missing context provider is replaced by a stub, so
            // contextProvider is never null after construction.
            this.operationHost = operationHost ?? throw new ArgumentNullException(nameof(operationHost));
            this.contextProvider = contextProvider ?? new AIModelContextProviderStub();
        }


/// <summary>
/// Готовит контекст группы общего execution manifest.
/// Метод не вызывает создание объектов и не записывает значения: он только проверяет группу,
/// выполняет model-read операции группы и собирает schema_group для её target-ов.
/// </summary>
public JObject BuildCommonExecutionGroupContext(
    AIExecutionManifest manifest,
    string groupId,
    string userPrompt,
    JObject previousGroupResults,
    JArray createdObjectsCompact,
    string userRole)
{
    // An invalid manifest stops the build before any group lookup, read or schema work, and its
    // validation issues are returned as they are.
    var manifestValidation = AICommonExecutionRuntime.ValidateManifest(manifest);
    if (!manifestValidation.Success)
        return new JObject
        {
            ["success"] = false,
            ["error_code"] = "execution_manifest_invalid",
            ["issues"] = JArray.FromObject(manifestValidation.Issues)
        };
    // The group id is compared case-insensitively, and the first matching non-null group wins. A
    // null Groups list behaves as empty.
    var group = (manifest.Groups ?? new List<AIExecutionGroupManifest>()).FirstOrDefault(item => item != null
        && string.Equals(item.GroupId, groupId, StringComparison.OrdinalIgnoreCase));
    if (group == null)
        return new JObject
        {
            ["success"] = false,
            ["error_code"] = "execution_group_not_found",
            ["error"] = "Execution manifest не содержит группу '" + groupId + "'."
        };

    // Mutates the group's targets by filling ObjectId, so it must run before the reads, the schema
    // building and the JObject.FromObject call below. Otherwise groupNode would not carry the
    // resolved ids.
    ResolveCommonExecutionTargetIdentities(group);
    var commonModelFacts = ExecuteCommonExecutionGroupedReads(group, userRole);
    var commonOperationSchemaGroups = BuildCommonExecutionSchemaGroups(group, userRole);
    var groupNode = JObject.FromObject(group);
    var targetNodes = groupNode["targets"] as JArray ?? new JArray();
    // Serialized target nodes are paired with group.Targets by position. Each matched node gets
    // identity_mode and gn_type from the catalog, or null when the kind is unknown or has no
    // GnType.
    for (int i = 0; i < targetNodes.Count; i++)
    {
        var node = targetNodes[i] as JObject;
        // The bounds check guards against a node list longer than the Targets list (or a null
        // Targets list); such extra nodes are skipped.
        var target = i < (group.Targets ?? new List<AIExecutionTargetManifestItem>()).Count ? group.Targets[i] : null;
        if (node == null || target == null) continue;
        var definition = AIExecutionTargetCatalog.Get(target.TargetKind);
        node["identity_mode"] = definition == null ? JValue.CreateNull() : new JValue(definition.IdentityMode);
        node["gn_type"] = definition != null && definition.GnType.HasValue ? new JValue(definition.GnType.Value) : JValue.CreateNull();
    }
    // The deep clone keeps the caller's object intact while created_objects_compact is stripped
    // from each object-valued group result. That list is passed once at top level instead.
    var previous = previousGroupResults == null ? new JObject() : (JObject)previousGroupResults.DeepClone();
    foreach (var value in previous.Properties().Select(property => property.Value as JObject).Where(value => value != null))
        value.Remove("created_objects_compact");
    // The overall flag is true only when both the model reads and the schema groups report
    // success. Failed parts are still included in full so the caller can inspect them.
    bool success = ReadInternalBooleanStrict(commonModelFacts.GetValue("success", StringComparison.OrdinalIgnoreCase), "group.model_facts.success", false)
        && ReadInternalBooleanStrict(commonOperationSchemaGroups.GetValue("success", StringComparison.OrdinalIgnoreCase), "group.operation_schemas.success", false);
    return new JObject
    {
        ["success"] = success,
        ["source"] = manifest.Source == null ? JValue.CreateNull() : new JValue(manifest.Source),
        ["user_prompt"] = userPrompt == null ? JValue.CreateNull() : new JValue(userPrompt),
        ["group"] = groupNode,
        ["project_refs"] = manifest.ProjectRefs == null ? new JArray() : JArray.FromObject(manifest.ProjectRefs),
        ["created_objects_compact"] = createdObjectsCompact == null ? new JArray() : createdObjectsCompact.DeepClone(),
        ["previous_group_results"] = previous,
        ["model_facts"] = commonModelFacts,
        ["operation_schema_groups"] = commonOperationSchemaGroups
    };
}

/// <summary>
/// Fills a missing ObjectId for each target by looking up its formula_ident, then its name, in the
/// model tree. Because requireMatch is false, no match and ambiguous matches simply leave ObjectId
/// empty. Targets that already have an id, unknown kinds and the two VersionParameter kinds are
/// skipped.
/// </summary>
private void ResolveCommonExecutionTargetIdentities(AIExecutionGroupManifest group)
{
    if (group == null) return;
    foreach (var target in group.Targets ?? new List<AIExecutionTargetManifestItem>())
    {
        if (target == null || !string.IsNullOrWhiteSpace(target.ObjectId)) continue;
        var definition = AIExecutionTargetCatalog.Get(target.TargetKind);
        // Since && binds tighter than ||, this reads as (Structure kind) or (DevelopmentValues
        // kind). The second test is null-safe because a null definition yields a null kind.
        bool dedicatedStructureKind = definition != null && string.Equals(definition.TargetKind, "VersionParameter.Structure", StringComparison.OrdinalIgnoreCase) || string.Equals(definition != null ? definition.TargetKind : null, "VersionParameter.DevelopmentValues", StringComparison.OrdinalIgnoreCase);
        if (definition == null || dedicatedStructureKind) continue;
        string unusedText, unusedStatus;
        // The objectId argument is null here, so resolution always goes through the snapshot
        // lookup. The out values are discarded.
        string resolved = ResolveExistingGnObjectIdentity(null, target.FormulaIdent, target.Name, out unusedText, out unusedStatus, false);
        if (!string.IsNullOrWhiteSpace(resolved)) target.ObjectId = resolved;
    }
}

/// <summary>
/// Resolves an object id in a fixed order. A non-blank objectId is trimmed and returned without
/// checking that it exists. Otherwise formula_ident, and only when that is blank, name, must match
/// exactly one live object case-insensitively. Example: two live objects named "Revenue" return
/// null with an ambiguity error naming the count 2. When formula_ident is given but matches
/// nothing, name is never tried. More than one match always sets error, while zero matches sets
/// error only when requireMatch is true.
/// </summary>
private string ResolveExistingGnObjectIdentity(string objectId, string formulaIdent, string name, out string matchedBy, out string error, bool requireMatch)
{
    matchedBy = null;
    error = null;
    if (!string.IsNullOrWhiteSpace(objectId))
    {
        matchedBy = "object_id";
        return objectId.Trim();
    }
    AICompactModelTreeSnapshot snapshot;
    // The snapshot is fetched on every call. A host exception becomes an error message and a null
    // result instead of propagating.
    try { snapshot = operationHost.GetCompactModelTreeSnapshot(); }
    catch (Exception readError)
    {
        error = "Не удалось получить compact model identity index: " + AIExceptionFormatter.GetDetailedMessage(readError);
        return null;
    }
    var objects = (snapshot != null ? snapshot.Objects : null) ?? new List<AICompactModelTreeObject>();
    // Deleted objects and entries without an id are excluded before matching, so a deleted
    // duplicate does not make a lookup ambiguous.
    var live = objects.Where(item => item != null && !item.IsDeleted && !string.IsNullOrWhiteSpace(item.ObjectId)).ToList();
    if (!string.IsNullOrWhiteSpace(formulaIdent))
    {
        string expected = formulaIdent.Trim();
        var candidates = live.Where(item => string.Equals(item.FormulaIdent, expected, StringComparison.OrdinalIgnoreCase)).ToList();
        if (candidates.Count == 1) { matchedBy = "formula_ident"; return candidates[0].ObjectId; }
        if (candidates.Count > 1) error = "formula_ident='" + expected + "' неоднозначен: найдено " + candidates.Count + " объектов."; else if (requireMatch) error = "Объект с formula_ident='" + expected + "' не найден.";
        return null;
    }
    if (!string.IsNullOrWhiteSpace(name))
    {
        string expected = name.Trim();
        var candidates = live.Where(item => string.Equals(item.Name, expected, StringComparison.OrdinalIgnoreCase)).ToList();
        if (candidates.Count == 1) { matchedBy = "name"; return candidates[0].ObjectId; }
        if (candidates.Count > 1) error = "name='" + expected + "' неоднозначно: найдено " + candidates.Count + " объектов."; else if (requireMatch) error = "Объект с name='" + expected + "' не найден.";
        return null;
    }
    if (requireMatch) error = "Не задана identity: требуется object_id, либо formula_ident, либо name.";
    return null;
}

/// <summary>
/// Выполняет model-read операции текущей группы до построения schema_group.
/// </summary>
public JObject ExecuteCommonExecutionGroupedReads(AIExecutionGroupManifest group, string userRole)
{
    if (group == null) return new JObject { ["success"] = false, ["error_code"] = "execution_group_missing" };
    // Indexes reported below refer to positions in this deduplicated list, not in
    // group.ModelReads.
    var reads = AICommonExecutionRuntime.DeduplicateReads(group.ModelReads);
    var results = new JArray();
    bool success = true;
    for (int index = 0; index < reads.Count; index++)
    {
        var spec = reads[index];
        string resolvedBy;
        string resolutionError;
        // requireMatch is true, so every unresolved read carries an explanatory error message.
        string resolvedObjectId = ResolveExistingGnObjectIdentity(
            spec.ObjectId,
            spec.FormulaIdent,
            spec.Name,
            out resolvedBy,
            out resolutionError,
            true);
        // An unresolved identity marks the whole group as failed, but the loop continues so the
        // remaining reads still run and are reported.
        if (string.IsNullOrWhiteSpace(resolvedObjectId))
        {
            success = false;
            results.Add(new JObject
            {
                ["index"] = index,
                ["object_id"] = JValue.CreateNull(),
                ["formula_ident"] = string.IsNullOrWhiteSpace(spec.FormulaIdent) ? JValue.CreateNull() : new JValue(spec.FormulaIdent),
                ["name"] = string.IsNullOrWhiteSpace(spec.Name) ? JValue.CreateNull() : new JValue(spec.Name),
                ["success"] = false,
                ["error_code"] = "model_read_identity_not_resolved",
                ["error"] = resolutionError ?? "Не удалось разрешить identity model_read."
            });
            continue;
        }
        // Sections default to an empty array. Optional paging and filter arguments are added only
        // when set, so absent values are not sent as nulls.
        var readArgs = new JObject { ["object_id"] = resolvedObjectId, ["sections"] = new JArray(spec.Sections ?? new List<string>()) };
        if (!string.IsNullOrWhiteSpace(spec.Query)) readArgs["query"] = spec.Query;
        if (spec.Offset.HasValue) readArgs["offset"] = spec.Offset.Value;
        if (spec.Limit.HasValue) readArgs["limit"] = spec.Limit.Value;
        if (spec.IncludeDeleted.HasValue) readArgs["include_deleted"] = spec.IncludeDeleted.Value;
        if (spec.ChildrenLimit.HasValue) readArgs["children_limit"] = spec.ChildrenLimit.Value;
        JObject readResult;
        // Validation and technical exceptions are turned into response objects, so one failing
        // read is recorded and does not abort the loop.
        try
        {
            object readObject = GetObjectFromTool(readArgs, userRole);
            // A non-JObject result is serialized, and a null result is replaced by a failure
            // object. Either way readResult always has a "success" field to read.
            readResult = readObject as JObject ?? JObject.FromObject(readObject ?? new { success = false, error = "empty model_get_object result" });
        }
        catch (AIModelOperationValidationException validationError)
        {
            readResult = JObject.FromObject(BuildValidationErrorResponse(validationError, "model_get_object", readArgs, userRole));
        }
        catch (Exception technicalError)
        {
            readResult = JObject.FromObject(BuildTechnicalFailureResponse(technicalError, "model_get_object", readArgs));
        }
        bool readSuccess = ReadInternalBooleanStrict(readResult.GetValue("success", StringComparison.OrdinalIgnoreCase), "model_reads.item.success", false);
        success = success && readSuccess;
        results.Add(new JObject
        {
            ["index"] = index,
            ["object_id"] = resolvedObjectId,
            ["resolved_by"] = resolvedBy == null ? JValue.CreateNull() : new JValue(resolvedBy),
            ["formula_ident"] = string.IsNullOrWhiteSpace(spec.FormulaIdent) ? JValue.CreateNull() : new JValue(spec.FormulaIdent),
            ["name"] = string.IsNullOrWhiteSpace(spec.Name) ? JValue.CreateNull() : new JValue(spec.Name),
            ["requested_sections"] = new JArray(spec.Sections ?? new List<string>()),
            ["success"] = readSuccess,
            ["result"] = readResult
        });
    }
    // "requested" counts the deduplicated reads, which can be fewer than the reads listed in the
    // manifest.
    return new JObject
    {
        ["success"] = success,
        ["group_id"] = group.GroupId,
        ["requested"] = reads.Count,
        ["results"] = results
    };
}

/// <summary>
/// Генерирует effective schemas текущей группы по target_kind/target_kind_action.
/// Одинаковый набор операций выносится в одну schema_group, общую для нескольких target-ов.
/// </summary>
public JObject BuildCommonExecutionSchemaGroups(AIExecutionGroupManifest group, string userRole)
{
    // Every problem in this method adds an issue and skips the target, so one bad target does not
    // stop schema groups from being built for the rest.
    if (group == null) return new JObject { ["success"] = false, ["error_code"] = "execution_group_missing" };
    var validation = new AICommonExecutionValidationResult();
    var schemaGroups = new Dictionary<string, AIExecutionOperationSchemaGroup>(StringComparer.OrdinalIgnoreCase);
    // Schema group ids are numbered in the order their operation sets are first seen, starting at
    // schema_group_1.
    int groupCounter = 1;
    foreach (var target in group.Targets ?? new List<AIExecutionTargetManifestItem>())
    {
        if (target == null) continue;
        var definition = AIExecutionTargetCatalog.Get(target.TargetKind);
        if (definition == null)
        {
            AICommonExecutionRuntime.AddIssue(validation, "unknown_target_kind", "targets." + target.TargetId,
                "Неизвестный target_kind '" + target.TargetKind + "'.",
                new JArray(AIExecutionTargetCatalog.GetAll().Select(item => item.TargetKind)));
            continue;
        }
        string actionResolution;
        var allowedCodes = GetCommonExecutionAllowedOperationCodes(target, userRole, out actionResolution);
        if (allowedCodes.Count == 0)
        {
            AICommonExecutionRuntime.AddIssue(validation, "no_operations_for_target_kind_action", "targets." + target.TargetId + ".target_kind_action",
                "Для target_kind '" + target.TargetKind + "' target_kind_action='" + target.TargetKindAction + "' не оставил ни одной допустимой native operation после deterministic action filtering.",
                new JArray(definition.OperationCodes ?? new List<string>()));
            continue;
        }
        var items = new List<AIExecutionOperationSchemaItem>();
        foreach (var code in allowedCodes)
        {
            // Codes were already filtered by descriptor availability, but a descriptor missing at
            // this point is still skipped, not reported.
            var descriptor = operationHost.GetOperation(code, null, userRole);
            if (descriptor == null) continue;
            // The operation's base schema is first turned into its effective form, then adapted
            // for this particular target.
            var rawSchema = BuildEffectiveOperationSchema(code, descriptor.JsonSchema);
            rawSchema = BuildCommonExecutionAiSchema(code, rawSchema, target);
            items.Add(new AIExecutionOperationSchemaItem { OperationCode = code, DisplayName = descriptor.DisplayName ?? code, JsonSchema = rawSchema });
        }
        if (items.Count == 0)
        {
            AICommonExecutionRuntime.AddIssue(validation, "no_available_operations", "targets." + target.TargetId,
                "Для target_kind '" + target.TargetKind + "' в текущей роли нет зарегистрированных допустимых операций.",
                new JArray(definition.OperationCodes ?? new List<string>()));
            continue;
        }
        bool builtInMeasuresDisplay = IsBuiltInMeasuresDisplayTarget(target);
        // The key is the sorted, case-insensitive set of operation codes. Example: targets with
        // codes [b,a] and [A,B] both get key "a|b" and share one group. Built-in measures display
        // targets get a prefix, so they never share a group with ordinary targets that have the
        // same codes.
        string sharedKey = (builtInMeasuresDisplay ? "runtime_measures|" : string.Empty) + string.Join("|", items.Select(item => item.OperationCode).OrderBy(code => code, StringComparer.OrdinalIgnoreCase));
        AIExecutionOperationSchemaGroup schemaGroup;
        if (!schemaGroups.TryGetValue(sharedKey, out schemaGroup))
        {
            schemaGroup = new AIExecutionOperationSchemaGroup
            {
                SchemaGroupId = "schema_group_" + groupCounter,
                Operations = items.OrderBy(item => item.OperationCode, StringComparer.OrdinalIgnoreCase).ToList(),
                AutoSelectedOperationCode = items.Count == 1 ? items[0].OperationCode : null
            };
            groupCounter++;
            schemaGroups[sharedKey] = schemaGroup;
        }
        // Target kinds and target ids are added once each, compared case-insensitively, so
        // repeated targets do not duplicate entries.
        if (!schemaGroup.TargetKinds.Contains(target.TargetKind, StringComparer.OrdinalIgnoreCase))
            schemaGroup.TargetKinds.Add(target.TargetKind);
        if (!schemaGroup.AppliesToTargets.Contains(target.TargetId, StringComparer.OrdinalIgnoreCase))
            schemaGroup.AppliesToTargets.Add(target.TargetId);
    }
    return new JObject
    {
        ["success"] = validation.Success,
        ["group_id"] = group.GroupId,
        ["issues"] = JArray.FromObject(validation.Issues),
        ["schema_groups"] = JArray.FromObject(schemaGroups.Values.OrderBy(item => item.SchemaGroupId).ToList())
    };
}

/// <summary>
/// Returns the distinct operation codes allowed for the target's kind and action under the role.
/// Blank codes and codes with no host descriptor are dropped, and later case-insensitive duplicates
/// are removed. The resolution value is "unknown_target_kind" or "invalid_target_kind_action" when
/// an empty list is caused by those cases. Otherwise it stays "target_kind_action".
/// </summary>
private List<string> GetCommonExecutionAllowedOperationCodes(AIExecutionTargetManifestItem target, string userRole, out string resolution)
{
    resolution = "target_kind_action";
    if (target == null) return new List<string>();
    var definition = AIExecutionTargetCatalog.Get(target.TargetKind);
    if (definition == null)
    {
        resolution = "unknown_target_kind";
        return new List<string>();
    }
    // The action is normalized before lookup, so " Create " and "create" select the same action.
    string action = NormalizeCommonTargetKindAction(target.TargetKindAction);
    var kindAction = definition.GetTargetKindAction(action);
    if (kindAction == null)
    {
        resolution = "invalid_target_kind_action";
        return new List<string>();
    }
    var result = new List<string>();
    foreach (var code in kindAction.OperationCodes ?? new List<string>())
    {
        if (string.IsNullOrWhiteSpace(code)) continue;
        var descriptor = operationHost.GetOperation(code, null, userRole);
        if (descriptor != null) result.Add(code);
    }
    return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}

/// <summary>
/// Trims and lower-cases with the invariant culture, mapping null, empty or whitespace-only input
/// to null.
/// </summary>
private static string NormalizeCommonTargetKindAction(string action)
{
    string normalized = (action ?? string.Empty).Trim().ToLowerInvariant();
    return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
}
    }
}
