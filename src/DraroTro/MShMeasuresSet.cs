using ElveBex.Properties;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Imported rows are grouped by (area, sheet code, workbook code) in DataSetInit and written in
    /// MeasDataSet. Counters and loaded areas from MeasDataSet accumulate over repeated calls, and
    /// the summaries read the totals.
    /// </summary>
    public class MShMeasuresSet
    {
        private MShFullModel FModel = null;
        private MShWrkBook WrkBk = null;                  // Если выгружается в книгу

        /// <summary>
        /// A negative value means each column header names a measure. Otherwise it is the index of
        /// the value column, and MeasInd points at the measure identifier column.
        /// </summary>
        private int DataInd = 0;                          // Индекс полей данных Item1. DataInd == -1 - область в книге
        private int MeasInd = 1;                          // Индекс поля с идентификатором показателя в Item1
        /// <summary>
        /// One entry per imported column. The value column is marked "#MSHDataField#", the others
        /// carry the matched dictionary code or null. This list is passed as column codes to
        /// SetMeasureData.
        /// </summary>
        private List<(string ColCode, string FormCode)> LdColumns = new List<(string ColCode, string FormCode)>(); // Коды и идентификаторы колонок в выгрузке

        private Dictionary<(string, string), MShSelection> ExtReplSels = null;

        /// <summary>
        /// Sheet and workbook codes are null on a level the area is not bound to.
        /// </summary>
        private Dictionary<(string AreaCode, string ShtID, string WrkBookID),             // Код области, код листа, код книги
                           (List<object[]> MeasData, List<(object DimCode, MShDicValue Meas)>)> IncDataByArea = new Dictionary<(string AreaCode, string ShtID, string WrkBookID), (List<object[]>, List<(object, MShDicValue)>)>();
        private List<(MShArea Area, MShSheet Sheet, MShWrkBook WrkBook, Excel.Worksheet Wsht, Excel.Workbook Wbk, (List<object[]> MeasData, List<(object DimCode, MShDicValue Meas)> DimCmbDataMapping) Data)>
                LoadedAreas = null;
        /// <summary>
        /// Allowed sheet and workbook values per area, used by MeasDataSet to select target areas.
        /// </summary>
        private Dictionary<string, (Dictionary<string, int> DimShtDicts,                  // Код области то же, что и в родительском отборе
                                    Dictionary<string, int> DimWrkBkDicts)>
                AreaParsByCode = new Dictionary<string, (Dictionary<string, int>, Dictionary<string, int>)>();
        /// <summary>
        /// Per-measure-identifier cache filled by GetMeasPars.
        /// </summary>
        private Dictionary<string, (string AreaCode,                                      // Код области 
                                    string ShtDimCode,                                    // Код справочника, по которому устанавливается связь с листом. Привязывается к TableView листа
                                    string WrkBookDimCode,                                // Код справочника, по которому устанавливается связь с книгой. Привязывается к TableView книги
                                    int ShtDimInd,                                        // Индекс данных для ShtDimCode. -1 - нет значений или ShtDimCode, не указанные в Columns, обычно при выгрузке в книгу
                                    int WrkBookDimInd,                                    // Индекс данных для WrkBookDimCode
                                    Dictionary<string, int> ShtDimData,                   // Значения ShtDimCode из данных загрузки, по которым можно определить лист. Их превратить в код по справочнику FModel.Model.Dictionaries[ShtDimCode] через пересечение со значениями фильтрации
                                    Dictionary<string, int> WrkBookDimData)>              // Значения WrkBookDimCode из данных загрузки, по которым можно определить книгу. Их превратить в код по справочнику FModel.Model.Dictionaries[WrkBookDimCode] через пересечение со значениями фильтрации
                                MeasParsByIdnt = new Dictionary<string, (string, string, string, int, int, Dictionary<string, int>, Dictionary<string, int>)>();

        private int NLdRows = 0;                                                          // Количество записей в импортных данных
        private int NMeasErr = 0;                                                         // Количество элементов данных с неправильными идентификаторами переменных
        private int NDimErr = 0;                                                          // Количество элементов данных с неверными справочниками для выбора листов/книг
        private List<int> NCellExistsErr = new List<int>();                               // Для каждой области: Количество ошибок в ячейках области - ячейка не определена
        private List<int> NCellFrmErr = new List<int>();                                  // Для каждой области: Количество ошибок в ячейках области - сбой при записи формульного значения
        private List<int> NCellSelErr = new List<int>();                                  // Для каждой области: Количество ошибок в ячейках области - на записываемом элементе данных нет отбора

        private List<object[]> MeasErr = new List<object[]>();                            // Для журнализации: неверные идентификаторы
        private List<object[]> DimErr = new List<object[]>();                             // Для журнализации: неверные данные измерений
        private List<object[]> ExistsCells = new List<object[]>();                        // Для журнализации: не определенная область записи
        private List<object[]> FrmCells = new List<object[]>();                           // Для журнализации: Записи в формульные ячейки
        private List<object[]> SelCells = new List<object[]>();                           // Для журнализации: Записываемые данные не проходят по отбору

        /// <summary>
        /// Подготовка выгружаемых данных к записи: по строкам данных формируются ставки по областям в IncDataByArea,
        /// подсчитываются ошибки идентификаторов переменных (NMeasErr) и привязки к справочникам листов/книг (NDimErr).
        /// При отрицательном DataInd показатели определяются по заголовкам колонок, иначе - по колонке справочника показателей
        /// <br/>Входные параметры:
        /// FModel              - Полная модель документа
        /// Data                - Выгружаемые данные: заголовки колонок и строки данных
        /// DataInd             - Индекс колонки данных
        /// DimsMapping         - Сопоставление: код справочника -> (колонка, ресурс это или нет, заголовок). Если (null), то определяется по заголовкам колонок
        /// ReplSels            - Расширяющие отборы по (код области, код справочника)
        /// AreaMeasDataMapping - Сопоставление: (код области, код показателя, идентификатор показателя, колонка данных). Если (null), то определяется по заголовкам колонок
        /// IsErrsKeep          - Сохранять строки с ошибками загрузки
        /// </summary> 
        public void DataSetInit(object FModel, (List<string> Columns, List<object[]> Rows) Data, int DataInd,
                         Dictionary<string, (string ColCode, bool IsResource, string ColHead)> DimsMapping = null,           // Сопоставление: код справочника с заголовком и указанием, ресурс это или нет 
                         Dictionary<(string, string), MShSelection> ReplSels = null,
                         List<(string AreaCode, string ShtDimCode, string WrkBookDimCode, string MeasIdnt)> AreaMeasDataMapping = null,
                         bool IsErrsKeep = false)
        {
            // Установка параметров для операции и инициализация тел всех областей данных - ячеек на листах или областей в WrkBk
            if (Data.Columns != null && Data.Rows != null)
            {
                string MeasuresCode = Settings.Default.MeasuresCode;

                // FModel must be an MShFullModel, or the cast throws.
                this.FModel = (MShFullModel)FModel;
                // A non-null WrkBk makes GetSummarySet leave workbook names out.
                this.WrkBk = FModel is MShWrkBook ? (MShWrkBook)FModel : null;
                this.DataInd = DataInd;
                // This is a new dictionary, so selections added below do not change the caller's
                // ReplSels. The MShSelection objects themselves are shared.
                this.ExtReplSels = ReplSels?.ToDictionary(rs => rs.Key, rs => rs.Value);

                NLdRows = Data.Rows.Count;
                NMeasErr = 0;
                NDimErr = 0;
                // Counters are always reset, but error rows from earlier calls stay unless
                // IsErrsKeep is set.
                if (IsErrsKeep)
                {
                    MeasErr.Clear();
                    DimErr.Clear();
                }

                // Each column header is matched against dictionary FormulaIdent values. Only the
                // first matching dictionary is used, with IsResource false and no header.
                if (DimsMapping == null)
                {
                    DimsMapping = new Dictionary<string, (string ColCode, bool IsResource, string ColHead)>();
                    foreach (string Col in Data.Columns)
                    {
                        if (!string.IsNullOrEmpty(Col))
                        {
                            MShDictionary Dict = this.FModel.Model.Dictionaries.FirstOrDefault(d => Col.Equals(d.Value.FormulaIdent)).Value;
                            if (Dict != null) DimsMapping[Dict.ObjCode] = (Col, false, null);
                        }
                    }
                }

                // Формирование для каждой колонки кода измерения (DimCode) или признака поля переменной из выгружаемых данных с учетом особенностей (индекса данной DataInd и идентификатора показателя - столбец 'MeasuresCode')
                LdColumns.Clear();
                for (int l = 0; l < Data.Columns.Count; l++)
                    if (l == DataInd) LdColumns.Add((Data.Columns[l], "#MSHDataField#"));
                    else 
                    {
                        // The first dictionary mapped to this column wins.
                        string DimCode = null;
                        foreach (KeyValuePair<string, (string DimCode, bool IsResource, string DimHead)> DimInShtBook in DimsMapping)
                            if (DimInShtBook.Value.DimCode != null && DimInShtBook.Value.DimCode.Equals(Data.Columns[l], StringComparison.OrdinalIgnoreCase))
                            {
                                DimCode = DimInShtBook.Key;
                                break;
                            }
                        LdColumns.Add((Data.Columns[l], DimCode));
                        // The last column mapped to the measures dictionary becomes MeasInd.
                        // Without one it stays 1.
                        if (MeasuresCode.Equals(DimCode)) MeasInd = l;
                    }

                // Расчет для всех областей данных свертки по листам/книгам.
                // Цель: получить тела итоговых ошибок или сформировать массивы значений ячеек для записи в листы (книги)
                if (DataInd < 0) // Запись в область книги
                {
                    int MeasId = -1;
                    // ConvData and AdditionalData are always appended together. The loop below
                    // reads both at the same index e.
                    List<(MShDicValue Meas, string IdntCol, int ColInd)> ConvData = new List<(MShDicValue Meas, string IdntCol, int ColInd)>();
                    List<(string AreaCode, string ShtDimCode, string WrkBookDimCode, int ShtDimInd, int WrkBookDimInd,
                             Dictionary<string, int> ShtDimData, Dictionary<string, int> WrkBookDimData)> AdditionalData =
                            new List<(string AreaCode, string ShtDimCode, string WrkBookDimCode, int ShtDimInd, int WrkBookDimInd,
                                     Dictionary<string, int> ShtDimData, Dictionary<string, int> WrkBookDimData)>();

                    // Every column whose header is a known measure identifier becomes a measure
                    // column.
                    if (AreaMeasDataMapping == null)
                    {   // Без загрузки уже структурированного сопоставления показателей и данных в выгружаемых данных
                        AreaMeasDataMapping = new List<(string AreaCode, string ShtMeasCode, string BookMeasCode, string MeasIdnt)>();
                        for (int l = 0; l < Data.Columns.Count; l++)
                        {
                            string ColCode = Data.Columns[l];
                            if (!string.IsNullOrEmpty(ColCode) && (MeasId = this.FModel.Model.GetMeasIdByIdnt(ColCode)) >= 0)
                            {
                                MShDicValue Meas = this.FModel.Model.Measures.Values[MeasId];   // Выгружаемый показатель из заголовка выгружаемых данных
                                ConvData.Add((Meas, ColCode, l));

                                (string AreaCode,
                                 string ShtDimCode,                                       // Код справочника, по которому устанавливается связь с листом. Привязывается к TableView листа
                                 string WrkBookDimCode,                                   // Код справочника, по которому устанавливается связь с книгой. Привязывается к TableView книги
                                 int ShtDimInd,                                           // Индекс данных для ShtDimCode в выгружаемых данных. -1 - нет значений или ShtDimCode, атрибуты или не указанные в отборе. Отбор проверяется по выгружаемым данным
                                 int WrkBookDimInd,                                       // Индекс данных для WrkBookDimCode в выгружаемых данных
                                 Dictionary<string, int> ShtDimData,                      // Значения ShtDimCode из данных загрузки, по которым можно определить отбор данных по листу. Их превратить в код по справочнику FModel.Model.Dictionaries[ShtDimCode] через пересечение со значениями фильтрации
                                 Dictionary<string, int> WrkBookDimData)                  // Значения WrkBookDimCode из данных загрузки, по которым можно определить отбор данных по книге. Их превратить в код по справочнику FModel.Model.Dictionaries[WrkBookDimCode] через пересечение со значениями фильтрации
                                        Pars = GetMeasPars(this.FModel, Meas.GetMeasIdnt(), Data.Columns, DimsMapping, ReplSels);

                                AdditionalData.Add(Pars);
                            }
                        }
                    }
                    else
                    {   // Сопоставление показателей в переменных и данных в выгружаемых данных указано в параметре метода
                        foreach ((string AreaCode, string ShtMeasCode, string BookMeasCode, string MeasIdnt) in AreaMeasDataMapping)
                        {
                            // ShtMeasCode is looked up as a measure code and BookMeasCode as an
                            // identifier. The first one found is used. An entry matching neither
                            // is skipped without counting an error.
                            if (ShtMeasCode != null && (MeasId = this.FModel.Model.GetMeasIdByCode(ShtMeasCode)) >= 0 ||
                                BookMeasCode != null && (MeasId = this.FModel.Model.GetMeasIdByIdnt(BookMeasCode)) >= 0)
                            {
                                MShDicValue Meas = this.FModel.Model.Measures.Values[MeasId];   // Выгружаемый показатель из заголовка выгружаемых данных
                                // An empty MeasIdnt falls back to the measure's own identifier as
                                // the column header.
                                string IdntCol = string.IsNullOrEmpty(MeasIdnt) ? Meas.GetMeasIdnt() : MeasIdnt;
                                int l = Data.Columns.FindIndex(c => IdntCol.Equals(c, StringComparison.OrdinalIgnoreCase));
                                if (l >= 0)
                                {
                                    ConvData.Add((Meas, IdntCol, l));

                                    (string AreaCode,
                                     string ShtDimCode,                                   // Код справочника, по которому устанавливается связь с листом. Привязывается к TableView листа
                                     string WrkBookDimCode,                               // Код справочника, по которому устанавливается связь с книгой. Привязывается к TableView книги
                                     int ShtDimInd,                                       // Индекс данных для ShtDimCode. -1 - нет значений или ShtDimCode, не указанные в Columns, обычно при выгрузке в книгу
                                     int WrkBookDimInd,                                   // Индекс данных для WrkBookDimCode
                                     Dictionary<string, int> ShtDimData,                  // Значения ShtDimCode из данных загрузки, по которым можно определить лист. Их превратить в код по справочнику FModel.Model.Dictionaries[ShtDimCode] через пересечение со значениями фильтрации
                                     Dictionary<string, int> WrkBookDimData)              // Значения WrkBookDimCode из данных загрузки, по которым можно определить книгу. Их превратить в код по справочнику FModel.Model.Dictionaries[WrkBookDimCode] через пересечение со значениями фильтрации
                                            Pars = GetMeasPars(this.FModel, Meas.GetMeasIdnt(), Data.Columns, DimsMapping, ReplSels);

                                    AdditionalData.Add(Pars);
                                }
                                else
                                {   // Отсутствует колонка показателя в выгружаемых данных
                                    NMeasErr++;
                                    MShMessage.ErrorAdd(1058, null, Meas.GetMeasIdnt(), null, -1, -1,
                                      "Не найден идентификатор переменной '" + Meas.GetMeasIdnt() + "'");
                                }
                            }
                        }
                    }

                    // Преобразование строк в ставки по областям и поиск листов/книг, в которые выгружаются ставки
                    for (int e = 0; e < ConvData.Count; e++)
                    {
                        string AreaCode = ConvData[e].Meas.GetMeasAreaCode();
                        int ColInd = ConvData[e].ColInd;

                        // One measure selection per area is added to the copied selections. It
                        // lists every loaded measure of that area, so the write is limited to the
                        // imported measures. A selection already supplied by the caller for (area,
                        // MeasuresCode) is kept as is.
                        if (ExtReplSels == null) ExtReplSels = new Dictionary<(string, string), MShSelection>();
                        if (!ExtReplSels.TryGetValue((AreaCode, MeasuresCode), out MShSelection ExtMeasSel))
                            ExtReplSels[(AreaCode, MeasuresCode)] = new MShSelection(MeasuresCode, new SelectionRule
                            {
                                OperationType = "LIST",
                                Values = ConvData.Where(w => w.Meas.GetMeasAreaCode().Equals(AreaCode))
                                                 .Select(m => m.Meas.ValCode).ToList()
                            });

                        // Each row is handled once per measure column. A row with a bad binding is
                        // therefore counted in NDimErr and added to DimErr once for every measure
                        // of the row.
                        foreach (object[] Row in Data.Rows)
                        {   // Внесение измерений по строкам данных в выгружаемые данные и контроль доступности для отбора
                            // Sheet code for this row. It is null when the measure's area has no
                            // sheet binding. It is the row's own value when the binding column is
                            // present and the value is among the allowed ones. It is the first
                            // allowed value when there is no column (index -1). In every other
                            // case it is null, which counts as a binding error below. Example with
                            // allowed {"A1","A2"}: a row value "A2" gives "A2", "A3" gives an
                            // error, and no column gives "A1". If the column is present but the
                            // allowed list is null, every row fails.
                            string ShtDim = AdditionalData[e].ShtDimCode == null
                                ? null
                                : AdditionalData[e].ShtDimInd >= 0 &&
                                  AdditionalData[e].ShtDimData != null &&
                                  AdditionalData[e].ShtDimData.TryGetValue(System.Convert.ToString(Row[AdditionalData[e].ShtDimInd]), out _)
                                ? System.Convert.ToString(Row[AdditionalData[e].ShtDimInd])
                                : AdditionalData[e].ShtDimInd < 0 && AdditionalData[e].ShtDimData != null
                                ? AdditionalData[e].ShtDimData.Keys.First()
                                : null;
                            // continue drops only this row for this measure. The same row is still
                            // tried for the other measures.
                            if (ShtDim == null && AdditionalData[e].ShtDimCode != null)
                            {
                                NDimErr++;
                                if (IsErrsKeep) DimErr.Add(Row);
                                MShMessage.ErrorAdd(1056, AreaCode, ConvData[e].Meas.GetMeasIdnt(), null, -1, -1,
                                  $"Отсутствует привязка к справочнику '{this.FModel.Model.Dictionaries[AdditionalData[e].ShtDimCode].ObjName}' листа или она неверная: " + string.Join("; ", Row));
                                continue;
                            }

                            string WrkBookDim = AdditionalData[e].WrkBookDimCode == null
                                ? null
                                : AdditionalData[e].WrkBookDimInd >= 0 &&
                                  AdditionalData[e].WrkBookDimData != null &&
                                  AdditionalData[e].WrkBookDimData.TryGetValue(System.Convert.ToString(Row[AdditionalData[e].WrkBookDimInd]), out _)
                                ? System.Convert.ToString(Row[AdditionalData[e].WrkBookDimInd])
                                : AdditionalData[e].WrkBookDimInd < 0 && AdditionalData[e].WrkBookDimData != null
                                ? AdditionalData[e].WrkBookDimData.Keys.First()
                                : null;
                            if (WrkBookDim == null && AdditionalData[e].WrkBookDimCode != null)
                            {
                                NDimErr++;
                                if (IsErrsKeep) DimErr.Add(Row);
                                MShMessage.ErrorAdd(1057, AreaCode, ConvData[e].Meas.GetMeasIdnt(), null, -1, -1,
                                  $"Отсутствует привязка к справочнику '{this.FModel.Model.Dictionaries[AdditionalData[e].WrkBookDimCode].ObjName}' книги или она неверная: " + string.Join("; ", Row));
                                continue;
                            }

                            (string AreaCode, string ShtCode, string WrkBookCode) MapKey = (AdditionalData[e].AreaCode, ShtDim, WrkBookDim);

                            // The tuple holds references to the stored lists. Adding to them
                            // updates the dictionary entry without writing it back.
                            if (IncDataByArea.TryGetValue(MapKey, out (List<object[]> MeasData, List<(object DimCode, MShDicValue Meas)> DimCmbDataMapping) DataAndMap))
                            {
                                DataAndMap.MeasData.Add(Row);
                                // In this branch DimCmbDataMapping runs parallel to MeasData. Each
                                // element is the row's value in this measure's column, paired with
                                // the measure. The same row can appear several times, once per
                                // measure.
                                DataAndMap.DimCmbDataMapping.Add((Row[ColInd], ConvData[e].Meas));
                            }
                            else
                            {
                                DataAndMap = (new List<object[]> { Row },
                                              new List<(object, MShDicValue)> { (Row[ColInd], ConvData[e].Meas) });
                                IncDataByArea[MapKey] = DataAndMap;
                            }
                        }
                    }
                }
                else // Запись в область на листе
                {
                    (string AreaCode, string ShtDimCode, string WrkBookDimCode, int ShtDimInd, int WrkBookDimInd,
                     Dictionary<string, int> ShtDimData, Dictionary<string, int> WrkBookDimData) AdditionalData;

                    MShSelection MeasSel = null;
                    // The measure selection is the first entry whose dictionary code is
                    // MeasuresCode, whatever its area. Its Status is read only after limit has
                    // been called.
                    if (ReplSels != null && (MeasSel = ReplSels.FirstOrDefault(r => MeasuresCode.Equals(r.Key.Item2)).Value) != null) MeasSel.limit(this.FModel, true);
                    // Without a measure selection that has entries, no rows are grouped in this
                    // branch and IncDataByArea stays unchanged.
                    if (MeasSel != null && MeasSel.Status.Count > 0)
                    {
                        // Внесение справочников и показателей в выгружаемые данные и контроль доступности для отбора (и переменной)
                        for (int i = 0; i < MeasSel.Status.Count; i++)
                            GetMeasPars(this.FModel, this.FModel.Model.Measures.Values[MeasSel.Status[i].Item1].GetMeasIdnt(), Data.Columns, DimsMapping, ReplSels);

                        foreach (object[] Row in Data.Rows)
                        {
                            // The measure column must hold non-null strings. Any other type throws
                            // InvalidCastException on the cast, and null throws in TryGetValue.
                            string MeasIdnt = (string)Row[MeasInd];
                            if (!MeasParsByIdnt.TryGetValue(MeasIdnt, out AdditionalData))
                            {
                                NMeasErr++;
                                if (IsErrsKeep) MeasErr.Add(Row);
                                MShMessage.ErrorAdd(1058, null, MeasIdnt, null, -1, -1,
                                  $"Не найден идентификатор переменной '{MeasIdnt}': " + string.Join("; ", Row));
                                continue;
                            }

                            // The same resolution as in the workbook branch, with the parameters
                            // chosen by the row's measure.
                            string ShtDim = AdditionalData.ShtDimCode == null
                                ? null
                                : AdditionalData.ShtDimInd >= 0 &&
                                  AdditionalData.ShtDimData != null &&
                                  AdditionalData.ShtDimData.TryGetValue(System.Convert.ToString(Row[AdditionalData.ShtDimInd]), out _)
                                ? System.Convert.ToString(Row[AdditionalData.ShtDimInd])
                                : AdditionalData.ShtDimInd < 0 && AdditionalData.ShtDimData != null
                                ? AdditionalData.ShtDimData.Keys.First()
                                : null;
                            if (ShtDim == null && AdditionalData.ShtDimCode != null)
                            {
                                NDimErr++;
                                if (IsErrsKeep) DimErr.Add(Row);
                                MShMessage.ErrorAdd(1056, AdditionalData.AreaCode, MeasIdnt, null, -1, -1,
                                  $"Отсутствует привязка к справочнику '{this.FModel.Model.Dictionaries[AdditionalData.ShtDimCode].ObjName}' листа или она неверная: " + string.Join("; ", Row));
                                continue;
                            }

                            string WrkBookDim = AdditionalData.WrkBookDimCode == null
                                ? null
                                : AdditionalData.WrkBookDimInd >= 0 &&
                                  AdditionalData.WrkBookDimData != null &&
                                  AdditionalData.WrkBookDimData.TryGetValue(System.Convert.ToString(Row[AdditionalData.WrkBookDimInd]), out _)
                                ? System.Convert.ToString(Row[AdditionalData.WrkBookDimInd])
                                : AdditionalData.WrkBookDimInd < 0 && AdditionalData.WrkBookDimData != null
                                ? AdditionalData.WrkBookDimData.Keys.First()
                                : null;
                            if (WrkBookDim == null && AdditionalData.WrkBookDimCode != null)
                            {
                                NDimErr++;
                                if (IsErrsKeep) DimErr.Add(Row);
                                MShMessage.ErrorAdd(1057, AdditionalData.AreaCode, MeasIdnt, null, -1, -1,
                                  $"Отсутствует привязка к справочнику '{this.FModel.Model.Dictionaries[AdditionalData.WrkBookDimCode].ObjName}' книги или она неверная: " + string.Join("; ", Row));
                                continue;
                            }

                            (string AreaCode, string ShtCode, string WrkBookCode) MapKey = (AdditionalData.AreaCode, ShtDim, WrkBookDim);

                            if (IncDataByArea.TryGetValue(MapKey, out (List<object[]> MeasData, List<(object DimCode, MShDicValue Meas)> DimCmbDataMapping) DataAndMap))
                                DataAndMap.MeasData.Add(Row);
                            else
                            {
                                // In this branch areas get a null DimCmbDataMapping. Cell values
                                // are taken from the rows through the column codes in LdColumns.
                                DataAndMap = (new List<object[]> { Row }, null);
                                IncDataByArea[MapKey] = DataAndMap;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Запись подготовленных в DataSetInit данных в области листов/книг. Области упорядочиваются по именам книг и листов
        /// </summary> 
        /// <param name="PrgsBar">Индикатор выполнения, (null) - без индикатора</param>
        /// <param name="AreasRefs">Области с листами и книгами, в которые выполняется запись</param>
        /// <param name="ErrMessage">Сообщение по записи последней области</param>
        /// <param name="IsClean">Очищать области, для которых нет данных к записи</param>
        /// <param name="IsErrLog">Журнализировать ошибки записи</param>
        /// <param name="IsErrCellsKeep">Сохранять строки с ошибками записи в ячейки</param>
        /// <param name="TskAction">Фоновое задание; его признаки IsClean и IsLog замещают параметры</param>
        /// <returns>0, или 7044, если задание прервано</returns> 
        public int MeasDataSet(MSHProgressBar PrgsBar,
                               List<(MShArea Area, MShSheet Sheet, MShWrkBook WrkBook, Excel.Worksheet Wsht, Excel.Workbook Wbk)> AreasRefs,
                               out string ErrMessage,
                               bool IsClean = false,
                               bool IsErrLog = false,
                               bool IsErrCellsKeep = false,
                               MshTaskAction TskAction = null)
        {
            int ExecRes = 0;
            ErrMessage = null;

            // Отбор областей, для которых есть данные к записи, и запись в них по книгам и листам
            if (FModel != null)
            {
                // A task's IsClean and IsLog override the parameters.
                IsClean = TskAction == null ? IsClean : TskAction.IsClean;
                IsErrLog = TskAction == null ? IsErrLog : TskAction.IsLog;
                // Error-cell rows from earlier calls stay unless IsErrCellsKeep is set.
                if (IsErrCellsKeep)
                {
                    ExistsCells.Clear();
                    FrmCells.Clear();
                    SelCells.Clear();
                }

                List<(MShArea Area, MShSheet Sheet, MShWrkBook WrkBook, Excel.Worksheet Wsht, Excel.Workbook Wbk,
                       (List<object[]> MeasData, List<(object DimCode, MShDicValue Meas)> DimCmbDataMapping) Data)>
                Cur = new List<(MShArea Area, MShSheet Sheet, MShWrkBook WrkBook, Excel.Worksheet Wsht, Excel.Workbook Wbk,
                           (List<object[]> MeasData, List<(object DimCode, MShDicValue Meas)> DimCmbDataMapping) Data)>();
                if (PrgsBar != null)
                {
                    // Cancelling here returns before any area is added or written.
                    if (PrgsBar.IsCanceling()) { ErrMessage = "Задание прервано"; return 7044; }
                    if (TskAction != null) PrgsBar.SetAction(TskAction, "запись в область данных");
                    else PrgsBar.SetAction(0, "запись в область данных");
                }

                int NElements = 0;
                foreach ((MShArea Area, 
                          MShSheet Sheet, 
                          MShWrkBook WrkBook,
                          Excel.Worksheet Wsht, 
                          Excel.Workbook Wbk) in AreasRefs)
                    if (AreaParsByCode.TryGetValue(Area.ObjCode, out (Dictionary<string, int> DimShtDicts, Dictionary<string, int> DimWrkBkDicts) ParsRow) &&
                        (ParsRow.DimShtDicts == null || ParsRow.DimShtDicts.TryGetValue(Sheet.ShtDicDVCode, out _)) && 
                        (ParsRow.DimWrkBkDicts == null || ParsRow.DimWrkBkDicts.TryGetValue(WrkBook.WrkBookDicDVCode, out _)))
                    {
                        // This key must match the MapKey built in DataSetInit. The sheet code is
                        // null unless both Sheet and WrkBook are known, and the workbook code is
                        // null without WrkBook. If the two diverge, the grouped rows are never
                        // found.
                        if (IncDataByArea.TryGetValue((Area.ObjCode,
                                                       Sheet == null || WrkBook == null ? null : Sheet.GetShtDic(WrkBook).Item2,
                                                       WrkBook == null ? null : WrkBook.GetWrkBkDic().Item2),
                                                      out (List<object[]> MeasData,
                                                           List<(object DimCode, MShDicValue Meas)> DimCmbDataMapping) Data))
                        {
                            // With IsClean, an area without matching rows is still added with
                            // empty data, so it is cleared.
                            Cur.Add((Area, Sheet, WrkBook, Wsht, Wbk, Data));
                            NElements += Data.MeasData.Count;
                        }
                        else if (IsClean)
                            Cur.Add((Area, Sheet, WrkBook, Wsht, Wbk, (new List<object[]>(), new List<(object, MShDicValue)>() { })));
                    }
                // Sorting by workbook and then sheet name keeps areas of one workbook together, so
                // the comparison with pWBook skips repeated workbook initialization. Every entry
                // needs non-null Wbk and Wsht here.
                Cur = Cur.OrderBy(odb => odb.Wbk.Name).ThenBy(thb => thb.Wsht.Name).ToList();
                // LoadedAreas collects the written areas of every call, in call order.
                if (LoadedAreas == null) LoadedAreas = new List<(MShArea Area, MShSheet Sheet, MShWrkBook WrkBook, Excel.Worksheet Wsht, Excel.Workbook Wbk,
                           (List<object[]> MeasData, List<(object DimCode, MShDicValue Meas)> DimCmbDataMapping) Data)>();

                Excel.Workbook pWBook = null;
                Excel.Worksheet pWSheet = null;
                foreach ((MShArea Area, MShSheet Sheet, MShWrkBook WrkBook, Excel.Worksheet Wsht, Excel.Workbook Wbk,
                          (List<object[]> MeasData, List<(object DimCode, MShDicValue Meas)> DimCmbDataMapping) Data) LoadArea in Cur)
                {
                    // Cancelling between areas leaves the areas already written and their counters
                    // in place.
                    if (PrgsBar != null && PrgsBar.IsCanceling()) { ErrMessage = "Задание прервано"; return 7044; }
                    bool IsWrkBook = LoadArea.WrkBook != null;
                    // A workbook-bound area first needs its workbook initialized, unless it is the
                    // same as the previous one. Areas without a workbook pass straight to the else
                    // branch.
                    if (!IsWrkBook || LoadArea.Wbk == pWBook || Globals.ThisAddIn.ActiveWrkBook.InitWorkBook(LoadArea.Wbk))
                    {
                        // A workbook-bound area whose sheet cannot be initialized is not written.
                        if (IsWrkBook && (LoadArea.Wsht == pWSheet || Globals.ThisAddIn.ActiveSheet.MSHInitSheet(LoadArea.Wsht, -1, false)))
                        {
                            if (LoadArea.Wsht != pWSheet) Globals.ThisAddIn.ActiveSheet.ShtAutofilter(LoadArea.Wsht, false);
                            // Error-cell rows are collected only on this path, and only with
                            // IsErrCellsKeep.
                            Globals.ThisAddIn.ActiveSheet.ShtEditStart();
                            try
                            {
                                (int NCellExistsErrors, int NCellFrmErrors, int NCellSelErrors, int Extra) ErrorStat
                                    = LoadArea.Area.SetMeasureData(LoadArea.Wsht, IsClean, ExtReplSels, LoadArea.Data, LdColumns.Select(ld => ld.FormCode).ToList(),
                                                                   IsErrLog, out ErrMessage, IsErrCellsKeep ? ExistsCells : null, IsErrCellsKeep ? FrmCells : null, IsErrCellsKeep ? SelCells : null);
                                NCellExistsErr.Add(ErrorStat.NCellExistsErrors);
                                NCellFrmErr.Add(ErrorStat.NCellFrmErrors);
                                NCellSelErr.Add(ErrorStat.NCellSelErrors);
                                LoadedAreas.Add(LoadArea);
                            }
                            finally
                            {
                                Globals.ThisAddIn.ActiveSheet.ShtEditStop();
                            }
                        }
                        else if (!IsWrkBook)
                        {
                            // Screen updating, alerts and events are switched off and calculation
                            // set to manual while the area is written. They are switched back on
                            // below.
                            Globals.ThisAddIn.Application.ScreenUpdating = false;
                            Globals.ThisAddIn.Application.DisplayAlerts = false;
                            Globals.ThisAddIn.Application.EnableEvents = false;
                            var CalcModeSave = Globals.ThisAddIn.Application.Calculation;
                            Globals.ThisAddIn.Application.Calculation = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual;

                            try
                            {
                                (int NCellExistsErrors, int NCellFrmErrors, int NCellSelErrors, int Extra) ErrorStat
                                    = LoadArea.Area.SetMeasureData(LoadArea.Wsht, IsClean, ExtReplSels, LoadArea.Data, LdColumns.Select(ld => ld.FormCode).ToList(),
                                                                   IsErrLog, out ErrMessage, null, null, null);
                                NCellExistsErr.Add(ErrorStat.NCellExistsErrors);
                                NCellFrmErr.Add(ErrorStat.NCellFrmErrors);
                                NCellSelErr.Add(ErrorStat.NCellSelErrors);
                                LoadedAreas.Add(LoadArea);
                            }
                            finally
                            {
                                Globals.ThisAddIn.Application.ScreenUpdating = true;
                                Globals.ThisAddIn.Application.DisplayAlerts = true;
                                Globals.ThisAddIn.Application.EnableEvents = true;
                                // Calculation is restored to automatic when the client parameter asks
                                // for it, otherwise to the mode saved before the write.
                                Globals.ThisAddIn.Application.Calculation = Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation 
                                    ? Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationAutomatic : CalcModeSave;
                            }
                        }
                    }
                    // Only the workbook is remembered. It lets the next area in the same workbook
                    // skip initialization.
                    pWBook = LoadArea.Wbk;
                }
            }

            return ExecRes;
        }

        /// <summary>
        /// Последний сбор накопленных результатов работы метода MeasDataSet (заполнение листов/области в книгах) - суммарные ошибки
        /// </summary>
        /// <returns>(МешПоискаШаблона, МешДоступаДанных, СумЯчОтс, СумЯчФрм, СумЯчОтб)</returns>
        public (int MeasSetErr, int MeasAPIErr, int CellsExistsErr, int CellsFrmErr, int CellsSelErr) GetNErrors()
        {
            // These are totals over all areas of all MeasDataSet calls.
            return (NMeasErr, NDimErr, NCellExistsErr.Sum(), NCellFrmErr.Sum(), NCellSelErr.Sum());
        }

        /// <summary>
        /// Возвращает накопленные результаты записи в листы/книги
        /// </summary>
        /// <returns>Measure, Dim, CellsExists, CellsFrm, CellsSel</returns>
        public (List<object[]> Measure,
                List<object[]> Dim,
                List<object[]> CellsExists,
                List<object[]> CellsFrm,
                List<object[]> CellsSel)
              GetErrRows()
        {
            // The live lists are returned, so later calls change what the caller holds.
            return (MeasErr, DimErr, ExistsCells, FrmCells, SelCells);
        }

        /// <summary>
        /// Возвращает истину, если ошибок в данной операции не было при заполнении листов/областей в книгах
        /// </summary>
        public bool IsSetErrors()
        {
            // This is true only when every counter is zero, which is also the case before any data
            // has been loaded.
            return NMeasErr + NDimErr + NCellExistsErr.Sum() + NCellFrmErr.Sum() + NCellSelErr.Sum() == 0;
        }

        /// <summary>
        /// Краткий стринг резюме по ошибкам: по доступу к данным и по записи данных в лист или область в книге 
        /// </summary>
        public string GetShortSummaryErrors()
        {
            // The order is identifier errors, binding errors, then the three cell counters summed
            // over all areas.
            return "Ошибки: Ид-" + NMeasErr.ToString() + ", Спр-" + NDimErr.ToString() +
                 ", Отб-" + NCellExistsErr.Sum().ToString() + ", Фрм-" + NCellFrmErr.Sum().ToString() + ", Нет-" + NCellSelErr.Sum().ToString();
        }

        /// <summary>
        /// Возвращает полное резюме по загрузке в листы и области в книгах созданной модели
        /// </summary>
        public string GetSummarySet()
        {
            var SumStr = new StringBuilder();
            // This must run after MeasDataSet, since LoadedAreas is null before it. The three
            // counter lists are read by the same index as LoadedAreas.
            for (int l = 0; l < LoadedAreas.Count; l++)
            {
                var LoadArea = LoadedAreas[l];
                // Written cells are the area's rows minus its three error counts. Example: 120
                // rows with 3 undefined cells and 1 formula error give "записано 116 ячеек, ошибок
                // ЯчОтс-3 Фрм-1". Zero counters leave an empty slot. With WrkBk set, the workbook
                // name is left out.
                if (WrkBk != null && (NCellExistsErr[l] + NCellFrmErr[l] + NCellSelErr[l] > 0))
                    SumStr.AppendLine($"В {LoadArea.Wsht.Name}/{LoadArea.Area.ObjName} записано {LoadArea.Data.MeasData.Count - NCellExistsErr[l] - NCellFrmErr[l] - NCellSelErr[l]} ячеек, " +
                                       $"ошибок {(NCellExistsErr[l] > 0 ? "ЯчОтс-" + NCellExistsErr[l].ToString() : null)} " +
                                               $"{(NCellFrmErr[l] > 0 ? "Фрм-" + NCellFrmErr[l].ToString() : null)} " +
                                               $"{(NCellSelErr[l] > 0 ? "Отб-" + NCellSelErr[l].ToString() : null)}");
                else if (WrkBk != null) SumStr.AppendLine($"В {LoadArea.Wsht.Name}/{LoadArea.Area.ObjName} записано {LoadArea.Data.MeasData.Count - NCellExistsErr[l] - NCellFrmErr[l] - NCellSelErr[l]} ячеек");
                else if (NCellExistsErr[l] + NCellFrmErr[l] + NCellSelErr[l] > 0)
                    SumStr.AppendLine($"В {LoadArea.Wbk.Name}/{LoadArea.Wsht.Name}/{LoadArea.Area.ObjName} записано {LoadArea.Data.MeasData.Count - NCellExistsErr[l] - NCellFrmErr[l] - NCellSelErr[l]} ячеек, " +
                                       $"ошибок {(NCellExistsErr[l] > 0 ? "ЯчОтс-" + NCellExistsErr[l].ToString() : null)} " +
                                               $"{(NCellFrmErr[l] > 0 ? "Фрм-" + NCellFrmErr[l].ToString() : null)} " +
                                               $"{(NCellSelErr[l] > 0 ? "Отб-" + NCellSelErr[l].ToString() : null)}");
                else SumStr.AppendLine($"В {LoadArea.Wbk.Name}/{LoadArea.Wsht.Name}/{LoadArea.Area.ObjName} записано {LoadArea.Data.MeasData.Count - NCellExistsErr[l] - NCellFrmErr[l] - NCellSelErr[l]} ячеек");
            }
            if (NMeasErr + NDimErr > 0) 
                SumStr.AppendLine("Ошибки: поиска переменной " + NMeasErr.ToString() + ", выбора книг/листов " + NDimErr.ToString());

            // This removes the line break left by the last AppendLine.
            return SumStr.ToString().TrimEnd(new char[] { '\r','\n'});
        }

        /// <summary>
        /// Выяснить разные параметры об операциях с показателем
        /// </summary>
        private (string AreaCode,                                      // Код области 
                 string ShtDimCode,                                    // Код справочника, по которому устанавливается связь с листом. Привязывается к TableView листа
                 string WrkBookDimCode,                                // Код справочника, по которому устанавливается связь с книгой. Привязывается к TableView книги
                 int ShtDimInd,                                        // Индекс данных для ShtDimCode. -1 - нет значений или ShtDimCode, не указанные в Columns, обычно при выгрузке в книгу
                 int WrkBookDimInd,                                    // Индекс данных для WrkBookDimCode
                 Dictionary<string, int> ShtDimData,                   // Значения ShtDimCode из данных загрузки, по которым можно определить лист. Их превратить в код по справочнику FModel.Model.Dictionaries[ShtDimCode] через пересечение со значениями фильтрации
                 Dictionary<string, int> WrkBookDimData)               // Значения WrkBookDimCode из данных загрузки, по которым можно определить книгу. Их превратить в код по справочнику FModel.Model.Dictionaries[WrkBookDimCode] через пересечение со значениями фильтрации
                GetMeasPars(MShFullModel FModel,
                            string MeasIdnt,
                            List<string> Columns, // Коды заголовков из Item1
                            Dictionary<string, (string ColCode, bool IsResource, string ColHead)> DimsMapping,
                            Dictionary<(string, string), MShSelection> ReplSels)
        {
            // Results are cached per identifier, so each identifier is resolved once for the
            // object's lifetime. Unknown identifiers are cached too, with all codes null and
            // indexes -1.
            if (!MeasParsByIdnt.TryGetValue(MeasIdnt, out (string AreaCode, string ShtDimCode, string WrkBookDimCode, int ShtDimInd, int WrkBookDimInd, Dictionary<string, int> ShtDimData, Dictionary<string, int> WrkBookDimData) ParsRow))
            {   // Найти родительский справочник измерения в переменной, который указан в колонке AreaCode 
                MShDictionary General = FModel.Model.General;
                int MeasId;
                if ((MeasId = FModel.Model.GetMeasIdByIdnt(MeasIdnt)) >= 0)
                {
                    // Attribute 2 of the measure holds its area code. In General, the area's
                    // parent is taken as the sheet and the sheet's parent as the workbook.
                    string AreaCode = System.Convert.ToString(FModel.Model.Measures.Values[MeasId].AttrVals[2]);
                    int AreaParId = FModel.Model.GetGnIdByCode(AreaCode),
                        ShtParId = FModel.Model.GetParentGnId(AreaParId),                   // Отчет
                        WrkBookParId = FModel.Model.GetParentGnId(ShtParId);                // Книга
                    // With no workbook parent, the area lies on a sheet. There is no binding on
                    // either level, and rows are grouped by area alone.
                    if (WrkBookParId < 0) ParsRow = (AreaCode, null, null, -1, -1, null, null); // Область данных на листе
                    else
                    {   // Проверка на наличие колонки в выгружаемых данных и создание списка по справочнику листа
                        MShDicValue ShtDim = General.Values[ShtParId];
                        string ShtDimCode = ShtDim.GetGnDicCode();
                        int ShtDimInd = -1;
                        List<(int Id, string ValCode)> ShtDimList = null;
                        // Only dictionary codes that parse as non-negative integers are treated as
                        // a sheet binding. Any other code is set to null, which means no sheet
                        // level.
                        if (!string.IsNullOrEmpty(ShtDimCode) && int.TryParse(ShtDimCode, out int ShtId) && ShtId >= 0) // Это атрибут справочника?
                        {
                            if (DimsMapping.TryGetValue(ShtDimCode, out (string ColCode, bool IsResource, string ColHead) SD) && SD.ColCode != null)
                                ShtDimInd = Columns.IndexOf(SD.ColCode);
                            // Приведение кодов по справочнику в значения идентификаторов этого справочника. Без множеств
                            if (!string.IsNullOrEmpty((string)General.Values[ShtParId].AttrVals[ShtDimCode ==
                                  Properties.Settings.Default.ShtCode ? 5 : 6]))
                            {
                                // The allowed sheet values come from a JSON selection in attribute
                                // 5 when the code equals the ShtCode setting, and from attribute 6
                                // otherwise. They are intersected with the caller's selection for
                                // (area, code) when one is given.
                                MShSelection Sel = JsonConvert.DeserializeObject<MShSelection>((string)General.Values[ShtParId].AttrVals[ShtDimCode ==
                                  Properties.Settings.Default.ShtCode ? 5 : 6]);
                                Sel.limit(FModel, true);
                                if (ReplSels != null && ReplSels.TryGetValue((AreaCode, ShtDimCode), out MShSelection RepSel))
                                {
                                    RepSel.limit(FModel, true);
                                    // Intersect compares whole (Id, ValCode) pairs and drops
                                    // duplicates.
                                    ShtDimList = Sel.Status.Intersect(RepSel.Status).ToList();
                                }
                                else ShtDimList = Sel.Status;
                            }
                        }
                        else ShtDimCode = null;

                        // Приведение кодов по справочнику в значения идентификаторов этого справочника. Без множеств
                        MShDicValue WrkBookDim = General.Values[WrkBookParId];
                        string WrkBookDimCode = WrkBookDim.GetGnDicCode();
                        int WrkBookDimInd = -1;
                        List<(int Id, string ValCode)> WrkBookDimList = null;
                        if (!string.IsNullOrEmpty(WrkBookDimCode) && int.TryParse(WrkBookDimCode, out int WrkBookId) && WrkBookId >= 0)   // Это атрибут справочника?
                        {
                            if (DimsMapping.TryGetValue(WrkBookDimCode, out (string ColCode, bool IsResource, string ColHead) WBD) && WBD.ColCode != null)
                                WrkBookDimInd = Columns.IndexOf(WBD.ColCode);
                            // Приведение кодов по справочнику в значения идентификаторов этого справочника. Без множеств
                            if (!string.IsNullOrEmpty((string)General.Values[WrkBookParId].AttrVals[WrkBookDimCode == 
                                Properties.Settings.Default.WrkBookCode ? 5 : 6]))
                            {
                                MShSelection Sel = JsonConvert.DeserializeObject<MShSelection>((string)General.Values[WrkBookParId].AttrVals[WrkBookDimCode ==
                                Properties.Settings.Default.WrkBookCode ? 5 : 6]);
                                Sel.limit(FModel, true);
                                if (ReplSels != null && ReplSels.TryGetValue((AreaCode, WrkBookDimCode), out MShSelection RepSel))
                                {
                                    RepSel.limit(FModel, true);
                                    WrkBookDimList = Sel.Status.Intersect(RepSel.Status).ToList();
                                }
                                else WrkBookDimList = Sel.Status;
                            }
                        }
                        else WrkBookDimCode = null;

                        // An empty allowed list is stored as null. With a non-null dictionary
                        // code, that null makes every row of the measure a binding error in
                        // DataSetInit. In AreaParsByCode, however, the same null means no
                        // restriction on that level in MeasDataSet. ValCode must be unique in each
                        // list, since a duplicate makes ToDictionary throw.
                        ParsRow = (AreaCode, ShtDimCode, WrkBookDimCode, ShtDimInd, WrkBookDimInd,
                                         ShtDimList == null || ShtDimList.Count == 0 ? null : ShtDimList.ToDictionary(x => x.ValCode, x => x.Id), 
                                         WrkBookDimList == null || WrkBookDimList.Count == 0 ? null : WrkBookDimList.ToDictionary(x => x.ValCode, x => x.Id));
                    }

                    // Сохранить параметры для выгрузки по коду области
                    if (!AreaParsByCode.TryGetValue(AreaCode, out _)) 
                        AreaParsByCode[AreaCode] = (ParsRow.ShtDimData, ParsRow.WrkBookDimData);
                }
                else ParsRow = (null, null, null, -1, -1, null, null);

                // An unknown identifier still gets a cache entry but adds nothing to
                // AreaParsByCode.
                MeasParsByIdnt[MeasIdnt] = ParsRow;
            }
            return ParsRow;
        }
    }
}
