/*
 * Collects measure values for a set of model areas into one DataTable, read either from Excel
 * worksheets or from a storage database. DataGetInit must run first: it takes its settings from a
 * task action or from its parameters, builds the output columns and the matching SQL_Select column
 * list, and fills the measure codes, the per-area sheet and workbook filters, and the dimension
 * list. The worksheet DataRead then filters and orders area references, initialises each workbook
 * and sheet, and passes the rows from GetMeasureData to AddAreaDataToOutTable. The scenario
 * DataRead instead runs one storage report per measure and merges the returned rows. Both paths
 * fill either a long layout (one row per value, with value and measure-identifier columns) or,
 * when IsMeasMapping is set, a wide layout with one column per measure and rows merged by
 * coordinates; static helpers list storage measures, scenarios and per-area dictionary values.
 */
using ElveBex.MSHData;
using ElveBex.GeneralObjects;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ElveBex.DraroTro
{
  /// <summary>
  /// Nothing here resets these collections or OutDtTable, so they hold the results of every
  /// DataGetInit and DataRead call made on the instance.
  /// </summary>
  public class MSHMeasuresGet
  {
    /// <summary>
    /// Set from the object passed to DataGetInit; every model lookup in this class goes through
    /// FModel.Model.
    /// </summary>
    MShFullModel FModel = null;

    /// <summary>
    /// Non-null only when DataGetInit received a workbook; the worksheet DataRead then accepts only
    /// references to that workbook.
    /// </summary>
    MShWrkBook WrkBk = null;
    /// <summary>
    /// Taken from the workbook's model or, without a workbook, from the repository model; its
    /// ValCode becomes the default value of the export version column.
    /// </summary>
    MShDicValue Version = null;
    MshTaskAction TskAction = null;

    /// <summary>
    /// Chooses the wide layout: each mapped measure gets its own column, and rows sharing the same
    /// dimension coordinates are merged into one.
    /// </summary>
    bool IsMeasMapping = false;
    /// <summary>
    /// Keyed by dictionary code. When this is non-null, a dictionary without an entry gets no
    /// output column, and the entry for the measures dictionary can rename MeasField.
    /// </summary>
    Dictionary<string, (string GetDimCodeFieldName, bool IsFillDim, string Dim)> DimsMapping = null;
    /// <summary>
    /// Replacement selections keyed by (area code, dictionary code); each one is intersected with
    /// the selection it replaces, so it can only narrow the result.
    /// </summary>
    Dictionary<(string AreaCode, string DicCode), MShSelection> ReplSels = null;
    /// <summary>
    /// In mapping mode each entry names a measure by code or identifier, plus an optional output
    /// field. Otherwise only AreaCode is used and every measure of that area is read.
    /// </summary>
    List<(string AreaCode, string MeasCode, string MeasIdnt, string DataField)>
      AreaMeasDataMapping = null;
    /// <summary>
    /// When false, null values are dropped: it is passed to GetMeasureData, and the storage read
    /// skips null rows.
    /// </summary>
    bool IsNullValue = true;

    /// <summary>
    /// Default names of the long-layout value column and measure-identifier column.
    /// TskAction.DataField and the DimsMapping entry for the measures dictionary can replace them.
    /// </summary>
    string DataField = "DataValues";
    string MeasField = "MeasureIdentificators";

    /// <summary>
    /// The result table; its column order matches the names listed in SQL_Select.
    /// </summary>
    public DataTable OutDtTable = new DataTable();
    /// <summary>
    /// Built as "select" followed by comma-separated column names, in the same order as the columns
    /// of OutDtTable; no from clause is added here.
    /// </summary>
    public string SQL_Select = null;
    /// <summary>
    /// Gets one entry per area reference accepted by the worksheet DataRead, with the sheet and
    /// workbook dictionary names used for it.
    /// </summary>
    public List<(string AreaCode, string ShtText, string WrkBkText)> AreasFillShtValWrkBkVal = new List<(string AreaCode, string ShtText, string WrkBkText)>();

    /// <summary>
    /// Codes of the measures to read. It can hold repeats when an area occurs more than once in the
    /// mapping; the storage read removes them.
    /// </summary>
    List<string> MeasCodeList = new List<string>();
    /// <summary>
    /// Dictionary code with its output field name, or null when it has no column. The position in
    /// this list sets where each dimension sits in GetMeasureData rows (index 2 + position), so
    /// null entries are kept to preserve the offsets.
    /// </summary>
    List<(string DicCode, string FieldName)> DimList = new List<(string DicCode, string FieldName)>();
    /// <summary>
    /// Keyed by measure identifier, which is the first element of each worksheet data row.
    /// FieldName is the target column in mapping mode and null in long mode.
    /// </summary>
    Dictionary<string, (string MeasType, string FieldName)> MeasTypeFieldByIdnt = new Dictionary<string, (string MeasType, string FieldName)>();

    /// <summary>
    /// One entry per area. DicCodeSorts holds the codes allowed from the area's parent selection
    /// (matched against the sheet's dictionary value) and WrkBookCodeSorts those from the
    /// grandparent (matched against the workbook's); null means no restriction.
    /// </summary>
    List<(MShDicValue AreaDicValue, Dictionary<string, int> DicCodeSorts, Dictionary<string, int> WrkBookCodeSorts)>
      AreaList = new List<(MShDicValue AreaDicVal, Dictionary<string, int> DicCodeSorts, Dictionary<string, int> WrkBookCodeSorts)>();

    // FModel                FullModel
    // WrkBk                 Книга
    //
    // DataField             Поле_данных
    // MeasField             Поле_показателя
    //
    // MeasCodeList          Список_кодов_переменных
    // DimList               Список_справочников
    // AreaList              Список_областей
    // MeasTypeFieldByIdnt   Переменная_тип_поле_по_идентификатору
    //
    // PrgsBar               ПанельПрогресса
    // ErrMessage            СообщениеОшибки
    // ReplSels              ЗаменыЗначений
    public void DataGetInit(object FModel, MshTaskAction TskAction = null,
      bool IsMeasMapping = false, List<(string AreaCode, string MeasCode, string MeasIdnt, string DataField)> AreaMeasDataMapping = null,
      Dictionary<(string AreaCode, string DicCode), MShSelection> ReplSels = null, Dictionary<string, (string GetDimCodeFieldName, bool IsFillDim, string Dim)> DimsMapping = null,
      bool IsNullValue = true, string ScenCode = null)
    {
      // Code of the measures dictionary, used to tell the measure dimension apart from the others.
      string MeasuresDicCode = Properties.Settings.Default.MeasuresCode;

      // The direct cast needs an MShFullModel or a derived type; any other object throws
      // InvalidCastException.
      this.FModel = (MShFullModel)FModel;
      WrkBk = (FModel is MShWrkBook) ? (MShWrkBook)FModel : null;
      this.TskAction = TskAction;

      Version = (WrkBk != null) ? WrkBk.Model.Vers : Globals.ThisAddIn.RepositoryAdmin.Model.Vers;

      // With a task action, all five settings come from it and the matching parameters are
      // ignored.
      this.IsMeasMapping = (TskAction == null) ? IsMeasMapping : TskAction.IsMeasMapping;
      this.AreaMeasDataMapping = (TskAction == null) ? AreaMeasDataMapping : TskAction.AreaMeasDataMapping;
      this.DimsMapping = (TskAction == null) ? DimsMapping : TskAction.DimsMapping;
      this.ReplSels = (TskAction == null) ? ReplSels : TskAction.ReplSels;
      this.IsNullValue = (TskAction == null) ? IsNullValue : TskAction.IsNullValue;

      // Without an explicit mapping, the areas are taken from the distinct, non-blank area codes
      // of ReplSels. For example, keys (A1,D1), (A1,D2), (A2,D1) give the entries A1 and A2 with
      // null measure fields. Without ReplSels the list is empty, so no areas or measures are set
      // up.
      if (this.AreaMeasDataMapping == null)
      {
        this.AreaMeasDataMapping = (this.ReplSels == null)
          ? new List<(string AreaCode, string MeasCode, string MeasIdnt, string DataField)>()
          : this.ReplSels.Keys.Select(k => k.AreaCode).Where(code => !string.IsNullOrWhiteSpace(code)).Distinct(StringComparer.Ordinal)
            .Select(code => (code, (string)null, (string)null, (string)null)).ToList();
      }

      int iCol = 0;

      // A database export puts up to four leading columns first, in a fixed order (version,
      // scenario, area, task action). Each is added only when its field name is not blank.
      if (TskAction != null && TskAction.GnType == (int)MSHGnTypes.DBExport)
      {
        DataColumn DtClmn;

        if (TskAction.VersionFieldName != null && TskAction.VersionFieldName.Trim().Count() > 0)
        {
          SQL_Select = "select " + TskAction.VersionFieldName;
          OutDtTable.Columns.Add(DtClmn = new DataColumn(TskAction.VersionFieldName, typeof(int)));
          iCol++;
          // A DefaultValue is copied into every new row, so exported rows carry the version
          // without each row setting it.
          DtClmn.DefaultValue = Version.ValCode;
        }
        if (TskAction.TskActnFieldScenId != null && TskAction.TskActnFieldScenId.Trim().Count() > 0)
        {
          SQL_Select = (SQL_Select == null) ? "select " + TskAction.TskActnFieldScenId : SQL_Select + ", " + TskAction.TskActnFieldScenId;
          OutDtTable.Columns.Add(DtClmn = new DataColumn(TskAction.TskActnFieldScenId, typeof(int)));
          iCol++;
          // The scenario column gets a default only when ScenCode parses as an integer; otherwise
          // new rows hold DBNull there.
          if (int.TryParse(ScenCode, out int ScenCode_))
            DtClmn.DefaultValue = ScenCode_;
        }
        // This column gets no default here. AddAreaDataToOutTable sets its DefaultValue to the
        // current area before it creates that area's rows.
        if (TskAction.AreaFieldName != null && TskAction.AreaFieldName.Trim().Count() > 0)
        {
          SQL_Select = (SQL_Select == null) ? "select " + TskAction.AreaFieldName : SQL_Select + ", " + TskAction.AreaFieldName;
          OutDtTable.Columns.Add(new DataColumn(TskAction.AreaFieldName, typeof(string)));
          iCol++;
        }
        if (TskAction.TskActnFieldName != null && TskAction.TskActnFieldName.Trim().Count() > 0)
        {
          SQL_Select = (SQL_Select == null) ? "select " + TskAction.TskActnFieldName : SQL_Select + ", " + TskAction.TskActnFieldName;
          OutDtTable.Columns.Add(DtClmn = new DataColumn(TskAction.TskActnFieldName, typeof(string)));
          iCol++;
          // Every exported row is stamped with the task action's ObjCode.
          DtClmn.DefaultValue = TskAction.ObjCode;
        }
      }

      if (this.IsMeasMapping)
      {
        int iM;
        MShDicValue AreaDV;
        foreach ((string AreaCode, string MeasCode, string MeasIdnt, string DataField) in this.AreaMeasDataMapping)
        {
          // The code is tried first, and the identifier only when the code is null or not found.
          // For example, MeasCode "X" returning -1 and MeasIdnt "Y" returning 5 give iM = 5. An
          // entry that matches by neither is skipped whole, including its area.
          if ((MeasCode != null && (iM = this.FModel.Model.GetMeasIdByCode(MeasCode)) >= 0)
            || (MeasIdnt != null && (iM = this.FModel.Model.GetMeasIdByIdnt(MeasIdnt))  >= 0))
          {
            MShDicValue measVal = this.FModel.Model.Measures.Values[iM];
            // The output column defaults to the measure's identifier when the entry gives no
            // field.
            string dataField = string.IsNullOrEmpty(DataField) ? measVal.GetMeasIdnt() : DataField;

            SQL_Select = (SQL_Select == null) ? "select " + dataField : SQL_Select + ", " + dataField;
            OutDtTable.Columns.Add(new DataColumn(dataField, typeof(string)));
            iCol++;

            MeasCodeList.Add(measVal.ValCode);
            // Keyed by identifier, so AddAreaDataToOutTable can find a row's target column and
            // type from its first element.
            MeasTypeFieldByIdnt[measVal.GetMeasIdnt()] = (MeasType: measVal.GetMeasType(), FieldName: dataField);

            AreaDV = this.FModel.Model.GetGnByCode(AreaCode);
            // Areas are compared by ValCode, so the parent and grandparent filters are built only
            // for the first entry of each area.
            if (AreaList.FindIndex(a => a.AreaDicValue.ValCode.Equals(AreaDV.ValCode)) < 0)
            {
              // Two levels up the area hierarchy: the parent's selection filters sheets and the
              // grandparent's filters workbooks.
              int iArea = this.FModel.Model.GetGnIdByCode(AreaCode);
              int iDep = this.FModel.Model.GetParentGnId(iArea);
              int iOrg = this.FModel.Model.GetParentGnId(iDep);

              string ssDepCode;
              int depCode;
              Dictionary<string, int> Sort = null;
              // A filter is built only when the parent's dictionary code parses as a non-negative
              // integer and a selection exists; otherwise Sort stays null and sheets are not
              // restricted.
              if ((ssDepCode = this.FModel.Model.GetGnDicCodeById(iDep)) != null && int.TryParse(ssDepCode, out depCode) && depCode >= 0)
              {
                MShSelection SelDep;
                if ((SelDep = this.FModel.Model.GetGnDicSelection(iDep)) != null)
                {
                  List<(int iDV, string Code)> IdsStatusDep;
                  // limit is called on the selection before its Status list of (index, code) pairs
                  // is read.
                  SelDep.limit(this.FModel, true, null);

                  // A replacement selection for this area and the parent's dictionary narrows the
                  // result to the pairs present in both Status lists.
                  if (this.ReplSels != null && this.ReplSels.TryGetValue((AreaDV.ValCode, ssDepCode), out MShSelection ReplSelection))
                  {
                    ReplSelection.limit(this.FModel, true, null);
                    IdsStatusDep = SelDep.Status.Intersect(ReplSelection.Status).ToList();
                  }
                  else
                    IdsStatusDep = SelDep.Status;

                  // Maps each allowed code to its index. A null Status leaves Sort null, which
                  // also means no restriction.
                  Sort = IdsStatusDep?.ToDictionary(s => s.Code, s => s.iDV);
                }
              }

              string ssOrgCode;
              int orgCode;
              Dictionary<string, int> SortOrg = null;
              // Same steps as the parent filter above, applied to the grandparent; the result
              // filters workbooks instead of sheets.
              if ((ssOrgCode = this.FModel.Model.GetGnDicCodeById(iOrg)) != null && int.TryParse(ssOrgCode, out orgCode) && orgCode >= 0)
              {
                MShSelection SelOrg;
                if ((SelOrg = this.FModel.Model.GetGnDicSelection(iOrg)) != null)
                {
                  List<(int iDV, string Code)> IdsStatusOrg;
                  SelOrg.limit(this.FModel, true, null);

                  if (this.ReplSels != null && this.ReplSels.TryGetValue((AreaDV.ValCode, ssOrgCode), out MShSelection ReplSelection))
                  {
                    ReplSelection.limit(this.FModel, true, null);
                    IdsStatusOrg = SelOrg.Status.Intersect(ReplSelection.Status).ToList();
                  }
                  else
                    IdsStatusOrg = SelOrg.Status;

                  SortOrg = IdsStatusOrg?.ToDictionary(w => w.Code, w => w.iDV);
                }
              }

              // The tuple order (area, sheet filter, workbook filter) is what the worksheet
              // DataRead reads back.
              AreaList.Add((AreaDV, Sort, SortOrg));
            }
          }
        }
      }
      else
      {
        // Long layout: a value column and a measure-identifier column come after any export
        // columns, in that order.
        if (TskAction != null && !string.IsNullOrEmpty(TskAction.DataField)) DataField = TskAction.DataField;
        SQL_Select = (SQL_Select == null) ? "select " + DataField : SQL_Select + ", " + DataField;
        OutDtTable.Columns.Add(new DataColumn(DataField, typeof(string)));
        iCol++;

        // The DimsMapping entry for the measures dictionary can rename the measure-identifier
        // column. SQL_Select is already non-null here, so it can be appended to directly.
        if (this.DimsMapping != null && this.DimsMapping.TryGetValue(MeasuresDicCode, out var measInitial) && !string.IsNullOrEmpty(measInitial.GetDimCodeFieldName)) MeasField = measInitial.GetDimCodeFieldName;
        SQL_Select += ", " + MeasField;
        OutDtTable.Columns.Add(new DataColumn(MeasField, typeof(string)));
        iCol++;

        MShDicValue AreaDV;
        MShSelection MeasSel;
        foreach ((string AreaCode, string MeasCode, string MeasIdnt, string DataField) in this.AreaMeasDataMapping)
        {
          AreaDV = this.FModel.Model.GetGnByCode(AreaCode);

          // Selects every measure whose area code equals this entry's area, as a LIST rule on the
          // measures dictionary.
          MeasSel = new MShSelection(MeasuresDicCode, new SelectionRule
          {
            OperationType="LIST",
            Values = (from m in this.FModel.Model.Measures.Values where m.GetMeasAreaCode().Equals(AreaCode) select m.ValCode).ToList()
          });
          MeasSel.limit(this.FModel, true, null);
          // A replacement on the measures dictionary for this area keeps only the measures present
          // in both selections.
          if (this.ReplSels != null && this.ReplSels.TryGetValue((AreaCode, MeasuresDicCode), out MShSelection MeasReplSelection))
          {
            MeasReplSelection.limit(this.FModel, true, null);
            MeasSel.Status = MeasSel.Status.Intersect(MeasReplSelection.Status).ToList();
          }
          // Each iDV is an index into Measures.Values. FieldName stays null because in this layout
          // every value shares DataField.
          foreach ((int iDV, string Code) in MeasSel.Status)
          {
            MShDicValue meas = this.FModel.Model.Measures.Values[iDV];
            MeasCodeList.Add(meas.ValCode);
            MeasTypeFieldByIdnt[meas.GetMeasIdnt()] = (MeasType: meas.GetMeasType(), FieldName: null);
          }

          AreaDV = this.FModel.Model.GetGnByCode(AreaCode);
          // From here the area filters are built exactly as in the mapping branch above.
          if (AreaList.FindIndex(a => a.AreaDicValue.ValCode.Equals(AreaDV.ValCode)) < 0)
          {
            int iArea = this.FModel.Model.GetGnIdByCode(AreaCode);
            int iDep = this.FModel.Model.GetParentGnId(iArea);
            int iOrg = this.FModel.Model.GetParentGnId(iDep);

            string ssDepCode;
            int depCode;
            Dictionary<string, int> Sort = null;
            if ((ssDepCode = this.FModel.Model.GetGnDicCodeById(iDep)) != null && int.TryParse(ssDepCode, out depCode) && depCode >= 0)
            {
              MShSelection SelDep;
              if ((SelDep = this.FModel.Model.GetGnDicSelection(iDep)) != null)
              {
                List<(int iDV, string Code)> IdsStatusDep;
                SelDep.limit(this.FModel, true, null);

                if (this.ReplSels != null && this.ReplSels.TryGetValue((AreaDV.ValCode, ssDepCode), out MShSelection ReplSelection))
                {
                  ReplSelection.limit(this.FModel, true, null);
                  IdsStatusDep = SelDep.Status.Intersect(ReplSelection.Status).ToList();
                }
                else
                  IdsStatusDep = SelDep.Status;

                Sort = IdsStatusDep?.ToDictionary(s => s.Code, s => s.iDV);
              } 
            }

            string ssOrgCode;
            int orgCode;
            Dictionary<string, int> SortOrg = null;
            if ((ssOrgCode = this.FModel.Model.GetGnDicCodeById(iOrg)) != null && int.TryParse(ssOrgCode, out orgCode) && orgCode >= 0)
            {
              MShSelection SelOrg;
              if ((SelOrg = this.FModel.Model.GetGnDicSelection(iOrg)) != null)
              {
                List<(int iDV, string Code)> IdsStatusOrg;
                SelOrg.limit(this.FModel, true, null);

                if (this.ReplSels != null && this.ReplSels.TryGetValue((AreaDV.ValCode, ssOrgCode), out MShSelection ReplSelection))
                {
                  ReplSelection.limit(this.FModel, true, null);
                  IdsStatusOrg = SelOrg.Status.Intersect(ReplSelection.Status).ToList();
                }
                else
                  IdsStatusOrg = SelOrg.Status;

                SortOrg = IdsStatusOrg?.ToDictionary(w => w.Code, w => w.iDV);
              }
            }

            AreaList.Add((AreaDV, Sort, SortOrg));
          }
        }
      }

      // Dimension columns are the union of the dimensions of all areas, in order of first
      // appearance; each dictionary is added to DimList once.
      string DimFieldName;
      foreach ((MShDicValue AreaDicValue, Dictionary<string, int> DicCodeSorts, Dictionary<string, int> WrkBookCodeSorts) Area in AreaList)
      {
        List<string> DimCodeList = this.FModel.Model.GetDimListAreaGn(Area.AreaDicValue);
        foreach (string DicCode in DimCodeList)
        {
          // In mapping mode the measures dictionary is left out because measures are already
          // columns. In long mode it stays in DimList like any other dimension.
          if (this.IsMeasMapping && DicCode.Equals(MeasuresDicCode))
            continue;
          if (DimList.FindIndex(d => DicCode.Equals(d.DicCode)) >= 0)
            continue;

          var Dic = this.FModel.Model.Dictionaries[DicCode];

          // Without DimsMapping the column is named after the dictionary's FormulaIdent. With
          // DimsMapping, only listed dictionaries get a column, named by their mapping.
          if (this.DimsMapping == null)
            DimFieldName = Dic.FormulaIdent;
          else if (this.DimsMapping.TryGetValue(DicCode, out var dimInitial))
            DimFieldName = dimInitial.GetDimCodeFieldName;
          else
            DimFieldName = null;
          if (DimFieldName != null)
          {
            SQL_Select = (SQL_Select == null) ? "select " + DimFieldName : SQL_Select + ", " + DimFieldName;
            OutDtTable.Columns.Add(new DataColumn(DimFieldName, typeof(string)));
            iCol++;
          }

          // Added even when FieldName is null, so list positions keep matching the dimension
          // positions in the data rows.
          DimList.Add((DicCode, DimFieldName));
        }
      }
    }

    // AreasRefs             СсылкиОбластей
    public int DataRead(MSHProgressBar PrgsBar, List<(MShArea RArea, MShSheet RSheet, MShWrkBook RWrkBook, Microsoft.Office.Interop.Excel.Worksheet WrkSheet, Microsoft.Office.Interop.Excel.Workbook WrkBook)> AreasRefs, out string ErrMessage)
    {
      // Stays 0 unless the progress bar reports cancellation, which gives 7044. Areas whose
      // workbook or sheet cannot be initialised are skipped without an error.
      int err = 0;
      ErrMessage = null;

      int iA;
      int iS;
      int iW;
      (string Code, string Name) ShtDic;
      (string Code, string Name) WrkBkDic;
      string MeasuresDicCode = Properties.Settings.Default.MeasuresCode;

      List<(MShArea RArea, (string Code, string Name) ShtDic, (string Code, string Name) WrkBkDic, Microsoft.Office.Interop.Excel.Worksheet WrkSheet, Microsoft.Office.Interop.Excel.Workbook WrkBook)> AreasRefsSorting
        = new List<(MShArea RArea, (string Code, string Name) ShtDic, (string Code, string Name) WrkBkDic, Microsoft.Office.Interop.Excel.Worksheet WrkSheet, Microsoft.Office.Interop.Excel.Workbook WrkBook)>();

      foreach ((MShArea RArea, MShSheet RSheet, MShWrkBook RWrkBook, Microsoft.Office.Interop.Excel.Worksheet WrkSheet, Microsoft.Office.Interop.Excel.Workbook WrkBook) AreaRef in AreasRefs)
      {
        // With a workbook model, a reference counts only if its workbook code and workbook
        // dictionary value both match; string.Equals also treats two nulls as equal.
        if (this.WrkBk == null || (this.WrkBk.WrkBookCode.Equals(AreaRef.RWrkBook.WrkBookCode) && string.Equals(this.WrkBk.WrkBookDicDVCode, AreaRef.RWrkBook.WrkBookDicDVCode)))
        {
          // The area must be in AreaList, and the sheet's and workbook's dictionary values must be
          // among the allowed codes where a filter exists. Only membership is tested; the
          // looked-up indices are not used.
          if ((iA = this.AreaList.FindIndex(ar => ar.AreaDicValue.ValCode.Equals(AreaRef.RArea.ObjCode))) >= 0)
            if ((this.AreaList[iA].DicCodeSorts == null || this.AreaList[iA].DicCodeSorts.TryGetValue(AreaRef.RSheet.ShtDicDVCode, out iS))
              && (this.AreaList[iA].WrkBookCodeSorts == null || this.AreaList[iA].WrkBookCodeSorts.TryGetValue(AreaRef.RWrkBook.WrkBookDicDVCode, out iW)))
            {
              ShtDic = AreaRef.RSheet.GetShtDic(AreaRef.RWrkBook);
              WrkBkDic = AreaRef.RWrkBook.GetWrkBkDic();
              AreasRefsSorting.Add((AreaRef.RArea, ShtDic, WrkBkDic, AreaRef.WrkSheet, AreaRef.WrkBook));

              this.AreasFillShtValWrkBkVal.Add((AreaRef.RArea.ObjCode, ShtDic.Name, WrkBkDic.Name));
            }
        }
      }

      // Ordered by Excel workbook name and then sheet name, so references to the same workbook and
      // sheet come one after another.
      AreasRefsSorting = AreasRefsSorting.OrderBy(odb => odb.WrkBook.Name).ThenBy(thb => thb.WrkSheet.Name).ToList();

      // These locals hide the WrkBk field; they hold the workbook and sheet checked before
      // initialisation is requested.
      Microsoft.Office.Interop.Excel.Workbook WrkBk = null;
      Microsoft.Office.Interop.Excel.Worksheet WrkSheetPreviousSt = null;

      // A pending recalculation is run before any cells are read, so the values read are current.
      if (Globals.ThisAddIn.Application.CalculationState == Microsoft.Office.Interop.Excel.XlCalculationState.xlPending)
        Globals.ThisAddIn.Application.Calculate();

      List<object[]> MeasArrData = null;
      Dictionary<(string AreaCode, string DicCode), MShSelection> ReplDcCodeSel;
      foreach ((MShArea RArea, (string Code, string Name) ShtDic, (string Code, string Name) WrkBkDic, Microsoft.Office.Interop.Excel.Worksheet WrkSheet, Microsoft.Office.Interop.Excel.Workbook WrkBook) RArea in AreasRefsSorting)
      {
        // Checked before each area. Breaking keeps the rows already added to OutDtTable.
        if (PrgsBar != null && PrgsBar.IsCanceling())
        {
          ErrMessage = "Задание прервано";
          err = 7044;

          break;
        }

        if ((WrkBk != null && WrkBk == RArea.WrkBook) || Globals.ThisAddIn.ActiveWrkBook.InitWorkBook(RArea.WrkBook))
        { 
          if ((WrkSheetPreviousSt != null && WrkSheetPreviousSt == RArea.WrkSheet) || Globals.ThisAddIn.ActiveSheet.MSHInitSheet(RArea.WrkSheet, -1, false))
          {
            // ShtAutofilter is called with false whenever the sheet differs from the previous one.
            if (!(WrkSheetPreviousSt == RArea.WrkSheet))
              Globals.ThisAddIn.ActiveSheet.ShtAutofilter(RArea.WrkSheet, false);

            // A new dictionary is built for every area, so the measures entry written next never
            // goes into ReplSels itself.
            ReplDcCodeSel = this.ReplSels == null
              ? new Dictionary<(string AreaCode, string DicCode), MShSelection>()
              : this.ReplSels.ToDictionary(s => s.Key, s => s.Value.Clone());

            // Limits the measures read to MeasCodeList and replaces any measures-dictionary entry
            // ReplSels had for this area.
            ReplDcCodeSel[(RArea.RArea.ObjCode, MeasuresDicCode)] = new MShSelection(MeasuresDicCode, new SelectionRule { Action="TO", OperationType = "LIST", Values = MeasCodeList});
            // Only this area's replacements are passed, keyed by dictionary code, and the DimList
            // codes set the dimension order. Each returned row is read as [0] measure identifier,
            // [1] value, [2 + i] the value of DimList[i].
            MeasArrData = RArea.RArea.GetMeasureData(RArea.WrkSheet, this.IsNullValue, ReplDcCodeSel.Where(w => string.Equals(w.Key.AreaCode, RArea.RArea.ObjCode)).ToDictionary(d => d.Key.DicCode, d => d.Value), this.DimList.Select(d => d.DicCode).ToList(), RArea.ShtDic, RArea.WrkBkDic, false).ToList();

            AddAreaDataToOutTable(MeasArrData, RArea.RArea.ObjCode);
          }
        }
      }

      return err;
    }

    /// <summary>
    /// Appends one area's worksheet rows to OutDtTable. In the long layout each row becomes one
    /// table row; in mapping mode rows with equal coordinates are merged into one table row with
    /// one column per measure. An empty list adds nothing and leaves the area column default
    /// unchanged.
    /// </summary>
    void AddAreaDataToOutTable(List<object[]> MeasArrData, string AreaCode)
    {
      // A per-call cache of measure types by identifier, so each identifier's type is looked up
      // once.
      Dictionary<string, string> MeasTypeByIdnt = new Dictionary<string, string>();
      if (MeasArrData.Count > 0)
      {
        string ConvErrStr;
        // The area default is set before any NewRow call, so every row of this area carries its
        // area code.
        if (this.TskAction != null && this.TskAction.AreaFieldName != null && OutDtTable.Columns.Contains(this.TskAction.AreaFieldName))
          OutDtTable.Columns[this.TskAction.AreaFieldName].DefaultValue=AreaCode;
        if(this.IsMeasMapping)
        {
          // MSHCompare is configured through static fields and the rows are sorted with it, so
          // rows that CompareRow treats as equal sit together. For example, (M1, 5, A, B) and (M2,
          // 7, A, B) become one table row with the M1 column 5, the M2 column 7 and dimensions A,
          // B.
          MSHCompare.NField = this.DimList.Count + 2;
          MSHCompare.iStart = 2;
          MeasArrData.Sort(MSHCompare.CompareRow);

          bool initializedRow = false;
          DataRow dataRow = null;
          object[] iRowPrevious = null;
          for (int mI = 0; mI < MeasArrData.Count; mI++)
          {
            object[] iRow_ = MeasArrData[mI];
            string idnt = (string)iRow_[0];
            // Rows of measures without a mapped field are skipped and do not become iRowPrevious,
            // so they never affect merging.
            if (this.MeasTypeFieldByIdnt.TryGetValue(idnt, out var measureField) && !string.IsNullOrEmpty(measureField.FieldName))
            {           
              // A row that differs from the previous kept row starts a new table row. The finished
              // one is added first, and the dimension values are copied only from the first row of
              // each group.
              if (iRowPrevious == null || MSHCompare.CompareRow(iRow_, iRowPrevious) != 0)
              {
                if (initializedRow) this.OutDtTable.Rows.Add(dataRow);
                dataRow = this.OutDtTable.NewRow();
                initializedRow = true;
                initializedRow = true;
                for (int dI = 0; dI < this.DimList.Count; dI++)
                  if (this.DimList[dI].FieldName != null) dataRow[this.DimList[dI].FieldName] = iRow_[2 + dI];
                // The raw value is converted to the measure's type; the conversion error text is
                // not used.
                dataRow[measureField.FieldName] = DefaultFunctions.ConvertToType(iRow_[1], measureField.MeasType, new object[] { 1, 0 }, false, out ConvErrStr);
              }
              else if (initializedRow)
              {
                dataRow[measureField.FieldName] = DefaultFunctions.ConvertToType(iRow_[1], measureField.MeasType, new object[] { 1, 0 }, false, out ConvErrStr);
              }
              iRowPrevious = iRow_;
            }
          }
          // The last group is never followed by a differing row, so it is added after the loop.
          if (initializedRow) this.OutDtTable.Rows.Add(dataRow);
        }
        else
        {
          DataRow dataRow;
          string measIdnt;
          string measType;
          foreach (object[] measurementRow in MeasArrData)
          {
            measIdnt = (string)measurementRow[0];
            // The type comes from the model by identifier, since MeasTypeByIdnt starts empty in
            // each call.
            if (!MeasTypeByIdnt.TryGetValue(measIdnt, out measType)) MeasTypeByIdnt[measIdnt] = measType = this.FModel.Model.GetMeasTypeByIdnt(measIdnt);
            dataRow = this.OutDtTable.NewRow();
            dataRow[this.DataField] = DefaultFunctions.ConvertToType(measurementRow[1], measType, null, false, out ConvErrStr);
            dataRow[this.MeasField] = measurementRow[0];
            for(int dimIndex=0; dimIndex < this.DimList.Count; dimIndex++)
              if (this.DimList[dimIndex].FieldName != null) dataRow[this.DimList[dimIndex].FieldName] = measurementRow[dimIndex+2];
            this.OutDtTable.Rows.Add(dataRow);
          }
        }
      }
    }

    /// <summary>
    /// Reads the DataGetInit measures from the storage for the given scenarios and adds the rows to
    /// OutDtTable. It checks, in order, the model, the scenario list, the measure list, the storage
    /// connection, and that every scenario exists and belongs to the model's version; the first
    /// failure returns its code and message.
    /// </summary>
    public int DataRead(MSHProgressBar PrgsBar, List<int> ScenCodes, out string ErrMessage)
    {
      ErrMessage = null;

      if (this.FModel == null || this.FModel.Model == null)
      {
        ErrMessage = "Не загружена модель.";
        return 9048;
      }
      // The scenario list must be non-empty and every code must be positive.
      if (ScenCodes == null || ScenCodes.Count == 0 || ScenCodes.Any(code => code <= 0))
      {
        ErrMessage = "Укажите непустой список кодов сценариев хранилища.";
        return 9048;
      }
      if (this.MeasCodeList == null || this.MeasCodeList.Count == 0)
      {
        ErrMessage = "Не выбраны переменные для чтения.";
        return 1062;
      }

      MSHStorage Store;
      int err = Globals.ThisAddIn.TryGetStorage(this.FModel, out Store, out ErrMessage);
      if (err != 0)
        return err;
      if (Store == null || string.IsNullOrWhiteSpace(Store.DBCode))
      {
        ErrMessage = "Не настроено подключение к хранилищу.";
        return 9048;
      }

      // Repeated scenario codes are removed before the checks and before the reports are built.
      List<int> requestedScenarios = ScenCodes.Distinct().ToList();
      DataTable scenarios;
      err = GetStorageScenarios(this.FModel, out scenarios, out ErrMessage);
      if (err != 0)
        return err;
      if (scenarios == null || !scenarios.Columns.Contains("ScenCode"))
      {
        ErrMessage = "Хранилище не вернуло список сценариев.";
        return 9048;
      }

      // Every parsable code in the storage is recorded, but only requested scenarios are checked
      // against the model's version, and only when a version and a VrCode column exist. Codes that
      // do not parse are ignored.
      HashSet<int> availableScenarios = new HashSet<int>();
      foreach (DataRow scenarioRow in scenarios.Rows)
      {
        int scenCode;
        if (!int.TryParse(Convert.ToString(scenarioRow["ScenCode"]), out scenCode))
          continue;

        availableScenarios.Add(scenCode);
        if (!requestedScenarios.Contains(scenCode))
          continue;

        if (this.FModel.Model.Vers != null && scenarios.Columns.Contains("VrCode"))
        {
          string versCode = Convert.ToString(scenarioRow["VrCode"]);
          if (!string.Equals(versCode, this.FModel.Model.Vers.ValCode, StringComparison.Ordinal))
          {
            ErrMessage = "Сценарий " + scenCode + " принадлежит другой версии описания модели.";
            return 9048;
          }
        }
      }

      // Lists every requested code the storage lacks. For example, requesting 1, 2, 3 when the
      // storage has 1 and 3 reports 2.
      if (requestedScenarios.Any(code => !availableScenarios.Contains(code)))
      {
        ErrMessage = "Не найдены сценарии: " + string.Join(", ", requestedScenarios.Where(code => !availableScenarios.Contains(code)));
        return 9048;
      }

      // Added only when missing, as object columns, so raw storage values fit without conversion.
      string[] scenarioFields = { "ScenarioCode", "ScenarioName", "VersionCode", "VersionName" };
      foreach (string fieldName in scenarioFields)
      {
        if (!this.OutDtTable.Columns.Contains(fieldName))
          this.OutDtTable.Columns.Add(fieldName, typeof(object));
      }

      string MeasuresDicCode = Properties.Settings.Default.MeasuresCode;

      // Перебираем не все переменные областей модели, а только запрошенные в отчёте.
      Dictionary<string, List<MShDicValue>> requestedMeasuresByArea = new Dictionary<string, List<MShDicValue>>(StringComparer.Ordinal);
      // Groups the distinct measure codes by area. It stops at the first unknown measure (1062) or
      // measure without an area (1054).
      foreach (string measureCode in MeasCodeList.Distinct(StringComparer.Ordinal))
      {
        MShDicValue measure = this.FModel.Model.GetMeasByCode(measureCode);
        if (measure == null)
        {
          ErrMessage = "Не найдена переменная " + measureCode + ".";
          return 1062;
        }

        string areaCode = measure.GetMeasAreaCode();
        if (string.IsNullOrWhiteSpace(areaCode))
        {
          ErrMessage = "Не определена область переменной " + measureCode + ".";
          return 1054;
        }

        List<MShDicValue> measures;
        if (!requestedMeasuresByArea.TryGetValue(areaCode, out measures))
          requestedMeasuresByArea[areaCode] = measures = new List<MShDicValue>();
        measures.Add(measure);
      }

      // Shared by all areas and measures, so in mapping mode values of different measures with the
      // same key go into one row.
      Dictionary<string, DataRow> outputRowsByKey = new Dictionary<string, DataRow>(StringComparer.Ordinal);
      foreach (KeyValuePair<string, List<MShDicValue>> area in requestedMeasuresByArea)
      {
        // Cancelling returns at once; rows already added stay in OutDtTable and AcceptChanges is
        // not called.
        if (PrgsBar != null && PrgsBar.IsCanceling())
        {
          ErrMessage = "Задание прервано";
          return 7044;
        }

        if (PrgsBar != null) PrgsBar.SetAction(0, "Чтение хранилища: область " + area.Key);

        foreach (MShDicValue measure in area.Value)
        {
          // Один отчёт содержит только одну переменную: её измерения уже задают нужную сетку.
          // Несколько переменных одной области всё равно читаются отдельными отчётами,
          // чтобы вернуть каждую из них со своим кодом.
          List<(string DicCode, string DimVal)> measureDims = this.FModel.Model.GetMeasQDRDimList(measure.ValCode, out string dimErrMessage, true) as List<(string DicCode, string DimVal)> ?? new List<(string DicCode, string DimVal)>();
          // The report covers only this measure and all requested scenarios. Its replacement
          // selections are this area's non-null ReplSels entries except the measures dictionary,
          // cloned and keyed by dictionary code.
          MSHReport report = new MSHReport
          {
            ScenVerType = 1,
            VersScenarios = new List<int>(requestedScenarios),
            RepMeasures = new List<MShDicValue> { measure },
            MainMeasQDRCode = measure.ValCode,
            MeasDicsFields = new Dictionary<string, List<MShDicField>>(StringComparer.Ordinal),
            ReplSelection = this.ReplSels == null ? new Dictionary<string, MShSelection>(StringComparer.Ordinal) : this.ReplSels.Where(r => r.Key.AreaCode == area.Key && r.Key.DicCode != MeasuresDicCode && r.Value != null).ToDictionary(r => r.Key.DicCode, r => r.Value.Clone(), StringComparer.Ordinal)
          };

          // Код переменной всегда нужен для связи строк отчёта с показателями.
          report.MeasDicsFields[MeasuresDicCode] = new List<MShDicField> { new MShDicField { FieldType = "CODE", AttrInd = -1 } };
          // Справочник читается с SQL-идентификатором MShDictionary.FormulaIdent.
          foreach ((string dicCode, string forcedDimVal) in measureDims)
          {
            // Fixed dimensions get no report field. Every other known dictionary is returned under
            // the column name "AI_DIM_" plus its FormulaIdent, which the row loop below looks up.
            if (dicCode == MeasuresDicCode || !string.IsNullOrEmpty(forcedDimVal)) continue;
            if (!this.FModel.Model.Dictionaries.TryGetValue(dicCode, out MShDictionary dictionary)) continue;
            report.MeasDicsFields[dicCode] = new List<MShDicField> { new MShDicField { FieldType = "CODE", AttrInd = -1, ReplacementHdFieldName = "AI_DIM_" + dictionary.FormulaIdent } };
          }

          foreach (MShSelection selection in report.ReplSelection.Values) selection.limit(this.FModel, true, null);

          // Starts empty and is read after GetSQL; each entry pairs a source column index with the
          // values allowed in it.
          List<(int FieldIndex, Dictionary<string, bool> AllowedValues)> dataFilters = new List<(int FieldIndex, Dictionary<string, bool> AllowedValues)>();
          string sql = report.GetSQL(Store, this.FModel, dataFilters);
          if (string.IsNullOrWhiteSpace(sql))
          {
            ErrMessage = "Не сформирован SQL для переменной " + measure.ValCode + ".";
            return 1054;
          }

          err = Store.LoadStorageDataOpn(sql, out DataTable sourceTable, out ErrMessage, -1);
          if (err != 0)
            return err;
          // The report must return a column named after the measure code, which holds the values.
          if (sourceTable == null || !sourceTable.Columns.Contains(measure.ValCode))
          {
            ErrMessage = "Отчёт не вернул переменную " + measure.ValCode + ".";
            return 1054;
          }

          string measureIdnt = measure.GetMeasIdnt();
          string measureType = measure.GetMeasType();
          (string MeasType, string FieldName) measureTarget = (null, null);
          // In mapping mode a measure without a target field is skipped. This check comes after
          // its query has run.
          if (this.IsMeasMapping && (!this.MeasTypeFieldByIdnt.TryGetValue(measureIdnt, out measureTarget) || string.IsNullOrWhiteSpace(measureTarget.FieldName)))
            continue;

          foreach (DataRow sourceRow in sourceTable.Rows)
          {
            // A row is kept only if every filter's column index is in range and the row's value
            // there, as a string, is allowed. With no filters, All is true and every row is kept.
            bool matchesArea = dataFilters.All(filter =>
              filter.FieldIndex >= 0 && filter.FieldIndex < sourceTable.Columns.Count &&
              filter.AllowedValues.ContainsKey(Convert.ToString(sourceRow[filter.FieldIndex])));
            if (!matchesArea)
              continue;

            object measureValue = sourceRow[measure.ValCode];
            if (!this.IsNullValue && (measureValue == null || measureValue == DBNull.Value))
              continue;

            // Maps each dictionary code to the row's value: fixed dimensions take their fixed
            // value and the others their AI_DIM_ column. A missing column ends the whole read with
            // 1054.
            Dictionary<string, object> coordinates = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var dim in measureDims)
            {
              if (dim.DicCode == MeasuresDicCode) continue;
              if (!string.IsNullOrEmpty(dim.DimVal))
              {
                coordinates[dim.DicCode] = dim.DimVal; // Локально зафиксированное измерение отчётом не возвращается.
                continue;
              }
              if (!this.FModel.Model.Dictionaries.TryGetValue(dim.DicCode, out MShDictionary measureDictionary)) continue;
              string dimFieldName = "AI_DIM_" + measureDictionary.FormulaIdent;
              if (!sourceTable.Columns.Contains(dimFieldName))
              {
                ErrMessage = "Отчёт не вернул код справочника " + measureDictionary.FormulaIdent + " для переменной " + measure.ValCode + ".";
                return 1054;
              }
              coordinates[dim.DicCode] = sourceRow[dimFieldName];
            }
            coordinates[MeasuresDicCode] = measure.ValCode;

            // Null stays DBNull; other values are converted to the measure's type, and a null
            // conversion result is also stored as DBNull.
            object outputValue = measureValue == null || measureValue == DBNull.Value
              ? (object)DBNull.Value
              : DefaultFunctions.ConvertToType(measureValue, measureType, null, false, out string convError);
            if (outputValue == null) outputValue = DBNull.Value;

            DataRow outputRow;
            // Long layout: every source row becomes a new table row, which is added after all its
            // fields are set.
            if (!this.IsMeasMapping)
            {
              outputRow = this.OutDtTable.NewRow();
              outputRow[this.DataField] = outputValue;
              outputRow[this.MeasField] = measureIdnt;
            }
            else
            {
              // Ключ объединяет переменные выбранных показателей и текущую координату одной строки.
              List<string> rowKeyParts = new List<string> {
                area.Key,
                Convert.ToString(sourceRow[Store.FieldScenId]),
                Convert.ToString(sourceRow[Store.FieldVersCode])
              };
              // Coordinates are taken in DimList order, with "" for a dimension this measure
              // lacks, and joined with the U+001F character. For example, area A, scenario 3,
              // version 1 and dimensions X and none give the key "A", "3", "1", "X", "" joined by
              // U+001F. Since the area is part of the key, measures of different areas never share
              // a row.
              rowKeyParts.AddRange(this.DimList.Select(dim => coordinates.ContainsKey(dim.DicCode) ? Convert.ToString(coordinates[dim.DicCode]) : ""));
              string rowKey = string.Join("\u001F", rowKeyParts);

              // A new key creates a row and adds it to the table at once; later measures with the
              // same key only fill their own columns of it.
              if (!outputRowsByKey.TryGetValue(rowKey, out outputRow))
              {
                outputRow = this.OutDtTable.NewRow();
                outputRowsByKey.Add(rowKey, outputRow);
                this.OutDtTable.Rows.Add(outputRow);
              }
              outputRow[measureTarget.FieldName] = outputValue;
            }

            // Пользовательские DimsMapping-поля заполняются в wide-режиме и в режиме переменной.
            foreach ((string DicCode, string FieldName) dim in this.DimList)
            {
              // Fills only dimension columns that exist and coordinates this measure has. A null
              // coordinate is stored as DBNull.
              if (dim.FieldName != null && this.OutDtTable.Columns.Contains(dim.FieldName) && coordinates.TryGetValue(dim.DicCode, out object coordinateValue))
                outputRow[dim.FieldName] = coordinateValue ?? DBNull.Value;
            }

            // Copies the scenario and version columns named by the storage settings, when the
            // report returns them, into the fixed output columns.
            var scenarioMappings = new[] { (Store.FieldScenId, "ScenarioCode"), (Store.FieldScenName, "ScenarioName"), (Store.FieldVersCode, "VersionCode"), (Store.FieldVersName, "VersionName") };
            foreach (var scenarioMapping in scenarioMappings)
              if (sourceTable.Columns.Contains(scenarioMapping.Item1)) outputRow[scenarioMapping.Item2] = sourceRow[scenarioMapping.Item1];
            if (!this.IsMeasMapping) this.OutDtTable.Rows.Add(outputRow);
          }
        }
      }

      // Marks every row as Unchanged; this runs only when the whole read succeeds.
      this.OutDtTable.AcceptChanges();
      return 0;
    }

    /// <summary>
    /// Returns every non-null measure not marked Deleted, or an empty list when no model is loaded.
    /// </summary>
    public static List<MShDicValue> GetStorageMeasuresList(MShFullModel fullModel)
    {
      if (fullModel == null || fullModel.Model == null)
        return new List<MShDicValue>();

      return fullModel.Model.Measures.Values.Where(m => m != null && m.State != MShDicValue.DicValueState.Deleted).ToList();
    }

    public static List<(string ValCode, string ValName, string MeasIdnt, string AreaCode, string AreaName)>
      GetStorageMeasuresWthAreaNameList(MShFullModel fullModel)
    {
      if (fullModel == null || fullModel.Model == null)
        return new List<(string ValCode, string ValName, string MeasIdnt, string AreaCode, string AreaName)>();

      return GetStorageMeasuresList(fullModel).Select(m =>
      {
        string areaCode = m.GetMeasAreaCode();
        MShDicValue area = fullModel.Model.GetGnByCode(areaCode);
        // The area name falls back to the area code when no area with that code is found.
        return (m.ValCode, m.ValName, m.GetMeasIdnt(), areaCode, area == null ? areaCode : area.ValName);
      }).ToList();
    }

    /// <summary>
    /// Runs a scenario query on the model's storage. The columns are aliased ScenCode, ScenName and
    /// VrCode, the names the scenario DataRead looks for. Returns the load's error code, or 9048
    /// when the model or connection is missing.
    /// </summary>
    public static int GetStorageScenarios(MShFullModel fullModel, out DataTable scenarios, out string errorMessage)
    {
      scenarios=null;
      errorMessage=null;
      if (fullModel == null || fullModel.Model == null)
      {
        errorMessage = "Не загружена модель.";
        return 9048;
      }

      MSHStorage storage;
      int err = Globals.ThisAddIn.TryGetStorage(fullModel, out storage, out errorMessage);
      if (err != 0)
        return err;

      if (storage == null || string.IsNullOrWhiteSpace(storage.DBCode))
      {
        errorMessage = "Не настроено подключение к хранилищу.";
        return 9048;
      }

      string scenarioSql = "select " + storage.FieldScenId + " as ScenCode, "
        + storage.FieldScenName + " as ScenName, " + storage.FieldVersCode + " as VrCode from "
        + storage.TableScenName;
      // With a deleted-flag field set, rows whose flag is null or not 1 are kept.
      if (!string.IsNullOrWhiteSpace(storage.FieldScenDeleted))
        scenarioSql += " where (" + storage.FieldScenDeleted + " is null or " + storage.FieldScenDeleted + " <> 1)";

      return storage.LoadStorageDataOpn(scenarioSql, out scenarios, out errorMessage, -1);
    }

    /// <summary>
    /// For the given measures, builds per-area measure codes and dictionary value codes,
    /// per-dictionary value sets, and a column name list. The list starts with "Value" and the
    /// measures FormulaIdent, then each dictionary's DicIdnt in order of first use.
    /// </summary>
    public static (List<AreaGeneralParametersForAI> AreasGeneralParameters, List<DicValuesForAI> DicsValues, List<string> AiFieldNameList) GetStorageAreasGeneralParameters(MShFullModel fullModel, List<string> measCodes)
    {
      Dictionary<string, AreaGeneralParametersForAI> areaGeneralParameters = new Dictionary<string, AreaGeneralParametersForAI>(StringComparer.Ordinal);
      Dictionary<string, DicValuesForAI> dicsValuesParameters = new Dictionary<string, DicValuesForAI>(StringComparer.Ordinal);
      List<string> columnsNames = new List<string>() { "Value", fullModel.Model.Measures.FormulaIdent };
      string measuresDicCode = Properties.Settings.Default.MeasuresCode;

      // A null list counts as empty; repeated codes are handled once and unknown codes are
      // skipped.
      foreach (string measCode in (measCodes ?? new List<string>()).Distinct(StringComparer.Ordinal))
      {
        MShDicValue measure = fullModel.Model.GetMeasByCode(measCode);
        if (measure == null) continue;

        string areaCode = measure.GetMeasAreaCode();
        // Areas are created on first use and named after the model area when it exists, or after
        // the code otherwise.
        if (!areaGeneralParameters.TryGetValue(areaCode, out var areaParameters))
        {
          MShDicValue area = fullModel.Model.GetGnByCode(areaCode);
          areaParameters = new AreaGeneralParametersForAI(new MShArea { ObjCode=areaCode, ObjName=(area == null ? areaCode : area.ValName) });
          areaGeneralParameters.Add(areaCode, areaParameters);
        }
        areaParameters.MeasCodes.Add(measCode);

        // A measure whose dimension list is not of this type is still registered with its area but
        // adds no dictionary values.
        if (!(fullModel.Model.GetMeasQDRDimList(measCode, out string _, true) is List<(string DicCode, string DimVal)> dims)) continue;
        foreach ((string dicCode, string fixedDimensionValue) in dims)
        {
          if (dicCode == measuresDicCode || !fullModel.Model.Dictionaries.TryGetValue(dicCode, out MShDictionary dictionary)) continue;

          // A fixed dimension keeps only its fixed value; a free one keeps every value not marked
          // Deleted.
          var valuesQuery = dictionary.Values.Where(v => v != null && v.State != MShDicValue.DicValueState.Deleted && (string.IsNullOrEmpty(fixedDimensionValue) || v.ValCode == fixedDimensionValue));
          List<MShDicValue> values = valuesQuery.ToList();
          List<string> valueCodes = values.Select(v => v.ValCode).ToList();
          int codesIndex = areaParameters.DicsValueCodes.FindIndex(d => d.DicCode == dicCode);
          if (codesIndex < 0) areaParameters.DicsValueCodes.Add((dicCode, valueCodes));
          else areaParameters.DicsValueCodes[codesIndex] = (dicCode, areaParameters.DicsValueCodes[codesIndex].DicValueCodes.Union(valueCodes, StringComparer.Ordinal).ToList());

          // One DicValuesForAI per dictionary, shared across areas; DicValuesSet is called with
          // each measure's value list.
          if (!dicsValuesParameters.TryGetValue(dicCode, out DicValuesForAI dicValuesForAI))
          {
            dicValuesForAI = new DicValuesForAI(dictionary);
            dicsValuesParameters.Add(dicCode, dicValuesForAI);
            columnsNames.Add(dicValuesForAI.DicIdnt);
          }
          dicValuesForAI.DicValuesSet(values);
        }
      }

      return (areaGeneralParameters.Values.ToList(), dicsValuesParameters.Values.ToList(), columnsNames);
    }
  }
}
