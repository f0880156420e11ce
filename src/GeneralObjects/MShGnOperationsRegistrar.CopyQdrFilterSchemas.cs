/*
 * Builds JSON Schema documents as Json.NET objects for three structures handed to an AI-facing
 * contract: a copy profile, an MShMeasureQDR value and a recursive MShFilterExpression tree. The
 * copy profile schema is put together from small helper schemas, the QDR schema is generated by
 * reflection over the live CLR type, and the filter schema places that QDR schema inside every
 * expression node it describes. The methods keep no state, and each call returns newly built
 * objects, so callers may change a result without affecting later calls.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;

using ElveBex.MSHData;
using Excel = Microsoft.Office.Interop.Excel;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Returns the schema for a whole copy profile. A per-dimension mapping schema is built
        /// first and then used as the item schema of the dimensionMappings array in the root
        /// object.
        /// </summary>
        private static JObject BuildCopyProfileAiJsonSchema()
        {
            // Only enabled, transformationCode and transformationArgumentIndex are required per
            // mapping. transformationCode is a string enum ("0" to "5"), not an integer, so a
            // value such as 3 without quotes does not match it. The two selection entries start as
            // bare object-or-null types and are replaced below.
            JObject schema = BuildNamedObjectSchema(
                new JObject
                {
                    ["enabled"] = new JObject { ["type"] = "boolean" },
                    ["senderDictionaryCode"] = NullableStringJsonSchema(),
                    ["receiverDictionaryCode"] = NullableStringJsonSchema(),
                    ["transformationCode"] = new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("0", "1", "2", "3", "4", "5"),
                        ["description"] = "Native CopyDimTransformation code: 0=Нет, 1=Атрибут отправителя, 2=Атрибут получателя, 3=Родитель, 4=Ребенок, 5=Ребенок/внук и глубже."
                    },
                    ["transformationArgumentIndex"] = new JObject
                    {
                        ["type"] = "integer",
                        ["minimum"] = 0,
                        ["description"] = "Индекс атрибута/иерархии, используемый выбранной трансформацией. Для transformationCode=0 обычно 0; для трансформаций, требующих атрибут/иерархию, индекс должен соответствовать factual model definition."
                    },
                    ["senderSelection"] = new JObject { ["type"] = new JArray("object", "null") },
                    ["receiverSelection"] = new JObject { ["type"] = new JArray("object", "null") }
                },
                new[] { "enabled", "transformationCode", "transformationArgumentIndex" });
            // The as-cast yields null if the helper did not place a JObject under "properties". In
            // that case the selections keep the loose object-or-null type set above and the method
            // still returns a usable schema.
            JObject properties = schema["properties"] as JObject;
            if (properties != null)
            {
                // BuildSelectionAiJsonSchema is called once per side, so sender and receiver each
                // get their own schema instance rather than sharing one token.
                properties["senderSelection"] = BuildNullableObjectSchema(BuildSelectionAiJsonSchema());
                properties["receiverSelection"] = BuildNullableObjectSchema(BuildSelectionAiJsonSchema());
            }

            // The root lists no required fields but rejects an empty object through minProperties
            // = 1, so any non-empty subset of these keys is valid. additionalProperties = false
            // rejects keys that are not listed here.
            JObject root = new JObject
            {
                ["type"] = "object",
                ["minProperties"] = 1,
                ["additionalProperties"] = false,
                ["properties"] = new JObject
                {
                    ["areaCodeSender"] = NullableStringJsonSchema(),
                    ["areaCodeReceiver"] = NullableStringJsonSchema(),
                    ["measureMappings"] = new JObject
                    {
                        ["type"] = "array",
                        ["items"] = BuildNamedObjectSchema(
                            new JObject
                            {
                                ["senderMeasureCode"] = RequiredStringJsonSchema(),
                                ["receiverMeasureCode"] = NullableStringJsonSchema()
                            },
                            new[] { "senderMeasureCode" })
                    },
                    ["dimensionMappings"] = new JObject
                    {
                        ["type"] = "array",
                        ["items"] = schema
                    },
                    ["isAreaSenderObjDataRefresh"] = new JObject { ["type"] = "boolean" },
                    ["isAreaReceiverObjDataRefresh"] = new JObject { ["type"] = "boolean" },
                    ["isDataReceiverClear"] = new JObject { ["type"] = "boolean" },
                    ["sheetCalculationMode"] = new JObject
                    {
                        ["type"] = "integer",
                        ["enum"] = new JArray(0, 1, 2, 3)
                    },
                    ["isOnLineCopy"] = new JObject { ["type"] = "boolean" }
                }
            };
            // The per-dimension schema built above is reachable only through
            // dimensionMappings.items; it is not returned separately.
            return root;
        }

        /// <summary>
        /// Builds an object-or-null schema with one property per public instance property of
        /// MShMeasureQDR. Adding a property to that class therefore changes this schema with no
        /// edit here.
        /// </summary>
        private static JObject BuildMeasureQdrAiJsonSchema()
        {
            JObject properties = new JObject();
            // Only readable, writable, non-indexed properties are kept, so get-only properties and
            // indexers never appear in the schema.
            foreach (PropertyInfo property in typeof(MShMeasureQDR).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(item => item != null && item.CanRead && item.CanWrite && item.GetIndexParameters().Length == 0))
            {
                // Nullable types are unwrapped first so that int? is matched by the integer
                // branch; the resulting schema type is plain "integer" with no null alternative.
                Type propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                JObject propertySchema = new JObject
                {
                    ["description"] = "Native MShMeasureQDR." + property.Name + " field used by the same QDR model that QDRForm edits. Use semantic/factual identities exactly; do not invent codes."
                };
                // The branches are checked in order. Strings are matched before the IEnumerable
                // test because string itself implements IEnumerable.
                if (propertyType == typeof(string))
                    propertySchema["type"] = new JArray("string", "null");
                else if (propertyType == typeof(bool))
                    propertySchema["type"] = "boolean";
                else if (propertyType == typeof(byte) || propertyType == typeof(short) || propertyType == typeof(int) || propertyType == typeof(long))
                    propertySchema["type"] = "integer";
                else if (propertyType == typeof(float) || propertyType == typeof(double) || propertyType == typeof(decimal))
                    propertySchema["type"] = "number";
                else if (typeof(System.Collections.IEnumerable).IsAssignableFrom(propertyType) && propertyType != typeof(string))
                {
                    // Collections such as arrays or lists get an item schema that has a
                    // description only, so the schema leaves item contents unconstrained.
                    propertySchema["type"] = new JArray("array", "null");
                    propertySchema["items"] = new JObject { ["description"] = "Native item of " + property.Name + "; preserve exact field structure returned by the live QDR/model contract when nested structure is required." };
                }
                else
                {
                    // Any other type, for example a nested class, becomes object-or-null. The
                    // generic description is extended rather than replaced.
                    propertySchema["type"] = new JArray("object", "null");
                    propertySchema["description"] = Convert.ToString(propertySchema["description"]) + " Nested value uses its native Json.NET model representation.";
                }
                // Each property is keyed by its exact CLR name, so the JSON keys follow the
                // class's casing, for example "Name" rather than "name".
                properties[property.Name] = propertySchema;
            }
            // additionalProperties = false limits a QDR value to the reflected names, and the
            // outer type allows the whole QDR to be null.
            JObject result = new JObject
            {
                ["type"] = new JArray("object", "null"),
                ["additionalProperties"] = false,
                ["description"] = "MShMeasureQDR native contract used by QDRForm/ExprDV. Public writable fields are exposed explicitly from the live CLR type so COMMON does not receive an opaque object.",
                ["properties"] = properties
            };
            return result;
        }
        /// <summary>
        /// Returns the schema for a filter expression node. It combines a property map expanded to
        /// a fixed depth with x- annotations that state the per-ExprType requirements, operator
        /// arity and result types in data, since JSON Schema keywords alone cannot express them
        /// here.
        /// </summary>
        private static JObject BuildFilterExpressionAiJsonSchema()
        {
            // The trailing JSON null lets OperationID be null in nodes that are not operations.
            JArray operationEnum = new JArray(
                "AND", "OR", "NOT", "ISNULL", "EQ", "NE", "LT", "LE", "GT", "GE",
                "IDENTICAL", "NONEIDENTICAL", "CONSIST", "STARTWITH", "ENDWITH",
                "INLIST", "SUM", "MINUS", "MULTIPLY", "DIVIDE", JValue.CreateNull());
            JArray valTypeEnum = new JArray("NUMBER", "TEXT", "BOOL", "DATE", JValue.CreateNull());

            // The delegate variable is declared as null first so the lambda assigned next can call
            // itself through it.
            Func<bool, JObject> buildNodeProperties = null;
            // With expandChild = true, each ExprArg item gets the full field set, built by calling
            // this lambda with false. With false, each item is only an object stub marked
            // x-recursive. The schema is therefore written out two levels deep, and deeper levels
            // rely on the annotations.
            buildNodeProperties = (bool expandChild) =>
            {
                JObject properties = new JObject();
                properties["ExprType"] = new JObject
                {
                    ["type"] = "integer",
                    ["enum"] = new JArray(0, 1, 2, 3, 4),
                    ["description"] = "Native node type: 0=OPERATION, 1=CONST/literal, 2=FIELD/dictionary parameter, 3=DATA, 4=QDR."
                };
                // The enum arrays are deep-cloned so that each depth holds its own JArray instance
                // instead of reusing one token under several parents.
                properties["OperationID"] = new JObject
                {
                    ["type"] = new JArray("string", "null"),
                    ["enum"] = (JArray)operationEnum.DeepClone()
                };
                // ExprArg may be null, for example for a literal or field node that has no
                // children.
                properties["ExprArg"] = new JObject
                {
                    ["type"] = new JArray("array", "null"),
                    ["items"] = !expandChild
                        ? (JObject)new JObject
                        {
                            ["type"] = "object",
                            ["description"] = "Recursive MShFilterExpression child. Repeat the exact same fields/rules published for this node at every depth.",
                            ["x-recursive"] = true
                        }
                        : new JObject
                        {
                            ["type"] = "object",
                            ["additionalProperties"] = false,
                            ["description"] = "Recursive child MShFilterExpression node. Its ExprArg descendants repeat this same native node contract.",
                            ["properties"] = buildNodeProperties(false),
                            ["required"] = new JArray("ExprType"),
                            ["x-recursive"] = true
                        }
                };
                // An empty schema object places no constraint, so Value can be any JSON value,
                // whether number, string, boolean or null.
                properties["Value"] = new JObject();
                properties["ValType"] = new JObject
                {
                    ["type"] = new JArray("string", "null"),
                    ["enum"] = (JArray)valTypeEnum.DeepClone()
                };
                properties["DicCode"] = NullableStringJsonSchema();
                // The minimum of 0 rejects negative indexes; values above 1000 are still allowed
                // by this schema. The per-node rules below add that AttrHierCode is also needed
                // from 1000 upward.
                properties["DimValParInd"] = new JObject
                {
                    ["type"] = new JArray("integer", "null"),
                    ["minimum"] = 0,
                    ["description"] = "0=current ValCode; 1=current selection index; 1000+index=attribute; 2000+/3000+/4000+/5000+index=hierarchy-derived value. For >=1000 AttrHierCode is required."
                };
                properties["AttrHierCode"] = NullableStringJsonSchema();
                properties["DataCode"] = NullableStringJsonSchema();
                // The QDR schema is rebuilt by reflection for each call of the lambda. One schema
                // build therefore reflects over MShMeasureQDR twice, once for the root level and
                // once for the expanded child level.
                properties["QDR"] = BuildMeasureQdrAiJsonSchema();
                return properties;
            };

            // Only ExprType is required at the root. The fields each node type needs are listed
            // under x-node-contracts, for example type 1 needs Value and ValType, and a consumer
            // has to enforce them. Because x-root-result is BOOL, a root SUM node would break the
            // contract even though it matches the property schema.
            JObject nodeSchema = new JObject
            {
                ["type"] = new JArray("object", "null"),
                ["additionalProperties"] = false,
                ["description"] = "Canonical recursive MShFilterExpression native schema. Every ExprArg item recursively uses this exact contract. Root expression must return BOOL. ExprType 0..4 are supported for AI; native 5/6 are intentionally not exposed.",
                ["properties"] = buildNodeProperties(true),
                ["required"] = new JArray("ExprType"),
                ["x-recursive"] = true,
                ["x-expr-type-meaning"] = new JObject
                {
                    ["0"] = "OPERATION",
                    ["1"] = "CONST",
                    ["2"] = "FIELD_OR_DICTIONARY_PARAMETER",
                    ["3"] = "DATA",
                    ["4"] = "QDR"
                },
                ["x-recursion-rule"] = "For every depth, each ExprArg item uses the same ExprType/OperationID/ExprArg/Value/ValType/DicCode/DimValParInd/AttrHierCode/DataCode/QDR node fields and the same node-specific requirements.",
                ["x-node-contracts"] = new JObject
                {
                    ["0"] = new JObject
                    {
                        ["name"] = "operation",
                        ["required"] = new JArray("OperationID", "ExprArg"),
                        ["rule"] = "OperationID must be one of the published uppercase codes; ExprArg children recursively use this same MShFilterExpression contract."
                    },
                    ["1"] = new JObject
                    {
                        ["name"] = "literal",
                        ["required"] = new JArray("Value", "ValType"),
                        ["val_types"] = new JArray("NUMBER", "TEXT", "BOOL", "DATE")
                    },
                    ["2"] = new JObject
                    {
                        ["name"] = "dictionary_value_parameter",
                        ["required"] = new JArray("DicCode", "DimValParInd"),
                        ["rule"] = "For DimValParInd>=1000 AttrHierCode is also required and must be the stable factual attribute/hierarchy code."
                    },
                    ["3"] = new JObject { ["name"] = "model_data", ["required"] = new JArray("DataCode"), ["rule"] = "DataCode must be exact MShData.ObjCode; if extracting an attribute/hierarchy, use factual DicCode/DimValParInd/AttrHierCode." },
                    ["4"] = new JObject { ["name"] = "measure_qdr", ["required"] = new JArray("QDR"), ["rule"] = "QDR must follow the published MShMeasureQDR field schema and use factual measure/dictionary identities supported by the consuming operation." }
                },
                ["x-operation-arity"] = new JObject
                {
                    ["one"] = new JArray("NOT", "ISNULL"),
                    ["two"] = new JArray("EQ", "NE", "LT", "LE", "GT", "GE", "IDENTICAL", "NONEIDENTICAL", "CONSIST", "STARTWITH", "ENDWITH", "INLIST", "MINUS", "MULTIPLY", "DIVIDE"),
                    ["one_or_more"] = new JArray("AND", "OR", "SUM")
                },
                ["x-operation-result"] = new JObject
                {
                    ["BOOL"] = new JArray("AND", "OR", "NOT", "ISNULL", "EQ", "NE", "LT", "LE", "GT", "GE", "IDENTICAL", "NONEIDENTICAL", "CONSIST", "STARTWITH", "ENDWITH", "INLIST"),
                    ["NUMBER"] = new JArray("SUM", "MINUS", "MULTIPLY", "DIVIDE")
                },
                ["x-root-result"] = "BOOL"
            };
            return nodeSchema;
        }

    }
}
