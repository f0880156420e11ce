/*
 * Keeps a per-model results store in an external database and drives it through
 * Globals.ThisAddIn.ExternalDB. The setup (connection code DBCode, model identifier, and the names
 * of the version and scenario tables and fields) is loaded from and saved to the loader as a flat
 * JSON map of strings. From that setup the class creates and checks system, dictionary and
 * per-area tables, keeps stored versions in step with RepositoryAdmin.Versions, and moves area
 * data between workbook sheets and the database through cached MshTaskAction objects. Most public
 * operations come in pairs: an ...Opn method that opens and closes the connection when it is not
 * already open, and a core method that needs it open. Results are returned as a code (0 for
 * success) plus an ErrMessage string, and write steps run between BeginStorageTransaction and
 * CommitStorageTransaction or RollbackStorageTransaction.
 */
using Microsoft.Office.Interop.Excel;
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using DataTable = System.Data.DataTable;

namespace ElveBex.MSHData
{
    //Определение класса MSHStorage, позволяющее определять структуру таблиц(наборов данных) в БД для хранения результатов расчета в ячейках области.
    public class MSHStorage
    {
        //Свойства класса
        public const string StorageSetupConfigName = "StorageSetup";
        /// <summary>
        /// Name used for the existence and column checks of the ownership table. The CREATE INDEX,
        /// INSERT, SELECT and UPDATE texts in EnsureStorageInfo and CheckStorageInfoOwnership spell
        /// MSHStorageInfo literally, so renaming this constant alone would make the checks and the
        /// SQL address different tables.
        /// </summary>
        public const string StorageInfoTableName = "MSHStorageInfo";
        /// <summary>
        /// Format number written into MSHStorageInfo. CheckStorageInfoOwnership rejects a database
        /// whose stored number is higher (code 9056) and raises a lower or unreadable one to this
        /// value. Example: a stored 0, NULL or non-numeric value is rewritten as 1 with a fresh
        /// UpdatedAt.
        /// </summary>
        public const int StorageFormatVersion = 1;

        /// <summary>
        /// Null or blank means no store is configured, and IsStorage then returns false.
        /// ApplyStorageSetup turns whitespace into null. Most ExternalDB calls in this class use
        /// this code to pick the connection.
        /// </summary>
        public string DBCode = null; //Наименование соединения результатов в БД
        /// <summary>
        /// Ties a store database to this model. EnsureStorageModelId fills it with a new GUID in
        /// "N" format (32 hex digits, no hyphens) when it is blank and saves the setup at once.
        /// CheckStorageInfoOwnership compares it, ignoring letter case, with the value in
        /// MSHStorageInfo.
        /// </summary>
        public string StorageModelId = null;
        /// <summary>
        /// When the saved setup lacks it, this defaults to MShConstants.StorageFileName.
        /// CreateSQLiteStorageConnection overwrites it with the generated file name, e.g.
        /// MSHDataStorage_Budget.sqlite.
        /// </summary>
        public string FileNameStrg = null; //Имя файла-хранилища результатов по умолчанию
        /// <summary>
        /// These table and field names are spliced directly into SQL text and DDL throughout the
        /// class. ApplyStorageSetup supplies MSHVersions/VrCode/VrName and
        /// MSHScenarios/ScenCode/ScenName/ScenDeleted when the saved setup lacks them or holds
        /// blanks.
        /// </summary>
        public string TableVersName = null; //Имя таблицы использованных в сценариях версий в хранилище
        public string FieldVersCode = null; //Имя поля кода версии в таблице версий в хранилище
        public string FieldVersName = null; //Имя поля наименования версии в таблице версий в хранилище
        public string TableScenName = null; //Имя таблицы сценариев в в хранилище
        public string FieldScenId = null; //Имя поля кода сценария таблицы сценариев в в хранилище
        public string FieldScenName = null; //Имя поля наименования сценария таблицы сценариев в в хранилище
        public string FieldScenDeleted = null; //Имя поля признака удаления сценария таблицы сценариев в в хранилище

        /// <summary>
        /// Task actions keyed by area code, with case-sensitive keys, filled by GetAreaTaskAction.
        /// The entries embed DBCode and the version and scenario field names, and CreateDtTable
        /// mutates them. For this reason ApplyStorageSetup, CreateSQLiteStorageConnection and
        /// SetActionTablesForAllAreas clear the cache.
        /// </summary>
        private Dictionary<string, MshTaskAction> CashCreatedTaskActions = new Dictionary<string, MshTaskAction>();

        /// <summary>
        /// Returns the ribbon's progress bar, or null if reaching it throws. The ...Opn methods
        /// pass the result straight to ExternalDB.OpenDB.
        /// </summary>
        private MSHProgressBar GetProgressBar()
        {
            try
            {
                return Globals.Ribbons.MShRibbon.PrgsBar;
            }
            catch
            {
                return null;
            }
        }

        //Загрузка из БД описания соединения с хранилищем результатов и его параметров
        public int MSHStorageParametersLoadOpn(out string ErrMessage)
        {
            int RC = 0;
            ErrMessage = null;

            // Resets every field to its default and empties the cache before loading. As a result,
            // a failed or empty load leaves DBCode null and the store disabled rather than keeping
            // values from an earlier load.
            ApplyStorageSetup(null);

            string StorageSetupJson = null;
            // If the loader database is closed, it is opened just for this read and closed again.
            // If it is already open, it is read directly and left open. An exception during the
            // read becomes code 1001, and the close still runs because it follows the catch.
            if (!Globals.ThisAddIn.Loader.IsOpen)
            {
                using (Globals.ThisAddIn.Loader.OpenDB(out RC, out ErrMessage))
                {
                    try
                    {
                        if (RC == 0) RC = Globals.ThisAddIn.Loader.StorageSetupLoad(out StorageSetupJson, out ErrMessage);
                    }
                    catch (Exception E)
                    {
                        RC = 1001;
                        ErrMessage = E.Message;
                    }
                    Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                }

                GC.Collect();
                GC.Collect();
            }
            else
            {
                RC = Globals.ThisAddIn.Loader.StorageSetupLoad(out StorageSetupJson, out ErrMessage);
            }

            // A failed read or a blank JSON text returns here with the defaults from
            // ApplyStorageSetup in place. Blank JSON with a successful read returns 0.
            if (RC != 0 || string.IsNullOrWhiteSpace(StorageSetupJson)) return RC;

            try
            {
                // The setup is a flat JSON object of string values, as written by
                // SaveStorageSetup. Keys missing from it or holding null fall back to defaults in
                // ApplyStorageSetup, and extra keys are ignored. Malformed JSON gives code 1001
                // and leaves the defaults from the reset above.
                Dictionary<string, string> StorageSetupParameters = JsonConvert.DeserializeObject<Dictionary<string, string>>(StorageSetupJson);
                ApplyStorageSetup(StorageSetupParameters);
            }
            catch (Exception E)
            {
                RC = 1001;
                ErrMessage = "Ошибка разбора JSON StorageSetup: " + E.Message;
            }

            return RC;

        }

        /// <summary>
        /// Serialises the current fields through GetStorageSetup and passes the text to the loader.
        /// Null fields are written as JSON nulls, which ApplyStorageSetup later treats the same as
        /// missing keys.
        /// </summary>
        public int SaveStorageSetup(out string ErrMessage)
        {
            ErrMessage = null;

            string StorageSetupJson = JsonConvert.SerializeObject(GetStorageSetup());
            return Globals.ThisAddIn.Loader.StorageSetupSaveOpn(StorageSetupJson, out ErrMessage);
        }

        //Блокировка использования хранилища результатов расчета моделей
        public int DisableStorage(out string ErrMessage)
        {
            // Only the connection code is cleared. Table and field names and StorageModelId stay
            // in the saved setup, so pointing DBCode at the same database again later still passes
            // the ownership check.
            DBCode = null;

            return SaveStorageSetup(out ErrMessage);
        }

        /// <summary>
        /// Derives a SQLite store beside the repository file and makes it the active store. It
        /// validates its prerequisites and returns 9048 or 1051 on failure. It then computes the
        /// file path, creates the file if absent, finds or adds the matching connection entry, and
        /// persists the client parameters. Finally it switches and saves this setup, loads the
        /// development model if needed, and builds the store structure with
        /// UpdateStorageStructureOpn.
        /// </summary>
        public int CreateSQLiteStorageConnection(out string ErrMessage)
        {
            int RC = 0;
            ErrMessage = null;

            if (Globals.ThisAddIn.ClntParameters.DBConParameters == null)
            {
                ErrMessage = "Не создан список подключений Globals.ThisAddIn.ClntParameters.DBConParameters";
                return 9048;
            }

            if (Globals.ThisAddIn.RepositoryDev == null || Globals.ThisAddIn.RepositoryDev.Model == null)
            {
                ErrMessage = "Не загружен репозиторий разработки Globals.ThisAddIn.RepositoryDev";
                return 9048;
            }

            string RepositoryFile = Globals.ThisAddIn.ClntParameters.RepositoryFile;
            if (string.IsNullOrWhiteSpace(RepositoryFile))
            {
                ErrMessage = "Не задан файл репозитория Globals.ThisAddIn.ClntParameters.RepositoryFile";
                return 9048;
            }

            string RepositoryFilePath;
            string RepositoryDirectory;
            try
            {
                // Environment variable references such as %VAR% are expanded before the path is
                // resolved. A relative value resolves against the process's current directory, and
                // an invalid path gives 1051.
                RepositoryFilePath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(RepositoryFile));
                RepositoryDirectory = Path.GetDirectoryName(RepositoryFilePath);
            }
            catch (Exception E)
            {
                ErrMessage = "Не удалось определить путь к файлу репозитория: " + E.Message;
                return 1051;
            }

            if (string.IsNullOrWhiteSpace(RepositoryDirectory) || !Directory.Exists(RepositoryDirectory))
            {
                ErrMessage = "Не найден каталог файла репозитория: " + RepositoryDirectory;
                return 1051;
            }

            // Example: a repository file Budget.xml gives MSHDataStorage_Budget.sqlite in the same
            // folder, with a connection string made of Data Source= followed by that full path and
            // a semicolon.
            string StorageFileName = "MSHDataStorage_" + Path.GetFileNameWithoutExtension(RepositoryFilePath) + ".sqlite";
            string DBFilePath = Path.Combine(RepositoryDirectory, StorageFileName);
            string ConStr = "Data Source=" + DBFilePath + ";";

            // An existing file is reused as is. Its ownership is checked later inside
            // UpdateStorageStructureOpn through PrepareStorage, which fails with 9055 when the
            // file's MSHStorageInfo row names a different StorageModelId.
            if (!File.Exists(DBFilePath))
            {
                RC = Globals.ThisAddIn.ExternalDB.SQLiteCreateDatabase(DBFilePath, out ErrMessage);
                if (RC != 0) return RC;
            }

            List<MShBDConnectParameters> DBConParameters = Globals.ThisAddIn.ClntParameters.DBConParameters;
            // Matching is by resolved file path, not by code. An entry counts only if its DBCode
            // is non-blank, its TypeDB is SQLite in any letter case, and its Data Source resolves
            // to the same full path compared case-insensitively. Entries written with relative
            // paths or environment variables therefore still match.
            MShBDConnectParameters Parameter = DBConParameters.FirstOrDefault(
                DBParameter => DBParameter != null
                          && !string.IsNullOrWhiteSpace(DBParameter.DBCode)
                          && string.Equals(DBParameter.TypeDB, "SQLite", StringComparison.OrdinalIgnoreCase)
                          && string.Equals(GetConnectionDataSourceFileName(DBParameter.ConString), DBFilePath, StringComparison.OrdinalIgnoreCase));

            if (Parameter == null)
            {
                string NewDBCode = Path.GetFileNameWithoutExtension(StorageFileName);
                string BaseDBCode = NewDBCode;
                int Index = 2;

                // The code starts as the file name without extension. If another entry already
                // uses it, ignoring case, a counter starting at 2 is appended. Example: if
                // MSHDataStorage_Budget is taken, MSHDataStorage_Budget_2 is tried, then _3, until
                // one is free.
                while (DBConParameters.Any(DBParameter => DBParameter != null && string.Equals(DBParameter.DBCode, NewDBCode, StringComparison.OrdinalIgnoreCase)))
                {
                    NewDBCode = BaseDBCode + "_" + Index;
                    Index++;
                }

                Parameter = new MShBDConnectParameters
                {
                    DBCode = NewDBCode,
                    DBDescription = "Локальное SQLite-хранилище результатов модели " + Path.GetFileNameWithoutExtension(RepositoryFilePath),
                    ConString = ConStr,
                    TypeDB = "SQLite",
                    IsReqUsrPssw = false,
                    LastUser = null
                };
                DBConParameters.Add(Parameter);
            }
            else
            {
                // A matched entry keeps its DBCode, but its description, connection string and
                // type are rewritten, the password requirement is turned off and the last user is
                // cleared.
                Parameter.DBDescription = "Локальное SQLite-хранилище результатов модели " + Path.GetFileNameWithoutExtension(RepositoryFilePath);
                Parameter.ConString = ConStr;
                Parameter.TypeDB = "SQLite";
                Parameter.IsReqUsrPssw = false;
                Parameter.LastUser = null;
            }

            try
            {
                // IsUpd marks the client parameters as changed before they are saved. A save
                // exception returns 1051 before this object's setup is touched, so DBCode still
                // names the previous store.
                Globals.ThisAddIn.ClntParameters.IsUpd = true;
                Globals.ThisAddIn.ClntParameters.ZenviVoParametersSave();
            }
            catch (Exception E)
            {
                ErrMessage = "Не удалось сохранить описание SQLite-подключения: " + E.Message;
                return 1051;
            }

            // The setup switches to the new connection only after the connection entry is
            // persisted. Cached task actions hold the old DBCode in DtDbConnectionCode, so they
            // are dropped here.
            DBCode = Parameter.DBCode;
            FileNameStrg = StorageFileName;
            CashCreatedTaskActions.Clear();

            // Saving the setup here makes the new DBCode and file name persist even if the
            // following structure update fails.
            RC = SaveStorageSetup(out ErrMessage);
            if (RC != 0) return RC;

            // The structure update reads areas and dictionaries from RepositoryDev, so the model
            // is loaded first when it holds at most one sheet. The structure update runs only when
            // that load returned 0 or was not needed.
            if (Globals.ThisAddIn.RepositoryDev.Sheets.Count <= 1)
            {
                RC = Globals.ThisAddIn.RepositoryDev.Model.ModelLoadOpn(Globals.ThisAddIn.RepositoryDev, null, out ErrMessage, true);
            }
            if (RC == 0) RC = UpdateStorageStructureOpn(Globals.ThisAddIn.RepositoryDev, out ErrMessage);

            return RC;
        }

