/*
 * Lays out one area's block on an Excel worksheet and reads or writes it through interop.
 * MShRangeSet takes an MShArea and the row where the previous block ended, and from them derives
 * the block's top row and first column and the sizes of its header, extra-header and data zones.
 * The range getters turn those stored numbers into Range objects, or return null when their size
 * check fails. HeaderMerge merges runs of equal header cells, and the SetFormulasToDataRange
 * overloads write an array into the data zone: in bulk first, then cell by cell if that throws.
 * X-named values count worksheet rows and Y-named values count columns, so the properties must be
 * set by the constructor, MShRangeSet or Copy before any range call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Office.Interop.Excel;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// The twelve auto-properties below are the class's only state, so serializing, Copy and Clone
    /// carry the whole layout.
    /// </summary>
    [Serializable()]
    public class MShRange
    {
        //*************************************************************************************
        public int X { get; set; }
        /// <summary>
        /// Y is the block's first worksheet column and X, just above, its first row; Excel Cells
        /// take (row, column), so every range below is built as Cells[X-based row, Y-based column].
        /// </summary>
        public int Y { get; set; }
        /// <summary>
        /// First worksheet row of the data zone, below the Y-axis header rows and the Y
        /// extra-header rows.
        /// </summary>
        public int XData { get; set; }
        /// <summary>
        /// First worksheet column of the data zone, to the right of the X-axis header columns and
        /// the X extra-header columns.
        /// </summary>
        public int YData { get; set; }
        /// <summary>
        /// Columns taken by the X-axis header: one per field of every dictionary on AxisX.
        /// </summary>
        public int HeaderXCount { get; set; }
        /// <summary>
        /// Rows taken by the Y-axis header across the top; set to 0 when the Y axis is hidden.
        /// </summary>
        public int HeaderYCount { get; set; }
        /// <summary>
        /// Columns taken by the X axis extra elements, placed between the X header columns and the
        /// data.
        /// </summary>
        public int ExtHeaderXCount { get; set; }
        /// <summary>
        /// Rows taken by the Y axis extra elements, between the Y header rows and the data; 0 when
        /// Y is hidden.
        /// </summary>
        public int ExtHeaderYCount { get; set; }
        /// <summary>
        /// Data rows; this is 1 when the X axis has neither elements nor dictionaries, so an empty
        /// area still gets one row.
        /// </summary>
        public int XDataCount { get; set; }
        /// <summary>
        /// Data columns, with the same rule of 1 for an empty Y axis.
        /// </summary>
        public int YDataCount { get; set; }
        /// <summary>
        /// Total rows of the block: Y header rows + Y extra-header rows + data rows.
        /// </summary>
        public int XCount { get; set; }
        /// <summary>
        /// Total columns of the block: X header columns + X extra-header columns + data columns.
        /// </summary>
        public int YCount { get; set; }
        //*************************************************************************************

        //==============================================================================
        public MShRange()
        {
        }
        //==============================================================================
        public MShRange(MShArea Ar, int XPrev, bool IsHideY)
        {
            //Вычисление координат области данных -----------------------------------------
            MShRangeSet(Ar, XPrev, IsHideY);
            //-----------------------------------------------------------------------------
        }
        //==============================================================================

        //==============================================================================
        /// <summary>
        /// Вычисление координат области данных
        /// </summary>
        public void MShRangeSet(MShArea Ar, int XPrev, bool IsHideY)
        {
            //Вычисление координат области данных
            if (Ar != null && Ar.ExecData != null)
            {
                //Смещение по вертикали
                X = XPrev + (Ar.ArParameters.IsAreaLabel ? 1 : 0) + Ar.ArParameters.ShiftRow;
                // X, set just above, skips one row for the area label when IsAreaLabel is set
                // (ArLabelFullRange reads row X-1), plus ShiftRow; Y starts at the configured
                // first column. When Ar or its ExecData is null nothing is assigned, so earlier
                // values stay.
                Y = Ar.ArParameters.FirstColumn;

                //Число строк/столбцов заголовка верт./горизонт. осей
                HeaderXCount = 0;
                // Each field of each dictionary gets its own header column, so the count is the
                // sum of field counts, not the number of dictionaries.
                foreach (DicSelFrm d in Ar.AxisX.Dics)
                    HeaderXCount += d.DicFormat.DicFields.Count();
                HeaderYCount = 0;
                // Same sum for the Y axis, giving the number of header rows.
                foreach (DicSelFrm d in Ar.AxisY.Dics)
                    HeaderYCount += d.DicFormat.DicFields.Count();

                //Заголовки столбцов и строк дополнительных элементов верт./горизонт. оси
                ExtHeaderXCount = Ar.AxisX.ExtHeaders.Count();
                ExtHeaderYCount = Ar.AxisY.ExtHeaders.Count();

                // Hiding Y zeroes its header and extra-header rows after they are counted, so the
                // data zone starts at row X while the X-axis side is unchanged.
                HeaderYCount = IsHideY ? 0 : HeaderYCount;
                ExtHeaderYCount = IsHideY ? 0 : ExtHeaderYCount;

                //Координаты области данных
                XData = X + HeaderYCount + ExtHeaderYCount;
                // Example: X=7, Y=2, HeaderYCount=2, ExtHeaderYCount=0, HeaderXCount=3,
                // ExtHeaderXCount=1 gives XData=7+2+0=9 and YData=2+3+1=6.
                YData = Y + HeaderXCount + ExtHeaderXCount;

                // If NElemX is 0 but NDicX is positive the count stays 0; only when both are 0 is
                // a single placeholder row used.
                XDataCount = (Ar.ExecData.ArData.NElemX > 0 || Ar.ExecData.ArData.NDicX > 0) ? Ar.ExecData.ArData.NElemX : 1;
                YDataCount = (Ar.ExecData.ArData.NElemY > 0 || Ar.ExecData.ArData.NDicY > 0) ? Ar.ExecData.ArData.NElemY : 1;

                //Размеры области данных и прилеж. областей
                XCount = HeaderYCount + ExtHeaderYCount + XDataCount;
                // Continuing the example with NElemX=10 and NElemY=4: XCount=2+0+10=12 and
                // YCount=3+1+4=8, so the full block spans rows 7..18 and columns 2..9.
                YCount = HeaderXCount + ExtHeaderXCount + YDataCount;
            }

        }
        //==============================================================================

        /// <summary>
        /// Выдача диапазона всей области данных + заголовки
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range FullRange(Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht)
        {
            // Rectangle from (X,Y) to the block's last row and column; null unless both totals are
            // positive.
            if (XCount > 0 && YCount > 0)
                return (Microsoft.Office.Interop.Excel.Range)ExclWrkSht.Range[ExclWrkSht.Cells[X, Y], ExclWrkSht.Cells[X + XCount - 1, Y + YCount - 1]];
            else
                return null;
        }
        //==============================================================================

        /// <summary>
        /// Выдача диапазона области данных
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range DataRange(Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht)
        {
            // The data zone runs from (XData,YData) to the block's far corner, in the example rows
            // 9..18 and columns 6..9. Null when either data count is 0.
            if (XDataCount > 0 && YDataCount > 0)
            {
                return (Microsoft.Office.Interop.Excel.Range)ExclWrkSht.Range[ExclWrkSht.Cells[XData, YData], ExclWrkSht.Cells[X + XCount - 1, Y + YCount - 1]];
            }
            else
                return null;
        }
        //==============================================================================

        /// <summary>
        /// Выдача диапазона области данных по номерам строк-столбцов
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range DataRange(Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht, int MinRow, int MaxRow, int MinCol, int MaxCol)
        {
            // Null when the data zone is empty, whatever bounds are passed.
            if (XDataCount > 0 && YDataCount > 0)
            {
                // Row and column numbers are 1-based within the data zone: MinRow=1, MinCol=1 maps
                // to (XData,YData). The bounds are used as given here; the SetFormulasToDataRange
                // overload with bounds clamps them before calling.
                return (Microsoft.Office.Interop.Excel.Range)ExclWrkSht.Range[ExclWrkSht.Cells[XData + MinRow - 1, YData + MinCol - 1], ExclWrkSht.Cells[XData + MaxRow - 1, YData + MaxCol - 1]];
            }
            else
                return null;
        }
        //==============================================================================

        /// <summary>
        /// Выдача диапазона заголовка (столбцы) - X  или (строки) - Y
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range HeaderRange(Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht, bool IsX, int HdInd, int N)
        {
            // HdInd is a 0-based offset into the header, and N is how many header columns (IsX) or
            // rows to take; an N of 0 or less yields null.
            if (N > 0)
            {
                if (IsX)
                {
                    // X header columns span the rows from XData to the bottom; XCount >
                    // HeaderYCount means some rows exist below the Y header.
                    if (HeaderXCount > 0 && XCount > HeaderYCount)
                        return (Microsoft.Office.Interop.Excel.Range)ExclWrkSht.Range[ExclWrkSht.Cells[XData, Y + HdInd], ExclWrkSht.Cells[X + XCount - 1, Y + HdInd + N - 1]];
                    else
                        return null;
                }
                else
                {
                    // Y header rows span the columns from YData to the right edge of the block.
                    if (HeaderYCount > 0 && YCount > HeaderXCount)
                        return (Microsoft.Office.Interop.Excel.Range)ExclWrkSht.Range[ExclWrkSht.Cells[X + HdInd, YData], ExclWrkSht.Cells[X + HdInd + N - 1, Y + YCount - 1]];
                    else
                        return null;
                }
            }
            else
                return null;
        }
        //==============================================================================

        /// <summary>
        /// Выдача диапазона заголовка (столбцы) - X  или (строки) - Y (доб. элемента)
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range ExtHeaderRange(Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht, bool IsX)
        {
            // Extra-header columns sit right after the HeaderXCount header columns and share their
            // row span; extra-header rows sit below the HeaderYCount header rows and span the data
            // columns.
            if (IsX)
            {
                if (ExtHeaderXCount > 0)
                    return (Microsoft.Office.Interop.Excel.Range)ExclWrkSht.Range[ExclWrkSht.Cells[XData, Y + HeaderXCount], ExclWrkSht.Cells[X + XCount - 1, Y + HeaderXCount + ExtHeaderXCount - 1]];
                else
                    return null;
            }
            else
            {
                if (ExtHeaderYCount > 0)
                    return (Microsoft.Office.Interop.Excel.Range)ExclWrkSht.Range[ExclWrkSht.Cells[X + HeaderYCount, YData], ExclWrkSht.Cells[X + HeaderYCount + ExtHeaderYCount - 1, Y + YCount - 1]];
                else
                    return null;
            }
        }
        //==============================================================================
        /// <summary>
        /// Выдача диапазона заголовка (столбцы) - X  или (строки) - Y (доб. элемента)
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range ExtHeaderRange(Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht, bool IsX, int _ExtH)
        {
            // _ExtH picks a single 0-based extra column (IsX) or extra row, so the result is a
            // strip one cell wide or one cell high.
            if (IsX)
            {
                if (ExtHeaderXCount > 0)
                    return (Microsoft.Office.Interop.Excel.Range)ExclWrkSht.Range[ExclWrkSht.Cells[XData, Y + HeaderXCount + _ExtH], ExclWrkSht.Cells[X + XCount - 1, Y + HeaderXCount + _ExtH]];
                else
                    return null;
            }
            else
            {
                if (ExtHeaderYCount > 0)
                    return (Microsoft.Office.Interop.Excel.Range)ExclWrkSht.Range[ExclWrkSht.Cells[X + HeaderYCount + _ExtH, YData], ExclWrkSht.Cells[X + HeaderYCount + _ExtH, Y + YCount - 1]];
                else
                    return null;
            }
        }
        //==============================================================================

        /// <summary>
        /// Выдача диапазона заголовка ОСИ X (столбцы)
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range HeaderXRange(Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht)
        {
            // All X header columns from row XData down; the corner cells above them are excluded.
            // HeaderMerge and IsInRange use this range.
            if (HeaderXCount > 0 && XCount > HeaderYCount)
                return (Microsoft.Office.Interop.Excel.Range)ExclWrkSht.Range[ExclWrkSht.Cells[XData, Y], ExclWrkSht.Cells[X + XCount - 1, Y + HeaderXCount - 1]];
            else
                return null;
        }
        //==============================================================================

        /// <summary>
        /// Выдача диапазона заголовка ОСИ Y (строки)
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range HeaderYRange(Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht)
        {
            // All Y header rows across the columns from YData; starting at YData leaves out the
            // corner above the X header columns.
            if (HeaderYCount > 0 && YCount > HeaderXCount)
                return (Microsoft.Office.Interop.Excel.Range)ExclWrkSht.Range[ExclWrkSht.Cells[X, YData], ExclWrkSht.Cells[X + HeaderYCount - 1, Y + YCount - 1]];
            else
                return null;
        }
        //==============================================================================
        /// <summary>
        /// Выдача диапазона заголовка ОСИ Y (строки)
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range HeaderYRange2(Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht)
        {
            // Same rows as HeaderYRange, but starting at column Y, so the corner cells above the X
            // header are included.
            if (HeaderYCount > 0 && YCount > HeaderXCount)
                return (Microsoft.Office.Interop.Excel.Range)ExclWrkSht.Range[ExclWrkSht.Cells[X, Y], ExclWrkSht.Cells[X + HeaderYCount - 1, Y + YCount - 1]];
            else
                return null;
        }
        //==============================================================================

        /// <summary>
        /// Выдача диапазона метки области из строки 
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range ArLabelFullRange(Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht)
        {
            // The area label sits on row X-1, the row MShRangeSet reserves when IsAreaLabel is
            // set; this returns that row across the block's full width.
            if (YCount > 0)
                return (Microsoft.Office.Interop.Excel.Range)ExclWrkSht.Range[ExclWrkSht.Cells[X - 1, Y], ExclWrkSht.Cells[X - 1, Y + YCount - 1]];
            else
                return null;
        }
        //==============================================================================

        /// <summary>
        /// Выдача диапазона метки области из строки 
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range ArLabelCellRange(Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht)
        {
            // Only the first cell of the label row, at (X-1, Y).
            if (YCount > 0)
                return (Microsoft.Office.Interop.Excel.Range)ExclWrkSht.Range[ExclWrkSht.Cells[X - 1, Y], ExclWrkSht.Cells[X - 1, Y]];
            else
                return null;
        }
        //==============================================================================
        //==============================================================================
        /// <summary>
        /// объедин. соседних ячеек заголовка
        /// </summary>
        public void HeaderMerge(bool IsX, Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht, MShArea Ar)
        {
            // HeadRange holds one tuple per header line along the axis. lev, startrow, startcol
            // and endrow are compared in turn as the keys for dictionaries 0, 1, 2 and 3. A change
            // in a key ends the run of equal cells for that dictionary and every later one.
            List<(int lev, int startrow, int startcol, int endrow, int endcol)> HeadRange = 
                    IsX ? Ar.ExecData.ArData.Data_XHead : Ar.ExecData.ArData.Data_YHead;
            // rr is the whole header zone, and merges are offsets from its top-left cell. For X
            // the line offset moves down the rows; for Y it moves across the columns.
            Microsoft.Office.Interop.Excel.Range rr = (IsX) ? HeaderXRange(ExclWrkSht) : HeaderYRange(ExclWrkSht);
            // ctDics comes from the data's dictionary count while HdDics is filled from the axis
            // Dics list, so the two must agree.
            int ctDics = IsX ? Ar.ExecData.ArData.NDicX : Ar.ExecData.ArData.NDicY;
            // HdDics[c,0] and HdDics[c,1] are the first and last 0-based header columns (rows for
            // Y) of dictionary c, built from running field counts: fields 2,1,3 give [0,1], [2,2],
            // [3,5].
            int[,] HdDics = new int[ctDics,2];
            int i0 = 0, i1, ctRows = HeadRange.Count();
            // HdBeg[c] is the line where dictionary c's current run began, HdDone keeps the key
            // values of the line that opened the runs, and IsDone marks dictionaries that reached
            // a merge attempt.
            int[] HdBeg = new int[5];
            int[] HdEnd = new int[5];
            int[] HdDone = new int[5];
            bool[] IsDone = new bool[5];
            for (int c = 0; c < ctDics; c++)
            { 
                i1 = i0 + (IsX ? Ar.AxisX.Dics[c].DicFormat.DicFields.Count() : Ar.AxisY.Dics[c].DicFormat.DicFields.Count()) - 1;
                HdDics[c, 0] = i0;
                HdDics[c, 1] = i1;
                i0 = i1 + 1;
            }
            // Nothing is merged when there is a single dictionary or a single header line.
            if ((ctDics > 1) && (ctRows > 1))
            {
                for (int r = 0; r <= ctRows; r++)
                {
                    if (r == 0)
                    {
                        HdDone[0] = HeadRange[r].lev;
                        HdDone[1] = HeadRange[r].startrow;
                        HdDone[2] = HeadRange[r].startcol;
                        HdDone[4] = HeadRange[r].endcol;
                        HdBeg[0] = 0;
                        HdBeg[1] = 0;
                        HdBeg[2] = 0;
                        HdBeg[3] = 0;
                        HdBeg[4] = 0;
                    }
                    else
                    {
                        // A change of lev, or the closing pass, ends the runs of all dictionaries
                        // except the last, which is never merged.
                        if ((ctDics > 0) && (r == ctRows || !(HdDone[0] == HeadRange[r].lev)))
                        {
                            // A run is merged only when it spans at least two lines (HdBeg[c] <
                            // r-1), covering lines HdBeg[c] through r-1 in each of the
                            // dictionary's header columns.
                            for (int c = 0; c < ctDics - 1; c++)
                                if (HdBeg[c] < (r - 1))
                                { 
                                    for (int cc = HdDics[c, 0]; cc <= HdDics[c, 1]; cc++)
                                        if (HdDics[c, 1] >= HdDics[c, 0])
                                        try {
                                        // Any exception from Merge is swallowed, so the remaining
                                        // merges still run.
                                        if (IsX)
                                            ExclWrkSht.Range[ExclWrkSht.Cells[rr.Row + HdBeg[c], rr.Column + cc], 
                                                        ExclWrkSht.Cells[rr.Row + r - 1, rr.Column + cc]].Merge();
                                        else
                                            ExclWrkSht.Range[ExclWrkSht.Cells[rr.Row + cc, rr.Column + HdBeg[c]],
                                            ExclWrkSht.Cells[rr.Row + cc, rr.Column + r - 1]].Merge();
                                        }
                                        catch { }
                                    IsDone[c] = true;
                                }
                            // After the closing pass there is no line r to read, so keys are reset
                            // only for real lines.
                            if (r < ctRows)
                            { 
                                HdDone[0] = HeadRange[r].lev;
                                HdDone[1] = HeadRange[r].startrow;
                                HdDone[2] = HeadRange[r].startcol;
                                HdDone[3] = HeadRange[r].endrow;
                                HdDone[4] = HeadRange[r].endcol;
                                HdBeg[0] = r;
                                HdBeg[1] = r;
                                HdBeg[2] = r;
                                HdBeg[3] = r;
                                HdBeg[4] = r;
                            }
                        }
                        else if (ctDics > 1 && !(HdDone[1] == HeadRange[r].startrow))
                        {
                            // A startrow change with lev unchanged closes runs from dictionary 1
                            // on and keeps dictionary 0's run open; resetting only slots 1..4
                            // preserves HdBeg[0].
                            for (int c = 1; c < ctDics - 1; c++)
                                if (HdBeg[c] < r - 1)
                                { 
                                    for (int cc = HdDics[c, 0]; cc <= HdDics[c, 1]; cc++)
                                        if (HdDics[c, 1] >= HdDics[c, 0])
                                        try { 
                                        if (IsX)
                                            ExclWrkSht.Range[ExclWrkSht.Cells[rr.Row + HdBeg[c], rr.Column + cc],
                                                        ExclWrkSht.Cells[rr.Row + r - 1, rr.Column + cc]].Merge();
                                        else
                                            ExclWrkSht.Range[ExclWrkSht.Cells[rr.Row + cc, rr.Column + HdBeg[c]],
                                            ExclWrkSht.Cells[rr.Row + cc, rr.Column + r - 1]].Merge();
                                        }
                                        catch { }
                                    IsDone[c] = true;
                                }
                            HdDone[1] = HeadRange[r].startrow;
                            HdDone[2] = HeadRange[r].startcol;
                            HdDone[3] = HeadRange[r].endrow;
                            HdDone[4] = HeadRange[r].endcol;
                            HdBeg[1] = r;
                            HdBeg[2] = r;
                            HdBeg[3] = r;
                            HdBeg[4] = r;
                        }
                        else if (ctDics > 2 && !(HdDone[2] == HeadRange[r].startcol))
                        {
                            // Likewise, a startcol change closes runs from dictionary 2 on and
                            // keeps the runs of dictionaries 0 and 1.
                            for (int c = 2; c < ctDics - 1; c++)
                                if (HdBeg[c] < r - 1)
                                { 
                                    for (int cc = HdDics[c, 0]; cc <= HdDics[c, 1]; cc++)
                                        if (HdDics[c, 1] >= HdDics[c, 0])
                                        try { 
                                            if (IsX)
                                                ExclWrkSht.Range[ExclWrkSht.Cells[rr.Row + HdBeg[c], rr.Column + cc],
                                                            ExclWrkSht.Cells[rr.Row + r - 1, rr.Column + cc]].Merge();
                                            else
                                                ExclWrkSht.Range[ExclWrkSht.Cells[rr.Row + cc, rr.Column + HdBeg[c]],
                                                ExclWrkSht.Cells[rr.Row + cc, rr.Column + r - 1]].Merge();
                                        }
                                        catch { }
                                    IsDone[c] = true;
                                }
                            HdDone[2] = HeadRange[r].startcol;
                            HdDone[3] = HeadRange[r].endrow;
                            HdDone[4] = HeadRange[r].endcol;
                            HdBeg[2] = r;
                            HdBeg[3] = r;
                            HdBeg[4] = r;
                        }
                        else if (ctDics > 3 && !(HdDone[3] == HeadRange[r].endrow))
                        {
                            // An endrow change closes runs from dictionary 3 on. Because of the
                            // else-if chain, only the first changed key in the order lev,
                            // startrow, startcol, endrow is acted on per line.
                            for (int c = 3; c < ctDics - 1; c++)
                                if (HdBeg[c] < r - 1)
                                { 
                                    for (int cc = HdDics[c, 0]; cc <= HdDics[c, 1]; cc++)
                                        if (HdDics[c, 1] >= HdDics[c, 0])
                                        try { 
                                        if (IsX)
                                            ExclWrkSht.Range[ExclWrkSht.Cells[rr.Row + HdBeg[c], rr.Column + cc],
                                                        ExclWrkSht.Cells[rr.Row + r - 1, rr.Column + cc]].Merge();
                                        else
                                            ExclWrkSht.Range[ExclWrkSht.Cells[rr.Row + cc, rr.Column + HdBeg[c]],
                                            ExclWrkSht.Cells[rr.Row + cc, rr.Column + r - 1]].Merge();
                                        }
                                        catch { }
                                    IsDone[c] = true;
                                }
                            HdDone[3] = HeadRange[r].endrow;
                            HdDone[4] = HeadRange[r].endcol;
                            HdBeg[3] = r;
                            HdBeg[4] = r;
                        }
                    }
                }

                // Each dictionary that reached a merge attempt gets WrapText called over all its
                // header columns (rows for Y), through the full depth of rr.
                for (int c = 0; c < ctDics; c++)
                {
                    if (IsDone[c])
                    {
                        if (HdDics[c, 1] >= HdDics[c, 0])
                        {
                            if (IsX)
                                ExclWrkSht.Range[ExclWrkSht.Cells[rr.Row, rr.Column + HdDics[c, 0]],
                                                ExclWrkSht.Cells[rr.Row + rr.EntireRow.Count - 1, rr.Column + HdDics[c, 1]]].WrapText();
                            else
                                ExclWrkSht.Range[ExclWrkSht.Cells[rr.Row + HdDics[c, 0], rr.Column],
                                                ExclWrkSht.Cells[rr.Row + HdDics[c, 1], rr.Column + rr.EntireColumn.Count - 1]].WrapText();
                        }
                    }
                }
            }
        }
        //==============================================================================

        /// <summary>
        /// Проверка попадает ли результат записи в диапазоны осей и данных
        /// </summary>
        public bool IsInRange(Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht, Microsoft.Office.Interop.Excel.Range CurCell, int Area)
        {
            Microsoft.Office.Interop.Excel.Range rr = null;
            // Area selects the zone: 1 for the X header, 2 for the Y header, 3 for the data; any
            // other value returns false.
            switch (Area)
            {
                case 1:
                    rr = HeaderXRange(ExclWrkSht);
                    break;
                case 2:
                    rr = HeaderYRange(ExclWrkSht);
                    break;
                case 3:
                    rr = DataRange(ExclWrkSht);
                    break;
                default:
                    return false;    // Area данных мин 1, макс 3
            }
            // Bounds are half-open: a cell is inside when its row runs from rr.Row to
            // rr.Row+Rows.Count-1, and likewise for its column. A null cell or an empty zone gives
            // false.
            if (CurCell != null && rr != null)
                return (CurCell.Row >= rr.Row && CurCell.Row < rr.Row + rr.Rows.Count && CurCell.Column >= rr.Column && CurCell.Column < rr.Column + rr.Columns.Count);
            else
                return false;
        }
        //==============================================================================

        /// <summary>
        /// Запись расчетных данных или формул в область данных по массиву
        /// </summary>
        public void SetFormulasToDataRange(Microsoft.Office.Interop.Excel.Range DataRng, object[,] FrmArray, bool IsFrml)
        {
            if (DataRng != null)
            {
                // The worksheet is taken from DataRng itself and used for the cell-by-cell
                // fallback writes.
                Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht = DataRng.Worksheet;
                try
                {
                    // First tries one bulk assignment of the whole array, through Formula when
                    // IsFrml is set and Value otherwise; FrmArray is expected to match DataRng's
                    // shape.
                    if (IsFrml)
                        DataRng.Formula = FrmArray;
                    else
                        DataRng.set_Value(Type.Missing, FrmArray);
                }
                catch
                {
                    // If the bulk write throws, cells are written one by one, with the row count
                    // computed as Count divided by the column count. Cells are addressed from
                    // XData and YData rather than from DataRng, so DataRng must start at the data
                    // origin, and FrmArray is read with indices starting at 1.
                    for (int i = 1; i <= DataRng.Count / DataRng.Columns.Count; i++)
                        for (int j = 1; j <= DataRng.Columns.Count; j++)
                        {
                            try
                            {
                                if (IsFrml)
                                    ExclWrkSht.Cells[XData + i - 1, YData + j - 1].Formula = FrmArray[i, j];
                                else
                                    ExclWrkSht.Cells[XData + i - 1, YData + j - 1].Value = FrmArray[i, j];
                            }
                            catch (Exception z)
                            {
                                // A failing cell is retried as text by prefixing an apostrophe,
                                // which Excel keeps as a literal string, and the error is logged
                                // with code 9002.
                                if (IsFrml)
                                    ExclWrkSht.Cells[XData + i - 1, YData + j - 1].Formula = "'" + FrmArray[i, j];
                                else
                                    ExclWrkSht.Cells[XData + i - 1, YData + j - 1].Value = "'" + FrmArray[i, j];
                                MShMessage.ErrorToLog(9002, "Ошибка записи в ячейку: " + z.Message);
                            }
                        }
                }
            }
        }
        //==============================================================================
        /// <summary>
        /// Запись расчетных данных или формул в область данных по массиву в указанный диапазон
        /// </summary>
        public void SetFormulasToDataRange(Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht, object[,] FrmArrayArea, int MinRow, int MaxRow, int MinCol, int MaxCol,
                                           bool IsFrml, bool IsFrmlR1C1 = false)
        {
            // Out-of-range bounds fall back to the whole data zone: a MaxRow outside
            // 1..XDataCount-1 becomes XDataCount, and a MinRow outside 2..MaxRow becomes 1. With
            // XDataCount=10, MaxRow=15 becomes 10 and MinRow=0 becomes 1; columns follow the same
            // rule.
            MaxRow = !(MaxRow < XDataCount && MaxRow >= 1) ? XDataCount : MaxRow;
            MaxCol = !(MaxCol < YDataCount && MaxCol >= 1) ? YDataCount : MaxCol;
            MinRow = !(MinRow > 1 && MinRow <= MaxRow) ? 1 : MinRow;
            MinCol = !(MinCol > 1 && MinCol <= MaxCol) ? 1 : MinCol;
            // When the clamped bounds cover the entire data zone, the caller's array is written as
            // is through the Range overload.
            if (MinRow == 1 && MinCol == 1 && MaxRow == XDataCount && MaxCol == YDataCount)
            {
                //запись диапазона целиком по старинке
                Microsoft.Office.Interop.Excel.Range DtRng = DataRange(ExclWrkSht);
                SetFormulasToDataRange(DtRng, FrmArrayArea, IsFrml);
            }
            else
            {
                //криво, но создается свой массив по заданным границам для вызова записи диапазона целиком
                int[] LowerBounds = new int[] { 1, 1 };
                // Otherwise a sub-array with lower bounds 1,1 is sized to the window and filled
                // from FrmArrayArea using the same 1-based data-zone indices; MinRow=3, MaxRow=5
                // copies source rows 3..5 into rows 1..3.
                int[] LengthsP = new int[] { MaxRow - MinRow + 1, MaxCol - MinCol + 1 };
                Object[,] OArr = (object[,])System.Array.CreateInstance(typeof(System.Object), LengthsP, LowerBounds);
                for (int r = MinRow; r <= MaxRow; r++)
                    for (int c = MinCol; c <= MaxCol; c++)
                        OArr[r - MinRow + 1, c - MinCol + 1] = FrmArrayArea[r, c];

                // The target is the matching window of the data zone, so the sub-array's rows line
                // up with data rows MinRow..MaxRow.
                Microsoft.Office.Interop.Excel.Range rDt = DataRange(ExclWrkSht, MinRow, MaxRow, MinCol, MaxCol);
                if (rDt != null)
                {
                    try
                    {
                        // IsFrmlR1C1 selects FormulaR1C1 for formulas written in R1C1 notation; it
                        // matters only when IsFrml is set.
                        if (IsFrml)
                            if (IsFrmlR1C1)
                                rDt.FormulaR1C1 = OArr;
                            else
                                rDt.Formula = OArr;
                        else
                            rDt.set_Value(Type.Missing, OArr);
                    }
                    catch
                    {
                        // The cell-by-cell fallback takes its origin from the window's own first
                        // row and column, not from XData and YData.
                        for (int r = 1; r <= rDt.Rows.Count; r++)
                            for (int c = 1; c <= rDt.Columns.Count; c++)
                            {
                                try
                                {
                                    if (IsFrml)
                                        if (IsFrmlR1C1)
                                            ExclWrkSht.Cells[rDt.Rows.Row + r - 1, rDt.Columns.Column + c - 1].FormulaR1C1 = OArr[r, c];
                                        else
                                            ExclWrkSht.Cells[rDt.Rows.Row + r - 1, rDt.Columns.Column + c - 1].Formula = OArr[r, c];
                                    else
                                        ExclWrkSht.Cells[rDt.Rows.Row + r - 1, rDt.Columns.Column + c - 1].Value = OArr[r, c];
                                }
                                catch (Exception z)
                                {
                                    // A failed cell is written as apostrophe-prefixed text through
                                    // Formula, and the error is logged with code 9002.
                                    ExclWrkSht.Cells[rDt.Rows.Row + r - 1, rDt.Columns.Column + c - 1].Formula = "'" + OArr[r, c];
                                    MShMessage.ErrorToLog(9002, "Ошибка записи в ячейку: " + z.Message);
                                }
                            }
                    }
                }
            }
        }
        //==============================================================================

        /// <summary>
        ///  Запись расчетных данных или формул в область данных (отмеч строки + отмеч столбцы + на границе)
        /// </summary>
        public void SetFormulasToDataRange(Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht, object[,] FrmArrayArea,
                                           bool[] ListRowUsed, bool[] ListColUsed, int MaxNotUsed, bool IsFrml, bool IsFrmlR1C1 = false)
        {
            // Turns the used-row and used-column flags into runs of 1-based indices, then writes
            // each row run crossed with each column run through the bounds overload. Gaps of up to
            // MaxNotUsed unused entries inside a run are bridged, and those cells are written too.
            int NRows = ListRowUsed.Count(), NCols = ListColUsed.Count();
            List<(int r0, int r1)> RowsList = new List<(int r0, int r1)>(), ColsList = new List<(int r0, int r1)>();
            int NotChkStart = -1, ctNotChk = 0;
            // NotChkStart is the 0-based start of the open run (-1 when none), and ctNotChk counts
            // unused entries since the run's last used one.
            for (int i = 0; i < NRows; i++)
                if (ListRowUsed[i])
                {
                    if (NotChkStart < 0)
                        NotChkStart = i;
                    ctNotChk = 0;
                }
                else if (NotChkStart >= 0)
                {
                    // The (MaxNotUsed+1)-th consecutive unused entry closes the run; its last used
                    // entry is i-ctNotChk, which is i-ctNotChk+1 in 1-based terms. Example with
                    // flags T,T,F,T,F,F,F,T and MaxNotUsed=1: at i=5 the run (1,4) is added, and
                    // i=7 opens a new run.
                    if (++ctNotChk > MaxNotUsed)
                    { 
                        RowsList.Add((NotChkStart + 1, (i - ctNotChk + 1)));
                        NotChkStart = -1; ctNotChk = 0;
                    }
                }
            // A run still open at the end is closed before its trailing unused entries; in the
            // example this adds (8,8).
            if (NotChkStart >= 0)
                RowsList.Add((NotChkStart + 1, (NRows - ctNotChk)));

            // Counters are reset so the column pass starts fresh.
            NotChkStart = -1;
            ctNotChk = 0;
            for (int i = 0; i < NCols; i++)
                if (ListColUsed[i])
                {
                    if (NotChkStart < 0)
                        NotChkStart = i;
                    ctNotChk = 0;
                }
                else if (NotChkStart >= 0)
                {
                    if (++ctNotChk > MaxNotUsed)
                    {
                        ColsList.Add((NotChkStart + 1, (i - ctNotChk + 1)));
                        NotChkStart = -1; ctNotChk = 0;
                    }
                }
            if (NotChkStart >= 0)
                ColsList.Add((NotChkStart + 1, (NCols - ctNotChk)));
            // Each pair of row and column runs becomes one rectangular write; with no used rows or
            // no used columns nothing is written. A pair covering the whole zone takes the bulk
            // path of the bounds overload.
            for (int r = 0; r < RowsList.Count; r++)
                for (int c = 0; c < ColsList.Count; c++)
                    SetFormulasToDataRange(ExclWrkSht, FrmArrayArea, RowsList[r].r0, RowsList[r].r1, ColsList[c].r0, ColsList[c].r1, IsFrml, IsFrmlR1C1);
        }
        //==============================================================================

        /// <summary>
        /// Очистка области данных
        /// </summary>
        public void ClearOldArea(Microsoft.Office.Interop.Excel.Worksheet ExclWrkSht, MShArea OldArea)
        {
            Microsoft.Office.Interop.Excel.Range TRng;
            // When an old area is given, as many whole rows as it occupied (its XCount) are
            // deleted, starting at this block's X, removing its previous output.
            if (OldArea != null)
            {
                // OldArea.ExecData is read without a check, so an old area passed here must carry
                // its executed data and range.
                MShRange OAR = OldArea.ExecData.Rng;
                if (OAR.XCount > 0)
                {
                    TRng = ExclWrkSht.Range[ExclWrkSht.Cells[X, 1], ExclWrkSht.Cells[X + OAR.XCount - 1, 1]];
                    TRng.EntireRow.Delete(Type.Missing);
                }
            }
            // Then XCount whole rows are inserted over this block's full range, pushing the
            // content below down to leave blank rows for the new output. FullRange must return a
            // range here, so XCount and YCount must be positive.
            TRng = FullRange(ExclWrkSht);
            TRng.EntireRow.Insert(Type.Missing, Type.Missing);
        }
        //==============================================================================

        //==============================================================================
        public void Copy(MShRange Dest)
        {
            // Overwrites all twelve layout values of Dest with this instance's values; Dest must
            // not be null.
            Dest.X = X;
            Dest.Y = Y;
            Dest.XData = XData;
            Dest.YData = YData;
            Dest.HeaderXCount = HeaderXCount;
            Dest.HeaderYCount = HeaderYCount;
            Dest.ExtHeaderXCount = ExtHeaderXCount;
            Dest.ExtHeaderYCount = ExtHeaderYCount;
            Dest.XDataCount = XDataCount;
            Dest.YDataCount = YDataCount;
            Dest.XCount = XCount;
            Dest.YCount = YCount;
        }
        //==============================================================================
        //==============================================================================
        public MShRange Clone()
        {
            // The parameterless constructor leaves every value at 0, and Copy then fills them, so
            // the clone shares no state with this instance.
            MShRange Dest = new MShRange();
            Copy(Dest);
            return Dest;
        }
        //==============================================================================
    }
}
