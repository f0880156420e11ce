/*
 * Manages the loader's single cached repository connection. It reads the database engine and
 * repository file from the client parameters, builds a provider and a connection string, then
 * opens, closes and runs SQL over that one connection. PrepareConnection stores its outcome in
 * connectionString, _dbProvider and a saved error code and message. OpenDB reuses that saved
 * outcome and opens LoaderDbConnection once, with IsOpen tracking the open state. Command helpers
 * refuse any connection other than the cached one. The type helpers coerce values and parameter
 * types by field-type name so that Access and SQLite repositories share one data schema.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;
using System.Text;

namespace ElveBex.DraroTro
{
    internal partial class MShLoader
    {
        private const string VersionStructureConfigName = "VersionsSetup";
        private const string VersionFieldsTableName = "MSHVersFields";
        private const string VersionParameterObjCodePrefix = "Par";
        private const int VersionParameterCount = 12;
        private const string StorageSetupConfigName = "StorageSetup";

        /// <summary>
        /// Clears only the prepared state, without closing anything, so the next OpenDB prepares
        /// the provider and connection string again from the current client parameters.
        /// </summary>
        public void ConnectionsSet()
        {
            ResetConnectionPreparationState();
        }

        // Диагностический тест подключения к репозиторию для клиентского окна "Порядок обработки".
        // В отличие от обычного OpenDB здесь ошибка выводится сразу и содержит параметры подключения:
        // тип БД, папку запуска, разрядность, провайдер и конкретный файл репозитория.
        public int PrepareConnectionForModelPanelOpening(out string ErrMessage)
        {
            // The cached connection and any open transaction are dropped first, so the check below
            // starts from a clean state. If closing fails, that code is returned and preparation
            // is skipped.
            int CloseErrCode = CloseCachedRepositoryConnection(out ErrMessage);
            if (CloseErrCode != 0)
                return CloseErrCode;

            // Only validates the engine, provider, file and connection string, and does not open
            // the connection. Passing true shows each failure at once; a zero code means every
            // step succeeded.
            PrepareConnection(true);
            ErrMessage = ConnectionPrepareErrMessage;
            return ConnectionPrepareErrCode;
        }

        /// <summary>
        /// Leaves LoaderDbConnection and IsOpen untouched. Clearing LastShownDatabaseErrorMessage
        /// lets an error identical to the last shown one be displayed again after a reset.
        /// </summary>
        private void ResetConnectionPreparationState()
        {
            connectionString = null;
            ConnectionPrepareErrCode = 0;
            ConnectionPrepareErrMessage = null;
            LastShownDatabaseErrorMessage = null;
            _dbProvider = null;
        }

        /// <summary>
        /// The transaction is ended before the connection, because the transaction belongs to that
        /// connection. IsOpen becomes false only when nothing throws. Otherwise code 1001 is
        /// returned, the error is shown, and the references may still be set.
        /// </summary>
        private int CloseCachedRepositoryConnection(out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;

            try
            {
                if (CurrentTransaction != null)
                {
                    // Any exception from Rollback is swallowed so that Dispose and the connection
                    // cleanup below still run.
                    try { CurrentTransaction.Rollback(); } catch { }
                    CurrentTransaction.Dispose();
                    CurrentTransaction = null;
                }

                if (LoaderDbConnection != null)
                {
                    if (LoaderDbConnection.State != ConnectionState.Closed)
                        LoaderDbConnection.Close();
                    LoaderDbConnection.Dispose();
                    LoaderDbConnection = null;
                }

                IsOpen = false;
            }
            catch (Exception exc)
            {
                ErrCode = 1001;
                ErrMessage = BuildDatabaseErrorMessage("Ошибка сброса ранее открытого соединения с репозиторием.", GetRepositoryFile(), connectionString, exc);
                ShowDatabaseError(ErrCode, ErrMessage);
            }

            return ErrCode;
        }

        private string GetRepositoryFile()
        {
            // Returns null when client parameters are absent. PrepareConnection then reports this
            // the same way as an empty path.
            return Globals.ThisAddIn.ClntParameters == null ? null : Globals.ThisAddIn.ClntParameters.RepositoryFile;
        }

        /// <summary>
        /// Sets DbEngine only on success and leaves it unchanged on failure, returning 1001 with a
        /// message. Input is trimmed and matched case-insensitively, so " sqlite " selects the
        /// SQLite member. Enum.TryParse also accepts numeric text, and IsDefined then rejects any
        /// number with no named member.
        /// </summary>
        private int ApplyDbEngineFromClientParameters(out string ErrMessage)
        {
            ErrMessage = null;

            string DbTypeText = Globals.ThisAddIn.ClntParameters == null ? null : Globals.ThisAddIn.ClntParameters.RepositoryDBType;
            if (string.IsNullOrWhiteSpace(DbTypeText))
            {
                ErrMessage = "Не задан тип БД репозитория Globals.ThisAddIn.ClntParameters.RepositoryDBType. Ожидается Access или SQLite.";
                return 1001;
            }

            DbTypeText = DbTypeText.Trim();

            MShDbEngine ClientDbEngine;
            // IsDefined is needed because Enum.TryParse succeeds for any integer text, even when
            // no member has that value.
            if (Enum.TryParse(DbTypeText, true, out ClientDbEngine) && Enum.IsDefined(typeof(MShDbEngine), ClientDbEngine))
            {
                DbEngine = ClientDbEngine;
                return 0;
            }

            int DbTypeCode;
            if (int.TryParse(DbTypeText, out DbTypeCode) && Enum.IsDefined(typeof(MShDbEngine), DbTypeCode))
            {
                DbEngine = (MShDbEngine)DbTypeCode;
                return 0;
            }

            ErrMessage = "Неверный тип БД репозитория Globals.ThisAddIn.ClntParameters.RepositoryDBType='" + DbTypeText + "'. Ожидается Access или SQLite.";
            return 1001;
        }

        /// <summary>
        /// Steps run in a fixed order: engine, provider, path present, environment expansion, file
        /// exists, connection string. The first failure records its code and message, optionally
        /// shows it, and returns with connectionString still null. Full success leaves the code at
        /// 0.
        /// </summary>
        private void PrepareConnection(bool showError)
        {
            // All outputs are cleared first, so a success from an earlier call cannot survive a
            // failed attempt now.
            connectionString = null;
            ConnectionPrepareErrCode = 0;
            ConnectionPrepareErrMessage = null;
            _dbProvider = null;

            string FilePath = GetRepositoryFile();
            string DbTypeErrorMessage;
            int DbTypeErrCode = ApplyDbEngineFromClientParameters(out DbTypeErrorMessage);
            if (DbTypeErrCode != 0)
            {
                ConnectionPrepareErrCode = DbTypeErrCode;
                // No connection string exists yet, so null is passed and the message omits that
                // line.
                ConnectionPrepareErrMessage = BuildDatabaseErrorMessage(DbTypeErrorMessage, FilePath, null, null);
                if (showError)
                    ShowDatabaseError(ConnectionPrepareErrCode, ConnectionPrepareErrMessage);
                return;
            }

            try
            {
                // The provider is created before the path checks, so an engine error is reported
                // even when the file is also wrong.
                _dbProvider = MShDbProviderFactory.Create(DbEngine);
            }
            catch (Exception exc)
            {
                ConnectionPrepareErrCode = 1001;
                ConnectionPrepareErrMessage = BuildDatabaseErrorMessage("Не удалось создать провайдер БД.", FilePath, null, exc);
                if (showError)
                    ShowDatabaseError(ConnectionPrepareErrCode, ConnectionPrepareErrMessage);
                return;
            }

            if (string.IsNullOrWhiteSpace(FilePath))
            {
                ConnectionPrepareErrCode = 1001;
                ConnectionPrepareErrMessage = BuildDatabaseErrorMessage("Не задан путь к файлу репозитория Globals.ThisAddIn.ClntParameters.RepositoryFile.", FilePath, null, null);
                if (showError)
                    ShowDatabaseError(ConnectionPrepareErrCode, ConnectionPrepareErrMessage);
                return;
            }

            // Expansion happens after the blank check, so a value like "%APPDATA%\repo.db" is
            // tested and used in its expanded form. The not-found message shows the expanded path.
            FilePath = Environment.ExpandEnvironmentVariables(FilePath);
            if (!File.Exists(FilePath))
            {
                ConnectionPrepareErrCode = 1001;
                ConnectionPrepareErrMessage = BuildDatabaseErrorMessage("Файл репозитория БД не найден.", FilePath, null, null);
                if (showError)
                    ShowDatabaseError(ConnectionPrepareErrCode, ConnectionPrepareErrMessage);
                return;
            }

            try
            {
                connectionString = _dbProvider.BuildConnectionString(FilePath);
            }
            catch (Exception exc)
            {
                ConnectionPrepareErrCode = 1001;
                ConnectionPrepareErrMessage = BuildDatabaseErrorMessage("Не удалось сформировать строку подключения к БД.", FilePath, null, exc);
                if (showError)
                    ShowDatabaseError(ConnectionPrepareErrCode, ConnectionPrepareErrMessage);
                return;
            }
        }

        /// <summary>
        /// A saved preparation failure is reported and returned immediately, without a retry; only
        /// ConnectionsSet, SetDbEngine or a direct PrepareConnection clears it. The connection is
        /// returned even when opening failed, so callers must check ErrCode rather than only
        /// testing for null.
        /// </summary>
        public DbConnection OpenDB(out int ErrCode, out string ErrMessage)
        {
            ErrCode = 0;
            ErrMessage = null;

            if (ConnectionPrepareErrCode != 0)
            {
                ErrCode = ConnectionPrepareErrCode;
                ErrMessage = ConnectionPrepareErrMessage;
                ShowDatabaseError(ErrCode, ErrMessage);
                return null;
            }

            if (string.IsNullOrWhiteSpace(connectionString) || _dbProvider == null)
            {
                // PrepareConnection already shows its own error. The ShowDatabaseError call below
                // then sees the same message as the last one shown and does nothing.
                PrepareConnection(true);
                if (ConnectionPrepareErrCode != 0)
                {
                    ErrCode = ConnectionPrepareErrCode;
                    ErrMessage = ConnectionPrepareErrMessage;
                    ShowDatabaseError(ErrCode, ErrMessage);
                    return null;
                }
            }

            // When IsOpen is already true, nothing is reopened and the existing connection is
            // returned as is.
            if (!IsOpen)
            {
                try
                {
                    if (_dbProvider == null)
                        _dbProvider = MShDbProviderFactory.Create(DbEngine);

                    // An existing connection object is reused only if its connection string
                    // matches the prepared one, ignoring case; otherwise the provider creates a
                    // new one.
                    if (LoaderDbConnection == null || !string.Equals(LoaderDbConnection.ConnectionString, connectionString, StringComparison.OrdinalIgnoreCase))
                        LoaderDbConnection = _dbProvider.CreateConnection(connectionString);

                    LoaderDbConnection.Open();
                    // IsOpen is set only after Open succeeds, so a failed Open leaves the loader
                    // marked closed and the next OpenDB tries again.
                    IsOpen = true;
                }
                catch (Exception exc)
                {
                    ErrCode = 1001;
                    ErrMessage = BuildDatabaseErrorMessage("Ошибка открытия соединения с БД.", GetRepositoryFile(), connectionString, exc);
                    ShowDatabaseError(ErrCode, ErrMessage);
                }
            }

            return LoaderDbConnection;
        }

        /// <summary>
        /// ErrMessage is overwritten only on failure, so on success the caller's value stays as it
        /// was. Failures inside CloseCachedRepositoryConnection are already shown there; the outer
        /// catch only builds a message.
        /// </summary>
        public int CloseDB(ref string ErrMessage)
        {
            int ErrCode = 0;

            try
            {
                string CloseErrMessage;
                ErrCode = CloseCachedRepositoryConnection(out CloseErrMessage);
                if (ErrCode != 0)
                    ErrMessage = CloseErrMessage;
            }
            catch (Exception exc)
            {
                ErrCode = 1001;
                ErrMessage = BuildDatabaseErrorMessage("Ошибка закрытия соединения с БД.", GetRepositoryFile(), connectionString, exc);
            }

            return ErrCode;
        }

        /// <summary>
        /// Closes any open connection, sets the engine, drops the connection reference and clears
        /// the prepared state, so the provider is recreated lazily for the new engine. The next
        /// PrepareConnection reads the engine from the client parameters again and assigns it
        /// whenever that succeeds.
        /// </summary>
        public void SetDbEngine(MShDbEngine dbEngine)
        {
            string CloseErrMessage = null;
            if (IsOpen)
                CloseDB(ref CloseErrMessage);

            DbEngine = dbEngine;
            LoaderDbConnection = null;

            ConnectionsSet();
        }

        /// <summary>
        /// Builds a multi-line diagnostic text: the user message, both engine sources, the file,
        /// the start folder, the process bitness, the connection string when one is given, and the
        /// exception type and message with a single level of inner exception.
        /// </summary>
        private string BuildDatabaseErrorMessage(string userMessage, string repositoryFile, string currentConnectionString, Exception exception)
        {
            var sb = new StringBuilder();
            sb.AppendLine(userMessage);
            sb.AppendLine("Тип БД Loader.DbEngine: " + DbEngine.ToString());
            sb.AppendLine("Тип БД из клиентских параметров: " + (Globals.ThisAddIn.ClntParameters != null && !string.IsNullOrWhiteSpace(Globals.ThisAddIn.ClntParameters.RepositoryDBType) ? Globals.ThisAddIn.ClntParameters.RepositoryDBType : "<не задан>"));
            sb.AppendLine("Файл БД: " + (string.IsNullOrWhiteSpace(repositoryFile) ? "<не задан>" : repositoryFile));
            sb.AppendLine("Папка запуска: " + AppDomain.CurrentDomain.BaseDirectory);
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, which decides which
            // label is printed.
            sb.AppendLine("Разрядность процесса Excel/VSTO: " + (IntPtr.Size == 8 ? "64-bit" : "32-bit"));
            if (!string.IsNullOrWhiteSpace(currentConnectionString))
                sb.AppendLine("Строка подключения: " + currentConnectionString);

            if (exception != null)
            {
                sb.AppendLine("Исключение: " + exception.GetType().FullName);
                sb.AppendLine("Сообщение: " + exception.Message);
                if (exception.InnerException != null)
                    sb.AppendLine("Внутренняя ошибка: " + exception.InnerException.Message);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Skips zero codes, blank messages and a repeat of the last shown message, compared
        /// ordinally. The message is remembered before it is shown, so repeated failures in a loop
        /// appear once. A different message in between allows the first one to appear again.
        /// </summary>
        private void ShowDatabaseError(int errCode, string errMessage)
        {
            if (errCode == 0 || string.IsNullOrWhiteSpace(errMessage))
                return;

            if (string.Equals(LastShownDatabaseErrorMessage, errMessage, StringComparison.Ordinal))
                return;

            LastShownDatabaseErrorMessage = errMessage;

            // Logging and display are each wrapped separately, so a failure in one still lets the
            // other run and never reaches the caller.
            try { MShMessage.ErrorToLog(errCode, errMessage); } catch { }
            try { MShMessage.MShError(errCode, errMessage, "ERROR"); } catch { }
        }

        /// <summary>
        /// Creates the provider lazily from the current DbEngine, so parameters can be created
        /// before OpenDB has run.
        /// </summary>
        public DbParameter CreateParameter()
        {
            if (_dbProvider == null)
                _dbProvider = MShDbProviderFactory.Create(DbEngine);

            return _dbProvider.CreateParameter();
        }

        // ---------------------------------------------------------------------
        // Универсальные позиционные перегрузки адаптера данных
        // ---------------------------------------------------------------------

        private int FillDataTable(string sqlText, DataTable dataTable, out string ErrMessage)
        {
            // Passes LoaderDbConnection as it is, with no IsOpen check; open or not, the provider
            // receives it unchanged.
            if (_dbProvider == null)
                _dbProvider = MShDbProviderFactory.Create(DbEngine);

            return _dbProvider.FillDataTable(LoaderDbConnection, sqlText, dataTable, out ErrMessage);
        }

        // Создаёт DataTable и заполняет её результатом sqlText
        private int FillDataTable(string sqlText, out DataTable dataTable, out string ErrMessage)
        {
            // A new table is created on every call, so a previous result is never reused or
            // appended to.
            dataTable = new DataTable();
            return FillDataTable(sqlText, dataTable, out ErrMessage);
        }

        private int FillDataSet(string sqlText, DataSet dataSet, string tableName, out string ErrMessage)
        {
            if (_dbProvider == null)
                _dbProvider = MShDbProviderFactory.Create(DbEngine);

            return _dbProvider.FillDataSet(LoaderDbConnection, sqlText, dataSet, tableName, out ErrMessage);
        }

        private int UpdateDataSet(string sqlText, DataSet dataSet, string tableName, out string ErrMessage)
        {
            if (_dbProvider == null)
                _dbProvider = MShDbProviderFactory.Create(DbEngine);

            return _dbProvider.UpdateDataSet(LoaderDbConnection, sqlText, dataSet, tableName, out ErrMessage);
        }

        /// <summary>
        /// Always targets the cached connection, which passes the identity check in the overload
        /// below.
        /// </summary>
        public int RunSQL(string SQL, out string ErrMessage)
        {
            return RunSQL(LoaderDbConnection, SQL, out ErrMessage);
        }

        // Определяем схемные SQL-команды по первому SQL-слову: для них в Access
        // при блокировке таблицы выполняется повтор с переоткрытием подключения.
        private bool IsSchemaChangeSql(string SQL)
        {
            // Null becomes empty, leading whitespace is dropped and text is upper-cased. So "
            // alter table T add c int" matches, while "ALTER  TABLE" with two spaces, or a line
            // break after TABLE, does not, because each prefix requires exactly one space.
            string CurrentSql = (SQL ?? string.Empty).TrimStart().ToUpperInvariant();
            return CurrentSql.StartsWith("ALTER TABLE ")
                || CurrentSql.StartsWith("CREATE TABLE ")
                || CurrentSql.StartsWith("DROP TABLE ")
                || CurrentSql.StartsWith("CREATE VIEW ")
                || CurrentSql.StartsWith("DROP VIEW ")
                || CurrentSql.StartsWith("CREATE INDEX ")
                || CurrentSql.StartsWith("DROP INDEX ");
        }

        /// <summary>
        /// An OleDbException matches when any of its errors carries the specific native error
        /// number checked below. Any exception, OleDb or not, also matches when its lower-cased
        /// message contains one of the Russian or English lock phrases.
        /// </summary>
        private bool IsAccessSchemaLockException(Exception Exception)
        {
            if (Exception == null)
                return false;

            OleDbException OleException = Exception as OleDbException;
            if (OleException != null)
            {
                foreach (OleDbError OdbcError in OleException.Errors)
                    if (OdbcError != null && OdbcError.NativeError == 3211)
                        return true;
            }

            string Message = Exception.Message == null ? string.Empty : Exception.Message.ToLowerInvariant();
            return Message.Contains("не может быть заблокирована")
                || Message.Contains("используется другим пользователем или процессом")
                || Message.Contains("could not lock table")
                || Message.Contains("in use by another person or process")
                || Message.Contains("locked by another user");
        }

        /// <summary>
        /// Returns 1002 unless the loader is open and the caller passes the very same cached
        /// connection object. Only Access statements that change the schema and run outside a
        /// transaction get three attempts; every other statement gets one.
        /// </summary>
        public int RunSQL(DbConnection AccOleDbCon, string SQL, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;

            if (!IsOpen || AccOleDbCon != LoaderDbConnection)
            {
                ErrCode = 1002;
                ErrMessage = "БД не открыта";
                return ErrCode;
            }

            // Inside a transaction no retry is made, so the reopen step below never runs while a
            // transaction is in progress.
            bool IsAccessSchemaCommand = DbEngine == MShDbEngine.Access && CurrentTransaction == null && IsSchemaChangeSql(SQL);
            int MaxExecutionAttempts = IsAccessSchemaCommand ? 3 : 1;

            for (int Attempt = 1; Attempt <= MaxExecutionAttempts; Attempt++)
            {
                try
                {
                    // The guard above ensures the connection equals LoaderDbConnection, so the
                    // command always comes from CreateCommand.
                    using (DbCommand cmd = (AccOleDbCon == LoaderDbConnection) ? CreateCommand() : AccOleDbCon.CreateCommand())
                    {
                        // Every statement passes through the provider's TransformSql before
                        // execution, so the SQL given here may differ from what is actually run.
                        cmd.CommandText = _dbProvider.TransformSql(SQL);
                        cmd.ExecuteNonQuery();
                    }
                    return 0;
                }
                catch (Exception exc)
                {
                    // Retry only applies to a lock error on a non-final attempt. Any other error,
                    // or a lock on the third attempt, returns 1001 with the exception message.
                    bool CanRetrySchemaCommand = IsAccessSchemaCommand && Attempt < MaxExecutionAttempts && IsAccessSchemaLockException(exc);
                    if (!CanRetrySchemaCommand)
                    {
                        ErrCode = 1001;
                        ErrMessage = exc.Message;
                        return ErrCode;
                    }

                    // Перед повтором схемной команды переоткрываем подключение к Access.
                    int ReopenErrCode = ReopenAccessConnectionForSchemaChange(out ErrMessage);
                    if (ReopenErrCode != 0)
                    {
                        ErrCode = ReopenErrCode;
                        return ErrCode;
                    }

                    // The wait grows with each attempt: 150 ms after the first failure, then 300
                    // ms after the second, before the next try.
                    System.Threading.Thread.Sleep(150 * Attempt);
                }
            }

            return ErrCode;
        }

        public object RunScalarSQL(string SQL, out MShError Err)
        {
            return RunScalarSQL(LoaderDbConnection, SQL, out Err);
        }

        /// <summary>
        /// Err is always a new object, and its code and message are set only on failure. A null
        /// result can mean an error, a closed database or a query with no rows; a database NULL
        /// comes back as DBNull.Value. Callers therefore have to check Err.
        /// </summary>
        public object RunScalarSQL(DbConnection AccOleDbCon, string SQL, out MShError Err)
        {
            Err = new MShError();
            object res = null;
            if (IsOpen && AccOleDbCon == LoaderDbConnection)
            {
                try
                {
                    using (DbCommand cmd = CreateCommand())
                    {
                        cmd.CommandText = _dbProvider.TransformSql(SQL);
                        res = cmd.ExecuteScalar();
                    }
                }
                catch (Exception exc)
                {
                    Err.ErrCode = 1001;
                    Err.ErrMessage = exc.Message;
                }
            }
            else
            {
                Err.ErrCode = 1002;
                Err.ErrMessage = "БД не открыта";
            }
            return res;
        }

        // ERROR-CODE: = 0 - всё ок
        //             = 1001 - ошибка ДБ
        private int IsObjExists(string objectType, string ObjName, out bool IsExists, out string ErrMessage)
        {
            // Object type "VIEW", in any case and with surrounding spaces, checks views; every
            // other type checks tables. Names are compared through SQL UPPER. Inside an SQLite
            // transaction the query runs directly through CreateCommand. Otherwise the provider
            // answers first and sqlite_master is checked only when it reports "not found".
            int ErrCode = 0;
            IsExists = false;
            ErrMessage = null;

            if (_dbProvider == null)
                _dbProvider = MShDbProviderFactory.Create(DbEngine);

            // A blank name skips this direct check and goes to the provider instead.
            if (DbEngine == MShDbEngine.SQLite && CurrentTransaction != null && !string.IsNullOrWhiteSpace(ObjName))
            {
                try
                {
                    string ProviderType = (objectType ?? string.Empty).Trim().ToUpperInvariant() == "VIEW" ? "view" : "table";
                    using (DbCommand cmd = CreateCommand())
                    {
                        // Both values are bound as parameters, so quotes in the object name need
                        // no escaping.
                        cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type = @pType AND UPPER(name) = UPPER(@pName)";

                        DbParameter ParamType = cmd.CreateParameter();
                        ParamType.ParameterName = "@pType";
                        ParamType.Value = ProviderType;
                        cmd.Parameters.Add(ParamType);

                        DbParameter ParamName = cmd.CreateParameter();
                        ParamName.ParameterName = "@pName";
                        ParamName.Value = ObjName;
                        cmd.Parameters.Add(ParamName);

                        object Raw = cmd.ExecuteScalar();
                        // COUNT always returns one row. The null and DBNull checks guard the
                        // conversion, and any count above zero means the object exists.
                        IsExists = Raw != null && Raw != DBNull.Value && Convert.ToInt32(Raw) > 0;
                    }
                }
                catch (Exception exc)
                {
                    ErrCode = 1001;
                    ErrMessage = exc.Message;
                }

                return ErrCode;
            }

            ErrCode = _dbProvider.IsObjectExists(LoaderDbConnection, objectType, ObjName, out IsExists, out ErrMessage);

            // Если провайдер SQLite не нашёл объект, дополнительно проверяем его существование по sqlite_master.
            if (!(ErrCode == 0 && !IsExists && DbEngine == MShDbEngine.SQLite) || string.IsNullOrWhiteSpace(ObjName))
                return ErrCode;

            try
            {
                string ProviderType = (objectType ?? string.Empty).Trim().ToUpperInvariant() == "VIEW" ? "view" : "table";
                using (DbCommand cmd = CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type = @pType AND UPPER(name) = UPPER(@pName)";

                    DbParameter ParamType = cmd.CreateParameter();
                    ParamType.ParameterName = "@pType";
                    ParamType.Value = ProviderType;
                    cmd.Parameters.Add(ParamType);

                    DbParameter ParamName = cmd.CreateParameter();
                    ParamName.ParameterName = "@pName";
                    ParamName.Value = ObjName;
                    cmd.Parameters.Add(ParamName);

                    object Raw = cmd.ExecuteScalar();
                    IsExists = Raw != null && Raw != DBNull.Value && Convert.ToInt32(Raw) > 0;
                }
            }
            catch (Exception exc)
            {
                ErrCode = 1001;
                ErrMessage = exc.Message;
            }

            return ErrCode;
        }

        private List<string> GetTableCOlumns(string TableName)
        {
            if (_dbProvider == null)
                _dbProvider = MShDbProviderFactory.Create(DbEngine);

            string Unused;
            if (DbEngine == MShDbEngine.Access)
                return _dbProvider.GetTableColumns(LoaderDbConnection, TableName, out Unused);

            if (CurrentTransaction != null)
            {
                List<string> ColumnReadResult = new List<string>();
                try
                {
                    using (DbCommand cmd = CreateCommand())
                    {
                        string LiteralTableName = (TableName ?? string.Empty).Replace("'", "''");
                        cmd.CommandText = "PRAGMA table_info('" + LiteralTableName + "')";
                        using (DbDataReader Reader = cmd.ExecuteReader())
                        {
                            while (Reader.Read())
                            {
                                string Name = Convert.ToString(Reader["name"]);
                                if (!string.IsNullOrWhiteSpace(Name))
                                    ColumnReadResult.Add(Name);
                            }
                        }
                    }

                    return ColumnReadResult;
                }
                catch
                {
                    return null;
                }
            }

            return _dbProvider.GetTableColumns(LoaderDbConnection, TableName, out Unused);
        }

        /// <summary>
        /// Without a cached connection nothing runs and 0 is returned with Data left null, so
        /// callers must check Data as well as the code. Exceptions become code 1100 with a prefixed
        /// message, while provider failures keep the provider's own code.
        /// </summary>
        public int SQLToDataTable(string Sql_text, out DataTable Data, out string ErrMessage)
        {

            int ErrCode = 0;
            ErrMessage = null;
            Data = null;
            
            try
            {
                if (LoaderDbConnection != null)
                    ErrCode = FillDataTable( _dbProvider.TransformSql( Sql_text), out Data, out ErrMessage);
            }
            catch (Exception exc)
            {
                ErrCode = 1100;
                ErrMessage = "Ошибка БД: " + exc.Message;
            }

            return ErrCode;
        }

        /// <summary>
        /// Both overloads create the provider lazily and leave the type mapping to it.
        /// </summary>
        private DbType GetDbType(string FieldType)
        {
            if (_dbProvider == null)
                _dbProvider = MShDbProviderFactory.Create(DbEngine);

            return _dbProvider.GetDbType(FieldType);
        }

        private DbType GetDbType(string FieldType, object Val)
        {
            if (_dbProvider == null)
                _dbProvider = MShDbProviderFactory.Create(DbEngine);

            return _dbProvider.GetDbType(FieldType, Val);
        }

        /// <summary>
        /// Null becomes empty, then the value is trimmed and upper-cased with the invariant
        /// culture, so " long " becomes "LONG" for every comparison below.
        /// </summary>
        private string NormalizeFieldType(string FieldType)
        {
            return (FieldType ?? string.Empty).Trim().ToUpperInvariant();
        }

        private bool IsDateTimeFieldType(string FieldType)
        {
            string Type = NormalizeFieldType(FieldType);
            return Type.Equals("DATE") || Type.Equals("DATETIME");
        }

        /// <summary>
        /// LONG counts as 32-bit here, which matches the Access Integer binding in
        /// SetParameterDbType, even though ConvertToDbType widens LONG to Int64 for SQLite.
        /// </summary>
        private bool IsInt32FieldType(string FieldType)
        {
            string Type = NormalizeFieldType(FieldType);
            return Type.Equals("LONG") || Type.Equals("INTEGER") || Type.Equals("INT");
        }

        // По схеме MSHATTR: INTEGER — Int32, LONG — Access Long Integer/SQLite Int64.
        //                 LARGE_NUMBER/BIGINT — Int64. SINGLE/FLOAT — Single.
        // Перед передачей ADO.NET-провайдеру значение приводится к ожидаемому CLR-типу,
        // чтобы SQLite-реестры и Access-реестры жили на одной схеме данных.
        private object ConvertToDbType(string FieldType, object Val)
        {
            if (Val == null || Val == DBNull.Value)
                return DBNull.Value;

            FieldType = NormalizeFieldType(FieldType);

            if (FieldType.Equals("TEXT") || FieldType.Equals("STRING") || FieldType.Equals("MEMO") || FieldType.Equals("LONGTEXT"))
                return Convert.ToString(Val);

            if (FieldType.Equals("BYTE"))
                return Convert.ToByte(Val);

            if (FieldType.Equals("SHORT") || FieldType.Equals("SMALLINT"))
                return Convert.ToInt16(Val);

            if (FieldType.Equals("INTEGER") || FieldType.Equals("INT"))
                return Convert.ToInt32(Val);

            if (FieldType.Equals("LONG"))
            {
                if (DbEngine == MShDbEngine.Access)
                    return Convert.ToInt32(Val);
                else
                    return Convert.ToInt64(Val);
            }

            if (FieldType.Equals("BIGINT") || FieldType.Equals("LARGE_NUMBER") || FieldType.Equals("LARGENUMBER"))
                return Convert.ToInt64(Val);

            if (FieldType.Equals("SINGLE") || FieldType.Equals("FLOAT"))
                return Convert.ToSingle(Val);

            if (FieldType.Equals("DOUBLE") || FieldType.Equals("REAL"))
                return Convert.ToDouble(Val);

            if (FieldType.Equals("DECIMAL") || FieldType.Equals("NUMERIC") || FieldType.Equals("CURRENCY") || FieldType.Equals("MONEY"))
                return Convert.ToDecimal(Val);

            if (FieldType.Equals("BOOL") || FieldType.Equals("BOOLEAN") || FieldType.Equals("YESNO"))
                return Convert.ToBoolean(Val);

            // A DateTime is kept as is. Any numeric value is read as an OLE Automation date, so
            // 2.5 becomes noon two days after the OADate origin. Text is parsed with the current
            // culture, and blank text becomes DBNull.
            if (FieldType.Equals("DATE") || FieldType.Equals("DATETIME"))
            {
                if (Val is DateTime)
                    return (DateTime)Val;

                if (Val is byte || Val is short || Val is int || Val is long || Val is float || Val is double || Val is decimal)
                    return DateTime.FromOADate(Convert.ToDouble(Val));

                string DateText = Convert.ToString(Val);
                if (string.IsNullOrWhiteSpace(DateText))
                    return DBNull.Value;

                return Convert.ToDateTime(DateText);
            }

            // Большие целые, не относящиеся к атрибутам DATE/OADate, остаются
            // числами; для Access помещающиеся в Int32 значения приводятся к Int32.
            if (DbEngine == MShDbEngine.Access && Val is long)
            {
                long LongVal = (long)Val;
                if (LongVal >= int.MinValue && LongVal <= int.MaxValue)
                    return Convert.ToInt32(LongVal);
            }

            return Val;
        }

        /// <summary>
        /// Returns null for a missing reader or a database NULL. Otherwise the value is normalized
        /// by MShDicValue, and a FormatException is thrown naming the field, or its ordinal when
        /// FieldName is null.
        /// </summary>
        private object ReadDateAttributeOADate(DbDataReader Reader, int Ordinal, string FieldName)
        {
            if (Reader == null || Reader.IsDBNull(Ordinal))
                return null;

            object DateOADate;
            string ErrMessag;
            if (!MShDicValue.TryNormalizeDateAttributeValue(Reader.GetValue(Ordinal), out DateOADate, out ErrMessag))
                throw new FormatException("Поле " + (FieldName ?? Ordinal.ToString()) + ": не удалось преобразовать DATE в OADate. " + (ErrMessag ?? string.Empty));

            // DATE хранится строго OADate; Empty допустим только для пустых атрибутов.
            return DateOADate;
        }


        // OleDbParameter.DbType не выбирает тип провайдера Access,
        // поэтому там нужно задавать OleDbType.
        private void SetParameterDbType(DbParameter parameter, string FieldType, object Value)
        {
            if (parameter == null)
                return;

            string Type = NormalizeFieldType(FieldType);

            if (DbEngine == MShDbEngine.Access && parameter is OleDbParameter)
            {
                OleDbParameter oleParameter = (OleDbParameter)parameter;

                if (IsDateTimeFieldType(Type))
                {
                    oleParameter.OleDbType = OleDbType.Date;
                    return;
                }

                if (IsInt32FieldType(Type))
                {
                    oleParameter.OleDbType = OleDbType.Integer;
                    return;
                }

                if (Type.Equals("SHORT") || Type.Equals("SMALLINT"))
                {
                    oleParameter.OleDbType = OleDbType.SmallInt;
                    return;
                }

                if (Type.Equals("BIGINT") || Type.Equals("LARGE_NUMBER") || Type.Equals("LARGENUMBER"))
                {
                    oleParameter.OleDbType = OleDbType.BigInt;
                    return;
                }

                if (Type.Equals("DOUBLE") || Type.Equals("REAL"))
                {
                    oleParameter.OleDbType = OleDbType.Double;
                    return;
                }

                if (Type.Equals("SINGLE") || Type.Equals("FLOAT"))
                {
                    oleParameter.OleDbType = OleDbType.Single;
                    return;
                }

                if (Type.Equals("DECIMAL") || Type.Equals("NUMERIC") || Type.Equals("CURRENCY") || Type.Equals("MONEY"))
                {
                    oleParameter.OleDbType = OleDbType.Decimal;
                    return;
                }

                if (Type.Equals("BOOL") || Type.Equals("BOOLEAN") || Type.Equals("YESNO"))
                {
                    oleParameter.OleDbType = OleDbType.Boolean;
                    return;
                }

                if (Type.Equals("TEXT") || Type.Equals("STRING"))
                {
                    oleParameter.OleDbType = OleDbType.VarWChar;
                    return;
                }

                // Для MEMO/LONGTEXT Access-параметр привязывается как LONGVARWCHAR.
                if (Type.Equals("MEMO") || Type.Equals("LONGTEXT"))
                {
                    oleParameter.OleDbType = OleDbType.LongVarWChar;
                    return;
                }

                // Резервно определяем OleDbType по типу переданного значения.
                if (Value is DateTime)
                {
                    oleParameter.OleDbType = OleDbType.Date;
                    return;
                }

                // A long that fits in Int32 binds as Integer. A larger long falls through to the
                // provider's DbType mapping.
                if (Value is long)
                {
                    long LongVal = (long)Value;
                    if (LongVal >= int.MinValue && LongVal <= int.MaxValue)
                    {
                        oleParameter.OleDbType = OleDbType.Integer;
                        return;
                    }
                }
            }

            parameter.DbType = GetDbType(FieldType, Value);
        }

        /// <summary>
        /// The value is converted first, and the converted value is what the type fallback in
        /// SetParameterDbType inspects. On Access, for example, LONG 7 becomes an int and binds as
        /// Integer.
        /// </summary>
        private void SetParameterValue(DbParameter parameter, string FieldType, object Value)
        {
            object ConvertedValue = ConvertToDbType(FieldType, Value);

            SetParameterDbType(parameter, FieldType, ConvertedValue);
            parameter.Value = ConvertedValue ?? DBNull.Value;
        }

        /// <summary>
        /// Sets a parameter's type from a DataColumn and an optional schema-table row. On Access,
        /// DateTime columns always bind as Date. After that, a schema ProviderType wins over the
        /// column's CLR type, and Variant is the final fallback. Other engines map the CLR type to
        /// a DbType, with Object as the fallback.
        /// </summary>
        private void ConfigureDataTableParameter(DbParameter Parameter, DataColumn Column, DataRow SchemaRow)
        {
            Type ColumnType = Column != null && Column.DataType != null ? Column.DataType : typeof(object);

            if (DbEngine == MShDbEngine.Access && Parameter is OleDbParameter)
            {
                OleDbParameter AccessParameter = (OleDbParameter)Parameter;
                if (ColumnType == typeof(DateTime)) AccessParameter.OleDbType = OleDbType.Date;
                else if (SchemaRow != null && SchemaRow.Table.Columns.Contains("ProviderType") &&
                    SchemaRow["ProviderType"] != null && SchemaRow["ProviderType"] != DBNull.Value)
                    AccessParameter.OleDbType = (OleDbType)Convert.ToInt32(SchemaRow["ProviderType"]);
                else if (ColumnType == typeof(bool)) AccessParameter.OleDbType = OleDbType.Boolean;
                else if (ColumnType == typeof(byte)) AccessParameter.OleDbType = OleDbType.UnsignedTinyInt;
                else if (ColumnType == typeof(short)) AccessParameter.OleDbType = OleDbType.SmallInt;
                else if (ColumnType == typeof(int)) AccessParameter.OleDbType = OleDbType.Integer;
                else if (ColumnType == typeof(long)) AccessParameter.OleDbType = OleDbType.BigInt;
                else if (ColumnType == typeof(float)) AccessParameter.OleDbType = OleDbType.Single;
                else if (ColumnType == typeof(double)) AccessParameter.OleDbType = OleDbType.Double;
                else if (ColumnType == typeof(decimal)) AccessParameter.OleDbType = OleDbType.Decimal;
                else if (ColumnType == typeof(Guid)) AccessParameter.OleDbType = OleDbType.Guid;
                else if (ColumnType == typeof(byte[])) AccessParameter.OleDbType = OleDbType.LongVarBinary;
                else if (ColumnType == typeof(string) || ColumnType == typeof(char)) AccessParameter.OleDbType = OleDbType.VarWChar;
                else AccessParameter.OleDbType = OleDbType.Variant;

                if (SchemaRow != null)
                {
                    // ColumnSize нужен только для строк/двоичных значений. Для числовых и
                    // логических параметров он означает ёмкость типа и не передаётся как Size.
                    bool IsAccessVariableValueParameter =
                        AccessParameter.OleDbType == OleDbType.Char ||
                        AccessParameter.OleDbType == OleDbType.VarChar ||
                        AccessParameter.OleDbType == OleDbType.LongVarChar ||
                        AccessParameter.OleDbType == OleDbType.WChar ||
                        AccessParameter.OleDbType == OleDbType.VarWChar ||
                        AccessParameter.OleDbType == OleDbType.LongVarWChar ||
                        AccessParameter.OleDbType == OleDbType.Binary ||
                        AccessParameter.OleDbType == OleDbType.VarBinary ||
                        AccessParameter.OleDbType == OleDbType.LongVarBinary;

                    if (IsAccessVariableValueParameter &&
                        SchemaRow.Table.Columns.Contains("ColumnSize") &&
                        SchemaRow["ColumnSize"] != null && SchemaRow["ColumnSize"] != DBNull.Value)
                    {
                        long AccessColumnSize = Convert.ToInt64(SchemaRow["ColumnSize"]);
                        // Size is copied only when it lies between 1 and int.MaxValue; zero,
                        // negative or oversized ColumnSize values leave Size unset.
                        if (AccessColumnSize > 0 && AccessColumnSize <= int.MaxValue) AccessParameter.Size = Convert.ToInt32(AccessColumnSize);
                    }

                    bool IsAccessNumericParameter =
                        AccessParameter.OleDbType == OleDbType.Decimal ||
                        AccessParameter.OleDbType == OleDbType.Numeric ||
                        AccessParameter.OleDbType == OleDbType.VarNumeric ||
                        AccessParameter.OleDbType == OleDbType.Currency;

                    // Precision and scale apply only to decimal-like types, and only when the
                    // schema row has a non-null value for them.
                    if (IsAccessNumericParameter && SchemaRow.Table.Columns.Contains("NumericPrecision") &&
                        SchemaRow["NumericPrecision"] != null && SchemaRow["NumericPrecision"] != DBNull.Value)
                        AccessParameter.Precision = Convert.ToByte(SchemaRow["NumericPrecision"]);
                    if (IsAccessNumericParameter && SchemaRow.Table.Columns.Contains("NumericScale") &&
                        SchemaRow["NumericScale"] != null && SchemaRow["NumericScale"] != DBNull.Value)
                        AccessParameter.Scale = Convert.ToByte(SchemaRow["NumericScale"]);
                }
            }
            else
            {
                if (ColumnType == typeof(bool)) Parameter.DbType = DbType.Boolean;
                else if (ColumnType == typeof(byte)) Parameter.DbType = DbType.Byte;
                else if (ColumnType == typeof(short)) Parameter.DbType = DbType.Int16;
                else if (ColumnType == typeof(int)) Parameter.DbType = DbType.Int32;
                else if (ColumnType == typeof(long)) Parameter.DbType = DbType.Int64;
                else if (ColumnType == typeof(float)) Parameter.DbType = DbType.Single;
                else if (ColumnType == typeof(double)) Parameter.DbType = DbType.Double;
                else if (ColumnType == typeof(decimal)) Parameter.DbType = DbType.Decimal;
                else if (ColumnType == typeof(DateTime)) Parameter.DbType = DbType.DateTime;
                else if (ColumnType == typeof(Guid)) Parameter.DbType = DbType.Guid;
                else if (ColumnType == typeof(byte[])) Parameter.DbType = DbType.Binary;
                else if (ColumnType == typeof(string) || ColumnType == typeof(char)) Parameter.DbType = DbType.String;
                else Parameter.DbType = DbType.Object;
            }
        }

        /// <summary>
        /// Null and DBNull become DBNull. Untyped or object columns, and values already of the
        /// column's type, pass through unchanged. Guid columns parse string text, and byte[]
        /// columns take the value as is. Everything else goes through Convert.ChangeType with the
        /// current culture, so "12" becomes 12 for an Int32 column, and text that cannot be
        /// converted throws.
        /// </summary>
        private object ConvertValueForDataColumn(DataColumn Column, object Value)
        {
            if (Value == null || Value == DBNull.Value)
                return DBNull.Value;

            if (Column == null || Column.DataType == null || Column.DataType == typeof(object))
                return Value;

            Type ColumnType = Column.DataType;
            if (ColumnType.IsInstanceOfType(Value)) return Value;
            if (ColumnType == typeof(Guid)) return Value is Guid ? Value : new Guid(Convert.ToString(Value));
            if (ColumnType == typeof(byte[])) return Value;
            return Convert.ChangeType(Value, ColumnType);
        }
    }
}
