/*
 * Builds the JSON schemas that describe a native selection, and a saved selection, to an AI caller
 * as Newtonsoft JObject trees. BuildSelectionAiJsonSchema assembles a per-rule schema with
 * OperationType-dependent required fields and prose contracts, then wraps it in a closed selection
 * object. BuildSavedSelectionAiJsonSchema takes that result, adds the saved-selection identity
 * fields and rewrites the required list. The private helpers produce the small reusable pieces.
 * Every call creates new JObject instances, so one caller's edits to a returned schema never reach
 * another caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    /// <summary>
    /// Canonical AI JSON-schema registrar for native MShFilterExpression and MShSelection.
    /// </summary>
    public static partial class MShGnOperationsRegistrar
    {
        #region Canonical contract builders

        /// <summary>
        /// Produces the selection schema: a closed object requiring DicCode and Rules, where Rules
        /// is a non-empty array of rule objects. The filter-expression sub-schema comes from
        /// BuildFilterExpressionAiJsonSchema. The allowed Action and OperationType values come from
        /// CanonicalSelectionActions and CanonicalSelectionOperationTypes.
        /// </summary>
        internal static JObject BuildSelectionAiJsonSchema()
        {
            // These are the rule's property schemas. No property is required at this level; the
            // allOf block below makes fields required depending on OperationType. Properties typed
            // as string-or-null accept an explicit null.
            JObject ruleProperties = new JObject
            {
                ["Action"] = new JObject
                {
                    ["type"] = "string",
                    ["enum"] = new JArray(CanonicalSelectionActions),
                    ["description"] = "Native action code SelectionRule; используй только опубликованный enum."
                },
                ["OperationType"] = new JObject
                {
                    ["type"] = "string",
                    ["enum"] = new JArray(CanonicalSelectionOperationTypes),
                    ["description"] = "Native тип правила. Поля правила заполняются по x-operation-contracts."
                },
                ["IsIcl"] = new JObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Признак включения/исключения результата правила согласно Selector2."
                },
                ["HierCode"] = new JObject
                {
                    ["type"] = new JArray("string", "null"),
                    ["description"] = "Точный factual dictionary.hierarchies[].objCode текущего справочника. Не выводить из display name."
                },
                ["ArgInd"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "Для RELATION: точный factual dictionary.attributes[].index того же атрибута, чей objCode передан в ArgCode. Для других OperationType не передавать."
                },
                ["ArgCode"] = new JObject
                {
                    ["type"] = new JArray("string", "null"),
                    ["description"] = "Для RELATION: точный factual dictionary.attributes[].objCode текущего справочника; связанный dictionaryCode берётся из этого attribute fact. Не придумывать."
                },
                ["QuanElements"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 1,
                    ["description"] = "Количество элементов для FIRST/LAST и других количественных rules."
                },
                ["Values"] = new JObject
                {
                    ["type"] = "array",
                    ["items"] = RequiredStringJsonSchema(),
                    ["description"] = "Точные factual dictionary.values[].valCode. Это не display names. Для RELATION Values относятся к связанному справочнику выбранного attribute; для остальных rules — к target dictionary."
                },
                ["SelCode"] = new JObject
                {
                    ["type"] = new JArray("string", "null"),
                    ["description"] = "Точный factual dictionary.saved_selections[].objCode/FormulaIdent существующего SavedSelection. Для RELATION selection должен принадлежать связанному справочнику выбранного attribute."
                },
                ["FltrExpression"] = BuildFilterExpressionAiJsonSchema(),
                ["SortAD"] = new JObject
                {
                    ["type"] = "string",
                    ["enum"] = new JArray("A", "D"),
                    ["description"] = "Native направление сортировки: A=ascending, D=descending."
                }
            };

            // Closes the rule object, so keys not listed above are rejected. The only fields
            // required for every rule are Action and OperationType.
            JObject ruleSchema = BuildNamedObjectSchema(
                ruleProperties,
                "Action",
                "OperationType");
            // Each allOf entry is an if/then pair keyed on OperationType. A rule must satisfy the
            // then-clause of every entry whose if matches. For example, OperationType CHILDS
            // matches only the hierarchy entry, so HierCode becomes required. OperationType ALL
            // matches no entry, so nothing beyond Action and OperationType is demanded.
            ruleSchema["allOf"] = new JArray
            {
                new JObject
                {
                    // The if-clause only constrains OperationType. Because OperationType is always
                    // required on a rule, each condition is decided by its actual value.
                    ["if"] = new JObject
                    {
                        ["properties"] = new JObject
                        {
                            ["OperationType"] = new JObject { ["const"] = "LIST" }
                        }
                    },
                    ["then"] = new JObject
                    {
                        ["required"] = new JArray("Values")
                    }
                },
                new JObject
                {
                    ["if"] = new JObject
                    {
                        ["properties"] = new JObject
                        {
                            ["OperationType"] = new JObject
                            {
                                ["enum"] = new JArray(
                                    "HIERARCHY",
                                    "PARENTS",
                                    "CHILDS",
                                    "ANCESTORS",
                                    "DESCENDANTS",
                                    "TOPANCESTORS",
                                    "BOTTOMDESCENDANTS")
                            }
                        }
                    },
                    ["then"] = new JObject
                    {
                        ["required"] = new JArray("HierCode")
                    }
                },
                new JObject
                {
                    ["if"] = new JObject
                    {
                        ["properties"] = new JObject
                        {
                            ["OperationType"] = new JObject { ["const"] = "SELECTION" }
                        }
                    },
                    ["then"] = new JObject
                    {
                        ["required"] = new JArray("SelCode")
                    }
                },
                new JObject
                {
                    ["if"] = new JObject
                    {
                        ["properties"] = new JObject
                        {
                            ["OperationType"] = new JObject { ["const"] = "EXPRESSION" }
                        }
                    },
                    ["then"] = new JObject
                    {
                        ["required"] = new JArray("FltrExpression")
                    }
                },
                new JObject
                {
                    ["if"] = new JObject
                    {
                        ["properties"] = new JObject
                        {
                            ["OperationType"] = new JObject { ["const"] = "RELATION" }
                        }
                    },
                    ["then"] = new JObject
                    {
                        ["required"] = new JArray("ArgCode", "ArgInd"),
                        ["anyOf"] = new JArray
                        {
                            new JObject
                            {
                                // anyOf means a RELATION rule must carry Values, SelCode or both,
                                // on top of ArgCode and ArgInd. A rule with ArgCode and ArgInd but
                                // neither of these fails validation.
                                ["required"] = new JArray("Values")
                            },
                            new JObject
                            {
                                ["required"] = new JArray("SelCode")
                            }
                        }
                    }
                },
                new JObject
                {
                    ["if"] = new JObject
                    {
                        ["properties"] = new JObject
                        {
                            ["OperationType"] = new JObject
                            {
                                ["enum"] = new JArray("FIRST", "LAST")
                            }
                        }
                    },
                    ["then"] = new JObject
                    {
                        ["required"] = new JArray("QuanElements", "SortAD")
                    }
                }
            };
            // Keys starting with x- are not standard JSON Schema keywords, so a generic validator
            // ignores them. They carry rules in prose for the AI reader. Examples are that the
            // first rule must use Action=TO, and the ordering rules that a per-item schema cannot
            // express.
            ruleSchema["x-action-contract"] = new JObject
            {
                ["allowed"] = new JArray(CanonicalSelectionActions),
                ["first_rule"] = "The first Rules[] item must use Action=TO because it creates the intermediate result. Later rules may use TO/ADD/KEEP/REMOVE according to the desired set transformation."
            };
            // A per-item schema cannot see an item's position in the array. For that reason the
            // first-rule restrictions on FIRST/LAST and on the hierarchy-walking types are stated
            // only as text.
            ruleSchema["x-rule-order-contract"] = "FIRST/LAST cannot be the first rule. PARENTS/CHILDS/ANCESTORS/DESCENDANTS/TOPANCESTORS/BOTTOMDESCENDANTS require Values or SelCode when used as the first rule; otherwise they may transform the previous intermediate result.";
            // This gives a per-OperationType summary of the same requirements the allOf block
            // enforces. It also adds the provenance rules, such as exact codes and no invented
            // hierarchy codes, that a schema cannot check.
            ruleSchema["x-operation-contracts"] = new JObject
            {
                ["ALL"] = "No Values/HierCode/ArgCode/ArgInd/SelCode/FltrExpression required.",
                ["LIST"] = "Values[] required; every value is exact factual dictionary.values[].valCode.",
                ["HIERARCHY"] = "HierCode required and must be exact dictionary.hierarchies[].objCode.",
                ["PARENTS/CHILDS/ANCESTORS/DESCENDANTS/TOPANCESTORS/BOTTOMDESCENDANTS"] = "HierCode required and must be exact dictionary.hierarchies[].objCode. The rule transforms Values/SelCode or the previous intermediate result; never invent hierarchy codes.",
                ["SELECTION"] = "SelCode required and must identify an existing factual dictionary.saved_selections entry.",
                ["RELATION"] = "ArgCode and ArgInd are both required: ArgCode=dictionary.attributes[].objCode and ArgInd=the same attribute's factual index. Values/SelCode then belong to that attribute's related dictionaryCode.",
                ["EXPRESSION"] = "FltrExpression required and must satisfy the nested canonical recursive MShFilterExpression schema published here.",
                ["FIRST/LAST"] = "QuanElements>0 and SortAD=A|D required; FIRST/LAST cannot be the first rule because they operate on an intermediate result."
            };
            // This maps each identifier field to the factual data it must be copied from, so the
            // AI looks up codes instead of deriving them from display names.
            ruleSchema["x-factual-sources"] = new JObject
            {
                ["HierCode"] = "dictionary.hierarchies[].objCode from factual model_get_object data",
                ["ArgCode"] = "dictionary.attributes[].objCode from factual model_get_object data",
                ["ArgInd"] = "dictionary.attributes[].index for the same ArgCode",
                ["Values"] = "dictionary.values[].valCode; for RELATION use values of the related attribute dictionaryCode",
                ["SelCode"] = "dictionary.saved_selections[].objCode/FormulaIdent; for RELATION use selections of the related attribute dictionaryCode"
            };

            // These are the selection-level properties. FinSort accepts -1 and above. Rules
            // requires at least one item, and each item is validated against ruleSchema.
            JObject selectionProperties = new JObject
            {
                ["DicCode"] = new JObject
                {
                    ["type"] = "string",
                    ["minLength"] = 1,
                    ["description"] = "Точный physical dictionary code target/reference."
                },
                ["HierCode"] = new JObject
                {
                    ["type"] = new JArray("string", "null"),
                    ["description"] = "Опциональная выбранная иерархия справочника; factual code."
                },
                ["FinSort"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = -1,
                    ["description"] = "Native final-sort setting MShSelection; сохраняй/задавай только по semantic requirement."
                },
                ["Rules"] = new JObject
                {
                    ["type"] = "array",
                    ["minItems"] = 1,
                    ["items"] = ruleSchema
                }
            };

            // The selection object is closed as well, and requires DicCode and Rules. HierCode and
            // FinSort stay optional.
            JObject schema = BuildNamedObjectSchema(
                selectionProperties,
                "DicCode",
                "Rules");
            return schema;
        }

        /// <summary>
        /// Derives the saved-selection schema from a freshly built selection schema. It adds
        /// FormulaIdent, ObjCode, ObjName and ObjFullName, and changes which fields are required.
        /// </summary>
        internal static JObject BuildSavedSelectionAiJsonSchema()
        {
            // A new schema is built here, so the mutations below never alter a schema returned by
            // an earlier BuildSelectionAiJsonSchema call.
            JObject schema = BuildSelectionAiJsonSchema();
            schema["description"] = "Полная самодостаточная схема сохраненного MShSelection. Status и StatusCount не передаются.";
            // The fallback to an empty object only matters if the base schema had no properties
            // map. The assignment on the later line stores whichever map was used.
            JObject properties = schema["properties"] as JObject ?? new JObject();
            // FormulaIdent is limited to 1 to 20 characters. ObjCode and ObjName must be
            // non-empty, while ObjFullName may be an empty string.
            properties["FormulaIdent"] = new JObject
            {
                ["type"] = "string",
                ["minLength"] = 1,
                ["maxLength"] = 20
            };
            properties["ObjCode"] = new JObject
            {
                ["type"] = "string",
                ["minLength"] = 1
            };
            properties["ObjName"] = new JObject
            {
                ["type"] = "string",
                ["minLength"] = 1
            };
            properties["ObjFullName"] = new JObject
            {
                ["type"] = "string"
            };
            schema["properties"] = properties;
            // The loop iterates a ToList snapshot because token.Remove detaches the entry from the
            // JArray being read. Enumerating the array directly while removing would break the
            // enumeration. With the base list of DicCode and Rules, DicCode is removed, and Rules
            // remains.
            JArray required = schema["required"] as JArray ?? new JArray();
            foreach (JToken token in required.ToList())
            {
                // This reads each required entry as text so that it can be compared
                // case-insensitively against the names to drop.
                string name = Convert.ToString((object)token);
                if (string.Equals(name, "DicCode", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "ObjCode", StringComparison.OrdinalIgnoreCase))
                    token.Remove();
            }
            // The names are appended only if no case-insensitive match is already present, so no
            // duplicates are created. Continuing the example, the final list is Rules,
            // FormulaIdent, ObjName.
            foreach (string requiredName in new[]
                     {
                         "FormulaIdent",
                         "ObjName"
                     })
            {
                if (!required.Values<string>().Any(item => string.Equals(item, requiredName, StringComparison.OrdinalIgnoreCase)))
                    required.Add(requiredName);
            }
            // These descriptions are set after the required list changes. DicCode stays in the
            // schema as an optional property, so its text explains how the value is filled when it
            // is omitted. ObjCode was added above, so the lookup finds it and attaches its
            // description.
            if (schema["properties"] is JObject currentProperties)
            {
                if (currentProperties.GetValue("DicCode", StringComparison.OrdinalIgnoreCase) is JObject dicCodeSchema)
                    dicCodeSchema["description"] = "Dictionary target code. In common execution omit it: Runtime fills it from item.object_id; in other execution paths it is normalized from target/gnCode when omitted.";
                if (currentProperties.GetValue("ObjCode", StringComparison.OrdinalIgnoreCase) is JObject objCodeSchema)
                    objCodeSchema["description"] = "Legacy mirror of saved-selection FormulaIdent. May be omitted; Runtime/native normalization sets ObjCode=FormulaIdent.";
            }
            // Stores the edited array back. This matters when required was absent and a new JArray
            // was created.
            schema["required"] = required;
            // Re-asserts that the saved-selection object is closed, so only the base properties
            // plus the four added ones are accepted.
            schema["additionalProperties"] = false;
            return schema;
        }

        /// <summary>
        /// This is the item schema for Values entries: a string with at least one character.
        /// </summary>
        private static JObject RequiredStringJsonSchema()
        {
            return new JObject
            {
                ["type"] = "string",
                ["minLength"] = 1
            };
        }

        /// <summary>
        /// Returns a schema that accepts either a string or null, with no length limit.
        /// </summary>
        private static JObject NullableStringJsonSchema()
        {
            return new JObject
            {
                ["type"] = new JArray("string", "null")
            };
        }

        /// <summary>
        /// Creates a closed object schema. A null properties argument becomes an empty map, which
        /// allows only an empty object. The required key is written only when at least one name is
        /// passed, so no empty required array appears.
        /// </summary>
        private static JObject BuildNamedObjectSchema(JObject properties, params string[] requiredNames)
        {
            JObject schema = new JObject
            {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["properties"] = properties ?? new JObject()
            };
            if (requiredNames != null && requiredNames.Length > 0)
                schema["required"] = new JArray(requiredNames);
            return schema;
        }

        /// <summary>
        /// Deep-clones the input so the caller's schema is left untouched, then widens its type to
        /// object-or-null. A null input yields a schema that contains only that type.
        /// </summary>
        private static JObject BuildNullableObjectSchema(JObject objectSchema)
        {
            JObject schema = objectSchema == null ? new JObject() : (JObject)objectSchema.DeepClone();
            schema["type"] = new JArray("object", "null");
            return schema;
        }

        #endregion Canonical contract builders
    }
}
