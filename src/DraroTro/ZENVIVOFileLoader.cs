/*
 * Loads and saves tabular data as CSV, Excel or JSON files at one folder, always addressed as Path
 * + "\\" + FileName. LoadFile and CreateFile pick a private reader or writer from a format string.
 * CSV and JSON go through StreamReader/StreamWriter with an optional encoding from
 * DefaultFunctions.GetEncoding. Excel goes through Office interop on the add-in's host application
 * (Globals.ThisAddIn). The folder is fixed at construction, while SetFileName retargets later
 * calls, so one instance can handle several files. Every method reports an int code (0 on success)
 * plus ErrMessage, and the helper methods also list, delete or bulk-delete files in the same
 * folder.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;

namespace ElveBex.DraroTro
{
    public class ZENVIVOFileLoader
    {
        /// <summary>
        /// This field shadows System.IO.Path inside the class, which is why GetFiles writes
        /// System.IO.Path in full.
        /// </summary>
        private string Path = null;
        private string FileName = null;

        public ZENVIVOFileLoader(string Path, string FileName)
        {
            this.Path = Path;
            this.FileName = FileName;
        }
        /// <summary>
        /// Only the file name changes; the folder stays as given to the constructor.
        /// </summary>
        public void SetFileName(string FileName)
        {
            this.FileName = FileName;
        }

        /// <summary>
        /// Format strings are matched exactly and case-sensitively. A JSON result comes back in
        /// JData and CSV/Excel results in Data, and the other out value stays null. An unrecognised
        /// format returns 1049.
        /// </summary>
        public int LoadFile(string DataFormat, string TxtEncoding, bool IsFirstRowHeader, String SepFixWidth, out DataTable Data, out JArray JData, out string ErrMessage)
        {
            int Ret = 0;
            ErrMessage = null;
            Data = null;
            JData = null;

            // Every reader and writer below treats a null encoding as "use the stream or File
            // default" by picking a constructor or overload without an encoding argument.
            Encoding encoding = DefaultFunctions.GetEncoding(TxtEncoding);

            switch (DataFormat)
            {
                case "CSV":
                    if (SepFixWidth == null)
                    {
                        SepFixWidth = ",";
                    }
                    Ret = LoadTextFileSplit(encoding, IsFirstRowHeader, SepFixWidth, out Data, out ErrMessage);
                    break;
                case "EXCEL":
                    Ret = LoadExcelFileInterop(IsFirstRowHeader, out Data, out ErrMessage);
                    break;
                case "JSON":
                    object obj;
                    // The document is deserialized as JArray, so a root that is not an array fails
                    // parsing and yields 9005. The cast runs only on success because obj stays
                    // null otherwise.
                    Ret = LoadJsonFile(encoding, typeof(JArray), out obj, out ErrMessage);
                    if (Ret == 0)
                        JData = (JArray)obj;
                    break;
                default:
                    Ret = 1049;
                    ErrMessage = "Не указан формат загрузки";
                    break;
            }
            return Ret;
        }
        /// <summary>
        /// JSON writes the DataTable through Newtonsoft's default serialization. An unrecognised
        /// format writes nothing and still returns 0.
        /// </summary>
        public int CreateFile(string DataFormat, string TxtEncoding,  bool IsFirstRowHeader, String SepFixWidth, DataTable Data, out string ErrMessage)
        {
            int Ret = 0;
            ErrMessage = null;


            Encoding encoding = DefaultFunctions.GetEncoding(TxtEncoding);

            switch (DataFormat)
            {
                case "CSV":
                    if (SepFixWidth == null)
                    {
                        SepFixWidth = ",";
                    }
                    Ret = CreateTextFileSplit(encoding,IsFirstRowHeader, SepFixWidth, Data, out ErrMessage);
                    break;
                case "EXCEL":
                    Ret = CreateExcelFileInterop(IsFirstRowHeader, Data, out ErrMessage);
                    break;
                case "JSON":
                    Ret = CreateJsonFile(encoding, Data, null, out ErrMessage);
                    break;
                default:
                    break;
            }
            return Ret;
        }
        /// <summary>
        /// Each line is split on the literal separator string with no quote handling, and empty
        /// fields are kept. Example: with Sep ";" the line a;b;;c gives four fields, the third
        /// empty.
        /// </summary>
        private int LoadTextFileSplit(Encoding encoding, bool IsFirstRowHeader, String Sep, out DataTable dt, out string ErrMessage)
        {
            int Ret = 0;
            ErrMessage = null;
            dt = null;


            try
            {
                // Both branches are identical except for the StreamReader constructor; with a null
                // encoding the reader uses its own default and BOM detection.
                if(encoding== null)
                using (StreamReader reader = new StreamReader(Path + "\\" + FileName))
                {
                    try
                    {

                        // The first line is read once and serves either as header names or as the
                        // first data row. On an empty file ReadLine returns null, Split throws,
                        // and the catch reports 1032.
                        string[] Cols = reader.ReadLine().Split(new string[] { Sep }, StringSplitOptions.None);

                        string[] RowIn = null;

                        int ncols = Cols.Count();
                        if (ncols > 0)
                        {
                            dt = new DataTable();
                            DataRow Row;
                            if (IsFirstRowHeader)
                            {
                                // Duplicate header names make Columns.Add throw, which also ends
                                // as 1032.
                                foreach (string col in Cols)
                                    dt.Columns.Add(col);
                            }
                            else
                            {
                                // Without a header, columns are named with the literal prefix plus
                                // a zero-based index.
                                for (int i = 0; i < ncols; i++)
                                    dt.Columns.Add("Поле" + i.ToString());
                            }
                           
                            // When there is no header, this flag makes the first pass reuse the
                            // already-split first line as a data row before any further lines are
                            // read.
                            var FirsRowretY = !IsFirstRowHeader;
                            while (FirsRowretY || !reader.EndOfStream)
                            {
                                if (FirsRowretY)
                                    RowIn = Cols;
                                else
                                    RowIn = reader.ReadLine().Split(new string[] { Sep }, StringSplitOptions.None);

                                Row = dt.NewRow();

                                // A short line leaves its trailing cells DBNull and extra fields
                                // are dropped. Example: with 3 columns, "x,y" fills two cells and
                                // "x,y,z,w" ignores w.
                                for (int i = 0; i < Cols.Length && i < RowIn.Length; i++)
                                {
                                    Row[i] = RowIn[i];
                                }

                                // A blank line splits to one empty string, so it still adds a row
                                // whose first cell is "".
                                dt.Rows.Add(Row);
                                FirsRowretY = false;
                            }
                        }
                        else
                        {
                            Ret = 1031;
                            ErrMessage = "В первой строке файла нет данных";
                        }

                    }
                    catch (Exception Exc)
                    {
                        Ret = 1032;
                        ErrMessage = " Ошибка загрузки файла: " + Exc.Message;
                    }
                }
                else
                   using (StreamReader reader = new StreamReader(Path + "\\" + FileName,encoding))
                {
                    try
                    {

                        string[] Cols = reader.ReadLine().Split(new string[] { Sep }, StringSplitOptions.None);

                        string[] RowIn = null;

                        int ncols = Cols.Count();
                        if (ncols > 0)
                        {
                            dt = new DataTable();
                            DataRow Row;
                            if (IsFirstRowHeader)
                            {
                                foreach (string col in Cols)
                                    dt.Columns.Add(col);
                            }
                            else
                            {
                                for (int i = 0; i < ncols; i++)
                                    dt.Columns.Add("Поле" + i.ToString());
                            }
                         
                            var FirsRowretY = !IsFirstRowHeader;
                            while (FirsRowretY || !reader.EndOfStream)
                            {
                                if (FirsRowretY)
                                    RowIn = Cols;
                                else
                                    RowIn = reader.ReadLine().Split(new string[] { Sep }, StringSplitOptions.None);

                                Row = dt.NewRow();
                                for (int i = 0; i < ncols && i < RowIn.Length; i++)
                                {
                                    Row[i] = RowIn[i];
                                }

                                dt.Rows.Add(Row);
                                FirsRowretY = false;
                            }
                        }
                        else
                        {
                            Ret = 1031;
                            ErrMessage = "В первой строке файла нет данных";
                        }

                    }
                    catch (Exception Exc)
                    {
                        Ret = 1032;
                        ErrMessage = " Ошибка загрузки файла: " + Exc.Message;
                    }
                }
            }
            catch (Exception Exc)
            {
                // This outer catch covers failures opening the file, such as a missing folder or
                // file, with the same code 1032.
                Ret = 1032;
                ErrMessage = " Ошибка загрузки файла: " + Exc.Message;
            }
            return Ret;

        }
        /// <summary>
        /// Opens the workbook read-only in the host Excel instance and reads only the first
        /// worksheet. Each cell's displayed Text becomes a string value, so numbers and dates
        /// arrive formatted as shown rather than typed.
        /// </summary>
        private int LoadExcelFileInterop(bool IsFirstRowHeader, out DataTable dt, out string ErrMessage)
        {
            int Ret = 0;
            ErrMessage = null;
            dt = null;

            Microsoft.Office.Interop.Excel.Workbook NewWorkbook = null;

            

            try
            {
                NewWorkbook = Globals.ThisAddIn.Application.Workbooks.Open(Path + "\\" + FileName, Type.Missing, true);
                
                try
                {
                    var exlSheet = (Microsoft.Office.Interop.Excel.Worksheet)NewWorkbook.Worksheets[1];
                    DataRow Row;

                    // Row and column counts come from UsedRange, while the loops below index cells
                    // starting at row 1, column 1.
                    var nRows = exlSheet.UsedRange.Rows.Count;
                    var nCols = exlSheet.UsedRange.Columns.Count;

                    dt = new DataTable();
                    int introw = 1;

                    if (IsFirstRowHeader)
                    {
                        for (var color = 1; color <= nCols; color++)
                        {
                            dt.Columns.Add(exlSheet.Cells[1, color].Text);
                        }
                        // With a header, data starts at sheet row 2; otherwise at row 1 with
                        // columns F1, F2, ….
                        introw = 2;
                    }
                    else
                    {
                        for (var color = 1; color <= nCols; color++)
                            dt.Columns.Add("F" + color.ToString());
                        introw = 1;
                    }




                    // Rows run from introw through nRows inclusive, and each cell is a separate
                    // COM read.
                    for (int rownum = introw; rownum < nRows + 1; rownum++)
                    {
                        Row = dt.NewRow();
                        for (var color = 1; color <= nCols; color++)
                        {
                            Row[color - 1] = exlSheet.Cells[rownum, color].Text;
                        }
                        dt.Rows.Add(Row);
                    }


                }
                catch (Exception Exc)
                {
                    Ret = 1034;
                    ErrMessage = "Ошибка загрузки из MS Excel файла" + Exc.Message;

                }
                // The inner catch swallows read errors, so the workbook is closed even after a
                // failed read. If Open itself throws, the outer catch handles it and no Close is
                // attempted.
                NewWorkbook.Close();
            }
            catch (Exception Exc)
            {
                Ret = 1034;
                ErrMessage = "Ошибка загрузки из MS Excel файла"  + Exc.Message;
            }


            return Ret;

        }

        /// <summary>
        /// Reads the whole file into one string, then deserializes it: untyped when ObjType is
        /// null, otherwise into ObjType. Only parse errors become 9005; opening the reader sits
        /// outside the try, so a missing file throws to the caller.
        /// </summary>
        public int LoadJsonFile(Encoding encoding,Type ObjType, out object Obj, out string ErrMessage)
        {
            int Ret = 0;
            ErrMessage = null;
            Obj = null;
           


            if(encoding==null)
            using (StreamReader reader = new StreamReader(Path + "\\" + FileName))
            {
                string json = reader.ReadToEnd();
                try
                {
                    if (ObjType == null)
                        Obj = JsonConvert.DeserializeObject(json);
                    else
                        Obj = JsonConvert.DeserializeObject(json, ObjType);
                }
                catch (Exception e)
                {
                    Ret = 9005;
                    ErrMessage = "Ошибка разбора Json" + Environment.NewLine + e.Message;
                }
            }
            else 
            using (StreamReader reader = new StreamReader(Path + "\\" + FileName,encoding))
                {
                string json = reader.ReadToEnd();
                try
                {
                    if (ObjType == null)
                        Obj = JsonConvert.DeserializeObject(json);
                    else
                        Obj = JsonConvert.DeserializeObject(json, ObjType);
                }
                catch (Exception e)
                {
                    Ret = 9005;
                    ErrMessage = "Ошибка разбора Json" + Environment.NewLine + e.Message;
                }
            }


                return Ret;
        }


        /// <summary>
        /// Does nothing and returns 0 unless Path, FileName and at least one column are set. The
        /// workbook comes from ThisAddIn.CreateExcelFile; all values go into one object[,] array
        /// and are written with a single Range assignment.
        /// </summary>
        private int CreateExcelFileInterop(bool IsFirstRowHeader, DataTable dt, out string ErrMessage)
        {
            int Ret = 0;
            ErrMessage = null;



            int ncol = dt.Columns.Count;
            int nrow = dt.Rows.Count;

            if (!(Path == null || FileName == null || ncol == 0))
            {
                Microsoft.Office.Interop.Excel.Workbook NewWorkbook;

                if ((Ret = Globals.ThisAddIn.CreateExcelFile(Path, FileName, out NewWorkbook, out ErrMessage)) == 0)
                {

                    // Example: 10 rows, 3 columns and a header give an 11×3 array written to
                    // A1:C11.
                    object[,] arr = new object[nrow + (IsFirstRowHeader ? 1 : 0), ncol];

                    int i = 0;

                    if (IsFirstRowHeader)
                    {
                        for (var j = 0; j < ncol; j++)
                        {
                            arr[i, j] = dt.Columns[j].ColumnName;
                        }
                        i++;
                    }

                    foreach (DataRow Row in dt.Rows)
                    {
                        for (var j = 0; j < ncol; j++)
                        {
                            arr[i, j] = Row[j];
                        }
                        i++;
                    }

                    var xlWorksheet = (Microsoft.Office.Interop.Excel.Worksheet)NewWorkbook.Sheets[1];

                    try
                    {
                        xlWorksheet.Range[xlWorksheet.Cells[1, 1], xlWorksheet.Cells[nrow + (IsFirstRowHeader ? 1 : 0), ncol]].Value = arr;
                    }
                    catch (Exception E)
                    {
                        Ret = 1039;
                        ErrMessage = "Ошибка создания Excel файла:" + E.Message;
                    }

                    // Ret and ErrMessage after this line are those of the save. The workbook is
                    // then closed with false passed to CloseExclWorkBk.
                    Ret = Globals.ThisAddIn.SaveExclWorkBk(NewWorkbook, out ErrMessage);
                    Globals.ThisAddIn.CloseExclWorkBk(NewWorkbook,false);
                }
            }


            return Ret;
        }
        /// <summary>
        /// Writes an optional header line of column names, then one line per row by joining
        /// ItemArray values with Sep. Example: a row {1, "a", DBNull} with Sep ";" becomes "1;a;".
        /// Values that contain Sep are written as they are.
        /// </summary>
        private int CreateTextFileSplit(Encoding encoding, bool IsFirstRowHeader, String Sep, DataTable dt, out string ErrMessage)
        {
            int Ret = 0;
            ErrMessage = null;

            int ncol = dt.Columns.Count;
            int nrow = dt.Rows.Count;



            // Without folder, name, columns or a non-empty separator, nothing is written and 0 is
            // returned.
            if (!(Path == null || FileName == null || ncol == 0 || Sep == null || Sep.Length==0))
                try
                {

                    if(encoding == null)
                    using (StreamWriter Writer = new StreamWriter(Path + "\\" + FileName))
                    {
                        try
                        {
                            if (IsFirstRowHeader)
                                Writer.WriteLine(string.Join(Sep,dt.Columns.Cast<DataColumn>().Select(c=>c.ColumnName).ToArray<string>()));

                            foreach (DataRow Row in dt.Rows)
                                Writer.WriteLine(string.Join(Sep, Row.ItemArray));

                        }
                        catch (Exception Exc)
                        {
                            Ret = 1041;
                            ErrMessage = "Ошибка формирования файла: " + Exc.Message;

                        }
                    }
                    else
                    using (StreamWriter Writer = new StreamWriter(Path + "\\" + FileName,false,encoding))
                    {
                        try
                        {
                            if (IsFirstRowHeader)
                                Writer.WriteLine(string.Join(Sep, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray<string>()));

                            foreach (DataRow Row in dt.Rows)
                                Writer.WriteLine(string.Join(Sep, Row.ItemArray));

                        }
                        catch (Exception Exc)
                        {
                            Ret = 1041;
                            ErrMessage = "Ошибка формирования файла: " + Exc.Message;

                        }
                    }

                }
                catch (Exception Exc)
                {
                    // 1039 marks failures creating or opening the writer, while 1041 marks
                    // failures while writing lines.
                    Ret = 1039;
                    ErrMessage = "Ошибка создания файла: " + Exc.Message;

                }


            return Ret;
        }

        /// <summary>
        /// Any existing file is deleted before serialization, so on a 9021 result nothing is
        /// written and the old file no longer exists. With ObjType the typed SerializeObject
        /// overload is used, otherwise the plain one.
        /// </summary>
        public int CreateJsonFile(Encoding encoding, object obj, Type ObjType, out string ErrMessage)
        {
            int Ret = 0;
            ErrMessage = null;



            try
            {

                if (File.Exists(Path + "\\" + FileName))
                    File.Delete(Path + "\\" + FileName);

                string resultJson = null;
                try
                {
                    if (ObjType != null)
                        resultJson = JsonConvert.SerializeObject(obj, ObjType, new JsonSerializerSettings());
                    else
                        resultJson = JsonConvert.SerializeObject(obj);
                }
                catch (Exception e)
                {
                    Ret = 9021;
                    ErrMessage = "Ошибка формирования Json: " + e.Message;
                }

                if (resultJson != null)
                {
                    // Without an encoding, File.WriteAllText writes UTF-8 without a byte order
                    // mark.
                    if (encoding == null)
                        File.WriteAllText(Path + "\\" + FileName, resultJson);
                    else
                        File.WriteAllText(Path + "\\" + FileName, resultJson, encoding);
                }
            }
            catch (Exception e)
            {
                Ret = 1041;
                ErrMessage = "Ошибка формирования файла: " + e.Message;
            }

            return Ret;
        }

        /// <summary>
        /// Returns bare file names, without folder, of the folder's top-level files only;
        /// subfolders are not searched.
        /// </summary>
        public int GetFiles(out string[] Files, out string ErrMessage)
        {
            int Ret = 0;

            ErrMessage = null;
            Files = null;

            try
            {
                Files = Directory.GetFiles(Path);
                if (Files != null)
                    Files = Files.Select(f => System.IO.Path.GetFileName(f)).ToArray();
            }
            catch (Exception E)
            {
                Ret = 9028;
                ErrMessage = "Ошибка считываня файлов: " + E.Message;

            }

            return Ret;
        }

        /// <summary>
        /// Deletes the names in list order; the first exception stops the loop, and files already
        /// deleted stay deleted. A null list throws inside the try and yields 9030.
        /// </summary>
        public int DeleteFiles(List<string> Files, out string ErrMessage)
        {
            int Ret = 0;

            ErrMessage = null;
            

            try
            {
                foreach (string Name in Files)
                    File.Delete(Path +"\\"+Name);
            }
            catch (Exception E)
            {
                Ret = 9030;
                ErrMessage = "Ошибка удаления файла:" + E.Message;

            }

            return Ret;
        }
        /// <summary>
        /// Deletes the current FileName. File.Delete does not throw for a file that is absent from
        /// an existing folder, so that case returns 0.
        /// </summary>
        public int DeleteFile(out string ErrMessage)
        {
            int Ret = 0;

            ErrMessage = null;


            try
            {
               File.Delete(Path + "\\" + FileName);
            }
            catch (Exception E)
            {
                Ret = 9030;
                ErrMessage = "Ошибка удаления файла '"+FileName+"':" + E.Message;

            }

            return Ret;
        }



    }
}
