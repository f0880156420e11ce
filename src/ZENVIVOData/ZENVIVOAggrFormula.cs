/*
 * Builds the text of an Excel formula that applies the function named by AggrFunction to cells of
 * a referenced area, choosing the cells relative to the cell that holds the formula. The
 * ZenviVoAggrFormulaAdd overloads register the dictionaries to aggregate over in the parallel
 * lists Dics, HierInds, DicXYZ and DicInds. The second overload also runs Get_DVPar_obj, which
 * turns argument strings into coded tuples kept in DV_span_obj1 and DV_span_obj2. GetFormula must
 * be called only after registration: sheet and workbook dictionaries go to GetFormulaMultiArea and
 * axis dictionaries to GetFormulaOneArea. Both builders write into the shared Formula builder and
 * fall back to ErrDefValue when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;
using System.Text;
using ElveBex.DraroTro;

namespace ElveBex.ZENVIVOData
{

    /// <summary>
    /// Holds the state of one aggregate call. The Add methods fill the registrations and parsed
    /// arguments, and the builders read them. The formula cell's own header positions and selection
    /// indexes reach the class only as builder parameters.
    /// </summary>
    public class ZenviVoAggrFormula
    {
        /// <summary>
        /// The area that holds the formula cell. Its FModel supplies the model with its
        /// dictionaries and common formulas. Its RefAreas caches referenced areas once they are
        /// resolved, and its axes and ExecData give the value codes of the current formula cell.
        /// </summary>
        private ZenviVoArea FrmlArea;
        /// <summary>
        /// GetFormulaOneArea tests only for the value 1. Any other value makes the working mode
        /// follow the code in DV_span_obj1 together with IsStatus.
        /// </summary>
        private int AggFormulaType = 1; // 1 - Относительная области формулы; 2 - Согласно условию вхождений справочников агрегатов в область
        /// <summary>
        /// Excel function name written before the cell references. When it equals AVERAGE after
        /// trimming and upper-casing, the builders wrap the result in iferror with 0 as the
        /// fallback.
        /// </summary>
        private string AggrFunction;
        /// <summary>
        /// Entry 0 is the measure whose cells are aggregated. Entry 1, when present, is a condition
        /// measure that is evaluated for each candidate in list mode. Get_DVPar_obj appends to this
        /// list when an argument names a measure.
        /// </summary>
        private List<ZenviVoMeasDims> MeasDimsLst;
        /// <summary>
        /// Text returned instead of a formula when no cell matches or an error is set. It is null
        /// unless the second constructor supplies it, or the second argument of a list, hierarchy
        /// or attribute call supplies it.
        /// </summary>
        private string ErrDefValue = null;
        /// <summary>
        /// Decides how a range between two bounds is read when the first argument's code is below
        /// 5. With true, bounds are positions in the axis selection (mode 3). With false, they are
        /// indexes into the dictionary's full Values list (mode 4).
        /// </summary>
        private bool IsStatus = true;
        private Dictionary<(string, string), ZenviVoArea> MeasAreas = new Dictionary<(string, string), ZenviVoArea>();
        /// <summary>
        /// Dictionaries to aggregate over. Entry k of this list belongs with entry k of HierInds,
        /// DicXYZ and DicInds, and GetFormulaOneArea reads all four with the same index DD.
        /// </summary>
        private List<ZenviVoDictionary> Dics = new List<ZenviVoDictionary>();
        private List<int> HierInds = new List<int>();
        /// <summary>
        /// Where each registered dictionary sits: 0 for the X axis, 1 for the Y axis, 2 for the
        /// sheet dictionary, 3 for the workbook dictionary. DicInds holds the position on the axis,
        /// or -1 for sheet and workbook.
        /// </summary>
        private List<int> DicXYZ = new List<int>();
        private List<int> DicInds = new List<int>();
        /// <summary>
        /// Row positions on the aggregated axis of the referenced area that pass the current test.
        /// The list is cleared for each dictionary handled, and it stays in ascending order because
        /// rows are scanned in order; the range merging relies on that order.
        /// </summary>
        private List<int> FilteredInds1 = new List<int>();
        /// <summary>
        /// Where the formula area holds the dictionary the formula cell is compared on. Item1 is
        /// true for the X axis and false for the Y axis. Item2 is the position on that axis, or -1
        /// when the dictionary is on neither axis.
        /// </summary>
        private (bool, int) _d_FrmlArea = (true, -1);
        /// <summary>
        /// First argument, parsed as (code, payload, Item3, Item4). Codes: 1 value index, 3 integer
        /// shift, 5 list of (index, code) pairs, 6 hierarchy index, 7 attribute index, 999 empty
        /// saved selection, above 999 an error with its message as payload, -1 unset. Codes 2 and 4
        /// are read as a ComFormulas key. Item3 and Item4 hold the income dictionary's
        /// DicsSels_NVals and Dics_NVals counts. For a list with a condition measure they hold an
        /// Actions slot and the income position instead.
        /// </summary>
        private (int, object, int, int) DV_span_obj1 = (-1, null, -1, -1);
        /// <summary>
        /// Second argument, parsed only when the first argument's code is below 5; it closes the
        /// range the first argument opens. While its code stays -1, the range runs to the measure's
        /// own position instead.
        /// </summary>
        private (int, object, int, int) DV_span_obj2 = (-1, null, -1, -1);
        /// <summary>
        /// Value codes of a list argument, used as a set. The second Add overload builds it, and
        /// the mode-5 test probes it with TryGetValue.
        /// </summary>
        private Dictionary<string, bool> DVSelList = null;
        /// <summary>
        /// Output shared by both builders. Each build clears it before writing, so its content
        /// reflects the latest build that produced references.
        /// </summary>
        private StringBuilder Formula = new StringBuilder();
        /// <summary>
        /// Leaves IsStatus true and ErrDefValue null.
        /// </summary>
        public ZenviVoAggrFormula(ZenviVoArea FrmlArea, List<ZenviVoMeasDims> MeasDimsLst, int AggFormulaType, string AggrFunction)
        {
            this.FrmlArea = FrmlArea;
            this.AggFormulaType = AggFormulaType;
            this.AggrFunction = AggrFunction;
            this.MeasDimsLst = MeasDimsLst;
        }
        /// <summary>
        /// Same as the first constructor, but also sets IsStatus and the default text returned when
        /// no formula results.
        /// </summary>
        public ZenviVoAggrFormula(ZenviVoArea FrmlArea, List<ZenviVoMeasDims> MeasDimsLst, int AggFormulaType, string AggrFunction, bool IsStatus, string ErrDefvalue)
        {
            this.FrmlArea = FrmlArea;
            this.AggFormulaType = AggFormulaType;
            this.AggrFunction = AggrFunction;
            this.MeasDimsLst = MeasDimsLst;
            this.IsStatus = IsStatus;
            this.ErrDefValue = ErrDefvalue;
        }
        /// <summary>
        /// Registers a dictionary with a named hierarchy, at an axis code and axis position the
        /// caller gives. When HierCode is null or not in HierList, nothing is added, so the four
        /// parallel lists stay the same length.
        /// </summary>
        public void ZenviVoAggrFormulaAdd(string DicCode, string HierCode, int XYZ, int DicInd)
        {
            ZenviVoDictionary Dic = FrmlArea.FModel.Model.Dictionaries[DicCode];
            if (HierCode != null)
            {
                // Position of the hierarchy in HierList. GetFormulaOneArea uses it as the index
                // into each value's HierLinks in mode 1.
                int i = Dic.HierList.FindIndex(h => h.ObjCode.Equals(HierCode));
                if (i >= 0)
                {
                    Dics.Add(Dic);
                    HierInds.Add(i);
                    DicXYZ.Add(XYZ);
                    DicInds.Add(DicInd);
                }
            }
        }
        /// <summary>
        /// Registers one dictionary for a call with arguments ArgPars. It finds where the measure's
        /// template places the dictionary, parses the first and possibly the second argument into
        /// the span fields, and records where the formula area holds the dictionary the formula
        /// cell is compared on. It does nothing unless MeasDims has income dictionaries and DicCode
        /// is given, and it reads ArgPars[0] unconditionally.
        /// </summary>
        public void ZenviVoAggrFormulaAdd(ZenviVoMeasDims MeasDims, string DicCode, List<string> ArgPars, ZENVIVOIncomeDics IncomeDics)
        {
            if (MeasDims.IncomeDics != null && DicCode != null)
            {
                ZenviVoDictionary Dic = FrmlArea.FModel.Model.Dictionaries[DicCode];
                Dics.Add(Dic);
                bool fnd = true;
                // Search order is the Y axis from its last dictionary backwards, then the X axis,
                // then the sheet and workbook dictionaries. fnd turns false at the first hit, so
                // the later searches add nothing. A Y hit records code 1 and an X hit code 0.
                if (MeasDims.TemplateAxisY != null)
                {
                    for (int i = MeasDims.TemplateAxisY.Dics.Count() - 1; i >= 0 & fnd; i--)
                        if (MeasDims.TemplateAxisY.Dics[i].Selection.DicCode.Equals(DicCode))
                        {
                            DicXYZ.Add(1);
                            DicInds.Add(i);
                            fnd = false;
                        }
                }
                if (MeasDims.TemplateAxisX != null)
                {
                    for (int i = MeasDims.TemplateAxisX.Dics.Count() - 1; i >= 0 & fnd; i--)
                        if (MeasDims.TemplateAxisX.Dics[i].Selection.DicCode.Equals(DicCode))
                        {
                            DicXYZ.Add(0);
                            DicInds.Add(i);
                            fnd = false;
                        }

                }
                // Sheet and workbook dictionaries have no axis position, so they record -1. If the
                // first registration gets code 2 or 3, GetFormula sends the build to
                // GetFormulaMultiArea.
                if (fnd && MeasDims.ShtDicCode != null && MeasDims.ShtDicCode.Equals(DicCode))
                {
                    DicXYZ.Add(2);
                    DicInds.Add(-1);
                    fnd = false;
                }
                if (fnd && MeasDims.WrkBkDicCode != null && MeasDims.WrkBkDicCode.Equals(DicCode))
                {
                    DicXYZ.Add(3);
                    DicInds.Add(-1);
                    fnd = false;
                }
                // Position of the dictionary among the income dictionaries; its two counts later
                // bound the shifts. When the position is -1, both bounds are -1, so every shift
                // then fails its range check.
                int dx = IncomeDics.IncomeDics.FindIndex(d => d.ObjCode.Equals(DicCode));
                // Get_DVPar_obj may append a measure to MeasDimsLst, so the count tested next can
                // differ from the count before the call. For a list with a condition measure,
                // Item3 becomes the value GetDicId12 returns for DicCode in that measure's area.
                // Item4 becomes the income position, or 10 and 11 for the formula area's sheet and
                // workbook dictionaries.
                var _DV_obj1 = Get_DVPar_obj(Dic, ArgPars[0], IncomeDics);
                if (_DV_obj1.Item1 != 5 || MeasDimsLst.Count <= 1)
                    DV_span_obj1 = (_DV_obj1.Item1, _DV_obj1.Item2, dx >= 0 ? IncomeDics.DicsSels_NVals[dx] : -1, dx >= 0 ? IncomeDics.Dics_NVals[dx] : -1);
                else
                    DV_span_obj1 = (_DV_obj1.Item1, _DV_obj1.Item2, MeasDims.FModel.Model.GetDicId12(MeasDims.FModel.Model.GetGnIdByCode(MeasDimsLst[1].MeasAreaCode), DicCode), dx >= 0 ? dx : (DicCode.Equals(FrmlArea.ShtDic.Item1) ? 10 : (DicCode.Equals(FrmlArea.WrkBkDic.Item1) ? 11 : -1)));

                // Only single values and shifts take a second argument as the other range end. For
                // lists, hierarchies and attributes, the second argument becomes ErrDefValue
                // instead. For example, a LIST argument followed by 0 makes the build return 0
                // when nothing matches.
                if (_DV_obj1.Item1 < 5)
                {
                    if (ArgPars.Count > 1)
                    {
                        var _DV_obj2 = Get_DVPar_obj(Dic, ArgPars[1], IncomeDics);
                        // The second argument gets the same counts as the first, because both
                        // bound the same dictionary.
                        DV_span_obj2 = (_DV_obj2.Item1, _DV_obj2.Item2, dx >= 0 ? IncomeDics.DicsSels_NVals[dx] : -1, dx >= 0 ? IncomeDics.Dics_NVals[dx] : -1);
                    }
                }
                else
                    if (_DV_obj1.Item1 < 999 && ArgPars.Count() > 1)
                        ErrDefValue = Convert.ToString(ArgPars[1]);
                // Code 999 and error codes skip the location check. For an attribute argument, the
                // formula cell is compared on the attribute's own dictionary, so that dictionary
                // is looked up in the formula area instead of DicCode.
                if (_DV_obj1.Item1 < 999)
                {
                    string DicCodeFrmlArea;
                    if (_DV_obj1.Item1 == 7)
                        DicCodeFrmlArea = Dic.AttrList[(int)_DV_obj1.Item2].DicCode;
                    else
                        DicCodeFrmlArea = DicCode;
                    int ind;
                    // The X axis is searched first. If the dictionary is not on X, ind ends up
                    // holding the Y search result, which is -1 when it is absent there too.
                    if ((ind = FrmlArea.AxisX.Dics.FindIndex(d => d.Selection.DicCode.Equals(DicCodeFrmlArea))) >= 0)
                        _d_FrmlArea = (true, ind);
                    else if ((ind = FrmlArea.AxisY.Dics.FindIndex(d => d.Selection.DicCode.Equals(DicCodeFrmlArea))) >= 0)
                        _d_FrmlArea = (false, ind);

                    // The compared dictionary must sit on a formula-area axis or be the measure's
                    // sheet or workbook dictionary; lists are exempt. Otherwise the first argument
                    // is replaced by error 5038, which GetFormulaOneArea then reports.
                    if (ind >= 0 ||
                        ((MeasDims.ShtDicCode != null && MeasDims.ShtDicCode.Equals(DicCodeFrmlArea)) ||
                        (MeasDims.WrkBkDicCode != null && MeasDims.WrkBkDicCode.Equals(DicCodeFrmlArea))) ||
                        _DV_obj1.Item1 == 5)
                    {
                        if (DV_span_obj1.Item1 == 5)
                        {
                            // List codes become keys for the mode-5 membership test. An empty list
                            // yields an empty set, so no row can match.
                            DVSelList = new Dictionary<string, bool>();
                            if (DV_span_obj1.Item2 != null)
                                foreach ((int, string) s in (List<(int, string)>)DV_span_obj1.Item2)
                                    DVSelList[s.Item2] = true;
                        }
                    }
                    else
                        DV_span_obj1 = (5038, "Нет соответствия справочника по которому будет агрегация справочнику области, в которой находится переменная", -1, -1);
                }
            }
        }

        /// <summary>
        /// Parses one argument string against Dic into (code, payload). Forms are tried in this
        /// order: a quoted value; &lt;n&gt; or &lt;&lt;n&gt;&gt;; FIRST{id}, LAST{id} or LIST{id}
        /// (or their Cyrillic keywords) naming a saved selection; the exact word ALL; a hierarchy
        /// or attribute FormulaIdent; a measure reference. A blank string, or text that matches no
        /// form, gives 5023 with its message.
        /// </summary>
        private (int, object) Get_DVPar_obj(ZenviVoDictionary Dic, string DVPar_str, ZENVIVOIncomeDics IncomeDics)
        {
            string DV_str;
            (int, object) DV_parObj = (-1, null);
            string DV_par;
            ZenviVoError err = new ZenviVoError();
            bool fst = false;
            // The text is trimmed once here. Its first and last characters then drive the quoted
            // and bracketed forms.
            if (DVPar_str != null && DVPar_str.Trim().Count() > 0)
            {
                DVPar_str = DVPar_str.Trim();
                string DVPP0 = DVPar_str.Substring(0, 1);
                string DVPP_last = DVPar_str.Substring(DVPar_str.Count() - 1, 1);
                int DVPP_start_pos;
                int i;
                int ind;
                if (DVPar_str.Count() > 2 &&
                    (DVPP0.Equals("'") || DVPP0.Equals("\"")) && DVPP0.Equals(DVPP_last))
                {
                    DV_str = DVPar_str.Substring(1, DVPar_str.Count() - 2);
                    // A quoted value matches either a value code or the string form of the first
                    // attribute value. Both quotes must be the same kind, and the text must be
                    // longer than two characters. The result is the value's index in Dic.Values,
                    // or 5025 when nothing matches.
                    if ((i = Dic.Values.FindIndex(d => d.ValCode.Equals(DV_str) || Convert.ToString(d.AttrVals[0]).Equals(DV_str))) >= 0)
                        DV_parObj = (1, i);
                    else
                        DV_parObj = (5025, "Не найдено соответствующее значение справочника");
                }
                else if (DVPar_str.Count() > 2 && DVPP0.Equals("<") && DVPP_last.Equals(">"))
                {
                    // Double angle brackets are stripped as well, so <-2> and <<-2>> both give (3,
                    // -2). Text inside that is not an int gives 5024.
                    if (DVPar_str.Count() > 4 && DVPar_str.Substring(1, 1).Equals("<") && DVPar_str.Substring(DVPar_str.Count() - 2, 1).Equals(">"))
                        DV_par = DVPar_str.Substring(2, DVPar_str.Count() - 4);
                    else
                        DV_par = DVPar_str.Substring(1, DVPar_str.Count() - 2);
                    // The shift is signed: a negative value points back along the selection or
                    // dictionary, a positive one forward.
                    if (int.TryParse(DV_par, out i))
                        DV_parObj = (3, i);
                    else
                        DV_parObj = (5024, "Параметром сдвига может быть int или идентификатор формулы");
                }
                else if (DVPar_str.Count() > 5 & DVPP_last.Equals("}") &&
                         ((fst = DVPar_str.Substring(0, 6).ToUpper().Equals("FIRST{")) ||
                         (DVPar_str.Count() > 6 && DVPar_str.Substring(0, 7).ToUpper().Equals("ПЕРВЫЙ{"))))
                {
                    // Keywords are compared upper-cased, so a lower-case first{ also matches. fst
                    // records whether the Latin keyword matched, and that sets where the id
                    // starts. For FIRST{Q1} the start is 6 and the id is Q1.
                    DVPP_start_pos = fst ? 6 : 7;
                    string sav_selid = DVPar_str.Substring(DVPP_start_pos, DVPar_str.Count() - DVPP_start_pos - 1);
                    // When the saved selection is not found, ret_code and strMess are passed
                    // through unchanged as the result.
                    ZenviVoSelection sav_selstr = Dic.GetSavedSelection(FrmlArea.FModel, sav_selid, true, out int ret_code, out string strMess);
                    if (sav_selstr != null)
                    {
                        // The first Status entry's Item1 serves as the value index. An empty
                        // selection gives 999, which skips the location check and makes the
                        // builder match no rows.
                        if ((ind = sav_selstr.Status.Count()) > 0)
                            DV_parObj = (1, sav_selstr.Status[0].Item1);
                        else
                            DV_parObj = (999, null);
                    }
                    else
                        DV_parObj = (ret_code, strMess);
                }
                else if ((DVPar_str.Count() > 5 & DVPP_last.Equals("}") && (fst = (DVPar_str.Substring(0, 5).ToUpper().Equals("LAST{"))) ||
                         (DVPar_str.Count() > 10 & DVPP_last.Equals("}") && DVPar_str.Substring(0, 10).ToUpper().Equals("ПОСЛЕДНИЙ{"))))
                {
                    // LAST{Q1} starts its id at 5; the Cyrillic keyword is longer, so its id
                    // starts at 10. The last Status entry is taken.
                    DVPP_start_pos = fst ? 5 : 10;
                    string sav_selid = DVPar_str.Substring(DVPP_start_pos, DVPar_str.Count() - DVPP_start_pos - 1);
                    ZenviVoSelection sav_selstr = Dic.GetSavedSelection(FrmlArea.FModel, sav_selid, true, out int ret_code, out string strMess);
                    if (sav_selstr != null)
                    {
                        if ((ind = sav_selstr.Status.Count()) > 0)
                            DV_parObj = (1, sav_selstr.Status[ind - 1].Item1);
                        else
                            DV_parObj = (999, "");
                    }
                    else
                        DV_parObj = (ret_code, strMess);
                }
                else if ((DVPar_str.Count() > 5 & DVPP_last.Equals("}") && (fst = (DVPar_str.Substring(0, 5).ToUpper().Equals("LIST{"))) ||
                         (DVPar_str.Count() > 7 & DVPP_last.Equals("}") && DVPar_str.Substring(0, 7).ToUpper().Equals("СПИСОК{"))))
                {
                    // A list keeps every (index, code) pair of the saved selection, in the
                    // selection's order.
                    DVPP_start_pos = fst ? 5 : 7;
                    string sav_selid = DVPar_str.Substring(DVPP_start_pos, DVPar_str.Count() - DVPP_start_pos - 1);
                    ZenviVoSelection sav_selstr = Dic.GetSavedSelection(FrmlArea.FModel, sav_selid, true, out int ret_code, out string strMess);
                    if (sav_selstr != null)
                    {
                        if (sav_selstr.Status.Count() > 0)
                            DV_parObj = (5, sav_selstr.Status.Select(v => (v.Item1, v.Item2)).ToList());
                        else
                            DV_parObj = (5, new List<(int, string)>()); // Пустой список -> потом ничего и не будет находиться
                    }
                    else
                        DV_parObj = (ret_code, strMess);
                }
                else if (DVPar_str.Equals("ALL") && MeasDimsLst.Count > 0)
                {
                    // ALL is matched exactly and case-sensitively, and it needs at least one
                    // measure. The area selection is limited before its Status is used. When the
                    // area has no selection for Dic, the result stays (-1, null).
                    ZenviVoSelection stat_sel = MeasDimsLst[0].AreaTemplate.GetAreaSelection(Dic.ObjCode);
                    if (stat_sel != null)
                    {
                        stat_sel.limit(FrmlArea.FModel, true, null);
                        DV_parObj = (5, stat_sel.Status);
                    }
                }
                else if ((ind = Dic.HierList.FindIndex(h => DVPar_str.Equals(h.FormulaIdent))) >= 0) // Посмотрим идентификатоы иерархий
                    DV_parObj = (6, ind);
                else if ((ind = Dic.AttrList.FindIndex(h => DVPar_str.Equals(h.FormulaIdent))) >= 0) // Посмотрим идентификаторы атрибутов
                {
                    // An attribute identifier gives mode 7, which keeps rows whose attribute value
                    // equals the formula cell's code for the attribute's dictionary. A hierarchy
                    // identifier just before it gives mode 6, which compares HierLinks entries
                    // instead.
                    if (Dic.AttrList[ind] != null)
                        DV_parObj = (7, ind);
                    else
                        DV_parObj = (5037, "У атрибута ожидается наличие справочника");
                }
                else if (FrmlArea.FModel.Model.MeasCheck(DVPar_str.Trim(), out ZenviVoDicValue DicVal))
                {
                    // A measure reference may carry parameters between its first { and first }.
                    // Without a brace the measure is built with null parameters. A brace with
                    // nothing between, or no closing brace, leaves MD null and gives 5023. The
                    // measure is appended only when its area has a selection for Dic.
                    ZenviVoMeasDims MD = null;
                    int ind_1 = DVPar_str.IndexOf('{');
                    int ind_2;
                    if (ind_1 >= 0 && (ind_2 = DVPar_str.IndexOf('}')) >= 0 && (ind_2 - ind_1) > 1)
                        MD = new ZenviVoMeasDims(FrmlArea, DicVal.ValCode, DVPar_str.Substring(ind_1 + 1, ind_2 - ind_1 - 1), IncomeDics, err);
                    if (ind_1 < 0)
                        MD = new ZenviVoMeasDims(FrmlArea, DicVal.ValCode, (string)null, IncomeDics, err);
                    if (MD != null && MD.AreaTemplate != null)
                    {
                        ZenviVoSelection stat_sel = MD.AreaTemplate.GetAreaSelection(Dic.ObjCode);
                        if (stat_sel != null)
                        {
                            stat_sel.limit(FrmlArea.FModel, true, null);
                            MeasDimsLst.Add(MD);
                            DV_parObj = (5, stat_sel.Status);
                        }
                        else
                            DV_parObj = (5023, "Неверные параметры для справочника");
                    }
                    else
                        DV_parObj = (5023, "Неверные параметры для справочника");
                }
                else
                    DV_parObj = (5023, "Неверные параметры для справочника");
            }
            else
                DV_parObj = (5023, "Неверные параметры для справочника");
            return DV_parObj;
        }

        /// <summary>
        /// Entry point for one formula cell. _x_FrmlDataHead and _y_FrmlDataHead are the cell's
        /// header positions in the formula area, and SelStInd is passed on to every measure lookup.
        /// An axis code or no registration goes to GetFormulaOneArea; code 2 or 3 for the first
        /// registration goes to GetFormulaMultiArea.
        /// </summary>
        public string GetFormula(int _x_FrmlDataHead, int _y_FrmlDataHead, ref ZenviVoError Err, params int[] SelStInd)
        {
            if (DicXYZ.Count() > 0 && DicXYZ[0] >= 2)
                return GetFormulaMultiArea(ref Err, SelStInd);
            else
                return GetFormulaOneArea(_x_FrmlDataHead, _y_FrmlDataHead, ref Err, SelStInd);
        }
        /// <summary>
        /// Resolves the first measure's area. For each registered axis dictionary it collects the
        /// rows that differ from the measure's own cell only in that dictionary and pass the mode's
        /// test. It then writes those rows as merged Excel ranges inside one call of AggrFunction.
        /// </summary>
        public string GetFormulaOneArea(int _x_FrmlDataHead, int _y_FrmlDataHead, ref ZenviVoError Err, params int[] SelStInd)
        {
            string CurValCode;
            string DV_str;

            int ret_code = 0;
            string s1 = null;
            List<(int, int, int, int, int)> Pars;
            bool _out = false;
            StringBuilder s = new StringBuilder();
            (int, int, int, int, int) _base = (-1, -1, -1, -1, -1);
            (string, string, string, string, string) base_DimVals_Meas;
            int XHead;
            List<(int, string)> Selection;
            int PrvParPosX = 0;
            int curNEq;
            int step = 0;
            int HierCnt = 0;
            // Lookup kind passed to GetAreaByCode: 1 when the formula's model is the add-in's
            // RepositoryDev, otherwise 2.
            int nd = ((object)this.FrmlArea.FModel == (object)Globals.ThisAddIn.RepositoryDev) ? 1 : 2;
            int j_ind = -1;
            // Range bounds. FirstInd and LastInd hold selection positions in mode 3; j_ind and
            // LastInd hold dictionary indexes in mode 4. They are declared once, so they keep
            // their values across the loop over dictionaries.
            int FirstInd = 999999999;
            int LastInd = -1;
            int AttrInd;
            int bk = -1;
            int _fnd_CurValCode;
            int DicInd_Fnd;
            int _DV_par;
            bool fst;

            ZenviVoArea RefArea_;
            ZenviVoAreaExecData ExecData1;
            ZenviVoRange Rng;
            ZenviVoAxis Axis_0;
            ZenviVoAxisExec Axis_exec_0;

            // Errors stored while parsing the arguments are reported here, before any area is
            // touched. The first argument's error takes precedence.
            if (DV_span_obj1.Item1 > 999 || DV_span_obj2.Item1 > 999)
            {
                Err.ErrCode = DV_span_obj1.Item1 > 999 ? DV_span_obj1.Item1 : DV_span_obj2.Item1;
                Err.ErrMessage = DV_span_obj1.Item1 > 999 ? Convert.ToString(DV_span_obj1.Item2) : Convert.ToString(DV_span_obj2.Item2);
            }
            else
            {
                // A set MeasAreaFix is used directly. Otherwise the area is keyed by the measure
                // area code plus the value codes in slots 10 and 11 and cached in
                // FrmlArea.RefAreas. Only a successful GetAreaByCode result is cached, so a failed
                // lookup is repeated on the next build.
                if (MeasDimsLst[0].MeasAreaFix != null)
                    RefArea_ = MeasDimsLst[0].MeasAreaFix;
                else
                {
                    string cl = MeasDimsLst[0].Actions[10].Item1 >= 0 ? MeasDimsLst[0].GetValCodeByDicsInd(10, SelStInd) : null;
                    string db = MeasDimsLst[0].Actions[11].Item1 >= 0 ? MeasDimsLst[0].GetValCodeByDicsInd(11, SelStInd) : null;
                    if (!FrmlArea.RefAreas.TryGetValue((MeasDimsLst[0].MeasAreaCode, cl, db), out RefArea_))
                    {
                        ret_code = Globals.ThisAddIn.GetAreaByCode(nd, MeasDimsLst[0].MeasAreaCode, MeasDimsLst[0].MeasShtCode, cl, db, out RefArea_, out s1);
                        if (ret_code == 0 && RefArea_ != null)
                            FrmlArea.RefAreas[(MeasDimsLst[0].MeasAreaCode, cl, db)] = RefArea_;
                    }
                }
                if (ret_code != 0)
                {
                    Err.ErrCode = ret_code;
                    Err.ErrMessage = s1;
                }
                else if (RefArea_ == null)
                {
                    Err.ErrCode = 5030;
                    Err.ErrMessage = "Не найдена область в листе Excel";
                }
                else
                {
                    // Reference prefix chosen by CheckShtWrkBk: 2 gives
                    // [workbook.extension]sheet!, 1 gives sheet!, and any other result gives no
                    // prefix. The names come from the measure for SelStInd.
                    string Hdr = null;
                    int _ShtWrkBk = MeasDimsLst[0].CheckShtWrkBk(FrmlArea, RefArea_);
                    if (_ShtWrkBk == 2) Hdr = "[" + MeasDimsLst[0].GetWrkBkName(SelStInd) + "." + Properties.Settings.Default.FileExtention + "]" + MeasDimsLst[0].GetShtName(SelStInd) + "!";
                    else if (_ShtWrkBk == 1) Hdr = MeasDimsLst[0].GetShtName(SelStInd) + "!";

                    ExecData1 = RefArea_.ExecData;
                    Rng = ExecData1 != null ? ExecData1.Rng : null;
                    if (ExecData1 != null && Rng != null)
                    {
                        // Working mode: 1 for the hierarchy links of the measure's value, 3 for a
                        // range of selection positions, 4 for a range of dictionary indexes,
                        // otherwise the first argument's code (5 list, 6 hierarchy, 7 attribute).
                        // For example, AggFormulaType 2 with a shift argument and IsStatus false
                        // gives 4.
                        var _AggFormulaType = AggFormulaType == 1 ? 1 : (DV_span_obj1.Item1 < 5 && IsStatus ? 3 :
                            (DV_span_obj1.Item1 < 5 && !IsStatus ? 4 : DV_span_obj1.Item1));

                        // Mode 1 walks every registered hierarchy from the last down to index 0;
                        // the other modes handle only entry 0. The loop stops at the first sheet
                        // or workbook entry. Each pass that finds rows replaces Formula, so the
                        // lowest index with matches decides the result.
                        for (int DD = (_AggFormulaType == 1 ? (HierCnt = HierInds.Count()) - 1 : 0);
                            DD >= 0 && DicXYZ.Count() > DD && DicXYZ[DD] < 2;
                            DD--)
                        {
                            int XYZ = DicXYZ[DD];
                            int DicInd_Crnt = DicInds[DD];

                            ZenviVoDictionary Dic_Agr = Dics[DD];
                            int HierInd_Agr;
                            // A hierarchy argument overrides the registered hierarchy. Outside
                            // mode 1 HierCnt stays 0, so without such an argument the index is -1.
                            if (DV_span_obj1.Item1 == 6 && DV_span_obj1.Item2 != null)
                                HierInd_Agr = (int)DV_span_obj1.Item2;
                            else if (HierCnt <= DD)
                                HierInd_Agr = -1;
                            else
                                HierInd_Agr = HierInds[DD];

                            // Axis is the axis being aggregated over and Axis_0 is the other one.
                            // XHead1d is the number of header rows the aggregated axis has in the
                            // referenced area's data.
                            ZenviVoAxis Axis = XYZ == 0 ? RefArea_.AxisX : RefArea_.AxisY;
                            int XDim = Axis.Dics.Count();
                            Axis_exec_0 = XYZ == 0 ? RefArea_.ExecData.AxisExecX : RefArea_.ExecData.AxisExecY;
                            Axis_0 = XYZ != 0 ? RefArea_.AxisX : RefArea_.AxisY;
                            int _set_cnt_0 = Axis_0.Dics.Count();
                            int XHead1d;
                            XHead1d = (XYZ == 0 ? RefArea_.ExecData.ArData.NElemX : RefArea_.ExecData.ArData.NElemY);
                            // Mode 1 needs a non-negative header position of the formula cell on
                            // this axis and a non-negative IsNodeDic entry at that position;
                            // otherwise this dictionary is skipped.
                            if (_AggFormulaType == 1 &&
                                ((XYZ == 0 ? _x_FrmlDataHead : _y_FrmlDataHead) < 0 ||
                                Axis_exec_0.IsNodeDic[DicInd_Crnt][XYZ == 0 ? _x_FrmlDataHead : _y_FrmlDataHead] < 0))
                                continue;

                            // Each Pars entry holds, for one header row, the selection positions
                            // of up to five axis dictionaries. Selection maps a position to a pair
                            // of the index in Dic_Agr.Values and the value code.
                            Pars = XYZ == 0 ? RefArea_.ExecData.ArData.Data_XHead : RefArea_.ExecData.ArData.Data_YHead;
                            Selection = Axis.Dics[DicInd_Crnt].Selection.Status;
                            FilteredInds1.Clear();
                            // Reads the formula cell's code for the compared dictionary: the head
                            // tuple element at _d_FrmlArea.Item2 is a position in that
                            // dictionary's selection. For example, Item2 1 with head tuple (4, 2,
                            // ...) gives position 2 and its code. Modes 6 and 7 and the list
                            // filter compare against this code.
                            if (_d_FrmlArea.Item2 >= 0)
                            {
                                if (_d_FrmlArea.Item1 && _x_FrmlDataHead >= 0)
                                {
                                    XHead = _d_FrmlArea.Item2 == 0 ? FrmlArea.ExecData.ArData.Data_XHead[_x_FrmlDataHead].Item1 :
                                            _d_FrmlArea.Item2 == 1 ? FrmlArea.ExecData.ArData.Data_XHead[_x_FrmlDataHead].Item2 :
                                            _d_FrmlArea.Item2 == 2 ? FrmlArea.ExecData.ArData.Data_XHead[_x_FrmlDataHead].Item3 :
                                            _d_FrmlArea.Item2 == 3 ? FrmlArea.ExecData.ArData.Data_XHead[_x_FrmlDataHead].Item4 :
                                            _d_FrmlArea.Item2 == 4 ? FrmlArea.ExecData.ArData.Data_XHead[_x_FrmlDataHead].Item5 : -1;
                                    CurValCode = XHead >= 0 ? FrmlArea.AxisX.Dics[_d_FrmlArea.Item2].Selection.Status[XHead].Item2 : null;
                                }
                                else if (!_d_FrmlArea.Item1 && _y_FrmlDataHead >= 0)
                                {
                                    XHead = _d_FrmlArea.Item2 == 0 ? FrmlArea.ExecData.ArData.Data_YHead[_y_FrmlDataHead].Item1 :
                                            _d_FrmlArea.Item2 == 1 ? FrmlArea.ExecData.ArData.Data_YHead[_y_FrmlDataHead].Item2 :
                                            _d_FrmlArea.Item2 == 2 ? FrmlArea.ExecData.ArData.Data_YHead[_y_FrmlDataHead].Item3 :
                                            _d_FrmlArea.Item2 == 3 ? FrmlArea.ExecData.ArData.Data_YHead[_y_FrmlDataHead].Item4 :
                                            _d_FrmlArea.Item2 == 4 ? FrmlArea.ExecData.ArData.Data_YHead[_y_FrmlDataHead].Item5 : -1;
                                    CurValCode = XHead >= 0 ? FrmlArea.AxisY.Dics[_d_FrmlArea.Item2].Selection.Status[XHead].Item2 : null;
                                }
                                else CurValCode = null;
                                if (CurValCode != null)
                                    _fnd_CurValCode = Selection.FindIndex(sel => sel.Item2.Equals(CurValCode));
                                else
                                    _fnd_CurValCode = -1;
                            }
                            else CurValCode = null;

                            // Value codes of the measure cell. Slots 0 to 4 belong to the X axis
                            // and slots 5 to 9 to the Y axis, so base_DimVals_Meas covers the
                            // aggregated axis and base_HeadDimVals covers the other axis.
                            base_DimVals_Meas = (
                                XDim > 0 ? MeasDimsLst[0].GetValCodeByDicsInd(XYZ == 0 ? 0 : 5, SelStInd) : null,
                                XDim > 1 ? MeasDimsLst[0].GetValCodeByDicsInd(XYZ == 0 ? 1 : 6, SelStInd) : null,
                                XDim > 2 ? MeasDimsLst[0].GetValCodeByDicsInd(XYZ == 0 ? 2 : 7, SelStInd) : null,
                                XDim > 3 ? MeasDimsLst[0].GetValCodeByDicsInd(XYZ == 0 ? 3 : 8, SelStInd) : null,
                                XDim > 4 ? MeasDimsLst[0].GetValCodeByDicsInd(XYZ == 0 ? 4 : 9, SelStInd) : null);
                            (string, string, string, string, string) base_HeadDimVals = (
                                _set_cnt_0 > 0 ? MeasDimsLst[0].GetValCodeByDicsInd(XYZ != 0 ? 0 : 5, SelStInd) : null,
                                _set_cnt_0 > 1 ? MeasDimsLst[0].GetValCodeByDicsInd(XYZ != 0 ? 1 : 6, SelStInd) : null,
                                _set_cnt_0 > 2 ? MeasDimsLst[0].GetValCodeByDicsInd(XYZ != 0 ? 2 : 7, SelStInd) : null,
                                _set_cnt_0 > 3 ? MeasDimsLst[0].GetValCodeByDicsInd(XYZ != 0 ? 3 : 8, SelStInd) : null,
                                _set_cnt_0 > 4 ? MeasDimsLst[0].GetValCodeByDicsInd(XYZ != 0 ? 4 : 9, SelStInd) : null);

                            // Positions of those codes in each axis selection. Slots past the
                            // axis's dictionary count are -1, so a row matches only if its Pars
                            // slot holds -1 there too. The aggregated dictionary's own slot gives
                            // the measure's position, _fnd_CurValCode.
                            _base = (
                                XDim > 0 ? Axis.Dics[0].Selection.Status.FindIndex(sel => sel.Item2.Equals(base_DimVals_Meas.Item1)) : -1,
                                XDim > 1 ? Axis.Dics[1].Selection.Status.FindIndex(sel => sel.Item2.Equals(base_DimVals_Meas.Item2)) : -1,
                                XDim > 2 ? Axis.Dics[2].Selection.Status.FindIndex(sel => sel.Item2.Equals(base_DimVals_Meas.Item3)) : -1,
                                XDim > 3 ? Axis.Dics[3].Selection.Status.FindIndex(sel => sel.Item2.Equals(base_DimVals_Meas.Item4)) : -1,
                                XDim > 4 ? Axis.Dics[4].Selection.Status.FindIndex(sel => sel.Item2.Equals(base_DimVals_Meas.Item5)) : -1);
                            _fnd_CurValCode = DicInd_Crnt == 0 ? (_base.Item1) : (DicInd_Crnt == 1 ? _base.Item2 :
                                              (DicInd_Crnt == 2 ? _base.Item3 : (DicInd_Crnt == 3 ? _base.Item4 :
                                              (DicInd_Crnt == 4 ? _base.Item5 : -1))));

                            // bk is the measure's offset on the other axis, found from its value
                            // codes. It is -1 when no entry matches, and the addresses then use
                            // offset 0.
                            if (XYZ == 0)
                            {
                                if (!RefArea_.ExecData.ArData.Data_YInd.TryGetValue(base_HeadDimVals, out bk))
                                    bk = -1;
                            }
                            else if (!RefArea_.ExecData.ArData.Data_XInd.TryGetValue(base_HeadDimVals, out bk))
                                bk = -1;
                            // Dictionary index of the measure's own value, used as the origin of
                            // mode-4 shifts. It is -1 when the value is not in the selection.
                            DicInd_Fnd = _fnd_CurValCode >= 0 ? Selection[_fnd_CurValCode].Item1 : -1;

                            // Target code for the hierarchy and attribute tests. In mode 1 it is
                            // the measure's own value code, so rows whose HierLinks entry carries
                            // that code pass. In modes 6 and 7 it is the formula cell's code.
                            string yW = null;
                            if (_AggFormulaType == 1)
                                yW = _fnd_CurValCode >= 0 ? Selection[_fnd_CurValCode].Item2 : null;
                            else if (_AggFormulaType == 6 || _AggFormulaType == 7) // Атрибуты или иерархии
                                yW = CurValCode;
                            else if (_AggFormulaType == 3)
                            {
                                // Mode 3 works in selection positions. A value argument gives its
                                // position; a shift is added to the measure's position. Without a
                                // second argument the range runs between that result and the
                                // measure's position: at position 4, a shift of -2 gives 2 to 4
                                // and a shift of +3 gives 4 to 7.
                                if (DV_span_obj1.Item1 == 1)
                                    LastInd = Selection.FindIndex(sd => sd.Item1 == (int)DV_span_obj1.Item2);
                                else if (DV_span_obj1.Item1 == 2)
                                {
                                    // Code 2 evaluates the named common formula for SelStInd, then
                                    // looks up its text as a value code or first attribute value
                                    // within the selection.
                                    DV_str = Convert.ToString(FrmlArea.FModel.Model.ComFormulas[(string)DV_span_obj1.Item2].Expr.Result(SelStInd));
                                    LastInd = Selection.FindIndex(sd => Dic_Agr.Values[sd.Item1].ValCode.Equals(DV_str) || ((string)Dic_Agr.Values[sd.Item1].AttrVals[0]).Equals(DV_str));
                                }
                                else if (DV_span_obj1.Item1 == 3)
                                {
                                    // Если в начале смещение вперед в той же области формулы, то будем это считать опорными ключами
                                    // К примеру при сдвиге вперед по несколким векторам одновременно
                                    LastInd = _fnd_CurValCode + ((int)DV_span_obj1.Item2);
                                    // The shift must stay below the selection count in Item3: with
                                    // Item3 6, positions 0 to 5 are allowed. Error 5015 returns
                                    // null at once, without falling back to ErrDefValue.
                                    if (LastInd < 0 || LastInd >= DV_span_obj1.Item3
                                        )
                                        { Err.ErrCode = 5015; Err.ErrMessage = "Ошибка сдвига данных: выход за диапазон"; return null; }
                                }
                                else if (DV_span_obj1.Item1 == 4)
                                {
                                    // Code 4 evaluates the named common formula and needs an int
                                    // result, which is then used as a shift exactly as in code 3.
                                    if (Int32.TryParse(Convert.ToString(FrmlArea.FModel.Model.ComFormulas[(string)DV_span_obj1.Item2].Expr.Result(SelStInd)), out _DV_par))
                                    {
                                        LastInd = _fnd_CurValCode + _DV_par;
                                        if (LastInd < 0 || LastInd >= DV_span_obj1.Item3)
                                            { Err.ErrCode = 5015; Err.ErrMessage = "Ошибка сдвига данных: выход за диапазон"; return null; }
                                    }
                                    else { Err.ErrCode = 5015; Err.ErrMessage = "Ошибка вычисления сдвига "; return null; }
                                }
                                else { Err.ErrCode = 5023; Err.ErrMessage = "Неверное значение справочника"; return null; }

                                // A second argument replaces the measure's position as the other
                                // end of the range. The swap keeps LastInd as the lower bound and
                                // FirstInd as the upper bound.
                                if (DV_span_obj2.Item1 == 1)
                                {
                                    FirstInd = Selection.FindIndex(sd => sd.Item1 == (int)DV_span_obj2.Item2);
                                    if (FirstInd < LastInd)
                                    {
                                        _DV_par = FirstInd;
                                        FirstInd = LastInd;
                                        LastInd = _DV_par;
                                    }
                                }
                                else if (DV_span_obj2.Item1 == 2)
                                {
                                    DV_str = Convert.ToString(FrmlArea.FModel.Model.ComFormulas[(string)DV_span_obj2.Item2].Expr.Result(SelStInd));
                                    FirstInd = Selection.FindIndex(sd => Dic_Agr.Values[sd.Item1].ValCode.Equals(DV_str) || ((string)Dic_Agr.Values[sd.Item1].AttrVals[0]).Equals(DV_str));
                                    if (FirstInd < LastInd)
                                    {
                                        _DV_par = FirstInd;
                                        FirstInd = LastInd;
                                        LastInd = _DV_par;
                                    }
                                }
                                else if (DV_span_obj2.Item1 == 3)
                                {
                                    FirstInd = _fnd_CurValCode + ((int)DV_span_obj2.Item2);
                                    if (FirstInd < 0 || FirstInd >= DV_span_obj2.Item3)
                                        { Err.ErrCode = 5015; Err.ErrMessage = "Ошибка сдвига данных: выход за диапазон"; return null; }
                                    if (FirstInd < LastInd)
                                    {
                                        _DV_par = FirstInd;
                                        FirstInd = LastInd;
                                        LastInd = _DV_par;
                                    }
                                }
                                else if (DV_span_obj2.Item1 == 4)
                                {
                                    if (Int32.TryParse(Convert.ToString(FrmlArea.FModel.Model.ComFormulas[(string)DV_span_obj2.Item2].Expr.Result(SelStInd)), out _DV_par))
                                    {
                                        FirstInd = _fnd_CurValCode + _DV_par;
                                        if (FirstInd < 0 || FirstInd >= DV_span_obj2.Item3)
                                            { Err.ErrCode = 5015; Err.ErrMessage = "Ошибка сдвига данных: выход за диапазон"; return null; }
                                        if (FirstInd < LastInd)
                                        {
                                            _DV_par = FirstInd;
                                            FirstInd = LastInd;
                                            LastInd = _DV_par;
                                        }
                                    }
                                    else
                                    { Err.ErrCode = 5015; Err.ErrMessage = "Ошибка вычисления сдвига "; return null; }
                                }
                                else
                                {
                                    // With no second argument the measure's own position is the
                                    // other end. The order test keeps LastInd no greater than
                                    // FirstInd.
                                    if (LastInd <= _fnd_CurValCode)
                                        FirstInd = _fnd_CurValCode;
                                    else
                                    {
                                        FirstInd = LastInd;
                                        LastInd = _fnd_CurValCode;
                                    }
                                }
                            }
                            else if (_AggFormulaType == 4) // !IsStatus
                            {
                                // Mode 4 works in indexes of Dic_Agr.Values. Shifts start from
                                // DicInd_Fnd, or from 0 when the measure's value is not selected,
                                // and must stay below Item4. For example, DicInd_Fnd 10 with a
                                // shift of -3 and no second argument gives j_ind 7 and LastInd 10.
                                if (DV_span_obj1.Item1 == 1)
                                    j_ind = (int)DV_span_obj1.Item2;
                                else if (DV_span_obj1.Item1 == 2)
                                {
                                    DV_str = Convert.ToString(FrmlArea.FModel.Model.ComFormulas[(string)DV_span_obj1.Item2].Expr.Result(SelStInd));
                                    j_ind = Dic_Agr.Values.FindIndex(d => d.ValCode.Equals(DV_str) || ((string)d.AttrVals[0]).Equals(DV_str));
                                }
                                else if (DV_span_obj1.Item1 == 3)
                                {
                                    j_ind = (DicInd_Fnd >= 0 ? DicInd_Fnd : 0) + ((int)DV_span_obj1.Item2);
                                    if (j_ind < 0 || j_ind >= DV_span_obj1.Item4)
                                        { Err.ErrCode = 5015; Err.ErrMessage = "Ошибка сдвига данных: выход за диапазон"; return null; }
                                }
                                else if (DV_span_obj1.Item1 == 4)
                                {
                                    if (Int32.TryParse(Convert.ToString(FrmlArea.FModel.Model.ComFormulas[(string)DV_span_obj1.Item2].Expr.Result(SelStInd)), out _DV_par))
                                    {
                                        j_ind = (DicInd_Fnd >= 0 ? DicInd_Fnd : 0) + _DV_par;
                                        if (j_ind < 0 || j_ind >= DV_span_obj1.Item4)
                                            { Err.ErrCode = 5015; Err.ErrMessage = "Ошибка сдвига данных: выход за диапазон"; return null; }
                                    }
                                    else { Err.ErrCode = 5015; Err.ErrMessage = "Ошибка вычисления сдвига "; return null; }
                                }
                                else { Err.ErrCode = 5023; Err.ErrMessage = "Неверное значение справочника"; return null; }
                                // The second bound is swapped in so that j_ind is the lower end
                                // and LastInd the upper end. A row passes when its value's
                                // dictionary index lies in that closed range.
                                if (DV_span_obj2.Item1 == 1)
                                {
                                    LastInd = (int)DV_span_obj2.Item2;
                                    if (LastInd < j_ind)
                                    {
                                        _DV_par = LastInd;
                                        LastInd = j_ind;
                                        j_ind = _DV_par;
                                    }
                                }
                                else if (DV_span_obj2.Item1 == 2)
                                {
                                    DV_str = Convert.ToString(FrmlArea.FModel.Model.ComFormulas[(string)DV_span_obj2.Item2].Expr.Result(SelStInd));
                                    LastInd = Dic_Agr.Values.FindIndex(d => d.ValCode.Equals(DV_str) || ((string)d.AttrVals[0]).Equals(DV_str));
                                    if (LastInd < j_ind)
                                    {
                                        _DV_par = LastInd;
                                        LastInd = j_ind;
                                        j_ind = _DV_par;
                                    }
                                }
                                else if (DV_span_obj2.Item1 == 3)
                                {
                                    LastInd = (DicInd_Fnd >= 0 ? DicInd_Fnd : 0) + ((int)DV_span_obj2.Item2);
                                    if (LastInd < 0 || LastInd >= DV_span_obj2.Item4)
                                        { Err.ErrCode = 5015; Err.ErrMessage = "Ошибка сдвига данных: выход за диапазон"; return null; }
                                    if (LastInd < j_ind)
                                    {
                                        _DV_par = LastInd;
                                        LastInd = j_ind;
                                        j_ind = _DV_par;
                                    }
                                }
                                else
                                {
                                    // Without a second argument the range runs to DicInd_Fnd. When
                                    // the shift points forward, the lower end falls back to
                                    // DicInd_Fnd, or 0 if the measure's value was not found.
                                    if (j_ind <= DicInd_Fnd)
                                        LastInd = DicInd_Fnd;
                                    else
                                    {
                                        LastInd = j_ind;
                                        j_ind = DicInd_Fnd >= 0 ? DicInd_Fnd : 0;
                                    }
                                }
                            }
                            // Attribute index for mode 7. PrvParPosX is the condition measure's
                            // Actions slot in list mode; it is set only when both span counts are
                            // non-negative.
                            AttrInd = DV_span_obj1.Item1 == 7 && DV_span_obj1.Item2 != null ? (int)DV_span_obj1.Item2 : -1;
                            PrvParPosX = DV_span_obj1.Item3 >= 0 && DV_span_obj1.Item4 >= 0 ? DV_span_obj1.Item3 : -1;

                            // Tests every header row. A row passes when its slot for the
                            // aggregated dictionary meets the mode's test and every other slot
                            // equals the measure's position in _base. Any exception inside a row's
                            // test is caught, and the row is then not added.
                            for (int r = 0; r < XHead1d; ++r)
                            {
                                try { 
                                    // Here slot Item1 of the row is tested and Item2 to Item5 must
                                    // equal _base. The branches for positions 1 to 4 below repeat
                                    // this with the tested slot moved.
                                    if (DicInd_Crnt == 0 &&
                                        (((_AggFormulaType == 1 || _AggFormulaType == 6) && Dic_Agr.Values[Selection[Pars[r].Item1].Item1].HierLinks[HierInd_Agr].Item2 != null && Dic_Agr.Values[Selection[Pars[r].Item1].Item1].HierLinks[HierInd_Agr].Item2.Equals(yW)) ||
                                         (_AggFormulaType == 4 && j_ind <= Selection[Pars[r].Item1].Item1 && Selection[Pars[r].Item1].Item1 <= LastInd) ||
                                         (_AggFormulaType == 3 && LastInd <= Pars[r].Item1 && Pars[r].Item1 <= FirstInd) ||
                                         (_AggFormulaType == 7 && AttrInd >= 0 &&
                                             Dic_Agr.Values[Selection[Pars[r].Item1].Item1].AttrVals[AttrInd] != null &&
                                             Dic_Agr.Values[Selection[Pars[r].Item1].Item1].AttrVals[AttrInd].Equals(yW)) ||
                                         (_AggFormulaType == 5 && DVSelList.TryGetValue(Dic_Agr.Values[Selection[Pars[r].Item1].Item1].ValCode, out fst))) &&
                                        _base.Item2 == Pars[r].Item2 && _base.Item3 == Pars[r].Item3 && _base.Item4 == Pars[r].Item4 &&
                                        _base.Item5 == Pars[r].Item5)
                                    {
                                        // With a condition measure in list mode, the candidate's
                                        // code is written into that measure's Actions slot and the
                                        // measure is evaluated. The row is kept only if the
                                        // result, as text, equals the formula cell's code. The
                                        // slot keeps the last candidate written.
                                        if (_AggFormulaType == 5 && MeasDimsLst.Count > 1 && PrvParPosX >= 0)
                                        {
                                            MeasDimsLst[1].Actions[PrvParPosX] = (1, -1, Dic_Agr.Values[Selection[Pars[r].Item1].Item1].ValCode);
                                            if (CurValCode != null && CurValCode.Equals(Convert.ToString(MeasDimsLst[1].GetValue(false, null, SelStInd))))
                                                FilteredInds1.Add(r);
                                        }
                                        else
                                            FilteredInds1.Add(r);
                                    }
                                    else if (DicInd_Crnt == 1 && _base.Item1 == Pars[r].Item1 &&
                                             (((_AggFormulaType == 1 || _AggFormulaType == 6) && Dic_Agr.Values[Selection[Pars[r].Item2].Item1].HierLinks[HierInd_Agr].Item2 != null && Dic_Agr.Values[Selection[Pars[r].Item2].Item1].HierLinks[HierInd_Agr].Item2.Equals(yW)) ||
                                              (_AggFormulaType == 4 && j_ind <= Selection[Pars[r].Item2].Item1 && Selection[Pars[r].Item2].Item1 <= LastInd) ||
                                              (_AggFormulaType == 3 && LastInd <= Pars[r].Item2 && Pars[r].Item2 <= FirstInd) ||
                                              (_AggFormulaType == 7 && AttrInd >= 0 &&
                                                  Dic_Agr.Values[Selection[Pars[r].Item2].Item1].AttrVals[AttrInd] != null &&
                                                  Dic_Agr.Values[Selection[Pars[r].Item2].Item1].AttrVals[AttrInd].Equals(yW)) ||
                                              (_AggFormulaType == 5 && DVSelList.TryGetValue(Dic_Agr.Values[Selection[Pars[r].Item2].Item1].ValCode, out fst)))
                                             && _base.Item3 == Pars[r].Item3 && _base.Item4 == Pars[r].Item4 &&
                                             _base.Item5 == Pars[r].Item5)
                                    {
                                        if (_AggFormulaType == 5 && MeasDimsLst.Count > 1 && PrvParPosX >= 0)
                                        {
                                            MeasDimsLst[1].Actions[PrvParPosX] = (1, -1, Dic_Agr.Values[Selection[Pars[r].Item2].Item1].ValCode);
                                            if (CurValCode != null && CurValCode.Equals(Convert.ToString(MeasDimsLst[1].GetValue(false, null, SelStInd))))
                                                FilteredInds1.Add(r);
                                        }
                                        else
                                            FilteredInds1.Add(r);
                                    }
                                    else if (DicInd_Crnt == 2 && _base.Item1 == Pars[r].Item1 && _base.Item2 == Pars[r].Item2 &&
                                             (((_AggFormulaType == 1 || _AggFormulaType == 6) && Dic_Agr.Values[Selection[Pars[r].Item3].Item1].HierLinks[HierInd_Agr].Item2 != null && Dic_Agr.Values[Selection[Pars[r].Item3].Item1].HierLinks[HierInd_Agr].Item2.Equals(yW)) ||
                                              (_AggFormulaType == 4 && j_ind <= Selection[Pars[r].Item3].Item1 && Selection[Pars[r].Item3].Item1 <= LastInd) ||
                                              (_AggFormulaType == 3 && LastInd <= Pars[r].Item3 && Pars[r].Item3 <= FirstInd) ||
                                              (_AggFormulaType == 7 && AttrInd >= 0 &&
                                                  Dic_Agr.Values[Selection[Pars[r].Item3].Item1].AttrVals[AttrInd] != null &&
                                                  Dic_Agr.Values[Selection[Pars[r].Item3].Item1].AttrVals[AttrInd].Equals(yW)) ||
                                              (_AggFormulaType == 5 && DVSelList.TryGetValue(Dic_Agr.Values[Selection[Pars[r].Item3].Item1].ValCode, out fst)))
                                             && _base.Item4 == Pars[r].Item4 &&
                                             _base.Item5 == Pars[r].Item5)
                                    {
                                        if (_AggFormulaType == 5 && MeasDimsLst.Count > 1 && PrvParPosX >= 0)
                                        {
                                            MeasDimsLst[1].Actions[PrvParPosX] = (1, -1, Dic_Agr.Values[Selection[Pars[r].Item3].Item1].ValCode);
                                            if (CurValCode != null && CurValCode.Equals(Convert.ToString(MeasDimsLst[1].GetValue(false, null, SelStInd))))
                                                FilteredInds1.Add(r);
                                        }
                                        else
                                            FilteredInds1.Add(r);
                                    }
                                    else if (DicInd_Crnt == 3 && _base.Item1 == Pars[r].Item1 && _base.Item2 == Pars[r].Item2 && _base.Item3 == Pars[r].Item3 &&
                                             (((_AggFormulaType == 1 || _AggFormulaType == 6) && Dic_Agr.Values[Selection[Pars[r].Item4].Item1].HierLinks[HierInd_Agr].Item2 != null && Dic_Agr.Values[Selection[Pars[r].Item4].Item1].HierLinks[HierInd_Agr].Item2.Equals(yW)) ||
                                              (_AggFormulaType == 4 && j_ind <= Selection[Pars[r].Item4].Item1 && Selection[Pars[r].Item4].Item1 <= LastInd) ||
                                              (_AggFormulaType == 3 && LastInd <= Pars[r].Item4 && Pars[r].Item4 <= FirstInd) ||
                                              (_AggFormulaType == 7 && AttrInd >= 0 &&
                                                  Dic_Agr.Values[Selection[Pars[r].Item4].Item1].AttrVals[AttrInd] != null &&
                                                  Dic_Agr.Values[Selection[Pars[r].Item4].Item1].AttrVals[AttrInd].Equals(yW)) ||
                                              (_AggFormulaType == 5 && DVSelList.TryGetValue(Dic_Agr.Values[Selection[Pars[r].Item4].Item1].ValCode, out fst)))
                                             && _base.Item5 == Pars[r].Item5)
                                    {
                                        if (_AggFormulaType == 5 && MeasDimsLst.Count() > 1 && PrvParPosX >= 0)
                                        {
                                            MeasDimsLst[1].Actions[PrvParPosX] = (1, -1, Dic_Agr.Values[Selection[Pars[r].Item4].Item1].ValCode);
                                            if (CurValCode != null && CurValCode.Equals(Convert.ToString(MeasDimsLst[1].GetValue(false, null, SelStInd))))
                                                FilteredInds1.Add(r);
                                        }
                                        else
                                            FilteredInds1.Add(r);
                                    }
                                    else if (DicInd_Crnt == 4 && _base.Item1 == Pars[r].Item1 && _base.Item2 == Pars[r].Item2 && _base.Item3 == Pars[r].Item3 && _base.Item4 == Pars[r].Item4 &&
                                             (((_AggFormulaType == 1 || _AggFormulaType == 6) && Dic_Agr.Values[Selection[Pars[r].Item5].Item1].HierLinks[HierInd_Agr].Item2 != null && Dic_Agr.Values[Selection[Pars[r].Item5].Item1].HierLinks[HierInd_Agr].Item2.Equals(yW)) ||
                                              (_AggFormulaType == 4 && j_ind <= Selection[Pars[r].Item5].Item1 && Selection[Pars[r].Item5].Item1 <= LastInd) ||
                                              (_AggFormulaType == 3 && LastInd <= Pars[r].Item5 && Pars[r].Item5 <= FirstInd) ||
                                              (_AggFormulaType == 7 && AttrInd >= 0 &&
                                                  Dic_Agr.Values[Selection[Pars[r].Item5].Item1].AttrVals[AttrInd] != null &&
                                                  Dic_Agr.Values[Selection[Pars[r].Item5].Item1].AttrVals[AttrInd].Equals(yW)) ||
                                              (_AggFormulaType == 5 && DVSelList.TryGetValue(Dic_Agr.Values[Selection[Pars[r].Item5].Item1].ValCode, out fst))))
                                    {
                                        if (_AggFormulaType == 5 && MeasDimsLst.Count > 1 && PrvParPosX >= 0)
                                        {
                                            MeasDimsLst[1].Actions[PrvParPosX] = (1, -1, Dic_Agr.Values[Selection[Pars[r].Item5].Item1].ValCode);
                                            if (CurValCode != null && CurValCode.Equals(Convert.ToString(MeasDimsLst[1].GetValue(false, null, SelStInd))))
                                                FilteredInds1.Add(r);
                                        }
                                        else
                                            FilteredInds1.Add(r);
                                    }
                                } catch { }
                            }
                            // Turns the sorted row positions into references, merging consecutive
                            // rows into one range. For example, rows 0, 1, 2 and 5 with Rng.XData
                            // 10 give AggrFunction(c10:c12,c15), where c is the column text that
                            // GetABCExcAdr produces.
                            curNEq = -1;
                            if (FilteredInds1.Count() > 0)
                            {
                                // Records that at least one dictionary matched, so the return uses
                                // Formula instead of ErrDefValue.
                                _out = true;
                                bool sh = false;
                                int cnt_sh = 0;
                                // Both builders are rebuilt for each dictionary with matches. For
                                // AVERAGE, iferror is opened before the function, so an error
                                // result becomes 0.
                                Formula.Clear();
                                s.Clear();
                                if (AggrFunction != null && AggrFunction.ToUpper().Trim().Equals("AVERAGE"))
                                    Formula.Append("iferror(");
                                s.Append(AggrFunction);
                                fst = true;
                                // curNEq marks the start of the current run and step counts the
                                // rows after it. A row that does not follow the run directly
                                // closes it, writes it, and starts a new run. fst marks that the
                                // next reference opens a parenthesis.
                                for (int i = 0; i < FilteredInds1.Count(); ++i)
                                {
                                    if (curNEq < 0)
                                    {
                                        curNEq = FilteredInds1[i];
                                        step = 0;
                                    }
                                    else if (curNEq + step + 1 != FilteredInds1[i])
                                    {
                                        if (fst)
                                        {
                                            if (sh)
                                            {
                                                s.Append(",");
                                            }
                                            s.Append("(");
                                            fst = false;
                                        }
                                        else
                                            s.Append(",");
                                        // For X-axis aggregation the run lies in one column,
                                        // chosen by Rng.YData plus bk, with row numbers Rng.XData
                                        // plus the positions. For Y-axis aggregation the two roles
                                        // swap.
                                        if (XYZ == 0)
                                        {
                                            s.Append(Hdr + DefaultFunctions.GetABCExcAdr(RefArea_.ExecData.Rng.YData + (bk < 0 ? 0 : bk)) + (RefArea_.ExecData.Rng.XData + curNEq).ToString());
                                            if (step > 0)
                                            {
                                                s.Append(":");
                                                s.Append(Hdr + DefaultFunctions.GetABCExcAdr(RefArea_.ExecData.Rng.YData + (bk < 0 ? 0 : bk)) + (RefArea_.ExecData.Rng.XData + curNEq + step).ToString());
                                            }
                                            // After 250 references the current group is closed,
                                            // and the next reference opens a new group, a
                                            // parenthesised union. The first group loses its
                                            // AggrFunction and the whole is wrapped once at the
                                            // end, e.g. AVERAGE((...),(...)), so every cell counts
                                            // once and no call exceeds Excel's 255-argument limit.
                                            if (++cnt_sh > 250)
                                            {
                                                sh = true;
                                                s.Append(")");
                                                fst = true;
                                                cnt_sh = 0;
                                            }
                                        }
                                        else
                                        {
                                            s.Append(Hdr + DefaultFunctions.GetABCExcAdr(RefArea_.ExecData.Rng.YData + curNEq) + (RefArea_.ExecData.Rng.XData + (bk < 0 ? 0 : bk)).ToString());
                                            if (step > 0)
                                            {
                                                s.Append(":");
                                                s.Append(Hdr + DefaultFunctions.GetABCExcAdr(RefArea_.ExecData.Rng.YData + curNEq + step) + (RefArea_.ExecData.Rng.XData + (bk < 0 ? 0 : bk)).ToString());
                                            }
                                            if (++cnt_sh > 250)
                                            {
                                                sh = true;
                                                s.Append(")");
                                                fst = true;
                                                cnt_sh = 0;
                                            }
                                        }
                                        curNEq = FilteredInds1[i];
                                        step = 0;
                                    }
                                    else
                                        step++;
                                }
                                // The last run is still open after the loop and is written the
                                // same way as the runs closed inside it.
                                if (curNEq >= 0)
                                {
                                    if (fst)
                                    {
                                        if (sh)
                                        {
                                            s.Append(",");
                                        }
                                        s.Append("(");
                                        fst = false;
                                    }
                                    else
                                        s.Append(",");
                                    if (XYZ == 0)
                                    {
                                        s.Append(Hdr + DefaultFunctions.GetABCExcAdr(RefArea_.ExecData.Rng.YData + (bk < 0 ? 0 : bk)) + (RefArea_.ExecData.Rng.XData + curNEq).ToString());
                                        if (step > 0)
                                        {
                                            s.Append(":");
                                            s.Append(Hdr + DefaultFunctions.GetABCExcAdr(RefArea_.ExecData.Rng.YData + (bk < 0 ? 0 : bk)) + (RefArea_.ExecData.Rng.XData + curNEq + step).ToString());
                                        }
                                        if (++cnt_sh > 250)
                                        {
                                            sh = true;
                                            s.Append(")");
                                            fst = true;
                                            cnt_sh = 0;
                                        }
                                    }
                                    else
                                    {
                                        s.Append(Hdr + DefaultFunctions.GetABCExcAdr(RefArea_.ExecData.Rng.YData + curNEq) + (RefArea_.ExecData.Rng.XData + (bk < 0 ? 0 : bk)).ToString());
                                        if (step > 0)
                                        {
                                            s.Append(":");
                                            s.Append(Hdr + DefaultFunctions.GetABCExcAdr(RefArea_.ExecData.Rng.YData + curNEq + step) + (RefArea_.ExecData.Rng.XData + (bk < 0 ? 0 : bk)).ToString());
                                        }
                                        if (++cnt_sh > 250)
                                        {
                                            sh = true;
                                            s.Append(")");
                                            fst = true;
                                            cnt_sh = 0;
                                        }
                                    }
                                }
                                // Closes the open group unless a split has just closed it.
                                if (!fst) s.Append(")");
                                // s starts with AggrFunction, so removing that many characters
                                // leaves only the groups, which are then wrapped in a single call.
                                if (sh)
                                {
                                    Formula.Append(AggrFunction);
                                    Formula.Append("(");
                                    Formula.Append(s.Remove(0, AggrFunction.Length));
                                    Formula.Append(")");
                                }
                                else
                                    Formula.Append(s);
                                if (AggrFunction != null && AggrFunction.ToUpper().Trim().Equals("AVERAGE"))
                                    Formula.Append(", 0)");
                            }
                        }
                    }
                }
            }
            // With no error and at least one match, the formula is returned. With no error and no
            // match, ErrDefValue is returned, which may be null. With an error, ErrDefValue is
            // returned if set, otherwise 'ERR: and the code, such as 'ERR:5030.
            return Err.ErrCode == 0 & _out ? Formula.ToString() : (Err.ErrCode == 0 ? ErrDefValue :
                   (ErrDefValue != null ? ErrDefValue : "'ERR:" + Convert.ToString(Err.ErrCode)));
        }

        /// <summary>
        /// Builds one call over the same measure in several sheets or workbooks. Each code of the
        /// list argument is one sheet (code 2) or one workbook (code 3), and GetAdress gives the
        /// measure's address there through slot 10 or 11. For example, three codes with addresses
        /// a, b and c give AggrFunction(a,b,c). Without a list argument the result is an empty
        /// string.
        /// </summary>
        public string GetFormulaMultiArea(ref ZenviVoError Err, params int[] SelStInd)
        {
            ZenviVoError Err1 = new ZenviVoError();
            Formula.Clear();
            if (DicXYZ.Count() > 0 && (DicXYZ[0] == 2 || DicXYZ[0] == 3) && DV_span_obj1.Item1 == 5 && DV_span_obj1.Item2 != null)
            {
                (int, int, object) _DV_par;
                List<(int, string)> _DV_par_lst = (List<(int, string)>)DV_span_obj1.Item2;
                bool fst = true;
                Formula.Append(AggrFunction);
                for (int i = 0; i < _DV_par_lst.Count(); ++i)
                {
                    // With a condition measure, each code is first written into the measure's
                    // Actions slot, and the code is kept only if the measure's value equals the
                    // formula cell's current code. Below 10 that code comes from the income
                    // selection at SelStInd; for 10 and 11 it comes from the formula area's sheet
                    // and workbook dictionaries.
                    if (MeasDimsLst.Count() > 1 && DV_span_obj1.Item3 >= 0 && DV_span_obj1.Item4 >= 0)
                    {
                        string _cur_s_val = DV_span_obj1.Item4 < 10 ? MeasDimsLst[1].IncomeDics.IncomeDicsSels[DV_span_obj1.Item4].Status[SelStInd[(int)DV_span_obj1.Item4]].Item2 :
                                            (DV_span_obj1.Item4 == 10 ? FrmlArea.ShtDic.Item2 : (DV_span_obj1.Item4 == 11 ? FrmlArea.WrkBkDic.Item2 : null));

                        MeasDimsLst[1].Actions[(int)DV_span_obj1.Item3] = (1, -1, _DV_par_lst[i].Item2);
                        if (_cur_s_val == null || !_cur_s_val.Equals(Convert.ToString(MeasDimsLst[1].GetValue(false, null, SelStInd))))
                            continue;
                    }
                    _DV_par = (1, -1, _DV_par_lst[i].Item2);
                    // Clearing the fixed area makes GetAdress resolve the area again for this
                    // code. Err1 is reset for each code, so a failed address drops only that code
                    // and the caller's Err is left unchanged.
                    MeasDimsLst[0].MeasAreaFix = null;
                    Err1.ErrCode = 0;

                    string _adr;
                    if ((_adr = MeasDimsLst[0].GetAdress(FrmlArea, DicXYZ[0] == 2 ? 10 : 11, _DV_par, ref Err1, SelStInd)) != null && Err1.ErrCode == 0)
                    {
                        if (fst) Formula.Append("("); else Formula.Append(",");
                        Formula.Append(_adr);
                        fst = false;
                    }
                }
                // When no address was written, the call is dropped and ErrDefValue is returned
                // instead, or an empty string when it is null.
                if (!fst)
                    Formula.Append(")");
                else
                {
                    Formula.Clear();
                    if (ErrDefValue != null)
                        Formula.Append(ErrDefValue);
                }
            }
            return Formula.ToString();
        }
    }
}
