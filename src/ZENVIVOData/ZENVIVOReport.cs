/*
 * Describes one report and loads its data into an Excel workbook. Measures are grouped into query
 * blocks, and each block gets its own select, from and where text. GetSQL stitches the blocks into
 * one statement around a main block, adding version and scenario names, extra dictionary columns
 * and filter columns. GetReportData runs that SQL (or SQL_manual), drops rows rejected by
 * multi-value selections and removes the filter columns. Table reports are written straight to a
 * sheet; for pivots, FillReportMainSheet parks the data in PivotSourceData and SetExcelPivotChart
 * must follow to consume it. Public operations return 0 on success or a nonzero code with
 * ErrMessage set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Security.Policy;
using ElveBex.DraroTro;

using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.ZENVIVOData
{ [Serializable]
  public class ZENVIVOReport : ZenviVoObject
   { public bool IsGn { get; set; } = false;
     /// <summary>
     /// Chooses the scenario/version condition SetQueryBlocksSQL writes into every block: 1 keeps
     /// the scenario ids in VersScenarios, 2 keeps the version codes in VersScenarios, 3 keeps only
     /// the model's current version, and any other value adds no such condition.
     /// </summary>
     public int ScenVerType { get; set;  } = 1;
     /// <summary>
     /// Ids joined with commas into an in(...) list; read as scenario ids or version codes
     /// depending on ScenVerType.
     /// </summary>
     public List<int> VersScenarios { get; set; } = new List<int>();
     /// <summary>
     /// Measures of the report; AttrVals[2] is read as the area code used for grouping into blocks,
     /// and AttrVals[6] supplies the selected column expression.
     /// </summary>
     public List<ZenviVoDicValue> RepMeasures { get; set; } = new List<ZenviVoDicValue>();
     /// <summary>
     /// Per dictionary code, the extra fields to output; a dictionary is joined into the query only
     /// if it has an entry here and GetSQLDicFields yields SQL for it. The entry under the measures
     /// dictionary code is special: its first field decides how measure columns are titled.
     /// </summary>
     public Dictionary<string, List<ZenviVoDicField>> MeasDicsFields { get; set; } = new Dictionary<string, List<ZenviVoDicField>>();
     /// <summary>
     /// Per dictionary code, the chosen values. A selection with exactly one value is pushed into
     /// the SQL as a literal; one with more than one value on a free dimension is applied after
     /// loading through a filter column.
     /// </summary>
     public Dictionary<string, ZenviVoSelection> ReplSelection { get; set; } = new Dictionary<string, ZenviVoSelection>();
     /// <summary>
     /// ValCode of the measure whose block becomes the main block; SetQueryBlocks overwrites it
     /// when there is only one block, clears it when there are none, and replaces it when a
     /// recommended block is taken.
     /// </summary>
     public string MainMeasQDRCode { get; set; } = null;
     /// <summary>
     /// When not null, used verbatim as the report query and all block building is bypassed.
     /// </summary>
     public string SQL_manual { get; set; } = null;
     public ZENVIVOSheetTable SheetTable { get; set; } = new ZENVIVOSheetTable();
     /// <summary>
     /// Non-null switches the report to pivot mode: no data sheet is prepared and the data go to a
     /// pivot table instead.
     /// </summary>
     public ZENVIVOSheetPivot SheetPivot { get; set; } = null;
     /// <summary>
     /// Column index and Excel number format for each extra dictionary column, filled by
     /// GetSQLDicFields during GetSQL and handed to SheetTable_Set; '@' is the text format.
     /// </summary>
     [NonSerialized] List<(int, string)> FieldFormats = new List<(int, string)>();
     /// <summary>
     /// One tuple per query block: area code, dimension list (dictionary code with a fixed value,
     /// or null for a free dimension), the block's measures, and three SQL pieces: select list,
     /// from part, where part.
     /// </summary>
     [NonSerialized] private List<(string, List<(string, string)>, List<ZenviVoDicValue>, string[])> QueryBlocks = new List<(string, List<(string, string)>, List<ZenviVoDicValue>, string[])>();
     /// <summary>
     /// Index into QueryBlocks of the block that forms the base of the final query; -1 when none is
     /// chosen, in which case GetSQL returns null.
     /// </summary>
     [NonSerialized]  private int MainQueryBlock = -1;
      /// <summary>
      /// ValCodes of the measures in the main block, rebuilt on each SetQueryBlocks.
      /// </summary>
      [NonSerialized] public Dictionary<string, bool> MeasInMainBlock = new Dictionary<string, bool>();
      /// <summary>
      /// Data handed from FillReportMainSheet to SetExcelPivotChart, which clears it after use.
      /// </summary>
      [ NonSerialized] private DataTable PivotSourceData = null;

      /// <summary>
      /// Готовит лист для будущего заполнения данными
      /// </summary>
      /// <param name="DBCode"></param>
      /// <param name="ExcelWrkBk"></param>
      /// <param name="ExcelSheet"></param>
      /// <param name="ErrMessage"></param>
      /// <returns></returns>
      public int RefreshReportMainSheet(string DBCode, Excel.Workbook ExcelWrkBk,ref Excel.Worksheet ExcelSheet, out string ErrMessage)
        { int Ret = 0;
          ErrMessage = null;
          // In pivot mode there is no data sheet, so the caller's sheet reference is cleared and
          // success returned.
          if (SheetPivot != null) { ExcelSheet = null; return 0; }
          string SheetName = SheetTable == null ? null : SheetTable.SheetName;
          // A missing sheet name is an error; otherwise an absent sheet is created and an existing
          // one renamed to match.
          if (String.IsNullOrWhiteSpace(SheetName)) { Ret = 7055;  ErrMessage = "Не задано наименование листа таблицы данных";  }
            else
            { if (ExcelSheet == null)
                Ret = Globals.ThisAddIn.NewSheet(ExcelWrkBk, SheetName, null,out ExcelSheet, out ErrMessage);
              else  if (!ExcelSheet.Name.Equals(SheetName))  ExcelSheet.Name = SheetName;
            }
          if (Ret == 0 && ExcelSheet != null) Globals.ThisAddIn.SaveReportToProperties(ExcelSheet, this, -1);
          // Visibility is written only when it differs from SheetTable.IsHide; e.g. IsHide true on
          // a visible sheet sets xlSheetHidden.
          if (Ret == 0 && ExcelSheet != null && ExcelSheet.Visible != (SheetTable.IsHide ? Excel.XlSheetVisibility.xlSheetHidden : Excel.XlSheetVisibility.xlSheetVisible))
                ExcelSheet.Visible = SheetTable.IsHide ? Excel.XlSheetVisibility.xlSheetHidden : Excel.XlSheetVisibility.xlSheetVisible;
          return Ret;    
        }

      /// <summary>
      /// Выгрузка данных по отчету в Excel (таблицу или для формирования сводной таблицы)
      /// </summary>
      /// <param name="Storage">Репозиторий, где найдены измерния и факты</param>
      /// <param name="ExcelSheet">Таблица линка (null для сводных таблиц)</param>
      /// <param name="WrkBook">Таблица для сводной таблицы</param>
      /// <param name="ErrMessage">TОписание ошибки</param>
      /// <returns></returns>
      public int FillReportMainSheet(ZENVIVOStorage Storage,  Excel.Worksheet ExcelSheet, ZenviVoWrkBook WrkBook, out string ErrMessage)
        { int Ret = 0;
          ErrMessage = null;
          DataTable RepTable = null;
          // Without storage or with a blank DBCode no data are fetched, and the method still
          // returns 0.
          if (Storage != null && !String.IsNullOrWhiteSpace(Storage.DBCode))
            { Ret = GetReportData(Storage, WrkBook, out RepTable, out ErrMessage); 
              // In table mode the data go straight to the sheet; in pivot mode they wait in
              // PivotSourceData until SetExcelPivotChart builds the pivot, so that call has to
              // follow this one.
              if(Ret == 0)
                 if (SheetPivot == null)
                 { if (ExcelSheet == null)  { Ret = 9045;  ErrMessage = "Не создан лист для таблицы данных"; }
                     else Ret = SetExcelTable(ExcelSheet, RepTable, out ErrMessage); 
                 }
                 else
                 {      PivotSourceData = RepTable;
                 }
            }
          // Properties are saved here only for the table sheet; pivot and chart sheets get them in
          // SetExcelPivotChart.
          if (Ret == 0 && SheetPivot == null && ExcelSheet != null) Globals.ThisAddIn.SaveReportToProperties(ExcelSheet, this, -1);
          return Ret;
        }

      /// <summary>
      /// Выгрузка данных в Excel для указанного отчета
      /// </summary>
      /// <param name="Storage"></param>
      /// <param name="WrkBk"></param>
      /// <param name="RepTable"></param>
      /// <param name="ErrMessage"></param>
      /// <returns></returns>
      public int GetReportData(ZENVIVOStorage Storage, ZenviVoWrkBook WrkBk, out DataTable RepTable, out string ErrMessage)
        {   int Ret = 0;
            ErrMessage = null;
            RepTable = null;
            string SQL;
            // Manual SQL is run as is, so there are no filter columns and no rows are removed.
            if (SQL_manual != null)
              {   SQL = SQL_manual;
                  Ret = Storage.LoadStorageDataOpn(SQL, out  RepTable, out ErrMessage, -1); 
              }
              else
                { List<(int, Dictionary<string, bool>)> FilterList = new List<(int, Dictionary<string, bool>)>();
                  // GetSQL fills FilterList with one entry per filter column: its index in the
                  // result and the set of allowed codes as keys.
                  SQL = GetSQL(Storage, WrkBk, FilterList);
                  if(SQL != null)
                    { Ret = Storage.LoadStorageDataOpn(SQL, out RepTable, out ErrMessage, -1);
                    if (Ret == 0 && FilterList.Count > 0)
                        {   int FilterCount = FilterList.Count;
                          bool OutFilter;
                          // Rows are walked from the end; a row survives only if its value in
                          // every filter column is a key of that filter's set. E.g. with filters
                          // {A,B} and {X}, a row holding A and Y is deleted.
                          for (int i = RepTable.Rows.Count - 1; i >= 0;  i --)
                            {  OutFilter = true;
                              for( int j = 0; j < FilterCount; j++)
                                  OutFilter = OutFilter && FilterList[j].Item2.TryGetValue(Convert.ToString(RepTable.Rows[i][FilterList[j].Item1]), out bool Found);
                              if (!OutFilter) RepTable.Rows[i].Delete();
                            }
                        // Filter columns were appended in ascending order at the end of the
                        // select, so removing them from the last one backwards keeps the earlier
                        // indices valid.
                        for (int i = FilterCount -1; i >= 0; i--) RepTable.Columns.RemoveAt(FilterList[i].Item1);
                        // Commits the deletions so the deleted rows actually leave the table
                        // before it is written out.
                        RepTable.AcceptChanges();
                      }
                    }
                  else  {   Ret = 1054;  ErrMessage = "Ошибка в описании шаблона отчета";   }
                }
            return Ret;
        }

      /// <summary>
      /// Выбор дефолтных настроек основного блока по данным
      /// </summary> 
      /// <returns></returns>
      public int GetRecommendMainBlock()
      { int Index = 0, Me;
        int RecommendIndex = -1;
          // Picks the block with the most free dimensions (fixed value null); ties keep the
          // earlier block, e.g. counts 2, 3, 3 give index 1. A block with no free dimension never
          // wins, so the result is -1 when no block has one or there are no blocks.
          for (int i = 0; i < QueryBlocks.Count; i++)
          {   Me = QueryBlocks[i].Item2.Count(c => c.Item2 == null);
              if (Index < Me)
              {   RecommendIndex = i;
                  Index = Me;
              }
           }
            return RecommendIndex;
        }

      /// <summary>
      /// Заполнение Excel таблицы данными
      /// </summary>
      /// <param name="Table"></param>
      /// <param name="ErrMessage"></param>
      /// <returns></returns>
      public int SetExcelTable(Excel.Worksheet ExcelSheet, DataTable RepTable, out string ErrMessage)
        {  return SheetTable.SheetTable_Set(FormulaIdent, ExcelSheet, RepTable, FieldFormats, out ErrMessage); }

      /// <summary>
      /// Заполнение Excel сводной таблицы и графика
      /// </summary>
      /// <param name="DBCode">Код БД источника</param>
      /// <param name="OldReport">Предыдущее описание отчета</param>
      /// <param name="ErrMessage">Описание ошибки</param>
      /// <returns></returns>
      public int SetExcelPivotChart(string DBCode, ZENVIVOReport OldReport, out string ErrMessage)
      {     ErrMessage = null;
            // Only pivot reports have work here, and their data must already be stored by
            // FillReportMainSheet.
            if (SheetPivot == null) return 0;
            if (PivotSourceData == null)
            {   ErrMessage = "Не подготовлены данные для сводной таблицы";
                return 9046;
            }
            // E.g. FormulaIdent R1 gives the pivot name R1_Pivot; an empty ident falls back to a
            // fixed name.
            SheetPivot.PivotTableName = String.IsNullOrWhiteSpace(FormulaIdent) ? "ZENVIVOPivot" : FormulaIdent + "_Pivot";
            // The previous report's pivot description, if any, is passed to SetPivot alongside the
            // new data.
            int Ret = SheetPivot.SetPivot(OldReport == null ? null : OldReport.SheetPivot, PivotSourceData, out Excel.Worksheet Sheet, out ErrMessage);
            if (Ret == 0 && Sheet != null) Globals.ThisAddIn.SaveReportToProperties(Sheet, this, -1);
            Excel.Worksheet ChartSheet = null;
            // A chart is built only when the pivot succeeded, IsChart is set and a pivot sheet
            // came back.
            if (Ret == 0 && SheetPivot.IsChart && Sheet != null) Ret = SheetPivot.SetChart(Sheet, out ChartSheet,out ErrMessage);
            if (Ret == 0 && ChartSheet != null) Globals.ThisAddIn.SaveReportToProperties(ChartSheet, this, -1);
            // The data are dropped even on failure, so another FillReportMainSheet is needed
            // before calling this again.
            PivotSourceData = null;
            return Ret;
       }


        /// <summary>
        /// Обновление данных по отчету
        /// </summary>
        /// <param name="Storage"></param>
        /// <param name="WrkBook"></param>
        /// <param name="ErrMessage"></param>
        /// <returns></returns>
        public int UpdateReportData(ZENVIVOStorage Storage, ZenviVoWrkBook WrkBook, out string ErrMessage)
        {
            int Ret = 0;
            ErrMessage = null;
            DataTable RepTable = null;
            // Unlike FillReportMainSheet, data are fetched without first checking Storage or its
            // DBCode.
            Ret = GetReportData(Storage, WrkBook, out RepTable, out ErrMessage);
            if (Ret != 0) return Ret;
            // Pivot reports refresh the data of their existing pivot rather than rebuilding it.
            if (SheetPivot != null)
            {   Ret = SheetPivot.UpdatePivotData(RepTable, out Excel.Worksheet PivotSheet, out ErrMessage);
                if (Ret == 0 && PivotSheet != null) Globals.ThisAddIn.SaveReportToProperties(PivotSheet, this, -1);
            }
            else
            {
                if (SheetTable == null || String.IsNullOrWhiteSpace(SheetTable.SheetName))
                {   Ret = 9045;
                    ErrMessage = "Не задано наименование листа таблицы данных";
                    return Ret;
                }
                // The sheet is looked up by exact name in the application's active workbook and is
                // not created; a missing sheet yields 9045.
                Excel.Workbook Wrkbk = Globals.ThisAddIn.Application.ActiveWorkbook;
                Excel.Worksheet Sheet = null;
                foreach (Excel.Worksheet ws in Wrkbk.Worksheets)  if(ws.Name.Equals(SheetTable.SheetName))  { Sheet = ws; break; }
                if (Sheet == null)
                {   Ret = 9045; ErrMessage = "Лист таблицы данных '" + SheetTable.SheetName + "' не найден"; return Ret; }
                Ret = SetExcelTable(Sheet, RepTable, out ErrMessage);
                if (Ret == 0) Globals.ThisAddIn.SaveReportToProperties(Sheet, this, -1);
            }
            return Ret;
        }

        /// <summary>
        /// Обновление изображения сводной таблицы
        /// </summary>
        /// <param name="ErrMessage"></param>
        /// <returns></returns>
        public int UpdateReportImage(out string ErrMessage)
        {   ErrMessage = null;
            // Tables have no image to update, so only pivot reports do work; the pivot sheet and
            // the chart sheet each get the report saved to their properties.
            if (SheetPivot == null) return 0;
            int Ret = SheetPivot.UpdatePivotImage(out Excel.Worksheet Sheet, out  Excel.Worksheet ChartSheet, out ErrMessage);
            if (Ret == 0 && Sheet != null) Globals.ThisAddIn.SaveReportToProperties(Sheet, this, -1);
            if (Ret == 0 && ChartSheet != null) Globals.ThisAddIn.SaveReportToProperties(ChartSheet, this, -1);
               return Ret;
        }
        /// <summary>
        /// Выгрузка сценариев из внешней БД
        /// </summary>
        /// <param name="DBCode"></param>
        /// <param name="First"></param>
        /// <param name="ScenTable"></param>
        /// <param name="ErrMessage"></param>
        /// <returns></returns>
        public int GetScenarios(string DBCode, int First, out DataTable ScenTable, out string ErrMessage)
      {   int Ret = 0;
          ErrMessage = null;
          ScenTable = null;
          // Table and field names come from the development repository's storage, while the
          // connection is picked by DBCode.
          ZENVIVOStorage Storage = Globals.ThisAddIn.RepositoryDev.Storage;
          string SQL;
          // When a deleted-flag field is configured, scenarios are kept if the flag is null or
          // differs from 1; both variants order versions by code descending and scenarios by id
          // ascending.
          if (String.IsNullOrEmpty(Storage.FieldScenDeleted))
            SQL = "select " + Storage.TableVersName + "." + Storage.FieldVersCode + ", " + Storage.TableVersName + "." + Storage.FieldVersName + ", " +
                Storage.TableScenName + "." + Storage.FieldScenId + ", " + Storage.TableScenName + "." + Storage.FieldScenName +
                " from " + Storage.TableScenName + " inner join " + Storage.TableVersName + " on " +
                Storage.TableVersName + "." + Storage.FieldVersCode + " = " + Storage.TableScenName + "." + Storage.FieldVersCode +
                " order by " + Storage.TableVersName + "." + Storage.FieldVersCode + "  desc, " + Storage.TableScenName +
                "." + Storage.FieldScenId + " asc";
          else
              SQL = "select " + Storage.TableVersName + "." + Storage.FieldVersCode + ", " + Storage.TableVersName + "." + Storage.FieldVersName + ", " +
               Storage.TableScenName + "." + Storage.FieldScenId + ", " + Storage.TableScenName + "." + Storage.FieldScenName +
               " from " + Storage.TableScenName + " inner join " + Storage.TableVersName + " on " +
               Storage.TableVersName + "." + Storage.FieldVersCode + " = " + Storage.TableScenName + "." + Storage.FieldVersCode +
               " where(" + Storage.TableScenName + "." + Storage.FieldScenDeleted + " is null or " + Storage.TableScenName + "." + Storage.FieldScenDeleted + " <> 1 )" +
               " order by " + Storage.TableVersName + "." + Storage.FieldVersCode + "  desc, " + Storage.TableScenName +
               "." + Storage.FieldScenId + " asc";
            // If the database cannot be opened, the code and message from OpenDB are returned and
            // ScenTable stays null.
            object DB = Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, null, out Ret, out ErrMessage);
         
          if (DB != null)
          {
                // The scenario name field and First are passed to GetSqlTableSet; on success the
                // first table of the result set is returned.
                if( (Ret = Globals.ThisAddIn.ExternalDB.GetSqlTableSet(DBCode, SQL, Storage.FieldScenName, out DataSet ResDataSet, out ErrMessage,  First)) == 0)
                   ScenTable = ResDataSet.Tables[0];
             
            // The connection is closed whatever the query returned, but only in the branch where
            // it was opened.
            Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref ErrMessage);
          }
            return Ret;
      }
        /// <summary>
        /// Список версий из внешней БД
        /// </summary>
        /// <param name="DBCode"></param>
        /// <param name="First"></param>
        /// <param name="ScenTable"></param>
        /// <param name="ErrMessage"></param>
        /// <returns></returns>
        public int GetVersions(string DBCode, int First, out DataTable ScenTable, out string ErrMessage)
        {
            int Ret = 0;
            ErrMessage = null;
            ScenTable = null;
            ZENVIVOStorage Storage = Globals.ThisAddIn.RepositoryDev.Storage;
            // Same pattern as GetScenarios, listing only versions, highest code first.
            string SQL = "select " + Storage.TableVersName + "." + Storage.FieldVersCode + ", " + Storage.TableVersName + "." + Storage.FieldVersName + 
                " from " + Storage.TableVersName +" order by " + Storage.TableVersName + "." + Storage.FieldVersCode + "  desc";
            object DB = Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, null, out Ret, out ErrMessage);

            if (DB != null)
            {
                if ((Ret = Globals.ThisAddIn.ExternalDB.GetSqlTableSet(DBCode, SQL, Storage.FieldScenName, out DataSet ResDataSet, out ErrMessage, First)) == 0)
                    ScenTable = ResDataSet.Tables[0];
                Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref ErrMessage);
            }
            return Ret;
        }

        /// <summary>
        /// Список областей и мер данных по областям
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <param name="AreaList">Список областей</param>
        /// <param name="MeasDics">Список задействованных в отчете мер в табличке</param>
        public void GetAreasDics(string DBCode, ZenviVoFullModel FModel, out List<ZenviVoDicValue> AreaList, out List<string> MeasDics)
        {
            AreaList = new List<ZenviVoDicValue>();
            // The measures dictionary code is always the first entry of MeasDics.
            MeasDics = new List<string>() { Properties.Settings.Default.MeasuresCode };
            foreach (ZenviVoDicValue QMDR in RepMeasures)
            {   string AreaCode = Convert.ToString(QMDR.AttrVals[2]);
                // Each area code is added once, taken from the model's general values by ValCode.
                if (AreaList.FindIndex(a => a .ValCode .Equals(AreaCode)) < 0)  AreaList.Add(FModel.Model.General.Values.Find(g => g.ValCode.Equals(AreaCode)));
                // Only free dimensions (fixed value null) of each measure are collected, each
                // dictionary code once.
                foreach ((string, string) Dim in (List<(string, string)>)FModel.Model.GetMeasQDRDimList(QMDR.ValCode, out string MeasCode, true))
                    if (Dim.Item2 == null && !MeasDics.Contains(Dim.Item1)) MeasDics.Add(Dim.Item1);
            }

        }

        /// <summary>
        /// Подготавливает к загрузке блоки запросов
        /// </summary>
        /// <param name="Storage"></param>
        /// <param name="FModel"></param>
        public string GetSQL(ZENVIVOStorage Storage, ZenviVoFullModel FModel, List<(int, Dictionary<string, bool>)> FilterList = null)
          { 
           string Res;
            // Manual SQL is returned as is and FilterList stays empty.
            if (SQL_manual != null) Res = SQL_manual;
            else
            { List<ZenviVoSelection> LF = new List<ZenviVoSelection>();
              Dictionary<string, bool> Filter;
              Dictionary<string, bool> QueryDics = new Dictionary<string, bool>();
              // FieldFormats is rebuilt on every call, in step with the column indices assigned
              // below.
              FieldFormats.Clear();
              List<ZenviVoDicField> ListDims;
              ZenviVoDicValue Measure; ZenviVoDictionary Dim;
              ZenviVoSelection Selection;
              // _i_Field counts the columns ahead of the measures: it starts at 4 for version
              // code, version name, scenario id and scenario name, and GetSQLDicFields advances it
              // for each extra dictionary column.
              int _i_Field = 4;
              // _i_Flt counts measure columns and then filter columns, so _i_Flt + _i_Field is
              // always the index of the next filter column.
              int _i_Flt = 0;

              // Rebuilds the blocks and their select/from/where text; a main block must exist
              // afterwards for any SQL to be produced.
              SetQueryBlocksSQL(Storage, FModel);

              // SetExtraDics widens the main block's text before it is copied into BasePart below.
              if (MainQueryBlock >= 0)
              { SetExtraDics(FModel);

                // Alias of the main block's subquery; the rest of the query reaches the main
                // block's columns through it.
                string DefPart = "ZENVIVO_BaseQuery";
                string SrtSQL = " " +  Storage.TableVersName +"."+ Storage.FieldVersCode + ", " + Storage.TableVersName + "." + Storage.FieldVersName +
                    ", " + Storage.TableScenName + "." + Storage.FieldScenId + ", " + Storage.TableScenName + "." + Storage.FieldScenName;
                string FromSQL = " inner join " + Storage.TableVersName + " on("+ DefPart + "." + Storage.FieldVersCode + "=" + Storage.TableVersName + "." + Storage.FieldVersCode +
                    ") inner join " + Storage.TableScenName +" on(" + DefPart + "." + Storage.FieldScenId + "=" + Storage.TableScenName + "." + Storage.FieldScenId + ")";
                string DicPart = null;
                string MainPart = null;
                string FilterPart = null;
                string MeasAttrType;
                int MeasAttrInd = -1;
                // The first extra field of the measures dictionary decides measure titles: CODE or
                // CODE_DATE use the measure code, ATTRIBUTE or ATTRIBUTE_G with a non-negative
                // index use that attribute, anything else falls back to the code.
                if (MeasDicsFields.TryGetValue(Properties.Settings.Default.MeasuresCode, out ListDims) && ListDims != null && ListDims.Count > 0 && !String.IsNullOrEmpty(ListDims[0].FieldType))
                  { if (ListDims[0].FieldType.Equals("CODE") || ListDims[0].FieldType.Equals("CODE_DATE"))
                        MeasAttrType = "CODE";
                      else if ((ListDims[0].FieldType.Equals("ATTRIBUTE") || ListDims[0].FieldType.Equals("ATTRIBUTE_G")) && ListDims[0].AttrInd >=0)
                      { MeasAttrType = "ATTRIBUTE";
                        MeasAttrInd = ListDims[0].AttrInd;
                      }
                      else
                        MeasAttrType = "NONE";
                  }
                  else MeasAttrType = "NONE";
              
                // The main block supplies the base rows; the version and scenario tables are
                // inner-joined to it for their names.
                string BasePart = "(" + QueryBlocks[MainQueryBlock].Item4[0] + " " + QueryBlocks[MainQueryBlock].Item4[1] + " " + QueryBlocks[MainQueryBlock].Item4[2] + ") as " + DefPart;
                BasePart += Environment.NewLine + FromSQL;
                // QueryDics makes each dictionary join once across all blocks, but a dictionary is
                // marked only after its columns were actually added.
                for (int i = 0; i < QueryBlocks.Count; i++)
                { foreach ((string, string) DimPair in QueryBlocks[i].Item2)
                      if (!QueryDics.TryGetValue(DimPair.Item1, out bool B))
                      { if (ReplSelection.TryGetValue(DimPair.Item1, out Selection) && Selection != null)
                          { Selection.limit(FModel, true);
                            // The selection is limited first; one still holding several values on
                            // a free dimension becomes a post-load filter, each selection at most
                            // once.
                            if (Selection.Status.Count > 1 && DimPair.Item2 == null && !LF.Contains(Selection)) LF.Add(Selection);
                          }
                            if (MeasDicsFields.TryGetValue(DimPair.Item1, out ListDims)) // есть дополнительные аттрибуты по таблицам
                        { if (DimPair.Item2 == null)
                               {
                                // Only free dimensions get extra columns; the dictionary's MSH
                                // table is inner-joined on version code and key.
                                string SQLPart = GetSQLDicFields(FModel, DimPair.Item1, ref _i_Field);
                                if (SQLPart != null)
                                {    DicPart = DicPart + (DicPart == null ? " " : ", ") +  SQLPart;
                                     Dim = FModel.Model.Dictionaries[DimPair.Item1];
                                     // For a dictionary of ObjType 3 the joined table and key
                                     // field come from the dictionary found through GetGnIdByCode
                                     // and GetGnDicCodeById, while the alias stays the original
                                     // dictionary's FormulaIdent.
                                     ZenviVoDictionary DimSrc = Dim.ObjType == 3 ? FModel.Model.Dictionaries[FModel.Model.GetGnDicCodeById(FModel.Model.GetGnIdByCode(DimPair.Item1))] : null;
                                     // With a single selected value the key is matched against
                                     // that literal, single quotes doubled, instead of the base
                                     // query column.
                                     BasePart = BasePart + Environment.NewLine + " inner join MSH" + (DimSrc ?? Dim).FormulaIdent + " as " + Dim.FormulaIdent +
                                     " on ("+ DefPart + "." + Storage.FieldVersCode + "=" + Dim.FormulaIdent + "." + Storage.FieldVersCode + 
                                     " and " + (Selection != null && Selection.Status.Count == 1 ? "'" + (Selection.Status[0].Item2 ?? "").Replace("'", "''") + "'" : DefPart +"."+ Dim.FormulaIdent) + "=" + Dim.FormulaIdent +"." + (DimSrc ?? Dim).KeyCodeFieldName +" )";
                                    QueryDics[DimPair.Item1] = true;
                                 }
                           }
                            }


                        }
                    for (int j = 0; j < QueryBlocks[i].Item3.Count; j++)
                    { Measure = QueryBlocks[i].Item3[j];
                        // Must equal the alias SetQueryBlocksSQL gave this measure's expression;
                        // the outer select renames it to the measure title.
                        string MeasName = "ZENVIVOField_" + i.ToString() + "_" + j.ToString();
                        if (MeasAttrType.Equals("CODE"))
                            MainPart = MainPart + (MainPart == null ? " " : ", ") + " " + MeasName + " as \"" + Measure.ValCode + "\"";
                        else if (MeasAttrType.Equals("ATTRIBUTE") && MeasAttrInd == 6)
                        { string AttrName = (string)Measure.AttrVals[6];
                            // Spaces are removed and braces and quotes turned into underscores, so
                            // e.g. V{'a','b'} becomes V__a__b_.
                            AttrName = AttrName.Replace(" ", "").Replace('{', '_').Replace("'}", "_").Replace("',", "_").Replace("'", "_");
                            MainPart = MainPart + (MainPart == null ? " " : ", ") + " " + MeasName + " as \"" + AttrName + "\"";
                        }
                        else if (MeasAttrType.Equals("ATTRIBUTE"))
                            MainPart += (MainPart == null ? " " : ", ") + " " + MeasName + " as \"" + Measure.AttrVals[MeasAttrInd] + "\"";
                        else
                            MainPart = MainPart + (MainPart == null ? " " : ", ") + " " + MeasName + " as \"" + Measure.ValCode + "\"";
                        // Every measure column is counted so that filter columns are indexed after
                        // them.
                        _i_Flt++;
                    }
                    // Other blocks are left-joined, so base rows without matching data keep null
                    // measures.
                    if (i != MainQueryBlock)
                    {
                        string IntQueryName = "ZENVIVO_QUERY_" + i.ToString();
                        // Other blocks select only the scenario id, not the version code, so the
                        // join uses the scenario id plus each free dimension not fixed by a single
                        // selected value.
                        string OnSlice = DefPart + "."+ Storage.FieldScenId + "=" + IntQueryName + "." + Storage.FieldScenId;
                        foreach ((string, string) DimPair in QueryBlocks[i].Item2)
                          if (DimPair.Item2 == null && (!ReplSelection.TryGetValue( DimPair.Item1, out Selection) || Selection.Status.Count != 1))
                            { Dim = FModel.Model.Dictionaries[DimPair.Item1];
                                OnSlice = OnSlice + " and " + DefPart +"."+ Dim.FormulaIdent + "=" + IntQueryName + "." + Dim.FormulaIdent;
                            }
                            // The block subquery is assembled from its three stored parts.
                            BasePart = BasePart + Environment.NewLine +  " left join (" + QueryBlocks[i].Item4[0] + " " + QueryBlocks[i].Item4[1] + " " + QueryBlocks[i].Item4[2] +
                                ") as " + IntQueryName + " on (" + OnSlice + ")" ;
                    }
                }

                // Filter columns are emitted only when the caller passes a list to receive them.
                if (FilterList != null)
                  { foreach(ZenviVoSelection Fl in LF)
                    {   FilterList.Add((_i_Flt + _i_Field, Filter = new Dictionary<string, bool>()));
                        // The allowed values are the codes in the selection's Status, stored as
                        // keys.
                        foreach ((int, string) FCascode in Fl.Status) Filter[FCascode.Item2] = true;
                        Dim = FModel.Model.Dictionaries[Fl.DicCode];
                        ZenviVoDictionary SrcDim = Dim.ObjType == 3 ? FModel.Model.Dictionaries[FModel.Model.GetGnDicCodeById(FModel.Model.GetGnIdByCode(Fl.DicCode))] : null;
                        // The filter column reads the dimension from the base query and is titled
                        // MSHFLTR_ plus its ident.
                        FilterPart = FilterPart + (FilterPart == null ? " " : ", ") + " " + DefPart + "." + Dim.FormulaIdent + " as \"MSHFLTR_" + Dim.FormulaIdent + "\"";
                        _i_Flt++;
                      }
                  }
                // Empty parts are dropped, so columns run version/scenario, extra dictionary
                // fields, measures, filters, matching the indices computed above.
                string[] RetPart = (new string[] { SrtSQL, DicPart, MainPart, FilterPart }).Where(part => !string.IsNullOrWhiteSpace(part)).ToArray();
                Res = "select " + String.Join("," + Environment.NewLine, RetPart) + Environment.NewLine + " from" + BasePart;
              }
              else Res = null;
            }
                return Res;
          }

        /// <summary>
        /// Возвращает запрос по дополнительным полям справочников
        /// </summary>
        /// <param name="FModel"></param>
        /// <param name="DicCode"></param>
        /// <param name="_i_Field"></param>
        /// <returns></returns>
        private string GetSQLDicFields(ZenviVoFullModel FModel, string DicCode, ref int _i_Field)
        {   string SQL = null;
            ZenviVoDictionary Dic;
            ZenviVoDictionary SrcDic = null;
            // For ObjType 3 the dictionary reached through GetGnIdByCode and GetGnDicCodeById is
            // passed to GetRepSqlPart along with the dictionary itself.
            Dic = FModel.Model.Dictionaries[DicCode];
            if (Dic.ObjType == 3)
            { string SrcCode = FModel.Model.GetGnDicCodeById(FModel.Model.GetGnIdByCode(DicCode));
                SrcDic = FModel.Model.Dictionaries[SrcCode];
            }

            if (MeasDicsFields.TryGetValue(DicCode, out List<ZenviVoDicField> ListDims) && ListDims != null && ListDims.Count > 0)
            {
                foreach (ZenviVoDicField Field in ListDims) {
                    // Fields whose type equals the second entry of DimFieldTypeList get the date
                    // number format; every other field is formatted as text.
                    if (ZENVIVOFixesValues.DimFieldTypeList[1].ObjCode.Equals(Field.FieldType))
                        FieldFormats.Add((_i_Field, ZenviVoConstants.DateNumberFormat));
                    else FieldFormats.Add((_i_Field, "@"));
                    string SQLDimPart = Field.GetRepSqlPart(Dic, SrcDic);
					if (!String.IsNullOrEmpty(SQLDimPart))
					{
						SQL = SQL + (SQL == null ? " " : ", ") + SQLDimPart;
						// The index advances only when the field produced SQL, keeping it equal to
						// the column's position in the final select.
						_i_Field = _i_Field + 1;
					}
				}
			}
            return SQL;
        }
        /// <summary>
        /// Формирование блоков запросов (для нескольких мер) и присоединение дополнительных справочников при необходимости
        /// </summary>
        /// <param name="FModel"></param>
        private void SetExtraDics(ZenviVoFullModel FModel)
        {
            if (MainQueryBlock >= 0)
            {
                Dictionary<string, bool> Where = new Dictionary<string, bool>();
                ZenviVoDictionary Dic;
                ZenviVoSelection Selection;
                for (int i = 0; i < QueryBlocks.Count; i++)
                    if (i != MainQueryBlock)
                        foreach ((string, string) DimMeas in QueryBlocks[i].Item2)
                            if (DimMeas.Item2 == null && !Where.TryGetValue(DimMeas.Item1, out bool B))
                                {
                                    // Each free dimension of a non-main block is considered once.
                                    Where[DimMeas.Item1] = true;
                                    // If the dimension is not fixed to one value and the main
                                    // block lacks it as a free dimension, the main block must
                                    // supply it for the left join GetSQL builds.
                                    if ((!ReplSelection.TryGetValue(DimMeas.Item1, out Selection) || Selection.Status.Count > 1) && QueryBlocks[MainQueryBlock].Item2.FindIndex(d => d.Item2 == null && d.Item1.Equals(DimMeas.Item1))  < 0)
                                    {
                                        Dic = FModel.Model.Dictionaries[DimMeas.Item1];
                                        // Adds the dimension to the main select and appends to the
                                        // from part a subquery of that dimension's distinct values
                                        // from the other block's table, without that block's where
                                        // part, so base rows are multiplied by those values.
                                        QueryBlocks[MainQueryBlock].Item4[0] += ", " + Dic.FormulaIdent;
                                        QueryBlocks[MainQueryBlock].Item4[1] += ", (select " + Dic.FormulaIdent + " " + QueryBlocks[i].Item4[1] + " group by " +
                                        Dic.FormulaIdent + ")";
                                    }
                            }
            }
        }

        /// <summary>
        /// Подготовка общих запросов с пустыми значениями
        /// </summary>
        /// <param name="FModel"></param>
        public void SetQueryBlocks(ZenviVoFullModel FModel, bool IsRecChng = false)
        {
            List<(string, string)> DimsList_T;
            // All block state is rebuilt from RepMeasures on every call.
            QueryBlocks.Clear(); MeasInMainBlock.Clear();  MainQueryBlock = -1;
            foreach (ZenviVoDicValue QMDR in RepMeasures)
            {
                // Dimension list of the measure: a null second item marks a free dimension,
                // otherwise the dimension is fixed to that value.
                DimsList_T = FModel.Model.GetMeasQDRDimList(QMDR.ValCode, out string MeasCode, true) as List<(string, string)>;
                // Measures share a block when their area codes match and their dimension lists are
                // equal element by element in the same order.
                int Index = QueryBlocks.FindIndex(qbl => qbl.Item1 != null && qbl.Item1.Equals(Convert.ToString(QMDR.AttrVals[2])) && Enumerable.SequenceEqual(qbl.Item2, DimsList_T));
                if(Index >= 0)  QueryBlocks[Index].Item3.Add(QMDR); 
                    else
                  { Index = QueryBlocks.Count;
                    // A new block starts with empty SQL parts, filled later by SetQueryBlocksSQL.
                    QueryBlocks.Add((Convert.ToString(QMDR.AttrVals[2]), DimsList_T, new List<ZenviVoDicValue> { QMDR }, new string[3]));
                  }

                    // The block holding MainMeasQDRCode becomes main; if the code is not among the
                    // measures, no main block is chosen here.
                    if(!String.IsNullOrEmpty(MainMeasQDRCode) && MainMeasQDRCode.Equals(QMDR.ValCode))  MainQueryBlock = Index;
            }
            // A single block is always main; with no blocks the main code is cleared.
            if (QueryBlocks.Count == 0) { MainQueryBlock = -1; MainMeasQDRCode = null; }
                else if (QueryBlocks.Count == 1) { MainQueryBlock = 0; MainMeasQDRCode = QueryBlocks[0].Item3[0].ValCode; }
                else
                 { int RecIndex = GetRecommendMainBlock();
                    // With several blocks the recommendation is used only when IsRecChng is set:
                    // directly if no main block was found, otherwise only after the user confirms
                    // a different block in a question naming its first measure by AttrVals[1].
                    if (IsRecChng && RecIndex >= 0 && (MainQueryBlock < 0 || (RecIndex != MainQueryBlock &&
                       ZenviVoMessage.Question("Рекомендуется сделать блок с переменной '" + QueryBlocks[RecIndex].Item3[0].AttrVals[1] + "' основным", "Подтверждение"))))
                    {  MainMeasQDRCode = QueryBlocks[RecIndex].Item3[0].ValCode;
                       MainQueryBlock = RecIndex; 
                    }
                 }

                if (MainQueryBlock >= 0) foreach (ZenviVoDicValue QMDR in QueryBlocks[MainQueryBlock].Item3) MeasInMainBlock[QMDR.ValCode] = true;
            }

        /// <summary>
        /// Подготовка запросов с макроподстановками
        /// </summary>
        /// <param name="Storage"></param>
        /// <param name="FModel"></param>
        public void SetQueryBlocksSQL(ZENVIVOStorage Storage, ZenviVoFullModel FModel)
        {
            // Runs only if a main block is known or MainMeasQDRCode names a measure; the index
            // assigned here is a measure index, but SetQueryBlocks at once replaces it with the
            // block index.
            if (MainQueryBlock >= 0 || (MainQueryBlock = RepMeasures.FindIndex(rm => rm.ValCode.Equals(MainMeasQDRCode))) >= 0)
            { SetQueryBlocks(FModel);
              for (int m = 0; m < QueryBlocks.Count; m++)
                { (string, List<(string, string)>, List<ZenviVoDicValue>, string[]) QBlock = QueryBlocks[m];
                    string _R1;
                    // Only the main block selects the version code, which GetSQL uses to join
                    // versions and dictionaries.
                    if (m == MainQueryBlock)
                        _R1 = "select " + Storage.FieldVersCode + ", " + Storage.FieldScenId;
                    else  _R1 = "select " + Storage.FieldScenId;
                    foreach ((string, string) Dim in QBlock.Item2)
                        if (String.IsNullOrEmpty(Dim.Item2))
                        {
                            ZenviVoDictionary Dic = FModel.Model.Dictionaries[Dim.Item1];
                            _R1 = _R1 + ", " + Dic.FormulaIdent;
                        }

                    for (int i = 0; i < QBlock.Item3.Count; i++) 
                    { string attrval = Convert.ToString(QBlock.Item3[i].AttrVals[6]); int k;
                        // The expression is AttrVals[6] up to its first '{', e.g. V{x} gives V;
                        // with no brace, or one at position 0, the text is kept whole.
                        if (attrval != null && (k = attrval.IndexOf('{')) > 0)
                            attrval = attrval.Substring(0,k);
                        // The alias ZENVIVOField_m_i must match MeasName built in GetSQL.
                        _R1 = _R1 + ", " + attrval + " as ZENVIVOField_" + m.ToString() + "_" + i.ToString();
                    }

                    QBlock.Item4[0] = _R1;
                    // The from part is MSH followed by the identifier GetGnIdntByCode returns for
                    // the block's area code.
                    string CttCode = FModel.Model.GetGnIdntByCode(QBlock.Item1);
                    QBlock.Item4[1] = "from MSH" + CttCode;
                    string _R2;
                    // E.g. ScenVerType 1 with VersScenarios 3 and 5 gives where on the scenario id
                    // field in(3,5).
                    if (ScenVerType == 1)
                        _R2 = "where " + Storage.FieldScenId + " in(" + string.Join(",", VersScenarios) + ")";
                    else if (ScenVerType == 2)
                        _R2 = "where " + Storage.FieldVersCode + " in(" + string.Join(",", VersScenarios) + ")";
                    else if (ScenVerType == 3)
                        _R2 = "where " + Storage.FieldVersCode + " = " + FModel.Model.Vers.ValCode;
                    else _R2 = null;

                    // Fixed dimensions, and free dimensions with exactly one selected value,
                    // become equality conditions with single quotes doubled; the prefix is where
                    // if no scenario condition came before.
                    foreach ((string, string) Dim in QBlock.Item2)
                        if (!String.IsNullOrEmpty(Dim.Item2))
                        {
                            ZenviVoDictionary Dic = FModel.Model.Dictionaries[Dim.Item1];
                            _R2 = _R2 + (_R2 == null ? "where" : " and") + " " + Dic.FormulaIdent + "='" + Dim.Item2.Replace("'", "''") + "'";
                        }
                        else if (ReplSelection.TryGetValue(Dim.Item1, out ZenviVoSelection Select) && Select.Status.Count == 1)
                        {
                            ZenviVoDictionary Dic = FModel.Model.Dictionaries[Dim.Item1];
                            _R2 = _R2 + (_R2 == null ? "where" : " and") + " " + Dic.FormulaIdent + "='" + (Select.Status[0].Item2 ?? "").Replace("'", "''") + "'";
                        }
                    QBlock.Item4[2] = _R2;
                }
            }

        }
 
        /// <summary>
        /// Calls the other Copy overload on Dest first, then copies report settings: measures,
        /// dictionary fields, selections and sheet descriptions are cloned, and lists and
        /// dictionaries rebuilt.
        /// </summary>
        public void Copy (string DBCode ,ZENVIVOReport Dest)
        {   Copy(Dest);
            Dest.IsGn = IsGn;
            Dest.ScenVerType = ScenVerType;
            Dest.VersScenarios = VersScenarios.Select(id => id).ToList();
            Dest.RepMeasures = RepMeasures.Select(m => m.Clone()).ToList();
            Dest.MeasDicsFields = MeasDicsFields.ToDictionary(md => md.Key, md => md.Value.Select(v => v.Clone()).ToList());
            Dest.ReplSelection = ReplSelection.ToDictionary(rs => rs.Key, rs => rs.Value.Clone());
            Dest.MainMeasQDRCode = MainMeasQDRCode;
            Dest.SQL_manual = SQL_manual;
            Dest.SheetTable = SheetTable == null ? null :  SheetTable.Clone();
            Dest.SheetPivot = SheetPivot == null ? null : SheetPivot.Clone();
            // Working state is copied as well, except MainQueryBlock and PivotSourceData, which
            // keep whatever Dest holds.
            Dest.FieldFormats = FieldFormats.Select(f => (f.Item1, f.Item2)).ToList();
            // Block measures are cloned separately, so they are distinct objects from
            // Dest.RepMeasures; each SQL-part array is a new array.
            Dest.QueryBlocks = QueryBlocks.Select(s => (s.Item1, s.Item2.Select(d => (d.Item1, d.Item2)).ToList(), s.Item3.Select(m => m.Clone()).ToList(), s.Item4.Select(a => a).ToArray())).ToList();
            Dest.MeasInMainBlock = MeasInMainBlock.ToDictionary(i => i.Key, i => i.Value);

        }

      /// <summary>
      /// Returns a new report filled by Copy; DBCode is only passed through.
      /// </summary>
      private ZENVIVOReport Clone(string DBCode)
        { ZENVIVOReport Rep = new ZENVIVOReport();
            Copy(DBCode, Rep);
            return Rep;
        }
   }
}
