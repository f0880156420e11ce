/*
 * Formats and fills the header areas of the cube layout on an Excel worksheet, for the column axis
 * (X) or the row axis (Y). AreaRedraw_SetHeaderBase clears and styles the header range, builds
 * per-cell wrap, indent and number-format arrays for every field of every dictionary on the axis,
 * and writes each array to Excel in one call. It then writes the header values, merging cells
 * first when the area asks for it. AreaRedraw_NodeFormat is called once per dictionary with fields
 * to style node cells. AreaRedraw_SetHeaderFieldName writes the field captions into the corner
 * cells at the range origin, one row (X) or one column (Y).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ElveBex.MSHData;
using Microsoft.Office.Interop.Excel;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Application = Microsoft.Office.Interop.Excel.Application;
using Font = System.Drawing.Font;

namespace ElveBex.DraroTro
{
    public partial class MShArea : MShObject
    {
        #region AreaRedraw (Перерисовка рабочего пространства куба)

        /// <summary>
        /// IsX picks the axis. On X, header elements run down the rows and dictionary fields across
        /// the columns; on Y this is transposed. All work reads ExecData, so it must already hold
        /// the ranges (Rng), the layout data (ArData) and the axis execution state.
        /// </summary>
        void AreaRedraw_SetHeaderBase(Worksheet ExlSht, bool IsX)
        {
            // The Y header is skipped entirely when ExecData.IsHideY is set. The X header is
            // always processed when ExecData exists.
            if (ExecData != null && (IsX || !ExecData.IsHideY))
            {
                // PrevHeader is the block that receives the wrap, indent and format arrays and the
                // values. For Y, the clearing and base styling at the else branch go to the
                // separate range from HeaderYRange2 instead.
                Range PrevHeader = IsX ? ExecData.Rng.HeaderXRange(ExlSht) : ExecData.Rng.HeaderYRange(ExlSht);
                Range PrevHeader2 = null; 
                if (!IsX) PrevHeader2 = ExecData.Rng.HeaderYRange2(ExlSht);
                
                MShAxis Ax = IsX ? AxisX : AxisY;
                MShAxisExec AxEx = IsX ? ExecData.AxisExecX : ExecData.AxisExecY;
                // Each tuple describes one header element. Its five components hold, per
                // dictionary position on the axis, an index used below through HeadItem.
                List<(int, int, int, int, int)> HeadData = IsX ? ExecData.ArData.Data_XHead : ExecData.ArData.Data_YHead;
                // FltrData is the selection status list of the axis's measure dictionary. It stays
                // null when the axis has no measure dictionary (MeasInd < 0), and it is only read
                // in the MeasInd == i branch.
                List<(int, string)> FltrData = Ax.MeasInd >= 0 ? Ax.Dics[Ax.MeasInd].Selection.Status : null;
                
                // FM is the model's measure dictionary. FM.Values is indexed with entries taken
                // from FltrData.
                MShDictionary FM = FModel.Model.Measures;

                // Maps a dictionary position ind to the matching tuple component of HeadData[k].
                // Positions 0 to 4 are supported; any other value yields 0, so element k is then
                // read as index 0 of that dictionary's selection.
                int HeadItem(int k, int ind)
                {
                    switch (ind)
                    {
                        case 0: return HeadData[k].Item1;
                        case 1: return HeadData[k].Item2;
                        case 2: return HeadData[k].Item3;
                        case 3: return HeadData[k].Item4;
                        case 4: return HeadData[k].Item5;
                        default: return 0;
                    }
                }

                // The array sizes follow the axis orientation. For example, on X with NElem = 10
                // and HeaderXCount = 4, the arrays are 10 rows by 4 columns. On Y with
                // HeaderYCount = 3 and NElem = 10, they are 3 by 10.
                if (ExecData != null && PrevHeader != null)
                {
                    int NElem = IsX ? ExecData.ArData.NElemX : ExecData.ArData.NElemY;
                    int Rows = IsX ? NElem : ExecData.Rng.HeaderYCount;
                    int Cols = IsX ? ExecData.Rng.HeaderXCount : NElem;

                    // An axis with no elements or no header cells gets no clearing, styling or
                    // writing at all.
                    if (Rows > 0 && Cols > 0)
                    {
                        // These arrays are filled cell by cell in memory and assigned to the range
                        // in one call each at the end. Any cell the loops do not reach keeps
                        // false, 0 or null.
                        var HdLabel = new bool[Rows, Cols];
                        var HdIndent = new int[Rows, Cols];
                        var HdNumberFormat = new string[Rows, Cols];

                        // Clearing first removes the previous values and formats. Locking then
                        // protects the cells when sheet protection is on. The area-level label
                        // font and colours are applied only when set, and Color.Empty means leave
                        // the Excel default.
                        if (IsX)
                        {
                            PrevHeader.Clear();
                            PrevHeader.Locked = true;
                            PrevHeader.Interior.Pattern = XlPattern.xlPatternSolid;
                            PrevHeader.Interior.PatternColorIndex = XlColorIndex.xlColorIndexAutomatic;
                            PrevHeader.VerticalAlignment = XlVAlign.xlVAlignTop;
                            if (ArParameters.LabelFont != null)
                            {
                                PrevHeader.Font.Bold = ArParameters.LabelFont.Bold;
                                PrevHeader.Font.Italic = ArParameters.LabelFont.Italic;
                                PrevHeader.Font.Name = ArParameters.LabelFont.Name;
                                PrevHeader.Font.Size = ArParameters.LabelFont.Size;
                                PrevHeader.Font.Strikethrough = ArParameters.LabelFont.Strikeout;
                                PrevHeader.Font.Underline = ArParameters.LabelFont.Underline;
                            }
                            if (ArParameters.LabelFontColor != Color.Empty)
                                PrevHeader.Font.Color = ColorTranslator.ToOle(ArParameters.LabelFontColor);
                            if (ArParameters.LabelBackColor != Color.Empty)
                                PrevHeader.Interior.Color = ColorTranslator.ToOle(ArParameters.LabelBackColor);
                        }
                        else
                        {
                            // For Y the base styling goes to the HeaderYRange2 block, while the
                            // arrays and values later still go to PrevHeader.
                            PrevHeader2.Clear();
                            PrevHeader2.Locked = true;
                            PrevHeader2.Interior.Pattern = XlPattern.xlPatternSolid;
                            PrevHeader2.Interior.PatternColorIndex = XlColorIndex.xlColorIndexAutomatic;
                            PrevHeader2.VerticalAlignment = XlVAlign.xlVAlignTop;
                            if (ArParameters.LabelFont != null)
                            {
                                PrevHeader2.Font.Bold = ArParameters.LabelFont.Bold;
                                PrevHeader2.Font.Italic = ArParameters.LabelFont.Italic;
                                PrevHeader2.Font.Name = ArParameters.LabelFont.Name;
                                PrevHeader2.Font.Size = ArParameters.LabelFont.Size;
                                PrevHeader2.Font.Strikethrough = ArParameters.LabelFont.Strikeout;
                                PrevHeader2.Font.Underline = ArParameters.LabelFont.Underline;
                            }
                            if (ArParameters.LabelFontColor != Color.Empty)
                                PrevHeader2.Font.Color = ColorTranslator.ToOle(ArParameters.LabelFontColor);
                            if (ArParameters.LabelBackColor != Color.Empty)
                                PrevHeader2.Interior.Color = ColorTranslator.ToOle(ArParameters.LabelBackColor);
                        }

                        // sk is the first header cell offset of the current dictionary, and i is
                        // its position on the axis. Both advance together at the end of each pass,
                        // so the offset after two dictionaries with 2 and 3 fields is 5.
                        int sk = 0, i = 0, c;
                        Range HeadRn;

                        // Dictionaries are visited in axis order, so their field blocks sit next
                        // to each other in the header.
                        foreach (DicSelFrm dc in Ax.Dics)
                        {
                            c = dc.DicFormat.DicFields.Count();
                            // HeaderRange returns the c-cell block of this dictionary. When it is
                            // null, the dictionary's header font is skipped, but its array entries
                            // are still filled.
                            if ((HeadRn = ExecData.Rng.HeaderRange(ExlSht, IsX, sk, c)) != null)
                            {
                                if (dc.DicFormat.HeaderFont != null)
                                {
                                    HeadRn.Font.Bold = dc.DicFormat.HeaderFont.Bold;
                                    HeadRn.Font.Italic = dc.DicFormat.HeaderFont.Italic;
                                    HeadRn.Font.Name = dc.DicFormat.HeaderFont.Name;
                                    HeadRn.Font.Size = dc.DicFormat.HeaderFont.Size;
                                    HeadRn.Font.Strikethrough = dc.DicFormat.HeaderFont.Strikeout;
                                    HeadRn.Font.Underline = dc.DicFormat.HeaderFont.Underline;
                                }
                                if (dc.DicFormat.HeaderFontColor != Color.Empty)
                                    HeadRn.Font.Color = ColorTranslator.ToOle(dc.DicFormat.HeaderFontColor);
                            }

                            string NumFmt, FT;
                            int j, kk;
                            for (j = 0; j < c; j++)
                            {
                                FT = dc.DicFormat.DicFields[j].FieldType;
                                // Picks the Excel number format from the field type. CODE and any
                                // unlisted type get the header format. CODE_DATE and
                                // DATE_ATTRIBUTE_D get the date format, DATE_ATTRIBUTE_M gets the
                                // month format, and ATTRIBUTE_G gets the general format.
                                NumFmt = FT.Equals("CODE") ? MShConstants.HeaderNumberFormat : (FT.Equals("CODE_DATE") || FT.Equals("DATE_ATTRIBUTE_D")) ? MShConstants.DateNumberFormat : FT.Equals("DATE_ATTRIBUTE_M") ? MShConstants.MonthNumberFormat : FT.Equals("ATTRIBUTE_G") ? MShConstants.GeneralNumberFormat : MShConstants.HeaderNumberFormat;

                                // Each element kk receives the same wrap flag and base format for
                                // field j. Indent and drill prefix can differ per element.
                                for (kk = 0; kk < NElem; kk++)
                                {
                                    if (IsX)
                                    {
                                        HdLabel[kk, sk + j] = dc.DicFormat.IsWrap;
                                        // For the measure dictionary, the indent comes from the
                                        // measure itself. HeadItem(kk, i) selects an entry of
                                        // FltrData, and that entry's Item1 indexes FM.Values. The
                                        // seventh attribute value, when it is a string, is looked
                                        // up in MeasFrmlsDtFrmts, and its third item becomes the
                                        // indent. Otherwise the indent is 0.
                                        if (Ax.MeasInd == i)
                                        {
                                            if (FM.Values[FltrData[HeadItem(kk, i)].Item1].AttrVals[6] is string Fml && MeasFrmlsDtFrmts.TryGetValue(Fml, out (List<MShMeasFormula>, MShMeasDataFormat, int) fd))
                                                HdIndent[kk, sk + j] = fd.Item3;
                                            else
                                                HdIndent[kk, sk + j] = 0;
                                        }
                                        else
                                        {
                                            // For other dictionaries, only the first field is
                                            // shifted, and only when node shift is on. It takes
                                            // the hierarchy level that AxEx holds for element kk
                                            // in dictionary i.
                                            if (j == 0 && dc.DicFormat.IsNodeShift && AxEx != null)
                                                HdIndent[kk, sk + j] = AxEx.Level[kk, i];
                                            else
                                                HdIndent[kk, sk + j] = 0;
                                        }

                                        // drill
                                        if (j == 0 && dc.DicFormat.IsDrill && AxEx.IsNodeDic[i] != null && !(AxEx.IsNodeDic[i][kk] < 0))
                                        {
                                            // A drillable node in the first field gets a quoted
                                            // literal, the collapsed or expanded marker, placed
                                            // before its number format. Excel then shows the
                                            // marker in front of the value without changing the
                                            // cell value. Elements whose IsNodeDic entry is
                                            // negative keep the plain format.
                                            if (AxEx.IsNodeClosedDic[i][kk])
                                                HdNumberFormat[kk, sk + j] = "\"" + MShConstants.collapsed + "\"" + NumFmt;
                                            else
                                                HdNumberFormat[kk, sk + j] = "\"" + MShConstants.expanded + "\"" + NumFmt;
                                        }
                                        else
                                            HdNumberFormat[kk, sk + j] = NumFmt;
                                    }
                                    else
                                    {
                                        // Same rules as the X branch with the indexes swapped: the
                                        // field is the row and the element is the column.
                                        HdLabel[sk + j, kk] = dc.DicFormat.IsWrap;
                                        if (Ax.MeasInd == i)
                                        {
                                            if (FM.Values[FltrData[HeadItem(kk, i)].Item1].AttrVals[6] is string Fml && MeasFrmlsDtFrmts.TryGetValue(Fml, out (List<MShMeasFormula>, MShMeasDataFormat, int) fd))
                                                HdIndent[sk + j, kk] = fd.Item3;
                                            else
                                                HdIndent[sk + j, kk] = 0;
                                        }
                                        else
                                        {
                                            if (j == 0 && dc.DicFormat.IsNodeShift && AxEx != null)
                                                HdIndent[sk + j, kk] = AxEx.Level[kk, i];
                                            else
                                                HdIndent[sk + j, kk] = 0;
                                        }

                                        // drill
                                        if (j == 0 && dc.DicFormat.IsDrill && AxEx.IsNodeDic[i] != null && !(AxEx.IsNodeDic[i][kk] < 0))
                                        {
                                            if (AxEx.IsNodeClosedDic[i][kk])
                                                HdNumberFormat[sk + j, kk] = "\"" + MShConstants.collapsed + "\"" + NumFmt;
                                            else
                                                HdNumberFormat[sk + j, kk] = "\"" + MShConstants.expanded + "\"" + NumFmt;
                                        }
                                        else
                                            HdNumberFormat[sk + j, kk] = NumFmt;
                                    }
                                }
                            }

                            // Node styling for this dictionary uses its selection text spans.
                            // HeadData = 1 selects the label variants of the node styles.
                            if (c > 0)
                            {
                                AreaRedraw_NodeFormat(ExlSht, IsX, dc.DicFormat, AxEx.DicsNodeSelText[i], 1);
                            }

                            sk += c;
                            i++;
                        }

                        // The header values are fetched after all formatting, and each array is
                        // assigned as a whole, one COM call per property.
                        var DataHead = ExecData.ArData.GetHeader(IsX, this);

                        PrevHeader.WrapText = HdLabel;
                        PrevHeader.IndentLevel = HdIndent;
                        PrevHeader.NumberFormat = HdNumberFormat;
                        
                        // When cell joining is on for this axis, any existing values are cleared
                        // so the merge runs on empty cells. The values are written back
                        // afterwards.
                        if (IsX ? ArParameters.IsCellJoinX : ArParameters.IsCellJoinY)
                        {
                            if (DataHead != null) PrevHeader.Value2 = null;
                            ExecData.Rng.HeaderMerge(IsX, ExlSht, this);
                        }

                        // The values are written last, so they land on the final merged or
                        // unmerged layout. A null header leaves the cleared range empty.
                        if (DataHead != null) PrevHeader.Value2 = DataHead;
                    }
                }
            }
        }

        /// <summary>
        /// HeadData selects the style set: 1 uses the dictionary's label node font and colours, and
        /// any other value uses the data node ones. SpanFormatApply receives alternating property
        /// names and values, plus bare "IsBold" flags, and applies them to the spans in SlTxt.
        /// </summary>
        void AreaRedraw_NodeFormat(Worksheet ExlSht, bool IsX, MShArDicFormat df,
            MShExclSelText SlTxt, int HeadData)
        {
            Font NdFont;

            // For data nodes, the area-level back colour, when set, overrides the dictionary's own
            // data node back colour.
            bool isBoldND = HeadData == 1 ? ArParameters.IsBoldLabelNode : ArParameters.IsBoldDataNode;
            Font ndf = HeadData == 1 ? df.NodeFont : df.NodeDataFont;
            Color ndfc = HeadData == 1 ? df.NodeFontColor : df.NodeDataFontColor;
            Color ndbc = HeadData == 1 ? df.NodeBackColor : (ArParameters.DataNodeBackColor != Color.Empty ? ArParameters.DataNodeBackColor : df.NodeDataBackColor);

            // The else-if chain passes only the properties that are set, so unset ones leave the
            // cells unchanged. With a font, bold is folded into a new Font that adds
            // FontStyle.Bold. Without a font, bold is passed as the "IsBold" flag. Data nodes also
            // pass "IsLock" with IsLockNodeData.
            if (ndf != null && ndfc != Color.Empty && ndbc != Color.Empty)
            {
                if (isBoldND)
                    NdFont = new Font(ndf, ndf.Style | FontStyle.Bold);
                else
                    NdFont = ndf;

                if (HeadData == 1)
                    SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "Font", NdFont, "FontColor", ndfc, "BackColor", ndbc);
                else
                    SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "Font", NdFont, "FontColor", ndfc, "BackColor", ndbc, "IsLock", df.IsLockNodeData);
            }
            else if (ndf != null && ndfc != Color.Empty)
            {
                if (isBoldND)
                    NdFont = new Font(ndf, ndf.Style | FontStyle.Bold);
                else
                    NdFont = ndf;

                if (HeadData == 1)
                    SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "Font", NdFont, "FontColor", ndfc);
                else
                    SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "Font", NdFont, "FontColor", ndfc, "IsLock", df.IsLockNodeData);
            }
            else if (ndf != null && ndbc != Color.Empty)
            {
                if (isBoldND)
                    NdFont = new Font(ndf, ndf.Style | FontStyle.Bold);
                else
                    NdFont = ndf;

                if (HeadData == 1)
                    SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "Font", NdFont, "BackColor", ndbc);
                else
                    SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "Font", NdFont, "BackColor", ndbc, "IsLock", df.IsLockNodeData);
            }
            else if (ndfc != Color.Empty && ndbc != Color.Empty)
            {
                // Worked case: no font, font colour set, back colour set, bold, HeadData = 2. The
                // call then receives FontColor, BackColor, IsLock with IsLockNodeData, and IsBold.
                if (isBoldND)
                {
                    if (HeadData == 1)
                        SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "FontColor", ndfc, "BackColor", ndbc, "IsBold");
                    else
                        SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "FontColor", ndfc, "BackColor", ndbc, "IsLock", df.IsLockNodeData, "IsBold");
                }
                else
                {
                    if (HeadData == 1)
                        SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "FontColor", ndfc, "BackColor", ndbc);
                    else
                        SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "FontColor", ndfc, "BackColor", ndbc, "IsLock", df.IsLockNodeData);
                }
            }
            else if (ndf != null)
            {
                if (isBoldND)
                    NdFont = new Font(ndf, ndf.Style | FontStyle.Bold);
                else
                    NdFont = ndf;

                if (HeadData == 1)
                    SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "Font", NdFont);
                else
                    SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "Font", NdFont, "IsLock", df.IsLockNodeData);
            }
            else if (ndfc != Color.Empty)
            {
                if (isBoldND)
                {
                    if (HeadData == 1)
                        SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "FontColor", ndfc, "IsBold");
                    else
                        SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "FontColor", ndfc, "IsLock", df.IsLockNodeData, "IsBold");
                }
                else
                {
                    if (HeadData == 1)
                        SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "FontColor", ndfc);
                    else
                        SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "FontColor", ndfc, "IsLock", df.IsLockNodeData);
                }
            }
            else if (ndbc != Color.Empty)
            {
                if (isBoldND)
                {
                    if (HeadData == 1)
                        SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "BackColor", ndbc, "IsBold");
                    else
                        SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "BackColor", ndbc, "IsLock", df.IsLockNodeData, "IsBold");
                }
                else
                {
                    if (HeadData == 1)
                        SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "BackColor", ndbc);
                    else
                        SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "BackColor", ndbc, "IsLock", df.IsLockNodeData);
                }
            }
            else if (isBoldND)
            {
                // When only bold is requested, label nodes get just IsBold and data nodes also get
                // the lock setting. If nothing is set and bold is off, SpanFormatApply is not
                // called.
                if (HeadData == 1)
                    SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "IsBold");
                else
                    SlTxt.SpanFormatApply(IsX, ExlSht, ExecData.Rng, HeadData, "IsLock", df.IsLockNodeData, "IsBold");
            }
        }

        /// <summary>
        /// Uses the FModel parameter, not the member of the same name, to resolve dictionaries.
        /// Every field of every dictionary on the axis takes one slot in order, so the captions
        /// line up with the header cells.
        /// </summary>
        void AreaRedraw_SetHeaderFieldName(MShFullModel FModel, Worksheet ExlSht, bool IsX)
        {
            bool AddHdNames = false;
            MShAxis Ax = IsX ? AxisX : AxisY;
            List<string> Hd_names = new List<string>();
            MShDictionary Dic;
            MShDataTable DR = ExecData.ArData;
            MShRange Rg = ExecData.Rng;

            foreach (DicSelFrm df in Ax.Dics)
            {
                Dic = FModel.Model.Dictionaries[df.Selection.DicCode];
                // Captions are written if at least one dictionary on the axis asks for them.
                // Fields of dictionaries that do not ask get null, which writes an empty cell.
                AddHdNames = AddHdNames || df.DicFormat.IsHdFieldsLabel;

                // A non-empty replacement name wins over the name derived from the field type.
                foreach (MShDicField dff in df.DicFormat.DicFields)
                    if (df.DicFormat.IsHdFieldsLabel)
                        Hd_names.Add(!string.IsNullOrEmpty(dff.ReplacementHdFieldName) ? dff.ReplacementHdFieldName : AreaRedraw_SetHeaderFieldName_Name(Dic, dff));
                    else
                        Hd_names.Add(null);
            }

            int N = Hd_names.Count;
            if (AddHdNames && N > 0)
            {
                // On X the captions form one row of N cells, and on Y one column of N cells.
                string[,] Hd_name = new string[(IsX ? 1 : N), (IsX ? N : 1)];
                
                for (int j = 0; j < N; j++)
                    Hd_name[(IsX ? 0 : j), (IsX ? j : 0)] = Hd_names[j];

                // The target starts at the cell in row Rg.X, column Rg.Y. For example, on X with N
                // = 3, Rg.X = 2 and Rg.Y = 4, the range runs from Cells[2,4] to Cells[2,6].
                Range Rp = ExlSht.Range[ExlSht.Cells[Rg.X, Rg.Y], ExlSht.Cells[Rg.X - 1 + (IsX ? 1 : N), Rg.Y - 1 + (IsX ? N : 1)]];
                var RpVal = Rp.Value;
                // Any exception from writing the captions is discarded, and the method returns
                // normally.
                try
                {
                    Rp.Value2 = Hd_name;
                }
                catch { }
            }
        }
        /// <summary>
        /// Builds a default caption from the field type, using Dic's attribute list for attribute
        /// fields.
        /// </summary>
        string AreaRedraw_SetHeaderFieldName_Name(MShDictionary Dic, MShDicField df)
        {
            switch (df.FieldType)
            {
                case "CODE":
                    // Code fields get a fixed caption.
                    return "Код";

                case "ATTRIBUTE":
                case "CODE_ATTRIBUTE":
                case "DIC_ATTRIBUTE":
                    // A negative AttrInd means the field has no attribute entry, so no caption is
                    // produced.
                    return df.AttrInd >= 0 ? Dic.AttrList[df.AttrInd].ObjName : null;

                default:
                    // Any other field type, including the date and ATTRIBUTE_G types, gets no
                    // caption and its cell is left empty.
                    return null;
            }
        }

        #endregion
    }
}
