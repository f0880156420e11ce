/*
 * Holds the layout of a two-axis data table built from an MShArea. For each axis it keeps the list
 * of header elements, each a combination of positions in the axis dimensions' limited selections.
 * It also keeps a map from each element's tuple of status codes to its position, and the cell
 * values in Data, indexed by X position then Y position. The MShArea constructor builds both
 * headers through SetDataHead, then records where the measures dimension sits and which header
 * slot each other dimension reads from. GetHeader turns a header into display cells, GetDataValue
 * reads a cell by code tuples, and the two GetRelocationData methods compare a fresh header with
 * an older one so existing elements can be matched, inserted or removed. ChangeCodes renames
 * dictionary and measure codes in the stored keys, and Copy and Clone make independent copies.
 */
using ElveBex.MSHData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelTools = Microsoft.Office.Tools.Excel;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Marked Serializable; the Newtonsoft attributes below shape its JSON form, and the
    /// NonSerialized fields are refilled by GetDics, the MShArea constructor or Copy.
    /// </summary>
    [Serializable()]
    public class MShDataTable
    {
        /// <summary>
        /// Флаг показателя
        /// </summary>
        public (bool X, int ind) MeasInd { get; set; }
        /// <summary>
        /// Количество измерений по оси Х
        /// </summary>
        public int NDicX { get; set; } = 0;
        /// <summary>
        /// Количество измерений по Y
        /// </summary>
        public int NDicY { get; set; } = 0;
        /// <summary>
        /// Количество элементов по оси Х
        /// </summary>
        public int NElemX { get; set; } = 0;
        /// <summary>
        /// Количество элементов по оси Y
        /// </summary>
        public int NElemY { get; set; } = 0;
        /// <summary>
        /// Keyed by dictionary code; each entry records the axis, the dimension's position N on it
        /// and the limited copy of its selection that the header indices point into, which
        /// GetHeader reads back by N.
        /// </summary>
        public Dictionary<string, MShTableDataDic> TblDics { get; set; } = new Dictionary<string, MShTableDataDic>();
        /// <summary>
        /// One entry per X header element, in order: the position of the chosen status in each X
        /// dimension's limited selection, first dimension in Col1, with -1 in columns beyond NDicX;
        /// this order gives Data's first index.
        /// </summary>
        public List<(int Col1, int Col2, int Col3, int Col4, int Col5)> Data_XHead { get; set; } = new List<(int Col1, int Col2, int Col3, int Col4, int Col5)>();
        /// <summary>
        /// Maps the status-code tuple of an X element (null past NDicX) to its position in
        /// Data_XHead; if two elements share a code tuple, the later position wins.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Dictionary<(string, string, string, string, string), int> Data_XInd { get; set; } = new Dictionary<(string, string, string, string, string), int>();
        /// <summary>
        /// Same as Data_XHead for the Y axis; its order gives Data's second index.
        /// </summary>
        public List<(int Col1, int Col2, int Col3, int Col4, int Col5)> Data_YHead { get; set; } = new List<(int Col1, int Col2, int Col3, int Col4, int Col5)>();
        /// <summary>
        /// Y counterpart of Data_XInd, used by GetDataValue to find the second index.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Dictionary<(string, string, string, string, string), int> Data_YInd { get; set; } = new Dictionary<(string, string, string, string, string), int>();
        // JSON keeps the two indexes as key/value pairs: a tuple key written as a property name can't be read back
        [Newtonsoft.Json.JsonProperty("Data_XInd")]
        private KeyValuePair<(string, string, string, string, string), int>[] Data_XIndPairs { get => Data_XInd?.ToArray(); set => Data_XInd = value?.ToDictionary(p => p.Key, p => p.Value); }
        [Newtonsoft.Json.JsonProperty("Data_YInd")]
        private KeyValuePair<(string, string, string, string, string), int>[] Data_YIndPairs { get => Data_YInd?.ToArray(); set => Data_YInd = value?.ToDictionary(p => p.Key, p => p.Value); }
        public List<(int, int)> IsMshFormula { get; set; } = new List<(int, int)>();
        /// <summary>
        /// Cell values indexed [X position, Y position]; when one axis has no dimensions
        /// GetDataValue reads index 0 on it. Both constructors leave it null.
        /// </summary>
        public object[,] Data { get; set; } = null;

        /// <summary>
        /// Cache for GetDics, filled from the area on the first call for each axis.
        /// </summary>
        [NonSerialized]
        public List<MShDictionary> DicsX = null;
        [NonSerialized]
        public List<MShDictionary> DicsY = null;
        /// <summary>
        /// One entry per non-measure dimension, X dimensions first: axis flag, position on that
        /// axis, and Area 0 for X or 1 for Y, which picks the HeadsVals entry in GetDicsVals and
        /// GetDicsSelsInd. Ten slots cap the number of such dimensions; only the MShArea
        /// constructor fills it and Copy duplicates it.
        /// </summary>
        [NonSerialized]
        (bool IsX, int N, int Area)[] DicValsPrepair = new (bool, int, int)[10];

        /// <summary>
        /// Leaves every field at its initial value; Clone uses it before Copy fills the fields.
        /// </summary>
        public MShDataTable() { }
        public MShDataTable(MShArea Area)
        {
            // The counts have to be set before SetDataHead, which sizes its index arrays and loops
            // from NDicX and NDicY.
            NDicX = Area.AxisX.Dics.Count();
            NDicY = Area.AxisY.Dics.Count();

            //Заполнение заголовка данных
            SetDataHead(Area, true);
            SetDataHead(Area, false);

            int i = 0;
            //Определение принадлежнлсти показателей оси
            var M = Area.AxisX.Dics.FindIndex(d=> d.Selection.DicCode.Equals(Properties.Settings.Default.MeasuresCode));
            if (M >= 0)
                MeasInd = (true, M);
            else
                MeasInd = (false, Area.AxisY.Dics.FindIndex(d=>d.Selection.DicCode.Equals(Properties.Settings.Default.MeasuresCode)));

            // Walks the X dimensions, then the Y ones, skipping the measures dimension, and stops
            // after NDicX + NDicY - 1 entries. Example: X = [measures, region] and Y = [period]
            // give the entries (true, 1, 0) and (false, 0, 1).
            bool IsX = NDicX > 0;
            int NDim = IsX ? NDicX : NDicY;
            var Dics = IsX ? Area.AxisX.Dics : Area.AxisY.Dics;
            int N = 0, Ar = 0;
            while (i < NDicX + NDicY - 1)
            {
                if (!Dics[N].Selection.DicCode.Equals(Properties.Settings.Default.MeasuresCode))
                    DicValsPrepair[i++] = (IsX, N, Ar);
                N++;

                // Past the last dimension of the current axis, continue with Y and raise Ar so
                // later lookups read the Y header tuple, HeadsVals[1].
                if (N >= NDim)
                {
                    Dics = Area.AxisY.Dics;
                    NDim = NDicY;
                    N = 0;
                    IsX = false;
                    Ar++;
                }
            }
        }
        /// <summary>
        /// Enumerates every combination of statuses of the axis dimensions, keeps the ones the axis
        /// filter accepts, and appends them to the axis header and index; with no model or no
        /// dimensions it does nothing, and the element count stays 0.
        /// </summary>
        private void SetDataHead(MShArea Area, bool IsX)
        {
            var Head = IsX ? Data_XHead : Data_YHead;
            var Ind = IsX ? Data_XInd : Data_YInd;
            var Axis = IsX ? Area.AxisX : Area.AxisY;
            var As = Axis.Dics;
            int NDim = IsX ? NDicX : NDicY;

            if ((Area.FModel.Model != null) && (NDim>0))
            {
                #region | Формируем Заголовок

                // Income dictionaries built from the axis selections, handed to the filter
                // expression when it is initialised.
                MSHIncomeDics dics = new MSHIncomeDics(Area.FModel, As.Select(d => d.Selection).ToList(), Area.WrkBkDic, Area.ShtDic);
                MShSelection sel;
                int[] inds = new int[NDim], Size = new int[NDim];
                List<(int, string)>[] Stas = new List<(int, string)>[NDim];
                bool areStas = true;
                for (int d = 0; d < NDim; d++)
                {
                    sel = new MShSelection();

                    // limit is applied to a copy of the area's selection, and the header indices
                    // point into that limited status list, not the area's own.
                    As[d].Selection.Copy(sel);
                    sel.limit(Area.FModel, true);

                    // GetHeader later finds this limited selection again by axis flag and N.
                    TblDics[As[d].Selection.DicCode] = new MShTableDataDic() { IsX = IsX, N = d, Selection = sel };


                    inds[d] = 0;
                    Size[d] = sel.Status.Count();
                    // One empty selection empties the whole axis: areStas = false skips the
                    // enumeration and the element count stays 0.
                    if (Size[d] > 0)
                        Stas[d] = sel.Status;
                    else
                        areStas = false;
                }
                int num = 0;
                // Unused slots keep -1 and their status stays null, so tuples for fewer than five
                // dimensions are always padded the same way as the index keys.
                int[] head = new int[] { -1, -1, -1, -1, -1 };
                (int, int, int, int, int) headT;
                string[] statuses = new string[5];
                bool res;

                MShError error = new MShError();
                
                if (Axis.FilterExpression != null)
                   Axis.FilterExpression.FilterExpressionInit(Area.FModel, dics, error, StopAfterErrors: true);

                // Odometer over inds with the last dimension changing fastest: sizes 2 and 3 yield
                // (0,0), (0,1), (0,2), (1,0), (1,1), (1,2), numbered 0 to 5 when no filter is set.
                while (areStas && (error.ErrCode == 0))
                {
                    for (int d=0;d<NDim;d++)
                    {
                        head[d] = inds[d];
                        statuses[d] = Stas[d][inds[d]].Item2;
                    }
                    headT = (head[0], head[1], head[2], head[3], head[4]);
                        
                    if (Axis.FilterExpression == null)
                    {
                        Head.Add(headT);
                        Ind[(statuses[0], statuses[1], statuses[2], statuses[3], statuses[4])] = num;
                        num++;
                    }
                    else
                    {
                        // The filter receives the index tuple, not the codes; any non-bool result
                        // counts as a rejection, and an error set during evaluation also ends the
                        // loop.
                        var res_ = Axis.FilterExpression.Result(headT);//(Head - индексы по измерениям)
                        if (res_ is bool)
                            res = (bool)res_;
                        else
                            res = false;
                        if (res && (error.ErrCode == 0))
                        {
                            Head.Add(headT);
                            Ind[(statuses[0], statuses[1], statuses[2], statuses[3], statuses[4])] = num;
                            num++;
                        }
                    }

                    // Carries from the last dimension leftwards; once the first dimension runs
                    // past its size, every combination has been visited.
                    for (int d = NDim - 1; d >= 0; d--)
                    {
                        inds[d]++;
                        if (inds[d]<Size[d])
                        {
                            break;
                        }
                        else
                        {
                            if (inds[0] >= Size[0])
                            {
                                areStas = false;
                                break;
                            }
                            else
                                inds[d] = 0;
                        }
                    }
                }

                // num counts only kept elements, so with a filter the element count can be smaller
                // than the product of the sizes.
                if (IsX)
                    NElemX = num;
                else
                    NElemY = num;
                #endregion
            }
        }
        /// <summary>
        /// Builds header cells for an axis. For X it makes one row per header element and one
        /// column per displayed field across all dimensions; for Y the same, transposed. Returns
        /// null when the axis has no dimensions or the area is null.
        /// </summary>
        public object[,] GetHeader(bool IsX, MShArea Ar)
        {
            string err;
            object[,] Mas = null;


            int NDim = IsX ? NDicX : NDicY;
            if ((NDim > 0) && (Ar != null))
            {
                var Fs = new List<MShDicField>[5];
                MShSelection[] Sels = new MShSelection[5];
                List<(int, int, int, int, int)> Head;

                // Places the limited selections stored by SetDataHead at their dimension
                // positions, so Vs holds the same status lists the header indices were built
                // against.
                foreach (var d in TblDics)
                    if (d.Value.IsX == IsX)
                        Sels[d.Value.N] = d.Value.Selection;

                Head = IsX ? Data_XHead : Data_YHead;

                if ((Head != null) && (NDim > 0))
                {
                    MShDictionary Dict, DicRefs;
                    MShDictionary[] Ds = new MShDictionary[NDim];
                    List<(int, string)>[] Vs = new List<(int, string)>[NDim];
                    bool areRefs = false;
                    int numFld = 0;


                    Dictionary<MShDicField, MShDictionary> RefD = new Dictionary<MShDicField, MShDictionary>();
                    for (int d = 0; d < NDim; d++)
                    {
                        // Ds[d] is set only when the model holds a dictionary with that code.
                        if (Ar.FModel.Model.Dictionaries.TryGetValue(Sels[d].DicCode, out Dict))
                            Ds[d] = Dict;

                        Vs[d] = Sels[d].Status;
                        // Fields come from the area's axis formats; numFld sums them over all
                        // dimensions and is the width of one header element.
                        Fs[d] = IsX ? Ar.AxisX.Dics[d].DicFormat.DicFields : Ar.AxisY.Dics[d].DicFormat.DicFields;
                        numFld += Fs[d].Count();


                        foreach (var f in Fs[d])
                        {
                            // An attribute field that refers to another dictionary gets that
                            // dictionary in RefD so GetDicField can resolve the referenced value.
                            // That dictionary is loaded first when it is not loaded yet, the model
                            // has a version, and the area's model equals RepositoryDev or
                            // RepositoryAdmin.
                            if (f.FieldType.Equals("DIC_ATTRIBUTE"))
                            {
                                if ((f.AttrInd >= 0) && (Dict.AttrList[f.AttrInd] != null) && Ar.FModel.Model.Dictionaries.TryGetValue(Dict.AttrList[f.AttrInd].DicCode, out DicRefs))
                                {
                                    RefD[f] = DicRefs;

                                    if (!DicRefs.IsLoaded && Ar.FModel.Model.Vers != null && (Globals.ThisAddIn.RepositoryDev.Equals(Ar.FModel) || Globals.ThisAddIn.RepositoryAdmin.Equals(Ar.FModel)))
                                        DicRefs.Load(Ar.FModel.Model.Vers.ValCode, out err);

                                    areRefs = true;
                                }
                            }
                        }
                    }

                    // Example: an X axis with 4 elements whose dimensions show 2 and 1 fields
                    // gives a 4 x 3 array; a Y axis of the same shape gives 3 x 4.
                    Mas = new object[IsX ? Head.Count() : numFld, IsX ? numFld : Head.Count()];

                    int[] inds = new int[5];
                    int hCount = Head.Count();
                    for (int h = 0; h < hCount; h++)
                    {
                        inds[0] = Head[h].Item1;
                        inds[1] = Head[h].Item2;
                        inds[2] = Head[h].Item3;
                        inds[3] = Head[h].Item4;
                        inds[4] = Head[h].Item5;

                        int numLst = 0;
                        for (int d = 0; d < NDim; d++)
                        {
                            // Each dimension's fields fill consecutive positions numLst: with 2
                            // and 1 fields, the first dimension writes positions 0 and 1 and the
                            // second writes position 2.
                            var v = Ds[d].GetDicVal(Vs[d][inds[d]]);

                            foreach (var f in Fs[d])
                            {
                                // A replacement text for the value code takes precedence over the
                                // field's own value.
                                if (f.ReplacementDict != null && f.ReplacementDict.TryGetValue(v.ValCode, out string V))
                                {
                                    if (IsX)
                                        Mas[h, numLst] = V;
                                    else
                                        Mas[numLst, h] = V;
                                }

                                else
                                {
                                    if (IsX)
                                    {
                                        if (areRefs && RefD.TryGetValue(f, out DicRefs))
                                            Mas[h, numLst] = v.GetDicField(f, DicRefs);
                                        else
                                            Mas[h, numLst] = v.GetDicField(f, null);
                                    }
                                    else
                                    {
                                        if (areRefs && RefD.TryGetValue(f, out DicRefs))
                                            Mas[numLst, h] = v.GetDicField(f, DicRefs);
                                        else
                                            Mas[numLst, h] = v.GetDicField(f, null);
                                    }
                                }

                                numLst++;
                            }
                        }
                    }
                }
            }

            return Mas;
        }
        /// <summary>
        /// Returns the area's dictionaries for an axis and asks the area only on the first call;
        /// later calls return the cache even if a different area is passed.
        /// </summary>
        public List<MShDictionary> GetDics(bool IsX, MShArea Area)
        {
            var Dics = IsX ? DicsX : DicsY;
            if (Dics == null)
            {
                if (IsX)
                    Dics = DicsX = Area.GetDics(IsX);
                else
                    Dics = DicsY = Area.GetDics(IsX);
            }

            return Dics;
        }
        /// <summary>
        /// Fills DicsVals in place with the selected status of each non-measure dimension,
        /// following DicValsPrepair: Area picks the header tuple in HeadsVals (0 for X, 1 for Y),
        /// and N picks its component (aX for N 0, X0 for 1, and so on). With the constructor's
        /// example, HeadsVals (2, 5, ...) and (3, ...) give AxisX.Dics[1] status [5] and
        /// AxisY.Dics[0] status [3]. DicsVals needs at least NDicX + NDicY - 1 slots.
        /// </summary>
        public (int, string)[] GetDicsVals(MShArea Area, (int, string)[] DicsVals, params (int aX, int X0, int X1, int X2, int X3)[] HeadsVals)
        {
            for (int i = 0; i < NDicX + NDicY - 1; i++)
            {
                if (DicValsPrepair[i].IsX)
                {
                    DicsVals[i] = Area.AxisX.Dics[DicValsPrepair[i].N].Selection
                        .Status[DicValsPrepair[i].N == 0 ? HeadsVals[DicValsPrepair[i].Area].aX : DicValsPrepair[i].N == 1 ? HeadsVals[DicValsPrepair[i].Area].X0 : DicValsPrepair[i].N == 2 ? HeadsVals[DicValsPrepair[i].Area].X1 : DicValsPrepair[i].N == 3 ? HeadsVals[DicValsPrepair[i].Area].X2 : DicValsPrepair[i].N == 4 ? HeadsVals[DicValsPrepair[i].Area].X3 : 0];
                }
                else
                {
                    DicsVals[i] = Area.AxisY.Dics[DicValsPrepair[i].N].Selection
                        .Status[DicValsPrepair[i].N == 0 ? HeadsVals[DicValsPrepair[i].Area].aX : DicValsPrepair[i].N == 1 ? HeadsVals[DicValsPrepair[i].Area].X0 : DicValsPrepair[i].N == 2 ? HeadsVals[DicValsPrepair[i].Area].X1 : DicValsPrepair[i].N == 3 ? HeadsVals[DicValsPrepair[i].Area].X2 : DicValsPrepair[i].N == 4 ? HeadsVals[DicValsPrepair[i].Area].X3 : 0];
                }
            }

            return DicsVals;
        }
        /// <summary>
        /// Same walk as GetDicsVals, but it stores the status positions themselves instead of the
        /// statuses.
        /// </summary>
        public int[] GetDicsSelsInd(MShArea Area, int[] DicsSelsInd, params (int aX, int X0, int X1, int X2, int X3)[] HeadsVals)
        {
            for (int i = 0; i < NDicX + NDicY - 1; i++)
            {
                if (DicValsPrepair[i].IsX)
                {
                    DicsSelsInd[i] = DicValsPrepair[i].N == 0 ? HeadsVals[DicValsPrepair[i].Area].aX : DicValsPrepair[i].N == 1 ? HeadsVals[DicValsPrepair[i].Area].X0 : DicValsPrepair[i].N == 2 ? HeadsVals[DicValsPrepair[i].Area].X1 : DicValsPrepair[i].N == 3 ? HeadsVals[DicValsPrepair[i].Area].X2 : DicValsPrepair[i].N == 4 ? HeadsVals[DicValsPrepair[i].Area].X3 : 0;
                }
                else
                {
                    DicsSelsInd[i] = DicValsPrepair[i].N == 0 ? HeadsVals[DicValsPrepair[i].Area].aX : DicValsPrepair[i].N == 1 ? HeadsVals[DicValsPrepair[i].Area].X0 : DicValsPrepair[i].N == 2 ? HeadsVals[DicValsPrepair[i].Area].X1 : DicValsPrepair[i].N == 3 ? HeadsVals[DicValsPrepair[i].Area].X2 : DicValsPrepair[i].N == 4 ? HeadsVals[DicValsPrepair[i].Area].X3 : 0;
                }
            }

            return DicsSelsInd;
        }

        /// <summary>
        /// Diffs the current header of an axis against an older one, matching elements by status
        /// codes. It returns edits of the form (old position, number of new elements inserted
        /// there, number of old elements just before it removed). It returns null when an old
        /// element being skipped still matches a later new element, which means the order changed
        /// rather than elements only being added or removed.
        /// </summary>
        public List<(int, int, int)> GetRelocationData1(bool IsX, List<(int, string)>[] Status, List<(int, int, int, int, int)> OldData_Head, List<(int, string)>[] OldStatus)
        {
            List<(int, int, int)> res = new List<(int, int, int)>();
            int NElem = IsX ? NElemX : NElemY; //Количество элеменов текущих
            int Old_NElem = OldData_Head.Count(); //Количество элементов прежних
            int NDic = IsX ? NDicX : NDicY;//Колиство измерений
            var head = IsX ? Data_XHead : Data_YHead;
            bool Find, ok = true;
            int i = 0; //Для DataTable
            int i1 = 0; //Для OldDataTable
            int k;
            int nAdd = 0;

            // Example: old [A, B, C], new [A, C, D]. A matches. C is found at old 2 and B matches
            // nothing later, giving (2, 0, 1). The loop ends with one new element left, giving (3,
            // 1, 0).
            while ((i < NElem) && (i1 < Old_NElem) && ok)
            {
                // A match first flushes the pending insertions so they land before this old
                // element.
                if (HeadElemCompare(head[i], OldData_Head[i1], Status, OldStatus, NDic))
                {
                    if (nAdd > 0)
                    {
                        res.Add((i1, nAdd, 0));
                        nAdd = 0;
                    }
                    i1++;
                }
                else
                {
                    // Otherwise look ahead in the old header; a new element found nowhere ahead is
                    // counted as an insertion.
                    Find = false;
                    k = i1 + 1;
                    while (k < Old_NElem && !Find)
                    {
                        Find = HeadElemCompare(head[i], OldData_Head[k], Status, OldStatus, NDic);

                        if (!Find)
                            k++;
                    }

                    if (Find)
                    {
                        // Order check: none of the old elements being skipped may match a new
                        // element from i onward.
                        for (var tv = i1; tv < k && ok; tv++)
                            for (var sv = i; sv < NElem && ok; sv++)
                                ok = !HeadElemCompare(head[sv], OldData_Head[tv], Status, OldStatus, NDic);

                        if (ok)
                        {
                            res.Add((k, nAdd, k - i1));
                            nAdd = 0;
                            i1 = k + 1;
                        }
                    }
                    else
                        nAdd++;
                }



                i++;
            }
            // New elements the loop didn't reach are appended as insertions, and old ones it
            // didn't reach are removed by the final edit; two empty headers give an empty list.
            nAdd = nAdd + NElem - i;


            if (ok && ((nAdd > 0) || (i1 < Old_NElem)))
                res.Add((Old_NElem, nAdd, Old_NElem - i1));

            return ok ? res : null;
        }
        /// <summary>
        /// For each current element, finds the first old element with the same codes and extends
        /// the match while the following elements also match, returning (new start, old start, old
        /// end inclusive). Current elements with no match produce no entry. Example: new [A, B, X]
        /// and old [Z, A, B] give only (0, 1, 2).
        /// </summary>
        public List<(int, int, int)> GetRelocationData2(bool IsX, List<(int, string)>[] Status, List<(int, int, int, int, int)> OldData_Head, List<(int, string)>[] OldStatus)
        {
            int NElem = IsX ? NElemX : NElemY; //Количество элеменов текущих
            int Old_NElem = OldData_Head.Count(); //Количество элементов прежних
            int NDic = IsX ? NDicX : NDicY;//Колиство измерений
            var head = IsX ? Data_XHead : Data_YHead;
            List<(int, int, int)> result = new List<(int, int, int)>();
            bool ok;
            int k;

            for (int i = 0; i < NElem; i++)
            {
                ok = false;
                for (int j = 0; !ok && j < Old_NElem; j++)
                {
                    // The assignment inside the condition ends the j loop right after the first
                    // match.
                    if (ok = HeadElemCompare(head[i], OldData_Head[j], Status, OldStatus, NDic))
                    {
                        k = 1;
                        while (i + k < NElem && j + k < Old_NElem && HeadElemCompare(head[i + k], OldData_Head[j + k], Status, OldStatus, NDic))
                            k++;
                        result.Add((i, j, j+k-1));
                        // Skips the matched run; the loop's own i++ then moves past its last
                        // element.
                        i += k - 1;
                    }
                }
             }

            return result;
        }

        /// <summary>
        /// Two header elements are equal when their status codes match in each of the first NDic
        /// dimensions. An index past its status list makes them unequal, and so does an NDic
        /// outside 1 to 5. Positions beyond NDic, which hold -1, are never compared.
        /// </summary>
        private bool HeadElemCompare((int, int, int, int, int) Src, (int, int, int, int, int) Dest,List<(int, string)>[] SrcStatus, List<(int, string)>[] DestStatus, int NDic)
        {
            bool res;
            switch (NDic)
            {
                case 1:
                    res = (Src.Item1 < SrcStatus[0].Count && Dest.Item1 < DestStatus[0].Count && SrcStatus[0][Src.Item1].Item2.Equals(DestStatus[0][Dest.Item1].Item2));
                    break;
                case 2:
                    res = (Src.Item1 < SrcStatus[0].Count && Dest.Item1 < DestStatus[0].Count && SrcStatus[0][Src.Item1].Item2.Equals(DestStatus[0][Dest.Item1].Item2)) &&
                          (Src.Item2 < SrcStatus[1].Count && Dest.Item2 < DestStatus[1].Count && SrcStatus[1][Src.Item2].Item2.Equals(DestStatus[1][Dest.Item2].Item2));
                    break;
                case 3:
                    res = (Src.Item1 < SrcStatus[0].Count && Dest.Item1 < DestStatus[0].Count && SrcStatus[0][Src.Item1].Item2.Equals(DestStatus[0][Dest.Item1].Item2)) &&
                          (Src.Item2 < SrcStatus[1].Count && Dest.Item2 < DestStatus[1].Count && SrcStatus[1][Src.Item2].Item2.Equals(DestStatus[1][Dest.Item2].Item2)) &&
                          (Src.Item3 < SrcStatus[2].Count && Dest.Item3 < DestStatus[2].Count && SrcStatus[2][Src.Item3].Item2.Equals(DestStatus[2][Dest.Item3].Item2));
                    break;
                case 4:
                    res = (Src.Item1 < SrcStatus[0].Count && Dest.Item1 < DestStatus[0].Count && SrcStatus[0][Src.Item1].Item2.Equals(DestStatus[0][Dest.Item1].Item2)) &&
                          (Src.Item2 < SrcStatus[1].Count && Dest.Item2 < DestStatus[1].Count && SrcStatus[1][Src.Item2].Item2.Equals(DestStatus[1][Dest.Item2].Item2)) &&
                          (Src.Item3 < SrcStatus[2].Count && Dest.Item3 < DestStatus[2].Count && SrcStatus[2][Src.Item3].Item2.Equals(DestStatus[2][Dest.Item3].Item2)) &&
                          (Src.Item4 < SrcStatus[3].Count && Dest.Item4 < DestStatus[3].Count && SrcStatus[3][Src.Item4].Item2.Equals(DestStatus[3][Dest.Item4].Item2));
                    break;
                case 5:
                    res = (Src.Item1 < SrcStatus[0].Count && Dest.Item1 < DestStatus[0].Count && SrcStatus[0][Src.Item1].Item2.Equals(DestStatus[0][Dest.Item1].Item2)) &&
                          (Src.Item2 < SrcStatus[1].Count && Dest.Item2 < DestStatus[1].Count && SrcStatus[1][Src.Item2].Item2.Equals(DestStatus[1][Dest.Item2].Item2)) &&
                          (Src.Item3 < SrcStatus[2].Count && Dest.Item3 < DestStatus[2].Count && SrcStatus[2][Src.Item3].Item2.Equals(DestStatus[2][Dest.Item3].Item2)) &&
                          (Src.Item4 < SrcStatus[3].Count && Dest.Item4 < DestStatus[3].Count && SrcStatus[3][Src.Item4].Item2.Equals(DestStatus[3][Dest.Item4].Item2)) &&
                          (Src.Item5 < SrcStatus[4].Count && Dest.Item5 < DestStatus[4].Count && SrcStatus[4][Src.Item5].Item2.Equals(DestStatus[4][Dest.Item5].Item2));
                    break;
                default:
                    res = false;
                    break;

            }
            return res;
        }
        /// <summary>
        /// Rebuilds the code tuple of header element _i, with null past the last dimension, which
        /// is the same shape as the Data_XInd and Data_YInd keys, so the result fits GetDataValue.
        /// Codes are read from the area's current selections, not from TblDics.
        /// </summary>
        public (string, string, string, string, string) GetElementTuple(int _i, MShArea Area, bool IsX = true)
        {
               
            var Dics = IsX ? Area.AxisX.Dics : Area.AxisY.Dics;
            var head = IsX ? Data_XHead : Data_YHead;

            switch (IsX ? NDicX : NDicY)
            {
                case 1:
                    return (Dics[0].Selection.Status[head[_i].Item1].Item2, null, null, null, null);
                case 2:
                    return (Dics[0].Selection.Status[head[_i].Item1].Item2, Dics[1].Selection.Status[head[_i].Item2].Item2, null, null, null);
                case 3:
                    return (Dics[0].Selection.Status[head[_i].Item1].Item2, Dics[1].Selection.Status[head[_i].Item2].Item2,
                        Dics[2].Selection.Status[head[_i].Item3].Item2, null, null);
                case 4:
                    return (Dics[0].Selection.Status[head[_i].Item1].Item2, Dics[1].Selection.Status[head[_i].Item2].Item2,
                        Dics[2].Selection.Status[head[_i].Item3].Item2, Dics[3].Selection.Status[head[_i].Item4].Item2, null);
                case 5:
                    return (Dics[0].Selection.Status[head[_i].Item1].Item2, Dics[1].Selection.Status[head[_i].Item2].Item2,
                        Dics[2].Selection.Status[head[_i].Item3].Item2, Dics[3].Selection.Status[head[_i].Item4].Item2, Dics[4].Selection.Status[head[_i].Item5].Item2);
                default:
                    return (null, null, null, null, null);
            }

        }
        /// <summary>
        /// Looks up both code tuples and returns Data at their positions; with only one axis
        /// populated, the other index is 0. Returns null when Data is null, a tuple is not indexed,
        /// or neither axis has dimensions.
        /// </summary>
        public object GetDataValue((string, string, string, string, string) X, (string, string, string, string, string) Y)
        {
            object ov = null;
            if (Data != null)
            {
                
                if (NDicX>0 && NDicY>0)
                {
                    if (Data_XInd.TryGetValue(X, out int Ix) && Data_YInd.TryGetValue(Y, out int Iy))
                        ov = Data[Ix, Iy];
                }
                else if(NDicX>0)
                {
                    if (Data_XInd.TryGetValue(X, out int Ix))
                        ov = Data[Ix, 0];
                }
                else if(NDicY>0)
                {
                    if (Data_YInd.TryGetValue(Y, out int Iy))
                        ov = Data[0, Iy];
                }
            }
            return ov;
        }
        /// <summary>
        /// Applies code renames. GnMp renames TblDics keys and, with MeasMp, is passed to every
        /// entry; MeasMp renames the measure code inside the index keys of the axis holding the
        /// measures. Returns true if any key or measure code was renamed. Header tuples hold
        /// positions, so they stay as they are.
        /// </summary>
        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
        {
            bool res = false;
            string V, V0, V1;

            var Fs = new Dictionary<string, MShTableDataDic>();
            MShTableDataDic Field;
            foreach (var h in TblDics)
            {
                // Entries are cloned into a new dictionary because their keys may change.
                Field = h.Value.Clone();
                Field.ChangeCodes(GnMp, MeasMp);

                if (GnMp.TryGetValue(h.Key, out V))
                {
                    Fs[V] = Field;
                    res = true;
                }
                else
                    Fs[h.Key] = Field;
            }
            TblDics = Fs;

            if (MeasInd.Item1)
            {
                var Hs = new Dictionary<(string, string, string, string, string), int>();
                foreach (var h in Data_XInd)
                {
                    // Picks the key component at the measures position; positions above 3 read
                    // Item5.
                    V0 = (MeasInd.Item2 == 0 ? h.Key.Item1 : (MeasInd.Item2 == 1 ? h.Key.Item2 : (MeasInd.Item2 == 2 ? h.Key.Item3 : (MeasInd.Item2 == 3 ? h.Key.Item4 : h.Key.Item5))));

                    if (!MeasMp.TryGetValue(V0, out V1))
                        V1 = V0;
                    else
                        res = true;

                    // Replaces only that component; old keys that map to the same new key end with
                    // the position of the later one.
                    Hs[(MeasInd.Item2 == 0 ? V1 : h.Key.Item1, MeasInd.Item2 == 1 ? V1 : h.Key.Item2, MeasInd.Item2 == 2 ? V1 : h.Key.Item3,
                                MeasInd.Item2 == 3 ? V1 : h.Key.Item4, MeasInd.Item2 == 4 ? V1 : h.Key.Item5)] = h.Value;
                }
                Data_XInd = Hs;
            }
            else if (MeasInd.Item2 >= 0)
            {
                // The Y branch runs only when the measures dimension exists, that is, when its
                // position is not -1.
                var Hs = new Dictionary<(string, string, string, string, string), int>();
                foreach (var h in Data_YInd)
                {
                    V0 = (MeasInd.Item2 == 0 ? h.Key.Item1 : (MeasInd.Item2 == 1 ? h.Key.Item2 : (MeasInd.Item2 == 2 ? h.Key.Item3 : (MeasInd.Item2 == 3 ? h.Key.Item4 : h.Key.Item5))));

                    if (!MeasMp.TryGetValue(V0, out V1))
                        V1 = V0;
                    else
                        res = true;

                    Hs[(MeasInd.Item2 == 0 ? V1 : h.Key.Item1, MeasInd.Item2 == 1 ? V1 : h.Key.Item2, MeasInd.Item2 == 2 ? V1 : h.Key.Item3,
                                MeasInd.Item2 == 3 ? V1 : h.Key.Item4, MeasInd.Item2 == 4 ? V1 : h.Key.Item5)] = h.Value;
                }
                Data_YInd = Hs;
            }

            return res;
        }
        /// <summary>
        /// Copies every serialized field plus DicValsPrepair into Dest using new collections.
        /// TblDics entries are cloned, while Data.Clone copies the array but shares its cell
        /// objects. DicsX and DicsY are not copied, so Dest fetches them again through GetDics.
        /// </summary>
        public void Copy(MShDataTable Dest)
        {
            Dest.NDicX = NDicX;
            Dest.NDicY = NDicY;
            Dest.NElemX = NElemX;
            Dest.NElemY = NElemY;
            Dest.MeasInd = MeasInd;
            Dest.TblDics = TblDics == null ? null : TblDics.ToDictionary(x => x.Key, x => x.Value.Clone());
            Dest.Data_XHead = Data_XHead == null ? null : Data_XHead.Select(h => (h.Item1, h.Item2, h.Item3, h.Item4, h.Item5)).ToList();
            Dest.Data_YHead = Data_YHead == null ? null : Data_YHead.Select(h => (h.Item1, h.Item2, h.Item3, h.Item4, h.Item5)).ToList();
            Dest.Data_XInd = Data_XInd == null ? null : Data_XInd.ToDictionary(x => x.Key, x => x.Value);
            Dest.Data_YInd = Data_YInd == null ? null : Data_YInd.ToDictionary(x => x.Key, x => x.Value);
            Dest.IsMshFormula = IsMshFormula == null ? null : IsMshFormula.Select(f => (f.Item1, f.Item2)).ToList();
            Dest.Data = Data == null ? null : Data.Clone() as object[,];
            Dest.DicValsPrepair = DicValsPrepair == null ? null : ((bool, int, int)[])DicValsPrepair.Clone();
        }
        /// <summary>
        /// Empty table filled by Copy.
        /// </summary>
        public MShDataTable Clone()
        {
            MShDataTable Res = new MShDataTable();
            Copy(Res);
            return Res;
        }

        /// <summary>
        /// Значение пустой ячейки области при выгрузке: значение по умолчанию типа данных ячеек
        /// (DataType - код System.TypeCode). У ссылочного или не заданного (0) типа это null, и
        /// выгрузить ли такую ячейку, решает IsNullValue задания.
        /// </summary>
        public static object DefValueForFixed(ArType ArTp, int DataType)
        {
            // Example: DataType 14 (TypeCode.Double) names System.Double and returns a boxed 0.0;
            // 18 (String) names a reference type and returns null; a number with no TypeCode name
            // gives a type name Type.GetType can't resolve, also null.
            Type type = Type.GetType("System." + (TypeCode)DataType);
            return type != null && type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