        /// <summary>
        /// Extracts the Data Source value with DbConnectionStringBuilder, whose key lookup ignores
        /// letter case, then expands environment variables and returns the full path. A blank
        /// string, a missing key, a blank value, or any parse or path exception yields null, which
        /// never equals the computed storage path.
        /// </summary>
        private static string GetConnectionDataSourceFileName(string ConnectionString)
        {
            if (string.IsNullOrWhiteSpace(ConnectionString)) return null;

            try
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = ConnectionString;

                object DataSourceObj;
                if (!builder.TryGetValue("Data Source", out DataSourceObj) || DataSourceObj == null) return null;

                string DataSource = Environment.ExpandEnvironmentVariables(Convert.ToString(DataSourceObj));
                return string.IsNullOrWhiteSpace(DataSource) ? null : Path.GetFullPath(DataSource);
            }
            catch
            {
                return null;
            }
        }

        //Проверка подключен ли локальный файл-хранилище результатов расчетов
        public bool IsStorage()
        {
            // Whitespace codes were already turned into null by ApplyStorageSetup, so any
            // non-empty code counts as configured. This does not check that the connection exists
            // or can be opened.
            return !string.IsNullOrEmpty(DBCode);
        }

        /// <summary>
        /// The key names here must match those read in ApplyStorageSetup. StorageModelId is
        /// included so the model identifier survives a save and reload.
        /// </summary>
        private Dictionary<string, string> GetStorageSetup()
        {
            return new Dictionary<string, string>
                    { { "DBCode", DBCode },
                      { "FileNameStrg", FileNameStrg },
                      { "TableVersName", TableVersName },
                      { "FieldVersCode", FieldVersCode },
                      { "FieldVersName", FieldVersName },
                      { "TableScenName", TableScenName },
                      { "FieldScenId", FieldScenId },
                      { "FieldScenName", FieldScenName },
                      { "FieldScenDeleted", FieldScenDeleted },
                      { "StorageModelId", StorageModelId } };
        }

        /// <summary>
        /// TryGetValue writes directly into each field, so a missing key first sets the field to
        /// null and the following assignment supplies the default. DBCode and StorageModelId have
        /// no default and stay null. Passing null resets every field to its default.
        /// </summary>
        private void ApplyStorageSetup(Dictionary<string, string> Parameters)
        {
            if (Parameters == null) Parameters = new Dictionary<string, string>();

            if (!Parameters.TryGetValue("DBCode", out DBCode) || string.IsNullOrWhiteSpace(DBCode)) DBCode = null;
            if (!Parameters.TryGetValue("StorageModelId", out StorageModelId) || string.IsNullOrWhiteSpace(StorageModelId)) StorageModelId = null;
            if (!Parameters.TryGetValue("FileNameStrg", out FileNameStrg) || string.IsNullOrWhiteSpace(FileNameStrg))
                FileNameStrg = MShConstants.StorageFileName;
            if (!Parameters.TryGetValue("TableVersName", out TableVersName) || string.IsNullOrWhiteSpace(TableVersName))
                TableVersName = "MSHVersions";
            if (!Parameters.TryGetValue("FieldVersCode", out FieldVersCode) || string.IsNullOrWhiteSpace(FieldVersCode))
                FieldVersCode = "VrCode";
            if (!Parameters.TryGetValue("FieldVersName", out FieldVersName) || string.IsNullOrWhiteSpace(FieldVersName))
                FieldVersName = "VrName";
            if (!Parameters.TryGetValue("TableScenName", out TableScenName) || string.IsNullOrWhiteSpace(TableScenName))
                TableScenName = "MSHScenarios";
            if (!Parameters.TryGetValue("FieldScenId", out FieldScenId) || string.IsNullOrWhiteSpace(FieldScenId))
                FieldScenId = "ScenCode";
            if (!Parameters.TryGetValue("FieldScenName", out FieldScenName) || string.IsNullOrWhiteSpace(FieldScenName))
                FieldScenName = "ScenName";
            if (!Parameters.TryGetValue("FieldScenDeleted", out FieldScenDeleted) || string.IsNullOrWhiteSpace(FieldScenDeleted))
                FieldScenDeleted = "ScenDeleted";

            // Cached task actions embed DBCode and the version and scenario field names, so they
            // are rebuilt after any setup change.
            CashCreatedTaskActions.Clear();
        }

        /// <summary>
        /// Turns a string into a SQL literal by wrapping it in single quotes and doubling any inner
        /// quote, and turns null into the keyword NULL. Example: it's becomes 'it''s'.
        /// </summary>
        private string SqlValue(string Value)
        {
            return Value == null ? "NULL" : "'" + Value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Joins messages on separate lines. A blank addition is ignored and a blank existing
        /// message is replaced. The transaction code uses it so that a failed commit or rollback
        /// message is added to, rather than replacing, the error that led there.
        /// </summary>
        private void AppendError(ref string ErrMessage, string AddMessage)
        {
            if (string.IsNullOrWhiteSpace(AddMessage)) return;

            ErrMessage = string.IsNullOrWhiteSpace(ErrMessage)
                         ? AddMessage
                         : ErrMessage + Environment.NewLine + AddMessage;
        }

        /// <summary>
        /// Creates the model identifier on first use and persists it immediately through
        /// SaveStorageSetup, so the identifier written into a new store matches the one saved in
        /// the setup. Returns 0 without saving when an identifier already exists.
        /// </summary>
        private int EnsureStorageModelId(out string ErrMessage)
        {
            ErrMessage = null;

            if (string.IsNullOrWhiteSpace(StorageModelId))
            {
                StorageModelId = Guid.NewGuid().ToString("N");
                return SaveStorageSetup(out ErrMessage);
            }

            return 0;
        }

        /// <summary>
        /// Expected layout of MSHStorageInfo for CheckTableColumns. It must stay in step with the
        /// column definitions in the CREATE TABLE issued by EnsureStorageInfo.
        /// </summary>
        private List<(string Name, string Type, bool IsNotNull)> GetStorageInfoColumns()
        {
            return new List<(string Name, string Type, bool IsNotNull)>
            {
                (Name: "StorageModelId", Type: "VARCHAR(64)", IsNotNull: true),
                (Name: "StorageFormatVersion", Type: "INTEGER", IsNotNull: true),
                (Name: "CreatedAt", Type: "VARCHAR(32)", IsNotNull: false),
                (Name: "UpdatedAt", Type: "VARCHAR(32)", IsNotNull: false)
            };
        }

        /// <summary>
        /// Creates the ownership table with one row for this model when the table is missing. Then,
        /// if nothing has failed, it runs the ownership check with insertion allowed. That check
        /// also covers an existing but empty table and raises an older format number. If TableExist
        /// itself fails, creation and checking are both skipped.
        /// </summary>
        private int EnsureStorageInfo(out string ErrMessage)
        {
            int RC = 0;
            ErrMessage = null;

            MShExternalDB ExternalDB = Globals.ThisAddIn.ExternalDB;

            if ((RC = EnsureStorageModelId(out ErrMessage)) != 0) return RC;

            bool IsExists;
            if ((RC = ExternalDB.TableExist(DBCode, StorageInfoTableName, out IsExists, out ErrMessage)) == 0 && !IsExists)
            {
                // Timestamps are local time formatted as yyyy-MM-dd HH:mm:ss, which is 19
                // characters and fits VARCHAR(32).
                string DTNow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                RC = ExternalDB.CreateTable(DBCode, StorageInfoTableName,
                                            new[]
                                            {
                                                "StorageModelId VARCHAR(64) NOT NULL",
                                                "StorageFormatVersion INTEGER NOT NULL",
                                                "CreatedAt VARCHAR(32) NULL",
                                                "UpdatedAt VARCHAR(32) NULL"
                                            },
                                            new[]
                                            {
                                                "CREATE INDEX MSHStorageInfo_ModelInd ON MSHStorageInfo(StorageModelId);"
                                            },
                                            out ErrMessage);
                if (RC == 0)
                    RC = ExternalDB.RunSQL(DBCode,
                                           "INSERT INTO MSHStorageInfo (StorageModelId, StorageFormatVersion, CreatedAt, UpdatedAt) " +
                                           "VALUES(" + SqlValue(StorageModelId) + ", " + StorageFormatVersion + ", " + SqlValue(DTNow) + ", " + SqlValue(DTNow) + ")",
                                           out ErrMessage);
            }

            if (RC == 0) RC = CheckStorageInfoOwnership(true, out ErrMessage);

            return RC;
        }

        /// <summary>
        /// Verifies that the store belongs to this model; only the first returned row is examined.
        /// A missing table returns 0 without further checks, and wrong columns give 1020. An empty
        /// table either receives a row (InsertIfEmpty) or is accepted as it is. A different
        /// StorageModelId gives 9055, a higher format gives 9056, and a lower format is raised to
        /// StorageFormatVersion.
        /// </summary>
        private int CheckStorageInfoOwnership(bool InsertIfEmpty, out string ErrMessage)
        {
            int RC = 0;
            ErrMessage = null;

            MShExternalDB ExternalDB = Globals.ThisAddIn.ExternalDB;

            // Even this check may write the setup, because a blank StorageModelId is generated and
            // saved before the comparison. A store stamped with an earlier identifier then fails
            // with 9055.
            if ((RC = EnsureStorageModelId(out ErrMessage)) != 0) return RC;

            bool IsExists;
            if ((RC = ExternalDB.TableExist(DBCode, StorageInfoTableName, out IsExists, out ErrMessage)) != 0 || !IsExists) return RC;

            List<string> IncorrectColumns;
            if ((RC = ExternalDB.CheckTableColumns(DBCode, StorageInfoTableName, GetStorageInfoColumns(), out IncorrectColumns, out ErrMessage)) != 0) return RC;
            if (IncorrectColumns != null && IncorrectColumns.Count > 0)
            {
                RC = 1020;
                ErrMessage = "Структура таблицы " + StorageInfoTableName + " не соответствует формату хранилища: "
                             + string.Join("; ", IncorrectColumns);
                return RC;
            }

            DataSet SetInfo;
            if ((RC = ExternalDB.GetSqlTableSet(DBCode, "SELECT StorageModelId, StorageFormatVersion FROM MSHStorageInfo", StorageInfoTableName, out SetInfo, out ErrMessage, 1)) != 0) return RC;

            if (SetInfo.Tables.Count == 0 || SetInfo.Tables[0].Rows.Count == 0)
            {
                if (InsertIfEmpty)
                {
                    string DTNow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    RC = ExternalDB.RunSQL(DBCode,
                                           "INSERT INTO MSHStorageInfo (StorageModelId, StorageFormatVersion, CreatedAt, UpdatedAt) " +
                                           "VALUES(" + SqlValue(StorageModelId) + ", " + StorageFormatVersion + ", " + SqlValue(DTNow) + ", " + SqlValue(DTNow) + ")",
                                           out ErrMessage);
                }

                return RC;
            }

            // The comparison ignores letter case, so an identifier stored in upper case still
            // matches the lower-case "N" format.
            string StorageModelIdInDb = Convert.ToString(SetInfo.Tables[0].Rows[0]["StorageModelId"]);
            if (!string.Equals(StorageModelIdInDb, StorageModelId, StringComparison.OrdinalIgnoreCase))
            {
                RC = 9055;
                ErrMessage = "Выбранная БД хранилища принадлежит другой модели. " +
                             "Идентификатор модели в БД: " + StorageModelIdInDb + ", " +
                             "идентификатор текущей модели: " + StorageModelId;
                return RC;
            }

            int StorageFormatVersionInDb = 0;
            try
            {
                // A NULL or non-numeric stored format leaves the value at 0, so the update step
                // below treats it as older and raises it.
                StorageFormatVersionInDb = Convert.ToInt32(SetInfo.Tables[0].Rows[0]["StorageFormatVersion"]);
            }
            catch { }

            if (StorageFormatVersionInDb > StorageFormatVersion)
            {
                RC = 9056;
                ErrMessage = "Версия формата хранилища в БД (" + StorageFormatVersionInDb + ") новее версии, поддерживаемой приложением (" + StorageFormatVersion + ")";
                return RC;
            }

            if (StorageFormatVersionInDb < StorageFormatVersion)
            {
                string DTNow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Raises the stored format and refreshes UpdatedAt for this model's row. CreatedAt
                // is left as it was.
                RC = ExternalDB.RunSQL(DBCode,
                                       "UPDATE MSHStorageInfo SET StorageFormatVersion = " + StorageFormatVersion + ", UpdatedAt = " + SqlValue(DTNow) +
                                       " WHERE StorageModelId = " + SqlValue(StorageModelId),
                                       out ErrMessage);
            }

            return RC;
        }

        /// <summary>
        /// The three transaction helpers forward to ExternalDB for the connection named by DBCode.
        /// Callers in this class pair each successful begin with one commit or rollback. Several of
        /// them begin their own transaction while one opened by UpdateStorageStructure or
        /// WriteDictionaryValues is still active.
        /// </summary>
        private int BeginStorageTransaction(out string ErrMessage)
        {
            return Globals.ThisAddIn.ExternalDB.BeginTransaction(DBCode, out ErrMessage);
        }

        private int CommitStorageTransaction(out string ErrMessage)
        {
            return Globals.ThisAddIn.ExternalDB.CommitTransaction(DBCode, out ErrMessage);
        }

        private int RollbackStorageTransaction(out string ErrMessage)
        {
            return Globals.ThisAddIn.ExternalDB.RollbackTransaction(DBCode, out ErrMessage);
        }

        //Обновление структуры хранения результатов расчетов
        public int UpdateStorageStructureOpn(MShFullModel ModFModel, out string ErrMessage, Action<int, int, string> BeforeStage = null)
        {
            return UpdateStorageStructureOpn(ModFModel, null, out ErrMessage, BeforeStage);
        }

        //Обновление структуры хранения результатов расчетов для указанной версии
        public int UpdateStorageStructureOpn(MShFullModel ModFModel, string VersionCode, out string ErrMessage, Action<int, int, string> BeforeStage = null)
        {
            // BeforeStage receives (stage, total, caption) before each of the four steps in
            // UpdateStorageStructure, e.g. (2, 4, ...) before version sync. An already open
            // connection is used and left open. Otherwise the connection is opened here and closed
            // afterwards, and the close code is returned only when the update itself returned 0.
            int RC = 0;
            int RC_Save = 0;

            if (Globals.ThisAddIn.ExternalDB.IsOpen(DBCode)) return UpdateStorageStructure(ModFModel, VersionCode, out ErrMessage, BeforeStage);

            using (Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, GetProgressBar(), out RC, out ErrMessage))
            {
                if (RC == 0) RC = UpdateStorageStructure(ModFModel, VersionCode, out ErrMessage, BeforeStage);
                RC_Save = Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref ErrMessage);
            }

            return RC == 0 ? RC_Save : RC;
        }

        public int UpdateStorageStructure(MShFullModel ModFModel, out string ErrMessage, Action<int, int, string> BeforeStage = null)
        {
            return UpdateStorageStructure(ModFModel, null, out ErrMessage, BeforeStage);
        }

        //Обновление структуры хранения результатов расчетов для указанной версии
        public int UpdateStorageStructure(MShFullModel ModFModel, string VersionCode, out string ErrMessage, Action<int, int, string> BeforeStage = null)
        {
            int RC = 0;
            ErrMessage = null;
            bool IsTransaction = false;

            // Works only on an already open connection and returns 1002 otherwise. The model and
            // DBCode are validated only inside this branch, with 9048 on failure.
            if (Globals.ThisAddIn.ExternalDB.IsOpen(DBCode))
            {
                if (ModFModel == null || ModFModel.Model == null)
                {
                    ErrMessage = "Не задана модель для обновления структуры хранилища";
                    return 9048;
                }

                if (string.IsNullOrWhiteSpace(DBCode))
                {
                    ErrMessage = "Не указано подключение к хранилищу результатов";
                    return 9048;
                }

                // One transaction spans all four stages, so a failure in any of them rolls back
                // what the stages wrote. If the begin itself fails, no stage runs and neither
                // commit nor rollback is attempted.
                RC = BeginStorageTransaction(out ErrMessage);
                IsTransaction = RC == 0;

                if (RC == 0)
                {
                    BeforeStage?.Invoke(1, 4, "Подготовка системных таблиц");
                    // Stage order matters. PrepareStorage creates and checks the ownership,
                    // version and scenario tables that SyncStorageVersions reads and writes.
                    // Dictionary tables and their alias views come next, and area tables come
                    // last.
                    RC = PrepareStorage(out ErrMessage);
                }

                if (RC == 0)
                {
                    BeforeStage?.Invoke(2, 4, "Синхронизация версий модели");
                    RC = SyncStorageVersions(ModFModel, out ErrMessage);
                }

                if (RC == 0)
                {
                    BeforeStage?.Invoke(3, 4, "Обновление структуры таблиц справочников");
                    RC = RefreshDictionariesStructure(ModFModel, out ErrMessage);
                }

                if (RC == 0)
                {
                    BeforeStage?.Invoke(4, 4, "Обновление таблиц областей данных");
                    // Passing true tells SetActionTablesForAllAreas that the connection is already
                    // open. It then calls CreateDtTable directly instead of opening the connection
                    // again for each area.
                    RC = SetActionTablesForAllAreas(ModFModel, out ErrMessage, true);
                }

                if (IsTransaction)
                {
                    string RollbackMessage;
                    if (RC == 0)
                    {
                        // A failed commit replaces RC with the commit code and appends the commit
                        // message. A failed rollback keeps the original code and only appends its
                        // message.
                        int CommitRC = CommitStorageTransaction(out RollbackMessage);
                        if (CommitRC != 0)
                        {
                            RC = CommitRC;
                            AppendError(ref ErrMessage, RollbackMessage);
                        }
                    }
                    else
                    {
                        int RollbackRC = RollbackStorageTransaction(out RollbackMessage);
                        if (RollbackRC != 0) AppendError(ref ErrMessage, RollbackMessage);
                    }
                }
            }
            else
            {
                RC = 1002;
                ErrMessage = "БД не открыта";
            }

            return RC;
        }


        //Подготовка структуры хранения результатов расчетов
        public int PrepareStorageOpn(out string ErrMessage)
        {
            int RC = 0;
            int RC_Save = 0;

            // Same open/close pattern as UpdateStorageStructureOpn: an open connection is used and
            // left open, and otherwise the core's code wins over the close code.
            if (Globals.ThisAddIn.ExternalDB.IsOpen(DBCode)) return PrepareStorage(out ErrMessage);

            using (Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, GetProgressBar(), out RC, out ErrMessage))
            {
                if (RC == 0) RC = PrepareStorage(out ErrMessage);
                RC_Save = Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref ErrMessage);
            }

            return RC == 0 ? RC_Save : RC;
        }

        //Подготовка структуры хранения результатов расчетов
        public int PrepareStorage(out string ErrMessage)
        {
            int RC;
            ErrMessage = null;

            MShExternalDB ExternalDB = Globals.ThisAddIn.ExternalDB;

            // Ownership is checked first, so nothing is created in a database that belongs to
            // another model or uses a newer format. The versions table and the scenarios table are
            // then each created when missing and checked against their expected columns. A
            // mismatch returns 1020 with the list of problems.
            if ((RC = EnsureStorageInfo(out ErrMessage)) != 0) return RC;

            bool IsExists;
            // The versions table holds the integer version code and an optional name, with a
            // non-unique index on the code. With the default names this is MSHVersions(VrCode
            // INTEGER NOT NULL, VrName VARCHAR(255) NULL) plus index MSHVersions_Ind.
            if ((RC = ExternalDB.TableExist(DBCode, TableVersName, out IsExists, out ErrMessage)) == 0 && !IsExists)
                RC = ExternalDB.CreateTable(DBCode, TableVersName,
                                            new[] { FieldVersCode + " INTEGER NOT NULL",
                                                    FieldVersName + " VARCHAR(255) NULL" },
                                            new[] { "CREATE INDEX " + TableVersName + "_Ind ON " + TableVersName + "(" + FieldVersCode + ");" }, out ErrMessage);
            if (RC == 0)
            {
                List<string> IncorrectColumns;
                // The check runs even for a freshly created table, so the DDL above and this
                // column list must describe the same layout.
                RC = ExternalDB.CheckTableColumns(DBCode, TableVersName,
                                                  new List<(string Name, string Type, bool IsNotNull)> { (Name: FieldVersCode, Type: "INTEGER", IsNotNull: true),
                                                                                                         (Name: FieldVersName, Type: "VARCHAR(255)", IsNotNull: false),
                                                                                                        },
                                                  out IncorrectColumns, out ErrMessage);
                if (RC == 0 && IncorrectColumns.Count > 0)
                {
                    RC = 1020;
                    ErrMessage = "Структура таблицы " + TableVersName + " не соответствует формату хранилища: " + string.Join("; ", IncorrectColumns);
                }
            }

            // Scenario ids are generated by the database. The identity syntax is chosen from the
            // connection's exact TypeDB string, and any type other than MSAccess12.0, MSSQL or
            // PostgreSQL gets the SQLite form. The connection must be registered in
            // ExternalDB.DBConnections, otherwise 1015.
            if (RC == 0 && (RC = ExternalDB.TableExist(DBCode, TableScenName, out IsExists, out ErrMessage)) == 0 && !IsExists)
            {
                MShDBConnection TDBCon;
                if (ExternalDB.DBConnections.TryGetValue(DBCode, out TDBCon))
                {
                    string IdentityField;
                    if (TDBCon.TypeDB == "SQLite") IdentityField = FieldScenId + " INTEGER PRIMARY KEY AUTOINCREMENT";
                    else if (TDBCon.TypeDB == "MSAccess12.0") IdentityField = FieldScenId + " COUNTER PRIMARY KEY";
                    else if (TDBCon.TypeDB == "MSSQL") IdentityField = FieldScenId + " INT IDENTITY(1,1) PRIMARY KEY";
                    else if (TDBCon.TypeDB == "PostgreSQL") IdentityField = FieldScenId + " INTEGER GENERATED ALWAYS AS IDENTITY PRIMARY KEY";
                    else IdentityField = FieldScenId + " INTEGER PRIMARY KEY AUTOINCREMENT";
                    // Each scenario row carries the version code it belongs to, indexed for the
                    // reference lookups in SyncStorageVersions and CheckVersionDeletionsCore. The
                    // deleted flag column is nullable and is set by SetScenarioDeletedCore.
                    RC = ExternalDB.CreateTable(DBCode, TableScenName,
                                                new[] {IdentityField,
                                                       FieldScenName + " VARCHAR(255) NULL",
                                                       FieldVersCode + " INTEGER NOT NULL",
                                                       FieldScenDeleted + " INTEGER"}, new[] { "CREATE INDEX " + TableScenName + "_Ind ON " + TableScenName + "(" + FieldVersCode + ");" }, out ErrMessage);
                }
                else
                {
                    RC = 1015;
                    ErrMessage = "Не найдено открытое подключение к хранилищу '" + DBCode + "'";
                }
            }
            if (RC == 0)
            {
                List<string> IncorrectColumns;
                RC = ExternalDB.CheckTableColumns(DBCode, TableScenName,
                                                  new List<(string Name, string Type, bool IsNotNull)> { (Name: FieldScenId, Type: "INTEGER", IsNotNull: true),
                                                                                                         (Name: FieldScenName, Type: "VARCHAR(255)", IsNotNull: false),
                                                                                                         (Name: FieldVersCode, Type: "INTEGER", IsNotNull: true),
                                                                                                         (Name: FieldScenDeleted, Type: "INTEGER", IsNotNull: false),
                                                                                                        },
                                                  out IncorrectColumns, out ErrMessage);
                if (RC == 0 && IncorrectColumns.Count > 0)
                {
                    RC = 1020;
                    ErrMessage = "Структура таблицы " + TableScenName + " не соответствует формату хранилища: " + string.Join("; ", IncorrectColumns);
                }
            }

            return RC;
        }

        //Синхронизация таблицы версий MSHVERSIONS в хранилище с таблицей версий модели RepositoryAdmin.Versions
        public int SyncStorageVersions(MShFullModel ModFModel, out string ErrMessage)
        {
            return SyncStorageVersions(ModFModel, null, out ErrMessage);
        }

        /// <summary>
        /// Makes the store's version table follow RepositoryAdmin.Versions. Model versions not in
        /// Deleted state are inserted or renamed, and stored versions absent from the model are
        /// kept. Only codes passed in explicitlyDeletedVersionCodes may be removed, and only when
        /// no scenario row refers to them. The model is validated fully before any database work,
        /// and a non-integer or repeated code returns 9048. The database part runs in its own
        /// transaction.
        /// </summary>
        public int SyncStorageVersions(MShFullModel ModFModel, IEnumerable<string> explicitlyDeletedVersionCodes, out string ErrMessage)
        {
            ErrMessage = null;

            if (Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryAdmin == null || Globals.ThisAddIn.RepositoryAdmin.Versions == null || Globals.ThisAddIn.RepositoryAdmin.Versions.Values == null)
            {
                ErrMessage = "Не загружен RepositoryAdmin.Versions для синхронизации с хранилищем";
                return 9048;
            }

            List<MShDicValue> ModelVersions = Globals.ThisAddIn.RepositoryAdmin.Versions.Values;
            MShExternalDB ExternalDB = Globals.ThisAddIn.ExternalDB;

            Dictionary<int, MShDicValue> ActualVersions = new Dictionary<int, MShDicValue>();
            HashSet<int> ExplicitlyDeleted = new HashSet<int>();

            // Example: model versions 0 "Base", 1 "Plan" and 2 in Deleted state give
            // ActualVersions {0, 1}. Version 2 is then neither inserted nor removed unless it is
            // also passed as explicitly deleted.
            foreach (MShDicValue ModelVersion in ModelVersions.Where(v => v != null))
            {
                int VersionCode;
                if (string.IsNullOrWhiteSpace(ModelVersion.ValCode) || !int.TryParse(ModelVersion.ValCode, out VersionCode))
                {
                    ErrMessage = "Некорректный код версии RepositoryAdmin: " + ModelVersion.ValCode;
                    return 9048;
                }

                if (ModelVersion.State == MShDicValue.DicValueState.Deleted)
                {
                    // Удалённая вкладка не является новой версией и не может вставляться
                    // автоматически. Удалять её без подтверждения тоже нельзя, потому что
                    // синхронизация выполняется при открытии, построении и сохранении
                    // хранилища. Удаление разрешается только после явного подтверждения
                    // пользователя и проверки наличия связанных сценариев.
                    continue;
                }

                if (ActualVersions.ContainsKey(VersionCode))
                {
                    ErrMessage = "Повторяющийся код версии RepositoryAdmin: " + VersionCode;
                    return 9048;
                }

                ActualVersions.Add(VersionCode, ModelVersion);
            }

            // A code listed as deleted that is still an active model version is ignored, so a
            // version restored after deletion is never removed. An unparsable code returns 9048
            // before the transaction starts.
            if (explicitlyDeletedVersionCodes != null)
            {
                foreach (string DeletedCode in explicitlyDeletedVersionCodes)
                {
                    int DeletedVersionCode;
                    if (!int.TryParse(DeletedCode, out DeletedVersionCode))
                    {
                        ErrMessage = "Некорректный код удалённой версии: " + DeletedCode;
                        return 9048;
                    }

                    if (!ActualVersions.ContainsKey(DeletedVersionCode))
                        ExplicitlyDeleted.Add(DeletedVersionCode);
                }
            }

            int RC = BeginStorageTransaction(out ErrMessage);
            if (RC != 0) return RC;

            DataSet VersionsSet;
            RC = ExternalDB.GetSqlTableSet(DBCode,
                "select " + FieldVersCode + ", " + FieldVersName + " from " + TableVersName,
                "Versions", out VersionsSet, out ErrMessage);

            // A read that succeeds but returns no table is treated as an error, so the comparison
            // below always has stored rows to work from, even if there are none.
            if (RC == 0 && (VersionsSet == null || VersionsSet.Tables.Count == 0))
            {
                RC = 9048;
                ErrMessage = "Не удалось прочитать таблицу версий хранилища";
            }

            if (RC == 0)
            {
                Dictionary<int, string> StoredVersions = new Dictionary<int, string>();
                // Stored rows are indexed by code. If the table holds the same code twice, the
                // later row's name wins.
                foreach (DataRow Row in VersionsSet.Tables[0].Rows)
                {
                    int StoredVersionCode = Convert.ToInt32(Row[FieldVersCode]);
                    StoredVersions[StoredVersionCode] = Convert.ToString(Row[FieldVersName]);
                }

                foreach (KeyValuePair<int, MShDicValue> ActualVersion in ActualVersions)
                {
                    MShDicValue ModelVersion = ActualVersion.Value;
                    // The stored name is the version's first attribute value, or ValName when that
                    // is blank. UpsertCurrentVersionForScenario uses the same rule, so both paths
                    // write identical names.
                    string ActualName = ModelVersion.AttrVals != null && ModelVersion.AttrVals.Length > 0
                                        ? Convert.ToString(ModelVersion.AttrVals[0])
                                        : null;
                    if (string.IsNullOrWhiteSpace(ActualName)) ActualName = ModelVersion.ValName;

                    string StoredName;
                    // Missing codes are inserted. Existing codes are updated only when the name
                    // differs under an exact, case-sensitive comparison. Example: stored 1 "Draft"
                    // against model 1 "Plan" produces one UpdateRow setting the name to Plan where
                    // the code is 1.
                    if (!StoredVersions.TryGetValue(ActualVersion.Key, out StoredName))
                    {
                        RC = ExternalDB.RunSQL(DBCode,
                                               "insert into " + TableVersName + " (" + FieldVersCode + ", " + FieldVersName + ") values (" +
                                               ActualVersion.Key + ", " + SqlValue(ActualName) + ")",
                                               out ErrMessage);
                    }
                    else if (!string.Equals(StoredName, ActualName, StringComparison.Ordinal))
                    {
                        RC = ExternalDB.UpdateRow(DBCode, TableVersName,
                                                  new List<(string Name, string Type, object Value)> { (Name: FieldVersName, Type: "TEXT", Value: ActualName) },
                                                  new List<(string Name, string Type, object Value)> { (Name: FieldVersCode, Type: "INTEGER", Value: ActualVersion.Key) },
                                                  out ErrMessage);
                    }

                    if (RC != 0) break;
                }

                if (RC == 0)
                {
                    // Deletion candidates not present in the store are skipped. A candidate
                    // referenced by at least one scenario row, whatever that row's deleted flag,
                    // keeps its version row without any error. Example: explicit "3" with stored
                    // version 3 and no scenarios is deleted; with scenarios it stays.
                    foreach (int DeletedVersionCode in ExplicitlyDeleted)
                    {
                        if (!StoredVersions.ContainsKey(DeletedVersionCode)) continue;

                        DataSet ReferencedScenariosSet;
                        RC = ExternalDB.GetSqlTableSet(DBCode,
                            "select " + FieldScenId + " from " + TableScenName +
                            " where " + FieldVersCode + " = " + DeletedVersionCode,
                            "ReferencedScenarios", out ReferencedScenariosSet, out ErrMessage, 1);
                        if (RC != 0) break;

                        if (ReferencedScenariosSet != null && ReferencedScenariosSet.Tables.Count > 0 &&
                            ReferencedScenariosSet.Tables[0].Rows.Count > 0)
                        {
                            // Если у версии есть связанные сценарии, запись
                            // версии не удаляется.
                            continue;
                        }

                        RC = ExternalDB.RunSQL(DBCode,
                            "delete from " + TableVersName + " where " + FieldVersCode + " = " + DeletedVersionCode,
                            out ErrMessage);
                        if (RC != 0) break;
                    }
                }
            }

            string EndTransactionMessage;
            // The first failing statement stops both loops, and the rollback then undoes all
            // inserts, renames and deletions of this call.
            if (RC == 0)
            {
                int CommitRC = CommitStorageTransaction(out EndTransactionMessage);
                if (CommitRC != 0)
                {
                    RC = CommitRC;
                    AppendError(ref ErrMessage, EndTransactionMessage);
                }
            }
            else
            {
                int RollbackRC = RollbackStorageTransaction(out EndTransactionMessage);
                if (RollbackRC != 0) AppendError(ref ErrMessage, EndTransactionMessage);
            }

            return RC;
        }

        public int SyncStorageVersionsOpn(out string ErrMessage, IEnumerable<string> explicitlyDeletedVersionCodes = null)
        {
            ErrMessage = null;

            // With no configured store, this does nothing and returns 0. Both calls below pass
            // RepositoryAdmin as the model.
            if (string.IsNullOrWhiteSpace(DBCode)) return 0;

            if (Globals.ThisAddIn.ExternalDB.IsOpen(DBCode))
                return SyncStorageVersions(Globals.ThisAddIn.RepositoryAdmin, explicitlyDeletedVersionCodes, out ErrMessage);

            int RC;
            int CloseRC;
            using (Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, GetProgressBar(), out RC, out ErrMessage))
            {
                if (RC == 0) RC = SyncStorageVersions(Globals.ThisAddIn.RepositoryAdmin, explicitlyDeletedVersionCodes, out ErrMessage);
                CloseRC = Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref ErrMessage);
            }

            return RC != 0 ? RC : CloseRC;
        }

        /// <summary>
        /// Chooses which model's store receives version changes. RepositoryDev's store is used when
        /// RepositoryDev is loaded and its store is configured. RepositoryAdmin's store is used
        /// only when RepositoryDev is not loaded at all. A loaded RepositoryDev without a
        /// configured store yields an unconfigured or null storage and 0, with any message cleared,
        /// and callers treat that as nothing to do.
        /// </summary>
        private static int TryGetVersionSyncStorage(out MSHStorage storage, out string errMessage)
        {
            storage = null;
            errMessage = null;

            if (Globals.ThisAddIn == null) return 0;

            MShFullModel repositoryDev = Globals.ThisAddIn.RepositoryDev;
            MShFullModel repositoryAdmin = Globals.ThisAddIn.RepositoryAdmin;

            int ruleRC = 0;

            if (repositoryDev != null)
            {
                ruleRC = Globals.ThisAddIn.TryGetStorage(repositoryDev, out storage, out errMessage);
                if (ruleRC != 0) return ruleRC;

                if (storage != null && storage.IsStorage()) return 0;
            }

            if (repositoryDev == null && repositoryAdmin != null)
            {
                ruleRC = Globals.ThisAddIn.TryGetStorage(repositoryAdmin, out storage, out errMessage);
                if (ruleRC != 0) return ruleRC;
            }

            if (storage == null || !storage.IsStorage()) errMessage = null;

            return 0;
        }

        public int CheckVersionDeletionsOpn(IEnumerable<string> versionCodes, out string errMessage)
        {
            errMessage = null;
            // Null or empty input returns 0 without opening the database.
            if (versionCodes == null || !versionCodes.Any()) return 0;

            int RC = 0;

            if (Globals.ThisAddIn.ExternalDB.IsOpen(DBCode))
                return CheckVersionDeletionsCore(versionCodes, out errMessage);

            using (Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, GetProgressBar(), out RC, out errMessage))
            {
                if (RC == 0)
                    RC = CheckVersionDeletionsCore(versionCodes, out errMessage);

                int CloseRC = Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref errMessage);
                if (RC == 0) RC = CloseRC;
            }

            return RC;
        }

        /// <summary>
        /// Checks each distinct code, with case-insensitive duplicates removed, and stops at the
        /// first problem. A non-integer, code 0, or any scenario row referring to the version
        /// returns 9048. Example: "2", "2", "0" queries version 2 once and then rejects 0.
        /// </summary>
        private int CheckVersionDeletionsCore(IEnumerable<string> versionCodes, out string errMessage)
        {
            errMessage = null;

            foreach (string VersionCodeText in versionCodes.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                int VersionCode;
                if (!int.TryParse(VersionCodeText, out VersionCode))
                {
                    errMessage = "Некорректный код удаляемой версии: " + VersionCodeText;
                    return 9048;
                }

                if (VersionCode == 0)
                {
                    errMessage = "Базовую версию (код 0) нельзя удалить";
                    return 9048;
                }

                DataSet ReferencedScenariosSet;
                int RC = Globals.ThisAddIn.ExternalDB.GetSqlTableSet(DBCode,
                    "select " + FieldScenId + " from " + TableScenName +
                    " where " + FieldVersCode + " = " + VersionCode,
                    "ReferencedScenarios", out ReferencedScenariosSet, out errMessage, 1);
                if (RC != 0) return RC;

                if (ReferencedScenariosSet != null &&
                    ReferencedScenariosSet.Tables.Count > 0 &&
                    ReferencedScenariosSet.Tables[0].Rows.Count > 0)
                {
                    errMessage = "Нельзя удалить версию " + VersionCode +
                                 ": в хранилище имеются связанные сценарии.";
                    return 9048;
                }
            }

            return 0;
        }

        /// <summary>
        /// Static entry point for code that edits RepositoryAdmin versions. Blank codes are dropped
        /// and duplicates removed. With no codes left, no RepositoryAdmin, or no configured store,
        /// the result is 0, so nothing blocks the deletion.
        /// </summary>
        public static int CheckRepositoryAdminVersionDeletionsIfConfigured(IEnumerable<string> versionCodes, out string errMessage)
        {
            errMessage = null;
            if (versionCodes == null) return 0;

            List<string> Codes = versionCodes
                                 .Where(c => !string.IsNullOrWhiteSpace(c))
                                 .Distinct(StringComparer.OrdinalIgnoreCase)
                                 .ToList();
            if (Codes.Count == 0) return 0;

            if (Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryAdmin == null) return 0;

            MSHStorage Storage;
            int RC = TryGetVersionSyncStorage(out Storage, out errMessage);
            if (RC != 0) return RC;
            if (Storage == null || !Storage.IsStorage()) return 0;

            return Storage.CheckVersionDeletionsOpn(Codes, out errMessage);
        }

        /// <summary>
        /// Pushes RepositoryAdmin versions to the store chosen by TryGetVersionSyncStorage. Returns
        /// 0 without any database work when RepositoryAdmin is not loaded or no store is
        /// configured.
        /// </summary>
        public static int SyncRepositoryAdminVersionsIfConfigured(out string errMessage, IEnumerable<string> explicitlyDeletedVersionCodes = null)
        {
            errMessage = null;

            if (Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryAdmin == null) return 0;

            MSHStorage Storage;
            int RC = TryGetVersionSyncStorage(out Storage, out errMessage);
            if (RC != 0) return RC;

            if (Storage == null || !Storage.IsStorage()) return 0;

            return Storage.SyncStorageVersionsOpn(out errMessage, explicitlyDeletedVersionCodes);
        }

        //Запись элементов всех справочников, связанных с областями трансформации, в хранилище
        public int RefreshDictionariesOpn(MShFullModel ModFModel, out string ErrMessage)
        {
            // Uses the version currently loaded in the model. A model without Model or Vers gives
            // a null code, which WriteDictionaryValues rejects with 9048.
            string VersionCode =
                ModFModel != null && ModFModel.Model != null && ModFModel.Model.Vers != null
                ? ModFModel.Model.Vers.ValCode
                : null;

            return WriteDictionaryValuesOpn(ModFModel, VersionCode, out ErrMessage);
        }

        public int RefreshDictionariesOpn(MShFullModel ModFModel, string VersionCode, out string ErrMessage)
        {
            return WriteDictionaryValuesOpn(ModFModel, VersionCode, out ErrMessage);
        }

        public int WriteDictionaryValuesOpn(MShFullModel ModFModel, string VersionCode, out string ErrMessage)
        {
            int RC = 0;
            int RC_Save = 0;

            // Same open/close pattern as the other ...Opn methods; the write's code takes priority
            // over the close code.
            if (Globals.ThisAddIn.ExternalDB.IsOpen(DBCode))
                return WriteDictionaryValues(ModFModel, VersionCode, out ErrMessage);

            using (Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, GetProgressBar(), out RC, out ErrMessage))
            {
                if (RC == 0) RC = WriteDictionaryValues(ModFModel, VersionCode, out ErrMessage);
                RC_Save = Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref ErrMessage);
            }

            return RC == 0 ? RC_Save : RC;
        }

        /// <summary>
        /// Replaces, for one version, the rows of every original dictionary table with the values
        /// currently loaded in the model. Version and load problems are rejected with 9048 before a
        /// transaction starts. Writing runs in one transaction that stops and rolls back at the
        /// first failing dictionary.
        /// </summary>
        public int WriteDictionaryValues(MShFullModel ModFModel, string VersionCode, out string ErrMessage)
        {
            ErrMessage = null;

            if (ModFModel == null || ModFModel.Model == null)
            {
                ErrMessage = "Не задана модель-источник для записи элементов справочников";
                return 9048;
            }

            // Этот механизм предназначен только для данных репозитория разработчика (RepositoryAdmin).
            // В нём могут быть несколько версий, поэтому запись выполняется только для явно выбранной версии.
            if (Globals.ThisAddIn == null || !Object.ReferenceEquals(ModFModel, Globals.ThisAddIn.RepositoryAdmin))
            {
                ErrMessage = "Элементы справочников в хранилище можно записывать только из Globals.ThisAddIn.RepositoryAdmin";
                return 9048;
            }

            long VersionCodeNumber;
            if (String.IsNullOrWhiteSpace(VersionCode) || !Int64.TryParse(VersionCode, out VersionCodeNumber))
            {
                ErrMessage = "Не задан корректный код выбранной версии для записи элементов справочников";
                return 9048;
            }

            // The code is normalised through Int64. Example: " 7", "+7" and "07" all become "7".
            // The normalised text must then equal both VerCodeLoaded and Model.Vers.ValCode,
            // ignoring case.
            VersionCode = VersionCodeNumber.ToString();

            string ModelVersionCode = ModFModel.VerCodeLoaded;
            string LoadedVersionCode = ModFModel.Model.Vers != null ? ModFModel.Model.Vers.ValCode : null;
            if (!String.Equals(ModelVersionCode, VersionCode, StringComparison.OrdinalIgnoreCase) ||
                !String.Equals(LoadedVersionCode, VersionCode, StringComparison.OrdinalIgnoreCase))
            {
                ErrMessage = "Данные выбранной версии не загружены в RepositoryAdmin. " +
                             "Повторно выберите версию перед записью справочников в хранилище.";
                return 9048;
            }

            // Only dictionaries that also appear as non-alias entries in General are written.
            // Alias copies are served by views built in RefreshDictionaryAliasView and need no
            // rows of their own.
            Dictionary<string, MShDicValue> DictionaryGnByCode = GetOriginalDictionaryGnByCode(ModFModel);

            int RC = 0;

            // Перед записью каждого справочника проверяется, что его данные уже
            // успешно загружены в модель.
            foreach (KeyValuePair<string, MShDictionary> DicPair in ModFModel.Model.Dictionaries)
            {
                // This whole pass finishes before the transaction, so a single unloaded dictionary
                // stops the write with nothing deleted.
                if (!DictionaryGnByCode.ContainsKey(DicPair.Key)) continue;

                MShDictionary Dictionary = DicPair.Value;
                if (Dictionary == null || !Dictionary.IsLoaded)
                {
                    ErrMessage = "Данные справочника '" + (Dictionary == null ? DicPair.Key : Dictionary.ObjName) +
                                 "' не загружены для выбранной версии. Повторно выберите версию.";
                    return 9048;
                }
            }

            bool IsTransaction = false;
            RC = BeginStorageTransaction(out ErrMessage);
            IsTransaction = RC == 0;

            if (RC == 0)
            {
                foreach (KeyValuePair<string, MShDictionary> DictionaryPair in ModFModel.Model.Dictionaries)
                {
                    if (!DictionaryGnByCode.ContainsKey(DictionaryPair.Key)) continue;

                    MShDictionary Dic = DictionaryPair.Value;
                    // Dictionaries without FormulaIdent, key field name or key field type are
                    // skipped silently. This matches RefreshDictionariesStructure, which creates
                    // no table for them either.
                    if (Dic == null || String.IsNullOrWhiteSpace(Dic.FormulaIdent) ||
                        String.IsNullOrWhiteSpace(Dic.KeyCodeFieldName) ||
                        String.IsNullOrWhiteSpace(Dic.KeyCodeFieldType))
                        continue;

                    bool TableExists;
                    string DicTableName = "MSH" + Dic.FormulaIdent;
                    RC = Globals.ThisAddIn.ExternalDB.TableExist(DBCode, DicTableName, out TableExists, out ErrMessage);
                    // The table is expected from an earlier structure update. A missing table
                    // fails with 9048 instead of being created here.
                    if (RC == 0 && !TableExists)
                    {
                        RC = 9048;
                        ErrMessage = "В хранилище отсутствует таблица справочника '" + DicTableName +
                                     "'. Сначала выполните обновление структуры хранилища.";
                    }

                    if (RC == 0) RC = RefreshDictionaryValues(ModFModel, Dic, VersionCode, out ErrMessage);
                    if (RC != 0) break;
                }
            }

            if (IsTransaction)
            {
                string RollbackMessage;
                if (RC == 0)
                {
                    int CommitRC = CommitStorageTransaction(out RollbackMessage);
                    if (CommitRC != 0)
                    {
                        RC = CommitRC;
                        AppendError(ref ErrMessage, RollbackMessage);
                    }
                }
                else
                {
                    int RollbackRC = RollbackStorageTransaction(out RollbackMessage);
                    if (RollbackRC != 0) AppendError(ref ErrMessage, RollbackMessage);
                }
            }

            return RC;
        }

        // Обновляет/вставляет текущую версию модели в системную таблицу версий хранилища.
        private int UpsertCurrentVersionForScenario(MShFullModel FModel, out string ErrMessage)
        {
            ErrMessage = null;

            // Requires a current version whose code is an integer and which exists, not in Deleted
            // state, in RepositoryAdmin.Versions under the same code text (exact comparison).
            // Otherwise the method returns 9048.
            if (FModel == null || FModel.Model == null || FModel.Model.Vers == null)
            {
                ErrMessage = "Не определена текущая версия модели для сохранения сценария";
                return 9048;
            }

            MShDicValue Version = FModel.Model.Vers;
            int VersionCode;
            if (string.IsNullOrWhiteSpace(Version.ValCode) || !int.TryParse(Version.ValCode, out VersionCode))
            {
                ErrMessage = "Код текущей версии должен быть целым числом";
                return 9048;
            }

            // Имя в хранилище всегда синхронизируется с версией из RepositoryAdmin.Versions.
            MSHVersions ModelVersions = Globals.ThisAddIn != null && Globals.ThisAddIn.RepositoryAdmin != null
                                        ? Globals.ThisAddIn.RepositoryAdmin.Versions : null;
            MShDicValue ModelVersion = ModelVersions != null && ModelVersions.Values != null
                ? ModelVersions.Values.FirstOrDefault(v => v != null && v.State != MShDicValue.DicValueState.Deleted
                                                 && string.Equals(v.ValCode, Version.ValCode, StringComparison.Ordinal))
                : null;

            if (ModelVersion == null)
            {
                ErrMessage = "Версия сценария отсутствует в RepositoryAdmin.Versions: " + Version.ValCode;
                return 9048;
            }

            string ActualName = ModelVersion.AttrVals != null && ModelVersion.AttrVals.Length > 0
                                ? Convert.ToString(ModelVersion.AttrVals[0])
                                : null;
            if (string.IsNullOrWhiteSpace(ActualName)) ActualName = ModelVersion.ValName;

            DataSet Set;
            // Looks up the row for this code. If it is found, the name is updated only when it
            // differs exactly; otherwise a row is inserted. A NULL stored name reads as an empty
            // string, so it counts as equal to a null model name and no update is made.
            int RC = Globals.ThisAddIn.ExternalDB.GetSqlTableSet(DBCode,
                string.Format("select {0}, {1} from {2} where {3} = {4}",
                              FieldVersCode, FieldVersName, TableVersName, FieldVersCode, VersionCode),
                "CurrentVersion", out Set, out ErrMessage, 1);
            if (RC != 0) return RC;

            DataTable Table = Set != null && Set.Tables.Count > 0 ? Set.Tables[0] : null;
            if (Table != null && Table.Rows.Count > 0)
            {
                string CurrentName = Convert.ToString(Table.Rows[0][FieldVersName]);
                if (!string.Equals(CurrentName, ActualName ?? string.Empty, StringComparison.Ordinal))
                    RC = Globals.ThisAddIn.ExternalDB.UpdateRow(DBCode, TableVersName,
                        new List<(string Name, string Type, object Value)>
                        { (Name: FieldVersName, Type: "TEXT", Value: ActualName) },
                        new List<(string Name, string Type, object Value)>
                        { (Name: FieldVersCode, Type: "INTEGER", Value: VersionCode) },
                        out ErrMessage);
            }
            else
            {
                RC = Globals.ThisAddIn.ExternalDB.RunSQL(DBCode,
                    string.Format("insert into {0} ({1}, {2}) values({3}, {4})",
                                  TableVersName, FieldVersCode, FieldVersName, VersionCode, SqlValue(ActualName)),
                    out ErrMessage);
            }

            return RC;
        }

        /// <summary>
        /// Creates or extends the tables of original dictionaries first and then rebuilds the alias
        /// views, so each view's source table exists when the view is created. It stops at the
        /// first failure and opens no transaction at this level.
        /// </summary>
        public int RefreshDictionariesStructure(MShFullModel ModFModel, out string ErrMessage)
        {
            ErrMessage = null;

            if (ModFModel == null || ModFModel.Model == null)
            {
                ErrMessage = "Не задана модель-источник для обновления структуры справочников";
                return 9048;
            }

            int RC = 0;
            Dictionary<string, MShDicValue> DictionaryAliasGnByCode = GetDictionaryAliasGnByCode(ModFModel);
            Dictionary<string, MShDicValue> DictionaryGnByExternalCode = GetOriginalDictionaryGnByCode(ModFModel);

            foreach (KeyValuePair<string, MShDictionary> DictionaryPair in ModFModel.Model.Dictionaries)
            {
                if (!DictionaryGnByExternalCode.ContainsKey(DictionaryPair.Key)) continue;

                MShDictionary Dic = DictionaryPair.Value;
                if (Dic == null || String.IsNullOrWhiteSpace(Dic.FormulaIdent) ||
                    String.IsNullOrWhiteSpace(Dic.KeyCodeFieldName) ||
                    String.IsNullOrWhiteSpace(Dic.KeyCodeFieldType))
                    continue;

                RC = RefreshDictionaryStructure(ModFModel, Dic, out ErrMessage);
                if (RC != 0) break;
            }

            if (RC == 0)
            {
                foreach (KeyValuePair<string, MShDicValue> AliasPair in DictionaryAliasGnByCode)
                {
                    // Views are built for every alias entry found in General. An alias whose
                    // original dictionary is unknown or has no table stops the loop with 9048.
                    RC = RefreshDictionaryAliasView(ModFModel, AliasPair.Value, out ErrMessage);
                    if (RC != 0) break;
                }
            }

            return RC;
        }

        //Обновление данных в таблицах хранения данных справочников, связанных с областями трансформации
        public int RefreshDictionaries(MShFullModel ModFModel, out string ErrMessage)
        {
            string VersionCode =
                ModFModel != null && ModFModel.Model != null && ModFModel.Model.Vers != null
                ? ModFModel.Model.Vers.ValCode
                : null;

            // Same as RefreshDictionariesOpn, but it neither opens nor closes the connection.
            return WriteDictionaryValues(ModFModel, VersionCode, out ErrMessage);
        }

        public int RefreshDictionaries(MShFullModel ModFModel, string VersionCode, out string ErrMessage)
        {
            return WriteDictionaryValues(ModFModel, VersionCode, out ErrMessage);
        }

        //Обновление данных в таблице хранения данных справочника, связанного с областью трансформации
        public int RefreshDictionary(MShFullModel ModFModel, MShDictionary Dic, out string ErrMessage)
        {
            string VersionCode =
                ModFModel != null && ModFModel.Model != null && ModFModel.Model.Vers != null
                ? ModFModel.Model.Vers.ValCode
                : null;

            return RefreshDictionary(ModFModel, Dic, VersionCode, out ErrMessage);
        }

        public int RefreshDictionary(MShFullModel ModFModel, MShDictionary Dic, string VersionCode, out string ErrMessage)
        {
            int RC = 0;
            ErrMessage = null;

            // Writes one dictionary's rows without the RepositoryAdmin and loaded-version checks
            // of WriteDictionaryValues and without checking that the table exists. A dictionary
            // lacking FormulaIdent or key field name/type is skipped and 0 is returned.
            if (Dic != null && Dic.FormulaIdent != null &&
                !String.IsNullOrEmpty(Dic.KeyCodeFieldName) && !String.IsNullOrEmpty(Dic.KeyCodeFieldType))
                RC = RefreshDictionaryValues(ModFModel, Dic, VersionCode, out ErrMessage);

            return RC;
        }

        /// <summary>
        /// Maps the codes of General entries that are also keys of Model.Dictionaries, leaving out
        /// entries whose GetGnType is 26, which GetDictionaryAliasGnByCode collects. Lookups into
        /// the result ignore letter case. An incomplete model gives an empty map, so no dictionary
        /// table is then written or created.
        /// </summary>
        private Dictionary<string, MShDicValue> GetOriginalDictionaryGnByCode(MShFullModel ModFModel)
        {
            Dictionary<string, MShDicValue> SubjectGnByCode = new Dictionary<string, MShDicValue>(StringComparer.OrdinalIgnoreCase);
            if (!(ModFModel != null && ModFModel.Model != null && ModFModel.Model.General != null &&
                  ModFModel.Model.General.Values != null && ModFModel.Model.Dictionaries != null))
                return SubjectGnByCode;

            foreach (MShDicValue Gn in ModFModel.Model.General.Values)
            {
                if (Gn == null || String.IsNullOrWhiteSpace(Gn.ValCode)) continue;
                if (Gn.GetGnType() == 26) continue;

                if (ModFModel.Model.Dictionaries.ContainsKey(Gn.ValCode)) SubjectGnByCode[Gn.ValCode] = Gn;
            }

            return SubjectGnByCode;
        }

        /// <summary>
        /// Collects every General entry whose GetGnType is 26, keyed by code with letter case
        /// ignored. RefreshDictionariesStructure builds one view for each entry.
        /// </summary>
        private Dictionary<string, MShDicValue> GetDictionaryAliasGnByCode(MShFullModel ModFModel)
        {
            Dictionary<string, MShDicValue> AliasGnByCode = new Dictionary<string, MShDicValue>(StringComparer.OrdinalIgnoreCase);
            if (!(ModFModel != null && ModFModel.Model != null && ModFModel.Model.General != null &&
                  ModFModel.Model.General.Values != null))
                return AliasGnByCode;

            foreach (MShDicValue Gn in ModFModel.Model.General.Values)
                if (Gn != null && Gn.GetGnType() == 26) AliasGnByCode[Gn.ValCode] = Gn;

            return AliasGnByCode;
        }

        /// <summary>
        /// Finds the first General entry with the given code, ignoring case, and returns true only
        /// when that entry has GetGnType 26. If the first match has another type, the result is
        /// false even when a later entry with the same code has type 26.
        /// </summary>
        private bool TryGetDictionaryAliasGn(MShFullModel ModFModel, string DicCode, out MShDicValue AliasGn)
        {
            AliasGn = null;
            if (String.IsNullOrWhiteSpace(DicCode) || ModFModel == null || ModFModel.Model == null ||
                ModFModel.Model.General == null || ModFModel.Model.General.Values == null)
                return false;

            AliasGn = ModFModel.Model.General.Values.FirstOrDefault(v => v != null && String.Equals(v.ValCode, DicCode, StringComparison.OrdinalIgnoreCase));

            return AliasGn != null && AliasGn.GetGnType() == 26;
        }

        /// <summary>
        /// Replaces whatever object carries the alias name with a view that selects all columns of
        /// the original dictionary's table. Validation failures return 9048 before any transaction:
        /// no alias ident, no original code, an unknown or identless original, equal names, or a
        /// missing source table. Example: alias ident RegionCopy over original ident Region gives
        /// CREATE VIEW MSHRegionCopy AS SELECT * FROM MSHRegion.
        /// </summary>
        private int RefreshDictionaryAliasView(MShFullModel ModFModel, MShDicValue AliasGn, out string ErrMessage)
        {
            int RC = 0;
            ErrMessage = null;

            if (AliasGn == null) return 0;

            string AliasIdent = AliasGn.GetGnIdnt();
            string OriginalDictionaryCode = AliasGn.GetGnDicCode();
            MShDictionary DictionarySource = null;

            if (String.IsNullOrWhiteSpace(AliasIdent))
            {
                RC = 9048;
                ErrMessage = "Для справочника-копии не задан FormulaIdent";
            }
            else if (String.IsNullOrWhiteSpace(OriginalDictionaryCode))
            {
                RC = 9048;
                ErrMessage = "Для справочника-копии '" + AliasGn.ValName + "' не указан код оригинального справочника";
            }
            else if (ModFModel.Model.Dictionaries == null ||
                     !ModFModel.Model.Dictionaries.TryGetValue(OriginalDictionaryCode, out DictionarySource) || DictionarySource == null)
            {
                RC = 9048;
                ErrMessage = "Для справочника-копии '" + AliasGn.ValName + "' не найден оригинальный справочник с кодом '" + OriginalDictionaryCode + "'";
            }
            else if (String.IsNullOrWhiteSpace(DictionarySource.FormulaIdent))
            {
                RC = 9048;
                ErrMessage = "Для оригинального справочника '" + DictionarySource.ObjName + "' не задан FormulaIdent";
            }

            string AliasTable = "MSH" + AliasIdent;
            string SourceTable = DictionarySource == null ? null : "MSH" + DictionarySource.FormulaIdent;
            // Equal names are refused because the drop steps below would otherwise remove the
            // source table itself.
            if (RC == 0 && String.Equals(AliasTable, SourceTable, StringComparison.OrdinalIgnoreCase))
            {
                RC = 9048;
                ErrMessage = "FormulaIdent справочника-копии '" + AliasGn.ValName + "' совпадает с FormulaIdent оригинального справочника";
            }

            MShExternalDB ExternalDB = Globals.ThisAddIn.ExternalDB;
            bool IsSourceExists;
            if (RC == 0) RC = ExternalDB.TableExist(DBCode, SourceTable, out IsSourceExists, out ErrMessage);
            else IsSourceExists = false;
            if (RC == 0 && !IsSourceExists)
            {
                RC = 9048;
                ErrMessage = "Таблица оригинального справочника '" + SourceTable + "' не найдена";
            }

            bool IsTransaction = false;
            if (RC == 0)
            {
                RC = BeginStorageTransaction(out ErrMessage);
                IsTransaction = RC == 0;
            }

            bool IsViewExists = false;
            bool IsTableExists = false;
            // An existing view is dropped and table existence is then tested again. A physical
            // table under the alias name is dropped, together with its rows, and the view is
            // created fresh. Once RC is non-zero, each later step is skipped; the
            // non-short-circuit & still yields false.
            if (RC == 0) RC = ExternalDB.ViewExist(DBCode, AliasTable, out IsViewExists, out ErrMessage);
            if (RC == 0 && !IsViewExists) RC = ExternalDB.TableExist(DBCode, AliasTable, out IsTableExists, out ErrMessage);
            if (RC == 0 & IsViewExists) RC = ExternalDB.RunSQL(DBCode, "DROP VIEW " + AliasTable, out ErrMessage);
            if (RC == 0 & IsViewExists) RC = ExternalDB.TableExist(DBCode, AliasTable, out IsTableExists, out ErrMessage);
            if (RC == 0 & IsTableExists) RC = ExternalDB.RunSQL(DBCode, "DROP TABLE " + AliasTable, out ErrMessage);
            if (RC == 0) RC = ExternalDB.RunSQL(DBCode, "CREATE VIEW " + AliasTable + " AS SELECT * FROM " + SourceTable, out ErrMessage);

            if (IsTransaction)
            {
                string RollbackMessage;
                if (RC == 0)
                {
                    int CommitRC = CommitStorageTransaction(out RollbackMessage);
                    if (CommitRC != 0)
                    {
                        RC = CommitRC;
                        AppendError(ref ErrMessage, RollbackMessage);
                    }
                }
                else
                {
                    int RollbackRC = RollbackStorageTransaction(out RollbackMessage);
                    if (RollbackRC != 0) AppendError(ref ErrMessage, RollbackMessage);
                }
            }

            return RC;
        }

        //Обновление данных в таблице хранения данных справочника, связанного с областью трансформации
        private int RefreshDictionaryValues(MShFullModel ModFModel, MShDictionary Dic, string VersionCode, out string ErrMessage)
        {
            // Deletes this version's rows from the dictionary table and inserts the rows produced
            // by Dic.DicValuesDataTable for the same version. Both happen in one transaction, so a
            // failed insert rolls the delete back. A VersionCode that is not a long gives 9048,
            // and a null DataTable gives 9043. Example: version "3" on dictionary Region runs
            // DELETE FROM MSHRegion Where VrCode = 3 before saving the new rows.
            int RC = 0;
            ErrMessage = null;

            MShExternalDB ExternalDB = Globals.ThisAddIn.ExternalDB;

            String DicTableName = "MSH" + Dic.FormulaIdent;
            bool IsTransaction = false;
            if (!String.IsNullOrEmpty(DicTableName) &&
                !String.IsNullOrEmpty(Dic.KeyCodeFieldName) && !String.IsNullOrEmpty(Dic.KeyCodeFieldType))
            {
                RC = BeginStorageTransaction(out ErrMessage);
                IsTransaction = RC == 0;
                // Удаление записей в таблице хранения данных справочника
                if (RC == 0)
                {
                    long VersionCodeNumber;
                    if (!long.TryParse(VersionCode, out VersionCodeNumber))
                    {
                        RC = 9048;
                        ErrMessage = "Не задан корректный код версии для записи элементов справочника";
                    }
                    else
                    {
                        // The filter uses the parsed number, so the text "03" deletes rows of
                        // version 3.
                        string SQLQuery = "DELETE FROM " + DicTableName + " Where " + FieldVersCode + " = " + VersionCodeNumber;
                        RC = ExternalDB.RunSQL(DBCode, SQLQuery, out ErrMessage);
                    }
                }
                // Запись (вставка) записей в таблицу хранения данных справочника
                if (RC == 0)
                {
                    DataTable DT = Dic.DicValuesDataTable(VersionCode);
                    if (DT != null) RC = ExternalDB.DtSaveDB(DBCode, DicTableName, null, DT, out ErrMessage);
                    else
                    {
                        RC = 9043;
                        ErrMessage = "Ошибка в подготовке данных при выгрузке справочников в хранилище расчетов";
                    }
                }

                if (IsTransaction)
                {
                    string TransactionMessage;
                    if (RC == 0)
                    {
                        int CommitRC = CommitStorageTransaction(out TransactionMessage);
                        if (CommitRC != 0)
                        {
                            RC = CommitRC;
                            AppendError(ref ErrMessage, TransactionMessage);
                        }
                    }
                    else
                    {
                        int RollbackRC = RollbackStorageTransaction(out TransactionMessage);
                        if (RollbackRC != 0) AppendError(ref ErrMessage, TransactionMessage);
                    }
                }
            }
            return RC;
        }

        //Получение списка обязательных полей таблицы хранения данных справочника
        public List<(string Name, string Type, bool IsNotNull)> GetDictionaryRequiredColumns(MShDictionary Dic)
        {
            // Builds the expected dictionary columns: the version code column (INTEGER, NOT NULL),
            // the key column when both its name and type are set, and one nullable column per
            // attribute with both FormulaIdent and ObjectValType. A null dictionary gives only the
            // version column. RefreshDictionaryStructure and CheckDictionaryStorageStructure both
            // compare against this list.
            List<(string Name, string Type, bool IsNotNull)> RequiredColumns = new List<(string Name, string Type, bool IsNotNull)>();

            RequiredColumns.Add((Name: FieldVersCode, Type: "INTEGER", IsNotNull: true));

            if (Dic != null)
            {
                if (!String.IsNullOrEmpty(Dic.KeyCodeFieldName) && !String.IsNullOrEmpty(Dic.KeyCodeFieldType))
                    RequiredColumns.Add((Name: Dic.KeyCodeFieldName, Type: Dic.KeyCodeFieldType, IsNotNull: false));

                if (Dic.AttrList != null)
                    foreach (MShObjectAttributeHierarchy AttrH in Dic.AttrList)
                        if (AttrH != null && !String.IsNullOrEmpty(AttrH.FormulaIdent) && !String.IsNullOrEmpty(AttrH.ObjectValType))
                            RequiredColumns.Add((Name: AttrH.FormulaIdent, Type: AttrH.ObjectValType, IsNotNull: false));
            }

            return RequiredColumns;
        }

        //Получение списка обязательных полей таблицы хранения данных области
        private List<(string Name, string Type, bool IsNotNull)> GetAreaRequiredColumns(MShFullModel FModel, MshTaskAction TAction)
        {
            // Mirrors what CreateDtTable builds: four base columns with the same fallbacks
            // CreateDtTable writes into the task action, then measure columns or a single value
            // column, then one column per distinct dimension ident. A null task action gives an
            // empty list, and a null AreaMeasDataMapping gives only the four base columns.
            List<(string Name, string Type, bool IsNotNull)> RequiredColumns = new List<(string Name, string Type, bool IsNotNull)>();

            if (TAction != null)
            {
                string VersionFieldName = String.IsNullOrEmpty(TAction.VersionFieldName) ? FieldVersCode : TAction.VersionFieldName;
                string TskActnFieldScenId = String.IsNullOrEmpty(TAction.TskActnFieldScenId) ? FieldScenId : TAction.TskActnFieldScenId;
                string AreaFieldName = String.IsNullOrEmpty(TAction.AreaFieldName) ? "AreaCode" : TAction.AreaFieldName;
                string TskActnFieldName = String.IsNullOrEmpty(TAction.TskActnFieldName) ? "TaskActionCode" : TAction.TskActnFieldName;

                // Base columns are version (INTEGER, NOT NULL), scenario id (INTEGER), area code
                // (VARCHAR(32), NOT NULL) and task action code (VARCHAR(32)). With the defaults
                // they are VrCode, ScenCode, AreaCode and TaskActionCode.
                RequiredColumns.Add((Name: VersionFieldName, Type: "INTEGER", IsNotNull: true));
                RequiredColumns.Add((Name: TskActnFieldScenId, Type: "INTEGER", IsNotNull: false));
                RequiredColumns.Add((Name: AreaFieldName, Type: "VARCHAR(32)", IsNotNull: true));
                RequiredColumns.Add((Name: TskActnFieldName, Type: "VARCHAR(32)", IsNotNull: false));

                if (TAction.AreaMeasDataMapping != null)
                {
                    List<string> AreaCodes = TAction.AreaMeasDataMapping.Select(am => am.Item1).Distinct().ToList();
                    // Under measure mapping, every measure ident of each mapped area becomes a
                    // column typed by its value type. Otherwise there is a single VARCHAR(255)
                    // column named by DataField, or MeasureValue when DataField is empty.
                    if (TAction.IsMeasMapping)
                    {
                        foreach (string AreaCode in AreaCodes)
                        {
                            List<(string AreaIdent, string MeasIdent, string MeasValType)> AreaMeasIdnts = FModel.Model.GetAreaMeasIdnts(AreaCode);
                            foreach ((string AreaIdent, string MeasIdent, string MeasValType) AreaMeasIdnt in AreaMeasIdnts)
                            {
                                if (!String.IsNullOrEmpty(AreaMeasIdnt.MeasIdent) && !String.IsNullOrEmpty(AreaMeasIdnt.MeasValType))
                                    RequiredColumns.Add((Name: AreaMeasIdnt.MeasIdent, Type: AreaMeasIdnt.MeasValType, IsNotNull: false));
                            }
                        }
                    }
                    else RequiredColumns.Add((Name: String.IsNullOrEmpty(TAction.DataField) ? "MeasureValue" : TAction.DataField, Type: "VARCHAR(255)", IsNotNull: false));

                    // Dimension columns are deduplicated by ident across areas. The MEASURES
                    // dimension is left out under measure mapping because the measures are already
                    // columns. Example: areas over REGION, YEAR and MEASURES add REGION and YEAR
                    // once each.
                    Dictionary<string, bool> AddedColumns = new Dictionary<string, bool>();
                    foreach (string AreaCode in AreaCodes)
                    {
                        MShDicValue Area = FModel.Model.GetGnByCode(AreaCode);
                        if (Area == null) continue;

                        MShAreaBriefInfo AreaBrief = Area.AreaBriefInfo;
                        foreach (string DimCode in AreaBrief.GetDimsList())
                        {
                            string DimIdent = FModel.Model.GetGnIdntByCode(DimCode);
                            if (TAction.IsMeasMapping && DimIdent.Equals("MEASURES")) continue;
                            if (String.IsNullOrEmpty(DimIdent) || AddedColumns.ContainsKey(DimIdent)) continue;

                            AddedColumns[DimIdent] = true;
                            RequiredColumns.Add((Name: DimIdent, Type: "VARCHAR(255)", IsNotNull: false));
                        }
                    }
                }
            }

            return RequiredColumns;
        }

        //Получение списка обязательных полей таблицы хранения данных области
        public List<(string Name, string Type, bool IsNotNull)> GetAreaRequiredColumns(MShFullModel FModel, string AreaCode)
        {
            // Uses the cached task action for the area, so the list reflects any field names
            // CreateDtTable has already written into it.
            MshTaskAction TAction = GetAreaTaskAction(FModel, AreaCode);
            return GetAreaRequiredColumns(FModel, TAction);
        }

        //Проверка структуры таблицы хранения данных справочника
        public int CheckDictionaryStorageStructure(MShFullModel ModFModel, MShDictionary Dic, out bool TableExists, out bool IsActual, out string CheckMessage, out string ErrMessage)
        {
            int RC = 0;
            ErrMessage = null;
            CheckMessage = null;
            TableExists = false;
            IsActual = false;

            if (Dic == null || String.IsNullOrEmpty(Dic.FormulaIdent))
            {
                RC = 9048;
                ErrMessage = "Не задан FormulaIdent справочника";
                return RC;
            }

            // Reports without changing the database. IsActual is true when no required column is
            // missing or mismatched, and CheckMessage is then empty; otherwise CheckMessage is the
            // joined mismatch list. With no table, IsActual stays false and CheckMessage null.
            string DicTableName = "MSH" + Dic.FormulaIdent;
            RC = Globals.ThisAddIn.ExternalDB.TableExist(DBCode, DicTableName, out TableExists, out ErrMessage);
            if (RC == 0 & TableExists)
            {
                List<string> IncorrectColumns;
                RC = Globals.ThisAddIn.ExternalDB.CheckTableColumns(DBCode, DicTableName, GetDictionaryRequiredColumns(Dic), out IncorrectColumns, out ErrMessage);
                if (RC == 0)
                {
                    IsActual = IncorrectColumns.Count == 0;
                    CheckMessage = IsActual ? String.Empty : string.Join("; ", IncorrectColumns);
                }
            }

            return RC;
        }

        //Проверка структуры таблицы хранения данных области
        public int CheckAreaStorageStructure(MShFullModel FModel, string AreaCode, out bool TableExists, out bool IsActual, out string CheckMessage, out string ErrMessage)
        {
            int RC = 0;
            ErrMessage = null;
            CheckMessage = null;
            TableExists = false;
            IsActual = false;

            // Builds or reuses the area's task action to learn its table name, and an unresolved
            // area gives 9048. IsActual is true only when the table exists and matches
            // GetAreaRequiredColumns, reported in the same form as the dictionary check.
            MshTaskAction TAction = GetAreaTaskAction(FModel, AreaCode);
            if (TAction == null || String.IsNullOrEmpty(TAction.TableName))
            {
                RC = 9048;
                ErrMessage = "Не удалось сформировать описание таблицы области";
                return RC;
            }

            RC = Globals.ThisAddIn.ExternalDB.TableExist(DBCode, TAction.TableName, out TableExists, out ErrMessage);
            if (RC == 0 & TableExists)
            {
                List<string> IncorrectColumns;
                RC = Globals.ThisAddIn.ExternalDB.CheckTableColumns(DBCode, TAction.TableName, GetAreaRequiredColumns(FModel, TAction), out IncorrectColumns, out ErrMessage);
                if (RC == 0)
                {
                    IsActual = IncorrectColumns.Count == 0;
                    CheckMessage = IsActual ? String.Empty : String.Join("; ", IncorrectColumns);
                }
            }

            return RC;
        }

        //Обновление структуры таблиц хранения данных справочника, связанного с областями трансформации
        private int RefreshDictionaryStructure(MShFullModel ModFModel, MShDictionary Dic, out string ErrMessage)
        {
            int RC = 0;
            ErrMessage = null;

            bool IsExists;
            MShExternalDB ExternalDB = Globals.ThisAddIn.ExternalDB;
            // Creates the table with only the version column and a version index when it is
            // missing. It then adds the key column and each attribute column through
            // CreateTableColumn, passing false as the last argument for the key and true for
            // attributes. Finally it verifies the layout against GetDictionaryRequiredColumns and
            // returns 1020 on mismatch.
            String DicTableName = "MSH" + Dic.FormulaIdent;

            if (RC == 0 && (RC = ExternalDB.TableExist(DBCode, DicTableName, out IsExists, out ErrMessage)) == 0 && !IsExists)
            {
                RC = ExternalDB.CreateTable(DBCode, DicTableName, new[] { FieldVersCode + " INTEGER NOT NULL" }, new[] { "CREATE INDEX " + DicTableName + "_VerInd ON " + DicTableName + "(" + FieldVersCode + ");" }, out ErrMessage);
            }
            // Attribute columns are added only inside this key-column branch, so a dictionary
            // without key name or type gets none here. The callers in this class already skip such
            // dictionaries.
            if (RC == 0 && !String.IsNullOrEmpty(Dic.KeyCodeFieldName) && !String.IsNullOrEmpty(Dic.KeyCodeFieldType) &&
                (RC = ExternalDB.CreateTableColumn(DBCode, DicTableName, (Name: Dic.KeyCodeFieldName, Type: Dic.KeyCodeFieldType, IsNotNull: false), out ErrMessage, false)) == 0)
            {
                foreach (MShObjectAttributeHierarchy AttrH in Dic.AttrList)
                    if (!String.IsNullOrEmpty(AttrH.FormulaIdent) && !String.IsNullOrEmpty(AttrH.ObjectValType) &&
                        (RC = ExternalDB.CreateTableColumn(DBCode, DicTableName, (Name: AttrH.FormulaIdent, Type: AttrH.ObjectValType, IsNotNull: false), out ErrMessage, true)) != 0)
                        break;
            }
            if (RC == 0)
            {
                List<string> IncorrectColumns;
                RC = ExternalDB.CheckTableColumns(DBCode, DicTableName, GetDictionaryRequiredColumns(Dic), out IncorrectColumns, out ErrMessage);
                if (RC == 0 && IncorrectColumns.Count > 0)
                {
                    RC = 1020;
                    ErrMessage = "Структура таблицы справочника " + DicTableName + " не соответствует модели: " + string.Join("; ", IncorrectColumns);
                }
            }

            return RC;
        }

        //Проверка структуры таблицы хранения данных справочника для представления справочника-копии
        public int CheckDictionaryStorageStructure(MShFullModel ModFModel, string DicCode, MShDictionary Dic, out bool TableExists, out bool IsActual, out string CheckMessage, out string ErrMessage)
        {
            // Codes that are not aliases go to the table check. For an alias, only a view counts
            // as actual. A found view means actual, and the table lookup is skipped. A physical
            // table means not actual, with a message asking for a view. Neither means not actual,
            // with a missing-view message. TableExists is true for either kind of object.
            MShDicValue AliasGn;
            if (!TryGetDictionaryAliasGn(ModFModel, DicCode, out AliasGn))
                return CheckDictionaryStorageStructure(ModFModel, Dic, out TableExists, out IsActual, out CheckMessage, out ErrMessage);

            int RC = 0;
            ErrMessage = null;
            CheckMessage = null;
            TableExists = false;
            IsActual = false;

            string AliasIdent = AliasGn.GetGnIdnt();
            if (String.IsNullOrWhiteSpace(AliasIdent))
            {
                RC = 9048;
                ErrMessage = "Для справочника-копии не задан FormulaIdent";
                return RC;
            }

            string AliasTable = "MSH" + AliasIdent;
            bool IsViewExists = false;
            bool IsTableExists = false;
            RC = Globals.ThisAddIn.ExternalDB.ViewExist(DBCode, AliasTable, out IsViewExists, out ErrMessage);
            if (RC == 0 && !IsViewExists) RC = Globals.ThisAddIn.ExternalDB.TableExist(DBCode, AliasTable, out IsTableExists, out ErrMessage);

            TableExists = IsViewExists || IsTableExists;
            if (RC == 0)
            {
                IsActual = IsViewExists && !IsTableExists;
                CheckMessage = IsActual ? String.Empty : IsTableExists
                            ? "Для справочника-копии найдена физическая таблица; требуется заменить ее представлением"
                            : "Представление справочника-копии отсутствует";
            }

            return RC;
        }

        //Обновление структуры таблиц хранения данных областей трансформации и связанных с ними справочников
        public int SetActionTablesForAllAreas(MShFullModel FModel, out string ErrMessage, bool IsOpen = false)
        {
            int RC = 0;
            ErrMessage = null;
            bool IsTransaction = false;

            // Повторная генерация операции области при подготовке не должна использовать
            // старую параметризацию из предыдущей операции хранилища.
            CashCreatedTaskActions.Clear();

            // The transaction wraps all areas only when the caller says the connection is already
            // open. Otherwise each area goes through CreateDtTableOpn, which opens and closes the
            // connection for that area alone, with no enclosing transaction.
            if (IsOpen)
            {
                RC = BeginStorageTransaction(out ErrMessage);
                IsTransaction = RC == 0;
            }

            if (RC == 0)
            {
                // Each area tab gets a freshly generated task action here, because the cache was
                // cleared just above.
                foreach (MShDicValue Gn in FModel.Model.General.Values)
                    if (Convert.ToInt32(Gn.AttrVals[2]) == 9) //9 - вкладка области трансформации
                    {
                        MshTaskAction TAction = GetAreaTaskAction(FModel, Gn.ValCode);
                        if (IsOpen) RC = CreateDtTable(FModel, TAction, out ErrMessage);
                        else RC = CreateDtTableOpn(FModel, TAction, out ErrMessage);

                        // The first failing area stops the loop. Under the transaction, the tables
                        // of earlier areas are rolled back with it; without it, they stay.
                        if (RC != 0) break;
                    }
            }

            if (IsTransaction)
            {
                string RollbackMessage;
                if (RC == 0)
                {
                    int CommitRC = CommitStorageTransaction(out RollbackMessage);
                    if (CommitRC != 0)
                    {
                        RC = CommitRC;
                        AppendError(ref ErrMessage, RollbackMessage);
                    }
                }
                else
                {
                    int RollbackRC = RollbackStorageTransaction(out RollbackMessage);
                    if (RollbackRC != 0) AppendError(ref ErrMessage, RollbackMessage);
                }
            }

            return RC;
        }

        //Подготовка описания требуемых операций для области трансформации
        private MshTaskAction GetAreaTaskAction(MShFullModel FModel, string AreaCode, bool IsSnd = true)
        {
            // Returns the cached task action for the area, generating and caching it on first use.
            // GnType is overwritten on every call, so the one shared instance carries the
            // direction of the latest caller: the send group type when IsSnd is true, and the
            // receive group type otherwise. SaveAllDataToStorage uses the default, and
            // LoadAllDataFromStorage passes false.
            MshTaskAction TAction;
            if (!CashCreatedTaskActions.TryGetValue(AreaCode, out TAction))
            {
                TAction = GenerateTaskActionForArea(FModel, AreaCode);
                CashCreatedTaskActions[AreaCode] = TAction;
            }

            TAction.GnType = IsSnd ? (int)MShObjectType.SheetAreaTasksGroupSnd : (int)MShObjectType.SheetAreaTasksGroupRcv;
            return TAction;
        }

        //Генерация описания требуемых операций для области трансформации
        private MshTaskAction GenerateTaskActionForArea(MShFullModel FModel, string AreaCode)
        {
            // Builds a default exchange description for one area, found by exact ValCode match.
            // The table is MSH followed by the area's fourth attribute, the field names come from
            // this setup, the connection is DBCode, and measure mapping is on. It maps each
            // measure whose third attribute equals the area code, and each non-measures dimension
            // to its dictionary's FormulaIdent. An unknown area code returns null.
            MshTaskAction TAction = null;
            MShDictionary MeasDic = FModel.Model.Measures;
            MShDicValue Area = FModel.Model.General.Values.Find(gn => gn.ValCode.Equals(AreaCode));
            if (Area != null)
            {
                string Ident = Convert.ToString(Area.AttrVals[3]);
                List<string> ADICs = FModel.Model.GetDimListAreaGn(Area);
                TAction = new MshTaskAction
                {
                    //Задание операции обмена с внешней БД (По умолчанию)
                    ObjCode = "tmpMSHTaskAction_ " + AreaCode,                      //Код задания операции обмена
                    ObjName = "Запись данных области '" + Convert.ToString(Area.AttrVals[0]) + "' в БД", //Наименование задания операции обмена
                    TableName = "MSH" + Ident,                                      //Имя таблицы
                    VersionFieldName = FieldVersCode,                               //Имя поля для кода версии
                    AreaFieldName = "AreaCode",                                     //Имя поля для кода области
                    TskActnFieldScenId = FieldScenId,                               //Имя поля для кода сценария МSHTaskAction
                    TskActnFieldScenName = FieldScenName,
                    TskActnFieldScenDeleted = FieldScenDeleted,
                    TskActnTableScen = TableScenName,
                    IsNullValue = true,                                             //Обнулить данные в БД перед выгрузкой данных из листа (true, false)
                    IsMeasMapping = true,                                           //true - соответствие для выгрузки ОСНОВНЫХ показателей, false - выгрузки одного показателя
                    IsLog = false,                                                  //Разрешен ли лог выполнения
                    DtDbConnectionCode = DBCode,  //Имя соединения с БД

                    IsClean = true                                                 //Очистить лист (и связанные выражения) перед загрузкой  
                };
                // Example: measures M1 and M2 of area A1 with seventh attributes REV and COST give
                // the entries (A1, M1, REV, REV) and (A1, M2, COST, COST). CreateDtTable later
                // rewrites them with the idents reported by GetAreaMeasIdnts.
                List<MShDicValue> AreaMeasGnList = MeasDic.Values.Where(w => Convert.ToString(w.AttrVals[2]).Equals(AreaCode)).ToList();
                foreach (MShDicValue AreaMeasGn in AreaMeasGnList) //Набор соответствий показателей области показателям БД
                    TAction.AreaMeasDataMapping.Add((AreaCode, AreaMeasGn.ValCode, Convert.ToString(AreaMeasGn.AttrVals[6]), Convert.ToString(AreaMeasGn.AttrVals[6])));
                foreach (string ADIC in ADICs) //Набор соответствий атрибутов области атрибутам БД
                {
                    // The measures dimension is left to the measure mapping. Dimensions with no
                    // dictionary in the model get no entry in DimsMapping.
                    if (ADIC.Equals(Properties.Settings.Default.MeasuresCode)) continue;

                    MShDictionary DimDic;
                    if (FModel.Model.Dictionaries.TryGetValue(ADIC, out DimDic))
                        TAction.DimsMapping[ADIC] = (DimDic.FormulaIdent, false, null);
                }
            }

            return TAction;
        }

        //Внешнее сохранение данных области трансформации в поля БД в соответствии с описанием расположения данных из листа
        public int SaveAllDataToStorageOpn(MShWrkBook WrkBk, MSHProgressBar PrgsBar, out string ErrMessage)
        {
            // Unlike most ...Opn methods, this one requires a registered connection for DBCode and
            // returns 9048 otherwise. It uses the caller's progress bar. A closed connection is
            // opened for the save and closed afterwards, and the save's error takes priority.
            int RC = 0;
            ErrMessage = null;

            MShDBConnection DBCon;
            if (Globals.ThisAddIn.ExternalDB.TryGetDBConnection(DBCode, out DBCon))
            {
                if (DBCon.IsOpen) RC = SaveAllDataToStorage(WrkBk, PrgsBar, out ErrMessage);
                else
                {
                    using (Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, PrgsBar, out RC, out ErrMessage))
                    {
                        if (RC == 0) RC = SaveAllDataToStorage(WrkBk, PrgsBar, out ErrMessage);

                        int ErrRC = Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref ErrMessage);
                        RC = RC != 0 ? RC : ErrRC;
                    }
                }
            }
            else
            {
                RC = 9048;
                ErrMessage = "Отсутствует описание соединения с БД";
            }

            return RC;
        }

        /// <summary>
        /// Writes each area tab's sheet data into its table, with one transaction per area. The
        /// current version row is upserted once, inside the first area's transaction, before that
        /// area's data. Areas are collected from Globals.ThisAddIn.ActiveWrkBook, while the model
        /// and the area tabs come from WrkBk. After all areas succeed, the store's versions are
        /// synchronised with RepositoryAdmin.
        /// </summary>
        public int SaveAllDataToStorage(MShWrkBook WrkBk, MSHProgressBar PrgsBar, out string ErrMessage)
        {
            int RC = 0;
            ErrMessage = null;
            int CurrUser = -1;

            bool IsTransaction = false;
            bool IsCurrentVersionUpsert = false;

            if (RC == 0)
            {
                List<(MShArea Area, MShSheet AreaSheet, MShWrkBook WrkBook, Worksheet WrkSheet, Workbook ExcelWrkBook)> WrkBkAreas = new List<(MShArea Area, MShSheet AreaSheet, MShWrkBook WrkBook, Worksheet WrkSheet, Workbook ExcelWrkBook)>();
                Globals.ThisAddIn.ActiveWrkBook.GetWrkBkArea(ref WrkBkAreas);
                foreach (MShDicValue Gn in WrkBk.Model.General.Values)
                    if (Convert.ToInt32(Gn.AttrVals[2]) == 9) //9 - вкладка области трансформации
                    {
                        // Commits happen per area, so a failure rolls back only the failing area
                        // and stops the loop; earlier areas stay committed and the version sync is
                        // skipped. Example: with areas A, B and C and B failing, A stays saved, B
                        // is rolled back and C is not run.
                        RC = BeginStorageTransaction(out ErrMessage);
                        IsTransaction = RC == 0;

                        // Сначала сохраняется актуальная версия в таблице версий хранилища.
                        // Только после успешной вставки (или подтверждения существования)
                        // выполняется запись таблиц областей.
                        bool ShouldUpsertCurrentVersion = RC == 0 && !IsCurrentVersionUpsert;
                        // The version row is written before any area data in the same transaction.
                        // If that upsert fails, the area's data is not written and the transaction
                        // is rolled back.
                        if (ShouldUpsertCurrentVersion)
                            RC = UpsertCurrentVersionForScenario(WrkBk, out ErrMessage);

                        if (RC == 0)
                        {
                            MshTaskAction TAction = GetAreaTaskAction(WrkBk, Gn.ValCode); //Создание операции по выгрузке данных области трансформации из листа в БД
                            // The task action is built in send mode. CurrUser is passed by
                            // reference, so its value carries over from one area's run to the
                            // next.
                            RC = TAction.ActionRun(WrkBk, WrkBkAreas, WrkBk, PrgsBar, ref CurrUser, out ErrMessage);
                        }

                        if (IsTransaction)
                        {
                            string RollbackMessage;
                            if (RC == 0)
                            {
                                int CommitRC = CommitStorageTransaction(out RollbackMessage);
                                if (CommitRC != 0)
                                {
                                    RC = CommitRC;
                                    AppendError(ref ErrMessage, RollbackMessage);
                                }
                            }
                            else
                            {
                                int RollbackRC = RollbackStorageTransaction(out RollbackMessage);
                                if (RollbackRC != 0) AppendError(ref ErrMessage, RollbackMessage);
                            }
                        }

                        if (RC == 0 & ShouldUpsertCurrentVersion) IsCurrentVersionUpsert = true;

                        if (RC != 0) break;
                    }
            }

            // Runs on the open connection after the last commit, outside any transaction started
            // here, so all version rows match RepositoryAdmin when the save ends.
            if (RC == 0) RC = SyncStorageVersions(Globals.ThisAddIn.RepositoryAdmin, out ErrMessage);

            return RC;
        }

        //Внешняя загрузка данных области трансформации из полей БД в ячейки листа в соответствии с описанием расположения данных из листа
        public int LoadAllDataFromStorageOpn(MShWrkBook WrkBook, MSHProgressBar PrgsBar, out string ErrMessage)
        {
            int RC = 0;
            ErrMessage = null;

            MShDBConnection DBCon;
            if (Globals.ThisAddIn.ExternalDB.TryGetDBConnection(DBCode, out DBCon))
            {
                // Same connection handling as SaveAllDataToStorageOpn, including 9048 when no
                // connection is registered for DBCode.
                if (DBCon.IsOpen) RC = LoadAllDataFromStorage(WrkBook, PrgsBar, out ErrMessage);
                else
                {
                    using (Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, PrgsBar, out RC, out ErrMessage))
                    {
                        if (RC == 0) RC = LoadAllDataFromStorage(WrkBook, PrgsBar, out ErrMessage);

                        int ErrRC = Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref ErrMessage);
                        RC = RC != 0 ? RC : ErrRC;
                    }
                }
            }
            else
            {
                RC = 9048;
                ErrMessage = "Отсутствует описание соединения с БД";
            }

            return RC;
        }

        /// <summary>
        /// Reads stored data back into sheets for each area tab whose parent's parent code equals
        /// WrkBook.WrkBookCode, using the task action in receive mode. Excel reactions are switched
        /// off for the loop and switched back on after it, also when a failing area breaks the
        /// loop. No transaction is opened.
        /// </summary>
        public int LoadAllDataFromStorage(MShWrkBook WrkBook, MSHProgressBar PrgsBar, out string ErrMessage)
        {
            int RC = 0;
            ErrMessage = null;
            int CurrUser = -1;

            List<(MShArea Area, MShSheet AreaSheet, MShWrkBook WrkBook, Worksheet WrkSheet, Workbook ExcelWrkBook)> WrkBkAreas = new List<(MShArea Area, MShSheet AreaSheet, MShWrkBook WrkBook, Worksheet WrkSheet, Workbook ExcelWrkBook)>();
            Globals.ThisAddIn.ActiveWrkBook.GetWrkBkArea(ref WrkBkAreas);
            Globals.ThisAddIn.ExcelReactionOff();
            foreach (MShDicValue Gn in WrkBook.Model.General.Values)
            {
                if (Convert.ToInt32(Gn.AttrVals[2]) == 9) //9 - вкладка области трансформации
                {
                    MShDicValue WrkBookGn = WrkBook.Model.GetGnByCode(Gn.GetGnParent());
                    string WrkBookParentCode = WrkBookGn.GetGnParent();
                    if (WrkBookParentCode != null && WrkBookParentCode.Equals(WrkBook.WrkBookCode))
                    {
                        MshTaskAction TAction = GetAreaTaskAction(WrkBook, Gn.ValCode, false);
                        // An area under measure mapping with no mapped measures is skipped, while
                        // an area without measure mapping is always run. Example: an area with no
                        // measures in the model gets an empty mapping and is not loaded.
                        if (TAction.IsMeasMapping == false || TAction.AreaMeasDataMapping.Count > 0)
                            RC = TAction.ActionRun(WrkBook, WrkBkAreas, WrkBook, PrgsBar, ref CurrUser, out ErrMessage);
                        if (RC != 0) break;
                    }
                }
            }
            Globals.ThisAddIn.ExcelReactionOn();

            return RC;
        }

        //Получение данных из БД хранилища по SQL-запросу
        public int LoadStorageDataOpn(string SQL, out DataTable OutDataTable, out string ErrMessage, int First = -1)
        {
            return LoadStorageDataOpn(DBCode, SQL, out OutDataTable, out ErrMessage, First);
        }

        public int LoadStorageDataOpn(string DBCode, string SQL, out DataTable OutDataTable, out string ErrMessage, int First = -1)
        {
            int RC = 0;
            OutDataTable = null;

            // This overload reads from whatever connection code is given, and its parameter hides
            // the DBCode field. First is passed through unchanged, with -1 as the default.
            if (Globals.ThisAddIn.ExternalDB.IsOpen(DBCode))
                return LoadStorageData(DBCode, SQL, out OutDataTable, out ErrMessage, First);

            int CloseRC;
            using (Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, GetProgressBar(), out RC, out ErrMessage))
            {
                if (RC == 0) RC = LoadStorageData(DBCode, SQL, out OutDataTable, out ErrMessage, First);
                CloseRC = Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref ErrMessage);
            }

            return RC == 0 ? CloseRC : RC;
        }

        public int LoadStorageData(string SQL, out DataTable OutDataTable, out string ErrMessage, int First = -1)
        {
            return LoadStorageData(DBCode, SQL, out OutDataTable, out ErrMessage, First);
        }

        public int LoadStorageData(string DBCode, string SQL, out DataTable OutDataTable, out string ErrMessage, int First = -1)
        {
            int RC;
            ErrMessage = null;
            OutDataTable = null;

            MShExternalDB ExternalDB = Globals.ThisAddIn.ExternalDB;

            DataSet SetLoadData;
            // Returns the first table of the result set named ReportTable. OutDataTable stays null
            // when the query fails.
            if ((RC = ExternalDB.GetSqlTableSet(DBCode, SQL, "ReportTable", out SetLoadData, out ErrMessage, First)) == 0)
                OutDataTable = SetLoadData.Tables[0];

            return RC;
        }

        //Загрузка данных указанного показателя из БД
        public int LoadStorageMeasData(MShFullModel FModel, string Scen, string MeasIdnt, out DataTable OutDataTable, out string ErrMessage)
        {
            int RC = 0;
            ErrMessage = null;
            OutDataTable = null;

            // Resolves the measure by ident, then its area (the measure's third attribute) and the
            // area's dimensions, and builds a query over the area table. Example: ident Revenue in
            // area A1 with ident SALES and dimensions REGION, YEAR and the measures dimension
            // gives SELECT Revenue, REGION, YEAR FROM MSHSALES WHERE ScenCode = '5' AND AreaCode =
            // 'A1' for scenario 5. An unknown measure gives 9049.
            string MeasCode = FModel.Model.GetMeasCodeByIdnt(MeasIdnt);
            MShDicValue Meas = FModel.Model.Measures.Values.Find(m => m.ValCode.Equals(MeasCode));
            if (Meas != null)
            {
                string AreaCode = Convert.ToString(Meas.AttrVals[2]);
                int AreaId = FModel.Model.GetGnIdByCode(AreaCode);
                string AreaIdent = FModel.Model.GetGnIdntByCode(AreaCode);
                List<string> ADICs = FModel.Model.GetDimListAreaGn(AreaId);

                string SqlQwery = "SELECT " + MeasIdnt;
                foreach (string ADIC in ADICs)
                    if (ADIC.Equals(Properties.Settings.Default.MeasuresCode) == false)
                        SqlQwery += ", " + FModel.Model.GetGnIdntByCode(ADIC);
                string FromSqlQwery = "FROM MSH" + AreaIdent;
                // The filter columns are written literally as ScenCode and AreaCode. A null
                // scenario is sent as the empty literal ''.
                string WhereSqlQwery = "WHERE ScenCode = " + SqlValue(Scen ?? string.Empty) + " AND AreaCode = " + SqlValue(AreaCode);
                RC = LoadStorageDataOpn(SqlQwery + " " + FromSqlQwery + " " + WhereSqlQwery, out OutDataTable, out ErrMessage);
            }
            else
            {
                RC = 9049;
                ErrMessage = "Неуказан идентификатор переменной";
            }

            return RC;
        }

        //Проверка подключения к хранилищу результатов
        public int CheckStorageConnection(out string ErrMessage)
        {
            int RC = 0;
            int CloseRC = 0;
            ErrMessage = null;

            // Tests reachability by opening and at once closing the connection, and an already
            // open connection counts as reachable. The open's code takes precedence over the
            // close's.
            if (Globals.ThisAddIn.ExternalDB.IsOpen(DBCode)) return 0;

            using (Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, GetProgressBar(), out RC, out ErrMessage))
            {
                CloseRC = Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref ErrMessage);
            }

            return RC != 0 ? RC : CloseRC;
        }

        public int CheckStorageSystemTables(out bool versionsTableExists, out bool scenariosTableExists, out string errMessage)
        {
            int RC = 0;
            int CloseRC = 0;

            versionsTableExists = false;
            scenariosTableExists = false;
            errMessage = null;

            // Same open/close pattern as the other ...Opn methods; the out flags stay false when
            // opening fails.
            if (Globals.ThisAddIn.ExternalDB.IsOpen(DBCode))
                return CheckStorageSystemTablesCore(out versionsTableExists, out scenariosTableExists, out errMessage);

            using (Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, GetProgressBar(), out RC, out errMessage))
            {
                if (RC == 0)
                    RC = CheckStorageSystemTablesCore(out versionsTableExists, out scenariosTableExists, out errMessage);

                CloseRC = Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref errMessage);
            }

            return RC != 0 ? RC : CloseRC;
        }

        private int CheckStorageSystemTablesCore(out bool versionsTableExists, out bool scenariosTableExists, out string errMessage)
        {
            int RC = 0;
            versionsTableExists = false;
            scenariosTableExists = false;
            errMessage = null;

            // Runs the ownership check without inserting a row, so a missing or empty
            // MSHStorageInfo passes. It then reports which system tables exist and checks the
            // columns of those that do. Missing tables are not errors and show only in the out
            // flags. A versions-table mismatch returns 1020 and skips the scenarios check.
            if (RC == 0) RC = CheckStorageInfoOwnership(false, out errMessage);
            RC = RC == 0 ? Globals.ThisAddIn.ExternalDB.TableExist(DBCode, TableVersName, out versionsTableExists, out errMessage) : RC;
            if (RC == 0)
                RC = Globals.ThisAddIn.ExternalDB.TableExist(DBCode, TableScenName, out scenariosTableExists, out errMessage);

            if (RC == 0 & versionsTableExists)
            {
                List<string> IncorrectColumns;
                RC = Globals.ThisAddIn.ExternalDB.CheckTableColumns(DBCode, TableVersName,
                    new List<(string Name, string Type, bool IsNotNull)>
                    {
                        (Name: FieldVersCode, Type: "INTEGER", IsNotNull: true),
                        (Name: FieldVersName, Type: "VARCHAR(255)", IsNotNull: false)
                    }, out IncorrectColumns, out errMessage);

                if (RC == 0 && IncorrectColumns.Count > 0)
                {
                    RC = 1020;
                    errMessage = "Структура таблицы " + TableVersName + " не соответствует формату хранилища: " +
                                 string.Join("; ", IncorrectColumns);
                }
            }

            if (RC == 0 & scenariosTableExists)
            {
                List<string> IncorrectColumns;
                RC = Globals.ThisAddIn.ExternalDB.CheckTableColumns(DBCode, TableScenName,
                    new List<(string Name, string Type, bool IsNotNull)>
                    {
                        (Name: FieldScenId, Type: "INTEGER", IsNotNull: true),
                        (Name: FieldScenName, Type: "VARCHAR(255)", IsNotNull: false),
                        (Name: FieldVersCode, Type: "INTEGER", IsNotNull: true),
                        (Name: FieldScenDeleted, Type: "INTEGER", IsNotNull: false)
                    }, out IncorrectColumns, out errMessage);

                if (RC == 0 && IncorrectColumns.Count > 0)
                {
                    RC = 1020;
                    errMessage = "Структура таблицы " + TableScenName + " не соответствует формату хранилища: " +
                                 string.Join("; ", IncorrectColumns);
                }
            }

            return RC;
        }

        public int CreateDtTableOpn(MShFullModel FModel, MshTaskAction TAction, out string ErrMessage, bool IsConfDialog = true)
        {
            int RC = 0;
            int RC_Save = 0;

            // Opens the connection named by DBCode when needed, while CreateDtTable addresses
            // TAction.DtDbConnectionCode. GenerateTaskActionForArea sets both to the same code.
            if (Globals.ThisAddIn.ExternalDB.IsOpen(DBCode)) return CreateDtTable(FModel, TAction, out ErrMessage);

            using (Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, GetProgressBar(), out RC, out ErrMessage))
            {
                if (RC == 0) RC = CreateDtTable(FModel, TAction, out ErrMessage);
                RC_Save = Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref ErrMessage);
            }

            return RC == 0 ? RC_Save : RC;
        }

        //Создание (обновление) таблицы хранения данных области в БД
        public int CreateDtTable(MShFullModel FModel, MshTaskAction TAction, out string ErrMessage, bool IsConfDialog = true)
        {
            int RC;
            ErrMessage = null;

            // Creates the area table if missing and adds any missing measure and dimension
            // columns, recording the resulting field names in the task action. It then verifies
            // the table against GetAreaRequiredColumns and returns 1020 on mismatch. A task action
            // without table name or connection code gives 1016.
            if (TAction.TableName != null && TAction.DtDbConnectionCode != null)
            {
                List<string> AreaCodes = null;
                if ((RC = Globals.ThisAddIn.ExternalDB.TableExist(TAction.DtDbConnectionCode, TAction.TableName, out bool TableIsExists, out ErrMessage)) == 0)
                {
                    // Area codes come from the measure mapping, with one entry per measure, so an
                    // area with three measures appears three times. For a measure already mapped,
                    // the mapping update below replaces its entry rather than adding one. An empty
                    // mapping gives no area codes, so only the base table is created and checked.
                    AreaCodes = TAction.AreaMeasDataMapping.Select(am => am.Item1).ToList();
                    if (AreaCodes != null)
                    {
                        // Blank field names are filled in place with the same defaults that
                        // GetAreaRequiredColumns assumes. The action is the cached instance, so
                        // later runs and checks see these values.
                        if (String.IsNullOrEmpty(TAction.VersionFieldName)) TAction.VersionFieldName = FieldVersCode;
                        if (String.IsNullOrEmpty(TAction.TskActnFieldScenId)) TAction.TskActnFieldScenId = FieldScenId;
                        if (String.IsNullOrEmpty(TAction.AreaFieldName)) TAction.AreaFieldName = "AreaCode";
                        if (String.IsNullOrEmpty(TAction.TskActnFieldName)) TAction.TskActnFieldName = "TaskActionCode";

                        // A new table gets only the base columns from CreateDtTableBase. Existing
                        // tables go through the same loops below, so newly added measures or
                        // dimensions become columns.
                        if (TableIsExists == false)
                            RC = Globals.ThisAddIn.ExternalDB.CreateDtTableBase(TAction.DtDbConnectionCode, TAction.TableName, TAction.VersionFieldName, TAction.TskActnFieldScenId, TAction.AreaFieldName, TAction.TskActnFieldName, out ErrMessage);

                        if (RC == 0)
                        {
                            // Добавление полей показателей
                            if (TAction.IsMeasMapping) //набор показателей в соответствии с AreaMeasDataMapping типа List<(string AreaCode, string MeasCode, string MeasField, string MeasIdent)> таблицам БД
                            {
                                foreach (string AreaCode in AreaCodes)
                                {
                                    List<(string MeasCode, string MeasIdent, string MeasValType)> AreaMeasIdnts = FModel.Model.GetAreaMeasIdnts(AreaCode);
                                    foreach ((string MeasCode, string MeasIdent, string MeasValType) AreaMeasIdnt in AreaMeasIdnts)
                                    {
                                        string MeasValType = AreaMeasIdnt.MeasValType;
                                        string Col = AreaMeasIdnt.MeasIdent;
                                        if ((RC = Globals.ThisAddIn.ExternalDB.CreateTableColumn(TAction.DtDbConnectionCode, TAction.TableName, (Name: Col, Type: MeasValType, IsNotNull: false), out ErrMessage, false)) == 0)
                                        {
                                            // Finds the first mapping entry for this measure code
                                            // and rewrites its field and ident with the measure's
                                            // ident. A measure the area reports but the mapping
                                            // lacks is appended. Example: (A1, M1, REV, REV)
                                            // becomes (A1, M1, X, X) when GetAreaMeasIdnts reports
                                            // ident X for M1.
                                            int Ind = TAction.AreaMeasDataMapping.FindIndex(am => AreaMeasIdnt.MeasCode.Equals(am.Item2));
                                            if (Ind >= 0)
                                                TAction.AreaMeasDataMapping[Ind] = (AreaCode, AreaMeasIdnt.MeasCode, AreaMeasIdnt.MeasIdent, Col);
                                            else
                                                TAction.AreaMeasDataMapping.Add((AreaCode, AreaMeasIdnt.MeasCode, AreaMeasIdnt.MeasIdent, Col));
                                        }
                                        else break;
                                    }
                                    if (RC != 0) break;
                                }
                            }
                            else
                            {
                                // Добавление общего поля показателя
                                string Col = "MeasureValue";
                                // Without measure mapping, a single text column MeasureValue holds
                                // the value, and DataField is pointed at it for the data transfer.
                                RC = Globals.ThisAddIn.ExternalDB.CreateTableColumn(TAction.DtDbConnectionCode, TAction.TableName, (Name: Col, Type: "VARCHAR(255)", IsNotNull: false), out ErrMessage, false);
                                TAction.DataField = Col;
                            }

                            // Добавление полей измерений
                            Dictionary<string, bool> DimMap = new Dictionary<string, bool>();
                            if (RC == 0)
                                foreach (string AreaCode in AreaCodes)
                                    if (FModel.Model.GetGnByCode(AreaCode) is MShDicValue AreaGnDic)
                                    {
                                        MShAreaBriefInfo AreaBrief = AreaGnDic.AreaBriefInfo;

                                        //заполнение набора кодов измерений области
                                        List<string> ADICs = AreaBrief.GetDimsList();
                                        //добавление полей списка измерений в таблицу БД
                                        foreach (string DimCode in ADICs)
                                        {
                                            string DimIdent = FModel.Model.GetGnIdntByCode(DimCode);
                                            // Если поле является измерением MEASURES и область помечена как "Область показателей", то пропускаем такое поле.
                                            // Данное измерение не добавляется в таблицу.
                                            if (TAction.IsMeasMapping == true && DimIdent.Equals("MEASURES")) continue;

                                            // Dimensions are deduplicated by code across all
                                            // areas. Each new one becomes a VARCHAR(255) column
                                            // named by its ident and is mapped in DimsMapping,
                                            // replacing the dictionary FormulaIdent set by
                                            // GenerateTaskActionForArea.
                                            if (!DimMap.TryGetValue(DimCode, out bool Test))
                                            {
                                                string Col = DimIdent;
                                                DimMap[DimCode] = true;
                                                if ((RC = Globals.ThisAddIn.ExternalDB.CreateTableColumn(TAction.DtDbConnectionCode, TAction.TableName, (Name: Col, Type: "VARCHAR(255)", IsNotNull: false), out ErrMessage, true)) == 0)
                                                    TAction.DimsMapping[DimCode] = (Col, false, null);
                                                else break;
                                            }
                                        }
                                        if (RC != 0) break;
                                    }

                            if (RC == 0)
                            {
                                // The final check compares the table with the list built from the
                                // task action just updated, so any column that failed to appear is
                                // reported here as a mismatch.
                                RC = Globals.ThisAddIn.ExternalDB.CheckTableColumns(TAction.DtDbConnectionCode, TAction.TableName, GetAreaRequiredColumns(FModel, TAction), out List<string> IncorrectColumns, out ErrMessage);
                                if (RC == 0 && IncorrectColumns.Count > 0)
                                {
                                    RC = 1020;
                                    ErrMessage = "Структура таблицы области " + TAction.TableName + " не соответствует модели: " + string.Join("; ", IncorrectColumns);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                RC = 1016;
                ErrMessage = "У операции задания не указано наименование таблицы или код соединения с БД";
            }

            return RC;
        }


        //Установка признака удаления сценария по коду сценария хранилища.
        //Если сценарий не найден, RC = 0 и ошибка не возвращается.
        public int SetScenarioDeleted(object scenarioCode, bool isDeleted, out string errMessage)
        {
            int RC = 0;
            int CloseRC = 0;
            errMessage = null;

            if (Globals.ThisAddIn.ExternalDB.IsOpen(DBCode))
                return SetScenarioDeletedCore(scenarioCode, isDeleted, out errMessage);

            using (Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, GetProgressBar(), out RC, out errMessage))
            {
                if (RC == 0)
                    RC = SetScenarioDeletedCore(scenarioCode, isDeleted, out errMessage);

                CloseRC = Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref errMessage);
            }

            return RC != 0 ? RC : CloseRC;
        }

        private int SetScenarioDeletedCore(object scenarioCode, bool isDeleted, out string errMessage)
        {
            int RC = 0;
            errMessage = null;

            // The code may be any value that Convert.ToInt32 accepts. Example: the string "12" or
            // a boxed long 12 becomes 12, and a double is rounded, so 12.6 becomes 13. A null,
            // DBNull or unconvertible value gives 9048.
            if (scenarioCode == null || scenarioCode == DBNull.Value)
            {
                RC = 9048;
                errMessage = "Не выбран сценарий";
                return RC;
            }

            int ScenarioCode;
            try
            {
                ScenarioCode = Convert.ToInt32(scenarioCode);
            }
            catch
            {
                RC = 9048;
                errMessage = "Код сценария должен быть целым числом";
                return RC;
            }

            List<(string Name, string Type, object Value)> SetColumns =
                new List<(string Name, string Type, object Value)>
                {
                    (Name: FieldScenDeleted, Type: "INTEGER", Value: isDeleted ? 1 : 0)
                };

            List<(string Name, string Type, object Value)> WhereColumns =
                new List<(string Name, string Type, object Value)>
                {
                    (Name: FieldScenId, Type: "INTEGER", Value: ScenarioCode)
                };

            // Sets the flag to 1 or 0 for the matching scenario id. It then runs the version sync
            // on the same open connection, so version rows are refreshed after every flag change.
            RC = Globals.ThisAddIn.ExternalDB.UpdateRow(DBCode, TableScenName,
                                                         SetColumns, WhereColumns, out errMessage);
            if (RC == 0) RC = SyncStorageVersions(Globals.ThisAddIn.RepositoryAdmin, out errMessage);

            return RC;
        }

        //Копирование данных
        public void Copy(MSHStorage Dest)
        {
            // Copies the persisted setup, including StorageModelId, so Dest addresses the same
            // store and passes its ownership check. Dest's cached task actions are not cleared and
            // may still reflect its earlier setup.
            Dest.DBCode = DBCode;
            Dest.StorageModelId = StorageModelId;
            Dest.FileNameStrg = FileNameStrg;
            Dest.TableVersName = TableVersName;
            Dest.FieldVersCode = FieldVersCode;
            Dest.FieldVersName = FieldVersName;
            Dest.TableScenName = TableScenName;
            Dest.FieldScenId = FieldScenId;
            Dest.FieldScenName = FieldScenName;
            Dest.FieldScenDeleted = FieldScenDeleted;
        }

        //Клонирование (дублирование) данных
        public MSHStorage Clone()
        {
            // The new instance starts with an empty task-action cache, so the clone builds its own
            // actions from the copied setup.
            MSHStorage Res = new MSHStorage();
            Copy(Res);
            return Res;
        }
    }
}
