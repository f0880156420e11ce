/*
 * Builds and refreshes an Excel pivot table, and optionally a chart over it, in the active
 * workbook from a .NET DataTable. It also keeps the placement settings, which are written back
 * after each operation. SetPivot finds the previous table by the old settings' name, or finds or
 * creates the target sheet. It then turns the DataTable into an in-memory ADO recordset and either
 * creates a new external pivot cache or rebinds the existing one. UpdatePivotData rebinds data for
 * a table found by name, and UpdatePivotImage only re-lays out the table and then calls SetChart
 * when IsChart is set. The recordset is closed in a finally block once the cache has read it, and
 * failures come back as a nonzero code plus ErrMessage.
 */
using System;
using System.Data;
using System.Linq;

using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.ZENVIVOData
{
    /// <summary>
    /// Holds only strings, flags and numbers and no COM references, so an instance can be
    /// serialized and restored between sessions.
    /// </summary>
    [Serializable()]
    public class ZENVIVOSheetPivot
    {
        /// <summary>
        /// Key used to find the table across all sheets by exact match; SetPivot renames a reused
        /// table to this value.
        /// </summary>
        public string PivotTableName { get; set; } = null;
        public string PivotSheetName { get; set; } = null;
        public string ChartSheetName { get; set; } = null;
        public bool IsChart { get; set; } = false;
        /// <summary>
        /// PivotX is the row and PivotY the column of the table's top-left cell (used as
        /// Cells[PivotX, PivotY]), both 1-based, and both are overwritten with the table's real
        /// position after updates.
        /// </summary>
        public int PivotX { get; set; } = 1;
        public int PivotY { get; set; } = 1;
        /// <summary>
        /// ChartY is passed as the left offset and ChartX as the top offset when a chart object is
        /// added, and both are read back the same way; all four chart values are in points.
        /// </summary>
        public double ChartX { get; set; } = 1;
        public double ChartY { get; set; } = 300;
        public double ChartWidth { get; set; } = 400;
        public double ChartHeight { get; set; } = 300;

        public ZENVIVOSheetPivot()
        {
        }

        /// <summary>
        /// OldPivot carries the previously saved settings, so an existing table is still found
        /// under its old name after PivotTableName changes. Returns 0, or 9046 with a message on
        /// validation failure or exception; PvtSheet receives the sheet that holds the table.
        /// </summary>
        public int SetPivot(ZENVIVOSheetPivot OldPivot, DataTable SourceTable, out Excel.Worksheet PvtSheet, out string ErrMessage)
        {
            int Res = 0;
            ErrMessage = null;
            PvtSheet = null;
            Excel.Workbook WBook = Globals.ThisAddIn.Application.ActiveWorkbook;
            object ResultRecordset = null;

            if (string.IsNullOrWhiteSpace(PivotSheetName))
            {
                Res = 9046;
                ErrMessage = "Не задано наименование листа сводной таблицы";
                return Res;
            }

            if (string.IsNullOrWhiteSpace(PivotTableName))
            {
                Res = 9046;
                ErrMessage = "Не задано имя объекта сводной таблицы";
                return Res;
            }

            if (SourceTable == null || SourceTable.Columns.Count == 0)
            {
                Res = 9046;
                ErrMessage = "Не подготовлен источник данных сводной таблицы";
                return Res;
            }

            try
            {
                Excel.PivotTable PvtTable = null;
                Excel.PivotTable NewTable = null;
                // A null OldPivot or a blank old name skips the search, so a brand-new table is
                // created.
                string PreviousTableName = OldPivot == null ? null : OldPivot.PivotTableName;

                if (!string.IsNullOrWhiteSpace(PreviousTableName))
                {
                    // The table is reused on whatever sheet holds it, which may differ from
                    // PivotSheetName; that sheet is renamed further down.
                    foreach (Excel.Worksheet SourceSheet in WBook.Worksheets)
                    {
                        foreach (dynamic TableItem in SourceSheet.PivotTables())
                        {
                            Excel.PivotTable CurTable = (Excel.PivotTable)TableItem;
                            if (CurTable.Name.Equals(PreviousTableName))
                            {
                                PvtTable = CurTable;
                                PvtSheet = SourceSheet;
                                // This break leaves only the inner loop; the check below ends the
                                // outer one.
                                break;
                            }
                        }

                        if (PvtTable != null)
                        {
                            break;
                        }
                    }
                }

                // With no previous table, the sheet is matched by exact, case-sensitive name, and
                // NewSheet's return code becomes Res when it must be created.
                if (PvtSheet == null)
                {
                    foreach (Excel.Worksheet SourceSheet in WBook.Worksheets)
                    {
                        if (SourceSheet.Name.Equals(PivotSheetName))
                        {
                            PvtSheet = SourceSheet;
                            break;
                        }
                    }

                    if (PvtSheet == null)
                        Res = Globals.ThisAddIn.NewSheet(WBook, PivotSheetName, null, out PvtSheet, out ErrMessage);
                }
                else
                {
                    // Renaming keeps the table where it is and makes its sheet carry the
                    // configured name.
                    if (!PvtSheet.Name.Equals(PivotSheetName))
                        PvtSheet.Name = PivotSheetName;
                }

                // A nonzero code from NewSheet skips all pivot work, and that code and message are
                // returned.
                if (Res == 0 && PvtSheet != null)
                {
                    ResultRecordset = CreateAdoRecordset(SourceTable);

                    if (PvtTable == null)
                    {
                        // A new external cache is fed the recordset and the table is placed at the
                        // configured cell. Only new tables get their totals switched off, so a
                        // reused table keeps its totals layout.
                        Excel.PivotCache NewCache = WBook.PivotCaches().Add(SourceType: Excel.XlPivotTableSourceType.xlExternal);
                        NewCache.Recordset = ResultRecordset;
                        NewTable = NewCache.CreatePivotTable(PvtSheet.Cells[PivotX, PivotY], PivotTableName);
                        DisablePivotTotals(NewTable);
                        NewTable.SaveData = true;
                    }
                    else
                    {
                        // The existing cache is rebound first so Refresh reloads from the new
                        // recordset, and Update then redraws with the current field layout.
                        NewTable = PvtTable;
                        Excel.PivotCache TargetCache = NewTable.PivotCache();
                        TargetCache.Recordset = ResultRecordset;
                        NewTable.SaveData = true;
                        TargetCache.Refresh();
                        NewTable.Update();
                        if (!NewTable.Name.Equals(PivotTableName))
                            NewTable.Name = PivotTableName;

                        // The table is not moved; the settings follow it instead. Example: a table
                        // now starting at E3 while PivotX=1 and PivotY=1 gives PivotX=3 and
                        // PivotY=5.
                        if (NewTable.TableRange2.Row != PivotX || NewTable.TableRange2.Column != PivotY)
                        {
                            PivotX = NewTable.TableRange2.Row;
                            PivotY = NewTable.TableRange2.Column;
                        }
                    }
                }
            }
            catch (Exception E)
            {
                Res = 9046;
                ErrMessage = "Ошибка вставки сводной таблицы в лист: " + E.Message;
            }
            finally
            {
                // Runs on success and on failure, after the cache has already taken the rows; a
                // null recordset is ignored.
                CloseAdoRecordset(ResultRecordset);
            }

            return Res;
        }

        /// <summary>
        /// Refreshes data for a table found by PivotTableName on any sheet and never creates sheets
        /// or tables. Unlike SetPivot, it always rewrites PivotX/PivotY. Returns 0, or 9046 on an
        /// empty source, a missing table or an exception.
        /// </summary>
        public int UpdatePivotData(DataTable SourceTable, out Excel.Worksheet PvtSheet, out string ErrMessage)
        {
            int Res = 0;
            ErrMessage = null;
            PvtSheet = null;
            object ResultRecordset = null;

            if (SourceTable == null || SourceTable.Columns.Count == 0)
            {
                Res = 9046;
                ErrMessage = "Не подготовлен источник данных сводной таблицы";
                return Res;
            }

            Excel.PivotTable PvtTable = FindPivotTable(out PvtSheet);

            if (PvtTable == null)
            {
                Res = 9046;
                ErrMessage = "Сводная таблица '" + PivotTableName + "' не найдена";
                return Res;
            }

            try
            {
                ResultRecordset = CreateAdoRecordset(SourceTable);
                Excel.PivotCache TargetCache = PvtTable.PivotCache();
                TargetCache.Recordset = ResultRecordset;
                PvtTable.SaveData = true;
                TargetCache.Refresh();
                PvtTable.Update();
                PivotX = PvtTable.TableRange2.Row;
                PivotY = PvtTable.TableRange2.Column;
            }
            catch (Exception E)
            {
                Res = 9046;
                ErrMessage = "Ошибка обновления данных сводной таблицы: " + E.Message;
            }
            finally
            {
                CloseAdoRecordset(ResultRecordset);
            }

            return Res;
        }

        /// <summary>
        /// Re-lays out the table from its current cache without loading new data, then rebuilds the
        /// chart when IsChart is set. Exceptions give 9047, a missing table gives 9046.
        /// </summary>
        public int UpdatePivotImage(out Excel.Worksheet PvtSheet, out Excel.Worksheet ChartSheet, out string ErrMessage)
        {
            int Res = 0;
            ErrMessage = null;
            ChartSheet = null;

            Excel.PivotTable PvtTable = FindPivotTable(out PvtSheet);

            if (PvtTable == null)
            {
                Res = 9046;
                ErrMessage = "Сводная таблица '" + PivotTableName + "' не найдена";
                return Res;
            }

            try
            {
                PvtTable.Update();
                PivotX = PvtTable.TableRange2.Row;
                PivotY = PvtTable.TableRange2.Column;

                // SetChart's code and message replace the result, so a chart failure is reported
                // even though the pivot update succeeded.
                if (IsChart)
                    Res = SetChart(PvtSheet, out ChartSheet, out ErrMessage);
            }
            catch (Exception E)
            {
                Res = 9047;
                ErrMessage = "Ошибка обновления изображения отчета: " + E.Message;
            }

            return Res;
        }

        /// <summary>
        /// Returns the first table in sheet order whose name equals PivotTableName, with its sheet.
        /// Returns null and leaves the sheet null when the name is blank or nothing matches.
        /// </summary>
        private Excel.PivotTable FindPivotTable(out Excel.Worksheet PvtSheet)
        {
            PvtSheet = null;

            if (string.IsNullOrWhiteSpace(PivotTableName))
                return null;

            Excel.Workbook WBook = Globals.ThisAddIn.Application.ActiveWorkbook;

            foreach (Excel.Worksheet SourceSheet in WBook.Worksheets)
            {
                foreach (dynamic TableItem in SourceSheet.PivotTables())
                {
                    Excel.PivotTable CurTable = (Excel.PivotTable)TableItem;
                    if (CurTable.Name.Equals(PivotTableName))
                    {
                        PvtSheet = SourceSheet;
                        return CurTable;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Turns off both grand totals and all 12 subtotal slots of every field's Subtotals array;
        /// a null table does nothing.
        /// </summary>
        private static void DisablePivotTotals(Excel.PivotTable PvtTable)
        {
            if (PvtTable == null)
                return;

            PvtTable.RowGrand = false;
            PvtTable.ColumnGrand = false;

            foreach (dynamic FieldItem in PvtTable.PivotFields())
            {
                Excel.PivotField Field = (Excel.PivotField)FieldItem;
                for (int funcIdx = 1; funcIdx <= 12; funcIdx++)
                    Field.Subtotals[funcIdx] = false;
            }
        }

        /// <summary>
        /// Creates the recordset late-bound through its ProgID, so no ADODB reference is needed. A
        /// missing registration throws, and the callers' try blocks turn that into an error code.
        /// The client-side cursor keeps all rows in memory with no connection. Example: a string
        /// column Name and a decimal column Sum become a wide-text field of 4000 and a numeric
        /// field with precision 28 and scale 10.
        /// </summary>
        private static object CreateAdoRecordset(DataTable SourceTable)
        {
            Type RecordsetType = Type.GetTypeFromProgID("ADODB.Recordset");
            if (RecordsetType == null)
                throw new InvalidOperationException("Компонент ADODB.Recordset недоступен");

            dynamic Res = Activator.CreateInstance(RecordsetType);
            Res.CursorLocation = 3; // adUseClient
            for (int colIdx = 0; colIdx < SourceTable.Columns.Count; colIdx++)
            {
                DataColumn Column = SourceTable.Columns[colIdx];
                int FieldType = GetAdoFieldType(Column.DataType);
                // Strings and every unmapped type become variable wide text of up to 4000
                // characters; other types pass 0 as the defined size.
                if (FieldType == 202) // adVarWChar
                    Res.Fields.Append(Column.ColumnName, FieldType, 4000, 32); // adFldMayBeNull
                else
                    Res.Fields.Append(Column.ColumnName, FieldType, 0, 32); // adFldMayBeNull

                // Precision 28 with scale 10 leaves 18 integer digits and 10 fractional digits.
                if (FieldType == 14) // adNumeric
                {
                    Res.Fields[colIdx].Precision = 28;
                    Res.Fields[colIdx].NumericScale = 10;
                }
            }

            Res.CursorType = 3; // adOpenStatic
            Res.LockType = 3; // adLockOptimistic
            // Opening with no source creates an empty recordset from the appended fields, so every
            // Append must come before this call.
            Res.Open();

            // Fields are filled by column index, matching the order they were appended in, and
            // each row is committed by Update before the next AddNew.
            foreach (DataRow DataRow in SourceTable.Rows)
            {
                Res.AddNew();
                for (int colIdx = 0; colIdx < SourceTable.Columns.Count; colIdx++)
                    Res.Fields[colIdx].Value = DataRow.IsNull(colIdx) ? DBNull.Value : DataRow[colIdx];
                Res.Update();
            }

            // Rewinds so the pivot cache reads from the first record; an empty table has no record
            // to move to.
            if (SourceTable.Rows.Count > 0)
                Res.MoveFirst();

            return Res;
        }

        /// <summary>
        /// Matches exact types only, so anything not listed, such as string, TimeSpan or byte[],
        /// maps to 202.
        /// </summary>
        private static int GetAdoFieldType(Type DataType)
        {
            if (DataType == typeof(bool))
                return 11; // adBoolean
            if (DataType == typeof(byte))
                return 17; // adUnsignedTinyInt
            if (DataType == typeof(short))
                return 2; // adSmallInt
            if (DataType == typeof(int))
                return 3; // adInteger
            if (DataType == typeof(long))
                return 20; // adBigInt
            if (DataType == typeof(float))
                return 4; // adSingle
            if (DataType == typeof(double))
                return 5; // adDouble
            if (DataType == typeof(decimal))
                return 14; // adNumeric
            if (DataType == typeof(DateTime))
                return 7; // adDate
            if (DataType == typeof(Guid))
                return 72; // adGuid

            return 202; // adVarWChar
        }

        /// <summary>
        /// Closes only a recordset that is not already closed, and swallows any error so cleanup in
        /// a finally block cannot replace the caller's result.
        /// </summary>
        private static void CloseAdoRecordset(object RecordsetObject)
        {
            if (RecordsetObject == null)
                return;

            try
            {
                dynamic Recordset = RecordsetObject;
                if (Recordset.State != 0) // adStateClosed
                    Recordset.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns 0 and does nothing when PvtSheet is null or PivotTableName is blank; a blank
        /// ChartSheetName gives 9047. The table is searched on PvtSheet only. The chart sheet is
        /// found by name or created, and its geometry is written back into the settings.
        /// </summary>
        public int SetChart(Excel.Worksheet PvtSheet, out Excel.Worksheet ChartSheet, out string ErrMessage)
        {
            int Res = 0;
            ErrMessage = null;
            ChartSheet = null;

            if (PvtSheet == null || string.IsNullOrWhiteSpace(PivotTableName))
                return 0;

            if (string.IsNullOrWhiteSpace(ChartSheetName))
            {
                Res = 9047;
                ErrMessage = "Не задано наименование листа диаграммы";
                return Res;
            }

            try
            {
                Excel.PivotTable pivotTable = null;

                foreach (dynamic table in PvtSheet.PivotTables())
                {
                    Excel.PivotTable currentTable = (Excel.PivotTable)table;
                    if (currentTable.Name.Equals(PivotTableName))
                    {
                        pivotTable = currentTable;
                        break;
                    }
                }

                if (pivotTable == null)
                {
                    Res = 9047;
                    ErrMessage = "Сводная таблица '" + PivotTableName + "' не найдена";
                    return Res;
                }

                Excel.Workbook WBook = Globals.ThisAddIn.Application.ActiveWorkbook;

                foreach (Excel.Worksheet sheet in WBook.Worksheets)
                {
                    if (sheet.Name.Equals(ChartSheetName))
                    {
                        ChartSheet = sheet;
                        break;
                    }
                }

                if (ChartSheet == null)
                    Res = Globals.ThisAddIn.NewSheet(WBook, ChartSheetName, null, out ChartSheet, out ErrMessage);

                if (Res == 0 && ChartSheet != null)
                {
                    Excel.ChartObject chartObject = null;

                    // Reuses the first chart object on the sheet, whatever it shows, and leaves
                    // its position and type as they are.
                    foreach (dynamic chartObj in ChartSheet.ChartObjects())
                    {
                        Excel.ChartObject tmpChartObject = (Excel.ChartObject)chartObj;
                        chartObject = tmpChartObject;
                        break;
                    }

                    if (chartObject == null)
                    {
                        // Arguments are left, top, width, height. Example with defaults: left 300,
                        // top 1, 400 wide and 300 high.
                        chartObject = ChartSheet.ChartObjects().Add(ChartY, ChartX, ChartWidth, ChartHeight);
                        chartObject.Chart.ChartType = Excel.XlChartType.xlColumnClustered;
                    }

                    // Rebinding on every call makes the chart follow the table's current extent;
                    // TableRange2 also covers page fields.
                    chartObject.Chart.SetSourceData(pivotTable.TableRange2);
                    // Read back so a chart the user moved or resized keeps that geometry in the
                    // saved settings.
                    ChartY = chartObject.Left;
                    ChartX = chartObject.Top;
                    ChartWidth = chartObject.Width;
                    ChartHeight = chartObject.Height;
                }
            }
            catch (Exception E)
            {
                Res = 9047;
                ErrMessage = "Ошибка вставки диаграммы в лист: " + E.Message;
            }

            return Res;
        }

        /// <summary>
        /// Copies all ten settings into Dest, which must not be null; every value is a string,
        /// number or flag, so nothing is shared afterwards except string references.
        /// </summary>
        public void Copy(ZENVIVOSheetPivot Dest)
        {
            Dest.PivotTableName = PivotTableName;
            Dest.PivotSheetName = PivotSheetName;
            Dest.ChartSheetName = ChartSheetName;
            Dest.IsChart = IsChart;
            Dest.PivotX = PivotX;
            Dest.PivotY = PivotY;
            Dest.ChartX = ChartX;
            Dest.ChartY = ChartY;
            Dest.ChartWidth = ChartWidth;
            Dest.ChartHeight = ChartHeight;
        }

        /// <summary>
        /// A new instance filled through Copy, holding settings only.
        /// </summary>
        public ZENVIVOSheetPivot Clone()
        {
            ZENVIVOSheetPivot Res = new ZENVIVOSheetPivot();
            Copy(Res);
            return Res;
        }
    }
}
