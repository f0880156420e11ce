/*
 * Builds the JSON Schema documents that constrain the structured output of the DESIGN phase. The
 * schemas are built as nested string-keyed dictionaries or Newtonsoft JObjects. The core project
 * schema nests each object family inside its parent: worksheets go inside workbooks, and Area
 * dictionary uses, measures and formulas go inside each Area. Several top-level requirement arrays
 * sit beside these families. The completion node schema embeds the model-read schema under
 * model_reads and merges caller-supplied properties and required names into a fixed base. Every
 * call builds new objects, except for the selection and semantic-requirement sub-schemas, which
 * are shared within one core project schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Assembles the whole core project schema in one pass. Each object family is built from
        /// the shared base properties plus its own fields, then wrapped in a closed object schema,
        /// and each wrapped schema is attached as the item type of an array one level up. The
        /// result is returned as a plain dictionary graph, so a serializer must turn it into JSON
        /// before use.
        /// </summary>
        private static Dictionary<string, object> CreateDesignCoreProjectSchema()
        {
            // A factory rather than one dictionary, because each family adds its own keys to the
            // result. Every call returns a new dictionary with new nested entries, so adding
            // "worksheets" to the workbook properties cannot leak into the worksheet or Area
            // properties. The argument is placed directly as the target_kind enum, so each family
            // accepts only the kinds passed here.
            Func<string[], Dictionary<string, object>> baseProperties = targetKinds => new Dictionary<string, object>
            {
                ["design_id"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Stable project-local logical identity. Never place this value into object_id/parent_object_id." },
                ["target_kind"] = new Dictionary<string, object> { ["type"] = "string", ["enum"] = targetKinds },
                ["action"] = new Dictionary<string, object> { ["type"] = "string", ["enum"] = new[] { "create", "reuse", "edit", "delete", "move" }, ["description"] = "Semantic project lifecycle action; never a native operation_code." },
                ["object_id"] = CreateNullableStringSchema("Physical ID of an existing model object only. New object => null."),
                ["formula_ident"] = CreateNullableStringSchema("Stable FormulaIdent when the object family supports it. For a new object it may be assigned during DESIGN; it is not a physical object_id."),
                ["parent_design_id"] = CreateNullableStringSchema("Logical project parent design_id."),
                ["parent_object_id"] = CreateNullableStringSchema("Physical parent ID only when the parent already exists outside the project."),
                ["name"] = CreateNullableStringSchema(null),
                ["purpose"] = CreateNullableStringSchema(null)
            };
            // One instance is reused as the item schema for workbook, worksheet and
            // Area-dictionary selections. Because the instance is shared by reference, changing it
            // after construction would change all three places at once.
            var workbookSelectionSchema = CreateDesignSelectionRequirementSchema(false);
            // A separate selection schema built with the flag set to true. It is used only by
            // formula selections, which narrow a formula per Dictionary rather than per workbook
            // use.
            var areaSelectionSchema = CreateDesignSelectionRequirementSchema(true);
            // One shared instance serves as the item schema of every semantic requirement array in
            // this schema, at dictionary, Area and project level, so any change to it applies
            // everywhere at once.
            var semanticRequirementSchema = CreateDesignSemanticRequirementSchema();
            // Worksheets accept either the plain or the WithDic kind. The dictionary link is a
            // nullable field rather than a separate shape, so both kinds share one schema.
            var worksheetWithDic = baseProperties(new[] { "Worksheet.Object", "WorksheetWithDic.Object" });
            // Nullable, so a worksheet without a dictionary still satisfies the required list by
            // sending null instead of omitting the key.
            worksheetWithDic["dictionary_design_id"] = CreateNullableStringSchema(null);
            // Required below even though a default is given, so a producer must always send the
            // array explicitly, with [] meaning unrestricted.
            worksheetWithDic["selections"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["items"] = workbookSelectionSchema,
                ["default"] = new object[0],
                ["description"] = "Always present. Empty when this Worksheet use has no selection restriction."
            };
            // Only seven of the base keys are required. formula_ident, parent_design_id,
            // parent_object_id and purpose may be omitted. Because additionalProperties is false,
            // any key not in worksheetWithDic is rejected.
            var worksheet = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = worksheetWithDic,
                ["required"] = new[] { "design_id", "target_kind", "action", "object_id", "name", "dictionary_design_id", "selections" },
                ["additionalProperties"] = false
            };
            // Workbook properties are built independently of the worksheet properties, even though
            // the first fields are the same. A workbook also carries a nested worksheets array,
            // which the worksheet schema does not.
            var workbook = baseProperties(new[] { "Workbook.Object", "WorkbookWithDic.Object" });
            workbook["dictionary_design_id"] = CreateNullableStringSchema(null);
            workbook["selections"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["items"] = workbookSelectionSchema,
                ["default"] = new object[0],
                ["description"] = "Always present. Empty when this Workbook use has no selection restriction."
            };
            // Worksheets appear only here, as children of a workbook. The top-level properties
            // have no worksheets array, so a worksheet can only be sent under its workbook.
            workbook["worksheets"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = worksheet };
            // The required list adds "worksheets" to the worksheet list, so a workbook with no
            // sheets must send [].
            var workbookSchema = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = workbook,
                ["required"] = new[] { "design_id", "target_kind", "action", "object_id", "name", "dictionary_design_id", "selections", "worksheets" },
                ["additionalProperties"] = false
            };
            // One schema covers the system, user and alias dictionary kinds. The kind-specific
            // rule that a SystemDictionary has no mutable values lives only in the
            // value_requirements description, not in a structural constraint.
            var dictionary = baseProperties(new[] { "SystemDictionary", "UserDictionary.Object", "UserDictionaryAlias.Object" });
            dictionary["dictionary_kind"] = CreateNullableStringSchema(null);
            dictionary["detail_level"] = CreateNullableStringSchema(null);
            // An open object that accepts any keys. The default is a new empty dictionary each
            // time this method runs, so no two schemas share it.
            dictionary["totals"] = new Dictionary<string, object> { ["type"] = "object", ["additionalProperties"] = true, ["default"] = new Dictionary<string, object>() };
            // Items reuse the shared semantic requirement schema, as do hierarchy_requirements and
            // value_requirements below.
            dictionary["attribute_requirements"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["items"] = semanticRequirementSchema,
                ["default"] = new object[0],
                ["description"] = "Explicit structured requirements for Dictionary.Attribute materialization in LLM2. Use [] when none."
            };
            dictionary["hierarchy_requirements"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = semanticRequirementSchema, ["default"] = new object[0] };
            dictionary["value_requirements"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["items"] = semanticRequirementSchema,
                ["default"] = new object[0],
                ["description"] = "Explicit structured requirements for mutable Dictionary.Values materialization in LLM2. Use [] when none. For SystemDictionary this must always be []; existing system values are factual read-only context in DESIGN."
            };
            // Unlike the Area and workbook selections, these items are bare strings, and
            // uniqueItems rejects duplicates. For example, ["s1","s1"] fails, while ["s1","s2"]
            // passes.
            dictionary["selections"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["items"] = new Dictionary<string, object> { ["type"] = "string" },
                ["default"] = new object[0],
                ["uniqueItems"] = true,
                ["description"] = "Runtime-derived unique union of selection_design_id values used by WorkbookWithDic, WorksheetWithDic, Area.DictionaryStructure and Area.Formulas. This list is an index, not a source of semantic requirements."
            };
            // totals, dictionary_kind and detail_level are not required, but the four list fields
            // are, so each must be present, even as [].
            var dictionarySchema = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = dictionary,
                ["required"] = new[] { "design_id", "target_kind", "action", "object_id", "name", "attribute_requirements", "hierarchy_requirements", "value_requirements", "selections" },
                ["additionalProperties"] = false
            };
            // Describes one use of a Dictionary inside an Area, not the Dictionary itself. It
            // links to the dictionary through dictionary_design_id.
            var anchored = baseProperties(new[] { "Area.DictionaryStructure" });
            // Replaces nothing from the base, but unlike the workbook variant it is a non-nullable
            // string. A dictionary use inside an Area must always name its dictionary.
            anchored["dictionary_design_id"] = new Dictionary<string, object> { ["type"] = "string" };
            // Uses the same selection item schema as workbooks and worksheets, not the
            // Area-specific formula one.
            anchored["selections"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["items"] = workbookSelectionSchema,
                ["default"] = new object[0],
                ["description"] = "Mandatory for every Dictionary use in every Area; use [] when unrestricted."
            };
            anchored["layout_requirement"] = CreateNullableStringSchema(null);
            anchored["display_requirement"] = CreateNullableStringSchema(null);
            // Filters are expressed as semantic requirement items, not as native filter
            // expressions.
            anchored["filter_requirements"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = semanticRequirementSchema, ["default"] = new object[0] };
            // "name" is absent from required here, so an Area dictionary use may omit it, unlike
            // workbooks, worksheets, dictionaries, measures and Areas.
            var areaDictionary = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = anchored,
                ["required"] = new[] { "design_id", "target_kind", "action", "object_id", "dictionary_design_id", "selections", "layout_requirement", "display_requirement", "filter_requirements" },
                ["additionalProperties"] = false
            };
            // Measures share the base fields and add semantic calculation and aggregation
            // descriptors. Both of those are nullable strings.
            var measure = baseProperties(new[] { "Area.Measures" });
            measure["calculation_kind"] = CreateNullableStringSchema("Semantic kind such as input/load/copy/formula; this is not an operation code.");
            measure["aggregation_requirement"] = CreateNullableStringSchema("Explicit semantic behavior of this Measure on hierarchy/group levels, e.g. sum monthly values or do not show an annual value.");
            // An open object with no default. Because it is listed as required, a producer must
            // still send at least {}.
            measure["data_requirement"] = new Dictionary<string, object> { ["type"] = "object", ["additionalProperties"] = true };
            var measureSchema = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = measure,
                ["required"] = new[] { "design_id", "target_kind", "action", "object_id", "name", "calculation_kind", "aggregation_requirement", "data_requirement" },
                ["additionalProperties"] = false
            };
            // Formulas link to their target measure and operands through design_id strings rather
            // than physical IDs. "name" is not required for them.
            var formula = baseProperties(new[] { "Area.Formulas" });
            // Non-nullable, so every formula must point at a measure design_id.
            formula["target_measure_design_id"] = new Dictionary<string, object> { ["type"] = "string" };
            // Operands are design_ids only. Nothing in this schema checks that they resolve to
            // entities in the same project; that rule is carried only in the description text.
            formula["operand_design_ids"] = CreateStringArraySchema("Logical design_id values of all project entities used as formula operands/dependencies. Referenced objects must exist in this Core Project.");
            formula["semantic_formula"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Semantic formula only. Do not emit native formula AST or operation arguments." };
            formula["semantic_scope"] = CreateNullableStringSchema(null);
            // The only selections array that uses the Area selection schema. An empty array means
            // the formula applies to the whole Area.
            formula["selections"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["items"] = areaSelectionSchema,
                ["default"] = new object[0],
                ["description"] = "Always present. [] means the Formula applies to the whole Area; otherwise each item narrows it for one Dictionary."
            };
            var formulaSchema = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = formula,
                ["required"] = new[] { "design_id", "target_kind", "action", "object_id", "target_measure_design_id", "operand_design_ids", "semantic_formula", "semantic_scope", "selections" },
                ["additionalProperties"] = false
            };
            // The top-level Area is the deepest container. It holds arrays of the Area-dictionary,
            // measure and formula schemas built above, so those three never appear at project
            // level.
            var topLevelArea = baseProperties(new[] { "Area.Object" });
            topLevelArea["cell_meaning"] = CreateNullableStringSchema(null);
            topLevelArea["dictionaries"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = areaDictionary };
            topLevelArea["measures"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = measureSchema };
            // Nullable in type even though the description asks for it when measures exist. That
            // condition is not expressed structurally, so a schema validator alone will not
            // enforce it.
            topLevelArea["measures_display_requirement"] = CreateNullableStringSchema("Required and non-empty when Area has Measures. Defines the display-name semantics of the built-in MEASURES/Variables slice; MEASURES is never Area.DictionaryStructure.");
            topLevelArea["formulas"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = formulaSchema };
            // The cascade order in the description matters to consumers: a later mechanism may
            // override properties set by an earlier one. The schema itself only accepts an array
            // of semantic requirements.
            topLevelArea["formatting_requirements"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["items"] = semanticRequirementSchema,
                ["default"] = new object[0],
                ["description"] = "Semantic formatting requirements. Choose mechanisms by application rule and cascade: (1) DictionaryAllLabelFormatting gives one common format to all headers of a dictionary; horizontal dictionary -> rows, vertical -> columns; when formatting depends on a specific dictionary value/value set, selection or expression use AxisFormatRules; (2) FormatParameters gives base formatting to Area data, with AreaLabel as a separate object; (3) MeasureDataFormat applies to all data rows/columns of the selected measure according to MEASURES orientation, horizontal -> rows, vertical -> columns; (4) AxisFormatRules are dynamic axis-bound rules with filtering and header/extHeader/data scope. Later mechanisms may override properties set by earlier ones; dynamic-rule list order is significant. No mechanism selects an arbitrary set of individual cells. MeasureHeaderLevel is only left-edge indentation of a measure header."
            };
            // All five Area content fields are required, so an Area without measures still sends
            // "measures": [] and "measures_display_requirement" as null.
            var topLevelAreaSchema = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = topLevelArea,
                ["required"] = new[] { "design_id", "target_kind", "action", "object_id", "name", "dictionaries", "measures", "measures_display_requirement", "formulas", "formatting_requirements" },
                ["additionalProperties"] = false
            };

            // The root object closes the structure with additionalProperties false and requires
            // every listed property. A response must therefore carry all fifteen top-level fields,
            // using [] or null where nothing applies.
            return new Dictionary<string, object>
            {
                ["type"] = "object",
                ["description"] = "DESIGN LLM1 AI-friendly Core Project. It is optimized for semantic design, not for execution groups. Native operation_code, native arguments, FltrExpression, native Formula/Filter AST and tN are forbidden here.",
                ["properties"] = new Dictionary<string, object>
                {
                    ["schema_version"] = new Dictionary<string, object> { ["type"] = "integer", ["enum"] = new[] { 1 } },
                    ["project_phase"] = new Dictionary<string, object> { ["type"] = "string", ["enum"] = new[] { "core" } },
                    ["goal"] = new Dictionary<string, object> { ["type"] = "string" },
                    ["solution_kind"] = new Dictionary<string, object> { ["type"] = "string", ["enum"] = new[] { "design_only", "design_and_execute" } },
                    ["unresolved"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = new Dictionary<string, object> { ["type"] = "string" }, ["default"] = new object[0], ["description"] = "Only blocking ambiguities that prevent a semantic Core Project decision." },
                    ["requires_user_input"] = new Dictionary<string, object> { ["type"] = "boolean" },
                    ["blocking_requirements"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = new Dictionary<string, object> { ["type"] = "string" }, ["default"] = new object[0] },
                    ["workbooks"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = workbookSchema },
                    ["dictionaries"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = dictionarySchema },
                    ["areas"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = topLevelAreaSchema },
                    ["data_requirements"] = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["description"] = "Semantic/reference/control context for future Area user data only. Preserve explicit examples, unknown values and control/expected values without inventing rows. This field never authorizes Area data writes and never triggers TableData completion.",
                        ["additionalProperties"] = true
                    },
                    ["table_data_requirements"] = new Dictionary<string, object>
                    {
                        ["type"] = "array",
                        ["items"] = semanticRequirementSchema,
                        ["default"] = new object[0],
                        ["description"] = "Explicit requirements for a separate service TableData: model metadata storing values for combinations of dictionary members, for example axis filtering by allowed combinations or constants/parameters used to form calculation formulas. This is the only mechanical source of table_data_completion; use [] when no service TableData is needed."
                    },
                    ["jobs_exchange_requirements"] = new Dictionary<string, object>
                    {
                        ["type"] = "array",
                        ["items"] = semanticRequirementSchema,
                        ["default"] = new object[0],
                        ["description"] = "Semantic requirements for tasks and exchange. Task is the standalone job container; ActionGroup is an optional container inside Task. DBExport/PythonProgramm/WebExport/Copy/FileExport/ExcelImport are actions inside Task or ActionGroup. DBImport/WebImport/FileImport may also be direct children of TableData and then describe that TableData object's own load source; do not create Task.Object for that case. If the user asks to create a new task with a concrete action, preserve both requirements: the Task container and the action/mapping/profile."
                    },
                    ["reports_requirements"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = semanticRequirementSchema, ["default"] = new object[0] },
                    ["synthesis_required"] = new Dictionary<string, object>
                    {
                        ["type"] = new[] { "boolean", "null" },
                        ["description"] = "false means missing input data must not be invented."
                    }
                },
                ["required"] = new[] { "schema_version", "project_phase", "goal", "solution_kind", "unresolved", "requires_user_input", "blocking_requirements", "workbooks", "dictionaries", "areas", "data_requirements", "table_data_requirements", "jobs_exchange_requirements", "reports_requirements", "synthesis_required" },
                ["additionalProperties"] = false
            };
        }

        /// <summary>
        /// Builds the schema of one factual read request. Only the consumer and the sections are
        /// mandatory. The three identity fields object_id, formula_ident and name are all optional
        /// and nullable, so the required list does not enforce the identity priority stated in the
        /// description.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject CreateDesignModelReadSchemaJson()
        {
            // A new JObject is returned on every call. Embedding it in several completion nodes
            // therefore never shares JSON tokens between them.
            var read = new Newtonsoft.Json.Linq.JObject();
            read["type"] = "object";
            read["description"] = "Factual read required by a concrete future executable materializer. consumer_design_id declares the semantic consumer; Runtime mechanically routes the read to that consumer's canonical execution group. Identity priority is object_id -> formula_ident -> name; tN is forbidden.";
            var properties = new Newtonsoft.Json.Linq.JObject();
            // minLength 1 rejects an empty consumer_design_id. A whitespace-only value still
            // passes.
            properties["consumer_design_id"] = new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "string",
                ["minLength"] = 1,
                ["description"] = "design_id of the executable Completed Project node that consumes this fact. Required by the DESIGN contract for unambiguous automatic Manifest formation."
            };
            properties["object_id"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("string", "null") };
            properties["formula_ident"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("string", "null") };
            properties["name"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("string", "null") };
            // The allowed section names come from the catalog at the time of the call. Each value
            // it returns becomes one enum entry, so the list of accepted sections follows the
            // catalog without changes here.
            properties["sections"] = new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "array",
                ["items"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = "string",
                    ["enum"] = new Newtonsoft.Json.Linq.JArray(AIExecutionModelReadSectionCatalog.GetAll())
                }
            };
            properties["query"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("string", "null") };
            // Paging bounds: offset may be 0, while limit and children_limit must be at least 1
            // when given. null means the field is not set.
            properties["offset"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("integer", "null"), ["minimum"] = 0 };
            properties["limit"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("integer", "null"), ["minimum"] = 1 };
            properties["include_deleted"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("boolean", "null") };
            properties["children_limit"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("integer", "null"), ["minimum"] = 1 };
            read["properties"] = properties;
            // Only these two names are required. A read such as
            // {"consumer_design_id":"a1","sections":["x"]} is structurally complete, provided "x"
            // is in the catalog.
            read["required"] = new Newtonsoft.Json.Linq.JArray("consumer_design_id", "sections");
            read["additionalProperties"] = false;
            return read;
        }

        /// <summary>
        /// Builds a closed object schema for one completion node with a fixed set of base fields.
        /// The caller supplies the allowed target kinds, optional extra properties that can add or
        /// replace fields, and optional extra required names.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject CreateDesignCompletionNodeSchemaJson(
            System.Collections.Generic.IEnumerable<string> targetKinds,
            Newtonsoft.Json.Linq.JObject extraProperties = null,
            System.Collections.Generic.IEnumerable<string> extraRequired = null)
        {
            var completes = new Newtonsoft.Json.Linq.JObject();
            completes["design_id"] = new Newtonsoft.Json.Linq.JObject { ["type"] = "string" };
            // Blank entries are dropped and duplicates are removed case-insensitively, keeping the
            // first spelling seen. For example, ["Area.Object","area.object"," "] becomes
            // ["Area.Object"]. A null targetKinds gives an empty enum, which no value can match.
            completes["target_kind"] = new Newtonsoft.Json.Linq.JObject { ["type"] = "string", ["enum"] = new Newtonsoft.Json.Linq.JArray(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(targetKinds ?? System.Linq.Enumerable.Empty<string>(), value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase)) };
            completes["action"] = new Newtonsoft.Json.Linq.JObject { ["type"] = "string", ["enum"] = new Newtonsoft.Json.Linq.JArray("create", "reuse", "edit", "delete", "move") };
            completes["object_id"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("string", "null") };
            completes["formula_ident"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("string", "null"), ["description"] = "Stable FormulaIdent for a new/referenced object when applicable. It is logical/factual identity support, never a physical object_id." };
            completes["parent_design_id"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("string", "null") };
            completes["parent_object_id"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("string", "null") };
            completes["name"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("string", "null") };
            completes["purpose"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("string", "null") };
            completes["semantic_requirement"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("string", "null") };
            completes["semantic_definition"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("string", "null") };
            // These two lists are plain string arrays. They are optional, because the base
            // required list does not name them.
            completes["requirement_design_ids"] = new Newtonsoft.Json.Linq.JObject { ["type"] = "array", ["items"] = new Newtonsoft.Json.Linq.JObject { ["type"] = "string" } };
            completes["dependency_design_ids"] = new Newtonsoft.Json.Linq.JObject { ["type"] = "array", ["items"] = new Newtonsoft.Json.Linq.JObject { ["type"] = "string" } };
            // Either null or an object with any keys, so the shape of completion_spec is left to
            // whoever consumes it.
            completes["completion_spec"] = new Newtonsoft.Json.Linq.JObject { ["type"] = new Newtonsoft.Json.Linq.JArray("object", "null"), ["additionalProperties"] = true };
            // Every completion node gets its own new read schema, so model reads are validated the
            // same way whatever target kinds the node allows.
            completes["model_reads"] = new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "array",
                ["items"] = CreateDesignModelReadSchemaJson()
            };

            // properties is the same object as completes, not a copy, so the extras below are
            // written straight into the base properties.
            var properties = completes;
            // Extra properties are applied after the base ones. An extra with the same name, such
            // as "name", replaces the base definition. Each value is deep-cloned, so the caller's
            // JObject is not changed and its tokens are not shared with the result.
            foreach (Newtonsoft.Json.Linq.JProperty extra in (extraProperties ?? new Newtonsoft.Json.Linq.JObject()).Properties())
                properties[extra.Name] = extra.Value.DeepClone();

            // The four base names are always required, whatever the caller passes.
            var required = new Newtonsoft.Json.Linq.JArray("design_id", "target_kind", "action", "object_id");
            // Blank names are skipped, and so are names already present when compared
            // case-insensitively. For example, ["name","NAME","Object_ID"," "] adds only "name".
            foreach (string field in extraRequired ?? System.Linq.Enumerable.Empty<string>())
                if (!string.IsNullOrWhiteSpace(field) && !System.Linq.Enumerable.Contains(required.Values<string>(), field, StringComparer.OrdinalIgnoreCase))
                    required.Add(field);

            // Wraps the merged properties and required list in a closed object, so any key that is
            // neither a base field nor an extra is rejected.
            return new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = required,
                ["additionalProperties"] = false
            };
        }
    }
}
