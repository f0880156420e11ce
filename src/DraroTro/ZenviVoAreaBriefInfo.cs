/*
 * Holds two serializable description types used for an area's layout. ZenviVoAreaBriefInfo is
 * built from a model and an area. It records the dictionary codes on the X and Y axes and the
 * codes of the area's two ancestors in the model. It also finds the measures dictionary, maps a
 * dictionary code to a small numeric slot and rewrites codes through an old-to-new map.
 * ZenviVoAxis holds an axis's selections, measure position, filter, format rules and extra
 * headers. It deep-copies itself, serializes its rule and header lists to JSON, lists its
 * dictionaries with labels, and passes code renames to every part, reporting whether anything
 * changed.
 */
using ElveBex.ResourcesLang;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace ElveBex.DraroTro {
    [System.Serializable]
    public class ZenviVoAreaBriefInfo {
        /// <summary>
        /// The first item is true when the measures dictionary was found on the X axis. The second
        /// is its index on that axis, or its index on the Y axis when the first item is false; then
        /// -1 means it is on neither axis.
        /// </summary>
        public (bool, int) MeasInd { get; set; } = (false, -1);
        public string ShtDicCode { get; set; } = null;
        public string WrkBkDicCode { get; set; } = null;
        public List<string> DicCodesX { get; set; } = null;
        public List<string> DicCodesY { get; set; } = null;

        public ZenviVoAreaBriefInfo() { }
        public ZenviVoAreaBriefInfo(ZenviVoModel Model, ZenviVoArea Area) {
            ZenviVoAreaBriefInfo_Init(Model, Area);
        }
        // инициализация
        public void ZenviVoAreaBriefInfo_Init(ZenviVoModel Model, ZenviVoArea Area) {
            // Walks two levels up the model's parent chain from the area's id to get IdSht and
            // IdWrkBk, then stores the dictionary codes of those two nodes.
            int IdA = Model.GetGnIdByCode(Area.ObjCode);
            int IdSht = Model.GetParentGnId(IdA);
            int IdWrkBk = Model.GetParentGnId(IdSht);
            ShtDicCode = Model.GetGnDicCodeById(IdSht);
            WrkBkDicCode = Model.GetGnDicCodeById(IdWrkBk);
            DicCodesX = Area.AxisX.Dics.Select(d => d.Selection.DicCode).ToList();
            DicCodesY = Area.AxisY.Dics.Select(d => d.Selection.DicCode).ToList();
            // X is searched first, so if the measures code is on both axes the X position wins.
            // Example: X [A, Meas] gives (true, 1); X [A] with Y [B, Meas] gives (false, 1).
            int p = DicCodesX.FindIndex(dc => dc.Equals(Properties.Settings.Default.MeasuresCode));
            if (p >= 0)
                MeasInd = (true, p);
            else
                MeasInd = (false, DicCodesY.FindIndex(dc => dc.Equals(Properties.Settings.Default.MeasuresCode)));
        }

        /// <summary>
        /// Overwrites only the two ancestor codes; the axis lists and MeasInd keep their values.
        /// </summary>
        public void ZenviVoAreaBriefInfo_SetWrkBkShtDictionary(string ShtDicCode, string WrkBkDicCode) {
            this.ShtDicCode = ShtDicCode;
            this.WrkBkDicCode = WrkBkDicCode;
        }

        public (bool, int) GetMeasInd() {return MeasInd;}

        // выдача идентификаторов DicX - x, DicY - y+5, ShtDic - 10, WrkBkDic - 11
        public int GetDicId12(string DicCode) {
            if (ShtDicCode != null && ShtDicCode.Equals(DicCode)) return 10;
            else if (WrkBkDicCode != null && WrkBkDicCode.Equals(DicCode)) return 11;
            else {
                int p = DicCodesX.FindIndex(d => d.Equals(DicCode));
                if (p >= 0) return p;
                else {
                    p = DicCodesY.FindIndex(d => d.Equals(DicCode));
                    if (p >= 0) return p + 5;
                    else return -1;
                }
            }
        }

        // Cписок всех словарей зоны
        public List<string> GetDimsList() {
            // Result order is X codes, Y codes, sheet code, workbook code; null lists or codes are
            // skipped and duplicates are kept.
            List<string> DimsList = new List<string>();
            if (DicCodesX != null) foreach (string d in DicCodesX) DimsList.Add(d);
            if (DicCodesY != null) foreach (string d in DicCodesY) DimsList.Add(d);
            if (ShtDicCode != null) DimsList.Add(ShtDicCode);
            if (WrkBkDicCode != null) DimsList.Add(WrkBkDicCode);
            return DimsList;
        }

        // Изменяет ShtDicCode, WrkBkDicCode, а также укаазные в DicCodesX, DicCodesY на новые фшлд из GnMp Словарь "Старый код - новый код"
        public void ChangeCodes(Dictionary<string, string> GnMp) {
            // Codes missing from GnMp stay as they are. The axis lists are replaced by new lists
            // rather than edited in place.
            string NewGnCode;
            if (ShtDicCode != null && GnMp.TryGetValue(ShtDicCode, out NewGnCode)) ShtDicCode = NewGnCode;
            if (WrkBkDicCode != null && GnMp.TryGetValue(WrkBkDicCode, out NewGnCode)) WrkBkDicCode = NewGnCode;
            DicCodesX = (DicCodesX == null) ? null : DicCodesX.Select(d => GnMp.TryGetValue(d, out NewGnCode) ? NewGnCode : d).ToList();
            DicCodesY = (DicCodesY == null) ? null : DicCodesY.Select(d => GnMp.TryGetValue(d, out NewGnCode) ? NewGnCode : d).ToList();
        }
    }

    [System.Serializable]
    public class ZenviVoAxis {
        public List<DicSelFrm> Dics { get; set; } = new List<DicSelFrm>();
        /// <summary>
        /// Position in Dics of the measures dictionary, or -1. MeasIndSet refreshes it, and
        /// ChangeCodes uses it to flag the matching entry.
        /// </summary>
        public int MeasInd { get; set; } = -1;
        public ZenviVoFilterExpression FilterExpression { get; set; } = null;
        public List<ZenviVoAxisFormatRule> FormatRules { get; set; } = new List<ZenviVoAxisFormatRule>();          
        public List<ZENVIVOExtHeader> ExtHeaders { get; set; } = new List<ZENVIVOExtHeader>();

        /// <summary>
        /// Entries with a null Selection are skipped; each non-null Selection needs a non-null
        /// DicCode.
        /// </summary>
        public void MeasIndSet() { MeasInd = Dics.FindIndex(d => (d.Selection != null) && d.Selection.DicCode.Equals(Properties.Settings.Default.MeasuresCode)); }
        public string FormatRules_ToJson() {
            string Res = null;
            // Any serialization exception is swallowed and null is returned instead;
            // ExtHeaders_ToJson below behaves the same way.
            try { Res = JsonConvert.SerializeObject(FormatRules); } catch { }
            return Res;
        }
        public string ExtHeaders_ToJson() {
            string Res = null;
            try { Res = JsonConvert.SerializeObject(ExtHeaders); } catch { } ;
            return Res;
        }
        /// <summary>
        /// For each entry, fetches the model dictionary named by the selection's code and builds
        /// its label with one line per field description. The shared StringBuilder is cleared
        /// before each entry.
        /// </summary>
        public List<(ZenviVoDictionary, string, ZenviVoSelection)> GetAxisDics(ZenviVoFullModel FModel) {
            var DimsList = new List<(ZenviVoDictionary, string, ZenviVoSelection)>();
            ZenviVoDictionary d;
            StringBuilder Lab = new StringBuilder();
            foreach (var r in Dics) {
                d = FModel.Model.Dictionaries[r.Selection.DicCode];
                Lab.Clear();
                foreach (ZenviVoDicField f in r.DicFormat.DicFields) Lab.AppendLine(f.GetDescription(d));
                DimsList.Add((d, Lab.ToString(), r.Selection));
            }
            return DimsList;
        }

        // Копирует параметры технологического обьекта в указанный ZenviVoAxis
        public void Copy(ZenviVoAxis AxisDest) {
            // Deep copy: each list is rebuilt from clones, so editing the destination leaves this
            // axis untouched. A null list stays null, and null format rules stay null.
            AxisDest.Dics = (Dics != null) ? Dics.Select(d => d.Clone()).ToList() : null;
            AxisDest.MeasInd = MeasInd;
            AxisDest.FilterExpression = (FilterExpression != null) ? FilterExpression.Clone() : null;
            AxisDest.FormatRules =
                (FormatRules != null) ? FormatRules.Select(r => (r != null) ? r.Clone() : null).ToList() : null;
            AxisDest.ExtHeaders = (ExtHeaders != null) ? ExtHeaders.Select(h => (h.Clone())).ToList() : null;
        }

        public ZenviVoAxis Clone() {
            ZenviVoAxis Dest = new ZenviVoAxis();
            Copy(Dest);
            return Dest;
        }

        // Возвращает признак изменения словарей на новые из аргумента GnMp Словарь "Старый код - новый код"
        // Возвращает признак изменения имён показателей на новые из аргумента MeasMp Словарь "Старый код - новый код - поиск по символам в начале имени показателя"
        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp, string AreaCode) {
            // Every part is visited even after a change is found, because |= does not stop early.
            // Only the Dics entry at MeasInd is told that it holds measures.
            bool Chg = false;
            // замена кодов справочников и выделенных показателей
            for (int i = 0; i < Dics.Count(); i++)
                Chg |= Dics[i].ChangeCodes(GnMp, MeasMp, (i == MeasInd), AreaCode);
            if (FilterExpression != null) Chg |= FilterExpression.ChangeCodes(GnMp, MeasMp);
            for (int i = 0; i < FormatRules.Count(); i++) Chg |= FormatRules[i].ChangeCodes(GnMp, MeasMp);
            for (int i = 0; i < ExtHeaders.Count(); i++) Chg |= ExtHeaders[i].ChangeCodes(GnMp, MeasMp);

            return Chg;
        }
    }        
}
