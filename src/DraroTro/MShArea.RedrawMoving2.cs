/*
 * Rearranges the rows or columns of the area's data block on an Excel sheet in three steps: it
 * opens NElem blank lines at the start of the data, moves cell blocks by cut-and-paste as listed
 * in RelocData, then deletes the OldNElem lines that follow the inserted ones. All positions are
 * offsets from Rng.XData for rows or Rng.YData for columns, with Rng taken from ExecData. The
 * progress bar is polled after each move so the job can be stopped midway.
 */
using ElveBex;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ElveBex.DraroTro
{
    public partial class MShArea : ZenviVoObject
    {
        /// <summary>
        /// Returns 0 on success, or 7044 with ErrMessage set when cancelled; a cancel leaves the
        /// sheet partly rearranged, since finished steps are not undone.
        /// </summary>
        private int AreaRedraw_Moving2(Microsoft.Office.Interop.Excel.Worksheet ExlSht                      // лист Exel
                                    , ZENVIVOProgressBar ProgsBar                                               // полоса прогресса, может быть null
                                    , bool IsX                                                              // перестраиваемая ось: true - строки, иначе колонки
                                    , List<(int OldPos, int NewPos, int Cnt)> RelocData                     // данные для перемещения осей
                                    , int NElem                                                             // число новых осей
                                    , int OldNElem                                                          // число удаляемых осей
                                    , out string ErrMessage)                                                // возвращаемое сообщение об ошибке
        {
            int Res = 0;
            ErrMessage = null;
            ZenviVoRange Rng = ExecData.Rng;
            Microsoft.Office.Interop.Excel.Range MoveRange;
            // Every source offset and the deletion start add NElem, because the insertion pushes
            // the old data down or right by that much.
            int Shift = NElem;                                                                  // сдвиг старых осей после вставки новых
            if (NElem > 0)
            {
                if (IsX)
                {
                    // Whole sheet rows are inserted, so cells outside the area on those rows move
                    // down too.
                    dynamic tmp1 = ExlSht.Range[ExlSht.Cells[Rng.XData, 1], ExlSht.Cells[Rng.XData + NElem - 1, 1]]; // пустая строка после В - для сдвижки
                    tmp1.EntireRow.Insert(Microsoft.Office.Interop.Excel.XlInsertShiftDirection.xlShiftDown);
                }
                else
                {
                    // Only the area's rows, Rng.X through Rng.X+XCount-1, shift right, and cells
                    // outside those rows stay in place.
                    dynamic tmp1 = ExlSht.Range[ExlSht.Cells[Rng.X, Rng.YData], ExlSht.Cells[Rng.X + Rng.XCount - 1, Rng.YData + NElem - 1]]; // пустой столбец после В - для сдвижки
                    tmp1.Insert(Microsoft.Office.Interop.Excel.XlInsertShiftDirection.xlShiftToRight);
                }
            }
            foreach ((int OldPos, int NewPos, int Cnt) in RelocData)
            {
                if (IsX)
                {
                    // The source covers shifted offsets NewPos..Cnt, and the destination starts at
                    // OldPos with the same count; e.g. XData=10, NElem=3 and (OldPos 0, NewPos 2,
                    // Cnt 4) cut rows 15..17 into rows 10..12.
                    MoveRange = ExlSht.Range[ExlSht.Cells[Rng.XData + NewPos + Shift, 1], ExlSht.Cells[Rng.XData + Cnt + Shift, 1]];
                    MoveRange.EntireRow.Cut(ExlSht.Range[ExlSht.Cells[Rng.XData + OldPos, 1], ExlSht.Cells[Rng.XData + OldPos + Cnt - NewPos, 1]].EntireRow);
                }
                else
                {
                    MoveRange = ExlSht.Range[ExlSht.Cells[Rng.X, Rng.YData + NewPos + Shift], ExlSht.Cells[Rng.X + Rng.XCount - 1, Rng.YData + Cnt + Shift]];
                    MoveRange.Cut(ExlSht.Range[ExlSht.Cells[Rng.X, Rng.YData + OldPos], ExlSht.Cells[Rng.X + Rng.XCount - 1, Rng.YData + OldPos + Cnt - NewPos]]);
                }
                // Checked after each move, so a tuple that was already moved stays moved.
                if (ProgsBar != null && ProgsBar.IsCanceling())
                {
                    ErrMessage = "Задание прервано";
                    return 7044;
                }
            }
            if (OldNElem > 0)
            {
                if (IsX)
                {
                    // After the moves, the old lines start at XData+Shift, and deleting OldNElem
                    // of them closes the gap; e.g. XData=10, Shift=3, OldNElem=3 removes rows
                    // 13..15.
                    dynamic tmp1 = ExlSht.Range[ExlSht.Cells[Rng.XData + Shift, 1], ExlSht.Cells[Rng.XData + Shift + OldNElem - 1, 1]]; // удаляемые строки для удаления
                    tmp1.EntireRow.Delete(Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftUp);
                }
                else
                {
                    dynamic tmp1 = ExlSht.Range[ExlSht.Cells[Rng.X, Rng.YData + Shift], ExlSht.Cells[Rng.X + Rng.XCount - 1, Rng.YData + Shift + OldNElem - 1]]; // удаляемые столбцы для удаления
                    tmp1.Delete(Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                }
            }
            return Res;
        }
    }
}
