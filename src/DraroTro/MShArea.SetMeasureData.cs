/*
 * Writes loaded rows back into the area's data range on the sheet. The range's current formulas
 * are read into a 1-based buffer, and matching non-formula cells can be cleared first. Each row is
 * then resolved to an X/Y element index through the codes of the axis dictionaries and either
 * counted as an error or stored in the buffer. The whole buffer is written back in one assignment,
 * and written values are also copied into ExecData.ArData.Data. ExecData must already hold both
 * ArData and Rng.
 */
using ElveBex.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.DraroTro
{
    public partial class MShArea : MShObject
    {
        /// <summary>
        /// Запись строк загрузки в ячейки области на листе (обратное GetMeasureData).
        /// ColCodes - код справочника каждой колонки строки ("#MSHDataField#" - колонка значения, null - не используется).
        /// Если Data.DimCmbDataMapping задан (загрузка в книгу), он идет параллельно строкам: значение и показатель строки;
        /// иначе значение берется из колонки "#MSHDataField#", а показатель - по идентификатору из колонки справочника показателей.
        /// Ячейка находится по кодам справочников осей (Data_XInd/Data_YInd). Ошибки: нет ячейки, ячейка с формулой,
        /// элемент не проходит расширяющий отбор (ExtReplSels по (код области, код справочника)).
        /// IsClean - до записи очищаются ячейки без формул, проходящие по отборам.
        /// Возвращает количества ошибок и количество записанных ячеек.
        /// </summary>
        public (int NCellExistsErrors, int NCellFrmErrors, int NCellSelErrors, int Extra) SetMeasureData(Excel.Worksheet ExlSheet, bool IsClean,
            Dictionary<(string, string), MShSelection> ExtReplSels,
            (List<object[]> MeasData, List<(object DimCode, MShDicValue Meas)> DimCmbDataMapping) Data,
            List<string> ColCodes, bool IsErrLog, out string ErrMessage,
            List<object[]> ExistsCells, List<object[]> FrmCells, List<object[]> SelCells)
        {
            // NWritten is returned as the fourth tuple item (Extra).
            int NExists = 0, NFrm = 0, NSel = 0, NWritten = 0;
            ErrMessage = null;
            MShDataTable Tbl = ExecData?.ArData;
            // Both the sheet and ExecData.Rng are needed to get the data range; if either is
            // missing, the method returns an error message and four zero counts.
            Excel.Range Rng = (ExlSheet == null || ExecData?.Rng == null) ? null : ExecData.Rng.DataRange(ExlSheet);
            if (Tbl == null || Rng == null)
            {
                ErrMessage = $"Область '{ObjName}' не подготовлена к записи";
                return (0, 0, 0, 0);
            }

            string MeasuresCode = Settings.Default.MeasuresCode;
            // An axis without dictionaries still has one row or column. For example, NDicX = 0 and
            // NDicY = 2 with NElemY = 4 give a 1×4 buffer.
            int NX = Tbl.NDicX > 0 ? Tbl.NElemX : 1, NY = Tbl.NDicY > 0 ? Tbl.NElemY : 1;
            // One larger in each dimension so that indexes 1..NX and 1..NY match the 1-based Excel
            // array; row 0 and column 0 stay unused.
            object[,] Cells = new object[NX + 1, NY + 1];
            // A multi-cell range's Formula is a 2D array and a single cell's is a scalar, hence
            // the two branches. Reading Formula rather than Value lets existing formulas survive
            // the final write-back.
            object ro = Rng.Formula;
            if (ro is object[,] ra)
            {
                for (int i = 1; i <= NX; i++)
                    for (int j = 1; j <= NY; j++)
                        Cells[i, j] = ra[ra.GetLowerBound(0) + i - 1, ra.GetLowerBound(1) + j - 1];
            }
            else Cells[1, 1] = ro;
            // Takes 0-based indexes. A cell counts as a formula if IsMshFormula holds its 1-based
            // pair or the sheet text starts with "=".
            Func<int, int, bool> IsFrml = (i, j) => Tbl.IsMshFormula.Contains((i + 1, j + 1)) || (Cells[i + 1, j + 1] is string fs && fs.StartsWith("="));

            // Отборы по справочникам осей: индекс справочника 0-4 - ось X, 5-9 - ось Y
            var Dics = new List<(int Pos, string DicCode, HashSet<string> Allowed)>();
            // Slots 0-4 are X and 5-9 are Y. Slots beyond an axis's dictionary count are skipped,
            // so Dics holds only existing positions.
            for (int d = 0; d < 10; d++)
            {
                var Axis = d < 5 ? AxisX : AxisY;
                int k = d < 5 ? d : d - 5;
                if (Axis == null || k >= Axis.Dics.Count) continue;
                string DicCode = Axis.Dics[k].Selection.DicCode;
                HashSet<string> Allowed = null;
                // An extended selection applies only when one is keyed by (area code, dictionary
                // code). It is limited first, and its Item2 codes become the allowed set. A null
                // Allowed means no restriction.
                if (ExtReplSels != null && ExtReplSels.TryGetValue((ObjCode, DicCode), out MShSelection Sel) && Sel != null)
                {
                    Sel.limit(FModel, true, null);
                    Allowed = new HashSet<string>(Sel.Status.Select(s => s.Item2));
                }
                Dics.Add((d, DicCode, Allowed));
            }
            Func<bool, int, (string, string, string, string, string)> Key = (IsX, ind) => Tbl.GetElementTuple(ind, this, IsX);
            // Only slots in [Off, Off+5) that have an allowed set are checked, and Pos − Off picks
            // the tuple item. For example, Pos 6 with Off 5 checks Item2.
            Func<(string, string, string, string, string), int, bool> Passes = (t, Off) =>
                Dics.Where(dc => dc.Pos >= Off && dc.Pos < Off + 5 && dc.Allowed != null)
                    .All(dc => dc.Allowed.Contains(new[] { t.Item1, t.Item2, t.Item3, t.Item4, t.Item5 }[dc.Pos - Off]));

            // Clearing happens on the buffer before any row is written, so written values survive.
            // Formula cells are never cleared, and an axis without dictionaries passes
            // automatically.
            if (IsClean)
                for (int i = 0; i < NX; i++)
                    if (Tbl.NDicX == 0 || Passes(Key(true, i), 0))
                        for (int j = 0; j < NY; j++)
                            if ((Tbl.NDicY == 0 || Passes(Key(false, j), 5)) && !IsFrml(i, j))
                                Cells[i + 1, j + 1] = null;

            int DataCol = ColCodes == null ? -1 : ColCodes.IndexOf("#MSHDataField#");
            for (int r = 0; r < Data.MeasData.Count; r++)
            {
                object[] Row = Data.MeasData[r];
                // When the mapping is given, it must have at least as many entries as MeasData,
                // because it is indexed by the row number.
                object Value = Data.DimCmbDataMapping != null ? Data.DimCmbDataMapping[r].DimCode : (DataCol >= 0 ? Row[DataCol] : null);
                string[] Codes = new string[10];
                bool IsFound = true, IsSel = true;
                foreach (var dc in Dics)
                {
                    string Code = null;
                    // With a mapping, the measures dictionary takes its code from the mapping's
                    // measure, not from the row.
                    if (dc.DicCode.Equals(MeasuresCode) && Data.DimCmbDataMapping != null)
                        Code = Data.DimCmbDataMapping[r].Meas.ValCode;
                    else
                    {
                        int c = ColCodes == null ? -1 : ColCodes.IndexOf(dc.DicCode);
                        var Axis = dc.Pos < 5 ? AxisX : AxisY;
                        var Status = Axis.Dics[dc.Pos < 5 ? dc.Pos : dc.Pos - 5].Selection.Status;
                        // If the dictionary has a column, the row's value is used. Otherwise a
                        // single selected element acts as a constant. Otherwise the code stays
                        // null and the row is counted as having no cell.
                        if (c >= 0) Code = Convert.ToString(Row[c]);
                        else if (Status.Count == 1) Code = Status[0].Item2;
                        // The measures column holds an identifier, which is converted to the
                        // measure's ValCode. A negative id yields null, so the row is not found.
                        if (c >= 0 && dc.DicCode.Equals(MeasuresCode))
                        {
                            int MeasId = FModel.Model.GetMeasIdByIdnt(Code);
                            Code = MeasId >= 0 ? FModel.Model.Measures.Values[MeasId].ValCode : null;
                        }
                    }
                    // The loop keeps filling Codes after a null. A selection failure only counts
                    // if every code was found.
                    if (Code == null) IsFound = false;
                    else if (dc.Allowed != null && !dc.Allowed.Contains(Code)) IsSel = false;
                    Codes[dc.Pos] = Code;
                }

                int Ix = 0, Iy = 0;
                // When an axis has no dictionaries, Ix or Iy stays 0, which matches that axis's
                // single row or column.
                if (IsFound && Tbl.NDicX > 0 && !Tbl.Data_XInd.TryGetValue((Codes[0], Codes[1], Codes[2], Codes[3], Codes[4]), out Ix)) IsFound = false;
                if (IsFound && Tbl.NDicY > 0 && !Tbl.Data_YInd.TryGetValue((Codes[5], Codes[6], Codes[7], Codes[8], Codes[9]), out Iy)) IsFound = false;

                // The checks run in order: missing cell, then selection, then formula. Each row is
                // counted in exactly one category.
                if (!IsFound)
                {
                    NExists++;
                    ExistsCells?.Add(Row);
                    if (IsErrLog) MShMessage.ErrorAdd(1059, ObjCode, null, ObjName, -1, -1, "Нет ячейки области для данных: " + string.Join("; ", Row));
                }
                else if (!IsSel)
                {
                    NSel++;
                    SelCells?.Add(Row);
                    if (IsErrLog) MShMessage.ErrorAdd(1061, ObjCode, null, ObjName, Ix, Iy, "Элемент данных не проходит по отбору: " + string.Join("; ", Row));
                }
                else if (IsFrml(Ix, Iy))
                {
                    NFrm++;
                    FrmCells?.Add(Row);
                    if (IsErrLog) MShMessage.ErrorAdd(1060, ObjCode, null, ObjName, Ix, Iy, "Запись в ячейку с формулой: " + string.Join("; ", Row));
                }
                else
                {
                    // DBNull becomes null, which empties the cell. A later row aimed at the same
                    // cell overwrites an earlier one.
                    Cells[Ix + 1, Iy + 1] = Value is DBNull ? null : Value;
                    // Values are mirrored into Tbl.Data only within its bounds.
                    if (Tbl.Data != null && Ix <= Tbl.Data.GetUpperBound(0) && Iy <= Tbl.Data.GetUpperBound(1)) Tbl.Data[Ix, Iy] = Cells[Ix + 1, Iy + 1];
                    NWritten++;
                }
            }

            // A 1-based array of exact size NX×NY is needed because Cells carries the extra zero
            // row and column.
            object[,] Out = (object[,])Array.CreateInstance(typeof(object), new[] { NX, NY }, new[] { 1, 1 });
            for (int i = 1; i <= NX; i++)
                for (int j = 1; j <= NY; j++)
                    Out[i, j] = Cells[i, j];
            // Untouched formulas are written back as they were read, so the sheet keeps them.
            Rng.Formula = Out;

            // ErrMessage stays null when there are no errors.
            if (NExists + NFrm + NSel > 0)
                ErrMessage = $"Область '{ObjName}': нет ячейки - {NExists}, ячейка с формулой - {NFrm}, нет отбора - {NSel}";
            return (NExists, NFrm, NSel, NWritten);
        }
    }
}
