/*
 * Searches every formula held in a fully loaded model for a piece of text and lists each hit in a
 * seven-column ListView. FrmlSchLstSet rebuilds the columns, opens the database, loads all sheets,
 * and then walks worksheet entries, their areas and the measures bound to each area, testing each
 * formula. For each hit it adds one row and one matching (area code, measure key, formula index)
 * tuple to SchResult, in the same order. A caller can therefore use a selected row's index to look
 * up its tuple in SchResult.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using ElveBex.DraroTro;
using ElveBex.ZENVIVOData;
namespace ElveBex.ZENVIVORepModel
{
    /// <summary>
    /// ListView whose rows stay index-aligned with SchResult; both are cleared and appended
    /// together only inside FrmlSchLstSet.
    /// </summary>
    public class FrmlSchLst : ListView
    {
        /// <summary>
        /// Перечень мер с результатами поиска
        /// </summary>
        public List<(string, string, int)> SchResult = new List<(string, string, int)>();
        ///==============================================================================
        /// <summary>
        /// Заполнение перечня мер, в формулах которых найден введённый тескст
        /// </summary>
        public int FrmlSchLstSet(ZenviVoFullModel FModel, string SrchText, out string ErrMessage)
        {
            // Returned as the result: 0 when the search text is null or blank, otherwise the last
            // error code set by OpenDB or the model load.
            int MError = 0;
            ErrMessage = null;
            // 
            this.FullRowSelect = true;
            this.GridLines = true;
            //
            this.Columns.Clear();
            ColumnHeader ColumnHeader = this.Columns.Add(ElveBex.ResourcesLang.MenuDesc.FrmlSch_Workbook, -2, HorizontalAlignment.Left);
            ColumnHeader.Width = 100;
            ColumnHeader = this.Columns.Add(ElveBex.ResourcesLang.MenuDesc.FrmlSch_Worksheet, -2, HorizontalAlignment.Left);
            ColumnHeader.Width = 100;
            ColumnHeader = this.Columns.Add(ElveBex.ResourcesLang.MenuDesc.FrmlSch_Area, -2, HorizontalAlignment.Left);
            ColumnHeader.Width = 100;
            ColumnHeader = this.Columns.Add(ElveBex.ResourcesLang.MenuDesc.FrmlSch_IdntVariable, -2, HorizontalAlignment.Left);
            ColumnHeader.Width = 100;
            ColumnHeader = this.Columns.Add(ElveBex.ResourcesLang.MenuDesc.FrmlSch_Variablr, -2, HorizontalAlignment.Left);
            ColumnHeader.Width = 100;
            ColumnHeader = this.Columns.Add(ElveBex.ResourcesLang.MenuDesc.FrmlSch_Str, -2, HorizontalAlignment.Left);
            ColumnHeader.Width = 30;
            ColumnHeader = this.Columns.Add(ElveBex.ResourcesLang.MenuDesc.FrmlSch_Formula, -2, HorizontalAlignment.Left);
            ColumnHeader.Width = 1000;
            //
            ZenviVoModel MModel = FModel.Model;
            // Name of the parent entry, shown in the first column of every hit for the current
            // worksheet entry.
            String WBName;
            //
            if (SrchText != null && (SrchText = SrchText.Trim().ToUpper()).Length > 0)
            {
                // Rows and SchResult are cleared only when there is real search text, so a blank
                // search leaves the previous results on screen.
                this.SuspendLayout();
                // Очистка рабочих объектов
                this.Items.Clear();
                SchResult.Clear();
                // 
                using (DbConnection SQLConnection = Globals.ThisAddIn.Loader.OpenDB(out MError, out ErrMessage))
                {
                    // An exception anywhere in the load or scan is swallowed, so rows found before
                    // it stay listed and MError keeps its last value.
                    try
                    {
                        // Полная загрузка модели
                        MError = MModel.AllSheetsLoad_sub(FModel, null, out ErrMessage);
                        // The scan runs only when every sheet loaded; otherwise the load's error
                        // code and message go back to the caller with an empty list.
                        if (MError == 0)
                        {   //
                            foreach (ZenviVoDicValue WBDicVal in MModel.General.Values)
                            {
                                // Only General entries whose third attribute converts to 4 or 5
                                // are scanned; the entry's own name fills the second column.
                                if (Convert.ToInt32(WBDicVal.AttrVals[2]) == 4 || Convert.ToInt32(WBDicVal.AttrVals[2]) == 5)
                                {
                                    WBName = MModel.General.Values[MModel.GetParentGnId(WBDicVal.ValCode)].ValName;
                                    String WBIdnt = MModel.GetGnIdntByCode(WBDicVal.ValCode);
                                    // Entries with no loaded sheet under their identifier are
                                    // skipped.
                                    if (FModel.Sheets.TryGetValue(WBIdnt, out var Sh) == false)
                                        continue;
                                    var WSRes = Sh.Item1;
                                    foreach (ZenviVoArea CurrArea in WSRes.Areas)
                                    {
                                        // A measure belongs to the area when its third attribute,
                                        // as a string, equals the area's ObjCode and its seventh
                                        // attribute is a key in the area's MeasFrmlsDtFrmts.
                                        foreach (ZenviVoDicValue MeasDicValue in MModel.Measures.Values)
                                            if (CurrArea.ObjCode.Equals(Convert.ToString(MeasDicValue.AttrVals[2])) &&
                                                MeasDicValue.AttrVals[6] != null &&
                                                CurrArea.MeasFrmlsDtFrmts.TryGetValue((String)MeasDicValue.AttrVals[6], out var MFrmls) == true)
                                            {
                                                // i is the formula's position in the list, shown in
                                                // the sixth column and stored in SchResult so a hit
                                                // can be located again.
                                                for (int i = 0; i < MFrmls.Item1.Count(); i++)
                                                {
                                                    // Null or empty formulas are skipped. Both sides are
                                                    // upper-cased, so the match ignores case: search
                                                    // "sum" becomes "SUM" and matches "=Sum(A1:A3)".
                                                    if (MFrmls.Item1[i] != null && MFrmls.Item1[i].Formula != null &&
                                                        MFrmls.Item1[i].Formula.Length > 0 && MFrmls.Item1[i].Formula.ToUpper().Contains(SrchText))
                                                    {
                                                        ListViewItem ListViewItem = new ListViewItem(WBName);
                                                        ListViewItem.SubItems.Add(WBDicVal.ValName);
                                                        ListViewItem.SubItems.Add(CurrArea.ObjName);
                                                        ListViewItem.SubItems.Add((string)MeasDicValue.AttrVals[6]);
                                                        ListViewItem.SubItems.Add(MeasDicValue.ValName);
                                                        ListViewItem.SubItems.Add(Convert.ToString(i));
                                                        ListViewItem.SubItems.Add(MFrmls.Item1[i].Formula);
                                                        this.Items.Add(ListViewItem);
                                                        // Added straight after the row so that row index n
                                                        // and SchResult[n] describe the same formula.
                                                        SchResult.Add((CurrArea.ObjCode, (string)MeasDicValue.AttrVals[6], i));
                                                    }
                                                }
                                            }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                    finally
                    {
                        // Runs on success and after a swallowed exception, and receives ErrMessage
                        // by reference.
                        Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                    }
                }
                // 
                GC.Collect();
                GC.Collect();
                // 
                this.ResumeLayout(false);
            }
            //
            return MError;
        }
    }
}
