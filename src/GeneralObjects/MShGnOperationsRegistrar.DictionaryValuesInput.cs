/*
 * Turns JSON rows into dictionary values and merges them into an MShDictionary's value list.
 * TryParseNamedDictionaryValue reads one row into a detached value: it finds the element the row
 * refers to, clones it, and then applies the row's code, name, attributes and hierarchy links.
 * TryApplyDictionaryValuesInput then matches each requested value to an existing element, adds or
 * overwrites it, sets its state, and marks which additional tables its edits touch through the
 * TryMark helpers. With replaceAll it also deletes elements that were not requested. A hierarchy
 * check runs at the end, and any failure along the way hands the collected snapshots to
 * RestoreDictionaryValuesInMemory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveBex.DraroTro;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Returns false with errorMessage set on the first problem it finds. The resulting value
        /// is a clone or a new object, so the dictionary's own elements are not modified here.
        /// </summary>
        private static bool TryParseNamedDictionaryValue(MShDictionary dictionary, JObject row, int rowIndex, out MShDicValue value, out string errorMessage)
        {
            errorMessage = null;
            // Property names are matched case-insensitively, and the first listed name present in
            // the row wins. A missing key or a JSON null gives null.
            string ResultCode = GetFirstTokenString(row, "valCode", "code", "ValCode");
            // A non-blank original code means the row edits or renames an existing element.
            // Without it, the row's valCode itself is used to look up an existing element.
            string OriginalCode = GetFirstTokenString(row, "originalValCode", "loadedValCode", "OriginalValCode", "LoadedValCode");
            // Example: valCode "B" with originalValCode "A" looks up "A", while valCode "B" alone
            // looks up "B".
            string LookupCode = string.IsNullOrWhiteSpace(OriginalCode) ? ResultCode : OriginalCode;

            // Deleted elements are ignored here. The lookup code may match the current, loaded or
            // last code of an element, so a row can still find an element that was renamed
            // earlier.
            MShDicValue CurrentValue = dictionary.Values?.FirstOrDefault(Item =>
                Item != null &&
                Item.State != MShDicValue.DicValueState.Deleted &&
                (string.Equals(Item.ValCode, LookupCode, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(Item.LoadedValCode, LookupCode, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(Item.LastValCode, LookupCode, StringComparison.OrdinalIgnoreCase)));

            // Naming an original code that matches nothing is an error. A plain valCode that
            // matches nothing simply produces a new value.
            if (!string.IsNullOrWhiteSpace(OriginalCode) && CurrentValue == null)
            {
                errorMessage = "В values[" + rowIndex.ToString() + "] не найден существующий элемент с originalValCode='" + OriginalCode + "'.";
                value = null;
                return false;
            }

            // This branch runs only on a rename. It rejects the new code if a different,
            // non-deleted element already uses it, comparing case-insensitively. A change of case
            // alone on the same element passes, because CurrentValue is excluded from the check.
            if (CurrentValue != null &&
                !string.IsNullOrWhiteSpace(ResultCode) &&
                !string.Equals(CurrentValue.ValCode, ResultCode, StringComparison.OrdinalIgnoreCase) &&
                dictionary.Values.Any(Item => Item != null && !object.ReferenceEquals(Item, CurrentValue) && Item.State != MShDicValue.DicValueState.Deleted && string.Equals(Item.ValCode, ResultCode, StringComparison.OrdinalIgnoreCase)))
            {
                errorMessage = "В values[" + rowIndex.ToString() + "] новый valCode='" + ResultCode + "' уже используется другим элементом справочника.";
                value = null;
                return false;
            }

            // Cloning keeps the existing attributes and links as the base, so fields the row
            // leaves out keep their current values.
            value = CurrentValue == null ? new MShDicValue() : CurrentValue.Clone();
            value.ValCode = ResultCode;
            // Priority: the row's original code, then the existing element's loaded code,
            // otherwise null for a brand-new value.
            value.LoadedValCode = !string.IsNullOrWhiteSpace(OriginalCode) ? OriginalCode : (CurrentValue == null ? null : CurrentValue.LoadedValCode);

            JToken NameToken;
            // If a name key is present with a JSON null, the name is set to null. If no name key
            // is present, the existing name is kept.
            if (TryGetFirstToken(row, out NameToken, "valName", "name", "ValName"))
                value.ValName = NameToken == null || NameToken.Type == JTokenType.Null ? null : (NameToken is JValue ? Convert.ToString(((JValue)NameToken).Value) : Convert.ToString(NameToken));

            // Must run before any indexing below. It sizes AttrVals and HierLinks to the
            // dictionary's current structure, so attribute and hierarchy indexes are always in
            // range.
            NormalizeInputDictionaryValue(dictionary, value);
            // Captured before attributes are applied. It is true for new values and for values
            // whose name ended up blank.
            bool SetDisplayNameFromTokenBuilder = CurrentValue == null || string.IsNullOrWhiteSpace(value.ValName);

            // The attribute object is looked up under the exact keys "attributes" or "Attributes".
            // Any other JSON type under these keys is ignored.
            JObject AttrContainer = row["attributes"] as JObject ?? row["Attributes"] as JObject;
            if (AttrContainer != null)
            {
                foreach (JProperty PropertyItem in AttrContainer.Properties())
                {
                    // The key may be an attribute's formula identifier, code, name or full name.
                    // An unknown key fails the whole row.
                    int AttributeIndex = FindDictionaryStructureIndex(dictionary.AttrList, PropertyItem.Name);
                    if (AttributeIndex < 0)
                    {
                        errorMessage = "В values[" + rowIndex.ToString() + "] указан неизвестный атрибут '" + PropertyItem.Name + "'.";
                        return false;
                    }

                    object ConvertedValue;
                    // On conversion failure, the converter's message is prefixed with the row
                    // index and attribute key.
                    if (!TryConvertDictionaryAttributeValue(dictionary.AttrList[AttributeIndex], PropertyItem.Value, out ConvertedValue, out errorMessage))
                    {
                        errorMessage = "values[" + rowIndex.ToString() + "], атрибут '" + PropertyItem.Name + "': " + errorMessage;
                        return false;
                    }

                    // Only the attributes present in the row are overwritten. A JSON null stores
                    // null.
                    value.AttrVals[AttributeIndex] = ConvertedValue;
                }
            }

            if (dictionary.HasDisplayNameAttribute())
            {
                int DisplayNameAttributeIndex = dictionary.GetDisplayNameAttributeIndex();
                // True only when the row itself supplied the display-name attribute (matched by
                // the same index lookup) with a non-blank value. A display-name value inherited
                // from the clone does not count.
                bool HasDisplayNameAttributeValue =
                    value.AttrVals != null &&
                    DisplayNameAttributeIndex >= 0 &&
                    DisplayNameAttributeIndex < value.AttrVals.Length &&
                    AttrContainer != null &&
                    AttrContainer.Properties().Any(Item => FindDictionaryStructureIndex(dictionary.AttrList, Item.Name) == DisplayNameAttributeIndex) &&
                    value.AttrVals[DisplayNameAttributeIndex] != null &&
                    !string.IsNullOrWhiteSpace(Convert.ToString(value.AttrVals[DisplayNameAttributeIndex]));

                // Synchronization runs for new or unnamed values, or when the display-name
                // attribute was explicitly given. An existing named value with no such attribute
                // keeps its name untouched.
                if (SetDisplayNameFromTokenBuilder || HasDisplayNameAttributeValue)
                {
                    string DisplayNameError;
                    if (!dictionary.TrySynchronizeDisplayName(value, out DisplayNameError))
                    {
                        errorMessage = "values[" + rowIndex.ToString() + "]: " + DisplayNameError;
                        return false;
                    }
                }
            }

            // Each property of the hierarchies object names a hierarchy, and its value is either
            // an object or a scalar parent code.
            JObject HierContainer = row["hierarchies"] as JObject ?? row["Hierarchies"] as JObject;
            if (HierContainer != null)
            {
                foreach (JProperty PropertyItem in HierContainer.Properties())
                {
                    int HierIndex = FindDictionaryStructureIndex(dictionary.HierList, PropertyItem.Name);
                    if (HierIndex < 0)
                    {
                        errorMessage = "В values[" + rowIndex.ToString() + "] указана неизвестная иерархия '" + PropertyItem.Name + "'.";
                        return false;
                    }

                    // The link starts from the existing values, so fields the row omits are kept.
                    bool IsIncluded = value.HierLinks[HierIndex].HierLink;
                    string ParentCode = value.HierLinks[HierIndex].Parent;
                    long SortNumber = value.HierLinks[HierIndex].Sort;
                    JObject HierObject = PropertyItem.Value as JObject;
                    // Object form: isIncluded/included, parentCode/parent and sortNumber/sort are
                    // each optional. A null isIncluded or sort leaves the current value, while a
                    // null parent clears it.
                    if (HierObject != null)
                    {
                        JToken HierToken;
                        if (TryGetFirstToken(HierObject, out HierToken, "isIncluded", "included") && HierToken != null && HierToken.Type != JTokenType.Null)
                            IsIncluded = Convert.ToBoolean(((JValue)HierToken).Value);

                        if (TryGetFirstToken(HierObject, out HierToken, "parentCode", "parent"))
                            ParentCode = HierToken == null || HierToken.Type == JTokenType.Null ? null : Convert.ToString(((JValue)HierToken).Value);

                        if (TryGetFirstToken(HierObject, out HierToken, "sortNumber", "sort") && HierToken != null && HierToken.Type != JTokenType.Null)
                            SortNumber = Convert.ToInt64(((JValue)HierToken).Value);
                    }
                    else if (PropertyItem.Value != null && PropertyItem.Value.Type != JTokenType.Null)
                    {
                        // Scalar shorthand: "Region": "R1" means included under parent "R1", and
                        // the sort number is kept.
                        IsIncluded = true;
                        ParentCode = Convert.ToString(((JValue)PropertyItem.Value).Value);
                    }

                    // Whitespace-only parents are stored as null, so later checks treat them as
                    // "no parent".
                    if (string.IsNullOrWhiteSpace(ParentCode))
                        ParentCode = null;

                    // The sort number keeps its previous value when the row does not give one.
                    // After normalization, a link absent from the source value defaults to -1.
                    value.HierLinks[HierIndex] = (IsIncluded, ParentCode, SortNumber);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true as soon as a property with the name exists, even when its value is a JSON
        /// null. Names are tried in the order given, not in the order of the JSON properties.
        /// </summary>
        private static bool TryGetFirstToken(JObject Source, out JToken Token, params string[] Names)
        {
            Token = null;
            if (Source == null || Names == null)
                return false;

            // Each name is compared case-insensitively, so variants that differ only in case
            // resolve to the same property.
            foreach (string Name in Names)
            {
                JProperty Property = Source.Properties().FirstOrDefault(Item =>
                    string.Equals(Item.Name, Name, StringComparison.OrdinalIgnoreCase));
                if (Property != null)
                {
                    Token = Property.Value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Missing keys and JSON nulls both give null.
        /// </summary>
        private static string GetFirstTokenString(JObject source, params string[] names)
        {
            JToken Token;
            if (!TryGetFirstToken(source, out Token, names) || Token == null || Token.Type == JTokenType.Null)
                return null;

            // Scalars give the string form of their raw value. Objects and arrays give the token's
            // JSON text.
            return Token is JValue ? Convert.ToString(((JValue)Token).Value) : Convert.ToString(Token);
        }

        /// <summary>
        /// Resizes the value's arrays to the dictionary's attribute and hierarchy counts. It copies
        /// the overlapping prefix, truncates extras and fills the gaps.
        /// </summary>
        private static void NormalizeInputDictionaryValue(MShDictionary dictionary, MShDicValue value)
        {
            int AttributeCount = dictionary.AttrList == null ? 0 : dictionary.AttrList.Count;
            int HierarchyCount = dictionary.HierList == null ? 0 : dictionary.HierList.Count;

            // Example: 3 attributes and an old array of 5 keep items 0–2. An old array of 1 keeps
            // item 0, followed by two nulls.
            object[] NormalizedAttrVals = new object[AttributeCount];
            if (value.AttrVals != null)
                Array.Copy(value.AttrVals, NormalizedAttrVals, Math.Min(value.AttrVals.Length, NormalizedAttrVals.Length));
            value.AttrVals = NormalizedAttrVals;

            // New hierarchy slots default to not included, with no parent and sort -1. The copy
            // below then overwrites the prefix that existed before.
            var NormalizedHierLinks = new (bool isIncluded, string parentCode, long sortNumber)[HierarchyCount];
            for (int HierIndex = 0; HierIndex < HierarchyCount; HierIndex++)
                NormalizedHierLinks[HierIndex] = (false, null, -1);
            if (value.HierLinks != null)
                Array.Copy(value.HierLinks, NormalizedHierLinks, Math.Min(value.HierLinks.Length, NormalizedHierLinks.Length));
            value.HierLinks = NormalizedHierLinks;
        }

        /// <summary>
        /// Returns the index of the first item, in list order, whose formula identifier, code, name
        /// or full name matches case-insensitively. Returns -1 for a null list, a blank identifier
        /// or no match.
        /// </summary>
        private static int FindDictionaryStructureIndex(List<MShObjectAttributeHierarchy> items, string identifier)
        {
            if (items == null || string.IsNullOrWhiteSpace(identifier))
                return -1;

            return items.FindIndex(item =>
                item != null &&
                (string.Equals(item.FormulaIdent, identifier, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(item.ObjCode, identifier, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(item.ObjName, identifier, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(item.ObjFullName, identifier, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Converts a JSON token to the stored attribute value according to the attribute's
        /// ObjectValType.
        /// </summary>
        private static bool TryConvertDictionaryAttributeValue(MShObjectAttributeHierarchy attribute, JToken token, out object convertedValue, out string errorMessage)
        {
            convertedValue = null;
            errorMessage = null;

            // A null or missing token is a successful conversion to null.
            if (token == null || token.Type == JTokenType.Null)
                return true;

            // Scalars use their raw CLR value. Objects and arrays go through Json.NET's ToObject.
            object Source = token is JValue ? ((JValue)token).Value : token.ToObject<object>();

            // When the attribute or its type is unknown, the raw value is stored without
            // conversion.
            if (attribute == null || string.IsNullOrWhiteSpace(attribute.ObjectValType))
            {
                convertedValue = Source;
                return true;
            }

            // DATE attributes are normalized by MShDicValue instead of the general converter.
            if (attribute.ObjectValType.Equals("DATE", StringComparison.OrdinalIgnoreCase))
            {
                return MShDicValue.TryNormalizeDateAttributeValue(Source, out convertedValue, out errorMessage);
            }

            // The general converter reports failure only through errorMessage, so success means
            // the message came back blank.
            convertedValue = DefaultFunctions.ConvertToType(Source, attribute.ObjectValType, null, false, out errorMessage);
            return string.IsNullOrWhiteSpace(errorMessage);
        }

        /// <summary>
        /// Merges requested values into dictionary.Values in place. oldValues collects clones of
        /// every element that is overwritten or removed, and newValuesCode collects the codes of
        /// added elements, so the caller can undo or report the changes.
        /// </summary>
        private static bool TryApplyDictionaryValuesInput(MShDictionary dictionary, List<MShDicValue> requestedValues, bool replaceAll, bool preserveRequestedState, out List<MShDicValue> oldValues, out List<string> newValuesCode, out string errorMessage)
        {
            oldValues = new List<MShDicValue>();
            newValuesCode = new List<string>();
            errorMessage = null;
            if (dictionary.Values == null)
                dictionary.Values = new List<MShDicValue>();

            // Holds the final codes of the requested values, compared case-insensitively. With
            // replaceAll, elements whose code is not in this set are deleted.
            HashSet<string> DesiredValueCodes = new HashSet<string>(requestedValues.Select(v => v.ValCode), StringComparer.OrdinalIgnoreCase);

            foreach (MShDicValue requestedValue in requestedValues)
            {
                // The requested value's loaded code is preferred, then its last code, to find the
                // element it was read from.
                string sourceCode = string.IsNullOrWhiteSpace(requestedValue.LoadedValCode) ? requestedValue.LastValCode : requestedValue.LoadedValCode;
                // Unlike the parse step, this match does not skip deleted elements, so a request
                // can revive a deleted element instead of adding a duplicate.
                MShDicValue CurrentValue = dictionary.Values.FirstOrDefault(value =>
                    value != null &&
                    (string.Equals(value.ValCode, requestedValue.ValCode, StringComparison.OrdinalIgnoreCase) ||
                     (!string.IsNullOrWhiteSpace(sourceCode) &&
                      (string.Equals(value.ValCode, sourceCode, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(value.LoadedValCode, sourceCode, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(value.LastValCode, sourceCode, StringComparison.OrdinalIgnoreCase)))));

                // No match: a clone is added with a New state and no loaded or last code, so it
                // has no history of its own.
                if (CurrentValue == null)
                {
                    MShDicValue AddedValue = requestedValue.Clone();
                    AddedValue.State = MShDicValue.DicValueState.New;
                    AddedValue.LoadedValCode = null;
                    AddedValue.LastValCode = null;
                    dictionary.Values.Add(AddedValue);
                    newValuesCode.Add(AddedValue.ValCode);
                }
                else
                {
                    // Preserving the requested state only applies to requests marked Deleted. Such
                    // requests are never skipped, even if their content is unchanged.
                    bool PreserveRequestedState = preserveRequestedState && requestedValue.State == MShDicValue.DicValueState.Deleted;
                    // An unchanged, non-deleted element is left alone and not added to oldValues.
                    // The equality check covers code, name, attributes and links, but not state.
                    if (!PreserveRequestedState && AreDictionaryValuesEqual(CurrentValue, requestedValue) && CurrentValue.State != MShDicValue.DicValueState.Deleted)
                        continue;

                    // The snapshot is taken before the overwrite, so it holds the element's prior
                    // content for restore and for the difference check.
                    MShDicValue OldValue = CurrentValue.Clone();
                    oldValues.Add(OldValue);
                    int OldState = CurrentValue.State;
                    int RequestedState = requestedValue.State;
                    string OldValCode = CurrentValue.ValCode;
                    string OldLoadedValCode = CurrentValue.LoadedValCode;
                    // On a rename of an element that had no loaded code, the old code becomes its
                    // loaded code. Example: "A" renamed to "B" ends with LoadedValCode "A".
                    if (string.IsNullOrWhiteSpace(OldLoadedValCode) && !string.Equals(OldValCode, requestedValue.ValCode, StringComparison.Ordinal))
                        OldLoadedValCode = OldValCode;
                    string OldLastValCode = CurrentValue.LastValCode;
                    bool OldTablesConfigured = CurrentValue.IsTablesConfigured;
                    // The overwrite replaces the element's fields, and the three lines after it
                    // put back the loaded code, last code and tables-configured flag, which must
                    // survive the merge.
                    requestedValue.Copy(CurrentValue);
                    CurrentValue.LoadedValCode = OldLoadedValCode;
                    CurrentValue.LastValCode = OldLastValCode;
                    CurrentValue.IsTablesConfigured = OldTablesConfigured;
                    // An element whose previous state was 1 is set to New whatever the request
                    // says.
                    if (OldState == 1)
                    {
                        CurrentValue.State = MShDicValue.DicValueState.New;
                    }
                    else if (preserveRequestedState)
                    {
                        // States are merged instead of recomputed, and no table marking is done in
                        // this branch.
                        CurrentValue.State = MergeDictionaryValueStates(OldState, RequestedState);
                    }
                    else
                    {
                        // A previous state of 10 or more is kept, and any other state resets to 0.
                        // A previous state of 2 then becomes Normal before the differences are
                        // marked.
                        CurrentValue.State = OldState >= 10 ? OldState : 0;
                        if (OldState == 2)
                            CurrentValue.State = MShDicValue.DicValueState.Normal;

                        // Difference marking raises the edition state for each changed table. If a
                        // table cannot be resolved, everything changed so far is passed to
                        // RestoreDictionaryValuesInMemory and the call fails.
                        if (!TryMarkDictionaryValueDifferencesChanged(dictionary, OldValue, CurrentValue, out errorMessage))
                        {
                            RestoreDictionaryValuesInMemory(dictionary, oldValues, newValuesCode);
                            return false;
                        }

                        // If the previous state was 2 and nothing raised the state above Normal,
                        // edition state 0 is set.
                        if (OldState == 2 && CurrentValue.State == MShDicValue.DicValueState.Normal)
                            CurrentValue.SetEditionState(0);
                    }
                }
            }

            // Runs after all requested values are merged, so renamed elements already carry their
            // new codes and are found in DesiredValueCodes.
            if (replaceAll)
            {
                // Iterates backwards so that RemoveAt does not shift elements that have not been
                // visited yet.
                for (int ValueIndex = dictionary.Values.Count - 1; ValueIndex >= 0; ValueIndex--)
                {
                    MShDicValue ExistingValue = dictionary.Values[ValueIndex];
                    if (ExistingValue == null ||
                        ExistingValue.State == MShDicValue.DicValueState.Deleted ||
                        DesiredValueCodes.Contains(ExistingValue.ValCode))
                        continue;

                    oldValues.Add(ExistingValue.Clone());
                    // An element with a New state is removed outright. Other elements are only
                    // marked Deleted.
                    if (ExistingValue.State == MShDicValue.DicValueState.New)
                        dictionary.Values.RemoveAt(ValueIndex);
                    else
                        ExistingValue.State = MShDicValue.DicValueState.Deleted;
                }
            }

            // The hierarchy check runs on the whole merged list, including elements the request
            // did not touch. If it fails, the same restore is used as above.
            dictionary.NormalizeValueStructure();
            if (!ValidateActiveDictionaryHierarchies(dictionary, out errorMessage))
            {
                RestoreDictionaryValuesInMemory(dictionary, oldValues, newValuesCode);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Combines an existing state with a requested one. A state of 1 on either side wins, then
        /// a requested 2. Otherwise, states of 10 or more are read as 10 plus a set of flag bits,
        /// and the bits are ORed together.
        /// </summary>
        private static int MergeDictionaryValueStates(int currentState, int requestedState)
        {
            if (currentState == 1 || requestedState == 1)
                return 1;
            if (requestedState == 2)
                return 2;

            // Example: current 13 and requested 14 give 10 + (3 | 4) = 17. Current 0 and requested
            // 0 give 0.
            int TableChanges = 0;
            if (currentState >= 10)
                TableChanges |= currentState - 10;
            if (requestedState >= 10)
                TableChanges |= requestedState - 10;

            if (TableChanges == 0)
                return 0;

            return 10 + TableChanges;
        }

        /// <summary>
        /// Compares the old and new value field by field and calls SetEditionState for each table
        /// affected by a change. It stops at the first table that cannot be resolved.
        /// </summary>
        private static bool TryMarkDictionaryValueDifferencesChanged(MShDictionary dictionary, MShDicValue oldValue, MShDicValue newValue, out string errorMessage)
        {
            errorMessage = null;

            if (oldValue == null || newValue == null)
                return true;

            // A code change always sets edition state 0. The comparison is ordinal, so a change of
            // case alone counts as a change.
            if (!string.Equals(oldValue.ValCode, newValue.ValCode, StringComparison.Ordinal))
                newValue.SetEditionState(0);

            // A name change marks the tables of the name fields, or edition state 0 if there are
            // none.
            if (!string.Equals(oldValue.ValName, newValue.ValName, StringComparison.Ordinal) &&
                !TryMarkDictionaryValueNameTablesChanged(dictionary, newValue, out errorMessage))
                return false;

            // Missing array slots are read as null, so an attribute that exists on only one side
            // counts as changed unless the other side is null or prints as an empty string.
            int AttributeCount = dictionary != null && dictionary.AttrList != null ? dictionary.AttrList.Count : 0;
            for (int AttributeIndex = 0; AttributeIndex < AttributeCount; AttributeIndex++)
            {
                object OldAttributeValue = oldValue.AttrVals != null && AttributeIndex < oldValue.AttrVals.Length ? oldValue.AttrVals[AttributeIndex] : null;
                object NewAttributeValue = newValue.AttrVals != null && AttributeIndex < newValue.AttrVals.Length ? newValue.AttrVals[AttributeIndex] : null;
                if (AreDictionaryScalarValuesEqual(OldAttributeValue, NewAttributeValue))
                    continue;

                string TableName = dictionary.AttrList[AttributeIndex] != null ? dictionary.AttrList[AttributeIndex].ObjTableName : null;
                if (!TryMarkDictionaryTableChanged(dictionary, newValue, TableName, out errorMessage))
                    return false;
            }

            int HierarchyCount = dictionary != null && dictionary.HierList != null ? dictionary.HierList.Count : 0;
            for (int HierarchyIndex = 0; HierarchyIndex < HierarchyCount; HierarchyIndex++)
            {
                // Missing links default to not included, with no parent and sort -1. Parents
                // compare case-insensitively, so a change of case alone in a parent code is not a
                // change.
                var OldLink = oldValue.HierLinks != null && HierarchyIndex < oldValue.HierLinks.Length ? oldValue.HierLinks[HierarchyIndex] : (isIncluded: false, parentCode: null, sortNumber: -1L);
                var NewLink = newValue.HierLinks != null && HierarchyIndex < newValue.HierLinks.Length ? newValue.HierLinks[HierarchyIndex] : (isIncluded: false, parentCode: null, sortNumber: -1L);
                if (OldLink.HierLink == NewLink.HierLink &&
                    string.Equals(OldLink.Parent, NewLink.Parent, StringComparison.OrdinalIgnoreCase) &&
                    OldLink.Sort == NewLink.Sort)
                    continue;

                string TableName = dictionary.HierList[HierarchyIndex] != null ? dictionary.HierList[HierarchyIndex].ObjTableName : null;
                if (!TryMarkDictionaryTableChanged(dictionary, newValue, TableName, out errorMessage))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Each table field with DimValue 1 marks its additional table. If no such field exists,
        /// edition state 0 is used instead.
        /// </summary>
        private static bool TryMarkDictionaryValueNameTablesChanged(MShDictionary dictionary, MShDicValue value, out string errorMessage)
        {
            errorMessage = null;
            bool MarkedTable = false;
            if (dictionary != null && dictionary.DicTableFields != null)
            {
                foreach (MShDicTableField TableField in dictionary.DicTableFields.Where(item => item != null && item.DimValue == 1))
                {
                    if (!TryMarkDictionaryTableChanged(dictionary, value, TableField.AddDVTableName, out errorMessage))
                        return false;
                    MarkedTable = true;
                }
            }

            if (!MarkedTable)
                value.SetEditionState(0);
            return true;
        }

        /// <summary>
        /// Resolves the table name to its index and calls SetEditionState with it. An unresolvable
        /// name fails without changing the state.
        /// </summary>
        private static bool TryMarkDictionaryTableChanged(MShDictionary dictionary, MShDicValue value, string tableName, out string errorMessage)
        {
            int TableIndex;
            if (!TryResolveDictionaryTableIndex(dictionary, tableName, out TableIndex, out errorMessage))
                return false;

            value.SetEditionState(TableIndex);
            return true;
        }

        /// <summary>
        /// Resolves a table name to its index in AddDvTables. Index 0 is returned as the fallback.
        /// </summary>
        private static bool TryResolveDictionaryTableIndex(MShDictionary dictionary, string tableName, out int tableIndex, out string errorMessage)
        {
            tableIndex = 0;
            errorMessage = null;
            // With no additional tables, or no table name, the call succeeds with index 0 and no
            // error.
            if (dictionary == null || dictionary.AddDvTables == null || dictionary.AddDvTables.Count == 0)
                return true;

            if (string.IsNullOrWhiteSpace(tableName))
                return true;

            string normalizedTableName = tableName.Trim();
            // Names are trimmed on both sides and compared case-insensitively, and the first match
            // wins.
            tableIndex = dictionary.AddDvTables.FindIndex(table =>
                table != null &&
                string.Equals(table.TableName != null ? table.TableName.Trim() : null, normalizedTableName, StringComparison.OrdinalIgnoreCase));

            if (tableIndex >= 0)
                return true;

            // An unknown name fails and resets the index to 0.
            tableIndex = 0;
            errorMessage = "Таблица '" + tableName + "' не найдена в AddDvTables справочника '" + (dictionary.ObjCode ?? string.Empty) + "'.";
            return false;
        }

        /// <summary>
        /// DBNull and null are treated as the same value. After that, values are equal if Equals
        /// holds or their string forms match ordinally.
        /// </summary>
        private static bool AreDictionaryScalarValuesEqual(object left, object right)
        {
            if (left == DBNull.Value)
                left = null;
            if (right == DBNull.Value)
                right = null;

            if (object.Equals(left, right))
                return true;

            // Example: the boxed int 5 and the boxed long 5 fail Equals but both print as "5", so
            // they count as equal. null and "" also count as equal, because Convert.ToString gives
            // an empty string for null.
            return string.Equals(Convert.ToString(left), Convert.ToString(right), StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares content only: code, name, attributes and hierarchy links. State and the loaded
        /// and last codes are ignored. Code and name comparisons are ordinal.
        /// </summary>
        private static bool AreDictionaryValuesEqual(MShDicValue left, MShDicValue right)
        {
            if (left == null || right == null)
                return ReferenceEquals(left, right);

            if (!string.Equals(left.ValCode, right.ValCode, StringComparison.Ordinal) ||
                !string.Equals(left.ValName, right.ValName, StringComparison.Ordinal))
                return false;

            if (!AreObjectArraysEqual(left.AttrVals, right.AttrVals))
                return false;

            int LeftLinkCount = left.HierLinks == null ? 0 : left.HierLinks.Length;
            int RightLinkCount = right.HierLinks == null ? 0 : right.HierLinks.Length;
            if (LeftLinkCount != RightLinkCount)
                return false;

            for (int LinkIndex = 0; LinkIndex < LeftLinkCount; LinkIndex++)
            {
                if (left.HierLinks[LinkIndex].HierLink != right.HierLinks[LinkIndex].HierLink ||
                    !string.Equals(left.HierLinks[LinkIndex].Parent, right.HierLinks[LinkIndex].Parent, StringComparison.OrdinalIgnoreCase) ||
                    left.HierLinks[LinkIndex].Sort != right.HierLinks[LinkIndex].Sort)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Null arrays count as empty. Each element is equal by Equals or by its ordinal string
        /// form, as in the scalar check, but without the DBNull mapping.
        /// </summary>
        private static bool AreObjectArraysEqual(object[] left, object[] right)
        {
            int LeftCount = left == null ? 0 : left.Length;
            int RightCount = right == null ? 0 : right.Length;
            if (LeftCount != RightCount)
                return false;

            for (int Index = 0; Index < LeftCount; Index++)
            {
                if (!object.Equals(left[Index], right[Index]) &&
                    !string.Equals(Convert.ToString(left[Index]), Convert.ToString(right[Index]), StringComparison.Ordinal))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Checks requested values before they are applied. Every non-deleted value included in a
        /// hierarchy with a parent must find that parent among the requested non-deleted codes or
        /// the dictionary's non-deleted values. Cycles are not checked here.
        /// </summary>
        private static bool ValidateDictionaryInputHierarchies(MShDictionary dictionary, List<MShDicValue> requestedValues, out string errorMessage)
        {
            errorMessage = null;
            if (dictionary == null || dictionary.HierList == null || dictionary.HierList.Count == 0)
                return true;

            // Parents that are requested in the same batch are accepted even if the dictionary
            // does not have them yet.
            HashSet<string> RequestedParentScopeCodes = new HashSet<string>(
                requestedValues.Where(value => value != null && value.State != MShDicValue.DicValueState.Deleted).Select(value => value.ValCode),
                StringComparer.OrdinalIgnoreCase);

            for (int HierarchyIndex = 0; HierarchyIndex < dictionary.HierList.Count; HierarchyIndex++)
            {
                foreach (MShDicValue value in requestedValues)
                {
                    if (value == null || value.State == MShDicValue.DicValueState.Deleted ||
                        value.HierLinks == null || HierarchyIndex >= value.HierLinks.Length || !value.HierLinks[HierarchyIndex].HierLink)
                        continue;

                    string parentCode = value.HierLinks[HierarchyIndex].Parent;
                    if (string.IsNullOrWhiteSpace(parentCode) || RequestedParentScopeCodes.Contains(parentCode))
                        continue;

                    // Only the parent's code and non-deleted state are checked. Whether the parent
                    // is itself included in the hierarchy is not checked.
                    bool ExistsActivePersistentValue = dictionary.Values != null && dictionary.Values.Any(existing =>
                        existing != null &&
                        existing.State != MShDicValue.DicValueState.Deleted &&
                        string.Equals(existing.ValCode, parentCode, StringComparison.OrdinalIgnoreCase));
                    if (ExistsActivePersistentValue)
                        continue;

                    errorMessage = "Для значения '" + value.ValCode + "' не найден родитель '" + parentCode + "'.";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Walks every active value's parent chain in each hierarchy of the merged dictionary. It
        /// fails on a missing active parent or on a cycle.
        /// </summary>
        private static bool ValidateActiveDictionaryHierarchies(MShDictionary dictionary, out string errorMessage)
        {
            errorMessage = null;
            if (dictionary == null || dictionary.HierList == null || dictionary.HierList.Count == 0)
                return true;

            // Blank codes are excluded. When codes collide case-insensitively, the first value in
            // list order represents the code.
            Dictionary<string, MShDicValue> ActiveValues = dictionary.Values
                .Where(value => value != null && value.State != MShDicValue.DicValueState.Deleted && !string.IsNullOrWhiteSpace(value.ValCode))
                .GroupBy(value => value.ValCode, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            for (int HierarchyIndex = 0; HierarchyIndex < dictionary.HierList.Count; HierarchyIndex++)
            {
                foreach (MShDicValue value in ActiveValues.Values)
                {
                    if (value.HierLinks == null || HierarchyIndex >= value.HierLinks.Length || !value.HierLinks[HierarchyIndex].HierLink)
                        continue;

                    // The visited set is rebuilt for each starting value, so a cycle is reported
                    // for the first value found on it.
                    var Visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    MShDicValue Current = value;
                    while (Current != null &&
                           Current.HierLinks != null &&
                           HierarchyIndex < Current.HierLinks.Length &&
                           Current.HierLinks[HierarchyIndex].HierLink)
                    {
                        // Example: A has parent B and B has parent A. The walk visits A, then B,
                        // and fails when adding A again.
                        if (!Visited.Add(Current.ValCode))
                        {
                            errorMessage = "Обнаружен цикл в иерархии для значения '" + value.ValCode + "'.";
                            return false;
                        }

                        string ParentCode = Current.HierLinks[HierarchyIndex].Parent;
                        // A blank parent ends the chain successfully. The loop condition also ends
                        // it when it reaches a parent that is not included in this hierarchy.
                        if (string.IsNullOrWhiteSpace(ParentCode))
                            break;

                        MShDicValue ParentValue;
                        // The parent must be an active value, and deleted elements are not in
                        // ActiveValues.
                        if (!ActiveValues.TryGetValue(ParentCode, out ParentValue))
                        {
                            errorMessage = "Для значения '" + value.ValCode + "' не найден активный родитель '" + ParentCode + "'.";
                            return false;
                        }

                        Current = ParentValue;
                    }
                }
            }

            return true;
        }
    }
}
