/*
 * Manages a single loader transaction on LoaderDbConnection and reads versions, dictionary values
 * and sheets into model objects. Methods report errors through an int code and an out ErrMessage
 * instead of throwing: 0 means success, 1001 a caught exception, 1002 a closed database, 1003 an
 * already open transaction and 1019 a bad dictionary field type. CurrentTransaction is the shared
 * state: BeginLoaderTransaction sets it, CreateCommand attaches it to each command built through
 * it, and commit or rollback dispose and clear it. For Access, a structure change is bracketed by
 * the suspend and resume methods, which commit, reopen the connection and later begin a fresh
 * transaction. The *Opn wrappers open Globals.ThisAddIn.Loader when it is closed, run the matching
 * load on it and close it again.
 */
#region
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using ElveBex.DraroTro;
#endregion

namespace ElveBex.DraroTro
{
    internal partial class MShLoader
    {
        /// <summary>
        /// Adds an unnamed parameter for a text value. A null string becomes DBNull; otherwise the
        /// size is set to the string length, so "abc" gives Size 3. Unlike AddCommandParameter, the
        /// parameter comes from CreateParameter rather than from the command, and no ParameterName
        /// is set.
        /// </summary>
        private void AddNullableTextParameter(DbCommand Cmd, string Value)
        {
            DbParameter Parameter = CreateParameter();
            // A parameter whose Value is null counts as not supplied in ADO.NET, so SQL NULL has
            // to be passed as DBNull.Value.
            if (Value == null) Parameter.Value = DBNull.Value;
            else
            {
                Parameter.Size = Value.Length;
                Parameter.Value = Value;
            }
            Cmd.Parameters.Add(Parameter);
        }

        /// <summary>
        /// Adds a named parameter. A null Value is mapped to DBNull.Value, so SQL NULL is sent
        /// instead of a parameter with no value.
        /// </summary>
        private void AddCommandParameter(DbCommand Cmd, string Name, object Value)
        {
            DbParameter Parameter = Cmd.CreateParameter();
            Parameter.ParameterName = Name;
            Parameter.Value = Value ?? DBNull.Value;
            Cmd.Parameters.Add(Parameter);
        }

