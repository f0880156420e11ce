/*
 * Gives callers one place to write, read and describe measure data in the workbook's active areas
 * of a loaded MShFullModel. One of the MShDataForAIInit overloads must succeed first. It sets the
 * model fields and clears the cached AreasRefs list, which later calls fill from
 * Globals.ThisAddIn.WorkBooks.GetActiveAreas. FillData and ReadData map measure identifiers to
 * their areas, build a list filter for each area and dictionary code, and pass these to
 * MShMeasuresSet or MSHMeasuresGet. GetAreasGeneralParameters groups measure codes by active area
 * and uses AreaGeneralParametersForAI and DicValuesForAI to collect each area's axis, sheet and
 * workbook dictionary values and the column headers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Excel = Microsoft.Office.Interop.Excel;

using ElveBex.DraroTro;

namespace ElveBex.GeneralObjects
{
    /// <summary>
    /// Holds one model at a time. Every data method reads Model or ObjFModel, so each one needs an
    /// earlier init call to have succeeded.
    /// </summary>
    public class MShDataForAI
    {
        /// <summary>
        /// Untyped reference to the model, passed on to DataSetInit, DataGetInit and
        /// GetActiveAreas. FModel and Model below hold the same object as MShFullModel and its
        /// inner model.
        /// </summary>
        private object ObjFModel;
        private MShFullModel FModel;
        private MShModel Model;

        /// <summary>
        /// Cached active areas with their interop sheet and workbook. Init sets it to null.
        /// FillData and ReadData reload it with the false flag, and the GetActive methods reload it
        /// with the true flag.
        /// </summary>
        private List<(MShArea Area, MShSheet Sheet, MShWrkBook WrkBook,
                      Excel.Worksheet Sheet_Interop, Excel.Workbook WrkBook_Interop)> AreasRefs = null;

        /// <summary>
        /// Leaves every field null, so an MShDataForAIInit overload must run before any data
        /// method.
        /// </summary>
        public MShDataForAI()
        {
        }
       
        /// <summary>
        /// Throws ArgumentException through MShDataForAIInit when the argument is not an
        /// MShFullModel with a loaded Model.
        /// </summary>
        public MShDataForAI(object ObjFModel)
        {
            MShDataForAIInit(ObjFModel);
        }

        public void MShDataForAIInit(object ObjFModel)
        {
            // Both a wrong type and an MShFullModel whose Model is null are rejected the same way.
            if (!(ObjFModel is MShFullModel _fModel) || _fModel.Model == null)
                throw new ArgumentException("Не задана загруженная модель MShFullModel.", nameof(ObjFModel));

            this.ObjFModel = ObjFModel;
            FModel = _fModel;
            Model = _fModel.Model;
            // Clears the cached areas so that an area list loaded for an earlier model is not
            // reused.
            AreasRefs = null;
        }

        /// <summary>
        /// Runs the same check as MShDataForAIInit(object) but reports failure as false instead of
        /// throwing.
        /// </summary>
        private bool TryInitialize(object modelObject)
        {
            if (!(modelObject is MShFullModel fModel) || fModel.Model == null)
                return false;

            MShDataForAIInit(modelObject);
            return true;
        }

        /// <summary>
        /// In normal mode the model comes from the active workbook. In administration mode it comes
        /// from the administration repository. Returns false, with the fields unchanged, when the
        /// chosen source is missing or not loaded.
        /// </summary>
        public bool MShDataForAIInit(bool administrationMode)
        {
            if (Globals.ThisAddIn == null)
                return false;

            if (!administrationMode)
            {
                if (Globals.ThisAddIn.ActiveWrkBook == null)
                    return false;

                // The active workbook's WrkBook object is used as the model. If it is not an
                // MShFullModel with a Model, TryInitialize returns false.
                return TryInitialize(Globals.ThisAddIn.ActiveWrkBook.WrkBook);
            }

            MShFullModel fModel = Globals.ThisAddIn.RepositoryAdmin;
            // The repository counts as loaded only when VerCodeLoaded is not blank and equals
            // Model.Vers.ValCode, ignoring case. A loaded code ab matches ab or AB. A null version
            // or a blank code refuses initialization.
            if (fModel == null || fModel.Model == null || fModel.Model.Vers == null
                || string.IsNullOrWhiteSpace(fModel.VerCodeLoaded)
                || !string.Equals(fModel.VerCodeLoaded, fModel.Model.Vers.ValCode, StringComparison.OrdinalIgnoreCase))
                return false;

            return TryInitialize(fModel);
        }

        /// <summary>
        /// Uses the active workbook's model when that workbook holds a WrkBook, and uses the
        /// repository only otherwise. If the workbook model is rejected, the call returns false and
        /// does not fall back.
        /// </summary>
        public bool MShDataForAIInit()
        {
            if (Globals.ThisAddIn == null)
                return false;

            if (Globals.ThisAddIn.ActiveWrkBook != null
                && Globals.ThisAddIn.ActiveWrkBook.WrkBook != null)
                return MShDataForAIInit(false);

            return MShDataForAIInit(true);
        }

        /// <summary>
        /// Запись данных
        /// </summary>
        /// <param name="MeasIdntList">Перечень идентификаторов периментных переменных</param>
        /// <param name="DiсFilters">Фильтры в разрезе справочников (код справочника, перечень кодов значения)</param>
        /// <param name="Columns">Перечень именованных столбцов данных</param>
        /// <param name="Data">Строки данных</param>
        /// <param name="ErrMessage">Ошибка</param>
        /// <param name="IsClean">Очищать область данных</param>
        /// <returns>кол-во записанных срезов</returns>
        public int FillData(List<string> MeasIdntList, List<string> Columns, List<object[]> Data, out 
                           (List<object[]> ErrMeasRows, List<object[]> ErrPeriods, List<object[]> ErrMakets, List<object[]> ErrScenarios, List<object[]> ErrOtherDics) ErrRows,
                            out string ErrMessage, Dictionary<string, List<string>> DiсFilters = null, bool IsClean = false, MSHProgressBar PrgsBar = null)
        {
            int Result = 0;
            ErrMessage = null;
            // All five error lists stay null unless the write step returns 0.
            ErrRows = (null, null, null, null, null);

            string MeasuresCode = Properties.Settings.Default.MeasuresCode;

            // Groups measures by area in first-seen order. Measures M1 in area A, M2 in area B and
            // M3 in area A give AreaCodes [A, B] and AreaMeasValues A→[M1, M3], B→[M2], using each
            // measure's ValCode.
            List<string> AreaCodes = new List<string>();
            Dictionary<string, List<string>> AreaMeasValues = new Dictionary<string, List<string>>();
            for (int i = 0; i < MeasIdntList.Count; i++)
            {
                // GetMeasIdByIdnt gives an index into Model.Measures.Values, or a negative value.
                // The first unknown identifier ends the whole call with 1062 before any filter is
                // built or anything is written.
                int Ind = Model.GetMeasIdByIdnt(MeasIdntList[i]);

                if(Ind >= 0)
                {
                    MShDicValue MeasDV = Model.Measures.Values[Ind];
                    string MeasAreaCode = MeasDV.GetMeasAreaCode();
                    if (!AreaCodes.Contains(MeasAreaCode))
                    {
                        AreaCodes.Add(MeasAreaCode);
                        AreaMeasValues[MeasAreaCode] = new List<string>();
                    }
                    AreaMeasValues[MeasAreaCode].Add(MeasDV.ValCode);
                }
                else
                {
                    ErrMessage = "Идентификатор переменной отсутствует";
                    return 1062;
                }
            }

            //------------------------
            //Формирование фильтров
            //------------------------
            Dictionary<(string AreaCode, string DicCode), MShSelection> AreasFilters = new Dictionary<(string AreaCode, string DicCode), MShSelection>();
            // Each area gets a list filter on the measures dictionary that holds only its own
            // measures, plus a copy of every caller filter. A DiсFilters key equal to MeasuresCode
            // is written second, so it replaces the area's own measure list.
            foreach (var Area in AreaCodes)
            {
                AreasFilters[(Area, MeasuresCode)] = new MShSelection(MeasuresCode, new SelectionRule() { Action = "TO", OperationType = "LIST", Values = AreaMeasValues[Area] });
                if (DiсFilters != null)
                {
                    foreach (KeyValuePair<string, List<string>> Filter in DiсFilters)
                        AreasFilters[(Area, Filter.Key)] = new MShSelection(Filter.Key, new SelectionRule() { Action = "TO", OperationType = "LIST", Values = Filter.Value });
                }
            }

            //-------------------------
            //Подготовка данных
            //-------------------------
            if (PrgsBar != null)
                PrgsBar.SetAction(0, "подготовка данных");

            MShMeasuresSet Measures = new MShMeasuresSet();
            (List<string> ColNames, List<object[]> Data) SourceData = (Columns, Data);
           
            // Columns and Data are passed as one tuple together with the per-area filters.
            Measures.DataSetInit(ObjFModel, SourceData, 0, null, AreasFilters);

            // The area list is reloaded on every write and kept in AreasRefs, where
            // GetAreasGeneralParameters can reuse it later.
            AreasRefs = Globals.ThisAddIn.WorkBooks.GetActiveAreas(ObjFModel, false);
            if (PrgsBar != null)
                PrgsBar.SetAction(0, "запись в область данных");
            Result = Measures.MeasDataSet(PrgsBar, AreasRefs, out ErrMessage, IsClean);
            // Error rows are collected only when MeasDataSet returns 0. Any other result leaves
            // ErrRows as five nulls.
            if (Result == 0)
                ErrRows = Measures.GetErrRows();

            return Result;
        }

        public int FillData(object ObjFModel, List<string> MeasIdntList, List<string> Columns, List<object[]> Data,
                           out (List<object[]> ErrMeasRows, List<object[]> ErrPeriods, List<object[]> ErrMakets, List<object[]> ErrScenarios, List<object[]> ErrOtherDics) ErrRows,
                           out string ErrMessage, Dictionary<string, List<string>> DiсFilters = null, bool IsClean = false, MSHProgressBar PrgsBar = null)
        {
            // Throws when ObjFModel is not a loaded MShFullModel. On success the cached areas are
            // cleared and the call goes on as the overload without a model argument.
            MShDataForAIInit(ObjFModel);

            return FillData(MeasIdntList, Columns, Data, out ErrRows, out ErrMessage, DiсFilters, IsClean, PrgsBar);
        }

        public int ReadData(List<string> MeasIdntList, Dictionary<string, List<string>> DiсFilters, 
                            out DataTable Result, out string ErrMessage, bool IsNullValue = false, List<int> ScenCode = null, 
                            MSHProgressBar PrgsBar = null)
        {
            int iRet = 0;
            ErrMessage = null;
            Result = null;

            string MeasuresCode = Properties.Settings.Default.MeasuresCode;

            // Groups identifiers and builds filters exactly as FillData does, including the early
            // 1062 return for an unknown identifier.
            List<string> AreaCodes = new List<string>();
            Dictionary<string, List<string>> AreaMeasValues = new Dictionary<string, List<string>>();
            for (int i = 0; i < MeasIdntList.Count; i++)
            {
                int Ind = Model.GetMeasIdByIdnt(MeasIdntList[i]);

                if(Ind >= 0)
                {
                    MShDicValue MeasDV = Model.Measures.Values[Ind];
                    string MeasAreaCode = MeasDV.GetMeasAreaCode();
                    if (!AreaCodes.Contains(MeasAreaCode))
                    {
                        AreaCodes.Add(MeasAreaCode);
                        AreaMeasValues[MeasAreaCode] = new List<string>();
                    }
                    AreaMeasValues[MeasAreaCode].Add(MeasDV.ValCode);
                }
                else
                {
                    ErrMessage = "Идентификатор переменной отсутствует";
                    return 1062;
                }
            }

            //------------------------
            //Формирование фильтров
            //------------------------
            Dictionary<(string AreaCode, string DicCode), MShSelection> AreasFilters = new Dictionary<(string AreaCode, string DicCode), MShSelection>();
            foreach (string Area in AreaCodes)
            {
                AreasFilters[(Area, MeasuresCode)] = new MShSelection(MeasuresCode, new SelectionRule() { Action = "TO", OperationType = "LIST", Values = AreaMeasValues[Area] });
                if (DiсFilters != null)
                {
                    foreach (KeyValuePair<string, List<string>> Filter in DiсFilters)
                        AreasFilters[(Area, Filter.Key)] = new MShSelection(Filter.Key, new SelectionRule() { Action = "TO", OperationType = "LIST", Values = Filter.Value });
                }
            }

            //-------------------------
            //Подготовка данных
            //-------------------------
            if (PrgsBar != null)
                PrgsBar.SetAction(0, "подготовка данных");

            MSHMeasuresGet Measures = new MSHMeasuresGet();
            // Passes only the area filters and IsNullValue. The other arguments are null or false.
            Measures.DataGetInit(ObjFModel, null, false, 
                                 null, AreasFilters, null, IsNullValue);
            
            if (PrgsBar != null)
                PrgsBar.SetAction(0, "чтение данных");
            // Without ScenCode the read runs over the active areas loaded here, which also
            // replaces AreasRefs. With ScenCode the DataRead overload that takes that list is
            // used, and AreasRefs stays as it was.
            if (ScenCode == null)
            {
                AreasRefs = Globals.ThisAddIn.WorkBooks.GetActiveAreas(ObjFModel, false);
                // Result is set to OutDtTable only when DataRead returns 0, so it stays null for
                // any other code.
                if ((iRet = Measures.DataRead(PrgsBar, AreasRefs, out ErrMessage)) == 0)
                    Result = Measures.OutDtTable;
            }
            else
            {
                if ((iRet = Measures.DataRead(PrgsBar, ScenCode, out ErrMessage)) == 0)
                    Result = Measures.OutDtTable;
            }

            return iRet;
        }

        /// <summary>
        /// Получить перечень переменных публикуемых в первую очередь в активных диапазонах
        /// </summary>
        /// <returns>Перечень словарных значений, описывающих периментные переменные</returns>
        public List<MShDicValue> GetActiveMeasuresList()
        {
            // Reloads the active areas with the true flag. Then it keeps each measure that is not
            // deleted and whose area code equals the ObjCode of an active area, in the order of
            // Model.Measures.Values.
            List<MShDicValue> Result = new List<MShDicValue>();

            AreasRefs = Globals.ThisAddIn.WorkBooks.GetActiveAreas(ObjFModel, true);     
            foreach (MShDicValue MeasDV in Model.Measures.Values)
            {
                if (MeasDV.State != MShDicValue.DicValueState.Deleted && AreasRefs.FindIndex((a) => MeasDV.GetMeasAreaCode().Equals(a.Area.ObjCode)) >= 0)
                    Result.Add(MeasDV);

            }

            return Result;
        }

        /// <summary>
        /// Получить перечень переменных публикуемых в первую очередь в активных диапазонах с наименованием блока переменных
        /// </summary>
        /// <returns>Перечень словарных значений, описывающих периментные переменные
        /// Блок переменных. код словарного значения
        /// Блок переменных. наименование словарного значения
        /// </returns>
        public List<(string MeasCode, string MeasName, string MeasIdnt, string MeasAreaCode, string MeasAreaName)> GetActiveMeasuresWthAreaNameList()
        {
            // Uses the same selection as GetActiveMeasuresList. The area name is the first
            // attribute value of the general entry whose code is the area code, passed through
            // Convert.ToString.
            List<(string MeasCode, string MeasName, string MeasIdnt, string MeasAreaCode, string MeasAreaName)> Result = 
                new List<(string MeasCode, string MeasName, string MeasIdnt, string MeasAreaCode, string MeasAreaName)>();

            AreasRefs = Globals.ThisAddIn.WorkBooks.GetActiveAreas(ObjFModel, true);
            foreach (MShDicValue MeasDV in Model.Measures.Values)
            {
                if (MeasDV.State != MShDicValue.DicValueState.Deleted && AreasRefs.FindIndex((a) => MeasDV.GetMeasAreaCode().Equals(a.Area.ObjCode)) >= 0)
                {
                    string sMeasAreaCode = MeasDV.GetMeasAreaCode();
                    Result.Add((MeasCode: MeasDV.ValCode, MeasName: MeasDV.ValName,
                                MeasIdnt: MeasDV.GetMeasIdnt(),
                                MeasAreaCode: sMeasAreaCode, 
                                MeasAreaName: Convert.ToString(Model.General.Values[Model.GetGnIdByCode(sMeasAreaCode)].AttrVals[0]))
                              );            
                    }  
            }

            return Result;
        }

        /// <summary>
        /// Получить перечень переменных публикуемых в первую очередь в активных диапазонах
        /// </summary>
        /// <param name="ObjFModel">Объект модели</param>
        /// <returns>Перечень словарных значений, описывающих периментные переменные</returns>
        public List<MShDicValue> GetActiveMeasuresList(object ObjFModel)
        {
            // Throws when ObjFModel is not a loaded MShFullModel, and clears the cached areas
            // before the list is built.
            MShDataForAIInit(ObjFModel);

            return GetActiveMeasuresList();
        }

        /// <summary>
        /// Получить общие параметры диапазонов в которые публикуемые в первую очередь перемнные
        /// </summary>
        /// <param name="MeasCodes">Перечень кодов словарных значений, описывающих периментные переменные</param>
        /// <returns>Параметры диапазонов, значения справочников и заголовки данных</returns>
        public (List<AreaGeneralParametersForAI> AreasGeneralParameters, List<DicValuesForAI> DicValues, List<string> AreaHeaders) GetAreasGeneralParameters(List<string> MeasCodes)
        {
            // Measure codes not found in the model are skipped. A measure whose area is not among
            // the active areas adds nothing to the parameters but still triggers the AreaHeaders
            // rebuild.
            List<AreaGeneralParametersForAI> AreasGeneralParameters = new List<AreaGeneralParametersForAI>();
            List<DicValuesForAI> DicValues = new List<DicValuesForAI>();

            // Headers always start with Value and the measures dictionary's formula identifier,
            // and dictionary identifiers are added after these two.
            List<string> AreaHeaders = new List<string> { "Value", FModel.Model.Measures.FormulaIdent }; ;

            string MeasuresCode = Properties.Settings.Default.MeasuresCode;
            foreach (var MeasCode in MeasCodes)
            {
                MShDicValue Meas = FModel.Model.GetMeasByCode(MeasCode);

                if (Meas != null)
                {
                    string AreaCode = Meas.GetMeasAreaCode();

                    // An area entry is built once, on its first measure. Later measures of the
                    // same area only add their code.
                    int Ind = AreasGeneralParameters.FindIndex((a) => a.AreaCode != null && a.AreaCode.Equals(AreaCode));
                    if (Ind < 0)
                    {
                        // Active areas are loaded with the true flag only when none are cached.
                        // After FillData, ReadData or a GetActive call, the list loaded there is
                        // reused as it is.
                        if (AreasRefs == null)
                            AreasRefs = Globals.ThisAddIn.WorkBooks.GetActiveAreas(ObjFModel, true);
                        int AreaIndex = AreasRefs.FindIndex((ar) => ar.Area.ObjCode.Equals(AreaCode));


                        if (AreaIndex >= 0)
                        {
                            MShDictionary Dic;
                            int DicInd;

                            MShSelection ShtSel;
                            // A sheet adds a selection only when GetShtDic gives it a dictionary
                            // code. The selection comes from the sheet's general entry and is
                            // limited against the model before use.
                            if (!string.IsNullOrEmpty(AreasRefs[AreaIndex].Sheet.GetShtDic(FModel).Item1))
                            {
                                MShDicValue ShtDV = FModel.Model.GetGnByCode(AreasRefs[AreaIndex].Sheet.ObjCode);
                                ShtSel = ShtDV.GnSelection;
                                if (ShtSel != null)
                                    ShtSel.limit(FModel);
                            }
                            else
                                ShtSel = null;

                            MShSelection WrkBkSel;
                            // The workbook is handled like the sheet, through GetWrkBkDic and the
                            // general entry for WrkBookCode.
                            if (!string.IsNullOrEmpty(AreasRefs[AreaIndex].WrkBook.GetWrkBkDic().Item1))
                            {
                                MShDicValue WrkBkDV = FModel.Model.GetGnByCode(AreasRefs[AreaIndex].WrkBook.WrkBookCode);
                                WrkBkSel = WrkBkDV.GnSelection;
                                if (WrkBkSel != null)
                                    WrkBkSel.limit(FModel);
                            }
                            else
                                WrkBkSel = null;

                            AreasGeneralParameters.Add(new AreaGeneralParametersForAI(AreasRefs[AreaIndex].Area));
                            Ind = AreasGeneralParameters.Count - 1;
                            // Axis dictionaries come back as value objects for DicValues. The
                            // sheet and workbook selections go in only as code lists, so the area
                            // stores them in DicsValueCodes, and they are merged into DicValues
                            // separately below.
                            List<(string DicCode, List<MShDicValue> DicVals)> DicDVs = AreasGeneralParameters[Ind].AreaGeneralParametersSet(FModel, AreasRefs[AreaIndex].Area,
                                                                                                                                             ShtSel == null ? (null, null) : 
                                                                                                                                                              (ShtSel.DicCode, ShtSel.Status.Select(st => st.ValCode).ToList()),
                                                                                                                                             WrkBkSel == null ? (null, null) : 
                                                                                                                                                               (WrkBkSel.DicCode, WrkBkSel.Status.Select(st => st.ValCode).ToList())
                                                                                                                                            );

                            foreach (var DicDV in DicDVs)
                            {
                                // Values of a dictionary that appears in several areas are merged
                                // into one DicValuesForAI and deduplicated by ValCode.
                                DicInd = DicValues.FindIndex(d => DicDV.DicCode.Equals(d.DicCode));
                                if (DicInd < 0)
                                {
                                    DicValues.Add(new DicValuesForAI(FModel.Model.Dictionaries[DicDV.DicCode]));
                                    DicInd = DicValues.Count - 1;
                                }
                                DicValues[DicInd].DicValuesSet(DicDV.DicVals);
                            }
                            if (ShtSel != null)
                            {
                                Dic = FModel.Model.Dictionaries[ShtSel.DicCode];
                                DicInd = DicValues.FindIndex(d => ShtSel.DicCode.Equals(d.DicCode));
                                if (DicInd < 0)
                                {
                                    DicValues.Add(new DicValuesForAI(Dic));
                                    DicInd = DicValues.Count - 1;
                                }
                                // Item1 of each status entry is used as the position of the value
                                // in the dictionary's Values list.
                                DicValues[DicInd].DicValuesSet(ShtSel.Status.Select(st => Dic.Values[st.Item1]).ToList());
                            }

                            if (WrkBkSel != null)
                            {
                                Dic = FModel.Model.Dictionaries[WrkBkSel.DicCode];
                                DicInd = DicValues.FindIndex(d => WrkBkSel.DicCode.Equals(d.DicCode));
                                if (DicInd < 0)
                                {
                                    DicValues.Add(new DicValuesForAI(Dic));
                                    DicInd = DicValues.Count - 1;
                                }
                                DicValues[DicInd].DicValuesSet(WrkBkSel.Status.Select(st => Dic.Values[st.Item1]).ToList());
                            }
                        }
                    }
                    // Ind stays negative when the area was not found among the active areas, so
                    // the measure code is not recorded anywhere.
                    if (Ind >= 0)
                        AreasGeneralParameters[Ind].MeasCodes.Add(MeasCode);

                    // This list is rebuilt for every measure found: it keeps all earlier headers
                    // and appends the identifiers of the dictionaries collected so far that it
                    // does not name yet, except the measures dictionary.
                    AreaHeaders = AreaHeaders.Concat(DicValues.Where(w => !(MeasuresCode.Equals(w.DicCode))).Select(d => d.DicIdnt)).Distinct().ToList();
                }
            }
            // DicValues can include the measures dictionary when an area's axis uses it, even
            // though AreaHeaders leaves that dictionary out.
            return (AreasGeneralParameters, DicValues, AreaHeaders);
        }
    }

    /// <summary>
    /// Describes one active area: its code and name, the measure codes assigned to it, and the
    /// value codes of each dictionary that limits it.
    /// </summary>
    public class AreaGeneralParametersForAI
    {
        public string AreaCode;
        public string AreaName;

        /// <summary>
        /// Перечень кодов Словарных значений-переменных
        /// </summary>
        public List<string> MeasCodes = new List<string>();

        /// <summary>
        /// Значения по справочникам (код справочника, список кодов словарных значений)
        /// </summary>
        public List<(string DicCode, List<string> DicValueCodes)> DicsValueCodes = new List<(string DicCode, List<string> DicValueCodes)>(); 
        public AreaGeneralParametersForAI(MShArea Area)
        {
            AreaCode = Area.ObjCode;
            AreaName = Area.ObjName;
        }

        /// <summary>
        /// Every call appends to DicsValueCodes, so a second call would add the same dictionaries
        /// again. Axis X dictionaries come first, then axis Y, then the sheet and workbook pairs.
        /// </summary>
        public List<(string DicCode, List<MShDicValue> DicVals)> AreaGeneralParametersSet(MShFullModel FModel, MShArea Area, (string DicCode, List<string> DicValueCodes) ShtDicVals, (string DicCode, List<string> DicValueCodes) WrkBkDicVals)
        {
            MShDictionary Dic;
            List<(string DicCode, List<MShDicValue> DicVals)> Result = new List<(string DicCode, List<MShDicValue> DicVals)>();

            foreach (DicSelFrm DsF in Area.AxisX.Dics)
            {
                MShSelection Sel = DsF.Selection;
                // The selection is limited against the model before its Status entries are read.
                Sel.limit(FModel);
                Dic = FModel.Model.Dictionaries[Sel.DicCode];
                DicsValueCodes.Add((Sel.DicCode, Sel.Status.Select((st) => st.ValCode).ToList()));
                // Result holds the same axis dictionaries as value objects, found by Status
                // position, for the caller to merge into DicValuesForAI.
                Result.Add((Sel.DicCode, Sel.Status.Select(st => Dic.Values[st.Item1]).ToList()));
            }
            foreach (DicSelFrm DsF in Area.AxisY.Dics)
            {
                MShSelection Sel = DsF.Selection;
                Sel.limit(FModel);
                Dic = FModel.Model.Dictionaries[Sel.DicCode];
                DicsValueCodes.Add((Sel.DicCode, Sel.Status.Select((st) => st.ValCode).ToList()));
                Result.Add((Sel.DicCode, Sel.Status.Select(st => Dic.Values[st.Item1]).ToList()));
            }

            // A sheet or workbook pair is stored only when both its code and its list are set, and
            // it never goes into Result.
            if (ShtDicVals.DicCode != null && ShtDicVals.DicValueCodes != null)
                DicsValueCodes.Add(ShtDicVals);
            if (WrkBkDicVals.DicCode != null && WrkBkDicVals.DicValueCodes != null)
                DicsValueCodes.Add(WrkBkDicVals);
            return Result;
        }


    }

    /// <summary>
    /// Collects the values of one dictionary across areas, together with the dictionary's code,
    /// formula identifier and name.
    /// </summary>
    public class DicValuesForAI
    {
        public string DicCode;
        public string DicIdnt;
        public string DicName;
        public List< MShDicValue> DicValues = new List<MShDicValue>();
        public DicValuesForAI(MShDictionary Dic)
        {
            DicCode = Dic.ObjCode;
            DicIdnt = Dic.FormulaIdent;
            DicName = Dic.ObjName;
        }

        public void DicValuesSet(List<MShDicValue> DicValues)
        {
            // Values already held win over later ones with the same ValCode, and first-seen order
            // is kept. [A, B] merged with [B, C] gives [A, B, C], where B is the object already
            // held.
            this.DicValues = this.DicValues.Concat(DicValues).GroupBy(g => g.ValCode).Select(s => s.First()).ToList();

        }
    }
}
