/*
 * Renders parts of the model into Excel worksheets and moves table values between those worksheets
 * and the model. The preview methods all follow the same steps. They resolve the parent sheet and
 * workbook nodes through Model.GetGnByCode and read any sheet or workbook selection to get one
 * dictionary value code. They turn Excel reaction off, start the ribbon progress bar, get a target
 * worksheet from SetEmptyWorksheet, and call AreaPreview with stage 1, or with stage 2 for every
 * area followed by stage 3 for every area. The data table methods depend on each other:
 * OpenDataTable renders an area and pours stored values into it, DataTableValuesToDV reads the
 * worksheet back into Model.Data, and LoadDataTableValues chains the two around a task action.
 * Each method returns an integer code, 0 on success, with the text in ErrMessage.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel.Extensions;
using Newtonsoft.Json;
using RestSharp;
using Application = Microsoft.Office.Interop.Excel.Application;
using Microsoft.Office.Interop.Excel;
using ElveBex.GeneralObjects;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Works on the Sheets map and on Model. Sheets is keyed by a sheet identifier string and holds
    /// (sheet, int) pairs; sheets stored by this class get -1 as the int.
    /// </summary>
    public class ZENVIVORepository : ZenviVoFullModel
    {
        /// <summary>
        /// Previews one area node, of type 9 or 16, alone on a worksheet. Any other type, a sheet
        /// identifier that is not in Sheets, or an area code that is not on the sheet all return 0
        /// and render nothing.
        /// </summary>
        public int AreaPreview (ZenviVoDicValue GnDV, out string ErrMessage)
        {
            int zenvivoRC = 0;
            ErrMessage = null;
            if (GnDV.GetGnType() == 9 || GnDV.GetGnType() == 16)
            {

                // The area's parent is the sheet node and the sheet's parent is the workbook node.
                // WrkBkGnDV may be null; the code allows for that at the workbook selection check
                // and when the workbook identifier is set.
                ZenviVoDicValue ShtGnDV = Model.GetGnByCode(GnDV.GetGnParent());
                ZenviVoDicValue WrkBkGnDV = Model.GetGnByCode(ShtGnDV.GetGnParent());
                string ShtGnIdnt = ShtGnDV.GetGnIdnt();
                if (Sheets.TryGetValue(ShtGnIdnt, out (ZenviVoSheet, int) Sht_i))
                {
                    // Copies only the sheet's header properties and no areas, so the preview
                    // contains just the one area added further down.
                    ZenviVoSheet sheet = new ZenviVoSheet()
                    {
                        ObjCode = Sht_i.Item1.ObjCode,
                        FormulaIdent = Sht_i.Item1.FormulaIdent,
                        WorkBookCode = Sht_i.Item1.WorkBookCode,
                        IsComColumnHeads = Sht_i.Item1.IsComColumnHeads,
                        IsProtect = Sht_i.Item1.IsProtect,
                        TabCollor = Sht_i.Item1.TabCollor,
                        RebuildSheet = Sht_i.Item1.RebuildSheet,
                    };
                    // PreviewSht is replaced here, before any selection check, so it changes even
                    // when this call later fails.
                    PreviewSht = sheet;
                    (string DicCode, string DVCode) SheetSelDV= (null, null);
                    // A type 16 area ignores both the sheet selection and the workbook selection.
                    // Only a type 5 sheet needs its selection checked.
                    if (GnDV.GetGnType() != 16 && ShtGnDV.GetGnType() == 5)
                    {
                        ZenviVoSelection Sht_sel = ShtGnDV.GnSelection;
                        if ( Sht_sel != null)
                        {
                            // limit fills Status. An empty Status gives 7061, and only the first
                            // selected entry's Item2 becomes the value code.
                            Sht_sel.limit(this);
                            if (Sht_sel.Status.Count <= 0)
                            {
                                zenvivoRC = 7061;
                                ErrMessage = "В отборе листа не выбраны значения";
                            }
                            else
                            {
                                // In this branch Status is known to be non-empty, so DVCode is
                                // always the first entry's Item2. It is also stored on the copied
                                // sheet.
                                SheetSelDV = (Sht_sel.DicCode, Sht_sel.Status.Count > 0 ? Sht_sel.Status[0].Item2 : null);
                                sheet.ShtDicDVCode = SheetSelDV.DVCode;
                            }
                        }
                        else
                        {
                            zenvivoRC = 7060;
                            ErrMessage = "Не задан отбор для листа";
                        }
                    }
                    (string DicCode, string DVCode) WrkBkSelDV = (null, null);
                    // Same checks for a type 3 workbook. If both selections fail, the workbook
                    // code and message overwrite the sheet ones.
                    if (WrkBkGnDV != null && GnDV.GetGnType() != 16 && WrkBkGnDV.GetGnType() == 3)
                    {
                        ZenviVoSelection WrkBk_sel = WrkBkGnDV.GnSelection;
                        if ( WrkBk_sel != null)
                        {
                            WrkBk_sel.limit(this);
                            if (WrkBk_sel.Status.Count <= 0)
                            {
                                zenvivoRC = 7080;
                                ErrMessage = "В отборе книги не выбраны значения";
                            }
                            else
                                WrkBkSelDV = (WrkBk_sel.DicCode, WrkBk_sel.Status.Count > 0 ? WrkBk_sel.Status[0].Item2 : null);
                        }
                        else
                        {
                            zenvivoRC = 7028;
                            ErrMessage = "Не задан отбор для электронной книги";
                        }
                    }
                    // A nonzero code from either selection check skips rendering entirely. The
                    // error code is returned without Excel being touched.
                    if (zenvivoRC == 0)
                    {
                        // FindIndex returns -1 when no area's ObjCode matches the node's ValCode.
                        // In that case nothing is rendered and the result stays 0.
                        if (Sht_i.Item1.Areas.FindIndex(a => a.ObjCode.Equals(GnDV.ValCode)) is int areaIndex && areaIndex >= 0)
                        {
                            // The Clone result is what gets stamped with the sheet identifier and,
                            // when a workbook node exists, the workbook identifier.
                            ZenviVoArea area = Sht_i.Item1.Areas[areaIndex].Clone();
                            area.ShtIdnt = ShtGnIdnt;
                            area.WrkBkIdnt = WrkBkGnDV == null ? null : WrkBkGnDV.GetGnIdnt();
                            sheet.Areas.Add(area);

                            // Turned back on after the progress bar stops, so all of the worksheet
                            // writes in between happen with Excel reaction off.
                            Globals.ThisAddIn.ExcelReactionOff();

                            ZENVIVOProgressBar prbar = Globals.Ribbons.ZenviVoRibbon.PrgsBar;
                            prbar.Start(11);

                            Worksheet activeWorksheet = Globals.ThisAddIn.Application.ActiveSheet;
                            // Builds the worksheet name. With FormulaIdent "F1" and value code
                            // "12" the result is "F1_12"; with no sheet selection it is just "F1".
                            string suffix = SheetSelDV.DVCode == null ? sheet.FormulaIdent : sheet.FormulaIdent + "_" + SheetSelDV.DVCode;
                            // Starts at 1 and is passed by ref, so AreaPreview can carry a
                            // position forward from one call to the next.
                            int otcPointer = 1;
                            // SetEmptyWorksheet returns the worksheet to write into through its
                            // out parameter. Stage 1 runs only when that call returns 0.
                            if ((zenvivoRC = Globals.ThisAddIn.SetEmptyWorksheet(activeWorksheet, suffix, sheet.RebuildSheet, sheet.TabCollor, out activeWorksheet, out ErrMessage)) == 0)
                                zenvivoRC = area.AreaPreview(activeWorksheet, prbar, ref otcPointer, 1, SheetSelDV, WrkBkSelDV, out ErrMessage, true);

                            prbar.Stop();

                            Globals.ThisAddIn.ExcelReactionOn();

                            // Activates the worksheet SetEmptyWorksheet returned, even when
                            // AreaPreview failed.
                            activeWorksheet.Activate();
                        }
                    }
                }
            }
            return zenvivoRC;
        }

        /// <summary>
        /// Previews every area of one sheet. It needs the workbook parent to exist and the sheet to
        /// be in Sheets; otherwise it returns 0 without starting the error collector.
        /// </summary>
        public int SheetPreview(ZenviVoDicValue ShtGnDV, out string ErrMessage)
        {
            int zenvivoRC = 0;
            ErrMessage = null;
            ZenviVoDicValue WrkBkGnDV = Model.GetGnByCode(ShtGnDV.GetGnParent());
            string ShtGnIdnt = ShtGnDV.GetGnIdnt();
            if (WrkBkGnDV != null && Sheets.TryGetValue(ShtGnIdnt, out (ZenviVoSheet, int) Sht_i))
            {
                ZenviVoMessage.StartErrorMessages();
                bool clone;
                (string DicCode, string DVCode) SheetSelDV= (null, null);
                // clone records whether the sheet has type 5. Only such sheets are rendered from a
                // copy and stored under their own key afterwards.
                if (clone = (ShtGnDV.GetGnType() == 5))
                {
                    ZenviVoSelection selection = ShtGnDV.GnSelection;
                    if ( selection != null)
                    {

                                selection.limit(this);
                        if (selection.Status.Count <= 0)
                        {
                            zenvivoRC = 7061;
                            ErrMessage = "В отборе листа не выбраны значения";
                        }
                        else
                            SheetSelDV = (selection.DicCode, selection.Status.Count > 0 ? selection.Status[0].Item2 : null);
                    }
                    else
                    {
                        zenvivoRC = 7060;
                        ErrMessage = "Не задан отбор для листа";
                    }
                }
                (string DicCode, string DVCode) WrkBkSelDV = (null, null);
                // No type 16 exclusion applies here, and WrkBkGnDV is already known to be non-null
                // from the earlier check.
                if (WrkBkGnDV.GetGnType() == 3)
                {
                    ZenviVoSelection selection = WrkBkGnDV.GnSelection;
                    if ( selection != null)
                    {
                        selection.limit(this);
                        if (selection.Status.Count <= 0)
                        {
                            zenvivoRC = 7080;
                            ErrMessage = "В отборе книги не выбраны значения";
                        }
                        else
                            WrkBkSelDV = (selection.DicCode, selection.Status.Count > 0 ? selection.Status[0].Item2 : null);
                    }
                    else
                    {
                        zenvivoRC = 7028;
                        ErrMessage = "Не задан отбор для электронной книги";
                    }
                }
                if (zenvivoRC == 0)
                {
                    Worksheet activeWorksheet = Globals.ThisAddIn.Application.ActiveSheet;

                    Globals.ThisAddIn.ExcelReactionOff();

                    ZENVIVOProgressBar prbar = Globals.Ribbons.ZenviVoRibbon.PrgsBar;
                    prbar.Start(11);

                    // A sheet that is not type 5 is rendered from the stored object itself. Its
                    // ShtDicDVCode is then set to null on the next line, because the sheet
                    // selection stays (null, null).
                    ZenviVoSheet sheet = clone ? Sht_i.Item1.Clone() : Sht_i.Item1;
                    PreviewSht = sheet;
                    PreviewSht.ShtDicDVCode = SheetSelDV.DVCode;
                    string suffix = SheetSelDV.DVCode == null ? sheet.FormulaIdent : sheet.FormulaIdent + "_" + SheetSelDV.DVCode;
                    zenvivoRC = Globals.ThisAddIn.SetEmptyWorksheet(activeWorksheet, suffix, sheet.RebuildSheet, sheet.TabCollor, out activeWorksheet, out ErrMessage);
                    int otcPointer = 1;
                    // Every area gets stage 2 before any area gets stage 3, and each loop stops at
                    // the first nonzero code. otcPointer is not reset between the two passes.
                    for (int i = 0; zenvivoRC == 0 && i < sheet.Areas.Count; i++)
                    {
                        zenvivoRC = sheet.Areas[i].AreaPreview(activeWorksheet, prbar, ref otcPointer, 2, SheetSelDV, WrkBkSelDV, out ErrMessage, true);
                    }
                    for (int i = 0; zenvivoRC == 0 && i < sheet.Areas.Count; i++)
                    {
                        zenvivoRC = sheet.Areas[i].AreaPreview(activeWorksheet, prbar, ref otcPointer, 3, SheetSelDV, WrkBkSelDV, out ErrMessage, true);
                    }

                    prbar.Stop();

                    Globals.ThisAddIn.ExcelReactionOn();

                    activeWorksheet.Activate();

                    // Stores the copy under the worksheet name, for example "F1_12", and not under
                    // a sheet identifier. The & evaluates both operands, but here that gives the
                    // same result as &&.
                    if (zenvivoRC == 0 & clone )
                        Sheets[suffix] = (sheet, -1);
                }
                // Errors collected through ZenviVoMessage turn an otherwise successful run into
                // 5040 carrying the collected text. The collector is cleared on every path once
                // started.
                if (zenvivoRC == 0 && ZenviVoMessage.ErrorsExist())
                {
                    zenvivoRC = 5040;
                    ErrMessage = ZenviVoMessage.GetErrorMessages();
                }
                ZenviVoMessage.ClearErrorMessages();
            }
            return zenvivoRC;
        }

        /// <summary>
        /// Previews several sheets of one workbook together. It does nothing and returns 0 if
        /// either argument is null.
        /// </summary>
        public int SheetsPreview (ZenviVoDicValue WrkBkGnDV, List<ZenviVoDicValue> ShtDVs, out string ErrMessage)
        {
            int zenvivoRC = 0;
            ErrMessage = null;
            if (WrkBkGnDV != null && ShtDVs!= null)
            {
                (string DicCode, string DVCode) WrkBkSelDV= (null, null);
                // A workbook selection error does not return early. Excel reaction off, the error
                // collector and the progress bar still start, and the zenvivoRC checks skip
                // loading and rendering.
                if (WrkBkGnDV.GetGnType() == 3)
                {
                    ZenviVoSelection selection = WrkBkGnDV.GnSelection;
                    if ( selection != null)
                    {
                        selection.limit(this);
                        if (selection.Status.Count <= 0)
                        {
                            zenvivoRC = 7080;
                            ErrMessage = "В отборе книги не выбраны значения";
                        }
                        else
                            WrkBkSelDV = (selection.DicCode, selection.Status.Count > 0 ? selection.Status[0].Item2 : null);
                    }
                    else
                    {
                        zenvivoRC = 7028;
                        ErrMessage = "Не задан отбор для электронной книги";
                    }
                }

                Globals.ThisAddIn.ExcelReactionOff();
                ZenviVoMessage.StartErrorMessages();

                ZENVIVOProgressBar prbar = Globals.Ribbons.ZenviVoRibbon.PrgsBar;
                prbar.Start(11);

                // Collects the sheets that are not yet in Sheets and loads them together with
                // their dependent nodes through the loader, which is given
                // Globals.ThisAddIn.RepositoryDev.
                List<ZenviVoDicValue> ShtDVsToLoad = ShtDVs.Where(w => !Sheets.TryGetValue(w.GetGnIdnt(), out (ZenviVoSheet, int) Sht_i)).ToList();
                if (zenvivoRC == 0 && ShtDVsToLoad.Count > 0)
                {
                    zenvivoRC = Globals.ThisAddIn.Loader.LoadModelPanelObjectDataOpn(Globals.ThisAddIn.RepositoryDev, Globals.ThisAddIn.RepositoryDev.Model.General.GetDependentGns (ShtDVsToLoad), out ErrMessage);
                }

                // Reset to 1 before each rendered sheet's stage 2 pass. The stage 3 pass goes on
                // from whatever value the last stage 2 call left.
                int otcPointer = 1;
                Worksheet activeWorksheet = Globals.ThisAddIn.Application.ActiveSheet;
                // Holds each rendered sheet with its worksheet and selection, so stage 3 can run
                // only after every sheet has had stage 2. The fourth element is not read later.
                List<(ZenviVoSheet, Worksheet, (string DicCode, string DVCode), bool)> PreviewSheets = new List<(ZenviVoSheet, Worksheet, (string, string), bool)>();

                foreach (var DV in ShtDVs)
                {
                    bool clone;
                    ZenviVoSelection selection;
                    ZenviVoDictionary SheetSelDic;
                    bool clearsel;
                    // A type 5 sheet must have a non-empty selection, and a selection error breaks
                    // out of the whole foreach. Any other sheet runs once with clearsel set and no
                    // selection.
                    if (clone = (DV.GetGnType() == 5))
                    {
                        selection = DV.GnSelection;
                        if ( selection != null)
                        {
                            // The value code for each selected entry comes from this dictionary's
                            // Values at index Item1, not from Item2 as in the single sheet
                            // preview.
                            SheetSelDic = Model.Dictionaries[selection.DicCode];
                            selection.limit(this);
                            if (selection.Status.Count <= 0)
                            {
                                zenvivoRC = 7061;
                                ErrMessage = "В отборе листа не выбраны значения";
                                break;
                            }
                        }
                        else
                        {
                            zenvivoRC = 7060;
                            ErrMessage = "Не задан отбор для листа";
                            break;
                        }
                        clearsel = false;
                    }
                    else
                    {
                        selection = null;
                        SheetSelDic = null;
                        clearsel = true;
                    }
                    if (zenvivoRC == 0 && Sheets.TryGetValue(DV.GetGnIdnt(), out (ZenviVoSheet, int) Sht_i))
                    {
                        // For a plain sheet, clearsel is true for the first pass and set false at
                        // the end of it, and selection is null, so the loop runs exactly once. For
                        // a type 5 sheet with three selected entries it runs three times and
                        // produces three worksheets and three stored copies.
                        for (int k = 0; zenvivoRC == 0 && (clearsel || (selection != null && k < selection.Status.Count)); k++)
                        {
                            (string DicCode, string DVCode) SheetSelDV;
                            if (clearsel)
                                SheetSelDV = (null, null);
                            else
                                SheetSelDV = (selection.DicCode, SheetSelDic.Values[selection.Status[k].Item1].ValCode);
                            // A separate Clone is taken for each selected value of a type 5 sheet.
                            ZenviVoSheet sheet = clone ? Sht_i.Item1.Clone() : Sht_i.Item1;
                            PreviewSht = sheet;
                            string suffix = SheetSelDV.DVCode == null ? sheet.FormulaIdent : sheet.FormulaIdent + "_" + SheetSelDV.DVCode;
                            // activeWorksheet is reassigned on each call, so the next sheet's
                            // SetEmptyWorksheet call receives the worksheet just produced.
                            zenvivoRC = Globals.ThisAddIn.SetEmptyWorksheet(activeWorksheet, suffix, sheet.RebuildSheet, sheet.TabCollor, out activeWorksheet, out ErrMessage);
                            otcPointer = 1;
                            for (int i = 0; zenvivoRC == 0 && i < sheet.Areas.Count; i++)
                            {
                                zenvivoRC = sheet.Areas[i].AreaPreview(activeWorksheet, prbar, ref otcPointer, 2, SheetSelDV, WrkBkSelDV, out ErrMessage, true);
                            }
                            // Recorded, and a copy stored in Sheets, whatever the return code is.
                            // The zenvivoRC check on the stage 3 pass then skips stage 3 if any
                            // sheet failed.
                            PreviewSheets.Add((sheet, activeWorksheet, SheetSelDV, clone));
                            if (clone)
                                Sheets[suffix] = (sheet, -1);
                            clearsel = false;
                        }
                    }
                }
                if (zenvivoRC == 0 )
                {
                    // Stage 3 goes through the sheets in the order they were rendered and stops at
                    // the first failure.
                    foreach ((ZenviVoSheet sheet, Worksheet worksheet, (string, string) SheetSelDV, _) in PreviewSheets)
                    {
                        for (int i = 0; zenvivoRC == 0 && i < sheet.Areas.Count; i++)
                        {
                            zenvivoRC = sheet.Areas[i].AreaPreview(worksheet, prbar, ref otcPointer, 3, SheetSelDV, WrkBkSelDV, out ErrMessage, true);
                        }
                        if (zenvivoRC != 0)
                            break;
                    }
                }
                prbar.Stop();

                // As in SheetPreview, errors gathered by the collector turn a successful run into
                // 5040. The collector is cleared either way.
                if (zenvivoRC == 0 && ZenviVoMessage.ErrorsExist())
                {
                    zenvivoRC = 5040;
                    ErrMessage = ZenviVoMessage.GetErrorMessages();
                }
                ZenviVoMessage.ClearErrorMessages();

                // Excel reaction is turned back on only after the progress bar stops and the
                // collector is cleared.
                Globals.ThisAddIn.ExcelReactionOn();
            }
            return zenvivoRC;
        }

        /// <summary>
        /// VerCodeLoaded is cleared before ModelLoad runs, and DevelopmentVersion is always passed
        /// with a null second argument.
        /// </summary>
        public int Repository_ReLoad(out string ErrMessage)
        {
            VerCodeLoaded = null;
            return ModelLoad(DevelopmentVersion, null, out ErrMessage);
        }

        /// <summary>
        /// Default version value with code "0". Its 14 attribute slots are empty except the first,
        /// which repeats the name.
        /// </summary>
        public ZenviVoDicValue DevelopmentVersion { get; set; } = new ZenviVoDicValue
        {
            ValCode = "0",
            ValName = "Базовая версия",
            AttrVals = new object[14] { "Базовая версия", null, null, null, null, null, null, null, null, null, null, null, null, null }
        };

        /// <summary>
        /// Holds whichever sheet the latest preview rendered; after SheetsPreview that is the last
        /// sheet or copy processed.
        /// </summary>
        public ZenviVoSheet PreviewSht { get; set; } = new ZenviVoSheet();

        public ZenviVoOperationRegistry registryOperations = new ZenviVoOperationRegistry();

        public ZENVIVORepository() {}

        /// <summary>
        /// Returns the General values at the indices given by each selected entry's Item1, in
        /// Status order. An empty selection gives an empty list.
        /// </summary>
        public List<ZenviVoDicValue> GetDataTables()
        {
            // Selects the children of the group whose code is set in settings, within the
            // MShGenHier hierarchy.
            ZenviVoSelection Sel = new ZenviVoSelection (Model.General.ObjCode,
                new SelectionRule()
                    { Action = "TO", OperationType = "CHILDS", IsIcl = false, HierCode = "MShGenHier",
                      Values = new List<string> { Properties.Settings.Default.GnTableDataGroupCode }
                });
            Sel.limit(this);
            List<ZenviVoDicValue> outlist = Sel.Status.Select(s => Model.General.Values[s.Item1]).ToList();
            return outlist;
        }

        /// <summary>
        /// Renders a type 16 data table area and fills it with the values stored on the node. It
        /// returns the preview sheet, the area and the worksheet only when every step returns 0,
        /// and (null, null, null) otherwise.
        /// </summary>
        public (ZenviVoSheet, ZenviVoArea, Worksheet) OpenDataTable(ZenviVoDicValue GnDV, out int ErrCode, out string ErrMessage)
        {
            (ZenviVoSheet, ZenviVoArea, Worksheet) outres = (null, null, null);
            ErrCode = 0;
            ErrMessage = null;
            if (GnDV.GetGnType() == 16)
            {
                ZenviVoDicValue ShtGnDV = Model.GetGnByCode(GnDV.GetGnParent());
                string ShtGnIdnt = ShtGnDV.GetGnIdnt();
                ZenviVoSheet sheet = null;
                if (Sheets.TryGetValue(ShtGnIdnt, out (ZenviVoSheet, int) Sht_i))
                    sheet = Sht_i.Item1;
                if (sheet != null)
                {
                    if (ErrCode == 0
                        && sheet.Areas.FindIndex(a => a.ObjCode.Equals(GnDV.ValCode)) is int areaIndex
                        && areaIndex >= 0)
                    {
                        // Uses the stored area itself, not a clone. The ExecData that AreaPreview
                        // fills is therefore the same object that DataTableValuesToDV later reads
                        // through Sheets.
                        ZenviVoArea area = sheet.Areas[areaIndex];
                        Range Rng = null;
                        // The worksheet is named after the area's FormulaIdent alone, and
                        // RebuildSheet is false for this preview.
                        ZenviVoSheet preview_sheet = new ZenviVoSheet()
                        {
                            ObjCode = area.ObjCode,
                            FormulaIdent = area.FormulaIdent,
                            WorkBookCode = null,
                            IsComColumnHeads = false,
                            IsProtect = Sht_i.Item1.IsProtect,
                            TabCollor = Sht_i.Item1.TabCollor,
                            RebuildSheet = false
                        };
                        preview_sheet.Areas.Add(area);
                        string suffix = area.FormulaIdent;

                        Globals.ThisAddIn.ExcelReactionOff();

                        ZENVIVOProgressBar prbar = Globals.Ribbons.ZenviVoRibbon.PrgsBar;
                        prbar.Start(11);

                        Worksheet activeWorksheet = Globals.ThisAddIn.Application.ActiveSheet;
                        ErrCode = Globals.ThisAddIn.SetEmptyWorksheet(activeWorksheet, suffix, preview_sheet.RebuildSheet, preview_sheet.TabCollor, out activeWorksheet, out ErrMessage);

                        int otcPointer = 1;
                        if (ErrCode == 0)
                            ErrCode = area.AreaPreview(activeWorksheet, prbar, ref otcPointer, 2, (null, null), (null, null), out ErrMessage, true);

                        // Values come from TableDataDATA, which DataTableValuesToDV fills. If it
                        // is null, the area is left as stage 2 rendered it.
                        ZenviVoData TableDataValues = GnDV.TableDataDATA;
                        if (ErrCode == 0 && TableDataValues != null && area.ExecData != null && area.ExecData.ArData != null)
                        {
                            ZenviVoDataTable datatable = TableDataValues.DataTable;
                            ZenviVoDataTable bufftable = area.ExecData.ArData;
                            // A null data range gives 9054. A non-null range with nothing to map
                            // is left unchanged.
                            Rng = area.ExecData.Rng.DataRange(activeWorksheet);
                            if (Rng != null)
                            {

                                object[,] sheetvalues;

                                // Excel returns a single value, not an array, for a one-cell
                                // Range.Value. It is wrapped in a 1-based 1x1 array so the
                                // indexing below works the same as for the 1-based array of a
                                // larger range.
                                if (Rng.Rows.Count == 1 && Rng.Columns.Count == 1)
                                {
                                    sheetvalues = (object[,])Array.CreateInstance(typeof(object), new int[2] { 1, 1 }, new int[2] { 1, 1 });
                                    sheetvalues[1, 1] = Rng.Value;
                                }
                                else
                                    sheetvalues = Rng.Value;

                                // Chooses the layout from which dictionary axes exist. X and Y
                                // gives a matrix of NElemX rows by NElemY columns, X alone gives
                                // one column, and Y alone gives one row; with neither, nothing is
                                // written.
                                if (bufftable.NDicX > 0 && bufftable.NDicY > 0)
                                {
                                    for (int i = 0; i < bufftable.NElemX; i++)
                                    {
                                        for (int j = 0; j < bufftable.NElemY; j++)
                                        {
                                            (string, string, string, string, string) idx1 = bufftable.GetElementTuple(i, area);
                                            (string, string, string, string, string) idx2 = bufftable.GetElementTuple(j, area, false);
                                                // The +1 moves zero-based element positions onto the
                                                // 1-based sheet array. With NElemX 2 and NElemY 3,
                                                // cells [1,1] through [2,3] are filled.
                                                sheetvalues[i + 1, j + 1] = datatable.GetDataValue(idx1, idx2);
                                        }
                                    }
                                    // The whole array is written back in one assignment.
                                    Rng.Value = sheetvalues;
                                }
                                else
                                if (bufftable.NDicX > 0)
                                {
                                    for (int i = 0; i < bufftable.NElemX; i++)
                                    {
                                        (string, string, string, string, string) idx1 = bufftable.GetElementTuple(i, area);
                                            sheetvalues[i + 1, 1] = datatable.GetDataValue(idx1, (null, null, null, null, null));
                                    }
                                    Rng.Value = sheetvalues;
                                }
                                else
                                if (bufftable.NDicY > 0)
                                {
                                    for (int i = 0; i < bufftable.NElemY; i++)
                                    {
                                        (string, string, string, string, string) idx2 = bufftable.GetElementTuple(i, area, false);
                                            sheetvalues[1, i + 1] = datatable.GetDataValue((null, null, null, null, null), idx2);
                                    }
                                    Rng.Value = sheetvalues;
                                }

                            }
                            else
                            {
                                ErrCode = 9054;
                                ErrMessage = "Ошибка размерности табличной области";
                            }
                        }
                        if (ErrCode == 0)
                            ErrCode = area.AreaPreview(activeWorksheet, prbar, ref otcPointer, 3, (null, null), (null, null), out ErrMessage, true);

                        prbar.Stop();

                        Globals.ThisAddIn.ExcelReactionOn();

                        // The worksheet is activated even on failure, but the tuple is filled only
                        // when the code is 0.
                        if (ErrCode == 0)
                            outres = (preview_sheet, area, activeWorksheet);

                        activeWorksheet.Activate();
                    }
                }
            }
            return outres;
        }

        /// <summary>
        /// Keeps only the code and drops the returned tuple.
        /// </summary>
        public int OpenDataTable(ZenviVoDicValue GnDV, out string ErrMessage)
        {
            OpenDataTable (GnDV, out int errCode, out ErrMessage);
            return errCode;
        }

        /// <summary>
        /// Reads a type 16 area's worksheet back into the area's ArData. It wraps the table in a
        /// ZenviVoData, attaches it to the node and registers it in Model.Data, the same values
        /// OpenDataTable writes out again.
        /// </summary>
        public int DataTableValuesToDV(ZenviVoDicValue GnDV, out string ErrMessage)
        {
            int zenvivoRC = 0;
            ErrMessage = null;
            if (GnDV.GetGnType() == 16)
            {
                ZenviVoDicValue ShtGnDV = Model.GetGnByCode(GnDV.GetGnParent());
                string ShtGnIdnt = ShtGnDV.GetGnIdnt();
                if (Sheets.TryGetValue(ShtGnIdnt, out (ZenviVoSheet, int) Sht_i) && Sht_i.Item1.Areas.FindIndex(a => a.ObjCode.Equals(GnDV.ValCode)) is int areaIndex && areaIndex >= 0)
                {
                    ZenviVoArea area = Sht_i.Item1.Areas[areaIndex];
                    string suffix = area.FormulaIdent;
                    ZenviVoDataTable table = area.ExecData.ArData;
                    try
                    {
                        // Looks the worksheet up by the area's FormulaIdent. A missing worksheet
                        // throws, is caught by the outer catch, and gives 7082 with Data cleared.
                        Worksheet activeWorksheet = (Worksheet)Globals.ThisAddIn.Application.ActiveWorkbook.Sheets[suffix];
                        Range Rng = area.ExecData.Rng.DataRange(activeWorksheet);
                        try
                        {
                            // A single cell is wrapped by hand, as in OpenDataTable, but into a
                            // zero-based array here.
                            if (Rng.Rows.Count == 1 && Rng.Columns.Count == 1)
                                table.Data = new object[1, 1] { { Rng.Value } };
                            else
                            {
                                // The JSON round trip turns Excel's 1-based array into a
                                // zero-based object[,], which matches the 1x1 case.
                                string s = Newtonsoft.Json.JsonConvert.SerializeObject(Rng.Value);
                                table.Data = Newtonsoft.Json.JsonConvert.DeserializeObject<object[,]>(s);
                            }

                        }
                        catch (Exception e)
                        {
                            zenvivoRC = 9016;
                            ErrMessage = $"Ошибка считывания данных листа Excel:{e.Message}";
                        }
                        if (zenvivoRC == 0)
                        {
                            ZenviVoData datum = new ZenviVoData()
                            {
                                ObjCode = area.ObjCode,
                                ObjName = area.ObjName,
                                ObjFullName = area.ObjFullName,
                                FormulaIdent = area.FormulaIdent,
                                DataType = 2,
                                DataTable = table
                            };
                            GnDV.TableDataDATA = datum;
                            GnDV.TableDataArea = area;
                            // Keyed by FormulaIdent, so reading the same area again replaces the
                            // earlier entry.
                            Model.Data[datum.FormulaIdent] = datum;
                        }

                    }
                    catch
                    {
                        table.Data = null;
                        zenvivoRC = 7082;
                        ErrMessage = $"Отстутствует лист '{suffix}' с данными для сохранения";
                    }
                }
            }
            return zenvivoRC;
        }

        /// <summary>
        /// The node's ValCode must convert to an integer, and attribute 18 is passed as the text to
        /// save.
        /// </summary>
        public int SaveDataTableValuesToBD(ZenviVoDicValue GnDV, out string ErrMessage)
        {
            ErrMessage = null;
            return Globals.ThisAddIn.Loader.SaveTableDataDATAJsonOpn(Convert.ToInt32(GnDV.ValCode), (string)GnDV.AttrVals[18], out ErrMessage);
        }

        /// <summary>
        /// Runs a data table task in three steps: open the table, run the task action over the one
        /// rendered range, then read the worksheet back into the model. A null task returns 0.
        /// </summary>
        public int LoadDataTableValues(ZenviVoDicValue DtTableTaskDV, out string ErrMessage)
        {
            int zenvivoRC = 0;
            ErrMessage = null;
            if (DtTableTaskDV != null)
            {
                // The data table node's code is taken from Item2 of the task's first hierarchy
                // link.
                string GnCode = DtTableTaskDV.HierLinks[0].Item2;
                ZenviVoDicValue DtGnDV = Model.GetGnByCode(GnCode);
                var ret = OpenDataTable(DtGnDV, out zenvivoRC, out ErrMessage);
                ZenvivoTaskAction taction = DtTableTaskDV.TaskAction;
                // The action runs only when the open succeeded and returned all three parts.
                if (zenvivoRC == 0 && taction != null && ret.Item1 != null && ret.Item2 != null && ret.Item3 != null)
                {
                    int TsPointer = -1;
                    // A single entry is passed, with no workbook object, and the active workbook
                    // is taken as the Excel workbook.
                    List<(ZenviVoArea, ZenviVoSheet, ZenviVoWrkBook, Worksheet, Workbook)> TaskRangesToPreview = new List<(ZenviVoArea, ZenviVoSheet, ZenviVoWrkBook, Worksheet, Workbook)>();
                    TaskRangesToPreview.Add((ret.Item2, ret.Item1, null, ret.Item3, Globals.ThisAddIn.Application.ActiveWorkbook));
                    zenvivoRC = taction.ActionRun(this, TaskRangesToPreview, null, Globals.Ribbons.ZenviVoRibbon.PrgsBar, ref TsPointer, out ErrMessage);
                    if (zenvivoRC == 0)
                        zenvivoRC = DataTableValuesToDV(DtGnDV, out ErrMessage);
                }
            }
            return zenvivoRC;
        }

        /// <summary>
        /// Moves an area to the sheet NewSheetCode, placing it before AreaBefore or at the end.
        /// When NewSheetCode is the area's own sheet, this only reorders the areas.
        /// </summary>
        public int MoveArea(string AreaCode, string NewSheetCode, string AreaBefore, out string ErrMessage)
        {
            int zenvivoRC = 0;
            ErrMessage = null;
            ZenviVoDicValue AreaDV;
            ZenviVoDicValue SheetDV = null;
            ZenviVoDicValue NewSheetGn = null;
            if (!string.IsNullOrEmpty(AreaCode) && !string.IsNullOrEmpty(NewSheetCode) && (AreaDV = Model.GetGnByCode(AreaCode))!=null && (SheetDV = Model.GetGnByCode(AreaDV.GetGnParent()))!= null)
            {
                ZenviVoSheet sheet = null;
                ZenviVoSheet newsheet = null;
                // If the sheet is not in Sheets, it is loaded and looked up again. If the load
                // fails, the else branch reads the default Sht_i, sheet stays null, and the load's
                // code is returned.
                if (!Sheets.TryGetValue(SheetDV.GetGnIdnt(), out (ZenviVoSheet, int) Sht_i) && (zenvivoRC = Model.General.GnElementsLoadOpn(SheetDV, out ErrMessage)) == 0 )
                {
                    if (Sheets.TryGetValue(SheetDV.GetGnIdnt(), out Sht_i))
                        sheet = Sht_i.Item1;
                }
                else
                    sheet = Sht_i.Item1;
                if (sheet != null)
                {
                    newsheet = null;
                    // The new sheet node is looked up by code. For a move within the same sheet it
                    // is replaced by the current sheet node.
                    NewSheetGn = Model.GetGnByCode(NewSheetCode);
                    if (NewSheetCode.Equals(SheetDV.ValCode))
                    {
                        newsheet = sheet;
                        NewSheetGn = SheetDV;
                    }
                    else
                    {
                        // Same lookup-or-load pattern for the target sheet.
                        if (!Sheets.TryGetValue(NewSheetGn.GetGnIdnt(), out  Sht_i) && (zenvivoRC = Model.General.GnElementsLoadOpn(NewSheetGn, out ErrMessage)) == 0)
                        {
                            if (Sheets.TryGetValue(NewSheetGn.GetGnIdnt(), out Sht_i))
                                newsheet = Sht_i.Item1;
                        }
                        else
                            newsheet = Sht_i.Item1;
                    }
                    if (zenvivoRC == 0 && sheet != null && newsheet != null)
                    {
                        int index = sheet.Areas.FindIndex(a => AreaCode.Equals(a.ObjCode));
                        if ((index >= 0))
                        {
                            ZenviVoArea area = sheet.Areas[index];
                            // Only a move to a different sheet changes ShtCode and the measures
                            // that point at this area.
                            if (!NewSheetCode.Equals(SheetDV.ValCode))
                            {
                                area.ShtCode = newsheet.ObjCode;
                                ZenviVoDictionary Measures = Model.Measures;
                                ZenviVoDicValue NewWrkBk = Model.GetGnByCode(NewSheetGn.GetGnParent());
                                for (int i = 0; i < Measures.Values.Count; i++)
                                    if (Measures.Values[i].AttrVals[2] != null && Convert.ToString(Measures.Values[i].AttrVals[2]).Equals(area.ObjCode))
                                    {
                                         // Attributes 3, 4 and 5 get the new sheet code, the new
                                         // workbook identifier and the new sheet identifier, and
                                         // edition state 2 is set.
                                         Measures.Values[i].AttrVals[3] = NewSheetGn.ValCode;
                                         Measures.Values[i].AttrVals[4] = NewWrkBk.GetGnIdnt();
                                         Measures.Values[i].AttrVals[5] = NewSheetGn.GetGnIdnt();
                                         Measures.Values[i].SetEditionState(2);
                                     }
                            }
                            // The area is removed before AreaBefore is searched for, so within one
                            // sheet the insert index is computed without the moved area. If
                            // AreaBefore is the area itself, or is not found, the area goes to the
                            // end.
                            sheet.Areas.RemoveAt(index);
                            if (AreaBefore == null)
                                newsheet.Areas.Add(area);
                            else
                            {
                                if ((index = newsheet.Areas.FindIndex(a => AreaBefore.Equals(a.ObjCode))) >= 0)
                                    newsheet.Areas.Insert(index, area);
                                else
                                    newsheet.Areas.Add(area);
                            }
                        }
                    }
                }
            }
            return zenvivoRC;
        }
    }
}
