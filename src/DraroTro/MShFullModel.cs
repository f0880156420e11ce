/*
 * Holds one full model: its versions, model, storage and a table of sheet descriptions. It builds
 * and syncs Excel workbooks from that model, runs tasks and operation groups, and loads model
 * versions. SyncWrkBk activates the matching open workbook and hands it to GenerateWrkBk.
 * GenerateWrkBk can create the workbook, has FillWorkBookFile write one description per sheet from
 * GetWrkBkSheetsName, refreshes the data through the active workbook object and can then save.
 * RunShtTask sends each code to RunTask or RunGroup; RunGroup initialises, runs and finalises its
 * copy operations in that order. Most steps share the add-in's active workbook and active sheet
 * objects through Globals.ThisAddIn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Microsoft.Data.Sqlite;
using ElveBex;
using ElveBex.SelectorElem;
using ElveBex.MSHData;
using static ElveBex.DraroTro.MShConstants;
using ElveBex.DraroTro;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Sheets is marked NonSerialized, so runtime binary serialization skips it; everything else is
    /// carried by the auto-property backing fields and VerCodeLoaded.
    /// </summary>
    [Serializable]
    public class MShFullModel
    {
        /// <summary>
        /// Starts as null. SetCurVersion(int), ModelLoad(string) and VersionParametersToModelData
        /// read Versions without a null check, so it must be assigned before they run. CopyFModel
        /// does check for null.
        /// </summary>
        public MSHVersions Versions { get; set; } = null;
        public MShModel Model { get; set; } = new MShModel();
        public MSHStorage Storage { get; set; } = new MSHStorage();
        [NonSerialized]
        public Dictionary<string, (MShSheet MShSheet, int SheetInd)> Sheets = new Dictionary<string, (MShSheet MShSheet, int SheetInd)>();
        /// <summary>
        /// Set only by a clean ModelLoad that succeeded; a reload that keeps the sheets leaves it
        /// unchanged.
        /// </summary>
        public string VerCodeLoaded = null;

        /// <summary>
        /// CloneFModel uses this parameterless constructor; it starts with new Model, Storage and
        /// an empty Sheets table.
        /// </summary>
        public MShFullModel()
        {
        }
        /// <summary>
        /// Список имен листов в книге Excel по заданному коду Excel-книги. 
        /// Задан коеществующей группой с признаком Тип (0; 4; 5), для группы с признаком Тип =5: Имя_вкладки({значения измерения Режим}) 
        /// </summary>
        /// <param name="WrkBkCode">код Excel-книги</param>
        /// <returns></returns>
        public List<(string ShtName, MShDicValue Gn, string ModeValCode)> GetWrkBkSheetsName(string WrkBkCode)
        {
            // Each entry pairs the Excel sheet name with the group value that describes it, plus
            // the mode value code (null for sheets that are not split by mode).
            List<(string ShtName, MShDicValue Gn, string ModeValCode)> ret = new List<(string ShtName, MShDicValue Gn, string ModeValCode)>();
            // Selects the children of the workbook group in the MShGenHier hierarchy of the
            // General dictionary; after limit, Status holds (index into General.Values, value
            // code) pairs.
            MShSelection ShtNamesSel = new MShSelection(Model.General.ObjCode, new SelectionRule { OperationType = "CHILDS", HierCode = "MShGenHier", Values = new List<string> { WrkBkCode } });
            ShtNamesSel.limit(this, true);
            foreach ((int, string) i in ShtNamesSel.Status)
            {
                MShDicValue Gn = Model.General.Values[i.Item1];
                // The type is not filtered here: any child with a non-null AttrVals[3] gives at
                // least one entry, and the caller's switch decides what to do with each type.
                if (Gn.AttrVals[3] != null)
                {
                    // A type-5 group with a stored selection in AttrVals[5] becomes one sheet per
                    // selected mode value. For example, identifier "Plan" with mode values "M1"
                    // and "M2" gives "Plan_M1" and "Plan_M2". A type-5 group with no selection
                    // falls to the else branch and gives one sheet without a mode.
                    if (Convert.ToInt32(Gn.AttrVals[2]) == 5 && Gn.AttrVals[5] != null)
                    {
                        // If the selection cannot be parsed or limited, that group silently adds
                        // no further sheets; entries already added stay in the list.
                        try
                        {
                            MShSelection Sel_mode = JsonConvert.DeserializeObject<MShSelection>((string)Gn.AttrVals[5]);
                            Sel_mode.limit(this, true);
                            foreach ((int, string) ss in Sel_mode.Status)
                                ret.Add((((string)Gn.AttrVals[3]) + "_" + ss.Item2, Gn, ss.Item2));
                        }
                        catch { }
                    }
                    else
                        ret.Add((((string)Gn.AttrVals[3]), Gn, null));
                }
            }
            return ret;
        }

        /// <summary>
        /// Описание листа по заданному коду группы - описанию листа в книге Excel 
        /// </summary>
        /// <param name="ShtIdnt">код группы - описания листа</param>
        /// <param name="Sheet_i"></param>
        /// <returns></returns>
        public bool GetSheetByIdnt(string ShtIdnt, out (MShSheet MShSheet, int SheetInd) Sheet_i)
        {
            // Scans every entry rather than using the dictionary key. Each description's ObjCode
            // is turned back into an identifier through the model and compared case-sensitively;
            // the first match wins, and with no match the result is false and (null, -1).
            bool ret = false;
            Sheet_i = (null, -1);
            foreach (KeyValuePair<string, (MShSheet MShSheet, int SheetInd)> iDs in Sheets)
                if (Model.GetGnIdntByCode(iDs.Value.MShSheet.ObjCode) is string key && key.Equals(ShtIdnt))
                {
                    Sheet_i = iDs.Value;
                    ret = true;
                    break;
                }
            return ret;
        }
        /// <summary>
        /// Создать Excel-файл и записать данные.
        /// </summary>
        /// <param name="ExclWorkBk"></param>
        /// <param name="ProgsBar"></param>
        /// <param name="DvWrkBk"></param>
        /// <param name="BkDicDVCode"></param>
        /// <param name="IsSave"></param>
        /// <param name="RedrawMode"></param>
        /// <param name="ErrMessage"></param>
        /// <returns></returns>
        public int GenerateWrkBk(Excel.Workbook ExclWorkBk, MSHProgressBar ProgsBar, MShDicValue DvWrkBk, string BkDicDVCode, bool IsSave, int RedrawMode, out string ErrMessage)
        {
            // RedrawMode sets the steps. 0 rebuilds structure, fills data and may save. 1 rebuilds
            // and fills but never saves. 2 only refreshes data and may save. Any other value only
            // refreshes data.
            int ret = MshNoErrorCode;
            ErrMessage = null;

            MShActiveWorkBook AWB = Globals.ThisAddIn.ActiveWrkBook;
            MShActiveSheet AS = Globals.ThisAddIn.ActiveSheet;

            // A null workbook means a new file must be created. This flag also decides whether the
            // earlier sheet descriptions are collected.
            bool newWrkBk = ExclWorkBk == null;  //Признак создания файла 

            if (ProgsBar != null && (RedrawMode == 0 || RedrawMode == 1))
                ProgsBar.SetAction(8, " '" + DvWrkBk.ValName + "' " + BkDicDVCode + ": загрузка описания структуры в файл");

            // A workbook is only created in the structure modes 0 and 1. On failure, ret and
            // ErrMessage skip the filling and refreshing steps.
            if (newWrkBk && (RedrawMode == 0 || RedrawMode == 1))
                ret = Globals.ThisAddIn.GenerateExclWorkBk(Model.Vers, DvWrkBk, BkDicDVCode, out ExclWorkBk, out ErrMessage);

            //Сброс флагов и признаков в листах из Excel-файла 
            Dictionary<string, MShSheet> OldSheets = newWrkBk ? null : new Dictionary<string, MShSheet>();
            //Заполнение файла по заданному описанию
            if (ret == MshNoErrorCode && (RedrawMode == 0 || RedrawMode == 1))
                ret = FillWorkBookFile(DvWrkBk, BkDicDVCode, ExclWorkBk, OldSheets, out ErrMessage);

            //Заполнение файла данными
            if (ret == MshNoErrorCode)
            {
                // The second argument is true only when the structure was just rewritten in modes
                // 0 or 1.
                if (RedrawMode == 0 || RedrawMode == 1)
                    AWB.InitWorkBook(ExclWorkBk, true);
                else
                    AWB.InitWorkBook(ExclWorkBk, false);
                ret = AWB.WorkBook_Refresh(DvWrkBk, ProgsBar, newWrkBk, OldSheets, RedrawMode, out ErrMessage);
            }

            // Saving runs even after an earlier step failed. A failed save replaces the earlier
            // code and message; a successful save keeps them.
            if (IsSave && (RedrawMode == 0 || RedrawMode == 2))
            {
                string msg = null;
                int ret_1 = Globals.ThisAddIn.SaveExclWorkBk(ExclWorkBk, out msg);
                if (ret_1 != MshNoErrorCode)
                {
                    ret = ret_1;
                    ErrMessage = msg;
                }
            }
            return ret;
        }
        /// <summary>
        /// Синхронизировать Excel-книгу с данными. При IsSave = true записывать книгу на диск 
        /// </summary>
        /// <param name="Progsbar"></param>
        /// <param name="DvWrkBk"></param>
        /// <param name="BkDicDVCode"></param>
        /// <param name="NeedActive"></param>
        /// <param name="IsSave"></param>
        /// <param name="ErrMessage"></param>
        /// <returns></returns>
        public int SyncWrkBk(MSHProgressBar Progsbar, MShDicValue DvWrkBk, string BkDicDVCode, bool NeedActive, bool IsSave, out string ErrMessage)
        {
            int ret = MshNoErrorCode;
            ErrMessage = null;

            // With NeedActive false, no activation is tried and whichever workbook is active is
            // used. The versions list is always taken from the admin repository.
            if (!(NeedActive) || Globals.ThisAddIn.ActiveWrkBook.SetActiveWorkBook(Globals.ThisAddIn.RepositoryAdmin.Model.Vers, DvWrkBk, BkDicDVCode))
            {
                // Generation always runs on the admin repository, not on this instance. It uses
                // mode 0: full structure, data and optional save.
                ret = Globals.ThisAddIn.RepositoryAdmin.GenerateWrkBk(Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook(), Progsbar, DvWrkBk, BkDicDVCode, IsSave, 0, out ErrMessage);
            }
            else
            {
                // 7009 is returned when no open file matches the workbook and its dictionary
                // value.
                ret = 7009;
                ErrMessage = "Нет соответствующего открытого файла";
            }
            return ret;
        }
        //Заполнение листов в книге Excel по описанию структуры и сохранение описания книги
        private int FillWorkBookFile(MShDicValue DvWrkBk, string BkDicDVCode, Excel.Workbook ExclWorkBook, Dictionary<string, MShSheet> OldSheets, out string ErrMessage)
        {
            int ret = MshNoErrorCode;
            ErrMessage = null;
            MShActiveWorkBook AWB = Globals.ThisAddIn.ActiveWrkBook;
            MShActiveSheet AS = Globals.ThisAddIn.ActiveSheet;
            // With a null workbook, nothing is done and the no-error code is returned.
            if (ExclWorkBook != null)
            {
                AWB.ExcelWorkBook = ExclWorkBook;
                //Список Листов создаваемого Excel файла с описанием структуры 
                MShWrkBook ShtWrkBook;
                // New file: a fresh workbook description is built from copies of this model's
                // versions, model and storage. Sheets are not copied; they are written one by one
                // below.
                if (OldSheets == null)
                {
                    AWB.IndProp = -1;

                    ShtWrkBook = new MShWrkBook();
                    CopyFModel(ShtWrkBook, false);
                    ShtWrkBook.WrkBookCode = DvWrkBk.ValCode;
                    ShtWrkBook.FileName = ExclWorkBook.Name;
                    // The current-value data item is named from the group's identifier. For
                    // example, AttrVals[3] = "Region" gives "#MSH#_Region_CURVAL".
                    ShtWrkBook.WrkBookDicDataCode = BkDicDVCode == null ? null : "#MSH#_" + ((string)DvWrkBk.AttrVals[3]) + "_CURVAL";
                    ShtWrkBook.WrkBookDicDVCode = BkDicDVCode;
                    // The dictionary value is written into the data item only for DicValue-type
                    // workbook groups, and only if the copied model already has that item.
                    if (BkDicDVCode != null && Convert.ToInt32(DvWrkBk.AttrVals[2]) == (int)MShDicValTypes.DicValue &&
                            ShtWrkBook.Model.Data.TryGetValue(ShtWrkBook.WrkBookDicDataCode, out MShData cds))
                    {
                        cds.SetValue(BkDicDVCode);
                    }
                }
                else
                {
                    // Existing file: the workbook description gets fresh clones of this model's
                    // model, storage and versions. SomeModel keeps the previous model so its
                    // values can be carried over below.
                    ShtWrkBook = AWB.WrkBook;
                    var SomeModel = ShtWrkBook.Model;
                    ShtWrkBook.Model = Model.Clone();
                    ShtWrkBook.Storage = Storage.Clone();
                    ShtWrkBook.Versions = Versions.Clone();
                    ShtWrkBook.FileName = ExclWorkBook.Name;
                    // The current dictionary value item and each MainParList item are copied from
                    // the previous model, so workbook-specific parameter values survive the model
                    // replacement.
                    if (ShtWrkBook.WrkBookDicDataCode != null)
                    {
                        if (SomeModel.Data.TryGetValue(ShtWrkBook.WrkBookDicDataCode, out MShData cds))
                            ShtWrkBook.Model.Data[ShtWrkBook.WrkBookDicDataCode] = cds;
                    }
                    if (ShtWrkBook.MainParList != null)
                    {
                        foreach (string s in ShtWrkBook.MainParList)
                            if (s != null && SomeModel.Data.TryGetValue(s, out MShData cds))
                                ShtWrkBook.Model.Data[s] = cds;
                    }
                }

                //Условие доступа к описанию листа и его заполнению  
                (MShSheet MShSheet, int SheetInd) Sheet_i1 = (null, -1);
                (MShSheet MShSheet, int SheetInd) Sheet_i2 = (null, -1);

                Excel.Worksheet Sht = null;
                MShSheet NewSheet = null;  //Описание листа, заполняемого по умолчанию 
                MShSheet SrcSheet;  //Исходное описание листа

                // The sheet list comes from the workbook's own copy of the model, not from this
                // instance.
                List<(string ShtName, MShDicValue Gn, string ModeValCode)> ShtNames = ShtWrkBook.GetWrkBkSheetsName(DvWrkBk.ValCode);
                foreach (var ss in ShtNames)
                {
                    // Only group, mode group and report-journal values are handled; other types
                    // are passed over without changing ret.
                    switch (Convert.ToInt32(ss.Gn.AttrVals[2]))
                    {
                        case (int)MShDicValTypes.Group:
                        case (int)MShDicValTypes.ModeGroup:
                            {
                                // The admin repository takes the description from Sheets by
                                // identifier or loads it, then works on a clone. Setting
                                // ShtDicDVCode for each mode sheet therefore leaves the
                                // repository's own description unchanged.
                                if (this == Globals.ThisAddIn.RepositoryAdmin)
                                {
                                    string ShtIdnt = Convert.ToString(ss.Gn.AttrVals[3]);
                                    if (!Sheets.TryGetValue(ShtIdnt, out Sheet_i1))
                                        ret = Globals.ThisAddIn.Loader.LoadSheetOpn2(this, ss.Gn.ValCode, out SrcSheet, out ErrMessage);
                                    else
                                        SrcSheet = Sheet_i1.MShSheet;

                                    NewSheet = SrcSheet.Clone();
                                }
                                else
                                {
                                    // Other models must already hold the description under the
                                    // full sheet name, mode suffix included; if not, 9029 is
                                    // returned. Here the stored object itself is filled, not a
                                    // copy.
                                    if (!Sheets.TryGetValue(ss.ShtName, out Sheet_i2))
                                    {
                                        ret = 9029;
                                        ErrMessage = "Файл не содержит описания листа";
                                    }
                                    else
                                        NewSheet = Sheet_i2.MShSheet;
                                }

                                // Only for an existing file, and only if the sheet could be
                                // initialised: a copy of its current description is kept for the
                                // refresh. A null entry marks a sheet that has to be rebuilt in
                                // full.
                                if (ret == MshNoErrorCode && OldSheets != null && AS.MSHInitSheet(ExclWorkBook, ss.ShtName, false))
                                {
                                    if (!NewSheet.RebuildSheet)
                                        OldSheets[ss.ShtName] = AS.Sheet.Clone();
                                    else
                                        OldSheets[ss.ShtName] = null;
                                }

                                // ShtDicDVCode gets the mode value, or null for plain groups.
                                // IsInitAllow is turned off while the sheet is written and turned
                                // back on afterwards.
                                if (ret == MshNoErrorCode && ss.ShtName != null && NewSheet != null)
                                {
                                    NewSheet.ShtDicDVCode = ss.ModeValCode;
                                    AS.IsInitAllow = false;
                                    ret = FillNewSheet(ExclWorkBook, ss.ShtName, NewSheet, out ErrMessage);
                                    AS.IsInitAllow = true;
                                }

                                break;
                            }
                        case (int)MShDicValTypes.WrkBkRepJrn:
                            {
                                // AttrVals[10] holds the report definition as JSON; one that
                                // cannot be parsed is skipped without an error.
                                if (ss.Gn.AttrVals[10] != null)
                                {
                                    MSHReport Rprt;
                                    try
                                    {
                                        Rprt = JsonConvert.DeserializeObject<MSHReport>(Convert.ToString(ss.Gn.AttrVals[10]));
                                        if (Rprt.SheetTable != null)
                                            Rprt.SheetTable.SheetTableName = Rprt.FormulaIdent;
                                    }
                                    catch
                                    {
                                        Rprt = null;
                                    }
                                    if (Rprt != null)
                                    {
                                        if ((ret = Globals.ThisAddIn.TryGetStorage(ShtWrkBook, out MSHStorage storage, out ErrMessage)) == MshNoErrorCode)
                                        {
                                            MSHReport Report_0;
                                            // An existing sheet is looked up: the pivot sheet if
                                            // the report has a pivot, otherwise the table sheet.
                                            // The report stored in that sheet's properties becomes
                                            // Report_0, which is passed to the pivot chart step.
                                            if ((Sht = Globals.ThisAddIn.GetSheet(ExclWorkBook, Rprt.SheetPivot != null ? Rprt.SheetPivot.PivotSheetName : Rprt.SheetTable?.SheetName)) != null)
                                                Report_0 = Globals.ThisAddIn.LoadReportFromProperties(Sht, -1).Item1;
                                            else
                                                Report_0 = null;

                                            // Sht is passed by ref, so the refresh can replace the
                                            // sheet; the next steps use the returned one.
                                            ret = Rprt.RefreshReportMainSheet(storage.DBCode, ExclWorkBook, ref Sht, out ErrMessage);
                                            if (ret == MshNoErrorCode && Sht != null)
                                                ret = Rprt.FillReportMainSheet(storage, Sht, ShtWrkBook, out ErrMessage);
                                            // The pivot chart is set only when a pivot table name
                                            // is given and the storage has a non-empty DB code.
                                            if (ret == MshNoErrorCode &&
                                                    Rprt.SheetPivot != null && !string.IsNullOrEmpty(Rprt.SheetPivot.PivotTableName) &&
                                                    (storage.DBCode is string s) && s.Count() > 0)
                                                ret = Rprt.SetExcelPivotChart(storage.DBCode, Report_0, out ErrMessage);
                                            // The report is written back to the sheet properties,
                                            // so the next run can load it as Report_0.
                                            if (ret == MshNoErrorCode && Sht != null)
                                                Globals.ThisAddIn.SaveReportToProperties(Sht, Rprt, -1);
                                        }
                                    }
                                }
                                break;
                            }
                    }
                    // The first failing sheet or report stops the loop, and its code is returned.
                    if (ret != MshNoErrorCode) break;
                }

                // The workbook description is saved only if every sheet and report succeeded.
                if (ret == MshNoErrorCode)
                    AWB.SaveWorkBook(ShtWrkBook);
            }
            return ret;
        }

        //Создание листа и добавление в него области по указанному описанию MSht
        public int FillNewSheet(Excel.Workbook ExclWorkBook, string SheetName, MShSheet MSht, out string ErrMessage)
        {
            // Always returns the no-error code; a null SheetName makes the method do nothing.
            int ret = MshNoErrorCode;
            ErrMessage = null;
            MShActiveSheet AS = Globals.ThisAddIn.ActiveSheet;
            if (ret == MshNoErrorCode && SheetName != null)
            {
                // A missing sheet is created. An existing sheet is made active; if looking it up
                // by name throws, a new sheet is created without that name.
                if (!Globals.ThisAddIn.IsSheetExists(ExclWorkBook, SheetName))
                    AS.NewSheet(ExclWorkBook, SheetName);
                else
                {
                    try
                    {
                        AS.ActSheet = ExclWorkBook.Sheets[SheetName];
                    }
                    catch
                    {
                        AS.NewSheet(ExclWorkBook, null);
                    }
                }
                // The description is saved on whichever sheet is active at this point; IsInitAllow
                // is then turned back on.
                AS.SaveSheet(MSht);
                AS.IsInitAllow = true;
            }
            return ret;
        }

        //Установка кода Справочника-значения для книги Excel. Параметр книги меняется автоматически 
        public int WrkBkSetDicDVCode(string NewDicDVCode, out string ErrMessage)
        {
            // Works on the active workbook's description, not on this instance. Each failed check
            // gives 9999 with the message "Error".
            int ret = MshNoErrorCode;
            ErrMessage = null;
            MShActiveWorkBook AWB = Globals.ThisAddIn.ActiveWrkBook;
            if (NewDicDVCode != null && AWB != null && AWB.WrkBook != null)
            {
                MShFullModel oldFM = AWB.WrkBook;
                MShDicValue DvWrkBkG = oldFM.Model.GetGnByCode(AWB.WrkBook.WrkBookCode);
                // The new code is accepted only for a DicValue-type workbook group whose
                // AttrVals[4] names a dictionary in the model, and only if the code is one of that
                // dictionary's values.
                if (DvWrkBkG != null && Convert.ToInt32(DvWrkBkG.AttrVals[2]) == (int)MShDicValTypes.DicValue &&
                    DvWrkBkG.AttrVals[4] != null && oldFM.Model.Dictionaries.TryGetValue(Convert.ToString(DvWrkBkG.AttrVals[4]), out MShDictionary dic))
                {
                    int i = dic.Values.FindIndex(v => NewDicDVCode.Equals(v.ValCode));
                    if (i >= 0)
                    {
                        AWB.WrkBook.WrkBookDicDVCode = NewDicDVCode;
                        // The workbook parameter is the current-value data item; its value follows
                        // the new code when the item exists.
                        if (oldFM.Model.Data.TryGetValue(AWB.WrkBook.WrkBookDicDataCode, out MShData dsc))
                            dsc.SetValue(NewDicDVCode);
                    }
                    else
                    {
                        ret = 9999;
                        ErrMessage = "Error";
                    }

                }
                else
                {
                    ret = 9999;
                    ErrMessage = "Error";
                }
            }
            else
            {
                ret = 9999;
                ErrMessage = "Error";
            }

            // The workbook description is saved only after a successful change.
            if (ret == MshNoErrorCode)
                AWB.SaveWorkBook(AWB.WrkBook);
            return ret;
        }
        /// <summary>
        /// Лист для вывода таблиц с данными (запрос к справочнику объектов)
        /// </summary>
        /// <param name="IsRefresh">Перестроить полностью</param>
        public void SetDataTableSheet(bool IsRefresh)
        {
            MShArea DataTableArea;
            MShData DataTable;
            
            // The group code comes from the application settings; if the model has no identifier
            // for it, nothing happens.
            string GnRprtsDataCode = Properties.Settings.Default.GnTableDataGroupCode;
            string GnRprtsDataIdnt = Model.GetGnIdntByCode(GnRprtsDataCode);
            if (GnRprtsDataIdnt != null)
            {
                bool isnew = false;
                MShSheet GnRprtsSheet;
                // A missing sheet description is created under the group identifier with index -1,
                // and marked new so its areas are built now.
                if (Sheets.TryGetValue(GnRprtsDataIdnt, out var Sheet_i))
                    GnRprtsSheet = Sheet_i.MShSheet;
                else
                {
                    GnRprtsSheet = new MShSheet("TableDataGroup", GnRprtsDataCode);
                    Sheets[GnRprtsDataIdnt] = (GnRprtsSheet, -1);
                    isnew = true;
                }
                // Areas are rebuilt only for a new sheet or when IsRefresh is set. The rebuild
                // uses DataTableValue entries that have a definition in AttrVals[5].
                if (isnew || IsRefresh)
                {
                    GnRprtsSheet.Areas.Clear();
                    foreach (MShDicValue Gr in Model.General.Values)
                        if (Convert.ToInt32(Gr.AttrVals[2]) == (int)MShDicValTypes.DataTableValue && Gr.AttrVals[5] != null)
                        {
                            try
                            {
                                // The value's own area object is reused and bound to this model
                                // and to the table-data sheet.
                                DataTableArea = Gr.TableDataArea;
                                DataTableArea.FModel = this;
                                DataTableArea.FormulaIdent = Convert.ToString(Gr.AttrVals[3]);
                                DataTableArea.ShtCode = GnRprtsDataCode;
                                DataTableArea.ShtIdnt = GnRprtsDataIdnt;
                                // The area's data comes from the model data item named by the
                                // value's identifier, and only when that item holds a table.
                                if (Model.Data.TryGetValue((string)(Gr.AttrVals[3]), out DataTable) && DataTable.DataTable != null)
                                {
                                    if (DataTableArea.ExecData == null)
                                        DataTableArea.ExecData = new MShAreaExecData();
                                    DataTableArea.ExecData.ArData = DataTable.DataTable;
                                }
                                GnRprtsSheet.Areas.Add(DataTableArea);
                            }
                            catch { }
                        }
                }
            }
        }

        public int RunTask(MShWrkBook WrkBk, MShDicValue Gn, MSHProgressBar PrgsBar, out string ErrMessage)
        {
            int ret = 0;
            ErrMessage = null;
            MShDictionary MGen = Model.General;

            MShDicValue Action;
            string s;
            MshTaskAction TaskAct;

            // One progress counter is shared by all actions through ref, so it keeps counting
            // across the whole task.
            int progrsval = -1;

            // Active areas are collected once for the given workbook, or for the admin repository
            // if none is given, and passed to every action.
            List<(MShArea Area, MShSheet Sheet, MShWrkBook WrkBook, Excel.Worksheet ExWrkSht, Excel.Workbook ExWrkBk)> areaActiveCollection =
                Globals.ThisAddIn.WorkBooks.GetActiveAreas((WrkBk != null ? WrkBk : Globals.ThisAddIn.RepositoryAdmin), false);

            // The task's children are selected in the MShGenHier hierarchy. They run in the order
            // of Status.
            MShSelection TaskSel = new MShSelection(Model.General.ObjCode,
                new SelectionRule
                {
                    Action = "TO",
                    OperationType = "CHILDS",
                    IsIcl = false,
                    HierCode = "MShGenHier",
                    Values = new List<string> { Gn.ValCode }
                });
            TaskSel.limit(this, true);

            foreach ((int, string) i in TaskSel.Status)
            {
                // Cancellation is read from the ribbon's progress bar, and only when a progress
                // bar is passed. A cancelled iteration sets 7044 without breaking, so each
                // remaining child goes through this check again.
                if (PrgsBar == null || !Globals.Ribbons.MShRibbon.PrgsBar.IsCanceling())
                {
                    Action = MGen.Values[i.Item1];

                    // Plain actions are parsed from their JSON in AttrVals[5]. Group-of-operations
                    // children go to RunGroup with no selection dialog.
                    if (!(Convert.ToInt32(Action.AttrVals[2]) == (int)MShDicValTypes.GroupActions)) // Группа операций проверяется до запуска задачи
                    {
                        if ((s = (string)Action.AttrVals[5]) != null)
                        {
                            try
                            {
                                // The action's code, name and type come from the dictionary value,
                                // not from the JSON.
                                TaskAct = JsonConvert.DeserializeObject<MshTaskAction>(s);
                                TaskAct.ObjCode = Action.ValCode;
                                TaskAct.ObjName = (string)Action.AttrVals[1];
                                TaskAct.GnType = Convert.ToInt32(Action.AttrVals[2]);
                            }
                            catch
                            {
                                TaskAct = null;
                            }

                            // An action that cannot be parsed is skipped, and ret keeps the
                            // previous result.
                            if (TaskAct is MshTaskAction)
                            {
                                ret = TaskAct.ActionRun(this, areaActiveCollection, WrkBk, PrgsBar, ref progrsval, out ErrMessage);
                            }
                            if (ret != MshNoErrorCode) break;
                        }
                    }
                    else
                    {
                        ret = RunGroup(WrkBk, Action, false, PrgsBar, out ErrMessage);
                        if (ret != MshNoErrorCode) break;
                    }
                }
                else
                {
                    ret = 7044;
                    ErrMessage = "Задание прервано";
                }
            }

            return ret;
        }

        public int RunGroup(MShWrkBook WrkBk, MShDicValue Gn, bool IsActnSelect, MSHProgressBar PrgsBar, out string ErrMessage)
        {
            int ret = MshNoErrorCode;
            ErrMessage = null;

            MShDictionary GrpMGen = null;

            // AttrVals[5] holds the selection of values the group iterates over; without it the
            // result is 7041.
            if (Gn.AttrVals[5] != null)
            {
                MShSelection GrpSel = null;
                try
                {
                    GrpSel = JsonConvert.DeserializeObject<MShSelection>((string)Gn.AttrVals[5]);
                    GrpSel.limit(this, true);
                    // With IsActnSelect set, a dialog lets the user narrow the selected values,
                    // with the progress bar hidden meanwhile, so PrgsBar must not be null here.
                    // Closing the dialog without a choice gives 9999.
                    if (IsActnSelect)
                    {
                        SelectDV SelDVfrm = new SelectDV(this, GrpSel, -1, false, false, GrpSel.Status.Select(s => s.Item2).ToList(), "Выбор операций для выполнения");
                        PrgsBar.Hide();
                        SelDVfrm.ShowDialog();
                        if (SelDVfrm.SelectedDicInd != null)
                            GrpSel.Status = GrpSel.Status.Where(sw => SelDVfrm.SelectedDicInd.Contains(sw.Item1)).ToList();
                        else
                            ret = 9999;
                        PrgsBar.Unhide();
                    }
                    // An empty selection, whether from the start or after the dialog, gives 7041.
                    if (!(GrpSel.Status.Count() > 0))
                    {
                        ret = 7041;
                        ErrMessage = "У группы операций не задан отбор";
                    }
                    else
                        GrpMGen = (WrkBk != null ? WrkBk : this).Model.Dictionaries[GrpSel.DicCode];
                }
                catch (Exception e)
                {
                    ret = 7041;
                    ErrMessage = "У группы операций не задан отбор: " + e.Message;
                }

                if (ret == MshNoErrorCode)
                {
                    // The group's operations are its children in the hierarchy named in the
                    // settings.
                    MShSelection TaskSel = new MShSelection(Model.General.ObjCode, new SelectionRule
                    {
                        Action = "TO",
                        OperationType = "CHILDS",
                        HierCode = Properties.Settings.Default.GnHierCode,
                        Values = new List<string> { Gn.ValCode }
                    });
                    TaskSel.limit(this, true);
                    int TasksCount = TaskSel.Status.Count();
                    if (TasksCount > 0)
                    {
                        MshTaskAction[] TasksArray = new MshTaskAction[TasksCount];
                        //Создание массива операций и установка ссылок 
                        for (int i = 0; i < TasksCount && ret == MshNoErrorCode; i++)
                        {
                            try
                            {
                                MShDicValue Action = Model.General.Values[TaskSel.Status[i].Item1];
                                if (Action.AttrVals[5] != null)
                                {
                                    TasksArray[i] = JsonConvert.DeserializeObject<MshTaskAction>((string)Action.AttrVals[5]);
                                    TasksArray[i].ObjCode = Action.ValCode;
                                    TasksArray[i].ObjName = (string)Action.AttrVals[1];
                                    TasksArray[i].GnType = Convert.ToInt32(Action.AttrVals[2]);
                                    if (TasksArray[i].MeasCopy != null)
                                    {
                                        if (TasksArray[i].MeasCopy.IsOnLineCopy)
                                        {
                                            if (PrgsBar != null && PrgsBar.IsCanceling())
                                            {
                                                ErrMessage = "Задание прервано";
                                                return 7044;
                                            }
                                            PrgsBar?.SetAction(7, "'" + Gn.ValName + "': инициализация");
                                            ret = TasksArray[i].MeasCopy.MeasCopy_Init(this, TasksArray[i].ObjCode, GrpSel, out ErrMessage);
                                        }
                                        else
                                        {
                                            ret = 9027;
                                            ErrMessage = "Группа должна содержать только Online профили копирования";
                                        }
                                    }
                                    else
                                    {
                                        ret = 9014;
                                        ErrMessage = "Ошибка в настройке операции";
                                    }
                                }
                                else
                                {
                                    ret = 9014;
                                    ErrMessage = "Ошибка в настройке операции";
                                }
                            }
                            catch (Exception e)
                            {
                                ret = 9014;
                                ErrMessage = "Ошибка в настройке операции: " + e.Message;
                            }
                        }

                        if (ret == MshNoErrorCode)
                        {
                            // Second phase: the Excel calculation mode is saved here and restored
                            // after all runs. For each selected value, every operation runs in
                            // order. For example, 2 values and 3 operations give 6 runs: V1
                            // op1..op3, then V2 op1..op3.
                            Excel.XlCalculation ec = Globals.ThisAddIn.Application.Calculation;

                            foreach ((int, string) i in GrpSel.Status)
                            {
                                if (GrpMGen != null)
                                    PrgsBar?.SetAction(7, "'" + Gn.ValName + ": " + GrpMGen.Values[i.Item1].ValName + "'");

                                for (int j = 0; j < TasksCount && ret == MshNoErrorCode; j++)
                                {
                                    if (PrgsBar != null && PrgsBar.IsCanceling())
                                    {
                                        ErrMessage = "Задание прервано";
                                        ret = 7044;
                                        break;
                                    }
                                    // Each run gets the current value's code.
                                    ret = TasksArray[j].MeasCopy.MeasCopy_Run(false, i.Item2, out ErrMessage);
                                }
                                if (ret != MshNoErrorCode)
                                    break;
                            }
                            Globals.ThisAddIn.Application.Calculation = ec;
                        }

                        // Third phase: each operation is finalised, but only if every run
                        // succeeded. Cancellation before or between finalisations returns 7044.
                        if (ret == MshNoErrorCode)
                        {
                            if (PrgsBar != null && PrgsBar.IsCanceling())
                            {
                                ErrMessage = "Задание прервано";
                                return 7044;
                            }
                            //Для каждой операции завершить выполнения Copy_Run
                            for (int i = 0; i < TasksCount && ret == MshNoErrorCode; i++)
                            {
                                if (PrgsBar != null && PrgsBar.IsCanceling())
                                {
                                    ErrMessage = "Задание прервано";
                                    return 7044;
                                }
                                PrgsBar?.SetAction(7, "'" + Gn.ValName + "': завершение");
                                TasksArray[i].MeasCopy.MeasCopy_Finalise();
                            }
                        }
                    }
                    else
                    {
                        ret = 7043;
                        ErrMessage = "У группы операций не заданы операции";
                    }
                }
            }
            else
            {
                ret = 7041;
                ErrMessage = "У группы операций не задан отбор";
            }
            return ret;
        }

        public int RunShtTask(MShWrkBook WrkBk, List<string> GnCodeList, out string ErrMessage) 
        {
            // Codes are looked up in the workbook's General dictionary, so WrkBk must not be null.
            // The task still runs against this model's hierarchy.
            MShDictionary MGen = WrkBk.Model.General;
            MShDicValue Gn;
            int ind;
            int ret = MshNoErrorCode;
            ErrMessage = null;
            // A single progress bar session spans all codes, and it is stopped whether they
            // succeed or fail.
            Globals.Ribbons.MShRibbon.PrgsBar.Start(1, null);
            if (GnCodeList != null)
            {
                foreach (string GnCode in GnCodeList)
                {
                    // Codes not found are skipped. Values that are neither tasks nor operation
                    // groups are ignored. Groups run with the selection dialog.
                    if ((ind = MGen.Values.FindIndex(g => g.ValCode.Equals(GnCode))) >= 0)
                    {
                        Gn = MGen.Values[ind];
                        if (Convert.ToInt32(Gn.AttrVals[2]) == (int)MShDicValTypes.Task) //Задача
                            ret = RunTask(WrkBk, Gn, Globals.Ribbons.MShRibbon.PrgsBar, out ErrMessage);
                        else if (Convert.ToInt32(Gn.AttrVals[2]) == (int)MShDicValTypes.GroupActions) //Группа операций
                            ret = RunGroup(WrkBk, Gn, true, Globals.Ribbons.MShRibbon.PrgsBar, out ErrMessage);
                        if (ret != MshNoErrorCode) break;
                    }
                }
            }
            Globals.Ribbons.MShRibbon.PrgsBar.Stop();
            return ret;
        }
        /// <summary>
        /// Загрузить данные и метаданные в модель
        /// </summary>
        /// <param name="VersCode"></param>
        /// <param name="Lang"></param>
        /// <param name="ErrMessage"></param>
        /// <param name="NeedClean">Очистить все коллеции модели до загрузки</param>
        /// <returns></returns>
        public int ModelLoad(string VersCode, string Lang, out string ErrMessage, bool NeedClean = false)
        {
            int ret = MshNoErrorCode;
            ErrMessage = null;
            // An unknown version code loads nothing, and the no-error code is returned.
            var indver = Versions.Values.FindIndex(v => VersCode.Equals(v.ValCode));
            if (indver >= 0)
                ret = ModelLoad(Versions.Values[indver], Lang, out ErrMessage, NeedClean);
            return ret;
        }
        /// <summary>
        /// Загрузить данные и метаданные в модель
        /// </summary>
        /// <param name="Vers"></param>
        /// <param name="Lang"></param>
        /// <param name="ErrMessage"></param>
        /// <param name="NeedClean">Очистить все коллеции модели до загрузки</param>
        /// <returns></returns>
        public int ModelLoad(MShDicValue Vers, string Lang, out string ErrMessage, bool NeedClean = false)
        {
            // Model.Vers is switched even if the load that follows fails.
            SetCurVersion(Vers);
            int ret = Model.ModelLoadOpn(this, Lang, out ErrMessage, false, NeedClean);
            // Sheets are cleared and VerCodeLoaded is set only on a clean load that succeeded. The
            // data table sheet is built from the stored table-data areas on every load that
            // succeeded; a load that keeps the sheets (the development model's reload) rebuilds it.
            if (ret == MshNoErrorCode & NeedClean)
            {
                Sheets.Clear();
                SetDataTableSheet(false); //Добавить лист таблиц с данными юнитов описания листов
                VerCodeLoaded = Vers.ValCode;
            }
            else if (ret == MshNoErrorCode)
                SetDataTableSheet(true);
            return ret;
        }
        public void SetCurVersion(int VerInd)
        {
            // The development repository picks the version by index from the admin repository's
            // list; any other instance uses its own list.
            if (this == Globals.ThisAddIn.RepositoryDev)
                SetCurVersion(Globals.ThisAddIn.RepositoryAdmin.Versions.Values[VerInd]);
            else
                SetCurVersion(Versions.Values[VerInd]);
        }
        public void SetCurVersion(MShDicValue Vers)
        {
            Model.Vers = Vers;
        }

        public string GetFirstLastValue(string DefDicCode, string Args, bool IsFirst, MShError Err)
        {
            // Args is split on ':', ',' or ';'. One part names a saved selection in DefDicCode's
            // dictionary. Two parts give dictionary identifier and selection. Three parts add an
            // attribute identifier. For example, "Regions:Active:Name" returns the Name attribute
            // of the first or last selected value.
            string ret = null;
            if (Args != null)
            {
                int AttrInd = -1;
                MShDictionary Dic = null;
                MShSelection Sel = null;
                char[] chrs = new char[] { ':', ',', ';' };
                string[] ArgArray = Args.Split(chrs);
                string SelArgs = null;
                // If no form matches (wrong part count, unknown dictionary or attribute), the
                // result is null and Err is left unchanged.
                if (ArgArray.Count() == 1 && DefDicCode != null && Model.Dictionaries.TryGetValue(DefDicCode, out Dic))
                {
                    SelArgs = ArgArray[0].Trim();
                }
                else
                {
                    string k;
                    if (ArgArray.Count() == 2 && (k = Model.GetCodeByIdnt(ArgArray[0].Trim())) != null && Model.Dictionaries.TryGetValue(k, out Dic))
                    {
                        SelArgs = ArgArray[1].Trim();
                    }
                    else
                    {
                        if (ArgArray.Count() == 3 && (k = Model.GetCodeByIdnt(ArgArray[0].Trim())) != null && Model.Dictionaries.TryGetValue(k, out Dic) &&
                            (AttrInd = Dic.AttrList.FindIndex(a => a.FormulaIdent.Equals(ArgArray[2].Trim()))) >= 0)
                        {
                            SelArgs = ArgArray[1].Trim();
                        }
                    }
                }
                if (SelArgs != null)
                {
                    // Err receives the selection's error through out, so it must not be null. A
                    // null selection then overwrites that error with 5026.
                    if ((Sel = Dic.GetSavedSelection(this, SelArgs, true, out Err.ErrCode, out Err.ErrMessage)) != null)
                    {
                        int statcount;
                        if ((statcount = Sel.Status.Count()) > 0)
                        {
                            // Without an attribute the value code is returned; otherwise the
                            // attribute value is returned. IsFirst picks Status[0] or the last
                            // element.
                            if (IsFirst && AttrInd < 0)
                                ret = Convert.ToString(Dic.Values[Sel.Status[0].Item1].ValCode);
                            else if (IsFirst && !(AttrInd < 0))
                                ret = Convert.ToString(Dic.Values[Sel.Status[0].Item1].AttrVals[AttrInd]);
                            else if (!IsFirst && AttrInd < 0)
                                ret = Convert.ToString(Dic.Values[Sel.Status[statcount - 1].Item1].ValCode);
                            else if (!IsFirst && !(AttrInd < 0))
                                ret = Convert.ToString(Dic.Values[Sel.Status[statcount - 1].Item1].AttrVals[AttrInd]);
                        }
                        else
                        {
                            Err.ErrCode = 5027;
                            Err.ErrMessage = "В отборе нет значений";
                        }
                    }
                    else
                    {
                        Err.ErrCode = 5026;
                        Err.ErrMessage = "Неверные аргументы при задании отбора:" + Args;
                    }
                }
            }
            return ret;
        }

        public MShArea GetAreaByCode(string AreaCode)
        {
            // Sheets are searched in dictionary order, and the first area whose ObjCode matches is
            // returned; null if none matches.
            MShArea ret = null;
            foreach (KeyValuePair<string, (MShSheet MShSheet, int SheetInd)> iDs in Sheets)
            {
                int i = iDs.Value.MShSheet.Areas.FindIndex(a => a.ObjCode.Equals(AreaCode));
                if (i >= 0)
                {
                    ret = iDs.Value.MShSheet.Areas[i];
                    break;
                }
            }
            return ret;
        }

        public MShSheet GetSheetByGnCode(string GnCode)
        {
            // Matches on the sheet description's ObjCode, not on the dictionary key; a null GnCode
            // always gives null.
            MShSheet ret = null;
            foreach (KeyValuePair<string, (MShSheet MShSheet, int SheetInd)> iDs in Sheets)
                if (GnCode != null && GnCode.Equals(iDs.Value.MShSheet.ObjCode))
                {
                    ret = iDs.Value.MShSheet;
                    break;
                }
            return ret;

        }

        public void VersionParametersToModelData()
        {
            if (Model != null)
            {
                string key;
                MShData a;
                // Attributes from index 1 are copied, bounded by the attribute list and the
                // current version's values. Model.Vers must already be set.
                for (int i = 1; i < Versions.AttrList.Count() && i < Model.Vers.AttrVals.Count(); i++)
                {
                    // Each parameter becomes a data item named "#MSH#" plus the attribute code.
                    // For example, attribute "Year" gives "#MSH#Year".
                    key = "#MSH#" + Versions.AttrList[i].ObjCode;
                    if (Model.Data.TryGetValue(key, out a))
                        a.SetValue(Model.Vers.AttrVals[i]);
                    else
                    {
                        // A missing item is created from the attribute's name, value type and
                        // dictionary. It is stored under FormulaIdent, which equals the key, so
                        // the next call updates it instead of adding another.
                        a = new MShData
                        {
                            ObjCode = key,
                            FormulaIdent = key,
                            ObjName = Versions.AttrList[i].ObjName,
                            DataType = 0,
                            ValType = Versions.AttrList[i].ObjectValType,
                            DicCode = Versions.AttrList[i].DicCode
                        };
                        a.SetValue(Model.Vers.AttrVals[i]);
                        Model.Data[a.FormulaIdent] = a;
                    }
                }
            }
        }

        public void CopyFModel(MShFullModel Dest, bool IsSheets)
        {
            // Versions and Model are cloned when present; Storage is cloned without a null check.
            Dest.Versions = Versions == null ? null : Versions.Clone();
            Dest.Model = Model == null ? null : Model.Clone();
            Dest.Storage = Storage.Clone();
            // Sheets are copied only on request, each description cloned with its index kept;
            // otherwise Dest keeps its own Sheets table.
            if (IsSheets)
                Dest.Sheets = Sheets == null ? null : Sheets.ToDictionary(d => d.Key, d => (d.Value.MShSheet.Clone(), d.Value.SheetInd));
        }

        public MShFullModel CloneFModel(bool IsSheets)
        {
            // The new model has an empty Sheets table unless IsSheets is set.
            MShFullModel ret = new MShFullModel();
            CopyFModel(ret, IsSheets);
            return ret;
        }

    }
}
