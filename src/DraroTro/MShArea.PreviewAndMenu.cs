/*
 * Drawing, data clearing and context-menu handling for one area on an Excel sheet. AreaPreview
 * limits each axis dictionary selection against FModel, rebuilds ExecData and its MShRange layout,
 * then has the template and formulas written. DoubleClick, the menu handlers and the drawing
 * helpers then turn sheet cell positions into header and element indices by subtracting the
 * origins held in ExecData.Rng. IsEnableMenuItem stores DicInd as a side effect, and the add and
 * edit dictionary-value handlers read that stored value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Msh = ElveBex.DraroTro.MShConstants;
using Excel = Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using System.Drawing;
using ElveBex.MSHData;
using Microsoft.Office.Core;

namespace ElveBex.DraroTro
{

    public partial class MShArea
    {
        //Рисование

        private void AreaRedraw_NodeChildrenHide(Excel.Worksheet ExlSht, bool IsX, int iHead, (int, int, bool) SpanNode, List<(int, int, bool)> SpanHidden )
        {
            // Rng holds the sheet origins: X and Y for the header block, XData and YData for the
            // first data row and column.
            MShRange Rng = ExecData.Rng;
            // A negative start or a start past the end means no node cell, so neither the marker
            // nor any hidden span is applied.
            if( SpanNode.Item1 >=0 && SpanNode.Item1 <= SpanNode.Item2)
            {
                // On the X axis the marker goes into header column Y+iHead at row XData+Item1, and
                // the range uses Item1 for both corners. On the Y axis it covers columns
                // YData+Item1 through YData+Item2 in header row X+iHead.
                Excel.Range rn = IsX ? (Excel.Range)ExlSht.Range[ExlSht.Cells[Rng.XData + SpanNode.Item1, Rng.Y + iHead], ExlSht.Cells[Rng.XData + SpanNode.Item1, Rng.Y + iHead]]
                    : (Excel.Range)ExlSht.Range[ExlSht.Cells[Rng.X + iHead, Rng.YData + SpanNode.Item1], ExlSht.Cells[Rng.X + iHead, Rng.YData + SpanNode.Item2]];
                // The quoted marker plus @ is a text format, so the collapsed or expanded sign is
                // shown before the cell text while the cell value stays the same. Item3 true
                // selects the collapsed sign.
                if (SpanNode.Item3) rn.NumberFormat = "\"" +  Msh.collapsed + "\"@";
                else rn.NumberFormat = "\"" + Msh.expanded + "\"@";

                // Each child span with valid bounds hides whole rows (X axis) or whole columns (Y
                // axis) when Item3 is true and shows them otherwise.
                foreach ((int, int, bool) sp in SpanHidden)
                    if (sp.Item1 >= 0 && sp.Item1 <= sp.Item2)
                    {
                        Excel.Range rgh;

                        // Column 1 and row 1 only address the line. EntireRow or EntireColumn then
                        // widens the range to the full sheet line.
                        if (IsX) rgh = (Excel.Range)ExlSht.Range[ExlSht.Cells[Rng.XData + sp.Item1, 1], ExlSht.Cells[Rng.XData + sp.Item2, 1]].EntireRow;
                        else rgh = (Excel.Range)ExlSht.Range[ExlSht.Cells[1, Rng.YData + sp.Item1], ExlSht.Cells[1, Rng.YData + sp.Item2]].EntireColumn;
                        rgh.Hidden = sp.Item3;
                    }
            }
        }

        /// <summary>
        /// The label text is AreaLabelText, or ObjName when that is null. If both are null, the
        /// label area is left untouched.
        /// </summary>
        private void AreaRedraw_LabelArea(Excel.Worksheet ExlSht)
        {
            //объекта - метка области
            string ObjLabel = ArParameters.AreaLabelText != null ? ArParameters.AreaLabelText : ObjName;
            if (ObjLabel != null)
            {
                Excel.Range rng_lab =  ExecData.Rng.ArLabelFullRange(ExlSht);
                // Each cleanup step sits in its own try, so a failure in one step does not skip
                // the others.
                try
                {
                    rng_lab.UnMerge();
                }
                catch { }

                try
                {
                    rng_lab.ClearFormats();
                }
                catch { }

                try
                {
                    rng_lab.Validation.Delete();
                }
                catch { }

                // The whole label range is cleared first. The text is then written only into
                // ArLabelCellRange.
                rng_lab.Cells.FormulaHidden = false;
                rng_lab.Value = Type.Missing;
                ExecData.Rng.ArLabelCellRange(ExlSht).Value = ObjLabel as object;

                // Font settings are copied only when a font is configured. Colors are copied only
                // when not Color.Empty, converted by ToOle into the integer form Excel expects.
                if (ArParameters.AreaLabelFont != null)
                {
                    rng_lab.Font.Bold = ArParameters.AreaLabelFont.Bold;
                    rng_lab.Font.Italic = ArParameters.AreaLabelFont.Italic;
                    rng_lab.Font.Name = ArParameters.AreaLabelFont.Name;
                    rng_lab.Font.Size = ArParameters.AreaLabelFont.Size;
                    rng_lab.Font.Strikethrough = ArParameters.AreaLabelFont.Strikeout;
                    rng_lab.Font.Underline = ArParameters.AreaLabelFont.Underline;
                }
                if (ArParameters.AreaLabelFontColor != Color.Empty) rng_lab.Font.Color = ColorTranslator.ToOle(ArParameters.AreaLabelFontColor);
                if (ArParameters.AreaLabelBackColor != Color.Empty) rng_lab.Interior.Color = ColorTranslator.ToOle(ArParameters.AreaLabelBackColor);
            }
        }

        /// <summary>
        /// Sets to null every Data cell whose X and Y header values all pass the filters built from
        /// DSelList. Data is addressed from 1, so element (ii, jj) maps to Data[ii+1, jj+1].
        /// </summary>
        public void AreaDataClear(MShFullModel FModel, object [,] Data, List<MShSelection> DSelList, string GroupForDV)
        {
            MShDataTable DTable = ExecData.ArData;
            // Slots 0 to 4 filter the five X-axis dictionaries and slots 5 to 9 the five Y-axis
            // ones, matching the checks below. A null slot places no restriction, so with DSelList
            // null every cell is cleared.
            Dictionary<string, bool>[] DicFilters = new Dictionary<string, bool>[10];
            int iDicInd;
            if( DSelList != null)
            {
                // This step needs at least two entries in DSelList. The first rule value of the
                // second selection is replaced by GroupForDV, then limit is applied again.
                if (GroupForDV != null && DSelList[1] != null)
                {
                    DSelList[1].Rules[0].Values[0] = GroupForDV;
                    DSelList[1].limit(FModel);
                }
                foreach (var sel in DSelList)
                {
                    // A dictionary code that GetDicId12 cannot map gives a negative index and is
                    // ignored. If two selections map to the same slot, the later one replaces the
                    // earlier.
                    iDicInd = GetDicId12(sel.DicCode, null, null);
                    if ( iDicInd < 0) continue;
                    DicFilters[iDicInd] = new Dictionary<string, bool>();
                    // Only key membership matters: each Status entry's Item2 becomes a key, and
                    // the stored bool is never read.
                    int iste = sel.Status.Count();
                    for (int ist = 0; ist < iste; ist ++)
                        DicFilters[iDicInd][sel.Status[ist].Item2] = true;
                }
            }
            bool b;
            int ii, jj;
            // Example: if only slot 5 holds {"A"}, a cell is cleared only when its Y header's
            // first dictionary status key is "A".
            for (ii = 0; ii < DTable.NElemX; ii++)
                for (jj = 0; jj < DTable.NElemY; jj ++)
                    if ((DicFilters[0] == null || DicFilters[0].TryGetValue(AxisX.Dics[0].Selection.Status[DTable.Data_XHead[ii].Item1].Item2, out b))
                    && (DicFilters[1] == null || DicFilters[1].TryGetValue(AxisX.Dics[1].Selection.Status[DTable.Data_XHead[ii].Item2].Item2, out b))
                    && (DicFilters[2] == null || DicFilters[2].TryGetValue(AxisX.Dics[2].Selection.Status[DTable.Data_XHead[ii].Item3].Item2, out b))
                    && (DicFilters[3] == null || DicFilters[3].TryGetValue(AxisX.Dics[3].Selection.Status[DTable.Data_XHead[ii].Item4].Item2, out b))
                    && (DicFilters[4] == null || DicFilters[4].TryGetValue(AxisX.Dics[4].Selection.Status[DTable.Data_XHead[ii].Item5].Item2, out b))
                    && (DicFilters[5] == null || DicFilters[5].TryGetValue(AxisY.Dics[0].Selection.Status[DTable.Data_YHead[jj].Item1].Item2, out b))
                    && (DicFilters[6] == null || DicFilters[6].TryGetValue(AxisY.Dics[1].Selection.Status[DTable.Data_YHead[jj].Item2].Item2, out b))
                    && (DicFilters[7] == null || DicFilters[7].TryGetValue(AxisY.Dics[2].Selection.Status[DTable.Data_YHead[jj].Item3].Item2, out b))
                    && (DicFilters[8] == null || DicFilters[8].TryGetValue(AxisY.Dics[3].Selection.Status[DTable.Data_YHead[jj].Item4].Item2, out b))
                    && (DicFilters[9] == null || DicFilters[9].TryGetValue(AxisY.Dics[4].Selection.Status[DTable.Data_YHead[jj].Item5].Item2, out b))
                    ) Data[ii + 1, jj + 1] = null;
        }


        /// <summary>
        /// Mode 2 or less redraws the template, and Mode 1 or 3 writes formulas. So Mode 1 does
        /// both, Mode 2 only the template, and Mode 3 only formulas on the existing ExecData.
        /// Returns the first nonzero code; formulas are skipped if the template step failed.
        /// </summary>
        public int AreaPreview(Excel.Worksheet CurExclSht, MSHProgressBar  ProgsBar , ref int XPrev, int Mode, (string, string) ShtDic, (string, string) WrkBkDic, out string ErrMessage, bool IsCellFillOn = true)
        {
            int retcode = 0;
            ErrMessage = null;
            if (Mode <= 2)
            {
                this.ShtDic = ShtDic;
                this.WrkBkDic = WrkBkDic;
                // Selections are limited against FModel before ExecData is rebuilt from this area.
                for (int ii = 0; ii < AxisX.Dics.Count(); ii++)
                    AxisX.Dics[ii].Selection.limit(FModel);
                for (int jj = 0; jj < AxisY.Dics.Count(); jj++)
                    AxisY.Dics[jj].Selection.limit(FModel);

                ExecData = new MShAreaExecData(this, XPrev, false);
                // XPrev moves to the row after this area (X + XCount) for the caller's next use.
                XPrev = ExecData.Rng.X + ExecData.Rng.XCount;

                // The progress bar is optional; a null ProgsBar only skips the status text.
                if (ProgsBar != null) ProgsBar.SetAction(11, " '" + ObjName + "': разметка шаблона области");
                retcode = AreaRedraw_WorkPlace(CurExclSht, ProgsBar, false, null, out ErrMessage);
            }
            if (retcode == 0 && (Mode == 1 || Mode == 3)) // Если предосмотр только шаблона - не записываем
            {
                if (ProgsBar != null) ProgsBar.SetAction(11, " '" + ObjName + "': генерация формул");
                retcode = AreaRedraw_Frmls(CurExclSht, ProgsBar, IsCellFillOn, out ErrMessage); // Запись в пустые ячейки 
            }
            return retcode;
        }

        public bool DoubleClick(Excel.Worksheet ExlSht, Excel.Range Cell )
        {
            bool retval = false;
            MShRange Rng = ExecData.Rng;
            // Zone 1 is the X-axis header. The column offset from Y gives the header index, and
            // the row offset from XData gives the element index.
            if(Rng.IsInRange(ExlSht, Cell, 1))
            {
                // HIndToDInd maps the header index to a dictionary index. A null IsNodeDic entry
                // means that dictionary has no nodes, and a value of 0 or more marks a node
                // element.
                if (ExecData.AxisExecX.IsNodeDic[ExecData.AxisExecX.HIndToDInd[Cell.Column - Rng.Y]] != null)
                {
                    if (ExecData.AxisExecX.IsNodeDic[ExecData.AxisExecX.HIndToDInd[Cell.Column - Rng.Y]][Cell.Row - Rng.XData] >= 0)
                    {
                        (int, int, bool) SpanNode = ExecData.AxisExecX.NodeStatusChange(Cell.Column - Rng.Y, Cell.Row - Rng.XData, ExecData.ArData.Data_XHead, out List<(int, int, bool)> SpanHidden);
                        AreaRedraw_NodeChildrenHide(ExlSht, true, Cell.Column - Rng.Y, SpanNode, SpanHidden);
                        retval = true;
                    }
                }
            }
            // Zone 2, the Y-axis header, is checked separately with rows and columns swapped. The
            // method returns true if either zone toggled a node.
            if (Rng.IsInRange(ExlSht, Cell, 2))
            {
                int HInd = Cell.Row - Rng.X;
                int NInd = Cell.Column - Rng.YData;
                if (ExecData.AxisExecY.IsNodeDic[ExecData.AxisExecY.HIndToDInd[HInd]] != null)
                {
                    if (ExecData.AxisExecY.IsNodeDic[ExecData.AxisExecY.HIndToDInd[HInd]][NInd] >= 0)
                    {
                        (int, int, bool) SpanNode = ExecData.AxisExecY.NodeStatusChange(HInd, NInd, ExecData.ArData.Data_YHead, out List<(int, int, bool)> SpanHidden);
                        AreaRedraw_NodeChildrenHide(ExlSht, false, HInd, SpanNode, SpanHidden);
                        retval = true;
                    }
                }
            }
            return retval;
        }


        private void MenuOnRenameDV(CommandBarButton Ctrl, ref bool CancelDefault)
        {
        }
        private void MenuOnAddDV(CommandBarButton Ctrl, ref bool CancelDefault)
        {
            // DicInd is the value stored by the last IsEnableMenuItem call, and AreaRangeInd picks
            // the X or Y axis.
            DicSelFrm dicSel = AreaRangeInd == 1 ? AxisX.Dics[DicInd] : AxisY.Dics[DicInd];
            DicAddValue temp = new DicAddValue(FModel, dicSel, true);

            _ = temp.ShowDialog();

            // After a change the whole workbook is refreshed and saved. The edit handler below
            // refreshes only the sheet.
            if (temp.IsUpdate)
            {
                // Пересчитать !
                Globals.Ribbons.MShRibbon.RibbonRefreshSubMenuWrkBk_Click(null, null);
                Globals.ThisAddIn.ActiveWrkBook.SaveWorkBook();
            }

        }
            
        private void MenuOnEditDeleteDV(CommandBarButton Ctrl, ref bool CancelDefault)
        {
            DicSelFrm dicSel = AreaRangeInd == 1 ? AxisX.Dics[DicInd] : AxisY.Dics[DicInd];
            DicAddValue temp = new DicAddValue(FModel, dicSel, false);
            _ = temp.ShowDialog();

            if (temp.IsUpdate)
            {
                Globals.Ribbons.MShRibbon.RibbonRefreshSubMenuSht_Click(null, null);
                Globals.ThisAddIn.ActiveWrkBook.SaveWorkBook();
            }

        }


        private bool IsEnableMenuItem(Excel.Worksheet Sht, Excel.Range Target, string MenuItem)
        {
            MShRange Rng = ExecData.Rng;
            bool retval = false;
            switch (MenuItem)
            {
                // Only these two items can be enabled; any other name gives false. Both store
                // DicInd for the menu handlers.
                case ("MItemDeleteDV"):
                case ("MItemAddDV"):
                    {
                        DicInd = ExecData.GetDicInd(Sht, Target, AreaRangeInd, out MShDictionary dic);
                        // The item is enabled only when the target maps to a dictionary whose
                        // DicAddValues exists and allows adding values. An AreaRangeInd other than
                        // 1 or 2 gives false.
                        if (DicInd >= 0 && AreaRangeInd == 1) retval = AxisX.Dics[DicInd].DicAddValues != null && AxisX.Dics[DicInd].DicAddValues.IsAddDV;
                        else if (DicInd >= 0 && AreaRangeInd == 2) retval = AxisY.Dics[DicInd].DicAddValues != null && AxisY.Dics[DicInd].DicAddValues.IsAddDV;
                        break;
                    }
            }
            return retval;
        }

        private void MenuOnQDR(CommandBarButton Ctrl, ref bool CancelDefault)
        {
            if (Globals.ThisAddIn.TargetCell != null)
            {
                // Only the top-left cell of the target is used, and its position is taken relative
                // to the data origin.
                Excel.Range r = Globals.ThisAddIn.TargetCell[1, 1] as Excel.Range;
                int xTecInd = r.Row - ExecData.Rng.XData;
                int yTecInd = r.Column - ExecData.Rng.YData;
                // Positions above or left of the data block give negative indices and are ignored.
                if (xTecInd >= 0 && yTecInd >= 0 && FModel != null)
                {
                    (string Repl, string Wrkbk) ShtWbDic = ShtDic;
                    (string Repl, string Wrkbk) WbDic = WrkBkDic;
                    // The false flag separates this text from the one MenuOnFunDNA copies with
                    // true. The result goes to the clipboard.
                    string Qdr = GetQDR(xTecInd, yTecInd, ShtWbDic, WbDic, false);

                    Clipboard.SetText(Qdr);
                }
            }
        }

        private void MenuOnFunDNA(CommandBarButton Ctrl, ref bool CancelDefault)
        {
            if (Globals.ThisAddIn.TargetCell != null)
            {
                Excel.Range r = Globals.ThisAddIn.TargetCell[1, 1] as Excel.Range;
                int xTecInd = r.Row - ExecData.Rng.XData;
                int yTecInd = r.Column - ExecData.Rng.YData;
                if (xTecInd >= 0 && yTecInd >= 0 && FModel != null)
                {
                    (string Repl, string Wrkbk) ShtWbDic = ShtDic;
                    (string Repl, string Wrkbk) WbDic = WrkBkDic;
                    string Qdr = GetQDR(xTecInd, yTecInd, ShtWbDic, WbDic, true);
                    Clipboard.SetText(Qdr);
                }
            }
        }
    }
}
