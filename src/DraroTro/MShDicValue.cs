/*
 * Holds one model element as positional slots (AttrVals) plus parent links (HierLinks), and gives
 * typed views over those slots. Most views read or write JSON kept in a few slots, and the type
 * code in slot 2 decides what each holds: slot 5 holds a selection, saved selections, task
 * settings or a table area; slot 10 holds a report, sheet flags, area brief info or dictionary
 * tables; slot 16 holds extra tuples; slot 18 holds compressed table data. Most setters record
 * their change through SetEditionState, which moves State into the edited range unless the element
 * is New or Deleted. Several views read or re-key model dictionaries and sheets in the global
 * repository by this element's code or identifier. The GetAi methods build JObject descriptions
 * from the loaded state, ChangeCodes renames referenced codes through old-to-new maps, and Copy,
 * Clone and TryCopyFromJson copy or restore fields in place.
 */
using Microsoft.Office.Interop.Excel;
using ElveBex.MSHData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Класс объектов справочника
    /// </summary>
    [Serializable]
    public class MShDicValue
    {
        /// <summary>
        /// Left out of both binary and Json.NET output, and Copy does not touch it, so a value
        /// filled by Copy, Clone or TryCopyFromJson keeps its own time; it starts at
        /// DateTime.MinValue.
        /// </summary>
        [NonSerialized]
        [JsonIgnore]
        public DateTime LastLoadedTime = DateTime.MinValue;
        /// <summary>
        /// Set by the first TableDataDATA write and cleared by AcceptTableDataDATAState or
        /// RestoreTableDataDATAState, so across several writes only the state before the first one
        /// is recorded.
        /// </summary>
        [NonSerialized]
        private bool tableDataDataBeforeSaveCaptured = false;
        /// <summary>
        /// Raw slot 18 text as it stood before that first write; null when the slot was empty or
        /// AttrVals had 18 or fewer slots.
        /// </summary>
        [NonSerialized]
        private string tableDataDataBeforeSaveStoredValue = null;

        /// <summary>
        /// Значения State: 0 - без изменений, 1 - новое, 2 - удалено (10 и больше - изменено).
        /// </summary>
        public static class DicValueState
        {
            /// <summary>
            /// No constant exists for edited values: SetEditionState moves State to 10 or above,
            /// and it leaves New and Deleted as they are.
            /// </summary>
            public const int Normal = 0;
            public const int New = 1;
            public const int Deleted = 2;
        }
        public static class MSGStates
        {
            /// <summary>
            /// Alias with the same value as DicValueState.Deleted, 2.
            /// </summary>
            public const int sDeleted = DicValueState.Deleted;
        }

        /// <summary>
        /// Состояние объекта
        /// </summary>
        public int State { get; set; } = DicValueState.Normal;
        /// <summary>
        /// Код ранее загруженного объекта
        /// </summary>
        public string LastValCode { get; set; } = null;
        /// <summary>
        /// Код объекта, загруженного из локальной базы данных
        /// </summary>
        public string LoadedValCode { get; set; } = null;

        /// <summary>
        /// Флаг того что все таблицы обьекта настроены
        /// </summary>
        public bool IsTablesConfigured = false;

        /// <summary>
        /// Приведение значения атрибута-даты к числовому представлению даты OLE Automation
        /// </summary>
        public static bool TryNormalizeDateAttributeValue(object Value, out object NormalizedValue, out string ErrMessage)
        {
            // Both outputs are cleared first so every return path leaves them defined; true with
            // NormalizedValue null means "no date", not an error.
            NormalizedValue = null;
            ErrMessage = null;
            // DBNull from a data row is treated like null: success with no value.
            if (Value == null || Value == (object)DBNull.Value) return true;
            try
            {
                // DateTime and DateTimeOffset become OLE Automation day numbers directly; for an
                // offset the clock time is kept as written and the offset itself is dropped.
                if (Value is DateTime dateValue)
                {
                    NormalizedValue = dateValue.ToOADate();
                    return true;
                }
                if (Value is DateTimeOffset dateOffsetValue)
                {
                    NormalizedValue = dateOffsetValue.DateTime.ToOADate();
                    return true;
                }
                // Any boxed numeric type is taken as an OA day number without going through text,
                // so culture plays no part.
                if (Value is byte || Value is sbyte || Value is short || Value is ushort || Value is int || Value is uint ||
                    Value is long || Value is ulong || Value is float || Value is double || Value is decimal)
                {
                    double number = Convert.ToDouble(Value, CultureInfo.InvariantCulture);
                    // The result is thrown away: FromOADate serves only as a range check and
                    // throws outside the OA range, which the outer catch turns into false with the
                    // exception text. Example: 45000 is stored as 45000.0, while 1e9 fails.
                    DateTime.FromOADate(number);
                    NormalizedValue = number;
                    return true;
                }
                // Everything else goes through its string form; blank or whitespace-only text is
                // success with no value, like null.
                string text = Convert.ToString(Value)?.Trim();
                if (String.IsNullOrEmpty(text)) return true;
                // Numeric text is tried in the current culture first and then the invariant one,
                // so "1.5" reads as 1.5 even where the comma is the decimal sign;
                // NumberStyles.Float allows sign, decimal point and exponent but no group
                // separators.
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double oaDate) ||
                    double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out oaDate))
                {
                    // Numeric text outside the OA range is not an error here: the empty catch lets
                    // it fall through to the date-text parse below, which then decides.
                    try
                    {
                        DateTime.FromOADate(oaDate);
                        NormalizedValue = oaDate;
                        return true;
                    }
                    catch { }
                }
                // Text that is no usable number is parsed as a date, again current culture first;
                // AllowWhiteSpaces tolerates extra spaces, and the parsed date is stored as its OA
                // number.
                if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime parsedDate) ||
                    DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsedDate))
                {
                    NormalizedValue = parsedDate.ToOADate();
                    return true;
                }
                // Reached only when neither the number nor the date form parses; the message
                // quotes the trimmed text.
                ErrMessage = "Неверное значение даты: '" + text + "'.";
                return false;
            }
            catch (Exception e)
            {
                // Catches the range check on boxed numbers and any conversion failure above.
                ErrMessage = "Неверное значение даты: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Получение даты из значения атрибута-даты
        /// </summary>
        public static bool TryGetDateAttributeDateTime(object Value, out DateTime DateValue)
        {
            // On every failure path the out value stays default(DateTime).
            DateValue = default(DateTime);
            // Null, DBNull and blank input pass the normalizer but carry no value, so they give
            // false here.
            if (!TryNormalizeDateAttributeValue(Value, out object normalizedValue, out string errMessage) || normalizedValue == null)
                return false;
            try
            {
                // At this point the normalized value is a double day number; FromOADate turns it
                // back into a DateTime.
                DateValue = DateTime.FromOADate(Convert.ToDouble(normalizedValue, CultureInfo.InvariantCulture));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Представление объекта в виде класса MshObject
        /// </summary>
        [JsonIgnore]
        public MShObject Object
        {
            // Builds a new MShObject from ValCode and slots 0 to 4 (short name, long name, type,
            // identifier, dictionary code) on every read; changing the returned object writes
            // nothing back, so assign it through the setter.
            get
            {
                return new MShObject
                {
                    ObjCode = this.ValCode,
                    ObjName = Convert.ToString(AttrVals[0]),
                    ObjFullName = Convert.ToString(AttrVals[1]),
                    GnType = Convert.ToInt16(AttrVals[2]),
                    FormulaIdent = Convert.ToString(AttrVals[3]),
                    DicCode = Convert.ToString(AttrVals[4])
                };
            }
            // Writes code, name and slots 0, 1, 3 and 4; slot 2, the type, is left as it is, so
            // the type cannot be changed through this setter.
            set
            {
                ValCode = value.ObjCode;
                ValName = value.ObjName;
                AttrVals[0] = value.ObjName;
                AttrVals[1] = value.ObjFullName;
                AttrVals[3] = value.FormulaIdent;
                // An empty dictionary code (the getter's for none) is kept as null, as the loader has it.
                AttrVals[4] = string.IsNullOrEmpty(value.DicCode) ? null : value.DicCode;
                // Sets edition marks for both table numbers 1 and 2, as the setter changes the
                // code and name as well as attribute slots.
                SetEditionState(1);
                SetEditionState(2);
            }
        }

        /// <summary>
        /// Only user dictionaries and their aliases own a saved-selection list; GetSavedSelections
        /// lets AttributeSavedSelection values borrow the list of the dictionary named in slot 4.
        /// </summary>
        private bool IsSavedSelectionOwnerDictionary()
        {
            int gnType = GetGnType();
            return gnType == (int)MSHGnTypes.UserDictionary ||
                   gnType == (int)MSHGnTypes.UserDictionaryAlias;
        }

        /// <summary>
        /// Сохраненные выбора
        /// </summary>
        public List<MShSelection> GetSavedSelections()
        {
            // The owner's list is the one held by the model dictionary under this value's code,
            // returned by reference, so changes to it act on the model; it is null if none was
            // ever set.
            if (IsSavedSelectionOwnerDictionary())
                return Globals.ThisAddIn.RepositoryDev.Model.Dictionaries[ValCode].SavedSelection;

            // An AttributeSavedSelection value uses the list of the dictionary named in slot 4; a
            // null or "-1" code makes GetGnDicCode return null, the pattern match fails, and null
            // is returned.
            if (GetGnType() == (int)MSHGnTypes.AttributeSavedSelection && GetGnDicCode() is string dicCode)
                return Globals.ThisAddIn.RepositoryDev.Model.Dictionaries[dicCode].SavedSelection;

            // Every other type has no saved selections.
            return null;
        }

        /// <summary>
        /// Установить сохраненное выбора из справочника
        /// </summary>
        public void SetSavedSelection(MShSelection Selection)
        {
            // Does nothing for other types or a null selection.
            if (IsSavedSelectionOwnerDictionary() && Selection != null)
            {
                // Normalizing also changes the caller's object in place (dictionary code,
                // identifier, names) and returns the key used to find an existing entry; a
                // selection with neither FormulaIdent nor ObjCode has no key and is dropped.
                string selectionIdentificator = NormalizeSavedSelection(Selection, ValCode);
                if (String.IsNullOrEmpty(selectionIdentificator)) return;
                var sd = Globals.ThisAddIn.RepositoryDev.Model.Dictionaries[ValCode];
                // A missing list is created on the model dictionary so the first saved selection
                // has a place.
                if (sd.SavedSelection == null) sd.SavedSelection = new List<MShSelection>();
                // A clone is stored rather than the caller's object, so later changes by the
                // caller do not reach the model; it is normalized again so the stored copy carries
                // the same trimmed identifier and names.
                var savedSelection = Selection.Clone();
                NormalizeSavedSelection(savedSelection, ValCode);
                // Replaces the entry with the same identifier, or appends. Example: with "Top10"
                // already stored, a selection whose FormulaIdent is " Top10 " replaces it, because
                // the key was trimmed first.
                int fInd = sd.SavedSelection.FindIndex(sl => IsSameSavedSelectionIdentifier(sl, selectionIdentificator));
                if (fInd < 0) sd.SavedSelection.Add(savedSelection);
                else sd.SavedSelection[fInd] = savedSelection;
                // The whole list is rewritten to slot 5 as JSON, keeping the slot and the model
                // list in step, and table 2 is marked.
                AttrVals[5] = JsonConvert.SerializeObject(sd.SavedSelection);
                SetEditionState(2);
            }
        }

        /// <summary>
        /// Same ownership rule as SetSavedSelection; the given identifier is compared as passed,
        /// against the trimmed identifiers that saving stores.
        /// </summary>
        public void DeleteSavedSelection(string SelectionIdentificator)
        {
            if (IsSavedSelectionOwnerDictionary() && !String.IsNullOrEmpty(SelectionIdentificator))
            {
                var sd = Globals.ThisAddIn.RepositoryDev.Model.Dictionaries[ValCode];
                if (sd.SavedSelection == null) sd.SavedSelection = new List<MShSelection>();
                int fInd = sd.SavedSelection.FindIndex(sl => IsSameSavedSelectionIdentifier(sl, SelectionIdentificator));
                // An unknown identifier leaves the list, slot 5 and State untouched.
                if (fInd < 0) return;
                sd.SavedSelection.RemoveAt(fInd);
                // Rewrites slot 5 from the shortened list; an emptied list is stored as "[]".
                AttrVals[5] = JsonConvert.SerializeObject(sd.SavedSelection);
                SetEditionState(2);
            }
        }

        /// <summary>
        /// Makes FormulaIdent and ObjCode the same trimmed identifier, taken from FormulaIdent when
        /// it has text and from ObjCode otherwise, and returns it, or null when both are blank; the
        /// dictionary code is filled in only when missing.
        /// </summary>
        private static string NormalizeSavedSelection(MShSelection Selection, string DictionaryCode)
        {
            if (Selection == null) return null;
            if (String.IsNullOrEmpty(Selection.DicCode)) Selection.DicCode = DictionaryCode;
            string identificator = !String.IsNullOrWhiteSpace(Selection.FormulaIdent)
                ? Selection.FormulaIdent.Trim()
                : (!String.IsNullOrWhiteSpace(Selection.ObjCode) ? Selection.ObjCode.Trim() : null);
            if (String.IsNullOrWhiteSpace(identificator)) return null;
            Selection.FormulaIdent = identificator;
            Selection.ObjCode = identificator;
            // A blank name falls back to the identifier, and ObjFullName always copies the short
            // name. Example: FormulaIdent null, ObjCode " S1 ", ObjName null leaves all four
            // fields as "S1".
            if (String.IsNullOrWhiteSpace(Selection.ObjName))
                Selection.ObjName = identificator;
            else
                Selection.ObjName = Selection.ObjName.Trim();
            Selection.ObjFullName = Selection.ObjName;
            return identificator;
        }

        private static bool IsSameSavedSelectionIdentifier(MShSelection Selection, string SelectionIdentificator)
        {
            // A blank identifier never matches, so blank keys cannot hit an entry.
            if (Selection == null || String.IsNullOrWhiteSpace(SelectionIdentificator)) return false;
            // Ordinal, case-sensitive comparison against either field; normalized entries have
            // both fields equal, and entries stored some other way can still match on either one.
            return SelectionIdentificator.Equals(Selection.FormulaIdent) ||
                   SelectionIdentificator.Equals(Selection.ObjCode);
        }

        /// <summary>
        /// Представление объекта в виде класса MShDictionary
        /// </summary>
        [JsonIgnore]
        public MShDictionary Dictionary
        {
            get
            {
                // Reads the model dictionary keyed by this value's code; ChangeCodes is the method
                // here that moves an entry from LoadedValCode to ValCode after a rename.
                return Globals.ThisAddIn.RepositoryDev.Model.Dictionaries[ValCode];
            }
            set
            {
                // Replaces or adds the model entry under ValCode.
                Globals.ThisAddIn.RepositoryDev.Model.Dictionaries[ValCode] = value;
            }
        }

        /// <summary>
        /// Параметры отчета
        /// </summary>
        [JsonIgnore]
        public MSHReport Report
        {
            // For report values slot 10 holds the settings as JSON; a missing value or text that
            // fails to deserialize yields a new empty MSHReport. Each read deserializes anew, so
            // edits must be written back through the setter.
            get
            {
                MSHReport report;
                string json = (string)AttrVals[10];
                if (json != null)
                {
                    try
                    {
                        report = JsonConvert.DeserializeObject<MSHReport>(json);
                    }
                    catch
                    {
                        report = new MSHReport();
                    }
                }
                else
                    report = new MSHReport();

                return report;
            }
            set
            {
                try
                {
                    // A serialization failure clears slot 10 instead of keeping old settings;
                    // table 2 is marked either way.
                    AttrVals[10] = JsonConvert.SerializeObject(value);
                }
                catch
                {
                    AttrVals[10] = null;
                }
                SetEditionState(2);
            }
        }

        /// <summary>
        /// Slot 5 holds the task settings as JSON for the import, export, copy and program types
        /// that GetAiObjectProperties and ChangeCodes route here.
        /// </summary>
        [JsonIgnore]
        public MshTaskAction TaskAction
        {
            // Whatever the stored JSON says, code, names, type and identifier are overwritten from
            // ValCode and slots 0 to 3, so a renamed value never shows old names; broken JSON or
            // the JSON text null gives a fresh object with only these filled, so the getter does
            // not return null.
            get
            {
                MshTaskAction ta;
                if (AttrVals[5] != null)
                {
                    try
                    {
                        ta = JsonConvert.DeserializeObject<MshTaskAction>(Convert.ToString(AttrVals[5]));
                    }
                    catch
                    {
                        ta = new MshTaskAction();
                    }
                    if (ta == null) ta = new MshTaskAction();
                    ta.ObjCode = this.ValCode;
                    ta.ObjName = Convert.ToString(AttrVals[0]);
                    ta.ObjFullName = Convert.ToString(AttrVals[1]);
                    ta.GnType = Convert.ToInt16(AttrVals[2]);
                    ta.FormulaIdent = Convert.ToString(AttrVals[3]);
                }
                else
                    ta = new MshTaskAction
                    {
                        ObjCode = this.ValCode,
                        ObjName = Convert.ToString(AttrVals[0]),
                        ObjFullName = Convert.ToString(AttrVals[1]),
                        GnType = Convert.ToInt16(AttrVals[2]),
                        FormulaIdent = Convert.ToString(AttrVals[3])
                    };
                return ta;
            }
            set
            {
                try
                {
                    // Null clears slot 5, otherwise the JSON replaces it; table 2 is marked even
                    // when serialization fails.
                    AttrVals[5] = value != null ? JsonConvert.SerializeObject(value) : null;
                }
                catch
                {
                    AttrVals[5] = null;
                }
                SetEditionState(2);
            }
        }

        /// <summary>
        /// Параметры копирования показателей
        /// </summary>
        [JsonIgnore]
        public MshMeasCopy MeasCopy
        {
            // The copy settings live inside the task settings in slot 5; when absent, a new empty
            // MshMeasCopy is returned that is not attached, so changes to it are lost unless
            // assigned back.
            get
            {
                var ta = TaskAction;
                if (ta != null && ta.MeasCopy != null)
                    return ta.MeasCopy;
                else
                    return new MshMeasCopy();
            }
            set
            {
                var mte = TaskAction ?? new MshTaskAction();

                // Code, names, type and identifier are stamped from this value before saving, as
                // the getter does.
                mte.ObjCode = ValCode;
                mte.ObjName = Convert.ToString(AttrVals[0]);
                mte.ObjFullName = Convert.ToString(AttrVals[1]);
                mte.GnType = Convert.ToInt16(AttrVals[2]);
                mte.FormulaIdent = Convert.ToString(AttrVals[3]);

                if (value == null)
                    mte.MeasCopy = null;
                else
                {
                    try
                    {
                        // The JSON round trip gives the task settings their own instance instead
                        // of the caller's; if the round trip throws, the caller's object itself is
                        // stored.
                        mte.MeasCopy = JsonConvert.DeserializeObject<MshMeasCopy>(JsonConvert.SerializeObject(value));
                    }
                    catch
                    {
                        mte.MeasCopy = value;
                    }
                }

                // Assigning through TaskAction serializes the whole settings into slot 5 and marks
                // table 2.
                TaskAction = mte;
            }
        }

        /// <summary>
        /// Признак иерархии атрибутов
        /// </summary>
        [JsonIgnore]
        public MShObjectAttributeHierarchy ObjectAttributeHierarchy
        {
            // Looks first in the parent dictionary, named by the first hierarchy link: a match in
            // its attribute list, then in its hierarchy list, returns that model object itself, so
            // edits to it change the model. Only without such a match is a detached object built
            // from this value's slots.
            get
            {
                string parentCode = GetGnParent();
                MShDictionary par_dic;
                int attrFindResult = -1;
                int hierFindResult = -1;
                // The assignments inside the condition are deliberate: hierFindResult is computed
                // only when the attribute search failed, so after the test exactly one of the two
                // indexes is non-negative.
                if (Globals.ThisAddIn.RepositoryDev.Model.Dictionaries.TryGetValue(parentCode, out par_dic)
                    && ((attrFindResult = par_dic.AttrList.FindIndex(a => a.ObjCode.Equals(ValCode))) >= 0
                     || (hierFindResult = par_dic.HierList.FindIndex(h => h.ObjCode.Equals(ValCode))) >= 0))
                {
                    if (attrFindResult >= 0)
                        return par_dic.AttrList[attrFindResult];
                    else
                        return par_dic.HierList[hierFindResult];
                }
                else if (Convert.ToInt32(AttrVals[2]) == (Convert.ToInt32(MSHGnTypes.UserHierarchy)))
                {
                    // A user hierarchy takes table, field, value type and sort-number field name
                    // and type from slots 11 to 15; ObjName comes from slot 1, the long name.
                    var hier = new MShObjectAttributeHierarchy()
                    {
                        ObjCode = ValCode,
                        ObjName = (string)AttrVals[1],
                        GnType = Convert.ToInt32(AttrVals[2]),
                        FormulaIdent = (string)AttrVals[3],
                        ObjTableName = (string)AttrVals[11],
                        ObjFieldName = (string)AttrVals[12],
                        ObjectValType = (string)AttrVals[13],
                        SortNumbFieldName = (string)AttrVals[14],
                        SortNumbFieldType = (string)AttrVals[15]
                    };
                    (string, string, string) ws;
                    // Slot 16 holds a JSON three-item tuple of web response field name, its
                    // sort-number counterpart and prefix; Json.NET writes it as an object with
                    // Item1 to Item3, and missing or unreadable text gives three nulls.
                    if (AttrVals[16] != null)
                    {
                        try
                        {
                            ws = JsonConvert.DeserializeObject<(string, string, string)>((string)AttrVals[16]);
                        }
                        catch
                        {
                            ws = (null, null, null);
                        }
                    }
                    else
                        ws = (null, null, null);
                    hier.WebResponseFieldName = ws.Item1;
                    hier.WebResponseFieldNameSNumb = ws.Item2;
                    hier.WebResponsePrefix = ws.Item3;
                    return hier;
                }
                else
                {
                    // Any other type is built as a dictionary attribute: slot 4 gives DicCode, and
                    // IsLanguage is true only when slot 17 converts to 1.
                    var attr = new MShObjectAttributeHierarchy()
                    {
                        ObjCode = ValCode,
                        ObjName = (string)AttrVals[1],
                        GnType = Convert.ToInt32(AttrVals[2]),
                        FormulaIdent = (string)AttrVals[3],
                        ObjTableName = (string)AttrVals[11],
                        ObjFieldName = (string)AttrVals[12],
                        ObjectValType = (string)AttrVals[13],
                        DicCode = Convert.ToString(AttrVals[4]),
                        IsLanguage = AttrVals[17] != null && Convert.ToInt32(AttrVals[17]) == 1
                    };
                    (string, string, string) ws;
                    if (AttrVals[16] != null)
                    {
                        try
                        {
                            ws = JsonConvert.DeserializeObject<(string, string, string)>((string)AttrVals[16]);
                        }
                        catch
                        {
                            ws = (null, null, null);
                        }
                    }
                    else
                        ws = (null, null, null);
                    // Attributes use only the first and third tuple items; the setter writes the
                    // middle one as null for them.
                    attr.WebResponseFieldName = ws.Item1;
                    attr.WebResponsePrefix = ws.Item3;
                    return attr;
                }                
            }
            set
            {
                // The value's type decides the layout, which must match what the getter reads for
                // that type: slots 14 and 15 are written only for hierarchies, slot 17 only for
                // attributes.
                if (value.GnType == Convert.ToInt32(MSHGnTypes.UserHierarchy))
                {
                    AttrVals[11] = (object)value.ObjTableName;
                    AttrVals[12] = (object)value.ObjFieldName;
                    AttrVals[13] = (object)value.ObjectValType;
                    AttrVals[14] = (object)value.SortNumbFieldName;
                    AttrVals[15] = (object)value.SortNumbFieldType;
                    AttrVals[16] = JsonConvert.SerializeObject((value.WebResponseFieldName, value.WebResponseFieldNameSNumb, value.WebResponsePrefix));
                }
                else
                {
                    AttrVals[11] = (object)value.ObjTableName;
                    AttrVals[12] = (object)value.ObjFieldName;
                    AttrVals[13] = (object)value.ObjectValType;                    
                    (string, string, string) ws = (value.WebResponseFieldName, null, value.WebResponsePrefix);
                    AttrVals[16] = JsonConvert.SerializeObject(ws);
                    // Stored as 1 or 0 so the getter's test for 1 reads it back.
                    AttrVals[17] = value.IsLanguage ? 1 : 0;
                }
                SetEditionState(2);
            }
        }

        /// <summary>
        /// Рабочий лист
        /// </summary>
        [JsonIgnore]
        public MShSheet Sheet
        {
            // Sheets are keyed by identifier (slot 3). Without an entry there, a sheet whose
            // ObjCode equals this value's code is looked for and moved under the current
            // identifier with -1 as second item, so a sheet follows a change of identifier; with
            // no match a new empty MShSheet is returned and not stored.
            get
            {
                MShSheet Sht;
                if (Globals.ThisAddIn.RepositoryDev.Sheets.TryGetValue(GetGnIdnt(), out var value))
                    Sht = value.Item1;
                else
                {
                    var kvp = Globals.ThisAddIn.RepositoryDev.Sheets.FirstOrDefault(pair => pair.Value.Item1.ObjCode.Equals(ValCode));
                    if (kvp.Key != null)
                    {
                        Sht = kvp.Value.Item1;
                        Globals.ThisAddIn.RepositoryDev.Sheets.Remove(kvp.Key);
                        Globals.ThisAddIn.RepositoryDev.Sheets[GetGnIdnt()] = new ValueTuple<MShSheet, int>(Sht, -1);
                    }
                    else
                        Sht = new MShSheet();
                }
                // Every path passes the sheet through SetDVParameters with this value before
                // returning it.
                Sht.SetDVParameters(this);
                return Sht;
            }
        }

        /// <summary>
        /// Установка свойств рабочего листа
        /// </summary>
        [JsonIgnore]
        public MShSheet SheetProperties
        {
            // Write-only: stores IsProtect, IsComColumnHeads, RunList, RebuildSheet and TabCollor
            // as a JSON tuple in slot 10, the same layout ChangeCodes writes for worksheets, and
            // marks table 2; a failure clears the slot.
            set
            {
                try
                {
                    AttrVals[10] = JsonConvert.SerializeObject((value.IsProtect, value.IsComColumnHeads, value.RunList, value.RebuildSheet, value.TabCollor));
                }
                catch
                {
                    AttrVals[10] = null;
                }
                SetEditionState(2);
            }
        }

        /// <summary>
        /// Область экселевской таблицы
        /// </summary>
        [JsonIgnore]
        public (MShArea, string) Area
        {
            // Returns the area and the code of the area after it. The parent is the sheet value,
            // whose identifier keys the Sheets map and whose own parent's identifier becomes
            // WrkBkIdnt.
            get
            {
                var Repository = Globals.ThisAddIn.RepositoryDev;
                var Model = Repository.Model;
                string arParentCode = GetGnParent();
                int prntInd = Model.GetGnIdByCode(arParentCode);
                string wksParentCode = null;
                // A parent code the model does not know (index below zero) gives (null, null).
                if (prntInd >= 0)
                {
                    var wksIdnt = Model.GetGnIdntById(prntInd);
                    wksParentCode = Model.General.Values[prntInd].GetGnParent();
                    // When the sheet is not loaded or does not list this area, a detached area
                    // built from slots 0 to 3 is returned with no next code and is not added to
                    // the sheet.
                    if (Globals.ThisAddIn.RepositoryDev.Sheets.TryGetValue(wksIdnt, out var Sht) &&
                        Sht.Item1.Areas.FindIndex(a => (a.ObjCode.Equals(ValCode))) is int aInd && aInd >= 0)
                    {
                        // Example: with areas A, B and C, this value as B gives (B, "C"), and as C
                        // gives (C, null).
                        if (Sht.Item1.Areas.Count == aInd + 1)
                            return (Sht.Item1.Areas[aInd], null);
                        return (Sht.Item1.Areas[aInd], Sht.Item1.Areas[aInd + 1].ObjCode);
                    }
                    else
                        return (new MShArea
                        {
                            ObjCode  = ValCode,
                            ObjName = Convert.ToString(AttrVals[0]),
                            ObjFullName = Convert.ToString(AttrVals[1]),
                            GnType = Convert.ToInt32(AttrVals[2]),
                            FormulaIdent = (string)AttrVals[3],
                            ShtCode = arParentCode,
                            WrkBkIdnt = wksParentCode == null ? null : Model.GetGnIdntByCode(wksParentCode),
                            ShtIdnt = wksIdnt,
                            FModel = Repository
                        }, null);
                }
                return (null, null);
            }
            // Works only on a loaded sheet: replaces the area with this code or appends it, then,
            // when a next code is given, calls the repository's MoveArea with the area code, the
            // sheet code and that next code; MoveArea's error output is ignored and no edition
            // mark is set.
            set
            {
                var Repository = Globals.ThisAddIn.RepositoryDev;
                var Model = Repository.Model;
                string arParentCode = GetGnParent();
                int prntInd = Model.GetGnIdByCode(arParentCode);
                string wksIdnt = Model.GetGnIdntById(prntInd);
                if (Globals.ThisAddIn.RepositoryDev.Sheets.TryGetValue(wksIdnt, out var Sht))
                {
                    if (Sht.Item1.Areas.FindIndex(a => (a.ObjCode.Equals(ValCode))) is int aInd && aInd >= 0)
                        Sht.Item1.Areas[aInd] = value.Item1;
                    else 
                    {
                        aInd = Sht.Item1.Areas.Count;
                        Sht.Item1.Areas.Add(value.Item1);
                    }
                    if (value.Item2 != null)
                        Globals.ThisAddIn.RepositoryDev.MoveArea(value.Item1.ObjCode, arParentCode, value.Item2, out var error);
                }
            }
        }

        /// <summary>
        /// Краткая информация об области для сокращения трафика
        /// трафик в двух направлениях.
        /// </summary>
        [JsonIgnore]
        public MShAreaBriefInfo AreaBriefInfo
        {
            // Only Area and TableData values have brief info. Slot 10 may hold a JSON array rather
            // than an object; arrays, unreadable text and an empty slot all give null.
            get
            {
                MShAreaBriefInfo abi = null;
                int gnType = GetGnType();
                if (gnType == (int)MSHGnTypes.Area || gnType == (int)MSHGnTypes.TableData)
                {
                    string rowStr = (string)AttrVals[10];
                    if (rowStr != null)
                    {
                        try
                        {
                            var json = JToken.Parse(rowStr);
                            if (json.Type != JTokenType.Array)
                                abi = JsonConvert.DeserializeObject<MShAreaBriefInfo>(rowStr);
                        }
                        catch { }
                    }
                }
                return abi;
            }
            // Serializes whatever is given, null included (stored as the text null, which reads
            // back as null), and marks table 2; a serialization failure leaves slot 10 and State
            // unchanged.
            set
            {
                try
                {
                    AttrVals[10] = JsonConvert.SerializeObject(value);
                    SetEditionState(2);
                }
                catch { }
            }
        }

        /// <summary>
        /// Stores each sheet under the identifier of the model value whose code equals the sheet's
        /// ObjCode, replacing any entry there; -1 is the same second item that Sheet uses when
        /// re-keying.
        /// </summary>
        public void ListSheetsSet(List<MShSheet> SetSheets)
        {
            var Repository = Globals.ThisAddIn.RepositoryDev;
            foreach (var Sht in SetSheets)
                Repository.Sheets[Repository.Model.GetGnIdntByCode(Sht.ObjCode)] = new ValueTuple<MShSheet, int>(Sht, -1);
        }
        /// <summary>
        /// A worksheet returns its own Sheet. Any other value collects its non-deleted child
        /// worksheets; children without a loaded Sheets entry are skipped, so the list can be
        /// shorter than the child count.
        /// </summary>
        public List<MShSheet> GetGnSheets()
        {
            if (GetGnType() == (int)MSHGnTypes.Worksheet || GetGnType() == (int)MSHGnTypes.WorksheetWithDic)
                return new List<MShSheet> { Sheet };
            else
            {
                var Repository = Globals.ThisAddIn.RepositoryDev;
                var rs = new List<MShSheet>();
                var Shts = Repository.Model.General.Values.Where(w => w.State != DicValueState.Deleted &&
                                                                     (w.GetGnType() == (int)MSHGnTypes.Worksheet || w.GetGnType() == (int)MSHGnTypes.WorksheetWithDic) &&
                                                                     ValCode.Equals(w.GetGnParent())).ToList();
                foreach (var shMshw in Shts)
                {
                    if (Repository.Sheets.TryGetValue(shMshw.GetGnIdnt(), out var value))
                        rs.Add(value.Item1);
                }
                return rs;
            }
        }

        /// <summary>
        /// For table-data values slot 5 holds an area definition as JSON; a missing or unreadable
        /// value gives null.
        /// </summary>
        [JsonIgnore]
        public MShArea TableDataArea
        {
            get
            {
                try
                {
                    return AttrVals[5] == null ? null : JsonConvert.DeserializeObject<MShArea>(Convert.ToString(AttrVals[5]));
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                // A serialization failure propagates to the caller, and slot 5 and State then stay
                // unchanged.
                AttrVals[5] = JsonConvert.SerializeObject(value);
                SetEditionState(2);
            }
        }

        /// <summary>
        /// Данные блока данных, упакованные в объект MShData
        /// </summary>
        [JsonIgnore]
        public MShData TableDataDATA
        {
            // Slot 18 holds either plain JSON or the 16-character marker "#MSHCOMMPRESSED#"
            // followed by compressed JSON; the marker is cut off before DecompressString, and any
            // failure while reading gives null.
            get
            {
                if (AttrVals[18] != null)
                {
                    try
                    {
                        string s = (string)AttrVals[18];
                        if ("#MSHCOMMPRESSED#".Equals(s.Substring(0, 16)))
                            return JsonConvert.DeserializeObject<MShData>(DefaultFunctions.DecompressString(s.Substring(16)));
                        else
                            return JsonConvert.DeserializeObject<MShData>(s);
                    }
                    catch { return null; }
                }
                else
                    return null;
            }
            set
            {
                // Only the first write after an accept or restore records the earlier slot text,
                // so a restore after several writes returns to the state before all of them.
                if (!tableDataDataBeforeSaveCaptured)
                {
                    tableDataDataBeforeSaveStoredValue = AttrVals != null && AttrVals.Length > 18
                                                        ? AttrVals[18] as string
                                                        : null;
                    tableDataDataBeforeSaveCaptured = true;
                }
                // Writes are always compressed and prefixed with the marker; null clears the slot.
                // No edition mark is set here.
                AttrVals[18] = value == null ? null : "#MSHCOMMPRESSED#" + DefaultFunctions.CompressString(JsonConvert.SerializeObject(value));
            }
        }

        /// <summary>
        /// While a capture is active, gives the text from before the first write; otherwise the
        /// current slot text. Either way null when AttrVals is missing or has 18 or fewer slots.
        /// </summary>
        public string GetTableDataDATABeforeSaveStoredValue()
        {
            if (tableDataDataBeforeSaveCaptured)
                return tableDataDataBeforeSaveStoredValue;

            return AttrVals != null && AttrVals.Length > 18
                ? AttrVals[18] as string
                : null;
        }

        /// <summary>
        /// Ends the capture; the next TableDataDATA write records a new starting point.
        /// </summary>
        public void AcceptTableDataDATAState()
        {
            tableDataDataBeforeSaveCaptured = false;
            tableDataDataBeforeSaveStoredValue = null;
        }

        /// <summary>
        /// Writes the given text back without compression or checks and ends the capture; passing
        /// what GetTableDataDATABeforeSaveStoredValue returned puts slot 18 back as it was before
        /// the writes.
        /// </summary>
        public void RestoreTableDataDATAState(string storedValue)
        {
            if (AttrVals != null && AttrVals.Length > 18)
                AttrVals[18] = storedValue;
            AcceptTableDataDATAState();
        }

        /// <summary>
        /// Выбор объекта
        /// </summary>
        [JsonIgnore]
        public MShSelection GnSelection
        {
            // For selection values slot 5 holds an MShSelection as JSON; unlike Report and
            // TaskAction, a missing or broken value gives null rather than a new object.
            get
            {
                MShSelection Sel;
                string json = (string)AttrVals[5];
                if (json != null)
                {
                    try
                    {
                        Sel = JsonConvert.DeserializeObject<MShSelection>(json);
                    }
                    catch 
                    {
                        Sel = null;
                    }
                }
                else
                    Sel = null;

                return Sel;
            }
            // Null is stored as the text null, which reads back as null; a failure clears slot 5,
            // and table 2 is marked either way.
            set
            {
                try
                {
                    AttrVals[5] = JsonConvert.SerializeObject(value);
                }
                catch
                {
                    AttrVals[5] = null;
                }
                SetEditionState(2);
            }
        }

        /// <summary>
        /// Copies a dictionary's storage settings into slots 6 to 10, 14 and 16 and marks table 2;
        /// slot 10 takes the AddDvTables list as JSON.
        /// </summary>
        public void SetDictionaryProperty(MShDictionary Dic)
        {
            AttrVals[6]  = Dic.TableName;
            AttrVals[7]  = Dic.KeyCodeFieldName;
            AttrVals[8]  = Dic.KeyCodeFieldType;
            AttrVals[9]  = Dic.DescFieldName;    
            AttrVals[10] = JsonConvert.SerializeObject(Dic.AddDvTables);
            // Slot 16 below takes a six-item tuple, with IsFilterVers written as the text "true"
            // or "false" rather than a JSON boolean.
            AttrVals[14] = Dic.SortFieldName;
            // Запись доп. параметров
            AttrVals[16] = JsonConvert.SerializeObject((
                                                          Dic.AttrIdntWithRefKey, 
                                                          Dic.WebResourcesDB,
                                                          Dic.DicDbConnectionCode,
                                                          Dic.IsFilterVers ? "true" : "false",
                                                          Dic.LdSrc,
                                                          Dic.IsManageFileVisible
                                                       )
                            );
            SetEditionState(2);
        }

        /// <summary>
        /// Throws when HierLinks is null or empty; GetGnParentSafeForAi returns null instead.
        /// </summary>
        public string GetGnParent()
        {
            return HierLinks[0].Item2;
        }

        public string GetGnCode()
        {
            return ValCode;
        }
        /// <summary>
        /// Convert.ToString turns a null slot into an empty string, so the identifier is never
        /// null; IsDVWithSameIndentificatorExists relies on that for its Equals call.
        /// </summary>
        public string GetGnIdnt()
        {
            return Convert.ToString(AttrVals[3]);
        }
        /// <summary>
        /// Null and the string "-1" both mean no dictionary.
        /// </summary>
        public string GetGnDicCode()
        {
            return AttrVals[4] == null || "-1".Equals(AttrVals[4]) ? null : Convert.ToString(AttrVals[4]);
        }
        /// <summary>
        /// GetMeasIdnt, GetMeasAreaCode and GetMeasType read slots 6, 2 and 7 as text; slot 2 is
        /// the same slot that GetGnType reads as a number.
        /// </summary>
        public string GetMeasIdnt()
        {
            return Convert.ToString(AttrVals[6]);
        }
        public string GetMeasAreaCode()
        {
            return Convert.ToString(AttrVals[2]);
        }
        public string GetShortName()
        {
            return Convert.ToString(AttrVals[0]);
        }
        public string GetLongName()
        {
            return Convert.ToString(AttrVals[1]);
        }
        /// <summary>
        /// Convert.ToInt32 gives 0 for a null slot and throws for text that is not a number.
        /// </summary>
        public int GetGnType()
        {
            return Convert.ToInt32(AttrVals[2]);
        }
        public string GetMeasType()
        {
            return Convert.ToString(AttrVals[7]);
        }

        /// <summary>
        /// Возвращает код родителя без генерации исключения для AI-контракта.
        /// </summary>
        public string GetGnParentSafeForAi()
        {
            return HierLinks != null && HierLinks.Length > 0 ? HierLinks[0].Item2 : null;
        }

        /// <summary>
        /// Возвращает сортировочный номер родителя без генерации исключения.
        /// </summary>
        public long GetGnSortNumberSafeForAi()
        {
            // Without a link the sort number is 0.
            return HierLinks != null && HierLinks.Length > 0 ? HierLinks[0].Item3 : 0;
        }

        /// <summary>
        /// Строит человекочитаемое описание объекта для передачи в AI из уже загруженной модели.
        /// </summary>
        public JObject GetAiObjectDescription()
        {
            // Goes through the Object view, so it carries ValCode and slots 0, 1, 3 and 4 but not
            // the type.
            MShObject obj = Object;
            return new JObject
            {
                ["objCode"] = obj.ObjCode,
                ["objName"] = obj.ObjName,
                ["objFullName"] = obj.ObjFullName,
                ["formulaIdent"] = obj.FormulaIdent,
                ["dicCode"] = obj.DicCode == null ? (JToken)JValue.CreateNull() : new JValue(obj.DicCode)
            };
        }

        /// <summary>
        /// Возвращает технологические свойства конкретного объекта AI, а не общий словарь.
        /// </summary>
        public JObject GetAiObjectProperties()
        {
            // Any exception gives null. Hierarchy and attribute values serialize
            // ObjectAttributeHierarchy, which may be the parent dictionary's own object;
            // worksheets serialize Sheet, which can re-key the Sheets map as it reads.
            try
            {
                // Свойства строятся только из уже загруженного состояния классов, без datareq.
                switch ((MSHGnTypes)GetGnType())
                {
                    case MSHGnTypes.UserHierarchy:
                    case MSHGnTypes.DicAttribute:
                        return ObjectAttributeHierarchy == null ? null : JObject.FromObject(ObjectAttributeHierarchy);

                    case MSHGnTypes.Worksheet:
                    case MSHGnTypes.WorksheetWithDic:
                        return Sheet == null ? null : JObject.FromObject(Sheet);

                    case MSHGnTypes.DBImport:
                    case MSHGnTypes.DBExport:
                    case MSHGnTypes.PythonProgramm:
                    case MSHGnTypes.WebImport:
                    case MSHGnTypes.WebExport:
                    case MSHGnTypes.Copy:
                    case MSHGnTypes.FileImport:
                    case MSHGnTypes.FileExport:
                    case MSHGnTypes.ExcelImport:
                        return TaskAction == null ? null : JObject.FromObject(TaskAction);

                    default:
                        // Весь AttrVals не является ответом AI: там есть служебные и тяжелые поля.
                        return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Возвращает в структурированном формате только поля отчета, которые имеют устойчивый смысл для AI.
        /// Низкоуровневые QDR/SQL/VBA-блоки не сериализуются из-за их размера, служебной сложности и высокого риска распространения ошибок в AI.
        /// Через AI допускается только перенастройка отчета из ограниченного набора структурных полей.
        /// </summary>
        public JObject GetAiReportConfiguration()
        {
            // Only report values are described; others give null.
            if (GetGnType() != Convert.ToInt32(MSHGnTypes.Report))
                return null;

            // configured tells whether slot 10 holds anything; an unconfigured report is described
            // from a new MSHReport so every key is still present.
            bool configured = AttrVals != null && AttrVals.Length > 10 && AttrVals[10] != null;
            MSHReport report = configured ? Report : new MSHReport();

            JObject result = new JObject();
            result["configured"] = configured;
            result["scenarioVersion"] = new JObject
            {
                ["mode"] = GetAiReportScenarioMode(report.ScenVerType),
                ["codes"] = report.VersScenarios == null
                    ? new JArray()
                    : JArray.FromObject(report.VersScenarios)
            };

            JArray measures = new JArray();
            if (report.RepMeasures != null)
            {
                // Each measure is itself an MShDicValue; formulaIdent comes from its slot 6 and
                // name from its slot 1, each null when the slot is missing.
                foreach (MShDicValue measure in report.RepMeasures)
                {
                    if (measure == null)
                        continue;
                    measures.Add(new JObject
                    {
                        ["measureCode"] = measure.ValCode,
                        ["formulaIdent"] = measure.AttrVals != null && measure.AttrVals.Length > 6 && measure.AttrVals[6] != null
                            ? new JValue(Convert.ToString(measure.AttrVals[6]))
                            : JValue.CreateNull(),
                        ["name"] = measure.AttrVals != null && measure.AttrVals.Length > 1 && measure.AttrVals[1] != null
                            ? new JValue(Convert.ToString(measure.AttrVals[1]))
                            : JValue.CreateNull()
                    });
                }
            }
            result["measures"] = measures;
            result["mainMeasureCode"] = string.IsNullOrWhiteSpace(report.MainMeasQDRCode) ? (JToken)JValue.CreateNull() : new JValue(report.MainMeasQDRCode);

            JArray dictionaryFields = new JArray();
            if (report.MeasDicsFields != null)
            {
                // Sorted by dictionary code so the output order does not depend on dictionary
                // enumeration. Each field's attribute index is turned into a readable code through
                // the dictionary loaded in the model; an unloaded dictionary gives null codes
                // while the raw index is kept.
                foreach (KeyValuePair<string, List<MShDicField>> pair in report.MeasDicsFields.OrderBy(item => item.Key))
                {
                    MShDictionary measuredDictionary = GetAiReportDictionary(pair.Key);
                    JArray fields = new JArray();
                    if (pair.Value != null)
                    {
                        foreach (MShDicField field in pair.Value)
                        {
                            if (field == null)
                                continue;
                            string attributeCode = GetAiReportAttributeCode(measuredDictionary, field.AttrInd);
                            fields.Add(new JObject
                            {
                                ["fieldType"] = field.FieldType,
                                ["attributeCode"] = attributeCode == null ? (JToken)JValue.CreateNull() : new JValue(attributeCode),
                                ["attributeIndex"] = field.AttrInd,
                                ["replacementStr"] = field.ReplacementStr == null ? (JToken)JValue.CreateNull() : new JValue(field.ReplacementStr),
                                ["replacementHeader"] = field.ReplacementHdFieldName == null ? (JToken)JValue.CreateNull() : new JValue(field.ReplacementHdFieldName)
                            });
                        }
                    }
                    dictionaryFields.Add(new JObject
                    {
                        ["dictionaryCode"] = pair.Key,
                        ["fields"] = fields
                    });
                }
            }
            result["dictionaryFields"] = dictionaryFields;

            JArray selections = new JArray();
            if (report.ReplSelection != null)
            {
                // Also sorted by dictionary code; a null selection is output as JSON null.
                foreach (KeyValuePair<string, MShSelection> pair in report.ReplSelection.OrderBy(item => item.Key))
                {
                    MShSelection selection = pair.Value;
                    selections.Add(new JObject
                    {
                        ["dictionaryCode"] = pair.Key,
                        ["selection"] = selection == null ? (JToken)JValue.CreateNull() : new JObject
                        {
                            ["DicCode"] = selection.DicCode,
                            ["HierCode"] = selection.HierCode == null ? (JToken)JValue.CreateNull() : new JValue(selection.HierCode),
                            ["Rules"] = selection.Rules == null ? new JArray() : JArray.FromObject(selection.Rules),
                            ["FinSort"] = selection.FinSort
                        }
                    });
                }
            }
            result["selections"] = selections;
            result["sqlManual"] = report.SQL_manual == null ? (JToken)JValue.CreateNull() : new JValue(report.SQL_manual);

            JObject output = new JObject();
            // A report without pivot settings is described as table output; otherwise as pivot or
            // pivot_chart, with the pivot position and the chart position and size.
            if (report.SheetPivot == null)
            {
                output["mode"] = "table";
                output["sheetName"] = report.SheetTable != null && report.SheetTable.SheetName != null ? new JValue(report.SheetTable.SheetName) : JValue.CreateNull();
            }
            else
            {
                output["mode"] = report.SheetPivot.IsChart ? "pivot_chart" : "pivot";
                output["sheetName"] = report.SheetPivot.PivotSheetName == null ? (JToken)JValue.CreateNull() : new JValue(report.SheetPivot.PivotSheetName);
                output["chartSheetName"] = report.SheetPivot.ChartSheetName == null ? (JToken)JValue.CreateNull() : new JValue(report.SheetPivot.ChartSheetName);
                output["row"] = report.SheetPivot.PivotX;
                output["column"] = report.SheetPivot.PivotY;
                output["chartX"] = report.SheetPivot.ChartX;
                output["chartY"] = report.SheetPivot.ChartY;
                output["chartWidth"] = report.SheetPivot.ChartWidth;
                output["chartHeight"] = report.SheetPivot.ChartHeight;
            }
            result["output"] = output;
            return result;
        }

        /// <summary>
        /// Codes 1 to 4 map to names; any other value, 0 included, gives "unknown".
        /// </summary>
        private static string GetAiReportScenarioMode(int scenVerType)
        {
            switch (scenVerType)
            {
                case 1: return "scenarios";
                case 2: return "versions";
                case 3: return "current_version";
                case 4: return "all";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Each link in the chain is checked, so a call before the add-in or model is loaded gives
        /// null instead of throwing.
        /// </summary>
        private static MShDictionary GetAiReportDictionary(string dictionaryCode)
        {
            return Globals.ThisAddIn != null &&
                   Globals.ThisAddIn.RepositoryDev != null &&
                   Globals.ThisAddIn.RepositoryDev.Model != null &&
                   Globals.ThisAddIn.RepositoryDev.Model.Dictionaries != null &&
                   !string.IsNullOrWhiteSpace(dictionaryCode) &&
                   Globals.ThisAddIn.RepositoryDev.Model.Dictionaries.TryGetValue(dictionaryCode, out MShDictionary dictionary)
                ? dictionary
                : null;
        }

        /// <summary>
        /// Out-of-range indexes and null entries give null; otherwise the first non-blank of
        /// FormulaIdent, ObjCode and ObjName, else ObjFullName as it is, possibly null.
        /// </summary>
        private static string GetAiReportAttributeCode(MShDictionary dictionary, int attributeIndex)
        {
            if (dictionary == null || dictionary.AttrList == null || attributeIndex < 0 || attributeIndex >= dictionary.AttrList.Count)
                return null;
            MShObjectAttributeHierarchy attribute = dictionary.AttrList[attributeIndex];
            if (attribute == null)
                return null;
            if (!string.IsNullOrWhiteSpace(attribute.FormulaIdent))
                return attribute.FormulaIdent;
            if (!string.IsNullOrWhiteSpace(attribute.ObjCode))
                return attribute.ObjCode;
            if (!string.IsNullOrWhiteSpace(attribute.ObjName))
                return attribute.ObjName;
            return attribute.ObjFullName;
        }

        /// <summary>
        /// Преобразует сырые AttrVals элемента генерального объекта в именованный JSON без нормализации и пересчетов.
        /// </summary>
        public JObject GetAiGeneralAttributes(MSHGeneralObjects General)
        {
            JObject result = new JObject();
            if (General == null || General.AttrList == null || AttrVals == null)
                return result;

            // Slots 5, 10, 16 and 18 hold JSON payloads (selections, settings, extra tuples, table
            // data) and are left out.
            HashSet<int> excludedAttributeIndexes = new HashSet<int> { 5, 10, 16, 18 };
            // Only indexes present both in the general attribute list and in AttrVals are read;
            // extra entries on either side are ignored.
            int rawAttrCount = Math.Min(General.AttrList.Count, AttrVals.Length);
            for (int i = 0; i < rawAttrCount; i++)
            {
                if (excludedAttributeIndexes.Contains(i))
                    continue;

                MShObjectAttributeHierarchy attrDef = General.AttrList[i];
                // Keys are attribute codes; a definition without code gets "Attr" plus the index,
                // e.g. "Attr7". When two definitions share a code, the later slot's value remains
                // under that key.
                string key = attrDef != null && !string.IsNullOrWhiteSpace(attrDef.ObjCode)
                    ? attrDef.ObjCode
                    : "Attr" + i.ToString();
                object rawValue = AttrVals[i];
                if (rawValue == null)
                {
                    result[key] = JValue.CreateNull();
                }
                else if (rawValue is string rawText && rawText.Length > 2000)
                {
                    // Text longer than 2000 characters is cut to its first 2000; other values go
                    // through JToken.FromObject.
                    result[key] = rawText.Substring(0, 2000);
                }
                else
                {
                    result[key] = JToken.FromObject(rawValue);
                }
            }
            return result;
        }


        /// <summary>
        /// Проекция TaskAction для обмена данными.
        /// </summary>
        private JObject GetAiExternalDataMapping()
        {
            MshTaskAction mapping = TaskAction;
            if (mapping == null)
                return null;

            // The list goes under "measureMappings" when IsMeasMapping is set and under "areas"
            // otherwise; both come from AreaMeasDataMapping. Python program values also get their
            // saved-selection and axis-filter maps.
            JObject result = new JObject
            {
                ["isMeasMapping"] = mapping.IsMeasMapping,
                ["dataField"] = mapping.DataField == null ? (JToken)JValue.CreateNull() : new JValue(mapping.DataField),
                [mapping.IsMeasMapping ? "measureMappings" : "areas"] = MapAiTaskAreas(mapping),
                ["dimensions"] = MapAiTaskDimensions(mapping),
                ["areaSelections"] = MapAiTaskAreaSelections(mapping)
            };
            if (GetGnType() == Convert.ToInt32(MSHGnTypes.PythonProgramm))
            {
                result["pythonSavedSelections"] = MapAiTaskPythonSelections(mapping);
                result["pythonAxisFilters"] = MapAiTaskPythonAxisFilters(mapping);
            }
            return result;
        }

        private static JArray MapAiTaskAreas(MshTaskAction mapping)
        {
            JArray items = new JArray();
            if (mapping.AreaMeasDataMapping == null)
                return items;

            // Each entry is a four-part tuple; in area mode only the area code is output and the
            // other three parts are dropped.
            foreach ((string areaCode, string measCode, string measIdnt, string fieldName) item in mapping.AreaMeasDataMapping)
            {
                items.Add(mapping.IsMeasMapping
                    ? new JObject
                    {
                        ["areaCode"] = item.areaCode,
                        ["measureCode"] = item.measCode,
                        ["measureIdnt"] = item.measIdnt,
                        ["fieldName"] = item.fieldName == null ? (JToken)JValue.CreateNull() : new JValue(item.fieldName)
                    }
                    : new JObject
                    {
                        ["areaCode"] = item.areaCode
                    });
            }
            return items;
        }

        private static JArray MapAiTaskDimensions(MshTaskAction mapping)
        {
            JArray items = new JArray();
            if (mapping.DimsMapping == null)
                return items;

            // Keyed by dictionary code; each value gives the source field, whether the reference
            // key is used, and a prefix.
            foreach (KeyValuePair<string, (string fieldName, bool useRefkey, string prefsRef)> dimension in mapping.DimsMapping)
            {
                items.Add(new JObject
                {
                    ["dictionaryCode"] = dimension.Key,
                    ["fieldName"] = dimension.Value.fieldName == null ? (JToken)JValue.CreateNull() : new JValue(dimension.Value.fieldName),
                    ["useRefKey"] = dimension.Value.useRefkey,
                    ["prefix"] = dimension.Value.prefsRef == null ? (JToken)JValue.CreateNull() : new JValue(dimension.Value.prefsRef)
                });
            }
            return items;
        }

        private static JArray MapAiTaskAreaSelections(MshTaskAction mapping)
        {
            JArray items = new JArray();
            if (mapping.ReplSels == null)
                return items;

            // Keys pair an area code with a dictionary code; each selection goes through
            // GetAiTransientSelection.
            foreach (KeyValuePair<(string areaCode, string dicCode), MShSelection> replacement in mapping.ReplSels)
            {
                items.Add(new JObject
                {
                    ["areaCode"] = replacement.Key.areaCode,
                    ["dictionaryCode"] = replacement.Key.dicCode,
                    ["selection"] = GetAiTransientSelection(replacement.Value)
                });
            }
            return items;
        }

        private static JArray MapAiTaskPythonSelections(MshTaskAction mapping)
        {
            JArray items = new JArray();
            if (mapping.SvdSelForPy == null)
                return items;

            // Per dictionary code, the identifiers of the saved selections passed to the program;
            // a null list becomes an empty array.
            foreach (KeyValuePair<string, List<string>> saved in mapping.SvdSelForPy)
            {
                items.Add(new JObject
                {
                    ["dictionaryCode"] = saved.Key,
                    ["selectionIdentifiers"] = saved.Value == null ? new JArray() : new JArray(saved.Value)
                });
            }
            return items;
        }

        private static JArray MapAiTaskPythonAxisFilters(MshTaskAction mapping)
        {
            JArray items = new JArray();
            if (mapping.IsAxisFltrForPy == null)
                return items;

            // Keys are matched, ignoring case, against the slot 3 identifier of every general
            // value, deleted ones included; on a match the key is replaced by that value's code,
            // otherwise the key is output. Example: key "ar1" and a value with identifier "AR1"
            // and code "17" give areaCode "17".
            foreach (KeyValuePair<string, (bool horizontal, bool vertical)> filter in mapping.IsAxisFltrForPy)
            {
                string areaCode = filter.Key;
                if (Globals.ThisAddIn != null &&
                    Globals.ThisAddIn.RepositoryDev != null &&
                    Globals.ThisAddIn.RepositoryDev.Model != null &&
                    Globals.ThisAddIn.RepositoryDev.Model.General != null)
                {
                    MShDicValue area = Globals.ThisAddIn.RepositoryDev.Model.General.Values.FirstOrDefault(value =>
                        value != null &&
                        value.AttrVals != null &&
                        value.AttrVals.Length > 3 &&
                        string.Equals(Convert.ToString(value.AttrVals[3]), filter.Key, StringComparison.OrdinalIgnoreCase));
                    if (area != null)
                        areaCode = area.ValCode;
                }
                items.Add(new JObject
                {
                    ["areaCode"] = areaCode,
                    ["horizontal"] = filter.Value.horizontal,
                    ["vertical"] = filter.Value.vertical
                });
            }
            return items;
        }

        private JObject GetAiCopyProfile()
        {
            // MeasCopy never returns null, so values with no copy settings give a profile with
            // default flags and empty arrays.
            MshMeasCopy copy = MeasCopy;
            if (copy == null)
                return null;

            JObject result = new JObject
            {
                ["areaCodeSender"] = copy.AreaCodeSender == null ? (JToken)JValue.CreateNull() : new JValue(copy.AreaCodeSender),
                ["areaCodeReceiver"] = copy.AreaCodeReceiver == null ? (JToken)JValue.CreateNull() : new JValue(copy.AreaCodeReceiver),
                ["isAreaSenderObjDataRefresh"] = copy.IsAreaSenderObjDataRefresh,
                ["isAreaReceiverObjDataRefresh"] = copy.IsAreaReceiverObjDataRefresh,
                ["isDataReceiverClear"] = copy.IsDataReceiverClear,
                ["sheetCalculationMode"] = copy.ShtCalcMode,
                ["isOnLineCopy"] = copy.IsOnLineCopy
            };

            JArray measureMappings = new JArray();
            if (copy.MeasSender_MeasReceiver != null)
            {
                foreach ((string senderMeasure, string receiverMeasure) mapping in copy.MeasSender_MeasReceiver)
                {
                    measureMappings.Add(new JObject
                    {
                        ["senderMeasureCode"] = mapping.senderMeasure,
                        ["receiverMeasureCode"] = mapping.receiverMeasure == null ? (JToken)JValue.CreateNull() : new JValue(mapping.receiverMeasure)
                    });
                }
            }
            result["measureMappings"] = measureMappings;

            JArray dimensionMappings = new JArray();
            if (copy.DicSender_DicReciever != null)
            {
                // Each dimension mapping pairs sender and receiver dictionaries with an enabled
                // flag, a transformation code and argument index, and an optional selection for
                // each side.
                foreach ((bool enabled,
                          string senderCode,
                          string receiverCode,
                          string tranCode,
                          int tranArgInd,
                          MShSelection selSender,
                          MShSelection selReceiver) mapping in copy.DicSender_DicReciever)
                {
                    dimensionMappings.Add(new JObject
                    {
                        ["enabled"] = mapping.enabled,
                        ["senderDictionaryCode"] = mapping.senderCode == null ? (JToken)JValue.CreateNull() : new JValue(mapping.senderCode),
                        ["receiverDictionaryCode"] = mapping.receiverCode == null ? (JToken)JValue.CreateNull() : new JValue(mapping.receiverCode),
                        ["transformationCode"] = mapping.tranCode,
                        ["transformationArgumentIndex"] = mapping.tranArgInd,
                        ["senderSelection"] = mapping.selSender == null ? (JToken)JValue.CreateNull() : GetAiTransientSelection(mapping.selSender),
                        ["receiverSelection"] = mapping.selReceiver == null ? (JToken)JValue.CreateNull() : GetAiTransientSelection(mapping.selReceiver)
                    });
                }
            }
            result["dimensionMappings"] = dimensionMappings;
            return result;
        }

        /// <summary>
        /// Null rules are skipped; sortDirection is the text form of SortAD, and filterExpression
        /// is serialized as given.
        /// </summary>
        private static JObject GetAiTransientSelection(MShSelection selection)
        {
            if (selection == null) return null;
            JArray rules = new JArray();
            if (selection.Rules != null)
            {
                foreach (SelectionRule rule in selection.Rules)
                {
                    if (rule == null) continue;
                    rules.Add(new JObject
                    {
                        ["action"] = rule.Action,
                        ["operationType"] = rule.OperationType,
                        ["include"] = rule.IsIcl,
                        ["hierarchyCode"] = rule.HierCode == null ? (JToken)JValue.CreateNull() : new JValue(rule.HierCode),
                        ["argumentIndex"] = rule.ArgInd,
                        ["argumentCode"] = rule.ArgCode == null ? (JToken)JValue.CreateNull() : new JValue(rule.ArgCode),
                        ["quantity"] = rule.QuanElements,
                        ["values"] = rule.Values == null ? new JArray() : new JArray(rule.Values),
                        ["selectionCode"] = rule.SelCode == null ? (JToken)JValue.CreateNull() : new JValue(rule.SelCode),
                        ["sortDirection"] = Convert.ToString(rule.SortAD),
                        ["filterExpression"] = rule.FltrExpression == null
                            ? (JToken)JValue.CreateNull()
                            : JToken.FromObject(rule.FltrExpression)
                    });
                }
            }
            return new JObject
            {
                ["dictionaryCode"] = selection.DicCode,
                ["hierarchyCode"] = selection.HierCode == null ? (JToken)JValue.CreateNull() : new JValue(selection.HierCode),
                ["sort"] = selection.FinSort,
                ["rules"] = rules
            };
        }

        /// <summary>
        /// Строит смысловую проекцию допустимого выбора, фильтра, копирования и параметров отчета из загруженной модели.
        /// Свойства, применимые к нескольким типам, выбираются только по явному типу объекта.
        /// </summary>
        public JObject GetAiRelatedData()
        {
            // Each part is added only for the matching types. When nothing is added, null is
            // returned instead of an empty object; when an exception stops the build, the keys
            // already added are kept.
            JObject related = new JObject();
            try
            {
                MSHGnTypes objType = (MSHGnTypes)GetGnType();

                if (objType == MSHGnTypes.Copy && MeasCopy != null)
                    related["copyProfile"] = GetAiCopyProfile();

                if (objType == MSHGnTypes.DBImport ||
                    objType == MSHGnTypes.DBExport ||
                    objType == MSHGnTypes.PythonProgramm ||
                    objType == MSHGnTypes.WebImport ||
                    objType == MSHGnTypes.WebExport ||
                    objType == MSHGnTypes.FileImport ||
                    objType == MSHGnTypes.FileExport ||
                    objType == MSHGnTypes.ExcelImport)
                    related["externalDataMapping"] = GetAiExternalDataMapping();

                if (objType == MSHGnTypes.Report)
                {
                    JObject reportConfiguration = GetAiReportConfiguration();
                    if (reportConfiguration != null)
                        related["reportConfiguration"] = reportConfiguration;
                }

                // Slot 5 is read as a selection only for workbook-with-dictionary,
                // worksheet-with-dictionary and action-group values, since for other types that
                // slot holds task settings, saved selections or a table area.
                if (objType == MSHGnTypes.WorkbookWithDic ||
                    objType == MSHGnTypes.WorksheetWithDic ||
                    objType == MSHGnTypes.ActionGroup)
                {
                    MShSelection globalSelection = GnSelection;
                    if (globalSelection != null)
                    {
                        related["selection"] = new JObject
                        {
                            ["dictionaryCode"] = globalSelection.DicCode,
                            ["hierarchyCode"] = globalSelection.HierCode,
                            ["rules"] = globalSelection.Rules == null ? (JToken)new JArray() : JArray.FromObject(globalSelection.Rules),
                            ["sort"] = globalSelection.FinSort
                        };
                    }
                }

                if (objType == MSHGnTypes.Area || objType == MSHGnTypes.TableData)
                {
                    MShAreaBriefInfo aiArea = AreaBriefInfo;
                    if (aiArea != null)
                        related["areaBriefInfo"] = JObject.FromObject(aiArea);

                    // Reading the area has its own catch, so a failure there keeps the brief info
                    // already added.
                    try
                    {
                        (MShArea fullArea, string nextAreaCode) = Area;
                        if (fullArea != null)
                        {
                            related["area"] = JObject.FromObject(fullArea);

                            // Дополнительные направления строятся только из уже загруженных связей области.
                            string measuresCode = null;
                            try
                            {
                                // The configured measures code is left out of the dictionary
                                // codes; if the setting cannot be read, no code is excluded.
                                // Duplicates are dropped ignoring case: "D1", "d1" and the
                                // measures code give ["D1"].
                                measuresCode = ElveBex.Properties.Settings.Default.MeasuresCode;
                            }
                            catch { }
                            related["areaExplicitDictionaryCodes"] = new JArray(
                                (fullArea.Dictionaries ?? new List<MShDicValue>())
                                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.ValCode))
                                    .Select(item => item.ValCode)
                                    .Where(code => string.IsNullOrWhiteSpace(measuresCode) || !string.Equals(code, measuresCode, StringComparison.OrdinalIgnoreCase))
                                    .Distinct(StringComparer.OrdinalIgnoreCase));
                        }

                        // nextAreaCode is written even when no area was found, as null.
                        related["nextAreaCode"] = nextAreaCode == null
                            ? (JToken)JValue.CreateNull()
                            : new JValue(nextAreaCode);
                    }
                    catch { }
                }
            }
            catch { }

            return related.HasValues ? related : null;
        }

        /// <summary>
        /// Проверка наличия идентификатора
        /// </summary>
        public bool IsDVWithSameIndentificatorExists(MShFullModel FModel)
        {
            // Compares the identifier of every other value in the general list, ordinal and
            // case-sensitive, deleted values included; since a missing identifier reads as an
            // empty string, two values without identifiers count as duplicates.
            return FModel.Model.General.Values.FindIndex(v => !ReferenceEquals(this, v) && v.GetGnIdnt().Equals(GetGnIdnt())) >= 0;
        }

        /// <summary>
        /// Замена кодов справочных показателей
        /// </summary>
        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
        {
            // GnMp maps old general codes to new ones and MeasMp old measure codes to new ones;
            // the result tells whether anything on this value changed.
            string code;
            bool changed = false;
            switch ((MSHGnTypes)GetGnType())
            {
                case MSHGnTypes.UserDictionary:
                case MSHGnTypes.UserDictionaryAlias:
                    // For dictionaries the model entry moves from the code it was loaded under to
                    // the current code; this step does not use GnMp or set changed, and
                    // LoadedValCode must be set for the Equals call.
                    var dictionaries = Globals.ThisAddIn.RepositoryDev.Model.Dictionaries;
                    if (!LoadedValCode.Equals(ValCode))
                    {
                        var dic = dictionaries[LoadedValCode];
                        dictionaries.Remove(LoadedValCode);
                        dictionaries[ValCode] = dic;
                    }
                    break;

                case MSHGnTypes.Area:
                case MSHGnTypes.TableData:
                    // The brief info in slot 10 names the area's dictionaries by code.
                    var abi = AreaBriefInfo;
                    // Rewritten only when one of the brief info's dictionary codes is in GnMp;
                    // assigning back serializes to slot 10 and marks table 2.
                    if (abi != null && abi.GetDimsList().Any(GnMp.ContainsKey))
                    {
                        abi.ChangeCodes(GnMp);
                        AreaBriefInfo = abi;
                        changed = true;
                    }
                    break;

                case MSHGnTypes.Worksheet:
                case MSHGnTypes.WorksheetWithDic:
                    // Sheet returns the repository's own sheet when one is loaded, so RunList
                    // entries are replaced in place; slot 10 is then rewritten in the
                    // SheetProperties layout.
                    var sht = Sheet;
                    if (sht.RunList != null)
                    {
                        for (int i = 0; i < sht.RunList.Count; i++)
                        {
                            if (GnMp.TryGetValue(sht.RunList[i], out code))
                            {
                                sht.RunList[i] = code;
                                changed = true;
                            }
                        }
                    }
                    if (changed)
                    {
                        AttrVals[10] = JsonConvert.SerializeObject((sht.IsProtect, sht.IsComColumnHeads, sht.RunList, sht.RebuildSheet, sht.TabCollor));
                        SetEditionState(2);
                    }
                    break;

                case MSHGnTypes.DBImport:
                case MSHGnTypes.DBExport:
                case MSHGnTypes.PythonProgramm:
                case MSHGnTypes.WebImport:
                case MSHGnTypes.WebExport:
                case MSHGnTypes.Copy:
                case MSHGnTypes.FileImport:
                case MSHGnTypes.FileExport:
                case MSHGnTypes.ExcelImport:
                    var mse = TaskAction;
                    if (mse != null)
                    {
                        // The task settings rename their own codes; writing back rewrites slot 5
                        // and marks table 2, and changed is set whether or not any code matched.
                        mse.ChangeCodes(GnMp, MeasMp);                        
                        TaskAction = mse;
                        changed = true;
                    }
                    break;
            }
            // Slot 4 holds a referenced dictionary code for any type. Example: GnMp {"D1": "D2"}
            // with slot 4 "D1" stores "D2", marks table 2 and returns true.
            if (AttrVals[4] != null && GnMp.TryGetValue(Convert.ToString(AttrVals[4]), out code))
            {
                AttrVals[4] = code;
                SetEditionState(2);
                changed = true;
            }
            // The parent link is renamed only when its flag is set and a parent exists; this marks
            // table 3.
            if (HierLinks[0].Item1 && HierLinks[0].Item2 != null && GnMp.TryGetValue(HierLinks[0].Item2, out code))
            {
                HierLinks[0].Item2 = code;
                SetEditionState(3);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Простой конструктор
        /// </summary>
        public MShDicValue() { }
        /// <summary>
        /// Конструктор с выделением памяти под обязательные и необязательные параметры
        /// </summary>
        public MShDicValue(MShFullModel FModel)
        {
            // Both arrays are sized to the number of attributes in the general list; slots start
            // as null and links as (false, null, 0).
            AttrVals = new object[FModel.Model.General.AttrList.Count];
            HierLinks = new (bool, string, long)[FModel.Model.General.AttrList.Count];
        }
        /// <summary>
        /// Код значения элемента
        /// </summary>
        public string ValCode { get; set; }
        /// <summary>
        /// Наименование элемента
        /// </summary>
        public string ValName { get; set; }
        /// <summary>
        /// Код, сокращение и полное наименование элемента
        /// </summary>
        public object[] AttrVals { get; set; }
        /// <summary>
        /// Связи элемента: Корректность-Код связанного элемента-Сортировочный номер
        /// </summary>
        public (bool HierLink, string Parent, long Sort)[] HierLinks { get; set; }
        /// <summary>
        /// Вывод имени
        /// </summary>
        public override string ToString() { return ValName; }

        /// <summary>
        /// Метод получения поля справочника
        /// </summary>
        public object GetDicField(MShDicField DField, MShDictionary AttrDic)
        {
            // FieldType selects how the value is read; EXPRESSION and unknown types give null.
            object FieldValue = null;
            switch (DField.FieldType)
            {
                case "CODE":
                    FieldValue = ValCode;
                    break;
                case "CODE_DATE":
                    try
                    {
                        // ValCode is read as an integer OA day number; a non-integer code or an
                        // out-of-range number gives null.
                        FieldValue = DateTime.FromOADate((double)Convert.ToInt32(ValCode));
                    }
                    catch { }
                    break;
                case "ATTRIBUTE":
                case "ATTRIBUTE_G":
                case "DATE_ATTRIBUTE_D":
                case "DATE_ATTRIBUTE_M":
                    // A negative index or a null slot gives null, otherwise the slot's text.
                    FieldValue = DField.AttrInd < 0 ? null : AttrVals[DField.AttrInd] == null ? null : Convert.ToString(AttrVals[DField.AttrInd]);
                    break;
                case "CODE_ATTRIBUTE":
                    // Code and slot text joined by one space, e.g. "A1 North"; a null slot gives
                    // "A1 " because Convert.ToString returns an empty string.
                    FieldValue = DField.AttrInd < 0 ? ValCode : ValCode + " " + Convert.ToString(AttrVals[DField.AttrInd]);
                    break;
                case "DIC_ATTRIBUTE":
                    if (DField.AttrInd >= 0)
                    {
                        int i;
                        // The slot holds a code of a value in AttrDic; that value's short name
                        // (slot 0) is returned. Without AttrDic or a match, the raw slot text is
                        // used.
                        if (AttrDic != null && (i = AttrDic.Values.FindIndex(v => v.ValCode.Equals(Convert.ToString(AttrVals[DField.AttrInd])))) >= 0)
                            FieldValue = Convert.ToString(AttrDic.Values[i].AttrVals[0]);
                        else
                            FieldValue = Convert.ToString(AttrVals[DField.AttrInd]);
                    }
                    else
                        FieldValue = ValCode;
                    break;
                case "EXPRESSION":
                    break;
            }
            return FieldValue;
        }

        /// <summary>
        /// Метод установки состояния объекта
        /// </summary>
        public void SetEditionState(int TableNum)
        {
            // New and Deleted values keep their state, so a New value stays New through any number
            // of edits.
            if (State == DicValueState.New) return;
            if (State == DicValueState.Deleted) return;
            // The part above 10 (0 for Normal) goes to DefaultFunctions.SetBinDigit with the table
            // number, and 10 is added back. Example: a Normal value passes 0, a value at 12 passes
            // 2.
            State = 10 + DefaultFunctions.SetBinDigit(State == DicValueState.Normal ? 0 : State - 10, TableNum);
        }

        /// <summary>
        /// Получение JSON строки
        /// </summary>
        public string GetJson()
        {
            // Json.NET writes public properties and fields not marked JsonIgnore: codes, name,
            // AttrVals, HierLinks, State, LastValCode, LoadedValCode and IsTablesConfigured; the
            // private table-data capture fields are not written.
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Восстанавливает поля текущего объекта из ранее сохраненного JSON.
        /// Метод используется при отмене конкретных точечных правок модели: исходный объект
        /// должен сохранить свою ссылку в словаре, поэтому восстановление выполняется не заменой объекта.
        /// </summary>
        public bool TryCopyFromJson(string Json, out string ErrorMessage)
        {
            ErrorMessage = null;

            // Blank input returns false with a message and leaves this object unchanged.
            if (String.IsNullOrWhiteSpace(Json))
            {
                ErrorMessage = "Не переданы сохраненные данные объекта для восстановления.";
                return false;
            }

            try
            {
                var copiedObject = JsonConvert.DeserializeObject<MShDicValue>(Json);
                if (copiedObject == null)
                {
                    ErrorMessage = "Сохраненные данные объекта имеют неверный формат.";
                    return false;
                }

                // Copying from the deserialized object into this one keeps the same instance, so
                // references held elsewhere still point at it; the table-data capture and
                // LastLoadedTime are not touched.
                copiedObject.Copy(this);

                return true;
            }
            catch (Exception e)
            {
                ErrorMessage = "Не удалось восстановить объект из сохраненных данных: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Восстановление полей текущего объекта из ранее сохраненного JSON.
        /// </summary>
        public void CopyFromJson(string Json)
        {
            string ignoredErrorMessage;
            // The error text is dropped; a failed restore leaves the object as it was.
            TryCopyFromJson(Json, out ignoredErrorMessage);
        }

        /// <summary>
        /// Конструктор копирования
        /// </summary>
        public void Copy(MShDicValue Dest)
        {
            Dest.ValCode  = ValCode;
            Dest.ValName  = ValName;
            // A new array holding the same element references, so objects in slots other than
            // strings and numbers are shared; HierLinks tuples are values, so the links are
            // copied.
            Dest.AttrVals = AttrVals == null ? null : AttrVals.Select(av => av).ToArray();
            Dest.HierLinks = HierLinks == null ? null : HierLinks.Select(hl => (hl.Item1, hl.Item2, hl.Item3)).ToArray();
            Dest.State = State;
            Dest.LastValCode = LastValCode;
            Dest.LoadedValCode = LoadedValCode;
            Dest.IsTablesConfigured = IsTablesConfigured;
        }

        /// <summary>
        /// AttrMp and HierMp list (source index, destination index) pairs; slots not named stay
        /// null and links stay (false, null, 0). Example: AttrMp [(0,0),(3,1)] with NAttrDest 2
        /// gives [source slot 0, source slot 3]. Any index outside its array throws.
        /// </summary>
        public void Copy(MShDicValue Dest, List<(int, int)> AttrMp, List<(int, int)> HierMp, int NAttrDest, int NHierDest)
        {
            Dest.ValCode = ValCode;
            Dest.ValName = ValName;
            Dest.AttrVals = new object[NAttrDest];
            Dest.HierLinks = new (bool, string, long)[NHierDest];
            for (int i = 0; i < AttrMp.Count; i++)
                Dest.AttrVals[AttrMp[i].Item2] = AttrVals[AttrMp[i].Item1];
            for (int i = 0; i < HierMp.Count; i++)
                Dest.HierLinks[HierMp[i].Item2] = HierLinks[HierMp[i].Item1];
            Dest.State = State;
            Dest.LastValCode = LastValCode;
            Dest.LoadedValCode = LoadedValCode;
            Dest.IsTablesConfigured = IsTablesConfigured;
        }

        /// <summary>
        /// Клонирование объекта
        /// </summary>
        public MShDicValue Clone()
        {
            // Arrays come from Copy alone; State is copied too, so a clone of a deleted value is
            // also deleted.
            var DV = new MShDicValue();
            Copy(DV);
            return DV;
        }

        public MShDicValue Clone(List<(int, int)> AttrMp, List<(int, int)> HierMp, int NAttrDest, int NHierDest)
        {
            // Same as the plain Clone but through the index maps, so the clone can take a
            // different slot layout.
            var DV = new MShDicValue();
            Copy(DV, AttrMp, HierMp, NAttrDest, NHierDest);
            return DV;
        }
    }
}
