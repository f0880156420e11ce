/*
 * Turns spans inside an MShRange into Excel A1-style address strings and applies formatting,
 * locking and data validation to those cells through Excel interop. GetSelsText first picks a band
 * of lines across the range from the axis flag and the selection type. It then pairs that band
 * with each span in the Span list to form one rectangular address per span, packing the addresses
 * into semicolon-joined strings. SpanFormatApply calls GetSelsText, opens one Excel range per
 * packed string and walks a flat key/value argument list to set each option on that range. Both
 * methods read _i_Head, NDicFlds and Span, so those must be set before either call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ElveBex.ResourcesLang;
using Microsoft.Office.Interop.Excel;
using static ElveBex.DraroTro.DefaultFunctions;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Selection settings shared by both methods: the chosen header line, how many lines a type 1
    /// selection covers, and the spans to address.
    /// </summary>
    public class MShExclSelText
    {
        /// <summary>
        /// Offset of one header line from the start of the range. Any negative value, -1 by
        /// default, makes types 0, 1 and 3 fall back to the whole header band, from Y (or X) up to
        /// the line before YData (or XData).
        /// </summary>
        public int _i_Head { get; set; } = -1;
                
        public int NDicFlds { get; set; } = 1;

        /// <summary>
        /// Inclusive (start, end) offsets along the other axis, counted from XData when IsX is true
        /// and from YData otherwise; a span whose start is negative is skipped when addresses are
        /// built.
        /// </summary>
        public List<(int, int)> Span { get; set; } = new List<(int, int)>();

        public MShExclSelText() { }

        public MShExclSelText(int _i_Head, int NDicFlds)
        {
            this._i_Head = _i_Head;                        
            this.NDicFlds = NDicFlds;
        }

        /// <summary>
        /// Returns the addresses for every span with a non-negative start, packed into strings
        /// whose counted length stays below MaxLength; an empty or all-negative Span list yields an
        /// empty list. TypeSel chooses the band: 0 is one header line, 1 is NDicFlds header lines,
        /// 2 is the data lines, 3 runs from the chosen header line to the end, and 4 is the
        /// extended header lines after the header.
        /// </summary>
        public List<string> GetSelsText(bool IsX,MShRange Rng, int TypeSel)
        {
            List<string> res = new List<string>();

            string AdrsText = "";
            string NewSectionText = "";

            int NewSectionTextLength = 0;
            int SectionCurrentLength;

            // Cap on the counted length of one packed string; once adding the next address would
            // reach it, the current string is closed and a new one begins.
            int MaxLength = 255;
            (int BgYX, int EndYX) BgEndYX;

            // With IsX the band bounds give the column part of each address and the spans give the
            // rows; otherwise the roles swap.
            if (IsX)
            {
                // Without header lines only the data-based types 2 and 3 get a band; every other
                // type gets (-1, -1).
                if (Rng.HeaderXCount == 0)
                {
                    if(TypeSel==2 || TypeSel == 3) BgEndYX= (Rng.YData, Rng.Y + Rng.YCount - 1);
                    else BgEndYX = (-1 , -1);
                }
                else if (TypeSel == 0)
                {
                    if (_i_Head >= 0) BgEndYX = (Rng.Y + _i_Head, Rng.Y + _i_Head);
                    else BgEndYX = (Rng.Y, Rng.YData - 1);
                }
                else if (TypeSel == 1)
                {
                    if (_i_Head >= 0) BgEndYX = (Rng.Y + _i_Head, Rng.Y + _i_Head + NDicFlds - 1);
                    else BgEndYX = (Rng.Y, Rng.YData - 1);
                }
                else if (TypeSel == 2) 
                    BgEndYX = (Rng.YData, Rng.Y + Rng.YCount - 1);
                else if (TypeSel == 3)
                {
                    // Type 3 runs from the chosen header line through the last line of the range,
                    // Y + YCount - 1, so it covers the remaining header lines and all data.
                    if (_i_Head >= 0) BgEndYX = (Rng.Y + _i_Head, Rng.Y + Rng.YCount - 1);
                    else BgEndYX = (Rng.Y, Rng.YData - 1);
                }
                else if(TypeSel == 4)
                    BgEndYX = (Rng.Y + Rng.HeaderXCount, Rng.Y + Rng.HeaderXCount + Rng.ExtHeaderXCount - 1);
                else
                    BgEndYX = (-1, -1);
            }
            else
            {
                // Same choice along X, using HeaderYCount, XData and XCount in place of their Y
                // counterparts.
                if (Rng.HeaderYCount == 0)
                {
                    if (TypeSel == 2 || TypeSel == 3) BgEndYX = (Rng.XData, Rng.X + Rng.XCount - 1);
                    else BgEndYX = (-1, -1);
                }
                else if (TypeSel == 0)
                {
                    if (_i_Head >= 0) BgEndYX = (Rng.X + _i_Head, Rng.X + _i_Head);
                    else BgEndYX = (Rng.X, Rng.XData - 1);
                }
                else if (TypeSel == 1)
                {
                    if (_i_Head >= 0) BgEndYX = (Rng.X + _i_Head, Rng.X + _i_Head + NDicFlds - 1);
                    else BgEndYX = (Rng.X, Rng.XData - 1);
                }
                else if (TypeSel == 2)
                    BgEndYX = (Rng.XData, Rng.X + Rng.XCount - 1);
                else if (TypeSel == 3)
                {
                    if (_i_Head >= 0) BgEndYX = (Rng.X + _i_Head, Rng.X + Rng.XCount - 1);
                    else BgEndYX = (Rng.X, Rng.XData - 1);
                }
                else if (TypeSel == 4)
                    BgEndYX = (Rng.X + Rng.HeaderYCount, Rng.X + Rng.HeaderYCount + Rng.ExtHeaderYCount - 1);
                else
                    BgEndYX = (-1, -1);
            }
                        
            // The loop variable shares its name with the Span property; the collection walked is
            // the property, and inside the loop Span means one tuple.
            foreach (var Span in Span)
            {
                if (Span.Item1 >= 0)
                {
                    // Example: with IsX, XData 10 and span (0, 2), the address runs from row 10 to
                    // row 12, with both columns taken from GetABCExcAdr of the band's two bounds.
                    if (IsX) AdrsText = GetABCExcAdr(BgEndYX.BgYX) + (Rng.XData + Span.Item1).ToString() +":"+ GetABCExcAdr(BgEndYX.EndYX) + (Rng.XData + Span.Item2).ToString();
                    else AdrsText = GetABCExcAdr(Rng.YData + Span.Item1) + BgEndYX.BgYX.ToString() + ":"+ GetABCExcAdr(Rng.YData + Span.Item2) + BgEndYX.EndYX.ToString();

                    // One is added for the semicolon separator, so even the first address in a
                    // string counts one extra; a 7-character address counts as 8.
                    SectionCurrentLength = AdrsText.Count() + 1;
                    // Strict comparison: a string is closed as soon as the running count would
                    // reach 255, not only when it would exceed it.
                    if (NewSectionTextLength + SectionCurrentLength < MaxLength)
                    {
                        NewSectionTextLength += SectionCurrentLength;

                        if (NewSectionText.Count() > 0) NewSectionText = NewSectionText + ";" + AdrsText;
                        else NewSectionText = AdrsText;
                    }
                    else
                    {
                        // The closed string is stored, and the current address starts the next one
                        // with its own count as the new running total.
                        res.Add(NewSectionText);
                        NewSectionTextLength = SectionCurrentLength;
                        NewSectionText = AdrsText;
                    }
                }
            }

            // The last open string is stored only when something was counted, so an empty Span
            // list returns no empty string.
            if(NewSectionTextLength > 0) res.Add(NewSectionText);

            return res;
        }
    
        /// <summary>
        /// Formats every address from GetSelsText on the worksheet. pars is a flat list of string
        /// keys, each followed by its values: Font, FontColor, BackColor, IsLock and NumberFormat
        /// take one, IsBold none, and DataFormat four. Each key must be a string with all its
        /// values present, since the slots are read by index without a bounds check.
        /// </summary>
        public void SpanFormatApply(bool IsX, Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht, MShRange Rng, int TypeSel, params object[] pars)
        {
            // Skips the non-X case with no header lines unless the type is 2 or 3, which are
            // exactly the cases where GetSelsText would otherwise use (-1, -1) bounds.
            if (IsX || TypeSel == 2 || TypeSel == 3 || Rng.HeaderYCount > 0)
            {
                List<string> AdrsWrLstText = GetSelsText(IsX, Rng, TypeSel);

                // Cached for the whole call: the first successful dictionary step builds the list
                // reference and its date format, and later ranges reuse them.
                string DicC = null;
                string DtFmt = null;

                if (pars != null && pars.Count() > 0 && AdrsWrLstText != null)
                {
                    // All options are applied again to each packed address string, since each one
                    // becomes its own Excel range.
                    foreach (string AdrsText in AdrsWrLstText)
                    {
                        Excel.Range Rng_1 = ExclWrkSht.Range[AdrsText, System.Type.Missing];

                        int count_2 = pars.Count();
                        int i_1 = 0;
                        while (i_1 < count_2)
                        {
                            switch ((string)pars[i_1])
                            {
                                case "Font":
                                    // A null value skips the option but still consumes its slot,
                                    // keeping the index aligned with the next key.
                                    if (pars[i_1 + 1] != null)
                                    {
                                        System.Drawing.Font font = (System.Drawing.Font)pars[i_1 + 1];
                                        if (font != null)
                                        {
                                            // The style flags, name and size of the System.Drawing
                                            // font are copied onto the Excel font, with Strikeout
                                            // mapped to Strikethrough.
                                            Rng_1.Font.Bold = font.Bold;
                                            Rng_1.Font.Italic = font.Italic;
                                            Rng_1.Font.Name = font.Name;
                                            Rng_1.Font.Size = font.Size;
                                            Rng_1.Font.Strikethrough = font.Strikeout;
                                            Rng_1.Font.Underline = font.Underline;
                                        }
                                    }
                                    i_1 += 2;
                                    break;
                                case "FontColor":
                                    if (pars[i_1 + 1] != null)
                                    {
                                        System.Drawing.Color cfont = (System.Drawing.Color)pars[i_1 + 1];
                                        // Color.Empty leaves the current colour in place; any
                                        // other colour is converted to the OLE colour value that
                                        // Excel takes.
                                        if (cfont != System.Drawing.Color.Empty) Rng_1.Font.Color = ColorTranslator.ToOle(cfont);
                                    }
                                    i_1 += 2;
                                    break;
                                case "BackColor":
                                    if (pars[i_1 + 1] != null)
                                    {
                                        System.Drawing.Color cfon = (System.Drawing.Color)pars[i_1 + 1];
                                        if (cfon != System.Drawing.Color.Empty) Rng_1.Interior.Color = ColorTranslator.ToOle(cfon);
                                    }
                                    i_1 += 2;
                                    break;
                                case "IsBold":
                                    // IsBold has no value slot, so the index moves by one.
                                    Rng_1.Font.Bold = true;
                                    i_1 += 1;
                                    break;
                                case "IsLock":
                                    if (pars[i_1 + 1] != null) Rng_1.Locked = (bool)pars[i_1 + 1];
                                    i_1 += 2;
                                    break;
                                case "NumberFormat":
                                    if (!String.IsNullOrEmpty((string)pars[i_1 + 1])) Rng_1.NumberFormat = (string)pars[i_1 + 1];
                                    i_1 += 2;
                                    break;
                                case "DataFormat":
                                    // DataFormat uses the next four slots. ActvWb, the first of
                                    // them, may be null and is checked only for dictionary data.
                                    // The index moves by five whether or not anything is applied.
                                    if (pars[i_1 + 2] != null && pars[i_1 + 3] != null && pars[i_1 + 4] != null)
                                    {
                                        MShActiveWorkBook ActvWb = (MShActiveWorkBook)pars[i_1 + 1];
                                        MShMeasDataFormat MsDtFrm = (MShMeasDataFormat)pars[i_1 + 2];
                                        string ColumnStyleName = (string)pars[i_1 + 3];
                                        string DataStyleName = (string)pars[i_1 + 4];

                                        // DataType selects the treatment: NUMBER applies the
                                        // format's own number format when it is set, BOOL adds a
                                        // warning-level list validation with a fixed two-item
                                        // list, DATE applies the shared date format, and
                                        // DICTIONARY builds a list of allowed values.
                                        if (MsDtFrm.DataType.Equals("NUMBER"))
                                        {
                                            if (!string.IsNullOrEmpty(MsDtFrm.NumberFormat)) Rng_1.NumberFormat = MsDtFrm.NumberFormat;
                                        }
                                        else if (MsDtFrm.DataType.Equals("BOOL"))
                                        {
                                            Rng_1.Validation.Add(XlDVType.xlValidateList, XlDVAlertStyle.xlValidAlertWarning, Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlBetween, "да; нет", System.Type.Missing);
                                        }
                                        else if (MsDtFrm.DataType.Equals("DATE"))
                                        {
                                            Rng_1.NumberFormat = MShConstants.DateNumberFormat;
                                        }
                                        else if (MsDtFrm.DataType.Equals("DICTIONARY"))
                                        {
                                            if (MsDtFrm.DicCode != null && ActvWb != null)
                                            {
                                                bool hasDate = false;

                                                // Built only while no reference is cached. If the
                                                // selection has no Status entries, arr_4 and DicC
                                                // stay null and the build is tried again for the
                                                // next address string.
                                                if (DicC == null)
                                                {
                                                    // The format's own selection is used when present;
                                                    // otherwise a new one is made from the dictionary
                                                    // code with a default rule.
                                                    MShSelection ActiveD = MsDtFrm.DicSel != null ? MsDtFrm.DicSel : new MShSelection(MsDtFrm.DicCode, new SelectionRule());
                                                    ActiveD.limit(ActvWb.WrkBook, true, null);

                                                    string[] arr_4 = null;
                                                    hasDate = false;

                                                    // The field type defaults to CODE, which lists the
                                                    // codes (Item2). CODE_DATE lists the codes and marks
                                                    // the list as dates. ATTRIBUTE lists the attribute
                                                    // at DicAttrInd of the dictionary value indexed by
                                                    // Item1, and CODE_ATTRIBUTE joins code and attribute
                                                    // with a space. A negative DicAttrInd leaves no
                                                    // list.
                                                    string DicFldType = MsDtFrm.DicFldType != null ? MsDtFrm.DicFldType : "CODE";
                                                    if (ActiveD.Status.Count() > 0)
                                                    {
                                                        if (DicFldType.Equals("CODE")) arr_4 = ActiveD.Status.Select(v => v.Item2).ToArray();
                                                        else if (DicFldType.Equals("CODE_DATE"))
                                                        {
                                                            arr_4 = ActiveD.Status.Select(v => v.Item2).ToArray();
                                                            hasDate = true;
                                                            // DtFmt is set only here, and it persists, so later
                                                            // ranges in this call also get the date format when
                                                            // the cached list is reused.
                                                            DtFmt = MShConstants.DateNumberFormat;
                                                        }
                                                        else if (DicFldType.Equals("ATTRIBUTE") && MsDtFrm.DicAttrInd >= 0)
                                                        {
                                                            MShDictionary Dic = ActvWb.WrkBook.Model.Dictionaries[MsDtFrm.DicCode];
                                                            arr_4 = ActiveD.Status.Select(v => (string)Dic.Values[v.Item1].AttrVals[MsDtFrm.DicAttrInd]).ToArray();
                                                        }
                                                        else if (DicFldType.Equals("CODE_ATTRIBUTE") && MsDtFrm.DicAttrInd >= 0)
                                                        {
                                                            MShDictionary Dic = ActvWb.WrkBook.Model.Dictionaries[MsDtFrm.DicCode];
                                                            arr_4 = ActiveD.Status.Select(v => v.Item2 + " " + (string)Dic.Values[v.Item1].AttrVals[MsDtFrm.DicAttrInd]).ToArray();
                                                        }
                                                    }

                                                    // The returned string follows an equals sign as the
                                                    // list source of the validation added below.
                                                    if (arr_4 != null) DicC = ActvWb.WrkBook.DicWorkSheet.SetValuesList(ActvWb.GetExclWorkBook(), ColumnStyleName, DataStyleName, arr_4, hasDate);
                                                }

                                                if (DicC != null)
                                                {
                                                    // Stop-level alert, so entries outside the list are
                                                    // rejected, unlike the warning level used for BOOL.
                                                    Rng_1.Validation.Add(XlDVType.xlValidateList, XlDVAlertStyle.xlValidAlertStop, Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlBetween,
                                                        "=" + DicC, System.Type.Missing);
                                                    if (!String.IsNullOrEmpty(DtFmt)) Rng_1.NumberFormat = DtFmt;
                                                }
                                            }
                                        }
                                    }

                                    i_1 += 5;
                                    break;
                                default:
                                    // An unknown entry, including a value left over after a key,
                                    // advances the index one slot.
                                    i_1 += 1;
                                    break;
                            }
                        }
                    }
                }
            }
        }
    }
}
