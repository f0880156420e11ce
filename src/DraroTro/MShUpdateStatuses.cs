/*
 * Records, per case-insensitive code, which update kinds are pending, and turns a selection plus a
 * model into display text for requested parameter names. GetSelectionData takes the selection's
 * dictionary code, looks it up once in the model's dictionaries, and passes that dictionary to the
 * private helpers that build each answer. MShUpdateStatuses keeps one inner flag map per code. The
 * Set, Clear and KeepOnly methods add or remove entries, and the Is methods only read them. Clone,
 * CopyFrom and ChangeCodes copy or move whole entries between codes.
 */
using NLog;
using System;
using Newtonsoft.Json;
using RestSharp;
using System.Collections.Generic;


using Microsoft.Office.Interop.Excel;
using System.Linq;

using System.Windows.Forms;




namespace ElveBex.DraroTro
{
    public partial class MShArea : MShObject
    {
    }

    public static class MShSelectionDataExtensions
    {
        /// <summary>
        /// Returns one string per requested name, in the same order, with names matched
        /// case-insensitively. For example, ("quantity", "Foo") gives the count text and then ""
        /// because unknown names give empty text.
        /// </summary>
        public static string[] GetSelectionData(this MShSelection selection, MShFullModel FModel, params string[] parameters)
        {
            // A null list gives an empty array rather than null, so callers can index or loop over
            // the result without a check.
            if (parameters == null) return new string[0];

            string[] result = new string[parameters.Length];
            MShDictionary dictionary = null;
            // The dictionary stays null unless the selection, its code and the whole model chain
            // are present. Every dictionary-based branch below then returns empty text.
            if (selection != null && !string.IsNullOrWhiteSpace(selection.DicCode) && FModel != null && FModel.Model != null && FModel.Model.Dictionaries != null)
                FModel.Model.Dictionaries.TryGetValue(selection.DicCode, out dictionary);

            for (int i = 0; i < parameters.Length; i++)
            {
                string parameter = parameters[i];
                if (string.Equals(parameter, "DictionaryCode", StringComparison.OrdinalIgnoreCase))
                    result[i] = selection != null ? selection.DicCode : string.Empty;
                else if (string.Equals(parameter, "DictionaryIdentificator", StringComparison.OrdinalIgnoreCase))
                    result[i] = dictionary == null ? string.Empty : (dictionary.FormulaIdent ?? string.Empty);
                else if (string.Equals(parameter, "DictionaryName", StringComparison.OrdinalIgnoreCase))
                    result[i] = dictionary == null ? string.Empty : (dictionary.ObjName ?? dictionary.ObjFullName ?? string.Empty);
                else if (string.Equals(parameter, "Quantity", StringComparison.OrdinalIgnoreCase))
                    result[i] = GetSelectionQuantityText(selection, FModel);
                else if (string.Equals(parameter, "HierarchyName", StringComparison.OrdinalIgnoreCase))
                    result[i] = GetHierarchyName(selection, dictionary);
                else if (string.Equals(parameter, "First3Values", StringComparison.OrdinalIgnoreCase))
                    result[i] = GetFirstValuesText(selection, FModel, dictionary);
                else
                    result[i] = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// Tries the model-aware count first. If that throws, the parameterless count is tried, and
        /// if that also throws, empty text is returned. No exception leaves this method.
        /// </summary>
        private static string GetSelectionQuantityText(MShSelection selection, MShFullModel FModel)
        {
            if (selection == null) return string.Empty;

            try
            {
                return Convert.ToString(selection.Count(FModel));
            }
            catch
            {
                try
                {
                    return Convert.ToString(selection.Count());
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        private static string GetHierarchyName(MShSelection selection, MShDictionary dictionary)
        {
            if (selection == null || string.IsNullOrWhiteSpace(selection.HierCode) || dictionary == null || dictionary.HierList == null)
                return string.Empty;

            // The hierarchy code is matched case-sensitively (ordinal), and null entries in the
            // list are skipped.
            MShObjectAttributeHierarchy hierarchy = ((IEnumerable<MShObjectAttributeHierarchy>)dictionary.HierList)
                .FirstOrDefault(h => h != null && string.Equals(h.ObjCode, selection.HierCode, StringComparison.Ordinal));

            if (hierarchy == null) return string.Empty;
            // Falls back from name to full name to code, so a found hierarchy shows at least its
            // code when it has one.
            return hierarchy.ObjName ?? hierarchy.ObjFullName ?? hierarchy.ObjCode ?? string.Empty;
        }

        private static string GetFirstValuesText(MShSelection selection, MShFullModel FModel, MShDictionary dictionary)
        {
            if (selection == null) return string.Empty;

            try
            {
                // Status is read only after this call. Any exception it throws is swallowed, and
                // Status is then used as it was left.
                selection.limit(FModel, true, null);
            }
            catch
            {
            }

            if (selection.Status == null || selection.Status.Count == 0) return string.Empty;

            List<string> values = new List<string>();
            // Only the first three entries are looked at. Blank texts are then dropped, so the
            // result can hold fewer than three values.
            foreach (var item in selection.Status.Take(3))
            {
                string text = item.Item2;
                // Item1 is used as an index into the dictionary's values only when it is in range;
                // otherwise the entry's own text is kept. For example, with two values where
                // Values[0].ValName is "North", the entries (0,"a"), (5,"b") and (-1," ") give
                // "North, b".
                if (dictionary != null && dictionary.Values != null && item.Item1 >= 0 && item.Item1 < dictionary.Values.Count)
                {
                    MShDicValue dicValue = dictionary.Values[item.Item1];
                    if (dicValue != null) text = dicValue.ValName ?? dicValue.ValCode ?? text;
                }
                if (!string.IsNullOrWhiteSpace(text)) values.Add(text);
            }
            return string.Join(", ", values.ToArray());
        }
    }

    public class MShUpdateStatuses
    {
        /// <summary>
        /// Maps each code to its pending update kinds. The case-insensitive comparer makes "ab" and
        /// "AB" the same entry. ClearUpdate and GnUpdateStatusesKeepOnly remove a code once its
        /// inner map is empty, so IsUpdate can rely on the count.
        /// </summary>
        private Dictionary<string, Dictionary<MSHUpdateObject, bool>> UpdateStatuses { get; set; }

        public MShUpdateStatuses()
        {
            UpdateStatuses = new Dictionary<string, Dictionary<MSHUpdateObject, bool>>(StringComparer.OrdinalIgnoreCase);
        }

        public void SetUpdate(string GnValCode, params MSHUpdateObject[] UpdateObjects)
        {
            // Blank codes and empty lists are ignored, so no empty inner map is created here.
            if (string.IsNullOrWhiteSpace(GnValCode) || UpdateObjects == null || UpdateObjects.Length == 0) return;

            Dictionary<MSHUpdateObject, bool> objects;
            if (!UpdateStatuses.TryGetValue(GnValCode, out objects))
            {
                objects = new Dictionary<MSHUpdateObject, bool>();
                UpdateStatuses[GnValCode] = objects;
            }
            foreach (MSHUpdateObject updateObject in UpdateObjects)
                objects[updateObject] = true;
        }

        public bool IsUpdate(string GnValCode)
        {
            if (string.IsNullOrWhiteSpace(GnValCode)) return false;
            Dictionary<MSHUpdateObject, bool> objects;
            return UpdateStatuses.TryGetValue(GnValCode, out objects) && objects.Count > 0;
        }

        private bool HasUpdateObject(string GnValCode, MSHUpdateObject UpdateObject)
        {
            if (string.IsNullOrWhiteSpace(GnValCode)) return false;
            Dictionary<MSHUpdateObject, bool> objects;
            bool flag;
            // Checks only that the key is present and ignores the stored flag. IsGnObjectUpdate
            // also requires that flag to be true.
            return UpdateStatuses.TryGetValue(GnValCode, out objects) && objects.TryGetValue(UpdateObject, out flag);
        }

        public bool IsGnValUpdate(string GnValCode)
        {
            return HasUpdateObject(GnValCode, MSHUpdateObject.GeneralObject);
        }

        public bool IsMeasuresUpdate(string GnValCode)
        {
            return HasUpdateObject(GnValCode, MSHUpdateObject.Measures);
        }

        public bool IsDicValsUpdate(string GnValCode)
        {
            return HasUpdateObject(GnValCode, MSHUpdateObject.DictinaryValues);
        }

        public bool IsAreaParametersUpdate(string GnValCode)
        {
            return HasUpdateObject(GnValCode, MSHUpdateObject.AreaParameters);
        }

        public bool IsAreaDictionariesUpdate(string GnValCode)
        {
            return HasUpdateObject(GnValCode, MSHUpdateObject.AreaDictionaries);
        }

        public bool IsDataTableValue(string GnValCode)
        {
            return HasUpdateObject(GnValCode, MSHUpdateObject.DataTableValue);
        }

        public void ClearUpdate(string GnValCode, MSHUpdateObject UpdateObject)
        {
            if (string.IsNullOrWhiteSpace(GnValCode)) return;
            Dictionary<MSHUpdateObject, bool> objects;
            if (!UpdateStatuses.TryGetValue(GnValCode, out objects)) return;
            objects.Remove(UpdateObject);
            if (objects.Count == 0) UpdateStatuses.Remove(GnValCode);
        }

        public bool IsGnObjectUpdate(string GnValCode, MSHUpdateObject UpdateObject)
        {
            if (string.IsNullOrWhiteSpace(GnValCode)) return false;
            Dictionary<MSHUpdateObject, bool> objects;
            bool flag;
            // Unlike the named Is methods, this needs the stored flag to be true, which matters
            // for entries copied in by CopyFrom or ChangeCodes.
            return UpdateStatuses.TryGetValue(GnValCode, out objects) && objects.TryGetValue(UpdateObject, out flag) && flag;
        }

        public void AllUpdateStatusesClear()
        {
            UpdateStatuses.Clear();
        }

        public MShUpdateStatuses Clone()
        {
            MShUpdateStatuses copy = new MShUpdateStatuses();
            copy.CopyFrom(this);
            return copy;
        }

        public void CopyFrom(MShUpdateStatuses Source)
        {
            // The target is cleared before reading, so passing this same instance as Source leaves
            // it empty.
            UpdateStatuses.Clear();
            if (Source == null || Source.UpdateStatuses == null) return;
            foreach (KeyValuePair<string, Dictionary<MSHUpdateObject, bool>> pair in Source.UpdateStatuses)
            {
                // Inner maps are copied into new dictionaries, so later changes to the copy don't
                // reach the source's inner maps. A null inner map becomes an empty one.
                UpdateStatuses[pair.Key] = pair.Value == null
                    ? new Dictionary<MSHUpdateObject, bool>()
                    : new Dictionary<MSHUpdateObject, bool>(pair.Value);
            }
        }

        public void GnUpdateStatusesClear(string GnValCode)
        {
            if (!string.IsNullOrWhiteSpace(GnValCode)) UpdateStatuses.Remove(GnValCode);
        }

        public void GnUpdateStatusesKeepOnly(string GnValCode, params MSHUpdateObject[] AllowedUpdateObjects)
        {
            if (string.IsNullOrWhiteSpace(GnValCode)) return;
            Dictionary<MSHUpdateObject, bool> objects;
            if (!UpdateStatuses.TryGetValue(GnValCode, out objects)) return;

            // A null allow-list counts as empty, which removes every object and then the code
            // itself.
            HashSet<MSHUpdateObject> allowedObjects = AllowedUpdateObjects == null
                ? new HashSet<MSHUpdateObject>()
                : new HashSet<MSHUpdateObject>(AllowedUpdateObjects);

            // The keys to remove are collected into a list first, because removing from a
            // dictionary while looping over its keys throws. For example, keeping only Measures
            // out of {Measures, AreaParameters} removes AreaParameters.
            List<MSHUpdateObject> toRemove = objects.Keys.Where(obj => !allowedObjects.Contains(obj)).ToList();
            foreach (MSHUpdateObject updateObject in toRemove)
                objects.Remove(updateObject);

            if (objects.Count == 0) UpdateStatuses.Remove(GnValCode);
        }

        public void ChangeCodes(Dictionary<string, string> GnMp)
        {
            // The keys are copied first because the loop removes and adds keys. GnMp must not be
            // null.
            List<string> codes = UpdateStatuses.Keys.ToList();
            // Because the snapshot can still hold a code that an earlier step merged into, an
            // entry can move twice in one call. For example, with A→B and B→C, A's flags reach C
            // when A is handled before B.
            foreach (string oldCode in codes)
            {
                string newCode;
                if (!GnMp.TryGetValue(oldCode, out newCode)) continue;

                Dictionary<MSHUpdateObject, bool> objects = UpdateStatuses[oldCode];
                UpdateStatuses.Remove(oldCode);

                Dictionary<MSHUpdateObject, bool> existing;
                if (UpdateStatuses.TryGetValue(newCode, out existing))
                {
                    // When the new code already has entries, they are merged in, and flags from
                    // the old code overwrite those for the same object.
                    foreach (KeyValuePair<MSHUpdateObject, bool> pair in objects)
                        existing[pair.Key] = pair.Value;
                }
                else
                {
                    UpdateStatuses[newCode] = objects;
                }
            }
        }
    }
}
