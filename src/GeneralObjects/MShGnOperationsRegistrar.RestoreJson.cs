/*
 * Builds and reads the JSON that records an area's state before a change to an axis format rule or
 * a measure formula, and provides the copy, compare and lookup helpers around it. Each
 * Build...RestoreJson method writes a compact object tagged with a StateType, a list position
 * (IList) and the item's SessionUniqueKey, plus whatever old content is needed to put the item
 * back. The Read... and TryGet... helpers pull typed values out of an input JObject by
 * case-insensitive name, returning defaults or false instead of failing when a key is absent or
 * null. The Find...Index methods locate an item by its session key rather than by position, and
 * most clone and equality helpers work through a Json.NET serialization round trip. The dictionary
 * helpers decide which general-model dictionaries an area may use and read a dictionary code from
 * loosely shaped JSON.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;

using ElveBex.DraroTro;
using ElveBex.MSHData;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Settings = ElveBex.Properties.Settings;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Blank or whitespace-only text returns false before the regex runs; otherwise the trimmed
        /// text is matched against AreaHierarchyFormulaRegex.
        /// </summary>
        private static bool IsHierarchyFormulaText(string formula)
        {
            return !String.IsNullOrWhiteSpace(formula) && AreaHierarchyFormulaRegex.IsMatch(formula.Trim());
        }

        /// <summary>
        /// Returns an empty array, never null, when the area is null, measIdnt is blank or the area
        /// has no formula list. Null entries are skipped but each item keeps its real list index,
        /// so a list [a, null, b] yields items with iList 0 and 2.
        /// </summary>
        private static JArray BuildAreaMeasureFormulaState(MShArea area, string measIdnt)
        {
            var arrayValue = new JArray();
            if (area == null || String.IsNullOrWhiteSpace(measIdnt)) return arrayValue;

            var formulas = area.GetMeasureFormulas(measIdnt);
            if (formulas == null) return arrayValue;

            for (int i = 0; i < formulas.Count; i++)
            {
                var formula = formulas[i];
                if (formula == null) continue;

                arrayValue.Add(BuildAreaMeasureFormulaStateItem(formula, i));
            }

            return arrayValue;
        }

        /// <summary>
        /// Null Selections and IsAggregate are written as an empty array and an empty object, so
        /// readers of the snapshot always find containers. A null formula gives an empty object
        /// with no iList.
        /// </summary>
        private static JObject BuildAreaMeasureFormulaStateItem(MShMeasFormula formula, int iList)
        {
            var item = new JObject();
            if (formula == null) return item;

            item["iList"] = iList;
            item["sessionUniqueKey"] = formula.SessionUniqueKey;
            item["formula"] = formula.Formula;
            item["comments"] = formula.Comments;
            item["iExtHeader"] = formula.iExtHeader;
            item["selections"] = formula.Selections == null ? new JArray() : JArray.FromObject(formula.Selections);
            item["isAggregate"] = formula.IsAggregate == null ? new JObject() : JObject.FromObject(formula.IsAggregate);
            return item;
        }

        /// <summary>
        /// A create record holds only the new item's position and key, with no rule content, since
        /// restoring a creation needs nothing more than locating that item.
        /// </summary>
        private static string BuildAreaAxisFormatRuleCreateRestoreJson(int iList, long sessionUniqueKey)
        {
            JObject restoreState = new JObject();
            restoreState["StateType"] = "AreaAxisFormatRuleCreate";
            restoreState["IList"] = iList;
            restoreState["SessionUniqueKey"] = sessionUniqueKey;

            return restoreState.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Keeps the rule as it was before the edit; when there is none, AxisFormatRule is written
        /// as an explicit JSON null rather than left out.
        /// </summary>
        private static string BuildAreaAxisFormatRuleEditRestoreJson(int iList,
                                                                     long sessionUniqueKey,
                                                                     MShAxisFormatRule oldRule)
        {
            JObject restoreState = new JObject();
            restoreState["StateType"] = "AreaAxisFormatRuleEdit";
            restoreState["IList"] = iList;
            restoreState["SessionUniqueKey"] = sessionUniqueKey;
            restoreState["AxisFormatRule"] = oldRule != null ? JToken.FromObject(oldRule) : JValue.CreateNull();

            return restoreState.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Same shape as the edit record, differing only in StateType; the saved rule and IList
        /// give enough to put a deleted rule back at its old position.
        /// </summary>
        private static string BuildAreaAxisFormatRuleDeleteRestoreJson(int iList,
                                                                       long sessionUniqueKey,
                                                                       MShAxisFormatRule oldRule)
        {
            JObject restoreState = new JObject();
            restoreState["StateType"] = "AreaAxisFormatRuleDelete";
            restoreState["IList"] = iList;
            restoreState["SessionUniqueKey"] = sessionUniqueKey;
            restoreState["AxisFormatRule"] = oldRule != null ? JToken.FromObject(oldRule) : JValue.CreateNull();

            return restoreState.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// IList here holds the position the rule had before the move, under the same key name the
        /// other records use.
        /// </summary>
        private static string BuildAreaAxisFormatRuleMoveRestoreJson(long sessionUniqueKey, int oldIList)
        {
            JObject restoreState = new JObject();
            restoreState["StateType"] = "AreaAxisFormatRuleMove";
            restoreState["IList"] = oldIList;
            restoreState["SessionUniqueKey"] = sessionUniqueKey;

            return restoreState.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Like the axis rule create record, with MeasIdnt added because formulas are kept per
        /// measure.
        /// </summary>
        private static string BuildAreaMeasureFormulaCreateRestoreJson(string measIdnt, int iList, long sessionUniqueKey)
        {
            JObject restoreState = new JObject();
            restoreState["StateType"] = "AreaMeasureFormulaCreate";
            restoreState["MeasIdnt"] = measIdnt;
            restoreState["IList"] = iList;
            restoreState["SessionUniqueKey"] = sessionUniqueKey;

            return restoreState.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// An edit record saves only the old text, comments and iExtHeader; selections and
        /// aggregate flags are kept by the separate selections record.
        /// </summary>
        private static string BuildAreaMeasureFormulaEditRestoreJson(string measIdnt,
                                                                     int iList,
                                                                     long sessionUniqueKey,
                                                                     string oldFormula,
                                                                     string oldComments,
                                                                     int oldIExtHeader)
        {
            JObject restoreState = new JObject();
            restoreState["StateType"] = "AreaMeasureFormulaEdit";
            restoreState["MeasIdnt"] = measIdnt;
            restoreState["IList"] = iList;
            restoreState["SessionUniqueKey"] = sessionUniqueKey;
            // The JToken cast gives both branches one type; a null string becomes JSON null rather
            // than being dropped from the object.
            restoreState["Formula"] = oldFormula != null ? (JToken)new JValue(oldFormula) : JValue.CreateNull();
            restoreState["Comments"] = oldComments != null ? (JToken)new JValue(oldComments) : JValue.CreateNull();
            restoreState["iExtHeader"] = oldIExtHeader;

            return restoreState.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Saves every field the edit record saves plus the old selections and aggregate flags, so
        /// the whole formula can be rebuilt after a delete.
        /// </summary>
        private static string BuildAreaMeasureFormulaDeleteRestoreJson(string measIdnt,
                                                                       int iList,
                                                                       long sessionUniqueKey,
                                                                       string oldFormula,
                                                                       string oldComments,
                                                                       int oldIExtHeader,
                                                                       List<MShSelection> oldSelections,
                                                                       Dictionary<string, bool> oldIsAggregate)
        {
            JObject restoreState = new JObject();
            restoreState["StateType"] = "AreaMeasureFormulaDelete";
            restoreState["MeasIdnt"] = measIdnt;
            restoreState["IList"] = iList;
            restoreState["SessionUniqueKey"] = sessionUniqueKey;
            restoreState["Formula"] = oldFormula != null ? (JToken)new JValue(oldFormula) : JValue.CreateNull();
            restoreState["Comments"] = oldComments != null ? (JToken)new JValue(oldComments) : JValue.CreateNull();
            restoreState["iExtHeader"] = oldIExtHeader;
            restoreState["Selections"] = oldSelections != null ? JToken.FromObject(oldSelections) : JValue.CreateNull();
            restoreState["IsAggregate"] = oldIsAggregate != null ? JToken.FromObject(oldIsAggregate) : JValue.CreateNull();

            return restoreState.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Property order differs from the axis rule move record, but the names are the same, and
        /// IList again holds the old position.
        /// </summary>
        private static string BuildAreaMeasureFormulaMoveRestoreJson(string measIdnt, long sessionUniqueKey, int oldIList)
        {
            JObject restoreState = new JObject();
            restoreState["StateType"] = "AreaMeasureFormulaMove";
            restoreState["MeasIdnt"] = measIdnt;
            restoreState["SessionUniqueKey"] = sessionUniqueKey;
            restoreState["IList"] = oldIList;

            return restoreState.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Records only the selection list and aggregate flags for one formula, each written as
        /// JSON null when missing.
        /// </summary>
        private static string BuildAreaMeasureFormulaSelectionsRestoreJson(string measIdnt,
                                                                           int iList,
                                                                           long sessionUniqueKey,
                                                                           List<MShSelection> selections,
                                                                           Dictionary<string, bool> isAggregate)
        {
            JObject restoreState = new JObject();
            restoreState["StateType"] = "AreaMeasureFormulaSelections";
            restoreState["MeasIdnt"] = measIdnt;
            restoreState["IList"] = iList;
            restoreState["SessionUniqueKey"] = sessionUniqueKey;
            restoreState["Selections"] = selections != null ? JToken.FromObject(selections) : JValue.CreateNull();
            restoreState["IsAggregate"] = isAggregate != null ? JToken.FromObject(isAggregate) : JValue.CreateNull();

            return restoreState.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// A null list counts as valid. Checking stops at the first bad entry and the message is
        /// prefixed with its index, for example "selections[2]: ...". An entry must pass
        /// ValidateSelectionStructure and then carry a non-blank DicCode.
        /// </summary>
        private static bool ValidateSelectionListStructure(List<MShSelection> selections, out string errorMessage)
        {
            errorMessage = null;
            if (selections == null) return true;

            for (int i = 0; i < selections.Count; i++)
            {
                var selection = selections[i];
                if (!ValidateSelectionStructure(selection, out var structureErrorMessage))
                {
                    errorMessage = $"selections[{Convert.ToString(i)}]: {structureErrorMessage}";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(selection.DicCode))
                {
                    errorMessage = $"selections[{Convert.ToString(i)}] не содержит обязательный DicCode справочника.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Key lookup ignores case. A missing key, a null input or a JSON null gives an empty list,
        /// never null; a token of the wrong shape lets Json.NET's conversion exception propagate.
        /// </summary>
        private static List<MShSelection> ReadSelections(JObject inputData, string name)
        {
            if (inputData == null || String.IsNullOrWhiteSpace(name)) return new List<MShSelection>();

            JToken value;
            if (!inputData.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out value) ||
                value == null ||
                value.Type == JTokenType.Null)
            {
                return new List<MShSelection>();
            }

            return value.ToObject<List<MShSelection>>() ?? new List<MShSelection>();
        }

        /// <summary>
        /// Same lookup and fallbacks as ReadSelections: absent or null values give an empty
        /// dictionary, never null.
        /// </summary>
        private static Dictionary<string, bool> ReadAggregateDictionary(JObject inputData, string name)
        {
            if (inputData == null || String.IsNullOrWhiteSpace(name)) return new Dictionary<string, bool>();

            JToken value;
            if (!inputData.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out value) ||
                value == null ||
                value.Type == JTokenType.Null)
            {
                return new Dictionary<string, bool>();
            }

            return value.ToObject<Dictionary<string, bool>>() ?? new Dictionary<string, bool>();
        }

        /// <summary>
        /// A null list stays null, unlike ReadSelections. Null entries are kept as nulls, so the
        /// copy has the same count and positions as the source.
        /// </summary>
        private static List<MShSelection> CloneSelections(List<MShSelection> selections)
        {
            if (selections == null) return null;

            return selections.Select(s => s != null ? s.Clone() : null).ToList();
        }

        /// <summary>
        /// Copies the pairs into a new dictionary built with the default key comparer; values are
        /// bools, so the copy shares nothing with the source.
        /// </summary>
        private static Dictionary<string, bool> CloneAggregateDictionary(Dictionary<string, bool> source)
        {
            if (source == null) return null;

            return source.ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>
        /// Linear search by SessionUniqueKey that returns the first matching index. It returns -1
        /// for a null area, a blank measIdnt, a missing list or no match, and null entries are
        /// passed over.
        /// </summary>
        private static int FindAreaMeasureFormulaIndex(MShArea area, string measIdnt, long sessionUniqueKey)
        {
            if (area == null || String.IsNullOrWhiteSpace(measIdnt)) return -1;

            var formulas = area.GetMeasureFormulas(measIdnt);
            if (formulas == null) return -1;

            for (int i = 0; i < formulas.Count; i++)
            {
                var formula = formulas[i];
                if (formula != null && formula.SessionUniqueKey == sessionUniqueKey)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Same search as FindAreaMeasureFormulaIndex, over the area's axis format rule list.
        /// </summary>
        private static int FindAxisFormatRuleIndex(MShArea area, long sessionUniqueKey)
        {
            if (area == null) return -1;

            List<MShAxisFormatRule> axisRules = area.GetAxisFormatRule();
            if (axisRules == null) return -1;

            for (int i = 0; i < axisRules.Count; i++)
            {
                MShAxisFormatRule rule = axisRules[i];
                if (rule != null && rule.SessionUniqueKey == sessionUniqueKey) return i;
            }

            return -1;
        }

        /// <summary>
        /// Maps the index a rule should end up at to the value passed as a move argument. Moving
        /// forward subtracts one: old 2 and final 5 give 4. Moving back or staying returns the
        /// final index (old 5 and final 2 give 2). A negative final gives -1, and an unknown old
        /// index (-1) returns final unchanged.
        /// </summary>
        private static int ConvertAxisFormatRuleFinalIndexToMoveArgument(int oldIList,
                                                                         int finalIList)
        {
            if (finalIList < 0) return -1;
            if (oldIList >= 0 && finalIList > oldIList) return finalIList - 1;

            return finalIList;
        }

        /// <summary>
        /// A null or JSON-null patch returns current as it is. A patch that is not an object, such
        /// as an array or a scalar, replaces the value wholesale. An object patch is merged onto a
        /// serialized copy of current and converted back, so current itself is left unchanged.
        /// </summary>
        private static T MergeJsonPatch<T>(T current, JToken patch) where T : class
        {
            if (patch == null || patch.Type == JTokenType.Null) return current;
            JObject patchObject = patch as JObject;
            if (patchObject == null) return patch.ToObject<T>();

            // A null current starts from an empty object, so the result is built from the patch
            // alone.
            JObject currentObject = current != null ? JObject.FromObject(current) : new JObject();
            // Arrays in the patch replace arrays rather than being concatenated, and an explicit
            // null in the patch sets that property to null. For example, current {A:1,B:[1,2]} and
            // patch {B:[3],C:null} give {A:1,B:[3],C:null}.
            JsonMergeSettings mergeSettings = new JsonMergeSettings
            {
                MergeArrayHandling = MergeArrayHandling.Replace,
                MergeNullValueHandling = MergeNullValueHandling.Merge
            };

            currentObject.Merge(patchObject, mergeSettings);

            return currentObject.ToObject<T>();
        }

        /// <summary>
        /// Returns null when the input, the name or the value is missing or JSON null; otherwise
        /// the token is converted, and a bad shape throws from Json.NET.
        /// </summary>
        private static MShAxisFormatRule ReadAxisFormatRule(JObject inputData, string name)
        {
            if (inputData == null || String.IsNullOrWhiteSpace(name)) return null;

            JToken value;
            if (!inputData.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out value) ||
                value == null ||
                value.Type == JTokenType.Null)
            {
                return null;
            }

            return value.ToObject<MShAxisFormatRule>();
        }

        /// <summary>
        /// Delegates to the rule's own Clone, passing null through.
        /// </summary>
        private static MShAxisFormatRule CloneAxisFormatRule(MShAxisFormatRule source)
        {
            return source != null ? source.Clone() : null;
        }

        /// <summary>
        /// Compares the two rules by their serialized JSON with an ordinal match. Two nulls both
        /// serialize to "null" and count as equal; null against a rule does not.
        /// </summary>
        private static bool AreAxisFormatRulesEqual(MShAxisFormatRule left, MShAxisFormatRule right)
        {
            string leftJson = JsonConvert.SerializeObject(left);
            string rightJson = JsonConvert.SerializeObject(right);

            return String.Equals(leftJson, rightJson, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns false with value false when the key is absent or null. If Json.NET's conversion
        /// throws, the token's text goes through bool.TryParse, so bad input returns false instead
        /// of throwing.
        /// </summary>
        private static bool TryGetBoolean(JObject inputData, string name, out bool value)
        {
            value = false;
            if (inputData == null || String.IsNullOrWhiteSpace(name)) return false;

            JToken token;
            if (!inputData.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out token) ||
                token == null ||
                token.Type == JTokenType.Null)
            {
                return false;
            }

            try
            {
                value = token.Value<bool>();
                return true;
            }
            catch
            {
                return bool.TryParse(Convert.ToString(token), out value);
            }
        }

        /// <summary>
        /// Same pattern for int. A number outside the int range makes both the conversion and
        /// int.TryParse fail, so the method returns false with value 0.
        /// </summary>
        private static bool TryGetInteger(JObject inputData, string name, out int value)
        {
            value = 0;
            if (inputData == null || String.IsNullOrWhiteSpace(name)) return false;

            JToken token;
            if (!inputData.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out token) ||
                token == null ||
                token.Type == JTokenType.Null)
            {
                return false;
            }

            try
            {
                value = token.Value<int>();
                return true;
            }
            catch
            {
                return int.TryParse(Convert.ToString(token), out value);
            }
        }

        /// <summary>
        /// Same pattern for long, with value reset to 0 and false returned when both conversion
        /// paths fail.
        /// </summary>
        private static bool TryGetInt64(JObject inputData, string name, out long value)
        {
            value = 0L;
            if (inputData == null || String.IsNullOrWhiteSpace(name)) return false;

            JToken token;
            if (!inputData.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out token) ||
                token == null ||
                token.Type == JTokenType.Null)
            {
                return false;
            }

            try
            {
                value = token.Value<long>();
                return true;
            }
            catch
            {
                return long.TryParse(Convert.ToString(token), out value);
            }
        }

        /// <summary>
        /// Deep copy by serializing and deserializing, so only members that Json.NET writes and
        /// reads survive in the copy.
        /// </summary>
        private static MShArDicFormat CloneAreaDictionaryFormat(MShArDicFormat source)
        {
            if (source == null) return null;

            return JsonConvert.DeserializeObject<MShArDicFormat>(JsonConvert.SerializeObject(source));
        }

        /// <summary>
        /// Equal when both formats serialize to the same JSON text, so members that Json.NET does
        /// not write are not compared.
        /// </summary>
        private static bool AreAreaDictionaryFormatsEqual(MShArDicFormat left, MShArDicFormat right)
        {
            string leftJson = JsonConvert.SerializeObject(left);
            string rightJson = JsonConvert.SerializeObject(right);

            return String.Equals(leftJson, rightJson, StringComparison.Ordinal);
        }

        /// <summary>
        /// Deep copy through a JSON round trip, like CloneAreaDictionaryFormat.
        /// </summary>
        private static MShAreaParameters CloneAreaFormatParameters(MShAreaParameters source)
        {
            if (source == null) return null;

            return JsonConvert.DeserializeObject<MShAreaParameters>(JsonConvert.SerializeObject(source));
        }

        /// <summary>
        /// Value comparison through serialized JSON, compared ordinally.
        /// </summary>
        private static bool AreAreaFormatParametersEqual(MShAreaParameters left, MShAreaParameters right)
        {
            string leftJson = JsonConvert.SerializeObject(left);
            string rightJson = JsonConvert.SerializeObject(right);

            return String.Equals(leftJson, rightJson, StringComparison.Ordinal);
        }

        /// <summary>
        /// Deep copy through a JSON round trip; null stays null.
        /// </summary>
        private static MShMeasDataFormat CloneMeasDataFormat(MShMeasDataFormat source)
        {
            if (source == null) return null;

            return JsonConvert.DeserializeObject<MShMeasDataFormat>(JsonConvert.SerializeObject(source));
        }

        /// <summary>
        /// Equal when the serialized JSON texts match exactly.
        /// </summary>
        private static bool AreMeasDataFormatsEqual(MShMeasDataFormat left, MShMeasDataFormat right)
        {
            string leftJson = JsonConvert.SerializeObject(left);
            string rightJson = JsonConvert.SerializeObject(right);

            return String.Equals(leftJson, rightJson, StringComparison.Ordinal);
        }

        /// <summary>
        /// Clones each value and drops null entries and null clones, so the copy can be shorter
        /// than the source; a null source gives null.
        /// </summary>
        private static List<MShDicValue> CloneAreaMeasuresValues(List<MShDicValue> source)
        {
            return source?.Select(x => x?.Clone()).Where(x => x != null).ToList();
        }

        /// <summary>
        /// A null list is compared as an empty one, so null and [] count as equal.
        /// </summary>
        private static bool AreAreaMeasuresValuesEqual(List<MShDicValue> left, List<MShDicValue> right)
        {
            string leftJson = JsonConvert.SerializeObject(left ?? new List<MShDicValue>());
            string rightJson = JsonConvert.SerializeObject(right ?? new List<MShDicValue>());

            return String.Equals(leftJson, rightJson, StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds the dictionaries an area may use: every general-model dictionary with a non-blank
        /// ValCode except the excluded codes. It returns false with a message and a null list when
        /// the add-in, repository, model, General object or its Values are absent.
        /// </summary>
        private static bool TryGetAvailableAreaDictionaries(MShDicValue areaValue,
                                                            out List<MShDicValue> availableDictionaries,
                                                            out string errorMessage)
        {
            availableDictionaries = null;
            errorMessage = null;

            MShFullModel fullModel = Globals.ThisAddIn != null ? Globals.ThisAddIn.RepositoryDev : null;
            MSHGeneralObjects generalModel = fullModel?.Model?.General;

            if (generalModel == null || generalModel.Values == null)
            {
                errorMessage = "Не инициализирована модель General для получения справочников области.";
                return false;
            }

            // Excluded codes are matched ignoring case, both when they are added and in the final
            // filter.
            var excludedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(Settings.Default.MeasuresCode))
                excludedCodes.Add(Settings.Default.MeasuresCode);

            // The area's parent is read from Item2 of its first hierarchy link; with no links, a
            // null code is passed to the lookup.
            string worksheetParentCode = areaValue?.HierLinks != null && areaValue.HierLinks.Length > 0
                                       ? areaValue.HierLinks[0].Item2
                                       : null;
            MShDicValue worksheetParentValue = FindGeneralValueByCode(worksheetParentCode);

            // Не выбирать справочник самого листа.
            if (worksheetParentValue != null &&
                worksheetParentValue.GetGnType() == Convert.ToInt32(MSHGnTypes.WorksheetWithDic))
            {
                string worksheetDicCode = worksheetParentValue.GetGnDicCode();
                if (!string.IsNullOrWhiteSpace(worksheetDicCode))
                    excludedCodes.Add(worksheetDicCode);
            }

            // Climbs one more level, from the worksheet to its workbook, the same way through the
            // worksheet's first hierarchy link.
            string workbookParentCode = worksheetParentValue?.HierLinks != null && worksheetParentValue.HierLinks.Length > 0
                                      ? worksheetParentValue.HierLinks[0].Item2
                                      : null;
            MShDicValue workbookParentValue = FindGeneralValueByCode(workbookParentCode);

            // Не выбирать справочник рабочей книги.
            if (workbookParentValue != null &&
                workbookParentValue.GetGnType() == Convert.ToInt32(MSHGnTypes.WorkbookWithDic))
            {
                string workbookDicCode = workbookParentValue.GetGnDicCode();
                if (!string.IsNullOrWhiteSpace(workbookDicCode))
                    excludedCodes.Add(workbookDicCode);
            }

            // Entries that are null or have a blank ValCode are dropped along with the excluded
            // codes.
            availableDictionaries = generalModel.GetDictionaries(false)
                .Where(item => item != null &&
                               !string.IsNullOrWhiteSpace(item.ValCode) &&
                               !excludedCodes.Contains(item.ValCode))
                .ToList();

            return true;
        }

        /// <summary>
        /// Accepts either a string token, trimmed, or an object carrying a code under one of the
        /// listed names. Other token types, and blank results, return false with a null or blank
        /// code.
        /// </summary>
        private static bool TryGetAreaDictionaryCode(JToken dictionaryToken, out string dictionaryCode)
        {
            dictionaryCode = null;
            if (dictionaryToken == null || dictionaryToken.Type == JTokenType.Null) return false;

            if (dictionaryToken.Type == JTokenType.String)
            {
                dictionaryCode = Convert.ToString(dictionaryToken)?.Trim();
                return !string.IsNullOrWhiteSpace(dictionaryCode);
            }

            JObject dictionaryObject = dictionaryToken as JObject;
            if (dictionaryObject == null) return false;

            // Lookup ignores case, so the order that decides which code wins is ValCode, then
            // DicCode, ObjectId and GnCode.
            string[] propertyNames = new string[]
            {
                "ValCode",
                "valCode",
                "DicCode",
                "dicCode",
                "ObjectId",
                "objectId",
                "GnCode",
                "gnCode"
            };

            // A null or blank value moves on to the next name, and the first non-blank trimmed
            // value is returned.
            for (int i = 0; i < propertyNames.Length; i++)
            {
                JToken value = dictionaryObject.GetValue(propertyNames[i], StringComparison.OrdinalIgnoreCase);
                if (value == null || value.Type == JTokenType.Null) continue;

                dictionaryCode = Convert.ToString(value)?.Trim();
                if (!string.IsNullOrWhiteSpace(dictionaryCode)) return true;
            }

            return false;
        }

        /// <summary>
        /// Same behaviour as CloneAreaMeasuresValues: null stays null and null entries or clones
        /// are dropped.
        /// </summary>
        private static List<MShDicValue> CloneAreaDictionaryValues(List<MShDicValue> source)
        {
            return source?.Select(x => x?.Clone()).Where(x => x != null).ToList();
        }
    }
}
