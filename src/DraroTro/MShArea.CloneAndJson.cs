/*
 * Builds deep copies of a sheet area, serializes its measure formulas and axis format rules to
 * JSON, and turns axis dictionary positions and the current cell's header indexes into dictionary
 * values and formula qualifiers. GetDicId12 gives the numeric id that GetAreaDicDV takes.
 * GetAreaDicDV and GetQDR both read the per-column and per-row index tuples in ExecData.ArData
 * together with the Status lists of the axis selections, so ExecData must be set before either
 * runs. ChangeCodes rewrites codes in place across the axes, formulas and execution data.
 * FormatRuleFromV7ToV8 moves the rules held on each axis into the single area-level list.
 */
using System;
using System.Collections.Generic;
using ElveBex.MSHData;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System.Linq;
using ElveBex.Properties;
using static System.Windows.Forms.LinkLabel;
using Microsoft.Office.Core;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Класс, описывающий область на листе документа, в которой расположен многомерный макет (шаблон)
    /// </summary>
    public partial class MShArea : MShObject
    {
        /// <summary>
        /// Глубокая копия области (для отправки на сервер)
        /// </summary>
        /// <returns>Глубокая копия области</returns>
        public MShArea Clone()
        {
            MShArea ma = new MShArea();
            
            // Clone relies on Copy for every field, so a field added to the area must also be
            // added in Copy or clones will silently lack it.
            Copy(ma);

            return ma;
        }

        /// <summary>
        /// Копирует область в указанную (оси, формулы и форматы, параметры, данные исполнения, связь с моделью)
        /// </summary>
        public void Copy(MShArea Dest)
        {
            // The base part copies the MShObject fields, including ObjCode, before the
            // area-specific fields are set.
            base.Copy(Dest);
            Dest.ShtCode = ShtCode;
            Dest.AxisX = AxisX?.Clone();
            Dest.AxisY = AxisY?.Clone();
            // A new dictionary is built, and each value tuple is rebuilt with a cloned formula
            // list and a cloned data format, so edits to the copy do not reach the source
            // formulas. A null list or format stays null, and null list entries stay null through
            // f?.Clone().
            Dest.MeasFrmlsDtFrmts = MeasFrmlsDtFrmts?.ToDictionary(m => m.Key, m => (m.Value.MeasFormulas?.Select(f => f?.Clone()).ToList(), m.Value.MeasDataFormat?.Clone(), m.Value.iExtHeader));
            Dest.ArParameters = ArParameters?.Clone();
            Dest.AxisFormatRules = AxisFormatRules?.Select(r => r?.Clone()).ToList();
            Dest.ExecData = ExecData?.Clone();
            // The model, workbook and sheet identifiers and dictionaries are assigned directly,
            // not through Clone, so the copy refers to the same values as the source.
            Dest.FModel = FModel;
            Dest.WrkBkIdnt = WrkBkIdnt;
            Dest.WrkBkDic = WrkBkDic;
            Dest.ShtIdnt = ShtIdnt;
            Dest.ShtDic = ShtDic;
        }

        /// <summary>
        /// Преобразование словаря формул расчета и форматов в строку Json 
        /// </summary>
        /// <returns>Строка Json</returns>
        public string MeasFrmlsDtFrmts_ToJson()
        {
            string json = null;
            // Any serialization exception is swallowed and null is returned, so callers must treat
            // null as a failure.
            try
            {
                json = JsonConvert.SerializeObject(MeasFrmlsDtFrmts);
            }
            catch
            {

            }

            return json;
        }

        /// <summary>
        /// Преобразование правил форматирования в строку Json 
        /// </summary>
        /// <returns>Строка Json</returns>
        public string AxisFormatRules_ToJson()
        {
            string json = null;
            // Same contract as MeasFrmlsDtFrmts_ToJson: on an exception the result is null.
            try
            {
                json = JsonConvert.SerializeObject(AxisFormatRules);
            }
            catch
            {

            }

            return json;
        }

        /// <summary>
        /// Получить идентификатор словаря в пространстве 12 (словарь листа - 10, словарь рабочей книги - 11, словарь по оси X - 0 - 4, словарь по оси Y - 5 - 9
        /// </summary>
        /// <param name="DicCode">Код словаря</param>
        /// <param name="ShtDicCode">Код словаря листа</param>
        /// <param name="WrkBkDicCOde">Код словаря рабочей книги</param>
        /// <returns>Идентификатор словаря в пространстве 12</returns>
        public int GetDicId12(string DicCode, string ShtDicCode, string WrkBkDicCOde)
        {
            // The sheet dictionary is checked before the workbook dictionary and the axes, so a
            // code that matches several of them gets 10.
            if (ShtDicCode != null && ShtDicCode.Equals(DicCode))
                return 10;
            else if (WrkBkDicCOde != null && WrkBkDicCOde.Equals(DicCode))
                return 11;
            int i;
            // The axis id is the position in the Dics list: X positions are returned as they are
            // and Y positions are shifted by 5. For example, a code at index 2 of AxisY gives 7,
            // and a code found nowhere gives -1.
            if (AxisX != null && (i = AxisX.Dics.FindIndex(d => d.Selection.DicCode.Equals(DicCode))) >= 0)
                return i;
            else if (AxisY != null && (i = AxisY.Dics.FindIndex(d => d.Selection.DicCode.Equals(DicCode))) >= 0)
                return i + 5;
            return -1;
        }

        /// <summary>
        /// Получить значение командного словаря области
        /// </summary>
        /// <param name="_x">Индекс по оси X</param>
        /// <param name="_y">Индекс по оси Y</param>
        /// <param name="DicId12">Идентификатор в пространстве 12 (словарь листа - 10, словарь рабочей книги - 11, словарь по оси X - 0 - 4, словарь по оси Y - 5 - 9</param>
        /// <returns>Значение командного словаря</returns>
        public (int,string) GetAreaDicDV(int _x, int _y, int DicId12)
        {
            (int, string) Res = (-1, null);
            // A negative index or id leaves the default (-1, null).
            if (_x >= 0 && _y >= 0 && DicId12 >= 0)
            {
                if (DicId12 < 5)
                {
                    // Data_XHead[_x] holds one value index per X dictionary, and the id selects
                    // which of the five to use. Any id of 4 or more in this branch takes the
                    // fifth.
                    var (ind1, ind2, ind3, ind4, ind5) = ExecData.ArData.Data_XHead[_x];
                    var Sel = AxisX.Dics[DicId12].Selection.Status;
                    Res = Sel[DicId12 == 0 ? ind1 : DicId12 == 1 ? ind2 : DicId12 == 2 ? ind3 : DicId12 == 3 ? ind4 : ind5];
                }
                else
                {
                    // Y ids are shifted back to a list position, so 7 becomes 2 and reads ind3 of
                    // Data_YHead[_y].
                    DicId12 -= 5;
                    var (ind1, ind2, ind3, ind4, ind5) = ExecData.ArData.Data_YHead[_y];
                    var Sel = AxisY.Dics[DicId12].Selection.Status;
                    Res = Sel[DicId12 == 0 ? ind1 : DicId12 == 1 ? ind2 : DicId12 == 2 ? ind3 : DicId12 == 3 ? ind4 : ind5];
                }
            }

            return Res;
        }

        /// <summary>
        /// Получение квалификатора данных для вставки в общую формулу
        /// </summary>
        /// <param name="_x">Индекс по оси X</param>
        /// <param name="_y">Индекс по оси y</param>
        /// <param name="ShtDicDV">Значение словаря листа</param>
        /// <param name="WrkBkDicDV">Значение словаря рабочей книги</param>
        /// <param name="IsFunction">true - функция, false - формула</param>
        /// <returns>Квалификатор данных для вставки в общую формулу</returns>
        public string GetQDR(int _x, int _y, (string,string) ShtDicDV, (string, string) WrkBkDicDV, bool IsFunction = false)
        {
            string Qualifier = null;
            MShDataTable dt = ExecData.ArData;
            if (dt != null)
            {
                string DicVal;
                // MeasInd.Item1 tells whether the measures dictionary lies on X (true) or Y, and
                // Item2 gives its position in that axis. The ValCode of the current column's or
                // row's measure is what the model later resolves.
                if (dt.MeasInd.Item1)
                {
                    var sttls = AxisX.Dics[dt.MeasInd.Item2].Selection.Status;

                    DicVal = sttls[(dt.MeasInd.Item2 == 0 ? dt.Data_XHead[_x].Item1 : dt.MeasInd.Item2 == 1 ? dt.Data_XHead[_x].Item2 : dt.MeasInd.Item2 == 2 ? dt.Data_XHead[_x].Item3 : dt.MeasInd.Item2 == 3 ? dt.Data_XHead[_x].Item4 : dt.Data_XHead[_x].Item5)].ValCode;
                }
                else
                {
                    var sttls = AxisY.Dics[dt.MeasInd.Item2].Selection.Status;
                    DicVal = sttls[(dt.MeasInd.Item2 == 0 ? dt.Data_YHead[_y].Item1 : dt.MeasInd.Item2 == 1 ? dt.Data_YHead[_y].Item2 : dt.MeasInd.Item2 == 2 ? dt.Data_YHead[_y].Item3 : dt.MeasInd.Item2 == 3 ? dt.Data_YHead[_y].Item4 : dt.Data_YHead[_y].Item5)].ValCode;
                }
                
                string MShId = FModel.Model.GetMeasIdntByCode(DicVal);

                // An unknown measure code leaves the qualifier null, so the caller gets null
                // rather than a partial string.
                if (MShId != null)
                {
                    // Function mode starts as GetAETVal(; "M" and formula mode as M{, with M the
                    // measure identifier from the model. Quote is a double quote for functions and
                    // a single quote for formulas.
                    Qualifier = (IsFunction ? "GetAETVal(; \"" +  FModel.Model.GetMeasIdntByCode(DicVal) + '"' : FModel.Model.GetMeasIdntByCode(DicVal) + '{');
                    char Quote = (IsFunction ? '"' : '\'');
                    MShSelection sl;
                    for (int i = 0; i < AxisX.Dics.Count; i++)
                    {
                        sl = AxisX.Dics[i].Selection;
                        // The measures dictionary is skipped because the measure is already the
                        // head of the qualifier.
                        if (!sl.DicCode.Equals(Settings.Default.MeasuresCode))
                        {
                            if (IsFunction)
                                Qualifier += "; ";
                            else
                                Qualifier += (Qualifier[Qualifier.Length - 1] == '{' ? "" : ", ") + FModel.Model.Dictionaries[sl.DicCode].FormulaIdent + " ";
                            // The value index is taken from the current column's header tuple at
                            // this dictionary's position, mirroring GetAreaDicDV.
                            Qualifier += $"{Quote}{sl.Status[(i == 0 ? dt.Data_XHead[_x].Item1 : i == 1 ? dt.Data_XHead[_x].Item2 : i == 2 ? dt.Data_XHead[_x].Item3 : i == 3 ? dt.Data_XHead[_x].Item4 : dt.Data_XHead[_x].Item5)].ValCode}{Quote}";
                        }
                    }
                    // Y dictionaries are appended after X ones in the same way, using the row's
                    // header tuple. In function mode each value is only separated by "; ", giving
                    // GetAETVal(; "M"; "a1"; "b1").
                    for (int i = 0; i < AxisY.Dics.Count; i++)
                    {
                        sl = AxisY.Dics[i].Selection;
                        if (!sl.DicCode.Equals(Settings.Default.MeasuresCode))
                        {
                            if (IsFunction)
                                Qualifier += "; ";
                            else
                                Qualifier += (Qualifier[Qualifier.Length - 1] == '{' ? "" : ", ") + FModel.Model.Dictionaries[sl.DicCode].FormulaIdent + " ";
                            Qualifier += $"{Quote}{sl.Status[(i == 0 ? dt.Data_YHead[_y].Item1 : i == 1 ? dt.Data_YHead[_y].Item2 : i == 2 ? dt.Data_YHead[_y].Item3 : i == 3 ? dt.Data_YHead[_y].Item4 : dt.Data_YHead[_y].Item5)].ValCode}{Quote}";
                        }
                    }
                    // The sheet and workbook values are appended only when both the code and the
                    // value are present.
                    if (ShtDicDV.Item1 != null && ShtDicDV.Item2 != null)
                       Qualifier += (IsFunction ? "; " : ", " + FModel.Model.Dictionaries[ShtDicDV.Item1].FormulaIdent + " ") + string.Format("{0}{1}{2}", Quote, ShtDicDV.Item2, Quote);
                    if (WrkBkDicDV.Item1 != null && WrkBkDicDV.Item2 != null)
                     Qualifier += (IsFunction ? "; " : ", " + FModel.Model.Dictionaries[WrkBkDicDV.Item1].FormulaIdent + " ") + string.Format("{0}{1}{2}", Quote, WrkBkDicDV.Item2, Quote);
                    Qualifier += IsFunction ? ")" : "}";
                }
            }


            return Qualifier;
        }

        /// <summary>
        /// Смена кодов на соответствующие из карт
        /// </summary>
        /// <param name="GnMp">Словарь соответствий предопределенного кода квалификатора общих настроек и имени</param>
        /// <param name="MeasMp">Словарь соответствий кода меры и квалификатора</param>
        /// <returns>true - Замена была произведена, false - нет</returns>
        public bool ChangeCodes(Dictionary<string,string> GnMp, Dictionary<string,string> MeasMp)
        {
            bool Is = false;
            bool R = false;
            string Str;
            MShSelection Selection;

            // ShtCode and ObjCode are replaced first, so the axis calls below receive the already
            // mapped ObjCode.
            if (ShtCode != null && GnMp.TryGetValue(ShtCode, out Str))
            {
                ShtCode = Str;
                Is = true;
            }
            if (ObjCode != null && GnMp.TryGetValue(ObjCode, out Str))
            {
                ObjCode = Str;
                Is = true;
            }
            if (AxisX != null)
            {
                // R records whether either axis changed, separately from Is, because only axis
                // changes trigger the rebuild below.
                R |= AxisX.ChangeCodes(GnMp, MeasMp, ObjCode);
                Is |= R;
            }
            if (AxisY != null)
            {
                R |= AxisY.ChangeCodes(GnMp, MeasMp, ObjCode);
                Is |= R;
            }
            if (R)
            {
                // When an axis changed, the general-settings entry for this area in the
                // development repository model gets a freshly built brief info, so that entry
                // reflects the new axis codes.
                MShDicValue Gm = Globals.ThisAddIn.RepositoryDev.Model.GetGnByCode(ObjCode);
                if (Gm != null)
                    Gm.AreaBriefInfo = new MShAreaBriefInfo(Globals.ThisAddIn.RepositoryDev.Model, this);
            }
            // MeasFrmlsDtFrmts and each formula list must be non-null here, unlike in Copy. Every
            // formula and data format is remapped, and any single change sets the result.
            foreach (var Um in MeasFrmlsDtFrmts)
            {
                for (int i = 0; i < Um.Value.Item1.Count(); i++)
                    Is |= Um.Value.Item1[i].ChangeCodes(GnMp, MeasMp);
                if (Um.Value.Item2 != null)
                    Is |= Um.Value.Item2.ChangeCodes(GnMp, MeasMp);
            }
            if (ExecData != null)
                Is |= ExecData.ChangeCodes(GnMp, MeasMp);
            bool IsFound = false;
            string s = Settings.Default.MeasuresCode;
            // Only the first measures dictionary found is processed, X before Y. IsFound stops
            // both loops after it.
            for (int i = 0; !IsFound && AxisX != null && i < AxisX.Dics.Count; i++)
                if ((Selection = AxisX.Dics[i].Selection).DicCode.Equals(s))
                {
                    // For the measures dictionary, the second argument of the first rule's filter
                    // expression holds a code that GnMp may rename. That dictionary must have at
                    // least one rule with at least two arguments.
                    string p = Selection.Rules[0].FltrExpression.ExprArg[1].Value;
                    if (GnMp.TryGetValue(p, out Str))
                    {
                        Selection.Rules[0].FltrExpression.ExprArg[1].Value = Str;
                        Is = true;
                    }
                    IsFound = true;
                }
            for (int i = 0; !IsFound && AxisY != null && i < AxisY.Dics.Count; i++)
                if ((Selection = AxisY.Dics[i].Selection).DicCode.Equals(s))
                {
                    string p = Selection.Rules[0].FltrExpression.ExprArg[1].Value;
                    if (GnMp.TryGetValue(p, out Str))
                    {
                        Selection.Rules[0].FltrExpression.ExprArg[1].Value = Str;
                        Is = true;
                    }
                    IsFound = true;
                }

            return Is;
        }

        /// <summary>
        /// Преобразование правил форматирования осей версии 7.х в правила форматирования области
        /// </summary>
        public void FormatRuleFromV7ToV8()
        {
            // Any existing area-level list is replaced. The rule objects are moved, not cloned,
            // and both axes must be non-null.
            AxisFormatRules = new List<MShAxisFormatRule>();
            foreach (var v in AxisX.FormatRules)
            {
                v.IsX = true;
                AxisFormatRules.Add(v);
            }
            // The axis lists are cleared after the move so that the rules are no longer held on
            // the axes as well as on the area.
            AxisX.FormatRules.Clear();
            foreach (var v in AxisY.FormatRules)
            {
                v.IsX = false;
                AxisFormatRules.Add(v);
            }
            AxisY.FormatRules.Clear();
            // OrderBy is a stable sort, so rules with equal SortNumber keep their X-before-Y
            // insertion order.
            AxisFormatRules = AxisFormatRules.OrderBy(axf => axf.SortNumber).ToList();
        }
    }
}
