/*
 * Defines descriptions of dictionary fields and dictionary tables, each with Copy/Clone methods
 * that produce independent instances, plus part of MShLoader: its connection state and two
 * methods. SaveGnAttr versions a general object's attributes in MSHGnAttributes. It closes the
 * rows still valid at the save date, then inserts the current attribute values as a new row
 * beginning at that date. It uses its own transaction unless CurrentTransaction is set.
 * GetSQLForDictionaryTables_LD0 turns a list of table descriptions into one SELECT that left-joins
 * every further table to the first by code field and, for language tables, by language code.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Linq;

using Microsoft.Data.Sqlite;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Describes one field of a dictionary table and how it is laid out. TableType, DimValue and
    /// ArgumentsIndex start at 0, -1 and -1, the "normal" case, and the two hierarchy lists stay
    /// null until set.
    /// </summary>
    public class MShDicTableField
    {
        public string FieldName;
        public string TypeValue;
        public string AddDVTableName;
        // Type of the table: 0 - default normal, 1 - 1-dimensional Array, 2 - metrix placed on the sheet
        public int TableType { get; set; } = 0;
        // -1 - default normal, 0, 1, 2 - index of dimension we config in case of series placed horisontally
        public int DimValue = -1;
        // -1 - default normal, >=0 index of argument we config
        public int ArgumentsIndex = -1;
        public List<int> HierIndList { get; set; } = null;
        public List<int> HierLinkParam = null;
        /// <summary>
        /// Copying all fields from "this" to "Dest" MShDicTableField instances
        /// </summary>
        /// <param name="Dest"> Destination MShDicTableField instance</param>
        public void Copy(MShDicTableField Dest)
        {
            // Overwrites every member of Dest, which must not be null. Strings and numbers are
            // assigned directly, while the two int lists are rebuilt as new lists, so later edits
            // to one instance's lists never show in the other.
            Dest.FieldName = this.FieldName;
            Dest.TypeValue = this.TypeValue;
            Dest.AddDVTableName = this.AddDVTableName;

            // Copy the table type and index properties
            Dest.TableType = this.TableType;
            Dest.DimValue = this.DimValue;
            Dest.ArgumentsIndex = this.ArgumentsIndex;

            // Copy HierIndList - create a new list with same values (or null if source is null)
            Dest.HierIndList = this.HierIndList == null ? null : this.HierIndList.Select(h => h).ToList();

            // Copy HierLinkParam - create a new list with same values (or null if source is null)
            Dest.HierLinkParam = this.HierLinkParam == null ? null : this.HierLinkParam.Select(p => p).ToList();
        }
        /// <summary>
        /// Making a copy of all fields from "this" and reaturning as a new instance of MShDicTableField
        /// </summary>
        /// <returns> Cloned MShDicTableField instance</returns>
        public MShDicTableField Clone()
        {
            // A fresh instance filled through Copy, so it shares no list with this one.
            MShDicTableField Ret = new MShDicTableField();
            this.Copy(Ret);
            return Ret;
        }
    }

    /// <summary>
    /// Names a dictionary table and its special columns (code, begin and end dates, deleted flag,
    /// language). GetSQLForDictionaryTables_LD0 needs TableName, CodeFieldName and CodeFieldType,
    /// and treats EndDateFieldName, IsLang and LangFieldName as optional.
    /// </summary>
    [Serializable]
    public class MShDicTableName
    {
        /// <summary>
        /// Copying all fields from "this" to "Dest" MShDicTableName instances
        /// </summary>
        /// <param name="Dest"> Destination MShDicTableName instance</param>
        public void Copy(MShDicTableName Dest)
        {
            // Copies all eight properties; they are strings or a bool, so Dest ends up independent
            // of this instance.
            Dest.TableName = this.TableName;
            Dest.CodeFieldName = this.CodeFieldName;
            Dest.CodeFieldType = this.CodeFieldType;
            Dest.BegDateFieldName = this.BegDateFieldName;
            Dest.EndDateFieldName = this.EndDateFieldName;
            Dest.IsDeletedFieldName = this.IsDeletedFieldName;
            Dest.LangFieldName = this.LangFieldName;
            Dest.IsLang = this.IsLang;
        }

        /// <summary>
        /// Making a copy of all fields from "this" and reaturning as a new instance of MShDicTableName
        /// </summary>
        /// <returns> Cloned MShDicTableName instance</returns>
        public MShDicTableName Clone()
        {
            MShDicTableName Ret = new MShDicTableName();
            this.Copy(Ret);
            return Ret;
        }

        /// <summary>
        /// Overloaded ToString() returns TableName field
        /// </summary>
        /// <returns> TableName field of MShDicTableName instance</returns>
        public override string ToString()
        {
            // May return null, since TableName starts as null.
            return this.TableName;
        }

        /// <summary>
        /// ReadOnly(false) keeps the property editable; the three localized attributes take their
        /// description, category and display name from resource keys in ForPropertyGrid.
        /// </summary>
        [ReadOnly(false)]
        [LocalizedDescription("DicTablProp_TableName_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicTablCat_TableParams", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicTablProp_TableName", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string TableName { get; set; } = null;

        [ReadOnly(false)]
        [LocalizedDescription("DicTablProp_CodeFieldName_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicTablCat_TableParams", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicTablProp_CodeFieldName", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string CodeFieldName { get; set; } = null;

        [ReadOnly(false)]
        [LocalizedDescription("DicTablProp_CodeFieldType_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicTablCat_TableParams", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicTablProp_CodeFieldType", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string CodeFieldType { get; set; } = null;

        [ReadOnly(false)]
        [LocalizedDescription("DicTablProp_BegDateFieldName_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicTablCat_TableParams", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicTablProp_BegDateFieldName", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string BegDateFieldName { get; set; } = null;

        [ReadOnly(false)]
        [LocalizedDescription("DicTablProp_EndDateFieldName_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicTablCat_TableParams", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicTablProp_EndDateFieldName", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string EndDateFieldName { get; set; } = null;

        [ReadOnly(false)]
        [LocalizedDescription("DicTablProp_IsDeletedFieldName_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicTablCat_TableParams", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicTablProp_IsDeletedFieldName", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string IsDeletedFieldName { get; set; } = null;

        /// <summary>
        /// In GetSQLForDictionaryTables_LD0, true stops a base table from being crossed with
        /// MSHLanguages and, for a joined table, adds a match of the base LangCode to LangFieldName
        /// in the join.
        /// </summary>
        [ReadOnly(false)]
        [LocalizedDescription("DicTablProp_IsLang_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicTablCat_TableParams", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicTablProp_IsLang", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public bool IsLang { get; set; } = false;

        [ReadOnly(false)]
        [LocalizedDescription("DicTablProp_LangFieldName_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicTablCat_TableParams", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicTablProp_LangFieldName", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string LangFieldName { get; set; } = null;
    }
    partial class MShLoader
    {
        private string connectionString = null;
        /// <summary>
        /// SaveGnAttr creates its commands and its local transactions on this connection.
        /// </summary>
        public DbConnection LoaderDbConnection = null;
        /// <summary>
        /// GetSQLForDictionaryTables_LD0 uses it to choose # (Access) or a single quote as the
        /// date-literal delimiter.
        /// </summary>
        public MShDbEngine DbEngine { get; set; } = MShDbEngine.Access;

        // IsOpen means that inits were done - DL and DB open successfully
        public bool IsOpen = false;

        /// <summary>
        /// When non-null, SaveGnAttr begins no transaction of its own and neither commits nor rolls
        /// back.
        /// </summary>
        private DbTransaction CurrentTransaction = null;
        /// <summary>
        /// Both caches use case-insensitive keys, so names that differ only in letter case find the
        /// same entry.
        /// </summary>
        private Dictionary<string, List<MShDicTableName>> DicTableSet2OldTablesCache = new Dictionary<string, List<MShDicTableName>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, List<DicTableSet2Field>> DicTableSet2OldFieldsCache = new Dictionary<string, List<DicTableSet2Field>>(StringComparer.OrdinalIgnoreCase);
        private MShIDbProvider _dbProvider = null;
        private int ConnectionPrepareErrCode = 0;
        private string ConnectionPrepareErrMessage = null;
        private string LastShownDatabaseErrorMessage = null;
        private class DicTableSet2Field
        {
            public string TableName { get; set; }
            public string FieldName { get; set; }
            public string FieldType { get; set; }
            public string RoleKey { get; set; }
            public bool IsBaseField { get; set; }
        }

        /// <summary>
        /// Groups, for one selection, its dictionary tables, base table, view name, key code and
        /// type, description field and field lists; Tables and the two field lists start empty
        /// rather than null.
        /// </summary>
        private class DicTableSet2Schema
        {
            public MShSelection GnChild { get; set; }
            public List<MShDicTableName> Tables { get; set; } = new List<MShDicTableName>();
            public string BaseTableName { get; set; }
            public string LdViewName { get; set; }
            public string KeyCode { get; set; }
            public string KeyType { get; set; }
            public string DescFieldName { get; set; }
            public List<DicTableSet2Field> Fields { get; set; } = new List<DicTableSet2Field>();
            public List<MShDicTableField> DicTableFields { get; set; } = new List<MShDicTableField>();
        }

        /// <summary>
        /// Returns 0 on success and 1005 when a database step throws, rolling back the local
        /// transaction if there is one. Returns 1002 when the loader is not open or the value at
        /// GnInd is null. ErrMessage holds the text in the error cases. GnInd must be a valid index
        /// into Model.General.Values.
        /// </summary>
        public int SaveGnAttr(MShModel Model, int GnInd, DateTime DtSave, out string ErrMessage)
        {
            int ret = 0;
            ErrMessage = null;
            MShDicValue GnValue = Model.General.Values[GnInd];
            if (IsOpen && GnValue != null)
            {
                // The BD is open and gneral object value not empty
                DbTransaction LocalTran = null;
                try
                {
                    using (DbCommand LDbCom = LoaderDbConnection.CreateCommand())
                    {
                        // Only a transaction begun here is committed, rolled back and disposed by
                        // this method.
                        if (CurrentTransaction == null)
                        {
                            LocalTran = LoaderDbConnection.BeginTransaction();
                            LDbCom.Transaction = LocalTran;
                        }
                        // Update of the old value
                        LDbCom.CommandText = "Update MSHGnAttributes Set GnAttrEndDate = ? Where GnAttrEndDate>= ? and GnCodeRef = ?";
                        // Closes the rows still valid at DtSave: any row for this code whose end
                        // date is at or after DtSave gets DtSave as its end. The two date
                        // parameters fill the two date marks in order, and the code is bound as
                        // Int32 here but as Int64 in the insert.
                        DbParameter Par0 = CreateParameter(); // Date
                        Par0.Value = DtSave;
                        LDbCom.Parameters.Add(Par0);
                        DbParameter Par0_1 = CreateParameter(); // Date
                        Par0_1.Value = DtSave;
                        LDbCom.Parameters.Add(Par0_1);
                        DbParameter Par1 = CreateParameter(); // Number
                        Par1.Value = Convert.ToInt32(GnValue.ValCode);
                        LDbCom.Parameters.Add(Par1);
                        LDbCom.ExecuteNonQuery();

                        // Cleared so the insert's sixteen marks are bound only to the parameters
                        // added below, in the order of the column list.
                        LDbCom.Parameters.Clear();
                        // Saving all parameters of General object
                        LDbCom.CommandText = "insert into MSHGnAttributes (GnCodeRef, GnFrmIdnt, GnDicRef, GnOtherParameters,\t"
                            + "GnAttrTableName, GnAttrKeyCodeFieldName, GnAttrKeyCodeFieldType, GnAttrDescFieldName, "
                            + " GnAttrObjectsJson, GnAttrObjTableName, GnAttrObjFieldName, GnAttrObjFieldType, GnAttrSortNumbFieldName, GnAttrSortNumbFieldType, GnAttrBegDate, GnAttrWebSrvcPars)"
                            + " values(?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                        // Parameters follow the column list one to one: GnCodeRef from ValCode,
                        // then AttrVals[3] to [11], the VersionParameterCount slot, [13] to [15],
                        // DtSave as GnAttrBegDate, and last AttrVals[16] as GnAttrWebSrvcPars.
                        // Adding one out of order shifts every later column.
                        DbParameter Par5 = CreateParameter();
                        Par5.Value = Convert.ToInt64(GnValue.ValCode); // General object Value code - it is key field in MSHGnAttributes table so it is Required and cannot be empty
                        LDbCom.Parameters.Add(Par5);
                        DbParameter Par6 = CreateParameter();
                        if (GnValue.AttrVals[3] != null) Par6.Value = (string)GnValue.AttrVals[3]; else Par6.Value = DBNull.Value;
                        LDbCom.Parameters.Add(Par6);
                        DbParameter Par7 = CreateParameter();
                        // GnDicRef gets -1 instead of a database null when no value is set.
                        Par7.Value = GnValue.AttrVals[4] != null ? Convert.ToInt64(GnValue.AttrVals[4]) : -1;
                        LDbCom.Parameters.Add(Par7);
                        DbParameter Par8 = CreateParameter();
                        // For the three possibly long texts (AttrVals[5], [10] and [16]) the
                        // parameter Size is set to the string's character count.
                        if (GnValue.AttrVals[5] != null)
                        {
                            Par8.Size = ((string)GnValue.AttrVals[5]).Count<char>();
                            Par8.Value = (string)GnValue.AttrVals[5];
                        }
                        else
                            Par8.Value = DBNull.Value;
                        LDbCom.Parameters.Add(Par8);
                        DbParameter Par9 = CreateParameter();
                        if (GnValue.AttrVals[6] != null) Par9.Value = (string)GnValue.AttrVals[6]; else Par9.Value = DBNull.Value;
                        LDbCom.Parameters.Add(Par9);
                        DbParameter Par10 = CreateParameter();
                        if (GnValue.AttrVals[7] != null) Par10.Value = (string)GnValue.AttrVals[7]; else Par10.Value = DBNull.Value;
                        LDbCom.Parameters.Add(Par10);
                        DbParameter Par11 = CreateParameter();
                        if (GnValue.AttrVals[8] != null) Par11.Value = (string)GnValue.AttrVals[8]; else Par11.Value = DBNull.Value;
                        LDbCom.Parameters.Add(Par11);
                        DbParameter Par12 = CreateParameter();
                        if (GnValue.AttrVals[9] != null) Par12.Value = (string)GnValue.AttrVals[9]; else Par12.Value = DBNull.Value;
                        LDbCom.Parameters.Add(Par12);
                        DbParameter Par13 = CreateParameter();
                        if (GnValue.AttrVals[10] != null)
                        {
                            Par13.Size = ((string)GnValue.AttrVals[10]).Count<char>();
                            Par13.Value = (string)GnValue.AttrVals[10];
                        }
                        else
                            Par13.Value = DBNull.Value;
                        LDbCom.Parameters.Add(Par13);
                        DbParameter Par14 = CreateParameter();
                        if (GnValue.AttrVals[11] != null) Par14.Value = (string)GnValue.AttrVals[11]; else Par14.Value = DBNull.Value;
                        LDbCom.Parameters.Add(Par14);
                        DbParameter Par15 = CreateParameter();
                        if (GnValue.AttrVals[VersionParameterCount] != null) Par15.Value = (string)GnValue.AttrVals[VersionParameterCount]; else Par15.Value = DBNull.Value;
                        LDbCom.Parameters.Add(Par15);
                        DbParameter Par16 = CreateParameter();
                        if (GnValue.AttrVals[13] != null) Par16.Value = (string)GnValue.AttrVals[13]; else Par16.Value = DBNull.Value;
                        LDbCom.Parameters.Add(Par16);
                        DbParameter Par17 = CreateParameter();
                        if (GnValue.AttrVals[14] != null) Par17.Value = (string)GnValue.AttrVals[14]; else Par17.Value = DBNull.Value;
                        LDbCom.Parameters.Add(Par17);
                        DbParameter Par18 = CreateParameter();
                        if (GnValue.AttrVals[15] != null) Par18.Value = (string)GnValue.AttrVals[15]; else Par18.Value = DBNull.Value;
                        LDbCom.Parameters.Add(Par18);
                        // The new row begins on the same DtSave that closed the previous rows, so
                        // the old and new validity periods meet at that date.
                        DbParameter Par19 = CreateParameter(); // Date
                        Par19.Value = DtSave;
                        LDbCom.Parameters.Add(Par19);
                        DbParameter Par20 = CreateParameter();
                        if (GnValue.AttrVals[16] != null)
                        {
                            Par20.Size = ((string)GnValue.AttrVals[16]).Count<char>();
                            Par20.Value = (string)GnValue.AttrVals[16];
                        }
                        else
                            Par20.Value = DBNull.Value;
                        LDbCom.Parameters.Add(Par20);

                        LDbCom.ExecuteNonQuery();
                        // Commit comes only after both statements succeed, so with a local
                        // transaction the close and the insert are stored together or not at all.
                        if (LocalTran != null) LocalTran.Commit();
                    }
                }
                catch (Exception Ex)
                {
                    if (LocalTran != null)
                    {
                        // Rollback errors are swallowed so that the original exception's message
                        // is the one reported.
                        try { LocalTran.Rollback(); } catch (Exception) { }
                    }
                    ret = 1005; // Error writing BD
                    ErrMessage = Ex.Message;
                }
                finally
                {
                    if (LocalTran != null) LocalTran.Dispose();
                }
            }
            else
            {
                // Also reached when the connection is open but the value at GnInd is null; the
                // message is Russian text saying the database is not open.
                ret = 1002; // Database is not open
                ErrMessage = "БД не открыта";
            }

            return ret;
        }

        /// <summary>
        /// Creates "super-view" SQL query for all dictionary tables
        /// </summary>
        /// <param name="AddDVTbls"> Dictionary tables; the first one is the base table, the others are joined to it by code field</param>
        /// <returns> SQL query text or null if some table has not enough data</returns>
        public string GetSQLForDictionaryTables_LD0(List<MShDicTableName> AddDVTbls)
        {
            // The first table becomes the base, aliased as its name plus "Hist". Each later table
            // is filtered the same way and LEFT JOINed to the base on the base code field equal to
            // its own code field, so base rows are kept even without a match. A table lacking
            // TableName, CodeFieldName or CodeFieldType makes the whole result null. An empty list
            // yields a SELECT with no columns or source, so at least one table is needed.
            MShDicTableName ATbl;
            string Query = null;
            string QueryMaxHist = null;
            string QueryMaxHistSelect = null;
            string QueryMaxHistFrom = null;
            string QueryMaxHistLink = null;
            bool QueryMaxHistWithErr = false;
            // Access wraps date literals in #, other engines in single quotes; the literal is
            // always the last day of the current year.
            char QuoteFl = (DbEngine == MShDbEngine.Access) ? '#' : '\'';

            for (int i = 0; i < AddDVTbls.Count; i++)
            {
                ATbl = AddDVTbls[i];
                if (ATbl.TableName != null && ATbl.CodeFieldName != null && ATbl.CodeFieldType != null)
                {
                    if (i == 0) // First DimValue
                    {
                        // The base table's name and code field are kept for every later join
                        // condition, so all joins link to the base rather than to the previous
                        // table.
                        QueryMaxHist = ATbl.TableName;
                        QueryMaxHistLink = ATbl.CodeFieldName;
                        // With an end-date column, only rows whose end date lies after the current
                        // year's last day are kept.
                        if (ATbl.EndDateFieldName != null)
                        {
                            // A non-language base that is joined with other tables is crossed with
                            // MSHLanguages, giving one copy of each row per language code for
                            // language tables to match on LangCode. A language table, or a single
                            // table, is selected as is.
                            if (ATbl.IsLang || AddDVTbls.Count == 1)
                                Query = " SELECT " + ATbl.TableName + ".* FROM " + ATbl.TableName
                                            + " WHERE " + ATbl.TableName + "." + ATbl.EndDateFieldName + ">" + QuoteFl + DateTime.Now.Year + "-12-31" + QuoteFl;
                            else
                                Query = " SELECT MSHLanguages.LangCode, " + ATbl.TableName + ".* FROM " + ATbl.TableName + ", MSHLanguages"
                                            + " WHERE " + ATbl.TableName + "." + ATbl.EndDateFieldName + ">" + QuoteFl + DateTime.Now.Year + "-12-31" + QuoteFl;
                        }
                        else
                        {
                            if (ATbl.IsLang || AddDVTbls.Count == 1)
                                Query = " SELECT " + ATbl.TableName + ".* FROM " + ATbl.TableName;
                            else
                                Query = " SELECT MSHLanguages.LangCode as LangCode, " + ATbl.TableName + ".* FROM " + ATbl.TableName + ", MSHLanguages";
                        }
                        QueryMaxHistSelect = ATbl.TableName + "Hist.*";
                        QueryMaxHistFrom = "(" + Query + ") as " + ATbl.TableName + "Hist ";
                    }
                    else
                    {
                        // Generating query for DimValue
                        string QueryForDV;
                        if (ATbl.EndDateFieldName != null)
                            QueryForDV = " SELECT " + ATbl.TableName + ".* FROM " + ATbl.TableName
                                        + " WHERE " + ATbl.TableName + "." + ATbl.EndDateFieldName + ">" + QuoteFl + DateTime.Now.Year + "-12-31" + QuoteFl;
                        else
                            QueryForDV = " SELECT " + ATbl.TableName + ".* FROM " + ATbl.TableName;

                        // Concatenating substrings
                        QueryMaxHistSelect = QueryMaxHistSelect + ", " + ATbl.TableName + "Hist.*";
                        // Each join wraps the previous FROM in parentheses, the nesting Access
                        // requires for more than one join. Example, base A (code Id) and language
                        // table B (code Ref, language field Lng): FROM (( SELECT
                        // MSHLanguages.LangCode as LangCode, A.* FROM A, MSHLanguages) as AHist )
                        // LEFT JOIN ( SELECT B.* FROM B) as BHist ON (AHist.Id = BHist.Ref) AND
                        // (AHist.LangCode = BHist.Lng), with the select list AHist.*, BHist.*.
                        QueryMaxHistFrom = "(" + QueryMaxHistFrom + ") LEFT JOIN (" + QueryForDV + ") as " + ATbl.TableName + "Hist ON (" + QueryMaxHist + "Hist." + QueryMaxHistLink + " = " + ATbl.TableName + "Hist." + ATbl.CodeFieldName + ") ";
                        // Needs a LangCode column in the base subquery, which the base gets from
                        // MSHLanguages when it is not itself a language table.
                        if (ATbl.IsLang)
                            QueryMaxHistFrom = QueryMaxHistFrom + " AND (" + QueryMaxHist + "Hist.LangCode = " + ATbl.TableName + "Hist." + ATbl.LangFieldName + ")";
                    }
                }
                else
                {
                    // If there is not enough data of table - break, no query
                    QueryMaxHistWithErr = true;
                    // Stops at the first incomplete table; the tables after it are not examined.
                    break;
                }
            }
            if (!QueryMaxHistWithErr)
                Query = "SELECT " + QueryMaxHistSelect + " FROM " + QueryMaxHistFrom;
            else
                Query = null;
            return Query;
        }
    }
}
