using ElveBex.DraroTro;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.ZENVIVOData
{
    public class ZENVIVOIncomeDics
    {
        #region Constructor - Дополнительный конструктор для полного задания класса объекта

        /// <summary>
        ///  Дополнительный конструктор для полного задания класса объекта 
        /// </summary>
        public ZENVIVOIncomeDics(ZenviVoFullModel FModel, List<ZenviVoSelection> IncomeDicsSels, 
                   (string BookDickey, string GrdDickey) WrkBkDic, 
                   (string SheetDickey, string GrdDickey) ShtDic)
        {
            // With a null model or a null or empty selection list nothing is set: the lists and
            // count arrays stay null, and both border tuples keep (null, null, null).
            if (FModel != null && IncomeDicsSels != null && IncomeDicsSels.Count() > 0)
            {
                this.IncomeDicsSels = IncomeDicsSels;

                // A dictionary that exists but has no value with code GrdDickey still sets DicCode
                // and DicModel; DicVal is null from Find.
                if (WrkBkDic.BookDickey != null && WrkBkDic.GrdDickey != null &&
                    FModel.Model.Dictionaries.TryGetValue(WrkBkDic.BookDickey, out ZenviVoDictionary miNdc))
                    this.WrkBkDic = (WrkBkDic.BookDickey, miNdc.Values.Find(v => v.ValCode.Equals(WrkBkDic.GrdDickey)), miNdc);
                else this.WrkBkDic = (null, null, null);

                if (ShtDic.SheetDickey != null && ShtDic.GrdDickey != null &&
                    FModel.Model.Dictionaries.TryGetValue(ShtDic.SheetDickey, out miNdc))
                    this.ShtDic = (ShtDic.SheetDickey, miNdc.Values.Find(v => v.ValCode.Equals(ShtDic.GrdDickey)), miNdc);
                else this.ShtDic = (null, null, null);

                int _NDics;
                IncomeDics = new List<ZenviVoDictionary>();
                // Both count arrays run parallel to IncomeDicsSels and IncomeDics, so index i
                // refers to the same dictionary in all four.
                Dics_NVals = new int[(_NDics = IncomeDicsSels.Count())];
                DicsSels_NVals = new int[_NDics];
                for (int i = 0; i < _NDics; i++)
                {
                    // The indexer throws KeyNotFoundException for a DicCode missing from the
                    // model, unlike the TryGetValue lookups above.
                    IncomeDics.Add(miNdc = FModel.Model.Dictionaries[IncomeDicsSels[i].DicCode]);
                    Dics_NVals[i] = miNdc.Values.Count();
                    DicsSels_NVals[i] = IncomeDicsSels[i].Status.Count();
                }
            }
        }

        #endregion

        #region Общие дополнительные свойства и типы

        /// <summary>
        /// Параметры из настроек загружаемых справочников (границы и схемы цветовых измерений)
        /// </summary>
        public List<ZenviVoSelection> IncomeDicsSels;

        /// <summary>
        /// загружаемые модели справочников
        /// </summary>
        public List<ZenviVoDictionary> IncomeDics;

        /// <summary>
        /// значения указанной в настройках схемы воздействия на объект загружаемого справочника
        /// для оформления его границ в книге
        /// </summary>
        public (string DicCode, ZenviVoDicValue DicVal, ZenviVoDictionary DicModel) WrkBkDic = (null, null, null);

        /// <summary>
        /// значения указанной в настройках схемы воздействия на объект загружаемого справочника
        /// для оформления его границ на текущем листе
        /// </summary>
        public (string DicCode, ZenviVoDicValue DicVal, ZenviVoDictionary DicModel) ShtDic { get; set; } = (null, null, null);

        // кол-во значений в загружаемом справочнике
        public System.Int32[] Dics_NVals;

        // кол-во значений в схеме оформления загруженного справочника
        public System.Int32[] DicsSels_NVals;

        #endregion

    }
}
