/*
 * Implements the Access flavour of the provider contract on top of OLE DB: it creates OleDb
 * connections and parameters, builds an ACE connection string from a file path, and runs schema
 * lookups and DataAdapter fills and updates. The data methods never throw; they catch every
 * exception and report it through a non-zero return code (or a null list) plus an out error
 * message, so callers must check both. GetDbType maps Access-style type names to DbType and falls
 * back to inspecting a sample value when the name is unknown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;

namespace ElveBex.DraroTro
{
    public class ZenviVoAccessDbProvider : ZenviVoIDbProvider
    {
        public DbConnection CreateConnection(string connectionString)
        {
            // The connection is returned unopened; opening and disposing it is left to the caller.
            return new OleDbConnection(connectionString);
        }

        public DbParameter CreateParameter()
        {
            return new OleDbParameter();
        }

        public string BuildConnectionString(string databaseFilePath)
        {
            // The file path is appended as-is after the data source key, so the result is only the
            // provider and data source pair with no other options.
            return "provider=Microsoft.ACE.OLEDB.12.0;" + "data source=" + databaseFilePath;
        }

        public string TransformSql(string sql)
        {
            // Access SQL is passed through unchanged; this hook exists so other providers can
            // rewrite statements.
            return sql;
        }

        public int IsObjectExists(DbConnection connection, string objectType, string objectName, out bool isExists, out string errMessage)
        {
            int retCode = 0;
            errMessage = null;
            isExists = false;

            try
            {
                // A null connection is not an error here: it returns 0 with isExists left false.
                if (connection == null)
                {
                    return retCode;
                }

                // The "Tables" restriction order is catalog, schema, table name, table type, so
                // objectType filters by kind (for example TABLE or VIEW) and objectName by exact
                // name.
                using (DataTable schemaTable = connection.GetSchema("Tables", new string[] { null, null, objectName, objectType }))
                {
                    isExists = schemaTable != null && schemaTable.Rows.Count > 0;
                }
            }
            catch (Exception ex)
            {
                retCode = 1001;
                errMessage = ex.Message;
            }

            return retCode;
        }

        public List<string> GetTableColumns(DbConnection connection, string tableName, out string errMessage)
        {
            errMessage = null;
            var columns = new List<string>();

            try
            {
                // The OLE DB schema API is only available on OleDbConnection, so any other
                // connection type fails here and ends up as errMessage with a null result.
                OleDbConnection oleDbConnection = connection as OleDbConnection;
                if (oleDbConnection == null)
                {
                    throw new InvalidOperationException("Для получения структуры таблицы Access ожидалось OleDbConnection.");
                }

                if (string.IsNullOrWhiteSpace(tableName))
                {
                    // A blank table name yields an empty list, not null, so callers can tell it
                    // apart from a failure.
                    return columns;
                }

                using (DataTable schemaTable = oleDbConnection.GetOleDbSchemaTable(
                    OleDbSchemaGuid.Columns,
                    new object[] { null, null, tableName, null }))
                {
                    // Without a COLUMN_NAME column there is nothing to read, so an empty list is
                    // returned rather than an error.
                    if (schemaTable == null || !schemaTable.Columns.Contains("COLUMN_NAME"))
                    {
                        return columns;
                    }

                    // Sorting by ORDINAL_POSITION gives columns in definition order; the empty
                    // filter string selects every row.
                    DataRow[] rows = schemaTable.Columns.Contains("ORDINAL_POSITION")
                        ? schemaTable.Select(string.Empty, "ORDINAL_POSITION ASC")
                        : schemaTable.Select();

                    foreach (DataRow row in rows)
                    {
                        string columnName = Convert.ToString(row["COLUMN_NAME"]);
                        if (!string.IsNullOrWhiteSpace(columnName))
                        {
                            columns.Add(columnName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                // Returning null, unlike the empty list used for the no-data cases, signals that
                // an exception occurred.
                return null;
            }

            return columns;
        }

        public int FillDataTable(DbConnection connection, string sqlText, DataTable dataTable, out string errMessage)
        {
            int retCode = 0;
            errMessage = null;

            try
            {
                // A non-OleDb connection makes the cast throw, which is caught and reported as a
                // database error; Fill opens and closes the connection itself if it was closed.
                using (OleDbDataAdapter adapter = new OleDbDataAdapter(sqlText, (OleDbConnection)connection))
                {
                    adapter.Fill(dataTable);
                }
            }
            catch (Exception ex)
            {
                retCode = 1100;
                errMessage = "Ошибка БД: " + ex.Message;
            }

            return retCode;
        }

        public int FillDataSet(DbConnection connection, string sqlText, DataSet dataSet, string tableName, out string errMessage)
        {
            int retCode = 0;
            errMessage = null;

            try
            {
                using (OleDbDataAdapter adapter = new OleDbDataAdapter(sqlText, (OleDbConnection)connection))
                {
                    // Rows go into the named table of the DataSet, so repeated calls with the same
                    // name add to one table.
                    adapter.Fill(dataSet, tableName);
                }
            }
            catch (Exception ex)
            {
                retCode = 1100;
                errMessage = "Ошибка БД: " + ex.Message;
            }

            return retCode;
        }

        public int UpdateDataSet(DbConnection connection, string sqlText, DataSet dataSet, string tableName, out string errMessage)
        {
            int retCode = 0;
            errMessage = null;

            try
            {
                using (OleDbDataAdapter adapter = new OleDbDataAdapter(sqlText, (OleDbConnection)connection))
                using (OleDbCommandBuilder builder = new OleDbCommandBuilder(adapter))
                {
                    // Only rows whose RowState marks them as changed in the named table are
                    // written back.
                    adapter.Update(dataSet, tableName);
                }
            }
            catch (Exception ex)
            {
                retCode = 1100;
                errMessage = "Ошибка БД: " + ex.Message;
            }

            return retCode;
        }

        public DbType GetDbType(string fieldType)
        {
            return GetDbType(fieldType, null);
        }

        public DbType GetDbType(string fieldType, object val)
        {
            // Names are trimmed and upper-cased, so " long " becomes LONG and maps to Int32,
            // matching the 32-bit Access Long type.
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
                case "LONG":
                    return DbType.Int32;
                case "BIGINT":
                case "LARGE_NUMBER":
                case "LARGENUMBER":
                    return DbType.Int64;
                case "SINGLE":
                case "FLOAT":
                    return DbType.Single;
                case "DOUBLE":
                    return DbType.Double;
                case "DECIMAL":
                case "NUMERIC":
                case "CURRENCY":
                case "MONEY":
                    return DbType.Decimal;
                case "BOOL":
                case "BOOLEAN":
                case "YESNO":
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
                    // Unrecognised or empty type names are resolved from the value instead.
                    return GetDbTypeByValue(val);
            }
        }

        private DbType GetDbTypeByValue(object val)
        {
            // With no usable value the type defaults to String.
            if (val == null || val == DBNull.Value)
            {
                return DbType.String;
            }

            Type valueType = val.GetType();

            // Types are compared exactly, so only these primitive types match; anything else, such
            // as Guid or byte[], falls through to String.
            if (valueType == typeof(byte)) return DbType.Byte;
            if (valueType == typeof(short)) return DbType.Int16;
            if (valueType == typeof(int)) return DbType.Int32;
            if (valueType == typeof(long))
            {
                long longValue = (long)val;
                // A long that fits in 32 bits is sent as Int32: 5L gives Int32, while 3000000000L
                // exceeds int.MaxValue and gives Int64.
                return (longValue >= int.MinValue && longValue <= int.MaxValue) ? DbType.Int32 : DbType.Int64;
            }
            if (valueType == typeof(float)) return DbType.Single;
            if (valueType == typeof(double)) return DbType.Double;
            if (valueType == typeof(decimal)) return DbType.Decimal;
            if (valueType == typeof(bool)) return DbType.Boolean;
            if (valueType == typeof(DateTime)) return DbType.DateTime;

            return DbType.String;
        }
    }
}
