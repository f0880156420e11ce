/*
 * Resolves dictionary references inside sheet formulas into values or cell addresses, and
 * describes measures that are pinned to fixed dimension values. MShDimFormula reads the dictionary
 * code and the argument string once, in its constructor. That fixes which dictionary, attribute,
 * hierarchy, quoting and default value apply. GetFormula is then called for each cell with the
 * current selection positions and returns a formula fragment, a cell address or the default.
 * MShMeasureQDR stores a measure code with fixed values (DicDV) and saved selections (DicSels).
 * MeasureQDRInit must run before GetQDRValue, which iterates those selections, and the class can
 * also render, copy and re-code itself.
 */
using ElveBex.DraroTro;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Text;
using ElveBex.Properties;
using System.Globalization;
using System.Linq;

namespace ElveBex.MSHData
{
    /// <summary>
    /// Holds one parsed dictionary reference. All fields are set by the constructor and only read
    /// afterwards, so one instance can serve many cells of the same area.
    /// </summary>
    public class MShDimFormula : MSHFormulasParser
    {
        /// <summary>
        /// Source of the current sheet and workbook values (ShtDic, WrkBkDic) and of the income
        /// dictionaries with their selections; GetAddress also reads selection statuses through it.
        /// </summary>
        private MSHIncomeDics IncomeDics = null;
        private MShArea FrmlArea = null;

        /// <summary>
        /// Measure code substituted into the data-index key in GetAddress at the axis position that
        /// MeasInd marks as the measure position.
        /// </summary>
        private string FrmlMeasCode = null;

        /// <summary>
        /// Stays null when the code matches none of the three constructor branches; GetFormula then
        /// reports error 5034.
        /// </summary>
        public MShDictionary Dic = null;
        /// <summary>
        /// Related dictionary, set only when the chosen attribute has ObjectValType RELATION;
        /// GetFormula maps a value code through it.
        /// </summary>
        public MShDictionary DicRel = null;
        /// <summary>
        /// Set only in the income-selection branch; non-null Sel makes GetFormula delegate the
        /// lookup to the selection.
        /// </summary>
        public MShSelection Sel = null;

        /// <summary>
        /// Index shared by IncomeDics.IncomeDics, IncomeDicsSels and the SelStInd argument of
        /// GetFormula; assigned inside the third branch condition.
        /// </summary>
        public int ValsIndRef = -1;

        /// <summary>
        /// 0 is plain or address mode, 1 an attribute, 2 a hierarchy (AttrInd then indexes
        /// HierList), 3 INDEX and 4 MAXINDEX; GetFormula itself only tests for 2.
        /// </summary>
        public int DicParType = 0;
        /// <summary>
        /// -1 means the value code itself is returned; otherwise an index into AttrList, or into
        /// HierList when DicParType is 2.
        /// </summary>
        public int AttrInd = -1;
        /// <summary>
        /// Index into DicRel.AttrList chosen by the second argument; -1 keeps the related value
        /// code unchanged.
        /// </summary>
        public int AttrRelationInd = -1;
        private bool IsAddress = false;
        /// <summary>
        /// Tells GetAddress whether the matched field lies on the X axis (true) or the Y axis
        /// (false).
        /// </summary>
        private bool IsDicX = true;

