/*
 * Turns the executed data area of a pivot-like sheet area into a lazy sequence of flat rows, one
 * per cell, for a list of requested dimension codes. GetMeasureData takes the cell values either
 * from the area's range on an Excel worksheet or from the in-memory result array. It pairs each
 * value with header positions on the X and Y axes and can filter rows by replacement selections.
 * It then hands each remaining row to NewSortHead, which lays out the measure name, the value and
 * one column per requested dimension. The column order comes from the mapping that GetMeasureData
 * builds once.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ElveBex.DraroTro
{
    public partial class MShArea : MShObject
    {
        # region Methods
        /// <summary>
        /// Returns one object[] per data cell, laid out as in NewSortHead; it never returns null.
        /// The result is lazy, so axis and dictionary state is read when it is enumerated, while
        /// the id lookups, the mapping and the selection filter lists are fixed when this method
        /// runs. IsNullValue false drops null values. A non-null ReplSels filters rows by the
        /// selections it holds. IsId switches dimension columns from Item2 of the Status entries to
        /// Item1 and the sheet and workbook columns from value codes to their indexes.
        /// </summary>
        public IEnumerable<object[]> GetMeasureData(Worksheet ExlSheet, bool IsNullValue, Dictionary<string, MShSelection> ReplSels, List<string> DimsList, ValueTuple<string, string> ShtDicVal, ValueTuple<string, string> WrkBkDicVal, bool IsId = false)
        {
            // Stays null when there is no execution data, no range on the sheet or no data array;
            // the return statement turns that into an empty list.
            IEnumerable<object[]> Res = null;
            MDataArea DataTbl;
            object[,] Data;
            MShSelection Sel;
            Range ExlRange;

            // Base index of Data: 1 for arrays taken from Excel, which are 1-based, and 0 for the
            // in-memory array.
            int IndStart1 = 1;
            // The assignment inside the test caches ArData, so the checks below run only when the
            // area has both execution data and a result table.
            if (ExecData != null && ((DataTbl = ExecData.ArData)!= null))
            {
                // Read by NewSortHead: Item1 true means the measures dictionary sits on the X
                // axis, false on Y, and Item2 is its position on that axis.
                ValueTuple<bool, int> MeasInd = DataTbl.MeasInd;
                List<MShDicValue> MeasList = FModel.Model.Measures.Values;
                Data = null;
                if (ExlSheet != null)
                {
                    // The range is read from the given worksheet, so the values are what the sheet
                    // currently holds, not the last computed result.
                    ExlRange = ExecData.Rng.DataRange(ExlSheet);
                    if (ExlRange != null)
                    {
                        // For a single cell Excel's Range.Value gives a scalar rather than an
                        // array, so it is wrapped to keep the Data[row, column] indexing below
                        // uniform.
                        if (ExlRange.Rows.Count == 1 && ExlRange.Columns.Count == 1)
                        {
                            int[] LoArr = new int[] { 1, 1 }, HiArr = new int[] { 1, 1 };
                            // Array.CreateInstance with lower bounds of 1 builds a 1x1 array
                            // indexed from 1, matching IndStart1 = 1 and the arrays Excel returns
                            // for larger ranges.
                            Data = (object[,])Array.CreateInstance(typeof(object), HiArr, LoArr);
                            Data[1, 1] = ExlRange.Value;
                        }
                        else
                            Data = ExlRange.Value;
                    }
                    else
                        Data = null;
                }
                else
                {
                    // The in-memory array is 0-based, so the base index drops to 0.
                    IndStart1 = 0;
                    Data = ExecData.ArData.Data;
                }
                if (Data != null)
                {
                    // MappingField gives, for each requested dimension, where its value comes
                    // from: 0-4 for a position on the X axis, 5-9 for a position on Y, 10 for the
                    // sheet dictionary, 11 for the workbook dictionary and -1 when the code is not
                    // found. The checks run in that order and the first match wins.
                    int NFields = DimsList.Count();
                    int[] MappingField = new int[NFields];
                    for (int FieldCounter = 0; FieldCounter < NFields; FieldCounter++)
                    {
                        MappingField[FieldCounter] = -1;
                        // The loop stops at the first X dictionary whose selection has the
                        // requested code.
                        for (int DataXCounter = 0; DataXCounter < AxisX.Dics.Count() && MappingField[FieldCounter] < 0; DataXCounter++)
                            if (AxisX.Dics[DataXCounter].Selection.DicCode.Equals(DimsList[FieldCounter]))
                                MappingField[FieldCounter] = DataXCounter;
                        // Y positions are offset by 5 so that one int can hold both axes. Example:
                        // DimsList ["A","B","C"], X holds ["B"], Y holds ["M","A"], and the sheet
                        // dictionary is "C". That gives MappingField [6, 0, 10].
                        for (int DataYCounter = 0; DataYCounter < AxisY.Dics.Count() && MappingField[FieldCounter] < 0; DataYCounter++)
                            if (AxisY.Dics[DataYCounter].Selection.DicCode.Equals(DimsList[FieldCounter]))
                                MappingField[FieldCounter] = DataYCounter + 5;
                        // Only tried when neither axis holds the code. The sheet dictionary
                        // matches by the code in Item1 of ShtDicVal.
                        if (MappingField[FieldCounter] < 0 && ShtDicVal.Item1 != null)
                            if (ShtDicVal.Item1.Equals(DimsList[FieldCounter]))
                                MappingField[FieldCounter] = 10;
                        // Same test for the workbook dictionary, which is tried last and maps to
                        // 11.
                        if (MappingField[FieldCounter] < 0 && WrkBkDicVal.Item1 != null)
                            if (WrkBkDicVal.Item1.Equals(DimsList[FieldCounter]))
                                MappingField[FieldCounter] = 11;
                    }
                    // AllData is built lazily, so nothing is read from Data until the result is
                    // enumerated, and each enumeration runs the query again. Its shape depends on
                    // the axes. With dictionaries on both axes it yields NElemX times NElemY
                    // cells. With only X it yields one column, with YInd fixed at 0. With only Y
                    // it yields one row, with XInd fixed at 0 (an area always has the measures).
                    // Each item is the cell value, with null replaced by the type default,
                    // followed by five X and five Y header positions: the cell's own entries of
                    // Data_XHead/Data_YHead (the sheet's order), or -1s for an axis without
                    // dictionaries. A position past the axis's dictionaries is -1 too.
                    var AllData = ((ExecData.ArData.NDicX > 0) && (ExecData.ArData.NDicY > 0)) ?
                             Enumerable.Range(0, DataTbl.NElemX).SelectMany(XInd => Enumerable.Range(0, DataTbl.NElemY).Select(YInd =>
                       (
                                 Data[IndStart1 + (XInd * 1), IndStart1 + (YInd * 1)] ?? MDataArea.DefValueForFixed(ArType.Arithmetic, Ar.DataType),
                                 DataTbl.Data_XHead[XInd],
                                 DataTbl.Data_YHead[YInd]
                        ))) :
                     ((ExecData.ArData.NDicX > 0) ?
                             Enumerable.Range(0, DataTbl.NElemX).SelectMany(XInd => Enumerable.Range(0, 1).Select(YInd =>
                       (
                                 Data[IndStart1 + (XInd * 1), IndStart1 + (YInd * 1)] ?? MDataArea.DefValueForFixed(ArType.Arithmetic, Ar.DataType),
                                 DataTbl.Data_XHead[XInd],
                                 (
                                     (AxisY.Dics.Count() > 0 ? YInd / AxisY.Dics.Count() / 1 % AxisY.Dics[0].Selection.Status.Count() : -1),
                                     (AxisY.Dics.Count() > 1 ? YInd / AxisY.Dics.Count() / 2 % AxisY.Dics[1].Selection.Status.Count() : -1),
                                     (AxisY.Dics.Count() > 2 ? YInd / AxisY.Dics.Count() / 4 % AxisY.Dics[2].Selection.Status.Count() : -1),
                                     (AxisY.Dics.Count() > 3 ? YInd / AxisY.Dics.Count() / 8 % AxisY.Dics[3].Selection.Status.Count() : -1),
                                     (AxisY.Dics.Count() > 4 ? YInd / AxisY.Dics.Count() / 16 % AxisY.Dics[4].Selection.Status.Count() : -1)
                                 )
                        ))) : Enumerable.Range(0, 1).SelectMany(XInd => Enumerable.Range(0, DataTbl.NElemY).Select(YInd =>
                       (
                                 Data[IndStart1 + (XInd * 1), IndStart1 + (YInd * 1)] ?? MDataArea.DefValueForFixed(ArType.Arithmetic, Ar.DataType),
                                 (
                                     (AxisX.Dics.Count() > 0 ? XInd / AxisX.Dics.Count() / 1 % AxisX.Dics[0].Selection.Status.Count() : -1),
                                     (AxisX.Dics.Count() > 1 ? XInd / AxisX.Dics.Count() / 2 % AxisX.Dics[1].Selection.Status.Count() : -1),
                                     (AxisX.Dics.Count() > 2 ? XInd / AxisX.Dics.Count() / 4 % AxisX.Dics[2].Selection.Status.Count() : -1),
                                     (AxisX.Dics.Count() > 3 ? XInd / AxisX.Dics.Count() / 8 % AxisX.Dics[3].Selection.Status.Count() : -1),
                                     (AxisX.Dics.Count() > 4 ? XInd / AxisX.Dics.Count() / 16 % AxisX.Dics[4].Selection.Status.Count() : -1)
                                 ),
                                 DataTbl.Data_YHead[YInd]
                        ))));

                    // These indexes are used only in IsId mode, as the sheet and workbook column
                    // values.
                    int ShtDicValId;
                    int WrkBkDicValId;

                    // Looks up the position of the sheet value's code (ShtDicVal.Item2) in the
                    // model dictionary named by ShtDic.Item1. A code that is not found falls back
                    // to position 0, as does any call with IsId false.
                    if (IsId && ShtDic.Item1 != null)
                    {
                        ShtDicValId = FModel.Model.Dictionaries[ShtDic.Item1].Values.FindIndex(y => y.ValCode == ShtDicVal.Item2);
                        if (ShtDicValId < 0)
                            ShtDicValId = 0;
                    }
                    else
                        ShtDicValId = 0;

                    if (IsId && WrkBkDic.Item1 != null)
                    {
                        // Same lookup for the workbook dictionary, with the same fallback to 0
                        // when the code is not found.
                        WrkBkDicValId = FModel.Model.Dictionaries[WrkBkDic.Item1].Values.FindIndex(y => y.ValCode == WrkBkDicVal.Item2);
                        if (WrkBkDicValId < 0)
                            WrkBkDicValId = 0;
                    }
                    else
                        WrkBkDicValId = 0;

                    // Without replacement selections every cell is kept, apart from the optional
                    // null filter.
                    if (ReplSels == null)
                    {
                        // IsNullValue true keeps every cell, so the row count equals the number of
                        // cells AllData yields.
                        if (IsNullValue)
                        {
                            if (IsId)
                                Res = AllData.Select(w => NewSortHead(NFields, MappingField, MeasInd, MeasList,  w.Item1, w.Item2, w.Item3, ShtDicValId, WrkBkDicValId, true));
                            else
                                Res = AllData.Select(w => NewSortHead(NFields, MappingField, MeasInd, MeasList, w.Item1, w.Item2, w.Item3, ShtDicVal.Item2, WrkBkDicVal.Item2, false));
                        }
                        else
                        {
                            // Null cells were already replaced by the type default in AllData, so
                            // this filter removes a row only when that default is itself null.
                            if (IsId)
                                Res = AllData.Where(w => w.Item1 != null).Select(w => NewSortHead(NFields, MappingField, MeasInd, MeasList, w.Item1, w.Item2, w.Item3, ShtDicValId, WrkBkDicValId, true));
                            else
                                Res = AllData.Where(w => w.Item1 != null).Select(w => NewSortHead(NFields, MappingField, MeasInd, MeasList, w.Item1, w.Item2, w.Item3, ShtDicVal.Item2, WrkBkDicVal.Item2, false));
                        }
                    }
                    else
                    {
                        // One filter slot per header position: slots 0-4 for X dictionaries and
                        // 5-9 for Y, the same numbering as MappingField. A null slot puts no limit
                        // on that position.
                        List< ValueTuple<int, string>>[] WhereStatus = new List<ValueTuple<int, string>>[10];
                        for (int WCounter = 0; WCounter < 10; WCounter++)
                        {
                            // A slot is filled only when the axis dictionary at that position has
                            // a replacement selection under its code. Example: the axis Status has
                            // Item2 values ["a","b","c"] and the selection keeps "c" and "a". The
                            // slot then becomes [(0,"a"),(2,"c")], so rows pass only with header
                            // position 0 or 2.
                            if (WCounter < DataTbl.NDicX && ReplSels.TryGetValue(AxisX.Dics[WCounter].Selection.DicCode, out Sel))
                            {
                                // limit runs on the caller's selection before Status is taken, so
                                // the filter uses the list as it stands after limit. The rows carry
                                // header positions, so the slot keeps the positions of the axis values
                                // that the selection holds.
                                Sel.limit(FModel, true, null);
                                WhereStatus[WCounter] = AxisX.Dics[WCounter].Selection.Status.Select((s, i) => (i, s.Item2)).Where(p => Sel.Status.Any(l => l.Item2 == p.Item2)).ToList();
                            }
                            else if (WCounter >= 5 && WCounter - 5 < DataTbl.NDicY && ReplSels.TryGetValue(AxisY.Dics[WCounter - 5].Selection.DicCode, out Sel))
                            {
                                // Same for Y, where slot WCounter maps to Y position WCounter - 5.
                                Sel.limit(FModel, true, null);
                                WhereStatus[WCounter] = AxisY.Dics[WCounter - 5].Selection.Status.Select((s, i) => (i, s.Item2)).Where(p => Sel.Status.Any(l => l.Item2 == p.Item2)).ToList();
                            }
                            else
                            {
                                // With no selection for this position, rows are not filtered on
                                // it.
                                WhereStatus[WCounter] = null;
                            }
                        }

                        // A row passes only if each non-null slot lists its header position; the
                        // slots are joined with and. An empty slot list, meaning that no axis
                        // value matched the selection, removes every row. Each test scans the
                        // slot's list again for every row, so the cost grows with rows times kept
                        // values.
                        if (IsNullValue)
                        {
                            if (IsId)
                                Res = AllData.Where(
                                        w => (WhereStatus[0] == null || WhereStatus[0].Select(l => l.Item1).Contains(w.Item2.Item1)) &&
                                        (WhereStatus[1] == null || WhereStatus[1].Select(l => l.Item1).Contains(w.Item2.Item2)) &&
                                        (WhereStatus[2] == null || WhereStatus[2].Select(l => l.Item1).Contains(w.Item2.Item3)) &&
                                        (WhereStatus[3] == null || WhereStatus[3].Select(l => l.Item1).Contains(w.Item2.Item4)) &&
                                        (WhereStatus[4] == null || WhereStatus[4].Select(l => l.Item1).Contains(w.Item2.Item5)) &&
                                        (WhereStatus[5] == null || WhereStatus[5].Select(l => l.Item1).Contains(w.Item3.Item1)) &&
                                        (WhereStatus[6] == null || WhereStatus[6].Select(l => l.Item1).Contains(w.Item3.Item2)) &&
                                        (WhereStatus[7] == null || WhereStatus[7].Select(l => l.Item1).Contains(w.Item3.Item3)) &&
                                        (WhereStatus[8] == null || WhereStatus[8].Select(l => l.Item1).Contains(w.Item3.Item4)) &&
                                        (WhereStatus[9] == null || WhereStatus[9].Select(l => l.Item1).Contains(w.Item3.Item5))).Select(w => NewSortHead(NFields, MappingField, MeasInd, MeasList, w.Item1, w.Item2, w.Item3, ShtDicValId, WrkBkDicValId, true));
                            else
                                Res = AllData.Where(
                                        w => (WhereStatus[0] == null || WhereStatus[0].Select(l => l.Item1).Contains(w.Item2.Item1)) &&
                                        (WhereStatus[1] == null || WhereStatus[1].Select(l => l.Item1).Contains(w.Item2.Item2)) &&
                                        (WhereStatus[2] == null || WhereStatus[2].Select(l => l.Item1).Contains(w.Item2.Item3)) &&
                                        (WhereStatus[3] == null || WhereStatus[3].Select(l => l.Item1).Contains(w.Item2.Item4)) &&
                                        (WhereStatus[4] == null || WhereStatus[4].Select(l => l.Item1).Contains(w.Item2.Item5)) &&
                                        (WhereStatus[5] == null || WhereStatus[5].Select(l => l.Item1).Contains(w.Item3.Item1)) &&
                                        (WhereStatus[6] == null || WhereStatus[6].Select(l => l.Item1).Contains(w.Item3.Item2)) &&
                                        (WhereStatus[7] == null || WhereStatus[7].Select(l => l.Item1).Contains(w.Item3.Item3)) &&
                                        (WhereStatus[8] == null || WhereStatus[8].Select(l => l.Item1).Contains(w.Item3.Item4)) &&
                                        (WhereStatus[9] == null || WhereStatus[9].Select(l => l.Item1).Contains(w.Item3.Item5))).Select(w => NewSortHead(NFields, MappingField, MeasInd, MeasList,  w.Item1, w.Item2, w.Item3, ShtDicVal.Item2, WrkBkDicVal.Item2, false));
                        }
                        else
                        {
                            // Same filter as above, with the null-value test added last.
                            if (IsId)
                                Res = AllData.Where(
                                        w => (WhereStatus[0] == null || WhereStatus[0].Select(l => l.Item1).Contains(w.Item2.Item1)) &&
                                        (WhereStatus[1] == null || WhereStatus[1].Select(l => l.Item1).Contains(w.Item2.Item2)) &&
                                        (WhereStatus[2] == null || WhereStatus[2].Select(l => l.Item1).Contains(w.Item2.Item3)) &&
                                        (WhereStatus[3] == null || WhereStatus[3].Select(l => l.Item1).Contains(w.Item2.Item4)) &&
                                        (WhereStatus[4] == null || WhereStatus[4].Select(l => l.Item1).Contains(w.Item2.Item5)) &&
                                        (WhereStatus[5] == null || WhereStatus[5].Select(l => l.Item1).Contains(w.Item3.Item1)) &&
                                        (WhereStatus[6] == null || WhereStatus[6].Select(l => l.Item1).Contains(w.Item3.Item2)) &&
                                        (WhereStatus[7] == null || WhereStatus[7].Select(l => l.Item1).Contains(w.Item3.Item3)) &&
                                        (WhereStatus[8] == null || WhereStatus[8].Select(l => l.Item1).Contains(w.Item3.Item4)) &&
                                        (WhereStatus[9] == null || WhereStatus[9].Select(l => l.Item1).Contains(w.Item3.Item5)) &&
                                        w.Item1 != null).Select(w => NewSortHead(NFields, MappingField, MeasInd, MeasList, w.Item1, w.Item2, w.Item3, ShtDicValId, WrkBkDicValId, true));
                            else
                                Res = AllData.Where(
                                        w => (WhereStatus[0] == null || WhereStatus[0].Select(l => l.Item1).Contains(w.Item2.Item1)) &&
                                        (WhereStatus[1] == null || WhereStatus[1].Select(l => l.Item1).Contains(w.Item2.Item2)) &&
                                        (WhereStatus[2] == null || WhereStatus[2].Select(l => l.Item1).Contains(w.Item2.Item3)) &&
                                        (WhereStatus[3] == null || WhereStatus[3].Select(l => l.Item1).Contains(w.Item2.Item4)) &&
                                        (WhereStatus[4] == null || WhereStatus[4].Select(l => l.Item1).Contains(w.Item2.Item5)) &&
                                        (WhereStatus[5] == null || WhereStatus[5].Select(l => l.Item1).Contains(w.Item3.Item1)) &&
                                        (WhereStatus[6] == null || WhereStatus[6].Select(l => l.Item1).Contains(w.Item3.Item2)) &&
                                        (WhereStatus[7] == null || WhereStatus[7].Select(l => l.Item1).Contains(w.Item3.Item3)) &&
                                        (WhereStatus[8] == null || WhereStatus[8].Select(l => l.Item1).Contains(w.Item3.Item4)) &&
                                        (WhereStatus[9] == null || WhereStatus[9].Select(l => l.Item1).Contains(w.Item3.Item5)) && 
                                        w.Item1 != null).Select(w => NewSortHead(NFields, MappingField, MeasInd, MeasList,  w.Item1, w.Item2, w.Item3, ShtDicVal.Item2, WrkBkDicVal.Item2, false));
                        }
                    }
                }
            }
            // Callers always get a sequence, empty when no data could be read.
            return Res != null ? Res : new List<object[]>();
        }

        /// <summary>
        /// Builds one output row from a cell. Res[0] holds the measure name, Res[1] the value, and
        /// Res[2..NFields+1] the requested dimensions in DimsList order, as MappingField directs.
        /// Header positions index the Status list of the matching axis dictionary's selection.
        /// Item1 of a Status entry also serves as the index into MeasList for the measures
        /// dictionary.
        /// </summary>
        private object[] NewSortHead(int NFields, int[] MappingField, ValueTuple<bool,int> MeasInd, List<MShDicValue> MeasList, object Data,
            ValueTuple<int, int, int, int, int> Data_XHead, ValueTuple<int, int, int, int, int> Data_YHead, object ShtVal, object WrkBkVal, bool IsId)
        {
            // Two leading columns (measure name and value) come before the NFields dimension
            // columns.
            object[] Res = new object[NFields + 2];
            Res[1] = Data;
            // MeasInd picks which axis and position hold the measures. The row's header position
            // there chooses the Status entry, and that entry's Item1 picks the measure whose
            // AttrVals[6] is used as the name. If Item2 is outside 0-4, Res[0] is null.
            if (MeasInd.Item1 && MeasInd.Item2 == 0)
                Res[0] = (string)MeasList[AxisX.Dics[0].Selection.Status[Data_XHead.Item1].Item1].AttrVals[6];
            else if (MeasInd.Item1 && MeasInd.Item2 == 1)
                Res[0] = (string)MeasList[AxisX.Dics[1].Selection.Status[Data_XHead.Item2].Item1].AttrVals[6];
            else if (MeasInd.Item1 && MeasInd.Item2 == 2)
                Res[0] = (string)MeasList[AxisX.Dics[2].Selection.Status[Data_XHead.Item3].Item1].AttrVals[6];
            else if (MeasInd.Item1 && MeasInd.Item2 == 3)
                Res[0] = (string)MeasList[AxisX.Dics[3].Selection.Status[Data_XHead.Item4].Item1].AttrVals[6];
            else if (MeasInd.Item1 && MeasInd.Item2 == 4)
                Res[0] = (string)MeasList[AxisX.Dics[4].Selection.Status[Data_XHead.Item5].Item1].AttrVals[6];
            else if (!MeasInd.Item1 && MeasInd.Item2 == 0)
                Res[0] = (string)MeasList[AxisY.Dics[0].Selection.Status[Data_YHead.Item1].Item1].AttrVals[6];
            else if (!MeasInd.Item1 && MeasInd.Item2 == 1)
                Res[0] = (string)MeasList[AxisY.Dics[1].Selection.Status[Data_YHead.Item2].Item1].AttrVals[6];
            else if (!MeasInd.Item1 && MeasInd.Item2 == 2)
                Res[0] = (string)MeasList[AxisY.Dics[2].Selection.Status[Data_YHead.Item3].Item1].AttrVals[6];
            else if (!MeasInd.Item1 && MeasInd.Item2 == 3)
                Res[0] = (string)MeasList[AxisY.Dics[3].Selection.Status[Data_YHead.Item4].Item1].AttrVals[6];
            else if (!MeasInd.Item1 && MeasInd.Item2 == 4)
                Res[0] = (string)MeasList[AxisY.Dics[4].Selection.Status[Data_YHead.Item5].Item1].AttrVals[6];
            else
                Res[0] = null;
            // In Id mode the dimension columns get Item1 of the Status entry, and the sheet and
            // workbook columns get the indexes computed in GetMeasureData.
            if (IsId)
            {
                for (int FieldCounter = 0; FieldCounter < NFields; FieldCounter++)
                {
                    if (MappingField[FieldCounter] < 0)
                        Res[FieldCounter + 2] = null;
                    else if (MappingField[FieldCounter] == 0)
                        Res[FieldCounter + 2] = AxisX.Dics[0].Selection.Status[Data_XHead.Item1].Item1;
                    else if (MappingField[FieldCounter] == 1)
                        Res[FieldCounter + 2] = AxisX.Dics[1].Selection.Status[Data_XHead.Item2].Item1;
                    else if (MappingField[FieldCounter] == 2)
                        Res[FieldCounter + 2] = AxisX.Dics[2].Selection.Status[Data_XHead.Item3].Item1;
                    else if (MappingField[FieldCounter] == 3)
                        Res[FieldCounter + 2] = AxisX.Dics[3].Selection.Status[Data_XHead.Item4].Item1;
                    else if (MappingField[FieldCounter] == 4)
                        Res[FieldCounter + 2] = AxisX.Dics[4].Selection.Status[Data_XHead.Item5].Item1;
                    else if (MappingField[FieldCounter] == 5)
                        Res[FieldCounter + 2] = AxisY.Dics[0].Selection.Status[Data_YHead.Item1].Item1;
                    else if (MappingField[FieldCounter] == 6)
                        Res[FieldCounter + 2] = AxisY.Dics[1].Selection.Status[Data_YHead.Item2].Item1;
                    else if (MappingField[FieldCounter] == 7)
                        Res[FieldCounter + 2] = AxisY.Dics[2].Selection.Status[Data_YHead.Item3].Item1;
                    else if (MappingField[FieldCounter] == 8)
                        Res[FieldCounter + 2] = AxisY.Dics[3].Selection.Status[Data_YHead.Item4].Item1;
                    else if (MappingField[FieldCounter] == 9)
                        Res[FieldCounter + 2] = AxisY.Dics[4].Selection.Status[Data_YHead.Item5].Item1;
                    else if (MappingField[FieldCounter] == 10)
                        Res[FieldCounter + 2] = ShtVal;
                    else if (MappingField[FieldCounter] == 11)
                        Res[FieldCounter + 2] = WrkBkVal;
                    else
                        Res[FieldCounter + 2] = null;
                }
            }
            else
            {
                // In value mode a negative header position gives null. The measures dictionary's
                // column repeats the measure name from AttrVals[6], other dictionaries give Item2
                // of the Status entry, and the sheet and workbook columns get the value codes as
                // passed.
                for (int FieldCounter = 0; FieldCounter < NFields; FieldCounter++)
                {
                    if (MappingField[FieldCounter] < 0)
                        Res[FieldCounter + 2] = null;
                    else if (MappingField[FieldCounter] == 0)
                        Res[FieldCounter + 2] = Data_XHead.Item1 >= 0 ? (MeasInd.Item1 && MeasInd.Item2 == 0 ? (string)MeasList[AxisX.Dics[0].Selection.Status[Data_XHead.Item1].Item1].AttrVals[6] : AxisX.Dics[0].Selection.Status[Data_XHead.Item1].Item2) : null;
                    else if (MappingField[FieldCounter] == 1)
                        Res[FieldCounter + 2] = Data_XHead.Item2 >= 0 ? (MeasInd.Item1 && MeasInd.Item2 == 1 ? (string)MeasList[AxisX.Dics[1].Selection.Status[Data_XHead.Item2].Item1].AttrVals[6] : AxisX.Dics[1].Selection.Status[Data_XHead.Item2].Item2) : null;
                    else if (MappingField[FieldCounter] == 2)
                        Res[FieldCounter + 2] = Data_XHead.Item3 >= 0 ? (MeasInd.Item1 && MeasInd.Item2 == 2 ? (string)MeasList[AxisX.Dics[2].Selection.Status[Data_XHead.Item3].Item1].AttrVals[6] : AxisX.Dics[2].Selection.Status[Data_XHead.Item3].Item2) : null;
                    else if (MappingField[FieldCounter] == 3)
                        Res[FieldCounter + 2] = Data_XHead.Item4 >= 0 ? (MeasInd.Item1 && MeasInd.Item2 == 3 ? (string)MeasList[AxisX.Dics[3].Selection.Status[Data_XHead.Item4].Item1].AttrVals[6] : AxisX.Dics[3].Selection.Status[Data_XHead.Item4].Item2) : null;
                    else if (MappingField[FieldCounter] == 4)
                        Res[FieldCounter + 2] = Data_XHead.Item5 >= 0 ? (MeasInd.Item1 && MeasInd.Item2 == 4 ? (string)MeasList[AxisX.Dics[4].Selection.Status[Data_XHead.Item5].Item1].AttrVals[6] : AxisX.Dics[4].Selection.Status[Data_XHead.Item5].Item2) : null;
                    else if (MappingField[FieldCounter] == 5)
                        Res[FieldCounter + 2] = Data_YHead.Item1 >= 0 ? (!MeasInd.Item1 && MeasInd.Item2 == 0 ? (string)MeasList[AxisY.Dics[0].Selection.Status[Data_YHead.Item1].Item1].AttrVals[6] : AxisY.Dics[0].Selection.Status[Data_YHead.Item1].Item2) : null;
                    else if (MappingField[FieldCounter] == 6)
                        Res[FieldCounter + 2] = Data_YHead.Item2 >= 0 ? (!MeasInd.Item1 && MeasInd.Item2 == 1 ? (string)MeasList[AxisY.Dics[1].Selection.Status[Data_YHead.Item2].Item1].AttrVals[6] : AxisY.Dics[1].Selection.Status[Data_YHead.Item2].Item2) : null;
                    else if (MappingField[FieldCounter] == 7)
                        Res[FieldCounter + 2] = Data_YHead.Item3 >= 0 ? (!MeasInd.Item1 && MeasInd.Item2 == 2 ? (string)MeasList[AxisY.Dics[2].Selection.Status[Data_YHead.Item3].Item1].AttrVals[6] : AxisY.Dics[2].Selection.Status[Data_YHead.Item3].Item2) : null;
                    else if (MappingField[FieldCounter] == 8)
                        Res[FieldCounter + 2] = Data_YHead.Item4 >= 0 ? (!MeasInd.Item1 && MeasInd.Item2 == 3 ? (string)MeasList[AxisY.Dics[3].Selection.Status[Data_YHead.Item4].Item1].AttrVals[6] : AxisY.Dics[3].Selection.Status[Data_YHead.Item4].Item2) : null;
                    else if (MappingField[FieldCounter] == 9)
                        Res[FieldCounter + 2] = Data_YHead.Item5 >= 0 ? (!MeasInd.Item1 && MeasInd.Item2 == 4 ? (string)MeasList[AxisY.Dics[4].Selection.Status[Data_YHead.Item5].Item1].AttrVals[6] : AxisY.Dics[4].Selection.Status[Data_YHead.Item5].Item2) : null;
                    else if (MappingField[FieldCounter] == 10)
                        Res[FieldCounter + 2] = ShtVal;
                    else if (MappingField[FieldCounter] == 11)
                        Res[FieldCounter + 2] = WrkBkVal;
                    else
                        Res[FieldCounter + 2] = null;
                }
            }
            // The array is newly built for each call, so every row of the result is a separate
            // array.
            return Res;
        }
        # endregion
    }
}
