/*
 * Loads a sheet's areas from the shared model and fills each one's settings and dictionary links
 * from JSON columns in the database. It also reads and versions a table's JSON data, and checks
 * that user dictionary hierarchies are consistent. LoadSheet2 builds areas from the sheet's
 * children in the general hierarchy, then runs two queries on one command: area parameters first,
 * then area links that add dictionary selections to the X or Y axis. The *Opn methods open the
 * database themselves when the loader is closed, do the work, then close it; otherwise they use
 * the open connection. The hierarchy checks walk each value's parent chain per hierarchy,
 * rejecting missing parents, self-parenting and cycles.
 */
using ElveBex.MSHData;
using ElveBex.Properties;
using Newtonsoft.Json;
using Npgsql.PostgresTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ElveBex.DraroTro
{
    internal partial class MShLoader
    {
        /// <summary>
        /// Returns 0 on success, 1001 when a query or conversion throws, and 1002 when the loader
        /// is not open. If ShtCode is not found in the model it returns 0 and leaves Sht null, so
        /// callers must check Sht as well as the code.
        /// </summary>
        public int LoadSheet2(MShFullModel FModel, string ShtCode, out MShSheet Sht, out string ErrMessage)
        {
            int err = 0;
            ErrMessage = null;

            Sht = null;

            // Everything below depends on this lookup; a null result skips all loading and
            // database work.
            MShDicValue ShtDic = FModel.Model.GetGnByCode(ShtCode);
            if (ShtDic != null)
            {
                string ShtGnIdnt = ShtDic.GetGnIdnt(); // Идентификатор листа
                string WrkbkGnCode = ShtDic.GetGnParent(); // Код книги родителя
                // Unlike the *Opn methods, this needs an already open connection and never opens
                // one itself.
                if (IsOpen == true)
                {
                    // Континуум открыт
                    if (FModel.Sheets.TryGetValue(ShtGnIdnt, out (MShSheet, int) Value))
                    {
                        // An already cached sheet object is reused, and its areas are cleared so
                        // that a reload replaces them rather than appending duplicates.
                        Sht = Value.Item1;
                        Sht.Areas.Clear();
                    }
                    else
                    {
                        // A sheet not yet cached is created and takes its parameters from its
                        // general dictionary value.
                        Sht = new MShSheet();
                        Sht.SetDVParameters(ShtDic);
                    }
                    // Чтение областей
                    MShSelection AreaSelection = new MShSelection(FModel.Model.General.ObjCode, new SelectionRule()
                    {
                        Action = "TO",
                        OperationType = "CHILDS",
                        IsIcl = false,
                        HierCode = "MShGenHier",
                        Values = new List<string>() { ShtDic.ValCode }
                    });
                    // Applying the selection fills Status; Item1 of each entry is used below as an
                    // index into General.Values.
                    AreaSelection.limit(FModel, true, null);
                    for (int i = 0; i < AreaSelection.Status.Count; i++)
                    {
                        // AttrVals[0] and AttrVals[1] supply the short and full names, so each
                        // area value needs at least two attributes.
                        MShDicValue AreaValue = FModel.Model.General.Values[AreaSelection.Status[i].Item1];
                        Sht.Areas.Add(new MShArea()
                        {
                            ObjCode = AreaValue.ValCode,
                            ObjName = Convert.ToString(AreaValue.AttrVals[0]),
                            ObjFullName = Convert.ToString(AreaValue.AttrVals[1]),
                            GnType = AreaValue.GetGnType(),
                            FormulaIdent = AreaValue.GetGnIdnt(),
                            ShtCode = ShtCode,
                            WrkBkIdnt = (WrkbkGnCode == null) ? null : FModel.Model.GetGnIdntByCode(WrkbkGnCode),
                            ShtIdnt = ShtGnIdnt,
                            FModel = FModel
                        });
                    }
                    // Чтение параметров областей
                    try
                    {
                        // One command serves both queries; the version and sheet parameters
                        // created here are reused by the link query.
                        using (DbCommand Comm = LoaderDbConnection.CreateCommand())
                        {
                            // Columns are read by position below (0 is the area code, 3 to 11 the
                            // JSON settings), so this list and those indexes must change together.
                            string sqlText = "select ShtArCode, ShtArShName, ShtArLngName, ShtArParameters, ShtArFilterExpressionX, ShtArFilterExpressionY, ShtArFormatRulesX, ShtArFormatRulesY, ShtArMeasFormulas, ShtArExtHeaderX, ShtArExtHeaderY, ShtArAxisFormatRules";
                            string sqlWhere = " where VrCode=? and ShtRef=? and LangCode=? order by ShtArSortNum";
                            string sqlFrom = " from MSHShtAreasLD";
                            Comm.CommandText = sqlText + sqlFrom + sqlWhere;
                            DbParameter VrParameter = Comm.CreateParameter();
                            VrParameter.DbType = DbType.Int32;
                            // A non-numeric version code makes Convert.ToInt32 throw; the outer
                            // catch turns that into error 1001.
                            VrParameter.Value = Convert.ToInt32(FModel.Model.Vers.ValCode);
                            Comm.Parameters.Add(VrParameter);
                            DbParameter ShtParameter = Comm.CreateParameter();
                            ShtParameter.DbType = DbType.Int32;
                            ShtParameter.Value = Convert.ToInt32(ShtDic.ValCode);
                            Comm.Parameters.Add(ShtParameter);
                            DbParameter LangParameter = Comm.CreateParameter();
                            LangParameter.DbType = DbType.String;
                            // A null language identifier becomes an empty string so the parameter
                            // always has a value.
                            LangParameter.Value = Globals.ThisAddIn.ClntParameters.GetLangugeIdnt() ?? string.Empty;
                            Comm.Parameters.Add(LangParameter);
                            try
                            {
                                using (DbDataReader DataReader = Comm.ExecuteReader())
                                {
                                    string AreaCode, s;
                                    // err is only set in the catch outside this loop, so in
                                    // practice every row is read.
                                    while ((DataReader.Read() == true) && (err == 0))
                                    {
                                        if (DataReader.IsDBNull(0) == false)
                                        {
                                            int idx;
                                            // The integer area code is turned into text to match
                                            // ObjCode; rows for areas that are no longer children
                                            // of the sheet find no index and are ignored.
                                            AreaCode = Convert.ToString(DataReader.GetInt32(0));
                                            if ((idx = Sht.Areas.FindIndex(a => a.ObjCode.Equals(AreaCode))) >= 0)
                                            {
                                                // Each JSON column is parsed on its own: a parse
                                                // failure is logged with code 3000 and leaves that
                                                // property as it was, and the other columns are
                                                // still read.
                                                if (DataReader.IsDBNull(3) == false)
                                                {
                                                    s = DataReader.GetString(3);
                                                    try
                                                    {
                                                        Sht.Areas[idx].ArParameters = JsonConvert.DeserializeObject<MShAreaParameters>(s);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        MShMessage.ErrorToLog(3000, ex.Message);
                                                    }
                                                }
                                                if (DataReader.IsDBNull(4) == false)
                                                {
                                                    // Count() counts characters, so an empty string
                                                    // leaves the X filter expression untouched; only the
                                                    // two filter columns get this empty-text check.
                                                    if ((s = DataReader.GetString(4)).Count() > 0)
                                                    {
                                                        try
                                                        {
                                                            Sht.Areas[idx].AxisX.FilterExpression = JsonConvert.DeserializeObject<MShFilterExpression>(s);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            MShMessage.ErrorToLog(3000, ex.Message);
                                                        }
                                                    }
                                                }
                                                if (DataReader.IsDBNull(5) == false)
                                                {
                                                    // Same rule as the X filter: empty text is skipped,
                                                    // and non-empty text that fails to parse is logged.
                                                    if ((s = DataReader.GetString(5)).Count() > 0)
                                                    {
                                                        try
                                                        {
                                                            Sht.Areas[idx].AxisY.FilterExpression = JsonConvert.DeserializeObject<MShFilterExpression>(s);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            MShMessage.ErrorToLog(3000, ex.Message);
                                                        }
                                                    }
                                                }
                                                if (DataReader.IsDBNull(6) == false)
                                                {
                                                    s = DataReader.GetString(6);
                                                    try
                                                    {
                                                        Sht.Areas[idx].AxisX.FormatRules = JsonConvert.DeserializeObject<List<MShAxisFormatRule>>(s);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        MShMessage.ErrorToLog(3000, ex.Message);
                                                    }
                                                }
                                                if (DataReader.IsDBNull(7) == false)
                                                {
                                                    s = DataReader.GetString(7);
                                                    try
                                                    {
                                                        Sht.Areas[idx].AxisY.FormatRules = JsonConvert.DeserializeObject<List<MShAxisFormatRule>>(s);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        MShMessage.ErrorToLog(3000, ex.Message);
                                                    }
                                                }
                                                if (DataReader.IsDBNull(8) == false)
                                                {
                                                    s = DataReader.GetString(8);
                                                    try
                                                    {
                                                        // Measure formulas and data formats are keyed by
                                                        // string, each value a three-item tuple, which
                                                        // Newtonsoft.Json reads from Item1, Item2 and Item3
                                                        // properties.
                                                        Sht.Areas[idx].MeasFrmlsDtFrmts = JsonConvert.DeserializeObject<Dictionary<string, (List<MShMeasFormula>, MShMeasDataFormat, int)>>(s);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        MShMessage.ErrorToLog(3000, ex.Message);
                                                    }
                                                }
                                                if (DataReader.IsDBNull(9) == false)
                                                {
                                                    s = DataReader.GetString(9);
                                                    try
                                                    {
                                                        Sht.Areas[idx].AxisX.ExtHeaders = JsonConvert.DeserializeObject<List<MSHExtHeader>>(s);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        MShMessage.ErrorToLog(3000, ex.Message);
                                                    }
                                                }
                                                if (DataReader.IsDBNull(10) == false)
                                                {
                                                    s = DataReader.GetString(10);
                                                    try
                                                    {
                                                        Sht.Areas[idx].AxisY.ExtHeaders = JsonConvert.DeserializeObject<List<MSHExtHeader>>(s);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        MShMessage.ErrorToLog(3000, ex.Message);
                                                    }
                                                }
                                                if (DataReader.IsDBNull(11) == false)
                                                {
                                                    s = DataReader.GetString(11);
                                                    try
                                                    {
                                                        // Column 11 holds format rules for the area as a
                                                        // whole, separate from the per-axis rules in columns
                                                        // 6 and 7.
                                                        Sht.Areas[idx].AxisFormatRules = JsonConvert.DeserializeObject<List<MShAxisFormatRule>>(s);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        MShMessage.ErrorToLog(3000, ex.Message);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A reader failure records 1001 and its message, and this also
                                // skips the link query below.
                                err = 1001;
                                ErrMessage = e.Message;
                            }
                            // Чтение привязок областей
                            if (err == 0)
                            {
                                // The link query has no language filter and is ordered by
                                // ShtArLinkDicSortNum, so each axis gets its dictionaries in that
                                // order.
                                sqlText = "select ShtArLinkRef, ShtArLinkDicRef, ShtArLinkDicLocation, ShtArLinkSelection, ShtArLinkDicFormat, ShtArLinkDicAddValues";
                                sqlWhere = " where VrCode=? and ShtRef=? ";
                                sqlFrom = " from MSHShtArLinksLD";
                                string sqlOrderBy = " order by ShtArLinkDicSortNum";
                                Comm.CommandText = sqlText + sqlFrom + sqlWhere + sqlOrderBy;
                                // The "?" placeholders bind by position, so the list is rebuilt
                                // with just the version and sheet parameters to match the two
                                // placeholders; the language parameter is dropped.
                                Comm.Parameters.Clear();
                                Comm.Parameters.Add(VrParameter);
                                Comm.Parameters.Add(ShtParameter);
                                try
                                {
                                    using (DbDataReader DataReader = Comm.ExecuteReader())
                                    {
                                        MShArDicFormat DicFormat;
                                        MShDimAddValuesParameters AddValueParm;
                                        while ((DataReader.Read() == true) && (err == 0))
                                        {
                                            // A link needs its area reference, dictionary
                                            // reference and axis location; a row missing any of
                                            // them is skipped.
                                            if ((DataReader.IsDBNull(0) == false) && (DataReader.IsDBNull(1) == false) && (DataReader.IsDBNull(2) == false))
                                            {
                                                string ShtArLinkRef = Convert.ToString(DataReader.GetInt32(0)), ShtArLinkDicRef;
                                                int idx;
                                                if ((idx = Sht.Areas.FindIndex(ar => ar.ObjCode.Equals(ShtArLinkRef))) >= 0)
                                                {
                                                    ShtArLinkDicRef = Convert.ToString(DataReader.GetInt32(1));
                                                    // Links to dictionaries that are not loaded in the
                                                    // model are skipped.
                                                    if (FModel.Model.Dictionaries.TryGetValue(ShtArLinkDicRef, out MShDictionary Dic))
                                                    {
                                                        string s;
                                                        MShSelection Selection;
                                                        if (DataReader.IsDBNull(3) == false)
                                                        {
                                                            s = DataReader.GetString(3);
                                                            try
                                                            {
                                                                Selection = JsonConvert.DeserializeObject<MShSelection>(s);
                                                                // A stored selection for the measures dictionary
                                                                // always gets FinSort set to 9 after it is parsed.
                                                                if (Selection != null && Selection.DicCode != null && Selection.DicCode.Equals(Settings.Default.MeasuresCode))
                                                                    Selection.FinSort = 9;
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                MShMessage.ErrorToLog(3000, ex.Message);
                                                                // A selection that fails to parse is logged, and the
                                                                // link is still added below with a null Selection.
                                                                Selection = null;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // With no stored selection, the measures dictionary
                                                            // gets a selection limited to this area's measures,
                                                            // and any other dictionary gets one default rule.
                                                            if (Dic.ObjCode.Equals(Settings.Default.MeasuresCode))
                                                            {
                                                                Selection = new MShSelection(Dic.ObjCode);
                                                                Selection.SetMeasAreaSelection(Sht.Areas[idx].ObjCode);
                                                            }
                                                            else
                                                            {
                                                                Selection = new MShSelection(Dic.ObjCode);
                                                                Selection.Rules.Add(new SelectionRule());
                                                            }
                                                        }
                                                        if (DataReader.IsDBNull(4) == false)
                                                        {
                                                            s = DataReader.GetString(4);
                                                            try
                                                            {
                                                                DicFormat = JsonConvert.DeserializeObject<MShArDicFormat>(s);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                MShMessage.ErrorToLog(3000, ex.Message);
                                                                // A format that fails to parse becomes null; a
                                                                // missing format gets a default with a single
                                                                // default field.
                                                                DicFormat = null;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            DicFormat = new MShArDicFormat();
                                                            DicFormat.DicFields.Add(new MShDicField());
                                                        }
                                                        if (DataReader.IsDBNull(5) == false)
                                                        {
                                                            s = DataReader.GetString(5);
                                                            try
                                                            {
                                                                AddValueParm = JsonConvert.DeserializeObject<MShDimAddValuesParameters>(s);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                MShMessage.ErrorToLog(3000, ex.Message);
                                                                // Add-values settings follow the same pattern: null
                                                                // on a parse failure, a new default object when the
                                                                // column is empty.
                                                                AddValueParm = null;
                                                            }
                                                        }
                                                        else
                                                            AddValueParm = new MShDimAddValuesParameters();
                                                        // Only "X" and "Y" are handled; any other location
                                                        // drops the link after its selection and format have
                                                        // been built.
                                                        switch (DataReader.GetString(2))
                                                        {
                                                            case "X":
                                                                Sht.Areas[idx].AxisX.Dics.Add(new DicSelFrm()
                                                                {
                                                                    Selection = Selection,
                                                                    DicFormat = DicFormat,
                                                                    DicAddValues = AddValueParm,
                                                                    IsRefresh = false
                                                                });
                                                                // MeasIndSet runs after every add, so it always sees
                                                                // the axis's current dictionary list.
                                                                Sht.Areas[idx].AxisX.MeasIndSet();
                                                                break;
                                                            case "Y":
                                                                Sht.Areas[idx].AxisY.Dics.Add(new DicSelFrm()
                                                                {
                                                                    Selection = Selection,
                                                                    DicFormat = DicFormat,
                                                                    DicAddValues = AddValueParm,
                                                                    IsRefresh = false
                                                                });
                                                                // The same refresh runs for the Y axis after its
                                                                // dictionary is added.
                                                                Sht.Areas[idx].AxisY.MeasIndSet();
                                                                break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    err = 1001;
                                    ErrMessage = e.Message;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        err = 1001;
                        ErrMessage = e.Message;
                    }
                    // On success the sheet is cached with -1 as its second item. On any error the
                    // entry is removed, even one cached before this call, while Sht still points
                    // to the partly filled object.
                    if (err == 0)
                        FModel.Sheets[ShtGnIdnt] = (Sht, -1);
                    else
                        FModel.Sheets.Remove(ShtGnIdnt);
                }
                else
                {
                    err = 1002;
                    // Error 1002 means the loader was not open when the sheet was requested.
                    ErrMessage = "БД не открыта";
                }
            }

            return err;
        }

        /// <summary>
        /// Returns the stored JSON text for a version and general code, or null. Non-numeric codes
        /// return null at once with a fresh, default Err and run no query.
        /// </summary>
        public string GetTableDataDATAJsonOpn(string VrCode, string GnCode, out MShError Err)
        {
            object RetVal = null;

            Err = new MShError();

            // Parsing to long and writing the numbers back with the invariant culture means only
            // digits, and possibly a minus sign, are joined into the SQL text.
            if (!long.TryParse(VrCode, out long VrCodeNum) || !long.TryParse(GnCode, out long GnCodeNum))
                return null;

            string DataCommand = "SELECT DtTablesValsData FROM MSHDataTablesValuesLD WHERE VrCode=" + VrCodeNum.ToString(CultureInfo.InvariantCulture) + " and DtTablesValsGnRef=" + GnCodeNum.ToString(CultureInfo.InvariantCulture);
            // When the loader is closed it is opened only for this call and closed again;
            // otherwise the open connection is used.
            if (Globals.ThisAddIn.Loader.IsOpen == false)
            {
                using (Globals.ThisAddIn.Loader.OpenDB(out Err.ErrCode, out Err.ErrMessage))
                {
                    try
                    {
                        // The query only runs when opening succeeded; RunScalarSQL then replaces
                        // Err with its own result.
                        if (Err.ErrCode == 0)
                        {
                            RetVal = RunScalarSQL(DataCommand, out Err);
                        }
                    }
                    catch
                    {
                        ;
                    }
                    // CloseDB runs inside the using block, before OpenDB's returned object is
                    // disposed, and may write its message into Err.ErrMessage.
                    Globals.ThisAddIn.Loader.CloseDB(ref Err.ErrMessage);
                }
                // Two full garbage collections are forced after each temporary open and close.
                GC.Collect();
                GC.Collect();
            }
            else
            {
                RetVal = RunScalarSQL(DataCommand, out Err);
            }

            // The scalar is returned as text, and a null result stays null.
            return (RetVal == null) ? null : RetVal.ToString();
        }

        /// <summary>
        /// Saves table JSON, opening and closing the database only when the loader is closed, in
        /// the same way as GetTableDataDATAJsonOpn.
        /// </summary>
        public int SaveTableDataDATAJsonOpn(int GnCode, string ValueJson, out string ErrMessage)
        {
            int Err = 0;

            ErrMessage = null;

            if (Globals.ThisAddIn.Loader.IsOpen == false)
            {
                // The OpenDB result is written into Err and ErrMessage first; the save below then
                // overwrites both with its own result.
                using (Globals.ThisAddIn.Loader.OpenDB(out Err, out ErrMessage))
                {
                    try
                    {
                        Err = SaveTableDataDATAJson(GnCode, ValueJson, out ErrMessage);
                    }
                    catch
                    {
                        ;
                    }
                    // CloseDB takes ErrMessage by reference and can change the message returned to
                    // the caller.
                    Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                }
                GC.Collect();
                GC.Collect();
            }
            else
            {
                Err = SaveTableDataDATAJson(GnCode, ValueJson, out ErrMessage);
            }

            return Err;
        }

        /// <summary>
        /// Saves a new version of the table data. It gives the current row an end date and inserts
        /// a new row that begins at that same moment. Returns 0, or 1004 with the exception message
        /// if either statement throws.
        /// </summary>
        public int SaveTableDataDATAJson(int GnCode, string ValueJson, out string ErrMessage)
        {
            int err = 0;

            ErrMessage = null;
            try
            {
                // The time is taken once so that the closed row's end date and the new row's begin
                // date are equal.
                DateTime dt = DateTime.Now;
                using (DbCommand Comm = CreateCommand())
                {
                    // Close the current row
                    Comm.CommandText = "Update MSHDataTablesValues Set DtTablesValsEndDate = ? Where DtTablesValsEndDate>= ? and DtTablesValsGnRef = ?";
                    DbParameter EndDateParameter = CreateParameter();
                    EndDateParameter.DbType = DbType.Date;
                    EndDateParameter.Value = dt;
                    Comm.Parameters.Add(EndDateParameter);
                    // Each positional "?" needs its own parameter, so the same time is added twice
                    // for the two date placeholders.
                    DbParameter EndDateParameter1 = CreateParameter();
                    EndDateParameter1.DbType = DbType.Date;
                    EndDateParameter1.Value = dt;
                    Comm.Parameters.Add(EndDateParameter1);
                    DbParameter GenParameter = CreateParameter();
                    GenParameter.DbType = DbType.Int32;
                    GenParameter.Value = Convert.ToInt32(GnCode);
                    Comm.Parameters.Add(GenParameter);
                    Comm.ExecuteNonQuery();

                    // Insert new row
                    Comm.Parameters.Clear();
                    Comm.CommandText = "insert into MSHDataTablesValues (DtTablesValsGnRef, DtTablesValsData, DtTablesValsBegDate) values(?, ?, ?)";
                    DbParameter GnParameter = CreateParameter();
                    GnParameter.DbType = DbType.Int32;
                    GnParameter.Value = Convert.ToInt32(GnCode);
                    Comm.Parameters.Add(GnParameter);
                    DbParameter DtParameter = CreateParameter();
                    // The JSON is sent as a fixed-length string whose size is its own length; a
                    // null JSON is stored as a database null.
                    DtParameter.DbType = DbType.StringFixedLength;
                    if (ValueJson != null)
                    {
                        DtParameter.Size = ValueJson.Length;
                        DtParameter.Value = ValueJson;
                    }
                    else
                        DtParameter.Value = DBNull.Value;
                    Comm.Parameters.Add(DtParameter);
                    DbParameter BegDateParameter = CreateParameter();
                    BegDateParameter.DbType = DbType.Date;
                    BegDateParameter.Value = dt;
                    Comm.Parameters.Add(BegDateParameter);
                    Comm.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                err = 1004;
                ErrMessage = ex.Message;
            }

            return err;
        }

        /// <summary>
        /// True when the dictionary's code is found as a dictionary-type value in either the dev or
        /// the admin repository. A null dictionary, a blank code or no add-in instance gives false.
        /// </summary>
        private bool IsUserDictionaryForHierarchyValidation(MShDictionary Dic)
        {
            if (Dic == null || string.IsNullOrWhiteSpace(Dic.ObjCode) || Globals.ThisAddIn == null)
                return false;

            return IsUserDictionaryInModel(Globals.ThisAddIn.RepositoryDev, Dic.ObjCode) ||
                   IsUserDictionaryInModel(Globals.ThisAddIn.RepositoryAdmin, Dic.ObjCode);
        }

        /// <summary>
        /// Looks up the code case-insensitively among non-deleted general values. Only the first
        /// match is type-checked, so if it is not a dictionary the result is false even when a
        /// later match is one. A missing model, general dictionary or value list gives false.
        /// </summary>
        private static bool IsUserDictionaryInModel(MShFullModel FModel, string DicCode)
        {
            if (FModel == null || FModel.Model == null || FModel.Model.General == null ||
                FModel.Model.General.Values == null || string.IsNullOrWhiteSpace(DicCode))
                return false;

            MShDicValue MgValue = FModel.Model.General.Values.Find(v => v != null &&
                                                                        v.State != (short)ValueState.Deleted &&
                                                                        !string.IsNullOrWhiteSpace(v.ValCode) &&
                                                                        string.Equals(v.ValCode, DicCode, StringComparison.OrdinalIgnoreCase));

            return MgValue != null && MgValue.GetGnType() == (int)GeneralType.Dictionary;
        }

        /// <summary>
        /// Null, DBNull, empty and whitespace-only parent codes all become null, which later code
        /// reads as "no parent".
        /// </summary>
        private static string NormalizeDictionaryHierarchyParentCode(object ParentCode)
        {
            if (ParentCode == null || ParentCode == DBNull.Value)
                return null;

            string ParentCodeText = Convert.ToString(ParentCode);
            return string.IsNullOrWhiteSpace(ParentCodeText) ? null : ParentCodeText;
        }

        /// <summary>
        /// Returns true with a null message when every hierarchy is consistent, or false with a
        /// message for the first problem found. A dictionary with no values or no hierarchies
        /// passes unchecked.
        /// </summary>
        private bool ValidateUserDictionaryHierarchyValues(MShDictionary Dic, out string ErrMessage)
        {
            ErrMessage = null;

            if (Dic == null || Dic.Values == null || Dic.HierList == null || Dic.HierList.Count == 0)
                return true;

            // Deleted values are left out, so they are neither checked nor accepted as parents.
            List<MShDicValue> VisibleValues = Dic.Values.Where(v => v != null && v.State != (short)ValueState.Deleted).ToList();
            // Codes are compared ignoring case, so "A1" and "a1" count as the same element and are
            // rejected below as a duplicate.
            Dictionary<string, MShDicValue> ValuesByCode = new Dictionary<string, MShDicValue>(StringComparer.OrdinalIgnoreCase);

            foreach (MShDicValue Value in VisibleValues)
            {
                // Every active value must have a link for each hierarchy before any hierarchy
                // index is used; e.g. with 2 hierarchies, a value with only 1 link fails here.
                if (Value.HierLinks == null || Value.HierLinks.Length < Dic.HierList.Count)
                {
                    ErrMessage = "У элемента справочника '" + Convert.ToString(Value.ValCode) + "' не согласован массив пользовательских иерархий.";
                    return false;
                }

                // Values with a blank code stay out of the map; they cannot be parents, but they
                // pass as long as they have no parent.
                if (!string.IsNullOrWhiteSpace(Value.ValCode))
                {
                    if (ValuesByCode.ContainsKey(Value.ValCode))
                    {
                        ErrMessage = "В пользовательском справочнике обнаружен повторяющийся код элемента '" + Value.ValCode + "'. Невозможно однозначно проверить иерархию.";
                        return false;
                    }

                    ValuesByCode.Add(Value.ValCode, Value);
                }
            }

            for (int Idx = 0; Idx < Dic.HierList.Count; Idx++)
            {
                // Messages name the hierarchy by its ObjName, then FormulaIdent, then its index as
                // text.
                string HierName = (Dic.HierList[Idx] == null) ? Convert.ToString(Idx) : (Dic.HierList[Idx].ObjName ?? Dic.HierList[Idx].FormulaIdent ?? Convert.ToString(Idx));

                foreach (MShDicValue Value in VisibleValues)
                {
                    // Item2 of a hierarchy link holds the parent code; values with no parent are
                    // roots and need no further checks.
                    string ParentCode = NormalizeDictionaryHierarchyParentCode(Value.HierLinks[Idx].Item2);
                    if (string.IsNullOrEmpty(ParentCode))
                        continue;

                    if (string.IsNullOrWhiteSpace(Value.ValCode))
                    {
                        ErrMessage = "У элемента с незаполненным кодом задан родитель '" + ParentCode + "' в иерархии '" + HierName + "'.";
                        return false;
                    }

                    // The parent must be an active value of this dictionary, found by
                    // case-insensitive code.
                    if (!ValuesByCode.TryGetValue(ParentCode, out MShDicValue ParentValue))
                    {
                        ErrMessage = "Родительский элемент '" + ParentCode + "' для элемента '" + Value.ValCode + "' не найден среди активных значений справочника.";
                        return false;
                    }

                    // Direct self-parenting is reported before the chain walk below.
                    if (string.Equals(Value.ValCode, ParentValue.ValCode, StringComparison.OrdinalIgnoreCase))
                    {
                        ErrMessage = "Элемент справочника '" + Value.ValCode + "' не может быть родителем самого себя в иерархии '" + HierName + "'.";
                        return false;
                    }

                    // The walk starts at the parent and climbs toward a root. With A→B→C and C a
                    // root, checking A visits B, then C, then stops because C has no parent. With
                    // A→B→A, checking A reaches A again and is reported. MaxSteps bounds the walk
                    // by the number of active values plus one.
                    HashSet<string> VisitedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    MShDicValue CurrentValue = ParentValue;
                    int MaxSteps = VisibleValues.Count + 1;

                    for (int Step = 0; CurrentValue != null && Step < MaxSteps; Step++)
                    {
                        if (CurrentValue.HierLinks == null || CurrentValue.HierLinks.Length <= Idx)
                        {
                            ErrMessage = "У элемента справочника '" + Convert.ToString(CurrentValue.ValCode) + "' не согласован массив пользовательских иерархий.";
                            return false;
                        }

                        // A negative Item3 is treated as "not in this hierarchy", and every
                        // ancestor is checked for it, the first parent included.
                        if (CurrentValue.HierLinks[Idx].Item3 < 0)
                        {
                            ErrMessage = "Элемент '" + Convert.ToString(CurrentValue.ValCode) + "' используется как родитель, но не входит в иерархию '" + HierName + "'.";
                            return false;
                        }

                        // The visited set catches loops that do not pass through the value being
                        // checked: with A→B and B↔C, checking A visits B, C, then B again, and
                        // stops here.
                        if (string.IsNullOrWhiteSpace(CurrentValue.ValCode) || !VisitedCodes.Add(CurrentValue.ValCode))
                        {
                            ErrMessage = "В иерархии '" + HierName + "' обнаружен цикл в цепочке родителей.";
                            return false;
                        }

                        // The chain has come back to the value being checked, e.g. A→B→A.
                        if (string.Equals(CurrentValue.ValCode, Value.ValCode, StringComparison.OrdinalIgnoreCase))
                        {
                            ErrMessage = "Для элемента '" + Value.ValCode + "' обнаружена циклическая ссылка в иерархии '" + HierName + "'.";
                            return false;
                        }

                        string NextParentCode = NormalizeDictionaryHierarchyParentCode(CurrentValue.HierLinks[Idx].Item2);
                        if (string.IsNullOrEmpty(NextParentCode))
                        {
                            CurrentValue = null;
                            break;
                        }

                        // A missing ancestor stops validation; the lookup also sets CurrentValue
                        // to null on a miss.
                        if (!ValuesByCode.TryGetValue(NextParentCode, out CurrentValue))
                        {
                            ErrMessage = "В цепочке родителей иерархии '" + HierName + "' не найден активный элемент '" + NextParentCode + "'.";
                            return false;
                        }
                    }

                    // CurrentValue is non-null here only when the walk used up MaxSteps without
                    // reaching a root.
                    if (CurrentValue != null)
                    {
                        ErrMessage = "В иерархии '" + HierName + "' обнаружена циклическая ссылка.";
                        return false;
                    }
                }
            }

            // All active values passed every hierarchy check.
            return true;
        }
    }
}