        /// <summary>
        /// Position of the matched field counted over all fields of all dictionaries on one axis; k
        /// restarts at 0 for the Y axis.
        /// </summary>
        private int DicInd = -1;
        /// <summary>
        /// Slots 0-4 stand for X-axis dictionary positions and 5-9 for Y-axis positions. Each holds
        /// the running index of that dictionary among non-measure dictionaries, counted across X
        /// then Y, which GetAddress uses to index IncomeDicsSels and SelStInd. Measure dictionaries
        /// keep -1.
        /// </summary>
        private int[] ReDirect = new int[] { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
        /// <summary>
        /// When true, GetFormula wraps results in double quotes so Excel reads them as text
        /// literals.
        /// </summary>
        private bool IsText = false;
        /// <summary>
        /// Fallback returned when no value is found; it is also the initial result in GetFormula,
        /// so it is returned as is when Dic is set but nothing overwrites it.
        /// </summary>
        private string ErrDefValue = null;

        /// <summary>
        /// Err receives the GetArguments result first. A dictionary Load in the relation case can
        /// then overwrite Err.ErrCode, so a parse error can be masked by a later successful load.
        /// </summary>
        public MShDimFormula(MShArea FrmlArea, string FrmlMeasCode, string DicCode, string DimsValsString, MSHIncomeDics IncomeDics, MShError Err)
        {
            this.IncomeDics = IncomeDics;
            this.FrmlArea = FrmlArea;

            this.FrmlMeasCode = FrmlMeasCode;

            // Versions branch: the dictionary is the model's version list, and attributes are
            // matched by ObjCode rather than by FormulaIdent.
            if (DicCode.Equals("Versions"))
            {
                Dic = FrmlArea.FModel.Versions;
                if (DimsValsString != null)
                {
                    // Args is a list of argument groups, each a list of strings. Only Args[0]
                    // (attribute, default) and Args[1][0] (TEXT flag) are read here.
                    int ErrCode = GetArguments(DimsValsString, out List<List<string>> Args, out string ErrMes);
                    Err.ErrCode = ErrCode;
                    Err.ErrMessage = ErrMes;
                    if (ErrCode == 0 && Args.Count() > 0)
                    {
                        var c = Args.Count();
                        var d = Args[0].Count();
                        if (d >= 0)
                        {
                            // A name that matches no attribute leaves AttrInd at -1, which makes
                            // GetFormula return the version code itself.
                            AttrInd = Dic.AttrList.FindIndex(attr => attr.ObjCode != null && attr.ObjCode.Equals(Args[0][0]));
                            //Standard dictionary attributes provides in any case
                            if (d > 1) ErrDefValue = Args[0][1];
                            // For example Args[0] = [attr, "0"] with Args[1] = [" text "] sets
                            // ErrDefValue to "0" and, after Trim and ToUpper, turns on quoting.
                            if (c > 1 && Args[1].Count > 0 && Args[1][0] != null && "TEXT".Equals(Convert.ToString(Args[1][0]).Trim().ToUpper())) IsText = true;
                        }
                    }
                }

            }
            else if (IncomeDics != null && (DicCode.Equals(IncomeDics.ShtDic.Item1) || DicCode.Equals(IncomeDics.WrkBkDic.Item1)))
            {
                Dic = FrmlArea.FModel.Model.Dictionaries[DicCode];
                Sel = null;
                if (DimsValsString != null)
                {
                    int ErrCode = GetArguments(DimsValsString, out List<List<string>> Args, out string ErrMes);
                    Err.ErrCode = ErrCode;
                    Err.ErrMessage = ErrMes;
                    if (ErrCode == 0 && Args.Count() > 0)
                    {
                        var c = Args[0].Count();
                        if (c >= 0 && Args[0][0] != null)
                        {
                            string e = Args[0][0].Trim().ToUpper();
                            string f;
                            // Keywords are compared after Trim and ToUpper, and each has an
                            // English and a Russian spelling.
                            if (e.Equals("INDEX") || e.Equals("ИНДЕКС"))
                            {
                                DicParType = 3;
                            }
                            else if (e.Equals("MAXINDEX") || e.Equals("МАКСИНДЕКС"))
                            {
                                DicParType = 4;
                            }
                            else
                            {
                                // The attribute lookup uses the raw, untrimmed first argument and
                                // compares it with FormulaIdent case-sensitively.
                                AttrInd = ErrCode = Dic.AttrList.FindIndex(attr => Args[0][0].Equals(attr.FormulaIdent));
                                if (ErrCode >= 0)
                                {
                                    DicParType = 1;
                                    // A RELATION attribute that has a DicCode switches to the
                                    // related dictionary. Its values are quoted unless that
                                    // dictionary is the days dictionary from settings.
                                    if (Dic.AttrList[AttrInd].ObjectValType.Equals("RELATION") && (f = Convert.ToString(Dic.AttrList[AttrInd].DicCode)) != null)
                                    {
                                        DicRel = FrmlArea.FModel.Model.Dictionaries[f];
                                        IsText = !Dic.AttrList[AttrInd].DicCode.Equals(Settings.Default.DaysCode);
                                        // The related dictionary is loaded on demand only when
                                        // this model is the same object as RepositoryDev and the
                                        // dictionary is not yet loaded; the load result replaces
                                        // Err.ErrCode and the message.
                                        if (object.ReferenceEquals(FrmlArea.FModel, Globals.ThisAddIn.RepositoryDev) && !(DicRel.IsLoaded))
                                        {
                                            Err.ErrCode = DicRel.Load(FrmlArea.FModel.Model.Vers.ValCode, Globals.ThisAddIn.ClntParameters.GetLangugeIdnt(), 0, out Err.ErrMessage);
                                        }
                                    }
                                    else if (Dic.AttrList[AttrInd].ObjectValType.Equals("TEXT")) IsText = true;
                                    else IsText = false;
                                }
                                else
                                {
                                    // If no attribute matches, the name is tried as a hierarchy.
                                    // If that also fails, AttrInd is -1 and the plain value code
                                    // is returned quoted.
                                    AttrInd = ErrCode = Dic.HierList.FindIndex(hier => Args[0][0].Equals(hier.FormulaIdent));
                                    if (ErrCode >= 0)
                                    {
                                        DicParType = 2;
                                        IsText = true;
                                    }
                                    else IsText = true;
                                }

                            }
                            // The second argument is either TEXT (force quoting), a
                            // related-dictionary attribute, or otherwise the default value. In
                            // this branch a third argument is used only when the related attribute
                            // is not found.
                            if (c > 1 && Args[0][1] != null)
                            {
                                if ("TEXT".Equals(Args[0][1].Trim().ToUpper()))
                                {
                                    IsText = true;
                                }
                                else if (DicRel != null)
                                {
                                    AttrRelationInd = ErrCode = DicRel.AttrList.FindIndex(attr => Args[0][1].Equals(attr.FormulaIdent));
                                    if (ErrCode < 0)
                                    {
                                        if (c > 2) ErrDefValue = Args[0][2].Trim(); else ErrDefValue = Args[0][1].Trim();
                                    }
                                }
                                else ErrDefValue = Args[0][1].Trim();
                            }
                        }
                    }
                }
            }
            else if (IncomeDics != null && IncomeDics.IncomeDics != null && IncomeDics.IncomeDicsSels != null && (ValsIndRef = IncomeDics.IncomeDicsSels.FindIndex(ds => ds.DicCode.Equals(DicCode))) >= 0)
            {
                Dic = IncomeDics.IncomeDics[ValsIndRef];
                Sel = IncomeDics.IncomeDicsSels[ValsIndRef];
                if (DimsValsString != null)
                {
                    int ErrCode = GetArguments(DimsValsString, out List<List<string>> Args, out string ErrMes);
                    Err.ErrCode = ErrCode;
                    Err.ErrMessage = ErrMes;
                    if (ErrCode == 0 && Args.Count() > 0)
                    {
                        var c = Args[0].Count();
                        if (c > 0 && Args[0][0] != null)
                        {
                            string e = Args[0][0].Trim().ToUpper();
                            string f;
                            if (e.Equals("INDEX") || e.Equals("ИНДЕКС"))
                            {
                                DicParType = 3;
                            }
                            else if (e.Equals("MAXINDEX") || e.Equals("МАКСИНДЕКС"))
                            {
                                DicParType = 4;
                            }
                            else if (e.Equals("ADDRESS") || e.Equals("АДРЕС"))
                            {
                                IsAddress = true;
                                DicParType = 0;
                                int i = 0;
                                int j = 0;
                                int k = 0;
                                // For example, with X axis [Measures, Product] and Y axis
                                // [Region], ReDirect becomes [−1, 0, …] for X and [1, …] for Y:
                                // Product maps to selection 0 and Region to selection 1.
                                foreach (DicSelFrm DF in FrmlArea.AxisX.Dics)
                                {
                                    foreach (MShDicField DFld in DF.DicFormat.DicFields)
                                    {
                                        // The DicInd < 0 test stops later matches once a field is
                                        // found. The break only leaves the field loop, so ReDirect
                                        // is still filled for every dictionary.
                                        if (DicInd < 0 && DF.Selection.DicCode.Equals(Dic.ObjCode) && ((AttrInd < 0 && (DFld.FieldType.Equals("CODE") || DFld.FieldType.Equals("CODE_DATE"))) || (AttrInd >= 0 && DFld.AttrInd == AttrInd)))
                                        {
                                            DicInd = k;
                                            IsDicX = true;
                                            break;
                                        }
                                        k++;
                                    }
                                    if (!DF.Selection.DicCode.Equals(Settings.Default.MeasuresCode))
                                    {
                                        ReDirect[j] = i;
                                        i++;
                                    }
                                    j++;
                                }
                                k = 0;
                                // Y-axis dictionaries start at slot 5, while i keeps counting from
                                // where the X axis stopped.
                                j = 5;
                                foreach (DicSelFrm DF in FrmlArea.AxisY.Dics)
                                {
                                    foreach (MShDicField DFld in DF.DicFormat.DicFields)
                                    {
                                        if (DicInd < 0 && DF.Selection.DicCode.Equals(Dic.ObjCode) && ((AttrInd < 0 && (DFld.FieldType.Equals("CODE") || DFld.FieldType.Equals("CODE_DATE"))) || (AttrInd >= 0 && DFld.AttrInd == AttrInd)))
                                        {
                                            DicInd = k;
                                            IsDicX = false;
                                            break;
                                        }
                                        k++;
                                    }
                                    if (!DF.Selection.DicCode.Equals(Settings.Default.MeasuresCode))
                                    {
                                        ReDirect[j] = i;
                                        i++;
                                    }
                                    j++;
                                }
                                // In address mode the third argument is the default value; the
                                // second argument is still examined by the block below.
                                if (c > 2) ErrDefValue = Args[0][2].Trim();
                            }
                            else
                            {
                                // Same attribute, relation and hierarchy resolution as in the
                                // sheet/workbook branch, but here the selection supplies the
                                // current value.
                                AttrInd = ErrCode = Dic.AttrList.FindIndex(attr => Args[0][0].Equals(attr.FormulaIdent));
                                if (ErrCode >= 0)
                                {
                                    DicParType = 1;
                                    if (Dic.AttrList[AttrInd].ObjectValType.Equals("RELATION") && (f = Convert.ToString(Dic.AttrList[AttrInd].DicCode)) != null)
                                    {
                                        DicRel = FrmlArea.FModel.Model.Dictionaries[f];
                                        IsText = !Dic.AttrList[AttrInd].DicCode.Equals(Settings.Default.DaysCode);
                                        if (object.ReferenceEquals(FrmlArea.FModel, Globals.ThisAddIn.RepositoryDev) && !(DicRel.IsLoaded))
                                        {
                                            Err.ErrCode = DicRel.Load(FrmlArea.FModel.Model.Vers.ValCode, Globals.ThisAddIn.ClntParameters.GetLangugeIdnt(), 0, out Err.ErrMessage);
                                        }
                                    }
                                    else if (Dic.AttrList[AttrInd].ObjectValType.Equals("TEXT")) IsText = true;
                                    else IsText = false;
                                }
                                else
                                {
                                    AttrInd = ErrCode = Dic.HierList.FindIndex(hier => Args[0][0].Equals(hier.FormulaIdent));
                                    if (ErrCode >= 0)
                                    {
                                        DicParType = 2;
                                        IsText = true;
                                    }
                                    else IsText = true;
                                }
                            }
                            if (c > 1 && Args[0][1] != null)
                            {
                                // ADDRESS as the second argument works like the first-argument
                                // form. The difference is that AttrInd is already resolved, so the
                                // matched field must be the one showing that attribute.
                                if (Args[0][1].Trim().ToUpper().Equals("ADDRESS") || Args[0][1].Trim().ToUpper().Equals("АДРЕС"))
                                {
                                    IsAddress = true;
                                    int i = 0;
                                    int j = 0;
                                    int k = 0;
                                    foreach (DicSelFrm DF in FrmlArea.AxisX.Dics)
                                    {
                                        foreach (MShDicField DFld in DF.DicFormat.DicFields)
                                        {
                                            if (DicInd < 0 && DF.Selection.DicCode.Equals(Dic.ObjCode) && ((AttrInd < 0 && (DFld.FieldType.Equals("CODE") || DFld.FieldType.Equals("CODE_DATE"))) || (AttrInd >= 0 && DFld.AttrInd == AttrInd)))
                                            {
                                                DicInd = k;
                                                IsDicX = true;
                                                break;
                                            }
                                            k++;
                                        }
                                        if (!DF.Selection.DicCode.Equals(Settings.Default.MeasuresCode))
                                        {
                                            ReDirect[j] = i;
                                            i++;
                                        }
                                        j++;
                                    }
                                    k = 0;
                                    j = 5;
                                    foreach (DicSelFrm DF in FrmlArea.AxisY.Dics)
                                    {
                                        foreach (MShDicField DFld in DF.DicFormat.DicFields)
                                        {
                                            if (DicInd < 0 && DF.Selection.DicCode.Equals(Dic.ObjCode) && ((AttrInd < 0 && (DFld.FieldType.Equals("CODE") || DFld.FieldType.Equals("CODE_DATE"))) || (AttrInd >= 0 && DFld.AttrInd == AttrInd)))
                                            {
                                                DicInd = k;
                                                IsDicX = false;
                                                break;
                                            }
                                            k++;
                                        }
                                        if (!DF.Selection.DicCode.Equals(Settings.Default.MeasuresCode))
                                        {
                                            ReDirect[j] = i;
                                            i++;
                                        }
                                        j++;
                                    }
                                    if (c > 2) ErrDefValue = Args[0][2].Trim();
                                }
                                else if ("TEXT".Equals(Args[0][1].Trim().ToUpper()))
                                {
                                    IsText = true;
                                }
                                else if (DicRel != null)
                                {
                                    // Unlike the sheet/workbook branch, a found related attribute
                                    // still takes the third argument as the default value.
                                    AttrRelationInd = ErrCode = DicRel.AttrList.FindIndex(attr => Args[0][1].Equals(attr.FormulaIdent));
                                    if (ErrCode < 0)
                                    {
                                        if (c > 2) ErrDefValue = Args[0][2].Trim(); else ErrDefValue = Args[0][1].Trim();
                                    }
                                    else if (c > 2) ErrDefValue = Args[0][2].Trim();
                                }
                                else ErrDefValue = Args[0][1].Trim();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// SelStInd holds the current position in each income selection, indexed by ValsIndRef and
        /// by ReDirect entries. Address mode is checked before the dictionary lookup.
        /// </summary>
        public object GetFormula(ref MShError Err, params int[] SelStInd)
        {
            object Res = ErrDefValue;
            if (IsAddress)
            {
                Res = GetAddress(ref Err, SelStInd);
            }
            else if (Dic != null)
            {                
                int dvind;
                if (Dic.ObjCode.Equals("Versions"))
                {
                    // No attribute means the version code itself; numeric and text attributes go
                    // through the else path.
                    if (AttrInd < 0) Res = FrmlArea.FModel.Model.Vers.ValCode;
                    else
                    {
                        // DATE attributes that parse as DateTime become Excel serial numbers via
                        // ToOADate; unparsable values fall back to the default, else the raw
                        // value.
                        if (FrmlArea.FModel.Versions.AttrList[AttrInd].ObjectValType != null && FrmlArea.FModel.Versions.AttrList[AttrInd].ObjectValType.ToUpper().Trim().Equals("DATE"))
                        {
                            if (FrmlArea.FModel.Model.Vers.AttrVals[AttrInd] != null && DateTime.TryParse(Convert.ToString(FrmlArea.FModel.Model.Vers.AttrVals[AttrInd]), out DateTime dtv))
                            {
                                Res = dtv.ToOADate();
                            }
                            else if (ErrDefValue != null)
                            {
                                Res = ErrDefValue;
                            }
                            else Res = FrmlArea.FModel.Model.Vers.AttrVals[AttrInd];
                        }
                        else
                        {
                            Res = FrmlArea.FModel.Model.Vers.AttrVals[AttrInd];
                            // Null or empty values give the default unquoted; other values are
                            // quoted only when IsText is set.
                            if ((Res == null || Convert.ToString(Res).Length == 0) && ErrDefValue != null)
                            {
                                Res = ErrDefValue;
                            }
                            else if (IsText)
                            {
                                Res = string.Format("\"{0}\"", Res);
                            }
                        }
                    }
                }
                else
                {
                    if (Sel != null)
                    {
                        // The selection resolves the value for this formula at the cell's current
                        // position in its own selection.
                        if (ValsIndRef >= 0) Res = Sel.GetAttributeHierValue(this, SelStInd[ValsIndRef]);
                    }
                    else if (Dic.ObjCode.Equals(IncomeDics.ShtDic.Item1))
                    {
                        if (AttrInd < 0)
                        {
                            if (IncomeDics.ShtDic.Item2 != null) Res = "\"" + IncomeDics.ShtDic.Item2.ValCode + "\"";
                        }
                        else
                        {
                            dvind = Dic.Values.FindIndex(v => IncomeDics.ShtDic.Item2 != null && v.ValCode.Equals(IncomeDics.ShtDic.Item2.ValCode));
                            // Hierarchy mode returns the parent from HierLinks; attribute mode
                            // returns the attribute value of the dictionary entry equal to the
                            // current sheet value.
                            if (dvind >= 0) Res = DicParType == 2 ? Dic.Values[dvind].HierLinks[AttrInd].Parent : Dic.Values[dvind].AttrVals[AttrInd];
                        }
                    }
                    else if (IncomeDics.WrkBkDic.Item1.Equals(Dic.ObjCode))
                    {
                        if (AttrInd < 0)
                        {
                            if (IncomeDics.WrkBkDic.Item2 != null) Res = "\"" + IncomeDics.WrkBkDic.Item2.ValCode + "\"";
                        }
                        else
                        {
                            dvind = Dic.Values.FindIndex(v => IncomeDics.WrkBkDic.Item2 != null && v.ValCode.Equals(IncomeDics.WrkBkDic.Item2.ValCode));
                            if (dvind >= 0) Res = DicParType == 2 ? Dic.Values[dvind].HierLinks[AttrInd].Parent : Dic.Values[dvind].AttrVals[AttrInd];
                        }
                    }
                    MShDicValue dv;
                    // A relation result is replaced by an attribute of the related entry whose
                    // ValCode equals it; without a match the code itself is kept.
                    if (Res != null && DicRel != null && AttrRelationInd >= 0 && (dv = DicRel.Values.Find(rv => Res.Equals(rv.ValCode))) != null)
                    {
                        Res = dv.AttrVals[AttrRelationInd];
                    }
                    // Values are turned into formula text culture-independently. Dates become
                    // serial numbers, and 1.5 becomes "1.5" even on a comma-decimal system, quoted
                    // when IsText is set.
                    if (Res != null && Res.GetType().Equals(typeof(string)))
                    {
                        Res = (IsText ? "\"" : null) + ((string)Res)?.ToString() + (IsText ? "\"" : null);
                    }
                    else if (Res != null && Res.GetType().Equals(typeof(DateTime)))
                    {
                        Res = (IsText ? "\"" : null) + Convert.ToString(((DateTime)Res).ToOADate(), CultureInfo.InvariantCulture) + (IsText ? "\"" : null);
                    }
                    else if (Res != null)
                    {
                        Res = (IsText ? "\"" : null) + Convert.ToString(Res, CultureInfo.InvariantCulture) + (IsText ? "\"" : null);
                    }
                    // A missing value gives the default, or "" (empty text) when IsText is set,
                    // otherwise null.
                    if (Res == null && ErrDefValue != null)
                    {
                        Res = ErrDefValue;
                    }
                    else if (Res == null && IsText) Res = "\"\"";
                }
            }
            else
            {
                // Reached only when the constructor resolved no dictionary.
                Err.ErrCode = 5034;
                Err.ErrMessage = "В формуле указан неизвестный справочник";
            }
            return Res;
        }

        /// <summary>
        /// Returns a cell address string for the cell that holds this dictionary's field, or null
        /// when no field was matched in the constructor.
        /// </summary>
        private object GetAddress(ref MShError Err, params int[] SelStInd)
        {
            object Res = null;
            int o = -1;
            MShDataTable ArData = FrmlArea.ExecData.ArData;
            MShRange Rng = FrmlArea.ExecData.Rng;
            if (DicInd >= 0)
            {
                if (IsDicX)
                {
                    // Builds a key of up to five codes, one per X-axis position. A position uses
                    // FrmlMeasCode when MeasInd marks the measure on X at that position, else the
                    // current status code of the mapped selection; a missing key gives offset -1.
                    if (ArData.NDicX > 0 && !ArData.Data_XInd.TryGetValue((ArData.NDicX > 0 ? (ArData.MeasInd.Item1 && ArData.MeasInd.Item2 == 0 ? FrmlMeasCode : IncomeDics.IncomeDicsSels[ReDirect[0]].Status[SelStInd[ReDirect[0]]].Item2) : null
                            , ArData.NDicX > 1 ? (ArData.MeasInd.Item1 && ArData.MeasInd.Item2 == 1 ? FrmlMeasCode : IncomeDics.IncomeDicsSels[ReDirect[1]].Status[SelStInd[ReDirect[1]]].Item2) : null
                            , ArData.NDicX > 2 ? (ArData.MeasInd.Item1 && ArData.MeasInd.Item2 == 2 ? FrmlMeasCode : IncomeDics.IncomeDicsSels[ReDirect[2]].Status[SelStInd[ReDirect[2]]].Item2) : null
                            , ArData.NDicX > 3 ? (ArData.MeasInd.Item1 && ArData.MeasInd.Item2 == 3 ? FrmlMeasCode : IncomeDics.IncomeDicsSels[ReDirect[3]].Status[SelStInd[ReDirect[3]]].Item2) : null
                            , ArData.NDicX > 4 ? (ArData.MeasInd.Item1 && ArData.MeasInd.Item2 == 4 ? FrmlMeasCode : IncomeDics.IncomeDicsSels[ReDirect[4]].Status[SelStInd[ReDirect[4]]].Item2) : null), out o)) o = -1;
                    // A missing key is tolerated only when the other axis is empty, in which case
                    // offset 0 is used; otherwise an error text is returned.
                    if (DicInd >= 0 && (ArData.NDicY == 0 || !(o < 0)))
                    {
                        // For example Rng.Y = 2, DicInd = 1, Rng.XData = 10, o = 3 gives
                        // GetABCExcAdr(3) followed by "13".
                        Res = DefaultFunctions.GetABCExcAdr(Rng.Y + DicInd) + (Rng.XData + (o < 0 ? 0 : (int)o)).ToString();
                    }
                    else
                    {
                        Res = "'ERR:5015";
                        Err.ErrCode = 2015;
                        Err.ErrMessage = "Ошибка сдвига данных: выход за диапазон";
                    }
                }
                else
                {
                    // Mirror of the X case: slots 5-9 of ReDirect and MeasInd.Item1 false mark the
                    // measure on the Y axis.
                    if (ArData.NDicY > 0 && !ArData.Data_YInd.TryGetValue((ArData.NDicY > 0 ? (!ArData.MeasInd.Item1 && ArData.MeasInd.Item2 == 0 ? FrmlMeasCode : IncomeDics.IncomeDicsSels[ReDirect[5]].Status[SelStInd[ReDirect[5]]].Item2) : null
                            , ArData.NDicY > 1 ? (!ArData.MeasInd.Item1 && ArData.MeasInd.Item2 == 1 ? FrmlMeasCode : IncomeDics.IncomeDicsSels[ReDirect[6]].Status[SelStInd[ReDirect[6]]].Item2) : null
                            , ArData.NDicY > 2 ? (!ArData.MeasInd.Item1 && ArData.MeasInd.Item2 == 2 ? FrmlMeasCode : IncomeDics.IncomeDicsSels[ReDirect[7]].Status[SelStInd[ReDirect[7]]].Item2) : null
                            , ArData.NDicY > 3 ? (!ArData.MeasInd.Item1 && ArData.MeasInd.Item2 == 3 ? FrmlMeasCode : IncomeDics.IncomeDicsSels[ReDirect[8]].Status[SelStInd[ReDirect[8]]].Item2) : null
                            , ArData.NDicY > 4 ? (!ArData.MeasInd.Item1 && ArData.MeasInd.Item2 == 4 ? FrmlMeasCode : IncomeDics.IncomeDicsSels[ReDirect[9]].Status[SelStInd[ReDirect[9]]].Item2) : null), out o)) o = -1;
                    if (DicInd >= 0 && (ArData.NDicX == 0 || !(o < 0)))
                    {
                        // Here the data offset goes into the column part and Rng.X + DicInd into
                        // the row part, the reverse of the X case.
                        Res = DefaultFunctions.GetABCExcAdr(Rng.YData + (o < 0 ? 0 : o)) + (Rng.X + DicInd).ToString();
                    }
                    else
                    {
                        Res = "'ERR:5015";
                        Err.ErrCode = 2015;
                        Err.ErrMessage = "Ошибка сдвига данных: выход за диапазон";
                    }
                }
            }
            return Res;
        }
    }
    #region Таблица мер с доп.параметрами расчета
    /// <summary>
    /// Serializable measure reference. MeasCode, DicDV (dimension code to fixed value) and DicSels
    /// (dictionary code to saved selection name) persist; the non-serialized fields are rebuilt by
    /// MeasureQDRInit.
    /// </summary>
    [Serializable]
    public class MShMeasureQDR
    {
        public string MeasCode { get; set; } = null;
        public Dictionary<string, string> DicDV { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> DicSels { get; set; } = new Dictionary<string, string>();
        [NonSerialized]
        private MShMeasDims __MeasDims;
        [NonSerialized]
        private List<string> MeasDimList = null;
        [NonSerialized]
        public List<(string, List<(int, string)>, int)> DicSelsVals = new List<(string, List<(int, string)>, int)>();
        [NonSerialized]
        private MShDataTable AreaDataTable = null;

        private bool IsTableData { get; set; } = true;

        public MShMeasureQDR()
        {
        }

        /// <summary>
        /// Parses the short text into the measure code and an ordered list of (dimension, value)
        /// pairs. Every dimension goes into MeasDimList to keep order for GetQDRShtText, while only
        /// non-empty values enter DicDV.
        /// </summary>
        public MShMeasureQDR(MShFullModel FModel, string QDRShtText)
        {
            if (QDRShtText != null && FModel.Model.GetMeasQDRDimList(QDRShtText, out string MeasCode, true) is List<(string, string)> DVList)
            {
                this.MeasCode = MeasCode;
                if (this.MeasDimList == null) this.MeasDimList = new List<string>();
                else this.MeasDimList.Clear();
                for (int i = 0; i < DVList.Count; i++)
                {
                    MeasDimList.Add(DVList[i].Item1);
                    if (!string.IsNullOrEmpty(DVList[i].Item2)) DicDV[DVList[i].Item1] = DVList[i].Item2;
                }
            }
        }

        public void MeasureQDRInit(MShFullModel FModel, MSHIncomeDics IncDics)
        {
            string MeasDimGnIdnt;
            MShError Err = new MShError();
            // The chain reads measure id, then attribute 2 (a generic identifier code), then the
            // resolved identifier, then model data. Setup proceeds only when every step succeeds
            // and the data has DataType 2, which carries a DataTable.
            if (IsTableData && FModel.Model.GetMeasIdByCode(MeasCode) is int id && id >= 0 && (MeasDimGnIdnt = Convert.ToString(FModel.Model.Measures.Values[id].AttrVals[2])) != null && FModel.Model.GetGnIdntByCode(MeasDimGnIdnt) is string gniind && FModel.Model.Data.TryGetValue(gniind, out MShData Dt) && Dt.DataType == 2)
            {
                AreaDataTable = Dt.DataTable;
                __MeasDims = new MShMeasDims(FModel, MeasCode, DicDV, IncDics, Err);
                // DicSelsVals is cleared only here, so with no saved selections it keeps whatever
                // it held before.
                if (DicSels.Count > 0)
                {
                    MShDicValue GnV = FModel.Model.GetGnByCode(MeasDimGnIdnt);
                    MShAreaBriefInfo ArBr = GnV.AreaBriefInfo;
                    DicSelsVals.Clear();
                    foreach (KeyValuePair<string, string> ds in this.DicSels)
                    {
                        // The axis slot follows ReDirect's layout: the position on the X axis, or
                        // 5 plus the position on the Y axis.
                        int Axis = ArBr.DicCodesX.FindIndex(d => d.Equals(ds.Key));
                        if (Axis < 0)
                        {
                            Axis = ArBr.DicCodesY.FindIndex(d => d.Equals(ds.Key));
                            if (Axis >= 0) Axis += 5;
                        }
                        // A dictionary is skipped when it is on neither axis, already pinned in
                        // DicDV, or its saved selection cannot be obtained; Err is local and its
                        // codes are discarded.
                        if (Axis >= 0 && !DicDV.TryGetValue(ds.Key, out string dim) && FModel.Model.Dictionaries[ds.Key] is MShDictionary Dim && Dim.GetSavedSelection(FModel, ds.Value, true, out Err.ErrCode, out Err.ErrMessage) is MShSelection DimSel)
                        {
                            DicSelsVals.Add((ds.Key, DimSel.Status, Axis));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null until MeasureQDRInit has built the dimensions; without saved selections it
        /// returns the single value for the cell.
        /// </summary>
        public object GetQDRValue(int[] SelStInd)
        {
            int ndim = DicSelsVals.Count;
            if (__MeasDims == null) { return null; }
            else if (ndim <= 0)
            {
                return __MeasDims.GetValue(true, AreaDataTable, SelStInd);
            }
            else
            {
                StringBuilder txt = new StringBuilder();
                int[] oi = new int[ndim];
                int[] no = new int[ndim];
                // oi is an odometer over the selection members and no holds each selection's size.
                for (int i = 0; i < ndim; i++) { oi[i] = 0; no[i] = DicSelsVals[i].Item2.Count; }
                bool endOneRow = false;
                object Res;
                // The first selection advances fastest: sizes 2 and 3 give (0,0), (1,0), (0,1),
                // (1,1), (0,2), (1,2), then stop after the last wrap.
                while (!endOneRow)
                {
                    // Each selection's axis slot is set to the current member code before the
                    // value is read.
                    for (int i = 0; i < ndim; i++) __MeasDims.Actions[DicSelsVals[i].Item3] = (1, -1, DicSelsVals[i].Item2[oi[i]].Item2);
                    if ((Res = __MeasDims.GetValue(true, AreaDataTable, SelStInd)) != null)
                    {
                        // Non-null values are joined with newlines into one text; if every
                        // combination is null, null is returned.
                        if (txt.Length == 0) txt.Append(Convert.ToString(Res));
                        else txt.Append("\n" + Convert.ToString(Res));
                    }

                    for (int i = 0; i < ndim; i++)
                    {
                        oi[i]++;
                        if (oi[i] < no[i])
                        {
                            break;
                        }
                        oi[i] = 0;
                        if (i == ndim - 1) endOneRow = true;
                    }
                }
                return txt.Length == 0 ? null : txt.ToString();
            }
        }

        /// <summary>
        /// Display text: the measure's attribute 6 followed by {ident 'value', ...}. Each key is
        /// shown through GetGnIdntByCode, for example Sales{Region 'North'}.
        /// </summary>
        public string GetQDRText(MShFullModel FModel)
        {
            string Res = null;
            bool IsBeg = true;
            if (MeasCode != null && FModel.Model.GetMeasIdByCode(MeasCode) is int MeasInd && MeasInd >= 0)
            {
                Res = (string)FModel.Model.Measures.Values[MeasInd].AttrVals[6];
                if (DicDV.Count() > 0)
                {
                    Res += "{";
                    foreach (KeyValuePair<string, string> dv in DicDV)
                    {
                        Res = Res + (IsBeg ? "" : ", ") + FModel.Model.GetGnIdntByCode(dv.Key) + " '" + dv.Value + "'";
                        IsBeg = false;
                    }
                    Res += "}";
                }
            }
            return Res;
        }

        /// <summary>
        /// Short text form: one separator per dimension in MeasDimList order, each followed by its
        /// value when one is set. For dimensions [A, B] with only B set, the result is MeasCode, a
        /// separator, another separator and then B's value.
        /// </summary>
        public string GetQDRShtText()
        {
            string Res = null;
            string no;
            bool HasAny = false;
            if (MeasDimList != null)
            {
                for (int i = 0; i < MeasDimList.Count; i++)
                {
                    if (DicDV.TryGetValue(MeasDimList[i], out no) && no != null)
                    {
                        Res += MShConstants.SeparatorFld + no;
                        HasAny = true;
                    }
                    else Res += MShConstants.SeparatorFld;
                }
            }
            // With no values set, or no MeasDimList (for example after deserialization), only the
            // measure code is returned.
            return HasAny ? MeasCode + Res : MeasCode;
        }

        /// <summary>
        /// Dictionaries and the list are copied into new instances, but __MeasDims is shared with
        /// the source. DicSelsVals and AreaDataTable keep the destination's own values.
        /// </summary>
        public void Copy(MShMeasureQDR QdrDest)
        {
            QdrDest.MeasCode = MeasCode;
            QdrDest.DicDV = DicDV == null ? null : DicDV.ToDictionary(dv => dv.Key, dv => dv.Value);
            QdrDest.DicSels = DicSels == null ? null : DicSels.ToDictionary(dv => dv.Key, dv => dv.Value);
            QdrDest.__MeasDims = __MeasDims;
            QdrDest.MeasDimList = MeasDimList == null ? null : MeasDimList.Select(s => s).ToList();
            QdrDest.IsTableData = IsTableData;
        }

        public MShMeasureQDR Clone()
        {
            MShMeasureQDR Res = new MShMeasureQDR();
            this.Copy(Res);
            return Res;
        }

        /// <summary>
        /// Renames the measure via MeasMp and the DicDV keys via GnMp, leaving values, DicSels and
        /// MeasDimList unchanged. Returns true whenever a mapping entry was found, even if it maps
        /// a code to itself; keys that map to the same new key keep the last one written.
        /// </summary>
        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
        {
            bool Changed = false;
            string no;
            if (MeasCode != null && MeasMp.TryGetValue(MeasCode, out string mno))
            {
                MeasCode = mno;
                Changed = true;
            }
            Dictionary<string, string> nd = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> dv in DicDV)
            {
                if (GnMp.TryGetValue(dv.Key, out no))
                {
                    nd[no] = dv.Value;
                    Changed = true;
                }
                else nd[dv.Key] = dv.Value;
            }
            DicDV = nd;
            return Changed;
        }
    }
    #endregion   
}
