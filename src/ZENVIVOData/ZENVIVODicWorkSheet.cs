using ElveBex.DraroTro;
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.ZENVIVOData
{
    /// <summary>
    /// Скрытый лист книги (MShConstants.DicWorkSheetName) со списками значений справочников, на которые
    /// ссылается проверка данных ячеек. Каждой паре (область, показатель) отводится своя колонка.
    /// </summary>
    public class ZENVIVODicWorkSheet
    {
        /// <summary>
        /// Номер колонки листа для ключа "область|показатель".
        /// </summary>
        public Dictionary<string, int> Columns { get; set; } = new Dictionary<string, int>();

        /// <summary>
        /// Записывает список Values в колонку пары (AreaCode, MeasCode) и возвращает ее адрес для
        /// формулы списка ('#MSHDicWorkSheet#'!$A$1:$A$n). При HasDate коды пишутся как даты.
        /// </summary>
        public string SetValuesList(Excel.Workbook ExclWrkBk, string AreaCode, string MeasCode, string[] Values, bool HasDate)
        {
            if (ExclWrkBk == null || Values == null || Values.Length == 0) return null;

            Excel.Worksheet Sht = null;
            foreach (Excel.Worksheet s in ExclWrkBk.Worksheets)
                if (s.Name == MShConstants.DicWorkSheetName) { Sht = s; break; }
            if (Sht == null)
            {
                Excel.Worksheet Last = (Excel.Worksheet)ExclWrkBk.Worksheets[ExclWrkBk.Worksheets.Count];
                Sht = (Excel.Worksheet)ExclWrkBk.Worksheets.Add(Type.Missing, Last, Type.Missing, Type.Missing);
                Sht.Name = MShConstants.DicWorkSheetName;
                Sht.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;
                Columns.Clear();
            }

            string Key = AreaCode + "|" + MeasCode;
            if (!Columns.TryGetValue(Key, out int Col))
            {
                Col = Columns.Count + 1;
                Columns[Key] = Col;
            }

            string ColAdr = DefaultFunctions.GetABCExcAdr(Col);
            Sht.Range[ColAdr + ":" + ColAdr].ClearContents();
            object[,] Data = new object[Values.Length, 1];
            for (int i = 0; i < Values.Length; i++)
                Data[i, 0] = HasDate && DateTime.TryParse(Values[i], out DateTime dt) ? (object)dt : Values[i];
            Sht.Range[ColAdr + "1:" + ColAdr + Values.Length.ToString()].Value = Data;

            return "'" + MShConstants.DicWorkSheetName + "'!$" + ColAdr + "$1:$" + ColAdr + "$" + Values.Length.ToString();
        }
    }
}
