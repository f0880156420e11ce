/*
 * Supplies the SQLite side of MShIDbProvider: connections, parameters, connection strings,
 * rewriting of Access-style DDL into SQLite syntax, catalog lookups, DataTable and DataSet
 * loading, and mapping of type names to DbType. Connections it creates hand out commands that
 * number the ? marks, so SQL written for positional binding runs under Microsoft.Data.Sqlite. The
 * data-access methods catch exceptions and report them through an out message. They return a
 * numeric code, 0 on success, or, for the column list, a null result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ElveBex.DraroTro
{
    public class MShSQLiteDbProvider : MShIDbProvider
    {
        /// <summary>
        /// Every connection comes from the positional subclass, so commands created through it get
        /// the ? numbering.
        /// </summary>
        public DbConnection CreateConnection(string connectionString)
            => new PositionalSqliteConnection(connectionString);

        /// <summary>
        /// Microsoft.Data.Sqlite binds parameters by name only, while the loader's SQL marks them
        /// with "?" and adds unnamed parameters in order. Commands of this connection number the
        /// marks (?1, ?2 ...) and name the unnamed parameters the same way before they run.
        /// </summary>
        private class PositionalSqliteConnection : SqliteConnection
        {
            public PositionalSqliteConnection(string connectionString) : base(connectionString) { }

            /// <summary>
            /// A base command is built only to copy its timeout and current transaction into the
            /// positional command, which is then bound to this connection.
            /// </summary>
            public override SqliteCommand CreateCommand()
            {
                SqliteCommand cmd = base.CreateCommand();
                return new PositionalSqliteCommand { Connection = this, CommandTimeout = cmd.CommandTimeout, Transaction = cmd.Transaction };
            }
        }

        private class PositionalSqliteCommand : SqliteCommand
        {
            /// <summary>
            /// The regex skips single-quoted literals and rewrites each bare ? (one not followed by
            /// a digit) to ?1, ?2 ... in order. For example, "a = ? and b = 'x?' and c &gt;= ?"
            /// becomes "a = ?1 and b = 'x?' and c &gt;= ?2". Numbered text is left alone, so
            /// running the command again changes nothing. The second pass names each unnamed
            /// parameter after its position, while named ones still advance the count, so the k-th
            /// parameter pairs with ?k.
            /// </summary>
            public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
            {
                int n = 0;
                string sql = Regex.Replace(CommandText ?? string.Empty, @"'[^']*'|\?(?!\d)", m => m.Value == "?" ? "?" + (++n) : m.Value);
                if (sql != CommandText) CommandText = sql;
                n = 0;
                foreach (SqliteParameter p in Parameters)
                    if (string.IsNullOrEmpty(p.ParameterName)) p.ParameterName = "?" + (++n); else ++n;
                return base.ExecuteReader(behavior);
            }
        }

        public DbParameter CreateParameter()
            => new SqliteParameter();

        public string BuildConnectionString(string databaseFilePath)
            => $"Data Source={databaseFilePath};";

        /// <summary>
        /// Rewrites Access-style DDL: COUNTER becomes an autoincrement integer key, TEXT(255)
        /// becomes TEXT, and Date() and the DateSerial far-future default become CURRENT_DATE and a
        /// quoted text literal. A double-quoted "RUS" default becomes single-quoted, since SQLite
        /// reads double quotes as identifiers first. Null or blank input comes back as is, and the
        /// "RUS" replacement is exact and case-sensitive.
        /// </summary>
        public string TransformSql(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return sql;

            string transformed = sql;

            transformed = Regex.Replace(
                transformed,
                @"\bCOUNTER\b",
                "INTEGER PRIMARY KEY AUTOINCREMENT",
                RegexOptions.IgnoreCase);

            transformed = Regex.Replace(
                transformed,
                @"TEXT\s*\(\s*255\s*\)",
                "TEXT",
                RegexOptions.IgnoreCase);

            transformed = Regex.Replace(
                transformed,
                @"DEFAULT\s+Date\(\)",
                "DEFAULT CURRENT_DATE",
                RegexOptions.IgnoreCase);

            transformed = Regex.Replace(
                transformed,
                @"DEFAULT\s+DateSerial\s*\(\s*2999\s*,\s*12\s*,\s*31\s*\)",
                "DEFAULT '2999-12-31'",
                RegexOptions.IgnoreCase);

            transformed = transformed.Replace(
                "DEFAULT \"RUS\"",
                "DEFAULT 'RUS'");

            // SQLite index names are unique per database, not per table, so each RefIndex is
            // renamed after its table: CREATE INDEX RefIndex ON [T]( becomes CREATE INDEX
            // T_RefIndex ON [T](, with brackets dropped from the new name but kept after ON.
            transformed = Regex.Replace(
                transformed,
                @"CREATE\s+INDEX\s+RefIndex\s+ON\s+([\w\[\]]+)\s*\(",
                m => $"CREATE INDEX {CleanupIdentifier(m.Groups[1].Value)}_RefIndex ON {m.Groups[1].Value}(",
                RegexOptions.IgnoreCase);

            return transformed;
        }

        /// <summary>
        /// Any objectType other than "view" (trimmed, any case) is looked up as a table, and the
        /// name must match sqlite_master exactly. If the query throws, returns 1001 with isExists
        /// left false. The SQL has no bare ? and both parameters are named, so positional numbering
        /// changes nothing here.
        /// </summary>
        public int IsObjectExists(
            DbConnection connection,
            string objectType,
            string objectName,
            out bool isExists,
            out string errMessage)
        {
            int ret = 0;
            errMessage = null;
            isExists = false;

            try
            {
                string type = (objectType ?? string.Empty).Trim().ToUpperInvariant() == "VIEW"
                    ? "view"
                    : "table";

                using (DbCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT COUNT(1) FROM sqlite_master " +
                        "WHERE type = @pType AND name = @pName";

                    DbParameter pType = CreateParameter();
                    pType.ParameterName = "@pType";
                    pType.Value = type;
                    cmd.Parameters.Add(pType);

                    DbParameter pName = CreateParameter();
                    pName.ParameterName = "@pName";
                    pName.Value = objectName;
                    cmd.Parameters.Add(pName);

                    object res = cmd.ExecuteScalar();
                    isExists = res != null && res != DBNull.Value && Convert.ToInt32(res) > 0;
                }
            }
            catch (Exception ex)
            {
                ret = 1001;
                errMessage = ex.Message;
            }

            return ret;
        }

        public List<string> GetTableColumns(
            DbConnection connection,
            string tableName,
            out string errMessage)
        {
            errMessage = null;
            List<string> ret = new List<string>();

            try
            {
                using (DbCommand cmd = connection.CreateCommand())
                {
                    // Brackets are stripped and any double quote is doubled so the name fits
                    // inside a double-quoted identifier. A missing table gives an empty list; an
                    // error gives null with errMessage set.
                    cmd.CommandText = "PRAGMA table_info(\"" + CleanupIdentifier(tableName).Replace("\"", "\"\"") + "\")";

                    using (DbDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                            ret.Add(Convert.ToString(rdr["name"]));
                    }
                }
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                return null;
            }

            return ret;
        }

        public int FillDataTable(
            DbConnection connection,
            string sqlText,
            DataTable dataTable,
            out string errMessage)
        {
            int ret = 0;
            errMessage = null;

            try
            {
                // Runs the transformed SQL through a plain SqliteCommand, so ? marks are not
                // numbered here; the connection must be a SqliteConnection. Load adds rows to
                // whatever dataTable already holds. Failures return 1100 with the message behind a
                // Russian database-error prefix.
                using (SqliteCommand cmd = new SqliteCommand(TransformSql(sqlText), (SqliteConnection)connection))
                using (SqliteDataReader rdr = cmd.ExecuteReader())
                {
                    dataTable.Load(rdr);
                }
            }
            catch (Exception ex)
            {
                ret = 1100;
                errMessage = "Ошибка БД: " + ex.Message;
            }

            return ret;
        }

        public int FillDataSet(
            DbConnection connection,
            string sqlText,
            DataSet dataSet,
            string tableName,
            out string errMessage)
        {
            int ret = 0;
            errMessage = null;

            try
            {
                // The table is added to dataSet only after it has fully loaded; a name already
                // present in dataSet makes Add throw, which is reported as 1100.
                DataTable table = new DataTable(tableName);

                using (SqliteCommand cmd = new SqliteCommand(TransformSql(sqlText), (SqliteConnection)connection))
                using (SqliteDataReader rdr = cmd.ExecuteReader())
                {
                    table.Load(rdr);
                }

                dataSet.Tables.Add(table);
            }
            catch (Exception ex)
            {
                ret = 1100;
                errMessage = "Ошибка БД: " + ex.Message;
            }

            return ret;
        }

        public int UpdateDataSet(
            DbConnection connection,
            string sqlText,
            DataSet dataSet,
            string tableName,
            out string errMessage)
        {
            int ret = 0;
            errMessage = null;

            try
            {
                // Writes nothing. Returns 0 when the named table exists and has no pending
                // changes, and 1100 with an explanation when the table is missing or has changes.
                DataTable table = dataSet.Tables[tableName];
                if (table == null)
                    throw new ArgumentException(
                        $"В DataSet отсутствует таблица '{tableName}'.", nameof(tableName));
                if (table.GetChanges() != null)
                    throw new NotSupportedException(
                        "Microsoft.Data.Sqlite не поддерживает SQLiteDataAdapter/SQLiteCommandBuilder. " +
                        "Для сохранения изменений используйте параметризованные команды SqliteCommand.");
            }
            catch (Exception ex)
            {
                ret = 1100;
                errMessage = "Ошибка БД: " + ex.Message;
            }

            return ret;
        }

        public DbType GetDbType(string fieldType)
        {
            return GetDbType(fieldType, null);
        }

        /// <summary>
        /// Matches the trimmed, upper-cased type name, so " bigint " gives Int64; unknown names,
        /// and null, fall back to the value's runtime type.
        /// </summary>
        public DbType GetDbType(string fieldType, object val)
        {
            fieldType = (fieldType ?? string.Empty).Trim().ToUpperInvariant();

            switch (fieldType)
            {
                case "BYTE":
                    return DbType.Byte;
                case "SHORT":
                case "SMALLINT":
                    return DbType.Int16;
                case "INTEGER":
                case "INT":
                    return DbType.Int32;
                case "LONG":
                case "BIGINT":
                    return DbType.Int64;
                case "SINGLE":
                case "FLOAT":
                    return DbType.Single;
                case "DOUBLE":
                case "REAL":
                    return DbType.Double;
                case "DECIMAL":
                case "NUMERIC":
                case "CURRENCY":
                case "MONEY":
                    return DbType.Decimal;
                case "BOOL":
                case "BOOLEAN":
                    return DbType.Boolean;
                case "DATE":
                case "DATETIME":
                    return DbType.DateTime;
                case "TEXT":
                case "STRING":
                case "MEMO":
                case "LONGTEXT":
                    return DbType.String;
                default:
                    return GetDbTypeByValue(val);
            }
        }

        /// <summary>
        /// Only the exact listed CLR types map to their DbType; null, DBNull and any other type,
        /// such as uint or Guid, become String.
        /// </summary>
        private DbType GetDbTypeByValue(object val)
        {
            if (val == null || val == DBNull.Value)
                return DbType.String;

            Type t = val.GetType();

            if (t == typeof(byte)) return DbType.Byte;
            if (t == typeof(short)) return DbType.Int16;
            if (t == typeof(int)) return DbType.Int32;
            if (t == typeof(long)) return DbType.Int64;
            if (t == typeof(float)) return DbType.Single;
            if (t == typeof(double)) return DbType.Double;
            if (t == typeof(decimal)) return DbType.Decimal;
            if (t == typeof(bool)) return DbType.Boolean;
            if (t == typeof(DateTime)) return DbType.DateTime;

            return DbType.String;
        }

        /// <summary>
        /// Removes square brackets only; other quoting is left in place.
        /// </summary>
        private string CleanupIdentifier(string identifier)
        {
            return identifier
                .Replace("[", string.Empty)
                .Replace("]", string.Empty);
        }
    }
}
