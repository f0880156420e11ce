/*
 * Defines the contract through which repository code reaches its database. It opens connections,
 * adapts SQL text, inspects schema and moves rows between SQL and ADO.NET DataTable/DataSet
 * objects. Operations that touch an open connection return an int and report an error text through
 * an out parameter.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Доступ к БД репозитория: MShSQLiteDbProvider (SQLite) и ZenviVoAccessDbProvider (MS Access).
    /// Выдает ZenviVoDbProviderFactory.
    /// </summary>
    public interface MShIDbProvider
    {
        DbConnection CreateConnection(string connectionString);
        DbParameter CreateParameter();
        string BuildConnectionString(string databaseFilePath);
        string TransformSql(string sql);
        int IsObjectExists(DbConnection connection, string objectType, string objectName, out bool isExists, out string errMessage);
        List<string> GetTableColumns(DbConnection connection, string tableName, out string errMessage);
        int FillDataTable(DbConnection connection, string sqlText, DataTable dataTable, out string errMessage);
        int FillDataSet(DbConnection connection, string sqlText, DataSet dataSet, string tableName, out string errMessage);
        int UpdateDataSet(DbConnection connection, string sqlText, DataSet dataSet, string tableName, out string errMessage);
        DbType GetDbType(string fieldType);
        /// <summary>
        /// The second overload also receives a value along with the field type name.
        /// </summary>
        DbType GetDbType(string fieldType, object val);
    }
}
