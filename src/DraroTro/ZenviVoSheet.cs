/*
 * Describes one sheet: its workbook code, areas, protection and display options, the tasks bound
 * to it, and runtime-only flags plus a worksheet handle. The options are stored in the model as
 * one JSON tuple in an attribute of the sheet's general value. SheetSyncGn writes that tuple and
 * SetDVParameters reads it back, so both must keep the same item order. Other methods check that
 * all areas share Y-axis dictionaries and a data start column, copy a base area's Y axis onto the
 * others, and find the sheet's dictionary and current value. The rest rename codes through an
 * old-to-new map and deep-copy or serialize the sheet.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System.Drawing;
using System.ComponentModel;
using ElveBex.ResourcesLang;
using System.Linq;

namespace ElveBex.DraroTro {
    [System.Serializable]
    public class ZenviVoSheet : ZenviVoObject {
        // код книги
        public string WorkBookCode { get; set; } = null;

        // справочник листа - переменная из модели (сервиса)
        public string ShtDicDataCode { get; set; } = null;

        // показатель (переменная) справочника листа - переменная из модели (сервиса)
        public string ShtDicDVCode { get; set; } = null;

        // список зон страртовой модели
        public List<ZenviVoArea> Areas { get; set; } = new List<ZenviVoArea>();

        // признак защиты листа на запись
        [ReadOnly(false)]
        [LocalizedDescription("ObjShtProp_ IsProtect_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ObjShtCat_Sheet", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ObjShtProp_ IsProtect", typeof(ForPropertyGrid))]
        public bool IsProtect { get; set; } = true;

        // признак одинакового имени для начал колонок данных разных осей Х
        [ReadOnly(false)]
        [LocalizedDescription("ObjShtProp_IsComColumnHeads_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ObjShtCat_Sheet", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ObjShtProp_IsComColumnHeads", typeof(ForPropertyGrid))]
        public bool IsComColumnHeads { get; set; } = false;

        // цвет ярлычка
        [ReadOnly(false)]
        [LocalizedDescription("ObjShtProp_TabCollor_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ObjShtCat_Sheet", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ObjShtProp_TabCollor", typeof(ForPropertyGrid))]
        public Color TabCollor { get; set; } = Color.Empty;

        // признак перестройки листа
        [ReadOnly(false)]
        [LocalizedDescription("ObjShtProp_RebuildSheet_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ObjShtCat_Sheet", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ObjShtProp_RebuildSheet", typeof(ForPropertyGrid))]
        public bool RebuildSheet { get; set; } = false;

        // список задач пользователя, привязаных к данному листу
        public List<string> RunList { get; set; } = null;


        //** Переменные не сохраняемые в JSON файле
        // признак загруженной структуры листа
        [NonSerialized]
        public bool IsUpdated = false;

        // признак необходимости сохранить в БД
        [NonSerialized]
        public bool IsNeedSave = false;

        // ExclSheet выгрузка
        [NonSerialized]
        public Worksheet ExclSheet = null;


        /// <summary>
        /// ObjCode receives the sheet code; everything else keeps its default.
        /// </summary>
        public ZenviVoSheet(string WrkBkCode, string ShtCode) { ObjCode = ShtCode; WorkBookCode = WrkBkCode; }
        public ZenviVoSheet() { }


        // установить изменяемые атрибуты в модели, считает, что ZenviVoDicValue - Лист
        public void SheetSyncGn(ZenviVoFullModel FModel) {
            // выполнение синхронизации
            int NDV = FModel.Model.General.Values.FindIndex(g => g.ValCode.Equals(ObjCode));
            // Опции
            FModel.Model.General.Values[NDV].AttrVals[10] = JsonConvert.SerializeObject(
                    (IsProtect, IsComColumnHeads, RunList, RebuildSheet, TabCollor));
        }

        /// <summary>
        /// Returns 0 when there are no areas or every check passes; otherwise it returns a code and
        /// sets the message. First check: each area's AxisY must match the first area's AxisY in
        /// dictionary count and in code order; otherwise 7005.
        /// </summary>
        public int ErrorCheckComColumnHeads(out string Errmessage) {
            int Res = 0;
            Errmessage = null;
            int NArea = Areas.Count();
            if (NArea > 0) {
                bool Eq = true;
                ZenviVoArea AreaBase = Areas[0];
                ZenviVoAxis AxisBaseX = AreaBase.AxisY;
                ZenviVoAxis AxisX;
                int NC = AxisBaseX.Dics.Count();
                // The && Eq in the loop condition stops at the first mismatch.
                for (int k = 1; k < NArea && Eq; k++) {
                    AxisX = Areas[k].AxisY;
                    if (NC == AxisX.Dics.Count()) {
                        for (int i = 0; i < NC && Eq; i++)
                            Eq = AxisBaseX.Dics[i].Selection.DicCode.Equals(AxisX.Dics[i].Selection.DicCode);
                    }
                    else
                        Eq = false;
                }

                // Second check: each area's data start column must equal the first area's;
                // otherwise 7006. The start column is FirstColumn plus one for each field of every
                // AxisX dictionary and one for each extra header. Example: FirstColumn 2 with 3
                // fields and 1 header gives 6.
                if (Eq) {
                    // проверить на одно начало построения областей данных от левого края
                    int FirstX = AreaBase.ArParameters.FirstColumn;
                    ZenviVoAxis AxisBaseY = AreaBase.AxisX;
                    int NCs = AxisBaseY.Dics.Count();
                    for (int j = 0; j < NCs; j++)
                        foreach (ZenviVoDicField f in AxisBaseY.Dics[j].DicFormat.DicFields)
                            FirstX++;
                    foreach (ZENVIVOExtHeader h in AxisBaseY.ExtHeaders)
                        FirstX++;
                    int FirstXr;
                    ZenviVoAxis AYr;
                    for (int k = 1; k < NArea && Eq; k++) {
                        AYr = Areas[k].AxisX;
                        FirstXr = Areas[k].ArParameters.FirstColumn;
                        for (int j = 0; j < AYr.Dics.Count(); j++)
                            foreach (ZenviVoDicField f in AYr.Dics[j].DicFormat.DicFields)
                                FirstXr++;
                        foreach (ZENVIVOExtHeader h in AYr.ExtHeaders)
                            FirstXr++;
                        Eq = FirstX == FirstXr;
                    }

                    if (!Eq) {
                        Res = 7006;
                        Errmessage = "Начало области данных от левого края должно быть одинаковым";
                    }
                }
                else {
                    Res = 7005;
                    Errmessage = "Перечень справочников и их расположение должно быть одинаковым";
                }
            }
            return Res;
        }

        // Всем областям листа заменить ось Y такой же как у переданной в AreaBase. В случае
        // не указания AreaBase в качестве базовой выбирается первая область
        public void SetEquelAxisY(ZenviVoArea AreaBase) {
            // Nothing happens with fewer than two areas, not even clearing ExecData. An area takes
            // the base Y axis only when its Y dictionary count matches. Entries whose own code is
            // the measures code keep that area's selection, and the rest become clones of the base
            // entries. Non-matching areas and the base keep their axis but still have ExecData
            // cleared.
            if (Areas.Count() > 1) {
                AreaBase = (AreaBase != null) ? AreaBase : Areas[0];
                foreach (ZenviVoArea ar in Areas) {
                    if (!ReferenceEquals(ar, AreaBase) && ar.AxisY.Dics.Count() == AreaBase.AxisY.Dics.Count()) {
                        for (int k = 0; k < AreaBase.AxisY.Dics.Count(); k++)
                            if (!ar.AxisY.Dics[k].Selection.DicCode.Equals(Properties.Settings.Default.MeasuresCode))
                                ar.AxisY.Dics[k] = AreaBase.AxisY.Dics[k].Clone();
                        ar.AxisY.MeasInd = AreaBase.AxisY.MeasInd;
                        ar.AxisY.FilterExpression = (AreaBase.AxisY.FilterExpression != null) ? AreaBase.AxisY.FilterExpression.Clone() : null;
                        ar.AxisY.FormatRules = (AreaBase.AxisY.FormatRules != null) ?
                            AreaBase.AxisY.FormatRules.Select(r => (r != null) ? r.Clone() : null).ToList() : null;
                    }

                    ar.ExecData = null; // освобождение выгрузки данных
                }
            }
        }

        // получить справочник листа и значение справочника
        // возвращает код справочника и код показателя справочника
        public (string, string) GetShtDic(ZenviVoFullModel FModel) {
            // AttrVals[4] must convert to an integer. If it is null or negative, the sheet has no
            // dictionary and both results are null. The locals shadow the properties of the same
            // name, so those properties are never updated here.
            ZenviVoDicValue g = FModel.Model.General.Values[FModel.Model.GetGnIdByCode(ObjCode)];

            // справочник
            string ShtDicDataCode = (((g.AttrVals[4] != null) && (Convert.ToInt32(g.AttrVals[4]) >= 0)) ? Convert.ToString(g.AttrVals[4]) : null);

            // показатель-справочник
            string ShtDicDVCode = this.ShtDicDVCode;

            if (ShtDicDataCode != null) {
                // The value code comes from the ShtDicDVCode property when it is set. Otherwise it
                // is read from AttrVals[5] when that holds a selection, or taken as the whole
                // dictionary's first value.
                if (ShtDicDVCode == null) {
                    // показатель-справочник
                    if (g.AttrVals[5] != null) {
                        // если выбранн конкретный показатель
                        ZenviVoSelection sh;
                        // JSON that fails to parse is treated as no selection, which leaves the
                        // value code null.
                        try { sh = JsonConvert.DeserializeObject<ZenviVoSelection>((string)g.AttrVals[5]); } catch { sh = null; }
                        if (sh != null) {
                            // получить выбранные значения
                            sh.limit(FModel, true, null);
                            // After limit is called, the first Status entry supplies the code; an
                            // empty Status leaves it null.
                            ShtDicDVCode = (sh.Status.Count() > 0) ? sh.Status[0].Item2 : null;
                        }
                    }
                    else {
                        // если выбран весь справочник
                        if (FModel.Model.Dictionaries.TryGetValue(Convert.ToString(ShtDicDataCode), out ZenviVoDictionary d)) {
                            // An empty or unknown dictionary leaves the value code null.
                            if (d.Values.Count() > 0)
                                ShtDicDVCode = d.Values[0].ValCode;
                        }
                    }
                }
            }
            else {
                // нет привязок
                ShtDicDataCode = null;
                // Reached only when AttrVals[4] gave no code, so even a set ShtDicDVCode property
                // is not returned.
                ShtDicDVCode = null;
            }

            return (ShtDicDataCode, ShtDicDVCode);
        }

        /// <summary>
        /// Merges the base object's renames with those of the workbook code, every task in RunList
        /// (edited in place) and every area. Chg is true if any of them changed. All areas are
        /// visited because |= does not stop early.
        /// </summary>
        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp) {
            string NewGnCode;
            bool Chg = base.ChangeCodes(GnMp, MeasMp);
            if ((WorkBookCode != null) && GnMp.TryGetValue(WorkBookCode, out NewGnCode)) {
                WorkBookCode = NewGnCode;
                Chg = true;
            }
            if ((RunList != null)) {
                for (int i = 0; i < RunList.Count; i++) {
                    if (GnMp.TryGetValue(RunList[i], out NewGnCode)) {
                        RunList[i] = NewGnCode;
                        Chg = true;
                    }
                }
            }
            foreach (ZenviVoArea a in Areas) Chg |= a.ChangeCodes(GnMp, MeasMp);
            return Chg;
        }

        // установить параметры из значения справочника
        public void SetDVParameters(ZenviVoDicValue ShtDV) {
            // Reverse of SheetSyncGn. AttrVals[0] and [1] give the name and full name.
            // AttrVals[10] gives the options tuple in the order IsProtect, IsComColumnHeads,
            // RunList, RebuildSheet, TabCollor.
            ObjCode = ShtDV.ValCode;
            ObjName = Convert.ToString(ShtDV.AttrVals[0]);
            ObjFullName = Convert.ToString(ShtDV.AttrVals[1]);
            GnType = ShtDV.GetGnType();
            FormulaIdent = ShtDV.GetGnIdnt();
            DicCode = ShtDV.GetGnDicCode();
            WorkBookCode = ShtDV.GetGnParent();
            // содержимое опции
            string S;
            if ((S = Convert.ToString(ShtDV.AttrVals[10])) != null) {
                // If the JSON cannot be parsed, the exception is swallowed and every option
                // property keeps its current value.
                try {
                    (bool, bool, List<string>, bool, Color) Opt =
                            JsonConvert.DeserializeObject<(bool, bool, List<string>, bool, Color)>(S);
                    IsProtect = Opt.Item1;
                    IsComColumnHeads = Opt.Item2;
                    RunList = Opt.Item3;
                    RebuildSheet = Opt.Item4;
                    TabCollor = Opt.Item5;
                }
                catch { }
            }
        }

        // Копирует параметры технологического обьекта в указанный ZenviVoSheet
        public void Copy(ZenviVoSheet Dest) {
            // Areas are cloned and RunList is copied into a new list, so the copy can change
            // independently. IsUpdated, IsNeedSave and ExclSheet are not copied, and Areas must
            // not be null.
            base.Copy(Dest);
            Dest.WorkBookCode = WorkBookCode;
            // The stored properties are copied as they are, not values worked out by GetShtDic.
            Dest.ShtDicDataCode = ShtDicDataCode;
            Dest.ShtDicDVCode = ShtDicDVCode;
            Dest.Areas = Areas.Select(a => a.Clone()).ToList();
            Dest.IsProtect = IsProtect;
            Dest.IsComColumnHeads = IsComColumnHeads;
            Dest.RebuildSheet = RebuildSheet;
            Dest.TabCollor = TabCollor;
            Dest.RunList = (RunList == null) ? null : RunList.Select(a => a).ToList();
        }

        public ZenviVoSheet Clone() {
            ZenviVoSheet Dest = new ZenviVoSheet();
            Copy(Dest);
            return Dest;
        }

        public string ToJson() {
            string Res = null;
            // Serialization errors are swallowed and reported as a null result.
            try { Res = JsonConvert.SerializeObject(this); } catch { }
            return Res;
        }
    }
}
