using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Объект-менеджер внешних БД для текущего листа МодульМодели.
    /// В данные момент, параметры соединений находятся в свойствах книги МодульМодели.
    /// </summary>
    public class ZenviVoExternalDB
    {
        /// <summary>
        /// Коллекция открытых соединений с внешней БД.
        /// </summary>
        public Dictionary<string, ZenviVoDBConnection> DBConnections { get; set; } =
            new Dictionary<string, ZenviVoDBConnection>();


        /// <summary>
        /// Открывает соединение и возвращает его, если ошибок нет. Если соединение было уже открыто, то возвращает уже существующее
        /// </summary>
        /// <param name="DBCode">Код соединения</param>
        /// <param name="Prgsbar">Контроллер показа ProgressBar</param>
        /// <param name="ErrCode">Код ошибки<para>0 - Все ок</para><para> 9999 - действие прервано пользователем</para><para>
        /// &lt; 1000 -  внутренняя ошибка метода </para><para>
        /// 1000  - при создании скриптов</para><para>
        /// 1001  - соединения</para></param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns></returns>
        public System.Data.IDbConnection OpenDB(string DBCode, ZENVIVOProgressBar Prgsbar, out int ErrCode, out string ErrMessage)
        {
            ErrMessage = null;
            int i;
            // FindIndex takes the first match, so when codes are duplicated only the first
            // parameter set is used.
            if (DBCode != null && (i = Globals.ThisAddIn.ClntParameters.DBConParameters.FindIndex(db => DBCode.Equals(db.DBCode))) >= 0)
                return Globals.ThisAddIn.ClntParameters.DBConParameters[i].OpenDB(DBConnections, Prgsbar, out ErrCode, out ErrMessage);
            else
            {
                // A null or unknown code yields null and 9048, and nothing is registered in
                // DBConnections.
                ErrMessage = "Отсутствует описание соединения с БД для '" + DBCode + "'";
                ErrCode = 9048;
                return null;
            }
        }

        /// <summary>
        /// Закрывает соединение с БД, если оно существует и открыто
        /// </summary>
        /// <param name="DBCode">Код соединения</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para>NB. В случае возникшей ошибки, к существующему тексту сообщения будет добавлен новый</param>
        /// <returns>0 - все Ок<para /> 1001 - Ошибка при закрытии соединения</returns>
        public int CloseDB(string DBCode, ref string ErrMessage)
        {
            int ErrCode = 0;
            ZenviVoDBConnection DBCon = null;
            // A null code, an unregistered code or an entry already marked closed returns 0 and
            // leaves ErrMessage unchanged.
            if (DBCode != null && DBConnections.TryGetValue(DBCode, out DBCon)
                && DBCon.IsOpen)
            {
                if (DBCon != null && DBCon.DBConnection != null)
                {
                    bool isSuccess = false;
                    int Itr = 0;
                    // Up to three attempts, one second apart. Failures on the first two attempts
                    // only append their text to ErrMessage; ErrCode becomes 1001 only when the
                    // third attempt fails. So a close that succeeds on the second or third attempt
                    // returns 0 with a non-null ErrMessage.
                    while (!isSuccess && Itr < 3)
                    {
                        try
                        {
                            switch (DBCon.TypeDB)
                            {
                                case "MSAccess12.0":
                                    ((System.Data.OleDb.OleDbConnection)DBCon.DBConnection).Close();
                                    if ((System.Data.OleDb.OleDbConnection)DBCon.DBConnection != null) ((System.Data.OleDb.OleDbConnection)DBCon.DBConnection).Dispose();
                                    break;
                                case "MSSQL":
                                    ((System.Data.SqlClient.SqlConnection)DBCon.DBConnection).Close();
                                    if ((System.Data.SqlClient.SqlConnection)DBCon.DBConnection != null) ((System.Data.SqlClient.SqlConnection)DBCon.DBConnection).Dispose();
                                    break;
                                case "PostgreSQL":
                                    ((NpgsqlConnection)DBCon.DBConnection).Close();
                                    if ((NpgsqlConnection)DBCon.DBConnection != null) ((NpgsqlConnection)DBCon.DBConnection).Dispose();
                                    break;
                                case "SQLite":
                                    SqliteConnection conn = ((SqliteConnection)DBCon.DBConnection);
                                    ((System.Data.Common.DbConnection)conn).Close();
                                    // ClearPool removes the pooled connections for this connection
                                    // string, so the pool does not keep the database file open
                                    // after the close.
                                    SqliteConnection.ClearPool(conn);
                                    if (conn != null) conn.Dispose();
                                    break;
                            }
                            isSuccess = true;
                        }
                        catch (Exception ex)
                        {
                            // Itr is 0 or 1 on the first two attempts and 2 on the last.
                            if (Itr <= 1)
                            {
                                // New text is appended on a new line, so any text the caller
                                // passed in is kept.
                                ErrMessage = string.IsNullOrEmpty(ErrMessage) ? ex.Message : ErrMessage = ErrMessage + Environment.NewLine + ex.Message;
                                //Пробуем закрыть соединение еще раз
                                System.Threading.Thread.Sleep(1000);
                            }
                            else
                            {
                                ErrCode = 1001;
                                ErrMessage = string.IsNullOrEmpty(ErrMessage) ? ex.Message : ErrMessage = ErrMessage + Environment.NewLine + ex.Message;
                            }
                        }
                        Itr++;
                    }
                    // The entry is marked closed and its connection dropped even after three
                    // failed attempts. The entry itself stays in DBConnections with its cached
                    // password, so a later OpenDB for the same code reuses it without asking for a
                    // login again.
                    DBCon.IsOpen = false;
                    DBCon.DBConnection = null;
                }
            }
            return ErrCode;
        }

        /// <summary>
        /// Выполнить не запрос
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <param name="SQL">Текст запроса</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns>0 - все ОК <para>1001 - ошибка при выполнении запроса</para></returns>
        public int RunSQL(string DBCode, string SQL, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;
            // This and the methods below only forward to the entry registered under DBCode, and
            // return 1015 when there is none. IsOpen is not checked here; an entry exists after
            // OpenDB or TryGetDBConnection, even if it was never opened. A null DBCode makes
            // Dictionary.TryGetValue throw ArgumentNullException instead of returning 1015.
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
                return DBCon.RunSQL(SQL, out ErrMessage);
            else
            {
                ErrCode = 1015;
                ErrMessage = "Неверный код БД";
            }
            return ErrCode;

        }

        /// <summary>
        /// Узнаем наличие таблицы в схеме данных.
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <param name="TableName">Имя таблицы</param>
        /// <param name="IsExists">Результат проверки</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns>0 - все Ок<para>1001 - ошибка при выполнении запроса</para></returns>
        public int TableExist(string DBCode, string TableName, out bool IsExists, out string ErrMessage)
        {
            int ErrCode = 0;
            IsExists = false;
            ErrMessage = null;
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
                return DBCon.TableExist(TableName, out IsExists, out ErrMessage);
            else
            {
                ErrCode = 1015;
                ErrMessage = "Неверный код БД";
            }
            return ErrCode;
        }

        /// <summary>
        /// Узнаем наличие views в схеме данных.
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <param name="ViewName">Имя view</param>
        /// <param name="IsExists">Результат проверки</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns>0 - все Ок<para>1001 - ошибка при выполнении запроса</para></returns>
        public int ViewExist(string DBCode, string ViewName, out bool IsExists, out string ErrMessage)
        {
            int ErrCode = 0;
            IsExists = false;
            ErrMessage = null;
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
                return DBCon.ViewExist(ViewName, out IsExists, out ErrMessage);
            else
            {
                ErrCode = 1015;
                ErrMessage = "Неверный код БД";
            }
            return ErrCode;
        }


        /// <summary>
        /// Узнаем наличие поля в таблице.
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <param name="TableName">Имя таблицы</param>
        /// <param name="ColumnName">Имя колонки</param>
        /// <param name="IsExists">Результат проверки</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns>0 - все Ок<para>1001 - ошибка при выполнении запроса</para></returns>
        public int TableColumnExist(string DBCode, string TableName, string ColumnName, out bool IsExists, out string ErrMessage)
        {
            int ErrCode = 0;
            IsExists = false;
            ErrMessage = null;
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
                return DBCon.TableColumnExist(TableName, ColumnName, out IsExists, out ErrMessage);
            else
            {
                ErrCode = 1015;
                ErrMessage = "Неверный код БД";
            }
            return ErrCode;
        }

        /// <summary>
        /// Создать таблицу исходных данных в БД
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <param name="TableName">Имя таблицы</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns>0 - все Ок<para>1001 - ошибка при выполнении запроса</para></returns>
        public int CreateDtTableBase(string DBCode, string TableName, out string ErrMessage)
            => CreateDtTableBase(DBCode, TableName, "VrCode", "ScenCode", "AreaCode", "TaskActionCode", out ErrMessage);

        /// <summary>
        /// Создать таблицу исходных данных в БД
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <param name="TableName">Имя таблицы</param>
        /// <param name="VersionFieldName">Имя колонки с описанием версии бюджета</param>
        /// <param name="ScenarioFieldName">Имя колонки со сценарием</param>
        /// <param name="AreaFieldName">Имя колонки с оченкой области</param>
        /// <param name="TaskActionFieldName">Имя колонки с описанием действия</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns>0 - все Ок<para>1001 - ошибка при выполнении запроса</para></returns>
        public int CreateDtTableBase(string DBCode, string TableName, string VersionFieldName, string ScenarioFieldName, string AreaFieldName, string TaskActionFieldName, out string ErrMessage)
        {
            ErrMessage = null;
            // Reached directly or through the short overload, which passes the column names
            // VrCode, ScenCode, AreaCode and TaskActionCode.
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
                return DBCon.CreateDtTableBase(TableName, VersionFieldName, ScenarioFieldName, AreaFieldName, TaskActionFieldName, out ErrMessage);
            else
            {
                ErrMessage = "Неверный код БД";
                return 1015;
            }
        }


        /// <summary>
        /// Создание таблицы в базе данных
        /// </summary>
        /// <param name="TableName">Имя таблицы</param>
        /// <param name="ColumnDefinitions">Описание полей. Массив должен содержать колонки в том порядке, в котором необходимо создавать.</param>
        /// <param name="SQL_cmds">Массив с SQL командами, которые дополнительно необходимо выполнить после создания таблицы</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns>0 - все Ок<para /> 1016 - Не определен тип столбца<para /> 1017 - Не определен тип столбца индекса<para /> 1018 - Ошибка при создании таблицы<para /></returns>
        public int CreateTable(string DBCode, string TableName, string[] ColumnDefinitions, string[] SQL_cmds, out string ErrMessage)
        {
            ErrMessage = null;
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
                return DBCon.CreateTable(TableName, ColumnDefinitions, SQL_cmds, out ErrMessage);
            else
            {
                ErrMessage = "Неверный код БД";
                return 1015;
            }

        }

        /// <summary>
        /// Функция создает атрибут таблицы
        /// </summary>
        /// <param name="TableName">Имя таблицы</param>
        /// <param name="TableColumn">Параметр атрибута</param>
        /// <param name="IsIndex">Атрибут является индексом таблица</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns></returns>
        public int CreateTableColumn(string DBCode, string TableName, (string ColName, string ColType, bool CanBeNull) TableColumn, out string ErrMessage, bool IsIndex = false)
        {
            int ErrCode = 0;
            ErrMessage = null;
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
            {
                return DBCon.CreateTableColumn(TableName, TableColumn, out ErrMessage, IsIndex);
            }
            else
            {
                ErrCode = 1015;
                ErrMessage = "Неверный код БД";
            }
            return ErrCode;
        }

        /// <summary>
        /// Удаление строк из таблицы по условиям фильтрации
        /// </summary>
        /// <param name="FModel">Описание модели</param>
        /// <param name="DBCode">Код БД</param>
        /// <param name="ScenCode">Сценарий</param>
        /// <param name="TskActn">Действие для операции</param>
        /// <param name="AreaSet">Вериия бюджета+Область даных+Статус записи таблицы</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns>0 - все Ок<para>1001 - Ошибка при создании таблицы</para><para> 1002 - Ошибка при вставке новых данных</para></returns>
        public int DeleteRecordsDtTable(ZenviVoFullModel FModel, string DBCode, string ScenCode, ZenvivoTaskAction TskActn, (string VrCode, string AreaCode, string StateSet) AreaSet, out string ErrMessage)
        {
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
            {
                return DBCon.DeleteRecordsDtTable(FModel, ScenCode, TskActn, AreaSet, out ErrMessage);
            }
            else
            {
                ErrMessage = "Неверный код БД";
                return 1015;
            }
        }

        /// <summary>
        /// Сохраняет DataTable в БД
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <param name="TableName">Имя таблицы</param>
        /// <param name="SQL_Select">SQL-скрипт для получения структуры таблицы. Этот скрипт используется для создания DataAdapter</param>
        /// <param name="DtTable">DataTable</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns></returns>
        public int DtSaveDB(string DBCode, string TableName, string SQL_Select, System.Data.DataTable DtTable, out string ErrMessage)
        {
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
            {
                return DBCon.DtSaveDB(TableName, SQL_Select, DtTable, out ErrMessage);
            }
            else
            {
                ErrMessage = "Неверный код БД";
                return 1015;
            }
        }

        public int DtLoadDB(ZenvivoTaskAction TskActn, ZenviVoDicValue Version, string ScenCode, (string VarDimName, string VarDimCode) WrkBkDimVal, out List<string> Columns, out List<object[]> Data, out string ErrMessage)
        {
            // Columns and Data stay null when the code is unknown.
            Columns = null;
            Data = null;
            int ErrCode;
            // Unlike the other methods, the database code is taken from the task action rather
            // than passed in.
            string DBCode = TskActn.DtDbConnectionCode;
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
            {
                ErrCode = DBCon.DtLoadDB(TskActn, Version, ScenCode, WrkBkDimVal, out Columns, out Data, out ErrMessage);
            }
            else
            {
                ErrCode = 1015;
                ErrMessage = "Неверный код БД";
            }
            return ErrCode;
        }

        /// <summary>
        /// Метод загружает данные из БД
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <param name="Sql">SQL-скрипт для получения данных</param>
        /// <param name="TableName">Имя таблицы</param>
        /// <param name="ResDataSet">Результирующий DataSet</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <param name="First">Количество первых строк</param>
        /// <returns>0 - все Ок<para>9999 - операция отменена пользователем (Server Dismissed)</para></returns>
        public int GetSqlTableSet(string DBCode, string Sql, string TableName, out System.Data.DataSet ResDataSet, out string ErrMessage, int First = -1)
        {
            // ResDataSet stays null when the code is unknown.
            ResDataSet = null;
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
            {
                return DBCon.GetSqlTableSet(Sql, TableName, out ResDataSet, out ErrMessage, First);
            }
            else
            {
                ErrMessage = "Неверный код БД";
                return 1015;
            }
        }

        /// <summary>
        /// Вставляет строку в таблицу, и получает идентифкатор новой записи
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <param name="TableName">Таблица БД</param>
        /// <param name="FldVals">Набор полей и значений для обновления в формате (Имя поля, Тип поля, Значение для обновления)</param>
        /// <param name="Value">Идентификатор новой записи</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns>0 - Все ок<para /> 1001 - ошибка при выполнении запроса</returns>
        public int InsertRowReturnValue(string DBCode, string TableName, List<(string
                                        FldName, string FldType, object FldVal)> FldVals, out object Value, out string ErrMessage)
        {
            int ErrCode = 0;
            // Value stays null when the code is unknown.
            Value = null;
            ErrMessage = null;
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
            {
                ErrCode = DBCon.SqlInsertRowReturnValue(TableName, FldVals, out Value, out ErrMessage);
            }
            else
            {
                ErrCode = 1015;
                ErrMessage = "Неверный код БД";
            }
            return ErrCode;
        }

        /// <summary>
        /// Возвращает признак открытой БД
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <returns></returns>
        public bool IsOpen(string DBCode) => (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon) && DBCon.IsOpen);

        /// <summary>
        /// Обновить строки таблицы
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <param name="TableName">Таблица БД</param>
        /// <param name="FldUpdVals">Набор полей и значений для обновления в формате (Имя поля, Тип поля, Значение для обновления)</param>
        /// <param name="FldFltsVals">Набор полей и значений для условия в формате (Имя поля, Тип поля, Значение для обновления)</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns>0 - Все ок<para /> 1001 - ошибка при выполнении запроса</returns>
        public int UpdateRow(string DBCode, string TableName, List<(string FldName, string FldType, object FldVal)> FldUpdVals, List<(string FldName, string FldType, object FldVal)> FldFltsVals, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
            {
                return DBCon.SqlUpdateRow(TableName, FldUpdVals, FldFltsVals, out ErrMessage);
            }
            else
            {
                ErrCode = 1015;
                ErrMessage = "Неверный код БД";
            }
            return ErrCode;
        }

        /// <summary>
        /// Начать транзакцию
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns>0 - Все ок<para /> 1001 - неизвестная ошибка<para /> 1002 - Указанная БД не открыта</returns>
        public int BeginTransaction(string DBCode, out string ErrMessage)
        {
            ErrMessage = null;
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
                return DBCon.BeginTransaction(out ErrMessage);
            else
            {
                ErrMessage = "Неверный код БД";
                return 1015;
            }

        }
        /// <summary>
        /// Подтвердить транзакцию
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns>0 - Все ок<para /> 1001 - неизвестная ошибка<para /> 1002 - Указанная БД не открыта</returns>
        public int CommitTransaction(string DBCode, out string ErrMessage)
        {
            ErrMessage = null;
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
                return DBCon.CommitTransaction(out ErrMessage);
            else
            {
                ErrMessage = "Неверный код БД";
                return 1015;
            }
        }

        /// <summary>
        /// Отмена транзакции
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns>0 - Все ок<para /> 1001 - ошибка при выполнении запроса<para /> 1002 - Указанная БД не открыта</returns>
        public int RollbackTransaction(string DBCode, out string ErrMessage)
        {
            ErrMessage = null;
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
                return DBCon.RollbackTransaction(out ErrMessage);
            else
            {
                ErrMessage = "Неверный код БД";
                return 1015;
            }
        }

        /// <summary>
        /// Проверяет таблицу по критериям.
        /// </summary>
        /// <param name="TableName">Таблица БД</param>
        /// <param name="Columns">
        /// <para>Набор параметров для проверки</para>
        /// <para>1. ColumnName - имя столбца в таблице.</para>
        /// <para>2. ColumnType - тип стобца, если String.Empty, то тип определяться не будет, иначе может возникнуть ошибка при создании SQL-скрипта проверки.</para>
        /// <para>3. CheckColumnType - Принзнак необходимости проверки типа столбца.</para>
        /// <para>Если присутствует в таблице, и не задено проверять тип столбца, то столбец просто проверить на наличие в таблице.</para>
        /// </param>
        /// <param name="CheckMessages">Сообщения. Если пусто, то ошибок нет</param>
        /// <param name="ErrMessage">Текст сообщения об ошибке<para>Null - все ОК</para></param>
        /// <returns>0 - Все ок<para /> 1001 - ошибка при выполнении запроса<para /> 1002 - Указанная БД не открыта<para /></returns>
        public int CheckTableColumns(string DBCode, string TableName, List<(string ColName, string ColType, bool CheckColType)> Columns, out List<string> CheckMessages, out string ErrMessage)
        {
            CheckMessages = null;
            ErrMessage = null;
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
                return DBCon.CheckTableColumns(TableName, Columns, out CheckMessages, out ErrMessage);
            else
            {
                ErrMessage = "Неверный код БД";
                return 1015;
            }
        }

        /// <summary>
        /// Возвращает текст с типом столбца для указанной БД
        /// </summary>
        /// <param name="DBCode">Код БД</param>
        /// <param name="TypeName">Имя столбца</param>
        /// <returns>Текст с типом столбца для указанной БД<para /> Если для указанного DBCode не определена БД, то вернется исходный TypeName</returns>
        public string GetDbColumnType(string DBCode, string TypeName)
        {
            // An unknown code returns TypeName unchanged. IsOpen is not checked here.
            if (DBConnections.TryGetValue(DBCode, out ZenviVoDBConnection DBCon))
                return DBCon.MapColumnType(TypeName);
            else
                return TypeName;
        }

        /// <summary>
        /// Creates a standalone SQLite file; nothing is registered in DBConnections under any code.
        /// </summary>
        public int SQLiteCreateDatabase(string dbPath, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;
            try
            {
                // An existing file is never opened or overwritten; 1050 is returned instead.
                if (!System.IO.File.Exists(dbPath))
                {
                    // This connection string opens in the default read-write-create mode, so
                    // opening it creates the missing file.
                    using (SqliteConnection conn = new SqliteConnection("Data Source=" + dbPath + ";"))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            // SQLite writes nothing to a new database until it has content.
                            // Creating this table makes the file a complete database instead of an
                            // empty one.
                            cmd.CommandText = "CREATE TABLE IF NOT EXISTS MSHINFO (INFO VARCHAR(255) NULL);";
                            cmd.ExecuteNonQuery();
                        }
                        conn.Close();
                    }
                }
                else
                {
                    ErrCode = 1050;
                    ErrMessage = "Файл БД SQLite уже существует";
                }
            }
            catch (SqliteException ex)
            {
                // A SqliteException and any other failure, such as a bad path, are both reported
                // as 1051 with the exception text appended.
                ErrCode = 1051;
                ErrMessage = "Ошибка создания файла БД SQLite: " + ex.Message;
            }
            catch (Exception ex)
            {
                ErrCode = 1051;
                ErrMessage = "Ошибка создания файла БД SQLite: " + ex.Message;
            }
            return ErrCode;
        }

        /// <summary>
        /// Создает соединение с БД, если не было открыто.
        /// </summary>
        /// <param name="DBCode"></param>
        /// <param name="DBConnection"></param>
        /// <returns></returns>
        public bool TryGetDBConnection(string DBCode, out ZenviVoDBConnection DBConnection)
        {
            bool res = false;
            DBConnection = null;
            // A null or empty code returns false. A code already in DBConnections returns true
            // with that entry, whether it is open or not.
            if (!string.IsNullOrEmpty(DBCode) && !(res = DBConnections.TryGetValue(DBCode, out DBConnection)))
            {
                // The first match wins, as in OpenDB.
                int i = Globals.ThisAddIn.ClntParameters.DBConParameters.FindIndex(db => DBCode.Equals(db.DBCode));
                // Without matching parameters nothing is registered and false is returned.
                if (i >= 0)
                {
                    // The new entry is registered but not opened. A later OpenDB for this code
                    // finds and opens this same entry.
                    DBConnection = Globals.ThisAddIn.ClntParameters.DBConParameters[i].NewDBConnection();
                    DBConnections[DBCode] = DBConnection;
                    res = true;
                }
            }
            return res;
        }

    }

}
