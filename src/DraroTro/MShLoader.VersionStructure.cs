/*
 * Reads and writes the version structure and other named settings kept as text in the
 * MSHModelConfig table. It also copies development-model rows (version code 0) into a new version
 * across a fixed set of tables. Settings are saved by an UPDATE, followed by an INSERT when no row
 * matched, inside a loader transaction that is committed here only when this code began it; an
 * enclosing transaction, such as the one CopyDevModelToVersion opens, is reused and left for its
 * owner to finish. Version structure loads fall back from the JSON setting to the MSHVersFields
 * table and push the result into the shared admin and development repositories. Table copies read
 * source rows into a DataTable, rewrite the version column, delete the target version, reinsert
 * through an engine-specific prepared INSERT and verify the row count before committing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Linq;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Npgsql;
using NpgsqlTypes;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ElveBex.DraroTro
{
    internal partial class MShLoader
    {
        /// <summary>
        /// Stores one named setting as text in MSHModelConfig. It returns 0 on success, 1002 when
        /// the database is not open, 7015 for a blank name, 1001 on an exception, or the nonzero
        /// code passed back by the table setup or transaction calls.
        /// </summary>
        public int ModelConfigValueSave(string ConfigName, string ConfigValue, out string ErrMessage)
        {
            int result = 0;
            ErrMessage = null;
            if (!IsOpen || LoaderDbConnection == null)
            {
                ErrMessage = "БД не открыта";
                return 1002;
            }
            if (string.IsNullOrWhiteSpace(ConfigName))
            {
                ErrMessage = "Не задано имя настройки MSHModelConfig.ConfigName";
                return 7015;
            }

            // Records whether this call opened the transaction, so it commits or rolls back only
            // its own transaction and leaves an enclosing one to its owner.
            bool startedTransaction = false;

            try
            {
                // This save path passes true, while the load path passes false and then checks the
                // reported existence flag; any nonzero result returns before a transaction is
                // opened, so nothing needs rolling back.
                result = EnsureModelConfigTable(true, out bool _, out ErrMessage);
                if (result != 0) return result;

                // When a transaction is already active, both commands run inside it and nothing is
                // committed by this method.
                if (CurrentTransaction == null)
                {
                    result = BeginLoaderTransaction(out ErrMessage);
                    if (result != 0) return result;
                    startedTransaction = true;
                }

                int updatedRows;
                using (var updateCommand = CreateCommand())
                {
                    // The placeholders are positional, so the value parameter must be added before
                    // the name parameter to match the order of the ? marks in this statement.
                    updateCommand.CommandText = "UPDATE MSHModelConfig SET ConfigValue = ? WHERE ConfigName = ?";

                    var valueParameter = CreateParameter();
                    SetParameterValue(valueParameter, "MEMO", ConfigValue);
                    updateCommand.Parameters.Add(valueParameter);

                    var nameParameter = CreateParameter();
                    SetParameterValue(nameParameter, "TEXT", ConfigName);
                    updateCommand.Parameters.Add(nameParameter);

                    updatedRows = updateCommand.ExecuteNonQuery();
                }

                // Zero updated rows means no setting of this name exists yet, so a new row is
                // inserted; with the UPDATE this acts as an upsert keyed by ConfigName. Example:
                // the first save of a name updates 0 rows and inserts one, while a second save
                // updates 1 row and skips the INSERT.
                if (updatedRows == 0)
                {
                    using (var insertCommand = CreateCommand())
                    {
                        // Here the column order is name then value, so the parameters are added in
                        // the reverse order of the UPDATE above.
                        insertCommand.CommandText = "INSERT INTO MSHModelConfig (ConfigName, ConfigValue) VALUES (?, ?)";

                        var nameParameter = CreateParameter();
                        SetParameterValue(nameParameter, "TEXT", ConfigName);
                        insertCommand.Parameters.Add(nameParameter);

                        var valueParameter = CreateParameter();
                        SetParameterValue(valueParameter, "MEMO", ConfigValue);
                        insertCommand.Parameters.Add(valueParameter);

                        insertCommand.ExecuteNonQuery();
                    }
                }

                // The commit's own code and message, zero or not, become the method's result.
                if (startedTransaction)
                    result = CommitLoaderTransaction(out ErrMessage);
            }
            catch (Exception ex)
            {
                // Any exception from the table check, the transaction start or either command is
                // reported as 1001 with the exception text.
                result = 1001;
                ErrMessage = ex.Message;

                // Only a transaction started by this call is rolled back; a rollback error is
                // appended to the original message instead of replacing it.
                if (startedTransaction && CurrentTransaction != null)
                {
                    int rollbackResult = RollbackLoaderTransaction(out string rollbackError);
                    if (rollbackResult != 0)
                        AppendRollbackError(ref ErrMessage, rollbackError);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the storage setup JSON through the generic setting loader, keyed by
        /// StorageSetupConfigName.
        /// </summary>
        public int StorageSetupLoad(out string StorageSetupJson, out string ErrMessage)
        {
            return ModelConfigValueLoad(StorageSetupConfigName, out StorageSetupJson, out ErrMessage);
        }

        /// <summary>
        /// Saves the storage setup JSON through ModelConfigValueSaveOpn under the
        /// StorageSetupConfigName key.
        /// </summary>
        public int StorageSetupSaveOpn(string StorageSetupJson, out string ErrMessage)
        {
            return ModelConfigValueSaveOpn(StorageSetupConfigName, StorageSetupJson, out ErrMessage);
        }

        // ------------------------------------------------------------------
        // Версионирование
        // ------------------------------------------------------------------

        // Обёртка: если загрузчик не открыт — открывает БД модели, грузит структуру
        // версий и закрывает БД; если открыт — просто вызывает VersionStructureLoad.
        public int VersionStructureLoadOpn(out string ErrMessage, bool IsAdminOnly = false)
        {
            int result = 0;
            ErrMessage = null;
            // The check and every call go through Globals.ThisAddIn.Loader rather than this
            // instance, so the open state consulted is that of the add-in's loader.
            if (!Globals.ThisAddIn.Loader.IsOpen)
            {
                // OpenDB reports its status through result, and the load runs only when it is 0;
                // CloseDB runs whether or not the open succeeded and receives ErrMessage by
                // reference.
                using (Globals.ThisAddIn.Loader.OpenDB(out result, out ErrMessage))
                {
                    try
                    {
                        if (result == 0)
                            result = Globals.ThisAddIn.Loader.VersionStructureLoad(out ErrMessage, IsAdminOnly);
                    }
                    catch (Exception ex)
                    {
                        result = 1001;
                        ErrMessage = ex.Message;
                    }
                    Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                }
                // Two full garbage collections run only on the path where this wrapper opened and
                // closed the database itself.
                GC.Collect();
                GC.Collect();
            }
            else result = Globals.ThisAddIn.Loader.VersionStructureLoad(out ErrMessage, IsAdminOnly);
            return result;
        }

        // Загружает структуру версий из MSHModelConfig (VersionStructureConfigName);
        // если настройки нет — по таблице MSHVersFields.
        public int VersionStructureLoad(out string ErrMessage, bool IsAdminOnly = false)
        {
            int result = 0;
            ErrMessage = null;

            if (!IsOpen || LoaderDbConnection == null)
            {
                result = 1002;
                ErrMessage = "БД не открыта";
                return result;
            }

            try
            {
                // RepositoryAdmin.Versions is always required; RepositoryDev.Versions is required
                // only when IsAdminOnly is false, since only then is the development repository
                // updated below.
                if ((Globals.ThisAddIn.RepositoryDev.Versions == null && !IsAdminOnly) || Globals.ThisAddIn.RepositoryAdmin.Versions == null)
                {
                    result = 7015;
                    ErrMessage = "Не задана структура версий Repository.Versions";
                    return result;
                }

                // With false, the out flag decides whether the SELECT runs; without the table,
                // jsonStructure stays null and the MSHVersFields fallback is used.
                result = EnsureModelConfigTable(false, out bool configTableExists, out ErrMessage);
                if (result != 0) return result;

                string jsonStructure = null;
                if (configTableExists)
                {
                    using (var selectCommand = CreateCommand())
                    {
                        selectCommand.CommandText = "SELECT ConfigValue FROM MSHModelConfig WHERE ConfigName = ?";

                        var nameParameter = CreateParameter();
                        SetParameterValue(nameParameter, "TEXT", VersionStructureConfigName);
                        selectCommand.Parameters.Add(nameParameter);

                        // ExecuteScalar yields null when no row matches and DBNull when the stored
                        // value is NULL; both leave jsonStructure null, which selects the
                        // fallback.
                        object configValue = selectCommand.ExecuteScalar();
                        if (configValue != null && configValue != DBNull.Value)
                            jsonStructure = Convert.ToString(configValue);
                    }
                }

                // A whitespace-only stored value is treated like a missing setting.
                if (!string.IsNullOrWhiteSpace(jsonStructure))
                {
                    // The value is read as the same three-element tuple that VersionStructureSave
                    // writes. Json.NET stores value tuples by position as Item1, Item2 and Item3,
                    // so the element order and types here must stay aligned with the save call.
                    var structure = JsonConvert.DeserializeObject<(List<MShObjectAttributeHierarchy> AttrList, List<MShDicTableField> DicTableFields, MShDicValue DevelopmentVersion)>(jsonStructure);
                    // A stored setting whose attribute list is empty or absent is rejected with
                    // 7015; it does not fall back to MSHVersFields.
                    if (structure.AttrList == null || structure.AttrList.Count == 0)
                    {
                        result = 7015;
                        ErrMessage = "В VersionsSetup отсутствует описание структуры версий";
                        return result;
                    }

                    MSHVersions adminVersions = Globals.ThisAddIn.RepositoryAdmin.Versions;
                    // The development repository receives the same list instance as the admin one,
                    // so changes to the list's contents through either repository are seen by
                    // both.
                    adminVersions.AttrList = structure.AttrList;
                    if (!IsAdminOnly) Globals.ThisAddIn.RepositoryDev.Versions.AttrList = adminVersions.AttrList;
                    // When the JSON carries no field list, the admin list already in memory is
                    // kept, and the development repository is pointed at whichever list remains.
                    adminVersions.DicTableFields = structure.DicTableFields ?? adminVersions.DicTableFields;
                    if (!IsAdminOnly) Globals.ThisAddIn.RepositoryDev.Versions.DicTableFields = adminVersions.DicTableFields;

                    if (!IsAdminOnly)
                    {
                        // A missing development version becomes an empty MShDicValue, so a
                        // successful JSON load never leaves it null. A normalization failure
                        // returns 7015 with the normalizer's message, after the attribute and
                        // field lists have already been assigned.
                        Globals.ThisAddIn.RepositoryDev.DevelopmentVersion = structure.DevelopmentVersion ?? new MShDicValue();
                        if (!Globals.ThisAddIn.RepositoryDev.Versions.NormalizeValueDateAttributes(Globals.ThisAddIn.RepositoryDev.DevelopmentVersion, out string NormalizationError))
                        {
                            result = 7015;
                            ErrMessage = NormalizationError;
                            return result;
                        }
                    }
                    // The JSON path returns here, so the MSHVersFields overlay is never applied on
                    // top of a stored structure.
                    return result;
                }

                // Reached only when no usable JSON setting exists.
                result = VersionStructureLoadFromVersFields(out ErrMessage, IsAdminOnly);
            }
            catch (Exception ex)
            {
                result = 1001;
                ErrMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Overlays values from MSHVersFields onto attributes already in
        /// RepositoryAdmin.Versions.AttrList, matched by code. Rows with unknown or out-of-range
        /// codes are skipped, and attributes without a row keep their current values.
        /// </summary>
        private int VersionStructureLoadFromVersFields(out string ErrMessage, bool IsAdminOnly)
        {
            int result = 0;
            ErrMessage = null;

            result = IsObjExists("TABLE", VersionFieldsTableName, out bool exists, out ErrMessage);
            // When the check succeeds but the table is absent, result is still 0, so callers see
            // success with the structure unchanged.
            if (result != 0 || !exists) return result;

            MSHVersions Versions = Globals.ThisAddIn.RepositoryAdmin.Versions;
            // The table can only modify existing attributes, not add them, so an empty starting
            // list returns 7015.
            if (Versions.AttrList == null || Versions.AttrList.Count == 0)
            {
                result = 7015;
                ErrMessage = "Не задан исходный список атрибутов структуры версий";
                return result;
            }

            using (var Command = CreateCommand())
            {
                // Columns are read by ordinal below, so this list's order must match indexes 1 to
                // 6 for code, name, type, dictionary code, formula identifier and rights;
                // VersParamID at index 0 is not read.
                Command.CommandText = "SELECT VersParamID, VersParamCode, VersParamName, VersParamType, VersParamDicCode, VersParamFrmlIdnt, VersParamRights FROM MSHVersFields";
                using (var Reader = Command.ExecuteReader())
                {
                    while (Reader.Read())
                    {
                        string ParameterCode = GetNullableReaderString(Reader, 1);
                        if (!IsVersionParameterCode(ParameterCode))
                            continue;

                        // Codes are compared ignoring case; when several attributes share a code,
                        // only the first is updated.
                        MShObjectAttributeHierarchy Attribute = Versions.AttrList.FirstOrDefault(a => a != null &&
                            string.Equals(a.ObjCode, ParameterCode, StringComparison.OrdinalIgnoreCase));
                        if (Attribute == null)
                            continue;

                        string ParameterName = GetNullableReaderString(Reader, 2);
                        string ParameterType = GetNullableReaderString(Reader, 3);
                        string ParameterDicCode = GetNullableReaderString(Reader, 4);
                        string ParameterFormulaIdent = GetNullableReaderString(Reader, 5);
                        int ParameterRights = GetVersionParameterRights(Reader, 6);

                        // Name, type and formula identifier change only when the row holds a
                        // non-blank value, while DicCode is always replaced and becomes null for a
                        // blank cell; stored values are trimmed.
                        if (!string.IsNullOrWhiteSpace(ParameterName)) Attribute.ObjName = ParameterName.Trim();
                        if (!string.IsNullOrWhiteSpace(ParameterType)) Attribute.ObjectValType = ParameterType.Trim();
                        Attribute.DicCode = string.IsNullOrWhiteSpace(ParameterDicCode) ? null : ParameterDicCode.Trim();
                        // When neither the row nor the attribute has a formula identifier, the
                        // attribute's own ObjCode is used, so FormulaIdent is never left blank for
                        // a matched attribute with a code.
                        if (!string.IsNullOrWhiteSpace(ParameterFormulaIdent)) Attribute.FormulaIdent = ParameterFormulaIdent.Trim();
                        else if (string.IsNullOrWhiteSpace(Attribute.FormulaIdent)) Attribute.FormulaIdent = Attribute.ObjCode;
                        // ObjType receives the rights value, already limited to 0, 1 or 2.
                        Attribute.ObjType = ParameterRights;

                        // Runs after ObjectValType may have changed, so the table fields bound to
                        // this attribute take the new type.
                        SynchronizeVersionParameterTableFieldType(Versions, Attribute);
                    }
                }
            }

            // The development repository is pointed at the admin lists only when IsAdminOnly is
            // false; the lists are shared, not copied.
            if (!IsAdminOnly)
            {
                Globals.ThisAddIn.RepositoryDev.Versions.AttrList = Versions.AttrList;
                Globals.ThisAddIn.RepositoryDev.Versions.DicTableFields = Versions.DicTableFields;
            }

            return result;
        }
        /// <summary>
        /// Returns null for a null reader, an ordinal outside 0..FieldCount-1 or a DBNull cell,
        /// otherwise the value converted to a string, so callers treat absent and NULL columns
        /// alike.
        /// </summary>
        private static string GetNullableReaderString(DbDataReader Reader, int Ordinal)
        {
            return Reader == null || Ordinal < 0 || Ordinal >= Reader.FieldCount || Reader.IsDBNull(Ordinal)
                ? null
                    : Convert.ToString(Reader.GetValue(Ordinal));
        }

        /// <summary>
        /// Any value that is null, non-numeric or outside 0..2 yields 0. Example: "2" gives 2,
        /// while "5", "abc" and a NULL cell all give 0.
        /// </summary>
        private static int GetVersionParameterRights(DbDataReader Reader, int Ordinal)
        {
            int Rights;
            string RawValue = GetNullableReaderString(Reader, Ordinal);
            if (!int.TryParse(RawValue, out Rights) || Rights < 0 || Rights > 2)
                Rights = 0;
            return Rights;
        }

        /// <summary>
        /// Accepts codes made of VersionParameterObjCodePrefix, compared ignoring case, followed by
        /// an integer from 1 to VersionParameterCount. Example: with a count of 5, the prefix
        /// followed by 3 passes, while the prefix followed by 0 or 6, or the bare prefix, fails.
        /// </summary>
        private static bool IsVersionParameterCode(string ParameterCode)
        {
            if (string.IsNullOrWhiteSpace(ParameterCode) || !ParameterCode.StartsWith(VersionParameterObjCodePrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            int Index;
            // int.TryParse with default styles also accepts surrounding whitespace and a leading
            // sign, so a suffix such as "+3" counts as 3.
            return int.TryParse(ParameterCode.Substring(VersionParameterObjCodePrefix.Length), out Index)
                && Index >= 1 && Index <= VersionParameterCount;
        }

        /// <summary>
        /// Copies the attribute's value type into matching DicTableFields entries. It matches first
        /// by ArgumentsIndex equal to the attribute's position in AttrList and, only if none
        /// matched, by FieldName equal to ObjCode ignoring case. Example: an attribute at index 4
        /// updates every field with ArgumentsIndex 4; if none has it, fields named like its code
        /// are updated.
        /// </summary>
        private static void SynchronizeVersionParameterTableFieldType(MSHVersions Versions, MShObjectAttributeHierarchy Attribute)
        {
            // A missing list or attribute makes the method do nothing.
            if (Versions == null || Versions.AttrList == null || Versions.DicTableFields == null || Attribute == null)
                return;

            // An attribute not found in AttrList gives -1, which skips the index match and goes
            // straight to the name match.
            int AttributeIndex = Versions.AttrList.IndexOf(Attribute);
            bool UpdatedByIndex = false;
            if (AttributeIndex >= 0)
            {
                foreach (MShDicTableField Field in Versions.DicTableFields.Where(f => f != null && f.ArgumentsIndex == AttributeIndex))
                {
                    Field.TypeValue = Attribute.ObjectValType;
                    UpdatedByIndex = true;
                }
            }

            if (!UpdatedByIndex && !string.IsNullOrWhiteSpace(Attribute.ObjCode))
            {
                foreach (MShDicTableField Field in Versions.DicTableFields.Where(f => f != null &&
                    string.Equals(f.FieldName, Attribute.ObjCode, StringComparison.OrdinalIgnoreCase)))
                    Field.TypeValue = Attribute.ObjectValType;
            }
        }

        // Обёртка: если загрузчик не открыт — открывает БД модели, сохраняет структуру
        // версий и закрывает БД; если открыт — просто вызывает VersionStructureSave.
        public int VersionStructureSaveOpn(out string ErrMessage)
        {
            int result = 0;
            ErrMessage = null;
            // As in the load wrapper, the open state and all calls belong to
            // Globals.ThisAddIn.Loader, and CloseDB runs even when OpenDB reported a nonzero
            // result.
            if (!Globals.ThisAddIn.Loader.IsOpen)
            {
                using (Globals.ThisAddIn.Loader.OpenDB(out result, out ErrMessage))
                {
                    try
                    {
                        if (result == 0)
                            result = Globals.ThisAddIn.Loader.VersionStructureSave(out ErrMessage);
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
            else result = Globals.ThisAddIn.Loader.VersionStructureSave(out ErrMessage);
            return result;
        }

        // Сохраняет структуру версий — Repository.Versions.AttrList и
        // Repository.Versions.DicTableFields — в MSHModelConfig под именем
        // VersionStructureConfigName (аналогично StorageSetup). Запись выполняется в
        // транзакции и атомарна: при любой ошибке транзакция отменяется целиком.
        public int VersionStructureSave(out string ErrMessage)
        {
            int result = 0;
            ErrMessage = null;

            if (!IsOpen || LoaderDbConnection == null)
            {
                result = 1002;
                ErrMessage = "БД не открыта";
                return result;
            }

            bool startedTransaction = false;

            try
            {
                // Only the admin repository's lists are serialized; the development version comes
                // from RepositoryDev and forms the third tuple element.
                MSHVersions versions = Globals.ThisAddIn.RepositoryAdmin.Versions;
                if (versions == null)
                {
                    result = 7015;
                    ErrMessage = "Не задана структура версий Repository.Versions";
                    return result;
                }

                // A null development version is stored as null; on load it becomes an empty
                // MShDicValue for the development repository.
                MShDicValue developmentVersion = Globals.ThisAddIn.RepositoryDev.DevelopmentVersion;
                if (developmentVersion != null)
                {
                    // Normalization runs before anything is written, so a failure returns 7015
                    // with no table or transaction touched.
                    if (!versions.NormalizeValueDateAttributes(developmentVersion, out string NormalizationError))
                    {
                        result = 7015;
                        ErrMessage = NormalizationError;
                        return result;
                    }
                }

                // The tuple element order here must match the tuple type deserialized in
                // VersionStructureLoad, because Json.NET identifies the elements only by position.
                string jsonStructure = JsonConvert.SerializeObject((versions.AttrList, versions.DicTableFields, developmentVersion));

                // Serialization happens before the table and transaction steps, so a serialization
                // exception is caught while no transaction has been started by this call.
                result = EnsureModelConfigTable(true, out bool configTableExists, out ErrMessage);
                if (result != 0) return result;

                // An active outer transaction is reused, and committing it is left to its owner.
                if (CurrentTransaction == null)
                {
                    result = BeginLoaderTransaction(out ErrMessage);
                    if (result != 0) return result;
                    startedTransaction = true;
                }

                int updatedRows;
                using (var updateCommand = CreateCommand())
                {
                    // This is the same positional upsert as in ModelConfigValueSave, keyed by
                    // VersionStructureConfigName: value then name for the UPDATE, and name then
                    // value for the INSERT.
                    updateCommand.CommandText = "UPDATE MSHModelConfig SET ConfigValue = ? WHERE ConfigName = ?";

                    var valueParameter = CreateParameter();
                    SetParameterValue(valueParameter, "MEMO", jsonStructure);
                    updateCommand.Parameters.Add(valueParameter);

                    var nameParameter = CreateParameter();
                    SetParameterValue(nameParameter, "TEXT", VersionStructureConfigName);
                    updateCommand.Parameters.Add(nameParameter);

                    updatedRows = updateCommand.ExecuteNonQuery();
                }

                if (updatedRows == 0)
                {
                    using (var insertCommand = CreateCommand())
                    {
                        insertCommand.CommandText = "INSERT INTO MSHModelConfig (ConfigName, ConfigValue) VALUES (?, ?)";

                        var nameParameter = CreateParameter();
                        SetParameterValue(nameParameter, "TEXT", VersionStructureConfigName);
                        insertCommand.Parameters.Add(nameParameter);

                        var valueParameter = CreateParameter();
                        SetParameterValue(valueParameter, "MEMO", jsonStructure);
                        insertCommand.Parameters.Add(valueParameter);

                        insertCommand.ExecuteNonQuery();
                    }
                }

                if (startedTransaction)
                    result = CommitLoaderTransaction(out ErrMessage);
            }
            catch (Exception ex)
            {
                result = 1001;
                ErrMessage = ex.Message;

                // Only a transaction this call started is rolled back, and a rollback error is
                // appended to the original message.
                if (startedTransaction && CurrentTransaction != null)
                {
                    int rollbackResult = RollbackLoaderTransaction(out string rollbackError);
                    if (rollbackResult != 0)
                        AppendRollbackError(ref ErrMessage, rollbackError);
                }
            }

            return result;
        }


        // Копирует данные модели разработки (версия 0) в новую версию NewVersionCode:
        // в каждой таблице версионирования строки с VersionCode = 0 дублируются
        // с VersionCode = NewVersionCode.
        //   VersDate — значение поля VrDate новой версии в MSHVersions;
        //   ParametersJson — необязательные параметры версии, помещаемые в запись
        //     MSHVersions.ParametersJson после копирования данных модели.
        // Обновление MSHVersions и копирование данных выполняются в одной транзакции.
        public int CopyDevModelToVersion(long NewVersionCode,
            out string ErrMessage)
        {
            // The shortest overload stamps the version with the current local time and leaves
            // ParametersJson unchanged.
            return CopyDevModelToVersion(NewVersionCode, DateTime.Now, null, out ErrMessage);
        }

        public int CopyDevModelToVersion(long NewVersionCode, DateTime VersDate,
            out string ErrMessage)
        {
            // Uses the given date and leaves ParametersJson unchanged.
            return CopyDevModelToVersion(NewVersionCode, VersDate, null, out ErrMessage);
        }

        public int CopyDevModelToVersion(long NewVersionCode ,DateTime VersDate, string ParametersJson,
            out string ErrMessage)
        {
            // Returns 0 on success, 1002 when closed, the first nonzero code from the table
            // copies, 7017 when MSHVersions does not have exactly one row for the code, or 1001 on
            // an exception. The MSHVersions row must already exist, since only an UPDATE is
            // issued.
            int result = 0;
            // транзакцию открываем вручную
            ErrMessage = null;
            bool StartedTransaction = false;

            if (!IsOpen)
            {
                ErrMessage = ("БД не открыта");
                return 1002;
            }

            try
            {
                // Opening the transaction before the table copies means each
                // CopyTableDataToVersion call sees an active transaction and commits nothing
                // itself, so all seven tables and the MSHVersions update are committed or rolled
                // back together.
                if (CurrentTransaction == null)
                {
                    result = BeginLoaderTransaction(out ErrMessage);
                    if (result != 0) return result;
                    StartedTransaction = true;
                }
                // Tables are copied in this fixed order, and the chain stops at the first nonzero
                // result; each Exclude list names one code column that is left out of the copied
                // column list. Example: a failure in MSHShtArAttr skips the three later tables and
                // the MSHVersions update.
                result = CopyTableDataToVersion("MSHGnAttributes", "VersionCode", NewVersionCode, new List<string>() { "GnAttrCode" }, out ErrMessage);
                if (result == 0) result = CopyTableDataToVersion("MSHGnAttributesLang", "VersionCode", NewVersionCode, new List<string>() { "GnAttrCode" }, out ErrMessage);
                if (result == 0) result = CopyTableDataToVersion("MSHGnLnkHr", "VersionCode", NewVersionCode, new List<string>() { "LnkGnHrCode" }, out ErrMessage);
                if (result == 0) result = CopyTableDataToVersion("MSHShtArAttr", "VersionCode", NewVersionCode, new List<string>() { "ShtArAttrCode" }, out ErrMessage);
                if (result == 0) result = CopyTableDataToVersion("MSHShtArLinks", "VersionCode", NewVersionCode, new List<string>() { "ShtArLinkCode" }, out ErrMessage);
                if (result == 0) result = CopyTableDataToVersion("MSHShtFldAttr", "VersionCode", NewVersionCode, new List<string>() { "ShtFldAttrCode" }, out ErrMessage);
                if (result == 0) result = CopyTableDataToVersion("MSHShtFldAttrRus", "VersionCode", NewVersionCode, new List<string>() { "ShtFldAttrCode" }, out ErrMessage);
                // Фиксируем дату версии только после успешного копирования данных.
                if (result == 0)
                {
                    using (DbCommand dataSetCommand = CreateCommand())
                    {
                        // Two SQL forms leave ParametersJson untouched when it is null; an empty
                        // string is still written.
                        dataSetCommand.CommandText = ParametersJson == null
                            ? "UPDATE MSHVersions SET VrDate = ? WHERE VrCode = ?"
                            : "UPDATE MSHVersions SET VrDate = ?, ParametersJson = ? WHERE VrCode = ?";

                        DbParameter vrDateParam = CreateParameter();
                        SetParameterValue(vrDateParam, "DATETIME", VersDate);
                        dataSetCommand.Parameters.Add(vrDateParam);

                        // The JSON parameter sits between the date and the version code, so it is
                        // added in that position to match the positional placeholders.
                        if (ParametersJson != null)
                        {
                            DbParameter parametersParam = CreateParameter();
                            SetParameterValue(parametersParam, "MEMO", ParametersJson);
                            parametersParam.Size = ParametersJson.Length;
                            dataSetCommand.Parameters.Add(parametersParam);
                        }

                        DbParameter versionCodeParam = CreateParameter();
                        SetParameterValue(versionCodeParam, "LONG", NewVersionCode);
                        dataSetCommand.Parameters.Add(versionCodeParam);

                        int updatedRows = dataSetCommand.ExecuteNonQuery();
                        // Exactly one row must change: 0 means no MSHVersions row has this VrCode,
                        // and more than one means the code is not unique. Either case sets 7017
                        // and leads to the rollback below.
                        if (updatedRows != 1)
                        {
                            result = 7017;
                            ErrMessage = "Не удалось установить VersDate для версии " + Convert.ToString(NewVersionCode) + ". Обновлено строк: " + Convert.ToString(updatedRows);
                        }
                    }
                }

                // Commits only a transaction opened here; a nonzero result from any earlier step,
                // or from the commit, then triggers the rollback branch.
                if (result == 0 && StartedTransaction) result = CommitLoaderTransaction(out ErrMessage);
                // When an outer transaction was in use, the nonzero result is returned and rolling
                // back is left to that caller.
                if (result != 0 && StartedTransaction && CurrentTransaction != null)
                {
                    // если результат не нулевой, транзакцию нужно отменить
                    RollbackLoaderTransaction(out string ErrRollback);
                    AppendRollbackError(ref ErrMessage, ErrRollback);
                }
            }
            catch (Exception ex)
            {
                result = 1001;
                ErrMessage = ex.Message;

                // As in the normal path, only a transaction opened by this call is rolled back,
                // and any rollback error is appended to the message.
                if (StartedTransaction && CurrentTransaction != null)
                {
                    // при любой ошибке транзакцию отменяем
                    RollbackLoaderTransaction(out string ErrRollback);
                    AppendRollbackError(ref ErrMessage, ErrRollback);
                }
            }
            return result;
        }
        // Копирует записи таблицы версионируемых данных версии 0 (модель разработки)
        // в новую версию NewVersionCode через промежуточный DataTable.
        //   TableName            — имя таблицы;
        //   VersionCodeFieldName — имя поля кода версии;
        //   Exclude              — список полей, которые не включаются в INSERT (поле кода версии указывать нельзя);
        //   ErrMessage           — диагностическое сообщение при ошибке.
        // Записи версии 0 считываются в DataTable, код версии в них заменяется на NewVersionCode,
        // прежние данные новой версии удаляются, строки вставляются заново, а число вставленных
        // строк сверяется с исходным. Вся процедура выполняется в транзакции.
        public int CopyTableDataToVersion(string TableName, string VersionCodeFieldName, long NewVersionCode, List<string> Exclude, out string ErrMessage)
        {
            ErrMessage = null;
            int result = 0;
            // The argument checks return before this flag is set, which is harmless because no
            // transaction can have been opened at that point.
            bool StartedTransaction;
            if (!IsOpen) 
            { 
                result = 1002; 
                ErrMessage = "БД не открыта"; 
                return result; 
            }
            if (string.IsNullOrWhiteSpace(TableName)) 
            { 
                result = 7015; 
                ErrMessage = "Не задано наименование таблицы для копирования данных версии"; 
                return result; 
            }
            if (string.IsNullOrWhiteSpace(VersionCodeFieldName)) 
            { 
                result = 7015; 
                ErrMessage = "Не задано наименование поля кода версии для копирования данных версии"; 
                return result; 
            }

            StartedTransaction = false;
            try
            {
                // 1. Проверяем наличие таблицы и определяем модель БД.
                if (_dbProvider == null) _dbProvider = MShDbProviderFactory.Create(DbEngine);
                // The table name is normalized for the existence check, while the SQL below quotes
                // the name as given through Q.
                result = IsObjExists("TABLE", NormalizeIdentifierName(TableName), out bool tableExists, out ErrMessage);
                if (result != 0) return result;
                if (!tableExists)
                {
                    result = 7017;
                    ErrMessage = "Таблица для копирования данных версии не найдена: " + TableName;
                    return result;
                }

                string NormalizedVersionField = NormalizeIdentifierName(VersionCodeFieldName);

                // 2. Подготавливаем исключения: VersionCode заменяется отдельно в DataTable.
                HashSet<string> excludedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (Exclude != null)
                {
                    foreach (string Item in Exclude)
                    {
                        string NormalizedItem = NormalizeIdentifierName(Item);
                        if (!string.IsNullOrWhiteSpace(NormalizedItem))
                            excludedColumns.Add(NormalizedItem);
                    }
                }
                // The version column must stay in the copied set so its value can be rewritten to
                // NewVersionCode, so excluding it returns 7015.
                if (excludedColumns.Contains(NormalizedVersionField))
                {
                    result = 7015;
                    ErrMessage = "Поле кода версии '" + VersionCodeFieldName + "' не может быть указано в списке Exclude для таблицы " + TableName;
                    return result;
                }

                // 3. Получаем список полей таблицы; в копировании участвуют все поля, кроме служебного исключения.
                List<string> insertableColumns = GetInsertableTableColumns(TableName, excludedColumns, out ErrMessage);
                if (insertableColumns == null || insertableColumns.Count == 0)
                {
                    result = 7017;
                    if (string.IsNullOrWhiteSpace(ErrMessage)) ErrMessage = "Не удалось получить список полей таблицы для копирования данных версии: " + TableName;
                    return result;
                }

                // Gives the position of the version column in the list; the SELECT uses the same
                // order, so this index also addresses that column in sourceData and schemaRows.
                int versionColumnIndex = insertableColumns.FindIndex(c => NormalizeIdentifierName(c).Equals(NormalizedVersionField, StringComparison.OrdinalIgnoreCase));
                if (versionColumnIndex < 0)
                {
                    result = 7017;
                    ErrMessage = "Поле кода версии '" + VersionCodeFieldName + "' не найдено в таблице " + TableName;
                    return result;
                }

                // When called from CopyDevModelToVersion, a transaction is already active, so this
                // method neither commits nor rolls back; its result code tells the caller what to
                // do.
                if (CurrentTransaction == null)
                {
                    result = BeginLoaderTransaction(out ErrMessage);
                    if (result != 0) return result;
                    StartedTransaction = true;
                }

                string selectList = string.Join(", ", insertableColumns.Select(c => Q(c)));
                DataTable sourceData = new DataTable();
                DataTable sourceSchema = null;

                using (DbCommand selectCommand = CreateCommand())
                {
                    // Identifiers are quoted with Q, while the source version 0 is bound as a LONG
                    // parameter.
                    selectCommand.CommandText = "SELECT " + selectList + " FROM " + Q(TableName) + " WHERE " + Q(VersionCodeFieldName) + " = ?";
                    DbParameter sourceVersionParameter = CreateParameter();
                    SetParameterValue(sourceVersionParameter, "LONG", 0L);
                    selectCommand.Parameters.Add(sourceVersionParameter);
                    using (DbDataReader sourceReader = selectCommand.ExecuteReader())
                    {
                        sourceSchema = sourceReader.GetSchemaTable();
                        // The schema is taken before DataTable.Load consumes the reader.
                        sourceData.Load(sourceReader);
                    }
                }
                int expectedRows = sourceData.Rows.Count;
                // Guards the assumption that sourceData column i corresponds to
                // insertableColumns[i]; a mismatch throws, is reported as 1001 and rolls back a
                // transaction started here.
                if (sourceData.Columns.Count != insertableColumns.Count)
                    throw new InvalidOperationException("Количество колонок промежуточного DataTable не соответствует INSERT для таблицы " + TableName);
                // Holds one schema row or null per DataTable column, in column order, used to type
                // the DELETE, COUNT and INSERT parameters.
                List<DataRow> schemaRows = GetDataTableSchemaRows(sourceData, sourceSchema);

                DataColumn versionDataColumn = sourceData.Columns[versionColumnIndex];
                // The target code is converted once to the DataColumn's type, so the same value is
                // written to every row and bound in the DELETE and COUNT.
                object targetVersionValue = ConvertValueForDataColumn(versionDataColumn, NewVersionCode);

                // Удерживаем весь fill-loop от каскадных DataColumnChanged/RowChanging обработчиков
                sourceData.BeginLoadData();
                try
                {
                    // Rows change only in memory; the database rows of version 0 are not modified.
                    foreach (DataRow sourceRow in sourceData.Rows)
                        sourceRow[versionColumnIndex] = targetVersionValue;
                }
                finally
                {
                    // EndLoadData runs in finally, so notifications, index maintenance and
                    // constraints are restored even if an assignment throws.
                    sourceData.EndLoadData();
                }

                // Повторный запуск копирования на ту же новую версию не создаёт дубликатов.
                // Существующие данные этой версии удаляются только после чтения данных источника.
                using (DbCommand deleteCommand = CreateCommand())
                {
                    // Deleting before inserting makes a repeated copy replace the target version's
                    // rows. The source was already read, and the delete stays inside the
                    // transaction, so a later failure undoes it with the rollback.
                    deleteCommand.CommandText = "DELETE FROM " + Q(TableName) + " WHERE " + Q(VersionCodeFieldName) + " = ?";
                    DbParameter deleteVersionParameter = CreateParameter();
                    ConfigureDataTableParameter(deleteVersionParameter, versionDataColumn, schemaRows[versionColumnIndex]);
                    deleteVersionParameter.Value = targetVersionValue;
                    deleteCommand.Parameters.Add(deleteVersionParameter);
                    deleteCommand.ExecuteNonQuery();
                }

                // With an empty source nothing is inserted: the target version ends up empty, and
                // the count of 0 matches the expected 0.
                if (sourceData.Rows.Count > 0)
                {
                    // Only Access and SQLite have an insert path; any other engine throws
                    // NotSupportedException, reported as 1001, but only when there are rows to
                    // insert.
                    if (DbEngine == MShDbEngine.Access) InsertDataTableToAccess(TableName, insertableColumns, sourceData, schemaRows);
                    else if (DbEngine == MShDbEngine.SQLite) InsertDataTableToSQLite(TableName, insertableColumns, sourceData, schemaRows);
                    else throw new NotSupportedException("Не поддерживается тип БД: " + DbEngine.ToString());
                }

                // Проверка количества должна быть выполнена до COMMIT: при расхождении
                // транзакция откатывается, а не подтверждается.
                long copiedRows;
                using (DbCommand countCommand = CreateCommand())
                {
                    // The count runs inside the same transaction and after the delete, so it
                    // reflects only this call's inserts. Example: 120 rows read and 118 counted
                    // throws, and the transaction is rolled back.
                    countCommand.CommandText = "SELECT COUNT(*) FROM " + Q(TableName) + " WHERE " + Q(VersionCodeFieldName) + " = ?";
                    DbParameter countParameter = CreateParameter();
                    ConfigureDataTableParameter(countParameter, versionDataColumn, schemaRows[versionColumnIndex]);
                    countParameter.Value = targetVersionValue;
                    countCommand.Parameters.Add(countParameter);
                    object result_cp = countCommand.ExecuteScalar();
                    // A NULL or missing scalar counts as 0 rows.
                    copiedRows = result_cp == null || result_cp == DBNull.Value ? 0L : Convert.ToInt64(result_cp);
                }
                if (copiedRows != expectedRows)
                {
                    throw new InvalidOperationException(
                        "Не все строки были скопированы в таблицу '" + TableName + "'. " +
                        "Первоначально выбрано строк: " + expectedRows + "; фактически вставлено строк в версию " + NewVersionCode + ": " + copiedRows + ". Транзакция будет отменена.");
                }

                // 12. Фиксируем копирование только полностью проверенной таблицы.
                if (StartedTransaction)
                {
                    // A failed commit is followed by a rollback attempt here, and its code is
                    // returned.
                    result = CommitLoaderTransaction(out ErrMessage);
                    if (result != 0)
                    {
                        RollbackLoaderTransaction(out string rollbackError);
                        AppendRollbackError(ref ErrMessage, rollbackError);
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // A nonzero code already set by an earlier step is kept, or else 1001 is used;
                // likewise, an earlier non-blank ErrMessage is kept over the exception text.
                if (result == 0) result = 1001;
                ErrMessage = string.IsNullOrWhiteSpace(ErrMessage) ? ex.Message : ErrMessage;
                if (StartedTransaction)
                {
                    RollbackLoaderTransaction(out string rollbackError);
                    AppendRollbackError(ref ErrMessage, rollbackError);
                }
            }
            finally
            {
                // Runs on every exit, including returns from inside the try block, and acts only
                // while CurrentTransaction is still non-null for a transaction this call started.
                if (result != 0 & StartedTransaction && CurrentTransaction != null)
                {
                    // транзакцию нужно отменить
                    RollbackLoaderTransaction(out string ErrRollback);
                    AppendRollbackError(ref ErrMessage, ErrRollback);
                }
            }

            return result;
        }
        /// <summary>
        /// Builds a list parallel to Data.Columns holding the schema row whose ColumnOrdinal equals
        /// each column index, or null where none exists. Example: ordinals 0, 1 and 3 for four
        /// columns give [row0, row1, null, row3]. Without a ColumnOrdinal column every entry is
        /// null, and for duplicate ordinals the first row wins.
        /// </summary>
        private List<DataRow> GetDataTableSchemaRows(DataTable Data, DataTable Schema)
        {
            List<DataRow> result = new List<DataRow>(Data.Columns.Count);
            Dictionary<int, DataRow> schemaByOrdinal = new Dictionary<int, DataRow>();
            if (Schema != null && Schema.Columns.Contains("ColumnOrdinal"))
            {
                foreach (DataRow schemaRow in Schema.Rows)
                {
                    if (schemaRow["ColumnOrdinal"] == null || schemaRow["ColumnOrdinal"] == DBNull.Value) continue;
                    int ordinal = Convert.ToInt32(schemaRow["ColumnOrdinal"]);
                    if (!schemaByOrdinal.ContainsKey(ordinal)) schemaByOrdinal.Add(ordinal, schemaRow);
                }
            }
            for (int columnIndex = 0; columnIndex < Data.Columns.Count; columnIndex++)
            {
                DataRow schemaRow;
                schemaByOrdinal.TryGetValue(columnIndex, out schemaRow);
                result.Add(schemaRow);
            }
            return result;
        }

        // В отличие от SQLite, Access не поддерживает именованные параметры. Используется
        // позиционный порядок ?, соответствующий Parameters.Add в точности как списку Columns.
        private void InsertDataTableToAccess(string TableName, List<string> Columns, DataTable SourceData, List<DataRow> SchemaRows)
        {
            // TableName / имена полей могут быть зарезервированными словами Access
            string insertList = string.Join(", ", Columns.Select(c => Q(c)));
            // One positional marker per column; for example, three columns give "?, ?, ?".
            string valuesList = string.Join(", ", Columns.Select(_ => "?"));
            // The casts assume CreateCommand and CreateParameter return OleDb objects, and this
            // method is called only when DbEngine is Access.
            using (var insertCommand = (OleDbCommand)CreateCommand())
            {
                insertCommand.CommandText = "INSERT INTO " + Q(TableName) + " (" + insertList + ") VALUES (" + valuesList + ")";
                List<OleDbParameter> dataParameters = new List<OleDbParameter>(SourceData.Columns.Count);
                for (int columnIndex = 0; columnIndex < SourceData.Columns.Count; columnIndex++)
                {
                    OleDbParameter parameter = (OleDbParameter)CreateParameter();
                    ConfigureDataTableParameter(parameter, SourceData.Columns[columnIndex], SchemaRows[columnIndex]);
                    // Parameters are typed from the column and schema and start at DBNull, so
                    // Prepare can run before any row value is known.
                    parameter.Value = DBNull.Value;
                    insertCommand.Parameters.Add(parameter);
                    dataParameters.Add(parameter);
                }

                // One prepared command is reused for all rows; only the parameter values change
                // per row, in the same order as Columns.
                insertCommand.Prepare();
                foreach (DataRow sourceRow in SourceData.Rows)
                {
                    for (int columnIndex = 0; columnIndex < dataParameters.Count; columnIndex++)
                        dataParameters[columnIndex].Value = GetDataRowParameterValue(sourceRow, columnIndex);
                    insertCommand.ExecuteNonQuery();
                }
            }
        }

        private void InsertDataTableToSQLite(string TableName, List<string> Columns, DataTable SourceData, List<DataRow> SchemaRows)
        {
            string insertList = string.Join(", ", Columns.Select(c => Q(c)));
            List<string> parameterNames = new List<string>(Columns.Count);
            // Example: three columns produce @p0, @p1 and @p2, matching the parameter names set
            // below.
            for (int columnIndex = 0; columnIndex < Columns.Count; columnIndex++) parameterNames.Add("@p" + columnIndex);
            using (DbCommand insertCommand = CreateCommand())
            {
                insertCommand.CommandText = "INSERT INTO " + Q(TableName) + " (" + insertList + ") VALUES (" + string.Join(", ", parameterNames) + ")";
                List<DbParameter> dataParameters = new List<DbParameter>(SourceData.Columns.Count);
                for (int columnIndex = 0; columnIndex < SourceData.Columns.Count; columnIndex++)
                {
                    DbParameter parameter = CreateParameter();
                    parameter.ParameterName = parameterNames[columnIndex];
                    ConfigureDataTableParameter(parameter, SourceData.Columns[columnIndex], SchemaRows[columnIndex]);
                    parameter.Value = DBNull.Value;
                    insertCommand.Parameters.Add(parameter);
                    dataParameters.Add(parameter);
                }

                // As in the Access path, the command is prepared once and reused, with only the
                // values rebound for each row.
                insertCommand.Prepare();
                foreach (DataRow sourceRow in SourceData.Rows)
                {
                    for (int columnIndex = 0; columnIndex < dataParameters.Count; columnIndex++)
                        dataParameters[columnIndex].Value = GetDataRowParameterValue(sourceRow, columnIndex);
                    insertCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The ?? maps a plain null to DBNull.Value, so the provider always receives a database
        /// null rather than a null reference.
        /// </summary>
        private object GetDataRowParameterValue(DataRow Row, int ColumnIndex)
        {
            object value = Row[ColumnIndex];
            return value ?? DBNull.Value;
        }

        public int LoadDataTableValues(MShDicValue DataTableDV, out string ErrMessage)
        {
            int result = 0;
            ErrMessage = null;
            if (DataTableDV != null) DataTableDV.AttrVals[10] = null;
            return result;
        }
    }
}
