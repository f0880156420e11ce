/*
 * Holds the runtime state that an area needs while it is shown on a sheet: its data table, its
 * cell range, a helper for each axis, a flag that hides the Y part, and the header spans matched
 * by each axis format rule. The state is built in a fixed order: the table, range and axis helpers
 * come first, then the rule spans, which read the new table back through the area. When the area
 * belongs to the development repository, a clone is also pushed to the matching area of the
 * repository sheet. Header lookups map a worksheet cell to a header offset and then to a
 * dictionary.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Linq;
using System.Collections.Generic;
using ElveBex.MSHData;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Serializable, so every property here must stay serializable for the object to be saved along
    /// with its area.
    /// </summary>
    [Serializable()]
    public class MShAreaExecData
    {
        public MShDataTable ArData { get; set; } = null;
        public MShRange Rng { get; set; } = null;
        public MShAxisExec AxisExecX { get; set; } = null;
        public MShAxisExec AxisExecY { get; set; } = null;
        public bool IsHideY { get; set; } = false;
        /// <summary>
        /// Holds one entry per axis format rule, in rule order. Each entry's Span lists runs of
        /// matching header positions as inclusive (first, last) pairs.
        /// </summary>
        public MShExclSelText[] RulesSelText { get; set; } = null;
    // Methods
        public MShAreaExecData()
        { }
        public MShAreaExecData(MShArea Area, int X_pos, bool IsHideY)
        {
            // This is set before initialization because AxisFormatRules_Init reads the table
            // through Area.ExecData.ArData, which must already be this instance.
            Area.ExecData = this;
            // This must be assigned before AreaExecDataInit runs, because the MShRange constructor
            // receives IsHideY.
            this.IsHideY = IsHideY;
            AreaExecDataInit(Area, X_pos);
        }
    public void AreaExecDataInit(MShArea Area, int X_pos)
    {
      ArData = new MShDataTable(Area);
      Rng = new MShRange(Area, X_pos, IsHideY);
      AxisExecX = new MShAxisExec(Area, true);
      AxisExecY = new MShAxisExec(Area, false);
      // This runs last because the rules read ArData and the axes built above.
      AxisFormatRules_Init(Area);

      string GnIdnt = Area.FModel.Model.GetGnIdntByCode(Area.ShtCode);
      if (Area.FModel == Globals.ThisAddIn.RepositoryDev)
      {
        if (GnIdnt != null && Globals.ThisAddIn.RepositoryDev.Sheets.TryGetValue(GnIdnt, out var sh))
        {
          // The repository area is matched by ObjCode. If no area matches, nothing is copied.
          int ind = sh.Item1.Areas.FindIndex(a => a.ObjCode.Equals(Area.ObjCode));
          if (ind >= 0)
          {
            // The clone copies the axis helpers too. When the model has a table for the area's
            // formula, that table replaces the cloned one.
            sh.Item1.Areas[ind].ExecData = Clone(true);
            if (Area.FormulaIdent != null && Area.FModel.Model.Data.TryGetValue(Area.FormulaIdent, out var d) && d.DataTable != null)
              sh.Item1.Areas[ind].ExecData.ArData = d.DataTable;
          }
        }
      }
    }
    /// <summary>
    /// Builds RulesSelText when it is null, then recomputes every rule's spans from scratch. With
    /// zero rules the array is set to null; with a null rule list it is left as it is.
    /// </summary>
    void AxisFormatRules_Init(MShArea Area)
    {
      if (Area.AxisFormatRules != null)
      {
        int cnt = Area.AxisFormatRules.Count;
        if (cnt > 0)
        {
                    int i;
          if (RulesSelText == null)
          {
            RulesSelText = new MShExclSelText[cnt];

                    for (i = 0; i < cnt; i++)
                    {
                        MShAxis axis = Area.AxisFormatRules[i].IsX ? Area.AxisX : Area.AxisY;
                        // HeaderInd is 1-based. The start offset is the total field count of the
                        // dictionaries before it. For example, with dictionaries of 2 and 1 fields
                        // and HeaderInd 3, index = 3 and the length is the field count of the
                        // third dictionary.
                        int hInd = Area.AxisFormatRules[i].HeaderInd;
                        if (hInd > 0 && hInd <= axis.Dics.Count)
                        {
                            int index = 0;
                            for (int j = 0; j < hInd - 1; j++)
                                index += axis.Dics[j].DicFormat.DicFields.Count();
                            RulesSelText[i] = new MShExclSelText(index, axis.Dics[hInd - 1].DicFormat.DicFields.Count());
                        }
                        else
                            RulesSelText[i] = new MShExclSelText();
                    }
          }
                    MShError err = new MShError();
                    int data_cnt;
                    int j1;
                    // These two track the current run of matches across header positions. They are
                    // reset at position 0 of each rule.
                    bool exc_prev = false;
                    int ind_prev = -1;

                    for (i = 0; i < cnt; i++)
                    {
                        MShAxis axis = Area.AxisFormatRules[i].IsX ? Area.AxisX : Area.AxisY;
                        // Each tuple holds up to five per-dictionary indexes for one header row or
                        // column.
                        List<(int, int, int, int, int)> Data_Head = Area.AxisFormatRules[i].IsX ? Area.ExecData.ArData.Data_XHead : Area.ExecData.ArData.Data_YHead;
                        data_cnt = Data_Head.Count;
                        RulesSelText[i].Span.Clear();

                        if (Area.AxisFormatRules[i].RuleExpression is MShFilterExpression f)
                        {
                            // The filter is initialized against the current selections of the axis
                            // dictionaries. Any error stops the evaluation for this rule.
                            f.FilterExpressionInit(Area.FModel, new MSHIncomeDics(Area.FModel, axis.Dics.Select(d => d.Selection).ToList(), Area.WrkBkDic, Area.ShtDic), err, true);
              for (int j = 0; j < data_cnt && err.ErrCode == 0; j++)
              {
                object rQ = f.Result(Data_Head[j]);
                                if (err.ErrCode == 0)
                                {
                                    if (j == 0)
                                    {
                                        exc_prev = (bool)rQ;
                                        ind_prev = 0;
                                    }
                                    else
                                    {
                                        // A run ends at the first non-match and is stored as
                                        // (start, j - 1). For example, results T, T, F, T give (0,
                                        // 1) here and (3, 3) after the loop.
                                        if (exc_prev && !(bool)rQ)
                                        {
                                            RulesSelText[i].Span.Add((ind_prev, j - 1));
                                            exc_prev = false;
                                        }
                                        else if (!exc_prev && (bool)rQ)
                                        {
                                            ind_prev = j;
                                            exc_prev = true;
                                        }
                                    }
                                }
                            }
                // This closes a run that is still open at the last header position.
                if (err.ErrCode == 0 && exc_prev)
                  RulesSelText[i].Span.Add((ind_prev, data_cnt - 1));
                        }
                        else
                        {
                            // j1 is the dictionary's position on the axis. It chooses which tuple
                            // item holds that dictionary's index for a header.
                            if (Area.AxisFormatRules[i].RuleSelection is { } Sel && (j1 = axis.Dics.FindIndex(d => d.Selection.DicCode.Equals(Sel.DicCode))) >= 0)
                            {
                                // The rule's selection is limited first, and then compared by
                                // status key with the table's own selection of the same
                                // dictionary.
                                Sel.limit(Area.FModel, true);
                                var SelTbl = Area.ExecData.ArData.TblDics[Sel.DicCode].Selection;
                bool b;
                for (int j = 0; j < data_cnt && err.ErrCode == 0; j++)
                                {
                                    switch (j1)
                                    {
                                        case 0: b = Sel.Status.FindIndex(v => v.Item1 == SelTbl.Status[Data_Head[j].Item1].Item1) >= 0; break;
                                        case 1: b = Sel.Status.FindIndex(v => v.Item1 == SelTbl.Status[Data_Head[j].Item2].Item1) >= 0; break;
                                        case 2: b = Sel.Status.FindIndex(v => v.Item1 == SelTbl.Status[Data_Head[j].Item3].Item1) >= 0; break;
                                        case 3: b = Sel.Status.FindIndex(v => v.Item1 == SelTbl.Status[Data_Head[j].Item4].Item1) >= 0; break;
                                        case 4: b = Sel.Status.FindIndex(v => v.Item1 == SelTbl.Status[Data_Head[j].Item5].Item1) >= 0; break;
                                        // A dictionary beyond the fifth position has no tuple
                                        // item, so it never matches.
                                        default: b = false; break;                                        
                                    }

                  if (err.ErrCode == 0)
                  {
                    if (j == 0)
                    {
                      exc_prev = b;
                      ind_prev = 0;
                    }
                    else
                    {
                      if (exc_prev && !b)
                      {
                        RulesSelText[i].Span.Add((ind_prev, j - 1));
                        exc_prev = false;
                      }
                      else if (!exc_prev && b)
                      {
                        ind_prev = j;
                        exc_prev = true;
                      }
                    }
                  }
                }
                    if (err.ErrCode == 0 && exc_prev)
                  RulesSelText[i].Span.Add((ind_prev, data_cnt - 1));
                            }
                        }
                    }
                }
                else
                    RulesSelText = null;
            }
        }
    /// <summary>
    /// The range checked is the one containing the target's top-left cell: part 1 sets IsX, parts 2
    /// and 3 clear it, and no match gives part 0. Only parts 1 and 2 give an offset; any other part
    /// returns -1.
    /// </summary>
    public int GetHeaderInd(Worksheet Sht, Range Target, out bool IsX)
    {
      int ind;
      if (Rng.IsInRange(Sht, Target.Cells[1, 1], 1))
      {
        IsX = true;
        ind = 1;
      }
      else if (Rng.IsInRange(Sht, Target.Cells[1, 1], 2))
      {
        IsX = false;
        ind = 2;
      }
      else if (Rng.IsInRange(Sht, Target.Cells[1, 1], 3))
      {
        IsX = false;
        ind = 3;
      }
      else
      {
        IsX = false;
        ind = 0;
      }
      return GetHeaderInd(Sht, Target, ind);
    }
    public int GetHeaderInd(Worksheet Sht, Range Target, int AreaRangeInd)
    {
      int ind = -1;
      if (AreaRangeInd == 1)
      {
        // The offset is from the range origin. For example, column 7 with Rng.Y = 5 gives 2.
        ind = Target.Cells[1, 1].Column - Rng.Y;
      }
      else if (AreaRangeInd == 2)
      {
        ind = Target.Cells[1, 1].Row - Rng.X;
      }
      return ind;
    }
    /// <summary>
    /// Returns -1 with Dic left null when the cell is outside parts 1 and 2 or before the range
    /// origin. Otherwise the matching axis helper resolves the header offset.
    /// </summary>
    public int GetDicInd(Worksheet Sht, Range Target, int AreaRangeInd, out MShDictionary Dic)
    {
      int ind = -1;
      Dic = null;
      int hInd = GetHeaderInd(Sht, Target, AreaRangeInd);
      if (hInd >= 0 && AreaRangeInd == 1)
        ind = AxisExecX.GetDicIndByHead(hInd, out Dic);
      else if (hInd >= 0 && AreaRangeInd == 2)
        ind = AxisExecY.GetDicIndByHead(hInd, out Dic);
      return ind;
    }
        /// <summary>
        /// The copy is deep: ArData, Rng and both axis helpers are cloned. RulesSelText is not
        /// copied.
        /// </summary>
        public void Copy(MShAreaExecData Dest)
        {
            Dest.ArData = ArData == null ? null : ArData.Clone();
            Dest.Rng = Rng == null ? null : Rng.Clone();
                Dest.AxisExecX = AxisExecX == null ? null : AxisExecX.Clone();
                Dest.AxisExecY = AxisExecY == null ? null : AxisExecY.Clone();
            Dest.IsHideY = IsHideY;
        }
        /// <summary>
        /// When IsArNode is false, the destination's axis helpers are left untouched, which means
        /// null for a fresh instance from Clone(false).
        /// </summary>
        public void Copy(MShAreaExecData Dest, bool IsArNode)
        {
            Dest.ArData = ArData == null ? null : ArData.Clone();
            Dest.Rng = Rng == null ? null : Rng.Clone();
            if (IsArNode)
            {
                Dest.AxisExecX = AxisExecX == null ? null : AxisExecX.Clone();
                Dest.AxisExecY = AxisExecY == null ? null : AxisExecY.Clone();
            }
            Dest.IsHideY = IsHideY;
        }
    public MShAreaExecData Clone()
    {
      MShAreaExecData res = new MShAreaExecData();
      Copy(res);
      return res;
    }
    public MShAreaExecData Clone(bool IsArNode)
    {
      MShAreaExecData res = new MShAreaExecData();
      Copy(res, IsArNode);
      return res;
    }
        /// <summary>
        /// Only the data table holds codes to remap here. The method returns false when there is no
        /// table.
        /// </summary>
        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
        {
            bool res = false;
            if (ArData != null) res |= ArData.ChangeCodes(GnMp, MeasMp);
            return res;
        }
    }
}
