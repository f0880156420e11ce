/*
 * Builds the JSON projections that the conversation service hands to the model for execution
 * routing, and checks the routing decision the model returns. The catalog projection and role
 * lookup describe the design target kinds. The material projection returns a first window of each
 * attached material. The existing-objects projection gathers model objects from operationTools
 * into one flat list, with a status for each data source.
 * ValidateDevelopmentExecutionRouteDecision passes that projection to
 * ValidateDirectExecutionManifest, which checks manifest ids against its "gn" rows, so the
 * projection must be built before validation. Every problem is returned as a string, and an empty
 * list means none were found.
 */
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        /// <summary>
        /// Projects each design-core target definition into a JObject, sorted by target kind
        /// case-insensitively so the array order is stable between calls. Values that are unset
        /// become JSON null rather than being left out, and missing parent lists become empty
        /// arrays. target_kind_actions becomes an object keyed by action name, skipping null or
        /// blank actions. A repeated action name would make the JObject constructor throw, because
        /// Newtonsoft rejects duplicate property names.
        /// </summary>
        private static JArray BuildDesignStructureCoreObjectCatalogProjection(AIExecutionObjectTypeCatalog legacyCatalog)
        {
            var targets = AIExecutionTargetCatalog.GetForDesignCoreProject();
            return new JArray(
                targets
                    .OrderBy(item => item.TargetKind, StringComparer.OrdinalIgnoreCase)
                    .Select(item => new JObject
                    {
                        ["target_kind"] = item.TargetKind,
                        ["description"] = item.Description,
                        ["identity_mode"] = item.IdentityMode,
                        ["parent_required"] = item.ParentRequired.HasValue ? new JValue(item.ParentRequired.Value) : JValue.CreateNull(),
                        ["allowed_parent_target_kinds"] = new JArray(item.AllowedParentTargetKinds ?? new List<string>()),
                        ["allowed_parent_gn_types"] = new JArray(item.AllowedParentGnTypes ?? new List<int>()),
                        ["parent_rule"] = string.IsNullOrWhiteSpace(item.ParentRule) ? JValue.CreateNull() : new JValue(item.ParentRule),
                        ["target_kind_actions"] = new JObject(
                            (item.TargetKindActions ?? new List<AIExecutionTargetKindActionDefinition>())
                                .Where(action => action != null && !string.IsNullOrWhiteSpace(action.Action))
                                .Select(action => new JProperty(action.Action, action.Description ?? string.Empty))),
                        ["reference_only"] = AIExecutionTargetCatalog.IsDesignReferenceOnlyTargetKind(item.TargetKind),
                        ["design_role"] = GetDesignCoreTargetRole(item.TargetKind)
                    }));
        }

        /// <summary>
        /// Checks run in order against case-insensitive names, and the first match wins. Any kind
        /// not listed, null included, falls through to the generic description. SystemDictionary is
        /// matched without the ".Object" suffix that the other entity kinds carry.
        /// </summary>
        private static string GetDesignCoreTargetRole(string targetKind)
        {
            if (string.Equals(targetKind, "SystemDictionary", StringComparison.OrdinalIgnoreCase))
                return "Reference-only existing SystemDictionary for DESIGN reuse; it is never emitted as an execution object target. Accessible components such as SystemDictionary.SavedSelection are materialized separately.";
            if (new[] { "UserDictionary.Object", "UserDictionaryAlias.Object" }.Contains(targetKind, StringComparer.OrdinalIgnoreCase))
                return "Dictionary semantic entity; owns hierarchy requirements and the union index of consumer selections.";
            if (new[] { "Workbook.Object", "WorkbookWithDic.Object" }.Contains(targetKind, StringComparer.OrdinalIgnoreCase))
                return "Workbook semantic entity; WorkbookWithDic carries its own selections and contains Worksheets.";
            if (new[] { "Worksheet.Object", "WorksheetWithDic.Object" }.Contains(targetKind, StringComparer.OrdinalIgnoreCase))
                return "Worksheet semantic entity; WorksheetWithDic carries its own selections.";
            if (string.Equals(targetKind, "Area.Object", StringComparison.OrdinalIgnoreCase))
                return "Сам самостоятельный объект Area: identity/description/structural placement. Dictionaries, measures, formulas, displayed fields, filters и formatting являются отдельными target_kind и не входят в Area.Object.";
            if (string.Equals(targetKind, "Area.DictionaryStructure", StringComparison.OrdinalIgnoreCase))
                return "Dictionary use inside one Area; selections[] is mandatory even when empty.";
            if (string.Equals(targetKind, "Area.Measures", StringComparison.OrdinalIgnoreCase))
                return "Area Measure with calculation kind, data requirement and explicit aggregation semantics.";
            if (string.Equals(targetKind, "Area.Formulas", StringComparison.OrdinalIgnoreCase))
                return "Semantic Formula with target/operands/scope/selections; no native Formula AST.";
            return "Canonical typed DESIGN entity from the shared TargetCatalog.";
        }

        /// <summary>
        /// A null history entry or null material list gives an empty array. Null materials are
        /// skipped before the counter advances, so the second non-null material without a file name
        /// becomes "material_2" whatever its position in the list.
        /// </summary>
        private JArray BuildExecutionRoutingMaterialProjection(AIPanelHistoryEntry entry)
        {
            var result = new JArray();
            if (entry?.AttachedMaterials == null)
                return result;

            var index = 0;
            foreach (var material in entry.AttachedMaterials.Where(item => item != null))
            {
                index++;
                // A blank file name gives a synthetic ref and source_kind "user_text". A named
                // material keeps its trimmed name as both material_ref and file_name.
                var materialRef = string.IsNullOrWhiteSpace(material.FileName)
                    ? "material_" + index.ToString()
                    : material.FileName.Trim();
                var content = material.Content ?? string.Empty;
                // With token minimization on, only the first 12000 characters are sent. For
                // example, 30000 characters give returned_characters 12000, has_more true and
                // next_offset 12000, and the rest is fetched through context_get_material_chunk.
                // With it off, the whole text is sent, has_more is false and next_offset is null.
                var windowLength = client.TokenMinimizationEnabled ? Math.Min(12000, content.Length) : content.Length;
                var initialContent = windowLength > 0 ? content.Substring(0, windowLength) : string.Empty;
                var hasMore = windowLength < content.Length;
                result.Add(new JObject
                {
                    ["material_ref"] = materialRef,
                    ["file_name"] = materialRef,
                    ["source_kind"] = string.IsNullOrWhiteSpace(material.FileName) ? "user_text" : "file",
                    ["is_text_loaded"] = material.IsTextLoaded,
                    ["content"] = initialContent,
                    ["offset"] = 0,
                    ["returned_characters"] = windowLength,
                    ["total_characters"] = content.Length,
                    ["has_more"] = hasMore,
                    ["next_offset"] = hasMore ? new JValue((long)windowLength) : JValue.CreateNull(),
                    ["continuation_tool"] = "context_get_material_chunk"
                });
            }

            return result;
        }

        private JObject BuildDirectCompactExistingObjects(AIRoleGroup role)
        {
            var objects = new JArray();
            var status = new JObject();
            // The compact tree snapshot for this role is the source of every "gn" row. Deleted
            // objects and objects without an id are dropped before anything else uses the list.
            var compact = operationTools.GetCompactModelTreeSnapshot(role);
            var rawObjects = compact?.Objects ?? new List<AICompactModelTreeObject>();
            var activeObjects = rawObjects.Where(item => item != null && !item.IsDeleted && !string.IsNullOrWhiteSpace(item.ObjectId)).ToList();
            // The status is "ok" when a snapshot exists and its version is neither "unavailable"
            // nor "not_applicable". Otherwise the status carries that version text, or
            // "unavailable" when there is no snapshot at all.
            var zenvivoGnTypesStatus = compact != null && !string.Equals(compact.Version, "unavailable", StringComparison.OrdinalIgnoreCase) && !string.Equals(compact.Version, "not_applicable", StringComparison.OrdinalIgnoreCase) ? "ok" : compact?.Version ?? "unavailable";
            status["mshgntypes"] = zenvivoGnTypesStatus;
            // Maps each gn type number to the target kind of the first catalog definition that
            // declares it. Grouping first makes the keys unique, so ToDictionary cannot throw when
            // several definitions share a gn type; the first one in GetAll order wins.
            var familiesByNumeric = AIExecutionTargetCatalog.GetAll()
                .Where(definition => definition != null && definition.GnType.HasValue)
                .GroupBy(definition => definition.GnType.Value)
                .ToDictionary(group => group.Key, group => group.First().TargetKind);

            foreach (var item in activeObjects)
            {
                // An unmapped gn type leaves targetKind null, which is written as JSON null.
                familiesByNumeric.TryGetValue(item.GnType, out var targetKind);
                objects.Add(new JObject
                {
                    ["kind"] = "gn",
                    ["code"] = item.ObjectId,
                    ["parent_code"] = string.IsNullOrWhiteSpace(item.ParentId) ? JValue.CreateNull() : new JValue(item.ParentId),
                    ["formula_ident"] = string.IsNullOrWhiteSpace(item.FormulaIdent) ? JValue.CreateNull() : new JValue(item.FormulaIdent),
                    ["short_name"] = string.IsNullOrWhiteSpace(item.Name) ? JValue.CreateNull() : new JValue(item.Name),
                    ["gn_type"] = item.GnType,
                    ["object_type"] = item.ObjectType,
                    ["target_kind"] = string.IsNullOrWhiteSpace(targetKind) ? JValue.CreateNull() : new JValue(targetKind),
                    ["allowed_child_gn_types"] = new JArray(item.AllowedChildGnTypes ?? new List<int>())
                });
            }

            // Only active objects whose gn type is 6 or 8 are asked for saved selections, and they
            // are all fetched in one bulk call keyed by object id.
            var savedSelectionOwnerTypes = new HashSet<int> { 6, 8 };
            var savedSelectionDictionaries = activeObjects.Where(item => savedSelectionOwnerTypes.Contains(item.GnType)).ToList();
            var bulkSavedSelections = operationTools.GetCurrentDictionarySavedSelectionsForDesign(role, savedSelectionDictionaries.Select(item => item.ObjectId));
            var unavailableSavedSelections = 0;
            var unavailableSavedSelectionCodes = new JArray();
            foreach (var dictionary in savedSelectionDictionaries)
            {
                // The lookup by dictionary id ignores case. A missing entry, a value that is not
                // an object, or a status other than "ok" counts the dictionary as unavailable,
                // records its id and skips its selections.
                var dictionaryPayload = bulkSavedSelections == null
                    ? null
                    : bulkSavedSelections.GetValue(dictionary.ObjectId, StringComparison.OrdinalIgnoreCase) as JObject;
                if (dictionaryPayload == null || !string.Equals(dictionaryPayload.Value<string>("status"), "ok", StringComparison.OrdinalIgnoreCase))
                {
                    unavailableSavedSelections++;
                    unavailableSavedSelectionCodes.Add(dictionary.ObjectId);
                    continue;
                }
                // The selection's target kind follows its owner: selections under the
                // SystemDictionary gn type get the system kind, and all others get the user kind.
                var selectionTargetKind = dictionary.GnType == (int)MSHGnTypes.SystemDictionary ? "SystemDictionary.SavedSelection" : "UserDictionary.SavedSelection";
                foreach (var selection in (dictionaryPayload["saved_selections"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var selectionCode = selection.Value<string>("selection_code");
                    // Selections without a code are dropped silently and do not count toward the
                    // unavailable tally.
                    if (string.IsNullOrWhiteSpace(selectionCode)) continue;
                    objects.Add(new JObject
                    {
                        ["kind"] = "saved_selection",
                        ["code"] = selectionCode,
                        ["parent_code"] = dictionary.ObjectId,
                        ["formula_ident"] = string.IsNullOrWhiteSpace(selection.Value<string>("formula_ident")) ? JValue.CreateNull() : new JValue(selection.Value<string>("formula_ident")),
                        ["short_name"] = string.IsNullOrWhiteSpace(selection.Value<string>("name")) ? JValue.CreateNull() : new JValue(selection.Value<string>("name")),
                        ["target_kind"] = selectionTargetKind
                    });
                }
            }
            // A gn snapshot that is not ok forces "unavailable". Otherwise, zero failures give
            // "ok", failure of every dictionary gives "unavailable", and anything in between gives
            // "partial". For example, one failure among three dictionaries gives "partial", and no
            // dictionaries at all gives "ok".
            status["saved_selections"] = !zenvivoGnTypesStatus.Equals("ok") ? "unavailable" : unavailableSavedSelections == 0 ? "ok" : savedSelectionDictionaries.Count == unavailableSavedSelections ? "unavailable" : "partial";
            status["saved_selections_unavailable_dictionary_count"] = unavailableSavedSelections;
            status["saved_selections_unavailable_dictionary_codes"] = unavailableSavedSelectionCodes;

            var areaMeasures = operationTools.GetCurrentModelMeasuresForDesign(role);
            // Measures count as usable only for the Editing role with a non-null result and no
            // error text.
            var areaMeasuresStatus = role == AIRoleGroup.Editing && areaMeasures != null && string.IsNullOrWhiteSpace(areaMeasures.Error) ? "ok" : "unavailable";
            // Roles other than Editing report "not_applicable". A usable result that has more
            // pages reports "partial".
            status["area_measures"] = role != AIRoleGroup.Editing ? "not_applicable" : areaMeasuresStatus == "ok" ? areaMeasures.HasMore ? "partial" : "ok" : "unavailable";
            // The error text is copied only when the Editing role got a result that carries one. A
            // null result leaves just the "unavailable" status.
            if (role == AIRoleGroup.Editing && areaMeasuresStatus != "ok" && areaMeasures != null && !string.IsNullOrWhiteSpace(areaMeasures.Error))
                status["area_measures_error"] = areaMeasures.Error;
            if (areaMeasuresStatus == "ok")
            {
                status["area_measures_has_more"] = areaMeasures.HasMore;
                status["area_measures_total_count"] = areaMeasures.TotalCount;
                foreach (var item in areaMeasures.Values ?? new List<ZenviVoModelMeasureInfo>())
                {
                    if (item == null || item.IsDeleted)
                        continue;
                    // The row code prefers ValCode and falls back to MeasureIdnt. A measure with
                    // both blank is skipped, and a deleted measure is skipped as well.
                    var code = !string.IsNullOrWhiteSpace(item.ValCode) ? item.ValCode : item.MeasureIdnt;
                    if (string.IsNullOrWhiteSpace(code)) continue;
                    objects.Add(new JObject
                    {
                        ["kind"] = "area_measure",
                        ["code"] = code,
                        ["parent_code"] = string.IsNullOrWhiteSpace(item.AreaCode) ? JValue.CreateNull() : new JValue(item.AreaCode),
                        ["formula_ident"] = string.IsNullOrWhiteSpace(item.MeasureIdnt) ? JValue.CreateNull() : new JValue(item.MeasureIdnt),
                        ["short_name"] = string.IsNullOrWhiteSpace(item.ShortName) ? JValue.CreateNull() : new JValue(item.ShortName),
                        ["target_kind"] = "Area.Measures",
                        ["measure_type"] = item.MeasureType
                    });
                }
            }

            var versionParameters = operationTools.GetCurrentVersionParametersForDesign(role);
            // Version parameters are usable only for the Editing role with ReadStatus "ok". When
            // they are not usable, the status reports the snapshot's own ReadStatus, or
            // "unavailable" if there is no snapshot.
            var versionParametersStatus = role == AIRoleGroup.Editing && versionParameters != null && string.Equals(versionParameters.ReadStatus, "ok", StringComparison.OrdinalIgnoreCase) ? "ok" : "unavailable";
            status["version_parameters"] = !versionParametersStatus.Equals("ok") ? versionParameters?.ReadStatus ?? "unavailable" : "ok";
            if (!versionParametersStatus.Equals("ok") && versionParameters != null && !string.IsNullOrWhiteSpace(versionParameters.Error))
                status["version_parameters_error"] = versionParameters.Error;
            if (versionParametersStatus.Equals("ok"))
            {
                foreach (var item in versionParameters.Parameters ?? new List<AIVersionParameterSnapshotItem>())
                {
                    // Inactive parameters and parameters without a code are skipped. Version
                    // parameters have no parent, so parent_code is always null.
                    if (item == null || !item.IsActive || string.IsNullOrWhiteSpace(item.ParameterCode)) continue;
                    objects.Add(new JObject
                    {
                        ["kind"] = "version_parameter",
                        ["code"] = item.ParameterCode,
                        ["parent_code"] = JValue.CreateNull(),
                        ["formula_ident"] = string.IsNullOrWhiteSpace(item.FormulaIdent) ? JValue.CreateNull() : new JValue(item.FormulaIdent),
                        ["short_name"] = string.IsNullOrWhiteSpace(item.Name) ? JValue.CreateNull() : new JValue(item.Name),
                        ["target_kind"] = "VersionParameter.Structure",
                        ["data_type"] = item.DataType
                    });
                }
            }

            // Any non-Editing role is reported complete whatever the statuses. Editing needs every
            // source ok, no failed dictionaries and no further measure pages. Short-circuiting
            // makes sure areaMeasures is non-null before HasMore is read.
            var isComplete = role != AIRoleGroup.Editing || (zenvivoGnTypesStatus == "ok" && unavailableSavedSelections == 0 && areaMeasuresStatus == "ok" && areaMeasures.HasMore == false && versionParametersStatus == "ok");

            var projection = new JObject
            {
                ["statement"] = "ПОЛНЫЙ ПЕРЕЧЕНЬ ОБЪЕКТОВ СИСТЕМЫ для DIRECT identity: все существующие ZENVIVOGnTypes + SavedSelections + Area Measures + Version Parameters. Внутреннее состояние объектов намеренно не включено и читается отдельно при необходимости.",
                ["is_complete"] = isComplete,
                ["model_version"] = compact == null ? JValue.CreateNull() : new JValue(compact.Version),
                ["status"] = status,
                ["object_count"] = objects.Count,
                ["objects"] = objects
            };
            return projection;
        }

        /// <summary>
        /// A decision that is null, not an execution, or neither direct nor design yields a single
        /// issue and stops there. A design decision is only checked for having no manifest at this
        /// step. A direct decision is handed to the full manifest validation.
        /// </summary>
        private static List<string> ValidateDevelopmentExecutionRouteDecision(AIExecutionRoutingDecision result, JObject compactExistingObjects)
        {
            var issues = new List<string>();
            if (result == null || !result.IsExecution || (!result.IsDirect && !result.IsDesign))
            {
                issues.Add("execution_kind должен быть DIRECT_EXECUTION|DESIGN_EXECUTION");
                return issues;
            }

            if (result.IsDesign)
            {
                if (result.Manifest != null)
                    issues.Add("для DESIGN_EXECUTION на первом execution-step manifest должен быть null");
                return issues;
            }

            issues.AddRange(ValidateDirectExecutionManifest(result.Manifest, compactExistingObjects));
            return issues;
        }

        private static List<string> ValidateDirectExecutionManifest(AIExecutionManifest manifest, JObject compactExistingObjects)
        {
            var issues = new List<string>();
            // A null manifest, null groups or no groups yields one issue and returns early, so
            // nothing below has to guard against an empty manifest.
            if (manifest == null || manifest.Groups == null || manifest.Groups.Count == 0)
            {
                issues.Add("для DIRECT_EXECUTION обязателен непустой manifest.groups");
                return issues;
            }

            // Only "gn" rows supply valid physical ids. Codes of saved selections, measures and
            // version parameters in the same projection are not accepted where a physical object
            // id is checked.
            var objects = (compactExistingObjects?["objects"] as JArray) ?? new JArray();
            var physicalRows = objects.OfType<JObject>()
                .Where(item => string.Equals(item.Value<string>("kind"), "gn", StringComparison.OrdinalIgnoreCase))
                .ToList();
            var physicalIds = new HashSet<string>(
                physicalRows.Select(item => item.Value<string>("code")).Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);
            // Parent normalization runs before ValidateManifest and before the per-target checks,
            // so both see the manifest as that call leaves it.
            NormalizeDirectUniqueStructuralParents(manifest, physicalRows);

            var manifestValidation = AICommonExecutionRuntime.ValidateManifest(manifest);
            if (!string.Equals(manifest.Source, "direct", StringComparison.OrdinalIgnoreCase))
                issues.Add("DIRECT manifest.source должен быть 'direct'");
            // Each shared-runtime issue is prefixed with its path, or with "manifest" when it has
            // none.
            foreach (var issue in manifestValidation.Issues ?? new List<AICommonExecutionValidationIssue>())
                issues.Add((issue.Path ?? "manifest") + ": " + issue.Message);
            // Targets from all groups are flattened into one list, so structural parent resolution
            // can match a parent declared in another group.
            var manifestTargets = (manifest.Groups ?? new List<AIExecutionGroupManifest>())
                .Where(executionGroup => executionGroup != null)
                .SelectMany(executionGroup => executionGroup.Targets ?? new List<AIExecutionTargetManifestItem>())
                .Where(manifestTarget => manifestTarget != null)
                .ToList();

            foreach (var group in manifest.Groups.Where(item => item != null))
            {
                // An empty group is reported, but the loop still goes on to its model reads and to
                // the other groups.
                if (group.Targets == null || group.Targets.Count == 0)
                    issues.Add("DIRECT manifest не должен содержать пустую группу '" + (group.GroupId ?? "?") + "'");

                foreach (var target in group.Targets ?? new List<AIExecutionTargetManifestItem>())
                {
                    if (target == null) continue;
                    var path = "DIRECT target '" + (target.TargetId ?? "?") + "'";
                    // The action is trimmed and lower-cased before matching. For example, " Edit "
                    // becomes "edit" and passes.
                    var normalizedAction = (target.TargetKindAction ?? string.Empty).Trim().ToLowerInvariant();
                    if (!System.Text.RegularExpressions.Regex.IsMatch(normalizedAction, "^(create|edit|delete|move)$"))
                    {
                        issues.Add(path + ".target_kind_action должен быть одним из: create, edit, delete, move.");
                    }
                    else
                    {
                        // The catalog contract is checked only for one of the four generic verbs.
                        // An unknown target kind gives a null definition and skips this check.
                        var definition = AIExecutionTargetCatalog.Get(target.TargetKind);
                        if (definition != null && definition.GetTargetKindAction(normalizedAction) == null)
                        {
                            // The allowed actions are listed without duplicates, compared
                            // case-insensitively, so the message names each action once.
                            var allowed = string.Join(", ", (definition.TargetKindActions ?? new List<AIExecutionTargetKindActionDefinition>())
                                .Where(action => action != null && !string.IsNullOrWhiteSpace(action.Action))
                                .Select(action => action.Action)
                                .Distinct(StringComparer.OrdinalIgnoreCase));
                            issues.Add(path + ".target_kind_action='" + normalizedAction + "' не разрешён контрактом target_kind='" + target.TargetKind + "'. Допустимые target_kind_actions: " + allowed + ".");
                        }
                    }
                    // Object id and parent id are checked against the same physical id set with
                    // the same final argument.
                    ValidateDirectPhysicalObjectId(target.ObjectId, path + ".object_id", physicalIds, issues, false);
                    ValidateDirectPhysicalObjectId(target.ParentObjectId, path + ".parent_object_id", physicalIds, issues, false);
                    ValidateDirectStructuralParentResolution(target, path, manifestTargets, physicalRows, issues);
                    ValidateDirectTargetSpecContract(target.TargetSpec, "manifest target_spec " + (target.TargetId ?? "?"), issues);
                    ValidateDirectMeasureFormulaIdentifiers(target, issues);
                    ValidateDirectTargetSpecObjectIds(target.TargetSpec, "manifest target_spec " + (target.TargetId ?? "?"), physicalIds, issues);
                }

                // Model reads with a blank object id are not checked. Only a read that names an id
                // must match a physical object.
                foreach (var read in group.ModelReads ?? new List<AIExecutionModelReadSpec>())
                {
                    if (read == null) continue;
                    if (!string.IsNullOrWhiteSpace(read.ObjectId))
                    {
                        ValidateDirectPhysicalObjectId(read.ObjectId, "DIRECT model_reads.object_id", physicalIds, issues, false);
                    }
                }
            }

            return issues;
        }
    }
}
