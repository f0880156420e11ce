/*
 * Keeps one worksheet area's state: per-measure formula lists keyed by measure identifier, the X
 * and Y axes of dictionary selections, and the runtime links to the model, workbook and sheet.
 * Formula operations find an entry by list position first, fall back to its SessionUniqueKey, and
 * call SyncAreaToGeneral(false) after they change a list. Dictionary lookups check the X axis,
 * then the Y axis, then the sheet's general record, then its parent workbook's record.
 * AreaRefreshTemplate limits the axis selections and builds ExecData, which AreaRedraw_WorkPlace
 * needs before it can draw anything into the Excel sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.DraroTro
{
    public partial class MShArea : MShObject
    {
        /// <summary>
        /// Returns the live formula list for a measure, or null when MeasIdnt is null. An unknown
        /// identifier gets a new entry with an empty list, a default MShMeasDataFormat and
        /// iExtHeader 0, so even a read adds a key. Any formula whose SessionUniqueKey is negative
        /// gets a temporary key, so that later calls can address it by key.
        /// </summary>
        public List<ElveBex.MSHData.MShMeasFormula> GetMeasureFormulas(String MeasIdnt)
        {
            List<ElveBex.MSHData.MShMeasFormula> Formulas = null;
            if (MeasIdnt != null)
            {
                if (!MeasFrmlsDtFrmts.TryGetValue(MeasIdnt, out (List<ElveBex.MSHData.MShMeasFormula> MeasFormulas, MShMeasDataFormat MeasDataFormat, int iExtHeader) value))
                    MeasFrmlsDtFrmts[MeasIdnt] = (Formulas = new List<ElveBex.MSHData.MShMeasFormula>(), new MShMeasDataFormat(), 0);
                else
                    Formulas = value.MeasFormulas;
            }
            // The Formulas != null guard makes the loop skip the null-identifier case.
            for (Int32 i = 0; Formulas != null && i < Formulas.Count; i++)
                if (Formulas[i].SessionUniqueKey < 0)
                    Formulas[i].SessionUniqueKey = Globals.ThisAddIn.GetTemporySequenceOther();

            return Formulas;
        }

        /// <summary>
        /// Resolution rule, shared by the other formula methods: iList wins when it is in range and
        /// either no key is given (negative) or the key matches. Otherwise a non-negative key is
        /// searched for. Example: iList 2 and key 15, where item 2 has key 9, so FindIndex looks
        /// for 15. Unlike GetMeasureFormulas, this method never creates an entry and returns null
        /// for an unknown measure.
        /// </summary>
        public ElveBex.MSHData.MShMeasFormula GetMeasFormula(String MeasIdnt, Int32 iList, Int64 SessionUniqueKey = -1)
        {
            ElveBex.MSHData.MShMeasFormula MeasFormula = null;
            if (MeasIdnt != null && MeasFrmlsDtFrmts.TryGetValue(MeasIdnt, out var value))
            {
                Int32 index = -1;
                if (iList >= 0 && iList < value.MeasFormulas.Count && (SessionUniqueKey < 0 || value.MeasFormulas[iList].SessionUniqueKey == SessionUniqueKey))
                    index = iList;
                else if (SessionUniqueKey >= 0)
                    index = value.MeasFormulas.FindIndex(mf => mf.SessionUniqueKey == SessionUniqueKey);

                if (index >= 0)
                {
                    MeasFormula = value.MeasFormulas[index];
                    if (MeasFormula.SessionUniqueKey < 0)
                        MeasFormula.SessionUniqueKey = Globals.ThisAddIn.GetTemporySequenceOther();
                }
            }
            return MeasFormula;
        }

        /// <summary>
        /// Returns (index, key, formula) for the formula that was written. There are three cases:
        /// with no entry, a one-item list is created and the index is 0; a matching formula is
        /// overwritten in place; with no match, a new formula is appended and the index is Count-1.
        /// A null MeasIdnt returns (-1, -1, null) and changes nothing.
        /// </summary>
        public (Int32 iList, Int64 SessionUniqueKey, ElveBex.MSHData.MShMeasFormula MeasFormula) SetMeasureFormula
            (String MeasIdnt, Int32 iList, String Formula, Int64 SessionUniqueKey = -1, String Comments = null, Int32 iExtHeader = -1)
        {
            ElveBex.MSHData.MShMeasFormula MeasFormula = null;
            if (MeasIdnt != null)
            {
                // The measure code is needed only when a new MShMeasFormula is built, but it is
                // looked up in every case.
                String MeasCode = FModel.Model.GetMeasCodeByIdnt(MeasIdnt);
                if (!MeasFrmlsDtFrmts.TryGetValue(MeasIdnt, out var value))
                {
                    MeasFormula = new ElveBex.MSHData.MShMeasFormula(MeasCode) { Formula = Formula, Comments = Comments, iExtHeader = iExtHeader, SessionUniqueKey = Globals.ThisAddIn.GetTemporySequenceOther() };
                    MeasFrmlsDtFrmts[MeasIdnt] = (new List<ElveBex.MSHData.MShMeasFormula>() { MeasFormula }, new MShMeasDataFormat(), 0);
                    SyncAreaToGeneral(false);
                    return (0, MeasFormula.SessionUniqueKey, MeasFormula);
                }
                else
                {
                    Int32 index = -1;
                    if (iList >= 0 && iList < value.MeasFormulas.Count && (SessionUniqueKey < 0 || value.MeasFormulas[iList].SessionUniqueKey == SessionUniqueKey))
                        index = iList;
                    else if (SessionUniqueKey >= 0)
                        index = value.MeasFormulas.FindIndex(mf => mf.SessionUniqueKey == SessionUniqueKey);

                    if (index >= 0)
                    {
                        MeasFormula = value.MeasFormulas[index];
                        // Formula, iExtHeader and Comments are all replaced, so a call that omits
                        // Comments sets it to null on an existing formula.
                        MeasFormula.Formula = Formula;
                        MeasFormula.iExtHeader = iExtHeader;
                        MeasFormula.Comments = Comments;
                        if (MeasFormula.SessionUniqueKey < 0)
                            MeasFormula.SessionUniqueKey = Globals.ThisAddIn.GetTemporySequenceOther();
                        SyncAreaToGeneral(false);
                        return (index, MeasFormula.SessionUniqueKey, MeasFormula);
                    }
                    else
                    {
                        MeasFormula = new ElveBex.MSHData.MShMeasFormula(MeasCode) { Formula = Formula, Comments = Comments, iExtHeader = iExtHeader, SessionUniqueKey = Globals.ThisAddIn.GetTemporySequenceOther() };
                        value.MeasFormulas.Add(MeasFormula);
                        SyncAreaToGeneral(false);
                        return (value.MeasFormulas.Count - 1, MeasFormula.SessionUniqueKey, MeasFormula);
                    }
                }
            }
            return (-1, -1L, null);
        }

        /// <summary>
        /// Uses the same index-then-key rule as GetMeasFormula. An unknown measure or an unmatched
        /// formula leaves everything unchanged and skips the sync.
        /// </summary>
        public void DeleteMeasureFormula(String MeasIdnt, Int32 iList, Int64 SessionUniqueKey = -1)
        {
            if (MeasIdnt != null && MeasFrmlsDtFrmts.TryGetValue(MeasIdnt, out var value))
            {
                Int32 index = -1;
                if (iList >= 0 && iList < value.MeasFormulas.Count && (SessionUniqueKey < 0 || value.MeasFormulas[iList].SessionUniqueKey == SessionUniqueKey))
                    index = iList;
                else if (SessionUniqueKey >= 0)
                    index = value.MeasFormulas.FindIndex(mf => mf.SessionUniqueKey == SessionUniqueKey);

                if (index >= 0)
                {
                    value.MeasFormulas.RemoveAt(index);
                    SyncAreaToGeneral(false);
                }
            }
        }

        /// <summary>
        /// The formula is removed before it is reinserted, so iNewList is read against the
        /// shortened list. Moving down, it lands after the item now at iNewList. Example:
        /// [A,B,C,D], moving B (1) to 2 gives [A,C,D], and since 3 is not below Count 3 it is
        /// appended: [A,C,D,B]. Moving D (3) to 1 gives Insert(1): [A,D,B,C].
        /// </summary>
        public void MoveMeasFormula(String MeasIdnt, Int32 iList, Int64 SessionUniqueKey, Int32 iNewList)
        {
            ElveBex.MSHData.MShMeasFormula MeasFormula;
            if (MeasIdnt != null && MeasFrmlsDtFrmts.TryGetValue(MeasIdnt, out var value))
            {
                Int32 index = -1;
                if (iList >= 0 && iList < value.MeasFormulas.Count && (SessionUniqueKey < 0 || value.MeasFormulas[iList].SessionUniqueKey == SessionUniqueKey))
                    index = iList;
                else if (SessionUniqueKey >= 0)
                    index = value.MeasFormulas.FindIndex(mf => mf.SessionUniqueKey == SessionUniqueKey);

                if (index >= 0)
                {
                    MeasFormula = value.MeasFormulas[index];
                    value.MeasFormulas.RemoveAt(index);

                    // A negative or out-of-range target appends the formula at the end.
                    if (iNewList < 0 || iNewList >= value.MeasFormulas.Count)
                        value.MeasFormulas.Add(MeasFormula);
                    else
                    {
                        if (index > iNewList)
                            value.MeasFormulas.Insert(iNewList, MeasFormula);
                        else if (iNewList + 1 < value.MeasFormulas.Count)
                            value.MeasFormulas.Insert(iNewList + 1, MeasFormula);
                        else
                            value.MeasFormulas.Add(MeasFormula);
                    }
                    SyncAreaToGeneral(false);
                }
            }
        }

        /// <summary>
        /// Replaces the dictionary selections and aggregate flags of one formula. An unknown
        /// measure gets a new entry with a formula that has selections but no formula text. If the
        /// entry exists but no formula matches, nothing changes, yet the area is still synced.
        /// </summary>
        public void SetMeasureFormulaDicSelections(String MeasIdnt, Int32 iList, List<MShSelection> Selections,
            Dictionary<string, bool> IsAggregate, Int64 SessionUniqueKey = -1)
        {
            if (MeasIdnt != null )
            {
                ElveBex.MSHData.MShMeasFormula MeasFormula;
                if (!MeasFrmlsDtFrmts.TryGetValue(MeasIdnt, out var value))
                {
                    String MeasCode = FModel.Model.GetMeasCodeByIdnt(MeasIdnt);
                    MeasFormula = new ElveBex.MSHData.MShMeasFormula(MeasCode) { Selections = Selections, IsAggregate = IsAggregate, SessionUniqueKey = Globals.ThisAddIn.GetTemporySequenceOther() };
                    MeasFrmlsDtFrmts[MeasIdnt] = (new List<ElveBex.MSHData.MShMeasFormula>() { MeasFormula }, new MShMeasDataFormat(), 0);
                }
                else
                {
                    Int32 index = -1;
                    if (iList >= 0 && iList < value.MeasFormulas.Count && (SessionUniqueKey < 0 || value.MeasFormulas[iList].SessionUniqueKey == SessionUniqueKey))
                        index = iList;
                    else if (SessionUniqueKey >= 0)
                        index = value.MeasFormulas.FindIndex(mf => mf.SessionUniqueKey == SessionUniqueKey);
                    if (index >= 0)
                    {
                        MeasFormula = value.MeasFormulas[index];
                        MeasFormula.Selections = Selections;
                        MeasFormula.IsAggregate = IsAggregate;
                    }
                }
                SyncAreaToGeneral(false);
            }
        }

        /// <summary>
        /// Excluded from both binary and Json serialization, so it is empty again after the area is
        /// loaded.
        /// </summary>
        [NonSerialized]
        [Newtonsoft.Json.JsonIgnore]
        private List<MShSelection> AreaDictionariesCash_Prop = null;
        /// <summary>
        /// Builds one eight-column row per area dictionary: code, identifier, name, quantity, the
        /// count of values visible under the formula, hierarchy name, "A" if the formula aggregates
        /// that dictionary, and up to three value names. The visible count stays empty when the
        /// formula has no selection on the dictionary.
        /// </summary>
        public List<string[]> GetAreaDictionariesDataForPanel(MShFullModel FModel, ElveBex.MSHData.MShMeasFormula MeasFormula)
        {
            MShDictionary Dic;
            List<string[]> Data = new List<string[]>();
            List<MShSelection> AreaDictionaries = AreaDictionariesCash;
            for (Int32 i = 0; i < AreaDictionaries.Count; i++)
            {
                Dic = FModel.Model.Dictionaries[AreaDictionaries[i].DicCode];
                String[] BaseData = AreaDictionaries[i].GetSelectionData(FModel, "DictionaryCode", "DictionaryIdentificator",
                    "DictionaryName", "Quantity", "HierarchyName");
                Int32 iMF;
                // iMF is assigned inside the condition; with no formula selection for this
                // dictionary, the else branch lists the area's own values.
                if (MeasFormula != null && MeasFormula.Selections != null && (iMF = MeasFormula.Selections.FindIndex(fs => fs.DicCode.Equals(AreaDictionaries[i].DicCode))) >= 0)
                {
                    var dfs = MeasFormula.Selections[iMF];
                    // The formula's selection is limited first so that its Status reflects the
                    // model before it is intersected with the area's Status. Intersect compares
                    // whole status tuples.
                    dfs.limit(FModel, true, null);
                    var VSel = dfs.Status.Intersect(AreaDictionaries[i].Status).ToList();
                    // Example: area Status with 5 values, of which the formula keeps 2, gives a
                    // count of "2", and "..." is appended because the area Status count, 5,
                    // exceeds 3.
                    Data.Add(new string[] { BaseData[0], BaseData[1], BaseData[2], BaseData[3], VSel.Count.ToString(), BaseData[4],
                            MeasFormula.IsDictionaryAggregate(AreaDictionaries[i].DicCode) ? "A" : "",
                            String.Join(", ", VSel.Select(s => Dic.Values[s.Item1].ValName).Take(3)) + (AreaDictionaries[i].Status.Count > 3 ? "..." : null)});
                }
                else
                    Data.Add(new string[] { BaseData[0], BaseData[1], BaseData[2], BaseData[3], "", BaseData[4],
                            MeasFormula != null && MeasFormula.IsDictionaryAggregate(AreaDictionaries[i].DicCode) ? "A" : "",
                            String.Join(", ", AreaDictionaries[i].Status.Select(s => Dic.Values[s.Item1].ValName).Take(3)) + (AreaDictionaries[i].Status.Count > 3 ? "..." : null)});
            }
            return Data;
        }

        /// <summary>
        /// Maps the area's current selection Status to the model dictionary's values. IsRefresh
        /// re-limits the selection first. Returns null for a null code or a dictionary that is not
        /// in the area.
        /// </summary>
        public List<MShDicValue> GetDictionaryValue(String DicCode, Boolean IsRefresh = false)
        {
            Int32 iSlct;
            if (DicCode != null && (iSlct = AreaDictionariesCash.FindIndex(d => DicCode.Equals(d.DicCode))) >= 0)
            {
                var Dic = FModel.Model.Dictionaries[DicCode];
                MShSelection Selection = AreaDictionariesCash[iSlct];
                if (IsRefresh)
                    Selection.limit(FModel, true, null);
                return Selection.Status.Select(st => Dic.Values[st.Item1]).ToList();
            }
            else
                return null;
        }

        /// <summary>
        /// True when the formula has no selection on the dictionary, so nothing is filtered out.
        /// Otherwise true only if ValCode matches a status entry's value code (Item2). MeasFormula
        /// is dereferenced unchecked and must not be null.
        /// </summary>
        public Boolean IsVisibleFilterFormula(String DicCode, String ValCode, ElveBex.MSHData.MShMeasFormula MeasFormula)
        {
            Int32 i;
            if (DicCode != null && MeasFormula.Selections != null && (i = MeasFormula.Selections.FindIndex(s => DicCode.Equals(s.DicCode))) >= 0)
                return MeasFormula.Selections[i].Status.FindIndex(st => st.Item2.Equals(ValCode)) >= 0;
            else
                return true;
        }

        /// <summary>
        /// Counts the selected values of a dictionary in lookup order: X axis, Y axis, then the
        /// sheet's general record, then its parent workbook's record. Each selection found is
        /// limited before it is counted. IsCont stops the search at the first match, and 0 is
        /// returned when nothing matches.
        /// </summary>
        public Int32 GetDicSelectionQuantity(string DicCode)
        {
            Int32 quantity = 0;
            Boolean IsCont = true;

            if (DicCode != null)
            {
                for (Int32 i = 0; IsCont && i < AxisX.Dics.Count; i++)
                    if (DicCode.Equals(AxisX.Dics[i].Selection.DicCode))
                    {
                        AxisX.Dics[i].Selection.limit(FModel, true, null);
                        quantity = AxisX.Dics[i].Selection.Status.Count;
                        IsCont = false;
                    }
                for (Int32 i = 0; IsCont && i < AxisY.Dics.Count; i++)
                    if (DicCode.Equals(AxisY.Dics[i].Selection.DicCode))
                    {
                        AxisY.Dics[i].Selection.limit(FModel, true, null);
                        quantity = AxisY.Dics[i].Selection.Status.Count;
                        IsCont = false;
                    }

                if (IsCont)
                {
                    MShSelection Slct;
                    MShDicValue General = FModel.Model.GetGnByCode(ShtCode);

                    // The sheet's own selection counts only when the sheet general is of type
                    // WorksheetWithDic and its dictionary code equals DicCode.
                    if (General.GetGnType() == Convert.ToInt32(MSHGnTypes.WorksheetWithDic) && DicCode.Equals(General.GetGnDicCode())
                        && (Slct = FModel.Model.GetGnSelection(General)) != null)
                    {
                        Slct.limit(FModel, true, null);
                        quantity = Slct.Status.Count;
                    }
                    else
                    {
                        // The parent workbook's code is the second item of the sheet's first
                        // hierarchy link, as in GetWorkBookCode, and that record must be of type
                        // WorkbookWithDic.
                        MShDicValue ParentGen = FModel.Model.GetGnByCode(General.HierLinks[0].Item2);
                        if (ParentGen.GetGnType() == Convert.ToInt32(MSHGnTypes.WorkbookWithDic) && DicCode.Equals(ParentGen.GetGnDicCode())
                            && (Slct = FModel.Model.GetGnSelection(ParentGen)) != null)
                        {
                            Slct.limit(FModel, true, null);
                            quantity = Slct.Status.Count;
                        }
                    }
                }
            }
            return quantity;
        }

        /// <summary>
        /// Code of the sheet's general record, which every lookup of the sheet and its workbook
        /// starts from.
        /// </summary>
        public String ShtCode { get; set; } = null;

        public MShAxis AxisX { get; set; } = new MShAxis();
        public MShAxis AxisY { get; set; } = new MShAxis();

        /// <summary>
        /// Keyed by measure identifier. Each value holds that measure's ordered formula list, its
        /// data format and an extra-header index, and entries created here start with a default
        /// format and 0.
        /// </summary>
        public Dictionary<string, (List<ElveBex.MSHData.MShMeasFormula> MeasFormulas, MShMeasDataFormat MeasDataFormat, Int32 iExtHeader)> MeasFrmlsDtFrmts { get; set; } = new Dictionary<string, (List<ElveBex.MSHData.MShMeasFormula>, MShMeasDataFormat, Int32)>();

        public MShAreaParameters ArParameters { get; set; } = new MShAreaParameters();

        public List<MShAxisFormatRule> AxisFormatRules { get; set; } = null;

        public MShAreaExecData ExecData { get; set; } = null;

        /// <summary>
        /// The runtime fields below are not serialized and must be set again, through the
        /// constructor or AreaSetWrkBkShtIdnt, once an area is loaded.
        /// </summary>
        [NonSerialized]
        public MShFullModel FModel = null;
        [NonSerialized]
        public string WrkBkIdnt = null;
        [NonSerialized]
        public (string DicCode, string DicIdnt) WrkBkDic = (null, null);
        [NonSerialized]
        public string ShtIdnt = null;
        [NonSerialized]
        public (string DicCode, string DicIdnt) ShtDic = (null, null);

        /// <summary>
        /// True when FModel is one of the two repository models, as set in AreaSetWrkBkShtIdnt.
        /// </summary>
        [NonSerialized]
        private bool IsRepModel = false;

        [NonSerialized]
        public Dictionary<(String Idnt, string WorkBook, string Sheet), MShArea> RefAreas = new Dictionary<(string, string, string), MShArea>();

        /// <summary>
        /// Leaves FModel, ShtCode and the identifiers at their defaults.
        /// </summary>
        public MShArea() : base() { }
        /// <summary>
        /// Sets the model and sheet code before AreaSetWrkBkShtIdnt runs, because that method needs
        /// both.
        /// </summary>
        public MShArea(MShFullModel FModel, String ShtCode, (String DicCode, String DicIdnt) WrkBkDic, (String DicCode, String DicIdnt) ShtDic) : base()
        {
            this.FModel = FModel;
            this.ShtCode = ShtCode;
            AreaSetWrkBkShtIdnt(WrkBkDic, ShtDic);
        }

        public String GetWorkBookCode()
        {
            // Returns null when FModel is null; a sheet code that is not found in the model is not
            // guarded.
            return FModel?.Model.GetGnByCode(ShtCode).HierLinks[0].Item2;
        }

        /// <summary>
        /// Sets FormulaIdent from ObjCode in every case, to null without a model. The sheet and
        /// workbook identifiers, the dictionary pairs and IsRepModel are set only when both FModel
        /// and ShtCode are present.
        /// </summary>
        public void AreaSetWrkBkShtIdnt((String DicCode, String DicIdnt) WrkBkDic, (String DicCode, String DicIdnt) ShtDic)
        {
            FormulaIdent = FModel?.Model.GetGnIdntByCode(ObjCode);
            if (FModel != null && ShtCode != null)
            {
                Int32 iSht = FModel.Model.GetGnIdByCode(ShtCode);

                ShtIdnt = FModel.Model.GetGnIdntByCode(ShtCode);
                // The workbook is found through the sheet record's first hierarchy link.
                String WrkBkCode = (String)FModel.Model.General.Values[iSht].HierLinks[0].Item2;
                WrkBkIdnt = FModel.Model.GetGnIdntByCode(WrkBkCode);

                this.WrkBkDic = WrkBkDic;
                this.ShtDic = ShtDic;

                IsRepModel = (FModel == Globals.ThisAddIn.RepositoryDev) || (FModel == Globals.ThisAddIn.RepositoryAdmin);
            }
        }
        /// <summary>
        /// Inserts at the destination before removing the source. When both are on one axis and the
        /// destination is at or before the source, the source has shifted up by one. Example:
        /// [a,b,c] moving index 2 to 0 gives [c,a,b,c], so index 3 is removed, leaving [c,a,b]. A
        /// negative destination appends.
        /// </summary>
        public void ArDicLocationMove(bool Src_IsX, Int32 Src_Ind, bool Dest_IsX, Int32 Dest_Ind_1)
        {
            List<DicSelFrm> iAr, jAr;
            DicSelFrm val;

            iAr = Src_IsX ? AxisX.Dics : AxisY.Dics;
            jAr = Dest_IsX ? AxisX.Dics : AxisY.Dics;

            val = iAr[Src_Ind];

            if (iAr != null && jAr != null)
            {
                if (Dest_Ind_1 >= 0)
                    jAr.Insert(Dest_Ind_1, val);
                else
                    jAr.Add(val);
                iAr.RemoveAt(iAr == jAr && Dest_Ind_1 >= 0 && Dest_Ind_1 <= Src_Ind ? Src_Ind + 1 : Src_Ind);

                // Every dictionary on each touched axis is flagged for refresh, because its
                // position may have changed.
                for (Int32 i = 0; i < iAr.Count; i++)
                    iAr[i].IsRefresh = true;
                if (!iAr.Equals(jAr))
                    for (Int32 j = 0; j < jAr.Count; j++)
                        jAr[j].IsRefresh = true;
            }

            // Measure indexes are recomputed on both axes, since the measure dictionary may have
            // changed axis or position.
            AxisX.MeasIndSet();
            AxisY.MeasIndSet();
        }
        public List<MShSelection> GetIncomeSelections()
        {
            // Union drops duplicate selections, and the measures dictionary, whose code comes from
            // settings, is left out.
            return AxisX.Dics.Select(d => d.Selection).Union(AxisY.Dics.Select(d => d.Selection)).Where(w => !w.DicCode.Equals(ElveBex.Properties.Settings.Default.MeasuresCode)).ToList();
        }
        public List<MShDictionary> GetIncomeDims()
        {
            return GetIncomeSelections().Select(d => FModel.Model.Dictionaries[d.DicCode]).ToList();
        }
        public List<MShDictionary> GetDics(Boolean IsX)
        {
            List<MShDictionary> Dics;
            MShAxis Axis = IsX ? AxisX : AxisY;

            // An axis with no dictionaries yields an empty list, not null.
            if (Axis.Dics.Count() > 0)
                Dics = Axis.Dics.Select(d => FModel.Model.Dictionaries[d.Selection.DicCode]).ToList();
            else
                Dics = new List<MShDictionary>();
            return Dics;
        }
        /// <summary>
        /// Always holds the X then Y axis selections. Unless IsOnlyXY is set, the sheet's and then
        /// the parent workbook's selection are appended when AttrVals[4] is non-negative, read as
        /// Json from AttrVals[5].
        /// </summary>
        public List<MShSelection> GetAllDics(Boolean IsOnlyXY)
        {
            MShModel Model = FModel.Model;
            List<MShSelection> Dics = new List<MShSelection>();
            MShSelection Sel;

            foreach (DicSelFrm dic in AxisX.Dics)
                Dics.Add(dic.Selection);
            foreach (DicSelFrm dic in AxisY.Dics)
                Dics.Add(dic.Selection);
            if (!IsOnlyXY)
            {
                Int32 i = Model.GetGnIdByCode(ShtCode);
                if (Model.General.Values[i].AttrVals[4] != null && Convert.ToInt32(Model.General.Values[i].AttrVals[4]) >= 0)
                {
                    try
                    {
                        Sel = Newtonsoft.Json.JsonConvert.DeserializeObject<MShSelection>((String)Model.General.Values[i].AttrVals[5]);
                    }
                    catch
                    {
                        // A selection that cannot be deserialized is still added as a null entry,
                        // so callers must handle nulls in the result.
                        Sel = null;
                    }
                    Dics.Add(Sel);
                }

                Int32 j = Model.GetParentGnId(i);
                if (j >= 0 && Model.General.Values[j].AttrVals[4] != null && Convert.ToInt32(Model.General.Values[j].AttrVals[4]) >= 0)
                {
                    try
                    {
                        Sel = Newtonsoft.Json.JsonConvert.DeserializeObject<MShSelection>((String)Model.General.Values[j].AttrVals[5]);
                    }
                    catch
                    {
                        Sel = null;
                    }
                    Dics.Add(Sel);
                }
            }
            return Dics;
        }
        /// <summary>
        /// Returns -1 when the sheet code is not found in the model.
        /// </summary>
        public Int32 GetWrkBkId()
        {           
            Int32 iWrkBk = -1;
            Int32 i = FModel.Model.GetGnIdByCode(ShtCode);
            if (i >= 0)
                iWrkBk = FModel.Model.GetParentGnId(i);
            return iWrkBk;
        }

        public String GetWrkBkIdnt()
        {
            String WrkBkIdnt = null;
            Int32 iWrkBk = GetWrkBkId();
            if (iWrkBk >= 0)
                WrkBkIdnt = (String)FModel.Model.General.Values[iWrkBk].AttrVals[3];
            return WrkBkIdnt;
        }
        /// <summary>
        /// Same lookup order as GetDicSelectionQuantity, but the sheet and workbook selections are
        /// matched on dictionary code only, with no check of the record type. Returns null when
        /// nothing matches.
        /// </summary>
        public MShSelection GetAreaSelection(String DicCode)
        {
            MShSelection Sl = null;

            foreach (DicSelFrm d in AxisX.Dics)
                if (d.Selection.DicCode.Equals(DicCode))
                {
                    Sl = d.Selection;
                    break;
                }
            if (Sl == null)
                foreach (DicSelFrm d in AxisY.Dics)
                    if (d.Selection.DicCode.Equals(DicCode))
                    {
                        Sl = d.Selection;
                        break;
                    }
            if (Sl == null)
            {
                Int32 i = FModel.Model.GetGnIdByCode(ShtCode);
                MShSelection Gnsl = FModel.Model.GetGnDicSelection(i);
                if (Gnsl.DicCode.Equals(DicCode))
                    Sl = Gnsl;
                else
                {
                    Int32 j = FModel.Model.GetParentGnId(i);
                    MShSelection Pgnsl = FModel.Model.GetGnDicSelection(j);
                    if (Pgnsl.DicCode.Equals(DicCode))
                        Sl = Pgnsl;
                }
            }
            return Sl;
        }
        /// <summary>
        /// Limits every axis selection so their statuses are current, then rebuilds ExecData, which
        /// AreaRedraw_WorkPlace requires.
        /// </summary>
        public void AreaRefreshTemplate(Int32 XPrev, Boolean IsHideY, MShError Err)
        {
            foreach (DicSelFrm Dc in AxisX.Dics)
                Dc.Selection.limit(FModel, true, null);
            foreach (DicSelFrm Dc in AxisY.Dics)
                Dc.Selection.limit(FModel, true, null);

            ExecData = new MShAreaExecData(this, XPrev, IsHideY);
        }

        /// <summary>
        /// Returns 0 when it finishes, or 7044 with the cancellation message when the progress bar
        /// reports cancelling. Cancellation is checked between stages, so an interrupted run leaves
        /// a partly drawn sheet. Without ExecData or a resolvable range it does nothing and returns
        /// 0.
        /// </summary>
        public Int32 AreaRedraw_WorkPlace(Excel.Worksheet ExlSht, MSHProgressBar ProgsBar, Boolean IsArea, Object OldAreaTableData, out String ErrMessage)
        {
            const Int32 CanceledCode = 7044;
            const String CanceledMessage = "Задание прервано";

            Int32 Result = 0;
            ErrMessage = null;
            Excel.Range FullRng;
            // When IsArea is false, OldAreaTableData is passed on to relocation as it is, without
            // the cast.
            MShArea OldArea = IsArea ? (MShArea)OldAreaTableData : null;

            Boolean IsCanceled() => ProgsBar != null && ProgsBar.IsCanceling();

            if (ExecData != null && ExecData.Rng != null && ExecData.Rng.FullRange(ExlSht) != null)
            {
                // Relocation runs only with previous data, and for an area only if that area had
                // ExecData. It runs in two passes, with the flag true and then false, and the
                // second runs only if the first returned 0.
                if (OldAreaTableData != null && (!IsArea || OldArea.ExecData != null))
                {
                    Result = AreaRedraw_ReLocation(ExlSht, ProgsBar, true, IsArea, OldAreaTableData, out ErrMessage);
                    if (IsCanceled()) { ErrMessage = CanceledMessage; return CanceledCode; }

                    if (Result == 0)
                        Result = AreaRedraw_ReLocation(ExlSht, ProgsBar, false, IsArea, OldAreaTableData, out ErrMessage);
                    if (IsCanceled()) { ErrMessage = CanceledMessage; return CanceledCode; }

                    // If relocation fails, the old area is cleared from the sheet and drawing
                    // continues from scratch with Result reset.
                    if (Result != 0)
                    {
                        ExecData.Rng.ClearOldArea(ExlSht, OldArea);
                        Result = 0;
                    }
                }

                FullRng = ExecData.Rng.FullRange(ExlSht);
                if (Result == 0)
                {
                    // Each clearing step ignores its own failure so that the remaining steps still
                    // run.
                    try { FullRng.UnMerge(); } catch { }
                    try { FullRng.ClearFormats(); } catch { }
                    try { FullRng.Validation.Delete(); } catch { }
                    FullRng.Cells.FormulaHidden = false;
                    if (IsCanceled()) { ErrMessage = CanceledMessage; return CanceledCode; }
                }

                if (Result == 0)
                {
                    if (ArParameters.IsAreaLabel)
                        AreaRedraw_LabelArea(ExlSht);
                    if (IsCanceled()) { ErrMessage = CanceledMessage; return CanceledCode; }

                    AreaRedraw_SetHeaderBase(ExlSht, true);
                    if (IsCanceled()) { ErrMessage = CanceledMessage; return CanceledCode; }

                    AreaRedraw_SetHeaderBase(ExlSht, false);
                    AreaRedraw_SetHeaderFieldName(FModel, ExlSht, true);
                    AreaRedraw_SetHeaderFieldName(FModel, ExlSht, false);
                    if (IsCanceled()) { ErrMessage = CanceledMessage; return CanceledCode; }

                    // A hairline automatic-colour border is drawn over the whole range after the
                    // headers and before the extra headers and data.
                    FullRng.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
                    FullRng.Borders.ColorIndex = Excel.XlColorIndex.xlColorIndexAutomatic;
                    FullRng.Borders.Weight = Excel.XlBorderWeight.xlHairline;
                    if (IsCanceled()) { ErrMessage = CanceledMessage; return CanceledCode; }

                    AreaRedraw_SetExtHeader(ExlSht, true);
                    if (IsCanceled()) { ErrMessage = CanceledMessage; return CanceledCode; }

                    AreaRedraw_SetExtHeader(ExlSht, false);
                    if (IsCanceled()) { ErrMessage = CanceledMessage; return CanceledCode; }

                    AreaRedraw_Data(ExlSht);
                    if (IsCanceled()) { ErrMessage = CanceledMessage; return CanceledCode; }

                    AreaRedraw_MeasFormat(ExlSht);
                    if (IsCanceled()) { ErrMessage = CanceledMessage; return CanceledCode; }

                    // Formatting by rules is the last stage, after the measure formats have been
                    // applied.
                    AreaRedraw_RuleFormating(ExlSht);
                }
            }
            return Result;
        }
    }
}
