/*
 * Binds the add-in's MSH context to one Excel workbook: it holds the deserialized MShWrkBook model
 * and a reference to the Excel workbook, and finds that workbook again by its stored name when the
 * cached COM object no longer matches. The model is stored inside the workbook as a compressed
 * JSON custom XML part, and the id of that part lives in a custom document property whose 1-based
 * index is kept in IndProp. InitWorkBook reads the model back, or takes it from the add-in's
 * per-name cache, and SaveWorkBook writes it. The refresh methods walk the sheets whose element
 * attribute 2 is 4 or 5, reinitialising the single shared Globals.ThisAddIn.ActiveSheet object for
 * each sheet. Template refresh records snapshots of the old sheets, which WorkBookRedraw then uses
 * to carry data over. Each of these methods returns a numeric error code with a message, and 7044
 * when the progress bar is cancelled.
 */
using ElveBex;
using ElveBex.MSHData;
using ElveBex.SelectorElem;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Книга с открытым MSH - контекстом
    /// </summary>
    public class MShActiveWorkBook
    {
        /// <summary>
        /// открытая в Excel книга с открытым MSH - контекстом
        /// </summary>
        private string ExclWorkBookName = null;
        /// <summary>
        /// Cached COM reference. The ExcelWorkBook setter keeps it in step with ExclWorkBookName,
        /// so the workbook can be looked up again in Application.Workbooks by that name.
        /// </summary>
        private Excel.Workbook ExclWorkBook = null;
        /// <summary>
        /// Returns the cached workbook while its Name still equals the stored name; otherwise it
        /// looks the workbook up by the stored name. Any exception from the comparison or the
        /// lookup yields null, so callers must check the result. When the cached reference is null,
        /// no lookup is made and null is returned, which differs from the ExcelWorkBook getter.
        /// </summary>
        public Excel.Workbook GetExclWorkBook()
        {
            Excel.Workbook WrkBook = null;
            try
            {
                WrkBook = ExclWorkBook;
                if (WrkBook != null && ExclWorkBookName != null && !ExclWorkBookName.Equals(WrkBook.Name))
                    WrkBook = Globals.ThisAddIn.Application.Workbooks[ExclWorkBookName];
            }
            catch
            {
                WrkBook = null;
            }
            return WrkBook;
        }
        /// <summary>
        /// Getter: returns null when no name is stored. Otherwise it prefers the cached object when
        /// its name matches, and else indexes Application.Workbooks by the stored name without
        /// catching errors. Setter: stores the object and captures its current Name, or clears both
        /// for null.
        /// </summary>
        public Excel.Workbook ExcelWorkBook
        {
            get
            {
                Excel.Workbook WrkBook = null;
                if (!string.IsNullOrEmpty(ExclWorkBookName))
                {
                    if (ExclWorkBook != null && ExclWorkBookName.Equals(ExclWorkBook.Name))
                        WrkBook = ExclWorkBook; 
                    else
                        WrkBook = Globals.ThisAddIn.Application.Workbooks[ExclWorkBookName];
                }
                return WrkBook;
            }
            set
            {
                ExclWorkBook = value;
                if (ExclWorkBook != null)
                    ExclWorkBookName = ExclWorkBook.Name;
                else
                    ExclWorkBookName = null;
            }
        }

        /// <summary>
        /// MSH - книга ( теперь она весит в последнем excel файле)
        /// </summary>
        public MShWrkBook WrkBook = null;

        /// <summary>
        /// Разрешение на инициализацию MSH - Excel функциями
        /// </summary>
        public bool IsInitAllow = true;

        /// <summary>
        /// Индекс свойства MSH_WorkBook (начинается с 1 для коллекции Excel)
        /// </summary>
        public int IndProp = -1;

        /// <summary>
        /// Сохранение контекста MSH в специальную книгу (последний файл) 
        /// </summary>
        public void SaveWorkBook()
        {
            // Does nothing when no model is loaded.
            if (WrkBook != null)
                SaveWorkBook(WrkBook);
        }
        /// <summary>
        /// Сохранение контекста MSH в Excel файл
        /// </summary>
        /// <param name="WrkBk">книга</param>
        public void SaveWorkBook(MShWrkBook WrkBk)
        {
            if (WrkBk != null)
            {
                // Errors while saving are caught and shown to the user; the caller is not told.
                try
                {
                    DocumentProperties DocProps = GetExclWorkBook().CustomDocumentProperties;
                    CustomXMLPart pt;
                    // Wrapper layout: the 22-character opening "<MShWorkBook><![CDATA[", then the
                    // 16-character marker, then the compressed JSON, then the 17-character closing
                    // "]]></MShWorkBook>". InitWorkBook relies on these exact lengths when it cuts
                    // the payload out.
                    string so = "<MShWorkBook><![CDATA[" + "#MSHCOMMPRESSED#" + DefaultFunctions.CompressString(JsonConvert.SerializeObject(WrkBk)) + "]]></MShWorkBook>";
                    string id = null;
                    // IndProp of 0 or more means a property was found or added earlier. Its value
                    // is the id of the previous XML part, which is deleted before the new part is
                    // added. Errors in this step, such as a missing property or part, are
                    // swallowed, so the new part is still written.
                    if (IndProp >= 0)
                    {
                        try
                        {
                            id = DocProps[IndProp].Value;
                            if (id != null)
                            {
                                pt = GetExclWorkBook().CustomXMLParts.SelectByID(id);
                                pt.Delete();
                            }
                        }
                        catch
                        {
                        }
                    }
                    pt = GetExclWorkBook().CustomXMLParts.Add(so);
                    id = pt.Id;
                    // On the first save for this workbook, the named string property is added and
                    // assumed to be appended last, so its 1-based index equals the new Count.
                    // Later saves only overwrite the stored id.
                    if (IndProp < 0)
                    {
                        DocProps.Add(MShConstants.WrkBkPropName, false, MsoDocProperties.msoPropertyTypeString, id);
                        IndProp = DocProps.Count;
                    }
                    else
                    {
                        DocProps[IndProp].Value = id;
                    }
                }
                catch (Exception Ex)
                {
                    MShMessage.MShError(9018, "Ошибка сохранения описания книги: " + Ex.Message, "ERROR");
                }
            }
        }
        /// <summary>
        /// Сохранение рабочей excel-книги
        /// </summary>
        /// <returns>код ошибки сохранения</returns>
        /// 
        public int SaveExclBook(out string ErrMessage)
        {
            ErrMessage = null;
            // Delegates to the add-in with the current Excel workbook, which is null if
            // GetExclWorkBook failed. The returned code and message come from SaveExclWorkBk.
            return Globals.ThisAddIn.SaveExclWorkBk(GetExclWorkBook(), out ErrMessage);
        }

        /// <summary>
        /// Активировать новый экземпляр МШ-контекста
        /// </summary>
        /// <param name="ExclWrkBk">книга Excel</param>
        public bool InitWorkBook(Excel.Workbook ExclWrkBk)
        {
            // Normal activation reuses the add-in's cached model for this workbook name when one
            // exists.
            return InitWorkBook(ExclWrkBk, false);
        }
        /// <summary>
        /// Активировать новый экземпляр МШ-контекста
        /// </summary>
        /// <param name="ExclWrkBk">книга Excel</param>
        public bool InitWorkBook(Excel.Workbook ExclWrkBk, bool IsReload)
        {
            // Set first so that ExclWorkBook.Name is available as the cache key below, and so the
            // Excel binding changes even when no model is found.
            ExcelWorkBook = ExclWrkBk;
            // The add-in keeps one (model, property index) pair per workbook name. Unless IsReload
            // forces a fresh read of the document, a cached pair is reused and the custom XML is
            // not parsed again.
            if (!IsReload && Globals.ThisAddIn.WorkBooks.WrkBooks.TryGetValue(ExclWrkBk.Name, out (MShWrkBook, int) WrkBk))
            {
                WrkBook = WrkBk.Item1;
                IndProp = WrkBk.Item2;
            }
            else
            {
                DocumentProperties DocProps = ExclWrkBk.CustomDocumentProperties;
                DocumentProperty Prop;
                bool IsProps = false;
                // Custom document properties are 1-based. Because of the assignment inside the
                // condition, IsProps ends true only when the loop stopped on a match; with zero
                // properties or no match it ends false.
                for (int i = 1; i <= DocProps.Count; i++)
                {
                    Prop = DocProps[i];
                    if (IsProps = Prop.Name.Equals(MShConstants.WrkBkPropName))
                    {
                        IndProp = i;
                        break;
                    }
                }
                if (IsProps)
                {
                    string id = DocProps[IndProp].Value;
                    string so = ExclWrkBk.CustomXMLParts.SelectByID(id).XML;
                    if (so != null)
                    {
                        try
                        {
                            // The offsets follow SaveWorkBook's wrapper: 22 characters of opening
                            // tag and CDATA start, then the 16-character marker. For a payload of
                            // N characters the whole string is 22 + 16 + N + 17 long, so
                            // Substring(38, length − 55) returns exactly those N characters.
                            // Without the marker the payload starts at 22 and is length − 39 long.
                            // Any substring, decompression or JSON error sets WrkBook to null.
                            bool IsComp = "#MSHCOMMPRESSED#".Equals(so.Substring(22, 16));
                            string decomp;
                            if (IsComp)
                                decomp = DefaultFunctions.DecompressString(so.Substring(38, so.Length - 17 - 22 - 16));
                            else
                                decomp = so.Substring(22, so.Length - 17 - 22);
                            WrkBook = JsonConvert.DeserializeObject<MShWrkBook>(decomp);
                            WrkBook.SetDataTableSheet(false);
                        }
                        catch
                        {
                            WrkBook = null;
                        }
                    }
                    if (WrkBook != null)
                    {
                        // Registers the freshly loaded model in the add-in cache under the
                        // workbook name, so the next non-reload InitWorkBook for this name skips
                        // parsing.
                        Globals.ThisAddIn.WorkBooks.WrkBooks[ExclWorkBook.Name] = (WrkBook, IndProp);
                        WrkBook.SetExclWrkBk(ExclWrkBk);
                        // Selects, in the general dictionary, the children of the configured
                        // dictionary code within the configured hierarchy. For each selected
                        // element whose attribute 2 is 26 and whose attribute 4 is set, the
                        // dictionary named by the element's own code is synchronised from the
                        // dictionary named in attribute 4. If either dictionary is missing from
                        // the model, that element is skipped.
                        MShSelection selection = new MShSelection(WrkBook.Model.General.ObjCode)
                        {
                            Rules = new System.Collections.Generic.List<SelectionRule>() { new SelectionRule()
                            {
                                Action = "TO", OperationType = "CHILD", IsIcl = false,
                                HierCode = ElveBex.Properties.Settings.Default.GnHierCode,
                                Values = new List<string>() { ElveBex.Properties.Settings.Default.DictionaryCode }
                            } }
                        };
                        selection.limit(this.WrkBook, true, null);
                        foreach ((int, string) ind_value in selection.Status)
                        {
                            MShDicValue DicVal = WrkBook.Model.General.Values[ind_value.Item1];
                            if (Convert.ToInt32(DicVal.AttrVals[2]) == 26 && DicVal.AttrVals[4] != null)
                            {
                                if (WrkBook.Model.Dictionaries.TryGetValue(Convert.ToString(DicVal.AttrVals[4]), out MShDictionary SyncDic) && WrkBook.Model.Dictionaries.TryGetValue(DicVal.ValCode, out MShDictionary Dic))
                                    Dic.DicCopySync(SyncDic);
                            }
                        }
                    }
                }
                else
                {
                    WrkBook = null;
                    IndProp = -1;
                }
            }

            // Runs for both cached and freshly loaded models: it writes the stored dictionary
            // value code back into the data entry named by WrkBookDicDataCode.
            if (WrkBook != null && WrkBook.WrkBookDicDataCode != null)
                WrkBook.Model.Data[WrkBook.WrkBookDicDataCode].Value = WrkBook.WrkBookDicDVCode;

            // The ribbon is refreshed with the result, including null when no context was found.
            Globals.Ribbons.MShRibbon.RibbonSet(WrkBook);

            return WrkBook != null;
        }
        /// <summary>
        /// Установить книгу из которой происходят все манипуляции (не обязательно акивная книга Excel)
        /// </summary>
        /// <param name="DvWrkBk">Словарный элемент в измерении "Рабочие книги"</param>
        /// <param name="DvCodeBkDic">Код словаря рабочих книг</param>
        /// <returns></returns>
        public bool SetActiveWorkBook(MShDicValue Vers, MShDicValue DvWrkBk, string DvCodeBkDic)
        {
            // Attribute 3 of the workbook element is passed to GetExcelFileName together with the
            // dictionary code and the version. The resulting name is then matched against the open
            // workbooks.
            string FileName = Globals.ThisAddIn.GetExcelFileName(false, (string)DvWrkBk.AttrVals[3], DvCodeBkDic, Vers);
            return SetActiveWorkBook(Vers, FileName);
        }
        /// <summary>
        /// Установить рабочую книгу по экцеловскому файлу
        /// </summary>
        /// <param name="Vers">Элемент измерения версия данных для контроля за совместимостью</param>
        /// <param name="FileName">полный путь к файлу</param>
        /// <returns></returns>
        public bool SetActiveWorkBook(MShDicValue Vers, string FileName)
        {
            // Compares the name case-insensitively with each open workbook's Name. A matching
            // workbook is activated even if the version check then fails. Only when a model is
            // loaded, and Vers is null or has the same ValCode as the model's version, does it
            // become this object's Excel workbook and the method return true. A file that is not
            // open returns false.
            bool BkActive = false;
            foreach (Excel.Workbook Bk in Globals.ThisAddIn.Application.Workbooks)
            {
                if (Bk.Name.ToUpper().Equals(FileName.ToUpper()))
                {
                    Bk.Activate();
                    if (WrkBook != null && (Vers == null || WrkBook.Model.Vers.ValCode.Equals(Vers.ValCode)))
                    {
                        ExcelWorkBook = Bk;
                        BkActive = true;
                        break;
                    }
                }
            }
            return BkActive;
        }

        /// <summary>
        /// Обновление шаблонов (DataTable) листов книги
        /// </summary>
        /// <param name="ProgsBar">индикатор выполнения</param>
        /// <returns></returns>
        public int WorkBkSheetsRefreshTemplates(MSHProgressBar ProgsBar, Dictionary<string, MShSheet> OldSheets, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;
            // Receives the code and message of SheetRefreshTemplates for each sheet.
            MShError err = new MShError();
            MShActiveSheet ActSheet = Globals.ThisAddIn.ActiveSheet;
            if (WrkBook != null)
            {
                bool IsNewSheet = false;
                // Each tuple is (sheet name, general-dictionary element, string). Only elements
                // whose attribute 2 is 4 or 5 are processed; others are passed over. The loop
                // stops at the first non-zero ErrCode.
                List<(string, MShDicValue, string)> Sheets = WrkBook.GetWrkBkSheetsName(WrkBook.WrkBookCode);
                int gn_type;
                bool IsUpdateFormulas = false;
                foreach ((string, MShDicValue, string) SheetName in Sheets)
                {
                    switch (gn_type = Convert.ToInt32(SheetName.Item2.AttrVals[2]))
                    {
                        case 4:
                        case 5:
                            Excel.Workbook Bk = GetExclWorkBook();
                            MShSheet TemplatSheet;
                            // IsUpdateFormulas becomes true when the worksheet already exists. If
                            // the worksheet is missing and a template sheet exists for the
                            // element's code, a clone of the template is used to create it, and
                            // IsUpdateFormulas then reflects whether FillNewSheet succeeded. A
                            // missing sheet without a template leaves IsUpdateFormulas false and
                            // ends in error 6001 below.
                            if (!(IsUpdateFormulas = Globals.ThisAddIn.IsSheetExists(Bk, SheetName.Item1)) && (TemplatSheet = WrkBook.GetSheetByGnCode(SheetName.Item2.ValCode)) != null)
                            {
                                TemplatSheet = TemplatSheet.Clone();
                                IsUpdateFormulas = (ErrCode = WrkBook.FillNewSheet(Bk, SheetName.Item1, TemplatSheet, out ErrMessage))==0;
                                IsNewSheet = true;
                            }
                            else
                                IsNewSheet = false;
                            if (ErrCode == 0)
                            {
                                // Reinitialises the shared active-sheet object on this sheet; if
                                // that fails, the result is also error 6001.
                                if (IsUpdateFormulas && ActSheet.MSHInitSheet(Bk, SheetName.Item1, true))
                                {
                                    // Snapshot bookkeeping for WorkBookRedraw. A new sheet, or one
                                    // flagged for rebuild, gets a null entry because there is no
                                    // previous layout. Otherwise the current sheet is cloned
                                    // before its templates change, but only when no entry exists
                                    // yet, so an earlier snapshot is kept.
                                    if (OldSheets != null)
                                    {
                                        if (IsNewSheet)
                                            OldSheets[SheetName.Item1] = null;
                                        else if (ActSheet.Sheet.RebuildSheet)
                                        {
                                            OldSheets[SheetName.Item1] = null;
                                            // A rebuild error skips the template refresh below.
                                            ErrCode = ActSheet.SheetRebuild(true, out ErrMessage);
                                        }
                                        else if (!OldSheets.TryGetValue(SheetName.Item1, out TemplatSheet))
                                            OldSheets[SheetName.Item1] = ActSheet.Sheet.Clone();
                                    }
                                    if(ErrCode==0)
                                    {
                                        ActSheet.SheetRefreshTemplates(ProgsBar, err);
                                        ErrCode = err.ErrCode;
                                        ErrMessage = err.ErrMessage;
                                    }
                                    // Cancellation is checked after each sheet and returns 7044 at
                                    // once, leaving the remaining sheets untouched.
                                    if (ProgsBar != null && ProgsBar.IsCanceling())
                                    {
                                        ErrMessage = "Задание прервано";
                                        return 7044;
                                    }
                                    if (ErrCode == 0)
                                    {
                                        // The refreshed sheet replaces the model's entry while
                                        // keeping the entry's second tuple item, and the sheet is
                                        // then saved.
                                        WrkBook.Sheets[SheetName.Item1] = (ActSheet.Sheet, WrkBook.Sheets[SheetName.Item1].Item2);
                                        ActSheet.SaveSheet();
                                    }
                                }
                                else
                                {
                                    ErrCode = 6001;
                                    ErrMessage = "Нет листа '" + SheetName.Item1 + "' или его мета данных листа";
                                }
                            }
                            break;
                    }
                    if (ErrCode != 0)
                        break;
                }
            }
            return ErrCode;
        }
        /// <summary>
        /// Перерисовка текущей книги: шаблонов (dataTable), с перенесением данных и рисованием формул
        /// </summary>
        /// <param name="DvWrkBk">словарный элемент в справочнике книги</param>
        /// <param name="ProgsBar">индикатор выполнения</param>
        /// <param name="IsNewFile">Это новый Excel-файл без сохраненного шаблона?</param>
        /// <param name="OldSheets">Старые листы (при их наличии)</param>
        /// <param name="RedrawMode">0 - все, 1 - только разметка с перенесением данных, 2 - только разметка</param>
        /// <returns></returns>
        public int WorkBook_Refresh(MShDicValue DvWrkBk, MSHProgressBar ProgsBar, bool IsNewFile, Dictionary<string, MShSheet> OldSheets, int RedrawMode, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;
            MShActiveSheet ActSheet = Globals.ThisAddIn.ActiveSheet;
            // When no element is given, it is looked up in the general dictionary by WrkBookCode.
            if(DvWrkBk==null)
                DvWrkBk = WrkBook.Model.General.Values.Find(g=> g.ValCode.Equals(WrkBook.WrkBookCode));
            // The name of the sheet active on entry is remembered because the per-sheet passes
            // below reinitialise the shared active-sheet object. It is restored by name at the
            // end, and only on success.
            string ActSheetName = ActSheet.ActSheet.Name;
            // Modes 0 and 1 call SetDataTableSheet(true) and run the template pass; mode 2 skips
            // both.
            if (RedrawMode == 0 || RedrawMode == 1)
                WrkBook.SetDataTableSheet(true);
            if (ProgsBar != null && ProgsBar.IsCanceling())
            {
                ErrMessage = "Задание прервано";
                return 7044;
            }
            MShError err = new MShError();
            if (ErrCode == 0)
            {
                if (RedrawMode == 0 || RedrawMode == 1)
                {
                    if (ProgsBar != null)
                        ProgsBar.SetAction(8, " '" + DvWrkBk.ValName + "' " + WrkBook.WrkBookDicDVCode + ": разметка шаблонов листов (включая перенос данных)");
                    // A new file has no previous layouts, so no snapshot dictionary is passed here
                    // and WorkBookRedraw also receives null. Otherwise a dictionary is ensured so
                    // that WorkBkSheetsRefreshTemplates can record the old sheets.
                    if (IsNewFile)
                        ErrCode = WorkBkSheetsRefreshTemplates(ProgsBar, null, out ErrMessage);
                    else
                    {
                        if (OldSheets == null)
                            OldSheets = new Dictionary<string, MShSheet>();
                        ErrCode = WorkBkSheetsRefreshTemplates(ProgsBar, OldSheets, out ErrMessage);
                    }
                    if (ProgsBar != null && ProgsBar.IsCanceling())
                    {
                        ErrMessage = "Задание прервано";
                        return 7044;
                    }
                }
                if (ErrCode == 0 && err.ErrCode == 0)
                {
                    ErrCode = WorkBookRedraw(DvWrkBk, ProgsBar, IsNewFile ? null : OldSheets, RedrawMode, out ErrMessage);
                    if (ProgsBar != null && ProgsBar.IsCanceling())
                    {
                        ErrMessage = "Задание прервано";
                        return 7044;
                    }

                }
                else if (ErrCode == 0)
                {
                    ErrCode = err.ErrCode;
                    ErrMessage = err.ErrMessage;
                }
            }
            if (ErrCode == 0)   // Восстановление активного листа
                ActSheet.MSHInitSheet(GetExclWorkBook().Sheets[ActSheetName], -1, false);
            return ErrCode;
        }
        /// <summary>
        /// Перерисовка книги
        /// </summary>
        /// <param name="DvWrkBk">словарный элемент в справочнике книги</param>
        /// <param name="ProgsBar">индикатор выполнения</param>
        /// <param name="OldSheets">Старые листы (если null - полная перерисовка)</param>
        /// <param name="RedrawMode">0 - все, 1 - только разметка с перенесением данных, 2 - только разметка</param>
        /// <returns></returns>
        public int WorkBookRedraw(MShDicValue DvWrkBk, MSHProgressBar ProgsBar, Dictionary<string, MShSheet> OldSheets, int RedrawMode, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;
            MShActiveSheet ActSheet = Globals.ThisAddIn.ActiveSheet;
            List<(string, MShDicValue, string)> Sheets = WrkBook.GetWrkBkSheetsName(WrkBook.WrkBookCode);
            MShSheet OldSheet;
            int gn_type;
            // WasAction labels both the progress bar and each sheet's redraw.
            string WasAction = " '" + DvWrkBk.ValName + "' " + WrkBook.WrkBookDicDVCode + ": форматирование";
            if (ProgsBar != null)
                ProgsBar.SetAction(8, WasAction);
            // Pass 1 (modes 0 and 1) redraws each sheet's work place, carrying data from the old
            // snapshot when one exists. A key whose value is null, as recorded for new or rebuilt
            // sheets, yields OldSheet null, which gives the same call as a missing key.
            if (RedrawMode == 0 || RedrawMode == 1)
            {
                foreach ((string, MShDicValue, string) SheetName in Sheets)
                {
                    switch (gn_type = Convert.ToInt32(SheetName.Item2.AttrVals[2]))
                    {
                        case 4:
                        case 5:
                            Excel.Workbook Bk = GetExclWorkBook();
                            // The sheet must exist and initialise as an MSH sheet; otherwise the
                            // result is 6001 and the loop stops.
                            if (!Globals.ThisAddIn.IsSheetExists(Bk, SheetName.Item1) || !ActSheet.MSHInitSheet(Bk.Sheets[SheetName.Item1], -1, false))
                            {
                                ErrCode = 6001;
                                ErrMessage = "Нет листа '" + SheetName.Item1 + "' или его мета данных листа";
                            }
                            if (ErrCode == 0)
                            {
                                // ShtEditStart and ShtEditStop bracket each sheet's redraw, and
                                // cancellation is checked only after the stop.
                                ActSheet.ShtEditStart();
                                if (OldSheets == null || !OldSheets.TryGetValue(SheetName.Item1, out OldSheet))
                                    ErrCode = ActSheet.ShtRedraw_WorkPlace(null, ProgsBar, WasAction, out ErrMessage);
                                else
                                    ErrCode = ActSheet.ShtRedraw_WorkPlace(OldSheet, ProgsBar, WasAction, out ErrMessage);
                                ActSheet.ShtEditStop();
                                if (ProgsBar != null && ProgsBar.IsCanceling())
                                {
                                    ErrMessage = "Задание прервано";
                                    return 7044;
                                }
                            }
                            break;
                    }
                    if (ErrCode != 0)
                        break;
                }
            }
            // Pass 2 (modes 0 and 2) runs only if pass 1 succeeded. Messages reported during
            // formula generation are gathered between StartErrorMessages and ClearErrorMessages.
            // If any were gathered, the result becomes 5040 with their combined text, replacing an
            // earlier code.
            if (ErrCode == 0 && ( RedrawMode == 0 || RedrawMode == 2))
            {
                WasAction = " '" + DvWrkBk.ValName + "' " + WrkBook.WrkBookDicDVCode + ": генерация формул";
                if (ProgsBar != null)
                    ProgsBar.SetAction(8, WasAction);
                MShMessage.StartErrorMessages();
                // This loop does not break on error. Once ErrCode is non-zero, the remaining
                // sheets are still iterated but skipped by the check below.
                foreach ((string, MShDicValue, string) SheetName in Sheets)
                {
                    switch (gn_type = Convert.ToInt32(SheetName.Item2.AttrVals[2]))
                    {
                        case 4:
                        case 5:
                            if (!ActSheet.MSHInitSheet(GetExclWorkBook().Sheets[SheetName.Item1], -1, false))
                            {
                                ErrCode = 6001;
                                ErrMessage = "Нет мета данных листа";
                            }
                            if (ErrCode == 0)
                            {
                                ActSheet.ShtEditStart();
                                ErrCode = ActSheet.ShtRedraw_Folmulas(ProgsBar, WasAction, out ErrMessage);
                                // Each sheet is saved after formula generation, whatever code
                                // ShtRedraw_Folmulas returned.
                                ActSheet.SaveSheet();
                                ActSheet.ShtEditStop();
                                if (ProgsBar != null && ProgsBar.IsCanceling())
                                {
                                    ErrMessage = "Задание прервано";
                                    return 7044;
                                }
                            }
                            break;
                    }
                }
                if (MShMessage.ErrorsExist())
                {
                    ErrCode = 5040;
                    ErrMessage = MShMessage.GetErrorMessages();
                }
                MShMessage.ClearErrorMessages();
            }
            return ErrCode;
        }
        /// <summary>
        /// Обновление отчетов
        /// </summary>
        /// <param name="PrgsBar">индикатор выполнения</param>
        /// <returns></returns>
        public int WorkBookReportsRefresh(MSHProgressBar PrgsBar, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;
            MSHStorage mshStorage;
            // Nothing is done unless TryGetStorage returns 0; its code and message are returned
            // unchanged.
            if ((ErrCode = Globals.ThisAddIn.TryGetStorage(WrkBook, out mshStorage,out ErrMessage))==0)
            {
                // The progress bar is hidden while the modal selection dialog is shown and
                // unhidden afterwards.
                if (PrgsBar != null)
                    PrgsBar.Hide();
                List<(Excel.Worksheet wrkSheet, int Ind, MSHReport Report)> LstWRrpSheets = RepRefreshDialog(WrkBook);
                if (PrgsBar != null)
                    PrgsBar.Unhide();
                // A null list means the dialog returned no selection, and no report is updated.
                if (LstWRrpSheets != null)
                {
                    // Excel reactions are switched off for the update and switched back on in
                    // finally, so an exception does not leave them off.
                    Globals.ThisAddIn.ExcelReactionOff(false);
                    try
                    {

                        foreach ((Worksheet wrkSheet, int Ind, MSHReport Report) in LstWRrpSheets)
                        {
                            // Data is taken from the add-in's active workbook model, which is not
                            // necessarily this instance's WrkBook. The image is updated only after
                            // the data update succeeds, and the first failure stops the loop.
                            ErrCode = Report.UpdateReportData(mshStorage, Globals.ThisAddIn.ActiveWrkBook.WrkBook, out ErrMessage);
                            if (ErrCode != 0)
                                break;
                            if ((ErrCode = Report.UpdateReportImage(out ErrMessage)) != 0)
                                break;
                        }
                    }
                    finally
                    {
                        Globals.ThisAddIn.ExcelReactionOn(false);
                    }
                    // After the updates, the ExcelDna cache entry keyed by the active Excel
                    // workbook's name is deleted, provided that workbook can be found.
                    if (Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook() != null)
                        Globals.ThisAddIn.ExcelDna.WrkBkCashDelete(Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook().Name);
                }

            }
            return ErrCode;
        }
        /// <summary>
        /// Диалог для выбора отчетов для обновления
        /// </summary>
        /// <param name="WrkBook"></param>
        /// <returns></returns>
        private List<(Excel.Worksheet wrkSheet, int Ind, MSHReport Report)> RepRefreshDialog(MShWrkBook WrkBook)
        {
            // AllWrkSheets and Dict.Values are filled in the same order, so an index chosen in the
            // dialog over the dictionary is also an index into AllWrkSheets.
            List<(Worksheet wrkSheet, int Ind, MSHReport Report)> AllWrkSheets = new List<(Worksheet wrkSheet, int Ind, MSHReport Report)>();
            List<(Worksheet wrkSheet, int Ind, MSHReport Report)> SelWrkSheets = new List<(Worksheet wrkSheet, int Ind, MSHReport Report)>();
            Excel.Workbook ExBk = WrkBook.GetExclWrkBk();
            int Ind;
            string SheetName;
            // A temporary dictionary under this key is put into the model so the generic selection
            // dialog can list the reports. It replaces any dictionary with the same key and is
            // removed before returning.
            string DictRep = "MSH_tmp_Reports";
            MShDictionary Dict = new MShDictionary()
            {
                ObjCode = DictRep,
                Values = new List<MShDicValue>()
            };
            WrkBook.Model.Dictionaries[DictRep] = Dict;
            MShSelection selection = new MShSelection(DictRep, new SelectionRule());
            List<string> Ids = new List<string>();
            foreach (Worksheet wrkSheet in ExBk.Worksheets)
            {
                // A negative result from GetIndProperties means the sheet has no report property.
                // Only sheets with the property are listed, and the index is passed on to
                // LoadReportFromProperties.
                if (!((Ind = Globals.ThisAddIn.GetIndProperties(wrkSheet, MShConstants.RepPropName)) < 0))
                {
                    SheetName = wrkSheet.Name;
                    (MSHReport report, _) = Globals.ThisAddIn.LoadReportFromProperties(wrkSheet, Ind);
                    AllWrkSheets.Add((wrkSheet, Ind, report));
                    Dict.Values.Add(new MShDicValue()
                    {
                        ValCode = SheetName,
                        ValName = SheetName + ": " + report.ObjName + " [" + report.FormulaIdent + "]"
                    });
                    Ids.Add(SheetName);
                }
            }
            SelectDV Dlg = new SelectDV((MShFullModel)WrkBook, selection, -1, false, false, Ids);
            Dlg.SetTitle("Выбор отчетов для обновления");
            Dlg.ShowDialog();
            // A null SelectedDicInd turns into a null result, which the caller treats as nothing
            // chosen.
            if (Dlg.SelectedDicInd != null)
            {
                foreach (int SelInd in Dlg.SelectedDicInd)
                    SelWrkSheets.Add(AllWrkSheets[SelInd]);
            }
            else
                SelWrkSheets = null;
            WrkBook.Model.Dictionaries.Remove(DictRep);
            return SelWrkSheets;
        }
        /// <summary>
        /// Получит задачи рабочей книги
        /// </summary>
        /// <returns></returns>
        public List<MShDicValue> GetTasks()
        {
            // A task is returned when at least one of its children in MShGenHier either has
            // attribute 2 equal to 21 or 22, or has an action whose mapping default matches a code
            // among the bottom descendants of this workbook's element.
            List<MShDicValue> Tasks = new List<MShDicValue>();
            MShDictionary DicGeneral = WrkBook.Model.General;
            bool select;
            int ind;
            MshTaskAction ActObj;
            // The codes of these bottom-level descendants of the workbook element are what the
            // task mappings are matched against.
            MShSelection LocalWrkBook = new MShSelection(DicGeneral.ObjCode,
                new SelectionRule()
                {
                    Action = "TO",
                    OperationType = "BOTTOMDESCENDANTS",
                    IsIcl = false,
                    HierCode = "MShGenHier",
                    Values = new List<string>() { WrkBook.WrkBookCode }
                });
            // A reusable selection: its empty value is replaced by each task's code before limit
            // is called, so it selects that task's children.
            MShSelection sel_area = new MShSelection(DicGeneral.ObjCode,
                new SelectionRule()
                {
                    Action = "TO",
                    OperationType = "CHILDS",
                    IsIcl = false,
                    HierCode = "MShGenHier",
                    Values = new List<string>() { "" }
                });
            MShSelection sel_tasks = new MShSelection(DicGeneral.ObjCode,
                new SelectionRule()
                {
                    Action = "TO",
                    OperationType = "CHILDS",
                    IsIcl = false,
                    HierCode = "MShGenHier",
                    Values = new List<string>() { ElveBex.Properties.Settings.Default.TaskCode }
                });
            LocalWrkBook.limit(WrkBook, true, null);
            sel_tasks.limit(WrkBook, true, null);
            foreach ((int, string) val_ in sel_tasks.Status)
            {
                select = false;
                sel_area.Rules[0].Values[0] = val_.Item2;
                sel_area.limit(WrkBook, true, null);
                try
                {
                    // Stops at the first child that selects the task. For example, with children
                    // [X whose attribute 2 is 21, Y], X alone sets select and Y is never examined.
                    // For other children, attribute 5 is read as MshTaskAction JSON, and each
                    // mapping with a non-null MeasAreaDefault is looked up among LocalWrkBook's
                    // codes.
                    for (int i = 0; i < sel_area.Status.Count() && !select; i++)
                    {
                        ind = sel_area.Status[i].Item1;
                        if (Convert.ToInt32(DicGeneral.Values[ind].AttrVals[2]) != 21 && Convert.ToInt32(DicGeneral.Values[ind].AttrVals[2]) != 22)
                        {
                            ActObj = JsonConvert.DeserializeObject<MshTaskAction>((string)DicGeneral.Values[ind].AttrVals[5]);
                            foreach ((string MeasAreaDefault, string AreaDefault, string MeassAreaCode, string AreaCode) MeasArea in ActObj.AreaMeasDataMapping)
                            {
                                if (MeasArea.MeasAreaDefault != null)
                                {
                                    if (select = LocalWrkBook.Status.FindIndex(a_st => a_st.Item2.Equals(MeasArea.MeasAreaDefault)) >= 0)
                                        break;
                                }
                            }
                        }
                        else
                            select = true;
                    }
                }
                catch
                {
                }
                if (select)
                    Tasks.Add(DicGeneral.Values[val_.Item1]);
            }
            return Tasks;

        }
        /// <summary>
        /// Получить все формулы в книге
        /// </summary>
        /// <returns></returns>
        public void GetWrkBkArea(ref List<(MShArea, MShSheet, MShWrkBook, Excel.Worksheet, Excel.Workbook)> AreaRefs)
        {
            // Appends to the caller's list without clearing it. Each worksheet that is not very
            // hidden and initialises as an MSH sheet contributes one tuple per area. These calls
            // also leave the shared active-sheet object re-initialised.
            if (GetExclWorkBook() != null && WrkBook != null)
            {
                MShSheet sheet;
                foreach(Excel.Worksheet wrkSheet in GetExclWorkBook().Worksheets)
                {
                    if (wrkSheet.Visible != Excel.XlSheetVisibility.xlSheetVeryHidden && Globals.ThisAddIn.ActiveSheet.MSHInitSheet(wrkSheet, -1 , false)
                        && (sheet = Globals.ThisAddIn.ActiveSheet.Sheet) != null)
                    {
                        foreach (MShArea area in sheet.Areas)
                            AreaRefs.Add((area, sheet, WrkBook, wrkSheet , GetExclWorkBook()));
                    }
                } 
            }
        }
    }
}
