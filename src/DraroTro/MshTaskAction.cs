/*
 * Runs one configured input or output step that moves measure data between Excel workbook areas
 * and an outside source: a database, a web resource, a Python program run remotely or locally, a
 * text or JSON file, or a measure copy. GnType selects the step. ActionRun is the entry point.
 * Imports turn source rows into a list of column names plus one object array per row, then pass
 * them to MShMeasuresSet.DataSetInit and MeasDataSet to write into the areas. Exports read the
 * areas through MSHMeasuresGet.DataRead into OutDtTable and send that table out. Each step reports
 * an integer code, where 0 means success, and the text in ErrMessage. Most later steps run only
 * while that code stays 0. The mapping collections AreaMeasDataMapping, DimsMapping and ReplSels
 * drive both directions. Copy and Clone rebuild them for the target object, and ChangeCodes
 * rewrites their codes through lookup dictionaries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Text;
using System.Data.Common;
using ElveBex.OthForms;
using static ElveBex.DraroTro.DefaultFunctions;
using static ElveBex.DraroTro.APIClient;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Globalization;
namespace ElveBex.DraroTro
{
    /// <summary>
    /// Действие задания ввода-вывода
    /// </summary>
    [global::System.Serializable]
    public class MshTaskAction : MShObject
    {
        /// <summary>
        /// Код соединения с БД выгрузки данных
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_DtDbConnectionCode_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_DbExchange", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_DtDbConnectionCode", typeof(ResourcesLang.ForPropertyGrid))]
        public string DtDbConnectionCode { get; set; } = null;

        /// <summary>
        /// Имя таблицы для выгрузки/загрузки в/из БД
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_TableName_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_DbExchange", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_TableName", typeof(ResourcesLang.ForPropertyGrid))]
        public string TableName { get; set; } = null;

        /// <summary>
        /// Имя поля (в БД и/или выгрузки/загрузки во внешний файл) для версии данных
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_VersionFieldName_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_DataExchange", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_VersionFieldName", typeof(ResourcesLang.ForPropertyGrid))]
        public string VersionFieldName { get; set; } = null;

        /// <summary>
        /// Имя поля для Кода выполняемого задания
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_TskActnFieldName_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_DataExchange", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_TskActnFieldName", typeof(ResourcesLang.ForPropertyGrid))]
        public string TskActnFieldName { get; set; } = null;

        /// <summary>
        /// Имя поля для площадки
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_AreaFieldName_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_DataExchange", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_AreaFieldName", typeof(ResourcesLang.ForPropertyGrid))]
        public string AreaFieldName { get; set; } = null;

        /// <summary>
        /// Нужно ли выгружать пустые значения
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_IsNullValue_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_DataExchange", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_IsNullValue", typeof(ResourcesLang.ForPropertyGrid))]
        public bool IsNullValue { get; set; } = true;

        /// <summary>
        /// Признак сопоставления по показателям
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_IsMeasMapping_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_DataExchange", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_IsMeasMapping", typeof(ResourcesLang.ForPropertyGrid))]
        public bool IsMeasMapping { get; set; } = true;

        /// <summary>
        /// Признак необходимости записи лога работы с БД
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_IsLog_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_DataExchange", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_IsLog", typeof(ResourcesLang.ForPropertyGrid))]
        public bool IsLog { get; set; } = false;

        /// <summary>
        /// Признак необходимости очистки перед загрузкой для всех загружаемых книг группы по введенным версии (если это предусматривается),
        /// площадке (если это предусматривается), и дополнительно в таблице с действиями по введенному наименованию задания
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_IsClean_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_DataExchange", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_IsClean", typeof(ResourcesLang.ForPropertyGrid))]
        public bool IsClean { get; set; } = false;

        /// <summary>
        /// Имя поля (в БД и/или выгрузки/загрузки во внешний файл) для записи Id сценария в таблице 
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_TskActnFieldScenId_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_ScenariosTable", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_TskActnFieldScenId", typeof(ResourcesLang.ForPropertyGrid))]
        public string TskActnFieldScenId { get; set; } = null;

        /// <summary>
        /// Имя поля (в БД и/или выгрузки/загрузки во внешний файл) для записи описания сценария в таблице 
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_TskActnFieldScenName_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_ScenariosTable", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_TskActnFieldScenName", typeof(ResourcesLang.ForPropertyGrid))]
        public string TskActnFieldScenName { get; set; } = null;

        /// <summary>
        /// Имя поля (в БД и/или выгрузки/загрузки во внешний файл) для записи признака удаления сценария в таблице 
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_TskActnFieldScenDeleted_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_ScenariosTable", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_TskActnFieldScenDeleted", typeof(ResourcesLang.ForPropertyGrid))]
        public string TskActnFieldScenDeleted { get; set; } = null;

        /// <summary>
        /// Имя таблицы со сценариями
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_TskActnTableScen_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_ScenariosTable", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_TskActnTableScen", typeof(ResourcesLang.ForPropertyGrid))]
        public string TskActnTableScen { get; set; } = null;

        /// <summary>
        /// Указатель на внешний ресурс (URL)
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_ResourceAddress1_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_WebService", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_ResourceAddress1", typeof(ResourcesLang.ForPropertyGrid))]
        public string ResourceAddress1 { get; set; } = null;

        /// <summary>
        /// Указатель на внешний ресурс (фильтр циклического обращения) (URL)
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_ResourceAddress2ForFltr_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_WebService", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_ResourceAddress2ForFltr", typeof(ResourcesLang.ForPropertyGrid))]
        public string ResourceAddress2ForFltr { get; set; } = null;

        /// <summary>
        /// Указатель на внешний ресурс (фильтр для текущей книги) (URL)
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_ResourceAddress3WrkBkFltr_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_WebService", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_ResourceAddress3WrkBkFltr", typeof(ResourcesLang.ForPropertyGrid))]
        public string ResourceAddress3WrkBkFltr { get; set; } = null;

        /// <summary>
        /// Указатель на внешний ресурс (окончание строки) (URL)
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_ResourceAddress4_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_WebService", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_ResourceAddress4", typeof(ResourcesLang.ForPropertyGrid))]
        public string ResourceAddress4 { get; set; } = null;

        /// <summary>
        /// Идентификатор справочника, для ресурса
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_ForResourceDicIdnt_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_WebService", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_ForResourceDicIdnt", typeof(ResourcesLang.ForPropertyGrid))]
        public string ForResourceDicIdnt { get; set; } = null;

        /// <summary>
        /// Путь до таблицы с показателями в возвращенном из API w/o C# преобразования запросе
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_WebResponseTableVal_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_WebService", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_WebResponseTableVal", typeof(ResourcesLang.ForPropertyGrid))]
        public string WebResponseTableVal { get; set; } = null;

        /// <summary>
        /// JSON с описанием входных данных, для передачи API
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_WebResponseInitJson_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_WebService", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_WebResponseInitJson", typeof(ResourcesLang.ForPropertyGrid))]
        public string WebResponseInitJson { get; set; } = null;

        /// <summary>
        /// Признак необходимости работы Web сервиса для Python (иначе - локально)
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_IsWebPy_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_Python", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_IsWebPy", typeof(ResourcesLang.ForPropertyGrid))]
        public bool IsWebPy { get; set; } = true;

        /// <summary>
        /// Идентификатор задачи для работы Python на удаленном сервере
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_PyWebResPrgName_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_Python", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_PyWebResPrgName", typeof(ResourcesLang.ForPropertyGrid))]
        public string PyWebResPrgName { get; set; } = null;

        /// <summary>
        /// Текст программы Python
        /// </summary>
        [Browsable(true)]
        public string PyPrgText;

        /// <summary>
        /// Путь до выходного на выгрузку файла
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_OutFile_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_TextFileExchange", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_OutFile", typeof(ResourcesLang.ForPropertyGrid))]
        public string OutFile { get; set; } = null;

        /// <summary>
        /// Путь до входного для загрузки файла
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_InFile_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_TextFileExchange", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_InFile", typeof(ResourcesLang.ForPropertyGrid))]
        public string InFile { get; set; } = null;

        /// <summary>
        /// Выбранный формат файла для выгрузки/загрузки
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_FlDataFormat_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_TextFileExchange", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_FlDataFormat", typeof(ResourcesLang.ForPropertyGrid))]
        [TypeConverter(typeof(MSHDataFormat))]
        public string FlDataFormat { get; set; } = null;

        /// <summary>
        /// Описание для разделителя полей в CSV формате и ширины для FIX формата
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_SepFixWidth_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_TextFileExchange", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_SepFixWidth", typeof(ResourcesLang.ForPropertyGrid))]
        public string SepFixWidth { get; set; } = null;

        /// <summary>
        /// Признак того, что названия полей взять из первой строки
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_IsFieldsFirstRow_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_TextFileExchange", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_IsFieldsFirstRow", typeof(ResourcesLang.ForPropertyGrid))]
        public bool IsFieldsFirstRow { get; set; } = true;

        /// <summary>
        /// Кодировка вводимых/выводимых данных в текстовом файле
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_TxtEncoding_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_TextFileExchange", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_TxtEncoding", typeof(ResourcesLang.ForPropertyGrid))]
        [TypeConverter(typeof(ListEncodingTypeValues))]
        public string TxtEncoding { get; set; } = null;

        /// <summary>
        /// Признак произведения полного перерасчета по завершении действия задания
        /// </summary>
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("TskActnProp_IsRecalc_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("TskActnCat_CalcParams", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("TskActnProp_IsRecalc", typeof(ResourcesLang.ForPropertyGrid))]
        public bool IsRecalc { get; set; } = false;

        /// <summary>
        /// Код показателя для порядка загрузки (вне признака анализа соответствия по показателям)
        /// </summary>
        [Browsable(false)]
        public string DataField { get; set; } = null;

        /// <summary>
        /// Соответствие групп и полей (признак сопоставления по показателям)
        /// </summary>
        [Browsable(false)]
        public List<(string GnCode, string MeasCodeGet, string MeasCodeSet, string FieldName)> AreaMeasDataMapping { get; set; } = new List<(string GnCode, string MeasCodeGet, string MeasCodeSet, string FieldName)>();

        /// <summary>
        /// Соответствие измерений справочникам и полям (и признак обратной стороны измерения)
        /// </summary>
        [Browsable(false)]
        public Dictionary<string, (string FieldName, bool IsReverse, string Gap)> DimsMapping { get; set; } = new Dictionary<string, (string FieldName, bool IsReverse, string Gap)>();

        /// <summary>
        /// Python helper that ActionRun creates only when GnType is Py; for other types it keeps
        /// whatever it held before. At the end of ActionRun it is passed to GetTskActnResult, which
        /// reports Python output only when it is non-null and reports no error. NonSerialized, so
        /// it is never stored with the task.
        /// </summary>
        [NonSerialized]
        [Browsable(false)]
        private MShPython Py = null;
        /// <summary>
        /// Model of the current run, assigned from the ActionRun parameter. It is NonSerialized, so
        /// an action that has just been deserialized has it null until ActionRun runs.
        /// </summary>
        [NonSerialized]
        [Browsable(false)]
        private MShFullModel FModel = null;

        /// <summary>
        /// Выбор через формы для измерений
        /// </summary>
        [Browsable(false)]
        public Dictionary<(string GoalCode, string DicCode), MShSelection> ReplSels { get; set; } = new Dictionary<(string GoalCode, string DicCode), MShSelection>();


        /// <summary>
        /// Сохраненный выбор для формирования входного файла с ограничителями для Python
        /// </summary>
        [Browsable(false)]
        public Dictionary<string, List<string>> SvdSelForPy { get; set; } = null;

        /// <summary>
        /// Информация по фильтрации фоновых форм ввода для Python
        /// </summary>
        [Browsable(false)]
        public Dictionary<string, (bool IsFrm, bool IsAreaFrm)> IsAxisFltrForPy { get; set; } = null;

        /// <summary>
        /// Копия задания
        /// </summary>
        [Browsable(false)]
        public MshMeasCopy MeasCopy { get; set; } = null;

        /// <summary>
        /// Итоги по заданию
        /// </summary>
        [NonSerialized]
        [Browsable(false)]
        public string SummaryExecute = null;

        /// <summary>
        /// Выполнить действие
        /// </summary>
        /// <param name="FModel"></param>
        /// <param name="AreasRefs"></param>
        /// <param name="WrkBk"></param>
        /// <param name="PrgsBar"></param>
        /// <param name="ErrMessage"></param>
        /// <param name="ScenCode"></param>
        /// <returns></returns>
        public int ActionRun(MShFullModel FModel, List<(MShArea Area, MShSheet Sheet, MShWrkBook WrkBk, Worksheet WrkSh, Workbook WrkBb)> AreasRefs, MShWrkBook WrkBk, MSHProgressBar PrgsBar, ref int ScenCode, out string ErrMessage)
        {
            // Running result code that is returned at the end: 0 means success and anything else
            // is an error number paired with ErrMessage. In most branches each step checks it
            // before doing work, so the first failure usually decides what is returned.
            int ernmb = 0;
            ErrMessage = null;
            // Holds the CloseDB result separately so that a failed close is reported only when the
            // main database work succeeded; otherwise the earlier error code wins.
            int ernmb2;

            // msrSet is used by branches that write data into the areas. msrGet is used by
            // branches that read the areas. msrGet stays null for DB_Output, Web_Output, TXT_Input
            // and Measure_Copy, which tells GetTskActnResult at the end to list no read sources.
            MShMeasuresSet msrSet = null;
            MSHMeasuresGet msrGet = null;

            // Keeps the model passed in on the instance for the rest of this run.
            this.FModel = FModel;

            // cNames and rowsList are the shape that every import path builds before DataSetInit:
            // the column names in order, plus one object array per row whose items follow that
            // same column order.
            List<string> cNames;
            List<(string Ident, MShDictionary Дic, bool IsReverse, string Gap)> findFlds;
            List<object[]> rowsList;

            // A non-null workbook makes the workbook the context for reading, writing, version and
            // cleanup. Otherwise the full model is used.
            bool isWorkBook = WrkBk != null;

            // The version whose ValCode is sent as the version field value. It comes from the
            // workbook model when a workbook is given, otherwise from the full model. Example:
            // with WrkBk null, vr is FModel.Model.Vers.
            MShDicValue vr = isWorkBook ? WrkBk.Model.Vers : FModel.Model.Vers;

            Workbook WbActiv = Globals.ThisAddIn.Application.ActiveWorkbook;

            // Cancelling through the progress bar returns 7044 at once. This and every later 7044
            // return skip the recalculation block and the result message at the end of the method.
            if (PrgsBar != null && PrgsBar.IsCanceling())
            {
                ErrMessage = "Задание прервано";
                return 7044;
            }

            //Запрос сценария. 26.11.2024
            if ((GnType == (int)MShGeneral.ObjTasGnType.DB_Output || GnType == (int)MShGeneral.ObjTasGnType.DB_Input) && ScenCode < 0 && TskActnFieldScenId != null)
            {
                // The scenario prompt runs only for the two database types, only while ScenCode is
                // negative (no scenario chosen yet), and only when a scenario id field is
                // configured. The scenario table name and name field must also be set, or the
                // result is 1021. Because ScenCode is passed by ref, the chosen code goes back to
                // the caller.
                if (TskActnTableScen != null && TskActnFieldScenName != null)
                {
                    // The dialog gets all model versions, the current version, the connection
                    // code, the progress bar, the scenario table and its field names as one tuple,
                    // and a flag that is true for DB_Output. IsCancel is checked before the dialog
                    // is shown, so the constructor alone can end the step with the cancel code
                    // 9999.
                    ScenariosDlg Scen = new ScenariosDlg(FModel.Versions.Values, FModel.Model.Vers, DtDbConnectionCode, PrgsBar, (TskActnTableScen, VersionFieldName, TskActnFieldScenId, TskActnFieldScenName, TskActnFieldScenDeleted), GnType == (int)MShGeneral.ObjTasGnType.DB_Output);
                    if (!Scen.IsCancel)
                    {
                        // The progress bar is hidden while the modal scenario dialog is open and
                        // shown again afterwards, whichever way the dialog closes.
                        if (PrgsBar != null)
                            PrgsBar.Hide();
                        Scen.ShowDialog();
                        // A non-negative ScenCode from the dialog means a scenario was picked and
                        // is stored in the ref parameter. A negative one means the user backed out
                        // and becomes 9999.
                        if (Scen.ScenCode >= 0)
                            ScenCode = Scen.ScenCode;
                        else
                        {
                            ernmb = 9999;
                            ErrMessage = "Произведена отмена операции";
                        }
                        if (PrgsBar != null)
                            PrgsBar.Unhide();
                    }
                    else
                    {
                        ernmb = 9999;
                        ErrMessage = "Произведена отмена операции";
                    }
                }
                else
                {
                    // Table name or name field is missing while a scenario id field is set, so no
                    // dialog can be built.
                    ernmb = 1021;
                    ErrMessage = "Настроены не все поля таблицы со сценариями";
                }
            }

            // The Python helper is built before the switch from this action and the model, so the
            // Py branch can use it right away.
            if (GnType == (int)MShGeneral.ObjTasGnType.Py)
            {
                Py = new MShPython(FModel, this);
            }

            // The switch runs only when the scenario step left the code at 0. A cancelled or
            // misconfigured scenario therefore skips all data work but still reaches the
            // recalculation block.
            if (ernmb == 0)
            {
                // Second cancel check, because the scenario dialog may have taken a long time.
                if (PrgsBar != null && PrgsBar.IsCanceling())
                {
                    ErrMessage = "Задание прервано";
                    return 7044;
                }
                switch (GnType)
                {
                    // Database to areas: rows are read from the configured table and written into
                    // the workbook or model areas.
                    case (int)MShGeneral.ObjTasGnType.DB_Output: //Загрузить из БД
                        {
                            if (ernmb == 0)//Чтение из БД
                            {
                                if (PrgsBar != null)
                                    PrgsBar.SetAction(this, $"'{ObjName}': чтение из БД");

                                // An unknown connection code ends the step with 9048.
                                if (Globals.ThisAddIn.ExternalDB.TryGetDBConnection(DtDbConnectionCode, out MShDBConnection dbConnection))
                                {
                                    msrSet = new MShMeasuresSet();
                                    // A connection that is already open is used as is and left
                                    // open. A closed one is opened only for this action and closed
                                    // again inside the using block below.
                                    if (dbConnection.IsOpen)
                                    {
                                        // The version and the scenario are alternatives. With no
                                        // scenario (ScenCode < 0), the version object is passed
                                        // and the scenario text is null. Example: ScenCode -1
                                        // gives (vr, null), while ScenCode 12 gives (null, "12").
                                        // The workbook dictionary pair comes from GetWrkBkDic, or
                                        // is (null, null) without a workbook.
                                        if ((ernmb = Globals.ThisAddIn.ExternalDB.DtLoadDB(this, ScenCode < 0 ? vr : null, ScenCode < 0 ? null : ScenCode.ToString(), WrkBk != null ? WrkBk.GetWrkBkDic() : (null, null), out cNames, out rowsList, out ErrMessage)) == 0)
                                        {
                                            if (cNames != null && rowsList != null)
                                            {
                                                // Column index of DataField, used as the value
                                                // column when matching is not done by measures. It
                                                // is -1 when IsMeasMapping is set, when DataField is
                                                // empty, or when no column matches. Example: cNames
                                                // ["Ver","Area","Val"] with DataField "Val" gives 2.
                                                int fInd = (IsMeasMapping || string.IsNullOrEmpty(DataField)) ? -1 : cNames.FindIndex(c => c.Equals(DataField));
                                                // The rows are loaded into msrSet in memory,
                                                // together with the dimension mapping, the
                                                // replacement selections and the area-measure
                                                // mapping that decide where each row goes.
                                                msrSet.DataSetInit(WrkBk != null ? WrkBk : FModel, (cNames, rowsList), fInd, DimsMapping, ReplSels, AreaMeasDataMapping);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The object returned by OpenDB is disposed when this
                                        // block ends, which comes after the CloseDB call inside
                                        // it.
                                        using (Globals.ThisAddIn.ExternalDB.OpenDB(DtDbConnectionCode, PrgsBar, out ernmb, out ErrMessage))
                                        {
                                                if ((ernmb = Globals.ThisAddIn.ExternalDB.DtLoadDB(this, ScenCode < 0 ? vr : null, ScenCode < 0 ? null : ScenCode.ToString(), WrkBk != null ? WrkBk.GetWrkBkDic() : (null, null), out cNames, out rowsList, out ErrMessage)) == 0)
                                                {
                                                    if (cNames != null && rowsList != null)
                                                    {
                                                        int fInd = (IsMeasMapping || string.IsNullOrEmpty(DataField)) ? -1 : cNames.FindIndex(c => c.Equals(DataField));
                                                        msrSet.DataSetInit(WrkBk != null ? WrkBk : FModel, (cNames, rowsList), fInd, DimsMapping, ReplSels, AreaMeasDataMapping);
                                                    }
                                                }
                                            // Closes the connection this block opened, even when
                                            // the load failed. The close code is kept only when
                                            // the load returned 0.
                                            ernmb2 = Globals.ThisAddIn.ExternalDB.CloseDB(DtDbConnectionCode, ref ErrMessage);
                                            ernmb = ernmb != 0 ? ernmb : ernmb2;
                                        }

                                    }
                                    //Загрузка в область данных
                                    if (ernmb == 0)
                                    {
                                        // Last cancel check before the areas are changed.
                                        if (PrgsBar != null && PrgsBar.IsCanceling())
                                        {
                                            ErrMessage = "Задание прервано";
                                            return 7044;
                                        }
                                        if (PrgsBar != null)
                                            PrgsBar.SetAction(this, "запись в область данных");
                                        // Writes the loaded rows into the areas listed in
                                        // AreasRefs, passing this action for its settings.
                                        ernmb = msrSet.MeasDataSet(PrgsBar, AreasRefs, out ErrMessage, false, false, false, this);
                                    }

                                    // The summary is kept on the instance and printed by
                                    // GetTskActnResult after a successful run.
                                    if (ernmb == 0)
                                        SummaryExecute = $"{ObjName}:{Environment.NewLine}{msrSet.GetSummarySet()}";
                                }
                                else
                                {
                                    // Same missing-connection outcome as in the input branch.
                                    ernmb = 9048;
                                    ErrMessage = "Отсутствует описание соединения с БД";
                                }
                            }

                            break;
                        }

                    // Areas to database: the areas are read into OutDtTable, then saved into
                    // TableName, optionally after deleting older rows.
                    case (int)MShGeneral.ObjTasGnType.DB_Input: //Выгрузить в БД
                        {
                            msrGet = new MSHMeasuresGet();
                            if (ernmb == 0)
                            {
                                //выгрузим данные из книги
                                msrGet.DataGetInit(WrkBk != null ? WrkBk : FModel, this, false, null, null, null, true, !string.IsNullOrEmpty(TskActnFieldScenId) ? Convert.ToString(ScenCode) : null);
                                // DataGetInit is given the scenario code as text only when a
                                // scenario id field is configured. At that point ScenCode is
                                // non-negative, because the scenario step either set it or left a
                                // nonzero code that skipped the switch.
                                ernmb = msrGet.DataRead(PrgsBar, AreasRefs, out ErrMessage);
                            }
                            if (ernmb == 0)//Запись в БД
                            {
                                // The connection lookup happens only after the read succeeded, so
                                // a missing connection is reported only when there is data to
                                // save.
                                if (Globals.ThisAddIn.ExternalDB.TryGetDBConnection(DtDbConnectionCode, out MShDBConnection dbConnection))
                                {
                                    if (PrgsBar != null)
                                        PrgsBar.SetAction(this, $"'{ObjName}': запись в БД");

                                    if (dbConnection.IsOpen)
                                    {
                                        // With IsClean set, old rows are deleted once for each
                                        // source entry that DataRead collected in
                                        // AreasFillShtValWrkBkVal. The delete uses the scenario
                                        // when one is set, and the workbook or model context
                                        // depending on isWorkBook.
                                        if (IsClean)
                                        {
                                            // The loop stops at the first failed delete, and the
                                            // save below is then skipped. Example: with three
                                            // entries where the second delete fails, the third is
                                            // not deleted and nothing is saved.
                                            for (int rWs = 0; rWs < msrGet.AreasFillShtValWrkBkVal.Count && ernmb == 0; rWs++)
                                                if (isWorkBook)//3.10.2024
                                                    ernmb = Globals.ThisAddIn.ExternalDB.DeleteRecordsDtTable(WrkBk, DtDbConnectionCode, ScenCode < 0 ? null : ScenCode.ToString(), this, msrGet.AreasFillShtValWrkBkVal[rWs], out ErrMessage);
                                                else ernmb = Globals.ThisAddIn.ExternalDB.DeleteRecordsDtTable(FModel, DtDbConnectionCode, ScenCode < 0 ? null : ScenCode.ToString(), this, msrGet.AreasFillShtValWrkBkVal[rWs], out ErrMessage);
                                        }
                                        // Saves OutDtTable to TableName using the SQL_Select text
                                        // that DataRead prepared. It runs only when every delete
                                        // succeeded or none was requested.
                                        if (ernmb == 0)//3.10.2024
                                            ernmb = Globals.ThisAddIn.ExternalDB.DtSaveDB(DtDbConnectionCode, TableName, msrGet.SQL_Select, msrGet.OutDtTable, out ErrMessage);
                                    }
                                    else
                                    {
                                        // Unlike the DB_Output path, this one checks the OpenDB
                                        // result before deleting or saving.
                                        using (Globals.ThisAddIn.ExternalDB.OpenDB(DtDbConnectionCode, PrgsBar, out ernmb, out ErrMessage))
                                        {
                                            if (ernmb == 0)
                                            {
                                                if (IsClean)
                                                {
                                                    for (int rWs = 0; rWs < msrGet.AreasFillShtValWrkBkVal.Count() && ernmb == 0; rWs++)
                                                        if (isWorkBook)//3.10.2024
                                                            ernmb = Globals.ThisAddIn.ExternalDB.DeleteRecordsDtTable(WrkBk, DtDbConnectionCode, ScenCode < 0 ? null : ScenCode.ToString(), this, msrGet.AreasFillShtValWrkBkVal[rWs], out ErrMessage);
                                                        else ernmb = Globals.ThisAddIn.ExternalDB.DeleteRecordsDtTable(FModel, DtDbConnectionCode, ScenCode < 0 ? null : ScenCode.ToString(), this, msrGet.AreasFillShtValWrkBkVal[rWs], out ErrMessage);
                                                }
                                                if (ernmb == 0)//3.10.2024
                                                    ernmb = Globals.ThisAddIn.ExternalDB.DtSaveDB(DtDbConnectionCode, TableName, msrGet.SQL_Select, msrGet.OutDtTable, out ErrMessage);
                                            }

                                            // Closes the connection opened here. A close error is
                                            // reported only when everything before it succeeded.
                                            ernmb2 = Globals.ThisAddIn.ExternalDB.CloseDB(DtDbConnectionCode, ref ErrMessage);
                                            ernmb = ernmb != 0 ? ernmb : ernmb2;
                                        }
                                    }
                                }
                                else
                                {
                                    // The connection code has no description, so nothing is
                                    // written.
                                    ernmb = 9048;
                                    ErrMessage = "Отсутствует описание соединения с БД";
                                }
                            }

                            break;
                        }

                    // Python step: the areas are read, turned into the program's input, run on the
                    // web service or locally, and the solver result is written back into the
                    // areas.
                    case (int)MShGeneral.ObjTasGnType.Py:
                        {
                            msrGet = new MSHMeasuresGet();
                            if (ernmb == 0)
                            {
                                //выгрузим данные из книги
                                msrGet.DataGetInit(WrkBk != null ? WrkBk : FModel, this, false, null, null, null, true, null);
                                // Reads the areas into msrGet.OutDtTable. This same table is later
                                // filled with the result and written back.
                                ernmb = msrGet.DataRead(PrgsBar, AreasRefs, out ErrMessage);
                            }

                            //вызов программы Python, если нет фильтра по показателям (в этом случае можно обойтись только макросами)
                            if (ernmb == 0)//Чтение из JSON
                            {
                                // Python input is built from a single DataField column, so
                                // matching by measures is refused with 1048.
                                if (!IsMeasMapping)
                                {
                                    if (PrgsBar != null)
                                        PrgsBar.SetAction(this, $"'{ObjName}': подготовка данных для выгрузки в Python");
                                    // Turns the read table into the Python input dictionaries,
                                    // using the data field, the dimension mapping, and whether
                                    // empty values are included.
                                    ernmb = Py.CreateDictionaryOutData(msrGet.OutDtTable, DataField, DimsMapping, IsNullValue, out ErrMessage);
                                    if (ernmb == 0)
                                    {
                                        JObject getedObj = null;
                                        // The same input payload is either posted to the web
                                        // service or written to a local file, depending on
                                        // IsWebPy.
                                        object pyInData = Py.CreateJsonInData();

                                        if (PrgsBar != null)
                                            PrgsBar.SetAction(this, $"'{ObjName}': формирование задания Web сервису");

                                        // The web service path starts a remote task and later
                                        // fetches its result. The local path writes a file and
                                        // reads the answer file back.
                                        if (IsWebPy)
                                        {
                                            // Endpoint names can be overridden through
                                            // Py.PyParameters. The defaults are "newtask" and
                                            // "gettaskresult".
                                            if (!Py.PyParameters.TryGetValue("newtask", out string newTask)) newTask = "newtask";
                                            if (!Py.PyParameters.TryGetValue("gettaskresult", out string gettask)) gettask = "gettaskresult";
                                            if (PrgsBar != null)
                                                PrgsBar.Hide();
                                            // Posts to "<newtask>/<program>". The program is
                                            // PyWebResPrgName, or "MSH_PRGTEXT" when that name is
                                            // empty. Example: no overrides and an empty name give
                                            // "newtask/MSH_PRGTEXT".
                                            if ((ernmb = RestAPIWebPy.RestPostContent($"{newTask}/{(string.IsNullOrEmpty(PyWebResPrgName) ? "MSH_PRGTEXT" : PyWebResPrgName)}", pyInData, out JToken jResp, out ErrMessage)) == 0)
                                            {
                                                // The TaskID from the response is what the status
                                                // monitor polls and what the result request uses.
                                                // The modal monitor sets the code and message that
                                                // decide whether the result is fetched.
                                                string taskId = Convert.ToString(((JObject)jResp)["TaskID"]);
                                                StatMonitor stMon = new StatMonitor($"'{ObjName}': выполнение задания Web сервисом", Py, taskId, false);
                                                stMon.ShowDialog();
                                                ernmb = stMon.ErrCode;
                                                ErrMessage = stMon.ErrMessage;
                                                if (ernmb == 0)
                                                {
                                                    if (PrgsBar != null)
                                                    {
                                                        PrgsBar.Unhide();
                                                        PrgsBar.SetAction(this, $"'{ObjName}': получение данных из Web сервиса и запись в формы");
                                                    }
                                                    // Fetches "<gettask>/<taskId>". A null result leaves
                                                    // getedObj null, and the status check below is then
                                                    // skipped.
                                                    if ((ernmb = RestAPIWebPy.RestGetContent($"{gettask}/{taskId}", out object jResult, out ErrMessage)) == 0 && jResult is not null)
                                                    {//Result from C#
                                                        getedObj = (JObject)jResult;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // On a failed post, the hidden progress bar is shown
                                                // again, because the success path is the only one
                                                // that unhides it later.
                                                if (PrgsBar != null)
                                                    PrgsBar.Unhide();
                                            }
                                        }
                                        else
                                        {
                                            // Local mode: CreateOutFile writes the payload, the
                                            // monitor runs with no task id and a true flag, and
                                            // ReadInFile parses the answer into getedObj.
                                            if ((ernmb = Py.CreateOutFile(pyInData, out ErrMessage)) == 0)
                                            {
                                                if (PrgsBar != null)
                                                    PrgsBar.Hide();
                                                var gF = new StatMonitor($"'{ObjName}': выполнение задания Web сервисом", Py, null, true);
                                                gF.ShowDialog();
                                                if (PrgsBar != null)
                                                    PrgsBar.Unhide();
                                                ernmb = gF.ErrCode;
                                                ErrMessage = gF.ErrMessage;
                                                if (ernmb == 0)
                                                {
                                                    if (PrgsBar != null)
                                                        PrgsBar.SetAction(this, $"'{ObjName}': получение данных из Web сервиса и запись в формы");
                                                    ernmb = Py.ReadInFile(out getedObj, out ErrMessage);
                                                }
                                            }
                                        }
                                        // The solver Status in the result object is mapped to an
                                        // outcome. Only statuses 1 and 2 keep the code at 0.
                                        if (ernmb == 0 && getedObj is not null)
                                        {
                                            // A Status that is missing or not an integer ends with
                                            // 9999 and the generic "Error" text.
                                            if (int.TryParse(Convert.ToString(getedObj[$"Status"]), out int ojbSt))
                                                switch (ojbSt)
                                                {
                                                    // The mapping is: -4 gives 9038 (no program), -3
                                                    // gives 9036 with the service's Error text, -2 gives
                                                    // 9037 (stopped by user), -1 and 0 give 9039 (no
                                                    // optimum found), 3 gives 9040, 4 gives 9041, and
                                                    // any other integer gives 9999.
                                                    case -4:
                                                        ernmb = 9038;
                                                        ErrMessage = $"Не задана программа для запуска";
                                                        break;
                                                    case -3:
                                                        ernmb = 9036;
                                                        ErrMessage = $"Ошибка работы Web сервиса:{Environment.NewLine}{getedObj[$"Error"]}";
                                                        break;
                                                    case -2:
                                                        ernmb = 9037;
                                                        ErrMessage = $"Работа Web сервиса прервана пользователем";
                                                        break;
                                                    case -1:
                                                    case 0:
                                                        ernmb = 9039;
                                                        ErrMessage = $"Оптимальное решение не найдено";
                                                        break;
                                                    // Statuses 1 and 2 are both accepted: 1 and 2 mean
                                                    // an optimal plan or a feasible but not optimal plan
                                                    // was found, and the result is read in either case.
                                                    case 1:
                                                    case 2: //Найдено оптимальное решение/Допустимый план найден, но не оптимальный
                                                            //Читаем результат
                                                        int gcol = 2;
                                                        // Objective and time are printed with two decimals
                                                        // in invariant culture. Example: 12345.678 becomes
                                                        // "12,345.68".
                                                        string format = $"N{gcol}";
                                                        // A missing or JSON-null Objective is shown as 0
                                                        // instead of failing the conversion.
                                                        double objVal = getedObj["Objective"] is not null && getedObj["Objective"].Type != JTokenType.Null ? Convert.ToDouble(getedObj["Objective"]) : 0;
                                                        decimal timeSolved = Convert.ToDecimal(getedObj["TimeSolved"]);
                                                        // The Result object is written back into
                                                        // msrGet.OutDtTable, so the conversion below works
                                                        // on the solved values in the same table that was
                                                        // read from the areas.
                                                        Py.ReFillDtTableInData(FModel, (JObject)getedObj["Result"], msrGet.OutDtTable);
                                                        Py.OutputResultData.AppendLine(
                                                            $"Найдено оптимальное решение. Значение целевой функции: {objVal.ToString(format, CultureInfo.InvariantCulture)}{Environment.NewLine}Время расчета (мин): {timeSolved.ToString(format, CultureInfo.InvariantCulture)}");
                                                        break;
                                                    case 3:
                                                        ernmb = 9040;
                                                        ErrMessage = $"Оптимальное решение не существует";
                                                        break;
                                                    case 4:
                                                        ernmb = 9041;
                                                        ErrMessage = $"Задача безгранична, решение не найдено";
                                                        break;
                                                    default:
                                                        ernmb = 9999;
                                                        ErrMessage = $"Unknown Error";
                                                        break;
                                                }
                                            else
                                            {
                                                ernmb = 9999;
                                                ErrMessage = $"Error";
                                            }
                                        }
                                    }
                                    // The solved table is converted into the column-name and
                                    // row-array shape that DataSetInit expects. On failure both
                                    // are null.
                                    if (ernmb == 0)
                                    {
                                        cNames = new List<string>();
                                        foreach (DataColumn cItem in msrGet.OutDtTable.Columns)
                                            cNames.Add(cItem.ColumnName);
                                        var q1 = from t in msrGet.OutDtTable.AsEnumerable() select t;
                                        // Each row's ItemArray follows the table's Columns order,
                                        // so the arrays line up with cNames.
                                        rowsList = q1.Select(r => r.ItemArray).ToList();
                                    }
                                    else
                                    {
                                        rowsList = null;
                                        cNames = null;
                                    }
                                    if (ernmb == 0)
                                    {
                                    //Загрузка в память в одну таблицу
                                    msrSet = new MShMeasuresSet();
                                    // Same DataField index rule as in the database branch. Here
                                    // IsMeasMapping is always false, so only an empty or unmatched
                                    // DataField gives -1.
                                    int fInd1 = (IsMeasMapping || string.IsNullOrEmpty(DataField)) ? -1 : cNames.FindIndex(c => c.Equals(DataField));
                                    msrSet.DataSetInit(WrkBk != null ? WrkBk : FModel, (cNames, rowsList), fInd1, DimsMapping, ReplSels, AreaMeasDataMapping);
                                    //Загрузка в область данных
                                    if (PrgsBar != null && PrgsBar.IsCanceling())
                                    {
                                        // Cancel check before the areas are changed with the
                                        // Python result.
                                        ErrMessage = "Задание прервано";
                                        return 7044;
                                    }

                                    if (PrgsBar != null)
                                        PrgsBar.SetAction(this, "запись в область данных");
                                    // Writes the solved values into the areas and, on success,
                                    // records the summary.
                                    ernmb = msrSet.MeasDataSet(PrgsBar, AreasRefs, out ErrMessage, false, false, false, this);

                                    if (ernmb == 0)
                                        SummaryExecute = $"{ObjName}:{Environment.NewLine}{msrSet.GetSummarySet()}";
                                    }
                                }
                                else
                                {
                                    // Reached when IsMeasMapping is set; see the check above.
                                    ernmb = 1048;
                                    ErrMessage = $"Для программы Python не может быть установлен признак Расположение показателей в столбцах";
                                }
                            }
                            else
                            {
                                // Any failure in reading the areas ends the Python step with 1047
                                // and this generic message.
                                ernmb = 1047;
                                ErrMessage = $"Ошибка подготовки данных для Python";
                            }
                            break;
                        }
                    // Web resource to areas: one request is made, or one per dictionary value when
                    // a cycle dictionary is configured. All rows are gathered into one list and
                    // then written into the areas.
                    case (int)MShGeneral.ObjTasGnType.Web_Output:
                        {
                            if (PrgsBar != null)
                                PrgsBar.SetAction(this, $"'{ObjName}': чтение из Web сервиса");
                            // ResourceAddress1 is the base of every request. Without it, the step
                            // fails with 7029.
                            if (ResourceAddress1 is not null)
                            {
                                // Without a current login, a login form is shown. If the user does
                                // not confirm it, IsLogin stays false and the step ends with 9012.
                                if (!APIClient.IsLogin)
                                {
                                    ExternLogin eLogin = new ExternLogin(APIClient.WebServer, APIClient.Usr);
                                    eLogin.ShowDialog();
                                    if (eLogin.IsEnter)
                                        APIClient.SetLoginParameters(eLogin.Server, eLogin.User, eLogin.Password);
                                }

                                if (APIClient.IsLogin)
                                {
                                    // isAll true means a single request with no cycle filter. It
                                    // becomes false when a cycle dictionary is resolved, or after
                                    // the first pass of the request loop.
                                    bool isAll = true;
                                    string DicCode = null;
                                    MShDictionary fromDic = null;
                                    List<int> suitableFromIds = null;
                                    // A blank dictionary identifier is treated like none at all,
                                    // leaving the single unfiltered request.
                                    if (ForResourceDicIdnt is not null && Enumerable.Count(ForResourceDicIdnt.Trim()) > 0)
                                    {
                                        // An identifier that names no dictionary gives 7031. The
                                        // rest still builds a request list, but the loop below
                                        // does not run because the code is nonzero.
                                        if ((DicCode = FModel.Model.GetDictionaryCodeByIdnt(ForResourceDicIdnt)) is not null)
                                        {
                                            isAll = false;
                                            fromDic = FModel.Model.Dictionaries[DicCode];
                                            suitableFromIds = new List<int>();
                                            List<(int Id, string RangeName)> suitableFrom = null;
                                            // Only areas named in AreaMeasDataMapping add values
                                            // to the cycle. Other areas in AreasRefs are ignored
                                            // here.
                                            List<string> mappedGnCodes = AreaMeasDataMapping.Select(a => a.GnCode).Distinct().ToList();
                                            // For each of those areas, the dictionary is looked
                                            // for on the X axis first and on the Y axis only when
                                            // X lacks it. The status list of that axis gives the
                                            // candidate values.
                                            foreach (var (Area, Sheet, WrkBook, WrkSheet, WrkBook1) in AreasRefs)
                                                if (mappedGnCodes.Contains(Area.ObjCode))
                                                {
                                                    int ind;
                                                    if ((ind = Area.AxisX.Dics.FindIndex(d => d.Selection.DicCode.Equals(DicCode))) >= 0)//Плохо работает при множестве вставленных столбцов. Если быстро выбрасывать столбец, то прочитанный список из selection.status не всегда не содержит удаленный столбец
                                                        suitableFrom = Area.AxisX.Dics[ind].Selection.Status;
                                                    else
                                                    if ((ind = Area.AxisY.Dics.FindIndex(d => d.Selection.DicCode.Equals(DicCode))) >= 0)
                                                        suitableFrom = Area.AxisY.Dics[ind].Selection.Status;
                                                    if (ind >= 0)
                                                    {
                                                        // A stored replacement selection for this area and
                                                        // dictionary is limited first, then intersected with
                                                        // the axis status. The result is united across
                                                        // areas, so each value appears once. Example: area A
                                                        // status {1,2,3} with selection {2,3,5} gives {2,3};
                                                        // area B {4} without a selection adds 4, giving
                                                        // {2,3,4}. These ids are later used as indexes into
                                                        // fromDic.Values.
                                                        if (ReplSels.TryGetValue((Area.ObjCode, DicCode), out MShSelection vSel))
                                                        {
                                                            vSel.limit(FModel);
                                                            suitableFromIds = suitableFromIds.Union(suitableFrom.Select(d => d.Item1).Intersect(vSel.Status.Select(r => r.Item1))).ToList();
                                                        }
                                                        else suitableFromIds = suitableFromIds.Union(suitableFrom.Select(d => d.Id)).ToList();
                                                    }
                                                }
                                        }
                                        else
                                        {
                                            ernmb = 7031;
                                            ErrMessage = $"Справочник не найден по идентификатору '{ForResourceDicIdnt}'";
                                        }
                                    }

                                    (string Item1, string Item2) = isWorkBook ? WrkBk.GetWrkBkDic() : (null, null);
                                    // Workbook filter text for ResourceAddress3WrkBkFltr. It stays
                                    // null unless a workbook with a dictionary value is given and
                                    // the template is set.
                                    string fltrRsrsAdr3 = null;
                                    if (ernmb == 0 && isWorkBook && Item1 is not null && Item2 is not null && ResourceAddress3WrkBkFltr is not null)
                                    {
                                        // Only the first {...} fragment of the template is used.
                                        // Its part before '[' is an identifier that is resolved to
                                        // a dictionary code.
                                        if (getBetween(ResourceAddress3WrkBkFltr, "{", "}", 0).Item1 is string resFrg)
                                        {
                                            int sub_i = resFrg.IndexOf('[');
                                            // The '[' counts as a separator only after the first
                                            // character, so a fragment starting with '[' is
                                            // resolved whole.
                                            string getedIdent = FModel.Model.GetCodeByIdnt(sub_i > 0 ? resFrg.Substring(0, sub_i).Trim() : resFrg.Trim());
                                            // The resolved code must be the workbook's own
                                            // dictionary. Otherwise the step fails with 7031 and
                                            // no filter text.
                                            if (getedIdent is not null && Item1.Equals(getedIdent))
                                            {
                                                string prmFrg;
                                                // Without a [parameter], the placeholder becomes the
                                                // workbook's value code. With one, it becomes that
                                                // parameter of the matching dictionary value.
                                                // Example: template "&site={Sites[Num]}", workbook
                                                // value "S01" whose Num is 100, gives "&site=100".
                                                if ((prmFrg = getBetween(ResourceAddress3WrkBkFltr, "[", "]", 0).Item1) is null)
                                                    fltrRsrsAdr3 = ResourceAddress3WrkBkFltr.Replace("{" + resFrg + "}", Item2);
                                                else
                                                {
                                                    MShDictionary dic = FModel.Model.Dictionaries[Item1];
                                                    // If the workbook's value code is not in the
                                                    // dictionary, the plain value code is used instead
                                                    // of a parameter.
                                                    int vIndx = dic.Values.FindIndex(v => v.ValCode.Equals(Item2));
                                                    if (vIndx >= 0)
                                                        fltrRsrsAdr3 = ResourceAddress3WrkBkFltr.Replace("{" + resFrg + "}", Convert.ToString(dic.GetDVVal(vIndx, prmFrg)));//по идентификатор параметра
                                                    else
                                                        fltrRsrsAdr3 = ResourceAddress3WrkBkFltr.Replace("{" + resFrg + "}", Item2);
                                                }
                                            }
                                            else
                                            {
                                                ernmb = 7031;
                                                ErrMessage = $"Идентификатор справочника (в фильтре) неверен или у книги не установлен такой справочник";
                                                fltrRsrsAdr3 = null;
                                            }
                                        }
                                    }
                                    else fltrRsrsAdr3 = null;

                                    // Placeholders in ResourceAddress2ForFltr that will be
                                    // replaced for each cycle value. Each entry holds the
                                    // parameter name and the placeholder's start and end
                                    // positions.
                                    List<(string subString, int start, int end)> foundCycles = new List<(string subString, int start, int end)>();
                                    List<(string subString, int start, int end)> foundFltrs;
                                    string fltrRsrsAdr2 = ResourceAddress2ForFltr;
                                    // The cycle template is used only with a resolved cycle
                                    // dictionary that has a FormulaIdent, and only when at least
                                    // one {...} placeholder is found. Otherwise no cycle filter
                                    // text is added.
                                    if (ResourceAddress2ForFltr is not null && fromDic is not null && fromDic.FormulaIdent is not null &&
                                        Enumerable.Count(foundFltrs = getBetween(ResourceAddress2ForFltr, "{", "}")) > 0)
                                    {
                                        foreach ((string subString, int start, int end) fltr in foundFltrs)
                                        {
                                            int sub_i = fltr.subString.IndexOf('[');
                                            // Each placeholder must name the cycle dictionary's
                                            // FormulaIdent. The parameter is always taken from the
                                            // first [...] of the whole address, so every
                                            // placeholder gets that same parameter. A mismatch
                                            // sets 7032 and drops the template.
                                            if (fromDic.FormulaIdent.Equals(sub_i > 0 ? fltr.subString.Substring(0, sub_i).Trim() : fltr.subString.Trim()))
                                                foundCycles.Add((getBetween(ResourceAddress2ForFltr, "[", "]", 0).Item1, fltr.start, fltr.end));
                                            else
                                            {
                                                ernmb = 7032;
                                                ErrMessage = $"Идентификатор справочника (в фильтре) неверен или у цикла не установлен такой справочник";
                                                fltrRsrsAdr2 = null;
                                            }
                                        }
                                    }
                                    else fltrRsrsAdr2 = null;

                                    // Rows from every request are appended to this one list, so
                                    // all cycle values end up in a single data set.
                                    rowsList = new List<object[]>();
                                    // Field list that GetDataCascade fills columns into. The cycle
                                    // dictionary is included even without a field name. It is
                                    // passed by ref, so the call may update it between iterations.
                                    findFlds = GetDtDimsFields(FModel.Model, DicCode);

                                    // Template length, used to copy the text that follows the last
                                    // placeholder.
                                    int totalLen = fltrRsrsAdr2 is null ? 0 : fltrRsrsAdr2.Length;
                                    // With isAll set, the loop makes exactly one unfiltered pass.
                                    // Otherwise it makes one pass per suitable id. Any nonzero
                                    // code stops the loop.
                                    for (int i = 0; ernmb == 0 && (isAll || (fromDic is not null && i < Enumerable.Count(suitableFromIds))); i++)
                                    {
                                        string fltrAdr2;
                                        // For the current value, the template is rebuilt: text
                                        // before each placeholder is copied, the placeholder is
                                        // replaced by the value's parameter, and copying resumes
                                        // just past the placeholder's end.
                                        if (!isAll && fltrRsrsAdr2 is not null)
                                        {
                                            int cutNext = 0;
                                            fltrAdr2 = null;
                                            foreach (var item in foundCycles)
                                            {
                                                // Appending null in C# adds nothing, so the first
                                                // append and empty gaps need no special case.
                                                fltrAdr2 += (item.start > cutNext ? fltrRsrsAdr2.Substring(cutNext, item.start - cutNext) : null) + Convert.ToString(fromDic.GetDVVal(suitableFromIds[i], item.subString));
                                                cutNext = item.end + 1;
                                            }
                                            // Appends whatever follows the last placeholder.
                                            if (cutNext < totalLen)
                                                fltrAdr2 += fltrRsrsAdr2.Substring(cutNext);
                                        }
                                        else
                                            fltrAdr2 = null;

                                        // The request address is the base, then the cycle filter,
                                        // then the workbook filter, then the ending. Null parts
                                        // add nothing. The version field name and value and the
                                        // current cycle value's code go along, so the returned
                                        // rows can be tagged.
                                        ernmb = APIClient.GetDataCascade(ResourceAddress1 + fltrAdr2 + fltrRsrsAdr3 + ResourceAddress4,
                                            (VersionFieldName, vr.ValCode), WebResponseTableVal,
                                            ref findFlds, !isAll && fromDic is not null ? fromDic.Values[suitableFromIds[i]].ValCode : null,
                                            rowsList, out ErrMessage);
                                        // Ensures that an unfiltered run makes only one pass: with
                                        // fromDic null, the loop condition is false from the
                                        // second pass on.
                                        isAll = false;
                                    }
                                    msrSet = new MShMeasuresSet();
                                    // Column names come from the field list as GetDataCascade left
                                    // it, matching the appended row arrays.
                                    List<string> nmsOut = findFlds.Select(c => c.Ident).ToList();
                                    int fInd1 = (IsMeasMapping || string.IsNullOrEmpty(DataField)) ? -1 : nmsOut.FindIndex(c => c.Equals(DataField));
                                    msrSet.DataSetInit(WrkBk != null ? WrkBk : FModel, (nmsOut, rowsList), fInd1, DimsMapping, ReplSels, AreaMeasDataMapping);
                                    //Загрузка в область данных
                                    if (PrgsBar != null && PrgsBar.IsCanceling())
                                    {
                                        // Cancel check before the web rows are written.
                                        ErrMessage = "Задание прервано";
                                        return 7044;
                                    }
                                    if (PrgsBar != null)
                                        PrgsBar.SetAction(this, "запись в область данных");
                                    // Earlier errors (login, identifiers, requests) block the
                                    // write here, though the data set has already been built.
                                    if (ernmb == 0)
                                        ernmb = msrSet.MeasDataSet(PrgsBar, AreasRefs, out ErrMessage, false, false, false, this);

                                    if (ernmb == 0)
                                        SummaryExecute = $"{ObjName}:{Environment.NewLine}{msrSet.GetSummarySet()}";
                                }
                                else
                                {
                                    // Login was not confirmed.
                                    ernmb = 9012;
                                    ErrMessage = "Не пройдена авторизация";
                                }
                            }
                            else
                            {
                                // No base address is configured.
                                ernmb = 7029;
                                ErrMessage = "Не задан Web ресурс";
                            }
                            break;
                        }
                    // Areas to web resource: the areas are read into OutDtTable and sent in one
                    // call.
                    case (int)MShGeneral.ObjTasGnType.Web_Input:
                        {
                            msrGet = new MSHMeasuresGet();
                            if (ernmb == 0)
                            {
                                //выгрузим данные из книги
                                msrGet.DataGetInit(WrkBk != null ? WrkBk : FModel, this, false, null, null, null, true, null);
                                ernmb = msrGet.DataRead(PrgsBar, AreasRefs, out ErrMessage);
                            }
                            //Запись в Web ресурс уже с преобразованным JSON в DataTable с маппингом
                            if (ernmb == 0)
                            {
                                if (PrgsBar != null)
                                    PrgsBar.SetAction(this, $"'{ObjName}': отправка в Web сервис");
                                // A null table or a null base address skips the send while the
                                // code stays 0, so the step counts as a success.
                                if (ernmb == 0 && msrGet.OutDtTable is not null && ResourceAddress1 is not null)
                                {
                                    if (!APIClient.IsLogin)
                                    {
                                        ExternLogin eLogin = new ExternLogin(APIClient.WebServer, APIClient.Usr);
                                        eLogin.ShowDialog();
                                        if (eLogin.IsEnter)
                                            APIClient.SetLoginParameters(eLogin.Server, eLogin.User, eLogin.Password);
                                    }

                                    // This address joins the four address properties exactly as
                                    // configured. No placeholder is replaced here, and null parts
                                    // add nothing.
                                    if (APIClient.IsLogin)
                                    {
                                        // Extra fields added to every sent record: the version
                                        // value and this action's ObjCode, each only when its
                                        // field name is non-blank. The list is null when neither
                                        // name is set.
                                        List<(string FieldName, string FieldVal)> flVls = null;
                                        if ((VersionFieldName is not null && Enumerable.Count(VersionFieldName.Trim()) > 0) ||
                                            (TskActnFieldName is not null && Enumerable.Count(TskActnFieldName.Trim()) > 0))
                                        {
                                            flVls = new List<(string FieldName, string FieldVal)>();
                                            if (VersionFieldName is not null && Enumerable.Count(VersionFieldName.Trim()) > 0)
                                                flVls.Add((VersionFieldName, vr.ValCode));
                                            if (TskActnFieldName is not null && Enumerable.Count(TskActnFieldName.Trim()) > 0)
                                                flVls.Add((TskActnFieldName, ObjCode));
                                        }
                                        //Загрузка в Web resource
                                        ernmb = APIClient.SendTable(ResourceAddress1 + ResourceAddress2ForFltr + ResourceAddress3WrkBkFltr + ResourceAddress4, WebResponseTableVal,
                                            WebResponseInitJson, flVls, out _,
                                            msrGet.OutDtTable, out ErrMessage);
                                    }
                                    else
                                    {
                                        ernmb = 9012;
                                        ErrMessage = "Не пройдена авторизация";
                                    }
                                }
                            }
                            break;
                        }
                    // Measure copy: Init, Run and Finalise are called in that order, and Finalise
                    // only after a successful Run. With MeasCopy null, nothing happens and the
                    // code stays 0.
                    case (int)MShGeneral.ObjTasGnType.Measure_Copy:
                        {
                            if (PrgsBar != null)
                                PrgsBar.SetAction(this, $"'{ObjName}': инициализация");
                            if (MeasCopy != null && (ernmb = MeasCopy.MeasCopy_Init(FModel, ObjCode, null, out ErrMessage)) == 0)
                            {
                                if (PrgsBar != null)
                                    PrgsBar.SetAction(this, $"'{ObjName}': копирование");
                                if ((ernmb = MeasCopy.MeasCopy_Run(false, null, out ErrMessage)) == 0)
                                {
                                    if (PrgsBar != null)
                                        PrgsBar.SetAction(this, $"'{ObjName}': завершение");
                                    MeasCopy.MeasCopy_Finalise();
                                }
                            }
                            break;
                        }
                    // File to areas: a text or JSON file is read and its rows are written into the
                    // areas.
                    case (int)MShGeneral.ObjTasGnType.TXT_Input:
                        {
                            //не введено имя входного файла
                            string inFileName = InFile;
                            // An empty InFile makes the user pick a file. Cancelling leaves the
                            // name empty, which ends the step with 1033.
                            if (inFileName is null || inFileName.Length <= 0)
                            {
                                if (PrgsBar != null)
                                    PrgsBar.Hide();
                                using (OpenFileDialog openFileDialog1 = new OpenFileDialog())
                                {
                                    // The dialog starts in the remembered default folder, and the
                                    // chosen file's folder is stored for next time.
                                    openFileDialog1.InitialDirectory = GetDefPath();
                                    openFileDialog1.Title = $"Выберите файл для задания '{ObjName}'";
                                    openFileDialog1.RestoreDirectory = true;
                                    if (openFileDialog1.ShowDialog() == DialogResult.OK)
                                    {
                                        inFileName = openFileDialog1.FileName;
                                        SetDefPath(Path.GetDirectoryName(inFileName));
                                    }
                                }
                                if (PrgsBar != null)
                                    PrgsBar.Unhide();
                            }
                            if (inFileName is not null && inFileName.Length > 0)
                            {
                                if (PrgsBar != null)
                                    PrgsBar.SetAction(this, $"'{ObjName}': чтение из файла");
                                DataTable dtTbl = new DataTable();
                                // Any exception inside this block, including one raised while
                                // writing into the areas, is reported as 1033 with the same file
                                // message.
                                try
                                {
                                    MSHFileLoader MSHFile = new MSHFileLoader(Path.GetDirectoryName(inFileName), Path.GetFileName(inFileName));
                                    JArray jAr = null;
                                    // LoadFile uses the configured format, encoding, header row
                                    // flag, and separator or fixed width. JSON comes back as a
                                    // JArray and other formats as a DataTable.
                                    if (ernmb == 0 && (ernmb = MSHFile.LoadFile(FlDataFormat, TxtEncoding, IsFieldsFirstRow, SepFixWidth, out dtTbl, out jAr, out ErrMessage)) == 0)
                                    {
                                        if (dtTbl != null || jAr is not null)
                                        {
                                            // For the JSON format, the array is flattened into
                                            // column names and row arrays. A missing array gives
                                            // 1042. Other formats take the DataTable's columns and
                                            // ItemArrays.
                                            if (ernmb == 0 && FlDataFormat != null && FlDataFormat.Equals(nameof(MSHDataFormat.DataFormats.JSON)))
                                            {
                                                if (jAr is not null)
                                                    ernmb = APIClient.JArrayToListObj(jAr, out rowsList, out cNames, out ErrMessage);
                                                else
                                                {
                                                    cNames = null;
                                                    rowsList = null;
                                                    ernmb = 1042;
                                                    ErrMessage = "Ошибка считывания JSON";
                                                }
                                            }
                                            else if (ernmb == 0)
                                            {
                                                cNames = new List<string>();
                                                foreach (DataColumn cItem in dtTbl.Columns)
                                                    cNames.Add(cItem.ColumnName);
                                                var q1 = from t in dtTbl.AsEnumerable() select t;
                                                rowsList = q1.Select(r => r.ItemArray).ToList();
                                            }
                                            else
                                            {
                                                rowsList = null;
                                                cNames = null;
                                            }
                                            if (ernmb == 0)
                                            {
                                                //Загрузка в память в одну таблицу
                                                msrSet = new MShMeasuresSet();
                                                // Same DataField index rule as the other import
                                                // branches.
                                                int fInd1 = (IsMeasMapping || string.IsNullOrEmpty(DataField)) ? -1 : cNames.FindIndex(c => c.Equals(DataField));
                                                msrSet.DataSetInit(WrkBk != null ? WrkBk : FModel, (cNames, rowsList), fInd1, DimsMapping, ReplSels, AreaMeasDataMapping);
                                                //Загрузка в область данных
                                                if (PrgsBar != null && PrgsBar.IsCanceling())
                                                {
                                                    ErrMessage = "Задание прервано";
                                                    return 7044;
                                                }
                                                if (PrgsBar != null)
                                                    PrgsBar.SetAction(this, "запись в область данных");
                                                ernmb = msrSet.MeasDataSet(PrgsBar, AreasRefs, out ErrMessage, false, false, false, this);

                                                if (ernmb == 0)
                                                    SummaryExecute = $"{ObjName}:{Environment.NewLine}{msrSet.GetSummarySet()}";
                                            }
                                        }
                                        else
                                        {
                                            // Loading succeeded but returned neither a table nor
                                            // an array.
                                            ernmb = 1045;
                                            ErrMessage = $"Ошибка загрузки файла";
                                        }
                                    }
                                }
                                catch
                                {
                                    ernmb = 1033;
                                    ErrMessage = "Файл не выбран или не существует";
                                }
                            }
                            else
                            {
                                ernmb = 1033;
                                ErrMessage = "Файл не выбран или не существует";
                            }
                            break;
                        }
                    // Areas to file: the areas are read into OutDtTable and written in the
                    // configured format.
                    case (int)MShGeneral.ObjTasGnType.TXT_Output:
                        {
                            string outFileName = OutFile;
                            //не введено имя выходного файла
                            if (outFileName is null || outFileName.Length <= 0)
                            {
                                if (PrgsBar != null)
                                    PrgsBar.Hide();
                                using (SaveFileDialog openFileDialog1 = new SaveFileDialog())
                                {
                                    // Unlike the input dialog, this one starts at the fixed root
                                    // folder and does not store the chosen folder.
                                    openFileDialog1.InitialDirectory = "c:\\";
                                    openFileDialog1.RestoreDirectory = true;
                                    openFileDialog1.OverwritePrompt = true; //Задает запрос подтверждения перезаписи, если выбранный файл уже существует. Если этот флажок установлен и пользователь вводит имя файла, который уже существует, появится смешанное диалоговое окно с вопросом о перезаписи
                                    if (openFileDialog1.ShowDialog() == DialogResult.OK)
                                    {
                                        outFileName = openFileDialog1.FileName;
                                    }
                                }
                                if (PrgsBar != null)
                                    PrgsBar.Unhide();
                            }
                            if (PrgsBar != null)
                                PrgsBar.SetAction(this, $"'{ObjName}': запись в файл");
                            // The file loader is built from the path before the read. The file is
                            // written only when DataRead succeeded.
                            if (outFileName is not null && outFileName.Length > 0)
                            {
                                MSHFileLoader MSHFile = new MSHFileLoader(Path.GetDirectoryName(outFileName), Path.GetFileName(outFileName));
                                msrGet = new MSHMeasuresGet();
                                if (ernmb == 0)
                                {
                                    //выгрузим данные из книги
                                    msrGet.DataGetInit(WrkBk != null ? WrkBk : FModel, this, false, null, null, null, true, null);
                                    ernmb = msrGet.DataRead(PrgsBar, AreasRefs, out ErrMessage);
                                }
                                if (ernmb == 0)
                                    ernmb = MSHFile.CreateFile(FlDataFormat, TxtEncoding, IsFieldsFirstRow, SepFixWidth, msrGet.OutDtTable, out ErrMessage);
                            }
                            else
                            {
                                // No output name was configured and the dialog was cancelled.
                                ernmb = 1040;
                                ErrMessage = "Имя файла не задано";
                            }
                            break;
                        }
                }
            }
            // Recalculation runs whether or not the step succeeded, but only when Excel is not
            // already on automatic calculation.
            if (IsRecalc && Globals.ThisAddIn.Application.Calculation != XlCalculation.xlCalculationAutomatic)
            {//Выставить автоматический расчет и дождаться окончания расчета с циклом и DoEvents
                DateTime timeS = DateTime.Now;
                XlCalculation calcVal = Globals.ThisAddIn.Application.Calculation;
                Globals.ThisAddIn.Application.Calculation = XlCalculation.xlCalculationAutomatic;             
                // Switching to automatic starts a recalculation. The loop polls every 100 ms and
                // pumps Windows messages so Excel and the forms keep responding. It has no time
                // limit.
                while (Globals.ThisAddIn.Application.CalculationState != XlCalculationState.xlDone)
                {                    
                    System.Threading.Thread.Sleep(100);
                    System.Windows.Forms.Application.DoEvents();
                }
                // The user's previous calculation mode is restored once calculation reports done.
                Globals.ThisAddIn.Application.Calculation = calcVal;
            }
            // Only a successful run posts the result text. msrGet is null for the import branches,
            // so their text has no list of read sources.
            if (ernmb == 0)
                MShMessage.MessageAdd(GetTskActnResult(FModel.Model, msrGet==null?null: msrGet.AreasFillShtValWrkBkVal, Py));
            return ernmb;
        }

        /// <summary>
        /// Builds the field list for web reads. First come the value fields: every non-null
        /// FieldName from AreaMeasDataMapping when IsMeasMapping is set, otherwise DataField alone.
        /// Then comes each mapped dimension with its dictionary, reverse flag and gap. A dimension
        /// whose FieldName is null is added only when it is the cycle dictionary ForDicCode, and
        /// then with a null field name.
        /// </summary>
        private List<(string FieldName, MShDictionary Дic, bool IsReverse, string Gap)> GetDtDimsFields(MShModel Model, string ForDicCode)
        {
            MShDictionary dic;
            List<(string Ident, MShDictionary Дic, bool IsReverse, string Gap)> findFlds = new List<(string Ident, MShDictionary Дic, bool IsReverse, string Gap)>();
            if (IsMeasMapping)
            {
                foreach (var t in AreaMeasDataMapping)
                {
                    if (t.FieldName != null)
                        findFlds.Add((t.FieldName, null, false, null));
                }
            }
            else
            {
                if (DataField != null)
                    findFlds.Add((DataField, null, false, null));
            }
            // Example: DimsMapping {A:("FA",…), B:(null,…)} with ForDicCode "B" adds both A and B;
            // with ForDicCode null, only A is added.
            foreach (KeyValuePair<string, (string FieldName, bool IsReverse, string Gap)> memb in DimsMapping)
            {
                dic = Model.Dictionaries[memb.Key];
                if (memb.Value.FieldName != null || memb.Key.Equals(ForDicCode))
                    findFlds.Add((memb.Value.FieldName, dic, memb.Value.IsReverse, memb.Value.Gap));
            }
            return findFlds;
        }

        /// <summary>
        /// Итоги по заданию
        /// </summary>
        /// <param name="Model"></param>
        /// <param name="ArShtValWrkBkVal"></param>
        /// <param name="Py"></param>
        /// <returns></returns>
        public string GetTskActnResult(MShModel Model, List<(string ObjCode, string DicValCode, string AreaCode)> ArShtValWrkBkVal, MShPython Py)
        {
            // Builds the text posted after a successful run: the sources that were read, then the
            // Python result, then the write summary. The trailing line break is trimmed.
            StringBuilder resStr = new StringBuilder();
            if (ArShtValWrkBkVal is not null && Enumerable.Count(ArShtValWrkBkVal) > 0)
            {
                resStr.AppendLine($"Данные выгружены из:");
                // Each read source is turned into the parent general id of its object, plus the
                // dictionary value code and the area code. Distinct drops repeats, so several
                // entries from the same sheet and value print once.
                var vCds = ArShtValWrkBkVal.Select(e => (Model.GetParentGnId(Model.GetGnIdByCode(e.ObjCode)), e.DicValCode, e.AreaCode)).Distinct();
                // Lines are sorted alphabetically, so their order does not follow the order in
                // which areas were read.
                var lLCds = vCds.Select(e => GetTskActnResult_String(Model, e)).OrderBy(o => o);
                foreach (var ss in lLCds)
                    resStr.AppendLine(ss);
            }
            // Python output is added only when a helper exists and reports no error.
            if (Py != null && !Py.IsPyError())
            {
                resStr.AppendLine($"Программа Python выполнена");
                resStr.AppendLine(Py.GetResultData());
            }
            if (SummaryExecute != null)
                resStr.AppendLine($"{SummaryExecute}");
            // Removes the final line break left by the last AppendLine, so the message does not
            // end with an empty line.
            string resVal = resStr.ToString().TrimEnd('\r', '\n');
            return resVal;
        }
        /// <summary>
        /// Formats one source line as "parent (area value) : sheet (dictionary value)". The first
        /// tuple item is a general id, and its parent gives the heading.
        /// </summary>
        private string GetTskActnResult_String(MShModel Model, (int Sheet, string Dic, string Area) ShtDicWrkBkVals)
        {
            MShDictionary dic;
            int id;
            int gnParentId = Model.GetParentGnId(ShtDicWrkBkVals.Sheet);
            // Attribute 3 of the general entry is used as the display text. Without a parent, a
            // fixed "tabular data" heading is used instead.
            string resStr = gnParentId >= 0 ? (string)Model.General.Values[gnParentId].AttrVals[3] : "Табличные данные";
            string areaMes = (string)Model.General.Values[ShtDicWrkBkVals.Sheet].AttrVals[3];
            if (ShtDicWrkBkVals.Dic is not null)
            {
                // Attribute 4 of the sheet's general entry holds the code of the dictionary whose
                // value is shown in brackets, using that value's attribute 1. An unknown value
                // code adds nothing.
                dic = Model.Dictionaries[Convert.ToString(Model.General.Values[ShtDicWrkBkVals.Sheet].AttrVals[4])];
                id = dic.Values.FindIndex(dv => dv.ValCode.Equals(ShtDicWrkBkVals.Dic));
                if (!(id < 0))
                    areaMes += $" ({dic.Values[id].AttrVals[1]})";
            }
            // The area value is shown only when there is a parent to take the dictionary from. Its
            // attribute 0 is used, or its value code when it has no attributes.
            if (ShtDicWrkBkVals.Area is not null && gnParentId >= 0)
            {
                dic = Model.Dictionaries[Convert.ToString(Model.General.Values[gnParentId].AttrVals[4])];
                id = dic.Values.FindIndex(dv => dv.ValCode.Equals(ShtDicWrkBkVals.Area));
                if (!(id < 0))
                {
                    if (Enumerable.Count(dic.Values[id].AttrVals) > 0)
                        resStr += $" ({dic.Values[id].AttrVals[0]})";
                    else resStr += $" ({dic.Values[id].ValCode})";
                }
            }
            // Example: heading "Plan", area value "North", sheet "Costs" and dictionary value "Q1"
            // give "Plan (North) : Costs (Q1)".
            resStr += $" : {areaMes}";
            return resStr;
        }

        /// <summary>
        /// Копируем все поля (меняем только ссылку)
        /// </summary>
        /// <param name="tskActn"></param>
        public void Copy(MshTaskAction tskActn)
        {
            // Writes this action's settings into the given object. Strings, flags and codes are
            // assigned directly. The collections below are rebuilt so the target gets its own
            // containers. Py, FModel and SummaryExecute are not copied.
            tskActn.ObjCode = ObjCode;
            tskActn.ObjName = ObjName;
            tskActn.GnType = GnType;
            tskActn.TableName = TableName;
            tskActn.ResourceAddress1 = ResourceAddress1;
            tskActn.ResourceAddress2ForFltr = ResourceAddress2ForFltr;
            tskActn.ResourceAddress3WrkBkFltr = ResourceAddress3WrkBkFltr;
            tskActn.ResourceAddress4 = ResourceAddress4;
            tskActn.ForResourceDicIdnt = ForResourceDicIdnt;
            tskActn.WebResponseTableVal = WebResponseTableVal;
            tskActn.WebResponseInitJson = WebResponseInitJson;
            tskActn.IsWebPy = IsWebPy;
            tskActn.PyWebResPrgName = PyWebResPrgName;
            tskActn.PyPrgText = PyPrgText;
            tskActn.OutFile = OutFile;
            tskActn.InFile = InFile;
            tskActn.IsNullValue = IsNullValue;
            tskActn.IsClean = IsClean;
            tskActn.VersionFieldName = VersionFieldName;
            tskActn.AreaFieldName = AreaFieldName;
            tskActn.TskActnFieldName = TskActnFieldName;


            tskActn.TskActnFieldScenId = TskActnFieldScenId;
            tskActn.TskActnFieldScenName = TskActnFieldScenName;
            tskActn.TskActnFieldScenDeleted = TskActnFieldScenDeleted;
            tskActn.TskActnTableScen = TskActnTableScen;

            tskActn.IsMeasMapping = IsMeasMapping;
            tskActn.DtDbConnectionCode = DtDbConnectionCode;
            tskActn.DataField = DataField;
            // The tuple lists and dictionaries are rebuilt entry by entry, so later adds or
            // removes on one object do not show in the other. A null source stays null.
            tskActn.AreaMeasDataMapping = (AreaMeasDataMapping == null) ? null : AreaMeasDataMapping.Select(m => (m.GnCode, m.MeasCodeGet, m.MeasCodeSet, m.FieldName)).ToList();
            tskActn.DimsMapping = (DimsMapping == null) ? DimsMapping : DimsMapping.ToDictionary(dm => dm.Key, dm => (dm.Value.FieldName, dm.Value.IsReverse, dm.Value.Gap));
            // Each stored selection is passed through its own Clone, and each saved Python
            // selection list is rebuilt as a new list.
            tskActn.ReplSels = (ReplSels == null) ? null : ReplSels.ToDictionary(rs => rs.Key, rs => rs.Value.Clone());
            tskActn.SvdSelForPy = (SvdSelForPy == null) ? null : SvdSelForPy.ToDictionary(rs => rs.Key, rs => rs.Value.Select(s => s).ToList());

            tskActn.IsAxisFltrForPy = IsAxisFltrForPy == null ? null : IsAxisFltrForPy.ToDictionary(af => af.Key, af => (af.Value.IsFrm, af.Value.IsAreaFrm));

            // The measure copy settings are cloned instead of shared.
            tskActn.MeasCopy = MeasCopy == null ? null : MeasCopy.Clone();

            tskActn.FlDataFormat = FlDataFormat;
            tskActn.SepFixWidth = SepFixWidth;
            tskActn.IsFieldsFirstRow = IsFieldsFirstRow;
            tskActn.TxtEncoding = TxtEncoding;
            tskActn.IsRecalc = IsRecalc;
            tskActn.IsLog = IsLog;
        }

        /// <summary>
        /// Клонируем объект
        /// </summary>
        /// <returns></returns>
        public MshTaskAction Clone()
        {
            // Returns a new action filled by Copy, so it has the same settings and collections
            // rebuilt as described there.
            MshTaskAction tResp = new MshTaskAction();
            Copy(tResp);
            return tResp;
        }

        /// <summary>
        /// Изменяем коды в соответствии со словарем MapCodes
        /// </summary>
        /// <param name="GnMp"></param>
        /// <param name="MeasMp"></param>
        public void ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
        {
            // Renames codes after a code remap. GnMp maps general object and dictionary codes, and
            // MeasMp maps measure codes. Codes missing from a map are kept. The maps themselves
            // must not be null, because TryGetValue is called on them.
            string NewGn = null;
            string NewMs = null;
            if (ObjCode != null && GnMp.TryGetValue(ObjCode, out NewGn))
                ObjCode = NewGn;
            for (int Ind = 0; Ind < AreaMeasDataMapping.Count(); Ind++)
            {
                NewGn = null;
                NewMs = null;
                // In each area mapping, only the group code (through GnMp) and the read measure
                // code (through MeasMp) are remapped. The write measure code and the field name
                // are kept. The tuple is replaced only when something changed.
                bool isGN = AreaMeasDataMapping[Ind].GnCode != null ? GnMp.TryGetValue(AreaMeasDataMapping[Ind].GnCode, out NewGn) : false;
                bool isMS = AreaMeasDataMapping[Ind].MeasCodeGet != null ? MeasMp.TryGetValue(AreaMeasDataMapping[Ind].MeasCodeGet, out NewMs) : false;
                if (isGN || isMS)
                    AreaMeasDataMapping[Ind] = (isGN ? NewGn : AreaMeasDataMapping[Ind].GnCode, isMS ? NewMs : AreaMeasDataMapping[Ind].MeasCodeGet, AreaMeasDataMapping[Ind].MeasCodeSet, AreaMeasDataMapping[Ind].FieldName);
            }
            // DimsMapping keys are dictionary codes remapped through GnMp, and the values are
            // kept. If two keys map to the same new code, ToDictionary throws.
            DimsMapping = DimsMapping.ToDictionary(dm => !(dm.Key == null) && GnMp.TryGetValue(dm.Key, out NewGn) ? GnMp[dm.Key] : dm.Key, dm => dm.Value);
            Dictionary<(string GoalCode, string DicCode), MShSelection> newReplSels = new Dictionary<(string, string), MShSelection>();
            foreach (KeyValuePair<(string GoalCode, string DicCode), MShSelection> select in ReplSels)
            {
                MShSelection selct = select.Value;
                // Each selection is changed in place, so the object from the old dictionary is the
                // one stored under the new key.
                selct.ChangeCodes(GnMp, MeasMp);
                string newGoal = select.Key.GoalCode != null && GnMp.TryGetValue(select.Key.GoalCode, out NewGn) ? NewGn : select.Key.GoalCode;
                string newDic = select.Key.DicCode != null && GnMp.TryGetValue(select.Key.DicCode, out NewGn) ? NewGn : select.Key.DicCode;
                // Both key parts are remapped through GnMp. When two old keys collapse into one
                // new key, the later entry overwrites the earlier.
                newReplSels[(newGoal, newDic)] = selct;
            }
            ReplSels = newReplSels;

            // The measure copy settings get the same code maps.
            if (MeasCopy != null)
                MeasCopy.ChangeCodes(GnMp, MeasMp);

        }
    }
}