        /// <summary>
        /// Executes a non-query statement and returns 0, 1002 if the database is not open, or 1001
        /// with the exception text. The command comes from CreateCommand, so it runs inside
        /// CurrentTransaction when one is open and is committed or rolled back with it. The number
        /// of affected rows is discarded.
        /// </summary>
        private int RunSQLInCurrentTransaction(string SQL, out string ErrMessage)
        {
            int result = 0;
            ErrMessage = null;
            // The open check comes first, so a closed database never reaches provider creation or
            // command execution.
            if (!IsOpen)
            {
                result = 1002;
                ErrMessage = "БД не открыта";
                return result;
            }

            try
            {
                // The provider for DbEngine is created on first use and kept in _dbProvider for
                // later calls.
                if (_dbProvider == null) _dbProvider = MShDbProviderFactory.Create(DbEngine);
                using (DbCommand dbCommand = CreateCommand())
                {
                    // The SQL text is passed through the provider's TransformSql before it is
                    // executed.
                    dbCommand.CommandText = _dbProvider.TransformSql(SQL);
                    dbCommand.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                result = 1001;
                ErrMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Merges a rollback failure into the main error text. A blank rollback message leaves
        /// ErrMessage as it is. A blank main message becomes the prefixed rollback text. Otherwise
        /// the rollback text is appended after "; ". For example, "X" and "Y" give "X; ошибка
        /// отката: Y".
        /// </summary>
        private void AppendRollbackError(ref string ErrMessage, string RollbackErrMessage)
        {
            // A whitespace-only rollback message counts as no error.
            if (string.IsNullOrWhiteSpace(RollbackErrMessage)) return;
            if (string.IsNullOrWhiteSpace(ErrMessage)) ErrMessage = "Ошибка отката: " + RollbackErrMessage;
            else ErrMessage += "; ошибка отката: " + RollbackErrMessage;
        }

        /// <summary>
        /// Builds a command on LoaderDbConnection and binds it to CurrentTransaction when one
        /// exists. Statements built here therefore take part in the open loader transaction.
        /// </summary>
        private DbCommand CreateCommand()
        {
            DbCommand Cmd = LoaderDbConnection.CreateCommand();
            // When no transaction is open, the command runs on the connection without one.
            if (CurrentTransaction != null) Cmd.Transaction = CurrentTransaction;
            return Cmd;
        }

        /// <summary>
        /// Starts the loader transaction. Only one transaction may be open at a time: a second call
        /// returns 1003 until commit or rollback clears CurrentTransaction. Code 1002 is returned
        /// when the connection is missing or not in the Open state. Its state is checked directly
        /// rather than through IsOpen.
        /// </summary>
        private int BeginLoaderTransaction(out string ErrMessage)
        {
            int result = 0;
            ErrMessage = null;
            try
            {
                // A null connection and a closed or broken connection both give 1002 before
                // BeginTransaction is attempted.
                if (LoaderDbConnection == null ||
                    LoaderDbConnection.State != ConnectionState.Open)
                {
                    result = 1002;
                    ErrMessage = "БД не открыта";
                    return result;
                }

                // Nested transactions are refused instead of replacing the field, which would lose
                // the reference to the first transaction.
                if (CurrentTransaction != null)
                {
                    result = 1003;
                    ErrMessage = "Транзакция уже открыта";
                    return result;
                }

                // If BeginTransaction throws, the catch returns 1001 and CurrentTransaction stays
                // null.
                CurrentTransaction = LoaderDbConnection.BeginTransaction();
            }
            catch (Exception ex)
            {
                result = 1001;
                ErrMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Commits and releases the loader transaction. With no open transaction this does nothing
        /// and returns 0.
        /// </summary>
        private int CommitLoaderTransaction(out string ErrMessage)
        {
            int result = 0;
            ErrMessage = null;
            try
            {
                if (CurrentTransaction != null)
                {
                    // If Commit throws, the dispose and reset below are skipped.
                    // CurrentTransaction then stays set, so a rollback can still be tried and
                    // BeginLoaderTransaction keeps returning 1003.
                    CurrentTransaction.Commit();
                    // The field is cleared only after a successful commit and dispose, so
                    // HasModelSaveTransaction turns false only when the work is committed.
                    CurrentTransaction.Dispose();
                    CurrentTransaction = null;
                }
            }
            catch (Exception ex)
            {
                result = 1001;
                ErrMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Rolls back and releases the loader transaction. With no open transaction it returns 0
        /// and does nothing.
        /// </summary>
        private int RollbackLoaderTransaction(out string ErrMessage)
        {
            int result = 0;
            ErrMessage = null;
            try
            {
                if (CurrentTransaction != null)
                {
                    // If Rollback throws, the field is not cleared and the method returns 1001
                    // with the exception text.
                    CurrentTransaction.Rollback();
                    CurrentTransaction.Dispose();
                    CurrentTransaction = null;
                }
            }
            catch (Exception ex)
            {
                result = 1001;
                ErrMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Closes and reopens the Access connection so that a structure change runs on a fresh
        /// connection. For any other engine it returns 0 at once. CurrentTransaction is not touched
        /// here, so a transaction must be committed or rolled back before the call.
        /// SuspendModelTransactionForAccessSchemaChange does this.
        /// </summary>
        private int ReopenAccessConnectionForSchemaChange(out string ErrMessage)
        {
            int result = 0;
            ErrMessage = null;
            // Only the Access engine needs the reopen; other engines skip all of the steps below.
            if (DbEngine != MShDbEngine.Access) return result;

            try
            {
                if (LoaderDbConnection == null)
                {
                    result = 1002;
                    ErrMessage = "БД не открыта";
                    return result;
                }

                // Close is skipped when the connection is already closed, and the same connection
                // object is reused by Open below.
                if (LoaderDbConnection.State != ConnectionState.Closed) LoaderDbConnection.Close();
                // The collect, wait-for-finalizers and collect sequence finalizes any unreachable
                // OleDb objects before the pool is released. The second collect reclaims objects
                // freed by the finalizers.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                // Releases the OLE DB object pool, so pooled connections are not kept open before
                // the connection is opened again.
                OleDbConnection.ReleaseObjectPool();
                // After reopening, the method waits 100 ms before returning. Any exception in
                // these steps gives 1001 with the Access reopen prefix.
                LoaderDbConnection.Open();
                Thread.Sleep(100);
            }
            catch (Exception ex)
            {
                result = 1001;
                ErrMessage = "Ошибка переоткрытия соединения Access перед изменением структуры: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Prepares an open model-save transaction for an Access structure change. It commits the
        /// pending work and reopens the connection. For other engines, or with no open transaction,
        /// it returns 0 and NeedResumeTransaction stays false. The caller passes the flag to
        /// ResumeModelTransactionAfterAccessSchemaChange after the change.
        /// </summary>
        private int SuspendModelTransactionForAccessSchemaChange(out bool NeedResumeTransaction, out string ErrMessage)
        {
            int result = 0;
            ErrMessage = null;
            NeedResumeTransaction = false;

            if (DbEngine != MShDbEngine.Access || CurrentTransaction == null) return result;

            // The flag is set before the commit, so it is true even when the commit or the reopen
            // then fails.
            NeedResumeTransaction = true;
            // Work done before the structure change is committed here, so a later rollback cannot
            // undo it.
            result = CommitLoaderTransaction(out ErrMessage);
            if (result != 0) return result;

            // The reopen runs only after a successful commit, since closing the connection with a
            // pending transaction would roll it back.
            return ReopenAccessConnectionForSchemaChange(out ErrMessage);
        }

        /// <summary>
        /// Second half of the suspend and resume pair. It reopens the Access connection again and
        /// begins a new loader transaction. With a false flag it returns 0 and starts nothing.
        /// </summary>
        private int ResumeModelTransactionAfterAccessSchemaChange(bool NeedResumeTransaction, out string ErrMessage)
        {
            int result = 0;
            ErrMessage = null;
            if (!NeedResumeTransaction) return result;

            // If the reopen fails, no new transaction is begun and CurrentTransaction stays null.
            result = ReopenAccessConnectionForSchemaChange(out ErrMessage);
            if (result != 0) return result;
            // The new transaction covers only the work after the structure change. The earlier
            // work is already committed.
            return BeginLoaderTransaction(out ErrMessage);
        }

        /// <summary>
        /// Public entry points for model saving. They map directly onto the loader transaction
        /// methods and share their codes and single-transaction rule.
        /// </summary>
        public int BeginModelSaveTransaction(out string ErrMessage)
        {
            return BeginLoaderTransaction(out ErrMessage);
        }

        public int CommitModelSaveTransaction(out string ErrMessage)
        {
            return CommitLoaderTransaction(out ErrMessage);
        }

        public int RollbackModelSaveTransaction(out string ErrMessage)
        {
            return RollbackLoaderTransaction(out ErrMessage);
        }

        /// <summary>
        /// True while the loader transaction has been begun and not yet successfully committed or
        /// rolled back.
        /// </summary>
        public bool HasModelSaveTransaction
        {
            get { return CurrentTransaction != null; }
        }

        /// <summary>
        /// Returns the code the value had when it was read from the database (LoadedValCode) when
        /// that is non-empty, and otherwise the current ValCode. For example, LoadedValCode "5" and
        /// ValCode "7" give "5". A null dv gives null.
        /// </summary>
        private string GetStoredValCode(MShDicValue dv)
        {
            return dv != null && !string.IsNullOrEmpty(dv.LoadedValCode)
                ? dv.LoadedValCode
                : dv?.ValCode;
        }

        /// <summary>
        /// Decides whether a dictionary value takes part in a save and which key of GnListForSave
        /// matched it. A null list selects every value and leaves matchedKey null. Otherwise the
        /// current ValCode is tried first, then the stored code.
        /// </summary>
        private bool IsDicValueSelectedForSave(
            MShDicValue dv,
            Dictionary<string, string> GnListForSave,
            out string matchedKey)
        {
            matchedKey = null;
            // A null list means no filter, so the method returns true without a matched key.
            if (GnListForSave == null) return true;

            // A current ValCode found in the list wins over the stored code.
            if (dv != null &&
                !string.IsNullOrEmpty(dv.ValCode) &&
                GnListForSave.ContainsKey(dv.ValCode))
            {
                matchedKey = dv.ValCode;
                return true;
            }

            // Second chance for a value whose code changed after loading. For example, with
            // ValCode "7", LoadedValCode "5" and key "5" in the list, the method returns true with
            // matchedKey "5".
            string storedValCode = GetStoredValCode(dv);
            if (!string.IsNullOrEmpty(storedValCode) &&
                GnListForSave.ContainsKey(storedValCode))
            {
                matchedKey = storedValCode;
                return true;
            }

            return false;
        }

        /// <summary>
        /// States below 10 are never edit states for any table. For 10 and above, State minus 10
        /// and TableIndex are passed to DefaultFunctions.IfBinDigit; for example, State 13 asks
        /// IfBinDigit(3, TableIndex).
        /// </summary>
        private bool IsEditStateForTable(int State, int TableIndex)
        {
            // The short-circuit keeps IfBinDigit from seeing a negative first argument.
            return State >= 10 && DefaultFunctions.IfBinDigit(State - 10, TableIndex);
        }

        private string GetLastIdentitySql()
        {
            return DbEngine == MShDbEngine.SQLite
                ? "SELECT last_insert_rowid()"
                : "SELECT @@IDENTITY";
        }

        /// <summary>
        /// Produces the value to write for one dictionary table field. It mirrors how
        /// LoadDictionaryData reads the field. Hierarchy settings take precedence. Otherwise
        /// DimValue 1 gives the name and DimValue 2 gives the attribute at ArgumentsIndex. All
        /// other cases, including DimValue 0 without hierarchy settings, give DBNull.Value.
        /// ErrMessage is only set by ConvertToType.
        /// </summary>
        private object GetDicTableFieldDbValue(MShDicTableField tf, MShDicValue dv, out string ErrMessage)
        {
            ErrMessage = null;
            // A missing field description or value yields SQL NULL rather than an error.
            if (tf == null || dv == null) return DBNull.Value;

            // A field with hierarchy settings never falls through to the DimValue rules, even when
            // no link gives a value.
            if (tf.HierLinkParam != null && tf.HierLinkParam.Count > 0)
            {
                // The HierIndList and HierLinkParam entries are walked in pairs, up to the shorter
                // list. A null HierIndList means no pairs are checked and the result is DBNull.
                int hierCount = tf.HierIndList == null ? 0 : Math.Min(tf.HierIndList.Count, tf.HierLinkParam.Count);
                int k = 0;
                while (k < hierCount)
                {
                    int hierInd = tf.HierIndList[k];
                    int hierLinkParam = tf.HierLinkParam[k];
                    // A pair is skipped when its level index is negative or outside dv.HierLinks.
                    if (hierInd >= 0 && dv.HierLinks != null && hierInd < dv.HierLinks.Length)
                    {
                        object hierValue = null;
                        if (hierLinkParam == 0)
                        {
                            hierValue = dv.ValCode;
                        }
                        else if (hierLinkParam == 1)
                        {
                            // Role 1 writes the linked code kept in Item2 of the level's link.
                            hierValue = dv.HierLinks[hierInd].Item2;
                        }
                        else if (hierLinkParam == 2)
                        {
                            // Role 2 writes the numeric Item3. Since it is a long, it is never
                            // null, and this pair always produces the result.
                            hierValue = dv.HierLinks[hierInd].Item3;
                        }

                        // The first pair that yields a non-null value decides the result. A role
                        // other than 0, 1 or 2 yields null, so the next pair is tried.
                        if (hierValue != null) return ConvertToDbType(tf.TypeValue, hierValue);
                    }
                    k++;
                }

                return DBNull.Value;
            }

            // DimValue 1 is the value's display name.
            if (tf.DimValue == 1)
            {
                return ConvertToDbType(tf.TypeValue, dv.ValName);
            }

            // DimValue 2 reads the attribute slot at ArgumentsIndex. An index outside AttrVals
            // drops to DBNull at the end.
            if (tf.DimValue == 2 &&
                tf.ArgumentsIndex >= 0 &&
                dv.AttrVals != null &&
                tf.ArgumentsIndex < dv.AttrVals.Length)
            {
                object arg = dv.AttrVals[tf.ArgumentsIndex];
                if (arg == null) return DBNull.Value;

                try
                {
                    // DATE and DATETIME fields skip DefaultFunctions.ConvertToType and go straight
                    // to ConvertToDbType.
                    if (NormalizeFieldType(tf.TypeValue).Equals("DATE") ||
                        NormalizeFieldType(tf.TypeValue).Equals("DATETIME"))
                    {
                        return ConvertToDbType(tf.TypeValue, arg);
                    }

                    // Other types are first converted with ConvertToType using the upper-cased
                    // type name, and a null type becomes "". A null conversion result is stored as
                    // DBNull.
                    object converted = DefaultFunctions.ConvertToType(arg, (tf.TypeValue ?? string.Empty).ToUpper(), null, cutStrings: false, out ErrMessage);
                    return converted == null ? DBNull.Value : ConvertToDbType(tf.TypeValue, converted);
                }
                catch
                {
                    // Any exception from the conversion is swallowed and the raw attribute is
                    // handed to ConvertToDbType instead.
                    return ConvertToDbType(tf.TypeValue, arg);
                }
            }

            // Reached for DimValue 0 without hierarchy, for unknown DimValue values and for a
            // DimValue 2 index outside the attribute slots.
            return DBNull.Value;
        }

        /// <summary>
        /// Загрузка списка версий с параметрами
        /// </summary>
        /// <param name="ListVersions">Параметр - передача списка версий</param>
        /// <param name="ErrMessage">Параметр для возвращения текста ошибки</param>
        /// <returns>
        /// 0 - если версия загрузилась нормально
        /// 1001/1002 - при ошибке
        /// </returns>
        public int GetVersions2(List<MShDicValue> ListVersions, string Lang, out string ErrMessage)
        {
            // Reads every version row for one language into MShDicValue items, newest code first.
            // Rows without ParametersJson become a fixed 15-slot attribute array. Rows with it are
            // deserialized from the JSON, with the code, name and date taken from the columns.
            int result = 0;
            ErrMessage = null;
            // An existing list is emptied first, so after a failure it holds only the versions
            // read before the error.
            if (ListVersions == null) ListVersions = new List<MShDicValue>();
            else ListVersions.Clear();

            if (IsOpen)
            {
                // A null language falls back to the client's language identifier.
                if (Lang == null) Lang = Globals.ThisAddIn.ClntParameters.GetLangugeIdnt();
                try
                {
                    using (DbCommand Cmd = LoaderDbConnection.CreateCommand())
                    {

                        try
                        {
                            // The columns are read below by position, so their order in this
                            // SELECT must match the reader indexes 0 to 15.
                            Cmd.CommandText = "SELECT VrCode, VrName, VrDate, ParametersJson, Par1, Par2, Par3, Par4, Par5, Par6, Par7, Par8, Par9, Par10, Par11, Par12 FROM MShVersionsLD WHERE LangCode=@Lang ORDER BY VrCode desc";
                            AddCommandParameter(Cmd, "@Lang", Lang ?? string.Empty);

                            using (DbDataReader Reader = Cmd.ExecuteReader())
                            {
                                while (Reader.Read())
                                {
                                    // VrCode is read as a 32-bit integer and kept as its decimal
                                    // string. A non-integer column makes GetInt32 throw, which
                                    // ends the read with 1001.
                                    string VrCode = Convert.ToString(Reader.GetInt32(0));
                                    string VrName = (Reader.IsDBNull(1) ? "" : Reader.GetString(1));
                                    // Date columns are read through ReadDateAttributeOADate, which
                                    // is given the column name as well.
                                    object VrDate = ReadDateAttributeOADate(Reader, 2, "VrDate");
                                    string ParametersJson = (Reader.IsDBNull(3) ? null : Reader.GetString(3));
                                    object Par1 = ReadDateAttributeOADate(Reader, 4, "Par1");
                                    object Par2 = ReadDateAttributeOADate(Reader, 5, "Par2");
                                    string Par3 =
                                        (Reader.IsDBNull(6) ? null : Reader.GetString(6));
                                    string Par4 =
                                        (Reader.IsDBNull(7) ? null : Reader.GetString(7));
                                    object Par5 = ReadDateAttributeOADate(Reader, 8, "Par5");
                                    object Par6 = ReadDateAttributeOADate(Reader, 9, "Par6");
                                    string Par7 =
                                        (Reader.IsDBNull(10) ? null : Reader.GetString(10));
                                    string Par8 =
                                        (Reader.IsDBNull(11) ? null : Reader.GetString(11));
                                    string Par9 =
                                        (Reader.IsDBNull(VersionParameterCount) ? null : Reader.GetString(VersionParameterCount));
                                    string Par10 =
                                        (Reader.IsDBNull(13) ? null : Reader.GetString(13));
                                    string Par11 =
                                        (Reader.IsDBNull(14) ? null : Reader.GetString(14));
                                    string Par12 =
                                        (Reader.IsDBNull(15) ? null : Reader.GetString(15));

                                    // Without JSON, the attribute slots are: 0 the name, 1 the
                                    // date, 2 to 13 Par1 to Par12, and 14 left null. ValName is
                                    // set from VrName here only.
                                    if (ParametersJson == null)
                                    {
                                        ListVersions.Add(new MShDicValue
                                        {
                                            ValCode = VrCode,
                                            ValName = VrName,
                                            AttrVals = new object[]
                                            {
                                                VrName, VrDate, Par1, Par2,
                                                Par3, Par4, Par5, Par6, Par7, Par8,
                                                Par9, Par10, Par11, Par12, null
                                            }
                                        });
                                    }
                                    else
                                    {
                                        // With JSON, all attributes come from the deserialized
                                        // object except slots 0 and 1. The Par columns read above
                                        // are not used. AttrVals must exist with at least two
                                        // slots, or the exception gives 1001.
                                        MShDicValue itm =
                                            JsonConvert.DeserializeObject<MShDicValue>(ParametersJson);
                                        itm.ValCode = VrCode;
                                        itm.AttrVals[0] = VrName;
                                        itm.AttrVals[1] = VrDate;
                                        string dateAttrError;
                                        // When the repository admin has a Versions object, it
                                        // normalizes the item's date attributes. A failure throws
                                        // a FormatException, which stops reading with 1001.
                                        // Versions already added stay in the list.
                                        MSHVersions versions = Globals.ThisAddIn.RepositoryAdmin != null ? Globals.ThisAddIn.RepositoryAdmin.Versions : null;
                                        if (versions != null && !versions.NormalizeValueDateAttributes(itm, out dateAttrError))
                                        {
                                            throw new FormatException(dateAttrError);
                                        }

                                        ListVersions.Add(itm);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors during query execution and row reading end here. A row that
                            // fails is not added.
                            result = 1001;
                            ErrMessage = ex.Message;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures from creating or disposing the command.
                    result = 1001;
                    ErrMessage = ex.Message;
                }
            }
            else
            {
                // Nothing is read when the database is closed; the list has already been emptied.
                result = 1002;
                ErrMessage = "БД не открыта";
            }

            return result;
        }

        /// <summary>
        /// Loads the data behind the panel entries through Globals.ThisAddIn.Loader. If that loader
        /// is closed, it is opened for this call and closed again afterwards. If it is already
        /// open, it is used as is and left open.
        /// </summary>
        public int LoadModelPanelObjectDataOpn(MShFullModel FModel, List<MShDicValue> ListDV, out string ErrMessage)
        {
            int result = 0;
            ErrMessage = null;
            if (!Globals.ThisAddIn.Loader.IsOpen)
            {
                // OpenDB reports its own result. The load runs only when the open returned 0, and
                // the disposable it returns is released by the using block.
                using (Globals.ThisAddIn.Loader.OpenDB(out result, out ErrMessage))
                {
                    try
                    {
                        // When OpenDB fails, its code and message are returned unchanged.
                        if (result == 0)
                        {
                            result = Globals.ThisAddIn.Loader.LoadModelPanelObjectData(FModel, ListDV, out ErrMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        result = 1001;
                        ErrMessage = ex.Message;
                    }

                    // CloseDB runs even after a failed or throwing load, because the exception is
                    // caught above. It takes ErrMessage by ref.
                    Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                }
                // Two collections run after the database has been closed.
                GC.Collect();
                GC.Collect();
            }
            else
                result = Globals.ThisAddIn.Loader.LoadModelPanelObjectData(FModel, ListDV, out ErrMessage);

            return result;
        }

        /// <summary>
        /// Walks the panel entries and makes sure the data each one needs is loaded. The entry type
        /// is read from AttrVals[2] and compared with MSHGnTypes. A dictionary load failure is only
        /// recorded on the entry, but a sheet load failure stops the loop and is returned.
        /// </summary>
        public int LoadModelPanelObjectData(MShFullModel FModel, List<MShDicValue> ListDV, out string ErrMessage)
        {
            int result = 0;
            ErrMessage = null;
            // All entries handled in this call get the same LastLoadedTime, taken once before the
            // loop.
            DateTime loadedTime = DateTime.Now;
            foreach (MShDicValue dv in ListDV)
            {
                // User dictionaries are reloaded in full (TypeOperation 0) with version "0" and
                // the language from the application settings.
                if (Convert.ToInt32(dv.AttrVals[2]) == Convert.ToInt32(MSHGnTypes.UserDictionary))
                {
                    // The dictionary is looked up in FModel.Model.Dictionaries by the entry's
                    // ValCode.
                    MShDictionary itmD = FModel.Model.Dictionaries[dv.ValCode];
                    result = LoadDictionaryData("0", ElveBex.Properties.Settings.Default.Language, itmD, 0, out ErrMessage);
                    if (result == 0)
                        dv.IsTablesConfigured = true;
                    else
                    {
                        dv.IsTablesConfigured = false;
                        // A dictionary error only clears IsTablesConfigured. The code is reset to
                        // 0 so the remaining entries are still processed and the method can still
                        // return success.
                        result = 0;
                    }
                }
                else if (Convert.ToInt32(dv.AttrVals[2]) == Convert.ToInt32(MSHGnTypes.Worksheet) ||
                    Convert.ToInt32(dv.AttrVals[2]) == Convert.ToInt32(MSHGnTypes.WorksheetWithDic))
                {
                    // A worksheet is loaded only when FModel.Sheets has no entry under its
                    // GetGnIdnt key. The loaded sheet returned through out is not used here.
                    if (!FModel.Sheets.ContainsKey(dv.GetGnIdnt()))
                    {
                        result = LoadSheet2(FModel, dv.ValCode, out MShSheet itmSht, out ErrMessage);
                        if (result != 0)
                        {
                            break;
                        }
                    }
                }
                else if (Convert.ToInt32(dv.AttrVals[2]) == Convert.ToInt32(MSHGnTypes.Area) ||
                    Convert.ToInt32(dv.AttrVals[2]) == Convert.ToInt32(MSHGnTypes.TableData))
                {
                    // For areas and table data, the owning sheet's code is HierLinks[0].Item2.
                    // That sheet entry is resolved with GetGnByCode and loaded when missing from
                    // FModel.Sheets.
                    string Sht_VrCode = dv.HierLinks[0].Item2;
                    MShDicValue itmSht_DicValue = FModel.Model.GetGnByCode(Sht_VrCode);
                    string Sht_gl_id = itmSht_DicValue.GetGnIdnt();
                    if (!FModel.Sheets.ContainsKey(Sht_gl_id))
                    {
                        result = LoadSheet2(FModel, itmSht_DicValue.ValCode, out MShSheet itmSht, out ErrMessage);
                        if (result != 0)
                        {
                            break;
                        }
                    }
                }
                // Not reached for an entry whose sheet load broke the loop, so that entry and the
                // ones after it keep their previous LastLoadedTime. Entries of other types only
                // get the timestamp.
                dv.LastLoadedTime = loadedTime;
            }

            return result;
        }

        /// <summary>
        /// Wrapper for LoadDictionaryData on Globals.ThisAddIn.Loader. It opens and closes that
        /// loader only when it is not already open, in the same way as LoadModelPanelObjectDataOpn.
        /// </summary>
        public int LoadDictionaryDataOpn(string VrCode, string Lang, MShDictionary Dic, int TypeOperation, out string ErrMessage, string AddWhere = null)
        {
            int result;
            if (!Globals.ThisAddIn.Loader.IsOpen)
            {
                // result is first assigned by OpenDB, and LoadDictionaryData overwrites it only
                // after a successful open.
                using (Globals.ThisAddIn.Loader.OpenDB(out result, out ErrMessage))
                {
                    try
                    {
                        if (result == 0)
                        {
                            result = Globals.ThisAddIn.Loader.LoadDictionaryData(VrCode, Lang, Dic, TypeOperation, out ErrMessage, AddWhere);
                        }
                    }
                    catch (Exception ex)
                    {
                        result = 1001;
                        ErrMessage = ex.Message;
                    }

                    // The close runs after the load whatever its outcome. The exception is caught
                    // just above.
                    Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                }
                GC.Collect();
                GC.Collect();
            }
            else
                result = Globals.ThisAddIn.Loader.LoadDictionaryData(VrCode, Lang, Dic, TypeOperation, out ErrMessage, AddWhere);

            return result;
        }

        /// <param name="TypeOperation">0 - вся загрузка, XX - загрузка по иерархии XX-1000</param>
        public int LoadDictionaryData(string VrCode, string Lang, MShDictionary Dic, int TypeOperation, out string ErrMessage, string AddWhere = null)
        {
            // Builds a SELECT from the dictionary's table field descriptions and maps each row
            // onto an MShDicValue. TypeOperation 0 replaces all values. A value of 1000 or more
            // also merges rows by ValCode and first resets hierarchy level TypeOperation-1000 on
            // every value; any other nonzero value only merges. It returns 0 without doing
            // anything when VrCode or Dic is null or there are no table fields.
            int result = 0;
            ErrMessage = null;
            // A null language falls back to the client's language identifier.
            Lang = Lang ?? Globals.ThisAddIn.ClntParameters.GetLangugeIdnt();

            if (VrCode != null && Dic != null && Dic.DicTableFields.Count() > 0)
            {
                List<MShDicTableField> listTableField = Dic.DicTableFields;
                if (listTableField != null)
                {
                    // A full load empties the value list, so rows no longer in the table
                    // disappear.
                    if (TypeOperation == 0)
                    {
                        if (Dic.Values != null)
                            Dic.Values.Clear();
                        else
                            Dic.Values = new List<MShDicValue>();
                    }
                    else
                    {
                        // Example: TypeOperation 1002 with at least three hierarchy levels resets
                        // link 2 of every loaded value to (false, null, -999999). Values not found
                        // again in this read then keep an empty link at that level.
                        if (Dic.Values != null && TypeOperation >= 1000 && Dic.HierList != null &&
                            (TypeOperation - 1000) < Dic.HierList.Count())
                        {
                            int ii = TypeOperation - 1000;
                            foreach (MShDicValue dv in Dic.Values)
                                if (dv.HierLinks != null && (ii) < dv.HierLinks.Count())
                                    dv.HierLinks[ii] = (false, null, -999999);
                        }
                        else
                        {
                            // A nonzero code that names no valid level keeps the existing values
                            // and only merges the rows read now.
                            if (Dic.Values == null) Dic.Values = new List<MShDicValue>();
                        }
                    }

                    if (IsOpen)
                    {
                        // int_AL is the number of attribute slots each loaded value gets, taken
                        // from Dic.AttrList.
                        int int_AL;
                        if (Dic.AttrList == null)
                            int_AL = 0;
                        else
                            int_AL = Dic.AttrList.Count();

                        // Reader column tn always corresponds to listTableField[tn], because the
                        // field list is built in that order.
                        int i_TB = listTableField.Count();
                        string SelectErrStr = "";
                        string relString = "select ";
                        string orderString;
                        bool AddVrCodeParameter = false;
                        bool AddLangParameter = false;

                        // Example: fields Code and Name give "select Code, Name".
                        for (int i = 0; i < i_TB; i++)
                            relString = relString + ((i == 0) ? "" : ", ") + listTableField[i].FieldName;
                        bool tmpBool = false;
                        // tmpBool is true when any table in AddDvTables is language-dependent.
                        foreach (var tmp in Dic.AddDvTables)
                            tmpBool = tmpBool || tmp.IsLang;

                        // The dictionary's own table is read directly unless VrCode is "0" and
                        // ObjCode is not MShGeneral. The measures dictionary is always read
                        // directly. For example, VrCode "0" with ObjCode "X" uses the combined
                        // subquery, while VrCode "3" reads TableName directly.
                        if (!(VrCode.Equals("0") && !Dic.ObjCode.Equals("MShGeneral")) || Dic.ObjCode.Equals(ElveBex.Properties.Settings.Default.MeasuresCode))
                        {
                            // The version filter is added only for dictionaries with IsFilterVers.
                            // The language filter follows it, joined with "and".
                            SelectErrStr = (Dic.IsFilterVers ? " where VrCode=@VrCode " : "");
                            AddVrCodeParameter = Dic.IsFilterVers;
                            if (tmpBool && Lang != null)
                            {
                                SelectErrStr = SelectErrStr.Equals("") ? " where LangCode=@Lang " : SelectErrStr + " and LangCode=@Lang ";
                                AddLangParameter = true;
                            }

                            // Rows are sorted by SortFieldName only when it is non-empty.
                            // Otherwise orderString is null and adds nothing to the query.
                            relString = relString + " from " + Dic.TableName;
                            orderString = (Dic.SortFieldName != null && Dic.SortFieldName.Count() > 0) ? " order by " + Dic.SortFieldName : null;
                        }
                        else
                        {
                            // The combined subquery has LangCode (and is filtered by it when Lang
                            // is set) only when one of its tables is language-dependent or the
                            // first is joined with MSHLanguages (GetSQLForDictionaryTables_LD0).
                            // It is aliased as the table name, so the field names resolve against
                            // it.
                            if ((tmpBool || Dic.AddDvTables.Count > 1) && Lang != null)
                            {
                                SelectErrStr = SelectErrStr.Equals("") ? " where LangCode=@Lang " : SelectErrStr + " and LangCode=@Lang ";
                                AddLangParameter = true;
                            }

                            // The subquery from GetSQLForDictionaryTables_LD0 is aliased as the
                            // dictionary's table name.
                            relString = relString + " from (" + GetSQLForDictionaryTables_LD0(Dic.AddDvTables) + ") as " + Dic.TableName;
                            orderString = (Dic.SortFieldName != null && Dic.SortFieldName.Count() > 0) ? " order by " + Dic.SortFieldName : null;
                        }

                        // AddWhere is inserted into the SQL as given. It becomes the only
                        // condition or is joined to the existing ones with "and".
                        if (!string.IsNullOrEmpty(AddWhere))
                        {
                            SelectErrStr = SelectErrStr.Equals("") ? $" where {AddWhere} " : $"{SelectErrStr} and {AddWhere}";
                        }

                        // Example result: "select Code, Name from T where VrCode=@VrCode  order by
                        // Name".
                        string getStr = relString + SelectErrStr + orderString;
                        DbCommand Cmd = null;
                        DbDataReader Reader = null;

                        try
                        {
                            using (Cmd = LoaderDbConnection.CreateCommand())
                            {

                                try
                                {
                                    Cmd.CommandText = getStr;
                                    if (AddVrCodeParameter)
                                        AddCommandParameter(Cmd, "@VrCode", int.TryParse(VrCode, out int VrCodeValue) ? (object)VrCodeValue : VrCode);
                                    if (AddLangParameter)
                                        AddCommandParameter(Cmd, "@Lang", Lang);
                                    using (Reader = Cmd.ExecuteReader())
                                    {
                                        try
                                        {
                                            MShDicValue v;
                                            // Per-row scratch for each hierarchy level: HierIsVal
                                            // holds the code of the value that owns the link, Hier
                                            // the linked code and HierInt the number. They are
                                            // reset to null, null and -999999 for every row.
                                            int HierCount = (Dic.HierList != null) ? Dic.HierList.Count() : 0;
                                            string[] HierIsVal = new string[HierCount];
                                            string[] Hier = new string[HierCount];
                                            long[] HierInt = new long[HierCount];
                                            List<int>[] HierField;
                                            HierField = new List<int>[i_TB];
                                            for (int tn = 0; tn < i_TB && Dic.HierList != null; tn++)
                                            {
                                                HierField[tn] = new List<int>();
                                                if (listTableField[tn].HierIndList != null)
                                                    foreach (int x in Dic.DicTableFields[tn].HierIndList)
                                                        if (x >= 0) HierField[tn].Add(x);
                                            }

                                            // Rows are read until the reader ends or result
                                            // becomes nonzero.
                                            while (Reader.Read() && result == 0)
                                            {
                                                // ValCode stays null until a DimValue 0 field sets
                                                // it. Rows that never get one are not stored as
                                                // values.
                                                v = new MShDicValue
                                                {
                                                    ValCode = null,
                                                    LoadedValCode = null,
                                                    HierLinks = new (bool, string, long)[HierCount]
                                                };
                                                // The attribute array is sized to the full attribute
                                                // list, so every slot exists even when no field
                                                // fills it.
                                                if (int_AL > 0) v.AttrVals = new object[int_AL];
                                                int tn;

                                                // Clearing the scratch arrays stops links of the
                                                // previous row from leaking into this one.
                                                for (tn = 0; tn < HierCount; tn++)
                                                {
                                                    HierIsVal[tn] = null;
                                                    Hier[tn] = null;
                                                    HierInt[tn] = -999999;
                                                }

                                                for (tn = 0; tn < i_TB; tn++)
                                                {
                                                    MShDicTableField tf = listTableField[tn];
                                                    switch (tf.DimValue)
                                                    {
                                                        // DimValue 0 is the value code. TEXT, INTEGER and
                                                        // LONG columns are stored as strings. Any other type
                                                        // is logged with code 2001 and skipped without
                                                        // stopping the load.
                                                        case 0:
                                                            if (tf.TypeValue == "TEXT" || tf.TypeValue == "INTEGER" ||
                                                                tf.TypeValue == "LONG")
                                                            {
                                                                if (!Reader.IsDBNull(tn))
                                                                {
                                                                    v.ValCode = Convert.ToString(Reader.GetValue(tn));
                                                                }
                                                                else
                                                                {
                                                                    v.ValCode = null;
                                                                }
                                                                // LoadedValCode keeps the code as read, which
                                                                // GetStoredValCode later prefers over an edited
                                                                // ValCode.
                                                                v.LoadedValCode = v.ValCode;
                                                            }
                                                            else
                                                                MShMessage.ErrorToLog(2001, "Поле " + tf.FieldName +
                                                                    ": ошибка типа загружаемых данных - вместо " + tf.TypeValue +
                                                                    " ожидается TEXT/INT/LONG");
                                                            break;

                                                        // DimValue 1 is the display name and is accepted
                                                        // only from a TEXT field.
                                                        case 1:
                                                            if (tf.TypeValue == "TEXT")
                                                            {
                                                                if (!Reader.IsDBNull(tn))
                                                                    v.ValName = Convert.ToString(Reader.GetValue(tn));
                                                                else
                                                                    v.ValName = null;
                                                            }
                                                            else
                                                                MShMessage.ErrorToLog(2001, "Поле " + tf.FieldName +
                                                                    ": ошибка типа загружаемых данных - вместо " + tf.TypeValue +
                                                                    " ожидается TEXT");
                                                            break;

                                                        // DimValue 2 fills the attribute slot at
                                                        // ArgumentsIndex. A slot index outside the attribute
                                                        // list is logged with code 2001.
                                                        case 2:
                                                            if (tf.ArgumentsIndex >= 0 && tf.ArgumentsIndex < int_AL)
                                                            {
                                                                if (v.AttrVals == null) v.AttrVals = new object[int_AL];
                                                                // The field type must equal the attribute's
                                                                // ObjectValType exactly. A mismatch is logged and
                                                                // the slot is left unset.
                                                                if (Dic.AttrList[tf.ArgumentsIndex].ObjectValType.Equals(tf.TypeValue))
                                                                {
                                                                    v.AttrVals[tf.ArgumentsIndex] = null;
                                                                    if (!Reader.IsDBNull(tn))
                                                                    {
                                                                        if (tf.TypeValue.Equals("TEXT"))
                                                                            v.AttrVals[tf.ArgumentsIndex] = Convert.ToString(Reader.GetValue(tn));
                                                                        else if (tf.TypeValue.Equals("INTEGER"))
                                                                            v.AttrVals[tf.ArgumentsIndex] = Convert.ToInt32(Reader.GetValue(tn));
                                                                        else if (tf.TypeValue.Equals("DOUBLE"))
                                                                            v.AttrVals[tf.ArgumentsIndex] = Reader.GetDouble(tn);
                                                                        else if (tf.TypeValue.Equals("DATE"))
                                                                        {
                                                                            // DATE columns are read through
                                                                            // ReadDateAttributeOADate. A type not handled in
                                                                            // this chain leaves the slot null.
                                                                            v.AttrVals[tf.ArgumentsIndex] = ReadDateAttributeOADate(Reader, tn, tf.FieldName);
                                                                        }
                                                                        else if (tf.TypeValue.Equals("BOOLEAN") ||
                                                                            tf.TypeValue.Equals("BOOL"))
                                                                            v.AttrVals[tf.ArgumentsIndex] = Reader.GetBoolean(tn);
                                                                        else if (tf.TypeValue.Equals("RELATION"))
                                                                            v.AttrVals[tf.ArgumentsIndex] = Reader.GetValue(tn);
                                                                        else if (tf.TypeValue.Equals("LONG"))
                                                                            v.AttrVals[tf.ArgumentsIndex] = Convert.ToInt64(Reader.GetValue(tn));
                                                                    }
                                                                }
                                                                else
                                                                    MShMessage.ErrorToLog(2001, "Поле " + tf.FieldName +
                                                                        ": ошибка типа загружаемых данных - вместо " + tf.TypeValue +
                                                                        " ожидается TEXT");
                                                            }
                                                            else MShMessage.ErrorToLog(2001, "Поле " + tf.FieldName +
                                                                ": ошибка типа загружаемых данных - вместо " + tf.TypeValue +
                                                                " ожидается TEXT");
                                                            break;
                                                    }

                                                    // Each HierIndList entry names a level, and
                                                    // HierLinkParam at the same position gives the role
                                                    // of this field's value at that level. Role 0 is the
                                                    // owning value's code, 1 the linked code and 2 the
                                                    // number. Negative levels are skipped.
                                                    int g = (tf.HierIndList != null) ? tf.HierIndList.Count() : 0;
                                                    if (HierField != null && g > 0 && HierCount > 0)
                                                    {
                                                        for (int j = 0; j < g; j++)
                                                        {
                                                            int poi = tf.HierIndList[j];
                                                            if (poi < 0) continue;
                                                            // HierLinkParam is indexed in step with HierIndList,
                                                            // so it needs at least as many entries.
                                                            switch (tf.HierLinkParam[j])
                                                            {
                                                                case 0:
                                                                    // For the code field itself, roles 0 and 1 reuse
                                                                    // v.ValCode, which the switch above has just set.
                                                                    if (tf.DimValue == 0)
                                                                    {
                                                                        HierIsVal[poi] = v.ValCode;
                                                                    }
                                                                    else
                                                                    {
                                                                        if (!Reader.IsDBNull(tn))
                                                                            HierIsVal[poi] = tf.TypeValue == "TEXT"
                                                                                ? Reader.GetString(tn)
                                                                                : tf.TypeValue == "INTEGER"
                                                                                ? Convert.ToString(Reader.GetInt32(tn))
                                                                                : tf.TypeValue == "LONG"
                                                                                ? Convert.ToString(Reader.GetInt64(tn))
                                                                                : null;
                                                                        else HierIsVal[poi] = null;
                                                                    }
                                                                    break;

                                                                case 1:
                                                                    if (tf.DimValue == 0)
                                                                    {
                                                                        Hier[poi] = v.ValCode;
                                                                    }
                                                                    else
                                                                    {
                                                                        if (tf.TypeValue == "TEXT" ||
                                                                            tf.TypeValue == "INTEGER" ||
                                                                            tf.TypeValue == "LONG")
                                                                        {
                                                                            if (!Reader.IsDBNull(tn))
                                                                                Hier[poi] = tf.TypeValue == "TEXT"
                                                                                    ? Reader.GetString(tn)
                                                                                    : tf.TypeValue == "INTEGER"
                                                                                    ? Convert.ToString(Reader.GetInt32(tn))
                                                                                    : tf.TypeValue == "LONG"
                                                                                    ? Convert.ToString(Reader.GetInt64(tn))
                                                                                    : null;
                                                                            else Hier[poi] = null;
                                                                        }
                                                                        else
                                                                            MShMessage.ErrorToLog(2001, "Поле " + tf.FieldName +
                                                                                ": ошибка типа загружаемых данных - вместо " + tf.TypeValue +
                                                                                " ожидается TEXT/INT/LONG");
                                                                    }

                                                                    break;

                                                                case 2:
                                                                    if (tf.TypeValue == "TEXT" ||
                                                                        tf.TypeValue == "INTEGER" ||
                                                                        tf.TypeValue == "LONG")
                                                                    {
                                                                        // A TEXT number is parsed with Convert.ToInt32.
                                                                        // Non-numeric text throws and ends the load with
                                                                        // 1019. A NULL column gives 0.
                                                                        if (!Reader.IsDBNull(tn))
                                                                            HierInt[poi] = tf.TypeValue == "TEXT"
                                                                                ? Convert.ToInt32(Reader.GetString(tn))
                                                                                : tf.TypeValue == "INTEGER"
                                                                                ? Reader.GetInt32(tn)
                                                                                : tf.TypeValue == "LONG"
                                                                                ? Reader.GetInt64(tn)
                                                                                : 0;
                                                                        else HierInt[poi] = 0;
                                                                    }
                                                                    else
                                                                        MShMessage.ErrorToLog(2001, "Поле " + tf.FieldName +
                                                                            ": ошибка типа загружаемых данных - вместо " + tf.TypeValue +
                                                                            " ожидается TEXT/INT/LONG");
                                                                    break;
                                                            }
                                                        }
                                                    }
                                                }

                                                // A full load appends each coded row. Other loads
                                                // replace the value with the same ValCode, or append
                                                // it when none matches.
                                                if (v.ValCode != null)
                                                {
                                                    if (TypeOperation == 0)
                                                    {
                                                        Dic.Values.Add(v);
                                                    }
                                                    else
                                                    {
                                                        // Matching is by exact, case-sensitive ValCode.
                                                        int kk = Dic.Values.FindIndex(delegate (MShDicValue x) { return x.ValCode.Equals(v.ValCode); });
                                                        if (kk < 0)
                                                        {
                                                            Dic.Values.Add(v);
                                                        }
                                                        else
                                                        {
                                                            Dic.Values[kk] = v;
                                                        }
                                                    }

                                                }

                                                // Links are written only for levels where the owning
                                                // code was found in this row.
                                                for (int _hd = 0; _hd < HierCount; _hd++)
                                                {
                                                    if (HierIsVal[_hd] != null)
                                                    {
                                                        // The link goes into v, which is already the stored
                                                        // object. Its flag is HierInt >= 0: a number of 5
                                                        // gives (true, code, 5), the unset -999999 gives
                                                        // false, and a NULL column's 0 gives true.
                                                        if (v.ValCode != null)
                                                            v.HierLinks[_hd] = (HierInt[_hd] >= 0, Hier[_hd], HierInt[_hd]);
                                                        else
                                                        {
                                                            // A row without its own code cannot carry links in a
                                                            // full load and is only logged with 2002.
                                                            if (TypeOperation == 0)
                                                                MShMessage.ErrorToLog(2002,
                                                                    "Выбрана операция очистить ВСЕ, значений справчников нет");
                                                            else
                                                            {
                                                                // In merge loads, a codeless row attaches the link
                                                                // to the existing value whose ValCode equals the
                                                                // owning code. If there is none, it logs 2003 with
                                                                // that code.
                                                                int kk = Dic.Values.FindIndex(delegate (MShDicValue x)
                                                                { return x.ValCode.Equals(HierIsVal[_hd]); });
                                                                if (kk >= 0)
                                                                    Dic.Values[kk].HierLinks[_hd] = (HierInt[_hd] >= 0, Hier[_hd],
                                                                    HierInt[_hd]);
                                                                else
                                                                    MShMessage.ErrorToLog(2003,
                                                                        "Не найдено значение справочника: " + HierIsVal[_hd]);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception e2)
                                        {
                                            // Any exception while mapping rows stops the read with
                                            // 1019. Values added before it stay in Dic.Values.
                                            result = 1019;
                                            ErrMessage = "Не правильный тип поля справочника: " + e2.Message;
                                        }
                                    }

                                    GC.Collect();
                                    GC.Collect();
                                    // IsLoaded is set once the reader has been disposed. This also
                                    // happens when the row loop ended with 1019, but not when
                                    // executing the query threw.
                                    Dic.IsLoaded = true;
                                }
                                catch (Exception e)
                                {
                                    // Failures in executing the query or opening the reader end
                                    // here.
                                    result = 1001;
                                    ErrMessage = e.Message;
                                }
                            }
                        }
                        catch (Exception ee)
                        {
                            // Catches failures from creating or disposing the command.
                            result = 1001;
                            ErrMessage = ee.Message;
                        }
                    }
                    else
                    {
                        result = 1002;
                        ErrMessage = "БД не открыта";
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Wrapper for LoadSheet2 on Globals.ThisAddIn.Loader. It opens and closes that loader only
        /// when it is not already open. Sht stays null when the open fails or the load throws.
        /// </summary>
        public int LoadSheetOpn2(MShFullModel FModel, string ShtCode, out MShSheet Sht, out string ErrMessage)
        {
            int result = 0;
            Sht = null;
            ErrMessage = null;
            if (!Globals.ThisAddIn.Loader.IsOpen)
            {
                using (Globals.ThisAddIn.Loader.OpenDB(out result, out ErrMessage))
                {
                    try
                    {
                        if (result == 0)
                        {
                            result = Globals.ThisAddIn.Loader.LoadSheet2(FModel, ShtCode, out Sht, out ErrMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        result = 1001;
                        ErrMessage = ex.Message;
                    }

                    Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                }
                GC.Collect();
                GC.Collect();
            }
            else
                result = Globals.ThisAddIn.Loader.LoadSheet2(FModel, ShtCode, out Sht, out ErrMessage);
            return result;
        }
    }
}
