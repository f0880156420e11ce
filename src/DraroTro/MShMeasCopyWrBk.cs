/*
 * Copies measure values from an area on sheets of one workbook into an area on sheets of another,
 * which may be the same workbook, mapping each sender data cell to receiver row and column keys.
 * MShMeasCopyWrBk_Init runs first, with the sender workbook made active. It resolves the sender
 * and receiver sheet names and maps the 12 dictionary positions of the two areas (0–4 X axis, 5–9
 * Y axis, 10 sheet value, 11 workbook value). For each matching sender sheet it stores a grid of
 * receiver key arrays in ListTo and a value snapshot in ListSndAreaData. MShMeasCopyWrBk_RunCopy
 * then activates the receiver workbook and reads each receiver area's formulas once into a
 * dictionary shared across calls. It passes that array to CopySndDataToArea, which writes sender
 * values at the looked-up row and column.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ElveBex.Properties;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Settings, key grids and value snapshots for one workbook's part of a copy; the Excel sheet
    /// and area references are NonSerialized, so after deserialization only the grids, snapshots
    /// and settings remain.
    /// </summary>
    [Serializable]
    public class MShMeasCopyWrBk
    {
        /// <summary>
        /// Only ValCode is read: Init looks it up in the position 11 sender dictionary to get the
        /// workbook-level value used when position 11 is redirected.
        /// </summary>
        public (string DicCode, string ValCode) WrkBkDicVal { get; set; } = (null, null);
        public string AreaCodeSender { get; set; } = null;
        public string AreaCodeReceiver { get; set; } = null;
        public string WrkBkName { get; set; } = null;
        /// <summary>
        /// Position 0–11 of the group dictionary among the sender area's dictionaries, or -1 when
        /// there is no group selection or no sender dictionary matches its code; it selects the
        /// sender cell's group value in Init.
        /// </summary>
        public int SndForGroupDicId { get; set; } = -1;
        /// <summary>
        /// Position 0–11 of the group dictionary among the receiver key positions, or -1. RunCopy
        /// treats 11 as a workbook-level and 10 as a sheet-level group filter, and
        /// CopySndDataToArea uses it to filter keys by GroupForDV.
        /// </summary>
        public int RecForGroupDicId { get; set; } = -1;
        /// <summary>
        /// One entry per accepted sender sheet, index-aligned with ListTo, ListSndSht and
        /// ListSndArea; an entry is null when reading is deferred to RunCopy or the Value2 read
        /// failed.
        /// </summary>
        public List<object[,]> ListSndAreaData { get; set; } = new List<object[,]>();
        /// <summary>
        /// One grid per sender sheet, indexed [x, y] like the sender data cells. Data holds the
        /// receiver keys of 12 codes each, Nvi their count, and DicDVCForGroup the cell's sender
        /// group value; a cell the sender filters reject is (null, 0, null).
        /// </summary>
        public List<(List<string[]> Data, int Nvi, string DicDVCForGroup)[,]> ListTo { get; set; } 
                                                                = new List<(List<string[]> Data, int Nvi, string DicDVCForGroup)[,]>();
        /// <summary>
        /// Filled by Init; RunCopy does nothing while it is null.
        /// </summary>
        public List<string> RecShtNames { get; set; } = null;
        /// <summary>
        /// Built by Init only when IsDataReceiverClear is set, and handed to MShArea.AreaDataClear
        /// the first time each receiver area is read.
        /// </summary>
        public List<MShSelection> ListSelsForDataClear { get; set; } = null;
        public bool IsAreaSenderObjDataRefresh { get; set; } = false;
        public bool IsAreaReceiverObjDataRefresh { get; set; } = false;
        public bool IsDataReceiverClear { get; set; } = false;
        /// <summary>
        /// Read as follows: 2 and 3 switch Excel to manual calculation before writing. 3 also
        /// recalculates each sender sheet's used range and rereads its values at copy time. 1
        /// switches calculation back to automatic after each receiver sheet and at the end.
        /// </summary>
        public int ShtCalcMode { get; set; } = 0;
        public bool IsOnLineCopy { get; set; } = true;

        /// <summary>
        /// Set from whichever of Init or RunCopy runs first on this instance and then kept, so both
        /// phases resolve dictionaries and selections against the same model.
        /// </summary>
        [NonSerialized]
        private MShFullModel FModel = null;

        /// <summary>
        /// Sender sheets and areas kept only for rereading values during RunCopy; they are null
        /// after deserialization, and RunCopy checks for that before using them.
        /// </summary>
        [NonSerialized]
        private List<Worksheet> ListSndSht = null;
        [NonSerialized]
        private List<MShArea> ListSndArea = null;

        public MShMeasCopyWrBk() { }
        /// <summary>
        /// Copies the copy-level settings; the lists, sheet names and group positions stay at their
        /// defaults until MShMeasCopyWrBk_Init runs.
        /// </summary>
        public MShMeasCopyWrBk(MshMeasCopy MeasCopy, string WrkBkName, (string DicCode, string ValCode) WrkBkDicVal)
        {
            this.WrkBkName = WrkBkName;
            this.WrkBkDicVal = WrkBkDicVal;

            this.AreaCodeSender = MeasCopy.AreaCodeSender;
            this.AreaCodeReceiver = MeasCopy.AreaCodeReceiver;
            this.IsAreaSenderObjDataRefresh = MeasCopy.IsAreaSenderObjDataRefresh;
            this.IsAreaReceiverObjDataRefresh = MeasCopy.IsAreaReceiverObjDataRefresh;
            this.IsDataReceiverClear = MeasCopy.IsDataReceiverClear;
            this.ShtCalcMode = MeasCopy.ShtCalcMode;
            this.IsOnLineCopy = MeasCopy.IsOnLineCopy;
        }
        /// <summary>
        /// Returns 0, or 9026 with ErrMessage when a mapped dictionary is not found in its area;
        /// when the sender workbook cannot be made active it returns 0 without building any lists.
        /// Results are appended to ListSndAreaData and ListTo, so calling it twice on one instance
        /// adds a second set of entries.
        /// </summary>
        public int MShMeasCopyWrBk_Init(MshMeasCopy MsCopy, MShWrkBook SndWrkBk, MShSelection GroupDicSel, out string ErrMessage)
        {
            int ret = 0;
            ErrMessage = null;
            MShActiveWorkBook ActWrkBk = Globals.ThisAddIn.ActiveWrkBook;
            MShActiveSheet ActiveSheet = Globals.ThisAddIn.ActiveSheet;
            // When the add-in's tracked workbook is already Excel's active workbook, the ||
            // short-circuits and SetActiveWorkBook is not called.
            if (ActWrkBk.GetExclWorkBook() == Globals.ThisAddIn.Application.ActiveWorkbook || ActWrkBk.SetActiveWorkBook(SndWrkBk.Model.Vers, SndWrkBk.FileName))
            {
                if (this.FModel == null) this.FModel = SndWrkBk;
                List<string> SndShtNames = null;
                MShSelection SndPreSel = null;
                MShSelection RecPreSel = null;
                // The sender sheet candidates come from three sources. One is the copy's own sheet
                // selection. Another is the additional sender selection (Item6) of the first
                // mapping whose sender dictionary (Item2) has this code. The last is the group
                // selection when it is over the same dictionary. Missing entries are passed as
                // null.
                if (MsCopy.CopySndRec.SndShtDicCode != null)
                {
                    int SndDsrInd = MsCopy.DicSender_DicReciever.FindIndex(dsr => dsr.Item2.Equals(MsCopy.CopySndRec.SndShtDicCode) && dsr.Item6 != null);
                    if (SndDsrInd >= 0) SndPreSel = MsCopy.DicSender_DicReciever[SndDsrInd].Item6;
                    SndShtNames = MsCopy.GetListWSNames(this.FModel, MsCopy.CopySndRec.SndShtIdnt, 
                                                    new List<MShSelection> { MsCopy.CopySndRec.SndShtSel,
                                                                             SndPreSel,
                                                                             GroupDicSel != null && GroupDicSel.DicCode.Equals(MsCopy.CopySndRec.SndShtDicCode) ? GroupDicSel : null }, 
                                                    null);
                }
                else SndShtNames = MsCopy.GetListWSNames(this.FModel, MsCopy.CopySndRec.SndShtIdnt, null, null);
                if (MsCopy.CopySndRec.RecShtDicCode != null)
                {
                    // Same lookup for the receiver side, matching the receiver dictionary (Item3)
                    // and taking its additional receiver selection (Item7).
                    int RecDsrInd = MsCopy.DicSender_DicReciever.FindIndex(dsr => dsr.Item3.Equals(MsCopy.CopySndRec.RecShtDicCode) && dsr.Item7 != null);
                    if (RecDsrInd >= 0) RecPreSel = MsCopy.DicSender_DicReciever[RecDsrInd].Item7;
                    RecShtNames = MsCopy.GetListWSNames(this.FModel, MsCopy.CopySndRec.RecShtIdnt,
                                                    new List<MShSelection> { MsCopy.CopySndRec.RecShtSel,
                                                                             RecPreSel,
                                                                             GroupDicSel != null && GroupDicSel.DicCode.Equals(MsCopy.CopySndRec.RecShtDicCode) ? 
                                                                                                                                    GroupDicSel : null }, 
                                                    null);
                }
                else RecShtNames = MsCopy.GetListWSNames(this.FModel, MsCopy.CopySndRec.RecShtIdnt, null, null);
                (bool Ind, int FactInd) RecMeasId = this.FModel.Model.GetMeasInd(MsCopy.CopySndRec.RecAreaId);
                (bool Ind, int FactInd) SndMeasId = this.FModel.Model.GetMeasInd(MsCopy.CopySndRec.SndAreaId);

                // Turns the measure index into a key position: when Ind is false the measure sits
                // on the Y axis, so 5 is added. For example, FactInd 1 gives position 1 when Ind
                // is true and position 6 when it is false.
                int RecMeasPos = RecMeasId.Ind ? RecMeasId.FactInd : RecMeasId.FactInd + 5;
                int SndMeasPos = SndMeasId.Ind ? SndMeasId.FactInd : SndMeasId.FactInd + 5;

                // All following arrays are indexed by key position 0–11. IsRecUsed and IsSndUsed
                // carry each mapping's IsUsed flag for its receiver and sender position.
                bool[] IsRecUsed = new bool[12] { false, false, false, false, false, false, false, false, false, false, false, false };
                bool[] IsSndUsed = new bool[12] { false, false, false, false, false, false, false, false, false, false, false, false };
                // Redirect method per sender position: 0 passes the sender code, 1 an attribute
                // value, 3 a hierarchy link, 4 and 5 replace the value with several codes; -1
                // means no mapping.
                int[] RedirectMethod = new int[]{ -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
                // Zero-based attribute or hierarchy index for methods 1–5, or -1 when MethodParam
                // is outside the checked range.
                int[] SndRedirectMethodInd = new int[] { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
                // Indexed by sender position, holding the receiver position that the mapped value
                // is written to.
                int[] RecRedirectMethodInd = new int[] { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
                // Per sender position, the accepted sender value codes, or null for no filter. A
                // position passes a header value only if its code is a key here, and TryGetValue
                // stores the dictionary value into Params.
                List<Dictionary<string, string>> SndAddDSel = new List<Dictionary<string, string>>() 
                                                        { null, null, null, null, null, null, null, null, null, null, null, null };
                // Per receiver position, the (index, code) list from the mapping's receiver
                // selection; it fills receiver positions that no sender value feeds.
                List<List<(int, string)>> RecAddDSel = new List<List<(int, string)>>() 
                                    { null, null, null, null, null, null, null, null, null, null, null, null };
                // Per sender position, caches the expansion lists of methods 4 and 5 keyed by
                // (sender value, sheet name), so headers repeated on a sheet compute them once.
                Dictionary<(string, string), List<(int, string)>>[] SndToARec = new Dictionary<(string, string), List<(int, string)>>[]
                                                        { null, null, null, null, null, null, null, null, null, null, null, null};

                MShDictionary[] SndDics = new MShDictionary[12];
                (int Ind, string Value) SndDicValue;

                // The measure position maps each sender measure code to its receiver measure code,
                // so the filter at the measure position both drops unmapped measures and yields
                // the receiver code; a repeated sender code keeps the last pair.
                SndAddDSel[SndMeasPos] = new Dictionary<string, string>();
                foreach ((string MeasSCode, string MeasRCode) in MsCopy.MeasSender_MeasReceiver)
                    SndAddDSel[SndMeasPos][MeasSCode] = MeasRCode;
                foreach ((bool IsUsed, string SndDic, string RecDic, string RedirectMethod, int MethodParam, 
                            MShSelection SndAdditionalSel, MShSelection RecAdditionalSel) dsri in MsCopy.DicSender_DicReciever)
                {
                    int RecDicInd, SndDicInd;
                    MShDictionary Dic;
                    if (dsri.RecDic != null)
                    {
                        // GetDicId12 gives the dictionary's position 0–11 in the area; a negative
                        // result stops the loop with 9026, and the ret check below then skips
                        // building any grid.
                        RecDicInd = this.FModel.Model.GetDicId12(MsCopy.CopySndRec.RecAreaId, dsri.RecDic);
                        if (RecDicInd < 0)
                        {
                            ret = 9026;
                            ErrMessage = "Ошибка в описании измерений области '" + this.FModel.Model.General.Values[MsCopy.CopySndRec.RecAreaId].AttrVals[1]?.ToString() + "'";
                            break;
                        }
                        Dic = this.FModel.Model.Dictionaries[dsri.RecDic];
                        IsRecUsed[RecDicInd] = dsri.IsUsed;
                        // limit resolves the selection against the model before Status is taken as
                        // the list of (index, code) pairs.
                        if (dsri.RecAdditionalSel != null)
                        {
                            var ofd22 = dsri.RecAdditionalSel;
                            ofd22.limit(this.FModel, true);
                            RecAddDSel[RecDicInd] = ofd22.Status;
                        }
                        // Records where the group dictionary sits among the receiver positions.
                        if (GroupDicSel != null && GroupDicSel.DicCode.Equals(dsri.RecDic)) RecForGroupDicId = RecDicInd;
                    }
                    else
                    {
                        RecDicInd = -1;
                        Dic = null;
                    }
                    if (dsri.SndDic != null)
                    {
                        SndDicInd = this.FModel.Model.GetDicId12(MsCopy.CopySndRec.SndAreaId, dsri.SndDic);
                        if (SndDicInd < 0)
                        {
                            ret = 9026;
                            ErrMessage = "Ошибка в описании измерений области'" + this.FModel.Model.General.Values[MsCopy.CopySndRec.SndAreaId].AttrVals[1]?.ToString() + "'";
                            break;
                        }

                        SndDics[SndDicInd] = this.FModel.Model.Dictionaries[dsri.SndDic];
                        IsSndUsed[SndDicInd] = dsri.IsUsed;
                        // The method is stored as text; Convert.ToInt32 turns it into the number,
                        // and a null method gives -1.
                        RedirectMethod[SndDicInd] = dsri.RedirectMethod != null ? Convert.ToInt32(dsri.RedirectMethod) : -1;
                        // MethodParam is one-based. It is checked against the sender attribute
                        // count for method 1, the receiver dictionary's attribute count for 2, and
                        // the sender hierarchy count for 3–5. For example, MethodParam 2 with
                        // three attributes gives index 1, while 0 or 4 gives -1.
                        if ((RedirectMethod[SndDicInd] == 1 && dsri.MethodParam > 0 && dsri.MethodParam <= SndDics[SndDicInd].AttrList.Count())
                            || (RedirectMethod[SndDicInd] == 2 && dsri.MethodParam > 0 && dsri.MethodParam <= Dic.AttrList.Count())
                            || (RedirectMethod[SndDicInd] == 3 && dsri.MethodParam > 0 && dsri.MethodParam <= SndDics[SndDicInd].HierList.Count())
                            || (RedirectMethod[SndDicInd] == 4 && dsri.MethodParam > 0 && dsri.MethodParam <= SndDics[SndDicInd].HierList.Count())
                            || (RedirectMethod[SndDicInd] == 5 && dsri.MethodParam > 0 && dsri.MethodParam <= SndDics[SndDicInd].HierList.Count()))
                            SndRedirectMethodInd[SndDicInd] = dsri.MethodParam - 1;
                        else SndRedirectMethodInd[SndDicInd] = -1;

                        RecRedirectMethodInd[SndDicInd] = RecDicInd;

                        // Each value of the sender selection becomes a key with a null value, so
                        // the filter accepts it and the position's Params entry is set to null.
                        if (dsri.SndAdditionalSel != null)
                        {
                            var ofd22 = dsri.SndAdditionalSel;
                            ofd22.limit(this.FModel, true);
                            SndAddDSel[SndDicInd] = new Dictionary<string, string>();
                            foreach ((int Ind, string ValCode) jjt in ofd22.Status) SndAddDSel[SndDicInd][jjt.ValCode] = null;
                        }
                        if (GroupDicSel != null && GroupDicSel.DicCode.Equals(dsri.SndDic)) SndForGroupDicId = SndDicInd;
                    }
                    else SndDicInd = -1;
                }
                (int Ind, string Value) WrkBkDicValue = WrkBkDicVal.ValCode != null && SndDics[11] != null
                                                ? (SndDics[11].Values.FindIndex(v => v.ValCode.Equals(this.WrkBkDicVal.ValCode)), this.WrkBkDicVal.ValCode)
                                                : (-1, null);
                // The grids are built only when every mapped dictionary was found.
                if (ret == 0)
                {
                    (int Ind, string Value) SndShVal;
                    List<string[]> RecDataPos;
                    // Filled through the filters' TryGetValue outputs; only Params[SndMeasPos] is
                    // read afterwards, holding the receiver measure code of the current cell.
                    string[] Params = new string[12];
                    this.ListSndSht = new List<Worksheet>();
                    this.ListSndArea = new List<MShArea>();
                    // A sheet is used only if its name is a sender sheet name and MSHInitSheet
                    // succeeds. Its initialized sheet must also hold an area with the sender code.
                    // ActiveSheet.Sheet is read only after MSHInitSheet(Sht), so these conditions
                    // must keep their order.
                    foreach (Worksheet Sht in ActWrkBk.GetExclWorkBook().Worksheets)
                    {
                        string SndShtName;
                        int SndAreaInd;
                        if (SndShtNames.Contains(SndShtName = Sht.Name) && ActiveSheet.MSHInitSheet(Sht) 
                            && (SndAreaInd = ActiveSheet.Sheet.Areas.FindIndex(a => a.ObjCode.Equals(MsCopy.AreaCodeSender))) >= 0)
                        {
                            // Sheet-level value for position 10: the sheet's ShtDicDVCode and its
                            // index in the position 10 dictionary, or (-1, null).
                            SndShVal = (ActiveSheet.Sheet.ShtDicDVCode != null && SndDics[10] != null)
                                ? (SndDics[10].Values.FindIndex(v => v.ValCode.Equals(ActiveSheet.Sheet.ShtDicDVCode)),
                                            ActiveSheet.Sheet.ShtDicDVCode)
                                : (-1, null);
                            MShArea SndArea = ActiveSheet.Sheet.Areas[SndAreaInd];
                            MShDataTable SndAreaDataTable = SndArea.ExecData.ArData;
                            // An axis without dictionaries is one row or column of data, with no header entry
                            // (as MShArea.SetMeasureData counts it).
                            int SndNX = SndAreaDataTable.NDicX > 0 ? SndAreaDataTable.NElemX : 1, SndNY = SndAreaDataTable.NDicY > 0 ? SndAreaDataTable.NElemY : 1;
                            // The range is kept for reading the values after the grid is built.
                            Range SndAreaDataRng = SndArea.ExecData.Rng.DataRange(Sht);
                            (List<string[]> Data, int Nvi, string DicDVCForGroup)[,] TO = new(List<string[]> Data, int Nvi, string DicDVCForGroup)[SndNX, SndNY];
                            // XHead holds, for each of the five X dictionaries, the index of this
                            // element's value in that dictionary's Selection.Status, or -1 when
                            // unused.
                            for (int x = 0; x < SndNX; x++)
                            {
                                (int, int, int, int, int) XHead = SndAreaDataTable.NDicX > 0 ? SndAreaDataTable.Data_XHead[x] : (-1, -1, -1, -1, -1);
                                // An X element passes when each of its dictionaries is unused,
                                // unfiltered, or has its value in the filter. A rejected element
                                // marks its whole column of the grid empty.
                                if ((XHead.Item1 < 0 || SndAddDSel[0] == null || SndAddDSel[0].TryGetValue(SndArea.AxisX.Dics[0].Selection.Status[XHead.Item1].ValCode, out Params[0])) &&
                                    (XHead.Item2 < 0 || SndAddDSel[1] == null || SndAddDSel[1].TryGetValue(SndArea.AxisX.Dics[1].Selection.Status[XHead.Item2].ValCode, out Params[1])) &&
                                    (XHead.Item3 < 0 || SndAddDSel[2] == null || SndAddDSel[2].TryGetValue(SndArea.AxisX.Dics[2].Selection.Status[XHead.Item3].ValCode, out Params[2])) &&
                                    (XHead.Item4 < 0 || SndAddDSel[3] == null || SndAddDSel[3].TryGetValue(SndArea.AxisX.Dics[3].Selection.Status[XHead.Item4].ValCode, out Params[3])) &&
                                    (XHead.Item5 < 0 || SndAddDSel[4] == null || SndAddDSel[4].TryGetValue(SndArea.AxisX.Dics[4].Selection.Status[XHead.Item5].ValCode, out Params[4])))
                                {
                                    for (int y = 0; y < SndNY; y++)
                                    {
                                        (int, int, int, int, int) YHead = SndAreaDataTable.NDicY > 0 ? SndAreaDataTable.Data_YHead[y] : (-1, -1, -1, -1, -1);
                                        // Same test for the Y element, filling Params 5–9; a
                                        // rejected element leaves only that grid cell empty.
                                        if ((YHead.Item1 < 0 || SndAddDSel[5] == null || SndAddDSel[5].TryGetValue(SndArea.AxisY.Dics[0].Selection.Status[YHead.Item1].ValCode, out Params[5])) &&
                                            (YHead.Item2 < 0 || SndAddDSel[6] == null || SndAddDSel[6].TryGetValue(SndArea.AxisY.Dics[1].Selection.Status[YHead.Item2].ValCode, out Params[6])) &&
                                            (YHead.Item3 < 0 || SndAddDSel[7] == null || SndAddDSel[7].TryGetValue(SndArea.AxisY.Dics[2].Selection.Status[YHead.Item3].ValCode, out Params[7])) &&
                                            (YHead.Item4 < 0 || SndAddDSel[8] == null || SndAddDSel[8].TryGetValue(SndArea.AxisY.Dics[3].Selection.Status[YHead.Item4].ValCode, out Params[8])) &&
                                            (YHead.Item5 < 0 || SndAddDSel[9] == null || SndAddDSel[9].TryGetValue(SndArea.AxisY.Dics[4].Selection.Status[YHead.Item5].ValCode, out Params[9])))
                                        {
                                            // Starts from one receiver key with all 12 positions
                                            // null; redirect methods 4 and 5 and multi-value
                                            // receiver selections then multiply the keys.
                                            RecDataPos = new List<string[]>();
                                            RecDataPos.Add(new string[12] { null, null, null, null, null, null, null, null, null, null, null, null });
                                            for (int col = 0; col < 12; col++)
                                            {
                                                if (col == SndMeasPos)
                                                {
                                                    // The receiver measure code found by the filter goes
                                                    // into the receiver measure position of every key.
                                                    foreach (string[] Ref in RecDataPos) Ref[RecMeasPos] = Params[SndMeasPos];
                                                }
                                                else if (IsSndUsed[col] && RecRedirectMethodInd[col] >= 0)
                                                {
                                                    // Picks the sender value (index, code) for this
                                                    // position from the X or Y header, the sheet value
                                                    // for 10, or the workbook value for 11.
                                                    SndDicValue = col == 0 ? SndArea.AxisX.Dics[0].Selection.Status[XHead.Item1] :
                                                        (col == 1 ? SndArea.AxisX.Dics[1].Selection.Status[XHead.Item2] :
                                                            (col == 2 ? SndArea.AxisX.Dics[2].Selection.Status[XHead.Item3] :
                                                                (col == 3 ? SndArea.AxisX.Dics[3].Selection.Status[XHead.Item4] :
                                                                    (col == 4 ? SndArea.AxisX.Dics[4].Selection.Status[XHead.Item5] :
                                                                        (col == 5 ? SndArea.AxisY.Dics[0].Selection.Status[YHead.Item1] :
                                                                            (col == 6 ? SndArea.AxisY.Dics[1].Selection.Status[YHead.Item2] :
                                                                                (col == 7 ? SndArea.AxisY.Dics[2].Selection.Status[YHead.Item3] :
                                                                                    (col == 8 ? SndArea.AxisY.Dics[3].Selection.Status[YHead.Item4] :
                                                                                        (col == 9 ? SndArea.AxisY.Dics[4].Selection.Status[YHead.Item5] : 
                                                                                        (col == 10 ? SndShVal : WrkBkDicValue))))))))));
                                                    switch (RedirectMethod[col])
                                                    {
                                                        // Method 0 writes the sender value code unchanged
                                                        // into the receiver position.
                                                        case 0:
                                                            foreach (string[] Ref in RecDataPos)
                                                                Ref[RecRedirectMethodInd[col]] = SndDicValue.Value;
                                                            break;
                                                        // Method 1 writes the chosen attribute of the sender
                                                        // value, converted to a string.
                                                        case 1:
                                                            foreach (string[] Ref in RecDataPos)
                                                                Ref[RecRedirectMethodInd[col]] = Convert.ToString(SndDics[col].Values[SndDicValue.Ind].
                                                                                                        AttrVals[SndRedirectMethodInd[col]]);
                                                            break;
                                                        case 2:
                                                            break;
                                                        // Method 3 writes Item2 of the chosen hierarchy link
                                                        // of the sender value.
                                                        case 3:
                                                            foreach (string[] Ref in RecDataPos)
                                                                Ref[RecRedirectMethodInd[col]] = Convert.ToString(SndDics[col].Values[SndDicValue.Ind].
                                                                                                        HierLinks[SndRedirectMethodInd[col]].Item2);
                                                            break;
                                                        // Method 4 replaces the value with every selected
                                                        // value of the same axis dictionary whose chosen
                                                        // hierarchy link equals the sender code. Each key is
                                                        // copied once per match, with the matched code in
                                                        // position col. For example, 2 keys and 3 matches
                                                        // give 6 keys, and no match empties the list so the
                                                        // cell maps nowhere.
                                                        case 4:
                                                            // Positions 10 and 11 have no axis dictionary, so
                                                            // methods 4 and 5 leave their keys unchanged.
                                                            if (col < 10)
                                                            {
                                                                if (SndToARec[col] == null) 
                                                                    SndToARec[col] = new Dictionary<(string, string), List<(int, string)>>();
                                                                if (!SndToARec[col].TryGetValue((SndDicValue.Value, SndShtName), out List<(int Ind, string Value)> rti))
                                                                {
                                                                    IEnumerable<(int Ind, string Value)> s = col < 5 
                                                                        ? SndArea.AxisX.Dics[col].Selection.Status
                                                                        : SndArea.AxisY.Dics[col - 5].Selection.Status;
                                                                    rti = s.Where(sd => SndDics[col].Values[sd.Ind].HierLinks[SndRedirectMethodInd[col]].Item2.Equals(SndDicValue.Value)).ToList();
                                                                    SndToARec[col][(SndDicValue.Value, SndShtName)] = rti;
                                                                }
                                                                // The outer loop runs over the matches and the inner
                                                                // over the existing keys, so keys are grouped by
                                                                // matched code.
                                                                RecDataPos = rti.SelectMany(DVSt => RecDataPos.Select(Ref => new string[] { col == 0 ? DVSt.Value : Ref[0],
                                                                                                                                    col == 1 ? DVSt.Value : Ref[1],
                                                                                                                                    col == 2 ? DVSt.Value : Ref[2],
                                                                                                                                    col == 3 ? DVSt.Value : Ref[3],
                                                                                                                                    col == 4 ? DVSt.Value : Ref[4],
                                                                                                                                    col == 5 ? DVSt.Value : Ref[5],
                                                                                                                                    col == 6 ? DVSt.Value : Ref[6],
                                                                                                                                    col == 7 ? DVSt.Value : Ref[7],
                                                                                                                                    col == 8 ? DVSt.Value : Ref[8],
                                                                                                                                    col == 9 ? DVSt.Value : Ref[9],
                                                                                                                                    col == 10 ? DVSt.Value : Ref[10],
                                                                                                                                    col == 11 ? DVSt.Value : Ref[11] })).ToList();
                                                            }
                                                            break;
                                                        // Method 5 builds a selection on the sender
                                                        // dictionary with two LIST rules: the axis's
                                                        // selected codes and the sender code. After limit,
                                                        // its Status is the expansion list, multiplied into
                                                        // the keys as in method 4.
                                                        case 5:
                                                            if (col < 10)
                                                            {
                                                                if (SndToARec[col] == null)
                                                                    SndToARec[col] = new Dictionary<(string, string), List<(int, string)>>();
                                                                if (!SndToARec[col].TryGetValue((SndDicValue.Value, SndShtName), out List<(int Ind, string Value)> rti))
                                                                {
                                                                    MShSelection gsk = new MShSelection(SndDics[col].ObjCode, new SelectionRule
                                                                    {
                                                                        Action = "TO",
                                                                        OperationType = "LIST",
                                                                        Values = (col < 5 
                                                                                        ? SndArea.AxisX.Dics[col].Selection.Status
                                                                                        : SndArea.AxisY.Dics[col - 5].Selection.Status)
                                                                                        .Select(v => v.ValCode).ToList()
                                                                    });
                                                                    gsk.Rules.Add(new SelectionRule
                                                                    {
                                                                        Action = "TO",
                                                                        OperationType = "LIST",
                                                                        Values = new List<string> { SndDicValue.Value }
                                                                    });
                                                                    gsk.limit(this.FModel, true);
                                                                    rti = gsk.Status;
                                                                    SndToARec[col][(SndDicValue.Value, SndShtName)] = rti;
                                                                }
               
                                                                RecDataPos = rti.SelectMany(DVSt => RecDataPos.Select(Ref => new string[] { col == 0 ? DVSt.Value : Ref[0],
                                                                                                                                    col == 1 ? DVSt.Value : Ref[1],
                                                                                                                                    col == 2 ? DVSt.Value : Ref[2],
                                                                                                                                    col == 3 ? DVSt.Value : Ref[3],
                                                                                                                                    col == 4 ? DVSt.Value : Ref[4],
                                                                                                                                    col == 5 ? DVSt.Value : Ref[5],
                                                                                                                                    col == 6 ? DVSt.Value : Ref[6],
                                                                                                                                    col == 7 ? DVSt.Value : Ref[7],
                                                                                                                                    col == 8 ? DVSt.Value : Ref[8],
                                                                                                                                    col == 9 ? DVSt.Value : Ref[9],
                                                                                                                                    col == 10 ? DVSt.Value : Ref[10],
                                                                                                                                    col == 11 ? DVSt.Value : Ref[11] })).ToList();
                                                            }
                                                            break;
                                                    }
                                                }
                                            }
                                            // Second pass over the receiver positions not fed by a
                                            // used mapping and not holding the measure.
                                            for (int col = 0; col < 12; col++)
                                            {
                                                if (IsRecUsed[col]) continue;
                                                if (col == RecMeasPos) continue;
                                                // A single receiver selection value is written into
                                                // every key. Several values multiply the keys, so 2
                                                // keys and 3 values give 6. An empty selection takes
                                                // the SelectMany branch and leaves no keys.
                                                if (RecAddDSel[col] != null)
                                                {
                                                    if (RecAddDSel[col].Count() == 1)
                                                    {
                                                        foreach (string[] Ref in RecDataPos) Ref[col] = RecAddDSel[col][0].Item2;
                                                    }
                                                    else
                                                    {
                                                        RecDataPos = RecAddDSel[col].SelectMany(RecCashVal => RecDataPos.Select(Ref => new string[] {
                                                        col == 0 ? RecCashVal.Item2 : Ref[0], col == 1 ? RecCashVal.Item2 : Ref[1], col == 2 ? RecCashVal.Item2 : Ref[2], 
                                                        col == 3 ? RecCashVal.Item2 : Ref[3], col == 4 ? RecCashVal.Item2 : Ref[4], col == 5 ? RecCashVal.Item2 : Ref[5],
                                                        col == 6 ? RecCashVal.Item2 : Ref[6], col == 7 ? RecCashVal.Item2 : Ref[7], col == 8 ? RecCashVal.Item2 : Ref[8],
                                                        col == 9 ? RecCashVal.Item2 : Ref[9], col == 10 ? RecCashVal.Item2 : Ref[10], col == 11 ? RecCashVal.Item2 : Ref[11] }))
                                                        .ToList();
                                                    }
                                                }
                                                else
                                                {
                                                    // A receiver position with neither a mapping nor a
                                                    // selection stays null in the key.
                                                    foreach (string[] Ref in RecDataPos) Ref[col] = null;
                                                }
                                            }

                                            // The sender cell's group value, read at the group
                                            // dictionary's position, lets CopySndDataToArea skip
                                            // cells of other groups.
                                            string SVal = SndForGroupDicId >= 0 ? SndArea.GetAreaDicDV(x, y, SndForGroupDicId).Item2 : null;
                                            TO[x, y] = (RecDataPos, RecDataPos.Count, SVal);
                                        }
                                        else TO[x, y] = (null, 0, null);
                                    }
                                }
                                else
                                {
                                    for (int YInd = 0; YInd < SndNY; YInd++) TO[x, YInd] = (null, 0, null);
                                }
                            }
                            // The four lists grow together, so one index names the same sender
                            // sheet in each of them.
                            this.ListSndSht.Add(Sht);
                            this.ListSndArea.Add(SndArea);
                            object[,] Data;
                            // Values are read now unless RunCopy will reread them; a failed Value2
                            // read leaves null, and that sheet is then skipped at copy time unless
                            // a reread succeeds.
                            if (!(this.IsAreaSenderObjDataRefresh || this.ShtCalcMode == 3))
                            {
                                try { Data = SndAreaDataRng.Value2; }
                                catch { Data = null; }
                            }
                            else Data = null;
                            this.ListSndAreaData.Add(Data);
                            this.ListTo.Add(TO);
                        }
                    }
                    // Builds the receiver clearing selections. The first is the receiver measure
                    // codes, then the group dictionary with a null value, then each mapping's
                    // receiver selection. A used mapping without one adds its sender selection
                    // instead; the group receiver dictionary is skipped.
                    if (this.IsDataReceiverClear)
                    {
                        this.ListSelsForDataClear = new List<MShSelection> { new MShSelection(Settings.Default.MeasuresCode, new SelectionRule
                            {
                                OperationType = "LIST",
                                Values = MsCopy.MeasSender_MeasReceiver.Select(sr => sr.Item2).ToList()
                            })};
                        this.ListSelsForDataClear[0].limit(this.FModel, true);
                        if (GroupDicSel != null)
                        {
                            this.ListSelsForDataClear.Add(new MShSelection(GroupDicSel.DicCode, new SelectionRule
                            {
                                OperationType = "LIST",
                                Values = new List<string> { null }
                            }));
                        }
                        foreach ((bool IsUsed, string SndDic, string RecDic, string RedirectMethod, int MethodParam, 
                            MShSelection SndAdditionalSel, MShSelection RecAdditionalSel) dsri in MsCopy.DicSender_DicReciever)
                        {
                            if (GroupDicSel != null && GroupDicSel.DicCode.Equals(dsri.RecDic)) continue;
                            if (dsri.RecAdditionalSel != null) this.ListSelsForDataClear.Add(dsri.RecAdditionalSel);
                            else
                            {
                                if (dsri.IsUsed && dsri.SndAdditionalSel != null) this.ListSelsForDataClear.Add(dsri.SndAdditionalSel);
                            }
                        }
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Writes the prepared sender snapshots into the receiver areas. RecAreasData is keyed by
        /// (workbook name, sheet name, area code) and shared across calls, so each receiver area is
        /// read and cleared once. GroupForDV, when not null, limits the copy to that group value.
        /// </summary>
        public void MShMeasCopyWrBk_RunCopy(MShWrkBook RecWrkBk, Dictionary<(string WorkBook, string WorkSheet, string AreaCode),
                                              (bool IsCleared, MShArea Area, object[,] RecData, bool[] RowsUsed, bool[] ColumnsUsed)> RecAreasData,
                                            string GroupForDV)
        {
            MShActiveWorkBook ActWrkBk = Globals.ThisAddIn.ActiveWrkBook;
            MShActiveSheet ActiveSheet = Globals.ThisAddIn.ActiveSheet;
            // Nothing is copied until Init has filled the lists. When the group sits at position
            // 11 and the active workbook's group value differs from GroupForDV, the whole workbook
            // is skipped.
            if (this.ListSndAreaData != null && this.ListTo != null && this.RecShtNames != null)
                if ((ActWrkBk.GetExclWorkBook() == Globals.ThisAddIn.Application.ActiveWorkbook
                    || ActWrkBk.SetActiveWorkBook(RecWrkBk.Model.Vers, RecWrkBk.FileName))
                    && (this.RecForGroupDicId != 11 || GroupForDV == null || GroupForDV.Equals(ActWrkBk.WrkBook.WrkBookDicDVCode)))
                {
                    // Only set when RunCopy runs on an instance whose Init never ran, such as one
                    // that was deserialized.
                    if (this.FModel == null) this.FModel = RecWrkBk;
                    // Modes 2 and 3 keep Excel from recalculating while values are written.
                    if ((this.ShtCalcMode == 2 || this.ShtCalcMode == 3) && Globals.ThisAddIn.Application.Calculation != Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual)
                        Globals.ThisAddIn.Application.Calculation = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual;
                    int RecAreasInd;
                    foreach (Microsoft.Office.Interop.Excel.Worksheet RecSht in ActWrkBk.GetExclWorkBook().Worksheets)
                    {
                        string RecShtName;
                        // With the group at position 10, a sheet whose ShtDicDVCode differs from
                        // GroupForDV is skipped; MSHInitSheet must run before ActiveSheet.Sheet is
                        // read.
                        if (RecShtNames.Contains(RecShtName = RecSht.Name) && ActiveSheet.MSHInitSheet(RecSht)
                            && (this.RecForGroupDicId != 10 || GroupForDV == null || GroupForDV.Equals(ActiveSheet.Sheet.ShtDicDVCode))
                            && (RecAreasInd = ActiveSheet.Sheet.Areas.FindIndex(a => a.ObjCode.Equals(this.AreaCodeReceiver))) >= 0)
                        {
                            // ShtAutofilter is called with false on the receiver sheet before its
                            // range is read and written.
                            Globals.ThisAddIn.ActiveSheet.ShtAutofilter(RecSht, false);
                            MShArea RecArea = ActiveSheet.Sheet.Areas[RecAreasInd];
                            (bool IsCleared, MShArea Area, object[,] RecData, bool[] RowsUsed, bool[] ColumnsUsed) AreaData;
                            object[,] Data;
                            bool[] RowsUsed;
                            bool[] ColumnsUsed;
                            // On the first visit the area is read as FormulaR1C1, so cells keep
                            // their formulas. It is cleared by the stored selections if
                            // configured, and gets one used flag per row and column, with a single
                            // flag for an axis without dictionaries.
                            if (!RecAreasData.TryGetValue((ActWrkBk.GetExclWorkBook().Name, RecShtName, RecArea.ObjCode), out AreaData))
                            {
                                Range RecAreaDataRng = RecArea.ExecData.Rng.DataRange(RecSht);
                                // A failed read leaves Data null, which skips every copy into this
                                // area.
                                try { Data = RecAreaDataRng.FormulaR1C1; }
                                catch { Data = null; }
                                if (this.IsDataReceiverClear && Data != null)
                                    RecArea.AreaDataClear(this.FModel, Data, this.ListSelsForDataClear, GroupForDV);

                                RowsUsed = Enumerable.Repeat(false, RecArea.ExecData.ArData.NDicX > 0 ? RecArea.ExecData.ArData.NElemX : 1).ToArray();
                                ColumnsUsed = Enumerable.Repeat(false, RecArea.ExecData.ArData.NDicY > 0 ? RecArea.ExecData.ArData.NElemY : 1).ToArray();
                                AreaData = (false, RecArea, Data, RowsUsed, ColumnsUsed);
                                RecAreasData[(ActWrkBk.GetExclWorkBook().Name, RecShtName, RecArea.ObjCode)] = AreaData;
                            }
                            else
                            {
                                // Later visits reuse the stored array and flags, so earlier
                                // senders' writes stay in place.
                                Data = AreaData.RecData;
                                RowsUsed = AreaData.RowsUsed;
                                ColumnsUsed = AreaData.ColumnsUsed;
                            }
                            // Every sender sheet prepared by Init is copied into this receiver
                            // area in turn.
                            for (int SndAreaInd = 0; SndAreaInd < this.ListTo.Count; SndAreaInd++)
                            {
                                // ShtAutofilter is called with false on each sender sheet before
                                // its values are reread.
                                if (ListSndSht != null && ListSndSht[SndAreaInd] != null)
                                    Globals.ThisAddIn.ActiveSheet.ShtAutofilter(ListSndSht[SndAreaInd], false);
                                if (ListSndSht != null && ListSndSht[SndAreaInd] != null && ListSndArea != null)
                                {
                                    // Mode 3 recalculates the sender sheet's used range so the
                                    // reread values are current.
                                    if (this.ShtCalcMode == 3)
                                    {
                                        ListSndSht[SndAreaInd].UsedRange.Calculate();
                                    }
                                    if (this.IsAreaSenderObjDataRefresh || this.ShtCalcMode == 3)
                                    {
                                        Range SndDataRange = ListSndArea[SndAreaInd].ExecData.Rng.DataRange(ListSndSht[SndAreaInd]);
                                        object[,] SndData;
                                        try { SndData = SndDataRange.Value2; }
                                        catch { SndData = null; }
                                        // A failed reread keeps the previous snapshot.
                                        if (SndData != null) ListSndAreaData[SndAreaInd] = SndData;
                                    }
                                }
                                // A sender without values or a receiver area without a read array
                                // is skipped.
                                if (this.ListSndAreaData[SndAreaInd] != null && Data != null)
                                {
                                    CopySndDataToArea(SndAreaInd, RecArea.ExecData.ArData, Data, RowsUsed, ColumnsUsed, GroupForDV);
                                    if (this.IsAreaReceiverObjDataRefresh)
                                    {
                                        // Writes the array back, passing the row and column used
                                        // flags set by CopySndDataToArea.
                                        RecArea.ExecData.Rng.SetFormulasToDataRange(RecSht, Data, RowsUsed, ColumnsUsed, 0, false);
                                        AreaData = (true, AreaData.Area, Data, 
                                            Enumerable.Repeat(false, RecArea.ExecData.ArData.NDicX > 0 ? RecArea.ExecData.ArData.NElemX : 1).ToArray(), 
                                            Enumerable.Repeat(false, RecArea.ExecData.ArData.NDicY > 0 ? RecArea.ExecData.ArData.NElemY : 1).ToArray());
                                    }
                                    else AreaData = (false, AreaData.Area, Data, RowsUsed, ColumnsUsed);
                                }
                            }
                            // Mode 1 switches Excel back to automatic calculation after each
                            // receiver sheet.
                            if (this.ShtCalcMode == 1 && Globals.ThisAddIn.Application.Calculation != Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationAutomatic)
                                Globals.ThisAddIn.Application.Calculation = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationAutomatic;
                        }
                    }
                    // Mode 1 also restores automatic calculation once all sheets are done.
                    if (this.ShtCalcMode == 1 && Globals.ThisAddIn.Application.Calculation != Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationAutomatic)
                        Globals.ThisAddIn.Application.Calculation = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationAutomatic;
                }
        }
        /// <summary>
        /// For each sender cell with keys and each key that passes the group check, looks up the
        /// receiver row from positions 0–4 and column from 5–9. It writes the sender value through
        /// DefaultFunctions.ValueRemoveExcelErr into RecData and sets the used flags; keys with no
        /// matching row or column are dropped.
        /// </summary>
        private void CopySndDataToArea(int SndId, MShDataTable RecDtTable, 
                                       object[,] RecData, bool[] RowsUsed, bool[] ColumnsUsed, string GroupForDV)
        {

            object[,] SndData = this.ListSndAreaData[SndId];
            (List<string[]> Data, int Nvi, string DicDVCForGroup)[,] TO = this.ListTo[SndId]; 
            // The loop bounds come from the snapshot's dimensions and are also used to index the
            // TO grid.
            int NX = SndData.GetLength(0);
            int NY = SndData.GetLength(1);
            // Arrays read from Excel ranges start at 1, so a lower bound above 0 adds an offset of
            // 1. For example, i = 0, j = 0 then reads SndData[1, 1].
            int SndOrW = SndData.GetLowerBound(0) > 0 ? 1 : 0;
            int RecOrW = RecData.GetLowerBound(0) > 0 ? 1 : 0;
            int iRec;
            int jRec;
            string GrVal;
            string[] Params = new string[12];
            for (int i = 0; i < NX; i++)
            {
                for (int j = 0; j < NY; j++)
                {
                    // Cells with no keys are skipped, as are cells whose sender group value is set
                    // and differs from GroupForDV.
                    if (TO[i, j].Data == null || (TO[i, j].DicDVCForGroup != null && !TO[i, j].DicDVCForGroup.Equals(GroupForDV))) 
                        continue;
                    for (int ll = 0; ll < TO[i, j].Nvi; ll++)
                    {
                        // A key whose group position holds another group value is skipped; a null
                        // group position is filled with GroupForDV before lookup.
                        GrVal = this.RecForGroupDicId >= 0 ? TO[i, j].Data[ll][this.RecForGroupDicId] : null;
                        if (GrVal != null && !GrVal.Equals(GroupForDV)) continue;
                        for (int n = 0; n < 12; n++)
                            if (this.RecForGroupDicId == n && TO[i, j].Data[ll][this.RecForGroupDicId] == null)
                                Params[n] = GroupForDV;
                            else Params[n] = TO[i, j].Data[ll][n];

                        // With both axes having dictionaries, a key must match both a row and a
                        // column.
                        if (RecDtTable.NDicX > 0 && RecDtTable.NDicY > 0)
                        {
                            if (RecDtTable.Data_XInd.TryGetValue((Params[0], Params[1], Params[2], Params[3], Params[4]), out iRec)
                                && RecDtTable.Data_YInd.TryGetValue((Params[5], Params[6], Params[7], Params[8], Params[9]), out jRec))
                            {
                                RecData[iRec + RecOrW, jRec + RecOrW] = DefaultFunctions.ValueRemoveExcelErr(SndData[i + SndOrW, j + SndOrW]);
                                RowsUsed[iRec] = true;
                                ColumnsUsed[jRec] = true;
                            }
                        }
                        else if (RecDtTable.NDicX > 0)
                        {
                            if (RecDtTable.Data_XInd.TryGetValue((Params[0], Params[1], Params[2], Params[3], Params[4]), out iRec))
                            {
                                // With only X dictionaries the area has one column, written at
                                // column 0.
                                RecData[iRec + RecOrW, RecOrW] = DefaultFunctions.ValueRemoveExcelErr(SndData[i + SndOrW, j + SndOrW]);
                                RowsUsed[iRec] = true;
                                ColumnsUsed[0] = true;
                            }
                        }
                        else if (RecDtTable.NDicY > 0)
                        {
                            if (RecDtTable.Data_YInd.TryGetValue((Params[5], Params[6], Params[7], Params[8], Params[9]), out jRec))
                            {
                                // With only Y dictionaries the area has one row, written at row 0.
                                RecData[RecOrW, jRec + RecOrW] = DefaultFunctions.ValueRemoveExcelErr(SndData[i + SndOrW, j + SndOrW]);
                                RowsUsed[0] = true;
                                ColumnsUsed[jRec] = true;
                            }
                        }
                    }
                }
            }
        }
        private bool cin(MShArea a) => a.ObjCode.Equals(this.AreaCodeReceiver);
    }
}
