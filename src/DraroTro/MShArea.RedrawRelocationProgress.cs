/*
 * Moves an area's cells on an Excel worksheet when its leading offset or its data-start offset
 * differs between an old and a new layout, then passes its data table to another relocation
 * overload. When given an old area, it compares the leading offset of this area and the old one
 * (ShiftRow for rows, FirstColumn for columns) and inserts or deletes that many whole rows or a
 * block of cells. It unmerges the old block for row moves and repeats the comparison for the gap
 * between area start and data start. After a cancel check and a validity check, it clears the old
 * area's formulas and continues with the overload, passing false; when given only a data table, it
 * passes true.
 */
using System;

using Microsoft.Office.Interop.Excel;
using System.Windows.Forms;

using Microsoft.Office.Core;
using Microsoft.Data.Sqlite;

namespace ElveBex.DraroTro

{
    public partial class MShArea : ZenviVoObject
    {
        #region Функции
        // ---------------------- Функции -----------------------------
  

        private int AreaRedraw_ReLocation(Worksheet ExlSht, ZENVIVOProgressBar ProgsBar,
                bool IsX, bool IsArea, object OldAreaTableData, out string ErrMessage)
        {

            // Перемещение областей данных

            int irc = 0;
            // With both arguments null, neither branch runs and the method returns 0 with this
            // null message.
            ErrMessage = null;
            ZenviVoDataTable MData;

            // Реляция регламентов при смене левой верхней координаты  X/Y 
            if (OldAreaTableData != null & IsArea)
            {

                // The old object is taken as a ZenviVoArea here, so in this branch its data table
                // comes from ExecData.ArData, not from the argument itself.
                MData = ((ZenviVoArea)OldAreaTableData).ExecData.ArData;
               
                int I = IsX ? this.ArParameters.ShiftRow : this.ArParameters.FirstColumn;
                int II= IsX ? ((ZenviVoArea)OldAreaTableData).ArParameters.ShiftRow : ((ZenviVoArea)OldAreaTableData).ArParameters.FirstColumn;               
                // Positive j means the area now starts further out than before; for example,
                // current ShiftRow 5 and old 3 give j = 2.
                int j = I - II; 

                Range rng;
                if (j > 0)
                {
                    if (IsX)
                    {
                        // With Rng.X = 10 and j = 2, rows 8 to 9 are selected, and inserting whole
                        // rows there pushes the area down by two rows.
                        rng = ExlSht.Range[ExlSht.Cells[
                                                            this.ExecData.Rng.X - j, 1],
                                                            ExlSht.Cells[this.ExecData.Rng.X - 1, 1]];

                        rng.EntireRow.Insert(XlInsertShiftDirection.xlShiftDown);
                    }
                    else
                    {

                        // The inserted block is as tall as the old area (old XCount rows) and j
                        // columns wide, ending just left of column Y, so only the area's own rows
                        // shift right.
                        rng = ExlSht.Range[ExlSht.Cells[
                                                            this.ExecData.Rng.X,
                                                            this.ExecData.Rng.Y - j],
                                                            ExlSht.Cells[
                                                            this.ExecData.Rng.X + ((ZenviVoArea)OldAreaTableData).ExecData.Rng.XCount - 1,
                                                            this.ExecData.Rng.Y - 1]];
                        rng.Insert(XlInsertShiftDirection.xlShiftToRight);
                    }
                }
                else if (j < 0)
                {

                    // j is made positive so it can be used as a count of rows or columns to
                    // remove.
                    j = -j;
                    if (IsX)
                    {
                       

                         // Deletes j whole rows starting at the area's first row; with X = 10 and
                         // j = 2, rows 10 and 11 go and the rest move up.
                         rng = ExlSht.Range[ExlSht.Cells[
                                                            this.ExecData.Rng.X,
                                                            1],
                                                            ExlSht.Cells[
                                                            this.ExecData.Rng.X + j - 1,
                                                            1]];

                        rng.EntireRow.Delete(Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftUp);
                    }
                    else
                    {

                        // Removes j columns of cells starting at column Y, limited to the old
                        // area's height, and closes the gap by shifting left.
                        rng = ExlSht.Range[ExlSht.Cells[
                                                            this.ExecData.Rng.X,
                                                            this.ExecData.Rng.Y],
                                                            ExlSht.Cells[
                                                            this.ExecData.Rng.X + ((ZenviVoArea)OldAreaTableData).ExecData.Rng.XCount - 1,
                                                            this.ExecData.Rng.Y + j - 1]];


                        rng.Delete(XlDeleteShiftDirection.xlShiftToLeft);
                    }
                }

                // IsArea is already true inside this branch, so this runs for every row move.
                if (IsArea & IsX)
                {

                    // The block spans the old area's full size (old XCount by old YCount) from row
                    // X and the old first column.
                    rng = ExlSht.Range[ExlSht.Cells[
                                                            this.ExecData.Rng.X,
                                                            ((ZenviVoArea)OldAreaTableData).ExecData.Rng.Y],
                                                            ExlSht.Cells[
                                                            this.ExecData.Rng.X + ((ZenviVoArea)OldAreaTableData).ExecData.Rng.XCount - 1,
                                                            ((ZenviVoArea)OldAreaTableData).ExecData.Rng.Y +
                                                            ((ZenviVoArea)OldAreaTableData).ExecData.Rng.YCount - 1]];

                    // Any failure from UnMerge is swallowed, so an unmerge problem never stops the
                    // relocation.
                    try { rng.UnMerge(); } catch { }
                }

                // j is reused for a new quantity: how far the data starts from the area start in
                // the moved direction.
                j = IsX ? this.ExecData.Rng.XData - this.ExecData.Rng.X : this.ExecData.Rng.YData - this.ExecData.Rng.Y;
                int jP= IsX ? ((ZenviVoArea)OldAreaTableData).ExecData.Rng.XData - ((ZenviVoArea)OldAreaTableData).ExecData.Rng.X : 
                              ((ZenviVoArea)OldAreaTableData).ExecData.Rng.YData - ((ZenviVoArea)OldAreaTableData).ExecData.Rng.Y;

                // jj is the change in that gap; for example, a current gap of 3 and an old gap of
                // 1 give jj = 2 rows or columns to insert before XData or YData.
                int jj = j - jP;
                if (jj > 0)
                {
                    if (IsX)
                    {
                        rng = ExlSht.Range[ExlSht.Cells[
                                                            this.ExecData.Rng.XData - jj, 1],
                                                            ExlSht.Cells[this.ExecData.Rng.XData - 1, 1]];

                        rng.EntireRow.Insert(XlInsertShiftDirection.xlShiftDown);
                    }
                    else
                    {

                        // The cell block here takes its height from the old area's XDataCount
                        // rather than XCount, because it covers only the data rows.
                        rng = ExlSht.Range[ExlSht.Cells[
                                                            this.ExecData.Rng.XData,
                                                            this.ExecData.Rng.YData - jj],
                                                            ExlSht.Cells[
                                                            this.ExecData.Rng.XData + ((ZenviVoArea)OldAreaTableData).ExecData.Rng.XDataCount - 1,
                                                            this.ExecData.Rng.YData - 1]];
                        rng.Insert(XlInsertShiftDirection.xlShiftToRight);
                    }
                }
                else if (jj < 0)
                {

                    jj = -jj;
                    if (IsX)
                    {
                        // Whole rows from XData onward are removed, jj of them, so the data starts
                        // that much closer to the area start.
                        rng = ExlSht.Range[ExlSht.Cells[
                                                            this.ExecData.Rng.XData,
                                                            1],
                                                            ExlSht.Cells[
                                                            this.ExecData.Rng.XData + jj - 1,
                                                            1]];

                        rng.EntireRow.Delete(Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftUp);
                    }
                    else
                    {

                        rng = ExlSht.Range[ExlSht.Cells[
                                                                this.ExecData.Rng.XData,
                                                                this.ExecData.Rng.YData],
                                                                ExlSht.Cells[
                                                                this.ExecData.Rng.XData + ((ZenviVoArea)OldAreaTableData).ExecData.Rng.XDataCount - 1,
                                                                this.ExecData.Rng.YData + jj - 1]];
                        rng.Delete(XlDeleteShiftDirection.xlShiftToLeft);
                    }
                }




                // Cancellation is checked only after all sheet edits, so an interrupted run still
                // keeps the inserted or deleted cells.
                if (ProgsBar != null && ProgsBar.IsCanceling())
                {
                    ErrMessage = "Задание прервано";

                    return 7044;
                }

                // The check result becomes irc, so a nonzero code from it skips the steps below
                // and is returned as is.
                if ((irc = AreaRedraw_ReLocation_Check(IsX, MData, out ErrMessage)) == 0)
                {
                    
                        // The old area's formulas are cleared before the data is placed again; a
                        // nonzero code here stops the next call.
                        irc = ((ZenviVoArea)OldAreaTableData).Area_FrmlsToNull(ExlSht, out ErrMessage);

                        // This call goes to the overload that takes the data table and a flag,
                        // with false for the area case.
                        if (irc == 0)
                            irc = AreaRedraw_ReLocation(ExlSht, ProgsBar, IsX, MData, false, out ErrMessage);

                   

                }


            }
            else if (OldAreaTableData != null)
            {
                // ReLocation существующей таблицы без задания с данными
                MData = (ZenviVoDataTable)OldAreaTableData;
                // Without an area, the object must be a ZenviVoDataTable, and the same overload is
                // called with true instead of false.
                irc = AreaRedraw_ReLocation(ExlSht, ProgsBar, IsX, MData, true, out ErrMessage);


            }

            // The return value is 0 on success, 7044 on cancel, or the first nonzero code from the
            // check, formula-clearing or relocation step.
            return irc;

        }


      

        // ---------------------- Функции конец -----------------------
        #endregion



    }




}
