/*
 * Keeps one Excel worksheet together with its ZenviVoSheet description, which is stored as JSON in
 * a worksheet custom property whose 1-based index is cached in IndProp (-1 means not yet known).
 * The init methods bind a worksheet, take its description from the active workbook's per-name
 * cache or deserialize it from the property, and re-wire each area to the workbook model.
 * Sht_Refresh runs the update pipeline: ShtEditStart unprotects the sheet, then templates, layout
 * formatting and formulas are redone area by area, and ShtEditStop protects it again. SaveSheet
 * writes the description back after templates are refreshed, after a handled double click, and
 * optionally after a rebuild.
 */
using ElveBex.Properties;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Range = Microsoft.Office.Interop.Excel.Range;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Класс для хранения информации об активном листе
    /// </summary>
    public class ZenviVoActiveSheet
    {
        /// <summary>
        /// Лист
        /// </summary>
        public Worksheet ActSheet=null;
        /// <summary>
        /// Информация об листе
        /// </summary>
        public ZenviVoSheet Sheet = null;
        /// <summary>
        /// Индикатор возможности инициализации
        /// </summary>
        public bool IsInitAllow = true;
        /// <summary>
        /// Код шабона листа
        /// </summary>
        public string SheetCode;
        /// <summary>
        /// Индекс свойства листа
        /// </summary>
        private int IndProp=-1;
        /// <summary>
        /// Создание нового листа
        /// </summary>
        /// <param name="WrkBk"></param>
        /// <param name="SheetName"></param>
        public void NewSheet(Workbook WrkBk, string SheetName)
        {
            
            var k=WrkBk.Sheets.Count;

            var r = Globals.ThisAddIn.NewSheet(WrkBk, SheetName,null, out ActSheet, out string ErrMessage);

            // The new worksheet carries no stored description, so -1 makes the next SaveSheet add
            // a fresh custom property instead of overwriting one by index.
            IndProp = -1;
        }
        /// <summary>
        /// Пересоздание листа
        /// </summary>
        /// <param name="IsSaveProp"></param>
        /// <param name="ErrMessage"></param>
        /// <returns></returns>
        public int SheetRebuild(bool IsSaveProp, out string ErrMessage)
        {
            // 0 means success. Nonzero codes come from NewSheet, or are 9020 when an exception
            // escapes.
            var res = 0;
            ErrMessage = null;

            // Excel reactions are switched off for the whole rebuild and switched back on both on
            // the normal path and in the catch block.
            try
            {
                
                //Приостановка события открытия книги
                Globals.ThisAddIn.ExcelReactionOff(true);

                //Если описана текущая книга без шаблонов
                if (ActSheet != null)
                {

                    // The name and parent workbook are read before the call below replaces
                    // ActSheet with the new worksheet, because the old sheet is later deleted and
                    // its name reused through them.
                    var nm = ActSheet.Name;
                    Workbook ExclWrkBk= ActSheet.Parent;
                    //Пересоздание листа
                    res = Globals.ThisAddIn.NewSheet(ExclWrkBk,null,ActSheet, out ActSheet, out ErrMessage);
                    // The old sheet is deleted by name only after NewSheet succeeded. At that
                    // point it still holds the name nm, and the new sheet cannot take that name
                    // while it exists.
                    if (res == 0)
                    {
                        try
                        {
                            ExclWrkBk.Sheets[nm].Delete();
                        }
                        catch
                        {
                            // Deletion is tried a second time. If this attempt also throws, the
                            // outer catch returns 9020 with the exception message.
                            ExclWrkBk.Sheets[nm].Delete();
                        }
                        //Задание имени созданному листу
                        try
                        {
                            // Renaming comes after deletion because worksheet names must be unique
                            // within a workbook. A failed rename is ignored, so the new sheet
                            // keeps whatever name NewSheet gave it.
                            ActSheet.Name = nm;
                        }
                        catch
                        {
                        }

                        // The rebuilt sheet has no description property yet. With -1, SaveSheet
                        // below adds one and records its index.
                        IndProp = -1;
                    }
     
                    //Сохранение свойства
                    if (res==0 & IsSaveProp) SaveSheet();
                }

                //Восстановление события открытия книги
                Globals.ThisAddIn.ExcelReactionOn(false);
            }
            catch (Exception EX)
            {
                res = 9020;
                ErrMessage = "Ошибка пересоздания листа: " + EX.Message;
                Globals.ThisAddIn.ExcelReactionOn(false);
            }

            return res;
        }
        /// <summary>
        /// Созхранение информации о листе
        /// </summary>
        public void SaveSheet()
        {
            // Saves the description currently bound in Sheet; when Sheet is null nothing is
            // written.
            SaveSheet(Sheet);
        }
        /// <summary>
        /// Созхранение информации о листе
        /// </summary>
        /// <param name="SvSht"></param>
        public void SaveSheet(ZenviVoSheet SvSht)
        {
            // Any failure while serializing or writing is swallowed, so the stored property simply
            // stays as it was.
            if (SvSht != null) {
                try
                {
                    var Ser = JsonConvert.SerializeObject(SvSht);
                    var crp = ActSheet.CustomProperties;
                    // A negative index means no property is known. The new one is appended, and
                    // its index is taken as the collection count. For example, with 2 existing
                    // properties the added one is read back as index 3.
                    if (IndProp < 0)
                    {
                        //Название свойств
                        crp.Add(ZenviVoConstants.ShtPropName, Ser);
                        //Индекс свойства
                        IndProp = crp.Count;                   
                    }
                    else
                    {
                        // With a known index the value is overwritten in place. This relies on
                        // IndProp still pointing at this sheet's description property.
                        crp[IndProp].Value = Ser;
                    }
                }
                catch { }
            }
        }

        #region Инциализация информациии об листе
        /// <summary>
        /// Инициализация листа
        /// </summary>
        /// <param name="IsReload"></param>
        /// <returns></returns>
        public bool MSHInitSheet(bool IsReload) { return ZENVIVOInitSheet(IsReload); }
        /// <summary>
        /// Same as the ZENVIVOInitSheet overload with a workbook and sheet name.
        /// </summary>
        public bool MSHInitSheet(Workbook ExclWrkBk, string SheetName, bool IsReload) { return ZENVIVOInitSheet(ExclWrkBk, SheetName, IsReload); }
        /// <summary>
        /// Same as ZENVIVOInitSheet with a worksheet. IndPr -1 makes the loader search for the
        /// property by name.
        /// </summary>
        public bool MSHInitSheet(Worksheet ActSht, int IndPr = -1, bool IsReload = false) { return ZENVIVOInitSheet(ActSht, IndPr, IsReload); }
        public bool ZENVIVOInitSheet( bool IsReload)
        {
            // Re-initializes the currently bound worksheet with its known property index. Pass
            // true to bypass the workbook cache.
            return ZENVIVOInitSheet(ActSheet, IndProp, IsReload);
        }
        /// <summary>
        /// Инициализация листа
        /// </summary>
        /// <param name="ExclWrkBk"></param>
        /// <param name="SheetName"></param>
        /// <param name="IsReload"></param>
        /// <returns></returns>
        public bool ZENVIVOInitSheet(Workbook ExclWrkBk, string SheetName, bool IsReload)
        {
            var IsInit = false;
            if (ExclWrkBk != null)
            {
                try
                {

                    // An unknown sheet name makes this lookup throw. The exception is swallowed
                    // and the method returns false.
                    var inSht = ExclWrkBk.Sheets[SheetName];
                    // -1 forces a by-name search of the custom properties, since the caller has no
                    // index.
                    IsInit = ZENVIVOInitSheet(inSht, -1, IsReload);
                }
                catch { }
            }
            return IsInit;
        }
        /// <summary>
        /// Инициализация листа
        /// </summary>
        /// <param name="ActSht"></param>
        /// <param name="IndPr"></param>
        /// <param name="IsReload"></param>
        /// <returns></returns>
        public bool ZENVIVOInitSheet(Worksheet ActSht, int IndPr = -1, bool IsReload = false)
        {
            // The worksheet and index are bound before the model check. If the active workbook has
            // no model, Sheet keeps its earlier value and the result reflects that value.
            ActSheet = ActSht;
            IndProp = IndPr;
            if (Globals.ThisAddIn.ActiveWrkBook != null && Globals.ThisAddIn.ActiveWrkBook.WrkBook != null && Globals.ThisAddIn.ActiveWrkBook.WrkBook.Model != null)
            {
                ZenviVoWrkBook WrkBk = Globals.ThisAddIn.ActiveWrkBook.WrkBook;

                (ZenviVoSheet shtMdl, int ind) shtMd;
                //Если лист учтен и не стоит требование перезагрузки
                if (!IsReload && WrkBk.Sheets.TryGetValue(ActSheet.Name, out shtMd))
                {
                    //Берем информацию из коллекции
                    Sheet = shtMd.shtMdl;
                    // A cached description also brings back the property index it was loaded from,
                    // so later saves overwrite the same property.
                    IndProp = shtMd.ind;
                }
                else
                {
                    //Получение параметров листа
                    shtMd = LoadSheetFromProperties(ActSht, IndProp, WrkBk);
                    // On a load failure Sheet becomes null and nothing is cached, but IndProp
                    // still takes any property index the loader found.
                    IndProp = shtMd.ind;
                    Sheet = shtMd.shtMdl;
                    if (Sheet != null)
                    {
                        //Сохраняем лист
                        shtMd.shtMdl.ExclSheet = ActSht;
                        // The workbook's Sheets dictionary is keyed by worksheet name. A renamed
                        // sheet therefore misses the cache and is loaded again from its property.
                        WrkBk.Sheets[ActSheet.Name] = shtMd;
                    }
                }

                //Связка словаря
                if (Sheet != null && Sheet.ShtDicDataCode != null) WrkBk.Model.Data[Sheet.ShtDicDataCode].Value = Sheet.ShtDicDVCode;
            }

            return Sheet != null;
        }
        /// <summary>
        /// Загрузка параметров листа
        /// </summary>
        /// <param name="ExlSht"></param>
        /// <param name="IndProp"></param>
        /// <param name="WrkBk"></param>
        /// <returns></returns>
        public (ZenviVoSheet shtMdl, int ind) LoadSheetFromProperties(Worksheet ExlSht, int IndProp, ZenviVoWrkBook WrkBk)
        {
            var crp = ExlSht.CustomProperties;

            //Признак формирования нового листа
            bool IsNotFindSht;
            ZenviVoSheet rSht = null;
           

            if (ExlSht != null)
            {
                if (IndProp < 0)
                {
                    // Despite its name, the flag is true when the description property was found,
                    // or when the caller supplied an index.
                    IsNotFindSht = false;
                    //Поиск свойства
                    for (int i = 1; i <= crp.Count; i++)
                    {
                        // Properties are scanned from index 1 until the first one named
                        // ZenviVoConstants.ShtPropName. For example, with properties A, that name
                        // and B, IndProp becomes 2.
                        IsNotFindSht = crp[i].Name.Equals(ZenviVoConstants.ShtPropName);
                        if (IsNotFindSht)
                        {
                            IndProp = i;
                            break;
                        }
                    }
                }
                else
                {
                    // A caller-supplied index is used as is, without checking the property's name.
                    IsNotFindSht = true;
                }

                if (IsNotFindSht)
                {
                    string shtSer = crp[IndProp].Value;
                    if (shtSer != null)
                    {
                        try
                        {
                            //Десериализация информации о листе
                            rSht = JsonConvert.DeserializeObject<ZenviVoSheet>(shtSer);
                            // JSON restores only data, so each area is re-linked after loading: to
                            // the workbook model, to the sheet code, to its axis measure indexes,
                            // to its executed axes (back-references) and to the workbook and sheet
                            // identity dictionaries.
                            foreach (var ar in rSht.Areas)
                            {
                                ar.FModel = WrkBk;
                                ar.ShtCode = rSht.ObjCode;

                                if (ar.AxisX != null) ar.AxisX.MeasIndSet();
                                if (ar.AxisY != null) ar.AxisY.MeasIndSet();
                                if (ar.ExecData != null)
                                {
                                    if (ar.ExecData.AxisExecX != null) ar.ExecData.AxisExecX.__Area = ar;
                                    if (ar.ExecData.AxisExecY != null) ar.ExecData.AxisExecY.__Area = ar;
                                }
                                ar.AreaSetWrkBkShtIdnt(WrkBk.GetWrkBkDic(), rSht.GetShtDic(WrkBk));
                            }

                        }
                        catch(Exception)
                        {
                            /* Если возникли проблемы при чтении, то создаем новый лист */
                            rSht = null;
                        }
                    }
                }

            }

            // IndProp is the found or supplied index, or -1 when no property exists.
            return (rSht, IndProp);
        }
        #endregion

        #region Обновление данных по строке запроса
        /// <summary>
        /// Обновление шаблонов листа
        /// </summary>
        /// <param name="ProgsBar"></param>
        /// <param name="Err"></param>
        public void SheetRefreshTemplates(ZENVIVOProgressBar ProgsBar, ZenviVoError Err)
        {
            // CrX is the column where the next area's template starts. It begins at column 1 and
            // moves past each area once that area is refreshed.
            int CrX = 1;
            bool IsFrst= true;
            //Обработка всех областей в листе
            foreach (var ar in Sheet.Areas)
            {
                // Every area after the first gets true here when the sheet's IsComColumnHeads is
                // set. Errors reported into Err do not stop the loop.
                ar.AreaRefreshTemplate(CrX, !IsFrst && Sheet.IsComColumnHeads, Err);
                // Cancellation is checked after each area. It sets code 7044 and returns before
                // SaveSheet, so a cancelled run leaves the stored description unchanged.
                if (ProgsBar != null && ProgsBar.IsCanceling())
                {
                    Err.ErrMessage = "Задание прервано";
                    Err.ErrCode = 7044;
                    return;
                }
                    
                // The next area starts right after this one. For example, an area at X = 1 with
                // XCount = 5 makes the next start at column 6.
                CrX = ar.ExecData.Rng.X + ar.ExecData.Rng.XCount;
                IsFrst = false;
            }
            //Созранение информации о листе
            SaveSheet();
        }
        #endregion

        #region Редактирование листа
        /// <summary>
        /// Оформление листа перед редакторованием
        /// </summary>
        public void ShtEditStart()
        {
            // Starts the edit bracket that ShtEditStop closes. Reactions stay off until then.
            Globals.ThisAddIn.ExcelReactionOff(true);

            //Снятие защиты с листа            
            ActSheet.Unprotect(Settings.Default.SheetPassword);

            // The condition holds exactly when FilterMode is true. ShowAllData then shows the rows
            // the filter hid, before the areas are rewritten.
            if ((ActSheet.AutoFilterMode & ActSheet.FilterMode) || ActSheet.FilterMode) ActSheet.ShowAllData();
         
        }
        /// <summary>
        /// Оформление листа после редакторования
        /// </summary>
        public void ShtEditStop()
        {

            //Защита листа
            if (Sheet.IsProtect) ActSheet.Protect(Settings.Default.SheetPassword, true, true, true, true, true, true, true, false, false, false, false, false, false, true, false);
            //Задание цвета закладки
            if (!Sheet.TabCollor.Equals(System.Drawing.Color.Empty))
            {
                // The tab colour is written only when it differs, to avoid a needless change to
                // the sheet.
                if (!System.Drawing.Color.Equals(Sheet.TabCollor, ActSheet.Tab.Color)) ActSheet.Tab.Color = Sheet.TabCollor;
            }
            else
            {
                // Excel reports a tab with no colour as the boolean false. Assigning false clears
                // any colour when the description defines none.
                if ((ActSheet.Tab.Color.GetType() != typeof(bool)) || (ActSheet.Tab.Color != false)) ActSheet.Tab.Color = false;
            }

            // Closes the bracket opened by ShtEditStart.
            Globals.ThisAddIn.ExcelReactionOn(false);
        }

        #endregion

        #region Перерисовка листа
        /// <summary>
        /// Перерисовка внешнего вида листа
        /// </summary>
        /// <param name="OldSheet"></param>
        /// <param name="ProgsBar"></param>
        /// <param name="PrgBarText"></param>
        /// <param name="ErrMessage"></param>
        /// <returns></returns>
        public int ShtRedraw_WorkPlace(ZenviVoSheet OldSheet, ZENVIVOProgressBar ProgsBar, string PrgBarText, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;

            var Sht = ActSheet;
            // Clears the Locked flag on every cell first. Only cells that the area redraws lock
            // again are protected when ShtEditStop re-protects the sheet.
            Sht.Cells.Locked = false;

            // Without an earlier description, every area is redrawn in full (false and no old
            // area).
            if (OldSheet == null)
            {
                //Форматирые всей области листа
                foreach (var ar in Sheet.Areas)
                {
                    if (ProgsBar != null && PrgBarText != null)
                        ProgsBar.SetAction(8, PrgBarText + "в области '" + ar.ObjName + "'");
                    // The loop stops at the first area that returns a nonzero code, and that code
                    // and message are returned.
                    if ((ErrCode = ar.AreaRedraw_WorkPlace(Sht, ProgsBar, false, null, out ErrMessage)) != 0)
                    {
                        break;
                    }
                }
            }
            else
            {
                //Форматирые только интересующих объектов
                foreach (var ar in Sheet.Areas)
                {
                    // Areas are matched to their earlier state by ObjCode. A match is redrawn
                    // against its old area with true; a new area is redrawn in full.
                    var indAr = OldSheet.Areas.FindIndex((ZenviVoArea a) => { return a.ObjCode.Equals(ar.ObjCode); });
                    //Пытаемся найти старый объект (область) в листе
                    if (indAr >= 0)
                    {
                        if (ProgsBar != null && PrgBarText != null)
                            ProgsBar.SetAction(8, PrgBarText + "в области '" + ar.ObjName + "'");
                        if ((ErrCode = ar.AreaRedraw_WorkPlace(Sht, ProgsBar, true, OldSheet.Areas[indAr], out ErrMessage)) != 0)
                        {
                            break;
                        }
                    }
                    else
                    {
                        if (ProgsBar != null && PrgBarText != null)
                            ProgsBar.SetAction(8, PrgBarText + "в области '" + ar.ObjName + "'");
                        if ((ErrCode = ar.AreaRedraw_WorkPlace(Sht, ProgsBar, false, null, out ErrMessage)) != 0)
                        {
                            break;
                        }
                    }
                }
            }
            return ErrCode;

        }
        /// <summary>
        /// Перерисовка формул
        /// </summary>
        /// <param name="ProgsBar"></param>
        /// <param name="ProgsBarText"></param>
        /// <param name="ErrMessage"></param>
        /// <returns></returns>
        public int ShtRedraw_Folmulas(ZENVIVOProgressBar ProgsBar, string ProgsBarText, out string ErrMessage)
        {
            // The result is 0 unless the user cancels, which gives 7044. Per-area messages go to
            // FrmlErrMsg and are not returned. Sht_Refresh detects formula errors through
            // ZenviVoMessage instead.
            var ErrCode = 0;    //Код ошибки
            ErrMessage = null;  //Информация об ошибке
          
            //Перебор областей листа
            string FrmlErrMsg;
            foreach (var AreaExecData in Sheet.Areas)
            {
                //Прогрест-бар
                if (ProgsBar != null) ProgsBar.SetAction(11, ProgsBarText + " в области '" + AreaExecData.ObjName + "'");
                //Обработка области листа
                AreaExecData.AreaRedraw_Frmls(ActSheet, ProgsBar, true,out FrmlErrMsg);

                if (ProgsBar != null && ProgsBar.IsCanceling())
                {
                    ErrMessage = "Задание прервано";
                    return 7044/*Задание прервано*/;
                }
            }
            return ErrCode;
        }
        #endregion

        #region Обновление листа 

        /// <summary>
        /// Полная перерисовка листа
        /// </summary>
        public int Sht_Refresh(ZENVIVOProgressBar ProgsBar, out string ErrMessage)
        {
            // Codes that can result: 7044 for a cancel, 5040 for errors collected during formula
            // generation, or any code from template refresh or formatting.
            var ErrCode = 0;
            ErrMessage = null;

            ZenviVoError TmpErr = new ZenviVoError();
            //Резервная копия листа
            var ShtOld = Sheet.Clone();

            //Оформление листа перед редактированием
            ShtEditStart();

            //Словарь старых описаний областей
            Dictionary<string, ZenviVoSheet> OldShts = new Dictionary<string, ZenviVoSheet>();
            // The clone is taken before SheetRefreshTemplates changes the areas.
            // ShtRedraw_WorkPlace can then compare each area with its pre-refresh state and redraw
            // only what matched.
            OldShts[ActSheet.Name]= Sheet.Clone();

            //Обновление шаблонов листов
            if (ProgsBar != null) ProgsBar.SetAction(11, "разметка шаблонов листов (включая перенос данных)");
            SheetRefreshTemplates(ProgsBar, TmpErr);
            // Each later stage runs only if the previous one returned 0 and no cancel was
            // requested, so the first failure decides the returned code and message.
            if ((ErrCode = TmpErr.ErrCode) == 0)
            {
                if (ProgsBar != null && ProgsBar.IsCanceling())
                {
                    ErrCode = 7044;
                    ErrMessage = "Задание прервано";
                }
                else
                {
                    //Форматирование рабочих областей листов (не включая шапку и боковик)
                    if (ProgsBar != null) ProgsBar.SetAction(11, "форматирование");
                    ErrCode = ShtRedraw_WorkPlace(OldShts[ActSheet.Name], ProgsBar, "форматирование", out ErrMessage);
                    if (ErrCode ==0)
                    {
                        if (ProgsBar != null && ProgsBar.IsCanceling())
                        {
                            ErrCode = 7044;
                            ErrMessage = "Задание прервано";
                        }
                        else
                        {
                            if (ProgsBar != null) ProgsBar.SetAction(11, "генерация формул");

                            //Обработка запросов 
                            ZenviVoMessage.StartErrorMessages();
                            ErrCode=ShtRedraw_Folmulas(ProgsBar, "генерация формул", out ErrMessage);
                            if (ZenviVoMessage.ErrorsExist())
                            {
                                ErrCode = 5040/*Ошибка типа #имя! при выполнении запросов*/;
                                ErrMessage = ZenviVoMessage.GetErrorMessages();
                            }
                            ZenviVoMessage.ClearErrorMessages();
                        }
                    }
                }
            }


            // Runs whether or not a stage failed, so protection, tab colour and Excel reactions
            // are restored once ShtEditStart has run.
            ShtEditStop();

            return ErrCode;
        }
        /// <summary>
        /// Метод, выполняющийся при двойном клике на ячейке
        /// </summary>
        /// <param name="Target"></param>
        /// <param name="Cancel"></param>
        public bool ShtDoubleClick(Worksheet Sht, Range Target)
        {
            bool IsOk = false;

            if (ActSheet != null)
            {
                // A click on a different worksheet first rebinds this instance to it, searching
                // its properties by name or using the workbook cache.
                if(!ActSheet.Equals(Sht))
                 ZENVIVOInitSheet(Sht,-1,false);

                //Перебор областей листа
                if (Sheet != null)
                {
                    foreach (var ar in Sheet.Areas)
                    {
                        //Проверка на двойного клика ячейки области
                        if (IsOk = ar.DoubleClick(Sht, Target)) break;
                    }
                }
                // A handled click may have changed area state, so the description is saved.
                if (IsOk) SaveSheet();
            }
            return IsOk;
        }
        #endregion

        #region Управление фильтром
        /// <summary>
        /// Удаление фильтра
        /// </summary>
        /// <param name="Sht"></param>
        public void ShtAutofilter(Worksheet Sht=null, bool IsFilterRemove= false)
        {
            bool IsActivationOk = false;

            // With no sheet given, the application's active sheet is used.
            if (Sht == null) Sht = Globals.ThisAddIn.Application.ActiveSheet;
            if (Sht.AutoFilter != null)
            {
               if (!IsFilterRemove)
               {
                    try
                    {
                        Range AFRng = Sht.UsedRange;
                        if (AFRng.Columns.Count > 0)
                        {
                            // Each used column is filtered separately over the full height of
                            // UsedRange. For example, a UsedRange of B3:E12 makes B3:B12 field 1,
                            // then C3:C12 field 2, and so on.
                            for (var i = 0; i < AFRng.Columns.Count; i++)
                            {
                                Sht.Range[Sht.Cells[AFRng.Row, AFRng.Column + i], Sht.Cells[AFRng.Row + AFRng.Rows.Count - 1, AFRng.Column + i]].AutoFilter(i + 1);
                            }
                        }
                        IsActivationOk = true;
                    }
                    catch
                    {
                        //Автофильтр не установлен или нет возможности его установить
                    }
                }
                // Runs when removal was requested or when reapplying threw. Turning AutoFilterMode
                // off removes the filter, and any error is ignored.
                if (!IsActivationOk)
                {
                    try
                    {
                        Sht.AutoFilterMode = false;
                    }
                    catch { }
                }
            }
        }
        #endregion
    }
}
