/*
 * Computes, for one axis of an area, the display state of each header row. For each dictionary
 * this is its hierarchy level and whether it is a node. It also records runs of rows, kept as
 * inclusive (start, end) spans in ZenviVoExclSelText objects, where nodes, format rules and
 * measure formats apply. AxisExecInit reads the header tuples from the area's execution data, maps
 * each header field column to its dictionary, and fills Level, IsNodeDic, IsNodeClosedDic and the
 * span sets. NodeStatusChange toggles one node open or closed and derives which following rows
 * become hidden or shown. It relies on the arrays AxisExecInit built and uses GetDicIndByHead to
 * turn a header column into a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace ElveBex.DraroTro
{
    public class ZenviVoAxisExec
    {
        /// <summary>
        /// Selects which axis of the area this object describes: AxisX and the X header tuples when
        /// true, AxisY and the Y header tuples when false.
        /// </summary>
        public bool IsX { get; set; }
        /// <summary>
        /// Hierarchy depth per header row and dictionary, indexed [row, dictionary]. It is 0 when
        /// the dictionary has no resolved hierarchy, and null when there are no rows.
        /// </summary>
        public int[,] Level { get; set; } = null;
        /// <summary>
        /// One array per dictionary, null when the dictionary has no hierarchy code. Each entry is
        /// -1 for a row that is not a node; otherwise it holds the hierarchy index later used by
        /// NodeStatusChange.
        /// </summary>
        public List<int[]> IsNodeDic { get; set; } = new List<int[]>();
        /// <summary>
        /// Per dictionary and row, whether that node is closed. AxisExecInit resets every entry to
        /// false and NodeStatusChange toggles them.
        /// </summary>
        public List<bool[]> IsNodeClosedDic { get; set; } = new List<bool[]>();
        /// <summary>
        /// Maps each header field column to its dictionary index. It has one entry per DicField, in
        /// dictionary order.
        /// </summary>
        public List<int> HIndToDInd { get; set; } = new List<int>();
        /// <summary>
        /// Per dictionary, the runs of rows marked as nodes, positioned at that dictionary's first
        /// field column and field count.
        /// </summary>
        public ZenviVoExclSelText[] DicsNodeSelText { get; set; } = null;
        /// <summary>
        /// Runs of rows where at least one hierarchical dictionary marks a node.
        /// </summary>
        public ZenviVoExclSelText NodeSelText { get; set; } = null;
        /// <summary>
        /// Per format rule, the runs of rows where the rule's expression or selection holds.
        /// </summary>
        public ZenviVoExclSelText[] RulesSelText { get; set; } = null;
        /// <summary>
        /// Per measure position, the runs of rows showing that measure. An entry is null when no
        /// data format is found for it.
        /// </summary>
        public ZenviVoExclSelText[] MeasFormatSelText { get; set; } = null;


        /// <summary>
        /// Header column to dictionary object, parallel to HIndToDInd. It is built lazily by
        /// GetDicIndByHead and is not rebuilt by AxisExecInit.
        /// </summary>
        [NonSerialized]
        private List<ZenviVoDictionary> __HeadDic = null;
        [NonSerialized]
        public ZenviVoArea __Area = null;


        public ZenviVoAxisExec()
        {
        }
        /// <summary>
        /// Binds the axis to its area and computes all derived state at once. The parameterless
        /// constructor leaves everything at defaults.
        /// </summary>
        public ZenviVoAxisExec(ZenviVoArea Ar, bool IsX)
        {
            __Area = Ar;
            this.IsX = IsX;
            AxisExecInit();
        }
        public void AxisExecInit()
        {
            // Without an area, execution data, area data and range, the else branch clears the
            // derived state instead.
            if (__Area != null && __Area.ExecData != null && __Area.ExecData.ArData != null && __Area.ExecData.Rng != null)
            {
                ZenviVoAxis Axis = IsX ? __Area.AxisX : __Area.AxisY;
                int c = IsX ? __Area.ExecData.ArData.NDicX : __Area.ExecData.ArData.NDicY;
                List<(int XMeas, int XDic, int XHier, int YDic, int YHier)> Data_Head =
                    IsX ? __Area.ExecData.ArData.Data_XHead : __Area.ExecData.ArData.Data_YHead;
                // a is the number of header rows and c, above, is the number of dictionaries on
                // the axis; Level is sized from both.
                int a = Data_Head.Count();
                Level = new int[a, c];
                Dictionary<string, (int Lev, int PInd)> dic = new Dictionary<string, (int Lev, int PInd)>();
                (int Lev, int PInd) st, t;
                ZenviVoSelection Sel, SelTbl;
                ZenviVoDicValue v;
                ZenviVoFilterExpression expr;
                (List<ZenviVoMeasFormula>, ZenviVoMeasDataFormat, int) w;

                int p = 0;
                int o;
                int hier_ind;
                int r, s, x, y;
                ZenviVoDictionary Tbl = null;
                // Existing span holders are reused with their spans cleared, so their column start
                // and width stay as first built.
                if (NodeSelText == null) NodeSelText = new ZenviVoExclSelText();
                else NodeSelText.Span.Clear();
                if (DicsNodeSelText == null || DicsNodeSelText.Count() != c) DicsNodeSelText = new ZenviVoExclSelText[c];
                IsNodeDic = new List<int[]>();
                IsNodeClosedDic = new List<bool[]>();
                HIndToDInd = new List<int>();

                // Assigns each dictionary a column start p equal to the total field count of the
                // dictionaries before it. For example, field counts 2 and 3 give starts 0 and 2,
                // and HIndToDInd becomes [0,0,1,1,1].
                for (int i = 0; i < c; i++)
                {
                    o = Axis.Dics[i].DicFormat.DicFields.Count();
                    if (DicsNodeSelText[i] == null) DicsNodeSelText[i] = new ZenviVoExclSelText(p, o);
                    else DicsNodeSelText[i].Span.Clear();
                    // Node arrays exist only for dictionaries with a hierarchy code; later code
                    // tests them for null.
                    if (Axis.Dics[i].Selection.HierCode != null)
                    {
                        IsNodeDic.Add(new int[a]);
                        IsNodeClosedDic.Add(new bool[a]);
                    }
                    else
                    {
                        IsNodeDic.Add(null);
                        IsNodeClosedDic.Add(null);
                    }
                    for (int j = 0; j < o; j++)
                    {
                        HIndToDInd.Add(i);
                        p++;
                    }
                }

                if (a > 0)
                {
                    bool isnr = false;
                    bool is_node = false;
                    bool[] isnd = new bool[a];
                    int nrstart = 0;
                    int nstart = 0;
                    // Every node entry starts at -1 (not a node) and every closed flag at false
                    // before the per-dictionary passes.
                    for (int h = 0; h < a; h++)
                    {
                        isnd[h] = false;
                        for (int i = 0; i < c; i++)
                        {
                            if (IsNodeDic[i] != null) IsNodeDic[i][h] = -1;
                            if (IsNodeClosedDic[i] != null) IsNodeClosedDic[i][h] = false;
                        }
                    }
                    p = 0;
                    for (int i = 0; i < c; i++)
                    {
                        o = Axis.Dics[i].DicFormat.DicFields.Count();
                        // A dictionary with no field columns is skipped, so its Level entries keep
                        // the array default 0 and it adds nothing to isnd.
                        if (o > 0)
                        {
                            Sel =  __Area.ExecData.ArData.TblDics[Axis.Dics[i].Selection.DicCode].Selection;

                            dic.Clear();
                            // hier_ind stays -1 when there is no model, the dictionary is missing
                            // from it, the axis gives no hierarchy code, or no hierarchy object
                            // has that code.
                            if (__Area.FModel != null  && __Area.FModel.Model.Dictionaries.TryGetValue(Axis.Dics[i].Selection.DicCode, out Tbl) &&
                                Axis.Dics[i].Selection.HierCode != null)
                                hier_ind = Tbl.HierList.FindIndex(h => h.ObjCode.Equals(Axis.Dics[i].Selection.HierCode));
                            else
                                hier_ind = -1;
                            if (hier_ind >= 0)
                            {
                                // Builds a map from value code to (level, node marker), in
                                // selection order. A value whose parent is already mapped gets the
                                // parent's level + 1 and marks the parent as a node by storing
                                // hier_ind. For example, A then B (parent A) gives A=(0,hier_ind)
                                // and B=(1,-1). A parent listed after its child is not found, so
                                // the child is placed at level 0.
                                foreach (var item in Sel.Status)
                                {
                                    v = Tbl.Values[item.index];
                                    if (v.HierLinks[hier_ind].Item1 && !dic.TryGetValue(v.ValCode, out t))
                                    {
                                        string pr = v.HierLinks[hier_ind].Item2;
                                        if (pr != null && dic.TryGetValue(pr, out st))
                                        {
                                            dic[v.ValCode] = (st.Lev + 1, -1);
                                            if (dic[pr].PInd < 0) dic[pr] = (dic[pr].Lev, hier_ind);
                                        }
                                        else dic[v.ValCode] = (0, -1);
                                    }
                                }
                            }

                            
                            for (int h = 0; h < a; h++)
                            {
                                // Dictionary position i selects a field of the header tuple (0
                                // XMeas, 1 XDic, 2 XHier, 3 YDic, 4 YHier). That field is a
                                // position in the selection's Status list, which gives the value
                                // index in the dictionary.
                                v = Tbl.Values[ i == 0 ?
                                    Sel.Status[Data_Head[h].XMeas].index : i == 1 ? Sel.Status[Data_Head[h].XDic].index :
                                    i == 2 ? Sel.Status[Data_Head[h].XHier].index : i == 3 ? Sel.Status[Data_Head[h].YDic].index :
                                    i == 4 ? Sel.Status[Data_Head[h].YHier].index : 0];
                                if (hier_ind < 0) Level[h, i] = 0;
                                else
                                {
                                    if (dic.TryGetValue(v.ValCode, out t))
                                    {
                                        Level[h, i] = t.Lev;
                                        IsNodeDic[i][h] = t.PInd;
                                    }
                                    else
                                    {
                                        // A row value absent from the map gets level 0 and node
                                        // marker 0. Since 0 is not negative, the row counts as a
                                        // node.
                                        Level[h, i] = 0;
                                        IsNodeDic[i][h] = 0;
                                    }

                                    // isnd[h] is true when any hierarchical dictionary marks row h
                                    // as a node. It is read during the pass for the last
                                    // dictionary (i == c - 1) and after all passes.
                                    isnd[h] = isnd[h] || !(IsNodeDic[i][h] < 0);

                                    // Row 0 starts a fresh run for this dictionary. The run
                                    // tracking turns per-row flags into inclusive spans; for
                                    // example, markers [-1,2,2,-1,2] give (1,2) and then (4,4)
                                    // after the loop.
                                    if (h == 0)
                                    {
                                        is_node = IsNodeDic[i][h] >= 0;
                                        nstart = 0;
                                        if (i == c - 1)
                                        {
                                            isnr = isnd[h];
                                            nrstart = 0;
                                        }
                                    }
                                    else
                                    {
                                        if (is_node && IsNodeDic[i][h] < 0)
                                        {
                                            DicsNodeSelText[i].Span.Add((nstart, h-1));
                                            is_node = false;
                                        }
                                        else if(!is_node && IsNodeDic[i][h] >= 0)
                                        {
                                            nstart = h;
                                            is_node = true;
                                        }

                                        // Only the last dictionary's pass sees isnd complete for a
                                        // row, so only that pass tracks runs for NodeSelText.
                                        if (i == c - 1)
                                        {
                                            if (isnr && !(isnd[h]))
                                            {
                                                NodeSelText.Span.Add((nrstart, h - 1));
                                                isnr = false;
                                            }
                                            else if (!isnr && isnd[h])
                                            {
                                                nrstart = h;
                                                isnr = true;
                                            }

                                        }
                                    }
                                }
                            }
                            // Closes a node run still open at the last row.
                            if (hier_ind >= 0 && is_node) DicsNodeSelText[i].Span.Add((nstart, a - 1));
                            p += o;
                        }
                    }
                    // NodeSelText is rebuilt from the final isnd over all rows, so it does not
                    // depend on which dictionary was hierarchical last.
                    NodeSelText.Span.Clear();
                    isnr = false;
                    for (int h = 0; h < a; h++)
                    {
                        if (!isnr && isnd[h]) { nrstart = h; isnr = true; }
                        else if (isnr && !isnd[h]) { NodeSelText.Span.Add((nrstart, h - 1)); isnr = false; }
                    }
                    if (isnr) NodeSelText.Span.Add((nrstart, a-1));
                }
                else
                {
                    // With no header rows there is nothing to mark. Level and the node arrays
                    // become null, and spans built on earlier calls stay cleared.
                    Level = null;
                    IsNodeClosedDic = null;
                    IsNodeDic = null;
                }

                r = Axis.FormatRules == null ? 0 : Axis.FormatRules.Count();
                if (r > 0)
                {
                    bool is_rule = false;
                    int rstart = -1;
                    int hind;
                    object res;
                    ZenviVoError err;
                    // RulesSelText is built only when null or when the rule count changes, so
                    // otherwise column starts and widths stay as first computed. Later calls only
                    // clear and refill the spans.
                    if (RulesSelText == null || RulesSelText.Count() != r)
                    {
                        // A rule's columns are those of the dictionary numbered HeaderInd, counted
                        // from 1. For field counts 2,3,1 and HeaderInd 3, the start is 2+3=5 and
                        // the width 1. Any other HeaderInd gets a default holder.
                        RulesSelText = new ZenviVoExclSelText[r];
                        for (int k = 0; k < r; k++)
                        {
                            hind = Axis.FormatRules[k].HeaderInd;
                            if (hind > 0 && hind <= c)
                            {
                                p = 0;
                                for (int q = 0; q < hind - 1; q++) p += Axis.Dics[q].DicFormat.DicFields.Count();
                                RulesSelText[k] = new ZenviVoExclSelText(p, Axis.Dics[hind - 1].DicFormat.DicFields.Count());
                            }
                            else RulesSelText[k] = new ZenviVoExclSelText();
                        }
                    }
                    // One error object serves all rules. Once its ErrCode is nonzero, row loops
                    // stop early and trailing spans are not added.
                    err = new ZenviVoError();
                    for (int k = 0; k < r; k++)
                    {
                        RulesSelText[k].Span.Clear();
                        // An expression rule takes precedence over RuleSelection. The expression
                        // is initialised against the model and the axis dictionaries' selections,
                        // then evaluated per header tuple.
                        if ((expr = Axis.FormatRules[k].RuleExpression) != null)
                        {
                            expr.FilterExpressionInit(__Area.FModel,
                                new ZENVIVOData.ZENVIVOIncomeDics(__Area.FModel, Axis.Dics.Select(d => d.Selection).ToList(), __Area.WrkBkDic, __Area.ShtDic),
                                err, true);
                            for (int h = 0; h < a && err.ErrCode == 0; h++)
                            {
                                res = expr.Result(Data_Head[h]);
                                if (err.ErrCode == 0)
                                {
                                    if (h == 0)
                                    {
                                        // The expression result is cast to bool, so it must yield
                                        // a boolean for every row.
                                        is_rule = (bool)res;
                                        rstart = 0;
                                    }
                                    else
                                    {
                                        if (is_rule && !(bool)res)
                                        {
                                            RulesSelText[k].Span.Add((rstart, h - 1));
                                            is_rule = false;
                                        }
                                        else if (!is_rule && (bool)res)
                                        {
                                            rstart = h;
                                            is_rule = true;
                                        }
                                    }
                                }
                            }
                            // Closes a rule run still open at the last row; it is skipped if
                            // evaluation reported an error.
                            if (err.ErrCode == 0 && is_rule) RulesSelText[k].Span.Add((rstart, a - 1));
                        }
                        else
                        {
                            Sel = Axis.FormatRules[k].RuleSelection;
                            // A selection rule applies only when its dictionary is on this axis; s
                            // is that dictionary's position and chooses the header tuple field.
                            if (Sel != null && (s = Axis.Dics.FindIndex(d => d.Selection.DicCode.Equals(Sel.DicCode))) >= 0)
                            {
                                // The rule selection is limited against the model before its
                                // Status list is compared with each row.
                                Sel.limit(__Area.FModel, true, null);
                                SelTbl = __Area.ExecData.ArData.TblDics[Sel.DicCode].Selection;
                                bool in_sel;
                                for (int h = 0; h < a && err.ErrCode == 0; h++)
                                {
                                    // A row is in the rule when the value index at its tuple
                                    // position, looked up through the table selection, appears
                                    // among the rule selection's value indices.
                                    in_sel = s == 0 ? Sel.Status.FindIndex(sv => sv.index == SelTbl.Status[Data_Head[h].XMeas].index) >= 0 :
                                        s == 1 ? Sel.Status.FindIndex(sv => sv.index == SelTbl.Status[Data_Head[h].XDic].index) >= 0 :
                                        s == 2 ? Sel.Status.FindIndex(sv => sv.index == SelTbl.Status[Data_Head[h].XHier].index) >= 0 :
                                        s == 3 ? Sel.Status.FindIndex(sv => sv.index == SelTbl.Status[Data_Head[h].YDic].index) >= 0 :
                                        s == 4 ? Sel.Status.FindIndex(sv => sv.index == SelTbl.Status[Data_Head[h].YHier].index) >= 0 : false;
                                    if (err.ErrCode == 0)
                                    {
                                        if (h == 0)
                                        {
                                            is_rule = in_sel;
                                            rstart = 0;
                                        }
                                        else
                                        {
                                            if (is_rule && !in_sel)
                                            {
                                                RulesSelText[k].Span.Add((rstart, h - 1));
                                                is_rule = false;
                                            }
                                            else if (!is_rule && in_sel)
                                            {
                                                rstart = h;
                                                is_rule = true;
                                            }
                                        }
                                    }
                                }
                                if (err.ErrCode == 0 && is_rule) RulesSelText[k].Span.Add((rstart, a - 1));
                            }
                        }
                    }
                }
                else RulesSelText = null;

                // MeasInd is the position of the measure dictionary on the axis; a negative value
                // or an empty selection leaves MeasFormatSelText unchanged.
                x = Axis.MeasInd;
                if (x >= 0 && (y = Axis.Dics[x].Selection.Status.Count) > 0)
                {
                    MeasFormatSelText = new ZenviVoExclSelText[y];
                    bool is_meas = false;
                    bool is_meas_h;
                    int mstart = 0;
                    string frm;
                    for (int m = 0; m < y; m++)
                    {
                        // The measure's format name is read from its attribute values and used as
                        // the key into the area's formula and data-format table.
                        frm = (string)__Area.FModel.Model.Measures.Values[Axis.Dics[x].Selection.Status[m].index].AttrVals[6];
                        if (__Area.MeasFrmlsDtFrmts.TryGetValue(frm, out w) && w.Item2 != null)
                        {
                            MeasFormatSelText[m] = new ZenviVoExclSelText();
                            for (int h = 0; h < a; h++)
                            {
                                // Compares the tuple field at the measure dictionary's position
                                // with m. This works because the tuple stores positions in the
                                // selection's Status list, not value indices.
                                is_meas_h = x == 0 ? Data_Head[h].XMeas == m : x == 1 ? Data_Head[h].XDic == m :
                                    x == 2 ? Data_Head[h].XHier == m : x == 3 ? Data_Head[h].YDic == m :
                                    x == 4 ? Data_Head[h].YHier == m : false;
                                if (h == 0)
                                {
                                    is_meas = is_meas_h;
                                    mstart = 0;
                                }
                                else
                                {
                                    if (is_meas && !is_meas_h)
                                    {
                                        MeasFormatSelText[m].Span.Add((mstart, h - 1));
                                        is_meas = false;
                                    }
                                    else if (!is_meas && is_meas_h)
                                    {
                                        mstart = h;
                                        is_meas = true;
                                    }
                                }
                            }
                            // Closes a measure run still open at the last row.
                            if (is_meas) MeasFormatSelText[m].Span.Add((mstart, a - 1));
                        }
                        else MeasFormatSelText[m] = null;
                    }
                }
            }
            else
            {
                // Without execution data the derived arrays and span sets are cleared.
                // MeasFormatSelText keeps its previous value.
                Level = null;
                IsNodeClosedDic = null;
                IsNodeDic = null;
                NodeSelText = null;
                DicsNodeSelText = null;
                RulesSelText = null;
            }
        }
        /// <summary>
        /// Toggles the closed state of the node at header column iHead and row jHeadElem. It
        /// returns the node's first and last row and its new closed state. SpanHidden receives
        /// (begin, end, hidden) spans for the rows of that node's subtree that follow it.
        /// </summary>
        public (int, int, bool) NodeStatusChange(int iHead, int jHeadElem, List<(int XMeas, int XDic, int XHier, int YDic, int YHier)> Data_Head, out List<(int BeginPos, int EndPos, bool Hidden)> SpanHidden)
        {
            ZenviVoDictionary Tbl;
            List<DicSelFrm> Dics = IsX ? __Area.AxisX.Dics : __Area.AxisY.Dics;
            int iDic = GetDicIndByHead(iHead, out Tbl);
            var StatusLst = Dics[iDic].Selection.Status;
            ZenviVoDicValue v;
            (bool isLink, string ParVal, long oind) ret;
            // is_close is the new state, the inverse of the current closed flag at the clicked
            // row.
            bool is_close = !IsNodeClosedDic[iDic][jHeadElem];
            // stind is the Status position of the clicked value, chosen by dictionary position as
            // in AxisExecInit.
            int stind = iDic == 0 ? Data_Head[jHeadElem].XMeas : iDic == 1 ? Data_Head[jHeadElem].XDic :
                iDic == 2 ? Data_Head[jHeadElem].XHier : iDic == 3 ? Data_Head[jHeadElem].YDic :
                iDic == 4 ? Data_Head[jHeadElem].YHier : 0;
            string cv = StatusLst[stind].Item2;
            // For a node row this holds the hierarchy index stored by AxisExecInit, used below to
            // read each value's parent link.
            int hier_ind = IsNodeDic[iDic][jHeadElem];

            // jb and je bound the run of consecutive rows that share the clicked value. jb is
            // found by scanning backwards and je by the forward loop.
            int jb = jHeadElem;
            int je = jHeadElem;
            /*
             Ищем начало блока ветви (при раскрытии/закрытии узла) в массиве заголовков
             на данном уровне 
             */
            for (int j = jHeadElem - 1; j >= 0 &&
                (iDic == 0 ? Data_Head[j].XMeas : iDic == 1 ? Data_Head[j].XDic : iDic == 2 ? Data_Head[j].XHier :
                iDic == 3 ? Data_Head[j].YDic : iDic == 4 ? Data_Head[j].YHier : 0) == stind; j--) jb = j;

            // Each stack entry is an ancestor value code and whether it is effectively closed,
            // meaning it or any ancestor above it is closed.
            Stack<(string ParValCode, bool is_closed)> stack = new Stack<(string ParValCode, bool is_closed)>();
            (string ParValCode, bool isClose) cvalclose = (null, false);
            int new_val_ind = -1;
            bool is_hidden = false;
            bool is_hidden_new = false;
            bool is_first = true;
            // The clicked node seeds the stack with its new closed state, so its descendants
            // inherit it.
            stack.Push((cv, is_close));
            SpanHidden = new List<(int BeginPos, int EndPos, bool Hidden)>();
            int posbeg = -1;
            int posend = -1;
            for (int j = jb; j < Data_Head.Count(); j++)
            {

                int jval = iDic == 0 ? Data_Head[j].XMeas : iDic == 1 ? Data_Head[j].XDic :
                        iDic == 2 ? Data_Head[j].XHier : iDic == 3 ? Data_Head[j].YDic :
                        iDic == 4 ? Data_Head[j].YHier : 0;

                v = Tbl.Values[StatusLst[jval].index];
                // Rows of the clicked node's own run all get the new closed flag. posbeg moves
                // past them so spans start at the first descendant.
                if (is_first && jval == stind)
                {
                    IsNodeClosedDic[iDic][j] = is_close;
                    je = j;
                    posbeg = j + 1;
                }
                else
                {
                    // A row repeating the previous row's value belongs to the same block and takes
                    // its hidden state.
                    if (jval == new_val_ind) 
                    { 
                        is_hidden = is_hidden_new;
                        posend = j; 
                    }
                    else
                    {
                        // A new value is kept only if its parent is on the stack. The stack is
                        // popped down to that parent and the parent's closed state decides
                        // visibility. A value without a parent link, or whose parent is not on the
                        // stack, lies outside the subtree and ends the scan.
                        ret = v.HierLinks[hier_ind];
                        if (ret.isLink && ret.ParVal != null)
                        {
                            //  Выбираем из стека за начала текущей строки таблицы до строки родителя
                            int k;
                            while ((k = stack.Count()) > 0 && !(cvalclose = stack.Peek()).ParValCode.Equals(ret.ParVal))
                                stack.Pop();
                            if (k > 0)
                            {
                                is_hidden = cvalclose.isClose;
                                if (IsNodeDic[iDic][j] >= 0)
                                    stack.Push((v.ValCode, IsNodeClosedDic[iDic][j] || cvalclose.isClose));
                            }
                            else break;
                        }
                        else break;
                        // new_val_ind remembers the current value so later rows with the same
                        // value skip the stack work.
                        new_val_ind = jval;
                    }
                    // A change in hidden state closes the current span and starts a new one at
                    // this row. For example, with closed node A at rows 0-1, child B at row 2,
                    // grandchild C at row 3 and a root at row 4, the result is one span
                    // (2,3,true).
                    if (!is_first && is_hidden != is_hidden_new)
                    {
                        SpanHidden.Add((posbeg, posend, is_hidden_new));
                        posbeg = j;
                        posend = j;
                    }
                    else posend = j;
                    is_hidden_new = is_hidden;
                    is_first = false;
                }
            }
            // The last span is added only if at least one descendant row was reached; otherwise
            // posend stays below posbeg.
            if (posbeg >= 0 && posbeg <= posend) SpanHidden.Add((posbeg, posend, is_hidden_new));
            // The third item is the flag just written at the clicked row, that is, is_close.
            return (jb, je, IsNodeClosedDic[iDic][jHeadElem]);
        }
        /// <summary>
        /// Returns the dictionary index for header column iHead and passes out the dictionary
        /// object, building the column lookup on first use. HIndToDInd must already be filled by
        /// AxisExecInit.
        /// </summary>
        public int GetDicIndByHead(int iHead, out ZenviVoDictionary Dic)
        {
            if (__HeadDic == null) HeadDicInit();
            Dic = __HeadDic[iHead];
            return HIndToDInd[iHead];
        }
        /// <summary>
        /// Binds a new area, then rebuilds the column-to-dictionary lookup from it.
        /// </summary>
        private void HeadDicInit(ZenviVoArea Area)
        {
            __Area = Area;
            HeadDicInit();
        }
        /// <summary>
        /// Adds the model dictionary once per field column, so column positions line up with
        /// HIndToDInd.
        /// </summary>
        private void HeadDicInit()
        {
            ZenviVoDictionary Tbl;
            List<DicSelFrm> Dics = IsX ? __Area.AxisX.Dics : __Area.AxisY.Dics;
            __HeadDic = new List<ZenviVoDictionary>();
            for (int i = 0; i < Dics.Count(); i++)
            {
                Tbl = __Area.FModel.Model.Dictionaries[Dics[i].Selection.DicCode];
                for (int j = 0; j < Dics[i].DicFormat.DicFields.Count(); j++)
                    __HeadDic.Add(Tbl);
            }        
        }

        public void Copy(ZenviVoAxisExec Dest)
        {

        }
        /// <summary>
        /// The clone comes from the parameterless constructor, so AxisExecInit is not run. It holds
        /// the defaults plus whatever Copy writes into Dest.
        /// </summary>
        public ZenviVoAxisExec Clone()
        {
            ZenviVoAxisExec newClone = new ZenviVoAxisExec();
            Copy(newClone);
            return newClone;
        }
    }
}
