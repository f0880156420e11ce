/*
 * Writes extended header values and applies Excel formatting to a drawn area: extended header
 * lines, the data block, measure data formats and axis format rules. Every method reads the shared
 * ExecData (range geometry, item ID lists, per-axis selection spans) and writes through Excel
 * interop ranges. Cell zones are chosen by number in SpanFormatApply calls: 1 with IsHeader, 2
 * with IsData and the measure formats, 4 with IsExtHeader. ExecData must be filled before any of
 * these run, since only AreaRedraw_SetExtHeader checks it for null.
 */
using ElveBex.DraroTro;
using ElveBex.MSHData;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Security;
using System.Runtime.CompilerServices;
using Taks = System.Threading.Tasks;

namespace ElveBex.DraroTro
{
    public partial class MShArea : MShObject
    {
        /// <summary>
        /// Процедура форматирования дополнительных заголовков
        /// </summary>
        /// <param name="ExlSht"></param>
        /// <param name="IsX"></param>
        private void AreaRedraw_SetExtHeader(Worksheet ExlSht, bool IsX)
        {
            // Nothing is drawn when ExecData is null; for Y it is also skipped when Y is hidden,
            // while X headers are drawn regardless of IsHideY.
            if (ExecData != null && (IsX || !ExecData.IsHideY))
            {
                MShRange Rng = ExecData.Rng;

                // Returns early when the range has no extended header lines on the requested axis.
                if ((IsX && Rng is MShRange {ExtHeaderXCount: > 0 }) || (!IsX && Rng is MShRange { ExtHeaderYCount: > 0 }))
                {
                    MShAxis Ax = IsX ? AxisX : AxisY;

                    // Item j of the header line takes its expression result from lstItemID[j], so
                    // the list needs at least NItem entries.
                    List<(int, int, int, int, int)> lstItemID = IsX ? ExecData.ArData.Data_XHead : ExecData.ArData.Data_YHead;
                    int NItem = IsX ? ExecData.ArData.NElemX : ExecData.ArData.NElemY;

                    // One buffer covers a whole header line: NItem rows by 1 column for X, 1 row
                    // by NItem columns for Y. It is reused for each header and every cell is
                    // rewritten in each pass, so no value carries over from the previous header.
                    object[,] Val = IsX ? new object[NItem, 1] : new object[1, NItem];

                    MShError Err = new MShError();

                    List<MSHExtHeader> xar = IsX ? AxisX.ExtHeaders : AxisY.ExtHeaders;

                    // The whole extended header block gets a base style first; the per-header
                    // settings below override it.
                    Range ExtHeaderXRng = Rng.ExtHeaderRange(ExlSht, IsX);

                    ExtHeaderXRng.Interior.Pattern = XlPattern.xlPatternSolid;
                    ExtHeaderXRng.Interior.PatternColorIndex = XlColorIndex.xlColorIndexAutomatic;
                    ExtHeaderXRng.VerticalAlignment = XlVAlign.xlVAlignTop;

                    // Header i is paired with line i of ExtHeaderRange, so the order of xar must
                    // match the sheet layout.
                    for (int i = 0; i < xar.Count(); i++)
                    {
                        MSHExtHeader ExtXHdr = xar[i];
                        Range Rg = ExecData.Rng.ExtHeaderRange(ExlSht, IsX, i);

                        // Editable headers stay unlocked so they can be typed into under sheet
                        // protection; their values are never written here, which keeps user input.
                        Rg.Locked = !ExtXHdr.IsEditable;

                        if (ExtXHdr.ExtHeaderFont != null)
                        {
                            Rg.Font.Bold = ExtXHdr.ExtHeaderFont.Bold;
                            Rg.Font.Italic = ExtXHdr.ExtHeaderFont.Italic;
                            Rg.Font.Name = ExtXHdr.ExtHeaderFont.Name;
                            Rg.Font.Size = ExtXHdr.ExtHeaderFont.Size;
                            Rg.Font.Strikethrough = ExtXHdr.ExtHeaderFont.Strikeout;
                            Rg.Font.Underline = ExtXHdr.ExtHeaderFont.Underline;
                        }
                        // Color.Empty means the color is not set and the cell keeps its current
                        // one; ToOle gives the OLE color value that Excel expects.
                        if (ExtXHdr.ExtHeaderFontColor != Color.Empty) Rg.Font.Color = ColorTranslator.ToOle(ExtXHdr.ExtHeaderFontColor);
                        if (ExtXHdr.ExtHeaderBackColor != Color.Empty) Rg.Interior.Color = ColorTranslator.ToOle(ExtXHdr.ExtHeaderBackColor);

                        if (ExtXHdr.ExtHeaderNumberFormat != null) Rg.NumberFormat = ExtXHdr.ExtHeaderNumberFormat;

                        if (!ExtXHdr.IsEditable)
                        {
                            // The expression is initialised with the axis dictionary selections
                            // before any Result call, with the error code reset first; the error
                            // state is not read afterwards here.
                            if (ExtXHdr.Expression != null)
                            {
                                Err.ErrCode = 0;
                                ExtXHdr.Expression.FilterExpressionInit(FModel,
                                                                        new MSHIncomeDics(FModel, Ax.Dics.Select(d => d.Selection).ToList(), WrkBkDic, ShtDic),
                                                                        Err,
                                                                        true);
                            }

                            // IsIndex takes priority and gives 1-based position strings, e.g.
                            // NItem = 3 yields "1", "2", "3"; otherwise each cell gets the
                            // expression result for that item's ID tuple, or stays empty.
                            for (int j = 0; j < NItem; j++)
                                if (ExtXHdr.IsIndex)
                                    Val[IsX ? j : 0, !IsX ? j : 0] = (j + 1).ToString();
                                else if (ExtXHdr.Expression != null)
                                    Val[IsX ? j : 0, !IsX ? j : 0] = ExtXHdr.Expression.Result(lstItemID[j]);
                                else
                                    Val[IsX ? j : 0, !IsX ? j : 0] = null;

                            // The whole line is written with one set_Value call rather than cell
                            // by cell.
                            Rg.set_Value(Type.Missing, Val);
                        }
                        if (ExtXHdr.IsExtHeaderName)
                        {
                            // For X, the name goes in row Rng.X of the column HeaderXCount + i to
                            // the right of Rng.Y, and only when at least one row lies above XData.
                            // Example: X = 5, XData = 8 writes row 5 and merges rows 5 to 7.
                            if (IsX && Rng.XData - Rng.X > 0)
                            {
                                ExlSht.Cells[Rng.X, Rng.Y + Rng.HeaderXCount + i].value = ExtXHdr.ExtHeaderName;
                                if (Rng.XData - Rng.X > 1)
                                {
                                    // Any merge exception is swallowed, so the written name stays
                                    // even when merging fails.
                                    try
                                    {
                                        ExlSht.Range[
                                            ExlSht.Cells[Rng.X, Rng.Y + Rng.HeaderXCount + i],
                                            ExlSht.Cells[Rng.XData - 1, Rng.Y + Rng.HeaderXCount + i]
                                        ].Merge();
                                    }
                                    catch { }
                                }
                            }
                            else if (!IsX && Rng.YData - Rng.Y > 0)
                            {
                                // Mirror of the X case: the name goes in column Rng.Y of the row
                                // for header i and is merged across columns Y to YData - 1.
                                ExlSht.Cells[Rng.X + Rng.HeaderYCount + i, Rng.Y].value = ExtXHdr.ExtHeaderName;
                                if (Rng.YData - Rng.Y > 1)
                                {
                                    try
                                    {
                                        ExlSht.Range[
                                            ExlSht.Cells[Rng.X + Rng.HeaderYCount + i, Rng.Y],
                                            ExlSht.Cells[Rng.X + Rng.HeaderYCount + i, Rng.YData - 1]
                                        ].Merge();
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Процедура форматирования данных
        /// </summary>
        /// <param name="ExlSht"></param>
        private void AreaRedraw_Data(Worksheet ExlSht)
        {
            // DataRange can yield null, in which case no data formatting is done.
            Range rng = ExecData.Rng.DataRange(ExlSht);
            if (rng != null)
            {
                // The data block is unlocked by default; a rule's IsLock value, passed through
                // SpanFormatApply, can lock parts of it.
                rng.Locked = false;

                if (ArParameters.DataFont != null)
                {
                    rng.Font.Bold = ArParameters.DataFont.Bold;
                    rng.Font.Italic = ArParameters.DataFont.Italic;
                    rng.Font.Name = ArParameters.DataFont.Name;
                    rng.Font.Size = ArParameters.DataFont.Size;
                    rng.Font.Strikethrough = ArParameters.DataFont.Strikeout;
                    rng.Font.Underline = ArParameters.DataFont.Underline;
                }
                if (ArParameters.DataFontColor != Color.Empty) rng.Font.Color = ColorTranslator.ToOle(ArParameters.DataFontColor);
                if (ArParameters.DataBackColor != Color.Empty) rng.Interior.Color = ColorTranslator.ToOle(ArParameters.DataBackColor);
                // Here both null and empty strings leave the number format unchanged, whereas
                // extended headers check only for null.
                if (!String.IsNullOrEmpty(ArParameters.DataNumberFormat)) rng.NumberFormat = ArParameters.DataNumberFormat;


                // Pass i = 0 walks the X dictionaries and i = 1 the Y ones, applying each
                // dictionary's node format to the data zone through its selection spans; NDicX and
                // NDicY must not exceed the Dics and DicsNodeSelText counts.
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < (i == 0 ? ExecData.ArData.NDicX : ExecData.ArData.NDicY); j++)
                    {
                        MShArDicFormat df = i == 0 ? AxisX.Dics[j].DicFormat : AxisY.Dics[j].DicFormat;
                        MShExclSelText slt = i == 0 ? ExecData.AxisExecX.DicsNodeSelText[j] : ExecData.AxisExecY.DicsNodeSelText[j];
                        AreaRedraw_NodeFormat(ExlSht, i == 0, df, slt, 2);
                    }
                }
            }
        }


        /// <summary>
        /// Процедура форматирования мер
        /// </summary>
        /// <param name="ExlSht"></param>
        private void AreaRedraw_MeasFormat(Worksheet ExlSht)
        {
            // The measure dictionary is found on whichever axis has MeasInd >= 0; X wins when both
            // do.
            if (AxisX.MeasInd >= 0 || AxisY.MeasInd >= 0)
            {
                bool IsX = AxisX.MeasInd >= 0;
                int j = IsX ? AxisX.MeasInd : AxisY.MeasInd;

                MShAxis Ax = IsX ? AxisX : AxisY;
                MShAxisExec Axx = IsX ? ExecData.AxisExecX : ExecData.AxisExecY;

                if (Ax != null)
                    for (int i = 0; i < Ax.Dics[j].Selection.Status.Count; i++)
                    {
                        // The measure for selection entry i is looked up by Item1, and its
                        // attribute at position 6, cast to string, is the key into
                        // MeasFrmlsDtFrmts.
                        string FormulaCode = (string)FModel.Model.Measures.Values[Ax.Dics[j].Selection.Status[i].Item1].AttrVals[6];

                        // MeasFormatSelText is indexed in step with Selection.Status; a format is
                        // applied only when the span exists, the key is found and the data format
                        // is not null.
                        if (Axx.MeasFormatSelText[i] != null &&
                            MeasFrmlsDtFrmts.TryGetValue(FormulaCode, out (List<MShMeasFormula>, MShMeasDataFormat, int) res) &&
                            res.Item2 != null)
                        {
                            // For the dev or admin repository no workbook is passed; otherwise the
                            // active workbook is.
                            if (FModel == Globals.ThisAddIn.RepositoryDev || FModel == Globals.ThisAddIn.RepositoryAdmin)
                                Axx.MeasFormatSelText[i].SpanFormatApply(IsX, ExlSht, ExecData.Rng, 2, "DataFormat", null, res.Item2, ObjCode,
                                    FModel.Model.Measures.Values[Ax.Dics[j].Selection.Status[i].Item1].ValCode);
                            else
                                Axx.MeasFormatSelText[i].SpanFormatApply(IsX, ExlSht, ExecData.Rng, 2, "DataFormat", Globals.ThisAddIn.ActiveWrkBook, res.Item2, ObjCode,
                                    FModel.Model.Measures.Values[Ax.Dics[j].Selection.Status[i].Item1].ValCode);
                        }
                    }
            }
        }

        /// <summary>
        /// Процедура форматирования по правилам
        /// </summary>
        /// <param name="ExlSht"></param>
        private void AreaRedraw_RuleFormating(Worksheet ExlSht)
        {
            // Without area-level rules, the rules of both axes are merged and tagged with their
            // axis and original index, which selects the matching RulesSelText. They are sorted by
            // SortNumber; OrderBy is stable, so ties keep X rules before Y in their list order.
            if (AxisFormatRules == null)
            {
                var AxFRls = new List<(MShAxisFormatRule, bool, int)>();

                for (int i = 0; i < AxisX.FormatRules.Count(); i++)
                    AxFRls.Add((AxisX.FormatRules[i], true, i));
                for (int i = 0; i < AxisY.FormatRules.Count(); i++)
                    AxFRls.Add((AxisY.FormatRules[i], false, i));

                AxFRls = AxFRls.OrderBy(fr => fr.Item1.SortNumber).ToList();

                for (int i = 0; i < AxFRls.Count(); i++)
                {
                    MShAxisFormatRule FRl = AxFRls[i].Item1;
                    MShExclSelText FRlSlt = AxFRls[i].Item2 ? ExecData.AxisExecX.RulesSelText[AxFRls[i].Item3] : ExecData.AxisExecY.RulesSelText[AxFRls[i].Item3];

                    // One rule can target several zones; the header zone gets no IsLock setting.
                    if (FRl.IsHeader) FRlSlt.SpanFormatApply(AxFRls[i].Item2, ExlSht, ExecData.Rng, 1, "Font", FRl.Font, "FontColor", FRl.FontColor, "BackColor", FRl.BackColor, "NumberFormat", FRl.NumberFormat);
                    if (FRl.IsData) FRlSlt.SpanFormatApply(AxFRls[i].Item2, ExlSht, ExecData.Rng, 2, "Font", FRl.Font, "FontColor", FRl.FontColor, "BackColor", FRl.BackColor, "IsLock", FRl.IsBlock, "NumberFormat", FRl.NumberFormat);
                    if (FRl.IsExtHeader) FRlSlt.SpanFormatApply(AxFRls[i].Item2, ExlSht, ExecData.Rng, 4, "Font", FRl.Font, "FontColor", FRl.FontColor, "BackColor", FRl.BackColor, "IsLock", FRl.IsBlock, "NumberFormat", FRl.NumberFormat);
                }
            }
            else
            {
                // Area-level rules carry their own IsX, are paired by index with
                // ExecData.RulesSelText and are applied in list order without sorting.
                for (int i = 0; i < AxisFormatRules.Count(); i++)
                {
                    MShAxisFormatRule FRl = AxisFormatRules[i];
                    MShExclSelText FRlSlt = ExecData.RulesSelText[i];

                    if (FRl.IsHeader) FRlSlt.SpanFormatApply(FRl.IsX, ExlSht, ExecData.Rng, 1, "Font", FRl.Font, "FontColor", FRl.FontColor, "BackColor", FRl.BackColor, "NumberFormat", FRl.NumberFormat);
                    if (FRl.IsData) FRlSlt.SpanFormatApply(FRl.IsX, ExlSht, ExecData.Rng, 2, "Font", FRl.Font, "FontColor", FRl.FontColor, "BackColor", FRl.BackColor, "IsLock", FRl.IsBlock, "NumberFormat", FRl.NumberFormat);
                    if (FRl.IsExtHeader) FRlSlt.SpanFormatApply(FRl.IsX, ExlSht, ExecData.Rng, 4, "Font", FRl.Font, "FontColor", FRl.FontColor, "BackColor", FRl.BackColor, "IsLock", FRl.IsBlock, "NumberFormat", FRl.NumberFormat);
                }
            }
        }

    }
}
