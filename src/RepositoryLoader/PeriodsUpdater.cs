/*
 * Maintains a calendar in the repository database: the tables Periods, PeriodsLang, Days and
 * DaysLang, plus the views PeriodsLd and DaysLD, filled for a range of whole years. The public
 * refresh methods check their input and pass a core routine to ExecuteRepositoryOperation. That
 * method opens the database, sets the shared connection, transaction, engine and provider fields,
 * runs the routine inside one transaction, then commits or rolls back before closing. Every helper
 * builds its commands from those fields, so the helpers work only while such an operation is
 * running. Separately, the year range is stored as JSON in a model config value and read back into
 * the same fields.
 */
using ElveBex.DraroTro;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace ElveBex.RepositoryLoader
{
    /// <summary>
    /// An instance keeps the connection and transaction of the running operation in its fields, so
    /// all helpers called during one operation share them.
    /// </summary>
    public class PeriodsUpdater
    {
        /// <summary>
        /// First year of the range; it is public, so JsonConvert writes it into the saved config
        /// and PeriodsUpdaterLoad reads it back.
        /// </summary>
        public int YearFirst;
        /// <summary>
        /// Last year of the range, saved and loaded together with YearFirst.
        /// </summary>
        public int YearLast;
        private const string PeriodsUpdateParametersConfigName = "PeriodsUpdateParameters"; // последние параметры обновления Периодов/Дней
        /// <summary>
        /// Set by ExecuteRepositoryOperation from OpenDB and cleared in its finally block;
        /// CreateRepositoryCommand and the non-SQLite branch of IsObjectExists read it.
        /// </summary>
        private DbConnection RepositoryConnection;
        /// <summary>
        /// Transaction attached to every command made by CreateRepositoryCommand; it is null
        /// outside an operation and after commit or rollback.
        /// </summary>
        private DbTransaction RepositoryTransaction;
        /// <summary>
        /// Engine of the open repository; it decides the placeholder style, the SQL column types
        /// and how object existence is checked.
        /// </summary>
        private MShDbEngine DbEngine;
        /// <summary>
        /// Provider built from DbEngine; it supplies parameters, the DbType mapping and
        /// TransformSql.
        /// </summary>
        private MShIDbProvider DbProvider;
        /// <summary>
        /// Target columns of Periods; EnsureCalendarTable creates the table from this list or adds
        /// any of these columns that are missing. The insert does not use this list: its own field
        /// order in CreatePeriodsInsertCommand must stay in step with the indexes in
        /// ReplaceCalendarPeriod.
        /// </summary>
        private static readonly CalendarColumnDefinition[] PeriodsTableColumns = new CalendarColumnDefinition[]
        {
            new CalendarColumnDefinition("PeriodCode", "TEXT"),
            new CalendarColumnDefinition("PeriodShName", "TEXT"),
            new CalendarColumnDefinition("PeriodLngName", "TEXT"),
            new CalendarColumnDefinition("PeriodStartDay", "LONG"),
            new CalendarColumnDefinition("PeriodEndDay", "LONG"),
            new CalendarColumnDefinition("PeriodLevel", "LONG"),
            new CalendarColumnDefinition("PeriodParent", "TEXT"),
            new CalendarColumnDefinition("PeriodSortNumb", "LONG"),
            new CalendarColumnDefinition("PeriodParent2", "TEXT"),
            new CalendarColumnDefinition("PeriodSortNumb2", "LONG"),
            new CalendarColumnDefinition("PeriodParent3", "TEXT"),
            new CalendarColumnDefinition("PeriodSortNumb3", "LONG"),
            new CalendarColumnDefinition("PeriodFirstMonthY", "TEXT"),
            new CalendarColumnDefinition("PeriodLastMonthY", "TEXT"),
            new CalendarColumnDefinition("PeriodsSortLoading", "LONG"),
            new CalendarColumnDefinition("PeriodMonthNum", "LONG"),
            new CalendarColumnDefinition("PeriodQDays", "LONG"),
        };
        /// <summary>
        /// Language rows of Periods, keyed by PeriodCode and LangCode; the PeriodsLd view takes its
        /// name columns from here.
        /// </summary>
        private static readonly CalendarColumnDefinition[] PeriodsLangTableColumns = new CalendarColumnDefinition[]
        {
            new CalendarColumnDefinition("PeriodCode", "TEXT"),
            new CalendarColumnDefinition("LangCode", "TEXT"),
            new CalendarColumnDefinition("PeriodShName", "TEXT"),
            new CalendarColumnDefinition("PeriodLngName", "TEXT"),
        };
        /// <summary>
        /// Target columns of Days; DayCode holds the day count from DateToAccessSerial, and Day1C
        /// holds the yyyymmdd number built in InsertCalendarDays.
        /// </summary>
        private static readonly CalendarColumnDefinition[] DaysTableColumns = new CalendarColumnDefinition[]
        {
            new CalendarColumnDefinition("DayCode", "LONG"),
            new CalendarColumnDefinition("DayShName", "TEXT"),
            new CalendarColumnDefinition("DayLngName", "TEXT"),
            new CalendarColumnDefinition("DayDay", "LONG"),
            new CalendarColumnDefinition("DayMonth", "LONG"),
            new CalendarColumnDefinition("DayYear", "LONG"),
            new CalendarColumnDefinition("StartName", "TEXT"),
            new CalendarColumnDefinition("DayWeek", "LONG"),
            new CalendarColumnDefinition("Day1C", "LONG"),
        };
        /// <summary>
        /// Language rows of Days, joined to Days by DayCode in the DaysLD view.
        /// </summary>
        private static readonly CalendarColumnDefinition[] DaysLangTableColumns = new CalendarColumnDefinition[]
        {
            new CalendarColumnDefinition("DayCode", "LONG"),
            new CalendarColumnDefinition("LangCode", "TEXT"),
            new CalendarColumnDefinition("DayShName", "TEXT"),
            new CalendarColumnDefinition("DayLngName", "TEXT"),
        };
        /// <summary>
        /// Indexed by month minus one, so March (3) reads index 2; used in the short names of month
        /// periods.
        /// </summary>
        private static readonly string[] MonthShortNames = new string[]
        {
            "Янв", "Фев", "Мар", "Апр", "Май", "Июн", "Июл", "Авг", "Сен", "Окт", "Ноя", "Дек"
        };
        /// <summary>
        /// Full month names used for PeriodLngName of month periods, indexed by month minus one.
        /// </summary>
        private static readonly string[] MonthLongNames = new string[]
        {
            "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь"
        };
        /// <summary>
        /// Lowercase short month names used in day short names such as 05.мар.24.
        /// </summary>
        private static readonly string[] MonthDayShortNames = new string[]
        {
            "янв", "фев", "мар", "апр", "май", "июн", "июл", "авг", "сен", "окт", "ноя", "дек"
        };
        /// <summary>
        /// Genitive month names used in day long names such as 5 марта 2024 г.
        /// </summary>
        private static readonly string[] MonthGenitiveNames = new string[]
        {
            "января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря"
        };
        /// <summary>
        /// Writes this instance as JSON into the model config value named by
        /// PeriodsUpdateParametersConfigName. It returns the save call's own code, or 1001 with the
        /// exception text if serialization or the call throws.
        /// </summary>
        public int PeriodsUpdaterSave(out string ErrMessage)
        {
            ErrMessage = null; // Сообщение об ошибке сохранения
            try
            {
                // Newtonsoft serializes public fields, here YearFirst and YearLast; the private
                // connection state is not written.
                string updaterStr = JsonConvert.SerializeObject(this);
                return Globals.ThisAddIn.Loader.ModelConfigValueSaveOpn(PeriodsUpdateParametersConfigName,
                    updaterStr, out ErrMessage);
            }
            catch (Exception SaveError)
            {
                ErrMessage = SaveError.Message;
                return 1001;
            }
        }
        /// <summary>
        /// Reads the saved JSON and copies its years into this instance; the years stay unchanged
        /// when nothing is stored or deserialization yields null. The database is opened only if it
        /// was closed, and finally closes it only in that case, so a connection the caller already
        /// had open stays open.
        /// </summary>
        public int PeriodsUpdaterLoad(out string ErrMessage)
        {
            // Загрузить параметры (интервал лет) для обновления справочников Периоды/Дни из БД 
            int ResultErr = 0; // Код ошибки выполнения
            ErrMessage = null; // Сообщение об ошибке выполнения
            bool DbWasOpen = Globals.ThisAddIn.Loader.IsOpen; // признак, что БД уже была открыта
            string errCloseDB = null;
            try
            {
                if (!DbWasOpen)
                {
                    Globals.ThisAddIn.Loader.OpenDB(out ResultErr, out ErrMessage);
                    // OpenDB may report success while the loader is still not open; that case
                    // becomes 1002, so the config read is skipped.
                    if (ResultErr == 0 && !Globals.ThisAddIn.Loader.IsOpen)
                    {
                        ResultErr = 1002;
                        ErrMessage = "БД не открыта";
                    }
                }
                string Updater = null; //строка сохраненных настроек
                if (ResultErr == 0)
                {
                    // Runs only while ResultErr is still 0, so the first error code and message
                    // are the ones returned.
                    ResultErr = Globals.ThisAddIn.Loader.ModelConfigValueLoad(PeriodsUpdateParametersConfigName,
                                                                            out Updater, out ErrMessage);
                }
                // An empty or whitespace value means nothing has been saved yet; the current years
                // stay as they are and 0 is returned.
                if (ResultErr == 0 && !string.IsNullOrWhiteSpace(Updater))
                {
                    // A temporary instance is deserialized and only its years are copied, so this
                    // instance's other fields are left as they were.
                    PeriodsUpdater updaterpar = JsonConvert.DeserializeObject<PeriodsUpdater>(Updater);
                    if (updaterpar != null)
                        Copy(updaterpar);
                }
            }
            catch (Exception LoadError)
            {
                ResultErr = 1001;
                ErrMessage = LoadError.Message;
            }
            finally
            {
                // Closes only a database this method opened. A close failure becomes the result
                // when everything else succeeded; otherwise its text is appended to the earlier
                // message.
                if (!DbWasOpen && Globals.ThisAddIn.Loader.IsOpen)
                {
                    int ResultCodeClose = Globals.ThisAddIn.Loader.CloseDB(ref errCloseDB);
                    if (ResultCodeClose != 0)
                    {
                        if (ResultErr == 0) { ResultErr = ResultCodeClose; ErrMessage = errCloseDB; }
                        else if (!string.IsNullOrWhiteSpace(errCloseDB))
                            ErrMessage += System.Environment.NewLine + "Ошибка закрытия репозитория: " + errCloseDB;
                    }
                }
            }
            return ResultErr;
        }
        /// <summary>
        /// Copies YearFirst and YearLast from Source; a null Source leaves this instance unchanged.
        /// </summary>
        private void Copy(PeriodsUpdater Source)
        {
            if (Source == null)
                return;

            YearFirst = Source.YearFirst;
            YearLast = Source.YearLast;
        }
        /// <summary>
        /// Creates or extends the calendar tables and rebuilds both views in one transaction,
        /// without touching any rows.
        /// </summary>
        public int StructureRefresh(out string ErrMessage)
        {
            return ExecuteRepositoryOperation(StructureRefreshCore, out ErrMessage);
        }
        /// <summary>
        /// Checks the range, stores it in the fields that PeriodsRefreshCore reads, then rebuilds
        /// the structure and the data for those years in one transaction. If the check fails,
        /// nothing is opened and 1004 is returned.
        /// </summary>
        public int PeriodsRefresh(int YearFirst, int YearLast, out string ErrMessage)
        {
            int Check = ValidateYears(YearFirst, YearLast, out ErrMessage);
            if (Check != 0)
                return Check;

            // The fields are set before the database work, so they hold the new range even when
            // that work later fails.
            this.YearFirst = YearFirst;
            this.YearLast = YearLast;
            return ExecuteRepositoryOperation(PeriodsRefreshCore, out ErrMessage);
        }
        /// <summary>
        /// Checks the tables before the views, because each view selects from two of these tables,
        /// and stops at the first nonzero code. For example, if Days cannot get a missing column,
        /// DaysLang and both views are left alone and the caller rolls back.
        /// </summary>
        private int StructureRefreshCore(out string ErrMessage)
        {
            int ResultErr = EnsureCalendarTable("Periods", PeriodsTableColumns, out ErrMessage);
            if (ResultErr != 0)
                return ResultErr;

            ResultErr = EnsureCalendarTable("PeriodsLang", PeriodsLangTableColumns, out ErrMessage);
            if (ResultErr != 0)
                return ResultErr;

            ResultErr = EnsureCalendarTable("Days", DaysTableColumns, out ErrMessage);
            if (ResultErr != 0)
                return ResultErr;

            ResultErr = EnsureCalendarTable("DaysLang", DaysLangTableColumns, out ErrMessage);
            if (ResultErr != 0)
                return ResultErr;

            // The views are dropped and recreated on every call, so their definition always
            // matches BuildPeriodsLdViewSql and BuildDaysLdViewSql.
            ResultErr = RecreateCalendarView("PeriodsLd", BuildPeriodsLdViewSql(), out ErrMessage);
            if (ResultErr != 0)
                return ResultErr;

            return RecreateCalendarView("DaysLD", BuildDaysLdViewSql(), out ErrMessage);
        }
        /// <summary>
        /// The structure step must come first, so the delete and insert statements find every
        /// column they name. Deleting the range before inserting means that a rerun with the same
        /// years leaves one copy of each row.
        /// </summary>
        private int PeriodsRefreshCore(out string ErrMessage)
        {
            int ResultErr = StructureRefreshCore(out ErrMessage);
            if (ResultErr != 0)
                return ResultErr;

            // The range always spans whole years; for example, 2023..2024 runs from 1 January 2023
            // to 31 December 2024.
            DateTime FirstDate = new DateTime(YearFirst, 1, 1);
            DateTime LastDate = new DateTime(YearLast, 12, 31);
            // These day codes bound the deletes in Periods and Days; for example, 1 January 1900
            // gives 2.
            int FirstDayCode = DateToAccessSerial(FirstDate);
            int LastDayCode = DateToAccessSerial(LastDate);

            ResultErr = DeleteCalendarRange(YearFirst, YearLast, FirstDayCode, LastDayCode, out ErrMessage);
            if (ResultErr != 0)
                return ResultErr;

            ResultErr = InsertCalendarPeriods(YearFirst, YearLast, out ErrMessage);
            if (ResultErr != 0)
                return ResultErr;

            return InsertCalendarDays(FirstDate, LastDate, out ErrMessage);
        }
        /// <summary>
        /// Both years must lie in 1..2147 and the first must not be later than the last; either
        /// failure gives 1004 with a message. For example, 2025 then 2024 passes the range check
        /// and fails the order check.
        /// </summary>
        private int ValidateYears(int YearFirst, int YearLast, out string ErrMessage)
        {
            ErrMessage = null;
            if (YearFirst < 1 || YearFirst > 2147 || YearLast < 1 || YearLast > 2147)
            {
                ErrMessage = "Годы должны находиться в диапазоне от 1 до 2147";
                return 1004;
            }
            if (YearFirst > YearLast)
            {
                ErrMessage = "Первый год не может быть больше последнего";
                return 1004;
            }
            return 0;
        }
        /// <summary>
        /// Wraps one core routine in open, transaction, commit or rollback, and close. It returns
        /// 1003 without opening anything while the loader has an unfinished model save transaction.
        /// Otherwise it returns the OpenDB code (or 1002 for a null connection) when opening fails,
        /// the routine's code after a rollback when the routine fails, and 1001 when anything
        /// throws. A close failure replaces a zero result or is appended to the existing message.
        /// </summary>
        private int ExecuteRepositoryOperation(RepositoryOperation Operation, out string ErrMessage)
        {
            int ResultCode = 0;
            ErrMessage = null;
            string CloseErrMessage = null;
            try
            {
                if (Globals.ThisAddIn.Loader.HasModelSaveTransaction)
                {
                    ErrMessage = "Нельзя обновлять справочники Периоды и Дни во время незавершенной транзакции сохранения модели";
                    return 1003;
                }

                RepositoryConnection = Globals.ThisAddIn.Loader.OpenDB(out ResultCode, out ErrMessage);
                if (ResultCode != 0 || RepositoryConnection == null)
                    return ResultCode == 0 ? 1002 : ResultCode;

                // These fields must be set before the routine runs, because every helper builds
                // its commands and parameters from them.
                DbEngine = Globals.ThisAddIn.Loader.DbEngine;
                DbProvider = MShDbProviderFactory.Create(DbEngine);
                // Every command of the routine joins this transaction through
                // CreateRepositoryCommand, and a failing routine gets it rolled back.
                RepositoryTransaction = RepositoryConnection.BeginTransaction();

                // The routine writes its own message into ErrMessage; that message is kept, and
                // any rollback error is appended to it.
                ResultCode = Operation(out ErrMessage);
                if (ResultCode != 0)
                {
                    RollbackRepositoryTransaction(ref ErrMessage);
                    return ResultCode;
                }

                // Clearing the field after commit tells RollbackRepositoryTransaction and the
                // finally block that there is no transaction left to end.
                RepositoryTransaction.Commit();
                RepositoryTransaction.Dispose();
                RepositoryTransaction = null;
            }
            catch (Exception OperationError)
            {
                ResultCode = 1001;
                // The exception text is added only if the message does not already contain it, so
                // a message that a helper copied from the same exception is not repeated.
                if (string.IsNullOrWhiteSpace(ErrMessage))
                    ErrMessage = OperationError.Message;
                else if (!ErrMessage.Contains(OperationError.Message))
                    ErrMessage += "; " + OperationError.Message;
                RollbackRepositoryTransaction(ref ErrMessage);
            }
            finally
            {
                // Disposes any transaction still held, so the field is null when the method
                // returns.
                if (RepositoryTransaction != null)
                {
                    RepositoryTransaction.Dispose();
                    RepositoryTransaction = null;
                }
                // Closes through the loader only when this call got a connection. The fields are
                // cleared afterwards so that no later call finds a stale connection or provider.
                if (RepositoryConnection != null)
                {
                    int CloseResult = Globals.ThisAddIn.Loader.CloseDB(ref CloseErrMessage);
                    if (CloseResult != 0)
                    {
                        if (ResultCode == 0)
                        {
                            ResultCode = CloseResult;
                            ErrMessage = CloseErrMessage;
                        }
                        else
                            AppendError(ref ErrMessage, "Ошибка закрытия репозитория: " + CloseErrMessage);
                    }
                }
                // DbEngine is not cleared here; the next operation sets it again before any helper
                // runs.
                RepositoryConnection = null;
                DbProvider = null;
            }
            return ResultCode;
        }
        /// <summary>
        /// Rolls back and disposes the current transaction, if there is one. A rollback exception
        /// is appended to ErrMessage instead of being thrown, and the field is null afterwards in
        /// every case.
        /// </summary>
        private void RollbackRepositoryTransaction(ref string ErrMessage)
        {
            if (RepositoryTransaction == null)
                return;
            try
            {
                RepositoryTransaction.Rollback();
            }
            catch (Exception RollbackError)
            {
                AppendError(ref ErrMessage, "Ошибка отката транзакции: " + RollbackError.Message);
            }
            finally
            {
                RepositoryTransaction.Dispose();
                RepositoryTransaction = null;
            }
        }
        /// <summary>
        /// Makes sure a table has at least the given columns. A missing table is created with all
        /// of them. An existing table gets ALTER TABLE ADD COLUMN for each column whose name is
        /// absent, compared case-insensitively. Existing columns are never dropped or retyped, and
        /// extra columns are left alone.
        /// </summary>
        private int EnsureCalendarTable(string TableName, CalendarColumnDefinition[] Columns, out string ErrMessage)
        {
            int ResultCode = 0;
            ErrMessage = null;
            bool exists;
            // On SQLite the type is matched as table in sqlite_master; other engines match it
            // against TABLE_TYPE from the connection's schema.
            ResultCode = IsObjectExists("TABLE", TableName, out exists, out ErrMessage);
            if (ResultCode != 0)
                return ResultCode;

            if (!exists)
            {
                List<string> Columns_SQL = new List<string>();
                foreach (CalendarColumnDefinition Column in Columns)
                    Columns_SQL.Add(Q(Column.Name) + " " + GetSqlFieldType(Column.FieldType));
                return RunSql("CREATE TABLE " + Q(TableName) + " (" + string.Join(", ", Columns_SQL) + ")", out ErrMessage);
            }

            // Column names come from a schema-only read; null means that read threw, and it is
            // reported as 1001 with this method's own message.
            List<string> ExistingColumns = GetTableColumns(TableName);
            if (ExistingColumns == null)
            {
                ErrMessage = "Не удалось получить перечень полей таблицы '" + TableName + "'";
                return 1001;
            }

            HashSet<string> ExistingColumns_HS = new HashSet<string>(ExistingColumns, StringComparer.OrdinalIgnoreCase);
            foreach (CalendarColumnDefinition Column in Columns)
            {
                if (ExistingColumns_HS.Contains(Column.Name))
                    continue;
                // Columns are added one at a time, and the first failure stops the loop; columns
                // added before it remain part of the pending transaction.
                ResultCode = RunSql("ALTER TABLE " + Q(TableName) + " ADD COLUMN " + Q(Column.Name) + " " +
                                    GetSqlFieldType(Column.FieldType), out ErrMessage);
                if (ResultCode != 0)
                    return ResultCode;
            }
            return ResultCode;
        }
        /// <summary>
        /// Replaces a view with a new definition. It returns 1001 when a table already has the
        /// view's name, because dropping a view would not free that name. Otherwise it drops any
        /// old view and runs CREATE VIEW with the given SELECT.
        /// </summary>
        private int RecreateCalendarView(string ViewName, string SelectSql, out string ErrMessage)
        {
            int ResultCode = 0;
            ErrMessage = null;
            bool exists;
            ResultCode = IsObjectExists("TABLE", ViewName, out exists, out ErrMessage);
            if (ResultCode != 0)
                return ResultCode;
            if (exists)
            {
                ErrMessage = "Объект '" + ViewName + "' существует как таблица, а должен быть представлением";
                return 1001;
            }

            ResultCode = DropViewIfExists(ViewName, out ErrMessage);
            if (ResultCode != 0)
                return ResultCode;

            return RunSql("CREATE VIEW " + Q(ViewName) + " AS " + SelectSql, out ErrMessage);
        }
        /// <summary>
        /// Takes the Periods columns, but the two name columns and LangCode come from PeriodsLang.
        /// The inner join gives one row per language row, and a period with no language row does
        /// not appear.
        /// </summary>
        private string BuildPeriodsLdViewSql()
        {
            return "SELECT P." + Q("PeriodCode") + ", L." + Q("PeriodShName") + ", L." + Q("PeriodLngName") +
                   ", P." + Q("PeriodStartDay") + ", P." + Q("PeriodEndDay") + ", P." + Q("PeriodLevel") +
                   ", P." + Q("PeriodParent") + ", P." + Q("PeriodSortNumb") + ", P." + Q("PeriodParent2") +
                   ", P." + Q("PeriodSortNumb2") + ", P." + Q("PeriodParent3") + ", P." + Q("PeriodSortNumb3") +
                   ", L." + Q("LangCode") + ", P." + Q("PeriodFirstMonthY") + ", P." + Q("PeriodLastMonthY") +
                   ", P." + Q("PeriodsSortLoading") + ", P." + Q("PeriodMonthNum") + ", P." + Q("PeriodQDays") +
                   " FROM " + Q("Periods") + " P INNER JOIN " + Q("PeriodsLang") + " L ON P." + Q("PeriodCode") +
                   " = L." + Q("PeriodCode");
        }
        /// <summary>
        /// Same shape for days: names and LangCode come from DaysLang, and a day with no language
        /// row does not appear in the view.
        /// </summary>
        private string BuildDaysLdViewSql()
        {
            return "SELECT D." + Q("DayCode") + ", L." + Q("LangCode") + ", L." + Q("DayShName") + ", L." + Q("DayLngName") +
                   ", D." + Q("DayDay") + ", D." + Q("DayMonth") + ", D." + Q("DayYear") + ", D." + Q("StartName") +
                   ", D." + Q("DayWeek") + ", D." + Q("Day1C") + " FROM " + Q("Days") + " D INNER JOIN " + Q("DaysLang") +
                   " L ON D." + Q("DayCode") + " = L." + Q("DayCode");
        }
        /// <summary>
        /// Deletes calendar rows that touch the requested range, language rows first so that none
        /// is left pointing to a removed code. A period is removed when it overlaps the range at
        /// all, that is, when it starts on or before LastDayCode and ends on or after FirstDayCode,
        /// so a longer period that crosses the boundary goes too. A day is removed when its DayYear
        /// lies within the years or its DayCode lies within the codes.
        /// </summary>
        private int DeleteCalendarRange(int YearFirst, int YearLast, int FirstDayCode, int LastDayCode, out string ErrMessage)
        {
            int ResultCode = 0;
            ErrMessage = null;

            using (DbCommand Cmd = CreateRepositoryCommand())
            {
                // The subquery picks codes with the same overlap test as the next statement, which
                // must run after this one because it removes the rows this subquery reads.
                Cmd.CommandText = "DELETE FROM " + Q("PeriodsLang") + " WHERE " + Q("PeriodCode") +
                                  " IN (SELECT " + Q("PeriodCode") + " FROM " + Q("Periods") + " WHERE " +
                                  Q("PeriodStartDay") + " <= " + GetCalendarParameterPlaceholder(0) + " AND " +
                                  Q("PeriodEndDay") + " >= " + GetCalendarParameterPlaceholder(1) + ")";
                // With ? placeholders the binding is by position, so parameters are added in text
                // order: LastDayCode for the start test, then FirstDayCode for the end test.
                AddCalendarParameter(Cmd, "LONG", LastDayCode);
                AddCalendarParameter(Cmd, "LONG", FirstDayCode);
                ResultCode = ExecuteCalendarCommand(Cmd, out ErrMessage);
                if (ResultCode != 0)
                    return ResultCode;
            }

            using (DbCommand Cmd = CreateRepositoryCommand())
            {
                Cmd.CommandText = "DELETE FROM " + Q("Periods") + " WHERE " + Q("PeriodStartDay") + " <= " +
                                  GetCalendarParameterPlaceholder(0) + " AND " + Q("PeriodEndDay") + " >= " +
                                  GetCalendarParameterPlaceholder(1);
                AddCalendarParameter(Cmd, "LONG", LastDayCode);
                AddCalendarParameter(Cmd, "LONG", FirstDayCode);
                ResultCode = ExecuteCalendarCommand(Cmd, out ErrMessage);
                if (ResultCode != 0)
                    return ResultCode;
            }

            using (DbCommand Cmd = CreateRepositoryCommand())
            {
                // Uses the same day condition as the Days delete below, so the language rows go
                // first; the four parameters follow text order, years first and then day codes.
                Cmd.CommandText = "DELETE FROM " + Q("DaysLang") + " WHERE " + Q("DayCode") +
                                  " IN (SELECT " + Q("DayCode") + " FROM " + Q("Days") + " WHERE (" +
                                  Q("DayYear") + " BETWEEN " + GetCalendarParameterPlaceholder(0) + " AND " +
                                  GetCalendarParameterPlaceholder(1) + ") OR (" + Q("DayCode") + " BETWEEN " +
                                  GetCalendarParameterPlaceholder(2) + " AND " + GetCalendarParameterPlaceholder(3) + "))";
                AddCalendarParameter(Cmd, "LONG", YearFirst);
                AddCalendarParameter(Cmd, "LONG", YearLast);
                AddCalendarParameter(Cmd, "LONG", FirstDayCode);
                AddCalendarParameter(Cmd, "LONG", LastDayCode);
                ResultCode = ExecuteCalendarCommand(Cmd, out ErrMessage);
                if (ResultCode != 0)
                    return ResultCode;
            }

            using (DbCommand Cmd = CreateRepositoryCommand())
            {
                Cmd.CommandText = "DELETE FROM " + Q("Days") + " WHERE (" + Q("DayYear") + " BETWEEN " +
                                  GetCalendarParameterPlaceholder(0) + " AND " + GetCalendarParameterPlaceholder(1) +
                                  ") OR (" + Q("DayCode") + " BETWEEN " + GetCalendarParameterPlaceholder(2) +
                                  " AND " + GetCalendarParameterPlaceholder(3) + ")";
                AddCalendarParameter(Cmd, "LONG", YearFirst);
                AddCalendarParameter(Cmd, "LONG", YearLast);
                AddCalendarParameter(Cmd, "LONG", FirstDayCode);
                AddCalendarParameter(Cmd, "LONG", LastDayCode);
                ResultCode = ExecuteCalendarCommand(Cmd, out ErrMessage);
            }
            return ResultCode;
        }
        /// <summary>
        /// Replaces every period of each year in the range, in blocks: years, then halves, quarters
        /// and months, with each block looping over all years. Each period goes through
        /// ReplaceCalendarPeriod, which reuses the four commands created once here and only resets
        /// their parameter values. The first nonzero code stops all work and is returned.
        /// </summary>
        private int InsertCalendarPeriods(int YearFirst, int YearLast, out string ErrMessage)
        {
            int ResultCode = 0;
            ErrMessage = null;

            using (DbCommand DeleteLangCmd = CreateCalendarDeleteCommand("PeriodsLang", "PeriodCode"))
            using (DbCommand DeletePeriodCmd = CreateCalendarDeleteCommand("Periods", "PeriodCode"))
            using (DbCommand InsertPeriodCmd = CreatePeriodsInsertCommand())
            using (DbCommand InsertLangCmd = CreatePeriodsLangInsertCommand())
            {
                //Годы
                for (int Year = YearFirst; Year <= YearLast; Year++)
                {
                    // Level 1 with number 0; for 2024 the sort key is 202400.
                    CalendarPeriodData PeriodData = CreateYearPeriod(Year, GetPeriodsSortLoading(Year, 1, 0));
                    ResultCode = ReplaceCalendarPeriod(PeriodData, DeleteLangCmd, DeletePeriodCmd, InsertPeriodCmd,
                                                       InsertLangCmd, out ErrMessage);
                    if (ResultCode != 0)
                        return ResultCode;
                }

                //Полугодия
                for (int Year = YearFirst; Year <= YearLast; Year++)
                {
                    for (int Half = 1; Half <= 2; Half++)
                    {
                        // Example: 2024 half 2 gives the sort key 202412.
                        int SortLoading = GetPeriodsSortLoading(Year, 2, Half);
                        CalendarPeriodData PeriodData = CreateHalfYearPeriod(Year, Half, SortLoading);
                        ResultCode = ReplaceCalendarPeriod(PeriodData, DeleteLangCmd, DeletePeriodCmd, InsertPeriodCmd,
                                                           InsertLangCmd, out ErrMessage);
                        if (ResultCode != 0)
                            return ResultCode;
                    }
                }

                //Кварталы
                for (int Year = YearFirst; Year <= YearLast; Year++)
                {
                    for (int Quarter = 1; Quarter <= 4; Quarter++)
                    {
                        // Level 4 is used for quarters here; 2024 quarter 3 gives 202423.
                        int SortLoading = GetPeriodsSortLoading(Year, 4, Quarter);
                        CalendarPeriodData PeriodData = CreateQuarterPeriod(Year, Quarter, SortLoading);
                        ResultCode = ReplaceCalendarPeriod(PeriodData, DeleteLangCmd, DeletePeriodCmd, InsertPeriodCmd,
                                                           InsertLangCmd, out ErrMessage);
                        if (ResultCode != 0)
                            return ResultCode;
                    }
                }

                //Месяцы
                for (int Year = YearFirst; Year <= YearLast; Year++)
                {
                    for (int Month = 1; Month <= 12; Month++)
                    {
                        // Level 3 is used for months; December 2024 gives 202442, so within a year
                        // months sort after quarters even though their level number is lower.
                        int SortLoading = GetPeriodsSortLoading(Year, 3, Month);
                        CalendarPeriodData PeriodData = CreateMonthPeriod(Year, Month, SortLoading);
                        ResultCode = ReplaceCalendarPeriod(PeriodData, DeleteLangCmd, DeletePeriodCmd, InsertPeriodCmd,
                                                           InsertLangCmd, out ErrMessage);
                        if (ResultCode != 0)
                            return ResultCode;
                    }
                }
            }
            return ResultCode;
        }
        /// <summary>
        /// Inserts one Days row and one DaysLang row with LangCode RUS for each date from FirstDate
        /// to LastDate inclusive, reusing two prepared commands. Example for 5 March 2024: short
        /// name 05.мар.24, long name 5 марта 2024 г., Day1C 20240305, DayWeek 2.
        /// </summary>
        private int InsertCalendarDays(DateTime FirstDate, DateTime LastDate, out string ErrMessage)
        {
            int ResultCode = 0;
            ErrMessage = null;

            using (DbCommand DayCmd = CreateDaysInsertCommand())
            using (DbCommand DayLangCmd = CreateDaysLangInsertCommand())
            {
                for (DateTime CurrentDate = FirstDate; CurrentDate <= LastDate; CurrentDate = CurrentDate.AddDays(1))
                {
                    // DayCode counts days since 30 December 1899, the same scale as PeriodStartDay
                    // and PeriodEndDay.
                    int DayCode = DateToAccessSerial(CurrentDate);
                    string ShName = CurrentDate.Day.ToString("00") + "." + MonthDayShortNames[CurrentDate.Month - 1] +
                                    "." + (CurrentDate.Year % 100).ToString("00");
                    string LngName = CurrentDate.Day.ToString() + " " + MonthGenitiveNames[CurrentDate.Month - 1] + " " +
                                     CurrentDate.Year.ToString("0000") + " г.";

                    // The indexes follow the field order in CreateDaysInsertCommand; changing one
                    // list without the other writes values into the wrong columns.
                    SetCalendarParameter(DayCmd.Parameters[0], "LONG", DayCode);
                    SetCalendarParameter(DayCmd.Parameters[1], "TEXT", ShName);
                    SetCalendarParameter(DayCmd.Parameters[2], "TEXT", LngName);
                    SetCalendarParameter(DayCmd.Parameters[3], "LONG", CurrentDate.Day);
                    SetCalendarParameter(DayCmd.Parameters[4], "LONG", CurrentDate.Month);
                    SetCalendarParameter(DayCmd.Parameters[5], "LONG", CurrentDate.Year);
                    // StartName is always written as NULL by this method.
                    SetCalendarParameter(DayCmd.Parameters[6], "TEXT", null);
                    SetCalendarParameter(DayCmd.Parameters[7], "LONG", GetIsoDayOfWeek(CurrentDate));
                    // Year*10000+Month*100+Day gives the yyyymmdd number; for the largest allowed
                    // year, 2147, it is at most 21471231, which fits in an int.
                    SetCalendarParameter(DayCmd.Parameters[8], "LONG",
                                         CurrentDate.Year * 10000 + CurrentDate.Month * 100 + CurrentDate.Day);
                    ResultCode = ExecuteCalendarCommand(DayCmd, out ErrMessage);
                    if (ResultCode != 0)
                        return ResultCode;

                    SetCalendarParameter(DayLangCmd.Parameters[0], "LONG", DayCode);
                    SetCalendarParameter(DayLangCmd.Parameters[1], "TEXT", "RUS");
                    SetCalendarParameter(DayLangCmd.Parameters[2], "TEXT", ShName);
                    SetCalendarParameter(DayLangCmd.Parameters[3], "TEXT", LngName);
                    ResultCode = ExecuteCalendarCommand(DayLangCmd, out ErrMessage);
                    if (ResultCode != 0)
                        return ResultCode;

                    // Leaves the loop on the last date, so AddDays is not called past it.
                    if (CurrentDate == LastDate)
                        break;
                }
            }
            return ResultCode;
        }
        /// <summary>
        /// A year period has code, short name and long name all equal to the four-digit year, such
        /// as 2024. It is the root of all three hierarchies, so every parent is null and every sort
        /// number is the year. PeriodQDays counts both ends, giving 366 for 2024.
        /// </summary>
        private CalendarPeriodData CreateYearPeriod(int Year, int SortLoading)
        {
            DateTime StartDate = new DateTime(Year, 1, 1);
            DateTime EndDate = new DateTime(Year, 12, 31);
            string Code = Year.ToString("0000");
            return new CalendarPeriodData
            {
                PeriodCode = Code,
                PeriodShName = Code,
                PeriodLngName = Code,
                PeriodStartDay = DateToAccessSerial(StartDate),
                PeriodEndDay = DateToAccessSerial(EndDate),
                PeriodLevel = 1,
                PeriodParent = null,
                PeriodSortNumb = Year,
                PeriodParent2 = null,
                PeriodSortNumb2 = Year,
                PeriodParent3 = null,
                PeriodSortNumb3 = Year,
                PeriodFirstMonthY = GetMonthCode(Year, 1),
                PeriodLastMonthY = GetMonthCode(Year, 12),
                PeriodsSortLoading = SortLoading,
                PeriodMonthNum = 0,
                PeriodQDays = (EndDate - StartDate).Days + 1,
            };
        }
        /// <summary>
        /// Half 1 covers January to June and half 2 covers July to December; the code comes from
        /// GetHalfYearCode, such as 1П.2024. The period sits only in the second hierarchy, under
        /// its year, with the other parents null and their sort numbers -1. Example: 2024 half 1
        /// has 182 days.
        /// </summary>
        private CalendarPeriodData CreateHalfYearPeriod(int Year, int Half, int SortLoading)
        {
            int StartMonth = Half == 1 ? 1 : 7;
            int EndMonth = Half == 1 ? 6 : 12;
            DateTime StartDate = new DateTime(Year, StartMonth, 1);
            DateTime EndDate = new DateTime(Year, EndMonth, DateTime.DaysInMonth(Year, EndMonth));
            return new CalendarPeriodData
            {
                PeriodCode = GetHalfYearCode(Year, Half),
                PeriodShName = Half.ToString() + " пол., " + Year.ToString("0000"),
                PeriodLngName = Half.ToString() + " полугодие, " + Year.ToString("0000"),
                PeriodStartDay = DateToAccessSerial(StartDate),
                PeriodEndDay = DateToAccessSerial(EndDate),
                PeriodLevel = 2,
                PeriodParent = null,
                PeriodSortNumb = -1,
                PeriodParent2 = Year.ToString("0000"),
                PeriodSortNumb2 = Half,
                PeriodParent3 = null,
                PeriodSortNumb3 = -1,
                PeriodFirstMonthY = GetMonthCode(Year, StartMonth),
                PeriodLastMonthY = GetMonthCode(Year, EndMonth),
                PeriodsSortLoading = SortLoading,
                PeriodMonthNum = 0,
                PeriodQDays = (EndDate - StartDate).Days + 1,
            };
        }
        /// <summary>
        /// Quarter q starts in month (q-1)*3+1 and ends two months later, so quarter 3 runs from
        /// July to September. The period sits only in the third hierarchy, under its year, at level
        /// 4. Example: 2023 quarter 1 has 90 days.
        /// </summary>
        private CalendarPeriodData CreateQuarterPeriod(int Year, int Quarter, int SortLoading)
        {
            int StartMonth = (Quarter - 1) * 3 + 1;
            int EndMonth = StartMonth + 2;
            DateTime StartDate = new DateTime(Year, StartMonth, 1);
            DateTime EndDate = new DateTime(Year, EndMonth, DateTime.DaysInMonth(Year, EndMonth));
            return new CalendarPeriodData
            {
                PeriodCode = GetQuarterCode(Year, Quarter),
                PeriodShName = Quarter.ToString() + " кв., " + Year.ToString("0000"),
                PeriodLngName = Quarter.ToString() + " квартал, " + Year.ToString("0000"),
                PeriodStartDay = DateToAccessSerial(StartDate),
                PeriodEndDay = DateToAccessSerial(EndDate),
                PeriodLevel = 4,
                PeriodParent = null,
                PeriodSortNumb = -1,
                PeriodParent2 = null,
                PeriodSortNumb2 = -1,
                PeriodParent3 = Year.ToString("0000"),
                PeriodSortNumb3 = Quarter,
                PeriodFirstMonthY = GetMonthCode(Year, StartMonth),
                PeriodLastMonthY = GetMonthCode(Year, EndMonth),
                PeriodsSortLoading = SortLoading,
                PeriodMonthNum = 0,
                PeriodQDays = (EndDate - StartDate).Days + 1,
            };
        }
        /// <summary>
        /// A month belongs to all three hierarchies: under its year, under its half and under its
        /// quarter, each with its position inside that parent. Example: August 2024 has code
        /// 08.2024, position 2 in half 2, position 2 in quarter 3, and 31 days.
        /// </summary>
        private CalendarPeriodData CreateMonthPeriod(int Year, int Month, int SortLoading)
        {
            DateTime StartDate = new DateTime(Year, Month, 1);
            DateTime EndDate = new DateTime(Year, Month, DateTime.DaysInMonth(Year, Month));
            int Half = Month <= 6 ? 1 : 2;
            int Quarter = (Month - 1) / 3 + 1;
            return new CalendarPeriodData
            {
                PeriodCode = GetMonthCode(Year, Month),
                PeriodShName = MonthShortNames[Month - 1] + ", " + Year.ToString("0000"),
                PeriodLngName = MonthLongNames[Month - 1] + ", " + Year.ToString("0000"),
                PeriodStartDay = DateToAccessSerial(StartDate),
                PeriodEndDay = DateToAccessSerial(EndDate),
                PeriodLevel = 3,
                PeriodParent = Year.ToString("0000"),
                PeriodSortNumb = Month,
                PeriodParent2 = GetHalfYearCode(Year, Half),
                PeriodSortNumb2 = Month - (Half - 1) * 6,
                PeriodParent3 = GetQuarterCode(Year, Quarter),
                PeriodSortNumb3 = Month - (Quarter - 1) * 3,
                PeriodFirstMonthY = GetMonthCode(Year, Month),
                PeriodLastMonthY = GetMonthCode(Year, Month),
                PeriodsSortLoading = SortLoading,
                PeriodMonthNum = Month,
                PeriodQDays = EndDate.Day,
            };
        }
        /// <summary>
        /// Deletes any PeriodsLang and Periods rows with this code, then inserts the period and its
        /// RUS language row. Deleting by code first means the insert never meets an existing row
        /// with the same code. Each step stops the sequence on a nonzero code.
        /// </summary>
        private int ReplaceCalendarPeriod(CalendarPeriodData Data, DbCommand DeleteLangCmd, DbCommand DeletePeriodCmd,
                                          DbCommand InsertPeriodCmd, DbCommand InsertLangCmd, out string ErrMessage)
        {
            ErrMessage = null;

            SetCalendarParameter(DeleteLangCmd.Parameters[0], "TEXT", Data.PeriodCode);
            int ResultCode = ExecuteCalendarCommand(DeleteLangCmd, out ErrMessage);
            if (ResultCode != 0)
                return ResultCode;

            SetCalendarParameter(DeletePeriodCmd.Parameters[0], "TEXT", Data.PeriodCode);
            ResultCode = ExecuteCalendarCommand(DeletePeriodCmd, out ErrMessage);
            if (ResultCode != 0)
                return ResultCode;

            // Indexes 0..16 follow the Fields array of CreatePeriodsInsertCommand, and each type
            // matches its FieldTypes entry.
            SetCalendarParameter(InsertPeriodCmd.Parameters[0], "TEXT", Data.PeriodCode);
            SetCalendarParameter(InsertPeriodCmd.Parameters[1], "TEXT", Data.PeriodShName);
            SetCalendarParameter(InsertPeriodCmd.Parameters[2], "TEXT", Data.PeriodLngName);
            SetCalendarParameter(InsertPeriodCmd.Parameters[3], "LONG", Data.PeriodStartDay);
            SetCalendarParameter(InsertPeriodCmd.Parameters[4], "LONG", Data.PeriodEndDay);
            SetCalendarParameter(InsertPeriodCmd.Parameters[5], "LONG", Data.PeriodLevel);
            SetCalendarParameter(InsertPeriodCmd.Parameters[6], "TEXT", Data.PeriodParent);
            SetCalendarParameter(InsertPeriodCmd.Parameters[7], "LONG", Data.PeriodSortNumb);
            SetCalendarParameter(InsertPeriodCmd.Parameters[8], "TEXT", Data.PeriodParent2);
            SetCalendarParameter(InsertPeriodCmd.Parameters[9], "LONG", Data.PeriodSortNumb2);
            SetCalendarParameter(InsertPeriodCmd.Parameters[10], "TEXT", Data.PeriodParent3);
            SetCalendarParameter(InsertPeriodCmd.Parameters[11], "LONG", Data.PeriodSortNumb3);
            SetCalendarParameter(InsertPeriodCmd.Parameters[12], "TEXT", Data.PeriodFirstMonthY);
            SetCalendarParameter(InsertPeriodCmd.Parameters[13], "TEXT", Data.PeriodLastMonthY);
            SetCalendarParameter(InsertPeriodCmd.Parameters[14], "LONG", Data.PeriodsSortLoading);
            SetCalendarParameter(InsertPeriodCmd.Parameters[15], "LONG", Data.PeriodMonthNum);
            SetCalendarParameter(InsertPeriodCmd.Parameters[16], "LONG", Data.PeriodQDays);
            ResultCode = ExecuteCalendarCommand(InsertPeriodCmd, out ErrMessage);
            if (ResultCode != 0)
                return ResultCode;

            SetCalendarParameter(InsertLangCmd.Parameters[0], "TEXT", Data.PeriodCode);
            SetCalendarParameter(InsertLangCmd.Parameters[1], "TEXT", "RUS");
            SetCalendarParameter(InsertLangCmd.Parameters[2], "TEXT", Data.PeriodShName);
            SetCalendarParameter(InsertLangCmd.Parameters[3], "TEXT", Data.PeriodLngName);
            return ExecuteCalendarCommand(InsertLangCmd, out ErrMessage);
        }
        /// <summary>
        /// Builds a one-parameter DELETE by code. The parameter is LONG for Days and DaysLang,
        /// whose codes are numbers, and TEXT for any other table. Its value starts as null and is
        /// set before each run.
        /// </summary>
        private DbCommand CreateCalendarDeleteCommand(string TableName, string CodeFieldName)
        {
            DbCommand Cmd = CreateRepositoryCommand();
            Cmd.CommandText = "DELETE FROM " + Q(TableName) + " WHERE " + Q(CodeFieldName) + " = " +
                              GetCalendarParameterPlaceholder(0);
            AddCalendarParameter(Cmd, TableName.Equals("Days", StringComparison.OrdinalIgnoreCase) ||
                                      TableName.Equals("DaysLang", StringComparison.OrdinalIgnoreCase) ? "LONG" : "TEXT",
                                 null);
            return Cmd;
        }
        /// <summary>
        /// Fields and FieldTypes are paired by position, and this order fixes the parameter indexes
        /// that ReplaceCalendarPeriod sets.
        /// </summary>
        private DbCommand CreatePeriodsInsertCommand()
        {
            string[] Fields = new string[]
            {
                "PeriodCode", "PeriodShName", "PeriodLngName", "PeriodStartDay", "PeriodEndDay", "PeriodLevel",
                "PeriodParent", "PeriodSortNumb", "PeriodParent2", "PeriodSortNumb2", "PeriodParent3",
                "PeriodSortNumb3", "PeriodFirstMonthY", "PeriodLastMonthY", "PeriodsSortLoading",
                "PeriodMonthNum", "PeriodQDays"
            };
            string[] FieldTypes = new string[]
            {
                "TEXT", "TEXT", "TEXT", "LONG", "LONG", "LONG", "TEXT", "LONG", "TEXT", "LONG", "TEXT", "LONG",
                "TEXT", "TEXT", "LONG", "LONG", "LONG"
            };
            return CreateCalendarInsertCommand("Periods", Fields, FieldTypes);
        }
        private DbCommand CreatePeriodsLangInsertCommand()
        {
            return CreateCalendarInsertCommand("PeriodsLang", new string[]
            {
                "PeriodCode", "LangCode", "PeriodShName", "PeriodLngName"
            }, new string[] { "TEXT", "TEXT", "TEXT", "TEXT" });
        }
        private DbCommand CreateDaysInsertCommand()
        {
            return CreateCalendarInsertCommand("Days", new string[]
            {
                "DayCode", "DayShName", "DayLngName", "DayDay", "DayMonth", "DayYear", "StartName", "DayWeek",
                "Day1C"
            }, new string[] { "LONG", "TEXT", "TEXT", "LONG", "LONG", "LONG", "TEXT", "LONG", "LONG" });
        }
        private DbCommand CreateDaysLangInsertCommand()
        {
            return CreateCalendarInsertCommand("DaysLang", new string[]
            {
                "DayCode", "LangCode", "DayShName", "DayLngName"
            }, new string[] { "LONG", "TEXT", "TEXT", "TEXT" });
        }
        private DbCommand CreateCalendarInsertCommand(string TableName, string[] Fields, string[] FieldTypes)
        {
            DbCommand Cmd = CreateRepositoryCommand();
            List<string> FieldNames = new List<string>();
            List<string> Placeholders = new List<string>();
            for (int FieldIndex = 0; FieldIndex < Fields.Length; FieldIndex++)
            {
                FieldNames.Add(Q(Fields[FieldIndex]));
                Placeholders.Add(GetCalendarParameterPlaceholder(FieldIndex));
                AddCalendarParameter(Cmd, FieldTypes[FieldIndex], null);
            }
            Cmd.CommandText = "INSERT INTO " + Q(TableName) + " (" + string.Join(", ", FieldNames) + ") VALUES (" +
                              string.Join(", ", Placeholders) + ")";
            return Cmd;
        }
        private string GetCalendarParameterPlaceholder(int ParameterIndex)
        {
            return DbEngine == MShDbEngine.SQLite ? "@P" + ParameterIndex.ToString() : "?";
        }
        private DbParameter AddCalendarParameter(DbCommand Cmd, string FieldType, object Value)
        {
            DbParameter Parameter = DbProvider.CreateParameter();
            Parameter.ParameterName = "@P" + Cmd.Parameters.Count.ToString();
            SetCalendarParameter(Parameter, FieldType, Value);
            Cmd.Parameters.Add(Parameter);
            return Parameter;
        }
        /// <summary>
        /// Sets the type and value, then fixes TEXT parameters at size 255, the same width as the
        /// TEXT(255) columns created on non-SQLite engines.
        /// </summary>
        private void SetCalendarParameter(DbParameter Parameter, string FieldType, object Value)
        {
            SetRepositoryParameterValue(Parameter, FieldType, Value);
            if ((FieldType ?? string.Empty).Equals("TEXT", StringComparison.OrdinalIgnoreCase))
                Parameter.Size = 255;
        }
        /// <summary>
        /// Runs a prepared command and turns any exception into 1001 with its message, so callers
        /// only check the returned code.
        /// </summary>
        private int ExecuteCalendarCommand(DbCommand Cmd, out string ErrMessage)
        {
            ErrMessage = null;
            try
            {
                Cmd.ExecuteNonQuery();
                return 0;
            }
            catch (Exception CmdError)
            {
                ErrMessage = CmdError.Message;
                return 1001;
            }
        }
        /// <summary>
        /// Builds the load sort key as Year*100 plus an order within the year: 0 for the year, 10+n
        /// for halves (level 2), 20+n for quarters (level 4) and 30+n for months (level 3). Any
        /// other level throws ArgumentOutOfRangeException. The groups do not overlap (halves 11-12,
        /// quarters 21-24, months 31-42), so keys sort by year and then by kind of period.
        /// </summary>
        private static int GetPeriodsSortLoading(int Year, int PeriodLevel, int PeriodNumber)
        {
            int PeriodTypeOrder;
            switch (PeriodLevel)
            {
                case 1:
                    PeriodTypeOrder = 0;
                    break;
                case 2:
                    PeriodTypeOrder = 10 + PeriodNumber;
                    break;
                case 4:
                    PeriodTypeOrder = 20 + PeriodNumber;
                    break;
                case 3:
                    PeriodTypeOrder = 30 + PeriodNumber;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("PeriodLevel");
            }
            return Year * 100 + PeriodTypeOrder;
        }
        /// <summary>
        /// Month code in the form mm.yyyy; for example, 3 and 2024 give 03.2024. It is also used
        /// for the first and last month of longer periods.
        /// </summary>
        private static string GetMonthCode(int Year, int Month)
        {
            return Month.ToString("00") + "." + Year.ToString("0000");
        }
        /// <summary>
        /// Half-year code such as 2П.2024; month periods store it as PeriodParent2.
        /// </summary>
        private static string GetHalfYearCode(int Year, int Half)
        {
            return Half.ToString() + "П." + Year.ToString("0000");
        }
        /// <summary>
        /// Quarter code such as 3К.2024; month periods store it as PeriodParent3.
        /// </summary>
        private static string GetQuarterCode(int Year, int Quarter)
        {
            return Quarter.ToString() + "К." + Year.ToString("0000");
        }
        /// <summary>
        /// Counts days since 30 December 1899 with the time of day dropped: 1 January 1900 gives 2,
        /// and earlier years give negative values. The checked cast throws on overflow, which the
        /// allowed year range does not reach.
        /// </summary>
        private static int DateToAccessSerial(DateTime Date)
        {
            return checked((int)((Date.Date - new DateTime(1899, 12, 30)).TotalDays));
        }
        /// <summary>
        /// .NET numbers Sunday as 0 through Saturday as 6; mapping Sunday to 7 gives Monday 1
        /// through Sunday 7.
        /// </summary>
        private static int GetIsoDayOfWeek(DateTime Date)
        {
            int WeekDay = (int)Date.DayOfWeek;
            return WeekDay == 0 ? 7 : WeekDay;
        }
        /// <summary>
        /// Runs one DDL statement after passing it through the provider's TransformSql; any
        /// exception becomes 1001 with its message. The parameterized data commands do not go
        /// through this method.
        /// </summary>
        private int RunSql(string Sql, out string ErrMessage)
        {
            ErrMessage = null;
            try
            {
                using (DbCommand Cmd = CreateRepositoryCommand())
                {
                    Cmd.CommandText = DbProvider.TransformSql(Sql);
                    Cmd.ExecuteNonQuery();
                }
                return 0;
            }
            catch (Exception ExecuteError)
            {
                ErrMessage = ExecuteError.Message;
                return 1001;
            }
        }
        /// <summary>
        /// Looks up a table or view by name, ignoring case. SQLite is asked through sqlite_master,
        /// with type view for VIEW and table for anything else. Other engines scan
        /// GetSchema("Tables") for a row whose TABLE_NAME and TABLE_TYPE both match. Errors give
        /// 1001 and leave IsExists false.
        /// </summary>
        private int IsObjectExists(string ObjectType, string ObjectName, out bool IsExists, out string ErrMessage)
        {
            IsExists = false;
            ErrMessage = null;
            try
            {
                if (DbEngine == MShDbEngine.SQLite)
                {
                    using (DbCommand Cmd = CreateRepositoryCommand())
                    {
                        Cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type = @P0 AND UPPER(name) = UPPER(@P1)";
                        AddCalendarParameter(Cmd, "TEXT", string.Equals(ObjectType, "VIEW",
                            StringComparison.OrdinalIgnoreCase) ? "view" : "table");
                        AddCalendarParameter(Cmd, "TEXT", ObjectName);
                        object Result = Cmd.ExecuteScalar();
                        // The null and DBNull checks leave IsExists false if the count comes back
                        // empty.
                        IsExists = Result != null && Result != DBNull.Value && Convert.ToInt32(Result) > 0;
                    }
                }
                else
                {
                    // ObjectType is compared with the TABLE_TYPE text here, so callers pass TABLE
                    // or VIEW in that form.
                    DataTable Schema = RepositoryConnection.GetSchema("Tables");
                    foreach (DataRow Row in Schema.Rows)
                    {
                        string TableName = Convert.ToString(Row["TABLE_NAME"]);
                        string TableType = Convert.ToString(Row["TABLE_TYPE"]);
                        if (string.Equals(TableName, ObjectName, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(TableType, ObjectType, StringComparison.OrdinalIgnoreCase))
                        {
                            IsExists = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception EnumerateError)
            {
                ErrMessage = EnumerateError.Message;
                return 1001;
            }
            return 0;
        }
        /// <summary>
        /// Returns the column names of a table without reading any rows, or null if the query
        /// throws, for example when the table cannot be opened. Blank names are skipped.
        /// </summary>
        private List<string> GetTableColumns(string TableName)
        {
            List<string> FieldNames = new List<string>();
            try
            {
                using (DbCommand Cmd = CreateRepositoryCommand())
                {
                    // WHERE 1=0 returns no rows, and SchemaOnly asks the reader for column
                    // metadata only.
                    Cmd.CommandText = "SELECT * FROM " + Q(TableName) + " WHERE 1=0";
                    using (DbDataReader Reader = Cmd.ExecuteReader(CommandBehavior.SchemaOnly))
                    {
                        for (int FieldIndex = 0; FieldIndex < Reader.FieldCount; FieldIndex++)
                        {
                            string FieldName = Reader.GetName(FieldIndex);
                            if (!string.IsNullOrWhiteSpace(FieldName))
                                FieldNames.Add(FieldName);
                        }
                    }
                }
                return FieldNames;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// SQLite drops the view with IF EXISTS in one statement. Other engines check for the view
        /// first and return 0 without dropping anything when there is none.
        /// </summary>
        private int DropViewIfExists(string ViewName, out string ErrMessage)
        {
            ErrMessage = null;
            if (DbEngine == MShDbEngine.SQLite)
                return RunSql("DROP VIEW IF EXISTS " + Q(ViewName), out ErrMessage);

            bool Exists;
            int ResultCode = IsObjectExists("VIEW", ViewName, out Exists, out ErrMessage);
            if (ResultCode != 0 || !Exists)
                return ResultCode;
            return RunSql("DROP VIEW " + Q(ViewName), out ErrMessage);
        }
        /// <summary>
        /// Every command is created on the operation's connection and joins its transaction; called
        /// outside ExecuteRepositoryOperation, the connection field is null and this throws.
        /// </summary>
        private DbCommand CreateRepositoryCommand()
        {
            DbCommand Cmd = RepositoryConnection.CreateCommand();
            Cmd.Transaction = RepositoryTransaction;
            return Cmd;
        }
        /// <summary>
        /// Maps the calendar type names, trimmed and ignoring case, to DDL types: TEXT to TEXT or
        /// TEXT(255), and LONG to INTEGER or LONG, depending on the engine. Any other name throws
        /// NotSupportedException, which reaches the catch in ExecuteRepositoryOperation.
        /// </summary>
        private string GetSqlFieldType(string FieldType)
        {
            switch ((FieldType ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "TEXT":
                    return DbEngine == MShDbEngine.SQLite ? "TEXT" : "TEXT(255)";
                case "LONG":
                    return DbEngine == MShDbEngine.SQLite ? "INTEGER" : "LONG";
                default:
                    throw new NotSupportedException("Не поддерживается тип поля календарного справочника: " + FieldType);
            }
        }
        /// <summary>
        /// The DbType comes from the provider; a null value becomes DBNull.Value, so the column
        /// receives SQL NULL.
        /// </summary>
        private void SetRepositoryParameterValue(DbParameter Parameter, string FieldType, object Value)
        {
            Parameter.DbType = DbProvider.GetDbType(FieldType, Value);
            Parameter.Value = Value == null ? (object)DBNull.Value : Value;
        }
        /// <summary>
        /// Adds a message after "; ", or uses it alone when the current message is blank; a blank
        /// addition changes nothing.
        /// </summary>
        private static void AppendError(ref string ErrMessage, string AdditionalMessage)
        {
            if (string.IsNullOrWhiteSpace(AdditionalMessage))
                return;
            if (string.IsNullOrWhiteSpace(ErrMessage))
                ErrMessage = AdditionalMessage;
            else
                ErrMessage += "; " + AdditionalMessage;
        }
        /// <summary>
        /// Brackets an identifier. It trims the name and returns it unchanged when it is already in
        /// brackets; otherwise it wraps the name and doubles each closing bracket, so a]b becomes
        /// [a]]b]. Null or blank names come back unchanged.
        /// </summary>
        private static string Q(string Name)
        {
            if (string.IsNullOrWhiteSpace(Name))
                return Name;

            Name = Name.Trim();
            if (Name.StartsWith("[") && Name.EndsWith("]"))
                return Name;
            return "[" + Name.Replace("]", "]]") + "]";
        }
        /// <summary>
        /// Column name plus calendar type name (TEXT or LONG), consumed by EnsureCalendarTable
        /// through GetSqlFieldType.
        /// </summary>
        private sealed class CalendarColumnDefinition
        {
            public string Name;
            public string FieldType;

            public CalendarColumnDefinition(string Name, string FieldType)
            {
                this.Name = Name;
                this.FieldType = FieldType;
            }
        }
        /// <summary>
        /// One Periods row, as built by the Create*Period methods and written by
        /// ReplaceCalendarPeriod.
        /// </summary>
        private sealed class CalendarPeriodData
        {
            public string PeriodCode;
            public string PeriodShName;
            public string PeriodLngName;
            /// <summary>
            /// Day codes on the DateToAccessSerial scale, inclusive at both ends.
            /// </summary>
            public int PeriodStartDay;
            public int PeriodEndDay;
            public int PeriodLevel;
            /// <summary>
            /// Parent with SortNumb forms the year-to-month hierarchy, Parent2 with SortNumb2 the
            /// year-half-month one, and Parent3 with SortNumb3 the year-quarter-month one; null
            /// with -1 marks a period outside that hierarchy.
            /// </summary>
            public string PeriodParent;
            public int PeriodSortNumb;
            public string PeriodParent2;
            public int PeriodSortNumb2;
            public string PeriodParent3;
            public int PeriodSortNumb3;
            public string PeriodFirstMonthY;
            public string PeriodLastMonthY;
            public int PeriodsSortLoading;
            public int PeriodMonthNum;
            public int PeriodQDays;
        }
        /// <summary>
        /// Signature shared by StructureRefreshCore and PeriodsRefreshCore, so
        /// ExecuteRepositoryOperation can run either one; it returns 0 on success and fills
        /// ErrMessage otherwise.
        /// </summary>
        private delegate int RepositoryOperation(out string ErrMessage);
    }
}
