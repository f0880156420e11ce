/*
 * Builds the tool definitions that an AI model is offered for inspecting a model and for preparing
 * and executing operations, along with a few helpers over execution-plan state. Each
 * Create*Definition method returns a new AIToolDefinition whose description is guidance for the
 * model and whose parameters are nested dictionaries in JSON Schema shape. Most of them go through
 * CreateReadToolDefinition; the last four assemble AIToolFunctionDefinition directly, with
 * explicit required lists and additionalProperties settings. GetSelectionRuleReferenceFromTool
 * returns a fixed anonymous payload of selection-rule codes and where each value must come from.
 * The plan helpers share the instance's plans dictionary and activePlanId: GetActivePlanUnsafe
 * creates and activates a plan when none is found, TryGetActivePlanUnsafe only looks one up, and
 * CloneStage makes a detached copy of one stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Returns a new anonymous object on every call, with exactly the contents that the
        /// model_get_selection_rule_reference description promises: the action codes, the operation
        /// type codes, where each rule field comes from, and a pointer to the expression contract.
        /// If it is serialized with Newtonsoft defaults, the JSON keys are the member names as
        /// written, such as allowed_actions and code_sources, so renaming a member changes the key
        /// the model receives.
        /// </summary>
        private static object GetSelectionRuleReferenceFromTool()
        {
            // There are 4 actions and 14 operation types. code_sources ties each rule field to the
            // exact read tool and JSON path it must be copied from: for example, ArgInd must be
            // the index from the same dictionary.attributes entry whose objCode became ArgCode.
            // ai_expression_contract does not include the contract itself; it only names the
            // reference and sends the model to the knowledge-base tools to fetch it.
            return new
            {
                immutable = true,
                exact_codes_required = true,
                allowed_actions = new[] { "TO", "ADD", "KEEP", "REMOVE" },
                allowed_operation_types = new[] { "ALL", "LIST", "HIERARCHY", "PARENTS", "CHILDS", "ANCESTORS", "DESCENDANTS", "TOPANCESTORS", "BOTTOMDESCENDANTS", "SELECTION", "RELATION", "EXPRESSION", "FIRST", "LAST" },
                code_sources = new
                {
                    HierCode = "Exact dictionary.hierarchies[].objCode from model_get_object.",
                    ArgCode = "Exact dictionary.attributes[].objCode from model_get_object.",
                    ArgInd = "Exact dictionary.attributes[].index for the same ArgCode.",
                    Values = "Exact active page.Values[].valCode from model_get_dictionary_values.",
                    SelCode = "Exact dictionary.savedSelections[].objCode from model_get_object; for RELATION use the related attribute dictionaryCode."
                },
                ai_expression_contract = new
                {
                    name = "ai_expression_contract",
                    reference = "expression_contract",
                    title = "MShFilterExpression expression_contract",
                    usage = "OperationType=EXPRESSION",
                    description = "FltrExpression uses the canonical recursive MShFilterExpression contract: operation nodes ExprType=0 with OperationID and ExprArg. If the contract is not already in context, use kb_search/kb_get_document before constructing Expression; never invent Operation/Operands/Left/Right/Type."
                }
            };
        }
        /// <summary>
        /// Returns the live stage object, not a copy. The result is null if the plan is null, if
        /// CurrentStageId is null, empty or whitespace, if StageStates is null, or if the id is not
        /// a key. For example, CurrentStageId "design" with no "design" entry yields null. No stage
        /// is ever created here. Callers that must not affect the stored stage can pass the result
        /// to CloneStage.
        /// </summary>
        private static AIExecutionStageState GetCurrentStageUnsafe(AIExecutionPlan plan) { return plan != null && !string.IsNullOrWhiteSpace(plan.CurrentStageId) && plan.StageStates != null && plan.StageStates.TryGetValue(plan.CurrentStageId, out AIExecutionStageState current) ? current : null; }
        /// <summary>
        /// Copies a stage so that edits to the copy's lists and JSON trees do not reach the source.
        /// Lists are rebuilt with ToList, JObject fields are copied with DeepClone, and all other
        /// fields are assigned directly. The copy is not exact for nulls: a null list becomes an
        /// empty list, while a null JObject stays null. A property added to AIExecutionStageState
        /// but not listed in this initializer keeps its default value in the clone.
        /// </summary>
        private static AIExecutionStageState CloneStage(AIExecutionStageState source)
        {
            // A null source gives a null clone, so callers must still check the result for null.
            if (source == null) return null;
            // The cast after DeepClone works because cloning a JObject yields a JObject. Because
            // every string list is a fresh List, adding to RequiredCriteria or
            // PendingVerificationObjectIds on the clone leaves the source stage unchanged.
            return new AIExecutionStageState
            {
                StageId = source.StageId,
                StageName = source.StageName,
                StageIndex = source.StageIndex,
                StageCount = source.StageCount,
                StartedAtUtc = source.StartedAtUtc,
                CompletedAtUtc = source.CompletedAtUtc,
                LastMutationUtc = source.LastMutationUtc,
                LastVerificationReadUtc = source.LastVerificationReadUtc,
                ModelReadCount = source.ModelReadCount,
                IsCompleted = source.IsCompleted,
                AllowNoMutation = source.AllowNoMutation,
                RequiredCriteria = source.RequiredCriteria == null ? new List<string>() : source.RequiredCriteria.ToList(),
                OperationCatalogVersion = source.OperationCatalogVersion,
                CatalogOperationCodes = source.CatalogOperationCodes == null ? new List<string>() : source.CatalogOperationCodes.ToList(),
                ModelTreeSnapshotVersion = source.ModelTreeSnapshotVersion,
                SnapshotObjectIds = source.SnapshotObjectIds == null ? new List<string>() : source.SnapshotObjectIds.ToList(),
                PendingVerificationObjectIds = source.PendingVerificationObjectIds == null ? new List<string>() : source.PendingVerificationObjectIds.ToList(),
                CompletionCheck = source.CompletionCheck == null ? null : (JObject)source.CompletionCheck.DeepClone(),
                StageOutput = source.StageOutput == null ? null : (JObject)source.StageOutput.DeepClone(),
                DesignCoreProject = source.DesignCoreProject == null ? null : (JObject)source.DesignCoreProject.DeepClone(),
                DesignCompletedProject = source.DesignCompletedProject == null ? null : (JObject)source.DesignCompletedProject.DeepClone(),
                ExecutionPlan = source.ExecutionPlan == null ? null : (JObject)source.ExecutionPlan.DeepClone(),
                Summary = source.Summary,
                IgnoredArguments = source.IgnoredArguments == null ? new List<string>() : source.IgnoredArguments.ToList()
            };
        }
        /// <summary>
        /// Has no side effects. It returns null when activePlanId is null, empty or whitespace, or
        /// when it names a plan that is not in plans. Use it when a missing plan must stay missing.
        /// </summary>
        private AIExecutionPlan TryGetActivePlanUnsafe() { return !string.IsNullOrWhiteSpace(activePlanId) && plans.TryGetValue(activePlanId, out AIExecutionPlan plan) ? plan : null; }
        /// <summary>
        /// Always returns a plan. If the active id cannot be resolved, it creates a plan, stores it
        /// and makes it active, so calling it changes shared state whenever no active plan is
        /// found.
        /// </summary>
        private AIExecutionPlan GetActivePlanUnsafe()
        {
            // Uses the same lookup as TryGetActivePlanUnsafe, so the two methods agree on which
            // plan is active when one exists.
            if (!string.IsNullOrWhiteSpace(activePlanId) && plans.TryGetValue(activePlanId, out AIExecutionPlan plan)) return plan;
            // ToString("N") gives 32 hex digits with no hyphens. Only Id and CreatedAtUtc are set,
            // so stage data starts at the type's defaults.
            plan = new AIExecutionPlan { Id = Guid.NewGuid().ToString("N"), CreatedAtUtc = DateTime.UtcNow };
            // The plan is stored before activePlanId is switched to it, so after this method the
            // active id always resolves in plans. A stale activePlanId that names a removed plan
            // is also replaced by this path.
            plans[plan.Id] = plan;
            activePlanId = plan.Id;
            return plan;
        }

        /// <summary>
        /// Defines model_search_objects, and no required parameter names are passed. limit is
        /// bounded to 1..100 and defaults to ValidationCandidateInlineLimit. object_types takes
        /// integer type codes, and parent_code filters by an exact parent. The rules about
        /// resolved_object_id (exactly one candidate) and ai_semantic_choice_required (two or more)
        /// are text for the model; this method only builds the definition.
        /// </summary>
        private static AIToolDefinition CreateSearchObjectsDefinition() => CreateReadToolDefinition(
            "model_search_objects",
            "Locate current MSHGnTypes tree objects by code, FormulaIdent, name, full name or path and return matching identities/metadata. Runtime performs deterministic narrowing only when the search returns exactly one factual candidate: response.resolved_object_id is then the already-selected physical ObjectId and AI must use it without re-selecting. With 2+ candidates, including a single exact match among broader candidates, resolution=ai_semantic_choice_required and semantic choice remains with AI. Object internals, dictionary values, Area lists and other sections are read by model_get_object, not by this search.",
            new Dictionary<string, object>
            {
                ["query"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Tree-object identity lookup term: ObjectId/code, FormulaIdent, name, full name or path fragment. May be empty only for an intentionally bounded tree listing." },
                ["object_types"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = new Dictionary<string, object> { ["type"] = "integer" }, ["description"] = "Optional MSHGnTypes numeric codes." },
                ["parent_code"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Optional exact parent GnCode." },
                ["include_deleted"] = new Dictionary<string, object> { ["type"] = "boolean", ["default"] = false },
                ["limit"] = new Dictionary<string, object> { ["type"] = "integer", ["default"] = ValidationCandidateInlineLimit, ["minimum"] = 1, ["maximum"] = 100 },
                ["snapshot_gap_reason"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Required during scope/design_validation only when the initial model_tree_snapshot lacks a specific property needed for this focused live read." }
            });

        /// <summary>
        /// Defines model_get_object in two forms: one object described by top-level fields, or
        /// several objects in requests[]. Each request item accepts the same fields. A grouped call
        /// looks like
        /// requests:[{object_id:"A",sections:["children"]},{formula_ident:"B",sections:["dictionary.values"],limit:20}].
        /// </summary>
        private static AIToolDefinition CreateGetObjectDefinition()
        {
            // These per-object properties are used twice: as the top-level properties and as the
            // item schema of requests. Identity resolution falls back from object_id to
            // formula_ident to name. The sections enum is sorted case-insensitively, so the list
            // the model sees is alphabetical whatever order ModelGetObjectSupportedSections has.
            // Paging limits: limit 1..200 with default 50, and children_limit 1..500 with default
            // 100.
            Dictionary<string, object> singleSchema = new Dictionary<string, object>
            {
                ["object_id"] = new Dictionary<string, object> { ["type"] = "string", ["minLength"] = 1, ["description"] = "Object locator: Runtime first treats this value as physical ObjectId/GnCode; only if no such physical code exists, it retries the same exact value as FormulaIdent." },
                ["formula_ident"] = new Dictionary<string, object> { ["type"] = "string", ["minLength"] = 1, ["description"] = "Exact FormulaIdent fallback used only when object_id is absent." },
                ["name"] = new Dictionary<string, object> { ["type"] = "string", ["minLength"] = 1, ["description"] = "Exact name fallback used only when object_id and formula_ident are absent." },
                ["sections"] = new Dictionary<string, object>
                {
                    ["type"] = "array",
                    ["items"] = new Dictionary<string, object> { ["type"] = "string", ["enum"] = ModelGetObjectSupportedSections.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray() },
                    ["description"] = "Choose all sections needed for this object in the same grouped call. description=standard object description/name/full-name/FormulaIdent fields; properties=typed object property bag; general_attributes=low-level common storage metadata; children=direct tree children; ancestors=full parent chain; delete_impact=delete cascade/descendants; folder.children=folder contents; workbook.sheets=child sheets; workbook.reports=child reports; workbook.selection=WorkbookWithDic selection; workbook.structure=all direct workbook children; worksheet.areas=Area/TableData children; worksheet.selection=WorksheetWithDic selection; worksheet.structure=all direct worksheet children; dictionary.structure=compact dictionary identity/load/value-count summary only; dictionary.attributes=attribute definitions with objCode/index/type, use for displayed fields and AttrInd; dictionary.hierarchies=hierarchy definitions/codes; dictionary.saved_selections=saved selections/rules/codes; dictionary.values=actual dictionary rows/members page, use query/offset/limit; dictionary.properties=technical propertyPatch/storage fields only; hierarchy.dictionary=containing dictionary summary; hierarchy.structure=selected hierarchy definition; hierarchy.properties=dictionary technical propertyPatch; attribute.definition=selected attribute definition/index/type; attribute.dictionary=dictionary summary; area.summary=brief Area/TableData identity/structure; area.dictionaries=current dictionary membership with axis/position/hierarchy code, NOT displayed fields; area.measures=live variables/measures page; area.axes=ordered horizontal/vertical layout; area.selections=per-dictionary Area selections; area.displayed_fields=shown DicFields/AttrInd for each Area dictionary; area.filters=horizontal/vertical axis filters; area.formulas=measure formula rows/state; area.formatting=dictionary/measure formats, axis format rules and area format settings; area.parameters=ArParameters; area.execution=ExecData/runtime execution state; table_data.structure=brief Area-like TableData structure; copy.profile=Copy profile; report.configuration=normalized Report configuration; action_group.selection=ActionGroup selection; db_import.mapping=DBImport field mapping; db_export.mapping=DBExport field mapping; web_import.mapping=WebImport field mapping; web_export.mapping=WebExport field mapping; file_import.mapping=FileImport column mapping; file_export.mapping=FileExport column mapping; excel_import.mapping=ExcelImport column mapping; python_program.mapping=PythonProgramm input/output mapping."
                },
                ["query"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Optional narrow query for dictionary.values or area.measures." },
                ["offset"] = new Dictionary<string, object> { ["type"] = "integer", ["default"] = 0, ["minimum"] = 0 },
                ["limit"] = new Dictionary<string, object> { ["type"] = "integer", ["default"] = 50, ["minimum"] = 1, ["maximum"] = 200 },
                ["include_deleted"] = new Dictionary<string, object> { ["type"] = "boolean", ["default"] = false },
                ["children_limit"] = new Dictionary<string, object> { ["type"] = "integer", ["default"] = 100, ["minimum"] = 1, ["maximum"] = 500 },
                ["snapshot_gap_reason"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Required during scope/design_validation: name the exact property absent from model_tree_snapshot that this focused read must obtain." }
            };
            // The Dictionary copy constructor copies the top-level entries, so adding requests
            // does not change singleSchema. The nested value dictionaries are shared, though, and
            // items.properties refers to singleSchema itself. Request items set
            // additionalProperties to false and allow 1 to 25 items. The copy uses
            // OrdinalIgnoreCase, so two keys differing only in case would throw when the
            // dictionary is built.
            Dictionary<string, object> schema = new Dictionary<string, object>(singleSchema, StringComparer.OrdinalIgnoreCase)
            {
                ["requests"] = new Dictionary<string, object>
                {
                    ["type"] = "array",
                    ["minItems"] = 1,
                    ["maxItems"] = 25,
                    ["description"] = "PREFERRED grouped form. Put every object/section read already known to be needed at this step into this single requests[] call instead of issuing one tool call per object.",
                    ["items"] = new Dictionary<string, object> { ["type"] = "object", ["properties"] = singleSchema, ["additionalProperties"] = false }
                }
            };
            // No required names are passed, because identity can come from object_id,
            // formula_ident, name or requests[]. The description tells the model to read only
            // facts missing from model_facts and never to pass tN.
            return CreateReadToolDefinition("model_get_object", "Read factual/live state of one or many EXISTING model objects only for facts absent from model_facts and other already provided factual results. Facts already present in model_facts are authoritative for the current execution group and must not be confirmed by another read. STRONGLY PREFER requests[] batching when several genuinely missing objects/sections are needed. Each item resolves identity by object_id -> exact formula_ident -> exact name. Never use tN in this factual tool. This tool does NOT return operation schemas; use model_get_operation_schema outside COMMON when schema discovery is explicitly needed.", schema);
        }
        /// <summary>
        /// Defines model_get_children, passing "parent_object_id" as the trailing argument after
        /// the properties. Like the other locators, the parent is matched as a physical code first
        /// and then as an exact FormulaIdent. limit is 1..500 with default 100, and object_types
        /// optionally filters by integer type codes.
        /// </summary>
        private static AIToolDefinition CreateGetChildrenDefinition() => CreateReadToolDefinition(
            "model_get_children",
            "Return direct children of an existing object in model tree order. Use it to inspect a branch and to choose a valid child or insertion position.",
            new Dictionary<string, object>
            {
                ["parent_object_id"] = new Dictionary<string, object> { ["type"] = "string", ["minLength"] = 1, ["description"] = "Parent locator: first physical ObjectId/GnCode, then exact FormulaIdent if the code is not found." },
                ["object_types"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = new Dictionary<string, object> { ["type"] = "integer" } },
                ["include_deleted"] = new Dictionary<string, object> { ["type"] = "boolean", ["default"] = false },
                ["limit"] = new Dictionary<string, object> { ["type"] = "integer", ["default"] = 100, ["minimum"] = 1, ["maximum"] = 500 },
                ["snapshot_gap_reason"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Required during scope/design_validation only when the initial snapshot lacks a specific detail of this branch." }
            },
            "parent_object_id");

        /// <summary>
        /// Defines model_get_dictionary_values with "dictionary_code" as the trailing argument. The
        /// paging rule in the description works like this: a first page with Offset 0, 50 Values
        /// and HasMore true leads to offset 50, then 100, until HasMore is false. limit is 1..200
        /// with default 50, and load_if_needed defaults to true.
        /// </summary>
        private static AIToolDefinition CreateGetDictionaryValuesDefinition() => CreateReadToolDefinition(
            "model_get_dictionary_values",
            "Read current dictionary values in pages only when the required values are absent from model_facts and other already provided factual results. Exact valCode already present in model_facts is authoritative and must be reused without confirm-read; valName must never replace valCode. When a complete query result is genuinely required, continue with offset = page.Offset + page.Values.Count while page.HasMore is true. Never request values merely to confirm codes already available, and never use tN as dictionary_code.",
            new Dictionary<string, object>
            {
                ["dictionary_code"] = new Dictionary<string, object> { ["type"] = "string", ["minLength"] = 1, ["description"] = "Dictionary locator: Runtime first searches by physical dictionary ObjectId/GnCode; if not found, by exact FormulaIdent." },
                ["value_codes"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = new Dictionary<string, object> { ["type"] = "string" } },
                ["query"] = new Dictionary<string, object> { ["type"] = "string" },
                ["offset"] = new Dictionary<string, object> { ["type"] = "integer", ["default"] = 0, ["minimum"] = 0 },
                ["limit"] = new Dictionary<string, object> { ["type"] = "integer", ["default"] = 50, ["minimum"] = 1, ["maximum"] = 200 },
                ["include_deleted"] = new Dictionary<string, object> { ["type"] = "boolean", ["default"] = false },
                ["load_if_needed"] = new Dictionary<string, object> { ["type"] = "boolean", ["default"] = true }
            },
            "dictionary_code");
        /// <summary>
        /// The empty parameter dictionary means the tool takes no arguments. Its description
        /// matches the payload built by GetSelectionRuleReferenceFromTool.
        /// </summary>
        private static AIToolDefinition CreateGetSelectionRuleReferenceDefinition() => CreateReadToolDefinition(
            "model_get_selection_rule_reference",
            "Return the immutable SelectionRule Action/OperationType codes, exact sources for HierCode/ArgCode/ArgInd/Values/SelCode, and the canonical ai_expression_contract reference required for OperationType=EXPRESSION. Call before constructing or changing any selection.",
            new Dictionary<string, object>());

        /// <summary>
        /// Defines model_get_measures with no trailing argument. area_code and area_identifier are
        /// described as aliases with the same lookup order: physical ObjCode, then exact
        /// FormulaIdent, then exact name. Leaving both out reads measures from the whole model.
        /// limit is 1..500 with default 100. The description also says that, after a formula
        /// mutation, the runtime passes its own automatic read for verification.
        /// </summary>
        private static AIToolDefinition CreateGetMeasuresDefinition() => CreateReadToolDefinition(
            "model_get_measures",
            "Return model measures with owning areas, actual ordered formula rows, iList, SessionUniqueKey, selections, IsAggregate and selected area hierarchy codes. The area locator is resolved deterministically: first physical ObjCode, then exact FormulaIdent if that code is not found; exact name remains a compatibility fallback. The response returns the resolved ObjCode. Use exact measureIdnt/formula state already present in model_facts or other factual results without confirm-read. Call this tool only when a concrete required measure identity or formula-state fact is absent from already provided facts. Never invent or translate measureIdnt. Never pass tN: tN denotes a not-yet-created package-local Gn object and has no live state. After a successful formula mutation Runtime automatically executes model_get_measures and passes that automatic result for post-write verification; do not perform an additional read solely to confirm facts already available before execution.",
            new Dictionary<string, object>
            {
                ["area_code"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Optional Area/TableData locator. Runtime resolves exact physical ObjCode first, then exact FormulaIdent if the code is not found; exact name is a compatibility fallback. Omit to read variables from the whole model." },
                ["area_identifier"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Alias of area_code; same deterministic physical-code -> exact-FormulaIdent lookup order applies." },
                ["query"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Optional search by measure code, identifier, name, area name or area path." },
                ["offset"] = new Dictionary<string, object> { ["type"] = "integer", ["default"] = 0, ["minimum"] = 0 },
                ["limit"] = new Dictionary<string, object> { ["type"] = "integer", ["default"] = 100, ["minimum"] = 1, ["maximum"] = 500 },
                ["include_deleted"] = new Dictionary<string, object> { ["type"] = "boolean", ["default"] = false }
            });

        /// <summary>
        /// Takes no parameters. Its description limits its use to choosing a globally unique
        /// formula_ident for new measures in DIRECT Manifest generation.
        /// </summary>
        private static AIToolDefinition CreateGetAllMeasureIdentifiersDefinition() => CreateReadToolDefinition(
            "model_get_all_measure_identifiers",
            "Return the complete model-wide list of variable/measure formula identifiers. This tool is only for DIRECT Manifest generation when a new Area.Measures/TableData.Measures needs a globally unique formula_ident; it exposes no other model search.",
            new Dictionary<string, object>());

        /// <summary>
        /// include_inactive defaults to true, so slots with rights=0 are listed unless the model
        /// opts out. Only when version_code is given is SelectedVersionValue added next to
        /// DevelopmentValue for each parameter.
        /// </summary>
        private static AIToolDefinition CreateGetVersionParametersDefinition() => CreateReadToolDefinition(
            "model_get_version_parameters",
            "Read the current system slots Par1–Par12, FormulaIdent, name, data type, rights and DevelopmentVersion values. Optionally pass version_code to read the same values for one administrative version. Use before changing general parameters when current state is needed. After the last version-parameter mutation runtime automatically executes model_get_version_parameters and passes its result to the model for verification. This is the authoritative verification read for the general_parameters stage.",
            new Dictionary<string, object>
            {
                ["include_inactive"] = new Dictionary<string, object> { ["type"] = "boolean", ["default"] = true, ["description"] = "Include inactive slots with rights=0. Keep true when selecting a free ParN position or verifying the complete structure." },
                ["version_code"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Optional exact version code. When supplied, SelectedVersionValue is returned for every parameter in addition to DevelopmentValue." }
            });

        /// <summary>
        /// Built directly instead of through CreateReadToolDefinition, so the whole parameter
        /// object is spelled out: type, properties, required and additionalProperties.
        /// execution_plan_ref and path are required, and additionalProperties is false. limit has
        /// the same maximum and default, ValidationCandidateInlineLimit, so a call without limit
        /// gets the largest page allowed.
        /// </summary>
        private static AIToolDefinition CreateGetScopePlanFragmentDefinition() => new AIToolDefinition
        {
            Function = new AIToolFunctionDefinition
            {
                Name = "model_get_scope_plan_fragment",
                Description = "Legacy Scope only: read one narrow missing fragment of the server-side pending execution_plan after validation failed. New DESIGN Core/Completed Project corrections resend the full project and never use this tool.",
                Parameters = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["execution_plan_ref"] = new Dictionary<string, object> { ["type"] = "string", ["minLength"] = 1, ["description"] = "Pending legacy Scope execution_plan reference." },
                        ["path"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Concrete non-root JSON Pointer inside the legacy execution_plan." },
                        ["offset"] = new Dictionary<string, object> { ["type"] = "integer", ["minimum"] = 0, ["default"] = 0 },
                        ["limit"] = new Dictionary<string, object> { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = ValidationCandidateInlineLimit, ["default"] = ValidationCandidateInlineLimit }
                    },
                    ["required"] = new[] { "execution_plan_ref", "path" },
                    ["additionalProperties"] = false
                }
            }
        };
        /// <summary>
        /// Only issue_id is required. name_contains narrows the candidate set already computed for
        /// that issue, and additionalProperties is true. Its limit works the same way as in
        /// model_get_scope_plan_fragment: the default equals the maximum,
        /// ValidationCandidateInlineLimit.
        /// </summary>
        private static AIToolDefinition CreateGetValidationCandidatesDefinition() => new AIToolDefinition
        {
            Function = new AIToolFunctionDefinition
            {
                Name = "model_get_validation_candidates",
                Description = "Return a controlled page from the exact admissible candidate space already computed for one validation_issue. Use only when candidate_count>20/candidates_complete=false. It never broadens type/parent/stage filters and therefore is safer than a general model search.",
                Parameters = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["issue_id"] = new Dictionary<string, object> { ["type"] = "string", ["minLength"] = 1, ["description"] = "Exact issue_id returned by validation_issue. The tool cannot be used as a general model search." },
                        ["name_contains"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Optional narrowing text applied only inside the already validated candidate space." },
                        ["offset"] = new Dictionary<string, object> { ["type"] = "integer", ["minimum"] = 0, ["default"] = 0 },
                        ["limit"] = new Dictionary<string, object> { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = ValidationCandidateInlineLimit, ["default"] = ValidationCandidateInlineLimit }
                    },
                    ["required"] = new[] { "issue_id" },
                    ["additionalProperties"] = true
                }
            }
        };
        /// <summary>
        /// Only operation_code is required. The four optional ids use the type array
        /// ["string","null"], so a JSON null passes schema validation; the descriptions say the
        /// runtime turns null into an omitted value. additionalProperties is true, so extra fields
        /// are accepted by the schema. The result is meant as a template for one item of
        /// model_prepare_operations_group.
        /// </summary>
        private static AIToolDefinition CreateGetOperationInputDefinition() => new AIToolDefinition
        {
            Function = new AIToolFunctionDefinition
            {
                Name = "model_get_operation_input",
                Description = "Return the canonical live contract for one operation while preparing the unified execution package. operation_code is always required. Every component/list target uses the identity of the object whose state it changes; do not create a separate containment identity and do not confuse that object identity with structural parent. For an EXISTING object, use the direct object_id selected from runtime live candidates. For GnCreate_* do NOT invent object_id; parent_object_id is only an optional structural create hint. Unknown optional ids should be omitted. In DIRECT pass direct_target_id when available; in DESIGN execution pass execution_target_id when needed. The result provides json_schema/arguments_template for one item of model_prepare_operations_group; this tool does not execute the mutation.",
                Parameters = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["operation_code"] = new Dictionary<string, object> { ["type"] = "string", ["minLength"] = 1 },
                        ["direct_target_id"] = new Dictionary<string, object> { ["type"] = new[] { "string", "null" }, ["description"] = "DIRECT target_id from the execution router. Pass it in DIRECT when available. null is tolerated at the transport boundary and normalized to omitted by runtime." },
                        ["execution_target_id"] = new Dictionary<string, object> { ["type"] = new[] { "string", "null" }, ["description"] = "DESIGN execution target_id. Pass it when runtime exposed 2+ matching_operation_codes and AI selected one, so the ticket is bound to the intended target without guessing. null is tolerated at the transport boundary and normalized to omitted by runtime." },
                        ["object_id"] = new Dictionary<string, object> { ["type"] = new[] { "string", "null" }, ["description"] = "Physical GnCode of the object whose state is changed. REQUIRED for ordinary edit/delete/move/run/configure and for component/list operations when a direct id is needed. Omit for GnCreate_* and registered service operations. null is accepted only as a defensive transport value and is normalized to omitted before runtime validation." },
                        ["parent_object_id"] = new Dictionary<string, object> { ["type"] = new[] { "string", "null" }, ["description"] = "OPTIONAL create-context hint only. Pass it only when the exact parent GnCode is already known. Omit it when unknown; the ticket still succeeds and reports parentCode in missing_required_arguments when needed. null is tolerated at the transport boundary and normalized to omitted by runtime." }
                    },
                    ["required"] = new[] { "operation_code" },
                    ["additionalProperties"] = true
                }
            }
        };
        /// <summary>
        /// arguments is always required, and anyOf also requires either operation_input_id alone or
        /// both operation_code and target. For example, {operation_input_id:"x",arguments:{}}
        /// passes, while {operation_code:"Op",arguments:{}} without target fails. anyOf also
        /// accepts an object that matches both branches; the ban on combining operation_input_id
        /// with target is stated only in the descriptions. depends_on lists the step_id values of
        /// earlier steps.
        /// </summary>
        private static AIToolDefinition CreatePrepareOperationDefinition() => new AIToolDefinition
        {
            Function = new AIToolFunctionDefinition
            {
                Name = "model_prepare_operation",
                Description = "Validate and execute a registered operation. Preferred flow: model_get_operation_input -> inspect arguments_template/missing_required_arguments -> model_prepare_operation(operation_input_id, arguments only). All missing_required_arguments must be supplied here. For a create parent pass arguments.parentCode, never parent_object_id. The canonical execution_target is protected by the application and may not be reconstructed by the model. Extra top-level fields or arguments fields that are not allowed by the live schema are ignored and reported as warnings; known fields remain strictly validated.",
                Parameters = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["operation_input_id"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Preferred canonical input identifier returned by model_get_operation_input. When present, do not send target; operation_code is optional and may not differ from the bound code." },
                        ["operation_code"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Legacy compatibility field. Required only when operation_input_id is absent." },
                        ["target"] = new Dictionary<string, object> { ["type"] = "object", ["description"] = "Legacy compatibility target. Never send it together with operation_input_id." },
                        ["arguments"] = new Dictionary<string, object> { ["type"] = "object", ["description"] = "Only values that must be supplied or changed relative to arguments_template. Fill every name from missing_required_arguments before execution. For create parent use arguments.parentCode; parent_object_id belongs only to model_get_operation_input and is never sent here. Values already present and non-null in arguments_template need not be repeated." },
                        ["step_id"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Unique workflow step identifier. Required when later steps reference this operation result." },
                        ["depends_on"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = new Dictionary<string, object> { ["type"] = "string" }, ["description"] = "Optional step_id values of earlier operations that must have completed successfully." }
                    },
                    ["required"] = new[] { "arguments" },
                    ["anyOf"] = new object[] { new Dictionary<string, object> { ["required"] = new[] { "operation_input_id" } }, new Dictionary<string, object> { ["required"] = new[] { "operation_code", "target" } } },
                    ["additionalProperties"] = true
                }
            }
        };
    }
}
