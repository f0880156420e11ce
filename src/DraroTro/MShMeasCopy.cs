/*
 * Copies measure slices between Excel workbooks described by a hierarchy model. MshMeasCopy holds
 * serializable copy settings: sender and receiver area codes, measure pairs, and dictionary pairs
 * with their selections. It also holds working state that is not serialized. MeasCopy_Init uses
 * MshMeasCopySndRec to resolve the sender and receiver workbooks, builds the expected workbook
 * names with GetListWSNames, and wraps each matching open sender workbook in an MShMeasCopyWrBk.
 * MeasCopy_Run finds the open receiver workbooks, copies every sender into each one, and gathers
 * the written areas in RecAreasData. In offline mode it can also write JSON exchange files for
 * receivers that are not open. MeasCopy_Finalise then writes the collected data back, so the calls
 * must run as Init, Run, Finalise; MShMeasCopyCashArea keeps parallel cache lists.
 */
using ElveBex.Properties;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.IO;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace ElveBex.DraroTro
{
    //----- Класс копирования показателей из книги в книгу
    /// <summary>
    /// Класс копирования типовых срезов листа по его Dic-измерениям
    /// </summary>
    [Serializable]
    public class MshMeasCopy
    {
        /// <summary>
        /// Code of the sender area node. MshMeasCopySndRec looks up its id, then walks up through
        /// the parents to the sheet and the workbook; AreaCodeReceiver is resolved the same way.
        /// </summary>
        public string AreaCodeSender { get; set; } = null;
        public string AreaCodeReceiver { get; set; } = null;
        /// <summary>
        /// Pairs of measure codes, sender first and receiver second; ChangeCodes remaps both sides
        /// through the measure map.
        /// </summary>
        public List<(string, string)> MeasSender_MeasReceiver { get; set; } = new List<(string, string)>();
        /// <summary>
        /// Item2 is the sender dictionary code, Item3 the receiver dictionary code, Item6 the
        /// sender selection and Item7 the receiver selection; Init finds entries by matching Item2
        /// or Item3 against the workbook dictionary code, and Item1, Item4 and Item5 are only
        /// carried through Copy and ChangeCodes.
        /// </summary>
        public List<(bool, string, string, string, int, MShSelection, MShSelection)> DicSender_DicReciever { get; set; } = new List<(bool, string, string, string, int, MShSelection, MShSelection)> ();
        public bool IsAreaSenderObjDataRefresh { get; set; } = false;
        public bool IsAreaReceiverObjDataRefresh { get; set; } = false;
        public bool IsDataReceiverClear { get; set; } = false;
        /// <summary>
        /// Only copied by Copy; nothing in this class reads it.
        /// </summary>
        public int ShtCalcMode { get; set; } = 0;
        /// <summary>
        /// When true, Run returns 7052 if no receiver workbook is open; when false, Run may write
        /// exchange files for receivers that are not open instead.
        /// </summary>
        public bool IsOnLineCopy { get; set; } = true;
        //Служебные переменные
        [NonSerialized]
        public MShFullModel FModel = null;
        [NonSerialized]
        public string TaskActionCode = null;
        /// <summary>
        /// Created anew by MeasCopy_Init and MeasCopy_InitRunFinaliseWrkBkCopy from the current
        /// area codes, so those codes must be set before either call.
        /// </summary>
        [NonSerialized]
        public MshMeasCopySndRec CopySndRec = null;
        /// <summary>
        /// Item1 holds the sender workbook copy objects and Item2 the receiver workbook names
        /// computed at Init; Run does nothing but return 7053 unless Item1 has at least one element
        /// and Item2 is not null.
        /// </summary>
        [NonSerialized]
        public (List<MShMeasCopyWrBk>, List<string>) ListCopyWrkBk = (null, null);
        /// <summary>
        /// Created by Run if null and passed to every RunCopy call, so it accumulates across Run
        /// calls; Finalise reads Key.Item1 as a workbook name and Key.Item2 as a sheet name, and
        /// writes Item3 using the row and column masks Item4 and Item5 for entries whose Item1 is
        /// false.
        /// </summary>
        [NonSerialized]
        public Dictionary<(string, string, string), (bool, MShArea, object[,], bool[], bool[])> RecAreasData = null;
        /// <summary>
        /// Класс копирования показателей
        /// </summary>
        public MshMeasCopy()
        { }
        /// <summary>
        /// Инициализация рабочей книги КОПИРОВАНИЕ
        /// </summary>
        /// <param name="FModel">МОдель Ирархия</param>
        /// <param name="GroupDicSel">Выбор по измерению ДВ</param>
        /// <param name="ErrMessage">Сообщение об ошибке</param>
        /// <returns>Код ошибки</returns>
        public int MeasCopy_Init(MShFullModel FModel, string TaskActionCode, MShSelection GroupDicSel, out string ErrMessage)
        {
            int res = 0;
            ErrMessage = null;
            string SndFilename;
            this.FModel = FModel;
            this.TaskActionCode = TaskActionCode;
            // Resolves sender and receiver workbook identifiers, dictionary codes and selections
            // from AreaCodeSender and AreaCodeReceiver.
            CopySndRec = new MshMeasCopySndRec(FModel, this);
            //----- Обработка листов Отправителя и Получателя
            List<string> SenderWSNames;
            List<string> RecieverWSNames;
            // When the sender workbook has a dictionary, its file names come from intersecting up
            // to three selections: the workbook's own selection, the selection stored for that
            // dictionary, and GroupDicSel when it belongs to the same dictionary; null entries are
            // skipped by GetListWSNames.
            if(CopySndRec.SndWrkBkDicCode != null)
            {
                MShSelection SenderSel = null;
                int SenderIndex = DicSender_DicReciever.FindIndex((sr) => sr.Item2 != null && sr.Item2.Equals(CopySndRec.SndWrkBkDicCode));
                if (SenderIndex >= 0) SenderSel = DicSender_DicReciever[SenderIndex].Item6;
                SenderWSNames = GetListWSNames(FModel, CopySndRec.SndWrkBkIdnt, new List<MShSelection>() { CopySndRec.SndWrkBkSel, SenderSel, (GroupDicSel != null && GroupDicSel.DicCode.Equals(CopySndRec.SndWrkBkDicCode)) ? GroupDicSel : null }, FModel.Model.Vers.ValCode);
            }
            else SenderWSNames = GetListWSNames(FModel, CopySndRec.SndWrkBkIdnt, null, FModel.Model.Vers.ValCode);
            if (CopySndRec.RecWrkBkDicCode != null)
            {
                MShSelection RecieverSel = null;
                int RecieverIndex = DicSender_DicReciever.FindIndex((sr) => sr.Item3 != null && sr.Item3.Equals(CopySndRec.RecWrkBkDicCode));
                if (RecieverIndex >= 0) RecieverSel = DicSender_DicReciever[RecieverIndex].Item7;
                RecieverWSNames = GetListWSNames(FModel, CopySndRec.RecWrkBkIdnt, new List<MShSelection>() { CopySndRec.RecWrkBkSel, RecieverSel, (GroupDicSel != null && GroupDicSel.DicCode.Equals(CopySndRec.RecWrkBkDicCode)) ? GroupDicSel : null }, FModel.Model.Vers.ValCode);
            }
            else RecieverWSNames = GetListWSNames(FModel, CopySndRec.RecWrkBkIdnt, null, FModel.Model.Vers.ValCode);
            //----- Поиск открытой книги
            bool IsSndFind = false;
            bool IsFirst = true;
            bool IsWhile = true;
            foreach (Microsoft.Office.Interop.Excel.Workbook ofv in Globals.ThisAddIn.Application.Workbooks)
            {
                // Special case on the first pass only: if exactly one sender name is expected and
                // the active workbook's name without extension matches it, that workbook is used
                // without calling InitWorkBook, and the scan stops after this pass; SndFilename is
                // assigned inside the condition only when the earlier tests pass.
                if (IsFirst && SenderWSNames.Count == 1 && Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook() != null &&
                            SenderWSNames[0].Equals(SndFilename = Path.GetFileNameWithoutExtension(Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook().Name)))
                {
                    IsSndFind = true;
                    IsWhile = true;
                }
                else
                {
                    SndFilename = Path.GetFileNameWithoutExtension(ofv.Name);
                    // InitWorkBook is called for each other open workbook, and the name check runs
                    // only if it returns true; WrkBook below is then read from ActiveWrkBook.
                    IsWhile = Globals.ThisAddIn.ActiveWrkBook.InitWorkBook(ofv) && SenderWSNames.FindIndex((wn) => wn.Equals(SndFilename)) >= 0;
                }
                if (IsWhile)
                {
                    MShMeasCopyWrBk WorkBookSnd = new MShMeasCopyWrBk(this, SndFilename, Globals.ThisAddIn.ActiveWrkBook.WrkBook.GetWrkBkDic());
                    // A nonzero result stops the whole scan and keeps that error code and message.
                    res = WorkBookSnd.MShMeasCopyWrBk_Init(this, Globals.ThisAddIn.ActiveWrkBook.WrkBook, GroupDicSel, out ErrMessage);
                    if (res == 0)
                    {
                        // Receiver names are stored together with the first successful sender so
                        // that Run can use them later.
                        if (ListCopyWrkBk.Item1 == null) ListCopyWrkBk = (new List<MShMeasCopyWrBk>(), RecieverWSNames);
                        ListCopyWrkBk.Item1.Add(WorkBookSnd);
                    }
                    else
                    {
                        break;
                    }
                }
                if (IsSndFind)
                {
                    break;
                }
                IsFirst = false;
            }
            // Example: identifier "Plan", version "V1" and no selections give the single name
            // "Plan_V1"; if no open workbook has that name, the result is 7052 listing it.
            if(res == 0 && (ListCopyWrkBk.Item1 == null || ListCopyWrkBk.Item1.Count < 1))
            {
                res = 7052;
                ErrMessage = "Нет открытых книг: " + string.Join(", ", SenderWSNames.ToArray());
            }
            return res;
        }
        /// <summary>
        /// Формирование файлов копирования для книг получателей
        /// </summary>
        /// <param name="RecFileNames">Имена книг получателей</param>
        /// <param name="ErrMessage">Сообщение об ошибке</param>
        /// <returns>Код ошибки</returns>
        public int MeasCopy_GenerateFiles(List<string> RecFileNames, out string ErrMessage)
        {
            int res = 0;
            ErrMessage = null;
            // Returns 0 and writes nothing when FModel is null, which is the case before Init or
            // InitRunFinalise has run.
            if (FModel != null)
            {
                // A blank exchange path falls back to an EXCHANGE folder beside the repository
                // file.
                string FilesUrl = Settings.Default.PathExchange;
                if (FilesUrl == null || FilesUrl.Trim().Count() == 0)
                    FilesUrl = Path.GetDirectoryName(Settings.Default.RepositoryFile) + "\\EXCHANGE";
                MSHFileLoader JsonFileLoader = new MSHFileLoader(FilesUrl, null);
                foreach (string RecName in RecFileNames)
                {
                    // One file is written per receiver and sender workbook pair, and the loops
                    // stop at the first nonzero result; ListCopyWrkBk.Item1 must not be null here.
                    for (int i = 0; i < ListCopyWrkBk.Item1.Count && res == 0; i++)
                    {
                        MShMeasCopyWrBk WrkBk = ListCopyWrkBk.Item1[i];
                        // Example: receiver "R", sender workbook "S", action "A" and version "V"
                        // give the file name "R_MSH_S_MSH_A_MSH_V.json", whose content is the
                        // tuple of the action code and the sender workbook object.
                        JsonFileLoader.SetFileName(RecName + "_MSH_" + WrkBk.WrkBkName + "_MSH_" + TaskActionCode + "_MSH_" + FModel.Model.Vers.ValCode + ".json");
                        res = JsonFileLoader.CreateJsonFile(DefaultFunctions.GetEncoding(Settings.Default.JsonEncoding), (TaskActionCode, WrkBk), typeof((string, MShMeasCopyWrBk)), out ErrMessage);
                    }
                    if (res != 0)
                    {
                        break;
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Запуск класса MShMeasCopy. Копирование диапазонов Лист-в-Лист из книг (В тч групповое меню ДВ)
        /// </summary>
        /// <param name="IsSingleWrkBk"></param>
        /// <param name="GroupForDV"></param>
        /// <param name="ErrMessage"></param>
        /// <returns></returns>
        public int MeasCopy_Run(bool IsSingleWrkBk, string GroupForDV, out string ErrMessage)
        {
            int res = 0;
            ErrMessage = null;
            bool IsReceiverOpen = false;
            if (ListCopyWrkBk.Item1 != null && ListCopyWrkBk.Item1.Count > 0 && ListCopyWrkBk.Item2 != null)
            {
                if (RecAreasData == null) RecAreasData = new Dictionary<(string, string, string), (bool, MShArea, object[,], bool[], bool[])>();
                List<string> RecieverWSNames = ListCopyWrkBk.Item2;
                List<string> RecieverWBNames = new List<string>();
                //----- Выолняем копирование
                bool IsRecFind = false;
                bool IsFirst = true;
                bool IsWhile = true;
                string ExclFileName = null;
                foreach (Microsoft.Office.Interop.Excel.Workbook oexv in Globals.ThisAddIn.Application.Workbooks)
                {
                    // Same first-pass special case as in Init: a single expected receiver matching
                    // the active workbook is used directly, and the scan ends after it.
                    if (IsFirst && RecieverWSNames.Count == 1 && Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook() != null &&
                                RecieverWSNames[0].Equals(ExclFileName = Path.GetFileNameWithoutExtension(Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook().Name)))
                    {
                        IsRecFind = true;
                        IsWhile = true;
                    }
                    else if (!IsSingleWrkBk)
                    {
                        ExclFileName = Path.GetFileNameWithoutExtension(oexv.Name);
                        IsWhile = Globals.ThisAddIn.ActiveWrkBook.InitWorkBook(oexv) && RecieverWSNames.FindIndex((wn) => wn.Equals(ExclFileName)) >= 0;
                    } else IsWhile = false;
                    if (IsWhile)
                    {
                        //----- Запуск
                        foreach (MShMeasCopyWrBk item in ListCopyWrkBk.Item1) item.MShMeasCopyWrBk_RunCopy(Globals.ThisAddIn.ActiveWrkBook.WrkBook, RecAreasData, GroupForDV);
                        IsReceiverOpen = true;
                        //----- Запоминаем указанное открытое имя файла
                        RecieverWBNames.Add(ExclFileName);
                    }
                    if (IsRecFind)
                    {
                        break;
                    }
                    IsFirst = false;
                }
                //----- Регистрируем не найденные в открытых книгах
                if (!IsOnLineCopy && GroupForDV == null && !IsSingleWrkBk)
                {
                    List<string> RecieverNotOpenWBNames = RecieverWSNames.Except(RecieverWBNames).ToList();
                    res = MeasCopy_GenerateFiles(RecieverNotOpenWBNames, out ErrMessage);
                }
                // In offline mode having no open receiver is not an error, because the exchange
                // files cover it.
                if (res == 0 && !IsReceiverOpen && IsOnLineCopy)
                {
                    res = 7052;
                    ErrMessage = "Нет открытых книг: " + string.Join(", ", RecieverWSNames.ToArray());
                }
            }
            else
            {
                // Reached when Init found no sender workbook or was never called.
                res = 7053;
                ErrMessage = "Нет данных для копирования";
            }
            return res;
        }/// <summary>
         /// Запуск класса MShMeasCopy. Завершение копирования
         /// </summary>
        public void MeasCopy_Finalise()
        {
            // RecAreasData is not cleared here, so a later Finalise call would write the same
            // entries again.
            if (RecAreasData != null)
            {
                Worksheet Wsht = null;
                foreach (KeyValuePair<(string, string, string), (bool, MShArea, object[,], bool[], bool[])> objAr in RecAreasData)
                    if (!objAr.Value.Item1)
                {
                    Wsht = null;
                    foreach (Workbook WB in Globals.ThisAddIn.Application.Workbooks)
                    {
                        // Matches on WB.Name including its extension, unlike the extension-free
                        // comparisons in Init and Run; if no workbook or sheet matches, the entry
                        // is skipped silently.
                        if (WB.Name.Equals(objAr.Key.Item1))
                        {
                            foreach (Worksheet Ws in WB.Worksheets)
                            {
                                if (Ws.Name.Equals(objAr.Key.Item2))
                                {
                                    Wsht = Ws;
                                    break;
                                }
                            }
                        }
                    }
                    if (Wsht != null)
                        objAr.Value.Item2.ExecData.Rng.SetFormulasToDataRange(Wsht, objAr.Value.Item3, objAr.Value.Item4, objAr.Value.Item5, 0, true, true);
                }
            }
        }
        /// <summary>
        /// Запуск копирования одной книги с деления на файлы
        /// </summary>
        /// <param name="FModel">Модель иерархии</param>
        /// <param name="TaskActionCode">Код действия</param>
        /// <param name="MeasCopyWrkBk">Книта источник копирования</param>
        /// <param name="RecWrkBkName">Имя книги получателя</param>
        /// <param name="ErrMessage">Сообщение об ошибке</param>
        /// <returns></returns>
        public int MeasCopy_InitRunFinaliseWrkBkCopy(MShFullModel FModel, string TaskActionCode, MShMeasCopyWrBk MeasCopyWrkBk, string RecWrkBkName, out string ErrMessage)
        {
            // Runs a full cycle for one given sender workbook object and one receiver name,
            // bypassing Init's scan of open workbooks.
            int res = 0;
            ErrMessage = null;
            this.FModel = FModel;
            this.TaskActionCode = TaskActionCode;
            CopySndRec = new MshMeasCopySndRec(FModel, this);
            ListCopyWrkBk = (new List<MShMeasCopyWrBk>() { MeasCopyWrkBk }, new List<string>() { RecWrkBkName });
            // Single-workbook mode means only the active workbook can be the receiver, and no
            // exchange files are written; Finalise runs only when Run succeeds.
            res = MeasCopy_Run(true,null, out ErrMessage);
            if (res == 0) MeasCopy_Finalise(); 
            return res;
        }
        /// <summary>
        /// Получить список имен выбранных листов Excel
        /// </summary>
        /// <param name="Idnt"></param>
        /// <param name="Sels"></param>
        /// <param name="VrCode"></param>
        /// <returns></returns>
        public List<string> GetListWSNames(MShFullModel FModel, string Idnt, List<MShSelection> Sels, string VrCode)
        {
            //----- Расчет выбора листав по всем выборкам(ам)
            List<string> WSNames = null;
            // Each non-null selection contributes its Status Item2 values, and the result keeps
            // only the values common to all of them.
            if (Sels != null && Sels.Count > 0)
            {
                for (int i = 0; i < Sels.Count; i++) if (Sels[i] != null)
                    {
                        // A selection whose Status is null is computed first by calling limit,
                        // which changes that selection object.
                        if (Sels[i].Status == null) Sels[i].limit(FModel, true, null);
                        if (WSNames == null) WSNames = Sels[i].Status.Select((s) => s.Item2).ToList();
                        else WSNames = WSNames.Intersect(Sels[i].Status.Select((s) => s.Item2)).ToList();
                    }
            }
            List<string> ls;
            // Example: identifier "Bud", selections giving {"01","02"} and {"02","03"}, and
            // version "V1" produce ["Bud_02_V1"]; an empty intersection yields an empty list
            // rather than this fallback.
            if (WSNames == null)
            {
                ls = new List<string>();
                ls.Add(VrCode == null ? Idnt : Idnt + "_" + VrCode);
            }
            else ls = WSNames.Select((d) => VrCode == null ? Idnt + "_" + d : Idnt + "_" + d + "_" + VrCode).ToList();
            return ls;
        }
        /// <summary>
        /// Клонировать перечень копирований
        /// </summary>
        /// <returns></returns>
        public MshMeasCopy Clone()
        {
            // Only the settings properties are carried over; FModel, CopySndRec, ListCopyWrkBk and
            // RecAreasData stay at their defaults in the clone.
            MshMeasCopy res = new MshMeasCopy();
            Copy(res);
            return res;
        }
        /// <summary>
        /// Копировать переченьь копирований
        /// </summary>
        /// <param name="Dest"></param>
        public void Copy(MshMeasCopy Dest)
        {
            Dest.AreaCodeSender = AreaCodeSender;
            Dest.AreaCodeReceiver = AreaCodeReceiver;
            Dest.MeasSender_MeasReceiver = MeasSender_MeasReceiver == null ? null : MeasSender_MeasReceiver.Select((m) => (m.Item1, m.Item2)).ToList();
            // Selections are cloned so that the copy can change them independently, and a null
            // list stays null.
            Dest.DicSender_DicReciever = DicSender_DicReciever == null ? null : DicSender_DicReciever.Select((m) => (m.Item1, m.Item2, m.Item3, m.Item4, m.Item5, m.Item6 == null ? null : m.Item6.Clone(), m.Item7 == null ? null : m.Item7.Clone())).ToList();
            Dest.IsAreaSenderObjDataRefresh = IsAreaSenderObjDataRefresh;
            Dest.IsAreaReceiverObjDataRefresh = IsAreaReceiverObjDataRefresh;
            Dest.IsDataReceiverClear = IsDataReceiverClear;
            Dest.ShtCalcMode = ShtCalcMode;
            Dest.IsOnLineCopy = IsOnLineCopy;
        }
        /// <summary>
        /// Переименовать коды в дереве копирования
        /// </summary>
        /// <param name="GnMp"></param>
        /// <param name="MeasMp"></param>
        public void ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
        {
            string NewGn;
            // GnMp maps area and dictionary codes and MeasMp maps measure codes; codes without a
            // mapping are kept, and null codes are skipped before TryGetValue.
            if (AreaCodeSender != null && GnMp.TryGetValue(AreaCodeSender, out NewGn)) AreaCodeSender = NewGn;
            if (AreaCodeReceiver != null && GnMp.TryGetValue(AreaCodeReceiver, out NewGn)) AreaCodeReceiver = NewGn;
            // The measure pair list is rebuilt, so both lists must be non-null when this method is
            // called.
            MeasSender_MeasReceiver = MeasSender_MeasReceiver.Select((m) => (
                m.Item1 != null && MeasMp.TryGetValue(m.Item1, out NewGn) ? MeasMp[m.Item1] : m.Item1,
                m.Item2 != null && MeasMp.TryGetValue(m.Item2, out NewGn) ? MeasMp[m.Item2] : m.Item2)).ToList();
            MShSelection selSnd, selRec;
            for (int i = 0; i < DicSender_DicReciever.Count(); i++)
            {
                if ((selSnd = DicSender_DicReciever[i].Item6) != null) selSnd.ChangeCodes(GnMp, MeasMp);
                if ((selRec = DicSender_DicReciever[i].Item7) != null) selRec.ChangeCodes(GnMp, MeasMp);
                // Tuples are value types, so the updated element must be stored back into the
                // list, with the sender and receiver dictionary codes mapped. The selections
                // themselves were changed in place.
                string dicSnd = DicSender_DicReciever[i].Item2, dicRec = DicSender_DicReciever[i].Item3;
                DicSender_DicReciever[i] = (DicSender_DicReciever[i].Item1, dicSnd != null && GnMp.TryGetValue(dicSnd, out NewGn) ? NewGn : dicSnd,
                    dicRec != null && GnMp.TryGetValue(dicRec, out NewGn) ? NewGn : dicRec, DicSender_DicReciever[i].Item4, DicSender_DicReciever[i].Item5, selSnd, selRec);
            }
        }
    }
    //----- Класс подготовки реквизитов ячеши экселя источника
    public class MshMeasCopySndRec
    {
        public int SndAreaId;
        public int SndShtId;
        public string SndShtIdnt;
        public int SndWrkBkId;
        public string SndWrkBkIdnt;
        public string SndShtDicCode;
        public string SndWrkBkDicCode;
        public MShSelection SndShtSel;
        public MShSelection SndWrkBkSel;
        public int RecAreaId;
        public int RecShtId;
        public int RecWrkBkId;
        public string RecShtIdnt;
        public string RecWrkBkIdnt;
        public string RecShtDicCode;
        public string RecWrkBkDicCode;
        public MShSelection RecShtSel;
        public MShSelection RecWrkBkSel;
        /// <summary>
        /// Подготовка реквизитов ячеши экселя источника
        /// </summary>
        /// <param name="FModel"></param>
        /// <param name="MeasCopy"></param>
        public MshMeasCopySndRec(MShFullModel FModel, MshMeasCopy MeasCopy)
        {
            // Walks area to parent sheet to parent workbook, then reads each node's identifier and
            // dictionary code.
            SndAreaId = FModel.Model.GetGnIdByCode(MeasCopy.AreaCodeSender);
            SndShtId = FModel.Model.GetParentGnId(SndAreaId);
            SndWrkBkId = FModel.Model.GetParentGnId(SndShtId);
            SndShtIdnt = FModel.Model.GetGnIdntById(SndShtId);
            SndWrkBkIdnt = FModel.Model.GetGnIdntById(SndWrkBkId);
            SndShtDicCode = FModel.Model.GetGnDicCodeById(SndShtId);
            SndWrkBkDicCode = FModel.Model.GetGnDicCodeById(SndWrkBkId);
            // A selection is fetched only when the node has a dictionary code, so a null code
            // always means a null selection.
            if (SndShtDicCode != null) SndShtSel = FModel.Model.GetGnDicSelection(SndShtId);
            else SndShtSel = null;
            if (SndWrkBkDicCode != null) SndWrkBkSel = FModel.Model.GetGnDicSelection(SndWrkBkId);
            else SndWrkBkSel = null;
            // The receiver side is resolved exactly like the sender side, from AreaCodeReceiver.
            RecAreaId = FModel.Model.GetGnIdByCode(MeasCopy.AreaCodeReceiver);
            RecShtId = FModel.Model.GetParentGnId(RecAreaId);
            RecWrkBkId = FModel.Model.GetParentGnId(RecShtId);
            RecShtIdnt = FModel.Model.GetGnIdntById(RecShtId);
            RecWrkBkIdnt = FModel.Model.GetGnIdntById(RecWrkBkId);
            RecShtDicCode = FModel.Model.GetGnDicCodeById(RecShtId);
            RecWrkBkDicCode = FModel.Model.GetGnDicCodeById(RecWrkBkId);
            if (RecShtDicCode != null) RecShtSel = FModel.Model.GetGnDicSelection(RecShtId);
            else RecShtSel = null;
            if (RecWrkBkDicCode != null) RecWrkBkSel = FModel.Model.GetGnDicSelection(RecWrkBkId);
            else RecWrkBkSel = null;
        }
    }

    //----- Класс хранения данных, для реализации кеширования получения и записи данных при копировании
    public class MShMeasCopyCashArea
    {
        /// <summary>
        /// Инициализация минимума и максимума
        /// </summary>
        /// <param name="_ra"></param>
        /// <param name="Row"></param>
        /// <param name="Col"></param>
        public void SetMinMaxRC(int _ra, int Row, int Col)
        {
            // Row and Col are 1-based, hence the minus one; for example Row 1 and Col 3 set index
            // 0 of the row mask and index 2 of the column mask of cached area _ra.
            ListRowUsed[_ra][Row - 1] = true;
            ListColUsed[_ra][Col - 1] = true;
        }
        //----- Дополнительная переменная, для кеширования данных
        public List<(MShArea, string, string, string, string, string)> CashListArea = new List<(MShArea, string, string, string, string, string)>(); //Кеширование листов и областей
        public List<Worksheet> ListSht = new List<Worksheet>(); //Рабочие листы
        public List<object[,]> ListAreaData = new List<object[,]>(); //Значения копируемые
        public List<bool[]> ListRowUsed = new List<bool[]>(); //Используемые строки в ListAreaData
        public List<bool[]> ListColUsed = new List<bool[]>(); //Используемые колонки в ListAreaData
        public List<bool> NeedFinalise = new List<bool>(); //Флаг завершающего делака записи
        public List<(List<string[]>, int, int, int)[,]> ListTo = null; //Расчетное перекодирование
    }
}
