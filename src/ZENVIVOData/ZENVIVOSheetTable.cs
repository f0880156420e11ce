/*
 * Writes a DataTable into an Excel worksheet as a table object (ListObject), with a header row of
 * column names followed by the data rows. SheetTable_Set first looks for a table on the sheet
 * whose name matches the stored SheetTableName. If it finds one, the table keeps its top-left
 * position, is resized and has leftover cells cleared; otherwise the sheet's used range is wiped
 * and a new table is added at X, Y. Position, counts and the Excel range are kept on the instance
 * between calls, and Copy and Clone duplicate that state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.ZENVIVOData
{
  //------------------------------------------------------------------------
  // Класс описывает таблицу в листе
  [Serializable]
  public class ZENVIVOSheetTable
  {
    //----------------------------------------------------------------------
    // Конструктор класса
    public ZENVIVOSheetTable () 
    {
    }

    //----------------------------------------------------------------------
    // Вставка данных в лист листа книги Excel встроенным в лист объектом таблицы
    public int SheetTable_Set (string SheetTableName, Excel.Worksheet ExcelSheet, DataTable DtTable, List<(int, string)> FieldFormats, out string ErrMessage)
    {
      // Returns 0 on success, or 9045 when any Excel call throws; ErrMessage then holds the
      // exception text.
      int Res = 0;

      ErrMessage = null;
      if (DtTable != null && ExcelSheet != null)
      {
        try
        {
          // Ищем объект таблицы на листе
          Excel.ListObject SheetTable = null, TmpSheetTable;
          Excel.Range TmpTableRange = null;

          if ((SheetTable = this.GetSheetTableObject (ExcelSheet)) != null)
          {
            TmpTableRange = SheetTable.Range;
            // An existing table fixes the anchor: X takes its first row and Y its first column, so
            // the data is rewritten where the table already sits.
            X = TmpTableRange.Row;
            Y = TmpTableRange.Column;
            if (SheetTable.Name.Equals (SheetTableName, StringComparison.CurrentCultureIgnoreCase) == false)
              SheetTable.Name = SheetTableName;
          }

          this.SheetTableName = SheetTableName;
          this.RowCount = DtTable.Rows.Count;
          this.ColumnCount = DtTable.Columns.Count;

          // With X=1, Y=1, 3 rows and 4 columns the range is A1:D4, which is one header row plus
          // three data rows; with no columns it is null.
          this.TableRange = this.GetSheetTableRange (ExcelSheet);

          if (this.TableRange != null)
          {
            // Изменяем размер существующей таблицы или создаём новую
            if (SheetTable != null)
            {
              SheetTable.Resize (TableRange);
              TmpSheetTable = SheetTable;
              // An empty DataTable still gets a one-row body from GetSheetTableRange, and any old
              // body rows are deleted so that no stale data stays.
              if (RowCount == 0 && SheetTable.DataBodyRange != null && SheetTable.DataBodyRange.Rows.Count > 0)
                SheetTable.DataBodyRange.Rows.Delete ();

              // When the table shrank, cells of the old range below the new last row are cleared,
              // across the old width.
              if (TmpTableRange.Rows.Count > TableRange.Rows.Count)
              {
                ExcelSheet.Range [ExcelSheet.Cells [TableRange.Row + TableRange.Rows.Count, TmpTableRange.Column],
                                  ExcelSheet.Cells [TmpTableRange.Row + TmpTableRange.Rows.Count - 1, TmpTableRange.Column + TmpTableRange.Columns.Count - 1]].
                                  ClearContents ();
              }

              // Likewise, old columns to the right of the new width are cleared over the full old
              // height.
              if (TmpTableRange.Columns.Count > TableRange.Columns.Count)
              {
                ExcelSheet.Range [ExcelSheet.Cells [TmpTableRange.Row, TableRange.Column + TableRange.Columns.Count],
                                  ExcelSheet.Cells [TmpTableRange.Row + TmpTableRange.Rows.Count - 1, TmpTableRange.Column + TmpTableRange.Columns.Count - 1]].
                                  ClearContents ();
              }
            }

            else
            {
              try
              {
              // Each clearing step is wrapped on its own, so a failure in one does not stop the
              // others or the table creation.
              ExcelSheet.UsedRange.Validation.Delete ();
              }
              catch { };
              try
              {
              ExcelSheet.UsedRange.ClearFormats ();
              }
              catch { };
              try
              {
                ExcelSheet.UsedRange.ClearContents ();
              }
              catch { };

              // xlYes treats the first row of TableRange as the header, which matches the column
              // names written next.
              TmpSheetTable = ExcelSheet.ListObjects.Add (Excel.XlListObjectSourceType.xlSrcRange, TableRange, Type.Missing, Excel.XlYesNoGuess.xlYes, Type.Missing);
              TmpSheetTable.Name = this.SheetTableName;
            }

            // Вывод названий колонок
            object [,] arrayDt = new object [1, ColumnCount];

            for (int j = 0; j < ColumnCount; j++)
              arrayDt [0, j] = DtTable.Columns [j].ColumnName;
            // Column names go into row X as a single array assignment, which avoids one Excel call
            // per cell.
            Excel.Range range = ExcelSheet.Range [ExcelSheet.Cells [X, Y], ExcelSheet.Cells [X, Y + ColumnCount - 1]];

            range.Value = arrayDt;

            // Вывод данных
            object [,] array = new object [RowCount, ColumnCount];

            for (int i = 0; i < RowCount; i++)
            {
              for (int j = 0; j < ColumnCount; j++)
                array [i, j] = DtTable.Rows [i][j];
            }
            
            // Data starts one row below the header and is written only when rows exist, because
            // with RowCount 0 this range would reach back up to the header row.
            Excel.Range range1 = ExcelSheet.Range [ExcelSheet.Cells [X + 1, Y], ExcelSheet.Cells [X + RowCount, Y + ColumnCount - 1]];

            if (RowCount > 0)
              range1.Value = array;

            if (FieldFormats != null)
            {
              Excel.Range dataColumn;

              try
              {
                // Item1 is a zero-based column offset from Y, and Item2 is an Excel number format
                // applied to the data rows only; entries with an empty format are skipped, and
                // errors are ignored.
                for (int i = 0; i < FieldFormats.Count; i ++)
                {
                  if (string.IsNullOrEmpty (FieldFormats [i].Item2) == false)
                  {
                    dataColumn = ExcelSheet.Range [ExcelSheet.Cells [X + 1, Y + FieldFormats [i].Item1], ExcelSheet.Cells [X + RowCount, Y + FieldFormats [i].Item1]];
                    dataColumn.NumberFormat = FieldFormats [i].Item2;
                  }
                }
              }
              catch
              { }
            }

            // A count of zero is stored as 1, matching the single blank body row that the table
            // keeps.
            if (RowCount == 0)
              RowCount = 1;
          }
          else if (SheetTable != null && SheetTable.DataBodyRange != null && SheetTable.DataBodyRange.Rows.Count > 0)
            SheetTable.DataBodyRange.Rows.Delete ();
        }

        catch (Exception Exc)
        {
          Res = 9045;
          ErrMessage = "Ошибка вставки таблицы в лист: " + Exc.Message;
        }
      }
      else
      {
        // With a null sheet or table nothing is touched, the counts are zeroed and 0 is still
        // returned.
        RowCount = 0;
        ColumnCount = 0;
      }

      return Res;
    }

    //----------------------------------------------------------------------
    // Поиск диапазона таблицы в листе
    private Excel.Range GetSheetTableRange (Excel.Worksheet ExcelSheet)
    {
      // The end row is X + RowCount because row X holds the header.
      if (ExcelSheet != null && RowCount > 0 && ColumnCount > 0)
        return ExcelSheet.Range [ExcelSheet.Cells [X, Y], ExcelSheet.Cells [X + RowCount, Y + ColumnCount - 1]];
      else if (ExcelSheet != null && RowCount == 0 && ColumnCount > 0)
        return ExcelSheet.Range [ExcelSheet.Cells [X, Y], ExcelSheet.Cells [X + 1, Y + ColumnCount - 1]];
      else
        return null;
    }

    //----------------------------------------------------------------------
    // Поиск объекта таблицы в листе по имени
    private Excel.ListObject GetSheetTableObject (Excel.Worksheet ExcelSheet)
    {
      Excel.ListObject Res = null;

      foreach (Excel.ListObject Table in ExcelSheet.ListObjects)
      {
        // The name comparison ignores case, the same way the rename check in SheetTable_Set does,
        // and the first match wins.
        if (Table.Name.Equals (SheetTableName, StringComparison.CurrentCultureIgnoreCase) == true)
        {
          Res = Table;

          break;
        }
      }

      return Res;
    }

    //----------------------------------------------------------------------
    // Копирование объекта
    public void Copy (ZENVIVOSheetTable Dest)
    {
      Dest.SheetName = this.SheetName;
      Dest.SheetTableName = this.SheetTableName;
      Dest.X = this.X;
      Dest.Y = this.Y;
      Dest.RowCount = this.RowCount;
      Dest.ColumnCount = this.ColumnCount;
      // The Excel range reference is shared with Dest, not duplicated.
      Dest.TableRange = this.TableRange;
      Dest.IsHide = this.IsHide;
    }

    //----------------------------------------------------------------------
    // Клонирование объекта
    public ZENVIVOSheetTable Clone ()
    {
      ZENVIVOSheetTable Dest = new ZENVIVOSheetTable ();

      this.Copy (Dest);

      return Dest;
    }

    public string SheetName { get; set; } = null;
    public string SheetTableName { get; set; } = null;
    public int X { get; set; } = 1;
    public int Y { get; set; } = 1;
    public int RowCount { get; set; } = 0;
    public int ColumnCount { get; set; } = 0;
    /// <summary>
    /// The COM range is excluded from serialization, so a deserialized instance has a null
    /// TableRange until SheetTable_Set runs again.
    /// </summary>
    [NonSerialized]
    Excel.Range TableRange = null;
    public bool IsHide { get; set; } = true;
  }
}
