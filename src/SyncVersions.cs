/*
 * Copies three reference tables from SQL Server into an Access database so that each Access table
 * ends up holding the same rows as its SQL source. Each public Run method runs a fixed SELECT
 * through ReadSQL and hands the resulting DataTable to a matching private Access method, which
 * opens the .accdb/.mdb file over the ACE OLE DB provider and loads the current Access rows. It
 * then joins both sides on their key and keeps the keys whose every compared column is equal,
 * deletes all other Access rows one by one, and inserts every SQL row that had no exact match. A
 * changed row is therefore deleted and inserted again rather than updated. Errors never propagate:
 * each step catches its exception, clears the returned flag and passes the exception out through
 * the Ex parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Common;
using Microsoft.Office.Tools.Excel;
using Excel = Microsoft.Office.Interop.Excel;
namespace ElveBex
{
    /// <summary>
    /// Holds no fields, so the methods share no state between calls; each call opens and closes its
    /// own connections.
    /// </summary>
    class SyncVersions
    {
        /// <summary>
        /// Returns true only when both the SQL read and the Access sync succeed; on false, Ex
        /// carries the exception from whichever step failed last.
        /// </summary>
        public bool RunSyncVersions(string SqlConString, string AccessDbPath, out Exception Ex)
        {

            bool IsOk = true;
            // TRY_CONVERT turns Par3, Par4 and Par7 to Par11 into varchar so they can be compared
            // as strings with the Access text columns. The column order must match the Access
            // SELECT in AccessSync, because rows are copied there by column position.
            string Sql = @"SELECT v.VrCode, v.VrStartName as VrStartName, v.VrDate, v.Par1, v.Par2, TRY_CONVERT(varchar, v.Par3) as Par3, TRY_CONVERT(varchar, v.Par4) as Par4, v.Par5, v.Par6, TRY_CONVERT(varchar, v.Par7) as Par7, TRY_CONVERT(varchar, v.Par8) as Par8, TRY_CONVERT(varchar, v.Par9) as Par9, TRY_CONVERT(varchar, v.Par10) as Par10, TRY_CONVERT(varchar, v.Par11) as Par11 FROM dbo.CalcVersions as v";

            // ReadSQL returns null when the read fails, and a using block accepts null, so the
            // null check below decides the outcome.
            using (DataTable VerDt = ReadSQL(SqlConString, Sql, out Ex))
            {
                // When the read succeeds, ReadSQL has left Ex null, and AccessSync then overwrites
                // it with its own result.
                if (VerDt != null) IsOk = AccessSync(VerDt, AccessDbPath, out Ex);
                else IsOk = false;
            }
            return IsOk;
        }

        /// <summary>
        /// Makes MSHVersions match VerDt. The first VerDt column must be the integer key VrCode,
        /// and all columns must line up by position with the Access SELECT. Example: SQL has codes
        /// 1, 2 and 3, and Access has 2, 3 and 4, with row 2 identical and row 3 changed. EqRows is
        /// {2}, DelRows is {3, 4}, and SQL rows 1 and 3 are inserted, which leaves Access with 1, 2
        /// and 3 equal to SQL.
        /// </summary>
        private bool AccessSync(DataTable VerDt, string AccessDbPath, out Exception Ex)
        {
            Ex = null;
            bool IsOk = true;


            try
            {
                // The database path is appended to the connection string as it is.
                string ConnectionDb = @"provider=Microsoft.ACE.OLEDB.12.0; data source=" + AccessDbPath;
                using (OleDbConnection conn = new OleDbConnection(ConnectionDb))
                {
                    try
                    {
                        conn.Open();
                        DataSet oDs = new DataSet();
                        // Loads the whole Access table into memory; the comparison below runs in
                        // memory, not in the database.
                        var Sql = @"SELECT VrCode, VrStartName, VrDate, Par1, Par2, Par3, Par4, Par5, Par6, Par7, Par8, Par9, Par10, Par11 FROM MSHVersions";
                        using (OleDbDataAdapter adapter = new OleDbDataAdapter(Sql, conn))
                        {
                            try
                            {
                                // The mapping names the filled table VersTable, but the code
                                // reaches it through Tables[0].
                                adapter.TableMappings.Add("Table", "VersTable");
                                adapter.Fill(oDs);
                            }
                            catch (Exception e)
                            {
                                IsOk = false;
                                Ex = e;
                            }
                        }

                        // IsOk is false here only if the Access table could not be read; in that
                        // case nothing is deleted or inserted.
                        if (IsOk)
                        {
                            // Inner join on VrCode that keeps only the keys whose compared columns
                            // are all equal. Field<T> turns DBNull into null, so two nulls count
                            // as equal, while a null on one side and a value on the other counts
                            // as a difference. A key that exists on only one side never appears
                            // here. Field<T> throws if a column holds a different type than the
                            // one asked for, and the outer catch then reports that exception.
                            List<int> EqRows = (from r_sql in VerDt.AsEnumerable()
                                                join r_acc in oDs.Tables[0].AsEnumerable()
                                                on r_sql.Field<int>("VrCode") equals r_acc.Field<int>("VrCode")
                                                where
                                                  r_sql.Field<string>("VrStartName") == r_acc.Field<string>("VrStartName")
                                                &&
                                                  r_sql.Field<DateTime?>("Par1") == r_acc.Field<DateTime?>("Par1")
                                                &&
                                                  r_sql.Field<DateTime?>("Par2") == r_acc.Field<DateTime?>("Par2")
                                                &&
                                                  r_sql.Field<string>("Par3") == r_acc.Field<string>("Par3")
                                                &&
                                                  r_sql.Field<string>("Par4") == r_acc.Field<string>("Par4")
                                                &&
                                                  r_sql.Field<DateTime?>("Par5") == r_acc.Field<DateTime?>("Par5")
                                                &&
                                                  r_sql.Field<DateTime?>("Par6") == r_acc.Field<DateTime?>("Par6")
                                                &&
                                                  r_sql.Field<string>("Par7") == r_acc.Field<string>("Par7")
                                                &&
                                                  r_sql.Field<string>("Par8") == r_acc.Field<string>("Par8")
                                                &&
                                                  r_sql.Field<string>("Par9") == r_acc.Field<string>("Par9")
                                                &&
                                                  r_sql.Field<string>("Par10") == r_acc.Field<string>("Par10")
                                                &&
                                                  r_sql.Field<string>("Par11") == r_acc.Field<string>("Par11")
                                                &&
                                                  r_sql.Field<DateTime?>("VrDate") == r_acc.Field<DateTime?>("VrDate")
                                                select r_sql.Field<int>("VrCode")).ToList();

                            // Every Access row whose key is not in EqRows is deleted, whether it
                            // is missing from SQL or merely differs. EqRows.Any scans the list
                            // once for each Access row.
                            var DelRows = (from r_acc in oDs.Tables[0].AsEnumerable()
                                           where EqRows.Any(req => req == r_acc.Field<int>("VrCode")) == false
                                           select r_acc.Field<int>("VrCode")).ToList();

                            // A failed delete does not stop the loop. It clears IsOk, which later
                            // skips the insert step, and Ex keeps the last failure.
                            foreach (var r in DelRows)
                            {
                                // OLE DB binds the ? placeholder by position, so the parameter
                                // name given below is not used for matching.
                                var DelSql = "DELETE MSHVersions.VrCode FROM MSHVersions WHERE MSHVersions.VrCode = ?";
                                using (var cDel = conn.CreateCommand())
                                {
                                    try
                                    {
                                        cDel.CommandText = DelSql;
                                        cDel.Parameters.AddWithValue("@VrCode", r);
                                        int n = cDel.ExecuteNonQuery();
                                    }
                                    catch (Exception e)
                                    {
                                        IsOk = false;
                                        Ex = e;
                                    }
                                }
                                // Single expects exactly one in-memory row with this code and
                                // throws if there are none or more than one; the outer catch then
                                // ends the whole sync. Removing the row keeps the loaded snapshot
                                // in step with the table.
                                var row = oDs.Tables[0].AsEnumerable().Single(racc => racc.Field<int>("VrCode") == r);
                                oDs.Tables[0].Rows.Remove(row);
                            }
                            // Insertion runs only when loading and every delete succeeded.
                            if (IsOk)
                            {
                                
                                // The appended always-false filter returns no rows, so Fill only
                                // builds an empty table with the Access schema, and the adapter's
                                // SELECT is also the source for the generated INSERT.
                                using (OleDbDataAdapter adapter = new OleDbDataAdapter((Sql + " where 0 = 1"), conn))
                                {
                                    using (DataSet DsExp = new DataSet("ExpDataSet"))
                                    {
                                        try
                                        {
                                            string sOutTableName = "VersIns";
                                            // Fill uses VersIns as the table name; that name is
                                            // then given to Update so both refer to the same
                                            // DataTable.
                                            adapter.Fill(DsExp, sOutTableName);
                                            int cols = VerDt.Columns.Count;
                                            for (int i = 0; i < VerDt.Rows.Count; i++)
                                            {
                                                // Copies every SQL row whose key (column 0) is not
                                                // in EqRows, which means rows that are new and rows
                                                // that changed and were just deleted.
                                                if (EqRows.Any(req => req == VerDt.Rows[i].Field<int>(0)) == false)
                                                {
                                                    var r = DsExp.Tables[0].NewRow();
                                                    // Copies values by position, which is why the two
                                                    // SELECT lists must keep the same column order and
                                                    // count.
                                                    for (int j = 0; j < cols; j++)
                                                        r[j] = VerDt.Rows[i][j];
                                                    DsExp.Tables[0].Rows.Add(r);
                                                }
                                            }
                                            if (DsExp.Tables[sOutTableName].Rows.Count > 0)
                                            {
                                                // Attaching the command builder lets the adapter
                                                // generate its INSERT command from the SELECT;
                                                // Update needs it because the adapter has only a
                                                // select command.
                                                OleDbCommandBuilder builder = new OleDbCommandBuilder(adapter);
                                                // Update sends one INSERT for each row in the Added
                                                // state, which covers every row added above.
                                                adapter.Update(DsExp, sOutTableName);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            IsOk = false;
                                            Ex = e;

                                        }
                                    }
                                }

                            }

                        }
                        // Reached only if nothing above threw out of the inner blocks; disposal
                        // also closes the connection.
                        conn.Close();
                    }
                    catch (Exception e)
                    {
                        IsOk = false;
                        Ex = e;
                    }
                }

            }
            catch (Exception e)
            {
                // Catches failures outside the inner try, such as a malformed connection string
                // thrown by the OleDbConnection constructor.
                IsOk = false;
                Ex = e;
            }

            return IsOk;
        }

        /// <summary>
        /// Same flow as RunSyncVersions, but for the EgoCO22 table with a string key.
        /// </summary>
        public bool RunSyncEgoCO2(string SqlConString, string AccessDbPath, out Exception Ex)
        {

            bool IsOk = true;
            // ID is converted to varchar so the key can be read as a string, matching the text
            // EgoCO2Code column in Access. Column order must match the Access SELECT in
            // AccessSyncEgoCO2.
            string Sql = @"SELECT TRY_CONVERT(varchar, e.ID) as EgoCO2Code, e.GaName, e.GtpId, e.TurbineType, e.EgoType, e.FuelName, e.PustF12, e.ParentEgoCO2, e.SortNumbEgoCO2 FROM dbo.EXP_EGO_CO2 as e";

            using (DataTable Dt = ReadSQL(SqlConString, Sql, out Ex))
            {
                if (Dt != null) IsOk = AccessSyncEgoCO2(Dt, AccessDbPath, out Ex);
                else IsOk = false;
            }
            return IsOk;
        }

        /// <summary>
        /// Works like AccessSync, but the key is a string and the SQL and Access column names
        /// differ, so every comparison pairs them explicitly.
        /// </summary>
        private bool AccessSyncEgoCO2(DataTable Dt, string AccessDbPath, out Exception Ex)
        {
            Ex = null;
            bool IsOk = true;


            try
            {
                string ConnectionDb = @"provider=Microsoft.ACE.OLEDB.12.0; data source=" + AccessDbPath;
                using (OleDbConnection conn = new OleDbConnection(ConnectionDb))
                {
                    try
                    {
                        conn.Open();
                        DataSet oDs = new DataSet();
                        // Nine columns in the same order as the SQL query; the rows are copied
                        // into them by position.
                        var Sql = @"SELECT EgoCO2Code, EgoCO2Name_Attr, EgoCO2Gtp_Attr, EgoCO2TurbineType_Attr, GtpCO2Type_Attr, GtpCO2FuelName_Attr,  EgoCO2Nust_Attr, EgoCO2Hier_Parent, EgoCO2Hier_SortNumb FROM EgoCO22";
                        using (OleDbDataAdapter adapter = new OleDbDataAdapter(Sql, conn))
                        {
                            try
                            {
                                adapter.TableMappings.Add("Table", "VersTable");
                                adapter.Fill(oDs);
                            }
                            catch (Exception e)
                            {
                                IsOk = false;
                                Ex = e;
                            }
                        }

                        if (IsOk)
                        {
                            // PustF12 is compared as an exact double, so any rounding difference
                            // marks the row as changed. SortNumbEgoCO2 is read as long? and
                            // compared with an int? Access column, which C# widens to long? before
                            // comparing.
                            List<string> EqRows = (from r_sql in Dt.AsEnumerable()
                                                join r_acc in oDs.Tables[0].AsEnumerable()
                                                on r_sql.Field<string>("EgoCO2Code") equals r_acc.Field<string>("EgoCO2Code")
                                                where
                                                  r_sql.Field<string>("GaName") == r_acc.Field<string>("EgoCO2Name_Attr")
                                                &&
                                                  r_sql.Field<string>("GtpId") == r_acc.Field<string>("EgoCO2Gtp_Attr")
                                                &&
                                                  r_sql.Field<string>("TurbineType") == r_acc.Field<string>("EgoCO2TurbineType_Attr")
                                                &&
                                                  r_sql.Field<string>("EgoType") == r_acc.Field<string>("GtpCO2Type_Attr")
                                                &&
                                                  r_sql.Field<string>("FuelName") == r_acc.Field<string>("GtpCO2FuelName_Attr")
                                                &&
                                                  r_sql.Field<double?>("PustF12") == r_acc.Field<double?>("EgoCO2Nust_Attr")
                                                &&
                                                  r_sql.Field<string>("ParentEgoCO2") == r_acc.Field<string>("EgoCO2Hier_Parent")
                                                &&
                                                  r_sql.Field<long?>("SortNumbEgoCO2") == r_acc.Field<int?>("EgoCO2Hier_SortNumb")
                                                select r_sql.Field<string>("EgoCO2Code")).ToList();

                            // An Access row with code "ALL" is never deleted, even though SQL has
                            // no such row. The key is compared with string Equals, which is
                            // case-sensitive.
                            var DelRows = (from r_acc in oDs.Tables[0].AsEnumerable()
                                           where r_acc.Field<string>("EgoCO2Code").Equals("ALL") == false && EqRows.Any(req => req.Equals(r_acc.Field<string>("EgoCO2Code"))) == false
                                           select r_acc.Field<string>("EgoCO2Code")).ToList();

                            // As in AccessSync, a failed delete clears IsOk and the loop goes on.
                            foreach (var r in DelRows)
                            {
                                var DelSql = "DELETE EgoCO22.EgoCO2Code FROM EgoCO22 WHERE EgoCO22.EgoCO2Code = ?";
                                using (var cDel = conn.CreateCommand())
                                {
                                    try
                                    {
                                        cDel.CommandText = DelSql;
                                        cDel.Parameters.AddWithValue("@EgoCO2Code", r);
                                        int n = cDel.ExecuteNonQuery();
                                    }
                                    catch (Exception e)
                                    {
                                        IsOk = false;
                                        Ex = e;
                                    }
                                }
                                // Matches on the string key; a second row with the same code makes
                                // Single throw.
                                var row = oDs.Tables[0].AsEnumerable().Single(racc => r.Equals(racc.Field<string>("EgoCO2Code")));
                                oDs.Tables[0].Rows.Remove(row);

                            }
                            if (IsOk)
                            {
                             
                                // Empty schema-only fill, as in AccessSync, so the command builder
                                // can derive the INSERT.
                                using (OleDbDataAdapter adapter = new OleDbDataAdapter((Sql + " where 0 = 1"), conn))
                                {
                                    using (DataSet DsExp = new DataSet("ExpDataSet"))
                                    {
                                        try
                                        {
                                            string sOutTableName = "EgoCO2Ins";
                                            adapter.Fill(DsExp, sOutTableName);
                                            int cols = Dt.Columns.Count;
                                            for (int i = 0; i < Dt.Rows.Count; i++)
                                            {
                                                // Column 0 is EgoCO2Code, so the key test uses the
                                                // same string values that EqRows holds.
                                                if (EqRows.Any(req => req.Equals(Dt.Rows[i].Field<string>(0))) == false)
                                                {
                                                    var r = DsExp.Tables[0].NewRow();
                                                    for (int j = 0; j < cols; j++)
                                                        r[j] = Dt.Rows[i][j];
                                                    DsExp.Tables[0].Rows.Add(r);
                                                }
                                            }
                                            // Update is called only when there is at least one row
                                            // to insert.
                                            if (DsExp.Tables[sOutTableName].Rows.Count > 0)
                                            {
                                                OleDbCommandBuilder builder = new OleDbCommandBuilder(adapter);
                                                adapter.Update(DsExp, sOutTableName);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            IsOk = false;
                                            Ex = e;

                                        }
                                    }
                                }

                            }

                        }
                        // Reached only when no exception escaped the inner try blocks.
                        conn.Close();
                    }
                    catch (Exception e)
                    {
                        IsOk = false;
                        Ex = e;
                    }
                }

            }
            catch (Exception e)
            {
                IsOk = false;
                // Any exception not caught further in, such as one from the Single lookup, ends up
                // here and is reported through Ex.
                Ex = e;
            }

            return IsOk;
        }

        /// <summary>
        /// Same flow as the other Run methods, for GtpStations with the string key Code.
        /// </summary>
        public bool RunSyncGtpStn(string SqlConString, string AccessDbPath, out Exception Ex)
        {

            bool IsOk = true;
            // Both NameSh and NameLng are filled from the same g.Name, so the Access short and
            // long name columns get equal values. The 34 columns must stay in the same order as
            // the Access SELECT in AccessSyncGtpSt.
            string Sql = @"SELECT g.Code, g.Name as NameSh, g.Name as NameLng, g.TypeObj, g.TypePower, g.Pust, g.Ppo, g.dpm_power, g.Status, g.Company, g.StationCode, TRY_CONVERT(varchar, g.PrZone) as PrZone, TRY_CONVERT(varchar, g.is_unpriced_zone) as is_unpriced_zone, g.mvr_power, g.mvr_type, TRY_CONVERT(varchar, g.RegionCode) as RegionCode, TRY_CONVERT(varchar, g.StationType) as StationType, g.ParentGtp, g.SortNumbGtp, g.ParentGtpSt, g.SortNumbGtpSt, g.fuel_type, g.GtuEcon, g.Ego_type, g.DateAttestat, g.Dpm_finish_date, g.Start, g.TypeAnal, g.mvr_start, g.mvr_finish, g.TypePowerOld, g.TypeEquip, g.OES, g.Date_In_Dict FROM dbo.EXP_GTP_STATION_DICT_ACTUAL as g";

            using (DataTable Dt = ReadSQL(SqlConString, Sql, out Ex))
            {
                if (Dt != null) IsOk = AccessSyncGtpSt(Dt, AccessDbPath, out Ex);
                else IsOk = false;
            }
            return IsOk;
        }

        /// <summary>
        /// Same delete-then-insert scheme as AccessSync, keyed on the string GtpEgoCode, with a
        /// code of "ALL" kept in Access, as in AccessSyncEgoCO2.
        /// </summary>
        private bool AccessSyncGtpSt(DataTable Dt, string AccessDbPath, out Exception Ex)
        {
            Ex = null;
            bool IsOk = true;


            try
            {
                string ConnectionDb = @"provider=Microsoft.ACE.OLEDB.12.0; data source=" + AccessDbPath;
                using (OleDbConnection conn = new OleDbConnection(ConnectionDb))
                {
                    try
                    {
                        conn.Open();
                        DataSet oDs = new DataSet();
                        // The column list is the positional target for the copy loop, so it must
                        // stay aligned with the SQL query.
                        var Sql = @"SELECT GtpEgoCode, GtpEgoShtName_Attr, GtpEgoLngtName_Attr, GtpEgoType_Attr, GtpTypeCalc_Attr, GtpPUst, GtpPpo, dpm_power, GtpStatus, GtpSubject_Attr, GtpStation_Attr, PriceZone, IsUnpricedZone_Attr, mvr_power, mvr_type, GtpEgoRegion, GtpTypeStation, GtpHier_Parent, GtpHier_SortNumb, GtpEgoHier_Parent, GtpEgoHier_SortNumb, fuel_type, GtuEcon, ego_type, DateAttestat, DateFinish_Attr, DateStart_Attr, TypeAnal, mvr_start_date, mvr_finish_date, GtpTypeCalcOld_Attr, TypeEquip, OES, Date_In_Dict FROM GtpStations";
                        using (OleDbDataAdapter adapter = new OleDbDataAdapter(Sql, conn))
                        {
                            try
                            {
                                adapter.TableMappings.Add("Table", "VersTable");
                                adapter.Fill(oDs);
                            }
                            catch (Exception e)
                            {
                                IsOk = false;
                                Ex = e;
                            }
                        }

                        if (IsOk)
                        {
                            // A row counts as unchanged only when every listed pair is equal, with
                            // null equal to null. Some pairs are checked more than once, which
                            // does not change the result. Field<int?> and Field<double?> throw if
                            // the actual column type differs, and the outer catch reports that.
                            List<string> EqRows = (from r_sql in Dt.AsEnumerable()
                                                   join r_acc in oDs.Tables[0].AsEnumerable()
                                                   on r_sql.Field<string>("Code") equals r_acc.Field<string>("GtpEgoCode")
                                                   where
                                                     r_sql.Field<string>("NameSh") == r_acc.Field<string>("GtpEgoShtName_Attr")
                                                   &&
                                                     r_sql.Field<string>("NameLng") == r_acc.Field<string>("GtpEgoLngtName_Attr")
                                                   &&
                                                     r_sql.Field<string>("TypeObj") == r_acc.Field<string>("GtpEgoType_Attr")
                                                   &&
                                                     r_sql.Field<string>("TypePower") == r_acc.Field<string>("GtpTypeCalc_Attr")
                                                   &&
                                                     r_sql.Field<double?>("Pust") == r_acc.Field<double?>("GtpPUst")
                                                   &&
                                                     r_sql.Field<double?>("Ppo") == r_acc.Field<double?>("GtpPpo")
                                                   &&
                                                     r_sql.Field<double?>("dpm_power") == r_acc.Field<double?>("dpm_power")
                                                    &&
                                                      r_sql.Field<int?>("Status") == r_acc.Field<int?>("GtpStatus")
                                                   &&
                                                     r_sql.Field<string>("Company") == r_acc.Field<string>("GtpSubject_Attr")
                                                    &&
                                                      r_sql.Field<string>("StationCode") == r_acc.Field<string>("GtpStation_Attr")
                                                    &&
                                                      r_sql.Field<string>("PrZone") == r_acc.Field<string>("PriceZone")
                                                    &&
                                                      r_sql.Field<string>("is_unpriced_zone") == r_acc.Field<string>("IsUnpricedZone_Attr")
                                                    &&
                                                      r_sql.Field<double?>("mvr_power") == r_acc.Field<double?>("mvr_power")
                                                   &&
                                                     r_sql.Field<int?>("mvr_type") == r_acc.Field<int?>("mvr_type")
                                                   &&
                                                     r_sql.Field<string>("RegionCode") == r_acc.Field<string>("GtpEgoRegion")
                                                    &&
                                                      r_sql.Field<string>("StationType") == r_acc.Field<string>("GtpTypeStation")
                                                    &&
                                                      r_sql.Field<string>("ParentGtp") == r_acc.Field<string>("GtpHier_Parent")
                                                   &&
                                                     r_sql.Field<int?>("SortNumbGtp") == r_acc.Field<int?>("GtpHier_SortNumb")
                                                    &&
                                                      r_sql.Field<string>("ParentGtpSt") == r_acc.Field<string>("GtpEgoHier_Parent")
                                                    &&
                                                      r_sql.Field<int?>("SortNumbGtpSt") == r_acc.Field<int?>("GtpEgoHier_SortNumb")
                                                    &&
                                                      r_sql.Field<string>("fuel_type") == r_acc.Field<string>("fuel_type")
                                                    &&
                                                      r_sql.Field<int?>("GtuEcon") == r_acc.Field<int?>("GtuEcon")
                                                    &&
                                                      r_sql.Field<string>("Ego_type") == r_acc.Field<string>("ego_type")
                                                    &&
                                                      r_sql.Field<DateTime?>("DateAttestat") == r_acc.Field<DateTime?>("DateAttestat")
                                                    &&
                                                      r_sql.Field<DateTime?>("Dpm_finish_date") == r_acc.Field<DateTime?>("DateFinish_Attr")
                                                    &&
                                                      r_sql.Field<DateTime?>("Start") == r_acc.Field<DateTime?>("DateStart_Attr")
                                                    &&
                                                      r_sql.Field<string>("TypeAnal") == r_acc.Field<string>("TypeAnal")
                                                    &&
                                                      r_sql.Field<DateTime?>("Dpm_finish_date") == r_acc.Field<DateTime?>("DateFinish_Attr")
                                                    &&
                                                      r_sql.Field<DateTime?>("Start") == r_acc.Field<DateTime?>("DateStart_Attr")
                                                    &&
                                                      r_sql.Field<string>("TypeAnal") == r_acc.Field<string>("TypeAnal")
                                                    &&
                                                      r_sql.Field<DateTime?>("mvr_start") == r_acc.Field<DateTime?>("mvr_start_date")
                                                    &&
                                                      r_sql.Field<DateTime?>("mvr_finish") == r_acc.Field<DateTime?>("mvr_finish_date")
                                                    &&
                                                      r_sql.Field<string>("TypePowerOld") == r_acc.Field<string>("GtpTypeCalcOld_Attr")
                                                    &&
                                                      r_sql.Field<string>("TypeEquip") == r_acc.Field<string>("TypeEquip")
                                                    &&
                                                      r_sql.Field<string>("OES") == r_acc.Field<string>("OES")
                                                    &&
                                                      r_sql.Field<DateTime?>("Date_In_Dict") == r_acc.Field<DateTime?>("Date_In_Dict")
                                                   select r_sql.Field<string>("Code")).ToList();

                            // Deletes every Access row except "ALL" whose code is not among the
                            // unchanged keys; the test is case-sensitive.
                            var DelRows = (from r_acc in oDs.Tables[0].AsEnumerable()
                                           where r_acc.Field<string>("GtpEgoCode").Equals("ALL") == false && EqRows.Any(req => req.Equals(r_acc.Field<string>("GtpEgoCode"))) == false
                                           select r_acc.Field<string>("GtpEgoCode")).ToList();

                            // A failed delete sets IsOk to false, so no rows are inserted
                            // afterwards and the table keeps only what remained after the deletes.
                            foreach (var r in DelRows)
                            {
                                var DelSql = "DELETE GtpStations.GtpEgoCode FROM GtpStations WHERE GtpStations.GtpEgoCode = ?";
                                using (var cDel = conn.CreateCommand())
                                {
                                    try
                                    {
                                        cDel.CommandText = DelSql;
                                        cDel.Parameters.AddWithValue("@GtpEgoCode", r);
                                        int n = cDel.ExecuteNonQuery();
                                    }
                                    catch (Exception e)
                                    {
                                        IsOk = false;
                                        Ex = e;
                                    }
                                }
                                // The row is dropped from the in-memory snapshot after the delete
                                // attempt, whether or not the delete succeeded.
                                var row = oDs.Tables[0].AsEnumerable().Single(racc => r.Equals(racc.Field<string>("GtpEgoCode")));
                                oDs.Tables[0].Rows.Remove(row);

                            }
                            if (IsOk)
                            {
                                // The filter yields an empty table that still carries the full
                                // Access schema for the command builder.
                                using (OleDbDataAdapter adapter = new OleDbDataAdapter((Sql + " where 0 = 1"), conn))
                                {
                                    using (DataSet DsExp = new DataSet("ExpDataSet"))
                                    {
                                        try
                                        {
                                            string sOutTableName = "GtpEgoIns";
                                            adapter.Fill(DsExp, sOutTableName);
                                            int cols = Dt.Columns.Count;
                                            for (int i = 0; i < Dt.Rows.Count; i++)
                                            {
                                                // Column 0 of the SQL result is Code, the key joined
                                                // on above.
                                                if (EqRows.Any(req => req.Equals(Dt.Rows[i].Field<string>(0))) == false)
                                                {
                                                    var r = DsExp.Tables[0].NewRow();
                                                    // Copies each of the 34 values by position into the
                                                    // matching Access column.
                                                    for (int j = 0; j < cols; j++)
                                                        r[j] = Dt.Rows[i][j];
                                                    DsExp.Tables[0].Rows.Add(r);
                                                }
                                            }
                                            if (DsExp.Tables[sOutTableName].Rows.Count > 0)
                                            {
                                                OleDbCommandBuilder builder = new OleDbCommandBuilder(adapter);
                                                // The INSERT commands come from the command builder
                                                // attached on the previous line.
                                                adapter.Update(DsExp, sOutTableName);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            IsOk = false;
                                            Ex = e;

                                        }
                                    }
                                }

                            }

                        }
                        // Disposal at the end of the using block would also close the connection.
                        conn.Close();
                    }
                    catch (Exception e)
                    {
                        IsOk = false;
                        Ex = e;
                    }
                }

            }
            catch (Exception e)
            {
                IsOk = false;
                Ex = e;
            }

            return IsOk;
        }


        /// <summary>
        /// Runs a SELECT against SQL Server and returns its first result table. It returns null if
        /// opening the connection or filling fails, and Ex then holds the exception. On success Ex
        /// is left null.
        /// </summary>
        private DataTable ReadSQL(string ConString, string Sql, out Exception Ex)
        {
            DataTable ViewTable = null;
            Ex = null;

            try
            {
                // The connection is opened and closed here, so each caller's SQL read is
                // independent of its Access work.
                using (SqlConnection conn = new SqlConnection(ConString))
                {
                    try
                    {
                        conn.Open();
                        using (SqlDataAdapter adapter = new SqlDataAdapter(Sql, conn))
                        {
                            try
                            {
                                // The mapping names the result table VersTable; callers only use
                                // the returned table itself.
                                adapter.TableMappings.Add("Table", "VersTable");
                                DataSet DsOut = new DataSet();
                                adapter.Fill(DsOut);
                                // Only the first result set is returned; the rest of the DataSet
                                // is not used.
                                ViewTable = DsOut.Tables[0];
                            }
                            catch (Exception e)
                            {
                                // ViewTable is still null here, which is how callers detect the
                                // failure.
                                Ex = e;
                            }
                        }
                        conn.Close();
                    }
                    catch (Exception e)
                    {
                        Ex = e;
                    }

                }
            }
            catch (Exception e)
            {
                Ex = e;
            }
            // Either a filled table or null; callers test for null instead of checking Ex.
            return ViewTable;
        }
    }
}
