/*
 * Rearranges the rows or columns of an existing sheet area in place, so that an old table layout
 * matches a new selection state without rebuilding the document. AreaRedraw_ReLocation can first
 * have AreaRedraw_ReLocation_Check verify that both tables use the same dictionaries at the same
 * positions on the axis. It then gathers the new and old selection statuses of each dictionary and
 * asks ExecData.ArData for a relocation plan. A plan from GetRelocationData1 is applied by
 * AreaRedraw_Moving1; otherwise GetRelocationData2 feeds AreaRedraw_Moving2 with the new and old
 * element counts. Errors come back as numeric codes with a message, and edits already made stay on
 * the sheet.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;

namespace ElveBex.DraroTro
{
    public partial class MShArea : ZenviVoObject
    {
        // Проверка соответствия набора справочников
        private int AreaRedraw_ReLocation_Check(bool IsX, ZenviVoDataTable OldDataTable, out string ErrMessage)
        {
            ErrMessage = null;

            // When IsX is true the X-axis count and dictionaries are used, otherwise the Y ones;
            // Dics is indexed up to NDics, so it must hold at least that many entries.
            var NDics = IsX ? ExecData.ArData.NDicX : ExecData.ArData.NDicY;
            var Dics = IsX ? AxisX.Dics : AxisY.Dics;

            // Проверка соответствия набора справочников
            if (NDics != OldDataTable.TblDics.Where(t => t.Value.IsX == IsX).Count())
            {
                ErrMessage = "Не cоответствие набора справочников";
                return 7003;
            }
            // Each new dictionary at index i must exist in the old table under the same code, on
            // the same axis and at the same position N; with the count test above, this makes the
            // two ordered sets identical.
            for (int i = 0; i < NDics; i++)
            {
                if (OldDataTable.TblDics.TryGetValue(Dics[i].Selection.DicCode, out ZenviVoTableDataDic OldDic))
                {
                    if (OldDic.IsX == IsX && OldDic.N == i)
                        continue;
                }
                ErrMessage = "Не cоответствие набора справочников";
                return 7003;
            }

            return 0;
        }


        // Перемещение без создания нового документа, возвращает код ошибки, при любой ошибке восстановление таблицы не производится
        private int AreaRedraw_ReLocation(Worksheet ExlSht, ZENVIVOProgressBar ProgsBar, bool IsX, ZenviVoDataTable OldDataTable, bool IsDicsCheck, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;

            // Проверяем одинакоый набор справочников и их размещение
            if (IsDicsCheck)
                if ((ErrCode = AreaRedraw_ReLocation_Check(IsX, OldDataTable, out ErrMessage)) != 0)
                    return ErrCode;

            // Количество справочников по оси
            int NDics = IsX ? ExecData.ArData.NDicX : ExecData.ArData.NDicY;

            // Справочники для оси
            var Dics = IsX ? AxisX.Dics : AxisY.Dics;

            // Данные имен по исходному состоянию
            var Data_Head = IsX ? OldDataTable.Data_XHead : OldDataTable.Data_YHead;

            // Состояния выделения новой таблицы
            List<(int, string)>[] ExecDics_Status = new List<(int, string)>[NDics];
            // Состояния выделения старой таблицы
            List<(int, string)>[] OldDics_Status = new List<(int, string)>[NDics];

            for (int i = 0; i < NDics; i++)
            {
                ExecDics_Status[i] = Dics[i].Selection.Status;
                // Indexing by DicCode assumes the old table holds every code; the check above
                // ensures this only when IsDicsCheck is true.
                OldDics_Status[i] = OldDataTable.TblDics[Dics[i].Selection.DicCode].Selection.Status;
            }

            // Получение данных перемещения строк без наращивания количества элементов
            var RelocData = ExecData.ArData.GetRelocationData1
                (IsX, ExecDics_Status, Data_Head, OldDics_Status);

            // Перемещение строк без наращивания количества элементов
            if (RelocData != null)
                ErrCode = AreaRedraw_Moving1(ExlSht, ProgsBar, IsX, RelocData, out ErrMessage);
            else
            {
                // Получение данных перемещения строк с наращиванием количества элементов
                RelocData = ExecData.ArData.GetRelocationData2(IsX, ExecDics_Status, Data_Head, OldDics_Status);

                // Перемещение строк с наращиванием количества элементов
                ErrCode = AreaRedraw_Moving2(ExlSht, ProgsBar, IsX, RelocData,
                    IsX ? ExecData.ArData.NElemX : ExecData.ArData.NElemY, IsX ? OldDataTable.NElemX : OldDataTable.NElemY, out ErrMessage);
            }

            return ErrCode;
        }

        // Перемещение без наращивания количества элементов и добавления/удаления строк и столбцов
        private int AreaRedraw_Moving1(Worksheet ExlSht, ZENVIVOProgressBar ProgsBar, bool IsX, 
            List<(int NPos, int N1, int N2)> RelocData, out string ErrMessage)
        {
            ErrMessage = null;

            // Данные области
            ZenviVoRange R_Area = ExecData.Rng;
            Range R;
            int RelPos;
            // Running net shift from all earlier insertions and deletions, added to each NPos so
            // later positions still hit the right cells after the sheet has moved.
            int RelPosSmooth = 0;

            foreach (var Rel in RelocData)
            {
                // RelPos is the change in count at one position: positive inserts RelPos rows or
                // columns, negative deletes -RelPos of them, and zero leaves the sheet unchanged.
                RelPos = Rel.N1 - Rel.N2;
                // Вставка строки/столбца
                if (RelPos > 0)
                {
                    if (IsX)
                    {
                        // With IsX, RelPos whole sheet rows starting at XData+NPos+shift are
                        // inserted, pushing everything below them down.
                        R = ExlSht.Range[ExlSht.Cells[R_Area.XData + Rel.NPos + RelPosSmooth, 1], ExlSht.Cells[R_Area.XData + Rel.NPos + RelPos - 1 + RelPosSmooth, 1]];
                        R.EntireRow.Insert(XlInsertShiftDirection.xlShiftDown);
                    }
                    else
                    {
                        // Otherwise columns are inserted only within the area's rows, X to
                        // X+XCount-1, so cells to their right shift while rows outside the area
                        // stay put.
                        R = ExlSht.Range[ExlSht.Cells[R_Area.X, R_Area.YData + Rel.NPos + RelPosSmooth], ExlSht.Cells[R_Area.X + R_Area.XCount - 1, R_Area.YData + Rel.NPos + RelPos - 1 + RelPosSmooth]];
                        R.Insert(XlInsertShiftDirection.xlShiftToRight);
                    }
                }
                // Удаление строки/столбца
                else if (RelPos < 0)
                {
                    if (IsX)
                    {
                        // Deletion removes the -RelPos rows directly before NPos; for example,
                        // after an earlier insert of 2 (shift 2), NPos 10 with N1 1 and N2 4 gives
                        // RelPos -3 and deletes rows XData+9 to XData+11.
                        R = ExlSht.Range[ExlSht.Cells[R_Area.XData + Rel.NPos + RelPos + RelPosSmooth, 1], ExlSht.Cells[R_Area.XData + Rel.NPos - 1 + RelPosSmooth, 1]];
                        R.EntireRow.Delete(XlDeleteShiftDirection.xlShiftUp);
                    }
                    else
                    {
                        R = ExlSht.Range[ExlSht.Cells[R_Area.X, R_Area.YData + Rel.NPos + RelPos + RelPosSmooth], ExlSht.Cells[R_Area.X + R_Area.XCount - 1, R_Area.YData + Rel.NPos - 1 + RelPosSmooth]];
                        R.Delete(XlDeleteShiftDirection.xlShiftToLeft);
                    }
                }
                RelPosSmooth += RelPos;
                // Сверка состояния асинхронного процесса
                if (ProgsBar != null)
                    if (ProgsBar.IsCanceling())
                    {
                        ErrMessage = "Задание прервано";
                        // Cancellation is checked after each move, so the sheet keeps every change
                        // made so far when 7044 is returned.
                        return 7044;
                    }
            }

            return 0;
        }

    }
}
