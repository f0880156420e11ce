/*
 * Rewrites the formula cells of an area's data block on an Excel sheet, and later removes them
 * again. AreaRedraw_Frmls reads the data range, and any external header range, as formula arrays.
 * It lets each formula matrix registered for the selected measures fill those arrays, then writes
 * them back in one call. When Excel rejects that write, it falls back to per-matrix writes and
 * then per-cell writes. ExecData.ArData.IsMshFormula is emptied before the fill and deduplicated
 * and sorted after it. Area_FrmlsToNull and Area_FrmlsToValue walk that sorted list to clear the
 * listed cells or turn them into constant values.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.DraroTro
{
    public partial class MShArea : MShObject
    {
        /// <summary>
        /// Returns 0 and does nothing when ExecData, its range or either data count is missing or
        /// zero. Otherwise it returns 9016 when a range's formulas cannot be read, 7044 when
        /// ProgsBar reports cancelling, 5039 when the bulk data write fails and IsCellFillOn is
        /// false, and 7081 when neither axis has a measure selection. On success iRet and
        /// ErrMessage keep the values from the last FormulaInit call, so a failing last matrix
        /// makes the whole call return its code.
        /// </summary>
        public int AreaRedraw_Frmls(Worksheet ExlSht, MSHProgressBar ProgsBar, bool IsCellFillOn, out string ErrMessage)
        {
            int iRet = 0;
            ErrMessage = null;

            // Init keeps one (code, message) pair per matrix in visiting order. The fallback
            // passes walk the same measures and matrices in the same order and use the index k
            // into this list to skip matrices whose FormulaInit failed.
            List<(int, string)> Init = new List<(int, string)>();
            int k;
            // ErrValue and ErrFrml collect per-cell (row, column, formula) entries from
            // FillFormulas when a bulk write fails, for the data block and the header block
            // respectively.
            List<(int, int, object)> ErrValue = new List<(int, int, object)>();
            List<(int, int, object)> ErrFrml = new List<(int, int, object)>();
            if (ExecData != null && ExecData.Rng != null && ExecData.Rng.XDataCount > 0 && ExecData.Rng.YDataCount > 0)
            {
                RefAreas.Clear();
                MShRange Rng = ExecData.Rng;
                var DtRng = Rng.DataRange(ExlSht);
                // kX and kY are the sheet row and column where the header formula array starts.
                // With a measure on axis X this is the first row after the Y headers, at the first
                // data column; otherwise it is the first data row, at the column after the X
                // headers. Header error entries are placed relative to this corner.
                var kX = AxisX.MeasInd >= 0 ? Rng.X + Rng.HeaderYCount : Rng.XData;
                var kY = AxisX.MeasInd >= 0 ? Rng.YData : Rng.Y + Rng.HeaderXCount;

                Range ExclHeadRng;
                int n;
                // With the measure on axis X and external headers present, the block is n rows
                // across the full width from the first data column. Otherwise, if axis Y has
                // external headers, it is n columns down the data rows; this branch is also taken
                // when axis X carries the measure but has none. Example: X=1, HeaderYCount=2 and
                // n=3 give rows 3 to 5.
                if (AxisX.MeasInd >= 0 && (n = AxisX.ExtHeaders.Count()) > 0)
                    ExclHeadRng = ExlSht.Range[ExlSht.Cells[Rng.X + Rng.HeaderYCount, Rng.YData],
                        ExlSht.Cells[Rng.X + Rng.HeaderYCount + n - 1, Rng.Y + Rng.YCount - 1]];
                else if ((n = AxisY.ExtHeaders.Count()) > 0)
                    ExclHeadRng = ExlSht.Range[ExlSht.Cells[Rng.XData, Rng.Y + Rng.HeaderXCount],
                        ExlSht.Cells[Rng.X + Rng.XCount - 1, Rng.Y + Rng.HeaderXCount + n - 1]];
                else
                    ExclHeadRng = null;

                if (DtRng != null)
                {
                    object[,] DtFrml, HeadFrml;
                    // Excel returns Formula for a multi-cell range as a 1-based object[,] but for
                    // a single cell as a scalar. So a one-cell range is wrapped in a 1x1 array at
                    // [0,0].
                    if ((DtRng.EntireRow.Count > 1) || (DtRng.EntireColumn.Count > 1))
                        try
                        {
                            DtFrml = (object[,])DtRng.Formula;
                        }
                        catch (Exception ex)
                        {
                            ErrMessage = "Ошибка считывания данных листа Excel:" + ex.Message;
                            return 9016;
                        }
                    else
                    {
                        DtFrml = new object[1, 1];
                        try
                        {
                            DtFrml[0, 0] = DtRng.Formula;
                        }
                        catch (Exception ex)
                        {
                            ErrMessage = "Ошибка считывания данных листа Excel:" + ex.Message;
                            return 9016;
                        }
                    }

                    // The header block gets the same one-cell wrapping. When there is no header
                    // block, HeadFrml becomes null through the null-conditional read.
                    if (ExclHeadRng != null && ExclHeadRng.EntireRow.Count == 1 &&
                        ExclHeadRng.EntireColumn.Count == 1)
                    {
                        HeadFrml = new object[1, 1];
                        try
                        {
                            HeadFrml[0, 0] = ExclHeadRng.Formula;
                        }
                        catch (Exception ex)
                        {
                            ErrMessage = "Ошибка считывания данных листа Excel:" + ex.Message;
                            return 9016;
                        }
                    }
                    else
                        try
                        {
                            HeadFrml = (object[,])ExclHeadRng?.Formula;
                        }
                        catch (Exception ex)
                        {
                            ErrMessage = "Ошибка считывания данных листа Excel:" + ex.Message;
                            return 9016;
                        }

                    // Cleared before filling so that the list holds only positions added during
                    // this redraw.
                    ExecData.ArData.IsMshFormula.Clear();
                    // The measure dictionary's selection comes from axis X if it carries the
                    // measure, otherwise from axis Y. With neither, nothing is filled and 7081 is
                    // returned.
                    var ms = AxisX.MeasInd >= 0 ? AxisX.Dics[AxisX.MeasInd].Selection :
                        AxisY.MeasInd >= 0 ? AxisY.Dics[AxisY.MeasInd].Selection : null;
                    if (ms != null)
                    {
                        if (ProgsBar != null && ProgsBar.IsCanceling())
                        {
                            ErrMessage = "Задание прервано";
                            return 7044;
                        }

                        var dt = FModel.Model.Measures;
                        // For each selected measure, the attribute at index 6, read as a string,
                        // is the key into MeasFrmlsDtFrmts. Measures without an entry are skipped.
                        // For those with one, the entry's Item1 supplies the formula matrices to
                        // apply.
                        foreach (var (item1, _) in ms.Status)
                        {
                            if (MeasFrmlsDtFrmts.TryGetValue((string)dt.Values[item1].AttrVals[6],
                                    out var fmls))
                                foreach (var matr in fmls.Item1)
                                {
                                    // Only a matrix whose FormulaInit returns 0 fills the arrays.
                                    // A failing one adds an MShError with its code and message,
                                    // and the loop continues with the next matrix.
                                    Init.Add((iRet = matr.FormulaInit(this, out ErrMessage), ErrMessage));
                                    if (ProgsBar != null && ProgsBar.IsCanceling())
                                    {
                                        ErrMessage = "Задание прервано";
                                        return 7044;
                                    }

                                    if (iRet == 0)
                                        matr.FillFormulas(DtFrml, HeadFrml, matr, null, null);
                                    else
                                    {
                                        MShMessage.ErrorAdd(new MShError { 
                                            ErrCode = iRet,
                                            ErrMessage = ErrMessage
                                        });
                                    }
                                    if (ProgsBar != null && ProgsBar.IsCanceling())
                                    {
                                        ErrMessage = "Задание прервано";
                                        return 7044;
                                    }
                                }
                        }

                        // Duplicates are removed and positions are sorted row-major by the key
                        // row*1000000+column. For example, (2,1) gives 2000001 and sorts after
                        // (1,3), which gives 1000003. The clearing methods below rely on this
                        // order.
                        ExecData.ArData.IsMshFormula = ExecData.ArData.IsMshFormula.Distinct().OrderBy(f =>
                            Convert.ToUInt64(f.Item1) * 1000000UL + Convert.ToUInt64(f.Item2)).ToList();
                        try
                        {
                            // A single bulk write of the whole data array. If Excel rejects it,
                            // the catch block retries one matrix at a time.
                            DtRng.Formula = DtFrml;
                        }
                        catch
                        {
                            k = 0;
                            if (IsCellFillOn)
                            {
                                // Re-reads what the sheet now holds, then lets each initialised
                                // matrix fill and write the whole range on its own. That way a
                                // matrix whose formulas Excel rejects does not stop the others
                                // from being written.
                                DtFrml = (object[,])DtRng.Formula;
                                foreach (var (item1, _) in ms.Status)
                                {
                                    if (MeasFrmlsDtFrmts.TryGetValue((string)dt.Values[item1].AttrVals[6],
                                            out var fmls))
                                        foreach (var matr in fmls.Item1)
                                        {
                                            if (Init[k].Item1 == 0)
                                            {
                                                try
                                                {
                                                    matr.FillFormulas(DtFrml, null, matr, null, null);
                                                    DtRng.Formula = DtFrml;
                                                    if (ProgsBar != null && ProgsBar.IsCanceling())
                                                    {
                                                        ErrMessage = "Задание прервано";
                                                        return 7044;
                                                    }
                                                }
                                                catch
                                                {
                                                    // When a matrix's own bulk write fails, FillFormulas
                                                    // is called again with ErrValue. Each returned entry
                                                    // is 1-based within the data block and is written to
                                                    // its own cell; e.g. entry (2,3) with XData=10 and
                                                    // YData=5 lands on row 11, column 7.
                                                    ErrValue.Clear();
                                                    matr.FillFormulas(DtFrml, null, matr, ErrValue, null);
                                                    foreach (var er in ErrValue)
                                                    {
                                                        var curCell = ExlSht.Cells[Rng.XData + er.Item1 - 1,
                                                            Rng.YData + er.Item2 - 1];
                                                        try
                                                        {
                                                            curCell.Formula = er.Item3;
                                                        }
                                                        catch
                                                        {
                                                            // A formula Excel refuses is stored as text by
                                                            // prefixing an apostrophe, so it stays visible in
                                                            // the cell.
                                                            curCell.Formula = "'" + er.Item3?.ToString();
                                                        }

                                                        if (ProgsBar != null && ProgsBar.IsCanceling())
                                                        {
                                                            ErrMessage = "Задание прервано";
                                                            return 7044;
                                                        }
                                                    }
                                                }
                                            }

                                            // k advances for every matrix, initialised or not, so
                                            // that it stays aligned with the entries in Init.
                                            k++;
                                        }
                                }
                            }
                            else
                            {
                                // Without cell-by-cell filling, the data block keeps whatever the
                                // failed write left, and the caller receives 5039 with a hint to
                                // turn that option on.
                                iRet = 5039;
                                ErrMessage =
                                    "В области есть ошибки в формулах, для их поиска включите вставку по ячейкам.";
                            }
                        }

                        // The header block is written after the data step has finished. Its
                        // fallback mirrors the data one but does not depend on IsCellFillOn, and
                        // it places error entries from the corner kX, kY.
                        if (ExclHeadRng != null)
                            try
                            {
                                ExclHeadRng.Formula = HeadFrml;
                            }
                            catch
                            {
                                k = 0;
                                HeadFrml = (object[,])ExclHeadRng.Formula;
                                foreach (var (item1, _) in ms.Status)
                                {
                                    if (MeasFrmlsDtFrmts.TryGetValue((string)dt.Values[item1].AttrVals[6],
                                            out var fmls))
                                        foreach (var matr in fmls.Item1)
                                        {
                                            if (Init[k].Item1 == 0)
                                            {
                                                try
                                                {
                                                    matr.FillFormulas(null, HeadFrml, matr, null, null);
                                                    ExclHeadRng.Formula = HeadFrml;
                                                    if (ProgsBar != null && ProgsBar.IsCanceling())
                                                    {
                                                        ErrMessage = "Задание прервано";
                                                        return 7044;
                                                    }
                                                }
                                                catch
                                                {
                                                    matr.FillFormulas(null, HeadFrml, matr, null, ErrFrml);
                                                    foreach (var er in ErrFrml)
                                                    {
                                                        var curCell =
                                                            ExlSht.Cells[kX + er.Item1 - 1, kY + er.Item2 - 1];
                                                        try
                                                        {
                                                            curCell.Formula = er.Item3;
                                                        }
                                                        catch
                                                        {
                                                            curCell.Formula = "'" + er.Item3?.ToString();
                                                        }
                                                    }
                                                }
                                            }

                                            // k counts every matrix here as well, keeping it
                                            // aligned with Init; cancellation is checked after
                                            // each matrix.
                                            k++;
                                            if (ProgsBar != null &&
                                                ProgsBar.IsCanceling())
                                            {
                                                ErrMessage = "Задание прервано";
                                                return 7044;
                                            }
                                        }
                                }
                            }
                    }
                    else
                    {
                        iRet = 7081;
                        ErrMessage = "Для области не определены справочники";
                    }
                }
            }

            return iRet;
        }

        #region Удаление и превращение в несвязанные значения формул в массиве данных

        /// <summary>
        /// Sets each cell listed in IsMshFormula to null in the formula array and writes the array
        /// back, which empties those cells. Other cells are rewritten with the formulas they
        /// already had. Returns 9016 with a message if reading fails and 0 otherwise, including
        /// when ExecData or the data range is absent. A single-cell data range is left unchanged.
        /// </summary>
        public int Area_FrmlsToNull(Worksheet ExlSht, out string ErrMessage)
        {
            int iRet = 0;
            ErrMessage = null;
            if (ExecData != null && ExecData.Rng != null && ExecData.Rng.XDataCount > 0 &&
                ExecData.Rng.YDataCount > 0 && ExecData.ArData != null)
            {
                MShRange Rng = ExecData.Rng;
                var DtRng = Rng.DataRange(ExlSht);
                var ff=ExecData.ArData.IsMshFormula;
                if (DtRng != null)
                {
                    object[,] tmp = null;
                    int rc, cc;
                    int k = 0;
                    // k is a cursor into the sorted position list, and l is the list's length.
                    int l = ff.Count();
                    rc = DtRng.EntireRow.Count;
                    cc = DtRng.EntireColumn.Count;
                    if ((rc > 1) || (cc > 1))
                        try
                        {
                            tmp = (object[,])DtRng.Formula;

                            // Cells are visited row by row, and the cursor moves only when the
                            // current cell equals the next listed position. So the list must be
                            // sorted row-major without duplicates, as AreaRedraw_Frmls leaves it.
                            // Example: the list (1,2),(2,1) on a 2x2 block clears [1,2] and then
                            // [2,1]. A listed position outside the block is never matched, so it
                            // and every entry after it are ignored.
                            for (int r = 1; r <= rc; r++)
                                for (int c = 1; c <= cc; c++)
                                    if (k < l)
                                    {
                                        if ((ff[k].Item1 == r) && (ff[k].Item2 == c))
                                        {
                                            tmp[r, c] = null;
                                            k++;
                                        }
                                    }

                            try
                            {
                                DtRng.Formula = tmp;
                            }
                            catch
                            {
                                // If the bulk write fails, each cell is written on its own. A cell
                                // Excel rejects is skipped without an error, so the remaining
                                // cells are still written.
                                for (int r = 1; r <= rc; r++)
                                for (int c = 1; c <= cc; c++)
                                    try
                                    {
                                        ExlSht.Cells[Rng.XData + r - 1, Rng.YData + c - 1].Formula =
                                            tmp[r, c];
                                    }
                                    catch
                                    {
                                    }
                            }
                        }
                        catch (Exception ex)
                        {
                            iRet = 9016;
                            ErrMessage = "Ошибка считывания данных листа Excel:" + ex.Message;
                        }
                }
            }

            return iRet;
        }

        /// <summary>
        /// Works like Area_FrmlsToNull, but each listed cell receives its current value from Value2
        /// in place of its formula, turning the result into a constant. A string value is replaced
        /// by null, which empties that cell. Example: a listed cell showing 42 keeps 42 as a
        /// constant, while one showing text becomes empty.
        /// </summary>
        public int Area_FrmlsToValue(Worksheet ExlSht, out string ErrMessage)
        {
            int iRet = 0;
            ErrMessage = null;
            if (ExecData != null && ExecData.Rng != null && ExecData.Rng.XDataCount > 0 &&
                ExecData.Rng.YDataCount > 0 && ExecData.ArData != null)
            {
                MShRange Rng = ExecData.Rng;
                var DtRng = Rng.DataRange(ExlSht);
                var ff = ExecData.ArData.IsMshFormula;
                if (DtRng != null)
                {
                    object[,] tmp = null;
                    object[,] vals;
                    int rc, cc;
                    int k = 0;
                    int l = ff.Count();
                    var TypeStr = typeof(string);
                    rc = DtRng.EntireRow.Count;
                    cc = DtRng.EntireColumn.Count;
                    if ((rc > 1) || (cc > 1))
                        try
                        {
                            tmp = (object[,])DtRng.Formula;
                            // Formula and Value2 come from the same range, so both arrays share
                            // its 1-based shape and the same indices address the same cell.
                            vals = (object[,])DtRng.Value2;

                            for (int r = 1; r <= rc; r++)
                                for (int c = 1; c <= cc; c++)
                                    if (k < l)
                                    {
                                        if ((ff[k].Item1 == r) && (ff[k].Item2 == c))
                                        {
                                            // A null value is passed through unchanged, so an
                                            // empty listed cell stays empty.
                                            tmp[r, c] = (vals[r, c] != null) && vals[r, c].GetType().Equals(TypeStr) ? null : vals[r, c];
                                            k++;
                                        }
                                    }
                            try
                            {
                                DtRng.Formula = tmp;
                            }
                            catch
                            {
                                for (int r = 1; r <= rc; r++)
                                for (int c = 1; c <= cc; c++)
                                    try
                                    {
                                        // This fallback matches the one in Area_FrmlsToNull: cells
                                        // are written one at a time, and any cell Excel rejects is
                                        // skipped.
                                        ExlSht.Cells[Rng.XData + r - 1, Rng.YData + c - 1].Formula =
                                            tmp[r, c];
                                    }
                                    catch
                                    {
                                    }
                            }
                        }
                        catch (Exception ex)
                        {
                            iRet = 9016;
                            ErrMessage = "Ошибка считывания данных листа Excel:" + ex.Message;
                        }
                }
            }

            return iRet;
        }

        #endregion
    }
}
