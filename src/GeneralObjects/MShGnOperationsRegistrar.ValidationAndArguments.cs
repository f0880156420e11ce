/*
 * Checks codes against a loaded model, converts loosely cased JSON into selection rules, and
 * converts model objects back into JSON. The validators follow one pattern: clear the message,
 * return false with a Russian error text on the first failed check, and return true otherwise.
 * BuildTransientSelectionFromAi and BuildTransientSelectionAiView use the same PascalCase property
 * names, so a selection written by the view builder can be parsed back in. The three
 * Build*Argument methods start from the stored object for a code, overlay the incoming JSON, and
 * deserialize the result. Only FindGnCodeByIdentifier reads shared state, the development
 * repository on Globals.ThisAddIn; every other method works only on its arguments.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using static System.Net.Mime.MediaTypeNames;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Window;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using ElveBex.DraroTro;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Succeeds only when the code resolves to a General entry whose type is Area or TableData.
        /// The id returned by GetGnIdByCode is used directly as a key into General.Values, so a
        /// negative id must be rejected before that lookup.
        /// </summary>
        private static bool ValidateAreaCode(MShFullModel repository, string areaCode, out string errorMessage)
        {
            errorMessage = null;

            // A null repository, a null model or a blank code all give the same message. Null is
            // never dereferenced past this point.
            if (repository == null || repository.Model == null || string.IsNullOrWhiteSpace(areaCode))
            {
                errorMessage = "Не задан код области.";
                return false;
            }

            int areaId = repository.Model.GetGnIdByCode(areaCode);

            if (areaId < 0)
            {
                errorMessage = $"Область с кодом '{areaCode}' не найдена.";
                return false;
            }

            int areaGnType = repository.Model.General.Values[areaId].GetGnType();
            // Both enum members are converted to int because GetGnType returns an int. Any other
            // object type, for example a sheet, is rejected even though its code exists.
            if (areaGnType != Convert.ToInt32(MSHGnTypes.Area) && areaGnType != Convert.ToInt32(MSHGnTypes.TableData))
            {
                errorMessage = $"Объект '{areaCode}' не является областью данных или табличными данными.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The measure is found by a case-insensitive match on ValCode, and the first match wins.
        /// Its third attribute value must equal areaCode, ignoring case. Its seventh attribute
        /// value is checked only when measureIdnt is not blank.
        /// </summary>
        private static bool ValidateMeasureInArea(MShFullModel repository, string areaCode, string measureCode, string measureIdnt, out string errorMessage)
        {
            errorMessage = null;

            if (repository == null || repository.Model == null || repository.Model.Measures == null || repository.Model.Measures.Values == null)
            {
                errorMessage = "Не удалось прочитать показатели модели.";
                return false;
            }

            var measure = repository.Model.Measures.Values
                .FirstOrDefault(value => value != null && string.Equals(value.ValCode, measureCode, StringComparison.OrdinalIgnoreCase));

            if (measure == null)
            {
                errorMessage = $"Показатель с кодом '{measureCode}' не найден.";
                return false;
            }

            // A measure with fewer than three attribute values gets a null area code. For a
            // non-null areaCode that fails the comparison below.
            string measureAreaCode = measure.AttrVals != null && measure.AttrVals.Length > 2
                ? Convert.ToString(measure.AttrVals[2])
                : null;

            if (!string.Equals(measureAreaCode, areaCode, StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = $"Показатель '{measureCode}' не принадлежит области '{areaCode}'.";
                return false;
            }

            // A blank measureIdnt skips this check. For example, measureCode "M1" in area "A"
            // passes with measureIdnt "" even if the seventh attribute holds "X", but fails with
            // measureIdnt "Y".
            if (!string.IsNullOrWhiteSpace(measureIdnt))
            {
                string measureModelIdnt = measure.AttrVals != null && measure.AttrVals.Length > 6
                    ? Convert.ToString(measure.AttrVals[6])
                    : null;

                if (!string.Equals(measureModelIdnt, measureIdnt, StringComparison.OrdinalIgnoreCase))
                {
                    errorMessage = $"measureIdnt '{measureIdnt}' не соответствует показателю '{measureCode}'.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Existence is decided by Dictionaries.ContainsKey, so case matching follows that
        /// dictionary's own comparer. The null code is printed as empty text so the message never
        /// shows "null".
        /// </summary>
        private static bool ValidateDictionaryCode(MShFullModel repository, string dictionaryCode, out string errorMessage)
        {
            errorMessage = null;

            if (repository == null || repository.Model == null || repository.Model.Dictionaries == null || string.IsNullOrWhiteSpace(dictionaryCode) || !repository.Model.Dictionaries.ContainsKey(dictionaryCode))
            {
                errorMessage = $"Справочник с кодом '{dictionaryCode ?? string.Empty}' не найден.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// A missing token or an explicit JSON null both mean "no selection": the method returns
        /// null with a null message. Callers tell this case apart from a failure by checking
        /// errorMessage.
        /// </summary>
        private static MShSelection BuildOptionalTransientSelectionFromAi(JToken token, string dictionaryCode, out string errorMessage)
        {
            errorMessage = null;

            if (token == null || token.Type == JTokenType.Null)
                return null;

            return BuildTransientSelectionFromAi(token, dictionaryCode, out errorMessage);
        }

        /// <summary>
        /// Returns a new MShSelection or null with a message. The selection's dictionary comes from
        /// "dictionaryCode", then "DicCode", then the expected code passed in. When an expected
        /// code is given, the selection must name the same dictionary, ignoring case. For example,
        /// expected "REG" and a selection with "reg" pass, and the selection is built with "reg".
        /// </summary>
        private static MShSelection BuildTransientSelectionFromAi(JToken token, string dictionaryCode, out string errorMessage)
        {
            errorMessage = null;

            JObject selectionObject = token as JObject;
            if (selectionObject == null)
            {
                errorMessage = "selection должен быть объектом.";
                return null;
            }

            // The camelCase name is checked first, so when both names are present "dictionaryCode"
            // wins over "DicCode".
            string selectionDicCode = GetNullableString(selectionObject, "dictionaryCode")
                                       ?? GetNullableString(selectionObject, "DicCode")
                                       ?? dictionaryCode;

            if (string.IsNullOrWhiteSpace(selectionDicCode))
            {
                errorMessage = "В selection не задан обязательный DicCode.";
                return null;
            }

            // With no expected code, any non-blank dictionary named by the JSON is accepted.
            if (!string.IsNullOrWhiteSpace(dictionaryCode) && !string.Equals(selectionDicCode, dictionaryCode, StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = $"selection.DicCode '{selectionDicCode}' не совпадает с ожидаемым справочником '{dictionaryCode}'.";
                return null;
            }

            var selection = new MShSelection(selectionDicCode);
            selection.HierCode = GetNullableString(selectionObject, "hierarchyCode")
                                 ?? GetNullableString(selectionObject, "HierCode");

            // "sort" takes precedence over "FinSort". If either is present but null, FinSort
            // becomes -1. If both are absent, FinSort keeps whatever the constructor set.
            if (HasJsonProperty(selectionObject, "sort"))
                selection.FinSort = GetOptionalInteger(selectionObject, "sort", -1);
            else if (HasJsonProperty(selectionObject, "FinSort"))
                selection.FinSort = GetOptionalInteger(selectionObject, "FinSort", -1);

            // Lookups ignore case, so "RULES" also matches. A value under "rules" that is not an
            // array falls through to the "Rules" lookup, which finds the same property again.
            JArray rulesArray = GetJsonProperty(selectionObject, "rules") as JArray
                                ?? GetJsonProperty(selectionObject, "Rules") as JArray;

            if (rulesArray == null || rulesArray.Count == 0)
            {
                errorMessage = "selection.Rules должен содержать хотя бы одно правило.";
                return null;
            }

            selection.Rules = new List<SelectionRule>();

            // Both sets compare without regard to case, so "add" and "ADD" are both accepted. The
            // text is stored as given, not upper-cased.
            var allowedActions = new HashSet<string>(new[] { "TO", "ADD", "KEEP", "REMOVE" }, StringComparer.OrdinalIgnoreCase);
            var allowedOperationTypes = new HashSet<string>(new[]
            {
        "ALL", "LIST", "HIERARCHY", "PARENTS", "ANCESTORS", "TOPANCESTORS",
        "CHILDS", "DESCENDANTS", "BOTTOMDESCENDANTS", "BUTTOMDESCENDANTS",
        "RELATION", "EXPRESSION", "SELECTION", "FIRST", "LAST"
    }, StringComparer.OrdinalIgnoreCase);

            // Array elements that are not JSON objects are skipped without an error.
            foreach (JObject ruleObject in rulesArray.OfType<JObject>())
            {
                string action = GetNullableString(ruleObject, "action") ?? GetNullableString(ruleObject, "Action");
                string operationType = GetNullableString(ruleObject, "operationType") ?? GetNullableString(ruleObject, "OperationType");

                // A missing Action or OperationType becomes empty text, which is never in the
                // sets, so it counts as unknown and the whole selection fails.
                if (!allowedActions.Contains(action ?? string.Empty) || !allowedOperationTypes.Contains(operationType ?? string.Empty))
                {
                    errorMessage = "В selection.Rules задано неизвестное Action/OperationType.";
                    return null;
                }

                // A fresh object is built so that only the recognized PascalCase names reach
                // SelectionRule deserialization. Any other properties on the incoming rule are
                // dropped.
                var normalizedRule = new JObject();
                normalizedRule["Action"] = action;
                normalizedRule["OperationType"] = operationType;

                // The camelCase aliases are copied first. The passthrough loop below then fills
                // only the names still unset, so an alias beats its PascalCase twin: {"include":
                // true, "IsIcl": false} yields IsIcl true.
                CopyNormalizedRuleValue(ruleObject, normalizedRule, "include", "IsIcl");
                CopyNormalizedRuleValue(ruleObject, normalizedRule, "hierarchyCode", "HierCode");
                CopyNormalizedRuleValue(ruleObject, normalizedRule, "argumentIndex", "ArgInd");
                CopyNormalizedRuleValue(ruleObject, normalizedRule, "argumentCode", "ArgCode");
                CopyNormalizedRuleValue(ruleObject, normalizedRule, "quantity", "QuanElements");
                CopyNormalizedRuleValue(ruleObject, normalizedRule, "values", "Values");
                CopyNormalizedRuleValue(ruleObject, normalizedRule, "selectionCode", "SelCode");
                CopyNormalizedRuleValue(ruleObject, normalizedRule, "filterExpression", "FltrExpression");
                CopyNormalizedRuleValue(ruleObject, normalizedRule, "sortDirection", "SortAD");

                string[] passthroughProperties = new[]
                {
            "IsIcl", "HierCode", "ArgInd", "ArgCode", "QuanElements",
            "Values", "SelCode", "FltrExpression", "SortAD"
        };

                foreach (string propertyName in passthroughProperties)
                {
                    JToken value = GetJsonProperty(ruleObject, propertyName);
                    // The indexer returns null only for a missing name. An alias that was copied
                    // as a JSON null therefore still blocks the PascalCase value.
                    if (value != null && normalizedRule[propertyName] == null)
                        normalizedRule[propertyName] = value.DeepClone();
                }

                SelectionRule rule;
                // A value of the wrong type for a SelectionRule member throws here. The exception
                // text is returned as the message, and no partly built selection escapes.
                try
                {
                    rule = normalizedRule.ToObject<SelectionRule>();
                }
                catch (Exception ex)
                {
                    errorMessage = $"Не удалось преобразовать правило selection: {ex.Message}";
                    return null;
                }

                selection.Rules.Add(rule);
            }

            return selection;
        }

        /// <summary>
        /// Copies a deep clone, so later edits to the target cannot change the source JSON. A
        /// missing source name leaves the target untouched. A present JSON null is copied as null.
        /// </summary>
        private static void CopyNormalizedRuleValue(JObject source, JObject target, string sourceName, string targetName)
        {
            JToken value = GetJsonProperty(source, sourceName);
            if (value != null)
                target[targetName] = value.DeepClone();
        }

        /// <summary>
        /// Produces a JSON description of a task action's external-data mapping. A null action
        /// still yields a full object: isMeasMapping false, dataField null, and empty "areas",
        /// "dimensions" and "areaSelections" arrays. The Python-only arrays are added only for the
        /// PythonProgramm type.
        /// </summary>
        private static JObject BuildExternalDataMappingAiView(MshTaskAction action, MSHGnTypes gnType)
        {
            var view = new JObject
            {
                ["isMeasMapping"] = action != null && action.IsMeasMapping,
                ["dataField"] = action != null && action.DataField != null ? new JValue(action.DataField) : JValue.CreateNull()
            };

            JArray areaMappings = new JArray();
            if (action != null && action.AreaMeasDataMapping != null)
            {
                foreach (var mapping in action.AreaMeasDataMapping)
                {
                    // The measure-mapping form writes all four tuple items. The other form keeps
                    // only the area code from each tuple and discards the rest.
                    if (action.IsMeasMapping)
                        areaMappings.Add(new JObject
                        {
                            ["areaCode"] = mapping.Item1,
                            ["measureCode"] = mapping.Item2,
                            ["measureIdnt"] = mapping.Item3,
                            ["fieldName"] = mapping.Item4 == null ? JValue.CreateNull() : new JValue(mapping.Item4)
                        });
                    else
                        areaMappings.Add(new JObject { ["areaCode"] = mapping.Item1 });
                }
            }

            // The property name depends on the mapping mode, so a reader finds either
            // "measureMappings" or "areas", never both.
            view[action != null && action.IsMeasMapping ? "measureMappings" : "areas"] = areaMappings;

            JArray dimensions = new JArray();
            if (action != null && action.DimsMapping != null)
            {
                // Each dictionary key becomes dictionaryCode. The three value items become the
                // field name, the reference-key flag and the prefix, with null strings written as
                // JSON null.
                foreach (var dimension in action.DimsMapping)
                    dimensions.Add(new JObject
                    {
                        ["dictionaryCode"] = dimension.Key,
                        ["fieldName"] = dimension.Value.Item1 == null ? JValue.CreateNull() : new JValue(dimension.Value.Item1),
                        ["useRefKey"] = dimension.Value.Item2,
                        ["prefix"] = dimension.Value.Item3 == null ? JValue.CreateNull() : new JValue(dimension.Value.Item3)
                    });
            }
            view["dimensions"] = dimensions;

            JArray areaSelections = new JArray();
            if (action != null && action.ReplSels != null)
            {
                // The key tuple holds the area code and the dictionary code. The selection is
                // rendered in the same shape that BuildTransientSelectionFromAi parses.
                foreach (var item in action.ReplSels)
                    areaSelections.Add(new JObject
                    {
                        ["areaCode"] = item.Key.Item1,
                        ["dictionaryCode"] = item.Key.Item2,
                        ["selection"] = BuildTransientSelectionAiView(item.Value)
                    });
            }
            view["areaSelections"] = areaSelections;

            if (gnType == MSHGnTypes.PythonProgramm)
            {
                JArray savedSelections = new JArray();
                if (action != null && action.SvdSelForPy != null)
                {
                    foreach (var item in action.SvdSelForPy)
                        savedSelections.Add(new JObject
                        {
                            ["dictionaryCode"] = item.Key,
                            ["selectionIdentifiers"] = item.Value == null ? new JArray() : new JArray((object)item.Value)
                        });
                }
                view["pythonSavedSelections"] = savedSelections;

                JArray axisFilters = new JArray();
                if (action != null && action.IsAxisFltrForPy != null)
                {
                    foreach (var item in action.IsAxisFltrForPy)
                    {
                        // Keys are identifiers. When no General entry has that identifier in its
                        // fourth attribute, the raw key is shown in place of an area code.
                        string areaCode = FindGnCodeByIdentifier(item.Key) ?? item.Key;
                        axisFilters.Add(new JObject
                        {
                            ["areaCode"] = areaCode,
                            ["horizontal"] = item.Value.Item1,
                            ["vertical"] = item.Value.Item2
                        });
                    }
                }
                view["pythonAxisFilters"] = axisFilters;
            }

            return view;
        }

        /// <summary>
        /// Flattens a copy profile into JSON. When copy is null, every flag is false and
        /// sheetCalculationMode is 0, but isOnLineCopy is true because of the "copy == null ||"
        /// test.
        /// </summary>
        private static JObject BuildCopyProfileAiView(MshMeasCopy copy)
        {
            var view = new JObject
            {
                ["areaCodeSender"] = copy != null && copy.AreaCodeSender != null ? new JValue(copy.AreaCodeSender) : JValue.CreateNull(),
                ["areaCodeReceiver"] = copy != null && copy.AreaCodeReceiver != null ? new JValue(copy.AreaCodeReceiver) : JValue.CreateNull(),
                ["isAreaSenderObjDataRefresh"] = copy != null && copy.IsAreaSenderObjDataRefresh,
                ["isAreaReceiverObjDataRefresh"] = copy != null && copy.IsAreaReceiverObjDataRefresh,
                ["isDataReceiverClear"] = copy != null && copy.IsDataReceiverClear,
                ["sheetCalculationMode"] = copy == null ? 0 : copy.ShtCalcMode,
                ["isOnLineCopy"] = copy == null || copy.IsOnLineCopy
            };

            JArray measureMappings = new JArray();
            if (copy != null && copy.MeasSender_MeasReceiver != null)
            {
                foreach (var mapping in copy.MeasSender_MeasReceiver)
                    measureMappings.Add(new JObject
                    {
                        ["senderMeasureCode"] = mapping.Item1,
                        ["receiverMeasureCode"] = mapping.Item2 == null ? JValue.CreateNull() : new JValue(mapping.Item2)
                    });
            }
            view["measureMappings"] = measureMappings;

            JArray dimensionMappings = new JArray();
            if (copy != null && copy.DicSender_DicReciever != null)
            {
                // The seven tuple items map in order to the enabled flag, the two dictionary
                // codes, the transformation code and argument index, and the sender and receiver
                // selections. Missing selections become JSON null.
                foreach (var mapping in copy.DicSender_DicReciever)
                    dimensionMappings.Add(new JObject
                    {
                        ["enabled"] = mapping.Item1,
                        ["senderDictionaryCode"] = mapping.Item2 == null ? JValue.CreateNull() : new JValue(mapping.Item2),
                        ["receiverDictionaryCode"] = mapping.Item3 == null ? JValue.CreateNull() : new JValue(mapping.Item3),
                        ["transformationCode"] = mapping.Item4,
                        ["transformationArgumentIndex"] = mapping.Item5,
                        ["senderSelection"] = mapping.Item6 == null ? (JToken)JValue.CreateNull() : BuildTransientSelectionAiView(mapping.Item6),
                        ["receiverSelection"] = mapping.Item7 == null ? (JToken)JValue.CreateNull() : BuildTransientSelectionAiView(mapping.Item7)
                    });
            }
            view["dimensionMappings"] = dimensionMappings;

            return view;
        }

        /// <summary>
        /// The output uses the PascalCase names that BuildTransientSelectionFromAi copies through,
        /// so it can be parsed back into a selection. Null rules are dropped, and a null selection
        /// returns null.
        /// </summary>
        private static JObject BuildTransientSelectionAiView(MShSelection selection)
        {
            if (selection == null)
                return null;

            JArray rules = new JArray();
            if (selection.Rules != null)
            {
                foreach (var rule in selection.Rules)
                {
                    if (rule == null)
                        continue;

                    JObject ruleObject = new JObject
                    {
                        ["Action"] = rule.Action,
                        ["OperationType"] = rule.OperationType,
                        ["IsIcl"] = rule.IsIcl,
                        ["HierCode"] = rule.HierCode == null ? JValue.CreateNull() : new JValue(rule.HierCode),
                        ["ArgInd"] = rule.ArgInd,
                        ["ArgCode"] = rule.ArgCode == null ? JValue.CreateNull() : new JValue(rule.ArgCode),
                        ["QuanElements"] = rule.QuanElements,
                        ["Values"] = rule.Values == null ? new JArray() : new JArray((object)rule.Values),
                        ["SelCode"] = rule.SelCode == null ? JValue.CreateNull() : new JValue(rule.SelCode),
                        ["SortAD"] = Convert.ToString(rule.SortAD)
                    };

                    if (rule.FltrExpression != null)
                        ruleObject["FltrExpression"] = JToken.FromObject(rule.FltrExpression);
                    else
                        ruleObject["FltrExpression"] = JValue.CreateNull();

                    rules.Add(ruleObject);
                }
            }

            return new JObject
            {
                ["DicCode"] = selection.DicCode,
                ["HierCode"] = selection.HierCode == null ? JValue.CreateNull() : new JValue(selection.HierCode),
                ["FinSort"] = selection.FinSort,
                ["Rules"] = rules
            };
        }

        /// <summary>
        /// Uses the development repository on Globals.ThisAddIn rather than a passed-in model.
        /// Returns the ValCode of the first General entry whose fourth attribute equals the
        /// identifier, ignoring case. Returns null when any link in that chain is missing or
        /// nothing matches.
        /// </summary>
        private static string FindGnCodeByIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier) || Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryDev == null || Globals.ThisAddIn.RepositoryDev.Model == null || Globals.ThisAddIn.RepositoryDev.Model.General == null)
                return null;

            var general = Globals.ThisAddIn.RepositoryDev.Model.General.Values
                .FirstOrDefault(item => item != null && item.AttrVals != null && item.AttrVals.Length > 3 && string.Equals(Convert.ToString(item.AttrVals[3]), identifier, StringComparison.OrdinalIgnoreCase));

            return general == null ? null : general.ValCode;
        }

        /// <summary>
        /// Every name lookup in this file goes through here, which is why "rules", "Rules" and
        /// "RULES" all resolve to the same property.
        /// </summary>
        private static JToken GetJsonProperty(JObject source, string name)
        {
            return source == null ? null : source.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasJsonProperty(JObject source, string name)
        {
            return GetJsonProperty(source, name) != null;
        }

        /// <summary>
        /// A missing property and a JSON null both return null. Any other token is turned into
        /// text, so a number 5 comes back as "5".
        /// </summary>
        private static string GetNullableString(JObject source, string name)
        {
            JToken value = GetJsonProperty(source, name);
            if (value == null || value.Type == JTokenType.Null)
                return null;

            return Convert.ToString(value);
        }

        /// <summary>
        /// Returns the value even on failure. A blank but non-null string comes back with the
        /// message set, so callers must test errorMessage rather than the return value.
        /// </summary>
        private static string GetRequiredString(JObject source, string name, out string errorMessage)
        {
            errorMessage = null;

            string value = GetNullableString(source, name);
            if (string.IsNullOrWhiteSpace(value))
                errorMessage = $"Не задано обязательное поле '{name}'.";

            return value;
        }

        /// <summary>
        /// A missing property or a JSON null gives the default. A value that cannot convert to bool
        /// throws to the caller, because nothing is caught here.
        /// </summary>
        private static bool GetOptionalBoolean(JObject source, string name, bool defaultValue)
        {
            JToken value = GetJsonProperty(source, name);
            if (value == null || value.Type == JTokenType.Null)
                return defaultValue;

            return value.Value<bool>();
        }

        /// <summary>
        /// Follows the same defaulting rule as GetOptionalBoolean. A non-numeric value throws to
        /// the caller.
        /// </summary>
        private static int GetOptionalInteger(JObject source, string name, int defaultValue)
        {
            JToken value = GetJsonProperty(source, name);
            if (value == null || value.Type == JTokenType.Null)
                return defaultValue;

            return value.Value<int>();
        }

        /// <summary>
        /// Builds the edit argument by serializing the stored TaskAction for the object code and
        /// overlaying the incoming properties. The merged JSON is then deserialized. When no stored
        /// action exists, only the incoming properties are used.
        /// </summary>
        private static MshTaskAction BuildEditTaskActionPropertiesArgument(JObject properties, MShOperationExecutionContext context, MSHGnTypes gnType)
        {
            // The code is read from "ObjCode" or "objCode" exactly, because this indexer lookup is
            // case-sensitive unlike GetJsonProperty. If both are blank, the execution context's
            // target id is used.
            string objectCode = properties?.Value<string>("ObjCode") ?? properties?.Value<string>("objCode");
            if (string.IsNullOrWhiteSpace(objectCode) && context != null && context.Target != null)
                objectCode = context.Target.ObjectId;

            JObject mergedJson = new JObject();
            MShDicValue generalValue = FindGeneralValueByCode(objectCode);
            if (generalValue != null && generalValue.TaskAction != null)
                mergedJson = JObject.FromObject(generalValue.TaskAction);

            // Arrays in the incoming JSON replace stored arrays outright: stored [1,2,3] merged
            // with [4] gives [4]. An incoming JSON null overwrites the stored value with null
            // instead of being ignored.
            if (properties != null)
                mergedJson.Merge(properties, new JsonMergeSettings
                {
                    MergeArrayHandling = MergeArrayHandling.Replace,
                    MergeNullValueHandling = MergeNullValueHandling.Merge
                });

            MshTaskAction taskAction = mergedJson.ToObject<MshTaskAction>() ?? new MshTaskAction();
            if (string.IsNullOrWhiteSpace(taskAction.ObjCode))
                taskAction.ObjCode = objectCode;
            // GnType is always taken from the parameter, overriding any value in the stored object
            // or the incoming properties.
            taskAction.GnType = Convert.ToInt16(gnType);

            return taskAction;
        }

        /// <summary>
        /// Follows the same merge-and-deserialize steps as the task-action builder, but starts from
        /// the stored ObjectAttributeHierarchy.
        /// </summary>
        private static MShObjectAttributeHierarchy BuildEditPropertiesArgument(JObject properties, MShOperationExecutionContext context, MSHGnTypes gnType)
        {
            string objectCode = properties?.Value<string>("ObjCode") ?? properties?.Value<string>("objCode");
            if (string.IsNullOrWhiteSpace(objectCode) && context != null && context.Target != null)
                objectCode = context.Target.ObjectId;

            JObject mergedJson = new JObject();
            MShDicValue generalValue = FindGeneralValueByCode(objectCode);
            if (generalValue != null && generalValue.ObjectAttributeHierarchy != null)
                mergedJson = JObject.FromObject(generalValue.ObjectAttributeHierarchy);

            if (properties != null)
                mergedJson.Merge(properties, new JsonMergeSettings
                {
                    MergeArrayHandling = MergeArrayHandling.Replace,
                    MergeNullValueHandling = MergeNullValueHandling.Merge
                });

            MShObjectAttributeHierarchy hierarchyProperties = mergedJson.ToObject<MShObjectAttributeHierarchy>() ?? new MShObjectAttributeHierarchy();
            // The resolved code is written back only when the merged JSON left ObjCode blank. An
            // explicit ObjCode in the stored or incoming data is kept.
            if (string.IsNullOrWhiteSpace(hierarchyProperties.ObjCode))
                hierarchyProperties.ObjCode = objectCode;
            hierarchyProperties.GnType = Convert.ToInt16(gnType);

            return hierarchyProperties;
        }

        /// <summary>
        /// Follows the same merge steps, but starts from the stored Sheet. GnType is forced from
        /// the parameter here too.
        /// </summary>
        private static MShSheet BuildEditSheetPropertiesArgument(JObject properties, MShOperationExecutionContext context, MSHGnTypes gnType)
        {
            string objectCode = properties?.Value<string>("ObjCode") ?? properties?.Value<string>("objCode");
            if (string.IsNullOrWhiteSpace(objectCode) && context != null && context.Target != null)
                objectCode = context.Target.ObjectId;

            JObject mergedJson = new JObject();
            MShDicValue generalValue = FindGeneralValueByCode(objectCode);
            if (generalValue != null && generalValue.Sheet != null)
                mergedJson = JObject.FromObject(generalValue.Sheet);

            if (properties != null)
                mergedJson.Merge(properties, new JsonMergeSettings
                {
                    MergeArrayHandling = MergeArrayHandling.Replace,
                    MergeNullValueHandling = MergeNullValueHandling.Merge
                });

            MShSheet sheetProperties = mergedJson.ToObject<MShSheet>() ?? new MShSheet();
            if (string.IsNullOrWhiteSpace(sheetProperties.ObjCode))
                sheetProperties.ObjCode = objectCode;
            sheetProperties.GnType = Convert.ToInt16(gnType);

            return sheetProperties;
        }

        /// <summary>
        /// Returns true for exactly three object types: WorkbookWithDic, WorksheetWithDic and
        /// ActionGroup. Every other type gives false.
        /// </summary>
        private static bool SupportsDefineSelectionOperation(MSHGnTypes gnType)
        {
            return gnType == MSHGnTypes.WorkbookWithDic
                || gnType == MSHGnTypes.WorksheetWithDic
                || gnType == MSHGnTypes.ActionGroup;
        }
    }
}
