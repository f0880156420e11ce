/*
 * Moves model data to an external Python program and reads its results back into a DataTable.
 * CreateDictionaryOutData turns measure rows into typed dictionaries in PyData and saves each
 * measure's key columns in DicTblFldToDicTuple. AddAreaDicSelsForPy and AddAreaAxisElemForPy
 * gather selection codes and axis header tuples. CreateJsonInData bundles these with the program
 * text into a payload that CreateOutFile can write as JSON. StartPythonProcess runs the
 * interpreter, and ReadInFile parses the file it leaves. ReFillDtTableInData rebuilds the table
 * from that JSON using the saved column indexes, so it must follow CreateDictionaryOutData on the
 * same instance.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Data;

using Npgsql;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System.Net.Http;

using ElveBex.OthForms;


 namespace ElveBex.DraroTro
{
    /// <summary>
    /// Holds the state of one Python run. The constructor fixes the mode: web address, or desktop
    /// interpreter with two exchange files. The Create and Add methods fill the data collections,
    /// and the process handlers fill the output buffers. Nothing in the class ever clears these
    /// collections or buffers, so a second use of the same object builds on what the first one
    /// left. Selections and axis lists grow, a measure's dictionary is replaced, and output text is
    /// appended after earlier output.
    /// </summary>
    public class ZenviVoPython
    {
        /// <summary>
        /// Model given to the constructor. CreateDictionaryOutData reads measure metadata and
        /// dimension lists through it. ReFillDtTableInData, AddAreaDicSelsForPy and
        /// AddAreaAxisElemForPy declare their own FModel parameter, which hides this field inside
        /// those methods, so they use whatever model the caller passes.
        /// </summary>
        private ZenviVoFullModel FModel;
        /// <summary>
        /// OutPthFileName is the file CreateOutFile writes, and it is passed to the interpreter as
        /// the second quoted argument. InPthFileName is the file ReadInFile reads, passed as the
        /// third argument. Both stay null in web mode, and that turns CreateOutFile and ReadInFile
        /// into calls that return 0 without touching disk. PyWebAddrPrgName holds a full address in
        /// web mode but only the bare program name in desktop mode. PrgPath is set only in desktop
        /// mode.
        /// </summary>
        private string OutPthFileName = null, InPthFileName = null, PyWebAddrPrgName, PrgPath, PyPrgText;
        /// <summary>
        /// Maps a measure identifier to the typed dictionary built for it. The key is a string when
        /// the measure has one key dimension, and a string ValueTuple of 2 to 11 parts when it has
        /// more. The value type follows the measure type. The field is typed object because the
        /// generic type differs per measure. CreateJsonInData serializes the whole map as the
        /// PyData entry.
        /// </summary>
        private Dictionary<string, object> PyData = new Dictionary<string, object>();
        /// <summary>
        /// Outer key is a dictionary's FormulaIdent. The inner map goes from an area's general
        /// identifier, or a saved selection's FormulaIdent, to the element codes it selects.
        /// AddAreaDicSelsForPy fills it and CreateJsonInData sends it as PySels.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>> DicSelsForPy = 
                new Dictionary<string, Dictionary<string, List<string>>>();
        /// <summary>
        /// Header key strings per area and axis, keyed as "(AreaIdent,H)" for the X axis or
        /// "(AreaIdent,V)" for the Y axis. AddAreaAxisElemForPy fills it and CreateJsonInData sends
        /// it as PyAxisElem.
        /// </summary>
        private Dictionary<string, List<string>> AreaAxisElemForPy = new Dictionary<string, List<string>>();
        /// <summary>
        /// Maps a measure identifier to 12 column indexes of its key dimensions in the table given
        /// to CreateDictionaryOutData, with unused slots set to -1. ReFillDtTableInData uses it in
        /// two ways. It acts as a filter, since measures without an entry are skipped, and it sends
        /// tuple parts back to the same columns they came from.
        /// </summary>
        private Dictionary<string, int[]> DicTblFldToDicTuple = new Dictionary<string, int[]>();

        /// <summary>
        /// Set once in the constructor from the task action's IsWebPy flag. It decides whether file
        /// paths or a service address are prepared.
        /// </summary>
        public bool IsWebPyton;
        /// <summary>
        /// Options read from the PyParameters setting. The constructor guarantees it is non-null.
        /// StartPythonProcess reads the desktopprg key from it to choose the launcher placed first
        /// on the command line.
        /// </summary>
        public Dictionary<string, string> PyParameters = null;
        /// <summary>
        /// Collects standard output lines when StartPythonProcess runs without a monitor;
        /// GetResultData returns it. It is never cleared, so output from a second run is appended
        /// after the first.
        /// </summary>
        public StringBuilder OutputResultData = new StringBuilder(); 
        /// <summary>
        /// Collects standard error text for GetProcessError and IsPyError. Lines are appended
        /// without separators.
        /// </summary>
        private StringBuilder ErrResult = new StringBuilder();

        /// <summary>
        /// Copies the model and program text, loads the optional parameters, then chooses the mode.
        /// Web mode builds the service address and leaves both file paths null. Desktop mode
        /// records the working directory, makes sure the TEMP exchange folder exists, and derives
        /// the two file paths inside it.
        /// </summary>
        public ZenviVoPython(ZenviVoFullModel FModel, ZenvivoTaskAction TaskAction)
        {
            this.FModel = FModel;
            // Program text is kept only to be sent as the PyPrgText entry of CreateJsonInData.
            this.PyPrgText = TaskAction.PyPrgText;
            try
            {
                // A missing or empty setting deserializes to null, which the ?? turns into an
                // empty dictionary. Malformed JSON throws and is caught below. In every case later
                // TryGetValue calls need no null check.
                PyParameters = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                    Properties.Settings.Default.PyParameters) ?? new Dictionary<string, string>();
            }
            catch
            {
                // Any deserialization failure, such as text that is not a string-to-string JSON
                // object, ends here with no message. The run continues with default parameters.
                PyParameters = new Dictionary<string, string>();
            }
            // The assignment inside the condition stores the flag and branches on it in one step.
            // The address is the configured Python base, a slash, then the program name; for
            // example, base B and name calc give B/calc.
            if (this.IsWebPyton = TaskAction.IsWebPy)
                PyWebAddrPrgName = Globals.ThisAddIn.ClntParameters.baseUrlPython + "/" + TaskAction.PyWebResPrgName; 
            else
            {
                // Working directory for the interpreter process, and parent of the TEMP exchange
                // folder built below.
                PrgPath = Globals.ThisAddIn.ClntParameters.PrgPath;
                // In desktop mode the name is stored unchanged and goes into the first quoted
                // argument of the command line.
                this.PyWebAddrPrgName = TaskAction.PyWebResPrgName;
                // The backslash separators make these Windows-style paths. If PrgPath were null,
                // concatenation would still produce "\TEMP", a folder relative to the current
                // drive.
                string InOutPath = PrgPath + @"\TEMP";
                // The folder is created only when missing. If creation fails the failure is
                // swallowed, and the missing folder surfaces later as 9010 from CreateOutFile or
                // 9011 from ReadInFile.
                if (!Directory.Exists(InOutPath))
                {
                    try
                    {
                        Directory.CreateDirectory(InOutPath);
                    }
                    catch { }
                }
                // A name supplied by the task is used as is; otherwise a fresh GUID is used, and
                // the extension is appended in both cases. Example: PrgPath C:\P with OutFile null
                // gives C:\P\TEMP\<guid>.out.
                OutPthFileName = InOutPath + @"\" + (TaskAction.OutFile ?? Guid.NewGuid().ToString()) + ".out";
                // Same rule for the file ReadInFile reads. A second GUID is drawn here, so without
                // task-supplied names the two files have unrelated names.
                InPthFileName = InOutPath + @"\" + (TaskAction.InFile ?? Guid.NewGuid().ToString()) + ".in";
            }
        }
        
        /// <summary>
        /// Converts the rows of OutDtTable into one typed dictionary per measure and stores it in
        /// PyData. DataFieldName names the value column, and the column right after it must hold
        /// the measure identifier. DimsMapping gives, per dimension code, the column name holding
        /// that dimension's element (Item1). IsNullValue decides whether DBNull values become type
        /// defaults or are left out. The return value is 0, or 1050 if any row failed to convert.
        /// </summary>
        public int CreateDictionaryOutData(DataTable OutDtTable, string DataFieldName, 
                                           Dictionary<string, (string, bool, string)> DimsMapping,
                                           bool IsNullValue, out string ErrMessage)
        {
            // Stays 0 unless a conversion throws. Once it is set to 1050 it is never reset, so a
            // single bad row marks the whole call while the other rows still load.
            int ErrCode = 0;
            ErrMessage = null;
            int ind;
            // A null table, a null field name or a missing column returns 0 with a null message
            // and leaves PyData untouched. ind is captured in the same test so the measure column
            // can be found from it.
            if (OutDtTable != null && DataFieldName != null && (ind = OutDtTable.Columns.IndexOf(DataFieldName)) >= 0)
            {
                // The measure column is found by position: the one right after the value column.
                // Example: for columns Value, Meas, Region with DataFieldName "Value", ind is 0
                // and measures are read from column 1. The layout therefore has to keep these two
                // columns adjacent.
                string MeasFieldName = OutDtTable.Columns[ind + 1].ColumnName;
                // Sorting by measure groups all rows of one measure together. The per-measure
                // setup below then runs once per measure, and Dict, Inds and NDims stay valid for
                // the rows that follow. If rows of two measures were interleaved, each change of
                // measure would build a new dictionary and replace the earlier one in PyData.
                var oRows = OutDtTable.AsEnumerable()
                .OrderBy(row => row[MeasFieldName]);
                // LastMeas holds the measure of the previous row and marks group boundaries.
                // LastMeasType selects both the dictionary value type and the conversion used for
                // each row.
                string LastMeasType = null, LastMeas = null, MeasIdnt;
                int c, MeasId, GnId;
                // Inds and Dict are set on the first row of each measure and reused for the rows
                // after it.
                int[] Inds = null;
                object Dict = null;
                List<string> l;
                (string, bool, string) map;
                Type ElType;

                // Code of the measure dimension itself. It is skipped when building keys, because
                // each measure already gets a dictionary of its own.
                string MeasCode = Properties.Settings.Default.MeasuresCode;
                // Number of key columns for the current measure. It selects which key arity, 1 to
                // 11, is created and filled.
                int NDims = 0;
                foreach (var row in oRows)
                {
                    // The cast expects the measure column to hold strings. A DBNull here is
                    // outside any try, so it throws out of the method.
                    MeasIdnt = (string)row[MeasFieldName];
                    // True on the first row, and again each time the sorted sequence reaches a new
                    // measure.
                    if (LastMeas == null || !LastMeas.Equals(MeasIdnt))
                    {
                        // Looks up the measure's metadata. AttrVals[7] supplies its type name, and
                        // AttrVals[2] the code of the general identifier whose dimension list
                        // gives the key dimensions.
                        MeasId = FModel.Model.GetMeasIdByIdnt(MeasIdnt);
                        LastMeasType = Convert.ToString(FModel.Model.Measures.Values[MeasId].AttrVals[7]);
                        ElType = DefaultFunctions.GetTypeFromMeasType(LastMeasType);
                        GnId = FModel.Model.GetGnIdByCode(Convert.ToString(FModel.Model.Measures.Values[MeasId].AttrVals[2]));
                        l = FModel.Model.GetDimListAreaGn(GnId);
                        // A fresh array is stored in DicTblFldToDicTuple and kept in Inds, so the
                        // following rows and a later ReFillDtTableInData use the same indexes.
                        Inds = DicTblFldToDicTuple[MeasIdnt] = new int[12];
                        // Example: dimension list [REG, MEAS, YEAR], MeasCode MEAS, and
                        // DimsMapping REG→Region and YEAR→Year, where those are columns 2 and 3.
                        // This gives Inds = [2, 3, -1, …] and NDims = 2. A dimension with no
                        // mapping, or with an empty column name, is dropped, so NDims counts
                        // mapped dimensions only.
                        c = l.Count;
                        // Reset for each measure, so the previous measure's count does not carry
                        // over.
                        NDims = 0;
                        // Indexes are appended in dimension-list order. That order fixes the order
                        // of the tuple parts in the keys, and ReFillDtTableInData places the parts
                        // back in the same order.
                        for (var i = 0; i < c; i++)
                            if (l[i].Equals(MeasCode))
                                continue;
                            else if (DimsMapping.TryGetValue(l[i], out map) && map.Item1 != null && map.Item1.Count() > 0)
                                Inds[NDims++] = OutDtTable.Columns.IndexOf(map.Item1);
                        // Unused slots are marked -1. Only the first NDims entries are read, here
                        // and in ReFillDtTableInData.
                        for (var i = NDims; i < 12; i++)
                            Inds[i] = -1;
                        // Chooses the value type from the measure type: INTEGER gives int, LONG
                        // long, DOUBLE double, DECIMAL decimal, DATE DateTime and BOOL bool. Any
                        // other name gives string. The key is a plain string for one dimension,
                        // and a string ValueTuple of the same arity for two to eleven, so each key
                        // part lines up with one entry of Inds.
                        switch (LastMeasType)
                        {
                            case "INTEGER":
                                // Tuples of more than seven parts are written with the same flat
                                // syntax; ValueTuple nests the extra parts internally, and
                                // equality and hashing still cover every part. Two rows therefore
                                // collide only when all their key columns match.
                                if (NDims == 1)
                                    Dict = new Dictionary<string, int>();
                                else if (NDims == 2)
                                    Dict = new Dictionary<(string, string), int>();
                                else if (NDims == 3)
                                    Dict = new Dictionary<(string, string, string), int>();
                                else if (NDims == 4)
                                    Dict = new Dictionary<(string, string, string, string), int>();
                                else if (NDims == 5)
                                    Dict = new Dictionary<(string, string, string, string, string), int>();
                                else if (NDims == 6)
                                    Dict = new Dictionary<(string, string, string, string, string, string), int>();
                                else if (NDims == 7)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string), int>();
                                else if (NDims == 8)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string), int>();
                                else if (NDims == 9)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string), int>();
                                else if (NDims == 10)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string, string), int>();
                                else if (NDims == 11)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string, string, string), int>();
                                break;

                            // Same arity ladder as INTEGER with long values; Convert.ToInt64 fills
                            // it below.
                            case "LONG":
                                if (NDims == 1)
                                    Dict = new Dictionary<string, long>();
                                else if (NDims == 2)
                                    Dict = new Dictionary<(string, string), long>();
                                else if (NDims == 3)
                                    Dict = new Dictionary<(string, string, string), long>();
                                else if (NDims == 4)
                                    Dict = new Dictionary<(string, string, string, string), long>();
                                else if (NDims == 5)
                                    Dict = new Dictionary<(string, string, string, string, string), long>();
                                else if (NDims == 6)
                                    Dict = new Dictionary<(string, string, string, string, string, string), long>();
                                else if (NDims == 7)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string), long>();
                                else if (NDims == 8)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string), long>();
                                else if (NDims == 9)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string), long>();
                                else if (NDims == 10)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string, string), long>();
                                else if (NDims == 11)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string, string, string), long>();
                                break;

                            // double values. The fill step below also accepts percent text for
                            // this type.
                            case "DOUBLE":
                                if (NDims == 1)
                                    Dict = new Dictionary<string, double>();
                                else if (NDims == 2)
                                    Dict = new Dictionary<(string, string), double>();
                                else if (NDims == 3)
                                    Dict = new Dictionary<(string, string, string), double>();
                                else if (NDims == 4)
                                    Dict = new Dictionary<(string, string, string, string), double>();
                                else if (NDims == 5)
                                    Dict = new Dictionary<(string, string, string, string, string), double>();
                                else if (NDims == 6)
                                    Dict = new Dictionary<(string, string, string, string, string, string), double>();
                                else if (NDims == 7)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string), double>();
                                else if (NDims == 8)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string), double>();
                                else if (NDims == 9)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string), double>();
                                else if (NDims == 10)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string, string), double>();
                                else if (NDims == 11)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string, string, string), double>();
                                break;

                            // decimal values. The fill step tries a decimal parse first and falls
                            // back to a double parse, so exact decimal text keeps all its digits.
                            case "DECIMAL":
                                if (NDims == 1)
                                    Dict = new Dictionary<string, decimal>();
                                else if (NDims == 2)
                                    Dict = new Dictionary<(string, string), decimal>();
                                else if (NDims == 3)
                                    Dict = new Dictionary<(string, string, string), decimal>();
                                else if (NDims == 4)
                                    Dict = new Dictionary<(string, string, string, string), decimal>();
                                else if (NDims == 5)
                                    Dict = new Dictionary<(string, string, string, string, string), decimal>();
                                else if (NDims == 6)
                                    Dict = new Dictionary<(string, string, string, string, string, string), decimal>();
                                else if (NDims == 7)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string), decimal>();
                                else if (NDims == 8)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string), decimal>();
                                else if (NDims == 9)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string), decimal>();
                                else if (NDims == 10)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string, string), decimal>();
                                else if (NDims == 11)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string, string, string), decimal>();
                                break;

                            // DateTime values. When IsNullValue is set, null cells are stored as
                            // DateTime.MinValue.
                            case "DATE":
                                if (NDims == 1)
                                    Dict = new Dictionary<string, DateTime>();
                                else if (NDims == 2)
                                    Dict = new Dictionary<(string, string), DateTime>();
                                else if (NDims == 3)
                                    Dict = new Dictionary<(string, string, string), DateTime>();
                                else if (NDims == 4)
                                    Dict = new Dictionary<(string, string, string, string), DateTime>();
                                else if (NDims == 5)
                                    Dict = new Dictionary<(string, string, string, string, string), DateTime>();
                                else if (NDims == 6)
                                    Dict = new Dictionary<(string, string, string, string, string, string), DateTime>();
                                else if (NDims == 7)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string),
                                        DateTime>();
                                else if (NDims == 8)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string), DateTime>();
                                else if (NDims == 9)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string), DateTime>();
                                else if (NDims == 10)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string, string), DateTime>();
                                else if (NDims == 11)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string, string, string), DateTime>();
                                break;

                            // bool values. The fill step accepts True/False text as well as the ДА
                            // literal.
                            case "BOOL":
                                if (NDims == 1)
                                    Dict = new Dictionary<string, bool>();
                                else if (NDims == 2)
                                    Dict = new Dictionary<(string, string), bool>();
                                else if (NDims == 3)
                                    Dict = new Dictionary<(string, string, string), bool>();
                                else if (NDims == 4)
                                    Dict = new Dictionary<(string, string, string, string), bool>();
                                else if (NDims == 5)
                                    Dict = new Dictionary<(string, string, string, string, string), bool>();
                                else if (NDims == 6)
                                    Dict = new Dictionary<(string, string, string, string, string, string), bool>();
                                else if (NDims == 7)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string), bool>();
                                else if (NDims == 8)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string), bool>();
                                else if (NDims == 9)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string), bool>();
                                else if (NDims == 10)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string, string), bool>();
                                else if (NDims == 11)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string,
                                        string, string, string, string), bool>();
                                break;

                            // Any type name not listed, including null, lands here and gives
                            // string values. A measure whose type is unknown still reaches PyData,
                            // as text.
                            default:
                                if (NDims == 1)
                                    Dict = new Dictionary<string, string>();
                                else if (NDims == 2)
                                    Dict = new Dictionary<(string, string), string>();
                                else if (NDims == 3)
                                    Dict = new Dictionary<(string, string, string), string>();
                                else if (NDims == 4)
                                    Dict = new Dictionary<(string, string, string, string), string>();
                                else if (NDims == 5)
                                    Dict = new Dictionary<(string, string, string, string, string), string>();
                                else if (NDims == 6)
                                    Dict = new Dictionary<(string, string, string, string, string, string), string>();
                                else if (NDims == 7)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string), string>();
                                else if (NDims == 8)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string, 
                                        string), string>();
                                else if (NDims == 9)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string, 
                                        string, string), string>();
                                else if (NDims == 10)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string, 
                                        string, string, string), string>();
                                else if (NDims == 11)
                                    Dict = new Dictionary<(string, string, string, string, string, string, string, 
                                        string, string, string, string), string>();
                                break;
                        }
                        // The dictionary is registered before it is filled. PyData holds the
                        // reference, so entries added by the following rows appear in it. A
                        // measure processed again in a later call replaces its earlier dictionary.
                        PyData[MeasIdnt] = Dict;
                    }
                    // DBNull values take the IsNullValue branch below. Any other value, including
                    // an empty string, is converted here.
                    if (row[DataFieldName] != DBNull.Value)
                    {
                        // The try also covers the key casts. A key cell that is not a string, such
                        // as DBNull, throws InvalidCastException and is reported as 1050 like a
                        // bad value.
                        try
                        {
                            // Entries are written by indexer assignment rather than Add. When two
                            // rows share a key, the later row in the sorted order overwrites the
                            // earlier one without an error; OrderBy is stable, so within a measure
                            // that is the later row in table order.
                            switch (LastMeasType)
                            {
                                case "INTEGER":
                                    // Convert.ToInt32 takes boxed numbers and numeric text in the
                                    // current culture. Fractional doubles round to the nearest
                                    // integer with halves going to the even neighbour, so 2.5
                                    // becomes 2 and 3.5 becomes 4. Text such as "2.5" throws
                                    // FormatException and ends in 1050.
                                    if (NDims == 1)
                                        ((Dictionary<string, int>)Dict)[(string)row[Inds[0]]] =
                                                Convert.ToInt32(row[DataFieldName]);
                                    else if (NDims == 2)
                                        ((Dictionary<(string, string), int>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]])] =
                                                Convert.ToInt32(row[DataFieldName]);
                                    else if (NDims == 3)
                                        ((Dictionary<(string, string, string), int>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]])] =
                                                Convert.ToInt32(row[DataFieldName]);
                                    else if (NDims == 4)
                                        ((Dictionary<(string, string, string, string), int>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]])] =
                                                Convert.ToInt32(row[DataFieldName]);
                                    else if (NDims == 5)
                                        ((Dictionary<(string, string, string, string, string), int>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] =
                                                Convert.ToInt32(row[DataFieldName]);
                                    else if (NDims == 6)
                                        ((Dictionary<(string, string, string, string, string, string), int>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] =
                                                Convert.ToInt32(row[DataFieldName]);
                                    else if (NDims == 7)
                                        ((Dictionary<(string, string, string, string, string, string, string), int>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]])] =
                                                Convert.ToInt32(row[DataFieldName]);
                                    else if (NDims == 8)
                                        ((Dictionary<(string, string, string, string, string, string, string, string), int>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]])] =
                                                Convert.ToInt32(row[DataFieldName]);
                                    else if (NDims == 9)
                                        ((Dictionary<(string, string, string, string, string, string, string, string, string), int>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] =
                                                Convert.ToInt32(row[DataFieldName]);
                                    else if (NDims == 10)
                                        ((Dictionary<(string, string, string, string, string, string, string, string, string, 
                                            string), int>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], 
                                            (string)row[Inds[9]])] =
                                                Convert.ToInt32(row[DataFieldName]);
                                    else if (NDims == 11)
                                        ((Dictionary<(string, string, string, string, string, string, string, string, 
                                            string, string, string), int>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], 
                                            (string)row[Inds[9]], (string)row[Inds[10]])] =
                                                Convert.ToInt32(row[DataFieldName]);
                                    break;

                                case "LONG":
                                    // Convert.ToInt64 follows the same rules for long values.
                                    // Values beyond the long range throw OverflowException, which
                                    // also gives 1050.
                                    if (NDims == 1)
                                        ((Dictionary<string, long>)Dict)[(string)row[Inds[0]]] =
                                                Convert.ToInt64(row[DataFieldName]);
                                    else if (NDims == 2)
                                        ((Dictionary<(string, string), long>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]])] =
                                                Convert.ToInt64(row[DataFieldName]);
                                    else if (NDims == 3)
                                        ((Dictionary<(string, string, string), long>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]])] =
                                                Convert.ToInt64(row[DataFieldName]);
                                    else if (NDims == 4)
                                        ((Dictionary<(string, string, string, string), long>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]])] =
                                                Convert.ToInt64(row[DataFieldName]);
                                    else if (NDims == 5)
                                        ((Dictionary<(string, string, string, string, string), long>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] =
                                                Convert.ToInt64(row[DataFieldName]);
                                    else if (NDims == 6)
                                        ((Dictionary<(string, string, string, string, string, string), long>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] =
                                                Convert.ToInt64(row[DataFieldName]);
                                    else if (NDims == 7)
                                        ((Dictionary<(string, string, string, string, string, string, string), long>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]])] =
                                                Convert.ToInt64(row[DataFieldName]);
                                    else if (NDims == 8)
                                        ((Dictionary<(string, string, string, string, string, string, string, string), long>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]])] =
                                                Convert.ToInt64(row[DataFieldName]);
                                    else if (NDims == 9)
                                        ((Dictionary<(string, string, string, string, string, string, string, string, string), 
                                            long>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] =
                                                Convert.ToInt64(row[DataFieldName]);
                                    else if (NDims == 10)
                                        ((Dictionary<(string, string, string, string, string, string, string, string, string, 
                                            string), long>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]])] =
                                                Convert.ToInt64(row[DataFieldName]);
                                    else if (NDims == 11)
                                        ((Dictionary<(string, string, string, string, string, string, string, string, string, 
                                            string, string), long>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]],
                                            (string)row[Inds[10]])] =
                                                Convert.ToInt64(row[DataFieldName]);
                                    break;

                                case "DOUBLE":
                                    // Percent text becomes a fraction: the sign is removed, a
                                    // comma becomes a dot, the text is parsed with the invariant
                                    // culture and divided by 100. Example: "12,5%" becomes "12.5",
                                    // then 12.5, then 0.125. Non-string cells and strings without
                                    // % take the plain branch below.
                                    if (row[DataFieldName] is string s1 && s1.Contains("%"))
                                    {
                                        // The cleaned text is written back into the source row.
                                        // OutDtTable itself is changed, so later readers of the
                                        // row see "12.5" instead of "12,5%".
                                        row[DataFieldName] = ((string)row[DataFieldName]).Replace("%", "");
                                        // Every comma is replaced, so text that also uses commas
                                        // as thousands separators ends up with several dots, fails
                                        // to parse, and gives 1050.
                                        row[DataFieldName] = ((string)row[DataFieldName]).Replace(",", ".");
                                        // The invariant culture is needed because the text now
                                        // always uses a dot, whatever the machine's regional
                                        // settings are.
                                        if (NDims == 1)
                                            ((Dictionary<string, double>)Dict)[(string)row[Inds[0]]] =
                                                    Convert.ToDouble(row[DataFieldName], CultureInfo.InvariantCulture) / 100;
                                        else if (NDims == 2)
                                            ((Dictionary<(string, string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]])] =
                                                    Convert.ToDouble(row[DataFieldName], CultureInfo.InvariantCulture) / 100;
                                        else if (NDims == 3)
                                            ((Dictionary<(string, string, string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]])] =
                                                    Convert.ToDouble(row[DataFieldName], CultureInfo.InvariantCulture) / 100;
                                        else if (NDims == 4)
                                            ((Dictionary<(string, string, string, string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]])] =
                                                    Convert.ToDouble(row[DataFieldName], CultureInfo.InvariantCulture) / 100;
                                        else if (NDims == 5)
                                            ((Dictionary<(string, string, string, string, string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] =
                                                    Convert.ToDouble(row[DataFieldName], CultureInfo.InvariantCulture) / 100;
                                        else if (NDims == 6)
                                            ((Dictionary<(string, string, string, string, string, string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] =
                                                    Convert.ToDouble(row[DataFieldName], CultureInfo.InvariantCulture) / 100;
                                        else if (NDims == 7)
                                            ((Dictionary<(string, string, string, string, string, string, string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]])] =
                                                    Convert.ToDouble(row[DataFieldName], CultureInfo.InvariantCulture) / 100;
                                        else if (NDims == 8)
                                            ((Dictionary<(string, string, string, string, string, string, string, string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]])] =
                                                    Convert.ToDouble(row[DataFieldName], CultureInfo.InvariantCulture) / 100;
                                        else if (NDims == 9)
                                            ((Dictionary<(string, string, string, string, string, string, string, string, string), 
                                                double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] =
                                                    Convert.ToDouble(row[DataFieldName], CultureInfo.InvariantCulture) / 100;
                                        else if (NDims == 10)
                                            ((Dictionary<(string, string, string, string, string, string, string, string, string, string), 
                                                double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]])] =
                                                    Convert.ToDouble(row[DataFieldName], CultureInfo.InvariantCulture) / 100;
                                        else if (NDims == 11)
                                            ((Dictionary<(string, string, string, string, string, string, string, string, string, string, 
                                                string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]],
                                                (string)row[Inds[10]])] =
                                                    Convert.ToDouble(row[DataFieldName], CultureInfo.InvariantCulture) / 100;
                                    }
                                    else
                                    {
                                        if (NDims == 1)
                                            ((Dictionary<string, double>)Dict)[(string)row[Inds[0]]] =
                                                    Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 2)
                                            ((Dictionary<(string, string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]])] =
                                                    Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 3)
                                            ((Dictionary<(string, string, string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]])] =
                                                    Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 4)
                                            ((Dictionary<(string, string, string, string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]])] =
                                                    Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 5)
                                            ((Dictionary<(string, string, string, string, string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] =
                                                    Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 6)
                                            ((Dictionary<(string, string, string, string, string, string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] =
                                                    Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 7)
                                            ((Dictionary<(string, string, string, string, string, string, string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]])] =
                                                    Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 8)
                                            ((Dictionary<(string, string, string, string, string, string, string, string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]])] =
                                                    Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 9)
                                            ((Dictionary<(string, string, string, string, string, string, string, string, string), 
                                                double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] =
                                                    Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 10)
                                            ((Dictionary<(string, string, string, string, string, string, string, string, string, string), 
                                                double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]])] =
                                                    Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 11)
                                            ((Dictionary<(string, string, string, string, string, string, string, string, string, string, 
                                                string), double>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]],
                                                (string)row[Inds[10]])] =
                                                    Convert.ToDouble(row[DataFieldName]);
                                    }
                                    break;

                                case "DECIMAL":
                                    // Percent handling as in DOUBLE, producing a decimal: the row
                                    // is cleaned in place, parsed, and divided by 100.
                                    if (row[DataFieldName] is string s2 && s2.Contains("%"))
                                    {
                                        row[DataFieldName] = ((string)row[DataFieldName]).Replace("%", "");
                                        row[DataFieldName] = ((string)row[DataFieldName]).Replace(",", ".");
                                        // decimal.TryParse uses the current culture first. If it
                                        // fails, the text is parsed as an invariant double and
                                        // cast to decimal, which can carry double rounding into
                                        // the result. Example: "12.5" gives 12.5 either way, and
                                        // 0.125 after the division.
                                        if (NDims == 1)
                                            ((Dictionary<string, decimal>)Dict)[(string)row[Inds[0]]] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal0)
                                                    ? dDecVal0 / 100 : ((decimal)Convert.ToDouble(row[DataFieldName], 
                                                        CultureInfo.InvariantCulture) / 100);
                                        else if (NDims == 2)
                                            ((Dictionary<(string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal1)
                                                    ? dDecVal1 / 100 : ((decimal)Convert.ToDouble(row[DataFieldName], 
                                                        CultureInfo.InvariantCulture) / 100);
                                        else if (NDims == 3)
                                            ((Dictionary<(string, string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal2)
                                                    ? dDecVal2 / 100 : ((decimal)Convert.ToDouble(row[DataFieldName], 
                                                        CultureInfo.InvariantCulture) / 100);
                                        else if (NDims == 4)
                                            ((Dictionary<(string, string, string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal3)
                                                    ? dDecVal3 / 100 : ((decimal)Convert.ToDouble(row[DataFieldName], 
                                                        CultureInfo.InvariantCulture) / 100);
                                        else if (NDims == 5)
                                            ((Dictionary<(string, string, string, string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal4)
                                                    ? dDecVal4 / 100 : ((decimal)Convert.ToDouble(row[DataFieldName], 
                                                        CultureInfo.InvariantCulture) / 100);
                                        else if (NDims == 6)
                                            ((Dictionary<(string, string, string, string, string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal5)
                                                    ? dDecVal5 / 100 : ((decimal)Convert.ToDouble(row[DataFieldName], 
                                                        CultureInfo.InvariantCulture) / 100);
                                        else if (NDims == 7)
                                            ((Dictionary<(string, string, string, string, string, string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal6)
                                                    ? dDecVal6 / 100 : ((decimal)Convert.ToDouble(row[DataFieldName], 
                                                        CultureInfo.InvariantCulture) / 100);
                                        else if (NDims == 8)
                                            ((Dictionary<(string, string, string, string, string, string, string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal7)
                                                    ? dDecVal7 / 100 : ((decimal)Convert.ToDouble(row[DataFieldName], 
                                                        CultureInfo.InvariantCulture) / 100);
                                        else if (NDims == 9)
                                            ((Dictionary<(string, string, string, string, string, string, string, string, string), 
                                                decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal8)
                                                    ? dDecVal8 / 100 : ((decimal)Convert.ToDouble(row[DataFieldName], 
                                                        CultureInfo.InvariantCulture) / 100);
                                        else if (NDims == 10)
                                            ((Dictionary<(string, string, string, string, string, string, string, string, string, 
                                                string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal9)
                                                    ? dDecVal9 / 100 : ((decimal)Convert.ToDouble(row[DataFieldName], 
                                                        CultureInfo.InvariantCulture) / 100);
                                        else if (NDims == 11)
                                            ((Dictionary<(string, string, string, string, string, string, string, string, string, 
                                                string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]],
                                                (string)row[Inds[10]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal10)
                                                    ? dDecVal10 / 100 : ((decimal)Convert.ToDouble(row[DataFieldName], 
                                                        CultureInfo.InvariantCulture) / 100);
                                    }
                                    else
                                    {
                                        if (NDims == 1)
                                            ((Dictionary<string, decimal>)Dict)[(string)row[Inds[0]]] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal0)
                                                    ? dDecVal0 : (decimal)Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 2)
                                            ((Dictionary<(string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal1)
                                                    ? dDecVal1 : (decimal)Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 3)
                                            ((Dictionary<(string, string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal2)
                                                    ? dDecVal2 : (decimal)Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 4)
                                            ((Dictionary<(string, string, string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal3)
                                                    ? dDecVal3 : (decimal)Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 5)
                                            ((Dictionary<(string, string, string, string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal4)
                                                    ? dDecVal4 : (decimal)Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 6)
                                            ((Dictionary<(string, string, string, string, string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal5)
                                                    ? dDecVal5 : (decimal)Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 7)
                                            ((Dictionary<(string, string, string, string, string, string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal6)
                                                    ? dDecVal6 : (decimal)Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 8)
                                            ((Dictionary<(string, string, string, string, string, string, string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal7)
                                                    ? dDecVal7 : (decimal)Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 9)
                                            ((Dictionary<(string, string, string, string, string, string, string, string, string), 
                                                decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal8)
                                                    ? dDecVal8 : (decimal)Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 10)
                                            ((Dictionary<(string, string, string, string, string, string, string, string, string, 
                                                string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal9)
                                                    ? dDecVal9 : (decimal)Convert.ToDouble(row[DataFieldName]);
                                        else if (NDims == 11)
                                            ((Dictionary<(string, string, string, string, string, string, string, string, string, 
                                                string, string), decimal>)Dict)
                                                [((string)row[Inds[0]], (string)row[Inds[1]],
                                                (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                                (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]],
                                                (string)row[Inds[10]])] =
                                                    decimal.TryParse(Convert.ToString(row[DataFieldName]), out decimal dDecVal10)
                                                    ? dDecVal10 : (decimal)Convert.ToDouble(row[DataFieldName]);
                                    }
                                    break;

                                case "DATE":
                                    // Convert.ToDateTime takes DateTime cells directly and parses
                                    // text in the current culture. Text it cannot read throws and
                                    // gives 1050.
                                    if (NDims == 1)
                                        ((Dictionary<string, DateTime>)Dict)[(string)row[Inds[0]]] =
                                                Convert.ToDateTime(row[DataFieldName]);
                                    else if (NDims == 2)
                                        ((Dictionary<(string, string), DateTime>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]])] =
                                                Convert.ToDateTime(row[DataFieldName]);
                                    else if (NDims == 3)
                                        ((Dictionary<(string, string, string), DateTime>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]])] =
                                                Convert.ToDateTime(row[DataFieldName]);
                                    else if (NDims == 4)
                                        ((Dictionary<(string, string, string, string), DateTime>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]])] =
                                                Convert.ToDateTime(row[DataFieldName]);
                                    else if (NDims == 5)
                                        ((Dictionary<(string, string, string, string, string), DateTime>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] =
                                                Convert.ToDateTime(row[DataFieldName]);
                                    else if (NDims == 6)
                                        ((Dictionary<(string, string, string, string, string, string), DateTime>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] =
                                                Convert.ToDateTime(row[DataFieldName]);
                                    else if (NDims == 7)
                                        ((Dictionary<(string, string, string, string, string, string, string), DateTime>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]])] =
                                                Convert.ToDateTime(row[DataFieldName]);
                                    else if (NDims == 8)
                                        ((Dictionary<(string, string, string, string, string, string, string, string), DateTime>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]])] =
                                                Convert.ToDateTime(row[DataFieldName]);
                                    else if (NDims == 9)
                                        ((Dictionary<(string, string, string, string, string, string, string, string, string), 
                                            DateTime>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] =
                                                Convert.ToDateTime(row[DataFieldName]);
                                    else if (NDims == 10)
                                        ((Dictionary<(string, string, string, string, string, string, string, string, string, string), 
                                            DateTime>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]])] =
                                                Convert.ToDateTime(row[DataFieldName]);
                                    else if (NDims == 11)
                                        ((Dictionary<(string, string, string, string, string, string, string, string, string, string, 
                                            string), DateTime>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]],
                                            (string)row[Inds[10]])] =
                                                Convert.ToDateTime(row[DataFieldName]);
                                    break;

                                case "BOOL":
                                    // bool.TryParse accepts true or false in any letter case.
                                    // Other text is upper-cased and compared with the literal ДА,
                                    // so any casing of it gives true, while 1, yes or an empty
                                    // string give false. Boxed bool cells become True/False text
                                    // and parse directly.
                                    if (NDims == 1)
                                        ((Dictionary<string, bool>)Dict)[(string)row[Inds[0]]] =
                                                bool.TryParse(Convert.ToString(row[DataFieldName]), out bool bVal0)
                                                ? bVal0 : Convert.ToString(row[DataFieldName]).ToUpper().Equals("ДА");
                                    else if (NDims == 2)
                                        ((Dictionary<(string, string), bool>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]])] =
                                                bool.TryParse(Convert.ToString(row[DataFieldName]), out bool bVal1)
                                                ? bVal1 : Convert.ToString(row[DataFieldName]).ToUpper().Equals("ДА");
                                    else if (NDims == 3)
                                        ((Dictionary<(string, string, string), bool>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]])] =
                                                bool.TryParse(Convert.ToString(row[DataFieldName]), out bool bVal2)
                                                ? bVal2 : Convert.ToString(row[DataFieldName]).ToUpper().Equals("ДА");
                                    else if (NDims == 4)
                                        ((Dictionary<(string, string, string, string), bool>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]])] =
                                                bool.TryParse(Convert.ToString(row[DataFieldName]), out bool bVal3)
                                                ? bVal3 : Convert.ToString(row[DataFieldName]).ToUpper().Equals("ДА");
                                    else if (NDims == 5)
                                        ((Dictionary<(string, string, string, string, string), bool>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] =
                                                bool.TryParse(Convert.ToString(row[DataFieldName]), out bool bVal4)
                                                ? bVal4 : Convert.ToString(row[DataFieldName]).ToUpper().Equals("ДА");
                                    else if (NDims == 6)
                                        ((Dictionary<(string, string, string, string, string, string), bool>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] =
                                                bool.TryParse(Convert.ToString(row[DataFieldName]), out bool bVal5)
                                                ? bVal5 : Convert.ToString(row[DataFieldName]).ToUpper().Equals("ДА");
                                    else if (NDims == 7)
                                        ((Dictionary<(string, string, string, string, string, string, string), bool>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]])] =
                                                bool.TryParse(Convert.ToString(row[DataFieldName]), out bool bVal6)
                                                ? bVal6 : Convert.ToString(row[DataFieldName]).ToUpper().Equals("ДА");
                                    else if (NDims == 8)
                                        ((Dictionary<(string, string, string, string, string, string, string, string), bool>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]])] =
                                                bool.TryParse(Convert.ToString(row[DataFieldName]), out bool bVal7)
                                                ? bVal7 : Convert.ToString(row[DataFieldName]).ToUpper().Equals("ДА");
                                    else if (NDims == 9)
                                        ((Dictionary<(string, string, string, string, string, string, string, string, string), 
                                            bool>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] =
                                                bool.TryParse(Convert.ToString(row[DataFieldName]), out bool bVal8)
                                                ? bVal8 : Convert.ToString(row[DataFieldName]).ToUpper().Equals("ДА");
                                    else if (NDims == 10)
                                        ((Dictionary<(string, string, string, string, string, string, string, string, string, string), 
                                            bool>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]])] =
                                                bool.TryParse(Convert.ToString(row[DataFieldName]), out bool bVal9)
                                                ? bVal9 : Convert.ToString(row[DataFieldName]).ToUpper().Equals("ДА");
                                    else if (NDims == 11)
                                        ((Dictionary<(string, string, string, string, string, string, string, string, string, string, 
                                            string), bool>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]],
                                            (string)row[Inds[10]])] =
                                                bool.TryParse(Convert.ToString(row[DataFieldName]), out bool bVal10)
                                                ? bVal10 : Convert.ToString(row[DataFieldName]).ToUpper().Equals("ДА");
                                    break;

                                default:
                                    // Values of the default type are stored as their string form;
                                    // for numbers, Convert.ToString uses the current culture.
                                    if (NDims == 1)
                                        ((Dictionary<string, string>)Dict)[(string)row[Inds[0]]] =
                                                Convert.ToString(row[DataFieldName]);
                                    else if (NDims == 2)
                                        ((Dictionary<(string, string), string>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]])] =
                                                Convert.ToString(row[DataFieldName]);
                                    else if (NDims == 3)
                                        ((Dictionary<(string, string, string), string>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]])] =
                                                Convert.ToString(row[DataFieldName]);
                                    else if (NDims == 4)
                                        ((Dictionary<(string, string, string, string), string>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]])] =
                                                Convert.ToString(row[DataFieldName]);
                                    else if (NDims == 5)
                                        ((Dictionary<(string, string, string, string, string), string>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] =
                                                Convert.ToString(row[DataFieldName]);
                                    else if (NDims == 6)
                                        ((Dictionary<(string, string, string, string, string, string), string>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] =
                                                Convert.ToString(row[DataFieldName]);
                                    else if (NDims == 7)
                                        ((Dictionary<(string, string, string, string, string, string, string), string>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]])] =
                                                Convert.ToString(row[DataFieldName]);
                                    else if (NDims == 8)
                                        ((Dictionary<(string, string, string, string, string, string, string, string), string>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]])] =
                                                Convert.ToString(row[DataFieldName]);
                                    else if (NDims == 9)
                                        ((Dictionary<(string, string, string, string, string, string, string, string, string), 
                                            string>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] =
                                                Convert.ToString(row[DataFieldName]);
                                    else if (NDims == 10)
                                        ((Dictionary<(string, string, string, string, string, string, string, string, string, string), 
                                            string>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]])] =
                                                Convert.ToString(row[DataFieldName]);
                                    else if (NDims == 11)
                                        ((Dictionary<(string, string, string, string, string, string, string, string, string, string, 
                                            string), string>)Dict)
                                            [((string)row[Inds[0]], (string)row[Inds[1]],
                                            (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                            (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]],
                                            (string)row[Inds[10]])] =
                                                Convert.ToString(row[DataFieldName]);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // The failure is recorded but the loop goes on: later rows still load
                            // and only the failing key is missing. The same fixed message is
                            // returned however many rows failed, and the exception text is not
                            // included.
                            ErrCode = 1050;
                            ErrMessage = "Ошибка типа данных переменной";
                        }
                    }
                    else if (IsNullValue)
                    {
                        // With IsNullValue set, DBNull cells get the type's default: 0 for
                        // numbers, DateTime.MinValue for dates, false for bool and null for
                        // strings. Without it the key is simply left out. This branch has no try,
                        // so a non-string key cell here throws out of the method.
                        switch (LastMeasType)
                        {
                            case "INTEGER":
                                if (NDims == 1)
                                    ((Dictionary<string, int>)Dict)[(string)row[Inds[0]]] = 0;
                                else if (NDims == 2)
                                    ((Dictionary<(string, string), int>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]])] = 0;
                                else if (NDims == 3)
                                    ((Dictionary<(string, string, string), int>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]])] = 0;
                                else if (NDims == 4)
                                    ((Dictionary<(string, string, string, string), int>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]])] = 0;
                                else if (NDims == 5)
                                    ((Dictionary<(string, string, string, string, string), int>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] = 0;
                                else if (NDims == 6)
                                    ((Dictionary<(string, string, string, string, string, string), int>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] = 0;
                                else if (NDims == 7)
                                    ((Dictionary<(string, string, string, string, string, string, string), int>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]])] = 0;
                                else if (NDims == 8)
                                    ((Dictionary<(string, string, string, string, string, string, string, string), int>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]])] = 0;
                                else if (NDims == 9)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string), int>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] = 0;
                                else if (NDims == 10)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string, 
                                        string), int>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], 
                                        (string)row[Inds[9]])] = 0;
                                else if (NDims == 11)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, 
                                        string, string, string), int>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], 
                                        (string)row[Inds[9]], (string)row[Inds[10]])] = 0;
                                break;

                            case "LONG":
                                // The literal 0 converts implicitly to long here, and to double
                                // and decimal in the two blocks that follow.
                                if (NDims == 1)
                                    ((Dictionary<string, long>)Dict)[(string)row[Inds[0]]] = 0;
                                else if (NDims == 2)
                                    ((Dictionary<(string, string), long>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]])] = 0;
                                else if (NDims == 3)
                                    ((Dictionary<(string, string, string), long>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]])] = 0;
                                else if (NDims == 4)
                                    ((Dictionary<(string, string, string, string), long>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]])] = 0;
                                else if (NDims == 5)
                                    ((Dictionary<(string, string, string, string, string), long>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] = 0;
                                else if (NDims == 6)
                                    ((Dictionary<(string, string, string, string, string, string), long>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] = 0;
                                else if (NDims == 7)
                                    ((Dictionary<(string, string, string, string, string, string, string), long>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]])] = 0;
                                else if (NDims == 8)
                                    ((Dictionary<(string, string, string, string, string, string, string, string), long>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]])] = 0;
                                else if (NDims == 9)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string), 
                                        long>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] = 0;
                                else if (NDims == 10)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string, 
                                        string), long>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]])] = 0;
                                else if (NDims == 11)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string, 
                                        string, string), long>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]],
                                        (string)row[Inds[10]])] = 0;
                                break;

                            case "DOUBLE":
                                if (NDims == 1)
                                    ((Dictionary<string, double>)Dict)[(string)row[Inds[0]]] = 0;
                                else if (NDims == 2)
                                    ((Dictionary<(string, string), double>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]])] = 0;
                                else if (NDims == 3)
                                    ((Dictionary<(string, string, string), double>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]])] = 0;
                                else if (NDims == 4)
                                    ((Dictionary<(string, string, string, string), double>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]])] = 0;
                                else if (NDims == 5)
                                    ((Dictionary<(string, string, string, string, string), double>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] = 0;
                                else if (NDims == 6)
                                    ((Dictionary<(string, string, string, string, string, string), double>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] = 0;
                                else if (NDims == 7)
                                    ((Dictionary<(string, string, string, string, string, string, string), double>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]])] = 0;
                                else if (NDims == 8)
                                    ((Dictionary<(string, string, string, string, string, string, string, string), double>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]])] = 0;
                                else if (NDims == 9)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string), 
                                        double>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] = 0;
                                else if (NDims == 10)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string, 
                                        string), double>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]])] = 0;
                                else if (NDims == 11)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string, 
                                        string, string), double>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]],
                                        (string)row[Inds[10]])] = 0;
                                break;

                            case "DECIMAL":
                                if (NDims == 1)
                                    ((Dictionary<string, decimal>)Dict)[(string)row[Inds[0]]] = 0;
                                else if (NDims == 2)
                                    ((Dictionary<(string, string), decimal>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]])] = 0;
                                else if (NDims == 3)
                                    ((Dictionary<(string, string, string), decimal>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]])] = 0;
                                else if (NDims == 4)
                                    ((Dictionary<(string, string, string, string), decimal>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]])] = 0;
                                else if (NDims == 5)
                                    ((Dictionary<(string, string, string, string, string), decimal>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] = 0;
                                else if (NDims == 6)
                                    ((Dictionary<(string, string, string, string, string, string), decimal>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] = 0;
                                else if (NDims == 7)
                                    ((Dictionary<(string, string, string, string, string, string, string), decimal>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]])] = 0;
                                else if (NDims == 8)
                                    ((Dictionary<(string, string, string, string, string, string, string, string), decimal>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]])] = 0;
                                else if (NDims == 9)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string), 
                                        decimal>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] = 0;
                                else if (NDims == 10)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string, 
                                        string), decimal>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]])] = 0;
                                else if (NDims == 11)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string, 
                                        string, string), decimal>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]],
                                        (string)row[Inds[10]])] = 0;
                                break;

                            case "DATE":
                                // DateTime is a value type and cannot hold null, so a missing date
                                // becomes the earliest representable date, and the receiving side
                                // gets that value instead of nothing.
                                if (NDims == 1)
                                    ((Dictionary<string, DateTime>)Dict)[(string)row[Inds[0]]] = DateTime.MinValue;
                                else if (NDims == 2)
                                    ((Dictionary<(string, string), DateTime>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]])] = DateTime.MinValue;
                                else if (NDims == 3)
                                    ((Dictionary<(string, string, string), DateTime>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]])] = DateTime.MinValue;
                                else if (NDims == 4)
                                    ((Dictionary<(string, string, string, string), DateTime>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]])] = DateTime.MinValue;
                                else if (NDims == 5)
                                    ((Dictionary<(string, string, string, string, string), DateTime>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] = DateTime.MinValue;
                                else if (NDims == 6)
                                    ((Dictionary<(string, string, string, string, string, string), DateTime>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] = DateTime.MinValue;
                                else if (NDims == 7)
                                    ((Dictionary<(string, string, string, string, string, string, string), DateTime>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]])] = DateTime.MinValue;
                                else if (NDims == 8)
                                    ((Dictionary<(string, string, string, string, string, string, string, string), DateTime>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]])] = DateTime.MinValue;
                                else if (NDims == 9)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string), 
                                        DateTime>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] = DateTime.MinValue;
                                else if (NDims == 10)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string, string), 
                                        DateTime>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]])] = DateTime.MinValue;
                                else if (NDims == 11)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string, string, 
                                        string), DateTime>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]],
                                        (string)row[Inds[10]])] = DateTime.MinValue;
                                break;

                            case "BOOL":
                                // false is used for null booleans, so a missing value and an
                                // explicit false look the same in PyData.
                                if (NDims == 1)
                                    ((Dictionary<string, bool>)Dict)[(string)row[Inds[0]]] = false;
                                else if (NDims == 2)
                                    ((Dictionary<(string, string), bool>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]])] = false;
                                else if (NDims == 3)
                                    ((Dictionary<(string, string, string), bool>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]])] = false;
                                else if (NDims == 4)
                                    ((Dictionary<(string, string, string, string), bool>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]])] = false;
                                else if (NDims == 5)
                                    ((Dictionary<(string, string, string, string, string), bool>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] = false;
                                else if (NDims == 6)
                                    ((Dictionary<(string, string, string, string, string, string), bool>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] = false;
                                else if (NDims == 7)
                                    ((Dictionary<(string, string, string, string, string, string, string), bool>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]])] = false;
                                else if (NDims == 8)
                                    ((Dictionary<(string, string, string, string, string, string, string, string), bool>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]])] = false;
                                else if (NDims == 9)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string), 
                                        bool>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] = false;
                                else if (NDims == 10)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string, string), 
                                        bool>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]])] = false;
                                else if (NDims == 11)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string, string, 
                                        string), bool>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]],
                                        (string)row[Inds[10]])] = false;
                                break;

                            default:
                                // String measures store an explicit null entry: the key exists
                                // with no value. This differs from IsNullValue false, where the
                                // key is absent.
                                if (NDims == 1)
                                    ((Dictionary<string, string>)Dict)[(string)row[Inds[0]]] = null;
                                else if (NDims == 2)
                                    ((Dictionary<(string, string), string>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]])] = null;
                                else if (NDims == 3)
                                    ((Dictionary<(string, string, string), string>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]])] = null;
                                else if (NDims == 4)
                                    ((Dictionary<(string, string, string, string), string>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]])] = null;
                                else if (NDims == 5)
                                    ((Dictionary<(string, string, string, string, string), string>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]])] = null;
                                else if (NDims == 6)
                                    ((Dictionary<(string, string, string, string, string, string), string>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]])] = null;
                                else if (NDims == 7)
                                    ((Dictionary<(string, string, string, string, string, string, string), string>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]])] = null;
                                else if (NDims == 8)
                                    ((Dictionary<(string, string, string, string, string, string, string, string), string>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]])] = null;
                                else if (NDims == 9)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string), 
                                        string>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]])] = null;
                                else if (NDims == 10)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string, string), 
                                        string>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]])] = null;
                                else if (NDims == 11)
                                    ((Dictionary<(string, string, string, string, string, string, string, string, string, string, 
                                        string), string>)Dict)
                                        [((string)row[Inds[0]], (string)row[Inds[1]],
                                        (string)row[Inds[2]], (string)row[Inds[3]], (string)row[Inds[4]], (string)row[Inds[5]],
                                        (string)row[Inds[6]], (string)row[Inds[7]], (string)row[Inds[8]], (string)row[Inds[9]],
                                        (string)row[Inds[10]])] = null;
                                break;
                        }
                    }
                    // Updated after the row is handled, so the next row is compared against this
                    // row's measure.
                    LastMeas = MeasIdnt;
                }
            }
            // 0 on success and also when the input was rejected at the top, with ErrMessage null
            // in both cases. 1050 if at least one row failed.
            return ErrCode;
        }

        /// <summary>
        /// Replaces the rows of OutDtTable with values from a JSON result shaped like PyData:
        /// measure identifier, then an object whose keys are element codes or tuple text. Column 0
        /// gets the value and column 1 the measure identifier. Key parts go to column 2 for one
        /// dimension, or to the columns saved in DicTblFldToDicTuple for several. Only measures
        /// known to the model and prepared by CreateDictionaryOutData on this instance are copied.
        /// </summary>
        public void ReFillDtTableInData(ZenviVoFullModel FModel, JObject JInResult, DataTable OutDtTable)
        {
            // Clear removes the rows but keeps the columns, so the indexes saved earlier still
            // point at the right columns.
            OutDtTable.Clear();
            string Key, MeasType, tKey;
            JObject JObMeasValue;
            int NDims, MeasId;
            DataRow dtNewRow;
            int[] Inds;
            // Top-level properties are visited in JSON order; each is one measure.
            foreach (KeyValuePair<string, JToken> kvpJTokenResult in JInResult)
            {
                Key = kvpJTokenResult.Key;
                // The check below treats a negative id as an unknown measure and skips it.
                MeasId = FModel.Model.GetMeasIdByIdnt(Key);
                if (MeasId >= 0 && DicTblFldToDicTuple.TryGetValue(Key, out Inds))
                {
                    // The measure type again comes from AttrVals[7], the same source used when the
                    // dictionary was built, so values come back as the same CLR type.
                    MeasType = Convert.ToString(FModel.Model.Measures.Values[MeasId].AttrVals[7]);
                    // The measure's value must be a JSON object. An array or scalar makes this
                    // cast throw out of the method.
                    JObMeasValue = (JObject)kvpJTokenResult.Value;
                    string[] sKey = null;
                    // -1 marks the key shape as not yet known. It is decided from the first record
                    // and reused for the rest of this measure.
                    NDims = -1;
                    // Each property is one dictionary entry: its name is the key text and its
                    // value is the measure value.
                    foreach (KeyValuePair<string, JToken> kvpJRecordValue in JObMeasValue)
                    {
                        tKey = kvpJRecordValue.Key;
                        // The shape is decided from the first record only. Text that starts with (
                        // and is longer than two characters is a tuple; anything else is a single
                        // code. Example: a first key "(A, B, C)" sets NDims to 3, and a first key
                        // "A" sets it to 1. A measure that mixes both shapes is read with the
                        // first shape.
                        if (NDims < 0)
                            if (tKey.Length > 2 && tKey.Substring(0, 1).Equals("("))
                            {
                                // Substring drops the first and last character, taken to be the
                                // parentheses. The parts are trimmed, so "(R1, 2020)" yields
                                // "R1" and "2020".
                                sKey = tKey.Substring(1, tKey.Length - 2).Split(',').Select(p => p.Trim()).ToArray();
                                // The number of parts becomes the number of key columns to fill.
                                // It has to match the count used when the dictionary was built,
                                // because the parts are placed through Inds.
                                NDims = sKey.Count();
                            }
                            else
                                NDims = 1;
                        // Every tuple record is split again, so each row gets its own parts. A
                        // one-part tuple such as "(R1)" sets NDims to 1 and is written whole,
                        // parentheses included, into column 2.
                        if (NDims > 1)
                            sKey = tKey.Substring(1, tKey.Length - 2).Split(',').Select(p => p.Trim()).ToArray();
                        // A new row takes the table's current schema, including the columns that
                        // Inds points to.
                        dtNewRow = OutDtTable.NewRow();
                        // ToObject with nullable types lets a JSON null through as null. Text that
                        // cannot be converted to the type throws out of the method, so one bad
                        // value stops the whole refill.
                        switch (MeasType)
                        {
                            case "INTEGER":
                                // Numbers with a fraction are not accepted for int?, so the
                                // program has to return whole numbers for INTEGER measures.
                                dtNewRow[0] = kvpJRecordValue.Value.ToObject<int?>();
                                break;

                            case "LONG":
                                dtNewRow[0] = kvpJRecordValue.Value.ToObject<long?>();
                                break;

                            case "DOUBLE":
                                dtNewRow[0] = kvpJRecordValue.Value.ToObject<double?>();
                                break;

                            case "DECIMAL":
                                dtNewRow[0] = kvpJRecordValue.Value.ToObject<decimal?>();
                                break;

                            case "DATE":
                                // Dates go through Json.NET's date conversion, which reads
                                // ISO-style date strings as well as date tokens.
                                dtNewRow[0] = kvpJRecordValue.Value.ToObject<DateTime?>();
                                break;

                            case "BOOL":
                                dtNewRow[0] = kvpJRecordValue.Value.ToObject<bool?>();
                                break;

                            default:
                                // Unknown types read the token as a string, matching the string
                                // dictionaries built for them.
                                dtNewRow[0] = kvpJRecordValue.Value.ToObject<string>();
                                break;
                        }
                        // The value is always written to column 0 and the identifier to column 1.
                        // For the two methods to agree, the table must have its value column at 0
                        // and its measure column at 1, the adjacent pair CreateDictionaryOutData
                        // expects.
                        dtNewRow[1] = Key;
                        // A single key always goes to column 2, not to Inds[0]; tuple parts go to
                        // Inds[j] in order. Example: with Inds [4, 5, -1, …], the key "(R1, 2020)"
                        // puts R1 in column 4 and 2020 in column 5.
                        if (NDims == 1)    
                            dtNewRow[2] = tKey;
                        else
                            for (int j = 0; j < NDims; j++)
                                dtNewRow[Inds[j]] = sKey[j];
                        // Rows are added as they are read, so within a measure they follow the
                        // JSON order.
                        OutDtTable.Rows.Add(dtNewRow);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the payload for the Python side. PyData, PySels and PyAxisElem are each
        /// serialized to a JSON string here. When the dictionary is serialized again, for example
        /// by CreateOutFile, they appear as string fields that contain JSON, so the reader has to
        /// parse them a second time. PyPrgText goes as raw text.
        /// </summary>
        public object CreateJsonInData()
        { 
            // Json.NET writes dictionary keys as text. ValueTuple keys use their ToString form, so
            // a two-part key appears as "(A, B)", the shape ReFillDtTableInData splits back into
            // parts.
            return new Dictionary<string, object>()
            {
                { "PyData", JsonConvert.SerializeObject(this.PyData) },
                { "PySels", JsonConvert.SerializeObject(this.DicSelsForPy) },
                { "PyAxisElem", JsonConvert.SerializeObject(this.AreaAxisElemForPy) },
                { "PyPrgText", this.PyPrgText }
            };
        }

        /// <summary>
        /// Records, per dictionary, the element codes each area selects, plus the saved selections
        /// named in SvdSelForPy. ReplSels narrows an axis selection to the elements that also occur
        /// in a replacing selection for the same area and dictionary. For a given dictionary and
        /// area the first recorded list wins; later calls leave it alone.
        /// </summary>
        public void AddAreaDicSelsForPy(ZenviVoFullModel FModel, ZenviVoArea Area, 
            Dictionary<(string, string), ZenviVoSelection> ReplSels, Dictionary<string, List<string>> SvdSelForPy)
        {
            ZenviVoSelection RepSel;
            int svd;
            string cIdnt;
            // The area's general identifier is the inner key, so several areas can each contribute
            // their own list for the same dictionary.
            string AreaGnIdnt = FModel.Model.GetGnIdntByCode(Area.ObjCode);

            // The X axis is handled first, then Y. If both axes use the same dictionary, the X
            // list is kept, because the entry already exists when Y is processed.
            foreach (var el in Area.AxisX.Dics)
            {
                ZenviVoDictionary oDic = FModel.Model.Dictionaries[el.Selection.DicCode];
                // The outer entry, keyed by the dictionary's FormulaIdent, is created on first use
                // and shared by all later areas and saved selections for that dictionary.
                if (!DicSelsForPy.TryGetValue(oDic.FormulaIdent, out Dictionary<string, List<string>> dSel))
                    DicSelsForPy[oDic.FormulaIdent] = dSel = new Dictionary<string, List<string>>();
                // An existing list for this area is never overwritten. lIdnts is only used for
                // this test.
                if (!dSel.TryGetValue(AreaGnIdnt, out List<string> lIdnts))
                    if (ReplSels.TryGetValue((Area.ObjCode, el.Selection.DicCode), out RepSel))
                    {
                        // limit is applied to the replacing selection before its Status is read;
                        // its return value is not used here.
                        RepSel.limit(FModel, true, null);
                        // Keeps the area's elements whose code (Item2) appears in the replacing
                        // selection, in the area's own order. Example: area codes [A, B, C] with
                        // replacing codes [C, A] give [A, C]. Each element scans RepSel.Status, so
                        // the cost grows with the product of the two sizes. Without a replacement,
                        // all of the area's codes are kept.
                        dSel[AreaGnIdnt] = el.Selection.Status
                                .Where(w => RepSel.Status.FindIndex(rs => w.Item2.Equals(rs.Item2)) >= 0)
                                .Select(s => s.Item2).ToList();
                    }
                    else
                        dSel[AreaGnIdnt] = el.Selection.Status.Select(s => s.Item2).ToList();
            }
            // The Y axis repeats the X-axis logic with the same keys and the same first-wins rule.
            foreach (var el in Area.AxisY.Dics)
            {
                ZenviVoDictionary oDic = FModel.Model.Dictionaries[el.Selection.DicCode];
                if (!DicSelsForPy.TryGetValue(oDic.FormulaIdent, out Dictionary<string, List<string>> dSel))
                    DicSelsForPy[oDic.FormulaIdent] = dSel = new Dictionary<string, List<string>>();
                if (!dSel.TryGetValue(AreaGnIdnt, out List<string> lIdnts))
                    if (ReplSels.TryGetValue((Area.ObjCode, el.Selection.DicCode), out RepSel))
                    {
                        RepSel.limit(FModel, true, null);
                        dSel[AreaGnIdnt] = el.Selection.Status
                                .Where(w => RepSel.Status.FindIndex(rs => w.Item2.Equals(rs.Item2)) >= 0)
                                .Select(s => s.Item2).ToList();
                    }
                    else
                        dSel[AreaGnIdnt] = el.Selection.Status.Select(s => s.Item2).ToList();
            }
            // Saved selections: each key is a dictionary code, and each value lists identifiers of
            // saved selections to look up in that dictionary.
            foreach (var el in SvdSelForPy)
            {
                ZenviVoDictionary oDic = FModel.Model.Dictionaries[el.Key];
                if (!DicSelsForPy.TryGetValue(oDic.FormulaIdent, out Dictionary<string, List<string>> dSel))
                    DicSelsForPy[oDic.FormulaIdent] = dSel = new Dictionary<string, List<string>>();
                foreach (string sgIdn in el.Value)
                {
                    // Null identifiers are skipped, and so are identifiers GetSavedSelection
                    // cannot resolve (a null result).
                    if (sgIdn == null)
                        continue;
                    // The svd and cIdnt outputs are not used here.
                    ZenviVoSelection mSel = oDic.GetSavedSelection(FModel, sgIdn, true, out svd, out cIdnt);
                    if (mSel == null)
                        continue;
                    // Keyed by the saved selection's own FormulaIdent rather than by area. Unlike
                    // the axis entries, a later call with the same selection overwrites the list.
                    dSel[mSel.FormulaIdent] = mSel.Status.Select(s => s.Item2).ToList();
                }
            }
        }

        /// <summary>
        /// For areas flagged in IsAxisFltrForPy, turns the header rows of the X axis (Item1) and/or
        /// the Y axis (Item2) into key strings and appends them to AreaAxisElemForPy. Each string
        /// joins the element codes of up to five axis dictionaries, with measure codes translated,
        /// followed by the optional sheet and workbook values. A single code with no extras is
        /// stored bare; every other shape is wrapped as "(a, b, …)".
        /// </summary>
        public void AddAreaAxisElemForPy(ZenviVoFullModel FModel, ZenviVoArea Area, 
            Dictionary<string, (bool, bool)> IsAxisFltrForPy, string ShtDicVal, string WrkBkDicVal)
        {
            // The area is looked up by its FormulaIdent, or by the code derived from ObjCode when
            // that is null. The same text becomes part of the result keys.
            string AreaFormIdnt = (Area.FormulaIdent ?? FModel.Model.GetCodeByIdnt(Area.ObjCode));
            // Areas not listed, or a null flag map, add nothing.
            if (IsAxisFltrForPy != null && IsAxisFltrForPy.TryGetValue(AreaFormIdnt, out (bool, bool) AxisAsFilter))
            {
                // Header rows come from the area's executed data. NDicX and NDicY tell how many
                // dictionaries each header row spans.
                ZenviVoDataTable TblData = Area.ExecData.ArData;
                Dictionary<string, string> MeasCodeToIdnt = null;
                (bool HasMeas, int IndMeas) MeasInd = Area.ExecData.ArData.MeasInd;
                // X-axis headers, stored under the H key.
                if (AxisAsFilter.Item1)
                {
                    var axX = Area.AxisX.Dics;
                    int ic = TblData.NDicX + (ShtDicVal != null ? 1 : 0) + (WrkBkDicVal != null ? 1 : 0);
                    // An existing list for this area is reused as a prefix, so repeated calls
                    // append new headers after the old ones instead of replacing them.
                    if (!AreaAxisElemForPy.TryGetValue("(" + AreaFormIdnt + ",H)", out List<string> Elems))
                        AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems = new List<string>();
                    // When the area has a measure dimension, the codes on that axis position are
                    // replaced through a map built from the measures that belong to this area.
                    if (MeasInd.HasMeas)
                    {
                        MeasCodeToIdnt = new Dictionary<string, string>();
                        // Only measures whose AttrVals[2] equals the area's ObjCode are mapped,
                        // from ValCode to AttrVals[6]. A header code missing from this map makes
                        // the indexer throw KeyNotFoundException out of the method.
                        foreach (ZenviVoDicValue vl in FModel.Model.Measures.Values)
                            if (vl.AttrVals[2] != null && Area.ObjCode.Equals(Convert.ToString(vl.AttrVals[2])))
                                MeasCodeToIdnt[vl.ValCode] = Convert.ToString(vl.AttrVals[6]);
                    }
                    else
                        MeasCodeToIdnt = null;
                    // Four layouts, chosen by which extra values exist: both, sheet only, workbook
                    // only, or none. Within each, NDicX from 1 to 5 decides how many header
                    // columns (Col1…Col5) are read; any other count adds nothing.
                    if (ShtDicVal != null && WrkBkDicVal != null)
                    {
                        // Example: NDicX 2, header row Col1=0 and Col2=3, code A at index 0 of the
                        // first axis dictionary and B at index 3 of the second, sheet S and
                        // workbook W give "(A, B, S, W)". If IndMeas is 1 and the map sends B to
                        // MB, the string is "(A, MB, S, W)".
                        if (TblData.NDicX == 1)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " + ShtDicVal + ", " +
                                        WrkBkDicVal + ")")).ToList();
                        else if (TblData.NDicX == 2)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] : 
                                        axX[1].Selection.Status[el.Col2].Item2) + ", " + ShtDicVal + ", " +
                                        WrkBkDicVal + ")")).ToList();
                        else if (TblData.NDicX == 3)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] :
                                        axX[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axX[2].Selection.Status[el.Col3].Item2] :
                                        axX[2].Selection.Status[el.Col3].Item2) + ", " + ShtDicVal + ", " + WrkBkDicVal
                                        + ")")).ToList();
                        else if (TblData.NDicX == 4)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] :
                                        axX[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axX[2].Selection.Status[el.Col3].Item2] :
                                        axX[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axX[3].Selection.Status[el.Col4].Item2] :
                                        axX[3].Selection.Status[el.Col4].Item2) + ", " + ShtDicVal + ", " + WrkBkDicVal +
                                        ")")).ToList();
                        else if (TblData.NDicX == 5)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] :
                                        axX[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axX[2].Selection.Status[el.Col3].Item2] :
                                        axX[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axX[3].Selection.Status[el.Col4].Item2] :
                                        axX[3].Selection.Status[el.Col4].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 4) ?
                                         MeasCodeToIdnt[axX[4].Selection.Status[el.Col5].Item2] :
                                         axX[4].Selection.Status[el.Col5].Item2) + ", " + ShtDicVal + ", " + WrkBkDicVal +
                                        ")")).ToList();
                    }
                    else if (ShtDicVal != null)
                    {
                        // Sheet value only: the same parts without the workbook value, for example
                        // "(A, S)" for one dictionary.
                        if (TblData.NDicX == 1)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                              .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " + ShtDicVal +
                              ")")).ToList();
                        else if (TblData.NDicX == 2)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] :
                                        axX[1].Selection.Status[el.Col2].Item2) + ", " + ShtDicVal + ")")).ToList();
                        else if (TblData.NDicX == 3)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] :
                                        axX[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axX[2].Selection.Status[el.Col3].Item2] :
                                        axX[2].Selection.Status[el.Col3].Item2) + ", " + ShtDicVal + ")")).ToList();
                        else if (TblData.NDicX == 4)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] :
                                        axX[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axX[2].Selection.Status[el.Col3].Item2] :
                                        axX[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axX[3].Selection.Status[el.Col4].Item2] :
                                        axX[3].Selection.Status[el.Col4].Item2) + ", " + ShtDicVal + ")")).ToList();
                        else if (TblData.NDicX == 5)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] :
                                        axX[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axX[2].Selection.Status[el.Col3].Item2] :
                                        axX[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axX[3].Selection.Status[el.Col4].Item2] :
                                        axX[3].Selection.Status[el.Col4].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 4) ?
                                        MeasCodeToIdnt[axX[4].Selection.Status[el.Col5].Item2] :
                                        axX[4].Selection.Status[el.Col5].Item2) + ", " + ShtDicVal + ")")).ToList();
                    }
                    else if (WrkBkDicVal != null)
                    {
                        // Workbook value only, for example "(A, W)" for one dictionary.
                        if (TblData.NDicX == 1)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                              .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " + WrkBkDicVal +
                              ")")).ToList();
                        else if (TblData.NDicX == 2)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] :
                                        axX[1].Selection.Status[el.Col2].Item2) + ", " + WrkBkDicVal + ")")).ToList();
                        else if (TblData.NDicX == 3)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] :
                                        axX[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axX[2].Selection.Status[el.Col3].Item2] :
                                        axX[2].Selection.Status[el.Col3].Item2) + ", " + WrkBkDicVal + ")")).ToList();
                        else if (TblData.NDicX == 4)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] :
                                        axX[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axX[2].Selection.Status[el.Col3].Item2] :
                                        axX[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axX[3].Selection.Status[el.Col4].Item2] :
                                        axX[3].Selection.Status[el.Col4].Item2) + ", " + WrkBkDicVal +
                                        ")")).ToList();
                        else if (TblData.NDicX == 5)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] :
                                        axX[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axX[2].Selection.Status[el.Col3].Item2] :
                                        axX[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axX[3].Selection.Status[el.Col4].Item2] :
                                        axX[3].Selection.Status[el.Col4].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 4) ?
                                        MeasCodeToIdnt[axX[4].Selection.Status[el.Col5].Item2] :
                                        axX[4].Selection.Status[el.Col5].Item2) + ", " +
                                        WrkBkDicVal + ")")).ToList();
                    }
                    else
                    {
                        // No extra values. One dictionary gives the bare code with no parentheses,
                        // for example "A"; two or more still give tuple text such as "(A, B)".
                        if (TblData.NDicX == 1)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                              .Select(el =>
                                        (MeasCodeToIdnt != null && MeasInd.IndMeas == 0 ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2))).ToList();
                        else if (TblData.NDicX == 2)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] :
                                        axX[1].Selection.Status[el.Col2].Item2) + ")")).ToList();
                        else if (TblData.NDicX == 3)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] :
                                        axX[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axX[2].Selection.Status[el.Col3].Item2] :
                                        axX[2].Selection.Status[el.Col3].Item2) + ")")).ToList();
                        else if (TblData.NDicX == 4)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] :
                                        axX[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axX[2].Selection.Status[el.Col3].Item2] :
                                        axX[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axX[3].Selection.Status[el.Col4].Item2] :
                                        axX[3].Selection.Status[el.Col4].Item2) + ")")).ToList();
                        else if (TblData.NDicX == 5)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",H)"] = Elems.Concat(TblData.Data_XHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axX[0].Selection.Status[el.Col1].Item2] : 
                                        axX[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axX[1].Selection.Status[el.Col2].Item2] :
                                        axX[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axX[2].Selection.Status[el.Col3].Item2] :
                                        axX[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axX[3].Selection.Status[el.Col4].Item2] :
                                        axX[3].Selection.Status[el.Col4].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 4) ?
                                        MeasCodeToIdnt[axX[4].Selection.Status[el.Col5].Item2] :
                                        axX[4].Selection.Status[el.Col5].Item2) + ")")).ToList();
                    }
                }
                // Y-axis headers, stored under the V key. This mirrors the X branch using NDicY,
                // Data_YHead and AxisY.
                if (AxisAsFilter.Item2)
                {
                    var axY = Area.AxisY.Dics;
                    int ic = TblData.NDicY + (ShtDicVal != null ? 1 : 0) + (WrkBkDicVal != null ? 1 : 0);
                    if (!AreaAxisElemForPy.TryGetValue("(" + AreaFormIdnt + ",V)", out List<string> Elems))
                        AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems = new List<string>();
                    // The measure map is built again here, so the Y branch does not depend on
                    // whether the X branch ran.
                    if (MeasInd.HasMeas)
                    {
                        MeasCodeToIdnt = new Dictionary<string, string>();
                        foreach (ZenviVoDicValue vl in FModel.Model.Measures.Values)
                        {
                            if (vl.AttrVals[2] != null && Area.ObjCode.Equals(Convert.ToString(vl.AttrVals[2])))
                                MeasCodeToIdnt[vl.ValCode] = Convert.ToString(vl.AttrVals[6]);
                        }
                    }
                    else
                        MeasCodeToIdnt = null;
                    if (ShtDicVal != null && WrkBkDicVal != null)
                    {
                        // Example: NDicY 1, code R, sheet S and workbook W give "(R, S, W)".
                        if (TblData.NDicY == 1)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] : 
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " + ShtDicVal + ", " +
                                        WrkBkDicVal + ")")).ToList();
                        else if (TblData.NDicY == 2)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] : 
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ", " + ShtDicVal + ", " +
                                        WrkBkDicVal + ")")).ToList();
                        else if (TblData.NDicY == 3)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axY[2].Selection.Status[el.Col3].Item2] :
                                        axY[2].Selection.Status[el.Col3].Item2) + ", " + ShtDicVal + ", " + WrkBkDicVal
                                        + ")")).ToList();
                        else if (TblData.NDicY == 4)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axY[2].Selection.Status[el.Col3].Item2] :
                                        axY[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axY[3].Selection.Status[el.Col4].Item2] :
                                        axY[3].Selection.Status[el.Col4].Item2) + ", " + ShtDicVal + ", " + WrkBkDicVal +
                                        ")")).ToList();
                        else if (TblData.NDicY == 5)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axY[2].Selection.Status[el.Col3].Item2] :
                                        axY[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axY[3].Selection.Status[el.Col4].Item2] :
                                        axY[3].Selection.Status[el.Col4].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 4) ?
                                        MeasCodeToIdnt[axY[4].Selection.Status[el.Col5].Item2] :
                                        axY[4].Selection.Status[el.Col5].Item2) + ", " + ShtDicVal + ", " + WrkBkDicVal 
                                        + ")")).ToList();
                    }
                    else if (ShtDicVal != null)
                    {
                        // Sheet value only, for example "(R, S)" for one dictionary.
                        if (TblData.NDicY == 1)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " + ShtDicVal +
                                        ")")).ToList();
                        else if (TblData.NDicY == 2)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ", " + ShtDicVal + ")")).ToList();
                        else if (TblData.NDicY == 3)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axY[2].Selection.Status[el.Col3].Item2] :
                                        axY[2].Selection.Status[el.Col3].Item2) + ", " + ShtDicVal + ")")).ToList();
                        else if (TblData.NDicY == 4)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axY[2].Selection.Status[el.Col3].Item2] :
                                        axY[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axY[3].Selection.Status[el.Col4].Item2] :
                                        axY[3].Selection.Status[el.Col4].Item2) + ", " + ShtDicVal +
                                        ")")).ToList();
                        else if (TblData.NDicY == 5)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axY[2].Selection.Status[el.Col3].Item2] :
                                        axY[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axY[3].Selection.Status[el.Col4].Item2] :
                                        axY[3].Selection.Status[el.Col4].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 4) ?
                                        MeasCodeToIdnt[axY[4].Selection.Status[el.Col5].Item2] :
                                        axY[4].Selection.Status[el.Col5].Item2) + ", " + ShtDicVal + ")")).ToList();
                    }
                    else if (WrkBkDicVal != null)
                    {
                        // Workbook value only, for example "(R, W)" for one dictionary.
                        if (TblData.NDicY == 1)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " + WrkBkDicVal +
                                        ")")).ToList();
                        else if (TblData.NDicY == 2)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ", " + WrkBkDicVal + ")")).ToList();
                        else if (TblData.NDicY == 3)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axY[2].Selection.Status[el.Col3].Item2] :
                                        axY[2].Selection.Status[el.Col3].Item2) + ", " + WrkBkDicVal + ")")).ToList();
                        else if (TblData.NDicY == 4)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axY[2].Selection.Status[el.Col3].Item2] :
                                        axY[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axY[3].Selection.Status[el.Col4].Item2] :
                                        axY[3].Selection.Status[el.Col4].Item2) + ", " + WrkBkDicVal +
                                        ")")).ToList();
                        else if (TblData.NDicY == 5)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axY[2].Selection.Status[el.Col3].Item2] :
                                        axY[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axY[3].Selection.Status[el.Col4].Item2] :
                                        axY[3].Selection.Status[el.Col4].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 4) ?
                                        MeasCodeToIdnt[axY[4].Selection.Status[el.Col5].Item2] :
                                        axY[4].Selection.Status[el.Col5].Item2) + ", " +
                                        WrkBkDicVal + ")")).ToList();
                    }
                    else
                    {
                        // No extras: one dictionary gives the bare code R, and more give tuple
                        // text.
                        if (TblData.NDicY == 1)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el =>
                                        (MeasCodeToIdnt != null && MeasInd.IndMeas == 0 ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2))).ToList();
                        else if (TblData.NDicY == 2)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ")")).ToList();
                        else if (TblData.NDicY == 3)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axY[2].Selection.Status[el.Col3].Item2] :
                                        axY[2].Selection.Status[el.Col3].Item2) + ")")).ToList();
                        else if (TblData.NDicY == 4)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axY[2].Selection.Status[el.Col3].Item2] :
                                        axY[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axY[3].Selection.Status[el.Col4].Item2] :
                                        axY[3].Selection.Status[el.Col4].Item2) + ")")).ToList();
                        else if (TblData.NDicY == 5)
                            AreaAxisElemForPy["(" + AreaFormIdnt + ",V)"] = Elems.Concat(TblData.Data_YHead
                                .Select(el => "(" +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 0) ?
                                        MeasCodeToIdnt[axY[0].Selection.Status[el.Col1].Item2] :
                                        axY[0].Selection.Status[el.Col1].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 1) ?
                                        MeasCodeToIdnt[axY[1].Selection.Status[el.Col2].Item2] :
                                        axY[1].Selection.Status[el.Col2].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 2) ?
                                        MeasCodeToIdnt[axY[2].Selection.Status[el.Col3].Item2] :
                                        axY[2].Selection.Status[el.Col3].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 3) ?
                                        MeasCodeToIdnt[axY[3].Selection.Status[el.Col4].Item2] :
                                        axY[3].Selection.Status[el.Col4].Item2) + ", " +
                                        ((MeasCodeToIdnt != null && MeasInd.IndMeas == 4) ?
                                        MeasCodeToIdnt[axY[4].Selection.Status[el.Col5].Item2] :
                                        axY[4].Selection.Status[el.Col5].Item2) + ")")).ToList();
                    }
                }
            }
        }

        /// <summary>
        /// Serializes Data to JSON and writes it to the .out file, replacing any existing file. In
        /// web mode there is no path, and the method returns 0 without writing. A failed write
        /// returns 9010 with the exception text.
        /// </summary>
        public int CreateOutFile(object Data, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;
            if (OutPthFileName != null)
            {
                string cJsonRepr;
                // The assignment inside the test keeps the text for the write. A null Data still
                // serializes, to the text null.
                if ((cJsonRepr = JsonConvert.SerializeObject(Data)) != null)
                {
                    try
                    {
                        // File.CreateText truncates an existing file. The using block flushes and
                        // closes it before the method returns, so a process started afterwards
                        // sees the complete content.
                        using (StreamWriter sw = File.CreateText(OutPthFileName))
                            sw.Write(cJsonRepr);
                    }
                    catch (Exception Ex)
                    {
                        // Covers a missing TEMP folder, a locked file and denied access alike;
                        // ErrMessage carries the system message after a line break.
                        ErrCode = 9010;
                        ErrMessage = "Ошибка записи выходного файла" + Environment.NewLine + Ex.Message;
                    }
                }
            }
            return ErrCode;
        }

        /// <summary>
        /// Reads and parses the .in file into JInResult. In web mode there is no path, so it
        /// returns 0 with JInResult null, and callers have to check for null. 9011 means the file
        /// could not be opened or read; 9005 means its text is not a JSON object.
        /// </summary>
        public int ReadInFile(out JObject JInResult, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;
            JInResult = null;
            if (InPthFileName != null)
            {
                try
                {
                    using (StreamReader rd = new StreamReader(InPthFileName))
                    {
                        // The whole file is read into memory before parsing.
                        string InJson = rd.ReadToEnd();
                        try
                        {
                            // JObject.Parse rejects malformed text and also a top-level array or
                            // scalar; all of these give 9005.
                            JInResult = JObject.Parse(InJson);
                        }
                        catch (Exception Ex)
                        {
                            ErrCode = 9005;
                            ErrMessage = "Ошибка разбора Json" + Environment.NewLine + Ex.Message;
                        }
                    }
                }
                catch (Exception Ex)
                {
                    ErrCode = 9011;
                    ErrMessage = "Ошибка чтения входного файла" + Environment.NewLine + Ex.Message;
                }
            }
            return ErrCode;
        }

        /// <summary>
        /// Builds the desktop command line and runs it from PrgPath. The first argument is the
        /// launcher named by the desktopprg parameter, or literally desktopprg when the parameter
        /// is absent. It is followed by the program name, the .out path and the .in path, each in
        /// double quotes with inner quotes escaped as \".
        /// </summary>
        public async Task<(int ErrCode, string ErrMessage)> StartPythonProcess(StatMonitor StMonitor)
        {
            if (!PyParameters.TryGetValue("desktopprg", out string DesktopPrg))
                DesktopPrg = "desktopprg";
            // Example: desktopprg run.py, program calc and paths C:\P\TEMP\a.out and
            // C:\P\TEMP\a.in give run.py "calc" "C:\P\TEMP\a.out" "C:\P\TEMP\a.in". A null name or
            // path becomes an empty quoted argument through ?. and concatenation. The @ prefix
            // only marks a verbatim identifier and changes nothing.
            return await StartPythonProcess(PrgPath, @DesktopPrg + " \"" + PyWebAddrPrgName?.Replace("\"", "\\\"") + "\" \"" +
                    OutPthFileName?.Replace("\"", "\\\"") + "\" \"" + InPthFileName?.Replace("\"", "\\\"") + "\"", StMonitor);
        }
        /// <summary>
        /// Starts the interpreter named in ClntParameters.Python with the given arguments and waits
        /// for it to exit without blocking the caller. Output lines go to the monitor or to
        /// OutputResultData, and error text goes to ErrResult. Only a failure to start or wait
        /// gives 9042; problems inside the program show up through IsPyError.
        /// </summary>
        public async Task<(int ErrCode, string ErrMessage)> StartPythonProcess(string workingDirectory, 
                                                                               string arguments, StatMonitor StMonitor)
        {
            int ErrCode = 0;
            string ErrMessage = null;
            try
            {
                // UseShellExecute must be false for the streams to be redirected, and
                // CreateNoWindow keeps a console window from opening.
                var start = new ProcessStartInfo
                {
                    FileName = Globals.ThisAddIn.ClntParameters.Python,
                    WorkingDirectory = workingDirectory,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                var process = new Process()
                {
                    StartInfo = start,
                    EnableRaisingEvents = true
                };

                // With a monitor, each output line is posted through StMonitor.BeginInvoke rather
                // than written directly from the handler, which runs on a background thread. In
                // that case OutputResultData stays empty.
                if (StMonitor != null)
                    process.OutputDataReceived +=
                        (sender, args) => StMonitor.BeginInvoke(new Action(() =>
                        {
                            // At the end of the stream the handler gets null Data, which adds just
                            // a line break here.
                            StMonitor.AppendText(args.Data + Environment.NewLine);
                        })
                        );
                else
                    process.OutputDataReceived += (sender, args) => OutputResultData.AppendLine(args.Data);
                // Error lines are appended without newlines, so several lines run together in
                // GetProcessError. The null that ends the stream adds nothing.
                process.ErrorDataReceived += (sender, args) => ErrResult.Append(args.Data);
                // The handlers are attached before Start, and asynchronous reading begins right
                // after it; the Begin…ReadLine calls are valid only once the process has started.
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // WaitForExit runs on a pool thread so the awaiting caller, such as a UI thread,
                // stays free. The parameterless overload also waits until the redirected streams
                // have been read to the end, so both buffers are complete when this returns. The
                // exit code is not examined.
                await Task.Run(() => process.WaitForExit());
            }
            catch (Exception ex)
            {
                // Covers a missing interpreter, a bad working directory and similar start
                // failures; the exception message follows the fixed text after a line break.
                ErrCode = 9042;
                ErrMessage = "Ошибка запуска программы Python: " + Environment.NewLine + ex.Message;
            }
            // On success both values are defaults (0 and null). The program's own outcome has to
            // be judged from IsPyError and the files it wrote.
            return (ErrCode, ErrMessage);
        }
        /// <summary>
        /// Returns the collected standard output. It is empty when a monitor received the output
        /// instead.
        /// </summary>
        public string GetResultData()
        {
            return OutputResultData.ToString();
        }
        /// <summary>
        /// Error text collected over every run on this instance, with lines joined without
        /// separators.
        /// </summary>
        public string GetProcessError()
        {
            return ErrResult.ToString();
        }
        /// <summary>
        /// Any text on standard error counts as failure, including warnings the program only
        /// printed there.
        /// </summary>
        public bool IsPyError()
        {
            return ErrResult.Length != 0;
        }
    }
}
