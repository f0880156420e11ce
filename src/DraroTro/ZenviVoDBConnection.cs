using Microsoft.Data.Sqlite;
using RestSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// No method here opens or closes the connection. The methods depend on TypeDB, DBConnection
    /// and IsOpen being set consistently before they are called, because each branch casts
    /// DBConnection to the provider class that TypeDB names, and a wrong pairing fails with an
    /// InvalidCastException.
    /// </summary>
    public class ZenviVoDBConnection
    {
        // Тип БД
        public String TypeDB = null; // MSAccess12.0|MSSQL|PostgreSQL|SQLite
        // Пароль для доступа 
        public String Password = null;
        // Соединение с БД
        public IDbConnection DBConnection = null;
        //Соединение с БД открыто
        public Boolean IsOpen = false;
        /// <summary>
        /// The one open database transaction shared by all methods. While it is non-null, each
        /// method sets it on the commands it builds, because SqlClient, among others, refuses to
        /// run a command on a connection with a pending local transaction unless the command is
        /// given that transaction. BeginTransaction creates it. CommitTransaction clears it when
        /// the depth reaches zero, and RollbackTransaction or a failed commit also clears it.
        /// </summary>
        private IDbTransaction CurrentTransaction = null;
        /// <summary>
        /// Nesting depth of BeginTransaction calls. Begin, Begin, Commit, Commit moves it through
        /// 1, 2, 1 and 0, and only the last Commit reaches the database. A Rollback at any depth
        /// resets it to 0 at once.
        /// </summary>
        private Int32 TransactionDepth = 0;

        /// <summary>
        /// Nothing is set up here. The methods rely on TypeDB, DBConnection and IsOpen being
        /// assigned before they are called.
        /// </summary>
        public ZenviVoDBConnection()
        {
        }


        // Начало транзакции
        public Int32 BeginTransaction(out String ErrMessage)
        {
            // Returns 0 on success and 1002 when the connection is not marked open or is null. It
            // returns 1001 with the provider message when starting the transaction throws; the
            // depth then stays unchanged.
            Int32 Rez = 0;
            ErrMessage = null;

            if (!IsOpen || DBConnection == null)
            {
                Rez = 1002;
                ErrMessage = "БД не открыта";
                return Rez;
            }

            try
            {
                // Only the outermost call opens a real transaction. Inner calls only raise the
                // counter, so work done between them joins the outer transaction and cannot be
                // committed on its own.
                if (CurrentTransaction == null)
                {
                    CurrentTransaction = DBConnection.BeginTransaction();
                    TransactionDepth = 1;
                }
                else
                    TransactionDepth++;
            }
            catch (Exception e)
            {
                Rez = 1001;
                ErrMessage = "Ошибка начала транзакции БД: " + e.Message;
            }

            return Rez; // 1-ошибка выполнения, 1002-нет доступа
        }

        // Фиксация транзакции SQL
        public Int32 CommitTransaction(out String ErrMessage)
        {
            Int32 Rez = 0;
            ErrMessage = null;

            // With no transaction active, commit does nothing and reports success. An unmatched
            // Commit, or one made after a Rollback, therefore returns 0.
            if (CurrentTransaction == null) return 0;

            try
            {
                // The counter is lowered first, and the transaction is committed only when it
                // drops to zero. At depth 2, for example, this call only lowers it to 1 and sends
                // nothing to the database.
                TransactionDepth--;
                if (TransactionDepth <= 0)
                {
                    CurrentTransaction.Commit();
                    CurrentTransaction.Dispose();
                    CurrentTransaction = null;
                    TransactionDepth = 0;
                }
            }
            catch (Exception e)
            {
                Rez = 1001;
                ErrMessage = "Ошибка фиксации транзакции БД: " + e.Message;
                // A failed commit still drops the transaction object and resets the depth, so the
                // next BeginTransaction starts a new transaction. Errors from Dispose are
                // swallowed so the commit error stays in ErrMessage with code 1001.
                try
                {
                    if (CurrentTransaction != null) CurrentTransaction.Dispose();
                }
                catch { }
                CurrentTransaction = null;
                TransactionDepth = 0;
            }

            return Rez; // 1-ошибка выполнения, 1002-нет доступа
        }

        // Откат транзакции
        public Int32 RollbackTransaction(out String ErrMessage)
        {
            Int32 Rez = 0;
            ErrMessage = null;

            // Rollback ignores the nesting depth: one call undoes the whole outermost transaction.
            // Commit calls made afterwards by outer levels find no transaction and return 0.
            if (CurrentTransaction == null) return 0;

            try
            {
                CurrentTransaction.Rollback();
            }
            catch (Exception e)
            {
                Rez = 1001;
                ErrMessage = "Ошибка отката транзакции БД: " + e.Message;
            }
            finally
            {
                // The finally block clears the transaction state whether or not Rollback
                // succeeded, so a failed rollback, reported as 1001, still leaves the object ready
                // for a new BeginTransaction.
                try
                {
                    CurrentTransaction.Dispose();
                }
                catch { }
                CurrentTransaction = null;
                TransactionDepth = 0;
            }

            return Rez; // 1-ошибка выполнения, 1002-нет доступа
        }

        /// <summary>
        /// Runs one non-query statement through the provider that TypeDB names, inside the current
        /// transaction if there is one. It returns 0, or 1001 with the provider message when
        /// execution or the DBConnection cast throws, or 1002 when the connection is not open. A
        /// null SQL string, or a TypeDB that matches none of the four names, returns 0 without
        /// running anything. The count of affected rows is discarded.
        /// </summary>
        public Int32 RunSQL(String SQL, out String ErrMessage)
        {
            Int32 Rez = 0;
            ErrMessage = null;

            if (IsOpen && DBConnection != null)
            {
                if (SQL != null)
                {
                    try
                    {
                        switch (TypeDB)
                        {
                            case "MSAccess12.0":
                                {
                                    using (var cmd = ((OleDbConnection)DBConnection).CreateCommand())
                                    {
                                        // The cast assumes CurrentTransaction was begun on this
                                        // connection by the same provider. A mismatch throws and
                                        // is reported as 1001.
                                        if (CurrentTransaction != null) cmd.Transaction = (OleDbTransaction)CurrentTransaction;
                                        cmd.CommandText = SQL;
                                        cmd.ExecuteNonQuery();
                                    }
                                    break;
                                }
                            case "MSSQL":
                                {
                                    using (var cmd = new System.Data.SqlClient.SqlCommand(SQL, (System.Data.SqlClient.SqlConnection)DBConnection))
                                    {
                                        if (CurrentTransaction != null) cmd.Transaction = (System.Data.SqlClient.SqlTransaction)CurrentTransaction;
                                        cmd.ExecuteNonQuery();
                                    }
                                    break;
                                }
                            case "PostgreSQL":
                                {
                                    using (var cmd = new Npgsql.NpgsqlCommand(SQL, (Npgsql.NpgsqlConnection)DBConnection))
                                    {
                                        if (CurrentTransaction != null) cmd.Transaction = (Npgsql.NpgsqlTransaction)CurrentTransaction;
                                        cmd.ExecuteNonQuery();
                                    }
                                    break;
                                }
                            case "SQLite":
                                {
                                    using (var cmd = new SqliteCommand(SQL, (SqliteConnection)DBConnection))
                                    {
                                        if (CurrentTransaction != null) cmd.Transaction = (SqliteTransaction)CurrentTransaction;
                                        cmd.ExecuteNonQuery();
                                    }
                                    break;
                                }
                        }
                    }
                    catch (Exception e)
                    {
                        Rez = 1001;
                        ErrMessage = e.Message;
                    }
                }
            }
            else
            {
                Rez = 1002;
                ErrMessage = "БД не открыта";
            }

            return Rez; // 1-ошибка выполнения, 1002-нет доступа
        }


        // Проверка наличия таблицы в БД
        public Int32 TableExist(String TableName, out Boolean IsExists, out String ErrMessage)
        {
            // Puts the answer in IsExists. Rez is 0 when the check ran and 1001 when a catalogue
            // query threw. There is no IsOpen check, and the Access branch has no try, so its
            // GetSchema errors reach the caller as exceptions. For an unknown TypeDB, IsExists
            // stays false and Rez stays 0.
            Int32 Rez = 0;
            ErrMessage = null;
            IsExists = false;
            switch (TypeDB)
            {
                case "MSAccess12.0":
                    {
                        // The Tables schema restrictions are catalog, schema, table name and table
                        // type. The fourth one keeps only rows whose TABLE_TYPE is TABLE.
                        IsExists = ((OleDbConnection)DBConnection).GetSchema("Tables", new[] { null, null, TableName, "TABLE" }).Rows.Count > 0;
                        break;
                    }
                case "MSSQL":
                    {
                        String TxtSql = "select count(*) from dbo.sysobjects where id = object_id(@TableName)";
                        using (var cmd = new System.Data.SqlClient.SqlCommand(TxtSql, (System.Data.SqlClient.SqlConnection)DBConnection))
                        {
                            if (CurrentTransaction != null) cmd.Transaction = (System.Data.SqlClient.SqlTransaction)CurrentTransaction;
                            // The name is wrapped as [dbo].[Name] before object_id resolves it, so
                            // only the dbo schema is searched. For a name not found, object_id
                            // yields NULL and count(*) gives 0, so IsExists is false.
                            cmd.Parameters.AddWithValue("@TableName", "[dbo].[" + TableName + "]");
                            try
                            {
                                IsExists = Convert.ToInt64(cmd.ExecuteScalar()) > 0;
                            }
                            catch (Exception e)
                            {
                                Rez = 1001;
                                ErrMessage = e.Message;
                            }
                        }
                        break;
                    }
                case "PostgreSQL":
                    {
                        // pg_tables covers every schema, and both sides are lower-cased. 'Sales'
                        // and 'sales' therefore match the same table, and a table of that name in
                        // any schema counts.
                        String TxtSql = "select count(*) from pg_tables where lower(tablename)=lower(@TableName)";
                        using (var cmd = new Npgsql.NpgsqlCommand(TxtSql, (Npgsql.NpgsqlConnection)DBConnection))
                        {
                            if (CurrentTransaction != null) cmd.Transaction = (Npgsql.NpgsqlTransaction)CurrentTransaction;
                            cmd.Parameters.AddWithValue("@TableName", TableName);
                            try
                            {
                                IsExists = Convert.ToInt64(cmd.ExecuteScalar()) > 0;
                            }
                            catch (Exception e)
                            {
                                Rez = 1001;
                                ErrMessage = e.Message;
                            }
                        }
                        break;
                    }
                case "SQLite":
                    {
                        String TxtSql = "select count(*) from sqlite_master where type='table' and lower(name)=lower(@TableName)";
                        using (var cmd = new SqliteCommand(TxtSql, (SqliteConnection)DBConnection))
                        {
                            if (CurrentTransaction != null) cmd.Transaction = (SqliteTransaction)CurrentTransaction;
                            cmd.Parameters.AddWithValue("@TableName", TableName);
                            try
                            {
                                // A null scalar counts as absent, the same as a zero count.
                                Object v = cmd.ExecuteScalar();
                                IsExists = (v != null) && (Convert.ToInt64(v) > 0);
                            }
                            catch (Exception e)
                            {
                                Rez = 1001;
                                ErrMessage = e.Message;
                            }
                        }
                        break;
                    }
            }
            return Rez;  // 1001-ошибка выполнения, 1002-нет доступа
        }

        // Проверка наличия представления в БД
        public Int32 ViewExist(String ViewName, out Boolean IsExists, out String ErrMessage)
        {
            // Same contract as TableExist, but for views: IsExists reports presence, a failed
            // query gives 1001 with its message, and there is no IsOpen check.
            Int32 Rez = 0;
            ErrMessage = null;
            IsExists = false;
            switch (TypeDB)
            {
                case "MSAccess12.0":
                    {
                        try
                        {
                            // Unlike TableExist, the Access branch swallows any GetSchema error
                            // and reports the view as absent with Rez 0.
                            IsExists = ((OleDbConnection)DBConnection).GetSchema("Views", new[] { null, null, ViewName }).Rows.Count > 0;
                        }
                        catch
                        {
                            // Игнорируем ошибки
                            IsExists = false;
                        }
                        break;
                    }
                case "MSSQL":
                    {
                        String TxtSql = "select count(*) from sys.views where object_id = object_id(@ViewName)";
                        using (var cmd = new System.Data.SqlClient.SqlCommand(TxtSql, (System.Data.SqlClient.SqlConnection)DBConnection))
                        {
                            if (CurrentTransaction != null) cmd.Transaction = (System.Data.SqlClient.SqlTransaction)CurrentTransaction;
                            // The name goes to object_id as given, without the [dbo] wrapping that
                            // TableExist adds, so a schema-qualified name can be passed. Matching
                            // sys.views by object id counts only views.
                            cmd.Parameters.AddWithValue("@ViewName", ViewName);
                            try
                            {
                                IsExists = Convert.ToInt64(cmd.ExecuteScalar()) > 0;
                            }
                            catch (Exception e)
                            {
                                Rez = 1001;
                                ErrMessage = e.Message;
                            }
                        }
                        break;
                    }
                case "PostgreSQL":
                    {
                        // information_schema.views is searched across schemas, with view names
                        // compared lower-cased.
                        String TxtSql = "select count(*) from information_schema.views where lower(table_name)=lower(@ViewName)";
                        using (var cmd = new Npgsql.NpgsqlCommand(TxtSql, (Npgsql.NpgsqlConnection)DBConnection))
                        {
                            if (CurrentTransaction != null) cmd.Transaction = (Npgsql.NpgsqlTransaction)CurrentTransaction;
                            cmd.Parameters.AddWithValue("@ViewName", ViewName);
                            try
                            {
                                IsExists = Convert.ToInt64(cmd.ExecuteScalar()) > 0;
                            }
                            catch (Exception e)
                            {
                                Rez = 1001;
                                ErrMessage = e.Message;
                            }
                        }
                        break;
                    }
                case "SQLite":
                    {
                        // The SQLite check mirrors TableExist, with sqlite_master rows of type
                        // 'view' matched case-insensitively.
                        String TxtSql = "select count(*) from sqlite_master where type='view' and lower(name)=lower(@ViewName)";
                        using (var cmd = new SqliteCommand(TxtSql, (SqliteConnection)DBConnection))
                        {
                            if (CurrentTransaction != null) cmd.Transaction = (SqliteTransaction)CurrentTransaction;
                            cmd.Parameters.AddWithValue("@ViewName", ViewName);
                            try
                            {
                                Object v = cmd.ExecuteScalar();
                                IsExists = (v != null) && (Convert.ToInt64(v) > 0);
                            }
                            catch (Exception e)
                            {
                                Rez = 1001;
                                ErrMessage = e.Message;
                            }
                        }
                        break;
                    }
            }
            return Rez;  // 1001-ошибка выполнения, 1002-нет доступа
        }


        // Проверка наличия столбца в наблице в БД
        public Int32 TableColumnExist(String TableName, String TableColumn, out Boolean IsExists, out String ErrMessage)
        {
            // Puts whether TableColumn exists in TableName into IsExists. Rez becomes 1001 only
            // when a catalogue query throws. There is no IsOpen check. CheckTableColumns and
            // CreateTableColumn call this first and stop on a non-zero Rez.
            Int32 Rez = 0;
            ErrMessage = null;
            IsExists = false;

            switch (TypeDB)
            {
                case "MSAccess12.0":
                    {
                        // Access gets no catalogue query. The column is simply selected, and any
                        // error, including a missing table, counts as the column being absent. The
                        // names go inside brackets as given, so ("Sales", "Amount") runs select
                        // top 1 [Amount] from [Sales].
                        String TxtSql = "select top 1 [" + TableColumn + "] from [" + TableName + "]";
                        using (var cmd = new OleDbCommand(TxtSql, (OleDbConnection)DBConnection))
                        {
                            if (CurrentTransaction != null) cmd.Transaction = (OleDbTransaction)CurrentTransaction;
                            try
                            {
                                cmd.ExecuteScalar();
                                IsExists = true;
                            }
                            catch
                            {
                                // Игнорируем ошибки
                                IsExists = false;
                            }
                        }
                        break;
                    }
                case "MSSQL":
                    {
                        String TxtSql = "select count(*) " +
                                        "from sys.columns " +
                                        "where[name] = @ColumnName AND[object_id] = OBJECT_ID(@TableName)";
                        using (var cmd = new System.Data.SqlClient.SqlCommand(TxtSql, (System.Data.SqlClient.SqlConnection)DBConnection))
                        {
                            if (CurrentTransaction != null) cmd.Transaction = (System.Data.SqlClient.SqlTransaction)CurrentTransaction;
                            // Nulls become empty strings because a SqlClient parameter whose value
                            // is null counts as not supplied. An empty name matches nothing, so
                            // the count is 0.
                            cmd.Parameters.AddWithValue("@ColumnName", TableColumn ?? String.Empty);
                            cmd.Parameters.AddWithValue("@TableName", TableName ?? String.Empty);
                            try
                            {
                                // The table name reaches OBJECT_ID without the dbo wrapping, so an
                                // unqualified name resolves against the caller's default schema.
                                IsExists = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                            }
                            catch (Exception e)
                            {
                                Rez = 1001;
                                ErrMessage = e.Message;
                            }
                        }
                        break;
                    }
                case "PostgreSQL":
                    {
                        // information_schema.columns is matched with both names lower-cased and no
                        // schema filter, so a table of the same name in any schema can satisfy the
                        // check.
                        String TxtSql = "select count(*) from information_schema.columns where lower(table_name) = lower(@TableName) and lower(column_name) = lower(@ColumnName)";
                        using (var cmd = new Npgsql.NpgsqlCommand(TxtSql, (Npgsql.NpgsqlConnection)DBConnection))
                        {
                            if (CurrentTransaction != null) cmd.Transaction = (Npgsql.NpgsqlTransaction)CurrentTransaction;
                            cmd.Parameters.AddWithValue("@TableName", TableName);
                            cmd.Parameters.AddWithValue("@ColumnName", TableColumn);
                            try
                            {
                                IsExists = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                            }
                            catch (Exception e)
                            {
                                Rez = 1001;
                                ErrMessage = e.Message;
                            }
                        }
                        break;
                    }
                case "SQLite":
                    {
                        String TxtSql = "select count(*) from pragma_table_info('" + TableName.Replace("'", "''") + "') where lower(name) = lower(@ColumnName)";
                        using (var cmd = new SqliteCommand(TxtSql, (SqliteConnection)DBConnection))
                        {
                            if (CurrentTransaction != null) cmd.Transaction = (SqliteTransaction)CurrentTransaction;
                            cmd.Parameters.AddWithValue("@ColumnName", TableColumn);
                            try
                            {
                                // count(*) always yields one row, so the scalar here is the match
                                // count, 0 or more.
                                IsExists = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                            }
                            catch (Exception e)
                            {
                                Rez = 1001;
                                ErrMessage = e.Message;
                            }
                        }
                        break;
                    }
            }

            return Rez;  // 1001-ошибка выполнения, 1002-нет доступа
        }

        /// <summary>
        /// Translates a generic type name into the DDL type of the current dialect. A name not in
        /// the dialect's list comes back normalised but otherwise unchanged, so 'numeric(10,2)'
        /// gives NUMERIC(10,2) on every dialect. TypeDB must not be null, since each branch calls
        /// Equals on it.
        /// </summary>
        public String MapColumnType(String SourceType)
        {
            // The input is trimmed and upper-cased, a blank name means TEXT, and STRING is treated
            // as TEXT, so ' string ' maps like TEXT.
            String NormalizedType = String.IsNullOrWhiteSpace(SourceType) ? "TEXT" : SourceType.ToUpper().Trim();
            if (NormalizedType.Equals("STRING")) NormalizedType = "TEXT";

            if (TypeDB.Equals("MSSQL"))
            {
                if (NormalizedType.Equals("INTEGER")) return "INT";
                if (NormalizedType.Equals("LONG")) return "BIGINT";
                if (NormalizedType.Equals("DOUBLE")) return "FLOAT";
                // DECIMAL(18,15) keeps 15 of its 18 digits after the decimal point, leaving three
                // before it, so values up to 999.999999999999999 fit. PostgreSQL's NUMERIC(18,15)
                // below has the same range.
                if (NormalizedType.Equals("DECIMAL")) return "DECIMAL(18,15)";
                if (NormalizedType.Equals("RELATION")) return "NVARCHAR(255)";
                if (NormalizedType.Equals("DATE")) return "DATE";
                if (NormalizedType.Equals("BOOL")) return "BIT";
                if (NormalizedType.Equals("TEXT")) return "NVARCHAR(MAX)";
                // SQL Server gets the Unicode forms: VARCHAR(32) becomes NVARCHAR(32) and CHAR(2)
                // becomes NCHAR(2). Plain TEXT becomes NVARCHAR(MAX).
                if (NormalizedType.StartsWith("VARCHAR")) return NormalizedType.Replace("VARCHAR", "NVARCHAR");
                if (NormalizedType.StartsWith("CHAR")) return NormalizedType.Replace("CHAR", "NCHAR");
            }
            else if (TypeDB.Equals("PostgreSQL"))
            {
                // PostgreSQL passes VARCHAR(n) and CHAR(n) through unchanged by way of the final
                // return.
                if (NormalizedType.Equals("INTEGER")) return "INTEGER";
                if (NormalizedType.Equals("LONG")) return "BIGINT";
                if (NormalizedType.Equals("DOUBLE")) return "DOUBLE PRECISION";
                if (NormalizedType.Equals("DECIMAL")) return "NUMERIC(18,15)";
                if (NormalizedType.Equals("RELATION")) return "VARCHAR(255)";
                if (NormalizedType.Equals("DATE")) return "DATE";
                if (NormalizedType.Equals("BOOL")) return "BOOLEAN";
                if (NormalizedType.Equals("TEXT")) return "TEXT";
            }
            else if (TypeDB.Equals("SQLite"))
            {
                // SQLite declares LONG and BOOL as INTEGER and DATE as DATETIME.
                // IsColumnTypeCompatible later accepts TEXT or INTEGER columns where a DATE is
                // expected.
                if (NormalizedType.Equals("INTEGER")) return "INTEGER";
                if (NormalizedType.Equals("LONG")) return "INTEGER";
                if (NormalizedType.Equals("DOUBLE")) return "REAL";
                if (NormalizedType.Equals("DECIMAL")) return "NUMERIC";
                if (NormalizedType.Equals("RELATION")) return "VARCHAR(255)";
                if (NormalizedType.Equals("DATE")) return "DATETIME";
                if (NormalizedType.Equals("BOOL")) return "INTEGER";
                if (NormalizedType.Equals("TEXT")) return "TEXT";
            }
            else
            {
                // This last branch serves MSAccess12.0 and any other TypeDB value. Here DECIMAL
                // maps to DOUBLE and TEXT to LONGTEXT.
                if (NormalizedType.Equals("INTEGER")) return "INTEGER";
                if (NormalizedType.Equals("LONG")) return "BIGINT";
                if (NormalizedType.Equals("DOUBLE")) return "DOUBLE";
                if (NormalizedType.Equals("DECIMAL")) return "DOUBLE";
                if (NormalizedType.Equals("RELATION")) return "VARCHAR(255)";
                if (NormalizedType.Equals("DATE")) return "DATETIME";
                if (NormalizedType.Equals("BOOL")) return "BIT";
                if (NormalizedType.Equals("TEXT")) return "LONGTEXT";
            }

            // Anything unmatched is returned in its trimmed upper-case form, so callers may pass a
            // dialect type directly.
            return NormalizedType;
        }

        /// <summary>
        /// Leaves a plain identifier unchanged: a letter or underscore followed by letters, digits
        /// or underscores, where Char.IsLetter also accepts non-Latin letters. Any other name is
        /// quoted for the dialect. 'VrCode' stays VrCode, 'Sales Q1' becomes [Sales Q1] on Access
        /// and SQL Server and "Sales Q1" elsewhere, and 'a]b' becomes [a]]b]. Null or blank input
        /// is returned as is.
        /// </summary>
        private String QuoteIdentifier(String Identifier)
        {
            if (String.IsNullOrWhiteSpace(Identifier)) return Identifier;

            Boolean IsSafeIdentifier = Char.IsLetter(Identifier[0]) || Identifier[0] == '_';
            for (Int32 i = 1; IsSafeIdentifier && i < Identifier.Length; i++)
                IsSafeIdentifier = Char.IsLetterOrDigit(Identifier[i]) || Identifier[i] == '_';

            // Plain names stay unquoted, so PostgreSQL folds them to lower case. The lower()
            // comparisons in the catalogue queries find such objects whatever case the caller
            // uses.
            if (IsSafeIdentifier) return Identifier;
            // Inside the quotes, the closing quote character is doubled so it is read as part of
            // the name.
            if (TypeDB.Equals("MSAccess12.0") || TypeDB.Equals("MSSQL")) return "[" + Identifier.Replace("]", "]]") + "]";
            return "\"" + Identifier.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// On SQL Server the name gets the dbo schema: 'Sales' becomes dbo.Sales and 'Sales Q1'
        /// becomes dbo.[Sales Q1]. The other dialects get the bare quoted name.
        /// </summary>
        private String QuoteTableName(String TableName)
        {
            if (TypeDB.Equals("MSSQL")) return QuoteIdentifier("dbo") + "." + QuoteIdentifier(TableName);
            return QuoteIdentifier(TableName);
        }

        /// <summary>
        /// Rewrites a 'name type rest' column definition. The split on spaces into at most three
        /// parts keeps constraints such as 'NOT NULL DEFAULT 0' together as the third part. On SQL
        /// Server, 'Amount double not null' becomes Amount FLOAT not null. A blank definition, or
        /// one with fewer than two words, is returned untouched.
        /// </summary>
        private String MapColumnDefinition(String ColumnDefinition)
        {
            if (String.IsNullOrWhiteSpace(ColumnDefinition)) return ColumnDefinition;

            String[] DefinitionParts = ColumnDefinition.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (DefinitionParts.Length < 2) return ColumnDefinition;

            return QuoteIdentifier(DefinitionParts[0]) + " " + MapColumnType(DefinitionParts[1]) + (DefinitionParts.Length > 2 ? " " + DefinitionParts[2] : String.Empty);
        }

        /// <summary>
        /// Reduces a type name reported by the database to one of TEXT, LONG, INTEGER, DOUBLE,
        /// DECIMAL, DATE or BOOL by substring tests, or returns the upper-cased input when none
        /// applies. Order matters: the character test comes first so NVARCHAR is TEXT, and BIGINT
        /// and INT8 come before the general INT test so 'bigint' gives LONG. 'character varying'
        /// gives TEXT, 'double precision' DOUBLE, 'timestamp without time zone' DATE and 'bit'
        /// BOOL. Null becomes an empty string.
        /// </summary>
        private String NormalizeColumnType(String ColumnType)
        {
            String NormalizedType = String.IsNullOrWhiteSpace(ColumnType) ? String.Empty : ColumnType.ToUpper().Trim();

            if (NormalizedType.Contains("CHAR") || NormalizedType.Contains("TEXT") || NormalizedType.Contains("CLOB")) return "TEXT";
            if (NormalizedType.Contains("BIGINT") || NormalizedType.Contains("INT8")) return "LONG";
            if (NormalizedType.Contains("INT") || NormalizedType.Equals("COUNTER") || NormalizedType.Equals("SERIAL")) return "INTEGER";
            if (NormalizedType.Contains("DOUBLE") || NormalizedType.Contains("FLOAT") || NormalizedType.Contains("REAL")) return "DOUBLE";
            if (NormalizedType.Contains("DECIMAL") || NormalizedType.Contains("NUMERIC") || NormalizedType.Contains("NUMBER") || NormalizedType.Contains("MONEY")) return "DECIMAL";
            if (NormalizedType.Contains("DATE") || NormalizedType.Contains("TIME")) return "DATE";
            if (NormalizedType.Contains("BOOL") || NormalizedType.Equals("BIT")) return "BOOL";

            return NormalizedType;
        }

        /// <summary>
        /// Compares families rather than spellings. The expected generic type is first mapped to
        /// this dialect's DDL type and then normalised, while the actual type is only normalised.
        /// On SQL Server, DECIMAL maps to DECIMAL(18,15), family DECIMAL, and an actual 'float'
        /// (family DOUBLE) still passes because DECIMAL and DOUBLE are accepted for each other. A
        /// null actual type normalises to an empty family and never matches.
        /// </summary>
        private Boolean IsColumnTypeCompatible(String ExpectedType, String ActualType)
        {
            String ExpectedFamily = NormalizeColumnType(MapColumnType(ExpectedType));
            String ActualFamily = NormalizeColumnType(ActualType);

            if (ExpectedFamily.Equals(ActualFamily)) return true;
            if ((ExpectedFamily.Equals("DECIMAL") || ExpectedFamily.Equals("DOUBLE")) && (ActualFamily.Equals("DECIMAL") || ActualFamily.Equals("DOUBLE"))) return true;
            // On SQLite only, a DATE-family expectation also accepts columns of family TEXT or
            // INTEGER, and a BOOL-family expectation accepts INTEGER or TEXT.
            if (TypeDB.Equals("SQLite") && ExpectedFamily.Equals("DATE") && (ActualFamily.Equals("TEXT") || ActualFamily.Equals("INTEGER"))) return true;
            if (TypeDB.Equals("SQLite") && ExpectedFamily.Equals("BOOL") && (ActualFamily.Equals("INTEGER") || ActualFamily.Equals("TEXT"))) return true;

            return false;
        }

        /// <summary>
        /// Puts the database's own name for a column's type in ColumnType, or null when the column
        /// is not found; IsColumnTypeCompatible normalises that name later. Every failure,
        /// including a wrong DBConnection class, becomes 1001 with the exception message. There is
        /// no IsOpen check, and an unknown TypeDB leaves ColumnType null with Rez 0.
        /// </summary>
        public Int32 GetTableColumnType(String TableName, String TableColumn, out String ColumnType, out String ErrMessage)
        {
            Int32 Rez = 0;
            ErrMessage = null;
            ColumnType = null;
            try
            {
                String TxtSql;
                switch (TypeDB)
                {
                    case "MSAccess12.0":
                        {
                            // The Columns schema restrictions are catalog, schema, table and
                            // column, so at most the one named column is returned.
                            DataTable TblScheme = ((OleDbConnection)DBConnection).GetSchema("Columns", new[] { null, null, TableName, TableColumn });

                            if (TblScheme.Rows.Count > 0)
                            {
                                Object FldType = TblScheme.Rows[0]["DATA_TYPE"];
                                // DATA_TYPE holds an OLE DB type number, stored as the OleDbType
                                // enum name, such as Integer, Double or WChar. NormalizeColumnType
                                // reads WChar as TEXT through its CHAR substring.
                                OleDbType FldOleDbType = (OleDbType)Convert.ToInt32(FldType);
                                ColumnType = FldOleDbType.ToString();
                            }
                            break;
                        }
                    case "MSSQL":
                        {
                            // data_type holds the bare type name, such as nvarchar or int, without
                            // length. Table and column are compared with = and there is no schema
                            // filter.
                            TxtSql = "select data_type from information_schema.columns where table_name = @TableName and column_name = @ColumnName";
                            using (var cmd = new System.Data.SqlClient.SqlCommand(TxtSql, (System.Data.SqlClient.SqlConnection)DBConnection))
                            {
                                if (CurrentTransaction != null) cmd.Transaction = (System.Data.SqlClient.SqlTransaction)CurrentTransaction;
                                cmd.Parameters.AddWithValue("@TableName", TableName);
                                cmd.Parameters.AddWithValue("@ColumnName", TableColumn);
                                Object Resv = cmd.ExecuteScalar();
                                if (Resv == null || Resv == DBNull.Value) ColumnType = null;
                                else ColumnType = Convert.ToString(Resv);
                            }
                            break;
                        }
                    case "PostgreSQL":
                        {
                            // PostgreSQL reports long forms such as 'character varying' or 'double
                            // precision'. Names are compared lower-cased, as in TableColumnExist.
                            TxtSql = "select data_type from information_schema.columns where lower(table_name) = lower(@TableName) and lower(column_name) = lower(@ColumnName)";
                            using (var cmd = new Npgsql.NpgsqlCommand(TxtSql, (Npgsql.NpgsqlConnection)DBConnection))
                            {
                                if (CurrentTransaction != null) cmd.Transaction = (Npgsql.NpgsqlTransaction)CurrentTransaction;
                                cmd.Parameters.AddWithValue("@TableName", TableName);
                                cmd.Parameters.AddWithValue("@ColumnName", TableColumn);
                                Object Resv = cmd.ExecuteScalar();
                                if (Resv == null || Resv == DBNull.Value) ColumnType = null;
                                else ColumnType = Convert.ToString(Resv);
                            }
                            break;
                        }
                    case "SQLite":
                        {
                            TxtSql = "PRAGMA table_info('" + TableName.Replace("'", "''") + "')";
                            using (var cmd = new SqliteCommand(TxtSql, (SqliteConnection)DBConnection))
                            {
                                if (CurrentTransaction != null) cmd.Transaction = (SqliteTransaction)CurrentTransaction;
                                using (var reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        if (Convert.ToString(reader["name"]).Equals(TableColumn, StringComparison.OrdinalIgnoreCase))
                                        {
                                            ColumnType = Convert.ToString(reader["type"]);
                                            break;
                                        }
                                    }
                                }
                            }
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                Rez = 1001;
                ErrMessage = e.Message;
            }

            return Rez;  // 1001-ошибка выполнения, 1002-нет доступа
        }

        // Проверка структуры таблицы
        public Int32 CheckTableColumns(String TableName,
                                       List<(String TableColumn,    // Имя столбца
                                             String Type,           // Тип  INTEGER|STRING|DOUBLE|DATE|RELATION
                                             Boolean IsRequired)>   // Признак обязательности
                                             Columns,
                                       out List<String> CheckMessages,
                                       out String ErrMessage)
        {
            // Checks that each listed column exists with a compatible type and adds a readable
            // message per problem to CheckMessages. Problems alone leave the result 0. Only a
            // failing catalogue call stops the loop, returning its code and message together with
            // the messages gathered so far.
            Int32 Rez = 0;
            ErrMessage = null;
            CheckMessages = new List<String>();

            foreach (var Column in Columns)
            {
                // Entries with a blank column name are skipped without a message.
                if (String.IsNullOrWhiteSpace(Column.TableColumn)) continue;

                Boolean IsExists;
                // The code is assigned inside the condition, so break leaves the failing call's
                // code in Rez and its text in ErrMessage.
                if ((Rez = TableColumnExist(TableName, Column.TableColumn, out IsExists, out ErrMessage)) != 0) break;

                if (!IsExists)
                {
                    // A missing column gets a message such as 'Отсутствует столбец Amount
                    // (DOUBLE)', and its type is not checked.
                    CheckMessages.Add("Отсутствует столбец " + Column.TableColumn + " (" + Column.Type + ")");
                    continue;
                }

                String ActualType;
                if ((Rez = GetTableColumnType(TableName, Column.TableColumn, out ActualType, out ErrMessage)) != 0) break;
                // The message gives the expected type in this dialect's spelling, so DOUBLE on SQL
                // Server is reported as FLOAT, next to the actual name the catalogue returned.
                if (!IsColumnTypeCompatible(Column.Type, ActualType))
                    CheckMessages.Add("Тип столбца " + Column.TableColumn + " не соответствует ожидаемому: ожидается " + MapColumnType(Column.Type) + ", фактически " + ActualType);
            }

            return Rez;
        }

        // Создание таблицы для показателя (региона)
        public Int32 CreateDtTableBase(String TableName,
                                        out String ErrMessage)
        {
            return CreateDtTableBase(TableName, "VrCode", "ScenCode", "AreaCode", "TaskActionCode", out ErrMessage);
        }

        // Создание таблицы для показателя (региона)
        public Int32 CreateDtTableBase(String TableName,
                                        String VersionFieldName,
                                        String ScenarioFieldName,
                                        String AreaFieldName,
                                        String TaskActionFieldName,
                                        out String ErrMessage)
        {
            // Creates a data table with four key columns, each type passed through MapColumnType:
            // version INTEGER NOT NULL, scenario INTEGER NULL, area VARCHAR(32) NOT NULL and task
            // action VARCHAR(32) NULL. On SQL Server, table Sales gives CREATE TABLE
            // dbo.Sales(VrCode INT NOT NULL, ScenCode INT NULL, AreaCode NVARCHAR(32) NOT NULL,
            // TaskActionCode NVARCHAR(32) NULL). Value columns can then be added with
            // CreateTableColumn.
            Int32 Rez = 0;
            ErrMessage = null;

            String QuotedTableName = QuoteTableName(TableName);
            String TextSql = "CREATE TABLE " + QuotedTableName +
                                    "(" + QuoteIdentifier(VersionFieldName) + " " + MapColumnType("INTEGER") + " NOT NULL, " + // Версия NNull
                                    QuoteIdentifier(ScenarioFieldName) + " " + MapColumnType("INTEGER") + " NULL, " +
                                    QuoteIdentifier(AreaFieldName) + " " + MapColumnType("VARCHAR(32)") + " NOT NULL, " +  // Обязательно не пустое значение
                                    QuoteIdentifier(TaskActionFieldName) + " " + MapColumnType("VARCHAR(32)") + " NULL";
            // The index, named TableName_VersInd, on the version column is attempted only when the
            // table was created; otherwise the CREATE TABLE code and message are returned. These
            // are two statements, so outside a transaction a failed index leaves the new table in
            // place.
            if ((Rez = RunSQL(TextSql + ")", out ErrMessage)) == 0)
                Rez = RunSQL("CREATE INDEX " + QuoteIdentifier(TableName + "_VersInd") + " ON " + QuotedTableName + "(" + QuoteIdentifier(VersionFieldName) + ")", out ErrMessage);

            return Rez;  // 1-ошибка выполнения, 1002-нет доступа
        }

        // Создание таблицы для показателя
        public Int32 CreateTable(String TableName, String[] ColumnDefinitions, String[] SQL_cmds, out String ErrMessage)
        {
            // Builds CREATE TABLE from definitions rewritten by MapColumnDefinition, so callers
            // can write generic types such as 'Amount DOUBLE NULL'. A null ColumnDefinitions gives
            // an empty column list.
            Int32 Rez;
            String[] MappedColumnDefinitions = ColumnDefinitions == null ? new String[0] : ColumnDefinitions.Select(cd => MapColumnDefinition(cd)).ToArray();
            String TextSql = "CREATE TABLE " + QuoteTableName(TableName) + " (" + String.Join(", ", MappedColumnDefinitions) + ");";

            // SQL_cmds run in order after the table is created, with null entries skipped. Once
            // one fails, the rest are skipped, and the failing code and message are returned.
            if ((Rez = RunSQL(TextSql, out ErrMessage)) == 0 && SQL_cmds != null)
            {
                foreach (String SQL in SQL_cmds)
                    if (Rez == 0 && SQL != null)
                        Rez = RunSQL(SQL, out ErrMessage);
            }

            return Rez;  // 1-ошибка выполнения, 1002-нет доступа
        }

        // Создание столбца
        public Int32 CreateTableColumn(String TableName,
                                        (String TableColumn,    // Имя столбца
                                              String Type,           // Тип  INTEGER|STRING|DOUBLE|DATE|RELATION
                                              Boolean IsRequired)
                                              TableColumn,
                                        out String ErrMessage,
                                        Boolean IsIndex = false)
        {
            // Makes sure a column exists with a compatible type. A missing column is added with
            // ALTER TABLE, as NOT NULL when IsRequired. An existing column is never altered, only
            // checked, and a type mismatch returns 1020 with a message naming both types. On
            // PostgreSQL, ('Amount', 'DOUBLE', false) on table Sales runs ALTER TABLE Sales ADD
            // Amount DOUBLE PRECISION NULL.
            Int32 Rez;

            if ((Rez = TableColumnExist(TableName, TableColumn.TableColumn, out Boolean IsExists, out ErrMessage)) == 0)
            {
                String Type = MapColumnType(TableColumn.Type);
                String QuotedTableName = QuoteTableName(TableName);
                // IsIndex takes effect only when the column is added here, creating an index named
                // Table_Column_Ind. An existing column gets no index, and a failure of the ALTER
                // skips the index.
                String QuotedColumnName = QuoteIdentifier(TableColumn.TableColumn);

                //Если не существует - создаем
                if (!IsExists)
                {
                    //Создание
                    if ((Rez = RunSQL("ALTER TABLE " + QuotedTableName + " ADD " + QuotedColumnName + " " + Type + " " + (TableColumn.IsRequired ? "NOT NULL" : "NULL"), out ErrMessage)) == 0)
                        if (IsIndex)
                            Rez = RunSQL("CREATE INDEX " + QuoteIdentifier(TableName + "_" + TableColumn.TableColumn + "_Ind") + " ON " + QuotedTableName + "(" + QuotedColumnName + ");", out ErrMessage);
                }
                else
                {
                    //Проверка соответствия типу таблицы
                    if (((Rez = GetTableColumnType(TableName, TableColumn.TableColumn, out String TableType, out ErrMessage)) == 0) && !IsColumnTypeCompatible(TableColumn.Type, TableType))
                    {
                        Rez = 1020;
                        ErrMessage = "Столбец '" + TableColumn.TableColumn + "' таблицы '" + TableName + "' имеет тип '" + TableType + "', ожидается '" + Type + "'";
                    }
                }
            }
            return Rez;  // 1-ошибка выполнения, 1002-нет доступа
        }

        // Удаление записей/областей из таблицы 
        public Int32 DeleteRecordsDtTable(ZenviVoFullModel FModel, String ScenCode, ZenvivoTaskAction TskActn, (String AreaCode, String AreaAttr1, String AreaAttr2) AreaSet, out String ErrMessage)
        {
            // Deletes the rows of one area for the current version, scenario and task action,
            // narrowed by the parent-level attributes when they map to fields. It returns 0
            // without deleting when the connection is not open, AreaCode is null, or the model
            // gives a negative id for the area code. A blank AreaFieldName gives 1017; otherwise
            // the result is RunSQL's code. Exceptions from the model lookups are not caught here.
            Int32 Rez = 0;
            ErrMessage = null;

            if (IsOpen && AreaSet.AreaCode != null)
            {
                Int32 GnsId = FModel.Model.GetGnIdByCode(AreaSet.AreaCode);
                if (GnsId >= 0)
                {
                    // Определение родительских секций
                    Int32 ParId = FModel.Model.GetParentGnId(GnsId);
                    // The parent and grandparent ids of the area are taken from the model. Slot 4
                    // of each one's attribute values serves as the DimsMapping key for the
                    // AreaAttr1 and AreaAttr2 filters respectively.
                    Int32 Par1Id = FModel.Model.GetParentGnId(ParId);
                    // Имена атрибутов, привязанных к секциям
                    string par1AtName = (FModel.Model.General.Values[ParId].AttrVals[4] != null && Convert.ToInt32(FModel.Model.General.Values[ParId].AttrVals[4]) >= 0) ? Convert.ToString(FModel.Model.General.Values[ParId].AttrVals[4]) : null;
                    // A slot value is used as a key only when it is present and converts to a
                    // non-negative integer. Its string form, such as '12', is then looked up in
                    // DimsMapping; otherwise that filter is left out. A non-numeric slot value
                    // makes Convert.ToInt32 throw.
                    string par2AtName = (FModel.Model.General.Values[Par1Id].AttrVals[4] != null && Convert.ToInt32(FModel.Model.General.Values[Par1Id].AttrVals[4]) >= 0) ? Convert.ToString(FModel.Model.General.Values[Par1Id].AttrVals[4]) : null;

                    // Each filter after the area is optional and is appended as ' and field =
                    // value'. Text values are quoted with single quotes doubled, while the version
                    // code and ScenCode go in unquoted and must be numeric text.
                    if (TskActn.AreaFieldName != null && (TskActn.AreaFieldName.Trim()).Count() > 0)
                    {
                        String FldsFilt = "";
                        // Версия
                        if (TskActn.VersionFieldName != null && (TskActn.VersionFieldName.Trim()).Count() > 0)
                            FldsFilt = FldsFilt + " and " + QuoteIdentifier(TskActn.VersionFieldName) + " = " + FModel.Model.Vers.ValCode;
                        // Задача
                        if (TskActn.TskActnFieldName != null && (TskActn.TskActnFieldName.Trim()).Count() > 0)
                            FldsFilt = FldsFilt + " and " + QuoteIdentifier(TskActn.TskActnFieldName) + " = '" + TskActn.ObjCode?.Replace("'", "''") + "'";
                        // Сценарий
                        if (TskActn.TskActnFieldScenId != null && (TskActn.TskActnFieldScenId.Trim()).Count() > 0)
                            FldsFilt = FldsFilt + " and " + QuoteIdentifier(TskActn.TskActnFieldScenId) + " = " + ScenCode;
                        // Код области в части
                        if (par1AtName != null && AreaSet.AreaAttr1 != null && TskActn.DimsMapping.TryGetValue(par1AtName, out var mInf) && mInf.FieldName != null)
                            FldsFilt = FldsFilt + " and " + QuoteIdentifier(mInf.FieldName) + " = '" + AreaSet.AreaAttr1.Replace("'", "''") + "'";
                        // Код области в секции
                        if (par2AtName != null && AreaSet.AreaAttr2 != null && TskActn.DimsMapping.TryGetValue(par2AtName, out mInf) && mInf.FieldName != null)
                            FldsFilt = FldsFilt + " and " + QuoteIdentifier(mInf.FieldName) + " = '" + AreaSet.AreaAttr2.Replace("'", "''") + "'";

                        // With AreaFieldName AreaCode, VersionFieldName VrCode, version code 3,
                        // scenario field ScenCode, ScenCode '2' and area R01, SQL Server runs
                        // DELETE FROM dbo.T WHERE AreaCode = 'R01' and VrCode = 3 and ScenCode =
                        // 2.
                        Rez = RunSQL("DELETE FROM " + QuoteTableName(TskActn.TableName) + " WHERE " + QuoteIdentifier(TskActn.AreaFieldName) + " = '" + AreaSet.AreaCode.Replace("'", "''") + "'" + FldsFilt, out ErrMessage);
                    }
                    else
                    {
                        Rez = 1017;
                        ErrMessage = "Не заданы поля таблиц для кода операции и кода области";
                    }
                }
            }
            return Rez;
        }

        /// <summary>
        /// Turns a source cell into a value for a destination column of destinationType. Null and
        /// DBNull give DBNull. For integral destinations, a Boolean, or a string that parses as
        /// one, becomes 1 or 0 first, so true or ' False ' saved into an Int32 column gives 1 or 0.
        /// Otherwise the value passes through when there is no converter. With a converter, it is
        /// written as text and parsed back, so Int32 5 into a Double column becomes 5.0, and text
        /// the converter cannot parse throws.
        /// </summary>
        private static Object ConvertSaveValue(Object value, Type destinationType, TypeConverter converter)
        {
            if (value == null || value == DBNull.Value) return DBNull.Value;

            if (destinationType != null && IsIntegerColumnType(destinationType))
            {
                if (value is Boolean) return Convert.ChangeType(((Boolean)value) ? 1 : 0, destinationType);
                if (value is String && Boolean.TryParse(((String)value).Trim(), out Boolean boolValue))
                    return Convert.ChangeType(boolValue ? 1 : 0, destinationType);
            }

            return converter == null ? value : converter.ConvertFromString(Convert.ToString(value));
        }

        /// <summary>
        /// True for the eight integral type codes, signed and unsigned, from 8 to 64 bits. Decimal,
        /// Boolean and all other types give false, so ConvertSaveValue skips its Boolean-to-number
        /// step for them.
        /// </summary>
        private static Boolean IsIntegerColumnType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return true;
                default:
                    return false;
            }
        }

        public Int32 DtSaveDB(String TableName, // Имя таблицы
                                String SQL_Select, DataTable DtTable,
                                out String ErrMessage)
        {
            // Appends every row of DtTable to TableName. Each branch first reads an empty result
            // to learn the target column types, converts values column by column with
            // ConvertSaveValue, and then inserts. It returns 0, 1002 when the connection is not
            // open, or 9999 with the message for any failure. An unknown TypeDB saves nothing and
            // returns 0.
            Int32 Rez = 0;
            ErrMessage = null;

            if (IsOpen)
            {
                // Without SQL_Select, the select list is DtTable's own column names, quoted, such
                // as 'select Region,Amount'. The SQL Server branch does not use it.
                if (String.IsNullOrEmpty(SQL_Select)) SQL_Select = "select " + string.Join(",", DtTable.Columns.Cast<DataColumn>().Select(column => QuoteIdentifier(column.ColumnName)));

                try
                {
                    switch (TypeDB)
                    {
                        case "MSAccess12.0":
                            {
                                // The 'where 0 = 1' filter returns no rows, only the target's
                                // column schema, which Fill turns into an empty table to receive
                                // the new rows.
                                using (OleDbDataAdapter Adapter = new OleDbDataAdapter(SQL_Select + " from " + QuoteTableName(TableName) + " where 0 = 1", (OleDbConnection)DBConnection))
                                {
                                    using (DataSet DtSet = new DataSet("ExpDataSet"))
                                    {
                                        if (CurrentTransaction != null && Adapter.SelectCommand != null) Adapter.SelectCommand.Transaction = (OleDbTransaction)CurrentTransaction;
                                        Adapter.Fill(DtSet, TableName);

                                        Int32 ExpCols = DtSet.Tables[TableName].Columns.Count;
                                        DataRow ExpRow;
                                        DataTable ExpTable = DtSet.Tables[TableName];
                                        TypeConverter[] Converters = new TypeConverter[ExpCols];
                                        // Access, PostgreSQL and SQLite pair columns by position:
                                        // source column j feeds target column j. DtTable must
                                        // therefore list its columns in the order of the select
                                        // list and have at least as many. A converter is created
                                        // only where the two DataTypes differ.
                                        for (Int32 j = 0; j < ExpCols; j++)
                                            Converters[j] = ExpTable.Columns[j].DataType.Equals(DtTable.Columns[j].DataType) ? null : TypeDescriptor.GetConverter(ExpTable.Columns[j].DataType);

                                        foreach (DataRow SrcRow in DtTable.Rows)
                                        {
                                            ExpRow = ExpTable.NewRow();
                                            for (Int32 j = 0; j < ExpCols; j++)
                                                ExpRow[j] = ConvertSaveValue(SrcRow[j], ExpTable.Columns[j].DataType, Converters[j]);
                                            ExpTable.Rows.Add(ExpRow);
                                        }
                                        // With no source rows there is nothing to insert, and no
                                        // command builder is created.
                                        if (DtSet.Tables[TableName].Rows.Count > 0)
                                        {
                                            // The command builder derives the INSERT from the
                                            // select, and Update sends one INSERT per added row.
                                            // When a transaction is active, the insert command is
                                            // fetched and given that transaction explicitly so the
                                            // inserts run inside it.
                                            OleDbCommandBuilder Tcmb = new OleDbCommandBuilder(Adapter);
                                            if (CurrentTransaction != null)
                                            {
                                                Adapter.InsertCommand = Tcmb.GetInsertCommand();
                                                Adapter.InsertCommand.Transaction = (OleDbTransaction)CurrentTransaction;
                                            }
                                            Adapter.Update(DtSet, TableName);
                                        }
                                    }
                                }
                                break;
                            }
                        case "MSSQL":
                            {
                                // SQL Server ignores SQL_Select and reads every target column with
                                // select *. The staged table therefore has the target's exact
                                // column order, which SqlBulkCopy's default ordinal mapping relies
                                // on.
                                using (System.Data.SqlClient.SqlDataAdapter Adapter = new System.Data.SqlClient.SqlDataAdapter("select * from " + QuoteTableName(TableName) + " where 0 = 1", (System.Data.SqlClient.SqlConnection)DBConnection))
                                {
                                    using (DataSet DtSet = new DataSet("ExpDataSet"))
                                    {
                                        if (CurrentTransaction != null && Adapter.SelectCommand != null) Adapter.SelectCommand.Transaction = (System.Data.SqlClient.SqlTransaction)CurrentTransaction;
                                        Int32 SrcCols = DtTable.Columns.Count;
                                        Adapter.Fill(DtSet, TableName);

                                        Int32 ExpCols = DtSet.Tables[TableName].Columns.Count;
                                        DataRow ExpRow;
                                        DataTable ExpTable = DtSet.Tables[TableName];
                                        TypeConverter[] Converters = new TypeConverter[ExpCols];
                                        Int32[] SrcExpConvs = new Int32[ExpCols];
                                        // Target columns are matched to source columns by exact,
                                        // case-sensitive name, and SrcExpConvs[j] holds the source
                                        // index or -1. For target (Id, Region, Amount) and source
                                        // (Amount, Region) it becomes [-1, 1, 0], and Id is left
                                        // unset in every row.
                                        for (Int32 j = 0; j < ExpCols; j++)
                                        {
                                            SrcExpConvs[j] = -1;
                                            for (Int32 i = 0; i < SrcCols; i++)
                                            {
                                                if (DtTable.Columns[i].ColumnName.Equals(ExpTable.Columns[j].ColumnName))
                                                {
                                                    SrcExpConvs[j] = i;
                                                    break;
                                                }
                                            }
                                            Converters[j] = SrcExpConvs[j] < 0 || ExpTable.Columns[j].DataType.Equals(DtTable.Columns[SrcExpConvs[j]].DataType) ? null : TypeDescriptor.GetConverter(ExpTable.Columns[j].DataType);
                                        }
                                        foreach (DataRow SrcRow in DtTable.Rows)
                                        {
                                            ExpRow = ExpTable.NewRow();
                                            for (Int32 j = 0; j < ExpCols; j++)
                                            {
                                                if (SrcExpConvs[j] < 0) continue;
                                                try
                                                {
                                                    // Empty strings are saved as NULL, and a value that
                                                    // fails conversion becomes NULL instead of stopping
                                                    // the save.
                                                    ExpRow[j] = SrcRow[SrcExpConvs[j]] == DBNull.Value || "".Equals(SrcRow[SrcExpConvs[j]]) ? DBNull.Value : ConvertSaveValue(SrcRow[SrcExpConvs[j]], ExpTable.Columns[j].DataType, Converters[j]);
                                                }
                                                catch
                                                {
                                                    ExpRow[j] = DBNull.Value;
                                                }
                                            }
                                            ExpTable.Rows.Add(ExpRow);
                                        }

                                        // When a transaction is active it is passed to the
                                        // SqlBulkCopy constructor so the copy joins it. In both
                                        // paths DestinationTableName is the raw TableName, not the
                                        // dbo-qualified form used in the select.
                                        if (CurrentTransaction != null)
                                        {
                                            using (var cmd = new System.Data.SqlClient.SqlBulkCopy((System.Data.SqlClient.SqlConnection)DBConnection,
                                                        System.Data.SqlClient.SqlBulkCopyOptions.Default,
                                                        (System.Data.SqlClient.SqlTransaction)CurrentTransaction))
                                            {
                                                cmd.DestinationTableName = TableName;
                                                try
                                                {
                                                    cmd.WriteToServer(ExpTable);
                                                }
                                                catch (Exception e)
                                                {
                                                    // A failed bulk copy gives 9999 with the provider
                                                    // message and leaves any active transaction for the
                                                    // caller to resolve.
                                                    Rez = 9999;
                                                    ErrMessage = e.Message;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            using (var cmd = new System.Data.SqlClient.SqlBulkCopy((System.Data.SqlClient.SqlConnection)DBConnection))
                                            {
                                                cmd.DestinationTableName = TableName;
                                                try
                                                {
                                                    cmd.WriteToServer(ExpTable);
                                                }
                                                catch (Exception e)
                                                {
                                                    Rez = 9999;
                                                    ErrMessage = e.Message;
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                        case "PostgreSQL":
                            {
                                using (Npgsql.NpgsqlDataAdapter Adapter = new Npgsql.NpgsqlDataAdapter(SQL_Select + " from " + QuoteTableName(TableName) + " where 0 = 1", (Npgsql.NpgsqlConnection)DBConnection))
                                {
                                    using (DataSet DtSet = new DataSet("ExpDataSet"))
                                    {
                                        if (CurrentTransaction != null && Adapter.SelectCommand != null) Adapter.SelectCommand.Transaction = (Npgsql.NpgsqlTransaction)CurrentTransaction;
                                        Adapter.Fill(DtSet, TableName);
                                        Int32 ExpCols = DtSet.Tables[TableName].Columns.Count;
                                        DataRow ExpRow;
                                        DataTable ExpTable = DtSet.Tables[TableName];
                                        TypeConverter[] Converters = new TypeConverter[ExpCols];
                                        for (Int32 j = 0; j < ExpCols; j++)
                                            Converters[j] = ExpTable.Columns[j].DataType.Equals(DtTable.Columns[j].DataType) ? null : TypeDescriptor.GetConverter(ExpTable.Columns[j].DataType);

                                        foreach (DataRow SrcRow in DtTable.Rows)
                                        {
                                            ExpRow = ExpTable.NewRow();
                                            for (Int32 j = 0; j < ExpCols; j++)
                                                ExpRow[j] = ConvertSaveValue(SrcRow[j], ExpTable.Columns[j].DataType, Converters[j]);
                                            ExpTable.Rows.Add(ExpRow);
                                        }
                                        if (DtSet.Tables[TableName].Rows.Count > 0)
                                        {
                                            Npgsql.NpgsqlCommandBuilder Tcmb = new Npgsql.NpgsqlCommandBuilder(Adapter);
                                            if (CurrentTransaction != null)
                                            {
                                                Adapter.InsertCommand = Tcmb.GetInsertCommand();
                                                Adapter.InsertCommand.Transaction = (Npgsql.NpgsqlTransaction)CurrentTransaction;
                                            }
                                            Adapter.Update(DtSet, TableName);
                                        }
                                    }
                                }
                                break;
                            }
                        case "SQLite":
                            {
                                // The SQLite branch uses no data adapter: the empty schema result
                                // is read into ExpTable through a reader, and ExpTable's column
                                // types drive the converters.
                                using (var schemaCmd = new SqliteCommand(SQL_Select + " from " + QuoteTableName(TableName) + " where 0 = 1", (SqliteConnection)DBConnection))
                                {
                                    if (CurrentTransaction != null) schemaCmd.Transaction = (SqliteTransaction)CurrentTransaction;
                                    DataTable ExpTable;
                                    using (var schemaReader = schemaCmd.ExecuteReader())
                                    {
                                        ExpTable = new DataTable(TableName);
                                        ExpTable.Load(schemaReader);
                                    }

                                    Int32 ExpCols = ExpTable.Columns.Count;
                                    TypeConverter[] Converters = new TypeConverter[ExpCols];
                                    for (Int32 j = 0; j < ExpCols; j++)
                                        Converters[j] = ExpTable.Columns[j].DataType.Equals(DtTable.Columns[j].DataType) ? null : TypeDescriptor.GetConverter(ExpTable.Columns[j].DataType);

                                    if (DtTable.Rows.Count > 0)
                                    {
                                        // One INSERT with positional parameters @p0, @p1 and so on
                                        // is built from the target columns, such as INSERT INTO T
                                        // (Region,Amount) VALUES (@p0,@p1). It is reused for every
                                        // row, with only the parameter values changed.
                                        String Fields = string.Join(",", ExpTable.Columns.Cast<DataColumn>().Select(column => QuoteIdentifier(column.ColumnName)));
                                        DataColumn[] Cv = new DataColumn[ExpTable.Columns.Count];
                                        ExpTable.Columns.CopyTo(Cv, 0);
                                        String[] Parms = new String[Cv.Length];
                                        for (Int32 j = 0; j < Cv.Length; j++)
                                        {
                                            Parms[j] = "@p" + Convert.ToString(j);
                                        }
                                        String sl = string.Join(",", Parms);
                                        String sql = "INSERT INTO " + QuoteTableName(TableName) + " (" + Fields + ") VALUES (" + sl + ")";
                                        SqliteTransaction Transaction = null;
                                        SqliteTransaction Scope = CurrentTransaction == null ? null : (SqliteTransaction)CurrentTransaction;

                                        try
                                        {
                                            // With no caller transaction open, the inserts run in
                                            // a local transaction so they are committed together,
                                            // and a failure rolls all of them back. Inside the
                                            // caller's transaction nothing is committed or rolled
                                            // back here.
                                            if (Scope == null)
                                            {
                                                Transaction = ((SqliteConnection)DBConnection).BeginTransaction();
                                                Scope = Transaction;
                                            }

                                            using (SqliteCommand cmd = new SqliteCommand(sql, (SqliteConnection)DBConnection, Scope))
                                            {
                                                for (Int32 j = 0; j < ExpTable.Columns.Count; j++)
                                                {
                                                    SqliteParameter parameter = new SqliteParameter();
                                                    parameter.ParameterName = Parms[j];
                                                    // The parameter DbType comes from
                                                    // DefaultFunctions.GetDbType applied to the target
                                                    // column's .NET type.
                                                    parameter.DbType = DefaultFunctions.GetDbType(ExpTable.Columns[j].DataType);
                                                    cmd.Parameters.Add(parameter);
                                                }
                                                foreach (DataRow SrcRow in DtTable.Rows)
                                                {
                                                    // Values are taken by position, source column j for
                                                    // parameter j, as in the adapter branches.
                                                    for (Int32 j = 0; j < ExpCols; j++)
                                                        cmd.Parameters[j].Value = ConvertSaveValue(SrcRow[j], ExpTable.Columns[j].DataType, Converters[j]);
                                                    cmd.ExecuteNonQuery();
                                                }
                                            }

                                            if (Transaction != null) Transaction.Commit();
                                        }
                                        catch (Exception e)
                                        {
                                            Rez = 9999;
                                            ErrMessage = e.Message;
                                            if (Transaction != null)
                                            {
                                                // Rollback errors are swallowed so the insert error
                                                // stays in ErrMessage.
                                                try { Transaction.Rollback(); } catch { }
                                            }
                                        }
                                        finally
                                        {
                                            if (Transaction != null)
                                            {
                                                try { Transaction.Dispose(); } catch { }
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                    }
                }
                catch (Exception e)
                {
                    Rez = 9999;
                    ErrMessage = e.Message;
                }
            }
            else
            {
                Rez = 1002;
                ErrMessage = "БД не открыта";
            }

            return Rez;  // 1-ошибка выполнения, 1002-нет доступа
        }



        public Int32 DtLoadDB(ZenvivoTaskAction TskActn, ZenviVoDicValue Version, String ScenCode, (string Code, string Value) WrkBkDimVal, out List<String> Columns, out List<Object[]> Data, out String ErrMessage)
        {
            // Loads the task action's data for one version and scenario, optionally narrowed to a
            // workbook dimension value. GetDtLoadSQL builds the select and GetSqlTableSet runs it
            // with no row limit; the first result table is returned as column names plus one
            // object array per row. Codes pass through unchanged: 7023 or 1010 from building the
            // select, 1011 from reading, and 1002 when the connection is not open. On any failure,
            // Columns and Data stay null.
            Int32 Rez = 0;
            ErrMessage = null;
            Columns = null;
            Data = null;

            if (IsOpen)
            {
                String SqlText = null;
                if (Rez == 0 && (Rez = GetDtLoadSQL(TskActn, Version, ScenCode, WrkBkDimVal, out SqlText, out ErrMessage)) == 0)
                {
                    DataSet DtSet;
                    if ((Rez = GetSqlTableSet(SqlText, TskActn.TableName, out DtSet, out ErrMessage, -1)) == 0)
                    {
                        var DataRowsEnum = DtSet.Tables[0].AsEnumerable().Select(dt => dt);
                        // Each row's ItemArray is taken as is, so values keep the types the
                        // provider produced, with DBNull for nulls.
                        Data = DataRowsEnum.Select(r => r.ItemArray).ToList();
                        Columns = new List<String>();
                        foreach (var Col in DtSet.Tables[0].Columns) Columns.Add(((DataColumn)Col).ColumnName);
                    }
                }
            }
            else
            {
                Rez = 1002;
                ErrMessage = "БД не открыта";
            }

            return Rez;
        }
        public Int32 GetDtLoadSQL(ZenvivoTaskAction TskActn, ZenviVoDicValue Version, String ScenCode, (string Code, string Value) WrkBkDimVal, out String SQL_text, out String ErrMessage)
        {
            // Builds the select for DtLoadDB without running it. The column list starts with the
            // data fields, then adds the field of each DimsMapping entry that has one, in the
            // dictionary's enumeration order. 7023 means no data field was given and 1010 means a
            // workbook dimension has no mapped field; in both cases SQL_text stays null.
            Int32 Rez = 0;
            SQL_text = null;
            ErrMessage = null;

            // Составление списка имен полей таблицы с данными
            String FldDataNames = null;
            // With measure mapping, each AreaMeasDataMapping row that has both its second and
            // fourth items set contributes its fourth item as a data column. Without it, the
            // single DataField is used, and a null DataField leads to 7023.
            if (TskActn.IsMeasMapping)
            {
                foreach (var MapRow in TskActn.AreaMeasDataMapping)
                    if (MapRow.Item2 != null && MapRow.Item4 != null)
                        FldDataNames = FldDataNames == null ? QuoteIdentifier(MapRow.Item4) : FldDataNames + ", " + QuoteIdentifier(MapRow.Item4);
            }
            else
                FldDataNames = String.IsNullOrEmpty(TskActn.DataField) ? TskActn.DataField : QuoteIdentifier(TskActn.DataField);

            if (FldDataNames == null) { Rez = 7023; ErrMessage = "Не указано поле таблицы с данными"; }

            if (Rez == 0)
            {
                // добавление остальныз полей измерений
                foreach (var Di in TskActn.DimsMapping)
                    if (Di.Value.FieldName != null)
                        FldDataNames = FldDataNames + ", " + QuoteIdentifier(Di.Value.FieldName);

                // К какому полю таблицы добавить условие по рабочей книге
                String WrkBkFltFld = null;
                // The workbook filter applies only when both its code and value are given. The
                // code must map to a non-empty field in DimsMapping, so ('Region', 'R01') becomes
                // Region='R01'.
                if(WrkBkDimVal.Code != null && WrkBkDimVal.Value != null)
                {
                    if (TskActn.DimsMapping.TryGetValue(WrkBkDimVal.Code, out var mapInf) && String.IsNullOrEmpty(mapInf.FieldName) == false)
                        WrkBkFltFld = QuoteIdentifier(mapInf.FieldName) + "='" + WrkBkDimVal.Value.Replace("'", "''") + "'";
                    else
                    {
                        Rez = 1010;
                        ErrMessage = "Отсутствие в описании потока для " + TskActn.ObjName + " поля БД для измерения с кодом: " + WrkBkDimVal.Code;
                    }
                }

                // The version filter needs a non-null Version argument. Version and ScenCode are
                // written unquoted, and text values are quoted with single quotes doubled. The
                // first filter present opens with WHERE and the others join with AND; with none,
                // the select is unfiltered.
                if(Rez == 0 && FldDataNames != null)
                {
                    // Составление условия выборки
                    String SqlFlt = null;

                    // Версия
                    if (Version != null && TskActn.VersionFieldName != null) SqlFlt = " WHERE " + QuoteIdentifier(TskActn.VersionFieldName) + "=" + Version.ValCode;
                    // Сценарий
                    if (TskActn.TskActnFieldScenId != null && TskActn.TskActnFieldScenId.Length > 0) SqlFlt = (SqlFlt == null ? " WHERE " : SqlFlt + " AND ") + QuoteIdentifier(TskActn.TskActnFieldScenId) + "= " + ScenCode;
                    // Задача
                    if (TskActn.TskActnFieldName != null && TskActn.TskActnFieldName.Count() > 0) SqlFlt = (SqlFlt == null ? " WHERE " : SqlFlt + " AND ") + QuoteIdentifier(TskActn.TskActnFieldName) + "='" + TskActn.ObjCode?.Replace("'", "''") + "'";
                    // По результирующему запросу?
                    if (WrkBkFltFld != null) SqlFlt = (SqlFlt == null ? " WHERE " : SqlFlt + " AND ") + WrkBkFltFld;

                    // With data field Amount, dimension field Region, version code 3, ScenCode 2,
                    // task field TaskActionCode with code T1, and workbook value R01, SQL Server
                    // gets SELECT Amount, Region FROM dbo.Flow WHERE VrCode=3 AND ScenCode= 2 AND
                    // TaskActionCode='T1' AND Region='R01'.
                    SQL_text = "SELECT " + FldDataNames + " FROM " + QuoteTableName(TskActn.TableName) + SqlFlt;
                }
            }
            return Rez;
        }
        // Открытие запроса SQL
        public Int32 GetSqlTableSet(String Sql, String TableName, out DataSet ResDataSet, out String ErrMessage, Int32 First = -1)
        {
            // Runs a select and returns its rows in a new DataSet, in a table named TableName. A
            // null Sql reads the whole table, and First at or below zero means no limit. Any
            // failure gives 1011 with a prefixed message. There is no IsOpen check, and an unknown
            // TypeDB returns an empty DataSet with 0.
            Int32 Rez = 0;
            ErrMessage = null;
            Int32 i;
            if (Sql == null) Sql = "SELECT * FROM " + QuoteTableName(TableName);
            ResDataSet = new DataSet("IncDataSet");
            // Constraints are not enforced, so constraint checks do not stop rows from loading
            // into the result table.
            ResDataSet.EnforceConstraints = false;
            try
            {
                switch (TypeDB)
                {
                    case "MSAccess12.0":
                        {
                            // Access and SQL Server turn the first SELECT into SELECT TOP n and
                            // drop any text before it. With First 10, 'select a from t' becomes
                            // 'SELECT TOP 10  a from t'.
                            if (First > 0 && !String.IsNullOrEmpty(Sql) && ((i = Sql.ToUpper().IndexOf("SELECT")) >= 0)) Sql = "SELECT TOP " + First.ToString() + " " + Sql.Substring(i + 6);
                            using (OleDbDataAdapter Adapter = new OleDbDataAdapter(Sql, (OleDbConnection)DBConnection))
                            {
                                if (CurrentTransaction != null && Adapter.SelectCommand != null) Adapter.SelectCommand.Transaction = (OleDbTransaction)CurrentTransaction;
                                // Fill names its first result table 'Table' by default, and this
                                // mapping renames it to TableName.
                                Adapter.TableMappings.Add("Table", TableName);
                                Adapter.Fill(ResDataSet);
                            }
                            break;
                        }
                    case "MSSQL":
                        {
                            if (First > 0 && !String.IsNullOrEmpty(Sql) && ((i = Sql.ToUpper().IndexOf("SELECT")) >= 0)) Sql = "SELECT TOP " + First.ToString() + " " + Sql.Substring(i + 6);
                            using (var Adapter = new System.Data.SqlClient.SqlDataAdapter(Sql, (System.Data.SqlClient.SqlConnection)DBConnection))
                            {
                                if (CurrentTransaction != null && Adapter.SelectCommand != null) Adapter.SelectCommand.Transaction = (System.Data.SqlClient.SqlTransaction)CurrentTransaction;
                                Adapter.TableMappings.Add("Table", TableName);
                                Adapter.Fill(ResDataSet);
                            }
                            break;
                        }
                    case "PostgreSQL":
                        {
                            // PostgreSQL and SQLite append the limit at the end instead: with
                            // First 5, 'select a from t' becomes 'select a from t LIMIT 5'.
                            if (First > 0 && !string.IsNullOrEmpty(Sql)) Sql = Sql + " LIMIT " + First.ToString();
                            using (var Adapter = new Npgsql.NpgsqlDataAdapter(Sql, (Npgsql.NpgsqlConnection)DBConnection))
                            {
                                if (CurrentTransaction != null && Adapter.SelectCommand != null) Adapter.SelectCommand.Transaction = (Npgsql.NpgsqlTransaction)CurrentTransaction;
                                Adapter.TableMappings.Add("Table", TableName);
                                Adapter.Fill(ResDataSet);
                            }
                            break;
                        }
                    case "SQLite":
                        {
                            if (First > 0 && !String.IsNullOrEmpty(Sql)) Sql = Sql + " LIMIT " + First.ToString();
                            using (var cmd = new SqliteCommand(Sql, (SqliteConnection)DBConnection))
                            {
                                if (CurrentTransaction != null) cmd.Transaction = (SqliteTransaction)CurrentTransaction;
                                // SQLite uses no adapter here. A reader is loaded into a DataTable
                                // that has already been added to the DataSet under TableName.
                                using (var adapt = cmd.ExecuteReader())
                                {
                                    DataTable RezTable = new DataTable(TableName);
                                    ResDataSet.Tables.Add(RezTable);
                                    RezTable.Load(adapt);
                                }
                            }
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                Rez = 1011;
                ErrMessage = "Ошибка считывания данных из таблицы: " + e.Message;
            }

            return Rez;  // 0-OK, 1011-ошибка считывания
        }


        // Вставка с возвратом первичного ключа 
        public Int32 SqlInsertRowReturnValue(String TableName, List<(String TableField,    // Имя поля таблицы
                                                                           String ValueType, // Тип значения: INTEGER|LONG|DOUBLE|DECIMAL|TEXT|DATE|BOOL
                                                                           Object Value)> FldVals, out Object Value, out String ErrMessage)
        {
            // Inserts one row and returns a value of the new row. FldVals[0] names the column to
            // return and is not inserted; fields from index 1 on are inserted through parameters
            // named @ZENVIVO plus the field name. On MSSQL, [("Id", …), ("Name", "TEXT", "X")]
            // gives INSERT INTO T (Name) OUTPUT INSERTED.Id VALUES(@ZENVIVOName). Table and field
            // names are used as given, without quoting or the dbo prefix. On Access nothing runs:
            // Value stays null and Rez is 0.
            Int32 Rez = 0;

            // Returns 0 when the insert ran and 1002 when the connection is not open. Any failure
            // while building or running the command gives 1100 with 'Ошибка БД:' and the provider
            // message. An unknown TypeDB returns 0 with Value null.
            Value = null;
            ErrMessage = null;

            if (IsOpen)
            {
                String FldNames = null;
                String FldValues = null;
                switch (TypeDB)
                {
                    case "MSAccess12.0":
                        break;
                    case "MSSQL":
                        try
                        {
                            using (var cmd = ((System.Data.SqlClient.SqlConnection)DBConnection).CreateCommand())
                            {
                                if (CurrentTransaction != null) cmd.Transaction = (System.Data.SqlClient.SqlTransaction)CurrentTransaction;
                                try
                                {
                                    // With only entry 0 present, the column and value lists stay
                                    // empty and the statement fails with 1100.
                                    for (Int32 i = 1; i < FldVals.Count(); i++)
                                    {
                                        var FldVal = FldVals[i];
                                        FldNames = FldNames == null ? FldVal.Item1 : FldNames + ", " + FldVal.Item1;
                                        FldValues = FldValues == null ? "@ZENVIVO" + FldVal.Item1 : FldValues + ", @ZENVIVO" + FldVal.Item1;
                                        System.Data.SqlClient.SqlParameter SqlPrm;
                                        if ((SqlPrm = (System.Data.SqlClient.SqlParameter)SqlParameterAdd(FldVal)) != null)
                                            cmd.Parameters.Add(SqlPrm);
                                        else
                                        {
                                            Rez = 1019;
                                            ErrMessage = "Не правильный тип поля";
                                            break;
                                        }
                                    }
                                    if (Rez == 0)
                                    {
                                        cmd.CommandText = "INSERT INTO " + TableName + " (" + FldNames + ") OUTPUT INSERTED." + FldVals[0].TableField + " VALUES(" + FldValues + ")";
                                        // ExecuteScalar reads the OUTPUT column of the inserted
                                        // row, so Value carries the database's type for that
                                        // column.
                                        Value = cmd.ExecuteScalar();
                                    }
                                }
                                catch (Exception e)
                                {
                                    Rez = 1100;
                                    ErrMessage = "Ошибка БД:" + e.Message;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Rez = 1100;
                            ErrMessage = "Ошибка БД:" + e.Message;
                        }
                        break;
                    case "PostgreSQL":
                        try
                        {
                            using (var cmd = new Npgsql.NpgsqlCommand("", (Npgsql.NpgsqlConnection)DBConnection))
                            {
                                if (CurrentTransaction != null) cmd.Transaction = (Npgsql.NpgsqlTransaction)CurrentTransaction;
                                try
                                {
                                    for (Int32 i = 1; i < FldVals.Count(); i++)
                                    {
                                        var FldVal = FldVals[i];
                                        FldNames = FldNames == null ? FldVal.Item1 : FldNames + ", " + FldVal.Item1;
                                        FldValues = FldValues == null ? "@ZENVIVO" + FldVal.Item1 : FldValues + ", @ZENVIVO" + FldVal.Item1;
                                        Npgsql.NpgsqlParameter SqlPrm;
                                        if ((SqlPrm = (Npgsql.NpgsqlParameter)SqlParameterAdd(FldVal)) != null)
                                            cmd.Parameters.Add(SqlPrm);
                                        else
                                        {
                                            Rez = 1019;
                                            ErrMessage = "Не правильный тип поля";
                                            break;
                                        }
                                    }
                                    if (Rez == 0)
                                    {
                                        // RETURNING yields the named column of the new row, which
                                        // is read back as the scalar.
                                        cmd.CommandText = "INSERT INTO " + TableName + " (" + FldNames + ") VALUES(" + FldValues + ") RETURNING " + FldVals[0].TableField;
                                        Value = cmd.ExecuteScalar();
                                    }
                                }
                                catch (Exception e)
                                {
                                    Rez = 1100;
                                    ErrMessage = "Ошибка БД:" + e.Message;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Rez = 1100;
                            ErrMessage = "Ошибка БД:" + e.Message;
                        }
                        break;
                    case "SQLite":
                        try
                        {
                            using (var cmd = ((SqliteConnection)DBConnection).CreateCommand())
                            {
                                if (CurrentTransaction != null) cmd.Transaction = (SqliteTransaction)CurrentTransaction;
                                try
                                {
                                    for (Int32 i = 1; i < FldVals.Count(); i++)
                                    {
                                        var FldVal = FldVals[i];
                                        FldNames = FldNames == null ? FldVal.Item1 : FldNames + ", " + FldVal.Item1;
                                        FldValues = FldValues == null ? "@ZENVIVO" + FldVal.Item1 : FldValues + ", @ZENVIVO" + FldVal.Item1;
                                        SqliteParameter SqlPrm;
                                        if ((SqlPrm = (SqliteParameter)SqlParameterAdd(FldVal)) != null)
                                            cmd.Parameters.Add(SqlPrm);
                                        else
                                        {
                                            Rez = 1019;
                                            ErrMessage = "Не правильный тип поля";
                                            break;
                                        }
                                    }
                                    if (Rez == 0)
                                    {
                                        // SQLite never reads the name in entry 0: the second
                                        // statement returns last_insert_rowid(), the rowid of the
                                        // row just inserted, which arrives as an Int64.
                                        cmd.CommandText = "INSERT INTO " + TableName + " (" + FldNames + ") VALUES(" + FldValues + "); SELECT last_insert_rowid();";
                                        Value = cmd.ExecuteScalar();
                                    }
                                }
                                catch (Exception e)
                                {
                                    Rez = 1100;
                                    ErrMessage = "Ошибка БД:" + e.Message;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Rez = 1100;
                            ErrMessage = "Ошибка БД:" + e.Message;
                        }
                        break;
                }
            }
            else
            {
                Rez = 1002;
                ErrMessage = "БД не открыта";
            }

            return Rez;  // 1002-БД закрыта 1100-ошибка выполнения
        }


        // Создание обновление записи без подбора формата значения полей
        public Int32 SqlUpdateRow(String TableName,
                                  List<(String TableField,  // Имя поля таблицы 
                                         String ValueType,  // ValueType: INTEGER|LONG|DOUBLE|DECIMAL|TEXT|DATE|BOOL
                                         Object Value)> FldUpdVals, // обновляемые пары
                                  List<(String TableField,  // Имя поля таблицы 
                                         String ValueType,  // ValueType: INTEGER|LONG|DOUBLE|DECIMAL|TEXT|DATE|BOOL
                                         Object Value)> FldFltsVals, // фильтр 
                                  out String ErrMessage)
        {
            // Sets the update pairs on every row matching all filter pairs, joined with AND. There
            // is no IsOpen check here. Both lists must be non-empty, or the statement has an empty
            // SET or WHERE and fails with 1100. A field must not appear in both lists, because
            // each pair's parameter is named @ZENVIVO plus the field name and the two names would
            // collide.
            Int32 Rez = 0;
            // Returns 0 when the statement ran, however many rows it changed, including none. Any
            // failure gives 1100 with the provider message, and an unknown TypeDB does nothing and
            // returns 0.
            ErrMessage = null;

            try
            {
                switch (TypeDB)
                {
                    case "MSAccess12.0":
                        {
                            using (var cmd = ((OleDbConnection)DBConnection).CreateCommand())
                            {
                                if (CurrentTransaction != null) cmd.Transaction = (OleDbTransaction)CurrentTransaction;
                                try
                                {
                                    String FldList = null;
                                    String FldFltList = null;
                                    OleDbParameter SqlPrm;
                                    // OleDb binds parameters by position rather than by name, so
                                    // adding the SET parameters before the WHERE parameters lines
                                    // them up with their placeholders in the text.
                                    foreach (var FldUpdVal in FldUpdVals)
                                    {
                                        FldList = FldList == null ? FldUpdVal.TableField + "= @ZENVIVO" + FldUpdVal.TableField : FldList + ", " + FldUpdVal.TableField + "= @ZENVIVO" + FldUpdVal.TableField;
                                        SqlPrm = (OleDbParameter)SqlParameterAdd(FldUpdVal);
                                        cmd.Parameters.Add(SqlPrm);
                                    }
                                    foreach (var FldFltsVal in FldFltsVals)
                                    {
                                        FldFltList = FldFltList == null ? FldFltsVal.TableField + "= @ZENVIVO" + FldFltsVal.TableField : FldFltList + " and " + FldFltsVal.TableField + "= @ZENVIVO" + FldFltsVal.TableField;
                                        SqlPrm = (OleDbParameter)SqlParameterAdd(FldFltsVal);
                                        cmd.Parameters.Add(SqlPrm);
                                    }
                                    // For update [('Name', 'TEXT', 'X')] and filter [('Id',
                                    // 'INTEGER', 5)], the text is UPDATE T SET Name= @ZENVIVOName
                                    // WHERE Id= @ZENVIVOId. Table and field names are used as
                                    // given, without quoting.
                                    cmd.CommandText = "UPDATE " + TableName + " SET " + FldList + " WHERE " + FldFltList;
                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    Rez = 1100;
                                    ErrMessage = "Ошибка БД:" + e.Message;
                                }
                            }
                            break;
                        }
                    case "MSSQL":
                        {
                            using (var cmd = ((System.Data.SqlClient.SqlConnection)DBConnection).CreateCommand())
                            {
                                if (CurrentTransaction != null) cmd.Transaction = (System.Data.SqlClient.SqlTransaction)CurrentTransaction;
                                try
                                {
                                    String FldList = null;
                                    String FldFltList = null;
                                    System.Data.SqlClient.SqlParameter SqlPrm;
                                    foreach (var FldUpdVal in FldUpdVals)
                                    {
                                        FldList = FldList == null ? FldUpdVal.TableField + "= @ZENVIVO" + FldUpdVal.TableField : FldList + ", " + FldUpdVal.TableField + "= @ZENVIVO" + FldUpdVal.TableField;
                                        SqlPrm = (System.Data.SqlClient.SqlParameter)SqlParameterAdd(FldUpdVal);
                                        cmd.Parameters.Add(SqlPrm);
                                    }
                                    foreach (var FldFltsVal in FldFltsVals)
                                    {
                                        FldFltList = FldFltList == null ? FldFltsVal.TableField + "= @ZENVIVO" + FldFltsVal.TableField : FldFltList + " and " + FldFltsVal.TableField + "= @ZENVIVO" + FldFltsVal.TableField;
                                        SqlPrm = (System.Data.SqlClient.SqlParameter)SqlParameterAdd(FldFltsVal);
                                        cmd.Parameters.Add(SqlPrm);
                                    }
                                    cmd.CommandText = "UPDATE " + TableName + " SET " + FldList + " WHERE " + FldFltList;
                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    Rez = 1100;
                                    ErrMessage = "Ошибка БД:" + e.Message;
                                }
                            }
                            break;
                        }
                    case "PostgreSQL":
                        {
                            using (var cmd = new Npgsql.NpgsqlCommand("", (Npgsql.NpgsqlConnection)DBConnection))
                            {
                                if (CurrentTransaction != null) cmd.Transaction = (Npgsql.NpgsqlTransaction)CurrentTransaction;
                                try
                                {
                                    String FldList = null;
                                    String FldFltList = null;
                                    Npgsql.NpgsqlParameter SqlPrm;
                                    foreach (var FldUpdVal in FldUpdVals)
                                    {
                                        FldList = FldList == null ? FldUpdVal.TableField + "= @ZENVIVO" + FldUpdVal.TableField : FldList + ", " + FldUpdVal.TableField + "= @ZENVIVO" + FldUpdVal.TableField;
                                        SqlPrm = (Npgsql.NpgsqlParameter)SqlParameterAdd(FldUpdVal);
                                        cmd.Parameters.Add(SqlPrm);
                                    }
                                    foreach (var FldFltsVal in FldFltsVals)
                                    {
                                        FldFltList = FldFltList == null ? FldFltsVal.TableField + "= @ZENVIVO" + FldFltsVal.TableField : FldFltList + " and " + FldFltsVal.TableField + "= @ZENVIVO" + FldFltsVal.TableField;
                                        SqlPrm = (Npgsql.NpgsqlParameter)SqlParameterAdd(FldFltsVal);
                                        cmd.Parameters.Add(SqlPrm);
                                    }
                                    cmd.CommandText = "UPDATE " + TableName + " SET " + FldList + " WHERE " + FldFltList;
                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    Rez = 1100;
                                    ErrMessage = "Ошибка БД:" + e.Message;
                                }
                            }
                            break;
                        }
                    case "SQLite":
                        {
                            using (var cmd = ((SqliteConnection)DBConnection).CreateCommand())
                            {
                                if (CurrentTransaction != null) cmd.Transaction = (SqliteTransaction)CurrentTransaction;
                                try
                                {
                                    String FldList = null;
                                    String FldFltList = null;
                                    SqliteParameter SqlPrm;
                                    foreach (var FldUpdVal in FldUpdVals)
                                    {
                                        FldList = FldList == null ? FldUpdVal.TableField + "= @ZENVIVO" + FldUpdVal.TableField : FldList + ", " + FldUpdVal.TableField + "= @ZENVIVO" + FldUpdVal.TableField;
                                        SqlPrm = (SqliteParameter)SqlParameterAdd(FldUpdVal);
                                        cmd.Parameters.Add(SqlPrm);
                                    }
                                    foreach (var FldFltsVal in FldFltsVals)
                                    {
                                        FldFltList = FldFltList == null ? FldFltsVal.TableField + "= @ZENVIVO" + FldFltsVal.TableField : FldFltList + " and " + FldFltsVal.TableField + "= @ZENVIVO" + FldFltsVal.TableField;
                                        SqlPrm = (SqliteParameter)SqlParameterAdd(FldFltsVal);
                                        cmd.Parameters.Add(SqlPrm);
                                    }
                                    cmd.CommandText = "UPDATE " + TableName + " SET " + FldList + " WHERE " + FldFltList;
                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    Rez = 1100;
                                    ErrMessage = "Ошибка БД:" + e.Message;
                                }
                            }
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                Rez = 1100;
                ErrMessage = "Ошибка БД:" + e.Message;
            }
            return Rez;  // 1100-ошибка выполнения
        }

        // Параметр для вставки\обновления
        private Object SqlParameterAdd((String TableField, // Имя поля таблицы
                                        String ValueType, // ValueType: INTEGER|LONG|DOUBLE|DECIMAL|TEXT|DATE|BOOL
                                        Object Value) p)
        {
            // Builds a provider-specific parameter named ZENVIVO plus the field name; the SQL
            // text refers to it as @ZENVIVO plus the field name. ValueType is upper-cased and
            // trimmed, and blank, VARCHAR…, CHAR… and RELATION all count as TEXT. Values of the
            // other known types pass through unconverted; only TEXT and unrecognised types are
            // turned into strings.
            Object SqlPrm = null;
            // Имя параметра
            String SqlName = "ZENVIVO" + p.TableField;
            // Тип значения
            Object SqlTp = null;
            // Значение
            Object FldVal = null;
            // Длина
            Int32 SqlLeng = 0;

            String FldType = String.IsNullOrWhiteSpace(p.ValueType) ? "TEXT" : p.ValueType.ToUpper().Trim();
            if (FldType.StartsWith("VARCHAR") || FldType.StartsWith("CHAR") || FldType.Equals("RELATION")) FldType = "TEXT";

            if (FldType.Equals("TEXT"))
            {
                if (TypeDB.Equals("MSAccess12.0")) SqlTp = System.Data.OleDb.OleDbType.VarChar;
                else if (TypeDB.Equals("MSSQL")) SqlTp = System.Data.SqlDbType.NVarChar;
                else if (TypeDB.Equals("PostgreSQL")) SqlTp = NpgsqlTypes.NpgsqlDbType.Text;
                else if (TypeDB.Equals("SQLite")) SqlTp = System.Data.DbType.String;

                if (p.Value != null)
                {
                    FldVal = Convert.ToString(p.Value);
                    // For text, Size is set to the value's length; other types keep Size 0, and a
                    // null text value also leaves it at 0.
                    SqlLeng = ((String)FldVal).Length;
                }
                else
                    FldVal = DBNull.Value;

            }
            else if (FldType.Equals("DATE"))
            {
                if (TypeDB.Equals("MSAccess12.0")) SqlTp = System.Data.OleDb.OleDbType.Date;
                else if (TypeDB.Equals("MSSQL")) SqlTp = System.Data.SqlDbType.DateTime;
                else if (TypeDB.Equals("PostgreSQL")) SqlTp = NpgsqlTypes.NpgsqlDbType.Date;
                else if (TypeDB.Equals("SQLite")) SqlTp = System.Data.DbType.DateTime;
                // Date values pass through as given. SQL Server receives them typed DateTime,
                // PostgreSQL typed date, and SQLite as DbType.DateTime.
                FldVal = p.Value ?? DBNull.Value;
            }
            else if (FldType.Equals("INTEGER") || FldType.Equals("LONG"))
            {
                if (FldType.Equals("LONG"))
                {
                    if (TypeDB.Equals("MSAccess12.0")) SqlTp = System.Data.OleDb.OleDbType.BigInt;
                    else if (TypeDB.Equals("MSSQL")) SqlTp = System.Data.SqlDbType.BigInt;
                    else if (TypeDB.Equals("PostgreSQL")) SqlTp = NpgsqlTypes.NpgsqlDbType.Bigint;
                    else if (TypeDB.Equals("SQLite")) SqlTp = System.Data.DbType.Int64;
                }
                else
                {
                    if (TypeDB.Equals("MSAccess12.0")) SqlTp = System.Data.OleDb.OleDbType.Integer;
                    else if (TypeDB.Equals("MSSQL")) SqlTp = System.Data.SqlDbType.Int;
                    else if (TypeDB.Equals("PostgreSQL")) SqlTp = NpgsqlTypes.NpgsqlDbType.Integer;
                    else if (TypeDB.Equals("SQLite")) SqlTp = System.Data.DbType.Int32;
                }
                FldVal = p.Value ?? DBNull.Value;
            }
            else if (FldType.Equals("DOUBLE"))
            {
                if (TypeDB.Equals("MSAccess12.0")) SqlTp = System.Data.OleDb.OleDbType.Double;
                else if (TypeDB.Equals("MSSQL")) SqlTp = System.Data.SqlDbType.Float;
                else if (TypeDB.Equals("PostgreSQL")) SqlTp = NpgsqlTypes.NpgsqlDbType.Double;
                else if (TypeDB.Equals("SQLite")) SqlTp = System.Data.DbType.Double;
                FldVal = p.Value ?? DBNull.Value;
            }
            else if (FldType.Equals("DECIMAL"))
            {
                // On PostgreSQL, DECIMAL values are sent typed as numeric.
                if (TypeDB.Equals("MSAccess12.0")) SqlTp = System.Data.OleDb.OleDbType.Decimal;
                else if (TypeDB.Equals("MSSQL")) SqlTp = System.Data.SqlDbType.Decimal;
                else if (TypeDB.Equals("PostgreSQL")) SqlTp = NpgsqlTypes.NpgsqlDbType.Numeric;
                else if (TypeDB.Equals("SQLite")) SqlTp = System.Data.DbType.Decimal;
                FldVal = p.Value ?? DBNull.Value;
            }
            else if (FldType.Equals("BOOL"))
            {
                // SQLite receives BOOL values typed Int32, matching the INTEGER column that
                // MapColumnType declares for BOOL on SQLite.
                if (TypeDB.Equals("MSAccess12.0")) SqlTp = System.Data.OleDb.OleDbType.Boolean;
                else if (TypeDB.Equals("MSSQL")) SqlTp = System.Data.SqlDbType.Bit;
                else if (TypeDB.Equals("PostgreSQL")) SqlTp = NpgsqlTypes.NpgsqlDbType.Boolean;
                else if (TypeDB.Equals("SQLite")) SqlTp = System.Data.DbType.Int32;
                FldVal = p.Value ?? DBNull.Value;
            }

            // For instance, ValueType SHORT is not handled above, so the value 42 is sent as the
            // text '42' with size 2.
            if (SqlTp == null)
            {
                if (TypeDB.Equals("MSAccess12.0")) SqlTp = System.Data.OleDb.OleDbType.VarChar;
                else if (TypeDB.Equals("MSSQL")) SqlTp = System.Data.SqlDbType.NVarChar;
                else if (TypeDB.Equals("PostgreSQL")) SqlTp = NpgsqlTypes.NpgsqlDbType.Text;
                else if (TypeDB.Equals("SQLite")) SqlTp = System.Data.DbType.String;

                FldVal = p.Value != null ? (Object)Convert.ToString(p.Value) : DBNull.Value;
                SqlLeng = FldVal == DBNull.Value ? 0 : Convert.ToString(FldVal).Length;
            }

            // The caller must cast the returned object to the parameter class of the current
            // provider. When TypeDB names none of the four providers, null is returned.
            switch (TypeDB)
            {
                case "MSAccess12.0":
                    SqlPrm = new System.Data.OleDb.OleDbParameter();
                    ((System.Data.OleDb.OleDbParameter)SqlPrm).ParameterName = SqlName;
                    ((System.Data.OleDb.OleDbParameter)SqlPrm).OleDbType = (System.Data.OleDb.OleDbType)SqlTp;
                    ((System.Data.OleDb.OleDbParameter)SqlPrm).Value = FldVal;
                    ((System.Data.OleDb.OleDbParameter)SqlPrm).Size = SqlLeng;
                    break;
                case "MSSQL":
                    SqlPrm = new System.Data.SqlClient.SqlParameter();
                    ((System.Data.SqlClient.SqlParameter)SqlPrm).ParameterName = SqlName;
                    ((System.Data.SqlClient.SqlParameter)SqlPrm).SqlDbType = (System.Data.SqlDbType)SqlTp;
                    ((System.Data.SqlClient.SqlParameter)SqlPrm).Value = FldVal;
                    ((System.Data.SqlClient.SqlParameter)SqlPrm).Size = SqlLeng;
                    break;
                case "PostgreSQL":
                    SqlPrm = new Npgsql.NpgsqlParameter();
                    ((Npgsql.NpgsqlParameter)SqlPrm).ParameterName = SqlName;
                    ((Npgsql.NpgsqlParameter)SqlPrm).NpgsqlDbType = (NpgsqlTypes.NpgsqlDbType)SqlTp;
                    ((Npgsql.NpgsqlParameter)SqlPrm).Value = FldVal;
                    ((Npgsql.NpgsqlParameter)SqlPrm).Size = SqlLeng;
                    break;
                case "SQLite":
                    SqlPrm = new SqliteParameter();
                    ((SqliteParameter)SqlPrm).ParameterName = SqlName;
                    ((SqliteParameter)SqlPrm).DbType = (System.Data.DbType)SqlTp;
                    ((SqliteParameter)SqlPrm).Value = FldVal;
                    ((SqliteParameter)SqlPrm).Size = SqlLeng;
                    break;
            }

            return SqlPrm;
        }


    }
}
