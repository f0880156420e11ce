/*
 * Holds the settings for one external database (code, description, connection string, provider
 * type, login flag and last user), edited through a property grid via the localized attributes,
 * and opens connections from them. OpenDB works on a dictionary keyed by DBCode that the caller
 * supplies, so one ZenviVoDBConnection entry per code carries the cached password, the open flag
 * and the provider connection. When a login is required and no password is cached, a modal dialog
 * collects the user and password, and a changed server or user is written back into this object.
 * Exceptions from opening are caught and reported through ErrCode and ErrMessage: 0 success, 9999
 * cancelled, 1001 open failed, 1002 already open, 1014 missing settings.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Параметры соединения с внешней БД. Множественное подключение к одной и той же БД будет обслуживаться одним соединением к БД.
    /// </summary>
    [Serializable]
    public class ZenviVoBDConnectParameters
    {
        /// <summary>
        /// Открывает соединение.
        /// NB. Если соединение с кодом БД уже есть, то соединение повторно не откроется
        /// </summary>
        /// <param name="DBConnections">Коллекция уже открытых соединений с БД</param>
        /// <param name="PrgsBar">Элемент ProgressBar</param>
        /// <returns>Соединение или Null</returns>
        public System.Data.IDbConnection OpenDB(Dictionary<string, ZenviVoDBConnection> DBConnections, ZENVIVOProgressBar PrgsBar, out int ErrCode, out string ErrMessage)
        {
            // Outputs start as success and res as null. Each later branch either sets an error
            // code or assigns res. A TypeDB that matches none of the four provider cases leaves
            // both untouched, so the caller gets null with ErrCode 0.
            ErrCode = 0;
            ErrMessage = null;
            System.Data.IDbConnection res = null;
            // Both settings must be non-null: DBCode is the dictionary key and ConString is the
            // base of the provider string. Otherwise nothing is registered and 1014 is returned.
            if (ConString != null && DBCode != null)
            {
                ZenviVoDBConnection DBCon;
                // One ZenviVoDBConnection per DBCode is shared by all callers. The entry is
                // registered before the open is tried, so it stays in the dictionary, marked
                // closed, when the open fails or the login is cancelled.
                if (!DBConnections.TryGetValue(DBCode, out DBCon))
                {
                    // A new entry copies TypeDB now, so CloseDB in ZenviVoExternalDB can later
                    // choose the provider from the entry alone.
                    DBCon = new ZenviVoDBConnection();
                    DBCon.TypeDB = TypeDB;
                    DBConnections[DBCode] = DBCon;
                }
                // An entry already marked open is neither reopened nor returned; see the else
                // branch below.
                if (!DBCon.IsOpen)
                {
                    // The dialog appears only when a login is needed and no password is cached on
                    // the shared entry. A password kept from an earlier successful open is reused
                    // without prompting.
                    if (IsReqUsrPssw && DBCon.Password == null)
                    {
                        OthForms.ExternLogin frm = new OthForms.ExternLogin(ConString, LastUser, null);
                        // The progress bar is hidden around the modal dialog and shown again
                        // whether the user enters or cancels.
                        if (PrgsBar != null) PrgsBar.Hide();
                        frm.ShowDialog();
                        if (frm.IsEnter)
                        {
                            // The dialog starts from ConString and LastUser, so this is true only
                            // when the user edited the server or the user name. Both returned
                            // values must be non-null to be copied back.
                            if (frm.Server != null && frm.User != null && (!frm.Server.Equals(ConString) || !frm.User.Equals(LastUser)))
                            {
                                ConString = frm.Server;
                                LastUser = frm.User;
                                // Flags the client parameters as changed after ConString or
                                // LastUser were replaced.
                                Globals.ThisAddIn.ClntParameters.IsUpd = true;
                            }
                            DBCon.Password = frm.Password;
                        }
                        else
                        {
                            // Cancelling sets 9999, which the ErrCode check below uses to skip the
                            // open attempt.
                            ErrCode = 9999;
                            ErrMessage = "Операция отмена";
                        }
                        if (PrgsBar != null) PrgsBar.Unhide();
                    }
                    // Reached with a cached or just-entered password, or with no login required,
                    // and only if the dialog was not cancelled.
                    if ((!IsReqUsrPssw || DBCon.Password != null) && ErrCode == 0)
                        try
                        {
                            string ConS;
                            if (IsReqUsrPssw)
                            {
                                // ConString itself gains the trailing semicolon, so the change
                                // persists in the parameters. Example: "Host=h" becomes "Host=h;"
                                // and ConS becomes "Host=h; User Id=u;Password=p;", values quoted as needed.
                                if (!ConString.Trim().EndsWith(";")) ConString += ";";
                                // Credentials come from LastUser and the password cached on the
                                // entry. They go only into the local ConS, so the password is not
                                // written into ConString.
                                System.Text.StringBuilder CredS = new System.Text.StringBuilder();
                                System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(CredS, "User Id", LastUser);
                                System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(CredS, "Password", DBCon.Password);
                                ConS = ConString + " " + CredS.ToString() + ";";
                            }
                            else
                                ConS = ConString;
                            // TypeDB selects the provider class by exact name; for example
                            // "PostgreSQL" creates an NpgsqlConnection.
                            switch (TypeDB)
                            {
                                case "MSAccess12.0":
                                    // The existing provider object is reused only when its
                                    // connection string equals the one just built. A changed
                                    // server, user or password produces a new object. The same
                                    // pattern repeats for each provider below.
                                    if (DBCon.DBConnection == null || !((System.Data.OleDb.OleDbConnection)DBCon.DBConnection).ConnectionString.Equals(ConS))
                                        DBCon.DBConnection = new System.Data.OleDb.OleDbConnection(ConS);
                                    ((System.Data.OleDb.OleDbConnection)DBCon.DBConnection).Open();
                                    // The entry is marked open only after Open returns, so a
                                    // throwing Open leaves IsOpen false and the catch below runs.
                                    res = DBCon.DBConnection;
                                    DBCon.IsOpen = true;
                                    break;
                                case "MSSQL":
                                    if (DBCon.DBConnection == null || !((System.Data.SqlClient.SqlConnection)DBCon.DBConnection).ConnectionString.Equals(ConS))
                                        DBCon.DBConnection = new System.Data.SqlClient.SqlConnection(ConS);
                                    ((System.Data.SqlClient.SqlConnection)DBCon.DBConnection).Open();
                                    res = DBCon.DBConnection;
                                    DBCon.IsOpen = true;
                                    break;
                                case "PostgreSQL":
                                    if (DBCon.DBConnection == null || !((NpgsqlConnection)DBCon.DBConnection).ConnectionString.Equals(ConS))
                                        DBCon.DBConnection = new NpgsqlConnection(ConS);
                                    ((NpgsqlConnection)DBCon.DBConnection).Open();
                                    res = DBCon.DBConnection;
                                    DBCon.IsOpen = true;
                                    break;
                                case "SQLite":
                                    if (DBCon.DBConnection == null || !((SqliteConnection)DBCon.DBConnection).ConnectionString.Equals(ConS))
                                        DBCon.DBConnection = new SqliteConnection(ConS);
                                    ((SqliteConnection)DBCon.DBConnection).Open();
                                    res = DBCon.DBConnection;
                                    DBCon.IsOpen = true;
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Clearing the cached password makes the next OpenDB call with a
                            // required login show the dialog again instead of retrying the same
                            // credentials.
                            DBCon.Password = null;
                            ErrCode = 1001;
                            ErrMessage = ex.Message;
                        }
                }
                else
                {
                    // The open connection is not returned here, and the cached password is
                    // dropped, so res stays null with code 1002.
                    DBCon.Password = null;
                    ErrCode = 1002;
                    ErrMessage = "БД уже открыта";
                }
            }
            else
            {
                // In this case no dictionary entry is created.
                ErrCode = 1014;
                ErrMessage = "Не задана строка соединения или не указан код соединения";
            }
            return res;
        }
        /// <summary>
        /// Builds an entry that carries only TypeDB, without registering or opening it.
        /// ZenviVoExternalDB.TryGetDBConnection stores it in DBConnections under the code, and a
        /// later OpenDB then finds it there.
        /// </summary>
        public ZenviVoDBConnection NewDBConnection()
        {
            ZenviVoDBConnection DBCon = new ZenviVoDBConnection();
            DBCon.TypeDB = TypeDB;
            return DBCon;
        }

        /// <summary>
        /// Вернуть описание параметров соединения
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Returns DBDescription as is, which is null until a description is set.
            return DBDescription;
        }

        /// <summary>
        /// Код параметров соединения
        /// </summary>
        [System.ComponentModel.ReadOnly(false)]
        [LocalizedDescription("ConParProp_DBCode_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("ConParCat_DBConn", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("ConParProp_DBCode", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string DBCode { get; set; } = null;

        /// <summary>
        /// Описание параметров соединения
        /// </summary>
        [System.ComponentModel.ReadOnly(false)]
        [LocalizedDescription("ConParProp_DBDescription_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("ConParCat_DBConn", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("ConParProp_DBDescription", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string DBDescription { get; set; } = null;

        /// <summary>
        /// Строка соединения с внешней БД
        /// </summary>
        [System.ComponentModel.ReadOnly(false)]
        [LocalizedDescription("ConParProp_ConString_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("ConParCat_DBConn", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("ConParProp_ConString", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string ConString { get; set; } = null;

        /// <summary>
        /// Тип БД
        /// </summary>
        [System.ComponentModel.ReadOnly(false)]
        [LocalizedDescription("ConParProp_TypeDB_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("ConParCat_DBConn", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("ConParProp_TypeDB", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [System.ComponentModel.TypeConverter(typeof(TypeDB))]
        public string TypeDB { get; set; } = null;

        /// <summary>
        /// Признак запроса пользователя и пароля
        /// </summary>
        [System.ComponentModel.ReadOnly(false)]
        [LocalizedDescription("ConParProp_IsReqUsrPssw_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("ConParCat_DBConn", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("ConParProp_IsReqUsrPssw", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public bool IsReqUsrPssw { get; set; } = false;

        /// <summary>
        /// Последний использованный логин
        /// </summary>
        [System.ComponentModel.ReadOnly(false)]
        [LocalizedDescription("ConParProp_LastUser_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("ConParCat_DBConn", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("ConParProp_LastUser", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string LastUser { get; set; } = null;
    }

}
